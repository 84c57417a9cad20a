/*
 * Nested into the Workspace form, two enums list the kinds of filter comparison and of summary
 * aggregate.
 */
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Excel = ExcelDataReader;

namespace wellavel
{
    sealed partial class Workspace : Form
    {
        /// <summary>
        /// Declaration order sets the underlying values, from Contains as 0 to Values as 13.
        /// </summary>
        enum FilterKind { Contains, NotContains, Equal, NotEqual, StartsWith, EndsWith, Blank, NotBlank, Greater, GreaterEqual, Less, LessEqual, Between, Values }
        /// <summary>
        /// Sum is 0 and Max is 4.
        /// </summary>
        enum SummaryKind { Sum, CountRows, Average, Min, Max }
    }
}
