/*
 * Declares the data types behind business templates. A template names its fields and KPIs, a row
 * holds one month's values for one group, and each KPI computes a value from an array of rows and
 * formats it for display. It also declares per-group summary totals and the state of a filter
 * dialog.
 */
using System;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Web.Script.Serialization;
namespace wellavel
{
internal sealed partial class Workspace : Form
{
    /// <summary>
    /// Min and Max start at the infinities, so the first finite value compared against them
    /// replaces both.
    /// </summary>
    sealed class SummaryGroup { public object Label; public int Rows, Numbers; public double Sum, Min=double.PositiveInfinity, Max=double.NegativeInfinity; }
    sealed class BusinessKpi
    {
        public readonly string Name, Format; public readonly Func<BusinessRow[],double> Calculate;
        public BusinessKpi(string name,string format,Func<BusinessRow[],double> calculate){Name=name;Format=format;Calculate=calculate;}
        /// <summary>
        /// Shows a dash for an empty row set or a NaN or infinite result, such as a division by
        /// zero; otherwise formats with the current culture.
        /// </summary>
        public string Display(BusinessRow[] rows)
        { if(rows.Length==0)return"—"; double value=Calculate(rows); return double.IsNaN(value)||double.IsInfinity(value)?"—":value.ToString(Format,CultureInfo.CurrentCulture); }
    }
    sealed class BusinessTemplate
    {
        public string Id,Title,Group,Help,SheetName; public string[] Fields; public double[] Sample; public BusinessKpi[] Kpis; public Func<double[],bool> Valid; public bool Snapshots;
        /// <summary>
        /// Builds a new array on each read: for Fields ["A","B"] it gives ["Datum", Group, "A",
        /// "B"].
        /// </summary>
        public string[] Headings { get { return new[] { "Datum", Group }.Concat(Fields).ToArray(); } }
    }
    sealed class BusinessRow { public DateTime Month; public string Group; public double[] Values; }
        sealed partial class FilterDialog : Form
        {
            readonly Workspace owner;
            List<string> available; bool loading, filling, valuesLoaded;
            Label searchLabel; int first, last;
            public int Column { get { return column.SelectedIndex; } }
            public bool KeepHeader { get { return header.Checked; } }
            public RowFilter Condition { get; private set; }
            /// <summary>
            /// Casts the selected position directly, so the items in mode must follow the order of
            /// the FilterKind values.
            /// </summary>
            FilterKind Kind { get { return (FilterKind)mode.SelectedIndex; } }
        }
    }
}
