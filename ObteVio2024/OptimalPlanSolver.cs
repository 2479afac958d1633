/*
 * Works out how many panels each group should hold so that every non-empty group ends at a count
 * that PanelGroupTradeCalculator.IsFeasibleCount accepts, then moves panels between nearby groups
 * to reach those counts. RunSolver builds one TradeGeometry from the starting panel positions:
 * pitch, adjacency limit, nearest-panel gaps, bridges and centroid-weighted adjacency lists. Phase
 * 1 (SolveTargets) and phase 2 (RealizeTrades) both read this geometry, as do the later repair
 * steps, so the gaps always reflect the starting layout even after panels have moved.
 * RealizeTrades and the repair steps change each group's CurrentPanels in place. RunSolver rolls
 * back any spatial cluster whose targets were not all met, optionally re-solves it without
 * fewest-strings weighting, merges and pairs leftover groups, and marks the plan invalid if any
 * non-empty group still has a count that fails the feasibility check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    // ============================================================================
    // OptimalPlanSolver — panel-trade planner for the autofill simulator.
    //
    // PHASE 1: SolveTargets() determines per-group target counts.
    //   Each zone is split into spatial clusters.  Dynamic programming per
    //   cluster finds per-group target counts that (a) all land in feasible
    //   count sets and (b) sum to the cluster total.  Groups below the drain
    //   threshold may be drained to 0 at a discounted cost.
    //
    // PHASE 2: RealizeTrades() routes panels through the adjacency graph
    //   using weighted shortest paths.
    //
    // Returns a SimPlan structure.
    // ============================================================================
    public static class OptimalPlanSolver
    {
        /// <summary>
        /// Smallest adjacency limit, in pitches; AdjacencyLimit also returns it outright when a
        /// zone has no panels, fewer than two groups, or no measurable gaps.
        /// </summary>
        public const double AdjacencyPitches = 2.0;
        /// <summary>
        /// Largest nearest-panel gap, in pitches, at which PairLeftGroups will pair two leftover
        /// groups.
        /// </summary>
        public const double PairReachPitches = 4.5;
        /// <summary>
        /// Multiplier applied to the median nearest-group gap (in pitches) to get a zone's
        /// adjacency limit.
        /// </summary>
        public const double RowGapFactor = 1.35;
        /// <summary>
        /// Extra pitches added to the limit for bridge edges, for the reachability check on bridge
        /// hops, and for the panel-selection reach in every staged hop.
        /// </summary>
        public const double TradeGapAllowancePitches = 1.0;

        /// <summary>
        /// GroupTargets maps group handle to target count. TotalDisruption sums Cost over the
        /// chosen DP targets in SolveZone, or sums absolute count changes in SolveGreedyAbsorb.
        /// </summary>
        public class SolverResult
        {
            public Dictionary<string, int> GroupTargets { get; set; } = new Dictionary<string, int>();
            public bool Feasible { get; set; }
            public long TotalDisruption { get; set; }
            public List<string> Diagnostics { get; set; } = new List<string>();
        }

        public sealed class SolveOptions
        {
            /// <summary>
            /// Shared instance used whenever options are omitted or null, so changing its
            /// properties changes the behaviour of every default call.
            /// </summary>
            public static readonly SolveOptions Default = new SolveOptions();
            /// <summary>
            /// Groups with 0 &lt; count &lt; DrainThreshold may be drained to zero at a discounted
            /// cost; 0 turns draining off both in Cost and in SolveGreedyAbsorb.
            /// </summary>
            public int DrainThreshold { get; set; } = 0;
            /// <summary>
            /// Multiplies the drain cost of a small group; 1.0 leaves the cost at the plain panel
            /// count.
            /// </summary>
            public double DrainDiscount { get; set; } = 1.0;
            /// <summary>
            /// Flat cost added to every non-zero target, which pushes the DP toward fewer active
            /// groups.
            /// </summary>
            public int ActiveGroupPenalty { get; set; } = 0;
            /// <summary>
            /// Cluster joining uses gap &lt;= pitch * limit * min(1, margin / 2); only at 2 or more
            /// do bridged pairs also join.
            /// </summary>
            public double ClusterMarginPitches { get; set; } = 2.0;
            public bool FewestStringsFirst { get; set; } = true;
            /// <summary>
            /// MemberwiseClone makes a shallow copy, so the copy shares the same ForceDrainHandles
            /// set as the source.
            /// </summary>
            internal SolveOptions WithFewestStringsFirst(bool value)
            {
                var copy = (SolveOptions)MemberwiseClone();
                copy.FewestStringsFirst = value;
                return copy;
            }
            /// <summary>
            /// When true, a small group whose pool also holds a group of at least 2n panels pays
            /// the full, undiscounted drain cost.
            /// </summary>
            public bool ProtectAbsorbersFromDrain { get; set; } = false;
            /// <summary>
            /// Used only when UseGreedyAbsorb is false and the cluster has at most 10 groups; a
            /// null plan falls back to SolveZone.
            /// </summary>
            public bool UseLexMinSolver { get; set; } = false;
            public bool UseGreedyAbsorb { get; set; } = false;
            /// <summary>
            /// Values above 0 make the largest group cheaper to grow and make other groups cheaper
            /// to shrink but not to empty; see Cost.
            /// </summary>
            public double ConcentrationBias { get; set; } = 0.0;
            /// <summary>
            /// When non-null, Cost forbids any non-zero target for listed handles and forbids a
            /// zero target for every unlisted group that currently has panels.
            /// </summary>
            public HashSet<string> ForceDrainHandles { get; set; }
            /// <summary>
            /// 0 turns off splitting; otherwise oversized clusters are re-clustered at halved
            /// margins, which may still leave some clusters larger than this.
            /// </summary>
            public int MaxClusterSize { get; set; } = 0;
        }

        /// <summary>
        /// Per-zone spatial facts, keyed by group handle: pitch, adjacency limit in pitches,
        /// symmetric nearest-panel gaps (absolute units), adjacency lists weighted by centroid
        /// distance, and bridge pairs. Zones group by electrical and elevation names, with null
        /// treated as empty, so no gap, edge or bridge ever crosses zones.
        /// </summary>
        private sealed class TradeGeometry
        {
            public readonly Dictionary<string, double> Pitches = new Dictionary<string, double>();
            public readonly Dictionary<string, double> Limits = new Dictionary<string, double>();
            public readonly Dictionary<(string, string), double> Gaps = new Dictionary<(string, string), double>();
            public readonly Dictionary<string, List<(string Neighbor, double CentroidGap)>> Adjacency =
                new Dictionary<string, List<(string, double)>>();
            public readonly HashSet<(string, string)> Bridges = new HashSet<(string, string)>();

            /// <summary>
            /// A positive suppliedPitch replaces the estimated pitch for every zone; a null group
            /// list leaves every map empty.
            /// </summary>
            public TradeGeometry(List<AutoFillSimulator.SimGroup> groups, double suppliedPitch = 0)
            {
                if (groups == null) return;
                foreach (var zone in groups.GroupBy(g => (g.ElectricalZoneName ?? "", g.ElevationZoneName ?? "")))
                {
                    var zoneGroups = zone.ToList();
                    double pitch = suppliedPitch > 0 ? suppliedPitch : OptimalPlanSolver.TradePitch(zoneGroups);
                    double limit = OptimalPlanSolver.AdjacencyLimit(zoneGroups, pitch);
                    // boundary is the absolute adjacency distance and also the hash-cell size, so
                    // any panel within boundary of another lies in the 3x3 block of cells around
                    // it. Example: pitch 1.0 and limit 2.0 give boundary 2.0, and a panel at (3.5,
                    // 0.2) falls in cell (1, 0).
                    double boundary = limit * pitch;
                    var cells = new Dictionary<(long, long), List<(AutoFillSimulator.SimPanel, string)>>();
                    foreach (var group in zoneGroups)
                    {
                        Pitches[group.Handle] = pitch;
                        Limits[group.Handle] = limit;
                        Adjacency[group.Handle] = new List<(string, double)>();
                        foreach (var panel in group.CurrentPanels)
                        {
                            // The cells only hold panels of groups processed earlier in this zone,
                            // so each cross-group pair is examined once, when its later panel
                            // arrives; both key orders are then written together.
                            long cx = (long)Math.Floor(panel.X / boundary), cy = (long)Math.Floor(panel.Y / boundary);
                            for (long dx = -1; dx <= 1; dx++)
                                for (long dy = -1; dy <= 1; dy++)
                                    if (cells.TryGetValue((cx + dx, cy + dy), out List<(AutoFillSimulator.SimPanel, string)> nearby))
                                        foreach (var other in nearby)
                                        {
                                            // Panels of the same group can share a cell once its
                                            // earlier panels are bucketed, so they are skipped
                                            // here.
                                            if (other.Item2 == group.Handle) continue;
                                            double distSq = OptimalPlanSolver.SqDist(panel.X, panel.Y, other.Item1.X, other.Item1.Y);
                                            if (distSq > boundary * boundary) continue;
                                            var key = (group.Handle, other.Item2);
                                            double gap = Math.Sqrt(distSq);
                                            // Only the smallest panel-to-panel distance per pair
                                            // is kept, and both directions are updated together so
                                            // the map stays symmetric.
                                            if (!Gaps.TryGetValue(key, out double old) || gap < old)
                                            {
                                                Gaps[key] = gap;
                                                Gaps[(other.Item2, group.Handle)] = gap;
                                            }
                                        }
                            var cell = (cx, cy);
                            if (!cells.TryGetValue(cell, out List<(AutoFillSimulator.SimPanel, string)> bucket))
                                cells[cell] = bucket = new List<(AutoFillSimulator.SimPanel, string)>();
                            // The panel is bucketed only after its own lookups, so it is never
                            // compared with itself.
                            bucket.Add((panel, group.Handle));
                        }
                    }
                    // Bridges may span one pitch more than ordinary adjacency.
                    double bridgeLimit = (limit + TradeGapAllowancePitches) * pitch;
                    foreach (var isolated in zoneGroups)
                    {
                        // Only groups with panels and no gap entry to any zone peer are bridged.
                        // Because bridging writes gaps for both ends, a group picked as the best
                        // partner of an earlier isolated group is no longer isolated when its own
                        // turn comes.
                        if (isolated.CurrentPanels.Count == 0 ||
                            zoneGroups.Any(other => other != isolated && Gaps.ContainsKey((isolated.Handle, other.Handle)))) continue;
                        string best = null; double bestSq = double.PositiveInfinity;
                        foreach (var row in zoneGroups)
                        {
                            if (row == isolated || row.CurrentPanels.Count == 0) continue;
                            var landing = new AutoFillSimulator.LandingGrid(row.CurrentPanels, bridgeLimit);
                            // Smallest squared distance, as reported by the landing grid, from any
                            // panel of the isolated group to this row's panels.
                            double minSq = isolated.CurrentPanels.Min(panel => landing.NearestSquared(panel));
                            if (minSq < bestSq) { bestSq = minSq; best = row.Handle; }
                        }
                        // The isolated group stays unconnected if no row is within bridgeLimit.
                        if (best == null || bestSq > bridgeLimit * bridgeLimit) continue;
                        double gap = Math.Sqrt(bestSq);
                        Gaps[(isolated.Handle, best)] = Gaps[(best, isolated.Handle)] = gap;
                        Bridges.Add((isolated.Handle, best));
                        Bridges.Add((best, isolated.Handle));
                    }

                    // Every pair with a gap entry, ordinary or bridged, becomes an edge weighted
                    // by centroid distance rather than panel gap; lists are sorted nearest first.
                    foreach (var group in zoneGroups)
                    {
                        foreach (var other in zoneGroups)
                            if (Gaps.ContainsKey((group.Handle, other.Handle)))
                                Adjacency[group.Handle].Add((other.Handle,
                                    Math.Sqrt(OptimalPlanSolver.SqDist(group.CentroidX, group.CentroidY,
                                        other.CentroidX, other.CentroidY))));
                        Adjacency[group.Handle].Sort((aEdge, bEdge) => aEdge.CentroidGap.CompareTo(bEdge.CentroidGap));
                    }
                }
            }
        }

        // k-d tree over panels, answering "nearest panel owned by another group" queries.
        private sealed class PanelIndex
        {
            /// <summary>
            /// uniformOwner is non-null only when every panel in this subtree has the same owner,
            /// which lets Nearest skip whole subtrees belonging to the querying group. The min/max
            /// fields are the subtree's bounding box, read from the ends of the sorted arrays.
            /// </summary>
            private readonly AutoFillSimulator.SimPanel panel;
            private readonly string owner, uniformOwner;
            private readonly PanelIndex left, right;
            private readonly double minX, maxX, minY, maxY;
            /// <summary>
            /// xs and ys hold the same entries sorted by X and by Y; Item3 is a unique id used to
            /// split both arrays into matching left and right sets. Both arrays must be non-empty.
            /// </summary>
            public PanelIndex((AutoFillSimulator.SimPanel, string, int)[] xs, (AutoFillSimulator.SimPanel, string, int)[] ys, int depth = 0)
            {
                // Even depths split on the X order and odd depths on the Y order; the pivot entry
                // stays at this node.
                var axis = depth % 2 == 0 ? xs : ys; int pivot = axis.Length / 2;
                panel = axis[pivot].Item1; owner = axis[pivot].Item2; minX = xs[0].Item1.X; maxX = xs[xs.Length - 1].Item1.X;
                minY = ys[0].Item1.Y; maxY = ys[ys.Length - 1].Item1.Y;
                // Entries before the pivot in the split order go left, the pivot is excluded, and
                // all the rest go right. Ties in position are broken by id in AdjacencyLimit's
                // sort.
                var ids = new HashSet<int>(axis.Take(pivot).Select(p => p.Item3)); int m = axis[pivot].Item3;
                if (pivot > 0) left = new PanelIndex(xs.Where(p => ids.Contains(p.Item3)).ToArray(), ys.Where(p => ids.Contains(p.Item3)).ToArray(), depth + 1);
                if (pivot + 1 < axis.Length) right = new PanelIndex(xs.Where(p => p.Item3 != m && !ids.Contains(p.Item3)).ToArray(), ys.Where(p => p.Item3 != m && !ids.Contains(p.Item3)).ToArray(), depth + 1);
                uniformOwner = (left == null || left.uniformOwner == owner) && (right == null || right.uniformOwner == owner) ? owner : null;
            }
            /// <summary>
            /// best is a squared distance that only ever shrinks. Start it at +infinity; if every
            /// panel belongs to excludedOwner it stays infinite.
            /// </summary>
            public void Nearest(AutoFillSimulator.SimPanel query, string excludedOwner, ref double best)
            {
                if (excludedOwner != null && uniformOwner == excludedOwner) return;
                double axisDelta = Math.Max(0, Math.Max(minX - query.X, query.X - maxX));
                double otherAxisDelta = Math.Max(0, Math.Max(minY - query.Y, query.Y - maxY));
                // Skips the subtree when its bounding box cannot hold anything closer than best.
                if (axisDelta * axisDelta + otherAxisDelta * otherAxisDelta >= best) return;
                if (owner != excludedOwner) best = Math.Min(best, SqDist(panel.X, panel.Y, query.X, query.Y));
                var near = query.X < panel.X ? left : right; var far = query.X < panel.X ? right : left;
                // Both children are searched; the visiting order only affects how soon best
                // shrinks and so how much the box test prunes.
                near?.Nearest(query, excludedOwner, ref best); far?.Nearest(query, excludedOwner, ref best);
            }
        }

        /// <summary>
        /// Binary min-heap stored in a list, with no decrease-key: the same item can be queued
        /// several times, and ShortestPath discards stale copies when they are dequeued.
        /// </summary>
        private sealed class MinHeap<T>
        {
            private readonly List<(T item, double priority)> _h = new List<(T, double)>();
            public int Count => _h.Count;
            public void Enqueue(T element, double priority)
            {
                _h.Add((element, priority)); int i = _h.Count - 1;
                // Sift up; a parent with equal priority stops the climb.
                while (i > 0) { int p = (i - 1) >> 1; if (_h[p].priority <= _h[i].priority) break; (_h[p], _h[i]) = (_h[i], _h[p]); i = p; }
            }
            public T Dequeue()
            {
                // Moves the last entry to the root, then sifts it down within indices 0..last.
                // Dequeue on an empty heap throws on the index access.
                var result = _h[0].item; int last = _h.Count - 1; _h[0] = _h[last]; _h.RemoveAt(last); last--;
                for (int i = 0; ; )
                {
                    int l = 2 * i + 1, r = 2 * i + 2, m = i;
                    if (l <= last && _h[l].priority < _h[m].priority) m = l;
                    if (r <= last && _h[r].priority < _h[m].priority) m = r;
                    if (m == i) break; (_h[m], _h[i]) = (_h[i], _h[m]); i = m;
                }
                return result;
            }
        }

        /// <summary>
        /// Full-margin clustering with a fresh geometry built from these groups alone.
        /// </summary>
        private static List<List<AutoFillSimulator.SimGroup>> BuildSpatialClusters(List<AutoFillSimulator.SimGroup> groups)
            => BuildSpatialClusters(groups, 2.0, null);

        // Two groups join a cluster when their nearest-panel gap lies within the
        // scaled adjacency limit, or (at full margin) when they are bridged.
        private static List<List<AutoFillSimulator.SimGroup>> BuildSpatialClusters(
            List<AutoFillSimulator.SimGroup> groups, double marginPitches,
            TradeGeometry geometry = null)
        {
            // Zero or one group gives a single cluster, so an empty input returns one empty
            // cluster.
            int n = groups.Count;
            if (n <= 1) return new List<List<AutoFillSimulator.SimGroup>> { groups.ToList() };
            int[] parent = Enumerable.Range(0, n).ToArray();
            // Union-find with path halving; Union makes a's root point at b's root.
            int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
            void Union(int a, int b) { int ra = Find(a), rb = Find(b); if (ra != rb) parent[ra] = rb; }
            // Without a shared geometry, pitch and limits are re-derived from this subset, which
            // can differ from zone-wide values.
            geometry = geometry ?? new TradeGeometry(groups);
            var limits = geometry.Limits; var gaps = geometry.Gaps;

            // Each threshold uses group i's pitch and limit, which are equal within a zone.
            // Example: pitch 1.0, limit 2.7, margin 1.0 gives 1.35. At margin 2 or more every
            // recorded gap is within pitch * limit and bridges also count, so the clusters are
            // exactly the connected parts of the gap graph.
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    if (gaps.TryGetValue((groups[i].Handle, groups[j].Handle), out double gap) &&
                        (gap <= geometry.Pitches[groups[i].Handle] * limits[groups[i].Handle] * Math.Min(1, marginPitches / 2) ||
                         (marginPitches >= 2.0 && geometry.Bridges.Contains((groups[i].Handle, groups[j].Handle)))))
                        Union(i, j);

            // Collects groups by union-find root.
            var buckets = new Dictionary<int, List<AutoFillSimulator.SimGroup>>();
            for (int i = 0; i < n; i++)
            {
                int root = Find(i);
                if (!buckets.TryGetValue(root, out var lst)) buckets[root] = lst = new List<AutoFillSimulator.SimGroup>();
                lst.Add(groups[i]);
            }
            return buckets.Values.ToList();
        }

        // Recursively re-cluster any cluster that exceeds maxSize with half
        // the margin at each split point.
        private static List<List<AutoFillSimulator.SimGroup>> SplitLargeClusters(
            List<List<AutoFillSimulator.SimGroup>> clusters,
            double marginPitches,
            int maxSize,
            TradeGeometry geometry)
        {
            // Margins halve at each level: 2.0 is re-clustered at 1.0, then 0.5, and so on.
            var result = new List<List<AutoFillSimulator.SimGroup>>();
            foreach (var cluster in clusters)
            {
                // Clusters within maxSize pass through unchanged.
                if (cluster.Count <= maxSize) { result.Add(cluster); continue; }
                var finer = BuildSpatialClusters(cluster, marginPitches * 0.5, geometry);
                // If halving the margin does not split the cluster, it is kept whole even though
                // it exceeds maxSize, which also ends the recursion for that branch.
                if (finer.Count > 1)
                {
                    foreach (var sub in finer)
                        if (sub.Count > maxSize)
                            result.AddRange(SplitLargeClusters(new List<List<AutoFillSimulator.SimGroup>> { sub },
                                marginPitches * 0.5, maxSize, geometry));
                        else
                            result.Add(sub);
                }
                else
                    result.Add(cluster);
            }
            return result;
        }

        /// <summary>
        /// Greedy alternative to the DP. Drain-eligible groups start at zero and all others at
        /// their nearest feasible count. The leftover difference from the cluster total T is then
        /// absorbed by stepping one group through feasible counts, with a last-resort single jump.
        /// n is panels per string.
        /// </summary>
        private static SolverResult SolveGreedyAbsorb(List<AutoFillSimulator.SimGroup> groups, int T, int n,
                                                      SolveOptions options)
        {
            var result = new SolverResult();
            int m = groups.Count;
            // An empty cluster or a zero total is trivially feasible, with every target at zero.
            if (m == 0 || T == 0)
            {
                result.Feasible = true;
                foreach (var g in groups) result.GroupTargets[g.Handle] = 0;
                return result;
            }

            var targets = new int[m];
            var isDrain = new bool[m];
            for (int i = 0; i < m; i++)
            {
                int cnt = groups[i].CurrentCount;
                // Same drain rule as Cost: only groups with 0 < count < DrainThreshold, and only
                // when the threshold is positive.
                if (options.DrainThreshold > 0 && cnt < options.DrainThreshold && cnt > 0)
                {
                    isDrain[i] = true;
                    targets[i] = 0;
                }
                else
                {
                    targets[i] = PanelGroupTradeCalculator.FindNearestFeasible(n, cnt);
                }
            }

            int sumTargets = 0;
            for (int i = 0; i < m; i++) sumTargets += targets[i];
            // residual > 0 means targets must grow; residual < 0 means they must shrink.
            int residual = T - sumTargets;

            // At most 10 steps per group, so the loop ends even when the residual never reaches
            // zero.
            int maxIter = m * 10;
            while (residual != 0 && maxIter-- > 0)
            {
                int bestIdx = -1;
                int bestMag = -1;
                for (int i = 0; i < m; i++)
                {
                    if (isDrain[i]) continue;
                    // CurrentCount does not change inside this loop, so every iteration picks the
                    // same group: the first non-drain group with the largest current count.
                    if (groups[i].CurrentCount > bestMag)
                    {
                        bestMag = groups[i].CurrentCount;
                        bestIdx = i;
                    }
                }
                if (bestIdx < 0) break;

                int t = targets[bestIdx];
                if (residual > 0)
                {
                    // Returns t itself when no feasible count exists in (t, T], which ends the
                    // loop.
                    int nextUp = FindNextFeasibleAbove(n, t, T);
                    if (nextUp <= t) break;
                    int delta = Math.Min(nextUp - t, residual);
                    int newTarget = t + delta;
                    // Clamping by residual can land on an infeasible count; it is then rounded up
                    // to the next feasible one, which can overshoot and make residual negative.
                    if (!PanelGroupTradeCalculator.IsFeasibleCount(n, newTarget))
                    {
                        newTarget = FindNearestFeasibleAtOrAbove(n, newTarget);
                        if (newTarget > T) break;
                    }
                    residual -= (newTarget - t);
                    targets[bestIdx] = newTarget;
                }
                else
                {
                    // Zero always counts as a valid step down, so for t > 0 this returns something
                    // below t.
                    int nextDown = FindNextFeasibleBelow(n, t);
                    if (nextDown >= t || nextDown < 0) break;
                    int delta = Math.Min(t - nextDown, -residual);
                    int newTarget = t - delta;
                    // FindNearestFeasibleAtOrBelow checks below and then above at each distance,
                    // so the result can exceed newTarget.
                    if (newTarget > 0 && !PanelGroupTradeCalculator.IsFeasibleCount(n, newTarget))
                    {
                        newTarget = FindNearestFeasibleAtOrBelow(n, newTarget);
                    }
                    residual -= (newTarget - t);
                    targets[bestIdx] = newTarget;
                }
                // Stops when a step made no progress.
                if (residual != 0 && targets[bestIdx] == t) break;
            }

            // Last resort: puts the whole residual on the first non-drain group for which the
            // result is positive and feasible.
            if (residual != 0)
            {
                for (int i = 0; i < m && residual != 0; i++)
                {
                    if (isDrain[i]) continue;
                    int candidate = targets[i] + residual;
                    if (candidate > 0 && PanelGroupTradeCalculator.IsFeasibleCount(n, candidate))
                    {
                        targets[i] = candidate;
                        residual = 0;
                    }
                }
            }

            // Disruption here is the plain sum of absolute count changes, without Cost's
            // discounts, penalties or bias.
            result.Feasible = (residual == 0);
            result.TotalDisruption = 0;
            for (int i = 0; i < m; i++)
            {
                result.GroupTargets[groups[i].Handle] = targets[i];
                result.TotalDisruption += Math.Abs(targets[i] - groups[i].CurrentCount);
            }
            if (!result.Feasible)
                result.Diagnostics.Add(string.Format(
                    "GreedyAbsorb: residual {0} could not be absorbed (T={1}, n={2}, {3} groups).",
                    residual, T, n, m));
            return result;
        }

        /// <summary>
        /// Returns current as a "none found" sentinel, which callers detect by comparing against
        /// current.
        /// </summary>
        private static int FindNextFeasibleAbove(int n, int current, int max)
        {
            for (int t = current + 1; t <= max; t++)
                if (PanelGroupTradeCalculator.IsFeasibleCount(n, t)) return t;
            return current;
        }

        /// <summary>
        /// Zero is accepted without a feasibility check, so current is returned only when current
        /// &lt;= 0.
        /// </summary>
        private static int FindNextFeasibleBelow(int n, int current)
        {
            for (int t = current - 1; t >= 0; t--)
                if (t == 0 || PanelGroupTradeCalculator.IsFeasibleCount(n, t)) return t;
            return current;
        }

        private static int FindNearestFeasibleAtOrAbove(int n, int target)
        {
            if (PanelGroupTradeCalculator.IsFeasibleCount(n, target)) return target;
            // Searches at most n counts above target and returns target unchanged if none is
            // feasible.
            for (int d = 1; d <= n; d++)
            {
                if (PanelGroupTradeCalculator.IsFeasibleCount(n, target + d)) return target + d;
            }
            return target;
        }

        /// <summary>
        /// At each distance d it tries target - d, then target + d. Example: target 5 checks 5, 4,
        /// 6, 3, 7 and so on, ending with 0 and 10. It returns 0 if nothing matches.
        /// </summary>
        private static int FindNearestFeasibleAtOrBelow(int n, int target)
        {
            if (target <= 0) return 0;
            if (PanelGroupTradeCalculator.IsFeasibleCount(n, target)) return target;
            for (int d = 1; d <= target; d++)
            {
                if (PanelGroupTradeCalculator.IsFeasibleCount(n, target - d)) return target - d;
                if (PanelGroupTradeCalculator.IsFeasibleCount(n, target + d)) return target + d;
            }
            return 0;
        }

        // ====================================================================
        // Phase 1: SolveTargets — per-cluster DP (full pool including drain sinks)
        // ====================================================================

        public static SolverResult SolveTargets(
            List<AutoFillSimulator.SimGroup> groups,
            int panelsPerString)
        {
            // Default options, with a geometry built from the given groups.
            return SolveTargets(groups, panelsPerString, SolveOptions.Default);
        }

        public static SolverResult SolveTargets(
            List<AutoFillSimulator.SimGroup> groups,
            int panelsPerString,
            SolveOptions options)
            => SolveTargets(groups, panelsPerString, options, new TradeGeometry(groups));

        /// <summary>
        /// Solves each zone independently, and each spatial cluster inside a zone independently,
        /// with the cluster's own panel total as T, so panels are conserved per cluster.
        /// </summary>
        private static SolverResult SolveTargets(
            List<AutoFillSimulator.SimGroup> groups,
            int panelsPerString,
            SolveOptions options,
            TradeGeometry geometry)
        {
            // A null options argument falls back to the shared defaults.
            options = options ?? SolveOptions.Default;
            var combined = new SolverResult { Feasible = true };
            // A null or empty pool is feasible with no targets.
            if (groups == null || groups.Count == 0) return combined;

            // Zone key joins both names with a separator; string concatenation turns null into
            // empty, matching SameZone.
            foreach (var zone in groups.GroupBy(g => g.ElectricalZoneName + "|" + g.ElevationZoneName).ToList())
            {
                var zoneGroups = zone.ToList();
                var clusters = BuildSpatialClusters(zoneGroups, options.ClusterMarginPitches, geometry);
                if (options.MaxClusterSize > 0)
                {
                    clusters = SplitLargeClusters(clusters, options.ClusterMarginPitches,
                                                  options.MaxClusterSize, geometry);
                }

                var clusterResults = new List<(List<AutoFillSimulator.SimGroup> groups, SolverResult result)>();
                foreach (var spatialGroups in clusters)
                {
                    // Targets must sum to the cluster's current count.
                    int T = spatialGroups.Sum(g => g.CurrentCount);
                    SolverResult cr;
                    // Precedence: greedy absorb, then the lex-min solver for clusters of at most
                    // 10 groups, otherwise the DP.
                    if (options.UseGreedyAbsorb)
                    {
                        cr = SolveGreedyAbsorb(spatialGroups, T, panelsPerString, options);
                    }
                    else if (options.UseLexMinSolver &&
                             spatialGroups.Count <= 10)
                    {
                        var plan = LexMinClusterSolver.Solve(spatialGroups, T, panelsPerString, null);
                        cr = plan != null
                            ? new SolverResult { Feasible = true, GroupTargets = plan.Targets,
                                                 TotalDisruption = plan.TotalDisruption }
                            : SolveZone(spatialGroups, T, panelsPerString, options);
                    }
                    else
                    {
                        cr = SolveZone(spatialGroups, T, panelsPerString, options);
                    }
                    // An infeasible cluster keeps every group at its current count with zero
                    // disruption, so RealizeTrades moves nothing there; its Diagnostics are not
                    // copied into the combined result.
                    if (!cr.Feasible)
                    {
                        combined.Feasible = false;
                        foreach (var g in spatialGroups)
                            cr.GroupTargets[g.Handle] = g.CurrentCount;
                        cr.TotalDisruption = 0;
                    }
                    clusterResults.Add((spatialGroups, cr));
                }

                // Only targets and disruption are merged into the combined result.
                foreach (var (_, cr) in clusterResults)
                {
                    foreach (var kvp in cr.GroupTargets)
                        combined.GroupTargets[kvp.Key] = kvp.Value;
                    combined.TotalDisruption += cr.TotalDisruption;
                }
            }
            return combined;
        }

        // ====================================================================
        // Per-zone core: accepts the FULL group pool (active + drain)
        // ====================================================================
        private static SolverResult SolveZone(
            List<AutoFillSimulator.SimGroup> groups,
            int totalPanels,
            int n)
        {
            // Default options.
            return SolveZone(groups, totalPanels, n, SolveOptions.Default);
        }

        private static SolverResult SolveZone(
            List<AutoFillSimulator.SimGroup> groups,
            int totalPanels,
            int n,
            SolveOptions options)
        {
            // A null options argument falls back to the shared defaults.
            options = options ?? SolveOptions.Default;
            var result = new SolverResult();
            int m = groups.Count;
            // No groups or no panels: feasible, with every target at zero.
            if (m == 0 || totalPanels == 0)
            {
                result.Feasible = true;
                foreach (var g in groups) result.GroupTargets[g.Handle] = 0;
                return result;
            }

            // ---- Enumerate WHOLE-feasibility targets 0..T ----
            var feasible = new List<int> { 0 };
            // Zero is always in the list, so any group can be drained. The DP below costs about m
            // * |feasible| * T steps.
            for (int t = 1; t <= totalPanels; t++)
                if (PanelGroupTradeCalculator.IsFeasibleCount(n, t))
                    feasible.Add(t);

            // ---- Identify "big-neighbour" groups ----
            // "Big" means at least 2n panels.  A smaller group has a big neighbour
            // when some other group in the pool is big; such groups can be kept
            // out of the drain discount via ProtectAbsorbersFromDrain.
            var bigNeighbor = new bool[m];
            double bigIfMaxAtLeast = 2.0 * n;
            // With no big group, no group is protected.
            bool anyBig = groups.Max(g => g.CurrentCount) >= bigIfMaxAtLeast;
            for (int i = 0; i < m; i++)
            {
                if (!anyBig) { bigNeighbor[i] = false; continue; }
                bool isBigByCount = groups[i].CurrentCount >= bigIfMaxAtLeast;
                if (isBigByCount) { bigNeighbor[i] = false; continue; }
                // Any big group anywhere in the pool counts, not spatial adjacency, so this is
                // true for every non-big group whenever anyBig holds.
                bigNeighbor[i] = groups.Any(g => g != groups[i] && g.CurrentCount >= bigIfMaxAtLeast);
            }

            // ---- Identify the best absorber for concentration bias ----
            // The largest group is the natural absorber for zone drainage.
            int absorberIdx = 0;
            // Ties keep the earliest group.
            for (int i = 1; i < m; i++)
                if (groups[i].CurrentCount > groups[absorberIdx].CurrentCount)
                    absorberIdx = i;

            // ---- Search DP: least disruption ----
            double cbias = options.ConcentrationBias;

            // Cost of giving group i target t, or -1 when ForceDrainHandles forbids that choice;
            // the DP skips negative costs.
            long Cost(int i, int t)
            {
                int cur = groups[i].CurrentCount;
                string h = groups[i].Handle;

                bool forcePinned = options.ForceDrainHandles != null && options.ForceDrainHandles.Contains(h);
                bool forceDrained = options.ForceDrainHandles != null && !forcePinned;
                if (forcePinned && t != 0) return -1;
                if (forceDrained && t == 0 && cur > 0) return -1;

                // Base cost is the panel change. The long cast keeps the subtraction from
                // overflowing.
                long d = Math.Abs((long)t - cur);

                // Draining a small string costs its count scaled by DrainDiscount,
                // unless it is protected by a big neighbour.
                if (t == 0 && cur > 0 && options.DrainThreshold > 0 &&
                    cur < options.DrainThreshold)
                {
                    if (!options.ProtectAbsorbersFromDrain || !bigNeighbor[i])
                    {
                        // Math.Round uses banker's rounding: cur 3, discount 0.5 gives 1.5, which
                        // rounds to 2.
                        d = (long)Math.Round(d * options.DrainDiscount);
                    }
                }

                // Every active group pays a flat penalty.
                if (t > 0 && options.ActiveGroupPenalty > 0)
                    d += options.ActiveGroupPenalty;

                // Draining (t == 0) and zero-cost choices are never biased. Example with bias 0.5:
                // the absorber growing by 4 costs round(4 * 0.5) = 2. Any other group shrinking to
                // a non-zero count is scaled by 0.6, and all other moves by 2.0. The result stays
                // at least 1.
                if (cbias > 0 && t > 0 && d > 0)
                {
                    double bias;
                    if (i == absorberIdx)
                    {
                        bias = t > cur ? (1.0 - cbias) : (1.0 + 2.0 * cbias);
                    }
                    else
                    {
                        bias = t < cur ? (1.0 - 0.8 * cbias) : (1.0 + 2.0 * cbias);
                    }
                    d = Math.Max(1, (long)Math.Round(d * bias));
                }

                return d;
            }

            // With FewestStringsFirst, each string costs more than any single
            // group's worst disruption, so the DP minimises the string count first.
            long stringWeight = 0;
            // Each group's worst cost over all feasible targets is summed and 1 is added. Example:
            // worst costs 10 and 7 give a weight of 18, so one extra string always outweighs any
            // disruption difference.
            if (options.FewestStringsFirst)
            {
                stringWeight = 1;
                for (int i = 0; i < m; i++)
                {
                    long worst = 0;
                    foreach (int t in feasible)
                        worst = Math.Max(worst, Cost(i, t));
                    stringWeight += worst;
                }
            }

            // ---- DP across groups ----
            const long Unreachable = long.MaxValue / 4;
            // table[i * width + tot] is the least cost of giving the first i groups exactly tot
            // panels; choice at the same index records group i's target.
            int width = totalPanels + 1;
            var table = new long[(m + 1) * width];
            var choice = new int[(m + 1) * width];
            // Unreachable is a quarter of long.MaxValue, so adding a step to it cannot overflow.
            for (int k = 0; k < table.Length; k++) table[k] = Unreachable;
            table[0] = 0;
            for (int i = 1; i <= m; i++)
            {
                int prevRow = (i - 1) * width, row = i * width;
                foreach (int t in feasible)
                {
                    long c = Cost(i - 1, t);
                    if (c < 0) continue;
                    // Strings for a group are ceil(t / n). Example: n 10 and t 25 give 3.
                    long step = c + stringWeight * (t == 0 ? 0 : ((long)t + n - 1) / n);
                    for (int tot = t; tot <= totalPanels; tot++)
                    {
                        // Reads the previous row at tot - t, so all cells of row i come only from
                        // row i - 1.
                        long prev = table[prevRow + (tot - t)];
                        if (prev >= Unreachable) continue;
                        long next = prev + step;
                        if (next < table[row + tot])
                        {
                            table[row + tot] = next;
                            choice[row + tot] = t;
                        }
                    }
                }
            }

            // No exact split of the total exists. Each group then gets its nearest feasible count,
            // the totals may no longer match, and TotalDisruption stays 0.
            if (table[m * width + totalPanels] >= Unreachable)
            {
                result.Feasible = false;
                result.Diagnostics.Add(string.Format(
                    "Zone total {0} cannot be partitioned into feasible counts for n={1} across {2} groups. Assigning nearest feasible per group (non-conserving).",
                    totalPanels, n, m));
                foreach (var g in groups)
                    result.GroupTargets[g.Handle] = PanelGroupTradeCalculator.FindNearestFeasible(n, g.CurrentCount);
                return result;
            }
            result.Feasible = true;
            result.TotalDisruption = 0;
            int remaining = totalPanels;
            // Backtracks from the last group, subtracting each chosen target from the remaining
            // total.
            for (int i = m; i >= 1; i--)
            {
                int target = choice[i * width + remaining];
                result.GroupTargets[groups[i - 1].Handle] = target;
                // Cost is recomputed rather than taken from the table, so the reported disruption
                // leaves out the string weight.
                result.TotalDisruption += Cost(i - 1, target);
                remaining -= target;
            }

            return result;
        }

        // ====================================================================
        // Phase 2: RealizeTrades — route panels with weighted Dijkstra.
        // ====================================================================

        public static List<AutoFillSimulator.SimCorrection> RealizeTrades(
            List<AutoFillSimulator.SimGroup> groups,
            Dictionary<string, int> targets)
        {
            // No log and no panel size, so the geometry estimates the pitch.
            return RealizeTrades(groups, targets, null, 0, 0);
        }

        public static List<AutoFillSimulator.SimCorrection> RealizeTrades(
            List<AutoFillSimulator.SimGroup> groups,
            Dictionary<string, int> targets,
            Action<string> log)
        {
            return RealizeTrades(groups, targets, log, 0, 0);
        }

        /// <summary>
        /// When both dimensions are positive, the larger one becomes every zone's pitch; otherwise
        /// the pitch is estimated per zone.
        /// </summary>
        public static List<AutoFillSimulator.SimCorrection> RealizeTrades(
            List<AutoFillSimulator.SimGroup> groups,
            Dictionary<string, int> targets,
            Action<string> log,
            double panelWidth,
            double panelHeight)
        {
            double rowGap = panelWidth > 0 && panelHeight > 0 ? Math.Max(panelWidth, panelHeight) : 0;
            return RealizeTrades(groups, targets, log, new TradeGeometry(groups, rowGap));
        }

        /// <summary>
        /// Takes a geometry built before any panels moved; moves are committed into CurrentPanels
        /// as they are found.
        /// </summary>
        private static List<AutoFillSimulator.SimCorrection> RealizeTrades(
            List<AutoFillSimulator.SimGroup> groups,
            Dictionary<string, int> targets,
            Action<string> log,
            TradeGeometry geometry)
        {
            var limits = geometry.Limits; var adj = geometry.Adjacency;
            var moves = new List<AutoFillSimulator.SimCorrection>();
            var supply = new Dictionary<string, int>(); var demand = new Dictionary<string, int>();
            var senders = new List<AutoFillSimulator.SimGroup>();
            var receivers = new List<AutoFillSimulator.SimGroup>();
            foreach (var g in groups)
            {
                // Groups missing from targets count as unchanged. Negative differences become
                // supply and positive ones become demand.
                int d = (targets.TryGetValue(g.Handle, out int t) ? t : g.CurrentCount) - g.CurrentCount;
                if (d < 0) { senders.Add(g); supply[g.Handle] = -d; }
                else if (d > 0) { receivers.Add(g); demand[g.Handle] = d; }
            }
            // ToDictionary throws on duplicate handles.
            var byHandle = groups.ToDictionary(g => g.Handle);

            // Receivers are served in descending demand order; each keeps pulling until its demand
            // is met or no sender can deliver.
            foreach (var recv in receivers.OrderByDescending(r => demand[r.Handle]))
            {
                while (demand[recv.Handle] > 0)
                {
                    AutoFillSimulator.SimGroup bestSend = null; List<string> bestPath = null;
                    List<AutoFillSimulator.SimCorrection> bestMoves = null;
                    Dictionary<string, List<AutoFillSimulator.SimPanel>> bestState = null; int bestCount = 0;
                    double bestDist = double.MaxValue;
                    // Only senders with remaining supply in the same zone are tried. A sender
                    // replaces the current best only with a strictly shorter path, so on equal
                    // distance the earlier sender wins.
                    foreach (var send in senders.Where(x => supply[x.Handle] > 0 && SameZone(x, recv)))
                    {
                        var routed = ShortestPath(adj, byHandle, send.Handle, recv.Handle);
                        var path = routed.path; double dist = routed.distance;
                        if (path == null || dist >= bestDist) continue;
                        // Counts are tried from the largest possible transfer downward, and the
                        // first one that stages is kept. Example: supply 5 and demand 3 try 3,
                        // then 2, then 1.
                        for (int count = Math.Min(supply[send.Handle], demand[recv.Handle]); count > 0; count--)
                        {
                            // Labelled merge only for a direct edge where the sender gives every
                            // panel, its target is zero, and the receiver lands exactly on its
                            // target.
                            string tag = path.Count == 2 && count == send.CurrentCount &&
                                targets.TryGetValue(send.Handle, out int sendTarget) && sendTarget == 0 &&
                                targets.TryGetValue(recv.Handle, out int recvTarget) &&
                                recvTarget == recv.CurrentCount + count ? "merge" : "chain";
                            // TryStageChain works on copies, so failed attempts leave the groups
                            // untouched.
                            if (TryStageChain(path, byHandle, count, geometry.Pitches[send.Handle], limits[send.Handle],
                                              tag, out var state, out var stagedMoves, geometry.Bridges))
                            {
                                bestDist = dist; bestSend = send; bestPath = path;
                                bestState = state; bestCount = count; bestMoves = stagedMoves;
                                break;
                            }
                        }
                    }
                    // No sender could deliver; the receiver keeps its unmet demand.
                    if (bestSend == null) break;
                    // Every group on the path takes its staged panels. Intermediate groups forward
                    // as many panels as they receive, so their counts are unchanged but their
                    // panels differ.
                    foreach (var handle in bestPath)
                    {
                        byHandle[handle].CurrentPanels = bestState[handle];
                        byHandle[handle].RecalcCentroid();
                    }
                    moves.AddRange(bestMoves);
                    foreach (var move in bestMoves) log?.Invoke(move.Reason);
                    supply[bestSend.Handle] -= bestCount;
                    demand[recv.Handle] -= bestCount;
                }
            }
            // Reports, through the log only, each group whose count still differs from its target.
            foreach (var group in groups)
                if (targets.TryGetValue(group.Handle, out int target) && target != group.CurrentCount)
                    log?.Invoke(LeftAt(group, limits[group.Handle]));
            return moves;
        }

        /// <summary>
        /// Both returned dimensions are equal, so this is the estimated spacing.
        /// </summary>
        private static double TradePitch(List<AutoFillSimulator.SimGroup> groups)
        { var dims = EstimatePanelDimensions(groups); return Math.Max(dims.width, dims.height); }

        /// <summary>
        /// limit is printed in pitches, with three decimals and invariant formatting.
        /// </summary>
        private static string LeftAt(AutoFillSimulator.SimGroup group, double limit)
            => CleanText(FormattableString.Invariant($"AutoFill: Group {group.Name} left at {group.CurrentCount} panels: no adjacent trade within {limit:F3} pitches"));

        /// <summary>
        /// Replaces characters below space, including newlines and tabs, with spaces, so messages
        /// stay on one line.
        /// </summary>
        private static string CleanText(string text) => new string(text.Select(c => c < ' ' ? ' ' : c).ToArray());

        /// <summary>
        /// Pairs leftover groups whose counts sum to a multiple of n. The sender gives its count
        /// mod n panels. Example: n 10 with counts 13 and 17 lets the first send 3 (giving 10 and
        /// 20) or the second send 7; the smaller transfer is kept. Each group takes part in at most
        /// one pair, and panels move in place.
        /// </summary>
        private static List<AutoFillSimulator.SimCorrection> PairLeftGroups(
            List<AutoFillSimulator.SimGroup> groups, int n, TradeGeometry geometry)
        {
            var fixes = new List<AutoFillSimulator.SimCorrection>();
            bool IsLeftOver(AutoFillSimulator.SimGroup g) => g.CurrentCount > 0 && !PanelGroupTradeCalculator.IsFeasibleCount(n, g.CurrentCount);
            // Nothing to do unless some non-empty group has an infeasible count.
            if (!groups.Any(IsLeftOver)) return fixes;
            var pairs = new List<(AutoFillSimulator.SimGroup a, AutoFillSimulator.SimGroup b, double gap)>();
            for (int i = 0; i < groups.Count; i++)
                for (int j = i + 1; j < groups.Count; j++)
                {
                    var a = groups[i]; var b = groups[j];
                    // Requires the same zone, both groups non-empty, at least one leftover,
                    // neither count a multiple of n, and a sum that is.
                    if (!SameZone(a, b) || a.CurrentCount == 0 || b.CurrentCount == 0 ||
                        !(IsLeftOver(a) || IsLeftOver(b)) ||
                        a.CurrentCount % n == 0 || b.CurrentCount % n == 0 ||
                        (a.CurrentCount + b.CurrentCount) % n != 0) continue;
                    double gridPitch = geometry.Pitches[a.Handle];
                    var landing = new AutoFillSimulator.LandingGrid(b.CurrentPanels, PairReachPitches * gridPitch);
                    // Nearest-panel gap converted to pitches, using a's pitch.
                    double gap = Math.Sqrt(a.CurrentPanels.Min(p => landing.NearestSquared(p))) / gridPitch;
                    if (gap <= PairReachPitches)
                        pairs.Add((a, b, gap));
                }
            var handled = new HashSet<string>();
            // Closest pairs are handled first.
            foreach (var pair in pairs.OrderBy(p => p.gap))
            {
                if (handled.Contains(pair.a.Handle) || handled.Contains(pair.b.Handle)) continue;
                AutoFillSimulator.SimGroup bestSender = null, bestReceiver = null; List<AutoFillSimulator.SimPanel> bestSelected = null;
                double bestGap = double.PositiveInfinity;
                foreach (var sender in new[] { pair.a, pair.b })
                {
                    var receiver = ReferenceEquals(sender, pair.a) ? pair.b : pair.a;
                    int wanted = sender.CurrentCount % n;
                    var selected = AutoFillSimulator.SelectAdjacentTradePanels(
                        sender.CurrentPanels, receiver.CurrentPanels, wanted, geometry.Pitches[sender.Handle],
                        PairReachPitches, out double gap);
                    if (selected.Count != wanted || (sender.CurrentCount - wanted) % n != 0 ||
                        (receiver.CurrentCount + wanted) % n != 0) continue;
                    // Prefers the direction that moves fewer panels, then the smaller selection
                    // gap.
                    if (bestSelected == null || wanted < bestSelected.Count ||
                        (wanted == bestSelected.Count && gap < bestGap)) { bestSender = sender; bestReceiver = receiver; bestSelected = selected; bestGap = gap; }
                }
                if (bestSelected == null) continue;
                // Distance between the panel averages, used only in the message.
                double distance = Math.Sqrt(OptimalPlanSolver.SqDist(
                    bestSender.CurrentPanels.Average(p => p.X), bestSender.CurrentPanels.Average(p => p.Y),
                    bestReceiver.CurrentPanels.Average(p => p.X), bestReceiver.CurrentPanels.Average(p => p.Y)));
                // Applied directly to the groups, with no staging or rollback.
                foreach (var panel in bestSelected) bestSender.CurrentPanels.Remove(panel);
                bestReceiver.CurrentPanels.AddRange(bestSelected);
                bestSender.RecalcCentroid(); bestReceiver.RecalcCentroid(); handled.Add(bestSender.Handle); handled.Add(bestReceiver.Handle);
                fixes.Add(new AutoFillSimulator.SimCorrection { FromHandle = bestSender.Handle, ToHandle = bestReceiver.Handle,
                    PanelHandles = bestSelected.Select(p => p.Handle).ToList(),
                    Reason = CleanText(FormattableString.Invariant($"OptimalSolver: {bestSender.Name} → {bestReceiver.Name} ({bestSelected.Count} panels, gap={bestGap:F3} pitches, limit={PairReachPitches:F3}, d={distance:F0}, pair)")) });
            }
            return fixes;
        }

        /// <summary>
        /// Finds each group's nearest panel of any other group in pitches, takes the median,
        /// multiplies it by RowGapFactor and clamps it at AdjacencyPitches. Example: gaps 1.0, 1.2,
        /// 3.0, 4.0 give median 2.1 and limit 2.835; a median of 1.0 gives 1.35, which clamps to
        /// 2.0.
        /// </summary>
        public static double AdjacencyLimit(List<AutoFillSimulator.SimGroup> zoneGroups, double pitch)
        {
            var entries = zoneGroups.SelectMany(g => g.CurrentPanels.Select(p => (p, g.Handle)))
                .Select((e, i) => (p: e.p, handle: e.Handle, i)).ToArray();
            // Each entry carries its running index as a unique id for PanelIndex.
            if (entries.Length == 0 || zoneGroups.Count < 2) return AdjacencyPitches;

            // For each group, find the nearest panel of any other group via a
            // k-d tree; the limit scales with the median of those gaps.
            var panelIndex = new PanelIndex(entries.OrderBy(p => p.p.X).ThenBy(p => p.i).ToArray(), entries.OrderBy(p => p.p.Y).ThenBy(p => p.i).ToArray());
            var gaps = new List<double>();
            foreach (var group in zoneGroups)
            {
                double best = double.PositiveInfinity;
                foreach (var panel in group.CurrentPanels) panelIndex.Nearest(panel, group.Handle, ref best);
                // Groups with no panels, or with no panel of another group found, add no gap.
                if (!double.IsPositiveInfinity(best)) gaps.Add(Math.Sqrt(best) / pitch);
            }
            if (gaps.Count == 0) return AdjacencyPitches;
            gaps.Sort();
            // For an even count, the median averages the two middle values.
            double median = (gaps[(gaps.Count - 1) / 2] + gaps[gaps.Count / 2]) / 2;
            return Math.Max(AdjacencyPitches, RowGapFactor * median);
        }

        /// <summary>
        /// Stages moving count panels along the path, hop by hop, on copies of each group's panels,
        /// so later hops can forward panels just received. On success, state holds every path
        /// group's final panels and moves holds one correction per hop; on failure both are partial
        /// and callers discard them.
        /// </summary>
        private static bool TryStageChain(List<string> path,
            Dictionary<string, AutoFillSimulator.SimGroup> groups, int count, double pitch, double limit,
            string tag,
            out Dictionary<string, List<AutoFillSimulator.SimPanel>> state,
            out List<AutoFillSimulator.SimCorrection> moves,
            HashSet<(string, string)> bridges)
        {
            state = path.ToDictionary(h => h, h => groups[h].CurrentPanels.ToList());
            moves = new List<AutoFillSimulator.SimCorrection>();
            for (int i = 0; i < path.Count - 1; i++)
            {
                string sender = path[i], receiver = path[i + 1];
                bool bridge = bridges.Contains((sender, receiver));
                // The allowance is absolute; a bridged hop gets one extra pitch.
                double allowance = (bridge ? limit + TradeGapAllowancePitches : limit) * pitch;
                var landing = new AutoFillSimulator.LandingGrid(state[receiver], allowance);
                bool reached = false;
                // Quick reachability check: at least one sender panel must lie within the
                // allowance of the receiver's panels.
                foreach (var panel in state[sender])
                    if (landing.NearestSquared(panel) <= allowance * allowance) { reached = true; break; }
                if (!reached) return false;
                // Selection reach is limit plus the allowance in pitches, whether or not the hop
                // is a bridge.
                var selected = AutoFillSimulator.SelectAdjacentTradePanels(state[sender], state[receiver], count,
                    pitch, limit + TradeGapAllowancePitches, out double gap);
                // A partial selection fails the whole chain.
                if (selected.Count != count) return false;
                // Measured before the panels move, and used only in the message.
                double distance = Math.Sqrt(SqDist(state[sender].Average(p => p.X), state[sender].Average(p => p.Y), state[receiver].Average(p => p.X), state[receiver].Average(p => p.Y)));
                foreach (var panel in selected) state[sender].Remove(panel);
                state[receiver].AddRange(selected);
                // Bridge hops are labelled bridge in place of the given tag.
                moves.Add(new AutoFillSimulator.SimCorrection { FromHandle = sender, ToHandle = receiver, PanelHandles = selected.Select(p => p.Handle).ToList(), Reason = CleanText(FormattableString.Invariant($"OptimalSolver: {groups[sender].Name} → {groups[receiver].Name} ({count} panels, gap={gap:F3} pitches, limit={limit:F3}, d={distance:F0}, {(bridge ? "bridge" : tag)})")) });
            }
            return true;
        }

        /// <summary>
        /// Dijkstra over adjacency, weighted by centroid distance, with lazy deletion of stale heap
        /// entries.
        /// </summary>
        private static (List<string> path, double distance) ShortestPath(
            Dictionary<string, List<(string n, double d)>> adj,
            Dictionary<string, AutoFillSimulator.SimGroup> byHandle,
            string startHandle, string endHandle)
        {
            // A start equal to the end gives a one-element path with distance 0.
            if (startHandle == endHandle) return (new List<string> { startHandle }, 0);
            var dist = new Dictionary<string, double> { [startHandle] = 0 };
            var prev = new Dictionary<string, string>();
            var heap = new MinHeap<string>();
            heap.Enqueue(startHandle, 0);
            var visited = new HashSet<string>();
            while (heap.Count > 0)
            {
                string cur = heap.Dequeue();
                if (!visited.Add(cur)) continue; // stale duplicate (lazy deletion)
                // Once the end is dequeued its distance is final, so the search stops.
                if (cur == endHandle) break;
                // Handles with no adjacency entry have no outgoing edges.
                if (!adj.TryGetValue(cur, out var edges)) continue;
                double curDist = dist[cur];
                foreach (var (n, d) in edges)
                {
                    if (visited.Contains(n)) continue;
                    double alt = curDist + d;
                    if (!dist.TryGetValue(n, out double curDist2) || alt < curDist2)
                    {
                        dist[n] = alt;
                        prev[n] = cur;
                        heap.Enqueue(n, alt);
                    }
                }
            }
            // Unreachable targets return a null path with infinite distance.
            if (!dist.ContainsKey(endHandle)) return (null, double.PositiveInfinity);
            var path = new List<string> { endHandle };
            // Follows predecessors back from the end, then reverses the list.
            while (path[path.Count - 1] != startHandle)
            {
                if (!prev.TryGetValue(path[path.Count - 1], out string p)) return (null, double.PositiveInfinity);
                path.Add(p);
            }
            path.Reverse();
            return (path, dist[endHandle]);
        }

        /// <summary>
        /// Null and empty names are treated as equal, the same as TradeGeometry's zone key.
        /// </summary>
        private static bool SameZone(AutoFillSimulator.SimGroup a, AutoFillSimulator.SimGroup b)
            => (a.ElectricalZoneName ?? "") == (b.ElectricalZoneName ?? "")
            && (a.ElevationZoneName ?? "") == (b.ElevationZoneName ?? "");

        /// <summary>
        /// Fallback spacing used when EstimatePanelDimensions finds no spacing. Averages span /
        /// sqrt(count) over groups with at least two panels. Example: a 3x3 grid at spacing 1 has
        /// span 2 and gives 2 / 3. Returns 100.0 when no group qualifies.
        /// </summary>
        private static double EstimatePitch(List<AutoFillSimulator.SimGroup> groups)
        {
            double totalPitch = 0; int validGroups = 0;
            foreach (var g in groups)
            {
                var panels = g.CurrentPanels;
                if (panels == null || panels.Count <= 1) continue;
                double spanX = panels.Max(p => p.X) - panels.Min(p => p.X);
                double spanY = panels.Max(p => p.Y) - panels.Min(p => p.Y);
                double maxSpan = Math.Max(spanX, spanY);
                int count = panels.Count;
                // Pitch estimate: span along the dominant axis / sqrt(N).
                totalPitch += maxSpan / Math.Max(1, Math.Sqrt(count));
                validGroups++;
            }
            if (validGroups <= 0) return 100.0;
            return totalPitch / validGroups;
        }

        // ================================================================
        // EstimatePanelDimensions — derive the panel pitch from the
        // canonical axes of SimGroup panels.
        //
        // For each group:
        //   1. Find canonical angle (most common Angle value).
        //   2. Rotate all panel coords by the angle to axis-align.
        //   3. Sort by aligned X, then aligned Y.
        //   4. Among nearby pairs, find the smallest significant spacing
        //      along the row and across rows; the larger of the two is
        //      the group's estimate.  Take the median over groups.
        // ================================================================
        private static (double width, double height) EstimatePanelDimensions(List<AutoFillSimulator.SimGroup> groups)
        {
            // Collect per-group pw estimates, then median-over-groups.
            var pwEstimates = new List<double>();
            // Groups with fewer than two panels give no estimate.
            foreach (var grp in groups)
            {
                if (grp.CurrentPanels == null || grp.CurrentPanels.Count < 2) continue;

                // 1. Find the canonical angle (most frequent Angle in this group)
                var dominant = grp.CurrentPanels.GroupBy(p => p.Angle).OrderByDescending(a => a.Count()).First();
                // 2. Axis-align the panels
                double cos = Math.Cos(dominant.Key), sin = Math.Sin(dominant.Key);
                // Rotates coordinates by minus the dominant angle (Math.Cos takes radians) into u
                // along the row and v across it.
                var aligned = grp.CurrentPanels.Select(p => new { u = p.X * cos + p.Y * sin, v = -p.X * sin + p.Y * cos })
                    .OrderBy(p => p.u).ThenBy(p => p.v).ToList();

                // 3. Compute gap threshold: fraction of span / sqrt(N)
                double minX = aligned.Min(p => p.u), maxX = aligned.Max(p => p.u);
                double minY = aligned.Min(p => p.v), maxY = aligned.Max(p => p.v);
                // Tolerance for "same row" or "same column": 1% of span / sqrt(N), but at least
                // 0.001. Example: span 20 and 16 panels give 0.05.
                double gridGap = Math.Max(0.001, 0.01 * Math.Max(maxX - minX, maxY - minY) / Math.Sqrt(aligned.Count));

                // 4. Find adjacent spacing and row spacing independently.
                double candidateAlongRow = double.MaxValue;
                double candidateAcrossRows = double.MaxValue;
                for (int i = 0; i < aligned.Count; i++)
                {
                    // Only the next 29 entries in (u, v) order are compared, which bounds the cost
                    // per panel.
                    for (int j = i + 1; j < Math.Min(aligned.Count, i + 30); j++)
                    {
                        double du = Math.Abs(aligned[j].u - aligned[i].u), dv = Math.Abs(aligned[j].v - aligned[i].v);
                        // Pairs level in v but apart in u give along-row spacing; pairs level in u
                        // but apart in v give across-row spacing.
                        if (dv < gridGap && du > gridGap && du < candidateAlongRow) candidateAlongRow = du;
                        if (du < gridGap && dv > gridGap && dv < candidateAcrossRows) candidateAcrossRows = dv;
                    }
                }
                // If either fell to MaxValue (no positive pair found), fall back to the
                // other so the other axis still contributes one clean sample.
                if (candidateAlongRow == double.MaxValue) candidateAlongRow = candidateAcrossRows;
                if (candidateAcrossRows == double.MaxValue) candidateAcrossRows = candidateAlongRow;
                // Neither axis had a qualifying pair, so this group is skipped.
                if (candidateAlongRow == double.MaxValue) continue;
                // The larger spacing becomes the pitch.
                double panelWidth = Math.Max(candidateAlongRow, candidateAcrossRows);

                pwEstimates.Add(panelWidth);
            }

            // Median across all groups (robust vs outliers).
            pwEstimates.Sort();
            // With no estimates at all, the span-based EstimatePitch is used instead.
            double width = pwEstimates.Count > 0
                ? (pwEstimates[(pwEstimates.Count - 1) / 2] + pwEstimates[pwEstimates.Count / 2]) / 2
                : EstimatePitch(groups);
            // Guards against zero or negative spacing.
            if (width <= 0) width = 100.0;
            return (width, width);
        }

        private static double SqDist(double x1, double y1, double x2, double y2)
        { double dx = x1 - x2, dy = y1 - y2; return dx * dx + dy * dy; }

        // ================================================================
        // RunSolver — Phase 1 + Phase 2
        // ================================================================
        public static AutoFillSimulator.SimPlan RunSolver(
            List<AutoFillSimulator.SimGroup> groups,
            int panelsPerString)
        {
            // Default options, no log.
            return RunSolver(groups, panelsPerString, SolveOptions.Default);
        }

        public static AutoFillSimulator.SimPlan RunSolver(
            List<AutoFillSimulator.SimGroup> groups,
            int panelsPerString,
            SolveOptions options)
        {
            // No log.
            return RunSolver(groups, panelsPerString, options, null);
        }

        public static AutoFillSimulator.SimPlan RunSolver(
            List<AutoFillSimulator.SimGroup> groups,
            int panelsPerString,
            SolveOptions options,
            Action<string> log)
        {
            // Build grids first so panel coordinates exist
            foreach (var g in groups)
                if (g.Grid == null) g.BuildGrid();

            // A null options argument falls back to the shared defaults.
            options = options ?? SolveOptions.Default;
            // ---- Phase 1: target DP (with spatial cluster decomposition) ----
            var geometry = new TradeGeometry(groups);
            // The same geometry serves targets, trades, rollback clustering and leftover repairs.
            var solver = SolveTargets(groups, panelsPerString, options, geometry);

            // Capture original panels for fallback (RealizeTrades mutates CurrentPanels,
            // so a failed cluster needs the original state restored).
            var originals = groups.ToDictionary(g => g.Handle,
                g => g.CurrentPanels.ToList());

            // Rebuild spatial clusters for per-cluster assessment below.
            var spatialClusters = BuildSpatialClusters(groups, 2.0, geometry);
            // Limits are in pitches, per group handle.
            var limits = geometry.Limits;

            // Trades run with a null log, so their reasons are only logged at the end of
            // RunSolver.
            var allTrades = RealizeTrades(groups, solver.GroupTargets,
                                          null,
                                          geometry);

            // For any spatial cluster whose group-targets solution cannot be
            // fully realized via trades, try the fewest-moves fallback per cluster
            // so one bad cluster doesn't invalidate the whole zone.
            foreach (var cluster in spatialClusters)
            {
                // After trades, any group whose count differs from its target marks its whole
                // full-margin cluster for rollback. These clusters ignore ClusterMarginPitches and
                // MaxClusterSize, so they can be coarser than the clusters that were solved.
                bool clusterHasLeftover = cluster.Any(g =>
                    solver.GroupTargets[g.Handle] != g.CurrentCount);
                if (!clusterHasLeftover) continue;

                var clusterHandles = new HashSet<string>(cluster.Select(g => g.Handle));
                // Trades follow adjacency edges, which exist only between groups with gap entries,
                // so every trade touching this cluster stays inside it and can be dropped as a
                // unit.
                allTrades.RemoveAll(c =>
                    clusterHandles.Contains(c.FromHandle) || clusterHandles.Contains(c.ToHandle));

                foreach (var g in cluster)
                {
                    // Each group gets a fresh copy of its starting panels, so later edits cannot
                    // change the saved originals.
                    g.CurrentPanels = originals[g.Handle].ToList();
                    g.RecalcCentroid();
                }

                // Without FewestStringsFirst there is no fallback, and the cluster stays at its
                // starting panels.
                if (options.FewestStringsFirst)
                {
                    var fallbackOptions = options.WithFewestStringsFirst(false);
                    // Re-solves this cluster alone; SolveTargets may re-split it by zone, margin
                    // or MaxClusterSize.
                    var fallbackSolver = SolveTargets(cluster, panelsPerString, fallbackOptions, geometry);
                    var fallbackTrades = RealizeTrades(cluster, fallbackSolver.GroupTargets,
                                                       null, geometry);
                    bool fallbackClusterHasLeftover = cluster.Any(g =>
                        fallbackSolver.GroupTargets[g.Handle] != g.CurrentCount);

                    // The fallback also left a mismatch, so its trades are discarded and the
                    // cluster goes back to its starting panels.
                    if (fallbackClusterHasLeftover)
                    {
                        // Restore originals again for clean null state
                        foreach (var g in cluster)
                        {
                            g.CurrentPanels = originals[g.Handle].ToList();
                            g.RecalcCentroid();
                        }
                    }
                    else
                    {
                        // The fallback fully met its targets, so its trades are kept.
                        allTrades.AddRange(fallbackTrades);
                        solver.Diagnostics.Add(CleanText(
                            "OptimalSolver: fewest-strings targets for " +
                            string.Join(", ", cluster.Select(g => g.Name)) +
                            " could not be routed; used fewest-moves targets."));
                    }
                }
            }

            // ---- Final step: leftover groups join nearest adjacent trade group ----
            // When a group lands at a non-feasible size, try merging it with an
            // adjacent group (or that group into it) if the combined count is feasible.
            foreach (var group in groups)
            {
                // Empty groups and groups already at a feasible count need no repair.
                if (group.CurrentCount == 0) continue;
                if (PanelGroupTradeCalculator.IsFeasibleCount(panelsPerString, group.CurrentCount)) continue;
                foreach (var candidate in groups
                    .Where(g => g != group && g.CurrentCount > 0 &&
                                geometry.Gaps.ContainsKey((group.Handle, g.Handle)))
                    .OrderBy(g => geometry.Gaps[(group.Handle, g.Handle)]))
                {
                    // Candidates are neighbours with a gap entry, nearest first by starting gap;
                    // only those whose combined count is feasible are tried.
                    if (!PanelGroupTradeCalculator.IsFeasibleCount(panelsPerString, group.CurrentCount + candidate.CurrentCount)) continue;
                    // Rebuilt for each candidate so the lookup reflects panels committed earlier
                    // in this loop.
                    var byHandle = groups.ToDictionary(g => g.Handle);
                    bool merged = false;
                    foreach (var path in new[] { new List<string> { group.Handle, candidate.Handle }, new List<string> { candidate.Handle, group.Handle } })
                    {
                        // The whole of path[0]'s panels move: first the leftover into the
                        // candidate, then the candidate into the leftover. The leftover group's
                        // pitch and limit are used.
                        if (!TryStageChain(path, byHandle, byHandle[path[0]].CurrentCount,
                            geometry.Pitches[group.Handle], limits[group.Handle], "merge",
                            out var state, out var moves, geometry.Bridges)) continue;
                        // Commits both groups' staged panels and recomputes their centroids.
                        foreach (var handle in path) { byHandle[handle].CurrentPanels = state[handle]; byHandle[handle].RecalcCentroid(); }
                        allTrades.AddRange(moves); merged = true; break;
                    }
                    if (merged) break;
                }
            }
            // Pairing runs after the merges, on whatever leftovers remain.
            allTrades.AddRange(PairLeftGroups(groups, panelsPerString, geometry));

            // Notes start as a copy of the phase 1 diagnostics and the fallback messages.
            var solverPlan = new AutoFillSimulator.SimPlan
            {
                Phase = "OptimalSolver",
                Groups = groups,
                Trades = new List<AutoFillSimulator.SimTrade>(),
                Corrections = allTrades,
                Valid = true,
                Notes = new List<string>(solver.Diagnostics)
            };

            // Final check: any non-empty non-feasible group is a plan error.
            foreach (var g in groups)
            {
                // Any non-empty group that still fails the feasibility check invalidates the plan
                // and adds a note.
                if (g.CurrentCount > 0 &&
                    !PanelGroupTradeCalculator.IsFeasibleCount(panelsPerString, g.CurrentCount))
                {
                        string message = LeftAt(g, limits[g.Handle]);
                        solverPlan.Valid = false; solverPlan.Notes.Add(message);
                        log?.Invoke(message);
                }
            }

            // Counts panel handles per correction, so a panel relayed through an intermediate
            // group is counted once per hop.
            solverPlan.TotalMoved = allTrades.Sum(c => c.PanelHandles.Count);
            // All trade reasons are logged here, in the order they were collected.
            foreach (var move in allTrades) log?.Invoke(move.Reason);
            return solverPlan;
        }
    }
}
