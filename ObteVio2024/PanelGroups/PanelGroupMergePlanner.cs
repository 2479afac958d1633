/*
 * Plans merges of panel groups whose counts cannot be split into strings of length N and N-1. Plan
 * copies and sorts the candidates by Id, then repeatedly finds a zone-resolved, non-stringable
 * group and merges it with the best same-zone, same-length neighbour within maxGap whose combined
 * count is stringable. Each merge records a MergeStep and restarts the scan. OutlineGap supplies
 * distances between outline loops, using the private geometry helpers. UnionMembership and
 * PlacementMembership build deduplicated, order-preserving handle lists for merged groups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObteVio.PanelGroups
{
    public static class PanelGroupMergePlanner
    {
        /// <summary>
        /// Concatenates the four sequences in argument order, skipping null sequences and blank
        /// handles. Only the first occurrence of each handle is kept, compared case-insensitively,
        /// so the first spelling wins; for example, ["a","B"], null, ["b","c"] gives ["a","B","c"].
        /// </summary>
        public static List<string> UnionMembership(
            IEnumerable<string> survivorHandles,
            IEnumerable<string> survivorAdded,
            IEnumerable<string> absorbedHandles,
            IEnumerable<string> absorbedAdded)
        {
            var ordered = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var groups = new[] { survivorHandles, survivorAdded, absorbedHandles, absorbedAdded };
            foreach (var group in groups)
            {
                if (group == null) continue;
                foreach (var handle in group)
                {
                    if (string.IsNullOrWhiteSpace(handle)) continue;
                    if (!seen.Add(handle)) continue;
                    ordered.Add(handle);
                }
            }
            return ordered;
        }

        public static List<string> PlacementMembership(
            IEnumerable<string> panelHandles,
            IEnumerable<string> addedHandles,
            IEnumerable<string> matrixPanelIds)
        {
            // Every kept handle is uppercased, so the case-insensitive first spelling ends up in
            // uppercase.
            return UnionMembership(panelHandles, addedHandles, matrixPanelIds, null)
                .Select(handle => handle.ToUpperInvariant())
                .ToList();
        }

        /// <summary>
        /// Gives true when count splits into strings of length N or N-1. With k = ceil(count/N),
        /// the smallest total k strings can reach is k(N-1). For N = 10, count 27 passes (27 ≤ 27),
        /// while 17 fails (2×9 = 18 &gt; 17).
        /// </summary>
        public static bool IsStringable(int stringLen, int count)
        {
            if (stringLen <= 1 || count <= 0) return false;
            // Long arithmetic keeps count + N - 1 from overflowing.
            return (((long)count + stringLen - 1L) / stringLen * (stringLen - 1L)) <= count;
        }

        public static IReadOnlyList<MergeStep> Plan(
            IReadOnlyList<MergeCandidate> groups,
            Func<string, int> stringLenForZone,
            Action<string> log,
            double maxGap = Double.PositiveInfinity)
        {
            if (groups == null)           throw new ArgumentNullException("groups");
            if (stringLenForZone == null) throw new ArgumentNullException("stringLenForZone");
            // The default of infinity turns off the gap limit; zero, negative and NaN values are
            // rejected.
            if (Double.IsNaN(maxGap) || maxGap <= 0.0)
                throw new ArgumentOutOfRangeException("maxGap");
            // The copies take the merged counts and outlines, so the caller's candidates are left
            // unchanged. A null zone becomes "", and a StringLen that is not positive is resolved
            // per zone. The ordinal Id sort fixes the scan order.
            var working = groups.Select(g => new MergeCandidate
            {
                Id = g.Id,
                ZoneId = g.ZoneId ?? "",
                ZoneResolved = g.ZoneResolved,
                Count = g.Count,
                Outlines = g.Outlines,
                StringLen = g.StringLen > 0 ? g.StringLen : stringLenForZone(g.ZoneId ?? "")
            })
            .OrderBy(g => g.Id, StringComparer.Ordinal)
            .ToList();
            var steps = new List<MergeStep>();

            foreach (var g in working)
            {
                // This pass only logs; a zone-unresolved group is never chosen as A or B.
                if (!g.ZoneResolved && !IsStringable(g.StringLen, g.Count) && log != null)
                    log(string.Format(
                        "\n[IxmeTor] Panel group merge: \"{0}\" ({1}) has mixed or unknown zone membership; left as is",
                        g.Id, g.Count));
            }

            bool repeat;
            // Each merge removes one group and restarts the scan, so the loop ends once a full
            // pass makes no merge.
            do
            {
                repeat = false;
                foreach (var A in working)
                {
                    int stringLen = A.StringLen;
                    // Only zone-resolved, non-stringable groups look for a partner; stringable
                    // groups can still be absorbed as B.
                    if (!A.ZoneResolved || IsStringable(stringLen, A.Count)) continue;

                    MergeCandidate bestB = null;
                    int bestRemainder = int.MaxValue;
                    double bestGap = double.PositiveInfinity;
                    bool anySameZoneNeighbour = false;
                    bool anySameZoneSameLen = false;
                    bool anySameZoneWithinGap = false;
                    foreach (var B in working)
                    {
                        if (ReferenceEquals(A, B) || !B.ZoneResolved) continue;
                        if (!string.Equals(A.ZoneId, B.ZoneId, StringComparison.Ordinal)) continue;
                        anySameZoneNeighbour = true;
                        double gapToB = OutlineGap(A.Outlines, B.Outlines);
                        // The within-gap flag is set before the length check, so it covers every
                        // same-zone neighbour.
                        if (gapToB <= maxGap) anySameZoneWithinGap = true;
                        if (B.StringLen != stringLen) continue;
                        anySameZoneSameLen = true;
                        long totalLong = (long)A.Count + B.Count;
                        if (totalLong > Int32.MaxValue || totalLong <= 0) continue;
                        int total = (int)totalLong;
                        if (!IsStringable(stringLen, total)) continue;
                        // Groups with no measurable gap, such as null outlines, are never merged,
                        // even when maxGap is infinite.
                        if (!(gapToB < Double.PositiveInfinity)) continue;
                        if (gapToB > maxGap) continue;
                        // Ranking: an exact multiple first, then the smallest gap, then the
                        // ordinal-smaller Id. With N = 10 and A = 7, a partner of 13 (20, exact)
                        // beats a partner of 12 (19, mix) even when it is farther away.
                        int remainder = total %  stringLen == 0 ? 0 : 1;
                        bool better = remainder < bestRemainder
                            || (remainder == bestRemainder && (gapToB < bestGap
                                || (bestB != null && gapToB == bestGap
                                    && StringComparer.Ordinal.Compare(B.Id, bestB.Id) < 0)));
                        if (better)
                        {
                            bestB = B;
                            bestRemainder = remainder;
                            bestGap = gapToB;
                        }
                    }

                    if (bestB != null)
                    {
                        // The larger group survives, and ties go to the ordinal-smaller Id, so A
                        // itself may be absorbed.
                        var survivor = A.Count > bestB.Count
                            || (A.Count == bestB.Count && StringComparer.Ordinal.Compare(A.Id, bestB.Id) < 0)
                            ? A : bestB;
                        var absorbed = ReferenceEquals(survivor, A) ? bestB : A;
                        int combined = checked(survivor.Count + absorbed.Count);

                        steps.Add(new MergeStep
                        {
                            SurvivorId = survivor.Id,
                            AbsorbedId = absorbed.Id,
                            ZoneId = survivor.ZoneId,
                            Gap = bestGap,
                            CombinedCount = combined,
                            StringLen = stringLen,
                            ExactMultiple = bestRemainder == 0
                        });

                        // This runs before survivor.Count is updated, so it logs the counts from
                        // before the merge.
                        if (log != null)
                            log(string.Format(CultureInfo.InvariantCulture,
                                "\n[IxmeTor] Panel group merge: \"{0}\" ({1}) into \"{2}\" ({3}), gap {4:0.0}, combined {5} is stringable at {6}, {7}",
                                absorbed.Id, absorbed.Count,
                                survivor.Id, survivor.Count,
                                bestGap, combined, stringLen,
                                bestRemainder == 0 ? "exact multiple" : "N/N-1 mix"));

                        // The survivor keeps both outline sets, so later gap tests use the merged
                        // shape. The break is needed because working changed during the foreach.
                        survivor.Count = combined;
                        survivor.Outlines = survivor.Outlines.Concat(absorbed.Outlines).ToList();
                        working.Remove(absorbed);
                        repeat = true;
                        break;
                    }

                    // The gap message is chosen only when a finite maxGap excluded every same-zone
                    // neighbour. These messages can repeat on each pass after a merge.
                    if (anySameZoneNeighbour && !anySameZoneWithinGap && maxGap < Double.PositiveInfinity)
                    {
                        if (log != null)
                            log(string.Format(CultureInfo.InvariantCulture,
                                "\n[IxmeTor] Panel group \"{0}\": no stringable neighbour within {1:0.0}",
                                A.Id, maxGap));
                    }
                    else if (anySameZoneNeighbour && !anySameZoneSameLen)
                    {
                        if (log != null)
                            log(string.Format(
                                "\n[IxmeTor] Panel group merge: \"{0}\" ({1}) has no neighbour at string length {2}; left as is",
                                A.Id, A.Count, stringLen));
                    }
                    else
                    {
                        if (log != null)
                            log("\n[IxmeTor] Panel group \"" + A.Id + "\": no stringable neighbour");
                    }
                }
            }
            while (repeat);

            return steps;
        }

        /// <summary>
        /// Returns the smallest distance between any loop of A and any loop of B, treating each
        /// loop as closed. The result is infinity when no pair of non-empty loops exists. The
        /// result is 0 once edges touch or cross, or once a loop lies inside another.
        /// </summary>
        public static double OutlineGap(IReadOnlyList<IReadOnlyList<(double X, double Y)>> outlinesA, IReadOnlyList<IReadOnlyList<(double X, double Y)>> outlinesB)
        {
            double best = double.PositiveInfinity;
            if (outlinesA == null || outlinesB == null) return best;

            foreach (var loopA in outlinesA)
                foreach (var loopB in outlinesB)
                {
                    if (loopA == null || loopB == null || loopA.Count == 0 || loopB.Count == 0) continue;
                    int aN = loopA.Count, bN = loopB.Count;
                    for (int i = 0; i < aN; i++)
                        for (int j = 0; j < bN; j++)
                        {
                            var a1 = loopA[i];
                            var a2 = loopA[(i + 1) % aN];
                            var b1 = loopB[j];
                            var b2 = loopB[(j + 1) % bN];

                            if (Intersects(a1, a2, b1, b2)) return 0.0;

                            double d = Math.Min(Math.Min(PointSegmentDistance(a1, b1, b2),
                                                          PointSegmentDistance(a2, b1, b2)),
                                                 Math.Min(PointSegmentDistance(b1, a1, a2),
                                                          PointSegmentDistance(b2, a1, a2)));
                            best = Math.Min(best, d);
                        }

                    // Nested loops have no touching edges, so one vertex inside the other is
                    // enough to give 0.
                    if (Contains(loopA, loopB[0]) || Contains(loopB, loopA[0])) return 0.0;
                }

            return best;
        }

        /// <summary>
        /// Twice the signed area of triangle a, b, p; the value is positive when p is left of a→b.
        /// </summary>
        private static double Cross((double X, double Y) a, (double X, double Y) b, (double X, double Y) p)
            => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

        private static bool OnSegment((double X, double Y) a, (double X, double Y) b, (double X, double Y) p)
        {
            if (Cross(a, b, p) != 0) return false;
            return p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X)
                && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);
        }

        private static bool Intersects(
            (double X, double Y) a, (double X, double Y) b,
            (double X, double Y) c, (double X, double Y) d)
        {
            double d1 = Cross(a, b, c);
            double d2 = Cross(a, b, d);
            double d3 = Cross(c, d, a);
            double d4 = Cross(c, d, b);

            // A crossing counts when each segment's endpoints lie strictly on opposite sides of
            // the other. Exactly collinear touching is caught by OnSegment.
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
                ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
                return true;

            return OnSegment(a, b, c) || OnSegment(a, b, d)
                || OnSegment(c, d, a) || OnSegment(c, d, b);
        }

        private static double PointSegmentDistance((double X, double Y) p, (double X, double Y) a, (double X, double Y) b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double lenSq = dx * dx + dy * dy;
            // p is projected onto ab and t is clamped to [0, 1]; a zero-length segment measures to
            // a. For p = (1,1), a = (0,0), b = (2,0): t = 0.5 and the distance is 1.
            double t = lenSq == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq));
            dx = p.X - a.X - t * dx;
            dy = p.Y - a.Y - t * dy;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static bool Contains(IReadOnlyList<(double X, double Y)> loop, (double X, double Y) p)
        {
            bool inside = false;
            int n = loop.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var pi = loop[i];
                var pj = loop[j];
                // Even-odd ray cast toward +X. The straddle test guarantees pi.Y ≠ pj.Y, so the
                // division is defined. Points exactly on an edge may fall on either side.
                if ((pi.Y > p.Y) != (pj.Y > p.Y)
                    && p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                    inside = !inside;
            }
            return inside;
        }
    }
}
