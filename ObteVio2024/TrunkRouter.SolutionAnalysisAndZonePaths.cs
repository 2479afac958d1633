/*
 * Routes two-leg orthogonal paths, builds homerun paths from an inverter point to clustered entry
 * points through a shared trunk, and reports statistics on a finished HomerunSolution.
 * BuildPathsWithObstacleAvoidance drives the path side. It groups entry points with
 * ClusterEntryPointsIntoZones, averages them with ComputeCenterOfGravity and picks the trunk end
 * with FindDeepestTrunkPoint. It then extends a copy of the trunk prefix to each entry, calling
 * HasClearPath and FindPathAroundObstacles wherever a straight leg is blocked. The analysis
 * methods read solution.Trunks: AnalyzeConductorCounts fills solution.ConductorReport,
 * ValidateVoltageDrop fills solution.VdropWarnings, and AnalyzeOverlapStatistics only logs, using
 * GetSegmentKey so a segment traversed in either direction counts once. Report text goes through
 * LogMaster, while the path builder writes its trace to a file in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace ObteVio
{
    public partial class TrunkRouter
    {
        /// <summary>
        /// Returns a start-to-end polyline of two or three points. It is a single straight leg when
        /// the points nearly share an X or Y (within 1 unit), otherwise an L with one corner. When
        /// mCommonRoutingAngle is set and not near zero, the L is built in a frame rotated by that
        /// angle about mRoutingOrigin, so the legs run along that frame instead of the world axes.
        /// Example in world axes: start (0,0) and end (100,50) try corner (100,0), then (0,50); if
        /// both are blocked, (100,0) is still returned, so callers always get a path.
        /// </summary>
        private List<Point2d> CreateSimpleOrthogonalPath(Point2d start, Point2d end)
        {
            // The result begins with start and ends with end in every branch; only the optional
            // corner varies.
            List<Point2d> path = new List<Point2d> { start };

            // Rotated routing: work in the local frame of the common routing angle
            if (mCommonRoutingAngle.HasValue && Math.Abs(mCommonRoutingAngle.Value) > 0.01)
            {
                double angle = mCommonRoutingAngle.Value;
                Point2d origin = mRoutingOrigin;

                // Transform to local space
                Point2d localStart = WorldToLocal(start, origin, angle);
                // Both endpoints go into the same local frame, so comparing their X and Y tests
                // alignment along the rotated axes rather than the world axes.
                Point2d localEnd = WorldToLocal(end, origin, angle);

                // Check if nearly axis-aligned in local space
                if (Math.Abs(localStart.X - localEnd.X) < 1.0 ||
                    Math.Abs(localStart.Y - localEnd.Y) < 1.0)
                {
                    // Adds end itself, not a transformed point, so the output stays in world
                    // coordinates; this straight leg may be up to 1 unit off the rotated axis.
                    path.Add(end);
                    return path;
                }

                // Try local H-then-V
                Point2d localCorner1 = new Point2d(localEnd.X, localStart.Y);
                // The corner takes end's local X and start's local Y and is then mapped back to
                // world space, because HasClearPath and the returned list both work in world
                // coordinates.
                Point2d worldCorner1 = LocalToWorld(localCorner1, origin, angle);

                // Both legs must be clear; the && short-circuits, so the second leg is only tested
                // when the first one passes.
                if (HasClearPath(start, worldCorner1) && HasClearPath(worldCorner1, end))
                {
                    path.Add(worldCorner1);
                    path.Add(end);
                    return path;
                }

                // Try local V-then-H
                Point2d localCorner2 = new Point2d(localStart.X, localEnd.Y);
                Point2d worldCorner2 = LocalToWorld(localCorner2, origin, angle);

                if (HasClearPath(start, worldCorner2) && HasClearPath(worldCorner2, end))
                {
                    path.Add(worldCorner2);
                    path.Add(end);
                    return path;
                }

                // Last resort: use local H-then-V
                path.Add(worldCorner1);
                path.Add(end);
                return path;
            }

            // AXIS-ALIGNED: Original simple routing
            if (Math.Abs(start.X - end.X) < 1.0 || Math.Abs(start.Y - end.Y) < 1.0)
            {
                // The 1-unit tolerance treats nearly aligned points as a straight run, e.g. (0,0)
                // to (200,0.4) gives just [start, end].
                path.Add(end);
                return path;
            }

            // Horizontal-first corner: move along X to end.X at start's height, then move
            // vertically to end.
            Point2d corner = new Point2d(end.X, start.Y);

            if (HasClearPath(start, corner) && HasClearPath(corner, end))
            {
                path.Add(corner);
                path.Add(end);
                return path;
            }

            // Vertical-first alternative, tried only when the horizontal-first corner has a
            // blocked leg.
            Point2d orthogonalCorner = new Point2d(start.X, end.Y);

            if (HasClearPath(start, orthogonalCorner) && HasClearPath(orthogonalCorner, end))
            {
                path.Add(orthogonalCorner);
                path.Add(end);
                return path;
            }

            // Same fallback as the rotated branch: the horizontal-first corner is used even though
            // one of its legs is blocked.
            path.Add(corner);
            path.Add(end);
            return path;
        }

        /// <summary>
        /// Analyzes conductor counts per segment and builds per-segment report.
        /// </summary>
        private void AnalyzeConductorCounts(HomerunSolution solution)
        {
            // Group trunk segments by unique (start, end) key
            Dictionary<string, int> segmentCounts = new Dictionary<string, int>();
            // Keeps the endpoints of the first occurrence of each key, in that occurrence's
            // direction, so the report carries real coordinates rather than the rounded key
            // values.
            Dictionary<string, (Point2d Start, Point2d End)> segmentEndpoints = new Dictionary<string, (Point2d, Point2d)>();

            foreach (TrunkSegment trunk in solution.Trunks)
            {
                // Each consecutive pair of polyline points is one segment; a trunk with fewer than
                // two points contributes nothing.
                for (int i = 0; i < trunk.Points.Count - 1; i++)
                {
                    Point2d pt1 = trunk.Points[i];
                    Point2d pt2 = trunk.Points[i + 1];

                    string key;
                    // Orders the two points by X, falling back to Y when the X values are within
                    // 0.1, so A-B and B-A give the same key. Coordinates are rounded to whole
                    // units, so segments whose ends differ by less than about half a unit merge
                    // and their counts add.
                    if (pt1.X < pt2.X || (Math.Abs(pt1.X - pt2.X) < 0.1 && pt1.Y < pt2.Y))
                    {
                        key = string.Format("{0},{1}-{2},{3}", Math.Round(pt1.X), Math.Round(pt1.Y), Math.Round(pt2.X), Math.Round(pt2.Y));
                    }
                    else
                    {
                        key = string.Format("{0},{1}-{2},{3}", Math.Round(pt2.X), Math.Round(pt2.Y), Math.Round(pt1.X), Math.Round(pt1.Y));
                    }

                    if (!segmentCounts.ContainsKey(key))
                    {
                        segmentCounts[key] = 0;
                        segmentEndpoints[key] = (pt1, pt2);
                    }
                    // The count is how many polyline segments across all trunks share this key,
                    // and the report treats it as the number of circuits on that segment.
                    segmentCounts[key]++;
                }
            }

            // Build per-segment report
            foreach (KeyValuePair<string, int> kvp in segmentCounts)
            {
                var endpoints = segmentEndpoints[kvp.Key];
                // One report row per distinct key, in dictionary enumeration order; the rows are
                // not sorted by count or position.
                solution.ConductorReport.Add(new SegmentConductorReport
                {
                    Start = endpoints.Start,
                    End = endpoints.End,
                    CircuitCount = kvp.Value
                });
            }

            // Summary analysis
            int maxCircuitsPerSegment = segmentCounts.Count > 0 ? segmentCounts.Values.Max() : 0;
            int highDensityCount = 0;
            foreach (int count in segmentCounts.Values)
            {
                // A segment counts as high density when more than three trunks cross it; e.g.
                // counts {2, 4, 5} give a maximum of 5 and two high-density segments.
                if (count > 3)
                    highDensityCount++;
            }

            LogMaster("\n=== CIRCUIT DENSITY ANALYSIS ===\n");
            LogMaster(string.Format("Unique segments: {0}\n", segmentCounts.Count));
            LogMaster(string.Format("Max circuits sharing one segment: {0}\n", maxCircuitsPerSegment));

            if (highDensityCount > 0)
            {
                LogMaster(string.Format("Segments with >3 circuits sharing: {0}\n", highDensityCount));
                LogMaster("REMINDER: If these circuits share a single conduit, NEC 310.15(C)(1) ampacity adjustment applies (4-6 conductors: 80%, 7-9: 70%, 10-20: 50%). Verify conduit grouping on the drawing.\n");
            }
        }

        /// <summary>
        /// Validates per-branch voltage drop when electrical data was provided.
        /// </summary>
        private void ValidateVoltageDrop(HomerunSolution solution)
        {
            // Without Isc, Vmp and a positive module count the formula has no inputs, so the
            // method returns before logging anything.
            if (!ModuleIscA.HasValue || !ModuleVmpV.HasValue || ModulesPerString <= 0)
                return;

            double wireResistancePerKft;
            // A gauge missing from WireResistanceTable falls back to the default resistance
            // instead of skipping the check.
            if (!WireResistanceTable.TryGetValue(WireGauge, out wireResistancePerKft))
                wireResistancePerKft = 1.24; // default to 10 AWG

            // Continuous current is Isc scaled by 1.25, and the string voltage is module Vmp times
            // the number of modules per string.
            double iContinuous = ModuleIscA.Value * 1.25;
            double nominalVmp = ModuleVmpV.Value * ModulesPerString;

            LogMaster("\n=== VOLTAGE DROP VALIDATION ===\n");
            LogMaster(string.Format("Module Isc={0:F2}A, Vmp={1:F2}V, ", ModuleIscA.Value, ModuleVmpV.Value) +
                      string.Format("N={0}, Wire={1} ({2} Ω/kft)\n", ModulesPerString, WireGauge, wireResistancePerKft));
            LogMaster(string.Format("Icontinuous = Isc × 1.25 = {0:F2}A [NEC 690.8(A)]\n", iContinuous));
            LogMaster(string.Format("String Vmp = {0:F1}V\n", nominalVmp));

            int warningCount = 0;
            foreach (TrunkSegment trunk in solution.Trunks)
            {
                // Estimate one-way branch length in feet
                double branchLengthFt = trunk.Length / 12.0;

                // Vdrop % = (2 × Icc × Ro × L) / (1000 × Vmp) × 100
                // Icc = Icontinuous (worst-case current), L = branch length (one-way, doubled for conductor pair)
                double vdropPercent = (2.0 * iContinuous * wireResistancePerKft * branchLengthFt) / 1000.0 / nominalVmp * 100.0;

                // Worked example: Isc 10 A gives 12.5 A, and Vmp 40 V with 10 modules gives 400 V.
                // With 1.24 Ω/kft and a 2400-inch trunk (200 ft), the drop is 2 × 12.5 × 1.24 ×
                // 200 / 1000 / 400 × 100 = 1.55%, which stays under the 2% threshold and adds no
                // warning.
                if (vdropPercent > 2.0)
                {
                    // Trunks without EndpointData are still checked; their warning names the
                    // circuit with a question-mark placeholder.
                    string circuit = trunk.EndpointData != null ? trunk.EndpointData.Circuit : "?";
                    string msg = string.Format("String {0}: Vdrop {1:F2}% exceeds 2% limit ", circuit, vdropPercent) +
                                  string.Format("({0:F0}ft on {1}) [NEC 690.8(A), NREL Best Practices]", branchLengthFt, WireGauge);
                    // Each warning is stored in solution.VdropWarnings for later use and also
                    // echoed to the log.
                    solution.VdropWarnings.Add(msg);
                    LogMaster("WARNING: " + msg + "\n");
                    warningCount++;
                }
            }

            if (warningCount == 0)
                LogMaster("All strings within 2% Vdrop limit.\n");
            else
                LogMaster(string.Format("{0} strings exceed 2% Vdrop limit.\n", warningCount));
        }

        /// <summary>
        /// Analyzes overlap/shared segments to evaluate cost tradeoff between wire and cable tray
        /// </summary>
        private void AnalyzeOverlapStatistics(HomerunSolution solution)
        {
            // The whole analysis is wrapped so that any exception, such as a key that fails to
            // parse back, is logged and swallowed instead of reaching the caller.
            try
            {
                // Track unique segments and their usage count
                Dictionary<string, int> segmentUsageCount = new Dictionary<string, int>();

                // Calculate metrics
                double totalSegmentLength = 0;
                int totalSegmentRefs = 0; // Total segments counting duplicates across all trunks

                // First pass: count segment usage
                foreach (TrunkSegment trunk in solution.Trunks)
                {
                    for (int i = 0; i < trunk.Points.Count - 1; i++)
                    {
                        Point2d pt1 = trunk.Points[i];
                        Point2d pt2 = trunk.Points[i + 1];

                        // Every traversal adds its full length, so a segment used by three trunks
                        // adds its length three times; this total models wire, not tray.
                        double segLength = pt1.GetDistanceTo(pt2);

                        // Create segment key (always order points consistently)
                        string segKey = GetSegmentKey(pt1, pt2);

                        // The count per key is the number of polyline segments across all trunks
                        // that round to the same endpoints, in either direction.
                        if (segmentUsageCount.ContainsKey(segKey))
                        {
                            segmentUsageCount[segKey]++;
                        }
                        else
                        {
                            segmentUsageCount[segKey] = 1;
                        }

                        totalSegmentLength += segLength;
                        totalSegmentRefs++;
                    }
                }

                // Second pass: calculate shared vs unique segments
                double sharedLength = 0;
                double uniqueLength = 0;
                int sharedSegments = 0;
                int uniqueSegments = 0;

                // Each distinct key contributes its length once, so shared plus unique length
                // models tray laid once however many circuits use it. Example: two trunks that
                // share one 100-inch segment and each have their own 50-inch segment give a wire
                // total of 300, shared 100, unique 100, and 50% shared.
                foreach (KeyValuePair<string, int> kvp in segmentUsageCount)
                {
                    // Parse the segment key to get coordinates
                    string[] parts = kvp.Key.Split(new string[] { "->" }, StringSplitOptions.None);
                    // The key is turned back into points by splitting on the arrow separator and
                    // the commas that GetSegmentKey writes; invariant-culture parsing matches its
                    // invariant formatting, so the decimal mark is always a dot.
                    string[] p1Parts = parts[0].Split(',');
                    string[] p2Parts = parts[1].Split(',');

                    Point2d pt1 = new Point2d(double.Parse(p1Parts[0], CultureInfo.InvariantCulture), double.Parse(p1Parts[1], CultureInfo.InvariantCulture));
                    Point2d pt2 = new Point2d(double.Parse(p2Parts[0], CultureInfo.InvariantCulture), double.Parse(p2Parts[1], CultureInfo.InvariantCulture));
                    // Lengths here come from the rounded key coordinates, so they can differ
                    // slightly from the raw lengths summed in the first pass.
                    double segLength = pt1.GetDistanceTo(pt2);

                    if (kvp.Value > 1) // This segment is used by 2+ trunks
                    {
                        sharedLength += segLength;
                        sharedSegments++;
                    }
                    else
                    {
                        uniqueLength += segLength;
                        uniqueSegments++;
                    }
                }

                double totalUniqueLength = sharedLength + uniqueLength;
                double sharedPercentage = totalUniqueLength > 0 ? (sharedLength / totalUniqueLength) * 100 : 0;
                double uniquePercentage = totalUniqueLength > 0 ? (uniqueLength / totalUniqueLength) * 100 : 0;

                // Calculate what the total would be if each circuit used direct point-to-point
                double directRouteTotal = 0;
                foreach (TrunkSegment trunk in solution.Trunks)
                {
                    // Calculate straight-line distance start to end
                    if (trunk.Points.Count >= 2)
                    {
                        // Straight line from a trunk's first point to its last, the shortest
                        // possible wire for that circuit; trunks with fewer than two points are
                        // skipped.
                        directRouteTotal += trunk.Points[0].GetDistanceTo(trunk.Points[trunk.Points.Count - 1]);
                    }
                }

                // Output analysis
                LogMaster("\n=== OVERLAP ANALYSIS ===\n");
                LogMaster(string.Format("Total trunk polylines: {0}\n", solution.Trunks.Count));
                LogMaster(string.Format("Total segments (sum of all polyline segments): {0}\n", totalSegmentRefs));
                LogMaster(string.Format("Unique segments (distinct paths): {0}\n", segmentUsageCount.Count));
                LogMaster("\n");
                LogMaster(string.Format("SHARED segments (used by 2+ circuits): {0}\n", sharedSegments));
                LogMaster(string.Format("SHARED length: {0:F1} inches ({1:F1} ft)\n", sharedLength, sharedLength / 12.0));
                LogMaster(string.Format("SHARED percentage: {0:F1}%\n", sharedPercentage));
                LogMaster("\n");
                LogMaster(string.Format("UNIQUE segments (used by only 1 circuit): {0}\n", uniqueSegments));
                LogMaster(string.Format("UNIQUE length: {0:F1} inches ({1:F1} ft)\n", uniqueLength, uniqueLength / 12.0));
                LogMaster(string.Format("UNIQUE percentage: {0:F1}%\n", uniquePercentage));
                LogMaster("\n");
                LogMaster(string.Format("Total segment length (all polylines): {0:F1} inches ({1:F1} ft)\n", totalSegmentLength, totalSegmentLength / 12.0));
                LogMaster(string.Format("Total unique cable tray needed: {0:F1} inches ({1:F1} ft)\n", totalUniqueLength, totalUniqueLength / 12.0));
                LogMaster(string.Format("Sum of direct routes: {0:F1} inches ({1:F1} ft)\n", directRouteTotal, directRouteTotal / 12.0));

                // Calculate tradeoff
                double wireOverhead = totalSegmentLength - directRouteTotal;
                // Overhead compares routed wire with direct wire; e.g. 1200 inches routed against
                // 1000 direct gives 200 overhead, +20% and a 1.20x multiplier. With no direct
                // length, the percentage falls back to 0 and the multiplier to 1.
                double wireOverheadPercent = directRouteTotal > 0 ? (wireOverhead / directRouteTotal * 100) : 0;
                double wireTotal = totalSegmentLength;
                double wireMultiplier = directRouteTotal > 0 ? wireTotal / directRouteTotal : 1;

                LogMaster("\n=== WIRE LENGTH TRADEOFF ===\n");
                LogMaster(string.Format("Wire overhead from consolidation: {0:F1} inches ({1:F1} ft)\n", wireOverhead, wireOverhead / 12.0));
                LogMaster(string.Format("Wire overhead percentage: +{0:F1}%\n", wireOverheadPercent));
                LogMaster(string.Format("Wire length multiplier: {0:F2}x direct route\n", wireMultiplier));
                // Tray savings are the direct total minus the distinct-segment length; the value
                // goes negative when the consolidated tray is longer than the sum of direct
                // routes.
                LogMaster(string.Format("Cable tray savings: {0:F1} inches ({1:F1} ft)\n", directRouteTotal - totalUniqueLength, (directRouteTotal - totalUniqueLength) / 12.0));

                double trayReductionPercent = directRouteTotal > 0 ? ((directRouteTotal - totalUniqueLength) / directRouteTotal * 100) : 0;
                // Efficiency is the tray reduction percentage divided by the wire overhead
                // percentage, times 100; e.g. a 30% tray reduction against 20% overhead scores
                // 150. It is set to 0 whenever the tray reduction is not positive.
                double efficiency = trayReductionPercent > 0 ? (trayReductionPercent / wireOverheadPercent * 100) : 0;

                LogMaster(string.Format("Efficiency score: {0:F1} (higher = better tray savings per wire overhead)\n", efficiency));

                // Show top shared segments
                var topShared = segmentUsageCount
                    .Where(kvp => kvp.Value > 1)
                    .OrderByDescending(kvp => kvp.Value)
                    .Take(10)
                    .ToList();

                // topShared holds at most the ten most-used segments with counts above 1, and
                // their keys are printed in the rounded key form.
                if (topShared.Count > 0)
                {
                    LogMaster("\nTop shared segments:\n");
                    foreach (KeyValuePair<string, int> kvp in topShared)
                    {
                        LogMaster(string.Format("  {0}: {1} circuits\n", kvp.Key, kvp.Value));
                    }
                }
                else
                {
                    LogMaster("\n*** NO SHARED SEGMENTS FOUND! ***\n");
                    LogMaster("This means every circuit has a completely unique path.\n");
                }
            }
            catch (Exception ex)
            {
                LogMaster("\nError in overlap analysis: " + ex.Message + "\n");
            }
        }

        /// <summary>
        /// Creates consistent key for segment regardless of direction
        /// </summary>
        private string GetSegmentKey(Point2d p1, Point2d p2)
        {
            // Round to a tenth of an inch to handle floating point error
            double x1 = Math.Round(p1.X, 1);
            double y1 = Math.Round(p1.Y, 1);
            double x2 = Math.Round(p2.X, 1);
            double y2 = Math.Round(p2.Y, 1);

            // Orders the rounded points by X, then Y, so both directions give one key; e.g.
            // (10.04,5) to (0,0) and (0,0) to (10,5) both yield 0,0->10,5. Invariant culture keeps
            // a dot as the decimal mark so AnalyzeOverlapStatistics can split and parse the key
            // back.
            if (x1 < x2 || (x1 == x2 && y1 < y2))
                return string.Format(CultureInfo.InvariantCulture, "{0},{1}->{2},{3}", x1, y1, x2, y2);
            else
                return string.Format(CultureInfo.InvariantCulture, "{0},{1}->{2},{3}", x2, y2, x1, y1);
        }

        /// <summary>
        /// Build paths with obstacle avoidance - ORIGINAL smarter zone clustering.
        /// </summary>
        private Dictionary<int, List<Point2d>> BuildPathsWithObstacleAvoidance(Point2d inverterPt, Dictionary<int, Point2d> entryPoints)
        {
            // Returns one path per entry key, each starting at inverterPt; an empty input returns
            // an empty dictionary before any log file is opened.
            var paths = new Dictionary<int, List<Point2d>>();
            if (entryPoints.Count == 0) return paths;

            // Debug logging to temp file
            string logPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "optihomerun_debug.txt");
            System.IO.StreamWriter log = null;

            try
            {
                // The debug file in the temp folder is overwritten on each call (append is false),
                // and the finally block closes it, including after the early single-entry return.
                log = new System.IO.StreamWriter(logPath, false);
                log.WriteLine(string.Format("[{0}] OptiHomerun Debug Log", DateTime.Now));
                log.WriteLine(string.Format("Entry points count: {0}", entryPoints.Count));
                log.WriteLine(string.Format("Inverter position: ({0:F1}, {1:F1})", inverterPt.X, inverterPt.Y));

            // With one entry there is nothing to cluster, so no trunk is built; the path is either
            // the straight line or a routed detour.
            if (entryPoints.Count == 1)
            {
                // Single entry point - direct path (using plane-crossing detection)
                var entry = entryPoints.First();
                if (HasClearPath(inverterPt, entry.Value))
                {
                    // Direct path is clear
                    paths[entry.Key] = new List<Point2d> { inverterPt, entry.Value };
                }
                else
                {
                    // Direct path intersects obstacles - route around with waypoints
                    paths[entry.Key] = FindPathAroundObstacles(inverterPt, entry.Value);
                }
                log.WriteLine("Single entry point - direct path");
                log.WriteLine("Log saved to: " + logPath);
                return paths;
            }

            // STEP 1: Cluster entry points into zones (groups of nearby panels)
            // Smaller cluster radius (2400 = ~200 feet) for focused zones
            const double clusterRadius = 2400;

            // Zones form by chaining entries within the 2400 radius (see
            // ClusterEntryPointsIntoZones), and with at least two entries here every zone and the
            // combined list are non-empty.
            var entriesList = entryPoints.ToList();
            var zones = ClusterEntryPointsIntoZones(entriesList, clusterRadius);

            log.WriteLine("");
            log.WriteLine("=== ZONE CLUSTERING ===");
            log.WriteLine(string.Format("Created {0} zones from {1} entry points", zones.Count, entriesList.Count));
            for (int z = 0; z < zones.Count; z++)
            {
                log.WriteLine(string.Format("  Zone {0}: {1} entry points", z, zones[z].Count));
                foreach (var entry in zones[z])
                {
                    log.WriteLine(string.Format("    Entry {0}: ({1:F1}, {2:F1})", entry.Key, entry.Value.X, entry.Value.Y));
                }
            }

            // STEP 2: Calculate center of gravity for ALL entry points combined
            Point2d centerOfGravity = ComputeCenterOfGravity(entriesList);

            log.WriteLine("");
            log.WriteLine("=== TRUNK CALCULATION ===");
            log.WriteLine(string.Format("Center of gravity: ({0:F1}, {1:F1})", centerOfGravity.X, centerOfGravity.Y));

            // STEP 3: Calculate trunk end point - 90% between inverter and COG
            Point2d trunkEndPt = FindDeepestTrunkPoint(inverterPt, centerOfGravity, zones);

            // Penetration is the trunk length as a share of the distance to the center of gravity.
            // It is at most 90%, because FindDeepestTrunkPoint probes from 90% inward, and the
            // guard avoids dividing by zero when the inverter sits on the center.
            double trunkLengthInches = inverterPt.GetDistanceTo(trunkEndPt);
            double fullDistToCOG = inverterPt.GetDistanceTo(centerOfGravity);

            log.WriteLine(string.Format("Trunk end point: ({0:F1}, {1:F1})", trunkEndPt.X, trunkEndPt.Y));
            log.WriteLine(string.Format("Trunk length: {0:F1} inches ({1:F1} ft)", trunkLengthInches, trunkLengthInches / 12.0));
            log.WriteLine(string.Format("Total distance to COG: {0:F1} inches ({1:F1} ft)", fullDistToCOG, fullDistToCOG / 12.0));
            log.WriteLine(string.Format("Trunk penetration: {0:F1}%", fullDistToCOG > 0 ? (trunkLengthInches / fullDistToCOG) * 100 : 0));

            // Build trunk path (from inverter to trunk end point)
            List<Point2d> trunkPath;
            // The trunk is a straight two-point line when clear; otherwise the detour from
            // FindPathAroundObstacles becomes the trunk that every zone branches from.
            if (HasClearPath(inverterPt, trunkEndPt))
            {
                trunkPath = new List<Point2d> { inverterPt, trunkEndPt };
                log.WriteLine("Trunk path: DIRECT (2 points)");
            }
            else
            {
                trunkPath = FindPathAroundObstacles(inverterPt, trunkEndPt);
                log.WriteLine(string.Format("Trunk path: ROUTED AROUND OBSTACLES ({0} points)", trunkPath.Count));
            }

            log.WriteLine("");
            log.WriteLine("=== PATH GENERATION ===");

            // STEP 5: Build individual zone paths
            foreach (var zone in zones)
            {
                // Each zone's own average decides where it leaves the trunk, independent of the
                // overall center used to place the trunk end.
                Point2d zoneCOG = ComputeCenterOfGravity(zone);

                // Find where this zone branches from trunk (closest point on trunk to zone's COG)
                Point2d trunkBranchPoint = FindBestBranchPointOnTrunk(trunkPath, zoneCOG);

                log.WriteLine(string.Format("Zone with {0} entries - branch at ({1:F1}, {2:F1})",
                    zone.Count, trunkBranchPoint.X, trunkBranchPoint.Y));

                // Build shared portion: inverter → trunk path → branch point
                var sharedPortion = new List<Point2d>();
                // Copies trunk points from the inverter onward. It stops once the branch point is
                // reached, either as an existing vertex (within 1e-6) or as a point inside the
                // current segment, which is then appended.
                for (int i = 0; i < trunkPath.Count; i++)
                {
                    sharedPortion.Add(trunkPath[i]);
                    if (trunkPath[i].GetDistanceTo(trunkBranchPoint) < 0.000001)
                        break; // Reached branch point

                    // Check if branch point is on this segment
                    if (i < trunkPath.Count - 1 && IsPointOnSegment(trunkBranchPoint, trunkPath[i], trunkPath[i + 1]))
                    {
                        sharedPortion.Add(trunkBranchPoint);
                        break;
                    }
                }
                // Ensure shared portion ends at branch point
                if (sharedPortion[sharedPortion.Count - 1].GetDistanceTo(trunkBranchPoint) > 0.000001)
                    sharedPortion.Add(trunkBranchPoint);

                // By here sharedPortion ends at the branch point, because the check above appends
                // it if the loop finished the trunk without meeting it.
                log.WriteLine(string.Format("  Shared trunk portion: {0} points", sharedPortion.Count));

                // STEP 6: For zones with multiple entries, consider secondary branch point
                if (zone.Count > 1)
                {
                    // The nullable result lets FindSecondaryBranchPoint decline; then every entry
                    // in the zone branches straight from trunkBranchPoint.
                    Point2d? secondaryBranch = FindSecondaryBranchPoint(trunkBranchPoint, zone);

                    if (secondaryBranch.HasValue)
                    {
                        log.WriteLine(string.Format("  Secondary branch at: ({0:F1}, {1:F1})",
                            secondaryBranch.Value.X, secondaryBranch.Value.Y));

                        // Build paths with loop: zone → secondary → back to trunk → home run
                        foreach (var entry in zone)
                        {
                            // Each entry gets its own copy of the shared prefix, so appending to
                            // one path never changes another.
                            var path = new List<Point2d>(sharedPortion);

                            // Add loop from primary to secondary if significant
                            if (secondaryBranch.Value.GetDistanceTo(trunkBranchPoint) > 12.0)
                            {
                                // The loop to the secondary point is added only when it lies more
                                // than 12 units from the primary branch; closer secondaries are
                                // skipped and the home run starts at the primary branch.
                                if (HasClearPath(trunkBranchPoint, secondaryBranch.Value))
                                {
                                    path.Add(secondaryBranch.Value);
                                }
                                else
                                {
                                    // Route Primary → Secondary around obstacles
                                    var loopPath = FindPathAroundObstacles(trunkBranchPoint, secondaryBranch.Value);
                                    // Starts at index 1 so that the routed list's first point,
                                    // treated here as the start already at the end of path, is not
                                    // added twice.
                                    for (int j = 1; j < loopPath.Count; j++)
                                        path.Add(loopPath[j]);
                                }
                            }

                            // Home run from secondary back to entry (route around obstacles if needed)
                            Point2d fromPt = path[path.Count - 1];
                            Point2d toPt = entry.Value;

                            // The home run starts from whichever point path currently ends at: the
                            // secondary point when the loop was added, otherwise the primary
                            // branch.
                            if (HasClearPath(fromPt, toPt))
                            {
                                path.Add(toPt);
                            }
                            else
                            {
                                var routedPath = FindPathAroundObstacles(fromPt, toPt);
                                for (int i = 1; i < routedPath.Count; i++)
                                    path.Add(routedPath[i]);
                            }

                            // Clustering places each entry in exactly one zone, so each key is
                            // written once and no path is overwritten.
                            paths[entry.Key] = path;
                            log.WriteLine(string.Format("  Entry {0}: {1} points (with secondary)", entry.Key, path.Count));
                        }
                    }
                    else
                    {
                        // Single branch point
                        log.WriteLine("  No secondary branch (not beneficial)");
                        foreach (var entry in zone)
                        {
                            var path = new List<Point2d>(sharedPortion);

                            Point2d toPt = entry.Value;
                            // Same as the secondary case but without the loop: straight when
                            // clear, otherwise routed with the duplicated start point dropped.
                            if (HasClearPath(trunkBranchPoint, toPt))
                            {
                                path.Add(toPt);
                            }
                            else
                            {
                                var routedPath = FindPathAroundObstacles(trunkBranchPoint, toPt);
                                for (int i = 1; i < routedPath.Count; i++)
                                    path.Add(routedPath[i]);
                            }

                            paths[entry.Key] = path;
                            log.WriteLine(string.Format("  Entry {0}: {1} points (no secondary)", entry.Key, path.Count));
                        }
                    }
                }
                else
                {
                    // Single entry in zone - direct from branch (route around obstacles if needed)
                    var entry = zone[0];
                    // A single-entry zone never looks for a secondary branch; its path is the
                    // shared prefix plus a straight or routed leg.
                    var path = new List<Point2d>(sharedPortion);

                    Point2d toPt = entry.Value;
                    if (HasClearPath(trunkBranchPoint, toPt))
                    {
                        path.Add(toPt);
                    }
                    else
                    {
                        var routedPath = FindPathAroundObstacles(trunkBranchPoint, toPt);
                        for (int i = 1; i < routedPath.Count; i++)
                            path.Add(routedPath[i]);
                    }

                    paths[entry.Key] = path;
                    log.WriteLine(string.Format("  Entry {0}: {1} points (single in zone)", entry.Key, path.Count));
                }
            }

            log.WriteLine("");
            log.WriteLine("=== SUMMARY ===");
            log.WriteLine(string.Format("Total paths generated: {0}", paths.Count));
            log.WriteLine("Log saved to: " + logPath);
            }
            finally
            {
                // The null check covers a constructor failure before log was assigned, in which
                // case there is nothing to close.
                if (log != null)
                {
                    log.Close();
                    log.Dispose();
                }
            }

            return paths;
        }

        /// <summary>
        /// Clusters entry points into zones based on proximity (NOT considering inverter location)
        /// </summary>
        private List<List<KeyValuePair<int, Point2d>>> ClusterEntryPointsIntoZones(
            List<KeyValuePair<int, Point2d>> entryPoints, double clusterRadius)
        {
            var zones = new List<List<KeyValuePair<int, Point2d>>>();
            // remaining[i] becomes true once entry i has been placed in a zone; every flag starts
            // false.
            var remaining = new bool[entryPoints.Count];

            for (int i = 0; i < entryPoints.Count; i++)
            {
                // Entries already absorbed by an earlier zone cannot seed a new one.
                if (remaining[i]) continue;

                // Start a new zone with this entry point
                List<KeyValuePair<int, Point2d>> zone = new List<KeyValuePair<int, Point2d>>();
                zone.Add(entryPoints[i]);
                remaining[i] = true;

                // Find all unassigned entry points within cluster radius of any zone member
                bool foundNew = true;
                // Grows the zone until a full pass adds nothing, so membership is transitive: with
                // A–B and B–C each 2000 apart and A–C 4000 apart, all three land in one zone at
                // radius 2400. Zones depend only on spacing between entries, and each entry ends
                // up in exactly one zone.
                while (foundNew)
                {
                    foundNew = false;
                    for (int j = 0; j < entryPoints.Count; j++)
                    {
                        if (remaining[j]) continue;

                        // Check distance to any point in current zone
                        foreach (var zoneEntry in zone)
                        {
                            double dist = entryPoints[j].Value.GetDistanceTo(zoneEntry.Value);
                            if (dist <= clusterRadius)
                            {
                                zone.Add(entryPoints[j]);
                                remaining[j] = true;
                                foundNew = true;
                                // Leaving the foreach right after zone.Add is required, because
                                // continuing to enumerate a list after changing it throws.
                                break;
                            }
                        }
                    }
                }

                // Every zone holds at least its seed entry, so callers can average a zone without
                // meeting an empty list.
                zones.Add(zone);
            }

            // Zones appear in the order of their seed's position in entryPoints.
            return zones;
        }

        /// <summary>
        /// Computes the average position of the given entry points.
        /// </summary>
        private Point2d ComputeCenterOfGravity(List<KeyValuePair<int, Point2d>> points)
        {
            double sumX = 0;
            double sumY = 0;
            foreach (var entry in points)
            {
                sumX += entry.Value.X;
                sumY += entry.Value.Y;
            }
            // An empty list divides 0 by 0 and gives NaN coordinates; the callers here pass
            // non-empty lists. Example: (0,0), (100,0) and (50,300) average to (50,100).
            return new Point2d(sumX / points.Count, sumY / points.Count);
        }

        /// <summary>
        /// Finds the deepest trunk point - 90% along the centerline between inverter and COG if obstacle-free.
        /// </summary>
        private Point2d FindDeepestTrunkPoint(
            Point2d inverterPt,
            Point2d centerOfGravity,
            List<List<KeyValuePair<int, Point2d>>> zones)
        {
            // Vector from inverter to COG
            Vector2d directionToCenter = centerOfGravity - inverterPt;
            double distanceToCenter = directionToCenter.Length;

            // Guards the normalization below, which needs a nonzero vector.
            if (distanceToCenter < 0.000001)
                return inverterPt; // Edge case: inverter at COG

            // Normalize direction
            Vector2d normalized = directionToCenter.GetNormal();

            // Start at 90% of the way to COG
            double trunkLength = distanceToCenter * 0.9;
            // Starts at inverterPt so that, if no probe succeeds, the fallback test below still
            // runs.
            Point2d deepestPoint = inverterPt;

            // Try progressively shorter trunk lengths until we find a clear one
            for (double testLength = trunkLength; testLength >= 0; testLength -= LOOP_PROXIMITY_TOLERANCE)
            {
                // Probes points along the inverter-to-center line from 90% inward in steps of
                // LOOP_PROXIMITY_TOLERANCE. It keeps the first point that lies outside every
                // blocked routing region and has a clear straight line from the inverter. Example:
                // a center 1000 units away probes 900 first, then 900 minus one step, and so on
                // down toward 0.
                Point2d testPoint = new Point2d(
                    inverterPt.X + normalized.X * testLength,
                    inverterPt.Y + normalized.Y * testLength
                );

                // Check if path from inverter to test point is clear
                if (!IsInsideAnyBlockedRoutingRegion(testPoint) && HasClearPath(inverterPt, testPoint))
                {
                    deepestPoint = testPoint;
                    break; // Found the deepest clear point
                }
            }

            // If even the shortest path isn't clear, try halfway point as fallback
            if (deepestPoint.GetDistanceTo(inverterPt) < LOOP_PROXIMITY_TOLERANCE)
            {
                // Reached when no probe succeeded or the accepted one lies within one step of the
                // inverter; the 50% point is tested once and replaces it only if clear, otherwise
                // the near-inverter point stands.
                double fallbackLength = distanceToCenter * 0.5;
                Point2d fallbackPoint = new Point2d(
                    inverterPt.X + normalized.X * fallbackLength,
                    inverterPt.Y + normalized.Y * fallbackLength
                );

                if (!IsInsideAnyBlockedRoutingRegion(fallbackPoint) && HasClearPath(inverterPt, fallbackPoint))
                {
                    deepestPoint = fallbackPoint;
                }
            }

            // The result always lies on the inverter-to-center line, between 0 and 90% of the
            // distance from the inverter.
            return deepestPoint;
        }
    }
}
