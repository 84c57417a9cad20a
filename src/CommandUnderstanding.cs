/*
 * Turns a free-form German or English request about a spreadsheet into one fixed command string or
 * spreadsheet formula, or returns null when no intent can be built. Rewrite screens the prompt,
 * and Tokenize classifies every word. Tokenize rewrites phrases, then looks words up in the Words
 * table, in sheet headings and through typo correction, then joins multi-word headings. Rewrite
 * then tries intents in a fixed priority order and hands the tokens to one of the *Command
 * builders. The CommandSheetContext that Context builds supplies headings and distinct cell values
 * per column, so words can name columns and values can find their column and the sheet's own
 * spelling. LooksExact tests whether a prompt already has the shape of such a command.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Globalization;

namespace wellavel
{
/// <summary>
/// All state is static readonly tables built once at type initialization. Apart from Context
/// reading a Sheet, every method works only on its arguments and these tables.
/// </summary>
internal static class CommandUnderstanding
{
    /// <summary>
    /// Used for parsing placeholder indexes and for formatting numbers, so a decimal point is
    /// always '.' whatever the user's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Matches text in straight double quotes, in German „…“ quotes or in curly “…” quotes. Exactly
    /// one of the three groups succeeds per match, and the quoted text cannot contain that style's
    /// closing mark.
    /// </summary>
    private static readonly Regex Quoted = new Regex(
        "\"([^\"]*)\"|„([^“]*)“|“([^”]*)”", RegexOptions.CultureInvariant);
    /// <summary>
    /// A cell reference of one to three letters and a row from 1 to 999999 with no leading zero,
    /// each part optionally anchored with $, optionally followed by ":" and a second reference,
    /// e.g. "b2" or "$A$1:c10".
    /// </summary>
    private static readonly Regex Address = new Regex(
        @"^\$?[a-z]{1,3}\$?[1-9][0-9]{0,5}(?::\$?[a-z]{1,3}\$?[1-9][0-9]{0,5})?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// One or two letters, used to accept a bare column letter after "spalte" or "column".
    /// </summary>
    private static readonly Regex Letter = new Regex("^[a-z]{1,2}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // order matters: longest and most specific before its prefixes
    private static readonly string[,] Phrases = new string[,] {
        {"größer oder gleich", ">="}, {"groesser oder gleich", ">="}, {"kleiner oder gleich", "<="},
        {"greater than or equal to", ">="}, {"less than or equal to", "<="},
        {"größer als", ">"}, {"groesser als", ">"}, {"grösser als", ">"}, {"mehr als", ">"}, {"höher als", ">"},
        {"greater than", ">"}, {"more than", ">"}, {"higher than", ">"},
        {"kleiner als", "<"}, {"weniger als", "<"}, {"niedriger als", "<"},
        {"less than", "<"}, {"lower than", "<"},
        {"at least", ">="}, {"at most", "<="},
        {"nicht leer", "nichtleer"}, {"nicht leeren", "nichtleer"}, {"not empty", "nichtleer"}, {"not blank", "nichtleer"},
        {"beginnt mit", "beginntmit"}, {"fängt an mit", "beginntmit"}, {"anfangend mit", "beginntmit"}, {"startet mit", "beginntmit"},
        {"starts with", "beginntmit"}, {"begins with", "beginntmit"},
        {"endet mit", "endetmit"}, {"endend auf", "endetmit"}, {"endet auf", "endetmit"}, {"ends with", "endetmit"},
        {"wie viele", "anzahl"}, {"wieviele", "anzahl"}, {"how many", "anzahl"},
        {"speichere als", "exportiere"}, {"speichern als", "exportiere"}, {"save as", "exportiere"}, {"export as", "exportiere"},
        {"z bis a", "absteigend"}, {"a bis z", "aufsteigend"},
        {"z-a", "absteigend"}, {"a-z", "aufsteigend"},
        {"z to a", "absteigend"}, {"a to z", "aufsteigend"},
        {"zeige alles", "filteraus"}, {"zeige alle", "filteraus"}, {"alle zeilen zeigen", "filteraus"}, {"alle zeilen anzeigen", "filteraus"},
        {"show all", "filteraus"}, {"filter aufheben", "filteraus"}, {"filter entfernen", "filteraus"}, {"filter löschen", "filteraus"},
        {"filter zurücksetzen", "filteraus"}, {"filter weg", "filteraus"}, {"clear filter", "filteraus"}, {"remove filter", "filteraus"}, {"reset filter", "filteraus"},
        {"mach rückgängig", "rückgängig"}, {"mache rückgängig", "rückgängig"},
        {"nochmal", "wiederholen"}, {"neues blatt", "neuesblatt"}, {"neues tabellenblatt", "neuesblatt"}, {"neue tabelle", "neuesblatt"}, {"new sheet", "neuesblatt"},
        {"leere zellen", "leer"}, {"leeren zellen", "leer"}, {"nur leere", "nurleer"}, {"wo leer", "nurleer"}, {"wenn leer", "nurleer"}, {"falls leer", "nurleer"}, {"where empty", "nurleer"}, {"if empty", "nurleer"},
        {"mit summe", "summe"}, {"mit anzahl", "anzahl"}, {"durchschnittlich", "durchschnitt"}
    };
    /// <summary>
    /// Maps each surface word, case-insensitively, to a canonical kind. Phrases first collapse
    /// multi-word expressions into single words that this table knows, e.g. "not empty" becomes
    /// "nichtleer", which maps to kind "notempty".
    /// </summary>
    private static readonly Dictionary<string, string> Words = BuildWords();
    /// <summary>
    /// Extra correction targets that Correct considers ahead of the Words keys. Each of them is
    /// also a key in Words, so Tokenize can look the corrected word up.
    /// </summary>
    private static readonly string[] Keywords = new string[] { "sortiere", "sortieren", "filtere", "filtern", "zeige", "duplikate", "doppelte", "entferne", "ersetze", "summe", "durchschnitt", "mittelwert", "anzahl", "maximum", "minimum", "rückgängig", "wiederholen", "exportiere", "fülle", "setze", "gruppiere", "statistik", "enthält", "absteigend", "aufsteigend", "zwischen", "mindestens", "höchstens", "größte", "kleinste", "höchste", "niedrigste" };

    /// <summary>
    /// One classified word. Kind is either a canonical kind from Words or one of "quoted", "op",
    /// "number", "address", "column" and "value", and the intent rules in Rewrite test only Kind.
    /// </summary>
    private sealed class Token
    {
        public string Text;
        public string Kind;
        /// <summary>
        /// Sheet column index for tokens of kind "column", and -1 for every other kind.
        /// </summary>
        public int Column = -1;
        public override string ToString() { return Kind + ":" + Text; }
    }

    /// <summary>
    /// Later add calls overwrite earlier ones for the same word because the indexer assigns.
    /// "maximal" is listed under both "max" and "le", so it ends up as kind "le", a filter bound,
    /// and not as the MAX aggregate.
    /// </summary>
    private static Dictionary<string, string> BuildWords()
    {
        var words = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Splits a space-separated list and maps every word in it to the same canonical kind.
        Action<string, string> add = (canonical, list) =>
        {
            foreach (string word in list.Split(' ')) words[word] = canonical;
        };
        add("sort", "sortiere sortieren sortier sortiert sort sorting ordne ordnen order");
        add("filter", "filter filtere filtern filtre gefiltert");
        add("only", "nur zeige zeig anzeigen show only where wo finde suche");
        add("filteraus", "filteraus");
        add("desc", "absteigend abwärts rückwärts desc descending umgekehrt größte größten grösste höchste höchsten neueste neuesten teuerste teuersten meiste meisten zuerst-groß");
        add("asc", "aufsteigend aufwärts asc ascending kleinste kleinsten niedrigste niedrigsten älteste ältesten billigste billigsten wenigste");
        add("dup", "duplikate duplikat doppelte doppelten dubletten dublette duplicates duplicate doppelt mehrfache");
        add("remove", "entferne entfernen lösche löschen remove delete");
        add("replace", "ersetze ersetzen tausche tauschen austauschen replace");
        add("sum", "summe summiere summieren gesamt gesamtsumme total sum");
        add("average", "durchschnitt mittelwert schnitt mittel average avg mean");
        add("count", "anzahl zähle zählen count");
        add("max", "maximum max höchster größter maximal");
        add("min", "minimum min niedrigster kleinster minimal");
        add("undo", "rückgängig undo ups oops");
        add("redo", "wiederholen redo");
        add("goto", "geh gehe springe spring go goto jump navigiere");
        add("newsheet", "neuesblatt");
        add("export", "exportiere exportieren export");
        add("fill", "fülle füllen setze setzen trage eintragen fill set");
        add("onlyempty", "nurleer");
        add("group", "gruppiere gruppieren gruppiert group");
        add("stats", "statistik statistiken kennzahlen statistics stats");
        add("contains", "enthält enthalten enthaltend contains containing");
        add("starts", "beginntmit");
        add("ends", "endetmit");
        add("empty", "leer leere leeren empty blank");
        add("notempty", "nichtleer ausgefüllt gefüllt befüllt");
        add("between", "zwischen between");
        add("ge", "mindestens ab");
        add("le", "höchstens maximal");
        add("gt", "über above");
        add("lt", "unter below");
        add("is", "ist gleich equals is sind");
        add("and", "und and");
        add("by", "nach by per");
        add("with", "mit with durch gegen zu to auf");
        add("where", "wenn für bei if for");
        // Filler words carry no intent. Rewrite counts non-filler tokens to recognise a lone undo
        // or redo, and Tokenize still reads "spalte" and "column" among them to spot column
        // letters.
        add("filler", "bitte mal doch kannst du könntest kann ich möchte will würde gern gerne please can could you i want would like the die der das den dem des ein eine einen alle allen zeilen zeile rows row spalte column werte wert values value in im von of");
        return words;
    }

    /// <summary>
    /// Returns a command string or formula, or null. Undo, redo, filter-off, goto, new sheet and
    /// export are decided without sheet context, and every later intent needs context and returns
    /// null without it.
    /// </summary>
    internal static string Rewrite(string prompt, CommandSheetContext context)
    {
        // Empty text, text over 500 characters, formulas starting with "=" and cell assignments
        // such as "B2 = 5" are never rewritten.
        if (prompt == null) return null;
        prompt = prompt.Trim();
        if (prompt.Length == 0 || prompt.Length > 500 || prompt.StartsWith("=", StringComparison.Ordinal)) return null;
        if (Regex.IsMatch(prompt, @"^\$?[A-Za-z]{1,3}\$?\d+\s*=", RegexOptions.CultureInvariant)) return null;

        List<Token> tokens = Tokenize(prompt, context);
        if (tokens.Count == 0) return null;
        // True when any token has the given kind.
        Func<string, bool> has = kind => tokens.Any(t => t.Kind == kind);

        // Undo fires only when it is the sole non-filler token, e.g. "bitte rückgängig". A request
        // such as "undo sort" carries a sort token and falls through.
        if (has("undo") && tokens.Count(t => t.Kind != "filler") == 1) return "rückgängig";
        if (has("redo") && tokens.Count(t => t.Kind != "filler") == 1) return "wiederholen";
        // A filter-off request is either the collapsed "filteraus" phrase or a filter word
        // followed by a value such as "aus" or "off". A column token narrows it, e.g. "filter
        // Stadt aus" becomes "filter " plus that column's Book.Column name plus " aus".
        if (has("filteraus") || (has("filter") && tokens.Any(t => t.Kind == "value" && Regex.IsMatch(t.Text, "^(aus|off|weg|clear|reset|aufheben)$", RegexOptions.IgnoreCase))))
        {
            Token c = tokens.FirstOrDefault(t => t.Kind == "column");
            return c != null ? "filter " + Book.Column(c.Column) + " aus" : "filter aus";
        }
        // Only a single-cell address counts as a jump target. Without one the request falls
        // through to the later checks.
        if (has("goto"))
        {
            Token target = tokens.FirstOrDefault(t => t.Kind == "address" && !t.Text.Contains(":"));
            if (target != null) return "zu " + target.Text.ToUpperInvariant();
        }
        // The sheet name joins every value, quoted, number and column token. When none are present
        // the result is null and no later intent is tried.
        if (has("newsheet"))
        {
            string name = Rest(tokens, t => t.Kind == "value" || t.Kind == "quoted" || t.Kind == "number" || t.Kind == "column");
            return name.Length == 0 ? null : "neu " + name;
        }
        // "excel" becomes "xlsx" and other formats pass through lower-cased. Without a format word
        // the request falls through.
        if (has("export"))
        {
            Token format = tokens.FirstOrDefault(t => Regex.IsMatch(t.Text, "^(xlsx|excel|csv|tsv|xml)$", RegexOptions.IgnoreCase));
            if (format != null) return "exportiere " + (format.Text.ToLowerInvariant() == "excel" ? "xlsx" : format.Text.ToLowerInvariant());
        }
        if (context == null) return null;

        // Duplicate removal uses the first range address typed, or the sheet's used area.
        if (has("dup")) return "entferne duplikate in " + Area(tokens, context);
        if (has("replace")) return ReplaceCommand(tokens, context);
        if (has("group")) return GroupCommand(tokens, context);
        // A statistics request needs a column. Without one it falls through to the aggregate,
        // fill, sort and filter checks.
        if (has("stats"))
        {
            Token column = tokens.FirstOrDefault(t => t.Kind == "column");
            if (column != null) return "statistik " + context.DataRange(column.Column);
        }
        string aggregate = AggregateName(tokens);
        // An aggregate word wins over fill, sort and filter unless a sort word is present, as in
        // "sortiere nach größter Summe".
        if (aggregate != null && !has("sort") && !has("group")) return AggregateCommand(aggregate, tokens, context);
        if (has("fill")) return FillCommand(tokens, context);
        // A direction word alone means sorting, e.g. "größte Umsätze". Together with "zeige" or a
        // filter word it is left to the filter branch.
        if (has("sort") || ((has("desc") || has("asc")) && !has("filter") && !has("only")))
            return SortCommand(tokens, context);
        // Any comparison, string test, emptiness test or bare operator means filtering, as does
        // "ist" together with a column, as in "Stadt ist Berlin".
        if (has("filter") || has("only") || has("contains") || has("empty") || has("notempty") ||
            has("starts") || has("ends") || has("gt") || has("lt") || has("ge") || has("le") ||
            has("between") || tokens.Any(t => t.Kind == "op") || (has("is") && has("column")))
            return FilterCommand(tokens, context);
        return null;
    }

    /// <summary>
    /// Quoted text is first swapped for placeholders so that lower-casing, phrase rewriting and
    /// splitting leave it intact. Each remaining piece is then classified in this order: comma,
    /// placeholder, operator, number, address, dictionary word, heading, corrected word, plain
    /// value. Multi-word headings and "spalte X" references are resolved last, and plain values get
    /// the user's capitalization back.
    /// </summary>
    private static List<Token> Tokenize(string prompt, CommandSheetContext context)
    {
        var quoted = new List<string>();
        string text = Quoted.Replace(prompt, match =>
        {
            quoted.Add(match.Groups[1].Success ? match.Groups[1].Value : (match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value));
            // The placeholder is U+0001 followed by the quote's index, padded with spaces so it
            // splits into its own piece. For example, 'ersetze "Alt" durch "Neu"' yields
            // placeholders 0 and 1.
            return " \u0001" + (quoted.Count - 1).ToString(Invariant) + " ";
        });
        // The leading and trailing spaces let every phrase in Phrases match with spaces on both
        // sides, even at the very start or end. Commas become separate tokens here, and the next
        // step joins decimal commas back together. A "!" of "!=" is kept for the operator.
        text = " " + Regex.Replace(text.ToLowerInvariant().Replace("?", " "), "!(?!=)", " ").Replace(",", " , ") + " ";
        // The alternation lists two-character operators first, so "a<=b" becomes "a <= b" and is
        // not split into "<" and "=".
        text = Regex.Replace(text, @"(>=|<=|<>|!=|=|>|<)", " $1 ");
        // Only a comma with a digit directly on each side is rejoined. "1,5" becomes one piece
        // again, while "1, 2" had an extra space and stays two numbers.
        text = Regex.Replace(text, @"(\d) , (\d)", "$1,$2");
        // Each replacement needs a space on both sides, so phrases match only as whole words; the
        // padding added above covers the start and end.
        for (int index = 0; index < Phrases.GetLength(0); index++)
            text = text.Replace(" " + Phrases[index, 0] + " ", " " + Phrases[index, 1] + " ");

        var tokens = new List<Token>();
        foreach (string raw in text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Commas only separated words and carry no meaning of their own.
            if (raw == ",") continue;
            if (raw[0] == 1)
            {
                // The index after U+0001 picks the original quote text, which keeps its case and
                // spaces.
                tokens.Add(new Token { Text = quoted[int.Parse(raw.Substring(1), Invariant)], Kind = "quoted" });
                continue;
            }
            if (raw == "=" || raw == ">" || raw == "<" || raw == ">=" || raw == "<=" || raw == "<>" || raw == "!=")
            {
                // "!=" is stored as "<>" so that later steps see one spelling for inequality.
                tokens.Add(new Token { Text = raw == "!=" ? "<>" : raw, Kind = "op" });
                continue;
            }
            // Numbers are tested before addresses and words, so "1.500€" becomes number "1500" and
            // never a value.
            string number = Number(raw);
            if (number != null)
            {
                tokens.Add(new Token { Text = number, Kind = "number" });
                continue;
            }
            if (Address.IsMatch(raw) && !Words.ContainsKey(raw))
            {
                // Addresses are upper-cased, e.g. "b2:c9" becomes "B2:C9".
                tokens.Add(new Token { Text = raw.ToUpperInvariant(), Kind = "address" });
                continue;
            }
            string canonical;
            if (Words.TryGetValue(raw, out canonical))
            {
                // Text keeps the word as typed, while Kind holds its canonical meaning.
                tokens.Add(new Token { Text = raw, Kind = canonical });
                continue;
            }
            // A sheet heading can contain German plurals and filler words
            // (“Personalnummern” -> “Personalnummer”).  Match exact headings
            // first; the stemmed match never invents a display name.
            int heading = context == null ? -1 : HeadingColumn(context, raw);
            if (heading >= 0)
            {
                tokens.Add(new Token { Text = raw, Kind = "column", Column = heading });
                continue;
            }
            // Correction runs after the heading lookup, so a heading close to a keyword stays a
            // column. A typo such as "sortire" is within distance 1 of "sortiere" and becomes kind
            // "sort".
            string corrected = Correct(raw);
            if (corrected != null && Words.TryGetValue(corrected, out canonical))
            {
                tokens.Add(new Token { Text = corrected, Kind = canonical });
                continue;
            }
            // Anything unrecognised is a plain value, such as a filter criterion or a replacement
            // text.
            tokens.Add(new Token { Text = raw, Kind = "value" });
        }
        // Merging runs after single words are classified, because a heading of several words may
        // span value, filler and keyword tokens.
        MergeHeadings(tokens, context);
        // “spalte A” / “column A” is a column reference.
        for (int i = 0; i + 1 < tokens.Count; i++)
        {
            // Only a piece still classed as a value is converted. "spalte c" becomes column C,
            // while "spalte ab" does not, since "ab" is already kind "ge".
            int column;
            if (tokens[i].Kind == "filler" && Regex.IsMatch(tokens[i].Text, "^(spalte|column)$") &&
                tokens[i + 1].Kind == "value" && Letter.IsMatch(tokens[i + 1].Text) &&
                Book.TryAddress(tokens[i + 1].Text + "1", out column))
            {
                tokens[i + 1].Kind = "column";
                // Context splits a cell key into row = key / Book.Columns and column = key %
                // Book.Columns. The reference is built on row 1, so % Book.Columns keeps only the
                // column part of the result.
                tokens[i + 1].Column = column % Book.Columns;
            }
        }
        // Preserve capitalization in generated commands from the user's actual words.
        foreach (Token token in tokens.Where(t => t.Kind == "value"))
        {
            // The first whole-word, case-insensitive occurrence in the untouched prompt replaces
            // the lower-cased text, so "berlin" becomes "Berlin" as typed.
            Match exact = Regex.Match(prompt, @"(?<![\p{L}\p{N}])" + Regex.Escape(token.Text) + @"(?![\p{L}\p{N}])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            if (exact.Success) token.Text = exact.Value;
        }
        return tokens;
    }

    /// <summary>
    /// Windows of 4, then 3, then 2 tokens are compared with the headings, so the longest heading
    /// wins. A heading such as "Datum der Lieferung" turns its three tokens into one column token.
    /// Windows containing a quote or an operator are skipped. After a merge the scan continues on
    /// the shortened list.
    /// </summary>
    private static void MergeHeadings(List<Token> tokens, CommandSheetContext context)
    {
        if (context == null) return;
        for (int length = 4; length >= 2; length--) for (int start = 0; start + length <= tokens.Count; start++)
        {
            var parts = tokens.Skip(start).Take(length).ToList();
            if (parts.Any(t => t.Kind == "quoted" || t.Kind == "op")) continue;
            string text = string.Join(" ", parts.Select(t => t.Text));
            int column = ExactHeading(context, text);
            if (column < 0) continue;
            tokens.RemoveRange(start, length);
            tokens.Insert(start, new Token { Text = text, Kind = "column", Column = column });
        }
    }

    /// <summary>
    /// Trailing "€" and "%" are dropped along with any other "€". "1.500" is read as thousands and
    /// becomes 1500, while "1.5" stays 1.5 because the dot is not followed by three digits. "3,5"
    /// becomes 3.5. Anything else that is not plain digits returns null, and the result uses
    /// round-trip formatting with a '.' decimal point.
    /// </summary>
    private static string Number(string raw)
    {
        string clean = raw.TrimEnd('€', '%').Replace("€", "");
        if (Regex.IsMatch(clean, @"^-?\d{1,3}(\.\d{3})+$")) clean = clean.Replace(".", "");
        else if (Regex.IsMatch(clean, @"^-?\d+,\d+$")) clean = clean.Replace(",", ".");
        double value;
        if (!Regex.IsMatch(clean, @"^-?\d+(\.\d+)?$") || !double.TryParse(clean, System.Globalization.NumberStyles.Float, Invariant, out value)) return null;
        return value.ToString("R", Invariant);
    }

    /// <summary>
    /// Words under four characters are never corrected. Candidates are Keywords and then Words keys
    /// of five or more characters. The allowed distance is 2 for candidates of eight or more
    /// characters and 1 otherwise, and only a strictly smaller distance replaces the best so far,
    /// so on a tie the first candidate found wins. The result is the candidate word, not its kind.
    /// </summary>
    private static string Correct(string word)
    {
        if (word.Length < 4) return null;
        string best = null;
        int bestDistance = int.MaxValue;
        foreach (string candidate in Keywords.Concat(Words.Keys.Where(k => k.Length >= 5)))
        {
            int allowed = candidate.Length >= 8 ? 2 : 1;
            if (Math.Abs(candidate.Length - word.Length) > allowed) continue;
            int distance = Distance(word, candidate);
            if (distance <= allowed && distance < bestDistance) { best = candidate; bestDistance = distance; }
        }
        return best;
    }

    /// <summary>
    /// Case-insensitive edit distance in which a swap of two adjacent characters costs one edit.
    /// rows[i, j] holds the distance between the first i characters of a and the first j characters
    /// of b, so "ab" against "ba" gives 1 rather than 2.
    /// </summary>
    internal static int Distance(string a, string b)
    {
        var rows = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) rows[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) rows[0, j] = j;
        for (int i = 1; i <= a.Length; i++) for (int j = 1; j <= b.Length; j++)
        {
            int cost = char.ToLowerInvariant(a[i - 1]) == char.ToLowerInvariant(b[j - 1]) ? 0 : 1;
            rows[i, j] = Math.Min(Math.Min(rows[i - 1, j] + 1, rows[i, j - 1] + 1), rows[i - 1, j - 1] + cost);
            // Adjacent transposition keeps ordinary typo correction useful
            // (“filetre” -> “filtere”) without an external spell-checker.
            if (i > 1 && j > 1 && char.ToLowerInvariant(a[i - 1]) == char.ToLowerInvariant(b[j - 2]) &&
                char.ToLowerInvariant(a[i - 2]) == char.ToLowerInvariant(b[j - 1]))
                rows[i, j] = Math.Min(rows[i, j], rows[i - 2, j - 2] + 1);
        }
        return rows[a.Length, b.Length];
    }

    /// <summary>
    /// Compares trimmed text case-insensitively and returns the first matching column in the
    /// dictionary's enumeration order, or -1.
    /// </summary>
    private static int ExactHeading(CommandSheetContext context, string text)
    {
        foreach (var column in context.Headings)
            if (string.Equals(column.Value.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase)) return column.Key;
        return -1;
    }

    /// <summary>
    /// An exact heading always wins. Fuzzy matching applies only to words of four or more
    /// characters and skips headings shorter than three characters or containing a space. An equal
    /// stem returns at once, e.g. "personalnummern" and "Personalnummer" both stem to
    /// "personalnumm". Otherwise the closest heading within the allowed distance is chosen, and -1
    /// means none.
    /// </summary>
    private static int HeadingColumn(CommandSheetContext context, string word)
    {
        int exact = ExactHeading(context, word);
        if (exact >= 0) return exact;
        if (word.Length < 4) return -1;
        int best = -1, bestDistance = int.MaxValue;
        foreach (var column in context.Headings)
        {
            string heading = column.Value.Trim().ToLowerInvariant();
            if (heading.Length < 3 || heading.Contains(" ")) continue;
            if (Stem(heading) == Stem(word)) return column.Key;
            int distance = Distance(heading, word);
            int allowed = heading.Length >= 8 ? 2 : 1;
            if (distance <= allowed && distance < bestDistance) { best = column.Key; bestDistance = distance; }
        }
        return best;
    }

    /// <summary>
    /// Folds umlauts and ß, then strips the first ending in the list that fits, repeating while at
    /// least three characters would remain. "Kunden" loses "en" and "Kunde" loses "e", so both
    /// become "kund".
    /// </summary>
    private static string Stem(string word)
    {
        word = word.ToLowerInvariant()
            .Replace("ä", "a").Replace("ö", "o").Replace("ü", "u").Replace("ß", "ss");
        bool changed = true;
        while (changed)
        {
            changed = false;
            foreach (string ending in new string[] { "ungen", "en", "er", "es", "e", "n", "s" })
                if (word.Length - ending.Length >= 3 && word.EndsWith(ending, StringComparison.Ordinal))
                {
                    word = word.Substring(0, word.Length - ending.Length);
                    changed = true;
                    break;
                }
        }
        return word;
    }

    /// <summary>
    /// Scans every column first for a case-insensitive exact match and only then for a stem match.
    /// The first column in the dictionary's order that matches wins, and actual returns the sheet's
    /// own spelling.
    /// </summary>
    private static bool FindValue(CommandSheetContext context, string value, out int column, out string actual)
    {
        column = -1;
        actual = null;
        // First exact values in the document, then conservative everyday
        // plurals/declensions (“Vertrag” matches “Verträge”, “Vertrags”).
        foreach (bool stemmed in new bool[] { false, true })
            foreach (var item in context.Values)
            {
                string found = item.Value.FirstOrDefault(v => stemmed ? Stem(v) == Stem(value) : string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
                if (found != null) { column = item.Key; actual = found; return true; }
            }
        return false;
    }

    /// <summary>
    /// The first range address typed wins. Otherwise the command covers the used area that the
    /// context reports.
    /// </summary>
    private static string Area(List<Token> tokens, CommandSheetContext context)
    {
        Token range = tokens.FirstOrDefault(t => t.Kind == "address" && t.Text.Contains(":"));
        return range == null ? context.Used : range.Text;
    }

    private static string Column(Token token) { return Book.Column(token.Column); }

    /// <summary>
    /// Joins the selected tokens in prompt order, so multi-word values such as "New York" stay
    /// intact.
    /// </summary>
    private static string Rest(List<Token> tokens, Func<Token, bool> include)
    {
        return string.Join(" ", tokens.Where(include).Select(t => t.Text)).Trim();
    }

    /// <summary>
    /// Embedded double quotes are removed rather than escaped, so 'a"b' becomes "ab" in quotes.
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + value.Replace("\"", "") + "\"";
    }

    /// <summary>
    /// With no column named, the column at index 0 is used. Any descending word makes the sort
    /// descending; otherwise it is ascending.
    /// </summary>
    private static string SortCommand(List<Token> tokens, CommandSheetContext context)
    {
        Token column = tokens.FirstOrDefault(t => t.Kind == "column");
        string columnName = column == null ? Book.Column(0) : Column(column);
        bool descending = tokens.Any(t => t.Kind == "desc");
        return "sortiere " + Area(tokens, context) + " nach " + columnName + (descending ? " absteigend" : " aufsteigend");
    }

    /// <summary>
    /// Tests run in a fixed order: not empty, empty without a value, between, then a string test, a
    /// comparison and finally equality. Each returns null when its column or operand is missing.
    /// </summary>
    private static string FilterCommand(List<Token> tokens, CommandSheetContext context)
    {
        Token column = tokens.FirstOrDefault(t => t.Kind == "column");
        var candidates = tokens.Where(t => t.Kind == "value" || t.Kind == "quoted" || t.Kind == "number").ToList();
        string criterion = null;
        Token operatorToken = tokens.FirstOrDefault(t => t.Kind == "op" || t.Kind == "gt" || t.Kind == "lt" || t.Kind == "ge" || t.Kind == "le");
        // The first operator-like token decides. Word bounds become symbols, e.g. "über" becomes
        // ">".
        if (operatorToken != null)
            criterion = operatorToken.Kind == "gt" ? ">" : operatorToken.Kind == "lt" ? "<" :
                operatorToken.Kind == "ge" ? ">=" : operatorToken.Kind == "le" ? "<=" : operatorToken.Text;
        // "nicht leer" is collapsed into "notempty" during tokenizing, so this check does not need
        // to look past it at "leer".
        if (tokens.Any(t => t.Kind == "notempty")) return column == null ? null : "filter " + Column(column) + " nicht leer";
        // An emptiness word counts only when no value is present, so a request that also carries a
        // value goes on to the value-based tests.
        if (tokens.Any(t => t.Kind == "empty") && candidates.Count == 0) return column == null ? null : "filter " + Column(column) + " leer";
        if (tokens.Any(t => t.Kind == "between"))
        {
            var numbers = tokens.Where(t => t.Kind == "number").Select(t => t.Text).ToList();
            // Uses the first two numbers in typed order, e.g. "zwischen 10 und 20". "und" is kind
            // "and" and is ignored.
            return column == null || numbers.Count < 2 ? null : "filter " + Column(column) + " zwischen " + numbers[0] + " und " + numbers[1];
        }
        // All value, quoted and number tokens form one value, e.g. "New York".
        string value = candidates.Count == 0 ? null : string.Join(" ", candidates.Select(v => v.Text));
        if (value == null) return null;
        // With no column named, the value decides the column; the operator or string test below
        // still applies, and an equality filter gets the sheet's own spelling.
        if (column == null)
        {
            int foundColumn; string found;
            if (!FindValue(context, value, out foundColumn, out found)) return null;
            column = new Token { Column = foundColumn, Kind = "column" };
        }
        string stringOperator = tokens.Any(t => t.Kind == "contains") ? "enthält" :
            tokens.Any(t => t.Kind == "starts") ? "beginnt mit" :
            tokens.Any(t => t.Kind == "ends") ? "endet mit" : null;
        // The string tests keep the value as typed, with no respelling from the sheet.
        if (stringOperator != null) return "filter " + Column(column) + " " + stringOperator + " " + value;
        // A comparison needs a number and uses only the first one. "Preis > teuer" yields null.
        if (criterion != null && criterion != "=")
        {
            Token number = candidates.FirstOrDefault(v => v.Kind == "number");
            return number == null ? null : "filter " + Column(column) + " " + criterion + " " + number.Text;
        }
        // A single-choice answer may be written as “Aktiv” while the document
        // has “aktiv”; prefer its actual capitalization when the column is known.
        List<string> values;
        // The column's collected values supply the sheet's spelling, trying an exact match first
        // and then a stem match.
        if (context.Values.TryGetValue(column.Column, out values))
        {
            string actual = values.FirstOrDefault(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase)) ??
                values.FirstOrDefault(v => Stem(v) == Stem(value));
            if (actual != null) value = actual;
        }
        else
        {
            int valueColumn; string actual;
            if (FindValue(context, value, out valueColumn, out actual) && valueColumn == column.Column) value = actual;
        }
        // An equality filter has no spaces around "=", e.g. "filter C=Berlin".
        return "filter " + Column(column) + "=" + value;
    }

    /// <summary>
    /// The first aggregate word decides and is mapped to a spreadsheet function name.
    /// </summary>
    private static string AggregateName(List<Token> tokens)
    {
        Token token = tokens.FirstOrDefault(t => t.Kind == "sum" || t.Kind == "average" || t.Kind == "count" || t.Kind == "max" || t.Kind == "min");
        if (token == null) return null;
        return token.Kind == "sum" ? "SUM" : token.Kind == "average" ? "AVERAGE" : token.Kind == "count" ? "COUNT" : token.Kind == "max" ? "MAX" : "MIN";
    }

    /// <summary>
    /// The first column token is the one aggregated and a second column token is the criterion
    /// column. Value tokens form the criterion. With no second column, FindValue looks for the
    /// criterion in another column and adopts that column and spelling. For example, "Summe Umsatz
    /// wo Stadt Berlin" gives SUMIFS over the Umsatz range with the Stadt range and "Berlin".
    /// </summary>
    private static string AggregateCommand(string aggregate, List<Token> tokens, CommandSheetContext context)
    {
        var columns = tokens.Where(t => t.Kind == "column").ToList();
        var values = tokens.Where(t => t.Kind == "value" || t.Kind == "quoted" || t.Kind == "number").ToList();

        Token aggregated = columns.FirstOrDefault(), criterionColumn = columns.Skip(1).FirstOrDefault();
        string criterion = null;
        if (values.Count > 0)
        {
            criterion = string.Join(" ", values.Select(v => v.Text));
            int foundColumn; string found;
            if (criterionColumn == null && FindValue(context, criterion, out foundColumn, out found) &&
                (aggregated == null || foundColumn != aggregated.Column))
            {
                criterionColumn = new Token { Column = foundColumn, Kind = "column" };
                criterion = found;
            }
            else if (criterionColumn != null && context.Values.ContainsKey(criterionColumn.Column))
            {
                List<string> choices = context.Values[criterionColumn.Column];
                criterion = choices.FirstOrDefault(v => string.Equals(v, criterion, StringComparison.OrdinalIgnoreCase)) ??
                    choices.FirstOrDefault(v => Stem(v) == Stem(criterion)) ?? criterion;
            }
        }
        Token operatorToken = tokens.FirstOrDefault(t => t.Kind == "op" || t.Kind == "gt" || t.Kind == "lt" || t.Kind == "ge" || t.Kind == "le");
        // The operator is placed inside the quoted criterion, so ">" and 100 become ">100". "=" is
        // dropped because a bare criterion already means equality.
        string op = operatorToken == null ? "" : operatorToken.Kind == "gt" ? ">" : operatorToken.Kind == "lt" ? "<" :
            operatorToken.Kind == "ge" ? ">=" : operatorToken.Kind == "le" ? "<=" : operatorToken.Text == "=" ? "" : operatorToken.Text;

        if (aggregated == null)
        {
            // Without an aggregated column only a count can be built. "wie viele Berlin" becomes
            // COUNTIF over the column where Berlin was found.
            if (aggregate != "COUNT" || criterionColumn == null) return null;
            return "=COUNTIF(" + context.DataRange(criterionColumn.Column) + "," + Quote(op + criterion) + ")";
        }
        string aggregatedRange = context.DataRange(aggregated.Column);
        // Without a criterion the plain function is used, and COUNT becomes COUNTA so that text
        // cells are counted too.
        if (criterionColumn == null || criterion == null) return "=" + (aggregate == "COUNT" ? "COUNTA" : aggregate) + "(" + aggregatedRange + ")";
        string function = aggregate == "SUM" ? "SUMIFS" : aggregate == "AVERAGE" ? "AVERAGEIFS" : aggregate == "MAX" ? "MAXIFS" : aggregate == "MIN" ? "MINIFS" : "COUNTIFS";
        string criteria = context.DataRange(criterionColumn.Column) + "," + Quote(op + criterion);
        return function == "COUNTIFS"
            ? "=COUNTIFS(" + criteria + ")"
            : "=" + function + "(" + aggregatedRange + "," + criteria + ")";
    }

    /// <summary>
    /// The fill command names the column by its trimmed heading text, not by its letter, so a
    /// column without a heading returns null. "fülle Status mit offen" becomes "blatt:
    /// Status=offen", and "mit" is kind "with" and drops out.
    /// </summary>
    private static string FillCommand(List<Token> tokens, CommandSheetContext context)
    {
        Token column = tokens.FirstOrDefault(t => t.Kind == "column");
        if (column == null) return null;
        string value = Rest(tokens, t => t.Kind == "value" || t.Kind == "quoted" || t.Kind == "number");
        if (value.Length == 0) return null;
        string heading;
        if (!context.Headings.TryGetValue(column.Column, out heading)) return null;
        heading = heading.Trim();
        // A value containing ';' is wrapped in quotes.
        if (value.Contains(";")) value = Quote(value);
        bool onlyEmpty = tokens.Any(t => t.Kind == "onlyempty" || t.Kind == "empty");
        return "blatt" + (onlyEmpty ? " leer" : "") + ": " + heading + "=" + value;
    }

    /// <summary>
    /// The first token of kind "with" splits search text from replacement; "durch", "mit", "zu",
    /// "to" and "auf" all count. Only value, quoted and number tokens are kept on each side. An
    /// empty search returns null, while an empty replacement is allowed and gives "". The area is a
    /// typed range, else the named column's data, else the used area.
    /// </summary>
    private static string ReplaceCommand(List<Token> tokens, CommandSheetContext context)
    {
        int separator = tokens.FindIndex(t => t.Kind == "with");
        if (separator < 0) return null;
        Func<Token, bool> isValue = t => t.Kind == "value" || t.Kind == "quoted" || t.Kind == "number";
        string search = Rest(tokens.Take(separator).ToList(), isValue);
        string replacement = Rest(tokens.Skip(separator + 1).ToList(), isValue);
        if (search.Length == 0) return null;
        Token column = tokens.FirstOrDefault(t => t.Kind == "column");
        Token range = tokens.FirstOrDefault(t => t.Kind == "address" && t.Text.Contains(":"));
        string area = range != null ? range.Text : (column != null ? context.DataRange(column.Column) : context.Used);
        return "ersetze " + Quote(search) + " durch " + Quote(replacement) + " in " + area;
    }

    /// <summary>
    /// The first column is the grouping key. Count, or no aggregate word, needs no second column;
    /// every other aggregate takes its second column and returns null without one. "gruppiere nach
    /// Stadt mit Summe Umsatz" sums Umsatz per Stadt.
    /// </summary>
    private static string GroupCommand(List<Token> tokens, CommandSheetContext context)
    {
        var columns = tokens.Where(t => t.Kind == "column").ToList();
        if (columns.Count == 0) return null;
        string aggregate = AggregateName(tokens);
        string name = aggregate == null || aggregate == "COUNT" ? "anzahl" : aggregate == "SUM" ? "summe" : aggregate == "AVERAGE" ? "mittelwert" : aggregate == "MAX" ? "maximum" : "minimum";
        string command = "gruppiere " + Area(tokens, context) + " nach " + Column(columns[0]) + " mit " + name;
        if (name != "anzahl")
        {
            if (columns.Count < 2) return null;
            command += " " + Column(columns[1]);
        }
        return command;
    }

    internal static bool LooksExact(string prompt)
    {
        return Exact.IsMatch(prompt.Trim());
    }

    /// <summary>
    /// Returns null when there is no sheet or no cell with text. Row and column come from each cell
    /// key as key / Book.Columns and key % Book.Columns. Headings are the display texts of the
    /// first row that has text. Each column keeps up to 200 distinct values, compared
    /// case-insensitively, of at most 60 characters, taken from the next 2000 rows at most. Columns
    /// without values are left out of the value map.
    /// </summary>
    internal static CommandSheetContext Context(Sheet sheet, Func<int, string> display)
    {
        if (sheet == null || sheet.Cells.Count == 0) return null;
        int firstRow = int.MaxValue, lastRow = 0, lastColumn = 0;
        foreach (var item in sheet.Cells)
        {
            // Cells with empty text are ignored, so they neither widen the area nor move the
            // heading row.
            if (item.Value.Text.Length == 0) continue;
            int row = item.Key / Book.Columns, column = item.Key % Book.Columns;
            firstRow = Math.Min(firstRow, row); lastRow = Math.Max(lastRow, row); lastColumn = Math.Max(lastColumn, column);
        }
        if (firstRow == int.MaxValue) return null;
        var headings = new Dictionary<int, string>();
        var values = new Dictionary<int, List<string>>();
        for (int column = 0; column <= lastColumn; column++)
        {
            Cell cell;
            if (sheet.Cells.TryGetValue(Book.Key(firstRow, column), out cell) && cell.Text.Length > 0)
            {
                // The display delegate supplies the shown text, which is stored rather than the
                // raw cell text.
                string text = display(Book.Key(firstRow, column)).Trim();
                if (text.Length > 0) headings[column] = text;
            }
            // The first spelling seen is kept, so "Berlin" and a later "berlin" yield one choice.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var choices = new List<string>();
            // Looking for a word in a file must not traverse every empty cell of
            // a wide sparse grid; the visible data area is the useful context.
            for (int row = firstRow + 1; row <= lastRow && row <= firstRow + 2000 && choices.Count < 200; row++)
                if (sheet.Cells.TryGetValue(Book.Key(row, column), out cell) && cell.Text.Length > 0)
                {
                    string value = display(Book.Key(row, column)).Trim();
                    if (value.Length > 0 && value.Length <= 60 && seen.Add(value)) choices.Add(value);
                }
            if (choices.Count > 0) values[column] = choices;
        }
        return new CommandSheetContext(firstRow, lastRow, lastColumn, headings, values);
    }

    /// <summary>
    /// Case-insensitive shapes of finished commands: formulas, cell assignments, filter, sort,
    /// replace, duplicate removal, statistics, grouping, fill, jump, undo, redo, export, new sheet
    /// and help. Examples are "filter A=5", "zu B3" and "blatt leer: Status=offen".
    /// </summary>
    private static readonly Regex Exact = new Regex(@"^(?:=|\$?[a-z]{1,3}\$?\d+\s*=|filter\s+aus$|filter\s+\S+\s*(?:=|>=|<=|<>|!=|>|<|\s(?:enthält|beginnt\s+mit|endet\s+mit|zwischen|in)\s|\s(?:leer|nicht\s+leer|aus)$)|sortiere?\s+\$?[a-z]{1,3}\$?\d|ersetze\??\s+[""„“]|entferne\s+duplikate\s+in\s|statistik\s+[a-z]{1,3}\d|gruppiere\s+\S+\s+nach\s|(?:alle|blatt)(?:\s+leer)?\s*\??\s*:|zu\s+[a-z]{1,3}\d+$|(?:rückgängig|wiederholen)$|exportiere\s|neu\s|blatt\s|help$|hilfe$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
}
