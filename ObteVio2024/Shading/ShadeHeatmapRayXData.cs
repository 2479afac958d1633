/*
 * Turns a near-miss ray summary into a flat list of "key=value" strings for a panel marker's
 * XData, and parses such a list back. Encode writes a schema line, the blocked and missed counts,
 * and then up to MaxStoredHitsPerPanel "ray_hit=" lines. Each hit line holds nine pipe-joined
 * fields. Clean keeps the source text from adding a pipe or line break, and F writes numbers with
 * three decimals in invariant culture. Decode matches lines by case-insensitive prefix, skips
 * lines it does not know (the schema line among them) and caps hits at the same limit. Unparsable
 * numbers become zero instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace ObteVio.Shading {
    /// <summary>One near-miss ray toward a shading obstacle.</summary>
    public sealed class ShadeHeatmapRayHit {
        /// <summary>
        /// Free text. On encoding, a blank value becomes "Unknown", pipes become slashes, line
        /// breaks become spaces, and the result is cut to 48 characters.
        /// </summary>
        public string Source { get; set; }
        public double AzimuthDeg { get; set; }
        /// <summary>Elevation angle above the horizon, degrees.</summary>
        public double AltitudeDeg { get; set; }
        public double DistanceMeters { get; set; }
        public double OverRayMeters { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double BlockerZ { get; set; }
        public double RayZ { get; set; }
    }

    /// <summary>Ray payload stored on a panel marker's XData.</summary>
    public sealed class ShadeHeatmapRaySummary {
        /// <summary>
        /// Get-only and created with the instance, so Encode and Decode can add to it without null
        /// checks.
        /// </summary>
        public List<ShadeHeatmapRayHit> Hits { get; } = new List<ShadeHeatmapRayHit>();
        public int BlockedAngleCount { get; set; }
        public int MissedBlockerCount { get; set; }
    }

    /// <summary>Encode/decode near-miss ray summaries for shade heatmap panels.</summary>
    public static class ShadeHeatmapRayXData {
        /// <summary>
        /// Encode writes this as "ray_schema=", but Decode has no branch for that prefix, so the
        /// value is not read back.
        /// </summary>
        public const int SchemaVersion = 1;
        public const int MaxStoredHitsPerPanel = 24;
        private const int MaxSourceLength = 48;

        /// <summary>
        /// A null summary still yields the three header lines, with both counts 0.
        /// </summary>
        public static List<string> Encode(ShadeHeatmapRaySummary summary) {
            var data = new List<string> {
                "ray_schema=" + SchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "ray_blocked=" + Math.Max(0, summary?.BlockedAngleCount ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture),
                "ray_missed=" + Math.Max(0, summary?.MissedBlockerCount ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture)
            };
            if (summary?.Hits == null)
                return data;
            // The cap is applied before null entries are skipped. With 30 hits and 2 nulls among
            // the first 24, only 22 hit lines are written, and hits 25–30 are dropped.
            int n = Math.Min(MaxStoredHitsPerPanel, summary.Hits.Count);
            for (int i = 0; i < n; i++) {
                var hit = summary.Hits[i];
                if (hit == null)
                    continue;
                // The field order here must match the fixed indexes in DecodeHit. Reordering one
                // side without the other silently swaps values.
                data.Add("ray_hit=" + string.Join("|",
                    Clean(hit.Source),
                    F(hit.AzimuthDeg),
                    F(hit.AltitudeDeg),
                    F(hit.DistanceMeters),
                    F(hit.OverRayMeters),
                    F(hit.X), F(hit.Y), F(hit.BlockerZ), F(hit.RayZ)));
            }
            return data;
        }

        /// <summary>
        /// A null input gives an empty summary. If a count line appears more than once, the last
        /// one wins.
        /// </summary>
        public static ShadeHeatmapRaySummary Decode(IEnumerable<string> fields) {
            var summary = new ShadeHeatmapRaySummary();
            if (fields == null)
                return summary;
            foreach (string raw in fields) {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;
                if (raw.StartsWith("ray_blocked=", StringComparison.OrdinalIgnoreCase)) {
                    summary.BlockedAngleCount = ParseInt(raw.Substring("ray_blocked=".Length));
                } else if (raw.StartsWith("ray_missed=", StringComparison.OrdinalIgnoreCase)) {
                    summary.MissedBlockerCount = ParseInt(raw.Substring("ray_missed=".Length));
                } else if (raw.StartsWith("ray_hit=", StringComparison.OrdinalIgnoreCase)) {
                    // Extra hit lines past the cap are ignored, so a decoded summary never holds
                    // more than MaxStoredHitsPerPanel hits.
                    if (summary.Hits.Count >= MaxStoredHitsPerPanel)
                        continue;
                    var hit = DecodeHit(raw.Substring("ray_hit=".Length));
                    if (hit != null)
                        summary.Hits.Add(hit);
                }
            }
            return summary;
        }

        private static ShadeHeatmapRayHit DecodeHit(string value) {
            // Needs at least nine parts, and parts after the ninth are ignored. Source is taken
            // verbatim, with no "Unknown" substitution on decode.
            var p = (value ?? "").Split('|');
            if (p.Length < 9)
                return null;
            return new ShadeHeatmapRayHit {
                Source = p[0],
                AzimuthDeg = ParseDouble(p[1]),
                AltitudeDeg = ParseDouble(p[2]),
                DistanceMeters = ParseDouble(p[3]),
                OverRayMeters = ParseDouble(p[4]),
                X = ParseDouble(p[5]), Y = ParseDouble(p[6]), BlockerZ = ParseDouble(p[7]), RayZ = ParseDouble(p[8])
            };
        }

        /// <summary>
        /// Swapping '|' for '/' keeps a hit line at exactly nine fields when it is split again.
        /// Truncation happens after trimming, so the 48-character limit applies to the trimmed
        /// text.
        /// </summary>
        private static string Clean(string value) {
            if (string.IsNullOrWhiteSpace(value))
                return "Unknown";
            string t = value.Replace("|", "/").Replace("\r", " ").Replace("\n", " ").Trim();
            if (t.Length > MaxSourceLength)
                return t.Substring(0, MaxSourceLength);
            return t;
        }

        private static string F(double value) {
            // NaN and infinity are written as "0", so Decode never meets text it cannot parse.
            // Otherwise "F3" rounds, for example 12.34567 to "12.346", so about three decimals of
            // precision survive a round trip.
            if (double.IsNaN(value) || double.IsInfinity(value))
                return "0";
            return value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static int ParseInt(string value) {
            // Returns 0 for empty or malformed text and for values outside the int range. The two
            // count fields therefore cannot tell "missing" apart from zero.
            return int.TryParse(value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : 0;
        }

        private static double ParseDouble(string value) {
            // Float style accepts a sign, decimals and exponents but not thousands separators.
            // Anything that fails to parse becomes 0.
            return double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double n) ? n : 0;
        }
    }
}
