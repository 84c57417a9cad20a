/*
 * Drives the live main window through behaviour that depends on Windows Forms internals: scrolling
 * to a navigation target, cell-editor keys, clipboard shortcuts, drag and Shift selection, frozen
 * bands, wrapped row heights, cancelling an import and crash recovery. Each test starts with
 * NewBook so that state left by an earlier test does not leak in, and reaches private members by
 * name through WindowFixture.Call and WindowFixture.Field. Cell keys come from Book.Key(row,
 * column), and key % Book.Columns and key / Book.Columns recover the column and the row, as the
 * selection sorts use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace wellavel.Tests
{
    /// <summary>Jobs that lean on Windows Forms behaviour Mono lacks.</summary>
    [Collection("Window")]
    public sealed class MonoBehaviourTests
    {
        private readonly WindowFixture fixture;
        public MonoBehaviourTests(WindowFixture fixture) { this.fixture = fixture; }

        [Fact]
        public void NavigationShowsTheTargetCell()
        {
            fixture.Run(window =>
            {
                WindowFixture.NewBook(window);
                var grid = WindowFixture.Field<Grid>(window, "grid");
                // Goes to row 99999, column 199: after the jump the current cell must be on screen
                // and A1 must have scrolled off.
                WindowFixture.Call(window, "Go", Book.Key(99999, 199));
                Assert.True(grid.CurrentCell.Displayed);
                Assert.False(grid[0, 0].Displayed);
                // A long jump back up must bring its target on screen too.
                WindowFixture.Call(window, "Go", Book.Key(2, 0));
                Assert.True(grid.CurrentCell.Displayed);
                Assert.False(grid[199, 99999].Displayed);
            });
        }

        [Fact]
        public void EditorKeysActInTheCellEditor()
        {
            fixture.Run(window =>
            {
                WindowFixture.NewBook(window);
                var grid = WindowFixture.Field<Grid>(window, "grid");
                // A1 holds 2 and B1 is edited explicitly. The caret sits just after "=", so F4
                // acts on the A1 reference.
                WindowFixture.Call(window, "ChangeText", 0, "2");
                WindowFixture.Call(window, "Go", 1); grid.Focus();
                WindowFixture.Call(window, "BeginExplicitEdit");
                var editor = Assert.IsType<SpreadsheetEditor>(grid.EditingControl);
                editor.Text = "=A1*2"; editor.Select(1, 0);
                // 256 is WM_KEYDOWN and 0x73 is VK_F4.
                Message f4 = Message.Create(editor.Handle, 256, (IntPtr)0x73, IntPtr.Zero);
                Assert.True(editor.PreProcessMessage(ref f4));
                Assert.Equal("=$A$1*2", editor.Text);
                // With the caret at the end, Alt+Enter adds a line break to the text instead of
                // committing.
                editor.Select(editor.TextLength, 0);
                Assert.True((bool)WindowFixture.Call(editor, "ProcessCmdKey", new Message(), Keys.Alt | Keys.Enter));
                Assert.Equal("=$A$1*2" + Environment.NewLine, editor.Text);
                editor.Text = "=A1*3";
                // Ctrl+Enter commits and leaves edit mode. B1 then computes =A1*3 with A1 = 2,
                // giving 6.
                Assert.True((bool)WindowFixture.Call(editor, "ProcessCmdKey", new Message(), Keys.Control | Keys.Enter));
                Assert.False(grid.IsCurrentCellInEditMode);
                Assert.Equal("6", WindowFixture.Field<Calculator>(window, "calculator").Display(WindowFixture.Field<Sheet>(window, "sheet"), 1));
            });
        }

        [Fact]
        public void CtrlShortcutsCopyPasteAndCutWithoutEditingTheCell()
        {
            fixture.Run(window =>
            {
                // A1 = 21 and B1 = "=A1*2" with format 0.00. Copying B1 and pasting at C3 moves
                // the reference one column right and two rows down, so A1 becomes B3, and the
                // format travels with it.
                WindowFixture.NewBook(window, "A1=21");
                WindowFixture.Call(window, "ApplyCells", new Dictionary<int, Cell> { { 1, new Cell { Text = "=A1*2", Format = "0.00" } } });
                var grid = WindowFixture.Field<Grid>(window, "grid");
                var sheet = WindowFixture.Field<Sheet>(window, "sheet");
                WindowFixture.Call(window, "Go", 1); grid.Focus();
                WindowFixture.SendKey(grid, Keys.Control | Keys.C);
                Assert.False(grid.IsCurrentCellInEditMode);
                WindowFixture.Call(window, "Go", WindowFixture.Key("C3"));
                Assert.Equal("=A1*2", sheet.Read(1).Text);
                WindowFixture.SendKey(grid, Keys.Control | Keys.V);
                Assert.False(grid.IsCurrentCellInEditMode);
                Assert.Equal("=B3*2", sheet.Read(WindowFixture.Key("C3")).Text);
                Assert.Equal("0.00", sheet.Read(WindowFixture.Key("C3")).Format);
                // Cutting C3 and pasting at D5 keeps the formula text unchanged, unlike copying,
                // and empties C3.
                WindowFixture.SendKey(grid, Keys.Control | Keys.X);
                WindowFixture.Call(window, "Go", WindowFixture.Key("D5"));
                WindowFixture.SendKey(grid, Keys.Control | Keys.V);
                Assert.Equal("=B3*2", sheet.Read(WindowFixture.Key("D5")).Text);
                Assert.Equal("", sheet.Read(WindowFixture.Key("C3")).Text);
                // A plain key still begins an edit that replaces the content.
                WindowFixture.SendKey(grid, Keys.D7);
                Assert.True(grid.IsCurrentCellInEditMode);
                grid.CancelEdit(); grid.EndEdit();
            });
        }

        [Fact]
        public void DraggingAndShiftArrowsSelectTheRectangle()
        {
            fixture.Run(window =>
            {
                // The dragged block A1:B6 holds A1 = 1 and B6 = 5, so the status line must show 12
                // cells and a sum of 6. C7 = 100 lies outside the block and would change the sum
                // if it were included.
                WindowFixture.NewBook(window, "A1=1", "B6=5", "C7=100");
                var grid = WindowFixture.Field<Grid>(window, "grid");
                var status = WindowFixture.Field<Label>(window, "status");
                // Selection is read with the argument 100000. The results are sorted by column and
                // then by row to match the order of the rectangle list.
                Func<List<int>> selection = () => (List<int>)WindowFixture.Call(window, "Selection", 100000);
                // Pressing the current cell would begin an edit, so the press starts elsewhere.
                WindowFixture.Call(window, "Go", WindowFixture.Key("C7"));
                var rectangle = new[] { "A1", "A2", "A3", "A4", "A5", "A6", "B1", "B2", "B3", "B4", "B5", "B6" }.Select(WindowFixture.Key).ToList();
                WindowFixture.SendMouse(grid, 0x201, WindowFixture.Middle(grid, "A1"), true);
                WindowFixture.SendMouse(grid, 0x200, WindowFixture.Middle(grid, "A3"), true);
                WindowFixture.SendMouse(grid, 0x200, WindowFixture.Middle(grid, "B6"), true);
                WindowFixture.SendMouse(grid, 0x202, WindowFixture.Middle(grid, "B6"), false);
                Assert.Equal(rectangle, selection().OrderBy(key => key % Book.Columns).ThenBy(key => key / Book.Columns));
                WindowFixture.Call(window, "UpdateStatus");
                Assert.Contains("12 Zellen ausgewählt", status.Text);
                Assert.Contains("Summe 6", status.Text);
                // Moving without the button held, or after a press on a header, selects nothing more.
                WindowFixture.SendMouse(grid, 0x200, WindowFixture.Middle(grid, "C7"), false);
                Assert.Equal(12, selection().Count);
                // This press is at x = 10, left of the cells, so the drag that follows must not
                // extend the selection to C7.
                WindowFixture.SendMouse(grid, 0x201, new System.Drawing.Point(10, WindowFixture.Middle(grid, "A1").Y), true);
                WindowFixture.SendMouse(grid, 0x200, WindowFixture.Middle(grid, "C7"), true);
                WindowFixture.SendMouse(grid, 0x202, WindowFixture.Middle(grid, "C7"), false);
                Assert.DoesNotContain(WindowFixture.Key("C7"), selection());
                // Shift+arrows from A1, with Shift pressed anew before each as a user may, and back up.
                WindowFixture.Call(window, "Go", 0);
                // Six Downs take A1 to A7, Right takes it to B7 and Up brings it back to B6, so
                // the block is A1:B6 again and B6 is current.
                foreach (Keys key in new[] { Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Right, Keys.Up })
                {
                    // A separate ShiftKey press before each arrow repeats the Shift key-down a
                    // user may send, and the block must keep growing regardless.
                    WindowFixture.SendKey(grid, Keys.ShiftKey | Keys.Shift); WindowFixture.SendKey(grid, Keys.Shift | key);
                }
                Assert.Equal(rectangle, selection().OrderBy(key => key % Book.Columns).ThenBy(key => key / Book.Columns));
                Assert.Equal(WindowFixture.Key("B6"), (int)WindowFixture.Call(window, "get_CurrentKey"));
                // A plain click starts anew.
                WindowFixture.SendMouse(grid, 0x201, WindowFixture.Middle(grid, "C7"), true);
                WindowFixture.SendMouse(grid, 0x202, WindowFixture.Middle(grid, "C7"), false);
                // After a plain click on C7, Shift+Right spans only C7 and D7, so the earlier
                // block is dropped.
                WindowFixture.SendKey(grid, Keys.Shift | Keys.Right);
                Assert.Equal(new[] { WindowFixture.Key("C7"), WindowFixture.Key("D7") }, selection().OrderBy(key => key));
            });
        }

        [Fact]
        public void FrozenTopRowAndFirstColumnStayOnScreenWhileTheRestScrolls()
        {
            fixture.Run(window =>
            {
                WindowFixture.NewBook(window);
                // A1 gets a red fill and A90 a blue one, so pixel colours show which cell each
                // frozen band paints.
                WindowFixture.Call(window, "ApplyCells", new Dictionary<int, Cell> { { 0, new Cell { Text = "Kopf", Fill = 0xff0000 } }, { WindowFixture.Key("A90"), new Cell { Text = "x", Fill = 0x0000ff } } });
                var grid = WindowFixture.Field<Grid>(window, "grid");
                // Paints the whole grid into a bitmap through OnPaint and returns the RGB of one
                // pixel. The mask drops the alpha byte so the value compares directly with the
                // Fill numbers.
                Func<System.Drawing.Point, int> painted = at =>
                {
                    using (var picture = new System.Drawing.Bitmap(grid.Width, grid.Height))
                    using (var graphics = System.Drawing.Graphics.FromImage(picture))
                    {
                        WindowFixture.Call(grid, "OnPaint", new PaintEventArgs(graphics, grid.ClientRectangle));
                        return picture.GetPixel(at.X, at.Y).ToArgb() & 0xffffff;
                    }
                };
                // Three pixels inside the first data cell, past the row and column headers.
                var topLeft = new System.Drawing.Point(grid.RowHeadersWidth + 3, grid.ColumnHeadersHeight + 3);
                WindowFixture.Call(window, "ToggleFreeze", true); WindowFixture.Call(window, "ToggleFreeze", false);
                // Z90 is column 25, row 89. Going there scrolls the rows while A1 stays painted at
                // the top left and A90 is painted in the frozen first column at Z90's height.
                WindowFixture.Call(window, "Go", WindowFixture.Key("Z90"));
                var z90 = grid.GetCellDisplayRectangle(25, 89, false);
                Assert.True(grid.FirstShownRow > 0 && z90.Width > 0);
                Assert.Equal(0xff0000, painted(topLeft));
                Assert.Equal(0x0000ff, painted(new System.Drawing.Point(topLeft.X, z90.Y + 3)));
                // A press on the frozen row selects its cell there, without scrolling.
                int first = grid.FirstShownRow;
                // The point lies in Z's column on the frozen top row, so the click selects Z1 at
                // (25, 0) and the first shown row stays where it was.
                WindowFixture.SendMouse(grid, 0x201, new System.Drawing.Point(z90.X + 3, topLeft.Y), true);
                WindowFixture.SendMouse(grid, 0x202, new System.Drawing.Point(z90.X + 3, topLeft.Y), false);
                Assert.Equal(new System.Drawing.Point(25, 0), grid.CurrentCellAddress);
                Assert.Equal(first, grid.FirstShownRow);
                // Moving onto the first scrolled row or column, which the bands cover, scrolls it out from under them.
                int column = WindowFixture.Field<int>(grid, "first_col_index");
                // Starts one row below and one column right of the first scrolled cell, so Up and
                // Left land on that cell. Each band then gives way by one: the first shown row and
                // the first column index both drop by one.
                WindowFixture.Call(window, "Go", Book.Key(first + 1, column + 1));
                WindowFixture.SendKey(grid, Keys.Up); WindowFixture.SendKey(grid, Keys.Left);
                Assert.Equal(new System.Drawing.Point(column, first), grid.CurrentCellAddress);
                Assert.Equal(first - 1, grid.FirstShownRow);
                Assert.Equal(column - 1, WindowFixture.Field<int>(grid, "first_col_index"));
                // After ResetFreeze, the top left no longer shows A1's red fill once Z90 is
                // reached.
                WindowFixture.Call(window, "ResetFreeze");
                WindowFixture.Call(window, "Go", WindowFixture.Key("Z90"));
                Assert.NotEqual(0xff0000, painted(topLeft));
            });
        }

        [Fact]
        public void WrappedRowFarDownGetsItsHeight()
        {
            fixture.Run(window =>
            {
                WindowFixture.NewBook(window);
                var grid = WindowFixture.Field<Grid>(window, "grid");
                // Row 5000 holds thirty wrapped words. After layout its height must exceed 27, so
                // rows far down are measured too.
                int key = Book.Key(5000, 0);
                WindowFixture.Call(window, "ApplyCells", new Dictionary<int, Cell> { { key, new Cell { Text = string.Join(" ", Enumerable.Repeat("Umbruch", 30)), Wrap = true } } });
                WindowFixture.Call(window, "Go", key);
                WindowFixture.Call(window, "LayoutWrappedRows");
                Assert.True(grid.Rows[5000].Height > 27);
                // Layout also runs on a fresh, empty book, where it has to complete without
                // throwing.
                WindowFixture.NewBook(window);
                WindowFixture.Call(window, "LayoutWrappedRows");
            });
        }

        [Fact]
        public void ClosingTheProgressWindowCancelsALargeImport()
        {
            string source = Path.Combine(Path.GetTempPath(), "wellavel-" + Guid.NewGuid().ToString("N") + ".csv");
            // One hundred thousand lines keep the import running long enough for the timer to find
            // its progress window.
            File.WriteAllLines(source, Enumerable.Repeat("123.5,123.5", 100000));
            try
            {
                fixture.Run(window =>
                {
                    WindowFixture.NewBook(window);
                    WindowFixture.Call(window, "ChangeText", 0, "Ungespeichert");
                    var original = WindowFixture.Field<Book>(window, "book");
                    bool closed = false;
                    // A Windows Forms timer fires only while messages are pumped, so a tick during
                    // OpenWorkbook shows the import keeps the message loop running. The tick stops
                    // the timer and closes the first progress form it finds.
                    using (var signal = new Timer { Interval = 15 })
                    {
                        signal.Tick += delegate
                        {
                            var progress = Application.OpenForms.OfType<FileProgress>().FirstOrDefault();
                            if (progress == null) return;
                            signal.Stop(); progress.Close(); closed = true;
                        };
                        signal.Start(); WindowFixture.Call(window, "OpenWorkbook", source);
                    }
                    Assert.True(closed);
                    // Cancelling leaves the same Book object in place and keeps the unsaved A1
                    // text.
                    Assert.Same(original, WindowFixture.Field<Book>(window, "book"));
                    Assert.Equal("Ungespeichert", WindowFixture.Field<Sheet>(window, "sheet").Read(0).Text);
                });
            }
            finally { File.Delete(source); }
        }

        [Fact]
        public void RecoveryOffersOnlyCrashedSessions()
        {
            string root = Path.Combine(Path.GetTempPath(), "wellavel-recovery-" + Guid.NewGuid().ToString("N"));
            // The first store is left as a crash would leave it, and the second stays open as the
            // running session; Find must list only the first.
            var book = new Book(); book.Sheets[0].Write(0, new Cell { Text = "17" });
            try
            {
                var crashed = new RecoveryStore(root); crashed.Checkpoint(book, "Abgestürzt");
                // Disposing with a checkpoint left keeps the lock file, as a crash does.
                crashed.Dispose();
                using (var running = new RecoveryStore(root))
                {
                    running.Checkpoint(book, "Läuft");
                    // Listing twice: looking at the running session's lock must not give it up.
                    RecoveryStore.Find(root);
                    var entry = RecoveryStore.Find(root).Single();
                    Assert.Equal("Abgestürzt", entry.Title);
                    using (var claimed = RecoveryStore.TryClaim(root, entry.Id))
                    {
                        bool previous;
                        // The claimed checkpoint restores the book with A1 = 17. Clearing it
                        // removes its entry, so Find returns nothing while the running session is
                        // still open.
                        Assert.Equal("17", claimed.Restore(out previous).Sheets[0].Read(0).Text);
                        claimed.Clear();
                    }
                    Assert.Empty(RecoveryStore.Find(root));
                    running.Clear();
                }
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
