using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObteVio.Pvcase;

namespace ObteVio.Palette.Steps.PvcaseParity
{
    /// <summary>
    /// Status-line text of the PVcase parity steps for layer counts and setback compliance.
    /// (Written for the build: the road and fence steps use it and no file defines it.)
    /// </summary>
    internal static class PvcaseParityLayerStatusText
    {
        /// <summary>
        /// The largest counts first as "12 LEAF-ROAD, 3 C-ROAD-CNTR"; beyond the first
        /// <paramref name="max"/> layers the rest is summed as "+N more layer(s)".
        /// </summary>
        public static string FormatTopLayerCounts(IDictionary<string, int> counts, int max)
        {
            var shown = (counts ?? new Dictionary<string, int>())
                .Where(kv => kv.Value > 0)
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (shown.Count == 0) return "none";
            int take = Math.Max(1, max);
            string text = string.Join(", ", shown.Take(take).Select(kv => kv.Value.ToString(CultureInfo.InvariantCulture) + " " + kv.Key));
            if (shown.Count > take)
                text += ", +" + (shown.Count - take).ToString(CultureInfo.InvariantCulture) + " more layer(s)";
            return text;
        }

        /// <summary>"Label: 2 A, 0 B, 1 C." with every named layer listed, absent ones as 0.</summary>
        public static string FormatCounts(string label, IDictionary<string, int> counts, IEnumerable<string> layers)
        {
            var parts = new List<string>();
            foreach (string layer in layers ?? Enumerable.Empty<string>())
            {
                int n = 0;
                if (counts != null && layer != null) counts.TryGetValue(layer, out n);
                parts.Add(n.ToString(CultureInfo.InvariantCulture) + " " + layer);
            }
            return label + ": " + (parts.Count == 0 ? "none" : string.Join(", ", parts)) + ".";
        }

        /// <summary>The compliance sentence, or an empty string when no setback outline exists to check against.</summary>
        public static string FormatSetbackCompliance(SetbackComplianceResult compliance, string subjectPlural)
        {
            if (compliance == null || !compliance.HasSetbacks) return "";
            return compliance.FormatStatus(subjectPlural);
        }
    }
}
