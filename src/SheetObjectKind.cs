/*
 * Lists the kinds of objects that can sit on a sheet.
 */
using System.Collections.Generic;

namespace wellavel
{
    public enum SheetObjectKind { NamedRange, Table, List, Highlight, Chart, Pivot }
}
