/*
 * Runs typed analyst commands against the current sheet, and builds and reads the sheets behind
 * business dashboards. RunAnalystCommand matches a prompt against three patterns and dispatches to
 * a formula audit, an append of a range below a structured table, or a SUBTOTAL formula written
 * beside a table; it returns null when none match. AppendTableRange collects every new cell in a
 * key-to-cell dictionary and applies it in one ApplyCells call, so a thrown guard leaves the sheet
 * unchanged. CreateBusinessSource lays out a template sheet with headings in row 0, and
 * ReadBusinessRows reads such a sheet back into validated month-and-group rows that helpers like
 * CashRunway aggregate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace wellavel {

internal sealed partial class Workspace : Form {
    /// <summary>
    /// Extends the area's columns down to row end by adding entries to the caller's changes
    /// dictionary; it writes nothing itself. The area's Bottom row is the model for format and
    /// formula.
    /// </summary>
    private void GrowTableCells(Dictionary<int, Cell> changes, CellArea area, int end) {
        for (int col = area.Left; col <= area.Right; col++) {
            Cell model = sheet.Read(Book.Key(area.Bottom, col));
            // A column's formula counts as stable only if every row from Top+1 down to Bottom
            // holds a formula that, moved down to Bottom, equals the model. With Top=1 and
            // Bottom=4, rows 2 and 3 are each moved by 3−row+1 rows and compared.
            bool stableFormula = model.Text.StartsWith("=") && (area.Bottom == area.Top + 1 || Enumerable.Range(area.Top + 1, area.Bottom - area.Top - 1).All(row =>
                sheet.Read(Book.Key(row, col)).Text.StartsWith("=") && Book.MoveFormula(sheet.Read(Book.Key(row, col)).Text, area.Bottom - row, 0) == model.Text));
            for (int row = area.Bottom + 1; row <= end; row++) {
                int key = Book.Key(row, col);
                Cell current = sheet.Read(key);
                Cell target;
                // A change already staged by the caller takes precedence. Otherwise an occupied
                // cell is left alone and only empty cells are filled.
                if (!changes.TryGetValue(key, out target)) {
                    if (!current.Empty) continue;
                    target = current.Copy();
                }
                // Format is copied only into cells that were empty and still carry no style, wrap,
                // fill or number format.
                if (current.Empty && target.TextStyle == 0 && !target.Wrap && target.Fill == 0 && target.Format.Length == 0) target.CopyFormatFrom(model);
                // For Bottom=4 and end=6, rows 5 and 6 receive the model formula moved by 1 and 2
                // rows.
                if (stableFormula && target.Text.Length == 0) target.Text = Book.MoveFormula(model.Text, row - area.Bottom, 0);
                if (!target.Same(current)) changes[key] = target;
            }
        }
        // The limit covers the whole dictionary, including entries the caller staged before this
        // call.
        if (changes.Count > OperationLimit) throw new InvalidOperationException("Zu viele neue Tabellenzellen in einem Schritt.");
    }
    private string FormulaAudit(int key) {
        string formula = sheet.Read(key).Text;
        if (!formula.StartsWith("=")) return Book.Address(key) + " enthält keine Formel.";
        // A separate Calculator is built and prepared, so the observer hooks are set on this
        // instance only.
        Calculator engine = new Calculator(book); engine.Prepare(); var visited = new HashSet<Tuple<Sheet, int>>(); var inputs = new List<Tuple<Sheet, int>>();
        engine.ObserveFormulaInput = (page, input) => {
            // Collection stops at 51 inputs; the 51st acts only as a marker for the "more inputs"
            // line. The audited cell itself is never listed.
            if (inputs.Count >= 51 || (page == sheet && input == key)) return;
            var record = Tuple.Create(page, input);
            if (visited.Add(record)) inputs.Add(record);
        };
        var steps = new List<string>(); engine.ObserveFormulaStep = (operation, value) => { if (steps.Count < 20) steps.Add(operation + " → " + FormatCommandValue(value)); };
        // The hooks are cleared right after evaluation, so Display calls below add no further
        // inputs or steps.
        object result = engine.Evaluate(sheet, formula); engine.ObserveFormulaStep = null; engine.ObserveFormulaInput = null;
        var lines = inputs.Take(50).Select(entry => entry.Item1.Name + "!" + Book.Address(entry.Item2) + " = " + engine.Display(entry.Item1, entry.Item2)).ToList();
        // A table counts here only if the cell lies below the table's first row, so cells in the
        // heading row get no pattern check.
        SheetObject owningTable = sheet.Objects.FirstOrDefault(item => item.Kind == SheetObjectKind.Table && item.Contains(key) && item.Start / Book.Columns < key / Book.Columns);
        if (owningTable != null) {
            int row = key / Book.Columns, col = key % Book.Columns;
            // Every other formula in the same table column is moved to this row and grouped by
            // text. The largest group wins, and on a tie the one whose first row comes earliest.
            var dominantGroup = Enumerable.Range(owningTable.Start / Book.Columns + 1, owningTable.End / Book.Columns - owningTable.Start / Book.Columns).Where(r => r != row)
                .Select(r => new { Row = r, Formula = sheet.Read(Book.Key(r, col)).Text }).Where(peer => peer.Formula.StartsWith("="))
                .Select(peer => Book.MoveFormula(peer.Formula, row - peer.Row, 0)).GroupBy(text => text).OrderByDescending(group => group.Count()).FirstOrDefault();
            // The warning needs at least two matching peers, so a single differing neighbour never
            // triggers it.
            if (dominantGroup != null && dominantGroup.Count() >= 2 && dominantGroup.Key != formula) lines.Insert(0, "Die Formel weicht vom häufigsten Muster dieser Tabellenspalte ab.");
        }
        if (inputs.Count > 50) lines.Add("Weitere Eingabezellen vorhanden.");
        if (steps.Count != 0) { lines.Add("Berechnungsschritte"); lines.AddRange(steps); }
        return Book.Address(key) + " · " + formula + Environment.NewLine + "Ergebnis: " + FormatCommandValue(result) + (lines.Count == 0 ? "" : Environment.NewLine + string.Join(Environment.NewLine, lines));
    }
    /// <summary>
    /// Copies source values below the table's last row, starting at its left column; a narrower
    /// source fills only the leftmost table columns.
    /// </summary>
    private string AppendTableRange(CellArea source, SheetObject table) {
        CellArea area = ObjectArea(table);
        int rows = source.Bottom - source.Top + 1, columns = source.Right - source.Left + 1;
        // Rejects a source wider than the table, or one whose new rows would reach OperationLimit.
        if (columns > area.Right - area.Left + 1 || area.Bottom + rows >= OperationLimit || source.Count > OperationLimit) throw new InvalidOperationException("Der Quellbereich passt nicht an das Tabellenende.");
        var changes = new Dictionary<int, Cell>();
        for (int row = 0; row < rows; row++) {
            if (hiddenRows.Contains(source.Top + row) || hiddenRows.Contains(area.Bottom + 1 + row)) throw new InvalidOperationException("Hebe den Filter für die betroffenen Zeilen zuerst auf.");
            var staged = new Cell[columns];
            for (int column = 0; column < columns; column++) {
                int target = Book.Key(area.Bottom + 1 + row, area.Left + column); if (sheet.Read(target).Text.Length != 0) throw new InvalidOperationException("Unter der Tabelle stehen bereits Daten in " + Book.Address(target) + ".");
                var sourceCell = sheet.Read(Book.Key(source.Top + row, source.Left + column));
                // The target gets the source's calculated value as snapshot text, so formulas
                // arrive as values and not as references.
                staged[column] = sheet.Read(target).Copy(); staged[column].Text = SnapshotText(calculator.Value(sheet, Book.Key(source.Top + row, source.Left + column)));
                // Format is copied only from source cells that have text; empty source cells keep
                // the target's own format.
                if (sourceCell.Text.Length != 0) staged[column].CopyFormatFrom(sourceCell); changes.Add(target, staged[column]);
            }
            // Throwing here after entries were staged is harmless because nothing is applied until
            // ApplyCells.
            if (staged.All(cell => cell.Text.Length == 0)) throw new InvalidOperationException("Der Quellbereich enthält eine leere Zeile.");
        }
        ApplyCells(changes); return rows + " Zeilen an „" + table.Name + "“ angehängt.";
    }
    private string RunAnalystCommand(string prompt) {
        // Cell references allow optional $ markers, one to three letters and one to six digits.
        Match formulaCheck = Regex.Match(prompt, @"^(?:prüfe\s+formel|trace)\s+(?<cell>\$?[A-Za-z]{1,3}\$?[0-9]{1,6})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (formulaCheck.Success) { FinishEdit(); return FormulaAudit(CommandCell(formulaCheck.Groups["cell"].Value)); }
        Match appendRange = Regex.Match(prompt, @"^(?:hänge|haenge)\s+(?<source>\$?[A-Za-z]{1,3}\$?[0-9]{1,6}(?::\$?[A-Za-z]{1,3}\$?[0-9]{1,6})?)\s+an\s+(?<name>\S+)\s+an$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (appendRange.Success) {
            FinishEdit();
            string name = appendRange.Groups["name"].Value; var table = sheet.Objects.FirstOrDefault(item => item.Kind == SheetObjectKind.Table && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            if (table == null) throw new InvalidOperationException("Strukturierte Tabelle „" + name + "“ wurde auf diesem Blatt nicht gefunden.");
            return AppendTableRange(ReadConsoleArea(appendRange.Groups["source"].Value), table);
        }
        Match subtotal = Regex.Match(prompt, @"^tabellensumme\s+(?<column>[A-Za-z_][A-Za-z0-9_.]*\[[^\[\]]+\])\s+nach\s+(?<cell>\$?[A-Za-z]{1,3}\$?[0-9]{1,6})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // null tells the caller that no analyst command matched.
        if (!subtotal.Success) return null; int targetKey = CommandCell(subtotal.Groups["cell"].Value);
        // The target must not lie inside a table nor in the row directly below one within its
        // column span.
        if (sheet.Objects.Any(item => item.Kind == SheetObjectKind.Table && (item.Contains(targetKey) || (targetKey / Book.Columns == item.End / Book.Columns + 1 && targetKey % Book.Columns >= item.Start % Book.Columns && targetKey % Book.Columns <= item.End % Book.Columns)))) throw new InvalidOperationException("Wähle für die Teilsumme eine Zelle neben der Tabelle.");
        // Function code 9 makes SUBTOTAL sum the named table column. The error flag is not used
        // here.
        bool error; return WriteCommandCell(targetKey, "=SUBTOTAL(9," + subtotal.Groups["column"].Value + ")", out error);
    }
    private static double Sum(BusinessRow[] rows, int column) { return rows.Sum(row => row.Values[column]); }
    /// <summary>
    /// Yields NaN instead of a quotient when the denominator is zero or negative.
    /// </summary>
    private static double Ratio(double numerator, double denominator) { return denominator > 0 ? numerator / denominator : double.NaN; }
    private static bool Whole(double value) { return value == Math.Truncate(value); }
    /// <summary>
    /// Keeps only the rows of the newest month; several groups of that month can remain.
    /// </summary>
    private static BusinessRow[] Latest(BusinessRow[] rows) {
        if (rows.Length == 0) return rows;
        var month = rows.Max(row => row.Month); return rows.Where(row => row.Month == month).ToArray();
    }
    /// <summary>
    /// Burn is column 1 minus column 0 over the latest month. With sums 100, 150 and 500 for
    /// columns 0, 1 and 2, burn is 50 and the result is 10; zero or negative burn gives NaN.
    /// </summary>
    private static double CashRunway(BusinessRow[] rows) { BusinessRow[] current = Latest(rows); double burn = Sum(current, 1) - Sum(current, 0); return Ratio(Sum(current, 2), burn); }

    private void CreateBusinessSource(BusinessTemplate template, bool sample) {
        // When the template name is taken, names get a suffix starting at 2: "Name 2", then "Name
        // 3".
        string name = template.SheetName; for (int n = 1; book.Find(name) != null; n++) name = template.SheetName + " " + (n + 1);
        Sheet page = MakeSheet(name); page.DashboardId = template.Id;
        for (int column = 0; column < template.Headings.Length; column++) page.Write(column, new Cell { Text = template.Headings[column], Bold = true, Wrap = true, Fill = 0xddf4ec });
        if (sample) for (int i = 0; i < 12; i++) {
            // Two rows share each month. Scale runs 5, 6, 6, 7, 7… for i = 0, 1, 2, 3, 4, so the
            // first row equals the template sample. Dates are stored as ISO text and shown as
            // dd.MM.yyyy.
            int row = i + 1, scale = i / 2 + i % 2 + 5; page.Write(Book.Key(row, 0), new Cell { Text = new DateTime(2026, i / 2 + 1, 1).ToString("yyyy-MM-dd", Calculator.Culture), Format = "dd.MM.yyyy" });
            page.Write(Book.Key(row, 1), new Cell { Text = "Beispiel " + (i % 2 + 1) });
            for (int field = 0; field < template.Sample.Length; field++) {
                // For the template with this Id, field 1 grows by one per row instead of being
                // scaled.
                double value = template.Id == "sales-performance" && field == 1 ? template.Sample[field] + i : Math.Round(template.Sample[field] * scale / 5.0);
                page.Write(Book.Key(row, field + 2), new Cell { Text = value.ToString(Calculator.Culture) });
            }
        }
        InsertSheet(page); status.Text = "Daten ab Zeile 2 einfügen. Pro → Dashboard anzeigen.";
    }
    /// <summary>
    /// The column of the first row whose displayed text equals the heading, trimmed and ignoring
    /// case. A missing heading throws.
    /// </summary>
    private int FindHeadingColumn(Sheet page, string heading) {
        // With duplicate headings the leftmost column wins.
        for (int column = 0; column < Book.Columns; column++) if (string.Equals(calculator.Display(page, column).Trim(), heading, StringComparison.OrdinalIgnoreCase)) return column;
        throw new InvalidOperationException("Überschrift fehlt: " + heading);
    }
    private BusinessRow[] ReadBusinessRows(Sheet page, BusinessTemplate template, out int rejected) {
        // Heading order sets the meaning: columns[0] is the date, columns[1] the group, and
        // columns[field + 2] the numeric fields.
        rejected = 0; int[] columns = template.Headings.Select(heading => FindHeadingColumn(page, heading)).ToArray(); var headingColumns = new HashSet<int>(columns);
        var result = new List<BusinessRow>(); var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Rows are found from stored cells in any heading column below row 0, visited once each in
        // ascending order.
        foreach (int row in page.Cells.Where(entry => headingColumns.Contains(entry.Key % Book.Columns)).Select(entry => entry.Key / Book.Columns).Where(row => row > 0).Distinct().OrderBy(row => row)) {
            DateTime date; string group = calculator.Display(page, Book.Key(row, columns[1])).Trim();
            if (!DashboardDate(calculator.Value(page, Book.Key(row, columns[0])), out date) || group.Length == 0 || calculator.Value(page, Book.Key(row, columns[1])) is FormulaError) { rejected++; continue; }
            double[] values = new double[template.Fields.Length]; bool numeric = true;
            for (int field = 0; field < values.Length; field++) {
                object number = calculator.Value(page, Book.Key(row, columns[field + 2]));
                // A value that is not a double, or is negative, NaN or infinite, rejects the whole
                // row.
                if (!(number is double) || (double)number < 0 || double.IsNaN((double)number) || double.IsInfinity((double)number)) { numeric = false; break; }
                values[field] = (double)number;
            }
            DateTime month = new DateTime(date.Year, date.Month, 1);
            // With Snapshots set, only the first row per month and group is kept; group names
            // match case-insensitively.
            if (!numeric || !template.Valid(values) || template.Snapshots && !keys.Add(month.ToString("yyyyMM", Calculator.Culture) + ":" + group)) { rejected++; continue; }
            result.Add(new BusinessRow { Month = month, Group = group, Values = values });
        }
        return result.ToArray();
    }
}
}
