// Stand-in for AutoCAD's curves and text entities (AutoCAD is not rebuilt): lengths, parameters,
// closest points and offsets are computed for real.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }

    public abstract partial class Curve : Entity
    {
        public virtual Point3d StartPoint { get => GetPointAtParameter(StartParam); set => throw new NotSupportedException(GetType().Name + ".StartPoint"); }
        public virtual Point3d EndPoint { get => GetPointAtParameter(EndParam); set => throw new NotSupportedException(GetType().Name + ".EndPoint"); }
        public virtual double StartParam => 0;
        public abstract double EndParam { get; }
        public virtual bool Closed { get => false; set => throw new NotSupportedException(GetType().Name + ".Closed"); }
        public virtual bool IsPeriodic => false;
        public abstract Point3d GetPointAtParameter(double value);
        public abstract double GetDistanceAtParameter(double value);
        public abstract double GetParameterAtDistance(double dist);
        public virtual double Area => 0;
        public virtual Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public virtual double GetParameterAtPoint(Point3d point) => ClosestParameter(point);
        public double GetDistAtPoint(Point3d point) => GetDistanceAtParameter(GetParameterAtPoint(point));
        public Point3d GetPointAtDist(double value)
        {
            if (value < -1e-9 || value > GetDistanceAtParameter(EndParam) + 1e-9) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Distance outside the curve.");
            return GetPointAtParameter(GetParameterAtDistance(value));
        }
        public virtual Vector3d GetFirstDerivative(double param)
        {
            double h = Math.Max(1e-7, (EndParam - StartParam) * 1e-7);
            double a = Math.Max(StartParam, param - h), b = Math.Min(EndParam, param + h);
            return (GetPointAtParameter(b) - GetPointAtParameter(a)) / (b - a);
        }
        public Vector3d GetFirstDerivative(Point3d point) => GetFirstDerivative(GetParameterAtPoint(point));
        /// <summary>
        /// Always the zero vector in this stub, even for circles and arcs, where AutoCAD returns
        /// the curve's actual second derivative.
        /// </summary>
        public Vector3d GetSecondDerivative(double param) => new Vector3d(0, 0, 0);
        /// <summary>
        /// The extend flag is ignored, so the point always lies between the curve's end parameters;
        /// AutoCAD projects onto the extended curve when extend is true.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend) => GetPointAtParameter(ClosestParameter(givenPoint));
        /// <summary>
        /// The direction is dropped and the nearest point is found as in the two-argument form,
        /// unlike AutoCAD, which projects along the given direction.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend) => GetClosestPointTo(givenPoint, extend);

        /// <summary>Closest parameter by sampling, then refining; subclasses with exact answers override.</summary>
        protected virtual double ClosestParameter(Point3d p)
        {
            int n = 256; double best = StartParam, bestD = double.MaxValue, step = (EndParam - StartParam) / n;
            for (int i = 0; i <= n; i++) { var t = StartParam + i * step; var d = GetPointAtParameter(t).DistanceTo(p); if (d < bestD) { bestD = d; best = t; } }
            double lo = Math.Max(StartParam, best - step), hi = Math.Min(EndParam, best + step);
            for (int k = 0; k < 60; k++)
            {
                double m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (GetPointAtParameter(m1).DistanceTo(p) < GetPointAtParameter(m2).DistanceTo(p)) hi = m2; else lo = m1;
            }
            return (lo + hi) / 2;
        }

        /// <summary>
        /// Throws for any curve that does not override it, where AutoCAD computes offsets and
        /// splits.
        /// </summary>
        public virtual DBObjectCollection GetOffsetCurves(double offsetDist) => throw new NotSupportedException(GetType().Name + ".GetOffsetCurves");
        public virtual DBObjectCollection GetSplitCurves(DoubleCollection parameters) => throw new NotSupportedException(GetType().Name + ".GetSplitCurves");
        public DBObjectCollection GetSplitCurves(Point3dCollection points) { var d = new DoubleCollection(); foreach (var p in points) d.Add(GetParameterAtPoint(p)); return GetSplitCurves(d); }

        /// <summary>Intersections between the flattened segments of both curves (in the XY plane).</summary>
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            // intersectType is never read, so extended intersections are not found. Curves are
            // compared as 64-segment polylines, with lines as one segment, so points on arcs and
            // circles are approximate, and a non-curve argument adds nothing. AutoCAD honours the
            // extension mode and computes exact intersections.
            if (!(entityPointer is Curve other)) return;
            var a = Samples(); var b = other.Samples();
            for (int i = 0; i + 1 < a.Count; i++)
                for (int j = 0; j + 1 < b.Count; j++)
                    if (AcadStandIn.GeometryMath.SegmentIntersection(a[i], a[i + 1], b[j], b[j + 1], out var p) && !points.Cast<Point3d>().Any(q => q.DistanceTo(p) < 1e-9)) points.Add(p);
        }
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, long thisGraphicSystemMarker, long otherGraphicSystemMarker) => IntersectWith(entityPointer, intersectType, points, IntPtr.Zero, IntPtr.Zero);
        /// <summary>
        /// The projection plane is ignored and the XY-plane test above is used.
        /// </summary>
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Plane projectionPlane, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker) => IntersectWith(entityPointer, intersectType, points, IntPtr.Zero, IntPtr.Zero);

        internal virtual List<Point3d> Samples()
        {
            var list = new List<Point3d>(); int n = 64;
            for (int i = 0; i <= n; i++) list.Add(GetPointAtParameter(StartParam + (EndParam - StartParam) * i / n));
            return list;
        }
        protected override IEnumerable<Point3d> ExtentPoints() => Samples();
        /// <summary>
        /// Throws for any curve without its own override, while AutoCAD transforms every curve.
        /// </summary>
        public override void TransformBy(Matrix3d transform) => throw new NotSupportedException(GetType().Name + ".TransformBy");
        public virtual void ReverseCurve() => throw new NotSupportedException(GetType().Name + ".ReverseCurve");
        public virtual Curve3d GetGeCurve() => throw new NotSupportedException(GetType().Name + ".GetGeCurve");
    }

    public partial class Line : Curve
    {
        private Point3d start, end;
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { start = pointer1; end = pointer2; }
        public override Point3d StartPoint { get => start; set { AssertWriteEnabled(); start = value; } }
        public override Point3d EndPoint { get => end; set { AssertWriteEnabled(); end = value; } }
        public double Length => start.DistanceTo(end);
        public double Angle { get { var a = Math.Atan2(end.Y - start.Y, end.X - start.X); return a < 0 ? a + 2 * Math.PI : a; } }
        public Vector3d Delta => end - start;
        public double Thickness { get; set; }
        public override double EndParam => Length;
        public override Point3d GetPointAtParameter(double value) => Length == 0 ? start : start + (end - start) * (value / Length);
        public override double GetDistanceAtParameter(double value) => value;
        public override double GetParameterAtDistance(double dist) => dist;
        protected override double ClosestParameter(Point3d p)
        {
            var d = end - start; var l2 = d.LengthSqrd; if (l2 == 0) return 0;
            return Math.Max(0, Math.Min(1, (p - start).DotProduct(d) / l2)) * Length;
        }
        internal override List<Point3d> Samples() => new List<Point3d> { start, end };
        public override void TransformBy(Matrix3d m) { start = start.TransformBy(m); end = end.TransformBy(m); }
        public override void ReverseCurve() { var t = start; start = end; end = t; }
        public override Curve3d GetGeCurve() => new LineSegment3d(start, end);
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            var dir = (end - start).GetNormal(); var n = new Vector3d(dir.Y, -dir.X, 0) * offsetDist;
            var c = new DBObjectCollection(); var l = new Line(start + n, end + n); l.SetPropertiesFrom(this); c.Add(l); return c;
        }
    }

    public partial class Circle : Curve
    {
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double Diameter { get => Radius * 2; set => Radius = value / 2; }
        public double Circumference => 2 * Math.PI * Radius;
        public double Thickness { get; set; }
        public override bool Closed => true;
        public override double EndParam => 2 * Math.PI;
        public override double Area => Math.PI * Radius * Radius;
        /// <summary>
        /// Normal is not used here: points lie in the plane through Center parallel to XY, whereas
        /// AutoCAD places them in the plane given by the circle's normal.
        /// </summary>
        public override Point3d GetPointAtParameter(double t) => new Point3d(Center.X + Radius * Math.Cos(t), Center.Y + Radius * Math.Sin(t), Center.Z);
        public override double GetDistanceAtParameter(double t) => t * Radius;
        public override double GetParameterAtDistance(double d) => Radius == 0 ? 0 : d / Radius;
        protected override double ClosestParameter(Point3d p) { var a = Math.Atan2(p.Y - Center.Y, p.X - Center.X); return a < 0 ? a + 2 * Math.PI : a; }
        public override Extents3d GeometricExtents => new Extents3d(Center - new Vector3d(Radius, Radius, 0), Center + new Vector3d(Radius, Radius, 0));
        public override void TransformBy(Matrix3d m) { var r = (Center + Vector3d.XAxis * Radius).TransformBy(m); Center = Center.TransformBy(m); Radius = r.DistanceTo(Center); }
        public override DBObjectCollection GetOffsetCurves(double offsetDist) { var c = new DBObjectCollection(); var o = new Circle(Center, Normal, Radius + offsetDist); o.SetPropertiesFrom(this); c.Add(o); return c; }
        public override Curve3d GetGeCurve() => new CircularArc3d(Center, Normal, Radius);
    }

    public partial class Arc : Curve
    {
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle) : this(center, radius, startAngle, endAngle) { Normal = normal; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public double Thickness { get; set; }
        public double TotalAngle { get { var s = EndAngle - StartAngle; while (s < 0) s += 2 * Math.PI; while (s > 2 * Math.PI) s -= 2 * Math.PI; return s; } }
        public double Length => TotalAngle * Radius;
        public override double StartParam => StartAngle;
        public override double EndParam => StartAngle + TotalAngle;
        /// <summary>
        /// As with Circle, Normal is ignored here and points stay parallel to XY.
        /// </summary>
        public override Point3d GetPointAtParameter(double t) => new Point3d(Center.X + Radius * Math.Cos(t), Center.Y + Radius * Math.Sin(t), Center.Z);
        public override double GetDistanceAtParameter(double t) => (t - StartAngle) * Radius;
        public override double GetParameterAtDistance(double d) => StartAngle + (Radius == 0 ? 0 : d / Radius);
        public override void TransformBy(Matrix3d m)
        {
            var s = StartPoint.TransformBy(m); var e = EndPoint.TransformBy(m); var c = Center.TransformBy(m);
            Radius = s.DistanceTo(c); Center = c; StartAngle = Math.Atan2(s.Y - c.Y, s.X - c.X); EndAngle = Math.Atan2(e.Y - c.Y, e.X - c.X);
        }
        public override Curve3d GetGeCurve() => new CircularArc3d(Center, Normal, Radius, StartAngle, StartAngle + TotalAngle);
    }

    public partial class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        public double Thickness { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        protected override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
        public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
    }

    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12, BaseAlign = 13, BottomAlign = 14, MiddleAlign = 15, TopAlign = 16, BaseFit = 17, BottomFit = 18, MiddleFit = 19, TopFit = 20, BaseMid = 21, BottomMid = 22, MiddleMid = 23, TopMid = 24 }

    public partial class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 0.2;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public double Oblique { get; set; }
        public double Thickness { get; set; }
        public ObjectId TextStyleId { get; set; }
        public string TextStyleName => TextStyleId.Target is TextStyleTableRecord t ? t.Name : "Standard";
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public AttachmentPoint Justify { get; set; } = AttachmentPoint.BaseLeft;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public bool IsMirroredInX { get; set; }
        public bool IsMirroredInY { get; set; }
        public bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;
        /// <summary>
        /// Only copies Position into AlignmentPoint for default alignment and does nothing
        /// otherwise; AutoCAD recomputes the placement from the alignment point.
        /// </summary>
        public void AdjustAlignment(Database db) { if (IsDefaultAlignment) AlignmentPoint = Position; }
        protected override IEnumerable<Point3d> ExtentPoints()
        {
            // Extents are estimated at 0.8 of the height per character rather than measured from
            // the font as in AutoCAD; for example, height 0.2 with 5 characters gives a box 0.8
            // wide and 0.2 high.
            var w = Height * 0.8 * WidthFactor * Math.Max(1, TextString.Length);
            var x = Vector3d.XAxis.RotateBy(Rotation, Vector3d.ZAxis); var y = Vector3d.YAxis.RotateBy(Rotation, Vector3d.ZAxis);
            yield return Position; yield return Position + x * w; yield return Position + y * Height; yield return Position + x * w + y * Height;
        }
        public override void TransformBy(Matrix3d m)
        {
            var dir = Position + Vector3d.XAxis.RotateBy(Rotation, Vector3d.ZAxis);
            Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m);
            var d = dir.TransformBy(m) - Position; Rotation = Math.Atan2(d.Y, d.X); Height *= d.Length;
        }
    }

    public partial class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Constant { get; set; }
        public bool Invisible { get; set; }
        public bool Preset { get; set; }
        public bool Verifiable { get; set; }
        public bool LockPositionInBlock { get; set; }
        public bool IsMTextAttributeDefinition { get; set; }
    }

    public partial class AttributeReference : DBText
    {
        public AttributeReference() { }
        public AttributeReference(Point3d position, string text, string tag, ObjectId style) { Position = position; TextString = text; Tag = tag; TextStyleId = style; }
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        public bool IsConstant { get; set; }
        public bool IsMTextAttribute { get; set; }
        public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d transform)
        {
            Tag = definition.Tag; TextString = definition.TextString; Height = definition.Height; Rotation = definition.Rotation;
            Position = definition.Position.TransformBy(transform); AlignmentPoint = definition.AlignmentPoint.TransformBy(transform);
            Invisible = definition.Invisible; Layer = definition.Layer; TextStyleId = definition.TextStyleId;
            HorizontalMode = definition.HorizontalMode; VerticalMode = definition.VerticalMode;
        }
        /// <summary>
        /// Empty body: the transform is ignored here, whereas AutoCAD repositions the attribute
        /// from its definition.
        /// </summary>
        public void SetAttributeFromBlock(Matrix3d transform) { }
    }

    public partial class MText : Entity
    {
        public string Contents { get; set; } = "";
        public string Text => System.Text.RegularExpressions.Regex.Replace(Contents ?? "", @"\\[A-Za-z][^;\\{}]*;|[{}]|\\P", m => m.Value == "\\P" ? "\n" : "");
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 0.2;
        public double Height => TextHeight * Math.Max(1, Text.Split('\n').Length);
        public double Width { get; set; }
        public double Rotation { get; set; }
        /// <summary>
        /// When Width is not set, the width is estimated from the longest line's character count at
        /// 0.8 of TextHeight each, not from a measured layout as in AutoCAD.
        /// </summary>
        public double ActualWidth => Width > 0 ? Width : TextHeight * 0.8 * Text.Split('\n').Max(l => l.Length);
        public double ActualHeight => Height;
        public ObjectId TextStyleId { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public Vector3d Direction { get; set; } = Vector3d.XAxis;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public bool BackgroundFill { get; set; }
        public bool UseBackgroundColor { get; set; }
        public double BackgroundScaleFactor { get; set; } = 1.5;
        public Colors.Color BackgroundFillColor { get; set; }
        public double LineSpacingFactor { get; set; } = 1;
        public static string ParagraphBreak => "\\P";
        protected override IEnumerable<Point3d> ExtentPoints()
        {
            yield return Location; yield return Location + new Vector3d(ActualWidth, -Height, 0);
        }
        /// <summary>
        /// Only the location moves; Rotation, Direction, Normal and TextHeight keep their values,
        /// unlike AutoCAD, which rotates and scales the text as well.
        /// </summary>
        public override void TransformBy(Matrix3d m) { Location = Location.TransformBy(m); }
    }
}
