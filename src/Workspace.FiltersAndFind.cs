/*
 * Handles the main window's keyboard shortcuts, per-sheet row filters, the find-and-replace window
 * and the hex encoding of cell formats for the clipboard. Filter conditions live in the filters
 * map, keyed by sheet. SetFilter, the clear methods and QueueFilter all end in ApplyFilter, which
 * recomputes the rows of the current sheet that fail a condition, stores them in that sheet's
 * FilteredRows and passes them to SetHiddenRows to hide grid rows. Find and replace use the same
 * filter rule through SearchRowHidden, so they skip hits in filtered rows on any sheet.
 * Replacements are collected as pairs of old and new cells, checked against merged ranges and
 * CheckListValue, and then written through history.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace wellavel {
  sealed partial class Workspace : Form {
    /// <summary>
    /// Runs before the focused control sees the key. Returning true marks the key as handled;
    /// unmatched keys go on to the base form, as do F4 and Tab when their condition fails. Escape
    /// is checked first, so it ends an active format painter before any other use.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys key) {
      if (capturedFormats != null && key == Keys.Escape) {
        CancelFormatPainter();
        return true;
      }
      switch (key) {
        case Keys.Control | Keys.Alt | Keys.L:
          languageMenu.ShowDropDown();
          return true;
        case Keys.F1:
          Guard(ShowHelp);
          return true;
        case Keys.F4:
          // F4 acts only while the formula box has focus; elsewhere it falls through to normal
          // handling.
          if (formula.Focused) {
            CycleReference(formula);
            return true;
          }
          break;
        case Keys.F9:
        case Keys.Control | Keys.Alt | Keys.F9:
          Guard(RecalculateByKeys);
          return true;
        case Keys.Shift | Keys.F11:
          Guard(AddSheet);
          return true;
        case Keys.F5:
          Guard(FocusAddress);
          return true;
        case Keys.Shift | Keys.F5:
          Guard(() => ShowFinder(false));
          return true;
        case Keys.Control | Keys.N:
          Guard(NewBook);
          return true;
        case Keys.Control | Keys.O:
          Guard(OpenDialog);
          return true;
        case Keys.Control | Keys.S:
          Guard(() => Save(false));
          return true;
        case Keys.F12:
        case Keys.Control | Keys.Shift | Keys.S:
          Guard(() => Save(true));
          return true;
        case Keys.Control | Keys.Shift | Keys.K:
          Guard(ShowCommandWindow);
          return true;
        case Keys.Control | Keys.K:
          Guard(FocusCommandBar);
          return true;
        case Keys.Tab:
          // Tab is consumed only when a command suggestion was accepted, so ordinary Tab
          // navigation still works.
          if (AcceptCommandSuggestion()) return true;
          break;
        case Keys.Control | Keys.Shift | Keys.L:
          Guard(EditFilter);
          return true;
        case Keys.Control | Keys.F:
          Guard(() => ShowFinder(false));
          return true;
        case Keys.Control | Keys.H:
          Guard(() => ShowFinder(true));
          return true;
        case Keys.Control | Keys.G:
          Guard(FocusAddress);
          return true;
      }
      return base.ProcessCmdKey(ref msg, key);
    }
    /// <summary>
    /// OK stores the chosen condition for the dialog's column and Abort removes that column's
    /// condition. Any other result leaves the filters untouched and returns without refocusing the
    /// grid.
    /// </summary>
    void EditFilter() {
      FinishEdit();
      using (var dialog = new FilterDialog(this)) {
        DialogResult result = UiLanguage.Show(dialog, this);
        if (result == DialogResult.OK) SetFilter(dialog.Column, dialog.Condition, dialog.KeepHeader);
        else if (result == DialogResult.Abort) ClearFilterColumn(dialog.Column);
        else return;
      }
      grid.Focus();
    }
    /// <summary>
    /// Keeps one condition per column in the current sheet's SheetFilter and creates that
    /// SheetFilter on first use. A new condition for a column replaces the old one. A null
    /// keepHeader leaves the header setting as it was, which is how QuickFilter calls this method.
    /// </summary>
    void SetFilter(int column, RowFilter filter, bool? keepHeader = null) {
      SheetFilter sheetFilter;
      if (!filters.TryGetValue(sheet, out sheetFilter)) filters[sheet] = sheetFilter = new SheetFilter();
      if (keepHeader != null) sheetFilter.KeepHeader = keepHeader.Value;
      sheetFilter.Conditions[column] = filter;
      ApplyFilter();
    }
    void ClearFilter() {
      FinishEdit();
      filters.Remove(sheet);
      ApplyFilter();
      grid.Focus();
    }

    void ClearFilterColumn(int column) {
      FinishEdit();
      SheetFilter sheetFilter;
      if (filters.TryGetValue(sheet, out sheetFilter)) {
        sheetFilter.Conditions.Remove(column);
        // Once no condition is left, the sheet entry is dropped, so the menu and ApplyFilter treat
        // the sheet as unfiltered.
        if (sheetFilter.Conditions.Count == 0) filters.Remove(sheet);
      }
      ApplyFilter();
    }
    void ClearWorkbookFilters() {
      FinishEdit();
      filters.Clear();
      // ApplyFilter only recomputes the current sheet, so the filtered rows of every other sheet
      // are emptied here directly. The calculator is reset, as ApplyFilter does when filtered rows
      // change.
      foreach (Sheet page in book.Sheets) page.FilteredRows = new HashSet<int>();
      calculator.Reset();
      ApplyFilter();
      grid.Focus();
    }
    void QuickFilter(FilterKind kind) {
      FinishEdit();
      // Filters the current cell's column; key % Book.Columns gives that column.
      SetFilter(CurrentKey % Book.Columns, new RowFilter { Kind = kind });
      grid.Focus();
    }
    /// <summary>
    /// Coalesces repeated requests into one deferred ApplyFilter on the message loop, because
    /// filterPending blocks further posts until that run happens. Does nothing before the window
    /// handle exists or when the sheet has no filter. The deferred run is skipped if the window has
    /// been disposed or a cell is being edited.
    /// </summary>
    void QueueFilter() {
      if (filterPending || !IsHandleCreated || !filters.ContainsKey(sheet)) return;
      filterPending = true;
      BeginInvoke(new Action(delegate {
        filterPending = false;
        if (!IsDisposed && !grid.IsCurrentCellInEditMode) ApplyFilter();
      }));
    }
    void FilterBounds(out int first, out int last) { FilterBounds(sheet, out first, out last); }
    /// <summary>
    /// Finds the first and last rows that hold non-empty cell text; spill cells can only extend the
    /// last row. With no content, first stays at OperationLimit and last at -1, so loops from first
    /// to last run zero times.
    /// </summary>
    void FilterBounds(Sheet page, out int first, out int last) {
      first = OperationLimit; last = -1;
      foreach (var pair in page.Cells) {
        if (pair.Value.Text.Length == 0) continue;
        int row = pair.Key / Book.Columns;
        first = Math.Min(first, row);
        last = Math.Max(last, row);
      }
      foreach (int key in calculator.SpillKeys(page)) last = Math.Max(last, key / Book.Columns);
    }
    void RefreshFilterMenu() {
      SheetFilter sheetFilter;
      if (!filters.TryGetValue(sheet, out sheetFilter)) sheetFilter = null;
      // Appends the number of filtered columns to the menu caption, for example a middle dot and 2
      // when there are two conditions.
      filterMenu.Text = UiLanguage.Text("Filter") + (sheetFilter == null ? "" : " · " + sheetFilter.Conditions.Count);
      clearFilter.Enabled = sheetFilter != null;
      // This item is enabled only when the current cell's column has a condition.
      clearColumnFilter.Enabled = sheetFilter != null && sheetFilter.Conditions.ContainsKey(CurrentKey % Book.Columns);
      clearWorkbookFilter.Enabled = filters.Count > 0;
    }
    /// <summary>
    /// A row is hidden when it fails any condition; the break stops at the first failed one. With
    /// content in rows 2 to 9 and KeepHeader set, row 2 is kept and rows 3 to 9 are tested. Rows
    /// outside the content range are never filtered.
    /// </summary>
    void ApplyFilter() {
      var next = new HashSet<int>();
      SheetFilter sheetFilter;
      if (filters.TryGetValue(sheet, out sheetFilter)) {
        int first, last;
        FilterBounds(out first, out last);
        int start = first + (sheetFilter.KeepHeader ? 1 : 0);
        for (int row = start; row <= last; row++)
          foreach (KeyValuePair<int, RowFilter> entry in sheetFilter.Conditions)
            if (!MatchesFilter(sheet, Book.Key(row, entry.Key), entry.Value)) { next.Add(row); break; }
      }
      // The calculator is reset and the grid repainted only when the set actually changes. Row
      // hiding, the menu refresh and the status update run every time.
      if (!sheet.FilteredRows.SetEquals(next)) {
        sheet.FilteredRows = next;
        calculator.Reset();
        grid.Invalidate();
      }
      SetHiddenRows(next);
      RefreshFilterMenu();
      UpdateStatus();
    }
    static bool IsNumberFilter(FilterKind kind) { return kind >= FilterKind.Greater && kind <= FilterKind.Between; }
    /// <summary>
    /// Tries invariant notation first and then German notation, which uses a comma as the decimal
    /// mark. NaN and infinities are rejected.
    /// </summary>
    static bool ParseFilterNumber(string text, out double number) {
      return (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ||
              double.TryParse(text, NumberStyles.Float, CultureInfo.GetCultureInfo("de-DE"), out number)) &&
        !double.IsNaN(number) && !double.IsInfinity(number);
    }
    /// <summary>
    /// Text kinds compare the displayed text without regard to case, and that text is computed only
    /// for them; Values tests membership with the Values collection's own comparison. Number kinds
    /// use the calculated value, turning dates into serial numbers. Any value that is neither a
    /// number nor a date never matches, so its row is hidden under a number filter.
    /// </summary>
    bool MatchesFilter(Sheet page, int key, RowFilter filter) {
      StringComparison comparison = StringComparison.OrdinalIgnoreCase;
      string text = IsNumberFilter(filter.Kind) ? null : calculator.Display(page, key);
      switch (filter.Kind) {
        case FilterKind.Contains: return text.IndexOf(filter.Text, comparison) >= 0;
        case FilterKind.NotContains: return text.IndexOf(filter.Text, comparison) < 0;
        case FilterKind.Equal: return string.Equals(text, filter.Text, comparison);
        case FilterKind.NotEqual: return !string.Equals(text, filter.Text, comparison);
        case FilterKind.StartsWith: return text.StartsWith(filter.Text, comparison);
        case FilterKind.EndsWith: return text.EndsWith(filter.Text, comparison);
        case FilterKind.Blank: return text.Length == 0;
        case FilterKind.NotBlank: return text.Length != 0;
        case FilterKind.Values: return filter.Values.Contains(text);
      }
      object value = calculator.Value(page, key);
      if (!(value is double || value is DateTime)) return false;
      double number = value is DateTime ? Calculator.DateSerial((DateTime)value) : (double)value;
      switch (filter.Kind) {
        case FilterKind.Greater: return number > filter.Number;
        case FilterKind.GreaterEqual: return number >= filter.Number;
        case FilterKind.Less: return number < filter.Number;
        case FilterKind.LessEqual: return number <= filter.Number;
        // Between includes both ends: with Number 10 and EndNumber 20, the values 10 and 20 match
        // but 20.5 does not.
        case FilterKind.Between: return number >= filter.Number && number <= filter.EndNumber;
        default: return false;
      }
    }
    /// <summary>
    /// Changes only the rows whose hidden state differs from the previous set, and keeps the
    /// current cell on a visible row. If no cell is current or its row becomes hidden, the current
    /// cell is cleared first. It then moves to the nearest visible row below, or above when there
    /// is none below before OperationLimit. Example: with current row 4 and rows 4 to 6 hidden, the
    /// cell moves to row 7.
    /// </summary>
    void SetHiddenRows(HashSet<int> next) {
      if (hiddenRows.SetEquals(next)) return;
      int current = CurrentKey, oldRow = current / Book.Columns;
      bool moveCurrent = grid.CurrentCell == null || next.Contains(oldRow);
      // The previous updating value is restored in finally, so a nested call leaves the outer
      // caller's flag in place.
      bool wasUpdating = updating;
      updating = true;
      grid.SuspendLayout();
      try {
        if (moveCurrent) grid.CurrentCell = null;
        grid.ApplyRowVisibility(hiddenRows, next);
        hiddenRows.Clear();
        hiddenRows.UnionWith(next);

        if (moveCurrent) {
          int row = oldRow + 1;
          while (row < OperationLimit && next.Contains(row)) ++row;
          if (row == OperationLimit) { row = oldRow - 1; while (row >= 0 && next.Contains(row)) --row; }
          // When no visible row exists in either direction there is no target, so only the editor
          // is refreshed.
          if (row >= 0) Go(Book.Key(row, current % Book.Columns)); else UpdateEditor();
        }
      } finally {
        // Layout is resumed and the grid repainted even if moving the current cell throws.
        grid.ResumeLayout();
        grid.PerformLayout();
        grid.Invalidate();
        updating = wasUpdating;
      }
    }
    /// <summary>
    /// Keeps one modeless find window open at a time; a second request only activates the open
    /// window, even if the replace flag differs. Options are read afresh on each click. Messages
    /// from InvalidOperationException, such as the replacement limits, are shown in the feedback
    /// label instead of escaping.
    /// </summary>
    void ShowFinder(bool replace) {
      FinishEdit();
      if (finder != null && !finder.IsDisposed) { finder.Activate(); return; }
      Form window = new Form {
        Text = replace ? "Suchen und ersetzen" : "Suchen",
        ClientSize = new Size(480, 272), StartPosition = FormStartPosition.CenterParent,
        FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
        ShowInTaskbar = false, Font = cellFont, BackColor = Paper, ForeColor = Ink,
        AutoScaleMode = AutoScaleMode.Dpi, Icon = Icon
      };
      TextBox term = new TextBox { Location = new Point(15, 40), Width = 450, MaxLength = 1000, AccessibleName = "Suchbegriff" };
      TextBox replacement = new TextBox { Location = new Point(15, 101), Width = 450, MaxLength = 1000, AccessibleName = "Ersatztext" };
      CheckBox workbook = new CheckBox { Text = "Ganze Arbeitsmappe", Location = new Point(15, 134), AutoSize = true };
      CheckBox exact = new CheckBox { Text = "Ganze Zelle", Location = new Point(263, 134), AutoSize = true };
      CheckBox matchCase = new CheckBox { Text = "Groß-/Kleinschreibung", Location = new Point(15, 160), AutoSize = true };
      CheckBox formulas = new CheckBox { Text = "Formeln und Eingaben", Location = new Point(263, 160), AutoSize = true };
      Label feedback = new Label { Location = new Point(15, 192), Size = new Size(450, 23), ForeColor = Muted, AutoEllipsis = true };
      Button back = FindButton("Zurück", 15), next = FindButton("Weitersuchen", 110), replaceOne = FindButton("Ersetzen", 225),
        all = FindButton("Alle ersetzen", 324);
      FoxTheme.StyleButton(next, true);
      FoxTheme.StyleButton(all, false);
      window.Controls.AddRange(new Control[] {
        new Label { Text = "Suchen nach", Location = new Point(15, 15), AutoSize = true }, term,
        new Label { Text = "Ersetzen durch", Location = new Point(15, 76), AutoSize = true }, replacement,
        workbook, exact, matchCase, formulas, feedback, back, next, replaceOne, all
      });
      Func<SearchOptions> settings = () => new SearchOptions {
        Text = term.Text, Replacement = replacement.Text, WholeWorkbook = workbook.Checked,
        MatchCase = matchCase.Checked, Exact = exact.Checked, Formulas = formulas.Checked
      };
      // Ends any cell edit before each action, so searches see committed input.
      Action<Action> go = action => {
        try { FinishEdit(); action(); }
        catch (InvalidOperationException error) { feedback.Text = error.Message; }
      };
      next.Click += delegate {
        go(() => feedback.Text = FindMatch(settings(), true));
      };
      back.Click += delegate {
        go(() => feedback.Text = FindMatch(settings(), false));
      };
      replaceOne.Click += delegate {
        go(() => feedback.Text = ReplaceMatches(settings(), false) == 1 ? "Zelle ersetzt." : "Die aktuelle Zelle enthält keinen ersetzbaren Treffer.");
      };
      all.Click += delegate {
        go(() => {
          // Replace all rejects an empty search term with its own message, where ReplaceMatches
          // alone would quietly return 0.
          if (term.Text.Length == 0) { feedback.Text = "Gib einen Suchbegriff ein."; return; }
          int changed = ReplaceMatches(settings(), true);
          feedback.Text = changed.ToString("N0") + " Zellen ersetzt.";
        });
      };
      feedback.Text = "Ersetzen ändert Eingaben. Formeln sind optional.";
      window.AcceptButton = next; window.ActiveControl = term; window.KeyPreview = true;
      window.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; window.Close(); } };
      // Clearing the field lets the next ShowFinder build a new window after this one closes.
      window.FormClosed += delegate { finder = null; };
      finder = window;
      window.Show(this);
    }
    static Button FindButton(string caption, int x) {
      // Buttons at x 110 and 324 are 108 wide and the others 88, all in one row at y 227.
      Button button = new Button { Text = caption, Location = new Point(x, 227), Size = new Size(x == 110 || x == 324 ? 108 : 88, 30) };
      FoxTheme.StyleButton(button, false);
      return button;
    }
    IEnumerable<Sheet> SearchSheets(SearchOptions options) {
      return options.WholeWorkbook ? book.Sheets : Enumerable.Repeat(sheet, 1);
    }
    /// <summary>
    /// Collects matching cells sheet by sheet in SearchSheets order, and in ascending key order
    /// within each sheet. A plain find compares displayed values and includes spill cells, which
    /// have no text of their own. Searching formulas or replacing compares the typed input instead.
    /// Rows hidden by a sheet's filter are recomputed per sheet, since hiddenRows only tracks the
    /// sheet on screen.
    /// </summary>
    List<Tuple<Sheet, int>> SearchCells(SearchOptions options, bool replace) {
      var hits = new List<Tuple<Sheet, int>>();
      if (options.Text.Length == 0) return hits;
      foreach (Sheet page in SearchSheets(options)) {
        IEnumerable<int> keys = page.Cells.Where(pair => pair.Value.Text.Length != 0).Select(pair => pair.Key);
        if (!options.Formulas && !replace) keys = keys.Union(calculator.SpillKeys(page));
        SheetFilter sheetFilter;
        filters.TryGetValue(page, out sheetFilter);
        int filterFirst = -1, filterLast = -1;
        if (sheetFilter != null) FilterBounds(page, out filterFirst, out filterLast);
        // Keys sort row by row, because the row is key / Book.Columns.
        foreach (int key in keys.OrderBy(value => value)) {
          if (sheetFilter != null && SearchRowHidden(page, key / Book.Columns, sheetFilter, filterFirst, filterLast)) continue;
          string text = options.Formulas || replace ? SearchInput(page.Read(key).Text, options.Formulas) : calculator.Display(page, key);
          if (text != null && options.Matches(text)) hits.Add(Tuple.Create(page, key));
        }
      }
      return hits;
    }
    /// <summary>
    /// Returns null for a formula when formulas are not searched, so that cell is skipped. A
    /// leading apostrophe is dropped, so "'abc" is matched as "abc".
    /// </summary>
    static string SearchInput(string text, bool formulas) {
      if (text.StartsWith("=") && !formulas) return null;
      return text.StartsWith("'") ? text.Substring(1) : text;
    }
    /// <summary>
    /// Uses the same rule as ApplyFilter: the row is inside the content range, is not the kept
    /// header, and fails some condition.
    /// </summary>
    bool SearchRowHidden(Sheet page, int row, SheetFilter filter, int first, int last) {
      return row >= first && row <= last &&
        !(filter.KeepHeader && row == first) &&
        filter.Conditions.Any(entry => !MatchesFilter(page, Book.Key(row, entry.Key), entry.Value));
    }
    /// <summary>
    /// Moves to the next hit after the current cell, or to the previous hit when going back,
    /// ordering by sheet first and then by key within a sheet. It wraps to the first or last hit
    /// when none lies beyond. Example on one sheet with hits at A2 and C5: going forward from B3
    /// reaches C5, and going forward from D9 wraps to A2.
    /// </summary>
    string FindMatch(SearchOptions options, bool forward) {
      if (options.Text.Length == 0) return "Gib einen Suchbegriff ein.";
      List<Tuple<Sheet, int>> hits = SearchCells(options, false);
      if (hits.Count == 0) return "Keine sichtbaren Treffer.";
      int active = book.Sheets.IndexOf(sheet), current = CurrentKey;
      Func<Tuple<Sheet, int>, bool> after = hit => {
        int page = book.Sheets.IndexOf(hit.Item1);
        return forward ? (page > active || (page == active && hit.Item2 > current))
          : (page < active || (page == active && hit.Item2 < current));
      };
      Tuple<Sheet, int> found = forward ? hits.FirstOrDefault(after) ?? hits[0] : hits.LastOrDefault(after) ?? hits[hits.Count - 1];
      if (found.Item1 != sheet) SelectSheet(found.Item1);
      Go(found.Item2);
      return found.Item1.Name + " · " + Book.Address(found.Item2) + " · " + hits.Count + " Treffer";
    }
    int ReplaceMatches(SearchOptions options, bool all) {
      // A single replace affects only the current cell, ignores the workbook option, and is
      // refused while that cell's row is hidden.
      if (options.Text.Length == 0 || (hiddenRows.Contains(CurrentKey / Book.Columns) && !all)) return 0;
      List<Tuple<Sheet, int>> selection = all ? SearchCells(options, true) :
        new List<Tuple<Sheet, int>> { Tuple.Create(sheet, CurrentKey) };
      return ReplaceSelectedMatches(options, selection, false);
    }
    int ReplaceSelectedMatches(SearchOptions options, IEnumerable<Tuple<Sheet, int>> selection, bool preview) {
      // Taking one item past the limit detects an oversized selection without enumerating all of
      // it.
      List<Tuple<Sheet, int>> selected = selection.Take(OperationLimit + 1).ToList();
      if (selected.Count > OperationLimit) throw new InvalidOperationException("Pro Schritt können höchstens 100.000 Zellen ersetzt werden.");
      var changes = new List<Tuple<Sheet, int, Cell, Cell>>();
      foreach (Tuple<Sheet, int> target in selected) {
        Cell old = target.Item1.Read(target.Item2);
        string text = SearchInput(old.Text, options.Formulas);
        if (text == null || !options.Matches(text)) continue;
        string next = options.Exact ? options.Replacement : ReplaceText(text, options);
        // An apostrophe is prefixed when the old input had one, or when the result starts with =
        // although the old input was not a formula, so a replacement never turns text into a
        // formula. Example: replacing a with =b in "a" stores "'=b".
        if (next.Length > 0 && (old.Text.StartsWith("'") || (next.StartsWith("=") && !old.Text.StartsWith("="))))
          next = "'" + next;
        if (next.Length > 32767) throw new InvalidOperationException("Der Ersatz würde eine Zelle auf mehr als 32.767 Zeichen vergrößern.");
        // Cells whose input would not change are left out of both the count and the history.
        if (next == old.Text) continue;
        Cell after = old.Copy();
        after.Text = next;
        changes.Add(Tuple.Create(target.Item1, target.Item2, old.Copy(), after));
      }
      // In preview mode the pairs are only validated, never written.
      if (preview) ValidateWorkbookCellChanges(changes);
      else ApplyWorkbookCellChanges(changes);
      return changes.Count;
    }
    /// <summary>
    /// Validates every pair before anything is written. It then hands history one action that
    /// writes each stored old cell and one that writes each new cell, with a fresh Copy for each
    /// write. The data is refreshed once for the whole batch.
    /// </summary>
    void ApplyWorkbookCellChanges(List<Tuple<Sheet, int, Cell, Cell>> changes) {
      if (changes.Count == 0) return;
      ValidateWorkbookCellChanges(changes);
      history.Apply(() => changes.ForEach(change => change.Item1.Write(change.Item2, change.Item3.Copy())), () =>
        changes.ForEach(change => change.Item1.Write(change.Item2, change.Item4.Copy())));
      RefreshData(true);
    }
    /// <summary>
    /// Pairs with unchanged text are skipped. The merge index is built at most once per sheet per
    /// call, and only for sheets that have merges. A change to a merged range's cell other than its
    /// anchor throws; every other change then has its new text passed to CheckListValue.
    /// </summary>
    static void ValidateWorkbookCellChanges(List<Tuple<Sheet, int, Cell, Cell>> changes) {
      var mergeIndexes = new Dictionary<Sheet, Dictionary<int, int>>();
      foreach (Tuple<Sheet, int, Cell, Cell> change in changes) {
        if (change.Item3.Text == change.Item4.Text) continue;
        Sheet page = change.Item1;
        if (page.Merges.Count > 0) {
          Dictionary<int, int> index;
          if (!mergeIndexes.TryGetValue(page, out index)) mergeIndexes.Add(page, index = MergeRanges.Index(page.Merges));
          int anchorKey;
          if (index.TryGetValue(change.Item2, out anchorKey) && anchorKey != change.Item2)
            throw new InvalidOperationException("Bearbeite die linke obere Zelle des verbundenen Bereichs.");
        }
        CheckListValue(page, change.Item2, change.Item4.Text, null);
      }
    }
    /// <summary>
    /// Replaces every non-overlapping match from left to right, using the comparison in the
    /// options. Example: replacing "aa" with "b" in "aaa" gives "ba". The length check runs inside
    /// the loop, so an oversized result stops early.
    /// </summary>
    static string ReplaceText(string source, SearchOptions options) {
      var result = new System.Text.StringBuilder();
      int offset = 0, match;
      while ((match = source.IndexOf(options.Text, offset, options.Comparison)) >= 0) {
        result.Append(source, offset, match - offset).Append(options.Replacement);
        if (result.Length > 32767) throw new InvalidOperationException("Der Ersatz würde eine Zelle auf mehr als 32.767 Zeichen vergrößern.");
        offset = match + options.Text.Length;
      }
      return result.Append(source, offset, source.Length - offset).ToString();
    }
    /// <summary>
    /// Packs a cell's format into eight hex digits. The fill takes bits 0 to 23, the index into
    /// Files.Formats bits 24 to 26, italic bit 27, bold 28, wrap 29, underline 30 and strike 31.
    /// Two hex digits of LayoutStyle follow. Example: fill FFFF00 with format index 2 and bold
    /// gives 12FFFF00, then 00 for layout 0.
    /// </summary>
    static string EncodeCellFormat(Cell cell) {
      int format = Array.IndexOf<string>(Files.Formats, cell.Format);
      return ((uint)(cell.Fill | (format << 24) | (cell.Bold ? 1 << 28 : 0) | (cell.Wrap ? 1 << 29 : 0) |
        (cell.Italic ? 1 << 27 : 0) | (cell.Underline ? 1 << 30 : 0) | (cell.Strike ? 1 << 31 : 0)))
        .ToString("X8", CultureInfo.InvariantCulture) + cell.LayoutStyle.ToString("X2", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Uses the current clipboard format when it is present. Otherwise it converts the older
    /// payload of eight-digit tokens by appending a layout field of 00 to each token. That older
    /// payload is rejected when its length is not a multiple of eight or exceeds 800000 characters.
    /// </summary>
    static string ReadClipboardFormat(IDataObject data) {
      string payload = data.GetData(FormattingClipboardFormat, false) as string;
      if (payload != null) return payload;
      string oldPayload = data.GetData("Cellwork.Formatting.v1", false) as string;
      if (oldPayload == null || oldPayload.Length % 8 != 0 || oldPayload.Length > 800000) return null;
      var converted = new System.Text.StringBuilder(oldPayload.Length / 8 * FormatTokenLength);
      for (int index = 0; index < oldPayload.Length; index += 8) converted.Append(oldPayload, index, 8).Append("00");
      return converted.ToString();
    }
    /// <summary>
    /// Applies the token at position index. The cell is left unchanged when the index lies past the
    /// payload, the attribute digits do not parse, or the format index has no entry in
    /// Files.Formats. Example: 12FFFF00 sets fill FFFF00, bold and format index 2. Layout is set
    /// only when its two digits parse.
    /// </summary>
    static void ApplyClipboardFormat(Cell cell, string payload, int index) {
      if (payload == null || index >= payload.Length / FormatTokenLength) return;
      uint attributes;
      if (!uint.TryParse(payload.Substring(index * FormatTokenLength, 8), NumberStyles.HexNumber,
          CultureInfo.InvariantCulture, out attributes)) return;
      int format = (int)(attributes >> 24) & 0x7;
      if (format >= Files.Formats.Length) return;
      cell.Fill = (int)attributes & 0xffffff;
      cell.Bold = (attributes & 1 << 28) != 0;
      cell.Wrap = (attributes & 1 << 29) != 0;
      cell.Italic = (attributes & 1 << 27) != 0;
      cell.Underline = (attributes & 1 << 30) != 0;
      cell.Strike = (attributes & 1u << 31) != 0;
      cell.Format = Files.Formats[format];
      int layout;
      if (int.TryParse(payload.Substring(index * FormatTokenLength + 8, 2), NumberStyles.HexNumber,
          CultureInfo.InvariantCulture, out layout)) cell.LayoutStyle = layout;
    }
    /// <summary>
    /// Works as a toggle, so a second call cancels. Otherwise it copies every cell of the selection
    /// into capturedFormats, row by row from the top-left corner. It then checks the painter
    /// button, sets the cross cursor and shows the hint.
    /// </summary>
    void ToggleFormatPainter() {
      if (capturedFormats != null) { CancelFormatPainter(); return; }
      FinishEdit();
      CellArea area = SelectedArea(false, OperationLimit);
      Cell[,] captured = new Cell[area.Bottom - area.Top + 1, area.Right - area.Left + 1];
      for (int row = 0; row < captured.GetLength(0); row++)
        for (int column = 0; column < captured.GetLength(1); column++)
          captured[row, column] = sheet.Read(Book.Key(area.Top + row, area.Left + column)).Copy();
      capturedFormats = captured;
      formatPainter.Checked = true;
      grid.Cursor = Cursors.Cross;
      grid.Focus();
      status.Text = FormatPainterHint;
    }
    void CancelFormatPainter() {
      if (capturedFormats == null) return;
      capturedFormats = null;
      formatPainter.Checked = false;
      grid.Cursor = Cursors.Default;
      QueueStatus();
    }
    /// <summary>
    /// Enter paints the captured formats onto the selection and Escape cancels. Other keys pass
    /// through, and no key is taken while nothing is captured.
    /// </summary>
    bool HandleFormatPainterKey(Keys key) {
      if (capturedFormats == null) return false;
      if (key == Keys.Escape) { CancelFormatPainter(); return true; }
      if (key != Keys.Enter) return false;
      Guard(PaintSelectedFormats);
      return true;
    }
  }
}
