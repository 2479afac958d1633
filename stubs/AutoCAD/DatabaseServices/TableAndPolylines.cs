// Stand-in for AutoCAD's Table and its old-style 2D/3D polylines (AutoCAD is not rebuilt), with the
// members the test host (011) reads: a table's cells, rows, columns and size; a polyline's vertex
// objects, which are database objects of their own as in AutoCAD.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A grid of text cells placed at Position (its top-left corner).</summary>
    public partial class Table : BlockReference
    {
        private readonly List<List<Cell>> cells = new List<List<Cell>>();
        private readonly List<double> rowHeights = new List<double>(), columnWidths = new List<double>();
        public RowsCollection Rows => new RowsCollection(rowHeights);
        public ColumnsCollection Columns => new ColumnsCollection(columnWidths);
        public CellRange Cells => new CellRange(this);
        public double Width => columnWidths.Sum();
        public double Height => rowHeights.Sum();
        public ObjectId TableStyle { get; set; }

        /// <summary>Resizes the grid; new rows and columns take the size of the last one (1 drawing unit high, 10 wide at first).</summary>
        public void SetSize(int numRows, int numColumns)
        {
            if (numRows < 1 || numColumns < 1) throw new Runtime.Exception(ErrorStatus.InvalidInput, "A table needs at least one row and one column.");
            Resize(rowHeights, numRows, 1.0); Resize(columnWidths, numColumns, 10.0);
            while (cells.Count > numRows) cells.RemoveAt(cells.Count - 1);
            while (cells.Count < numRows) cells.Add(new List<Cell>());
            foreach (var row in cells) { while (row.Count > numColumns) row.RemoveAt(row.Count - 1); while (row.Count < numColumns) row.Add(new Cell()); }
        }
        private static void Resize(List<double> sizes, int count, double first)
        {
            while (sizes.Count > count) sizes.RemoveAt(sizes.Count - 1);
            while (sizes.Count < count) sizes.Add(sizes.Count == 0 ? first : sizes[sizes.Count - 1]);
        }
        /// <summary>
        /// Does nothing in this stub, whereas AutoCAD's GenerateLayout recomputes the table's
        /// layout after its contents or sizes change.
        /// </summary>
        public void GenerateLayout() { }
        internal Cell CellAt(int row, int column)
        {
            if (row < 0 || row >= cells.Count || column < 0 || column >= cells[row].Count) throw new Runtime.Exception(ErrorStatus.InvalidIndex, "Cell " + row + "," + column + " is outside the table.");
            return cells[row][column];
        }
        protected override IEnumerable<Point3d> ExtentPoints() { yield return Position; yield return Position + new Vector3d(Width, -Height, 0); }
        /// <summary>
        /// Only the insertion point goes through the matrix; row heights, column widths and the
        /// table's direction stay as they were, whereas AutoCAD transforms the whole table, so a
        /// scaled or rotated table keeps its old size here.
        /// </summary>
        public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);

        public sealed partial class RowsCollection
        {
            private readonly List<double> heights;
            internal RowsCollection(List<double> heights) { this.heights = heights; }
            public int Count => heights.Count;
        }
        public sealed partial class ColumnsCollection
        {
            private readonly List<double> widths;
            internal ColumnsCollection(List<double> widths) { this.widths = widths; }
            public int Count => widths.Count;
        }
    }

    public sealed partial class CellRange
    {
        private readonly Table table;
        internal CellRange(Table table) { this.table = table; }
        public Cell this[int row, int column] => table.CellAt(row, column);
    }

    public sealed partial class Cell
    {
        public string TextString { get; set; } = "";
    }

    public enum Vertex2dType { SimpleVertex = 0, CurveFitVertex = 1, SplineFitVertex = 2, SplineControlVertex = 3 }
    public enum Vertex3dType { SimpleVertex = 0, ControlVertex = 1, FitVertex = 2 }

    public partial class Vertex2d : Entity
    {
        public Vertex2d() { }
        /// <summary>
        /// The tangent argument is ignored here, while AutoCAD's constructor stores it as the
        /// vertex's tangent.
        /// </summary>
        public Vertex2d(Point3d position, double bulge, double startWidth, double endWidth, double tangent) { Position = position; Bulge = bulge; StartWidth = startWidth; EndWidth = endWidth; }
        public Point3d Position { get; set; }
        public double Bulge { get; set; }
        public double StartWidth { get; set; }
        public double EndWidth { get; set; }
        public Vertex2dType VertexType { get; set; }
        protected override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
    }

    public partial class PolylineVertex3d : Entity
    {
        public PolylineVertex3d() { }
        public PolylineVertex3d(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        public Vertex3dType VertexType { get; set; }
        protected override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
    }

    /// <summary>A 2D polyline: its vertices are Vertex2d objects in the database, appended once the polyline is.</summary>
    public partial class Polyline2d : Curve, IEnumerable
    {
        private readonly List<ObjectId> vertexIds = new List<ObjectId>();
        private bool closed;
        public override bool Closed { get => closed; set => closed = value; }
        public double Elevation { get; set; }
        public ObjectId AppendVertex(Vertex2d vertex)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            var id = Database.AddInternal(vertex); vertex.OwnerId = ObjectId; vertexIds.Add(id); return id;
        }
        /// <summary>The vertex in world coordinates (its Position is in the polyline's plane, at the polyline's elevation).</summary>
        public Point3d VertexPosition(Vertex2d vertex) => new Point3d(vertex.Position.X, vertex.Position.Y, Elevation);
        public IEnumerator GetEnumerator() => vertexIds.Where(id => !id.IsErased).ToList().GetEnumerator();
        /// <summary>
        /// Consecutive points are joined by straight segments, so Bulge is ignored and arc segments
        /// count as chords in the point and distance methods and in Length, unlike AutoCAD, which
        /// follows the arcs.
        /// </summary>
        private List<Point3d> Points() => vertexIds.Select(id => id.Target).OfType<Vertex2d>().Where(v => !v.IsErased && v.VertexType != Vertex2dType.SplineControlVertex).Select(VertexPosition).ToList();
        public override double EndParam => VertexChain.EndParam(Points(), closed);
        public override Point3d GetPointAtParameter(double value) => VertexChain.PointAt(Points(), closed, value);
        public override double GetDistanceAtParameter(double value) => VertexChain.DistanceAt(Points(), closed, value);
        public override double GetParameterAtDistance(double dist) => VertexChain.ParameterAt(Points(), closed, dist);
        public double Length => GetDistanceAtParameter(EndParam);
    }

    /// <summary>A 3D polyline: straight segments through PolylineVertex3d objects in the database.</summary>
    public partial class Polyline3d : Curve, IEnumerable
    {
        private readonly List<ObjectId> vertexIds = new List<ObjectId>();
        private bool closed;
        public override bool Closed { get => closed; set => closed = value; }
        public ObjectId AppendVertex(PolylineVertex3d vertex)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            var id = Database.AddInternal(vertex); vertex.OwnerId = ObjectId; vertexIds.Add(id); return id;
        }
        public IEnumerator GetEnumerator() => vertexIds.Where(id => !id.IsErased).ToList().GetEnumerator();
        private List<Point3d> Points() => vertexIds.Select(id => id.Target).OfType<PolylineVertex3d>().Where(v => !v.IsErased && v.VertexType != Vertex3dType.ControlVertex).Select(v => v.Position).ToList();
        public override double EndParam => VertexChain.EndParam(Points(), closed);
        public override Point3d GetPointAtParameter(double value) => VertexChain.PointAt(Points(), closed, value);
        public override double GetDistanceAtParameter(double value) => VertexChain.DistanceAt(Points(), closed, value);
        public override double GetParameterAtDistance(double dist) => VertexChain.ParameterAt(Points(), closed, dist);
        public double Length => GetDistanceAtParameter(EndParam);
    }

    /// <summary>Straight segments through a chain of points; the parameter counts vertices, as AutoCAD's does.</summary>
    internal static class VertexChain
    {
        internal static double EndParam(List<Point3d> p, bool closed) => p.Count < 2 ? 0 : closed ? p.Count : p.Count - 1;
        private static Point3d At(List<Point3d> p, int i) => p[i % p.Count];
        internal static Point3d PointAt(List<Point3d> p, bool closed, double t)
        {
            if (p.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The polyline has no vertices.");
            t = Math.Max(0, Math.Min(EndParam(p, closed), t));
            int i = Math.Min((int)Math.Floor(t), Math.Max(0, (int)EndParam(p, closed) - 1));
            return p.Count < 2 ? p[0] : At(p, i) + (At(p, i + 1) - At(p, i)) * (t - i);
        }
        internal static double DistanceAt(List<Point3d> p, bool closed, double t)
        {
            double d = 0; int n = (int)EndParam(p, closed);
            for (int i = 0; i < n && i < t; i++) d += At(p, i).DistanceTo(At(p, i + 1)) * Math.Min(1, t - i);
            return d;
        }
        internal static double ParameterAt(List<Point3d> p, bool closed, double dist)
        {
            int n = (int)EndParam(p, closed);
            for (int i = 0; i < n; i++)
            {
                var len = At(p, i).DistanceTo(At(p, i + 1));
                if (dist <= len) return i + (len == 0 ? 0 : dist / len);
                dist -= len;
            }
            return n;
        }
    }
}
