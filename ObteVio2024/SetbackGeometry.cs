/*
 * Checks whether a footprint polyline or polygon stays within every setback polygon. A footprint
 * passes a setback only if each of its vertices lies inside or on that setback's boundary and none
 * of its segments properly crosses a setback edge. Boundary contact is tested first, then even-odd
 * ray casting, and both tests use cross products with the fixed 1e-9 tolerance.
 */
using System;
using System.Collections.Generic;

namespace ObteVio
{
    public static class SetbackGeometry
    {
        private const double Eps = 1e-9;

        public static bool PointInOrOnPolygon(double x, double y, IReadOnlyList<(double x, double y)> poly)
        {
            if (poly == null || poly.Count < 3) return false;
            // Points on an edge count as inside. They are checked before ray casting because the
            // ray test can go either way for a point exactly on an edge.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if (PointOnSegment(x, y, poly[j], poly[i])) return true;
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var (xi, yi) = poly[i];
                var (xj, yj) = poly[j];
                // The half-open test (yi > y) != (yj > y) counts a vertex shared by two edges only
                // once and never selects a horizontal edge, so the division by (yj - yi) cannot
                // divide by zero.
                bool crosses = (yi > y) != (yj > y)
                               && x < (xj - xi) * (y - yi) / (yj - yi) + xi;
                if (crosses) inside = !inside;
            }
            return inside;
        }

        public static bool IsFootprintInsideAllSetbacks(
            IReadOnlyList<(double x, double y)> footprint,
            bool closed,
            IReadOnlyList<IReadOnlyList<(double x, double y)>> setbacks)
        {
            // An empty footprint always fails, while having no setbacks at all always passes.
            if (footprint == null || footprint.Count == 0) return false;
            if (setbacks == null || setbacks.Count == 0) return true;
            foreach (var poly in setbacks)
            {
                // Setbacks with fewer than three vertices are skipped rather than failing the
                // footprint.
                if (poly == null || poly.Count < 3) continue;
                foreach (var p in footprint)
                    if (!PointInOrOnPolygon(p.x, p.y, poly)) return false;
                // Checking vertices alone misses a concave setback whose notch cuts between two
                // inside vertices, so edge crossings are checked as well.
                if (PolylineProperlyCrossesPolygon(footprint, closed, poly)) return false;
            }
            return true;
        }

        private static bool PolylineProperlyCrossesPolygon(
            IReadOnlyList<(double x, double y)> pts,
            bool closed,
            IReadOnlyList<(double x, double y)> poly)
        {
            // A closed footprint adds the segment from its last point back to its first. An open
            // one with n points has n-1 segments, and a single point has none.
            int n = closed ? pts.Count : pts.Count - 1;
            if (n <= 0) return false;
            for (int i = 0; i < n; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                for (int e = 0; e < poly.Count; e++)
                {
                    var c = poly[e];
                    var d = poly[(e + 1) % poly.Count];
                    if (SegmentsProperlyIntersect(a, b, c, d)) return true;
                }
            }
            return false;
        }

        private static bool SegmentsProperlyIntersect(
            (double x, double y) a,
            (double x, double y) b,
            (double x, double y) c,
            (double x, double y) d)
        {
            double d1 = Orient(a, b, c);
            double d2 = Orient(a, b, d);
            double d3 = Orient(c, d, a);
            double d4 = Orient(c, d, b);
            // Counts only strict crossings, where each segment's endpoints lie on opposite sides
            // of the other's line. Touching at an endpoint or overlapping collinearly gives a
            // product near zero, so a footprint running along a setback edge still passes.
            return d1 * d2 < -Eps && d3 * d4 < -Eps;
        }

        private static double Orient((double x, double y) a, (double x, double y) b, (double x, double y) c)
        {
            // Gives twice the signed area of triangle abc: positive when c is left of a->b,
            // negative when right, zero when collinear.
            return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
        }

        private static bool PointOnSegment(double px, double py, (double x, double y) a, (double x, double y) b)
        {
            double cross = (b.x - a.x) * (py - a.y) - (b.y - a.y) * (px - a.x);
            // The tolerance applies to the unnormalized cross product, so the allowed offset
            // shrinks as the segment gets longer. The bounding-box test then keeps the point
            // within the segment's extent.
            if (Math.Abs(cross) > Eps) return false;
            return px >= Math.Min(a.x, b.x) - Eps && px <= Math.Max(a.x, b.x) + Eps
                && py >= Math.Min(a.y, b.y) - Eps && py <= Math.Max(a.y, b.y) + Eps;
        }
    }
}
