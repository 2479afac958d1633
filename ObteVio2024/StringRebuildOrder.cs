using System;
using System.Collections.Generic;

namespace ObteVio
{
    public static class StringRebuildOrder
    {
        /// <summary>Pure ordering decision: prefer the persisted <c>CHAIN_ORDER</c> ONLY
        /// when it is a valid bijection -- the same length as the positional match, ALL
        /// DISTINCT non-blank ids, and covering every matched id. Otherwise fall back to
        /// the positional match. A null/empty/different-length stored set, or one with
        /// duplicates, is rejected.</summary>
        public static List<string> Choose(IReadOnlyList<string> stored, List<string> matched)
        {
            // Null passes through so the caller sees the failed match instead of a stored order.
            if (matched == null) return null;   // position match failed -> caller's own checks
            if (stored == null || stored.Count == 0 || stored.Count != matched.Count)
                return matched;
            var distinct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string s in stored)
            {
                // Any blank or repeated stored id, compared case-insensitively, rejects the whole
                // stored order.
                if (string.IsNullOrWhiteSpace(s) || !distinct.Add(s)) return matched; // dup/blank -> reject
            }
            // Equal counts plus distinct stored ids mean full coverage proves stored is a
            // permutation of matched.
            foreach (string m in matched)
                if (!distinct.Contains(m)) return matched;              // coverage gap -> reject
            // A copy is returned so later changes to it do not alter the stored list.
            return new List<string>(stored);                            // valid bijection
        }
    }
}
