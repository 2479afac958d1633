using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    /// <summary>
    /// Routes "trunk corridors" (DC feeders / homeruns) between inverters and string endpoints.
    /// </summary>
    public partial class TrunkRouter
    {
        // ====================================================================
        // FIND BRANCH POINT BY INTERPOLATION
        // ====================================================================
        // This is the fallback branch point method that finds a routable point along the
        // direction to the center of gravity when no valid trunk point is available.
        // It starts at 80% of the distance to CoG and steps backwards by 12 units.
        // ====================================================================
        
        private Point2d? FindSecondaryBranchPoint(
            Point2d zoneBranchPoint,
            List<KeyValuePair<int, Point2d>> zone)
        {
            // The zone needs at least two entries to make a centre of gravity worth branching
            // toward.
            if (zone.Count < 2)
                return null;

            Vector2d vecToCoG = ComputeCenterOfGravity(zone) - zoneBranchPoint;
            double distToCoG = vecToCoG.Length;
            // Candidates step down by 12 units and stop at 12, so a centre closer than 12 units
            // leaves no candidate to try.
            if (distToCoG < 12.0) // Too close to original branch point
                return null;

            Vector2d dir = vecToCoG.GetNormal();

            // Start at 80% of the distance and step backwards
            for (double dist = distToCoG * 0.8; dist >= 12.0; dist -= 12.0)
            {
                Point2d candidate = new Point2d(
                    zoneBranchPoint.X + dir.X * dist,
                    zoneBranchPoint.Y + dir.Y * dist
                );

                // CRITICAL: Check BOTH routable AND clear path
                // Must not be inside any forbidden region
                if (IsInsideAnyBlockedRoutingRegion(candidate))
                    continue;

                // Must have a clear path from the original point
                if (HasClearPath(zoneBranchPoint, candidate))
                    return candidate;
            }

            // Fallback: try the midpoint (50%) if the CoG is far enough away
            if (distToCoG > LOOP_PROXIMITY_TOLERANCE)
            {
                Point2d mid = new Point2d(
                    zoneBranchPoint.X + dir.X * (distToCoG * 0.5),
                    zoneBranchPoint.Y + dir.Y * (distToCoG * 0.5)
                );
                if (!IsInsideAnyBlockedRoutingRegion(mid) && HasClearPath(zoneBranchPoint, mid))
                    return mid;
            }

            return null;
        }

        // ======================================================================
        // HELPER METHODS
        // ======================================================================

        // ====================================================================
        // HELPER: FIND BEST BRANCH POINT ON TRUNK
        // ====================================================================
        // For each zone, finds the point on the trunk path closest to that zone's
        // center of gravity. This replaces the old geometric interpolation approach
        // which could produce points that didn't lie on the actual trunk path.
        // ====================================================================
        
        private Point2d FindBestBranchPointOnTrunk(
            List<Point2d> trunkPath,
            Point2d zoneCenter)
        {
            // The path must have at least one point; an empty path throws here.
            Point2d bestPoint = trunkPath[0]; // Default to first point
            double bestDist = double.MaxValue;

            for (int i = 0; i < trunkPath.Count - 1; i++)
            {
                Point2d closest = ClosestPointOnSegment(trunkPath[i], trunkPath[i + 1], zoneCenter);
                double dist = closest.GetDistanceTo(zoneCenter);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestPoint = closest;
                }
            }

            // Also check if endpoint is closer
            double endDist = trunkPath[trunkPath.Count - 1].GetDistanceTo(zoneCenter);
            if (endDist < bestDist)
            {
                bestPoint = trunkPath[trunkPath.Count - 1];
            }

            return bestPoint;
        }

        // ====================================================================
        // HELPER: CHECK IF POINT IS ON SEGMENT
        // ====================================================================
        // Verifies if a point lies on the segment between two vertices (within tolerance).
        // ====================================================================
        
        private bool IsPointOnSegment(Point2d pt, Point2d segStart, Point2d segEnd)
        {
            // The check compares detour length with segment length: a point 1 unit off the middle
            // of a 100-unit segment adds about 0.02, so the band is much wider than 1 unit
            // mid-segment and narrows toward the ends.
            const double tolerance = 1.0;

            double segLength = segStart.GetDistanceTo(segEnd);
            // A zero-length segment only matches its own point.
            if (segLength < 1e-6)
                return pt.GetDistanceTo(segStart) < 1e-6;

            double distFromStart = pt.GetDistanceTo(segStart);
            double distFromEnd = pt.GetDistanceTo(segEnd);

            return Math.Abs(distFromStart + distFromEnd - segLength) < tolerance;
        }

        // ====================================================================
        // Post-Processing: Simplify Paths (aggressive path simplification)
        // ====================================================================
        // Removes unnecessary vertices from paths by checking if direct connections
        // avoid boundaries. This matches the normal string routing post-processing.
        // ====================================================================

        private List<Point2d> SimplifyPath(List<Point2d> path)
        {
            if (path.Count <= 2) return path;

            List<Point2d> simplified = new List<Point2d> { path[0] };  // Start with first vertex
            int i = 0;

            // Greedy: from each kept vertex, jump to the farthest later vertex with a clear line,
            // even past blocked intermediate ones. The first and last vertices are always kept.
            while (i < path.Count - 1)
            {
                // If no jump is clear, the next vertex is kept as-is, so the loop always advances.
                int bestNext = i + 1;

                // Look ahead to find the furthest vertex we can connect to directly
                for (int j = i + 2; j < path.Count; j++)
                {
                    if (HasClearPath(path[i], path[j]))
                    {
                        bestNext = j;
                    }
                    // Keep checking further ahead even if one fails - a later one might work
                }

                simplified.Add(path[bestNext]);
                i = bestNext;
            }

            return simplified;
        }

        // ====================================================================
        // Convert Straight Lines to Detours Around Obstacles
        // ====================================================================
        // Dijkstra shortest-path search over a visibility graph around obstacles.
        // This replaces direct line connections with multi-segment paths that go
        // around panel group boundaries.
        // ====================================================================

        private List<Point2d> FindPathAroundObstacles(Point2d start, Point2d end)
        {
            // Index 0 is always the start, which is why dist[0] is seeded with zero.
            List<Point2d> intermediatePoints = new List<Point2d> { start };

            // 1. Generate Obstacle Vertices (Buffered Corners of Blocked Routing Regions)
            foreach (var boundary in EnumerateRoutingBoundaryVertices())
            {
                int n = boundary.Count;
                // Twice the signed area; a clockwise outline (negative) passes its neighbours in
                // reverse, so the bisector below still points outward.
                double signedArea = TwiceSignedArea(boundary);

                for (int i = 0; i < n; i++)
                {
                    Point2d curr = boundary[i];
                    Point2d prev = boundary[(i - 1 + n) % n];
                    Point2d next = boundary[(i + 1) % n];

                    // Corners are pushed outward by mCornerBuffer so waypoints sit beside, not on,
                    // the boundary edges that HasClearPath tests against.
                    Point2d buffered = signedArea < 0.0
                        ? ComputeBufferedCorner(next, curr, prev, mCornerBuffer)
                        : ComputeBufferedCorner(prev, curr, next, mCornerBuffer);
                    // A buffered corner can land inside a neighbouring blocked region; such points
                    // would never get a clear edge, so they are dropped up front.
                    if (!IsInsideAnyBlockedRoutingRegion(buffered))
                        intermediatePoints.Add(buffered);
                }
            }

            // CRITICAL FIX v1.1.4.5: Add preferred routing corridor vertices as legal waypoints
            // This allows the pathfinding algorithm to route along corridors (e.g., harness routes)
            // so that trunk collector acts as a true collector for ALL its vertices, not just start/end
            foreach (var corridor in mPreferredRoutingCorridors)
            {
                foreach (var vertex in corridor.Vertices)
                {
                    // Only add if vertex is not blocked (corridors should be outside panel groups)
                    if (!IsInsideAnyBlockedRoutingRegion(vertex))
                        intermediatePoints.Add(vertex);
                }
            }

            // 2. Build Graph (Visibility Edges)
            int obstacleCount = intermediatePoints.Count;
            // The end point is appended last so its index equals obstacleCount; the early break
            // and the path reconstruction both rely on that index.
            intermediatePoints.Add(end); // Index: obstacleCount

            int pointCount = intermediatePoints.Count;
            int[] parent = new int[pointCount];
            double[] dist = new double[pointCount];
            bool[] visited = new bool[pointCount];

            for (int i = 0; i < pointCount; i++)
            {
                parent[i] = -1;
                dist[i] = double.MaxValue;
            }
            dist[0] = 0.0;

            var pq = new SortedSet<(double d, int idx)> { (0.0, 0) };

            while (pq.Count > 0)
            {
                var current = pq.Min;
                double d = current.d;
                int u = current.idx;
                pq.Remove(pq.Min);

                // Entries are removed when a shorter distance is found, but a node can still be
                // popped after it was finalised; the visited check makes each node settle once.
                if (visited[u]) continue;
                visited[u] = true;

                // Stopping when the end is settled keeps the rest of the graph unexplored;
                // distances to other nodes are left partial.
                if (u == obstacleCount) break; // Reached end

                // Connect U to all other points V
                for (int v = 0; v < pointCount; v++)
                {
                    if (visited[v]) continue;

                    if (HasClearPath(intermediatePoints[u], intermediatePoints[v]))
                    {
                        // Weights come from GetSegmentRoutingCost rather than plain length, which
                        // lets corridor-aligned segments win over shorter direct ones.
                        double weight = GetSegmentRoutingCost(intermediatePoints[u], intermediatePoints[v]);
                        double newDist = d + weight;

                        if (newDist < dist[v])
                        {
                            // SortedSet orders by the (distance, index) tuple, so the stale entry
                            // must be removed with its exact old distance before the new one is
                            // added, or it stays in the queue.
                            if (dist[v] < double.MaxValue) pq.Remove((dist[v], v));
                            dist[v] = newDist;
                            parent[v] = u;
                            pq.Add((newDist, v));
                        }
                    }
                }
            }

            // 3. Reconstruct Path
            List<Point2d> resultPath = new List<Point2d>();
            // If the end was never reached, parent[end] stays -1 and the result holds only the end
            // point, without start; callers see a one-point path.
            int node = obstacleCount;
            while (node != -1)
            {
                resultPath.Add(intermediatePoints[node]);
                node = parent[node];
            }
            resultPath.Reverse();

            return resultPath;
        }

        // ====================================================================
        // Helper: Compute Buffered Corner
        // ====================================================================
        // Computes a buffered corner position by extending outward from a vertex
        // along the bisector of the angle between adjacent edges.
        // ====================================================================

        private Point2d ComputeBufferedCorner(Point2d prev, Point2d curr, Point2d next, double buffer)
        {
            // Get directions from current vertex to neighbors
            Vector2d toPrev = (prev - curr).GetNormal();
            Vector2d toNext = (next - curr).GetNormal();

            // Get bisector direction (extends outward from polygon)
            Vector2d bisector = (toPrev + toNext).GetNormal();

            // Check if bisector points outward (away from polygon interior)
            // If the cross product of (toPrev x toNext) is negative, flip the bisector
            double cross = toPrev.X * toNext.Y - toPrev.Y * toNext.X;
            if (cross < 0.0)
                bisector = -bisector;

            // Handle degenerate case (180 degree angle)
            if (bisector.Length < 0.001)
                bisector = new Vector2d(-toPrev.Y, toPrev.X);  // Perpendicular

            // Apply buffer
            return new Point2d(
                curr.X + bisector.X * buffer,
                curr.Y + bisector.Y * buffer
            );
        }

        // ====================================================================
        // Obstacle Detection Helpers
        // ====================================================================

        private bool IsInsideAnyPanelGroup(Point2d pt)
        {
            // Use cached lookup (O(1) after first call for this rounded point)
            return FindContainingPanelGroupCached(pt) >= 0;
        }

        private bool IsInsideAnyPanelGroup(double x, double y)
        {
            return FindContainingPanelGroupCached(new Point2d(x, y)) >= 0;
        }

        // ====================================================================
        // LANE SEPARATION: Panel-based obstacle detection
        // ====================================================================
        // Check if a point (in world coords) is inside any of the panels in a panel group,
        // transformed to the panel group's local coordinate system with buffer.
        private bool IsInsideAnyPanelWithBuffer(Point2d pt, int panelGroupIndex)
        {
            if (panelGroupIndex < 0 || panelGroupIndex >= mPanelGroupMetadata.Count)
                return false;

            var metadata = mPanelGroupMetadata[panelGroupIndex];
            if (metadata.PanelCenters == null || metadata.PanelCenters.Count == 0)
                return false;

            double rowAngle = metadata.RowAngle;
            // Each panel is treated as a box of its own size plus BufferDistance on every side,
            // turned by the row angle around its own centre.
            double halfWidth = metadata.PanelWidth / 2.0 + metadata.BufferDistance;
            double halfHeight = metadata.PanelHeight / 2.0 + metadata.BufferDistance;

            foreach (var panelCenter in metadata.PanelCenters)
            {
                // Transform point to panel's local coordinate system
                Point2d localPt = WorldToLocal(pt, panelCenter, rowAngle);

                // Check if inside panel + buffer (axis-aligned box in local coords)
                if (Math.Abs(localPt.X) <= halfWidth && Math.Abs(localPt.Y) <= halfHeight)
                    return true;
            }

            return false;
        }

        // Check if a line segment crosses any panel (with buffer) in a panel group
        private bool LineCrossesAnyPanelWithBuffer(Point2d start, Point2d end, int panelGroupIndex)
        {
            if (panelGroupIndex < 0 || panelGroupIndex >= mPanelGroupMetadata.Count)
                return false;

            var metadata = mPanelGroupMetadata[panelGroupIndex];
            if (metadata.PanelCenters == null || metadata.PanelCenters.Count == 0)
                return false;

            double rowAngle = metadata.RowAngle;
            double halfWidth = metadata.PanelWidth / 2.0 + metadata.BufferDistance;
            double halfHeight = metadata.PanelHeight / 2.0 + metadata.BufferDistance;

            foreach (var panelCenter in metadata.PanelCenters)
            {
                // Transform both endpoints to panel's local coordinate system
                Point2d localStart = WorldToLocal(start, panelCenter, rowAngle);
                Point2d localEnd = WorldToLocal(end, panelCenter, rowAngle);

                // Check if line intersects the axis-aligned box in local coords
                if (LineIntersectsRect(localStart, localEnd, -halfWidth, -halfHeight, halfWidth, halfHeight))
                    return true;
            }

            return false;
        }

        // Helper: Check if a line segment intersects an axis-aligned rectangle
        private bool LineIntersectsRect(
            Point2d p1, Point2d p2,
            double minX, double minY,
            double maxX, double maxY)
        {
            // Check if either endpoint is inside the rectangle
            if (p1.X >= minX && p1.X <= maxX && p1.Y >= minY && p1.Y <= maxY)
                return true;
            if (p2.X >= minX && p2.X <= maxX && p2.Y >= minY && p2.Y <= maxY)
                return true;

            // Check if line crosses any of the four rectangle edges
            var rectCorners = new[]
            {
                new Point2d(minX, minY),
                new Point2d(maxX, minY),
                new Point2d(maxX, maxY),
                new Point2d(minX, maxY)
            };

            for (int i = 0; i < 4; i++)
            {
                Point2d rectEdgeStart = rectCorners[i];
                Point2d rectEdgeEnd = rectCorners[(i + 1) % 4];

                // A segment that only grazes a rectangle corner or runs along an edge may not
                // register a crossing, depending on LineSegmentIntersection.
                if (LineSegmentIntersection(p1, p2, rectEdgeStart, rectEdgeEnd).HasValue)
                    return true;
            }

            return false;
        }

        // ====================================================================
        // LANE SEPARATION: Vertical delivery edge computation
        // ====================================================================
        // Computes a vertical delivery point/edge for a panel group.
        // The trunk arrives vertically at the panel group edge (perpendicular to
        // the normal direction which is perpendicular to the strings).
        private List<Point2d> ComputePanelBasedDeliveryEdge(
            int panelGroupIndex,
            Point2d entryPoint,
            double rowAngle)
        {
            var result = new List<Point2d>();

            if (panelGroupIndex < 0 || panelGroupIndex >= mPanelGroupMetadata.Count)
                return result;

            var metadata = mPanelGroupMetadata[panelGroupIndex];
            if (metadata.PanelCenters == null || metadata.PanelCenters.Count == 0)
                return result;

            // CRITICAL FIX v1.1.4.18: Must work in LOCAL coordinates to match trunk path computation.
            // Previously computed in world coords and converted back, but LocalToWorld transformation
            // may not preserve verticality for all panel angles, reintroducing diagonal segments.

            Point2d localEntry = WorldToLocal(entryPoint, entryPoint, rowAngle);

            // Find extremes in local coordinates (panel bounds)
            double panelMinLocalX = double.MaxValue;
            double panelMaxLocalX = double.MinValue;
            double panelMinLocalY = double.MaxValue;
            double panelMaxLocalY = double.MinValue;

            // Only panel centres are scanned, then widened by half a panel plus buffer; the edge
            // is the buffered bounding box of the whole group in the row frame, not its outline.
            foreach (var panelCenter in metadata.PanelCenters)
            {
                Point2d local = WorldToLocal(panelCenter, entryPoint, rowAngle);
                panelMinLocalX = Math.Min(panelMinLocalX, local.X);
                panelMaxLocalX = Math.Max(panelMaxLocalX, local.X);
                panelMinLocalY = Math.Min(panelMinLocalY, local.Y);
                panelMaxLocalY = Math.Max(panelMaxLocalY, local.Y);
            }

            // Add buffer
            double halfWidth = metadata.PanelWidth / 2.0 + metadata.BufferDistance;
            double halfHeight = metadata.PanelHeight / 2.0 + metadata.BufferDistance;
            panelMinLocalX -= halfWidth;
            panelMaxLocalX += halfWidth;
            panelMinLocalY -= halfHeight;
            panelMaxLocalY += halfHeight;

            // CRITICAL FIX v1.1.4.18: Compute delivery edge at PANEL group edge (X), not lane entry (Y!).
            // A delivery edge is a VERTICAL line perpendicular to trunk direction (horizontal).
            // By definition, a vertical line has ONE X-value spanning all Y-values.
            // The X-value is determined by which side of the entry point the panels lie on.

            // Determine on which side the panel centers lie (handedness check)
            double midpointX = metadata.PanelCenters.Average(p =>
                WorldToLocal(p, entryPoint, rowAngle).X
            );

            // Choose the X edge facing the entry point
            double deliveryLocalX;
            if (midpointX > 0)
            {
                // Panels are to the right (+X), use minimum X (west edge)
                deliveryLocalX = panelMinLocalX;
            }
            else
            {
                // Panels are to the left (-X), use maximum X (east edge)
                deliveryLocalX = panelMaxLocalX;
            }

            // Create VERTICAL edge (constant X, full Y span)
            Point2d edgeStartLocal = new Point2d(deliveryLocalX, panelMinLocalY);
            Point2d edgeEndLocal = new Point2d(deliveryLocalX, panelMaxLocalY);

            // Convert back to world coordinates
            Point2d edgeStart = LocalToWorld(edgeStartLocal, entryPoint, rowAngle);
            Point2d edgeEnd = LocalToWorld(edgeEndLocal, entryPoint, rowAngle);

            result.Add(edgeStart);
            result.Add(edgeEnd);

            return result;
        }

        // Convenience: Find the point on the panel-based delivery edge at the requested local Y
        private Point2d FindPanelBasedTapOff(
            int panelGroupIndex,
            Point2d entryPoint,
            double rowAngle,
            double targetLocalY)
        {
            if (panelGroupIndex < 0 || panelGroupIndex >= mPanelGroupMetadata.Count)
                return entryPoint;

            var metadata = mPanelGroupMetadata[panelGroupIndex];
            if (metadata.PanelCenters == null || metadata.PanelCenters.Count == 0)
                return entryPoint;

            // Find panel extent X bounds in local coordinates (relative to entry point)
            double panelMinLocalX = double.MaxValue;
            double panelMaxLocalX = double.MinValue;

            foreach (var panelCenter in metadata.PanelCenters)
            {
                Point2d local = WorldToLocal(panelCenter, entryPoint, rowAngle);
                panelMinLocalX = Math.Min(panelMinLocalX, local.X);
                panelMaxLocalX = Math.Max(panelMaxLocalX, local.X);
            }

            // Add buffer
            double halfWidth = metadata.PanelWidth / 2.0 + metadata.BufferDistance;
            panelMinLocalX -= halfWidth;
            panelMaxLocalX += halfWidth;

            // Handedness: choose the edge facing the entry point
            double midpointX = metadata.PanelCenters.Average(p =>
                WorldToLocal(p, entryPoint, rowAngle).X
            );

            // This must match the side choice in ComputePanelBasedDeliveryEdge so the tap-off lies
            // on that same edge; unlike that method, it ignores Y extents, so targetLocalY is not
            // clamped to the group.
            double targetLocalX = (midpointX > 0) ? panelMinLocalX : panelMaxLocalX;

            // Point on the delivery edge at the requested local Y
            Point2d targetLocal = new Point2d(targetLocalX, targetLocalY);
            return LocalToWorld(targetLocal, entryPoint, rowAngle);
        }

        private int FindContainingPanelGroupCached(Point2d point)
        {
            // Cache key using rounded coordinates (sub-inch precision is unnecessary for panel groups)
            int roundX = (int)Math.Round(point.X);
            int roundY = (int)Math.Round(point.Y);
            var cacheKey = (roundX, roundY);

            // Check cache first
            if (mPanelGroupCache.TryGetValue(cacheKey, out int cachedResult))
                return cachedResult;

            // Use spatial grid to get only nearby boundaries (O(1) to O(few))
            var nearbyBoundaries = mSpatialGrid.GetPotentialBoundaries(point);

            int result = -1;

            // Fallback: if grid returns nothing (e.g., point is inside a group but grid missed it),
            // check all boundaries. This is O(n) but only triggers on cache misses.
            if (nearbyBoundaries.Count == 0 && mPanelGroupBoundaries.Count > 0)
            {
                for (int i = 0; i < mPanelGroupBoundaries.Count; i++)
                {
                    if (mPanelGroupBoundaries[i].PointIsInside(point))
                    {
                        result = i;
                        break;
                    }
                }
            }
            else
            {
                // Normal case: only check nearby boundaries
                foreach (int idx in nearbyBoundaries)
                {
                    if (mPanelGroupBoundaries[idx].PointIsInside(point))
                    {
                        result = idx;
                        break;
                    }
                }
            }

            // Store in cache (limit cache size to prevent memory bloat)
            if (mPanelGroupCache.Count < 50000)
                mPanelGroupCache[cacheKey] = result;

            return result;
        }

        // Cache-aware wrapper for HasClearPath in consolidation methods.
        // Handles local→world coordinate conversion when needed, then delegates to cached HasClearPath.
        private bool HasClearPathForConsolidation(Point2d start, Point2d end)
        {
            // If segments are in local coords, convert to world for the cached check
            if (mConsolidationInLocalCoords)
            {
                // Consolidation segments are stored relative to mRoutingOrigin at
                // mConsolidationAngle; the cache is keyed on world points, so they are converted
                // before the lookup.
                Point2d startWorld = LocalToWorld(start, mRoutingOrigin, mConsolidationAngle);
                Point2d endWorld = LocalToWorld(end, mRoutingOrigin, mConsolidationAngle);
                return HasClearPath(startWorld, endWorld);
            }

            // World coords - use cached version directly
            return HasClearPath(start, end);
        }

        // Check line-of-sight. Returns TRUE if the segment is clear (no obstruction).
        // Uses spatial indexing to only check potentially relevant boundaries.
        //
        // PERFORMANCE OPTIMIZATIONS (v1.1.3.27):
        // 1. Spatial grid for fast boundary lookup (via mSpatialGrid)
        // 2. Cache for HasClearPath results (canonical key ordering)
        private bool HasClearPath(Point2d start, Point2d end)
        {
            // --- Check cache first ---
            long roundedStartX = (long)Math.Round(start.X);
            long roundedStartY = (long)Math.Round(start.Y);
            long roundedEndX = (long)Math.Round(end.X);
            long roundedEndY = (long)Math.Round(end.Y);

            // Canonical ordering: ensure (A,B) and (B,A) produce same key
            // Sort by X first, then by Y if X is equal
            var cacheKey = (roundedStartX < roundedEndX || (roundedStartX == roundedEndX && roundedStartY < roundedEndY))
                ? (roundedStartX, roundedStartY, roundedEndX, roundedEndY)
                : (roundedEndX, roundedEndY, roundedStartX, roundedStartY);

            if (mClearPathCache.TryGetValue(cacheKey, out bool cachedResult))
                return cachedResult;

            // --- Perform geometry check ---
            bool isClear = true;

            // Get only boundaries near the segment using the spatial grid
            var relevantBoundaries = mSpatialGrid.GetPotentialBoundariesForSegment(start, end);

            // Fallback: if grid returns nothing but we have boundaries, check all
            // This shouldn't normally happen, but ensures safety
            if (relevantBoundaries.Count == 0 && mPanelGroupBoundaries.Count > 0)
            {
                for (int i = 0; i < mPanelGroupBoundaries.Count; i++)
                    relevantBoundaries.Add(i);
            }

            foreach (int boundaryIdx in relevantBoundaries)
            {
                var boundary = mPanelGroupBoundaries[boundaryIdx];
                int n = boundary.Count;

                for (int i = 0; i < n; i++)
                {
                    Point2d p1 = boundary[i];
                    Point2d p2 = boundary[(i + 1) % n];

                    if (LineSegmentsIntersect(start, end, p1, p2))
                    {
                        isClear = false;
                        break;
                    }
                }

                if (!isClear)
                    break;

                // Edge case: segment entirely inside boundary without crossing edges
                if (PointIsInsideFast(boundary, start) || PointIsInsideFast(boundary, end))
                {
                    isClear = false;
                    break;
                }
            }

            // Second pass: evaluate labeled routing-avoid polygons.
            if (isClear && RoutingObstacleIntersectsSegment(start, end))
                isClear = false;

            // Store result in cache (limit cache size to prevent memory bloat)
            if (mClearPathCache.Count < 100000)
                mClearPathCache[cacheKey] = isClear;

            return isClear;
        }

        // Optimized point-in-polygon test using ray casting algorithm.
        // Simpler than the full Point2dCollection.PointIsInside - no tolerance checks,
        // just raw ray casting for speed in tight loops.
        //
        // FIXED v1.1.3.4: Corrected X-coordinate calculation - was using segment's X extent
        // instead of point's Y coordinate for intersection. This caused incorrect results
        // on vertical segments.
        private static bool PointIsInsideFast(IReadOnlyList<Point2d> verts, Point2d p)
        {
            bool inside = false;
            int n = verts.Count;

            // j trails i by one, so the first pass tests the closing edge from the last vertex
            // back to the first.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                // Check if the edge crosses the horizontal line at p.Y
                if ((verts[i].Y > p.Y) != (verts[j].Y > p.Y))
                {
                    // Calculate X-coordinate where edge crosses p.Y
                    // Correct formula: x = x1 + (y - y1) * (x2 - x1) / (y2 - y1)
                    if (p.X < (verts[j].X - verts[i].X) * (p.Y - verts[i].Y) / (verts[j].Y - verts[i].Y) + verts[i].X)
                    {
                        inside = !inside;
                    }
                }
            }

            return inside;
        }

        // ====================================================================
        // OPTIMIZED LINE SEGMENT INTERSECTION (v1.1.3.27):
        // Simplified to only check for actual crossing segments, not endpoints.
        // Endpoint-in-polygon checks are now handled by PointIsInsideFast.
        // This reduces edge cases where shared boundary points cause false positives.
        // ====================================================================
        private bool LineSegmentsIntersect(Point2d a1, Point2d a2, Point2d b1, Point2d b2)
        {
            // Calculate denominators for line intersection
            double denom = (a1.X - a2.X) * (b1.Y - b2.Y) - (a1.Y - a2.Y) * (b1.X - b2.X);

            // Parallel or collinear lines don't intersect properly for routing purposes
            if (Math.Abs(denom) < 1e-10)
                return false;

            // Calculate intersection parameters
            double t = ((a1.X - b1.X) * (b1.Y - b2.Y) - (a1.Y - b1.Y) * (b1.X - b2.X)) / denom;
            double u = -((a1.X - a2.X) * (a1.Y - b1.Y) - (a1.Y - a2.Y) * (a1.X - b1.X)) / denom;

            // Strict interior crossing only: both parameters must be strictly between 0 and 1
            // Use a small epsilon (0.001) to avoid false positives when segments just touch at vertices
            // This excludes endpoint touches which are handled by PointIsInsideFast
            double epsilon = 0.001;
            return (t > epsilon && t < 1.0 - epsilon && u > epsilon && u < 1.0 - epsilon);
        }

        // ====================================================================
        // GROUP ENDPOINTS BY PANEL GROUP
        // ====================================================================
        private Dictionary<int, List<StringEndpointData>> GroupEndpointsByPanelGroup(
            List<StringEndpointData> endpoints)
        {
            var grouped = new Dictionary<int, List<StringEndpointData>>();

            foreach (var ep in endpoints)
            {
                // Endpoints outside every group all land under key -1.
                int panelGroupIdx = FindContainingPanelGroup(ep.Position);
                if (!grouped.ContainsKey(panelGroupIdx))
                    grouped[panelGroupIdx] = new List<StringEndpointData>();

                grouped[panelGroupIdx].Add(ep);
            }

            return grouped;
        }

        // ====================================================================
        // FIND CONTAINING PANEL GROUP (for endpoint grouping)
        // ====================================================================
        private int FindContainingPanelGroup(Point2d point)
        {
            // Delegate to the spatially-optimized cached version
            // Returns panel group index or -1 for ineligible endpoints
            return FindContainingPanelGroupCached(point);
        }

        private Dictionary<int, Point2d> ComputeEntryPoints(
            Dictionary<int, List<StringEndpointData>> groupedEndpoints,
            Point2d inverterPt)
        {
            var entryPoints = new Dictionary<int, Point2d>();

            foreach (var kvp in groupedEndpoints)
            {
                int key = kvp.Key;
                var endpoints = kvp.Value;

                if (endpoints.Count == 0) continue;

                // Compute center of gravity
                double sumX = 0, sumY = 0;
                foreach (var ep in endpoints)
                { 
                    sumX += ep.Position.X;
                    sumY += ep.Position.Y; 
                }
                Point2d cog = new Point2d(sumX / endpoints.Count, sumY / endpoints.Count);

                // Determine the reference point and actual panel group index
                int panelGroupIndex = IsSubGroupKey(key) ? GetPanelGroupFromKey(key) : key;
                
                if (panelGroupIndex < 0 || panelGroupIndex >= mPanelGroupBoundaries.Count)
                {
                    // An unknown group keeps its centre of gravity as the entry, which need not
                    // lie on any boundary.
                    entryPoints[key] = cog; // fallback
                    continue;
                }

                var boundary = mPanelGroupBoundaries[panelGroupIndex];

                // For main group: entry = closest boundary point to inverter
                // For sub-group: entry = closest boundary point to thermal zone COG
                Point2d referencePt = IsSubGroupKey(key) ? cog : inverterPt;

                Point2d bestEntry = FindClosestPointOnBoundary(boundary, referencePt);
                entryPoints[key] = bestEntry;
            }

            return entryPoints;
        }

        // ====================================================================
        // REFINE ENTRY POINTS FROM SHARED TRUNK PATHS
        // ====================================================================
        // Refines entry points to land exactly on the panel group boundary and
        // truncates the trunk path so it doesn't run deep inside the group.
        // Strategy:
        // 1. Walk the path from its second vertex and find the first vertex within 200
        //    units of the boundary that has a clear path from its predecessor to the boundary.
        //    If none is found, sample points along each segment in the same way.
        // 2. Add an L-corner so the final approach is horizontal/vertical in the
        //    routing frame (no diagonals) when such a corner is clear.
        // 3. Entry point = the projection onto the boundary itself.
        // ====================================================================

        private void RefineEntryPointsFromPaths(
            Dictionary<int, List<Point2d>> sharedTrunkPaths,
            Dictionary<int, Point2d> entryPoints)
        {
            foreach (var kvp in sharedTrunkPaths)
            {
                int key = kvp.Key;
                List<Point2d> path = kvp.Value;

                if (path.Count < 2) continue;

                int panelGroupIndex = IsSubGroupKey(key) ? GetPanelGroupFromKey(key) : key;
                if (panelGroupIndex < 0 || panelGroupIndex >= mPanelGroupBoundaries.Count)
                    continue;

                var boundary = mPanelGroupBoundaries[panelGroupIndex];

                // Find the first point that is close enough to boundary for safe snapping
                // Must satisfy both (1) close to boundary AND (2) clear path to boundary
                int truncationIndex = -1;
                Point2d closestBoundaryPt = path[path.Count - 1]; // default

                // The search starts at the second vertex so the first vertex is never cut off and
                // a predecessor always exists.
                for (int i = 1; i < path.Count; i++)
                {
                    Point2d pt = path[i];
                    Point2d boundaryPt = FindClosestPointOnBoundary(boundary, pt);

                    // 200 units is the snapping reach; farther vertices are never snapped even if
                    // visible.
                    if (pt.GetDistanceTo(boundaryPt) < 200.0)
                    {
                        // Point is close to boundary, but check if there's a clear path
                        Point2d prevPt = path[i - 1];
                        // Visibility is tested from the previous vertex, since that vertex stays
                        // as the last kept point after truncation.
                        if (HasClearPath(prevPt, boundaryPt))
                        {
                            truncationIndex = i;
                            closestBoundaryPt = boundaryPt;
                            break;
                        }
                    }
                }

                // If no straightforward truncation point found, check along entire path
                // to find where it makes sense to connect to boundary
                if (truncationIndex < 0)
                {
                    // Try finding the nearest approach to boundary along the path
                    for (int i = 0; i < path.Count - 1; i++)
                    {
                        Point2d start = path[i];
                        Point2d end = path[i + 1];

                        // Check multiple potential connection points between these vertices
                        double segmentDist = start.GetDistanceTo(end);
                        // Sampling every 100 units with at least two samples; a 350-unit segment
                        // gets 3 samples at 1/3, 2/3 and 1.
                        int numSteps = Math.Max(2, (int)(segmentDist / 100));

                        for (int step = 1; step <= numSteps; step++)
                        {
                            double ratio = (double)step / numSteps;
                            Point2d testPt = new Point2d(
                                start.X + ratio * (end.X - start.X),
                                start.Y + ratio * (end.Y - start.Y)
                            );

                            Point2d boundaryPt = FindClosestPointOnBoundary(boundary, testPt);

                            if (testPt.GetDistanceTo(boundaryPt) < 200.0)
                            {
                                // Check path is clear from start to this point
                                Point2d prevPt = path[i];
                                if (HasClearPath(prevPt, boundaryPt))
                                {
                                    // Truncate path at this insertion point
                                    truncationIndex = i + 1;
                                    closestBoundaryPt = boundaryPt;
                                    break;
                                }
                            }
                        }

                        if (truncationIndex >= 0)
                            break;
                    }
                }

                // Truncate path to end near boundary point
                if (truncationIndex > 0 && truncationIndex < path.Count)
                {
                    path.RemoveRange(truncationIndex, path.Count - truncationIndex);

                    // Add an L-corner: perpendicular connection (H then V with 90° corner)
                    Point2d last = path[path.Count - 1];
                    
                    // CRITICAL FIX v1.1.3.36: Use local coords for corner generation
                    double angle = mCommonRoutingAngle ?? 0.0;
                    Point2d origin = mRoutingOrigin;
                    Point2d lLocal = WorldToLocal(last, origin, angle);
                    Point2d cLocal = WorldToLocal(closestBoundaryPt, origin, angle);

                    // Corners are only added when both local offsets exceed one unit; otherwise
                    // the approach is already close to square and the boundary point is joined
                    // directly.
                    if (Math.Abs(lLocal.X - cLocal.X) > 1.0 && Math.Abs(lLocal.Y - cLocal.Y) > 1.0)
                    {
                        // Two L-corner options in local frame:
                        var cornerA_L = new Point2d(cLocal.X, lLocal.Y);
                        var cornerB_L = new Point2d(lLocal.X, cLocal.Y);
                        
                        var cornerA = LocalToWorld(cornerA_L, origin, angle);
                        var cornerB = LocalToWorld(cornerB_L, origin, angle);

                        // Corner A runs along the local X of the boundary point first; corner B is
                        // only used when A is blocked. If both are blocked the last leg stays
                        // diagonal.
                        bool cornerAOk = HasClearPath(last, cornerA) && HasClearPath(cornerA, closestBoundaryPt);
                        bool cornerBOk = HasClearPath(last, cornerB) && HasClearPath(cornerB, closestBoundaryPt);

                        if (cornerAOk)
                            path.Add(cornerA);
                        else if (cornerBOk)
                            path.Add(cornerB);
                    }

                    path.Add(closestBoundaryPt);
                    entryPoints[key] = closestBoundaryPt;
                }
                else
                {
                    // No truncation or connection point found. If the boundary point nearest
                    // the second-to-last vertex is clearly closer than the last vertex and
                    // reachable, replace the last vertex with that boundary point.
                    Point2d prevPt = path[path.Count - 2];
                    Point2d cBoundary = FindClosestPointOnBoundary(boundary, prevPt);
                    double distToBoundary = prevPt.GetDistanceTo(cBoundary);
                    double distToLast = prevPt.GetDistanceTo(path[path.Count - 1]);

                    // The 10-unit margin keeps the last vertex when the boundary is only slightly
                    // closer.
                    if (distToBoundary < distToLast - 10.0 && HasClearPath(prevPt, cBoundary))
                    {
                        // Create perpendicular corner if needed (v1.1.3.19)
                        // CRITICAL FIX v1.1.3.36: Use local coords for corner generation
                        double angle = mCommonRoutingAngle ?? 0.0;
                        Point2d origin = mRoutingOrigin;
                        Point2d pLocal = WorldToLocal(prevPt, origin, angle);
                        Point2d bLocal = WorldToLocal(cBoundary, origin, angle);

                        if (Math.Abs(pLocal.X - bLocal.X) > 1.0 && Math.Abs(pLocal.Y - bLocal.Y) > 1.0)
                        {
                            var cornerA_L = new Point2d(bLocal.X, pLocal.Y);
                            var cornerB_L = new Point2d(pLocal.X, bLocal.Y);
                            
                            var cornerA = LocalToWorld(cornerA_L, origin, angle);
                            var cornerB = LocalToWorld(cornerB_L, origin, angle);

                            if (HasClearPath(prevPt, cornerA) && HasClearPath(cornerA, cBoundary))
                            {
                                path[path.Count - 1] = cornerA;
                                path.Add(cBoundary);
                            }
                            else if (HasClearPath(prevPt, cornerB) && HasClearPath(cornerB, cBoundary))
                            {
                                path[path.Count - 1] = cornerB;
                                path.Add(cBoundary);
                            }
                            else
                            {
                                // With both corners blocked the last vertex is replaced directly,
                                // leaving a diagonal approach.
                                path[path.Count - 1] = cBoundary;
                            }
                        }
                        else
                        {
                            path[path.Count - 1] = cBoundary;
                        }

                        entryPoints[key] = cBoundary;
                    }
                }
            }
        }

        // ====================================================================
        // GEOMETRY HELPER: FIND CLOSEST POINT ON BOUNDARY
        // ====================================================================
        // Projects a point onto the closest edge of a boundary polygon.
        // ====================================================================

        private Point2d FindClosestPointOnBoundary(
            IReadOnlyList<Point2d> boundary,
            Point2d targetPt)
        {
            // An empty boundary returns the target itself.
            Point2d closestPt = targetPt;
            double minDist = double.MaxValue;
            int n = boundary.Count;

            for (int i = 0; i < n; i++)
            {
                Point2d p1 = boundary[i];
                Point2d p2 = boundary[(i + 1) % n];

                // Check this edge
                Point2d pClosest = ClosestPointOnSegment(p1, p2, targetPt);
                double dist = pClosest.GetDistanceTo(targetPt);

                if (dist < minDist)
                {
                    minDist = dist;
                    closestPt = pClosest;
                }
            }

            return closestPt;
        }

        // ====================================================================
        // GEOMETRY HELPER: CLOSEST POINT ON SEGMENT
        // ====================================================================
        // Projects a point onto a segment, clamped to the segment's endpoints.
        // ====================================================================

        private Point2d ClosestPointOnSegment(Point2d p1, Point2d p2, Point2d pt)
        {
            double dx = p2.X - p1.X;
            double dy = p2.Y - p1.Y;
            double lengthSq = dx * dx + dy * dy;
            // A zero-length segment projects to its start.
            if (lengthSq < 1e-10)
                return p1;

            double t = ((pt.X - p1.X) * dx + (pt.Y - p1.Y) * dy) / lengthSq;
            // Clamping t to 0..1 keeps the result on the segment, not its extension.
            t = Math.Max(0.0, Math.Min(1.0, t));
            return new Point2d(p1.X + t * dx, p1.Y + t * dy);
        }

        // Total length of a polyline path
        private double ComputePathLength(List<Point2d> path)
        {
            double total = 0.0;
            for (int i = 0; i < path.Count - 1; i++)
                total += path[i].GetDistanceTo(path[i + 1]);
            return total;
        }
    }
}
