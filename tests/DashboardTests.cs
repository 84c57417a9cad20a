/*
 * Checks the business and dashboard sample sheets through private members. A template is found in
 * a private static array by its Id, the workspace writes its sample data, and the matching reader
 * must return twelve rows with the third argument still 0. Business templates also carry KPIs
 * whose Calculate delegates are applied to the first row alone and compared with expected values
 * within 1e-6. A last test damages a heading and expects the dashboard command to refuse with a
 * fixed message.
 */
using System;
using System.Linq;
using Xunit;

namespace wellavel.Tests
{
    [Collection("Window")]
    public sealed class DashboardTests
    {
        private readonly WindowFixture fixture;
        public DashboardTests(WindowFixture fixture) { this.fixture = fixture; }

        private static object Template(string field, string id)
        {
            // Reads the static array by reflection and returns the single item whose public Id
            // field equals id; Single throws when the id is missing or repeated.
            return ((Array)typeof(Workspace).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Cast<object>().Single(item => (string)item.GetType().GetField("Id").GetValue(item) == id);
        }

        [Theory]
        [InlineData("support", new[] { 180, 130, 35, 6, .9 })]
        [InlineData("campaigns", new[] { 12000, 540, 95, 95 / 12000.0, 28000, 8900 / 3500.0 })]
        [InlineData("budget", new[] { 28000, 31000, -3000 / 28000.0, 145000, 145000 / 3000.0, -2000, 1500 })]
        [InlineData("sales-performance", new[] { 102000, 45900, 28, 12, .7, 40500 })]
        public void BusinessSampleGivesTwelveRowsAndItsKpis(string id, double[] expected)
        {
            fixture.Run(window =>
            {
                WindowFixture.NewBook(window);
                object template = Template("BusinessTemplates", id);
                WindowFixture.Call(window, "CreateBusinessSource", template, true);
                // The third slot is read back after the call and must still hold 0.
                var args = new object[] { WindowFixture.Field<Sheet>(window, "sheet"), template, 0 };
                var rows = (Array)WindowFixture.Call(window, "ReadBusinessRows", args);
                Assert.Equal(12, rows.Length); Assert.Equal(0, args[2]);
                // Builds a one-element array of the reader's row type, so each KPI is computed
                // from the first sample row alone.
                var first = Array.CreateInstance(rows.GetType().GetElementType(), 1); first.SetValue(rows.GetValue(0), 0);
                var kpis = ((Array)template.GetType().GetField("Kpis").GetValue(template)).Cast<object>().ToArray();
                // Compares each KPI's value, in declaration order, with the expected list using
                // the tolerance comparer.
                Assert.Equal(expected, kpis.Select(kpi => (double)((Delegate)kpi.GetType().GetField("Calculate").GetValue(kpi)).DynamicInvoke(first)).ToArray(), new Tolerance());
            });
        }

        [Theory]
        [InlineData("sales")]
        [InlineData("operations")]
        public void DashboardSampleGivesTwelveRows(string id)
        {
            fixture.Run(window =>
            {
                WindowFixture.NewBook(window);
                object template = Template("DashboardTemplates", id);
                WindowFixture.Call(window, "CreateDashboardSource", template, true);
                var args = new object[] { WindowFixture.Field<Sheet>(window, "sheet"), template, 0 };
                Assert.Equal(12, ((System.Collections.ICollection)WindowFixture.Call(window, "ReadDashboard", args)).Count);
                Assert.Equal(0, args[2]);
            });
        }

        [Fact]
        public void DamagedHeadingAsksForTheRightTemplate()
        {
            fixture.Run(window =>
            {
                WindowFixture.NewBook(window);
                WindowFixture.Call(window, "CreateBusinessSource", Template("BusinessTemplates", "budget"), true);
                // Overwrites the cell at key 3 with Kasse, so the sheet no longer matches its
                // template.
                WindowFixture.Call(window, "ChangeText", 3, "Kasse");
                var error = Assert.Throws<InvalidOperationException>(() => WindowFixture.Call(window, "RunDashboardCommand", "dashboard"));
                Assert.Equal("Bitte richtige Sheet-Vorlage verwenden", error.Message);
            });
        }

        /// <summary>
        /// Doubles count as equal within 1e-6; GetHashCode returns 0 for every value, so near-equal
        /// values never get different hashes.
        /// </summary>
        private sealed class Tolerance : System.Collections.Generic.IEqualityComparer<double>
        {
            public bool Equals(double a, double b) { return Math.Abs(a - b) < 1e-6; }
            public int GetHashCode(double value) { return 0; }
        }
    }
}
