/*
 * Translates command examples and typed prompts between German and four other UI languages, using
 * two pipe-delimited text tables held as constants. During type initialization the command table
 * is parsed into entries keyed by German name. Each localized template that differs from the
 * German one is then compiled into an anchored regular expression, and the rules are sorted so
 * those with more literal text are tried first. Example goes from German to a chosen language and
 * fills placeholders with stored sample arguments. Normalize goes the other way: it captures each
 * placeholder in a localized prompt and substitutes it into the German canonical template.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace wellavel
{
    /// <summary>
    /// All tables live in static readonly fields, and none of the methods here change them after
    /// initialization, so the class carries no per-call state.
    /// </summary>
    internal static class LocalizedCommands
    {
        // Entry: Key|Canonical|x1~x2~x3|n1|p1|n2|p2|n3|p3|n4|p4
        private const string Catalog =
@"
Datei exportieren|exportiere {0}|xlsx|Export file|export {0}|Exportar archivo|exporta {0}|फ़ाइल निर्यात करें|{0} निर्यात करें|Εξαγωγή αρχείου|εξαγωγή {0}
Statistik anzeigen|statistik {0}|A1:B20|Show statistics|statistics {0}|Mostrar estadísticas|estadísticas {0}|आँकड़े दिखाएँ|आँकड़े {0}|Εμφάνιση στατιστικών|στατιστικά {0}
Daten gruppieren|gruppiere {0} nach {1} mit summe {2}|A1:C20~A~C|Group and sum|group {0} by {1} with sum {2}|Agrupar y sumar|agrupa {0} por {1} con suma {2}|समूह बनाएँ और जोड़ें|{0} को {1} से समूहित करें और {2} जोड़ें|Ομαδοποίηση και άθροισμα|ομαδοποίησε {0} κατά {1} με άθροισμα {2}
Zeilen an Tabelle anhängen|hänge {0} an {1} an|G2:H10~Umsatz|Append rows|append {0} to table {1}|Agregar filas|agrega {0} a tabla {1}|पंक्तियाँ जोड़ें|{0} को तालिका {1} में जोड़ें|Προσθήκη γραμμών|πρόσθεσε {0} στον πίνακα {1}
Sichtbare Tabellenwerte summieren|tabellensumme {0} nach {1}|Umsatz[Betrag]~E1|Sum visible values|table sum {0} into {1}|Sumar valores visibles|suma de tabla {0} en {1}|दिख रहे मानों का योग|तालिका योग {0} को {1} में|Άθροισμα ορατών τιμών|άθροισμα πίνακα {0} στο {1}
Ordner als Importrezept speichern|importrezept {0} als {1} datum {2}|""C:\Daten\Monate""~Monatsdaten~""Datum""|Save folder import|import recipe {0} as {1} date {2}|Guardar importación de carpeta|receta de importación {0} como {1} fecha {2}|फ़ोल्डर आयात सहेजें|आयात विधि {0} को {1} नाम से तारीख {2}|Αποθήκευση εισαγωγής φακέλου|συνταγή εισαγωγής {0} ως {1} ημερομηνία {2}
Importrezept aktualisieren|aktualisiere {0}|Monatsdaten|Refresh import|refresh import {0}|Actualizar importación|actualiza importación {0}|आयात ताज़ा करें|आयात {0} ताज़ा करें|Ανανέωση εισαγωγής|ανανέωσε εισαγωγή {0}
Formel prüfen|prüfe formel {0}|D2|Audit formula|audit formula {0}|Revisar fórmula|revisa fórmula {0}|सूत्र जाँचें|सूत्र {0} जाँचें|Έλεγχος τύπου|έλεγξε τύπο {0}
Zelle füllen|schreibe {0} in {1}|1~A1|Write to cell|write {0} in {1}|Escribir en celda|escribe {0} en {1}|सेल में लिखें|{0} को सेल {1} में लिखें|Εγγραφή σε κελί|γράψε {0} στο {1}
Spalten auf allen Blättern füllen|alle: {0}|Prüfer=G.A.; Datum=7.1.2027|Fill all sheets|all: {0}|Rellenar todas las hojas|todas: {0}|सभी शीट भरें|सभी: {0}|Συμπλήρωση όλων των φύλλων|όλα: {0}
Sammelbefehl zuerst prüfen|alle?: {0}|Prüfer=G.A.; Datum=7.1.2027|Preview workbook changes|all?: {0}|Previsualizar cambios|todas?: {0}|बदलावों का पूर्वावलोकन|सभी?: {0}|Προεπισκόπηση αλλαγών|όλα?: {0}
Nur leere Zellen ergänzen|alle leer: {0}|Prüfer=G.A.|Fill blanks on all sheets|all blanks: {0}|Rellenar solo celdas vacías|todas vacías: {0}|केवल खाली सेल भरें|सभी खाली: {0}|Συμπλήρωση μόνο κενών κελιών|όλα κενά: {0}
Spalten auf dem aktiven Blatt füllen|blatt: {0}|Prüfer=G.A.|Fill active sheet|sheet: {0}|Rellenar hoja activa|hoja: {0}|सक्रिय शीट भरें|शीट: {0}|Συμπλήρωση ενεργού φύλλου|φύλλο: {0}
Letzte Änderung rückgängig machen|rückgängig||Undo last change|undo|Deshacer último cambio|deshacer|अंतिम बदलाव पूर्ववत करें|पूर्ववत|Αναίρεση τελευταίας αλλαγής|αναίρεση
Spalte füllen|fülle in Spalte {0} {1} ein|Y~""G.A.""|Fill column|fill column {0} with {1}|Rellenar columna|rellena columna {0} con {1}|स्तंभ भरें|स्तंभ {0} में {1} भरें|Συμπλήρωση στήλης|συμπλήρωσε στήλη {0} με {1}
Zellbereich füllen|fülle {0} mit {1}|Y2:Y20~""G.A.""|Fill range|fill range {0} with {1}|Rellenar rango|rellena rango {0} con {1}|सेल श्रेणी भरें|श्रेणी {0} में {1} भरें|Συμπλήρωση περιοχής|συμπλήρωσε περιοχή {0} με {1}
Text unverändert schreiben|schreibe Text {0} in {1}|""0017""~A1|Write literal text|write text {0} in {1}|Escribir texto literal|escribe texto {0} en {1}|मूल टेक्स्ट लिखें|टेक्स्ट {0} को {1} में रखें|Εγγραφή αυτούσιου κειμένου|γράψε κείμενο {0} στο {1}
Formel in eine Zelle schreiben|{0} = {1}|D2~SUM(B2:B20)|Write cell formula|{0} = {1}|Escribir fórmula en celda|{0} = {1}|सेल में सूत्र लिखें|{0} = {1}|Εγγραφή τύπου σε κελί|{0} = {1}
Zeilen filtern|filter {0}={1}|B~Offen|Filter rows by exact value|filter {0}={1}|Filtrar filas por valor exacto|filtra {0}={1}|सटीक मान से फ़िल्टर करें|फ़िल्टर {0}={1}|Φιλτράρισμα ακριβούς τιμής|φίλτρο {0}={1}
Leere Zellen filtern|filter {0} leer|B|Filter blanks|filter {0} blank|Filtrar celdas vacías|filtra {0} vacío|खाली सेल फ़िल्टर करें|फ़िल्टर {0} खाली|Φιλτράρισμα κενών κελιών|φίλτρο {0} κενό
Nicht leere Zellen filtern|filter {0} nicht leer|B|Filter nonblanks|filter {0} nonblank|Filtrar celdas no vacías|filtra {0} no vacío|भरे सेल फ़िल्टर करें|फ़िल्टर {0} भरा|Φιλτράρισμα μη κενών κελιών|φίλτρο {0} μη κενό
Filter aufheben|filter aus||Clear sheet filters|clear filters|Quitar filtros de hoja|quita filtros|शीट के फ़िल्टर हटाएँ|फ़िल्टर हटाएँ|Κατάργηση φίλτρων φύλλου|κατάργησε φίλτρα
Neues Blatt anlegen|neu {0}|Auswertung|Create sheet|new sheet {0}|Crear hoja|nueva hoja {0}|नई शीट बनाएँ|नई शीट {0}|Δημιουργία φύλλου|νέο φύλλο {0}
Ergebnis in neues Blatt kopieren|erstelle ein neues Tabellenblatt namens {0} und kopiere {1} nach {2}|Auswertung~SUM(B2:B20)~A1|Copy formula result to new sheet|new sheet {0} and copy result {1} to {2}|Copiar resultado a hoja nueva|nueva hoja {0} y copia resultado {1} a {2}|नतीजा नई शीट में कॉपी करें|नई शीट {0} में परिणाम {1} को {2} पर कॉपी करें|Αντιγραφή αποτελέσματος σε νέο φύλλο|νέο φύλλο {0} και αντίγραψε αποτέλεσμα {1} στο {2}
Zellbereich in neues Blatt kopieren|erstelle ein neues Tabellenblatt namens {0} und kopiere {1} nach {2}|Kopie~A1:C10~A1|Copy range to new sheet|new sheet {0} and copy range {1} to {2}|Copiar rango a hoja nueva|nueva hoja {0} y copia rango {1} a {2}|श्रेणी नई शीट में कॉपी करें|नई शीट {0} में श्रेणी {1} को {2} पर कॉपी करें|Αντιγραφή περιοχής σε νέο φύλλο|νέο φύλλο {0} και αντίγραψε περιοχή {1} στο {2}
Zu einer Zelle springen|zu {0}|A1|Go to cell|go to {0}|Ir a celda|ir a {0}|सेल पर जाएँ|सेल {0} पर जाएँ|Μετάβαση σε κελί|πήγαινε στο {0}
Zum Tabellenblatt wechseln|blatt {0}|Auswertung|Switch sheet|switch to sheet {0}|Cambiar de hoja|ir a hoja {0}|शीट बदलें|शीट {0} पर जाएँ|Αλλαγή φύλλου|πήγαινε στο φύλλο {0}
Nach Zahlen filtern|filter {0} > {1}|Betrag~100|Filter numbers|filter {0} > {1}|Filtrar números|filtra {0} > {1}|संख्याएँ फ़िल्टर करें|फ़िल्टर {0} > {1}|Φιλτράρισμα αριθμών|φίλτρο {0} > {1}
Zwischen zwei Zahlen filtern|filter {0} zwischen {1} und {2}|Betrag~100~250|Filter between numbers|filter {0} between {1} and {2}|Filtrar entre dos números|filtra {0} entre {1} y {2}|दो संख्याओं के बीच फ़िल्टर करें|फ़िल्टर {0} को {1} और {2} के बीच|Φιλτράρισμα μεταξύ αριθμών|φίλτρο {0} μεταξύ {1} και {2}
Nach mehreren Werten filtern|filter {0} in {1}|Status~Offen; Wartet|Filter allowed values|filter {0} in {1}|Filtrar varios valores|filtra {0} en {1}|कई मान फ़िल्टर करें|फ़िल्टर {0} में {1}|Φιλτράρισμα πολλών τιμών|φίλτρο {0} μέσα σε {1}
Nach enthaltenem Text filtern|filter {0} enthält {1}|Status~Offen|Filter by contained text|filter {0} contains {1}|Filtrar por texto incluido|filtra {0} contiene {1}|शामिल टेक्स्ट फ़िल्टर करें|फ़िल्टर {0} में टेक्स्ट {1}|Φιλτράρισμα βάσει κειμένου|φίλτρο {0} περιέχει {1}
Filter einer Spalte aufheben|filter {0} aus|Status|Clear column filter|clear filter for {0}|Quitar filtro de columna|quita filtro de {0}|स्तंभ का फ़िल्टर हटाएँ|फ़िल्टर हटाएँ स्तंभ {0}|Κατάργηση φίλτρου στήλης|κατάργησε φίλτρο για {0}
Zeilen sortieren|sortiere {0} nach {1} absteigend|A1:D200~Betrag|Sort rows descending|sort {0} by {1} descending|Ordenar filas en orden descendente|ordena {0} por {1} descendente|पंक्तियाँ अवरोही क्रम में लगाएँ|{0} को {1} से अवरोही क्रम में लगाएँ|Φθίνουσα ταξινόμηση γραμμών|ταξινόμησε {0} κατά {1} φθίνουσα
Text ersetzen|ersetze {0} durch {1} in {2}|""Offen""~""Erledigt""~C2:C200|Replace text|replace {0} with {1} in {2}|Reemplazar texto|reemplaza {0} por {1} en {2}|टेक्स्ट बदलें|{0} को {1} से {2} में बदलें|Αντικατάσταση κειμένου|αντικατάστησε {0} με {1} στο {2}
Ersetzen zuerst prüfen|ersetze? {0} durch {1} in {2}|""Offen""~""Erledigt""~C2:C200|Preview replacements|replace? {0} with {1} in {2}|Previsualizar reemplazos|reemplaza? {0} por {1} en {2}|प्रतिस्थापन का पूर्वावलोकन|{0} को {1} से {2} में बदलें?|Προεπισκόπηση αντικαταστάσεων|αντικατάστησε? {0} με {1} στο {2}
Duplikate entfernen|entferne duplikate in {0}|A1:D200|Remove duplicates|remove duplicates in {0}|Quitar duplicados|elimina duplicados en {0}|डुप्लिकेट हटाएँ|{0} में डुप्लिकेट हटाएँ|Κατάργηση διπλοτύπων|αφαίρεσε διπλότυπα στο {0}
Bereich benennen|benenne {0} als {1}|B2:B20~Umsatz|Name a range|name range {0} as {1}|Nombrar rango|nombra rango {0} como {1}|श्रेणी को नाम दें|श्रेणी {0} का नाम {1} रखें|Ονομασία περιοχής|ονόμασε περιοχή {0} ως {1}
Strukturierte Tabelle anlegen|tabelle {0} als {1}|A1:D20~Verkaeufe|Create table|table {0} as {1}|Crear tabla|tabla {0} como {1}|तालिका बनाएँ|तालिका {0} को {1} नाम दें|Δημιουργία πίνακα|πίνακας {0} ως {1}
Diagramm anlegen|diagramm {0} als {1} mit säulen|A1:B20~""Umsatz nach Team""|Create column chart|column chart {0} as {1}|Crear gráfico de columnas|gráfico de columnas {0} como {1}|स्तंभ चार्ट बनाएँ|स्तंभ चार्ट {0} को {1} नाम दें|Δημιουργία γραφήματος στηλών|γράφημα στηλών {0} ως {1}
Diagramm anzeigen|zeige diagramm {0}|""Umsatz nach Team""|Show chart|show chart {0}|Mostrar gráfico|muestra gráfico {0}|चार्ट दिखाएँ|चार्ट {0} दिखाएँ|Εμφάνιση γραφήματος|δείξε γράφημα {0}
Pivot-Auswertung anlegen|pivot {0} als {1} mit {2}|A1:C20~Teams~1,2|Create pivot report|pivot {0} as {1} with {2}|Crear tabla dinámica|tabla dinámica {0} como {1} con {2}|पिवट रिपोर्ट बनाएँ|पिवट {0} को {1} नाम से {2} के साथ बनाएँ|Δημιουργία συγκεντρωτικού πίνακα|συγκεντρωτικός {0} ως {1} με {2}
Dashboard öffnen|erstelle dashboard||Open dashboard|open dashboard|Abrir panel|abre panel|डैशबोर्ड खोलें|डैशबोर्ड खोलें|Άνοιγμα πίνακα εργαλείων|άνοιξε πίνακα εργαλείων
Pivot-Tabelle erstellen|erstelle pivot {0} als {1} mit {2} und anzahl|A1:C20~Teams~1,2|Create pivot counting rows|create pivot {0} as {1} with {2} and count|Crear tabla dinámica con conteo|crea tabla dinámica {0} como {1} con {2} y conteo|गिनती वाली पिवट बनाएँ|पिवट {0} को {1} नाम से {2} और गिनती के साथ बनाएँ|Δημιουργία πίνακα με καταμέτρηση|φτιάξε συγκεντρωτικό {0} ως {1} με {2} και πλήθος
Pivot-Auswertung anzeigen|zeige pivot {0}|Teams|Show pivot report|show pivot {0}|Mostrar tabla dinámica|muestra tabla dinámica {0}|पिवट रिपोर्ट दिखाएँ|पिवट {0} दिखाएँ|Εμφάνιση συγκεντρωτικού πίνακα|δείξε συγκεντρωτικό {0}
Dropdownliste anlegen|dropdown {0} als {1} mit {2}|C2:C20~Status~Offen; Erledigt|Create dropdown list|dropdown {0} as {1} with {2}|Crear lista desplegable|lista desplegable {0} como {1} con {2}|ड्रॉपडाउन सूची बनाएँ|ड्रॉपडाउन {0} को {1} नाम से {2} के साथ|Δημιουργία αναπτυσσόμενης λίστας|λίστα επιλογών {0} ως {1} με {2}
Bedingte Formatierung anlegen|markiere {0} als {1} mit {2}|B2:B20~Hoch~> 100|Create conditional formatting|highlight {0} as {1} with {2}|Crear formato condicional|resalta {0} como {1} con {2}|सशर्त स्वरूप बनाएँ|{0} को {1} नाम से {2} पर हाइलाइट करें|Δημιουργία μορφοποίησης υπό όρους|επισήμανε {0} ως {1} με {2}
Blattobjekte auflisten|blattobjekte||List sheet objects|list sheet objects|Listar objetos de hoja|lista objetos de hoja|शीट ऑब्जेक्ट सूचीबद्ध करें|शीट ऑब्जेक्ट सूची|Λίστα αντικειμένων φύλλου|λίστα αντικειμένων φύλλου
Benannten Bereich ändern|ändere bereich {0} als {1}|B2:B30~Umsatz|Edit named range|edit range {0} as {1}|Editar rango con nombre|edita rango {0} como {1}|नामित श्रेणी बदलें|श्रेणी {0} को {1} नाम से बदलें|Επεξεργασία ονομασμένης περιοχής|άλλαξε περιοχή {0} ως {1}
Blattobjekt entfernen|entferne blattobjekt {0}|Umsatz|Remove sheet object|remove sheet object {0}|Eliminar objeto de hoja|elimina objeto de hoja {0}|शीट ऑब्जेक्ट हटाएँ|शीट ऑब्जेक्ट {0} हटाएँ|Κατάργηση αντικειμένου φύλλου|αφαίρεσε αντικείμενο φύλλου {0}
Blattobjekte bearbeiten|blattobjekte bearbeiten||Manage sheet objects|manage sheet objects|Gestionar objetos de hoja|gestiona objetos de hoja|शीट ऑब्जेक्ट प्रबंधित करें|शीट ऑब्जेक्ट प्रबंधित करें|Διαχείριση αντικειμένων φύλλου|διαχειρίσου αντικείμενα φύλλου
";
        /// <summary>
        /// Each line holds a function name followed by four descriptions, in the same language
        /// order as the name/pattern pairs of the command catalog. FormulaDescriptions parses this
        /// table.
        /// </summary>
        private const string FormulaCatalog =
@"
SUM|Adds numeric values.|Suma valores numéricos.|संख्यात्मक मान जोड़ता है।|Προσθέτει αριθμητικές τιμές.
AVERAGE|Calculates the arithmetic mean.|Calcula la media aritmética.|अंकगणितीय औसत निकालता है।|Υπολογίζει τον αριθμητικό μέσο όρο.
COUNT|Counts numeric cells.|Cuenta celdas numéricas.|संख्या वाले सेल गिनता है।|Μετρά τα αριθμητικά κελιά.
COUNTA|Counts cells with values.|Cuenta las celdas que tienen un valor.|मान वाले सेल गिनता है।|Μετρά τα κελιά με τιμή.
MIN|Returns the smallest value.|Devuelve el valor mínimo.|सबसे छोटा मान देता है।|Επιστρέφει τη μικρότερη τιμή.
MAX|Returns the largest value.|Devuelve el valor máximo.|सबसे बड़ा मान देता है।|Επιστρέφει τη μεγαλύτερη τιμή.
IF|Returns one of two results based on a condition.|Devuelve uno de dos resultados según una condición.|शर्त के आधार पर दो में से एक परिणाम देता है।|Επιστρέφει ένα από δύο αποτελέσματα βάσει συνθήκης.
IFERROR|Returns a fallback when a formula produces an error.|Devuelve un valor alternativo cuando hay un error.|सूत्र में त्रुटि होने पर वैकल्पिक मान देता है।|Επιστρέφει εναλλακτική τιμή όταν υπάρχει σφάλμα.
SUMIF|Adds values that meet a condition.|Suma valores que cumplen una condición.|शर्त पूरी करने वाले मान जोड़ता है।|Προσθέτει τιμές που πληρούν μια συνθήκη.
SUMIFS|Adds values that meet all conditions.|Suma valores que cumplen todas las condiciones.|सभी शर्तें पूरी करने वाले मान जोड़ता है।|Προσθέτει τιμές που πληρούν όλες τις συνθήκες.
COUNTIF|Counts cells that meet a condition.|Cuenta celdas que cumplen una condición.|शर्त पूरी करने वाले सेल गिनता है।|Μετρά τα κελιά που πληρούν μια συνθήκη.
COUNTIFS|Counts positions that meet all conditions.|Cuenta posiciones que cumplen todas las condiciones.|सभी शर्तें पूरी करने वाली स्थितियाँ गिनता है।|Μετρά τις θέσεις που πληρούν όλες τις συνθήκες.
MAXIFS|Returns the largest value that meets all conditions.|Devuelve el mayor valor que cumple todas las condiciones.|सभी शर्तें पूरी करने वाला सबसे बड़ा मान देता है।|Επιστρέφει τη μεγαλύτερη τιμή που πληροί όλες τις συνθήκες.
XLOOKUP|Looks for a key and returns the paired value.|Busca una clave y devuelve el valor correspondiente.|कुंजी ढूँढकर उससे जुड़ा मान देता है।|Αναζητά ένα κλειδί και επιστρέφει την αντίστοιχη τιμή.
VLOOKUP|Looks up a key in the first column.|Busca una clave en la primera columna.|पहले स्तंभ में कुंजी ढूँढता है।|Αναζητά ένα κλειδί στην πρώτη στήλη.
FILTER|Returns only the rows that meet a condition.|Devuelve las filas que cumplen una condición.|शर्त पूरी करने वाली पंक्तियाँ देता है।|Επιστρέφει τις γραμμές που πληρούν μια συνθήκη.
SORT|Returns a sorted range.|Devuelve un rango ordenado.|क्रमबद्ध श्रेणी देता है।|Επιστρέφει μια ταξινομημένη περιοχή.
UNIQUE|Returns distinct values or rows.|Devuelve valores o filas únicos.|अलग-अलग मान या पंक्तियाँ देता है।|Επιστρέφει μοναδικές τιμές ή γραμμές.
TEXT|Formats a number or date as text.|Formatea un número o fecha como texto.|संख्या या तारीख को टेक्स्ट में स्वरूपित करता है।|Μορφοποιεί έναν αριθμό ή μια ημερομηνία ως κείμενο.
TODAY|Returns the current date.|Devuelve la fecha actual.|आज की तारीख देता है।|Επιστρέφει τη σημερινή ημερομηνία.
EOMONTH|Returns the last day of the target month.|Devuelve el último día del mes de destino.|लक्षित महीने का अंतिम दिन देता है।|Επιστρέφει την τελευταία ημέρα του μήνα-στόχου.
";
        /// <summary>
        /// Only {0}, {1} and {2} are recognized. A {3} would stay literal text in Expand and would
        /// be escaped as plain characters in a compiled rule.
        /// </summary>
        private static readonly Regex Placeholder = new Regex(@"\{([0-2])\}");
        /// <summary>
        /// Static fields initialize in textual order, so Placeholder and Entries must stay above
        /// Rules: BuildRules reads Entries, and AddRule uses Placeholder. A malformed or repeated
        /// catalog line throws here, which surfaces as a TypeInitializationException on first use
        /// of the class.
        /// </summary>
        private static readonly Dictionary<string, Entry> Entries = ReadEntries();
        /// <summary>
        /// Holds the rules sorted by Specificity, highest first, which is the order Normalize tries
        /// them in.
        /// </summary>
        private static readonly Rule[] Rules = BuildRules();

        /// <summary>
        /// Keys are the German category names found on CommandExample.Category. Each value lists
        /// the four translations in catalog language order and is indexed with language - 1.
        /// </summary>
        private static readonly Dictionary<string, string[]> Categories = new Dictionary<string, string[]>
        {
            { "Daten", new[] { "Data", "Datos", "डेटा", "Δεδομένα" } },
            { "Import", new[] { "Import", "Importación", "आयात", "Εισαγωγή" } },
            { "Formeln", new[] { "Formulas", "Fórmulas", "सूत्र", "Τύποι" } },
            { "Arbeitsblatt", new[] { "Worksheet", "Hoja", "शीट", "Φύλλο" } },
            { "Arbeitsmappe", new[] { "Workbook", "Libro", "कार्यपुस्तिका", "Βιβλίο εργασίας" } },
            { "Bearbeiten", new[] { "Editing", "Edición", "संपादन", "Επεξεργασία" } },
            { "Navigation", new[] { "Navigation", "Navegación", "नेविगेशन", "Πλοήγηση" } },
            { "Filter", new[] { "Filter", "Filtros", "फ़िल्टर", "Φίλτρα" } },
            { "Blattobjekte", new[] { "Sheet objects", "Objetos de hoja", "शीट ऑब्जेक्ट", "Αντικείμενα φύλλου" } },
            { "Rechnen und zählen", new[] { "Math and counting", "Cálculo y recuento", "गणना और गिनती", "Υπολογισμοί και μέτρηση" } },
            { "Bedingungen und Logik", new[] { "Conditions and logic", "Condiciones y lógica", "शर्तें और तर्क", "Συνθήκες και λογική" } },
            { "Nachschlagen", new[] { "Lookups", "Búsquedas", "लुकअप", "Αναζητήσεις" } },
            { "Text", new[] { "Text", "Texto", "टेक्स्ट", "Κείμενο" } },
            { "Datum", new[] { "Dates", "Fechas", "तारीखें", "Ημερομηνίες" } },
            { "Dynamische Bereiche", new[] { "Dynamic arrays", "Matrices dinámicas", "डायनामिक ऐरे", "Δυναμικοί πίνακες" } },
            { "Statistik und Finanzen", new[] { "Statistics and finance", "Estadística y finanzas", "सांख्यिकी और वित्त", "Στατιστική και οικονομικά" } },
        };

        /// <summary>
        /// Maps a function name to its four descriptions. Blank lines are dropped by
        /// RemoveEmptyEntries, and a repeated name would make ToDictionary throw during
        /// initialization.
        /// </summary>
        private static readonly Dictionary<string, string[]> FormulaDescriptions =
            FormulaCatalog.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split('|'))
                .ToDictionary(parts => parts[0], parts => parts.Skip(1).ToArray(), StringComparer.Ordinal);

        /// <summary>
        /// One parsed line of Catalog.
        /// </summary>
        private sealed class Entry
        {
            /// <summary>
            /// Key is the German display name matched against CommandExample.Name. Canonical is the
            /// German command template, with {0}-{2} placeholders, that Normalize produces.
            /// </summary>
            public string Key, Canonical;
            /// <summary>
            /// Sample values for the placeholders, from the ~-separated third field. An empty field
            /// yields one empty string, which is harmless because those entries have no
            /// placeholders.
            /// </summary>
            public string[] Arguments;
            /// <summary>
            /// Four-element arrays of localized display names and localized command templates, both
            /// indexed by language - 1.
            /// </summary>
            public string[] Names, Patterns;
        }

        /// <summary>
        /// A compiled matcher that recognizes one localized template and rewrites it into
        /// Canonical.
        /// </summary>
        private sealed class Rule
        {
            /// <summary>
            /// German template to produce. It may be a derived variant not written in the catalog,
            /// such as an ascending sort or a dashboard with an argument.
            /// </summary>
            public string Canonical;
            /// <summary>
            /// Anchored at both ends, case-insensitive, culture-invariant and limited to 30 ms per
            /// match.
            /// </summary>
            public Regex Pattern;
            /// <summary>
            /// Number of literal characters in the localized template once placeholders are
            /// removed; a higher value means the rule is tried earlier.
            /// </summary>
            public int Specificity;
        }

        /// <summary>
        /// German items come back unchanged. Any other language value must lie between 1 and 4,
        /// because it indexes four-element arrays as language - 1. Catalog commands get a localized
        /// name, the generic command tip and a prompt built from the localized pattern with the
        /// sample arguments. For English, "Spalte füllen" becomes "Fill column" with prompt fill
        /// column Y with "G.A.". Formula items keep their name and prompt but receive a localized
        /// description.
        /// </summary>
        internal static CommandExample Example(CommandExample item, int language)
        {
            if (language == UiLanguage.German) return item;
            // A category missing from Categories keeps its German text.
            var category = Categories.TryGetValue(item.Category, out var names) ? names[language - 1] : item.Category;
            Entry entry;
            // Catalog lookup uses the German display name with ordinal, case-sensitive comparison.
            if (Entries.TryGetValue(item.Name, out entry))
                return new CommandExample(entry.Names[language - 1], category, Tip(language, false),
                    Expand(entry.Patterns[language - 1], i => entry.Arguments[i]), false);
            // Only reached for names absent from the catalog. The formula prompt passes through
            // unchanged, and a function missing from FormulaDescriptions gets the generic formula
            // tip instead.
            if (item.IsFormula)
                return new CommandExample(item.Name, category,
                    FormulaDescriptions.TryGetValue(item.Name, out var descriptions) ? descriptions[language - 1] : Tip(language, true),
                    item.Prompt, true);
            // Items that are neither catalog commands nor formulas are returned as given, with the
            // category left untranslated too.
            return item;
        }

        /// <summary>
        /// Returns one of two four-language hint texts: the first row for commands, the second for
        /// formulas. The arrays are rebuilt on every call.
        /// </summary>
        private static string Tip(int language, bool formula)
        {
            var texts = new[] { new[] {
"Insert the example, adapt the range and values, then press Enter.",
"Inserta el ejemplo, ajusta el rango y los valores y pulsa Intro.",
"उदाहरण डालें, श्रेणी और मान बदलें, फिर Enter दबाएँ।",
"Εισαγάγετε το παράδειγμα, προσαρμόστε την περιοχή και τις τιμές και πιέστε Enter." }, new[] {
"Enter the formula as shown. Function names and argument separators follow wellavel formula syntax.",
"Escribe la fórmula tal como aparece. Los nombres de función y los separadores siguen la sintaxis de wellavel.",
"सूत्र को उदाहरण की तरह लिखें। फ़ंक्शन नाम और तर्क विभाजक wellavel के सिंटैक्स के अनुसार हैं।",
"Πληκτρολογήστε τον τύπο όπως εμφανίζεται. Τα ονόματα συναρτήσεων και τα διαχωριστικά ακολουθούν τη σύνταξη του wellavel."} };
            return texts[formula ? 1 : 0][language - 1];
        }

        /// <summary>
        /// Parses Catalog into a dictionary keyed by the first field. Fields 3/4, 5/6, 7/8 and 9/10
        /// form the four name/template pairs in language order.
        /// </summary>
        private static Dictionary<string, Entry> ReadEntries()
        {
            var entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
            // The verbatim string's leading and trailing line breaks produce empty pieces that
            // RemoveEmptyEntries drops. Splitting on both \r and \n makes either line-ending style
            // work.
            foreach (var line in Catalog.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Fields cannot contain '|'. Doubled quotes in the verbatim literal become single
                // " characters, so sample arguments such as "G.A." keep their quotes.
                var p = line.Split('|');
                // Every line needs exactly 11 fields; the message includes the first field so the
                // bad line can be found.
                if (p.Length != 11) throw new InvalidOperationException("Invalid localized command: " + p[0]);
                // Dictionary.Add throws on a repeated key, so each German display name must appear
                // once.
                entries.Add(p[0], new Entry
                {
                    Key = p[0], Canonical = p[1], Arguments = p[2].Split('~'),
                    Names = new[] { p[3], p[5], p[7], p[9] }, Patterns = new[] { p[4], p[6], p[8], p[10] }
                });
            }
            return entries;
        }

        /// <summary>
        /// Builds the translation rules from Entries. Only localized templates become rules, so a
        /// German canonical prompt is never rewritten unless some localized template happens to
        /// match it too.
        /// </summary>
        private static Rule[] BuildRules()
        {
            var rules = new List<Rule>();
            foreach (var entry in Entries.Values)
                foreach (var pattern in entry.Patterns)
                    if (!string.Equals(pattern, entry.Canonical, StringComparison.OrdinalIgnoreCase))
                    {
                        // Templates equal to the canonical one, ignoring case, were skipped just
                        // above because rewriting them would change nothing. That covers "{0} =
                        // {1}" and "filter {0}={1}" in every language.
                        AddRule(rules, entry.Canonical, pattern);
                        // The dashboard command also accepts a trailing argument, for example open
                        // dashboard Q1 becomes erstelle dashboard Q1.
                        if (entry.Key == "Dashboard öffnen") AddRule(rules, entry.Canonical + " {0}", pattern + " {0}");
                        // The catalog lists only the descending sort. The ascending form is
                        // derived by swapping the direction word in the localized template and
                        // absteigend for aufsteigend in the canonical one.
                        if (entry.Key == "Zeilen sortieren")
                        {
                            // The two arrays are paired by index, so descendingWords[i] must stay
                            // aligned with ascendingWords[i].
                            var descendingWords = new[] { "descending", "descendente", "अवरोही", "φθίνουσα" };
                            var ascendingWords = new[] { "ascending", "ascendente", "आरोही", "αύξουσα" };
                            // For example, sort A1:D9 by Betrag ascending becomes sortiere A1:D9
                            // nach Betrag aufsteigend.
                            for (var i = 0; i < descendingWords.Length; i++)
                                if (pattern.Contains(descendingWords[i])) AddRule(rules,
                                    entry.Canonical.Replace("absteigend", "aufsteigend"), pattern.Replace(descendingWords[i], ascendingWords[i]));
                        }
                    }
            // OrderByDescending is stable, so rules with equal Specificity keep their insertion
            // order. Sorting matters where one template contains another. Spanish "filtra {0} no
            // vacío" scores 16 and "filtra {0} vacío" scores 13. For filtra B no vacío the first
            // rule wins with v0 = B; otherwise the second rule would match with v0 = "B no".
            return rules.OrderByDescending(rule => rule.Specificity).ToArray();
        }

        /// <summary>
        /// Compiles one localized template into an anchored regex whose named groups v0-v2
        /// correspond to the placeholders, then appends the rule.
        /// </summary>
        private static void AddRule(List<Rule> rules, string canonical, string pattern)
        {
            // index marks the end of the previous placeholder, so the text between placeholders is
            // escaped as literal.
            var index = 0;
            var expression = string.Empty;
            foreach (Match match in Placeholder.Matches(pattern))
            {
                expression += Literal(pattern.Substring(index, match.Index - index));
                // A placeholder matches lazily as a run of either whole quoted segments ("…", „…“,
                // “…”, '…') or single non-quote characters. Separator words inside quotes
                // therefore cannot end the capture, and an unpaired quote character cannot be
                // captured at all, so the rule fails. With laziness the first placeholder takes as
                // little as the anchored pattern allows. For "replace {0} with {1} in {2}", the
                // input replace a with b with c in C2 gives v0 = a, v1 = "b with c" and v2 = C2.
                expression += "(?<v" + match.Groups[1].Value + ">(?:\"[^\"]*\"|„[^“]*“|“[^”]*”|'[^']*'|[^\"„“”'])*?)";
                index = match.Index + match.Length;
            }
            // Adds the literal text after the last placeholder, or the whole template when there
            // are none.
            expression += Literal(pattern.Substring(index));
            rules.Add(new Rule
            {
                Canonical = canonical,
                Specificity = Placeholder.Replace(pattern, string.Empty).Length,
                Pattern = new Regex("^" + expression + "$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase,
                    TimeSpan.FromMilliseconds(30))
            });
        }

        /// <summary>
        /// Escapes text for use in a pattern and loosens its spaces.
        /// </summary>
        private static string Literal(string value)
        {
            // Regex.Escape turns each space into "\ ". Replacing that with \s+ lets any run of
            // whitespace, such as two spaces or a tab, stand in for one space. At least one
            // whitespace character is still required.
            return Regex.Escape(value).Replace(@"\ ", @"\s+");
        }

        /// <summary>
        /// Replaces each {n} with the callback's value for n. It serves both display prompts from
        /// sample arguments and canonical rewriting from captures.
        /// </summary>
        private static string Expand(string pattern, Func<int, string> argument)
        {
            return Placeholder.Replace(pattern, match => argument(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Rewrites a localized prompt into its German canonical command, or returns it unchanged
        /// when no rule applies.
        /// </summary>
        internal static string Normalize(string prompt)
        {
            // Formulas starting with "=" pass through untouched. So does anything beginning
            // "filter row " or "filter rows ", which the English filter rules would otherwise
            // capture: filter rows where B contains x would match "filter {0} contains {1}" with
            // v0 = "rows where B".
            if (prompt.StartsWith("=", StringComparison.Ordinal) ||
                Regex.IsMatch(prompt, @"^filter\s+rows?\s", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return prompt;
            // Rules are tried from most to least specific, and the first acceptable match wins.
            foreach (var rule in Rules)
            {
                Match match;
                // A rule that times out counts as no match, and the loop moves on to the next
                // rule.
                try { match = rule.Pattern.Match(prompt); }
                catch (RegexMatchTimeoutException) { continue; }
                // Skip(1) drops group 0, the whole match. Every placeholder group must contain
                // non-whitespace text, so an empty placeholder such as "fill column  with x" never
                // yields a command; the loop continues instead.
                if (match.Success && !match.Groups.Cast<Group>().Skip(1).Any(group => string.IsNullOrWhiteSpace(group.Value)))
                    return Expand(rule.Canonical, i => match.Groups["v" + i].Value.Trim());
            }
            // No rule matched, so the prompt is returned as is; this includes prompts already in
            // German canonical form.
            return prompt;
        }
    }
}
