// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry (AutoCAD is not rebuilt): the 2D segment
// queries the plug-in's rectangle and outline code uses, computed for real.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class LineSegment2d
    {
        public bool IsParallelTo(LineSegment2d line, Tolerance tolerance) => (EndPoint - StartPoint).IsParallelTo(line.EndPoint - line.StartPoint, tolerance);

        public bool IsPerpendicularTo(LineSegment2d line, Tolerance tolerance)
        {
            var a = (EndPoint - StartPoint).GetNormal();
            var b = (line.EndPoint - line.StartPoint).GetNormal();
            return Math.Abs(a.DotProduct(b)) <= tolerance.EqualVector;
        }

        /// <summary>Shortest distance from the point to the segment.</summary>
        public double GetDistanceTo(Point2d point)
        {
            var d = EndPoint - StartPoint;
            double len2 = d.DotProduct(d);
            double t = len2 <= 0 ? 0 : Math.Max(0, Math.Min(1, (point - StartPoint).DotProduct(d) / len2));
            return new Point2d(StartPoint.X + d.X * t, StartPoint.Y + d.Y * t).GetDistanceTo(point);
        }
    }
}
