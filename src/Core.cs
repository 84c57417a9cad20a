/*
 * Spreadsheet cells are kept sparse in a dictionary keyed by row times 200 plus column, and empty
 * cells are dropped when written. Book converts between those keys and A1-style addresses, and
 * shifts the relative references in a formula by a row and column offset. History records each
 * edit as a pair of undo and redo closures and keeps at most 100 of them. Edit compares the
 * proposed cells with the sheet, stores copies of only the changed ones, and applies them through
 * Apply. A revision counter set against the revision last saved drives Dirty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace wellavel
{
    public sealed class Cell
    {
        public string Text = "";
        public string Format = "";
        public bool Bold;
        public bool Italic;
        public bool Underline;
        public bool Strike;
        public bool Wrap;
        public int LayoutStyle;
        public int Fill;

        /// <summary>
        /// Horizontal uses bits 0–1, Vertical bits 2–3 and Borders bits 4–7, and the Borders setter
        /// clears every bit above bit 3 before storing the value.
        /// </summary>
        internal int Horizontal { get { return LayoutStyle & 3; } set { LayoutStyle = (LayoutStyle & ~3) | value; } }
        internal int Vertical { get { return (LayoutStyle >> 2) & 3; } set { LayoutStyle = (LayoutStyle & ~12) | (value << 2); } }
        internal int Borders { get { return (LayoutStyle >> 4) & 15; } set { LayoutStyle = (LayoutStyle & 15) | (value << 4); } }
        internal void CopyFormatFrom(Cell source)
        {
            TextStyle = source.TextStyle;
            LayoutStyle = source.LayoutStyle;
            Wrap = source.Wrap;
            Fill = source.Fill;
            Format = source.Format;
        }
        internal int TextStyle
        {
            // The four text flags pack into bits 1, 2, 4 and 8, so Bold plus Underline reads as 5.
            get { return (Bold ? 1 : 0) | (Italic ? 2 : 0) | (Underline ? 4 : 0) | (Strike ? 8 : 0); }
            set { Bold = (value & 1) != 0; Italic = (value & 2) != 0; Underline = (value & 4) != 0; Strike = (value & 8) != 0; }
        }
        /// <summary>
        /// The fields are strings, ints and bools, so this shallow clone shares nothing that can
        /// change.
        /// </summary>
        public Cell Copy() { return (Cell)MemberwiseClone(); }

        public bool Empty
        {
            get
            {
                // Sheet.Write relies on this to remove cells that hold neither text nor
                // formatting.
                return Text.Length == 0 && TextStyle == 0 && LayoutStyle == 0 && !Wrap && Fill == 0 && Format.Length == 0;
            }
        }

        public bool Same(Cell other)
        {
            // History.Edit uses this to skip proposed cells whose content and formatting already
            // match.
            return other != null && Text == other.Text && TextStyle == other.TextStyle && LayoutStyle == other.LayoutStyle && Wrap == other.Wrap && Fill == other.Fill && Format == other.Format;
        }
    }

    public sealed class Sheet
    {
        public string Name { get; set; }
        public Dictionary<int, Cell> Cells { get; set; }
        public List<string> Merges { get; set; }
        public List<SheetObject> Objects { get; set; }
        public ImportRecipe Recipe { get; set; }
        public string DashboardId { get; set; }
        internal HashSet<int> FilteredRows = new HashSet<int>();

        public Sheet()
        {
            Name = "Sheet 1";
            Cells = new Dictionary<int, Cell>();
            Objects = new List<SheetObject>();
            Merges = new List<string>();
        }

        public Cell Read(int key)
        {
            Cell cell;
            // A missing key yields a new Cell that is not stored, so changes to it last only if it
            // is passed to Write.
            return Cells.TryGetValue(key, out cell) ? cell : new Cell();
        }

        public void Write(int key, Cell cell)
        {
            // Removing empty cells keeps the dictionary holding only cells with content or
            // formatting.
            if (cell.Empty) Cells.Remove(key);
            else Cells[key] = cell;
        }
    }

    public sealed class Book
    {
        public const int Rows = 100000;
        public const int Columns = 200;
        public List<Sheet> Sheets { get; set; }

        public Book() { Sheets = new List<Sheet> { new Sheet() }; }
        /// <summary>
        /// Row 2, column 3 gives 2 * 200 + 3 = 403, and Address(403) gives "D3".
        /// </summary>
        public static int Key(int row, int column) { return row * Columns + column; }
        public static string Column(int column)
        {
            var result = "";
            // Letters count in base 26 with no zero digit. Index 27 starts at value 28, so (28 −
            // 1) % 26 = 1 gives "B", then value (28 − 1) / 26 = 1 gives "A", for "AB".
            for (var value = column + 1; value > 0; value = (value - 1) / 26)
                result = (char)('A' + (value - 1) % 26) + result;
            return result;
        }
        public static string Address(int key) { return Column(key % Columns) + (key / Columns + 1); }
        public static bool TryAddress(string address, out int key)
        {
            key = -1;
            // Optional $ markers are allowed before the letters and before the row, which has at
            // most six digits and no leading zero.
            var match = Regex.Match(address ?? "", @"^\$?([A-Za-z]{1,3})\$?([1-9][0-9]{0,5})$");
            if (!match.Success) return false;
            var column = 0;
            var letters = match.Groups[1].Value.ToUpperInvariant();
            foreach (var letter in letters) column = column * 26 + letter - 'A' + 1;
            var row = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            // Three letters reach up to 18278 columns, so anything past column 200 ("GR") or past
            // row 100000 fails.
            if (column > Columns || row > Rows) return false;
            key = Key(row - 1, column - 1);
            return true;
        }
        /// <summary>
        /// The text group matches bracketed names, double-quoted strings with doubled quotes and
        /// single-quoted names, so references inside them stay unchanged. The lookarounds reject
        /// references that are part of a longer word or number, or that are followed by "!" or "("
        /// as sheet and function names are.
        /// </summary>
        static readonly Regex FormulaReferences = new Regex(
            @"(?<text>\[[^\[\]\r\n]+\]|""(?:[^""]|"""")*""|'(?:[^']|'')*')|" +
            @"(?<![A-Za-z0-9_.$])(?<col>\$?[A-Za-z]{1,3})(?<row>\$?[1-9][0-9]{0,5})" +
            @"(?![A-Za-z0-9_.$]|\s*[!(])",
            RegexOptions.Compiled);
        public static string MoveFormula(string formula, int rowDelta, int columnDelta)
        {
            // Only text starting with "=" is rewritten, and a zero offset returns the formula
            // unchanged.
            if (!formula.StartsWith("=") || (rowDelta == 0 && columnDelta == 0)) return formula;
            return FormulaReferences.Replace(formula, match =>
            {
                if (match.Groups["text"].Success) return match.Value;
                int key;
                if (!TryAddress(match.Value, out key)) return match.Value;
                var absoluteRow = match.Groups["row"].Value.StartsWith("$");
                var absoluteColumn = match.Groups["col"].Value.StartsWith("$");
                // Moving "=A1+$B$2" by one row and one column gives "=B2+$B$2", while moving A1 up
                // one row gives "#REF!".
                var row = key / Columns + (absoluteRow ? 0 : rowDelta);
                var column = key % Columns + (absoluteColumn ? 0 : columnDelta);
                return row < 0 || column < 0 || row >= Rows || column >= Columns
                    ? "#REF!"
                    : (absoluteColumn ? "$" : "") + Column(column) + (absoluteRow ? "$" : "") + (row + 1);
            });
        }
        public Sheet Find(string name)
        {
            // The name match ignores case, and null is returned when no sheet matches.
            return Sheets.FirstOrDefault(sheet => string.Equals(sheet.Name, name, StringComparison.OrdinalIgnoreCase));
        }
        public static bool ValidName(string name)
        {
            // A name must not be blank, must be at most 31 characters long, must not contain
            // []:*?/\ or control characters, and must not start or end with an apostrophe.
            return !string.IsNullOrWhiteSpace(name) && name.Length <= 31 && name.IndexOfAny(new[] { '[', ']', ':', '*', '?', '/', '\\' }) < 0 && !name.Any(char.IsControl) && name[0] != '\'' && name[name.Length - 1] != '\'';
        }
    }

    public sealed class FormulaError : Exception { public FormulaError(string code) : base(code) { } }

    public sealed class History
    {
        sealed class Change { public Action Undo, Redo; public int Before, After; }
        readonly List<Change> undo = new List<Change>();
        readonly Stack<Change> redo = new Stack<Change>();
        /// <summary>
        /// sequence only grows, so each applied change gets a new revision. current is the revision
        /// now shown, and saved starts at -1 for an import so Dirty is true until MarkSaved.
        /// </summary>
        int sequence;
        int current;
        int saved;
        public History(bool imported = false) { saved = imported ? -1 : 0; }
        public bool CanUndo { get { return undo.Count > 0; } }
        public bool CanRedo { get { return redo.Count > 0; } }
        public bool Dirty { get { return current != saved; } }
        internal int Revision { get { return current; } }
        public void MarkSaved() { saved = current; }
        public void Apply(Action revert, Action apply)
        {
            // The change runs before it is recorded, so an exception from apply leaves the history
            // untouched.
            apply();
            var change = new Change { Undo = revert, Redo = apply, Before = current, After = ++sequence };
            undo.Add(change);
            // Past 100 entries the oldest is dropped and can no longer be undone.
            if (undo.Count > 100) undo.RemoveAt(0);
            // A new change makes the redo chain invalid, so it is cleared.
            redo.Clear();
            current = change.After;
        }
        public void Undo()
        {
            if (!CanUndo) return;
            var change = undo[undo.Count - 1];
            change.Undo();
            undo.RemoveAt(undo.Count - 1);
            redo.Push(change);
            // Undoing back to the saved revision makes Dirty false again.
            current = change.Before;
        }
        public void Redo()
        {
            if (!CanRedo) return;
            var change = redo.Pop();
            change.Redo();
            undo.Add(change);
            current = change.After;
        }
        public bool Edit(Sheet sheet, IDictionary<int, Cell> proposed)
        {
            return Edit(sheet, proposed, null);
        }
        internal bool Edit(Sheet sheet, IDictionary<int, Cell> proposed, List<SheetObject> newObjects)
        {
            var before = new Dictionary<int, Cell>();
            var after = new Dictionary<int, Cell>();
            foreach (var item in proposed)
            {
                var old = sheet.Read(item.Key);
                // When nothing differs and no object list is given, Edit returns false without
                // adding a history entry.
                if (old.Same(item.Value)) continue;
                // Copies keep the recorded states apart from cells the caller may change later.
                before[item.Key] = old.Copy();
                after[item.Key] = item.Value.Copy();
            }
            if (after.Count == 0 && newObjects == null) return false;
            // The object list is swapped as a whole, and the current one is captured here for
            // undo.
            var oldObjects = sheet.Objects;
            Apply(() =>
            {
                Write(sheet, before);
                if (newObjects != null) sheet.Objects = oldObjects;
            }, () =>
            {
                Write(sheet, after);
                if (newObjects != null) sheet.Objects = newObjects;
            });
            return true;
        }
        static void Write(Sheet sheet, Dictionary<int, Cell> cells)
        {
            // Going through Sheet.Write means restored empty cells are removed rather than stored.
            foreach (var item in cells) sheet.Write(item.Key, item.Value);
        }
    }
}
