using System;
using System.Collections.Generic;

namespace ObteVio.CombinerPlacement
{
    /// <summary>
    /// Drawn voltage-drop figures for one combiner: worst string plus trunk.
    /// </summary>
    public sealed class CombinerDrawnVdrop
    {
        public int L1Number { get; set; }
        public double WorstStringPct { get; set; }
        public double TrunkPct { get; set; }
        public string TrunkGauge { get; set; }
        public bool DropKnown { get; set; } = true;   // false when the drawn block is missing

        /// <summary>
        /// WorstStringPct plus TrunkPct, without regard to DropKnown.
        /// </summary>
        public double TotalPct
        {
            get { return WorstStringPct + TrunkPct; }
        }
    }

    public static class CombinerTrunkBudget
    {
        /// <summary>
        /// Strings carried by the trunk: the larger of the assigned and matched counts,
        /// or the fallback when neither is positive.
        /// </summary>
        public static int TrunkStringCount(int assignedStrings, int matchedStrings, int fallback)
        {
            // Taking the larger count means a partial match never undercounts the assigned
            // strings.
            int matched = Math.Max(assignedStrings, matchedStrings);
            if (matched <= 0) return fallback;
            return matched;
        }

        /// <summary>
        /// True only when some drop was sized, none was unsized, and every assigned string
        /// was matched.
        /// </summary>
        public static bool StringSideMeasured(int assignedStrings, int matchedStrings,
            bool anySizedDrop, bool anyUnsized)
        {
            // matchedStrings > 0 blocks the case where zero assigned strings would pass on zero
            // matched.
            return anySizedDrop && !anyUnsized && matchedStrings > 0 && matchedStrings >= assignedStrings;
        }

        /// <summary>
        /// Keeps every drawn block and adds an unsized entry for each expected combiner
        /// that has no drawn block.
        /// </summary>
        public static List<CombinerDrawnVdrop> ReconcileDrawn(
            IEnumerable<CombinerDrawnVdrop> drawn, IEnumerable<int> expectedCombiners)
        {
            var result = new List<CombinerDrawnVdrop>();
            var seen = new HashSet<int>();

            if (drawn != null)
            {
                foreach (var d in drawn)
                {
                    if (d == null) continue;
                    result.Add(d);
                    // Drawn entries are kept even when L1Number repeats; seen only stops expected
                    // combiners from duplicating them.
                    seen.Add(d.L1Number);
                }
            }

            if (expectedCombiners != null)
            {
                foreach (int n in expectedCombiners)
                {
                    // HashSet.Add returns false for numbers already present, which skips drawn and
                    // repeated expected numbers.
                    if (!seen.Add(n)) continue;
                    result.Add(new CombinerDrawnVdrop { L1Number = n, DropKnown = false, TrunkGauge = "" });
                }
            }
            return result;
        }

        /// <summary>
        /// Combiner number a circuit homeruns to: the DC combiner matched by handle, else the
        /// circuit number when it is a DC combiner, else 0.
        /// </summary>
        public static int HomerunCombinerNumber(string toHandle, int circuitNumber,
            IReadOnlyDictionary<string, int> dcCombinerByHandle, ISet<int> dcCombiners)
        {
            int n;
            if (!string.IsNullOrWhiteSpace(toHandle) && dcCombinerByHandle != null
                && dcCombinerByHandle.TryGetValue(toHandle.Trim(), out n))
                return n;

            if (dcCombiners == null || !dcCombiners.Contains(circuitNumber)) return 0;

            return circuitNumber;
        }

        /// <summary>Trimmed drawn gauge, with a DC suffix for DC combiners.</summary>
        public static string FeederSizeLabel(string drawnGauge, bool isDcCombiner)
        {
            if (string.IsNullOrWhiteSpace(drawnGauge)) return "";
            string gauge = drawnGauge.Trim();
            return isDcCombiner ? gauge + " DC" : gauge;
        }

        /// <summary>
        /// Trunk share of the 3% DC budget left after the worst string, capped at the run
        /// budget and floored at 0.
        /// </summary>
        public static double TrunkBudgetPct(double worstStringPct, double runBudgetPct)
        {
            // Negative worst-string drops count as 0. Example: worst 1.8 with run budget 2.0 gives
            // min(2.0, 1.2), which is 1.2.
            double remaining = 3.0 - Math.Max(0, worstStringPct);
            if (remaining <= 0) return 0;
            return Math.Min(runBudgetPct, remaining);
        }

        public static Dictionary<int, double> WorstStringPctByL1(IEnumerable<KeyValuePair<int, double>> stringDrops)
        {
            var result = new Dictionary<int, double>();
            if (stringDrops == null) return result;
            foreach (var p in stringDrops)
            {
                // Non-positive L1 numbers are skipped, and the largest drop per L1 is kept.
                if (p.Key <= 0) continue;
                double cur;
                if (!result.TryGetValue(p.Key, out cur) || p.Value > cur) result[p.Key] = p.Value;
            }
            return result;
        }
    }
}
