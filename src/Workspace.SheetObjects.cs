/*
 * Lets the user keep named objects on a sheet, meaning named ranges, tables, choice lists,
 * highlights, charts and saved summaries, and puts them to use. The manager dialog lists the
 * current sheet's objects and sends new, edited and removed ones through ReplaceSheetObject, which
 * validates the change and applies it as one undoable history step. Other code consults the
 * objects for cell rules: CheckListValue and ShowCellChoices for list cells, ObjectFill for
 * shading, and the chart side panel for drawing. SnapshotExportValues builds an export copy of a
 * book without objects. Smoke runs a scripted self-test of the whole window and reports the result
 * as an exit code.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace wellavel
{
    internal sealed partial class Workspace : Form
    {
        void ManageSheetObjects()
        {
            // Commits any pending cell edit first, so the list and later actions see the sheet's
            // current contents.
            FinishEdit();
            using (var dialog = new Form { Text = string.Format(UiLanguage.Text("Blattobjekte · {0}"), sheet.Name), Width = 620, Height = 410, MinimumSize = new Size(490, 310), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, Font = cellFont })
            {
                var list = new ListBox { Dock = DockStyle.Fill, AccessibleName = "Gespeicherte Blattobjekte" };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 47, Padding = new Padding(6), WrapContents = false };
                var add = new Button { Text = "Neu…", AutoSize = true };
                var edit = new Button { Text = "Bearbeiten…", AutoSize = true };
                var open = new Button { Text = "Anzeigen", AutoSize = true };
                var remove = new Button { Text = "Entfernen", AutoSize = true };
                var close = new Button { Text = "Schließen", AutoSize = true, DialogResult = DialogResult.Cancel };
                foreach (var button in new[] { add, edit, open, remove, close })
                {
                    FoxTheme.StyleButton(button);
                    buttons.Controls.Add(button);
                }
                dialog.Controls.Add(list);
                dialog.Controls.Add(buttons);
                dialog.CancelButton = close;
                // Rebuilds the list in the same order as sheet.Objects, so a list index can be
                // used directly as an index into sheet.Objects. The previous selection is clamped
                // to the new length: with index 3 selected and three items left after a removal,
                // index 2 is selected. An empty list leaves SelectedIndex at -1, which disables
                // the buttons that need a selection.
                Action refresh = () =>
                {
                    int selected = list.SelectedIndex;
                    list.Items.Clear();
                    list.Items.AddRange(sheet.Objects.Select(item => ObjectTypes[(int)item.Kind] + " · " + item.Name + " · " + ObjectArea(item)).ToArray());
                    if (list.Items.Count > 0) list.SelectedIndex = Math.Max(0, Math.Min(selected, list.Items.Count - 1));
                    edit.Enabled = open.Enabled = remove.Enabled = list.SelectedIndex >= 0;
                };
                // After the editor closes, refresh runs whether or not anything changed, so the
                // list reflects any change that was applied.
                add.Click += delegate { Guard(delegate { EditSheetObject(dialog, null); refresh(); }); };
                edit.Click += delegate { Guard(delegate { EditSheetObject(dialog, sheet.Objects[list.SelectedIndex]); refresh(); }); };
                remove.Click += delegate
                {
                    Guard(delegate
                    {
                        if (MessageBox.Show(dialog, "Das ausgewählte Blattobjekt entfernen?", "Blattobjekte",
                            MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                        // A null replacement makes ReplaceSheetObject delete the object, as an
                        // undoable step.
                        ReplaceSheetObject(sheet.Objects[list.SelectedIndex], null);
                        refresh();
                    });
                };
                open.Click += delegate
                {
                    Guard(delegate
                    {
                        SheetObject item = sheet.Objects[list.SelectedIndex];
                        CellArea area = ObjectArea(item);
                        // A chart opens in the side panel and closes this dialog. A summary is
                        // shown with this dialog as its owner, so the dialog stays open. Every
                        // other kind jumps to the object's start cell.
                        if (item.Kind == SheetObjectKind.Chart) { OpenChartPanel(item); dialog.Close(); }
                        else if (item.Kind == SheetObjectKind.Pivot) ShowSavedPivot(item, area, dialog);
                        else
                        {
                            // The exception stops the jump before Go runs when the range's first
                            // row is hidden.
                            if (hiddenRows.Contains(area.Top)) throw new InvalidOperationException("Die erste Zeile des Bereichs ist ausgeblendet.");
                            Go(item.Start);
                            dialog.Close();
                        }
                    });
                };
                // A double click reuses the Show button's handler, so both paths behave the same.
                list.DoubleClick += delegate { if (list.SelectedIndex >= 0) open.PerformClick(); };
                refresh();
                UiLanguage.Show(dialog, this);
            }
        }
        /// <summary>
        /// Returns a copy of the book with all sheet objects and import recipes removed. Formulas
        /// that use a workbook-level object name would lose that name in the copy, so their
        /// computed values are written as text instead. Sheets in the snapshot are matched to the
        /// source by position.
        /// </summary>
        static Book SnapshotExportValues(Book source)
        {
            var snapshot = RecoveryStore.Snapshot(source);
            var calc = new Calculator(source);
            // Only objects with HasFormulaName count as workbook names, compared
            // case-insensitively as elsewhere in this class.
            var formulaNames = new HashSet<string>(source.Sheets.SelectMany(page => page.Objects).Where(item => item.HasFormulaName).Select(item => item.Name), StringComparer.OrdinalIgnoreCase);
            for (int p = 0; p < source.Sheets.Count; p++)
            {
                var page = source.Sheets[p];
                var output = snapshot.Sheets[p];
                output.Objects.Clear();
                output.Recipe = null;
                // Holds the keys of formula cells whose text refers to one of those names.
                var converted = new HashSet<int>(page.Cells.Where(pair => pair.Value.Text.StartsWith("=") && Calculator.UsesWorkbookName(pair.Value.Text, formulaNames)).Select(pair => pair.Key));
                // Spill cells are converted as well when their owning formula is in the converted
                // set, so a spilled result survives as plain values.
                foreach (var key in converted.Concat(calc.SpillKeys(page).Where(key => converted.Contains(calc.SpillOwner(page, key)))))
                {
                    // Copying the existing cell keeps its formatting and changes only the text.
                    var copy = output.Read(key).Copy();
                    copy.Text = SnapshotText(calc.Value(page, key));
                    output.Write(key, copy);
                }
            }
            return snapshot;
        }
        static CellArea ObjectArea(SheetObject item) { return new CellArea(item.Start, item.End); }
        /// <summary>
        /// A null existing object means "create". The initial range then comes from the current
        /// selection, limited by OperationLimit. Otherwise it comes from the existing object's
        /// range.
        /// </summary>
        void EditSheetObject(IWin32Window owner, SheetObject existing)
        {
            CellArea initial = existing == null ? SelectedArea(false, OperationLimit) : ObjectArea(existing);
            using (var dialog = new Form { Text = "Blattobjekt", ClientSize = new Size(530, 368), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Font = cellFont })
            {
                var kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(14, 33, 241, 28), AccessibleName = "Objekttyp" };
                kind.Items.AddRange(ObjectTypes);
                // The kind list is locked when editing, so an existing object cannot change its
                // kind.
                kind.SelectedIndex = existing == null ? (int)SheetObjectKind.NamedRange : (int)existing.Kind;
                kind.Enabled = existing == null;
                var name = new TextBox { Bounds = new Rectangle(14, 91, 500, 28), MaxLength = 60, AccessibleName = "Name", Text = existing == null ? "" : existing.Name };
                var range = new TextBox { Bounds = new Rectangle(273, 33, 241, 28), Text = initial.ToString(), AccessibleName = "Zellbereich" };
                var mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(14, 144, 500, 28), AccessibleName = "Option" };
                var hint = new Label { Location = new Point(14, 179), Size = new Size(500, 39) };
                // Settings are stored with "\n" line breaks. They are shown here with platform
                // line breaks and turned back when the form is accepted.
                var input = new TextBox { Bounds = new Rectangle(14, 221, 500, 84), Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 4096, AccessibleName = "Werte oder Spalten", Text = existing == null ? "" : existing.Settings.Replace("\n", Environment.NewLine) };
                var ok = new Button { Text = "Übernehmen", Bounds = new Rectangle(288, 322, 108, 30) };
                var cancel = new Button { Text = "Abbrechen", Bounds = new Rectangle(407, 322, 106, 30), DialogResult = DialogResult.Cancel };
                string[] instructions = {
                    "Verwendung in Formeln, zum Beispiel =SUM(Umsatz).",
                    "Die erste Zeile enthält Überschriften. Beispiel für Formeln: =SUM(Umsatz[Betrag]).",
                    "Trage einen erlaubten Wert pro Zeile ein. Leere Zellen sind zulässig.",
                    "Trage den Vergleichstext oder die Zahl für die gewählte Bedingung ein.",
                    "Erste Zeile: Überschriften. Erste Spalte: Beschriftung. Die übrigen Spalten enthalten Werte.",
                    "Gruppen- und Wertespalte als Positionen innerhalb des Bereichs, z. B. 1,2. Die erste Zeile enthält Überschriften."
                };
                // Updates the form for the chosen kind index. Kinds 2, 3 and 5 take free text.
                // Kinds 3, 4 and 5 offer a choice of option. A new object starts at option 0, and
                // an existing one restores its saved option.
                Action configure = delegate
                {
                    int index = kind.SelectedIndex;
                    hint.Text = instructions[index];
                    input.Visible = index == 2 || index == 3 || index == 5;
                    mode.Items.Clear();
                    if (index == 3) mode.Items.AddRange(new object[] { "Text enthält", "Zahl größer als" });
                    if (index == 4) mode.Items.AddRange(new object[] { "Säulen", "Linien", "Balken" });
                    if (index == 5) mode.Items.AddRange(SummaryTypes);
                    mode.Visible = mode.Items.Count > 0;
                    if (mode.Visible) mode.SelectedIndex = existing == null ? 0 : existing.Option;
                };
                kind.SelectedIndexChanged += delegate { configure(); UiLanguage.Apply(dialog); };
                configure();
                ok.Click += delegate
                {
                    Guard(delegate
                    {
                        // Takes "A1:C20" as two addresses and a single address such as "B2" as a
                        // one-cell range, because both ends then read the same part. Text with
                        // more than one colon is rejected.
                        string[] coordinates = range.Text.Trim().Split(new[] { ':' });
                        int first, last;
                        if (coordinates.Length > 2 || !Book.TryAddress(coordinates[0].Trim(), out first)
                            || !Book.TryAddress(coordinates[coordinates.Length - 1].Trim(), out last))
                            throw new InvalidOperationException("Gib einen Zellbereich wie A1:C20 ein.");
                        var area = new CellArea(first, last);
                        // Text is kept only when the input box is visible, so kinds without free
                        // text always store an empty setting.
                        string text = input.Visible ? input.Text.Trim().Replace("\r\n", "\n") : "";
                        double number;
                        // For option 1 of kind 3, a parsed number is stored in invariant
                        // round-trip form, because ObjectFill reads it back with double.Parse and
                        // InvariantCulture.
                        if (kind.SelectedIndex == 3 && mode.SelectedIndex == 1 && ParseFilterNumber(text, out number))
                            text = number.ToString("R", CultureInfo.InvariantCulture);
                        // For kind 2, each line is trimmed and blank lines are dropped, so " a
                        // \n\n b" is stored as "a\nb".
                        if (kind.SelectedIndex == 2)
                            text = string.Join("\n", text.Split(new[] { '\n' }).Select(value => value.Trim()).Where(value => value.Length > 0));
                        // Start and End are taken from the area's top-left and bottom-right
                        // corners. A hidden option box reports -1, which Math.Max turns into 0.
                        var item = new SheetObject { Kind = (SheetObjectKind)kind.SelectedIndex, Name = name.Text.Trim(), Start = Book.Key(area.Top, area.Left), End = Book.Key(area.Bottom, area.Right), Settings = text, Option = Math.Max(0, mode.SelectedIndex) };
                        ReplaceSheetObject(existing, item);
                        // The result is set only after ReplaceSheetObject succeeds. A thrown
                        // validation error leaves the dialog open for correction.
                        dialog.DialogResult = DialogResult.OK;
                    });
                };
                FoxTheme.StyleButton(ok, true);
                FoxTheme.StyleButton(cancel);
                dialog.Controls.AddRange(new Control[] { kind, name, range, mode, hint, input, ok, cancel,
                    new Label { Text = "Objekttyp", AutoSize = true, Location = new Point(14, 12) },
                    new Label { Text = "Zellbereich", AutoSize = true, Location = new Point(273, 12) },
                    new Label { Text = "Name", AutoSize = true, Location = new Point(14, 70) } });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                UiLanguage.Show(dialog, owner);
            }
        }
        /// <summary>
        /// Builds a new list instead of changing the current one, so the old list object stays
        /// intact for undo. An edit keeps the object at its old position, and a new object is
        /// appended. Checks run in this order: the object's own validity, a limit of 100 objects
        /// per sheet, a unique name on this sheet, and, for formula names, a unique name across the
        /// whole workbook, all compared case-insensitively.
        /// </summary>
        void ReplaceSheetObject(SheetObject existing, SheetObject replacement)
        {
            Sheet page = sheet;
            List<SheetObject> before = page.Objects;
            List<SheetObject> after = before.ToList();
            int position = existing == null ? after.Count : after.IndexOf(existing);
            // The old object is removed before the checks, so renaming to its own name or editing
            // at the 100-object limit passes.
            if (existing != null) after.RemoveAt(position);
            if (replacement != null)
            {
                if (!replacement.Valid()) throw new InvalidOperationException("Prüfe Name, Zellbereich und Einstellungen. Formelnamen beginnen mit einem Buchstaben oder Unterstrich.");
                if (after.Count >= 100) throw new InvalidOperationException("Ein Blatt kann bis zu 100 Blattobjekte enthalten.");
                if (after.Any(item => string.Equals(item.Name, replacement.Name, StringComparison.OrdinalIgnoreCase))
                    || replacement.HasFormulaName && book.Sheets.Where(tab => tab != page).SelectMany(tab => tab.Objects)
                        .Any(item => item.HasFormulaName && string.Equals(item.Name, replacement.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("Dieser Name ist bereits vergeben.");
                after.Insert(position, replacement);
            }
            // A chart panel that shows the replaced or removed object is closed, because it would
            // otherwise display stale settings.
            if (existing != null && existing == displayedChart) CloseChartPanel();
            // Undo and redo swap whole lists: undo puts back the original list and redo puts back
            // the new one.
            history.Apply(() => page.Objects = before, () => page.Objects = after);
            RefreshData(true);
        }
        /// <summary>
        /// Rejects text in a cell covered by a list object unless it matches one of the list's
        /// choices, ignoring case. Empty text is always allowed, and formulas are always rejected
        /// in list cells. A leading apostrophe is stripped before the comparison, matching the form
        /// ShowCellChoices writes. Callers can pass their own set of objects to check against
        /// instead of the sheet's.
        /// </summary>
        static void CheckListValue(Sheet page, int key, string text, IEnumerable<SheetObject> objects = null)
        {
            if (text.Length == 0) return;
            string raw = text.StartsWith("'") ? text.Substring(1) : text;
            foreach (var item in objects ?? page.Objects)
                if (item.Kind == SheetObjectKind.List && item.Contains(key) && (text.StartsWith("=") || !item.Choices.Contains(raw, StringComparer.OrdinalIgnoreCase)))
                    throw new InvalidOperationException(Book.Address(key) + " erwartet einen Wert aus „" + item.Name + "“. Öffne die Auswahlliste mit Alt+Pfeil nach unten.");
        }
        /// <summary>
        /// Returns false when no list covers the current cell. When several lists overlap there,
        /// only values present in every list are offered, in the first list's order.
        /// </summary>
        bool ShowCellChoices()
        {
            int key = CurrentKey;
            var rules = sheet.Objects.Where(item => item.Kind == SheetObjectKind.List && item.Contains(key)).ToList();
            if (rules.Count == 0) return false;
            FinishEdit();
            var menu = new ContextMenuStrip();
            foreach (string value in rules[0].Choices.Where(
                value => rules.All(rule => rule.Choices.Contains(value, StringComparer.OrdinalIgnoreCase))))
            {
                // An "&" is doubled because menu items treat a single "&" as a mnemonic marker.
                var item = new ToolStripMenuItem(value.Replace("&", "&&"));
                // The value is written with a leading apostrophe so it is stored as literal text.
                // CheckListValue strips that apostrophe again before comparing.
                item.Click += delegate { ChangeText(key, "'" + value); };
                menu.Items.Add(item);
            }
            menu.Items.Add("Zelle leeren", null, delegate { ChangeText(key, ""); });
            // Disposal is posted to run later, so the menu is not disposed while its own Closed
            // event is still being raised.
            menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };
            // Keys run row by row, so the column is key % Book.Columns and the row is key /
            // Book.Columns. The menu opens below the cell's lower-left corner.
            Rectangle cell = grid.GetCellDisplayRectangle(key % Book.Columns, key / Book.Columns, true);
            menu.Show(grid, new Point(cell.Left, cell.Bottom));
            return true;
        }
        /// <summary>
        /// Returns a fill value for a cell from the sheet's objects, or 0 when no rule applies. The
        /// first matching highlight wins. Option 0 matches when the value's text contains the
        /// setting, ignoring case. Any other option matches when the value is numeric and greater
        /// than the stored setting. Highlights are checked before tables, so they override table
        /// shading.
        /// </summary>
        int ObjectFill(int key, object value)
        {
            foreach (var item in sheet.Objects)
                if (item.Contains(key) && item.Kind == SheetObjectKind.Highlight)
                {
                    double number;
                    if (item.Option == 0 ? value != null && Calculator.ScalarText(value).IndexOf(item.Settings, StringComparison.OrdinalIgnoreCase) >= 0
                        : TryNumericValue(value, out number) && number > double.Parse(item.Settings, CultureInfo.InvariantCulture)) return 16769190;
                }
            var table = sheet.Objects.FirstOrDefault(item => item.Kind == SheetObjectKind.Table && item.Contains(key));
            if (table != null)
            {
                // The table's first row gets its own value. Below it, rows with an even index
                // alternate with 0: row index 4 returns the non-zero value and row index 5 returns
                // 0.
                if (key / Book.Columns == table.Start / Book.Columns) return 13362655;
                return key / Book.Columns % 2 == 0 ? 15792117 : 0;
            }
            return 0;
        }
        /// <summary>
        /// Safe to call when no panel is open. It also clears displayedChart, so ReplaceSheetObject
        /// no longer links an object to a panel.
        /// </summary>
        void CloseChartPanel()
        {
            if (chartPanel == null) return;
            chartPanel.Dispose();
            chartPanel = null;
            displayedChart = null;
        }

        void OpenChartPanel(SheetObject item)
        {
            CellArea area = ObjectArea(item);
            string[] labels;
            List<Tuple<string, double?[]>> measures;
            // Data is read before the old panel is closed, so a read error leaves any current
            // panel untouched.
            ReadChartData(area, out labels, out measures);
            CloseChartPanel();
            // The panel width is half of the sheet surface, kept between 280 and 460. A surface
            // 700 wide gives 350, and one 1200 wide gives 460.
            chartPanel = new Panel { Dock = DockStyle.Right, Width = Math.Min(460, Math.Max(280, sheetSurface.Width / 2)), BackColor = Paper };
            displayedChart = item;
            var chart = new Chart { Dock = DockStyle.Fill, BackColor = FoxTheme.Surface, AccessibleName = item.Name };
            chart.ChartAreas.Add(new ChartArea("Daten"));
            chart.Legends.Add(new Legend("Reihen") { Docking = Docking.Bottom, BackColor = FoxTheme.Surface, ForeColor = Ink });
            chart.Titles.Add(item.Name);
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6), WrapContents = false };
            var refresh = new Button { Text = "Aktualisieren", AutoSize = true };
            var closeButton = new Button { Text = "Schließen", AutoSize = true };
            FoxTheme.StyleButton(refresh); FoxTheme.StyleButton(closeButton);
            // Refresh reads the same area captured when the panel was opened. Editing the object
            // closes the panel through ReplaceSheetObject, so a stale area is not reused.
            refresh.Click += delegate { Guard(delegate { FinishEdit(); ReadChartData(area, out labels, out measures); RenderChart(chart, labels, measures, item.Option); }); };
            closeButton.Click += delegate { CloseChartPanel(); };
            toolbar.Controls.AddRange(new Control[] { refresh, closeButton });
            // The chart is added before the toolbar, so the top-docked toolbar takes its strip and
            // the chart fills what remains.
            chartPanel.Controls.Add(chart); chartPanel.Controls.Add(toolbar);
            RenderChart(chart, labels, measures, item.Option);
            sheetSurface.Controls.Add(chartPanel);
            // BringToFront puts the grid at the top of the z-order, which WinForms docks last, so
            // the right-docked panel claims its width first.
            grid.BringToFront();
        }

        /// <summary>
        /// Runs the form's own message loop and returns 1 unless every scripted check passes. The
        /// script starts only after Shown, so controls exist and are visible. Any exception,
        /// including a failed Require, is written to the report file. On every path the temporary
        /// workbook file is deleted and the form closes, which ends Application.Run.
        /// </summary>
        public int Smoke(string report, string screenshot)
        {
            int exit = 1;
            Shown += (o, e) => BeginInvoke(new Action(() =>
            {
                // The temporary native workbook sits next to the report file and is removed in
                // finally.
                string demo = report + ".cellwork";
                try
                {
                    grid.Focus(); formula.Focus();
                    // Entering 15 in A1 and =A1*2 in B1 through the formula bar should display 30.
                    // Changing the formula to =A1*3 through the grid editor should display 45.
                    formula.Text = "15"; CommitFormula();
                    Go(1); formula.Text = "=A1*2"; CommitFormula();
                    Require(calculator.Display(sheet, 1) == "30", "Formula bar");
                    grid.Focus(); BeginExplicitEdit();
                    var inline = grid.EditingControl as TextBox;
                    Require(inline != null && inline.Text == "=A1*2", "Grid editor shows raw formula");
                    inline.Text = "=A1*3"; FinishEdit(); Require(calculator.Display(sheet, 1) == "45", "Grid editor commits formula");
                    // Copy uses values, Excel paste retains references.
                    int copiedCount; var copied = CreateCopyData(false, out copiedCount);
                    Require(copiedCount == 1 && (string)copied.GetData(DataFormats.UnicodeText) == "45", "Clipboard copy payload");
                    Go(2); PasteData(copied, false);
                    Require(sheet.Read(2).Text == "=B1*3", "Clipboard formula retention");
                    FormatCells(c => { c.Bold = true; c.Format = "0.00"; });
                    Require(sheet.Read(2).Bold && calculator.Display(sheet, 2) == "135.00", "Cell formatting");
                    // Undo/redo restores attributes together with their original literal cell contents.
                    RunHistory(false); Require(!sheet.Read(2).Bold, "Undo"); RunHistory(true); Require(sheet.Read(2).Bold, "Redo");
                    AddSheet(); Require(sheet.Name == "Sheet 2" && tabs.Controls.Count == 3, "Add worksheet");
                    formula.Text = "='Sheet 1'!C1"; CommitFormula(); Rename(book.Sheets[0], "Source data");
                    // Two undos roll back the later edit and then the rename. The formula must
                    // still read 'Sheet 1'!C1 and display the value 135 from the other sheet.
                    ChangeText(0, "0"); RunHistory(false); RunHistory(false);
                    Require(sheet.Read(0).Text == "='Sheet 1'!C1" && calculator.Display(sheet, 0) == "135", "Undo rename after undoing a later cell edit");
                    SelectSheet(book.Sheets[0]);
                    // Saves to the temporary path and reopens it. The reopened book must be clean,
                    // have both sheets and keep the formatted 135.00.
                    path = demo; Require(Save(false), "Native save"); OpenFile(demo);
                    Require(!history.Dirty && book.Sheets.Count == 2 && calculator.Display(sheet, 2) == "135.00", "Legacy native reopen");
                    ChangeText(0, "20");
                    Require(Save(false) && IsCurrentPath(demo) && Files.Open(demo).Sheets[0].Read(0).Text == "20",
                        "Legacy native file can still be saved in place");
                    // Row 99999 and column 199 form the last cell, whose address must read
                    // GR100000 and be scrolled into view.
                    Go(Book.Key(99999, 199)); // Accessible bottom-right navigation
                    Require(address.Text == "GR100000" && grid.CurrentCell.Displayed, "Virtual grid final cell navigation");
                    TestRowFilter();
                    TestStandardFilters();
                    TestModernWorkflows();
                    TestHorizontalChart();
                    TestGridBasics(report);
                    TestFormatTransfer();
                    TestTextStyles(report);
                    TestInterfaceLanguages(report);
                    TestLocalizedConsoleCommands(report);
                    TestBusinessDashboards(report);
                    TestExtendedBusinessDashboards(report);
                    TestConsoleWorkbookFeatures();
                    TestReportCommands(report);
                    TestCommandBar(report);
                    TestNaturalCommands();
                    TestDemoEdition();
                    TestDamagedFiles();
                    TestEditions();
                    TestCellLayoutAndHelp(report);
                    TestCommands();
                    TestColumnFillCommand(); TestWorkbookFillCommand(report); TestShortCommands(); TestBackspace();
                    TestKeyboardTools();
                    TestEditorShortcuts();
                    TestCommandExamples();
                    TestExtendedConsole();
                    TestAnalystWorkflows(report); TestPreservingXlsx(report); TestXlsxSave(report); TestOdfSave(report);
                    TestImportedTemplate(report); TestRecoveryAfterCrash(report); TestSheetObjects(report);
                    // The large-file test returns a description of its steps, which is added to
                    // the pass report.
                    string large = TestLargeFiles(report);
                    if (screenshot != null) CapturePreview(screenshot);
                    File.WriteAllText(report, "PASS: Windows Forms launch, fox branding in both windows, formula bar, grid editing, clipboard including formatted multi-cell paste, format painter, header selection, wrapping, merges, alignment, borders, quick sort, help and combined text styles and persistent interface language, eight Pro dashboards and source templates, undo/redo, sheet tabs, rename, new and legacy native save and reopen, combinable filters and value selection, command search, examples, validation, history, target-column, range and workbook filling, short commands, preview, navigation and editor shortcuts, search/replace, sort, fill, paste values, structural edits, frozen headers, summaries, charts including horizontal numeric data, Excel template import, XLSX/OpenDocument Save As and in-place save, recovery after forced termination, six workbook object types, live command suggestions, localized formulas, extended data commands, growing tables, subtotals, pivot reports, saved import recipes, preserving XLSX edits, formula audit, and 250,000-cell import, save, reopen, export and cancellation. Large-file sequence: " + large + ".");
                    exit = 0;
                }
                catch (Exception error) { File.WriteAllText(report, error.ToString()); }
                finally { if (File.Exists(demo)) File.Delete(demo); history.MarkSaved(); Close(); }
            })); Application.Run(this); return exit;
        }
    }
}
