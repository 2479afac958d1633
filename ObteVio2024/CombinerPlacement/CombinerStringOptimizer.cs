using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObteVio.CombinerPlacement
{
    /// <summary>
    /// A mounting site for a Combiner Box, derived from cbm_by_file.csv.
    /// Each row represents a physical position where a CB framework
    /// could be mounted, determined by its offset from an L-shaped
    /// 10ft x 10ft pad against the aisle header.
    /// </summary>
    public sealed class MountSite
    {
        /// <summary>CB group identifier from Name A CB → Group ID.</summary>
        public string   GroupId       { get; set; }

        /// <summary>Center X of the CB pad (drawing coords).</summary>
        public double   X             { get; set; }

        /// <summary>Center Y of the CB pad (drawing coords).</summary>
        public double   Y             { get; set; }

        /// <summary>Y of the adjacent PV row's outer edge (south edge).</summary>
        public double   EdgeY         { get; set; }

        /// <summary>True if this pad sits on the south side; false for north.</summary>
        public bool     IsSouthEdge   { get; set; }

        /// <summary>Distance from the row's EDGE to the aisle header line.
        /// Used to filter out CBMs that don't actually touch the aisle.</summary>
        public double   EdgeToAisleDist { get; set; }

        /// <summary>Bounding box X min (drawing coords).</summary>
        public double   XMin          { get; set; }

        /// <summary>Bounding box X max (drawing coords).</summary>
        public double   XMax          { get; set; }

        /// <summary>Bounding box Y min (drawing coords).</summary>
        public double   YMin          { get; set; }

        /// <summary>Bounding box Y max (drawing coords).</summary>
        public double   YMax          { get; set; }
    }

    /// <summary>
    /// Result of the string-optimization algorithm.
    /// </summary>
    public sealed class OptimizationResult
    {
        /// <summary>Final CB positions: cbIndex -> XY coordinates.</summary>
        public Dictionary<int, XY>   CbPositions   { get; set; }

        /// <summary>Final string-to-CB assignments: cbIndex -> list of string indices.</summary>
        public Dictionary<int, List<int>> Assignments { get; set; }

        /// <summary>CB mount site assignments: cbIndex -> MountSite (null if no site data).</summary>
        public Dictionary<int, MountSite> CbMountSites { get; set; }

        /// <summary>Number of outer-loop iterations performed.</summary>
        public int  Iterations  { get; set; }

        /// <summary>Number of strings that changed CB assignment in the final iteration.</summary>
        public int  FinalReassignments { get; set; }

        /// <summary>Total wire distance before optimization.</summary>
        public double InitialTotalDistance { get; set; }

        /// <summary>Total wire distance after optimization.</summary>
        public double FinalTotalDistance   { get; set; }
    }

    /// <summary>
    /// A single string's midpoint, used as input to the optimizer.
    /// This is a lightweight copy of the CBStringAssignment's Midpoint.
    /// </summary>
    public sealed class StringForOptimizer
    {
        public int   Index    { get; set; }
        public XY    Midpoint { get; set; }
        public string RowKey { get; set; }
        public double RowSequence { get; set; }
    }

    /// <summary>
    /// Iterative CB position optimization that:
    ///
    /// 1. Given an initial assignment of strings to CBs (from the greedy algorithm)
    /// 2. Computes the centroid of each CB's assigned strings
    /// 3. Snaps each centroid to the nearest unused MountSite from cbm_by_file.csv
    ///    (filters to group-header CBMs within 500ft of aisle)
    /// 4. Reassigns each string to the nearest CB
    /// 5. Repeats until assignments stabilize (no strings change CB)
    ///
    /// Uses real CB mount site positions from Solar Layout CSV data.
    /// Sites are deduplicated (within 100ft), filtered by distance from aisle (<= 500ft),
    /// and nudged out of outline polygons.
    /// </summary>
    public static class CombinerStringOptimizer
    {
        public const int    MaxIterations       = 20;
        public const double MaxDisplacement     = 5000.0;   // max distance from initial position
        public const double MaxEdgeToAisleDist  = 500.0;    // max distance from row edge to aisle header
        public const double SiteDeduplicationRadius = 100.0; // snap radius for deduping mount sites

        /// <summary>
        /// Run the optimization loop.
        ///
        /// Returns the optimized CB positions, assignments, and convergence stats.
        /// </summary>
        public static OptimizationResult Optimize(
            IReadOnlyList<StringForOptimizer> strings,
            int cbCount,
            int maxStringsPerCb,
            Dictionary<int, List<int>> initialAssignments,
            Dictionary<int, XY> initialPositions,
            IReadOnlyList<MountSite> mountSites,
            IReadOnlyList<IReadOnlyList<XY>> outlinePolygons)
        {
            // Returns the caller's own dictionaries, not copies, so changes the caller makes to
            // the result also reach its inputs. No mount sites are matched, and both distances are
            // reported as zero.
            if (strings == null || strings.Count == 0 || cbCount <= 0)
            {
                return new OptimizationResult
                {
                    CbPositions   = initialPositions ?? new Dictionary<int, XY>(),
                    Assignments   = initialAssignments ?? new Dictionary<int, List<int>>(),
                    CbMountSites  = new Dictionary<int, MountSite>(),
                    Iterations    = 0,
                    FinalReassignments = 0,
                    InitialTotalDistance = 0,
                    FinalTotalDistance   = 0,
                };
            }

            // De-duplicate mount sites up front.
            List<MountSite> candidateSites = DeduplicateMountSites(mountSites);

            // Deep-copy the initial assignments so we don't mutate the caller's data.
            Dictionary<int, List<int>> assignments = DeepCopyAssignments(initialAssignments, cbCount);
            // Past the early return, initialPositions must not be null. The copy keeps
            // RepositionCbs from overwriting the caller's positions, which are still read as the
            // displacement reference.
            Dictionary<int, XY>         positions   = new Dictionary<int, XY>(initialPositions);
            Dictionary<int, MountSite>  cbSites     = new Dictionary<int, MountSite>();

            // Compute initial total distance.
            double initialDist = ComputeTotalDistance(strings, assignments, positions);

            int iterations = 0;
            int lastReassignments = 0;

            // Each pass reassigns strings first and then moves the CBs. Convergence is tested
            // after the move, so the returned positions always match the returned assignments.
            for (int iter = 0; iter < MaxIterations; iter++)
            {
                // Counts passes actually run (1-based). When no string moves on the first pass,
                // this is 1.
                iterations = iter + 1;

                // Step 1: Reassign strings to nearest CBs.
                int reassignments = ReassignStrings(strings, cbCount, maxStringsPerCb, assignments, positions);
                // If the loop stops at MaxIterations, this is non-zero and shows the assignments
                // never settled.
                lastReassignments = reassignments;

                // Step 2: Reposition CBs to nearest remaining mount site Within 5000ft of initial CB position.
                if (candidateSites.Count > 0)
                {
                    RepositionCbs(strings, cbCount, assignments, positions,
                        initialPositions, candidateSites, cbSites, outlinePolygons);
                }

                // Converged when no strings changed CB.
                if (reassignments == 0)
                    break;
            }

            // Compute final total distance.
            double finalDist = ComputeTotalDistance(strings, assignments, positions);

            return new OptimizationResult
            {
                CbPositions           = positions,
                Assignments           = assignments,
                CbMountSites          = cbSites,
                Iterations            = iterations,
                FinalReassignments    = lastReassignments,
                InitialTotalDistance  = initialDist,
                FinalTotalDistance    = finalDist,
            };
        }

        /// <summary>
        /// Re-assign each string to the nearest CB (by midpoint-to-CB Euclidean distance).
        /// Respects maxStringsPerCb capacity. Distance values are target values used for
        /// sorting only; physical targets are snapped later during CB repositioning.
        /// Returns the count of strings that changed CB assignment.
        ///
        /// Algorithm: Round-robin greedy — iterate through strings sorted by global
        /// distance (cheapest first), assigning each to its nearest CB with capacity.
        /// </summary>
        public static int ReassignStrings(
            IReadOnlyList<StringForOptimizer> strings,
            int cbCount,
            int maxPerCb,
            Dictionary<int, List<int>> assignments,
            Dictionary<int, XY> positions)
        {
            // One non-blank RowKey anywhere switches every string to row-bundle mode. Strings
            // without a key then become single-string bundles.
            if (HasRowMetadata(strings))
                return ReassignRowBundles(strings, cbCount, maxPerCb, assignments, positions);

            // Integer division, so 23 strings over 5 CBs gives a target of 4. A remainder does not
            // raise the target, and fewer strings than CBs gives 0, which turns balancing off.
            int targetPerCb = cbCount > 0 ? strings.Count / cbCount : 0;

            // Build a per-string assignment lookup (old assignment) for counting changes later.
            var oldAssignment = new Dictionary<int, int>();
            for (int c = 0; c < cbCount; c++)
            {
                if (!assignments.ContainsKey(c)) continue;
                foreach (int si in assignments[c])
                    oldAssignment[si] = c;
            }

            // Sort strings by their minimum possible distance to ANY CB (global nearest-first).
            // This ensures closest strings get priority: cheapest assignments are made first.
            var stringBestDist = new List<(int strIdx, int cbIdx, double dist)>();
            for (int i = 0; i < strings.Count; i++)
            {
                XY mid = strings[i].Midpoint;
                double minDist = double.MaxValue;
                // If no CB has a position, every string records CB 0 with distance
                // double.MaxValue.
                int bestCb = 0;
                for (int c = 0; c < cbCount; c++)
                {
                    if (!positions.ContainsKey(c)) continue;
                    double d = mid.DistanceTo(positions[c]);
                    if (d < minDist) { minDist = d; bestCb = c; }
                }
                stringBestDist.Add((i, bestCb, minDist));
            }

            // Sort by distance - cheapest assignments first.
            stringBestDist.Sort((a, b) => a.dist.CompareTo(b.dist));

            // Initialize fresh assignment lists.
            var newAssignments = new Dictionary<int, List<int>>();
            var newCounts      = new Dictionary<int, int>();
            var newOfString    = new Dictionary<int, int>();
            for (int c = 0; c < cbCount; c++)
            {
                newAssignments[c] = new List<int>();
                newCounts[c] = 0;
            }

            // Greedy assignment with soft capacity:
            //  - If the nearest CB has spare capacity, assign there.
            //  - Otherwise assign to the nearest CB with capacity, or the least-loaded CB if all are full.
            var assigned = new HashSet<int>();

            foreach (var sb in stringBestDist)
            {
                int si = sb.strIdx;
                int cb = sb.cbIdx; // nearest

                // The first pass only tries each string's single nearest CB. Strings that don't
                // fit are left for the second pass.
                if (newCounts[cb] < maxPerCb)
                {
                    newAssignments[cb].Add(si);
                    newCounts[cb]++;
                    assigned.Add(si);
                    newOfString[si] = cb;
                }
                // else: handled below
            }

            // Handle unassigned strings: nearest CB with capacity, else the least-loaded CB.
            for (int si = 0; si < strings.Count; si++)
            {
                if (assigned.Contains(si)) continue;

                XY mid = strings[si].Midpoint;
                double bestDist = double.MaxValue;
                int bestCb = -1;
                for (int c = 0; c < cbCount; c++)
                {
                    if (newCounts[c] >= maxPerCb || !positions.ContainsKey(c)) continue;
                    double d = mid.DistanceTo(positions[c]);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        bestCb = c;
                    }
                }

                // When every positioned CB is full, the least-loaded CB takes the string even if
                // that exceeds maxPerCb. Capacity is soft here, and no string is ever left out.
                if (bestCb < 0)
                {
                    int lowest = int.MaxValue;
                    for (int c = 0; c < cbCount; c++)
                    {
                        if (newCounts[c] < lowest)
                        {
                            lowest = newCounts[c];
                            bestCb = c;
                        }
                    }
                }

                newAssignments[bestCb].Add(si);
                newCounts[bestCb]++;
                assigned.Add(si);
                newOfString[si] = bestCb;
            }

            // Balance counts: move strings from overloaded CBs to under-loaded CBs.
            // Identify over-loaded CBs (count > target) and under-loaded CBs (count < target).
            if (targetPerCb > 0)
            {
                // Each round moves at most one string, so the number of strings bounds the rounds.
                // The loop ends early once no CB is under target or no donor is left.
                for (int round = 0; round < strings.Count; round++)
                {
                    // Find a CB that is under target (prefer one with fewest).
                    int receiver = -1;
                    int minUnder = int.MaxValue;
                    for (int c = 0; c < cbCount; c++)
                    {
                        if (newCounts[c] < targetPerCb && newCounts[c] < minUnder)
                        {
                            minUnder = newCounts[c];
                            receiver = c;
                        }
                    }

                    if (receiver < 0) break; // all CBs at or above target

                    // Find the string in a CB above target that is closest to the receiver, and move it.
                    XY recvPos = positions.ContainsKey(receiver) ? positions[receiver] : new XY(0, 0);
                    double bestStrDist = double.MaxValue;
                    int bestSi = -1;
                    int bestDonor = -1;

                    for (int c = 0; c < cbCount; c++)
                    {
                        if (c == receiver) continue;
                        // Only CBs strictly above target may donate. A donor at target + 1 can
                        // drop to the target, but not below it.
                        if (newCounts[c] <= targetPerCb) continue; // not above target

                        foreach (int candidateSi in newAssignments[c])
                        {
                            double d = strings[candidateSi].Midpoint.DistanceTo(recvPos);
                            if (d < bestStrDist)
                            {
                                bestStrDist = d;
                                bestSi = candidateSi;
                                bestDonor = c;
                            }
                        }
                    }

                    if (bestSi < 0 || bestDonor < 0) break;

                    // Move the string from donor to receiver.
                    newAssignments[bestDonor].Remove(bestSi);
                    newCounts[bestDonor]--;
                    newAssignments[receiver].Add(bestSi);
                    newCounts[receiver]++;
                    newOfString[bestSi] = receiver;
                }
            }

            // Count how many strings changed CB assignment.
            int changes = 0;
            for (int si = 0; si < strings.Count; si++)
            {
                // A string that had no CB before counts as changed. On the first pass, strings
                // missing from the initial assignments add to the count.
                int oldCb = oldAssignment.ContainsKey(si) ? oldAssignment[si] : -1;
                int newCb = newOfString.ContainsKey(si) ? newOfString[si] : -1;
                if (oldCb != newCb) changes++;
            }

            // Write final assignments back.
            for (int c = 0; c < cbCount; c++)
            {
                // Only keys 0..cbCount-1 are replaced. Any other keys in the dictionary are kept
                // untouched.
                assignments[c] = newAssignments[c];
            }

            return changes;
        }

        private static bool HasRowMetadata(IReadOnlyList<StringForOptimizer> strings)
        {
            if (strings == null) return false;
            for (int i = 0; i < strings.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(strings[i]?.RowKey))
                    return true;
            }
            return false;
        }

        private static int ReassignRowBundles(
            IReadOnlyList<StringForOptimizer> strings,
            int cbCount,
            int maxPerCb,
            Dictionary<int, List<int>> assignments,
            Dictionary<int, XY> positions)
        {
            // Returns 0 without touching the assignments. The outer loop reads this as converged.
            if (cbCount <= 0 || maxPerCb <= 0) return 0;

            var oldAssignment = new Dictionary<int, int>();
            for (int c = 0; c < cbCount; c++)
            {
                if (!assignments.ContainsKey(c)) continue;
                foreach (int si in assignments[c])
                    oldAssignment[si] = c;
            }

            var bundles = BuildRowBundles(strings, maxPerCb);
            // Bundles nearest to any CB are placed first. The ordinal key comparison breaks ties,
            // so equal distances still give a repeatable order.
            bundles.Sort((a, b) =>
            {
                int byCentroid = NearestCbDistance(a.Centroid, cbCount, positions)
                    .CompareTo(NearestCbDistance(b.Centroid, cbCount, positions));
                if (byCentroid != 0) return byCentroid;
                return string.CompareOrdinal(a.Key, b.Key);
            });

            var newAssignments = new Dictionary<int, List<int>>();
            var cbCounts = new Dictionary<int, int>();
            var bundleAssignments = new Dictionary<int, List<RowBundle>>();
            for (int c = 0; c < cbCount; c++)
            {
                newAssignments[c] = new List<int>();
                cbCounts[c] = 0;
                bundleAssignments[c] = new List<RowBundle>();
            }

            foreach (RowBundle bundle in bundles)
            {
                int cb = FindNearestCbWithCapacity(bundle.Centroid, bundle.StringIndices.Count,
                    cbCount, maxPerCb, cbCounts, positions);
                // If no CB can take the whole bundle, it goes to the least-loaded CB even past
                // maxPerCb. A row chunk is never split.
                if (cb < 0) cb = FindLeastLoadedCb(cbCount, cbCounts);

                bundleAssignments[cb].Add(bundle);
                cbCounts[cb] += bundle.StringIndices.Count;
            }

            BalanceRowBundleAssignments(strings, cbCount, cbCounts, bundleAssignments, positions);

            var newOfString = new Dictionary<int, int>();
            for (int c = 0; c < cbCount; c++)
            {
                foreach (RowBundle bundle in bundleAssignments[c])
                {
                    foreach (int si in bundle.StringIndices)
                    {
                        newAssignments[c].Add(si);
                        newOfString[si] = c;
                    }
                }
            }

            int changes = 0;
            for (int si = 0; si < strings.Count; si++)
            {
                int oldCb = oldAssignment.ContainsKey(si) ? oldAssignment[si] : -1;
                int newCb = newOfString.ContainsKey(si) ? newOfString[si] : -1;
                if (oldCb != newCb) changes++;
            }

            for (int c = 0; c < cbCount; c++)
                assignments[c] = newAssignments[c];

            return changes;
        }

        private static List<RowBundle> BuildRowBundles(
            IReadOnlyList<StringForOptimizer> strings,
            int maxPerCb)
        {
            var groupedByRow = new Dictionary<string, List<int>>();
            for (int s = 0; s < strings.Count; s++)
            {
                string key = strings[s] != null && !string.IsNullOrWhiteSpace(strings[s].RowKey)
                    ? strings[s].RowKey
                    : "STRING:" + s.ToString(CultureInfo.InvariantCulture);
                List<int> indices;
                if (!groupedByRow.TryGetValue(key, out indices))
                {
                    indices = new List<int>();
                    groupedByRow[key] = indices;
                }
                indices.Add(s);
            }

            var bundles = new List<RowBundle>();
            foreach (var kvp in groupedByRow)
            {
                // Strings in a row are ordered by RowSequence and then by index. Each chunk
                // therefore holds neighbours along the row.
                kvp.Value.Sort((a, b) =>
                {
                    int bySequence = strings[a].RowSequence.CompareTo(strings[b].RowSequence);
                    if (bySequence != 0) return bySequence;
                    return a.CompareTo(b);
                });

                // Rows are cut into chunks of at most maxPerCb. A row of 10 with maxPerCb 4 gives
                // bundles of 4, 4 and 2, keyed ":0", ":4" and ":8".
                for (int offset = 0; offset < kvp.Value.Count; offset += maxPerCb)
                {
                    int take = Math.Min(maxPerCb, kvp.Value.Count - offset);
                    var bundle = new RowBundle
                    {
                        Key = kvp.Key + ":" + offset.ToString(CultureInfo.InvariantCulture),
                    };

                    for (int i = 0; i < take; i++)
                        bundle.StringIndices.Add(kvp.Value[offset + i]);

                    bundle.Centroid = ComputeBundleCentroid(strings, bundle.StringIndices);
                    bundles.Add(bundle);
                }
            }

            return bundles;
        }

        private static void BalanceRowBundleAssignments(
            IReadOnlyList<StringForOptimizer> strings,
            int cbCount,
            Dictionary<int, int> cbCounts,
            Dictionary<int, List<RowBundle>> bundleAssignments,
            Dictionary<int, XY> positions)
        {
            // Same integer-division target as the per-string path. A target of 0 skips balancing.
            int targetPerCb = cbCount > 0 ? strings.Count / cbCount : 0;
            if (targetPerCb <= 0) return;

            for (int round = 0; round < strings.Count; round++)
            {
                int receiver = -1;
                int minCount = int.MaxValue;
                for (int cb = 0; cb < cbCount; cb++)
                {
                    if (cbCounts[cb] < targetPerCb && cbCounts[cb] < minCount)
                    {
                        minCount = cbCounts[cb];
                        receiver = cb;
                    }
                }
                if (receiver < 0) return;

                XY recvPos = positions.ContainsKey(receiver) ? positions[receiver] : new XY(0, 0);
                double bestDist = double.MaxValue;
                int bestDonor = -1;
                int bestBundle = -1;

                for (int donor = 0; donor < cbCount; donor++)
                {
                    // Donors must be strictly above target, measured in strings rather than
                    // bundles.
                    if (donor == receiver || cbCounts[donor] <= targetPerCb) continue;

                    List<RowBundle> donorBundles = bundleAssignments[donor];
                    for (int i = 0; i < donorBundles.Count; i++)
                    {
                        RowBundle bundle = donorBundles[i];
                        int bundleSize = bundle.StringIndices.Count;
                        // A donor may give only a whole bundle that leaves it at or above target.
                        // A CB holding one large bundle therefore never donates, and some CBs can
                        // stay under target.
                        if (cbCounts[donor] - bundleSize < targetPerCb) continue;

                        double d = bundle.Centroid.DistanceTo(recvPos);
                        if (d < bestDist)
                        {
                            bestDist = d;
                            bestDonor = donor;
                            bestBundle = i;
                        }
                    }
                }

                // Stops as soon as no bundle qualifies, even if some CBs remain under target.
                if (bestDonor < 0 || bestBundle < 0) return;

                RowBundle moved = bundleAssignments[bestDonor][bestBundle];
                bundleAssignments[bestDonor].RemoveAt(bestBundle);
                bundleAssignments[receiver].Add(moved);
                cbCounts[bestDonor] -= moved.StringIndices.Count;
                cbCounts[receiver] += moved.StringIndices.Count;
            }
        }

        private static XY ComputeBundleCentroid(
            IReadOnlyList<StringForOptimizer> strings,
            List<int> indices)
        {
            double sumX = 0, sumY = 0;
            int count = 0;
            foreach (int idx in indices)
            {
                // Out-of-range indices are skipped rather than throwing.
                if (idx < 0 || idx >= strings.Count) continue;
                sumX += strings[idx].Midpoint.X;
                sumY += strings[idx].Midpoint.Y;
                count++;
            }
            // An empty bundle gets a centroid at the origin.
            return count > 0 ? new XY(sumX / count, sumY / count) : new XY(0, 0);
        }

        private static double NearestCbDistance(
            XY point,
            int cbCount,
            Dictionary<int, XY> positions)
        {
            double best = double.MaxValue;
            for (int c = 0; c < cbCount; c++)
            {
                if (!positions.ContainsKey(c)) continue;
                double d = point.DistanceTo(positions[c]);
                if (d < best) best = d;
            }
            // Returns double.MaxValue when no CB has a position, so such bundles sort last.
            return best;
        }

        private static int FindNearestCbWithCapacity(
            XY point,
            int bundleSize,
            int cbCount,
            int maxPerCb,
            Dictionary<int, int> cbCounts,
            Dictionary<int, XY> positions)
        {
            double best = double.MaxValue;
            int bestCb = -1;
            for (int c = 0; c < cbCount; c++)
            {
                // The whole bundle must fit within maxPerCb, and a CB without a position is never
                // chosen.
                if (cbCounts[c] + bundleSize > maxPerCb) continue;
                if (!positions.ContainsKey(c)) continue;
                double d = point.DistanceTo(positions[c]);
                if (d < best)
                {
                    best = d;
                    bestCb = c;
                }
            }
            return bestCb;
        }

        private static int FindLeastLoadedCb(int cbCount, Dictionary<int, int> cbCounts)
        {
            // Defaults to CB 0, which is always valid because callers require cbCount > 0.
            int bestCb = 0;
            int lowest = int.MaxValue;
            for (int c = 0; c < cbCount; c++)
            {
                if (cbCounts[c] < lowest)
                {
                    lowest = cbCounts[c];
                    bestCb = c;
                }
            }
            return bestCb;
        }

        /// <summary>
        /// Reposition CBs: for each CB, find the mount site nearest to the centroid of its
        /// assigned strings that is unused and within MaxDisplacement of its initial position,
        /// and snap the CB to it.
        ///
        /// Sites are claimed greedily: CBs with the most assigned strings pick first,
        /// and each CB picks the nearest still-unused site within the displacement limit.
        /// </summary>
        public static void RepositionCbs(
            IReadOnlyList<StringForOptimizer> strings,
            int cbCount,
            Dictionary<int, List<int>> assignments,
            Dictionary<int, XY> positions,
            Dictionary<int, XY> initialPositions,
            IReadOnlyList<MountSite> mountSites,
            Dictionary<int, MountSite> cbSites,
            IReadOnlyList<IReadOnlyList<XY>> outlinePolygons)
        {
            // Build processing order.
            var cbOrder = new List<int>();
            for (int c = 0; c < cbCount; c++)
                cbOrder.Add(c);

            // Sort by number of assigned strings (most first).
            cbOrder.Sort((a, b) =>
            {
                int countA = assignments.ContainsKey(a) ? assignments[a].Count : 0;
                int countB = assignments.ContainsKey(b) ? assignments[b].Count : 0;
                return countB.CompareTo(countA);
            });

            // Claimed sites reset on every call. A CB can move to a different site each pass, and
            // two CBs never share a site within one pass.
            var assignedSites = new HashSet<int>();

            foreach (int cb in cbOrder)
            {
                // A CB with no strings keeps its current position and its earlier cbSites entry.
                if (!assignments.ContainsKey(cb) || assignments[cb].Count == 0) continue;

                // Step A: Compute centroid of this CB's assigned strings.
                double sumX = 0, sumY = 0;
                int cnt = 0;
                foreach (int si in assignments[cb])
                {
                    if (si >= 0 && si < strings.Count)
                    {
                        sumX += strings[si].Midpoint.X;
                        sumY += strings[si].Midpoint.Y;
                        cnt++;
                    }
                }
                if (cnt == 0) continue;

                double targetX = sumX / cnt;
                double targetY = sumY / cnt;
                var target = new XY(targetX, targetY);

                // Step B: Determine the reference position for the max displacement check.
                // Use this CB's own initial position as the reference frame.
                var refPos = initialPositions.ContainsKey(cb) ? initialPositions[cb] : target;

                // Step C: Find the nearest unused site within MaxDisplacement of the reference.
                double bestDist = double.MaxValue;
                int bestSite = -1;

                for (int siteIdx = 0; siteIdx < mountSites.Count; siteIdx++)
                {
                    if (assignedSites.Contains(siteIdx)) continue;

                    MountSite site = mountSites[siteIdx];

                    // Skip sites that aren't on the aisle header line.
                    if (site.EdgeToAisleDist > MaxEdgeToAisleDist) continue;

                    // Check if this site is within MaxDisplacement of the reference position.
                    double dxRef = site.X - refPos.X;
                    double dyRef = site.Y - refPos.Y;
                    if (Math.Sqrt(dxRef * dxRef + dyRef * dyRef) > MaxDisplacement) continue;

                    // Find nearest to target (centroid).
                    double dx = targetX - site.X;
                    double dy = targetY - site.Y;
                    double dist = Math.Sqrt(dx * dx + dy * dy);

                    // Strict less-than keeps the lowest-index site on ties.
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestSite = siteIdx;
                    }
                }

                // If no site found within range, just keep the CB at its current position (no move).
                // This is safer than snapping to an arbitrary far-away site.

                // Step D: Snap to the chosen site.
                if (bestSite >= 0)
                {
                    MountSite site = mountSites[bestSite];
                    // The site is claimed before nudging, so a nudged CB still holds it.
                    assignedSites.Add(bestSite);

                    // Nudge the site out if it falls inside an outline polygon.
                    double snapX = site.X;
                    double snapY = site.Y;
                    if (outlinePolygons != null && IsInsideAnyOutline(snapX, snapY, outlinePolygons))
                    {
                        // Try small horizontal offsets to find a valid position.
                        bool nudged = false;
                        // Tries +x before -x at each step of 50 up to 500. If nothing in x works,
                        // it tries y up to 300. If every try lands inside, the CB stays at the
                        // site coordinates even though they are inside an outline.
                        for (int off = 50; off <= 500 && !nudged; off += 50)
                        {
                            if (!IsInsideAnyOutline(snapX + off, snapY, outlinePolygons))
                            {
                                snapX += off;
                                nudged = true;
                            }
                            else if (!IsInsideAnyOutline(snapX - off, snapY, outlinePolygons))
                            {
                                snapX -= off;
                                nudged = true;
                            }
                        }
                        if (!nudged)
                        {
                            for (int off = 50; off <= 300 && !nudged; off += 50)
                            {
                                if (!IsInsideAnyOutline(snapX, snapY + off, outlinePolygons))
                                {
                                    snapY += off;
                                    nudged = true;
                                }
                                else if (!IsInsideAnyOutline(snapX, snapY - off, outlinePolygons))
                                {
                                    snapY -= off;
                                    nudged = true;
                                }
                            }
                        }
                    }

                    // This position may differ from the recorded site by the nudge. cbSites keeps
                    // the site's own coordinates.
                    positions[cb] = new XY(snapX, snapY);
                    cbSites[cb] = site;
                }
            }
        }

        /// <summary>
        /// Compute the total wire distance for a given assignment + position state.
        /// </summary>
        public static double ComputeTotalDistance(
            IReadOnlyList<StringForOptimizer> strings,
            Dictionary<int, List<int>> assignments,
            Dictionary<int, XY> positions)
        {
            double total = 0;
            foreach (var pair in assignments)
            {
                // CBs without a position are left out of the total, along with their strings.
                if (!positions.ContainsKey(pair.Key)) continue;
                XY cbPos = positions[pair.Key];
                foreach (int si in pair.Value)
                {
                    if (si >= 0 && si < strings.Count)
                        total += strings[si].Midpoint.DistanceTo(cbPos);
                }
            }
            return total;
        }

        /// <summary>
        /// Deduplicate mount sites that are within SiteDeduplicationRadius of each other.
        /// Keeps the site with the smallest EdgeToAisleDist (closest to aisle) in each cluster.
        /// Only considers sites where EdgeToAisleDist &lt;= MaxEdgeToAisleDist.
        /// </summary>
        public static List<MountSite> DeduplicateMountSites(IReadOnlyList<MountSite> raw)
        {
            if (raw == null || raw.Count == 0)
                return new List<MountSite>();

            // First filter by EdgeToAisleDist <= MaxEdgeToAisleDist.
            var filtered = new List<MountSite>();
            bool[] used = new bool[raw.Count];

            // Clustering is greedy and depends on input order. Each cluster is seeded by the first
            // unused site that passes the aisle filter.
            for (int i = 0; i < raw.Count; i++)
            {
                if (used[i]) continue;
                if (raw[i].EdgeToAisleDist > MaxEdgeToAisleDist)
                {
                    used[i] = true;
                    continue;
                }

                // This site passes the aisle filter. Start a cluster.
                MountSite best = raw[i];
                used[i] = true;

                // Add nearby sites to this cluster, keeping the closest-to-aisle one.
                for (int j = i + 1; j < raw.Count; j++)
                {
                    if (used[j]) continue;
                    // Distance is measured from the current best, not the seed. When a
                    // closer-to-aisle site replaces it, the cluster centre moves, and later sites
                    // are tested against the new one.
                    double dx = raw[j].X - best.X;
                    double dy = raw[j].Y - best.Y;
                    // Strict less-than, so two sites exactly 100 apart are both kept.
                    if (Math.Sqrt(dx * dx + dy * dy) < SiteDeduplicationRadius)
                    {
                        used[j] = true;
                        // On equal EdgeToAisleDist, the earlier site stays.
                        if (raw[j].EdgeToAisleDist < best.EdgeToAisleDist)
                            best = raw[j];
                    }
                }

                filtered.Add(best);
            }

            return filtered;
        }

        /// <summary>
        /// Check if a (X, Y) point is inside ANY of the given outline polygons.
        /// </summary>
        public static bool IsInsideAnyOutline(double x, double y, IReadOnlyList<IReadOnlyList<XY>> outlinePolygons)
        {
            // Callers must pass a non-null list. RepositionCbs checks for null before calling.
            for (int o = 0; o < outlinePolygons.Count; o++)
            {
                if (IsInsidePolygon(x, y, outlinePolygons[o]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Ray-casting check: is point (x, y) inside the polygon defined by the given vertices?
        /// Uses the even-odd rule (ray cast horizontally to the right).
        /// </summary>
        public static bool IsInsidePolygon(double x, double y, IReadOnlyList<XY> polygon)
        {
            int n = polygon.Count;
            // Fewer than three vertices cannot enclose area, so the point counts as outside.
            if (n < 3) return false;

            int crossings = 0;
            for (int i = 0; i < n; i++)
            {
                XY cur = polygon[i];
                // The last vertex wraps to the first. Polygons must not repeat their first point
                // at the end, or a zero-length edge is added; that edge cannot cross the ray, so
                // it does no harm.
                XY next = polygon[(i + 1) % n];

                // Check if the edge crosses the horizontal ray from (x, y) going to (+inf, y).
                if ((cur.Y <= y && next.Y > y) || (next.Y <= y && cur.Y > y))
                {
                    // Compute the X intercept of the edge with the horizontal line Y = y.
                    double t = (y - cur.Y) / (next.Y - cur.Y);
                    double xIntercept = cur.X + t * (next.X - cur.X);
                    if (x < xIntercept)
                        crossings++;
                }
            }

            // For example, two crossings means the point is outside, and three means inside. A
            // point exactly on a right-hand edge may count either way.
            return (crossings & 1) == 1; // Odd number of crossings = inside.
        }

        /// <summary>
        /// Deep-copy assignment dictionary to avoid mutating caller data.
        /// </summary>
        private static Dictionary<int, List<int>> DeepCopyAssignments(
            Dictionary<int, List<int>> src,
            int cbCount)
        {
            var dst = new Dictionary<int, List<int>>();
            // Only keys 0..cbCount-1 are copied. Missing keys get empty lists, so later code can
            // index every CB without checking.
            for (int c = 0; c < cbCount; c++)
            {
                if (src != null && src.ContainsKey(c))
                    dst[c] = new List<int>(src[c]);
                else
                    dst[c] = new List<int>();
            }
            return dst;
        }

        private sealed class RowBundle
        {
            public string Key;
            public XY Centroid;
            public List<int> StringIndices = new List<int>();
        }
    }
}
