/*
 * Opens the main window and commits 15 to A1 and "=A1*2" to B1 through the formula box. Run
 * returns B1's display, and 15 × 2 must show as 30.
 */
using System.Windows.Forms;
using Xunit;

namespace wellavel.Tests
{
    [Collection("Window")]
    public sealed class StartTests
    {
        private readonly WindowFixture fixture;
        public StartTests(WindowFixture fixture) { this.fixture = fixture; }

        [Fact]
        public void MainWindowComputesCommittedFormula()
        {
            string shown = fixture.Run(window =>
            {
                Assert.True(window.Visible);
                WindowFixture.NewBook(window);
                var formula = WindowFixture.Field<TextBox>(window, "formula");
                formula.Text = "15"; WindowFixture.Call(window, "CommitFormula");
                WindowFixture.Call(window, "Go", 1); formula.Text = "=A1*2"; WindowFixture.Call(window, "CommitFormula");
                return WindowFixture.Field<Calculator>(window, "calculator").Display(WindowFixture.Field<Sheet>(window, "sheet"), 1);
            });
            Assert.Equal("30", shown);
        }
    }
}
