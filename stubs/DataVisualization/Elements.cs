// A plain stand-in for the framework's chart control (System.Windows.Forms.DataVisualization),
// because Mono's is an empty shell. These are the chart's parts, with only the members wellavel
// uses; Chart.cs draws them.
using System.Collections.ObjectModel;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum SeriesChartType { Line, Bar, Column }
    public enum Docking { Top, Right, Bottom, Left }
    /// <summary>
    /// Only Png exists here, while the real enum also offers Jpeg, Bmp and other formats.
    /// </summary>
    public enum ChartImageFormat { Png }

    /// <summary>A list that tells its chart to repaint when it changes.</summary>
    public class ElementCollection<T> : Collection<T>
    {
        private readonly Action changed;
        internal ElementCollection(Action changed) { this.changed = changed; }
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); changed(); }
        protected override void SetItem(int index, T item) { base.SetItem(index, item); changed(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); changed(); }
        protected override void ClearItems() { base.ClearItems(); changed(); }
    }

    public class TitleCollection : ElementCollection<Title>
    {
        internal TitleCollection(Action changed) : base(changed) { }
        public Title Add(string text) { var title = new Title { Text = text }; Add(title); return title; }
    }

    public class Title { public string Text { get; set; } = ""; }

    public class ChartArea
    {
        public ChartArea(string name) { Name = name; }
        public string Name { get; set; }
        public Color BackColor { get; set; }
        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
    }

    public class Axis
    {
        public Color LineColor { get; set; } = Color.Black;
        public LabelStyle LabelStyle { get; } = new LabelStyle();
        public Grid MajorGrid { get; } = new Grid();
        /// <summary>Every how many categories a label is shown; 0 means every one.</summary>
        public double Interval { get; set; }
    }

    public class LabelStyle
    {
        public Color ForeColor { get; set; } = Color.Black;
        public int Angle { get; set; }
        public string Format { get; set; } = "";
    }

    public class Grid
    {
        public bool Enabled { get; set; } = true;
        public Color LineColor { get; set; } = Color.Black;
    }

    public class Legend
    {
        public Legend(string name) { Name = name; }
        public string Name { get; set; }
        public Docking Docking { get; set; } = Docking.Right;
        public Color BackColor { get; set; }
        public Color ForeColor { get; set; } = Color.Black;
    }

    public class Series
    {
        public Series(string name) { Name = name; }
        public string Name { get; set; }
        public string LegendText { get; set; } = "";
        public SeriesChartType ChartType { get; set; } = SeriesChartType.Column;
        public Color Color { get; set; }
        public int BorderWidth { get; set; } = 1;
        /// <summary>
        /// Stored but never read. Points are always placed by index and XValue is ignored, whereas
        /// the real chart places points by their X values when this is false.
        /// </summary>
        public bool IsXValueIndexed { get; set; }
        /// <summary>Kept for the program; this stand-in shows no tooltips.</summary>
        public string ToolTip { get; set; } = "";
        public ElementCollection<DataPoint> Points { get; } = new ElementCollection<DataPoint>(() => { });
    }

    public class DataPoint
    {
        public DataPoint(double xValue, double yValue) { XValue = xValue; YValues = new[] { yValue }; }
        public double XValue { get; set; }
        public double[] YValues { get; set; }
        public string AxisLabel { get; set; } = "";
        public bool IsEmpty { get; set; }
    }
}
