// Stand-in for AutoCAD's lightweight Polyline (AutoCAD is not rebuilt): vertices with bulges;
// lengths, parameters, areas and closest points are computed for real.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum SegmentType { Line = 0, Arc = 1, Coincident = 2, Point = 3, Empty = 4 }

    public partial class Polyline : Curve
    {
        private struct Vertex { public Point2d P; public double Bulge, StartWidth, EndWidth; }
        private List<Vertex> vertices = new List<Vertex>();
        private bool closed;
        public Polyline() { }
        public Polyline(int vertices) { }
        public int NumberOfVertices => vertices.Count;
        public override bool Closed { get => closed; set => closed = value; }
        public bool IsOnlyLines => vertices.All(v => v.Bulge == 0);
        public double Elevation { get; set; }
        public double Thickness { get; set; }
        public double ConstantWidth { get => vertices.Count == 0 ? 0 : vertices[0].StartWidth; set { for (int i = 0; i < vertices.Count; i++) { var v = vertices[i]; v.StartWidth = v.EndWidth = value; vertices[i] = v; } } }
        public bool Plinegen { get; set; }
        public bool HasBulges => vertices.Any(v => v.Bulge != 0);
        public bool HasWidth => vertices.Any(v => v.StartWidth != 0 || v.EndWidth != 0);
        public int NumberOfSegments => closed ? vertices.Count : Math.Max(0, vertices.Count - 1);

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > vertices.Count) throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            vertices.Insert(index, new Vertex { P = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });
        }
        public void RemoveVertexAt(int index) { Check(index); vertices.RemoveAt(index); }
        public Point2d GetPoint2dAt(int index) { Check(index); return vertices[index].P; }
        public Point3d GetPoint3dAt(int index) { Check(index); var p = vertices[index].P; return new Point3d(p.X, p.Y, Elevation); }
        public void SetPointAt(int index, Point2d pt) { Check(index); var v = vertices[index]; v.P = pt; vertices[index] = v; }
        public double GetBulgeAt(int index) { Check(index); return vertices[index].Bulge; }
        public void SetBulgeAt(int index, double bulge) { Check(index); var v = vertices[index]; v.Bulge = bulge; vertices[index] = v; }
        public double GetStartWidthAt(int index) { Check(index); return vertices[index].StartWidth; }
        public double GetEndWidthAt(int index) { Check(index); return vertices[index].EndWidth; }
        public void SetStartWidthAt(int index, double w) { Check(index); var v = vertices[index]; v.StartWidth = w; vertices[index] = v; }
        public void SetEndWidthAt(int index, double w) { Check(index); var v = vertices[index]; v.EndWidth = w; vertices[index] = v; }
        public void Reset(bool reuse, int vertices) { if (!reuse) this.vertices.Clear(); else if (vertices < this.vertices.Count) this.vertices.RemoveRange(vertices, this.vertices.Count - vertices); }
        private void Check(int index) { if (index < 0 || index >= vertices.Count) throw new Runtime.Exception(ErrorStatus.InvalidIndex, "Vertex index " + index + " out of range."); }

        public SegmentType GetSegmentType(int index)
        {
            if (index < 0 || index >= NumberOfSegments) return SegmentType.Empty;
            var a = vertices[index].P; var b = vertices[(index + 1) % vertices.Count].P;
            if (a.GetDistanceTo(b) < 1e-12) return SegmentType.Coincident;
            return vertices[index].Bulge == 0 ? SegmentType.Line : SegmentType.Arc;
        }
        public LineSegment2d GetLineSegment2dAt(int index) { var a = vertices[index].P; var b = vertices[(index + 1) % vertices.Count].P; return new LineSegment2d(a, b); }
        public LineSegment3d GetLineSegmentAt(int index) { return new LineSegment3d(GetPoint3dAt(index), GetPoint3dAt((index + 1) % vertices.Count)); }
        public CircularArc2d GetArcSegment2dAt(int index) { var a = vertices[index].P; var b = vertices[(index + 1) % vertices.Count].P; return CircularArc2d.FromBulge(a, b, vertices[index].Bulge); }
        /// <summary>The arc segment, counter-clockwise from its start angle to its end angle (a clockwise bulge runs it backwards).</summary>
        public CircularArc3d GetArcSegmentAt(int index)
        {
            var a2 = GetArcSegment2dAt(index); var center = new Point3d(a2.Center.X, a2.Center.Y, Elevation);
            var start = a2.IsClockWise ? a2.StartAngleFrom - a2.Sweep : a2.StartAngleFrom;
            return new CircularArc3d(center, Vector3d.ZAxis, a2.Radius, start, start + a2.Sweep);
        }
        /// <summary>The segments joined: lines and arcs in vertex order.</summary>
        public override Curve3d GetGeCurve()
        {
            var parts = new List<Curve3d>();
            for (int i = 0; i < NumberOfSegments; i++)
            {
                var t = GetSegmentType(i);
                if (t == SegmentType.Line) parts.Add(GetLineSegmentAt(i));
                else if (t == SegmentType.Arc) parts.Add(GetArcSegmentAt(i));
            }
            if (parts.Count == 0 && vertices.Count > 0) parts.Add(new LineSegment3d(GetPoint3dAt(0), GetPoint3dAt(0)));
            return new CompositeCurve3d(parts.ToArray());
        }

        private double SegmentLength(int i)
        {
            var a = vertices[i].P; var b = vertices[(i + 1) % vertices.Count].P; var chord = a.GetDistanceTo(b); var bulge = vertices[i].Bulge;
            if (bulge == 0 || chord == 0) return chord;
            var theta = 4 * Math.Atan(Math.Abs(bulge)); var r = chord / (2 * Math.Sin(theta / 2)); return r * theta;
        }
        private Point2d SegmentPoint(int i, double f)
        {
            var a = vertices[i].P; var b = vertices[(i + 1) % vertices.Count].P; var bulge = vertices[i].Bulge;
            if (bulge == 0) return new Point2d(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f);
            var arc = CircularArc2d.FromBulge(a, b, bulge);
            var ang = arc.StartAngleFrom + (bulge > 0 ? 1 : -1) * arc.Sweep * f;
            return new Point2d(arc.Center.X + arc.Radius * Math.Cos(ang), arc.Center.Y + arc.Radius * Math.Sin(ang));
        }
        public double Length { get { double s = 0; for (int i = 0; i < NumberOfSegments; i++) s += SegmentLength(i); return s; } }
        public override double EndParam => NumberOfSegments;
        public override Point3d GetPointAtParameter(double value)
        {
            if (vertices.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            if (NumberOfSegments == 0) return GetPoint3dAt(0);
            // Parameters outside 0 to EndParam are clamped to the nearest end here, where AutoCAD
            // throws for them; for example 5.2 on a three-segment polyline gives the end point.
            value = Math.Max(0, Math.Min(EndParam, value));
            int i = Math.Min((int)Math.Floor(value), NumberOfSegments - 1);
            var p = SegmentPoint(i, value - i); return new Point3d(p.X, p.Y, Elevation);
        }
        public override double GetDistanceAtParameter(double value)
        {
            value = Math.Max(0, Math.Min(EndParam, value)); double s = 0; int i = 0;
            for (; i < NumberOfSegments && i + 1 <= value; i++) s += SegmentLength(i);
            if (i < NumberOfSegments) s += SegmentLength(i) * (value - i);
            return s;
        }
        public override double GetParameterAtDistance(double dist)
        {
            double s = 0;
            for (int i = 0; i < NumberOfSegments; i++) { var l = SegmentLength(i); if (s + l >= dist) return i + (l == 0 ? 0 : (dist - s) / l); s += l; }
            // A distance past the total length gives EndParam here, where AutoCAD throws.
            return EndParam;
        }
        protected override double ClosestParameter(Point3d p)
        {
            double best = 0, bestD = double.MaxValue;
            for (int i = 0; i < NumberOfSegments; i++)
            {
                double t;
                if (vertices[i].Bulge == 0)
                {
                    var a = vertices[i].P; var b = vertices[(i + 1) % vertices.Count].P; var d = b - a; var l2 = d.LengthSqrd;
                    t = l2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / l2));
                }
                else
                {
                    t = 0; double bd = double.MaxValue;
                    // An arc segment's nearest point is the closest of 201 evenly spaced samples,
                    // so its parameter can be off by up to 1/400 of the segment, where AutoCAD
                    // finds it exactly; line segments are projected exactly.
                    for (int k = 0; k <= 200; k++) { var q = SegmentPoint(i, k / 200.0); var dd = Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y)); if (dd < bd) { bd = dd; t = k / 200.0; } }
                }
                var pt = SegmentPoint(i, t); var dist = Math.Sqrt((pt.X - p.X) * (pt.X - p.X) + (pt.Y - p.Y) * (pt.Y - p.Y));
                if (dist < bestD) { bestD = dist; best = i + t; }
            }
            return best;
        }
        public override double GetParameterAtPoint(Point3d point)
        {
            var t = ClosestParameter(point);
            if (GetPointAtParameter(t).DistanceTo(new Point3d(point.X, point.Y, Elevation)) > 1e-6) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Point is not on the polyline.");
            return t;
        }
        /// <summary>Shoelace area with the bulge segments' circular segments added; 0 for open polylines as AutoCAD gives for lines.</summary>
        public override double Area
        {
            get
            {
                if (vertices.Count < 3 && !HasBulges) return 0;
                double s = 0; int n = vertices.Count;
                for (int i = 0; i < n; i++) { var a = vertices[i].P; var b = vertices[(i + 1) % n].P; s += a.X * b.Y - b.X * a.Y; }
                double area = s / 2;
                for (int i = 0; i < NumberOfSegments; i++)
                {
                    var bulge = vertices[i].Bulge; if (bulge == 0) continue;
                    var chord = vertices[i].P.GetDistanceTo(vertices[(i + 1) % n].P); var theta = 4 * Math.Atan(Math.Abs(bulge));
                    var r = chord / (2 * Math.Sin(theta / 2)); var seg = r * r / 2 * (theta - Math.Sin(theta));
                    area += Math.Sign(bulge) * seg;
                }
                return Math.Abs(area);
            }
        }
        internal override List<Point3d> Samples()
        {
            var list = new List<Point3d>();
            for (int i = 0; i < NumberOfSegments; i++)
            {
                int n = vertices[i].Bulge == 0 ? 1 : 32;
                for (int k = 0; k < n; k++) { var p = SegmentPoint(i, (double)k / n); list.Add(new Point3d(p.X, p.Y, Elevation)); }
            }
            if (vertices.Count > 0) list.Add(closed ? GetPoint3dAt(0) : GetPoint3dAt(vertices.Count - 1));
            return list;
        }
        public override void TransformBy(Matrix3d m)
        {
            // Vertices are moved and kept in world XY, and only the elevation takes the Z change,
            // where AutoCAD also turns the polyline's normal; a mirroring matrix flips each
            // bulge's sign so arcs keep their side.
            var mirrored = m.ApplyVector(Vector3d.XAxis).CrossProduct(m.ApplyVector(Vector3d.YAxis)).Z < 0;
            for (int i = 0; i < vertices.Count; i++)
            {
                var v = vertices[i]; var p = new Point3d(v.P.X, v.P.Y, Elevation).TransformBy(m); v.P = new Point2d(p.X, p.Y);
                if (mirrored) v.Bulge = -v.Bulge; vertices[i] = v;
            }
            if (vertices.Count > 0) Elevation = new Point3d(0, 0, Elevation).TransformBy(m).Z;
        }
        public override void ReverseCurve()
        {
            var n = vertices.Count; if (n < 2) return;
            var rev = new List<Vertex>();
            for (int i = n - 1; i >= 0; i--)
            {
                var src = vertices[i]; var prevBulge = i - 1 >= 0 ? vertices[i - 1].Bulge : (closed ? vertices[n - 1].Bulge : 0);
                rev.Add(new Vertex { P = src.P, Bulge = -prevBulge, StartWidth = src.EndWidth, EndWidth = src.StartWidth });
            }
            vertices = rev;
        }
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            // Arc segments make this throw NotSupportedException, where AutoCAD offsets them too;
            // an empty collection comes back when the offset helper gives null.
            if (HasBulges) throw new NotSupportedException("Polyline.GetOffsetCurves with arc segments");
            var pts = vertices.Select(v => v.P).ToList(); var result = closed ? AcadStandIn.PolylineOffset.OffsetClosed(pts, offsetDist) : AcadStandIn.PolylineOffset.Offset(pts, closed, offsetDist);
            if (result == null) return new DBObjectCollection();
            var pl = new Polyline(); for (int i = 0; i < result.Count; i++) pl.AddVertexAt(i, result[i], 0, 0, 0);
            pl.closed = closed; pl.Elevation = Elevation; pl.SetPropertiesFrom(this);
            var c = new DBObjectCollection(); c.Add(pl); return c;
        }
        /// <summary>
        /// Both conversions throw NotSupportedException here; AutoCAD converts between lightweight
        /// and old-style 2D polylines.
        /// </summary>
        public void ConvertFrom(Entity entity, bool transferId) => throw new NotSupportedException("Polyline.ConvertFrom");
        public Polyline2d ConvertTo(bool transferId) => throw new NotSupportedException("Polyline.ConvertTo");
        public void MinimizeMemory() { }
        public void MaximizeMemory() { }
    }
}
