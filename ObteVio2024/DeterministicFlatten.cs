using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio {

    /// <summary>
    /// Deterministically flattens a list of dictionaries into a single list of values.
    /// Used to ensure electrical sizing is independent of dictionary iteration order.
    /// </summary>
    public static class DeterministicFlatten {
        /// <summary>
        /// Flattens dictionaries in list order, and within each dictionary, sorts keys ordinal ascending
        /// before emitting values. This guarantees reproducible output regardless of insertion order.
        /// </summary>
        public static List<TValue> Flatten<TValue>(IList<Dictionary<string, TValue>> keyedDictionaries) {
            var result = new List<TValue>();
            // A null list gives an empty result instead of throwing.
            if (keyedDictionaries == null) return result;

            foreach (var dict in keyedDictionaries) {
                // A null dictionary is skipped and does not shift the order of the others.
                if (dict == null) continue;
                // Ordinal ordering does not depend on culture, so the same keys give the same
                // order on every machine; for example "B" sorts before "a".
                foreach (var key in dict.Keys.OrderBy(k => k, StringComparer.Ordinal)) {
                    result.Add(dict[key]);
                }
            }

            return result;
        }
    }
}
