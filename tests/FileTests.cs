/*
 * Checks how workbooks are opened, saved, imported and exported, through the window's private
 * commands and through Files directly. FileJobTests share the window fixture and call commands
 * like OpenWorkbook, SaveWorkbook and ExportWorkbook by reflection, then check the active sheet,
 * the remembered path and the status text. FileRuleTests call the readers and writers of Files on
 * files written into a temporary folder. FileData supplies that folder, cell texts in key order,
 * and minimal OpenDocument, spreadsheet XML and xlsx content. Each test gets its own folder,
 * deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace wellavel.Tests
{
    /// <summary>The file jobs, run in the shared window as the menu commands run them.</summary>
    [Collection("Window")]
    public sealed class FileJobTests : IDisposable
    {
        private readonly WindowFixture fixture;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test writes into its own temporary
        /// folder.
        /// </summary>
        private readonly string folder = FileData.Folder();
        public FileJobTests(WindowFixture fixture) { this.fixture = fixture; }
        /// <summary>
        /// Deletes recursively, so backups and exports a test leaves behind go with the folder.
        /// </summary>
        public void Dispose() { Directory.Delete(folder, true); }

        private static object Do(Workspace window, string method, params object[] args) { return WindowFixture.Call(window, method, args); }
        private static Sheet Active(Workspace window) { return WindowFixture.Field<Sheet>(window, "sheet"); }
        /// <summary>
        /// Text the calculator displays for a cell of the active sheet.
        /// </summary>
        private static string Shown(Workspace window, int key) { return WindowFixture.Field<Calculator>(window, "calculator").Display(Active(window), key); }
        private static bool Save(Workspace window, string file) { return (bool)Do(window, "SaveWorkbook", file, false); }
        /// <summary>A fresh book with the given texts in A1, B1, …, and A1 selected.</summary>
        private static void Fresh(Workspace window, params string[] cells)
        {
            WindowFixture.NewBook(window);
            // Cells are written one at a time through ChangeText, as typing would write them;
            // Go(0) then returns to the first cell.
            for (int i = 0; i < cells.Length; i++) Do(window, "ChangeText", i, cells[i]);
            Do(window, "Go", 0);
        }

        [Fact]
        public void NativeWorkbookReopensAndLegacyCellworkSavesInPlace()
        {
            string saved = Path.Combine(folder, "Haushalt.foxysheet"), legacy = Path.Combine(folder, "Alt.cellwork");
            // A hand-written version 1 file whose B1 multiplies A1 by 3.
            File.WriteAllText(legacy, "{\"Version\":1,\"Sheets\":[{\"Name\":\"Alt\",\"Cells\":{\"A1\":{\"Text\":\"5\"},\"B1\":{\"Text\":\"=A1*3\"}}}]}");
            fixture.Run(window =>
            {
                // A1 = 12 and B1 = 24; style 1 toggled on A1 reads back as bold.
                Fresh(window, "12", "=A1*2"); Do(window, "ToggleTextStyle", 1);
                // The second sheet refers to the first by its quoted name: 24 + 1 = 25.
                Do(window, "AddSheet"); Do(window, "ChangeText", 0, "='Sheet 1'!B1+1");
                Assert.True(Save(window, saved));
                Do(window, "OpenWorkbook", saved);
                var book = WindowFixture.Field<Book>(window, "book");
                // After reopening, A1 is still bold and the saved file is the current path.
                Assert.True(book.Sheets[0].Read(0).Bold && (bool)Do(window, "IsCurrentPath", saved));
                Assert.Equal("25", WindowFixture.Field<Calculator>(window, "calculator").Display(book.Sheets[1], 0));
                Do(window, "OpenWorkbook", legacy);
                // The legacy formula gives 5 × 3 = 15.
                Assert.Equal("15", Shown(window, 1));
                Do(window, "ChangeText", 0, "6"); Assert.True(Save(window, legacy));
            });
            // A plain book keeps the lowest version, so older programs still read the legacy file.
            Assert.StartsWith("{\"Version\":1,", File.ReadAllText(legacy));
            // Read back with Files.Open, A1 holds the new value 6.
            Assert.Equal("6", Files.Open(legacy).Sheets[0].Read(0).Text);
        }

        [Fact]
        public void CsvOpensAsProtectedImportAndExportsAsCsvAndTsv()
        {
            string csv = Path.Combine(folder, "Umsatz.csv"), semicolon = Path.Combine(folder, "Export.csv"), tsv = Path.Combine(folder, "Export.tsv");
            // A semicolon file with comma decimals, day-first dates, a number with leading zeros
            // and formula-like text.
            File.WriteAllText(csv, "Nr;Betrag;Datum;Notiz\r\n007;1.234,5;3.1.2026;=1+1\r\n");
            fixture.Run(window =>
            {
                Do(window, "OpenWorkbook", csv);
                // 007 keeps its zeros as text, 1.234,5 becomes 1234.5, the date is normalized, and
                // =1+1 is stored as text instead of a formula.
                Assert.Equal(new[] { "Nr", "Betrag", "Datum", "Notiz", "'007", "1234.5", "2026-01-03", "'=1+1" }, FileData.Texts(Active(window)));
                // An import keeps no path, and saving over the source file throws.
                Assert.Null(WindowFixture.Field<string>(window, "path"));
                Assert.Throws<InvalidOperationException>(() => Save(window, csv));
                // Key 4 is E1, so the header row gains a fifth field that contains the separator.
                Do(window, "ChangeText", 4, "a;b");
                Do(window, "ExportWorkbook", semicolon, ".csv", ';'); Do(window, "ExportWorkbook", tsv, ".tsv", '\t');
            });
            // The semicolon export quotes a;b, writes the comma decimal 1234,5 and the plain 007,
            // and keeps the apostrophe on '=1+1.
            Assert.Equal(new[] { "Nr;Betrag;Datum;Notiz;\"a;b\"", "007;1234,5;2026-01-03;'=1+1;\"\"" }, File.ReadAllLines(semicolon));
            // Tabs need no quotes around a;b, and the decimal stays a point.
            Assert.Equal(new[] { "Nr\tBetrag\tDatum\tNotiz\ta;b", "007\t1234.5\t2026-01-03\t'=1+1\t\"\"" }, File.ReadAllLines(tsv));
        }

        [Fact]
        public void XlsxSaveAsReopensAndSavesInPlaceBesideABackup()
        {
            string xlsx = Path.Combine(folder, "Bericht.xlsx");
            fixture.Run(window =>
            {
                Fresh(window, "20", "=A1+2"); Do(window, "ToggleTextStyle", 1);
                // The first save creates the xlsx file.
                Assert.True(Save(window, xlsx));
                Do(window, "OpenWorkbook", xlsx);
                Assert.True(Active(window).Read(0).Bold); Assert.Equal("22", Shown(window, 1));
                // The second save writes in place and keeps a copy of the earlier state beside the
                // file.
                Do(window, "ChangeText", 0, "30"); Assert.True(Save(window, xlsx));
                Do(window, "OpenWorkbook", xlsx);
                Assert.Equal("32", Shown(window, 1));
            });
            // The backup, found by its name pattern, still holds 20 in A1.
            Assert.Equal("20", Files.ReadXlsx(Directory.GetFiles(folder, "Bericht.original-*.xlsx").Single()).Sheets[0].Read(0).Text);
        }

        [Theory]
        [InlineData("Alt.xls")]
        [InlineData("Alt.xlsx")] // legacy data behind an .xlsx name falls back to the legacy reader
        public void LegacyExcelOpensAsValuesOnlyImport(string name)
        {
            string file = Path.Combine(folder, name);
            // The same bytes serve both names; for the .xlsx name the legacy reader takes over.
            File.WriteAllBytes(file, Biff());
            fixture.Run(window =>
            {
                Do(window, "OpenWorkbook", file);
                Assert.Equal("Alte", Active(window).Name);
                // 12.5 stays a number, Nord becomes text with an apostrophe and TRUE a boolean.
                Assert.Equal(new[] { "12.5", "'Nord", "TRUE" }, FileData.Texts(Active(window)));
                // Like other imports it keeps no path, and the status says values were imported.
                Assert.Null(WindowFixture.Field<string>(window, "path"));
                Assert.StartsWith("Werte importiert", WindowFixture.Field<Label>(window, "status").Text);
            });
        }
        /// <summary>A raw BIFF8 workbook stream: sheet "Alte" with 12.5 and "Nord" in row 1 and TRUE in A2.</summary>
        private static byte[] Biff()
        {
            // Records are written back to back into one stream.
            var stream = new MemoryStream(); var output = new BinaryWriter(stream);
            // Each record is a 16-bit type, a 16-bit body length and the body. BinaryWriter writes
            // each field little-endian in its C# type's width, so the casts choose 1, 2, 4 or 8
            // bytes, and strings become raw ASCII bytes with no length prefix.
            void Record(int type, params object[] fields)
            {
                var body = new MemoryStream(); var writer = new BinaryWriter(body);
                foreach (object field in fields)
                    if (field is ushort small) writer.Write(small); else if (field is byte tiny) writer.Write(tiny);
                    else if (field is int whole) writer.Write(whole); else if (field is double number) writer.Write(number);
                    else writer.Write(Encoding.ASCII.GetBytes((string)field));
                output.Write((ushort)type); output.Write((ushort)body.Length); output.Write(body.ToArray());
            }
            // With a 4-byte header and a body of 2 + 2 + 4 + 4 + 4 bytes, this record takes 20
            // bytes.
            Record(0x809, (ushort)0x600, (ushort)5, 0, 0, 0);
            // Its body is 4 + 1 + 1 + 1 + 1 + 4 = 12 bytes, so with the header it takes 16. The
            // empty record that follows takes 4, so the next record starts at 20 + 16 + 4 = 40.
            Record(0x85, 40, (byte)0, (byte)0, (byte)4, (byte)0, "Alte"); // the sheet's BOF starts at byte 40
            Record(0x0A);
            Record(0x809, (ushort)0x600, (ushort)0x10, 0, 0, 0);
            // The three value records place 12.5 at A1, Nord at B1 and TRUE at A2, with zero-based
            // row before column.
            Record(0x203, (ushort)0, (ushort)0, (ushort)0, 12.5);
            Record(0x204, (ushort)0, (ushort)1, (ushort)0, (ushort)4, (byte)0, "Nord");
            Record(0x205, (ushort)1, (ushort)0, (ushort)0, (byte)1, (byte)0);
            Record(0x0A);
            return stream.ToArray();
        }

        [Theory]
        [InlineData("Plan.ods")]
        [InlineData("Plan.fods")]
        public void OpenDocumentSavesReopensAndSavesInPlace(string name)
        {
            string file = Path.Combine(folder, name);
            fixture.Run(window =>
            {
                // Style 2 on A1 is checked as italic after reopening.
                Fresh(window, "20", "=A1+2"); Do(window, "ToggleTextStyle", 2);
                Assert.True(Save(window, file));
                Do(window, "OpenWorkbook", file);
                Assert.True(Active(window).Read(0).Italic); Assert.Equal("22", Shown(window, 1));
                // Saving again writes to the same file in place.
                Do(window, "ChangeText", 0, "30"); Assert.True(Save(window, file));
                Do(window, "OpenWorkbook", file);
                Assert.Equal("32", Shown(window, 1));
            });
            // After two saves exactly one backup file sits beside the document.
            Assert.Single(Directory.GetFiles(folder, "Plan.original-*"));
        }

        [Fact]
        public void SpreadsheetXmlExportsValuesAndImportsThem()
        {
            string xml = Path.Combine(folder, "Liste.xml");
            fixture.Run(window =>
            {
                Fresh(window, "Nord", "=2*21", "TRUE", "2026-03-01");
                // The export writes values, so =2*21 comes back as 42.
                Do(window, "ExportWorkbook", xml, ".xml", ',');
                Do(window, "OpenWorkbook", xml);
                Assert.Equal(new[] { "'Nord", "42", "TRUE", "2026-03-01" }, FileData.Texts(Active(window)));
                // The import keeps its full source file name, apart from the save path.
                Assert.Equal(Path.GetFullPath(xml), WindowFixture.Field<string>(window, "importedFilename"));
            });
        }

        [Fact]
        public void FolderRecipeIsSavedWithTheWorkbookAndRefreshes()
        {
            string sources = Path.Combine(folder, "Monate"), saved = Path.Combine(folder, "Rezept.foxysheet"), second = Path.Combine(sources, "02.csv");
            Directory.CreateDirectory(sources);
            // Row 002 has a date that can't be read, so it is rejected.
            File.WriteAllText(Path.Combine(sources, "01.csv"), "ID;Datum;Betrag\r\n001;1.1.2026;25\r\n002;falsch;46");
            // The second file orders its columns differently; its values are placed under the
            // matching headers.
            File.WriteAllText(second, "Betrag;ID;Datum\r\n70;003;2026-02-06");
            fixture.Run(window =>
            {
                Fresh(window);
                // The recipe command imports the folder into the sheet Monate and reads the Datum
                // column as dates.
                string made = (string)Do(window, "RunRecipeCommand", "importrezept \"" + sources + "\" als Monate datum \"Datum\"");
                Assert.Contains("2 Datensätze · 1 abgelehnt", made);
                Assert.True(Save(window, saved));
                Do(window, "OpenWorkbook", saved);
                // After reopening, a row is appended to 02.csv, so a refresh finds one more
                // record.
                File.AppendAllText(second, "\r\n9;004;2026-02-07");
                Assert.Contains("3 Datensätze", (string)Do(window, "RunRecipeCommand", "aktualisiere Monate"));
                // IDs keep their zeros as text, and the columns follow the first file's header
                // order.
                Assert.Equal(new[] { "'ID", "'Datum", "'Betrag", "'001", "2026-01-01", "25", "'003", "2026-02-06", "70", "'004", "2026-02-07", "9" }, FileData.Texts(Active(window)));
                Do(window, "RunHistory", false);
                // Undoing the refresh leaves 3 headers plus 2 rows × 3 = 9 cells.
                Assert.Equal(9, Active(window).Cells.Count);
            });
        }

        /// <summary>
        /// Each content is repeated repeat times: '1,' 201 times makes one line of 202 fields, the
        /// OpenDocument row repeats 100001 times, and the spreadsheet XML row starts at index
        /// 100001.
        /// </summary>
        [Theory]
        [InlineData("Kaputt.foxysheet", "{\"Version\":", 1, "„Kaputt.foxysheet“ konnte nicht geöffnet werden")]
        [InlineData("Offen.csv", "\"offen", 1, "Technischer Hinweis: A quoted field was left open.")]
        [InlineData("Tabelle.numbers", "x", 1, "Öffne die Datei in Apple Numbers")]
        [InlineData("Breit.csv", "1,", 201, "„Breit.csv“ ist zu groß")]
        [InlineData("Lang.fods", FileData.Odf + "<table:table table:name=\"A\"><table:table-row table:number-rows-repeated=\"100001\"><table:table-cell office:value-type=\"float\" office:value=\"1\"/></table:table-row></table:table>" + FileData.OdfEnd, 1, "ist zu groß")]
        [InlineData("Tief.xml", FileData.SpreadsheetXml + "<Row ss:Index=\"100001\"><Cell><Data ss:Type=\"Number\">1</Data></Cell></Row>" + FileData.SpreadsheetXmlEnd, 1, "ist zu groß")]
        public void DamagedOrOversizeFileIsRefusedAndTheWorkbookKept(string name, string content, int repeat, string message)
        {
            string file = Path.Combine(folder, name);
            File.WriteAllText(file, string.Concat(Enumerable.Repeat(content, repeat)));
            fixture.Run(window =>
            {
                var book = WindowFixture.Field<Book>(window, "book");
                Assert.Contains(message, Assert.Throws<InvalidDataException>(() => Do(window, "OpenWorkbook", file)).Message);
                // A refused file leaves the same Book instance in the window.
                Assert.Same(book, WindowFixture.Field<Book>(window, "book"));
            });
        }
    }

    /// <summary>The rules, branches and refusals of the readers and writers in Files.</summary>
    public sealed class FileRuleTests : IDisposable
    {
        private readonly string folder = FileData.Folder();
        public void Dispose() { Directory.Delete(folder, true); }
        private string Write(string name, string text) { string file = Path.Combine(folder, name); File.WriteAllText(file, text); return file; }

        /// <summary>
        /// A1 and a1 count as the same address, and sheets named A and a clash when case is
        /// ignored.
        /// </summary>
        [Theory]
        [InlineData(" ", "The workbook file is empty.")]
        [InlineData("{\"Version\":1,\"Sheets\":[", "The workbook file is damaged or incomplete.")]
        [InlineData("{\"Version\":7,\"Sheets\":[]}", "Unsupported wellavel file version.")]
        [InlineData("{\"Version\":1,\"Sheets\":[{\"Name\":\"A\",\"Cells\":{\"A1\":{},\"a1\":{}}}]}", "Invalid or duplicate cell address.")]
        [InlineData("{\"Version\":1,\"Sheets\":[{\"Name\":\"A\",\"Cells\":{\"A1\":{\"LayoutStyle\":1.5}}}]}", "The workbook contains an invalid cell.")]
        [InlineData("{\"Version\":1,\"Sheets\":[{\"Name\":\"A\",\"Cells\":{\"A1\":{\"Format\":\"0.000\"}}}]}", "The workbook contains an invalid cell.")]
        [InlineData("{\"Version\":1,\"Sheets\":[{\"Name\":\"A\",\"Cells\":{}},{\"Name\":\"a\",\"Cells\":{}}]}", "The workbook contains an invalid or duplicate sheet.")]
        public void NativeFileWithInvalidContentIsRefused(string json, string message)
        {
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Files.Open(Write("x.foxysheet", json))).Message);
        }

        /// <summary>
        /// The separator is detected per file: semicolon with comma decimals, a sep= line that
        /// names |, and commas with quoted fields. 3/14/2024 becomes a date while 3/4/2024 stays
        /// text, and formula-like texts gain a leading apostrophe.
        /// </summary>
        [Theory]
        [InlineData("Wert;Anzahl\r\n1,5;007", "Wert|Anzahl|1.5|'007")]
        [InlineData("sep=|\r\n3/14/2024|3/4/2024", "2024-03-14|3/4/2024")]
        [InlineData("\"1,234.50\",\"a \"\"b\"\"\"\r\n=SUM(1),'x", "1234.50|a \"b\"|'=SUM(1)|''x")]
        [InlineData("Grüße\t2.1.2026", "Grüße|2026-01-02")] // not UTF-8: read again as code page 1252
        public void DelimitedImportDetectsSeparatorAndKeepsValuesSafe(string content, string cells)
        {
            string file = Path.Combine(folder, "x.csv");
            // Encoded as code page 1252, the ü in Grüße is not valid UTF-8.
            File.WriteAllBytes(file, Encoding.GetEncoding(1252).GetBytes(content));
            Assert.Equal(cells.Split('|'), FileData.Texts(Files.ReadDelimited(file).Sheets[0]));
        }

        [Fact]
        public void XlsxStoresNewerFunctionsWithPrefixesAndReadsThemBack()
        {
            var book = new Book();
            // Newer functions and the spill reference A1# are checked for their xlsx form.
            string[] formulas = { "=SEQUENCE(3)", "=SUM(A1#)", "=XLOOKUP(2,A1:A3,A1:A3)", "=FILTER(A1:A3,A1:A3>1)" };
            for (int i = 0; i < formulas.Length; i++) book.Sheets[0].Write(i, new Cell { Text = formulas[i] });
            string file = Path.Combine(folder, "Neu.xlsx");
            Files.WriteXlsx(file, book);
            string xml = FileData.Part(file, "xl/worksheets/sheet1.xml");
            // SEQUENCE is stored as an array formula over A1:A3, the spill reference as
            // ANCHORARRAY, and FILTER with a second prefix.
            foreach (string part in new[] { "<f t=\"array\" ref=\"A1:A3\">_xlfn.SEQUENCE(3)</f>", "SUM(_xlfn.ANCHORARRAY(A1))", "_xlfn.XLOOKUP(", "_xlfn._xlws.FILTER(" }) Assert.Contains(part, xml);
            var read = Files.ReadXlsx(file);
            // Spilled results are written as cached values but not read back as cells.
            Assert.Equal(formulas, FileData.Texts(read.Sheets[0]));
            // Key 1 holds SUM(A1#), which adds the spilled 1 + 2 + 3 = 6.
            Assert.Equal("6", new Calculator(read).Display(read.Sheets[0], 1));
        }

        [Fact]
        public void XlsxCellsAreReadByTheirType()
        {
            // A shared formula defined at A1 is reused at A3; the cells of types b, e and
            // inlineStr and the prefixed formula cover the other branches.
            string file = FileData.Xlsx(folder, "", "/xl/worksheets/sheet1.xml", "<c r=\"A1\"><f t=\"shared\" ref=\"A1:A3\" si=\"0\">B1*2</f><v>2</v></c><c r=\"A3\"><f t=\"shared\" si=\"0\"/></c>"
                + "<c r=\"B1\" t=\"b\"><v>1</v></c><c r=\"C1\" t=\"e\"><v>#N/A</v></c><c r=\"D1\" t=\"inlineStr\"><is><t>=x</t></is></c><c r=\"E1\"><f>_xlfn.IFNA(C1,0)</f></c>");
            // Texts come in key order, so A3's shared formula comes last, with its reference moved
            // two rows to =B3*2.
            Assert.Equal(new[] { "=B1*2", "TRUE", "=#N/A", "'=x", "=IFNA(C1,0)", "=B3*2" }, FileData.Texts(Files.ReadXlsx(file).Sheets[0]));
        }

        /// <summary>
        /// Each case changes one part of the minimal package: an absolute or network target, the
        /// 1904 date flag, a data-table formula, a legacy array formula, a shared formula without
        /// its definition, or a cell in row 100001.
        /// </summary>
        [Theory]
        [InlineData("", "http://example.invalid/sheet1.xml", "", "External worksheet parts are unsupported.")]
        [InlineData("", "//example.invalid/xl/worksheets/sheet1.xml", "", "External worksheet parts are unsupported.")]
        [InlineData("<workbookPr date1904=\"1\"/>", "worksheets/sheet1.xml", "", "1904 date system")]
        [InlineData("", "worksheets/sheet1.xml", "<c r=\"A1\"><f t=\"dataTable\" ref=\"A1\"/></c>", "unsupported data-table formulas")]
        [InlineData("", "worksheets/sheet1.xml", "<c r=\"A1\"><f t=\"array\" ref=\"A1\">1</f></c>", "Legacy array formulas are unsupported.")]
        [InlineData("", "worksheets/sheet1.xml", "<c r=\"A1\"><f t=\"shared\" si=\"0\"/></c>", "A shared formula has no definition.")]
        [InlineData("", "worksheets/sheet1.xml", "<c r=\"A100001\"><v>1</v></c>", "outside the supported sheet dimensions")]
        public void XlsxOutsideTheSupportedSubsetIsRefused(string workbookPr, string target, string cells, string message)
        {
            Assert.Contains(message, Assert.Throws<InvalidDataException>(() => Files.ReadXlsx(FileData.Xlsx(folder, workbookPr, target, cells))).Message);
        }

        [Fact]
        public void XlsxInPlaceUpdatePatchesOnlyWhatItCanAndRefusesAChangedFile()
        {
            string file = Path.Combine(folder, "Stand.xlsx");
            var book = new Book(); book.Sheets[0].Write(0, new Cell { Text = "1" });
            // WriteXlsx returns a revision for the written file.
            string revision = Files.WriteXlsx(file, book);
            // An unchanged book needs no write, so the same revision comes back.
            Assert.Equal(revision, Files.TryUpdateXlsx(file, book, revision, null)); // nothing to write
            var edited = Files.ReadXlsx(file);
            edited.Sheets[0].Write(0, new Cell { Text = "1", Fill = 0xFFC000 });
            Assert.Null(Files.TryUpdateXlsx(file, edited, revision, null)); // a fill needs a full rewrite
            edited.Sheets[0].Write(0, new Cell { Text = "2", Italic = true });
            // A revision that does not match the file makes the update throw IOException.
            Assert.Throws<IOException>(() => Files.TryUpdateXlsx(file, edited, "stale", null));
            // A text and italic change is patched in place; the result is the new file's revision.
            string next = Files.TryUpdateXlsx(file, edited, revision, null);
            Assert.Equal(Files.FileRevision(file), next);
            // The patched cell reads back equal to the edited one.
            Assert.True(Files.ReadXlsx(file).Sheets[0].Read(0).Same(edited.Sheets[0].Read(0)));
        }

        [Fact]
        public void OpenDocumentFormulasTranslateBothWaysOrFallBackToValues()
        {
            var book = new Book(); book.Sheets[0].Name = "Daten";
            book.Sheets[0].Write(0, new Cell { Text = "1" }); book.Sheets[0].Write(1, new Cell { Text = "2" });
            var report = new Sheet { Name = "Q1 Bericht" }; book.Sheets.Add(report);
            string[] formulas = { "=SUM(Daten!A1:B1,1)", "=IF(TRUE,\"a,b\",\"c\")", "=XLOOKUP(2,Daten!A1:B1,Daten!A1:B1)" };
            for (int i = 0; i < formulas.Length; i++) report.Write(i, new Cell { Text = formulas[i] });
            // XLOOKUP has no OpenDocument form here, so the writer reports that values will be
            // used.
            Assert.True(Files.OpenDocumentWillUseValues(book));
            string file = Path.Combine(folder, "Formeln.fods");
            Files.WriteOpenDocument(file, book, true);
            string text = File.ReadAllText(file);
            // References gain brackets and $'Sheet'. prefixes, and arguments are separated by
            // semicolons.
            Assert.Contains("of:=SUM([$'Daten'.A1:$'Daten'.B1];1)", text);
            // TRUE becomes the call TRUE(), and the quotes inside the formula are escaped for XML.
            Assert.Contains("of:=IF(TRUE();&quot;a,b&quot;;&quot;c&quot;)", text);
            string revision;
            // Reading back restores commas and quoted sheet names, while the XLOOKUP cell keeps
            // its value 2.
            Assert.Equal(new[] { "=SUM('Daten'!A1:B1,1)", "=IF(TRUE(),\"a,b\",\"c\")", "2" }, FileData.Texts(Files.ReadOpenDocument(file, true, out revision).Sheets[1]));
        }

        [Fact]
        public void OpenDocumentRepeatsGroupsAndSpacesAreExpanded()
        {
            // Two repeated rows, each with a covered cell, a formula repeated over two columns, a
            // range spanning two sheets, and a text with a run of spaces and two paragraphs.
            string file = Write("Wiederholt.fods", FileData.Odf + "<table:table table:name=\"A\"><table:table-row-group><table:table-row table:number-rows-repeated=\"2\"><table:covered-table-cell/>"
                + "<table:table-cell table:number-columns-repeated=\"2\" table:formula=\"of:=[.A1]+1\" office:value-type=\"float\" office:value=\"1\"/>"
                + "<table:table-cell table:formula=\"of:=SUM([$A.A1:$B.A1])\" office:value-type=\"float\" office:value=\"3\"/>" // a range over two sheets keeps its value
                + "<table:table-cell office:value-type=\"string\"><text:p>a<text:s text:c=\"2\"/>b</text:p><text:p>c</text:p></table:table-cell></table:table-row></table:table-row-group></table:table>" + FileData.OdfEnd);
            string revision;
            // The covered cell yields no cell, and the repeated formula moves with each copy:
            // =A1+1 in B1, =B1+1 in C1, =A2+1 in the next row. A space run of 2 gives two spaces,
            // and the paragraphs join with a newline.
            Assert.Equal(new[] { "=A1+1", "=B1+1", "3", "'a  b\nc", "=A2+1", "=B2+1", "3", "'a  b\nc" }, FileData.Texts(Files.ReadOpenDocument(file, true, out revision).Sheets[0]));
            string invalid = Write("Null.fods", FileData.Odf + "<table:table table:name=\"A\"><table:table-row><table:table-cell table:number-columns-repeated=\"0\"/></table:table-row></table:table>" + FileData.OdfEnd);
            // A repetition count of 0 is refused.
            Assert.Equal("Invalid OpenDocument repetition count.", Assert.Throws<InvalidDataException>(() => Files.ReadOpenDocument(invalid, true, out revision)).Message);
        }

        [Fact]
        public void SpreadsheetXmlFollowsIndexesAndMergedCells()
        {
            // Row index 2, a cell merged over one extra column so the next cell lands in C, an
            // explicit index 5 for E, then an unindexed row that follows as row 3.
            string file = Write("Liste.xml", FileData.SpreadsheetXml + "<Row ss:Index=\"2\"><Cell ss:MergeAcross=\"1\"><Data ss:Type=\"String\">Kopf</Data></Cell><Cell><Data ss:Type=\"Boolean\">1</Data></Cell>"
                + "<Cell ss:Index=\"5\"><Data ss:Type=\"DateTime\">2026-03-01T14:30:00.000</Data></Cell></Row><Row><Cell><Data ss:Type=\"Number\">4.5</Data></Cell></Row>" + FileData.SpreadsheetXmlEnd);
            var sheet = Files.ReadSpreadsheetXml(file).Sheets[0];
            // Keys are row 1 at columns 0, 2 and 4, and row 2 at column 0.
            Assert.Equal(new[] { Book.Key(1, 0), Book.Key(1, 2), Book.Key(1, 4), Book.Key(2, 0) }, sheet.Cells.Keys.OrderBy(key => key));
            // The DateTime value is kept as text with a space instead of the T.
            Assert.Equal(new[] { "'Kopf", "TRUE", "'2026-03-01 14:30:00", "4.5" }, FileData.Texts(sheet));
            string backwards = Write("Zurueck.xml", FileData.SpreadsheetXml + "<Row ss:Index=\"3\"/><Row ss:Index=\"2\"/>" + FileData.SpreadsheetXmlEnd);
            // A row index below the previous row's is refused.
            Assert.Throws<InvalidDataException>(() => Files.ReadSpreadsheetXml(backwards));
        }

        [Fact]
        public void RecipeJoinsTheLookupAndRefusesAmbiguousKeys()
        {
            string sources = Path.Combine(folder, "Quellen"), lookup = Path.Combine(folder, "Teams.csv"), empty = Path.Combine(folder, "Leer");
            Directory.CreateDirectory(sources); Directory.CreateDirectory(empty);
            File.WriteAllText(Path.Combine(sources, "a.csv"), "ID;Betrag\r\n1;10\r\n9;20");
            File.WriteAllText(lookup, "ID;Name\r\n1;Nord");
            var recipe = new ImportRecipe { Folder = sources, Dates = "", Lookup = lookup, Key = "ID" };
            var result = Files.RunImportRecipe(recipe);
            // ID 9 has no lookup match and is rejected.
            Assert.Equal(new[] { 1, 1 }, new[] { result.Accepted, result.Rejected });
            // Lookup columns get the Nachschlage. prefix.
            Assert.Equal(new[] { "'ID", "'Betrag", "'Nachschlage.Name", "1", "10", "Nord" }, FileData.Texts(result.Sheet));
            File.AppendAllText(lookup, "\r\n1;Süd");
            // A second lookup row for ID 1 makes the key ambiguous, and the recipe is refused.
            Assert.Contains("doppelte Schlüssel", Assert.Throws<InvalidDataException>(() => Files.RunImportRecipe(recipe)).Message);
            // An empty folder is refused as well.
            Assert.Throws<InvalidDataException>(() => Files.RunImportRecipe(new ImportRecipe { Folder = empty, Dates = "", Lookup = "", Key = "" }));
        }
    }

    internal static class FileData
    {
        /// <summary>
        /// Opening and closing wrappers of a flat OpenDocument spreadsheet with the office, table
        /// and text namespaces, so each test supplies only its table elements.
        /// </summary>
        internal const string Odf = "<office:document xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"><office:body><office:spreadsheet>";
        internal const string OdfEnd = "</office:spreadsheet></office:body></office:document>";
        /// <summary>
        /// Wrappers of a spreadsheet XML workbook with one worksheet named A; tests supply only the
        /// rows.
        /// </summary>
        internal const string SpreadsheetXml = "<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\"><Worksheet ss:Name=\"A\"><Table>";
        internal const string SpreadsheetXmlEnd = "</Table></Worksheet></Workbook>";
        /// <summary>
        /// Main and relationship namespaces for the xlsx parts that Xlsx builds.
        /// </summary>
        private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main", Relations = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        /// <summary>
        /// A unique folder under the temp path for each call.
        /// </summary>
        internal static string Folder() { string folder = Path.Combine(Path.GetTempPath(), "wellavel-files-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); return folder; }
        /// <summary>
        /// Cell texts in ascending key order, copied to a list so they compare as a sequence.
        /// </summary>
        internal static IEnumerable<string> Texts(Sheet sheet) { return sheet.Cells.OrderBy(pair => pair.Key).Select(pair => pair.Value.Text).ToList(); }
        /// <summary>
        /// GetEntry gives null for an unknown entry name, so a wrong name makes Open throw.
        /// </summary>
        internal static string Part(string file, string name) { using (var zip = ZipFile.OpenRead(file)) using (var reader = new StreamReader(zip.GetEntry(name).Open())) return reader.ReadToEnd(); }
        /// <summary>A one-sheet package: the workbook, its relationship to the sheet at target, and the sheet's cells.</summary>
        internal static string Xlsx(string folder, string workbookPr, string target, string cells)
        {
            string file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".xlsx");
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                // Disposing the writer flushes the entry before the archive closes.
                void Put(string name, string text) { using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text); }
                // workbookPr is inserted unchanged before sheets, so a test can add a flag such as
                // the 1904 date system or nothing.
                Put("xl/workbook.xml", "<workbook xmlns=\"" + Main + "\" xmlns:r=\"" + Relations + "\">" + workbookPr + "<sheets><sheet name=\"A\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                // The relationship target is taken as given, so tests can point it at external or
                // odd locations.
                Put("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + Relations + "/worksheet\" Target=\"" + target + "\"/></Relationships>");
                // All cells go into one row element, whatever addresses they carry.
                Put("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"" + Main + "\"><sheetData><row>" + cells + "</row></sheetData></worksheet>");
            }
            return file;
        }
    }
}
