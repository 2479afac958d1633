using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// ByFrameGroupNameSelector resolves a FrameGroup name case-insensitively
    /// against the supplied FrameGroup list. Missing -> empty list (no throw).
    /// </summary>
    public sealed class ByFrameGroupNameSelector : IPanelSelector
    {
        public string GroupName { get; }

        /// <summary>
        /// True when no FrameGroup named <see cref="GroupName"/> was found.
        /// </summary>
        public bool MissingGroup { get; private set; }

        public string Description => "by FrameGroup name '" + GroupName + "'";

        public ByFrameGroupNameSelector(string groupName)
        {
            if (string.IsNullOrWhiteSpace(groupName))
                throw new ArgumentException("FrameGroup name must be non-empty.", nameof(groupName));
            GroupName = groupName;
        }

        public List<string> Select(
            IReadOnlyList<ElectricalZone> allZones,
            IReadOnlyList<string> allPanelHandles)
        {
            // This type supports only the FrameGroup overload. Calling the zone overload through
            // the interface always throws.
            throw new InvalidOperationException("ByFrameGroupNameSelector.Select(zones, handles) is not supported - call Select(frameGroups, handles) instead.");
        }

        public List<string> Select(
            IReadOnlyList<FrameGroup> allFrameGroups,
            IReadOnlyList<string> allPanelHandles)
        {
            // The flag is reset on every call, so it reflects only the latest selection. On an
            // empty list it stays true.
            MissingGroup = true;
            if (allFrameGroups == null || allFrameGroups.Count == 0)
                return new List<string>();

            foreach (var group in allFrameGroups)
            {
                if (group == null) continue;
                if (!string.Equals(group.Name, GroupName, StringComparison.OrdinalIgnoreCase))
                    continue;

                MissingGroup = false;
                // The first name match wins. A copy is returned, so callers can change the list
                // without touching the group.
                return group.FrameHandles == null
                    ? new List<string>()
                    : new List<string>(group.FrameHandles);
            }

            return new List<string>();
        }
    }

    /// <summary>
    /// ByZoneNameSelector resolves a zone name case-insensitively
    /// against the supplied zone snapshot. Missing -> empty list (no throw).
    /// </summary>
    public sealed class ByZoneNameSelector : IPanelSelector
    {
        public string ZoneName { get; }

        /// <summary>
        /// True when the engine did not find a zone named <see cref="ZoneName"/>.
        /// </summary>
        public bool MissingZone { get; private set; }

        public string Description => $"by zone name '{ZoneName}'";

        public ByZoneNameSelector(string zoneName)
        {
            if (string.IsNullOrWhiteSpace(zoneName))
                throw new ArgumentException("Zone name must be non-empty.", nameof(zoneName));
            ZoneName = zoneName;
        }

        public List<string> Select(
            IReadOnlyList<ElectricalZone> allZones,
            IReadOnlyList<string> allPanelHandles)
        {
            // This is reset on every call, the same as MissingGroup.
            MissingZone = true;
            if (allZones == null || allZones.Count == 0)
                return new List<string>();

            for (int i = 0; i < allZones.Count; i++)
            {
                var zone = allZones[i];
                if (zone == null) continue;
                if (!string.Equals(zone.Name, ZoneName, StringComparison.OrdinalIgnoreCase))
                    continue;

                MissingZone = false;

                // The zone's own saved handle snapshot is returned as-is.
                return zone.PanelHandles == null
                    ? new List<string>()
                    : new List<string>(zone.PanelHandles);
            }

            return new List<string>();
        }
    }
}
