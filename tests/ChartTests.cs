/*
 * Runs the chart panel against a live window and checks the PNG the chart saves. The test fills a
 * small sheet, puts a chart object over its first two columns, opens the chart panel and saves a
 * first image. It then adds many more rows and presses the panel's first button. It expects the
 * chart to show every row, and the new image to be clearly larger. The panel is closed in a
 * finally block, so a failed assertion still leaves the shared window clean for other tests in the
 * "Window" collection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace wellavel.Tests
{
    [Collection("Window")]
    public sealed class ChartTests
    {
        private readonly WindowFixture fixture;
        public ChartTests(WindowFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// Expects exactly one Chart among the panel's direct controls and returns its whole saved
        /// image as bytes.
        /// </summary>
        private static byte[] Png(Panel panel)
        {
            using (var stream = new MemoryStream()) { panel.Controls.OfType<Chart>().Single().SaveImage(stream, ChartImageFormat.Png); return stream.ToArray(); }
        }

        [Fact]
        public void ChartObjectRendersItsSheetDataAsPngThatGrowsWithTheData()
        {
            fixture.Run(window =>
            {
                WindowFixture.NewBook(window);
                var cells = new Dictionary<int, Cell> { { 0, new Cell { Text = "Team" } }, { 1, new Cell { Text = "Betrag" } } };
                // Row 0 holds the headers; rows 1 to 3 get labels T1 to T3 and the values 7, 14
                // and 21.
                for (int row = 1; row <= 3; row++) { cells[Book.Key(row, 0)] = new Cell { Text = "T" + row }; cells[Book.Key(row, 1)] = new Cell { Text = (row * 7).ToString() }; }
                WindowFixture.Call(window, "ApplyCells", cells);
                // The object's range runs from key 0 to row 30, column 1, so rows that are still
                // empty now already lie inside it.
                var item = new SheetObject { Kind = SheetObjectKind.Chart, Name = "Betrag je Team", Start = 0, End = Book.Key(30, 1), Settings = "", Option = 0 };
                WindowFixture.Call(window, "ReplaceSheetObject", null, item);
                WindowFixture.Call(window, "OpenChartPanel", item);
                try
                {
                    var panel = WindowFixture.Field<Panel>(window, "chartPanel");
                    byte[] few = Png(panel);
                    // These are the first four bytes of every PNG file's signature.
                    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, few.Take(4));
                    // The dictionary is reused, so this time only rows 4 to 30 are sent to
                    // ApplyCells.
                    cells.Clear();
                    for (int row = 4; row <= 30; row++) { cells[Book.Key(row, 0)] = new Cell { Text = "T" + row }; cells[Book.Key(row, 1)] = new Cell { Text = (row * 7).ToString() }; }
                    WindowFixture.Call(window, "ApplyCells", cells);
                    // The test relies on the first button in the panel's button row rebuilding the
                    // chart from the changed cells.
                    panel.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First().PerformClick();
                    // Rows 1 to 3 and the new rows 4 to 30 give one non-empty point each in the
                    // first series.
                    Assert.Equal(30, panel.Controls.OfType<Chart>().Single().Series[0].Points.Count(point => !point.IsEmpty));
                    Assert.True(Png(panel).Length > few.Length + 1000, "More data draws more into the PNG");
                }
                finally { WindowFixture.Call(window, "CloseChartPanel"); }
            });
        }
    }
}
