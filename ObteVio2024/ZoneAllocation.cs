using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Input demand for a single electrical zone.
    /// </summary>
    public sealed class ZoneDemand
    {
        public string ZoneName { get; set; }
        /// <summary>
        /// String count the zone needs, used when sharing inverters across zones.
        /// </summary>
        public int Strings { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// Bounding box of the zone, alongside the X/Y point.
        /// </summary>
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
    }

    /// <summary>
    /// One MPPT slot on a shared inverter, tagged with the electrical zone it belongs to.
    /// </summary>
    public sealed class ZoneInverterSlot
    {
        public string ZoneName { get; }
        public int Strings { get; }
        /// <summary>
        /// First MPPT index this zone's strings occupy on the inverter, followed by MpptCount
        /// consecutive MPPTs.
        /// </summary>
        public int FirstMppt { get; }
        public int MpptCount { get; }

        /// <summary>
        /// Arrangement bucket index for arrangement-scoped routing, or -1 when not bucket-bound.
        /// </summary>
        public int SourceBucketIndex { get; }

        internal ZoneInverterSlot(string name, int strings, int firstMppt, int mpptCount, int sourceBucketIndex = -1)
        {
            ZoneName = name;
            Strings = strings;
            FirstMppt = firstMppt;
            MpptCount = mpptCount;
            SourceBucketIndex = sourceBucketIndex;
        }
    }

    /// <summary>
    /// Result of shared-inverter allocation across zones.
    /// </summary>
    public sealed class SharedAllocation
    {
        /// <summary>Per-inverter MPPT fills in installation order.</summary>
        public IReadOnlyList<IReadOnlyList<ZoneInverterSlot>> Inverters { get; }

        /// <summary>Diagnostic for remainders that would have boosted a zone by at least one inverter but did not pass the end-gap check.</summary>
        public IReadOnlyList<KeyValuePair<string, double>> GapRejectedRemainders { get; }

        public int TotalInverters => Inverters.Count;

        internal SharedAllocation(
            List<IReadOnlyList<ZoneInverterSlot>> inverters,
            List<KeyValuePair<string, double>> gapRejectedRemainders)
        {
            // Wrapped read-only, but these are views over the caller's lists, so later changes to
            // those lists still show through.
            Inverters = inverters.AsReadOnly();
            GapRejectedRemainders = gapRejectedRemainders.AsReadOnly();
        }
    }

    /// <summary>
    /// One zone's inverter allocation from the net remainder method.
    /// </summary>
    public sealed class ZoneShare
    {
        /// <summary>The zone's name.</summary>
        public string ZoneName { get; }

        /// <summary>The zone's string count.</summary>
        public int Strings { get; }

        /// <summary>Total inverter count serving this zone (shared + queue).</summary>
        public int Inverters { get; }

        /// <summary>Fill fraction of the zone's last / queue inverter, in (0, 1].</summary>
        public double LastInverterFillFraction { get; }

        internal ZoneShare(string zoneName, int strings, int inverters, double lastInverterFillFraction)
        {
            ZoneName = zoneName;
            Strings = strings;
            Inverters = inverters;
            LastInverterFillFraction = lastInverterFillFraction;
        }
    }

    /// <summary>
    /// Result of the net remainder zone allocation method.
    /// </summary>
    public sealed class ZoneAllocationResult
    {
        /// <summary>One share per zone, in input zone-name order.</summary>
        public IReadOnlyList<ZoneShare> Shares { get; }

        /// <summary>Shared inverters + queue inverters, as used by the orchestrator for arrangement sizing.</summary>
        public int TotalInverters { get; }

        internal ZoneAllocationResult(List<ZoneShare> shares, int totalInverters)
        {
            // Read-only view over the given list; changes to it stay visible through Shares.
            Shares = shares.AsReadOnly();
            TotalInverters = totalInverters;
        }
    }

    /// <summary>
    /// Zone-name partition of selected objects with zone-neutral unzoned identities.
    /// </summary>
    public sealed class ZonePartition
    {
        /// <summary>Non-empty zones, case-insensitively sorted. Source order is preserved within each zone.</summary>
        public IReadOnlyList<KeyValuePair<string, List<string>>> Zoned { get; }

        /// <summary>Identities with no usable electrical zone tag, in source order.</summary>
        public List<string> Unzoned { get; }

        /// <summary>Count of identities with an untrusted zone: a zone name but no panel-line coordinates.</summary>
        public int UnknownZoneCount { get; }

        internal ZonePartition(
            List<KeyValuePair<string, List<string>>> zoned,
            List<string> unzoned,
            int unknownZoneCount)
        {
            // Only the outer list is wrapped read-only; each zone's identity list and Unzoned stay
            // mutable and are shared with the caller.
            Zoned = zoned.AsReadOnly();
            Unzoned = unzoned;
            UnknownZoneCount = unknownZoneCount;
        }
    }
}
