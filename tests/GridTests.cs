/*
 * Tests the main window's spreadsheet features by driving its private methods, fields and nested
 * types through reflection. The features covered are editing, navigation, the clipboard, undo,
 * formatting, merges, sheets, find and replace, and freezing panes. Each test builds a fresh book
 * with NewBook on the single window that WindowFixture shares, then checks results through the
 * sheet's stored cells and through the calculator's displayed text. Because the window and static
 * state such as License are shared, a test that changes them restores them in a finally block
 * before it returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static wellavel.Tests.WindowFixture;

namespace wellavel.Tests
{
    /// <summary>The everyday grid jobs, each driven through the shared main window's own methods.</summary>
    [Collection("Window")]
    public sealed class GridTests
    {
        /// <summary>
        /// Supplied by xUnit through the "Window" collection, so every test here runs against the
        /// same window instance.
        /// </summary>
        private readonly WindowFixture fixture;
        public GridTests(WindowFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// Forwards to WindowFixture.Call so tests can invoke the window's non-public methods by
        /// name.
        /// </summary>
        static object Call(Workspace w, string name, params object[] args) { return WindowFixture.Call(w, name, args); }
        static T Get<T>(Workspace w, string name) { return WindowFixture.Field<T>(w, name); }
        /// <summary>
        /// The window's "sheet" field is the sheet the grid currently shows; AddSheet, SelectSheet
        /// and undo all change which sheet it holds.
        /// </summary>
        static Sheet Page(Workspace w) { return Get<Sheet>(w, "sheet"); }
        static Book Workbook(Workspace w) { return Get<Book>(w, "book"); }
        /// <summary>
        /// Reads the stored cell, so formulas come back as their source text, such as "=A1*2".
        /// </summary>
        static Cell Read(Workspace w, string address) { return Page(w).Read(Key(address)); }
        /// <summary>
        /// Returns what the grid would display, which is the calculated and formatted value, such
        /// as "3.00" for 3 with format "0.00".
        /// </summary>
        static string Shown(Workspace w, string address) { return Get<Calculator>(w, "calculator").Display(Page(w), Key(address)); }
        /// <summary>
        /// Reads the CurrentKey property through its getter method name, because the property is
        /// not public.
        /// </summary>
        static int Current(Workspace w) { return (int)Call(w, "get_CurrentKey"); }
        static void Go(Workspace w, string address) { Call(w, "Go", Key(address)); }
        /// <summary>
        /// Moves to the first corner before selecting, so the current cell is the range's top-left
        /// cell when the command runs.
        /// </summary>
        static void Select(Workspace w, string from, string to)
        {
            Call(w, "Go", Key(from));
            // CellArea is a private nested type, so the range object is built with Activator from
            // its two corner keys.
            Call(w, "SelectKeyboardArea", Activator.CreateInstance(typeof(Workspace).GetNestedType("CellArea", BindingFlags.NonPublic), Key(from), Key(to)));
        }
        static bool Press(Workspace w, Keys key)
        {
            // The binder asks for exactly one Keys parameter, which selects this overload of
            // ProcessCmdKey and not the one that also takes a Message.
            return (bool)typeof(Workspace).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Keys) }, null).Invoke(w, new object[] { key });
        }
        /// <summary>
        /// Runs the grid's own shortcut handler; its bool result says whether the key was handled.
        /// </summary>
        static bool Grid(Workspace w, Keys key) { return (bool)Call(w, "GridShortcut", key); }
        /// <summary>
        /// With cut set to true, the copied payload is marked as a cut, so the later paste moves
        /// formulas instead of shifting their references.
        /// </summary>
        static DataObject CopyData(Workspace w, bool cut) { return (DataObject)typeof(Workspace).GetMethod("CreateCopyData", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(w, new object[] { cut, 0 }); }
        /// <summary>
        /// Fails the test unless the action throws InvalidOperationException, and returns the
        /// message so the user-facing text can be compared.
        /// </summary>
        static string Refused(Action action) { return Assert.Throws<InvalidOperationException>(action).Message; }
        static ToolStripMenuItem MenuItem(Workspace w, Func<ToolStripMenuItem, bool> match)
        {
            // Walks every control depth-first, collects each ToolStrip's items, and flattens
            // nested drop-downs, so items deep inside sub-menus are found too.
            var items = w.Controls.Cast<Control>().SelectMany(Descendants).OfType<ToolStrip>().SelectMany(bar => bar.Items.OfType<ToolStripItem>()).SelectMany(MenuItems);
            // First throws when nothing matches, which fails the test if a menu label changes.
            return items.OfType<ToolStripMenuItem>().First(match);
        }
        static System.Collections.Generic.IEnumerable<Control> Descendants(Control c) { return new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(Descendants)); }
        static System.Collections.Generic.IEnumerable<ToolStripItem> MenuItems(ToolStripItem item)
        {
            var drop = item as ToolStripDropDownItem;
            return new[] { item }.Concat(drop == null ? Enumerable.Empty<ToolStripItem>() : drop.DropDownItems.Cast<ToolStripItem>().SelectMany(MenuItems));
        }
        /// <summary>Answers the next modal box titled caption (e.g. a confirmation) from a timer, as the self test closes its dialogs.</summary>
        static Timer Answer(string caption, DialogResult result)
        {
            // Polls every 30 ms because the modal box only appears once the called method starts
            // showing it, on the same UI thread.
            var timer = new Timer { Interval = 30 };
            timer.Tick += delegate
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == caption);
                // Keeps polling until a box with that exact caption is open.
                if (box == null) return;
                // Stops the timer and then sets DialogResult, which closes the modal box with that
                // answer. The caller's using block disposes the timer if no box ever appears.
                timer.Dispose(); box.DialogResult = result;
            };
            timer.Start();
            return timer;
        }

        [Fact]
        public void StartShowsDemoEditionAndOpensFileNamedOnCommandLine()
        {
            // A unique temp name keeps runs apart; the book is written through Files.Save so that
            // OpenFile reads a real saved file.
            string file = Path.Combine(Path.GetTempPath(), "wellavel-start-" + Guid.NewGuid().ToString("N") + ".foxysheet");
            // B1 holds "=A1*6" over A1 = 7, so a correct load and recalculation shows 42.
            var saved = new Book(); saved.Sheets[0].Write(0, new Cell { Text = "7" }); saved.Sheets[0].Write(1, new Cell { Text = "=A1*6" });
            Files.Save(file, saved);
            try
            {
                fixture.Run(w =>
                {
                    // Switches to the demo edition for this test only; the finally block below
                    // unlocks it again so later tests on the shared window see the full edition.
                    License.LockForTest();
                    try
                    {
                        Call(w, "RefreshDemoBadge");
                        Assert.True(Get<LinkLabel>(w, "demoBadge").Visible);
                        Assert.Equal("Demo", License.EditionName);
                        w.OpenFile(file);
                        Assert.Equal("42", Shown(w, "B1"));
                        // The title is the file name without its extension, followed by the
                        // edition suffix.
                        Assert.Equal(Path.GetFileNameWithoutExtension(file) + " — wellavel Demo", w.Text);
                    }
                    finally { License.UnlockForSelfTest(); Call(w, "RefreshDemoBadge"); }
                    // Checked after the finally block, to confirm that unlocking plus a badge
                    // refresh hides the demo badge again.
                    Assert.False(Get<LinkLabel>(w, "demoBadge").Visible);
                });
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void CellEditorCommitsFormulaAndF9Recalculates()
        {
            fixture.Run(w =>
            {
                // Each argument is an address, "=" and the cell text, so "B1==A1*2" stores the
                // formula "=A1*2".
                NewBook(w, "A1=4", "B1==A1*2");
                Go(w, "B1");
                // The grid needs focus so F2 can open its editing control.
                var grid = Get<DataGridView>(w, "grid"); grid.Focus();
                Assert.True(Grid(w, Keys.F2));
                var editor = (TextBox)grid.EditingControl;
                Assert.Equal("=A1*2", editor.Text);
                editor.Text = "=A1*5"; Call(w, "FinishEdit");
                // The committed formula is evaluated at once: 4 * 5 = 20.
                Assert.Equal("20", Shown(w, "B1"));
                // A write that bypasses the editor is picked up by F9.
                Page(w).Write(0, new Cell { Text = "6" });
                Assert.True(Press(w, Keys.F9));
                // F9 recalculates, picking up the direct write: 6 * 5 = 30.
                Assert.Equal("30", Shown(w, "B1"));
                // Committing the formula bar unchanged adds no undo step.
                int revision = Get<History>(w, "history").Revision;
                Get<TextBox>(w, "formula").Text = "=A1*5"; Call(w, "CommitFormula");
                Assert.Equal(revision, Get<History>(w, "history").Revision);
            });
        }

        [Fact]
        public void NavigationByNameBoxGoToKeysAndDataJumps()
        {
            fixture.Run(w =>
            {
                NewBook(w, "A1=1", "A2=2", "A3=3", "D3=x");
                var address = Get<TextBox>(w, "address");
                Assert.True(Press(w, Keys.F5)); Assert.True(address.Focused);
                // Simulates typing into the name box and pressing Return, which the AddressKey
                // handler treats as a jump.
                Action<string> enter = text => { address.Text = text; Call(w, "AddressKey", address, new KeyEventArgs(Keys.Return)); };
                // Lower-case addresses are accepted.
                enter("c7"); Assert.Equal(Key("C7"), Current(w));
                Assert.True(Press(w, Keys.Control | Keys.G)); Assert.True(address.Focused);
                // Addresses beyond column GR or row 100000 are refused and the cell stays.
                enter("GS1"); enter("A100001"); Assert.Equal(Key("C7"), Current(w));
                // Ctrl+Home goes to A1, which has key 0.
                Assert.True(Grid(w, Keys.Control | Keys.Home)); Assert.Equal(0, Current(w));
                // Ctrl+Down from A1 stops at A3, the end of the filled block A1:A3.
                Assert.True(Grid(w, Keys.Control | Keys.Down)); Assert.Equal(Key("A3"), Current(w));
                // Ctrl+Right from A3 jumps over the empty B3 and C3 to D3, the next filled cell.
                Assert.True(Grid(w, Keys.Control | Keys.Right)); Assert.Equal(Key("D3"), Current(w));
                Assert.True(Grid(w, Keys.Control | Keys.Right)); Assert.True(Grid(w, Keys.Control | Keys.Down));
                // With no more data ahead, Ctrl+Right and then Ctrl+Down run to the grid's last
                // cell. GR is column (7 × 26 + 18) = 200, so its zero-based index is 199, and row
                // 100000 is index 99999.
                Assert.Equal(Book.Key(99999, 199), Current(w));
                Assert.Equal("GR100000", address.Text);
            });
        }

        [Fact]
        public void ClipboardCopiesCutsAndPastesFormulasValuesAndFormats()
        {
            fixture.Run(w =>
            {
                WindowFixture.NewBook(w);
                // ApplyCells writes several cells at once by key: key 0 is A1 and key 1 is B1.
                Call(w, "ApplyCells", new System.Collections.Generic.Dictionary<int, Cell> { { 0, new Cell { Text = "3", Format = "0.00" } }, { 1, new Cell { Text = "=A1*2", Bold = true, Fill = 0xddf4ec } } });
                Select(w, "A1", "B1"); var copied = CopyData(w, false);
                // The plain-text flavour carries displayed values separated by a tab, "3.00" and
                // "6", not the formula.
                Assert.Equal("3.00\t6", copied.GetData(DataFormats.UnicodeText));
                Go(w, "A4"); Call(w, "PasteData", copied, false);
                // A normal paste three rows lower shifts the relative reference, so B1's "=A1*2"
                // becomes "=A4*2" in B4.
                Assert.Equal("=A4*2", Read(w, "B4").Text);
                Assert.Equal("3.00", Shown(w, "A4"));
                // Formats travel with the paste, each cell keeping its own, so A4 stays not bold.
                Assert.True(Read(w, "B4").Bold && Read(w, "B4").Fill == 0xddf4ec && !Read(w, "A4").Bold);
                // Passing true pastes values only: B6 gets the result "6" and none of B1's
                // formatting.
                Go(w, "A6"); Call(w, "PasteData", copied, true);
                Assert.Equal("6", Read(w, "B6").Text);
                Assert.False(Read(w, "B6").Bold);
                // A cut moves the formula unchanged and empties the source.
                Go(w, "B1"); var cut = CopyData(w, true); Call(w, "Clear");
                Go(w, "D7"); Call(w, "PasteData", cut, false);
                Assert.Equal("=A1*2", Read(w, "D7").Text);
                Assert.Equal("", Read(w, "B1").Text);
                // The moved formula still reads A1 = 3, so D7 shows 6.
                Assert.Equal("6", Shown(w, "D7"));
            });
        }

        [Fact]
        public void PasteIsRefusedOverMergedCellsAndPastTheGridAndDropsBrokenFormats()
        {
            fixture.Run(w =>
            {
                NewBook(w, "A1=Kopf");
                // Merges are stored on the sheet as range strings.
                Page(w).Merges = new System.Collections.Generic.List<string> { "A1:B1" };
                var two = new DataObject(); two.SetData(DataFormats.UnicodeText, "x\ty");
                Go(w, "A1");
                // Pasting two cells at A1 would write into B1, which the merge covers, so the
                // paste is refused and A1 keeps its text.
                Assert.Equal("Bearbeite die linke obere Zelle des verbundenen Bereichs.", Refused(() => Call(w, "PasteData", two, false)));
                Assert.Equal("Kopf", Read(w, "A1").Text);
                // GR is the last column, so a two-column paste there would run past the grid and
                // is refused.
                Go(w, "GR1");
                Refused(() => Call(w, "PasteData", two, false));
                Assert.Equal("", Read(w, "GR1").Text);
                // A formatting payload that is not a whole number of tokens is dropped; the text still pastes.
                var broken = new DataObject(); broken.SetData("Cellwork.RawText.v1", false, "z"); broken.SetData("Cellwork.Formatting.v2", false, "10000000000");
                Go(w, "C5"); Call(w, "PasteData", broken, false);
                Assert.Equal("z", Read(w, "C5").Text);
                Assert.False(Read(w, "C5").Bold);
            });
        }

        [Fact]
        public void UndoAndRedoIncludingSheetRename()
        {
            fixture.Run(w =>
            {
                NewBook(w, "A1=5");
                // AddSheet switches to the new sheet, so the ChangeText that follows writes that
                // sheet's A1.
                Call(w, "AddSheet");
                Call(w, "ChangeText", 0, "='Sheet 1'!A1*2");
                // Renaming a sheet rewrites formulas that refer to it, on other sheets too.
                Call(w, "Rename", Workbook(w).Sheets[0], "Daten");
                Assert.Equal("='Daten'!A1*2", Page(w).Read(0).Text);
                Call(w, "ChangeText", 0, "1");
                // Two undos take back the "1" and then the rename, which restores both the old
                // name and the formula text that quotes it.
                Call(w, "RunHistory", false); Call(w, "RunHistory", false);
                Assert.Equal("Sheet 1", Workbook(w).Sheets[0].Name);
                Assert.Equal("='Sheet 1'!A1*2", Page(w).Read(0).Text);
                // The restored formula again reads the first sheet's A1 = 5, so it shows 5 × 2 =
                // 10.
                Assert.Equal("10", Shown(w, "A1"));
                Call(w, "RunHistory", true);
                Assert.Equal("Daten", Workbook(w).Sheets[0].Name);
                Assert.Equal("='Daten'!A1*2", Page(w).Read(0).Text);
                // Undoing the added sheet removes it and shows the first one.
                Call(w, "RunHistory", false); Call(w, "RunHistory", false); Call(w, "RunHistory", false);
                Assert.Single(Workbook(w).Sheets);
                // After the current sheet is removed, the first sheet is shown again.
                Assert.Same(Workbook(w).Sheets[0], Page(w));
            });
        }

        [Fact]
        public void UndoKeepsTheLastHundredStepsAndAnEditDropsRedo()
        {
            fixture.Run(w =>
            {
                NewBook(w);
                // 101 edits, one more than the history keeps, so the step that wrote "1" falls out
                // of it.
                for (int i = 1; i <= 101; i++) Call(w, "ChangeText", 0, i.ToString());
                var history = Get<History>(w, "history");
                for (int i = 0; i < 100; i++) Call(w, "RunHistory", false);
                // One hundred undos reach the state after the first edit, "1", and no further step
                // is left.
                Assert.Equal("1", Page(w).Read(0).Text);
                Assert.False(history.CanUndo);
                Call(w, "RunHistory", false);
                // An undo with nothing left changes nothing.
                Assert.Equal("1", Page(w).Read(0).Text);
                Call(w, "RunHistory", true); Assert.Equal("2", Page(w).Read(0).Text);
                Call(w, "ChangeText", 1, "neu");
                // A new edit after an undo discards the steps that could have been redone.
                Assert.False(history.CanRedo);
            });
        }

        [Fact]
        public void CellFormatsStylesNumbersFillAlignmentBordersWrapMergeAndPainter()
        {
            fixture.Run(w =>
            {
                NewBook(w, "A1=1234.5", "A3=9");
                Select(w, "A1", "B1");
                // Ctrl+B sets bold on every cell of the A1:B1 selection.
                Assert.True(Grid(w, Keys.Control | Keys.B));
                // Menu items are found by their German labels, the window's default language.
                MenuItem(w, item => item.Text == "Gruppiert · 2 Stellen").PerformClick();
                MenuItem(w, item => item.Text == "Bernstein").PerformClick();
                MenuItem(w, item => item.Text == "Rechts").PerformClick();
                Call(w, "ToggleWrapText");
                MenuItem(w, item => item.Text == "Außenrahmen").PerformClick();
                Cell a1 = Read(w, "A1"), b1 = Read(w, "B1");
                Assert.True(a1.Bold && b1.Bold && a1.Wrap && b1.Wrap);
                // The grouped, two-decimal format shows 1234.5 as "1,234.50".
                Assert.Equal("1,234.50", Shown(w, "A1"));
                Assert.Equal(new[] { 0xfff0c8, 3, 11 }, new[] { a1.Fill, a1.Horizontal, a1.Borders });
                // The outline puts different border values on A1 and B1 because each one sits at a
                // different edge of the selection.
                Assert.Equal(14, b1.Borders);
                MenuItem(w, item => item.Name == "MergeAndCenter").PerformClick();
                Assert.Equal(new[] { "A1:B1" }, Page(w).Merges);
                // Merge and center replaces the alignment set before with the value the test
                // expects for centering.
                Assert.Equal(2, Read(w, "A1").Horizontal);
                MenuItem(w, item => item.Name == "UnmergeCells").PerformClick();
                Assert.Empty(Page(w).Merges);
                // The painter carries formats, not content, to the next target.
                Get<ToolStripMenuItem>(w, "formatPainter").PerformClick();
                Go(w, "A3"); Assert.True((bool)Call(w, "HandleFormatPainterKey", Keys.Enter));
                // The target keeps its content and takes only the formats.
                Assert.Equal("9", Read(w, "A3").Text);
                Assert.Equal(Read(w, "A1").LayoutStyle, Read(w, "A3").LayoutStyle);
                Assert.True(Read(w, "A3").Bold && Read(w, "A3").Wrap && Read(w, "A3").Fill == 0xfff0c8 && Read(w, "A3").Format == "#,##0.00");
                // The painter disarms itself after a single use.
                Assert.False(Get<ToolStripMenuItem>(w, "formatPainter").Checked);
            });
        }

        [Fact]
        public void MergeRefusesSingleCellsOtherContentAndOverlapsAndProtectsCoveredCells()
        {
            fixture.Run(w =>
            {
                NewBook(w, "A1=a", "B1=b");
                // A single selected cell cannot be merged.
                Go(w, "A1"); Assert.Equal("Markiere mindestens zwei Zellen.", Refused(() => Call(w, "MergeAndCenter")));
                // A1 and B1 both hold text, and merging would hide B1's, so the merge is refused
                // and nothing is merged.
                Select(w, "A1", "B1"); Refused(() => Call(w, "MergeAndCenter"));
                Assert.Empty(Page(w).Merges);
                Select(w, "A2", "B3"); Call(w, "MergeAndCenter");
                // B3 is already covered by A2:B3, so the overlapping range is refused.
                Select(w, "B3", "C3"); Assert.Equal("Die Auswahl enthält bereits verbundene Zellen.", Refused(() => Call(w, "MergeAndCenter")));
                // Writing into a covered cell other than the top-left is refused even through
                // ApplyCells.
                Refused(() => Call(w, "ApplyCells", new System.Collections.Generic.Dictionary<int, Cell> { { Key("B3"), new Cell { Text = "x" } } }));
                Assert.Equal(new[] { "A2:B3" }, Page(w).Merges);
            });
        }

        [Fact]
        public void SheetsAreAddedRenamedSwitchedAndDeleted()
        {
            fixture.Run(w =>
            {
                NewBook(w, "A1=eins");
                Call(w, "AddSheet");
                // New sheets get an automatic "Sheet n" name, and the new sheet becomes the
                // current one.
                Assert.Equal("Sheet 2", Page(w).Name);
                Call(w, "ChangeText", 0, "zwei");
                Call(w, "Rename", Page(w), "Zweites");
                Assert.Equal(new[] { "Sheet 1", "Zweites" }, Workbook(w).Sheets.Select(s => s.Name));
                // The tab strip is rebuilt with the new name.
                Assert.Contains(Get<FlowLayoutPanel>(w, "tabs").Controls.Cast<Control>(), tab => tab.Text == "Zweites");
                // Ctrl+PageUp goes back to the previous sheet.
                Assert.True(Grid(w, Keys.Control | Keys.PageUp));
                Assert.Equal("eins", Shown(w, "A1"));
                Sheet second = Workbook(w).Sheets[1];
                // DeleteSheet asks for confirmation; Answer clicks OK in that box.
                using (Answer("Delete sheet", DialogResult.OK)) Call(w, "DeleteSheet", second);
                Assert.Single(Workbook(w).Sheets);
                // One undo brings the deleted sheet back.
                Call(w, "RunHistory", false);
                Assert.Equal(2, Workbook(w).Sheets.Count);
            });
        }

        [Fact]
        public void SheetNamesMustBeValidAndUniqueAndTheLastSheetStays()
        {
            fixture.Run(w =>
            {
                NewBook(w);
                Sheet first = Page(w);
                // Deleting the only sheet is refused before any confirmation is shown.
                Assert.Equal("Keep at least one sheet in the workbook.", Refused(() => Call(w, "DeleteSheet", first)));
                Call(w, "AddSheet"); Call(w, "AddSheet");
                const string message = "Choose a unique, valid sheet name of up to 31 characters.";
                // Each name is refused: empty, blank, containing "/" or ":", starting with an
                // apostrophe, 32 characters long, or the same as "Sheet 2" apart from case.
                foreach (string name in new[] { "", "  ", "a/b", "Q1:Q2", "'Zitat", new string('x', 32), "SHEET 2" })
                    Assert.Equal(message, Refused(() => Call(w, "Rename", first, name)));
                Assert.Equal("Sheet 1", first.Name);
                // A change of case alone is allowed.
                Call(w, "Rename", first, "SHEET 1"); Assert.Equal("SHEET 1", first.Name);
                // A new sheet takes the first free automatic name.
                using (Answer("Delete sheet", DialogResult.OK)) Call(w, "DeleteSheet", Workbook(w).Sheets[1]);
                // "Sheet 2" is free again after the deletion, so the new sheet takes it before
                // "Sheet 4".
                Call(w, "AddSheet"); Assert.Equal("Sheet 2", Page(w).Name);
                // Cancel in the confirmation box keeps the sheet, leaving three.
                using (Answer("Delete sheet", DialogResult.Cancel)) Call(w, "DeleteSheet", Page(w));
                Assert.Equal(3, Workbook(w).Sheets.Count);
            });
        }

        [Fact]
        public void FinderFindsAndReplacesThroughItsWindow()
        {
            fixture.Run(w =>
            {
                NewBook(w, "A1=Apfel", "A2=Birne", "A3=apfelsaft", "B3==\"Apfel\"");
                Call(w, "ShowFinder", true);
                var finder = Get<Form>(w, "finder");
                try
                {
                    // The text boxes are taken in control order: the first holds the search text,
                    // the second the replacement.
                    var boxes = finder.Controls.OfType<TextBox>().ToList();
                    Func<string, Button> button = text => finder.Controls.OfType<Button>().Single(b => b.Text == text);
                    // The feedback line is the finder's last label.
                    Label feedback = finder.Controls.OfType<Label>().Last();
                    boxes[0].Text = "apfel"; boxes[1].Text = "Birne";
                    button("Weitersuchen").PerformClick();
                    // The search starts after the current cell A1 and ignores case, so it first
                    // stops at "apfelsaft" in A3.
                    Assert.Equal(Key("A3"), Current(w));
                    // Three cells match: A1, A3, and B3 through its shown result "Apfel".
                    Assert.Contains("3 Treffer", feedback.Text);
                    // Shown results of formulas are found too; past the last hit the search wraps around.
                    button("Weitersuchen").PerformClick(); Assert.Equal(Key("B3"), Current(w));
                    button("Weitersuchen").PerformClick(); Assert.Equal(Key("A1"), Current(w));
                    button("Alle ersetzen").PerformClick();
                    // Only A1 and A3 are replaced; B3's stored text is a formula, so it stays as
                    // it is.
                    Assert.Equal("2 Zellen ersetzt.", feedback.Text);
                    Assert.Equal("Birne", Read(w, "A1").Text);
                    Assert.Equal("Birnesaft", Read(w, "A3").Text);
                    Assert.Equal("=\"Apfel\"", Read(w, "B3").Text);
                    Call(w, "RunHistory", false);
                    // The undo brings back A1's original text.
                    Assert.Equal("Apfel", Read(w, "A1").Text);
                }
                finally { finder.Close(); }
            });
        }

        [Fact]
        public void ReplaceRespectsCaseWholeCellFormulasAndKeepsResultsAsText()
        {
            fixture.Run(w =>
            {
                NewBook(w, "A1=Apfel", "A2=apfel", "A3=a1", "B1==\"Apfel\"&A1");
                // SearchOptions is a private nested type; its public fields are set by reflection
                // through the set helper.
                var options = Activator.CreateInstance(typeof(Workspace).GetNestedType("SearchOptions", BindingFlags.NonPublic));
                Action<string, object> set = (name, value) => options.GetType().GetField(name).SetValue(options, value);
                // ReplaceMatches with true replaces every match and returns how many cells
                // changed.
                Func<int> replaceAll = () => (int)Call(w, "ReplaceMatches", options, true);
                set("Text", "Apfel"); set("Replacement", "Kiwi"); set("MatchCase", true);
                // With case matching on, only A1's "Apfel" matches, and A2's "apfel" is left
                // alone.
                Assert.Equal(1, replaceAll());
                Assert.Equal("apfel", Read(w, "A2").Text);
                set("MatchCase", false); set("Formulas", true);
                // Without case matching, and with formulas searched, A2 and the string literal
                // inside B1's formula both change.
                Assert.Equal(2, replaceAll());
                Assert.Equal("=\"Kiwi\"&A1", Read(w, "B1").Text);
                set("Exact", true); set("Text", "kiw"); Assert.Equal(0, replaceAll());
                // A replacement that starts with "=" stays text in a non-formula cell.
                set("Formulas", false); set("Text", "a"); set("Replacement", "="); set("Exact", false);
                replaceAll();
                // Replacing "a" in "a1" with "=" would give "=1", so an apostrophe is put in front
                // to keep it as text.
                Assert.Equal("'=1", Read(w, "A3").Text);
                set("Text", ""); Assert.Equal("Gib einen Suchbegriff ein.", Call(w, "FindMatch", options, true));
            });
        }

        [Fact]
        public void FreezePanesPerSheetAndGridlinesToggle()
        {
            fixture.Run(w =>
            {
                NewBook(w);
                var grid = Get<DataGridView>(w, "grid");
                // true toggles the top row and false toggles the first column, so these two calls
                // freeze both.
                Call(w, "ToggleFreeze", true); Call(w, "ToggleFreeze", false);
                Assert.True(grid.Rows[0].Frozen && grid.Columns[0].Frozen);
                Sheet first = Page(w);
                // Freezing is stored per sheet, so a new sheet starts unfrozen.
                Call(w, "AddSheet"); Assert.False(grid.Rows[0].Frozen || grid.Columns[0].Frozen);
                Call(w, "SelectSheet", first); Assert.True(grid.Rows[0].Frozen && grid.Columns[0].Frozen);
                // A second toggle of the top row unfreezes it and leaves the column frozen.
                Call(w, "ToggleFreeze", true); Assert.False(grid.Rows[0].Frozen); Assert.True(grid.Columns[0].Frozen);
                Call(w, "ResetFreeze"); Assert.False(grid.Columns[0].Frozen);
                ToolStripMenuItem goTo = MenuItem(w, item => item.ShortcutKeyDisplayString == "Ctrl+G");
                // The gridlines item is the first entry of the menu that holds Go To (Ctrl+G).
                var gridlines = (ToolStripMenuItem)((ToolStripDropDownItem)goTo.OwnerItem).DropDownItems[0];
                // Each click toggles the grid's cell borders between None and Single.
                gridlines.PerformClick(); Assert.Equal(DataGridViewCellBorderStyle.None, grid.CellBorderStyle);
                gridlines.PerformClick(); Assert.Equal(DataGridViewCellBorderStyle.Single, grid.CellBorderStyle);
                // The top row cannot be frozen while a filter hides it.
                NewBook(w, "A1=x", "B2=y");
                var kind = typeof(Workspace).GetNestedType("FilterKind", BindingFlags.NonPublic);
                var blank = Activator.CreateInstance(typeof(Workspace).GetNestedType("RowFilter", BindingFlags.NonPublic));
                blank.GetType().GetField("Kind").SetValue(blank, Enum.Parse(kind, "Blank"));
                // A "Blank" filter on column A hides A1 because A1 holds "x".
                Call(w, "SetFilter", 0, blank, (bool?)false);
                Assert.False(grid.Rows[0].Visible);
                Assert.Equal("Die erste Zeile ist ausgeblendet. Hebe den Filter vor dem Fixieren auf.", Refused(() => Call(w, "ToggleFreeze", true)));
                // The filter is cleared so the shared window goes on to the next test unfiltered.
                Call(w, "ClearFilter");
            });
        }
    }
}
