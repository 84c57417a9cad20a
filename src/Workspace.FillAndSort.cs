/*
 * Builds a filterable dashboard window and implements the grid's fill and row-sort commands. The
 * dashboard stacks a header, three metric cards, two charts and a footer, and one shared render
 * delegate refreshes them all from the rows whenever a filter changes. Fill and sort share a
 * pipeline: SelectedArea turns the selection into a rectangle, CheckArea rejects areas with hidden
 * rows, merges or spill formulas, and the work is then written back through ApplyCells or
 * RewriteRows. Sorting first asks for the sort columns in a modal dialog and then hands the chosen
 * indices to SortArea.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace wellavel {
    internal sealed partial class Workspace : Form {
        /// <summary>
        /// Returns the dialog without showing it; the caller owns it. The fonts made here are
        /// released through the Disposed handler.
        /// </summary>
        Form BuildDashboardView(DashboardTemplate template, List<DashboardRow> records, int rejected) {
            Form dialog = new Form {
                Text = template.Title + " · wellavel Pro", ClientSize = new Size(1070, 640),
                MinimumSize = new Size(850, 530), StartPosition = FormStartPosition.CenterParent,
                BackColor = FoxTheme.Canvas, ForeColor = Ink, Font = cellFont, ShowInTaskbar = false
            };
            TableLayoutPanel layout = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, Padding = new Padding(18)
            };
            for (int c = 0; c < 3; c++) {
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3f));
            }
            // Row heights from top to bottom: fixed header, fixed metric cards, charts taking all
            // remaining height, and a fixed footer.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 75f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 105f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 33f));

            Font titleFont = new Font(cellFont.FontFamily, 23f, FontStyle.Bold);
            Font metricFont = new Font(cellFont.FontFamily, 21f, FontStyle.Bold);
            // The two fonts belong to this dialog only, so they are disposed together with it
            // rather than with the shared cell font.
            dialog.Disposed += delegate {
                titleFont.Dispose(); metricFont.Dispose();
            };

            TableLayoutPanel header = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 215f));
            header.RowStyles.Add(new RowStyle(SizeType.Absolute, 41f));
            header.Controls.Add(new Label {
                Text = template.Title, Font = titleFont, ForeColor = Ink, Dock = DockStyle.Fill
            }, 0, 0);
            header.Controls.Add(new Label {
                Text = template.Description, ForeColor = Muted, Dock = DockStyle.Fill
            }, 0, 1);
            ComboBox period = new ComboBox {
                Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList,
                AccessibleName = "Zeitraum"
            };
            period.Items.AddRange(new object[] {
                "Letzte 12 Datenmonate", "Letzte 24 Datenmonate", "Gesamter Zeitraum"
            });
            header.Controls.Add(period, 1, 0);
            ComboBox segment = new ComboBox {
                Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList,
                AccessibleName = template.Group
            };
            // Index 0 means no group filter, and render tests for that index. Group names
            // differing only in case collapse into one entry, which matches the case-insensitive
            // comparison used when filtering.
            segment.Items.Add("Alle Gruppen");
            segment.Items.AddRange(records.Select(record => record.Group).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group, StringComparer.CurrentCultureIgnoreCase).ToArray());
            // This is set before any handler is attached, so it does not trigger a render yet.
            segment.SelectedIndex = 0;
            header.Controls.Add(segment, 1, 1);
            layout.Controls.Add(header, 0, 0); layout.SetColumnSpan(header, 3);

            // The three cards show the first total, the second total and the ratio, in that order;
            // render writes values[0..2] accordingly.
            Label[] values = new Label[3];
            string[] labels = { template.First, template.Second, template.Ratio };
            for (int c = 0; c < labels.Length; c++) {
                TableLayoutPanel card = new TableLayoutPanel {
                    Dock = DockStyle.Fill, BackColor = FoxTheme.Surface,
                    Padding = new Padding(15, 8, 12, 5), RowCount = 2, ColumnCount = 1
                };
                card.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
                card.Controls.Add(new Label { Text = labels[c], ForeColor = Muted,
                    Dock = DockStyle.Fill }, 0, 0);
                values[c] = new Label { Text = "—", Dock = DockStyle.Fill, Font = metricFont,
                    ForeColor = Accent, AccessibleName = labels[c], AutoEllipsis = true };
                card.Controls.Add(values[c], 0, 1);
                layout.Controls.Add(card, c, 1);
            }

            System.Windows.Forms.DataVisualization.Charting.Chart trend =
                DashboardChart("Monatsverlauf");
            System.Windows.Forms.DataVisualization.Charting.Chart groups =
                DashboardChart(template.First + " · Top 6 nach " + template.Group);
            layout.Controls.Add(trend, 0, 2); layout.SetColumnSpan(trend, 2);
            layout.Controls.Add(groups, 2, 2);
            Label footer = new Label { Dock = DockStyle.Fill, ForeColor = Muted,
                AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
            layout.Controls.Add(footer, 0, 3); layout.SetColumnSpan(footer, 3);
            dialog.Controls.Add(layout);

            // Recomputes every card, both charts and the footer from the current period and
            // segment choices, reading the captured records each time.
            Action render = delegate {
                // The period is anchored on the newest month present in the data, not on today.
                // Today is only a fallback when there are no records.
                DateTime latest = records.Count == 0 ? DateTime.Today : records.Max(row => row.Month);
                // Index 1 selects 24 months and index 0 selects 12. Index 2 ("whole period") skips
                // the cutoff test, so its value of 12 is unused.
                int visible = period.SelectedIndex == 1 ? 24 : 12;
                // AddMonths(1 - visible) can move up to 23 months back, which would throw for
                // dates in years 1 or 2, so those fall back to no cutoff. Example: latest =
                // 2023-06 with 12 months gives cutoff 2022-07, an inclusive span of 12 months.
                DateTime cutoff = latest.Year < 3 ? DateTime.MinValue : latest.AddMonths(1 - visible);
                DashboardRow[] filtered = records.Where(row => (period.SelectedIndex == 2 || row.Month >= cutoff) &&
                    (segment.SelectedIndex == 0 ||
                        string.Equals(row.Group, segment.SelectedItem as string, StringComparison.OrdinalIgnoreCase))).ToArray();
                double first = filtered.Sum(row => row.First), second = filtered.Sum(row => row.Second);
                // For "finance" the ratio is (first − second) / first, for "sales" it is first /
                // second, and otherwise second / first. Example finance: first 200, second 150 →
                // 50 / 200 = 25.0 %.
                double denominator = template.Id == "sales" ? second : first;
                double ratio = denominator == 0d ? double.NaN : (template.Id == "finance"
                    ? first - second : template.Id == "sales" ? first : second) / denominator;
                values[0].Text = filtered.Length == 0 ? "—" : DashboardMetric(first);
                values[1].Text = filtered.Length == 0 ? "—" : DashboardMetric(second);
                // A zero denominator produces NaN, and both NaN and infinity are shown as a dash
                // instead of a percentage.
                values[2].Text = double.IsNaN(ratio) || double.IsInfinity(ratio) ? "—" : ratio.ToString("P1");
                var months = filtered.GroupBy(row => row.Month)
                    .OrderBy(group => group.Key).ToArray();
                string[] monthLabels = months.Select(group => group.Key.ToString("MM/yy")).ToArray();
                // Without months, or with totals that overflowed to infinity, both charts are
                // emptied rather than drawn.
                if (months.Length == 0 || double.IsInfinity(first) || double.IsInfinity(second)) {
                    trend.Series.Clear(); groups.Series.Clear();
                } else {
                    RenderChart(trend, monthLabels, new List<Tuple<string, double?[]>> {
                        Tuple.Create(template.First, months.Select(group =>
                            (double?)group.Sum(row => row.First)).ToArray()),
                        Tuple.Create(template.Second, months.Select(group =>
                            (double?)group.Sum(row => row.Second)).ToArray())
                    }, months.Length > 1 ? 1 : 0);
                    // Ranks groups by their first total, compared case-insensitively, and keeps
                    // the six largest for the bar chart.
                    var groupedData = filtered.GroupBy(row => row.Group, StringComparer.OrdinalIgnoreCase)
                        .OrderByDescending(group => group.Sum(row => row.First)).Take(6).ToArray();
                    RenderChart(groups, groupedData.Select(group => ShortLabel(group.Key, 20)).ToArray(),
                        new List<Tuple<string, double?[]>> {
                            Tuple.Create(template.First, groupedData.Select(group =>
                                (double?)group.Sum(row => row.First)).ToArray())
                        }, 2);
                    foreach (var series in trend.Series) { series.ToolTip = "#AXISLABEL: #VALY{N0}"; }
                    foreach (var series in groups.Series) { series.ToolTip = "#AXISLABEL: #VALY{N0}"; }
                }
                // When filtered is non-empty, months is non-empty too, so First() and Last() are
                // safe here. They give the earliest and latest month because months is already
                // sorted.
                footer.Text = filtered.Length == 0 ? "Keine gültigen Datensätze im Zeitraum."
                    : months.First().Key.ToString("MM/yyyy") + " – " +
                        months.Last().Key.ToString("MM/yyyy") + "   ·   " +
                        filtered.Length.ToString("N0") + " Datensätze";
                if (rejected > 0) {
                    footer.Text += "   ·   " + rejected.ToString("N0") +
                        " ungültige Zeilen ausgeschlossen";
                }
            };
            // Each combo box change redraws the whole dashboard from scratch.
            period.SelectedIndexChanged += delegate { render(); };
            segment.SelectedIndexChanged += delegate { render(); };
            // Setting the period after the handlers are attached fires SelectedIndexChanged, which
            // performs the initial render.
            period.SelectedIndex = 0;
            return dialog;
        }

        /// <summary>
        /// Creates an empty chart with one chart area, a title that doubles as its accessible name,
        /// and a legend docked at the bottom. Series are added later by RenderChart.
        /// </summary>
        static System.Windows.Forms.DataVisualization.Charting.Chart DashboardChart(string title) {
            return new System.Windows.Forms.DataVisualization.Charting.Chart {
                Dock = DockStyle.Fill, BackColor = FoxTheme.Surface,
                ChartAreas = { new System.Windows.Forms.DataVisualization.Charting.ChartArea("Daten") },
                Titles = { title },
                AccessibleName = title,
                Legends = { new System.Windows.Forms.DataVisualization.Charting.Legend("Reihen") {
                    Docking = System.Windows.Forms.DataVisualization.Charting.Docking.Bottom,
                    BackColor = FoxTheme.Surface, ForeColor = Ink } }
            };
        }
        /// <summary>
        /// Turns the current selection into its bounding rectangle; keys are split into row and
        /// column with / and % by Book.Columns. It throws when the selection does not fill that
        /// rectangle. Example: selecting only the two outer cells of one row gives a 3-cell
        /// rectangle against 2 selected cells. With expandSingle set and a single cell selected, it
        /// returns the bounding box of every non-empty cell on the sheet instead.
        /// </summary>
        private CellArea SelectedArea(bool expandSingle, int limit = OperationLimit) {
            List<int> selected = Selection(limit);
            int top = selected.Min(key => key / Book.Columns), bottom = selected.Max(key => key / Book.Columns);
            int left = selected.Min(key => key % Book.Columns), right = selected.Max(key => key % Book.Columns);
            CellArea declared = new CellArea(Book.Key(top, left), Book.Key(bottom, right));
            if (declared.Count != selected.Count) {
                throw new InvalidOperationException("Wähle einen zusammenhängenden rechteckigen Zellbereich. " +
                    "Blende dafür bei Bedarf die gefilterten Zeilen ein.");
            }
            if (!expandSingle || selected.Count > 1) { return declared; }
            List<int> nonEmpty = sheet.Cells.Where(pair => pair.Value.Text.Length > 0)
                .Select(pair => pair.Key).ToList();
            if (nonEmpty.Count == 0) { return declared; }
            return new CellArea(Book.Key(
                nonEmpty.Min(key => key / Book.Columns), nonEmpty.Min(key => key % Book.Columns)),
                Book.Key(nonEmpty.Max(key => key / Book.Columns), nonEmpty.Max(key => key % Book.Columns)));
        }
        /// <summary>
        /// Validates an area before any write and throws on the first problem found. It rejects
        /// areas that are too large, contain a hidden row, touch a merged cell (a non-anchor cell
        /// or a recorded merge end), or contain a spill child or spilling formula.
        /// </summary>
        private void CheckArea(CellArea area, int limit = OperationLimit) {
            if (area.Count > limit) {
                throw new InvalidOperationException(string.Format("Der Bereich darf höchstens {0:N0} Zellen umfassen.", limit));
            }
            for (int row = area.Top; row <= area.Bottom; row++) {
                if (hiddenRows.Contains(row)) {
                    throw new InvalidOperationException("Der Bereich enthält ausgeblendete Zeilen. Hebe die Filter zuerst auf.");
                }
                for (int col = area.Left; col <= area.Right; col++) {
                    int key = Book.Key(row, col);
                    if (sheet.Merges.Count > 0 && (MergeAnchor(key) != key || mergeEnds.ContainsKey(key))) {
                        throw new InvalidOperationException("Hebe die Zellverbindungen im Bereich zuerst auf.");
                    }
                    if (calculator.IsSpillChild(sheet, key) || (sheet.Read(key).Text.StartsWith("=") && calculator.SpillAt(sheet, key) != null)) {
                        throw new InvalidOperationException("Der Bereich enthält eine dynamische Ergebnisformel. Wähle einen Bereich ohne Überlaufzellen.");
                    }
                }
            }
        }
        /// <summary>
        /// Commits any pending edit first so the fill reads current cell contents. It requires at
        /// least two columns (fill right) or two rows (fill down).
        /// </summary>
        private void FillSelection(bool right) {
            FinishEdit();
            CellArea area = SelectedArea(false, OperationLimit);
            if (right ? area.Left == area.Right : area.Top == area.Bottom) {
                throw new InvalidOperationException(right ? "Wähle mindestens zwei Spalten zum Ausfüllen." : "Wähle mindestens zwei Zeilen zum Ausfüllen.");
            }
            FillArea(area, right);
            status.Text = right ? "Bereich nach rechts ausgefüllt." : "Bereich nach unten ausgefüllt.";
        }
        /// <summary>
        /// Copies the left column (right = true) or the top row across the rest of the area,
        /// shifting relative references by the distance from the source. Example: filling down rows
        /// 3–5 gives row 5 a copy of row 3 moved by 2 rows. All new cells are collected first and
        /// applied in one ApplyCells call.
        /// </summary>
        private void FillArea(CellArea area, bool right) {
            CheckArea(area);
            Dictionary<int, Cell> buffer = new Dictionary<int, Cell>();
            for (int row = area.Top; row <= area.Bottom; row++) for (int col = area.Left; col <= area.Right; col++) {
                if ((right ? col != area.Left : row != area.Top)) {
                    Cell clone = sheet.Read(Book.Key(right ? row : area.Top, right ? area.Left : col)).Copy();
                    clone.Text = Book.MoveFormula(clone.Text, right ? 0 : row - area.Top, right ? col - area.Left : 0);
                    buffer.Add(Book.Key(row, col), clone);
                }
            }
            ApplyCells(buffer);
        }
        private void EditSort() {
            FinishEdit();
            // A single selected cell expands to the sheet's used range, so sorting from one cell
            // sorts the whole data block.
            CellArea area = SelectedArea(true, CellLimit);
            CheckArea(area, CellLimit);
            // An area spanning a single row has nothing to reorder.
            if (area.Bottom <= area.Top) {
                throw new InvalidOperationException("Zum Sortieren werden mindestens zwei Zeilen benötigt.");
            }
            using (Form dialog = new Form {
                Text = "Zeilen sortieren", ClientSize = new Size(440, 256),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Font = cellFont
            }) {
                Label description = new Label { Text = string.Format(UiLanguage.Text("Bereich {0} · Ganze Zeilen innerhalb dieses Bereichs"), area), Location = new Point(14, 14), AutoSize = true };
                CheckBox header = new CheckBox { Text = "Erste Zeile als Überschrift behandeln", Location = new Point(14, 42), Width = 412, Checked = true };
                ComboBox primary = SortColumnBox(area, 87, false);
                ComboBox secondary = SortColumnBox(area, 150, true);
                // Preselects the cursor's column, clamped into the area. Example: area columns 2–5
                // with the cursor in column 7 → Min(3, 5) = 3, so the last column; a cursor left
                // of the area gives 0.
                primary.SelectedIndex = Math.Max(0, Math.Min(area.Right - area.Left, CurrentKey % Book.Columns - area.Left));
                secondary.SelectedIndex = 0;
                ComboBox order = SortOrderBox(87); ComboBox secondOrder = SortOrderBox(150);
                secondOrder.Enabled = false;
                // The second order box only matters once a second column is chosen, since index 0
                // means none.
                secondary.SelectedIndexChanged += delegate { secondOrder.Enabled = secondary.SelectedIndex > 0; };
                Button ok = new Button { Text = "Sortieren", Location = new Point(241, 210), Size = new Size(86, 29), DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Abbrechen", Location = new Point(336, 210), Size = new Size(90, 29), DialogResult = DialogResult.Cancel };
                FoxTheme.StyleButton(ok, true); FoxTheme.StyleButton(cancel, false);
                dialog.Controls.AddRange(new Control[] {
                    description, header, primary, secondary, order, secondOrder, ok, cancel,
                    new Label { Text = "Sortieren nach", Location = new Point(14, 65), AutoSize = true },
                    new Label { Text = "Dann nach", Location = new Point(14, 128), AutoSize = true }
                });
                dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                // Cancelling leaves the sheet untouched; the using block disposes the dialog
                // either way.
                if (UiLanguage.Show(dialog, this) != DialogResult.OK) { return; }
                int column = area.Left + primary.SelectedIndex;
                // The second box has the extra "none" item at index 0, so its column offset is one
                // less than its index; -1 signals no secondary key.
                int thenBy = secondary.SelectedIndex <= 0 ? -1 : area.Left + secondary.SelectedIndex - 1;
                SortArea(area, header.Checked, column, order.SelectedIndex == 1, thenBy, secondOrder.SelectedIndex == 1);
                status.Text = "Bereich " + area.ToString() + " sortiert.";
            }
        }

        private ComboBox SortColumnBox(CellArea area, int y, bool optional) {
            ComboBox box = new ComboBox { Location = new Point(14, y), Width = 236, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = optional ? "Zweite Sortierspalte" : "Erste Sortierspalte" };
            if (optional) { box.Items.Add("Keine zweite Spalte"); }
            for (int col = area.Left; col <= area.Right; col++) {
                // The column labels use the top row's displayed values, with line breaks flattened
                // to spaces.
                string text = calculator.Display(sheet, Book.Key(area.Top, col)).Replace('\r', ' ').Replace('\n', ' ');
                // Texts longer than 33 characters are cut to 32 plus an ellipsis.
                box.Items.Add(Book.Column(col) + (text.Length == 0 ? "" : " · " + (text.Length > 33 ? text.Substring(0, 32) + "…" : text)));
            }
            return box;
        }
        private static ComboBox SortOrderBox(int y) {
            ComboBox box = new ComboBox { Location = new Point(262, y), Width = 164, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Sortierreihenfolge" };
            box.Items.AddRange(new object[] { "Aufsteigend", "Absteigend" }); box.SelectedIndex = 0;
            return box;
        }
        /// <summary>
        /// Reorders whole rows of the area by the computed value in column, optionally then by
        /// secondary. The header row, when present, stays in place.
        /// </summary>
        private void SortArea(CellArea area, bool header, int column, bool descending, int secondary = -1, bool secondaryDescending = false) {
            CheckArea(area, CellLimit);
            int start = area.Top + (header ? 1 : 0);
            // With the header excluded, fewer than two data rows remain, and the method returns
            // silently.
            if (start >= area.Bottom) { return; }
            // Each row's key values are evaluated once and materialised before ordering. Sorting
            // therefore compares fixed values instead of recalculating during comparisons. LINQ's
            // OrderBy is stable, so rows with equal keys keep their previous relative order.
            var rows = Enumerable.Range(start, area.Bottom - start + 1)
                .Select(row => new { Row = row, First = calculator.Value(sheet, Book.Key(row, column)), Second = secondary < 0 ? null : calculator.Value(sheet, Book.Key(row, secondary)) })
                .ToArray()
                .OrderBy(item => item.First, Comparer<object>.Create((a, b) => CompareSortKeys(a, b, descending)));
            // A secondary key equal to the primary column would add nothing, so it is skipped.
            if (secondary >= 0 && secondary != column) {
                rows = rows.ThenBy(item => item.Second, Comparer<object>.Create((a, b) => CompareSortKeys(a, b, secondaryDescending)));
            }
            // Passes the original row numbers in their new order; RewriteRows moves the row
            // contents accordingly.
            RewriteRows(area, start, rows.Select(item => item.Row).ToArray());
        }
    }
}
