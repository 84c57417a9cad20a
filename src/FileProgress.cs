/*
 * Shows a modal dialog with a marquee bar while an operation runs on a pool thread, then turns the
 * outcome into a return value or an exception. Run hooks Shown to start the work and a 250 ms
 * watchdog timer, shows the dialog, and inspects the flags once it closes. Cancellation is
 * cooperative through one token, and any close attempt before completion becomes a cancel request.
 * The watchdog closes the dialog when Limit passes or a cancel request goes unanswered for 3
 * seconds, leaving the task running. The flags are changed by timer ticks and by await
 * continuations that resume on the UI thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace wellavel
{
    internal sealed class FileProgress : Form
    {
        private readonly Label caption;
        private readonly Button cancel;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly System.Windows.Forms.Timer watchdog = new System.Windows.Forms.Timer();
        private DateTime? cancelRequested;
        private bool complete, abandoned, timedOut;
        private DateTime started;
        /// <summary>
        /// Null means no time limit; otherwise it is measured from the moment the work starts.
        /// </summary>
        internal TimeSpan? Limit { get; set; }

        internal FileProgress(string title, string filename, bool canCancel)
        {
            title = UiLanguage.Text(title);
            Text = title;
            Font = SystemFonts.MessageBoxFont;
            AutoScaleMode = AutoScaleMode.Font;
            // Without a cancel button the dialog is shorter and has no close box.
            ClientSize = new Size(430, canCancel ? 141 : 99);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = MaximizeBox = false;
            ControlBox = canCancel;
            caption = new Label { Text = title + " …", AutoSize = true, Location = new Point(15, 13) };
            var name = new Label { Text = Path.GetFileName(filename), UseMnemonic = false, AutoEllipsis = true, Bounds = new Rectangle(15, 37, 400, 22) };
            var bar = new ProgressBar { Style = ProgressBarStyle.Marquee, AccessibleName = title, Bounds = new Rectangle(15, 65, 400, 15) };
            Controls.AddRange(new Control[] { caption, name, bar });
            if (canCancel)
            {
                cancel = new Button { Text = "Abbrechen", Bounds = new Rectangle(304, 98, 111, 29) };
                FoxTheme.StyleButton(cancel, false);
                cancel.Click += (sender, args) => RequestCancellation();
                Controls.Add(cancel);
                CancelButton = cancel;
                ActiveControl = cancel;
            }
        }

        /// <summary>
        /// Does nothing without a cancel button, so a dialog that cannot cancel stays open until
        /// the work ends or Limit passes. The timestamp starts the watchdog's 3-second grace
        /// period.
        /// </summary>
        internal void RequestCancellation()
        {
            if (cancel == null || cancellation.IsCancellationRequested || complete) return;
            cancellation.Cancel();
            cancelRequested = DateTime.UtcNow;
            cancel.Enabled = false;
            caption.Text = UiLanguage.Text("Öffnen wird abgebrochen …");
        }

        internal T Run<T>(IWin32Window owner, Func<CancellationToken, T> operation)
        {
            Task<T> work = null;
            // Work starts only after the dialog is shown and the messages already queued have run,
            // so Limit is measured from that moment. Mono raises Shown before its dialog loop
            // starts; a slow message still queued then would hold up the timers for the whole read.
            Shown += (sender, args) => BeginInvoke((Action)(async () =>
            {
                started = DateTime.UtcNow;
                watchdog.Interval = 250;
                watchdog.Tick += (s, e) =>
                {
                    if (complete) return;
                    // Example: Limit is 10 s and nobody cancels, so the first tick after 10 s sets
                    // timedOut and Run throws TimeoutException. If the user cancels at 2 s and the
                    // work ignores it, a tick after 5 s abandons the work and Run throws
                    // OperationCanceledException.
                    bool expired = Limit.HasValue && DateTime.UtcNow - started > Limit.Value;
                    bool ignored = cancelRequested.HasValue && DateTime.UtcNow - cancelRequested.Value > TimeSpan.FromSeconds(3);
                    if (!expired && !ignored) return;
                    timedOut = expired && !cancelRequested.HasValue;
                    abandoned = true;
                    cancellation.Cancel();
                    // complete must be set before Close, or OnFormClosing would cancel the close.
                    complete = true;
                    watchdog.Stop();
                    Close();
                };
                watchdog.Start();
                // Cancel stops readers cooperatively and reports a deterministic timeout.
                // Work that ignores it past its limit is deliberately abandoned — never killed.
                work = Task.Run(() => operation(cancellation.Token));
                // The work's exception is swallowed here and rethrown by GetResult at the end of
                // Run.
                try { await work; } catch (Exception) { }
                // The watchdog has already closed the dialog.
                if (abandoned) return;
                complete = true; watchdog.Stop(); Close();
            }));
            UiLanguage.Show(this, owner);
            if (timedOut) throw new TimeoutException();
            if (abandoned) throw new OperationCanceledException();
            // Work that finished after a cancel request still counts as cancelled, even if it
            // produced a result.
            cancellation.Token.ThrowIfCancellationRequested();
            return work.GetAwaiter().GetResult();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Escape, which is wired to the cancel button, and the close box both end up here as a
            // cancel request.
            if (!complete) { e.Cancel = true; RequestCancellation(); }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // An abandoned operation may still read the token, so its source stays undisposed.
            if (disposing) { watchdog.Dispose(); if (!abandoned) cancellation.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
