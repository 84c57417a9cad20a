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
                WindowFixture.Call(window, "ChangeText", 0, "2");
                WindowFixture.Call(window, "Go", 1); grid.Focus();
                WindowFixture.Call(window, "BeginExplicitEdit");
                var editor = Assert.IsType<SpreadsheetEditor>(grid.EditingControl);
                editor.Text = "=A1*2"; editor.Select(1, 0);
                // 256 is WM_KEYDOWN and 0x73 is VK_F4.
                Message f4 = Message.Create(editor.Handle, 256, (IntPtr)0x73, IntPtr.Zero);
                Assert.True(editor.PreProcessMessage(ref f4));
                Assert.Equal("=$A$1*2", editor.Text);
                editor.Select(editor.TextLength, 0);
                Assert.True((bool)WindowFixture.Call(editor, "ProcessCmdKey", new Message(), Keys.Alt | Keys.Enter));
                Assert.Equal("=$A$1*2" + Environment.NewLine, editor.Text);
                editor.Text = "=A1*3";
                Assert.True((bool)WindowFixture.Call(editor, "ProcessCmdKey", new Message(), Keys.Control | Keys.Enter));
                Assert.False(grid.IsCurrentCellInEditMode);
                Assert.Equal("6", WindowFixture.Field<Calculator>(window, "calculator").Display(WindowFixture.Field<Sheet>(window, "sheet"), 1));
            });
        }

        [Fact]
        public void WrappedRowFarDownGetsItsHeight()
        {
            fixture.Run(window =>
            {
                WindowFixture.NewBook(window);
                var grid = WindowFixture.Field<Grid>(window, "grid");
                int key = Book.Key(5000, 0);
                WindowFixture.Call(window, "ApplyCells", new Dictionary<int, Cell> { { key, new Cell { Text = string.Join(" ", Enumerable.Repeat("Umbruch", 30)), Wrap = true } } });
                WindowFixture.Call(window, "Go", key);
                WindowFixture.Call(window, "LayoutWrappedRows");
                Assert.True(grid.Rows[5000].Height > 27);
                WindowFixture.NewBook(window);
                WindowFixture.Call(window, "LayoutWrappedRows");
            });
        }

        [Fact]
        public void ClosingTheProgressWindowCancelsALargeImport()
        {
            string source = Path.Combine(Path.GetTempPath(), "wellavel-" + Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllLines(source, Enumerable.Repeat("123.5,123.5", 100000));
            try
            {
                fixture.Run(window =>
                {
                    WindowFixture.NewBook(window);
                    WindowFixture.Call(window, "ChangeText", 0, "Ungespeichert");
                    var original = WindowFixture.Field<Book>(window, "book");
                    bool closed = false;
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
