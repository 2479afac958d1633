using Autodesk.AutoCAD.Geometry;
using ILGPU;
using ILGPU.Runtime;
using ILGPU.Runtime.Cuda;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;

namespace ObteVio
{
    /// <summary>
    /// Router that can switch between single-trunk and dispersed multi-trunk modes.
    /// Implements intelligent congestion analysis and automatic trunk creation.
    /// </summary>
    public partial class TrunkRouter
    {
        #region Dispersed Routing Mode

        /// <summary>
        /// Computes dispersed trunk routing with load balancing and congestion prevention.
        /// Creates multiple trunks when single-trunk approach would exceed current limits.
        /// </summary>
        private HomerunSolution ComputeDispersedRouting(HomerunSolution solution, Stopwatch stopwatch)
        {
            long setupStart = stopwatch.ElapsedMilliseconds;   // PERF

            // Compute routing origin BEFORE building trunks (must use same origin everywhere)
            mRoutingOrigin = ComputeInverterHub();

            // This angle decides whether every later orthogonal path is built in rotated local
            // axes or in world axes.
            mCommonRoutingAngle = DetectCommonRoutingAngle();
            if (mCommonRoutingAngle.HasValue)
            {
                LogMaster($"COMMON ROUTING ANGLE: {mCommonRoutingAngle.Value * 180.0 / Math.PI:F1}°\n");
            }
            else
            {
                LogMaster($"ROUTING ANGLE: Mixed\n");
            }

            // Group endpoints by inverter
            var inverterGroupedEndpoints = mStringEndpoints
                .GroupBy(e => e.InverterNumber)
                .ToDictionary(g => g.Key, g => g.ToList());
            LogMaster($"Inverters to route: {inverterGroupedEndpoints.Count}\n");

            LogMaster($"[T+{stopwatch.ElapsedMilliseconds - setupStart}ms] Setup complete\n"); // PERF

            // ═══════════════════════════════════════════════════════════════
            // PHASE 1: Pre-compute per-inverter data (panel groups + entries)
            // ═══════════════════════════════════════════════════════════════
            var invertersPanelGroups = new Dictionary<int, Dictionary<int, List<StringEndpointData>>>();
            var invertersEntries = new Dictionary<int, Dictionary<int, Point2d>>();

            // Collect all unique terminal points (inverters + entry points)
            var allTerminals = new List<Point2d>();
            // The key is "X,Y" after Math.Round. Points closer than about one unit can collapse
            // into a single terminal. The first position registered wins, and later ones reuse its
            // index.
            var terminalIndexMap = new Dictionary<string, int>(); // dedup by rounded position

            // Map (entryKey * 100000 + inverterNum) → terminal index for parent extraction
            var entryTerminalMap = new Dictionary<long, int>();
            // Map (inverterNum) → terminal index for inverter root
            var invTerminalMap = new Dictionary<int, int>();

            foreach (var inv in inverterGroupedEndpoints)
            {
                int invNum = inv.Key;
                Point2d invPos = mInverterPositions[invNum];

                var panelGroups = GroupEndpointsByPanelGroup(inv.Value);
                AssignRowIndicesToEndpoints(panelGroups);
                var entries = ComputeEntryPoints(panelGroups, invPos);

                invertersPanelGroups[invNum] = panelGroups;
                invertersEntries[invNum] = entries;

                // Register inverter terminal (deduplicate across inverters)
                string invKey = $"{Math.Round(invPos.X)},{Math.Round(invPos.Y)}";
                // Terminals are deduplicated by position rounded to whole drawing units. Two
                // inverters at (100.4, 50) and (99.6, 50) both round to "100,50" and share one
                // terminal. Their invTerminalMap entries then point to the same tree node, so
                // their BFS roots are identical.
                if (!terminalIndexMap.ContainsKey(invKey))
                {
                    terminalIndexMap[invKey] = allTerminals.Count;
                    allTerminals.Add(invPos);
                }
                invTerminalMap[invNum] = terminalIndexMap[invKey];

                // Register entry points
                foreach (var kvp in entries)
                {
                    string eKey = $"{Math.Round(kvp.Value.X)},{Math.Round(kvp.Value.Y)}";
                    if (!terminalIndexMap.ContainsKey(eKey))
                    {
                        terminalIndexMap[eKey] = allTerminals.Count;
                        allTerminals.Add(kvp.Value);
                    }
                    // Entry key packs the entry id and the inverter number as entryId * 100000 +
                    // invNum. For example, entry 7 of inverter 12 gives 700012. This stays unique
                    // only while inverter numbers are below 100000. The same entry id under
                    // different inverters maps to different keys, but they can share one terminal
                    // index when their positions round to the same spot.
                    entryTerminalMap[kvp.Key * 100000L + invNum] = terminalIndexMap[eKey];
                }
            }

            // ═══════════════════════════════════════════════════════════════
            // PHASE 2: Build shared Steiner tree across all terminals
            // ═══════════════════════════════════════════════════════════════
            Dictionary<long, List<Point2d>> sharedEdgePaths = null;
            List<Point2d> sharedPoints = null;
            List<(int A, int B)> sharedMSTEdges = null;
            List<List<int>> sharedAdjList = null;

            // Only use Steiner for sparse, spread-out layouts.
            // When inverters share many corridors (high endpoints-per-inverter ratio),
            // per-inverter trunk extraction handles branch-interior crossings better.
            double avgEndpointsPerInv = (double)mStringEndpoints.Count / Math.Max(1, inverterGroupedEndpoints.Count);
            // A shared Steiner tree needs at least three terminals to gain anything. It is used
            // only when the average is at most 2.5 endpoints per inverter. For example, 10
            // endpoints over 4 inverters gives 2.5, which passes, while 11 over 4 gives 2.75 and
            // falls back to direct orthogonal paths per entry.
            bool useSteiner = UseSteinerRouting && allTerminals.Count >= 3 && avgEndpointsPerInv <= 2.5;

            if (useSteiner)
            {
                long steinerBuildStart = stopwatch.ElapsedMilliseconds;

                // Build Hanan grid from all terminals
                var hananCandidates = BuildHananGrid(allTerminals);

                // 1-Steiner improvement loop
                var sharedTerminals = new List<Point2d>(allTerminals);
                // The shared points list starts with all terminals in their original order.
                // Improve1Steiner only appends, so indices below allTerminals.Count still match
                // terminalIndexMap and entryTerminalMap.
                sharedPoints = Improve1Steiner(sharedTerminals, hananCandidates, 3);

                // Compute shared MST
                sharedMSTEdges = ComputeMSTPrim(sharedPoints);

                LogMaster($"[T+{stopwatch.ElapsedMilliseconds - setupStart}ms] Shared Steiner tree: " +
                    $"{allTerminals.Count} terminals, {sharedPoints.Count - allTerminals.Count} Steiner pts, " +
                    $"{sharedMSTEdges.Count} edges, {ComputeMSTLength(sharedPoints, sharedMSTEdges) / 12.0:F1} ft " +
                    $"({stopwatch.ElapsedMilliseconds - steinerBuildStart}ms)\n");

                // Route shared edges (single pass)
                sharedEdgePaths = new Dictionary<long, List<Point2d>>();
                foreach (var edge in sharedMSTEdges)
                {
                    // Edge key is A * 100000 + B in the order the MST produced the edge. Lookups
                    // must therefore try both directions. Indices must stay below 100000 for keys
                    // to stay distinct.
                    long key = edge.A * 100000L + edge.B;
                    sharedEdgePaths[key] = RouteMSTEdge(sharedPoints[edge.A], sharedPoints[edge.B]);
                }
                LogMaster($"[T+{stopwatch.ElapsedMilliseconds - setupStart}ms] Edge routing done\n");

                // Build adjacency list
                sharedAdjList = new List<List<int>>(sharedPoints.Count);
                // The adjacency list is undirected. Each MST edge is added both ways so BFS from
                // any inverter root can reach every node of the tree.
                for (int i = 0; i < sharedPoints.Count; i++) sharedAdjList.Add(new List<int>());
                foreach (var edge in sharedMSTEdges)
                {
                    sharedAdjList[edge.A].Add(edge.B);
                    sharedAdjList[edge.B].Add(edge.A);
                }
            }

            long afterPhase2BuildStart = stopwatch.ElapsedMilliseconds;  // PERF

            // ═══════════════════════════════════════════════════════════════
            // PHASE 3: Extract per-inverter paths from shared tree
            // ═══════════════════════════════════════════════════════════════
            int inverterIdx = 0;
            foreach (var inverterGroup in inverterGroupedEndpoints)
            {
                long trunkStart = stopwatch.ElapsedMilliseconds;   // PERF
                int inverterNum = inverterGroup.Key;
                var inverterEndpoints = inverterGroup.Value;
                Point2d inverterPos = mInverterPositions[inverterNum];
                var panelGroupsToRoute = invertersPanelGroups[inverterNum];
                var entryPointsToRoute = invertersEntries[inverterNum];

                LogMaster($"\n--- Inverter {inverterNum} at ({inverterPos.X:F1}, {inverterPos.Y:F1}) [{++inverterIdx}/{inverterGroupedEndpoints.Count}] ---\n");
                LogMaster($"  Endpoints: {inverterEndpoints.Count}, Entry points: {entryPointsToRoute.Count}\n");

                // Build trunk network: extract from shared tree or fall back to per-inverter
                var trunkPathsByEntryPoint = new Dictionary<int, List<Point2d>>();

                if (sharedEdgePaths != null)
                {
                    // Extract this inverter's trunk from shared tree via BFS parent
                    int invTerminalIdx = invTerminalMap[inverterNum];
                    int sharedN = sharedPoints.Count;
                    var parent = new int[sharedN];
                    for (int i = 0; i < sharedN; i++) parent[i] = -1;

                    // BFS from inverter terminal
                    var visited = new bool[sharedN];
                    var bfsQueue = new Queue<int>();
                    bfsQueue.Enqueue(invTerminalIdx);
                    visited[invTerminalIdx] = true;

                    while (bfsQueue.Count > 0)
                    {
                        int cur = bfsQueue.Dequeue();
                        foreach (int nb in sharedAdjList[cur])
                        {
                            if (!visited[nb])
                            {
                                visited[nb] = true;
                                parent[nb] = cur;
                                bfsQueue.Enqueue(nb);
                            }
                        }
                    }

                    // For each entry point, walk BFS tree to inverter, assemble path
                    foreach (var kvp in entryPointsToRoute)
                    {
                        long entryKey = kvp.Key * 100000L + inverterNum;
                        if (!entryTerminalMap.ContainsKey(entryKey))
                        {
                            // No shared tree terminal for this entry — fallback
                            trunkPathsByEntryPoint[kvp.Key] = CreateOrthogonalPath(inverterPos, kvp.Value);
                            continue;
                        }

                        int entryTerminalIdx = entryTerminalMap[entryKey];

                        // Walk parent chain from entry terminal to inverter root (reverse path)
                        var reversePath = new List<(int from, int to)>();
                        int cur = entryTerminalIdx;
                        // The walk stops at the root, whose parent stays -1. If the entry terminal
                        // is the root itself, for example an entry deduplicated onto the inverter
                        // position, the chain is empty. That case is caught by the path.Count < 2
                        // check below.
                        while (parent[cur] >= 0)
                        {
                            reversePath.Add((parent[cur], cur));
                            cur = parent[cur];
                        }
                        // The chain was collected entry-to-root and is reversed here so segments
                        // run from inverter to entry.
                        reversePath.Reverse();

                        // Assemble path: inverter → entry
                        var path = new List<Point2d>();
                        foreach (var edge in reversePath)
                        {
                            long edgeKey = edge.from * 100000L + edge.to;
                            long reverseEdgeKey = edge.to * 100000L + edge.from;

                            List<Point2d> edgePath;
                            // Routed paths are stored only under the MST's own edge direction.
                            // When walking against it, a copy is reversed so the cached shared
                            // list is never mutated.
                            if (sharedEdgePaths.ContainsKey(edgeKey))
                                edgePath = sharedEdgePaths[edgeKey];
                            else if (sharedEdgePaths.ContainsKey(reverseEdgeKey))
                            {
                                edgePath = new List<Point2d>(sharedEdgePaths[reverseEdgeKey]);
                                edgePath.Reverse();
                            }
                            else
                                edgePath = new List<Point2d> { sharedPoints[edge.from], sharedPoints[edge.to] };

                            // Skip duplicate junction points between consecutive paths
                            int startIdx = (path.Count > 0 && edgePath.Count > 0) ? 1 : 0;
                            for (int i = startIdx; i < edgePath.Count; i++)
                                path.Add(edgePath[i]);
                        }

                        // Fewer than two points means no usable tree path. That happens when the
                        // entry coincides with the inverter or edges are missing, and a fresh
                        // orthogonal path is built instead.
                        if (path.Count < 2)
                            path = CreateOrthogonalPath(inverterPos, kvp.Value);
                        else
                        {
                            // Stitched edge paths can revisit points where branches of the tree
                            // double back, so loops are removed before collinear cleanup.
                            path = EliminatePathLoops(path);
                            path = RemoveCollinearPoints(path);
                        }

                        trunkPathsByEntryPoint[kvp.Key] = path;
                    }
                }
                else
                {
                    // No Steiner tree — use single-trunk-per-entry
                    foreach (var kvp in entryPointsToRoute)
                        trunkPathsByEntryPoint[kvp.Key] = CreateOrthogonalPath(inverterPos, kvp.Value);
                }

                long afterPhase3Trunk = stopwatch.ElapsedMilliseconds;   // PERF
                LogMaster($"  [T+{afterPhase3Trunk - setupStart}ms] Trunk paths: {afterPhase3Trunk-trunkStart}ms\n"); // PERF

                // PHASE 3: Create TrunkSegment objects for each entry point
                int panelGroupIdx = 0;
                foreach (var panelGroupKvp in panelGroupsToRoute)
                {
                    int panelGroupId = panelGroupKvp.Key;
                    var panelGroup = panelGroupKvp.Value;

                    // Panel groups without a computed entry point produce no segments at all.
                    if (!entryPointsToRoute.ContainsKey(panelGroupId)) continue;
                    Point2d entryPoint = entryPointsToRoute[panelGroupId];

                    // Get the trunk path for this entry point
                    List<Point2d> trunkPath;
                    if (!trunkPathsByEntryPoint.ContainsKey(panelGroupId))
                    {
                        trunkPath = new List<Point2d> { inverterPos, entryPoint };
                    }
                    else
                    {
                        trunkPath = trunkPathsByEntryPoint[panelGroupId];
                    }

                    long treeBuildStart = stopwatch.ElapsedMilliseconds; // PERF
                    var underPanelBranchPathForEndpoint = BuildUnderPanelTree(entryPoint, panelGroup, panelGroupId);
                    long treeBuildEnd = stopwatch.ElapsedMilliseconds; // PERF
                    if (treeBuildEnd - treeBuildStart > 50)  // Only log if >50ms
                        LogMaster($"  [T+{treeBuildEnd - setupStart}ms] BuildUnderPanelTree PG{panelGroupId}: {treeBuildEnd-treeBuildStart}ms ({panelGroup.Count} endpoints)\n");



                    panelGroupIdx++;
                    foreach (var endpoint in panelGroup)
                    {
                        // COMBINE ALL THREE SEGMENTS IN CORRECT ORDER:
                        // 1. Congestion trunk (inverter → entry)
                        // 2. Panel group trunk (entry → endpoint)
                        // 3. Under-panel branch (remainder of endpoints)

                        List<Point2d> combinedPath = new List<Point2d>();

                        // Add congestion trunk points (skip duplicate junction points)
                        foreach (var pt in trunkPath)
                        {
                            // Points within 1 unit of the previous one are treated as duplicates.
                            // This keeps zero-length segments out of the combined polyline.
                            if (combinedPath.Count == 0 || pt.GetDistanceTo(combinedPath[combinedPath.Count - 1]) > 1.0)
                                combinedPath.Add(pt);
                        }

                        // Add entry to endpoint trunk (skip if duplicates the last point)
                        if (combinedPath.Count == 0 || combinedPath[combinedPath.Count - 1].GetDistanceTo(entryPoint) > 1.0)
                            combinedPath.Add(entryPoint);

                        // Under-panel branch path (from entry point to endpoint)
                        List<Point2d> branchPath;
                        if (underPanelBranchPathForEndpoint.ContainsKey(endpoint))
                        {
                            branchPath = underPanelBranchPathForEndpoint[endpoint];
                        }
                        else
                        {
                            // Fallback: direct connection from entry point to endpoint
                            branchPath = new List<Point2d> { entryPoint, endpoint.Position };
                        }

                        // Index 0 of the branch path is taken to be the entry point, which was
                        // already appended above. The fallback branch also starts at entryPoint.
                        for (int i = 1; i < branchPath.Count; i++)  // Skip first point (it is at entry point)
                        {
                            // Skip if this point duplicates last point in combined path
                            if (combinedPath.Count > 0)
                            {
                                // This uses < 1.0 while the trunk loops above use > 1.0. A point
                                // exactly 1.0 away is kept in both cases.
                                if (branchPath[i].GetDistanceTo(combinedPath[combinedPath.Count - 1]) < 1.0)
                                    continue;
                            }
                            combinedPath.Add(branchPath[i]);
                        }

                        // Remove any duplicate consecutive points
                        combinedPath = EliminatePathLoops(combinedPath);
                        // Remove collinear waypoints
                        combinedPath = RemoveCollinearPoints(combinedPath);

                        // Create single combined trunk/branch, ONE segment of each type for each location endpoints exist. 
                        TrunkSegment trunkSegment = new TrunkSegment();
                        trunkSegment.Points.AddRange(combinedPath);
                        trunkSegment.InverterNumbers.Add(endpoint.InverterNumber);
                        trunkSegment.CircuitCount = 1;
                        trunkSegment.Length = ComputePathLength(combinedPath);
                        trunkSegment.EndpointData = endpoint;
                        solution.Trunks.Add(trunkSegment);

                        // The branch segment keeps only the under-panel part, separate from the
                        // combined trunk polyline.
                        BranchSegment segment = new BranchSegment(
                                branchPath,
                                endpoint.StringHandle, 
                                endpoint.CircuitTextHandle,
                                endpoint.Circuit,
                                endpoint.InverterNumber,
                                endpoint.IsStartHomerun, 
                                endpoint.RowIndex
                            );

                        solution.Branches.Add(segment);
                    }
                }

                long trunkEnd = stopwatch.ElapsedMilliseconds;  // PERF
                LogMaster($"  [T+{trunkEnd - setupStart}ms] Inverter {inverterNum} total: {trunkEnd - trunkStart}ms " +
                    $"(trunk extraction + {panelGroupIdx} panel groups, {inverterEndpoints.Count} endpoints)\n");

            }

            // ═══════════════════════════════════════════════════════════════
            // PHASE 4: POST-PROCESSING - Log branch routing summary
            // ═══════════════════════════════════════════════════════════════
            LogMaster($"\n[T+{stopwatch.ElapsedMilliseconds - setupStart}ms] All inverters routed: {stopwatch.ElapsedMilliseconds - afterPhase2BuildStart}ms total\n");
            LogBranchRoutingSummary(solution);

            // The caller's stopwatch is stopped here, so the total time includes the caller's work
            // before this method.
            stopwatch.Stop();
            LogMaster("\n=== DISPERSED MODE COMPLETE ===\n");
            LogMaster($"Total routing time: {stopwatch.ElapsedMilliseconds}ms\n");
            LogMaster($"Trunk polylines: {solution.Trunks.Count}\n");
            LogMaster($"Cache: {mClearPathCache.Count} clear-path entries, {mPanelGroupCache.Count} panel-group entries\n");
            FlushLogs();
            return solution;
        }

