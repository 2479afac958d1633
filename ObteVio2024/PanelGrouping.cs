using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Set operations over panel handle lists used when building panel groups.
    /// Handles are compared case-insensitively and keep the order of their first occurrence.
    /// </summary>
    public static class PanelGrouping
    {
        /// <summary>Runs <paramref name="selector"/> over the given zones and panel handles.</summary>
        public static List<string> RunSelector(IPanelSelector selector, IReadOnlyList<ElectricalZone> zones,
            IReadOnlyList<string> allPanelHandles)
        {
            if (selector == null) throw new ArgumentNullException(nameof(selector));
            return selector.Select(zones, allPanelHandles);
        }

        /// <summary>All distinct, non-empty handles of the given lists; null lists are skipped.</summary>
        public static List<string> UnionHandles(params IReadOnlyList<string>[] handleLists)
        {
            // Case-insensitive set, so "ab" and "AB" count as one handle and only the first
            // spelling seen is kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            // A null params array gives an empty list rather than throwing.
            if (handleLists == null) return result;
            foreach (var list in handleLists)
            {
                if (list == null) continue;
                foreach (var handle in list)
                {
                    // Add returns false for a repeat, so the output order follows the first
                    // occurrence across all lists in turn.
                    if (!string.IsNullOrEmpty(handle) && seen.Add(handle))
                        result.Add(handle);
                }
            }
            return result;
        }

        /// <summary>
        /// The non-empty handles of the first list that occur in every other non-null list.
        /// </summary>
        public static List<string> IntersectHandles(params IReadOnlyList<string>[] handleLists)
        {
            if (handleLists == null || handleLists.Length == 0) return new List<string>();
            var first = handleLists[0];
            // An empty or null first list ends the search, since every result must come from it.
            if (first == null || first.Count == 0) return new List<string>();

            // Null lists after the first are ignored rather than emptying the result; with no
            // other lists, every non-empty handle of the first is returned.
            var others = handleLists.Skip(1)
                .Where(l => l != null)
                .Select(l => new HashSet<string>(l, StringComparer.OrdinalIgnoreCase))
                .ToList();

            var result = new List<string>();
            foreach (var handle in first)
            {
                // Repeats within the first list are not removed here, so a handle listed twice
                // there comes out twice.
                if (!string.IsNullOrEmpty(handle) && others.All(s => s.Contains(handle)))
                    result.Add(handle);
            }
            return result;
        }
    }
}
