using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    public partial class BranchCmd
    {
        /// <summary>
        /// Closed outline of one in-block module for the LEAFCOLORSTRINGS overlay: a rectangle
        /// centred on the module, width along the row direction (rowAngle, radians) and height
        /// across it. The caller sets its layer and colour and adds it to model space.
        /// </summary>
        private static Polyline CreatePanelRefOverlay(Point2d center, double rowAngle, double width, double height)
        {
            double cos = Math.Cos(rowAngle), sin = Math.Sin(rowAngle);
            double ax = cos * width / 2.0, ay = sin * width / 2.0;      // half the row direction
            double cx = -sin * height / 2.0, cy = cos * height / 2.0;   // half the cross direction
            var outline = new Polyline();
            outline.AddVertexAt(0, new Point2d(center.X - ax - cx, center.Y - ay - cy), 0, 0, 0);
            outline.AddVertexAt(1, new Point2d(center.X + ax - cx, center.Y + ay - cy), 0, 0, 0);
            outline.AddVertexAt(2, new Point2d(center.X + ax + cx, center.Y + ay + cy), 0, 0, 0);
            outline.AddVertexAt(3, new Point2d(center.X - ax + cx, center.Y - ay + cy), 0, 0, 0);
            outline.Closed = true;
            return outline;
        }
    }
}
