/*
 * Exercises sorting, filtering, grouped summaries, status statistics, sheet objects and pivot
 * reports in the workbook window by reflection. Private Workspace methods are called by name, and
 * private fields are read back: the active sheet, the hidden rows and the filter list. Cells are
 * filled with NewBook and Put, commands run through Call, and results are compared as the text the
 * calculator displays. Dialogs are driven by Modal, which polls the open forms on a WinForms timer
 * so that test code runs inside the dialog's modal loop. Refusals are checked by the text of their
 * InvalidOperationException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static wellavel.Tests.WindowFixture;

namespace wellavel.Tests;

/// <summary>Sort, filters, summaries, sheet objects and pivot reports.</summary>
[Collection("Window")]
public sealed class DataTests
{
    /// <summary>
    /// Shared window fixture for the Window collection; every test runs its body through
    /// fixture.Run.
    /// </summary>
    private readonly WindowFixture fixture;
    public DataTests(WindowFixture fixture) { this.fixture = fixture; }

    /// <summary>
    /// Reaches private and public instance members alike; Get and the reflective call of the grid's
    /// double-click handler both use it.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    static object Call(object target, string name, params object[] args) => WindowFixture.Call(target, name, args);
    /// <summary>
    /// Reads a field by name from the target's runtime type, so the pivot test can inspect report,
    /// group and cell objects it can only hold as object; an unknown name makes GetField return
    /// null and the call throws.
    /// </summary>
    static object Get(object target, string name) => target.GetType().GetField(name, Any).GetValue(target);
    /// <summary>
    /// Parses a member of a private enum nested in Workspace, such as FilterKind or SummaryKind, so
    /// enum values can be passed to private methods; an unknown name throws.
    /// </summary>
    static object Kind(string type, string name) => Enum.Parse(typeof(Workspace).GetNestedType(type, BindingFlags.NonPublic), name);
    /// <summary>
    /// Creates the private nested CellArea through its constructor, passing the two corner keys in
    /// the order given.
    /// </summary>
    static object Area(string from, string to) => Activator.CreateInstance(typeof(Workspace).GetNestedType("CellArea", BindingFlags.NonPublic), Key(from), Key(to));
    static Sheet Page(Workspace w) => WindowFixture.Field<Sheet>(w, "sheet");
    /// <summary>
    /// Hidden rows are zero-based and sorted ascending, so they compare against fixed arrays
    /// whatever the set's order; sheet row 2 shows up as 1.
    /// </summary>
    static int[] Hidden(Workspace w) => WindowFixture.Field<HashSet<int>>(w, "hiddenRows").OrderBy(row => row).ToArray();
    /// <summary>
    /// The field is read as object, so its count goes through the non-generic ICollection.
    /// </summary>
    static int Filters(Workspace w) => ((ICollection)WindowFixture.Field<object>(w, "filters")).Count;
    /// <summary>
    /// Assert.Throws wants exactly InvalidOperationException, not a subclass, and returns it, so
    /// each refusal is checked by its message text.
    /// </summary>
    static string Refused(Action action) => Assert.Throws<InvalidOperationException>(action).Message;
    /// <summary>
    /// Depth-first walk that yields each parent before its children, lazily through nested
    /// iterators.
    /// </summary>
    static IEnumerable<Control> All(Control root) { foreach (Control child in root.Controls) { yield return child; foreach (Control inner in All(child)) yield return inner; } }
    /// <summary>
    /// Single throws when no control or more than one matches, so a renamed or duplicated control
    /// fails the test instead of being silently picked.
    /// </summary>
    static T Named<T>(Control root, string name) where T : Control { return All(root).OfType<T>().Single(control => control.Name == name || control.AccessibleName == name); }
    /// <summary>
    /// Orders combo boxes top to bottom, then left to right, so boxes[i] picks a box by its place
    /// in the layout.
    /// </summary>
    static ComboBox[] Boxes(Form dialog) => All(dialog).OfType<ComboBox>().OrderBy(box => box.Top).ThenBy(box => box.Left).ToArray();

    /// <summary>
    /// Each address is shown by the calculator on the active sheet and the texts are joined with
    /// '|'; an empty cell appears as nothing between two bars.
    /// </summary>
    static string Show(Workspace w, params string[] cells) { var calculator = WindowFixture.Field<Calculator>(w, "calculator"); return string.Join("|", cells.Select(a => calculator.Display(Page(w), Key(a)))); }
    static void Go(Workspace w, string cell) => Call(w, "MoveByKeys", Key(cell), false);
    /// <summary>
    /// Go moves with false, then the far corner is reached with true, which makes from..to the
    /// selection.
    /// </summary>
    static void Select(Workspace w, string from, string to) { Go(w, from); Call(w, "MoveByKeys", Key(to), true); }
    /// <summary>
    /// Puts the cursor in the given cell and applies a quick filter of the named FilterKind there.
    /// </summary>
    static void Quick(Workspace w, string cell, string kind) { Go(w, cell); Call(w, "QuickFilter", Kind("FilterKind", kind)); }
    /// <summary>
    /// Adds an object through ReplaceSheetObject with null as its first argument; settings and
    /// option default to empty and zero for kinds that need neither.
    /// </summary>
    static void Add(Workspace w, SheetObjectKind kind, string name, string from, string to, string settings = "", int option = 0) =>
        Call(w, "ReplaceSheetObject", null, new SheetObject { Kind = kind, Name = name, Start = Key(from), End = Key(to), Settings = settings, Option = option });

    /// <summary>Opens a modal dialog and drives it from its message loop, as the self test does; a dialog left open is closed.</summary>
    static void Modal(Action open, Action<Form> drive)
    {
        // The forms open before the dialog are remembered, so the tick can take the first visible
        // form not in this list as the dialog. In a nested call the outer dialog is already in the
        // list, which lets the inner call find its own dialog.
        var before = Application.OpenForms.Cast<Form>().ToList(); Exception failure = null; bool seen = false;
        // open() blocks in the dialog's modal loop on the UI thread, and a WinForms timer ticks on
        // that thread, so the tick handler is what runs drive while the dialog is up; it polls
        // every 20 ms until a new form appears.
        using (var timer = new Timer { Interval = 20 })
        {
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => !before.Contains(form) && form.Visible);
                if (dialog == null) return;
                // Stopping the timer first keeps a later tick from driving the same dialog a
                // second time; seen records that a dialog appeared at all.
                timer.Stop(); seen = true;
                // Failures, failed assertions included, are kept instead of escaping through the
                // message loop. If drive leaves the dialog visible without a result, it is closed
                // so that open() can return.
                try { drive(dialog); } catch (Exception error) { failure = error; }
                finally { if (!dialog.IsDisposed && dialog.Visible && dialog.DialogResult == DialogResult.None) dialog.Close(); }
            };
            // Starting the timer before open() means it already runs when the modal loop begins;
            // open() returns only once the dialog has closed.
            timer.Start(); open();
        }
        // The driver's exception is thrown again on the test's own path, after the dialog is gone.
        if (failure != null) throw failure;
        // Fails when open() returned without any new visible form having appeared.
        Assert.True(seen, "The dialog opened");
    }
    /// <summary>
    /// The cursor is placed in the column's row-2 cell, below the header, before the filter dialog
    /// opens.
    /// </summary>
    static void Filter(Workspace w, string column, Action<Form> drive) { Go(w, column + "2"); Modal(() => Call(w, "EditFilter"), drive); }
    /// <summary>
    /// Picks a condition by its German label; an unknown label makes IndexOf return -1, which
    /// clears the selection instead of throwing.
    /// </summary>
    static void Mode(Form dialog, string label) { var mode = Named<ComboBox>(dialog, "FilterMode"); mode.SelectedIndex = mode.Items.IndexOf(label); }
    static void Condition(Form dialog, string label, string text, string end = "")
    {
        // The end box matters only for between conditions and is blanked otherwise, so a value
        // left from an earlier mode can't carry over.
        Mode(dialog, label); Named<TextBox>(dialog, "FilterText").Text = text; Named<TextBox>(dialog, "FilterEnd").Text = end;
        Named<Button>(dialog, "ApplyRowFilter").PerformClick();
    }

    // Sort dialog, quick sort, remove duplicates, fill down and right.

    [Fact]
    public void SortDialogOrdersRowsByTwoColumnsBelowTheHeader() => fixture.Run(w =>
    {
        // The two Apfel rows differ only in Menge, so the second sort key decides their order.
        NewBook(w, "A1=Name", "B1=Menge", "A2=Birne", "B2=4", "A3=Apfel", "B3=2", "A4=Cola", "B4=1", "A5=Apfel", "B5=12");
        // With the cursor in column B, the dialog is expected to preselect B as the first key,
        // which is index 1.
        Go(w, "B3");
        Modal(() => Call(w, "EditSort"), dialog =>
        {
            // First column and its order, then the second column and its order.
            var boxes = Boxes(dialog);
            Assert.Equal(1, boxes[0].SelectedIndex);
            // Box 0 picks column A, box 2 the second key and box 3 its direction; the expected
            // result puts Apfel 12 before Apfel 2, so the second key sorts Menge descending.
            boxes[0].SelectedIndex = 0; boxes[2].SelectedIndex = 2; boxes[3].SelectedIndex = 1;
            dialog.AcceptButton.PerformClick();
        });
        // The header row stays at the top, and whole rows move together.
        Assert.Equal("Name|Apfel|Apfel|Birne|Cola", Show(w, "A1", "A2", "A3", "A4", "A5"));
        Assert.Equal("Menge|12|2|4|1", Show(w, "B1", "B2", "B3", "B4", "B5"));
    });

    [Fact]
    public void QuickSortWidensAColumnToItsBlockWithinTheSelectedRows() => fixture.Run(w =>
    {
        // Row 5 is empty, so the block around B ends at row 4 and Ost in row 6 stays outside it.
        NewBook(w, "A1=Team", "B1=Betrag", "C1=Notiz", "A2=Nord", "B2=5", "C2=n", "A3=Süd", "B3=20", "C3=s", "A4=West", "B4=10", "C4=w", "A6=Ost", "B6=99");
        // Descending on Betrag reorders whole rows of A1:C4: 20, 10, 5 gives Süd, West, Nord, and
        // the Notiz texts move along with their rows.
        Select(w, "B1", "B4"); Call(w, "QuickSort", true);
        Assert.Equal("Team|Süd|West|Nord||Ost", Show(w, "A1", "A2", "A3", "A4", "A5", "A6"));
        Assert.Equal("s|w|n", Show(w, "C2", "C3", "C4"));
        // A one-row selection has a header but no data row, so quick sort refuses it.
        Select(w, "A1", "C1");
        Assert.Equal("Markiere eine Überschrift und mindestens eine Datenzeile.", Refused(() => Call(w, "QuickSort", false)));
    });

    [Fact]
    public void SortOrdersValueKindsAndRefusesUnsafeAreas() => fixture.Run(w =>
    {
        // Column A mixes numbers, texts, a boolean, an error and an empty A6; B6 keeps row 6
        // inside the area.
        NewBook(w, "A1=Wert", "A2=3", "A3=b", "A4=TRUE", "A5==1/0", "B6=leer", "A7=A", "A8=1");
        // Each call sorts an area with a header row by its first column in the given direction;
        // the last two arguments are the same in every call.
        Action<string, bool> sort = (end, descending) => Call(w, "SortArea", Area("A1", end), true, 0, descending, -1, false);
        string[] column = { "A1", "A2", "A3", "A4", "A5", "A6", "A7", "A8" };
        // Numbers, text and booleans swap with the direction; errors and empty cells stay last.
        sort("B8", false);
        // Ascending: numbers 1 and 3, then texts A and b, then TRUE; the error and the empty cell
        // follow.
        Assert.Equal("Wert|1|3|A|b|TRUE|#DIV/0!|", Show(w, column));
        sort("B8", true);
        Assert.Equal("Wert|TRUE|b|A|3|1|#DIV/0!|", Show(w, column));
        // A1:C100000 spans 3 × 100,000 = 300,000 cells, above the 250,000 limit.
        Assert.Equal(string.Format("Der Bereich darf höchstens {0:N0} Zellen umfassen.", 250000), Refused(() => sort("C100000", false)));
        // Merging C1:C2 places a merged cell inside A1:C8.
        Select(w, "C1", "C2"); Call(w, "MergeAndCenter");
        Assert.Equal("Hebe die Zellverbindungen im Bereich zuerst auf.", Refused(() => sort("C8", false)));
        // Undoing the merge clears the way for the next refusal.
        Call(w, "RunHistory", false);
        // Below the header only B6 is filled, so a not-blank filter on B hides rows inside A1:C8.
        Quick(w, "B1", "NotBlank");
        Assert.StartsWith("Der Bereich enthält ausgeblendete Zeilen.", Refused(() => sort("C8", false)));
        // SEQUENCE(2) in D1 spills its result into D2, inside the area A1:D8.
        Call(w, "ClearFilter"); Put(w, "D1==SEQUENCE(2)");
        Assert.StartsWith("Der Bereich enthält eine dynamische Ergebnisformel.", Refused(() => sort("D8", false)));
        Select(w, "A1", "B1");
        // EditSort refuses a one-row selection before any dialog opens, so Refused needs no Modal
        // here.
        Assert.Equal("Zum Sortieren werden mindestens zwei Zeilen benötigt.", Refused(() => Call(w, "EditSort")));
    });

    [Fact]
    public void RemoveDuplicatesAsksThenKeepsFirstOfEqualRows() => fixture.Run(w =>
    {
        // apfel/2 repeats Apfel/2 ignoring case, and 45292 is the serial of 2024-01-01; the text '2 differs from the number 2.
        NewBook(w, "A1=Obst", "B1=Menge", "A2=Apfel", "B2=2", "A3=apfel", "B3=2", "A4=Apfel", "B4='2", "A5=Datum", "B5=2024-01-01", "A6=datum", "B6=45292", "A7=Birne", "B7=1");
        string[] column = { "A2", "A3", "A4", "A5", "A6", "A7" };
        // The selection includes the header row, which is never counted as a duplicate.
        Select(w, "A1", "B7");
        // Cancelling the confirmation leaves every row as it was.
        Modal(() => Call(w, "RemoveDuplicates"), box => box.DialogResult = DialogResult.Cancel);
        Assert.Equal("Apfel|apfel|Apfel|Datum|datum|Birne", Show(w, column));
        Modal(() => Call(w, "RemoveDuplicates"), box => box.DialogResult = DialogResult.OK);
        // Rows 3 and 6 repeat rows 2 and 5 and are removed; the rows below move up and leave the
        // last two rows empty. Row 4 stays because its text '2 differs from the number 2.
        Assert.Equal("Apfel|Apfel|Datum|Birne||", Show(w, column));
        // B3 holds the text '2, which is displayed as 2.
        Assert.Equal("2|2|2024-01-01|1||", Show(w, "B2", "B3", "B4", "B5", "B6", "B7"));
        Assert.Equal("2 doppelte Zeilen entfernt.", WindowFixture.Field<Label>(w, "status").Text);
    });

    [Fact]
    public void FillDownAndRightCopyTheFirstCellWithShiftedFormulas() => fixture.Run(w =>
    {
        NewBook(w, "A1=2", "A2=3", "A3=4", "B1==A1*2");
        // Filling down copies B1 with row references moved by each row's offset; filling right
        // moves column references by the column offset.
        Select(w, "B1", "B3"); Call(w, "FillSelection", false);
        Select(w, "B1", "D1"); Call(w, "FillSelection", true);
        Assert.Equal(new[] { "=A2*2", "=A3*2", "=B1*2", "=C1*2" }, new[] { "B2", "B3", "C1", "D1" }.Select(a => Page(w).Read(Key(a)).Text));
        // B3 = A3*2 = 4*2 = 8. D1 = C1*2, with C1 = B1*2 = 8 because B1 = 2*2 = 4, so D1 is 16.
        Assert.Equal("8|16", Show(w, "B3", "D1"));
        Select(w, "B1", "C1");
        // One row gives nothing to fill downward, and below one column gives nothing to fill to
        // the right.
        Assert.Equal("Wähle mindestens zwei Zeilen zum Ausfüllen.", Refused(() => Call(w, "FillSelection", false)));
        Select(w, "B1", "B2");
        Assert.Equal("Wähle mindestens zwei Spalten zum Ausfüllen.", Refused(() => Call(w, "FillSelection", true)));
    });

    // Filters.

    [Fact]
    public void FilterDialogCombinesAConditionWithAValueList() => fixture.Run(w =>
    {
        NewBook(w, "A1=Team", "B1=Betrag", "A2=Nord", "B2=5", "A3=Süd", "B3=20", "A4=Nord", "B4=30", "A5=West", "B5=40");
        // Betrag above 10 keeps 20, 30 and 40, hiding only row 2 (index 1) with its 5.
        Filter(w, "B", dialog => Condition(dialog, "Größer als", "10"));
        Assert.Equal(new[] { 1 }, Hidden(w));
        Filter(w, "A", dialog =>
        {
            Mode(dialog, "Werte auswählen");
            var values = Named<CheckedListBox>(dialog, "FilterValues");
            // The value list holds each team once, sorted, although Nord occurs twice.
            Assert.Equal(new[] { "Nord", "Süd", "West" }, values.Items.Cast<object>().Select(item => item.ToString()));
            // Clearing all and checking only Nord keeps Nord rows; the Betrag filter still stands.
            Named<Button>(dialog, "DeselectFilterValues").PerformClick(); values.SetItemChecked(0, true);
            Named<Button>(dialog, "ApplyRowFilter").PerformClick();
        });
        // Index 1 stays hidden by the Betrag filter, and indexes 2 and 4 (Süd, West) are hidden by
        // the value list.
        Assert.Equal(new[] { 1, 2, 4 }, Hidden(w));
    });

    [Fact]
    public void QuickFiltersClearByColumnSheetAndWorkbook() => fixture.Run(w =>
    {
        NewBook(w, "A1=Team", "B1=Notiz", "A2=Nord", "B2=x", "A3=Süd", "A4=West", "B4=y", "A5==\"\"");
        Sheet first = Page(w);
        // Not blank on B hides rows 3 and 5 (indexes 2 and 4), and blank on A hides rows 2 to 4
        // (indexes 1 to 3), so together they hide indexes 1 to 4.
        Quick(w, "B1", "NotBlank"); Quick(w, "A1", "Blank");
        Assert.Equal(new[] { 1, 2, 3, 4 }, Hidden(w));
        // Removing only column A's filter leaves B's in place, so indexes 2 and 4 stay hidden.
        Filter(w, "A", dialog => Named<Button>(dialog, "RemoveColumnFilter").PerformClick());
        Assert.Equal(new[] { 2, 4 }, Hidden(w));
        Call(w, "ClearFilter");
        Assert.Empty(Hidden(w));
        Quick(w, "A1", "NotBlank");
        // On the new sheet A2 is blank, so the not-blank filter hides row index 1 there.
        Call(w, "AddSheet"); Put(w, "A1=Kopf", "A3=1"); Quick(w, "A1", "NotBlank");
        Sheet second = Page(w);
        Assert.Equal(new[] { 1 }, second.FilteredRows);
        // Run from the first sheet, this clears the second sheet's filtered rows as well and
        // leaves no stored filter.
        Call(w, "SelectSheet", first); Call(w, "ClearWorkbookFilters");
        Assert.Empty(Hidden(w)); Assert.Empty(second.FilteredRows); Assert.Equal(0, Filters(w));
    });

    /// <summary>
    /// Rows A2:A8 are indexes 1 to 7, and shown lists the indexes a condition keeps. For example,
    /// greater than 5 keeps 10 (index 3) and the date (index 7) but not the text '10 at index 4.
    /// The between case takes 4,5 with a decimal comma as its lower bound.
    /// </summary>
    [Theory]
    [InlineData("Enthält", "nord", new[] { 1, 6 })]
    [InlineData("Enthält nicht", "nord", new[] { 2, 3, 4, 5, 7 })]
    [InlineData("Ist gleich", "10", new[] { 3, 4 })]
    [InlineData("Ist ungleich", "10", new[] { 1, 2, 5, 6, 7 })]
    [InlineData("Beginnt mit", "NORDW", new[] { 6 })]
    [InlineData("Endet mit", "0", new[] { 3, 4 })]
    [InlineData("Ist leer", "", new[] { 5 })]
    [InlineData("Ist nicht leer", "", new[] { 1, 2, 3, 4, 6, 7 })]
    [InlineData("Größer als", "5", new[] { 3, 7 })]
    [InlineData("Größer oder gleich", "5", new[] { 2, 3, 7 })]
    [InlineData("Kleiner als", "10", new[] { 2 })]
    [InlineData("Kleiner oder gleich", "10", new[] { 2, 3 })]
    [InlineData("Zwischen (einschließlich)", "4,5", new[] { 2, 3 }, "10")]
    public void EachDialogConditionKeepsItsRows(string label, string text, int[] shown, string end = "") => fixture.Run(w =>
    {
        // Text conditions read the shown text; number conditions take numbers and dates, never the text '10.
        NewBook(w, "A1=Wert", "A2=Nord", "A3=5", "A4=10", "A5='10", "A6==\"\"", "A7=Nordwest", "A8=2024-01-02");
        Filter(w, "A", dialog => Condition(dialog, label, text, end));
        // Except yields the indexes not shown, in ascending order, which matches the sorted
        // Hidden.
        Assert.Equal(Enumerable.Range(1, 7).Except(shown), Hidden(w));
    });

    [Fact]
    public void FilterDialogAppliesOnlyCompleteConditions() => fixture.Run(w =>
    {
        NewBook(w, "A1=5", "A2=5", "A3=10", "A4=x");
        Filter(w, "A", dialog =>
        {
            var apply = Named<Button>(dialog, "ApplyRowFilter"); var text = Named<TextBox>(dialog, "FilterText"); var end = Named<TextBox>(dialog, "FilterEnd");
            // A lower bound above the upper bound disables Apply; equal bounds enable it again.
            Mode(dialog, "Zwischen (einschließlich)"); text.Text = "10"; end.Text = "5"; Assert.False(apply.Enabled);
            end.Text = "10"; Assert.True(apply.Enabled);
            // Greater than needs a number, so the text zehn leaves the condition incomplete.
            Mode(dialog, "Größer als"); text.Text = "zehn"; Assert.False(apply.Enabled);
            // A text condition with empty text can't apply, while Ist leer needs no text at all.
            Mode(dialog, "Enthält"); text.Text = ""; Assert.False(apply.Enabled);
            Mode(dialog, "Ist leer"); Assert.True(apply.Enabled);
            // A value list with every value checked removes the column's filter instead of storing one.
            Mode(dialog, "Werte auswählen"); apply.PerformClick();
            // Abort is the result the dialog gives when it removes the column's filter.
            Assert.Equal(DialogResult.Abort, dialog.DialogResult);
        });
        Assert.Equal(0, Filters(w));
        // Without the header option the first row is filtered like any other.
        Filter(w, "A", dialog => { All(dialog).OfType<CheckBox>().Single().Checked = false; Condition(dialog, "Ist gleich", "10"); });
        // With the header option cleared, rows 1 to 4 all count, and equal to 10 keeps only A3, so
        // indexes 0, 1 and 3 are hidden.
        Assert.Equal(new[] { 0, 1, 3 }, Hidden(w));
    });

    // Grouped summaries and statistics.

    [Fact]
    public void SummaryDialogWritesAveragesToANewSheet() => fixture.Run(w =>
    {
        NewBook(w, "A1=Team", "B1=Betrag", "A2=Nord", "B2=10", "A3=Süd", "B3=4", "A4=Nord", "B4=20");
        // The cursor on A1 makes A the group column; the dialog preselects Betrag as the value
        // column.
        Go(w, "A1");
        Modal(() => Call(w, "ShowSummary"), dialog =>
        {
            // Group column, value column, calculation.
            var boxes = Boxes(dialog);
            Assert.Equal(1, boxes[1].SelectedIndex);
            // Choosing index 2 of the calculation box gives Mittelwert, as the header B1 shows
            // below.
            boxes[2].SelectedIndex = 2; dialog.AcceptButton.PerformClick();
        });
        Assert.Equal("Auswertung", Page(w).Name);
        // The result lands on a new active sheet: Nord averages (10 + 20) / 2 = 15, and Süd keeps
        // its single 4.
        Assert.Equal("Team|Mittelwert|Nord|15|Süd|4", Show(w, "A1", "B1", "A2", "B2", "A3", "B3"));
        // Undoing the summary removes its sheet again.
        Call(w, "RunHistory", false);
        Assert.Single(WindowFixture.Field<Book>(w, "book").Sheets);
    });

    [Fact]
    public void SummaryGroupsByValueKindAndSkipsHiddenRows() => fixture.Run(w =>
    {
        NewBook(w, "A1=Team", "B1=Betrag", "C1=Sichtbar", "A2=Nord", "B2=10", "C2=ja", "A3=nord", "B3=20", "C3=ja", "A4=1", "B4=5", "C4=ja",
            "A5='1", "B5=7", "C5=ja", "B6=3", "C6=ja", "A7=Süd", "B7=x", "C7=ja", "A8=West", "B8=100");
        // Row 8 has nothing in C, so this filter hides it and West's 100 never counts.
        Quick(w, "C1", "NotBlank");
        // Builds a summary over A1:C8 with group column 0 and value column 1, using the kind's
        // name as the heading. Seven result rows are read as group=value from the stored texts, so
        // text cells show their leading apostrophe.
        Func<string, string> rows = kind => { var result = (Sheet)Call(w, "BuildSummary", Area("A1", "C8"), 0, 1, Kind("SummaryKind", kind), kind, false); return string.Join("|", Enumerable.Range(0, 7).Select(row => result.Read(Book.Key(row, 0)).Text + "=" + result.Read(Book.Key(row, 1)).Text)); };
        // Nord and nord merge into 10 + 20 = 30, while the number 1 and the text '1 stay apart.
        // The row with no team becomes (Leer), Süd's x adds nothing and gives 0, and the seventh
        // row is empty.
        Assert.Equal("'Team='Sum|'Nord=30|1=5|'1=7|'(Leer)=3|'Süd=0|=", rows("Sum"));
        // Süd has no number, so its average stays empty instead of 0.
        Assert.Equal("'Team='Average|'Nord=15|1=5|'1=7|'(Leer)=3|'Süd=|=", rows("Average"));
        Assert.Equal("'Team='CountRows|'Nord=2|1=1|'1=1|'(Leer)=1|'Süd=1|=", rows("CountRows"));
        // Row 7 is the header of this area and row 8 is hidden, so no visible data row is left.
        Assert.Equal("Es gibt keine sichtbaren Datenzeilen für die Auswertung.", Refused(() => Call(w, "BuildSummary", Area("A7", "C8"), 0, 1, Kind("SummaryKind", "Max"), "Max", false)));
        Put(w, "B2=1e308", "B3=1e308");
        // 1e308 + 1e308 = 2e308, beyond the largest double near 1.8e308, so the sum is refused.
        Assert.Equal("Ein Ergebnis der Auswertung liegt außerhalb des Zahlenbereichs.", Refused(() => rows("Sum")));
    });

    [Fact]
    public void StatisticsSumSelectionsAndCountVisibleCells() => fixture.Run(w =>
    {
        NewBook(w, "A1=Team", "B1=Betrag", "A2=Nord", "B2=8", "A3=Süd", "B3=15", "A4=Nord", "B4=-2", "A5=West", "B5==1/0", "A6=Ost", "B6=x", "B7=100");
        // B1:B4 holds the header text and the numbers 8, 15 and -2, so the sum is 21 and the mean
        // 7.
        Select(w, "B1", "B4"); Call(w, "UpdateStatus");
        string status = WindowFixture.Field<Label>(w, "status").Text;
        Assert.Contains("Summe 21", status); Assert.Contains("Mittelwert 7", status);
        // Row 7 has no team, so this filter hides it and the 100 in B7 drops out.
        Quick(w, "A1", "NotBlank");
        // Visible B2:B6 hold 8, 15, -2, an error and x: five filled cells, three numbers and one
        // error. The sum, mean, minimum and maximum use only the three numbers.
        Assert.Equal("B2:B7 · Belegt: 5 · Zahlen: 3 · Fehler: 1" + Environment.NewLine + "Summe: 21 · Mittelwert: 7 · Minimum: -2 · Maximum: 15", Call(w, "RunReportCommand", "statistik B2:B7"));
    });

    // Sheet objects and their manage dialog.

    [Fact]
    public void ManageDialogAddsShowsAndRemovesANamedRange() => fixture.Run(w =>
    {
        NewBook(w, "A1=Team", "B1=Betrag", "A2=Nord", "B2=12", "A3=Süd", "B3=25");
        Select(w, "B2", "B3");
        // New, edit, show, remove, close.
        Func<Form, Button[]> buttons = dialog => All(dialog).OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().ToArray();
        Modal(() => Call(w, "ManageSheetObjects"), manage =>
        {
            // Show stays disabled while the list has no entry.
            Assert.False(buttons(manage)[2].Enabled);
            Modal(() => buttons(manage)[0].PerformClick(), edit =>
            {
                // The editor is prefilled with the current selection B2:B3.
                Assert.Equal("B2:B3", Named<TextBox>(edit, "Zellbereich").Text);
                Named<TextBox>(edit, "Name").Text = "Betrag"; edit.AcceptButton.PerformClick();
            });
            Assert.Equal("Benannter Bereich · Betrag · B2:B3", All(manage).OfType<ListBox>().Single().Items[0]);
            // The cursor moves to A1 first, so the jump back to B2 can be seen in the address box.
            Go(w, "A1"); buttons(manage)[2].PerformClick();
        });
        Assert.Equal("B2", WindowFixture.Field<TextBox>(w, "address").Text);
        Put(w, "D1==SUM(Betrag)");
        // SUM(Betrag) resolves the named range B2:B3: 12 + 25 = 37.
        Assert.Equal("37", Show(w, "D1"));
        Modal(() => Call(w, "ManageSheetObjects"), manage =>
        {
            // Remove asks first; confirming with OK deletes the range and empties the list.
            Modal(() => buttons(manage)[3].PerformClick(), box => box.DialogResult = DialogResult.OK);
            Assert.Empty(All(manage).OfType<ListBox>().Single().Items);
        });
        // With the name gone, the same formula shows #NAME?.
        Assert.Equal("#NAME?", Show(w, "D1"));
    });

    [Fact]
    public void TablesGrowByRowsRightBelowWithinLimits() => fixture.Run(w =>
    {
        NewBook(w, "A1=Team", "B1=Betrag", "C1=Doppelt", "A2=Nord", "B2=12", "C2==B2*2", "A3=Süd", "B3=25", "C3==B3*2", "E1==SUM(Umsatz[Betrag])");
        // The table covers A1:C3 with a calculated column C; the list covers A2:A3.
        Add(w, SheetObjectKind.Table, "Umsatz", "A1", "C3"); Add(w, SheetObjectKind.List, "Teams", "A2", "A3", "Nord\nSüd\nWest");
        Put(w, "A4=West", "B4=5");
        Sheet sheet = Page(w);
        // Writing row 4, directly below, grows both objects to row 4.
        Assert.Equal(new[] { Key("C4"), Key("A4") }, sheet.Objects.Select(item => item.End));
        // The new table row takes C's formula, with its row moved to 4.
        Assert.Equal("=B4*2", sheet.Read(Key("C4")).Text);
        // The structured reference now covers three rows: 12 + 25 + 5 = 42, and C4 = 5 × 2 = 10.
        Assert.Equal("42|10", Show(w, "E1", "C4"));
        Put(w, "B6=1");
        // Row 6 is not directly below the table, so the table keeps its end at C4.
        Assert.Equal(Key("C4"), sheet.Objects[0].End);
        // 200 columns times 501 new rows pass the limit of 100,000 new cells; growing into another table is refused.
        NewBook(w, "A5=Kopf", "A6=1");
        // GR is column 7 × 26 + 18 = 200, so Breit spans 200 columns; Zweite starts at A5.
        Add(w, SheetObjectKind.Table, "Breit", "A1", "GR2"); Add(w, SheetObjectKind.Table, "Zweite", "A5", "B6");
        Assert.Equal("Zu viele neue Tabellenzellen in einem Schritt.", Refused(() => Put(w, Enumerable.Range(3, 501).Select(row => "C" + row + "=x").ToArray())));
        Assert.Equal("Die Tabelle würde eine andere strukturierte Tabelle überlappen.", Refused(() => Put(w, "A3=x", "A4=y", "A5=Neu")));
        // Both refusals leave every cell unwritten: A3 is still empty and A5 still holds Kopf.
        Assert.Equal("|Kopf", Show(w, "A3", "A5"));
        Assert.Equal(Key("GR2"), Page(w).Objects[0].End);
    });

    /// <summary>
    /// Each case breaks one rule on name, range or settings. abc12 reads like a cell address and
    /// TRUE like a boolean, 1x starts with a digit, a one-row table has no data row, and the list
    /// Ja and ja repeats a choice when case is ignored.
    /// </summary>
    [Theory]
    [InlineData(SheetObjectKind.NamedRange, "abc12", "A1:A2", "", 0)]
    [InlineData(SheetObjectKind.NamedRange, "TRUE", "A1:A2", "", 0)] [InlineData(SheetObjectKind.Table, "r", "A1:B2", "", 0)]
    [InlineData(SheetObjectKind.NamedRange, "1x", "A1:A2", "", 0)]
    [InlineData(SheetObjectKind.Table, "Flach", "A1:B1", "", 0)] [InlineData(SheetObjectKind.Chart, "Breit", "A1:J2", "", 0)]
    [InlineData(SheetObjectKind.List, "Doppelt", "A1:A2", "Ja\nja", 0)] [InlineData(SheetObjectKind.List, "Formel", "A1:A2", "=A1", 0)]
    [InlineData(SheetObjectKind.Highlight, "Hoch", "A1:A2", "viel", 1)] [InlineData(SheetObjectKind.Pivot, "Pivot", "A1:B3", "0,1", 0)]
    public void InvalidObjectsAreRefused(SheetObjectKind kind, string name, string range, string settings, int option) => fixture.Run(w =>
    {
        NewBook(w);
        string[] corners = range.Split(':');
        Assert.StartsWith("Prüfe Name, Zellbereich und Einstellungen.", Refused(() => Add(w, kind, name, corners[0], corners[1], settings, option)));
        // A refused object is not added.
        Assert.Empty(Page(w).Objects);
    });

    [Fact]
    public void FormulaNamesAreUniqueInTheWorkbookOtherNamesPerSheet() => fixture.Run(w =>
    {
        NewBook(w);
        // A name may start with an underscore and contain a dot.
        Add(w, SheetObjectKind.NamedRange, "_Umsatz.2024", "A1", "A2"); Add(w, SheetObjectKind.Table, "Kunden", "B1", "C2");
        const string taken = "Dieser Name ist bereits vergeben.";
        // Names compare ignoring case, so kunden clashes with the table Kunden on the same sheet.
        Assert.Equal(taken, Refused(() => Add(w, SheetObjectKind.List, "kunden", "D1", "D2", "Ja")));
        Call(w, "AddSheet");
        // A named range on another sheet still clashes with Kunden, because formula names are
        // unique across the workbook.
        Assert.Equal(taken, Refused(() => Add(w, SheetObjectKind.NamedRange, "KUNDEN", "A1", "A1")));
        // A list is not a formula name, so it may reuse Kunden on a sheet of its own.
        Add(w, SheetObjectKind.List, "Kunden", "A1", "A2", "Ja");
        Assert.Single(Page(w).Objects);
    });

    [Fact]
    public void DropdownListsAcceptOnlyTheirChoicesAndHighlightsWinOverTables() => fixture.Run(w =>
    {
        NewBook(w, "A1=Status", "B1=Betrag", "B2=12", "B3=25");
        Add(w, SheetObjectKind.List, "Status", "A2", "A3", "Offen\nErledigt"); Add(w, SheetObjectKind.Table, "Liste", "A1", "B3");
        Add(w, SheetObjectKind.Highlight, "Hoch", "B2", "B3", "20", 1); Add(w, SheetObjectKind.Highlight, "Off", "A2", "A3", "off", 0);
        // List choices match ignoring case, and a text written with an apostrophe counts as its
        // text.
        Put(w, "A2=offen", "A3='Erledigt");
        // One invalid cell refuses the whole batch, so C2 stays empty as well.
        Assert.StartsWith("A2 erwartet einen Wert aus „Status“.", Refused(() => Put(w, "C2=x", "A2=Falsch")));
        // A formula is refused even when its result would be a valid choice.
        Assert.StartsWith("A3 erwartet", Refused(() => Put(w, "A3==\"Offen\"")));
        Assert.Equal("offen|Erledigt|", Show(w, "A2", "A3", "C2"));
        // Clearing a list cell is allowed.
        Put(w, "A3=");
        Go(w, "C2"); Assert.False((bool)Call(w, "ShowCellChoices"));
        // Outside a list there are no choices; on A2 a choice list opens and is closed again with
        // Escape.
        Go(w, "A2"); Assert.True((bool)Call(w, "ShowCellChoices"));
        SendKeys.SendWait("{ESC}");
        // Header, plain odd row, highlighted number, striped even row, highlighted text.
        var calculator = WindowFixture.Field<Calculator>(w, "calculator");
        // ObjectFill gets each cell's key and calculated value and returns a fill as an integer;
        // B3 and A2 share the same highlight value, and B2 gets 0.
        Assert.Equal(new[] { 13362655, 0, 16769190, 15792117, 16769190 }, new[] { "A1", "B2", "B3", "A3", "A2" }.Select(a => (int)Call(w, "ObjectFill", Key(a), calculator.Value(Page(w), Key(a)))));
    });

    // Pivot reports with drill-down.

    [Fact]
    public void PivotDialogAggregatesAndDrillsDownToSourceRows() => fixture.Run(w =>
    {
        // Nord and nord group together, and C5 holds the text x.
        NewBook(w, "A1=Team", "B1=Monat", "C1=Betrag", "A2=Nord", "B2=Jan", "C2=10", "A3=Süd", "B3=Jan", "C3=4", "A4=nord", "B4=Feb", "C4=20", "A5=Süd", "B5=Feb", "C5=x");
        Add(w, SheetObjectKind.Pivot, "Teams", "A1", "C5", "1,3");
        Modal(() => Call(w, "ShowSavedPivot", Page(w).Objects[0], Area("A1", "C5"), w), dialog =>
        {
            var results = All(dialog).OfType<DataGridView>().Single();
            Func<int, string> column = index => string.Join("|", results.Rows.Cast<DataGridViewRow>().Select(row => row.Cells[index].Value));
            // Summed: Nord 10 + 20 = 30, Süd 4 with x ignored, total 34.
            Assert.Equal("Nord|Süd|Gesamt", column(0)); Assert.Equal("30|4|34", column(1));
            Named<ComboBox>(dialog, "Berechnung").SelectedIndex = 1;
            // Calculation index 1 counts rows, Süd's text row included: 2, 2 and 4.
            Assert.Equal("2|2|4", column(1));
            // The protected OnCellDoubleClick is invoked by reflection with Nord's value cell
            // (column 1, row 0), which opens the drill-down dialog.
            Modal(() => typeof(DataGridView).GetMethod("OnCellDoubleClick", Any).Invoke(results, new object[] { new DataGridViewCellEventArgs(1, 0) }), rows =>
            {
                var grid = All(rows).OfType<DataGridView>().Single();
                Assert.Equal("2 Quelldatensätze", rows.Text);
                // The drill-down lists Nord's source rows with their sheet row numbers 2 and 4.
                Assert.Equal("2:Nord:Jan|4:nord:Feb", string.Join("|", Enumerable.Range(0, grid.RowCount).Select(row => grid[0, row].Value + ":" + grid[1, row].Value + ":" + grid[2, row].Value)));
            });
            Named<ComboBox>(dialog, "Spalten").SelectedIndex = 2;
            // Columns from the Monat field split the count by month and add a Gesamt column.
            Assert.Equal(new[] { "A · Team", "Jan · Anzahl (C)", "Feb · Anzahl (C)", "Gesamt · Anzahl (C)" }, results.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
            All(dialog).OfType<Button>().Single().PerformClick();
        });
        // The chosen count lands in Option, and the settings now carry the column choice as well.
        Assert.Equal("1:1,3,2,0,0,0", Page(w).Objects[0].Option + ":" + Page(w).Objects[0].Settings);
    });

    [Fact]
    public void PivotReportGroupsMonthsAndKeepsTheRowsOfEachValue() => fixture.Run(w =>
    {
        NewBook(w, "A1=Team", "B1=Datum", "C1=Betrag", "D1=Menge", "E1=Sichtbar", "A2=Nord", "B2=2026-02-03", "C2=10", "D2=1", "E2=j", "A3=nord", "B3=2026-01-05", "C3=x", "D3=3", "E3=j",
            "B4=2026-02-20", "C4=5", "E4=j", "A5=Süd", "B5=45300", "C5=1e308", "E5=j", "A6=Süd", "B6=2026-01-09", "C6=1e308", "E6=j", "A7=West", "B7=2026-03-01", "C7=1");
        // Row 7 has nothing in E, so West is hidden and never appears.
        Quick(w, "E1", "NotBlank");
        // Groups by column 0 with column 1 as columns and measures columns 2 and 3; the headers
        // show the dates grouped by month.
        object report = Call(w, "BuildPivotReport", Area("A1", "E7"), 0, 1, new[] { 2, 3 }, true);
        var headers = (IDictionary)Get(report, "Headers"); var groups = ((IEnumerable)Get(report, "Groups")).Cast<object>().ToArray();
        Func<object, string, int, object> cell = (group, column, measure) => ((Array)((IDictionary)Get(group, "Cells"))[column]).GetValue(measure);
        Func<object, string, int, int, string> show = (group, column, measure, mode) => (string)Call(cell(group, column, measure), "Display", mode);
        // Months sort by date although February comes first; a number without a date format is no month.
        Assert.Equal("2026-01|2026-02|45300", string.Join("|", ((IEnumerable)Get(report, "Columns")).Cast<string>().Select(key => headers[key])));
        // Nord and nord merge; row 4 with no team becomes (Leer).
        Assert.Equal("Nord|(Leer)|Süd", string.Join("|", groups.Select(group => Get(group, "Label"))));
        // Count takes every row, the other modes only numbers.
        Assert.Equal("|1|3", show(groups[0], "month:2026-01", 0, 0) + "|" + show(groups[0], "month:2026-01", 0, 1) + "|" + show(groups[0], "month:2026-01", 1, 0));
        // Across all columns Nord's amount sums to 10, and Menge 1 and 3 give 2, 1 and 3 in modes
        // 2, 3 and 4.
        Assert.Equal(new[] { "10", "2", "1", "3" }, new[] { 0, 2, 3, 4 }.Select(mode => show(groups[0], "", mode == 0 ? 0 : 1, mode)));
        // Süd's two amounts of 1e308 overflow the double range, so the cell shows #NUM!.
        Assert.Equal("#NUM!", show(groups[2], "", 0, 0));
        // The total keeps the zero-based indexes of all five visible data rows, 1 to 5.
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, (List<int>)Get(cell(Get(report, "Total"), "", 0), "Rows"));
    });

    [Fact]
    public void PivotReportRefusesTooManyColumnValuesOrCells() => fixture.Run(w =>
    {
        // Rows 2 to 306 put distinct numbers in A and the row modulo 48 in B, giving 305 groups
        // and 48 column values.
        NewBook(w, Enumerable.Range(2, 306).SelectMany(row => new[] { "A" + row + "=" + row, "B" + row + "=" + row % 48 }).ToArray());
        // 305 groups, 48 columns and two measures give 306 * 49 * 2 = 29,988 cells; one group more passes 30,000.
        Call(w, "BuildPivotReport", Area("A1", "C306"), 0, 1, new[] { 2, 2 }, false);
        Assert.StartsWith("Die Pivot-Ansicht ist zu groß.", Refused(() => Call(w, "BuildPivotReport", Area("A1", "C307"), 0, 1, new[] { 2, 2 }, false)));
        // With A as the column field its 305 distinct values pass the limit of 48.
        Assert.Equal("Die Pivot-Ansicht unterstützt bis zu 48 verschiedene Spaltenwerte.", Refused(() => Call(w, "BuildPivotReport", Area("A1", "C307"), 1, 0, new[] { 2 }, false)));
    });
}
