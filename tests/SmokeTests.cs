using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace wellavel.Tests
{
    /// <summary>
    /// The program's own check of nearly every job, run as its own process on the test run's
    /// display. It needs no shared window, so it runs beside the Window collection.
    /// </summary>
    public sealed class SmokeTests
    {
        [Fact]
        public void SelfTestPasses()
        {
            string report = Path.Combine(Path.GetTempPath(), "wellavel-smoke-" + Guid.NewGuid().ToString("N") + ".txt");
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wellavel.exe") + "\" --smoke \"" + report + "\"") { UseShellExecute = false, RedirectStandardError = true };
            try
            {
                string errors;
                using (var process = Process.Start(start))
                {
                    errors = process.StandardError.ReadToEnd();
                    if (!process.WaitForExit((int)TimeSpan.FromMinutes(60).TotalMilliseconds)) { process.Kill(); Assert.Fail("The self test did not finish within an hour."); }
                }
                string text = File.Exists(report) ? File.ReadAllText(report) : "(no report) " + errors;
                Assert.True(text.StartsWith("PASS", StringComparison.Ordinal), text);
            }
            finally { File.Delete(report); }
        }
    }
}
