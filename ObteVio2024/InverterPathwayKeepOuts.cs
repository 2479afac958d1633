/*
 * Helpers for keep-out outlines taken from drawing data. They pick keep-out layers by name words,
 * expand bulge-encoded polyline arcs into points, check outlines for size, finiteness and area,
 * and assign points to the outline that contains them. Bulges follow the convention where the
 * arc's included angle is 4·atan(bulge).
 */
using System;
using System.Collections.Generic;

namespace ObteVio
{
    public static class InverterPathwayKeepOuts
    {
        public static readonly IReadOnlyList<string> DefaultLayerWords =
            new[] { "FIRE", "SETBACK", "MAINTENANCE", "PATHWAY", "WALKWAY" };
        public const int MaxOutlines = 2000;
        public const int MaxVerticesPerOutline = 5000;
        public const double MaxArcStepRadians = Math.PI / 18.0;
        public const int MaxArcSegments = 36;

        /// <summary>
        /// Returns null for fewer than two vertices or any non-finite value. When the normal is not
        /// ±Z, or when expansion would exceed MaxVerticesPerOutline, it returns the plain vertices
        /// without arcs.
        /// </summary>
        public static IReadOnlyList<(double x, double y)> FollowBulges(
            IReadOnlyList<(double x, double y, double bulge)> vertices, bool closed, double normalZ = 1.0)
        {
            if (vertices == null || vertices.Count < 2) return null;
            var result = new (double x, double y)[vertices.Count];
            for (int i = 0; i < vertices.Count; i++)
            {
                var v = vertices[i];
                if (!Finite(v.x) || !Finite(v.y) || !Finite(v.bulge)) return null;
                result[i] = (v.x, v.y);
            }
            // A normal of −Z mirrors the drawing, so bulges are negated below; any other tilt
            // gives 0 and turns arc expansion off.
            double sign = !Finite(normalZ) ? 0 : normalZ >= 1 - 1e-9 ? 1 : normalZ <= -1 + 1e-9 ? -1 : 0;
            if (sign == 0) return result;

            // A closed outline also has a span from the last vertex back to the first.
            int spans = closed ? vertices.Count : vertices.Count - 1;
            var steps = new int[spans]; long total = vertices.Count;
            for (int i = 0; i < spans; i++)
            {
                var a = vertices[i]; var b = vertices[(i + 1) % vertices.Count];
                double dx = b.x - a.x, dy = b.y - a.y; steps[i] = 1;
                if (Math.Abs(a.bulge) <= 1e-12 || Math.Sqrt(dx * dx + dy * dy) <= 1e-12) continue;
                // Each arc gets one segment per 10 degrees, between 2 and 36. Example: bulge 1
                // gives angle π, and π ÷ (π/18) = 18 segments, which adds 17 points.
                steps[i] = Math.Max(2, Math.Min(MaxArcSegments,
                    (int)Math.Ceiling(Math.Abs(4 * Math.Atan(a.bulge)) / MaxArcStepRadians - 1e-9)));
                total += steps[i] - 1;
                // The running total includes every original vertex plus the points added so far,
                // so the cap is checked before any list is allocated.
                if (total > MaxVerticesPerOutline) return result;
            }
            var output = new List<(double x, double y)>((int)total);
            for (int i = 0; i < vertices.Count; i++)
            {
                output.Add(result[i]);
                if (i >= spans || steps[i] == 1) continue;
                var a = vertices[i]; var b = vertices[(i + 1) % vertices.Count];
                double dx = b.x - a.x, dy = b.y - a.y, chord = Math.Sqrt(dx * dx + dy * dy);
                // The centre used here is the chord midpoint; points are placed by offsets along
                // the chord (tangent) and across it (normal).
                double ux = dx / chord, uy = dy / chord, centerX = a.x / 2 + b.x / 2, centerY = a.y / 2 + b.y / 2;
                double w = a.bulge * sign, halfAngle = Math.Abs(4 * Math.Atan(w)) / 2;
                double sinHalf = Math.Sin(halfAngle), side = w > 0 ? 1 : -1;
                for (int step = 1; step < steps[i]; step++)
                {
                    // angle sweeps from −halfAngle to +halfAngle. The radius is chord / (2 sin
                    // halfAngle), and tangent is that radius × sin(angle).
                    double angle = -halfAngle + 2 * halfAngle * step / steps[i];
                    double tangent = chord / 2 * Math.Sin(angle) / sinHalf;
                    // normal is the point's height above the chord, R(cos angle − cos halfAngle),
                    // written as a product of sines. It is 0 at both ends and largest at mid-arc.
                    double normal = side * chord * Math.Sin((halfAngle + angle) / 2) * Math.Sin((halfAngle - angle) / 2) / sinHalf;
                    // (uy, −ux) points to the right of the a→b direction, so positive w places the
                    // points on that side, which gives a counterclockwise arc.
                    double x = centerX + ux * tangent + uy * normal, y = centerY + uy * tangent - ux * normal;
                    if (!Finite(x) || !Finite(y)) return null;
                    output.Add((x, y));
                }
            }
            return output;
        }

