using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>String Rebuild polygon identity.
    ///
    /// <para>Resolves each stored vertex to EXACTLY ONE polygon id by nearest declared
    /// rectangle centre, so a geometry snapshot survives a save/reopen (new AutoCAD
    /// entity IDs). Pure logic — no AutoCAD API — so it can be tested in isolation
    /// from the add-in host.</para>
    ///
    /// <para>The vertices must resolve to DISTINCT ids: two vertices resolving to the
    /// same polygon fail the match.</para>
    /// </summary>
    public static partial class StringRebuildMatch
    {
        /// <summary>Resolves each vertex (in order) to the nearest declared panel's
        /// canonical (upper-case) polygon id. A vertex whose nearest centre is not closer
        /// than <paramref name="tolerance"/> yields no match.</summary>
        /// <returns>true iff every vertex resolved to a non-empty DISTINCT id.</returns>
        public static bool TryMatch(
            IReadOnlyList<(double x, double y)> vertices,
            IReadOnlyList<(string id, double cx, double cy)> panelCentres,
            double tolerance,
            out List<string> handles)
        {
            handles = null;
            // A NaN, zero, negative or infinite tolerance fails here because it would match
            // nothing or everything.
            if (panelCentres == null || !(tolerance > 0) || double.IsInfinity(tolerance))
                return false;
            return TryMatch(vertices, (x, y) =>
            {
                // Find the nearest centre to (x, y), bounded by tolerance.
                string best = null;
                // Starting at tolerance means only centres strictly closer than it can win; a
                // centre exactly at tolerance is not a match.
                double bestDist = tolerance;
                foreach (var p in panelCentres)
                {
                    // Blank ids are skipped so they can never be returned as a match.
                    if (string.IsNullOrWhiteSpace(p.id)) continue;
                    double dx = p.cx - x, dy = p.cy - y;
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    // Strict less-than keeps the first of equally near centres, so ties go to list
                    // order.
                    if (d < bestDist) { best = p.id; bestDist = d; }
                }
                return best;
            }, out handles);
        }

        public static bool TryMatch(
            IReadOnlyList<(double x, double y)> vertices,
            Func<double, double, string> nearestHandle,
            out List<string> handles)
        {
            handles = null;
            // Null or empty input fails with handles left null rather than an empty list.
            if (vertices == null || vertices.Count == 0 || nearestHandle == null) return false;
            var list = new List<string>(vertices.Count);
            // Duplicates are detected case-insensitively, so "a1" and "A1" count as the same
            // polygon.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (x, y) in vertices)
            {
                string h = nearestHandle(x, y);
                if (string.IsNullOrWhiteSpace(h)) return false;       // no panel within tolerance
                if (!seen.Add(h)) return false;     // distinct proof: two vertices to ONE panel
                // Output ids are upper-cased so later comparisons see one canonical form.
                list.Add(h.ToUpperInvariant());
            }
            handles = list;
            return true;
        }
    }
}