        #endregion

        #region Swarm Trunk Network Building

        /// <summary>
        /// Creates an orthogonal (Manhattan) path between two points.
        /// Tries horizontal-first, then vertical-first, then more complex routes if blocked.
        /// </summary>
        private List<Point2d> CreateOrthogonalPath(Point2d start, Point2d end)
        {
            List<Point2d> path = new List<Point2d> { start };

            // Use rotated coordinate system routing if mCommonRoutingAngle is set (multi-trunk feature)
            if (mCommonRoutingAngle.HasValue && Math.Abs(mCommonRoutingAngle.Value) > 0.01)
            {
                // ROTATED COORDINATE SYSTEM APPROACH (MULTI-TRUNK MODE)
                // 1. Compute the routing center (same origin used everywhere in routing)
                double angle = mCommonRoutingAngle.Value;
                Point2d center = mRoutingOrigin;

                // 2. Convert both endpoints to local rotated coordinates
                Point2d localStart = WorldToLocal(start, center, angle);
                Point2d localEnd = WorldToLocal(end, center, angle);

                // 3. Generate Manhattan path in local coordinate system
                // These points form an orthogonal path when rotated back to world coordinates

                // Check if already aligned on a local axis
                if (Math.Abs(localStart.X - localEnd.X) < 1.0)
                {
                    // Vertical alignment in local coords
                    if (HasClearPath(start, end))
                    {
                        path.Add(end);
                        return path;
                    }
                    else
                    {
                        // Blocked - fall through to complex routing
                        return FindMinimalTurnPath(start, end);
                    }
                }

                if (Math.Abs(localStart.Y - localEnd.Y) < 1.0)
                {
                    // Horizontal alignment in local coords
                    if (HasClearPath(start, end))
                    {
                        path.Add(end);
                        return path;
                    }
                    else
                    {
                        // Blocked - fall through to complex routing
                        return FindMinimalTurnPath(start, end);
                    }
                }

                // Generate two path candidates in LOCAL coordinates
                // Candidate 1: local-horizontal then local-vertical
                Point2d localHorzFirst = new Point2d(localEnd.X, localStart.Y);
                // Candidate 2: local-vertical then local-horizontal  
                Point2d localVertFirst = new Point2d(localStart.X, localEnd.Y);

                // Rotate corner points back to WORLD coordinates
                Point2d horzFirstCorner = LocalToWorld(localHorzFirst, center, angle);
                Point2d vertFirstCorner = LocalToWorld(localVertFirst, center, angle);

                // Test clearance in WORLD space
                bool worldHorzFirstValid = HasClearPath(start, horzFirstCorner) &&
                                            HasClearPath(horzFirstCorner, end);
                bool worldVertFirstValid = HasClearPath(start, vertFirstCorner) &&
                                            HasClearPath(vertFirstCorner, end);

                // Use first valid path
                if (worldHorzFirstValid)
                {
                    path.Add(horzFirstCorner);
                    path.Add(end);
                }
                else if (worldVertFirstValid)
                {
                    path.Add(vertFirstCorner);
                    path.Add(end);
                }
                else
                {
                    // Both blocked - fall back to FindMinimalTurnPath
                    return FindMinimalTurnPath(start, end);
                }

                return path;
            }
            else
            {
                // WORLD COORDINATE APPROACH (SINGLE-TRUNK MODE)
                // Check if already aligned in the Y-axis.
                if (Math.Abs(start.X - end.X) < 1.0)
                {
                    // Vertical alignment in the Y-axis.
                    if (HasClearPath(start, end))
                    {
                        path.Add(end);
                        return path;
                    }
                    else
                    {
                        // Blocked - fall through to complex routing
                        return FindMinimalTurnPath(start, end);
                    }
                }

                // Check if already aligned in the X-axis.
                if (Math.Abs(start.Y - end.Y) < 1.0)
                {
                    // Horizontal alignment in the X-axis.
                    if (HasClearPath(start, end))
                    {
                        path.Add(end);
                        return path;
                    }
                    else
                    {
                        // Blocked - fall through to complex routing
                        return FindMinimalTurnPath(start, end);
                    }
                }

                // Standard path generation for non-aligned points
                // Generate two corner candidates.
                // 1. Corner-h. Move horizontal first, then vertical.
                Point2d cornerH = new Point2d(end.X, start.Y);
                // 2. Corner-v. move vertical first, then horizontal.
                Point2d cornerV = new Point2d(start.X, end.Y);

                // Calculate clearance.
                bool cornerHValid = HasClearPath(start, cornerH) && HasClearPath(cornerH, end);
                bool cornerVValid = HasClearPath(start, cornerV) && HasClearPath(cornerV, end);

                // Use the candidate with clearance.
                if (cornerHValid)
                {
                    path.Add(cornerH);
                    path.Add(end);
                }
                else if (cornerVValid)
                {
                    path.Add(cornerV);
                    path.Add(end);
                }
                else
                {
                    // Blocked. Fall back to FindMinimalTurnPath
                    return FindMinimalTurnPath(start, end);
                }

                return path;
            }
        }




