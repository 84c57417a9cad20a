/*
 * Shows a saved pivot view in a dialog where the user picks the row field, an optional column
 * field, up to two values and their calculations. Double-clicking a result opens the sheet rows
 * behind it, and the current choices can be stored back onto the sheet object. The dashboard
 * gallery creates a data sheet tagged with a template id, with headings and optional sample rows.
 * Later that id picks which template reads, checks and shows the current sheet. A text command
 * opens the same dashboard and turns most failures into one fixed message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
namespace wellavel
{
    internal sealed partial class Workspace : Form
    {
/// <summary>
/// Builds the controls from the stored settings, then recomputes the grid in place through render
/// whenever any choice changes; the dialog is modal and disposed on close.
/// </summary>
private void ShowSavedPivot(SheetObject item, CellArea area, IWin32Window owner) {
            // PivotFields gets the area's column count, so the stored indexes are read relative to
            // this area.
            int[] settings = item.PivotFields(area.Right - area.Left + 1);
            using (Form dialog = new Form { Text = string.Format(UiLanguage.Text("Pivot-Auswertung · {0}"), item.Name), Width = 900, Height = 535, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, Font = cellFont })
            {
                FlowLayoutPanel controls = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 100, Padding = new Padding(6), AutoScroll = true };
                // cross and second are built with the true flag, and the code below reads their
                // index 0 as no column; group and value have no such entry, which is why their
                // indexes are shifted by one differently.
                ComboBox group = SortColumnBox(area, 0, false), cross = SortColumnBox(area, 0, true), value = SortColumnBox(area, 0, false), second = SortColumnBox(area, 0, true);
                // group and value are stored one-based and cross and second as raw indexes,
                // matching the order written by the save handler.
                group.SelectedIndex = settings[0] - 1; value.SelectedIndex = settings[1] - 1; cross.SelectedIndex = settings[2]; second.SelectedIndex = settings[3];
                ComboBox aggregate = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 125, AccessibleName = "Berechnung" }, aggregate2 = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 125, AccessibleName = "Zweite Berechnung" };
                aggregate.Items.AddRange(SummaryTypes); aggregate2.Items.AddRange(SummaryTypes); aggregate.SelectedIndex = item.Option; aggregate2.SelectedIndex = settings[4];
                CheckBox month = new CheckBox { Text = "Datum nach Monat", AutoSize = true, Checked = settings[5] == 1 };
                Button save = new Button { Text = "Ansicht speichern", AutoSize = true }; FoxTheme.StyleButton(save, false);
                controls.Controls.Add(PivotControl("Zeilen", group)); controls.Controls.Add(PivotControl("Spalten", cross)); controls.Controls.Add(PivotControl("Wert 1", value));
                controls.Controls.Add(PivotControl("Berechnung", aggregate)); controls.Controls.Add(PivotControl("Wert 2", second)); controls.Controls.Add(PivotControl("Berechnung 2", aggregate2)); controls.Controls.Add(month); controls.Controls.Add(save);
                DataGridView results = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AccessibleName = "Pivot-Ergebnisse", AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
                Label tip = new Label { Dock = DockStyle.Bottom, Height = 26, Text = "Doppelklick auf einen Wert zeigt die zugrunde liegenden Zeilen." };
                dialog.Controls.Add(results); dialog.Controls.Add(tip); dialog.Controls.Add(controls);
                Action render = () => {
                    // With no second value there is one metric column; otherwise the second box's
                    // index is reduced by one to skip its no-column entry. For example, value
                    // index 2 and second index 3 on an area starting at column 5 give metrics 7
                    // and 7, both the same column.
                    int[] metrics = second.SelectedIndex == 0 ? new[] { area.Left + value.SelectedIndex } : new[] { area.Left + value.SelectedIndex, area.Left + second.SelectedIndex - 1 };
                    // Passing -1 as the cross column asks for a report without column groups; the
                    // month flag is handed on unchanged.
                    PivotReport report = BuildPivotReport(area, area.Left + group.SelectedIndex, cross.SelectedIndex == 0 ? -1 : area.Left + cross.SelectedIndex - 1, metrics, month.Checked);
                    results.Rows.Clear(); results.Columns.Clear(); results.Columns.Add("label", group.Text);
                    // The empty key stands for the total column; without a cross field it is the
                    // only column, otherwise it follows every report column.
                    string[] columns = (cross.SelectedIndex == 0 ? new[] { "" } : report.Columns.Concat(new[] { "" })).ToArray();
                    string[] aggregateNames = { aggregate.Text, aggregate2.Text }; int[] aggregateIndexes = { aggregate.SelectedIndex, aggregate2.SelectedIndex };
                    // One grid column per pair of report column and metric, in that order, so
                    // headers and the cell offsets below line up.
                    foreach (string column in columns) for (int metric = 0; metric < metrics.Length; metric++)
                        results.Columns.Add("value" + results.Columns.Count.ToString(), (column == "" ? (cross.SelectedIndex == 0 ? "" : "Gesamt · ") : report.Headers[column] + " · ") + aggregateNames[metric] + " (" + Book.Column(metrics[metric]) + ")");
                    // The total row is added after all group rows.
                    foreach (PivotGroup row in report.Groups.Concat(new[] { report.Total })) {
                        DataGridViewCellCollection cells = results.Rows[results.Rows.Add(row.Label)].Cells;
                        for (int i = 0; i < columns.Length; i++) {
                            PivotValue[] metricsForCell = null;
                            // Cell offset is 1 plus column times metric count plus metric; with
                            // two metrics, report column 1 and metric 1 land in grid cell 4. The
                            // row list is stored in Tag for the double-click drill-down, and cells
                            // with no entry stay empty and untagged.
                            if (row.Cells.TryGetValue(columns[i], out metricsForCell) && metricsForCell != null) for (int metric = 0; metric < metrics.Length; metric++) { cells[1 + i * metrics.Length + metric].Value = metricsForCell[metric].Display(aggregateIndexes[metric]); cells[1 + i * metrics.Length + metric].Tag = metricsForCell[metric].Rows; }
                        }
                    }
                };
                // Handlers are attached only after the initial selections above. This way the
                // dialog renders once, at the final render() call, and not once per assignment.
                foreach (ComboBox box in new[] { group, cross, value, second, aggregate, aggregate2 }) box.SelectedIndexChanged += (sender, e) => Guard(render);
                month.CheckedChanged += (sender, e) => Guard(render);
                results.CellDoubleClick += (sender, e) => Guard(() => {
                    // Header clicks and the label column carry no rows and are ignored.
                    if (e.RowIndex < 0 || e.ColumnIndex <= 0) return;
                    // Cells without a value have no Tag, so the cast yields null and nothing
                    // opens.
                    List<int> rows = results[e.ColumnIndex, e.RowIndex].Tag as List<int>;
                    if (rows != null) ShowPivotRows(area, rows, dialog);
                });
                save.Click += (sender, e) => Guard(() => {
                    // A copy is changed and swapped in, so the stored object is replaced as a
                    // whole, not edited in place.
                    SheetObject updated = item.Copy();
                    updated.Option = aggregate.SelectedIndex;
                    // The order here is the order PivotFields hands back: group+1, value+1,
                    // cross, second, aggregate2, month flag. The first aggregate is kept in Option
                    // instead.
                    updated.Settings = string.Join(",", new[] { group.SelectedIndex + 1, value.SelectedIndex + 1, cross.SelectedIndex, second.SelectedIndex, aggregate2.SelectedIndex, month.Checked ? 1 : 0 });
                    ReplaceSheetObject(item, updated);
                    // The captured item now points at the stored copy, so a second save replaces
                    // that copy and not the object it replaced.
                    item = updated;
                });
                // One explicit render fills the grid before the dialog opens.
                render(); UiLanguage.Show(dialog, owner);
            }
        }
        /// <summary>
        /// Places the label above the box inside a fixed panel, and sets the box's accessible name
        /// to the label, overriding any name set earlier.
        /// </summary>
        private static Control PivotControl(string label, ComboBox box) {
            Panel panel = new Panel { Width = 130, Height = 50 }; box.Left = 0; box.Top = 20; box.Width = 126; box.AccessibleName = label;
            panel.Controls.Add(new Label { Text = label, AutoSize = true }); panel.Controls.Add(box); return panel;
        }
        /// <summary>
        /// Lists the given sheet rows of the area in a modal dialog, using virtual mode so cell
        /// text is computed only when a cell is displayed.
        /// </summary>
        private void ShowPivotRows(CellArea area, List<int> rows, IWin32Window owner) {
            using (Form dialog = new Form { Text = string.Format(UiLanguage.Text("{0} Quelldatensätze"), rows.Count), Width = 760, Height = 440, StartPosition = FormStartPosition.CenterParent, Font = cellFont, ShowInTaskbar = false })
            {
                DataGridView grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, VirtualMode = true, AllowUserToAddRows = false, RowHeadersVisible = false, AccessibleName = "Quelldatensätze" };
                grid.Columns.Add("row", "Zeile");
                // Column headers are the displayed values of the area's top row.
                for (int column = area.Left; column <= area.Right; column++) grid.Columns.Add(Book.Column(column), calculator.Display(sheet, Book.Key(area.Top, column)));
                grid.RowCount = rows.Count;
                // Column 0 shows the zero-based sheet row plus one; grid column c maps to sheet
                // column area.Left + c - 1.
                grid.CellValueNeeded += (sender, e) => { e.Value = e.ColumnIndex == 0 ? (object)(rows[e.RowIndex] + 1) : calculator.Display(sheet, Book.Key(rows[e.RowIndex], area.Left + e.ColumnIndex - 1)); };
                dialog.Controls.Add(grid); UiLanguage.Show(dialog, owner);
            }
        }
        /// <summary>
        /// After OK, the selected template's data sheet is created, and the dashboard is opened at
        /// once only when sample data was requested, since otherwise the sheet holds only headings.
        /// </summary>
        private void ShowDashboardGallery() {
            RequirePro(); FinishEdit();
            using (Form dialog = new Form { Text = "wellavel Pro · Dashboard-Galerie", ClientSize = new Size(800, 482), MinimumSize = new Size(650, 435), StartPosition = FormStartPosition.CenterParent, Font = cellFont, ShowInTaskbar = false, BackColor = Paper })
            {
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(20) };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 245)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
                ListBox list = new ListBox { Name = "DashboardTemplateList", Dock = DockStyle.Fill, IntegralHeight = false, AccessibleName = "Dashboard-Vorlagen", BorderStyle = BorderStyle.FixedSingle };
                // Dashboard templates come first and business templates after. The index split in
                // the selection handler and after the dialog closes depends on this order.
                list.Items.AddRange(DashboardTemplates.Select(item => item.Title).Concat(BusinessTemplates.Select(item => item.Title)).ToArray());
                Label detail = new Label { Dock = DockStyle.Fill, Padding = new Padding(18, 12, 12, 12), BackColor = FoxTheme.Surface, ForeColor = Ink };
                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
                Button create = new Button { Name = "CreateDashboardTemplate", Text = "Vorlage erstellen", AutoSize = true, DialogResult = DialogResult.OK };
                FoxTheme.StyleButton(create, true);
                CheckBox sample = new CheckBox { Name = "DashboardSampleData", Text = "Mit Beispieldaten", AutoSize = true, Margin = new Padding(12, 8, 8, 0) };
                actions.Controls.Add(create); actions.Controls.Add(sample); layout.Controls.Add(list, 0, 0); layout.Controls.Add(detail, 1, 0); layout.Controls.Add(actions, 0, 1); layout.SetColumnSpan(actions, 2);
                dialog.Controls.Add(layout); dialog.AcceptButton = create;
                // The detail text lists the columns the template needs, in the order the reader
                // later checks them.
                list.SelectedIndexChanged += (sender, e) => {
                    if (list.SelectedIndex < 0) return;
                    if (list.SelectedIndex >= DashboardTemplates.Length) {
                        BusinessTemplate business = BusinessTemplates[list.SelectedIndex - DashboardTemplates.Length];
                        detail.Text = business.Title + "\r\n\r\nBenötigte Spalten\r\n" + string.Join(" · ", business.Headings) + "\r\n\r\n" + business.Help + "\r\n\r\nDatum: JJJJ-MM-TT oder ein gültiger Datumswert.";
                    } else {
                        DashboardTemplate template = DashboardTemplates[list.SelectedIndex];
                        detail.Text = template.Title + "\r\n" + template.Description + "\r\n\r\nBenötigte Spalten\r\nDatum · " + template.Group + " · " + template.First + " · " + template.Second + "\r\n\r\n" + template.Help + "\r\n\r\nDatum: JJJJ-MM-TT oder ein gültiger Datumswert.";
                    }
                };
                // Setting the selection after the handler is attached fills the detail text before
                // the dialog is shown.
                list.SelectedIndex = 0;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (list.SelectedIndex >= DashboardTemplates.Length) CreateBusinessSource(BusinessTemplates[list.SelectedIndex - DashboardTemplates.Length], sample.Checked); else CreateDashboardSource(DashboardTemplates[list.SelectedIndex], sample.Checked);
                if (sample.Checked) ShowDashboard();
            }
        }
        /// <summary>
        /// Adds a new sheet tagged with the template id, with the four headings in row 0 and, if
        /// asked, twelve sample rows below them.
        /// </summary>
        private void CreateDashboardSource(DashboardTemplate template, bool sample) {
            string name = template.Title + " · Daten", candidate = name;
            // Finds a free name by counting from 2: if "X · Daten" exists, it tries "X · Daten 2",
            // then "X · Daten 3", and so on.
            for (int number = 1; book.Find(candidate) != null; number++) candidate = name + " " + (number + 1);
            Sheet page = MakeSheet(candidate); page.DashboardId = template.Id;
            string[] headings = { "Datum", template.Group, template.First, template.Second };
            for (int column = 0; column < headings.Length; column++) page.Write(column, new Cell { Text = headings[column], Bold = true, Fill = 14546156 });
            // Sample rows go into rows 1 to 12, one per loop step.
            if (sample) for (int month = 0; month < 12; month++) {
                int row = month + 1;
                // For month 4, a money template gets 12000 + 4·430 + 1·650 = 14370, and a count
                // template gets 160 + 28 + 5 = 193.
                int first = (template.Money ? 12000 : 160) + month * (template.Money ? 430 : 7) + (month % 3) * (template.Money ? 650 : 5);
                // For count templates, first divided by 9–12 stays whole and ≤ first, so sample
                // rows pass the check in ReadDashboard. For example, month 4 gives 193/9 = 21.
                int second = template.Id == "sales" ? 14000 + month * 120 : (template.Money ? first * 71 / 100 : Math.Max(1, first / (9 + month % 4)));
                // month / 2 makes two consecutive rows share a month, so the twelve rows cover six
                // months. The text is in ISO form, which DashboardDate accepts, and the cell is
                // displayed as dd.MM.yyyy.
                page.Write(Book.Key(row, 0), new Cell { Text = new DateTime(2026, 1 + month / 2, 1).ToString("yyyy-MM-dd", Calculator.Culture), Format = "dd.MM.yyyy" });
                page.Write(Book.Key(row, 1), new Cell { Text = "Beispiel " + (month % 3 + 1) });
                page.Write(Book.Key(row, 2), new Cell { Text = first.ToString(Calculator.Culture) });
                page.Write(Book.Key(row, 3), new Cell { Text = second.ToString(Calculator.Culture) });
            }
            InsertSheet(page);
            status.Text = sample ? "Beispieldaten · vor produktiver Nutzung ersetzen." : "Daten ab Zeile 2 einfügen. Öffne anschließend Pro → Dashboard anzeigen.";
        }
        /// <summary>
        /// Throws if the heading row does not match the template. Otherwise it returns the valid
        /// data rows in sheet order, and the out count tells how many rows were skipped.
        /// </summary>
        private List<DashboardRow> ReadDashboard(Sheet page, DashboardTemplate template, out int invalid) {
            List<DashboardRow> rows = new List<DashboardRow>();
            invalid = 0;
            string[] headings = { "Datum", template.Group, template.First, template.Second };
            // Headings are compared trimmed and case-insensitively, and the error names the first
            // cell that differs.
            for (int column = 0; column < headings.Length; column++) if (!string.Equals(calculator.Display(page, column).Trim(), headings[column], StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Erwartete Überschrift in " + Book.Address(column) + ": " + headings[column]);
            // A row is read if any of its first four cells has text; key / Book.Columns gives the
            // row and key % Book.Columns the column, and row 0 (the headings) is excluded.
            foreach (int row in page.Cells.Where(pair => pair.Key % Book.Columns < 4 && pair.Value.Text.Length > 0).Select(pair => pair.Key / Book.Columns).Where(row => row > 0).Distinct().OrderBy(row => row)) {
                object rawDate = calculator.Value(page, Book.Key(row, 0));
                DateTime date;
                string group = calculator.Display(page, Book.Key(row, 1)).Trim();
                double first, second;
                // A row is skipped if its date cannot be read, its group is blank, a number is
                // missing or negative, or, for count templates, a number has a fraction or the
                // second exceeds the first; for example 20 and 30 in a count template is skipped.
                if (!DashboardDate(rawDate, out date) || group.Length == 0 || !TryNumericValue(calculator.Value(page, Book.Key(row, 2)), out first) || !TryNumericValue(calculator.Value(page, Book.Key(row, 3)), out second) || first < 0 || second < 0 || (!template.Money && (first != Math.Truncate(first) || second != Math.Truncate(second) || second > first))) { invalid++; continue; }
                // Dates are reduced to the first of their month, so rows are grouped by month.
                rows.Add(new DashboardRow { Month = new DateTime(date.Year, date.Month, 1), Group = group, First = first, Second = second });
            }
            return rows;
        }
        /// <summary>
        /// Accepts date values, numeric date serials and text in three fixed formats; returns false
        /// for anything else.
        /// </summary>
        private static bool DashboardDate(object value, out DateTime date) {
            if (value is DateTime) { date = (DateTime)value; return true; }
            if (value is double) {
                // A serial that cannot be converted falls through to the text parse, which fails
                // for non-strings, so the result is false.
                try { date = Calculator.DateValue(value); return true; }
                catch (FormulaError) { }
            }
            // Parsed text dates before the year 1900 are rejected.
            if (DateTime.TryParseExact(value as string, new[] { "yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return date.Year >= 1900;
            return false;
        }
        /// <summary>
        /// NaN or infinite values show as a dash; others are rounded to whole numbers with the
        /// current culture's group separators.
        /// </summary>
        private static string DashboardMetric(double value) { return double.IsNaN(value) || double.IsInfinity(value) ? "—" : value.ToString("N0", CultureInfo.CurrentCulture); }
        /// <summary>
        /// Returns null when the prompt is not a dashboard command, and otherwise opens the
        /// dashboard for the current sheet and returns a status line.
        /// </summary>
        private string RunDashboardCommand(string prompt) {
            // Matches forms such as "dashboard", "dashboard anzeigen" or "zeige das dashboard";
            // any text after them becomes the name, for example "Umsatz" in "zeige dashboard
            // Umsatz".
            Match match = Regex.Match(prompt, @"^(?:(?:erstelle|zeige)\s+(?:ein\s+|das\s+)?dashboard|dashboard(?:\s+(?:erstellen|anzeigen))?)(?:\s+(?<name>.+))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success) return null;
            RequirePro(); string requested = Unquote(match.Groups["name"].Value); string id = sheet.DashboardId;
            BusinessTemplate business = BusinessTemplates.FirstOrDefault(item => item.Id == id);
            DashboardTemplate template = DashboardTemplates.FirstOrDefault(item => item.Id == id);
            if (business == null && template == null) throw new InvalidOperationException("Bitte richtige Sheet-Vorlage verwenden");
            string label = business == null ? template.Title : business.Title;
            // A given name must equal the template's title or id, ignoring case; no name accepts
            // the current sheet's template.
            if (requested.Length != 0 && !string.Equals(requested, label, StringComparison.OrdinalIgnoreCase) && !string.Equals(requested, id, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Bitte richtige Sheet-Vorlage verwenden");
            // DemoLimitException is rethrown unchanged before the InvalidOperationException clause
            // can replace it. Other such errors, like a heading mismatch, become the fixed
            // message.
            try { ShowDashboard(); }
            catch (DemoLimitException) { throw; }
            catch (InvalidOperationException) { throw new InvalidOperationException("Bitte richtige Sheet-Vorlage verwenden"); }
            return "Dashboard geöffnet: " + label;
        }
        /// <summary>
        /// Uses the current sheet's template id. Business templates are checked first, and the data
        /// is read once when the view opens.
        /// </summary>
        private void ShowDashboard() {
            RequirePro(); FinishEdit(); Sheet source = sheet;
            BusinessTemplate business = BusinessTemplates.FirstOrDefault(item => item.Id == source.DashboardId);
            if (business != null) {
                // The view is shown modeless, so the workbook stays usable while it is open.
                int invalid; BuildBusinessView(business, ReadBusinessRows(source, business, out invalid), invalid).Show(this); return;
            }
            DashboardTemplate template = DashboardTemplates.FirstOrDefault(item => item.Id == source.DashboardId);
            if (template == null) throw new InvalidOperationException("Wähle ein Dashboard-Datenblatt oder erstelle eine Vorlage in der Pro-Galerie.");
            // A heading mismatch from ReadDashboard is thrown from here before any view is built.
            int skipped; BuildDashboardView(template, ReadDashboard(source, template, out skipped), skipped).Show(this);
        }
    }
}
