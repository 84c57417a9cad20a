/*
 * Rewrites a spreadsheet formula so that alias function names, semicolon argument separators and
 * comma decimal marks take the canonical forms, in one regex replace pass. Quoted strings, quoted
 * sheet names and bracketed parts are matched first and returned as they are, so nothing inside
 * them is rewritten. An alias word becomes its canonical name only when an opening parenthesis
 * follows, or when it maps to TRUE or FALSE and no ! or [ follows. MatchesAlias lets a search
 * query find a canonical function through any of its alias keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace wellavel
{
    // Pure, previewable transformation. No state, no UI.
    internal static class ConsoleFormula
    {
        /// <summary>
        /// Keys compare case-insensitively, so "summe" and "SUMME" both give SUM; values are
        /// compared exactly by Normalize and MatchesAlias, so they stay uppercase.
        /// </summary>
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // German-only names.
            {"TEILERGEBNIS", "SUBTOTAL"}, {"TEXTTEILEN", "TEXTSPLIT"}, {"TEXTVOR", "TEXTBEFORE"}, {"TEXTNACH", "TEXTAFTER"},
            {"KORREL", "CORREL"}, {"MINWENNS", "MINIFS"}, {"XINTZINSFUSS", "XIRR"}, {"MAXWENNS", "MAXIFS"},
            {"SUMME", "SUM"}, {"MITTELWERT", "AVERAGE"}, {"ANZAHL", "COUNT"}, {"ANZAHL2", "COUNTA"},
            {"ANZAHLLEEREZELLEN", "COUNTBLANK"}, {"WENN", "IF"}, {"WENNFEHLER", "IFERROR"}, {"WENNNV", "IFNA"},
            {"WENNS", "IFS"}, {"SUMMEWENN", "SUMIF"}, {"SUMMEWENNS", "SUMIFS"}, {"ZÄHLENWENN", "COUNTIF"},
            {"ZÄHLENWENNS", "COUNTIFS"}, {"MITTELWERTWENN", "AVERAGEIF"}, {"MITTELWERTWENNS", "AVERAGEIFS"},
            {"UND", "AND"}, {"ODER", "OR"}, {"NICHT", "NOT"}, {"WAHR", "TRUE"}, {"FALSCH", "FALSE"},
            {"XVERWEIS", "XLOOKUP"}, {"SVERWEIS", "VLOOKUP"}, {"WVERWEIS", "HLOOKUP"}, {"VERGLEICH", "MATCH"},
            {"XVERGLEICH", "XMATCH"}, {"GLÄTTEN", "TRIM"}, {"LINKS", "LEFT"}, {"RECHTS", "RIGHT"}, {"TEIL", "MID"},
            {"TEXTKETTE", "CONCAT"}, {"TEXTVERKETTEN", "TEXTJOIN"}, {"VERKETTEN", "CONCATENATE"}, {"LÄNGE", "LEN"},
            {"KLEIN", "LOWER"}, {"GROSS", "UPPER"}, {"WERT", "VALUE"}, {"WECHSELN", "SUBSTITUTE"}, {"HEUTE", "TODAY"},
            {"DATUM", "DATE"}, {"DATWERT", "DATEVALUE"}, {"NETTOARBEITSTAGE", "NETWORKDAYS"}, {"JAHR", "YEAR"},
            {"MONAT", "MONTH"}, {"TAG", "DAY"}, {"ARBEITSTAG", "WORKDAY"}, {"SORTIEREN", "SORT"}, {"SORTIERENNACH", "SORTBY"},
            {"EINDEUTIG", "UNIQUE"}, {"SEQUENZ", "SEQUENCE"}, {"MTRANS", "TRANSPOSE"}, {"RUNDEN", "ROUND"},
            {"ABRUNDEN", "ROUNDDOWN"}, {"AUFRUNDEN", "ROUNDUP"}, {"WURZEL", "SQRT"}, {"POTENZ", "POWER"},
            {"REST", "MOD"}, {"GANZZAHL", "INT"}
        };
        /// <summary>
        /// Order of the alternatives matters: a quoted token consumes any semicolon, comma or word
        /// inside it. The decimal group matches only a comma with a digit on each side, as in
        /// "2,5". A word starts with a letter or underscore, so "A1" is one word, and it stays
        /// unchanged because it is no alias key.
        /// </summary>
        private static readonly Regex Tokens = new Regex(
            "(?<quoted>\"(?:[^\"]|\"\")*\"|'(?:[^']|'')*'|\\[[^\\[\\]\\r\\n]*\\])" +
            "|(?<semi>;)" +
            "|(?<decimal>(?<=\\d),(?=\\d))" +
            "|(?<word>[\\p{L}_][\\p{L}\\d_.]*)",
            RegexOptions.Compiled);
        /// <summary>
        /// \G anchors the match at the start index given to IsMatch, so only text right after the
        /// word counts, with optional whitespace before the parenthesis.
        /// </summary>
        private static readonly Regex FunctionSuffix = new Regex(@"\G\s*\(");
        /// <summary>
        /// A following ! or [ marks the word as a sheet or table name, so "WAHR!A1" keeps WAHR.
        /// </summary>
        private static readonly Regex ReferenceSuffix = new Regex(@"\G\s*[!\[]");

        /// <summary>
        /// Example: ("SUM", "summ") is true through the key SUMME. An empty query matches any
        /// function that has at least one alias.
        /// </summary>
        internal static bool MatchesAlias(string function, string query)
        {
            return Aliases.Any(entry => entry.Value == function &&
                entry.Key.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0);
        }

        internal static string Normalize(string formula)
        {
            // Commas between digits become decimal points only when a semicolon occurs outside
            // quotes. "=RUNDEN(2,5;0)" becomes "=ROUND(2.5,0)", while "=ROUND(2,5)" keeps its
            // comma as a separator.
            bool semicolons = Tokens.Matches(formula).Cast<Match>().Any(token => token.Groups["semi"].Success);
            return Tokens.Replace(formula, token =>
            {
                if (token.Groups["semi"].Success) return ",";
                if (semicolons && token.Groups["decimal"].Success) return ".";
                if (!token.Groups["word"].Success)
                {
                    // Quoted tokens, and decimal commas in formulas without semicolons, pass
                    // through verbatim.
                    return token.Value;
                }
                string canonical;
                // Index just past the word, where both suffix patterns are anchored.
                int next = token.Index + token.Length;
                // Example: "WENN (" becomes "IF (", and a bare "WAHR" becomes TRUE, but a bare
                // "SUMME" stays as written because no parenthesis follows.
                if (!Aliases.TryGetValue(token.Value, out canonical) || (
                    !FunctionSuffix.IsMatch(formula, next) &&
                    ((canonical != "TRUE" && canonical != "FALSE") || ReferenceSuffix.IsMatch(formula, next))))
                {
                    return token.Value;
                }
                return canonical;
            });
        }
    }
}