        /// <summary>
        /// Builds an optimized trunk network using Steiner tree (point of congestion) algorithm.
        /// Connects inverter → common ancestor → entry points for true parallel routing.
        /// </summary>
        private Dictionary<int, List<Point2d>> BuildSteinerTrunkNetwork(
            Point2d hubPoint,
            Dictionary<int, Point2d> entryPoints)
        {
            LogMaster($"\n=== STEINER TREE TRUNK ROUTING ===\n");

            // Use rotated coordinate system if mCommonRoutingAngle is set (multi-trunk mode)
            // Otherwise, use world coordinates directly (single-trunk mode)
            bool useRotatedCoordinates = mCommonRoutingAngle.HasValue && Math.Abs(mCommonRoutingAngle.Value) > 0.01;
            double angle = useRotatedCoordinates ? mCommonRoutingAngle.Value : 0.0;

            // Compute shared center for consistent coordinate transform across all routing.
            Point2d center = hubPoint;

            // Transform to local coordinate system (or keep in world space if angle = 0)
            Point2d localHub = useRotatedCoordinates
                ? WorldToLocal(hubPoint, center, angle)
                : hubPoint;

            // Transform entry points
            Dictionary<int, Point2d> localEntryPoints = new Dictionary<int, Point2d>();
            if (useRotatedCoordinates)
            {
                foreach (var kvp in entryPoints)
                {
                    localEntryPoints[kvp.Key] = WorldToLocal(kvp.Value, center, angle);
                }
            }
            else
            {
                // This aliases the caller's dictionary. It is only read below, so the caller's
                // entries are not changed.
                localEntryPoints = entryPoints;  // No transform, just reference same points
            }

            // Build list of all terminal points (inverter + entry points) in LOCAL space
            var terminals = new List<Point2d> { localHub };
            var entryToIndex = new Dictionary<int, int>();
            foreach (var kvp in localEntryPoints)
            {
                entryToIndex[kvp.Key] = terminals.Count;  // Index in terminal array
                terminals.Add(kvp.Value);
            }

            LogMaster($"Terminals: {terminals.Count} (1 hub + {entryPoints.Count} entries)\n");

            // Generate Hanan grid candidates
            // Candidates are in LOCAL space, so blocked-region tests map them back to world.
            var localFrame = useRotatedCoordinates ? (center, angle) : ((Point2d, double)?)null;
            var hananCandidates = BuildHananGrid(terminals, localFrame);
            LogMaster($"Hanan grid candidates: {hananCandidates.Count}\n");

            // Make a working copy - 1-Steiner will ADD points to this list
            var workingPoints = new List<Point2d>(terminals);
            int originalTerminalCount = terminals.Count;

            // Apply 1-Steiner improvement
            // Function adds Steiner points to workingPoints and returns the same list
            workingPoints = Improve1Steiner(workingPoints, hananCandidates, maxIterations: 3, localFrame);
            int steinerPointsAdded = workingPoints.Count - originalTerminalCount;

            // Compute final MST on terminals + Steiner points
            var mstEdges = ComputeMSTPrim(workingPoints);
            double mstLength = ComputeMSTLength(workingPoints, mstEdges);

            LogMaster($"MST: {mstEdges.Count} edges, total Manhattan length {mstLength / 12.0:F1} ft");
            if (steinerPointsAdded > 0)
                LogMaster($" ({steinerPointsAdded} Steiner points added)");
            LogMaster($"\n");

            // Generate orthogonal paths for each MST edge
            var edgePathCache = new Dictionary<long, List<Point2d>>();

            foreach (var edge in mstEdges)
            {
                Point2d from = workingPoints[edge.A];
                Point2d to = workingPoints[edge.B];

                List<Point2d> edgePath;
                if (useRotatedCoordinates)
                {
                    // Route edge in WORLD space, then transform the path back to LOCAL space
                    Point2d worldFrom = LocalToWorld(from, center, angle);
                    Point2d worldTo = LocalToWorld(to, center, angle);
                    // Edges are routed in world space because clearance checks need world
                    // coordinates. The result is then mapped back to local space to match the MST.
                    List<Point2d> worldEdgePath = RouteMSTEdge(worldFrom, worldTo);
                    edgePath = new List<Point2d>(worldEdgePath.Count);
                    foreach (var worldPoint in worldEdgePath)
                    {
                        edgePath.Add(WorldToLocal(worldPoint, center, angle));
                    }
                }
                else
                {
                    edgePath = RouteMSTEdge(from, to);
                }

                long edgeKey = edge.A * 100000L + edge.B;
                edgePathCache[edgeKey] = edgePath;
            }

            // Extract paths for each inverter from MST
            // MST and edge paths are both in LOCAL space.
            var trunkPathsByEntryPoint = ExtractPathsFromMST(
                workingPoints,
                mstEdges,
                edgePathCache,
                hubIndex: 0,
                entryToIndex);

            // Post-process - transform paths back to WORLD space.
            var finalTrunkPaths = new Dictionary<int, List<Point2d>>();
            foreach (var kvp in trunkPathsByEntryPoint)
            {
                if (useRotatedCoordinates)
                {
                    // Multi-trunk mode - paths in local coords, transform to world
                    List<Point2d> worldPath = new List<Point2d>(kvp.Value.Count);
                    foreach (var localPoint in kvp.Value)
                    {
                        worldPath.Add(LocalToWorld(localPoint, center, angle));
                    }
                    finalTrunkPaths[kvp.Key] = worldPath;
                }
                else
                {
                    // SINGLE-TRUNK mode: World paths, no transformation needed
                    finalTrunkPaths[kvp.Key] = kvp.Value;
                }
            }

            LogMaster($"Steiner trunk paths: {finalTrunkPaths.Count}\n");
            foreach (var kvp in finalTrunkPaths)
            {
                LogMaster($"  Entry {kvp.Key}: {kvp.Value.Count} points, {ComputePathLength(kvp.Value) / 12.0:F1} ft\n");
            }

            return finalTrunkPaths;
        }

