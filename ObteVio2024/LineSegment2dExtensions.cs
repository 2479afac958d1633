/*
 * Lengthens a 2D segment at both ends by the same distance along its own direction, so its length
 * grows by twice the extension.
 */
using System;
using Autodesk.AutoCAD.Geometry;
namespace ObteVio
{
    public static class LineSegment2dExtensions
    {
        public static LineSegment2d Extend(this LineSegment2d seg, double extension)
        {
            Point2d startPoint = seg.StartPoint;
            Point2d endPoint   = seg.EndPoint;
            double angle = startPoint.GetVectorTo(endPoint).Angle;
            endPoint   = endPoint.Polar(angle,                extension);
            // Adding π points the start's move along the reverse direction.
            startPoint = startPoint.Polar(angle + Math.PI, extension);
            return new LineSegment2d(startPoint,
                                     endPoint);
        }
    }
}
