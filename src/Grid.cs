using System.Collections.Generic;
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
        public override bool BeginEdit(bool selectAll) { return keyMayEdit && base.BeginEdit(selectAll); }
    }
}
