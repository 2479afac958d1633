/*
 * Picks a combiner position for one group of strings. It generates candidate points at row ends,
 * on the trench alignment, at nearby alleys and at the panel centroid, then scores each with a
 * weighted cost of home-run length, trunk length, spread, clearance, trench and road-access terms.
 * Every Place overload funnels into the full overload. That overload builds the centroid and an
 * access-road context once and enumerates candidates. It scores every candidate, then keeps the
 * cheapest one that passes a row-end filter preferring the end nearest L2. Route lengths are
 * measured in a row-aligned frame, with u along the row and t across it, and all working state
 * lives in per-call structs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ObteVio.CombinerPlacement
{
    /// <summary>
    /// Picks a combiner position from snapped candidates: row ends, trench point, alley mid/closest points, centroid fallback.
    /// </summary>
    public static class CombinerPositioner
    {
        /// <summary>
        /// Roads are matched to L2 using these two values. The cutoff is min(150, nearest + 25). A
        /// nearest road at 100 ft gives a cutoff of 125, and one at 140 ft gives 150. A nearest
        /// road beyond 150 ft leaves the cutoff infinite.
        /// </summary>
        private const double L2RoadMatchMaxDistanceFt = 150.0;
        private const double L2RoadMatchExtraToleranceFt = 25.0;
        /// <summary>
        /// Lines shorter than this are dropped from the preferred set, unless no line reaches this
        /// length.
        /// </summary>
        private const double MinPreferredAccessRoadLengthFt = 300.0;
        /// <summary>
        /// Each kept alley adds two candidates, so the alley fallback contributes at most 48 points
        /// per group.
        /// </summary>
        private const int MaxFallbackAlleyCandidatesPerGroup = 24;
        /// <summary>
        /// Upper bound on how many road lines the trunk route and road-access penalty consider.
        /// </summary>
        private const int MaxPreferredAccessRoadLines = 16;

        public struct PositionResult
        {
            public XY Location;
            public SnapSource Snap;
            public string Rationale;
            /// <summary>Debug / future use: normalized weighted cost (same scale as GA A/B/G).</summary>
            public double Cost;

            /// <summary>Home-run distance from candidate to L2 using the scoring model (straight connector
            /// or access-road reuse). This preserves the road-assisted trunk-route winner semantics.</summary>
            public double TrunkRouteLength;

            /// <summary>Straight-line distance from the combiner to L2.</summary>
            public double StraightTrunkLength;

            /// <summary>Sum of unweighted home-run distances from this combiner to each string.
            /// </summary>
            public double SumHomeRunLength;

            /// <summary>Worst (max over strings) home-run distance to this combiner under the same model.</summary>
            public double MaxHomeRunLength;
            /// <summary>
            /// Filled only from row-end candidates. The kind is "physical-row-end" or
            /// "ownership-slice-fallback"; other snap sources leave it empty. The reach is the
            /// physical row's overshoot past the strings at that end, and it is 0 for fallbacks.
            /// </summary>
            public string PlacementExtentKind;
            public string PlacementExtentKey;
            public double RowEndReachFt;
        }

        /// <summary>Preserved single-row-string entry point (no access roads).</summary>
        public static PositionResult Place(
            CombinerGroup group,
            XY l2Location,
            IReadOnlyList<Alley> alleys,
            IReadOnlyList<XY> alignmentLine,
            IReadOnlyList<PanelInputXY> allPanels,
            CombinerPlacementOptions options)
        {
            // A null road list makes BuildAccessRoadContext report no roads. Row ends then use
            // clearance offsets, alleys are enumerated and the centroid always competes.
            return Place(group, l2Location, alleys, alignmentLine, null, allPanels, options);
        }

        /// <summary>
        /// Road-assisted wrapper. <paramref name="accessRoadLines"/> contains ring/polyline
        /// geometry for access roads. Pass null/empty when roads are unavailable (legacy path).
        /// </summary>
        public static PositionResult Place(
            CombinerGroup group,
            XY l2Location,
            IReadOnlyList<Alley> alleys,
            IReadOnlyList<XY> alignmentLine,
            IReadOnlyList<IReadOnlyList<XY>> accessRoadLines,
            IReadOnlyList<PanelInputXY> allPanels,
            CombinerPlacementOptions options)
        {
            // Without row extents every row bucket takes the ownership-slice fallback built from
            // the strings' own extent.
            return Place(group, l2Location, alleys, alignmentLine, accessRoadLines, null, allPanels, options);
        }

        /// <summary>
        /// Placement-space wrapper: alleys and physical row extents are taken from
        /// <see cref="PlacementSpace"/>.
        /// </summary>
        public static PositionResult Place(
            CombinerGroup group,
            XY l2Location,
            PlacementSpace placementSpace,
            IReadOnlyList<XY> alignmentLine,
            IReadOnlyList<IReadOnlyList<XY>> accessRoadLines,
            IReadOnlyList<PanelInputXY> allPanels,
            CombinerPlacementOptions options)
        {
            // A null placement space yields null alleys and extents, which behaves like the
            // road-assisted overload.
            IReadOnlyList<Alley> alleys = placementSpace == null ? null : placementSpace.Alleys;
            IReadOnlyDictionary<string, RowExtentXY> rowExtents =
                placementSpace == null ? null : placementSpace.RowExtents;
            return Place(group, l2Location, alleys, alignmentLine, accessRoadLines, rowExtents,
                allPanels, options);
        }

        /// <summary>
        /// Enumerates all candidates, scores them, and then narrows them in stages. It first keeps
        /// routed row-end candidates, dropping fallbacks if any non-fallback exists. It then keeps
        /// those whose row edge is nearest L2, and among those the ones nearest a preferred road.
        /// The lowest cost among the survivors wins.
        /// </summary>
        public static PositionResult Place(
            CombinerGroup group,
            XY l2Location,
            IReadOnlyList<Alley> alleys,
            IReadOnlyList<XY> alignmentLine,
            IReadOnlyList<IReadOnlyList<XY>> accessRoadLines,
            IReadOnlyDictionary<string, RowExtentXY> rowExtents,
            IReadOnlyList<PanelInputXY> allPanels,
            CombinerPlacementOptions options)
        {
            // Only the group and options are required. Alleys, alignment, roads, extents and
            // panels may each be null.
            if (group == null) throw new ArgumentNullException("group");
            if (options == null) throw new ArgumentNullException("options");

            XY centroid = ComputeCentroid(group);
            List<Candidate> candidates = new List<Candidate>();
            // The road context is built once and shared by every candidate's score, so each
            // candidate sees the same preferred lines.
            AccessRoadContext roadContext = BuildAccessRoadContext(l2Location, accessRoadLines);
            // The presence of usable roads switches row ends to road-side or rack-corner points,
            // and it suppresses alley candidates.
            bool preferRoadSideRowEnds = roadContext.HasRoads;

            EnumerateCandidates(group, centroid, alleys, alignmentLine, options,
                preferRoadSideRowEnds, rowExtents, candidates);

            // Without roads the centroid always competes. With roads it is added only when
            // enumeration produced nothing; a trench point alone is enough to suppress it.
            if (!preferRoadSideRowEnds || candidates.Count == 0)
            {
                candidates.Add(new Candidate(centroid, SnapSource.Centroid));
            }

            // Cost starts at MaxValue so the first finite cost replaces it.
            PositionResult best = new PositionResult { Cost = double.MaxValue };
            List<ScoredCandidate> scoredCandidates = new List<ScoredCandidate>(candidates.Count);
            // Every candidate is scored before filtering, because the filter needs minima taken
            // across all of them.
            for (int i = 0; i < candidates.Count; i++)
            {
                Candidate c = candidates[i];
                ScoreBreakdown scoreBreakdown = ScoreCandidateDetailed(c.Point, group, l2Location, alignmentLine, allPanels,
                    options, roadContext, c.Route);
                scoredCandidates.Add(new ScoredCandidate { Candidate = c, Score = scoreBreakdown });
            }

            // Only candidates built by AddRowEndCandidates carry a route. Trench, alley and
            // centroid candidates use RouteContext.None, so these flags record whether any row end
            // was produced.
            bool hasCompleteRouteCandidate = false;
            bool hasCompleteNonFallbackRouteCandidate = false;
            double bestCompleteRoadEdgeDistance = double.PositiveInfinity;
            for (int i = 0; i < scoredCandidates.Count; i++)
            {
                Candidate c = scoredCandidates[i].Candidate;
                if (!c.Route.HasValue) continue;

                hasCompleteRouteCandidate = true;
                if (!c.IsOwnershipSliceFallback) hasCompleteNonFallbackRouteCandidate = true;
            }

            // Finds the smallest distance from a route's edge point to L2. For rack corners the
            // edge point is the owning rack axis endpoint; otherwise it is the row extreme point.
            for (int i = 0; i < scoredCandidates.Count; i++)
            {
                Candidate c = scoredCandidates[i].Candidate;
                if (!c.Route.HasValue) continue;
                if (hasCompleteNonFallbackRouteCandidate && c.IsOwnershipSliceFallback) continue;

                double roadEdgeDistance = c.Route.EdgePoint.DistanceTo(l2Location);
                if (roadEdgeDistance < bestCompleteRoadEdgeDistance)
                    bestCompleteRoadEdgeDistance = roadEdgeDistance;
            }

            // Among candidates tied within 1e-6 at that nearest edge distance, finds the smallest
            // distance to a preferred road. It stays infinite without roads.
            double bestCompleteRoadPreferredDistance = double.PositiveInfinity;
            if (hasCompleteRouteCandidate && roadContext.HasRoads)
            {
                for (int i = 0; i < scoredCandidates.Count; i++)
                {
                    Candidate c = scoredCandidates[i].Candidate;
                    if (!c.Route.HasValue) continue;
                    if (hasCompleteNonFallbackRouteCandidate && c.IsOwnershipSliceFallback) continue;
                    if (c.Route.EdgePoint.DistanceTo(l2Location)
                        > bestCompleteRoadEdgeDistance + 1e-6)
                    {
                        continue;
                    }

                    double preferredDistance = scoredCandidates[i].Score.PreferredRoadDistance;
                    if (preferredDistance < bestCompleteRoadPreferredDistance)
                        bestCompleteRoadPreferredDistance = preferredDistance;
                }
            }

            // This pass only selects; scores are not recomputed.
            for (int i = 0; i < scoredCandidates.Count; i++)
            {
                Candidate c = scoredCandidates[i].Candidate;
                ScoreBreakdown scoreBreakdown = scoredCandidates[i].Score;

                // Once any routed candidate exists, the following are skipped: unrouted points,
                // fallbacks when a non-fallback exists, edges farther from L2 than the best, and,
                // with roads, points farther from a preferred road than the best tied one. For
                // example, with row edges 400 ft and 600 ft from L2, only the 400 ft end's
                // candidates are costed, even if a 600 ft candidate would be cheaper.
                if (hasCompleteRouteCandidate &&
                    (!c.Route.HasValue ||
                     (hasCompleteNonFallbackRouteCandidate && c.IsOwnershipSliceFallback) ||
                     c.Route.EdgePoint.DistanceTo(l2Location)
                        > bestCompleteRoadEdgeDistance + 1e-6 ||
                     (roadContext.HasRoads &&
                      !double.IsInfinity(bestCompleteRoadPreferredDistance) &&
                      scoreBreakdown.PreferredRoadDistance >
                        bestCompleteRoadPreferredDistance + 1e-6)))
                {
                    continue;
                }

                // The strict comparison means that on equal cost the earliest enumerated candidate
                // is kept.
                if (scoreBreakdown.Cost < best.Cost)
                {
                    best.Cost = scoreBreakdown.Cost;
                    best.Location = c.Point;
                    best.Snap = c.Source;
                    best.TrunkRouteLength = scoreBreakdown.TrunkLength;
                    // Straight trunk length is always Euclidean, while TrunkRouteLength follows
                    // the road and perimeter model used in scoring.
                    best.StraightTrunkLength = c.Point.DistanceTo(l2Location);
                    best.SumHomeRunLength = scoreBreakdown.SumHomeRunLength;
                    best.MaxHomeRunLength = scoreBreakdown.MaxHomeRunLength;
                    best.PlacementExtentKind = c.PlacementExtentKind;
                    best.PlacementExtentKey = c.PlacementExtentKey;
                    best.RowEndReachFt = c.RowEndReachFt;
                }
            }

            // The rationale is built from the already-chosen result, so it reports the winner's
            // numbers only.
            best.Rationale = BuildRationale(best, group, l2Location, options);
            return best;
        }

        /// <summary>
        /// Mean of all panel centres of the group's strings; strings without panels
        /// contribute their resolved centroid.
        /// </summary>
        public static XY ComputeCentroid(CombinerGroup group)
        {
            // This is a panel-weighted mean. A string with 10 panels counts 10 times, and a string
            // without panels counts once via its resolved centroid. An empty group returns the
            // origin.
            double sumX = 0.0, sumY = 0.0;
            int n = 0;
            for (int i = 0; i < group.Strings.Count; i++)
            {
                StringSummary s = group.Strings[i];
                if (s.Panels != null && s.Panels.Count > 0)
                {
                    for (int k = 0; k < s.Panels.Count; k++)
                    {
                        sumX += s.Panels[k].Center.X;
                        sumY += s.Panels[k].Center.Y;
                        n++;
                    }
                }
                else
                {
                    XY c = ResolveStringCentroid(s);
                    sumX += c.X;
                    sumY += c.Y;
                    n++;
                }
            }
            if (n == 0) return new XY(0.0, 0.0);
            return new XY(sumX / n, sumY / n);
        }

        /// <summary>
        /// Buckets strings by physical row. For each row it projects the strings into that row's
        /// frame and adds row-end candidates from the physical extent when an end is within reach.
        /// Otherwise it adds candidates from the strings' own extent, then alley points (road-less
        /// only) and one trench point.
        /// </summary>
        private static void EnumerateCandidates(
            CombinerGroup group,
            XY centroid,
            IReadOnlyList<Alley> alleys,
            IReadOnlyList<XY> alignmentLine,
            CombinerPlacementOptions options,
            bool preferRoadSideRowEnds,
            IReadOnlyDictionary<string, RowExtentXY> rowExtents,
            List<Candidate> outList)
        {
            // Without roads, clearance is the distance the row-end points are pushed outward and
            // sideways from the row edge.
            double clearance = options.EnclosureClearanceFt;

            // Group strings by physical row instead of window-local row index. This
            // keeps all step-1 windows from the same longitudinal row together.
            Dictionary<string, List<StringSummary>> rowBuckets =
                new Dictionary<string, List<StringSummary>>();
            // Strings without a physical row key are grouped by RowIndex under "row:<n>".
            for (int s = 0; s < group.Strings.Count; s++)
            {
                StringSummary str = group.Strings[s];
                string rowKey = ResolveRowKey(str);
                List<StringSummary> bucket;
                if (!rowBuckets.TryGetValue(rowKey, out bucket))
                {
                    bucket = new List<StringSummary>();
                    rowBuckets[rowKey] = bucket;
                }
                bucket.Add(str);
            }

            foreach (KeyValuePair<string, List<StringSummary>> pair in rowBuckets)
            {
                List<StringSummary> rowStrings = pair.Value;
                if (rowStrings.Count == 0) continue;

                // The frame initially follows the first string's row angle, with u = along the row
                // and t = across it.
                double theta = rowStrings[0].RowAngleRad;
                double cs = Math.Cos(theta);
                double sn = Math.Sin(theta);

                RowStringExtent strExt;
                // When a physical extent exists, the string extent is recomputed in the physical
                // row's angle, so both extents share one frame. The same points succeed again, so
                // the second result is not checked.
                if (!TryComputeRowStringExtent(rowStrings, cs, sn, out strExt)) continue;
                RowExtentXY physical = null;
                if (rowExtents != null) rowExtents.TryGetValue(pair.Key, out physical);
                if (physical != null)
                {
                    theta = physical.RowAngleRad;
                    cs = Math.Cos(theta);
                    sn = Math.Sin(theta);
                    TryComputeRowStringExtent(rowStrings, cs, sn, out strExt);
                }
                // The perpendicular is the along-row direction rotated 90° counterclockwise. At
                // theta = 0 the along-row direction is (1,0) and the perpendicular is (0,1).
                double perpX = -sn;
                double perpY = cs;
                SnapSource rowEndSnapSource = preferRoadSideRowEnds
                    ? SnapSource.RoadSideRowEnd
                    : SnapSource.RowEndBeforeString;

                bool addedPhysicalExtent = false;
                if (physical != null)
                {
                    // Uses the stored projection bounds when present, else projects the min and
                    // max points. Reversed bounds are swapped so minU ≤ maxU.
                    double minU = physical.HasProjectionBounds
                        ? physical.MinU
                        : ProjectU(physical.MinPoint, cs, sn);
                    double maxU = physical.HasProjectionBounds
                        ? physical.MaxU
                        : ProjectU(physical.MaxPoint, cs, sn);
                    if (maxU < minU) { double t = minU; minU = maxU; maxU = t; }

                    // Overshoot is how far the physical row runs past the strings at each end.
                    // With strings at u 100..400 and the physical row at 80..460, left = 20 and
                    // right = 60. With MaxRowEndReachFt = 50, only the left end qualifies.
                    // Deviation is the across-row offset of the physical endpoint from the
                    // strings' mean t, which rejects ends of a laterally offset row.
                    double leftOvershoot = Math.Max(0.0, strExt.MinU - minU);
                    double rightOvershoot = Math.Max(0.0, maxU - strExt.MaxU);
                    double leftDeviation = Math.Abs(ProjectT(physical.MinPoint, cs, sn) - strExt.CenterT);
                    double rightDeviation = Math.Abs(ProjectT(physical.MaxPoint, cs, sn) - strExt.CenterT);
                    RowFrame frame = new RowFrame
                    {
                        Theta = theta,
                        Cs = cs,
                        Sn = sn,
                        MinPoint = physical.MinPoint,
                        MaxPoint = physical.MaxPoint,
                    };
                    if (leftOvershoot <= options.MaxRowEndReachFt &&
                        leftDeviation <= options.MaxAcrossRowDeviationFt)
                    {
                        // The physical end passes its chord width and rack segments, and its route
                        // carries the subarray block if the extent has one. The reach recorded is
                        // the overshoot.
                        AddRowEndCandidates(outList, physical.MinPoint, true, clearance,
                            physical.ChordWidthFt, physical.RackSegments, cs, sn, perpX, perpY,
                            preferRoadSideRowEnds, rowEndSnapSource,
                            RouteContext.Create(frame, physical.MinPoint, true, physical, options),
                            "physical-row-end", physical.Key, leftOvershoot, false);
                        addedPhysicalExtent = true;
                    }
                    if (rightOvershoot <= options.MaxRowEndReachFt &&
                        rightDeviation <= options.MaxAcrossRowDeviationFt)
                    {
                        AddRowEndCandidates(outList, physical.MaxPoint, false, clearance,
                            physical.ChordWidthFt, physical.RackSegments, cs, sn, perpX, perpY,
                            preferRoadSideRowEnds, rowEndSnapSource,
                            RouteContext.Create(frame, physical.MaxPoint, false, physical, options),
                            "physical-row-end", physical.Key, rightOvershoot, false);
                        addedPhysicalExtent = true;
                    }
                }

                // This runs when no physical end qualified or no physical extent exists. It uses
                // the strings' own extreme points, with zero chord width and zero reach, flagged
                // as fallback. Rack segments are still offered when a physical extent exists.
                if (!addedPhysicalExtent)
                {
                    RowFrame fallbackFrame = new RowFrame
                    {
                        Theta = theta,
                        Cs = cs,
                        Sn = sn,
                        MinPoint = strExt.MinPoint,
                        MaxPoint = strExt.MaxPoint,
                    };
                    // The key includes the L2 number so fallback extents on the same row but from
                    // different L2 groups stay distinct.
                    string fallbackKey = pair.Key + "|L2:" +
                        group.L2Number.ToString(CultureInfo.InvariantCulture);
                    AddRowEndCandidates(outList, strExt.MinPoint, true, clearance, 0.0,
                        physical == null ? null : physical.RackSegments, cs, sn, perpX, perpY,
                        preferRoadSideRowEnds, rowEndSnapSource,
                        RouteContext.Create(fallbackFrame, strExt.MinPoint, true, physical, options),
                        "ownership-slice-fallback", fallbackKey, 0.0, true);
                    AddRowEndCandidates(outList, strExt.MaxPoint, false, clearance, 0.0,
                        physical == null ? null : physical.RackSegments, cs, sn, perpX, perpY,
                        preferRoadSideRowEnds, rowEndSnapSource,
                        RouteContext.Create(fallbackFrame, strExt.MaxPoint, false, physical, options),
                        "ownership-slice-fallback", fallbackKey, 0.0, true);
                }
            }

            // Alley candidates remain a grading fallback only.
            if (!preferRoadSideRowEnds)
            {
                AddNearbyAlleyCandidates(centroid, alleys, outList);
            }

            // Alignment trench points
            if (alignmentLine != null && alignmentLine.Count >= 2)
            {
                XY a0 = alignmentLine[0];
                XY a1 = alignmentLine[alignmentLine.Count - 1];
                outList.Add(new Candidate(ClosestPointOnSegment(centroid, a0, a1), SnapSource.TrenchPoint));
            }
        }

        /// <summary>
        /// The mode depends on road presence and the fallback flag. For non-fallback ends with
        /// roads, it uses the nearest rack corners, else two points half a chord width either side
        /// of the edge. For fallback ends with roads, it uses the nearest rack corners, else the
        /// bare edge point. Otherwise it pushes the edge outward by clearance and adds sideways
        /// offsets.
        /// </summary>
        private static void AddRowEndCandidates(
            List<Candidate> outList,
            XY edgePoint,
            bool isLeftEnd,
            double clearance,
            double rowChordWidthFt,
            IReadOnlyList<TrackerRackSegmentXY> rackSegments,
            double cs,
            double sn,
            double perpX,
            double perpY,
            bool preferRoadSideRowEnds,
            SnapSource rowEndSnapSource,
            RouteContext route,
            string placementExtentKind,
            string placementExtentKey,
            double rowEndReachFt,
            bool isOwnershipSliceFallback)
        {
            if (preferRoadSideRowEnds && !isOwnershipSliceFallback)
            {
                if (rackSegments != null && rackSegments.Count > 0 &&
                    AddNearestRackCornerCandidates(outList, edgePoint, rackSegments, rowEndSnapSource,
                        route, placementExtentKind, placementExtentKey, rowEndReachFt, false))
                {
                    return;
                }

                // Splits the chord width across the row centreline. A 12 ft chord puts points 6 ft
                // either side of the edge point along the perpendicular.
                if (rowChordWidthFt > 1e-6)
                {
                    double halfWidth = rowChordWidthFt * 0.5;
                    outList.Add(new Candidate(
                        new XY(edgePoint.X + halfWidth * perpX, edgePoint.Y + halfWidth * perpY),
                        rowEndSnapSource, route, placementExtentKind, placementExtentKey, rowEndReachFt, false));
                    outList.Add(new Candidate(
                        new XY(edgePoint.X - halfWidth * perpX, edgePoint.Y - halfWidth * perpY),
                        rowEndSnapSource, route, placementExtentKind, placementExtentKey, rowEndReachFt, false));
                    return;
                }
            }

            if (preferRoadSideRowEnds && isOwnershipSliceFallback)
            {
                if (AddNearestRackCornerCandidates(outList, edgePoint, rackSegments, rowEndSnapSource,
                        route, placementExtentKind, placementExtentKey, rowEndReachFt, true))
                {
                    return;
                }

                outList.Add(new Candidate(edgePoint, rowEndSnapSource, route,
                    placementExtentKind, placementExtentKey, rowEndReachFt, true));
                return;
            }

            // The left end lies at the minimum u, so outward means negative along the row. For an
            // edge at (100,0), theta 0, clearance 10 at the left end: outward is (90,0), and the
            // candidates are (90,0), (90,10) and (90,-10).
            double signX = isLeftEnd ? -1.0 : 1.0;
            XY outward = new XY(edgePoint.X + signX * clearance * cs,
                                edgePoint.Y + signX * clearance * sn);

            // In road mode this point is reached only when there are no rack corners and no chord
            // width, and then only the two sideways points are added.
            if (!preferRoadSideRowEnds)
            {
                outList.Add(new Candidate(outward, rowEndSnapSource, route,
                    placementExtentKind, placementExtentKey, rowEndReachFt, isOwnershipSliceFallback));
            }

            outList.Add(new Candidate(new XY(outward.X + clearance * perpX, outward.Y + clearance * perpY),
                rowEndSnapSource, route, placementExtentKind, placementExtentKey, rowEndReachFt, isOwnershipSliceFallback));
            outList.Add(new Candidate(new XY(outward.X - clearance * perpX, outward.Y - clearance * perpY),
                rowEndSnapSource, route, placementExtentKind, placementExtentKey, rowEndReachFt, isOwnershipSliceFallback));
        }

        /// <summary>
        /// Each usable segment contributes four corners: its two axis endpoints, each offset by ±
        /// half the chord width along the segment's perpendicular. All corners tied within 1e-6 at
        /// the minimum distance to the target are kept. Returns false when no segment has positive
        /// width and length.
        /// </summary>
        private static bool AddNearestRackCornerCandidates(
            List<Candidate> outList,
            XY target,
            IReadOnlyList<TrackerRackSegmentXY> rackSegments,
            SnapSource rowEndSnapSource,
            RouteContext route,
            string placementExtentKind,
            string placementExtentKey,
            double rowEndReachFt,
            bool isOwnershipSliceFallback)
        {
            if (rackSegments == null || rackSegments.Count == 0)
            {
                return false;
            }

            List<RackCornerCandidate> bestCorners = new List<RackCornerCandidate>();
            double bestDistance = double.MaxValue;
            bool found = false;
            for (int i = 0; i < rackSegments.Count; i++)
            {
                TrackerRackSegmentXY segment = rackSegments[i];
                if (segment == null || segment.ChordWidth <= 1e-9) continue;

                double axisDx = segment.AxisEnd.X - segment.AxisStart.X;
                double axisDy = segment.AxisEnd.Y - segment.AxisStart.Y;
                double axisLength = Math.Sqrt(axisDx * axisDx + axisDy * axisDy);
                if (axisLength <= 1e-9) continue;

                double perpX = -axisDy / axisLength;
                double perpY = axisDx / axisLength;
                double halfWidth = segment.ChordWidth * 0.5;

                ConsiderRackCorner(target,
                    new XY(segment.AxisStart.X + perpX * halfWidth, segment.AxisStart.Y + perpY * halfWidth),
                    segment.AxisStart, bestCorners, ref bestDistance, ref found);
                ConsiderRackCorner(target,
                    new XY(segment.AxisStart.X - perpX * halfWidth, segment.AxisStart.Y - perpY * halfWidth),
                    segment.AxisStart, bestCorners, ref bestDistance, ref found);
                ConsiderRackCorner(target,
                    new XY(segment.AxisEnd.X + perpX * halfWidth, segment.AxisEnd.Y + perpY * halfWidth),
                    segment.AxisEnd, bestCorners, ref bestDistance, ref found);
                ConsiderRackCorner(target,
                    new XY(segment.AxisEnd.X - perpX * halfWidth, segment.AxisEnd.Y - perpY * halfWidth),
                    segment.AxisEnd, bestCorners, ref bestDistance, ref found);
            }

            if (!found || bestCorners.Count == 0)
            {
                return false;
            }

            for (int k = 0; k < bestCorners.Count; k++)
            {
                // RouteContext is a struct, so this is a copy. Changing its edge point to the
                // corner's own axis endpoint leaves the other corners' routes untouched.
                RouteContext cornerRoute = route;
                if (cornerRoute.HasValue)
                {
                    // Measure the road edge distance from the rack axis endpoint that owns
                    // this corner.
                    cornerRoute.EdgePoint = bestCorners[k].AxisEndpoint;
                }
                outList.Add(new Candidate(bestCorners[k].Corner, rowEndSnapSource, cornerRoute,
                    placementExtentKind, placementExtentKey, rowEndReachFt, isOwnershipSliceFallback));
            }
            return found;
        }

        /// <summary>
        /// Maintains the set of nearest corners within a 1e-6 tolerance band. Anything farther is
        /// ignored, and a clearly nearer corner resets the set. Coincident corners, such as those
        /// shared by adjacent segments, are kept once.
        /// </summary>
        private static void ConsiderRackCorner(
            XY target,
            XY candidate,
            XY axisEndpoint,
            List<RackCornerCandidate> bestCorners,
            ref double bestDistance,
            ref bool found)
        {
            double distance = target.DistanceTo(candidate);
            if (distance > bestDistance + 1e-6)
            {
                return;
            }

            if (distance < bestDistance - 1e-6)
            {
                bestDistance = distance;
                bestCorners.Clear();
            }

            for (int i = 0; i < bestCorners.Count; i++)
            {
                if (bestCorners[i].Corner.DistanceTo(candidate) <= 1e-6)
                {
                    return;
                }
            }

            bestCorners.Add(new RackCornerCandidate { Corner = candidate, AxisEndpoint = axisEndpoint });
            found = true;
        }

        /// <summary>
        /// Projects each panel centre into the frame to find the extreme u points and the mean t. A
        /// string without panels contributes its two endpoints and resolved centroid instead.
        /// Returns false only when nothing was accumulated.
        /// </summary>
        private static bool TryComputeRowStringExtent(List<StringSummary> rowStrings, double cs, double sn, out RowStringExtent extent)
        {
            extent = new RowStringExtent { MinU = double.MaxValue, MaxU = double.MinValue };
            double sumT = 0.0;
            int countT = 0;

            for (int j = 0; j < rowStrings.Count; j++)
            {
                StringSummary str = rowStrings[j];
                if (str.Panels != null && str.Panels.Count > 0)
                {
                    for (int k = 0; k < str.Panels.Count; k++)
                        AccumulateRowStringPoint(str.Panels[k].Center, cs, sn, ref extent, ref sumT, ref countT);
                }
                else
                {
                    AccumulateRowStringPoint(str.EndpointA, cs, sn, ref extent, ref sumT, ref countT);
                    AccumulateRowStringPoint(str.EndpointB, cs, sn, ref extent, ref sumT, ref countT);
                    AccumulateRowStringPoint(ResolveStringCentroid(str), cs, sn, ref extent, ref sumT, ref countT);
                }
            }

            // MinU is still at its sentinel value only if no point was accumulated.
            if (extent.MinU == double.MaxValue) return false;
            extent.CenterT = countT > 0 ? sumT / countT : 0.0;
            return true;
        }

        private static void AccumulateRowStringPoint(
            XY point,
            double cs,
            double sn,
            ref RowStringExtent extent,
            ref double sumT,
            ref int countT)
        {
            // u is the along-row coordinate and t the across-row one. Min and max are tracked
            // together with the point that produced them, so the row end is an actual panel or
            // endpoint position.
            double u = ProjectU(point, cs, sn);
            double t = ProjectT(point, cs, sn);
            if (u < extent.MinU)
            {
                extent.MinU = u;
                extent.MinPoint = point;
            }
            if (u > extent.MaxU)
            {
                extent.MaxU = u;
                extent.MaxPoint = point;
            }
            sumT += t;
            countT++;
        }

        private static double ProjectU(XY point, double cs, double sn)
        {
            // Dot product with the along-row unit vector (cos θ, sin θ). At θ = 90° the point
            // (3,5) gives u = 5.
            return point.X * cs + point.Y * sn;
        }

        private static double ProjectT(XY point, double cs, double sn)
        {
            // Dot product with the perpendicular (−sin θ, cos θ). At θ = 90° the point (3,5) gives
            // t = −3.
            return point.X * -sn + point.Y * cs;
        }

        /// <summary>
        /// A physical row key takes precedence, so windows of one physical row land in the same
        /// bucket regardless of RowIndex.
        /// </summary>
        private static string ResolveRowKey(StringSummary s)
        {
            if (s == null) return "row:<null>";
            if (!string.IsNullOrEmpty(s.PhysicalRowKey)) return s.PhysicalRowKey;
            return "row:" + s.RowIndex.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Ranks non-null alleys by the centroid's distance to the alley segment and keeps the
        /// nearest 24. Each kept alley adds its stored midpoint and the segment point nearest the
        /// centroid, both tagged AlleyMidpoint. List.Sort is unstable, so alleys at equal distance
        /// may come out in any order.
        /// </summary>
        private static void AddNearbyAlleyCandidates(XY centroid, IReadOnlyList<Alley> alleys, List<Candidate> outList)
        {
            if (alleys == null || alleys.Count == 0) return;

            List<ScoredAlley> ordered = new List<ScoredAlley>();
            for (int i = 0; i < alleys.Count; i++)
            {
                Alley a = alleys[i];
                if (a == null) continue;
                ordered.Add(new ScoredAlley
                {
                    Alley = a,
                    Distance = AlignmentDeriver.DistancePointToSegment(centroid, a.StartWorld, a.EndWorld)
                });
            }

            ordered.Sort(delegate(ScoredAlley x, ScoredAlley y)
            {
                return x.Distance.CompareTo(y.Distance);
            });

            int take = Math.Min(MaxFallbackAlleyCandidatesPerGroup, ordered.Count);
            for (int i = 0; i < take; i++)
            {
                Alley a = ordered[i].Alley;
                outList.Add(new Candidate(a.MidWorld, SnapSource.AlleyMidpoint));
                outList.Add(new Candidate(ClosestPointOnSegment(centroid, a.StartWorld, a.EndWorld), SnapSource.AlleyMidpoint));
            }
        }

        private static void AccumulateRowExtent(XY c, double cs, double sn, ref double minU, ref double maxU, ref XY minUPanel, ref XY maxUPanel)
        {
            double u = c.X * cs + c.Y * sn;
            if (u < minU) { minU = u; minUPanel = c; }
            if (u > maxU) { maxU = u; maxUPanel = c; }
        }

        /// <summary>
        /// A coordinate pair within 1e-9 of the origin is treated as absent. The stored centroid is
        /// used when set; otherwise the endpoint midpoint is used if either endpoint is set, and
        /// otherwise the origin is returned. A string genuinely centred at the origin therefore
        /// falls through to its endpoints.
        /// </summary>
        private static XY ResolveStringCentroid(StringSummary str)
        {
            if (str == null) return new XY(0.0, 0.0);

            bool hasCent = System.Math.Abs(str.Centroid.X) > 1e-9 || System.Math.Abs(str.Centroid.Y) > 1e-9;
            if (hasCent)
                return str.Centroid;

            bool hA = System.Math.Abs(str.EndpointA.X) > 1e-9 || System.Math.Abs(str.EndpointA.Y) > 1e-9;
            bool hB = System.Math.Abs(str.EndpointB.X) > 1e-9 || System.Math.Abs(str.EndpointB.Y) > 1e-9;
            if (hA || hB)
            {
                return new XY(
                    (str.EndpointA.X + str.EndpointB.X) / 2.0,
                    (str.EndpointA.Y + str.EndpointB.Y) / 2.0);
            }

            return new XY(0.0, 0.0);
        }

        /// <summary>
        /// Composite cost P for tests (A·W_hr + B·W_tr + G·W_clear with options weights).
        /// The home-run term is scaled by <see cref="CombinerPlacementOptions.HomeRunConductorsPerString"/>
        /// when <see cref="CombinerPlacementOptions.ApplyConductorFactor"/> is set.
        ///
        /// When <paramref name="accessRoadLines"/> contains usable roads, the trunk length is
        /// routed along the preferred access roads and the distance to the nearest preferred
        /// road adds a road-access penalty.
        /// </summary>
        public static double ScoreCandidate(
            XY p,
            CombinerGroup group,
            XY l2Location,
            IReadOnlyList<XY> alignmentLine,
            IReadOnlyList<PanelInputXY> allPanels,
            CombinerPlacementOptions options,
            IReadOnlyList<IReadOnlyList<XY>> accessRoadLines = null)
        {
            // Uses RouteContext.None, so home runs are straight lines to the nearer string
            // endpoint. Place, by contrast, scores each row-end candidate with its own route.
            AccessRoadContext roadContext = BuildAccessRoadContext(l2Location, accessRoadLines);
            return ScoreCandidateDetailed(p, group, l2Location, alignmentLine, allPanels, options, roadContext, RouteContext.None).Cost;
        }

        /// <summary>
        /// Cost = Alpha·sumHr·f + Beta·trunk + Gamma·max(0, maxHr·f − meanHr·f) + Delta (if inside
        /// a panel) + Epsilon·trench + RoadAccessWeight·road excess, where f is the conductor
        /// factor. With home runs of 20, 30 and 40 and f = 2: scaled sum 180, scaled max 80, scaled
        /// mean 60, so the spread term is 20.
        /// </summary>
        private static ScoreBreakdown ScoreCandidateDetailed(
            XY p,
            CombinerGroup group,
            XY l2Location,
            IReadOnlyList<XY> alignmentLine,
            IReadOnlyList<PanelInputXY> allPanels,
            CombinerPlacementOptions options,
            AccessRoadContext roadContext,
            RouteContext routeContext)
        {
            CostWeights w = options.Weights;

            double sumHr = 0.0;
            double maxHr = 0.0;
            int nStr = group.Strings.Count;
            for (int i = 0; i < nStr; i++)
            {
                // A routed candidate measures each home run through the row edge point rather than
                // straight, so a combiner outside the row pays for reaching the row end first.
                double d = routeContext.HasValue
                    ? RowExitHomeRunLength(group.Strings[i], p, routeContext)
                    : HomeRunLength(group.Strings[i], p);
                sumHr += d;
                if (d > maxHr) maxHr = d;
            }

            // An empty group gives a mean of 0, and all home-run terms vanish.
            double meanHr = nStr > 0 ? sumHr / nStr : 0.0;
            double hrFactor = HomeRunCostFactor(options);
            double scaledSumHr = sumHr * hrFactor;
            double scaledMaxHr = maxHr * hrFactor;
            double scaledMeanHr = meanHr * hrFactor;

            double trunk = RoutedTrunkLength(p, l2Location, roadContext, routeContext);

            double maxMinusMean = scaledMaxHr - scaledMeanHr;
            if (maxMinusMean < 0.0) maxMinusMean = 0.0;

            // Delta is added as-is, without another weight, whenever the point falls inside any
            // panel's clearance circle.
            double clearPen = ClearanceViolation(p, allPanels) ? w.Delta : 0.0;

            double trenchPen = 0.0;
            if (alignmentLine != null && alignmentLine.Count >= 2)
            {
                XY t0 = alignmentLine[0];
                XY t1 = alignmentLine[alignmentLine.Count - 1];
                trenchPen = AlignmentDeriver.DistancePointToSegment(p, t0, t1);
                // Trench offsets under 5 ft are free, but at 5 ft or more the whole distance
                // counts. 4.9 ft gives 0 and 6 ft gives 6, not 1.
                if (trenchPen < 5.0) trenchPen = 0.0;
            }

            double roadDistance = 0.0;
            double preferredRoadDistance = double.PositiveInfinity;
            if (roadContext.HasRoads)
            {
                // Only distance beyond the free allowance is charged. With a free distance of 20
                // ft and a road 35 ft away, 15 ft is weighted. Without roads the preferred
                // distance stays infinite while the charged distance stays 0.
                preferredRoadDistance = DistanceToPreferredAccessRoad(p, l2Location, roadContext);
                roadDistance = preferredRoadDistance;
                if (roadDistance < options.RoadAccessFreeDistanceFt)
                    roadDistance = 0.0;
                else
                    roadDistance -= options.RoadAccessFreeDistanceFt;
            }

            double cost = w.Alpha * scaledSumHr + w.Beta * trunk + w.Gamma * maxMinusMean + clearPen + w.Epsilon * trenchPen
                        + options.RoadAccessWeight * roadDistance;

            // Home-run totals are returned unscaled by the conductor factor, so reported lengths
            // are physical distances.
            return new ScoreBreakdown
            {
                Cost = cost,
                TrunkLength = trunk,
                SumHomeRunLength = sumHr,
                MaxHomeRunLength = maxHr,
                PreferredRoadDistance = preferredRoadDistance,
            };
        }

        /// <summary>
        /// Returns 1 unless the conductor factor is enabled and positive, so a zero or negative
        /// setting never cancels or flips the home-run terms.
        /// </summary>
        private static double HomeRunCostFactor(CombinerPlacementOptions options)
        {
            if (options == null || !options.ApplyConductorFactor) return 1.0;
            if (options.HomeRunConductorsPerString <= 0.0) return 1.0;
            return options.HomeRunConductorsPerString;
        }

        /// <summary>
        /// Straight distance to whichever string endpoint is nearer.
        /// </summary>
        public static double HomeRunLength(StringSummary s, XY combiner)
        {
            double d1 = combiner.DistanceTo(s.EndpointA);
            double d2 = combiner.DistanceTo(s.EndpointB);
            return d1 < d2 ? d1 : d2;
        }

        /// <summary>
        /// The edge point is projected once per string, and both endpoints are then routed through
        /// it. The shorter of the two routes is the string's home run.
        /// </summary>
        private static double RowExitHomeRunLength(StringSummary s, XY combiner, RouteContext routeContext)
        {
            double edgeU;
            double edgeT;
            Project(routeContext.EdgePoint, routeContext.Frame, out edgeU, out edgeT);
            double edgeToCombiner = routeContext.EdgePoint.DistanceTo(combiner);

            double d1 = RowExitHomeRunLength(s.EndpointA, edgeU, edgeT, edgeToCombiner, routeContext.Frame);
            double d2 = RowExitHomeRunLength(s.EndpointB, edgeU, edgeT, edgeToCombiner, routeContext.Frame);
            return d1 < d2 ? d1 : d2;
        }

        private static double RowExitHomeRunLength(XY stringEndpoint, double edgeU, double edgeT, double edgeToCombiner, RowFrame frame)
        {
            double stringU;
            double stringT;
            Project(stringEndpoint, frame, out stringU, out stringT);
            // Row-frame Manhattan distance from the string endpoint to the row edge, plus the
            // straight hop from the edge to the combiner. For an endpoint at u=200, t=10, an edge
            // at u=50, t=0 and a combiner 12 ft from the edge: 150 + 10 + 12 = 172.
            return Math.Abs(stringU - edgeU) + Math.Abs(stringT - edgeT) + edgeToCombiner;
        }

        /// <summary>
        /// Each panel is treated as a circle whose radius is half its larger dimension, regardless
        /// of panel rotation. A point strictly inside any circle violates; panels with non-positive
        /// size are skipped, and null panels never violate.
        /// </summary>
        public static bool ClearanceViolation(XY p, IReadOnlyList<PanelInputXY> allPanels)
        {
            if (allPanels == null) return false;
            for (int i = 0; i < allPanels.Count; i++)
            {
                PanelInputXY panel = allPanels[i];
                double halfD = Math.Max(panel.WidthAlongRow, panel.HeightAcrossRow) * 0.5;
                if (halfD <= 0.0) continue;
                double dx = p.X - panel.Center.X;
                double dy = p.Y - panel.Center.Y;
                if (dx * dx + dy * dy < halfD * halfD) return true;
            }
            return false;
        }

        /// <summary>
        /// True as soon as one line has at least two vertices. Null entries and single points are
        /// ignored.
        /// </summary>
        public static bool HasAccessRoads(IReadOnlyList<IReadOnlyList<XY>> accessRoadLines)
        {
            if (accessRoadLines == null) return false;
            for (int i = 0; i < accessRoadLines.Count; i++)
            {
                if (accessRoadLines[i] != null && accessRoadLines[i].Count >= 2) return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the road context on each call, so repeated calls redo the L2 projections and
        /// the preferred-line selection.
        /// </summary>
        public static double DistanceToPreferredAccessRoad(
            XY p,
            XY l2Location,
            IReadOnlyList<IReadOnlyList<XY>> accessRoadLines)
        {
            AccessRoadContext roadContext = BuildAccessRoadContext(l2Location, accessRoadLines);
            return DistanceToPreferredAccessRoad(p, l2Location, roadContext);
        }

        private static double DistanceToPreferredAccessRoad(
            XY p,
            XY l2Location,
            AccessRoadContext roadContext)
        {
            // Infinity signals no road, which Place uses to leave the road-distance tiebreak
            // inactive.
            if (!roadContext.HasRoads) return double.PositiveInfinity;

            double minDist = double.PositiveInfinity;
            List<RoadLineInfo> preferred = roadContext.PreferredLines;
            if (preferred == null || preferred.Count == 0) return minDist;

            for (int i = 0; i < preferred.Count; i++)
            {
                IReadOnlyList<XY> line = preferred[i].Line;
                double d = DistanceToPolyline(p, line);
                if (d < minDist) minDist = d;
            }

            return minDist;
        }

        /// <summary>
        /// Without roads the trunk is a connector straight to L2. With roads, each preferred line
        /// is tried as combiner → nearest road point, then along the road by chainage difference,
        /// then road → L2. For example, with the combiner 30 ft off at chain 120 and L2 40 ft off
        /// at chain 500: 30 + 380 + 40 = 450. The minimum over lines is returned.
        /// </summary>
        private static double RoutedTrunkLength(
            XY combiner,
            XY l2Location,
            AccessRoadContext roadContext,
            RouteContext routeContext)
        {
            if (!roadContext.HasRoads)
            {
                return PerimeterConnectorLength(combiner, l2Location, routeContext);
            }

            double minTotal = double.PositiveInfinity;
            List<RoadLineInfo> preferred = roadContext.PreferredLines;
            if (preferred == null || preferred.Count == 0) return PerimeterConnectorLength(combiner, l2Location, routeContext);

            for (int i = 0; i < preferred.Count; i++)
            {
                RoadLineInfo info = preferred[i];
                IReadOnlyList<XY> line = info.Line;
                if (line == null || line.Count < 2) continue;

                PolylineProjection combinerProjection;
                if (!TryProjectPointToPolyline(combiner, line, out combinerProjection)) continue;

                // The combiner-to-road leg uses the candidate's row route, so routed candidates
                // pay the row-exit or perimeter detour to reach the road.
                double combinerToRoad = PerimeterConnectorLength(combiner, combinerProjection.Point, routeContext);
                // Travel along the road is the chainage difference in vertex order, using the
                // stored L2 projection onto the same line.
                double alongRoad = Math.Abs(info.L2Projection.Chain - combinerProjection.Chain);
                double total = combinerToRoad + alongRoad + info.L2Projection.Distance;
                if (total < minTotal) minTotal = total;
            }

            // Falls back to the direct connector only if no preferred line could be projected
            // onto.
            if (!double.IsInfinity(minTotal)) return minTotal;
            return PerimeterConnectorLength(combiner, l2Location, routeContext);
        }

        /// <summary>
        /// Projects L2 onto every usable line and records its distance and the line's length. It
        /// keeps lines of at least 300 ft (or all lines if none qualify), sorts them by distance to
        /// L2, and takes lines up to the cutoff, capped at 16. The nearest line is always taken.
        /// </summary>
        private static AccessRoadContext BuildAccessRoadContext(
            XY l2Location,
            IReadOnlyList<IReadOnlyList<XY>> accessRoadLines)
        {
            AccessRoadContext ctx = new AccessRoadContext
            {
                HasRoads = false,
                NearestL2Road = double.PositiveInfinity,
                PreferredLines = new List<RoadLineInfo>()
            };

            // PreferredLines is never null, even when the context reports no roads.
            if (!HasAccessRoads(accessRoadLines)) return ctx;

            List<RoadLineInfo> infos = new List<RoadLineInfo>();
            for (int i = 0; i < accessRoadLines.Count; i++)
            {
                IReadOnlyList<XY> line = accessRoadLines[i];
                if (line == null || line.Count < 2) continue;

                PolylineProjection p;
                if (!TryProjectPointToPolyline(l2Location, line, out p)) continue;

                infos.Add(new RoadLineInfo
                {
                    Line = line,
                    L2Distance = p.Distance,
                    Length = PolylineLength(line),
                    L2Projection = p
                });
            }

            if (infos.Count == 0) return ctx;

            List<RoadLineInfo> candidates = new List<RoadLineInfo>();
            for (int i = 0; i < infos.Count; i++)
            {
                if (infos[i].Length >= MinPreferredAccessRoadLengthFt)
                    candidates.Add(infos[i]);
            }
            // When every line is short, the full set is used, so a site with only short roads
            // still has preferred lines.
            if (candidates.Count == 0) candidates = infos;

            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i].L2Distance < ctx.NearestL2Road)
                    ctx.NearestL2Road = candidates[i].L2Distance;
            }

            candidates.Sort(delegate(RoadLineInfo a, RoadLineInfo b)
            {
                return a.L2Distance.CompareTo(b.L2Distance);
            });

            // HasRoads becomes true only once at least one line projected successfully.
            ctx.HasRoads = true;
            double cutoff = double.PositiveInfinity;
            if (!double.IsInfinity(ctx.NearestL2Road) && ctx.NearestL2Road <= L2RoadMatchMaxDistanceFt)
            {
                cutoff = Math.Min(L2RoadMatchMaxDistanceFt, ctx.NearestL2Road + L2RoadMatchExtraToleranceFt);
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                if (ctx.PreferredLines.Count >= MaxPreferredAccessRoadLines) break;

                // The first line is always added regardless of the cutoff. For distances 40, 55,
                // 70 and 200 the cutoff is 65, so the lines at 40 and 55 are kept. If the nearest
                // line is 180 ft away, the cutoff stays infinite and up to 16 lines are kept.
                if (candidates[i].L2Distance > cutoff && ctx.PreferredLines.Count > 0) break;

                ctx.PreferredLines.Add(candidates[i]);
            }

            return ctx;
        }

        /// <summary>
        /// Uses one of three models: straight when there is no route; row-frame Manhattan when
        /// there is a route but no subarray block; otherwise travel around the expanded block
        /// rectangle. The block route goes from the start to the west side (left end) or east side
        /// (right end) at its clamped t. It then follows the shorter way along the perimeter to an
        /// exit side near the target, then goes straight to the target.
        /// </summary>
        private static double PerimeterConnectorLength(XY from, XY to, RouteContext routeContext)
        {
            if (!routeContext.HasValue)
            {
                return from.DistanceTo(to);
            }

            if (!routeContext.HasSubarrayBlock)
            {
                return RowExitConnectorLength(from, to, routeContext);
            }

            BlockBounds bounds = ExpandedBlockBounds(routeContext);
            double fromU;
            double fromT;
            Project(from, routeContext.Frame, out fromU, out fromT);
            double toU;
            double toT;
            Project(to, routeContext.Frame, out toU, out toT);

            PerimeterPoint source = new PerimeterPoint
            {
                Side = routeContext.IsLeftEnd ? 3 : 1, // west for left row end, east for right row end
                Value = Clamp(fromT, bounds.MinT, bounds.MaxT)
            };
            // The start hop is a straight line to the perimeter point at the same across-row
            // position.
            double sourceLength = from.DistanceTo(PerimeterWorldPoint(source, bounds, routeContext.Frame));
            double best = double.PositiveInfinity;
            // Every exit side computed for the target is tried, and the cheapest total is kept.
            // The list always has at least one entry.
            List<PerimeterPoint> targets = TargetExitSidePoints(toU, toT, bounds);
            for (int i = 0; i < targets.Count; i++)
            {
                PerimeterPoint target = targets[i];
                XY targetExitWorld = PerimeterWorldPoint(target, bounds, routeContext.Frame);
                double length = sourceLength + PerimeterDistance(source, target, bounds) + targetExitWorld.DistanceTo(to);
                if (length < best) best = length;
            }

            if (!double.IsInfinity(best))
            {
                return best;
            }

            return RowExitConnectorLength(from, to, routeContext);
        }

        /// <summary>
        /// Block bounds are widened by the clearance along the row and by max(clearance, half row
        /// pitch + 6) across it. With a 20 ft pitch and a 10 ft clearance, the t margin is 16. A
        /// non-positive stored clearance uses the default options' value.
        /// </summary>
        private static BlockBounds ExpandedBlockBounds(RouteContext routeContext)
        {
            double defaultClearance = routeContext.SubarrayPerimeterClearanceFt > 0.0
                ? routeContext.SubarrayPerimeterClearanceFt
                : CombinerPlacementOptions.CreateDefault().SubarrayPerimeterClearanceFt;
            double clearanceU = defaultClearance;
            double clearanceT = Math.Max(defaultClearance, routeContext.BlockRowPitchFt * 0.5 + 6.0);
            return new BlockBounds
            {
                MinU = routeContext.BlockMinU - clearanceU,
                MaxU = routeContext.BlockMaxU + clearanceU,
                MinT = routeContext.BlockMinT - clearanceT,
                MaxT = routeContext.BlockMaxT + clearanceT,
            };
        }

        /// <summary>
        /// A target outside the rectangle exits on every side it lies beyond, so corner regions
        /// give two exits. A target inside gets only the nearest side, with ties resolved in west,
        /// east, south, north order.
        /// </summary>
        private static List<PerimeterPoint> TargetExitSidePoints(double u, double t, BlockBounds bounds)
        {
            List<PerimeterPoint> points = new List<PerimeterPoint>();
            if (u <= bounds.MinU) points.Add(MakePerimeterPoint(3, t, bounds));
            if (u >= bounds.MaxU) points.Add(MakePerimeterPoint(1, t, bounds));
            if (t <= bounds.MinT) points.Add(MakePerimeterPoint(0, u, bounds));
            if (t >= bounds.MaxT) points.Add(MakePerimeterPoint(2, u, bounds));
            if (points.Count > 0) return points;

            double distWest = Math.Abs(u - bounds.MinU);
            double distEast = Math.Abs(u - bounds.MaxU);
            double distSouth = Math.Abs(t - bounds.MinT);
            double distNorth = Math.Abs(t - bounds.MaxT);
            double best = Math.Min(Math.Min(distWest, distEast), Math.Min(distSouth, distNorth));
            if (best == distWest) points.Add(MakePerimeterPoint(3, t, bounds));
            else if (best == distEast) points.Add(MakePerimeterPoint(1, t, bounds));
            else if (best == distSouth) points.Add(MakePerimeterPoint(0, u, bounds));
            else points.Add(MakePerimeterPoint(2, u, bounds));
            return points;
        }

        private static PerimeterPoint MakePerimeterPoint(int side, double value, BlockBounds bounds)
        {
            PerimeterPoint p = new PerimeterPoint { Side = side };
            // East and west sides are positioned by t, and south and north by u. Each value is
            // clamped to the rectangle's span on that side.
            p.Value = side == 1 || side == 3 ? Clamp(value, bounds.MinT, bounds.MaxT) : Clamp(value, bounds.MinU, bounds.MaxU);
            return p;
        }

        /// <summary>
        /// Converts a side and value back into world coordinates through the row frame, using the
        /// fixed coordinate of that side.
        /// </summary>
        private static XY PerimeterWorldPoint(PerimeterPoint point, BlockBounds bounds, RowFrame frame)
        {
            if (point.Side == 0) return PointFromFrame(point.Value, bounds.MinT, frame);
            if (point.Side == 1) return PointFromFrame(bounds.MaxU, point.Value, frame);
            if (point.Side == 2) return PointFromFrame(point.Value, bounds.MaxT, frame);
            return PointFromFrame(bounds.MinU, point.Value, frame);
        }

        /// <summary>
        /// Both points are mapped to a single perimeter coordinate and the shorter direction is
        /// taken. With width 100 and height 40 (perimeter 280), a west point 10 above MinT maps to
        /// 270 and an east point 10 above MinT maps to 110. That gives a 120 one way and 160 the
        /// other, so the result is 120.
        /// </summary>
        private static double PerimeterDistance(PerimeterPoint from, PerimeterPoint to, BlockBounds bounds)
        {
            double width = bounds.MaxU - bounds.MinU;
            double height = bounds.MaxT - bounds.MinT;
            // A degenerate rectangle returns 0, so the perimeter leg drops out.
            if (width <= 1e-9 || height <= 1e-9) return 0.0;

            double perimeter = 2.0 * (width + height);
            double fromCoord = PerimeterCoordinate(from, bounds);
            double toCoord = PerimeterCoordinate(to, bounds);
            double ccw = (toCoord - fromCoord + perimeter) % perimeter;
            double cw = (fromCoord - toCoord + perimeter) % perimeter;
            return Math.Min(ccw, cw);
        }

        /// <summary>
        /// The perimeter coordinate runs counterclockwise from the south-west corner: south 0..w,
        /// east w..w+h, north w+h..2w+h, west 2w+h..2w+2h.
        /// </summary>
        private static double PerimeterCoordinate(PerimeterPoint point, BlockBounds bounds)
        {
            double width = bounds.MaxU - bounds.MinU;
            double height = bounds.MaxT - bounds.MinT;
            if (point.Side == 0) return Clamp(point.Value, bounds.MinU, bounds.MaxU) - bounds.MinU;
            if (point.Side == 1) return width + (Clamp(point.Value, bounds.MinT, bounds.MaxT) - bounds.MinT);
            if (point.Side == 2) return width + height + (bounds.MaxU - Clamp(point.Value, bounds.MinU, bounds.MaxU));
            return width + height + width + (bounds.MaxT - Clamp(point.Value, bounds.MinT, bounds.MaxT));
        }

        private static double RowExitConnectorLength(XY from, XY to, RouteContext routeContext)
        {
            // With access-road layout enabled, RoutedTrunkLength uses this as the
            // distance from a candidate/projected point to road rings/polylines.
            if (!routeContext.HasValue)
            {
                return from.DistanceTo(to);
            }

            double fromU;
            double fromT;
            Project(from, routeContext.Frame, out fromU, out fromT);
            double toU;
            double toT;
            Project(to, routeContext.Frame, out toU, out toT);
            // Row-aligned Manhattan distance: along-row and across-row offsets are summed rather
            // than taken diagonally.
            return Math.Abs(toT - fromT) + Math.Abs(toU - fromU);
        }

        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        private static XY PointFromFrame(double u, double t, RowFrame frame)
        {
            // Inverse of Project, rotating (u, t) back to world axes. At θ = 0 it is the identity.
            double wx = frame.Cs * u + -frame.Sn * t;
            double wy = frame.Sn * u + frame.Cs * t;
            return new XY(wx, wy);
        }

        /// <summary>
        /// Finds the nearest point over all segments and records its chainage, the arc length from
        /// the first vertex. Zero-length segments are skipped, and on equal distance the earlier
        /// segment is kept. Returns false when no segment has length.
        /// </summary>
        private static bool TryProjectPointToPolyline(XY p, IReadOnlyList<XY> line, out PolylineProjection projection)
        {
            projection = new PolylineProjection();
            if (line == null || line.Count < 2) return false;

            bool found = false;
            double best = double.PositiveInfinity;
            double chain = 0.0;
            for (int i = 1; i < line.Count; i++)
            {
                XY a = line[i - 1];
                XY b = line[i];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len <= 1e-9) continue;

                // The segment parameter is clamped to 0..1, so a point beyond a segment's end
                // projects onto that end.
                double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / (len * len);
                if (t < 0.0) t = 0.0;
                else if (t > 1.0) t = 1.0;

                XY closest = new XY(a.X + t * dx, a.Y + t * dy);
                double dist = p.DistanceTo(closest);
                if (dist < best)
                {
                    best = dist;
                    projection = new PolylineProjection
                    {
                        Point = closest,
                        Distance = dist,
                        Chain = chain + t * len
                    };
                    found = true;
                }

                chain += len;
            }

            return found;
        }

        private static double PolylineLength(IReadOnlyList<XY> line)
        {
            if (line == null || line.Count < 2) return 0.0;
            double sum = 0.0;
            for (int i = 1; i < line.Count; i++) sum += line[i - 1].DistanceTo(line[i]);
            return sum;
        }

        /// <summary>
        /// Same rotation as ProjectU and ProjectT, but taking the angle from a frame.
        /// </summary>
        private static void Project(XY p, RowFrame frame, out double u, out double t)
        {
            u = p.X * frame.Cs + p.Y * frame.Sn;
            t = p.X * -frame.Sn + p.Y * frame.Cs;
        }

        /// <summary>
        /// Returns infinity for a null list or when no line has two vertices.
        /// </summary>
        public static double DistanceToNearestPolyline(XY p, IReadOnlyList<IReadOnlyList<XY>> polylines)
        {
            double best = double.PositiveInfinity;
            if (polylines == null) return best;

            for (int i = 0; i < polylines.Count; i++)
            {
                IReadOnlyList<XY> line = polylines[i];
                if (line == null || line.Count < 2) continue;
                for (int j = 1; j < line.Count; j++)
                {
                    double d = AlignmentDeriver.DistancePointToSegment(p, line[j - 1], line[j]);
                    if (d < best) best = d;
                }
            }

            return best;
        }

        /// <summary>
        /// Returns infinity when the line is null or has fewer than two vertices.
        /// </summary>
        private static double DistanceToPolyline(XY p, IReadOnlyList<XY> line)
        {
            double best = double.PositiveInfinity;
            if (line == null || line.Count < 2) return best;

            for (int j = 1; j < line.Count; j++)
            {
                double d = AlignmentDeriver.DistancePointToSegment(p, line[j - 1], line[j]);
                if (d < best) best = d;
            }

            return best;
        }

        /// <summary>
        /// A segment shorter than about 1e-6 returns its start point, avoiding division by a
        /// near-zero length.
        /// </summary>
        public static XY ClosestPointOnSegment(XY p, XY a, XY b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            if (len2 < 1e-12) return a;
            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            if (t < 0.0) t = 0.0;
            if (t > 1.0) t = 1.0;
            return new XY(a.X + t * dx, a.Y + t * dy);
        }

        /// <summary>
        /// A candidate built with the two-argument constructor has no route. Whenever a row-end
        /// candidate exists, Place excludes such candidates from selection.
        /// </summary>
        private struct Candidate
        {
            public XY Point;
            public SnapSource Source;
            public RouteContext Route;
            public string PlacementExtentKind;
            public string PlacementExtentKey;
            public double RowEndReachFt;
            public bool IsOwnershipSliceFallback;

            public Candidate(XY p, SnapSource s)
            {
                Point = p;
                Source = s;
                Route = RouteContext.None;
                PlacementExtentKind = string.Empty;
                PlacementExtentKey = string.Empty;
                RowEndReachFt = 0.0;
                IsOwnershipSliceFallback = false;
            }

            public Candidate(XY p, SnapSource s, RouteContext route) : this(p, s, route, string.Empty, string.Empty, 0.0, false)
            {
            }

            public Candidate(XY p, SnapSource s, RouteContext route,
                string placementExtentKind, string placementExtentKey,
                double rowEndReachFt, bool isOwnershipSliceFallback)
            {
                Point = p;
                Source = s;
                Route = route;
                // Null strings are stored as empty, so the result's extent fields are never null
                // for selected candidates.
                PlacementExtentKind = placementExtentKind ?? string.Empty;
                PlacementExtentKey = placementExtentKey ?? string.Empty;
                RowEndReachFt = rowEndReachFt;
                IsOwnershipSliceFallback = isOwnershipSliceFallback;
            }
        }

        /// <summary>
        /// When HasValue is false, distances are straight lines. Otherwise the frame and edge point
        /// drive the row-exit and perimeter routes, and the block bounds are in the same u/t frame.
        /// </summary>
        private struct RouteContext
        {
            public bool HasValue;
            public RowFrame Frame;
            public XY EdgePoint;
            public bool IsLeftEnd;
            public bool HasSubarrayBlock;
            public double BlockMinU;
            public double BlockMaxU;
            public double BlockMinT;
            public double BlockMaxT;
            public double BlockRowPitchFt;
            public double SubarrayPerimeterClearanceFt;

            public static readonly RouteContext None = new RouteContext { HasValue = false };

            /// <summary>
            /// Clearance comes from the options, or from defaults when the options are null. The
            /// block bounds and pitch are copied only when the extent has a subarray block.
            /// </summary>
            public static RouteContext Create(RowFrame frame, XY edgePoint, bool isLeftEnd,
                RowExtentXY extent, CombinerPlacementOptions options)
            {
                RouteContext route = new RouteContext
                {
                    HasValue = true,
                    Frame = frame,
                    EdgePoint = edgePoint,
                    IsLeftEnd = isLeftEnd,
                    SubarrayPerimeterClearanceFt = options == null
                        ? CombinerPlacementOptions.CreateDefault().SubarrayPerimeterClearanceFt
                        : options.SubarrayPerimeterClearanceFt
                };

                if (extent != null && extent.HasSubarrayBlock)
                {
                    route.HasSubarrayBlock = true;
                    route.BlockMinU = extent.BlockMinU;
                    route.BlockMaxU = extent.BlockMaxU;
                    route.BlockMinT = extent.BlockMinT;
                    route.BlockMaxT = extent.BlockMaxT;
                    route.BlockRowPitchFt = extent.BlockRowPitchFt;
                }

                return route;
            }
        }

        private struct AccessRoadContext
        {
            public bool HasRoads;
            public double NearestL2Road;
            /// <summary>
            /// Sorted by distance from L2, nearest first.
            /// </summary>
            public List<RoadLineInfo> PreferredLines;
        }

        private struct BlockBounds
        {
            public double MinU;
            public double MaxU;
            public double MinT;
            public double MaxT;
        }

        private struct PerimeterPoint
        {
            public int Side; // 0=south, 1=east, 2=north, 3=west
            /// <summary>
            /// Holds t for the east and west sides and u for the south and north sides.
            /// </summary>
            public double Value;
        }

        private struct PolylineProjection
        {
            public XY Point;
            public double Distance;
            /// <summary>
            /// Chain is the distance along the polyline from its first vertex to the projected
            /// point.
            /// </summary>
            public double Chain;
        }

        private struct RackCornerCandidate
        {
            public XY Corner;
            /// <summary>
            /// The axis endpoint the corner was offset from. It replaces the route's edge point for
            /// that candidate.
            /// </summary>
            public XY AxisEndpoint;
        }

        private struct RoadLineInfo
        {
            public IReadOnlyList<XY> Line;
            /// <summary>
            /// The distance from L2 to this line, and the line's total length, both used to select
            /// preferred lines.
            /// </summary>
            public double L2Distance;
            public double Length;
            public PolylineProjection L2Projection;
        }

        private struct RowFrame
        {
            public double Theta;
            /// <summary>
            /// Cosine and sine of the row angle, used by Project and PointFromFrame.
            /// </summary>
            public double Cs;
            public double Sn;
            public XY MinPoint;
            public XY MaxPoint;
        }

        private struct RowStringExtent
        {
            public double MinU;
            public double MaxU;
            /// <summary>
            /// Mean across-row position of all accumulated points, used to measure how far a
            /// physical row end deviates laterally.
            /// </summary>
            public double CenterT;
            public XY MinPoint;
            public XY MaxPoint;
        }

        private struct ScoreBreakdown
        {
            public double Cost;
            public double TrunkLength;
            public double SumHomeRunLength;
            public double MaxHomeRunLength;
            /// <summary>
            /// Infinity when there are no roads, which keeps the road tiebreak in Place inactive.
            /// </summary>
            public double PreferredRoadDistance;
        }

        private struct ScoredAlley
        {
            public Alley Alley;
            public double Distance;
        }

        private struct ScoredCandidate
        {
            public Candidate Candidate;
            public ScoreBreakdown Score;
        }

        /// <summary>
        /// Formats all numbers with the invariant culture to one decimal place. The extent line
        /// appears only for row-end winners.
        /// </summary>
        private static string BuildRationale(PositionResult r, CombinerGroup g, XY l2Location, CombinerPlacementOptions options)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Snap source: ").Append(r.Snap.ToString()).Append(". ");
            if (!string.IsNullOrEmpty(r.PlacementExtentKind))
            {
                sb.Append("Placement extent: ").Append(r.PlacementExtentKind).Append(" ").Append(r.PlacementExtentKey ?? string.Empty)
                  .Append(", reach ").Append(r.RowEndReachFt.ToString("F1", CultureInfo.InvariantCulture)).Append(" ft. ");
            }
            sb.Append("Strings served: ").Append(g.Strings.Count).Append(". ");
            sb.Append("Trunk distance to L2: ");
            // A zero trunk length is reported as the straight distance to L2 instead.
            double pathToL2 = r.TrunkRouteLength > 0.0 ? r.TrunkRouteLength : r.Location.DistanceTo(l2Location);
            sb.Append(pathToL2.ToString("F1", CultureInfo.InvariantCulture));
            sb.Append(" ft. ");
            // When the stored maximum is not positive, the worst home run is recomputed with the
            // straight nearest-endpoint model.
            double worstHr = r.MaxHomeRunLength > 0.0 ? r.MaxHomeRunLength : 0.0;
            if (worstHr <= 0.0)
            {
                for (int i = 0; i < g.Strings.Count; i++)
                {
                    double d = HomeRunLength(g.Strings[i], r.Location);
                    if (d > worstHr) worstHr = d;
                }
            }
            sb.Append("Worst string home-run: ");
            sb.Append(worstHr.ToString("F1", CultureInfo.InvariantCulture));
            sb.Append(" ft.");
            return sb.ToString();
        }
    }
}
