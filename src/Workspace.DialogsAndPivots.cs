/*
 * Shows the modal dialogs for demo limits, licensing, inserting or deleting rows and columns,
 * paste options and number formats, each built in code and acting on the user's choice once it
 * closes. Handles the cell editor's extra shortcuts, among them committing one typed formula to
 * every selected cell and cycling reference anchoring. Also groups the rows of a cell area into a
 * pivot report. A pivot row feeds four accumulators at once: its group and column cell, the group
 * total, the column total and the grand total.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using wellavel;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace wellavel {
internal sealed partial class Workspace : Form {
 /// <summary>
 /// Returns at once when quietOffers is set. The license button is hidden in demo builds, where
 /// ShowLicenseDialog only shows this limit dialog again. Buy opens the shop and closes the dialog.
 /// The license button sets DialogResult.Yes, and that result is the only one that leads on to the
 /// license dialog.
 /// </summary>
 void ShowDemoLimit(DemoLimitException limit) {
  if (quietOffers) return;
  using (var dialog = new Form()) {
   dialog.Text = UiLanguage.Text(limit.NeedsPro ? "wellavel Pro erforderlich" : "Vollversion erforderlich");
   dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
   dialog.StartPosition = FormStartPosition.CenterParent;
   dialog.MinimizeBox = dialog.MaximizeBox = false;
   dialog.ShowInTaskbar = false;
   dialog.ClientSize = new Size(470, 170);
   dialog.BackColor = FoxTheme.Canvas;
   dialog.Font = new Font("Segoe UI", 9.5f);
   var text = new Label { Text = limit.Message, Location = new Point(20, 20), Size = new Size(430, 72), ForeColor = FoxTheme.Ink };
   var buy = new Button { Text = UiLanguage.Text(limit.NeedsPro ? "Pro kaufen" : "Vollversion kaufen"), Location = new Point(20, 112), Size = new Size(150, 34) };
   var key = new Button { Text = UiLanguage.Text("Lizenz eingeben…"), Location = new Point(180, 112), Size = new Size(150, 34), Visible = !License.DemoBuild };
   var close = new Button { Text = UiLanguage.Text("Schließen"), Location = new Point(340, 112), Size = new Size(110, 34), DialogResult = DialogResult.Cancel };
   FoxTheme.StyleButton(buy, true); FoxTheme.StyleButton(key, false); FoxTheme.StyleButton(close, false);
   buy.Click += (sender, args) => { OpenShop(); dialog.Close(); };
   key.Click += (sender, args) => { dialog.DialogResult = DialogResult.Yes; dialog.Close(); };
   dialog.Controls.AddRange(new Control[] { text, buy, key, close });
   dialog.CancelButton = close; dialog.AcceptButton = buy;
   // The license dialog opens only after this dialog's modal loop has ended, so the two are never
   // shown stacked.
   if (dialog.ShowDialog(this) == DialogResult.Yes) ShowLicenseDialog();
  }
 }
 /// <summary>
 /// Opens the shop address through the shell's default handler. If that throws, the address is
 /// shown in a message box instead, so the user can still reach it.
 /// </summary>
 void OpenShop() {
  try { Process.Start(new ProcessStartInfo(License.ShopUrl) { UseShellExecute = true }); }
  catch (Exception) { MessageBox.Show(this, License.ShopUrl, "wellavel", MessageBoxButtons.OK, MessageBoxIcon.Information); }
 }
 /// <summary>
 /// Entry point for other code; the dialog is run through Guard.
 /// </summary>
 internal void RequestLicense() { Guard(ShowLicenseDialog); }
 /// <summary>
 /// A demo build cannot take a key, so it shows the limit dialog with the daily command count
 /// instead. That dialog is itself skipped when quietOffers is set.
 /// </summary>
 void ShowLicenseDialog() {
  if (License.DemoBuild) { ShowDemoLimit(new DemoLimitException(string.Format(UiLanguage.Text("Das ist die Demoversion: ein Tabellenblatt und {0} Befehle pro Tag. Speichern und Export sind frei. Die Vollversion gibt es unter wellavel.com."), License.DemoCommands))); return; }
  using (var dialog = new Form()) {
   dialog.Text = UiLanguage.Text("Lizenz");
   dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
   dialog.StartPosition = FormStartPosition.CenterParent;
   dialog.MinimizeBox = dialog.MaximizeBox = false;
   dialog.ShowInTaskbar = false;
   dialog.ClientSize = new Size(520, 290);
   dialog.BackColor = FoxTheme.Canvas;
   dialog.Font = new Font("Segoe UI", 9.5f);
   var state = new Label { Location = new Point(20, 18), Size = new Size(480, 44), ForeColor = FoxTheme.Ink };
   var prompt = new Label { Text = UiLanguage.Text("Lizenzschlüssel aus der Kaufbestätigung einfügen:"), Location = new Point(20, 68), Size = new Size(480, 22), ForeColor = FoxTheme.Muted };
   var key = new TextBox { Name = "LicenseKey", Multiline = true, ScrollBars = ScrollBars.Vertical, Location = new Point(20, 92), Size = new Size(480, 120), Font = new Font("Consolas", 9f), AccessibleName = UiLanguage.Text("Lizenzschlüssel") };
   var activate = new Button { Text = UiLanguage.Text("Freischalten"), Location = new Point(20, 232), Size = new Size(140, 34) };
   var buy = new Button { Text = UiLanguage.Text("Vollversion kaufen"), Location = new Point(170, 232), Size = new Size(160, 34) };
   var close = new Button { Text = UiLanguage.Text("Schließen"), Location = new Point(390, 232), Size = new Size(110, 34), DialogResult = DialogResult.Cancel };
   FoxTheme.StyleButton(activate, true); FoxTheme.StyleButton(buy, false); FoxTheme.StyleButton(close, false);
   // Rereads License.Current on every call, so the same open dialog shows the new state after
   // activation. The buy button is hidden only for Pro and is relabelled as an upgrade for
   // Standard.
   Action refresh = () => {
    var info = License.Current;
    state.Text = info == null ? UiLanguage.Text("Noch nicht aktiviert: Bis zur Eingabe des Schlüssels gelten ein Tabellenblatt und 10 Befehle pro Tag. Speichern und Export sind frei.") : string.Format(UiLanguage.Text(info.Edition == Edition.Pro ? "wellavel Pro freigeschaltet für {0} ({1})." : "wellavel Standard freigeschaltet für {0} ({1}). Dashboards gibt es mit wellavel Pro."), info.Name, info.Email);
    buy.Visible = info == null || info.Edition != Edition.Pro;
    buy.Text = UiLanguage.Text(info == null ? "Vollversion kaufen" : "Auf Pro upgraden");
   };
   refresh();
   // On success the dialog stays open: it refreshes its state text, clears the key box, and
   // updates the demo badge, the status bar and the edition-dependent UI. Only InvalidOperation,
   // IO and UnauthorizedAccess exceptions are caught and shown as a warning owned by this dialog;
   // any other exception leaves the handler.
   activate.Click += (sender, args) => {
    try {
     var info = License.Activate(key.Text, License.FilePath); refresh(); key.Clear(); RefreshDemoBadge();
     status.Text = string.Format(UiLanguage.Text(info.Edition == Edition.Pro ? "wellavel Pro freigeschaltet für {0} ({1})." : "wellavel Standard freigeschaltet für {0} ({1}). Dashboards gibt es mit wellavel Pro."), info.Name, info.Email);
     RefreshEdition();
    } catch (Exception e) when (e is InvalidOperationException || e is IOException || e is UnauthorizedAccessException) { MessageBox.Show(dialog, e.Message, "wellavel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
   };
   buy.Click += (sender, args) => OpenShop();
   dialog.Controls.AddRange(new Control[] { state, prompt, key, activate, buy, close });
   dialog.CancelButton = close;
   dialog.ShowDialog(this);
  }
 }
 /// <summary>
 /// Records the entry's target cells. When the selection exceeds OperationLimit, only the flag is
 /// kept and the stored selection is null, so CommitToSelection refuses the commit rather than
 /// falling back to a fresh selection.
 /// </summary>
 void CaptureEntrySelection() { entrySelectionTooLarge = SelectedCellCount() > OperationLimit; entrySelection = entrySelectionTooLarge ? null : Selection(OperationLimit); }
 /// <summary>
 /// Returns true when the key was handled. Alt+Enter switches the box to multiline before inserting
 /// the line break at the caret.
 /// </summary>
 bool SpreadsheetEditorShortcut(TextBox input, Keys key) {
  if (key == Keys.F4) { CycleReference(input); return true; }
  if (key == (Keys.Alt | Keys.Enter)) { input.Multiline = true; input.SelectedText = Environment.NewLine; return true; }
  if (key == (Keys.Control | Keys.Enter)) { Guard(() => CommitToSelection(input.Text)); return true; }
  return false;
 }
 /// <summary>
 /// Writes the editor text into every target cell, each through a copy of the stored cell. The
 /// formula is shifted by the target's row and column offset from the current cell. Example: with
 /// the current cell at row 1, column 1 and a target at row 4, column 3, MoveFormula gets offsets 3
 /// and 2.
 /// </summary>
 void CommitToSelection(string text) {
  int current = CurrentKey;
  Dictionary<int, Cell> changes = new Dictionary<int, Cell>();
  if (entrySelectionTooLarge) throw new InvalidOperationException("Wähle höchstens 100.000 Zielzellen.");
  // Union adds the current cell even when it lies outside the selection and drops duplicates, so
  // changes.Add cannot hit the same key twice.
  foreach (int key in (entrySelection ?? Selection(OperationLimit)).Union(new[] { current })) {
   Cell cell = sheet.Read(key).Copy(); cell.Text = Book.MoveFormula(text, key / Book.Columns - current / Book.Columns, key % Book.Columns - current % Book.Columns); changes.Add(key, cell);
  }
  // Tables grow as with Enter (ApplyCells). Validation runs before the editor is cancelled, so a
  // rejected change leaves the typed text in the editor.
  List<SheetObject> grown = GrowTables(changes);
  // Runs after table growth so the grown tables are validated together with the cells. An
  // exception here leaves the editor open with the typed text.
  ValidateCellChanges(changes, grown);
  // Held true only while the grid's edit is cancelled and always reset in finally. The commit
  // fails if CancelEdit returns false, or if the cell is still in edit mode and EndEdit fails.
  suppressGridPush = true;
  try {
   if (!grid.CancelEdit() || grid.IsCurrentCellInEditMode && !grid.EndEdit()) throw new InvalidOperationException("Die Eingabe konnte nicht auf die Auswahl übertragen werden.");
  } finally { suppressGridPush = false; }
  // Data is refreshed only when history.Edit reports that it applied the changes.
  if (history.Edit(sheet, changes, grown)) RefreshData(true);
 }
 /// <summary>
 /// Works only on editable text that starts with "=". With a bare caret, it picks the reference the
 /// caret touches, including either edge. With a selection, it picks every reference overlapping
 /// it. The whole span from the first to the last picked match is rewritten, and text between
 /// matches is copied unchanged.
 /// </summary>
 static void CycleReference(TextBox input) {
  if (input.ReadOnly || !input.Text.StartsWith("=")) return;
  int start = input.SelectionStart, end = start + input.SelectionLength;
  var matches = EditReferences.Matches(input.Text).Cast<Match>().Where(m => m.Groups["address"].Success && (start == end ? m.Index <= start && m.Index + m.Length >= start : m.Index < end && m.Index + m.Length > start)).ToList();
  if (matches.Count == 0) return;
  int first = matches[0].Index, last = matches[matches.Count - 1].Index + matches[matches.Count - 1].Length;
  int previous = first; StringBuilder result = new StringBuilder();
  foreach (Match match in matches) {
   result.Append(input.Text, previous, match.Index - previous);
   // Column anchoring is a leading "$". Row anchoring is any "$" after the first character.
   int address; bool absoluteColumn = match.Value.StartsWith("$"), absoluteRow = match.Value.IndexOf('$', 1) >= 0;
   if (Book.TryAddress(match.Value, out address)) {
    // Steps the anchoring through a fixed cycle. Tracing the flags: A1 becomes $A$1, $A$1 becomes
    // A$1, A$1 becomes $A1, and $A1 becomes A1 again.
    bool nextColumn = !absoluteColumn, nextRow = absoluteColumn == absoluteRow;
    // The row is written 1-based in invariant culture. Matches that TryAddress rejects are
    // appended as they were.
    result.Append(nextColumn ? "$" : "").Append(Book.Column(address % Book.Columns)).Append(nextRow ? "$" : "").Append((address / Book.Columns + 1).ToString(CultureInfo.InvariantCulture));
   } else result.Append(match.Value);
   previous = match.Index + match.Length;
  }
  // Reselects the rewritten span, so the next F4 cycles the same references again.
  input.Select(first, last - first); input.SelectedText = result.ToString(); input.Select(first, result.Length);
 }
 void RecalculateByKeys() { FinishEdit(); RefreshData(true); status.Text = "Arbeitsmappe neu berechnet."; }
 /// <summary>
 /// Moves by the fully displayed column count minus one, at least one, and clamps to the sheet's
 /// columns while keeping the row. Example: 10 displayed columns, column 5, direction +1 gives
 /// column 14.
 /// </summary>
 void HorizontalPage(int direction) {
  int visibleColumns = Math.Max(1, grid.DisplayedColumnCount(false) - 1);
  int column = Math.Max(0, Math.Min(Book.Columns - 1, CurrentKey % Book.Columns + visibleColumns * direction));
  Go(Book.Key(CurrentKey / Book.Columns, column));
 }
 /// <summary>
 /// Whole-row is preselected. The current row index or column index goes to ShiftAxis together with
 /// the delete flag.
 /// </summary>
 void InsertDeleteDialog(bool delete) {
  FinishEdit();
  using (var dialog = new Form()) {
   dialog.Text = delete ? "Zellenbereich löschen" : "Zellenbereich einfügen"; dialog.ClientSize = new Size(365, 143); dialog.StartPosition = FormStartPosition.CenterParent; dialog.FormBorderStyle = FormBorderStyle.FixedDialog; dialog.MaximizeBox = false; dialog.MinimizeBox = false; dialog.ShowInTaskbar = false; dialog.Font = cellFont; dialog.AutoScaleMode = AutoScaleMode.Dpi;
   var rows = new RadioButton { Text = delete ? "Ganze Zeile löschen" : "Ganze Zeile oberhalb einfügen", Location = new Point(14, 14), AutoSize = true, Checked = true };
   var columns = new RadioButton { Text = delete ? "Ganze Spalte löschen" : "Ganze Spalte links einfügen", Location = new Point(14, 46), AutoSize = true };
   var ok = new Button { Text = delete ? "Löschen" : "Einfügen", Location = new Point(174, 99), Size = new Size(80, 29), DialogResult = DialogResult.OK };
   var cancel = new Button { Text = "Abbrechen", Location = new Point(260, 99), Size = new Size(92, 29), DialogResult = DialogResult.Cancel };
   FoxTheme.StyleButton(ok, true); FoxTheme.StyleButton(cancel, false);
   dialog.Controls.AddRange(new Control[] { rows, columns, ok, cancel }); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
   if (UiLanguage.Show(dialog, this) == DialogResult.OK) ShiftAxis(rows.Checked, rows.Checked ? CurrentKey / Book.Columns : CurrentKey % Book.Columns, delete);
  }
 }
 void PasteChoice() {
  // The clipboard is read before the dialog opens; with no data object, no dialog is shown.
  FinishEdit(); var data = Clipboard.GetDataObject(); if (data == null) return;
  using (var dialog = new Form()) {
   dialog.Text = "Inhalte einfügen"; dialog.ClientSize = new Size(335, 145); dialog.StartPosition = FormStartPosition.CenterParent; dialog.FormBorderStyle = FormBorderStyle.FixedDialog; dialog.MaximizeBox = false; dialog.MinimizeBox = false; dialog.ShowInTaskbar = false; dialog.Font = cellFont; dialog.AutoScaleMode = AutoScaleMode.Dpi;
   var values = new RadioButton { Text = "Nur berechnete Werte", Location = new Point(14, 14), AutoSize = true, Checked = true };
   var formulas = new RadioButton { Text = "Zellinhalte einschließlich Formeln", Location = new Point(14, 46), AutoSize = true };
   var ok = new Button { Text = "Einfügen", Location = new Point(144, 99), Size = new Size(80, 29), DialogResult = DialogResult.OK };
   var cancel = new Button { Text = "Abbrechen", Location = new Point(230, 99), Size = new Size(92, 29), DialogResult = DialogResult.Cancel };
   FoxTheme.StyleButton(ok, true); FoxTheme.StyleButton(cancel, false);
   dialog.Controls.AddRange(new Control[] { values, formulas, ok, cancel }); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
   if (UiLanguage.Show(dialog, this) == DialogResult.OK) PasteData(data, values.Checked);
  }
 }
 void FormatByKeys() {
  FinishEdit(); using (var dialog = new Form()) {
   dialog.Text = "Zellen formatieren"; dialog.ClientSize = new Size(390, 172); dialog.StartPosition = FormStartPosition.CenterParent; dialog.FormBorderStyle = FormBorderStyle.FixedDialog; dialog.MaximizeBox = false; dialog.MinimizeBox = false; dialog.ShowInTaskbar = false; dialog.Font = cellFont; dialog.AutoScaleMode = AutoScaleMode.Dpi;
   var label = new Label { Text = "Zahlenformat der ausgewählten Zellen", Location = new Point(14, 15), AutoSize = true };
   var box = new ComboBox { Location = new Point(14, 41), Width = 360, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Zahlenformat" };
   // The list shows the format menu's item texts, and a chosen index is mapped to Files.Formats by
   // position, so both must keep the same order. A current format not found in Files.Formats gives
   // -1, which preselects the first entry.
   box.Items.AddRange(format.DropDownItems.Cast<ToolStripItem>().Select(item => item.Text).ToArray()); box.SelectedIndex = Math.Max(0, Array.IndexOf(Files.Formats, sheet.Read(CurrentKey).Format));
   var ok = new Button { Text = "Übernehmen", Location = new Point(156, 122), Size = new Size(110, 30), DialogResult = DialogResult.OK };
   var cancel = new Button { Text = "Abbrechen", Location = new Point(276, 122), Size = new Size(98, 30), DialogResult = DialogResult.Cancel };
   FoxTheme.StyleButton(ok, true); FoxTheme.StyleButton(cancel, false);
   dialog.Controls.AddRange(new Control[] { label, box, ok, cancel }); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
   if (UiLanguage.Show(dialog, this) == DialogResult.OK) { string chosen = Files.Formats[box.SelectedIndex]; FormatCells(cell => cell.Format = chosen); }
  }
 }
 /// <summary>
 /// Creates the per-measure accumulators for a column key on first use and reuses them afterwards.
 /// The empty key holds the totals across all columns.
 /// </summary>
 static PivotValue[] PivotCell(PivotGroup group, string column, int measures) {
  PivotValue[] cell;
  if (!group.Cells.TryGetValue(column, out cell)) { cell = Enumerable.Range(0, measures).Select(unused => new PivotValue()).ToArray(); group.Cells.Add(column, cell); }
  return cell;
 }
 /// <summary>
 /// Returns a grouping key and a display label. Empty or null values share the "blank" key. In
 /// month mode, a number shown in one of the two date formats is converted to a date, and a failed
 /// conversion keeps the number. Dates group under their year-month, such as 2024-03. Other values
 /// are keyed with their SortKind as a prefix, so equal text from different value kinds stays
 /// separate.
 /// </summary>
 Tuple<string, string> PivotLabel(int row, int column, bool month) {
  int key = Book.Key(row, column); object raw = calculator.Value(sheet, key);
  if (raw == null || raw is string && ((string)raw).Length == 0) return Tuple.Create("blank", "(Leer)");
  if (month && raw is double) { string format = sheet.Read(key).Format; if (format == "yyyy-MM-dd" || format == "dd.MM.yyyy") try { raw = Calculator.DateValue(raw); } catch (FormulaError) {} }
  if (month && raw is DateTime) { string label = ((DateTime)raw).ToString("yyyy-MM", Calculator.Culture); return Tuple.Create("month:" + label, label); }
  string text = Calculator.ScalarText(raw); return Tuple.Create(SortKind(raw) + ":" + text, text);
 }
 /// <summary>
 /// The area's top row is treated as the header and skipped, as are hidden rows. Group keys compare
 /// case-insensitively, so differently cased labels merge under the first label seen, and groups
 /// keep the order of their first appearance.
 /// </summary>
 PivotReport BuildPivotReport(CellArea area, int groupColumn, int columnGroup, int[] measures, bool month) {
  PivotReport report = new PivotReport(); Dictionary<string, PivotGroup> groups = new Dictionary<string, PivotGroup>(StringComparer.OrdinalIgnoreCase);
  for (int row = area.Top + 1; row <= area.Bottom; row++) {
   if (hiddenRows.Contains(row)) continue; Tuple<string, string> grouping = PivotLabel(row, groupColumn, false); PivotGroup group;
   if (!groups.TryGetValue(grouping.Item1, out group)) { groups.Add(grouping.Item1, group = new PivotGroup(grouping.Item2)); report.Groups.Add(group); }
   Tuple<string, string> header = columnGroup < 0 ? Tuple.Create("all", "") : PivotLabel(row, columnGroup, month);
   // A new column value beyond the 48th stops the whole build.
   if (!report.Headers.ContainsKey(header.Item1)) { if (report.Columns.Count >= 48) throw new InvalidOperationException("Die Pivot-Ansicht unterstützt bis zu 48 verschiedene Spaltenwerte."); report.Columns.Add(header.Item1); report.Headers.Add(header.Item1, header.Item2); }
   PivotValue[] cell = PivotCell(group, header.Item1, measures.Length), rowTotal = PivotCell(group, "", measures.Length), columnTotal = PivotCell(report.Total, header.Item1, measures.Length), total = PivotCell(report.Total, "", measures.Length);
   for (int i = 0; i < measures.Length; i++) {
    object value = calculator.Value(sheet, Book.Key(row, measures[i]));
    cell[i].Add(row, value); rowTotal[i].Add(row, value); columnTotal[i].Add(row, value); total[i].Add(row, value);
   }
  }
  // The +1 terms count the total row and total column, and 1L keeps the product in long. Example:
  // 100 groups, 2 columns and 3 measures give 101 × 3 × 3 = 909 cells, well inside the limit.
  if ((report.Groups.Count + 1L) * (report.Columns.Count + 1) * measures.Length > 30000) throw new InvalidOperationException("Die Pivot-Ansicht ist zu groß. Filtere die Quelldaten oder wähle weniger Gruppen.");
  // Sorts by display label in ordinal order. For year-month labels this order is chronological.
  if (month) report.Columns.Sort((a, b) => StringComparer.Ordinal.Compare(report.Headers[a], report.Headers[b]));
  return report;
 }
}
}
