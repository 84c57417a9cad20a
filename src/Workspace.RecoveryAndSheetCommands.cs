/*
 * Sorts, deduplicates, checkpoints and runs typed commands for the workbook form. CompareSortKeys
 * and SortKind define a mixed-type sort order, and DeduplicateArea reuses that order's kinds to
 * build row keys before RewriteRows compacts the kept rows. Recovery runs on a 5-second timer: the
 * live book is snapshotted on the UI thread, written by one background task at a time, and
 * queuedRecoveryRevision records which history revision was queued, so an unchanged revision is
 * not written twice and a failure forces a retry. The command methods each return null when the
 * prompt does not match, so callers can try other handlers, and every edit goes through FinishEdit
 * before ApplyCells or InsertSheet.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.XPath;
using ExcelDataReader;
using ExcelDataReader.Log;

namespace wellavel {
internal sealed partial class Workspace : Form {
    /// <summary>
    /// Orders values by kind first: numbers and dates, then text, then booleans, then errors, then
    /// empty. Descending flips the order only among the first three kinds, so errors and empties
    /// stay last either way. Example: number against error when descending gives ka=0, kb=3, not
    /// both below 3, so the result is 0.CompareTo(3) = -1 and the number still comes first.
    /// </summary>
    static int CompareSortKeys(object a, object b, bool descending) {
        int ka = SortKind(a), kb = SortKind(b);
        if (ka != kb) return ka < 3 && kb < 3 ? ka.CompareTo(kb) * (descending ? -1 : 1) : ka.CompareTo(kb);
        int cmp;
        if (ka == 0) {
            // Dates become serial numbers, so a date and a plain number compare on the same scale.
            double da = a is DateTime ? Calculator.DateSerial((DateTime)a) : (double)a;
            double db = b is DateTime ? Calculator.DateSerial((DateTime)b) : (double)b;
            cmp = da.CompareTo(db);
        } else if (ka == 2) {
            cmp = ((bool)a).CompareTo((bool)b);
        } else if (ka == 4) {
            // Two empty values are always equal, whatever the direction.
            return 0;
        } else {
            cmp = StringComparer.CurrentCultureIgnoreCase.Compare(Calculator.ScalarText(a), Calculator.ScalarText(b));
        }
        // Math.Sign reduces the string comparer's arbitrary int to -1, 0 or 1 before negation, so
        // negating int.MinValue cannot overflow.
        return descending ? -Math.Sign(cmp) : Math.Sign(cmp);
    }

    /// <summary>
    /// Strings and any type not listed fall into kind 1. A null and an empty string are both kind
    /// 4.
    /// </summary>
    static int SortKind(object value) {
        if (value is double || value is DateTime) return 0;
        if (value is bool) return 2;
        if (value is FormulaError) return 3;
        return value == null || "".Equals(value) ? 4 : 1;
    }

    /// <summary>
    /// Row start+i receives the contents of sourceRows[i], and rows beyond the list's length are
    /// cleared. Every source is read from the sheet before ApplyCells writes anything, so earlier
    /// moves cannot overwrite rows that later moves still read. Example: start 2, sourceRows [2,4],
    /// bottom 4 leaves row 2 unchanged, copies row 4 into row 3 with formulas shifted by -1, and
    /// clears row 4.
    /// </summary>
    void RewriteRows(CellArea area, int start, IList<int> sourceRows) {
        var rewritten = new Dictionary<int, Cell>();
        for (int line = start; line <= area.Bottom; line++) for (int column = area.Left; column <= area.Right; column++) {
            int source = line - start < sourceRows.Count ? sourceRows[line - start] : -1;
            if (source == line) continue;
            // Copy keeps the new dictionary from sharing Cell instances with the sheet.
            Cell cell = source < 0 ? new Cell() : sheet.Read(Book.Key(source, column)).Copy();
            if (source >= 0) cell.Text = Book.MoveFormula(cell.Text, line - source, 0);
            rewritten.Add(Book.Key(line, column), cell);
        }
        ApplyCells(rewritten);
    }

    void RemoveDuplicates() {
        FinishEdit();
        var area = SelectedArea(false, OperationLimit);
        CheckArea(area, OperationLimit);
        // The top row is the header and is never compared, so the area needs at least one row
        // below it.
        if (area.Bottom <= area.Top) throw new InvalidOperationException("Markiere den Datenbereich einschließlich der Überschrift und mindestens einer Datenzeile.");
        if (MessageBox.Show(this, "Doppelte Zeilen in " + area + " entfernen? Alle markierten Spalten werden verglichen. Die erste Zeile bleibt als Überschrift erhalten.", "Duplikate entfernen", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        int removed = DeduplicateArea(area);
        status.Text = removed + (removed == 1 ? " doppelte Zeile entfernt." : " doppelte Zeilen entfernt.");
    }

    /// <summary>
    /// Keeps the first data row for each distinct set of calculated values and returns how many
    /// rows were dropped. Example: Top 1, Bottom 5 gives four data rows; if three stay, the result
    /// is 4 - 3 = 1.
    /// </summary>
    int DeduplicateArea(CellArea area) {
        CheckArea(area, OperationLimit);
        var keep = new List<int>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int line = area.Top + 1; line <= area.Bottom; line++) {
            var key = new System.Text.StringBuilder();
            for (int column = area.Left; column <= area.Right; column++) {
                object value = calculator.Value(sheet, Book.Key(line, column));
                int kind = SortKind(value);
                // Numbers and dates use the round-trip invariant form of their serial value, so a
                // date and its serial number produce the same key. Other values use their display
                // text.
                string text = kind == 0 ? (value is DateTime ? Calculator.DateSerial((DateTime)value) : (double)value).ToString("R", CultureInfo.InvariantCulture) : Calculator.ScalarText(value);
                // The kind prefix keeps the number 1 apart from the text "1". The length prefix
                // keeps adjacent cells from running together, for example "ab"+"c" versus
                // "a"+"bc".
                key.Append(kind).Append(':').Append(text.Length).Append(':').Append(text);
            }
            // The set ignores case, so text that differs only in capitalisation counts as a
            // duplicate.
            if (seen.Add(key.ToString())) keep.Add(line);
        }
        RewriteRows(area, area.Top + 1, keep);
        return (area.Bottom - area.Top) - keep.Count;
    }

    /// <summary>
    /// The timer runs on the UI thread, and Guard wraps each tick. The startup offer is posted with
    /// BeginInvoke from Shown, so the dialog opens only after the form is visible.
    /// </summary>
    internal void EnableRecovery(string directory, bool offerOnStartup) {
        recoveryDirectory = directory;
        recoveryTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        recoveryTimer.Tick += delegate { Guard(RecoveryTick); };
        recoveryTimer.Start();
        if (offerOnStartup) Shown += delegate {
            BeginInvoke((Action)delegate { Guard(() => ShowRecovery(true)); });
        };
    }

    string RecoveryTitle() {
        // Uses the saved path, then the imported name, then a fixed label. Path.GetFileName
        // returns null for a null argument, which falls through to the label.
        return Path.GetFileName(path ?? importedFilename) ?? "Ungespeicherte Arbeitsmappe";
    }

    void RecoveryTick() {
        // At most one background write exists at a time. A running write makes this tick do
        // nothing, and a finished one has its result collected next.
        if (recoveryWrite != null && !recoveryWrite.IsCompleted) return;
        FinishRecoveryWrite();
        if (!history.Dirty) {
            // A clean book removes its checkpoint once. After that, the null revision stops
            // repeated clearing.
            if (queuedRecoveryRevision != null) ClearRecoveryCheckpoint();
            return;
        }
        // Nothing has changed since the last queued snapshot.
        if (queuedRecoveryRevision == history.Revision) return;
        QueueRecoverySnapshot();
    }

    /// <summary>
    /// Returns quietly when recovery was never enabled.
    /// </summary>
    void QueueRecoverySnapshot() {
        if (recoveryDirectory == null) return;
        try {
            if (recovery == null) recovery = new RecoveryStore(recoveryDirectory);
            // The store and title are captured in locals, so the task does not depend on fields
            // that EndRecovery may later set to null.
            RecoveryStore store = recovery;
            // The snapshot is taken here on the UI thread, so the task works on a frozen copy, not
            // on the live book.
            Book frozen = RecoveryStore.Snapshot(book);
            string name = RecoveryTitle();
            // The revision is recorded before the write finishes. If the write fails,
            // ReportRecoveryError resets it, and the next tick writes again.
            queuedRecoveryRevision = history.Revision;
            recoveryWrite = Task.Run(delegate { store.Checkpoint(frozen, name); });
        } catch (Exception error) { ReportRecoveryError(error); }
    }

    /// <summary>
    /// Writes a checkpoint synchronously on the calling thread. Returns true only when a dirty book
    /// was actually written, and turns any failure into false.
    /// </summary>
    internal bool EmergencyCheckpoint() {
        if (recoveryDirectory == null || !history.Dirty) return false;
        try {
            // Wait only briefly for an already-started background write before replacing it. A
            // failure of that write is replaced by this checkpoint.
            if (recoveryWrite != null) try { recoveryWrite.Wait(5000); } catch (AggregateException) { }
            if (recovery == null) recovery = new RecoveryStore(recoveryDirectory);
            recovery.Checkpoint(RecoveryStore.Snapshot(book), RecoveryTitle());
            queuedRecoveryRevision = history.Revision;
            return true;
        } catch (Exception) { return false; }
    }

    void FinishRecoveryWrite() {
        if (recoveryWrite == null) return;
        // GetResult rethrows the task's own exception rather than an AggregateException, so the
        // reported message is the underlying one. The finally block clears the field, so one
        // failed task is reported only once.
        try { recoveryWrite.GetAwaiter().GetResult(); } catch (Exception error) { ReportRecoveryError(error); }
        finally { recoveryWrite = null; }
    }

    void ReportRecoveryError(Exception error) {
        // Clearing the queued revision makes the next tick snapshot again, even when the revision
        // has not changed.
        queuedRecoveryRevision = null;
        status.Text = "Wiederherstellung konnte nicht gesichert werden. Bitte manuell speichern. " + error.Message;
    }

    void ClearRecoveryCheckpoint() {
        // Waits for any pending write first, so that write cannot recreate the checkpoint after
        // Clear.
        FinishRecoveryWrite();
        if (recovery != null) try { recovery.Clear(); } catch (Exception error) { ReportRecoveryError(error); }
        queuedRecoveryRevision = null;
    }

    void EndRecovery() {
        // The order matters: stopping the timer first keeps a new tick from queuing a write
        // between clearing and disposing the store.
        if (recoveryTimer != null) { recoveryTimer.Dispose(); recoveryTimer = null; }
        ClearRecoveryCheckpoint();
        if (recovery != null) { recovery.Dispose(); recovery = null; }
    }

    void ShowRecovery(bool startup) {
        // The startup call passes true, which suppresses the "nothing found" status message.
        if (recoveryDirectory == null) return;
        var entries = RecoveryStore.Find(recoveryDirectory);
        if (entries.Count == 0) {
            if (!startup) status.Text = "Keine wiederherstellbare Arbeitsmappe gefunden.";
            return;
        }
        using (var dialog = new Form {
            Text = "Arbeitsmappe wiederherstellen", ClientSize = new Size(535, 250), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Font = cellFont,
            Icon = Icon
        })
        {
            var label = new Label {
                Text = "Wähle einen Wiederherstellungsstand. Er öffnet sich als neue Arbeitsmappe.",
                Location = new Point(14, 14), Size = new Size(507, 42)
            };
            var list = new ListBox { Location = new Point(14, 63), Size = new Size(507, 125), AccessibleName = "Wiederherstellungsstände", IntegralHeight = false };
            list.Items.AddRange(entries.ToArray()); list.SelectedIndex = 0;
            var restore = new Button { Text = "Wiederherstellen", Location = new Point(268, 204), Size = new Size(139, 31), DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Später", Location = new Point(414, 204), Size = new Size(107, 31), DialogResult = DialogResult.Cancel };
            FoxTheme.StyleButton(restore, true); FoxTheme.StyleButton(cancel, false);
            dialog.Controls.AddRange(new Control[] { label, list, restore, cancel }); dialog.AcceptButton = restore; dialog.CancelButton = cancel;
            // Double-clicking a selected entry closes the dialog as if the restore button had been
            // pressed.
            list.DoubleClick += delegate { if (list.SelectedItem != null) dialog.DialogResult = DialogResult.OK; };
            if (UiLanguage.Show(dialog, this) != DialogResult.OK || list.SelectedItem == null) return;
            RestoreCheckpoint((RecoveryEntry)list.SelectedItem);
        }
    }

    void RestoreCheckpoint(RecoveryEntry entry) {
        // TryClaim returns null when the entry cannot be claimed, and that case is rejected as
        // unavailable.
        using (RecoveryStore store = RecoveryStore.TryClaim(recoveryDirectory, entry.Id)) {
            if (store == null) throw new InvalidOperationException("Dieser Wiederherstellungsstand ist gerade nicht verfügbar.");
            bool previous;
            Book restored = store.Restore(out previous);

            // If the user declines to close the current book, the using block disposes the claimed
            // store without clearing it, so the entry stays available.
            if (!ConfirmClose()) return;
            SetBook(restored, null, true, null, null);
            try {
                // The restored book is checkpointed at once under this session's store before the
                // claimed entry is cleared, so its contents are always held in a checkpoint during
                // the handover.
                if (recovery == null) recovery = new RecoveryStore(recoveryDirectory);
                recovery.Checkpoint(RecoveryStore.Snapshot(restored), entry.Title);
                queuedRecoveryRevision = history.Revision;
                store.Clear();
                status.Text = previous ? "Vorheriger Wiederherstellungsstand geöffnet. Bitte unter einem neuen Namen speichern."
                    : "Wiederhergestellt: " + entry.Title + " • Bitte unter einem neuen Namen speichern.";
            } catch (Exception error) {
                ReportRecoveryError(error);
            }
        }
    }

    /// <summary>
    /// Handles export, statistics and grouping prompts. Returns null when none of the three
    /// patterns matches. Paths and column names may be quoted with straight, low-high German, curly
    /// or single quotes.
    /// </summary>
    string RunReportCommand(string prompt) {
        var export = Regex.Match(prompt, @"^(?:exportiere|export)\s+(?<type>xlsx|csv|tsv|xml)(?:\s+(?:nach|to)\s+(?<path>(?:""[^""]*""|„[^“]*“|“[^”]*”|'[^']*')|\S+))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (export.Success) {
            FinishEdit();
            string extension = "." + export.Groups["type"].Value.ToLowerInvariant();
            // Without a target path, the usual export dialog is used.
            if (!export.Groups["path"].Success) { Export(extension); return "Exportdialog geschlossen."; }
            string target = Path.GetFullPath(Unquote(export.Groups["path"].Value));
            if (FileExtension(target) != extension) throw new InvalidOperationException("Die Dateiendung muss zum Exportformat passen.");
            ProtectImportedFile(target);
            // Existing files are refused, including the book's own current path.
            if (File.Exists(target) || IsCurrentPath(target)) throw new InvalidOperationException("Die Zieldatei existiert bereits. Wähle einen neuen Dateinamen.");
            // The temporary file sits in the target's directory, so File.Move is a rename there.
            // The target appears only once the export is complete, and the finally block removes
            // the temporary file if anything fails.
            string temp = Path.Combine(Path.GetDirectoryName(target), "wellavel-" + Guid.NewGuid().ToString("N") + extension);
            try { ExportWorkbook(temp, extension, extension == ".tsv" ? '\t' : ','); File.Move(temp, target); } finally { if (File.Exists(temp)) File.Delete(temp); }
            status.Text = "Exportiert: " + Path.GetFileName(target);
            return status.Text + (HasSheetObjects && (extension == ".xlsx" || extension == ".xml") ? " · Blattobjekte und Dashboarddefinitionen sind nur im nativen Format enthalten." : "");
        }
        var stats = Regex.Match(prompt, @"^(?:statistik|statistics)\s+(?<area>\$?[A-Za-z]{1,3}\$?[0-9]{1,6}(?::\$?[A-Za-z]{1,3}\$?[0-9]{1,6})?)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (stats.Success) {
            FinishEdit();
            CellArea target = ReadConsoleArea(stats.Groups["area"].Value);
            if (target.Count > CellLimit) throw new InvalidOperationException("Statistik unterstützt bis zu 250.000 Zellen.");
            var values = new List<double>(); int count = 0, errors = 0;
            // Hidden rows are skipped. Empty cells count toward nothing, and errors still count as
            // occupied.
            for (int r = target.Top; r <= target.Bottom; r++) if (!hiddenRows.Contains(r)) for (int c = target.Left; c <= target.Right; c++) {
                object content = calculator.Value(sheet, Book.Key(r, c));
                if (content == null || "".Equals(content)) continue;
                count++; if (content is FormulaError) errors++; double number; if (TryNumericValue(content, out number)) values.Add(number);
            }
            // Example: 2, 4 and one empty cell give Belegt 2, Zahlen 2, Summe 6, Mittelwert 3. The
            // second line is added only when there are numbers, because Average, Min and Max throw
            // on an empty list.
            return target + " · Belegt: " + count + " · Zahlen: " + values.Count + " · Fehler: " + errors + (values.Count == 0 ? "" : Environment.NewLine +
                "Summe: " + Calculator.ScalarText(values.Sum()) + " · Mittelwert: " + Calculator.ScalarText(values.Average()) + " · Minimum: " + Calculator.ScalarText(values.Min()) + " · Maximum: " + Calculator.ScalarText(values.Max()));
        }
        var summary = Regex.Match(prompt, @"^gruppiere\s+(?<area>\$?[A-Za-z]{1,3}\$?[0-9]{1,6}(?::\$?[A-Za-z]{1,3}\$?[0-9]{1,6})?)\s+nach\s+(?<group>(?:""[^""]*""|„[^“]*“|“[^”]*”|'[^']*')|\S+)\s+mit\s+(?<mode>summe|anzahl|mittelwert|minimum|maximum)(?:\s+(?<value>(?:""[^""]*""|„[^“]*“|“[^”]*”|'[^']*')|\S+))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!summary.Success) return null;
        FinishEdit();
        CellArea area = ReadConsoleArea(summary.Groups["area"].Value);
        if (area.Count > CellLimit || area.Bottom <= area.Top) throw new InvalidOperationException("Wähle einen Bereich mit Überschriften und Datenzeilen bis 250.000 Zellen.");
        string mode = summary.Groups["mode"].Value;
        // The regex limits mode to these five words, so the index is 0–4 and is cast directly to
        // SummaryKind and used to index SummaryTypes.
        int kind = Array.FindIndex(new[] { "summe", "anzahl", "mittelwert", "minimum", "maximum" }, name => string.Equals(name, mode, StringComparison.OrdinalIgnoreCase));
        int group = SummaryColumn(area, summary.Groups["group"].Value);
        if (kind != 1 && !summary.Groups["value"].Success)
            throw new InvalidOperationException("Gib die Wertespalte an, z. B. „gruppiere A1:C20 nach A mit summe C“.");
        // Counting (index 1) needs no value column and reuses the group column.
        int value = kind == 1 ? group : SummaryColumn(area, summary.Groups["value"].Value);
        Sheet result = BuildSummary(area, group, value, (SummaryKind)kind, SummaryTypes[kind], true);
        InsertSheet(result);
        return "Gruppierung als Blatt „" + result.Name + "“ erstellt.";
    }

    /// <summary>
    /// Resolves a column first by its header text in the area's top row (trimmed,
    /// case-insensitive). Exactly one match wins. With no match, the input is read as a column
    /// letter by appending "1", so "C" parses as C1, and the column must lie inside the area. Two
    /// equal headers are an error, even if the input is also a valid letter.
    /// </summary>
    int SummaryColumn(CellArea area, string input) {
        string label = Unquote(input);
        int[] named = Enumerable.Range(area.Left, area.Right - area.Left + 1).Where(column => string.Equals(calculator.Display(sheet, Book.Key(area.Top, column)).Trim(), label, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (named.Length == 1) return named[0]; int address;
        if (named.Length == 0 && Book.TryAddress(label + "1", out address) && address % Book.Columns >= area.Left && address % Book.Columns <= area.Right) return address % Book.Columns;
        throw new InvalidOperationException("Gib eine eindeutige Überschrift oder einen Spaltenbuchstaben im Bereich an: " + label);
    }

    string FillFromPrompt(string prompt) {
        // Two forms exist: an explicit range, or a whole column.
        var range = RangeFillPrompt.Match(prompt); var fill = ColumnFillPrompt.Match(prompt); if (!range.Success && !fill.Success) return null;
        FinishEdit();
        var keys = new List<int>(); string target, input;
        if (range.Success) {
            var area = new CellArea(CommandCell(range.Groups["from"].Value), CommandCell(range.Groups["to"].Value));
            if (area.Count > OperationLimit) throw new InvalidOperationException("Pro Befehl sind höchstens 100.000 Zielzellen möglich.");
            // In the range form, only cells in visible rows are filled.
            for (int row = area.Top; row <= area.Bottom; row++) if (!hiddenRows.Contains(row)) for (int column = area.Left; column <= area.Right; column++) keys.Add(Book.Key(row, column));
            target = area.ToString(); input = range.Groups["value"].Value;
        } else {
            // The column letter is turned into an index by parsing it as a row-1 address.
            int column = CommandCell(fill.Groups["column"].Value + "1") % Book.Columns;
            // In the column form, the target rows are every row with any non-empty cell anywhere
            // on the sheet or any spilled value, in ascending order. The first such row is treated
            // as a header and skipped. Example: content in rows 0, 1 and 4 fills rows 1 and 4 of
            // the chosen column.
            int[] rows = sheet.Cells.Where(pair => pair.Value.Text.Length > 0).Select(pair => pair.Key / Book.Columns).Concat(calculator.SpillKeys(sheet).Select(key => key / Book.Columns)).Distinct().OrderBy(row => row).ToArray();
            keys.AddRange(rows.Skip(1).Where(row => !hiddenRows.Contains(row)).Select(row => Book.Key(row, column))); target = "Spalte " + Book.Column(column); input = fill.Groups["value"].Value;
        }
        if (keys.Count == 0) throw new InvalidOperationException("Keine sichtbaren Zielzellen. Gib bei Bedarf einen Bereich an, zum Beispiel: Fülle Y2:Y20 mit \"G.A.\".");
        bool explicitText = Regex.IsMatch(input, @"^text\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        string content = Unquote(explicitText ? Regex.Replace(input, @"^text\s+", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) : input);
        // A leading apostrophe stores text beginning with = or ', or anything marked with "text",
        // as a literal rather than a formula. Empty content clears the cell text and gets no
        // apostrophe.
        if (content.Length > 0 && (explicitText || content.StartsWith("=") || content.StartsWith("'"))) content = "'" + content;
        // Copying keeps each cell's other properties and replaces only its text.
        var cells = new Dictionary<int, Cell>(); foreach (int key in keys) { Cell cell = sheet.Read(key).Copy(); cell.Text = content; cells.Add(key, cell); }
        ApplyCells(cells); return target + " · " + keys.Count.ToString("N0") + (keys.Count == 1 ? " Zelle ausgefüllt." : " Zellen ausgefüllt.");
    }

    /// <summary>
    /// Tries workbook fill, then single-sheet fill, then sheet creation, then writing a value, and
    /// returns null when none applies. The error flag is set only on the write path.
    /// </summary>
    string RunSheetCommand(string prompt, out bool error) {
        error = false;
        string filled = FillWorkbookFromPrompt(prompt) ?? FillFromPrompt(prompt);
        if (filled != null) return filled;
        var create = CreateSheetPrompt.Match(prompt);
        if (create.Success) {
            FinishEdit();
            string rest = create.Groups["rest"].Value.Trim();
            var copy = CopyClause.Match(rest);
            // The sheet name is the text before the copy clause, with a leading "called", "named",
            // "namens" or "mit dem namen" removed.
            string name = copy.Success ? rest.Substring(0, copy.Index).Trim() : rest;
            name = Regex.Replace(name, @"^(?:called|named|namens|mit\s+dem\s+namen)\s+", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            name = Unquote(name);
            Sheet created = MakeSheet(name);
            int start = 0;
            if (copy.Success) {
                string source = rest.Substring(copy.Index + copy.Length).Trim();
                var destination = CopyDestination.Match(source);
                // The optional destination cell sets where values start. Otherwise they start at
                // key 0.
                if (destination.Success) { if (destination.Groups["cell"].Success) start = CommandCell(destination.Groups["cell"].Value); source = source.Substring(0, destination.Index).Trim(); }
                if (source.Length == 0) throw new InvalidOperationException("Gib eine Formel oder einen Zellbereich zum Kopieren an.");
                // The source is evaluated as a formula against the current sheet, with "=" added
                // if it is missing.
                CopyCommandValues(created, start, calculator.Evaluate(sheet, ConsoleFormula.Normalize(source.StartsWith("=") ? source : "=" + source)));
            }
            InsertSheet(created);
            Go(start);
            return copy.Success ? "Blatt „" + created.Name + "“ erstellt. Werte ab " + Book.Address(start) + " eingefügt." : "Blatt „" + created.Name + "“ erstellt.";
        }
        // Value rules: a "formula"/"formel" prefix forces a formula, and "text" forces a literal.
        // A leading "=", or an unquoted value matching FormulaStart, also makes a formula.
        // Example: a quoted "=1+1" starts with a quote, so neither formula test holds, and it is
        // stored as the text '=1+1.
        var write = WriteValuePrompt.Match(prompt); if (!write.Success) write = SetValuePrompt.Match(prompt);
        if (!write.Success) return null;
        int key = CommandCell(write.Groups["cell"].Value);
        string value = write.Groups["value"].Value.Trim();
        bool explicitText = Regex.IsMatch(value, @"^(?:text)\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        bool explicitFormula = Regex.IsMatch(value, @"^(?:(?:the\s+)?formula|(?:die\s+)?formel)\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (explicitText || explicitFormula) value = Regex.Replace(value, @"^(?:(?:the\s+)?formula|(?:die\s+)?formel|text)\s+", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        string unquoted = Unquote(value);
        if (explicitFormula) return WriteCommandCell(key, "=" + unquoted.TrimStart('='), out error);
        if (!explicitText && (value.StartsWith("=") || (value == unquoted && FormulaStart.IsMatch(value)))) return WriteCommandCell(key, "=" + value.TrimStart('='), out error);
        return WriteCommandCell(key, (explicitText || unquoted.StartsWith("=") || unquoted.StartsWith("'") ? "'" : "") + unquoted, out error);
    }

    /// <summary>
    /// Turns an invalid address into an exception instead of a false result.
    /// </summary>
    static int CommandCell(string address) {
        int key; if (!Book.TryAddress(address, out key)) throw new InvalidOperationException("Die Zielzelle liegt außerhalb des Tabellenblatts.");
        return key;
    }

    string WriteCommandCell(int key, string value, out bool error) {
        FinishEdit();
        // Only formulas are normalised. Literal text is stored as given.
        Cell cell = sheet.Read(key).Copy(); cell.Text = value.StartsWith("=") ? ConsoleFormula.Normalize(value) : value;
        ApplyCells(new Dictionary<int, Cell> { { key, cell } });
        var spill = calculator.SpillAt(sheet, key);
        // An error is reported only for a formula that does not spill. The formula stays in the
        // cell either way, and the message adds a hint.
        var evaluated = value.StartsWith("=") && spill == null ? calculator.Value(sheet, key) as FormulaError : null;
        error = evaluated != null;
        return evaluated == null ? Book.Address(key) + " · " + (spill == null ? calculator.Display(sheet, key) : FormatCommandValue(spill))
            : Book.Address(key) + " · " + evaluated.Message + " · Formel eingetragen. " + FormulaHint(evaluated.Message);
    }

    /// <summary>
    /// Treats a scalar as a 1×1 array and writes straight into the destination sheet rather than
    /// through ApplyCells. Rows are bounded by OperationLimit and columns by the sheet width.
    /// </summary>
    static void CopyCommandValues(Sheet destination, int start, object value) {
        var array = value as FormulaArray; int rows = array == null ? 1 : array.Rows, columns = array == null ? 1 : array.Columns;
        int row = start / Book.Columns, column = start % Book.Columns;
        if (row + rows > OperationLimit || column + columns > Book.Columns) throw new InvalidOperationException("Das Ergebnis passt ab der Zielzelle nicht auf das neue Blatt.");
        // An error item aborts the copy after earlier items are already written. In
        // RunSheetCommand, this happens before InsertSheet, so the partly filled sheet is never
        // inserted.
        for (int r = 0; r < rows; r++) for (int c = 0; c < columns; c++) { object item = array == null ? value : array[r, c]; if (item is FormulaError) throw new InvalidOperationException("Die Quelle enthält einen Formelfehler: " + ((FormulaError)item).Message);
            // Strings get an apostrophe so they stay literal text, and numbers use the round-trip
            // invariant format. Nulls are skipped, and text over 32767 characters is refused.
            if (item != null) { string text = item is string ? "'" + (string)item : item is double ? ((double)item).ToString("R", CultureInfo.InvariantCulture) : Calculator.ScalarText(item); if (text.Length > 32767) throw new InvalidOperationException("Ein Ergebnis überschreitet die maximale Zelllänge."); destination.Write(Book.Key(row + r, column + c), new Cell { Text = text }); } }
    }
}
}
