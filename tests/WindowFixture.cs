using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace wellavel.Tests
{
    /// <summary>
    /// One main window for the whole run: under Mono it takes about 30 s to build. It lives on its
    /// own STA thread with a message loop; tests run their steps on that thread through Run.
    /// </summary>
    public sealed class WindowFixture : IDisposable
    {
        internal Workspace Window { get; private set; }
        private readonly Thread thread;
        private Exception failure;

        public WindowFixture()
        {
            var ready = new ManualResetEventSlim();
            thread = new Thread(() =>
            {
                try
                {
                    License.UnlockForSelfTest();
                    Window = new Workspace();
                    Window.Shown += (sender, e) => ready.Set();
                    Application.Run(Window);
                }
                catch (Exception error) { failure = error; ready.Set(); }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            if (!ready.Wait(TimeSpan.FromMinutes(15)) || failure != null) throw new InvalidOperationException("The main window did not start.", failure);
        }

        internal T Run<T>(Func<Workspace, T> step) { return (T)Window.Invoke(new Func<T>(() => step(Window))); }
        internal void Run(Action<Workspace> step) { Window.Invoke(new Action(() => step(Window))); }

        /// <summary>Calls a member of the window by name, as the program's own self test does.</summary>
        internal static object Call(object target, string name, params object[] args)
        {
            try { return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }
        internal static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).GetValue(target);
        }
        /// <summary>
        /// Gives the window a new workbook, as the self test starts its steps, with cells given as
        /// "A1=text" (so "A1==B1" holds a formula) entered as the grid enters them.
        /// </summary>
        internal static void NewBook(Workspace window, params string[] cells)
        {
            Call(window, "SetBook", new Book(), null, false, null, null);
            if (cells.Length > 0) Put(window, cells);
        }
        internal static void Put(Workspace window, params string[] cells) { Call(window, "ApplyCells", cells.ToDictionary(cell => Key(cell.Substring(0, cell.IndexOf('='))), cell => new Cell { Text = cell.Substring(cell.IndexOf('=') + 1) })); }
        internal static int Key(string address) { Assert.True(Book.TryAddress(address, out int key)); return key; }
        /// <summary>
        /// Sends a key as the message loop hands it on: the press to the grid's ProcessCmdKey with
        /// the modifiers in key, and to its window procedure where that leaves it; the release to the
        /// window procedure (256 and 257 are WM_KEYDOWN and WM_KEYUP).
        /// </summary>
        internal static void SendKey(Grid grid, Keys key)
        {
            var code = (IntPtr)(int)(key & Keys.KeyCode);
            if (!(bool)Call(grid, "ProcessCmdKey", Message.Create(grid.Handle, 256, code, IntPtr.Zero), key)) Call(grid, "WndProc", Message.Create(grid.Handle, 256, code, IntPtr.Zero));
            Call(grid, "WndProc", Message.Create(grid.Handle, 257, code, IntPtr.Zero));
        }
        /// <summary>Sends a mouse message (such as 0x201, WM_LBUTTONDOWN) at a point of the grid, with the left button held or not.</summary>
        internal static void SendMouse(Grid grid, int message, System.Drawing.Point at, bool leftHeld)
        {
            Call(grid, "WndProc", Message.Create(grid.Handle, message, (IntPtr)(leftHeld ? 1 : 0), (IntPtr)((at.Y << 16) | (at.X & 0xFFFF))));
        }
        /// <summary>The middle of a cell on screen.</summary>
        internal static System.Drawing.Point Middle(Grid grid, string address)
        {
            int key = Key(address); var bounds = grid.GetCellDisplayRectangle(key % Book.Columns, key / Book.Columns, false);
            return new System.Drawing.Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
        }

        public void Dispose()
        {
            try { Window.BeginInvoke(new Action(() => { Window.Dispose(); Application.ExitThread(); })); } catch (InvalidOperationException) { }
            thread.Join(TimeSpan.FromSeconds(30));
        }
    }

    [CollectionDefinition("Window")]
    public sealed class WindowCollection : ICollectionFixture<WindowFixture> { }
}
