/*
 * Reduces a set of electrical zones to one inverter target. ZoneSignature turns the zones into an
 * order-independent string. The six-argument ProjectTarget returns a stored allocation only while
 * its string count and that signature still match; otherwise it sums the positive per-zone counts,
 * then falls back. The shorter overloads pass no signature, so they always take the
 * sum-or-fallback path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ObteVio
{
    public static class InverterTargetCount
    {
        // Canonical zone signature, not Object.ToString() and not a bare boolean.
        // Zone order and panel-handle order do not change it; any field edit does.
        public static string ZoneSignature(IEnumerable<ElectricalZone> zones)
        {
            var records = new List<string>();
            // A null sequence yields an empty signature, and null zones leave no record.
            foreach (var zone in zones ?? Enumerable.Empty<ElectricalZone>())
            {
                if (zone == null) continue;
                var fields = new[] { zone.Name, zone.StringSizerInputLabel, zone.StringSizerOutputLabel,
                    zone.InverterModelName, zone.InverterModelNameB, zone.ModuleName, zone.OptimizerModelName,
                    zone.InverterCountA.ToString(CultureInfo.InvariantCulture), zone.InverterCountB.ToString(CultureInfo.InvariantCulture),
                    zone.PanelsInSequence.ToString(CultureInfo.InvariantCulture), zone.PanelsInSequenceB.ToString(CultureInfo.InvariantCulture),
                    zone.BoundaryHandle }
                    .Concat((zone.PanelHandles ?? new List<string>()).OrderBy(h => h, StringComparer.Ordinal));
                // Length-delimited records make labels/handles containing separators unambiguous.
                var record = new StringBuilder();
                foreach (var field in fields)
                {
                    // A null field and an empty field both encode as "0:", so the signature does
                    // not tell them apart.
                    string value = field ?? "";
                    // Each value gets its length as a prefix. "AB" then "C" gives "2:AB1:C", while
                    // "A" then "BC" gives "1:A2:BC", so the two records differ.
                    record.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value);
                }
                records.Add(record.ToString());
            }
            // Sorting the records ordinally before joining makes the result independent of zone
            // order.
            return string.Join("|", records.OrderBy(record => record, StringComparer.Ordinal));
        }

        // The sole projection for displays, dialog seeds, and estimates. A settings allocation is live only
        // for dimensions it recorded AND for the exact zone signature captured when it was stored.
        public static int ProjectTarget(IEnumerable<ElectricalZone> zones, int fallback)
            => ProjectTarget(zones, fallback, null, null, 0);
        public static int ProjectTarget(
            IEnumerable<ElectricalZone> zones, int fallback,
            int? allocatedInverters, int? allocatedStrings, int currentStrings)
            => ProjectTarget(zones, fallback, allocatedInverters, allocatedStrings, currentStrings, null);
        public static int ProjectTarget(
            IEnumerable<ElectricalZone> zones, int fallback,
            int? allocatedInverters, int? allocatedStrings, int currentStrings,
            string allocatedSignature)
        {
            // The zones are materialized once because they are read twice, once for the signature
            // and once for the sum.
            var list = zones == null ? null : zones.ToList();
            if (allocatedInverters.HasValue && allocatedInverters.Value > 0
                && allocatedStrings.HasValue && allocatedStrings.Value == currentStrings && currentStrings > 0
                && !string.IsNullOrEmpty(allocatedSignature)
                && string.Equals(allocatedSignature, ZoneSignature(list), StringComparison.Ordinal))
                return allocatedInverters.Value;
            int sum = 0;
            if (list != null) foreach (var z in list) if (z != null && z.InverterCount > 0) sum += z.InverterCount;
            // Counts of 3, 0 and 2 give 5. When no zone has a positive count, a negative fallback
            // such as -1 yields 0.
            return sum > 0 ? sum : Math.Max(0, fallback);
        }
    }
}
