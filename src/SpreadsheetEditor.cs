using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
namespace wellavel{
 sealed class SpreadsheetCell:DataGridViewTextBoxCell{
  // Mono's text box cell keeps its own editor in this private field and shows it in place of the
  // one EditType made. .NET has no such field.
  static readonly FieldInfo ownEditor=typeof(DataGridViewTextBoxCell).GetField("editingControl",BindingFlags.Instance|BindingFlags.NonPublic);
  public override Type EditType{get{return typeof(SpreadsheetEditor);}}
  public override void InitializeEditingControl(int rowIndex,object initialFormattedValue,DataGridViewCellStyle dataGridViewCellStyle){
   // Handed the grid's SpreadsheetEditor, Mono's cell keeps that one.
   if(ownEditor!=null&&DataGridView!=null&&DataGridView.EditingControl is SpreadsheetEditor)ownEditor.SetValue(this,DataGridView.EditingControl);
   base.InitializeEditingControl(rowIndex,initialFormattedValue,dataGridViewCellStyle);
  }
  public override bool Displayed{get{
   // Mono never sets Displayed, so there the cell's display rectangle must overlap the grid.
   if(base.Displayed)return true;
   if(DataGridView==null||RowIndex<0)return false;
   var shown=Rectangle.Intersect(DataGridView.ClientRectangle,DataGridView.GetCellDisplayRectangle(ColumnIndex,RowIndex,false));
   return shown.Width>0&&shown.Height>0;
  }}
 }
 sealed class SpreadsheetEditor:DataGridViewTextBoxEditingControl{
  public SpreadsheetEditor(){Multiline=true;WordWrap=false;}
  protected override bool ProcessCmdKey(ref Message message,Keys key){
   var grid=EditingControlDataGridView as Grid;
   // The grid's EditorShortcut handles a key first. Base handling runs only when there is no
   // shortcut or it returns false.
   return grid!=null&&grid.EditorShortcut!=null&&grid.EditorShortcut(this,key)||base.ProcessCmdKey(ref message,key);
  }
  public override bool EditingControlWantsInputKey(Keys keyData,bool dataGridViewWantsInputKey){
   // Alt+Enter, Ctrl+Enter and F4 stay with the editor. Every other Enter combination goes back to
   // the grid.
   if(keyData==(Keys.Alt|Keys.Return)||keyData==(Keys.Control|Keys.Return)||keyData==Keys.F4)return true;
   if((keyData&Keys.KeyCode)==Keys.Return)return false;
   return base.EditingControlWantsInputKey(keyData,dataGridViewWantsInputKey);
  }
 }
}
