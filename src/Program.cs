/*
 * Starts the application: it sets up WinForms rendering, installs crash handlers that checkpoint
 * the open Workspace, loads language and license settings, and then picks a run mode from the
 * command-line arguments. A crash-probe run prepares the probe and runs the window, and a smoke
 * run returns the window's Smoke result without starting the message loop. Otherwise it queues
 * opening a single file argument and a license prompt for after the window is shown, and enables
 * recovery before Application.Run.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace wellavel
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Captured by both handlers; until the window is created it stays null, so an earlier
            // crash checkpoints nothing.
            Workspace active = null;
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, e) =>
            {
                // The dialog wording depends on whether the emergency checkpoint succeeded.
                var restored = active != null && active.EmergencyCheckpoint();
                MessageBox.Show(active, UiLanguage.Text(restored ? "Ein unerwarteter Fehler ist aufgetreten. Deine Änderungen wurden zur Wiederherstellung gesichert." : "Ein unerwarteter Fehler ist aufgetreten. Bitte speichere deine Arbeit.") + "\n\n" + e.Exception.Message, "wellavel", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                // Only a checkpoint is attempted here, with no dialog.
                if (active != null) active.EmergencyCheckpoint();
            };
            // A first argument starting with "--" skips loading the language settings file.
            if (args.Length == 0 || !args[0].StartsWith("--", StringComparison.Ordinal)) UiLanguage.Load(UiLanguage.SettingsFile);
            if (!License.DemoBuild) License.Load(License.FilePath);
            if (args.Length >= 2 && args[0] == "--smoke") License.UnlockForSelfTest();
            using (var window = new Workspace())
            {
                active = window;
                if (args.Length == 3 && args[0] == "--recovery-crash-probe")
                {
                    window.PrepareCrashProbe(args[1], args[2]);
                    Application.Run(window);
                    return 0;
                }
                if (args.Length >= 2 && args[0] == "--smoke") return window.Smoke(args[1], args.Length == 3 ? args[2] : null);
                // BeginInvoke defers opening until after Shown has been handled and the message
                // loop is running.
                if (args.Length == 1) window.Shown += (sender, e) => window.BeginInvoke(new Action(() => window.OpenFile(args[0])));
                if (!License.Full && !License.DemoBuild) window.Shown += (sender, e) => window.BeginInvoke(new Action(window.RequestLicense));
                // The second argument is true only when the program was started with no arguments.
                window.EnableRecovery(AppPaths.File("Recovery"), args.Length == 0);
                Application.Run(window);
            }
            return 0;
        }
    }
}
