/*
 * Implements the workbook window's structural and per-sheet operations. These include inserting or
 * deleting a row or column (rewriting formulas and sheet objects to match), freezing the top row
 * or first column, filling columns by heading from a typed command, swapping workbooks and sheets,
 * rebuilding the sheet tabs, a language dialog and a screenshot routine. Row and column shifts
 * validate and build the complete shifted state before calling history.Apply, so a rejected change
 * throws before anything is modified. Per-sheet view state lives in the positions, frozenViews and
 * filters dictionaries keyed by Sheet, which SetBook clears and SelectSheet reads and updates.
 * Cell keys are row * Book.Columns + column throughout, which AxisPosition and the key arithmetic
 * in shifting rely on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace wellavel {
    internal sealed partial class Workspace : Form {
        /// <summary>
        /// Builds a sample budget workbook, then saves two PNG screenshots: one of this window and
        /// one of the command window.
        /// </summary>
        private void CapturePreview(string filename) {
            SetBook(new Book(), null, false); Rename(sheet, "Monthly plan");
            var cells = new Dictionary<int, Cell>();
            string[,] values = { { "Category", "Budget", "Actual", "Remaining" },
                { "Housing", "1250", "1250", "=B2-C2" }, { "Groceries", "450", "382.79", "=B3-C3" },
                { "Transport", "180", "145.60", "=B4-C4" }, { "Utilities", "220", "193.42", "=B5-C5" },
                { "Total", "=SUM(B2:B5)", "=SUM(C2:C5)", "=SUM(D2:D5)" } };
            // Row 0 is the header and row 5 the total row; both are bold and filled. Every numeric
            // cell below the header gets a two-decimal thousands format.
            for (var r = 0; r < values.GetLength(0); r++) for (var col = 0; col < values.GetLength(1); col++)
                cells.Add(Book.Key(r, col), new Cell { Text = values[r, col],
                    Bold = r == 0 || r == 5, Fill = r == 0 ? 0xDDF4EC : r == 5 ? 0xE8DEF2 : 0,
                    Format = col > 0 && r > 0 ? "#,##0.00" : "" });
            ApplyCells(cells); Go(Book.Key(5, 3)); grid.Focus();
            // MarkSaved after setting the path makes the sample look like an unmodified saved file
            // in the toolbar and status.
            path = "Household budget.cellwork"; history.MarkSaved(); RefreshToolbar(); UpdateStatus();
            // Update forces a synchronous repaint so the bitmap shows the current state rather
            // than a pending one.
            Update(); CaptureWindow(this, filename);
            ShowCommandWindow(); commandWindow.Update();
            // The command window's image goes next to the main one; for example, shot.png gives
            // shot.commands.png.
            CaptureWindow(commandWindow, Path.ChangeExtension(filename, "commands.png"));
            commandWindow.Close();
        }
        /// <summary>
        /// Uses the form's outer Width and Height, so the capture includes the window frame, not
        /// just the client area.
        /// </summary>
        private static void CaptureWindow(Form window, string filename) {
            using (var image = new Bitmap(window.Width, window.Height))
            { window.DrawToBitmap(image, new Rectangle(0, 0, window.Width, window.Height)); image.Save(filename, ImageFormat.Png); }
        }
        private static void Require(bool condition, string step) {
            if (!condition) throw new InvalidOperationException("Windows smoke test failed: " + step);
        }
        /// <summary>
        /// Derives the row or column from the cursor key, and asks for confirmation only when
        /// deleting.
        /// </summary>
        private void ShiftSelectedAxis(bool rows, bool delete) {
            FinishEdit();
            var index = rows ? CurrentKey / Book.Columns : CurrentKey % Book.Columns;
            if (delete && MessageBox.Show(this, (rows ? "Zeile " + (index + 1) : "Spalte " + Book.Column(index)) + " löschen?", "Löschen", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            ShiftAxis(rows, index, delete);
        }
        /// <summary>
        /// Rejects merged cells, active filters and positions outside the axis. When inserting, it
        /// also rejects any stored or spilled cell on the last row or column, because that cell
        /// would be pushed off the grid.
        /// </summary>
        private void ShiftAxis(bool rows, int index, bool delete) {
            var target = sheet;
            if (target.Merges.Count > 0) throw new InvalidOperationException("Hebe die Zellverbindungen auf diesem Blatt vor Strukturänderungen auf.");
            if (filters.ContainsKey(target)) throw new InvalidOperationException("Hebe die Filter dieses Blatts auf, bevor du Zeilen oder Spalten einfügst oder löschst.");
            var axisLimit = rows ? OperationLimit : Book.Columns;
            if (index < 0 || index >= axisLimit) throw new InvalidOperationException("Die Position liegt außerhalb des Tabellenblatts.");
            if (!delete && (target.Cells.Keys.Any(key => AxisPosition(key, rows) == axisLimit - 1)
                || calculator.SpillKeys(target).Any(key => AxisPosition(key, rows) == axisLimit - 1)))
                throw new InvalidOperationException("Am Rand des Blattes stehen Daten. Einfügen würde Zellen aus dem Raster verschieben.");
            var beforeObjects = target.Objects;
            // Objects are shifted first because ShiftSheetObjects can throw, which leaves the
            // sheet untouched.
            var afterObjects = ShiftSheetObjects(beforeObjects, rows, index, delete, axisLimit);
            var before = target.Cells; var after = new Dictionary<int, Cell>();
            var updates = new List<Tuple<Sheet, int, Cell, Cell>>();
            // Walks every sheet, because formulas anywhere may point at the target sheet. The
            // target sheet gets a fully rebuilt dictionary, while other sheets only record cells
            // whose formula text changed.
            foreach (var s in book.Sheets) foreach (var pair in s.Cells.ToList()) { bool same = ReferenceEquals(s, target); int p = AxisPosition(pair.Key, rows);
                // Cells on a deleted line are dropped rather than moved.
                if (same && delete && p == index) continue;
                var formula = ShiftFormula(pair.Value.Text, s.Name, target.Name, rows, index, delete);
                if (formula.Length > 32767) throw new InvalidOperationException("Eine verschobene Formel wäre länger als 32.767 Zeichen.");
                // Copy-on-write: unchanged cells are shared between the before and after
                // dictionaries.
                var value = pair.Value; if (formula != value.Text) { value = value.Copy(); value.Text = formula; }
                // Cells at or past the index move by one line. For rows the key moves by
                // Book.Columns, for columns by 1. For example, deleting row index 2 moves a cell
                // in row index 4 to row index 3.
                if (same) { int next = pair.Key; if (p >= index) next += (delete ? -1 : 1) * (rows ? Book.Columns : 1); after.Add(next, value); }
                else if (!ReferenceEquals(value, pair.Value)) updates.Add(Tuple.Create(s, pair.Key, pair.Value, value));
            }
            CloseChartPanel();
            // The first delegate restores the old objects and cells; the second installs the
            // shifted objects, the new cell dictionary and the rewritten formulas on other sheets.
            history.Apply(() => { target.Objects = beforeObjects; UpdateShiftedCells(target, before, updates, false); },
                () => { target.Objects = afterObjects; UpdateShiftedCells(target, after, updates, true); });
            xlsxStructureChanged = true; RefreshData(true);
        }
        // Moves or removes sheet objects when the rows or columns they occupy change.
        private static List<SheetObject> ShiftSheetObjects(List<SheetObject> objects, bool rows, int index, bool delete, int limit) {
            var shifted = new List<SheetObject>();
            foreach (var old in objects) {
                // For an object spanning start..end on the axis, an index past end leaves it
                // unchanged. A delete hitting a single-line object removes it. Deleting the first
                // row of a table, chart or pivot, or deleting or inserting inside a pivot's
                // columns, throws instead. Otherwise the end always moves by one, and the start
                // moves only when the change lies before it. For example, rows 2..5 with an insert
                // at 4 become 2..6, and with a delete at 1 become 1..4.
                var start = AxisPosition(old.Start, rows); var end = AxisPosition(old.End, rows);
                if (index > end) { shifted.Add(old); continue; }
                if (delete && index >= start && start == end) continue;
                if (index >= start && ((rows && delete && index == start && (old.Kind == SheetObjectKind.Table || old.Kind == SheetObjectKind.Chart
                    || old.Kind == SheetObjectKind.Pivot)) || (!rows && old.Kind == SheetObjectKind.Pivot && (delete || index > start)))) throw new InvalidOperationException("Passe zuerst die Quelldefinition von „" + old.Name + "“ an.");
                var next = old.Copy(); int step = rows ? Book.Columns : 1;
                next.Start += step * (delete ? index < start ? -1 : 0 : index <= start ? 1 : 0);
                next.End += step * (delete ? -1 : 1);
                // An insert into an object that already reaches the last line would push it off
                // the grid.
                if ((!delete && end == limit - 1) || !next.Valid()) throw new InvalidOperationException("Die Änderung würde das Blattobjekt „" + old.Name + "“ ungültig machen. Passe zuerst seinen Bereich an.");
                shifted.Add(next);
            }
            return shifted;
        }
        private static void UpdateShiftedCells(Sheet target, Dictionary<int, Cell> cells,
            List<Tuple<Sheet, int, Cell, Cell>> updates, bool forward) {
            // Replaces the target's dictionary wholesale; the other sheets get either the new or
            // the old cell through Write, depending on direction.
            target.Cells = cells;
            foreach (var change in updates) change.Item1.Write(change.Item2, forward ? change.Item4 : change.Item3);
        }
        private static int AxisPosition(int key, bool rows) { return rows ? key / Book.Columns : key % Book.Columns; }
        private static string ShiftFormula(string formula, string source, string target,
            bool rows, int at, bool delete) {
            // Only text starting with "=" is treated as a formula.
            if (!formula.StartsWith("=")) return formula;
            return StructuralRefs.Replace(formula, hit => {
                // Matches in the text group (string literals) are kept unchanged.
                if (hit.Groups["text"].Success) return hit.Value;
                var qualifier = hit.Groups["sheet"].Value;
                // A quoted sheet name loses its outer quotes and has doubled quotes unescaped
                // before the comparison. An unqualified reference belongs to the formula's own
                // sheet.
                var unquoted = qualifier.StartsWith("'") ? qualifier.Substring(1, qualifier.Length - 2).Replace("''", "'") : qualifier;
                if (!string.Equals(qualifier.Length == 0 ? source : unquoted, target, StringComparison.OrdinalIgnoreCase)) return hit.Value;
                var firstText = hit.Groups["a"].Value; var secondText = hit.Groups["b"].Value;
                int first, last = -1;
                // Anything that does not parse as an address is left as written.
                if (!Book.TryAddress(firstText, out first) || (secondText.Length > 0 && !Book.TryAddress(secondText, out last))) return hit.Value;
                var firstPos = AxisPosition(first, rows);
                var lastPos = last < 0 ? firstPos : AxisPosition(last, rows);
                // Works on the sorted low/high span so that reversed ranges such as B5:B2 are
                // handled like B2:B5.
                var low = Math.Min(firstPos, lastPos); var high = Math.Max(firstPos, lastPos);
                // A reference confined to the deleted line becomes #REF!.
                if (delete && low == high && low == at) return "#REF!";
                // Deleting shrinks a range covering the line and pulls later lines back. Inserting
                // at or before a line pushes it forward. For example, rows 1..4 with an insert at
                // 2 give 1..5 (B2:B5 to B2:B6), and with a delete at 1 give 1..3 (B2:B5 to B2:B4).
                if (delete) { if (low > at) low--; if (high >= at) high--; }
                else { if (low >= at) low++; if (high >= at) high++; }
                int maximum = rows ? OperationLimit : Book.Columns;
                // A reference pushed past the last row or column becomes #REF!.
                if (high >= maximum) return "#REF!";
                // Restores the original orientation of reversed ranges.
                var newLow = firstPos <= lastPos ? low : high; var newHigh = firstPos <= lastPos ? high : low;
                // An unaffected reference keeps its exact original text.
                if (newLow == firstPos && newHigh == lastPos) return hit.Value;
                return (qualifier.Length == 0 ? "" : qualifier + "!") + ShiftedAddress(firstText, first, rows, newLow)
                    + (last < 0 ? "" : ":" + ShiftedAddress(secondText, last, rows, newHigh)) + hit.Groups["spill"].Value;
            });
        }
        /// <summary>
        /// Rebuilds one address with its $ markers. A leading $ marks an absolute column, and a $
        /// after the first character marks an absolute row. Only the shifted axis takes the
        /// replacement; the other coordinate comes from the parsed key, and the row is written
        /// 1-based.
        /// </summary>
        private static string ShiftedAddress(string original, int key, bool rows, int replacement) {
            return (original.StartsWith("$") ? "$" : "") + Book.Column(rows ? key % Book.Columns : replacement)
                + (original.IndexOf('$', 1) >= 0 ? "$" : "") + ((rows ? replacement : key / Book.Columns) + 1)
                    .ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// frozenViews stores a bitmask per sheet: bit 1 is the top row and bit 2 the first column.
        /// XOR toggles only the requested bit.
        /// </summary>
        private void ToggleFreeze(bool rows) {
            FinishEdit();
            int views;
            frozenViews.TryGetValue(sheet, out views);
            var flag = rows ? 1 : 2;
            // Freezing the top row is refused only when turning it on while a filter hides row 0.
            if (rows && !grid.Rows[0].Visible && (views & flag) == 0)
                throw new InvalidOperationException("Die erste Zeile ist ausgeblendet. Hebe den Filter vor dem Fixieren auf.");
            frozenViews[sheet] = views ^ flag;
            ApplyFrozenView();
            status.Text = ((views ^ flag) & flag) != 0 ? (rows ? "Oberste Zeile fixiert." : "Erste Spalte fixiert.") : "Fixierung aufgehoben.";
        }

        /// <summary>
        /// Dropping the dictionary entry clears both bits for the current sheet.
        /// </summary>
        private void ResetFreeze() {
            frozenViews.Remove(sheet);
            ApplyFrozenView();
            status.Text = "Fixierungen aufgehoben.";
        }

        private void ApplyFrozenView() {
            int views;
            frozenViews.TryGetValue(sheet, out views);
            // Frozen is assigned only when it differs from the stored bit.
            if (grid.Rows[0].Frozen != ((views & 1) != 0)) grid.Rows[0].Frozen = (views & 1) != 0;
            if (grid.Columns[0].Frozen != ((views & 2) != 0)) grid.Columns[0].Frozen = (views & 2) != 0;
            // Mono does not repaint the grid when Frozen changes.
            grid.Invalidate();
        }

        /// <summary>
        /// Opens a modal dialog whose owner-drawn list shows each language's flag and name. The
        /// language changes only on OK with a different selection.
        /// </summary>
        private void ShowLanguageSettings() {
            using (var form = new Form { Text = "Einstellungen", ClientSize = new Size(420, 160),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Font = cellFont })
            {
                var label = new Label { Text = "Sprache", AutoSize = true, Location = new Point(14, 14) };
                var combo = new ComboBox { Name = "InterfaceLanguage", DropDownStyle = ComboBoxStyle.DropDownList,
                    Bounds = new Rectangle(14, 38, 390, 26), AccessibleName = UiLanguage.Text("Sprachauswahl") };
                combo.DrawMode = DrawMode.OwnerDrawFixed; combo.ItemHeight = Math.Max(24, cellFont.Height + 7);
                combo.DrawItem += (sender, e) => {
                    e.DrawBackground();
                    if (e.Index >= 0) {
                        // The flag at the same index as the name is drawn 24x16, vertically
                        // centred. The text starts 34 pixels in, past the flag.
                        e.Graphics.DrawImage(LanguageFlags.Get(e.Index), e.Bounds.X + 4, e.Bounds.Y + (e.Bounds.Height - 16) / 2, 24, 16);
                        TextRenderer.DrawText(e.Graphics, UiLanguage.Names[e.Index], e.Font,
                            new Rectangle(e.Bounds.X + 34, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 34), e.Bounds.Height),
                            e.ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                    }
                    e.DrawFocusRectangle();
                };
                combo.Items.AddRange(UiLanguage.Names); combo.SelectedIndex = UiLanguage.Current;
                var hint = new Label { Text = "Diese Einstellung ändert die Sprache der Oberfläche.",
                    Bounds = new Rectangle(14, 74, 390, 34) };
                var save = new Button { Text = "Übernehmen", Bounds = new Rectangle(170, 114, 110, 31), DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Abbrechen", Bounds = new Rectangle(292, 114, 112, 31), DialogResult = DialogResult.Cancel };
                FoxTheme.StyleButton(save, true); FoxTheme.StyleButton(cancel, false);
                form.AcceptButton = save; form.CancelButton = cancel;
                form.Controls.AddRange(new Control[] { label, combo, hint, save, cancel });
                if (UiLanguage.Show(form, this) == DialogResult.OK && combo.SelectedIndex != UiLanguage.Current)
                    ChangeInterfaceLanguage(combo.SelectedIndex);
            }
        }

        /// <summary>
        /// Reapplies translated texts to this form, and to the command window only while it is open
        /// and not disposed, then rebuilds the language-dependent toolbar, tabs and menus.
        /// </summary>
        private void ApplyInterfaceLanguage() {
            UiLanguage.Apply(this);
            UpdateLanguagePicker();
            RefreshFilterMenu();
            if (commandWindow != null && !commandWindow.IsDisposed) {
                UiLanguage.Apply(commandWindow);
                commandWindow.RefreshCommandLanguage();
            }
            RefreshToolbar(); RefreshCommandScope(); RebuildTabs(); RefreshCommandBarLanguage(); RefreshDemoBadge(); RefreshEdition();
        }

        /// <summary>
        /// Returns null when none of the three command patterns match. Only the compact pattern
        /// supports the preview, empty-only and current-sheet options. Each target sheet's heading
        /// row is searched for every named column, and matching cells in populated rows below it
        /// are set to the value.
        /// </summary>
        private string FillWorkbookFromPrompt(string prompt) {
            var compact = ShortWorkbookFill.Match(prompt);
            var fill = compact.Success ? compact : WorkbookFillPrefix.Match(prompt);
            if (!fill.Success) fill = WorkbookFillSuffix.Match(prompt);
            if (!fill.Success) return null;
            bool preview = compact.Success && compact.Groups["preview"].Success;
            bool requireEmpty = compact.Success && compact.Groups["empty"].Success;
            var assignments = ReadHeadingAssignments(fill.Groups["clauses"].Value.Trim(), compact.Success);
            FinishEdit();
            var changes = new List<Tuple<Sheet, int, Cell, Cell>>(); int changedSheets = 0; int cellBalance = 0;
            var previewSheets = new List<string>(); var skipped = new List<string>();
            IEnumerable<Sheet> target = compact.Success && string.Equals(compact.Groups["scope"].Value, "blatt", StringComparison.OrdinalIgnoreCase)
                ? Enumerable.Repeat(sheet, 1) : book.Sheets;
            foreach (var page in target) {
                // first is the heading row; first > last means the sheet has no usable heading.
                int first, last; FilterBounds(page, out first, out last);
                if (first > last) { skipped.Add(page.Name + ": keine Überschrift"); continue; }
                var columns = new Dictionary<int, HeadingValue>();
                foreach (var assignment in assignments) {
                    // A heading must match exactly one column's displayed heading text, trimmed
                    // and case-insensitive. A missing or duplicated heading skips that assignment
                    // on this sheet, with a reason.
                    var matches = Enumerable.Range(0, Book.Columns).Where(col =>
                        string.Equals(assignment.Heading, calculator.Display(page, Book.Key(first, col)).Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
                    if (matches.Count == 1) columns.Add(matches[0], assignment);
                    else skipped.Add(page.Name + ": " + assignment.Heading + (matches.Count == 0 ? " fehlt" : " ist mehrdeutig"));
                }
                if (columns.Count == 0) continue;
                SheetFilter filter;
                filters.TryGetValue(page, out filter);
                // Only rows holding non-empty text or spilled values are candidates, so entirely
                // empty rows are never filled.
                var rows = page.Cells.Where(pair => pair.Value.Text.Length > 0).Select(pair => pair.Key / Book.Columns)
                    .Concat(calculator.SpillKeys(page).Select(key => key / Book.Columns)).Distinct().OrderBy(row => row);
                int before = changes.Count;
                foreach (var row in rows) {
                    // Rows above or at the heading row, and rows hidden by the sheet's filter, are
                    // skipped.
                    if (row <= first || (filter != null && SearchRowHidden(page, row, filter, first, last))) continue;
                    foreach (var assignment in columns) {
                        var key = Book.Key(row, assignment.Key);
                        var old = page.Read(key);
                        // In empty-only mode, occupied cells and spill children are skipped
                        // quietly; otherwise a spill child aborts the whole command.
                        if (requireEmpty && (old.Text.Length != 0 || calculator.IsSpillChild(page, key))) continue;
                        if (calculator.IsSpillChild(page, key)) throw new InvalidOperationException(page.Name + "!" + Book.Address(key) + " gehört zu einem dynamischen Formelbereich.");
                        var change = old.Copy(); change.Text = assignment.Value.Text;
                        if (assignment.Value.DateFormat != null) change.Format = assignment.Value.DateFormat;
                        if (old.Same(change)) continue;
                        if (changes.Count >= OperationLimit) throw new InvalidOperationException("Pro Befehl sind höchstens 100.000 geänderte Zellen möglich.");
                        // cellBalance is the net change in populated cells, used for the workbook
                        // cell limit check.
                        if (old.Empty && !change.Empty) cellBalance++;
                        if (!old.Empty && change.Empty) cellBalance--;
                        changes.Add(Tuple.Create(page, key, old.Copy(), change));
                    }
                }
                // At most eight sheets are listed in a preview.
                if (changes.Count > before) { changedSheets++; if (preview && previewSheets.Count < 8) previewSheets.Add(page.Name + ": " + (changes.Count - before) + " Zellen"); }
            }
            if (book.Sheets.Sum(page => page.Cells.Count) + cellBalance > CellLimit) throw new InvalidOperationException("Die Arbeitsmappe kann höchstens 250.000 belegte Zellen enthalten.");
            // A preview only validates the changes; otherwise they are applied.
            if (preview) ValidateWorkbookCellChanges(changes); else ApplyWorkbookCellChanges(changes);
            var result = (preview ? "Vorschau · " : "") + changes.Count.ToString("N0") + " Zellen auf " + changedSheets.ToString("N0") + (changedSheets == 1 ? " Blatt" : " Blättern") + (preview ? " würden geändert." : " geändert.");
            if (preview && previewSheets.Count > 0) result += Environment.NewLine + string.Join(" · ", previewSheets) + (changedSheets > previewSheets.Count ? " · +" + (changedSheets - previewSheets.Count) + " weitere" : "");
            if (skipped.Count > 0) result += Environment.NewLine + "Übersprungen: " + string.Join("; ", skipped.Take(8)) + (skipped.Count > 8 ? "; +" + (skipped.Count - 8) + " weitere." : ".");
            if (preview && changes.Count > 0) result += Environment.NewLine + "Zum Anwenden entferne das ? vor dem Doppelpunkt.";
            return result;
        }

        /// <summary>
        /// Parses the clause text one heading/value pair at a time. Each match must start exactly
        /// where the previous one ended, so stray text between clauses is rejected.
        /// </summary>
        private static List<HeadingValue> ReadHeadingAssignments(string clauses, bool compact) {
            var result = new List<HeadingValue>(); var headings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (clauses.Length == 0) throw new InvalidOperationException("Gib mindestens einen Spaltennamen und einen Wert an, zum Beispiel: alle: Prüfer=G.A.");
            for (int position = 0; position < clauses.Length; ) {
                var clause = (compact ? ShortHeadingAssignment : HeadingAssignment).Match(clauses, position);
                if (!clause.Success || clause.Index != position) throw new InvalidOperationException(compact ? "Beispiel: alle: Prüfer=G.A.; Datum=7.1.2027" : "Beispiel: Fülle über alle Tabellenblätter die Spalte \"Prüfer\" mit \"G.A.\" und \"Datum\" mit \"7.1.2027\".");
                var heading = Unquote(clause.Groups["heading"].Value).Trim();
                var rawValue = clause.Groups["value"].Value.Trim();
                // In compact form a value is required, and a value that opens with a quote but is
                // unchanged by Unquote is rejected as unclosed.
                if (compact && (rawValue.Length == 0 || "\"„“'".IndexOf(rawValue[0]) >= 0 && rawValue == Unquote(rawValue))) throw new InvalidOperationException("Gib einen Wert an und schließe Anführungszeichen. Zum Leeren verwende zwei Anführungszeichen.");
                var value = Unquote(rawValue);
                // Headings must be non-empty and unique ignoring case.
                if (heading.Length == 0 || !headings.Add(heading)) throw new InvalidOperationException("Gib jede Spaltenüberschrift genau einmal an.");
                string format = null;
                // Unless marked literal, a d.M.yyyy value is stored as yyyy-MM-dd text with a
                // dd.MM.yyyy format. Years before 1900 are rejected.
                if (!clause.Groups["literal"].Success && Regex.IsMatch(value, @"^\d{1,2}\.\d{1,2}\.\d{4}$")) {
                    DateTime parsed;
                    if (!DateTime.TryParseExact(value, "d.M.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) || parsed.Year < 1900) throw new InvalidOperationException("Ungültiges Datum: " + value);
                    value = parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); format = "dd.MM.yyyy";
                } else if (value.Length > 0 && (clause.Groups["literal"].Success || value.StartsWith("=") || value.StartsWith("'"))) value = "'" + value;
                if (value.Length > 32767) throw new InvalidOperationException("Ein Wert darf höchstens 32.767 Zeichen enthalten.");
                result.Add(new HeadingValue { Heading = heading, Text = value, DateFormat = format });
                position = clause.Index + clause.Length;
                // A trailing separator with nothing after it is an error.
                if (clause.Groups["and"].Success && position == clauses.Length) throw new InvalidOperationException("Nach dem Trennzeichen fehlt eine Spalte mit ihrem Wert.");
            }
            return result;
        }

        /// <summary>
        /// Resets all state tied to the previous book. The per-sheet dictionaries are cleared
        /// because their keys belong to the old book's sheets.
        /// </summary>
        private void SetBook(Book newBook, string filename, bool imported, string importedFrom = null, Calculator prepared = null) {
            CancelFormatPainter();
            if (book != null) ClearRecoveryCheckpoint();
            book = newBook; path = filename; importedFilename = importedFrom; fileRevision = null; firstTrackedSave = false; xlsxStructureChanged = false; calculator = prepared ?? new Calculator(book); history = new History(imported);
            positions.Clear(); frozenViews.Clear(); filters.Clear();
            // Clearing sheet first stops SelectSheet from saving a cursor position for a sheet of
            // the old book.
            sheet = null; SelectSheet(book.Sheets[0]);
        }
        private void SelectSheet(Sheet target) {
            CloseChartPanel();
            // The outgoing sheet's cursor is remembered only while that sheet still belongs to the
            // book.
            if (sheet != null && book.Sheets.Contains(sheet)) { FinishEdit(); positions[sheet] = CurrentKey; }
            updating = true;
            // updating stays set while the grid is reset, and the finally block clears it even if
            // Go throws. A sheet with no saved position opens at key 0.
            try { SetHiddenRows(new HashSet<int>()); sheet = target; commandContextValid = false; ApplyFrozenView(); int key; if (!positions.TryGetValue(target, out key)) key = 0; Go(key); }
            finally { updating = false; }
            RebuildTabs(); grid.Invalidate(); ApplyFilter(); RefreshWrappedCells();
        }
        private void RebuildTabs() {
            tabs.SuspendLayout();
            while (tabs.Controls.Count > 0) tabs.Controls[0].Dispose();
            var add = TabButton("+", false); add.AccessibleName = UiLanguage.Text("Tabellenblatt hinzufügen");
            add.Click += (sender, e) => Guard(AddSheet); tabs.Controls.Add(add);
            Button active = null;
            foreach (var tab in book.Sheets) {
                var button = TabButton(tab.Name, ReferenceEquals(tab, sheet));
                if (ReferenceEquals(tab, sheet)) active = button;
                button.Click += (sender, e) => Guard(() => { SelectSheet(tab); grid.Focus(); });
                var menu = new ContextMenuStrip();
                menu.Items.Add(UiLanguage.Text("Blatt umbenennen…"), null, (sender, e) => Guard(() => RenameSheet(tab)));
                menu.Items.Add(UiLanguage.Text("Blatt löschen…"), null, (sender, e) => Guard(() => DeleteSheet(tab)));
                // Each context menu is disposed together with its button.
                button.ContextMenuStrip = menu; button.Disposed += (sender, e) => menu.Dispose();
                tabs.Controls.Add(button);
            }
            tabs.ResumeLayout();
            if (active != null) tabs.ScrollControlIntoView(active);
        }
        private Button TabButton(string name, bool active) {
            // UseMnemonic is off so that an & in a sheet name is shown literally; the "+" button
            // gets a narrower minimum width.
            var button = new Button { Text = name, AutoSize = true, MinimumSize = new Size(name == "+" ? 36 : 92, 31), Height = 31, Font = active ? boldFont : cellFont, Margin = new Padding(3, 0, 3, 0), UseMnemonic = false };
            FoxTheme.StyleButton(button, false);
            // In high-contrast mode the active tab keeps the theme colours and is marked only by
            // the bold font.
            if (active && !FoxTheme.HighContrast) { button.BackColor = Mint; button.ForeColor = Accent; button.FlatAppearance.BorderColor = Accent; }
            return button;
        }
        private void AddSheet() { FinishEdit(); InsertSheet(MakeSheet("")); grid.Focus(); }
        private Sheet MakeSheet(string name) {
            if (book.Sheets.Count >= 100) throw new InvalidOperationException("The workbook already contains 100 sheets.");
            // An empty name becomes the first unused "Sheet n".
            if (name.Length == 0) { int i = 1; while (book.Find("Sheet " + i) != null) i++; name = "Sheet " + i; }
            if (!Book.ValidName(name) || book.Find(name) != null) throw new InvalidOperationException("Wähle einen eindeutigen Blattnamen mit höchstens 31 Zeichen.");
            return new Sheet { Name = name };
        }
        private void InsertSheet(Sheet added) {
            CheckDemoSheet();
            // Rejects the sheet if its cells would push the workbook over CellLimit.
            if (book.Sheets.Sum(s => s.Cells.Count) + added.Cells.Count > CellLimit)
                throw new InvalidOperationException("The workbook is limited to 250,000 populated cells.");
            history.Apply(() => book.Sheets.Remove(added), () => book.Sheets.Add(added));
            // The calculator is reset after the sheet list changes, then the new sheet is
            // selected.
            calculator.Reset(); SelectSheet(added);
        }
    }
}
