/*
 * Builds a filtered KPI dashboard window and handles cell merging, merged-cell painting, cell
 * borders and a quick sort on the worksheet grid. The merge code depends on two lookups that
 * MergeAnchor rebuilds whenever the sheet's Merges list is replaced: one maps each covered cell to
 * its anchor, and mergeEnds maps each anchor to the range's end key. MergeAndCenter and
 * UnmergeSelection always assign a new list through history.Apply and never edit the old one, so
 * the index can tell the list changed. PaintMergedCell and SetBorders read both lookups, so they
 * must run after MergeAnchor on the current list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace wellavel
{
	internal sealed partial class Workspace : Form
	{
		/// <summary>
		/// Returns a form that is not shown yet. It is re-rendered whenever the period, group or
		/// trend metric changes. rejected is only echoed in the footer.
		/// </summary>
		private Form BuildBusinessView(BusinessTemplate template, BusinessRow[] records, int rejected)
		{
			var f = new Form { Text = template.Title + " · wellavel Pro", ClientSize = new Size(1080, 700), MinimumSize = new Size(850, 575), Font = cellFont, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, BackColor = Paper, ForeColor = Ink, AutoScaleMode = AutoScaleMode.Dpi };
			var headingFont = new Font(cellFont.FontFamily, 21f, FontStyle.Bold);
			var numberFont = new Font(cellFont.FontFamily, 18f, FontStyle.Bold);
			// Both fonts are shared by the form's controls, so they are disposed only when the
			// form itself goes.
			f.Disposed += (s, e) => { headingFont.Dispose(); numberFont.Dispose(); };
			var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 4, RowCount = 5 };
			for (int i = 0; i < 4; i++) root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
			// Rows 1 and 2 hold KPI boxes four per row (i % 4, i / 4 + 1). Row 3 takes the
			// remaining height for the tabs, and row 4 is the footer.
			foreach (int h in new[] { 80, 79, 79 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
			root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
			root.RowStyles.Add(new RowStyle(SizeType.Absolute, 29f));
			var title = new Label { Text = template.Title, Font = headingFont, Dock = DockStyle.Top, Height = 50 };
			root.Controls.Add(title, 0, 0);
			root.SetColumnSpan(title, 2);
			var period = new ComboBox { Name = "BusinessPeriod", Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Zeitraum" };
			period.Items.AddRange(new object[] { "Letzte 12 Monate", "Letzte 24 Monate", "Alle Monate" });
			var groups = new ComboBox { Name = "BusinessGroup", Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = template.Group };
			groups.Items.Add("Alle Gruppen");
			// Group names are de-duplicated and sorted without regard to case, after the "all
			// groups" entry at index 0.
			groups.Items.AddRange(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Distinct(
				System.Linq.Enumerable.Select(records, row => row.Group), StringComparer.OrdinalIgnoreCase), g => g)));
			root.Controls.Add(period, 2, 0);
			root.Controls.Add(groups, 3, 0);
			var numbers = new Label[template.Kpis.Length];
			for (int i = 0; i < numbers.Length; i++)
			{
				var box = new Panel { Dock = DockStyle.Fill, BackColor = FoxTheme.Surface, Padding = new Padding(12, 6, 8, 4) };
				numbers[i] = new Label { Name = "BusinessKpi" + i.ToString(), Font = numberFont, ForeColor = Accent, Dock = DockStyle.Fill, AutoEllipsis = true };
				box.Controls.Add(numbers[i]);
				box.Controls.Add(new Label { Text = template.Kpis[i].Name, ForeColor = Muted, Dock = DockStyle.Top, Height = 23, AutoEllipsis = true });
				root.Controls.Add(box, i % 4, i / 4 + 1);
			}
			var tabs = new TabControl { Dock = DockStyle.Fill };
			var trend = new TabPage("Zeitverlauf");
			var comparison = new TabPage("Vergleich · " + template.Group);
			var metric = new ComboBox { Name = "BusinessTrendMetric", Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Kennzahl im Zeitverlauf" };
			metric.Items.AddRange(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(template.Kpis, k => k.Name)));
			var chart = DashboardChart("Monatsverlauf");
			trend.Controls.Add(chart);
			trend.Controls.Add(metric);
			var gridView = new DataGridView { Name = "BusinessGroupComparison", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells, BackgroundColor = FoxTheme.Surface };
			gridView.Columns.Add("Group", template.Group);
			foreach (var k in template.Kpis) gridView.Columns.Add("Kpi" + gridView.Columns.Count.ToString(), k.Name);
			foreach (DataGridViewColumn column in gridView.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
			comparison.Controls.Add(gridView);
			tabs.TabPages.AddRange(new TabPage[] { trend, comparison });
			root.Controls.Add(tabs, 0, 3);
			root.SetColumnSpan(tabs, 4);
			var footer = new Label { Dock = DockStyle.Fill, ForeColor = Muted, AutoEllipsis = true };
			root.Controls.Add(footer, 0, 4);
			root.SetColumnSpan(footer, 4);
			f.Controls.Add(root);
			// These selections are set before the SelectedIndexChanged handlers are attached, so
			// they trigger no render. The single explicit render() call below draws the first
			// state.
			period.SelectedIndex = groups.SelectedIndex = metric.SelectedIndex = 0;
			Action render = () =>
			{
				// Index 0 means all groups. Any other index keeps rows whose group matches the
				// selected text, ignoring case.
				var scope = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(records, row => groups.SelectedIndex == 0 ||
					string.Equals(row.Group, groups.SelectedItem as string, StringComparison.OrdinalIgnoreCase)));
				// The period is measured back from the newest month in the chosen group, not from
				// today. Today is used only when no rows remain.
				DateTime latest = scope.Length == 0 ? DateTime.Today : System.Linq.Enumerable.Max(scope, row => row.Month);
				// With 12 months, the cutoff is the newest month minus 11 months, so the newest
				// month plus the 11 before it are kept. For "all months" (index 2) the cutoff is
				// computed but the filter below ignores it.
				DateTime cutoff = latest.AddMonths(period.SelectedIndex == 0 ? -11 : -23);
				var filtered = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(scope,
					row => period.SelectedIndex == 2 || row.Month >= cutoff));
				for (int i = 0; i < numbers.Length; i++) numbers[i].Text = template.Kpis[i].Display(filtered);
				gridView.Rows.Clear();
				// The comparison table gets one row per group, in key order, with each KPI
				// evaluated over that group's filtered rows only.
				foreach (var group in System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.GroupBy(filtered, r => r.Group, StringComparer.OrdinalIgnoreCase), g => g.Key))
				{
					var items = System.Linq.Enumerable.ToArray(group);
					gridView.Rows.Add(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<object>(System.Linq.Enumerable.Concat(new[] { group.Key },
						System.Linq.Enumerable.Select(template.Kpis, k => k.Display(items))))));
				}
				var kpi = template.Kpis[metric.SelectedIndex];
				var months = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.GroupBy(filtered, row => row.Month), g => g.Key));
				var values = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(months, month =>
				{
					double value = kpi.Calculate(System.Linq.Enumerable.ToArray(month));
					// NaN or infinite results, for example from a division by zero, become null so
					// the chart leaves a gap instead of plotting them.
					return double.IsNaN(value) || double.IsInfinity(value) ? (double?)null : value;
				}));
				chart.Series.Clear();
				// The chart is drawn only if at least one month has a usable value. The last
				// argument is 1 only when there are two or more months.
				if (System.Linq.Enumerable.Any(values, n => n != null))
					RenderChart(chart, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(months, m => m.Key.ToString("MM/yy"))), new List<Tuple<string, double?[]>> { Tuple.Create(kpi.Name, values) }, months.Length > 1 ? 1 : 0);
				chart.ChartAreas[0].AxisY.LabelStyle.Format = kpi.Format;
				// Tooltips and axis labels use the KPI's own number format, so each metric shows
				// its values in its own format.
				foreach (var series in chart.Series) series.ToolTip = "#AXISLABEL: #VALY{" + kpi.Format + "}";
				footer.Text = (filtered.Length == 0 ? "Keine gültigen Datensätze im gewählten Zeitraum." : filtered.Length.ToString() + " Datensätze bis " + latest.ToString("MM/yyyy")) + (rejected == 0 ? "" : " · " + rejected.ToString() + " ungültige oder doppelte Zeilen ausgeschlossen");
			};
			period.SelectedIndexChanged += (s, e) => render();
			groups.SelectedIndexChanged += (s, e) => render();
			metric.SelectedIndexChanged += (s, e) => render();
			render();
			return f;
		}

		/// <summary>
		/// Returns the top-left key of the merge that contains key, or key itself when the cell is
		/// in no merge. It rebuilds both lookups only when sheet.Merges is a different list object
		/// from the one last indexed.
		/// </summary>
		private int MergeAnchor(int key)
		{
			if (sheet == null || sheet.Merges.Count == 0) return key;
			if (!ReferenceEquals(indexedMerges, sheet.Merges))
			{
				indexedMerges = sheet.Merges;
				mergeCells = MergeRanges.Index(indexedMerges);
				mergeEnds.Clear();
				foreach (string range in indexedMerges)
				{
					int start, end;
					// Ranges that fail to parse are left out of mergeEnds, so those ranges are not
					// painted as merged.
					if (MergeRanges.TryParse(range, out start, out end)) mergeEnds.Add(start, end);
				}
			}
			int anchor;
			return mergeCells.TryGetValue(key, out anchor) ? anchor : key;
		}

		/// <summary>
		/// Merges the selected rectangle into one range anchored at its top-left cell and sets that
		/// cell to centered (Horizontal 2). The step goes through history so it can be undone.
		/// </summary>
		private void MergeAndCenter()
		{
			FinishEdit();
			var area = SelectedArea(false, OperationLimit);
			if (area.Count <= 1) throw new InvalidOperationException("Markiere mindestens zwei Zellen.");
			var keys = Selection(OperationLimit);
			int start = Book.Key(area.Top, area.Left), end = Book.Key(area.Bottom, area.Right);
			// Rejects overlap with an existing merge. A key inside a merge maps to a different
			// anchor, and an anchor itself is found in mergeEnds.
			if (sheet.Merges.Count != 0 && System.Linq.Enumerable.Any(keys, key => MergeAnchor(key) != key || mergeEnds.ContainsKey(key)))
				throw new InvalidOperationException("Die Auswahl enthält bereits verbundene Zellen.");
			// Every cell except the start must be empty. Spill children, and formulas that produce
			// a spill range, block the merge.
			if (System.Linq.Enumerable.Any(keys, key => (key != start && sheet.Read(key).Text.Length > 0) ||
				calculator.IsSpillChild(sheet, key) || (sheet.Read(key).Text.StartsWith("=") && calculator.SpillAt(sheet, key) != null)))
				throw new InvalidOperationException("Nur die linke obere Zelle darf Inhalt haben. Dynamische Ergebnisbereiche können nicht verbunden werden.");
			var next = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Concat(sheet.Merges, new[] { Book.Address(start) + ":" + Book.Address(end) }));
			MergeRanges.Index(next);
			Cell original = sheet.Read(start).Copy();
			Cell centered = original.Copy();
			centered.Horizontal = 2;
			// An empty start cell becomes occupied once the centered style is written, so the
			// workbook-wide cell count is checked first.
			if (original.Empty && System.Linq.Enumerable.Sum(book.Sheets, page => page.Cells.Count) >= CellLimit)
				throw new InvalidOperationException("Die Arbeitsmappe hat das Limit belegter Zellen erreicht.");
			// The sheet is captured here so undo and redo touch this sheet even if another sheet
			// is active later.
			Sheet pageToEdit = sheet;
			var previous = sheet.Merges;
			history.Apply(() => { pageToEdit.Merges = previous; pageToEdit.Write(start, original); }, () => { pageToEdit.Merges = next; pageToEdit.Write(start, centered); });
			Go(start);
			RefreshData(true);
		}

		private void UnmergeSelection()
		{
			FinishEdit();
			Sheet page = sheet;
			var before = page.Merges;
			// Each selected key is mapped to its anchor, so selecting any cell of a merged block
			// removes the whole merge.
			var keys = new HashSet<int>(System.Linq.Enumerable.Select(Selection(OperationLimit), MergeAnchor));
			var after = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(before, range =>
			{
				int start, end;
				// A merge is kept if its text does not parse, or if its start is not among the
				// selected anchors.
				return !MergeRanges.TryParse(range, out start, out end) || !keys.Contains(start);
			}));
			// No matching merge means no history entry and no refresh.
			if (after.Count == before.Count) return;
			history.Apply(() => page.Merges = before, () => page.Merges = after);
			RefreshData(true);
		}

		/// <summary>
		/// Builds the alignment as a single bit. The column offset (0 left, 1 center, 2 right) is
		/// added to the row offset (0 top, 4 middle, 8 bottom). Example: general alignment (0) with
		/// a double and vertical 0 gives 1 &lt;&lt; (2 + 4) = 64, which is MiddleRight.
		/// </summary>
		private static DataGridViewContentAlignment CellAlignment(Cell cell, object value)
		{
			int horizontal = cell == null ? 0 : cell.Horizontal;
			int vertical = cell == null ? 0 : cell.Vertical;
			int column = horizontal == 2 ? 1 : horizontal == 3 ? 2 : horizontal == 1 ? 0 : horizontal == 0 && (value is double || value is DateTime) ? 2 : 0;
			int row = vertical == 3 ? 8 : vertical == 1 ? 0 : 4;
			return (DataGridViewContentAlignment)((1 << (column + row)));
		}

		/// <summary>
		/// Returns false when the cell is not part of a merge. Otherwise each piece of the merge
		/// draws the whole merged content, clipped to its own bounds, and the pieces join into one
		/// block.
		/// </summary>
		private bool PaintMergedCell(DataGridViewCellPaintingEventArgs e)
		{
			if (sheet.Merges.Count == 0) return false;
			int key = Book.Key(e.RowIndex, e.ColumnIndex);
			int start = MergeAnchor(key);
			int end;
			if (!mergeEnds.TryGetValue(start, out end)) return false;
			int top = start / Book.Columns, left = start % Book.Columns, bottom = end / Book.Columns, right = end % Book.Columns;
			Rectangle r = e.CellBounds;
			// Widens the cell's bounds to the full merged rectangle by adding the widths of the
			// merged columns on each side. Rows in hiddenRows add no height.
			for (int c = left; c < e.ColumnIndex; c++) { r.X -= grid.Columns[c].Width; r.Width += grid.Columns[c].Width; }
			for (int c = e.ColumnIndex + 1; c <= right; c++) r.Width += grid.Columns[c].Width;
			for (int rw = top; rw < e.RowIndex; rw++) if (!hiddenRows.Contains(rw)) { r.Y -= grid.Rows[rw].Height; r.Height += grid.Rows[rw].Height; }
			for (int rw = e.RowIndex + 1; rw <= bottom; rw++) if (!hiddenRows.Contains(rw)) r.Height += grid.Rows[rw].Height;
			Cell cell = sheet.Read(start);
			// The block counts as active when the current cell lies anywhere in this merge.
			bool active = grid.CurrentCell != null && MergeAnchor(Book.Key(grid.CurrentCell.RowIndex, grid.CurrentCell.ColumnIndex)) == start;
			bool selected = active || IsManagedSelection(e.RowIndex, e.ColumnIndex) || (e.State & DataGridViewElementStates.Selected) != 0;
			Color background = selected ? Mint : cell.Fill != 0 && !FoxTheme.HighContrast ? Rgb(cell.Fill) : FoxTheme.Surface;
			object value = calculator.Value(sheet, start);
			DataGridViewContentAlignment align = CellAlignment(cell, value);
			TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsClipping;
			// Turns the alignment bit into TextRenderer flags: center or right columns, then
			// middle or bottom rows, with left and top as the fallbacks.
			flags |= (align & (DataGridViewContentAlignment.TopCenter | DataGridViewContentAlignment.MiddleCenter | DataGridViewContentAlignment.BottomCenter)) != 0 ? TextFormatFlags.HorizontalCenter
				: (align & (DataGridViewContentAlignment.TopRight | DataGridViewContentAlignment.MiddleRight | DataGridViewContentAlignment.BottomRight)) != 0 ? TextFormatFlags.Right : TextFormatFlags.Left;
			flags |= (align & (DataGridViewContentAlignment.MiddleLeft | DataGridViewContentAlignment.MiddleCenter | DataGridViewContentAlignment.MiddleRight)) != 0 ? TextFormatFlags.VerticalCenter
				: (align & (DataGridViewContentAlignment.BottomLeft | DataGridViewContentAlignment.BottomCenter | DataGridViewContentAlignment.BottomRight)) != 0 ? TextFormatFlags.Bottom : TextFormatFlags.Top;
			flags |= cell.Wrap ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine;
			var saved = e.Graphics.Save();
			try
			{
				// Clipping to this piece's bounds stops the spanning text and frame from painting
				// over neighbouring cells. Restoring the saved state afterwards keeps the clip
				// from reaching later paints.
				e.Graphics.SetClip(Rectangle.Intersect(e.CellBounds, e.ClipBounds), System.Drawing.Drawing2D.CombineMode.Intersect);
				using (var fill = new SolidBrush(background)) e.Graphics.FillRectangle(fill, e.CellBounds);
				TextRenderer.DrawText(e.Graphics, calculator.Display(sheet, start), CellFont(cell.TextStyle), Rectangle.Inflate(r, -5, -2),
					selected ? FoxTheme.SelectionInk : FoxTheme.InkForFill(background), flags);
				using (var border = new Pen(active ? FoxTheme.Copper : Line)) e.Graphics.DrawRectangle(border, r.X, r.Y, r.Width - 1, r.Height - 1);
				// Borders come from the anchor cell and are drawn around the whole merged
				// rectangle.
				PaintBorders(e.Graphics, r, cell.Borders);
			}
			finally { e.Graphics.Restore(saved); }
			return true;
		}

		/// <summary>
		/// sides is a bit mask: 1 left, 2 top, 4 right, 8 bottom, so 15 means all four. The 2-pixel
		/// lines are inset so they stay inside bounds.
		/// </summary>
		private static void PaintBorders(Graphics graphics, Rectangle bounds, int sides)
		{
			if (sides == 0) return;
			using (var pen = new Pen(Ink, 2f))
			{
				int left = bounds.Left + 1, top = bounds.Top + 1, right = bounds.Right - 2, bottom = bounds.Bottom - 2;
				if ((sides & 1) != 0) graphics.DrawLine(pen, left, top, left, bottom);
				if ((sides & 2) != 0) graphics.DrawLine(pen, left, top, right, top);
				if ((sides & 4) != 0) graphics.DrawLine(pen, right, top, right, bottom);
				if ((sides & 8) != 0) graphics.DrawLine(pen, left, bottom, right, bottom);
			}
		}

		/// <summary>
		/// Without outline, every selected cell's mask is replaced by sides. With outline, edge
		/// bits are ORed onto the cells on the selection's border, and existing borders are kept.
		/// </summary>
		private void SetBorders(int sides, bool outline)
		{
			if (!outline)
			{
				FormatCells(cell => cell.Borders = sides);
				return;
			}
			FinishEdit();
			var area = SelectedArea(false, OperationLimit);
			var keys = Selection(OperationLimit);
			var values = new Dictionary<int, Cell>();
			foreach (int key in keys)
			{
				int row = key / Book.Columns, column = key % Book.Columns;
				Cell cell = sheet.Read(key).Copy();
				// Example: in a 2×2 selection the top-left cell gains 1 | 2 = 3 and the
				// bottom-right cell gains 4 | 8 = 12.
				cell.Borders |= (column == area.Left ? 1 : 0) | (row == area.Top ? 2 : 0) |
					(column == area.Right ? 4 : 0) | (row == area.Bottom ? 8 : 0);
				// A lone selected merge anchor gets all four sides, because its mask frames the
				// whole merged block when painted.
				if (keys.Count == 1 && sheet.Merges.Count != 0 && MergeAnchor(key) == key && mergeEnds.ContainsKey(key)) cell.Borders = 15;
				values[key] = cell;
			}
			ApplyCells(values);
			grid.Focus();
		}

		private void QuickSort(bool descending)
		{
			FinishEdit();
			var area = SelectedArea(true, CellLimit);
			// The sort column is taken from the current cell. It falls back to the area's left
			// column when that column is outside the area.
			int sortColumn = CurrentKey % Book.Columns;
			var occupied = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
				System.Linq.Enumerable.Where(sheet.Cells, pair => pair.Value.Text.Length > 0), pair => pair.Key));
			// A single-column selection is widened to the sheet's data. The rows are clipped to
			// the selection, and the columns are stretched to the outermost occupied columns.
			// Example: column C chosen over many rows with text in rows 1–20 of columns A–E gives
			// rows 1–20, columns A–E.
			if (area.Left == area.Right && occupied.Count != 0)
			{
				int top = Math.Max(area.Top, System.Linq.Enumerable.Min(occupied, key => key / Book.Columns));
				int bottom = Math.Min(area.Bottom, System.Linq.Enumerable.Max(occupied, key => key / Book.Columns));
				if (top < bottom)
					area = new CellArea(Book.Key(top, Math.Min(area.Left, System.Linq.Enumerable.Min(occupied, key => key % Book.Columns))),
						Book.Key(bottom, Math.Max(area.Right, System.Linq.Enumerable.Max(occupied, key => key % Book.Columns))));
			}
			if (sortColumn < area.Left || sortColumn > area.Right) sortColumn = area.Left;
			// The first row is treated as the heading, so at least one more row is needed.
			if (area.Top == area.Bottom)
				throw new InvalidOperationException("Markiere eine Überschrift und mindestens eine Datenzeile.");
			SortArea(area, true, sortColumn, descending, -1, false);
			status.Text = "Sortiert nach " + Book.Column(sortColumn) + " · erste Zeile als Überschrift.";
		}

		private static Color PreviewTint
		{
			// High-contrast mode uses the system info colour instead of the fixed light tint.
			get { return FoxTheme.HighContrast ? System.Drawing.SystemColors.Info : Color.FromArgb(252, 236, 226); }
		}
	}
}
