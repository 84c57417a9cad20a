/*
 * Checks key parsing, activation, the per-day demo usage file and the Pro gate. It shares the
 * window fixture with the other tests in the "Window" collection, so xUnit does not run these
 * tests in parallel with those.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace wellavel.Tests
{
    [Collection("Window")]
    public sealed class LicenseTests
    {
        private readonly WindowFixture fixture;
        public LicenseTests(WindowFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// Encodes text as unpadded URL-safe Base64 so claims and signatures can be built as key
        /// segments; for example "a" gives "YQ".
        /// </summary>
        private static string Part(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        /// <summary>
        /// Each key, the empty one included, must fail to parse and must leave the out value null
        /// rather than a half-filled LicenseInfo.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("FOXY1.abc")]
        [InlineData("FOXY2.YQ.YQ")]
        [InlineData("FOXY1.a.b")]
        public void MalformedKeysAreRefused(string key)
        {
            LicenseInfo info;
            Assert.False(License.TryParse(key, out info));
            Assert.Null(info);
        }

        [Fact]
        public void KeyWithForeignSignatureIsRefusedAndDemoCannotBeActivated()
        {
            string claims = Part("v1|Erika Beispiel|erika@example.org|pro|2026-01-05");
            LicenseInfo info;
            // Well-formed claims with a signature the built-in public key does not verify.
            Assert.False(License.TryParse("FOXY1." + claims + "." + Part(new string('x', 256)), out info));
            string path = Path.Combine(Path.GetTempPath(), "wellavel-license-" + Guid.NewGuid().ToString("N") + ".txt");
            // Activation with a key that fails verification throws before anything is written, so
            // the target file never appears and the test needs no cleanup.
            var error = Assert.Throws<InvalidOperationException>(() => License.Activate("FOXY1." + claims + "." + Part("signature"), path));
            Assert.Contains("Demoversion", error.Message);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void DemoUsageCountsPerDay()
        {
            string path = Path.Combine(Path.GetTempPath(), "wellavel-usage-" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                // A fixed day keeps the count independent of the clock. A hand-written line with
                // the signed count "+7" reads back as zero rather than seven.
                var today = new DateTime(2026, 12, 15);
                Assert.Equal(0, License.UsedToday(path, today));
                License.SaveUsage(path, today, 7);
                Assert.Equal(7, License.UsedToday(path, today));
                Assert.Equal(0, License.UsedToday(path, today.AddDays(1)));
                File.WriteAllText(path, "2026-12-15|+7");
                Assert.Equal(0, License.UsedToday(path, today));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void ProFeaturesAreLockedOutsidePro()
        {
            fixture.Run(window =>
            {
                try
                {
                    // Forces the demo edition and then a Standard edition, and both must be
                    // refused with the Pro requirement. The finally block restores the edition
                    // even on failure, and after that the same call must pass.
                    License.LockForTest();
                    Assert.Equal("Demo", License.EditionName);
                    Assert.Throws<DemoLimitException>(() => WindowFixture.Call(window, "RequirePro"));
                    License.UseTestEdition(Edition.Standard);
                    var error = Assert.Throws<DemoLimitException>(() => WindowFixture.Call(window, "RequirePro"));
                    Assert.Contains("Pro-Schlüssel", error.Message);
                }
                finally { License.UnlockForSelfTest(); }
                WindowFixture.Call(window, "RequirePro");
            });
        }
    }
}
