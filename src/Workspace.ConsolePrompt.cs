/*
 * Interprets one line typed into the workspace console and runs it against the active sheet.
 * ExecutePrompt normalizes the text and tries the recognizers in a fixed order, returning the
 * reply of the first one that matches: help, sheet commands, analyst, recipe, dashboard and report
 * commands, data commands, new sheet, undo and redo, navigation, formulas, cell writes and then
 * the filter phrases. Failures either throw InvalidOperationException with a German message or set
 * the error flag and return a hint. The helpers below resolve column names, strip quotes, parse
 * semicolon lists and cell ranges, and format formula results for the reply.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using ExcelDataReader;
namespace wellavel {
  internal sealed partial class Workspace:Form {
    /// <summary>
    /// Returns the reply text shown to the user. The out flag error marks a reply that reports a
    /// problem, and preview marks a dry run. Because the recognizers are tried in order, an earlier
    /// pattern wins whenever two of them could match the same prompt.
    /// </summary>
    string ExecutePrompt(string prompt,out bool error,out bool preview) {
      error=false;
      var originalPrompt=prompt.Trim();
      prompt=LocalizedCommands.Normalize(originalPrompt);
      preview=ShortWorkbookFill.Match(prompt).Groups["preview"].Success;
      // The German reply is a fixed cheat sheet. Every other UI language gets the first 12
      // non-formula library examples, one per line, each written as "Name · Prompt".
      if(Regex.IsMatch(prompt,@"^(?:help|hilfe|ayuda|सहायता|βοήθεια|functions|funktionen|befehle|was\s+kann\s+ich\s+tun\??)$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant))return UiLanguage.Current==UiLanguage.German
        ? "Links findest du die Befehlsbibliothek. Suche nach einer Funktion oder einer Aufgabe und übernimm das Beispiel in die Eingabe.\r\nBerechnen: =SUM(B2:B20)\r\nFormel speichern: D2 = SUM(B2:B20)\r\nZelle füllen: Schreibe 1 in A1\r\nSammelbefehl: alle: Prüfer=G.A.; Datum=7.1.2027\r\nVorschau: alle?: Prüfer=G.A.\r\nZeilen filtern: filter B=Offen · filter Betrag > 100\r\nVorhandene Zeilen sortieren: sortiere A1:D200 nach Betrag absteigend\r\nBlattobjekte: blattobjekte · benenne B2:B20 als Umsatz\r\nTab übernimmt den Vorschlag. Enter führt den Befehl aus.\r\nBlatt wechseln: blatt Auswertung · Zelle markieren: zu B12\r\nStrg+F öffnet die Suche. ↑ und ↓ blättern durch deine Befehle."
        : string.Join(Environment.NewLine,CommandExamples.All().Where(item=>!item.IsFormula).Take(12).Select(item=>item.Name+" · "+item.Prompt));
      var sheetCommand=RunSheetCommand(prompt,out error);if(sheetCommand!=null)return sheetCommand;
      // The ?? chain stops at the first recognizer that returns non-null, so analyst commands take
      // precedence over recipe, dashboard and report commands.
      var analystCommand=RunAnalystCommand(prompt)??RunRecipeCommand(prompt)??RunDashboardCommand(prompt)??RunReportCommand(prompt);if(analystCommand!=null)return analystCommand;
      var dataCommand=RunDataCommand(prompt,out preview);if(dataCommand!=null)return dataCommand;
      // For a bare "neu" the name group is empty, so MakeSheet receives an empty string after
      // Unquote.
      var newSheet=Regex.Match(prompt,@"^neu(?:\s+(?<name>.+))?$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
      if(newSheet.Success) {
        FinishEdit();
        var item=MakeSheet(Unquote(newSheet.Groups["name"].Value));InsertSheet(item);return "Blatt „"+item.Name+"“ erstellt.";
      }
      if(Regex.IsMatch(prompt,@"^(?:rückgängig|undo|wiederholen|redo)$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)) {
        FinishEdit();bool forward=Regex.IsMatch(prompt,@"^(?:wiederholen|redo)$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
        // The history is checked before RunHistory runs, so an empty undo or redo stack gives a
        // message instead of an action.
        if(forward?!history.CanRedo:!history.CanUndo)return forward?"Kein Schritt zum Wiederholen.":"Kein Schritt zum Rückgängigmachen.";
        RunHistory(forward);return forward?"Schritt wiederholt.":"Letzten Schritt rückgängig gemacht.";
      }
      var navigate=NavigateCell.Match(prompt);
      if(navigate.Success) {
        FinishEdit();var targetKey=CommandCell(navigate.Groups["cell"].Value);
        // Cell keys are divided by Book.Columns to get the row index. A target on a row hidden by
        // a filter is refused rather than selected.
        if(hiddenRows.Contains(targetKey/Book.Columns))throw new InvalidOperationException("Die Zielzeile ist ausgeblendet. Gib zuerst „Zeilenfilter löschen“ ein.");
        Go(targetKey);return "Zelle "+Book.Address(targetKey)+" markiert.";
      }
      var openSheet=NavigateSheet.Match(prompt);
      if(openSheet.Success) {
        var name=Unquote(openSheet.Groups["sheet"].Value);var target=book.Find(name);if(target==null)throw new InvalidOperationException("Das Blatt „"+name+"“ wurde nicht gefunden.");
        SelectSheet(target);return "Aktives Blatt: "+target.Name;
      }
      // A prompt is treated as a formula if it starts with "=" or looks like a function call such
      // as "SUM(B2:B20)". In the second case "=" is prepended before ConsoleFormula.Normalize and
      // evaluation.
      if(prompt.StartsWith("=")||Regex.IsMatch(prompt,@"^[\p{L}_][\p{L}0-9_.]*\s*\(")) {
        FinishEdit();var value=calculator.Evaluate(sheet,ConsoleFormula.Normalize(prompt.StartsWith("=")?prompt:"="+prompt));
        // A FormulaError result sets error and adds the German hint for its code, for example
        // "#DIV/0! · Der Divisor ist null…".
        if(value is FormulaError evaluationError){error=true;return evaluationError.Message+" · "+FormulaHint(evaluationError.Message);}
        return FormatCommandValue(value);
      }
      // Accepts "D2 = SUM(B2:B20)" or "set $D$2 = 5". Leading "=" characters on the right are
      // trimmed and exactly one is added back, so "D2 = =A1" also stores "=A1".
      var direct=Regex.Match(prompt,@"^(?:set\s+)?(?<cell>\$?[A-Za-z]{1,3}\$?[0-9]{1,6})\s*=\s*(?<formula>.+)$",RegexOptions.IgnoreCase);
      if(direct.Success)return WriteCommandCell(CommandCell(direct.Groups["cell"].Value),"="+direct.Groups["formula"].Value.TrimStart('='),out error);
      if(Regex.IsMatch(prompt,@"^(?:alle\s+filter\s+der\s+arbeitsmappe\s+(?:aufheben|löschen)|clear\s+all\s+(?:workbook\s+filters|filters\s+in\s+the\s+workbook))$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)) {
        ClearWorkbookFilters();return "Alle Filter der Arbeitsmappe wurden aufgehoben.";
      }
      if(Regex.IsMatch(prompt,@"^filter\s+aus$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)) {
        ClearFilter();return "Alle Filter dieses Blatts aufgehoben.";
      }
      // The column is either a quoted name or a token without "=" or whitespace. After it comes
      // either "= value" or "leer" / "nicht leer".
      var directFilter=Regex.Match(prompt,@"^filter\s+(?<column>(?:\""[^\""]*\""|„[^“]*“|“[^”]*”|'[^']*')|[^=\s]+)\s*(?:=\s*(?<value>.+)|\s+(?<blank>nicht\s+leer|leer))$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
      if(directFilter.Success) {
        FinishEdit();var column=ResolveFilterColumn(directFilter.Groups["column"].Value);var value=Unquote(directFilter.Groups["value"].Value);
        // "filter B=Offen" gives Equal with the text "Offen". A value that unquotes to nothing,
        // such as `""`, becomes a Blank filter. "nicht leer" gives NotBlank.
        var kind=directFilter.Groups["blank"].Success?(Regex.IsMatch(directFilter.Groups["blank"].Value,@"^nicht",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)?FilterKind.NotBlank:FilterKind.Blank):value.Length==0?FilterKind.Blank:FilterKind.Equal;
        SetFilter(column,new RowFilter{Kind=kind,Text=value});return "Filter in Spalte "+Book.Column(column)+" gesetzt · "+hiddenRows.Count.ToString("N0")+(hiddenRows.Count==1?" Zeile ausgeblendet.":" Zeilen ausgeblendet.");
      }
      var emptyFilter=Regex.Match(prompt,@"^filtere?\s+(?:nur\s+)?(?<neg>nicht\s+)?leere\s+zellen(?:\s+in\s+spalte\s+(?<column>.+))?$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
      // The English form is tried only when the German phrase fails. Both forms fill the same neg
      // and column groups.
      if(!emptyFilter.Success)emptyFilter=Regex.Match(prompt,@"^filter\s+(?<neg>non[- ]|not\s+)?(?:blank|empty)\s+(?:cells|rows)(?:\s+in\s+column\s+(?<column>.+))?$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
      if(emptyFilter.Success) {
        // Without an explicit column the filter applies to the column of the active cell, taken as
        // CurrentKey modulo Book.Columns.
        FinishEdit();var column=emptyFilter.Groups["column"].Success?ResolveFilterColumn(emptyFilter.Groups["column"].Value):CurrentKey%Book.Columns;var negative=emptyFilter.Groups["neg"].Success;
        SetFilter(column,new RowFilter{Kind=negative?FilterKind.NotBlank:FilterKind.Blank});return "Spalte "+Book.Column(column)+": "+(negative?"nicht leere":"leere")+" Zellen.";
      }
      var clearGerman=Regex.IsMatch(prompt,@"^(?:(?:alle\s+)?(?:zeilen)?filter(?:\s+dieses\s+blatts)?\s+(?:löschen|aufheben|entfernen)|zeige\s+alle\s+zeilen)$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
      if(clearGerman||Regex.IsMatch(prompt,@"^(?:clear|remove)\s+(?:(?:the|all)\s+)?(?:row\s+)?filters?$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)) {
        // Removing the sheet's entry from filters drops every column filter on this sheet at once.
        // ApplyFilter then redraws the visible rows. The reply language follows whichever pattern
        // matched.
        FinishEdit();filters.Remove(sheet);ApplyFilter();return clearGerman?"Alle Zeilen werden angezeigt.":"Filter cleared.";
      }
      // FilterPrompt is tried first. Only if it fails is GermanFilter tried, and the german flag
      // then picks the reply language.
      var matchFilter=FilterPrompt.Match(prompt);bool german=!matchFilter.Success;if(german)matchFilter=GermanFilter.Match(prompt);
      if(!matchFilter.Success){
        // Suggestions are looked up with the raw trimmed text rather than the normalized one.
        error=true;var hint=CommandExamples.Suggest(originalPrompt);
        return "Befehl nicht erkannt. "+(hint==null?"Wähle links ein Beispiel oder gib „hilfe“ ein.":"Passendes Beispiel: "+hint.Prompt);
      }
      // Quoted empty text such as `""` unquotes to an empty string and is reported instead of
      // creating a filter that matches everything.
      var text=Unquote(matchFilter.Groups["text"].Value);if(text.Length==0){error=true;return "Gib einen Wert oder Text zum Filtern ein.";}
      FinishEdit();
      // An optional column group chooses the column. Otherwise the active cell's column is
      // filtered with a Contains rule.
      var col=matchFilter.Groups["column"].Success?ResolveFilterColumn(matchFilter.Groups["column"].Value):CurrentKey%Book.Columns;
      SetFilter(col,new RowFilter{Kind=FilterKind.Contains,Text=text});
      return german
        ?"Spalte "+Book.Column(col)+" enthält „"+text+"“. "+hiddenRows.Count.ToString("N0")+" ausgeblendet."
        :"Column "+Book.Column(col)+" contains “"+text+"”. "+hiddenRows.Count.ToString("N0")+(hiddenRows.Count==1?" row hidden.":" rows hidden.");
    }
    /// <summary>
    /// Convenience overload for callers that need only the reply; both flags are discarded.
    /// </summary>
    string ExecutePrompt(string prompt) {bool error,preview;return ExecutePrompt(prompt,out error,out preview);}
    /// <summary>
    /// Maps a formula error code to a German hint. Any unlisted code gets the generic advice to
    /// compare against a library example.
    /// </summary>
    static string FormulaHint(string code) {
      switch(code){
        case "#NAME?":return "Prüfe den Funktionsnamen oder benannten Bereich. Die Bibliothek zeigt die unterstützten Namen.";
        case "#FORMULA!":return "Prüfe Klammern und Anführungszeichen. Trenne Funktionsargumente mit Kommas oder nutze durchgehend die deutsche Schreibweise mit Semikolons.";
        case "#DIV/0!":return "Der Divisor ist null oder die referenzierte Zelle ist leer.";
        case "#REF!":return "Prüfe Zelladressen, Bereiche und Blattnamen.";
        case "#N/A":return "Die Suche hat keinen passenden Wert gefunden oder die Formel gibt absichtlich #N/A zurück.";
        case "#VALUE!":return "Prüfe die Argumente und ob die Formel Zahlen, Text oder gleich große Bereiche erwartet.";
        case "#SPILL!":return "Der Ergebnisbereich ist belegt oder reicht über den Blattrand.";
        default:return "Prüfe die Argumente anhand eines Beispiels in der Bibliothek.";
      }
    }
    /// <summary>
    /// A null scalar is shown as "0". Arrays get a "rows × columns" header followed by at most 8
    /// rows and 6 columns, with null elements shown as 0. A 10 × 3 array prints 8 rows and then a
    /// "…" line.
    /// </summary>
    static string FormatCommandValue(object value) {
      var array=value as FormulaArray;
      if(array==null)return value==null?"0":Calculator.ScalarText(value);
      var rows=Enumerable.Range(0,Math.Min(array.Rows,8)).Select(row=>string.Join("    │    ",Enumerable.Range(0,Math.Min(array.Columns,6)).Select(col=>Calculator.ScalarText(array[row,col]??0d))));
      return array.Rows.ToString()+" × "+array.Columns.ToString()+Environment.NewLine+string.Join(Environment.NewLine,rows)+(array.Rows>8||array.Columns>6?Environment.NewLine+"…":"");
    }
    /// <summary>
    /// Returns a zero-based column index. An unquoted 1–3 letter name is read as a column letter
    /// through the address of row 1. A quoted name skips that step, so a header literally named
    /// "AB" can be reached by quoting it.
    /// </summary>
    int ResolveFilterColumn(string name) {
      var original=name.Trim();name=Unquote(original);
      int letterKey;if(name==original&&Regex.IsMatch(name,@"^\$?[A-Za-z]{1,3}$")&&Book.TryAddress(name+"1",out letterKey))return letterKey%Book.Columns;
      // The header row is the lowest row index among cells with non-empty text. If the sheet has
      // no such cell, DefaultIfEmpty yields -1 and header matching is skipped.
      var first=Enumerable.Min(sheet.Cells.Where(p=>p.Value.Text.Length>0).Select(p=>p.Key/Book.Columns).DefaultIfEmpty(-1));
      if(first>=0){
        // Header text is compared case-insensitively against the trimmed display value of each
        // column in that row. Two equal headers are ambiguous and throw instead of picking one.
        var exact=Enumerable.Range(0,Book.Columns).Where(column=>string.Equals(calculator.Display(sheet,Book.Key(first,column)).Trim(),name,StringComparison.OrdinalIgnoreCase)).ToList();
        if(exact.Count==1)return exact[0];if(exact.Count>1)throw new InvalidOperationException("Diese Überschrift kommt mehrfach vor. Gib den Spaltenbuchstaben ein.");
      }
      throw new InvalidOperationException("Column “"+name+"” wasn’t found. Use a column letter or a header from the first populated row.");
    }
    /// <summary>
    /// Trims the value, then removes one surrounding pair of quotes only when the opening and
    /// closing marks form a known pair: straight double, straight single, „…“, “…” or ‘…’. A lone
    /// quote or a mismatched pair is returned unchanged.
    /// </summary>
    static string Unquote(string value) {
      value=value.Trim();
      if(value.Length>=2&&((value[0]=='"'&&value[value.Length-1]=='"')||(value[0]=='\''&&value[value.Length-1]=='\'')))return value.Substring(1,value.Length-2);
      if(value.Length>=2&&((value[0]=='„'&&value[value.Length-1]=='“')||(value[0]=='“'&&value[value.Length-1]=='”')||(value[0]=='‘'&&value[value.Length-1]=='’')))return value.Substring(1,value.Length-2);
      return value;
    }
    /// <summary>
    /// Tries numeric filters, labeled filters, range sort, replace and duplicate removal in that
    /// order. Anything else goes to RunObjectCommand, whose null result lets ExecutePrompt keep
    /// searching.
    /// </summary>
    string RunDataCommand(string prompt,out bool preview) {
      preview=false;
      var numberFilter=NumberFilter.Match(prompt);
      if(numberFilter.Success) {
        var operation=numberFilter.Groups["operator"].Value;var valueText=Unquote(numberFilter.Groups["value"].Value);var rule=new RowFilter{Text=valueText};
        switch(operation){
          case ">":rule.Kind=FilterKind.Greater;break;
          case ">=":rule.Kind=FilterKind.GreaterEqual;break;
          case "<":rule.Kind=FilterKind.Less;break;
          case "<=":rule.Kind=FilterKind.LessEqual;break;
          case "=":rule.Kind=FilterKind.Equal;break;
          // Every operator other than those listed, in practice the not-equal form, becomes
          // NotEqual.
          default:rule.Kind=FilterKind.NotEqual;break;
        }
        // The number is parsed only for kinds IsNumberFilter accepts, so a non-numeric value there
        // throws. Other kinds keep only Text.
        if(IsNumberFilter(rule.Kind))rule.Number=CommandFilterNumber(valueText);return ApplyConsoleFilter(numberFilter.Groups["column"].Value,rule);
      }
      // The lookahead keeps "filter rows …" and "filter zeilen …" out of this pattern. Forms:
      // "zwischen 10 und 20", "enthält / beginnt mit / endet mit text", "aus" to clear one column,
      // and "in a; b" for a value list.
      var labeled=System.Text.RegularExpressions.Regex.Match(prompt,@"^filter\s+(?!(?:rows?|zeilen)\s)(?<column>(?:(?:""[^""]*""|„[^“]*“|“[^”]*”|'[^']*')|[^\s<>=!]+))\s+(?:(?<between>zwischen)\s+(?<low>\S+)\s+und\s+(?<high>\S+)|(?<text>enthält|beginnt\s+mit|endet\s+mit)\s+(?<value>.+)|(?<clear>aus)|in\s+(?<values>.+))$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
      if(labeled.Success) {
        var column=labeled.Groups["column"].Value;
        if(labeled.Groups["clear"].Success){FinishEdit();ClearFilterColumn(ResolveFilterColumn(column));return "Filter für „"+Unquote(column)+"“ aufgehoben.";}
        if(labeled.Groups["between"].Success) {
          var low=CommandFilterNumber(labeled.Groups["low"].Value);var high=CommandFilterNumber(labeled.Groups["high"].Value);
          // Equal bounds are allowed. Only a reversed range is rejected.
          if(low>high)throw new InvalidOperationException("Gib zuerst den kleineren Grenzwert ein.");
          return ApplyConsoleFilter(column,new RowFilter{Kind=FilterKind.Between,Number=low,EndNumber=high});
        }
        // The value set ignores case, so "offen" and "Offen" count as one entry.
        if(labeled.Groups["values"].Success)return ApplyConsoleFilter(column,new RowFilter{Kind=FilterKind.Values,Values=new HashSet<string>(ConsoleValues(labeled.Groups["values"].Value),StringComparer.OrdinalIgnoreCase)});
        var operation=labeled.Groups["text"].Value.ToLowerInvariant();var text=Unquote(labeled.Groups["value"].Value);if(text.Length==0)throw new InvalidOperationException("Gib einen Suchtext für den Filter ein.");
        return ApplyConsoleFilter(column,new RowFilter{Text=text,Kind=operation.StartsWith("beginnt")?FilterKind.StartsWith:operation.StartsWith("endet")?FilterKind.EndsWith:FilterKind.Contains});
      }
      var sort=RangeSort.Match(prompt);
      if(sort.Success) {
        FinishEdit();var area=ReadConsoleArea(sort.Groups["area"].Value);var label=Unquote(sort.Groups["column"].Value);
        // The sort column is found by header text in the top row of the area, restricted to the
        // area's own columns.
        var matches=Enumerable.Range(area.Left,area.Right-area.Left+1).Where(c=>string.Equals(calculator.Display(sheet,Book.Key(area.Top,c)).Trim(),label,StringComparison.OrdinalIgnoreCase)).ToArray();
        // Exactly one header match wins. If no header matches and the label looks like letters, it
        // is read as a column letter. Duplicate headers, or a letter outside the area, leave -1 or
        // an out-of-range index, and the next check rejects it.
        int sortColumn=matches.Length==1?matches[0]:matches.Length==0&&Regex.IsMatch(label,@"^[A-Za-z]{1,3}$")&&Book.TryAddress(label+"1",out var direct)?direct%Book.Columns:-1;
        if(sortColumn<area.Left||sortColumn>area.Right)throw new InvalidOperationException("Gib eine eindeutige Überschrift oder einen Spaltenbuchstaben innerhalb des Sortierbereichs ein.");
        // At least two rows are required, because the top row is kept as the header.
        if(area.Bottom<=area.Top)throw new InvalidOperationException("Der Sortierbereich braucht eine Überschrift und Datenzeilen.");
        var descending=string.Equals(sort.Groups["order"].Value,"absteigend",StringComparison.OrdinalIgnoreCase);
        SortArea(area,true,sortColumn,descending);return area+" nach Spalte "+Book.Column(sortColumn)+(descending?" absteigend":" aufsteigend")+" sortiert. Die erste Zeile blieb als Überschrift stehen.";
      }
      var replaceMatch=RangeReplace.Match(prompt);
      if(replaceMatch.Success) {
        // The preview group marks a dry run. The reply then reports how many cells would change
        // and does not apply them.
        FinishEdit();preview=replaceMatch.Groups["preview"].Success;
        var area=ReadConsoleArea(replaceMatch.Groups["area"].Value);
        var options=new SearchOptions{Text=Unquote(replaceMatch.Groups["old"].Value),Replacement=Unquote(replaceMatch.Groups["new"].Value)};
        if(options.Text.Length==0)throw new InvalidOperationException("Der Suchtext darf nicht leer sein.");
        // Only existing cells are considered, and only those in visible rows inside the area. They
        // are visited in ascending key order, which is row by row.
        var targets=sheet.Cells.Keys.Where(key=>!hiddenRows.Contains(key/Book.Columns)&&key/Book.Columns>=area.Top&&key/Book.Columns<=area.Bottom&&key%Book.Columns>=area.Left&&key%Book.Columns<=area.Right).OrderBy(key=>key).Select(key=>Tuple.Create(sheet,key));
        var count=ReplaceSelectedMatches(options,targets,preview);
        return (preview?"Vorschau · ":"")+count.ToString()+(count==1?" Zelle ":" Zellen ")+(preview?"betroffen. Zum Anwenden „ersetze“ ohne ? verwenden.":"geändert.");
      }
      var dedupe=System.Text.RegularExpressions.Regex.Match(prompt,@"^entferne\s+duplikate\s+in\s+(?<area>\$?[A-Za-z]{1,3}\$?[0-9]{1,6}(?::\$?[A-Za-z]{1,3}\$?[0-9]{1,6})?)$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
      if(dedupe.Success) {
        // A single-row area, including a single cell, has no data rows under its header and is
        // refused.
        FinishEdit();var area=ReadConsoleArea(dedupe.Groups["area"].Value);if(area.Top==area.Bottom)throw new InvalidOperationException("Der Bereich braucht eine Überschrift und Datenzeilen.");
        return DeduplicateArea(area).ToString()+" doppelte Zeilen entfernt. Die erste Zeile blieb als Überschrift stehen.";
      }
      return RunObjectCommand(prompt);
    }
    /// <summary>
    /// Shared end step for console filters. The reported hidden count is read after SetFilter has
    /// applied the new rule.
    /// </summary>
    string ApplyConsoleFilter(string column,RowFilter rule) {
      FinishEdit();var index=ResolveFilterColumn(column);SetFilter(index,rule);return "Filter in Spalte "+Book.Column(index)+" gesetzt · "+hiddenRows.Count.ToString("N0")+" Zeilen ausgeblendet.";
    }
    /// <summary>
    /// Throws with a usage example when ParseFilterNumber rejects the text.
    /// </summary>
    static double CommandFilterNumber(string text) {
      double value;return ParseFilterNumber(text,out value)?value:throw new InvalidOperationException("„"+text+"“ ist keine Zahl. Beispiel: filter Betrag > 100");
    }
    static string[] ConsoleValues(string text) {
      // \G anchors each match where the previous one ended, so items must follow each other with
      // nothing skipped. Each item is either a quoted string or a run of characters without
      // semicolons or quotes, followed by ";" or the end of the text.
      var matches=Regex.Matches(text,@"\G\s*(?<value>(?:\""[^\""]*\""|„[^“]*“|“[^”]*”|'[^']*')|[^;\""„“”']+)\s*(?:;|$)").Cast<Match>().ToArray();
      // If the match lengths do not add up to the full text, some characters were left over. A
      // trailing ";" is also refused, so "Offen; Wartet" gives two values while "Offen;" throws.
      if(matches.Length==0||matches.Sum(match=>match.Length)!=text.Length||text.TrimEnd().EndsWith(";"))throw new InvalidOperationException("Trenne Werte mit Semikolon. Beispiel: filter Status in Offen; Wartet");
      return matches.Select(match=>Unquote(match.Groups["value"].Value)).ToArray();
    }
    CellArea ReadConsoleArea(string text) {
      // Splits the text on ":" and uses the first and last parts as the corners, so a single cell
      // such as "B2" becomes a one-cell area.
      var ends=text.Split(':');return new CellArea(CommandCell(ends[0]),CommandCell(ends[ends.Length-1]));
    }
  }
}
