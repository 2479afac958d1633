using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Pure geometry half of the String rebuild contract.  Given the rebuilt
    /// section's world-space corner vertices and (separately) the world-space
    /// centres of the panels it contains, work out exactly which identity
    /// handles those vertices belong to — or refuse to do so.
    ///
    /// A rebuilt solid carries no trustworthy handle, so its corners are matched
    /// by searching the surviving centres within the given tolerance.  Any corner
    /// with no centre within range, or two corners resolving to the same handle,
    /// refuses the section — never guesses a panel.
    /// </summary>
    public static class StringRebuildMatch
    {
        /// <summary>
        /// Every corner must match a distinct centre within <paramref name="tolerance"/>; the result lists those
        /// handles in corner order.  Any corner with no centre in range, or two corners resolving to one identity,
        /// refuses the whole section (returns false) — never guesses a panel.
        /// </summary>
        public static bool TryMatch(
            IReadOnlyList<(double X, double Y)> vertices,
            IReadOnlyList<(string Handle, double X, double Y)> panelCentres,
            double tolerance,
            out List<string> handles)
        {
            handles = null;
            // Reject a non-positive / NaN / infinite tolerance before scanning: every distance is ≥ 0, so such a
            // tolerance can never match.
            if (panelCentres == null || !(tolerance > 0.0) || double.IsInfinity(tolerance))
                return false;
            // Blank handles in the centre list are skipped by the search rather than refusing the
            // section.
            return TryMatch(vertices, (x, y) => NearestCentreHandle(x, y, panelCentres, tolerance), out handles);
        }

        public static bool TryMatch(
            IReadOnlyList<(double X, double Y)> vertices,
            Func<double, double, string> nearestHandle,
            out List<string> handles)
        {
            handles = null;
            if (vertices == null || vertices.Count == 0 || nearestHandle == null)
                return false;

            var matched = new List<string>(vertices.Count);
            // Case-insensitive, so two corners matching the same handle in different casing still
            // count as a duplicate and refuse the section.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in vertices)
            {
                var handle = nearestHandle(v.X, v.Y);
                if (string.IsNullOrWhiteSpace(handle) || !seen.Add(handle))
                    return false;
                // Results are upper-cased, so callers get one spelling regardless of how the
                // centres were written.
                matched.Add(handle.ToUpperInvariant());
            }

            handles = matched;
            return true;
        }

        // Nearest surviving identity-handle centre within tolerance, or null.
        private static string NearestCentreHandle(
            double x, double y, IReadOnlyList<(string Handle, double X, double Y)> centres, double tolerance)
        {
            string best = null;
            // Starting at the tolerance admits only centres strictly closer than it; on equal
            // distances the first centre listed wins.
            double bestDist = tolerance;
            foreach (var c in centres)
            {
                if (string.IsNullOrWhiteSpace(c.Handle))
                    continue;
                var dx = c.X - x;
                var dy = c.Y - y;
                var d = Math.Sqrt(dx * dx + dy * dy);
                if (d < bestDist)
                {
                    best = c.Handle;
                    bestDist = d;
                }
            }
            return best;
        }
    }

    /// <summary>
    /// Orders a rebuilt section's identity handles to reproduce the section's stored
    /// handle order.
    /// </summary>
    public static class StringRebuildOrder
    {
        /// <summary>
        /// The stored handles when they name exactly the matched identities; otherwise
        /// the matched handles in their own order.
        /// </summary>
        public static List<string> Choose(IReadOnlyList<string> stored, List<string> matched)
        {
            if (matched == null) return null;
            // A missing stored order, or one of a different length, cannot name exactly the
            // matched set, so the match order is used.
            if (stored == null || stored.Count == 0 || stored.Count != matched.Count) return matched;

            // The stored handles re-order those already found: they must be distinct,
            // and every match must be among them.
            var pool = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in stored)
            {
                if (string.IsNullOrWhiteSpace(h) || !pool.Add(h))
                    return matched;
            }
            foreach (var h in matched)
            {
                // With equal counts, distinct stored handles and every match among them, the two
                // sets are identical, so the stored order is a pure reordering.
                if (!pool.Contains(h)) return matched;
            }

            // The stored handles are returned as stored, not upper-cased like the matched ones.
            return new List<string>(stored);
        }
    }
}
