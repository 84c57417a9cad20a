using System;
using System.Collections.Generic;
namespace wellavel{
 static class MergeRanges{
  internal static bool TryParse(string text,out int from,out int to){
   from=to=-1;var parts=(text??"").Split(':');
   // Parts are taken as row from/Book.Columns and column from%Book.Columns. A range needs two
   // addresses, an end column not left of the start, and more than one cell.
   return parts.Length==2&&Book.TryAddress(parts[0],out from)&&Book.TryAddress(parts[1],out to)&&to>=from&&from%Book.Columns<=to%Book.Columns&&from!=to;
  }
  /// <summary>
  /// Every covered cell maps to its range's start key. An overlap, or more than 100000 cells in
  /// all, throws.
  /// </summary>
  internal static Dictionary<int,int> Index(IEnumerable<string> ranges){var result=new Dictionary<int,int>();foreach(var item in ranges){int from,to;if(!TryParse(item,out from,out to))throw new InvalidOperationException("Ungültiger verbundener Zellbereich.");for(var row=from/Book.Columns;row<=to/Book.Columns;row++)for(var col=from%Book.Columns;col<=to%Book.Columns;col++){var key=Book.Key(row,col);if(result.Count>=100000||result.ContainsKey(key))throw new InvalidOperationException("Verbundene Bereiche überschneiden sich oder umfassen zu viele Zellen.");result.Add(key,from);}}return result;}
 }
}
