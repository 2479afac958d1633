// Stand-in for AutoCAD (AutoCAD is not rebuilt): planar regions and their boundary
// representation, as the panel-group outline path uses them. A region made from closed polylines
// keeps its polygons (arc segments are taken as chords); BoolUnite merges the other region in;
// the B-rep computes the boundary of the union for real: one face per connected piece, its outer
// loop first (counter-clockwise), then its holes, each loop as line edges. Curve.CreateFromGeCurve
// turns a line segment into a Line, and Polyline.JoinEntity joins a line at either end. Also: an
// object a running transaction holds open for write stays so when it is opened again for read, and
// a block added under an anonymous name ("*U") gets the next free number. Selection-filter
// wildcards take AutoCAD's backquote escape, #, @ and [...] classes.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Region
    {
        internal List<Point2d[]> Polygons = new List<Point2d[]>();

        /// <summary>One region for each closed polyline in the set (other curves are not joined into loops).</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            var regions = new DBObjectCollection();
            foreach (DBObject o in curveSegments)
            {
                if (!(o is Polyline pl) || !pl.Closed || pl.NumberOfVertices < 3) continue;
                var pts = Enumerable.Range(0, pl.NumberOfVertices).Select(pl.GetPoint2dAt).ToArray();
                if (Math.Abs(RegionBoundary.SignedArea(pts)) < 1e-12) continue;
                if (RegionBoundary.SignedArea(pts) < 0) Array.Reverse(pts);
                var r = new Region();
                r.Polygons.Add(pts);
                regions.Add(r);
            }
            return regions;
        }

        public void BooleanOperation(BooleanOperationType operation, Region otherRegion)
        {
            if (operation != BooleanOperationType.BoolUnite) throw new NotSupportedException("Region.BooleanOperation " + operation);
            Polygons.AddRange(otherRegion.Polygons);
            otherRegion.Polygons = new List<Point2d[]>();
        }

        public double Area => RegionBoundary.Loops(Polygons).Sum(RegionBoundary.SignedArea);
        public bool IsNull => Polygons.Count == 0;
        protected override IEnumerable<Point3d> ExtentPoints() => Polygons.SelectMany(p => p).Select(p => new Point3d(p.X, p.Y, 0));
    }

    public abstract partial class Curve
    {
        public static Curve CreateFromGeCurve(Curve3d geCurve) =>
            geCurve is LineSegment3d s ? new Line(s.StartPoint, s.EndPoint) : throw new NotSupportedException("Curve.CreateFromGeCurve " + geCurve?.GetType().Name);
    }

    public partial class Polyline
    {
        /// <summary>Joins a line that meets either end; a line that meets both ends closes the polyline.</summary>
        public void JoinEntity(Entity entity)
        {
            if (!(entity is Line line)) throw new NotSupportedException("Polyline.JoinEntity " + entity?.GetType().Name);
            Point2d a = new Point2d(line.StartPoint.X, line.StartPoint.Y), b = new Point2d(line.EndPoint.X, line.EndPoint.Y);
            int n = NumberOfVertices;
            Point2d first = GetPoint2dAt(0), last = GetPoint2dAt(n - 1);
            bool Same(Point2d p, Point2d q) => p.GetDistanceTo(q) <= 1e-9;
            if ((Same(a, last) && Same(b, first)) || (Same(b, last) && Same(a, first))) Closed = true;
            else if (Same(a, last)) AddVertexAt(n, b, 0, 0, 0);
            else if (Same(b, last)) AddVertexAt(n, a, 0, 0, 0);
            else if (Same(b, first)) AddVertexAt(0, a, 0, 0, 0);
            else if (Same(a, first)) AddVertexAt(0, b, 0, 0, 0);
            else throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The line does not meet the polyline.");
        }
    }

    /// <summary>Boundary of a union of simple polygons (counter-clockwise), as closed loops.</summary>
    internal static class RegionBoundary
    {
        public static double SignedArea(Point2d[] p)
        {
            double s = 0;
            for (int i = 0; i < p.Length; i++) { var a = p[i]; var b = p[(i + 1) % p.Length]; s += a.X * b.Y - b.X * a.Y; }
            return s / 2;
        }

        public static bool Inside(Point2d[] poly, Point2d q)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].Y > q.Y) != (poly[j].Y > q.Y) &&
                    q.X < (poly[j].X - poly[i].X) * (q.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
            return inside;
        }

        /// <summary>
        /// Every polygon edge is split where other edges meet it; a piece stays on the boundary when
        /// the point just outside its middle lies in no polygon. The pieces are chained into loops,
        /// turning at a shared vertex onto the next edge clockwise from the way back, so pieces that
        /// only touch at a corner stay separate loops. Collinear pieces are merged.
        /// </summary>
        public static List<Point2d[]> Loops(List<Point2d[]> polygons)
        {
            var all = polygons.SelectMany(p => p).ToList();
            if (all.Count == 0) return new List<Point2d[]>();
            double size = Math.Max(all.Max(p => p.X) - all.Min(p => p.X), all.Max(p => p.Y) - all.Min(p => p.Y));
            double tol = Math.Max(size, 1) * 1e-9, eps = Math.Max(size, 1) * 1e-7;
            var edges = polygons.SelectMany(p => p.Select((a, i) => (a, b: p[(i + 1) % p.Length]))).ToList();
            var pieces = new List<(Point2d a, Point2d b)>();
            var seen = new HashSet<string>();
            string Key(Point2d p) => Math.Round(p.X / tol) + "," + Math.Round(p.Y / tol);
            foreach (var (a, b) in edges)
            {
                var d = b - a; double len2 = d.X * d.X + d.Y * d.Y;
                if (len2 <= tol * tol) continue;
                var ts = new List<double> { 0, 1 };
                foreach (var (c, e) in edges)
                {
                    var f = e - c; double den = d.X * f.Y - d.Y * f.X;
                    if (Math.Abs(den) > 1e-12 * Math.Sqrt(len2 * (f.X * f.X + f.Y * f.Y)))
                    {
                        var w = c - a;
                        double t = (w.X * f.Y - w.Y * f.X) / den, u = (w.X * d.Y - w.Y * d.X) / den;
                        if (t > 0 && t < 1 && u >= -1e-12 && u <= 1 + 1e-12) ts.Add(t);
                    }
                    else
                        foreach (var q in new[] { c, e })
                        {
                            double t = ((q - a).X * d.X + (q - a).Y * d.Y) / len2;
                            var foot = a + d * t;
                            if (t > 0 && t < 1 && foot.GetDistanceTo(q) <= tol * 10) ts.Add(t);
                        }
                }
                ts.Sort();
                var normal = new Vector2d(d.Y, -d.X) / Math.Sqrt(len2);
                for (int i = 0; i + 1 < ts.Count; i++)
                {
                    if ((ts[i + 1] - ts[i]) * Math.Sqrt(len2) <= tol) continue;
                    Point2d p = a + d * ts[i], q = a + d * ts[i + 1];
                    var outside = p + (q - p) / 2 + normal * eps;
                    if (polygons.Any(poly => Inside(poly, outside))) continue;
                    if (seen.Add(Key(p) + ">" + Key(q))) pieces.Add((p, q));
                }
            }

            var from = pieces.Select((s, i) => (s, i)).GroupBy(x => Key(x.s.a)).ToDictionary(g => g.Key, g => g.Select(x => x.i).ToList());
            var used = new bool[pieces.Count];
            var loops = new List<Point2d[]>();
            for (int start = 0; start < pieces.Count; start++)
            {
                if (used[start]) continue;
                var loop = new List<Point2d>();
                int cur = start;
                while (cur >= 0 && !used[cur])
                {
                    used[cur] = true;
                    var (a, b) = pieces[cur];
                    loop.Add(a);
                    var back = a - b;
                    double backAngle = Math.Atan2(back.Y, back.X);
                    cur = -1;
                    double best = double.MaxValue;
                    if (from.TryGetValue(Key(b), out var next))
                        foreach (int k in next.Where(k => !used[k] || k == start))
                        {
                            var dir = pieces[k].b - pieces[k].a;
                            double cw = backAngle - Math.Atan2(dir.Y, dir.X);
                            while (cw <= 1e-12) cw += 2 * Math.PI;
                            if (cw < best) { best = cw; cur = k; }
                        }
                    if (cur == start) break;
                }
                var merged = loop.Where((p, i) =>
                {
                    Point2d prev = loop[(i + loop.Count - 1) % loop.Count], nxt = loop[(i + 1) % loop.Count];
                    var u = p - prev; var v = nxt - p;
                    return Math.Abs(u.X * v.Y - u.Y * v.X) > tol * (u.Length + v.Length) || u.DotProduct(v) < 0;
                }).ToArray();
                if (merged.Length >= 3) loops.Add(merged);
            }
            return loops;
        }
    }
}

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public partial class Brep : IDisposable
    {
        private readonly List<Face> faces = new List<Face>();

        public Brep(Entity entity)
        {
            if (!(entity is Region region)) throw new NotSupportedException("Brep(" + entity?.GetType().Name + ")");
            var loops = RegionBoundary.Loops(region.Polygons);
            var outers = loops.Where(l => RegionBoundary.SignedArea(l) > 0).OrderBy(RegionBoundary.SignedArea).ToList();
            foreach (var outer in outers.OrderByDescending(RegionBoundary.SignedArea)) faces.Add(new Face(outer));
            foreach (var hole in loops.Where(l => RegionBoundary.SignedArea(l) < 0))
            {
                var owner = outers.FirstOrDefault(o => RegionBoundary.Inside(o, hole[0]));
                if (owner != null) faces.First(f => f.Outer == owner).Holes.Add(hole);
            }
        }

        public IEnumerable<Face> Faces => faces;
        public void Dispose() { }
    }

    public partial class Face
    {
        internal readonly Point2d[] Outer;
        internal readonly List<Point2d[]> Holes = new List<Point2d[]>();
        internal Face(Point2d[] outer) { Outer = outer; }
        public IEnumerable<BoundaryLoop> Loops => new[] { Outer }.Concat(Holes).Select(l => new BoundaryLoop(l));
    }

    public partial class BoundaryLoop
    {
        private readonly Point2d[] points;
        internal BoundaryLoop(Point2d[] points) { this.points = points; }
        public IEnumerable<Edge> Edges => points.Select((p, i) => new Edge(new ExternalCurve3d(new LineSegment3d(
            new Point3d(p.X, p.Y, 0), new Point3d(points[(i + 1) % points.Length].X, points[(i + 1) % points.Length].Y, 0)))));
    }

    public partial class Edge
    {
        internal Edge(Curve3d curve) { Curve = curve; }
        public Curve3d Curve { get; }
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public partial class ExternalCurve3d : Curve3d
    {
        internal ExternalCurve3d(Curve3d native) { NativeCurve = native; }
        public Curve3d NativeCurve { get; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    // An object a running transaction holds open for write stays write-enabled when the same
    // transaction (or a nested one) opens it again for read, as in AutoCAD.
    public partial class Transaction
    {
        internal bool Holds(DBObject obj) => opened.ContainsKey(obj) || created.Contains(obj);
    }

    public partial class TransactionManager
    {
        internal bool HoldsForWrite(DBObject obj) => stack.Any(t => t.Holds(obj));
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    // A block added under an anonymous name ("*U", "*D", ...) gets the next free number, as in AutoCAD.
    public abstract partial class SymbolTable
    {
        private void NameAnonymous(SymbolTableRecord value)
        {
            if (!(value is BlockTableRecord) || value.Name == null || value.Name.Length != 2 || value.Name[0] != '*') return;
            int n = 1;
            while (Has(value.Name + n)) n++;
            value.Name += n;
        }
    }
}

namespace AcadStandIn
{
    // Selection-filter wildcards as AutoCAD reads them: * any text, ? one character, # a digit,
    // @ a letter, [...] a class ([~...] not in it), and a backquote takes the next character literally.
    public static partial class Picking
    {
        private static string WildcardPart(string p)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < p.Length; i++)
            {
                char c = p[i];
                if (c == '`' && i + 1 < p.Length) sb.Append(System.Text.RegularExpressions.Regex.Escape(p[++i].ToString()));
                else if (c == '*') sb.Append(".*");
                else if (c == '?') sb.Append('.');
                else if (c == '#') sb.Append("[0-9]");
                else if (c == '@') sb.Append("[A-Za-z]");
                else if (c == '[' && p.IndexOf(']', i + 1) > i)
                {
                    int end = p.IndexOf(']', i + 1);
                    string body = p.Substring(i + 1, end - i - 1);
                    sb.Append(body.StartsWith("~") ? "[^" + body.Substring(1).Replace("\\", "\\\\") + "]" : "[" + body.Replace("\\", "\\\\") + "]");
                    i = end;
                }
                else sb.Append(System.Text.RegularExpressions.Regex.Escape(c.ToString()));
            }
            return sb.ToString();
        }
    }
}
