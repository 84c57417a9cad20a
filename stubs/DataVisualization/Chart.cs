// A plain stand-in for the framework's chart control (System.Windows.Forms.DataVisualization),
// because Mono's is an empty shell. It draws what the program hands it plainly: the titles, the
// legend texts and, in the first chart area, columns, lines or horizontal bars with their axis
// labels, on screen and into a saved PNG.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public class Chart : Control
    {
        /// <summary>
        /// Series without a color of their own take these four colors in turn, by their index,
        /// unlike the real chart, which uses its palette, BrightPastel by default.
        /// </summary>
        private static readonly Color[] palette = { Color.SteelBlue, Color.Peru, Color.SeaGreen, Color.SlateGray };

        public Chart()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            ChartAreas = new ElementCollection<ChartArea>(Invalidate);
            Legends = new ElementCollection<Legend>(Invalidate);
            Titles = new TitleCollection(Invalidate);
            Series = new ElementCollection<Series>(Invalidate);
        }

        public ElementCollection<ChartArea> ChartAreas { get; }
        public ElementCollection<Legend> Legends { get; }
        public TitleCollection Titles { get; }
        public ElementCollection<Series> Series { get; }

        protected override Size DefaultSize { get { return new Size(300, 300); } }

        public void SaveImage(string imageFileName, ChartImageFormat format)
        {
            using (var stream = File.Create(imageFileName)) SaveImage(stream, format);
        }

        public void SaveImage(Stream imageStream, ChartImageFormat format)
        {
            using (var image = new Bitmap(Math.Max(1, Width), Math.Max(1, Height)))
            {
                using (var graphics = Graphics.FromImage(image)) Draw(graphics, image.Size);
                // The format argument is ignored and PNG is always written, while the real control
                // encodes whichever format is passed.
                image.Save(imageStream, ImageFormat.Png);
            }
        }

        protected override void OnPaint(PaintEventArgs e) { Draw(e.Graphics, ClientSize); }

        private void Draw(Graphics g, Size size)
        {
            g.Clear(BackColor); g.SmoothingMode = SmoothingMode.AntiAlias;
            var rest = new RectangleF(6, 6, size.Width - 12, size.Height - 12);
            using (var titleFont = new Font(Font.FontFamily, Font.Size + 2, FontStyle.Bold))
            using (var ink = new SolidBrush(ForeColor))
            using (var centered = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                foreach (var title in Titles)
                {
                    float height = g.MeasureString(title.Text, titleFont).Height;
                    g.DrawString(title.Text, titleFont, ink, new RectangleF(rest.X, rest.Y, rest.Width, height), centered);
                    rest.Y += height + 4; rest.Height -= height + 4;
                }
            // Only the first legend and the first chart area are ever drawn here, while the real
            // control draws every legend and every area.
            if (Legends.Count > 0 && Series.Count > 0) rest = DrawLegend(g, Legends[0], rest);
            if (ChartAreas.Count > 0 && rest.Width > 40 && rest.Height > 40) DrawArea(g, ChartAreas[0], rest);
        }

        private static Color ColorOf(Series series, int index) { return series.Color.IsEmpty ? palette[index % palette.Length] : series.Color; }

        /// <summary>Draws one swatch and text per series at the legend's side; returns the space left.</summary>
        private RectangleF DrawLegend(Graphics g, Legend legend, RectangleF rest)
        {
            float line = Font.GetHeight(g) + 4;
            var texts = Series.Select(s => string.IsNullOrEmpty(s.LegendText) ? s.Name : s.LegendText).ToList();
            var widths = texts.Select(t => Math.Min(rest.Width, g.MeasureString(t, Font).Width + 26)).ToList();
            var places = new List<PointF>();
            RectangleF box;
            if (legend.Docking == Docking.Top || legend.Docking == Docking.Bottom)
            {
                float x = 0; int rows = 0; var rowOf = new List<int>();
                foreach (float width in widths) { if (x > 0 && x + width > rest.Width) { x = 0; rows++; } places.Add(new PointF(x, 0)); rowOf.Add(rows); x += width; }
                box = new RectangleF(rest.X, legend.Docking == Docking.Top ? rest.Y : rest.Bottom - (rows + 1) * line, rest.Width, (rows + 1) * line);
                rest.Height -= box.Height + 4; if (legend.Docking == Docking.Top) rest.Y += box.Height + 4;
                for (int i = 0; i < places.Count; i++)
                {
                    float shift = (box.Width - Enumerable.Range(0, places.Count).Where(j => rowOf[j] == rowOf[i]).Sum(j => widths[j])) / 2;
                    places[i] = new PointF(box.X + shift + places[i].X, box.Y + rowOf[i] * line);
                }
            }
            else
            {
                float width = Math.Min(rest.Width / 3, widths.Max());
                box = new RectangleF(legend.Docking == Docking.Left ? rest.X : rest.Right - width, rest.Y, width, line * texts.Count);
                rest.Width -= width + 4; if (legend.Docking == Docking.Left) rest.X += width + 4;
                for (int i = 0; i < texts.Count; i++) places.Add(new PointF(box.X, box.Y + i * line));
            }
            if (!legend.BackColor.IsEmpty) using (var back = new SolidBrush(legend.BackColor)) g.FillRectangle(back, box);
            using (var ink = new SolidBrush(legend.ForeColor))
            using (var trimmed = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                for (int i = 0; i < texts.Count; i++)
                {
                    using (var swatch = new SolidBrush(ColorOf(Series[i], i))) g.FillRectangle(swatch, places[i].X + 4, places[i].Y + line / 2 - 5, 14, 10);
                    g.DrawString(texts[i], Font, ink, new RectangleF(places[i].X + 22, places[i].Y + 2, widths[i] - 22, line), trimmed);
                }
            return rest;
        }

        /// <summary>
        /// Draws the value axis with its grid and labels, the category labels (every Interval-th),
        /// and the series: bars run to the right of labels listed top down when the first series is
        /// a Bar series; otherwise columns and lines stand over labels along the bottom.
        /// </summary>
        private void DrawArea(Graphics g, ChartArea area, RectangleF rect)
        {
            var all = Series.ToList();
            bool bars = all.Count > 0 && all[0].ChartType == SeriesChartType.Bar;
            int count = all.Count == 0 ? 0 : all.Max(s => s.Points.Count);
            var values = all.SelectMany(s => s.Points.Where(p => !p.IsEmpty).Select(p => p.YValues[0])).ToList();
            double low = Math.Min(0, values.DefaultIfEmpty(0).Min()), high = Math.Max(0, values.DefaultIfEmpty(1).Max());
            if (high <= low) high = low + 1;
            double raw = (high - low) / 5, scale = Math.Pow(10, Math.Floor(Math.Log10(raw))), step = scale * (raw / scale <= 1 ? 1 : raw / scale <= 2 ? 2 : raw / scale <= 5 ? 5 : 10);
            low = Math.Floor(low / step) * step; high = Math.Ceiling(high / step) * step;
            var ticks = new List<double>(); for (int i = 0; low + i * step <= high + step / 2; i++) ticks.Add(low + i * step);
            string format = string.IsNullOrEmpty(area.AxisY.LabelStyle.Format) ? "G15" : area.AxisY.LabelStyle.Format;
            var tickTexts = ticks.Select(v => v.ToString(format)).ToList();
            var labels = Enumerable.Range(0, count).Select(i => all.Where(s => i < s.Points.Count).Select(s => s.Points[i].AxisLabel).FirstOrDefault(text => !string.IsNullOrEmpty(text)) ?? (i + 1).ToString()).ToList();
            int interval = Math.Max(1, (int)area.AxisX.Interval);
            var shown = Enumerable.Range(0, count).Where(i => i % interval == 0).ToList();
            float line = Font.GetHeight(g), labelWidth = shown.Select(i => g.MeasureString(labels[i], Font).Width).DefaultIfEmpty(0).Max();
            float tickWidth = tickTexts.Max(t => g.MeasureString(t, Font).Width);
            double angle = area.AxisX.LabelStyle.Angle * Math.PI / 180;
            RectangleF plot;
            if (bars)
            {
                float left = rect.X + Math.Min(rect.Width * 0.4f, labelWidth) + 6;
                plot = new RectangleF(left, rect.Y + 4, rect.Right - left - tickWidth / 2, rect.Height - line - 10);
            }
            else
            {
                float below = angle == 0 ? line : (float)Math.Min(rect.Height * 0.4, labelWidth * Math.Abs(Math.Sin(angle)) + line * Math.Abs(Math.Cos(angle)));
                plot = new RectangleF(rect.X + tickWidth + 6, rect.Y + line / 2, rect.Width - tickWidth - 6 - 8, rect.Height - line / 2 - below - 6);
            }
            if (plot.Width < 10 || plot.Height < 10) return;
            if (!area.BackColor.IsEmpty) using (var back = new SolidBrush(area.BackColor)) g.FillRectangle(back, plot);
            Func<double, float> at = v => bars ? plot.Left + (float)((v - low) / (high - low)) * plot.Width : plot.Bottom - (float)((v - low) / (high - low)) * plot.Height;
            float slot = (bars ? plot.Height : plot.Width) / Math.Max(1, count);
            // Bar categories run from the top down here, while the real chart puts the first point
            // of a bar series at the bottom of its axis.
            Func<int, float> middle = i => (bars ? plot.Top : plot.Left) + slot * (i + 0.5f);

            using (var gridPen = new Pen(area.AxisY.MajorGrid.LineColor))
            using (var ink = new SolidBrush(area.AxisY.LabelStyle.ForeColor))
            using (var side = new StringFormat { Alignment = bars ? StringAlignment.Center : StringAlignment.Far, LineAlignment = bars ? StringAlignment.Near : StringAlignment.Center })
                for (int i = 0; i < ticks.Count; i++)
                {
                    float p = at(ticks[i]);
                    if (area.AxisY.MajorGrid.Enabled) { if (bars) g.DrawLine(gridPen, p, plot.Top, p, plot.Bottom); else g.DrawLine(gridPen, plot.Left, p, plot.Right, p); }
                    if (bars) g.DrawString(tickTexts[i], Font, ink, p, plot.Bottom + 4, side); else g.DrawString(tickTexts[i], Font, ink, plot.Left - 4, p, side);
                }
            using (var gridPen = new Pen(area.AxisX.MajorGrid.LineColor))
            using (var ink = new SolidBrush(area.AxisX.LabelStyle.ForeColor))
            using (var trimmed = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap, LineAlignment = StringAlignment.Center, Alignment = StringAlignment.Far })
                foreach (int i in shown)
                {
                    float p = middle(i);
                    if (area.AxisX.MajorGrid.Enabled) { if (bars) g.DrawLine(gridPen, plot.Left, p, plot.Right, p); else g.DrawLine(gridPen, p, plot.Top, p, plot.Bottom); }
                    if (bars) g.DrawString(labels[i], Font, ink, new RectangleF(rect.X, p - line / 2, plot.Left - rect.X - 6, line + 2), trimmed);
                    else if (angle == 0) using (var below = new StringFormat { Alignment = StringAlignment.Center }) g.DrawString(labels[i], Font, ink, p, plot.Bottom + 4, below);
                    else
                    {
                        var state = g.Save();
                        g.TranslateTransform(p, plot.Bottom + 4 + line / 2); g.RotateTransform(area.AxisX.LabelStyle.Angle);
                        using (var slanted = new StringFormat { Alignment = angle < 0 ? StringAlignment.Far : StringAlignment.Near, LineAlignment = StringAlignment.Center }) g.DrawString(labels[i], Font, ink, 0, 0, slanted);
                        g.Restore(state);
                    }
                }

            float zero = at(Math.Max(low, Math.Min(high, 0)));
            var blocks = all.Where(s => s.ChartType != SeriesChartType.Line).ToList();
            float group = slot * 0.8f, thickness = group / Math.Max(1, blocks.Count);
            for (int index = 0; index < all.Count; index++)
            {
                var series = all[index]; var color = ColorOf(series, index);
                if (series.ChartType == SeriesChartType.Line)
                {
                    using (var pen = new Pen(color, Math.Max(1, series.BorderWidth)))
                    using (var dot = new SolidBrush(color))
                    {
                        PointF? previous = null;
                        for (int i = 0; i < series.Points.Count; i++)
                        {
                            if (series.Points[i].IsEmpty) { previous = null; continue; }
                            float v = at(series.Points[i].YValues[0]);
                            var point = bars ? new PointF(v, middle(i)) : new PointF(middle(i), v);
                            if (previous != null) g.DrawLine(pen, previous.Value, point);
                            // Every point of a line series gets a dot here, while the real chart
                            // shows no markers unless a marker style is set.
                            g.FillEllipse(dot, point.X - pen.Width - 1, point.Y - pen.Width - 1, 2 * pen.Width + 2, 2 * pen.Width + 2);
                            previous = point;
                        }
                    }
                    continue;
                }
                float offset = -group / 2 + blocks.IndexOf(series) * thickness;
                using (var fill = new SolidBrush(color))
                    for (int i = 0; i < series.Points.Count; i++)
                    {
                        if (series.Points[i].IsEmpty) continue;
                        float v = at(series.Points[i].YValues[0]), from = Math.Min(v, zero), length = Math.Max(1, Math.Abs(v - zero));
                        if (bars) g.FillRectangle(fill, from, middle(i) + offset, length, thickness);
                        else g.FillRectangle(fill, middle(i) + offset, from, thickness, length);
                    }
            }
            using (var xPen = new Pen(area.AxisX.LineColor))
            using (var yPen = new Pen(area.AxisY.LineColor))
            {
                if (bars) { g.DrawLine(xPen, plot.Left, plot.Top, plot.Left, plot.Bottom); g.DrawLine(yPen, plot.Left, plot.Bottom, plot.Right, plot.Bottom); }
                else { g.DrawLine(xPen, plot.Left, plot.Bottom, plot.Right, plot.Bottom); g.DrawLine(yPen, plot.Left, plot.Top, plot.Left, plot.Bottom); }
            }
        }
    }
}
