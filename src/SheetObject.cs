/*
 * Describes one object on a sheet over a rectangle of cell keys from Start to End, with a kind, a
 * name, Settings text and an Option number. Valid checks that the rectangle lies inside the book's
 * bounds, then applies the rules for each kind, using PivotFields for pivot settings. Contains
 * tests whether a cell key lies in the rectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace wellavel{
 public sealed class SheetObject{
  public SheetObjectKind Kind {get;set;}
  public string Name {get;set;}
  public int Start {get;set;}
  public int End {get;set;}
  public string Settings {get;set;}
  public int Option {get;set;}
  internal SheetObject Copy(){return (SheetObject)MemberwiseClone();}
  /// <summary>
  /// This is an inclusive rectangle test on row key/Book.Columns and column key%Book.Columns.
  /// </summary>
  internal bool Contains(int key){return key/Book.Columns>=Start/Book.Columns&&key/Book.Columns<=End/Book.Columns&&key%Book.Columns>=Start%Book.Columns&&key%Book.Columns<=End%Book.Columns;}
  internal bool HasFormulaName{get{return Kind==SheetObjectKind.NamedRange||Kind==SheetObjectKind.Table;}}
  /// <summary>
  /// An empty Settings splits into a single empty choice, and Valid rejects that for lists.
  /// </summary>
  internal string[] Choices{get{return Settings.Split('\n');}}
  internal static bool ValidFormulaName(string name){
   // A name must start with a letter or underscore and must not be letters followed by digits,
   // such as AB12, or TRUE, FALSE, R or C in any case.
   return System.Text.RegularExpressions.Regex.IsMatch(name,"^[A-Za-z_][A-Za-z0-9_.]*$")&&!System.Text.RegularExpressions.Regex.IsMatch(name,"^[A-Za-z]+[0-9]+$|^(TRUE|FALSE|R|C)$",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
  }
  internal bool Valid(){
   // The column check rejects an end column left of the start column, which End>=Start alone
   // allows when End is on a later row.
   if(!Enum.IsDefined(typeof(SheetObjectKind),Kind)||string.IsNullOrWhiteSpace(Name)||Name.Length>60||Settings==null||Settings.Length>4096||Start<0||End>=Book.Rows*Book.Columns||End<Start||End%Book.Columns<Start%Book.Columns)return false;
   if(HasFormulaName&&!ValidFormulaName(Name))return false;
   if(Kind==SheetObjectKind.Table||Kind==SheetObjectKind.Chart||Kind==SheetObjectKind.Pivot){
    // Tables, charts and pivots need at least two rows. A table that passes this check falls
    // through to the final return true.
    if(Start/Book.Columns==End/Book.Columns)return false;int columns=End%Book.Columns-Start%Book.Columns+1;
    // A chart needs 2 to 9 columns and at most 501 rows.
    if(Kind==SheetObjectKind.Chart)return columns>=2&&columns<=9&&End/Book.Columns-Start/Book.Columns<=500&&Option>=0&&Option<=2;
    if(Kind==SheetObjectKind.Pivot)return columns*(long)(End/Book.Columns-Start/Book.Columns+1)<=100000&&Option>=0&&Option<5&&PivotFields(columns)!=null;
   }
   if(Kind==SheetObjectKind.List){
    var choices=Choices;
    return choices.Length<=100&&Array.TrueForAll(choices,value=>!string.IsNullOrWhiteSpace(value)&&!value.StartsWith("="))&&choices.Distinct(StringComparer.OrdinalIgnoreCase).Count()==choices.Length;
   }
   // Option 0 needs non-blank text, and option 1 needs a finite number in invariant format, such
   // as 2.5; any other option fails.
   if(Kind==SheetObjectKind.Highlight){double number;return Option==0?!string.IsNullOrWhiteSpace(Settings):Option==1&&double.TryParse(Settings,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out number)&&!double.IsNaN(number)&&!double.IsInfinity(number);}
   return true;
  }
  internal int[] PivotFields(int columns){
   // Settings holds two or six comma-separated integers. The first two must be in 1..columns, the
   // third and fourth in 0..columns, the fifth in 0..4 and the sixth in 0..1. With three columns,
   // "2,3" gives [2,3,0,0,0,0].
   var parts=Settings.Split(',');var result=new int[6];
   if(parts.Length!=2&&parts.Length!=result.Length)return null;
   for(int i=0;i<parts.Length;i++){int low=i<2?1:0,high=i<=3?columns:i==4?4:1;if(!int.TryParse(parts[i],System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out result[i])||result[i]<low||result[i]>high)return null;}
   return result;
  }
 }
}