        /// <summary>
        /// BUILDING BLOCK 1: Generate Hanan Grid candidates.
        /// Hanan grid points are at intersections of horizontal and vertical lines through terminals.
        /// This dramatically reduces the search space for optimal Steiner points.
        /// When localFrame is set, the terminals are in that rotated local frame and candidates
        /// are mapped to world space before blocked-region tests.
        /// </summary>
        private List<Point2d> BuildHananGrid(List<Point2d> terminals, (Point2d Center, double Angle)? localFrame = null)
        {
            // Collect all unique X and Y coordinates from terminals
            HashSet<double> uniqueX = new HashSet<double>();
            HashSet<double> uniqueY = new HashSet<double>();

            foreach (var pt in terminals)
            {
                // Coordinates are rounded to whole units, so near-equal terminal lines merge into
                // one grid line.
                uniqueX.Add(Math.Round(pt.X));
                uniqueY.Add(Math.Round(pt.Y));
            }

            // Mark the grid cells occupied by terminals (floor/ceiling corners),
            // so grid intersections that coincide with a terminal are skipped.
            HashSet<long> terminalHashSet = new HashSet<long>();
            foreach (var pt in terminals)
            {
                long flooredX = (long)Math.Floor(pt.X);
                long ceilingX = (long)Math.Ceiling(pt.X);
                long flooredY = (long)Math.Floor(pt.Y);
                long ceilingY = (long)Math.Ceiling(pt.Y);

                terminalHashSet.Add(PackXY(flooredX, flooredY));
                if (ceilingY != flooredY)
                    terminalHashSet.Add(PackXY(flooredX, ceilingY));
                if (ceilingX != flooredX)
                    terminalHashSet.Add(PackXY(ceilingX, flooredY));
                if (ceilingX != flooredX && ceilingY != flooredY)
                    terminalHashSet.Add(PackXY(ceilingX, ceilingY));
            }

            var filteredCandidates = new List<Point2d>();
            foreach (double key in uniqueX)
            {
                long x = (long)key;
                foreach (double key2 in uniqueY)
                {
                    long y = (long)key2;
                    Point2d candidatePt = new Point2d(key, key2);
                    if (!terminalHashSet.Contains(PackXY(x, y)) &&
                        !IsInsideAnyBlockedRoutingRegion(localFrame.HasValue
                            ? LocalToWorld(candidatePt, localFrame.Value.Center, localFrame.Value.Angle)
                            : candidatePt))
                    {
                        filteredCandidates.Add(candidatePt);
                    }
                }
            }

            return filteredCandidates;
        }

