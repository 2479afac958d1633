/*
 * Derives the summary facts for a project export from raw counts and lengths: panel totals, module
 * Pmax, DC kilowatts, a project label, and conductor rows and text. Each method is a static
 * function of its arguments only, with no shared state. The outputs line up with later inputs: a
 * panel count and a Pmax feed DcKw, whose value ProjectLabel formats. WireRows calls WireSizeText
 * for every row label, and PredominantGauge applies the same gauge filtering and ordering as
 * WireRows but returns only the top name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObteVio
{
    internal static class ReoptProjectFacts
    {
        /// <summary>
        /// Reference point for IsAutoCadDefaultLocation, which matches only when latitude and
        /// longitude both lie within 0.000001 of these values.
        /// </summary>
        internal const double AutoCadDefaultLatitude = 37.795;
        internal const double AutoCadDefaultLongitude = -122.394;

        /// <summary>
        /// Sums the panel count of each string once. A "-" cable label is
        /// treated as no label, so such rows always contribute. Only a
        /// non-blank cable label that belongs to an already-counted string
        /// collapses a repeated row. Returns the panel total; counted
        /// strings and skipped (unparsable, non-positive or overflowing)
        /// rows go to the out parameters.
        /// </summary>
        internal static int CountPanelsOncePerString(
            IEnumerable<KeyValuePair<string, string>> stringCables,
            out int strings,
            out int skipped)
        {
            // The out values are set before the null check so they are defined on every return;
            // null input yields total 0, strings 0 and skipped 0.
            strings = 0;
            skipped = 0;
            int total = 0;
            // Ordinal comparison, so "S1" and "s1" count as two different strings.
            HashSet<string> countedCables = new HashSet<string>(StringComparer.Ordinal);
            if (stringCables == null)
            {
                return 0;
            }

            // Example: rows ("A","10"), ("A","10"), ("-","5"), ("B","x") give total 15 and strings
            // 2. The second A row is dropped, the "-" row always counts, and skipped is 1 for the
            // unparsable "x".
            foreach (KeyValuePair<string, string> pair in stringCables)
            {
                // Trimming makes " A " and "A" the same string; a null key stays null and never
                // takes part in duplicate checks.
                string cable = pair.Key == null ? null : pair.Key.Trim();
                if (cable == "-")
                {
                    cable = null;
                }
                int count;
                // The count is parsed before the duplicate check. A repeated cable row with a bad
                // count therefore raises skipped, while a repeated row with a valid count is
                // dropped without being counted as skipped.
                if (!int.TryParse(
                        pair.Value,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out count)
                    || count <= 0)
                {
                    skipped++;
                    continue;
                }
                if (!string.IsNullOrEmpty(cable) && countedCables.Contains(cable))
                {
                    continue;
                }
                // Written as a subtraction so the test itself cannot overflow. With total
                // 2,147,483,000, a count of 1,000 fails the test and the row is skipped.
                if (count > int.MaxValue - total)
                {
                    skipped++;
                    continue;
                }
                // A cable is recorded only after its row passes every check. If the first row for
                // a cable was skipped, a later row with the same cable can still be counted.
                if (!string.IsNullOrEmpty(cable))
                {
                    countedCables.Add(cable);
                }
                total += count;
                strings++;
            }
            return total;
        }

        /// <summary>
        /// Module Pmax for the nameplate DC size, with a tag recording its
        /// provenance.
        /// Precedence: module-catalog Pmax, ELSE settings Pmax, ELSE
        /// Imp x Vmp estimate, ELSE (0, "none").
        /// </summary>
        internal static (double Pmax, string Source) ResolvePmax(
            double? catalogPmax,
            double? settingsPmp,
            double? imp,
            double? vmp)
        {
            // Lifted comparisons on a nullable are false for null and for NaN, so those inputs
            // fall through exactly as zero or negatives do.
            if (catalogPmax > 0.0 && !double.IsInfinity(catalogPmax.Value))
            {
                return (catalogPmax.Value, "module-catalog");
            }
            if (settingsPmp > 0.0 && !double.IsInfinity(settingsPmp.Value))
            {
                return (settingsPmp.Value, "settings-pmp");
            }
            if (imp > 0.0 && vmp > 0.0 && !double.IsInfinity(imp.Value)
                && !double.IsInfinity(vmp.Value))
            {
                // Example: catalog null, settings 0, Imp 9.5 and Vmp 40 give (380, "imp-x-vmp").
                double estimate = imp.Value * vmp.Value;
                // Two large finite inputs can multiply to Infinity; such an estimate falls through
                // to (0, "none").
                if (estimate > 0.0 && !double.IsInfinity(estimate))
                {
                    return (estimate, "imp-x-vmp");
                }
            }
            return (0.0, "none");
        }

        /// <summary>
        /// Export panel count: counted panels when positive, otherwise the
        /// settings count when positive, otherwise 0.
        /// </summary>
        internal static int PanelCountForForm(int countedPanels, int settingsPanels)
        {
            // Example: counted 0 and settings 24 give 24; counted 0 and settings -3 give 0.
            if (countedPanels > 0)
            {
                return countedPanels;
            }
            return settingsPanels > 0 ? settingsPanels : 0;
        }

        /// <summary>
        /// panels x pmaxW / 1000, guarded: a non-positive count or Pmax, or
        /// an overflowing product, yields 0 rather than NaN/Infinity.
        /// </summary>
        internal static double DcKw(int panels, double pmaxW)
        {
            // Writing !(pmaxW > 0.0) also rejects NaN, which a plain pmaxW <= 0.0 would let
            // through.
            if (panels <= 0 || !(pmaxW > 0.0) || double.IsInfinity(pmaxW))
            {
                return 0.0;
            }
            // Example: 24 panels at 400 W give 24 × 0.4 = 9.6 kW.
            double kw = panels * (pmaxW / 1000.0);
            return double.IsInfinity(kw) ? 0.0 : kw;
        }

        /// <summary>
        /// Builds text such as "9.6kW DC Rooftop at 40.1234, -105.5678". The "0.#" format rounds to
        /// one decimal and drops a trailing ".0", so 10.0 prints as "10kW DC". The design names are
        /// matched exactly and case-sensitively; any other value adds no suffix. Coordinates are
        /// appended only when both are present and finite, with four invariant-culture decimals.
        /// </summary>
        internal static string ProjectLabel(
            double dcKw,
            string installationDesign,
            double? latitude,
            double? longitude)
        {
            // Without this reset NaN or Infinity would be printed as symbols; after it the label
            // reads "0kW DC".
            if (double.IsNaN(dcKw) || double.IsInfinity(dcKw))
            {
                dcKw = 0.0;
            }
            string label = dcKw.ToString("0.#", CultureInfo.InvariantCulture) + "kW DC";
            if (installationDesign == "Ground")
            {
                label += " Ground Mount";
            }
            else if (installationDesign == "Roof")
            {
                label += " Rooftop";
            }
            if (latitude.HasValue && longitude.HasValue
                && !double.IsNaN(latitude.Value) && !double.IsInfinity(latitude.Value)
                && !double.IsNaN(longitude.Value) && !double.IsInfinity(longitude.Value))
            {
                label += string.Format(
                    CultureInfo.InvariantCulture,
                    " at {0:F4}, {1:F4}",
                    latitude.Value,
                    longitude.Value);
            }
            return label;
        }

        /// <summary>
        /// Returns the trimmed gauge name with the largest summed length, or null when nothing
        /// survives the filter. NaN lengths fail the "&gt;= 0" test and are dropped. Grouping is
        /// ordinal, so case variants stay separate, and ties go to the ordinally smaller name.
        /// Example: ("10 AWG",100), ("12 AWG",60), (" 10 AWG ",30) give "10 AWG" with 130.
        /// </summary>
        internal static string PredominantGauge(
            IEnumerable<KeyValuePair<string, double>> gaugeLengths)
        {
            if (gaugeLengths == null)
            {
                return null;
            }
            return gaugeLengths
                .Where(g => !string.IsNullOrWhiteSpace(g.Key)
                            && !string.Equals(g.Key.Trim(), "NA", StringComparison.OrdinalIgnoreCase)
                            && g.Value >= 0.0 && !double.IsInfinity(g.Value))
                .GroupBy(g => g.Key.Trim(), StringComparer.Ordinal)
                .Select(g => new { Gauge = g.Key, Length = g.Sum(v => v.Value) })
                .OrderByDescending(g => g.Length)
                .ThenBy(g => g.Gauge, StringComparer.Ordinal)
                .Select(g => g.Gauge)
                .FirstOrDefault();
        }

        /// <summary>
        /// Conductor rows for the export's "Wire sizes" strings: distinct
        /// gauges grouped by total length, overflow collapsed into a final
        /// "a + b" row, the gross-length remainder shown as Unsized, and an
        /// empty input summarized by the settings gauge.
        /// </summary>
        internal static IReadOnlyList<KeyValuePair<string, double>> WireRows(
            IEnumerable<KeyValuePair<string, double>> gaugeLengthsFt,
            double totalLengthFt,
            string settingsWireSize,
            int maxRows = 4)
        {
            // The overflow merge keeps maxRows - 1 ordinary rows, so 1 is the smallest workable
            // value; with maxRows 1, every row folds into one combined row.
            if (maxRows < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxRows));
            }
            // Filters, groups and orders exactly as PredominantGauge does, then rewrites each
            // gauge name through WireSizeText. Names without an " AWG" suffix therefore take the
            // settings wire size as their label.
            List<KeyValuePair<string, double>> rows = (gaugeLengthsFt ?? Enumerable.Empty<KeyValuePair<string, double>>())
                .Where(g => !string.IsNullOrWhiteSpace(g.Key)
                            && !string.Equals(g.Key.Trim(), "NA", StringComparison.OrdinalIgnoreCase)
                            && g.Value >= 0.0 && !double.IsInfinity(g.Value))
                .GroupBy(g => g.Key.Trim(), StringComparer.Ordinal)
                .Select(g => new { Gauge = g.Key, Length = g.Sum(v => v.Value) })
                .OrderByDescending(g => g.Length)
                .ThenBy(g => g.Gauge, StringComparer.Ordinal)
                .Select(g => new KeyValuePair<string, double>(
                    WireSizeText(g.Gauge, settingsWireSize), g.Length))
                .ToList();
            // With no usable gauge, one row carries the settings wire-size text and the gross
            // length, floored at 0.
            if (rows.Count == 0)
            {
                rows.Add(new KeyValuePair<string, double>(
                    WireSizeText(null, settingsWireSize), Math.Max(0.0, totalLengthFt)));
                return rows;
            }
            // Example: "#10" with 200 ft and "#12" with 50 ft against a total of 300 ft leave 50
            // ft, which becomes an "Unsized" row.
            double unsizedLengthFt = totalLengthFt
                - rows.Sum(r => r.Value);
            // The 0.05 ft threshold ignores rounding residue. A negative remainder, where the
            // gauges sum to more than the total, adds no row.
            if (unsizedLengthFt > 0.05)
            {
                rows.Add(new KeyValuePair<string, double>("Unsized", unsizedLengthFt));
            }
            // "Unsized" is added after sorting, so it is always the last row and can end up inside
            // the merged overflow row.
            if (rows.Count <= maxRows)
            {
                return rows;
            }
            // Example: with maxRows 4 and rows A, B, C, D, Unsized, the result is A, B, C and then
            // "D + Unsized" carrying the sum of those two lengths.
            KeyValuePair<string, double> overflow = new KeyValuePair<string, double>(
                string.Join(" + ", rows.Skip(maxRows - 1).Select(r => r.Key)),
                rows.Skip(maxRows - 1).Sum(r => r.Value));
            return rows.Take(maxRows - 1).Concat(new[] { overflow }).ToList();
        }

        /// <summary>
        /// "10 AWG" becomes "#10" and "4/0 awg" becomes "#4/0". The suffix must follow a space, so
        /// "10AWG" or a bare "AWG" falls back to the settings size: "12" gives "#12", and a blank
        /// setting gives "".
        /// </summary>
        internal static string WireSizeText(string sizedGauge, string settingsWireSize)
        {
            string gauge = sizedGauge == null ? null : sizedGauge.Trim();
            if (!string.IsNullOrEmpty(gauge) && gauge.EndsWith(" AWG", StringComparison.OrdinalIgnoreCase))
            {
                string digits = gauge.Substring(0, gauge.Length - 4).Trim();
                if (digits.Length > 0)
                {
                    return "#" + digits;
                }
            }
            return string.IsNullOrWhiteSpace(settingsWireSize) ? "" : "#" + settingsWireSize.Trim();
        }

        internal static string WireTypeText(
            string material,
            string necCableType,
            string maxTemp,
            string conduit,
            string method)
        {
            // Blank parts are left out and the fixed order is kept. ("Cu", "THWN-2", "90", "EMT",
            // null) gives "Cu THWN-2 @90° in EMT".
            List<string> typeParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(material))
            {
                typeParts.Add(material.Trim());
            }
            if (!string.IsNullOrWhiteSpace(necCableType))
            {
                typeParts.Add(necCableType.Trim());
            }
            if (!string.IsNullOrWhiteSpace(maxTemp))
            {
                typeParts.Add("@" + maxTemp.Trim() + "°");
            }
            if (!string.IsNullOrWhiteSpace(conduit))
            {
                typeParts.Add("in " + conduit.Trim());
            }
            if (!string.IsNullOrWhiteSpace(method))
            {
                typeParts.Add(method.Trim());
            }
            return string.Join(" ", typeParts);
        }

        internal static bool IsAutoCadDefaultLocation(double latitude, double longitude)
        {
            return Math.Abs(latitude - AutoCadDefaultLatitude) <= 0.000001
                   && Math.Abs(longitude - AutoCadDefaultLongitude) <= 0.000001;
        }
    }
}
