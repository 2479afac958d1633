/*
 * Holds a fixed list of three inverter specifications and finds one by free-form name. Matching
 * compares upper-cased letters and digits only, so spacing, dashes and dots are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    public static class InverterCatalog
    {
        private static readonly IReadOnlyList<InverterSpec> Specs = new List<InverterSpec>
        {
            // 840 kW class. 1 MPPT, up to 110 estrings.
            new InverterSpec
            {
                Manufacturer = "TMEIC",
                SeriesName = "NINJA",
                ModelName = "NINJA-840",
                Aliases = new[] { "TMEIC 840", "TMEIC-840", "TMEIC_NINJA_840" },
                RatedAcKva = 840,
                DcAcRatio = 1.25,
                MaxStringsPerInverter = 110,
                MaxMpptInputs = 1,
                StringsPerMpptInput = 110
            },

            // 5050 kW class
            new InverterSpec
            {
                Manufacturer = "TMEIC",
                SeriesName = "NINJA",
                ModelName = "NINJA-5.05",
                Aliases = new[] { "TMEIC NINJA 5.05", "TMEIC_NINJA_5_05", "TMEIC_NINJA_505", "NINJA 5.05", "NINJA-5.05", "NINJA505", "TMEIC 5.05", "TMEIC 5050" },
                RatedAcKva = 5050,
                DcAcRatio = 1.20,
                MaxMpptInputs = 6,
                StringsPerMpptInput = 6,
                MaxStringsPerInverter = 36
            },

            // 4200 kW class
            new InverterSpec
            {
                Manufacturer = "TMEIC",
                SeriesName = "NINJA",
                ModelName = "NINJA-4.20",
                Aliases = new[] { "TMEIC NINJA 4.20", "TMEIC_NINJA_4_20", "TMEIC_NINJA_420", "NINJA 4.20", "NINJA-4.20", "NINJA420", "TMEIC 4.20", "TMEIC 4200" },
                RatedAcKva = 4200,
                DcAcRatio = 1.20,
                MaxMpptInputs = 5,
                StringsPerMpptInput = 6,
                MaxStringsPerInverter = 30
            }
        };

        public static IReadOnlyList<InverterSpec> All() => Specs;

        /// <summary>
        /// Returns the first listed spec, the NINJA-840.
        /// </summary>
        public static InverterSpec Default() => Specs[0];

        /// <summary>
        /// Returns the first spec in list order whose display name or model name equals the input,
        /// whose model name or an alias occurs inside the input, or whose alias equals it. Example:
        /// "tmeic ninja-4.20 unit" becomes "TMEICNINJA420UNIT". That contains no form of the first
        /// two entries, but it does contain "NINJA420", so the 4200 kW spec is returned.
        /// </summary>
        public static InverterSpec FindByName(string name)
        {
            // A null or blank name returns null before any matching is tried.
            if (string.IsNullOrWhiteSpace(name))
                return null;

            var normalized = Normalize(name);

            return Specs.FirstOrDefault(spec =>
                Normalize(spec.DisplayName) == normalized ||
                Normalize(spec.ModelName) == normalized ||
                normalized.Contains(Normalize(spec.ModelName)) ||
                (spec.Aliases ?? System.Array.Empty<string>()).Any(alias => MatchesAlias(normalized, alias)));
        }

        private static bool MatchesAlias(string normalizedName, string alias)
        {
            string normalizedAlias = Normalize(alias);
            // An alias that normalizes to empty is skipped, because every string contains the
            // empty string and would match it.
            return !string.IsNullOrWhiteSpace(normalizedAlias) &&
                   (normalizedName == normalizedAlias || normalizedName.Contains(normalizedAlias));
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cased with the invariant culture, so "NINJA-5.05"
        /// becomes "NINJA505"; null or blank input gives an empty string.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            return new string(value
                .Where(char.IsLetterOrDigit)
                .Select(char.ToUpperInvariant)
                .ToArray());
        }
    }
}
