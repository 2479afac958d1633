// Part of the AutoCAD stand-in (AutoCAD is not rebuilt): offsetting a closed chain of straight
// segments as AutoCAD does when the offset goes inward. A segment that the offset turns around (its
// ends cross over) has collapsed: it is dropped and its neighbours meet instead. When fewer than three
// segments are left, or the ring comes out inside out, the whole ring has collapsed and there is none.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace AcadStandIn
{
    public static partial class PolylineOffset
    {
        /// <summary>The offset ring, or null where it collapses; positive distances go right of the direction.</summary>
        public static List<Point2d> OffsetClosed(List<Point2d> pts, double d)
        {
            int n = pts.Count;
            var a = new List<Point2d>(); var b = new List<Point2d>(); var dirs = new List<Vector2d>();
            for (int i = 0; i < n; i++)
            {
                var p = pts[i]; var q = pts[(i + 1) % n];
                if (p.GetDistanceTo(q) < 1e-12) continue;
                var dir = (q - p).GetNormal(); var nr = new Vector2d(dir.Y, -dir.X) * d;
                a.Add(p + nr); b.Add(q + nr); dirs.Add(dir);
            }
            var keep = Enumerable.Range(0, dirs.Count).ToList();
            while (keep.Count >= 3)
            {
                int m = keep.Count;
                var corners = new List<Point2d>();
                for (int k = 0; k < m; k++)
                {
                    int prev = keep[(k - 1 + m) % m], next = keep[k];
                    corners.Add(LineLine(a[prev], b[prev], a[next], b[next]) ?? b[prev]);
                }
                var turned = keep.Where((s, k) => (corners[(k + 1) % m] - corners[k]).DotProduct(dirs[s]) <= 1e-12).ToList();
                if (turned.Count == 0) return SignedArea(corners) * SignedArea(pts) > 0 ? corners : null;
                keep = keep.Except(turned).ToList();
            }
            return null;
        }

        private static double SignedArea(List<Point2d> ring)
        {
            double s = 0;
            for (int i = 0; i < ring.Count; i++) { var p = ring[i]; var q = ring[(i + 1) % ring.Count]; s += p.X * q.Y - q.X * p.Y; }
            return s / 2;
        }
    }
}
