/*
 * Splits strings into combiner groups. Strings are bucketed by L2Number and the L2 numbers are
 * handled in ascending order. Each L2's strings are put into a single walk order, cut greedily
 * into groups of up to TargetInputs, and then the undersized last group is repaired. The walk and
 * the row-change cuts read RowIndex and ColIndexMin, such as those StringRowInference.InferRows
 * assigns. The walk order depends on whether a location is supplied for that L2.
 */
using System;
using System.Collections.Generic;

namespace ObteVio.CombinerPlacement
{
    public static class StringPartitioner
    {
        /// <summary>
        /// Passes no L2 locations, so every L2 falls back to plain row-then-column ordering.
        /// </summary>
        public static List<CombinerGroup> Partition(
            IReadOnlyList<StringSummary> allStrings,
            CombinerPlacementOptions options)
        {
            return Partition(allStrings, options, null);
        }

        public static List<CombinerGroup> Partition(
            IReadOnlyList<StringSummary> allStrings,
            CombinerPlacementOptions options,
            IReadOnlyDictionary<int, XY> l2Locations)
        {
            if (allStrings == null) throw new ArgumentNullException("allStrings");
            if (options == null) throw new ArgumentNullException("options");
            // Checked before any grouping; the greedy pass relies on TargetInputs being above 0
            // and on MinInputs ≤ TargetInputs ≤ MaxInputs.
            ValidateOptions(options);

            // Null entries are dropped, and each bucket keeps the input order of its strings; the
            // walk order re-sorts them later.
            var byL2 = new Dictionary<int, List<StringSummary>>();
            for (int i = 0; i < allStrings.Count; i++)
            {
                var s = allStrings[i];
                if (s == null) continue;
                if (!byL2.TryGetValue(s.L2Number, out var bucket))
                {
                    bucket = new List<StringSummary>();
                    byL2[s.L2Number] = bucket;
                }
                bucket.Add(s);
            }

            var l2Numbers = new List<int>(byL2.Keys);
            // The output lists groups by ascending L2 number, whatever order the input strings
            // came in.
            l2Numbers.Sort();

            var groups = new List<CombinerGroup>();
            for (int i = 0; i < l2Numbers.Count; i++)
            {
                int l2 = l2Numbers[i];
                // The (0,0) value exists only as an out target for TryGetValue; it is ignored when
                // hasPoint is false.
                var point = new XY(0, 0);
                bool hasPoint = l2Locations != null && l2Locations.TryGetValue(l2, out point);
                var perL2 = PartitionOneL2(l2, byL2[l2], options, hasPoint, point);
                for (int j = 0; j < perL2.Count; j++) groups.Add(perL2[j]);
            }
            return groups;
        }

        /// <summary>
        /// Same as the full overload with no L2 location, which gives the row-then-column order.
        /// </summary>
        internal static List<CombinerGroup> PartitionOneL2(
            int l2Number,
            List<StringSummary> strings,
            CombinerPlacementOptions options)
        {
            return PartitionOneL2(l2Number, strings, options, false, new XY(0, 0));
        }

        internal static List<CombinerGroup> PartitionOneL2(
            int l2Number,
            List<StringSummary> strings,
            CombinerPlacementOptions options,
            bool hasL2Location,
            XY l2Location)
        {
            // All grouping below follows this order, so strings that are adjacent in the walk end
            // up in the same group.
            List<StringSummary> ordered = BuildLinearWalkOrder(strings, hasL2Location, l2Location);

            List<CombinerGroup> groups = new List<CombinerGroup>();
            var current = new CombinerGroup { L2Number = l2Number };

            for (int i = 0; i < ordered.Count; i++)
            {
                var s = ordered[i];
                bool shouldSplit = false;
                // The check runs before adding s, so no group grows past TargetInputs. For
                // example, with Target 12 and Min 8, a group of 9 splits when the next string is
                // in a new row, but a group of 7 absorbs it. The int.MinValue test stops an unset
                // LastRowIndex from counting as a row change.
                if (current.Strings.Count >= options.TargetInputs)
                    shouldSplit = true;
                else if (current.Strings.Count >= options.MinInputs
                         && current.LastRowIndex != int.MinValue
                         && s.RowIndex != current.LastRowIndex)
                    shouldSplit = true;

                if (shouldSplit)
                {
                    groups.Add(current);
                    current = new CombinerGroup { L2Number = l2Number };
                }
                current.Strings.Add(s);
                current.LastRowIndex = s.RowIndex;
            }
            // The open group is only added if it holds strings, so an empty input yields no
            // groups.
            if (current.Strings.Count > 0)
                groups.Add(current);

            // Undersize rebalance: merge into the previous group when it fits, otherwise borrow from it.
            if (groups.Count >= 2)
            {
                var last = groups[groups.Count - 1];
                if (last.Strings.Count < options.MinInputs)
                {
                    var prev = groups[groups.Count - 2];
                    int combined = last.Strings.Count + prev.Strings.Count;
                    // Merging may reach MaxInputs only when AllowRebalanceAboveTarget is set;
                    // otherwise TargetInputs caps the merged group.
                    int space = options.AllowRebalanceAboveTarget ? options.MaxInputs : options.TargetInputs;
                    if (combined <= space)
                    {
                        for (int i = 0; i < last.Strings.Count; i++)
                            prev.Strings.Add(last.Strings[i]);
                        prev.LastRowIndex = last.LastRowIndex;
                        groups.RemoveAt(groups.Count - 1);
                    }
                    else
                    {
                        // Strings move from prev's tail to the front of last, which keeps walk
                        // order. Neither group is pushed below MinInputs. For example, with Min 8
                        // and groups of 12 and 3, this stops at 8 and 7, so last can stay
                        // undersized.
                        while (last.Strings.Count < options.MinInputs
                               && prev.Strings.Count > options.MinInputs)
                        {
                            int idx = prev.Strings.Count - 1;
                            var moved = prev.Strings[idx];
                            prev.Strings.RemoveAt(idx);
                            last.Strings.Insert(0, moved);
                        }
                    }
                }
            }
            return groups;
        }

