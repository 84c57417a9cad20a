/*
 * These self-tests drive the real form and workbook end to end and check each outcome with
 * Require. Most of them first install a fresh Book through SetBook and then act through the same
 * methods the toolbar, grid and console use. Where persistence matters, a test saves to a path
 * built from the report path, reopens it with OpenWorkbook and deletes it in a finally block. The
 * tests share the form's current book, sheet, calculator, grid and command window. The language
 * tests write a settings file and reload it on exit, so later tests run in the restored language.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace wellavel {
internal sealed partial class Workspace : Form {
 /// <summary>
 /// Each business template is built twice. The empty build must show its headings and yield no
 /// rows. The sample build must yield 12 complete rows whose first row produces the expected KPI
 /// values.
 /// </summary>
 void TestExtendedBusinessDashboards(string report){SetBook(new Book(),null,false,null,null);
  // The outer index follows the order of BusinessTemplates and each inner value follows that
  // template's Kpis order, so each inner array needs at least as many entries as the template has
  // KPIs.
  double[][] expected={new[]{180.0,130,35,6,.9},new[]{12000.0,540,95,.007916666666666667,28000,2.5428571428571427},new[]{28000.0,31000,-0.10714285714285714,145000,145000.0/3000,-2000,1500},new[]{102000.0,45900,28,12,.7,40500}};
  for(int t=0;t<BusinessTemplates.Length;t++){var business=BusinessTemplates[t];
   CreateBusinessSource(business,false);int incomplete;
   Require(business.Headings.Select((h,c)=>sheet.Read(c).Text==h).All(equal=>equal)&&ReadBusinessRows(sheet,business,out incomplete).Length==0&&incomplete==0,"Business template headers");
   CreateBusinessSource(business,true);var rows=ReadBusinessRows(sheet,business,out incomplete);Require(rows.Length==12&&incomplete==0,"Business sample data");
   // Each KPI is computed over a one-element array holding only the first sample row. The
   // comparison allows a tolerance of 0.000001 because the expected ratios, such as
   // .007916666666666667, are fractional.
   for(int i=0;i<business.Kpis.Length;i++)Require(Math.Abs(business.Kpis[i].Calculate(new[]{rows[0]})-expected[t][i])<0.000001,business.Id+" · "+business.Kpis[i].Name);
   // For snapshot templates, one KPI (index 3 for the budget template, index 0 otherwise) must
   // give the same value over all rows as over Latest(rows).
   if(business.Snapshots)Require(business.Kpis[business.Id=="budget"?3:0].Calculate(rows)==business.Kpis[business.Id=="budget"?3:0].Calculate(Latest(rows)),"Snapshot metrics use only the last month");
   // Copies every heading column of row 1, the first sample row under the headings in row 0, into
   // row 13, just below the 12 sample rows. This creates a duplicate row.
   for(int i=0;i<business.Headings.Length;i++)sheet.Write(Book.Key(13,i),sheet.Read(Book.Key(1,i)).Copy());
   // For non-snapshot templates, column 2 of the copy becomes "-1" so that the row is invalid.
   // Reset is called before the rows are read again.
   if(!business.Snapshots)sheet.Write(Book.Key(13,2),new Cell{Text="-1"});calculator.Reset();
   // The extra row must not add to the 12 valid rows and must be counted exactly once as
   // incomplete.
   Require(ReadBusinessRows(sheet,business,out incomplete).Length==12&&incomplete==1,"Invalid or duplicate row excluded");
   // Single() requires exactly one TableLayoutPanel holding exactly one TabControl, with the trend
   // chart on the first tab and the comparison grid on the second. Any other layout throws here.
   using(Form view=BuildBusinessView(business,rows,incomplete)){view.Show(this);var tabs=view.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<TabControl>().Single();
    var trend=tabs.TabPages[0].Controls.OfType<System.Windows.Forms.DataVisualization.Charting.Chart>().Single();
    var comparison=tabs.TabPages[1].Controls.OfType<DataGridView>().Single();
    Require(trend.Series.Single().Points.Count==6&&comparison.Rows.Count==2,"Business trend and group comparison");
    // A PNG stream starts with an 8-byte signature, so a length above 8 means image data was
    // written after it.
    using(MemoryStream png=new MemoryStream()){trend.SaveImage(png,System.Windows.Forms.DataVisualization.Charting.ChartImageFormat.Png);Require(png.Length>8,"Business trend renders");}
    view.Close();}
  }
  string saved=report+".business.foxysheet";
  try{Require(SaveWorkbook(saved,false),"Save extended dashboards");OpenWorkbook(saved);
   // After the save and reopen, each business template id must be bound to exactly two sheets.
   Require(BusinessTemplates.All(template=>book.Sheets.Count(page=>page.DashboardId==template.Id)==2),"Extended dashboard bindings persist");
  }finally{File.Delete(saved);}
 }
 /// <summary>
 /// Repeats the blank, sample, render and persistence checks for DashboardTemplates, which
 /// ReadDashboard reads into a list.
 /// </summary>
 void TestBusinessDashboards(string report){SetBook(new Book(),null,false,null,null);
  foreach(var template in DashboardTemplates){
   CreateDashboardSource(template,false);int blank;Require(ReadDashboard(sheet,template,out blank).Count==0&&blank==0,"Blank dashboard input template");
   CreateDashboardSource(template,true);int incomplete;var rows=ReadDashboard(sheet,template,out incomplete);
   Require(rows.Count==12&&incomplete==0,"Example dataset for "+template.Id);
   using(Form view=BuildDashboardView(template,rows,incomplete)){view.Show(this);
    var charts=view.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<System.Windows.Forms.DataVisualization.Charting.Chart>().ToArray();
    // The first chart must hold two series of six points each, and the second chart's first series
    // must hold three segment points.
    Require(charts.Length==2&&charts[0].Series.Count==2&&charts[0].Series[0].Points.Count==6&&charts[1].Series[0].Points.Count==3,"Dashboard renders time series and segment comparison");
    foreach(var chart in charts){using(MemoryStream png=new MemoryStream()){chart.SaveImage(png,System.Windows.Forms.DataVisualization.Charting.ChartImageFormat.Png);Require(png.Length>8,"Dashboard chart can render");}}
    view.Close();}
  }
  string saved=report+".dashboard.foxysheet";
  try{Require(SaveWorkbook(saved,false),"Dashboard templates save natively");OpenWorkbook(saved);
   // The count of 8 covers every sheet with a dashboard binding, so it must change whenever a
   // dashboard template is added or removed.
   Require(book.Sheets.Where(page=>page.DashboardId!=null).Count()==8,"Saved workbook preserves each dashboard binding");
  }finally{File.Delete(saved);}
 }
 /// <summary>
 /// Steps through language indices 1 to 4, saving each to a settings file and applying it while the
 /// command window is open.
 /// </summary>
 void TestLocalizedConsoleCommands(string report){SetBook(new Book(),null,false,null,null);
  string[] expected={"Write to cell","Escribir en celda","सेल में लिखें","Εγγραφή σε κελί"};
  string[] prompts={"write \"inside in text\" in A1","escribe \"texto en español\" en A2","\"हिन्दी\" को सेल A3 में लिखें","γράψε \"ελληνικά στο κείμενο\" στο A4"};
  string[] values={"inside in text","texto en español","हिन्दी","ελληνικά στο κείμενο"};
  // In the finally block the settings file is deleted before UiLanguage.Load reads the same path,
  // so the interface returns to whatever Load gives when that file is absent.
  string settings=report+".command-language";ShowCommandWindow();
  try{
   for(int i=0;i<expected.Length;i++){UiLanguage.Save(i+1,settings);ApplyInterfaceLanguage();
    var catalog=CommandExamples.All().ToArray();var sample=catalog.Single(item=>item.Name==expected[i]);
    // Localizing must keep the number of non-formula examples equal to the canonical catalog and
    // must leave no entry named "Zelle füllen". Normalize must also map the localized sample
    // prompt back to "schreibe 1 in A1".
    Require(catalog.Count(item=>!item.IsFormula)==CommandExamples.Canonical().Count(item=>!item.IsFormula)&&!catalog.Any(item=>item.Name=="Zelle füllen")&&LocalizedCommands.Normalize(sample.Prompt)=="schreibe 1 in A1","Localized workflow catalog");
    // The library ListBox is located by control name and must already list the localized entry,
    // which shows it was refreshed without reopening the window.
    Require(((ListBox)commandWindow.Controls.Find("CommandLibrary",true).Single()).Items.Cast<CommandExample>().Any(item=>item.Name==expected[i]),"Live command library language refresh");
    // Prompt i writes into Book.Key(i,0), that is A1 to A4. Each quoted value contains words that
    // look like command keywords and must be stored exactly as typed.
    Require(!RunConsolePrompt(prompts[i]).Error&&calculator.Display(sheet,Book.Key(i,0))==values[i],"Localized command executes and preserves quoted data");
    Require(RunConsolePrompt("=SUM(1,2)").Text=="3","Formula syntax works in every language");
   }
   // Normalize translates the Spanish sort keywords into the canonical form and must leave a word
   // that is not a command keyword unchanged.
   Require(LocalizedCommands.Normalize("ordena A1:B100000 por B ascendente")=="sortiere A1:B100000 nach B aufsteigend"&&LocalizedCommands.Normalize("añadir")=="añadir","Localized sort and unrelated text");
   // The argument of the new-sheet command becomes the sheet name without being normalized.
   Require(!RunConsolePrompt("νέο φύλλο Δοκιμή").Error&&sheet.Name=="Δοκιμή","Localized command preserves sheet name");
  }finally{commandWindow.Close();File.Delete(settings);UiLanguage.Load(settings);ApplyInterfaceLanguage();}
 }
 /// <summary>
 /// Shrinks the form to MinimumSize so that every menu check runs at the narrowest layout. The
 /// expected-text arrays are indexed in the same order as UiLanguage.Codes.
 /// </summary>
 void TestInterfaceLanguages(string report){string settings=report+".language";var originalBook=book;Size original=Size;Size=MinimumSize;
  string[] fileMenu={"Datei","File","Archivo","फ़ाइल","Αρχείο"};string[] commandMenu={"Befehle","Commands","Comandos","कमांड","Εντολές"};
  string[] headings={"Ein Beispiel zum Start","An example to get started","Un ejemplo para empezar","शुरू करने के लिए एक उदाहरण","Ένα παράδειγμα για να ξεκινήσετε"};
  string[] results={"zeigt das Ergebnis hier an.","shows the result here.","muestra el resultado aquí.","का परिणाम यहाँ दिखता है।","εμφανίζει εδώ το αποτέλεσμα."};
  try{ShowCommandWindow();
   // With five codes, steps 1 to 5 give indices 1, 2, 3, 4 and 0, so every language is visited and
   // index 0 is applied last.
   for(int step=1;step<=UiLanguage.Codes.Length;step++){int index=step%UiLanguage.Codes.Length;
    UiLanguage.Save(index,settings);UiLanguage.Load(settings);ApplyInterfaceLanguage();
     var menu=Controls.Cast<Control>().SelectMany(container=>container.Controls.OfType<ToolStrip>()).Single();
     // Layout is forced on the menu strip and on the language menu's owner so that each item's
     // Placement is recomputed before it is checked.
     menu.PerformLayout();languageMenu.Owner.PerformLayout();
     // Main placement means the item did not move into the overflow menu. The German entry must
     // keep its native name and flag image in every language.
     Require(languageMenu.Placement==ToolStripItemPlacement.Main&&languageMenu.Text==UiLanguage.Names[index]&&languageMenu.Image!=null&&((ToolStripMenuItem)languageMenu.DropDownItems["Language_"+UiLanguage.Codes[index]]).Checked&&languageMenu.DropDownItems["Language_de"].Text=="Deutsch"&&languageMenu.DropDownItems["Language_de"].Image!=null,"Flag menu shows every language at minimum window width");
     Require(menu.Items["OpenCommands"].Placement==ToolStripItemPlacement.Main&&menu.Items.OfType<ToolStripDropDownButton>().All(item=>item.Placement==ToolStripItemPlacement.Main),"Compact menus fit at minimum width");
     // The workbook object must be the same one held before the loop, which shows that a language
     // switch does not reload or replace the book.
     Require(UiLanguage.Current==index&&menu.Items.Cast<ToolStripItem>().Any(item=>item.Text==fileMenu[index])&&menu.Items["OpenCommands"].Text==commandMenu[index]&&commandWindow.Text.EndsWith(commandMenu[index],StringComparison.Ordinal)&&book==originalBook,"Language switches live and persists without replacing workbook");
    // The empty-history text is split on line breaks and must give exactly three lines: a heading
    // and two examples.
    var empty=commandWindow.Controls.Find("CommandEmptyHistory",true).Single().Text.Split(new[]{Environment.NewLine},StringSplitOptions.RemoveEmptyEntries);
    // Index 0 is exempt from the last check because its own result text is the phrase that must be
    // absent from the other languages.
    Require(empty.Length==3&&empty[0]==headings[index]&&empty[1].Contains("=SUM(B2:B20)")&&empty[1].Contains(results[index])&&empty[2].Contains("D2 = SUM(B2:B20)")&&(index==0||!empty[2].Contains("trägt die Formel ins Blatt ein.")),"Empty command history localizes both examples when the language changes");
    var search=commandWindow.Controls.Find("LibrarySearch",true).Single();
    search.Text="NoMatch_"+Guid.NewGuid().ToString("N");
    Require(search.AccessibleName==UiLanguage.Text("Befehle und Funktionen suchen")&&(index==0||search.AccessibleName!="Befehle und Funktionen suchen"),"Command search accessibility label follows the selected language");
    search.Text="";
   }
  }finally{if(commandWindow!=null)commandWindow.Close();Size=original;File.Delete(settings);UiLanguage.Load(settings);ApplyInterfaceLanguage();}
 }
 void TestTextStyles(string report){SetBook(new Book(),null,false,null,null);ChangeText(0,"Textstile");ChangeText(1,"Kombiniert");
  Go(0);SelectKeyboardArea(new CellArea(0,1));italic.PerformClick();underline.PerformClick();
  Require(GridShortcut(Keys.D5|Keys.Control),"Strikethrough shortcut");
  Require(sheet.Read(0).TextStyle==14&&sheet.Read(1).TextStyle==14&&italic.Checked&&underline.Checked&&strike.Checked&&grid[0,0].FormattedValue.ToString()=="Textstile"&&CellFont(sheet.Read(0).TextStyle).Style==(FontStyle.Italic|FontStyle.Underline|FontStyle.Strikeout),"Toolbar text styles combine and render across selection");
  // Ctrl+U toggles underline alone, which changes the stored style value from 14 to 10 while
  // italic and strikethrough stay set.
  Require(GridShortcut(Keys.U|Keys.Control)&&sheet.Read(0).TextStyle==10,"Underline toggles independently");
  // One undo restores 14 on both cells, so the toggle was recorded as a single history step.
  RunHistory(false);Require(sheet.Read(0).TextStyle==14&&sheet.Read(1).TextStyle==14,"Undo restores text style across cells");
  foreach(string extension in new[]{".foxysheet",".xlsx",".ods"}){string path=report+".text-style"+extension;
   try{Require(SaveWorkbook(path,false),"Save font styles");OpenWorkbook(path);Require(sheet.Read(0).TextStyle==14&&sheet.Read(1).TextStyle==14&&calculator.Display(sheet,1)=="Kombiniert","Text styles survive "+extension);}
   finally{File.Delete(path);}}}
 /// <summary>
 /// Seeds A1 with a fully formatted value, B1 with a percent value, a filled target cell in row 1
 /// and a formula in row 2. These cells are then used to test copying, values-only paste, format
 /// paste and the format painter.
 /// </summary>
 void TestFormatTransfer(){SetBook(new Book(),null,false,null,null);
  Cell style=new Cell{Text="17",TextStyle=15,Fill=16769190,Format="0.00",Wrap=true};ApplyCells(new Dictionary<int,Cell>{{0,style},{1,new Cell{Text="25",Format="0%"}},{Book.Key(1,0),new Cell{Text="Ziel",Fill=14546156}},{Book.Key(2,0),new Cell{Text="=1+2"}}});
  Go(0);int copied;DataObject formatting=CreateCopyData(false,out copied);
  // Passing true to PasteData pastes only values, so the target must keep its fill and must not
  // pick up bold or wrap from the source.
  Go(Book.Key(1,0));PasteData(formatting,true);
  Require(sheet.Read(CurrentKey).Text=="17"&&sheet.Read(CurrentKey).Fill==14546156&&!sheet.Read(CurrentKey).Bold&&!sheet.Read(CurrentKey).Wrap,"Values-only paste preserves destination format");
  SelectKeyboardArea(new CellArea(Book.Key(1,0),Book.Key(1,2)));PasteData(formatting,false);
  // A single copied cell is spread over the whole target selection, and each target must match the
  // source under Same.
  Require(Selection(OperationLimit).All(key=>sheet.Read(key).Same(style)),"Single copied cell pastes all four format properties into each target");
  RunHistory(false);Require(sheet.Read(Book.Key(1,0)).Fill==14546156&&sheet.Read(Book.Key(1,2)).Empty,"Undo restores original pasted formats and values");
  Go(0);SelectKeyboardArea(new CellArea(0,1));DataObject formatted=CreateCopyData(false,out copied);
  Go(Book.Key(4,1));PasteData(formatted,false);
  // Pasting the two-cell copy at row 4 gives each destination the formatting of its own source
  // cell, not that of the first cell.
  Require(sheet.Read(Book.Key(4,1)).Same(style)&&sheet.Read(Book.Key(4,2)).Format=="0%"&&!sheet.Read(Book.Key(4,2)).Bold,"Multi-cell paste applies each source cell's own formatting");
  Go(0);formatPainter.PerformClick();Require(formatPainter.Checked&&capturedFormats!=null,"Toolbar button arms format painter");
  Go(Book.Key(2,0));SelectKeyboardArea(new CellArea(Book.Key(2,0),Book.Key(2,1)));
  // OnCellMouseUp is non-public, so reflection calls it to simulate releasing a selection in the
  // grid, which is when the format painter applies.
  var mouseUp=typeof(DataGridView).GetMethod("OnCellMouseUp",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
  mouseUp.Invoke(grid,new object[]{new DataGridViewCellMouseEventArgs(1,2,0,0,new MouseEventArgs(MouseButtons.Left,1,0,0,0))});
  // The painter changes only formatting, so the formula text is kept, and the painter turns itself
  // off after one use.
  Require(sheet.Read(Book.Key(2,0)).Text=="=1+2"&&sheet.Read(Book.Key(2,0)).TextStyle==15&&sheet.Read(Book.Key(2,1)).Wrap&&!formatPainter.Checked,"Format painter applies on selection release and keeps target formula");
  RunHistory(false);Require(!sheet.Read(Book.Key(2,0)).Bold&&sheet.Read(Book.Key(2,0)).Text=="=1+2","Format painter is reversible");
  Go(0);SelectKeyboardArea(new CellArea(0,1));formatPainter.PerformClick();
  // With a two-cell pattern armed and a single anchor at row 5, Return applies the pattern over
  // two cells. The second cell receives the percent format but no text.
  Go(Book.Key(5,0));Require(HandleFormatPainterKey(Keys.Return)&&sheet.Read(Book.Key(5,0)).Bold&&sheet.Read(Book.Key(5,1)).Format=="0%"&&sheet.Read(Book.Key(5,1)).Text=="","Format painter transfers a pattern to a single anchor");
  Go(0);formatPainter.PerformClick();Require(HandleFormatPainterKey(Keys.Escape)&&!formatPainter.Checked,"Escape cancels format painter");}
 void TestGridBasics(string report){SetBook(new Book(),null,false,null,null);
  ChangeText(0,"Langer Text für den automatischen Umbruch innerhalb einer Tabellenzelle.");Go(0);int copied;
  DataObject fill=CreateCopyData(false,out copied);Require(copied==1,"Single cell creates clipboard payload");
  Go(Book.Key(2,1));SelectKeyboardArea(new CellArea(Book.Key(2,1),Book.Key(3,2)));PasteData(fill,false);
  foreach(int key in Selection(OperationLimit))Require(sheet.Read(key).Text=="Langer Text für den automatischen Umbruch innerhalb einer Tabellenzelle.","Single clipboard value fills every marked cell");
  RunHistory(false);Require(Selection(OperationLimit).All(key=>sheet.Read(key).Text.Length==0)&&sheet.Read(0).Text=="Langer Text für den automatischen Umbruch innerhalb einer Tabellenzelle.","Fill paste undoes as one action");
  ChangeText(Book.Key(0,1),"=A1");Go(Book.Key(0,1));DataObject formulaFill=CreateCopyData(false,out copied);
  Go(Book.Key(2,1));SelectKeyboardArea(new CellArea(Book.Key(2,1),Book.Key(3,2)));PasteData(formulaFill,false);
  // B1 holds =A1 and is pasted into the 2 by 2 block starting at Key(2,1). The top-left target
  // moves 2 rows, giving =A3. The bottom-right target moves 3 rows and 1 column, giving =B4.
  Require(sheet.Read(Book.Key(2,1)).Text=="=A3"&&sheet.Read(Book.Key(3,2)).Text=="=B4","Single copied formula adjusts separately for each destination");
   var rowHeader=typeof(DataGridView).GetMethod("OnRowHeaderMouseClick",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
   var columnHeader=typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
   var button=new MouseEventArgs(MouseButtons.Left,1,0,0,0);
   // Row index 5 with column -1 represents a click on the header of row 5.
   rowHeader.Invoke(grid,new object[]{new DataGridViewCellMouseEventArgs(-1,5,0,0,button)});
   Require(grid.GetCellCount(DataGridViewElementStates.Selected)==Book.Columns&&grid[0,5].Selected&&grid[Book.Columns-1,5].Selected&&!grid[0,4].Selected,"Row header selects all cells in the row");
   columnHeader.Invoke(grid,new object[]{new DataGridViewCellMouseEventArgs(4,-1,0,0,button)});
   // A column-header click selects OperationLimit cells, from row 0 to row 99999 of column 4, and
   // records the column in fullColumn.
   Require(SelectedCellCount()==OperationLimit&&Selection(OperationLimit).First()==Book.Key(0,4)&&Selection(OperationLimit).Last()==Book.Key(99999,4)&&fullColumn==4,"Column header selects all visible rows in the column");
  Go(0);ToggleWrapText();LayoutWrappedRows();Require(sheet.Read(0).Wrap&&grid.Rows[0].Height>DefaultRowHeight&&wrapText.Checked,"Wrapping expands row and updates toolbar");
  RunHistory(false);LayoutWrappedRows();Require(!sheet.Read(0).Wrap&&grid.Rows[0].Height==DefaultRowHeight,"Wrapping can be undone and height restored");
  // Redo applies the wrap again, so the persistence loop below saves a wrapped cell.
  RunHistory(true);
  // Wrap and text must survive a save and reopen in each of the three file formats.
  foreach(string extension in new[]{".foxysheet",".xlsx",".ods"}){string path=report+".wrap"+extension;
   try{Require(SaveWorkbook(path,false),"Save wrapped cell");OpenWorkbook(path);Require(sheet.Read(0).Wrap&&calculator.Display(sheet,0)=="Langer Text für den automatischen Umbruch innerhalb einer Tabellenzelle.","Wrap and text survive "+extension);}
   finally{File.Delete(path);}}}
}
}
