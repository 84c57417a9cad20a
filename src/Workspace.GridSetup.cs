/*
 * Sets up the worksheet grid as a virtual-mode DataGridView: cell text is computed by the
 * calculator on demand, and committed edits go back through ChangeText. It also wires the grid's
 * mouse, edit, menu and paint events. Data cells are custom-painted only when they have borders,
 * preview edges or the cursor, and the headers of the current row and column get a mint fill and a
 * copper edge. A plain left press records dragStart and dragEnd, and moves with the button held
 * select the rectangle between them. RefreshGridHeaders repaints the headers whose highlight
 * moved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace wellavel {
    internal sealed partial class Workspace: Form {
        void SetUpGrid() {
            // The format painter handles the key first; GridShortcut only sees keys it declined,
            // because || short-circuits on true.
            grid.Shortcut = key => HandleFormatPainterKey(key) || GridShortcut(key);
            grid.EditorShortcut = SpreadsheetEditorShortcut;
            grid.Dock = DockStyle.Fill;
            grid.Margin = Padding.Empty;
            // In virtual mode the grid stores no values: CellValueNeeded supplies what is shown
            // and CellValuePushed receives what the user commits.
            grid.VirtualMode = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            // The grid's own clipboard copy is off; cutting and copying go through Copy in the
            // context menu below.
            grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable;
            grid.EditMode = DataGridViewEditMode.EditOnKeystroke;
            grid.BackgroundColor = FoxTheme.Surface; grid.GridColor = Line;
            grid.BorderStyle = BorderStyle.None; grid.EnableHeadersVisualStyles = false;
            grid.RowHeadersWidth = 68; grid.ColumnHeadersHeight = 32; grid.RowTemplate.Height = DefaultRowHeight;
            grid.Name = "WorksheetGrid";
            grid.AccessibleName = "Tabellenraster";
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle {
                Alignment = DataGridViewContentAlignment.MiddleCenter, ForeColor = Muted, BackColor = Paper,
                SelectionForeColor = FoxTheme.SelectionInk, SelectionBackColor = Mint, Font = boldFont };
            // Row headers start from a clone, so later changes to one header style do not leak
            // into the other.
            grid.RowHeadersDefaultCellStyle = grid.ColumnHeadersDefaultCellStyle.Clone();
            grid.DefaultCellStyle = new DataGridViewCellStyle {
                Font = cellFont, ForeColor = Ink, BackColor = FoxTheme.Surface,
                SelectionForeColor = FoxTheme.SelectionInk, SelectionBackColor = Mint,
                Padding = new Padding(5,0,5,0) };
            DataGridViewColumn[] cols = new DataGridViewColumn[Book.Columns];
            // Sorting is disabled so that a column header click only selects the column through
            // SelectHeader.
            for (int c=0;c<Book.Columns;c++) cols[c] = new DataGridViewTextBoxColumn {
                CellTemplate = new SpreadsheetCell(), HeaderText = Book.Column(c),
                Width = 108, SortMode = DataGridViewColumnSortMode.NotSortable,
                MaxInputLength = 32767 };
            grid.Columns.AddRange(cols);
            // The row count is fixed at OperationLimit; virtual mode creates no per-row data for
            // these rows.
            grid.RowCount = OperationLimit;
            grid.CellPainting += PaintCell;
            grid.CellClick += (sender,e) => {
                // Header clicks, clicks with a modifier key and clicks with no sheet loaded are
                // ignored.
                if (e.RowIndex < 0 || e.ColumnIndex < 0 || Control.ModifierKeys != Keys.None || sheet == null) return;
                int key = Book.Key(e.RowIndex, e.ColumnIndex), anchor = MergeAnchor(key);
                // A click on a covered part of a merged range jumps to the range's anchor; anchor
                // / Book.Columns is taken as the anchor's row, and the jump is skipped when that
                // row is hidden.
                if (key != anchor && !hiddenRows.Contains(anchor / Book.Columns)) Go(anchor);
            };
            grid.RowHeaderMouseClick += (sender,e) => {
                if (e.Button == MouseButtons.Left) Guard(() => SelectHeader(e.RowIndex, -1));
            };
            grid.ColumnHeaderMouseClick += (sender,e) => {
                if (e.Button == MouseButtons.Left) Guard(() => SelectHeader(-1, e.ColumnIndex));
            };
            // Scrolling, resizing, column width changes and the first showing of the form only
            // queue the wrapped-row layout rather than running it inside the handler.
            grid.Scroll += (sender,e) => QueueWrappedRowLayout();
            grid.SizeChanged += (sender,e) => QueueWrappedRowLayout();
            grid.ColumnWidthChanged += (sender,e) => QueueWrappedRowLayout();
            Shown += (sender,e) => QueueWrappedRowLayout();
            grid.CellValueNeeded += (sender,e) => { if (sheet != null) e.Value = calculator.Display(sheet, Book.Key(e.RowIndex,e.ColumnIndex)); };
            grid.CellFormatting += FormatDisplay;
            grid.CellBeginEdit += (sender,e) => {
                if (sheet == null) return;
                int key = Book.Key(e.RowIndex, e.ColumnIndex);
                // Editing is refused for covered merged cells and spill children, so only anchors
                // and ordinary cells open an editor.
                e.Cancel = MergeAnchor(key) != key || calculator.IsSpillChild(sheet, key);
                if (!e.Cancel) CaptureEntrySelection();
            };
            // Only during BeginExplicitEdit is the editor text replaced by the cell's stored text,
            // with the caret placed at the end; an edit started by a keystroke keeps what the grid
            // put there.
            grid.EditingControlShowing += (sender,e) => { TextBox box = e.Control as TextBox; if (explicitEdit && box != null) { box.Text = sheet.Read(CurrentKey).Text; box.SelectionStart = box.TextLength; } };
            // entrySelection, captured when the edit began, is dropped however the edit ends.
            grid.CellEndEdit += (sender,e) => { entrySelection = null; QueueFilter(); };
            // While suppressGridPush is set, values the grid pushes are not passed to ChangeText.
            grid.CellValuePushed += (sender,e) => { if (!suppressGridPush) ChangeText(Book.Key(e.RowIndex,e.ColumnIndex), Convert.ToString(e.Value)); };
            // Programmatic moves under updating are skipped; otherwise a pending formula is
            // committed before the editor shows the new cell.
            grid.CurrentCellChanged += (sender,e) => { if (updating) return; ClearManagedSelection(); CommitFormula(); UpdateEditor(); };
            grid.SelectionChanged += (sender,e) => { if (!updating) QueueStatus(); };
            grid.CellMouseUp += (sender,e) => {
                // With captured formats, releasing the left button over a cell applies them to the
                // current selection.
                if (capturedFormats != null && e.Button == MouseButtons.Left && e.RowIndex >= 0 && e.ColumnIndex >= 0)
                    Guard(PaintSelectedFormats);
            };
            // Mono selects nothing by dragging: with the left button held, the rectangle from the
            // pressed cell to the cell under the pointer is selected.
            grid.MouseDown += (sender,e) => dragStart = -1; // A press on a header starts no drag.
            grid.CellMouseMove += (sender,e) => {
                if (e.Button != MouseButtons.Left || dragStart < 0 || e.RowIndex < 0 || e.ColumnIndex < 0) return;
                int key = Book.Key(e.RowIndex, e.ColumnIndex);
                // The selection is rebuilt only when the pointer enters a different cell; dragEnd
                // remembers the last one so repeated moves within a cell do nothing.
                if (key != dragEnd) { dragEnd = key; Guard(() => SelectKeyboardArea(new CellArea(dragStart, key))); }
            };
            grid.CellDoubleClick += (sender,e) => {
                // While the format painter holds captured formats, a double-click does not open an
                // editor.
                if (capturedFormats == null && e.RowIndex >= 0 && e.ColumnIndex >= 0) BeginExplicitEdit();
            };
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Ausschneiden", null, (sender,e) => Guard(() => Copy(true)));
            menu.Items.Add("Kopieren", null, (sender,e) => Guard(() => Copy(false)));
            menu.Items.Add("Einfügen", null, (sender,e) => Guard(Paste));
            menu.Items.Add("Nur Werte einfügen", null, (sender,e) => Guard(PasteValues));
            ToolStripItem choices = menu.Items.Add("Zellwert auswählen", null, (sender,e) => Guard(() => ShowCellChoices()));
            // The cell-value choice item appears only when the current cell lies inside a list
            // object.
            menu.Opening += (sender,e) => choices.Visible = sheet != null && sheet.Objects.Any(item => item.Kind == SheetObjectKind.List && item.Contains(CurrentKey));
            ToolStripMenuItem styles = new ToolStripMenuItem("Textstil");
            AddMenuItem(styles, "Kursiv", "Ctrl+I", () => ToggleTextStyle(2));
            AddMenuItem(styles, "Unterstreichen", "Ctrl+U", () => ToggleTextStyle(4));
            AddMenuItem(styles, "Durchstreichen", "Ctrl+5", () => ToggleTextStyle(8));
            menu.Items.Add(styles);
            menu.Items.Add("Textumbruch umschalten", null, (sender,e) => Guard(ToggleWrapText));
            menu.Items.Add("Inhalt löschen", null, (sender,e) => Guard(Clear));
            grid.ContextMenuStrip = menu;
            grid.CellMouseDown += (sender,e) => {
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                if (e.Button == MouseButtons.Left) {
                    // A plain press starts a new selection, which Shift+arrows and dragging extend;
                    // a press with a modifier starts no drag.
                    if (Control.ModifierKeys == Keys.None) { keyAnchor = -1; dragStart = dragEnd = Book.Key(e.RowIndex, e.ColumnIndex); }
                    ClearManagedSelection(); QueueStatus(); return;
                }
                // A right click inside the managed selection keeps it; otherwise an unselected
                // cell becomes current so the menu acts on it.
                if (e.Button != MouseButtons.Right || IsManagedSelection(e.RowIndex, e.ColumnIndex)) return;
                if (!grid[e.ColumnIndex, e.RowIndex].Selected)
                    Go(Book.Key(e.RowIndex, e.ColumnIndex));
            };
        }
        /// <summary>
        /// A value of -1 means no drag is in progress.
        /// </summary>
        int dragStart = -1, dragEnd = -1;
        void PaintCell(object sender, DataGridViewCellPaintingEventArgs e) {
            bool rowHeader = e.ColumnIndex == -1 && e.RowIndex >= 0;
            bool columnHeader = e.RowIndex == -1 && e.ColumnIndex >= 0;
            if (rowHeader || columnHeader) {
                // A header counts as current when its row or column matches the current cell.
                bool current = rowHeader ? grid.CurrentCellAddress.Y == e.RowIndex : grid.CurrentCellAddress.X == e.ColumnIndex;
                // Column headers that are not current keep default painting; row headers are
                // always drawn here, since their number labels are drawn below.
                if (!current && columnHeader) return;
                e.Paint(e.ClipBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border);
                // The fill area is inset by 2 pixels horizontally and 1 vertically, and skipped if
                // nothing remains.
                Rectangle r = Rectangle.Inflate(e.CellBounds, -2, -1);
                if (current && r.Width > 0 && r.Height > 0) {
                    using (SolidBrush brush=new SolidBrush(Mint)) e.Graphics.FillRectangle(brush, r);
                    // Highlight the edge shared with the spreadsheet cursor: right for rows, bottom for columns.
                    using (Pen accent=new Pen(FoxTheme.Copper,2)) {
                        if (rowHeader) e.Graphics.DrawLine(accent, r.Right-1, r.Top, r.Right-1, r.Bottom);
                        else e.Graphics.DrawLine(accent, r.Left, r.Bottom-1, r.Right, r.Bottom-1);
                    }
                }
                // Row labels are 1-based: row index 0 shows "1".
                string label = rowHeader ? (e.RowIndex + 1).ToString() : Book.Column(e.ColumnIndex);
                TextRenderer.DrawText(e.Graphics, label, boldFont, r, current ? FoxTheme.SelectionInk : Muted, TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                e.Handled = true;
            } else if (sheet != null && e.RowIndex >= 0 && e.ColumnIndex >= 0) {
                // When PaintMergedCell draws the cell, nothing else is painted for it.
                if (PaintMergedCell(e)) {
                    e.Handled = true;
                    return;
                }
                Cell style; int borders = sheet.Cells.TryGetValue(Book.Key(e.RowIndex,e.ColumnIndex), out style) ? style.Borders : 0;
                int previewEdges = previewAreas.Count == 0 ? 0 : CommandPreviewEdges(e.RowIndex, e.ColumnIndex);
                // Cells without borders, preview edges or the cursor fall back to default
                // painting, which keeps most cells on the fast path.
                if (borders == 0 && previewEdges == 0 && grid.CurrentCellAddress != new Point(e.ColumnIndex, e.RowIndex)) return;
                e.Paint(e.ClipBounds, e.PaintParts);
                PaintBorders(e.Graphics, e.CellBounds, borders); PaintCommandPreviewEdges(e.Graphics, e.CellBounds, previewEdges);
                if (grid.CurrentCellAddress == new Point(e.ColumnIndex, e.RowIndex)) {
                    // The 2-pixel pen is inset by 1 and shortened by 3 so it stays inside the
                    // cell; a 108-pixel cell gets a 105-pixel-wide rectangle starting at X+1.
                    using (Pen pen=new Pen(FoxTheme.Copper,2)) e.Graphics.DrawRectangle(pen,e.CellBounds.X+1,e.CellBounds.Y+1,e.CellBounds.Width-3,e.CellBounds.Height-3);
                }
                e.Handled = true;
            }
        }
        void FormatDisplay(object sender, DataGridViewCellFormattingEventArgs e) {
            if (sheet == null || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            // style stays null when the key has no entry in sheet.Cells; the lines below check for
            // that before reading it.
            int key = Book.Key(e.RowIndex,e.ColumnIndex); Cell style; sheet.Cells.TryGetValue(key, out style);
            object value = calculator.Value(sheet, key);
            e.CellStyle.Alignment = CellAlignment(style, value);
            e.CellStyle.ForeColor = value is FormulaError ? FoxTheme.Error : Ink;
            e.CellStyle.Font = CellFont(style == null ? 0 : style.TextStyle);
            e.CellStyle.WrapMode = style != null && style.Wrap ? DataGridViewTriState.True : DataGridViewTriState.False;
            // In high contrast mode object colours and cell fills are ignored.
            int objectColor = FoxTheme.HighContrast ? 0 : ObjectFill(key, value);
            if (!FoxTheme.HighContrast && (objectColor != 0 || (style != null && style.Fill != 0))) {
                // An object colour takes precedence over the cell's own fill, and the ink is
                // chosen from the resulting background; the spill tint applies only when there is
                // no fill.
                e.CellStyle.BackColor = Rgb(objectColor != 0 ? objectColor : style.Fill); e.CellStyle.ForeColor = FoxTheme.InkForFill(e.CellStyle.BackColor);
            } else if (calculator.IsSpillChild(sheet,key)) e.CellStyle.BackColor = FoxTheme.Spill;
            // The managed selection highlight overrides fills and spill tint; the command preview
            // tint applies only outside it.
            if (IsManagedSelection(e.RowIndex, e.ColumnIndex)) {
                e.CellStyle.BackColor = Mint; e.CellStyle.ForeColor = FoxTheme.SelectionInk;
            } else if (previewAreas.Count != 0 && InCommandPreview(e.RowIndex, e.ColumnIndex)) {
                e.CellStyle.BackColor = PreviewTint;
                e.CellStyle.ForeColor = FoxTheme.HighContrast ? SystemColors.InfoText : Ink;
            }
        }
        void RefreshGridHeaders() {
            Point current = grid.CurrentCellAddress;
            // Only the old and new headers are invalidated, and only on the axis that changed; a
            // coordinate of -1 means there is no header to repaint.
            if (paintedAddress.X != current.X) {
                if (paintedAddress.X >= 0) grid.InvalidateCell(paintedAddress.X, -1);
                if (current.X >= 0) grid.InvalidateCell(current.X, -1);
            }
            if (paintedAddress.Y != current.Y) {
                if (paintedAddress.Y >= 0) grid.InvalidateCell(-1, paintedAddress.Y);
                if (current.Y >= 0) grid.InvalidateCell(-1, current.Y);
            }
            // Remembering the painted address lets the next call invalidate exactly the headers
            // that lose their highlight.
            paintedAddress = current;
        }
        void BeginExplicitEdit() {
            explicitEdit = true;
            // EditingControlShowing runs inside BeginEdit and sees the flag; finally clears it
            // even if BeginEdit throws.
            try { grid.BeginEdit(false); } finally { explicitEdit = false; }
        }
    }
}
