/*
 * Converts trench properties to and from a flat list of XData-style (type code, value) pairs.
 * Encode writes a 1001 application-name entry followed by 1000 "key=value" strings. Decode scans
 * such a list in any order, keeps the last parsable value for each key, and rejects the list
 * unless its application name matches. Numbers are written and read with the invariant culture,
 * and doubles use the round-trip format. Encode followed by Decode therefore gives equal fields,
 * except that an empty voltage class comes back as the default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObteVio.Cabling
{
    /// <summary>
    /// Pure helpers for the LEAF_TRENCH XData schema.
    /// No AutoCAD references — safe to use in unit tests.
    /// </summary>
    public static class TrenchXData
    {
        /// <summary>
        /// Value of the 1001 entry; Decode throws unless the list's last 1001 entry equals this
        /// string exactly.
        /// </summary>
        public const string RegAppName         = "LEAF_TRENCH";
        public const int    SchemaVersion      = 1;
        /// <summary>
        /// Decode uses this when a width entry is absent or fails to parse; Encode writes the
        /// caller's width as given.
        /// </summary>
        public const double DefaultWidthM      = 0.60;
        public const double DefaultDepthM      = 1.00;
        public const string DefaultVoltageClass = "MIXED";

        /// <summary>
        /// Encodes trench fields as a flat (typeCode, value) pair list
        /// suitable for building an XData ResultBuffer.
        /// Does not touch AutoCAD types — callers convert to TypedValue.
        /// </summary>
        public static List<(int typeCode, object value)> Encode(TrenchXDataFields fields)
        {
            var ci = CultureInfo.InvariantCulture;
            // A null or empty voltage class is written as the default, so lists built here never
            // carry an empty class.
            string vc = string.IsNullOrEmpty(fields.VoltageClass)
                ? DefaultVoltageClass
                : fields.VoltageClass;

            // The header comes first, then the four key entries. For example, depth 1.0 and width
            // 0.6 encode as "depth_m=1" and "width_m=0.6"; the "R" format keeps enough digits to
            // parse back to the same double.
            return new List<(int, object)>
            {
                (1001, RegAppName),
                (1000, "schema_version=" + fields.SchemaVersion.ToString(ci)),
                (1000, "depth_m="         + fields.DepthM.ToString("R", ci)),
                (1000, "width_m="         + fields.WidthM.ToString("R", ci)),
                (1000, "voltage_class="   + vc),
            };
        }

        /// <summary>
        /// Decodes a (typeCode, value) list produced by <see cref="Encode"/>
        /// (or loaded from a ResultBuffer) back into structured fields.
        /// Fields that cannot be parsed keep their defaults.
        /// Throws <see cref="InvalidOperationException"/> if the list does
        /// not carry the expected RegApp header.
        /// </summary>
        public static TrenchXDataFields Decode(IList<(int typeCode, object value)> encoded)
        {
            if (encoded is null) throw new ArgumentNullException(nameof(encoded));

            // Each field starts at its default, so a missing or unparsable entry leaves the
            // default, or an earlier parsed value if the key repeats.
            int    schemaVersion = SchemaVersion;
            double depthM        = DefaultDepthM;
            double widthM        = DefaultWidthM;
            string voltageClass  = DefaultVoltageClass;
            string? regApp       = null;
            var ci               = CultureInfo.InvariantCulture;

            for (int i = 0; i < encoded.Count; i++)
            {
                int    tc  = encoded[i].typeCode;
                object raw = encoded[i].value;

                // A later 1001 entry overwrites an earlier one; a non-string value sets regApp to
                // null, which then fails the header check.
                if (tc == 1001)
                {
                    regApp = raw as string;
                    continue;
                }

                // Entries with any other type code, or with a non-string value, are skipped.
                if (tc != 1000 || raw is not string kv) continue;

                int idx = kv.IndexOf('=');
                // An index of 0 means an empty key and -1 means no '='; both entries are skipped.
                if (idx <= 0) continue;

                string key   = kv.Substring(0, idx);
                // Everything after the first '=' is the value, so "voltage_class=a=b" yields
                // "a=b".
                string value = kv.Substring(idx + 1);

                switch (key)
                {
                    case "schema_version":
                        // A failed parse keeps the current value rather than resetting it.
                        if (int.TryParse(value, NumberStyles.Integer, ci, out int sv))
                            schemaVersion = sv;
                        break;
                    case "depth_m":
                        if (double.TryParse(value, NumberStyles.Float, ci, out double dm))
                            depthM = dm;
                        break;
                    case "width_m":
                        if (double.TryParse(value, NumberStyles.Float, ci, out double wm))
                            widthM = wm;
                        break;
                    case "voltage_class":
                        // The value is taken verbatim, unlike in Encode: an empty string here
                        // stays empty instead of becoming MIXED.
                        voltageClass = value;
                        break;
                }
            }

            // This is checked after the loop, so the header may appear anywhere in the list; a
            // list with no 1001 entry throws with an empty name in the message.
            if (regApp != RegAppName)
                throw new InvalidOperationException(
                    $"Unexpected XData RegApp '{regApp}', expected '{RegAppName}'");

            return new TrenchXDataFields(schemaVersion, depthM, widthM, voltageClass);
        }

        /// <summary>Structured representation of decoded LEAF_TRENCH XData.</summary>
        public readonly struct TrenchXDataFields : IEquatable<TrenchXDataFields>
        {
            public int    SchemaVersion { get; }
            public double DepthM        { get; }
            public double WidthM        { get; }
            public string VoltageClass  { get; }

            public TrenchXDataFields(int schemaVersion, double depthM, double widthM,
                                     string voltageClass)
            {
                SchemaVersion = schemaVersion;
                DepthM        = depthM;
                WidthM        = widthM;
                // A null voltage class is stored as "". A default(TrenchXDataFields) still holds
                // null, which GetHashCode guards with ?. and Equals handles through string.Equals.
                VoltageClass  = voltageClass ?? "";
            }

            /// <summary>
            /// Doubles are compared exactly, and the class string is compared ordinally, which is
            /// case-sensitive.
            /// </summary>
            public bool Equals(TrenchXDataFields other) =>
                SchemaVersion == other.SchemaVersion
                && DepthM == other.DepthM
                && WidthM == other.WidthM
                && string.Equals(VoltageClass, other.VoltageClass, StringComparison.Ordinal);

            public override bool Equals(object? obj) =>
                obj is TrenchXDataFields other && Equals(other);

            public override int GetHashCode() =>
                SchemaVersion * 397 ^ DepthM.GetHashCode() ^ WidthM.GetHashCode()
                ^ (VoltageClass?.GetHashCode() ?? 0);
        }
    }
}
