/*
 * Checks a string-to-combiner assignment against combiner capacities and reports what does not
 * fit. Reconcile counts the expected strings that land on a known combiner and lists the rest as
 * unassigned. It then flags combiners given more strings than their capacity and compares the
 * expected string count with the total slot count, after which BuildMessages turns the filled
 * result into readable lines. Null lists and maps in the request are treated as empty, and only
 * ids in StringIds are counted, so assignment entries for other ids are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace ObteVio
{
    /// <summary>Plain intake of the assignment output (assignment map + combiner capacities). No CAD dependency.</summary>
    public sealed class SkidReconcileRequest
    {
        public IReadOnlyList<int> StringIds { get; set; }                         // sizer-expected strings
        public IReadOnlyDictionary<int, int> StringToCombiner { get; set; }       // stringId -> combiner number
        public IReadOnlyDictionary<int, int> CombinerCapacities { get; set; }     // combiner number -> slot count
    }

    public sealed class OversizedCombiner
    {
        public int Combiner { get; set; }
        public int AssignedStrings { get; set; }
        public int Capacity { get; set; }
        /// <summary>
        /// Overflow is positive only for oversized combiners. For any combiner within capacity it
        /// is zero or negative.
        /// </summary>
        public int Overflow => AssignedStrings - Capacity;
    }

    public sealed class ExpectedVsActual
    {
        public int ExpectedStrings { get; set; }
        public int AvailableSlots { get; set; }
        public int AssignedStrings { get; set; }
    }

    public sealed class SkidReconcileResult
    {
        public List<int> Unassigned { get; set; } = new List<int>();
        public List<OversizedCombiner> OversizedCombiners { get; set; } = new List<OversizedCombiner>();
        public ExpectedVsActual ExpectedVsActual { get; set; } = new ExpectedVsActual();
        public bool AllAssigned { get; set; }
        public bool SlotCountMismatch { get; set; }
        /// <summary>
        /// Depends on three values that Reconcile sets, and a default result reads false because
        /// AllAssigned starts false.
        /// </summary>
        public bool IsReconciled => AllAssigned && OversizedCombiners.Count == 0 && !SlotCountMismatch;
        public List<string> Messages { get; set; } = new List<string>();
    }

    /// <summary>
    /// Sizer Expects | Skid Reconciliation report: expected strings vs. available combiner slots, the
    /// assignment proof (zero unassigned, no combiner over capacity), and messages for a
    /// failed assignment or a slot-count mismatch.
    /// </summary>
    public static class SkidReconciler
    {
        public static SkidReconcileResult Reconcile(SkidReconcileRequest request)
        {
            // A null request throws, but its null members only become empty collections.
            if (request == null) throw new ArgumentNullException(nameof(request));
            var expectedIds = request.StringIds ?? new List<int>();
            var assignment = request.StringToCombiner ?? new Dictionary<int, int>();
            var capacities = request.CombinerCapacities ?? new Dictionary<int, int>();

            var r = new SkidReconcileResult();

            int totalSlots = 0;
            // Negative capacities add nothing to the slot total. Their combiners still count as
            // known below, so any string assigned to one is reported as oversized.
            foreach (var kv in capacities) totalSlots += Math.Max(0, kv.Value);

            var assignedCount = new Dictionary<int, int>(); // combiner -> how many expected strings it received
            int matched = 0;
            // Duplicate ids in StringIds are counted each time, which raises both the matched
            // count and the per-combiner counts.
            foreach (var id in expectedIds)
            {
                bool hasCombiner = assignment.TryGetValue(id, out var combiner);
                // A string mapped to a combiner that has no capacity entry is reported as
                // unassigned, not oversized.
                bool slotted = hasCombiner && capacities.ContainsKey(combiner);
                if (!hasCombiner)
                {
                    r.Unassigned.Add(id);
                    continue;
                }
                if (!slotted)
                {
                    r.Unassigned.Add(id);
                    continue;
                }
                matched++;
                assignedCount.TryGetValue(combiner, out var cur);
                assignedCount[combiner] = cur + 1;
            }

            // Ordering by combiner number keeps the oversized list and its messages in a stable
            // order.
            foreach (var kv in assignedCount.OrderBy(k => k.Key))
            {
                // The lookup always succeeds here, because only combiners present in capacities
                // were counted.
                capacities.TryGetValue(kv.Key, out var cap);
                if (kv.Value > cap)
                {
                    r.OversizedCombiners.Add(new OversizedCombiner
                    {
                        Combiner = kv.Key,
                        AssignedStrings = kv.Value,
                        Capacity = cap,
                    });
                }
            }

            // Sorting keeps the unassigned ids in the message ascending and independent of input
            // order.
            r.Unassigned.Sort();
            r.AllAssigned = r.Unassigned.Count == 0;
            r.ExpectedVsActual = new ExpectedVsActual
            {
                ExpectedStrings = expectedIds.Count,
                AvailableSlots = totalSlots,
                AssignedStrings = matched,
            };
            // Compares totals only. Example: 10 strings against capacities {1: 6, 2: 6} give 12
            // slots, so a mismatch is flagged and IsReconciled is false even when every string is
            // placed without overflow.
            r.SlotCountMismatch = expectedIds.Count != totalSlots;

            BuildMessages(r);
            return r;
        }

        private static void BuildMessages(SkidReconcileResult r)
        {
            var ev = r.ExpectedVsActual;
            // The success line stands alone. Otherwise each failed check adds its own line:
            // mismatch first, then unassigned, then one line per oversized combiner.
            if (r.IsReconciled)
            {
                r.Messages.Add($"Reconciled: {ev.ExpectedStrings} string(s) matched to {ev.AvailableSlots} combiner slot(s); "
                  + "zero unassigned, no combiner over capacity.");
                return;
            }
            if (r.SlotCountMismatch)
                r.Messages.Add(
                    $"Slot mismatch: {ev.ExpectedStrings} string(s) vs {ev.AvailableSlots} combiner slot(s).");
            if (!r.AllAssigned)
                r.Messages.Add(
                    $"{r.Unassigned.Count} unassigned string(s): " + string.Join(", ", r.Unassigned.Select(id => id.ToString(CultureInfo.InvariantCulture))));
            foreach (var oc in r.OversizedCombiners)
                r.Messages.Add($"Combiner {oc.Combiner} oversized: {oc.AssignedStrings} string(s) assigned, capacity {oc.Capacity} "
                  + $"(over by {oc.Overflow}).");
        }
    }
}
