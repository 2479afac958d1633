// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry curve types (AutoCAD is not rebuilt).
using System;
using System.Linq;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class LineSegment2d : Entity2d
    {
        public LineSegment2d() : this(Point2d.Origin, new Point2d(1, 0)) { }
        public LineSegment2d(Point2d start, Point2d end) { StartPoint = start; EndPoint = end; }
        public Point2d StartPoint { get; }
        public Point2d EndPoint { get; }
        public double Length => StartPoint.GetDistanceTo(EndPoint);
        public Point2d MidPoint => new Point2d((StartPoint.X + EndPoint.X) / 2, (StartPoint.Y + EndPoint.Y) / 2);
        public Vector2d Direction => (EndPoint - StartPoint).GetNormal();

        /// <summary>The point where the two segments cross, or null when they do not (parallel ones never do).</summary>
        public Point2d[] IntersectWith(LineSegment2d entity) => IntersectWith(entity, Tolerance.Global);
        public Point2d[] IntersectWith(LineSegment2d entity, Tolerance tolerance)
        {
            var r = EndPoint - StartPoint; var s = entity.EndPoint - entity.StartPoint;
            double den = r.X * s.Y - r.Y * s.X;
            if (r.Length == 0 || s.Length == 0 || Math.Abs(den) <= tolerance.EqualVector * r.Length * s.Length) return null;
            var q = entity.StartPoint - StartPoint;
            double t = (q.X * s.Y - q.Y * s.X) / den, u = (q.X * r.Y - q.Y * r.X) / den;
            var p = StartPoint + r * t;
            bool onThis = (t >= 0 && t <= 1) || p.GetDistanceTo(StartPoint) <= tolerance.EqualPoint || p.GetDistanceTo(EndPoint) <= tolerance.EqualPoint;
            bool onOther = (u >= 0 && u <= 1) || p.GetDistanceTo(entity.StartPoint) <= tolerance.EqualPoint || p.GetDistanceTo(entity.EndPoint) <= tolerance.EqualPoint;
            return onThis && onOther ? new[] { p } : null;
        }
    }

    public partial class LineSegment3d : Curve3d
    {
        public LineSegment3d(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        public double Length => StartPoint.DistanceTo(EndPoint);
        public Point3d MidPoint => StartPoint + (EndPoint - StartPoint) / 2;
        public Vector3d Direction => (EndPoint - StartPoint).GetNormal();
        public override double GetDistanceTo(Point3d point)
        {
            var d = EndPoint - StartPoint; var l2 = d.LengthSqrd;
            var t = l2 == 0 ? 0 : Math.Max(0, Math.Min(1, (point - StartPoint).DotProduct(d) / l2));
            return (StartPoint + d * t).DistanceTo(point);
        }
    }

    public partial class CircularArc2d : Entity2d
    {
        public CircularArc2d(Point2d center, double radius) { Center = center; Radius = radius; Sweep = 2 * Math.PI; }
        private CircularArc2d() { }
        public Point2d Center { get; private set; }
        public double Radius { get; private set; }
        internal double StartAngleFrom { get; private set; }
        internal double Sweep { get; private set; }
        public bool IsClockWise { get; private set; }
        public double StartAngle => StartAngleFrom;
        public double EndAngle => StartAngleFrom + (IsClockWise ? -Sweep : Sweep);
        public Point2d StartPoint => new Point2d(Center.X + Radius * Math.Cos(StartAngleFrom), Center.Y + Radius * Math.Sin(StartAngleFrom));
        public Point2d EndPoint => new Point2d(Center.X + Radius * Math.Cos(EndAngle), Center.Y + Radius * Math.Sin(EndAngle));

        /// <summary>The arc from a to b whose bulge is tan(sweep/4); positive bulges turn counter-clockwise.</summary>
        internal static CircularArc2d FromBulge(Point2d a, Point2d b, double bulge)
        {
            var chord = a.GetDistanceTo(b); var theta = 4 * Math.Atan(Math.Abs(bulge));
            var r = chord / (2 * Math.Sin(theta / 2));
            var mid = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            var d = (b - a).GetNormal(); var n = new Vector2d(-d.Y, d.X);
            var h = r * Math.Cos(theta / 2);
            var sign = bulge > 0 ? 1 : -1;
            // For a sweep under π the centre lies to the left of a->b when turning counter-clockwise.
            var center = mid + n * (sign * h);
            return new CircularArc2d { Center = center, Radius = r, StartAngleFrom = Math.Atan2(a.Y - center.Y, a.X - center.X), Sweep = theta, IsClockWise = bulge < 0 };
        }
    }

    /// <summary>A circle, or the arc from StartAngle to EndAngle counter-clockwise about Normal (angles measured in the XY plane for a Z normal).</summary>
    public partial class CircularArc3d : Curve3d
    {
        public CircularArc3d(Point3d center, Vector3d normal, double radius) : this(center, normal, radius, 0, 2 * Math.PI) { }
        internal CircularArc3d(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        {
            Center = center; Normal = normal; Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
        }
        public Point3d Center { get; }
        public Vector3d Normal { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }

        public override double GetDistanceTo(Point3d point)
        {
            var plane = new Plane(Center, Normal);
            var local = point.Convert2d(plane); var offPlane = plane.SignedDistanceTo(point);
            var sweep = EndAngle - StartAngle;
            var a = Math.Atan2(local.Y, local.X) - StartAngle;
            while (a < 0) a += 2 * Math.PI;
            while (a >= 2 * Math.PI) a -= 2 * Math.PI;
            if (a > sweep)
            {
                // Outside the arc: the nearer end is the closest point.
                var s = new Point3d(plane, new Point2d(Radius * Math.Cos(StartAngle), Radius * Math.Sin(StartAngle)));
                var e = new Point3d(plane, new Point2d(Radius * Math.Cos(EndAngle), Radius * Math.Sin(EndAngle)));
                return Math.Min(s.DistanceTo(point), e.DistanceTo(point));
            }
            var inPlane = Math.Abs(Math.Sqrt(local.X * local.X + local.Y * local.Y) - Radius);
            return Math.Sqrt(inPlane * inPlane + offPlane * offPlane);
        }
    }

    /// <summary>Curves joined end to end, as a polyline's geometry is.</summary>
    public partial class CompositeCurve3d : Curve3d
    {
        private readonly Curve3d[] curves;
        public CompositeCurve3d(Curve3d[] curves) { this.curves = (Curve3d[])curves.Clone(); }
        public Curve3d[] GetCurves() => (Curve3d[])curves.Clone();
        public override double GetDistanceTo(Point3d point) => curves.Length == 0 ? throw new InvalidOperationException("Empty composite curve.") : curves.Min(c => c.GetDistanceTo(point));
    }

    public abstract partial class Entity2d : ICloneable { public object Clone() => MemberwiseClone(); }
    public abstract partial class Curve3d : Entity3d
    {
        /// <summary>Shortest distance from the point to the curve.</summary>
        public virtual double GetDistanceTo(Point3d point) => throw new NotSupportedException(GetType().Name + ".GetDistanceTo");
    }
}
