/*
 * Runs the workspace's sheet and file commands: renaming and deleting sheets, opening, saving and
 * exporting workbooks, and reporting their errors. Sheet renames and deletions collect their edits
 * first and hand do/undo delegates to the shared history, so a failed check changes nothing.
 * Opening reads and prepares the workbook on a worker thread through FileProgress, and only a
 * successful read replaces the current book. Saving picks a target, writer and backup from the
 * extension, the current path and the revision read at open. Only after a write succeeds does it
 * update path, importedFilename, fileRevision and the history's saved mark.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;

namespace wellavel {
// The desktop workspace: sheet commands and file operations.
internal sealed partial class Workspace : Form {
    /// <summary>
    /// Commits any pending cell edit first, so the rename and formula rewrite see the latest cell
    /// texts.
    /// </summary>
    void RenameSheet(Sheet tab) {
        FinishEdit();
        using (Form form = new Form {
            Text = "Blatt umbenennen", ClientSize = new Size(375, 130),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, Font = cellFont,
            ShowInTaskbar = false })
        {
            Label label = new Label { Text = "Blattname", Location = new Point(14, 12),
                AutoSize = true };
            // MaxLength matches the 31-character limit that Rename reports when Book.ValidName
            // rejects a name.
            TextBox name = new TextBox { Text = tab.Name,
                Location = new Point(14, 36), Width = 347, MaxLength = 31 };
            Button ok = new Button { Text = "Umbenennen", Location = new Point(184, 82),
                Width = 85, DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Abbrechen",
                Location = new Point(276, 82), Width = 85,
                DialogResult = DialogResult.Cancel };
            form.Controls.AddRange(new Control[] { label, name, ok, cancel });
            form.AcceptButton = ok; form.CancelButton = cancel;
            form.ActiveControl = name;
            // Cancel or closing the dialog leaves the sheet untouched; the entered name is trimmed
            // before validation.
            if (UiLanguage.Show(form, this) != DialogResult.OK) return;
            Rename(tab, name.Text.Trim());
        }
    }

    /// <summary>
    /// Throws before touching anything when the name is invalid or used by another sheet. A change
    /// that only alters letter case passes, because Find returns this same sheet.
    /// </summary>
    void Rename(Sheet tab, string name) {
        string old = tab.Name;
        if (name == old) return;
        if (!Book.ValidName(name) || (book.Find(name) != null && book.Find(name) != tab))
            throw new InvalidOperationException(
                "Choose a unique, valid sheet name of up to 31 characters.");
        // Each entry holds the sheet, the cell key, the old formula text and the rewritten text.
        // Every cell is checked before any is changed, so an overlong result aborts the whole
        // rename.
        var rewrites = new List<Tuple<Sheet, int, string, string>>();
        foreach (Sheet page in book.Sheets)
            foreach (var pair in page.Cells) {
                Cell cell = pair.Value;
                // Only formulas can hold sheet references; plain text that happens to contain
                // "Name!" is left alone.
                if (!cell.Text.StartsWith("=")) continue;
                string rewritten = RewriteSheet(cell.Text, old, name);
                if (rewritten == cell.Text) continue;
                // 32767 is the formula length cap; longer names and added quotes can push a
                // formula past it.
                if (rewritten.Length > 32767)
                    throw new InvalidOperationException(
                        "The sheet name would make a formula too long.");
                rewrites.Add(Tuple.Create(page, pair.Key, cell.Text,
                    rewritten));
            }
        // The first delegate restores the old name and original formulas; the second sets the new
        // name and rewritten formulas. Both reuse the same list of edits.
        history.Apply(delegate { ApplyRename(tab, old, rewrites, false); },
            delegate { ApplyRename(tab, name, rewrites, true); });
        // Tabs are rebuilt so the strip shows the new name, then the data views are refreshed.
        RebuildTabs(); RefreshData(true);
    }

    /// <summary>
    /// Writes a fresh copy of each cell with only its text changed, instead of editing the stored
    /// cell in place; forward picks the rewritten text, otherwise the original.
    /// </summary>
    static void ApplyRename(Sheet tab, string name,
        List<Tuple<Sheet, int, string, string>> rewrites, bool forward) {
        tab.Name = name;
        foreach (Tuple<Sheet, int, string, string> edit in rewrites) {
            Cell repaired = edit.Item1.Read(edit.Item2).Copy();
            repaired.Text = forward ? edit.Item4 : edit.Item3;
            edit.Item1.Write(edit.Item2, repaired);
        }
    }

    // Rewrites sheet names that qualify a reference before "!". Text
    // literals are left untouched; quoted and bare names are both matched.
    internal static string RewriteSheet(string text, string from,
        string to) {
        // The literal alternative comes first, so a quoted string is consumed whole and a "Name!"
        // inside it is never matched. A quoted name has its outer quotes removed and doubled
        // quotes undone before comparing. Any match is written back quoted, with embedded quotes
        // doubled. Renaming Sales to "Q1 Data" turns =Sales!A1 into ='Q1 Data'!A1, and =sales !B2
        // also matches, because spaces before ! are allowed and the name comparison ignores case.
        return Regex.Replace(text,
            "(?<literal>\"(?:[^\"]|\"\")*\")" +
            "|(?<quoted>'(?:[^']|'')*')(?=\\s*!)" +
            "|(?<plain>\\b[A-Za-z_][A-Za-z0-9_.]*)(?=\\s*!)",
            delegate(Match match) {
                if (match.Groups["literal"].Success) return match.Value;
                string name = match.Groups["quoted"].Success
                    ? match.Value.Substring(1, match.Length - 2).Replace("''", "'")
                    : match.Value;
                if (!string.Equals(name, from, StringComparison.OrdinalIgnoreCase))
                    return match.Value;
                return "'" + to.Replace("'", "''") + "'";
            });
    }

    void DeleteSheet(Sheet tab) {
        FinishEdit();
        // The last remaining sheet cannot be deleted.
        if (book.Sheets.Count == 1)
            throw new InvalidOperationException(
                "Keep at least one sheet in the workbook.");
        if (MessageBox.Show(this, "Delete “" + tab.Name +
            "” and its cells? You can undo this action.", "Delete sheet",
            MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        // The position is captured before removal, so undo puts the sheet back in its old slot.
        int index = book.Sheets.IndexOf(tab);
        history.Apply(delegate { book.Sheets.Insert(index, tab); },
            delegate { book.Sheets.Remove(tab); });
        // The calculator is reset because formulas that pointed at the removed sheet must be
        // evaluated again.
        calculator.Reset();
        // When the active sheet was deleted, the sheet now at the same index is chosen, clamped to
        // the end. Deleting index 2 of three sheets leaves two, and Min(2, 1) selects index 1.
        SelectSheet(sheet == tab ? book.Sheets[
            Math.Min(index, book.Sheets.Count - 1)] : sheet);
    }

    // Offers to save unsaved changes; false when the user cancels.
    bool ConfirmClose() {
        try {
            FinishEdit();
            // A clean history needs no prompt.
            if (!history.Dirty) return true;
            DialogResult answer = MessageBox.Show(this, UiLanguage.Text("Änderungen an dieser Arbeitsmappe speichern?"),
                "wellavel", MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
            if (answer == DialogResult.Cancel) return false;
            // No discards the changes and allows closing. Yes allows it only if Save succeeds; a
            // cancelled Save dialog returns false and keeps the workbook open.
            return answer == DialogResult.No || Save(false);
        } catch (Exception error) { ShowError(error); return false; }
    }

    void NewBook() {
        // The new, empty book has no path, import source, revision or calculator.
        if (ConfirmClose()) SetBook(new Book(), null, false, null, null);
    }

    void OpenDialog() {
        using (OpenFileDialog dialog = new OpenFileDialog {
            Filter = "Alle unterstützten Tabellen|*.foxysheet;*.cellwork;*.xlsx;*.xlsm;*.xltx;*.xltm;*.xls;*.xlt;*.xlsb;*.ods;*.fods;*.ots;*.csv;*.tsv;*.tab;*.txt;*.xml|Excel|*.xlsx;*.xlsm;*.xltx;*.xltm;*.xls;*.xlt;*.xlsb|OpenDocument|*.ods;*.fods;*.ots|Texttabellen|*.csv;*.tsv;*.tab;*.txt|Excel 2003 XML|*.xml|wellavel|*.foxysheet;*.cellwork|Alle Dateien|*.*",
            CheckFileExists = true })
        {
            // The save prompt appears only after a file is picked, so cancelling the file dialog
            // never asks about unsaved changes.
            if (dialog.ShowDialog(this) == DialogResult.OK
                && ConfirmClose()) OpenFile(dialog.FileName);
        }
    }

    // Opens a workbook, reporting any error to the user.
    public void OpenFile(string filename) { Guard(delegate { OpenWorkbook(filename); }); }

    // Reads off the UI thread: a large or network file won't freeze the
    // window. Binding back on the UI thread only happens after a successful
    // read, leaving the current workbook intact on failure.
    void OpenWorkbook(string filename) {
        OpenedWorkbook opened;
        try {
            using (FileProgress progress = new FileProgress("Arbeitsmappe öffnen",
                filename, true)) {
                // The time allowed grows with the file size; see ReadLimit.
                progress.Limit = ReadLimit(filename);
                // Files.ReadCancellable wraps the read so the progress dialog's token can stop it.
                // The whole parse and calculator preparation in ReadWorkbook runs inside the
                // worker.
                opened = progress.Run(this, delegate(CancellationToken token) {
                    return Files.ReadCancellable(token,
                        delegate { return ReadWorkbook(filename); });
                });
            }
        } catch (OperationCanceledException) {
            // A cancelled open is reported only in the status bar; the current workbook remains.
            status.Text = "Öffnen abgebrochen.";
            return;
        } catch (TimeoutException) {
            throw new InvalidOperationException(string.Format(UiLanguage.Text("„{0}“ ließ sich nicht in angemessener Zeit lesen und ist vermutlich beschädigt. Das Öffnen wurde abgebrochen; deine aktuelle Arbeitsmappe bleibt unverändert."), Path.GetFileName(filename)));
        } catch (Exception error) {
            // I/O and access errors keep their own message. Other failures are reworded by
            // ReadFailure, with the original kept as the inner exception; data errors stay
            // InvalidDataException.
            if (error is IOException || error is UnauthorizedAccessException) throw;
            // Size and data failures get a user-facing message from ReadFailure, with the original
            // exception kept inside.
            if (error is InvalidDataException) throw new InvalidDataException(ReadFailure(filename, error), error);
            throw new InvalidOperationException(ReadFailure(filename, error), error);
        }
        // Editable files become the save path. Imported ones get no save path and a read-only
        // flag, with their full path passed on, so the next Save asks for a new name.
        string full = Path.GetFullPath(filename);
        SetBook(opened.Book, opened.Editable ? full : null,
            !opened.Editable, opened.Editable ? null : full, opened.Calculator);
        // A stored revision marks the file as tracked. The first save to it then confirms the
        // overwrite and writes a backup copy.
        fileRevision = opened.Editable ? opened.Revision : null;
        firstTrackedSave = fileRevision != null;
        if (opened.Editable)
            status.Text = "Geöffnet: " + Path.GetFileName(filename) + " • Strg+S speichert in diese Datei.";
        else
            status.Text = (opened.ValuesOnly ? "Werte importiert: " : "Importiert: ") +
                Path.GetFileName(filename) + " • Als neue Datei speichern.";
        grid.Focus();
    }

    /// <summary>
    /// If the file size cannot be read, the limit falls back to 15 seconds.
    /// </summary>
    static TimeSpan ReadLimit(string filename) {
        long length = 0;
        try { length = new FileInfo(filename).Length; }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        // Integer division counts whole megabytes: a 5.5 MB file gives 5 * 10 = 50, so 65 seconds.
        // The added part is capped at 600, so no limit exceeds 615 seconds.
        return TimeSpan.FromSeconds(15 + Math.Min(600, length / 1048576 * 10));
    }

    /// <summary>
    /// Picks the message shown for a failed read, using three cases checked in order.
    /// </summary>
    internal static string ReadFailure(string filename, Exception error) {
        string message = error.Message ?? "";
        string name = Path.GetFileName(filename);
        // Data errors that already read as German user messages, detected by umlauts or words such
        // as Datei or Blatt, are passed through unchanged. The extension messages in ReadWorkbook
        // are examples.
        if (error is InvalidDataException &&
            Regex.IsMatch(message, "[äöüÄÖÜß]|\\b(?:Datei|Tabelle|Blatt|Arbeitsmappe)\\b"))
            return message;
        // Messages about limits become the size explanation, with the raw message appended as a
        // technical note.
        if (Regex.IsMatch(message, "too large|limited to|exceeds|limit",
            RegexOptions.IgnoreCase))
            return string.Format(UiLanguage.Text("„{0}“ ist zu groß für wellavel. Möglich sind 100 Blätter, je Blatt 100.000 Zeilen und 200 Spalten sowie 250.000 gefüllte Zellen."), name) +
                Environment.NewLine + Environment.NewLine + UiLanguage.Text("Technischer Hinweis:") + " " + message;
        // Anything else is reported as a damaged or mislabelled file, again with the raw message
        // appended.
        return string.Format(UiLanguage.Text("„{0}“ konnte nicht geöffnet werden. Die Datei ist beschädigt, unvollständig oder hat nicht das Format, das ihre Endung angibt. Deine aktuelle Arbeitsmappe bleibt unverändert."), name) +
            Environment.NewLine + Environment.NewLine + UiLanguage.Text("Technischer Hinweis:") + " " + message;
    }

    /// <summary>
    /// Runs on the worker thread. The extension alone picks the reader and decides whether the
    /// result can later be saved back to the same file.
    /// </summary>
    static OpenedWorkbook ReadWorkbook(string filename) {
        string extension = FileExtension(filename);
        string revision = null;
        bool editable = true, valuesOnly = false;
        Book opened;
        switch (extension) {
            case ".foxysheet": case ".cellwork":
                opened = Files.Open(filename); break;
            case ".ods": case ".ots": case ".fods":
                // Templates (.ots) open for editing but are treated as imports, so saving needs a
                // new name.
                editable = extension != ".ots";
                opened = Files.ReadOpenDocument(filename, extension == ".fods",
                    out revision);
                break;
            case ".xlsx": case ".xltx": case ".xlsm": case ".xltm":
                // Only plain .xlsx is editable in place; templates and macro workbooks are
                // imported.
                editable = @extension == ".xlsx";
                try {
                    // If the XLSX reader rejects the data, the file is read again as legacy Excel,
                    // and the result is treated as an import of values only, with no revision.
                    opened = Files.ReadXlsx(filename, out revision);
                } catch (InvalidDataException) {
                    // Files with these extensions may still hold older
                    // Excel data; read them with the legacy reader instead.
                    opened = Files.ReadLegacyExcel(filename);
                    revision = null; editable = false; valuesOnly = true;
                }
                break;
            case ".xls": case ".xlt": case ".xlsb":
                opened = Files.ReadLegacyExcel(filename);
                editable = false; valuesOnly = true; break;
            case ".xml":
                opened = Files.ReadSpreadsheetXml(filename);
                editable = false; valuesOnly = true; break;
            case ".tsv": case ".tab":
                opened = Files.ReadDelimited(filename, '\t');
                // Delimited text is always an import; .tsv and .tab force a tab delimiter.
                editable = false; break;
            case ".csv": case ".txt":
                // A null delimiter hands the choice of separator to ReadDelimited.
                opened = Files.ReadDelimited(filename, null);
                editable = false; break;
            case ".numbers": case ".gsheet":
                throw new InvalidDataException("Öffne die Datei in Apple Numbers oder Google Tabellen und exportiere sie als XLSX oder CSV.");
            default:
                throw new InvalidDataException(
                    "Dieses Tabellenformat wird nicht unterstützt. Unter Datei → Öffnen steht die Liste der Formate.");
        }
        // Preparing the calculator here keeps that work off the UI thread, and the cancellation
        // check lets the progress dialog stop it.
        Calculator prepared = new Calculator(opened);
        prepared.Prepare(Files.CheckReadCancellation);
        return new OpenedWorkbook { Book = opened, Calculator = prepared,
            Revision = revision, Editable = editable, ValuesOnly = valuesOnly };
    }

    // Saves in place when possible; asks for a file name on Save As, for a
    // new workbook, or when sheet objects need the native format.
    bool Save(bool saveAs) {
        FinishEdit();
        // The dialog opens for Save As, for an unsaved workbook, or when sheet objects would be
        // lost in a non-native target. In the objects case only the .foxysheet filter is offered.
        string target = path;
        bool objects = HasSheetObjects;
        if (saveAs || target == null || (objects &&
            !IsNativeExtension(FileExtension(target)))) {
            using (SaveFileDialog dialog = new SaveFileDialog {
                Filter = objects ? "wellavel (*.foxysheet)|*.foxysheet" :
                    "wellavel (*.foxysheet)|*.foxysheet|Excel (*.xlsx)|*.xlsx|OpenDocument (*.ods)|*.ods|Flat OpenDocument (*.fods)|*.fods",
                FilterIndex = objects ? 1 : SaveFilterIndex(path),
                AddExtension = true,
                FileName = Path.GetFileNameWithoutExtension(path ??
                    importedFilename ?? "Workbook") })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                target = dialog.FileName;
            }
        }
        // confirmFormatSave is true here, so the overwrite and OpenDocument warnings can still
        // cancel the save.
        return SaveWorkbook(target, true);
    }

    static string FileExtension(string filename) {
        return (Path.GetExtension(filename) ?? "").ToLowerInvariant();
    }

    static bool IsNativeExtension(string extension) {
        return extension == ".foxysheet" || extension == ".cellwork";
    }

    // The Save panel's Filter combo order: .foxysheet, .xlsx, .ods, .fods.
    static int SaveFilterIndex(string filename) {
        // The numbers must follow the order of the entries in Save's non-objects Filter string;
        // anything else selects .foxysheet.
        switch (FileExtension(filename)) {
        case ".xlsx": return 2;
        case ".ods": return 3;
        case ".fods": return 4;
        default: return 1;
        }
    }

    // Case-insensitively compares the given filename to the currently
    // opened one, resolving both to full paths first.
    bool IsCurrentPath(string filename) {
        // An unsaved workbook never matches.
        return path != null && string.Equals(Path.GetFullPath(filename),
            Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Saving or exporting over the imported source file is refused, so that file stays untouched.
    /// Both sides are compared as full paths, ignoring case.
    /// </summary>
    void ProtectImportedFile(string target) {
        if (string.Equals(importedFilename,
            Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Wähle einen neuen Dateinamen, damit die importierte Originaldatei erhalten bleibt.");
    }

    // True when any sheet has objects, an import recipe or a dashboard.
    bool HasSheetObjects {
        // Any one sheet with objects, a recipe or a dashboard makes the whole workbook require the
        // native format.
        get { return book.Sheets.Any(delegate(Sheet page) {
            return page.Objects.Count > 0 || page.Recipe != null ||
                page.DashboardId != null;
        }); }
    }

    bool SaveWorkbook(string target, bool confirmFormatSave) {
        // Normalising the target first makes the later path comparisons reliable.
        target = Path.GetFullPath(target);
        ProtectImportedFile(target);
        string extension = FileExtension(target);
        if (HasSheetObjects && !IsNativeExtension(extension))
            throw new InvalidOperationException(
                "Blattobjekte, Dashboards und Importrezepte bleiben beim Speichern als .foxysheet erhalten. Andere Formate sind über Export verfügbar.");
        bool xlsx = extension == ".xlsx";
        bool odf = extension == ".ods" || extension == ".fods";
        if (!xlsx && !odf && !IsNativeExtension(extension))
            throw new InvalidDataException(
                "Wähle .foxysheet, .xlsx, .ods oder .fods zum Speichern.");
        // A save counts as tracked only for XLSX or ODF written back to the file it was opened
        // from, while a revision from that open is still held.
        bool openedTracked = (xlsx || odf) && IsCurrentPath(target) &&
            fileRevision != null;
        // An unchanged tracked file is not rewritten at all.
        if (openedTracked && !history.Dirty) {
            status.Text = UiLanguage.Text("Keine Änderungen zu speichern.");
            return true;
        }
        string backup = null;
        if (openedTracked && firstTrackedSave) {
            if (confirmFormatSave) {
                string message = xlsx
                    ? "wellavel aktualisiert unterstützte Zelländerungen in dieser XLSX-Datei und sichert das Original daneben."
                    : "wellavel speichert die Änderungen in dieser Datei und legt eine Kopie des Originals daneben an. Funktionen und Formatierungen außerhalb des unterstützten Umfangs können in der bearbeiteten Datei entfallen.";
                if (MessageBox.Show(this, message,
                    "Tabellendatei überschreiben", MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                    != DialogResult.OK) return false;
            }
            // The backup sits next to the target with eight hex characters from a GUID, such as
            // Budget.original-1a2b3c4d.xlsx. The random part keeps repeated backups from clashing.
            backup = Path.Combine(Path.GetDirectoryName(target),
                Path.GetFileNameWithoutExtension(target) + ".original-" +
                Guid.NewGuid().ToString("N").Substring(0, 8) + extension);
        }
        // Warns when some formulas can only be stored as values in
        // OpenDocument.
        if (odf && !openedTracked && confirmFormatSave &&
            CheckOpenDocumentSave(target) && MessageBox.Show(this,
            "Einige Formeln lassen sich in OpenDocument nur als berechnete Werte speichern. Für die vollständigen Formeln kannst du XLSX oder .foxysheet wählen.",
            "OpenDocument speichern", MessageBoxButtons.OKCancel,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) != DialogResult.OK)
            return false;
        // Only tracked saves pass the revision read at open on to the writer.
        string expectedRevision = openedTracked ? fileRevision : null;
        // The book is captured in a local before the worker delegate runs.
        Book saving = book;
        string newRevision;
        using (FileProgress progress = new FileProgress("Arbeitsmappe speichern",
            target, false))
            newRevision = progress.Run(this, delegate(CancellationToken token) {
                if (xlsx && openedTracked) {
                    // A tracked XLSX whose structure has changed returns null, which triggers the
                    // error below before any workspace state changes.
                    if (!xlsxStructureChanged)
                        return Files.TryUpdateXlsx(target, saving,
                            expectedRevision, backup);
                    // A changed structure cannot be updated in place.
                    return null;
                }
                if (xlsx) return Files.WriteXlsx(target, saving, expectedRevision, backup);
                if (odf) return Files.WriteOpenDocument(target, saving, extension == ".fods",
                    expectedRevision, backup);
                // The native format returns no revision, so the workbook stops being tracked after
                // a native save.
                Files.Save(target, saving); return null;
            });
        if (xlsx && openedTracked && newRevision == null)
            throw new InvalidOperationException(
                "Diese Änderungen lassen sich nicht mit allen Bestandteilen der XLSX-Datei erhalten. Das Original wurde nicht verändert. Wähle Speichern unter und einen neuen Namen.");
        // State changes only after a successful write: the target becomes the path, the import
        // source is cleared, and the next save is no longer the first tracked one.
        path = target; importedFilename = null; fileRevision = newRevision;
        firstTrackedSave = false; xlsxStructureChanged = false;
        history.MarkSaved(); ClearRecoveryCheckpoint(); RefreshToolbar();
        status.Text = UiLanguage.Text("Gespeichert:") + " " + Path.GetFileName(path) +
            ((backup != null && File.Exists(backup)) ? " • " + UiLanguage.Text("Das Original liegt als Sicherung daneben.") : "");
        return true;
    }

    /// <summary>
    /// Returns true when the OpenDocument writer would store some formulas as values; the check
    /// runs under a progress dialog.
    /// </summary>
    bool CheckOpenDocumentSave(string target) {
        Book saving = book;
        using (FileProgress progress = new FileProgress(
            "OpenDocument-Kompatibilität prüfen", target, false))
            return progress.Run(this, delegate(CancellationToken token) {
                return Files.OpenDocumentWillUseValues(saving);
            });
    }

    // Exports the active sheet as .csv or .tsv, or the workbook as .xml or
    // .xlsx.
    void Export(string extension) {
        FinishEdit();
        // The CSV filter lists comma and semicolon variants with the same extension; FilterIndex
        // tells them apart below.
        string filter = extension == ".csv" ? "CSV mit Komma (*.csv)|*.csv|CSV mit Semikolon (*.csv)|*.csv"
            : extension == ".tsv" ? "Tabulatorgetrennt (*.tsv)|*.tsv"
            : extension == ".xml" ? "Excel 2003 XML (*.xml)|*.xml"
            : "Excel (*.xlsx)|*.xlsx";
        bool delimited = extension == ".csv" || extension == ".tsv";
        using (SaveFileDialog dialog = new SaveFileDialog { Filter = filter,
            DefaultExt = extension.Substring(1),
            AddExtension = true,
            FileName = (delimited ? sheet.Name : "Workbook") + extension })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            ProtectImportedFile(dialog.FileName);
            // An extension changed by hand in the dialog is rejected rather than silently written
            // in the wrong format.
            if (FileExtension(dialog.FileName) != extension)
                throw new InvalidDataException(
                    "Die Dateiendung muss zum gewählten Exportformat passen.");
            // Exporting XLSX over the file currently open goes through SaveWorkbook, so the same
            // rules for tracking, backups and objects apply.
            if (extension == ".xlsx" && IsCurrentPath(dialog.FileName)) {
                SaveWorkbook(dialog.FileName, true);
                return;
            }
            if (HasSheetObjects && (extension == ".xlsx" || extension == ".xml")
                && MessageBox.Show(this,
                "Die Exportdatei enthält keine wellavel-Blattobjekte, Dashboards oder Importrezepte. Formeln mit Bezügen auf wellavel-Objekte werden als berechnete Werte exportiert.",
                "Blattobjekte exportieren", MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                != DialogResult.OK) return;
            // TSV always uses a tab. For CSV, the second filter entry means semicolon and the
            // first means comma.
            char delimiter = extension == ".tsv" ? '\t'
                : dialog.FilterIndex == 2 ? ';' : ',';
            ExportWorkbook(dialog.FileName, extension, delimiter);
        }
    }

    // Runs off the UI thread, like a slow open, so a large export does not
    // freeze the window.
    void ExportWorkbook(string target, string extension, char delimiter) {
        // The book and active sheet are captured before the worker starts, so the export uses the
        // workbook as it was when started.
        Book source = book;
        // XLSX exports with sheet objects are written from a value snapshot, as the warning in
        // Export told the user.
        bool valuesOnly = HasSheetObjects && extension == ".xlsx";
        Sheet activeSheet = sheet;
        using (FileProgress progress = new FileProgress("Arbeitsmappe exportieren",
            target, false))
            progress.Run(this, delegate(CancellationToken token) {
            Book exportBook = valuesOnly ? SnapshotExportValues(source) : source;
            if (extension == ".xlsx") Files.WriteXlsx(target, exportBook, null, null);
            else if (extension == ".xml") Files.WriteSpreadsheetXml(target, exportBook);
            else Files.WriteDelimited(target, activeSheet,
                new Calculator(exportBook), delimiter);
            return true;
        });
        status.Text = "Exportiert: " + Path.GetFileName(target);
    }

    // Colours come from FoxTheme.
    static Color Ink { get { return FoxTheme.Ink; } }
    static Color Muted { get { return FoxTheme.Muted; } }
    static Color Paper { get { return FoxTheme.Canvas; } }
    static Color Line { get { return FoxTheme.Line; } }
    static Color Accent { get { return FoxTheme.Accent; } }
    static Color Mint { get { return FoxTheme.Selection; } }

    // Runs an action, showing any error to the user instead of crashing.
    void Guard(Action action) {
        try { action(); }
        catch (Exception error) {
            ShowError(error);
        }
    }

    void ShowError(Exception error) {
        // Demo limit errors get their own dialog; every other error shows its message in a
        // standard error box.
        DemoLimitException limit = error as DemoLimitException;
        if (limit != null) { ShowDemoLimit(limit); return; }
        MessageBox.Show(this, error.Message, "wellavel",
            MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
}
