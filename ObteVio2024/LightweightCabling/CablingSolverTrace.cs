/*
 * Explains why the greedy feeder pass sent each combiner to its inverter. AssignFeedersTraced
 * first calls CablingSolver.AssignFeeders, whose assignment and total are what it returns. It then
 * repeats that method's greedy pass: the same count cap, visit order and first-minimum inverter
 * selection. For each pick it records the nearest inverter ignoring caps, the inverter actually
 * chosen and the cap that forced any difference. Pick reasons and inverter loads describe the
 * greedy pass before swap refinement, while FinalAssignment holds the refined result, so the two
 * can disagree.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio.LightweightCabling
{
    /// <summary>
    /// Per-pick and per-inverter-load trace of the greedy feeder pass, so removal studies
    /// are debuggable end-to-end.
    /// <see cref="CablingSolver.AssignFeeders"/> is unchanged: <see cref="CablingSolverTrace.AssignFeedersTraced"/>
    /// replays its deterministic greedy pass with identical data and tie-breaks and records
    /// the reason at every pick, while the returned assignment is the one from
    /// <see cref="CablingSolver.AssignFeeders"/> (including swap optimization) so totals cannot
    /// diverge. Pure and deterministic; the same inputs yield the same trace.
    /// </summary>
    public sealed class FeederPickReason
    {
        public int CbNumber { get; set; }
        public CombinerPlacement.XY CbPos { get; set; }
        public int Weight { get; set; }
        public int GreedyInverter { get; set; }
        public double GreedyDistance { get; set; }
        /// <summary>
        /// The first inverter in list order at the smallest distance, since the scan uses a strict
        /// less-than.
        /// </summary>
        public int NearestInverterIgnoringCaps { get; set; }
        public double NearestDistanceIgnoringCaps { get; set; }
        /// <summary>
        /// False when the greedy pick is the nearest inverter, including a fallback that happens to
        /// land on it.
        /// </summary>
        public bool NearestWasRejected { get; set; }
        /// <summary>
        /// Left empty whenever NearestWasRejected is false.
        /// </summary>
        public string RejectionReason { get; set; } = "";
    }

    /// <summary>
    /// Loads after the greedy pass. Swaps exchange inverters between two combiners, so
    /// CombinerCount still matches the refined assignment, but StringWeight can differ when swapped
    /// combiners have unequal weights.
    /// </summary>
    public sealed class InverterLoadTrace
    {
        public int InvNumber { get; set; }
        public CombinerPlacement.XY InvPos { get; set; }
        public int CombinerCount { get; set; }
        public int StringWeight { get; set; }
        public int CountCap { get; set; }
        public int WeightCap { get; set; }
        /// <summary>
        /// Loads only grow, so this equals CombinerCount &gt;= CountCap. The weight flag uses &gt;=
        /// too, so it is also set when the weight lands exactly on the cap.
        /// </summary>
        public bool CountCapReached { get; set; }
        public bool WeightCapReached { get; set; }
    }

    public sealed class FeederAssignmentTrace
    {
        public bool TailBias { get; set; }
        public int CountCap { get; set; }
        public int WeightCap { get; set; }
        /// <summary>
        /// Combiner numbers in the order the greedy pass visited them.
        /// </summary>
        public List<int> GreedyOrder { get; set; } = new List<int>();
        public Dictionary<int, CombinerPlacement.XY> WorkingCombinerPositions { get; set; } = new Dictionary<int, CombinerPlacement.XY>();
        public List<FeederPickReason> PickReasons { get; set; } = new List<FeederPickReason>();
        public List<InverterLoadTrace> InverterLoads { get; set; } = new List<InverterLoadTrace>();
        /// <summary>
        /// Post-swap assignment, the same mapping the method returns.
        /// </summary>
        public Dictionary<int, int> FinalAssignment { get; set; } = new Dictionary<int, int>();
    }

    public static class CablingSolverTrace
    {
        public static Dictionary<int, int> AssignFeedersTraced(List<CbNode> cbs,
            List<InvNode> invs, out double totalDist, out FeederAssignmentTrace trace,
            int capOverride = 0, int weightCap = 0, bool tailBias = false)
        {
            // CountCap is filled only by the replay, so it stays 0 when either input list is
            // empty.
            trace = new FeederAssignmentTrace { TailBias = tailBias, WeightCap = weightCap };
            var assign = CablingSolver.AssignFeeders(cbs, invs, out totalDist,
                capOverride, weightCap, tailBias);
            // Copied, so later edits to the returned dictionary do not change the trace.
            trace.FinalAssignment = new Dictionary<int, int>(assign);
            if (cbs.Count == 0 || invs.Count == 0) return assign;

            // --- replay the deterministic pass, recording each pick's reason ---
            foreach (var cb in cbs)
                trace.WorkingCombinerPositions[cb.Num] = cb.Pos;
            int nC = cbs.Count, nI = invs.Count;
            // Same count cap as the solver, e.g. 10 combiners and 3 inverters give (10 + 2) / 3 =
            // 4 per inverter.
            int cap = capOverride > 0 ? capOverride : (nC + nI - 1) / nI;
            trace.CountCap = cap;
            var load = invs.ToDictionary(i => i.Num, i => 0);
            var weightLoad = invs.ToDictionary(i => i.Num, i => 0);
            // Each combiner is keyed by its distance to its closest inverter. The stable sort
            // keeps input order among equal keys, which matches the solver's visit order.
            var sortedCbs = cbs.OrderBy(c => invs.Min(i => c.Pos.DistanceTo(i.Pos)));
            var cbOrder = tailBias
                ? cbs.OrderByDescending(c => invs.Min(i => c.Pos.DistanceTo(i.Pos)))
                : sortedCbs;
            var greedyOrder = cbOrder.ToList();
            trace.GreedyOrder = greedyOrder.Select(c => c.Num).ToList();
            var countCapEverReached = new HashSet<int>();
            var weightCapEverReached = new HashSet<int>();
            foreach (var cb in greedyOrder)
            {
                // Nearest inverter with all caps ignored, used only as the reference that the pick
                // is compared against.
                InvNode nnInv = invs[0]; double nnDist = double.MaxValue;
                foreach (var inv in invs)
                {
                    double d = cb.Pos.DistanceTo(inv.Pos);
                    if (d < nnDist) { nnDist = d; nnInv = inv; }
                }
                // Same feasibility rules as the solver: count room, and weight room when weightCap
                // is positive.
                InvNode pick = null; double bestDist = double.MaxValue;
                foreach (var inv in invs)
                {
                    if (load[inv.Num] >= cap) continue;
                    if (weightCap > 0 && weightLoad[inv.Num] + cb.Weight > weightCap) continue;
                    double d = cb.Pos.DistanceTo(inv.Pos);
                    if (d < bestDist) { bestDist = d; pick = inv; }
                }
                string reason = "";
                bool nearestRejected = false;
                if (pick == null)
                {
                    pick = weightCap > 0 ? invs.OrderBy(i => weightLoad[i.Num]).First()
                                                : invs.OrderBy(i => load[i.Num]).First();
                    // The fallback leaves bestDist at MaxValue, so the real distance to the chosen
                    // inverter is measured here.
                    bestDist = cb.Pos.DistanceTo(pick.Pos);
                    // The least-loaded fallback can still be the nearest inverter, in which case
                    // no rejection is recorded.
                    nearestRejected = pick.Num != nnInv.Num;
                    reason = nearestRejected
                        ? "no feasible inverter (all caps full) -> fell to least-loaded inverter " + pick.Num
                        : "";
                }
                else if (pick.Num != nnInv.Num)
                {
                    nearestRejected = true;
                    bool nnCountFull = load[nnInv.Num] >= cap;
                    // Mirrors the weight test above, using this combiner's weight against the
                    // nearest inverter's current load.
                    bool nnStrFull = weightCap > 0 && weightLoad[nnInv.Num] + cb.Weight > weightCap;
                    if (nnCountFull && nnStrFull)
                        reason = "nearest inverter " + nnInv.Num + " at count cap " + cap
                                  + " AND string cap " + weightCap;
                    else if (nnCountFull)
                        reason = "nearest inverter " + nnInv.Num + " at count cap " + cap + " (full)";
                    else if (nnStrFull)
                        reason = "nearest inverter " + nnInv.Num + " at string cap " + weightCap
                                  + " (" + weightLoad[nnInv.Num] + "+" + cb.Weight + " > " + weightCap + ")";
                    else
                        reason = "nearest inverter " + nnInv.Num + " skipped";
                }
                // Loads are updated only after the reason is built, so the reason reflects the
                // state before this pick.
                load[pick.Num]++; weightLoad[pick.Num] += cb.Weight;
                if (load[pick.Num] >= cap) countCapEverReached.Add(pick.Num);
                if (weightCap > 0 && weightLoad[pick.Num] >= weightCap) weightCapEverReached.Add(pick.Num);
                trace.PickReasons.Add(new FeederPickReason
                {
                    CbNumber = cb.Num, CbPos = cb.Pos, Weight = cb.Weight,
                    GreedyInverter = pick.Num, GreedyDistance = bestDist,
                    NearestInverterIgnoringCaps = nnInv.Num,
                    NearestDistanceIgnoringCaps = nnDist,
                    NearestWasRejected = nearestRejected, RejectionReason = reason
                });
            }
            // One entry per inverter, in input order, including inverters that received no
            // combiners.
            foreach (var inv in invs)
                trace.InverterLoads.Add(new InverterLoadTrace
                {
                    InvNumber = inv.Num, InvPos = inv.Pos,
                    CombinerCount = load[inv.Num], StringWeight = weightLoad[inv.Num],
                    CountCap = cap, WeightCap = weightCap,
                    CountCapReached = countCapEverReached.Contains(inv.Num),
                    WeightCapReached = weightCapEverReached.Contains(inv.Num)
                });
            return assign;
        }
    }
}
