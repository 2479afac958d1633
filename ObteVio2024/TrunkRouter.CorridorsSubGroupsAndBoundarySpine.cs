using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.BoundaryRepresentation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// THE BRANCH ENGINE for Trunk Mode.
    /// 
    /// Provides geometry analysis, corridor cost weighting, per-row branch harness
    /// and boundary walking for panel groups.
    /// </summary>
    public partial class TrunkRouter
    {
        /// <summary>
        /// Compute the weighted routing cost between two points.
        /// Returns Euclidean distance * corridor multiplier (lowest of all matching corridors).
        /// If the segment doesn't follow any corridor, the open ground multiplier (or 1.0) is used.
        /// </summary>
        private double GetSegmentRoutingCost(Point2d start, Point2d end)
        {
            double dist = start.GetDistanceTo(end);
            // Coincident points cost nothing and skip the corridor scan.
            if (dist <= 0.001) return 0;
            
            // Start with open ground multiplier as baseline (matches A*/FlowTree edge weighting)
            double multiplier = OpenGroundCostMultiplier > 0 ? OpenGroundCostMultiplier : 1.0;
            foreach (PreferredRoutingCorridor corridor in mPreferredRoutingCorridors)
            {
                if (SegmentFollowsCorridor(start, end, corridor))
                {
                    // The lowest multiplier wins, so a corridor with a multiplier above the
                    // baseline can never raise the cost.
                    multiplier = Math.Min(multiplier, corridor.CostMultiplier);
                }
            }
            return dist * multiplier;
        }
        
        /// <summary>
        /// Check if a segment [A,B] mostly follows a corridor's vertex path.
        /// A segment is considered to follow a corridor when:
        ///   1. It's roughly parallel to one of the corridor's own segments
        ///   2. Both endpoints are within cornerBuffer distance of that corridor segment
        /// This ensures that navigation nodes projected along a block corridor
        /// between two distant boundary vertices still receive the corridor discount.
        /// </summary>
        private bool SegmentFollowsCorridor(Point2d start, Point2d end, PreferredRoutingCorridor corridor)
        {
            if (corridor == null || corridor.Vertices.Count < 2)
                return false;
            
            Vector2d segDir = end - start;
            double segLen = segDir.Length;
            if (segLen <= 0.001) return false;
            
            // The tolerance never drops below LOOP_PROXIMITY_TOLERANCE, even when the corner
            // buffer is smaller.
            double effectiveTolerance = Math.Max(LOOP_PROXIMITY_TOLERANCE, mCornerBuffer);
            Vector2d segDirNorm = segDir / segLen;
            
            // Check if both endpoints are near at least one corridor segment
            // AND the segment is roughly parallel to that corridor segment
            for (int i = 0; i < corridor.Vertices.Count - 1; i++)
            {
                Point2d corA = corridor.Vertices[i];
                Point2d corB = corridor.Vertices[i + 1];
                
                Vector2d corDir = corB - corA;
                double corLen = corDir.Length;
                if (corLen <= 0.001) continue;
                Vector2d corDirNorm = corDir / corLen;
                
                // Check angle alignment (dot product > cos(15°) ≈ 0.966)
                double dot = Math.Abs(segDirNorm.DotProduct(corDirNorm));
                // Orientation is ignored (absolute dot), so a segment running either way along a
                // corridor segment counts; the threshold is cos 15°.
                if (dot < 0.965925826) continue; // Not parallel, skip
                
                // Both endpoints must be within the tolerance of this corridor segment
                double distStart = DistancePointToSegment(start, corA, corB);
                double distEnd = DistancePointToSegment(end, corA, corB);
                
                // Both endpoints must be near the same corridor segment; a segment that spans two
                // corridor segments around a bend does not qualify.
                if (distStart <= effectiveTolerance && distEnd <= effectiveTolerance)
                    return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Check if rerouted path deviates more than MaxDetourPercent from original.
        /// </summary>
        private bool IsAcceptableDetour(List<Point2d> originalPath, List<Point2d> newPath)
        {
            double originalLength = ComputePathLength(originalPath);
            double newLength = ComputePathLength(newPath);
            
            // Paths under 1.0 long always pass, which also avoids judging a detour against a
            // zero-length original.
            if (originalLength < 1.0) return true; // Too short to matter
            
            // Example: original 100, MaxDetourPercent 20, so the new path passes up to a length of
            // 120.
            return newLength <= originalLength * (1.0 + MaxDetourPercent / 100.0);
        }

        /// <summary>
        /// Calculate bearing angle (radians) from first point to last point of a path.
        /// </summary>
        private static double GetBearingFromHub(List<Point2d> path)
        {
            var first = path[0];
            var last = path[path.Count - 1];
            return Math.Atan2(last.Y - first.Y, last.X - first.X);
        }

        /// <summary>
        /// Check if two bearings are within maxAngle of each other,
        /// using the absolute angular difference wrapped to [0, PI].
        /// </summary>
        private static bool AreSameDirection(double bearing1, double bearing2, double maxAngle = Math.PI / 2)
        {
            double diff = Math.Abs(bearing1 - bearing2);
            // Normalize to [0, PI] range
            if (diff > Math.PI) diff = 2 * Math.PI - diff;
            return diff <= maxAngle;
        }

        /// <summary>
        /// Split a panel group's endpoint keys into sub-clusters by path bearing direction.
        /// Each sub-cluster contains paths whose bearings are within 90° of each other.
        /// Returns a list of lists, where each inner list is a group of pathKeys in the same direction.
        /// </summary>
        private List<List<int>> SplitByDirection(Dictionary<int, List<Point2d>> paths, List<int> pathKeys)
        {
            if (pathKeys.Count <= 1)
                return new List<List<int>> { pathKeys };

            // Compute bearing for each path
            Dictionary<int, double> bearings = new Dictionary<int, double>();
            foreach (int pa in pathKeys)
            {
                if (paths.ContainsKey(pa) && paths[pa].Count >= 2)
                {
                    bearings[pa] = GetBearingFromHub(paths[pa]);
                }
            }

            // Greedy clustering: start with first path as a sub-group,
            // add each subsequent path to the first sub-group whose representative bearing matches
            var subGroups = new List<List<int>>();
            var subGroupBearings = new List<double>(); // representative bearing per sub-group

            foreach (int pa in pathKeys)
            {
                // Keys with no path or fewer than two points are dropped from every sub-group
                // rather than placed alone.
                if (!bearings.ContainsKey(pa)) continue;
                
                double bearing = bearings[pa];
                bool placed = false;
                
                for (int s = 0; s < subGroups.Count; s++)
                {
                    // Each sub-group keeps its first member's bearing as representative, so
                    // members can be up to 180° apart from each other; the result also depends on
                    // key order.
                    if (AreSameDirection(bearing, subGroupBearings[s]))
                    {
                        subGroups[s].Add(pa);
                        placed = true;
                        break;
                    }
                }
                
                if (!placed)
                {
                    subGroups.Add(new List<int> { pa });
                    subGroupBearings.Add(bearing);
                }
            }

            return subGroups;
        }

        /// <summary>
        /// Compute composite group key from panel group index and sub-cluster index.
        /// </summary>
        private static int MakeSubGroupKey(int panelGroupIndex, int subGroupIndex)
        {
            // Example: if SUBGROUP_MULTIPLIER were 1000, group 3 zone 2 gives key 4002. The group
            // is offset by one, so group 0's zones get 1001, 1002, ... and do not read as the plain
            // keys of groups 1, 2, ...; group 0's first zone alone keeps the plain key 0, under
            // which it enters at the boundary point nearest the inverter. Decoding is only sound
            // while the sub-group index stays below the multiplier.
            if (panelGroupIndex == 0 && subGroupIndex == 0) return 0;
            return (panelGroupIndex + 1) * SUBGROUP_MULTIPLIER + subGroupIndex;
        }

        /// <summary>
        /// Extract the original panel group index from a composite sub-group key.
        /// </summary>
        private static int GetPanelGroupFromKey(int key)
        {
            if (key < SUBGROUP_MULTIPLIER)
                return key; // Not a sub-group key (no sub-group offset)
            return key / SUBGROUP_MULTIPLIER - 1;
        }

        /// <summary>
        /// Check if a composite key represents a sub-cluster (as opposed to a plain panel group key).
        /// </summary>
        private static bool IsSubGroupKey(int key)
        {
            return key >= SUBGROUP_MULTIPLIER;
        }

        /// <summary>
        /// Check if a panel group has large bounding box extents and split it into
        /// multiple sub-groups, each with its own entry point zone.
        /// Returns a new dictionary with composite keys for sub-groups.
        /// </summary>
        private Dictionary<int, List<StringEndpointData>> SubClusterLargePanelGroups(
            Dictionary<int, List<StringEndpointData>> groupedEndpoints)
        {
            var result = new Dictionary<int, List<StringEndpointData>>();

            foreach (var kvp in groupedEndpoints)
            {
                int panelGroupIndex = kvp.Key;
                var endpoints = kvp.Value;

                // Skip tiny groups or ungrouped
                if (endpoints.Count <= 1 || panelGroupIndex < 0)
                {
                    // Even unsplit groups get a composite key with zone 0, while negative
                    // (ungrouped) keys pass through unchanged.
                    int simpleKey = panelGroupIndex >= 0 ? MakeSubGroupKey(panelGroupIndex, 0) : panelGroupIndex;
                    result[simpleKey] = endpoints;
                    continue;
                }

                // Compute bounding box extents
                double minX = endpoints.Min(e => e.Position.X);
                double maxX = endpoints.Max(e => e.Position.X);
                double minY = endpoints.Min(e => e.Position.Y);
                double maxY = endpoints.Max(e => e.Position.Y);
                // The larger of the width and height is compared, so a long thin group is split
                // even when its area is small.
                double span = Math.Max(maxX - minX, maxY - minY);

                if (span <= SUBGROUP_SPAN_THRESHOLD)
                {
                    // Normal size — single sub-group
                    result[MakeSubGroupKey(panelGroupIndex, 0)] = endpoints;
                    continue;
                }

                // Large group — sub-cluster by entry point zone
                var entryPoints = new List<KeyValuePair<int, Point2d>>();
                for (int i = 0; i < endpoints.Count; i++)
                {
                    entryPoints.Add(new KeyValuePair<int, Point2d>(i, endpoints[i].Position));
                }

                var zones = ClusterEntryPointsIntoZones(entryPoints, SUBGROUP_CLUSTER_RADIUS);

                // Dividing by 12 prints feet, which assumes drawing units are inches.
                LogMaster($"\nSub-clustering PG{panelGroupIndex}: span={span / 12.0:F0}ft, {endpoints.Count} endpoints -> {zones.Count} sub-groups\n");

                for (int z = 0; z < zones.Count; z++)
                {
                    int compositeKey = MakeSubGroupKey(panelGroupIndex, z);
                    var subEndpoints = new List<StringEndpointData>();
                    foreach (var kv in zones[z])
                    {
                        // Zone entries hold endpoint indices, so the original StringEndpointData
                        // objects are shared, not copied, between input and result.
                        subEndpoints.Add(endpoints[kv.Key]);
                    }
                    result[compositeKey] = subEndpoints;
                    LogMaster($"  Sub-group {z}: {subEndpoints.Count} endpoints, key={compositeKey}\n");
                }
            }

            return result;
        }

        /// <summary>
        /// Transform a world-space point to panel group local space.
        /// Local Y = along row direction (perpendicular to hub)
        /// Local X = along hub direction
        /// </summary>
        private Point2d WorldToLocal(Point2d worldPt, Point2d origin, double rowAngle)
        {
            // The transform is a rotation about origin only; LocalToWorld applies the inverse, so
            // a round trip returns the original point.
            double dx = worldPt.X - origin.X;
            double dy = worldPt.Y - origin.Y;
            
            // Rotate by -angle to align with panel group axes
            double cos = Math.Cos(-rowAngle);
            double sin = Math.Sin(-rowAngle);
            
            return new Point2d(
                dx * cos - dy * sin,
                dx * sin + dy * cos
            );
        }
        
        /// <summary>
        /// Transform a local-space point back to world space.
        /// </summary>
        private Point2d LocalToWorld(Point2d localPt, Point2d origin, double rowAngle)
        {
            double cos = Math.Cos(rowAngle);
            double sin = Math.Sin(rowAngle);
            
            double worldX = localPt.X * cos - localPt.Y * sin + origin.X;
            double worldY = localPt.X * sin + localPt.Y * cos + origin.Y;
            
            return new Point2d(worldX, worldY);
        }
        
        /// <summary>
        /// Assign row indices to endpoints based on Y-position in panel group local space.
        /// Endpoints with similar Y values (within tolerance) get the same row index.
        /// </summary>
        private void AssignRowIndicesToEndpoints(
            Dictionary<int, List<StringEndpointData>> groupedEndpoints)
        {
            foreach (var kvp in groupedEndpoints)
            {
                int groupIdx = kvp.Key;
                var endpoints = kvp.Value;
                
                // Extract the original panel group index (strips sub-cluster offset)
                int panelGroupIdx = IsSubGroupKey(groupIdx) ? GetPanelGroupFromKey(groupIdx) : groupIdx;
                
                // Groups with no boundary entry (including negative ungrouped keys) get every
                // endpoint in a single row 0 and keep their composite key as PanelGroupIndex.
                if (panelGroupIdx < 0 || panelGroupIdx >= mPanelGroupBoundaries.Count)
                {
                    foreach (var ep in endpoints)
                    {
                        ep.PanelGroupIndex = groupIdx;
                        ep.RowIndex = 0;
                    }
                    continue;
                }
                
                // Assumes mPanelGroupMetadata has at least as many entries as
                // mPanelGroupBoundaries, since only the boundary count is checked above.
                var metadata = mPanelGroupMetadata[panelGroupIdx];
                double rowAngle = metadata.RowAngle;
                
                // Origin is the first endpoint's position
                Point2d origin = endpoints[0].Position;
                
                // Transform all endpoints to local space and sort by Y
                var localEndpoints = endpoints
                    .Select(ep => new { Endpoint = ep, Local = WorldToLocal(ep.Position, origin, rowAngle) })
                    .ToList();
                
                // Sort by local Y position (rows along perpendicular axis)
                localEndpoints.Sort((a, b) => a.Local.Y.CompareTo(b.Local.Y));
                
                // Assign row indices, tolerance = 2 modules (48 inches)
                double rowTolerance = 48.0; // ~2 modules
                int currentRow = 0;
                // double.MinValue marks "no endpoint seen yet" so the first endpoint always takes
                // row 0.
                double lastY = double.MinValue;
                
                foreach (var item in localEndpoints)
                {
                    item.Endpoint.PanelGroupIndex = groupIdx;
                    
                    // A new row begins only when the gap to the previous sorted endpoint exceeds
                    // the tolerance, so rows chain: Y values 0, 40, 80 all land in row 0 even
                    // though 0 and 80 are 80 apart.
                    if (lastY != double.MinValue && Math.Abs(item.Local.Y - lastY) > rowTolerance)
                    {
                        currentRow++;
                    }
                    
                    item.Endpoint.RowIndex = currentRow;
                    lastY = item.Local.Y;
                }
            }
        }
        
        /// <summary>
        /// Compute row-indexed spine: per-row tap-off points along panel group boundary.
        /// Uses panel positions (when available) to build the spine from panel centers.
        /// 
        /// Algorithm (boundary-based fallback):
        ///   1. Compute average row Y-positions from endpoints in local space
        ///   2. For each row, find the delivery-side boundary tap-off at that Y
        ///   3. Walk the perimeter from hub through tap-offs in walking order
        /// 
        /// Returns: spine path (hub->tap-off_0-> ... ->tap-off_N)
        ///          rowTapOffs dict mapping rowIndex -> tapOff point
        /// </summary>
        private (List<Point2d> spine, Dictionary<int, Point2d> rowTapOffs) ComputeBoundarySpine(
            int panelGroupIndex,
            Point2d entryPoint,
            List<StringEndpointData> endpoints)
        {
            List<Point2d> spine = new List<Point2d> { entryPoint };
            Dictionary<int, Point2d> rowTapOffs = new Dictionary<int, Point2d>();
            
            // Without boundary or metadata every row taps off at the entry point and the spine is
            // just that point.
            if (panelGroupIndex < 0 || panelGroupIndex >= mPanelGroupBoundaries.Count || 
                panelGroupIndex >= mPanelGroupMetadata.Count)
            {
                // Fallback: all rows share the entry point
                foreach (int r in endpoints.Select(e => e.RowIndex).Distinct())
                    rowTapOffs[r] = entryPoint;
                return (spine, rowTapOffs);
            }
            
            var metadata = mPanelGroupMetadata[panelGroupIndex];
            double rowAngle = metadata.RowAngle;
            
            // Use real panel centers if available (ComputePanelBasedSpine)
            // Fall back to boundary-based tap-offs only if no panel data
            if (metadata.PanelCenters != null && metadata.PanelCenters.Count > 0)
            {
                return ComputePanelBasedSpine(panelGroupIndex, entryPoint, endpoints);
            }
            
            // FALLBACK: Boundary-based tap-off placement (for groups without panel data)
            var boundary = mPanelGroupBoundaries[panelGroupIndex];
            int n = boundary.Count;
            
            LogBranch($"\n  Computing spine for PG{panelGroupIndex} (BOUNDARY-BASED mode):\n");
            LogBranch($"    Entry point: ({entryPoint.X:F1}, {entryPoint.Y:F1})\n");
            LogBranch($"    Row angle: {rowAngle * 180 / Math.PI:F1}°\n");
            LogBranch($"    Boundary vertices: {n}\n");
            
            // Get unique row indices
            var uniqueRows = endpoints
                .GroupBy(e => e.RowIndex)
                .ToDictionary(g => g.Key, g => g.ToList());
            
            // Transform all row endpoint average Y-positions to local space
            Point2d origin = entryPoint;
            // Each row's Y is the mean of its endpoints in a frame centred on the entry point,
            // which can differ from the origin used when the rows were assigned.
            var rowLocalYs = new Dictionary<int, double>();
            foreach (var rowKvp in uniqueRows)
            {
                double avgLocalY = rowKvp.Value.Average(e =>
                    WorldToLocal(e.Position, origin, rowAngle).Y);
                rowLocalYs[rowKvp.Key] = avgLocalY;
            }
            
            // Sort rows by local Y
            var sortedRows = rowLocalYs.OrderBy(kvp => kvp.Value).ToList();
            
            LogBranch($"    Rows to serve: {sortedRows.Count}\n");
            foreach (var rowKvp in sortedRows)
            {
                LogBranch($"      Row {rowKvp.Key}: avg Y = {rowKvp.Value:F1} (local)\n");
            }
            
            // For each row, find the delivery-side tap-off at that Y position
            var rowTapOffList = new List<(int rowIndex, Point2d tapOff, int edgeIndex, double paramOnEdge)>();
            
            foreach (var rowKvp in sortedRows)
            {
                int rowIdx = rowKvp.Key;
                double rowY = rowKvp.Value;
                
                var (tapOff, edgeIdx, param) = FindDeliverySideTapOff(boundary, origin, rowAngle, rowY, entryPoint);
                rowTapOffs[rowIdx] = tapOff;
                rowTapOffList.Add((rowIdx, tapOff, edgeIdx, param));
                
                LogBranch($"    Row {rowIdx} tap-off: ({tapOff.X:F1}, {tapOff.Y:F1}) on edge {edgeIdx}\n");
            }
            
            // Build spine by walking boundary perimeter from entry through tap-offs.
            // Walk direction (forward/backward) is determined from geometry.
            spine.Clear();
            spine.Add(entryPoint);
            
            if (rowTapOffList.Count == 0)
                return (spine, rowTapOffs);
            
            // Determine entry edge and parameter
            int entryEdgeIndex = FindEdgeContainingPoint(boundary, entryPoint);
            // The entry point is located on the boundary as an edge and parameter so forward
            // distances to each tap-off can be measured along the perimeter.
            double entryParam = GetParameterOnBoundary(boundary, entryPoint, entryEdgeIndex);
            
            // Compute total boundary length
            double totalBoundaryLength = 0;
            for (int i = 0; i < n; i++)
            {
                Point2d v = boundary[i];
                Point2d nextV = boundary[(i + 1) % n];
                totalBoundaryLength += v.GetDistanceTo(nextV);
            }
            // Half the perimeter is the cut-off at which going the other way round would be
            // shorter.
            double halfBoundary = totalBoundaryLength / 2.0;
            
            // Determine walking direction: walk forward if every tap-off lies within half
            // the boundary going forward, or if the farthest forward distance is shorter
            // than the farthest backward distance; otherwise walk backward.
            var tapOffAnalysis = rowTapOffList.Select(t => new
            {
                t.rowIndex, t.tapOff, t.edgeIndex, t.paramOnEdge,
                distForward = GetBoundaryDistance(boundary, entryEdgeIndex, entryParam, t.edgeIndex, t.paramOnEdge),
                distBackward = totalBoundaryLength - GetBoundaryDistance(boundary, entryEdgeIndex, entryParam, t.edgeIndex, t.paramOnEdge)
            }).ToList();
            
            // Walk forward when every tap-off is within half the perimeter going forward, or when
            // the farthest forward tap-off is still nearer than the farthest backward one.
            // Example: perimeter 400, tap-offs at forward 50 and 250 (backward 350 and 150); 250
            // exceeds half (200), but 250 < 350, so the walk stays forward.
            bool walkForward = tapOffAnalysis.All(t => t.distForward <= halfBoundary) ||
                               tapOffAnalysis.Max(t => t.distForward) < tapOffAnalysis.Max(t => t.distBackward);
            
            LogBranch($"    Walking direction: {(walkForward ? "FORWARD" : "BACKWARD")}\n");
            
            // Sort by walking distance (so tap-offs are emitted in positional order)
            var orderedTapOffs = !walkForward
                ? tapOffAnalysis.OrderBy(t => t.distBackward).ToList()
                : tapOffAnalysis.OrderBy(t => t.distForward).ToList();
            
            // Walk boundary from entry point through ordered tap-offs
            int currentEdge = entryEdgeIndex;
            double currentParam = entryParam;
            
            foreach (var bp in orderedTapOffs)
            {
                // Each leg starts where the previous tap-off sat, so the boundary is walked once
                // in one direction instead of returning to the entry point for every row.
                var vertices = TraceBoundaryPathDirectional(boundary, currentEdge, currentParam,
                                                             bp.edgeIndex, bp.paramOnEdge, walkForward);
                foreach (var v in vertices)
                {
                    // Points within 1.0 of the last spine point are dropped so shared vertices and
                    // a tap-off lying on a vertex do not add zero-length segments.
                    if (spine.Count == 0 || v.GetDistanceTo(spine.Last()) > 1.0)
                        spine.Add(v);
                }
                
                if (spine.Count == 0 || bp.tapOff.GetDistanceTo(spine.Last()) > 1.0)
                    spine.Add(bp.tapOff);
                
                // The next leg must start from this tap-off's edge and parameter, not its point,
                // because the boundary trace works in edge/parameter terms.
                currentEdge = bp.edgeIndex;
                currentParam = bp.paramOnEdge;
            }
            
            // The block below only computes diagnostic lengths for logging; any exception is
            // swallowed so a logging failure never loses the spine already built.
            try
            {
                LogBranch($"    Spine: {spine.Count} points (following boundary shape)\n");
                
                // Spine follows the boundary edges; report its total cabling length
                double totalCabling = 0;
                for (int i = 1; i < spine.Count; i++)
                {
                    totalCabling += spine[i-1].GetDistanceTo(spine[i]);
                }
                LogBranch($"    Spine length: {totalCabling/12.0:F1} ft (cable tray)\n");
                
                // Diagnostic: show under-panel distances
                double totalUnderPanel = 0;
                foreach (var ep in endpoints)
                {
                    if (rowTapOffs.ContainsKey(ep.RowIndex))
                    {
                        // Rows without a tap-off are skipped, so this total can under-count when
                        // an endpoint's row was not served.
                        totalUnderPanel += rowTapOffs[ep.RowIndex].GetDistanceTo(ep.Position);
                    }
                }
                LogBranch($"    Total under-panel: {totalUnderPanel / 12.0:F1} ft (harness)\n");
            }
            catch { }

            return (spine, rowTapOffs);
        }

    }    
}
