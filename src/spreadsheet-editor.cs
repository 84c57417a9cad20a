using System;
using System.Windows.Forms;
namespace wellavel{
 sealed class SpreadsheetCell:DataGridViewTextBoxCell{
  public override Type EditType{get{return typeof(SpreadsheetEditor);}}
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
