using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObteVio
{
    public partial class TrunkRouter
    {
        /// <summary>
        /// Extract per-entry paths from MST using BFS from hub. This guarantees all entries share
        /// edge paths along the MST and only diverge at branch points, enabling the branch-off
        /// consolidation pass to find and merge shared trunk segments.
        /// </summary>
        private Dictionary<int, List<Point2d>> ExtractPathsFromMST(
            List<Point2d> mstPoints,
            List<(int from, int to)> mstEdges,
            Dictionary<long, List<Point2d>> edgePaths,
            int hubIndex,
            Dictionary<int, int> entryKeyToTerminalIdx)
        {
            // Node indices in mstEdges, hubIndex and the terminal indices must all lie in [0, n),
            // or the adjacency and parent arrays throw.
            int n = mstPoints.Count;

            // Build adjacency list
            var adj = new List<List<int>>(n);
            for (int i = 0; i < n; i++)
                adj.Add(new List<int>());

            foreach (var edge in mstEdges)
            {
                adj[edge.from].Add(edge.to);
                adj[edge.to].Add(edge.from);
            }

            // BFS from hub to build parent[] tree
            int[] parent = new int[n];
            // -1 marks both the hub and any node the BFS never reached, which is what stops the
            // parent walk further down.
            for (int i = 0; i < n; i++) parent[i] = -1;
            bool[] visited = new bool[n];
            var bfsQueue = new Queue<int>();
            bfsQueue.Enqueue(hubIndex);
            visited[hubIndex] = true;

            while (bfsQueue.Count > 0)
            {
                int cur = bfsQueue.Dequeue();
                foreach (int nb in adj[cur])
                {
                    if (!visited[nb])
                    {
                        visited[nb] = true;
                        parent[nb] = cur;
                        bfsQueue.Enqueue(nb);
                    }
                }
            }

            // Extract hub→terminal path for each entry
            var result = new Dictionary<int, List<Point2d>>();

            foreach (var kvp in entryKeyToTerminalIdx)
            {
                int entryKey = kvp.Key;
                int terminalIdx = kvp.Value;

                // Walk from terminal to hub via parent[]
                var edges = new List<(int a, int b)>();
                int node = terminalIdx;
                // The hub has parent -1. A terminal that BFS never reached also has parent -1, so
                // it gets an empty edge list and an empty path.
                while (parent[node] >= 0)
                {
                    edges.Add((parent[node], node));
                    node = parent[node];
                }
                // The walk collected edges terminal→hub. After reversing, each tuple is (parent,
                // child), so each edge path is taken in hub→terminal direction.
                edges.Reverse(); // Now in hub→terminal order

                // Concatenate edge paths
                var points = new List<Point2d>();
                foreach (var (a, b) in edges)
                {
                    // Edge paths are keyed as from*100000+to, so the key only stays unique while
                    // every node index is below 100000. A path stored under (b,a) is used here
                    // with reversed order.
                    long fwd = a * 100000L + b;
                    long rev = b * 100000L + a;

                    List<Point2d> edgePath;
                    if (edgePaths.ContainsKey(fwd))
                        edgePath = edgePaths[fwd];
                    else if (edgePaths.ContainsKey(rev))
                    {
                        // The stored list is copied before it is reversed, so the shared edgePaths
                        // entry keeps its original order for other entries that walk the same
                        // edge.
                        edgePath = new List<Point2d>(edgePaths[rev]);
                        edgePath.Reverse();
                    }
                    else
                        edgePath = new List<Point2d> { mstPoints[a], mstPoints[b] };

                    // Skip first point if it duplicates last accumulated point
                    int startIdx = (points.Count > 0 && edgePath.Count > 0) ? 1 : 0;
                    for (int i = startIdx; i < edgePath.Count; i++)
                        points.Add(edgePath[i]);
                }

                // Loop removal runs before collinear removal, because cutting a loop can leave
                // three points on one line that the second pass then merges.
                points = EliminatePathLoops(points);
                points = RemoveCollinearPoints(points);
                result[entryKey] = points;
            }

            return result;
        }

        /// <summary>
        /// Builds the shared trunk network and returns paths for each entry point
        /// </summary>
        private Dictionary<int, List<Point2d>> BuildSharedTrunkNetwork(
            Point2d hubPoint,
            Dictionary<int, Point2d> entryPoints)
        {
            var entryPaths = new Dictionary<int, List<Point2d>>();
            // With no entries, an empty map is returned and no consolidation or debug labels are
            // produced.
            if (entryPoints.Count == 0) return entryPaths;

            // Use common routing angle if set (for GIS perpendicular corridor routing)
            bool useLocal = mCommonRoutingAngle.HasValue && Math.Abs(mCommonRoutingAngle.Value) > 0.01;
            double localAngle = useLocal ? mCommonRoutingAngle.Value : 0;

            // The hub is the pivot for the local rotation. The same pivot and angle must be used
            // for the inverse transform in Step 3.5, or points will not map back.
            Point2d centroid = hubPoint;

            // ========== Step 1: Transform to Local Coordinates ==========
            var localEntries = new Dictionary<int, Point2d>();
            Point2d localHub = useLocal
                ? WorldToLocal(hubPoint, centroid, localAngle)
                : hubPoint;

            foreach (var kvp in entryPoints)
            {
                Point2d localPoint = useLocal
                    ? WorldToLocal(kvp.Value, centroid, localAngle)
                    : kvp.Value;
                localEntries[kvp.Key] = localPoint;
            }

            // ========== Step 1.5: Bypass panel-aware local router for GIS ==========
            // Use simple 2-segment L-shaped routes instead.
            double? savedCommonAngle = mCommonRoutingAngle;
            if (useLocal)
            {
                // This is cleared so the routing helpers do not apply panel-aware behaviour while
                // the routing itself is done in the local frame. It is restored after
                // consolidation.
                mCommonRoutingAngle = null; // Prevent panel-aware routing
            }

            // ========== Step 2: Route Each Entry from Hub ==========
            foreach (var kvp in localEntries)
            {
                int entryKey = kvp.Key;
                Point2d localEnd = kvp.Value;

                List<Point2d> localPath;
                if (useLocal)
                {
                    localPath = BuildSimpleLocalPath(localHub, localEnd, centroid, localAngle);
                }
                else
                {
                    localPath = FindOrthogonalPathAStar(localHub, localEnd);
                }
                entryPaths[entryKey] = localPath;
            }

            // These flags tell the consolidation passes that coordinates are local and rotated by
            // localAngle. They must be set before ConsolidateParallelSegments and reset right
            // after.
            mConsolidationInLocalCoords = useLocal;
            mConsolidationAngle = localAngle;

            // ========== Step 3: Consolidate Parallel Segments ==========
            entryPaths = ConsolidateParallelSegments(entryPaths, localHub);
            mConsolidationInLocalCoords = false;
            // mCommonRoutingAngle is restored after consolidation rather than before it, because
            // the consolidation helpers run while it is still null.
            mCommonRoutingAngle = savedCommonAngle;

            // ========== Step 3.5: Transform Back to World Coordinates ==========
            if (useLocal)
            {
                var worldPaths = new Dictionary<int, List<Point2d>>();
                foreach (var kvp in entryPaths)
                {
                    var worldPath = new List<Point2d>();
                    foreach (var p in kvp.Value)
                        worldPath.Add(LocalToWorld(p, centroid, localAngle));
                    worldPaths[kvp.Key] = worldPath;
                }
                entryPaths = worldPaths;
            }

            // ========== Step 4: Final Path Cleanup - Eliminate Loops and Remove Collinear Points ==========
            foreach (var key in entryPaths.Keys.ToList())
            {
                var path = entryPaths[key];
                path = EliminatePathLoops(path);
                path = RemoveCollinearPoints(path);
                entryPaths[key] = path;
            }

            // Generate debug labels for each trunk segment if DebugMode is enabled
            if (DebugMode)
            {
                DebugLabels = new List<(Point2d position, string label)>();

                foreach (var kvp in entryPaths)
                {
                    int entryKey = kvp.Key;
                    var path = kvp.Value;

                    // Create labels for each segment (segment number = entryKey.segmentIndex)
                    for (int i = 0; i < path.Count - 1; i++)
                    {
                        Point2d segmentMidpoint = new Point2d(
                            (path[i].X + path[i + 1].X) / 2,
                            (path[i].Y + path[i + 1].Y) / 2
                        );

                        // The label is the entry key and the 1-based segment number. For example,
                        // the second segment of entry 7 is labelled "7.2".
                        string label = $"{entryKey}.{i + 1}";
                        DebugLabels.Add((segmentMidpoint, label));
                    }
                }
            }

            return entryPaths;
        }

        /// <summary>
        /// Builds a simple 2-segment L-shaped path in LOCAL coordinates.
        /// First aligns with long axis (inside panel row), then turns across.
        /// </summary>
        private List<Point2d> BuildSimpleLocalPath(Point2d startLocal, Point2d endLocal, Point2d worldPivot, double worldAngle)
        {
            var path = new List<Point2d> { startLocal };
            // Clearance checks work in world space, so each local point is mapped with the same
            // pivot and angle the caller used to build the local points.
            Point2d startWorld = LocalToWorld(startLocal, worldPivot, worldAngle);
            Point2d endWorld = LocalToWorld(endLocal, worldPivot, worldAngle);

            // Check if already aligned (same local X or same local Y = same world axis)
            if (Math.Abs(startLocal.X - endLocal.X) < 1.0 || Math.Abs(startLocal.Y - endLocal.Y) < 1.0)
            {
                if (HasClearPath(startWorld, endWorld))
                {
                    path.Add(endLocal);
                    return path;
                }
            }

            // Try: first move along local X (long axis, inside panel row), then local Y
            Point2d elbow = new Point2d(endLocal.X, startLocal.Y);
            Point2d elbowWorld = LocalToWorld(elbow, worldPivot, worldAngle);
            if (HasClearPath(startWorld, elbowWorld) && HasClearPath(elbowWorld, endWorld))
            {
                path.Add(elbow);
                path.Add(endLocal);
                return path;
            }

            // Try: first move along local Y, then local X
            elbow = new Point2d(startLocal.X, endLocal.Y);
            elbowWorld = LocalToWorld(elbow, worldPivot, worldAngle);
            if (HasClearPath(startWorld, elbowWorld) && HasClearPath(elbowWorld, endWorld))
            {
                path.Add(elbow);
                path.Add(endLocal);
                return path;
            }

            // Fallback: use angle-aligned path finding
            return FindAngleAlignedPath(startLocal, endLocal, worldPivot, worldAngle);
        }

        /// <summary>
        /// Merges parallel segment bundles at the same position
        /// </summary>
        private Dictionary<int, List<Point2d>> ConsolidateParallelSegments(
            Dictionary<int, List<Point2d>> paths,
            Point2d hubPoint)
        {
            var logBuilder = new StringBuilder();

            // Pass 1: First segment consolidation, grouped by the direction of the first segment
            var dirEastKeys = new List<int>(paths.Count / 4);
            var dirWestKeys = new List<int>(paths.Count / 4);
            var dirNorthKeys = new List<int>(paths.Count / 4);
            var dirSouthKeys = new List<int>(paths.Count / 4);

            foreach (var kvp in paths)
            {
                // Paths with fewer than two points have no first segment and are left out of every
                // direction group.
                if (kvp.Value.Count < 2) continue;

                var first = kvp.Value[0];
                var second = kvp.Value[1];
                double dx = second.X - first.X;
                double dy = second.Y - first.Y;

                // When |dx| equals |dy| (a diagonal or zero-length first segment), the path is
                // added to no direction group and skips Passes 1–2.
                if (Math.Abs(dx) > Math.Abs(dy))
                {
                    if (dx > 0) dirEastKeys.Add(kvp.Key);
                    else if (dx < 0) dirWestKeys.Add(kvp.Key);
                }
                else if (Math.Abs(dy) > Math.Abs(dx))
                {
                    if (dy > 0) dirNorthKeys.Add(kvp.Key);
                    else if (dy < 0) dirSouthKeys.Add(kvp.Key);
                }
            }

            logBuilder.AppendLine($"\nPass 1 (segment 0): E={dirEastKeys.Count} W={dirWestKeys.Count} N={dirNorthKeys.Count} S={dirSouthKeys.Count}");

            // A merge needs at least two paths in a direction group. The true/false argument says
            // whether the first segment is horizontal (E/W) or vertical (N/S).
            if (dirEastKeys.Count >= 2)
                ConsolidateFirstSegmentSafe(paths, dirEastKeys, true, logBuilder);
            if (dirWestKeys.Count >= 2)
                ConsolidateFirstSegmentSafe(paths, dirWestKeys, true, logBuilder);
            if (dirNorthKeys.Count >= 2)
                ConsolidateFirstSegmentSafe(paths, dirNorthKeys, false, logBuilder);
            if (dirSouthKeys.Count >= 2)
                ConsolidateFirstSegmentSafe(paths, dirSouthKeys, false, logBuilder);

            // Pass 2: Bundle parallel first segments
            BundleParallelFirstSegments(paths, dirEastKeys, true, logBuilder);
            BundleParallelFirstSegments(paths, dirWestKeys, true, logBuilder);
            BundleParallelFirstSegments(paths, dirNorthKeys, false, logBuilder);
            BundleParallelFirstSegments(paths, dirSouthKeys, false, logBuilder);

            // Second segment consolidation
            ConsolidateSecondSegmentSafe(paths, logBuilder);

            // Pass 3: Consolidate T-junction branch-off points on shared corridors
            // When paths share a vertical corridor but branch off at different heights,
            // route them to branch at the same Y value for a cleaner horizontal trunk.
            ConsolidateBranchOffPoints(paths, logBuilder);

            // Pass 4: Safe final vertical consolidation - merge final verticals in destination rows
            ConsolidateFinalVerticals(paths, logBuilder);

            // Pass 5: Extend shared verticals to eliminate double-stubs.
            // When a gap vertical has only a single horizontal stub from one end (trunk or leaf),
            // extend the vertical to the other end so the shared distance becomes longer than the
            // individual stubs. This activates both stubs as shared trunk, saving the vertical.
            ExtendSharedVerticals(paths, logBuilder);

            LogMaster(logBuilder.ToString());

            return paths;
        }

        /// <summary>
        /// Consolidates paths that branch off a shared vertical corridor at different heights.
        /// After Pass 1-2, paths from the same direction may share a vertical segment at X=C
        /// but have different branch-off Y values. If a path goes vertical along X≈C and then
        /// turns horizontal far away, the corridor extension at X=C creates a T-junction.
        /// 
        /// This pass groups paths by branch point X value and, when the turn distance exceeds
        /// 50ft, routes them to branch off at the highest Y value. The lower-Y paths get a
        /// vertical extension, and all converge into one horizontal trunk.
        /// </summary>
        private void ConsolidateBranchOffPoints(
            Dictionary<int, List<Point2d>> paths, StringBuilder logBuilder)
        {
            // Collect branch-off info for each path that has: vertical segment at X=C, then turn away
            var branchInfo = new List<(int key, double branchX, int turnIdx, double branchY)>();

            foreach (var kvp in paths)
            {
                var path = kvp.Value;
                if (path.Count < 3) continue;

                // Look for: vertical segment going INTO a row, then turning far
                for (int i = 1; i < path.Count - 1; i++)
                {
                    var curr = path[i];
                    var next = path[i + 1];

                    double inDX = Math.Abs(next.X - curr.X);
                    double inDY = next.Y - curr.Y;

                    // Only a step of more than 50 units downward (negative Y) counts. Upward
                    // corridors are never examined, and the fixed thresholds assume the drawing's
                    // unit scale.
                    if (inDX < 10 && inDY < -50) // Vertical going down
                    {
                        for (int j = i + 1; j < path.Count - 1; j++)
                        {
                            var segA = path[j];
                            var segB = path[j + 1];
                            double segInDX = Math.Abs(segB.X - segA.X);
                            double segInDY = Math.Abs(segB.Y - segA.Y);

                            // Check if this segment STARTS horizontal (going away from corridor)
                            if (segInDX > segInDY && segInDX > 50) // Horizontal segment > 50ft
                            {
                                // The corridor X is rounded to a whole unit so that nearly equal X
                                // values group together. Values that straddle a .5 boundary still
                                // split into separate groups.
                                double corridorX = Math.Round(curr.X, 0);
                                double branchY = segA.Y;

                                branchInfo.Add((kvp.Key, corridorX, j, branchY));
                                // Only the first horizontal run of more than 50 units after the
                                // drop is recorded, together with its start index and Y.
                                break; // Use FIRST turn found, not last
                            }
                        }
                        // Only the first qualifying downward vertical in each path is considered,
                        // even if later ones exist.
                        break; // Only the first downward vertical is examined
                    }
                }
            }

            // Group by corridor X
            var corridorGroups = branchInfo
                .GroupBy(p => p.branchX)
                .Where(g => g.Count() >= 2)
                .ToDictionary(g => g.Key, g => g.ToList());

            logBuilder.AppendLine($"\nPass 3 (branch-off consolidation): {corridorGroups.Count} corridors with 2+ paths");

            foreach (var kvp in corridorGroups)
            {
                double corridorX = kvp.Key;

                // Split paths into separate directional groups before consolidating
                var dKeys = new List<int>(kvp.Value.Count);
                foreach (var p in kvp.Value)
                    dKeys.Add(p.key);

                // Paths on the same corridor are split by direction first, so that paths heading
                // opposite ways are never forced onto one branch Y.
                foreach (var dirKeys in SplitByDirection(paths, dKeys))
                {
                    var dirKeySet = new HashSet<int>(dirKeys);
                    var dgPaths = new List<(int key, double corridorX, int turnIdx, double branchY)>();
                    foreach (var p in kvp.Value)
                    {
                        if (dirKeySet.Contains(p.key))
                            dgPaths.Add(p);
                    }

                    if (dgPaths.Count < 2) continue;

                    // Every path in the group is re-routed to branch at the highest recorded
                    // branch Y. Paths already within 1 unit of it are only counted.
                    double highestY = dgPaths.Max(p => p.branchY);
                    int aligned = 0;

                    foreach (var (key, cx, turnIdx, branchY) in dgPaths)
                    {
                        var path = paths[key];
                        // prev is the path's final point, which the rebuilt path keeps as its end.
                        // The rebuild drops every point after the branch segment except this one.
                        var prev = path[path.Count - 1];

                        if (Math.Abs(branchY - highestY) < 1.0)
                        {
                            aligned++;
                            continue;
                        }

                        var corridorBranch = new Point2d(corridorX, highestY);
                        var rowConvergence = new Point2d(prev.X, highestY);

                        // Find the branch-off segment index for this path at this X (scan for actual branch, not first occurrence)
                        int branchSegIdx = -1;
                        for (int si = 0; si < path.Count - 1; si++)
                        {
                            var sa = path[si];
                            var sb = path[si + 1];
                            // The match uses a 50-unit X tolerance and a 1-unit Y tolerance. The
                            // first segment that spans highestY near the corridor becomes the
                            // splice point.
                            if (Math.Abs(sa.X - corridorX) < 50 && Math.Abs(sb.X - corridorX) < 50)
                            {
                                double minY = Math.Min(sa.Y, sb.Y);
                                double maxY = Math.Max(sa.Y, sb.Y);
                                if (highestY >= minY - 1 && highestY <= maxY + 1)
                                {
                                    branchSegIdx = si;
                                    break;
                                }
                            }
                        }

                        if (branchSegIdx >= 0)
                        {
                            var sa = path[branchSegIdx];
                            if (HasClearPathForConsolidation(sa, corridorBranch)
                                && HasClearPathForConsolidation(corridorBranch, rowConvergence)
                                && HasClearPathForConsolidation(rowConvergence, prev))
                            {
                                var newPath = new List<Point2d>();
                                for (int k = 0; k <= branchSegIdx; k++)
                                    newPath.Add(path[k]);
                                newPath.Add(corridorBranch);
                                newPath.Add(rowConvergence);
                                newPath.Add(prev);

                                // Only accept consolidation if detour is reasonable
                                double origDist = ComputePathLength(path);
                                double newDist = ComputePathLength(newPath);
                                // A rebuilt path is only accepted if IsAcceptableDetour approves
                                // it. The lengths are divided by 12 for the log, which reports
                                // them in feet from inch units.
                                if (!IsAcceptableDetour(path, newPath))
                                {
                                    logBuilder.AppendLine($"    Path {key} REJECTED: detour too large ({newDist / 12.0:F0}ft vs {origDist / 12.0:F0}ft)");
                                    continue;
                                }

                                paths[key] = newPath;
                                aligned++;
                            }
                        }
                    }

                    // A log line is written only when at least two paths in the group end up
                    // branching at the shared Y.
                    if (aligned > 1)
                    {
                        logBuilder.AppendLine($"    Corridor X={corridorX:F0}: {aligned}/{dgPaths.Count} paths branch at Y={highestY:F0}");
                    }
                }
            }
        }
    }
}
