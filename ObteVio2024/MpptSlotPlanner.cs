/*
 * Assigns each string an input slot so that every MPPT carries strings of one length. Strings are
 * grouped by length, and a bounded depth-first search picks how many MPPTs each group spans. The
 * chosen counts then become consecutive MPPT blocks. Any case the search can't satisfy returns
 * plain sequential slots with the fallback flag set.
 */
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Plan an inverter's string slots so strings of one length share an MPPT.
    /// Every allocation preserves the Leaf MPPT/input ordering and capacity model.
    /// </summary>
    public static class MpptSlotPlanner
    {
        /// <summary>
        /// Upper bound on evaluated allocations. An exhausted search reports fallback
        /// without returning a partial "best" plan.
        /// </summary>
        private const int AllocationLimit = 100000;

        /// <summary>
        /// Return 1-based slot numbers in the efficient fill order. When no all-or-nothing
        /// allocation exists, the inverter's ordinary sequential slots are returned and
        /// <paramref name="mixedFallback"/> is true.
        /// </summary>
        public static int[] Plan(IReadOnlyList<int> stringLengths, int numMppt, int inputsPerMppt, out bool mixedFallback)
        {
            // Sequential slots 1..count are the result for every rejected case.
            var count = stringLengths?.Count ?? 0;
            var sequential = new int[count];
            for (int i = 0; i < count; i++)
            {
                sequential[i] = i + 1;
            }

            // Starts true so each early return reports fallback; a null list yields an empty array
            // flagged as fallback. The long product keeps the capacity check from overflowing int.
            mixedFallback = true;
            if (stringLengths == null
                || numMppt < 1
                || inputsPerMppt < 1
                || count > (long)numMppt * inputsPerMppt)
            {
                return sequential;
            }

            // An empty list is a valid plan, not a fallback.
            if (count == 0)
            {
                mixedFallback = false;
                return sequential;
            }

            // Entries retain distinct-length first appearance; strings inside each length
            // keep original string order.
            var groups = new List<List<int>>();
            var lengthToGroup = new Dictionary<int, int>();
            for (int index = 0; index < count; index++)
            {
                if (!lengthToGroup.TryGetValue(stringLengths[index], out var groupIndex))
                {
                    groupIndex = groups.Count;
                    lengthToGroup.Add(stringLengths[index], groupIndex);
                    groups.Add(new List<int>());
                }
                groups[groupIndex].Add(index);
            }

            // Each distinct length needs its own MPPT, so more lengths than MPPTs can't be kept
            // apart.
            if (groups.Count > numMppt)
            {
                return sequential;
            }

            // Every MPPT used holds at least one string, so no more MPPTs than strings can be
            // used.
            var available = System.Math.Min(numMppt, count);
            var minimumSuffix = new int[groups.Count + 1];
            for (int i = groups.Count - 1; i >= 0; i--)
            {
                // Holds the fewest MPPTs needed by groups i onward, ceil(size / inputsPerMppt) per
                // group; sizes 5 and 2 with two inputs give 3 + 1 = 4.
                minimumSuffix[i] = minimumSuffix[i + 1]
                    + 1 + (groups[i].Count - 1) / inputsPerMppt;
            }

            if (minimumSuffix[0] > available)
            {
                return sequential;
            }

            var allocation = new int[groups.Count];
            int[] best = null;
            var bestSpread = int.MaxValue;
            var bestUsed = -1;
            var visited = 0;
            var exceeded = false;

            void Search(int group, int used, int smallest, int largest)
            {
                if (exceeded) return;

                if (group == groups.Count)
                {
                    visited++;
                    if (visited > AllocationLimit)
                    {
                        exceeded = true;
                        return;
                    }

                    var spread = largest - smallest;
                    // Prefers the most even split, then the one using more MPPTs.
                    if (spread < bestSpread || (spread == bestSpread && used > bestUsed))
                    {
                        bestSpread = spread;
                        bestUsed = used;
                        best = (int[])allocation.Clone();
                    }
                    return;
                }

                var groupCount = groups[group].Count;
                // The upper bound leaves room for the later groups' minimums, and the lower bound
                // keeps each part within inputsPerMppt. With sizes 5 and 2, two inputs and four
                // MPPTs, group 0 must take 3 and group 1 must take 1, for a spread of 2 - 1 = 1.
                var maximum = System.Math.Min(groupCount, available - used - minimumSuffix[group + 1]);
                var minimum = 1 + (groupCount - 1) / inputsPerMppt;
                for (int k = minimum; k <= maximum; k++)
                {
                    allocation[group] = k;
                    // groupCount / k is the smallest part, and 1 + (groupCount - 1) / k, its
                    // ceiling, is the largest.
                    Search(group + 1, used + k,
                        System.Math.Min(smallest, groupCount / k),
                        System.Math.Max(largest, 1 + (groupCount - 1) / k));
                    if (exceeded) return;
                }
            }

            Search(0, 0, int.MaxValue, 0);
            // An exhausted search returns sequential slots even if a plan was already found.
            if (exceeded || best == null)
            {
                return sequential;
            }

            var slots = new int[count];
            var nextMppt = 0;
            for (int group = 0; group < groups.Count; group++)
            {
                var members = groups[group].Count;
                var parts = best[group];
                var cursor = 0;
                for (int part = 0; part < parts; part++)
                {
                    // Earlier parts take the remainder, so 5 strings over 3 MPPTs split 2, 2, 1.
                    // With two inputs they get slots 1 to 5, and the next group starts at slot 7.
                    var partSize = members / parts + (part < members % parts ? 1 : 0);
                    for (int slot = 1; slot <= partSize; slot++)
                    {
                        // sizes >= 1, so the sum is required to equal count.
                        slots[groups[group][cursor++]] = nextMppt * inputsPerMppt + slot;
                    }
                    nextMppt++;
                }
            }

            mixedFallback = false;
            return slots;
        }
    }
}