        /// <summary>
        /// Case-insensitive substring test, so "A-FIRE-LANE" matches "FIRE". A null or empty word
        /// list falls back to the defaults, and blank words are skipped because they would match
        /// every layer.
        /// </summary>
        public static bool IsKeepOutLayer(string layer, IReadOnlyList<string> words = null)
        {
            if (string.IsNullOrEmpty(layer)) return false;
            if (words == null || words.Count == 0) words = DefaultLayerWords;
            foreach (string word in words)
            {
                if (string.IsNullOrWhiteSpace(word)) continue;
                if (layer.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        public static IReadOnlyList<(double x, double y)> CleanOutline(IReadOnlyList<(double x, double y)> points)
        {
            if (points == null || points.Count < 3) return null;
            int count = points.Count;
            // Drop one coincident closing vertex.
            var first = points[0]; var last = points[count - 1];
            // Only an exact repeat of the first vertex, within 1e-9, is dropped; other duplicates
            // stay.
            if (Math.Abs(first.x - last.x) <= 1e-9 && Math.Abs(first.y - last.y) <= 1e-9) count--;
            if (count < 3 || count > MaxVerticesPerOutline) return null;
            var cleaned = new (double x, double y)[count];
            for (int i = 0; i < count; i++)
            {
                var point = points[i];
                if (!Finite(point.x) || !Finite(point.y)) return null;
                cleaned[i] = point;
            }
            double twice = 0;
            // Shoelace sum taken relative to the first vertex, which keeps the products small for
            // outlines far from the origin. A unit square gives ±2, so the area is 1.
            for (int i = 0, j = count - 1; i < count; j = i++)
                twice += (cleaned[j].x - first.x) * (cleaned[i].y - first.y) - (cleaned[i].x - first.x) * (cleaned[j].y - first.y);
            // Rejects outlines with near-zero area; either winding direction is accepted.
            if (!Finite(twice) || Math.Abs(twice) / 2 <= 1e-9) return null;
            return cleaned;
        }

        /// <summary>
        /// Gives each point the index of the first outline, in list order, that contains it by
        /// even-odd ray casting, or −1. Outlines with fewer than three points or non-finite points
        /// are skipped, and so are non-finite query points.
        /// </summary>
        public static int[] ContainingOutline(
            IReadOnlyList<(double x, double y)> points, IReadOnlyList<IReadOnlyList<(double x, double y)>> outlines)
        {
            if (points == null) return new int[0];
            var containing = new int[points.Count];
            for (int i = 0; i < containing.Length; i++) containing[i] = -1;
            if (outlines == null) return containing;
            for (int o = 0; o < outlines.Count; o++)
            {
                var outline = outlines[o];
                if (outline == null || outline.Count < 3) continue;
                bool finite = true;
                foreach (var point in outline) if (!Finite(point.x) || !Finite(point.y)) { finite = false; break; }
                if (!finite) continue;
                for (int p = 0; p < points.Count; p++)
                {
                    var point = points[p];
                    if (containing[p] >= 0 || !Finite(point.x) || !Finite(point.y)) continue;
                    bool inside = false; int j = outline.Count - 1;
                    for (int i = 0; i < outline.Count; j = i++)
                    {
                        var a = outline[i]; var b = outline[j];
                        // The straddle test runs first, so b.y differs from a.y whenever the
                        // division is evaluated. The test then checks whether the edge crosses the
                        // horizontal ray to the right of the point.
                        if ((a.y > point.y) != (b.y > point.y) && point.x < (b.x - a.x) * ((point.y - a.y) / (b.y - a.y)) + a.x)
                            inside = !inside;
                    }
                    if (inside) containing[p] = o;
                }
            }
            return containing;
        }

        static bool Finite(double value)
        { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
