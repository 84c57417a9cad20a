/*
 * Self-test routines drive the real workspace form and grid through editing, search, structural
 * changes, keyboard shortcuts and typed German console commands, then check the resulting cell
 * text, displayed values and view state. Each routine starts from a fresh book via SetBook, seeds
 * cells with ApplyCells and passes every expectation with a message to Require. Undo is exercised
 * by RunHistory(false) right after most operations, so later steps build on the restored state
 * rather than the edited one. Cell keys come from Book.Key(row, column); the tests also write
 * first-row cells as plain 0, 1, 2, relying on Book.Key(0, c) matching c.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Data;
using System.Media;
using System.Linq;
using ExcelDataReader;
using System.IO.Compression;
using Microsoft.Win32;
using System.ComponentModel;
using System.Web.Script.Serialization;
using System.Drawing.Drawing2D;

namespace wellavel
{
    internal sealed partial class Workspace : Form
    {
        /// <summary>
        /// Runs one continuous scenario on a small table (Name, Menge, Doppelt, then four rows)
        /// whose state carries from step to step, so the order of the blocks matters.
        /// </summary>
        private void TestModernWorkflows()
        {
            SetBook(new Book(), null, false, null, null);
            // Keeps the first worksheet so later checks can read it even after other sheets become
            // active.
            Sheet first = sheet;
            ApplyCells(new Dictionary<int, Cell> {
                { 0, new Cell { Text = "Name" } }, { 1, new Cell { Text = "Menge" } }, { 2, new Cell { Text = "Doppelt" } },
                { Book.Key(1, 0), new Cell { Text = "Apfel" } }, { Book.Key(1, 1), new Cell { Text = "12", Bold = true } },
                { Book.Key(1, 2), new Cell { Text = "=B2*2" } },
                { Book.Key(2, 0), new Cell { Text = "Birne" } }, { Book.Key(2, 1), new Cell { Text = "4" } },
                { Book.Key(3, 0), new Cell { Text = "Apfel" } }, { Book.Key(3, 1), new Cell { Text = "2" } },
                { Book.Key(4, 0), new Cell { Text = "Apfel" } }, { Book.Key(4, 1), new Cell { Text = "2" } }
            });
            // Covers A1:C5, the header plus four records, and is reused by sort, deduplication and
            // the summary.
            CellArea data = new CellArea(0, Book.Key(4, 2));
            // Fills C2 down to C5; C4 is three rows below C2, so "=B2*2" becomes "=B4*2".
            FillArea(new CellArea(Book.Key(1, 2), Book.Key(4, 2)), false);
            Require(first.Read(Book.Key(3, 2)).Text == "=B4*2", "Fill down shifts relative formulas");
            // Fills C2 one column right into D2, so B2 becomes C2 in the formula.
            FillArea(new CellArea(Book.Key(1, 2), Book.Key(1, 3)), true);
            Require(first.Read(Book.Key(1, 3)).Text == "=C2*2", "Fill right shifts the column reference");
            // Only one undo is issued here, and later checks still find "=B4*2" in C4.
            RunHistory(false);

            Go(Book.Key(1, 2));
            int count;
            // Copying C2 reports the number of copied cells through count; the pasted data is its
            // value-only form.
            DataObject copied = CreateCopyData(false, out count);
            Go(Book.Key(1, 3));
            PasteData(copied, true);
            // C2 computes 12*2, so pasting values into D2 must leave the plain result "24" rather
            // than a formula.
            Require(count == 1 && first.Read(Book.Key(1, 3)).Text == "24", "Paste Values writes the typed calculation result");
            RunHistory(false);

            SortArea(data, true, 0, false, 1, false);
            // Rows Apfel 12, Birne 4, Apfel 2, Apfel 2 are reordered so B2 shows 2, while the bold
            // 12 lands in row 4 and keeps a formula rebased to its new row ("=B4*2", showing 24).
            Require(calculator.Display(first, 0) == "Name" && calculator.Display(first, Book.Key(1, 1)) == "2" && calculator.Display(first, Book.Key(3, 2)) == "24" && first.Read(Book.Key(3, 1)).Bold && first.Read(Book.Key(3, 2)).Text == "=B4*2", "Sort preserves header and moves each record with its format and rebased formula");
            RunHistory(false);
            Require(calculator.Display(first, Book.Key(1, 1)) == "12", "Sort undoes in one step");

            // Rows 4 and 5 both hold Apfel with quantity 2, so exactly one row is removed and A5
            // ends up empty.
            Require(DeduplicateArea(data) == 1 && first.Read(Book.Key(4, 0)).Text.Length == 0, "Duplicate rows condense within the area");
            RunHistory(false);
            Require(first.Read(Book.Key(4, 0)).Text == "Apfel", "Duplicate removal undoes");

            Sheet summary = BuildSummary(data, 0, 1, SummaryKind.Sum, "Summe", true);
            // Apfel totals 12 + 2 + 2 = 16 and Birne 4; the group label is stored with a leading
            // apostrophe as literal text.
            Require(summary.Read(Book.Key(1, 0)).Text == "'Apfel" && summary.Read(Book.Key(1, 1)).Text == "16" && summary.Read(Book.Key(2, 1)).Text == "4", "Grouped summary calculates numeric totals");
            // BuildSummary only returns a sheet; InsertSheet is the undoable step that adds it to
            // the book.
            InsertSheet(summary);
            Require(book.Sheets.Contains(summary), "Summary writes to a new worksheet");
            RunHistory(false);
            Require(!book.Sheets.Contains(summary) && sheet == first, "Undo removes summary worksheet");

            AddSheet();
            Sheet second = sheet;
            ChangeText(0, "Apfel");
            // The formula on the second sheet points at the first sheet with both an absolute cell
            // and a relative range, so later structural edits can be traced through both forms.
            ChangeText(1, "='Sheet 1'!$B$2+SUM('Sheet 1'!B2:B4)");
            SelectSheet(first);
            Go(0);

            var options = new SearchOptions { Text = "apfel", Replacement = "Orange", WholeWorkbook = true, Exact = true };
            Require(FindMatch(options, true).Contains("A2") && CurrentKey == Book.Key(1, 0), "Find selects a matching cell");
            ShowFinder(false);
            Require(finder != null && finder.Visible, "Find dialog opens");
            finder.Close();
            // With the summary sheet gone, "apfel" matches A2, A4 and A5 on the first sheet plus
            // A1 on the second, giving 4 replacements.
            Require(ReplaceMatches(options, true) == 4 && second.Read(0).Text == "Orange", "Replace all edits both worksheets");
            RunHistory(false);
            Require(second.Read(0).Text == "Apfel" && first.Read(Book.Key(1, 0)).Text == "Apfel", "Undo restores all cross-sheet edits");

            // Inserting at row index 1 pushes the old row 2 to row 3: B2's 12 moves to B3, and on
            // the second sheet $B$2 becomes $B$3 and B2:B4 becomes B3:B5.
            ShiftAxis(true, 1, false);
            Require(first.Read(Book.Key(2, 1)).Text == "12" && first.Read(Book.Key(2, 2)).Text == "=B3*2", "Insert row moves cell content and shifts its relative reference");
            Require(second.Read(1).Text == "='Sheet 1'!$B$3+SUM('Sheet 1'!B3:B5)", "Insert shifts cross-sheet absolute and range references");
            // Deleting row index 2 (row 3) removes the cell $B$3 pointed at, turning it into
            // #REF!, while the range B3:B5 loses one row and becomes B3:B4.
            ShiftAxis(true, 2, true);
            Require(second.Read(1).Text == "=#REF!+SUM('Sheet 1'!B3:B4)", "Delete invalidates one reference and shrinks the range");
            RunHistory(false);
            // Two undos are needed because the insert and the delete are separate history entries.
            RunHistory(false);
            Require(second.Read(1).Text == "='Sheet 1'!$B$2+SUM('Sheet 1'!B2:B4)", "Undo restores structural references");

            // Inserting at column index 0 moves "Name" from A1 to B1 and turns $B$2 into $C$2 on
            // the other sheet.
            ShiftAxis(false, 0, false);
            Require(first.Read(Book.Key(0, 1)).Text == "Name" && second.Read(1).Text.Contains("$C$2"), "Insert column shifts both data and qualified absolute references");
            RunHistory(false);

            // After these two calls both the first row and the first column are expected to be
            // frozen; the checks then confirm that the frozen state is stored per worksheet.
            ToggleFreeze(true);
            ToggleFreeze(false);
            Require(grid.Rows[0].Frozen && grid.Columns[0].Frozen, "Header row and first column can be frozen");
            SelectSheet(second);
            Require(!grid.Rows[0].Frozen && !grid.Columns[0].Frozen, "View state is independent by worksheet");
            SelectSheet(first);
            Require(grid.Rows[0].Frozen && grid.Columns[0].Frozen, "Returning restores frozen view");
            // Clears the freeze so the chart step below starts without frozen panes.
            ResetFreeze();

            Go(0);
            ShowChart();
            // The chart opens as its own form, found by its title prefix; Single requires exactly
            // one such window to be open.
            Form chart = Application.OpenForms.Cast<Form>().Single(window => window.Text.StartsWith("Diagramm · "));
            try {
                var drawn = chart.Controls.OfType<System.Windows.Forms.DataVisualization.Charting.Chart>().Single();
                // Two series with four points each come from the header row and the four data
                // rows.
                Require(drawn.Series.Count == 2 && drawn.Series[0].Points.Count == 4, "Chart uses the header and numeric series");
                using (MemoryStream stream = new MemoryStream()) {
                    drawn.SaveImage(stream, System.Windows.Forms.DataVisualization.Charting.ChartImageFormat.Png);
                    // A PNG stream starts with an eight-byte signature whose first byte is 0x89,
                    // so a longer stream with that byte indicates a rendered image.
                    Require(stream.Length > 8 && stream.ToArray()[0] == 0x89, "Chart renders a PNG");
                }
            } finally {
                // Closing in finally keeps a failed check from leaving the chart window open for
                // the next test.
                chart.Close();
            }
        }

        /// <summary>
        /// Exercises the in-cell editor: the F4 reference-lock cycle, Ctrl+Enter committing to a
        /// whole selection, and Alt+Enter line breaks.
        /// </summary>
        private void TestEditorShortcuts()
        {
            SetBook(new Book(), null, false, null, null);
            ApplyCells(new Dictionary<int, Cell> {
                { 0, new Cell { Text = "2" } },
                { Book.Key(1, 0), new Cell { Text = "4" } },
                { 1, new Cell { Text = "=A1*2" } }
            });
            Go(1);
            // Selects B1:B2 so that Ctrl+Enter has two target cells.
            SelectKeyboardArea(new CellArea(1, Book.Key(1, 1)));
            grid.Focus();
            BeginExplicitEdit();
            SpreadsheetEditor editor = (SpreadsheetEditor)grid.EditingControl;
            // Places the caret at index 3, just after "A1" in "=A1*2", which is the reference F4
            // acts on.
            editor.Select(3, 0);
            // 256 is the Win32 WM_KEYDOWN message and 0x73 the F4 virtual key, so the real key
            // path of the editor is tested, not only the shortcut helper.
            Message message = Message.Create(editor.Handle, 256, (IntPtr)0x73, IntPtr.Zero);
            Require(editor.PreProcessMessage(ref message) && editor.Text == "=$A$1*2", "F4 starts the reference cycle in the real cell editor");
            SpreadsheetEditorShortcut(editor, Keys.F4);
            Require(editor.Text == "=A$1*2", "F4 locks the row only");
            SpreadsheetEditorShortcut(editor, Keys.F4);
            Require(editor.Text == "=$A1*2", "F4 locks the column only");
            SpreadsheetEditorShortcut(editor, Keys.F4);
            Require(editor.Text == "=A1*2", "F4 returns to a relative reference");
            // Only captured to enrich the failure message below.
            int selected = entrySelection == null ? -1 : entrySelection.Count;
            SpreadsheetEditorShortcut(editor, Keys.Control | Keys.Enter);
            // The formula is written to B1:B2 with relative rebasing, so B2 gets "=A2*2" and shows
            // 4*2 = 8.
            Require(!grid.IsCurrentCellInEditMode && sheet.Read(Book.Key(1, 1)).Text == "=A2*2" && calculator.Display(sheet, Book.Key(1, 1)) == "8", "Ctrl+Enter commits to the selected cells with relative references: " + selected + " current " + CurrentKey + " edit " + grid.IsCurrentCellInEditMode + " raw " + sheet.Read(Book.Key(1, 1)).Text);
            RunHistory(false);
            Require(sheet.Read(Book.Key(1, 1)).Text == "", "Undo restores the range after Ctrl+Enter");

            Go(Book.Key(2, 0));
            BeginExplicitEdit();
            editor = (SpreadsheetEditor)grid.EditingControl;
            editor.Text = "Oben";
            // Moves the caret to the end so the line break is appended after "Oben".
            editor.Select(editor.TextLength, 0);
            SpreadsheetEditorShortcut(editor, Keys.Alt | Keys.Enter);
            Require(editor.Text == "Oben" + Environment.NewLine, "Alt+Enter inserts a line break without leaving the editor");
            editor.SelectedText = "Unten";
            FinishEdit();
            Require(sheet.Read(Book.Key(2, 0)).Text == "Oben" + Environment.NewLine + "Unten", "Multiline cell commits and preserves the newline");
        }

        /// <summary>
        /// Checks grid navigation and selection shortcuts against data in A1:A3 plus a lone value
        /// in D7.
        /// </summary>
        private void TestKeyboardTools()
        {
            SetBook(new Book(), null, false, null, null);
            // This local shadows the field; comparisons against this.sheet further down check
            // which sheet is active.
            Sheet sheet = this.sheet;
            ApplyCells(new Dictionary<int, Cell> {
                { 0, new Cell { Text = "1" } },
                { Book.Key(1, 0), new Cell { Text = "2" } },
                { Book.Key(2, 0), new Cell { Text = "3" } },
                { Book.Key(6, 3), new Cell { Text = "D7" } }
            });

            Go(0);
            Require(GridShortcut(Keys.Control | Keys.Down) && CurrentKey == Book.Key(2, 0), "Ctrl+Down reaches contiguous data edge");
            Go(0);
            // A1 to the data edge A3 covers three cells.
            Require(GridShortcut(Keys.Shift | Keys.Control | Keys.Down) && Selection(OperationLimit).Count == 3, "Ctrl+Shift+Down extends selection");
            Require(GridShortcut(Keys.Shift | Keys.Control | Keys.Up) && Selection(OperationLimit).Count == 1, "Reversing selection returns to its anchor");
            Require(GridShortcut(Keys.Control | Keys.End) && CurrentKey == Book.Key(6, 3), "Ctrl+End reaches the used bottom-right");
            Require(GridShortcut(Keys.Control | Keys.Home) && CurrentKey == 0, "Ctrl+Home reaches the beginning");
            // A full row selection has one cell per book column.
            Require(GridShortcut(Keys.Shift | Keys.Space) && Selection(OperationLimit).Count == Book.Columns, "Shift+Space selects the row");
            // The expected count equals the limit passed to Selection.
            Require(GridShortcut(Keys.Control | Keys.Space) && Selection(OperationLimit).Count == OperationLimit, "Ctrl+Space selects the column");
            // The used area runs from A1 to D7, seven rows by four columns, giving 28 cells.
            Require(GridShortcut(Keys.Control | Keys.A) && Selection(OperationLimit).Count == 28, "Ctrl+A selects the used area");
            Go(Book.Key(3, 0));
            // A4 sits below the contiguous numbers 1, 2, 3, so AutoSum writes "=SUM(A1:A3)", which
            // shows 6.
            Require(GridShortcut(Keys.Alt | Keys.Oemplus) && sheet.Read(CurrentKey).Text == "=SUM(A1:A3)" && calculator.Display(sheet, CurrentKey) == "6", "Shortcut inserts AutoSum");
            Go(Book.Key(3, 1));
            // The inserted date must evaluate to today's DateTime, not to text.
            Require(GridShortcut(Keys.Control | Keys.OemSemicolon) && object.Equals(calculator.Value(sheet, CurrentKey), DateTime.Today), "Shortcut writes a typed date");
            Require(GridShortcut(Keys.Shift | Keys.Control | Keys.D3) && sheet.Read(CurrentKey).Format == "dd.MM.yyyy", "Shortcut applies the date format");

            AddSheet();
            Sheet later = this.sheet;
            Require(GridShortcut(Keys.Control | Keys.PageUp) && this.sheet == sheet, "Ctrl+PageUp switches to previous sheet");
            Require(GridShortcut(Keys.Control | Keys.PageDown) && this.sheet == later, "Ctrl+PageDown switches to next sheet");
        }

        /// <summary>
        /// Checks that Backspace outside the editor clears a cell's text but not its formatting,
        /// and that inside the editor it is left to the text box.
        /// </summary>
        private void TestBackspace()
        {
            SetBook(new Book(), null, false, null, null);
            ApplyCells(new Dictionary<int, Cell> { { 0, new Cell { Text = "abc", Bold = true } } });
            Go(0);
            grid.Focus();

            // 256 is WM_KEYDOWN and 8 the Backspace virtual key, sent to the grid's own message
            // preprocessing.
            Message message = Message.Create(grid.Handle, 256, (System.IntPtr)8, System.IntPtr.Zero);
            Require(grid.PreProcessMessage(ref message) && sheet.Read(0).Text.Length == 0 && sheet.Read(0).Bold, "Backspace clears the selected cell and keeps formatting");
            RunHistory(false);
            Require(sheet.Read(0).Text == "abc", "Undo restores Backspace-cleared cell");

            BeginExplicitEdit();
            ((TextBox)grid.EditingControl).Text = "changed";
            grid.PreProcessMessage(ref message);
            // While editing, the sheet still holds "abc" and edit mode stays on, showing the
            // cell-clear shortcut did not run.
            Require(sheet.Read(0).Text == "abc" && grid.IsCurrentCellInEditMode, "Backspace in the editor bypasses the cell-clear shortcut");
            // Cancelling drops the "changed" text so nothing is committed.
            grid.CancelEdit();
        }

        /// <summary>
        /// Drives the short German console commands: preview, empty-only fill, undo, single-sheet
        /// fill, navigation and filters.
        /// </summary>
        private void TestShortCommands()
        {
            SetBook(new Book(), null, false, null, null);
            Sheet sheet = this.sheet;
            ApplyCells(new Dictionary<int, Cell> {
                { 0, new Cell { Text = "Prüfer" } }, { 1, new Cell { Text = "Datum" } }, { 2, new Cell { Text = "Status" } },
                { Book.Key(1, 0), new Cell { Text = "Alt" } }, { Book.Key(1, 2), new Cell { Text = "Offen" } }, { Book.Key(2, 0), new Cell { Text = "=\"\"" } }, { Book.Key(2, 2), new Cell { Text = "Erledigt" } }
            });

            Require(ExecutePrompt("neu Auswertung").Contains("Auswertung"), "Short sheet creation");
            Sheet created = this.sheet;
            ChangeText(0, "Prüfer");
            ChangeText(1, "Datum");
            ChangeText(Book.Key(1, 1), "7");

            ConsoleReply preview = RunConsolePrompt("alle?: Prüfer=K.M.; Datum=7.1.2027");
            // The preview counts A2, A3, B2 and B3 on the first sheet plus A2 and B2 on the new
            // sheet, 6 cells, while the checked cells keep their old text.
            Require(preview.Preview && !preview.Error && preview.Text.Contains("6 Zellen auf 2 Blättern") && sheet.Read(Book.Key(1, 0)).Text == "Alt" && created.Read(Book.Key(1, 1)).Text == "7", "Short preview reports without writing");
            ShowCommandWindow();
            TextBox input = (TextBox)commandWindow.Controls.Find("CommandInput", true).Single();
            Button run = (Button)commandWindow.Controls.Find("RunCommand", true).Single();
            input.Text = "alle?: Prüfer=K.M.";
            run.PerformClick();
            // Clicking Run on a preview must not write and must leave the command text in the
            // input.
            Require(input.Text.StartsWith("alle?:") && sheet.Read(Book.Key(1, 0)).Text == "Alt", "Preview leaves its input editable and never turns into a write on Enter");
            commandWindow.Close();
            // Empty-only mode skips A2 ("Alt"), A3 (a formula) and the new sheet's B2 ("7"),
            // leaving B2 and B3 on the first sheet and A2 on the new one: 3 cells.
            Require(ExecutePrompt("alle leer: Prüfer=K.M.; Datum=7.1.2027").Contains("3 Zellen") && sheet.Read(Book.Key(2, 0)).Text == "=\"\"" && created.Read(Book.Key(1, 0)).Text == "K.M." && created.Read(Book.Key(1, 1)).Text == "7", "Empty-only mode protects formulas and existing entries");
            Require(ExecutePrompt("rückgängig").Contains("rückgängig") && created.Read(Book.Key(1, 0)).Text.Length == 0, "Short undo reverts bulk edit");
            // The quoted value keeps its semicolon instead of being split into a second
            // assignment, and only the active new sheet is written.
            Require(ExecutePrompt("blatt: Prüfer=\"K.M.; geprüft\"").Contains("1 Blatt") && created.Read(Book.Key(1, 0)).Text == "K.M.; geprüft" && sheet.Read(Book.Key(1, 0)).Text == "Alt", "Active-sheet fill accepts quoted semicolons");
            Require(ExecutePrompt("blatt Sheet 1").Contains("Sheet 1") && this.sheet == sheet, "Short worksheet navigation");
            // Only row 2 holds "Offen" in column C, so row index 2 (Erledigt) becomes hidden.
            Require(ExecutePrompt("filter C=Offen").Contains("1 Zeile") && !grid.Rows[2].Visible, "Short filter exact match");
            Require(ExecutePrompt("filter aus").Contains("aufgehoben") && grid.Rows[2].Visible, "Short filter clear");
            Require(ExecutePrompt("zu C3").Contains("C3") && CurrentKey == Book.Key(2, 2), "Short cell navigation");
            // An assignment without a value is reported as an error and writes nothing.
            Require(RunConsolePrompt("alle: Prüfer=").Error && sheet.Read(Book.Key(1, 0)).Text == "Alt", "Missing value cannot clear a workbook accidentally");
        }

        /// <summary>
        /// Fills headed columns across several sheets from a free-form German sentence, then checks
        /// undo, date validation and that the date display survives saving as .xlsx and .ods under
        /// the given report path.
        /// </summary>
        private void TestWorkbookFillCommand(string report)
        {
            SetBook(new Book(), null, false, null, null);
            Sheet original = sheet;
            ApplyCells(new Dictionary<int, Cell> {
                { 0, new Cell { Text = "Status" } }, { 1, new Cell { Text = "Prüfer" } }, { 2, new Cell { Text = "Datum" } },
                { Book.Key(1, 0), new Cell { Text = "offen" } }, { Book.Key(2, 0), new Cell { Text = "erledigt" } }
            });
            // Filtering Status for "offen" hides row 3, so only row 2 of this sheet can receive
            // values.
            SetFilter(0, new RowFilter { Kind = FilterKind.Equal, Text = "offen" }, true);
            AddSheet();
            Sheet second = sheet;
            // The headings sit in row 3 here and in a different order, with the Prüfer heading in
            // capitals.
            ApplyCells(new Dictionary<int, Cell> {
                { Book.Key(2, 0), new Cell { Text = "Datum" } }, { Book.Key(2, 2), new Cell { Text = "PRÜFER" } }, { Book.Key(3, 1), new Cell { Text = "Datensatz" } }
            });
            AddSheet();
            Sheet third = sheet;
            ChangeText(0, "ID");
            ChangeText(Book.Key(1, 0), "12");

            string reply = ExecutePrompt("Fülle über alle Tabellenblätter die Spalte „Prüfer“ mit „K.M.“ und „Datum“ mit „01.12.2026“");
            // Row 2 of the first sheet (B2, C2) plus row 4 of the second sheet (A4, C4) give 4
            // cells on 2 sheets; the third sheet has neither heading and is reported as missing.
            Require(reply.Contains("4 Zellen auf 2 Blättern") && reply.Contains("fehlt"), "Workbook fill combines headings and reports missing headings");
            // The filtered row 3 on the first sheet stays empty, and the capitalised heading on
            // the second sheet still takes the value.
            Require(original.Read(Book.Key(1, 1)).Text == "K.M." && original.Read(Book.Key(2, 1)).Text.Length == 0 && second.Read(Book.Key(3, 2)).Text == "K.M.", "Workbook fill resolves column order and respects filters");
            Require(calculator.Display(second, Book.Key(3, 0)) == "01.12.2026" && calculator.Value(second, Book.Key(3, 0)) is DateTime, "German input is a real date displayed in German format");

            RunHistory(false);
            Require(original.Read(Book.Key(1, 1)).Text.Length == 0 && second.Read(Book.Key(3, 0)).Text.Length == 0, "Undo restores all workbooks cells together");
            // Only the Datum column is filled this time: C2 on the first sheet and A4 on the
            // second, 2 cells.
            Require(ExecutePrompt("Fülle Spalte Datum mit 7.1.2027 auf allen Tabellenblättern").Contains("2 Zellen auf 2 Blättern") && calculator.Display(original, Book.Key(1, 2)) == "07.01.2027", "Workbook fill accepts another date and different command position");
            // February 31 is not a date, so the command fails and C2 keeps 07.01.2027.
            Require(RunConsolePrompt("Fülle über alle Tabellenblätter die Spalte Datum mit 31.2.2027").Error && calculator.Display(original, Book.Key(1, 2)) == "07.01.2027", "Invalid date leaves all sheets intact");

            foreach (string extension in new string[]{".xlsx", ".ods"}) {
                string path = report + extension;
                try {
                    if (extension == ".xlsx") { Files.WriteXlsx(path, book, null, null); }
                    else { Files.WriteOpenDocument(path, book, false, null, null); }
                    string warning;
                    // The warning from the OpenDocument reader is not checked.
                    Book reopened = extension == ".xlsx" ? Files.ReadXlsx(path) : Files.ReadOpenDocument(path, false, out warning);
                    Require(new Calculator(reopened).Display(reopened.Sheets[0], Book.Key(1, 2)) == "07.01.2027", "German date style survives reopening " + extension);
                } finally {
                    // The temporary file is removed even when writing, reading or the check fails.
                    if (File.Exists(path)) { File.Delete(path); }
                }
            }
            // The third sheet still holds only its two cells, ID and 12.
            Require(third.Cells.Count == 2, "Unrelated workbook sheet stays intact");
        }

        /// <summary>
        /// Checks filling a column addressed by letter, including a misspelled command word,
        /// filters and an explicit range.
        /// </summary>
        private void TestColumnFillCommand()
        {
            SetBook(new Book(), null, false, null, null);
            var values = new Dictionary<int, Cell>();
            values[Book.Key(0, 0)] = new Cell { Text = "Status" };
            // Column index 24 is Y, which the prompts below address by letter.
            values[Book.Key(0, 24)] = new Cell { Text = "Kürzel" };
            values[Book.Key(1, 0)] = new Cell { Text = "offen" };
            values[Book.Key(2, 0)] = new Cell { Text = "erledigt" };
            values[Book.Key(2, 24)] = new Cell { Text = "ALT" };
            values[Book.Key(4, 0)] = new Cell { Text = "offen" };
            ApplyCells(values);
            SetFilter(0, new RowFilter { Kind = FilterKind.Equal, Text = "offen" }, true);
            // "fühle" is accepted in place of "Fülle"; visible rows 2 and 5 are the two filled
            // cells.
            Require(ExecutePrompt("fühle in Spalte Y \"K.M.\" ein").Contains("2 Zellen"), "Exact user prompt recognizes typo and fills two rows");
            // The header, the hidden row 3 with "ALT", and the empty row 4 all stay untouched.
            Require(sheet.Read(Book.Key(0, 24)).Text == "Kürzel" && sheet.Read(Book.Key(1, 24)).Text == "K.M." && sheet.Read(Book.Key(2, 24)).Text == "ALT" && sheet.Read(Book.Key(3, 24)).Text.Length == 0 && sheet.Read(Book.Key(4, 24)).Text == "K.M.", "Fill protects header, hidden rows and unused rows");
            RunHistory(false);
            Require(sheet.Read(Book.Key(1, 24)).Text.Length == 0 && sheet.Read(Book.Key(4, 24)).Text.Length == 0, "Column fill undoes as one operation");
            ClearFilter();
            // With the filter cleared, Y2:Z3 covers 4 cells; "0017" is stored with a leading
            // apostrophe so its zeros stay literal text.
            Require(ExecutePrompt("Fülle Y2:Z3 mit Text \"0017\"").Contains("4 Zellen") && sheet.Read(Book.Key(2, 25)).Text == "'0017", "Explicit range fills all visible cells with literal text");
        }
    }
}
