/*
 * Builds the modal dialog that edits one column's row filter on the current sheet, plus the small
 * data classes used by filtering, search, pivot reports, dashboards, cell ranges and opened
 * workbooks. The dialog reads the saved SheetFilter for the chosen column, shows either a text or
 * number field, a range pair or a checklist of the column's distinct displayed values, and turns
 * the inputs into a RowFilter through BuildCondition. The loading and filling flags stop event
 * handlers from running while the dialog changes its own controls. Apply, remove and cancel report
 * OK, Abort or Cancel, and Condition carries the result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace wellavel
{
    internal sealed partial class Workspace : Form
    {
        private sealed partial class FilterDialog : Form
        {
            /// <summary>
            /// LoadColumn sets mode.SelectedIndex from the numeric value of a FilterKind, so each
            /// caption must sit at the index of its kind.
            /// </summary>
            private static readonly string[] labels = { "Enthält", "Enthält nicht", "Ist gleich", "Ist ungleich", "Beginnt mit", "Endet mit", "Ist leer", "Ist nicht leer", "Größer als", "Größer oder gleich", "Kleiner als", "Kleiner oder gleich", "Zwischen (einschließlich)", "Werte auswählen" };
            private readonly ComboBox column = new ComboBox();
            private readonly ComboBox mode = new ComboBox();
            private readonly TextBox text = new TextBox(), end = new TextBox(), search = new TextBox();
            private readonly CheckBox header = new CheckBox();
            private readonly CheckedListBox list = new CheckedListBox();
            private readonly Label guidance = new Label(), valueLabel = new Label(), endLabel = new Label();
            private readonly Button apply = new Button(), remove = new Button(), select = new Button(), deselect = new Button();
            /// <summary>
            /// Holds the checked values across searches, including values that the current search
            /// hides. It is case-insensitive, so "Abc" and "abc" count as one value.
            /// </summary>
            private readonly HashSet<string> checkedValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public FilterDialog(Workspace owner)
            {
                this.owner = owner;
                Text = "Zeilen filtern";
                ClientSize = new Size(480, 435); StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
                AutoScaleMode = AutoScaleMode.Dpi; Font = owner.cellFont; Icon = owner.Icon;
                BackColor = Paper; ForeColor = Ink;
                // Gives the first and last rows that the filter covers. When first is greater than
                // last, ColumnTitle falls back to bare column letters and the value scan finds no
                // rows.
                owner.FilterBounds(out first, out last);
                var columnLabel = LabelAt("Spalte", 16, 16, 170);
                var modeLabel = LabelAt("Bedingung", 219, 16, 238);
                column.Name = "FilterColumn"; mode.Name = "FilterMode"; column.AccessibleName = "Filterspalte"; mode.AccessibleName = "Filterbedingung";
                column.SetBounds(16, 40, 188, 28); mode.SetBounds(219, 40, 245, 28); column.DropDownStyle = mode.DropDownStyle = ComboBoxStyle.DropDownList; column.DropDownWidth = 340;
                column.Items.AddRange(Enumerable.Range(0, Book.Columns).Select(ColumnTitle).ToArray()); mode.Items.AddRange(labels);
                header.Text = "Erste belegte Zeile als Überschrift anzeigen"; header.SetBounds(16, 81, 448, 25);
                // With no saved filter for the sheet, the header option starts checked. Otherwise
                // it takes the saved KeepHeader.
                header.Checked = !owner.filters.TryGetValue(owner.sheet, out SheetFilter existingFilter) || existingFilter.KeepHeader;
                valueLabel.Text = "Text oder Wert"; valueLabel.SetBounds(16, 123, 214, 24);
                endLabel.Text = "Bis"; endLabel.SetBounds(248, 123, 216, 24);
                text.Name = "FilterText"; end.Name = "FilterEnd"; text.AccessibleName = "Filterwert"; end.AccessibleName = "Oberer Filterwert";
                text.SetBounds(16, 149, 448, 28); end.SetBounds(248, 149, 216, 28); text.MaxLength = end.MaxLength = 1000;
                searchLabel = LabelAt("Werte suchen", 16, 116, 128);
                search.Name = "FilterSearch"; search.AccessibleName = "Spaltenwerte suchen"; search.SetBounds(16, 141, 448, 28);
                list.Name = "FilterValues"; list.AccessibleName = "Angezeigte Spaltenwerte auswählen"; list.SetBounds(16, 175, 448, 150);
                list.IntegralHeight = false; list.CheckOnClick = true;
                Configure(select, "Treffer auswählen", "SelectFilterValues", 16, 331, 145);
                Configure(deselect, "Treffer abwählen", "DeselectFilterValues", 167, 331, 145);
                guidance.SetBounds(16, 370, 448, 24); guidance.ForeColor = Muted; guidance.AutoEllipsis = true;
                Configure(remove, "Spaltenfilter aufheben", "RemoveColumnFilter", 16, 399, 174);
                Configure(apply, "Anwenden", "ApplyRowFilter", 262, 399, 95, true);
                var cancel = new Button { DialogResult = DialogResult.Cancel };
                Configure(cancel, "Abbrechen", "CancelRowFilter", 369, 399, 95);
                Controls.AddRange(new Control[] { columnLabel, modeLabel, column, mode, header, valueLabel, text, endLabel, end, searchLabel, search, list, select, deselect, guidance, remove, apply, cancel });
                AcceptButton = apply; CancelButton = cancel;
                column.SelectedIndexChanged += delegate { LoadColumn(); };
                mode.SelectedIndexChanged += delegate { RefreshMode(); };
                search.TextChanged += delegate { RefreshValues(); };
                // Clearing the cached values makes RefreshValues scan the column again, because
                // the scan starts one row later when KeepHeader is set.
                header.CheckedChanged += delegate { available = null; RefreshMode(); };
                text.TextChanged += delegate { UpdateApplyState(); };
                end.TextChanged += delegate { UpdateApplyState(); };
                // ItemCheck fires before the box changes, so e.NewValue is the state being set.
                // While filling is true, the list is being rebuilt from checkedValues, so nothing
                // is recorded.
                list.ItemCheck += delegate(object sender, ItemCheckEventArgs e)
                {
                    if (filling)
                    {
                        return;
                    }
                    string value = ((ValueItem)list.Items[e.Index]).Value;
                    if (e.NewValue == CheckState.Checked)
                    {
                        checkedValues.Add(value);
                    }
                    else
                    {
                        checkedValues.Remove(value);
                    }
                    UpdateGuidance();
                };
                select.Click += delegate { ChooseVisible(true); }; deselect.Click += delegate { ChooseVisible(false); };
                // Abort means the caller should drop this column's condition.
                remove.Click += delegate { DialogResult = DialogResult.Abort; Close(); };
                apply.Click += delegate
                {
                    Condition = BuildCondition();
                    if (Condition == null)
                    {
                        return;
                    }
                    // A values filter that keeps every available value hides nothing, so it
                    // returns Abort, the same result as the remove button.
                    DialogResult = Kind == FilterKind.Values && available != null && available.All(value => checkedValues.Contains(value)) ? DialogResult.Abort : DialogResult.OK;
                    Close();
                };
                // Keys are laid out as row * Book.Columns + column, as CellArea also relies on, so
                // the remainder picks the current cell's column. Setting the index fires
                // LoadColumn, and RefreshMode runs again here in case the index did not change.
                column.SelectedIndex = owner.CurrentKey % Book.Columns; RefreshMode();
                // Focus goes to the search box for value lists, to the condition box for the blank
                // checks, and to the value field for all other kinds.
                ActiveControl = Kind == FilterKind.Values ? search : (Kind == FilterKind.Blank || Kind == FilterKind.NotBlank ? (Control)mode : text);
                // Selecting the prefilled text lets the user overwrite an existing value by
                // typing.
                Shown += delegate { if (text.Visible) text.SelectAll(); };
            }

            /// <summary>
            /// Labels each column with its letter plus the displayed value in the first filter row.
            /// A 40-character value becomes its first 35 characters plus an ellipsis, while one of
            /// 36 characters is kept whole. Line breaks become spaces, so the dropdown entry stays
            /// on one line.
            /// </summary>
            private string ColumnTitle(int index)
            {
                string letter = Book.Column(index);
                if (first > last)
                {
                    return letter;
                }
                string value = owner.calculator.Display(owner.sheet, Book.Key(first, index));
                return value.Length == 0 ? letter : letter + " · " + (value.Length > 36 ? value.Substring(0, 35) + "…" : value).Replace('\r', ' ').Replace('\n', ' ');
            }

            private static Label LabelAt(string caption, int x, int y, int width)
            {
                var l = new Label { Text = caption }; l.SetBounds(x, y, width, 24); return l;
            }

            private static void Configure(Button button, string caption, string name, int x, int y, int width, bool primary = false)
            {
                button.Name = name; button.Text = caption; button.SetBounds(x, y, width, 28); FoxTheme.StyleButton(button, primary);
            }

            /// <summary>
            /// Loads the saved condition of the selected column into the controls. The loading flag
            /// turns the SelectedIndexChanged and TextChanged handlers into no-ops while fields are
            /// set, and a single RefreshMode runs after the flag is cleared.
            /// </summary>
            private void LoadColumn()
            {
                loading = true;
                try
                {
                    owner.filters.TryGetValue(owner.sheet, out SheetFilter sheetFilter);
                    RowFilter old = null;
                    sheetFilter?.Conditions.TryGetValue(Column, out old);
                    // valuesLoaded is true only when a saved values filter exists. RefreshValues
                    // then keeps that saved selection instead of checking every value.
                    available = null; checkedValues.Clear(); valuesLoaded = old != null && old.Kind == FilterKind.Values;
                    if (old?.Values != null) checkedValues.UnionWith(old.Values);
                    text.Text = old?.Text ?? ""; end.Text = old?.End ?? "";
                    mode.SelectedIndex = (int)(old?.Kind ?? FilterKind.Contains); search.Clear(); remove.Enabled = old != null;
                }
                finally { loading = false; }
                RefreshMode();
            }

            /// <summary>
            /// Shows the controls that suit the chosen kind. The checklist appears for Values, both
            /// range fields for Between, and the single value field for every kind other than
            /// Values, Blank and NotBlank. The value field shrinks to half width so the upper bound
            /// fits beside it.
            /// </summary>
            private void RefreshMode()
            {
                if (loading || mode.SelectedIndex < 0)
                {
                    return;
                }
                bool values = Kind == FilterKind.Values, numeric = !values && Kind != FilterKind.Blank && Kind != FilterKind.NotBlank, between = Kind == FilterKind.Between;
                searchLabel.Visible = search.Visible = list.Visible = select.Visible = deselect.Visible = values;
                valueLabel.Visible = text.Visible = numeric;
                endLabel.Visible = end.Visible = between;
                text.Width = between ? 214 : 448;
                valueLabel.Text = UiLanguage.Text(between ? "Von" : (IsNumberFilter(Kind) ? "Zahl" : "Text oder Wert"));
                if (values)
                {
                    RefreshValues();
                }
                UpdateApplyState(); UpdateGuidance();
            }

            /// <summary>
            /// Scans the column once per cache reset, from first (or first + 1 when KeepHeader is
            /// set) through last, and collects distinct displayed values sorted case-insensitively
            /// by the current culture. It then refills the list with the entries whose shown text
            /// contains the search text. Matching uses ValueItem.ToString, so searching "leer" also
            /// finds the empty value.
            /// </summary>
            private void RefreshValues()
            {
                if (loading || Kind != FilterKind.Values)
                {
                    return;
                }
                if (available == null)
                {
                    var distinct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int row = first + (KeepHeader ? 1 : 0); row <= last; row++)
                    {
                        distinct.Add(owner.calculator.Display(owner.sheet, Book.Key(row, Column)));
                    }
                    available = distinct.OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase).ToList();
                    if (!valuesLoaded)
                    {
                        // Without a saved values filter, every value starts checked, which means
                        // the filter hides nothing until the user unchecks something.
                        checkedValues.UnionWith(available);
                    }
                    valuesLoaded = true;
                }
                filling = true; list.BeginUpdate();
                try
                {
                    list.Items.Clear();
                    foreach (string value in available)
                    {
                        var item = new ValueItem(value);
                        if (item.ToString().IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            list.Items.Add(item, checkedValues.Contains(value));
                        }
                    }
                }
                finally { list.EndUpdate(); filling = false; }
                UpdateGuidance();
            }

            /// <summary>
            /// Checks or unchecks only the entries the search currently shows. Values hidden by the
            /// search keep their state in checkedValues.
            /// </summary>
            private void ChooseVisible(bool value)
            {
                filling = true; list.BeginUpdate();
                try
                {
                    for (int index = 0; index < list.Items.Count; index++)
                    {
                        string item = ((ValueItem)list.Items[index]).Value;
                        if (value)
                        {
                            checkedValues.Add(item);
                        }
                        else
                        {
                            checkedValues.Remove(item);
                        }
                        list.SetItemChecked(index, value);
                    }
                }
                finally { list.EndUpdate(); filling = false; }
                UpdateGuidance();
            }

            private void UpdateGuidance()
            {
                // The count includes only the currently available values, so saved values that no
                // longer occur in the column are not counted. For example, with 5 available values
                // and 3 of them checked, it reads "3 von 5".
                guidance.Text = Kind == FilterKind.Values && available != null ? string.Format(UiLanguage.Text("{0} von {1} Werten ausgewählt"), available.Count(value => checkedValues.Contains(value)), available.Count) :
                    UiLanguage.Text(Kind == FilterKind.Blank || Kind == FilterKind.NotBlank ? "Ein leeres Formelergebnis zählt ebenfalls als leer." :
                    IsNumberFilter(Kind) ? "Zahlenwert eingeben, z. B. 12,5." : "Der Textvergleich ignoriert Groß- und Kleinschreibung.");
            }

            private void UpdateApplyState()
            {
                if (!loading)
                {
                    // Apply is enabled only while the inputs would form a valid condition, so the
                    // Apply handler's null check normally passes.
                    apply.Enabled = BuildCondition() != null;
                }
            }

            /// <summary>
            /// Returns null when the inputs are incomplete. That happens when a number field does
            /// not parse, when the upper bound of Between is below the lower one (5 to 3 fails, 3
            /// to 3 passes), or when a text kind has empty text. Blank and NotBlank are valid at
            /// once. Values are copied, so later clicks in the dialog leave the returned condition
            /// unchanged, and an empty selection is still accepted.
            /// </summary>
            private RowFilter BuildCondition()
            {
                if (mode.SelectedIndex < 0 || column.SelectedIndex < 0)
                {
                    return null;
                }
                var condition = new RowFilter { Kind = Kind, Text = text.Text, End = end.Text };
                if (Kind == FilterKind.Values)
                {
                    condition.Values = new HashSet<string>(checkedValues, StringComparer.OrdinalIgnoreCase);
                }
                else if (IsNumberFilter(Kind))
                {
                    if (!ParseFilterNumber(text.Text, out condition.Number))
                    {
                        return null;
                    }
                    if (Kind == FilterKind.Between && (!ParseFilterNumber(end.Text, out condition.EndNumber) || condition.EndNumber < condition.Number))
                    {
                        return null;
                    }
                }
                else if (Kind != FilterKind.Blank && Kind != FilterKind.NotBlank && text.Text.Length == 0)
                {
                    return null;
                }
                return condition;
            }

            private sealed class ValueItem
            {
                public readonly string Value;
                public ValueItem(string value)
                {
                    Value = value;
                }
                public override string ToString()
                {
                    // The empty value is shown as "(Leer)", and a cell that literally holds
                    // "(Leer)" is shown in quotes, so the two entries differ in the list.
                    return Value == "" ? "(Leer)" : (Value == "(Leer)" ? "„(Leer)“" : Value.Replace('\r', ' ').Replace('\n', ' '));
                }
            }
        }

        /// <summary>
        /// Text and End hold the raw field contents, and Number and EndNumber hold their parsed
        /// values for number kinds. Values is set only for value-list filters.
        /// </summary>
        private sealed class RowFilter
        {
            public FilterKind Kind;
            public string Text = "", End = "";
            public double Number, EndNumber;
            public HashSet<string> Values;
        }

        private sealed class SheetFilter
        {
            /// <summary>
            /// Maps a column index to its condition, so each column has at most one condition.
            /// </summary>
            public readonly Dictionary<int, RowFilter> Conditions = new Dictionary<int, RowFilter>();
            public bool KeepHeader = true;
        }

        private sealed class SearchOptions
        {
            public string Text = "", Replacement = "";
            public bool WholeWorkbook, MatchCase, Exact, Formulas;
            /// <summary>
            /// MatchCase switches between an exact ordinal comparison and an ordinal
            /// case-insensitive one.
            /// </summary>
            public StringComparison Comparison { get { return MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase; } }
            public bool Matches(string value)
            {
                // An empty search text never matches. Exact compares the whole value, while
                // otherwise a substring anywhere is enough.
                return Text.Length != 0 && (Exact ? string.Equals(value, Text, Comparison) : value.IndexOf(Text, Comparison) >= 0);
            }
        }
        private sealed class PivotValue
        {
            internal readonly List<int> Rows = new List<int>();
            private int count;
            private double sum, min = double.PositiveInfinity, max = double.NegativeInfinity;

            internal void Add(int row, object value)
            {
                // Every row is kept for the count mode, but only values that pass TryNumericValue feed
                // the sum, average, min and max. With 2, 4 and one value that fails, mode 1 shows
                // 3, the sum is 6 and the average is 3.
                Rows.Add(row);
                if (!TryNumericValue(value, out double number))
                {
                    return;
                }
                count++;
                sum += number;
                min = Math.Min(min, number);
                max = Math.Max(max, number);
            }
            /// <summary>
            /// Mode 0 is the sum, 1 the row count, 2 the average, 3 the minimum, and any other mode
            /// the maximum. Aggregates with no numeric value give an empty string. A sum that
            /// overflows to infinity shows "#NUM!".
            /// </summary>
            internal string Display(int mode)
            {
                if (mode == 1)
                {
                    // Counts every added row, including those whose value was not numeric, and
                    // formats the number with group separators.
                    return Rows.Count.ToString("N0");
                }
                if (count == 0)
                {
                    return "";
                }
                double value = mode == 3 ? min : (mode == 2 ? sum / count : (mode == 0 ? sum : max));
                return double.IsNaN(value) || double.IsInfinity(value) ? "#NUM!" : value.ToString("G10");
            }
        }

        private sealed class PivotGroup
        {
            internal readonly string Label;
            /// <summary>
            /// Keyed case-insensitively, so column keys that differ only in case share one array of
            /// values.
            /// </summary>
            internal readonly Dictionary<string, PivotValue[]> Cells = new Dictionary<string, PivotValue[]>(StringComparer.OrdinalIgnoreCase);
            internal PivotGroup(string label) { Label = label; }
        }

        private sealed class PivotReport
        {
            internal readonly List<PivotGroup> Groups = new List<PivotGroup>();
            internal readonly List<string> Columns = new List<string>();
            internal readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Separate from Groups, so a caller must handle the total row on its own, and its
            /// label is fixed as "Gesamt".
            /// </summary>
            internal readonly PivotGroup Total = new PivotGroup("Gesamt");
        }

        private sealed class DashboardTemplate
        {
            public readonly string Id, Title, Description, Group, First, Second, Ratio, Help;
            public readonly bool Money;
            public DashboardTemplate(string id, string title, string description, string group, string first, string second, string ratio, string help, bool money)
            {
                Id = id; Title = title; Description = description; Group = group; First = first; Second = second; Ratio = ratio; Help = help; Money = money;
            }
        }

        private sealed class DashboardRow
        {
            public DateTime Month;
            public string Group;
            public double First, Second;
        }

        /// <summary>
        /// Normalizes two cell keys given in any order into a rectangle. Each key is split into a
        /// row (key / Book.Columns) and a column (key % Book.Columns).
        /// </summary>
        private struct CellArea
        {
            public readonly int Top, Left, Bottom, Right;
            public CellArea(int a, int b)
            {
                Top = Math.Min(a / Book.Columns, b / Book.Columns); Bottom = Math.Max(a / Book.Columns, b / Book.Columns);
                Left = Math.Min(a % Book.Columns, b % Book.Columns); Right = Math.Max(a % Book.Columns, b % Book.Columns);
            }
            /// <summary>
            /// Both ends are inclusive, so a single cell counts 1 and a 2-row by 3-column range
            /// counts 6.
            /// </summary>
            public int Count { get { return (Bottom - Top + 1) * (Right - Left + 1); } }
            /// <summary>
            /// Formats the area as top-left and bottom-right addresses joined by a colon, even when
            /// both corners are the same cell.
            /// </summary>
            public override string ToString() { return Book.Address(Book.Key(Top, Left)) + ":" + Book.Address(Book.Key(Bottom, Right)); }
        }

        private sealed class HeadingValue
        {
            public string Heading, Text, DateFormat;
        }

        /// <summary>
        /// Keeps a loaded Book together with its Calculator and the flags read with it.
        /// </summary>
        private sealed class OpenedWorkbook
        {
            public Book Book;
            public Calculator Calculator;
            public string Revision;
            public bool Editable;
            public bool ValuesOnly;
        }
    }
}
