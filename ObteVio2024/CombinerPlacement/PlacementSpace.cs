/*
 * Turns string summaries into physical row segments, then groups those segments into subarray
 * blocks. Strings are bucketed by row index and ordered by their projected position along the row
 * direction. Each row is cut into segments wherever consecutive strings sit farther apart than the
 * typical spacing plus a resolved gap. Each segment becomes a keyed RowExtentXY, and its bounds
 * are replaced by matching tracker axes when any line up. Building extents writes PhysicalRowKey
 * back onto each input string, and a final pass assigns each extent to a block using its
 * perpendicular center and along-row range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObteVio.CombinerPlacement
{
    /// <summary>
    /// Holds the result of Create: row extents keyed by segment key, the alleys as given, and the
    /// gap used for splitting rows.
    /// </summary>
    public sealed class PlacementSpace
    {
        /// <summary>
        /// Supplies the fallback for any option that is zero, negative or NaN, through
        /// PositiveOrDefault; created once and shared by all calls.
        /// </summary>
        private static readonly CombinerPlacementOptions DefaultOptions = CombinerPlacementOptions.CreateDefault();
        /// <summary>
        /// Keyed by "row:{rowIndex}:seg:{segmentIndex}", the same key written into each member
        /// string's PhysicalRowKey.
        /// </summary>
        private readonly Dictionary<string, RowExtentXY> _rowExtents;
        private PlacementSpace(
            Dictionary<string, RowExtentXY> rowExtents,
            IReadOnlyList<Alley> alleys,
            double rowSegmentGapFt)
        {
            // Null inputs become empty collections, so RowExtents and Alleys are never null for
            // readers.
            _rowExtents = rowExtents ?? new Dictionary<string, RowExtentXY>();
            Alleys = alleys ?? new List<Alley>();
            RowSegmentGapFt = rowSegmentGapFt;
        }

        /// <summary>
        /// Exposes the mutable dictionary through a read-only view; the dictionary itself is not
        /// copied.
        /// </summary>
        public IReadOnlyDictionary<string, RowExtentXY> RowExtents => _rowExtents;
        public IReadOnlyList<Alley> Alleys { get; private set; }
        public double RowSegmentGapFt { get; private set; }

        /// <summary>
        /// Builds the extents and the split gap in one pass, then stores the alleys alongside them
        /// without examining them.
        /// </summary>
        public static PlacementSpace Create(
            IReadOnlyList<StringSummary> strings,
            IReadOnlyList<TrackerRowInputXY> trackerRows,
            IReadOnlyList<Alley> alleys,
            CombinerPlacementOptions options)
        {
            var extents = BuildRowExtents(strings, trackerRows, options, out double rowSegmentGapFt);
            return new PlacementSpace(extents, alleys, rowSegmentGapFt);
        }

        /// <summary>
        /// Overload for callers that need only the extents; the resolved gap is discarded.
        /// </summary>
        internal static Dictionary<string, RowExtentXY> BuildRowExtents(
            IReadOnlyList<StringSummary> strings,
            IReadOnlyList<TrackerRowInputXY> trackerRows,
            CombinerPlacementOptions options)
        {
            return BuildRowExtents(strings, trackerRows, options, out _);
        }

        /// <summary>
        /// Runs three stages that must stay in this order: bucket and project strings, derive the
        /// typical spacing from all rows before any row is split, then attach subarray blocks once
        /// every segment exists, because block assignment compares segments across rows.
        /// </summary>
        internal static Dictionary<string, RowExtentXY> BuildRowExtents(
            IReadOnlyList<StringSummary> strings,
            IReadOnlyList<TrackerRowInputXY> trackerRows,
            CombinerPlacementOptions options,
            out double rowSegmentGapFt)
        {
            // A null options object falls back to a fresh default set; the helpers below read
            // options without null checks.
            options = options ?? CombinerPlacementOptions.CreateDefault();
            var result = new Dictionary<string, RowExtentXY>();
            if (strings == null)
            {
                // With no strings there is no spacing estimate, so the gap comes from the fallback
                // path of ResolveRowSegmentGap.
                rowSegmentGapFt = ResolveRowSegmentGap(options, 0);
                return result;
            }

            // Buckets are keyed by RowIndex alone, so strings from different panel groups that
            // share an index land in one bucket.
            var byRow = new Dictionary<int, List<RowProjection>>();
            for (int i = 0; i < strings.Count; i++)
            {
                var s = strings[i];
                if (s == null)
                {
                    continue;
                }

                // Each string is projected with its own row angle; Along is its coordinate in the
                // row direction, e.g. a point (10, 0) gives 10 at angle 0 and 0 at angle π/2.
                double angle = s.RowAngleRad;
                double cs = Math.Cos(angle);
                double sn = Math.Sin(angle);
                XY placementPoint = ResolveStringPlacementPoint(s);
                double along = placementPoint.X * cs + placementPoint.Y * sn;

                if (!byRow.TryGetValue(s.RowIndex, out var bucket))
                {
                    bucket = new List<RowProjection>();
                    byRow[s.RowIndex] = bucket;
                }

                bucket.Add(new RowProjection { String = s, Along = along });
            }

            // Median spacing between consecutive strings along their rows, pooled across all rows;
            // the split threshold below depends on it.
            double rowPitchFt = ResolveTypicalRowPitch(byRow);
            rowSegmentGapFt = ResolveRowSegmentGap(options, rowPitchFt);

            foreach (var kvp in byRow)
            {
                var rps = kvp.Value;
                if (rps.Count == 0)
                {
                    continue;
                }

                // Splitting compares neighbours, so the bucket must be ordered by Along;
                // ResolveTypicalRowPitch has already sorted buckets holding two or more strings.
                rps.Sort((a, b) => a.Along.CompareTo(b.Along));

                var segment = new List<StringSummary>();
                // segmentIndex restarts at 0 for each row, so the row and segment pair keeps keys
                // unique.
                int segmentIndex = 0;
                RowProjection prev = null;
                for (int i = 0; i < rps.Count; i++)
                {
                    var current = rps[i];
                    // A split flushes the strings gathered so far as one segment before the
                    // current string starts the next.
                    if (segment.Count > 0 && ShouldSplitRowGap(prev, current, rowPitchFt, rowSegmentGapFt))
                    {
                        AddRowExtentSegment(result, kvp.Key, segmentIndex, segment, trackerRows, options);
                        segmentIndex++;
                        // Clearing is harmless because AddRowExtentSegment does not keep a
                        // reference to this list.
                        segment.Clear();
                    }

                    segment.Add(current.String);
                    prev = current;
                }

                // The last segment of each row has no following gap to trigger it, so it is
                // flushed after the loop.
                AddRowExtentSegment(result, kvp.Key, segmentIndex, segment, trackerRows, options);
            }

            // Block assignment reads the finished dictionary and mutates its extents in place.
            AttachSubarrayBlocks(result, options);

            return result;
        }

        /// <summary>
        /// Turns one run of strings into a RowExtentXY. Along-row bounds span each endpoint and
        /// placement point, and CenterT is the median perpendicular offset. Tracker axes may then
        /// replace those bounds, and each string in the run is stamped with the segment's key.
        /// </summary>
        private static void AddRowExtentSegment(
            Dictionary<string, RowExtentXY> result,
            int rowIndex,
            int segmentIndex,
            List<StringSummary> segment,
            IReadOnlyList<TrackerRowInputXY> trackerRows,
            CombinerPlacementOptions options)
        {
            if (segment == null || segment.Count == 0)
            {
                return;
            }

            // The whole segment is projected with its first string's angle, even if later strings
            // carry a different one.
            double angle = segment[0].RowAngleRad;
            double cs = Math.Cos(angle);
            double sn = Math.Sin(angle);
            // Sentinels that any comparable projection replaces; if none does, for example when
            // every coordinate is NaN, the check below returns without adding an extent.
            double minU = double.MaxValue;
            double maxU = double.MinValue;
            XY minPoint = new XY();
            XY maxPoint = new XY();
            for (int i = 0; i < segment.Count; i++)
            {
                var s = segment[i];
                // Both endpoint panel centers and the placement point count, so the extent covers
                // the full string, not just its center.
                AccumulateRowExtentPoint(s.EndpointA, cs, sn, ref minU, ref maxU, ref minPoint, ref maxPoint);
                AccumulateRowExtentPoint(s.EndpointB, cs, sn, ref minU, ref maxU, ref minPoint, ref maxPoint);
                AccumulateRowExtentPoint(ResolveStringPlacementPoint(s), cs, sn, ref minU, ref maxU, ref minPoint, ref maxPoint);
            }

            if (minU == double.MaxValue)
            {
                return;
            }

            // Invariant culture keeps keys such as "row:3:seg:1" free of culture-specific number
            // formatting.
            string key = "row:" + rowIndex.ToString(CultureInfo.InvariantCulture) + ":seg:" + segmentIndex.ToString(CultureInfo.InvariantCulture);
            var extent = new RowExtentXY
            {
                Key = key,
                RowIndex = rowIndex,
                RowAngleRad = angle,
                MinPoint = minPoint,
                MaxPoint = maxPoint,
                MinU = minU,
                MaxU = maxU,
                CenterT = SegmentCenterT(segment, cs, sn),
                HasProjectionBounds = true,
            };
            // Tracker matching may replace the string-based bounds with tracker axis bounds; when
            // no tracker matches, the values set above stand.
            ApplyTrackerExtent(extent, segment, trackerRows, options);
            result[key] = extent;
            // Writes into the caller's StringSummary objects; a later call overwrites an earlier
            // key.
            for (int i = 0; i < segment.Count; i++)
            {
                segment[i].PhysicalRowKey = key;
            }
        }

        /// <summary>
        /// Finds tracker rows that run parallel to the segment, lie on the same physical row and
        /// overlap it along the row. It then sets the extent's along bounds to the outermost
        /// matched axis endpoints, records the widest chord width and collects their rack segments.
        /// Nothing changes unless at least one tracker matches.
        /// </summary>
        private static void ApplyTrackerExtent(
            RowExtentXY extent,
            List<StringSummary> segment,
            IReadOnlyList<TrackerRowInputXY> trackerRows,
            CombinerPlacementOptions options)
        {
            if (extent == null || segment == null || segment.Count == 0
                || trackerRows == null || trackerRows.Count == 0)
            {
                return;
            }

            double angle = extent.RowAngleRad;
            double cs = Math.Cos(angle);
            double sn = Math.Sin(angle);
            double stringMinU = double.MaxValue;
            double stringMaxU = double.MinValue;
            var stringCenters = new List<double>(segment.Count);
            for (int i = 0; i < segment.Count; i++)
            {
                // Only placement points are used here, not endpoints, so the along range tested
                // against trackers can be narrower than the extent built from endpoints.
                ProjectRow(ResolveStringPlacementPoint(segment[i]), cs, sn, out double u, out double t);
                if (u < stringMinU)
                {
                    stringMinU = u;
                }

                if (u > stringMaxU)
                {
                    stringMaxU = u;
                }

                stringCenters.Add(t);
            }

            if (stringMinU == double.MaxValue || stringCenters.Count == 0)
            {
                return;
            }

            // The median perpendicular offset limits the effect of outlying strings; it equals the
            // CenterT that SegmentCenterT computed for the same points and angle.
            double stringCenterT = Median(stringCenters);
            double trackerMinU = double.MaxValue;
            double trackerMaxU = double.MinValue;
            XY trackerMin = new XY();
            XY trackerMax = new XY();
            double chordWidth = 0;
            var rackSegments = new List<TrackerRackSegmentXY>();
            bool foundTracker = false;
            for (int i = 0; i < trackerRows.Count; i++)
            {
                var tr = trackerRows[i];
                if (tr == null)
                {
                    continue;
                }

                double dx = tr.AxisEnd.X - tr.AxisStart.X;
                double dy = tr.AxisEnd.Y - tr.AxisStart.Y;
                // A zero-length axis has no direction to compare, so it is skipped.
                if (dx * dx + dy * dy < 1e-9)
                {
                    continue;
                }

                // Undirected comparison treats an axis drawn end-to-start the same as
                // start-to-end; 0.12 rad is about 6.9 degrees.
                double trackerAngle = NormalizeUndirectedAngle(Math.Atan2(dy, dx));
                if (AngleDiffUndirected(angle, trackerAngle) > 0.12)
                {
                    continue;
                }

                ProjectRow(tr.AxisStart, cs, sn, out double startU, out double startT);
                ProjectRow(tr.AxisEnd, cs, sn, out double endU, out double endT);
                double trackerRowMinU = Math.Min(startU, endU);
                double trackerRowMaxU = Math.Max(startU, endU);
                // The axis midpoint's perpendicular offset gives the tracker row's position across
                // rows.
                double trackerRowT = (startT + endT) * 0.5;
                // The tolerance comes from TrackerRowClusterer, with this tracker's chord width
                // passed as both arguments.
                double tolerance = TrackerRowClusterer.SamePhysicalRowToleranceFt(tr.ChordWidth, tr.ChordWidth);
                if (Math.Abs(trackerRowT - stringCenterT) > tolerance)
                {
                    continue;
                }

                // Padding lets a tracker that ends just short of the strings still match. Example:
                // strings span u 100 to 300 with padding 10; a tracker spanning 305 to 500
                // matches, one starting at 311 does not.
                double padding = PositiveOrDefault(
                    options.TrackerRowMatchAlongPaddingFt,
                    DefaultOptions.TrackerRowMatchAlongPaddingFt);
                if (trackerRowMaxU < stringMinU - padding || trackerRowMinU > stringMaxU + padding)
                {
                    continue;
                }

                foundTracker = true;
                // The widest matching chord is kept, so one wide tracker sets ChordWidthFt for the
                // whole extent.
                if (tr.ChordWidth > chordWidth)
                {
                    chordWidth = tr.ChordWidth;
                }

                AddRackSegments(rackSegments, tr);
                // Both axis ends are checked separately, so the stored point is whichever end lies
                // farthest out, whatever the axis orientation.
                if (startU < trackerMinU)
                {
                    trackerMinU = startU;
                    trackerMin = tr.AxisStart;
                }

                if (endU < trackerMinU)
                {
                    trackerMinU = endU;
                    trackerMin = tr.AxisEnd;
                }

                if (startU > trackerMaxU)
                {
                    trackerMaxU = startU;
                    trackerMax = tr.AxisStart;
                }

                if (endU > trackerMaxU)
                {
                    trackerMaxU = endU;
                    trackerMax = tr.AxisEnd;
                }
            }

            if (!foundTracker)
            {
                return;
            }

            // Along bounds now describe the matched tracker axes rather than the strings, so they
            // can be longer or shorter than the string-based span.
            extent.MinPoint = trackerMin;
            extent.MaxPoint = trackerMax;
            extent.MinU = trackerMinU;
            extent.MaxU = trackerMaxU;
            extent.CenterT = stringCenterT;
            extent.ChordWidthFt = chordWidth;
            extent.RackSegments = rackSegments;
            extent.HasProjectionBounds = true;
        }

        /// <summary>
        /// Copies a tracker's own rack segments when it has any, skipping null entries; otherwise
        /// adds a single segment built from the tracker's handle, axis and chord width.
        /// </summary>
        private static void AddRackSegments(List<TrackerRackSegmentXY> target, TrackerRowInputXY tracker)
        {
            if (target == null || tracker == null)
            {
                return;
            }

            if (tracker.RackSegments != null && tracker.RackSegments.Count > 0)
            {
                for (int i = 0; i < tracker.RackSegments.Count; i++)
                {
                    var rack = tracker.RackSegments[i];
                    if (rack != null)
                    {
                        target.Add(rack);
                    }
                }
                return;
            }

            target.Add(new TrackerRackSegmentXY
            {
                Handle = tracker.Handle,
                AxisStart = tracker.AxisStart,
                AxisEnd = tracker.AxisEnd,
                ChordWidth = tracker.ChordWidth,
            });
        }

        /// <summary>
        /// Median perpendicular coordinate of the segment's placement points; an empty or null
        /// segment yields 0 through Median.
        /// </summary>
        private static double SegmentCenterT(List<StringSummary> segment, double cs, double sn)
        {
            var centers = new List<double>();
            if (segment != null)
            {
                for (int i = 0; i < segment.Count; i++)
                {
                    ProjectRow(ResolveStringPlacementPoint(segment[i]), cs, sn, out _, out double t);
                    centers.Add(t);
                }
            }

            return Median(centers);
        }

        /// <summary>
        /// Running bounds of one block while rows are assigned: the along-row range and the lowest
        /// and highest CenterT among its rows.
        /// </summary>
        private sealed class SubarrayBlock
        {
            public int Id;
            public double MinU;
            public double MaxU;
            public double MinCenterT;
            public double MaxCenterT;
        }

        /// <summary>
        /// Greedy clustering: rows are visited in order of CenterT. Each row joins the best-scoring
        /// block whose highest CenterT is within the gap threshold and whose along range overlaps
        /// or nearly touches its own. Otherwise the row opens a new block.
        /// </summary>
        private static void AttachSubarrayBlocks(
            Dictionary<string, RowExtentXY> extents,
            CombinerPlacementOptions options)
        {
            if (extents == null || extents.Count == 0)
            {
                return;
            }

            var rows = new List<RowExtentXY>();
            foreach (var kvp in extents)
            {
                var row = kvp.Value;
                if (row != null && row.HasProjectionBounds)
                {
                    rows.Add(row);
                }
            }

            if (rows.Count == 0)
            {
                return;
            }

            // Ordering by CenterT makes the row-to-block test one-sided: tGap only measures how
            // far a row lies beyond a block's highest CenterT. MinU orders rows that share a
            // CenterT.
            rows.Sort((a, b) =>
            {
                int cmp = a.CenterT.CompareTo(b.CenterT);
                return cmp != 0 ? cmp : a.MinU.CompareTo(b.MinU);
            });

            double medianPitch = EstimateRowPitch(rows);
            double minRowGap = PositiveOrDefault(options.SubarrayBlockMinGapFt, DefaultOptions.SubarrayBlockMinGapFt);
            double pitchMultiplier = PositiveOrDefault(
                options.SubarrayBlockGapMultiplier,
                DefaultOptions.SubarrayBlockGapMultiplier);
            double alongTolerance = PositiveOrDefault(
                options.SubarrayBlockAlongToleranceFt,
                DefaultOptions.SubarrayBlockAlongToleranceFt);
            // Example: a median pitch of 20 and a multiplier of 1.5 let rows up to 30 beyond a
            // block's last row join it, unless the minimum gap option is larger.
            double tGapThreshold = Math.Max(minRowGap, medianPitch * pitchMultiplier);

            var blocks = new List<SubarrayBlock>();
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                SubarrayBlock best = null;
                double bestScore = double.MaxValue;
                for (int j = 0; j < blocks.Count; j++)
                {
                    var candidate = blocks[j];
                    // Clamped at zero, so a row level with or inside the block's span counts as
                    // adjacent.
                    double tGap = Math.Max(0, row.CenterT - candidate.MaxCenterT);
                    if (tGap > tGapThreshold)
                    {
                        continue;
                    }

                    if (!IntervalsOverlapOrNear(row.MinU, row.MaxU, candidate.MinU, candidate.MaxU, alongTolerance))
                    {
                        continue;
                    }

                    double overlap = Math.Min(row.MaxU, candidate.MaxU) - Math.Max(row.MinU, candidate.MinU);
                    // Lower score wins: the perpendicular gap dominates, and overlap, scaled by
                    // 0.001, mainly separates candidates at nearly equal gaps. Example: gap 5 with
                    // overlap 200 scores 4.8 and gap 5 with overlap 50 scores 4.95, so the first
                    // is chosen.
                    double score = tGap - Math.Max(0, overlap) * 0.001;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = candidate;
                    }
                }

                if (best == null)
                {
                    // Ids start at 1 and equal the block's list position plus one.
                    best = new SubarrayBlock
                    {
                        Id = blocks.Count + 1,
                        MinU = row.MinU,
                        MaxU = row.MaxU,
                        MinCenterT = row.CenterT,
                        MaxCenterT = row.CenterT,
                    };
                    blocks.Add(best);
                }

                // The row widens its block before the bounds are copied to it; rows assigned
                // earlier keep the older, narrower bounds until the pass below.
                best.MinU = Math.Min(best.MinU, row.MinU);
                best.MaxU = Math.Max(best.MaxU, row.MaxU);
                best.MinCenterT = Math.Min(best.MinCenterT, row.CenterT);
                best.MaxCenterT = Math.Max(best.MaxCenterT, row.CenterT);
                row.SubarrayBlockId = best.Id;
                row.BlockMinU = best.MinU;
                row.BlockMaxU = best.MaxU;
                row.BlockMinT = best.MinCenterT;
                row.BlockMaxT = best.MaxCenterT;
                // One pitch estimated over all rows is shared by every block.
                row.BlockRowPitchFt = medianPitch;
                row.HasSubarrayBlock = true;
            }

            // Refreshes each row with its block's final bounds. Example: a row assigned when its
            // block spanned u 0 to 100 shows 0 to 150 after a later row extended the block.
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var block = FindBlock(blocks, row.SubarrayBlockId);
                if (block == null)
                {
                    continue;
                }

                row.BlockMinU = block.MinU;
                row.BlockMaxU = block.MaxU;
                row.BlockMinT = block.MinCenterT;
                row.BlockMaxT = block.MaxCenterT;
            }
        }

        /// <summary>
        /// Linear search by Id; returns null when no block carries it.
        /// </summary>
        private static SubarrayBlock FindBlock(List<SubarrayBlock> blocks, int id)
        {
            if (blocks == null)
            {
                return null;
            }

            for (int i = 0; i < blocks.Count; i++)
            {
                if (blocks[i].Id == id)
                {
                    return blocks[i];
                }
            }

            return null;
        }

        /// <summary>
        /// The gap is the distance between the intervals and is negative when they overlap.
        /// Example: [0, 100] and [105, 200] give 5, which a tolerance of 10 counts as near.
        /// </summary>
        private static bool IntervalsOverlapOrNear(
            double aMin,
            double aMax,
            double bMin,
            double bMax,
            double tolerance)
        {
            double gap = Math.Max(aMin, bMin) - Math.Min(aMax, bMax);
            return gap <= tolerance;
        }

        /// <summary>
        /// Median spacing between consecutive CenterT values across all rows, keeping only gaps
        /// between 1 and 120. Fewer than two rows, or no qualifying gap, falls back to 24.
        /// </summary>
        private static double EstimateRowPitch(List<RowExtentXY> rows)
        {
            if (rows == null || rows.Count < 2)
            {
                return 24.0;
            }

            var ts = new List<double>(rows.Count);
            for (int i = 0; i < rows.Count; i++)
            {
                ts.Add(rows[i].CenterT);
            }
            ts.Sort();

            var gaps = new List<double>();
            for (int i = 1; i < ts.Count; i++)
            {
                double gap = ts[i] - ts[i - 1];
                if (gap > 1.0 && gap < 120.0)
                {
                    gaps.Add(gap);
                }
            }

            double median = Median(gaps);
            return median > 0 ? median : 24.0;
        }

        /// <summary>
        /// Sorts the caller's list in place and returns the upper middle element for even counts,
        /// e.g. [1, 2, 3, 4] gives 3; an empty or null list gives 0.
        /// </summary>
        private static double Median(List<double> values)
        {
            if (values == null || values.Count == 0)
            {
                return 0;
            }

            values.Sort();
            return values[values.Count / 2];
        }

        /// <summary>
        /// Smallest angle between two undirected lines, in the range 0 to π/2. Example: 0.05 and π
        /// − 0.05 differ by π − 0.1 as numbers but by 0.1 as lines.
        /// </summary>
        private static double AngleDiffUndirected(double a, double b)
        {
            double n1 = NormalizeUndirectedAngle(a);
            double n2 = NormalizeUndirectedAngle(b);
            double diff = Math.Abs(n1 - n2);
            return Math.Min(diff, Math.PI - diff);
        }

        /// <summary>
        /// Pairs a string with its along-row coordinate for sorting and gap tests.
        /// </summary>
        private sealed class RowProjection
        {
            public StringSummary String;
            public double Along;
        }

        /// <summary>
        /// Example: spacing 20 and gap 10 give a threshold of 30, so strings 25 apart stay together
        /// and strings 35 apart start a new segment. Without a spacing estimate, the gap alone is
        /// the threshold.
        /// </summary>
        private static bool ShouldSplitRowGap(
            RowProjection prev,
            RowProjection current,
            double rowPitchFt,
            double rowSegmentGapFt)
        {
            if (prev == null || current == null)
            {
                return false;
            }

            double alongGap = current.Along - prev.Along;
            double threshold = rowPitchFt > 1e-9
                ? rowPitchFt + rowSegmentGapFt
                : rowSegmentGapFt;
            return alongGap > threshold;
        }

        /// <summary>
        /// Median of consecutive along-row gaps pooled from every row with two or more strings.
        /// Only gaps between 1 and 300 count, which leaves out near-coincident points and long
        /// breaks. Returns 0 when no gap qualifies, and sorts each bucket in place.
        /// </summary>
        private static double ResolveTypicalRowPitch(Dictionary<int, List<RowProjection>> byRow)
        {
            if (byRow == null || byRow.Count == 0)
            {
                return 0;
            }

            var gaps = new List<double>();
            foreach (var kvp in byRow)
            {
                var rps = kvp.Value;
                if (rps == null || rps.Count < 2)
                {
                    continue;
                }

                rps.Sort((a, b) => a.Along.CompareTo(b.Along));
                for (int i = 1; i < rps.Count; i++)
                {
                    double gap = rps[i].Along - rps[i - 1].Along;
                    if (gap > 1.0 && gap < 300.0)
                    {
                        gaps.Add(gap);
                    }
                }
            }

            return Median(gaps);
        }

        /// <summary>
        /// Takes the smaller of the fallback gap and the spacing-based gap, then clamps it.
        /// Example: spacing 40 and multiplier 1.5 give 20; with a fallback of 30 the result is 20
        /// before clamping. Without a spacing estimate, or with a multiplier of 1 or less, the
        /// fallback alone is used.
        /// </summary>
        private static double ResolveRowSegmentGap(CombinerPlacementOptions options, double rowPitchFt)
        {
            double fallbackGap = PositiveOrDefault(
                options.RowSegmentFallbackGapFt,
                DefaultOptions.RowSegmentFallbackGapFt);
            double multiplier = PositiveOrDefault(
                options.RowSegmentPitchMultiplier,
                DefaultOptions.RowSegmentPitchMultiplier);
            double pitchBasedGap = rowPitchFt > 1e-9 && multiplier > 1.0
                ? rowPitchFt * (multiplier - 1.0)
                : fallbackGap;
            return ClampGap(Math.Min(fallbackGap, pitchBasedGap), options);
        }

        /// <summary>
        /// A maximum below the minimum is raised to it, so the minimum prevails when the options
        /// conflict.
        /// </summary>
        private static double ClampGap(double value, CombinerPlacementOptions options)
        {
            double minGap = PositiveOrDefault(options.RowSegmentMinGapFt, DefaultOptions.RowSegmentMinGapFt);
            double maxGap = PositiveOrDefault(options.RowSegmentMaxGapFt, DefaultOptions.RowSegmentMaxGapFt);
            if (maxGap < minGap)
            {
                maxGap = minGap;
            }

            if (value < minGap)
            {
                return minGap;
            }

            if (value > maxGap)
            {
                return maxGap;
            }

            return value;
        }

        /// <summary>
        /// Zero, negative and NaN values all select the default.
        /// </summary>
        private static double PositiveOrDefault(double value, double defaultValue)
        {
            return value > 0 ? value : defaultValue;
        }

        /// <summary>
        /// Rotates a point into row coordinates: u along the row direction, t perpendicular to it.
        /// Example: at angle 0, (3, 4) gives u 3 and t 4.
        /// </summary>
        private static void ProjectRow(XY p, double cs, double sn, out double u, out double t)
        {
            u = p.X * cs + p.Y * sn;
            t = p.X * (-sn) + p.Y * cs;
        }

        /// <summary>
        /// A centroid at the origin is treated as unset, so the midpoint of the two endpoints is
        /// used instead; a null string yields the origin.
        /// </summary>
        private static XY ResolveStringPlacementPoint(StringSummary s)
        {
            if (s == null)
            {
                return new XY();
            }

            if (Math.Abs(s.Centroid.X) > 1e-9 || Math.Abs(s.Centroid.Y) > 1e-9)
            {
                return s.Centroid;
            }

            return new XY((s.EndpointA.X + s.EndpointB.X) / 2.0, (s.EndpointA.Y + s.EndpointB.Y) / 2.0);
        }

        /// <summary>
        /// Strict comparisons keep the first point that reaches a new minimum or maximum when
        /// several project to the same u.
        /// </summary>
        private static void AccumulateRowExtentPoint(
            XY p,
            double cs,
            double sn,
            ref double minU,
            ref double maxU,
            ref XY minPoint,
            ref XY maxPoint)
        {
            double u = p.X * cs + p.Y * sn;
            if (u < minU)
            {
                minU = u;
                minPoint = p;
            }

            if (u > maxU)
            {
                maxU = u;
                maxPoint = p;
            }
        }

        /// <summary>
        /// Folds a finite angle into the range 0 to π, so a direction and its reverse map to the
        /// same value, e.g. −0.1 becomes π − 0.1.
        /// </summary>
        private static double NormalizeUndirectedAngle(double angle)
        {
            const double period = Math.PI;
            while (angle < 0.0)
            {
                angle += period;
            }

            while (angle >= period)
            {
                angle -= period;
            }

            return angle;
        }
    }
}
