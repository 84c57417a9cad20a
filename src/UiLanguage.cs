/*
 * Translates a Windows Forms interface at run time. Labels are written in German, and the other
 * four languages come from the pipe-separated Catalog table built into this class. Load reads the
 * saved language code into Current, and Save writes a new code and updates Current. Text maps one
 * German string to the current language. Apply walks a control tree and rewrites its labels
 * through Relabel. Relabel records each label's German original and its last shown text in a weak
 * table, so Apply can run again after every language switch and always translates from German
 * rather than from an earlier translation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace wellavel
{
    /// <summary>
    /// The interface language. German is the source language of every label; the other four are
    /// looked up in Catalog. Indexes follow LanguageFlags and LocalizedCommands: de, en, es, hi, el.
    /// </summary>
    internal static class UiLanguage
    {
        /// <summary>
        /// Index zero is the German column of every catalog line and the dictionary key. Text
        /// returns its input unchanged when Current equals this value, and Load falls back to it
        /// for every unknown or unreadable setting.
        /// </summary>
        internal const int German = 0;
        /// <summary>
        /// Two-letter codes in catalog column order. Save writes these codes and Load matches
        /// against them. Codes.Length is also the exact number of fields a catalog line must have.
        /// Adding a language here without adding a column to every catalog line makes ReadCatalog
        /// drop all of those lines.
        /// </summary>
        internal static readonly string[] Codes = { "de", "en", "es", "hi", "el" };
        /// <summary>
        /// Display names, parallel to Codes by index, each written in its own language and script,
        /// for example index 3 in Devanagari. They are not passed through the catalog, so they read
        /// the same whatever language is current.
        /// </summary>
        internal static readonly string[] Names = { "Deutsch", "English", "Español", "हिन्दी", "Ελληνικά" };
        /// <summary>
        /// Index into Codes for the active language. Only Load and Save assign it, and both keep it
        /// between 0 and Codes.Length - 1. Before either runs it holds the int default 0, which is
        /// German.
        /// </summary>
        internal static int Current { get; private set; }
        /// <summary>
        /// Built on each read from AppPaths.File with the name "language.txt". Load and Save take
        /// their path as a parameter and do not read this property, so this is simply the value
        /// callers can pass to them.
        /// </summary>
        internal static string SettingsFile { get { return AppPaths.File("language.txt"); } }

        // Entry: German|English|Spanish|Hindi|Greek
        private const string Catalog =
@"
Datei|File|Archivo|फ़ाइल|Αρχείο
Neue Arbeitsmappe|New workbook|Libro nuevo|नई कार्यपुस्तिका|Νέο βιβλίο εργασίας
Öffnen…|Open…|Abrir…|खोलें…|Άνοιγμα…
Arbeitsmappe wiederherstellen…|Recover workbook…|Recuperar libro…|कार्यपुस्तिका पुनर्प्राप्त करें…|Ανάκτηση βιβλίου εργασίας…
Speichern|Save|Guardar|सहेजें|Αποθήκευση
Speichern unter…|Save as…|Guardar como…|इस रूप में सहेजें…|Αποθήκευση ως…
Aktives Blatt als CSV…|Active sheet as CSV…|Hoja activa como CSV…|सक्रिय शीट CSV के रूप में…|Ενεργό φύλλο ως CSV…
Aktives Blatt als TSV…|Active sheet as TSV…|Hoja activa como TSV…|सक्रिय शीट TSV के रूप में…|Ενεργό φύλλο ως TSV…
Arbeitsmappe als XLSX…|Workbook as XLSX…|Libro como XLSX…|कार्यपुस्तिका XLSX के रूप में…|Βιβλίο εργασίας ως XLSX…
Arbeitsmappe als Excel 2003 XML…|Workbook as Excel 2003 XML…|Libro como Excel 2003 XML…|कार्यपुस्तिका Excel 2003 XML के रूप में…|Βιβλίο εργασίας ως Excel 2003 XML…
Vollversion kaufen…|Buy full version…|Comprar versión completa…|पूर्ण संस्करण खरीदें…|Αγορά πλήρους έκδοσης…
Lizenz…|License…|Licencia…|लाइसेंस…|Άδεια χρήσης…
↶  Rückgängig|↶  Undo|↶  Deshacer|↶  पूर्ववत करें|↶  Αναίρεση
↷  Wiederholen|↷  Redo|↷  Rehacer|↷  फिर से करें|↷  Επανάληψη
↶  Rückgängig (Ctrl+Z)|↶  Undo (Ctrl+Z)|↶  Deshacer (Ctrl+Z)|↶  पूर्ववत करें (Ctrl+Z)|↶  Αναίρεση (Ctrl+Z)
↷  Wiederholen (Ctrl+Y)|↷  Redo (Ctrl+Y)|↷  Rehacer (Ctrl+Y)|↷  फिर से करें (Ctrl+Y)|↷  Επανάληψη (Ctrl+Y)
Bearbeiten|Edit|Editar|संपादन|Επεξεργασία
Ausschneiden|Cut|Cortar|काटें|Αποκοπή
Kopieren|Copy|Copiar|कॉपी करें|Αντιγραφή
Einfügen|Paste|Pegar|चिपकाएँ|Επικόλληση
Suchen…|Find…|Buscar…|ढूँढें…|Εύρεση…
Suchen und ersetzen…|Find and replace…|Buscar y reemplazar…|ढूँढें और बदलें…|Εύρεση και αντικατάσταση…
Nur Werte einfügen|Paste values only|Pegar solo valores|केवल मान चिपकाएँ|Επικόλληση μόνο τιμών
Format übertragen|Format painter|Copiar formato|फ़ॉर्मेट पेंटर|Πινέλο μορφοποίησης
Nach unten ausfüllen|Fill down|Rellenar hacia abajo|नीचे भरें|Συμπλήρωση προς τα κάτω
Nach rechts ausfüllen|Fill right|Rellenar hacia la derecha|दाईं ओर भरें|Συμπλήρωση προς τα δεξιά
Zeile oberhalb einfügen|Insert row above|Insertar fila encima|ऊपर पंक्ति डालें|Εισαγωγή γραμμής από πάνω
Spalte links einfügen|Insert column to the left|Insertar columna a la izquierda|बाईं ओर स्तंभ डालें|Εισαγωγή στήλης αριστερά
Aktive Zeile löschen…|Delete active row…|Eliminar fila activa…|सक्रिय पंक्ति हटाएँ…|Διαγραφή ενεργής γραμμής…
Aktive Spalte löschen…|Delete active column…|Eliminar columna activa…|सक्रिय स्तंभ हटाएँ…|Διαγραφή ενεργής στήλης…
Daten|Data|Datos|डेटा|Δεδομένα
Zeilen sortieren…|Sort rows…|Ordenar filas…|पंक्तियाँ सॉर्ट करें…|Ταξινόμηση γραμμών…
Zeilen sortieren|Sort rows|Ordenar filas|पंक्तियाँ सॉर्ट करें|Ταξινόμηση γραμμών
Duplikate entfernen…|Remove duplicates…|Quitar duplicados…|डुप्लिकेट हटाएँ…|Κατάργηση διπλοτύπων…
Ordnerimport…|Folder import…|Importar carpeta…|फ़ोल्डर आयात…|Εισαγωγή φακέλου…
Formel prüfen…|Check formula…|Comprobar fórmula…|सूत्र जाँचें…|Έλεγχος τύπου…
Blattobjekte verwalten…|Manage sheet objects…|Administrar objetos de hoja…|शीट ऑब्जेक्ट प्रबंधित करें…|Διαχείριση αντικειμένων φύλλου…
Diagramm erstellen…|Create chart…|Crear gráfico…|चार्ट बनाएँ…|Δημιουργία γραφήματος…
Gruppierte Auswertung…|Grouped summary…|Resumen agrupado…|समूहित सारांश…|Ομαδοποιημένη σύνοψη…
Sortieren|Sort|Ordenar|सॉर्ट करें|Ταξινόμηση
Aufsteigend · A–Z|Ascending · A–Z|Ascendente · A–Z|आरोही · A–Z|Αύξουσα · A–Z
Absteigend · Z–A|Descending · Z–A|Descendente · Z–A|अवरोही · Z–A|Φθίνουσα · Z–A
Benutzerdefiniert…|Custom…|Personalizado…|कस्टम…|Προσαρμοσμένη…
Filter|Filter|Filtro|फ़िल्टर|Φίλτρο
Zeilen filtern…|Filter rows…|Filtrar filas…|पंक्तियाँ फ़िल्टर करें…|Φιλτράρισμα γραμμών…
Aktive Spalte: nur leere Zellen|Active column: empty cells only|Columna activa: solo celdas vacías|सक्रिय स्तंभ: केवल खाली सेल|Ενεργή στήλη: μόνο κενά κελιά
Aktive Spalte: nur nicht leere Zellen|Active column: non-empty cells only|Columna activa: solo celdas no vacías|सक्रिय स्तंभ: केवल भरे हुए सेल|Ενεργή στήλη: μόνο μη κενά κελιά
Filter der aktiven Spalte aufheben|Clear filter of active column|Quitar filtro de la columna activa|सक्रिय स्तंभ का फ़िल्टर हटाएँ|Κατάργηση φίλτρου ενεργής στήλης
Alle Filter dieses Blatts aufheben|Clear all filters on this sheet|Quitar todos los filtros de esta hoja|इस शीट के सभी फ़िल्टर हटाएँ|Κατάργηση όλων των φίλτρων του φύλλου
Alle Filter der Arbeitsmappe aufheben|Clear all filters in the workbook|Quitar todos los filtros del libro|कार्यपुस्तिका के सभी फ़िल्टर हटाएँ|Κατάργηση όλων των φίλτρων του βιβλίου εργασίας
Format|Format|Formato|फ़ॉर्मेट|Μορφή
Fett|Bold|Negrita|बोल्ड|Έντονα
Kursiv|Italic|Cursiva|इटैलिक|Πλάγια
Unterstreichen|Underline|Subrayado|रेखांकन|Υπογράμμιση
Durchstreichen|Strikethrough|Tachado|स्ट्राइकथ्रू|Διακριτή διαγραφή
Textumbruch|Wrap text|Ajustar texto|टेक्स्ट रैप करें|Αναδίπλωση κειμένου
Ausrichtung|Alignment|Alineación|संरेखण|Στοίχιση
Links|Left|Izquierda|बाएँ|Αριστερά
Zentriert|Center|Centro|मध्य|Κέντρο
Rechts|Right|Derecha|दाएँ|Δεξιά
Oben|Top|Arriba|ऊपर|Επάνω
Vertikal mittig|Middle|Centrado vertical|लंबवत मध्य|Κατακόρυφα στο κέντρο
Unten|Bottom|Abajo|नीचे|Κάτω
Standardausrichtung|Default alignment|Alineación predeterminada|डिफ़ॉल्ट संरेखण|Προεπιλεγμένη στοίχιση
Verbinden und zentrieren|Merge and center|Combinar y centrar|मर्ज करें और मध्य में रखें|Συγχώνευση και στοίχιση στο κέντρο
Verbindung aufheben|Unmerge cells|Separar celdas|सेल अलग करें|Κατάργηση συγχώνευσης
Rahmen|Borders|Bordes|बॉर्डर|Περιγράμματα
Alle Rahmen|All borders|Todos los bordes|सभी बॉर्डर|Όλα τα περιγράμματα
Außenrahmen|Outside borders|Bordes externos|बाहरी बॉर्डर|Εξωτερικά περιγράμματα
Unterer Rahmen|Bottom border|Borde inferior|निचला बॉर्डर|Κάτω περίγραμμα
Oberer Rahmen|Top border|Borde superior|ऊपरी बॉर्डर|Επάνω περίγραμμα
Linker Rahmen|Left border|Borde izquierdo|बायाँ बॉर्डर|Αριστερό περίγραμμα
Rechter Rahmen|Right border|Borde derecho|दायाँ बॉर्डर|Δεξί περίγραμμα
Kein Rahmen|No border|Sin borde|कोई बॉर्डर नहीं|Χωρίς περίγραμμα
Füllung|Fill|Relleno|भराव|Γέμισμα
Keine Füllung|No fill|Sin relleno|कोई भराव नहीं|Χωρίς γέμισμα
Mint|Mint|Menta|पुदीना|Μέντα
Himmelblau|Sky blue|Azul cielo|आसमानी नीला|Γαλάζιο
Bernstein|Amber|Ámbar|एम्बर|Κεχριμπαρί
Rosé|Rose|Rosa|गुलाबी|Ροζ
Schiefer|Slate|Pizarra|स्लेटी|Γκρι σχιστόλιθου
Standard|General|General|सामान्य|Γενική
Ganzzahl|Integer|Número entero|पूर्णांक|Ακέραιος
Dezimal · 2 Stellen|Decimal · 2 places|Decimal · 2 decimales|दशमलव · 2 स्थान|Δεκαδικός · 2 ψηφία
Gruppiert · 2 Stellen|Grouped · 2 places|Con separador de miles · 2 decimales|समूहीकृत · 2 स्थान|Με διαχωριστικό χιλιάδων · 2 ψηφία
Prozent · 2 Stellen|Percent · 2 places|Porcentaje · 2 decimales|प्रतिशत · 2 स्थान|Ποσοστό · 2 ψηφία
Prozent · 0 Stellen|Percent · 0 places|Porcentaje · 0 decimales|प्रतिशत · 0 स्थान|Ποσοστό · 0 ψηφία
Datum · JJJJ-MM-TT|Date · YYYY-MM-DD|Fecha · AAAA-MM-DD|तिथि · YYYY-MM-DD|Ημερομηνία · ΕΕΕΕ-ΜΜ-ΗΗ
Datum · TT.MM.JJJJ|Date · DD.MM.YYYY|Fecha · DD.MM.AAAA|तिथि · DD.MM.YYYY|Ημερομηνία · ΗΗ.ΜΜ.ΕΕΕΕ
Ansicht|View|Vista|दृश्य|Προβολή
Gitternetz umschalten|Toggle gridlines|Mostrar u ocultar cuadrícula|ग्रिडलाइन दिखाएँ/छिपाएँ|Εναλλαγή γραμμών πλέγματος
Gehe zu Zelle|Go to cell|Ir a celda|सेल पर जाएँ|Μετάβαση σε κελί
Oberste Zeile fixieren / lösen|Freeze / unfreeze top row|Inmovilizar / liberar fila superior|शीर्ष पंक्ति फ़्रीज़ / अनफ़्रीज़ करें|Σταθεροποίηση / αποδέσμευση πρώτης γραμμής
Erste Spalte fixieren / lösen|Freeze / unfreeze first column|Inmovilizar / liberar primera columna|पहला स्तंभ फ़्रीज़ / अनफ़्रीज़ करें|Σταθεροποίηση / αποδέσμευση πρώτης στήλης
Alle Fixierungen lösen|Unfreeze all|Liberar todo|सभी फ़्रीज़ हटाएँ|Αποδέσμευση όλων
Tastenkürzel…|Keyboard shortcuts…|Atajos de teclado…|कीबोर्ड शॉर्टकट…|Συντομεύσεις πληκτρολογίου…
Dashboard-Galerie…|Dashboard gallery…|Galería de paneles…|डैशबोर्ड गैलरी…|Συλλογή πινάκων εργαλείων…
Dashboard anzeigen|Show dashboard|Mostrar panel|डैशबोर्ड दिखाएँ|Εμφάνιση πίνακα εργαλείων
Dashboards und Kennzahlen|Dashboards and key figures|Paneles e indicadores|डैशबोर्ड और प्रमुख आँकड़े|Πίνακες εργαλείων και δείκτες
Nur in wellavel Pro|Only in wellavel Pro|Solo en wellavel Pro|केवल wellavel Pro में|Μόνο στο wellavel Pro
Hilfe|Help|Ayuda|सहायता|Βοήθεια
Hilfe (F1)|Help (F1)|Ayuda (F1)|सहायता (F1)|Βοήθεια (F1)
Befehle|Commands|Comandos|कमांड|Εντολές
Befehle (Ctrl+Shift+K)|Commands (Ctrl+Shift+K)|Comandos (Ctrl+Shift+K)|कमांड (Ctrl+Shift+K)|Εντολές (Ctrl+Shift+K)
Einstellungen|Settings|Configuración|सेटिंग्स|Ρυθμίσεις
Sprachauswahl|Language selection|Selección de idioma|भाषा चयन|Επιλογή γλώσσας
DEMO · Vollversion kaufen|DEMO · Buy full version|DEMO · Comprar versión completa|DEMO · पूर्ण संस्करण खरीदें|DEMO · Αγορά πλήρους έκδοσης
Nicht aktiviert · Lizenz eingeben|Not activated · Enter license|No activado · Introducir licencia|सक्रिय नहीं · लाइसेंस दर्ज करें|Μη ενεργοποιημένο · Εισαγωγή άδειας
Ungespeichert|Unsaved|Sin guardar|सहेजा नहीं गया|Μη αποθηκευμένο
Zellwert auswählen|Choose cell value|Elegir valor de celda|सेल मान चुनें|Επιλογή τιμής κελιού
Textstil|Text style|Estilo de texto|टेक्स्ट शैली|Στυλ κειμένου
Textumbruch umschalten|Toggle text wrap|Alternar ajuste de texto|टेक्स्ट रैप चालू/बंद करें|Εναλλαγή αναδίπλωσης κειμένου
Inhalt löschen|Clear contents|Borrar contenido|सामग्री साफ़ करें|Απαλοιφή περιεχομένων
Tabellenblatt hinzufügen|Add worksheet|Agregar hoja|वर्कशीट जोड़ें|Προσθήκη φύλλου εργασίας
Blatt umbenennen…|Rename sheet…|Cambiar nombre de hoja…|शीट का नाम बदलें…|Μετονομασία φύλλου…
Blatt löschen…|Delete sheet…|Eliminar hoja…|शीट हटाएँ…|Διαγραφή φύλλου…
Befehl eingeben – z. B. filter B=Offen · sortiere A1:D200 nach Betrag absteigend|Enter a command – e.g. filter B=Open · sort A1:D200 by Amount descending|Escribe un comando – p. ej. filtra B=Abierto · ordena A1:D200 por Importe descendente|कमांड लिखें – जैसे फ़िल्टर B=खुला · A1:D200 को राशि से अवरोही क्रम में लगाएँ|Πληκτρολογήστε μια εντολή – π.χ. φίλτρο B=Ανοιχτό · ταξινόμησε A1:D200 κατά Ποσό φθίνουσα
Enter ausführen · Tab übernimmt den Vorschlag · ↑/↓ Verlauf · Esc zurück zum Raster|Enter runs · Tab accepts the suggestion · ↑/↓ history · Esc back to the grid|Enter ejecuta · Tab acepta la sugerencia · ↑/↓ historial · Esc vuelve a la cuadrícula|Enter चलाता है · Tab सुझाव स्वीकार करता है · ↑/↓ इतिहास · Esc ग्रिड पर वापस|Enter εκτέλεση · Tab αποδοχή πρότασης · ↑/↓ ιστορικό · Esc επιστροφή στο πλέγμα
Ausführen|Run|Ejecutar|चलाएँ|Εκτέλεση
Befehl eingeben|Enter command|Escribir comando|कमांड दर्ज करें|Εισαγωγή εντολής
Strg+K|Ctrl+K|Ctrl+K|Ctrl+K|Ctrl+K
Mehr im Befehlsfenster (Strg+Umschalt+K)|More in the command window (Ctrl+Shift+K)|Más en la ventana de comandos (Ctrl+Mayús+K)|कमांड विंडो में और (Ctrl+Shift+K)|Περισσότερα στο παράθυρο εντολών (Ctrl+Shift+K)
Strg+Z macht das rückgängig.|Ctrl+Z undoes this.|Ctrl+Z lo deshace.|Ctrl+Z इसे पूर्ववत करता है।|Το Ctrl+Z το αναιρεί.
Verstanden als:|Understood as:|Entendido como:|इस रूप में समझा गया:|Κατανοήθηκε ως:
Betrifft|Affects|Afecta a|प्रभावित:|Επηρεάζει
{0} Zellen|{0} cells|{0} celdas|{0} सेल|{0} κελιά
Tab übernimmt: {0}|Tab accepts: {0}|Tab acepta: {0}|Tab स्वीकार करता है: {0}|Tab για αποδοχή: {0}
{0} Zellen kopiert|{0} cells copied|{0} celdas copiadas|{0} सेल कॉपी किए गए|Αντιγράφηκαν {0} κελιά
wellavel – Befehle|wellavel – Commands|wellavel – Comandos|wellavel – कमांड|wellavel – Εντολές
Aktives Blatt|Active sheet|Hoja activa|सक्रिय शीट|Ενεργό φύλλο
Zelle|Cell|Celda|सेल|Κελί
Formel für Zelle {0} vorbereiten|Prepare formula for cell {0}|Preparar fórmula para la celda {0}|सेल {0} के लिए सूत्र तैयार करें|Προετοιμασία τύπου για το κελί {0}
Befehle und Funktionen|Commands and functions|Comandos y funciones|कमांड और फ़ंक्शन|Εντολές και συναρτήσεις
Suchen: Summe, Datum, FILTER|Search: sum, date, FILTER|Buscar: suma, fecha, FILTER|खोजें: योग, तिथि, FILTER|Αναζήτηση: άθροισμα, ημερομηνία, FILTER
In Eingabe übernehmen|Insert into input|Pasar a la entrada|इनपुट में डालें|Μεταφορά στην εισαγωγή
Als Zellformel vorbereiten|Prepare as cell formula|Preparar como fórmula de celda|सेल सूत्र के रूप में तैयार करें|Προετοιμασία ως τύπος κελιού
Verlauf|History|Historial|इतिहास|Ιστορικό
Ein Beispiel zum Start|An example to get started|Un ejemplo para empezar|शुरू करने के लिए एक उदाहरण|Ένα παράδειγμα για να ξεκινήσετε
=SUM(B2:B20) zeigt das Ergebnis hier an.|=SUM(B2:B20) shows the result here.|=SUM(B2:B20) muestra el resultado aquí.|=SUM(B2:B20) का परिणाम यहाँ दिखता है।|=SUM(B2:B20) εμφανίζει εδώ το αποτέλεσμα.
D2 = SUM(B2:B20) trägt die Formel ins Blatt ein.|D2 = SUM(B2:B20) writes the formula into the sheet.|D2 = SUM(B2:B20) escribe la fórmula en la hoja.|D2 = SUM(B2:B20) सूत्र को शीट में लिखता है।|D2 = SUM(B2:B20) γράφει τον τύπο στο φύλλο.
Aktives Tabellenblatt und Zelle|Active worksheet and cell|Hoja activa y celda|सक्रिय वर्कशीट और सेल|Ενεργό φύλλο εργασίας και κελί
Befehle und Funktionen suchen|Search commands and functions|Buscar comandos y funciones|कमांड और फ़ंक्शन खोजें|Αναζήτηση εντολών και συναρτήσεων
Verfügbare Befehle|Available commands|Comandos disponibles|उपलब्ध कमांड|Διαθέσιμες εντολές
Befehlsverlauf und Ergebnisse|Command history and results|Historial de comandos y resultados|कमांड इतिहास और परिणाम|Ιστορικό εντολών και αποτελέσματα
Keine Treffer. Suche z. B. nach Text, SUM oder Arbeitsblatt.|No matches. Try searching for text, SUM or worksheet.|Sin resultados. Busca p. ej. texto, SUM u hoja.|कोई परिणाम नहीं। जैसे टेक्स्ट, SUM या वर्कशीट खोजें।|Δεν βρέθηκαν αποτελέσματα. Αναζητήστε π.χ. κείμενο, SUM ή φύλλο.
Beispiel übernehmen: {0}|Use example: {0}|Usar ejemplo: {0}|उदाहरण उपयोग करें: {0}|Χρήση παραδείγματος: {0}
Enter ausführen   ·   ↑/↓ Verlauf   ·   Strg+F Suche|Enter runs   ·   ↑/↓ history   ·   Ctrl+F search|Enter ejecuta   ·   ↑/↓ historial   ·   Ctrl+F buscar|Enter चलाता है   ·   ↑/↓ इतिहास   ·   Ctrl+F खोज|Enter εκτέλεση   ·   ↑/↓ ιστορικό   ·   Ctrl+F αναζήτηση
Vorschlag übernommen. Prüfe Ziel und Werte vor dem Ausführen.|Suggestion inserted. Check the target and values before running.|Sugerencia aplicada. Revisa el destino y los valores antes de ejecutar.|सुझाव डाला गया। चलाने से पहले लक्ष्य और मान जाँचें।|Η πρόταση εισήχθη. Ελέγξτε τον στόχο και τις τιμές πριν από την εκτέλεση.
Beispiel übernommen. Passe Ziel und Werte an. Enter führt es aus.|Example inserted. Adjust the target and values. Enter runs it.|Ejemplo aplicado. Ajusta el destino y los valores. Enter lo ejecuta.|उदाहरण डाला गया। लक्ष्य और मान बदलें। Enter इसे चलाता है।|Το παράδειγμα εισήχθη. Προσαρμόστε τον στόχο και τις τιμές. Το Enter το εκτελεί.
Eingabe prüfen. Der Befehl bleibt zur Korrektur stehen.|Check your input. The command stays for correction.|Revisa la entrada. El comando se conserva para corregirlo.|इनपुट जाँचें। कमांड सुधार के लिए बना रहता है।|Ελέγξτε την εισαγωγή. Η εντολή παραμένει για διόρθωση.
Vorschau geprüft. Entferne das ? zum Anwenden.|Preview checked. Remove the ? to apply.|Vista previa comprobada. Quita el ? para aplicar.|पूर्वावलोकन जाँचा गया। लागू करने के लिए ? हटाएँ।|Η προεπισκόπηση ελέγχθηκε. Αφαιρέστε το ? για εφαρμογή.
Sprache|Language|Idioma|भाषा|Γλώσσα
Diese Einstellung ändert die Sprache der Oberfläche.|This setting changes the language of the interface.|Este ajuste cambia el idioma de la interfaz.|यह सेटिंग इंटरफ़ेस की भाषा बदलती है।|Αυτή η ρύθμιση αλλάζει τη γλώσσα του περιβάλλοντος εργασίας.
Übernehmen|Apply|Aplicar|लागू करें|Εφαρμογή
Abbrechen|Cancel|Cancelar|रद्द करें|Άκυρο
Tastenkürzel|Keyboard shortcuts|Atajos de teclado|कीबोर्ड शॉर्टकट|Συντομεύσεις πληκτρολογίου
Zeilen filtern|Filter rows|Filtrar filas|पंक्तियाँ फ़िल्टर करें|Φιλτράρισμα γραμμών
Spalte|Column|Columna|स्तंभ|Στήλη
Bedingung|Condition|Condición|शर्त|Συνθήκη
Enthält|Contains|Contiene|शामिल है|Περιέχει
Enthält nicht|Does not contain|No contiene|शामिल नहीं है|Δεν περιέχει
Ist gleich|Equals|Es igual a|बराबर है|Ισούται με
Ist ungleich|Does not equal|No es igual a|बराबर नहीं है|Δεν ισούται με
Beginnt mit|Begins with|Empieza por|से शुरू होता है|Αρχίζει από
Endet mit|Ends with|Termina en|पर समाप्त होता है|Τελειώνει σε
Ist leer|Is empty|Está vacía|खाली है|Είναι κενό
Ist nicht leer|Is not empty|No está vacía|खाली नहीं है|Δεν είναι κενό
Größer als|Greater than|Mayor que|से बड़ा|Μεγαλύτερο από
Größer oder gleich|Greater than or equal to|Mayor o igual que|से बड़ा या बराबर|Μεγαλύτερο ή ίσο με
Kleiner als|Less than|Menor que|से छोटा|Μικρότερο από
Kleiner oder gleich|Less than or equal to|Menor o igual que|से छोटा या बराबर|Μικρότερο ή ίσο με
Zwischen (einschließlich)|Between (inclusive)|Entre (inclusive)|के बीच (सीमाएँ शामिल)|Μεταξύ (συμπεριλαμβανομένων)
Werte auswählen|Select values|Seleccionar valores|मान चुनें|Επιλογή τιμών
Erste belegte Zeile als Überschrift anzeigen|Show first filled row as heading|Mostrar la primera fila con datos como encabezado|पहली भरी हुई पंक्ति को शीर्षक के रूप में दिखाएँ|Εμφάνιση της πρώτης συμπληρωμένης γραμμής ως επικεφαλίδας
Text oder Wert|Text or value|Texto o valor|टेक्स्ट या मान|Κείμενο ή τιμή
Von|From|Desde|से|Από
Bis|To|Hasta|तक|Έως
Zahl|Number|Número|संख्या|Αριθμός
Werte suchen|Search values|Buscar valores|मान खोजें|Αναζήτηση τιμών
Treffer auswählen|Select matches|Seleccionar coincidencias|मिलान चुनें|Επιλογή αποτελεσμάτων
Treffer abwählen|Deselect matches|Deseleccionar coincidencias|मिलान का चयन हटाएँ|Αποεπιλογή αποτελεσμάτων
{0} von {1} Werten ausgewählt|{0} of {1} values selected|{0} de {1} valores seleccionados|{1} में से {0} मान चुने गए|Επιλέχθηκαν {0} από {1} τιμές
Ein leeres Formelergebnis zählt ebenfalls als leer.|An empty formula result also counts as empty.|Un resultado de fórmula vacío también cuenta como vacío.|खाली सूत्र परिणाम भी खाली माना जाता है।|Ένα κενό αποτέλεσμα τύπου θεωρείται επίσης κενό.
Zahlenwert eingeben, z. B. 12,5.|Enter a number, e.g. 12.5.|Introduce un número, p. ej. 12,5.|संख्या दर्ज करें, जैसे 12.5।|Εισαγάγετε αριθμό, π.χ. 12,5.
Der Textvergleich ignoriert Groß- und Kleinschreibung.|Text comparison ignores upper and lower case.|La comparación de texto no distingue mayúsculas de minúsculas.|टेक्स्ट की तुलना में बड़े-छोटे अक्षरों का अंतर नहीं माना जाता।|Η σύγκριση κειμένου αγνοεί τη διάκριση πεζών-κεφαλαίων.
Spaltenfilter aufheben|Clear column filter|Quitar filtro de columna|स्तंभ फ़िल्टर हटाएँ|Κατάργηση φίλτρου στήλης
Anwenden|Apply|Aplicar|लागू करें|Εφαρμογή
Bereich {0} · Ganze Zeilen innerhalb dieses Bereichs|Range {0} · Whole rows within this range|Rango {0} · Filas completas dentro de este rango|श्रेणी {0} · इस श्रेणी के भीतर पूरी पंक्तियाँ|Περιοχή {0} · Ολόκληρες γραμμές εντός της περιοχής
Erste Zeile als Überschrift behandeln|Treat first row as heading|Tratar la primera fila como encabezado|पहली पंक्ति को शीर्षक मानें|Χρήση της πρώτης γραμμής ως επικεφαλίδας
Keine zweite Spalte|No second column|Sin segunda columna|कोई दूसरा स्तंभ नहीं|Χωρίς δεύτερη στήλη
Aufsteigend|Ascending|Ascendente|आरोही|Αύξουσα
Absteigend|Descending|Descendente|अवरोही|Φθίνουσα
Sortieren nach|Sort by|Ordenar por|इसके अनुसार सॉर्ट करें|Ταξινόμηση κατά
Dann nach|Then by|Luego por|फिर इसके अनुसार|Έπειτα κατά
Gruppierte Auswertung|Grouped summary|Resumen agrupado|समूहित सारांश|Ομαδοποιημένη σύνοψη
Bereich {0} · nur sichtbare Datenzeilen|Range {0} · visible data rows only|Rango {0} · solo filas de datos visibles|श्रेणी {0} · केवल दिखाई देने वाली डेटा पंक्तियाँ|Περιοχή {0} · μόνο ορατές γραμμές δεδομένων
Gruppieren nach|Group by|Agrupar por|इसके अनुसार समूह बनाएँ|Ομαδοποίηση κατά
Wertespalte|Value column|Columna de valores|मान स्तंभ|Στήλη τιμών
Berechnung|Calculation|Cálculo|गणना|Υπολογισμός
Summe|Sum|Suma|योग|Άθροισμα
Anzahl Zeilen|Row count|Número de filas|पंक्तियों की संख्या|Πλήθος γραμμών
Mittelwert|Average|Promedio|औसत|Μέσος όρος
Minimum|Minimum|Mínimo|न्यूनतम|Ελάχιστο
Maximum|Maximum|Máximo|अधिकतम|Μέγιστο
Blatt erstellen|Create sheet|Crear hoja|शीट बनाएँ|Δημιουργία φύλλου
Blattobjekte · {0}|Sheet objects · {0}|Objetos de hoja · {0}|शीट ऑब्जेक्ट · {0}|Αντικείμενα φύλλου · {0}
Neu…|New…|Nuevo…|नया…|Νέο…
Bearbeiten…|Edit…|Editar…|संपादित करें…|Επεξεργασία…
Anzeigen|Show|Mostrar|दिखाएँ|Εμφάνιση
Entfernen|Remove|Quitar|हटाएँ|Κατάργηση
Schließen|Close|Cerrar|बंद करें|Κλείσιμο
Blattobjekt|Sheet object|Objeto de hoja|शीट ऑब्जेक्ट|Αντικείμενο φύλλου
Objekttyp|Object type|Tipo de objeto|ऑब्जेक्ट प्रकार|Τύπος αντικειμένου
Zellbereich|Cell range|Rango de celdas|सेल श्रेणी|Περιοχή κελιών
Name|Name|Nombre|नाम|Όνομα
Verwendung in Formeln, zum Beispiel =SUM(Umsatz).|Used in formulas, for example =SUM(Sales).|Se usa en fórmulas, por ejemplo =SUM(Ventas).|सूत्रों में उपयोग होता है, उदाहरण के लिए =SUM(Sales)।|Χρησιμοποιείται σε τύπους, για παράδειγμα =SUM(Sales).
Die erste Zeile enthält Überschriften. Beispiel für Formeln: =SUM(Umsatz[Betrag]).|The first row contains headings. Example for formulas: =SUM(Sales[Amount]).|La primera fila contiene encabezados. Ejemplo para fórmulas: =SUM(Ventas[Importe]).|पहली पंक्ति में शीर्षक हैं। सूत्रों के लिए उदाहरण: =SUM(Sales[Amount])।|Η πρώτη γραμμή περιέχει επικεφαλίδες. Παράδειγμα για τύπους: =SUM(Sales[Amount]).
Trage einen erlaubten Wert pro Zeile ein. Leere Zellen sind zulässig.|Enter one allowed value per line. Empty cells are allowed.|Escribe un valor permitido por línea. Se admiten celdas vacías.|प्रति पंक्ति एक अनुमत मान दर्ज करें। खाली सेल की अनुमति है।|Εισαγάγετε μία επιτρεπόμενη τιμή ανά γραμμή. Επιτρέπονται κενά κελιά.
Trage den Vergleichstext oder die Zahl für die gewählte Bedingung ein.|Enter the comparison text or number for the chosen condition.|Escribe el texto o el número de comparación para la condición elegida.|चुनी गई शर्त के लिए तुलना का टेक्स्ट या संख्या दर्ज करें।|Εισαγάγετε το κείμενο ή τον αριθμό σύγκρισης για την επιλεγμένη συνθήκη.
Erste Zeile: Überschriften. Erste Spalte: Beschriftung. Die übrigen Spalten enthalten Werte.|First row: headings. First column: labels. The other columns contain values.|Primera fila: encabezados. Primera columna: etiquetas. Las demás columnas contienen valores.|पहली पंक्ति: शीर्षक। पहला स्तंभ: लेबल। बाकी स्तंभ में मान हैं।|Πρώτη γραμμή: επικεφαλίδες. Πρώτη στήλη: ετικέτες. Οι υπόλοιπες στήλες περιέχουν τιμές.
Gruppen- und Wertespalte als Positionen innerhalb des Bereichs, z. B. 1,2. Die erste Zeile enthält Überschriften.|Group and value column as positions within the range, e.g. 1,2. The first row contains headings.|Columnas de grupo y de valores como posiciones dentro del rango, p. ej. 1,2. La primera fila contiene encabezados.|समूह और मान स्तंभ श्रेणी के भीतर उनकी स्थिति से, जैसे 1,2। पहली पंक्ति में शीर्षक हैं।|Στήλη ομάδας και στήλη τιμών ως θέσεις εντός της περιοχής, π.χ. 1,2. Η πρώτη γραμμή περιέχει επικεφαλίδες.
Text enthält|Text contains|El texto contiene|टेक्स्ट में शामिल है|Το κείμενο περιέχει
Zahl größer als|Number greater than|Número mayor que|संख्या इससे बड़ी|Αριθμός μεγαλύτερος από
Säulen|Columns|Columnas|स्तंभ|Στήλες
Linien|Lines|Líneas|रेखाएँ|Γραμμές
Balken|Bars|Barras|बार|Ράβδοι
Blatt umbenennen|Rename sheet|Cambiar nombre de hoja|शीट का नाम बदलें|Μετονομασία φύλλου
Blattname|Sheet name|Nombre de hoja|शीट का नाम|Όνομα φύλλου
Umbenennen|Rename|Cambiar nombre|नाम बदलें|Μετονομασία
Zellenbereich löschen|Delete cells|Eliminar celdas|सेल हटाएँ|Διαγραφή κελιών
Zellenbereich einfügen|Insert cells|Insertar celdas|सेल डालें|Εισαγωγή κελιών
Ganze Zeile löschen|Delete entire row|Eliminar toda la fila|पूरी पंक्ति हटाएँ|Διαγραφή ολόκληρης γραμμής
Ganze Zeile oberhalb einfügen|Insert entire row above|Insertar fila completa encima|ऊपर पूरी पंक्ति डालें|Εισαγωγή ολόκληρης γραμμής από πάνω
Ganze Spalte löschen|Delete entire column|Eliminar toda la columna|पूरा स्तंभ हटाएँ|Διαγραφή ολόκληρης στήλης
Ganze Spalte links einfügen|Insert entire column to the left|Insertar columna completa a la izquierda|बाईं ओर पूरा स्तंभ डालें|Εισαγωγή ολόκληρης στήλης αριστερά
Löschen|Delete|Eliminar|हटाएँ|Διαγραφή
Inhalte einfügen|Paste special|Pegado especial|विशेष चिपकाएँ|Ειδική επικόλληση
Nur berechnete Werte|Calculated values only|Solo valores calculados|केवल परिकलित मान|Μόνο υπολογισμένες τιμές
Zellinhalte einschließlich Formeln|Cell contents including formulas|Contenido de celdas con fórmulas|सूत्रों सहित सेल सामग्री|Περιεχόμενα κελιών μαζί με τύπους
Zellen formatieren|Format cells|Formato de celdas|सेल फ़ॉर्मेट करें|Μορφοποίηση κελιών
Zahlenformat der ausgewählten Zellen|Number format of the selected cells|Formato de número de las celdas seleccionadas|चयनित सेल का संख्या फ़ॉर्मेट|Μορφή αριθμού των επιλεγμένων κελιών
Pivot-Auswertung · {0}|Pivot analysis · {0}|Análisis dinámico · {0}|पिवट विश्लेषण · {0}|Συγκεντρωτική ανάλυση · {0}
Zeilen|Rows|Filas|पंक्तियाँ|Γραμμές
Spalten|Columns|Columnas|स्तंभ|Στήλες
Wert 1|Value 1|Valor 1|मान 1|Τιμή 1
Wert 2|Value 2|Valor 2|मान 2|Τιμή 2
Berechnung 2|Calculation 2|Cálculo 2|गणना 2|Υπολογισμός 2
Datum nach Monat|Date by month|Fecha por mes|माह के अनुसार तिथि|Ημερομηνία ανά μήνα
Ansicht speichern|Save view|Guardar vista|दृश्य सहेजें|Αποθήκευση προβολής
Doppelklick auf einen Wert zeigt die zugrunde liegenden Zeilen.|Double-click a value to show the underlying rows.|Haz doble clic en un valor para ver las filas de origen.|किसी मान पर डबल-क्लिक करने से उसकी मूल पंक्तियाँ दिखती हैं।|Κάντε διπλό κλικ σε μια τιμή για να δείτε τις γραμμές προέλευσης.
{0} Quelldatensätze|Source records: {0}|Registros de origen: {0}|स्रोत रिकॉर्ड: {0}|Εγγραφές προέλευσης: {0}
Zeile|Row|Fila|पंक्ति|Γραμμή
Arbeitsmappe wiederherstellen|Recover workbook|Recuperar libro|कार्यपुस्तिका पुनर्प्राप्त करें|Ανάκτηση βιβλίου εργασίας
Wähle einen Wiederherstellungsstand. Er öffnet sich als neue Arbeitsmappe.|Choose a recovery point. It opens as a new workbook.|Elige un punto de recuperación. Se abrirá como libro nuevo.|एक पुनर्प्राप्ति बिंदु चुनें। यह नई कार्यपुस्तिका के रूप में खुलेगा।|Επιλέξτε ένα σημείο ανάκτησης. Θα ανοίξει ως νέο βιβλίο εργασίας.
Wiederherstellen|Recover|Recuperar|पुनर्प्राप्त करें|Ανάκτηση
Später|Later|Más tarde|बाद में|Αργότερα
Diagramm · {0}|Chart · {0}|Gráfico · {0}|चार्ट · {0}|Γράφημα · {0}
PNG speichern…|Save PNG…|Guardar PNG…|PNG सहेजें…|Αποθήκευση PNG…
Arbeitsmappe öffnen|Opening workbook|Abriendo libro|कार्यपुस्तिका खोली जा रही है|Άνοιγμα βιβλίου εργασίας
Arbeitsmappe speichern|Saving workbook|Guardando libro|कार्यपुस्तिका सहेजी जा रही है|Αποθήκευση βιβλίου εργασίας
Arbeitsmappe exportieren|Exporting workbook|Exportando libro|कार्यपुस्तिका निर्यात की जा रही है|Εξαγωγή βιβλίου εργασίας
OpenDocument-Kompatibilität prüfen|Checking OpenDocument compatibility|Comprobando compatibilidad con OpenDocument|OpenDocument संगतता जाँची जा रही है|Έλεγχος συμβατότητας OpenDocument
Daten aus Ordner laden|Loading data from folder|Cargando datos de la carpeta|फ़ोल्डर से डेटा लोड हो रहा है|Φόρτωση δεδομένων από φάκελο
Öffnen wird abgebrochen …|Cancelling opening …|Cancelando la apertura …|खोलना रद्द किया जा रहा है …|Ακύρωση ανοίγματος …
Ein unerwarteter Fehler ist aufgetreten. Deine Änderungen wurden zur Wiederherstellung gesichert.|An unexpected error occurred. Your changes were saved for recovery.|Se ha producido un error inesperado. Tus cambios se han guardado para poder recuperarlos.|एक अनपेक्षित त्रुटि हुई। आपके परिवर्तन पुनर्प्राप्ति के लिए सहेज लिए गए हैं।|Παρουσιάστηκε απρόσμενο σφάλμα. Οι αλλαγές σας αποθηκεύτηκαν για ανάκτηση.
Ein unerwarteter Fehler ist aufgetreten. Bitte speichere deine Arbeit.|An unexpected error occurred. Please save your work.|Se ha producido un error inesperado. Guarda tu trabajo.|एक अनपेक्षित त्रुटि हुई। कृपया अपना काम सहेजें।|Παρουσιάστηκε απρόσμενο σφάλμα. Αποθηκεύστε την εργασία σας.
Änderungen an dieser Arbeitsmappe speichern?|Save changes to this workbook?|¿Guardar los cambios de este libro?|इस कार्यपुस्तिका के परिवर्तन सहेजें?|Αποθήκευση των αλλαγών σε αυτό το βιβλίο εργασίας;
„{0}“ ließ sich nicht in angemessener Zeit lesen und ist vermutlich beschädigt. Das Öffnen wurde abgebrochen; deine aktuelle Arbeitsmappe bleibt unverändert.|“{0}” could not be read in a reasonable time and is probably damaged. Opening was cancelled; your current workbook is unchanged.|No se pudo leer «{0}» en un tiempo razonable y probablemente está dañado. Se canceló la apertura; tu libro actual no cambia.|“{0}” उचित समय में पढ़ी नहीं जा सकी और शायद क्षतिग्रस्त है। खोलना रद्द कर दिया गया; आपकी वर्तमान कार्यपुस्तिका अपरिवर्तित है।|Το «{0}» δεν διαβάστηκε σε εύλογο χρόνο και μάλλον είναι κατεστραμμένο. Το άνοιγμα ακυρώθηκε· το τρέχον βιβλίο εργασίας σας παραμένει αμετάβλητο.
„{0}“ ist zu groß für wellavel. Möglich sind 100 Blätter, je Blatt 100.000 Zeilen und 200 Spalten sowie 250.000 gefüllte Zellen.|“{0}” is too large for wellavel. The limits are 100 sheets, 100,000 rows and 200 columns per sheet, and 250,000 filled cells.|«{0}» es demasiado grande para wellavel. Se admiten 100 hojas, 100.000 filas y 200 columnas por hoja y 250.000 celdas con datos.|“{0}” wellavel के लिए बहुत बड़ी है। सीमा: 100 शीट, प्रति शीट 100,000 पंक्तियाँ और 200 स्तंभ, तथा 250,000 भरे हुए सेल।|Το «{0}» είναι πολύ μεγάλο για το wellavel. Επιτρέπονται 100 φύλλα, 100.000 γραμμές και 200 στήλες ανά φύλλο και 250.000 συμπληρωμένα κελιά.
Technischer Hinweis:|Technical note:|Nota técnica:|तकनीकी जानकारी:|Τεχνική σημείωση:
„{0}“ konnte nicht geöffnet werden. Die Datei ist beschädigt, unvollständig oder hat nicht das Format, das ihre Endung angibt. Deine aktuelle Arbeitsmappe bleibt unverändert.|“{0}” could not be opened. The file is damaged, incomplete or not in the format its extension indicates. Your current workbook is unchanged.|No se pudo abrir «{0}». El archivo está dañado, incompleto o no tiene el formato que indica su extensión. Tu libro actual no cambia.|“{0}” खोली नहीं जा सकी। फ़ाइल क्षतिग्रस्त या अधूरी है, या उसका फ़ॉर्मेट उसके एक्सटेंशन से मेल नहीं खाता। आपकी वर्तमान कार्यपुस्तिका अपरिवर्तित है।|Δεν ήταν δυνατό να ανοίξει το «{0}». Το αρχείο είναι κατεστραμμένο, ελλιπές ή δεν έχει τη μορφή που δηλώνει η επέκτασή του. Το τρέχον βιβλίο εργασίας σας παραμένει αμετάβλητο.
Keine Änderungen zu speichern.|No changes to save.|No hay cambios que guardar.|सहेजने के लिए कोई परिवर्तन नहीं।|Δεν υπάρχουν αλλαγές για αποθήκευση.
Gespeichert:|Saved:|Guardado:|सहेजा गया:|Αποθηκεύτηκε:
Das Original liegt als Sicherung daneben.|The original is kept alongside as a backup.|El original se conserva al lado como copia de seguridad.|मूल फ़ाइल बैकअप के रूप में साथ में रखी है।|Το πρωτότυπο βρίσκεται δίπλα ως αντίγραφο ασφαλείας.
Die Demo erlaubt {0} Befehle pro Tag. Mit der Vollversion arbeitest du unbegrenzt weiter; morgen stehen wieder {0} Befehle bereit.|The demo allows {0} commands per day. With the full version you can keep working without limits; tomorrow {0} commands will be available again.|La demo permite {0} comandos al día. Con la versión completa sigues trabajando sin límites; mañana tendrás de nuevo {0} comandos.|डेमो में प्रति दिन {0} कमांड की अनुमति है। पूर्ण संस्करण के साथ आप बिना सीमा के काम जारी रख सकते हैं; कल फिर से {0} कमांड उपलब्ध होंगे।|Η έκδοση επίδειξης επιτρέπει {0} εντολές την ημέρα. Με την πλήρη έκδοση συνεχίζετε χωρίς όρια· αύριο θα έχετε ξανά {0} εντολές.
Ohne Lizenz sind {0} Befehle pro Tag möglich. Gib deinen Lizenzschlüssel ein, um unbegrenzt weiterzuarbeiten.|Without a license, {0} commands per day are possible. Enter your license key to keep working without limits.|Sin licencia se pueden usar {0} comandos al día. Introduce tu clave de licencia para seguir trabajando sin límites.|लाइसेंस के बिना प्रति दिन {0} कमांड संभव हैं। बिना सीमा के काम जारी रखने के लिए अपनी लाइसेंस कुंजी दर्ज करें।|Χωρίς άδεια χρήσης επιτρέπονται {0} εντολές την ημέρα. Εισαγάγετε το κλειδί άδειας για να συνεχίσετε χωρίς όρια.
Demo: heute noch {0} von {1} Befehlen|Demo: {0} of {1} commands left today|Demo: hoy quedan {0} de {1} comandos|डेमो: आज {1} में से {0} कमांड शेष|Επίδειξη: απομένουν σήμερα {0} από {1} εντολές
Dashboards gehören zu wellavel Pro. Mit einem Pro-Schlüssel schaltest du die Dashboard-Galerie und die Kennzahlen-Ansichten frei; deine Standard-Lizenz bleibt gültig, bis du den Pro-Schlüssel eingibst.|Dashboards are part of wellavel Pro. A Pro key unlocks the dashboard gallery and the key figure views; your Standard license stays valid until you enter the Pro key.|Los paneles forman parte de wellavel Pro. Con una clave Pro desbloqueas la galería de paneles y las vistas de indicadores; tu licencia Standard sigue siendo válida hasta que introduzcas la clave Pro.|डैशबोर्ड wellavel Pro का हिस्सा हैं। Pro कुंजी से डैशबोर्ड गैलरी और प्रमुख आँकड़ों के दृश्य अनलॉक होते हैं; Pro कुंजी दर्ज करने तक आपका Standard लाइसेंस मान्य रहता है।|Οι πίνακες εργαλείων ανήκουν στο wellavel Pro. Με ένα κλειδί Pro ξεκλειδώνετε τη συλλογή πινάκων εργαλείων και τις προβολές δεικτών· η άδεια Standard παραμένει έγκυρη μέχρι να εισαγάγετε το κλειδί Pro.
Dashboards gehören zu wellavel Pro. Die Demo zeigt die Funktionen von wellavel Standard.|Dashboards are part of wellavel Pro. The demo shows the features of wellavel Standard.|Los paneles forman parte de wellavel Pro. La demo muestra las funciones de wellavel Standard.|डैशबोर्ड wellavel Pro का हिस्सा हैं। डेमो wellavel Standard की सुविधाएँ दिखाता है।|Οι πίνακες εργαλείων ανήκουν στο wellavel Pro. Η έκδοση επίδειξης δείχνει τις λειτουργίες του wellavel Standard.
Die Demo arbeitet mit einem Tabellenblatt. Schalte die Vollversion frei, um weitere Blätter anzulegen.|The demo works with one worksheet. Unlock the full version to add more sheets.|La demo funciona con una sola hoja. Desbloquea la versión completa para crear más hojas.|डेमो एक वर्कशीट के साथ काम करता है। और शीट बनाने के लिए पूर्ण संस्करण अनलॉक करें।|Η έκδοση επίδειξης λειτουργεί με ένα φύλλο εργασίας. Ξεκλειδώστε την πλήρη έκδοση για να προσθέσετε φύλλα.
wellavel Pro erforderlich|wellavel Pro required|Se requiere wellavel Pro|wellavel Pro आवश्यक है|Απαιτείται το wellavel Pro
Vollversion erforderlich|Full version required|Se requiere la versión completa|पूर्ण संस्करण आवश्यक है|Απαιτείται η πλήρης έκδοση
Pro kaufen|Buy Pro|Comprar Pro|Pro खरीदें|Αγορά Pro
Vollversion kaufen|Buy full version|Comprar versión completa|पूर्ण संस्करण खरीदें|Αγορά πλήρους έκδοσης
Lizenz eingeben…|Enter license…|Introducir licencia…|लाइसेंस दर्ज करें…|Εισαγωγή άδειας…
Das ist die Demoversion: ein Tabellenblatt und {0} Befehle pro Tag. Speichern und Export sind frei. Die Vollversion gibt es unter wellavel.com.|This is the demo version: one worksheet and {0} commands per day. Saving and exporting are free. The full version is available at wellavel.com.|Esta es la versión de demostración: una hoja y {0} comandos al día. Guardar y exportar es gratis. La versión completa está en wellavel.com.|यह डेमो संस्करण है: एक वर्कशीट और प्रति दिन {0} कमांड। सहेजना और निर्यात करना मुफ़्त है। पूर्ण संस्करण wellavel.com पर उपलब्ध है।|Αυτή είναι η έκδοση επίδειξης: ένα φύλλο εργασίας και {0} εντολές την ημέρα. Η αποθήκευση και η εξαγωγή είναι ελεύθερες. Η πλήρης έκδοση διατίθεται στο wellavel.com.
Lizenz|License|Licencia|लाइसेंस|Άδεια χρήσης
Lizenzschlüssel aus der Kaufbestätigung einfügen:|Paste the license key from your purchase confirmation:|Pega la clave de licencia de la confirmación de compra:|खरीद की पुष्टि से लाइसेंस कुंजी चिपकाएँ:|Επικολλήστε το κλειδί άδειας από την επιβεβαίωση αγοράς:
Lizenzschlüssel|License key|Clave de licencia|लाइसेंस कुंजी|Κλειδί άδειας
Freischalten|Activate|Activar|सक्रिय करें|Ενεργοποίηση
Noch nicht aktiviert: Bis zur Eingabe des Schlüssels gelten ein Tabellenblatt und 10 Befehle pro Tag. Speichern und Export sind frei.|Not activated yet: until you enter the key, one worksheet and 10 commands per day apply. Saving and exporting are free.|Aún no activado: hasta que introduzcas la clave se aplican una hoja y 10 comandos al día. Guardar y exportar es gratis.|अभी सक्रिय नहीं: कुंजी दर्ज करने तक एक वर्कशीट और प्रति दिन 10 कमांड लागू हैं। सहेजना और निर्यात करना मुफ़्त है।|Δεν έχει ενεργοποιηθεί ακόμη: μέχρι να εισαγάγετε το κλειδί ισχύουν ένα φύλλο εργασίας και 10 εντολές την ημέρα. Η αποθήκευση και η εξαγωγή είναι ελεύθερες.
wellavel Pro freigeschaltet für {0} ({1}).|wellavel Pro activated for {0} ({1}).|wellavel Pro activado para {0} ({1}).|{0} ({1}) के लिए wellavel Pro सक्रिय किया गया।|Το wellavel Pro ενεργοποιήθηκε για {0} ({1}).
wellavel Standard freigeschaltet für {0} ({1}). Dashboards gibt es mit wellavel Pro.|wellavel Standard activated for {0} ({1}). Dashboards come with wellavel Pro.|wellavel Standard activado para {0} ({1}). Los paneles vienen con wellavel Pro.|{0} ({1}) के लिए wellavel Standard सक्रिय किया गया। डैशबोर्ड wellavel Pro के साथ मिलते हैं।|Το wellavel Standard ενεργοποιήθηκε για {0} ({1}). Οι πίνακες εργαλείων περιλαμβάνονται στο wellavel Pro.
Auf Pro upgraden|Upgrade to Pro|Actualizar a Pro|Pro में अपग्रेड करें|Αναβάθμιση σε Pro
Bereich nach rechts ausgefüllt.|Range filled right.|Rango rellenado hacia la derecha.|श्रेणी दाईं ओर भरी गई।|Η περιοχή συμπληρώθηκε προς τα δεξιά.
Bereich nach unten ausgefüllt.|Range filled down.|Rango rellenado hacia abajo.|श्रेणी नीचे की ओर भरी गई।|Η περιοχή συμπληρώθηκε προς τα κάτω.
Keine wiederherstellbare Arbeitsmappe gefunden.|No recoverable workbook found.|No se encontró ningún libro recuperable.|पुनर्प्राप्त करने योग्य कोई कार्यपुस्तिका नहीं मिली।|Δεν βρέθηκε βιβλίο εργασίας για ανάκτηση.
Vorheriger Wiederherstellungsstand geöffnet. Bitte unter einem neuen Namen speichern.|Previous recovery point opened. Please save it under a new name.|Se abrió el punto de recuperación anterior. Guárdalo con otro nombre.|पिछला पुनर्प्राप्ति बिंदु खोला गया। कृपया नए नाम से सहेजें।|Άνοιξε το προηγούμενο σημείο ανάκτησης. Αποθηκεύστε το με νέο όνομα.
Oberste Zeile fixiert.|Top row frozen.|Fila superior inmovilizada.|शीर्ष पंक्ति फ़्रीज़ की गई।|Η πρώτη γραμμή σταθεροποιήθηκε.
Erste Spalte fixiert.|First column frozen.|Primera columna inmovilizada.|पहला स्तंभ फ़्रीज़ किया गया।|Η πρώτη στήλη σταθεροποιήθηκε.
Fixierung aufgehoben.|Freeze removed.|Inmovilización quitada.|फ़्रीज़ हटाया गया।|Η σταθεροποίηση καταργήθηκε.
Fixierungen aufgehoben.|All freezes removed.|Inmovilizaciones quitadas.|सभी फ़्रीज़ हटाए गए।|Οι σταθεροποιήσεις καταργήθηκαν.
Öffnen abgebrochen.|Opening cancelled.|Apertura cancelada.|खोलना रद्द किया गया।|Το άνοιγμα ακυρώθηκε.
Arbeitsmappe neu berechnet.|Workbook recalculated.|Libro recalculado.|कार्यपुस्तिका की पुनर्गणना की गई।|Το βιβλίο εργασίας υπολογίστηκε ξανά.
Diese Zeile ist durch den Filter ausgeblendet.|This row is hidden by the filter.|Esta fila está oculta por el filtro.|यह पंक्ति फ़िल्टर से छिपी हुई है।|Αυτή η γραμμή είναι κρυμμένη από το φίλτρο.
Gruppierte Auswertung erstellt.|Grouped summary created.|Resumen agrupado creado.|समूहित सारांश बनाया गया।|Η ομαδοποιημένη σύνοψη δημιουργήθηκε.
Format übertragen: Zielzellen markieren oder anklicken · Esc bricht ab.|Format painter: select or click the target cells · Esc cancels.|Copiar formato: selecciona o haz clic en las celdas de destino · Esc cancela.|फ़ॉर्मेट पेंटर: लक्ष्य सेल चुनें या उन पर क्लिक करें · Esc रद्द करता है।|Πινέλο μορφοποίησης: επιλέξτε ή κάντε κλικ στα κελιά προορισμού · Esc για ακύρωση.
Daten ab Zeile 2 einfügen. Pro → Dashboard anzeigen.|Paste data from row 2. Pro → Show dashboard.|Pega los datos a partir de la fila 2. Pro → Mostrar panel.|पंक्ति 2 से डेटा चिपकाएँ। Pro → डैशबोर्ड दिखाएँ।|Επικολλήστε δεδομένα από τη γραμμή 2. Pro → Εμφάνιση πίνακα εργαλείων.
Daten ab Zeile 2 einfügen. Öffne anschließend Pro → Dashboard anzeigen.|Paste data from row 2. Then open Pro → Show dashboard.|Pega los datos a partir de la fila 2. Después abre Pro → Mostrar panel.|पंक्ति 2 से डेटा चिपकाएँ। फिर Pro → डैशबोर्ड दिखाएँ खोलें।|Επικολλήστε δεδομένα από τη γραμμή 2. Έπειτα ανοίξτε Pro → Εμφάνιση πίνακα εργαλείων.
Beispieldaten · vor produktiver Nutzung ersetzen.|Sample data · replace before real use.|Datos de ejemplo · sustitúyelos antes de usarlos en serio.|नमूना डेटा · वास्तविक उपयोग से पहले बदलें।|Δείγμα δεδομένων · αντικαταστήστε τα πριν από την πραγματική χρήση.
";

        /// <summary>
        /// Filled once by the type initializer. Static field initializers run in textual order, so
        /// Codes, declared above, already exists when ReadCatalog reads Codes.Length. If this field
        /// were moved above Codes, ReadCatalog would meet a null array during type initialization.
        /// Catalog is a const, so its position does not matter.
        /// </summary>
        private static readonly Dictionary<string, string[]> Translations = ReadCatalog();
        /// <summary>
        /// For each relabelled object and slot (text, tool tip or combo box item): the German text and
        /// the text last shown, so that a text the program set anew since the last Apply is taken as
        /// the new German original.
        /// </summary>
        private static readonly ConditionalWeakTable<object, string[]> Originals = new ConditionalWeakTable<object, string[]>();

        /// <summary>
        /// Turns the verbatim Catalog string into a lookup keyed by the German field. For example,
        /// the line "Kopieren|Copy|Copiar|…|Αντιγραφή" becomes the key "Kopieren" mapped to all
        /// five fields.
        /// </summary>
        private static Dictionary<string, string[]> ReadCatalog()
        {
            // Ordinal comparison matches exact characters with no case folding or culture rules.
            // "Fett" and "fett" are different keys. Fields are also never trimmed, so labels such
            // as "↶  Rückgängig" must match the catalog's spacing exactly.
            var table = new Dictionary<string, string[]>(StringComparer.Ordinal);
            // Splitting on '\r' and '\n' separately, with empty entries removed, handles both CRLF
            // and LF line endings in the source. The blank first line after the opening quote is
            // dropped the same way.
            foreach (string line in Catalog.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The bar has no escape form. A label that contains '|' would produce an extra
                // field, and the check below would then drop that line.
                string[] parts = line.Split('|');
                // Only lines with exactly one field per language are kept; any other line is
                // skipped silently, and its label stays German. A duplicate German key lets the
                // later line replace the earlier one. The whole array is stored with German at
                // index 0, so Text can index it directly with Current.
                if (parts.Length == Codes.Length) table[parts[0]] = parts;
            }
            // After this point the dictionary is only read. Text is its sole consumer, through
            // TryGetValue.
            return table;
        }

        /// <summary>
        /// Returns the current-language text for one exact German label. With Current = 2 (es),
        /// Text("Kopieren") gives "Copiar". Entries keep placeholders such as "{0} Zellen", so a
        /// label must be looked up before it is formatted: "5 Zellen" is not a key and would come
        /// back untranslated.
        /// </summary>
        internal static string Text(string german)
        {
            // Set only by TryGetValue below. It is read only when the lookup succeeded.
            string[] entry;
            // The input passes through unchanged in three cases: null input, German as the current
            // language (no lookup at all), and a label missing from the catalog. Unknown labels
            // therefore stay German rather than fail. The null test comes first because
            // Dictionary.TryGetValue throws on a null key.
            if (german == null || Current == German || !Translations.TryGetValue(german, out entry)) return german;
            // Every stored entry has Codes.Length fields, and Current stays within that range, so
            // the index cannot overrun. Example: the entry for "Datei" at Current 4 yields
            // "Αρχείο".
            return entry[Current];
        }

        /// <summary>
        /// A missing, unreadable or unknown setting selects German.
        /// </summary>
        internal static void Load(string path)
        {
            // Starting from German means that every failure path below, whether a missing file, an
            // I/O error or an unknown code, ends with German selected.
            int index = German;
            // Trim removes a trailing newline or spaces before the exact, case-sensitive match.
            // "es" gives 2, while "EN" or an empty file gives -1, which Math.Max turns into 0.
            // Only IOException and UnauthorizedAccessException are caught; any other exception
            // leaves this method and Current unchanged.
            try { if (File.Exists(path)) index = Math.Max(German, Array.IndexOf(Codes, File.ReadAllText(path).Trim())); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Assigned unconditionally, so a call with a missing file also resets an earlier
            // choice back to German.
            Current = index;
        }

        /// <summary>
        /// Persists the chosen language and makes it current. The index uses the same order as
        /// Codes and Names.
        /// </summary>
        internal static void Save(int index, string path)
        {
            // Rejects the index before the file is touched. This keeps Current within the range
            // that Text relies on when it indexes a catalog entry.
            if (index < 0 || index >= Codes.Length) throw new ArgumentOutOfRangeException("index");
            // Writes only the bare code with no newline, replacing the file's contents; Load's
            // Trim accepts this form as well. If the write throws, the next line is never reached
            // and Current keeps its old value.
            File.WriteAllText(path, Codes[index]);
            // Only Current changes here. Later Text calls use the new language at once, but
            // controls already on screen keep their old labels until Apply runs on them again.
            Current = index;
        }

        /// <summary>
        /// Shows a dialog modally after relabelling it for the current language.
        /// </summary>
        internal static DialogResult Show(Form dialog, IWin32Window owner)
        {
            // Relabelling before ShowDialog means the dialog's first paint is already translated.
            // Texts the dialog sets later in its own handlers are not covered by this call.
            Apply(dialog);
            // The modal result is returned unchanged, and owner is passed straight to ShowDialog.
            return dialog.ShowDialog(owner);
        }

        /// <summary>
        /// Relabels a control tree from its German originals, tool strips with their drop-down items
        /// and tool tips, combo box items and grid column headers included, so it can be applied
        /// again after every switch.
        /// </summary>
        internal static void Apply(Control control)
        {
            // Typed content is never relabelled; the string items of a combo box are.
            if (!(control is TextBoxBase) && !(control is ComboBox) && !(control is NumericUpDown))
                Relabel(control, 0, control.Text, text => control.Text = text);
            // For a combo box only its items are relabelled. Its Text was skipped above because it
            // reflects typed or selected content.
            var combo = control as ComboBox;
            if (combo != null)
                for (int i = 0; i < combo.Items.Count; i++)
                {
                    // A copy of the loop index fixes the position that this item's setter writes
                    // to. The same value is used as the Relabel slot, so item i keeps its own pair
                    // in the record.
                    int index = i;
                    // Non-string items, which a combo box shows through ToString, are left alone.
                    // With n string items, the combo's record grows to 2 * n entries.
                    if (combo.Items[i] is string) Relabel(combo, i, (string)combo.Items[i], text => combo.Items[index] = text);
                }
            // Tool strip items are not in the Controls collection, so they need their own walk.
            // MenuStrip, StatusStrip and ContextMenuStrip all derive from ToolStrip and take this
            // branch.
            var strip = control as ToolStrip;
            // Each item goes to the ToolStripItem overload, which also handles tool tips and
            // nested drop-downs.
            if (strip != null) foreach (ToolStripItem item in strip.Items) Apply(item);
            // Grid column headers are relabelled, but cell contents are not.
            var grid = control as DataGridView;
            // Each column is its own key in Originals, with its header text in slot 0.
            if (grid != null) foreach (DataGridViewColumn column in grid.Columns) Relabel(column, 0, column.HeaderText, text => column.HeaderText = text);
            // A context menu is not a child in Controls, so it is walked separately as a Control.
            // A strip shared by several controls is visited more than once; each later visit finds
            // its own last output in the record and changes nothing.
            if (control.ContextMenuStrip != null) Apply(control.ContextMenuStrip);
            // Depth-first recursion covers the whole tree, including containers nested at any
            // depth.
            foreach (Control child in control.Controls) Apply(child);
        }

        /// <summary>
        /// Relabels a single tool strip item and, for menus and split buttons, every item beneath
        /// it.
        /// </summary>
        private static void Apply(ToolStripItem item)
        {
            // Text box and combo box items hold user input. They are skipped whole, tool tip
            // included.
            if (item is ToolStripTextBox || item is ToolStripComboBox) return;
            // Slot 0 holds the item's visible text.
            Relabel(item, 0, item.Text, text => item.Text = text);
            // Slot 1 holds the tool tip, in the same record as the text. An empty tool tip is
            // ignored by Relabel, so its pair stays unset.
            Relabel(item, 1, item.ToolTipText, text => item.ToolTipText = text);
            // Only drop-down items have child collections, such as submenus and split-button
            // lists. Other items stop the recursion here.
            var menu = item as ToolStripDropDownItem;
            // Recursing through DropDownItems reaches every nested menu level, whether or not the
            // drop-down has ever been opened.
            if (menu != null) foreach (ToolStripItem child in menu.DropDownItems) Apply(child);
        }

        /// <summary>
        /// Translates one label slot and remembers its German source. Each owner maps in Originals
        /// to an array where slot s uses [2s] for the German original and [2s + 1] for the text
        /// last written. The weak table does not keep the owner alive.
        /// </summary>
        private static void Relabel(object owner, int slot, string shown, Action<string> set)
        {
            // Null or empty labels are skipped before any record is created or changed, so a blank
            // label leaves earlier data as it was.
            if (string.IsNullOrEmpty(shown)) return;
            // Filled by TryGetValue, or replaced below with a larger array.
            string[] record;
            // A new array is needed when the owner has no record yet, or when the record is too
            // short for this slot, for example when tool tip slot 1 arrives after slot 0.
            if (!Originals.TryGetValue(owner, out record) || record.Length < 2 * slot + 2)
            {
                // 2 * slot + 2 covers this slot's pair. Slot 0 needs 2 entries, and combo item 3
                // needs 8.
                var grown = new string[2 * slot + 2];
                // Copying the old array keeps the pairs of earlier slots when the record grows.
                if (record != null) record.CopyTo(grown, 0);
                // ConditionalWeakTable.Add throws if the key already exists, so the old entry is
                // removed first. Remove on a key that is absent simply returns false.
                Originals.Remove(owner);
                // The new array is stored and also assigned to record, so the lines below write
                // into the stored instance.
                Originals.Add(owner, record = grown);
            }
            // If the control still shows what was last written, the stored German is reused.
            // Otherwise the program has set a new text since, and that text becomes the German
            // original. Trace: "Speichern" at en gives ["Speichern", "Save"]; switching to es,
            // shown "Save" matches, so German stays "Speichern" and the result is "Guardar".
            string german = record[2 * slot + 1] == shown ? record[2 * slot] : shown;
            // A label missing from the catalog comes back unchanged, so a text the program set in
            // any language simply stays as it is.
            string translated = Text(german);
            // Assigning only on a difference leaves unchanged labels, and combo items that would
            // otherwise be replaced, untouched.
            if (translated != shown) set(translated);
            // Saves the German source for the next Apply, whether it was kept from before or newly
            // taken from shown.
            record[2 * slot] = german;
            // Saves exactly what is now displayed, so the next call can tell whether the program
            // has changed the label since.
            record[2 * slot + 1] = translated;
        }
    }
}
