/*
 * Maps keystrokes on the grid to spreadsheet commands and handles keyboard selection, the language
 * picker and the limits of the demo and Pro editions. GridShortcut handles the key first: jumps
 * and Shift-extended moves go through DataEdge, Step or NearestVisibleRow into MoveByKeys, and
 * other shortcuts dispatch to commands wrapped in Guard. Extended selections share the keyAnchor
 * field, which keeps the start corner across successive Shift moves until another shortcut clears
 * it. Cell keys are split into row and column as key/Book.Columns and key%Book.Columns, and rows
 * listed in hiddenRows are skipped or refused. The demo helpers keep a per-day command count in
 * demoCommandsUsed, reloaded through SyncDemoDay whenever the date changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Linq;
using Microsoft.Win32;

namespace wellavel {
 internal sealed partial class Workspace : Form {
  /// <summary>
  /// Returns true when the key was consumed and false to let the caller process it; Shift is
  /// stripped into extend so each jump below serves both plain and extending forms.
  /// </summary>
  bool GridShortcut(Keys key){bool extend=(key&Keys.Shift)!=0;Keys normal=key&~Keys.Shift;
   // Shift+arrow is still consumed at the sheet edge, where Step returns -1 and nothing moves.
   if(normal==(Keys.Control|Keys.Up)||normal==(Keys.Control|Keys.Down)||normal==(Keys.Control|Keys.Left)||normal==(Keys.Control|Keys.Right)){Guard(()=>MoveByKeys(DataEdge(CurrentKey,normal&Keys.KeyCode),extend));return true;}
   // Mono adds each cell passed to a Shift+arrow selection; here it is the rectangle from the anchor.
   if(extend&&(normal==Keys.Up||normal==Keys.Down||normal==Keys.Left||normal==Keys.Right)){int next=Step(CurrentKey,normal);if(next>=0)Guard(()=>MoveByKeys(next,true));return true;}
   // The target row is the current row plus or minus one visible screen, clamped to
   // 0..OperationLimit-1, then moved off hidden rows in the paging direction; e.g. row 10 with 20
   // displayed rows and PageUp gives -10, clamped to 0.
   if(extend&&(normal==Keys.PageUp||normal==Keys.PageDown)){int direction=normal==Keys.PageDown?1:-1,row=Math.Max(0,Math.Min(OperationLimit-1,CurrentKey/Book.Columns+direction*grid.DisplayedRowCount(false)));
    Guard(()=>MoveByKeys(Book.Key(NearestVisibleRow(row,direction),CurrentKey%Book.Columns),true));return true;}
   // Home keeps the current row and goes to column 0, Ctrl+Home goes to column 0 of the first
   // visible row, and Ctrl+End goes to UsedEnd; all three honour Shift.
   if(normal==Keys.Home||normal==(Keys.Control|Keys.Home)||normal==(Keys.Control|Keys.End)){Guard(()=>{if(normal==(Keys.Control|Keys.End)){MoveByKeys(UsedEnd(),extend);return;}MoveByKeys(normal==Keys.Home?Book.Key(CurrentKey/Book.Columns,0):Book.Key(NearestVisibleRow(0,1),0),extend);});return true;}
   // Any other shortcut drops the anchor, so the next extending jump starts from the current cell.
   // Shift, Ctrl or Alt pressed alone, as it begins the next extending key, keeps it.
   Keys code=key&Keys.KeyCode;if(code!=Keys.ShiftKey&&code!=Keys.ControlKey&&code!=Keys.Menu)keyAnchor=-1;
   // This switch matches the full key including Shift, so each combination needs its own case.
   switch(key){
    case Keys.PageUp|Keys.Alt:Guard(()=>HorizontalPage(-1));return true;
    // The result of ShowCellChoices is passed back, so an Alt+Down it does not handle still
    // reaches the caller.
    case Keys.Down|Keys.Alt:return ShowCellChoices();
    case Keys.PageDown|Keys.Alt:Guard(()=>HorizontalPage(1));return true;
    case Keys.D1|Keys.Control:case Keys.NumPad1|Keys.Control:Guard(FormatByKeys);return true;
    case Keys.V|Keys.Control|Keys.Alt:Guard(PasteChoice);return true;
    case Keys.Add|Keys.Control:case Keys.Oemplus|Keys.Control:case Keys.Oemplus|Keys.Shift|Keys.Control:
     Guard(()=>InsertDeleteDialog(false));return true;
    case Keys.Subtract|Keys.Control:case Keys.OemMinus|Keys.Control:
     Guard(()=>InsertDeleteDialog(true));return true;
    // An empty format string resets the selection to the default format.
    case Keys.Oemtilde|Keys.Shift|Keys.Control:Guard(()=>FormatCells(c=>c.Format=""));return true;
    // Space's bit value is already contained in PageUp and PageDown, so these two cases match
    // Ctrl+PageUp and Ctrl+PageDown.
    case Keys.PageUp|Keys.Space|Keys.Control:Guard(()=>SwitchSheetByKeys(-1));return true;
    case Keys.PageDown|Keys.Space|Keys.Control:Guard(()=>SwitchSheetByKeys(1));return true;
    // Selects the whole current row from column 0 to the last column.
    case Keys.Space|Keys.Shift:Guard(()=>SelectKeyboardArea(new CellArea(Book.Key(CurrentKey/Book.Columns,0),Book.Key(CurrentKey/Book.Columns,Book.Columns-1))));return true;
    case Keys.Space|Keys.Control:Guard(()=>SelectFullColumn(CurrentKey%Book.Columns));return true;
    case Keys.A|Keys.Control:Guard(SelectUsedByKeys);return true;
    // Shift+Alt+0 is a second binding for AutoSum next to Alt+=.
    case Keys.Oemplus|Keys.Alt:case Keys.D0|Keys.Shift|Keys.Alt:
     Guard(AutoSumByKeys);return true;
    case Keys.D1|Keys.Shift|Keys.Control:Guard(()=>FormatCells(c=>c.Format="#,##0.00"));return true;
    case Keys.D3|Keys.Shift|Keys.Control:Guard(()=>FormatCells(c=>c.Format="dd.MM.yyyy"));return true;
    case Keys.D5|Keys.Shift|Keys.Control:Guard(()=>FormatCells(c=>c.Format="0%"));return true;
    case Keys.OemSemicolon|Keys.Control:
    case Keys.Oemcomma|Keys.Shift|Keys.Control:
     Guard(InsertTodayByKeys);return true;
    // Only the unmodified Back and Delete keys clear; modified forms fall through to false.
    case Keys.Back:case Keys.Delete:Guard(Clear);return true;
    case Keys.Z|Keys.Control:Guard(()=>RunHistory(false));return true;
    case Keys.Y|Keys.Control:case Keys.Z|Keys.Shift|Keys.Control:Guard(()=>RunHistory(true));return true;
    case Keys.D|Keys.Control:Guard(()=>FillSelection(false));return true;
    case Keys.R|Keys.Control:Guard(()=>FillSelection(true));return true;
    case Keys.B|Keys.Control:Guard(ToggleBold);return true;
    // 2, 4 and 8 equal the System.Drawing FontStyle values for italic, underline and strikeout,
    // matching Ctrl+I, Ctrl+U and Ctrl+5.
    case Keys.I|Keys.Control:Guard(()=>ToggleTextStyle(2));return true;
    case Keys.U|Keys.Control:Guard(()=>ToggleTextStyle(4));return true;
    case Keys.D5|Keys.Control:case Keys.NumPad5|Keys.Control:Guard(()=>ToggleTextStyle(8));return true;
    case Keys.C|Keys.Control:Guard(()=>Copy(false));return true;
    case Keys.X|Keys.Control:Guard(()=>Copy(true));return true;
    case Keys.V|Keys.Shift|Keys.Control:Guard(PasteValues);return true;
    case Keys.V|Keys.Control:Guard(Paste);return true;
    // F2 is the one command here that is not wrapped in Guard.
    case Keys.F2:BeginExplicitEdit();return true;
   }
   return false;
  }
  /// <summary>
  /// Searches from row in the given direction, then from the neighbouring row in the opposite
  /// direction; e.g. row 5 downward with rows 5 to 7 hidden returns 8. Throws when every row below
  /// OperationLimit is hidden.
  /// </summary>
  int NearestVisibleRow(int row,int direction){
   for(int index=row;index>=0 && index<OperationLimit;index+=direction) if(!hiddenRows.Contains(index)) return index;
   for(int index=row-direction;index>=0 && index<OperationLimit;index-=direction) if(!hiddenRows.Contains(index)) return index;
   throw new InvalidOperationException("Es gibt keine sichtbare Zeile. Hebe zuerst den Filter auf.");
  }
  /// <summary>
  /// Left and Right stop at the sheet edge with -1 and have no hidden columns to skip; any
  /// direction other than Left, Right or Down moves up. Vertical steps skip hidden rows and return
  /// -1 if no visible row remains.
  /// </summary>
  int Step(int key,Keys direction){int row=key/Book.Columns,column=key%Book.Columns;
   if(direction==Keys.Left) return column==0?-1:key-1;
   if(direction==Keys.Right) return column==Book.Columns-1?-1:key+1;
   int delta=direction==Keys.Down?1:-1;row+=delta;
   while(row>=0 && row<OperationLimit) if(!hiddenRows.Contains(row)) return Book.Key(row,column);else row+=delta;
   return -1;}
  /// <summary>
  /// A stored cell counts only if its text is non-empty, so a cell holding only formatting is
  /// empty; spill children of an array formula count as data.
  /// </summary>
  bool ContainsData(int key){Cell cell;return(sheet.Cells.TryGetValue(key,out cell)&&cell.Text.Length>0)||calculator.IsSpillChild(sheet,key);}
  /// <summary>
  /// If start and its neighbour both hold data, the jump runs to the last filled cell before a gap;
  /// otherwise it goes to the next filled cell, or to the last reachable cell if there is none.
  /// E.g. rows 0 to 3 and row 7 filled: Down from row 1 stops at 3, from row 3 it lands on 7.
  /// </summary>
  int DataEdge(int start,Keys direction){int next=Step(start,direction);if(next<0)return start;bool sourceHasData=ContainsData(start)&&ContainsData(next);
   int last=next;for(int current=next;current>=0;current=Step(current,direction)){bool hasData=ContainsData(current);
    if(sourceHasData && !hasData)return last;if(!sourceHasData && hasData)return current;last=current;}
   return last;}
  /// <summary>
  /// A plain move drops the anchor; an extending move reuses the stored anchor or starts one at the
  /// current cell.
  /// </summary>
  void MoveByKeys(int destination,bool extend){if(!extend){keyAnchor=-1;Go(destination);return;}
   int anchor=keyAnchor<0?CurrentKey:keyAnchor;CellArea selection=new CellArea(anchor,destination);
   // The limit is checked before Go, so a refused selection leaves the cursor and keyAnchor
   // unchanged.
   if(selection.Count>CellLimit) throw new InvalidOperationException("Die Auswahl darf höchstens 250.000 Zellen umfassen.");
   Go(destination);SelectKeyboardArea(selection);keyAnchor=anchor;}
  /// <summary>
  /// The existing managed selection is cleared before the limit check, so a refused area still
  /// clears it.
  /// </summary>
  void SelectKeyboardArea(CellArea area){ClearManagedSelection();if(area.Count>CellLimit) throw new InvalidOperationException("Die Auswahl darf höchstens 250.000 Zellen umfassen.");
   // Areas over OperationLimit cells are not selected cell by cell; they are kept in
   // largeSelection and the grid is repainted to show them.
   if(area.Count>OperationLimit){grid.ClearSelection();largeSelection=area;grid.Invalidate();QueueStatus();return;}
   // Hidden rows are left unselected; layout is suspended while each visible cell is toggled and
   // resumed even if one fails.
   grid.SuspendLayout();try{grid.ClearSelection();for(int row=area.Top;row<=area.Bottom;row++) if(!hiddenRows.Contains(row)) for(int column=area.Left;column<=area.Right;column++) grid[column,row].Selected=true;}
   finally{grid.ResumeLayout();}QueueStatus();}
  /// <summary>
  /// Union merges stored and spilled keys without duplicates; unlike ContainsData, stored cells
  /// with empty text are included.
  /// </summary>
  IEnumerable<int> UsedKeyboardCells(){return sheet.Cells.Keys.Union(calculator.SpillKeys(sheet)).Where(key=>!hiddenRows.Contains(key/Book.Columns));}
  /// <summary>
  /// Row and column maxima are taken separately, so the end can be an empty cell; cells at row 2
  /// column 5 and row 9 column 1 give row 9 column 5. With no used cells it falls back to the first
  /// visible row.
  /// </summary>
  int UsedEnd(){var keys=UsedKeyboardCells().ToList();return keys.Count==0?Book.Key(NearestVisibleRow(0,1),0):Book.Key(keys.Max(key=>key/Book.Columns),keys.Max(key=>key%Book.Columns));}
  /// <summary>
  /// Selects the bounding rectangle of all used cells in visible rows; with none it just re-enters
  /// the current cell.
  /// </summary>
  void SelectUsedByKeys(){var keys=UsedKeyboardCells().ToList();if(keys.Count==0){Go(CurrentKey);return;}SelectKeyboardArea(new CellArea(Book.Key(keys.Min(key=>key/Book.Columns),keys.Min(key=>key%Book.Columns)),Book.Key(keys.Max(key=>key/Book.Columns),keys.Max(key=>key%Book.Columns))));}
  /// <summary>
  /// Out-of-range indexes are ignored, so switching does not wrap around at the first or last
  /// sheet.
  /// </summary>
  void SwitchSheetByKeys(int offset){int index=book.Sheets.IndexOf(sheet)+offset;if(index>=0 && index<book.Sheets.Count) SelectSheet(book.Sheets[index]);}
  /// <summary>
  /// The pending edit is committed first; the cell's other settings are kept by copying it, the
  /// date is stored as invariant yyyy-MM-dd text and shown as dd.MM.yyyy.
  /// </summary>
  void InsertTodayByKeys(){FinishEdit();int key=CurrentKey;Cell edited=sheet.Read(key).Copy();edited.Text=DateTime.Today.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);edited.Format="dd.MM.yyyy";ApplyCells(new Dictionary<int,Cell>{{key,edited}});}
  /// <summary>
  /// Tries the cells above first, then those to the left, and writes a SUM over the run of numeric
  /// values that ends next to the active cell.
  /// </summary>
  void AutoSumByKeys(){FinishEdit();int current=CurrentKey;
   foreach(Keys direction in new[]{Keys.Up,Keys.Left}){int target=PhysicalPrevious(current,direction);double value;
    // A run starts only on a numeric, visible neighbour and grows while predecessors stay numeric
    // and visible; a hidden row ends it.
    if(target>=0 && !hiddenRows.Contains(target/Book.Columns) && TryNumericValue(calculator.Value(sheet,target),out value)){int first=target;
     for(int predecessor=PhysicalPrevious(target,direction);predecessor>=0 && !hiddenRows.Contains(predecessor/Book.Columns) && TryNumericValue(calculator.Value(sheet,predecessor),out value);predecessor=PhysicalPrevious(predecessor,direction))first=predecessor;
     bool error;
     // E.g. active cell in row 6 with numbers in rows 2 to 5 of the same column gives =SUM over
     // rows 2 to 5; the error flag is not read.
     WriteCommandCell(current,"=SUM("+Book.Address(first)+":"+Book.Address(target)+")",out error);
     return;}}
   throw new InvalidOperationException("AutoSumme benötigt direkt oberhalb oder links der aktiven Zelle Zahlen.");}
  /// <summary>
  /// Unlike Step, this does not skip hidden rows; Up returns -1 on row 0, and any other direction
  /// moves left with -1 on column 0.
  /// </summary>
  static int PhysicalPrevious(int key,Keys direction){if(direction==Keys.Up)return key>=Book.Columns?key-Book.Columns:-1;return key%Book.Columns>0?key-1:-1;}
  /// <summary>
  /// Escape closes the dialog through KeyPreview, and selecting zero characters when it is shown
  /// keeps the help text from appearing all selected.
  /// </summary>
  void ShowShortcuts(){using(Form dialog=new Form{Text="Tastenkürzel",ClientSize=new Size(620,480),MinimumSize=new Size(480,350),StartPosition=FormStartPosition.CenterParent,ShowInTaskbar=false,Font=cellFont,Icon=Icon}){TextBox help=new TextBox{ReadOnly=true,Multiline=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,BackColor=FoxTheme.Surface,ForeColor=Ink,AccessibleName="Liste der Tastenkürzel",Text=string.Join(Environment.NewLine,new[]{
   "NAVIGATION UND AUSWAHL",
   "Pfeile · Tab · Eingabe — zwischen Zellen wechseln",
   "Strg+Pfeil — zum Datenrand · Umschalt erweitert die Auswahl",
   "Pos1 — Zeilenanfang",
   "Strg+Pos1 / Strg+Ende — Blattanfang / letzte benutzte Zelle",
   "Strg+Bild auf / Bild ab — Tabellenblatt wechseln",
   "Alt+Bild auf / Bild ab — horizontal blättern",
   "Strg+G / F5 — Zelladresse eingeben",
   "Strg+A — benutzten Bereich markieren",
   "Strg+Leertaste / Umschalt+Leertaste — Spalte / Zeile",
   "",
   "BEARBEITEN",
   "F2 — Zelle bearbeiten · Esc — Eingabe abbrechen",
   "F4 im Editor — absolute und relative Formelreferenz wechseln",
   "Alt+Enter — Zeilenumbruch in der Zelle",
   "Strg+Enter — aktuelle Eingabe auf Auswahl anwenden",
   "Entf / Backspace — markierte Zellinhalte leeren",
   "Strg+C / X / V — kopieren / ausschneiden / einfügen",
   "Strg+Umschalt+V — nur Werte einfügen · Strg+Alt+V — Einfügeoptionen",
   "Strg+D / R — nach unten / rechts ausfüllen",
   "Strg+Z / Y — rückgängig / wiederholen",
   "Strg+F / Umschalt+F5 — suchen · Strg+H — ersetzen",
   "Strg+B — fett · Strg+I — kursiv · Strg+U — unterstreichen · Strg+5 — durchstreichen",
   "Strg+1 — Zahlenformat",
   "Alt+= — AutoSumme · F9 — neu berechnen",
   "Strg++ / Strg+- — Zeile oder Spalte einfügen / löschen",
   "Strg+; — heutiges Datum",
   "Strg+Umschalt+1 / 3 / 5 — Zahlen- / Datums- / Prozentformat",
   "",
   "DATEI UND WERKZEUGE",
   "Strg+N / O / S — neu / öffnen / speichern",
   "Strg+Umschalt+S / F12 — speichern unter",
   "Strg+K — Befehlsleiste · Strg+Umschalt+K — Befehlsfenster",
   "Strg+Umschalt+L — Filter",
   "Umschalt+F11 — Tabellenblatt hinzufügen",
   "F1 — diese Übersicht"})};dialog.Controls.Add(help);dialog.KeyPreview=true;dialog.KeyDown+=(sender,e)=>{if(e.KeyCode==Keys.Escape)dialog.Close();};dialog.Shown+=(sender,e)=>help.Select(0,0);UiLanguage.Show(dialog,this);}}
  /// <summary>
  /// Each language option is added at the index of its language, followed by a separator and the
  /// settings item; UpdateLanguagePicker relies on that order. The copy in language gives each
  /// Click handler its own index.
  /// </summary>
  ToolStrip BuildLanguagePicker(){ToolStrip picker=new ToolStrip{Dock=DockStyle.Fill,GripStyle=ToolStripGripStyle.Hidden,BackColor=Paper,ForeColor=Ink,Font=cellFont,Margin=Padding.Empty,Padding=new Padding(0,0,10,0),ImageScalingSize=new Size(25,16),CanOverflow=false};languageMenu=new ToolStripDropDownButton{Name="LanguageMenu",Alignment=ToolStripItemAlignment.Right,DisplayStyle=ToolStripItemDisplayStyle.ImageAndText,Overflow=ToolStripItemOverflow.Never};for(int index=0;index<UiLanguage.Names.Length;index++){int language=index;ToolStripMenuItem option=new ToolStripMenuItem(UiLanguage.Names[index],LanguageFlags.Get(index)){Name="Language_"+UiLanguage.Codes[index]};option.Click+=(sender,e)=>Guard(()=>ChangeInterfaceLanguage(language));languageMenu.DropDownItems.Add(option);}languageMenu.DropDownItems.Add(new ToolStripSeparator());AddMenuItem(languageMenu,"Einstellungen","",ShowLanguageSettings).Name="OpenSettings";picker.Items.Add(languageMenu);UpdateLanguagePicker();return picker;}
  /// <summary>
  /// Shows the current language's name and flag on the button and checks only its option in the
  /// drop-down.
  /// </summary>
  void UpdateLanguagePicker(){int language=UiLanguage.Current;languageMenu.Text=UiLanguage.Names[language];languageMenu.Image=LanguageFlags.Get(language);languageMenu.AccessibleName=UiLanguage.Text("Sprachauswahl");languageMenu.ToolTipText=UiLanguage.Text("Sprachauswahl")+" (Ctrl+Alt+L)";for(int index=0;index<UiLanguage.Names.Length;index++)((ToolStripMenuItem)languageMenu.DropDownItems[index]).Checked=index==language;}
  /// <summary>
  /// Picking the active language does nothing; otherwise the open edit is finished before the
  /// choice is saved and the interface is switched.
  /// </summary>
  void ChangeInterfaceLanguage(int index){if(index==UiLanguage.Current)return;FinishEdit();UiLanguage.Save(index,UiLanguage.SettingsFile);ApplyInterfaceLanguage();}

  /// <summary>
  /// The stored usage count is reloaded only when the date changes, so the count restarts with each
  /// new day.
  /// </summary>
  void SyncDemoDay(){DateTime today=DateTime.Today;if(demoDay==today)return;demoDay=today;demoCommandsUsed=License.UsedToday(DemoUsagePath,today);}
  /// <summary>
  /// Sets up the badge once and fills its text at once; a click opens the licence dialog through
  /// Guard.
  /// </summary>
  Control BuildDemoBadge(){demoBadge.Name="DemoBadge";demoBadge.AutoSize=true;demoBadge.Anchor=AnchorStyles.Right;demoBadge.Margin=new Padding(8,0,12,0);
   demoBadge.Font=new Font("Segoe UI Semibold",9);demoBadge.LinkColor=demoBadge.ActiveLinkColor=FoxTheme.Copper;demoBadge.VisitedLinkColor=FoxTheme.Copper;
   demoBadge.LinkBehavior=LinkBehavior.HoverUnderline;demoBadge.BackColor=Paper;
   demoBadge.LinkClicked+=(sender,e)=>Guard(ShowLicenseDialog);RefreshDemoBadge();return demoBadge;}
  /// <summary>
  /// Returns early while proMenu has not been created.
  /// </summary>
  void RefreshEdition(){if(proMenu==null)return;proMenu.Text=License.Pro?"Pro":"Pro 🔒";
   proMenu.ToolTipText=UiLanguage.Text(License.Pro?"Dashboards und Kennzahlen":"Nur in wellavel Pro");}
  /// <summary>
  /// The badge is visible only without a full licence, and its accessible name copies its text.
  /// </summary>
  void RefreshDemoBadge(){demoBadge.Visible=!License.Full;demoBadge.Text=UiLanguage.Text(License.DemoBuild
   ?"DEMO · Vollversion kaufen":"Nicht aktiviert · Lizenz eingeben");AccessibilityName(demoBadge);}
  static void AccessibilityName(Control control){control.AccessibleName=control.Text;}
  /// <summary>
  /// Only checks the limit and throws once the day's count reaches License.DemoCommands; raising
  /// the count is CountDemoCommand's job.
  /// </summary>
  void CheckDemoCommand(){if(License.Full)return;SyncDemoDay();if(demoCommandsUsed>=License.DemoCommands)
   throw new DemoLimitException(string.Format(UiLanguage.Text(License.DemoBuild
    ?"Die Demo erlaubt {0} Befehle pro Tag. Mit der Vollversion arbeitest du unbegrenzt weiter; morgen stehen wieder {0} Befehle bereit."
    :"Ohne Lizenz sind {0} Befehle pro Tag möglich. Gib deinen Lizenzschlüssel ein, um unbegrenzt weiterzuarbeiten."),License.DemoCommands));}
  /// <summary>
  /// Each counted command is written to the usage file at once, together with its day.
  /// </summary>
  void CountDemoCommand(){if(License.Full)return;SyncDemoDay();demoCommandsUsed++;License.SaveUsage(DemoUsagePath,demoDay,demoCommandsUsed);}
  /// <summary>
  /// The remaining count is clamped at zero; with a full licence the text is empty.
  /// </summary>
  string DemoCommandsLeft(){if(License.Full)return"";SyncDemoDay();return string.Format(UiLanguage.Text("Demo: heute noch {0} von {1} Befehlen"),Math.Max(0,License.DemoCommands-demoCommandsUsed),License.DemoCommands);}
  /// <summary>
  /// The message differs for holders of a full Standard licence and for demo users.
  /// </summary>
  void RequirePro(){if(License.Pro)return;throw new DemoLimitException(UiLanguage.Text(License.Full?
   "Dashboards gehören zu wellavel Pro. Mit einem Pro-Schlüssel schaltest du die Dashboard-Galerie und die Kennzahlen-Ansichten frei; deine Standard-Lizenz bleibt gültig, bis du den Pro-Schlüssel eingibst."
   :"Dashboards gehören zu wellavel Pro. Die Demo zeigt die Funktionen von wellavel Standard."),true);}
  /// <summary>
  /// Without a full licence, a book that already has License.DemoSheets sheets blocks another.
  /// </summary>
  void CheckDemoSheet(){if(License.Full||book.Sheets.Count<License.DemoSheets)return;throw new DemoLimitException(UiLanguage.Text(
   "Die Demo arbeitet mit einem Tabellenblatt. Schalte die Vollversion frei, um weitere Blätter anzulegen."));}
 }
}
