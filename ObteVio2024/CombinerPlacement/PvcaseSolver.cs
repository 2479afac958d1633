#nullable disable
using System.Collections.Generic;
using System.Linq;

namespace ObteVio.CombinerPlacement
{
    /// <summary>
    /// Result of a PVcase string assignment solve.
    /// </summary>
    public sealed class PvcaseSolveResult
    {
        public int PanelsAssigned { get; set; }
        public int StringsCreated { get; set; }

        /// <summary>L2 number → strings assigned by the solve. Empty when no L2 snapshots were supplied.</summary>
        public System.Collections.Generic.IReadOnlyDictionary<int, int> StringsPerL2 { get; set; }
    }

    /// <summary>
    /// Pure, headless string-segmentation algorithm, run in-process so it can be unit-tested
    /// without AutoCAD.
    ///
    /// Algorithm:
    ///   1. Order each panel group's panels by row, then column; groups are taken in the given order.
    ///   2. Walk each ordered group in fixed sequences of PanelsPerString panels.
    ///   3. For each sequence, compute the mean X,Y of the sequence centers as a proxy for the
    ///      string's home-run attachment point.
    ///   4. Find the nearest L2 inverter to that mean (Euclidean XY).
    ///   5. Increment that L2's running string count by 1 and give the sequence's panels that string number.
    /// </summary>
    public static class PvcaseSolver
    {
        /// <summary>Default panels-per-string when neither the drawing nor settings supply a value.</summary>
        public const int DefaultPanelsPerString = 12;

        /// <summary>
        /// How many panels belong on each string. The DRAWING is authoritative over the settings: when it holds
        /// one or more panels per in-sequence string it IS the design, and the settings default answers only a
        /// drawing with none.
        /// </summary>
        public static int ResolvePanelsPerString(int drawingPanelsInSequence, int settingsStringLength)
        {
            // A positive drawing value wins even if the settings disagree; zero or a negative
            // value in both gives 12.
            if (drawingPanelsInSequence > 0) return drawingPanelsInSequence;
            if (settingsStringLength > 0) return settingsStringLength;
            return DefaultPanelsPerString;
        }

        /// <summary>
        /// Solves PVcase-style string assignment IN-PROCESS.
        /// </summary>
        /// <param name="panelGroups">
        /// Panel groups with X/Y centers populated.
        /// </param>
        /// <param name="l2Inverters">
        /// Active L2 snapshots with InsertPt + Number populated.
        /// </param>
        /// <param name="panelsPerString">
        /// Number of panels per tracker string. Use
        /// <see cref="ResolvePanelsPerString"/>(drawing, settings).
        /// </param>
        /// <returns>PvcaseSolveResult with assignment counts and per-L2 breakdown.</returns>
        public static PvcaseSolveResult Solve(
            IReadOnlyList<PanelGroupInputXY> panelGroups,
            IReadOnlyList<L2Snapshot> l2Inverters,
            int panelsPerString = DefaultPanelsPerString)
        {
            var stringsPerL2 = new Dictionary<int, int>();
            var result = new PvcaseSolveResult
            {
                StringsPerL2 = stringsPerL2,
            };

            // Null groups return empty counts. A non-positive string length is clamped to 1, so
            // each panel becomes its own string.
            if (panelGroups == null) return result;
            if (panelsPerString < 1) panelsPerString = 1;

            var l2List = new List<L2Snapshot>();
            if (l2Inverters != null)
            {
                foreach (var l2 in l2Inverters)
                {
                    // Skip L2s with invalid numbers.
                    if (l2.Number > 0) l2List.Add(l2);
                }
            }

            bool hasInverters = l2List.Count > 0;

            // Per-L2 running string counters — start at 0 so the first string on any L2 gets number 1.
            var l2StringCounters = new Dictionary<int, int>();

            // Step 1: order each group by row/col; groups are processed in the given order.
            foreach (var group in panelGroups)
            {
                if (group == null || group.Panels == null) continue;

                // Ordering is only within a group. Strings never span groups, so each group's last
                // string may be short.
                var flatGroup = group.Panels
                    .Where(p => p != null)
                    .OrderBy(p => p.RowIndex)
                    .ThenBy(p => p.ColIndex)
                    .ToList();

                // Step 2: Walk in fixed sequences of PanelsPerString.
                for (int start = 0; start < flatGroup.Count; start += panelsPerString)
                {
                    int end = start + panelsPerString;
                    if (end > flatGroup.Count) end = flatGroup.Count;

                    // Step 3: Mean center of this sequence.
                    double sumX = 0, sumY = 0;
                    for (int i = start; i < end; i++)
                    {
                        sumX += flatGroup[i].Center.X;
                        sumY += flatGroup[i].Center.Y;
                    }
                    int seqLen = end - start;
                    // seqLen is at least 1 because start < Count, so this never divides by zero.
                    var meanXY = new XY(sumX / seqLen, sumY / seqLen);

                    // Step 4: Nearest L2.
                    int assignedL2 = hasInverters
                        ? NearestL2(meanXY, l2List)
                        : 1;

                    // Step 5: Increment that L2's counter → first string on any L2 gets number 1.
                    if (!l2StringCounters.TryGetValue(assignedL2, out int count))
                        count = 0;
                    count++;
                    l2StringCounters[assignedL2] = count;

                    // Assign string number to all panels in this sequence.
                    for (int i = start; i < end; i++)
                    {
                        flatGroup[i].L2Number = assignedL2;
                        // Numbering continues across groups for the same L2. For example, L2 3
                        // receiving two strings from group A and one from group B numbers them 1,
                        // 2, 3.
                        flatGroup[i].StringNumber = count;  // 1-indexed per L2
                        result.PanelsAssigned++;
                    }

                    result.StringsCreated++;

                    // Accumulate per-L2 string count for result.
                    stringsPerL2.TryGetValue(assignedL2, out int existing);
                    stringsPerL2[assignedL2] = existing + 1;
                }
            }

            return result;
        }

        /// <summary>Returns the L2 number of the L2 closest (Euclidean XY) to the given point.</summary>
        private static int NearestL2(XY point, List<L2Snapshot> l2List)
        {
            double bestDistSq = double.MaxValue;
            // On equal distances the first in list order wins, because the comparison is strict.
            // The caller guarantees the list is non-empty.
            int bestNumber = l2List[0].Number;
            for (int i = 0; i < l2List.Count; i++)
            {
                double dx = point.X - l2List[i].InsertPt.X;
                double dy = point.Y - l2List[i].InsertPt.Y;
                double distSq = dx * dx + dy * dy;
                if (distSq < bestDistSq)
                {
                    bestDistSq = distSq;
                    bestNumber = l2List[i].Number;
                }
            }
            return bestNumber;
        }
    }
}
