using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace wellavel
{
    enum Edition { Standard, Pro }

    sealed class Grid : DataGridView
    {
        /// <summary>
        /// Handles to internal DataGridView members. Each may be null on a framework that lacks
        /// them, and every use checks for that.
        /// </summary>
        readonly System.Action<int, DataGridViewElementStates, bool> setRowState;
        readonly List<DataGridViewElementStates> sharedRowStates;
        readonly FieldInfo individualRowState;
        readonly System.Action invalidateRowCounts;
        readonly System.Action invalidateRowHeights;
        // Mono scrolls by this field and leaves FirstDisplayedScrollingRowIndex as last assigned.
        readonly FieldInfo firstShownRow = typeof(DataGridView).GetField("first_row_index", BindingFlags.Instance | BindingFlags.NonPublic);
        public Grid()
        {
            DoubleBuffered = true;
            var method = typeof(DataGridViewRowCollection).GetMethod("SetRowState", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int), typeof(DataGridViewElementStates), typeof(bool) }, null);
            var field = typeof(DataGridViewRowCollection).GetField("rowStates", BindingFlags.Instance | BindingFlags.NonPublic);
            // This list holds the states of shared rows, which have no row object of their own.
            sharedRowStates = field == null ? null : field.GetValue(Rows) as List<DataGridViewElementStates>;
            individualRowState = typeof(DataGridViewElement).GetField("state", BindingFlags.Instance | BindingFlags.NonPublic);
            invalidateRowCounts = BindRowCache("InvalidateCachedRowCounts");
            invalidateRowHeights = BindRowCache("InvalidateCachedRowsHeights");
            // With throwOnBindFailure false, a mismatched signature gives null instead of an
            // exception.
            if (method != null) setRowState = (System.Action<int, DataGridViewElementStates, bool>)System.Delegate.CreateDelegate(typeof(System.Action<int, DataGridViewElementStates, bool>), Rows, method, false);
        }
        // Mono neither paints nor scrolls frozen rows and columns apart from the others. There the
        // frozen top row and first column are painted as bands over the first scrolled row and
        // column; mouse messages over a band and an edit of a cell in it see the grid as scrolled
        // back to the start, and a current cell that a band would cover is scrolled out from under it.
        readonly FieldInfo firstShownColumn = typeof(DataGridView).GetField("first_col_index", BindingFlags.Instance | BindingFlags.NonPublic);
        readonly MethodInfo scrollRows = typeof(DataGridView).GetMethod("OnVScrollBarScroll", BindingFlags.Instance | BindingFlags.NonPublic);
        readonly MethodInfo scrollColumns = typeof(DataGridView).GetMethod("OnHScrollBarScroll", BindingFlags.Instance | BindingFlags.NonPublic);
        int FirstShownColumn { get { return (int)firstShownColumn.GetValue(this); } }
        bool RowBand { get { return firstShownRow != null && scrollRows != null && RowCount > 0 && Rows[0].Frozen && Rows[0].Visible && FirstShownRow > 0; } }
        bool ColumnBand { get { return firstShownColumn != null && scrollColumns != null && ColumnCount > 0 && Columns[0].Frozen && Columns[0].Visible && FirstShownColumn > 0; } }
        Rectangle TopBand { get { return RowBand ? new Rectangle(0, ColumnHeadersHeight, ClientSize.Width, Rows[0].Height) : Rectangle.Empty; } }
        Rectangle LeftBand { get { return ColumnBand ? new Rectangle(RowHeadersWidth, 0, Columns[0].Width, ClientSize.Height) : Rectangle.Empty; } }
        /// <summary>Runs work with Mono's first shown row and/or column set back to 0.</summary>
        void FromStart(bool row, bool column, System.Action work)
        {
            int shownRow = row ? FirstShownRow : 0, shownColumn = column ? FirstShownColumn : 0;
            if (row) firstShownRow.SetValue(this, 0);
            if (column) firstShownColumn.SetValue(this, 0);
            try { work(); }
            finally
            {
                // Work that scrolled the grid keeps its new position.
                if (row && FirstShownRow == 0) firstShownRow.SetValue(this, shownRow);
                if (column && FirstShownColumn == 0) firstShownColumn.SetValue(this, shownColumn);
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle top = TopBand, left = LeftBand;
            PaintBand(e, top, true, false); PaintBand(e, left, false, true); PaintBand(e, Rectangle.Intersect(top, left), true, true);
            // The scrolled cells are painted last, around the bands, so the displayed states stay theirs.
            if (!top.IsEmpty) e.Graphics.ExcludeClip(top);
            if (!left.IsEmpty) e.Graphics.ExcludeClip(left);
            base.OnPaint(e);
        }
        void PaintBand(PaintEventArgs e, Rectangle band, bool row, bool column)
        {
            if (band.IsEmpty) return;
            GraphicsState state = e.Graphics.Save();
            e.Graphics.SetClip(band, CombineMode.Intersect);
            try { FromStart(row, column, () => base.OnPaint(new PaintEventArgs(e.Graphics, band))); }
            finally { e.Graphics.Restore(state); }
        }
        protected override void WndProc(ref Message message)
        {
            // 0x200 to 0x209 are the mouse move, button and double-click messages.
            if (message.Msg >= 0x200 && message.Msg <= 0x209)
            {
                int x = (short)(long)message.LParam, y = (short)((long)message.LParam >> 16);
                bool row = TopBand.Contains(x, y), column = LeftBand.Contains(x, y);
                if (row || column) { Message mouse = message; FromStart(row, column, () => base.WndProc(ref mouse)); message = mouse; return; }
            }
            base.WndProc(ref message);
        }
        protected override void OnCurrentCellChanged(System.EventArgs e) { base.OnCurrentCellChanged(e); UncoverCurrentCell(); }
        protected override void OnScroll(ScrollEventArgs e) { base.OnScroll(e); UncoverCurrentCell(); }
        void UncoverCurrentCell()
        {
            Point cell = CurrentCellAddress;
            if (RowBand && cell.Y == FirstShownRow)
            {
                int row = Rows.GetPreviousRow(cell.Y, DataGridViewElementStates.Visible);
                ScrollBack(VerticalScrollBar, scrollRows, Enumerable.Range(0, row).Where(index => Rows[index].Visible).Sum(index => Rows[index].Height));
            }
            if (ColumnBand && cell.X == FirstShownColumn) ScrollBack(HorizontalScrollBar, scrollColumns, Enumerable.Range(0, cell.X - 1).Sum(index => Columns[index].Width));
        }
        /// <summary>Scrolls Mono's grid to a pixel offset as its scroll bar does.</summary>
        void ScrollBack(ScrollBar bar, MethodInfo scroll, int offset)
        {
            bar.Value = offset;
            scroll.Invoke(this, new object[] { this, new ScrollEventArgs(ScrollEventType.ThumbPosition, offset) });
        }
        /// <summary>The first displayed scrolling row, read where the framework keeps it.</summary>
        internal int FirstShownRow { get { return firstShownRow == null ? FirstDisplayedScrollingRowIndex : (int)firstShownRow.GetValue(this); } }
        System.Action BindRowCache(string name)
        {
            var method = typeof(DataGridViewRowCollection).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic);
            return method == null ? null : (System.Action)System.Delegate.CreateDelegate(typeof(System.Action), Rows, method, false);
        }
        /// <summary>
        /// Synchronizes autofilter visibility without changing user row heights.
        /// DataGridView cannot preserve those heights through its public
        /// DataGridViewRow.Visible setter, so the internal row state is used when
        /// available. The per-row fallback retains behaviour for future .NET changes.
        /// </summary>
        internal void ApplyRowVisibility(HashSet<int> previouslyHidden, HashSet<int> nextHidden)
        {
            // Only rows whose visibility changes are touched.
            var showRows = previouslyHidden.Where(row => !nextHidden.Contains(row)).ToArray();
            var hideRows = nextHidden.Where(row => !previouslyHidden.Contains(row)).ToArray();
            // Falls back to the per-row path when any handle is missing or the state list no
            // longer matches RowCount.
            if (sharedRowStates == null || sharedRowStates.Count != RowCount || individualRowState == null
                || invalidateRowCounts == null || invalidateRowHeights == null)
            {
                foreach (var row in showRows) SetRowVisible(row, true);
                foreach (var row in hideRows) SetRowVisible(row, false);
                return;
            }
            int first = FirstDisplayedScrollingRowIndex;
            foreach (var row in showRows) SetVisibilityBit(row, true);
            foreach (var row in hideRows) SetVisibilityBit(row, false);
            // After the state bits are written directly, the cached counts and heights must be
            // cleared, or scrolling and layout use old totals.
            invalidateRowCounts();
            invalidateRowHeights();
            // If the top row is now hidden, scroll to the first visible row that is not frozen; -1
            // means there is none.
            if (first < 0 || nextHidden.Contains(first))
            {
                int visible = Rows.GetFirstRow(DataGridViewElementStates.Visible, DataGridViewElementStates.Frozen);
                if (visible >= 0) FirstDisplayedScrollingRowIndex = visible;
            }
        }
        void SetVisibilityBit(int index, bool visible)
        {
            // SharedRow does not unshare the row. A shared row reports index -1, and its state
            // lives in the shared list instead of its own field.
            var row = Rows.SharedRow(index);
            var state = row.Index < 0 ? sharedRowStates[index] : row.State;
            // A hidden row also loses Displayed.
            state = visible ? state | DataGridViewElementStates.Visible : state & ~(DataGridViewElementStates.Visible | DataGridViewElementStates.Displayed);
            if (row.Index < 0) sharedRowStates[index] = state;
            else individualRowState.SetValue(row, state);
        }
        void SetRowVisible(int row, bool visible)
        {
            if (setRowState != null) setRowState(row, DataGridViewElementStates.Visible, visible);
            else Rows[row].Visible = visible;
        }
        public System.Func<Keys, bool> Shortcut { get; set; }
        public System.Func<TextBox, Keys, bool> EditorShortcut { get; set; }
        protected override bool ProcessCmdKey(ref Message message, Keys key)
        {
            // Shortcuts apply only outside edit mode, so keys typed into a cell reach the editor.
            if (!IsCurrentCellInEditMode && Shortcut != null && Shortcut(key)) return true;
            return base.ProcessCmdKey(ref message, key);
        }
        bool keyMayEdit = true;
        protected override bool ProcessKeyEventArgs(ref Message message)
        {
            // Mono begins an in-cell edit on every message of a letter, digit or sign key, with Ctrl
            // or Alt held and on the key's release too. Only a key pressed (256 is WM_KEYDOWN)
            // without Ctrl or Alt begins one, as under .NET.
            keyMayEdit = message.Msg == 256 && (ModifierKeys & (Keys.Control | Keys.Alt)) == 0;
            try { return base.ProcessKeyEventArgs(ref message); } finally { keyMayEdit = true; }
        }
        public override bool BeginEdit(bool selectAll)
        {
            // The editor of a frozen cell is placed where its band shows the cell.
            bool begun = false;
            if (keyMayEdit) FromStart(CurrentCellAddress.Y == 0 && RowBand, CurrentCellAddress.X == 0 && ColumnBand, () => begun = base.BeginEdit(selectAll));
            return begun;
        }
    }
}
