// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry curve types (AutoCAD is not rebuilt).
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class LineSegment2d : Entity2d
    {
        public LineSegment2d(Point2d start, Point2d end) { StartPoint = start; EndPoint = end; }
        public Point2d StartPoint { get; }
        public Point2d EndPoint { get; }
        public double Length => StartPoint.GetDistanceTo(EndPoint);
        public Point2d MidPoint => new Point2d((StartPoint.X + EndPoint.X) / 2, (StartPoint.Y + EndPoint.Y) / 2);
        public Vector2d Direction => (EndPoint - StartPoint).GetNormal();
    }

    public partial class LineSegment3d : Curve3d
    {
        public LineSegment3d(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        public double Length => StartPoint.DistanceTo(EndPoint);
        public Point3d MidPoint => StartPoint + (EndPoint - StartPoint) / 2;
        public Vector3d Direction => (EndPoint - StartPoint).GetNormal();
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

    public partial class CircularArc3d : Curve3d
    {
        public CircularArc3d(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; }
        public Vector3d Normal { get; }
        public double Radius { get; }
    }

    public abstract partial class Entity2d : ICloneable { public object Clone() => MemberwiseClone(); }
    public abstract partial class Curve3d : Entity3d { }
}
