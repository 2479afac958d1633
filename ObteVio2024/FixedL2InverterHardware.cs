/*
 * Holds the hardware record for one fixed L2 inverter block and a tally of many such records, and
 * turns the tally into a one-line status message. The summary's counts are filled in by a caller,
 * such as FixedL2InverterMetadata.Summarize. FormatStatusText only reads them. It names the two
 * most common models, lumps the rest together as "other", and appends the total AC power.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObteVio
{
    public sealed class FixedL2InverterHardware
    {
        public bool IsFixedL2 { get; set; }
        public string? SourceBlockName { get; set; }
        public string? ModelName { get; set; }
        public double AcKw { get; set; }
        public int MatchScore { get; set; }
    }

    public sealed class FixedL2InverterHardwareSummary
    {
        public int FixedL2Count { get; set; }
        public int RecognizedCount { get; set; }
        public int UnrecognizedCount { get; set; }
        public int ConfiguredFallbackCount { get; set; }
        public double TotalAcKw { get; set; }
        /// <summary>
        /// The comparer is case-insensitive, so "ABC-100" and "abc-100" share one count.
        /// </summary>
        public Dictionary<string, int> ModelCounts { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public string FormatStatusText()
        {
            // With no recognized block or no positive total power, the message reports only the
            // unrecognized blocks, or is empty when there are none.
            if (RecognizedCount <= 0 || TotalAcKw <= 0)
            {
                if (UnrecognizedCount > 0)
                {
                    string count = UnrecognizedCount == 1
                        ? "1 unrecognized fixed L2 inverter block"
                        : UnrecognizedCount.ToString(CultureInfo.InvariantCulture) + " unrecognized fixed L2 inverter blocks";
                    return "L2 hardware: " + count + "; confirm L2 inverter selection.";
                }

                return "";
            }

            // Both queries sort the same way, so the two labels and the "other" remainder never
            // overlap, and ties go to the name. For example, counts {A:5, B:3, C:2, D:1} give "5
            // A, 3 B, 3 other".
            var labels = ModelCounts
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Take(2)
                .Select(kv => kv.Value.ToString() + " " + kv.Key)
                .ToList();

            int remaining = ModelCounts
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Skip(2)
                .Sum(kv => kv.Value);
            if (remaining > 0)
            {
                labels.Add(remaining.ToString() + " other");
            }

            // 2500 kW prints as "2.50 MWac", and 750.4 kW prints as "750 kWac".
            string totalText = TotalAcKw >= 1000
                ? (TotalAcKw / 1000.0).ToString("F2", CultureInfo.InvariantCulture) + " MWac"
                : TotalAcKw.ToString("F0", CultureInfo.InvariantCulture) + " kWac";
            string text = "L2 hardware: " + string.Join(", ", labels) + " = " + totalText;
            if (UnrecognizedCount > 0)
            {
                text += string.Format(" ({0} unrecognized)", UnrecognizedCount);
            }
            if (ConfiguredFallbackCount > 0)
            {
                text += string.Format(" ({0} from configured L2 selection)", ConfiguredFallbackCount);
            }
            return text + ".";
        }
    }
}
