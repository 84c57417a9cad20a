/*
 * Handles the console commands that show, list, manage, remove, create and edit sheet objects, and
 * keeps the formula bar, toolbar, title and status bar in step with the current cell. It also
 * carries cell editing, formatting, clipboard copy and paste, and undo and redo. Every cell edit
 * goes through ApplyCells: tables are grown, the whole change set is validated, history records
 * it, and RefreshData then recalculates and redraws before UpdateEditor reloads the formula bar.
 * UpdateEditor and CommitFormula share formulaCellKey and formulaDirty. FinishEdit runs before
 * each operation that reads cells, so text still pending in the grid editor or the formula bar is
 * committed first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace wellavel {
    internal sealed partial class Workspace : Form {
        /// <summary>
        /// Tries the object command patterns in a fixed order and returns a German message for the
        /// first one that matches. It returns null when the prompt fits none of them, and it
        /// reports bad input by throwing InvalidOperationException.
        /// </summary>
        private string RunObjectCommand(string prompt) {
            Match match = ObjectShow.Match(prompt);
            if (match.Success) {
                FinishEdit();
                string name = Unquote(match.Groups["name"].Value);
                SheetObjectKind kind = ConsoleObjectKind(match.Groups["type"].Value);
                // Lookup needs both the typed kind and a case-insensitive name; when names repeat,
                // the first object in sheet order wins.
                SheetObject target = sheet.Objects.FirstOrDefault(entry => entry.Kind == kind &&
                    string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase));
                if (target == null) throw new InvalidOperationException("„" + name + "“ wurde auf dem aktiven Blatt nicht gefunden. Gib „blattobjekte“ ein.");
                if (kind == SheetObjectKind.Chart) {
                    OpenChartPanel(target);
                    Activate();
                }
                else if (kind == SheetObjectKind.Pivot) ShowSavedPivot(target, ObjectArea(target), commandWindow ?? (IWin32Window)this);
                else {
                    // Keys are row * Book.Columns + column, so the division gives the start row;
                    // jumping into a row hidden by the filter is refused instead.
                    if (hiddenRows.Contains(target.Start / Book.Columns)) throw new InvalidOperationException("Die erste Zeile des Bereichs ist ausgeblendet.");
                    Go(target.Start);
                }
                return target.Name + " · " + ObjectArea(target);
            }
            if (string.Equals(prompt, "blattobjekte", StringComparison.OrdinalIgnoreCase)) {
                return sheet.Objects.Count == 0 ? "Auf diesem Blatt sind keine Objekte angelegt."
                    : string.Join(Environment.NewLine, sheet.Objects.Select(item => ObjectTypes[(int)item.Kind] + " · " + item.Name + " · " + ObjectArea(item)));
            }
            if (string.Equals(prompt, "blattobjekte bearbeiten", StringComparison.OrdinalIgnoreCase)) {
                ManageSheetObjects();
                return "Blattobjektverwaltung geschlossen.";
            }
            // Unlike the show command, removal matches by name alone, whatever the object's kind.
            match = Regex.Match(prompt, @"^entferne\s+blattobjekt\s+(?<name>.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (match.Success) {
                FinishEdit();
                string name = Unquote(match.Groups["name"].Value);
                SheetObject target = sheet.Objects.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
                if (target == null) throw new InvalidOperationException("Blattobjekt nicht gefunden. Gib „blattobjekte“ ein.");
                // Passing null as the replacement removes the object, and the reply tells the user
                // it can be undone.
                ReplaceSheetObject(target, null);
                return "„" + name + "“ entfernt. Mit „rückgängig“ kannst du die Änderung zurücknehmen.";
            }
            // Rewrites the long creation phrasing into the short form ObjectRange expects, e.g.
            // "baue eine pivot-tabelle Umsatz …" becomes "pivot Umsatz …".
            prompt = Regex.Replace(prompt, @"^(?:erstelle|baue)\s+(?:eine?\s+)?pivot(?:-tabelle)?\s+",
                "pivot ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            match = ObjectRange.Match(prompt);
            // Anything that still fails ObjectRange is not an object command, so null lets other
            // handlers try the prompt.
            if (!match.Success) return null;
            FinishEdit();
            CellArea area = ReadConsoleArea(match.Groups["area"].Value);
            SheetObjectKind kindToCreate = ConsoleObjectKind(match.Groups["type"].Value);
            string settings = match.Groups["settings"].Value;
            int option = 0;
            // Dropdown settings are stored as the parsed choice values joined by newlines.
            if (kindToCreate == SheetObjectKind.List) settings = string.Join("\n", ConsoleValues(settings));
            else if (kindToCreate == SheetObjectKind.Highlight) {
                // A leading ">" makes the highlight numeric: "> 10" is stored as "10" in
                // round-trip invariant form with Option 1. Any other text is stored unquoted with
                // Option 0.
                if (settings.StartsWith(">")) {
                    settings = CommandFilterNumber(settings.Substring(1).Trim())
                        .ToString("R", CultureInfo.InvariantCulture);
                    option = 1;
                }
                else settings = Unquote(settings);
            }
            else if (kindToCreate == SheetObjectKind.Chart) {
                string[] choices = { "säulen", "linien", "balken" };
                // Option is the index into the three chart words, so empty settings give 0; a word
                // not in the list gives -1 from FindIndex.
                option = settings.Length == 0 ? 0 : Array.FindIndex(choices, type => string.Equals(type, settings, StringComparison.OrdinalIgnoreCase));
            }
            else if (kindToCreate == SheetObjectKind.Pivot) {
                // Pivot settings are digits, commas and spaces for the fields, optionally followed
                // by "und" and an aggregation name. For example "2,3 und mittelwert" stores "2,3"
                // with Option 2.
                Match pivot = Regex.Match(settings, @"^(?<fields>[\d,\s]+)(?:\s+und\s+(?<mode>.+))?$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                // Empty pivot settings default to fields "1,2" with a sum. Non-empty text that
                // fails the pattern is kept unchanged with Option 0.
                if (settings.Length == 0) settings = "1,2";
                else if (pivot.Success) {
                    settings = pivot.Groups["fields"].Value.Trim();
                    switch (pivot.Groups["mode"].Value.Trim().ToLowerInvariant()) {
                        case "":
                        case "summe": break;
                        case "anzahl": option = 1; break;
                        case "mittelwert": option = 2; break;
                        case "minimum": option = 3; break;
                        case "maximum": option = 4; break;
                        default:
                            throw new InvalidOperationException("Erlaubte Pivot-Berechnungen: Summe, Anzahl, Mittelwert, Minimum und Maximum.");
                    }
                }
            }
            else if (settings.Length > 0) throw new InvalidOperationException("Für dieses Blattobjekt sind keine zusätzlichen Einstellungen erforderlich.");
            // The area's top-left and bottom-right corners become the object's Start and End keys.
            SheetObject definition = new SheetObject {
                Kind = kindToCreate, Name = Unquote(match.Groups["name"].Value),
                Start = Book.Key(area.Top, area.Left), End = Book.Key(area.Bottom, area.Right),
                Settings = settings, Option = option
            };
            // Only when the "edit" group matched is an existing object of the same kind and name
            // looked up. Without it, existing stays null and a new object is created.
            SheetObject existing = match.Groups["edit"].Success
                ? sheet.Objects.FirstOrDefault(item => item.Kind == kindToCreate
                    && string.Equals(item.Name, definition.Name, StringComparison.OrdinalIgnoreCase))
                : null;
            // Editing requires a target, so an edit of an unknown name fails instead of silently
            // creating one.
            if (match.Groups["edit"].Success && existing == null)
                throw new InvalidOperationException("Blattobjekt nicht gefunden. Gib „blattobjekte“ ein.");
            // A null first argument adds the definition; otherwise the found object is replaced by
            // it.
            ReplaceSheetObject(existing, definition);
            return ObjectTypes[(int)kindToCreate] + " „" + definition.Name + "“ für "
                + area + (existing == null ? " angelegt." : " geändert.");
        }

        /// <summary>
        /// Maps the German keyword to a kind. Any other word, including an empty group, falls
        /// through to NamedRange.
        /// </summary>
        private static SheetObjectKind ConsoleObjectKind(string type) {
            switch (type.ToLowerInvariant()) {
                case "tabelle": return SheetObjectKind.Table;
                case "diagramm": return SheetObjectKind.Chart;
                case "pivot": return SheetObjectKind.Pivot;
                case "dropdown": return SheetObjectKind.List;
                case "markiere": return SheetObjectKind.Highlight;
                default: return SheetObjectKind.NamedRange;
            }
        }
        /// <summary>
        /// Key of the grid's current cell, redirected to its merge anchor so a merged block is
        /// always addressed by its top-left cell. With no current cell it is key 0, row 0 and
        /// column 0.
        /// </summary>
        private int CurrentKey {
            get {
                return grid.CurrentCell == null
                    ? 0
                    : MergeAnchor(Book.Key(grid.CurrentCell.RowIndex, grid.CurrentCell.ColumnIndex));
            }
        }

        /// <summary>
        /// Loads the current cell into the address box and the formula bar, then refreshes the
        /// toolbar, command scope, headers, filter menu and status.
        /// </summary>
        private void UpdateEditor() {
            if (sheet == null) return;
            address.Text = Book.Address(CurrentKey);
            formulaCellKey = CurrentKey;
            // syncingFormula marks the text change below as programmatic; clearing formulaDirty in
            // finally keeps the reload from later counting as a user edit.
            syncingFormula = true;
            try {
                // A cell filled by another cell's spilled result is read-only and shows the
                // computed display text, because it has no formula of its own.
                formula.ReadOnly = calculator.IsSpillChild(sheet, formulaCellKey);
                formula.Text = formula.ReadOnly
                    ? calculator.Display(sheet, formulaCellKey)
                    : sheet.Read(formulaCellKey).Text;
            }
            finally {
                syncingFormula = false;
                formulaDirty = false;
            }
            RefreshToolbar();
            RefreshCommandScope();
            RefreshGridHeaders();
            RefreshFilterMenu();
            QueueStatus();
        }
        private void RefreshToolbar() {
            Cell cell = sheet.Read(CurrentKey);
            bold.Checked = cell.Bold;
            italic.Checked = cell.Italic;
            underline.Checked = cell.Underline;
            strike.Checked = cell.Strike;
            wrapText.Checked = cell.Wrap;
            // An index of 0 (the first format) and -1 (unknown format) both show "Standard". Other
            // indexes assume the dropdown items follow the order of Files.Formats.
            int index = Array.IndexOf(Files.Formats, cell.Format);
            format.Text = index <= 0 ? UiLanguage.Text("Standard") : format.DropDownItems[index].Text;
            undo.Enabled = history.CanUndo; redo.Enabled = history.CanRedo;
            // The title comes from the saved path, then the imported file name, then a default,
            // with a marker appended while history reports unsaved changes.
            title.Text = (Path.GetFileNameWithoutExtension(path ?? importedFilename) ?? UiLanguage.Text("Neue Arbeitsmappe"))
                + (history.Dirty ? "  •  " + UiLanguage.Text("Ungespeichert") : "");
            Text = title.Text + (License.DemoBuild ? " — wellavel Demo" : " — wellavel");
        }
        /// <summary>
        /// Merges bursts of requests into one UpdateStatus on the next message loop pass.
        /// BeginInvoke needs a window handle, and the IsDisposed check covers a form closed before
        /// the callback runs.
        /// </summary>
        private void QueueStatus() {
            if (!IsHandleCreated || statusPending) return;
            statusPending = true;
            BeginInvoke((Action)(() => {
                statusPending = false;
                if (!IsDisposed) UpdateStatus();
            }));
        }
        private void UpdateStatus() {
            if (sheet == null) return;
            // While the format painter holds captured formats, its hint replaces the normal status
            // line.
            if (capturedFormats != null) { status.Text = FormatPainterHint; return; }
            int count = SelectedCellCount();
            string message = sheet.Name + "    │    " + Book.Address(CurrentKey);
            if (count > 1) message += "    │    " + count.ToString("N0") + " Zellen ausgewählt";
            // Sum and average are computed only for selections of 2 to 2,000 cells. Non-numeric
            // values are dropped by OfType<double>: for 2, "x" and 4 the line reads Summe 6,
            // Mittelwert 3.
            if (count > 1 && count <= 2000) {
                List<double> numbers = Selection().Select(key => calculator.Value(sheet, key)).OfType<double>().ToList();
                if (numbers.Count > 0) message += "    │    Summe " + numbers.Sum().ToString("G10")
                        + "    │    Mittelwert " + numbers.Average().ToString("G10");
            }
            if (filters.ContainsKey(sheet)) message += "    │    Filter · " + hiddenRows.Count.ToString("N0") + " Zeilen ausgeblendet";
            if (sheet.Objects.Any(item => item.Kind == SheetObjectKind.List && item.Contains(CurrentKey))) {
                message += "    │    Auswahlliste · Alt+↓";
            }
            status.Text = message;
        }
        /// <summary>
        /// Writes the formula bar back to formulaCellKey, the cell captured by the last
        /// UpdateEditor, not necessarily the current cell. Unchanged text is skipped, so no empty
        /// undo entry is made.
        /// </summary>
        private void CommitFormula() {
            if (updating || sheet == null || !formulaDirty || formula.ReadOnly) return;
            // Cleared before ChangeText so that its nested UpdateEditor and any re-entry do not
            // commit the same text twice.
            formulaDirty = false;
            if (formula.Text != sheet.Read(formulaCellKey).Text) ChangeText(formulaCellKey, formula.Text);
        }
        private void FormulaKey(object sender, KeyEventArgs e) {
            // Enter commits the edit; Escape reloads the cell from the sheet, which discards
            // whatever was typed.
            if (e.KeyCode == Keys.Return) { CommitFormula(); grid.Focus(); e.SuppressKeyPress = true; }
            if (e.KeyCode == Keys.Escape) { UpdateEditor(); grid.Focus(); e.SuppressKeyPress = true; }
        }
        private void AddressKey(object sender, KeyEventArgs e) {
            if (e.KeyCode != Keys.Return && e.KeyCode != Keys.Escape) return;
            if (e.KeyCode == Keys.Return) {
                // An unparsable address beeps and leaves the text selected so it can be retyped.
                if (!Book.TryAddress(address.Text.Trim(), out int key)) {
                    SystemSounds.Beep.Play(); address.SelectAll(); e.SuppressKeyPress = true; return;
                }
                // Filtered-out rows are refused, since the grid cannot show a cell in a hidden
                // row.
                if (hiddenRows.Contains(key / Book.Columns)) {
                    status.Text = "Diese Zeile ist durch den Filter ausgeblendet.";
                    address.SelectAll(); e.SuppressKeyPress = true; return;
                }
                Go(key);
            } else address.Text = Book.Address(CurrentKey);
            grid.Focus(); e.SuppressKeyPress = true;
        }
        private void FocusAddress() { FinishEdit(); address.Focus(); address.SelectAll(); }
        /// <summary>
        /// Moves to a key by clearing both selection systems first. The grid indexer takes column
        /// then row, hence modulo before division.
        /// </summary>
        private void Go(int key) {
            ClearManagedSelection(); grid.ClearSelection();
            grid.CurrentCell = grid[key % Book.Columns, key / Book.Columns];
            // Mono can stop a long scroll short of the cell; a second move brings it on screen.
            if (!grid.CurrentCell.Displayed) grid.CurrentCell = grid[key % Book.Columns, key / Book.Columns];
            // UpdateEditor runs last so the formula bar and status describe the new cell.
            grid.CurrentCell.Selected = true; UpdateEditor();
        }
        /// <summary>
        /// Edits a copy so the cell keeps its formatting and the sheet's own cell stays untouched
        /// until ApplyCells runs; null text is stored as an empty string.
        /// </summary>
        private void ChangeText(int key, string text) {
            Cell cell = sheet.Read(key).Copy();
            cell.Text = text ?? "";
            Guard(() => ApplyCells(new Dictionary<int, Cell> { { key, cell } }));
            UpdateEditor();
        }
        /// <summary>
        /// Checks the whole change set before anything is applied, so a failure leaves the sheet
        /// unchanged. updatedObjects carries tables grown by this same edit into the dropdown
        /// check.
        /// </summary>
        private void ValidateCellChanges(Dictionary<int, Cell> changes,
            List<SheetObject> updatedObjects = null) {
            // The cell limit counts populated cells in every sheet of the book, not only the
            // active one.
            int populated = book.Sheets.Sum(s => s.Cells.Count);
            foreach (KeyValuePair<int, Cell> pair in changes) {
                // Only text changes are policed here, so formatting may still be applied to
                // non-anchor cells of a merged range.
                if (MergeAnchor(pair.Key) != pair.Key && pair.Value.Text != sheet.Read(pair.Key).Text)
                    throw new InvalidOperationException("Bearbeite die linke obere Zelle des verbundenen Bereichs.");
                bool stored = sheet.Cells.ContainsKey(pair.Key);
                if (pair.Value.Text != sheet.Read(pair.Key).Text && calculator.IsSpillChild(sheet, pair.Key)) {
                    throw new InvalidOperationException("Edit the formula at the top-left of the spilled range.");
                }
                if (pair.Value.Text != sheet.Read(pair.Key).Text)
                    CheckListValue(sheet, pair.Key, pair.Value.Text, updatedObjects);
                if (pair.Value.Text.Length > 32767) throw new InvalidOperationException("A cell cannot exceed 32,767 characters.");
                // A stored cell that becomes empty frees a slot and a new non-empty cell takes
                // one. With 249,999 cells in the book and two values pasted into empty cells the
                // count reaches 250,001, and the check below rejects it against CellLimit.
                if (stored && pair.Value.Empty) populated--;
                if (!stored && !pair.Value.Empty) populated++;
            }
            if (populated > CellLimit) throw new InvalidOperationException("The workbook is limited to 250,000 populated cells.");
        }
        private void ApplyCells(Dictionary<int, Cell> changes) {
            // Growing a Table is part of the same Undo entry as its cell edit.
            List<SheetObject> grown = GrowTables(changes);
            ValidateCellChanges(changes, grown);
            // The wrapped-cell index is rebuilt only when some cell wraps before or after the
            // change; otherwise only a row layout pass is queued.
            bool updateWrapIndex = changes.Any(pair => pair.Value.Wrap || sheet.Read(pair.Key).Wrap);
            // The views are refreshed only when history.Edit returns true.
            if (history.Edit(sheet, changes, grown)) RefreshData(updateWrapIndex);
        }
        /// <summary>
        /// Recalculates, drops the cached command context, refreshes an open command preview,
        /// redraws, relays out wrapped rows, reloads the editor and queues the filter.
        /// </summary>
        private void RefreshData(bool updateWrapIndex = true) {
            calculator.Refresh();
            commandContextValid = false;
            if (commandInput.TextLength > 0) UpdateCommandPreview();
            // A formula change may replace an open chart with another one or remove it.
            if (displayedChart != null && !sheet.Objects.Contains(displayedChart)) {
                // The open chart is matched again by name among the rebuilt objects; if it cannot
                // be reopened the panel closes rather than showing stale data.
                SheetObject replacement = sheet.Objects.FirstOrDefault(item =>
                    item.Kind == SheetObjectKind.Chart && item.Name == displayedChart.Name);
                if (replacement == null) CloseChartPanel();
                else {
                    try { OpenChartPanel(replacement); }
                    catch (InvalidOperationException) { CloseChartPanel(); }
                }
            }
            grid.Invalidate();
            if (updateWrapIndex) RefreshWrappedCells();
            else QueueWrappedRowLayout();
            UpdateEditor();
            QueueFilter();
        }
        /// <summary>
        /// Returns the keys of visible selected cells. A full-column selection yields every visible
        /// row below OperationLimit in that column and skips the limit check.
        /// </summary>
        private List<int> Selection(int limit = OperationLimit) {
            if (fullColumn >= 0) return Enumerable.Range(0, OperationLimit)
                .Where(row => !hiddenRows.Contains(row))
                .Select(row => Book.Key(row, fullColumn)).ToList();
            if (SelectedCellCount() > limit)
                throw new InvalidOperationException("Der Bereich darf höchstens "
                    + limit.ToString("N0") + " Zellen umfassen.");
            if (largeSelection != null) {
                CellArea area = largeSelection.Value;
                // A large selection is held as a rectangle rather than as grid cells; it is
                // expanded row by row, leaving out hidden rows.
                return Enumerable.Range(area.Top, area.Bottom - area.Top + 1)
                    .Where(row => !hiddenRows.Contains(row))
                    .SelectMany(row => Enumerable.Range(area.Left, area.Right - area.Left + 1)
                        .Select(col => Book.Key(row, col))).ToList();
            }
            List<int> selected = grid.SelectedCells.Cast<DataGridViewCell>()
                .Where(cell => !hiddenRows.Contains(cell.RowIndex))
                .Select(cell => Book.Key(cell.RowIndex, cell.ColumnIndex)).ToList();
            // With nothing selected the current cell is used, so callers always receive at least
            // one key.
            if (selected.Count == 0) selected.Add(CurrentKey);
            return selected;
        }
        private void FormatCells(Action<Cell> formatCell) {
            FinishEdit();
            Dictionary<int, Cell> changes = new Dictionary<int, Cell>();
            // Each merged block is reduced to its anchor and deduplicated, so it is formatted
            // once, through its top-left cell.
            foreach (int key in Selection().Select(MergeAnchor).Distinct()) {
                Cell cell = sheet.Read(key).Copy();
                formatCell(cell);
                changes.Add(key, cell);
            }
            ApplyCells(changes);
            grid.Focus();
        }
        private void ToggleBold() {
            ToggleTextStyle(1);
        }
        /// <summary>
        /// The current cell alone decides the direction for the whole selection. If flag 1 is clear
        /// there, every cell gets it; if it is set, every cell loses it.
        /// </summary>
        private void ToggleTextStyle(int flag) {
            bool enabled = (sheet.Read(CurrentKey).TextStyle & flag) == 0;
            FormatCells(cell => cell.TextStyle = enabled ? cell.TextStyle | flag : cell.TextStyle & ~flag);
        }
        /// <summary>
        /// Empties only the text, so formatting stays and the clear is one undoable edit.
        /// </summary>
        private void Clear() { FormatCells(c => c.Text = ""); }
        private void Copy(bool cut) {
            FinishEdit();
            // A cut is committed only after the clipboard accepts the data.
            int copied; Clipboard.SetDataObject(CreateCopyData(cut, out copied), true, 5, 40);
            if (cut) Clear();
            else status.Text = string.Format(UiLanguage.Text("{0} Zellen kopiert"), copied.ToString("N0"));
        }
        /// <summary>
        /// Builds four clipboard formats over the bounding box of the selection: displayed text,
        /// raw formula text, values and formatting tokens. Cells inside the box but not selected
        /// become empty fields, so the rows stay rectangular.
        /// </summary>
        private DataObject CreateCopyData(bool cut, out int copied) {
            HashSet<int> keys = new HashSet<int>(Selection());
            int firstRow = keys.Min(k => k / Book.Columns), lastRow = keys.Max(k => k / Book.Columns);
            int firstCol = keys.Min(k => k % Book.Columns), lastCol = keys.Max(k => k % Book.Columns);
            // The limit applies to the bounding box, not to the count of selected cells: two cells
            // at rows 0 and 999 and columns 0 and 200 span 201,000 cells.
            if ((lastRow - firstRow + 1) * (lastCol - firstCol + 1) > OperationLimit)
                throw new InvalidOperationException("The copy area exceeds 100,000 cells.");
            List<string> rows = new List<string>(), rawRows = new List<string>();
            List<string> valueRows = new List<string>();
            StringBuilder internalFormatting = new StringBuilder();
            long clipboardLength = 0;
            for (int row = firstRow; row <= lastRow; row++) {
                List<string> cells = new List<string>();
                List<string> rawCells = new List<string>();
                List<string> valueCells = new List<string>();
                for (int col = firstCol; col <= lastCol; col++) {
                    int key = Book.Key(row, col);
                    bool selected = keys.Contains(key);
                    cells.Add(Delimited.Quote(selected ? calculator.Display(sheet, key) : "", '\t'));
                    valueCells.Add(Delimited.Quote(selected ? SnapshotText(calculator.Value(sheet, key)) : "", '\t'));
                    string rawText = "";
                    if (selected) {
                        Cell cell = sheet.Read(key); rawText = cell.Text; internalFormatting.Append(EncodeCellFormat(cell));
                        int spillOwner = calculator.SpillOwner(sheet, key);
                        // A spilled cell copied without its owner formula cannot be rebuilt on
                        // paste, so its value is stored as a literal. Text and error values get a
                        // leading apostrophe.
                        if (spillOwner >= 0 && !keys.Contains(spillOwner)) {
                            object value = calculator.Value(sheet, key);
                            rawText = value is string ? "'" + (string)value
                                : value is FormulaError ? "'" + Calculator.ScalarText(value) : Calculator.ScalarText(value);
                        }
                    } else internalFormatting.Append("----------");
                    rawCells.Add(Delimited.Quote(rawText, '\t'));
                    // Adds an allowance of 6 characters per cell for separators, so the 16,000,000
                    // limit is checked as the rows are built rather than after.
                    clipboardLength += cells[cells.Count - 1].Length + rawCells[rawCells.Count - 1].Length
                        + valueCells[valueCells.Count - 1].Length + 6;
                    if (clipboardLength > 16000000) throw new InvalidOperationException("The selected text exceeds the clipboard size limit.");
                }
                rows.Add(string.Join("\t", cells)); rawRows.Add(string.Join("\t", rawCells));
                valueRows.Add(string.Join("\t", valueCells));
            }
            DataObject data = new DataObject();
            data.SetData(DataFormats.UnicodeText, string.Join("\r\n", rows));
            data.SetData("Cellwork.RawText.v1", false, string.Join("\r\n", rawRows));
            data.SetData("Cellwork.Values.v1", false, string.Join("\r\n", valueRows));
            data.SetData(FormattingClipboardFormat, false, internalFormatting.ToString());
            copied = keys.Count;
            // Only a copy records its top-left source address, which PasteData uses to shift
            // relative references; a cut pastes formulas unshifted.
            if (!cut) data.SetData("Cellwork.SourceCell.v1", false, Book.Address(Book.Key(firstRow, firstCol)));
            return data;
        }
        private void Paste() {
            FinishEdit();
            PasteData(Clipboard.GetDataObject());
        }
        private void PasteValues() {
            FinishEdit();
            PasteData(Clipboard.GetDataObject(), true);
        }
        /// <summary>
        /// Prefers the program's own raw or values format and falls back to plain Unicode text.
        /// Formatting is applied only on a full raw paste, and is dropped when its length is too
        /// large or not a whole number of tokens.
        /// </summary>
        private void PasteData(IDataObject data, bool valuesOnly = false) {
            if (data == null) return;
            string raw = data.GetData(valuesOnly ? "Cellwork.Values.v1" : "Cellwork.RawText.v1", false) as string;
            string format = valuesOnly || raw == null ? null : ReadClipboardFormat(data);
            if (format != null && (format.Length > 1000000 || format.Length % FormatTokenLength != 0)) format = null;
            string text = raw ?? data.GetData(DataFormats.UnicodeText) as string;
            if (string.IsNullOrEmpty(text)) return;
            if (text.Length > 16000000) throw new InvalidOperationException("The clipboard content exceeds 16 million characters.");
            Dictionary<int, Cell> changes = new Dictionary<int, Cell>();
            int row = CurrentKey / Book.Columns, left = CurrentKey % Book.Columns, target = row;
            int source = 0;
            // Formulas are moved only when the source address is readable. Copying from B2 and
            // pasting at D5 gives rowDelta 3 and colDelta 2.
            bool internalCopy = !valuesOnly && raw != null
                && Book.TryAddress(data.GetData("Cellwork.SourceCell.v1", false) as string, out source);
            int rowDelta = 0, colDelta = 0;
            if (internalCopy) {
                rowDelta = row - source / Book.Columns;
                colDelta = left - source % Book.Columns;
            }
            using (var reader = Delimited.Read(new StringReader(text), '\t').GetEnumerator()) {
                if (!reader.MoveNext()) return;
                List<string> firstRow = reader.Current;
                bool more = reader.MoveNext();
                // A single value pasted onto a multi-cell selection fills every selected cell,
                // each shifted by its own offset from the source and each taking format token 0.
                if (firstRow.Count == 1 && !more && SelectedCellCount() > 1) {
                    foreach (int key in Selection()) {
                        int targetRow = key / Book.Columns, targetCol = key % Book.Columns;
                        changes.Add(key, PasteCell(key, firstRow[0], raw != null,
                            internalCopy ? targetRow - source / Book.Columns : 0,
                            internalCopy ? targetCol - source % Book.Columns : 0, format, 0));
                    }
                } else {
                    // Otherwise the block is laid down row by row from the current cell, one
                    // target row per clipboard line.
                    AddPasteRow(firstRow, target++, left, raw != null, rowDelta, colDelta, changes, format);
                    while (more) {
                        AddPasteRow(reader.Current, target++, left, raw != null, rowDelta, colDelta, changes, format);
                        more = reader.MoveNext();
                    }
                }
            }
            ApplyCells(changes);
            grid.Focus();
        }
        /// <summary>
        /// Adds one clipboard row at the given grid row, checking the grid width, the row limit,
        /// the running change count and filtered rows before any cell of the row is added.
        /// </summary>
        private void AddPasteRow(List<string> values, int row, int left,
            bool internalText, int rowDelta, int colDelta,
            Dictionary<int, Cell> changes, string formatting) {
            if (row >= OperationLimit || left + values.Count > Book.Columns || changes.Count + values.Count > OperationLimit) {
                throw new InvalidOperationException("The paste area exceeds the grid or the 100,000 cell operation limit.");
            }
            if (hiddenRows.Contains(row))
                throw new InvalidOperationException("The paste would touch a filtered-out row. Clear the filter to paste across it.");
            for (int i = 0; i < values.Count; i++) {
                int key = Book.Key(row, left + i);
                // changes.Count is the cell's position in the whole paste, counted across rows,
                // and is used as its formatting token index.
                changes.Add(key, PasteCell(key, values[i], internalText, rowDelta, colDelta, formatting, changes.Count));
            }
        }
        /// <summary>
        /// Starts from a copy of the target cell so its formatting stays unless clipboard
        /// formatting overrides it. Internal text has its references moved; outside text goes
        /// through the CSV input conversion.
        /// </summary>
        private Cell PasteCell(int key, string text, bool internalText, int rowDelta, int colDelta, string formatting, int formatIndex) {
            Cell cell = sheet.Read(key).Copy();
            cell.Text = internalText
                ? Book.MoveFormula(text, rowDelta, colDelta)
                : Files.CsvInput(text);
            ApplyClipboardFormat(cell, formatting, formatIndex);
            return cell;
        }
        /// <summary>
        /// Commits the grid editor before the formula bar; if the grid rejects its edit, the
        /// calling operation stops with an exception.
        /// </summary>
        private void FinishEdit() {
            if (grid.IsCurrentCellInEditMode && !grid.EndEdit())
                throw new InvalidOperationException("The current cell edit could not be committed.");
            CommitFormula();
        }
        /// <summary>
        /// Pending edits are committed first so undo and redo act on the latest state.
        /// </summary>
        private void RunHistory(bool forward) {
            FinishEdit();
            if (forward) history.Redo(); else history.Undo();
            // Undo can remove the active sheet, so the first sheet is selected; otherwise the tabs
            // are rebuilt to match the restored book.
            if (!book.Sheets.Contains(sheet)) SelectSheet(book.Sheets[0]);
            else RebuildTabs();
            RefreshData();
            grid.Focus();
        }
    }
}