        private static List<StringSummary> BuildLinearWalkOrder(
            List<StringSummary> strings,
            bool hasL2Location,
            XY l2Location)
        {
            var ordered = new List<StringSummary>();
            if (strings == null || strings.Count == 0) return ordered;
            // Without an L2 location, the walk is rows in ascending RowIndex, each read by column
            // and then by string number.
            if (!hasL2Location)
            {
                ordered.AddRange(strings);
                ordered.Sort(CompareRowThenColumn);
                return ordered;
            }

            var rows = new Dictionary<int, List<StringSummary>>();
            for (int i = 0; i < strings.Count; i++)
            {
                var s = strings[i];
                if (s == null) continue;
                if (!rows.TryGetValue(s.RowIndex, out var bucket))
                {
                    bucket = new List<StringSummary>();
                    rows[s.RowIndex] = bucket;
                }
                bucket.Add(s);
            }

            var rowInfos = new List<RowWalkInfo>();
            foreach (var kv in rows)
            {
                var rowStrings = kv.Value;
                // Rows come from dictionary enumeration in arbitrary order; the row sort below
                // fixes the final order.
                rowStrings.Sort(CompareColumnThenString);

                // Walk in from whichever end is nearer the L2.
                if (rowStrings.Count > 1
                    && DistanceToString(rowStrings[rowStrings.Count - 1], l2Location)
                       < DistanceToString(rowStrings[0], l2Location))
                {
                    rowStrings.Reverse();
                }

                // A row's rank is set by its closest string, not by its first one.
                double nearestDistance = double.MaxValue;
                for (int i = 0; i < rowStrings.Count; i++)
                {
                    double d = DistanceToString(rowStrings[i], l2Location);
                    if (d < nearestDistance) nearestDistance = d;
                }
                rowInfos.Add(new RowWalkInfo
                {
                    RowIndex = kv.Key,
                    NearestDistance = nearestDistance,
                    Strings = rowStrings
                });
            }

            // Rows nearer the L2 come first. Equal distances fall back to RowIndex, and row
            // indices are unique here, so the order is fully determined.
            rowInfos.Sort(delegate(RowWalkInfo a, RowWalkInfo b)
            {
                int c = a.NearestDistance.CompareTo(b.NearestDistance);
                if (c != 0) return c;
                return a.RowIndex.CompareTo(b.RowIndex);
            });

            for (int i = 0; i < rowInfos.Count; i++)
                ordered.AddRange(rowInfos[i].Strings);

            return ordered;
        }

        private sealed class RowWalkInfo
        {
            public int RowIndex;
            public double NearestDistance;
            public List<StringSummary> Strings;
        }

        // Orders by row, then by ColIndexMin, then by StringNumber.
        private static int CompareRowThenColumn(StringSummary a, StringSummary b)
        {
            int c = a.RowIndex.CompareTo(b.RowIndex);
            if (c != 0) return c;
            return CompareColumnThenString(a, b);
        }

        private static int CompareColumnThenString(StringSummary a, StringSummary b)
        {
            int c = a.ColIndexMin.CompareTo(b.ColIndexMin);
            if (c != 0) return c;
            return a.StringNumber.CompareTo(b.StringNumber);
        }

        /// <summary>
        /// Uses the smallest of the centroid and endpoint distances, so a long string counts as
        /// near when either end is near.
        /// </summary>
        private static double DistanceToString(StringSummary s, XY point)
        {
            if (s == null) return double.MaxValue;
            double best = s.Centroid.DistanceTo(point);
            double d = s.EndpointA.DistanceTo(point);
            if (d < best) best = d;
            d = s.EndpointB.DistanceTo(point);
            if (d < best) best = d;
            return best;
        }

        /// <summary>
        /// Together these enforce 0 ≤ MinInputs ≤ TargetInputs ≤ MaxInputs and TargetInputs &gt; 0.
        /// </summary>
        private static void ValidateOptions(CombinerPlacementOptions o)
        {
            if (o.TargetInputs <= 0) throw new ArgumentException("TargetInputs must be > 0", "options");
            if (o.MinInputs < 0) throw new ArgumentException("MinInputs must be ≥ 0", "options");
            if (o.MaxInputs < o.TargetInputs)
                throw new ArgumentException("MaxInputs must be ≥ TargetInputs", "options");
            if (o.MinInputs > o.TargetInputs)
                throw new ArgumentException("MinInputs must be ≤ TargetInputs", "options");
        }
    }
}
