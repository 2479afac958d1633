using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.Immutable;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    /// <summary>
    /// Computes trunk and branch routing from inverters to solar string endpoints.
    /// </summary>
    public partial class TrunkRouter
    {
        #region Constants

        /// <summary>
        /// Unified grouping tolerance for loop detection, shared trunk merging, and route consolidation.
        /// </summary>
        private const double LOOP_PROXIMITY_TOLERANCE = 24.0;

        /// <summary>
        /// Panel groups spanning more than this are candidates for splitting into sub-clusters of
        /// about this radius.
        /// </summary>
        private const double SUBGROUP_SPAN_THRESHOLD = 1200.0;
        private const double SUBGROUP_CLUSTER_RADIUS = 600.0;
        /// <summary>
        /// Sub-cluster ids are presumably combined with the parent group id through this
        /// multiplier, so parent ids must stay below it to avoid collisions.
        /// </summary>
        private const int SUBGROUP_MULTIPLIER = 1000;

        #endregion

        #region Fields

        /// <summary>
        /// When true, draws debug gizmos showing lane choices and attach points.
        /// </summary>
        public bool DebugMode { get; set; }

        /// <summary>
        /// Debug labels with positions (populated when DebugMode is true).
        /// </summary>
        public List<(Point2d position, string label)> DebugLabels { get; private set; }

        /// <summary>
        /// Shared trunk paths from hub to each tray entry point (populated during routing).
        /// Maps panelGroupId → path from the routing hub to that panel's entry.
        /// Used by DrawRouting to render continuous trunk runs.
        /// </summary>
        public Dictionary<int, List<Point2d>> SharedTrunkPaths { get; private set; }

        /// <summary>
        /// Provides access to the string endpoints used in routing.
        /// </summary>
        private List<StringEndpointData> mStringEndpoints;

        /// <summary>
        /// Provides access to the inverter positions dictionary.
        /// </summary>
        private Dictionary<int, Point2d> mInverterPositions;

        private List<IReadOnlyList<Point2d>> mPanelGroupBoundaries;
        private List<RoutingObstacleBoundary> mRoutingObstacleBoundaries;
        private bool mConsolidationInLocalCoords = false;
        private double mConsolidationAngle = 0.0;
        private List<PreferredRoutingCorridor> mPreferredRoutingCorridors;

        /// <summary>
        /// Optional user-specified hub point where all under-tray routes converge.
        /// When set, BuildSharedTrunkNetwork uses this ground-level point as its
        /// final entry target instead of the computed per-inverter hub.
        /// </summary>
        public Point2d? UserHubPoint { get; set; }
        private List<PanelGroupMetadata> mPanelGroupMetadata;

        // Spatial indexing
        private SpatialGrid mSpatialGrid;

        // Caching
        private Dictionary<(int x, int y), int> mPanelGroupCache;
        /// <summary>
        /// The key uses long coordinates, so callers must round points consistently or equal
        /// segments will miss the cache.
        /// </summary>
        private Dictionary<(long x1, long y1, long x2, long y2), bool> mClearPathCache;

        private bool mSpatialIndexBuilt = false;

        // Centralized logging
        private StringBuilder mMasterLog;
        private StringBuilder mBranchLog;

        // Common routing angle for consistent routing direction
        private double? mCommonRoutingAngle;  // Dominant angle of panel rows (or null if mixed)
        private Point2d mRoutingOrigin;       // Reference point for rotation calculations

        /// <summary>
        /// Defaults to the same 24 units as LOOP_PROXIMITY_TOLERANCE, which the setter also uses as
        /// its fallback.
        /// </summary>
        private double mCornerBuffer = LOOP_PROXIMITY_TOLERANCE;

        /// <summary>
        /// When true, all string endpoints are routed individually to their nearest
        /// inverter position. No shared homerun paths or consolidation.
        /// </summary>
        public bool DispersedMode { get; set; }

        /// <summary>
        /// When true, each string gets an independent orthogonal path from its
        /// endpoint directly to its inverter. No tree networks, no branch
        /// trunks, no module routing infrastructure — a per-string alternative
        /// when grouped routing produces ducks-foot branches.
        /// </summary>
        public bool DirectPathMode { get; set; }

        /// <summary>
        /// Selected module Isc (A) and Vmp (V), used to route each string's
        /// homerun with enough conductor for its worst-case current at acceptable
        /// voltage drop.
        /// </summary>
        public double? ModuleIscA { get; set; }
        public double? ModuleVmpV { get; set; }
        public int ModulesPerString { get; set; }

        /// <summary>
        /// Route-local maximum allowed corridor cost ratio during optimization.
        /// The value is scaled by the selected tray preset before use.
        /// </summary>
        private double MaxDetourPercent
        {
            get
            {
                switch (CostProfile)
                {
                    // The shortest-length profile tolerates a 10% detour, balanced 20% and
                    // tray-sharing 40%. Any profile not listed falls to 20%.
                    case RoutingCostProfile.MinimizeWire:
                        return 10.0;
                    case RoutingCostProfile.MaximizeTraySharing:
                        return 40.0;
                    default:
                        return 20.0;
                }
            }
        }

        /// <summary>
        /// Route-local tray selection posture. User settings may initialize this
        /// for a session, but it is never read from a global service.
        /// </summary>
        public RoutingCostProfile CostProfile { get; set; } = RoutingCostProfile.BalancedRooftop;

        /// <summary>
        /// Route-local multiplier applied to unenclosed travel that is not within
        /// a user-marked preferred corridor. Preferred corridors are cheaper.
        /// </summary>
        public double OpenGroundCostMultiplier { get; set; } = 1.0;

        /// <summary>
        /// Route-local multiplier for user-marked quick-run areas.
        /// Lower values encourage the optimizer to share this corridor.
        /// </summary>
        public double PreferredCorridorCostMultiplier { get; set; } = 0.55;

        /// <summary>
        /// Route-local string-homerun conductor selection. Decouples the sizing
        /// model from the physical conductor size actually drawn on the plan;
        /// main-feeder conductors keep the plan's own wire size.
        /// </summary>
        public string WireGauge { get; set; } = "10 AWG";

        /// <summary>
        /// When true, harness branches are re-optimized as Steiner trees after
        /// per-string routing. Disabled when obstacles alter weighted branch costs.
        /// </summary>
        public bool UseSteinerRouting { get; set; } = true;

        /// <summary>
        /// Warning messages accumulated during routing about obstructed legs,
        /// Steiner rejections, etc. Caller drains after ComputeRouting() and
        /// surfaces these to the user via a single summary dialog.
        /// </summary>
        public List<string> ObstructedPathWarnings { get; private set; } = new List<string>();

        #endregion

        /// <summary>
        /// Creates a new TrunkRouter instance.
        /// </summary>
        /// <param name="corridorAngleTolerance">Maximum angle (radians) between consecutive trunk segments for merging (default 15°).</param>
        public TrunkRouter(double corridorAngleTolerance = Math.PI / 12.0)
        {
            mStringEndpoints = new List<StringEndpointData>();
            mInverterPositions = new Dictionary<int, Point2d>();
            mPanelGroupBoundaries = new List<IReadOnlyList<Point2d>>();
            mRoutingObstacleBoundaries = new List<RoutingObstacleBoundary>();
            mPreferredRoutingCorridors = new List<PreferredRoutingCorridor>();
            mPanelGroupMetadata = new List<PanelGroupMetadata>();
            this.ObstructedPathWarnings = new List<string>();

            // Initialize spatial index and cache structures
            mSpatialGrid = new SpatialGrid(240.0);
            mPanelGroupCache = new Dictionary<(int x, int y), int>();
            mClearPathCache = new Dictionary<(long x1, long y1, long x2, long y2), bool>();
            mSpatialIndexBuilt = false;
        }

        /// <summary>
        /// Edge buffer used before routing out of or around a panel group row.
        /// Mutable while zone boundaries reflow, independent of Add-In settings.
        /// </summary>
        public double CornerBuffer
        {
            get
            {
                return mCornerBuffer;
            }
            set
            {
                // A zero or negative buffer is never stored; it reverts to the 24-unit loop
                // tolerance so edge offsets stay positive.
                mCornerBuffer = value > 0 ? value : LOOP_PROXIMITY_TOLERANCE;
            }
        }

        /// <summary>
        /// Append text to the central master log
        /// </summary>
        private void LogMaster(string text)
        {
            mMasterLog?.Append(text);
        }

        /// <summary>
        /// Append text to the branch-specific log
        /// </summary>
        private void LogBranch(string text)
        {
            mBranchLog?.Append(text);
        }

        /// <summary>
        /// Flush all logs to files in temp directory
        /// </summary>
        private void FlushLogs()
        {
            // Both files are appended to and never truncated, so repeated runs accumulate in the
            // temp directory.
            string masterPath = Path.Combine(Path.GetTempPath(), "optihomerun_master.txt");
            string branchPath = Path.Combine(Path.GetTempPath(), "optihomerun_branches.txt");

            // Each file write is isolated and any exception is swallowed, so logging can never
            // abort a routing result.
            try
            {
                if (mMasterLog != null && mMasterLog.Length > 0)
                {
                    File.AppendAllText(masterPath, mMasterLog.ToString());
                }
            }
            catch { }

            try
            {
                if (mBranchLog != null && mBranchLog.Length > 0)
                {
                    File.AppendAllText(branchPath, mBranchLog.ToString());
                }
            }
            catch { }
        }

        /// <summary>
        /// Add string endpoints to the router. These are the bottom endpoints of solar strings.
        /// The trunk must visit all of these points.
        /// </summary>
        /// <param name="startPt">First endpoint of the string.</param>
        /// <param name="endPt">Second endpoint of the string.</param>
        /// <param name="inverterPt">Position of the string's inverter.</param>
        /// <param name="inverterNumber">Inverter number (1-based).</param>
        /// <param name="stringHandle">Handle of the string block reference.</param>
        /// <param name="circuitTextHandle">Handle of the circuit label text.</param>
        /// <param name="circuit">Circuit identifier (e.g. "2.3").</param>
        public void AddStringEndpoints(
            Point2d startPt,
            Point2d endPt,
            Point2d inverterPt,
            int inverterNumber,
            string stringHandle,
            string circuitTextHandle,
            string circuit)
        {
            // The first position registered for an inverter number wins. Later strings that pass a
            // different inverterPt for the same number do not move it.
            if (!mInverterPositions.ContainsKey(inverterNumber))
                mInverterPositions[inverterNumber] = inverterPt;

            // Each string contributes two endpoint records, one per homerun end, that share the
            // same handles and circuit. Per-string counts elsewhere divide the endpoint count by
            // 2.
            mStringEndpoints.Add(new StringEndpointData
            {
                Position = startPt,
                InverterNumber = inverterNumber,
                StringHandle = stringHandle,
                CircuitTextHandle = circuitTextHandle,
                Circuit = circuit,
                IsStartHomerun = true
            });
            mStringEndpoints.Add(new StringEndpointData
            {
                Position = endPt,
                InverterNumber = inverterNumber,
                StringHandle = stringHandle,
                CircuitTextHandle = circuitTextHandle,
                Circuit = circuit,
                IsStartHomerun = false
            });
        }

        /// <summary>
        /// Add a panel group boundary (closed polyline) to the spatial index.
        /// Used for spatial clustering and collision detection.
        /// </summary>
        public void AddPanelGroupBoundary(IReadOnlyList<Point2d> boundary)
        {
            // Boundaries and metadata are appended in lockstep. A boundary's index is its metadata
            // index, so the two lists must never be added to separately.
            mPanelGroupBoundaries.Add(boundary);
            mPanelGroupMetadata.Add(new PanelGroupMetadata());
            // Adding a boundary only marks the grid stale. BuildSpatialIndex rebuilds it on the
            // next routing run.
            mSpatialIndexBuilt = false;  // Invalidate index
        }

        /// <summary>
        /// Add routing obstacle civil geometry. When BlocksInterior is true, the
        /// solver can still leave through the perimeter but not cross the outline.
        /// </summary>
        public void AddRoutingObstacleBoundary(IReadOnlyList<Point2d> boundary, bool blocksInterior, string label = null)
        {
            // Fewer than two vertices cannot form a segment, so the input is ignored silently
            // instead of raising an error.
            if (boundary == null || boundary.Count < 2)
                return;
            mRoutingObstacleBoundaries.Add(new RoutingObstacleBoundary(boundary.ToList(), blocksInterior, label ?? "civil obstacle"));
            // Clear-path results depend on the obstacle set, so any cached answers are stale once
            // an obstacle is added.
            mClearPathCache.Clear();
        }

        /// <summary>
        /// Add a polyline as route-preferred ground. Crossing it is allowed but cheaper than
        /// routing through ordinary open ground, so intersecting branches tend to merge there.
        /// </summary>
        public void AddPreferredRoutingCorridor(IReadOnlyList<Point2d> vertices, double costMultiplier, string label = null)
        {
            if (vertices == null || vertices.Count < 2)
                return;
            // A zero or negative multiplier falls back to the router-wide
            // PreferredCorridorCostMultiplier (0.55 by default).
            double mult = costMultiplier > 0 ? costMultiplier : PreferredCorridorCostMultiplier;
            mPreferredRoutingCorridors.Add(new PreferredRoutingCorridor(vertices.ToList(), mult, label ?? "preferred corridor"));
        }

        /// <summary>
        /// Add a panel group boundary with associated row direction metadata.
        /// Used for collision-free pathfinding through panel rows.
        /// </summary>
        /// <param name="boundary">Closed boundary polyline for the panel group</param>
        /// <param name="rowAngle">Cross-row travel axis angle in radians</param>
        /// <param name="installationType">Installation type (e.g., "NON TRACKING")</param>
        /// <param name="rowCount">Number of panel rows in this group</param>
        /// <param name="rowPositions">Optional list of row positions along crossAngle (for slot-based routing)</param>
        public void AddPanelGroupBoundary(IReadOnlyList<Point2d> boundary, double rowAngle, string installationType, int rowCount,
            List<double> rowPositions = null)
        {
            mPanelGroupBoundaries.Add(boundary);
            var pg = new PanelGroupMetadata(rowAngle, installationType, rowCount);
            // Without rowPositions, the metadata keeps whatever row positions its constructor
            // provides.
            if (rowPositions != null) pg.RowPositions = rowPositions;
            mPanelGroupMetadata.Add(pg);
            mSpatialIndexBuilt = false;  // Invalidate index
        }

        /// <summary>
        /// Add a panel group boundary with panel center coordinates for dynamic row slot clustering.
        /// Used for spatial clustering and collision detection with per-group panel positions.
        /// </summary>
        /// <param name="boundary">Closed boundary polyline for the panel group</param>
        /// <param name="rowAngle">Cross-row travel axis angle in radians</param>
        /// <param name="installationType">Installation type (e.g., "NON TRACKING")</param>
        /// <param name="rowCount">Number of panel rows in this group</param>
        /// <param name="panelCenters">List of panel center coordinates in plan space</param>
        /// <param name="panelWidth">Width of each panel in plan units</param>
        /// <param name="panelHeight">Height of each panel in plan units</param>
        /// <param name="bufferDistance">Buffer distance as percentage of panel dimension</param>
        public void AddPanelGroupBoundary(IReadOnlyList<Point2d> boundary, double rowAngle, string installationType, int rowCount,
            List<Point2d> panelCenters, double panelWidth, double panelHeight, double bufferDistance = 12.0)
        {
            mPanelGroupBoundaries.Add(boundary);
            var pg = new PanelGroupMetadata(rowAngle, installationType, rowCount);
            // A null centre list becomes empty, so later code can enumerate PanelCenters without a
            // null check.
            pg.PanelCenters = panelCenters ?? new List<Point2d>();
            pg.PanelWidth = panelWidth;
            pg.PanelHeight = panelHeight;
            pg.BufferDistance = bufferDistance;
            mPanelGroupMetadata.Add(pg);
            mSpatialIndexBuilt = false;  // Invalidate index
        }

        /// <summary>
        /// Build spatial grid index for O(1) amortized lookup of panel groups.
        /// Called once before routing begins.
        /// </summary>
        private void BuildSpatialIndex()
        {
            // The grid is built once and reused until a new boundary is added.
            if (mSpatialIndexBuilt)
                return;

            mSpatialGrid.Build(mPanelGroupBoundaries);
            mSpatialIndexBuilt = true;
        }

        /// <summary>
        /// Main entry point: Compute optimized trunk routing.
        /// <para>Large-scale phase: group string endpoints by panel group and route trunks.</para>
        /// </summary>
        /// <returns>Complete routing solution with trunk segments and branch details.</returns>
        public HomerunSolution ComputeRouting()
        {
            var solution = new HomerunSolution();

            System.Diagnostics.Stopwatch routingTimer = System.Diagnostics.Stopwatch.StartNew();

            // Initialize logging infrastructure
            mMasterLog = new System.Text.StringBuilder();
            LogMaster($"\n{'=',0}{'=',59}\n");
            LogMaster($"[{DateTime.Now}] ComputeRouting called ({mStringEndpoints.Count} endpoints, {mInverterPositions.Count} inverters)\n");
            LogMaster($"String endpoints: {mStringEndpoints.Count}\n");
            LogMaster($"Inverter positions: {mInverterPositions.Count}\n");
            LogMaster($"Panel group boundaries: {mPanelGroupBoundaries.Count}\n");
            LogMaster($"Panel group metadata: {mPanelGroupMetadata.Count}\n");

            mBranchLog = new System.Text.StringBuilder();
            LogBranch($"[{DateTime.Now}] UNDER-PANEL BRANCH ROUTING LOG\n");
            LogBranch($"{'=',-60}\n\n");
            LogBranch($"This log details the orthogonal routing of under-panel harness segments.\n");
            LogBranch($"Each branch goes from cable tray entry point to string endpoint.\n");
            LogBranch($"Routing is L-shaped: first in column direction (spine), then row direction (harness).\n");
            LogBranch("\n");
            LogBranch("Panel Group Metadata:\n");
            for (int i = 0; i < mPanelGroupMetadata.Count; i++)
            {
                var pg = mPanelGroupMetadata[i];
                LogBranch($"  PG{i}: Angle={pg.RowAngle * 180.0 / System.Math.PI:F1}°, Type={pg.InstallationType}, Rows={pg.RowCount}\n");
            }
            LogBranch($"\n{'=',-60}\n");
            LogBranch("BRANCH DETAILS:\n\n");

            // With no endpoints, logs are still flushed and an empty solution is returned before
            // the spatial index or caches are touched.
            if (mStringEndpoints.Count == 0)
            {
                LogMaster("No string endpoints - returning empty solution\n");
                FlushLogs();
                return solution;
            }

            // Build spatial index for fast pathfinding
            BuildSpatialIndex();

            // Clear caches for this routing run
            mPanelGroupCache.Clear();
            mClearPathCache.Clear();
            LogMaster($"Spatial index built in {routingTimer.ElapsedMilliseconds}ms\n");

            // ── Dispersed routing: per-inverter drop-off ───────────────────
            if (DispersedMode)
            {
                LogMaster($"\n=== DISPERSED MODE: Per-inverter routing ===\n");
                return ComputeDispersedRouting(solution, routingTimer);
            }

            // ── Grouped routing: shared trunk network with panel group entry ──
            // Architecture:
            // 1. Group endpoints by panel group (simplification)
            // 2. Find entry point for each panel group
            // 3. Build shared trunk network (centralized hub → all panel entries)
            // 4. Under each panel group, orthogonal trunk run to panel edge
            // 5. Under panels, branch to individual strings

            // 1. Compute inverter hub (median of all inverters) unless the user specified one
            Point2d hub = UserHubPoint ?? ComputeInverterHub();
            LogMaster($"\nHUB ({(UserHubPoint.HasValue ? "user-specified" : "center of all inverters")}): ({hub.X:F1}, {hub.Y:F1})\n");

            // Store hub as routing origin for consistent rotation calculations
            mRoutingOrigin = hub;

            // Detect common routing angle
            // If all panel groups have the same/aligned angle, use world-aligned routing
            // Otherwise, rotate each trunk independently to its own local frame
            mCommonRoutingAngle = DetectCommonRoutingAngle();
            // Only the log line is protected here; angle detection itself runs outside the try.
            try
            {
                if (mCommonRoutingAngle.HasValue)
                {
                    LogMaster($"\nCOMMON ROUTING ANGLE: {mCommonRoutingAngle.Value * 180.0 / Math.PI:F1}° (all panel groups aligned)\n");
                }
                else
                {
                    LogMaster($"\nROUTING ANGLE: Mixed (panel groups have different angles, using world-aligned routing)\n");
                }
            }
            catch { }

            // 2. Group all string endpoints by panel group
            var endpointsByPanelGroup = GroupEndpointsByPanelGroup(mStringEndpoints);
            // Sub-clustering must come before row assignment and entry-point selection, since it
            // can change group keys.
            endpointsByPanelGroup = SubClusterLargePanelGroups(endpointsByPanelGroup);
            AssignRowIndicesToEndpoints(endpointsByPanelGroup);
            LogMaster($"\nRow indices assigned to endpoints\n");
            
            foreach (KeyValuePair<int, List<StringEndpointData>> kvp in endpointsByPanelGroup)
            {
                var rows = kvp.Value.GroupBy(e => e.RowIndex).OrderBy(g => g.Key);
                LogMaster($"  Panel group {kvp.Key}: {rows.Count()} rows\n");
            }

            // 3. Compute entry points for each panel group
            // This finds the entry point for each tray that minimizes routing cost
            var panelGroupEntryPoints = ComputeEntryPoints(endpointsByPanelGroup, hub);
            LogMaster($"\nGlobal entry points: {panelGroupEntryPoints.Count}\n");
            foreach (var kvp in panelGroupEntryPoints)
            {
                LogMaster($"  Panel group {kvp.Key}: ({kvp.Value.X:F1}, {kvp.Value.Y:F1})\n");
            }

            // 4. Build shared trunk network (hub → panel group entries)
            // One shared trunk run goes from hub through all intermediate zones to each panel group entry
            var allSharedPaths = BuildSharedTrunkNetwork(hub, panelGroupEntryPoints);

            // 4c. Recompute each entry point as the end of its finalized shared trunk.
            // The initial picks may not match where the shared trunk actually
            // lands after path selection + consolidation, which left a stub from the old
            // entry point to the new trunk tip.
            RefineEntryPointsFromPaths(allSharedPaths, panelGroupEntryPoints);

            // Store shared trunk paths for display during routing.
            SharedTrunkPaths = allSharedPaths;

            LogMaster($"\nShared trunk paths computed: {allSharedPaths.Count}\n");
            foreach (var kvp in allSharedPaths)
            {
                LogMaster($"  To entry {kvp.Key}: {kvp.Value.Count} points\n");
                for (int i = 0; i < kvp.Value.Count; i++)
                {
                    LogMaster($"    [{i}] ({kvp.Value[i].X:F1}, {kvp.Value[i].Y:F1})\n");
                }
            }

            // 5. For each panel group, create LOCAL TREE STRUCTURE under each tray section
            // Branches extend only to their bracket positions, minimizing total combined length
            // This avoids unnecessary far-reaching branches
            foreach (var groupEntry in endpointsByPanelGroup)
            {
                int panelGroupId = groupEntry.Key;
                var endpointsInGroup = groupEntry.Value;

                // Groups with no entry point are skipped, and their endpoints produce no trunk or
                // branch in the solution.
                if (!panelGroupEntryPoints.ContainsKey(panelGroupId))
                    continue;

                var tapPoint = panelGroupEntryPoints[panelGroupId];

                // If shared path is missing (tap point had no valid approach direction),
                // construct a synthetic L-shaped path from hub to tap point so every
                // endpoint that otherwise satisfies the bracket model can be routed.
                List<Point2d> sharedPath;
                // The fallback is only the two points hub and tap. AdjustTrunkApproachToAngle
                // below is what turns its final approach orthogonal.
                if (!allSharedPaths.ContainsKey(panelGroupId))
                {
                    sharedPath = new List<Point2d>();
                    sharedPath.Add(hub);
                    sharedPath.Add(tapPoint);
                }
                else
                {
                    sharedPath = allSharedPaths[panelGroupId];
                }

                // Ensure the final approach to the tap point is an exact clear-path horizontal or vertical segment.
                sharedPath = AdjustTrunkApproachToAngle(sharedPath, tapPoint, panelGroupId);

                LogMaster($"\nPanel group {panelGroupId} (TREE ROUTING):\n");
                LogMaster($"  Single entry point: ({tapPoint.X:F1}, {tapPoint.Y:F1})\n");
                LogMaster($"  Endpoints to connect: {endpointsInGroup.Count}\n");

                // Build local tree structure under the tray section
                // Group endpoints by position, compute common path + individual branches
                Dictionary<StringEndpointData, List<Point2d>> treeBranches = BuildUnderPanelTree(tapPoint, endpointsInGroup, panelGroupId);

                foreach (var endpoint in endpointsInGroup)
                {
                    // This indexer throws if an endpoint's inverter number was never registered.
                    // AddStringEndpoints always registers it, so endpoints added through that
                    // method are covered.
                    Point2d inverterPos = mInverterPositions[endpoint.InverterNumber];

                    // Build completely routed path for this string: stitch together two segments
                    // Segment 1: Hub → ... → Tap Point (shared trunk path)
                    // Segment 2: Tap Point → String Endpoint (L-shaped branch for this string)
                    var routedPath = new List<Point2d>();

                    // Add all points from shared path (hub → tap point)
                    // Skip any duplicate points that match or are within 1.0 units of the last point added
                    routedPath.Add(inverterPos);  // Start at inverter
                    foreach (var pt in sharedPath)
                    {
                        // Check if this point is unique (not too close to the last point)
                        if (routedPath.Count > 0)
                        {
                            double distToLast = pt.GetDistanceTo(routedPath[routedPath.Count - 1]);
                            // Points closer than 1 unit to the previous point are dropped, so the
                            // joint between shared path and branch never produces a zero-length
                            // segment.
                            if (distToLast < 1.0)  // Skip if it's essentially the same point
                                continue;
                        }
                        routedPath.Add(pt);
                    }

                    // Add tap point once (it may have been added as part of shared path)
                    if (routedPath.Count == 0 || routedPath[routedPath.Count - 1].GetDistanceTo(tapPoint) > 1.0)
                        routedPath.Add(tapPoint);

                    // Add the branch from tap to string endpoint (skip the first point - it's the tap we just added)
                    List<Point2d> branchPath;
                    if (treeBranches.ContainsKey(endpoint))
                    {
                        branchPath = treeBranches[endpoint];
                    }
                    else
                    {
                        // Fallback: direct L-shaped route
                        branchPath = new List<Point2d> { tapPoint, endpoint.Position };
                    }

                    // Add branch points, skipping duplicates
                    for (int i = 1; i < branchPath.Count; i++)  // Start at 1 to skip duplicate tap point
                    {
                        if (routedPath.Count > 0)
                        {
                            double distToLast = branchPath[i].GetDistanceTo(routedPath[routedPath.Count - 1]);
                            if (distToLast < 1.0)
                                continue;
                        }
                        routedPath.Add(branchPath[i]);
                    }

                    // Eliminate path loops: remove crossed/redundant branches between trunk and endpoint
                    routedPath = EliminatePathLoops(routedPath);

                    // Remove collinear middle points: keep only corner points on straight trunk runs
                    routedPath = RemoveCollinearPoints(routedPath);

                    // Create trunk segment - the complete orthogonal path
                    var trunkSegment = new TrunkSegment();
                    trunkSegment.Points.AddRange(routedPath);
                    trunkSegment.InverterNumbers.Add(endpoint.InverterNumber);
                    // Each trunk here carries one circuit; sharing is measured afterwards from
                    // overlap, not stored per segment.
                    trunkSegment.CircuitCount = 1;
                    trunkSegment.Length = ComputePathLength(routedPath);
                    trunkSegment.EndpointData = endpoint;

                    solution.Trunks.Add(trunkSegment);

                    // The branch keeps the unmerged branchPath, so it can contain points that the
                    // cleaned trunk route dropped.
                    var branchSegment = new BranchSegment(
                        branchPath,
                        endpoint.StringHandle,
                        endpoint.CircuitTextHandle,
                        endpoint.Circuit,
                        endpoint.InverterNumber,
                        endpoint.IsStartHomerun,
                        endpoint.RowIndex);
                    solution.Branches.Add(branchSegment);
                }
            }

            AnalyzeOverlapStatistics(solution);

            // Generate detailed branch routing log
            LogBranchRoutingSummary(solution);

            routingTimer.Stop();
            LogMaster($"\n=== PHASE 1 OPTIMIZATION METRICS ===\n");
            LogMaster($"Total routing time: {routingTimer.ElapsedMilliseconds}ms\n");
            // Assumes two endpoints per string, so the count is halved.
            LogMaster($"Strings routed: {mStringEndpoints.Count / 2}\n");
            LogMaster($"Avg time per string: {(mStringEndpoints.Count > 0 ? routingTimer.ElapsedMilliseconds / (mStringEndpoints.Count / 2.0) : 0):F2}ms\n");
            LogMaster($"Panel group cache hits: {mPanelGroupCache.Count} entries\n");
            LogMaster($"Clear path cache hits: {mClearPathCache.Count} entries\n");

            // Conductor count validation and voltage drop check
            AnalyzeConductorCounts(solution);
            ValidateVoltageDrop(solution);

            FlushLogs();
            return solution;
        }

        /// <summary>
        /// Compute the median of all inverter positions (routing hub).
        /// </summary>
        private Point2d ComputeInverterHub()
        {
            // Median by independent abscissae and ordinates: robust to single outliers
            // (a mean hub would drag toward a far-away inverter and inflate every route).
            var xs = new List<double>(mInverterPositions.Count);
            var ys = new List<double>(mInverterPositions.Count);
            foreach (KeyValuePair<int, Point2d> kvp in mInverterPositions)
            {
                xs.Add(kvp.Value.X);
                ys.Add(kvp.Value.Y);
            }

            // X and Y medians are taken separately, so the hub need not coincide with any
            // inverter. With inverters at (0,0), (10,0) and (100,50), the hub is (10,0).
            return new Point2d(MedianOfList(xs), MedianOfList(ys));
        }

        /// <summary>
        /// Median of a list (mutates the list via sort). For even counts the
        /// upper of the two middle elements is returned. Returns 0 for an empty list.
        /// </summary>
        private static double MedianOfList(List<double> values)
        {
            // With no inverters the hub falls back to (0,0), which is a real coordinate and not a
            // "missing" marker.
            if (values.Count == 0)
                return 0.0;
            values.Sort();
            // For an even count this picks the upper of the two middle values: with sorted [2, 5,
            // 9, 14], Count / 2 = 2 gives 9. Callers must accept that the list passed in is left
            // sorted.
            return values[values.Count / 2];
        }

        /// <summary>
        /// Detect if all panel groups have a common/aligned routing angle.
        /// If so, return that angle. Otherwise, return null (mixed angles).
        /// Used to determine if world-aligned routing is safe.
        /// </summary>
        private double? DetectCommonRoutingAngle()
        {
            const double TOLERANCE = 2.0 * Math.PI / 180.0;  // 2° tolerance
            // Having no metadata counts as "mixed" (null), not as aligned at zero degrees.
            if (mPanelGroupMetadata.Count == 0)
                return null;

            // Every group is compared to the first group rather than to its neighbours. A set
            // drifting by 1.5° per group therefore fails once any group is more than 2° from the
            // first.
            double firstAngle = mPanelGroupMetadata[0].RowAngle;

            // Normalize angle to 0-180 range (opposite directions are same for us)
            while (firstAngle < 0) firstAngle += Math.PI;
            while (firstAngle >= Math.PI) firstAngle -= Math.PI;

            foreach (var pg in mPanelGroupMetadata)
            {
                double angle = pg.RowAngle;

                // Normalize to 0-180 range
                while (angle < 0) angle += Math.PI;
                while (angle >= Math.PI) angle -= Math.PI;

                // Check if angles match within tolerance
                double diff = Math.Abs(angle - firstAngle);
                // Angles are folded into [0, π), so two directions on either side of the wrap are
                // close even though their raw difference is large. For example, 1° and 179° differ
                // by 178° raw, which folds to 2° and still falls within tolerance.
                if (diff > Math.PI / 2)
                    diff = Math.PI - diff;

                if (diff > TOLERANCE)
                    return null;  // Mixed angles detected
            }

            return firstAngle;  // All angles match - return common angle
        }
    }
}
