/*
 * Builds a catalogue of example commands and formula calls, picks the single best completion for
 * typed text, tests entries against search words, and holds a snapshot of the active sheet's used
 * area. Canonical yields hand-written command forms first, then formula entries parsed from
 * pipe-separated text blocks by Functions. All passes each canonical entry through
 * LocalizedCommands.Example with the current UI language. Suggest and Matches read only the public
 * fields of the entries they are given, so they work on canonical or localized lists alike.
 * CommandSheetContext keeps row and column bounds plus per-column headings and values, and formats
 * ranges through Book.Key and Book.Address.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace wellavel
{
    // Keyboard suggestions and the manual's command list describe the same
    // command forms. Keep editable fragments short: a beginner should change a
    // value or cell rather than rewrite an entire command from memory.
    internal sealed class CommandExample
    {
        /// <summary>
        /// Prompt is the text that Suggest compares against typed input and that Matches searches.
        /// For formula entries it always starts with "=", because Functions adds it. Name is what
        /// ToString shows.
        /// </summary>
        public readonly string Name, Category, Description, Prompt;
        /// <summary>
        /// Only entries built by Functions set this. Suggest's function-name score and the alias
        /// test in Matches both apply only when it is true.
        /// </summary>
        public readonly bool IsFormula;
        /// <summary>
        /// isFormula defaults to false, so the hand-written command examples in Canonical can leave
        /// it out.
        /// </summary>
        public CommandExample(string name, string category, string description, string prompt, bool isFormula = false)
        { Name = name; Category = category; Description = description; Prompt = prompt; IsFormula = isFormula; }
        /// <summary>
        /// Anything that turns an entry into text through ToString shows the name, not the prompt.
        /// </summary>
        public override string ToString() { return Name; }
    }

    /// <summary>
    /// Holds no state. Each enumeration of Canonical or All builds new CommandExample objects, so
    /// entries from two enumerations are never the same instances.
    /// </summary>
    internal static class CommandExamples
    {
        /// <summary>
        /// All is not an iterator itself, but the Select it returns is lazy. Canonical and the
        /// localization run again every time the result is enumerated.
        /// </summary>
        public static IEnumerable<CommandExample> All()
        {
            // The language is read once, when All is called, and the lambda captures it. If the UI
            // language changes later, a sequence already returned still localizes into the old
            // language.
            int language = UiLanguage.Current;
            // The canonical text is fixed German. Anything shown to the user should come from All,
            // while tests or comparisons that need stable wording can use Canonical.
            return Canonical().Select(example => LocalizedCommands.Example(example, language));
        }

        /// <summary>
        /// Yield order matters. Suggest orders by a stable OrderBy/ThenBy, so when two entries tie
        /// on score and prompt length, the one yielded earlier wins.
        /// </summary>
        internal static IEnumerable<CommandExample> Canonical()
        {
            // Category strings are grouping labels that Matches also searches. An entry can be
            // found by typing its category name.
            yield return new CommandExample("Datei exportieren", "Arbeitsmappe",
                 "Öffnet den Dateidialog für das Exportformat.", "exportiere xlsx");
            yield return new CommandExample("Statistik anzeigen", "Daten",
                "Berechnet Kennzahlen für sichtbare Zellen im Bereich.", "statistik A1:B20");
            yield return new CommandExample("Daten gruppieren", "Daten",
                "Erstellt eine Auswertung als neues Blatt.", "gruppiere A1:C20 nach A mit summe C");
            yield return new CommandExample("Zeilen an Tabelle anhängen", "Daten",
                "Kopiert Datenwerte aus dem Quellbereich ans Tabellenende.", "hänge G2:H10 an Umsatz an");
            yield return new CommandExample("Sichtbare Tabellenwerte summieren", "Daten",
                "Schreibt eine filterabhängige Teilsumme neben die Tabelle.", "tabellensumme Umsatz[Betrag] nach E1");
            yield return new CommandExample("Ordner als Importrezept speichern", "Import",
                "Liest CSV und TSV nach Überschriften ein und speichert das Rezept.", "importrezept \"C:\\Daten\\Monate\" als Monatsdaten datum \"Datum\"");
            yield return new CommandExample("Importrezept aktualisieren", "Import",
                "Lädt die Quellen neu und ersetzt die Daten des Rezeptblatts. Rückgängig stellt die vorherigen Daten wieder her.", "aktualisiere Monatsdaten");
            yield return new CommandExample("Formel prüfen", "Formeln",
                "Zeigt Ergebnis und gelesene Eingabezellen.", "prüfe formel D2");

            yield return new CommandExample("Zelle füllen", "Arbeitsblatt",
                "Schreibt eine Zahl oder Text. Wert und Zielzelle sind im Beispiel frei änderbar.",
                "Schreibe 1 in A1");
            yield return new CommandExample("Spalten auf allen Blättern füllen", "Arbeitsmappe",
                "Findet Spalten anhand ihrer Überschrift. Ein Semikolon trennt die Zuweisungen.",
                "alle: Prüfer=G.A.; Datum=7.1.2027");
            // This prompt differs from the previous one only by the "?". Against the canonical
            // entries, the input "alle" gives all three "alle" prompts score 0. The "alle leer"
            // prompt wins because it is the shortest, 22 characters against 33.
            yield return new CommandExample("Sammelbefehl zuerst prüfen", "Arbeitsmappe",
                "Zeigt die erwarteten Änderungen. Entferne das Fragezeichen, wenn du den Befehl anwenden möchtest.",
                "alle?: Prüfer=G.A.; Datum=7.1.2027");
            yield return new CommandExample("Nur leere Zellen ergänzen", "Arbeitsmappe",
                "Ergänzt leere Eingaben auf allen Blättern. Vorhandene Inhalte und Formeln bleiben stehen.",
                "alle leer: Prüfer=G.A.");
            yield return new CommandExample("Spalten auf dem aktiven Blatt füllen", "Arbeitsblatt",
                "Wählt Spalten nach Überschrift auf dem aktuellen Blatt.", "blatt: Prüfer=G.A.");
            yield return new CommandExample("Letzte Änderung rückgängig machen", "Bearbeiten",
                "Entspricht Strg+Z und macht auch einen Sammelbefehl vollständig rückgängig.", "rückgängig");
            // Prompts with quoted values use escaped quotes in these regular string literals, so
            // the prompt itself contains plain double quotes.
            yield return new CommandExample("Spalte füllen", "Arbeitsblatt",
                "Schreibt einen Wert in sichtbare Datenzeilen unter der ersten belegten Zeile.",
                "Fülle in Spalte Y \"G.A.\" ein");
            yield return new CommandExample("Zellbereich füllen", "Arbeitsblatt",
                "Schreibt denselben Wert in alle sichtbaren Zellen eines angegebenen Bereichs.",
                "Fülle Y2:Y20 mit \"G.A.\"");
            yield return new CommandExample("Text unverändert schreiben", "Arbeitsblatt",
                "Text bleibt Text. So bleiben führende Nullen in Artikelnummern erhalten.",
                "Schreibe Text \"0017\" in A1");
            yield return new CommandExample("Formel in eine Zelle schreiben", "Arbeitsblatt",
                "Speichert eine Formel, die sich bei Änderungen der Quelldaten neu berechnet.",
                "D2 = SUM(B2:B20)");
            yield return new CommandExample("Zeilen filtern", "Arbeitsblatt",
                "Zeigt Zeilen mit einer exakten Übereinstimmung. Die erste belegte Zeile bleibt als Überschrift sichtbar.",
                "filter B=Offen");
            yield return new CommandExample("Leere Zellen filtern", "Arbeitsblatt",
                "Zeigt Zeilen mit leeren Zellen in der gewählten Spalte.", "Filtere leere Zellen in Spalte B");
            yield return new CommandExample("Nicht leere Zellen filtern", "Arbeitsblatt",
                "Zeigt Zeilen mit einem Wert oder nicht leeren Formelergebnis.",
                "Filtere nicht leere Zellen in Spalte B");
            yield return new CommandExample("Filter aufheben", "Arbeitsblatt",
                "Hebt alle Filter des aktiven Blatts auf.", "filter aus");
            yield return new CommandExample("Neues Blatt anlegen", "Arbeitsmappe",
                "Erstellt ein leeres Blatt. Bei einem vorhandenen Namen kannst du einen anderen wählen.",
                "neu Auswertung");
            yield return new CommandExample("Ergebnis in neues Blatt kopieren", "Arbeitsmappe",
                "Berechnet die Formel auf dem aktiven Blatt. Die neue Auswertung enthält einen festen Wert.",
                "Erstelle ein neues Tabellenblatt namens Auswertung und kopiere SUM(B2:B20) nach A1");
            yield return new CommandExample("Zellbereich in neues Blatt kopieren", "Arbeitsmappe",
                "Übernimmt die Werte des angegebenen Bereichs. Der Bereich beginnt im neuen Blatt an der Zieladresse.",
                "Erstelle ein neues Tabellenblatt namens Kopie und kopiere A1:C10 nach A1");
            yield return new CommandExample("Zu einer Zelle springen", "Navigation",
                "Markiert die Zielzelle auf dem aktiven Blatt.", "zu A1");
            yield return new CommandExample("Zum Tabellenblatt wechseln", "Navigation",
                "Macht ein vorhandenes Tabellenblatt zum Ziel der nächsten Befehle.", "blatt Auswertung");
            yield return new CommandExample("Nach Zahlen filtern", "Filter",
                "Zeigt Zeilen mit einem Wert über der Grenze.", "filter Betrag > 100");
            yield return new CommandExample("Zwischen zwei Zahlen filtern", "Filter",
                "Grenzwerte sind eingeschlossen.", "filter Betrag zwischen 100 und 250");
            yield return new CommandExample("Nach mehreren Werten filtern", "Filter",
                "Semikolon trennt erlaubte Werte.", "filter Status in Offen; Wartet");
            yield return new CommandExample("Nach enthaltenem Text filtern", "Filter",
                "Sucht den Text innerhalb des angezeigten Werts.", "filter Status enthält Offen");
            yield return new CommandExample("Filter einer Spalte aufheben", "Filter",
                "Die Filter anderer Spalten bleiben aktiv.", "filter Status aus");
            yield return new CommandExample("Zeilen sortieren", "Daten",
                "Sortiert den Bereich. Die erste Zeile gilt als Überschrift.",
                "sortiere A1:D200 nach Betrag absteigend");
            yield return new CommandExample("Text ersetzen", "Bearbeiten",
                "Ersetzt Text in sichtbaren Zellen des Bereichs.",
                "ersetze \"Offen\" durch \"Erledigt\" in C2:C200");
            yield return new CommandExample("Ersetzen zuerst prüfen", "Bearbeiten",
                "Prüft die Änderungen einschließlich Dropdownregeln.",
                "ersetze? \"Offen\" durch \"Erledigt\" in C2:C200");
            yield return new CommandExample("Duplikate entfernen", "Daten",
                "Vergleicht alle Spalten und lässt die Überschrift stehen.", "entferne duplikate in A1:D200");
            yield return new CommandExample("Bereich benennen", "Blattobjekte",
                "Den Namen kannst du in Formeln verwenden.", "benenne B2:B20 als Umsatz");
            yield return new CommandExample("Strukturierte Tabelle anlegen", "Blattobjekte",
                "Die erste Zeile enthält Überschriften.", "tabelle A1:D20 als Verkaeufe");
            yield return new CommandExample("Diagramm anlegen", "Blattobjekte",
                "Erstellt ein Diagramm aus Überschrift, Beschriftungen und Werten.",
                "diagramm A1:B20 als \"Umsatz nach Team\" mit säulen");
            yield return new CommandExample("Diagramm anzeigen", "Blattobjekte",
                "Öffnet ein gespeichertes Diagramm neben dem Raster.", "zeige diagramm \"Umsatz nach Team\"");
            yield return new CommandExample("Pivot-Auswertung anlegen", "Blattobjekte",
                "Die Zahlen geben Gruppen- und Wertespalte im Bereich an.", "pivot A1:C20 als Teams mit 1,2");
            yield return new CommandExample("Dashboard öffnen", "Pro",
                "Öffnet das Dashboard zur aktiven Sheet-Vorlage.", "erstelle dashboard");
            yield return new CommandExample("Pivot-Tabelle erstellen", "Daten",
                "Gruppiert nach der ersten Spalte des Bereichs und zählt Datenzeilen.",
                "erstelle pivot A1:C20 als Teams mit 1,2 und anzahl");
            yield return new CommandExample("Pivot-Auswertung anzeigen", "Blattobjekte",
                "Öffnet die interaktive Auswertung.", "zeige pivot Teams");
            yield return new CommandExample("Dropdownliste anlegen", "Blattobjekte",
                "Semikolon trennt erlaubte Werte.", "dropdown C2:C20 als Status mit Offen; Erledigt");
            yield return new CommandExample("Bedingte Formatierung anlegen", "Blattobjekte",
                "Markiert Werte über der Zahl. Alternativ einen Suchtext eingeben.",
                "markiere B2:B20 als Hoch mit > 100");
            yield return new CommandExample("Blattobjekte auflisten", "Blattobjekte",
                "Zeigt Namen und Zellbereiche auf dem aktuellen Blatt.", "blattobjekte");
            yield return new CommandExample("Benannten Bereich ändern", "Blattobjekte",
                "Ändert den Zellbereich eines vorhandenen Objekts auf diesem Blatt.", "ändere bereich B2:B30 als Umsatz");
            yield return new CommandExample("Blattobjekt entfernen", "Blattobjekte",
                "Entfernt ein Blattobjekt anhand seines Namens. Die Änderung ist rückgängig zu machen.", "entferne blattobjekt Umsatz");
            yield return new CommandExample("Blattobjekte bearbeiten", "Blattobjekte",
                "Öffnet den Dialog zum Ändern und Entfernen.", "blattobjekte bearbeiten");

            // Each line of a block is Name|Description|Example. In these verbatim strings a
            // doubled quote becomes one quote character, so the SUBTOTAL prompt becomes
            // =SUBTOTAL(9,B2:B20). No field may contain a pipe.
            foreach (var c in Functions("Rechnen und zählen", @"
SUBTOTAL|Berechnet einen Wert aus sichtbaren Zeilen. 9 addiert die Zahlen.|SUBTOTAL(9,B2:B20)
SUM|Berechnet die Summe der Zahlen in einem Bereich.|SUM(B2:B20)
AVERAGE|Berechnet den Mittelwert.|AVERAGE(B2:B20)
MIN|Liefert den kleinsten Wert.|MIN(B2:B20)
MAX|Liefert den größten Wert.|MAX(B2:B20)
COUNT|Zählt Zahlen.|COUNT(B2:B20)
COUNTA|Zählt nicht leere Zellen.|COUNTA(A2:A20)
COUNTBLANK|Zählt leere Zellen.|COUNTBLANK(A2:A20)
ABS|Liefert den Betrag einer Zahl.|ABS(-5)
CEILING|Rundet auf ein Vielfaches auf.|CEILING(12.1,5)
FLOOR|Rundet auf ein Vielfaches ab.|FLOOR(12.1,5)
INT|Rundet auf die nächstkleinere ganze Zahl.|INT(-2.2)
MEDIAN|Liefert den mittleren Wert.|MEDIAN(2,8,10)
MOD|Berechnet den Rest einer Division.|MOD(17,5)
PI|Liefert die Kreiszahl Pi.|PI()
POWER|Potenziert eine Zahl.|POWER(2,8)
PRODUCT|Multipliziert mehrere Werte.|PRODUCT(2,3,4)
ROUND|Rundet auf die angegebene Anzahl Stellen.|ROUND(12.345,2)
ROUNDDOWN|Rundet in Richtung null.|ROUNDDOWN(12.345,2)
ROUNDUP|Rundet von null weg.|ROUNDUP(12.345,2)
SIGN|Liefert das Vorzeichen.|SIGN(-5)
SQRT|Berechnet eine Quadratwurzel.|SQRT(81)
SUMPRODUCT|Multipliziert die Werte positionsweise und addiert die Produkte.|SUMPRODUCT(B2:B20,C2:C20)
TRUNC|Schneidet Nachkommastellen ab.|TRUNC(12.345,2)"))
                yield return c;
            // Doubled quotes in these examples become the string literals of the formula. For
            // example, the IF line yields the prompt =IF(B2>0,"Offen","Erledigt").
            foreach (var c in Functions("Bedingungen und Logik", @"
IF|Wählt abhängig von einer Bedingung eines von zwei Ergebnissen.|IF(B2>0,""Offen"",""Erledigt"")
IFERROR|Liefert einen Ersatzwert bei einem Fehler.|IFERROR(B2/C2,0)
IFNA|Liefert einen Ersatzwert bei #N/A.|IFNA(NA(),""Fehlt"")
SUMIF|Addiert Werte mit einem passenden Kriterium.|SUMIF(A2:A20,""Offen"",B2:B20)
SUMIFS|Addiert Werte mit mehreren Kriterien.|SUMIFS(B2:B20,A2:A20,""Offen"",C2:C20,"">0"")
COUNTIF|Zählt Zellen mit passendem Wert oder Muster.|COUNTIF(A2:A20,""Offen*"")
MINIFS|Liefert den kleinsten Wert, der alle Kriterien erfüllt.|MINIFS(B2:B20,A2:A20,""Offen"")
MAXIFS|Liefert den größten Wert, der alle Kriterien erfüllt.|MAXIFS(B2:B20,A2:A20,""Offen"")
COUNTIFS|Zählt Zeilen, die alle Kriterien erfüllen.|COUNTIFS(A2:A20,""Offen"",B2:B20,"">0"")
AVERAGEIF|Berechnet den Mittelwert für ein Kriterium.|AVERAGEIF(A2:A20,""Offen"",B2:B20)
AVERAGEIFS|Berechnet den Mittelwert für mehrere Kriterien.|AVERAGEIFS(B2:B20,A2:A20,""Offen"",C2:C20,"">0"")
AND|Prüft, ob alle Bedingungen wahr sind.|AND(B2>0,C2>0)
OR|Prüft, ob mindestens eine Bedingung wahr ist.|OR(B2>0,C2>0)
XOR|Prüft, ob eine ungerade Anzahl Bedingungen wahr ist.|XOR(TRUE,FALSE)
NOT|Kehrt einen Wahrheitswert um.|NOT(TRUE)
LET|Gibt Zwischenergebnissen Namen.|LET(Basis,5,Basis*2)
TRUE|Liefert den Wahrheitswert TRUE.|TRUE()
FALSE|Liefert den Wahrheitswert FALSE.|FALSE()
NA|Erzeugt einen #N/A-Fehler als Kennzeichnung eines fehlenden Werts.|NA()
CHOOSE|Wählt einen Wert anhand seiner Position.|CHOOSE(2,""Rot"",""Grün"",""Blau"")
IFS|Gibt das Ergebnis der ersten wahren Bedingung aus.|IFS(B2>100,""Hoch"",TRUE,""Normal"")
SWITCH|Vergleicht einen Wert mit mehreren festen Fällen.|SWITCH(A2,""offen"",1,""erledigt"",2,0)
ISBLANK|Prüft, ob eine Zelle leer ist.|ISBLANK(A2)
ISERROR|Prüft, ob ein Wert ein Fehler ist.|ISERROR(B2/C2)
ISLOGICAL|Prüft auf einen Wahrheitswert.|ISLOGICAL(TRUE)
ISNA|Prüft speziell auf #N/A.|ISNA(NA())
ISNUMBER|Prüft, ob ein Wert eine Zahl ist.|ISNUMBER(B2)
ISTEXT|Prüft, ob ein Wert Text ist.|ISTEXT(A2)"))
                yield return c;
            // Lookup formulas share the category "Nachschlagen". Matches can reach every one of
            // them through that word.
            foreach (var c in Functions("Nachschlagen", @"
XLOOKUP|Sucht einen Schlüssel und liefert den passenden Wert oder einen Ersatz.|XLOOKUP(A2,G2:G20,H2:H20,""Fehlt"")
VLOOKUP|Sucht in der ersten Spalte einer Tabelle. FALSE steht für genaue Übereinstimmung.|VLOOKUP(A2,G2:H20,2,FALSE)
HLOOKUP|Sucht in der obersten Zeile. FALSE steht für genaue Übereinstimmung.|HLOOKUP(A2,G1:K2,2,FALSE)
INDEX|Liefert den Wert an einer Zeilen- und Spaltenposition.|INDEX(B2:C20,2,1)
MATCH|Liefert die Position eines Werts. 0 steht für genaue Übereinstimmung.|MATCH(A2,G2:G20,0)
XMATCH|Liefert standardmäßig die Position einer genauen Übereinstimmung.|XMATCH(A2,G2:G20)"))
                yield return c;
            // The TEXTJOIN example's first argument is a comma plus space inside quotes. Commas
            // are harmless here, because Functions splits each line only on the pipe.
            foreach (var c in Functions("Text", @"
TEXT|Formatiert einen Wert als Text, etwa eine Zahl oder ein Datum.|TEXT(0.25,""0.0%"")
TEXTSPLIT|Teilt Text an einem Trennzeichen in Zellen.|TEXTSPLIT(""Nord;Süd"","";"")
TEXTBEFORE|Gibt den Text vor einem Trennzeichen zurück.|TEXTBEFORE(""Nord-Süd"",""-"")
TEXTAFTER|Gibt den Text nach einem Trennzeichen zurück.|TEXTAFTER(""Nord-Süd"",""-"")
TRIM|Entfernt Leerzeichen am Rand und reduziert mehrfache Leerzeichen.|TRIM(""  Hallo   Welt  "")
LEFT|Liest Zeichen vom Anfang.|LEFT(""wellavel"",4)
RIGHT|Liest Zeichen vom Ende.|RIGHT(""wellavel"",6)
MID|Liest Zeichen ab der angegebenen Position.|MID(""wellavel"",5,6)
CONCAT|Verbindet Werte ohne Trennzeichen.|CONCAT(""foxy"",""sheets"")
CONCATENATE|Verbindet mehrere Texte.|CONCATENATE(""foxy"",""sheets"")
TEXTJOIN|Verbindet Werte mit Trennzeichen. TRUE überspringt leere Werte.|TEXTJOIN("", "",TRUE,A2:A20)
CLEAN|Entfernt Steuerzeichen aus Text.|CLEAN(A2)
FIND|Sucht Text unter Beachtung der Groß- und Kleinschreibung.|FIND(""avel"",""wellavel"")
SEARCH|Sucht Text ohne Beachtung der Groß- und Kleinschreibung.|SEARCH(""WELL"",""wellavel"")
LEN|Zählt die Zeichen eines Texts.|LEN(""Fuchs"")
LOWER|Wandelt Text in Kleinbuchstaben um.|LOWER(""FUCHS"")
UPPER|Wandelt Text in Großbuchstaben um.|UPPER(""fuchs"")
SUBSTITUTE|Ersetzt eine Zeichenfolge in einem Text.|SUBSTITUTE(""rot und rot"",""rot"",""blau"")
VALUE|Wandelt eine Zahl in Textform in eine Zahl um.|VALUE(""12.5"")"))
                yield return c;
            // The date examples nest DATE calls inside other functions. This only works because
            // each example cell is one pipe-separated field with no pipe inside.
            foreach (var c in Functions("Datum", @"
TODAY|Zeigt das aktuelle Windows-Datum.|TODAY()
DATE|Baut ein Datum aus Jahr, Monat und Tag.|DATE(2026,12,1)
DATEDIF|Zählt ganze Tage, Monate oder Jahre zwischen zwei Daten.|DATEDIF(DATE(2024,1,1),DATE(2026,1,1),""Y"")
DATEVALUE|Wandelt Datumstext in eine numerische Datumsangabe um.|DATEVALUE(""2026-12-01"")
DAY|Liefert den Tag eines Datums.|DAY(DATE(2026,12,1))
DAYS|Berechnet die Anzahl Tage zwischen zwei Daten.|DAYS(DATE(2026,12,10),DATE(2026,12,1))
EDATE|Verschiebt ein Datum um Monate.|EDATE(DATE(2026,12,1),1)
EOMONTH|Liefert den letzten Tag des Zielmonats.|EOMONTH(DATE(2026,12,1),0)
MONTH|Liefert die Monatsnummer.|MONTH(DATE(2026,12,1))
NETWORKDAYS|Zählt Arbeitstage. Ein Feiertagsbereich ist optional.|NETWORKDAYS(DATE(2026,12,1),DATE(2026,12,7))
WEEKDAY|Liefert die Wochentagsnummer. Mit 2 beginnt die Woche am Montag.|WEEKDAY(DATE(2026,12,1),2)
WORKDAY|Verschiebt ein Datum um Arbeitstage.|WORKDAY(DATE(2026,12,1),5)
YEAR|Liefert das Jahr.|YEAR(DATE(2026,12,1))"))
                yield return c;
            // These functions return ranges rather than single values. Functions treats them like
            // every other line, with no special flag.
            foreach (var c in Functions("Dynamische Bereiche", @"
FILTER|Kopiert passende Zeilen in einen Ergebnisbereich.|FILTER(A2:C20,C2:C20=""Offen"",""Keine Treffer"")
SORT|Sortiert einen Bereich. -1 sortiert absteigend.|SORT(A2:C20,2,-1)
SORTBY|Sortiert einen Bereich nach Werten aus einem anderen Bereich.|SORTBY(A2:C20,B2:B20,-1)
UNIQUE|Gibt verschiedene Werte oder Zeilen einmal aus.|UNIQUE(A2:A20)
SEQUENCE|Erzeugt eine Zahlenfolge in mehreren Zeilen oder Spalten.|SEQUENCE(4,2)
TRANSPOSE|Tauscht Zeilen und Spalten.|TRANSPOSE(A2:C5)
CHOOSECOLS|Wählt Spalten nach Position aus.|CHOOSECOLS(A2:C20,3,1)
CHOOSEROWS|Wählt Zeilen nach Position aus. -1 ist die letzte Zeile.|CHOOSEROWS(A2:C20,1,-1)
DROP|Entfernt Zeilen oder Spalten vom Anfang oder Ende.|DROP(A1:C20,1)
TAKE|Nimmt die gewünschte Anzahl Zeilen oder Spalten.|TAKE(A1:C20,5)
HSTACK|Fügt Bereiche nebeneinander zusammen.|HSTACK(A2:A10,C2:C10)
VSTACK|Fügt Bereiche untereinander zusammen.|VSTACK(A2:C10,A12:C20)"))
                yield return c;
            // Some names here contain a dot, such as STDEV.S. Suggest's function test only rejects
            // "(", so typing "stdev." still ranks these entries by name.
            foreach (var c in Functions("Statistik und Finanzen", @"
CORREL|Berechnet die Pearson-Korrelation zwischen zwei Reihen.|CORREL(B2:B3,B2:B3)
LARGE|Liefert den n-größten Wert.|LARGE(B2:B20,2)
SMALL|Liefert den n-kleinsten Wert.|SMALL(B2:B20,2)
RANK|Liefert den Rang eines Werts.|RANK(8,B2:B20)
RANK.EQ|Liefert bei gleichen Werten denselben Rang.|RANK.EQ(8,B2:B20)
PERCENTILE|Liefert ein Perzentil.|PERCENTILE(B2:B20,0.9)
PERCENTILE.INC|Liefert ein Perzentil einschließlich der Endpunkte.|PERCENTILE.INC(B2:B20,0.9)
STDEV|Schätzt die Standardabweichung einer Stichprobe.|STDEV(2,4,6)
STDEV.S|Schätzt die Standardabweichung einer Stichprobe.|STDEV.S(2,4,6)
STDEV.P|Berechnet die Standardabweichung der Grundgesamtheit.|STDEV.P(2,4,6)
VAR|Schätzt die Varianz einer Stichprobe.|VAR(2,4,6)
VAR.S|Schätzt die Varianz einer Stichprobe.|VAR.S(2,4,6)
VAR.P|Berechnet die Varianz der Grundgesamtheit.|VAR.P(2,4,6)
FV|Berechnet den Endwert bei konstanten Zahlungen und Zinsen.|FV(0.01,12,-100,0)
PV|Berechnet den Barwert konstanter Zahlungen.|PV(0.01,12,-100)
PMT|Berechnet die konstante Rate eines Darlehens.|PMT(0.01,12,1000)
XIRR|Ermittelt die jährliche Rendite unregelmäßig datierter Zahlungen.|XIRR(SEQUENCE(2,1,-100,210),SEQUENCE(2,1,45000,365))
NPV|Diskontiert regelmäßige Zahlungsströme auf ihren Barwert.|NPV(0.1,110,121)"))
                yield return c;
        }

        /// <summary>
        /// Splitting on both CR and LF with RemoveEmptyEntries drops the blank line after @" and
        /// the empty gap inside every CRLF pair. Lines are not trimmed, so entries must start at
        /// column 0. A line with fewer than three pipe fields throws IndexOutOfRangeException, and
        /// extra fields are ignored. Because this is an iterator, any such error appears only while
        /// a caller enumerates, not when Canonical is called.
        /// </summary>
        private static IEnumerable<CommandExample> Functions(string category, string entries)
        {
            // Example: the line "SUM|Berechnet die Summe …|SUM(B2:B20)" gives Name SUM, the given
            // category, that description, the prompt =SUM(B2:B20) and IsFormula true.
            foreach (var e in entries.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            { var p = e.Split('|'); yield return new CommandExample(p[0], category, p[1], "=" + p[2], true); }
        }

        // Typed text is ranked so a user who types beginnings of words can
        // accept the most likely command.
        internal static CommandExample Suggest(string input)
        {
            // This overload ranks the localized entries. The two-argument overload enumerates its
            // list twice, once in Any and once in Select, so All rebuilds the whole catalogue
            // twice per call.
            return Suggest(input, All());
        }

        /// <summary>
        /// Returns null for input under two characters after trimming, or when the input already
        /// equals some prompt ignoring case, so a finished command gets no suggestion. Otherwise it
        /// takes the entry with the lowest score, then the shortest prompt, then the earliest
        /// position. Entries with score 3 are dropped, and null means nothing matched. Example:
        /// "=su" gives score 0 to every prompt starting with "=SU", and =SUM(B2:B20) wins at 12
        /// characters.
        /// </summary>
        internal static CommandExample Suggest(string input, IEnumerable<CommandExample> entries)
        {
            // The input must not be null, because Trim is called on it directly. Leading and
            // trailing spaces do not affect matching.
            string query = input.Trim();
            // The exact-match check compares whole prompts, so "filter aus" typed in full returns
            // null. "filter au" still suggests it.
            if (query.Length < 2 || entries.Any(entry => string.Equals(entry.Prompt, query, StringComparison.OrdinalIgnoreCase))) return null;
            // After Trim the first character is never a space, so split is either -1 or at least
            // 1. The later test split > 0 therefore just means the query contains a space.
            int split = query.IndexOf(' ');
            // The first word drives scores 1 and 2. For "filter Menge" it is "filter".
            string prefix = split < 0 ? query : query.Substring(0, split);
            // Stripping leading "=" signs lets "su" and "=su" reach the same function names.
            string function = prefix.TrimStart('=');
            // Score 0 means the prompt starts with the whole query. Score 1 means a one-word query
            // of at least two characters without "(" that starts a formula entry's name or matches
            // an alias. Score 2 means a command prompt that starts with the first word plus a
            // space. Example: "filter Menge" matches no prompt directly, so every "filter …"
            // command scores 2, and the shortest, "filter aus" at 10 characters, wins.
            return entries.Select(entry => new { Entry = entry, Score =
                    entry.Prompt.StartsWith(query, StringComparison.OrdinalIgnoreCase) ? 0
                    : split < 0 && entry.IsFormula && function.Length >= 2 && !function.Contains("(") &&
                      (entry.Name.StartsWith(function, StringComparison.OrdinalIgnoreCase) ||
                       ConsoleFormula.MatchesAlias(entry.Name, function)) ? 1
                    : !entry.IsFormula && split > 0 && entry.Prompt.StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase) ? 2
                    : 3 })
                .Where(item => item.Score < 3)
                .OrderBy(item => item.Score)
                .ThenBy(item => item.Entry.Prompt.Length)
                .Select(item => item.Entry)
                .FirstOrDefault();
        }

        /// <summary>
        /// Splits the search only on spaces and requires every term to appear, ignoring case, in at
        /// least one field. Different terms may hit different fields. For example, "summe daten"
        /// matches the grouping entry through its prompt and its category. An empty or all-space
        /// search has no terms, so All returns true and every entry matches. A null search throws.
        /// </summary>
        internal static bool Matches(CommandExample entry, string search)
        {
            // Formula entries also match on aliases from ConsoleFormula.MatchesAlias, tested
            // against the entry's name. Command entries never use aliases.
            return search.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).All(term =>
                entry.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                || entry.Category.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                || entry.Description.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                || entry.Prompt.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                || entry.IsFormula && ConsoleFormula.MatchesAlias(entry.Name, term));
        }
    }

    // Used area of the active sheet: headings and values per column, plus
    // helpers for the whole range and a column's data rows below the heading.
    internal sealed class CommandSheetContext
    {
        /// <summary>
        /// FirstRow is treated as the heading row by DataRange. Used always starts at column 0,
        /// whatever column the data begins in.
        /// </summary>
        public readonly int FirstRow, LastRow, LastColumn;
        /// <summary>
        /// Both dictionaries are keyed by column index and stored by reference. The readonly fields
        /// stop reassignment, but callers can still change the contents, and holders of the same
        /// dictionaries see those changes.
        /// </summary>
        public readonly Dictionary<int, string> Headings;
        public readonly Dictionary<int, List<string>> Values;

        /// <summary>
        /// The constructor checks nothing. Bounds with LastRow below FirstRow, or null
        /// dictionaries, are stored as given.
        /// </summary>
        public CommandSheetContext(int firstRow, int lastRow, int lastColumn,
            Dictionary<int, string> headings, Dictionary<int, List<string>> values)
        {
            FirstRow = firstRow; LastRow = lastRow; LastColumn = lastColumn;
            Headings = headings; Values = values;
        }

        /// <summary>
        /// Pairs the top-left cell (FirstRow, column 0) with the bottom-right cell (LastRow,
        /// LastColumn), turning each into an address through Book.Key and Book.Address and joining
        /// them with a colon.
        /// </summary>
        public string Used { get { return Book.Address(Book.Key(FirstRow, 0)) + ":" + Book.Address(Book.Key(LastRow, LastColumn)); } }
        /// <summary>
        /// Skips the heading row when there is more than one row. For FirstRow 3 and LastRow 10,
        /// the range runs from row 4 to row 10 of the column. When FirstRow equals LastRow, both
        /// ends are row 3, so callers get the heading cell rather than an empty range. If LastRow
        /// is below FirstRow, the range also starts at FirstRow.
        /// </summary>
        public string DataRange(int column)
        {
            return Book.Address(Book.Key(LastRow > FirstRow ? FirstRow + 1 : FirstRow, column)) +
                   ":" + Book.Address(Book.Key(LastRow, column));
        }
    }
}