        /// <summary>
        /// X goes in the high 32 bits and Y in the low 32 bits. Negative X values still separate
        /// cleanly, but X beyond the 32-bit range would collide.
        /// </summary>
        private static long PackXY(long x, long y) => (x << 32) ^ (y & 0xFFFFFFFFL);

        /// <summary>
        /// Computes a Minimum Spanning Tree using Prim's algorithm.
        /// Returns a list of edges as (fromIndex, toIndex) pairs referring to the points array.
        /// </summary>
        private List<(int A, int B)> ComputeMSTPrim(List<Point2d> points)
        {
            int n = points.Count;
            // With zero or one point there are no edges, so an empty list is returned.
            if (n <= 1) return new List<(int, int)>();

            bool[] inTree = new bool[n];
            double[] distance = new double[n];
            int[] parent = new int[n];
            var edges = new List<(int, int)>(n - 1);

            // The O(n²) Prim variant with no heap is used. Distances are Manhattan, matching the
            // right-angle routing.
            for (int i = 0; i < n; i++) { distance[i] = double.MaxValue; parent[i] = -1; }
            distance[0] = 0;

            for (int step = 0; step < n; step++)
            {
                int best = -1;
                double bestDist = double.MaxValue;
                for (int i = 0; i < n; i++)
                    if (!inTree[i] && distance[i] < bestDist) { bestDist = distance[i]; best = i; }

                if (best < 0) break;
                inTree[best] = true;
                // Only the root at index 0 keeps parent -1, so exactly n-1 edges result for n ≥ 2.
                if (parent[best] >= 0) edges.Add((parent[best], best));

                // Relax neighbors: check all not-in-tree points
                for (int j = 0; j < n; j++)
                {
                    if (inTree[j]) continue;
                    double d = Math.Abs(points[best].X - points[j].X) + Math.Abs(points[best].Y - points[j].Y);
                    if (d < distance[j]) { distance[j] = d; parent[j] = best; }
                }
            }

            return edges;
        }

