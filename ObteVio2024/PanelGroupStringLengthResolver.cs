using System;
using ObteVio;

namespace ObteVio
{
    /// <summary>
    /// Pure string-length resolver for a panel group: tracker inference from the module slot count first,
    /// then the group's recorded electrical zone, then the global fallback.
    /// </summary>
    public static class PanelGroupStringLengthResolver
    {
        /// <summary>
        /// Below this, a six-way split is treated as too short to be a tracker string.
        /// </summary>
        const int MinimumInferredTrackerStringLength = 8;

        public static int Resolve(int moduleSlots, string? electricalZoneName,
            Func<string?, int> zoneLookup, int fallback, bool allowTrackerInference = true)
            => ResolveWithSource(moduleSlots, electricalZoneName, zoneLookup, fallback, allowTrackerInference).Stringlength;

        public static (int Stringlength, PanelGroupStringLengthSource Source) ResolveWithSource(int moduleSlots,
            string? electricalZoneName, Func<string?, int> zoneLookup, int fallback, bool allowTrackerInference = true)
        {
            // A non-positive fallback is replaced by the default string length.
            if (fallback <= 0) fallback = 8;

            // 1. Tracker inference: slots split evenly into six chunks, each long enough to form a tracker string.
            if (allowTrackerInference && moduleSlots > 0 && moduleSlots % 6 == 0)
            {
                int tpInferred = moduleSlots / 6;
                if (tpInferred >= MinimumInferredTrackerStringLength)
                    return (tpInferred, PanelGroupStringLengthSource.TrackerInference);
            }

            // 2. Group-local source: the ElectricalZone name the group recorded.
            if (!string.IsNullOrEmpty(electricalZoneName) && zoneLookup != null)
            {
                int z = zoneLookup(electricalZoneName);
                // Zero or a negative value from the lookup means the zone has no usable length.
                if (z > 0) return (z, PanelGroupStringLengthSource.Zone);
            }

            // 3. Global fallback.
            return (fallback, PanelGroupStringLengthSource.Global);
        }
    }
}
