// Stand-in for AutoCAD's Table (AutoCAD is not rebuilt): the row heights, column widths and cell
// text heights a schedule sets. A row or column is a view onto the table's own size list.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Table
    {
        public sealed partial class RowsCollection
        {
            public Row this[int index] => new Row(heights, index);
        }

        public sealed partial class ColumnsCollection
        {
            public Column this[int index] => new Column(widths, index);
        }
    }

    public sealed partial class Row
    {
        private readonly List<double> heights; private readonly int index;
        internal Row(List<double> heights, int index) { this.heights = heights; this.index = index; }
        public double Height { get => heights[index]; set => heights[index] = value; }
    }

    public sealed partial class Column
    {
        private readonly List<double> widths; private readonly int index;
        internal Column(List<double> widths, int index) { this.widths = widths; this.index = index; }
        public double Width { get => widths[index]; set => widths[index] = value; }
    }

    public sealed partial class Cell
    {
        public double TextHeight { get; set; } = 0.18;
    }
}
