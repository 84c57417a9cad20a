/*
 * Runs the workspace's command bar: a text field with a placeholder label, a run button and a
 * feedback line below it. As the user types, UpdateCommandPreview offers an example prompt, asks
 * UnderstandPrompt for a rewrite and collects the cells the prompt refers to into previewAreas,
 * which InCommandPreview and CommandPreviewEdges answer from per cell. Prompts from the bar and
 * from the separate command window both run through RunConsolePrompt, which checks the demo quota,
 * executes, retries once with the rewrite on error and counts only successes. The bar keeps its
 * own history of up to 100 prompts, walked with Up and Down.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace wellavel {
    sealed partial class Workspace {
        /// <summary>
        /// Lays out the input field and a fixed 118-pixel run button in one row, and wires typing,
        /// keys and clicks to the preview, history and run logic below.
        /// </summary>
        Control BuildCommandBar() {
            TableLayoutPanel bar = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty,
                Padding = new Padding(14, 7, 14, 3), BackColor = Paper,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100), new ColumnStyle(SizeType.Absolute, 118) },
                RowStyles = { new RowStyle(SizeType.Percent, 100) }
            };
            // The right padding of 70 keeps the typed text clear of the field's right end; the
            // left 40 does the same at the start.
            CommandField field = new CommandField {
                Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 0), Padding = new Padding(40, 9, 70, 6)
            };
            commandInput.Name = "CommandBarInput";
            commandInput.AccessibleName = "Befehl eingeben";
            commandInput.BorderStyle = BorderStyle.None;
            commandInput.Dock = DockStyle.Fill;
            commandInput.Font = new Font("Segoe UI", 11F);
            commandInput.BackColor = FoxTheme.Surface;
            commandInput.ForeColor = Ink;
            commandInput.MaxLength = 32767;

            commandPlaceholder.Name = "CommandBarPlaceholder";
            commandPlaceholder.Text = CommandBarPlaceholder;
            commandPlaceholder.Dock = DockStyle.Fill;
            commandPlaceholder.Font = commandInput.Font;
            commandPlaceholder.ForeColor = Muted;
            commandPlaceholder.BackColor = FoxTheme.Surface;
            commandPlaceholder.AutoEllipsis = true;
            commandPlaceholder.Cursor = Cursors.IBeam;
            // The placeholder lies over the input, so a click on it must hand focus on or the
            // caret could not be reached.
            commandPlaceholder.Click += delegate { commandInput.Focus(); };

            field.Controls.Add(commandPlaceholder);
            field.Controls.Add(commandInput);
            // The placeholder is added first and the input second, so it has to be raised to sit
            // above the input; UpdateCommandPreview hides it whenever there is text.
            commandPlaceholder.BringToFront();
            field.Click += delegate { commandInput.Focus(); };
            // The field is repainted on focus changes because its look depends on IsActive, which
            // reads the input's focus.
            commandInput.GotFocus += delegate { field.Invalidate(); };
            commandInput.LostFocus += delegate { field.Invalidate(); };
            field.IsActive = delegate { return commandInput.Focused; };

            commandRun.Name = "CommandBarRun";
            commandRun.Text = "Ausführen";
            commandRun.Dock = DockStyle.Fill;
            commandRun.Margin = new Padding(0, 1, 0, 1);
            FoxTheme.StyleButton(commandRun, true);
            commandRun.Click += delegate { Guard(RunCommandBar); };

            bar.Controls.Add(field, 0, 0);
            bar.Controls.Add(commandRun, 1, 0);
            // Every edit, including the Clear done after a successful run, recomputes suggestion,
            // rewrite and highlighted cells.
            commandInput.TextChanged += delegate { Guard(UpdateCommandPreview); };
            commandInput.KeyDown += CommandBarKey;
            return bar;
        }

        /// <summary>
        /// The feedback line is indented 56 pixels; UseMnemonic is off so an ampersand in a reply
        /// shows as text.
        /// </summary>
        Control BuildCommandFeedback() {
            commandFeedback.Name = "CommandBarFeedback";
            commandFeedback.Dock = DockStyle.Fill;
            commandFeedback.Margin = Padding.Empty;
            commandFeedback.Padding = new Padding(56, 0, 14, 0);
            commandFeedback.BackColor = Paper;
            commandFeedback.ForeColor = Muted;
            commandFeedback.Font = new Font("Segoe UI", 9F);
            commandFeedback.TextAlign = ContentAlignment.TopLeft;
            commandFeedback.AutoEllipsis = true;
            commandFeedback.UseMnemonic = false;
            commandFeedback.Text = CommandBarHint;
            return commandFeedback;
        }
        /// <summary>
        /// A pending cell edit is committed first so the bar does not take focus while the grid
        /// still holds an open editor.
        /// </summary>
        void FocusCommandBar() { FinishEdit(); commandInput.Focus(); commandInput.SelectAll(); }

        void CommandBarKey(object sender, KeyEventArgs e) {
            switch (e.KeyCode) {
                case Keys.Return:
                    e.SuppressKeyPress = true;
                    Guard(RunCommandBar);
                    break;
                case Keys.Escape:
                    e.SuppressKeyPress = true;
                    // Escape works in two steps: with text that is not fully selected it selects
                    // all; a second press clears and returns focus to the grid.
                    if (commandInput.TextLength > 0 && commandInput.SelectionLength != commandInput.TextLength)
                        commandInput.SelectAll();
                    else {
                        commandInput.Clear();
                        grid.Focus();
                    }
                    break;
                case Keys.Up:
                case Keys.Down:
                    // Modified arrows and an empty history are left to the text box's default
                    // handling.
                    if (e.Modifiers != Keys.None || barHistory.Count == 0) break;
                    e.SuppressKeyPress = true;
                    // The draft is saved only while in the draft slot, so moving within history
                    // never overwrites it and Down there keeps the typed text.
                    if (barHistoryPosition == barHistory.Count)
                        barDraft = commandInput.Text;
                    // Position ranges from 0 to Count, where Count is the draft slot. Example with
                    // three entries at position 3: Up shows entry 2, Up again entry 1, Down at 3
                    // stays at 3 and shows the draft.
                    barHistoryPosition = Math.Max(0, Math.Min(barHistory.Count, barHistoryPosition + (e.KeyCode == Keys.Up ? -1 : 1)));
                    commandInput.Text = barHistoryPosition == barHistory.Count ? barDraft : barHistory[barHistoryPosition];
                    // The caret goes to the end so the recalled prompt can be extended right away.
                    commandInput.SelectionStart = commandInput.TextLength;
                    break;
            }
        }
        /// <summary>
        /// Returns whether a suggestion was taken over, so the caller knows if the key was used;
        /// nothing happens unless the input has focus.
        /// </summary>
        bool AcceptCommandSuggestion() {
            if (!commandInput.Focused || barSuggestion == null) return false;
            commandInput.Text = barSuggestion.Prompt;
            commandInput.SelectionStart = commandInput.TextLength;
            return true;
        }

        void RunCommandBar() {
            string text = commandInput.Text.Trim();
            if (text.Length == 0) { commandInput.Focus(); return; }
            // Commits any open cell edit so the prompt sees the current cell contents.
            FinishEdit();
            // A prompt equal to the last entry is not stored twice; older repeats stay.
            if (barHistory.Count == 0 || barHistory[barHistory.Count - 1] != text) barHistory.Add(text);
            // One add per run means one removal keeps the list at 100 by dropping the oldest.
            if (barHistory.Count > 100) barHistory.RemoveAt(0);
            barHistoryPosition = barHistory.Count;
            barDraft = "";
            // The undo revision is noted before running so the reply can tell whether the prompt
            // actually changed the workbook.
            int revision = history.Revision;
            ConsoleReply reply = RunConsolePrompt(text);
            string[] lines = (reply.Text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string line = lines.Length == 0 ? "" : lines[0];
            // Only the first reply line fits the bar; longer replies point to the command window.
            // The undo hint is shown only for a single-line success that changed the revision.
            if (lines.Length > 1) line += "  ·  " + UiLanguage.Text("Mehr im Befehlsfenster (Strg+Umschalt+K)");
            else if (!reply.Error && !reply.Preview && history.Revision != revision) line += "  ·  " + UiLanguage.Text("Strg+Z macht das rückgängig.");
            if (!License.Full) line += "  ·  " + DemoCommandsLeft();
            // Prefix symbol and colour pick among three states, with error taking precedence over
            // preview.
            commandFeedback.Text = (reply.Error ? "⚠  " : reply.Preview ? "◌  " : "✓  ") + line;
            commandFeedback.ForeColor = reply.Error ? FoxTheme.Error : reply.Preview ? FoxTheme.Copper : FoxTheme.Accent;
            if (commandWindow != null && !commandWindow.IsDisposed) commandWindow.Record(text, reply);
            // Set before Clear on purpose: Clear fires TextChanged, and UpdateCommandPreview sees
            // the flag with empty input and leaves this result on the feedback line.
            barResultShown = true;
            // Successful prompts are cleared; errors and previews keep their text with the caret
            // at the end for correction.
            if (!reply.Error && !reply.Preview) commandInput.Clear();
            else commandInput.SelectionStart = commandInput.TextLength;
            RefreshCommandScope();
            commandInput.Focus();
        }

        void UpdateCommandPreview() {
            // The placeholder shows whenever the input is empty, focused or not.
            commandPlaceholder.Visible = commandInput.TextLength == 0;
            string original = commandInput.Text, text = original.Trim();
            // Suggestions start at two trimmed characters; the untrimmed text goes to Suggest.
            barSuggestion = text.Length < 2 ? null : CommandExamples.Suggest(original, CommandExamples.All().Select(item => LocalizedCommands.Example(item, UiLanguage.Current)));
            // Once the user has typed a space, only suggestions that literally continue the text
            // are kept, so a suggestion matched on other grounds is dropped.
            if (barSuggestion != null && text.Contains(" ")
                && !barSuggestion.Prompt.StartsWith(text, StringComparison.OrdinalIgnoreCase)) barSuggestion = null;
            // A rewrite is tried from three characters on, and if there is one it replaces the
            // suggestion.
            string understood = text.Length < 3 ? null : UnderstandPrompt(original);
            if (understood != null) barSuggestion = null;
            // The rewrite, when present, decides which cells light up, so the highlight matches
            // what would actually run.
            var areas = sheet == null || text.Length == 0 ? new List<CellArea>() : PreviewAreas(understood ?? original);
            // Areas are compared in order; the grid is repainted only when the list changed, which
            // avoids a repaint per keystroke.
            bool changed = areas.Count != previewAreas.Count
                || areas.Where(delegate(CellArea area, int index) { return !SameArea(area, previewAreas[index]); }).Any();
            previewAreas.Clear();
            previewAreas.AddRange(areas);
            if (changed) grid.Invalidate();

            var notes = new List<string>();
            if (understood != null) notes.Add(UiLanguage.Text("Verstanden als:") + " " + understood);
            if (previewAreas.Count > 0) {
                // An area is left out of the listing when another area contains it; among
                // identical areas only the first is listed. Example: A1:B5 and B2 list only A1:B5.
                var reported = previewAreas
                    .Where(delegate(CellArea area, int index) {
                        return !previewAreas.Where(delegate(CellArea other, int otherIndex) {
                            return otherIndex != index && Contains(other, area) && (!SameArea(other, area) || otherIndex < index);
                        }).Any();
                    }).ToList();
                // Single cells are shown as an address, larger areas by their own text, followed
                // by the cell count of the union.
                notes.Add(UiLanguage.Text("Betrifft") + " " + string.Join(", ", reported.Select(
                    delegate(CellArea area) { return area.Count == 1 ? Book.Address(Book.Key(area.Top, area.Left)) : area.ToString(); })) + " · "
                    + string.Format(UiLanguage.Text("{0} Zellen"), CountUnion(reported).ToString("N0")));
            }
            if (barSuggestion != null) notes.Add(string.Format(UiLanguage.Text("Tab übernimmt: {0}"), barSuggestion.Prompt));
            // After a run the input is empty and barResultShown is set, so the run's result stays
            // until the user types again.
            if (commandInput.TextLength == 0 && barResultShown) return;
            barResultShown = false;
            commandFeedback.ForeColor = previewAreas.Count > 0 || understood != null ? FoxTheme.Copper : Muted;
            commandFeedback.Text = notes.Count == 0 ? UiLanguage.Text(CommandBarHint) : string.Join("   ·   ", notes);
        }
        static bool Contains(CellArea outer, CellArea inner) {
            return inner.Top >= outer.Top && inner.Bottom <= outer.Bottom && inner.Left >= outer.Left && inner.Right <= outer.Right;
        }
        /// <summary>
        /// Adds up area sizes and removes overlap only when there are at least two areas and no
        /// more than 500000 cells, since deduplication visits every cell. Example: A1:B2 and B2:C3
        /// sum to 8 but give 7; above the limit the plain sum, which may count overlap twice, is
        /// returned.
        /// </summary>
        static long CountUnion(List<CellArea> areas) {
            long total = areas.Sum(area => area.Count);
            if (areas.Count < 2 || total > 500000) return total;
            var keys = new HashSet<int>();
            foreach (CellArea area in areas)
                for (int row = area.Top; row <= area.Bottom; row++)
                    for (int column = area.Left; column <= area.Right; column++) keys.Add(Book.Key(row, column));
            return keys.Count;
        }
        static bool SameArea(CellArea a, CellArea b) { return a.Top == b.Top && a.Left == b.Left && a.Bottom == b.Bottom && a.Right == b.Right; }
        List<CellArea> PreviewAreas(string prompt) {
            var areas = new List<CellArea>();
            // Quoted text is blanked with spaces of equal length, so references and column letters
            // inside quotes are ignored while match positions stay the same.
            string text = BarQuoted.Replace(prompt, delegate(Match match) { return new string(' ', match.Length); });
            foreach (Match match in BarReference.Matches(text)) {
                int first;
                // Matches that do not form a valid address, at either end of a range, are skipped.
                if (!Book.TryAddress(match.Groups["c1"].Value + match.Groups["r1"].Value, out first)) continue;
                int last = first;
                if (match.Groups["c2"].Success && !Book.TryAddress(match.Groups["c2"].Value + match.Groups["r2"].Value, out last)) continue;
                AddPreviewArea(areas, new CellArea(first, last));
            }
            int firstRow, lastRow;
            // Without any filled cell there are no rows to span, so only explicit references
            // count.
            if (!UsedRows(out firstRow, out lastRow)) return areas;
            // With more than one used row the first is treated as a heading and skipped. Example:
            // rows 0 to 9 give data rows 1 to 9; a single used row 4 gives just row 4.
            int dataFirst = lastRow > firstRow ? firstRow + 1 : firstRow;
            foreach (Match match in BarColumnLetter.Matches(text)) {
                int column = ColumnIndex(match.Groups["col"].Value);
                if (column >= 0) AddPreviewArea(areas, new CellArea(Book.Key(dataFirst, column), Book.Key(lastRow, column)));
            }
            // Headings are read from the unblanked prompt, because names may be quoted; assignment
            // parts split on semicolons add the name before each equals sign, stripped of spaces
            // and quotes.
            var names = BarHeading.Matches(prompt).Cast<Match>().Select(delegate(Match match) { return match.Groups["name"].Value; }).ToList();
            Match assignments = BarAssignments.Match(prompt);
            if (assignments.Success)
                names.AddRange(assignments.Groups["rest"].Value.Split(';').Where(delegate(string part) { return part.Contains("="); })
                    .Select(delegate(string part) { return part.Substring(0, part.IndexOf('=')).Trim().Trim('"'); }));
            foreach (string name in names.Where(delegate(string item) { return item.Length > 0; })) {
                int column = HeadingColumn(firstRow, name);
                if (column >= 0) AddPreviewArea(areas, new CellArea(Book.Key(dataFirst, column), Book.Key(lastRow, column)));
            }
            return areas;
        }
        /// <summary>
        /// Stops at MaxPreviewAreas and drops exact duplicates, so the first occurrence keeps its
        /// place.
        /// </summary>
        static void AddPreviewArea(List<CellArea> areas, CellArea area) {
            if (areas.Count >= MaxPreviewAreas || areas.Any(delegate(CellArea existing) { return SameArea(existing, area); })) return;
            areas.Add(area);
        }
        /// <summary>
        /// Returns -1 when the letters plus row 1 do not form a valid address.
        /// </summary>
        static int ColumnIndex(string letters) {
            // Keys are row * 200 + column (Book.Key), so the remainder is the column.
            // Example: key 203 is row 1, column 3.
            int key; return Book.TryAddress(letters + "1", out key) ? key % Book.Columns : -1;
        }
        /// <summary>
        /// Finds the lowest and highest row holding non-empty text; dictionary order is not relied
        /// on, so both ends are tracked. Returns false, with both rows 0, on a sheet without text.
        /// </summary>
        bool UsedRows(out int first, out int last) {
            first = last = 0; bool any = false;
            foreach (var item in sheet.Cells) {
                if (item.Value.Text.Length == 0) continue;
                int row = item.Key / Book.Columns;
                if (!any) { first = last = row; any = true; }
                else { first = Math.Min(first, row); last = Math.Max(last, row); }
            }
            return any;
        }
        /// <summary>
        /// Scans the row left to right and returns the first column whose displayed value, so a
        /// formula's result, equals the name ignoring case and surrounding spaces; -1 if none.
        /// </summary>
        int HeadingColumn(int row, string name) {
            for (int column = 0; column < Book.Columns; column++) {
                Cell item;
                if (sheet.Cells.TryGetValue(Book.Key(row, column), out item) && item.Text.Length != 0
                    && string.Equals(calculator.Display(sheet, Book.Key(row, column)).Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)) return column;
            }
            return -1;
        }
        void ClearCommandPreview() {
            // Skips the repaint when nothing was highlighted.
            if (previewAreas.Count == 0) return;
            previewAreas.Clear();
            grid.Invalidate();
        }
        bool InCommandPreview(int row, int column) {
            foreach (CellArea area in previewAreas)
                if (row >= area.Top && row <= area.Bottom && column >= area.Left && column <= area.Right) return true;
            return false;
        }
        /// <summary>
        /// Returns a bit mask of the area borders that run through this cell: 1 left, 2 top, 4
        /// right, 8 bottom, merged over every area covering it. Example: a one-cell area gives 15;
        /// the top-left cell of A1:C3 gives 3.
        /// </summary>
        int CommandPreviewEdges(int row, int column) {
            int edges = 0;
            foreach (CellArea area in previewAreas) {
                if (row < area.Top || row > area.Bottom || column < area.Left || column > area.Right) continue;
                if (column == area.Left) edges |= 1;
                if (row == area.Top) edges |= 2;
                if (column == area.Right) edges |= 4;
                if (row == area.Bottom) edges |= 8;
            }
            return edges;
        }
        static void PaintCommandPreviewEdges(Graphics graphics, Rectangle bounds, int edges) {
            if (edges == 0) return;
            using (Pen pen = new Pen(FoxTheme.HighContrast ? SystemColors.Highlight : FoxTheme.Copper, 2) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }) {
                // The 2-pixel dashed line is inset by one pixel at the start and two at the end so
                // it stays inside the cell's bounds.
                int left = bounds.Left + 1, top = bounds.Top + 1, right = bounds.Right - 2, bottom = bounds.Bottom - 2;
                if ((edges & 1) != 0) graphics.DrawLine(pen, left, top, left, bottom);
                if ((edges & 2) != 0) graphics.DrawLine(pen, left, top, right, top);
                if ((edges & 4) != 0) graphics.DrawLine(pen, right, top, right, bottom);
                if ((edges & 8) != 0) graphics.DrawLine(pen, left, bottom, right, bottom);
            }
        }
        /// <summary>
        /// The feedback text is reset only while the input is empty, but its colour always returns
        /// to muted.
        /// </summary>
        void RefreshCommandBarLanguage() {
            commandPlaceholder.Text = UiLanguage.Text(CommandBarPlaceholder);
            commandInput.AccessibleName = UiLanguage.Text("Befehl eingeben");
            if (commandInput.TextLength == 0) commandFeedback.Text = UiLanguage.Text(CommandBarHint);
            commandFeedback.ForeColor = Muted;
        }
        void ShowCommandWindow() {
            // Only one command window exists; a second request brings the open one forward.
            if (commandWindow != null && !commandWindow.IsDisposed) { commandWindow.Activate(); return; }
            FinishEdit();
            // The window is given RunConsolePrompt, so its prompts pass the same quota and rewrite
            // path as the bar.
            CommandConsole window = new CommandConsole(cellFont, Icon, RunConsolePrompt);
            // Dropping the reference on close lets the next request build a new window and stops
            // RunCommandBar from recording into a closed one.
            window.FormClosed += delegate { commandWindow = null; };
            commandWindow = window;
            RefreshCommandScope();
            UiLanguage.Apply(window);
            window.Show(this);
        }
        /// <summary>
        /// Tells the open window which sheet and cell a prompt would act on; nothing happens
        /// without a window or sheet.
        /// </summary>
        void RefreshCommandScope() { if (commandWindow != null && !commandWindow.IsDisposed && sheet != null) commandWindow.SetScope(sheet.Name, Book.Address(CurrentKey)); }
        ConsoleReply RunConsolePrompt(string prompt) {
            // Console and bar share one quota: rejected prompts are free.
            try { CheckDemoCommand(); } catch (DemoLimitException limit) { BeginInvoke(new Action(() => ShowDemoLimit(limit))); return new ConsoleReply(limit.Message, true, false); }
            ConsoleReply first = TryConsolePrompt(prompt);
            // On an error the prompt is run once more in its rewritten form; if that also fails,
            // the first error is returned.
            if (first.Error) {
                string rewrite = UnderstandPrompt(prompt);
                if (rewrite != null) {
                    ConsoleReply second = TryConsolePrompt(rewrite);
                    if (!second.Error) {
                        string body = second.Text ?? "", note = UiLanguage.Text("Verstanden als:") + " " + rewrite;
                        // The note goes on its own line before multi-line output and inline before
                        // a single line.
                        first = new ConsoleReply(body.Contains("\n") ? note + Environment.NewLine + body : note + "  ·  " + body, false, second.Preview);
                    }
                }
            }
            if (!first.Error) CountDemoCommand();
            return first;
        }
        /// <summary>
        /// Returns a rewritten prompt or null; null also when there is no sheet, when the prompt
        /// already looks exact, or when the rewrite differs only in case or spacing.
        /// </summary>
        string UnderstandPrompt(string prompt) {
            if (sheet == null || CommandUnderstanding.LooksExact(prompt)) return null;
            // The context is built from the sheet's displayed values once and reused until the
            // validity flag is cleared.
            if (!commandContextValid) {
                // The sheet is captured in a local so the display callback stays tied to the sheet
                // the context was built from.
                var active = sheet;
                commandContext = CommandUnderstanding.Context(active, key => calculator.Display(active, key));
                commandContextValid = true;
            }
            string rewrite = CommandUnderstanding.Rewrite(prompt, commandContext);
            // Example: "Summe   A1 " and "summe a1" normalise to the same text, so such a rewrite
            // counts as no rewrite.
            Func<string, string> normalize = text => Regex.Replace(text.Trim(), "\\s+", " ").ToLowerInvariant();
            return rewrite == null || normalize(rewrite) == normalize(prompt) ? null : rewrite;
        }
        /// <summary>
        /// Turns a run into a reply, using the two flags ExecutePrompt reports as the reply's
        /// second and third arguments.
        /// </summary>
        ConsoleReply TryConsolePrompt(string prompt) {
            try {
                bool clear, calculate; string message = ExecutePrompt(prompt, out clear, out calculate);
                return new ConsoleReply(message, clear, calculate);
            } catch (DemoLimitException limit) {
                BeginInvoke(new Action(() => ShowDemoLimit(limit)));
                return new ConsoleReply(limit.Message, true, false);
            } catch (Exception problem) when (problem is InvalidOperationException || problem is System.IO.IOException
                || problem is System.IO.InvalidDataException || problem is UnauthorizedAccessException || problem is ArgumentException) {
                return new ConsoleReply(problem.Message, true, false);
            }
        }
    }
}
