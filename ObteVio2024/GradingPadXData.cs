using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObteVio
{
    /// <summary>
    /// GradingPadXData — XData codec for grading pad metadata.
    ///
    /// Wire format:
    ///   • RegAppName = "LEAF_GRADING_PAD".
    ///   • CurrentSchemaVersion = 1.
    ///   • 7 ordered key=value string lines with fixed ASCII keys. Numeric values are written with the
    ///     round-trip ("R") format in the invariant culture; the mode string is copied verbatim.
    ///
    /// This file is dependency-free — no AutoCAD assemblies.
    ///
    /// Decode returns null on malformed input instead of throwing, so a pad without valid metadata
    /// is treated as having none.
    /// </summary>
    public static class GradingPadXData
    {
        /// <summary>AutoCAD XData registered application name.</summary>
        public const string RegAppName = "LEAF_GRADING_PAD";

        /// <summary>Current schema version written by Encode and accepted by Decode.</summary>
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// Encode a GradingPadXDataFields instance into the canonical 7-line list.
        ///
        /// Throws ArgumentException when SchemaVersion is not positive, EmbankmentSlopeH is negative or
        /// EmbankmentMode is null or empty; returns the canonical list otherwise.
        /// </summary>
        public static IList<string> Encode(GradingPadXDataFields fields)
        {
            // These checks run before any line is built, so a bad field never produces a partial
            // list.
            if (fields.SchemaVersion <= 0)
            {
                throw new ArgumentException(string.Format("SchemaVersion must be > 0, got {0}.", fields.SchemaVersion), "fields");
            }
            if (fields.EmbankmentSlopeH < 0.0)
            {
                throw new ArgumentException(string.Format("EmbankmentSlopeH must be >= 0, got {0}.", fields.EmbankmentSlopeH), "fields");
            }
            if (string.IsNullOrEmpty(fields.EmbankmentMode))
            {
                throw new ArgumentException("EmbankmentMode must be 'uniform' or 'per_edge'.", "fields");
            }

            // The invariant culture always writes '.' as the decimal point, so Decode reads the
            // values the same way on any user locale.
            CultureInfo inv = CultureInfo.InvariantCulture;
            var lines = new List<string>(7);
            lines.Add("g38_schema_version=" + fields.SchemaVersion.ToString(inv));
            // "R" writes enough digits for each double to parse back to the same value. For
            // example, 0.1 is written as "0.1", and 1/3 as "0.3333333333333333".
            lines.Add("target_elev_m=" + fields.TargetElevM.ToString("R", inv));
            lines.Add("embankment_slope_h=" + fields.EmbankmentSlopeH.ToString("R", inv));
            // The mode is written as given. Decode accepts only "uniform" or "per_edge".
            lines.Add("embankment_mode=" + fields.EmbankmentMode);
            lines.Add("cut_m3=" + fields.CutM3.ToString("R", inv));
            lines.Add("fill_m3=" + fields.FillM3.ToString("R", inv));
            lines.Add("net_m3=" + fields.NetM3.ToString("R", inv));
            return lines;
        }

        /// <summary>
        /// Decode a 7-line list back into GradingPadXDataFields. Returns <c>null</c> on:
        ///   • null kvLines.
        ///   • Any non-empty line without '=', with an empty key or with an empty value.
        ///   • Any numeric value that fails to parse.
        ///   • Missing a required key (schema_version, target_elev_m, embankment_slope_h, embankment_mode,
        ///     cut_m3, fill_m3, net_m3 — all 7 REQUIRED).
        ///   • embankment_mode other than exactly "uniform" or "per_edge".
        ///   • A schema version other than CurrentSchemaVersion.
        ///
        /// All TryParse calls use InvariantCulture — never the user's locale. Unknown keys are ignored.
        /// </summary>
        public static GradingPadXDataFields? Decode(IList<string> kvLines)
        {
            if (kvLines == null)
            {
                return null;
            }

            CultureInfo inv = CultureInfo.InvariantCulture;
            int? schema = null;
            double? targetElev = null;
            double? embankmentSlopeH = null;
            string embankmentMode = null;
            double? cut = null;
            double? fill = null;
            double? net = null;

            foreach (string line in kvLines)
            {
                // Null and empty lines are skipped, so blank padding in the list is tolerated.
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }
                // The split is at the first '=', so a value may itself contain '='. For example,
                // "a=b=c" has key "a" and value "b=c".
                int eq = line.IndexOf('=');
                if (eq <= 0 || eq == line.Length - 1)
                {
                    // Empty key OR empty value — corrupt; no xdata metadata for this pad.
                    return null;
                }
                string key = line.Substring(0, eq);
                string value = line.Substring(eq + 1);

                // If a key is repeated, the later line overwrites the earlier value.
                switch (key)
                {
                    case "g38_schema_version":
                        {
                            int parsed;
                            // Integer style rejects decimals, so "1.0" makes the whole decode
                            // fail.
                            if (!int.TryParse(value, NumberStyles.Integer, inv, out parsed))
                            {
                                return null;
                            }
                            schema = parsed;
                        }
                        break;
                    case "target_elev_m":
                        {
                            double parsed;
                            // Float style accepts exponents such as "1E-05", which "R" can
                            // produce.
                            if (!double.TryParse(value, NumberStyles.Float, inv, out parsed))
                            {
                                return null;
                            }
                            targetElev = parsed;
                        }
                        break;
                    case "embankment_slope_h":
                        {
                            double parsed;
                            if (!double.TryParse(value, NumberStyles.Float, inv, out parsed))
                            {
                                return null;
                            }
                            embankmentSlopeH = parsed;
                        }
                        break;
                    case "embankment_mode":
                        // Exactly "uniform" or "per_edge" — anything else is corrupt.
                        if (value != "uniform" && value != "per_edge")
                        {
                            return null;
                        }
                        embankmentMode = value;
                        break;
                    case "cut_m3":
                        {
                            double parsed;
                            if (!double.TryParse(value, NumberStyles.Float, inv, out parsed))
                            {
                                return null;
                            }
                            cut = parsed;
                        }
                        break;
                    case "fill_m3":
                        {
                            double parsed;
                            if (!double.TryParse(value, NumberStyles.Float, inv, out parsed))
                            {
                                return null;
                            }
                            fill = parsed;
                        }
                        break;
                    case "net_m3":
                        {
                            double parsed;
                            if (!double.TryParse(value, NumberStyles.Float, inv, out parsed))
                            {
                                return null;
                            }
                            net = parsed;
                        }
                        break;
                    default:
                        // Unknown key — ignored.
                        break;
                }
            }

            // Required keys — returns null on ANY missing required key.
            if (schema == null || targetElev == null || embankmentSlopeH == null || embankmentMode == null
                || cut == null || fill == null || net == null)
            {
                return null;
            }

            // Only the current schema version is accepted.
            if (schema.Value != CurrentSchemaVersion)
            {
                return null;
            }

            return new GradingPadXDataFields
            {
                SchemaVersion = schema.Value,
                TargetElevM = targetElev.Value,
                EmbankmentSlopeH = embankmentSlopeH.Value,
                EmbankmentMode = embankmentMode,
                CutM3 = cut.Value,
                FillM3 = fill.Value,
                NetM3 = net.Value,
            };
        }
    }
}
