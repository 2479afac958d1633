/*
 * Trims a 2-D segment to an axis-aligned rectangle using the Liang-Barsky method. TryClipToRect
 * narrows the segment's parameter range [0,1] with four Clip calls, one per rectangle edge, then
 * turns the surviving range back into endpoints.
 */
using System;

namespace ObteVio.Shading {
    /// <summary>
    /// Liang-Barsky clipping keeps terrain-map sample paths and fence meshes from
    /// extrapolating when an explicitly selected layer extends beyond the map.
    /// </summary>
    public static class SegmentClip {
        public static bool TryClipToRect(double x1, double y1, double x2, double y2,
            double minX, double minY, double maxX, double maxY,
            out double cx1, out double cy1, out double cx2, out double cy2) {
            // The outputs echo the input first, so a false return leaves them equal to the
            // unclipped segment.
            cx1 = x1; cy1 = y1; cx2 = x2; cy2 = y2;
            if (!IsFinite(x1) || !IsFinite(y1) || !IsFinite(x2) || !IsFinite(y2)
                || !IsFinite(minX) || !IsFinite(minY) || !IsFinite(maxX) || !IsFinite(maxY)
                || minX > maxX || minY > maxY) return false;
            // Example: (-5,5) to (5,5) in a 0..10 square gives dx=10; the left edge raises enter
            // to 0.5 and leave stays 1, so the result is (0,5) to (5,5).
            double dx = x2 - x1, dy = y2 - y1, enter = 0.0, leave = 1.0;
            if (!Clip(-dx, x1 - minX, ref enter, ref leave)
                || !Clip(dx, maxX - x1, ref enter, ref leave)
                || !Clip(-dy, y1 - minY, ref enter, ref leave)
                || !Clip(dy, maxY - y1, ref enter, ref leave)) return false;
            // An unchanged parameter keeps the original coordinate exactly, and the clamp absorbs
            // floating-point overshoot past an edge.
            cx1 = Math.Max(minX, Math.Min(maxX, enter == 0.0 ? x1 : x1 + enter * dx));
            cy1 = Math.Max(minY, Math.Min(maxY, enter == 0.0 ? y1 : y1 + enter * dy));
            cx2 = Math.Max(minX, Math.Min(maxX, leave == 1.0 ? x2 : x1 + leave * dx));
            cy2 = Math.Max(minY, Math.Min(maxY, leave == 1.0 ? y2 : y1 + leave * dy));
            return true;
        }

        private static bool Clip(double p, double q, ref double enter, ref double leave) {
            // A zero-length direction along this axis is parallel to the edge, so it survives only
            // when it already lies on the inner side.
            if (p == 0.0) return q >= 0.0;
            double t = q / p;
            if (p < 0.0) {
                if (t > leave) return false;
                if (t > enter) enter = t;
            }
            else {
                if (t < enter) return false;
                if (t < leave) leave = t;
            }
            return true;
        }

        private static bool IsFinite(double value) {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
