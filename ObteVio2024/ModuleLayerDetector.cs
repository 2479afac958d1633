/*
 * Picks one layer name from a sequence by counting how often each usable name appears, returning
 * the most frequent one or null when no name remains.
 */
using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Chooses the installation layer that identifies module geometry.
    /// </summary>
    public static class ModuleLayerDetector
    {
        /// <summary>
        /// Ignores reserved and LEAF-prefixed layers and selects the most frequent remaining layer.
        /// </summary>
        public static string Choose(IEnumerable<string> candidateLayers)
        {
            if (candidateLayers == null) throw new ArgumentNullException("candidateLayers");
            // Reserved names match ignoring case, but counting is case-sensitive, so names
            // differing only in case are tallied apart.
            var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "0", "Defpoints", "Panel Group", "String", "Inverter", "Optimizers" };
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string layer in candidateLayers)
            {
                if (string.IsNullOrWhiteSpace(layer) || reserved.Contains(layer)) continue;
                if (layer.StartsWith("LEAF-", StringComparison.OrdinalIgnoreCase)) continue;
                int count;
                counts.TryGetValue(layer, out count);
                counts[layer] = count + 1;
            }

            string selected = null;
            int selectedCount = 0;
            foreach (var item in counts)
            {
                // Ties go to the name that sorts first by ordinal comparison, so the result does
                // not depend on dictionary enumeration order.
                if (item.Value > selectedCount
                    || (item.Value == selectedCount
                        && StringComparer.Ordinal.Compare(item.Key, selected) < 0))
                {
                    selected = item.Key;
                    selectedCount = item.Value;
                }
            }
            return selected;
        }
    }
}
