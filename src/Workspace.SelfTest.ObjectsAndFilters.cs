/*
 * Self-tests for the Workspace form that drive real workspace commands against fresh books and
 * assert the results with Require: chart data and previews, the six sheet object kinds,
 * maximum-size import and export, and row filters. The test methods reset to an empty book with
 * SetBook near their start, enter data through ApplyCells or ChangeText, and then read back
 * through sheet.Read, grid row visibility, hiddenRows, filters and the calculator. Tests that
 * write files derive the paths from the report path and delete them in a finally block.
 * DriveFilterDialog queues its callback with BeginInvoke before opening the modal filter dialog,
 * so the callback runs while that dialog pumps messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Forms;
using ExcelDataReader;

namespace wellavel {
internal sealed partial class Workspace : Form {
    /// <summary>
    /// Builds labels in row 0 and numbers in row 1, so the area from key 0 to Book.Key(1,2) is
    /// A1:C2. It expects one series with points 3, 5 and 4. It then checks the chart window, the
    /// embedded saved chart, and a second numeric row.
    /// </summary>
    void TestHorizontalChart() {
        SetBook(new Book(), null, false, null, null);
        ApplyCells(new Dictionary<int,Cell>{{0,new Cell{Text="Auto"}},{1,new Cell{Text="Fahrrad"}},{2,new Cell{Text="Flugzeug"}},{Book.Key(1,0),new Cell{Text="3"}},{Book.Key(1,1),new Cell{Text="5"}},{Book.Key(1,2),new Cell{Text="4"}}});
        CellArea range = new CellArea(0, Book.Key(1,2));
        string[] axis; List<Tuple<string,double?[]>> series; ReadChartData(range, out axis, out series);
        Require(axis.SequenceEqual(new[]{"Auto","Fahrrad","Flugzeug"}) && series.Single().Item2.SequenceEqual(new double?[]{3,5,4}), "Horizontal chart includes the first numeric column");
        Go(0); ShowChart();
        // Single throws unless exactly one window titled "Diagramm · …" is open, so a chart window
        // left open earlier would fail here.
        Form window = Application.OpenForms.Cast<Form>().Single(w=>w.Text.StartsWith("Diagramm · "));
        SheetObject item;
        try {
            // Picks index 2 in the only ComboBox of the window's toolbar panel, which the
            // following checks treat as the bar preview.
            window.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<ComboBox>().Single().SelectedIndex=2;
            Chart chart=window.Controls.OfType<Chart>().Single();
            Require(chart.Series[0].Points.Select(p=>p.AxisLabel).SequenceEqual(axis) && chart.Series[0].Points.Select(p=>p.YValues[0]).SequenceEqual(new[]{3,5,4.0}), "Bar preview plots Auto, Fahrrad and Flugzeug with all three values");
            // A PNG signature alone is 8 bytes, so a longer stream means image data followed the
            // header.
            using (MemoryStream saved = new MemoryStream()) { chart.SaveImage(saved, ChartImageFormat.Png); Require(saved.Length>8, "Horizontal bar chart renders"); }
        } finally { window.Close(); }
        // Defines a saved chart over the same A1:C2 area with the same Option value 2, then opens
        // it in the embedded chart panel.
        item = new SheetObject{ Kind=SheetObjectKind.Chart, Name="Verkehrsmittel", Start=0, End=Book.Key(1,2), Settings="", Option=2 };
        OpenChartPanel(item);
        try { Require(chartPanel.Controls.OfType<Chart>().Single().Series[0].Points.Any(p=>p.AxisLabel=="Auto" && p.YValues[0]==3), "Saved chart includes Auto"); }
        finally { CloseChartPanel(); }
        // Adds 7 in A3 and 9 in C3 and leaves B3 empty. With two numeric rows, each column becomes
        // a series named by its header: Auto gets {3,7} and Fahrrad gets {5,null}, where null
        // comes from the empty B3.
        ChangeText(Book.Key(2,0),"7"); ChangeText(Book.Key(2,2),"9");
        ReadChartData(new CellArea(0,Book.Key(2,2)), out axis, out series);
        Require(series.Count==3 && series[0].Item1=="Auto" && series[0].Item2.SequenceEqual(new double?[]{3,7}) && series[1].Item2.SequenceEqual(new double?[]{5,null}), "Multiple numeric rows keep their first series and missing points");
    }
    /// <summary>
    /// Creates one object of each kind over a 3×2 team table. It checks fill precedence, list
    /// validation, the dropdown, the chart panel, the pivot, and references from another sheet. It
    /// also checks that objects move on row insertion and return on undo, survive a .foxysheet
    /// round trip and recovery snapshots, and are dropped by .xlsx export.
    /// </summary>
    void TestSheetObjects(string report) {
        string objects=report+".objects.foxysheet", portable=report+".objects.xlsx";
        try {
        SetBook(new Book(), null, false, null, null);
        ApplyCells(new Dictionary<int,Cell>{{0,new Cell{Text="Team"}},{1,new Cell{Text="Betrag"}},
            {Book.Key(1,0),new Cell{Text="Nord"}},{Book.Key(1,1),new Cell{Text="12"}},
            {Book.Key(2,0),new Cell{Text="Süd"}},{Book.Key(2,1),new Cell{Text="25"}}});
        SheetObject table=new SheetObject{Kind=SheetObjectKind.Table,Name="Umsatz",Start=0,End=Book.Key(2,1),Settings=""};
        SheetObject named=new SheetObject{Kind=SheetObjectKind.NamedRange,Name="Betrag",Start=Book.Key(1,1),End=Book.Key(2,1),Settings=""};
        // Restricts C1:C3 to the newline-separated choices, so "Falsch" is rejected below.
        SheetObject list=new SheetObject{Kind=SheetObjectKind.List,Name="Status",Start=2,End=Book.Key(2,2),Settings="Offen\nErledigt"};
        // Highlights B2:B3 with the threshold "20". B3 holds 25, so it should match.
        SheetObject conditional=new SheetObject{Kind=SheetObjectKind.Highlight,Name="Hohe Werte",Start=named.Start,End=named.End,Settings="20",Option=1};
        SheetObject chart=new SheetObject{Kind=SheetObjectKind.Chart,Name="Umsatz nach Team",Start=table.Start,End=table.End,Settings="",Option=1};
        SheetObject pivot=new SheetObject{Kind=SheetObjectKind.Pivot,Name="Teams",Start=table.Start,End=table.End,Settings="1,2"};
        foreach(SheetObject item in new[]{table,named,list,conditional,chart,pivot}) ReplaceSheetObject(null,item);
        // B3 with value 25 must get the highlight fill rather than the table fill, while header A1
        // still gets the table fill.
        Require(ObjectFill(named.End,25.0)==16769190 && ObjectFill(0,"Team")==13362655,"Calculated conditional fill has precedence over table striping");
        bool blocked=false;
        // One edit writes an invalid value to C1 and a free value to D1. The whole edit must be
        // refused, so D1 also stays empty.
        try { ApplyCells(new Dictionary<int,Cell>{{2,new Cell{Text="Falsch"}},{3,new Cell{Text="Teiländerung"}}}); }
        catch(InvalidOperationException) { blocked=true; }
        Require(blocked && sheet.Read(2).Text=="" && sheet.Read(3).Text=="","Validation rejects entire multi-cell edit");
        blocked=false;
        // Sends the same invalid C1 value through the workbook-level change list instead of
        // ApplyCells.
        try { ApplyWorkbookCellChanges(new List<Tuple<Sheet,int,Cell,Cell>>{Tuple.Create(sheet,2,new Cell(),new Cell{Text="Falsch"})}); }
        catch(InvalidOperationException) { blocked=true; }
        Require(blocked && sheet.Read(2).Text=="","Workbook commands enforce validation");
        Go(2); Require(ShowCellChoices(),"Dropdown opens at selected cell");
        // Closes the opened dropdown with Escape before continuing.
        System.Windows.Forms.SendKeys.SendWait("{ESC}");
        ChangeText(2,"Offen");
        OpenChartPanel(chart); Require(chartPanel!=null && displayedChart==chart && chartPanel.Parent==sheetSurface,"Saved chart is embedded beside grid");
        CloseChartPanel();
        // Groups the table by column 0 and sums column 1. The result cell at Book.Key(2,1) must
        // read the current source value 25.
        Require(BuildSummary(ObjectArea(pivot),0,1,SummaryKind.Sum,"Summe",false).Read(Book.Key(2,1)).Text=="25","Pivot aggregates current source values");
        // On the new sheet, the table column Betrag gives 12+25=37 and the named range Betrag
        // covers the same cells for another 37, so the formula displays 74.
        AddSheet(); ChangeText(0,"=SUM(Umsatz[Betrag])+SUM(Betrag)");
        Require(calculator.Display(sheet,0)=="74","Cross-sheet named and structured references");
        // Inserting at row 0 must move the table start from key 0 to Book.Columns, the first cell
        // of the next row. Undo must move it back.
        SelectSheet(book.Sheets[0]); ShiftAxis(true,0,false);
        Require(sheet.Objects.First(item=>item.Kind==SheetObjectKind.Table).Start==Book.Columns,"Row insertion moves the table definition");
        RunHistory(false);
        Require(sheet.Objects.First(item=>item.Kind==SheetObjectKind.Table).Start==0,"Undo restores object location");
        Require(SaveWorkbook(objects,false),"Save all workbook objects as .foxysheet");
        OpenWorkbook(objects);
        // Six objects must come back, including the chart's Option 1, the pivot's "1,2" settings
        // and the validated "Offen" in C1.
        Require(sheet.Objects.Count==6 && sheet.Objects.Any(item=>item.Kind==SheetObjectKind.Chart && item.Option==1) && sheet.Objects.Any(item=>item.Kind==SheetObjectKind.Pivot && item.Settings=="1,2") && sheet.Read(2).Text=="Offen","Workbook objects and settings round trip");
        Book saved=RecoveryStore.Snapshot(book);
        // The snapshot's first object must be a different instance from the live one, so later
        // edits to the sheet cannot change the snapshot.
        Require(saved.Sheets[0].Objects.Count==6 && saved.Sheets[0].Objects[0]!=sheet.Objects[0],"Recovery snapshots keep independent object definitions");
        Require(calculator.Display(book.Sheets[1],0)=="74","Named and structured formulas recalculate after reopening");
        ExportWorkbook(portable,".xlsx",',');
        Book exported=Files.ReadXlsx(portable);
        // The exported workbook keeps no object definitions, but the second sheet holds the
        // calculated 74.
        Require(exported.Sheets[0].Objects.Count==0 && exported.Sheets[1].Read(0).Text=="74","Portable workbook export contains calculated values");
        } finally { File.Delete(objects); File.Delete(portable); }
    }
    /// <summary>
    /// Runs the size-limit tests and returns a summary of the total time, the filter-and-clear time
    /// and the filtered save time.
    /// </summary>
    string TestLargeFiles(string report) {
        string source=report+".large.csv", xlsx=report+".large.xlsx", tsv=report+".large.tsv";
        string filtered=report+".filtered.xlsx";
        Stopwatch total=new Stopwatch();
        try {
            // The later checks expect columns A and B through row 100,000 and column C through row
            // 50,000, which COUNTA counts as 250,000 cells.
            using(StreamWriter writer=File.CreateText(source)) for(int r=0;r<OperationLimit;r++) writer.WriteLine(r<50000?"123.5,123.5,123.5":"123.5,123.5");
            SetBook(new Book(), null, false, null, null);
            ChangeText(0,"Ungespeichert");
            Book original=book;
            bool cancelled=false;
            // While OpenWorkbook runs, the 15 ms timer polls for the progress window. The first
            // tick that finds it stops the timer, closes the window and records the cancel.
            using(Timer signal=new Timer{Interval=15}) {
                signal.Tick+=delegate { FileProgress progress=Application.OpenForms.OfType<FileProgress>().FirstOrDefault(); if(progress==null) return; signal.Stop(); progress.Close(); cancelled=true; };
                signal.Start(); OpenWorkbook(source);
            }
            // A cancelled import must keep the same Book instance, its dirty history and the
            // unsaved A1 text.
            Require(cancelled && book==original && history.Dirty && sheet.Read(0).Text=="Ungespeichert","Closing the progress window cancels a real import and preserves unsaved cells");
            total.Start();
            OpenWorkbook(source); Require(sheet.Cells.Count==CellLimit && sheet.Read(Book.Key(99999,1)).Text=="123.5","Max-size CSV import");
            Require(!RunConsolePrompt("B100000 = 246+1").Error && calculator.Display(sheet,Book.Key(99999,1))=="247","Console writes formula at the last row");
            // 200,000 cells in A:B plus 50,000 in C reach exactly 250,000. One more cell, C50001,
            // must return the #LIMIT! error.
            Require(calculator.Evaluate(sheet,"=COUNTA(A1:B100000,C1:C50000)").Equals(250000.0),"COUNTA supports 250,000 cells");
            Require(((FormulaError)calculator.Evaluate(sheet,"=COUNTA(A1:B100000,C1:C50001)")).Message=="#LIMIT!","Aggregate range cap");
            Go(Book.Key(99998,1));
            // Only B100000 evaluates to 247, so rows 1 through 99,998 are hidden while header row
            // 0 and the last row stay visible. The active cell at row 99,998 becomes hidden and
            // must move.
            Stopwatch filterTime=Stopwatch.StartNew(); SetFilter(1,new RowFilter{Kind=FilterKind.Equal,Text="247"});
            Require(hiddenRows.Count==99998 && !hiddenRows.Contains(99999),"Large filter hides 99,998 rows");
            filterTime.Stop();
            Require(CurrentKey/Book.Columns==99999 && grid.CurrentCell.Displayed,"Filtering moves a hidden active cell to a visible row");
            Stopwatch filteredSave=Stopwatch.StartNew(); Require(SaveWorkbook(filtered,false),"Save while large filter remains active"); filteredSave.Stop();
            Require(Files.ReadXlsx(filtered).Sheets[0].Cells.Count==CellLimit,"Saving a filtered workbook retains all data");
            // Restarting filterTime adds the clear to the earlier filter time and leaves out the
            // filtered save measured in between.
            filterTime.Start(); ClearFilter(); double clearSeconds=filterTime.Elapsed.TotalSeconds;
            // Extends the selection from A1 to B100000, which is 2 × 100,000 = 200,000 cells.
            Go(0); MoveByKeys(Book.Key(99999,1),true); Require(SelectedCellCount()==200000,"Select a 200,000-cell sort range");
            QuickSort(true);
            // After the sort, row 1 of column B holds the formula text "=246+1", so formulas move
            // with their rows as text.
            Require(sheet.Read(Book.Key(1,1)).Text=="=246+1","Sort 100,000 rows and two columns together");
            // Undo restores the row order, so the 247 row is last again for the NotEqual check.
            RunHistory(false);
            SetFilter(1,new RowFilter{Kind=FilterKind.NotEqual,Text="247"});
            Require(hiddenRows.Contains(99999) && hiddenRows.Count==1,"Filter reaches the last row");
            ClearFilter(); RunHistory(false);
            // B1 still holds 123.5, so =B1*2 displays 247 before and after the XLSX round trip.
            ChangeText(0,"=B1*2");
            Require(SaveWorkbook(xlsx,false),"Max-size XLSX save");
            OpenWorkbook(xlsx); Require(sheet.Cells.Count==CellLimit && sheet.Read(0).Text=="=B1*2" && calculator.Display(sheet,0)=="247","Max-size XLSX reopen preserves formula and cells");
            ExportWorkbook(tsv,".tsv",'\t'); Require(Files.ReadDelimited(tsv,'\t').Sheets[0].Cells.Count==CellLimit,"Max-size TSV export");
            // Rewrites the CSV with OperationLimit+1 rows, one over the limit. The open must throw
            // InvalidDataException and keep the current book and path.
            using(StreamWriter writer=File.CreateText(source)) for(int r=0;r<=OperationLimit;r++) writer.WriteLine("123.5,123.5");
            Book current=book; bool rejected=false; try { OpenWorkbook(source); }
            catch(InvalidDataException) { rejected=true; }
            Require(rejected && book==current && IsCurrentPath(xlsx),"Oversize import preserves the current file");
            total.Stop();
            // The total is formatted with the invariant culture and the two detail times with
            // Calculator.Culture.
            return total.Elapsed.TotalSeconds.ToString("F1",CultureInfo.InvariantCulture)+" s · Filter + Clear: "+clearSeconds.ToString("F2",Calculator.Culture)+" s · Save with filter: "+filteredSave.Elapsed.TotalSeconds.ToString("F2",Calculator.Culture)+" s";
        } finally { File.Delete(source); File.Delete(xlsx); File.Delete(tsv); File.Delete(filtered); }
    }
    void TestRowFilter() {
        SetBook(new Book(), null, false, null, null); Sheet original=sheet;
        // A4 is a formula whose result "READY for pickup" matches "ready" without regard to case,
        // so only "Shipped" fails the Contains filter.
        ApplyCells(new Dictionary<int,Cell>{{Book.Key(0,0),new Cell{Text="Status"}},{Book.Key(1,0),new Cell{Text="Shipped"}},{Book.Key(2,0),new Cell{Text="Ready"}},{Book.Key(3,0),new Cell{Text="=\"READY for pickup\""}}});
        Go(Book.Key(1,0));
        SetFilter(0,new RowFilter{Kind=FilterKind.Contains,Text="ready"},true);
        ApplyFilter();
        // Header row 0 and unused row 4 stay visible; only row 1 is hidden.
        Require(grid.Rows[0].Visible && !grid.Rows[1].Visible && grid.Rows[2].Visible && grid.Rows[3].Visible && grid.Rows[4].Visible,"Filter matches calculated text and keeps header and unused rows");
        // The active cell sat on hidden row 1 and moves to the next visible row without the cell
        // text changing.
        Require(CurrentKey==Book.Key(2,0) && sheet.Read(Book.Key(1,0)).Text=="Shipped","Filter moves the active cell without editing the workbook");
        // Pasting two lines at A1 would write into hidden row 1, so the paste must throw and
        // "Shipped" must remain.
        DataObject pasted=new DataObject(DataFormats.UnicodeText,"Status\r\nUnexpected");
        Go(0); bool rejected=false;
        try { PasteData(pasted,false); } catch(InvalidOperationException) { rejected=true; }
        Require(rejected && sheet.Read(Book.Key(1,0)).Text=="Shipped","Paste cannot change a filtered-out row");
        // "Pending" no longer contains "ready", so reapplying the filter hides row 2.
        ChangeText(Book.Key(2,0),"Pending"); ApplyFilter();
        Require(!grid.Rows[2].Visible,"Filter updates after editing a match");
        AddSheet();
        // A new sheet has no filter, and returning to the first sheet shows its filter again.
        Require(grid.Rows[1].Visible && grid.Rows[2].Visible,"Filter stays with its worksheet");
        SelectSheet(original);
        Require(!grid.Rows[1].Visible && !grid.Rows[2].Visible,"Switching back restores filter");
        ClearFilter();
        Require(grid.Rows[1].Visible && grid.Rows[2].Visible,"Clearing the filter restores all rows");
    }
    void TestStandardFilters() {
        SetBook(new Book(), null, false, null, null); Sheet original=sheet;
        // A2 is truly empty, A3 is a formula returning "", A5 is a single space and A6 is "Open
        // later". Column B holds 5, 10, 20, 10 and 20.
        ApplyCells(new Dictionary<int,Cell>{{Book.Key(0,0),new Cell{Text="Status"}},{Book.Key(0,1),new Cell{Text="Amount"}},
            {Book.Key(1,1),new Cell{Text="5"}},{Book.Key(2,0),new Cell{Text="=\"\""}},{Book.Key(2,1),new Cell{Text="10"}},
            {Book.Key(3,0),new Cell{Text="Open"}},{Book.Key(3,1),new Cell{Text="20"}},{Book.Key(4,0),new Cell{Text=" "}},
            {Book.Key(4,1),new Cell{Text="10"}},{Book.Key(5,0),new Cell{Text="Open later"}},{Book.Key(5,1),new Cell{Text="20"}}});
        // The blank filter keeps A2 and A3 but hides "Open" and the space in A5.
        Require(ExecutePrompt("Filtere leere Zellen in Spalte A").Contains("leere") && grid.Rows[1].Visible && grid.Rows[2].Visible && !grid.Rows[3].Visible && !grid.Rows[4].Visible,"Blank includes empty formula results and excludes spaces");
        Go(Book.Key(2,1));
        DriveFilterDialog(delegate(FilterDialog dialog) {
            ComboBox mode=(ComboBox)dialog.Controls.Find("FilterMode",true).Single();
            TextBox text=(TextBox)dialog.Controls.Find("FilterText",true).Single();
            TextBox end=(TextBox)dialog.Controls.Find("FilterEnd",true).Single();
            Button apply=(Button)dialog.Controls.Find("ApplyRowFilter",true).Single();
            // Mode 12 with a start of 12.5 above an end of 11 disables Apply. The comma in "7,5"
            // is read as a decimal point, so the range 7.5 to 11 is valid.
            mode.SelectedIndex=12; text.Text="12,5"; end.Text="11";
            Require(!apply.Enabled,"Invalid numeric range cannot be applied");
            text.Text="7,5"; Require(apply.Enabled,"German decimal bound validates");
            apply.PerformClick();
        });
        // The B filter 7.5–11 keeps rows 2 and 4 (value 10), but the blank filter on A hides row
        // 4, so only row 2 remains.
        Require(grid.Rows[0].Visible && !grid.Rows[1].Visible && grid.Rows[2].Visible && !grid.Rows[3].Visible && !grid.Rows[4].Visible,"Filters from two columns intersect");
        ClearFilterColumn(0);
        // With A cleared, rows 2 and 4 (value 10) show, and rows 1 (5) and 3 (20) stay hidden.
        Require(!grid.Rows[1].Visible && grid.Rows[2].Visible && !grid.Rows[3].Visible && grid.Rows[4].Visible,"Clearing one column leaves the numeric rule active");
        Require(ExecutePrompt("clear all filters")=="Filter cleared." && grid.Rows[1].Visible && grid.Rows[3].Visible,"Clear all aliases restore the sheet");
        Go(0);
        DriveFilterDialog(delegate(FilterDialog dialog) {
            ComboBox mode=(ComboBox)dialog.Controls.Find("FilterMode",true).Single();
            // Mode 13 shows the value checklist. Deselecting all, searching "(Leer)" and selecting
            // the one shown item leaves only the empty value selected.
            mode.SelectedIndex=13;
            CheckedListBox values=(CheckedListBox)dialog.Controls.Find("FilterValues",true).Single();
            Require(values.Items.Cast<object>().Any(value=>value.ToString()=="(Leer)"),"Checklist shows an empty option");
            ((Button)dialog.Controls.Find("DeselectFilterValues",true).Single()).PerformClick();
            TextBox search=(TextBox)dialog.Controls.Find("FilterSearch",true).Single();
            search.Text="(Leer)"; Require(values.Items.Count==1,"Value search narrows the checklist");
            ((Button)dialog.Controls.Find("SelectFilterValues",true).Single()).PerformClick();
            ((Button)dialog.Controls.Find("ApplyRowFilter",true).Single()).PerformClick();
        });
        Require(grid.Rows[1].Visible && grid.Rows[2].Visible && !grid.Rows[3].Visible,"Selecting only empty values filters rows");
        // Equal matches "Open" despite the upper-case "OPEN", but not "Open later".
        SetFilter(0,new RowFilter{Kind=FilterKind.Equal,Text="OPEN"});
        Require(grid.Rows[3].Visible && !grid.Rows[5].Visible,"Equals ignores case and requires an exact match");
        // Non-empty hides the formula returning "" but keeps the single space.
        Require(ExecutePrompt("filter non-empty cells in column A").Contains("nicht leere") && !grid.Rows[2].Visible && grid.Rows[3].Visible && grid.Rows[4].Visible,"Non-empty includes text and spaces");
        // The new sheet gets its own blank filter, so two sheet filters exist.
        // ClearWorkbookFilters must empty the filters of both.
        AddSheet(); SetFilter(0,new RowFilter{Kind=FilterKind.Blank});
        Require(filters.Count==2,"Filters remain independent by sheet");
        ClearWorkbookFilters(); SelectSheet(original);
        Require(filters.Count==0 && grid.Rows[1].Visible && grid.Rows[5].Visible,"Workbook clear resets each sheet");
    }
    /// <summary>
    /// The queued delegate runs once EditFilter's modal dialog pumps messages. If configure set no
    /// result, the dialog is closed so EditFilter returns. A captured exception is rethrown after
    /// the dialog is gone.
    /// </summary>
    void DriveFilterDialog(Action<FilterDialog> configure) {
        Exception failure=null;
        BeginInvoke((Action)delegate { FilterDialog dialog=Application.OpenForms.OfType<FilterDialog>().Single();
            try { configure(dialog); } catch(Exception ex) { failure=ex; } finally { if(dialog.DialogResult==DialogResult.None) dialog.Close(); } });
        EditFilter();
        if(failure!=null) throw failure;
    }
}}
