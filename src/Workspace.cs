/*
 * Holds part of the main spreadsheet window: static tables of business and dashboard templates,
 * the regular expressions that parse typed German and English commands, and three features that
 * read the active sheet through the calculator. A grouped summary goes from ShowSummary's dialog
 * to BuildSummary, which returns a new sheet for InsertSheet. A chart goes from ShowChart through
 * ReadChartData, which turns the selection into labels and numeric series, to a preview window
 * drawn by RenderChart. GrowTables takes a batch of pending cell changes and returns a replacement
 * object list when typing directly below a table should extend it. Every feature skips rows listed
 * in hiddenRows and caps work at OperationLimit cells.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace wellavel
{
    internal sealed partial class Workspace : Form
    {
        #region Business templates

        /// <summary>
        /// Each template's KPIs address its Fields by position: Sum(rows, 1) in the support entry
        /// is "Gelöste Tickets". Keeping Fields, Sample and the indexes used in Kpis and Valid in
        /// the same order is required. Valid checks one row's values. For support, satisfied
        /// ratings (index 4) may not exceed ratings (index 5); the sample row 27 and 30 passes, and
        /// "Zufriedenheit" relates those two sums. Only support and budget read stock figures
        /// through Latest, and only those two set Snapshots.
        /// </summary>
        private static readonly BusinessTemplate[] BusinessTemplates =
        {
            new BusinessTemplate { Id = "support", Title = "Support", Group = "Team", SheetName = "Support · Daten", Help = "Je Zeile ein Monat und ein Team. Offene Tickets sind der Stand am Monatsende; je Monat und Team zählt die erste Zeile.",
                Fields = new[] { "Offene Tickets", "Gelöste Tickets", "Eskalationen", "Bearbeitungszeit (Std.)", "Zufriedene Bewertungen", "Bewertungen" }, Sample = new double[] { 180, 130, 35, 780, 27, 30 },
                Kpis = new[] { new BusinessKpi("Offene Tickets", "N0", rows => Sum(Latest(rows), 0)), new BusinessKpi("Gelöste Tickets", "N0", rows => Sum(rows, 1)), new BusinessKpi("Eskalationen", "N0", rows => Sum(rows, 2)),
                    new BusinessKpi("Stunden je gelöstem Ticket", "N1", rows => Ratio(Sum(rows, 3), Sum(rows, 1))), new BusinessKpi("Zufriedenheit", "P0", rows => Ratio(Sum(rows, 4), Sum(rows, 5))) },
                Valid = values => Whole(values[0]) && Whole(values[1]) && Whole(values[2]) && values[4] <= values[5], Snapshots = true },
            new BusinessTemplate { Id = "campaigns", Title = "Kampagnen", Group = "Kanal", SheetName = "Kampagnen · Daten", Help = "Je Zeile ein Monat und ein Kanal. Klicks höchstens so viele wie Impressionen, Conversions höchstens so viele wie Klicks.",
                Fields = new[] { "Impressionen", "Klicks", "Conversions", "Reichweite", "Kosten", "Umsatz" }, Sample = new double[] { 12000, 540, 95, 28000, 3500, 8900 },
                Kpis = new[] { new BusinessKpi("Impressionen", "N0", rows => Sum(rows, 0)), new BusinessKpi("Klicks", "N0", rows => Sum(rows, 1)), new BusinessKpi("Conversions", "N0", rows => Sum(rows, 2)),
                    new BusinessKpi("Conversion-Rate", "P2", rows => Ratio(Sum(rows, 2), Sum(rows, 0))), new BusinessKpi("Reichweite", "N0", rows => Sum(rows, 3)), new BusinessKpi("Umsatz je Kosten", "N2", rows => Ratio(Sum(rows, 5), Sum(rows, 4))) },
                Valid = values => Whole(values[0]) && Whole(values[1]) && Whole(values[2]) && values[1] <= values[0] && values[2] <= values[1], Snapshots = false },
            new BusinessTemplate { Id = "budget", Title = "Budget und Liquidität", Group = "Kostenstelle", SheetName = "Budget · Daten", Help = "Je Zeile ein Monat und eine Kostenstelle. Der Kassenbestand ist der Stand am Monatsende; je Monat und Kostenstelle zählt die erste Zeile.",
                Fields = new[] { "Einnahmen", "Ausgaben", "Kassenbestand", "Budget", "Offene Forderungen" }, Sample = new double[] { 28000, 31000, 145000, 29000, 1500 },
                Kpis = new[] { new BusinessKpi("Einnahmen", "N0", rows => Sum(rows, 0)), new BusinessKpi("Ausgaben", "N0", rows => Sum(rows, 1)), new BusinessKpi("Ergebnismarge", "P1", rows => Ratio(Sum(rows, 0) - Sum(rows, 1), Sum(rows, 0))),
                    new BusinessKpi("Kassenbestand", "N0", rows => Sum(Latest(rows), 2)), new BusinessKpi("Reichweite (Monate)", "N1", CashRunway), new BusinessKpi("Budget minus Ausgaben", "N0", rows => Sum(rows, 3) - Sum(rows, 1)),
                    new BusinessKpi("Offene Forderungen", "N0", rows => Sum(rows, 4)) },
                Valid = values => values[3] > 0, Snapshots = true },
            new BusinessTemplate { Id = "sales-performance", Title = "Vertriebsleistung", Group = "Vertriebsteam", SheetName = "Vertriebsleistung · Daten", Help = "Je Zeile ein Monat und ein Team. Aufträge höchstens so viele wie Angebote.",
                Fields = new[] { "Umsatz", "Aufträge", "Deckungsbeitrag", "Angebote", "Pipeline" }, Sample = new double[] { 102000, 28, 45900, 40, 40500 },
                Kpis = new[] { new BusinessKpi("Umsatz", "N0", rows => Sum(rows, 0)), new BusinessKpi("Deckungsbeitrag", "N0", rows => Sum(rows, 2)), new BusinessKpi("Aufträge", "N0", rows => Sum(rows, 1)),
                    new BusinessKpi("Offene Angebote", "N0", rows => Sum(rows, 3) - Sum(rows, 1)), new BusinessKpi("Abschlussquote", "P0", rows => Ratio(Sum(rows, 1), Sum(rows, 3))), new BusinessKpi("Pipeline", "N0", rows => Sum(rows, 4)) },
                Valid = values => Whole(values[1]) && Whole(values[3]) && values[1] <= values[3], Snapshots = false }
        };

        #endregion

        private Book book;
        /// <summary>
        /// The active sheet. The summary, chart and table-growth code all evaluate cells through
        /// calculator.Value or calculator.Display against this field.
        /// </summary>
        private Sheet sheet = new Sheet();
        private History history = new History();
        private Calculator calculator;

        private string path;
        private bool updating;
        private bool statusPending;
        private string fileRevision;
        private bool explicitEdit;
        private bool syncingFormula;
        private bool formulaDirty;
        private int formulaCellKey;
        private string importedFilename;
        private bool firstTrackedSave;
        private bool xlsxStructureChanged;
#pragma warning disable 0414
        private ToolStripButton undo, redo;
        private ToolStripMenuItem bold, italic, underline, strike, format;
#pragma warning restore 0414
        /// <summary>
        /// Shared cap on selected or newly created cells: 100000, the same figure as in the summary
        /// error text.
        /// </summary>
        private const int OperationLimit = 100000;

        #region Indexed merge cells

        private List<string> indexedMerges;
        private Dictionary<int, int> mergeCells;

        #endregion

        private const string CommandBarPlaceholder = "Befehl eingeben – z. B. filter B=Offen · sortiere A1:D200 nach Betrag absteigend";
        private const string CommandBarHint = "Enter ausführen · Tab übernimmt den Vorschlag · ↑/↓ Verlauf · Esc zurück zum Raster";
        private const int MaxPreviewAreas = 8;

        private CommandExample barSuggestion;
        private int barHistoryPosition;
        private bool barResultShown;

        /// <summary>
        /// BarQuoted puts the text inside each of four quote styles into its own group.
        /// BarReference accepts sheet-qualified addresses, or plain addresses such as B7 or B7:D20
        /// split into c1/r1/c2/r2, with rows starting at 1. BarColumnLetter takes a one- to
        /// three-letter column after "filter" or a keyword, only when a space, a comparison sign,
        /// ';' or the end follows, so "filter B=Offen" yields "B". BarHeading takes a quoted or
        /// bare heading but not "rows", "zeilen", "leer" or "nicht". BarAssignments matches "label:
        /// rest" forms.
        /// </summary>
        private static readonly Regex BarQuoted = new Regex("\"([^\"]*)\"|„([^“]*)“|“([^”]*)”|'([^']*)'", RegexOptions.CultureInvariant), BarReference = new Regex(@"(?:'[^']+'|[A-Za-z0-9_]+)![A-Za-z]{1,3}[1-9][0-9]{0,5}(?::[A-Za-z]{1,3}[1-9][0-9]{0,5})?|\b(?<c1>[A-Za-z]{1,3})(?<r1>[1-9][0-9]{0,5})(?::(?<c2>[A-Za-z]{1,3})(?<r2>[1-9][0-9]{0,5}))?\b", RegexOptions.CultureInvariant), BarColumnLetter = new Regex(@"(?:^filtere?\s+|\b(?:nach|spalte|summe|column|by)\s+)(?<col>[A-Za-z]{1,3})(?![^\s<>=!;])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase), BarHeading = new Regex(@"(?:^filtere?\s+|\b(?:nach|spalte|summe|column|by)\s+)(?!(?:rows?|zeilen|leere?|nicht)\s)(?:""(?<name>[^""]*)""|„(?<name>[^“]*)“|“(?<name>[^”]*)”|'(?<name>[^']*)'|(?<name>[^\s<>=!;""„“”']+))", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase), BarAssignments = new Regex(@"^[^\s:=]+(?:\s+[^\s:=]+)?\s*\??\s*:\s*(?<rest>.+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        private CommandConsole commandWindow;
        /// <summary>
        /// ConsoleColumn, CommandOptions and the other pieces joined in here are constants, so
        /// declaring them further down does not affect these static initializers. Accepts, for
        /// example, "filter rows in column Status containing offen"; the column is optional and the
        /// rest of the line becomes the search text.
        /// </summary>
        private static readonly Regex FilterPrompt = new Regex(@"^filter\s+rows?\s+(?:(?:by|in|column|in\s+column)\s+)?(?:(?<column>" + ConsoleColumn + @")\s+)?(?:for|contains|containing|with|matching)\s+(?:(?:value|word|text)(?:/(?:value|word|text))*\s+)?(?<text>.+)$", CommandOptions);
        /// <summary>
        /// German counterpart, e.g. "zeige nur Zeilen aus der Spalte B mit Offen".
        /// </summary>
        private static readonly Regex GermanFilter = new Regex(@"^(?:filtere|zeige)\s+(?:(?:nur|alle)\s+)?zeilen\s+(?:(?:in|aus)\s+(?:der\s+)?spalte\s+(?<column>" + ConsoleColumn + @")\s+)?(?:nach|mit)\s+(?<text>.+)$", CommandOptions);
        /// <summary>
        /// A target such as "gehe zu $B$12" or just "zu B12". The cell group keeps any '$' signs,
        /// and nothing may follow the address.
        /// </summary>
        private static readonly Regex NavigateCell = new Regex(@"^(?:(?:gehe?|geh|springe?|navigiere?|ziele?|zielen|navigate|goto|go|jump)(?:\s+(?:zu|zur|zum|nach|to))?|zu)\s+(?:zelle?\s+)?(?<cell>\$?[A-Za-z]{1,3}\$?\d{1,6})\s*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Everything after the sheet word, or after a leading "blatt", is taken as the sheet name,
        /// including spaces.
        /// </summary>
        private static readonly Regex NavigateSheet = new Regex(@"^(?:(?:gehe?|geh|springe?|navigiere?|ziele?|zielen|navigate|goto|go|jump|wechsle|wechsel)(?:\s+(?:zu|zur|zum|nach|to))?\s+(?:in\s+)?(?:Tabelle|Tabellenblatt|Blatt|Arbeitsblatt|Sheet)|blatt)\s+(?<sheet>.+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private CommandSheetContext commandContext;
        private bool commandContextValid;

        /// <summary>
        /// Address with optional '$' anchors and an optional second corner. The row part here may
        /// begin with 0, unlike ReferenceLeaf.
        /// </summary>
        private const string ConsoleRange = @"\$?[A-Za-z]{1,3}\$?[0-9]{1,6}(?::\$?[A-Za-z]{1,3}\$?[0-9]{1,6})?";
        /// <summary>
        /// A column argument is either a quoted token in any of the four quote styles, or a run
        /// without whitespace or the characters &lt; &gt; = !.
        /// </summary>
        private const string ConsoleColumn = "(?:(?:\"[^\"]*\"|„[^“]*“|“[^”]*”|'[^']*')|[^\\s<>=!]+)";

        /// <summary>
        /// The lookahead leaves "filter rows …" and "filter zeilen …" to FilterPrompt. Longer
        /// operators are tried before their prefixes. A bare "=" counts only when a number follows
        /// up to the end: "filter B = 12,5" matches, while "filter B=Offen" does not.
        /// </summary>
        private static readonly Regex NumberFilter = new Regex(@"^filter\s+(?!(?:rows?|zeilen)\s)(?<column>" + ConsoleColumn + @")\s*(?<operator>>=|<=|<>|!=|>|<|=(?=\s*-?(?:\d+(?:[.,]\d+)?|[.,]\d+)$))\s*(?<value>.+)$", CommandOptions);
        /// <summary>
        /// e.g. "sortiere A1:D200 nach Betrag absteigend"; without an order word the order group
        /// stays empty.
        /// </summary>
        private static readonly Regex RangeSort = new Regex(@"^sortiere?\s+(?<area>" + ConsoleRange + @")\s+nach\s+(?<column>" + ConsoleColumn + @")(?:\s+(?<order>aufsteigend|absteigend))?$", CommandOptions);
        /// <summary>
        /// "ersetze? alt durch neu in A1:B9". The question mark fills the preview group, and old
        /// and new may be quoted to contain spaces.
        /// </summary>
        private static readonly Regex RangeReplace = new Regex(@"^ersetze(?<preview>\?)?\s+(?<old>" + QuotedArgument + @"|\S+)\s+durch\s+(?<new>" + QuotedArgument + @"|\S+)\s+in\s+(?<area>" + ConsoleRange + @")$", CommandOptions);
        /// <summary>
        /// Defines an object over a range: "diagramm A1:C12 als Umsatz mit …". A leading "ändere"
        /// sets the edit group, and the text after "mit" is captured as settings.
        /// </summary>
        private static readonly Regex ObjectRange = new Regex(@"^(?<edit>ändere\s+)?(?<type>benenne|bereich|tabelle|diagramm|pivot|dropdown|markiere)\s+(?<area>" + ConsoleRange + @")\s+als\s+(?<name>" + QuotedArgument + @"|[^\s""„“”']+)(?:\s+mit\s+(?<settings>.+))?$", CommandOptions);
        private static readonly Regex ObjectShow = new Regex(@"^zeige\s+(?<type>bereich|tabelle|diagramm|pivot|dropdown)\s+(?<name>.+)$", CommandOptions);

        private ToolStripMenuItem filterMenu, clearFilter, clearColumnFilter, clearWorkbookFilter;
        private bool filterPending;
        private Form finder;

        private ToolStripMenuItem formatPainter;
        private const string FormattingClipboardFormat = "Cellwork.Formatting.v2", FormatPainterHint = "Format übertragen: Zielzellen markieren oder anklicken · Esc bricht ab.";
        private const int FormatTokenLength = 10;
        private Cell[,] capturedFormats;

        private const int DefaultRowHeight = 27;
        private ToolStripMenuItem wrapText;
        private ILookup<int, int> wrappedCells;
        private bool wrapLayoutPending;
        private bool resizingWrappedRows;
        private CellArea? largeSelection;
        private Form helpWindow;
        private ToolStripDropDownButton languageMenu;

        private int demoCommandsUsed;
        private DateTime demoDay;
        private bool quietOffers;

        private System.Collections.Generic.List<int> entrySelection;
        private bool entrySelectionTooLarge;
        /// <summary>
        /// String literals, quoted names and bracketed parts are matched first, so addresses inside
        /// them never land in the address group. An address counts only when it is not part of a
        /// longer name and is not followed by '!' or '('. In SUMME(A1) the A1 is captured, but a
        /// name such as LOG10 followed by '(' is not.
        /// </summary>
        private static readonly Regex EditReferences = new Regex(@"""(?:[^""]|"""")*""|'(?:[^']|'')*'|\[[^\[\]\r\n]+\]|(?<![A-Za-z0-9_.$])(?<address>" + ReferenceLeaf + @")(?![A-Za-z0-9_.$]|\s*[!(])");
        private bool suppressGridPush;

        /// <summary>
        /// Four dashboard entries, each with an identifier, a title, a description, four headings
        /// and an input hint. Only "sales" and "finance" pass true as the last argument.
        /// </summary>
        private static readonly DashboardTemplate[] DashboardTemplates =
        {
            new DashboardTemplate("sales", "Vertrieb", "Umsatz und Umsatzziel je Region im Monatsverlauf.", "Region", "Umsatz", "Ziel", "Zielerreichung", "Je Zeile ein Datum, eine Region, der Umsatz und das Umsatzziel.", true),
            new DashboardTemplate("finance", "Finanzen", "Einnahmen, Ausgaben und Marge je Kostenstelle.", "Kostenstelle", "Einnahmen", "Ausgaben", "Marge", "Je Zeile ein Datum, eine Kostenstelle, die Einnahmen und die Ausgaben.", true),
            new DashboardTemplate("operations", "Betrieb", "Aufträge und Reklamationen je Standort.", "Standort", "Aufträge", "Reklamationen", "Reklamationsquote", "Ganze Zahlen; höchstens so viele Reklamationen wie Aufträge.", false),
            new DashboardTemplate("marketing", "Marketing", "Besuche und Anfragen je Kanal.", "Kanal", "Besuche", "Anfragen", "Anfragequote", "Ganze Zahlen; höchstens so viele Anfragen wie Besuche.", false)
        };
        private ToolStripDropDownButton proMenu;

        private const int CellLimit = 250000;

        private string recoveryDirectory;
        private RecoveryStore recovery;
        private Timer recoveryTimer;
        private Task recoveryWrite;
        private int? queuedRecoveryRevision;

        /// <summary>
        /// Single address with optional '$' anchors, used by the write, set, fill and copy prompts.
        /// Rows may begin with 0 here.
        /// </summary>
        private const string CommandAddress = @"\$?[A-Za-z]{1,3}\$?[0-9]{1,6}";
        private const RegexOptions CommandOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        /// <summary>
        /// "erstelle ein neues Blatt" or "create a new sheet". Any following text lands in rest,
        /// where CopyClause and CopyDestination can pick it apart.
        /// </summary>
        private static readonly Regex CreateSheetPrompt = new Regex(@"^(?:erstelle|create)\s+(?:(?:ein|eine|einen|a|an)\s+)?(?:neues|neue|neuen|new)\s+(?:tabellenblatt|arbeitsblatt|blatt|sheet|worksheet)(?<rest>\s.*)?$", CommandOptions);
        /// <summary>
        /// Separator such as " und kopiere die Werte von " between the new-sheet request and the
        /// range to copy.
        /// </summary>
        private static readonly Regex CopyClause = new Regex(@"\b(?:und|and)\s+(?:kopiere|copy)(?:\s+(?:(?:die|den|das|the)\s+)?(?:inhalte?|werte?|ergebnis|bereich|contents?|values?|result|range)(?:\s+(?:von|aus|of|from))?)?\s+", CommandOptions);
        /// <summary>
        /// Anchored at the end: either " nach C3" (cell group) or a phrase such as " in das neue
        /// Blatt", which leaves the cell group empty.
        /// </summary>
        private static readonly Regex CopyDestination = new Regex(@"\s+(?:nach|in|ab|to|into|at)\s+(?:(?:zelle|cell)\s+)?(?:(?<cell>" + CommandAddress + @")|(?:das|dem|den|the)\s+(?:neuen?\s+|new\s+)?(?:tabellenblatt|arbeitsblatt|blatt|sheet|worksheet))$", CommandOptions);
        /// <summary>
        /// The value is matched lazily, so the target is the address at the end: "trage 42 in Zelle
        /// B2 ein" gives value "42" and cell "B2".
        /// </summary>
        private static readonly Regex WriteValuePrompt = new Regex(@"^(?:schreibe?|trage|write|enter|put|type)\s+(?:(?:a|an|the)\s+(?=[""„“']))?(?<value>.+?)\s+(?:in|into|nach|to)\s+(?:(?:die\s+)?(?:zelle|cell)\s+)?(?<cell>" + CommandAddress + @")(?:\s+ein)?$", CommandOptions);
        private static readonly Regex SetValuePrompt = new Regex(@"^(?:setze|set)\s+(?:(?:die\s+)?(?:zelle|cell)\s+)?(?<cell>" + CommandAddress + @")\s+(?:auf|to)\s+(?<value>.+)$", CommandOptions);
        /// <summary>
        /// Detects text that opens with a function call, such as "SUMME(" or "_x.y (", starting
        /// with a letter or underscore.
        /// </summary>
        private static readonly Regex FormulaStart = new Regex(@"^[\p{L}_][\p{L}0-9_.]*\s*\(");
        /// <summary>
        /// FillVerb also accepts misspelled forms such as "fühle". e.g. "fülle Spalte C mit 0".
        /// </summary>
        private static readonly Regex ColumnFillPrompt = new Regex(@"^" + FillVerb + @"\s+(?:in\s+)?(?:(?:die|der)\s+)?(?:spalte|column)\s+(?<column>[A-Za-z]{1,3})\s+(?:(?:mit|with)\s+)?(?<value>.+?)(?:\s+ein)?$", CommandOptions);
        private static readonly Regex RangeFillPrompt = new Regex(@"^" + FillVerb + @"\s+(?:(?:den\s+)?(?:bereich|range)\s+)?(?<from>" + CommandAddress + @"):(?<to>" + CommandAddress + @")\s+(?:mit|with)\s+(?<value>.+)$", CommandOptions);

        private static readonly string[] ObjectTypes = { "Benannter Bereich", "Tabelle", "Dropdownliste", "Bedingte Formatierung", "Diagramm", "Pivot-Auswertung" };
        private static readonly string[] SummaryTypes = { "Summe", "Anzahl", "Mittelwert", "Minimum", "Maximum" };
        /// <summary>
        /// One cell address whose row starts with 1–9, so A0 never matches.
        /// </summary>
        private const string ReferenceLeaf = @"\$?[A-Za-z]{1,3}\$?[1-9][0-9]{0,5}";
        /// <summary>
        /// Quoted text and bracketed parts are captured as text so callers can skip them. Otherwise
        /// the match yields an optional sheet prefix (quoted or bare), corners a and optional b,
        /// and a trailing '#' in the spill group. The same guards as EditReferences keep names and
        /// function calls out.
        /// </summary>
        private static readonly Regex StructuralRefs = new Regex(@"(?<text>""(?:[^""]|"""")*""|\[[^\[\]\r\n]+\])|(?<![A-Za-z0-9_.$])(?:(?<sheet>'(?:[^']|'')+'|[A-Za-z_][A-Za-z0-9_.]*)!)?(?<a>" + ReferenceLeaf + @")(?::(?<b>" + ReferenceLeaf + @"))?(?<spill>#)?(?![A-Za-z0-9_.$]|\s*[!(])");
        private const string AllSheets = @"(?:(?:über\s+alle|auf\s+allen|in\s+allen)\s+tabellenblättern?|(?:across|on|in)\s+all\s+(?:worksheets|sheets))";
        private const string FillVerb = "(?:fülle|fühle|fuelle|fuehle|befülle|fill)";
        private const string QuotedArgument = "(?:\"[^\"]*\"|„[^“]*“|“[^”]*”|'[^']*')";
        /// <summary>
        /// Prefix form, e.g. "fülle auf allen Tabellenblättern Status mit offen"; the suffix form
        /// below puts the sheet phrase last. The clauses text is then walked with
        /// HeadingAssignment.
        /// </summary>
        private static readonly Regex WorkbookFillPrefix = new Regex(@"^" + FillVerb + @"\s+" + AllSheets + @"\s+(?<clauses>.+)$", CommandOptions);
        private static readonly Regex WorkbookFillSuffix = new Regex(@"^" + FillVerb + @"\s+(?<clauses>.+?)\s+" + AllSheets + @"$", CommandOptions);
        /// <summary>
        /// \G ties each match to the end of the previous one, so repeated matching walks "Status
        /// mit offen und Preis mit 0" clause by clause and stops at the first gap. An unquoted
        /// value ends lazily before ", ", " und " or the end. "text" before the value fills the
        /// literal group, and the and group records whether another clause follows.
        /// </summary>
        private static readonly Regex HeadingAssignment = new Regex(@"\G(?:(?:die|der|the)\s+)?(?:(?:spalten?|column)\s+)?(?<heading>" + QuotedArgument + @"|[^\s""„“”']+)\s+(?:mit|with)\s+(?:(?<literal>text)\s+)?(?<value>" + QuotedArgument + @"|\S+?)(?=,\s|\s+(?:und|and)\s|$)(?<and>,?\s+(?:und|and)\s+|,\s+)?", CommandOptions);
        /// <summary>
        /// Short form "alle leer?: Status=offen; Preis=0". The scope is alle or blatt, "leer" sets
        /// the empty flag, and '?' sets preview.
        /// </summary>
        private static readonly Regex ShortWorkbookFill = new Regex(@"^(?<scope>alle|blatt)(?:\s+(?<empty>leer))?\s*(?<preview>\?)?\s*:\s*(?<clauses>.*)$", CommandOptions);
        /// <summary>
        /// Semicolon-separated heading=value pairs for the short form, also walked with \G. A
        /// quoted value must end at ';' or the end of the line.
        /// </summary>
        private static readonly Regex ShortHeadingAssignment = new Regex(@"\G\s*(?<heading>" + QuotedArgument + @"|[^=;]+?)\s*=\s*(?<value>" + QuotedArgument + @"(?=\s*(?:;|$))|[^;]*)(?:(?<and>;)\s*|$)", CommandOptions);

        /// <summary>
        /// Only doubles and DateTime values count as numbers; a DateTime becomes a date serial.
        /// Text that merely looks numeric, such as "12", returns false with result 0, so summaries
        /// and charts ignore it.
        /// </summary>
        private static bool TryNumericValue(object value, out double result)
        {
            if (value is double)
            {
                result = (double)value; return true;
            }
            if (value is DateTime)
            {
                result = Calculator.DateSerial((DateTime)value); return true;
            }
            result = 0; return false;
        }

        /// <summary>
        /// Text and errors get a leading apostrophe so the written cell stays text. Doubles use the
        /// invariant round-trip format, so 0.1 becomes "0.1", not "0,1", and reads back exactly.
        /// </summary>
        private static string SnapshotText(object value)
        {
            if (value is string || value is FormulaError) return "'" + Calculator.ScalarText(value);
            if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            return Calculator.ScalarText(value);
        }

        /// <summary>
        /// FinishEdit runs first so a cell still being typed is part of the data read. The area
        /// needs a header row plus at least one data row.
        /// </summary>
        private void ShowSummary()
        {
            FinishEdit();
            CellArea area = SelectedArea(true, OperationLimit);
            if (area.Bottom <= area.Top || area.Count > OperationLimit) throw new InvalidOperationException("Wähle einen Bereich mit Überschrift und Datenzeilen (höchstens 100.000 Zellen).");
            using (Form dialog = new Form { Text = "Gruppierte Auswertung", ClientSize = new Size(440, 247), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Font = cellFont, AutoScaleMode = AutoScaleMode.Dpi })
            {
                ComboBox group = SortColumnBox(area, 66, false), measure = SortColumnBox(area, 129, false);
                // The measure box defaults to the second column. In a one-column area Math.Min
                // yields 0, so both boxes point at the same column.
                group.SelectedIndex = 0; measure.SelectedIndex = Math.Min(1, area.Right - area.Left);
                ComboBox kinds = new ComboBox { Location = new Point(258, 129), Width = 166, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Berechnung" };
                kinds.Items.AddRange(new object[] { "Summe", "Anzahl Zeilen", "Mittelwert", "Minimum", "Maximum" }); kinds.SelectedIndex = 0;
                // Index 1 is the row count, which needs no value column.
                kinds.SelectedIndexChanged += delegate { measure.Enabled = kinds.SelectedIndex != 1; };
                Button apply = new Button { Text = "Blatt erstellen", Location = new Point(211, 199), Size = new Size(112, 31), DialogResult = DialogResult.OK }, cancel = new Button { Text = "Abbrechen", Location = new Point(333, 199), Size = new Size(91, 31), DialogResult = DialogResult.Cancel };
                FoxTheme.StyleButton(apply, true); FoxTheme.StyleButton(cancel, false);
                dialog.Controls.AddRange(new Control[] { group, measure, kinds, apply, cancel, new Label { Text = string.Format(UiLanguage.Text("Bereich {0} · nur sichtbare Datenzeilen"), area), Location = new Point(14, 14), AutoSize = true }, new Label { Text = "Gruppieren nach", Location = new Point(14, 45), AutoSize = true }, new Label { Text = "Wertespalte", Location = new Point(14, 108), AutoSize = true }, new Label { Text = "Berechnung", Location = new Point(258, 108), AutoSize = true } });
                dialog.AcceptButton = apply; dialog.CancelButton = cancel;
                if (UiLanguage.Show(dialog, this) != DialogResult.OK) return;
                // Box indexes are offsets from area.Left, so they are turned into sheet columns
                // here. Casting the kinds index to SummaryKind relies on the list order matching
                // that enum.
                Sheet result = BuildSummary(area, area.Left + group.SelectedIndex, area.Left + measure.SelectedIndex, (SummaryKind)kinds.SelectedIndex, kinds.Text);
                InsertSheet(result); status.Text = "Gruppierte Auswertung erstellt.";
            }
        }

        /// <summary>
        /// Rows are grouped by the calculated group value; the group list keeps groups in order of
        /// first appearance. The key is the SortKind number plus the value's snapshot text,
        /// compared case-insensitively. "Nord" and "nord" therefore merge under the label of the
        /// first row, while values of different kinds never share a group. Blank group values (kind
        /// 4) all fall into one "(Leer)" group. With newSheet false the result is a standalone
        /// sheet not created through MakeSheet.
        /// </summary>
        private Sheet BuildSummary(CellArea area, int groupColumn, int dataColumn, SummaryKind kind, string label, bool newSheet = true)
        {
            Dictionary<string, SummaryGroup> byKey = new Dictionary<string, SummaryGroup>(StringComparer.OrdinalIgnoreCase);
            List<SummaryGroup> groups = new List<SummaryGroup>();
            for (int row = area.Top + 1; row <= area.Bottom; row++)
            {
                // Hidden rows are skipped, matching the dialog's "nur sichtbare Datenzeilen"
                // promise.
                if (hiddenRows.Contains(row)) continue;
                object value = calculator.Value(sheet, Book.Key(row, groupColumn));
                int kindOrder = SortKind(value);
                string key = kindOrder.ToString(CultureInfo.InvariantCulture) + ":" + (kindOrder == 4 ? "" : SnapshotText(value));
                SummaryGroup group; if (!byKey.TryGetValue(key, out group)) { byKey.Add(key, group = new SummaryGroup { Label = kindOrder == 4 ? "(Leer)" : value }); groups.Add(group); }
                // Rows counts every visible row in the group. Numbers, Sum, Min and Max see only
                // data cells that TryNumericValue accepts, and for CountRows the data column is
                // not read at all.
                group.Rows++; double number;
                if (kind != SummaryKind.CountRows && TryNumericValue(calculator.Value(sheet, Book.Key(row, dataColumn)), out number))
                { group.Numbers++; group.Sum += number; group.Min = Math.Min(group.Min, number); group.Max = Math.Max(group.Max, number); }
            }
            // Raised when every data row is hidden.
            if (groups.Count == 0) throw new InvalidOperationException("Es gibt keine sichtbaren Datenzeilen für die Auswertung.");
            // Picks the first free name: "Auswertung", then "Auswertung 2", "Auswertung 3" and so
            // on.
            int counter = 1; string name = "Auswertung"; while (book.Find(name) != null) name = "Auswertung " + (++counter);
            Sheet result = newSheet ? MakeSheet(name) : new Sheet();
            // Keys 0 and 1 are row 0, columns 0 and 1. The header is the displayed heading of the
            // group column, or its column letter when that is blank, forced to text with an
            // apostrophe.
            string groupTitle = calculator.Display(sheet, Book.Key(area.Top, groupColumn)); result.Write(0, new Cell { Text = "'" + (groupTitle.Length == 0 ? Book.Column(groupColumn) : groupTitle), Bold = true });
            result.Write(1, new Cell { Text = "'" + label, Bold = true });
            for (int i = 0; i < groups.Count; i++)
            {
                SummaryGroup group = groups[i]; result.Write(Book.Key(i + 1, 0), new Cell { Text = SnapshotText(group.Label) });
                // A group without any numeric value still gets a result for CountRows and Sum. For
                // average, minimum and maximum its cell stays empty, since for example an average
                // would be Sum / 0.
                if (kind == SummaryKind.CountRows || kind == SummaryKind.Sum || group.Numbers != 0)
                {
                    double value = kind == SummaryKind.Min ? group.Min : kind == SummaryKind.Average ? group.Sum / group.Numbers : kind == SummaryKind.CountRows ? group.Rows : kind == SummaryKind.Sum ? group.Sum : group.Max;
                    // Values outside the double range, e.g. a sum that overflows to infinity, stop
                    // the summary instead of being written.
                    if (double.IsInfinity(value) || double.IsNaN(value)) throw new InvalidOperationException("Ein Ergebnis der Auswertung liegt außerhalb des Zahlenbereichs.");
                    result.Write(Book.Key(i + 1, 1), new Cell { Text = SnapshotText(value) });
                }
            }
            // Any written cell text longer than 32767 characters aborts the summary.
            if (result.Cells.Values.Any(cell => cell.Text.Length > 32767)) throw new InvalidOperationException("Ein Gruppenname ist länger als 32.767 Zeichen.");
            return result;
        }

        private Panel chartPanel;

        private SheetObject displayedChart;

        /// <summary>
        /// Commits any open edit, reads the visible selection and opens a preview window.
        /// </summary>
        private void ShowChart()
        {
            FinishEdit();
            string[] labels; List<Tuple<string, double?[]>> measures;
            ReadChartData(SelectedArea(true, OperationLimit), out labels, out measures);
            ShowChartPreview(labels, measures);
        }

        /// <summary>
        /// The area must have a header row, at least two columns and at most nine (Right − Left ≤
        /// 8), and at most 500 data rows. The first column is a series only when at least one of
        /// its visible cells is a plain number and all others are blank. Labels then read "Zeile n"
        /// with one-based row numbers; otherwise the first column supplies labels cut to 50
        /// characters. Dates do not count as numbers there, so a date column becomes the labels.
        /// Columns without any number are dropped, and titles fall back to the column letter.
        /// </summary>
        private void ReadChartData(CellArea area, out string[] labels, out List<Tuple<string, double?[]>> measures)
        {
            if (area.Bottom <= area.Top || area.Right <= area.Left || area.Bottom - area.Top > 500 || area.Right - area.Left > 8) throw new InvalidOperationException("Markiere Überschriften und Zahlen in bis zu neun Spalten mit maximal 500 Datenzeilen.");
            int[] rows = Enumerable.Range(area.Top + 1, area.Bottom - area.Top).Where(row => !hiddenRows.Contains(row)).ToArray(); if (rows.Length == 0) throw new InvalidOperationException("Es gibt keine sichtbaren Datenzeilen für das Diagramm.");
            bool firstIsValues = rows.Any(row => IsChartMeasure(row, area.Left)) && rows.All(row => IsChartMeasure(row, area.Left) || calculator.Display(sheet, Book.Key(row, area.Left)).Length == 0);
            int first = firstIsValues ? area.Left : area.Left + 1;
            labels = rows.Select(row => firstIsValues ? "Zeile " + (row + 1) : ShortLabel(calculator.Display(sheet, Book.Key(row, area.Left)), 50)).ToArray(); measures = new List<Tuple<string, double?[]>>();
            for (int col = first; col <= area.Right; col++)
            {
                string title = calculator.Display(sheet, Book.Key(area.Top, col)); double?[] values = rows.Select(row => { double number; return TryNumericValue(calculator.Value(sheet, Book.Key(row, col)), out number) ? (double?)number : null; }).ToArray();
                if (values.Any(value => value != null)) measures.Add(Tuple.Create(title.Length == 0 ? Book.Column(col) : ShortLabel(title, 70), values));
            }
            if (measures.Count == 0) throw new InvalidOperationException("Der markierte Bereich enthält keine Zahlenwerte.");
            // A single numeric row is turned on its side: each column heading becomes a category
            // of one series "Wert". A2:C2 under headings Q1–Q3 gives three bars.
            if (firstIsValues && rows.Length == 1) { labels = measures.Select(measure => measure.Item1).ToArray(); measures = new List<Tuple<string, double?[]>> { Tuple.Create("Wert", measures.Select(measure => measure.Item2[0]).ToArray()) }; }
        }

        /// <summary>
        /// A cell counts as a chart number when its value is a double and it is not formatted as
        /// one of the two date formats. A key with no stored cell has no format, so a double value
        /// there counts.
        /// </summary>
        private bool IsChartMeasure(int row, int column)
        {
            int key = Book.Key(row, column);
            if (!(calculator.Value(sheet, key) is double)) return false;
            Cell cell;
            if (!sheet.Cells.TryGetValue(key, out cell)) return true;
            return cell.Format != "yyyy-MM-dd" && cell.Format != "dd.MM.yyyy";
        }

        /// <summary>
        /// The window is modeless and keeps the labels and measures read when it opened, so later
        /// edits to the sheet do not change it. Switching the type redraws from those same arrays.
        /// The chart is added before the top bar so the bar claims its strip and the chart fills
        /// the rest.
        /// </summary>
        private void ShowChartPreview(string[] labels, List<Tuple<string, double?[]>> measures)
        {
            Form dialog = new Form { Text = string.Format(UiLanguage.Text("Diagramm · {0}"), sheet.Name), ClientSize = new Size(770, 480), MinimumSize = new Size(490, 355), ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, BackColor = Paper, Font = cellFont, Icon = Icon };
            var chart = new System.Windows.Forms.DataVisualization.Charting.Chart { Dock = DockStyle.Fill, BackColor = FoxTheme.Surface, AccessibleName = "Diagrammvorschau" }; chart.ChartAreas.Add(new System.Windows.Forms.DataVisualization.Charting.ChartArea("Daten"));
            chart.Legends.Add(new System.Windows.Forms.DataVisualization.Charting.Legend("Reihen") { Docking = System.Windows.Forms.DataVisualization.Charting.Docking.Bottom, BackColor = FoxTheme.Surface, ForeColor = Ink });
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 45, Padding = new Padding(6), WrapContents = false }; ComboBox types = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 132, AccessibleName = "Diagrammtyp" };
            types.Items.AddRange(new object[] { "Säulen", "Linien", "Balken" }); types.SelectedIndex = 0; Button save = new Button { Text = "PNG speichern…", Width = 140, Height = 29 }; FoxTheme.StyleButton(save, false);
            bar.Controls.Add(types); bar.Controls.Add(save); dialog.Controls.Add(chart); dialog.Controls.Add(bar);
            types.SelectedIndexChanged += (sender, e) => RenderChart(chart, labels, measures, types.SelectedIndex);
            save.Click += (sender, e) => Guard(delegate { using (SaveFileDialog dialogSave = new SaveFileDialog { Filter = "PNG (*.png)|*.png", FileName = "Diagramm.png", AddExtension = true }) { if (dialogSave.ShowDialog(dialog) == DialogResult.OK) chart.SaveImage(dialogSave.FileName, System.Windows.Forms.DataVisualization.Charting.ChartImageFormat.Png); } });
            RenderChart(chart, labels, measures, 0); UiLanguage.Apply(dialog); dialog.Show(this);
        }

        /// <summary>
        /// Line breaks become spaces. A longer value is cut to length − 1 characters plus "…", so a
        /// 60-character title at 50 ends up exactly 50 long.
        /// </summary>
        private static string ShortLabel(string value, int length) { value = value.Replace('\r', ' ').Replace('\n', ' '); return value.Length <= length ? value : value.Substring(0, length - 1) + "…"; }

        /// <summary>
        /// Mode follows the type list: 0 column, 1 line, 2 bar. The axis interval is ceil(labels /
        /// 10), so 500 labels show every 50th. Labels tilt by 35 degrees except in bar mode. Series
        /// cycle through four colours, so the fifth reuses the first. A missing value is drawn at 0
        /// but marked empty.
        /// </summary>
        private static void RenderChart(System.Windows.Forms.DataVisualization.Charting.Chart chart, string[] labels, List<Tuple<string, double?[]>> measures, int mode)
        {
            chart.Series.Clear(); var area = chart.ChartAreas[0]; area.BackColor = FoxTheme.Surface; area.AxisX.LineColor = FoxTheme.Line; area.AxisY.LineColor = FoxTheme.Line;
            area.AxisX.LabelStyle.ForeColor = Ink; area.AxisY.LabelStyle.ForeColor = Ink; area.AxisX.MajorGrid.Enabled = false; area.AxisY.MajorGrid.LineColor = FoxTheme.Line;
            area.AxisX.Interval = Math.Max(1, Math.Ceiling(labels.Length / 10d)); area.AxisX.LabelStyle.Angle = mode == 2 ? 0 : -35;
            Color[] colors = { FoxTheme.Accent, FoxTheme.Copper, Color.FromArgb(78, 111, 161), Color.FromArgb(131, 92, 137) };
            for (int index = 0; index < measures.Count; index++) { var item = measures[index]; var series = new System.Windows.Forms.DataVisualization.Charting.Series("Reihe " + (index + 1)) { LegendText = item.Item1, ChartType = mode == 2 ? System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Bar : mode == 1 ? System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line : System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Column, Color = colors[index % colors.Length], BorderWidth = mode == 1 ? 2 : 1, IsXValueIndexed = true }; for (int row = 0; row < labels.Length; row++) series.Points.Add(new System.Windows.Forms.DataVisualization.Charting.DataPoint(row + 1, item.Item2[row] ?? 0) { AxisLabel = labels[row], IsEmpty = item.Item2[row] == null }); chart.Series.Add(series); }
        }

        /// <summary>
        /// Extends tables when pending changes write new, non-empty text into consecutive rows
        /// directly below a table, within its columns. Text equal to the current cell does not
        /// count. With a table ending at row 4, changes in rows 5 and 6 move its end to 6, while a
        /// change only in row 7 is ignored. Table, list, highlight, chart and pivot objects inside
        /// the table's columns and ending on its last row are copied with their end moved down. A
        /// copy is used only if it passes Valid. Returns null when nothing grows; otherwise a new
        /// list with the copies in place of the originals.
        /// </summary>
        private List<SheetObject> GrowTables(Dictionary<int, Cell> changes)
        {
            if (!sheet.Objects.Any(item => item.Kind == SheetObjectKind.Table)) return null;
            List<SheetObject> objects = sheet.Objects; Dictionary<SheetObject, SheetObject> edits = new Dictionary<SheetObject, SheetObject>();
            foreach (SheetObject table in objects.Where(item => item.Kind == SheetObjectKind.Table))
            {
                CellArea area = ObjectArea(table);
                HashSet<int> touched = new HashSet<int>(changes.Where(pair => pair.Value.Text.Length > 0 && !sheet.Read(pair.Key).Text.Equals(pair.Value.Text, StringComparison.Ordinal) && pair.Key % Book.Columns >= area.Left && pair.Key % Book.Columns <= area.Right).Select(pair => pair.Key / Book.Columns));
                int end = area.Bottom; while (touched.Contains(end + 1)) end++; if (end == area.Bottom) continue;
                // The long cast keeps width × new rows from overflowing int before the limit test.
                if ((long)(area.Right - area.Left + 1) * (end - area.Bottom) > OperationLimit) throw new InvalidOperationException("Zu viele neue Tabellenzellen in einem Schritt.");
                if (objects.Any(item => item != table && item.Kind == SheetObjectKind.Table && IntersectsTableExpansion(area, end, ObjectArea(item)))) throw new InvalidOperationException("Die Tabelle würde eine andere strukturierte Tabelle überlappen.");
                GrowTableCells(changes, area, end);
                foreach (SheetObject item in objects)
                    if (item == table || item.Kind == SheetObjectKind.List || item.Kind == SheetObjectKind.Highlight || item.Kind == SheetObjectKind.Chart || item.Kind == SheetObjectKind.Pivot)
                    {
                        CellArea existing = ObjectArea(item);
                        if (existing.Left >= area.Left && existing.Right <= area.Right && existing.Bottom == area.Bottom && existing.Top >= area.Top) { SheetObject copy = item.Copy(); copy.End = Book.Key(end, existing.Right); if (copy.Valid()) edits[item] = copy; }
                    }
            }
            return edits.Count == 0 ? null : objects.Select(item => edits.ContainsKey(item) ? edits[item] : item).ToList();
        }

        /// <summary>
        /// True when the other table reaches into the new strip: rows table.Bottom + 1 through end,
        /// within the table's columns. A table starting at row 6 blocks growth to row 6 of an
        /// overlapping column range.
        /// </summary>
        private static bool IntersectsTableExpansion(CellArea table, int end, CellArea other)
        {
            return other.Top <= end && other.Bottom > table.Bottom && other.Left <= table.Right && other.Right >= table.Left;
        }
    }
}
