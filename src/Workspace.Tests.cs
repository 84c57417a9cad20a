/*
 * Smoke tests that drive the workspace form through the same entry points a user would reach, such
 * as paste, cell edits, console prompts, the command bar, menu actions, save and open. After each
 * step they check cells, sheet objects, history and calculator output with Require, which pairs a
 * condition with a label. Every test shares the form's current book, sheet, history and
 * calculator, so most tests begin with SetBook or OpenWorkbook instead of relying on what an
 * earlier test left behind. File names are built from the report path and deleted in finally
 * blocks. License, demo and offer state is switched only for one test and restored in its finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ExcelDataReader;

namespace wellavel
{
    internal sealed partial class Workspace : Form
    {
        /// <summary>
        /// Builds a small four-column table with a dropdown, a highlight rule and a chart attached.
        /// It then checks table appends and their undo, subtotals under a filter, a month pivot,
        /// formula tracing, text functions and an import recipe that has to survive save, reopen
        /// and refresh. report is only used as a base path for the recipe files.
        /// </summary>
        void TestAnalystWorkflows(string report)
        {
            // A fresh Book makes the Book.Key(row, column) coordinates below refer to an empty
            // sheet; they are zero-based, so Key(1, 2) is C2.
            SetBook(new Book(), null, false, null, null);
            // The Netto column is left empty on purpose, so the next line can fill it with
            // formulas.
            PasteData(new DataObject(DataFormats.UnicodeText, "Team\tBetrag\tNetto\tDatum\r\nNord\t20\t\t2026-01-03\r\nSüd\t30\t\t2026-02-02"), false);
            // C2 and C3 double Betrag. This pair forms the column formula that a later append is
            // expected to continue as "=B4*2" in C4.
            ChangeText(Book.Key(1, 2), "=B2*2"); ChangeText(Book.Key(2, 2), "=B3*2");
            // Creates the objects in this order: table, dropdown, highlight, chart. The checks
            // below index sheet.Objects 0 to 3 in exactly that order.
            Require(!RunConsolePrompt("tabelle A1:D3 als Umsatz").Error && !RunConsolePrompt("dropdown A2:A3 als Teams mit Nord; Süd").Error && !RunConsolePrompt("markiere B2:B3 als Hoch mit > 25").Error && !RunConsolePrompt("diagramm A1:C3 als Verlauf").Error, "Analyst table fixtures");
            // A4 is the first row below the table, so a paste here counts as appending a row.
            Go(Book.Key(3,0));
            bool rejectedAppend = false;
            // A two-column row does not fit the four-column table, so the paste is expected to
            // throw InvalidOperationException.
            try { PasteData(new DataObject(DataFormats.UnicodeText, "West\t50"), false); } catch (InvalidOperationException) { rejectedAppend = true; }
            // The table must still end at D3 and A4 must stay empty, so a rejected append writes
            // nothing at all.
            Require(rejectedAppend && sheet.Objects[0].End == Book.Key(2,3) && sheet.Read(Book.Key(3,0)).Empty, "Invalid table append leaves metadata and cells untouched");
            PasteData(new DataObject(DataFormats.UnicodeText, "Nord\t50\t\t2026-01-25"), false);
            // After the append the table ends at D4, and the dropdown, highlight and chart ranges
            // end at A4, B4 and C4. C4 gets the column formula shifted by one row.
            Require(sheet.Objects[0].End == Book.Key(3,3) && sheet.Objects[1].End == Book.Key(3,0) && sheet.Objects[2].End == Book.Key(3,1) && sheet.Objects[3].End == Book.Key(3,2) && sheet.Read(Book.Key(3,2)).Text == "=B4*2", "Paste extends table, column formula and attached objects");
            // RunHistory(false) undoes the append; the check below confirms this, and
            // RunHistory(true) on the next step redoes it.
            RunHistory(false);
            Require(sheet.Objects[0].End == Book.Key(2,3) && sheet.Read(Book.Key(3,2)).Empty, "Table append undo restores metadata");
            RunHistory(true);
            // The subtotal of Betrag goes to E1, which is index 4 in row 0: 20 + 30 + 50 = 100.
            Require(!RunConsolePrompt("tabellensumme Umsatz[Betrag] nach E1").Error && calculator.Display(sheet, 4) == "100", "Table subtotal command");
            // The filter Team=Nord keeps only the rows with 20 and 50, so the subtotal must drop
            // to 70. It counts only the rows that are actually visible.
            Require(!RunConsolePrompt("filter Team=Nord").Error && calculator.Display(sheet, 4) == "70", "Subtotal updates with actual filtered rows");
            RunConsolePrompt("filter aus");
            Require(calculator.Display(sheet, 4) == "100", "Clearing filter recalculates subtotal");
            // Over A1:D4, the checks show Datum (column 3) grouped into month columns, with Betrag
            // and Netto (columns 1 and 2) as two separate measures.
            var pivot = BuildPivotReport(new CellArea(0, Book.Key(3, 3)), 0, 3, new[] { 1, 2 }, true);
            // Single throws unless exactly one column header reads "2026-01".
            var january = pivot.Columns.Single(key => pivot.Headers[key] == "2026-01");
            // Netto for January is 40 from row 1 plus 100 from row 3, giving 140, and the pivot
            // keeps those source rows. The "" key holds the Betrag total of 100.
            Require(pivot.Columns.Count == 2 && pivot.Total.Cells[""][0].Display(0) == "100" && pivot.Total.Cells[january][1].Display(0) == "140" && pivot.Total.Cells[january][1].Rows.SequenceEqual(new[] { 1, 3 }), "Pivot groups by month, computes separate measures and retains matching source rows");
            // C4 now differs from its neighbours' column formula. The trace must show 50 * 3 → 150
            // and flag the deviation ("weicht").
            ChangeText(Book.Key(3, 2), "=B4*3");
            var trace = RunConsolePrompt("prüfe formel C4");
            Require(trace.Text.Contains("!B4 = 50") && trace.Text.Contains("* → 150") && trace.Text.Contains("weicht"), "Formula trace shows steps, inputs and inconsistent table formula");
            // In LET, Basis is 5 and Bonus is 10, so the result is 11. An instance of -1 makes
            // TEXTBEFORE and TEXTAFTER split at the last hyphen.
            Require(RunConsolePrompt("=LET(Basis,5,Bonus,Basis*2,Bonus+1)").Text == "11" && RunConsolePrompt("=TEXTBEFORE(\"Prüf-A-02\",\"-\",-1)").Text == "Prüf-A" && RunConsolePrompt("=TEXTAFTER(\"Prüf-A-02\",\"-\",-1)").Text == "02", "Text separation and LET results");
            // The result placed in G1 spills right, giving "Nord" in G1 (index 6) and "Süd" in H1
            // (index 7).
            Require(!RunConsolePrompt("G1 = TEXTSPLIT(\"Nord;Süd\",\";\")").Error && calculator.Display(sheet, 6) == "Nord" && calculator.Display(sheet, 7) == "Süd", "TEXTSPLIT spills across columns");
            // G2:H2 becomes a two-cell row to append; its values land in Team and Betrag.
            ChangeText(Book.Key(1, 6), "Süd"); ChangeText(Book.Key(1, 7), "15");
            // The appended row becomes row index 4, so the table ends at D5 and B5 holds 15.
            Require(!RunConsolePrompt("hänge G2:H2 an Umsatz an").Error && sheet.Objects[0].End == Book.Key(4, 3) && sheet.Read(Book.Key(4, 1)).Text == "15", "Console appends rows to the same table workflow");
            // The recipe source directory and the saved workbook both sit next to the report path,
            // so the finally block can remove them.
            string directory = report + ".recipe", saved = report + ".recipe.foxysheet";
            Directory.CreateDirectory(directory);
            string first = Path.Combine(directory, "01.csv"), second = Path.Combine(directory, "02.csv"), lookup = Path.Combine(directory, "lookup.csv");
            try
            {
                // The first source uses semicolons and day.month dates. It contains an unparseable
                // date ("falsch") and an ID, 009, that has no entry in the lookup file.
                File.WriteAllText(first, "ID;Datum;Betrag\r\n001;1.1.2026;25\r\n002;falsch;46\r\n009;2.1.2026;11");
                // The same headings in a different order; the recipe has to match columns by
                // heading, not by position.
                File.WriteAllText(second, "Betrag;ID;Datum\r\n70;002;2026-02-06");
                File.WriteAllText(lookup, "ID;Name\r\n001;Nord\r\n002;Süd");
                // Names the source directory, the recipe name, the date column, and the lookup
                // file with its join column "ID".
                var setup = RunConsolePrompt("importrezept \"" + directory + "\" als Monatsdaten datum \"Datum\" lookup \"" + lookup + "\" über \"ID\"");
                // The checks expect two accepted and two rejected rows. D2 holds the joined name
                // and C3 holds the amount 70 from the re-ordered file.
                Require(!setup.Error && setup.Text.Contains("2 Datensätze") && setup.Text.Contains("2 abgelehnt") && calculator.Display(sheet, Book.Key(1, 3)) == "Nord" && sheet.Read(Book.Key(2, 2)).Text == "70", "Recipe joins, aligns re-ordered headings and diagnoses rejected rows");
                // The workbook is saved and reopened so that the refresh has to use the recipe
                // stored in the file.
                Require(SaveWorkbook(saved, false), "Save recipe");
                OpenWorkbook(saved);
                // Adds a row with amount 9 to the second source. The refresh should then find
                // three records and write 9 into C4.
                File.AppendAllText(second, "\r\n9;002;2026-02-07");
                var refreshed = RunConsolePrompt("aktualisiere Monatsdaten");
                Require(!refreshed.Error && refreshed.Text.Contains("3 Datensätze") && sheet.Recipe != null && sheet.Read(Book.Key(3, 2)).Text == "9", "Recipe survives reopen and refresh uses updated sources");
                RunHistory(false);
                Require(sheet.Read(Book.Key(3, 2)).Empty, "Recipe refresh undo restores prior data");
            }
            finally
            {
                // The files are deleted before the directory because Directory.Delete without the
                // recursive flag fails on a directory that is not empty.
                File.Delete(first); File.Delete(second); File.Delete(lookup); Directory.Delete(directory); File.Delete(saved);
            }
        }
        /// <summary>
        /// Checks that saving an XLSX in place rewrites only what changed. Chart, table, style and
        /// relationship parts must stay identical, and defined names, validation and conditional
        /// formatting must survive. A style edit that the writer cannot express must fail and leave
        /// the file as it was.
        /// </summary>
        void TestPreservingXlsx(string report)
        {
            // full is a working copy. Saves may leave .original-*.xlsx files beside it, which the
            // finally block deletes.
            string full = report + ".rich.xlsx";
            // The fixture is looked up relative to the base directory. File.Copy without overwrite
            // throws if a copy from an earlier run is still there.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Tests", "Fixtures", "analyst-objects.xlsx"), full);
            try
            {
                // Snapshot of the untouched parts as text, taken before any save.
                var before = ReadXlsxParts(full, new[] { "xl/charts/chart1.xml", "xl/tables/table1.xml", "xl/styles.xml", "xl/worksheets/_rels/sheet1.xml.rels" });
                OpenWorkbook(full);
                ChangeText(Book.Key(1, 1), "55");
                Require(SaveWorkbook(full, false), "Edit XLSX with Excel objects in place");
                var after = ReadXlsxParts(full, before.Keys);
                Require(before.All(pair => pair.Value == after[pair.Key]), "Chart, table, style and relationships parts remain byte-identical");
                var sheetParts = ReadXlsxParts(full, new[] { "xl/workbook.xml", "xl/worksheets/sheet1.xml" });
                // The flag fullCalcOnLoad="1" must remain in workbook.xml next to the defined name
                // "Amounts".
                Require(sheetParts["xl/workbook.xml"].Contains("Amounts") && sheetParts["xl/workbook.xml"].Contains("fullCalcOnLoad=\"1\"") && sheetParts["xl/worksheets/sheet1.xml"].Contains("dataValidations") && sheetParts["xl/worksheets/sheet1.xml"].Contains("conditionalFormatting"), "Defined names, validation and conditional formatting remain in their parent parts");
                OpenWorkbook(full);
                // After reopening, B2 reads 55 and the formula in D2 shows 125.
                Require(sheet.Read(Book.Key(1, 1)).Text == "55" && calculator.Display(sheet, Book.Key(1, 3)) == "125", "Updated input and formula reopen");
                Go(Book.Key(1, 1));
                ToggleTextStyle(2); ToggleTextStyle(4); ToggleTextStyle(8);
                Require(SaveWorkbook(full, false), "Save font changes in rich XLSX in place");
                OpenWorkbook(full);
                Require(sheet.Read(Book.Key(1,1)).TextStyle == 14 && ReadXlsxParts(full, new[] { "xl/charts/chart1.xml" }).Values.Single() == before["xl/charts/chart1.xml"], "Rich XLSX preserves added font styles and chart");
                // A byte snapshot shows that the failing save below leaves the file untouched.
                byte[] originalBeforeFailure = File.ReadAllBytes(full);
                // Wrap text is the edit that makes the in-place XLSX save throw
                // InvalidOperationException.
                Go(Book.Key(1,1)); ToggleWrapText();
                bool failed = false;
                try { SaveWorkbook(full, false); } catch (InvalidOperationException) { failed = true; }
                // history.Dirty stays true, so the failed save does not mark the edit as saved.
                Require(failed && originalBeforeFailure.SequenceEqual(File.ReadAllBytes(full)) && history.Dirty, "Unsupported XLSX style edit leaves original unchanged");
            }
            finally { File.Delete(full); foreach (string backup in Directory.GetFiles(Path.GetDirectoryName(full), Path.GetFileNameWithoutExtension(full) + ".original-*.xlsx")) File.Delete(backup); }
        }
        /// <summary>
        /// Opens the archive read-only and returns each named entry's full text, keyed by its name.
        /// An entry that is absent makes GetEntry return null, which fails on Open, and a repeated
        /// name makes ToDictionary throw.
        /// </summary>
        static Dictionary<string, string> ReadXlsxParts(string target, IEnumerable<string> names)
        {
            // ToDictionary runs eagerly, so every entry is read before the using block disposes
            // the archive.
            using (var zip = ZipFile.OpenRead(target))
                return names.ToDictionary(name => name, name => { using (Stream entry = zip.GetEntry(name).Open()) using (var reader = new StreamReader(entry)) return reader.ReadToEnd(); });
        }
        /// <summary>
        /// Covers merge and center with its guard against overwriting content, borders and
        /// alignment on merged cells, and round trips through the native format, XLSX and ODS. It
        /// also covers unmerge with undo, layout through the clipboard, quick sort on a column, and
        /// the help window's search.
        /// </summary>
        void TestCellLayoutAndHelp(string report)
        {
            SetBook(new Book(), null, false, null, null);
            // A1 holds the title. B1 holds text that lies inside the merge area and has to block
            // the first merge attempt.
            ChangeText(0, "Quartalsbericht"); ChangeText(1, "Behalten"); Go(0);
            SelectKeyboardArea(new CellArea(0, Book.Key(1, 2)));
            bool protectedMerge = false;
            // MergeAndCenter is expected to throw rather than discard B1's text.
            try { MergeAndCenter(); } catch (InvalidOperationException) { protectedMerge = true; }
            Require(protectedMerge && sheet.Merges.Count == 0 && sheet.Read(1).Text == "Behalten", "Merge protects other contents");
            // Once B1 is cleared the same selection merges.
            ChangeText(1, ""); Go(0); SelectKeyboardArea(new CellArea(0, Book.Key(1, 2))); MergeAndCenter();
            // The merge is stored as "A1:C2" with horizontal alignment 2. MergeAnchor maps C2
            // (Key(1, 2)) back to A1 (key 0).
            Require(sheet.Merges.SequenceEqual(new[] { "A1:C2" }) && sheet.Read(0).Horizontal == 2 && MergeAnchor(Book.Key(1, 2)) == 0, "Merge anchors and centers a rectangle");
            FormatCells(cell => cell.Vertical = 3); SetBorders(15, true);
            // Horizontal 2 with vertical 3 must map to BottomCenter. The borders mask 15 is kept
            // on the anchor cell.
            Require(sheet.Read(0).Borders == 15 && CellAlignment(sheet.Read(0), "Quartalsbericht") == DataGridViewContentAlignment.BottomCenter, "Borders and vertical alignment on merged cells");
            // Paints the grid with the merged cell into an image that is discarded straight away.
            using (var image = new Bitmap(grid.Width, grid.Height)) grid.DrawToBitmap(image, new Rectangle(0, 0, image.Width, image.Height));
            // The same round trip runs once for the native format and once for XLSX.
            foreach (string extension in new[] { ".foxysheet", ".xlsx" })
            {
                string target = report + ".layout" + extension;
                try
                {
                    Require(SaveWorkbook(target, false), "Save merged layout");
                    OpenWorkbook(target);
                    Require(sheet.Merges.SequenceEqual(new[] { "A1:C2" }) && sheet.Read(0).Horizontal == 2 && sheet.Read(0).Vertical == 3 && sheet.Read(0).Borders == 15 && calculator.Display(sheet, 0) == "Quartalsbericht", "Merge, borders and alignment round trip " + extension);
                }
                finally { File.Delete(target); }
            }
            Go(0); UnmergeSelection();
            Require(sheet.Merges.Count == 0 && calculator.Display(sheet, 0) == "Quartalsbericht", "Unmerge retains anchor text");
            // Undo brings back the merge, and the next call removes it again, so the copy below
            // works on unmerged cells.
            RunHistory(false); Require(sheet.Merges.Count == 1, "Undo unmerge"); UnmergeSelection();
            // The anchor out value is not used here.
            Go(0); int anchor; DataObject copied = CreateCopyData(false, out anchor);
            Go(1); PasteData(copied, false);
            Require(sheet.Read(1).LayoutStyle == sheet.Read(0).LayoutStyle, "Layout styles survive clipboard copy");
            string odsTarget = report + ".layout.ods";
            try
            {
                Require(SaveWorkbook(odsTarget, false), "Save alignment and borders to ODS");
                OpenWorkbook(odsTarget);
                Require(sheet.Read(0).Horizontal == 2 && sheet.Read(0).Vertical == 3 && sheet.Read(0).Borders == 15, "ODS layout styles round trip");
            }
            finally { File.Delete(odsTarget); }
            // A new two-column table; Go(1) puts the cursor on B1, the Wert heading.
            SetBook(new Book(), null, false, null, null); PasteData(new DataObject(DataFormats.UnicodeText, "Name\tWert\r\nZeta\t30\r\nAlpha\t10"), false); Go(1);
            // An ascending sort on column B moves whole rows: Alpha/10 goes to row 2 and the
            // heading stays in row 1.
            SelectHeader(-1, 1); QuickSort(false); Require(sheet.Read(0).Text == "Name" && sheet.Read(Book.Key(1, 0)).Text == "Alpha" && sheet.Read(Book.Key(1,1)).Text == "10", "Quick sort moves matching columns together");
            QuickSort(true); Require(sheet.Read(Book.Key(1,0)).Text == "Zeta", "Descending quick sort");
            // The help form is built but not shown, and its controls are found by name.
            using (Form help = BuildHelpWindow())
            {
                var search = (TextBox)help.Controls.Find("HelpSearch", true).Single(); var topics = (ListBox)help.Controls.Find("HelpTopics", true).Single(); var content = (TextBox)help.Controls.Find("HelpContent", true).Single();
                // The checks read topics and content right after Text is assigned, with no message
                // pumping in between.
                search.Text = "MAXIFS"; Require(topics.Items.Count > 0 && content.Text.Contains("MAXIFS"), "Help searches the live function catalog");
                search.Text = "Zellverbindungen"; Require(topics.Items.Count > 0 && content.Text.Contains("Verbinden und zentrieren"), "Help explains merge and other layout controls");
            }
        }

        /// <summary>
        /// Drives the command bar: Ctrl+K focus, a live preview while typing, running a sort,
        /// filter previews, "?" preview commands that change nothing, unknown input that stays for
        /// correction, and clearing the preview.
        /// </summary>
        void TestCommandBar(string report)
        {
            SetBook(new Book(), null, false, null, null);
            PasteData(new DataObject(DataFormats.UnicodeText, "Kunde\tStatus\tBetrag\r\nAlpha\tOffen\t120\r\nBeta\tErledigt\t80\r\nGamma\tOffen\t310"), false);
            Require(ProcessCmdKey(Keys.K | Keys.Control) && commandInput.Focused, "Ctrl+K focuses the command bar");
            commandInput.Text = "sortiere A1:C4 nach Betrag absteigend";
            // Typing alone builds two preview areas that cover A1:C4, but not row 5.
            Require(previewAreas.Count == 2 && InCommandPreview(0,0) && InCommandPreview(3,2) && !InCommandPreview(4,0) && commandFeedback.Text.Contains("A1:C4") && commandFeedback.Text.Contains("12"), "Command preview marks the sorted range and key");
            RunCommandBar();
            // After the run, Gamma (310) is first, the input is cleared and the feedback starts
            // with a check mark.
            Require(sheet.Read(Book.Key(1, 0)).Text == "Gamma" && commandInput.TextLength == 0 && previewAreas.Count == 0 && commandFeedback.Text.StartsWith("✓", StringComparison.Ordinal), "Command bar runs the command and reports success");
            commandInput.Text = "filter Status=Offen";
            // The filter preview marks only B's data rows, not its heading in B1.
            Require(previewAreas.Count == 1 && InCommandPreview(1, 1) && !InCommandPreview(0, 1), "Filter preview marks the data rows of the column");
            commandInput.Text = "blatt?: Betrag=0"; RunCommandBar();
            // "Betrag=0" would overwrite amounts. C2 still reads 310, so the "?" form only
            // previews.
            Require(commandInput.Text == "blatt?: Betrag=0" && sheet.Read(Book.Key(1, 2)).Text == "310", "Preview commands keep the input and change nothing");
            commandInput.Text = "gibt es nicht"; RunCommandBar();
            Require(commandInput.Text == "gibt es nicht" && commandFeedback.Text.StartsWith("⚠", StringComparison.Ordinal), "Unknown commands stay for correction");
            // Setting an empty text alone removes every preview area.
            commandInput.Text = ""; Require(previewAreas.Count == 0, "Clearing the bar removes the preview");
            grid.Focus();
        }

        // Free wording in German is translated into an exact command.
        void TestNaturalCommands()
        {
            // The last data row repeats Gamma/Offen/310, so the duplicate check and the sum below
            // have something to count.
            SetBook(new Book(), null, false, null, null);
            PasteData(new DataObject(DataFormats.UnicodeText, "Kunde\tStatus\tBetrag\tPrüfer\r\nAlpha\tOffen\t120\t\r\nBeta\tErledigt\t80\tG.A.\r\nGamma\tOffen\t310\t\r\nGamma\tOffen\t310\t"), false);
            ConsoleReply reply = RunConsolePrompt("zeige nur offene");
            // The reply names the translated command. Row 2 (Beta, Erledigt) is hidden and row 1
            // (Alpha) stays visible.
            Require(!reply.Error && reply.Text.Contains("filter B=Offen") && !grid.Rows[2].Visible && grid.Rows[1].Visible, "Freely worded filter is understood: " + reply.Text);
            reply = RunConsolePrompt("filter aufheben");
            Require(!reply.Error && grid.Rows[2].Visible, "Filter can be cleared in plain words");
            // Despite the typo, the descending sort puts 310 in row 2 and 80 in row 5.
            reply = RunConsolePrompt("sotiere nach betrag absteigend");
            Require(!reply.Error && sheet.Read(Book.Key(1,2)).Text == "310" && sheet.Read(Book.Key(4,2)).Text == "80", "Typo in sort is tolerated: " + reply.Text);
            reply = RunConsolePrompt("summe betrag wo status offen");
            // 120 + 310 + 310 = 740, with the duplicate row still counted.
            Require(!reply.Error && reply.Text.Contains("740"), "Conditional sum in plain words: " + reply.Text);
            reply = RunConsolePrompt("doppelte entfernen");
            // After sorting the rows read 310, 310, 120, 80. Removing one 310 leaves three data
            // rows, so A5 is empty.
            Require(!reply.Error && sheet.Read(Book.Key(4, 0)).Text.Length == 0, "Duplicates are removed in plain words: " + reply.Text);
            reply = RunConsolePrompt("setze prüfer auf K.M. wo leer");
            // D2 was empty and gets the new value. D4 already had a value and keeps it.
            Require(!reply.Error && sheet.Read(Book.Key(1,3)).Text == "K.M." && sheet.Read(Book.Key(3,3)).Text == "G.A.", "Fill of empty cells in plain words: " + reply.Text);
            reply = RunConsolePrompt("völlig unbekannter satz");
            Require(reply.Error, "Unknown sentences stay an error");
            // Exact syntax that is incomplete still returns the hint with an example, instead of
            // being reinterpreted as free wording.
            Require(RunConsolePrompt("sortiere A1:B4 nach").Text.Contains("Passendes Beispiel:"), "Incomplete exact syntax keeps its error hint");
            commandInput.Text = "zeige nur offene";
            // The interpretation is shown in the feedback and the preview before the command runs.
            Require(commandFeedback.Text.Contains("filter B=Offen") && previewAreas.Count == 1 && InCommandPreview(1,1), "Command bar shows the interpretation before Enter");
            commandInput.Text = "";
        }

        // The Standard edition must lock the Pro features.
        void TestEditions()
        {
            try
            {
                quietOffers = true;
                // Switches to the Standard edition; the finally block unlocks again and refreshes
                // the UI.
                License.UseTestEdition(Edition.Standard);
                RefreshEdition();
                bool needsPro = false;
                // The gallery throws DemoLimitException, and NeedsPro tells a Pro lock apart from
                // a demo limit.
                try { ShowDashboardGallery(); }
                catch (DemoLimitException ex) { needsPro = ex.NeedsPro; }
                Require(needsPro && proMenu.Text != "Pro", "Standard shows the Pro menu locked and offers an upgrade");
                SetBook(new Book(), null, false, null, null);
                // A valid template id means the dashboard command can fail only because of the
                // edition.
                sheet.DashboardId = BusinessTemplates.First().Id;
                var dashboard = TryConsolePrompt("erstelle dashboard");
                Require(dashboard.Error && dashboard.Text.Contains("Pro"), "The dashboard command needs Pro: " + dashboard.Text);
                Require(!RunConsolePrompt("=SUM(1,2)").Error, "Standard keeps all other commands");
            }
            finally
            {
                License.UnlockForSelfTest();
                RefreshEdition();
                // Lets pending window messages run before quietOffers is reset.
                Application.DoEvents();
                quietOffers = false;
            }
        }

        // Clear messages for readers that die with an implementation exception, hang
        // or receive a file that is too large.
        void TestDamagedFiles()
        {
            // Parser exceptions become one message that quotes the file name. Exceptions that are
            // not about the file add a "Technischer Hinweis".
            Require(ReadFailure("Bericht.xlsx", new System.Xml.XmlException("The '<' character cannot be included in a name.")).Contains("„Bericht.xlsx“") && ReadFailure("Bericht.xlsx", new ArgumentOutOfRangeException("index")).Contains("Technischer Hinweis"), "Reader errors become one clear message");
            Require(ReadFailure("Gross.xlsx", new InvalidDataException("This workbook is too large.")).Contains("zu groß"), "Size limits are explained");
            // Text written for the user is returned unchanged.
            Require(ReadFailure("Alt.numbers", new InvalidDataException("Öffne die Datei in Apple Numbers.")) == "Öffne die Datei in Apple Numbers.", "Messages written for the user pass through");
            var stopwatch = Stopwatch.StartNew(); bool timeOut = false;
            try
            {
                // Progress.Limit is cut to one second while the worker sleeps eight. A
                // TimeoutException under five seconds shows that Run stops waiting for a reader
                // that hangs.
                using (var progress = new FileProgress("Arbeitsmappe öffnen", "haengt.xlsb", true))
                {
                    // A shortened limit stands in for the real one.
                    progress.Limit = TimeSpan.FromSeconds(1);
                    progress.Run(this, token => { Thread.Sleep(8000); return 0; });
                }
            }
            catch (TimeoutException) { timeOut = true; }
            Require(timeOut && stopwatch.ElapsedMilliseconds < 5000, "A reader that hangs is abandoned after the time limit (" + stopwatch.ElapsedMilliseconds + " ms)");
        }

        // The demo limit is real behaviour, not just a text in the window: more than one
        // worksheet and more commands than the daily allowance are refused, and the badge shows it.
        void TestDemoEdition()
        {
            // Locks the license for this test; every change is undone in the finally block, with
            // the unlock near its end.
            License.LockForTest();
            quietOffers = true;
            try
            {
                SetBook(new Book(), null, false, null, null);
                RefreshDemoBadge();
                Require(demoBadge.Visible, "Demo badge is visible without a license");
                bool refused = false;
                // Inserting a second sheet must throw and leave one sheet.
                try { InsertSheet(MakeSheet("Zweites")); } catch (DemoLimitException) { refused = true; }
                Require(refused && book.Sheets.Count == 1, "The demo keeps one worksheet");
                // Counting goes to a unique temporary file instead of License.UsagePath, so real
                // daily usage stays untouched; the finally block restores the path.
                DemoUsagePath = Path.Combine(Path.GetTempPath(), "wellavel-smoke-usage-" + Guid.NewGuid().ToString("N") + ".txt");
                // demoDay and demoCommandsUsed are reset so the count starts from zero.
                demoDay = DateTime.MinValue;
                demoCommandsUsed = 0;
                // Runs exactly License.DemoCommands commands, each of which must still succeed.
                for (int i = 0; i < License.DemoCommands; i++)
                    Require(!RunConsolePrompt("=SUM(1," + i + ")").Error, "Demo commands run until the limit");
                Require(!TryConsolePrompt("=SUM(1,2)").Error, "The limit applies to the session counter only");
                bool stopped = false;
                // After the allowance, CheckDemoCommand throws, and the text of commands left
                // contains 0.
                try { CheckDemoCommand(); } catch (DemoLimitException) { stopped = true; }
                Require(stopped && DemoCommandsLeft().Contains("0"), "The demo stops after its commands");
                // The daily counter is stored and survives a restart.
                demoDay = DateTime.MinValue;
                // Compares only the first five characters of the localized template, plus the
                // count stored in the file for today.
                Require(DemoCommandsLeft().StartsWith(UiLanguage.Text("Demo: heute noch {0} von {1} Befehlen").Substring(0, 5), StringComparison.Ordinal) && License.UsedToday(DemoUsagePath, DateTime.Today) == License.DemoCommands, "The daily counter survives a restart");
            }
            finally
            {
                demoDay = DateTime.MinValue;
                if (File.Exists(DemoUsagePath)) File.Delete(DemoUsagePath);
                DemoUsagePath = License.UsagePath;
                demoCommandsUsed = 0;
                Application.DoEvents(); quietOffers = false;
                License.UnlockForSelfTest();
                RefreshDemoBadge();
            }
        }

        /// <summary>
        /// The protected override needs a Message; an empty one is passed, and only the key matters
        /// for these checks.
        /// </summary>
        bool ProcessCmdKey(Keys key) { var message = new Message(); return ProcessCmdKey(ref message, key); }

        void TestReportCommands(string report)
        {
            SetBook(new Book(), null, false, null, null);
            PasteData(new DataObject(DataFormats.UnicodeText, "Team\tBetrag\r\nNord\t8\r\nSüd\t15\r\nNord\t-2"), false);
            // For Nord, the minimum of 8 and -2 is -2. When no row matches, MINIFS returns 0, not
            // an error.
            Require(RunConsolePrompt("=MINIFS(B2:B4,A2:A4,\"Nord\")").Text == "-2" && RunConsolePrompt("=MINIFS(B2:B4,A2:A4,\"West\")").Text == "0", "MINIFS matches criteria and handles empty match");
            // Flows -100 and 121 fall 730 days apart (45000 and 45730). 121 / 100 = 1.1², so the
            // rate is 0.1. Flows of 1 and 2 have no sign change and give #NUM!.
            var xirr = calculator.Evaluate(sheet, "=XIRR(SEQUENCE(2,1,-100,221),SEQUENCE(2,1,45000,730))"); Require(xirr is double && Math.Abs((double)xirr - .1) < 1e-10 && RunConsolePrompt("=XIRR(SEQUENCE(2),SEQUENCE(2,1,45000,365))").Text.Contains("#NUM!"), "XIRR elapsed days and invalid flows");
            // 8 + 15 - 2 = 21, and 21 / 3 = 7.
            var stats = RunConsolePrompt("statistik B2:B4"); Require(!stats.Error && stats.Text.Contains("Summe: 21") && stats.Text.Contains("Mittelwert: 7"), "Console statistics");
            // Nord sums to 8 + (-2) = 6 on the new sheet, which then becomes the current sheet for
            // the exports below.
            Require(!RunConsolePrompt("gruppiere A1:B4 nach Team mit summe Betrag").Error && calculator.Display(sheet, Book.Key(1,0)) == "Nord" && calculator.Display(sheet, Book.Key(1,1)) == "6", "Console grouping writes a new sheet");
            foreach (string extension in new[] { "csv", "tsv", "xlsx", "xml" })
            {
                string target = report + ".report." + extension, command = "exportiere " + extension + " nach \"" + target + "\"";
                try
                {
                    Require(!RunConsolePrompt(command).Error && File.Exists(target), "Direct " + extension + " console export");
                    byte[] first = File.ReadAllBytes(target);
                    // A second export to the same path has to fail and leave the bytes as they
                    // were.
                    Require(RunConsolePrompt(command).Error && first.SequenceEqual(File.ReadAllBytes(target)), "Direct export protects existing files");
                }
                finally { File.Delete(target); }
            }
        }

        void TestConsoleWorkbookFeatures()
        {
            SetBook(new Book(), null, false, null, null);
            PasteData(new DataObject(DataFormats.UnicodeText, "Status\tBetrag\tVergleich\r\nOffen\t-2\t4\r\nOffen\t-5\t10\r\nFertig\t8\t-16"), false);
            // Offen averages (-2 + -5) / 2 = -3.5. Only -5 is below -3, so the count is 1. One
            // month after January 2026 ends on 2026-02-28.
            Require(RunConsolePrompt("=AVERAGEIF(A2:A4,\"Offen\",B2:B4)").Text == "-3.5" && RunConsolePrompt("=COUNTIFS(A2:A4,\"Offen\",B2:B4,\"<-3\")").Text == "1" && RunConsolePrompt("=EOMONTH(DATE(2026,1,1),1)").Text == "2026-02-28", "Three documented functions work from the console");
            // Column C is exactly -2 times column B, so CORREL gives -1. The largest Offen value
            // is -2, no match gives 0, and the German date tokens TT.MM.JJJJ format as
            // day.month.year.
            Require(RunConsolePrompt("=CORREL(B2:B4,C2:C4)").Text == "-1" && RunConsolePrompt("=MAXIFS(B2:B4,A2:A4,\"Offen\")").Text == "-2" && RunConsolePrompt("=MAXIFS(B2:B4,A2:A4,\"Fehlt\")").Text == "0" && RunConsolePrompt("=TEXT(0.25,\"0.0%\")").Text == "25.0%" && RunConsolePrompt("=TEXT(DATE(2026,2,28),\"TT.MM.JJJJ\")").Text == "28.02.2026", "New formulas return expected results");
            // The check pairs the "anzahl" calculation with a pivot object whose Option is 1.
            Require(!RunConsolePrompt("erstelle eine pivot-tabelle A1:C4 als Statusbericht mit 1,2 und anzahl").Error && sheet.Objects.Any(item => item.Kind == SheetObjectKind.Pivot && item.Option == 1), "Pivot command creates configured view");
            var badPivot = RunConsolePrompt("erstelle pivot A1:C4 als Falsch mit 1,2 und median");
            Require(badPivot.Error && badPivot.Text.Contains("Summe, Anzahl, Mittelwert, Minimum und Maximum"), "Pivot lists supported calculations");
            bool pivotOpened = false;
            // A Forms timer ticks on the UI thread. It can find and close the pivot window only
            // while a message loop runs during RunConsolePrompt.
            using (var timer = new System.Windows.Forms.Timer { Interval = 20 })
            {
                timer.Tick += (sender, e) =>
                {
                    var window = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text.StartsWith("Pivot-Auswertung · "));
                    if (window == null) return;
                    timer.Stop(); pivotOpened = true; window.Close();
                };
                timer.Start();
                Require(!RunConsolePrompt("zeige pivot Statusbericht").Error && pivotOpened, "Pivot command opens the saved report");
            }
            // The current sheet is not built from a template, so the exact error text is kept and
            // reused as the expected text below.
            var wrongSheet = RunConsolePrompt("erstelle dashboard");
            Require(wrongSheet.Error && wrongSheet.Text == "Bitte richtige Sheet-Vorlage verwenden", "Unrelated sheet receives exact dashboard error");
            // For each template, the command with the right title opens a window, which is then
            // closed. A wrong name, or a bare command after A1 is overwritten, must give the same
            // error.
            foreach (var template in BusinessTemplates)
            {
                CreateBusinessSource(template, false);
                Require(!RunConsolePrompt("erstelle dashboard \"" + template.Title + "\"").Error, "Dashboard command recognizes " + template.Id);
                Application.OpenForms.Cast<Form>().Single(form => form.Text == template.Title + " · wellavel Pro").Close();
                Require(RunConsolePrompt("erstelle dashboard falscher-name").Text == wrongSheet.Text, "Dashboard type must match template");
                ChangeText(0, "Falsche Überschrift");
                Require(RunConsolePrompt("erstelle dashboard").Text == wrongSheet.Text, "Damaged template schema rejected");
            }
        }
    }
}
