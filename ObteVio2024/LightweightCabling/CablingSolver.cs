using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio.LightweightCabling
{
    /// <summary>
    /// Combiner → inverter (feeder) assignment: nearest-feasible-inverter capacity-balanced
    /// greedy assignment + bounded pairwise-swap refinement over the whole combiner set,
    /// feeders bounded by <c>ceil(all combiners / inverters)</c> unless overridden.
    /// </summary>
    public static class CablingSolver
    {
        /// <summary>
        /// Phantom-source gate: an inverter whose nearest combiner lies farther than four times
        /// the median nearest-combiner distance (at least 1) and that has another inverter within
        /// 100 ft is dropped from the problem. Used only when <c>invs.Count &gt;= 4</c>.
        /// </summary>
        public static List<InvNode> FilterPhantomInverters(List<CbNode> cbs, List<InvNode> invs,
            out List<InvNode> dropped)
        {
            dropped = new List<InvNode>();
            // With fewer than 4 inverters the same list instance is returned and nothing is
            // dropped.
            if (cbs.Count == 0 || invs.Count < 4)
                return invs;

            var nearest = invs
                .Select(i => cbs.Min(c => i.Pos.DistanceTo(c.Pos)))
                .ToList();
            var sorted = nearest.OrderBy(x => x).ToList();
            // sorted[Count / 2] takes the upper middle value for an even count. For nearest
            // distances 10, 20, 30, 40 it is 30, giving a 120 ft threshold.
            double baseSpacing = Math.Max(sorted[sorted.Count / 2] * 4, 1.0);
            var kept = new List<InvNode>();
            for (int i = 0; i < invs.Count; i++)
            {
                // Both conditions are required; a distant inverter with no other inverter within
                // 100 ft is always kept.
                bool drop = nearest[i] > baseSpacing;
                bool hasNeighbor = false;
                if (drop)
                {
                    for (int j = 0; j < invs.Count && !hasNeighbor; j++)
                    {
                        if (j == i) continue;
                        // Strictly under 100 ft. The neighbour may itself be a drop candidate, so
                        // two nearby distant inverters can drop each other.
                        if (invs[i].Pos.DistanceTo(invs[j].Pos) < 100.0)
                            hasNeighbor = true;
                    }
                }

                if (drop && hasNeighbor)
                {
                    dropped.Add(invs[i]);
                    continue;
                }
                kept.Add(invs[i]);
            }
            return kept;
        }

        /// <summary>
        /// Nearest-feasible-inverter assignment (cbNumber → invNumber). Combiners are visited
        /// nearest-first, or farthest-first when <paramref name="tailBias"/> is set; each takes the
        /// nearest inverter that still has count room (and weight room when <paramref name="weightCap"/>
        /// is positive), else the least-loaded inverter. The result is then refined by
        /// <see cref="SwapOptimize"/>. <paramref name="totalDist"/> receives the DIRECT (Euclidean)
        /// total of the final assignment.
        /// </summary>
        public static Dictionary<int, int> AssignFeeders(List<CbNode> cbs,
            List<InvNode> invs, out double totalDist,
            int capOverride = 0, int weightCap = 0, bool tailBias = false)
        {
            var assign = new Dictionary<int, int>();
            totalDist = 0;
            if (cbs.Count == 0 || invs.Count == 0) return assign;
            // Example: 10 combiners over 4 inverters give a default count cap of (10 + 3) / 4 = 3.
            int nC = cbs.Count, nI = invs.Count;

            // Count cap: capOverride, else ceil(combiners / inverters). weightCap additionally caps
            // the summed string weight per inverter.
            int cap = capOverride > 0 ? capOverride : (nC + nI - 1) / nI;

            var load = invs.ToDictionary(i => i.Num, i => 0);
            var weightLoad = invs.ToDictionary(i => i.Num, i => 0);

            // OrderBy is stable, so combiners at equal distance keep their input order, which
            // makes the pass deterministic.
            var sortedCbs = cbs.OrderBy(c => invs.Min(i => c.Pos.DistanceTo(i.Pos)));
            var cbOrder = tailBias
                ? cbs.OrderByDescending(c => invs.Min(i => c.Pos.DistanceTo(i.Pos))) // far tail picks work first
                : sortedCbs;
            foreach (var cb in cbOrder.ToList())
            {
                InvNode pick = null;
                double bestDist = double.MaxValue;
                // Nearest inverter that still has room under the caps.
                foreach (var inv in invs)
                {
                    // The strict < below keeps the earliest inverter in list order when distances
                    // tie.
                    if (load[inv.Num] >= cap) continue;
                    if (weightCap > 0 && weightLoad[inv.Num] + cb.Weight > weightCap) continue;
                    double d = cb.Pos.DistanceTo(inv.Pos);
                    if (d < bestDist) { bestDist = d; pick = inv; }
                }
                if (pick == null)
                {
                    // The fallback ignores both caps, so a loaded inverter can end up above cap.
                    // Stable ordering picks the earliest inverter on equal load.
                    pick = weightCap > 0 ? invs.OrderBy(i => weightLoad[i.Num]).First() : invs.OrderBy(i => load[i.Num]).First();
                }
                assign[cb.Num] = pick.Num;
                load[pick.Num]++;
                // Weight load is tracked even without a weight cap.
                weightLoad[pick.Num] += cb.Weight;
            }

            SwapOptimize(cbs, invs, assign, weightCap, tailBias);

            var invByNum = invs.ToDictionary(i => i.Num);
            foreach (var cb in cbs)
                totalDist += cb.Pos.DistanceTo(invByNum[assign[cb.Num]].Pos);
            return assign;
        }

        /// <summary>
        /// Bounded swap refinement: repeatedly swap the inverter assignment of two combiners
        /// when doing so lowers the total distance (a 2-opt over the bipartite combiner→inverter
        /// assignment). Swaps keep per-inverter counts; with <paramref name="weightCap"/> positive
        /// a swap must also keep each inverter's summed weight within the cap. Runs until no swap
        /// improves or 60 passes are done. tailBias: squared objective → fewer worst-case homeruns.
        /// </summary>
        public static void SwapOptimize(List<CbNode> cbs, List<InvNode> invs,
            Dictionary<int, int> assign, int weightCap = 0, bool tailBias = false)
        {
            int nC = cbs.Count, nI = invs.Count;
            // A swap needs two combiners on two different inverters.
            if (nC < 2 || nI < 2) return;

            // Precompute the combiner×inverter distance matrix once.
            var invIndex = new Dictionary<int, int>();
            for (int j = 0; j < nI; j++) invIndex[invs[j].Num] = j;
            var d = new double[nC][];
            var cur = new int[nC];          // current inverter INDEX per combiner index
            var weights = new int[nC];
            var invLoad = new int[nI];
            for (int i = 0; i < nC; i++)
            {
                d[i] = new double[nI];
                for (int j = 0; j < nI; j++) d[i][j] = cbs[i].Pos.DistanceTo(invs[j].Pos);
                // assign must already hold every combiner, and every assigned inverter number must
                // be in invs; otherwise the lookup throws.
                cur[i] = invIndex[assign[cbs[i].Num]];
                weights[i] = cbs[i].Weight;
                // invLoad holds summed weight, not count. Counts never change because a swap
                // exchanges one combiner for one.
                invLoad[cur[i]] += weights[i];
            }

            bool improved = true;
            int guard = 0;
            while (improved && guard < 60)
            {
                improved = false;
                guard++;
                for (int a = 0; a < nC; a++)
                    for (int b = a + 1; b < nC; b++)
                    {
                        int ia = cur[a], ib = cur[b];
                        if (ia == ib) continue;
                        double before = d[a][ia] + d[b][ib];
                        double after  = d[a][ib] + d[b][ia];
                        // Squared objective when tailBias: the tail-pulling pairwise ratchet.
                        if (tailBias) { before = d[a][ia]*d[a][ia] + d[b][ib]*d[b][ib]; after = d[a][ib]*d[a][ib] + d[b][ia]*d[b][ia]; }
                        // The 1e-6 margin stops float-equal swaps from flipping back and forth
                        // until the 60-pass limit.
                        if (after + 1e-6 >= before) continue;     // no improvement
                        if (weightCap > 0)   // would the swap overshoot the string cap?
                        {
                            if (invLoad[ia] - weights[a] + weights[b] > weightCap
                                || invLoad[ib] - weights[b] + weights[a] > weightCap) continue;
                            // Loads are updated only under a weight cap, the only case where they
                            // are read.
                            invLoad[ia] += weights[b] - weights[a]; invLoad[ib] += weights[a] - weights[b];
                        }
                        // Later pairs in the same pass see this swap immediately, so results
                        // depend on combiner order.
                        cur[a] = ib; cur[b] = ia;
                        improved = true;
                    }
            }

            for (int i = 0; i < nC; i++) assign[cbs[i].Num] = invs[cur[i]].Num;
        }
    }
}
