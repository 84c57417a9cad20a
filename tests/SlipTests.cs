/*
 * Covers demo limits, table growth on multi-cell entry, dates in saved xlsx files and number
 * formats read from a legacy Excel stream. Window tests run through the shared fixture and set
 * private fields with Set. File tests write to unique temporary paths and delete them in finally
 * blocks. The legacy test builds its workbook byte by byte with the Record, Words, Concat and
 * Format helpers at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace wellavel.Tests
{
    /// <summary>Values read under another name, and slips that gave wrong results.</summary>
    [Collection("Window")]
    public sealed class SlipTests
    {
        private readonly WindowFixture fixture;
        public SlipTests(WindowFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// Writes a private instance field by name. A misspelt name makes GetField return null and
        /// the SetValue call throw, so a renamed field fails the test loudly.
        /// </summary>
        private static void Set(object target, string name, object value) { target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value); }

        [Fact]
        public void DemoKeepsLicenseSheetAndCommandLimits()
        {
            string usage = Path.Combine(Path.GetTempPath(), "wellavel-slips-usage-" + Guid.NewGuid().ToString("N") + ".txt");
            fixture.Run(window =>
            {
                // Demo mode is forced and quietOffers is set before any limit is hit. The finally
                // block undoes both, along with the usage path and the counters.
                License.LockForTest(); Set(window, "quietOffers", true);
                try
                {
                    WindowFixture.NewBook(window);
                    // Inserting a second sheet is refused, and the book keeps exactly
                    // License.DemoSheets sheets.
                    var extra = WindowFixture.Call(window, "MakeSheet", "Zweites");
                    Assert.Throws<DemoLimitException>(() => WindowFixture.Call(window, "InsertSheet", extra));
                    Assert.True(WindowFixture.Field<Book>(window, "book").Sheets.Count == License.DemoSheets);
                    // Usage goes to a temporary file, and demoDay and demoCommandsUsed are reset
                    // so the count starts at zero for today.
                    window.DemoUsagePath = usage; Set(window, "demoDay", DateTime.MinValue); Set(window, "demoCommandsUsed", 0);
                    // RunConsolePrompt checks and counts each command this way; the refusal returns before the prompt runs.
                    for (int i = 0; i < License.DemoCommands; i++) { WindowFixture.Call(window, "CheckDemoCommand"); WindowFixture.Call(window, "CountDemoCommand"); }
                    var refused = (ConsoleReply)WindowFixture.Call(window, "RunConsolePrompt", "=SUM(1,2)");
                    // The refusal is an error reply naming the daily limit. The usage file records
                    // the limit as today's count, and the counter text shows 0 left.
                    Assert.True(refused.Error && refused.Text.Contains(License.DemoCommands.ToString()));
                    Assert.Equal(License.DemoCommands, License.UsedToday(usage, DateTime.Today));
                    Assert.Equal(string.Format(UiLanguage.Text("Demo: heute noch {0} von {1} Befehlen"), 0, License.DemoCommands), WindowFixture.Call(window, "DemoCommandsLeft"));
                }
                finally
                {
                    Set(window, "demoDay", DateTime.MinValue); Set(window, "demoCommandsUsed", 0); window.DemoUsagePath = License.UsagePath;
                    // DoEvents runs pending window messages before quietOffers is turned back off.
                    Application.DoEvents(); Set(window, "quietOffers", false);
                    License.UnlockForSelfTest(); WindowFixture.Call(window, "RefreshDemoBadge");
                    if (File.Exists(usage)) File.Delete(usage);
                }
            });
        }

        [Fact]
        public void CtrlEnterBelowTableGrowsTable()
        {
            fixture.Run(window =>
            {
                WindowFixture.NewBook(window);
                // The table object spans keys 0 to 201, and A3 is the first row below it.
                WindowFixture.Call(window, "ApplyCells", new Dictionary<int, Cell> { { 0, new Cell { Text = "Team" } }, { 1, new Cell { Text = "Betrag" } }, { 200, new Cell { Text = "Nord" } }, { 201, new Cell { Text = "12" } } });
                WindowFixture.Call(window, "ReplaceSheetObject", null, new SheetObject { Kind = SheetObjectKind.Table, Name = "Umsatz", Start = 0, End = 201, Settings = "" });
                // A3:A4, the two rows right below the table, get the same text with Ctrl+Enter.
                WindowFixture.Call(window, "Go", Book.Key(2, 0));
                var grid = WindowFixture.Field<DataGridView>(window, "grid");
                // A3 is current and A4 is added to the selection, so Ctrl+Enter from the editor
                // writes "Süd" to both.
                grid[0, 3].Selected = true; grid.Focus();
                WindowFixture.Call(window, "BeginExplicitEdit");
                var editor = (TextBox)grid.EditingControl; editor.Text = "Süd";
                WindowFixture.Call(window, "SpreadsheetEditorShortcut", editor, Keys.Control | Keys.Enter);
                Sheet sheet = WindowFixture.Field<Sheet>(window, "sheet");
                // The table end moves from key 201 to B4, Book.Key(3, 1), so both new rows join
                // the table.
                Assert.Equal("Süd", sheet.Read(Book.Key(3, 0)).Text);
                Assert.Equal(Book.Key(3, 1), sheet.Objects.Find(item => item.Kind == SheetObjectKind.Table).End);
            });
        }

        [Fact]
        public void XlsxSavesInPlaceAfterSaveAsWithUnformattedDate()
        {
            // The first save creates Datum.xlsx from a new book, and a second save after B1
            // changes goes to the same file. Reading it back must give B1 = "Ende" and A1 as the
            // date serial, still shown as 2024-05-01.
            string folder = Path.Combine(Path.GetTempPath(), "wellavel-slips-" + Guid.NewGuid().ToString("N")), target = Path.Combine(folder, "Datum.xlsx");
            Directory.CreateDirectory(folder);
            try
            {
                fixture.Run(window =>
                {
                    WindowFixture.NewBook(window);
                    WindowFixture.Call(window, "ChangeText", 0, "2024-05-01");
                    Assert.True((bool)WindowFixture.Call(window, "SaveWorkbook", target, false));
                    WindowFixture.Call(window, "ChangeText", 1, "Ende");
                    Assert.True((bool)WindowFixture.Call(window, "SaveWorkbook", target, false));
                });
                Book saved = Files.ReadXlsx(target); var calculator = new Calculator(saved);
                Assert.Equal("Ende", calculator.Display(saved.Sheets[0], 1));
                Assert.Equal(Calculator.DateSerial(new DateTime(2024, 5, 1)), calculator.Value(saved.Sheets[0], 0));
                Assert.Equal("2024-05-01", calculator.Display(saved.Sheets[0], 0));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void XlsxInPlaceSaveWritesTypedDateAsDate()
        {
            string path = Path.Combine(Path.GetTempPath(), "wellavel-slips-" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                var book = new Book(); book.Sheets[0].Write(0, new Cell { Text = "2024-05-01" });
                // The test needs a non-null result from TryUpdateXlsx when it is given the
                // revision that WriteXlsx returned.
                string revision = Files.WriteXlsx(path, book);
                book.Sheets[0].Write(0, new Cell { Text = "2024-06-02" });
                Assert.NotNull(Files.TryUpdateXlsx(path, book, revision, null));
                // A date is a serial number shown through a date format, not text.
                Book saved = Files.ReadXlsx(path); var calculator = new Calculator(saved);
                Assert.Equal(Calculator.DateSerial(new DateTime(2024, 6, 2)), calculator.Value(saved.Sheets[0], 0));
                Assert.Equal("2024-06-02", calculator.Display(saved.Sheets[0], 0));
            }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// A BIFF8 workbook stream as it lies inside an .xls, without the compound-file wrapper
        /// (ExcelDataReader reads such raw streams with the same .xls reader): custom formats 164
        /// "#,##0.0 EUR" and 165 dd.mm.yyyy, built-in 14, one number cell for each.
        /// </summary>
        [Fact]
        public void LegacyExcelUsesFormatStrings()
        {
            // The globals and the one sheet are built as separate streams and joined later. Each
            // Record call writes a two-byte type, a two-byte length and then the data.
            var globals = new MemoryStream(); var sheet = new MemoryStream();
            Record(globals, 0x0809, 0x0600, 5, 0, 0, 0, 0, 0, 0);
            Record(globals, 0x041E, Format(164, "#,##0.0 \"EUR\""));
            Record(globals, 0x041E, Format(165, "dd.mm.yyyy"));
            // Four style records point at formats 0, 164, 165 and 14, at positions 0 to 3 in that
            // order.
            foreach (int format in new[] { 0, 164, 165, 14 }) Record(globals, 0x00E0, 0, (ushort)format, 0, 0, 0, 0, 0, 0, 0, 0);
            Record(sheet, 0x0809, 0x0600, 0x10, 0, 0, 0, 0, 0, 0);
            Record(sheet, 0x0200, 0, 0, 1, 0, 0, 3, 0);
            // The cell in row 0, column c uses style c + 1. A1 holds 1234.5 under format 164, and
            // B1 and C1 hold 45000 under 165 and 14.
            for (int column = 0; column < 3; column++) Record(sheet, 0x0203, Concat(Words(0, (ushort)column, (ushort)(column + 1)), BitConverter.GetBytes(column == 0 ? 1234.5 : 45000.0)));
            Record(sheet, 0x000A);
            byte[] name = Encoding.ASCII.GetBytes("Blatt");
            // The sheet starts right after the globals end: this record's 4-byte header, its 8
            // fixed bytes and the name, then the final record's 4-byte header. For the five-byte
            // "Blatt" that is 21 bytes beyond the current length, which the assertion below
            // checks.
            long sheetStart = globals.Length + 4 + 8 + name.Length + 4;
            Record(globals, 0x0085, Concat(BitConverter.GetBytes((uint)sheetStart), new byte[] { 0, 0, (byte)name.Length, 0 }, name));
            Record(globals, 0x000A);
            Assert.Equal(sheetStart, globals.Length);
            string path = Path.Combine(Path.GetTempPath(), "wellavel-slips-" + Guid.NewGuid().ToString("N") + ".xls");
            try
            {
                File.WriteAllBytes(path, Concat(globals.ToArray(), sheet.ToArray()));
                Sheet read = Files.ReadLegacyExcel(path).Sheets[0];
                // A1's custom format yields an empty format string. B1's dd.mm.yyyy becomes
                // dd.MM.yyyy with the serial shown as 2023-03-15, and built-in 14 becomes
                // yyyy-MM-dd.
                Assert.Equal("1234.5", read.Read(0).Text); Assert.Equal("", read.Read(0).Format);
                Assert.Equal("2023-03-15", read.Read(1).Text); Assert.Equal("dd.MM.yyyy", read.Read(1).Format);
                Assert.Equal("yyyy-MM-dd", read.Read(2).Format);
            }
            finally { File.Delete(path); }
        }

        private static byte[] Words(params ushort[] words) { var bytes = new List<byte>(); foreach (ushort word in words) bytes.AddRange(BitConverter.GetBytes(word)); return bytes.ToArray(); }
        private static byte[] Concat(params byte[][] parts) { var bytes = new List<byte>(); foreach (byte[] part in parts) bytes.AddRange(part); return bytes.ToArray(); }
        /// <summary>
        /// A format record body: the id, the character count, a zero byte and the ASCII code.
        /// </summary>
        private static byte[] Format(ushort id, string code) { return Concat(Words(id, (ushort)code.Length), new byte[] { 0 }, Encoding.ASCII.GetBytes(code)); }
        private static void Record(Stream stream, ushort type, params ushort[] words) { Record(stream, type, Words(words)); }
        /// <summary>
        /// Writes the 4-byte header of type and length, then the data. The length is cast to
        /// ushort, so a body must stay under 65536 bytes.
        /// </summary>
        private static void Record(Stream stream, ushort type, byte[] data) { stream.Write(Words(type, (ushort)data.Length), 0, 4); stream.Write(data, 0, data.Length); }
    }
}
