using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    public partial class TrunkRouter
    {
        /// <summary>
        /// Adjusts the last segment of a trunk path to approach from the angled panel row direction
        /// instead of being orthogonal to the trunk. This ensures tap-off lines are parallel to the
        /// panel rows rather than perpendicular to the trunk.
        /// </summary>
        private List<Point2d> AdjustTrunkApproachToAngle(List<Point2d> trunkPath, Point2d entryPoint, int panelGroupIndex)
        {
            // Returns the same list instance, not a copy, when there is nothing to adjust; callers
            // may receive their own input back.
            if (trunkPath == null || trunkPath.Count < 2)
                return trunkPath;

            // Get the panel group index (handle sub-group keys)
            int actualPGIndex = IsSubGroupKey(panelGroupIndex) ? GetPanelGroupFromKey(panelGroupIndex) : panelGroupIndex;
            // Sub-group keys are mapped back to their panel group first; an index outside the
            // metadata list leaves the path unchanged because no row angle is known.
            if (actualPGIndex < 0 || actualPGIndex >= mPanelGroupMetadata.Count)
                return trunkPath;

            // Get the row angle for this panel group
            double rowAngle = mPanelGroupMetadata[actualPGIndex].RowAngle;
            LogMaster(string.Format("  AdjustTrunkApproach: PG{0}, rowAngle={1:F1}°\n",
                panelGroupIndex, rowAngle * 180 / Math.PI));

            // The trunk path should end at the entry point
            var lastPoint = trunkPath[trunkPath.Count - 1];
            // A 1-unit tolerance is used for "at the entry point"; paths that end farther away are
            // returned unchanged rather than having their final leg rewritten.
            if (lastPoint.GetDistanceTo(entryPoint) > 1.0)
            {
                LogMaster("    Last point not at entry, skipping\n");
                return trunkPath; // Last point must be at entry
            }

            // Check if there's a second-to-last point to establish approach direction
            if (trunkPath.Count < 2)
                return trunkPath;

            // The elbow is built from the second-to-last point only; earlier points are copied
            // through untouched, so only the final leg changes shape.
            Point2d secondLast = trunkPath[trunkPath.Count - 2];

            // Transform secondLast to local coordinates relative to entry point
            Point2d localSecondLast = WorldToLocal(secondLast, entryPoint, rowAngle);

            LogMaster(string.Format("    SecondLast world: ({0:F1}, {1:F1})\n", secondLast.X, secondLast.Y));
            LogMaster(string.Format("    SecondLast local: ({0:F1}, {1:F1})\n", localSecondLast.X, localSecondLast.Y));

            // Create a new path with an "elbow" that turns to align with rows
            List<Point2d> adjustedPath = new List<Point2d>();

            // Copy all points except the last one (entry point)
            for (int i = 0; i < trunkPath.Count - 1; i++)
            {
                adjustedPath.Add(trunkPath[i]);
            }

            // Add a corner on one of the local axes through the entry point
            // This creates an elbow where the trunk turns to align with the rows before entering the panel
            Point2d newCornerLocal;

            // Keep the value that represents "distance from entry" along the predominant direction
            // The larger absolute value indicates the predominant direction
            if (Math.Abs(localSecondLast.X) > Math.Abs(localSecondLast.Y))
            {
                // Horizontal dominant - corner should be at localY=0, keep localX
                newCornerLocal = new Point2d(localSecondLast.X, 0);
            }
            else
            {
                // Vertical dominant - corner should be at localX=0, keep localY
                newCornerLocal = new Point2d(0, localSecondLast.Y);
            }

            // Transform corner back to world coordinates
            Point2d newCornerWorld = LocalToWorld(newCornerLocal, entryPoint, rowAngle);

            LogMaster(string.Format("    Corner local: ({0:F1}, {1:F1})\n", newCornerLocal.X, newCornerLocal.Y));
            LogMaster(string.Format("    Corner world: ({0:F1}, {1:F1})\n", newCornerWorld.X, newCornerWorld.Y));

            // Only add corner if it's meaningfully different from the second-to-last point
            double distSecondLast = newCornerWorld.GetDistanceTo(secondLast);
            double distEntry = newCornerWorld.GetDistanceTo(entryPoint);

            // The corner is dropped when it lies within 6 units of either neighbour, so a
            // near-degenerate elbow never produces a tiny stub segment. Coordinates are treated as
            // inches here, consistent with the /12.0 foot conversions elsewhere.
            if (distSecondLast > 6.0 && distEntry > 6.0) // At least 6 inches away from both
            {
                adjustedPath.Add(newCornerWorld);
                LogMaster(string.Format("    Added corner point\n"));
            }
            else
            {
                LogMaster(string.Format("    Corner too close (distSecondLast={0:F1}, distEntry={1:F1})\n", distSecondLast, distEntry));
            }

            // Add the entry point back
            adjustedPath.Add(entryPoint);

            return adjustedPath;
        }

        /// <summary>
        /// Finds the closest point on a path (polyline) to a target point.
        /// </summary>
        private Point2d FindClosestPointOnPath(List<Point2d> path, Point2d target)
        {
            if (path == null || path.Count == 0)
                return target;
            if (path.Count == 1)
                return path[0];

            Point2d closest = path[0];
            double minDistance = target.GetDistanceTo(path[0]);

            // Check each segment of the polyline
            for (int i = 0; i < path.Count - 1; i++)
            {
                Point2d segStart = path[i];
                Point2d segEnd = path[i + 1];

                Point2d segmentClosest = ClosestPointOnSegment(segStart, segEnd, target);
                double distance = target.GetDistanceTo(segmentClosest);

                if (distance < minDistance)
                {
                    minDistance = distance;
                    closest = segmentClosest;
                }
            }

            return closest;
        }

        /// <summary>Generate a path under panels (used for branches)</summary>
        private List<Point2d> GenerateUnderPanelPath(Point2d tapOffPoint, Point2d stringEndpoint, int panelGroupIndex, int rowIndex)
        {
            List<Point2d> path = new List<Point2d>();

            // Simple direct path from tap-off to string endpoint
            path.Add(tapOffPoint);
            path.Add(stringEndpoint);

            // Calculate path length
            double pathLength = tapOffPoint.GetDistanceTo(stringEndpoint);

            LogBranch(string.Format("      Under-panel: Row{0} tap-off({1:F1},{2:F1}) -> ({3:F1},{4:F1}), {5:F1}ft\n",
                rowIndex, tapOffPoint.X, tapOffPoint.Y, stringEndpoint.X, stringEndpoint.Y, pathLength / 12.0));

            return path;
        }

        /// <summary>
        /// Builds a tree of spine-and-branch paths to eliminate parallel wire duplication.
        /// Returns a dictionary mapping each endpoint to its optimal tree path.
        /// </summary>
        private Dictionary<StringEndpointData, List<Point2d>> BuildUnderPanelTree(
            Point2d entryPoint,
            List<StringEndpointData> endpoints,
            int panelGroupIndex)
        {
            var endpointPaths = new Dictionary<StringEndpointData, List<Point2d>>();
            if (endpoints.Count == 0)
                return endpointPaths;

            // Get row angle for this panel group
            int actualPGIndex = IsSubGroupKey(panelGroupIndex) ? GetPanelGroupFromKey(panelGroupIndex) : panelGroupIndex;
            double rowAngle = 0;
            // Unlike the approach adjustment, an unknown group here falls back to angle 0 and
            // still routes, using world axes as row axes.
            if (actualPGIndex >= 0 && actualPGIndex < mPanelGroupMetadata.Count)
                rowAngle = mPanelGroupMetadata[actualPGIndex].RowAngle;

            LogBranch("\n  === UNDER-PANEL TREE ROUTING ===\n");
            LogBranch(string.Format("  Entry point: ({0:F1}, {1:F1})\n", entryPoint.X, entryPoint.Y));
            LogBranch(string.Format("  Row angle: {0:F1}°\n", rowAngle * 180 / Math.PI));
            LogBranch(string.Format("  Endpoints to connect: {0}\n", endpoints.Count));

            // Convert all endpoints to local coordinates
            var localEndpoints = new List<(StringEndpointData end, Point2d local)>();
            foreach (var end in endpoints)
            {
                Point2d local = WorldToLocal(end.Position, entryPoint, rowAngle);
                localEndpoints.Add((end, local));
            }

            // Group endpoints into rows based on local Y coordinate
            // Panels at the same distance along the row perpendicular are in the same "row"
            // Use a tolerance to account for slight variations in panel positions
            double yTolerance = LOOP_PROXIMITY_TOLERANCE; // Reuse the 24-inch tolerance established earlier
            var rowGroups = new Dictionary<int, List<(StringEndpointData end, Point2d local)>>();

            foreach (var (end, local) in localEndpoints)
            {
                // Assign to a row bucket based on Y
                int rowBucket = (int)Math.Round(local.Y / yTolerance);
                if (!rowGroups.ContainsKey(rowBucket))
                    rowGroups[rowBucket] = new List<(StringEndpointData, Point2d)>();
                rowGroups[rowBucket].Add((end, local));
            }

            try
            {
                LogBranch(string.Format("  Rows identified: {0}\n", rowGroups.Count));
                foreach (var row in rowGroups.OrderBy(r => r.Key))
                {
                    double avgY = row.Value.Average(v => v.local.Y);
                    LogBranch(string.Format("    Row {0}: {1} endpoints, avg Y = {2:F1}\n",
                        row.Key, row.Value.Count, avgY));
                }
            }
            catch { }

            // Find the Y range covered by the rows
            double minRowY = localEndpoints.Min(e => e.local.Y);
            double maxRowY = localEndpoints.Max(e => e.local.Y);

            // Use the median local X of all endpoints as the spine location (connector between rows)
            var xValues = new List<double>(localEndpoints.Count);
            foreach (var (_, local) in localEndpoints)
                xValues.Add(local.X);
            // All rows share this single spine X, which is what makes the spine segments identical
            // across paths and lets the summary below count them once.
            double medianLocalX = MedianOfList(xValues);

            LogBranch(string.Format("  Spine Y range: [{0:F1}, {1:F1}]\n", minRowY, maxRowY));

            // Now build paths for each row
            // Each row follows the spine from the entry point, then runs along its own Y level
            LogBranch(string.Format("  Building tree paths...\n"));

            foreach (var rowGroup in rowGroups)
            {
                int rowIdx = rowGroup.Key;
                var rowEndpoints = rowGroup.Value;
                // The row's Y is the average of its members, so the horizontal leg can sit
                // slightly off each endpoint's own Y; the last step goes straight to the actual
                // endpoint position.
                double rowY = rowEndpoints.Average(e => e.local.Y);

                // Sort endpoints in this row by X
                var sortedRow = rowEndpoints.OrderBy(e => e.local.X).ToList();

                // Path structure:
                // 1. Entry point
                // 2. Travel along the row direction to the spine X if needed
                // 3. Follow the spine to the row Y if needed
                // 4. Final approach to endpoint

                double rowMinX = sortedRow.First().local.X;
                double rowMaxX = sortedRow.Last().local.X;

                LogBranch(string.Format("    Row {0} (Y={1:F1}): X range [{2:F1}, {3:F1}]\n",
                    rowIdx, rowY, rowMinX, rowMaxX));

                // Build a path for each endpoint in this row
                foreach (var (end, local) in rowEndpoints)
                {
                    List<Point2d> pathLocal = new List<Point2d>();

                    // Start at entry
                    pathLocal.Add(entryPoint);

                    // If the spine is not at X=0, step along the row direction to the spine first
                    if (Math.Abs(medianLocalX) > 1.0)
                    {
                        // The spine foot lies on local Y=0, the row line through the entry point,
                        // so every path reaches the spine along the row direction.
                        Point2d spineLocal = new Point2d(medianLocalX, 0);
                        pathLocal.Add(LocalToWorld(spineLocal, entryPoint, rowAngle));
                    }

                    // If row is not at Y=0, follow the spine to the row Y level
                    if (Math.Abs(rowY) > 1.0)
                    {
                        Point2d rowLocal = new Point2d(medianLocalX, rowY);
                        pathLocal.Add(LocalToWorld(rowLocal, entryPoint, rowAngle));
                    }

                    // Final approach to endpoint
                    if (Math.Abs(local.X - medianLocalX) > 1.0)  // If endpoint is not at spine X
                    {
                        pathLocal.Add(end.Position);
                    }
                    else if (pathLocal.Count == 1)  // Only entry point so far
                    {
                        // Endpoint is at entry level or very close
                        pathLocal.Add(end.Position);
                    }
                    else if (pathLocal.Last().GetDistanceTo(end.Position) > 1.0)
                    {
                        pathLocal.Add(end.Position);
                    }

                    // Store this endpoint's path
                    double pathLength = 0;
                    for (int i = 1; i < pathLocal.Count; i++)
                        pathLength += pathLocal[i - 1].GetDistanceTo(pathLocal[i]);

                    LogBranch(string.Format("      Endpoint ({0:F1}, {1:F1}): {2} points, {3:F1} ft\n",
                        local.X, local.Y, pathLocal.Count, pathLength / 12.0));

                    // Keyed by endpoint object, so a duplicate endpoint in the input overwrites
                    // the earlier path and yields one entry.
                    endpointPaths[end] = pathLocal;
                }
            }
            try
            {
                System.Collections.Generic.HashSet<string> uniqueSegments = new System.Collections.Generic.HashSet<string>();
                double totalTreePathLength = 0;
                double totalLogicalLength = 0;

                foreach (var kvp in endpointPaths)
                {
                    List<Point2d> path = kvp.Value;
                    for (int i = 0; i < path.Count - 1; i++)
                    {
                        Point2d p1 = path[i];
                        Point2d p2 = path[i + 1];
                        double segmentLength = p1.GetDistanceTo(p2);
                        totalLogicalLength += segmentLength;

                        // Create a normalized segment key (order points consistently)
                        string segmentKey = (p1.X < p2.X || (Math.Abs(p1.X - p2.X) < 0.1 && p1.Y < p2.Y))
                            ? string.Format("{0:F0},{1:F0}-{2:F0},{3:F0}", p1.X, p1.Y, p2.X, p2.Y)
                            : string.Format("{0:F0},{1:F0}-{2:F0},{3:F0}", p2.X, p2.Y, p1.X, p1.Y);

                        if (!uniqueSegments.Contains(segmentKey))
                        {
                            uniqueSegments.Add(segmentKey);
                            totalTreePathLength += segmentLength;
                        }
                    }
                }

                LogBranch("\n  TREE SUMMARY:\n");
                LogBranch(string.Format("    Unique segments: {0}\n", uniqueSegments.Count));
                LogBranch(string.Format("    Physical wire path (tree): {0:F1} ft\n", totalTreePathLength / 12.0));
                LogBranch(string.Format("    Total logical wire: {0:F1} ft\n", totalLogicalLength / 12.0));
                LogBranch(string.Format("    Bundling savings: {0:F1}%\n",
                    (1 - (totalTreePathLength / totalLogicalLength)) * 100));
            }
            catch { }

            return endpointPaths;
        }

        /// <summary>
        /// Generate orthogonal branch path: entry point → align with row axis → string endpoint.
        /// This ensures all under-panel wires align with panel rows, not the trunk direction.
        /// </summary>
        private List<Point2d> GenerateOrthogonalBranchPath(Point2d entryPoint, Point2d stringEndpoint, int panelGroupIndex)
        {
            List<Point2d> path = new List<Point2d>();

            // Get the panel group metadata to find row angle
            if (panelGroupIndex < 0 || panelGroupIndex >= mPanelGroupMetadata.Count)
            {
                // Fallback: direct path
                path.Add(entryPoint);
                path.Add(stringEndpoint);
                LogBranch(string.Format("  [FALLBACK] No metadata for PG{0} - direct path\n", panelGroupIndex));
                return path;
            }

            // Get the row angle (panels are rotated by this angle)
            double rowAngle = mPanelGroupMetadata[panelGroupIndex].RowAngle;

            // Transform string endpoint to local coordinates (relative to entry point)
            // In local coords, X-axis follows the row direction
            Point2d localEnd = WorldToLocal(stringEndpoint, entryPoint, rowAngle);

            // Construct L-shaped path: entry → (align Y) → destination

            // 1. Entry point
            path.Add(entryPoint);

            // 2. If the endpoint is offset along both local axes, add a corner at the endpoint's
            //    local Y level so the final run follows the row direction
            if (Math.Abs(localEnd.Y) > 1.0 && Math.Abs(localEnd.X) > 1.0)
            {
                // Corner at local X=0 means the first leg runs across the rows from the entry and
                // the final leg runs along the row to the endpoint.
                Point2d localCorner = new Point2d(0, localEnd.Y);
                Point2d worldCorner = LocalToWorld(localCorner, entryPoint, rowAngle);
                path.Add(worldCorner);
            }

            // 3. Final destination (string endpoint)
            path.Add(stringEndpoint);

            return path;
        }

        /// <summary>Log summary of under-panel branch routing</summary>
        private void LogBranchRoutingSummary(HomerunSolution solution)
        {
            try
            {
                double totalOrthogonalLength = 0;
                double totalDirectLength = 0;
                int useLPathCount = 0;
                int useDirectCount = 0;

                foreach (var branch in solution.Branches)
                {
                    totalOrthogonalLength += branch.Length;

                    // Estimate direct path length (for comparison)
                    double directDist = branch.TrunkConnectionPoint.GetDistanceTo(branch.StringEndpoint);
                    totalDirectLength += directDist;

                    // Count path types
                    if (branch.Points.Count > 2)
                        useLPathCount++;
                    else
                        useDirectCount++;
                }

                LogBranch(string.Format("\n{0,-60}\n", new string('=', 60)));
                LogBranch("UNDER-PANEL BRANCH ROUTING SUMMARY\n");
                LogBranch(string.Format("{0,-60}\n\n", new string('=', 60)));

                LogBranch(string.Format("Total branches: {0}\n", solution.Branches.Count));
                LogBranch(string.Format("  L-shaped paths: {0}\n", useLPathCount));
                LogBranch(string.Format("  Direct paths: {0}\n", useDirectCount));

                LogBranch(string.Format("\nTotal orthogonal length: {0:F1} ft\n", totalOrthogonalLength / 12.0));
                LogBranch(string.Format("Total direct length (if diagonal): {0:F1} ft\n", totalDirectLength / 12.0));
                // With no branches both totals are zero and the ratio is NaN; it is only written
                // to the log.
                LogBranch(string.Format("Orthogonal overhead: {0:F1}%\n", ((totalOrthogonalLength / totalDirectLength) - 1) * 100.0));

                // Analyze potential bundling opportunities
                LogBranch("\nBUNDLING ANALYSIS (potential optimization)\n");
                LogBranch(string.Format("{0,-40}\n", new string('-', 40)));

                // Branches are grouped by their trunk connection point rounded to whole units, so
                // connections within rounding distance count as shared.
                var bundleCandidates = solution.Branches
                    .GroupBy(b => string.Format("{0:F0},{1:F0}", b.TrunkConnectionPoint.X, b.TrunkConnectionPoint.Y))
                    .Where(g => g.Count() > 1)
                    .OrderByDescending(g => g.Count());

                foreach (var group in bundleCandidates.Take(10))
                {
                    LogBranch(string.Format("  Entry point ({0}): {1} branches share this entry\n", 
                        group.Key, group.Count()));

                    // Show paths that could potentially merge
                    var branches = group.ToList();
                    // Only the first branch in the group is checked for a corner before reporting
                    // a bundling opportunity.
                    if (branches.Count > 1 && branches[0].Points.Count > 2)
                    {
                        LogBranch("    -> Bundling opportunity: wires could share column spine\n");
                    }
                }

                if (!bundleCandidates.Any())
                {
                    LogBranch("  No shared entry points found (each branch has unique entry)\n");
                }

                LogBranch(string.Format("\n{0,-60}\n", new string('=', 60)));
                LogBranch("END OF BRANCH ROUTING SUMMARY\n");
                LogBranch("Log file: " + System.IO.Path.Combine(System.IO.Path.GetTempPath(), "optihomerun_branches.txt") + "\n");
                LogBranch(string.Format("{0,-60}\n", new string('=', 60)));

                // Also log key findings to master log
                LogMaster("\n=== UNDER-PANEL BRANCH ROUTING ===\n");
                LogMaster(string.Format("Total branches: {0} ({1} L-paths, {2} direct)\n",
                    solution.Branches.Count, useLPathCount, useDirectCount));
                LogMaster(string.Format("Orthogonal length: {0:F1} ft (vs {1:F1} ft direct)\n",
                    totalOrthogonalLength / 12.0, totalDirectLength / 12.0));
                LogMaster(string.Format("Overhead from orthogonal routing: {0:F1}%\n",
                    ((totalOrthogonalLength / totalDirectLength) - 1) * 100.0));
                LogMaster("Detailed branch log: " + System.IO.Path.Combine(System.IO.Path.GetTempPath(), "optihomerun_branches.txt") + "\n");
            }
            catch (Exception ex)
            {
                LogMaster("Error writing branch summary: " + ex.Message + "\n");
            }
        }
        /// <summary>
        /// Keys are conductor size labels as written; lookups must match the exact string,
        /// including spacing and the "AWG"/"kcmil" suffix.
        /// </summary>
        private static readonly Dictionary<string, double> WireResistanceTable = new Dictionary<string, double>
        {
            { "14 AWG",    3.140 },
            { "12 AWG",    1.980 },
            { "10 AWG",    1.240 },
            { "8 AWG",     0.778 },
            { "6 AWG",     0.491 },
            { "4 AWG",     0.308 },
            { "3 AWG",     0.245 },
            { "2 AWG",     0.194 },
            { "1 AWG",     0.154 },
            { "1/0 AWG",   0.122 },
            { "2/0 AWG",   0.0967 },
            { "3/0 AWG",   0.0766 },
            { "4/0 AWG",   0.0608 },
            { "250 kcmil", 0.0515 },
            { "300 kcmil", 0.0429 },
            { "350 kcmil", 0.0367 },
            { "500 kcmil", 0.0258 },
        };
    }
}
