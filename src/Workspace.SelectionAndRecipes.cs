/*
 * Handles several jobs for the workspace form: painting captured formats onto a selection,
 * whole-column and large-area selections kept outside the grid's own selection state, cached cell
 * fonts, row heights for wrapped text, the help window, and the commands that import folders
 * through stored recipes. Cell keys encode a row and a column as row * Book.Columns + column, so
 * each method recovers them with / and %. Wrapped-row layout is two-step: RefreshWrappedCells
 * rebuilds the row lookup, and QueueWrappedRowLayout posts a single deferred LayoutWrappedRows
 * that measures only the rows near the view. Recipe commands parse the prompt, read the folder
 * through ReadRecipe under a cancellable progress dialog, and then either insert a new sheet or
 * swap a sheet's cells through history so the refresh can be undone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace wellavel
{
    sealed partial class Workspace : Form
    {
        /// <summary>
        /// Applies the block held in capturedFormats to the selected cells, keeping each cell's
        /// content and replacing only its format, then ends the format painter.
        /// </summary>
        void PaintSelectedFormats()
        {
            // A null block means no format was captured, so there is nothing to paint.
            Cell[,] formats = capturedFormats;
            if (formats == null) return;
            // Commits any open edit first, so the cells read below already contain the typed text.
            FinishEdit();
            List<int> keys = Selection(OperationLimit);
            // Row and column minimums are taken separately, so together they give the top-left
            // corner of the selection's bounding box even when no selected key sits exactly there.
            int firstRow = keys.Min(key => key / Book.Columns), firstColumn = keys.Min(key => key % Book.Columns);
            int sourceRows = formats.GetLength(0), sourceColumns = formats.GetLength(1);
            // A multi-cell source dropped on one cell expands the target to the source's size,
            // with that cell as its top-left corner.
            if (keys.Count == 1 && (sourceRows > 1 || sourceColumns > 1)) // A single target cell receives the whole copied block
            {
                // The expanded block must fit below OperationLimit rows and inside Book.Columns;
                // for example, a 3-row source at row OperationLimit - 2 would need one row too
                // many and is refused.
                if (firstRow + sourceRows > OperationLimit || firstColumn + sourceColumns > Book.Columns) throw new InvalidOperationException("Der Formatbereich passt nicht an diese Stelle.");
                // Hidden rows are dropped from the target, but offsets still count from firstRow,
                // so the source row that would have landed on a hidden row is skipped rather than
                // shifted down.
                keys = Enumerable.Range(firstRow, sourceRows).Where(row => !hiddenRows.Contains(row))
                    .SelectMany(row => Enumerable.Range(firstColumn, sourceColumns).Select(col => Book.Key(row, col))).ToList();
            }
            Dictionary<int, Cell> changed = new Dictionary<int, Cell>(); // The source block repeats to fill a selected block
            foreach (int key in keys)
            {
                Cell painted = sheet.Read(key).Copy();
                // Offsets wrap with %, so the source tiles across larger selections: with a 2x2
                // source and firstRow 5, target row 8 takes source row (8 - 5) % 2 = 1.
                painted.CopyFormatFrom(formats[(key / Book.Columns - firstRow) % sourceRows, (key % Book.Columns - firstColumn) % sourceColumns]);
                changed.Add(key, painted);
            }
            // All painted cells go to ApplyCells as a single batch.
            ApplyCells(changed);
            CancelFormatPainter();
            grid.Focus();
        }

        // Build only the fonts needed, but retain them between repaints
        Font CellFont(int flags)
        {
            // Flags are cast straight to FontStyle, so 0 is regular and 1 is bold; those two fonts
            // are held in dedicated fields.
            if (flags == 0) return cellFont;
            if (flags == 1) return boldFont;
            Font font;
            // Every other style combination is created once and kept in textFonts until the form
            // is disposed.
            if (!textFonts.TryGetValue(flags, out font)) textFonts.Add(flags, font = new Font(cellFont, (FontStyle)flags));
            return font;
        }
        protected override void Dispose(bool disposing)
        {
            // Fonts are released only on explicit disposal; during finalization the managed font
            // objects are left alone.
            base.Dispose(disposing);
            if (!disposing) return;
            // The cached combination fonts are disposed together with the two base fonts, because
            // CellFont only ever hands out references to them.
            foreach (Font font in textFonts.Values) font.Dispose();
            textFonts.Clear();
            boldFont.Dispose(); cellFont.Dispose();
        }
        /// <summary>
        /// Reports whether a cell belongs to the selection held in fields rather than in the grid:
        /// either the whole-column selection or the rectangle in largeSelection.
        /// </summary>
        bool IsManagedSelection(int row, int column)
        {
            // A full-column selection covers every row, so the row is not checked; fullColumn is
            // -1 when unused and matches no column.
            if (column == fullColumn) return true;
            if (!largeSelection.HasValue) return false;
            CellArea area = largeSelection.Value;
            return row >= area.Top && row <= area.Bottom && column >= area.Left && column <= area.Right;
        }
        /// <summary>
        /// Counts selected cells without enumerating managed selections, which can span far more
        /// cells than the grid tracks.
        /// </summary>
        int SelectedCellCount()
        {
            if (largeSelection.HasValue)
            {
                CellArea area = largeSelection.Value;
                int hidden = hiddenRows.Count(row => row >= area.Top && row <= area.Bottom);
                // Each hidden row inside the area removes one full row's width; for rows 10 to 19
                // and columns 0 to 2 with two hidden rows, this gives area.Count - 2 * 3.
                return area.Count - hidden * (area.Right - area.Left + 1);
            }
            // A full column counts OperationLimit rows minus every hidden row.
            if (fullColumn >= 0) return OperationLimit - hiddenRows.Count;
            return grid.GetCellCount(DataGridViewElementStates.Selected);
        }

        /// <summary>
        /// Moves the current cell to the given column on the current row, then marks that column as
        /// fully selected and repaints so the marker appears.
        /// </summary>
        void SelectFullColumn(int column)
        {
            Go(Book.Key(CurrentKey / Book.Columns, column));
            fullColumn = column;
            grid.Invalidate();
            QueueStatus();
        }
        void ClearManagedSelection()
        {
            // Returns early when nothing is managed, which avoids repainting the grid for nothing.
            if (fullColumn < 0 && !largeSelection.HasValue) return;
            fullColumn = -1; largeSelection = null; grid.Invalidate();
        }
        void SelectHeader(int row, int column)
        {
            // A header click replaces any anchor set from the keyboard, so -1 clears it before the
            // new selection is made.
            FinishEdit(); keyAnchor = -1; // Header clicks supersede a typed top-left anchor
            if (row >= 0) // Row header: select visible cells in this row
            {
                // Clicking the header of a hidden row does nothing.
                if (hiddenRows.Contains(row)) return;
                Go(Book.Key(row, CurrentKey % Book.Columns));
                // A row selection is a keyboard-style area from column 0 to the last column of
                // that row.
                SelectKeyboardArea(new CellArea(Book.Key(row, 0), Book.Key(row, Book.Columns - 1)));
            }
            else SelectFullColumn(column); // Column header: select visible cells in this column
            grid.Focus();
        }

        void ToggleWrapText()
        {
            // The new state is the opposite of the current cell's state and is then applied to all
            // formatted cells, so a mixed selection ends up uniform.
            bool enabled = !sheet.Read(CurrentKey).Wrap;
            FormatCells(cell => cell.Wrap = enabled);
        }
        void RefreshWrappedCells()
        {
            // Groups by row the keys of cells that wrap and have text; empty wrapped cells never
            // need extra height.
            wrappedCells = sheet.Cells.Where(pair => pair.Value.Wrap && pair.Value.Text.Length > 0)
                .ToLookup(pair => pair.Key / Book.Columns, pair => pair.Key);
            QueueWrappedRowLayout();
        }
        void QueueWrappedRowLayout()
        {
            // Skips the work when a layout is already queued, one is running, the form has no
            // handle for BeginInvoke, or there are no wrapped cells and no enlarged rows left to
            // restore.
            if (wrapLayoutPending || resizingWrappedRows || !IsHandleCreated || IsDisposed || ((wrappedCells == null || wrappedCells.Count == 0) && enlargedRows.Count == 0)) return;
            wrapLayoutPending = true;
            // Posting through BeginInvoke merges many calls in one message cycle into a single
            // layout, run after the current handler returns.
            BeginInvoke((Action)delegate { wrapLayoutPending = false; if (!IsDisposed) LayoutWrappedRows(); });
        }
        void LayoutWrappedRows()
        {
            // The flag guards against re-entry, because setting row heights can start grid events
            // that reach this code or QueueWrappedRowLayout again.
            if (wrappedCells == null || resizingWrappedRows) return;
            resizingWrappedRows = true;
            try
            {
                // ToArray takes a snapshot, because SetWrappedRowHeight removes rows from
                // enlargedRows during the loop.
                foreach (int row in enlargedRows.Where(row => !wrappedCells.Contains(row)).ToArray())
                    SetWrappedRowHeight(row, DefaultRowHeight); // Restore rows whose wrapped content was cleared
                // With no wrapped cells left, the only job was restoring rows, which is finished.
                if (wrappedCells.Count == 0) return;
                int first = grid.FirstShownRow;
                // A visible frozen first row is measured on its own, as it stays on screen however
                // far the grid scrolls.
                if (grid.Rows[0].Frozen && grid.Rows[0].Visible) MeasureWrappedRow(0);
                if (first < 0) return;
                // Measure the displayed rows plus two neighbours
                int remaining = grid.DisplayedRowCount(true) + 2;
                // Walks visible rows only, using GetNextRow, until the budget runs out or no
                // visible row follows.
                for (int visible = first; visible >= 0 && remaining > 0; remaining--) // Extra neighbours keep scrolling responsive
                { MeasureWrappedRow(visible); visible = grid.Rows.GetNextRow(visible, DataGridViewElementStates.Visible); }
            }
            finally { resizingWrappedRows = false; }
        }
        void MeasureWrappedRow(int row)
        {
            int height = DefaultRowHeight;
            // A lookup returns an empty sequence for a row with no wrapped cells, so such a row
            // falls back to DefaultRowHeight.
            foreach (int key in wrappedCells[row])
            {
                int column = key % Book.Columns;
                // Measures the displayed result, not the stored text, since a formula cell shows
                // its computed value.
                string display = calculator.Display(sheet, key);
                if (display.Length == 0) continue;
                Font font = CellFont(sheet.Read(key).TextStyle);
                // Subtracts 14 pixels of cell padding from the column width and keeps at least 1,
                // so a very narrow column still gives a valid layout width.
                int width = Math.Max(1, grid.Columns[column].Width - 14);
                Size measured = TextRenderer.MeasureText(display, font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl);
                // Adds 9 pixels of vertical padding and caps the result at 360: 40 measured pixels
                // give 49, and 500 give 360.
                height = Math.Max(height, Math.Min(360, measured.Height + 9)); // Remain one row for ordinary text and stay bounded for extreme text
            }
            SetWrappedRowHeight(row, height);
        }
        /// <summary>
        /// Records every row above the default height in enlargedRows, so a later layout can shrink
        /// it back once its wrapped text is gone.
        /// </summary>
        void SetWrappedRowHeight(int row, int height)
        {
            if (height == DefaultRowHeight) enlargedRows.Remove(row); else enlargedRows.Add(row);
            // Height is assigned only when it changes, which avoids needless grid relayout.
            if (grid.Rows[row].Height != height) grid.Rows[row].Height = height;
        }

        void ShowHelp()
        {
            // Only one help window exists at a time; a second request brings the open one to the
            // front.
            if (helpWindow != null && !helpWindow.IsDisposed) { helpWindow.Activate(); return; }
            helpWindow = BuildHelpWindow();
            // Clearing the field when the window closes lets the next request build a fresh
            // window.
            helpWindow.FormClosed += delegate { helpWindow = null; };
            helpWindow.Show(this);
        }
        /// <summary>
        /// Builds a searchable help window: a search box across the top, topic titles on the left
        /// and the selected topic's text on the right.
        /// </summary>
        Form BuildHelpWindow()
        {
            List<Tuple<string, string>> topics = new List<Tuple<string, string>>
            {
                Tuple.Create("Erste Schritte", "Strg+N erstellt eine Mappe, Strg+O öffnet eine Datei, Strg+S speichert. Das Plus neben den Blattregistern fügt ein Blatt hinzu. F2 bearbeitet die aktive Zelle. Enter übernimmt, Esc verwirft die Eingabe."),
                Tuple.Create("Markieren, kopieren und bearbeiten", "Klicke auf Zeilennummern oder Spaltenbuchstaben, um sichtbare Zellen der Zeile oder Spalte zu markieren. Strg+C / Strg+V kopiert Inhalte und Formatierung innerhalb wellavel. Ein einzelner Zwischenablagewert füllt alle markierten Zielzellen. Strg+Umschalt+V fügt nur Werte ein. Entf oder Rücktaste leert Zellinhalte, Strg+Z macht eine Änderung rückgängig."),
                Tuple.Create("Ausrichtung, Zellverbindungen und Rahmen", "Unter Ausrichtung stehen horizontale und vertikale Optionen. Für Verbinden und zentrieren markiere einen rechteckigen Bereich. Nur links oben darf ein Inhalt stehen. Verbindung aufheben lässt den Inhalt links oben. Rahmen bietet alle Seiten, Außenrahmen, einzelne Kanten und Kein Rahmen. Textumbruch passt die Zeilenhöhe an. Format übertragen kopiert den Stil ohne Inhalt."),
                Tuple.Create("Sortieren und Filter", "Wähle einen zusammenhängenden Datenbereich mit Überschrift. Sortieren → Aufsteigend oder Absteigend sortiert nach der aktiven Spalte. Benutzerdefiniert bietet mehrere Schlüssel und Einstellungen für Überschriften. Ein aktiver Filter kann Zeilen ausblenden. Filtere nach Text, Zahlen, leeren Zellen oder mehreren Werten. Über Filter kannst du einzelne oder alle Filter zurücksetzen. Hebe Zellverbindungen vor Sortieren im betroffenen Bereich auf."),
                Tuple.Create("Formeln und Fehlersuche", "Formeln beginnen mit =. Beispiel: =SUM(B2:B20). $A$1 hält Zeile und Spalte beim Kopieren fest. Bei einem blockierten dynamischen Ergebnisbereich erscheint #SPILL!. Daten → Formel prüfen zeigt Eingabezellen und Rechenschritte. Funktionen und Beispiele findest du unter Formelkatalog."),
                Tuple.Create("Befehlsleiste", "Die Befehlsleiste über dem Raster ist der schnellste Weg durch eine Tabelle. Strg+K setzt den Cursor hinein. Während du tippst, markiert wellavel die Zellen, die der Befehl ändern würde, gestrichelt in Kupfer. Enter führt den Befehl aus, das Ergebnis steht direkt unter der Leiste. Tab übernimmt den Vorschlag, ↑/↓ blättert durch den Verlauf und Esc führt zurück zum Raster. Beispiele: filter Status=Offen, sortiere A1:D200 nach Betrag absteigend, alle?: Prüfer=G.A. Strg+Z macht eine Änderung rückgängig. Du musst die Befehle nicht exakt eintippen: Schreibe einfach, was du willst, etwa „zeige nur offene“, „größte Beträge zuerst“, „summe betrag wo status offen“, „wie viele offene“, „setze prüfer auf G.A. wo leer“ oder „doppelte entfernen“. Tippfehler und Spaltennamen in Kleinschrift sind kein Problem. Unter der Leiste steht vor dem Ausführen, wie wellavel die Eingabe verstanden hat."),
                Tuple.Create("Befehlskonsole", "Strg+Umschalt+K öffnet die Konsole. Tab übernimmt ein Beispiel, Enter führt es aus. Verwende etwa zu B12, filter Status=Offen, alle?: Prüfer=G.A. oder erstelle dashboard. Bei einer Vorschau wendet die Konsole die Änderungen erst nach Entfernen des Fragezeichens an. Formeln akzeptieren auch ausgewählte deutsche Namen."),
                Tuple.Create("Tabellen, Pivot und Diagramme", "Unter Daten → Blattobjekte verwalten legst du strukturierte Tabellen, benannte Bereiche, Dropdowns, Formatierungsregeln, Diagramme und Pivot-Auswertungen an. Pivot kann nach Zeilen und Spalten gruppieren. Ein Doppelklick auf eine Kennzahl zeigt die Quelldatensätze. Speichere Blattobjekte als .foxysheet."),
                Tuple.Create("Pro-Dashboards und Datenimport", "Wähle Pro → Dashboard-Galerie, um ein Datenblatt mit den benötigten Überschriften zu erstellen. Füge Daten ab Zeile 2 ein und öffne Pro → Dashboard anzeigen. Über Daten → Ordnerimport kannst du CSV- und TSV-Dateien zusammenführen. Importrezepte und Dashboard-Zuordnungen werden in .foxysheet gespeichert."),
                Tuple.Create("Dateien, Export und Wiederherstellung", ".foxysheet speichert alle wellavel-Funktionen. XLSX unterstützt unter anderem Rahmen, Ausrichtung und Zellverbindungen. Einige Änderungen an einer vorhandenen XLSX-Datei erfordern Speichern unter. Zellverbindungen lassen sich als .foxysheet oder XLSX speichern. CSV und TSV enthalten Datenwerte. Datei → Arbeitsmappe wiederherstellen öffnet nach einem Absturz den letzten verfügbaren lokalen Stand."),
                Tuple.Create("Einstellungen und Tastenkürzel", "Einstellungen → Sprache wechselt zwischen Deutsch, Englisch, Spanisch, Hindi und Griechisch. F1 öffnet die Hilfe. Die vollständige Tastaturübersicht findest du unter Ansicht → Tastenkürzel. Beispiele der Konsole behalten ihre bisherige Syntax."),
                Tuple.Create("Formelkatalog", "Math and counting: ABS, AVERAGE, CEILING, COUNT, COUNTA, COUNTBLANK, FLOOR, INT, MAX, MEDIAN, MIN, MOD, PI, POWER, PRODUCT, ROUND, ROUNDDOWN, ROUNDUP, SIGN, SQRT, SUBTOTAL, SUM, SUMPRODUCT, TRUNC." + Environment.NewLine + "Conditions and logic: AND, AVERAGEIF, AVERAGEIFS, CHOOSE, COUNTIF, COUNTIFS, FALSE, IF, IFERROR, IFNA, IFS, ISBLANK, ISERROR, ISLOGICAL, ISNA, ISNUMBER, ISTEXT, LET, MAXIFS, MINIFS, NA, NOT, OR, SUMIF, SUMIFS, SWITCH, TRUE, XOR." + Environment.NewLine + "Lookups: HLOOKUP, INDEX, MATCH, VLOOKUP, XLOOKUP, XMATCH." + Environment.NewLine + "Text: CLEAN, CONCAT, CONCATENATE, FIND, LEFT, LEN, LOWER, MID, RIGHT, SEARCH, SUBSTITUTE, TEXT, TEXTAFTER, TEXTBEFORE, TEXTJOIN, TEXTSPLIT, TRIM, UPPER, VALUE." + Environment.NewLine + "Dates: DATE, DATEDIF, DATEVALUE, DAY, DAYS, EDATE, EOMONTH, MONTH, NETWORKDAYS, TODAY, WEEKDAY, WORKDAY, YEAR." + Environment.NewLine + "Arrays: CHOOSECOLS, CHOOSEROWS, DROP, FILTER, HSTACK, SEQUENCE, SORT, SORTBY, TAKE, TRANSPOSE, UNIQUE, VSTACK." + Environment.NewLine + "Statistics and finance: CORREL, FV, LARGE, NPV, PERCENTILE, PERCENTILE.INC, PMT, PV, RANK, RANK.EQ, SMALL, STDEV, STDEV.P, STDEV.S, VAR, VAR.P, VAR.S, XIRR." + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, CommandExamples.All().Where(item => item.IsFormula).Select(item => item.Name + " · " + item.Description + Environment.NewLine + item.Prompt + Environment.NewLine)))
            };
            // Console examples are gathered separately from the formula examples in the catalogue,
            // split by IsFormula.
            topics.Add(Tuple.Create("Konsole · Befehlsbeispiele", string.Join(Environment.NewLine + Environment.NewLine, CommandExamples.All().Where(item => !item.IsFormula).Select(item => item.Name + Environment.NewLine + item.Prompt + Environment.NewLine + item.Description))));
            Form window = new Form
            {
                Name = "HelpWindow", Text = UiLanguage.Text("Hilfe"), ClientSize = new Size(840, 550),
                MinimumSize = new Size(650, 400), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
                Font = cellFont, BackColor = Paper
            };
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(12) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 245)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            TextBox search = new TextBox { Name = "HelpSearch", AccessibleName = "Hilfe durchsuchen", Dock = DockStyle.Top };
            ListBox navigation = new ListBox { Name = "HelpTopics", Dock = DockStyle.Fill, IntegralHeight = false, AccessibleName = "Hilfethemen" };
            TextBox content = new TextBox { Name = "HelpContent", Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true, BackColor = FoxTheme.Surface, ForeColor = Ink, AccessibleName = "Hilfetext" };
            layout.Controls.Add(search, 0, 0); layout.SetColumnSpan(search, 2); layout.Controls.Add(navigation, 0, 1); layout.Controls.Add(content, 1, 1);
            window.Controls.Add(layout); window.ActiveControl = search;
            // Shows the selected topic and, when the search box has text, selects and scrolls to
            // the first case-insensitive match inside the shown text.
            Action show = delegate
            {
                string selected = navigation.SelectedItem as string;
                Tuple<string, string> entry = topics.FirstOrDefault(item => item.Item1 == selected);
                // Nothing is shown when no title matches the selected item, for instance while the
                // list is being cleared.
                if (entry == null) return;
                content.Text = entry.Item1 + Environment.NewLine + Environment.NewLine + entry.Item2;
                string query = search.Text.Trim();
                int index = query.Length == 0 ? -1 : content.Text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
                if (index >= 0) { content.Select(index, query.Length); content.ScrollToCaret(); }
            };
            navigation.SelectedIndexChanged += delegate { show(); };
            // Refills the list with topics whose title or body contains the query, ignoring case.
            Action filter = delegate
            {
                string query = search.Text.Trim();
                navigation.Items.Clear();
                navigation.Items.AddRange(topics.Where(entry => entry.Item1.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 || entry.Item2.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).Select(entry => entry.Item1).ToArray());
                if (navigation.Items.Count == 0) { content.Text = "Keine passenden Hilfethemen gefunden."; return; }
                // Selecting the first item raises SelectedIndexChanged, which runs show and fills
                // the content box.
                navigation.SelectedIndex = 0;
            };
            // The first call to filter has an empty query, and IndexOf with an empty string
            // returns 0, so every topic is listed at first.
            search.TextChanged += delegate { filter(); }; filter();
            return window;
        }

        /// <summary>
        /// Returns null when the prompt is not a recipe command, so the caller can try other
        /// commands; otherwise it returns a result text for the user.
        /// </summary>
        string RunRecipeCommand(string prompt)
        {
            // Accepts importrezept with a quoted folder, als with a quoted or single-word name, an
            // optional datum part, and an optional lookup part with über; each quoted part may use
            // straight double, German, curly or single quotes.
            var creation = System.Text.RegularExpressions.Regex.Match(prompt, @"^importrezept\s+(?<folder>(?:""[^""]*""|„[^“]*“|“[^”]*”|'[^']*'))\s+als\s+(?<name>(?:""[^""]*""|„[^“]*“|“[^”]*”|'[^']*')|\S+)(?:\s+datum\s+(?<dates>(?:""[^""]*""|„[^“]*“|“[^”]*”|'[^']*')))?(?:\s+lookup\s+(?<lookup>(?:""[^""]*""|„[^“]*“|“[^”]*”|'[^']*'))\s+über\s+(?<key>(?:""[^""]*""|„[^“]*“|“[^”]*”|'[^']*')))?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (creation.Success)
            {
                FinishEdit();
                // Groups that did not match have an empty Value, so the dates and key fields
                // become empty; the folder and lookup paths are made absolute against the current
                // directory.
                ImportRecipe recipe = new ImportRecipe { Folder = Path.GetFullPath(Unquote(creation.Groups["folder"].Value)), Dates = Unquote(creation.Groups["dates"].Value), Lookup = creation.Groups["lookup"].Success ? Path.GetFullPath(Unquote(creation.Groups["lookup"].Value)) : "", Key = Unquote(creation.Groups["key"].Value) };
                return CreateRecipeSheet(recipe, Unquote(creation.Groups["name"].Value));
            }
            var refresh = System.Text.RegularExpressions.Regex.Match(prompt, @"^aktualisiere\s+(?<name>.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            // Neither form matched, so the prompt is left for other handlers.
            if (!refresh.Success) return null;
            FinishEdit();
            // Only a sheet that stores a recipe can be refreshed.
            Sheet target = book.Find(Unquote(refresh.Groups["name"].Value)); if (target == null || target.Recipe == null) throw new InvalidOperationException("Dieses Blatt hat kein gespeichertes Importrezept.");
            // A null result means the user cancelled the progress dialog.
            Files.RecipeResult data = ReadRecipe(target.Recipe); if (data == null) return "Import abgebrochen.";
            // When every record was rejected, the sheet keeps its previous data instead of being
            // emptied.
            if (data.Accepted == 0 && data.Rejected > 0) return RecipeResultText(data) + "\nVorherige Daten bleiben erhalten.";
            // The limit compares every other sheet's cells plus the new data against CellLimit,
            // because the target's old cells are being replaced.
            if (book.Sheets.Where(page => page != target).Sum(page => page.Cells.Count) + data.Sheet.Cells.Count > CellLimit) throw new InvalidOperationException("Die aktualisierte Arbeitsmappe überschreitet das Zelllimit.");
            var before = target.Cells;
            // Captures the old cell set so history can swap between old and new data for undo and
            // redo.
            history.Apply(delegate { target.Cells = before; }, delegate { target.Cells = data.Sheet.Cells; });
            SelectSheet(target); RefreshData(true); return RecipeResultText(data);
        }
        void ImportFolderDialog()
        {
            FinishEdit();
            using (FolderBrowserDialog dialog = new FolderBrowserDialog
            {
                Description = "Ordner mit CSV- oder TSV-Dateien auswählen",
                ShowNewFolderButton = false
            })
            {
                // Cancelling the folder dialog ends the import without a message.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                ImportRecipe recipe = new ImportRecipe { Folder = dialog.SelectedPath, Dates = "", Lookup = "", Key = "" };
                // Picks the first unused sheet name in the order Importdaten, Importdaten 2,
                // Importdaten 3 and so on.
                int number = 1; string name = "Importdaten";
                while (book.Find(name) != null) name = "Importdaten " + (++number);
                MessageBox.Show(this, CreateRecipeSheet(recipe, name), "Ordnerimport");
            }
        }
        string CreateRecipeSheet(ImportRecipe recipe, string name)
        {
            // The sheet is created before the read but inserted only after data was accepted, so a
            // cancelled or fully rejected import adds no sheet.
            Sheet page = MakeSheet(name);
            Files.RecipeResult data = ReadRecipe(recipe); if (data == null) return "Import abgebrochen.";
            if (data.Accepted == 0 && data.Rejected > 0) return RecipeResultText(data) + "\nKein Blatt erstellt.";
            // Storing the recipe on the sheet is what later allows aktualisiere to rerun it.
            page.Recipe = recipe; page.Cells = data.Sheet.Cells;
            InsertSheet(page);
            return RecipeResultText(data) + "\nSpeichere das Rezept als .foxysheet.";
        }
        /// <summary>
        /// Runs the import recipe under a cancellable progress dialog and returns null if it is
        /// cancelled; any other exception reaches the caller.
        /// </summary>
        Files.RecipeResult ReadRecipe(ImportRecipe recipe)
        {
            try
            {
                using (FileProgress progress = new FileProgress("Daten aus Ordner laden", recipe.Folder, true))
                    return progress.Run<Files.RecipeResult>(this, delegate(CancellationToken token) { return Files.ReadCancellable<Files.RecipeResult>(token, delegate { return Files.RunImportRecipe(recipe); }); });
            }
            catch (OperationCanceledException) { return null; }
        }
        static string RecipeResultText(Files.RecipeResult data)
        {
            // Produces a summary such as "3 Dateien · 120 Datensätze · 2 abgelehnt.", followed by
            // each reported issue on its own line.
            return data.Files.ToString() + " Dateien · " + data.Accepted.ToString() + " Datensätze · " + data.Rejected.ToString() + " abgelehnt." + (data.Issues.Count == 0 ? "" : Environment.NewLine + string.Join(Environment.NewLine, data.Issues));
        }
    }
}
