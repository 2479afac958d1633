/*
 * Turns per-zone string demand into inverter assignments and provides the zone bookkeeping around
 * them. Each allocator takes zone demands in a fixed order. It places each one on an existing
 * inverter that has enough free MPPT inputs and lies within a distance limit, or else opens a new
 * inverter. It records each placement's MPPT range and, for zones that had to open a new inverter,
 * the nearest gap that was rejected. One path measures closeness between point sets; the other
 * uses bounding boxes and string-weighted centroids. Companion helpers map modules to zones, split
 * strings into zone buckets, count inverters per bucket and order inverters north to south.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Pure per-zone inverter allocation. No Autodesk API.
    ///
    /// An inverter has <c>numMppt</c> MPPT inputs of <c>stringsPerMppt</c> strings each, so an inverter whose
    /// strings are never shared is only filled to <c>numMppt</c>×<c>stringsPerMppt</c> and every remainder is
    /// wasted. A unit may instead span several zones by assigning MPPTs instead of strings, choosing among the
    /// groups with free MPPTs within the allowed gap. With no usable <c>stringsPerMppt</c> this drops to one zone
    /// per inverter.
    /// </summary>
    public static class ZoneInverterAllocation
    {
        public const int ShareGapModuleLengths = 10;

        /// <summary>
        /// Compares two allocations inverter by inverter and slot by slot, in order, on source
        /// bucket, strings, first MPPT and MPPT count. Zone names and the gap lists are not
        /// compared. Two nulls are equal; one null is not.
        /// </summary>
        public static bool SameInverters(SharedAllocation a, SharedAllocation b)
        {
            if (a == null || b == null) return a == null && b == null;
            if (a.Inverters.Count != b.Inverters.Count) return false;
            for (int inverter = 0; inverter < a.Inverters.Count; inverter++)
            {
                IReadOnlyList<ZoneInverterSlot> left = a.Inverters[inverter], right = b.Inverters[inverter];
                if (left.Count != right.Count) return false;
                for (int slot = 0; slot < left.Count; slot++)
                {
                    ZoneInverterSlot x = left[slot], y = right[slot];
                    if (x.SourceBucketIndex != y.SourceBucketIndex || x.Strings != y.Strings || x.FirstMppt != y.FirstMppt || x.MpptCount != y.MpptCount)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the box-based allocator with an unlimited gap and with requireFullMppts set. Any
        /// remainder may then join any inverter with enough free MPPTs, as long as every slot
        /// already on it fills whole MPPTs.
        /// </summary>
        public static SharedAllocation AllocateShared(IReadOnlyList<ZoneDemand> zones, int numMppt, int stringsPerMppt)
        {
            return AllocateShared(zones, numMppt, stringsPerMppt, double.PositiveInfinity, true);
        }

        /// <summary>
        /// Point-based allocator. Every bucket must fit one inverter on its own, so nothing is
        /// split here. Among the inverters that pass the checks, the fullest by strings wins. Ties
        /// go to the smaller gap, and then to the inverter holding the lowest source bucket index.
        /// </summary>
        public static SharedAllocation AllocateShared(IReadOnlyList<ZoneDemand> buckets,
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> points, int numMppt, int stringsPerMppt,
            double maxShareGap)
        {
            if (buckets == null || points == null || buckets.Count != points.Count || numMppt < 1 || stringsPerMppt < 1)
                throw new ArgumentException("Array buckets, points and positive MPPT capacity are required.");
            // checked makes an overflowing capacity throw instead of wrapping to a wrong limit.
            int capacity = checked(numMppt * stringsPerMppt);
            for (int i = 0; i < buckets.Count; i++)
                if (buckets[i] == null || buckets[i].Strings < 1 || buckets[i].Strings > capacity || points[i] == null || points[i].Count == 0)
                    throw new ArgumentException("Each array bucket must fit an inverter and have points.");
            var inverters = new List<List<ZoneInverterSlot>>();
            var gaps = new List<KeyValuePair<string, double>>();
            // Largest buckets first. Ties go by input index, so equal inputs always give the same
            // allocation.
            foreach (int bucketIndex in Enumerable.Range(0, buckets.Count)
                .OrderByDescending(i => buckets[i].Strings).ThenBy(i => i))
            {
                ZoneDemand demand = buckets[bucketIndex];
                // Ceiling division gives the MPPTs used. For example, 7 strings at 3 per MPPT
                // gives 1 + 6/3 = 3 MPPTs.
                int needed = 1 + (demand.Strings - 1) / stringsPerMppt;
                List<ZoneInverterSlot> chosen = null;
                double chosenGap = double.PositiveInfinity;
                double minimumGap = double.PositiveInfinity;
                int chosenUsed = -1;
                foreach (List<ZoneInverterSlot> inverter in inverters)
                {
                    if (inverter.Sum(s => s.MpptCount) + needed > numMppt) continue;
                    // An inverter holding a slot that leaves an MPPT partly filled takes no more
                    // zones. A zone name never shares an inverter with itself (compared
                    // ordinally).
                    if (inverter.Any(s => s.Strings % stringsPerMppt != 0 || string.Equals(s.ZoneName, demand.ZoneName, StringComparison.Ordinal))) continue;
                    double gap = 0;
                    foreach (ZoneInverterSlot placed in inverter)
                    {
                        double best = double.PositiveInfinity;
                        // Nearest squared distance between any point of this bucket and any point
                        // of the placed one. The cost is the product of the two point counts.
                        foreach ((double X, double Y) a in points[bucketIndex])
                            foreach ((double X, double Y) b in points[placed.SourceBucketIndex])
                            {
                                double dx = a.X - b.X, dy = a.Y - b.Y;
                                best = Math.Min(best, dx * dx + dy * dy);
                            }
                        // Takes the maximum over occupants, so a newcomer must be close to every
                        // zone already on the inverter, not just one.
                        gap = Math.Max(gap, Math.Sqrt(best));
                    }
                    // Recorded before the distance filter, so the reported gap is the closest
                    // inverter rejected only for distance. Inverters rejected for capacity or
                    // sharing rules are not counted.
                    minimumGap = Math.Min(minimumGap, gap);
                    // A non-positive maxShareGap rejects every candidate, which turns off sharing
                    // entirely.
                    if (maxShareGap <= 0 || gap > maxShareGap) continue;
                    int used = inverter.Sum(s => s.Strings);
                    // Skips a candidate that is less full, or equally full but farther, or tied on
                    // both without a strictly lower minimum bucket index. For example, used 6
                    // beats used 4 whatever the gaps.
                    if (chosen != null && (used < chosenUsed || (used == chosenUsed && (gap > chosenGap ||
                        (gap == chosenGap && inverter.Min(s => s.SourceBucketIndex) >= chosen.Min(s => s.SourceBucketIndex))))))
                        continue;
                    chosen = inverter;
                    chosenUsed = used;
                    chosenGap = gap;
                }
                if (chosen == null)
                {
                    // A gap entry is added only when some inverter reached the distance test. A
                    // new inverter opened because none had room adds nothing.
                    if (!double.IsPositiveInfinity(minimumGap)) gaps.Add(new KeyValuePair<string, double>(demand.ZoneName, minimumGap));
                    chosen = new List<ZoneInverterSlot>();
                    inverters.Add(chosen);
                }
                // FirstMppt is the sum of MPPTs already taken, so ranges are contiguous in
                // placement order. Slots of 2 and 1 MPPTs mean the next starts at 3.
                chosen.Add(new ZoneInverterSlot(demand.ZoneName, demand.Strings, chosen.Sum(s => s.MpptCount), needed, bucketIndex));
            }
            return new SharedAllocation(inverters.Select(b => (IReadOnlyList<ZoneInverterSlot>)b.AsReadOnly()).ToList(), gaps);
        }

        /// <summary>
        /// Box-based allocation with a distance limit. Partly filled MPPTs on an inverter do not
        /// block further sharing.
        /// </summary>
        public static SharedAllocation AllocateShared(IReadOnlyList<ZoneDemand> zones, int numMppt,
            int stringsPerMppt, double maxShareGap)
        {
            return AllocateShared(zones, numMppt, stringsPerMppt, maxShareGap, false);
        }

        /// <summary>
        /// Fills whole inverters from each zone first. Then it places the remainders one by one
        /// onto the nearest fitting bucket by centroid, or onto a new bucket.
        /// </summary>
        private static SharedAllocation AllocateShared(IReadOnlyList<ZoneDemand> zones, int numMppt,
            int stringsPerMppt, double maxShareGap, bool requireFullMppts)
        {
            // Evaluated before clamping. If either input is non-positive, each remainder gets its
            // own inverter, and the clamp to 1 only keeps the arithmetic valid.
            bool haveShareCapacity = numMppt > 0 && stringsPerMppt > 0;
            numMppt = Math.Max(1, numMppt); stringsPerMppt = Math.Max(1, stringsPerMppt);
            int capacity = checked(numMppt * stringsPerMppt);
            var shares = new List<SharedBucket>();
            var partial = new List<ZoneDemand>();
            var gaps = new List<KeyValuePair<string, double>>();

            // Place whole inverters first, then choose shared MPPT groups from the remainders.
            foreach (ZoneDemand z in zones ?? new ZoneDemand[0])
            {
                // Zones with no strings produce nothing.
                if (z.Strings <= 0) continue;
                // For example, 25 strings at capacity 12 give two full buckets and a remainder of
                // 1. Full buckets use every MPPT, so the capacity test below never lets a
                // remainder join them.
                for (int whole = 0; whole < z.Strings / capacity; whole++)
                { var bucket = new SharedBucket(); bucket.Add(z, capacity, numMppt); shares.Add(bucket); }
                int remainder = z.Strings % capacity;
                // The remainder keeps the zone's centroid and box so it can be matched by
                // distance.
                if (remainder > 0) partial.Add(new ZoneDemand {
                    ZoneName = z.ZoneName, Strings = remainder, X = z.X, Y = z.Y,
                    MinX = z.MinX, MinY = z.MinY, MaxX = z.MaxX, MaxY = z.MaxY });
            }

            // Remainders needing the most MPPTs go first. OrderByDescending is stable, so ties
            // keep zone input order.
            foreach (ZoneDemand zone in partial.OrderByDescending(z => 1 + (z.Strings - 1) / stringsPerMppt))
            {
                int mpptNeeded = 1 + (zone.Strings - 1) / stringsPerMppt;
                SharedBucket chosen = null;
                double chosenGap = double.PositiveInfinity;
                double minimumGap = double.PositiveInfinity;
                if (haveShareCapacity) foreach (SharedBucket bucket in shares)
                {
                    if (bucket.UsedMppt + mpptNeeded > numMppt) continue;
                    // Only the unlimited-gap overload sets this rule, which keeps shared inverters
                    // on whole-MPPT slots.
                    if (requireFullMppts && bucket.Slots.Any(slot => slot.Strings % stringsPerMppt != 0))
                        continue;
                    // The gap is the largest box distance to the bucket's combined box or to any
                    // member zone. The zone must therefore be near every member.
                    double gap = BoxGap(zone, bucket.MinX, bucket.MinY, bucket.MaxX, bucket.MaxY);
                    gap = Math.Max(gap, bucket.Zones.Max(other =>
                        BoxGap(zone, other.MinX, other.MinY, other.MaxX, other.MaxY)));
                    minimumGap = Math.Min(minimumGap, gap);
                    if (maxShareGap <= 0 || gap > maxShareGap) continue;
                    // Among buckets within the limit, the one whose string-weighted centroid is
                    // nearest wins. Here chosenGap holds that squared distance, not a box gap, and
                    // the strict comparison keeps the earlier bucket on ties.
                    double dx = bucket.WeightedX / bucket.Strings - zone.X;
                    double dy = bucket.WeightedY / bucket.Strings - zone.Y;
                    double distance = dx * dx + dy * dy;
                    if (chosen == null || distance < chosenGap) { chosen = bucket; chosenGap = distance; }
                }
                if (chosen == null) {
                    if (!double.IsPositiveInfinity(minimumGap)) gaps.Add(new KeyValuePair<string, double>(zone.ZoneName, minimumGap));
                    chosen = new SharedBucket(); shares.Add(chosen);
                }
                chosen.Add(zone, zone.Strings, mpptNeeded);
            }
            // Slots from this path carry -1 as their source bucket index.
            return new SharedAllocation(shares.Select(s => (IReadOnlyList<ZoneInverterSlot>)s.Slots.AsReadOnly()).ToList(), gaps);
        }

        /// <summary>
        /// Accumulates one inverter: its slots and zones, MPPTs and strings used, the union
        /// bounding box and string-weighted coordinate sums for the centroid.
        /// </summary>
        private sealed class SharedBucket
        {
            internal readonly List<ZoneInverterSlot> Slots = new List<ZoneInverterSlot>();
            internal readonly List<ZoneDemand> Zones = new List<ZoneDemand>();
            internal int UsedMppt, Strings;
            internal double WeightedX, WeightedY, MinX, MinY, MaxX, MaxY;

            internal void Add(ZoneDemand zone, int strings, int mppts)
            {
                // The first zone sets the box outright; later zones widen it.
                MinX = Slots.Count == 0 ? zone.MinX : Math.Min(MinX, zone.MinX);
                MinY = Slots.Count == 0 ? zone.MinY : Math.Min(MinY, zone.MinY);
                MaxX = Slots.Count == 0 ? zone.MaxX : Math.Max(MaxX, zone.MaxX);
                MaxY = Slots.Count == 0 ? zone.MaxY : Math.Max(MaxY, zone.MaxY);
                Zones.Add(zone);
                // The slot starts at the MPPTs used so far, before the counters below advance.
                Slots.Add(new ZoneInverterSlot(zone.ZoneName, strings, UsedMppt, mppts, -1));
                UsedMppt += mppts; Strings += strings; WeightedX += zone.X * strings; WeightedY += zone.Y * strings;
            }
        }

        /// <summary>
        /// Euclidean distance between two axis-aligned boxes, which is zero when they overlap or
        /// touch. For example, a zone spanning X 0..2 against a box spanning 5..8, overlapping in
        /// Y, gives max(5−2, 0−8) = 3.
        /// </summary>
        private static double BoxGap(ZoneDemand zone, double minX, double minY, double maxX, double maxY)
        {
            double xGap = Math.Max(0, Math.Max(minX - zone.MaxX, zone.MinX - maxX));
            double yGap = Math.Max(0, Math.Max(minY - zone.MaxY, zone.MinY - maxY));
            return Math.Sqrt(xGap * xGap + yGap * yGap);
        }

        /// <summary>Panel → zone membership: the zone holding the most of a string's already
        /// resolved modules, or null when none is zoned (the string is then unzoned, not misfiled).</summary>
        public static string ZoneOfModules(IEnumerable<string> moduleHandles, IReadOnlyDictionary<string, string> panelZoneIndex)
        {
            if (moduleHandles == null || panelZoneIndex == null) return null;
            var tally = new Dictionary<string, int>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (string handle in moduleHandles)
            {
                // Handles are upper-cased before lookup, so the index must be keyed in upper case.
                // Blank handles, unknown handles and blank zones are skipped.
                if (string.IsNullOrEmpty(handle) || !panelZoneIndex.TryGetValue(handle.ToUpperInvariant(), out string zone)
                    || string.IsNullOrEmpty(zone)) continue;
                // Records first appearance. The strict comparison below gives ties to the zone
                // seen first: A,B,B,A yields A.
                if (!tally.TryGetValue(zone, out int count)) order.Add(zone);
                tally[zone] = count + 1;
            }
            string best = null;
            int bestCount = 0;
            foreach (string z in order) if (tally[z] > bestCount) { best = z; bestCount = tally[z]; }
            return best;
        }

        /// <summary>Panel → zone membership: split resolved strings into per-zone buckets in
        /// configuration order plus an unzoned bucket. A zone string naming no
        /// configured zone falls to the unzoned bucket and is counted as unconfigured; zoned buckets may be empty.</summary>
        public static ZonePartition Partition(IEnumerable<KeyValuePair<string, string>> stringZones,
            IEnumerable<string> configuredZoneNames)
        {
            var buckets = new List<KeyValuePair<string, List<string>>>();
            // Names are trimmed and compared ordinally, so differently cased names become separate
            // zones.
            var byName = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (string raw in configuredZoneNames ?? Enumerable.Empty<string>())
            {
                string name = raw?.Trim();
                if (string.IsNullOrEmpty(name) || byName.ContainsKey(name)) continue;
                var handles = new List<string>();
                byName.Add(name, handles);
                buckets.Add(new KeyValuePair<string, List<string>>(name, handles));
            }
            var unzoned = new List<string>();
            int unconfigured = 0;
            foreach (KeyValuePair<string, string> pair in stringZones ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                // Blank or missing zones go to unzoned without counting as unconfigured.
                string zone = pair.Value?.Trim();
                if (!string.IsNullOrEmpty(zone) && byName.TryGetValue(zone, out List<string> handles)) handles.Add(pair.Key);
                else { unzoned.Add(pair.Key); if (!string.IsNullOrEmpty(zone)) unconfigured++; }
            }
            return new ZonePartition(buckets, unzoned, unconfigured);
        }

        /// <summary>Strings of the last share left over beyond whole multiples of the capacity.</summary>
        public static int LastShareRemainder(ZoneAllocationResult r, int capacity)
        {
            // The last share is the unzoned bucket whenever it has strings. For example, 25
            // strings at capacity 12 leave 1, and an exact multiple leaves 0. A non-positive
            // capacity becomes 1, which always gives 0.
            if (r == null || r.Shares.Count == 0) return 0;
            return r.Shares[r.Shares.Count - 1].Strings % (capacity > 0 ? capacity : 1);
        }

        /// <summary>Materialise a bucket's strings from their source rows.
        /// Unknown handles become a handle-only row; the source rows are never mutated.</summary>
        public static List<Dictionary<string, string>> BuildBucket(IEnumerable<string> handles,
            IReadOnlyDictionary<string, Dictionary<string, string>> originals)
        {
            // Copies each found row into a new dictionary and keeps handle order. Repeated handles
            // yield repeated rows.
            var bucket = new List<Dictionary<string, string>>();
            foreach (string handle in handles)
                bucket.Add(originals.TryGetValue(handle, out Dictionary<string, string> row)
                    ? new Dictionary<string, string>(row)
                    : new Dictionary<string, string> { { "string_handle", handle } });
            return bucket;
        }

        /// <summary>Whether the post-write capacity offer applies: only without zones, outside automation and
        /// when it would be offered globally.</summary>
        public static bool ShouldOfferResize(bool zonesActive, bool automation, bool wouldOfferGlobally)
        {
            return !zonesActive && !automation && wouldOfferGlobally;
        }

        /// <summary>A fixed inverter count cannot carry N strings when <c>count × inputsPerBox &lt; N</c>.
        /// Non-positive inputs count as no capacity.</summary>
        public static bool FixedCountHasCapacity(int boxes, int inputsPerBox, int strings)
        {
            // The long multiplication cannot overflow int. With boxes and inputs positive, a
            // non-positive string count always fits.
            return boxes > 0 && inputsPerBox > 0 && (long)boxes * inputsPerBox >= strings;
        }

        /// <summary>Block count: under zones the forced count is the zone-derived total;
        /// otherwise the suggested forced count when positive.</summary>
        public static int ResolveBlockCount(int zoneTotal, bool zonesActive, int suggestedForcedCount, out bool forcedApplied)
        {
            forcedApplied = false;
            // A zone total of zero under zones falls through to the suggested count, as when zones
            // are off.
            if (zonesActive && zoneTotal > 0) return zoneTotal;
            forcedApplied = suggestedForcedCount > 0;
            return forcedApplied ? suggestedForcedCount : zoneTotal;
        }

        /// <summary>North-to-south inverter order used when one zone owns multiple inverters: rows within a band,
        /// then west-to-east. A zero band is an exact descending row sort.</summary>
        public static IReadOnlyList<int> OrderByRowBand(IReadOnlyList<(double X, double Y)> centroids, double band)
        {
            if (centroids == null) return new int[0];
            // Northmost first. The stable sort keeps index order among equal Y values.
            var indexes = Enumerable.Range(0, centroids.Count).OrderByDescending(i => centroids[i].Y).ToArray();
            // Without a band, exact Y descending, then X ascending.
            if (band <= 0) return indexes.OrderByDescending(i => centroids[i].Y).ThenBy(i => centroids[i].X).ToArray();
            var result = new List<int>(indexes.Length);
            for (int start = 0; start < indexes.Length; )
            {
                int end = start + 1;
                // Each band spans from its top element downward, not from neighbour to neighbour.
                // With band 2 and Y values 10, 9, 7.5, the first band holds 10 and 9 (10−9 = 1),
                // and 7.5 starts a new band (10−7.5 = 2.5).
                for (double top = centroids[indexes[start]].Y; end < indexes.Length && top - centroids[indexes[end]].Y <= band; end++) { }
                // Within a band, west to east, with index breaking ties.
                result.AddRange(indexes.Skip(start).Take(end - start).OrderBy(i => centroids[i].X).ThenBy(i => i));
                start = end;
            }
            return result;
        }

        /// <summary>Per zone in configuration order, then the unzoned bucket, the number of inverters needed at
        /// <paramref name="stringsPerInverter"/> and the fill of the last one; buckets without strings are
        /// skipped. The result carries the total inverter count.</summary>
        public static ZoneAllocationResult Allocate(IReadOnlyList<KeyValuePair<string, int>> zoneStringCounts,
            int unzonedStrings, int stringsPerInverter)
        {
            // A non-positive capacity is treated as 1 string per inverter.
            int capacity = stringsPerInverter > 0 ? stringsPerInverter : 1;
            var shares = new List<ZoneShare>();
            int total = 0;
            if (zoneStringCounts != null)
                foreach (KeyValuePair<string, int> zone in zoneStringCounts) AddShare(shares, zone.Key, zone.Value, capacity, ref total);
            // The unzoned bucket always comes last, with a null name.
            AddShare(shares, null, unzonedStrings, capacity, ref total);
            return new ZoneAllocationResult(shares, total);
        }

        private static void AddShare(List<ZoneShare> shares, string name, int strings, int capacity, ref int total)
        {
            if (strings <= 0) return;
            // Ceiling count and last-inverter fill. For example, 25 strings at 12 gives count 3
            // and fill (1 + 24 % 12)/12 = 1/12, while 24 strings gives count 2 and fill 12/12 = 1.
            int count = 1 + (strings - 1) / capacity;
            double fill = (double)(1 + (strings - 1) % capacity) / capacity;
            shares.Add(new ZoneShare(name, strings, count, fill));
            total += count;
        }
    }
}