        /// <summary>
        /// Computes the total Manhattan length of an MST.
        /// </summary>
        private double ComputeMSTLength(List<Point2d> points, List<(int A, int B)> edges)
        {
            double length = 0;
            foreach (var edge in edges)
                length += Math.Abs(points[edge.A].X - points[edge.B].X) +
                         Math.Abs(points[edge.A].Y - points[edge.B].Y);
            return length;
        }

        /// <summary>
        /// Improves an MST using 1-Steiner iterative addition.
        /// Repeatedly finds the Steiner point that reduces MST length the most.
        /// </summary>
        private List<Point2d> Improve1Steiner(
            List<Point2d> terminals,
            List<Point2d> hananCandidates,
            int maxIterations,
            (Point2d Center, double Angle)? localFrame = null)
        {
            List<Point2d> currentPoints = new List<Point2d>(terminals);

            for (int iter = 0; iter < maxIterations; iter++)
            {
                // Compute current MST length
                var currentMSTEdges = ComputeMSTPrim(currentPoints);
                double currentLength = ComputeMSTLength(currentPoints, currentMSTEdges);

                // Find best Steiner point to add
                Point2d bestSteinerPoint = default(Point2d);
                // This holds the best candidate MST length found so far, not a difference. It
                // starts at the current length.
                double bestImprovement = currentLength;

                foreach (var candidate in hananCandidates)
                {
                    // Skip candidates already in currentPoints
                    bool alreadyPresent = false;
                    foreach (var pt in currentPoints)
                    {
                        // Candidates within 1 unit of an existing point are skipped so no point is
                        // duplicated.
                        if (Math.Abs(pt.X - candidate.X) < 1.0 && Math.Abs(pt.Y - candidate.Y) < 1.0)
                        {
                            alreadyPresent = true;
                            break;
                        }
                    }

                    if (alreadyPresent) continue;

                    // Compute MST length if we add this candidate
                    currentPoints.Add(candidate);
                    var newMSTEdges = ComputeMSTPrim(currentPoints);
                    double newLength = ComputeMSTLength(currentPoints, newMSTEdges);
                    currentPoints.RemoveAt(currentPoints.Count - 1);

                    double improvement = newLength;

                    // A new best must beat the previous best by more than 1 unit. This avoids
                    // churn between near-equal candidates.
                    if (improvement < bestImprovement - 1.0)  // At least 1 inch improvement
                    {
                        bestImprovement = improvement;
                        bestSteinerPoint = candidate;
                    }
                }

                // If found a good Steiner point, add it
                if (bestImprovement < currentLength - 1.0)
                {
                    currentPoints.Add(bestSteinerPoint);

                    // Regenerate Hanan grid with new point (for next iteration)
                    hananCandidates = BuildHananGrid(currentPoints, localFrame);

                    LogMaster($"  1-Steiner iter {iter + 1}: added ({bestSteinerPoint.X:F0},{bestSteinerPoint.Y:F0}), " +
                            $"MST {currentLength / 12.0:F1}ft -> {bestImprovement / 12.0:F1}ft\n");
                }
                else
                {
                    // No improvement found, optimization complete
                    break;
                }
            }

            return currentPoints;
        }

        /// <summary>
        /// Routes a single MST edge using orthogonal (Manhattan) routing.
        /// Returns a path that approximates the Steiner edge with clearance checks.
        /// </summary>
        private List<Point2d> RouteMSTEdge(Point2d from, Point2d to)
        {
            return CreateOrthogonalPath(from, to);
        }

        #endregion
    }
}
