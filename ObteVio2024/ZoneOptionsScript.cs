using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObteVio
{
    /// <summary>
    /// Scriptable zone options: the per-zone string length knob lives on <see cref="ElectricalZone"/>.
    /// </summary>
    public static class ZoneOptionsScript
    {
        /// <summary>
        /// Parses an optional per-zone string length: an integer in 0..100 where 0 (the default) means "use
        /// the global string length". Returns false with a short message for anything else.
        /// </summary>
        public static bool TryParseStringLength(string value, out int length, out string error)
        {
            length = 0;
            // The error is set first so every failed path returns it; it is cleared only on
            // success.
            error = "StringLength must be an integer in 0..100 (0 uses the global string length).";
            // Leading and trailing space is trimmed; signs follow NumberStyles.Integer and
            // invariant culture.
            if (!int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)) return false;
            // 0 is accepted and means the global string length is used.
            if (parsed < 0 || parsed > 100) return false;
            length = parsed;
            error = null;
            return true;
        }

        /// <summary>
        /// Resolves a zone by name (trimmed, case-insensitive); null when the name is blank or unknown.
        /// </summary>
        public static ElectricalZone FindZone(IList<ElectricalZone> zones, string name)
        {
            if (zones == null || string.IsNullOrWhiteSpace(name)) return null;
            string wanted = name.Trim();
            foreach (ElectricalZone zone in zones)
                if (zone != null && string.Equals(zone.Name?.Trim(), wanted, StringComparison.OrdinalIgnoreCase)) return zone;
            return null;
        }

        /// <summary>
        /// Compact invariant-culture summary of a zone's string length, marking when it falls back to the
        /// global string length.
        /// </summary>
        public static string Describe(ElectricalZone zone)
        {
            return string.Format(CultureInfo.InvariantCulture, "Zone \"{0}\" StringLength={1}{2}",
                zone.Name, zone.PanelsInSequence, zone.PanelsInSequence <= 0 ? " (global)" : "");
        }
    }
}
