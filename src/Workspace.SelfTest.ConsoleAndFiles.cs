/*
 * Self-tests for the Workspace window's command console, command library, file saving and crash
 * recovery. Each test drives the live window through the same entry points the UI uses, such as
 * ExecutePrompt, RunConsolePrompt, button clicks, SaveWorkbook and OpenFile, then checks grid
 * rows, cell text, calculator output and history with Require. The tests share the window's book,
 * sheet and history, so most begin with SetBook on a fresh Book, and inside a test later steps
 * depend on cells written by earlier ones. File tests write beside the given report path and
 * delete what they create in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BindingFlags = System.Reflection.BindingFlags;
using Timer = System.Windows.Forms.Timer;

namespace wellavel {
    /// <summary>The main editor window: owns the selected sheet, its formula edits, and the periodic recovery checkpoint.</summary>
    internal sealed partial class Workspace : Form {
        /// <summary>
        /// Book.Key takes a zero-based row, then a column, so Key(6,4) is E7; the seeded header
        /// sits in B1 with three statuses in B2:B4.
        /// </summary>
        void TestCommands() {
            ShowCommandWindow();
            Require(commandWindow != null && commandWindow.Visible, "Commands window opens");
            SetBook(new Book(), null, false);
            ApplyCells(new Dictionary<int, Cell>(){{Book.Key(0,1),new Cell{Text="Delivery status"}},{Book.Key(1,1),new Cell{Text="Delivered"}},{Book.Key(2,1),new Cell{Text="Ready today"}},{Book.Key(3,1),new Cell{Text="Today shipped"}}});
            // Filtering column B for "Ready" keeps only B3, so grid rows 1 and 3 are hidden,
            // giving "2 rows hidden".
            Require(ExecutePrompt("filter row B for value/word Ready").Contains("2 rows hidden") && !grid.Rows[1].Visible && grid.Rows[2].Visible, "Column-letter command applies filter");
            // "today" matches "Ready today" and "Today shipped", hiding only row 1; the count of
            // one shows this filter replaced the earlier one on column B rather than stacking with
            // it.
            Require(ExecutePrompt("filter rows by \"Delivery status\" contains today").Contains("1 row hidden") && grid.Rows[3].Visible, "Header command applies filter");
            // Selecting B3 first makes column B the current column, so a prompt without a column
            // name filters B and hides rows 2 and 3.
            Go(Book.Key(2,1));Require(ExecutePrompt("filter rows for word Delivered").Contains("2 rows hidden") && grid.Rows[1].Visible, "Current-column command");
            Require(ExecutePrompt("clear filter")=="Filter cleared." && grid.Rows[1].Visible && grid.Rows[3].Visible, "Clear command");
            // An unrecognized prompt only returns the "Befehl nicht erkannt" reply and performs no
            // action.
            Require(ExecutePrompt("delete workbook").StartsWith("Befehl nicht erkannt"), "Unknown commands do not execute actions");
            // The outer layout puts the header at row 0, the command bar at row 1, its feedback
            // label at row 2 and the toolbar at row 3; the lookups below depend on that order.
            var outer=(TableLayoutPanel)Controls[0];
            Require(((TableLayoutPanel)outer.GetControlFromPosition(0,0)).GetControlFromPosition(0,0) is FoxBadge, "Main window displays the fox");
            Require(outer.GetControlFromPosition(0,1).Controls.Find("CommandBarInput",true).Single()==commandInput&&outer.GetControlFromPosition(0,2)==commandFeedback, "Command bar sits directly below the header");
            var tools=(ToolStrip)outer.GetControlFromPosition(0,3);
            Require(tools.Items["OpenCommands"].Alignment==ToolStripItemAlignment.Right, "Primary console action is on the right");
            // The window is shrunk to its minimum and the toolbar laid out again, so the Placement
            // check sees whether the console button was pushed into overflow; the size is restored
            // afterwards.
            var originalSize=Size;Size=MinimumSize;tools.PerformLayout();Require(tools.Items["OpenCommands"].Placement==ToolStripItemPlacement.Main, "Primary console action stays visible in a narrow window");Size=originalSize;
            // A dark fill must get white text and a light fill black text.
            Require(FoxTheme.InkForFill(Color.FromArgb(25,30,35))==Color.White&&FoxTheme.InkForFill(Color.FromArgb(245,242,235))==Color.Black, "Spreadsheet text contrasts with imported fills");
            var outerConsole=(TableLayoutPanel)commandWindow.Controls[0];
            Require(((TableLayoutPanel)outerConsole.GetControlFromPosition(0,0)).GetControlFromPosition(0,0) is FoxBadge, "Commands window displays the fox");
            var input=(TextBox)commandWindow.Controls.Find("CommandInput",true).Single();var transcript=(RichTextBox)commandWindow.Controls.Find("CommandTranscript",true).Single();var run=(Button)commandWindow.Controls.Find("RunCommand",true).Single();
            var search=(TextBox)commandWindow.Controls.Find("LibrarySearch",true).Single();var library=(ListBox)commandWindow.Controls.Find("CommandLibrary",true).Single();var insert=(Button)commandWindow.Controls.Find("InsertExample",true).Single();var insertCell=(Button)commandWindow.Controls.Find("InsertCellFormula",true).Single();var scope=(Label)commandWindow.Controls.Find("CommandScope",true).Single();
            // The German search word "Summe" must still find the SUM example.
            search.Text="Summe";Require(library.Items.Cast<CommandExample>().Any(entry=>entry.Name=="SUM"),"German search finds SUM");
            search.Text="SUM";Require(((CommandExample)library.SelectedItem).Name=="SUM","Exact function sorts first");
            // Inserting a template only fills the input box; the transcript must not show it as a
            // run command.
            insert.PerformClick();Require(input.Text=="=SUM(B2:B20)"&&!transcript.Text.Contains("› =SUM"),"Template prepares a draft without running it");
            // With E7 active, the cell-formula button prefixes the draft with "E7" and the scope
            // label names that cell.
            Go(Book.Key(6,4));insertCell.PerformClick();Require(input.Text=="E7 =SUM(B2:B20)"&&scope.Text.Contains("E7"),"Template uses live active-cell context");
            search.Text="definitely-not-a-function";Require(library.Items.Count==0&&!insert.Enabled, "No-match state disables template insertion");
            // A formula with text after its closing parenthesis stays in the input, and the
            // transcript shows #FORMULA! with a hint about parentheses.
            input.Text="=SUM()oops";run.PerformClick();Require(input.Text=="=SUM()oops"&&transcript.Text.Contains("#FORMULA!")&&transcript.Text.Contains("Klammern"),"Malformed formulas remain in the input with a corrective hint");
            input.Text="nicht erkannt";run.PerformClick();Require(input.Text=="nicht erkannt"&&transcript.Text.Contains("Befehl nicht erkannt"),"Unknown prompt remains editable");
            // OnKeyDown is protected on Control, so it is called through reflection to send Up
            // without focus or a message loop; Up swaps the unsent draft for the last run command.
            input.Text="mein Entwurf";var keyDown=typeof(Control).GetMethod("OnKeyDown",BindingFlags.Instance|BindingFlags.NonPublic);keyDown.Invoke(input,new object[]{new KeyEventArgs(Keys.Up)});Require(input.Text=="nicht erkannt", "Up recalls the last command");
            // Down after Up must bring back the draft that was being typed, not clear the box.
            keyDown.Invoke(input,new object[]{new KeyEventArgs(Keys.Down)});Require(input.Text=="mein Entwurf","Down restores the draft");
            // The German prompt filters column B for "today", hiding only the "Delivered" row, as
            // in the English case above.
            Require(ExecutePrompt("Filtere Zeilen in Spalte B nach today").Contains("1 ausgeblendet") && !grid.Rows[1].Visible && grid.Rows[2].Visible,"German filter prompt");
            Require(ExecutePrompt("Zeilenfilter löschen").Contains("Alle Zeilen")&&grid.Rows[1].Visible,"German clear-filter prompt");
            Require(ExecutePrompt("Gehe zu E7").Contains("E7")&&CurrentKey==Book.Key(6,4),"Navigate to a cell");
            // COUNTA over B2:B4 counts the three non-blank statuses, so the transcript shows the
            // formula, a newline and 3.
            input.Text="=COUNTA(B2:B4)";run.PerformClick();Require(transcript.Text.Contains("=COUNTA(B2:B4)\n3"),"Run button evaluates a formula against the active sheet");
            // UNIQUE keeps all three statuses and SORT orders them, so the 3 × 1 result spills
            // into D1:D3 with "Delivered" in D1 and "Today shipped" in D3.
            input.Text="D1 = SORT(UNIQUE(B2:B4))";run.PerformClick();Require(transcript.Text.Contains("3 × 1")&&calculator.Display(sheet,Book.Key(0,3))=="Delivered"&&calculator.Display(sheet,Book.Key(2,3))=="Today shipped","Console writes a formula and spills the results");
            // D3 holds a spilled value, not its own formula, so the formula bar is locked there.
            Go(Book.Key(2,3));Require(formula.ReadOnly,"Spill child cannot be edited in the formula bar");
            // Copying the one selected spill cell D3 and pasting it at E1 must give its displayed
            // text, not a formula.
            int copyCount;var childCopy=CreateCopyData(false,out copyCount);Go(Book.Key(0,4));PasteData(childCopy,false);Require(copyCount==1&&calculator.Display(sheet,Book.Key(0,4))=="Today shipped","Copying a spill child pastes its displayed value");
            // The first undo removes the paste and the second the D1 spill formula, after which D3
            // shows nothing.
            RunHistory(false);RunHistory(false);Require(calculator.Display(sheet,Book.Key(2,3))=="","Undo clears the assigned spill");
            // The quoted "1" is stored as cell text "1" but evaluates to the number 1.0.
            input.Text="Enter a \"1\" in A1";run.PerformClick();Require(sheet.Read(0).Text=="1"&&object.Equals(calculator.Value(sheet,0),1.0),"Exact prompt writes a numeric cell through the console");
            Require(ExecutePrompt("Schreibe Hallo Welt in B1").Contains("Hallo Welt"),"German prompt writes text");
            // With A1 holding 1, SUM(A1,4) gives 5, and B2 keeps the live formula text.
            Require(ExecutePrompt("Schreibe die Formel SUM(A1,4) in B2").Contains("5")&&sheet.Read(Book.Key(1,1)).Text=="=SUM(A1,4)","German prompt writes a live formula");
            Require(ExecutePrompt("Setze B3 auf 7").Contains("7"),"German set prompt writes a numeric value");
            var originalSheet=sheet;var sheetCount=book.Sheets.Count;
            // SUM(B2:B20) here is 5 from B2 plus 7 from B3; the text in B4 adds nothing, so 12 is
            // copied as a value into A1 of the new sheet.
            input.Text="Erstelle ein neues Tabellenblatt und kopiere Inhalte von SUM(B2:B20) in das neue Tabellenblatt";run.PerformClick();
            var copiedSheet=sheet;Require(book.Sheets.Count==sheetCount+1&&copiedSheet!=originalSheet&&copiedSheet.Read(0).Text=="12","One prompt creates a sheet and copies a calculated value");
            // A single undo must remove both the new sheet and its copied value, so the compound
            // prompt is one history step.
            RunHistory(false);Require(book.Sheets.Count==sheetCount&&sheet==originalSheet,"Undo removes the sheet and all copied values together");
            RunHistory(true);Require(book.Sheets.Contains(copiedSheet)&&copiedSheet.Read(0).Text=="12","Redo restores the copied value with the sheet");
            // Copying A1:B3 to C2 shifts each cell by two columns and one row: B1 lands in D2 and
            // the B2 formula in D3 as its value "5".
            SelectSheet(originalSheet);ExecutePrompt("Create a new sheet named \"Report\" and copy A1:B3 to C2");
            Require(sheet.Name=="Report"&&sheet.Read(Book.Key(1,2)).Text=="1"&&calculator.Display(sheet,Book.Key(1,3))=="Hallo Welt"&&sheet.Read(Book.Key(2,3)).Text=="5","Named sheet copies a range to the requested position as values");
            // Dividing by zero makes the copy fail with InvalidOperationException, and the sheet
            // created by the same prompt must not be left behind.
            var countBeforeFailure=book.Sheets.Count;var failed=false;try{ExecutePrompt("Erstelle ein neues Tabellenblatt und kopiere 1/0 nach A1");}catch(InvalidOperationException){failed=true;}
            Require(failed&&book.Sheets.Count==countBeforeFailure&&sheet.Name=="Report","Failed copy leaves the workbook unchanged");
            Require(ExecutePrompt("Wechsle zu Blatt \"Sheet 1\"").Contains("Sheet 1")&&sheet==originalSheet&&scope.Text.Contains("Sheet 1"),"Navigate to a sheet and update the scope indicator");
            commandWindow.Close();
        }
        /// <summary>
        /// Seeds a status column A and an amount column B under headings in A1 and B1, then runs a
        /// chain of German console commands in which each check relies on the data left by the ones
        /// before.
        /// </summary>
        void TestExtendedConsole() {
            SetBook(new Book(), null, false);var original=sheet;
            ApplyCells(new Dictionary<int,Cell>{
                {0,new Cell{Text="Status"}},{1,new Cell{Text="Betrag"}},{Book.Key(1,0),new Cell{Text="Offen"}},{Book.Key(1,1),new Cell{Text="75"}},
                {Book.Key(2,0),new Cell{Text="Wartet"}},{Book.Key(2,1),new Cell{Text="150"}},{Book.Key(3,0),new Cell{Text="Erledigt"}},{Book.Key(3,1),new Cell{Text="300"}}});
            // Amounts 75, 150 and 300 sit in rows 1 to 3; "> 100" hides the 75 row, found through
            // the heading "Betrag".
            Require(!RunConsolePrompt("filter Betrag > 100").Error&&!grid.Rows[1].Visible&&grid.Rows[2].Visible,"Numeric filter resolves a heading");
            // Between 100 and 250 keeps only 150, so the 300 row is hidden while 150 stays
            // visible.
            Require(!RunConsolePrompt("filter Betrag zwischen 100 und 250").Error&&!grid.Rows[3].Visible&&grid.Rows[2].Visible,"Between filter includes only matching rows");
            // The value list keeps Offen and Wartet, and clearing only the Betrag filter leaves
            // the status filter hiding Erledigt.
            Require(!RunConsolePrompt("filter Status in Offen; Wartet").Error&&!RunConsolePrompt("filter Betrag aus").Error&&grid.Rows[1].Visible&&grid.Rows[2].Visible&&!grid.Rows[3].Visible,"Value list and clear one column");
            Require(!RunConsolePrompt("filter Status beginnt mit Er").Error&&grid.Rows[3].Visible&&!grid.Rows[1].Visible,"Text operator");
            Require(!RunConsolePrompt("filter aus").Error&&grid.Rows[1].Visible,"Clear filters before sort");
            // Descending sort keeps the heading row in place and moves 300 to B2 and 75 to B4.
            Require(!RunConsolePrompt("sortiere A1:B4 nach Betrag absteigend").Error&&sheet.Read(0).Text=="Status"&&sheet.Read(Book.Key(1,1)).Text=="300"&&sheet.Read(Book.Key(3,1)).Text=="75","Sort in place from command");
            Require(!RunConsolePrompt("dropdown A2:A4 als Statuswahl mit Offen; Wartet; Erledigt").Error,"Create validation from command");
            // "alle?" previews and "alle:" applies the same workbook-wide change; a value outside
            // the dropdown list must fail both ways with the same message and leave A3 untouched.
            var previewReply=RunConsolePrompt("alle?: Status=Unzulässig");var applyReply=RunConsolePrompt("alle: Status=Unzulässig");
            Require(previewReply.Error&&applyReply.Error&&previewReply.Text==applyReply.Text&&sheet.Read(Book.Key(2,0)).Text=="Wartet","Workbook preview enforces identical list validation");
            // Revision and dirty flag are read first so the check below can show that a replace
            // preview writes nothing into history.
            var dirtyBefore=history.Dirty;var revisionBefore=history.Revision;var replacePreview=RunConsolePrompt("ersetze? \"Wartet\" durch \"Offen\" in A2:A4");
            Require(replacePreview.Preview&&!replacePreview.Error&&history.Revision==revisionBefore&&history.Dirty==dirtyBefore&&sheet.Read(Book.Key(2,0)).Text=="Wartet","Replace preview leaves range intact");
            Require(RunConsolePrompt("ersetze? \"Wartet\" durch \"Ungültig\" in A2:A4").Error,"Replace preview enforces list");
            Require(!RunConsolePrompt("ersetze \"Wartet\" durch \"Offen\" in A2:A4").Error&&sheet.Read(Book.Key(2,0)).Text=="Offen","Apply range replacement");
            // After sorting and replacing, A2:A4 holds Erledigt, Offen, Offen, so deduplication
            // empties the second Offen in A4.
            Require(!RunConsolePrompt("entferne duplikate in A1:A4").Error&&sheet.Read(Book.Key(3,0)).Text=="","Deduplicate from command");
            // The named range is narrowed from B2:B4 to B2:B3, so SUMME over it adds 300 and 150
            // to give 450.
            Require(!RunConsolePrompt("benenne B2:B4 als Buchungen").Error&&!RunConsolePrompt("ändere bereich B2:B3 als Buchungen").Error&&RunConsolePrompt("=SUMME(Buchungen)").Text=="450","Create and edit a named range from command");
            Require(!RunConsolePrompt("tabelle A1:B4 als Umsatz").Error&&!RunConsolePrompt("diagramm A1:B4 als \"Nach Status\" mit linien").Error&&!RunConsolePrompt("zeige diagramm \"Nach Status\"").Error&&displayedChart!=null&&!RunConsolePrompt("pivot A1:B4 als Gruppen mit 1,2").Error&&!RunConsolePrompt("markiere B2:B4 als Hoch mit > 200").Error,"Create all six types and open anchored chart");
            // After removing the named range it no longer appears in the object listing, and the
            // undo command answers with a reply mentioning "rückgängig".
            Require(!RunConsolePrompt("entferne blattobjekt Buchungen").Error&&!RunConsolePrompt("blattobjekte").Text.Contains("Buchungen")&&RunConsolePrompt("rückgängig").Text.Contains("rückgängig"),"Remove an object with undo");
            CloseChartPanel();
            // German input uses decimal commas and semicolon separators, so 1,5 plus 2,25 gives
            // 3.75; quoted text keeps its own semicolon and comma, and the stored formula is
            // rewritten with IF and commas.
            Require(RunConsolePrompt("=SUMME(1,5;2,25)").Text=="3.75"&&RunConsolePrompt("=WENN(WAHR;\"WENN;1,5\";\"Falsch\")").Text=="WENN;1,5"&&!RunConsolePrompt("D2 = WENN(B2>100;\"Hoch\";\"Niedrig\")").Error&&sheet.Read(Book.Key(1,3)).Text=="=IF(B2>100,\"Hoch\",\"Niedrig\")","German syntax canonicalizes formulas while preserving strings");
            // An incomplete sort command returns an error that includes a matching example.
            Require(RunConsolePrompt("sortiere A1:B4 nach").Text.Contains("Passendes Beispiel:"),"Task-specific error hint");
            Require(CommandExamples.Suggest("SUMME").Name=="SUM"&&CommandExamples.Matches(CommandExamples.All().First(item=>item.Name=="IF"),"WENN"),"Formula aliases work in suggestion and search");
            ShowCommandWindow();
            var console=(TextBox)commandWindow.Controls.Find("CommandInput",true).Single();var suggestion=(Button)commandWindow.Controls.Find("CommandSuggestion",true).Single();
            // Typing part of a command shows a suggestion button holding a full sort example.
            console.Text="sortie";Require(suggestion.Visible&&suggestion.Text.Contains("sortiere A1:D200"),"Suggestions appear while typing");
            // Taking the suggestion only fills the input; the sheet and its sorted B2 value of 300
            // stay as they were.
            suggestion.PerformClick();Require(console.Text.StartsWith("sortiere")&&sheet==original&&sheet.Read(Book.Key(1,1)).Text=="300","Taking a suggestion only stages the input");
            commandWindow.Close();
        }
        /// <summary>
        /// Checks that the command library has exactly one formula example per listed function and
        /// that each example evaluates on a small sample sheet.
        /// </summary>
        static void TestCommandExamples() {
            var covered="Math and counting: ABS, AVERAGE, CEILING, COUNT, COUNTA, COUNTBLANK, FLOOR, INT, MAX, MEDIAN, MIN, MOD, PI, POWER, PRODUCT, ROUND, ROUNDDOWN, ROUNDUP, SIGN, SQRT, SUBTOTAL, SUM, SUMPRODUCT, TRUNC.\nConditions and logic: AND, AVERAGEIF, AVERAGEIFS, CHOOSE, COUNTIF, COUNTIFS, FALSE, IF, IFERROR, IFNA, IFS, ISBLANK, ISERROR, ISLOGICAL, ISNA, ISNUMBER, ISTEXT, LET, MAXIFS, MINIFS, NA, NOT, OR, SUMIF, SUMIFS, SWITCH, TRUE, XOR.\nLookups: HLOOKUP, INDEX, MATCH, VLOOKUP, XLOOKUP, XMATCH.\nText: CLEAN, CONCAT, CONCATENATE, FIND, LEFT, LEN, LOWER, MID, RIGHT, SEARCH, SUBSTITUTE, TEXT, TEXTAFTER, TEXTBEFORE, TEXTJOIN, TEXTSPLIT, TRIM, UPPER, VALUE.\nDates: DATE, DATEDIF, DATEVALUE, DAY, DAYS, EDATE, EOMONTH, MONTH, NETWORKDAYS, TODAY, WEEKDAY, WORKDAY, YEAR.\nArrays: CHOOSECOLS, CHOOSEROWS, DROP, FILTER, HSTACK, SEQUENCE, SORT, SORTBY, TAKE, TRANSPOSE, UNIQUE, VSTACK.\nStatistics and finance: CORREL, FV, LARGE, NPV, PERCENTILE, PERCENTILE.INC, PMT, PV, RANK, RANK.EQ, SMALL, STDEV, STDEV.P, STDEV.S, VAR, VAR.P, VAR.S, XIRR."
.Split('\n').SelectMany(group=>group.Substring(group.IndexOf(':')+1).Trim().TrimEnd('.').Split(',')).Select(name=>name.Trim()).OrderBy(name=>name).ToArray();
            var library=CommandExamples.All().Where(example=>example.IsFormula).ToList();
            // Ordered sequence equality fails on any missing, extra or duplicated formula example,
            // not just missing ones.
            Require(covered.SequenceEqual(library.Select(example=>example.Name).OrderBy(name=>name)),"Every supported function has a library example");
            // Sample cells give the examples' ranges data to work on: status text in column A,
            // numbers in columns B and H, and labels in C and G.
            var book=new Book();var sheet=book.Sheets[0];sheet.Write(Book.Key(1,0),new Cell{Text="Offen"});sheet.Write(Book.Key(2,0),new Cell{Text="Offen"});
            sheet.Write(Book.Key(1,1),new Cell{Text="12"});sheet.Write(Book.Key(2,1),new Cell{Text="8"});sheet.Write(Book.Key(1,2),new Cell{Text="Offen"});sheet.Write(Book.Key(2,2),new Cell{Text="3"});
            sheet.Write(Book.Key(0,6),new Cell{Text="Offen"});sheet.Write(Book.Key(1,6),new Cell{Text="Offen"});sheet.Write(Book.Key(1,7),new Cell{Text="25"});
            var calculator=new Calculator(book);
            // Every example must evaluate without a FormulaError, except NA, which may only return
            // #N/A.
            foreach(var example in library){var failure=calculator.Evaluate(sheet,example.Prompt) as FormulaError;Require(failure==null||example.Name=="NA"&&failure.Message=="#N/A","Library example for "+example.Name+(failure==null?"":" returned "+failure.Message));}
        }
        /// <summary>
        /// Walks an XLSX file through Save As, reopen, in-place saves and a refused save after the
        /// file is changed outside the editor.
        /// </summary>
        void TestXlsxSave(string report) {
            var path=report+".xlsx";var book=new Book();book.Sheets[0].Write(0,new Cell{Text="1"});
            try{SetBook(book,null,false);
                Require(SaveWorkbook(path,false)&&IsCurrentPath(path)&&!history.Dirty,"Save As sets the current XLSX path");
                var original=File.ReadAllBytes(path);
                // Reopening keeps the path and marks the next save as the first tracked one, which
                // decides whether a backup is made.
                OpenFile(path);Require(IsCurrentPath(path)&&!history.Dirty&&firstTrackedSave,"Open retains the original workbook path");
                // A save with no edits keeps firstTrackedSave set, so no backup of the original is
                // made yet.
                Require(Save(false)&&firstTrackedSave,"Save without edits leaves the original alone");
                ChangeText(0,"2");Require(SaveWorkbook(path,false)&&!history.Dirty&&!firstTrackedSave,"First in-place XLSX save clears the dirty state");
                // Backups are found by the name pattern "<name>.original-*.xlsx"; exactly one must
                // exist after the first edited save.
                var backups=Directory.GetFiles(Path.GetDirectoryName(path),Path.GetFileNameWithoutExtension(path)+".original-*.xlsx");
                Require(backups.Length==1&&original.SequenceEqual(File.ReadAllBytes(backups[0])),"Original XLSX kept byte-for-byte");
                Require(Files.ReadXlsx(path).Sheets[0].Read(0).Text=="2","In-place save persists edited data");
                ChangeText(0,"=2*3");Require(Save(false)&&Files.ReadXlsx(path).Sheets[0].Read(0).Text=="=2*3","Subsequent Ctrl+S path saves in place");
                // The book is edited directly and written with Files.WriteXlsx, bypassing history,
                // so the file on disk no longer matches what the window last saved.
                book.Sheets[0].Write(0,new Cell{Text="external edit"});Files.WriteXlsx(path,book);ChangeText(0,"4");
                // Save must throw IOException instead of overwriting the changed file, and the
                // pending edit must stay dirty.
                var refused=false;try{Save(false);}catch(IOException){refused=true;}
                Require(refused&&history.Dirty&&Files.ReadXlsx(path).Sheets[0].Read(0).Text=="'external edit","Externally changed file stays intact");
            }finally{
                // Removes the workbook and any backups, even when a check above fails.
                if(File.Exists(path))File.Delete(path);foreach(string backup in Directory.GetFiles(Path.GetDirectoryName(path),Path.GetFileNameWithoutExtension(path)+".original-*.xlsx"))File.Delete(backup);
            }
        }
        /// <summary>
        /// Runs the same save-and-backup cycle for both OpenDocument extensions: A1 is 20 and B1 is
        /// =A1+2, showing 22 after the first open and 32 after A1 becomes 30.
        /// </summary>
        void TestOdfSave(string report) {
            foreach(string extension in new[]{".ods",".fods"}){
                var path=report+extension;var pattern=Path.GetFileNameWithoutExtension(path)+".original-*";
                try{SetBook(new Book(),null,false);ChangeText(0,"20");ChangeText(1,"=A1+2");
                    Require(SaveWorkbook(path,false),"Save As "+extension);var original=File.ReadAllBytes(path);
                    OpenFile(path);Require(IsCurrentPath(path)&&firstTrackedSave&&calculator.Display(sheet,1)=="22","Open "+extension);
                    ChangeText(0,"30");Require(SaveWorkbook(path,false),"Save in place "+extension);
                    // Exactly one backup matching the pattern must exist, byte-for-byte equal to
                    // the first saved file.
                    var backup=Directory.GetFiles(Path.GetDirectoryName(path),pattern+extension).Single();Require(original.SequenceEqual(File.ReadAllBytes(backup)),"Backup preserves original "+extension);
                    OpenFile(path);Require(calculator.Display(sheet,1)=="32","Formula recalculates after reopening "+extension);
                }finally{
                    if(File.Exists(path))File.Delete(path);foreach(var file in Directory.GetFiles(Path.GetDirectoryName(path),pattern+extension))File.Delete(file);
                }
            }
        }
        void TestImportedTemplate(string report) {
            // The template is built by writing a normal workbook under the template extension and
            // changing its declared content type.
            var input=report+".xltx";var converted=report+".converted.xlsx";var source=new Book();source.Sheets[0].Write(0,new Cell{Text="=1+2"});
            try{Files.WriteXlsx(input,source);
                using(var archive=System.IO.Compression.ZipFile.Open(input,System.IO.Compression.ZipArchiveMode.Update)){
                    // Zip entries cannot be rewritten in place, so the content-types entry is read
                    // out, deleted and recreated with the template type.
                    var entry=archive.GetEntry("[Content_Types].xml");string content;using(var reader=new StreamReader(entry.Open()))content=reader.ReadToEnd();entry.Delete();
                    using(var writer=new StreamWriter(archive.CreateEntry("[Content_Types].xml").Open()))writer.Write(content.Replace("spreadsheetml.sheet.main+xml","spreadsheetml.template.main+xml"));
                }
                var original=File.ReadAllBytes(input);OpenFile(input);
                // An opened template gets no save path but remembers its full source name, and its
                // =1+2 formula still shows 3.
                Require(path==null&&string.Equals(importedFilename,Path.GetFullPath(input),StringComparison.OrdinalIgnoreCase)&&calculator.Display(sheet,0)=="3","Excel template opens as a new workbook with live supported formulas");
                // Saving straight over the imported template must throw InvalidOperationException.
                var direct=false;try{SaveWorkbook(input,false);}catch(InvalidOperationException){direct=true;}
                Require(direct,"Original imported template is protected");
                // Saving to a separate XLSX succeeds and leaves the template's bytes unchanged.
                Require(SaveWorkbook(converted,false)&&original.SequenceEqual(File.ReadAllBytes(input)),"Conversion to XLSX leaves the imported workbook intact");
            }finally{if(File.Exists(input))File.Delete(input);if(File.Exists(converted))File.Delete(converted);}
        }
        /// <summary>
        /// Sets up a window whose job is to reach a finished recovery checkpoint and then announce
        /// it by writing the ready file.
        /// </summary>
        internal void PrepareCrashProbe(string directory,string ready) {
            // The 100 ms checkpoint interval lets the probe reach a finished checkpoint soon after
            // its window appears, well inside the parent's 600,000 ms wait.
            EnableRecovery(directory,false);recoveryTimer.Interval=100;
            // The edit lands once the window is shown, giving a new revision to checkpoint: A1 is
            // bold 17 and B1 doubles it, which later shows as 34.
            Shown+=(sender,e)=>ApplyCells(new Dictionary<int,Cell>{{0,new Cell{Text="17",Bold=true}},{1,new Cell{Text="=A1*2"}}});
            // A Windows Forms timer ticks on the UI thread, so the recovery fields and history are
            // read without racing the editor.
            var signal=new Timer{Interval=60};
            signal.Tick+=(sender,e)=>{
                // Only a finished write for the current revision counts; a write for an older
                // revision keeps the probe waiting.
                if(recoveryWrite!=null&&recoveryWrite.IsCompleted&&queuedRecoveryRevision==history.Revision){
                    FinishRecoveryWrite();
                    // queuedRecoveryRevision is read again after FinishRecoveryWrite returns, so
                    // the ready file is written only if it still holds a revision then.
                    if(queuedRecoveryRevision!=null){signal.Dispose();File.WriteAllText(ready,"checkpoint complete");}
                }else if(recoveryWrite==null&&queuedRecoveryRevision!=null){signal.Dispose();File.WriteAllText(ready,"checkpoint complete");}
            };
            signal.Start();
        }
        /// <summary>
        /// Starts a second copy of the program as a crash probe, kills it once it reports a
        /// checkpoint, then restores that checkpoint here.
        /// </summary>
        void TestRecoveryAfterCrash(string report) {
            SetBook(new Book(),null,false);
            string directory=report+".recovery",ready=report+".ready",saved=report+".cellwork";Directory.CreateDirectory(directory);
            // The probe receives the recovery directory and the ready-file path on its command
            // line and runs without a visible console window.
            var startInfo=new ProcessStartInfo{FileName=Application.ExecutablePath,Arguments="--recovery-crash-probe \""+directory+"\" \""+ready+"\"",UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden};
            using(var process=Process.Start(startInfo)){
                try{
                    var waited=Stopwatch.StartNew();
                    while(!File.Exists(ready)&&!process.HasExited&&waited.ElapsedMilliseconds<600000)Thread.Sleep(60);
                    Require(File.Exists(ready)&&!process.HasExited,"Recovery worker completed while the editor was still running");
                    // While the probe is still alive, its checkpoint must not be listed as
                    // recoverable.
                    Require(RecoveryStore.Find(directory).Count==0,"A running session cannot be recovered by another window");
                    // Killing the process skips any normal shutdown, so its recovery files stay
                    // behind as after a crash.
                    process.Kill();
                    Require(process.WaitForExit(5000),"Crash-probe process terminated");
                }finally{
                    // Makes sure the probe is stopped even when a check above fails.
                    if(!process.HasExited){process.Kill();process.WaitForExit(5000);}
                }
            }
            try{
                // Exactly one checkpoint must be found for the killed session.
                EnableRecovery(directory,false);var entry=RecoveryStore.Find(directory).Single();RestoreCheckpoint(entry);
                // The restored copy is dirty, has no save path, and keeps A1's bold and B1's
                // formula showing 34.
                Require(history.Dirty&&path==null&&sheet.Read(0).Bold&&calculator.Display(sheet,1)=="34","Crash recovery opens an unsaved copy with its original formula and formatting");
                // Saving the recovered copy must leave no .cellwork files in the recovery
                // directory.
                Require(SaveWorkbook(saved,false)&&Directory.GetFiles(directory,"*.cellwork").Length==0,"Saving the recovered copy clears recovery files");
            }finally{EndRecovery();File.Delete(saved);File.Delete(ready);Directory.Delete(directory);}
        }
    }
}
