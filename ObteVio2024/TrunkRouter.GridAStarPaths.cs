/*
 * Finds orthogonal routes between two points that avoid blocked routing regions, using
 * IsInsideAnyBlockedRoutingRegion as the point test and HasClearPath as the segment test, both in
 * world coordinates. FindAngleAlignedPath works in a rotated local frame: it tests routes through
 * one, then two, waypoints offset from routing boundary vertices, and otherwise returns an
 * unchecked L-path. FindPathWithGridAStar runs a bend-penalised A* over a 96-unit grid and turns
 * the cell chain into a world polyline. If A* fails, it tries the two L-paths, then
 * FindBoundaryAvoidancePath, then records a warning and returns an obstructed L-path. The
 * reconstruction helpers walk a cameFrom map back from the goal and keep only the cells where the
 * direction changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    public partial class TrunkRouter
    {
        /// <summary>
        /// Returns points in the local frame defined by origin and angle, so the caller must
        /// convert them back. The result is never null, because the last tier always builds a
        /// three-point list.
        /// </summary>
        private List<Point2d> FindAngleAlignedPath(Point2d startLocal, Point2d endLocal, Point2d origin, double angle)
        {
            // Local waypoints are in array/local coordinates. Obstacle checks must test
            // world coordinates. Comparing local points directly to world obstacles allows paths
            // inside/through panel groups.
            bool IsLocalPathClear(Point2d aLocal, Point2d bLocal)
            {
                // Both ends are converted on every call. The same segment may be converted and
                // checked several times across the candidate loops below.
                Point2d aWorld = LocalToWorld(aLocal, origin, angle);
                Point2d bWorld = LocalToWorld(bLocal, origin, angle);
                return HasClearPath(aWorld, bWorld);
            }

            // Sums the Euclidean segment lengths. An empty or one-point list gives 0, because the
            // loop bound path.Count - 1 is then -1 or 0.
            double PathLengthLocal(List<Point2d> path)
            {
                double len = 0.0;
                for (int i = 0; i < path.Count - 1; i++)
                    len += path[i].GetDistanceTo(path[i + 1]);
                return len;
            }

            List<Point2d> verticalWaypoints = new List<Point2d>();
            // The offset used to place waypoints around each vertex. It is also the minimum
            // separation of a waypoint pair in the two-waypoint search.
            double gridSpacing = 48.0;

            // Generate obstacle-avoidance waypoints around every routing boundary vertex.
            foreach (IReadOnlyList<Point2d> list in EnumerateRoutingBoundaryVertices())
            {
                int count = list.Count;
                for (int i = 0; i < count; i++)
                {
                    Point2d p = list[i];
                    // Vertices are converted to local coordinates so that the four offsets run
                    // along the local axes. For example, a vertex at local (100,200) yields
                    // (148,200), (52,200), (100,248) and (100,152).
                    Point2d localP = WorldToLocal(p, origin, angle);

                    verticalWaypoints.Add(new Point2d(localP.X + gridSpacing, localP.Y));
                    verticalWaypoints.Add(new Point2d(localP.X - gridSpacing, localP.Y));
                    verticalWaypoints.Add(new Point2d(localP.X, localP.Y + gridSpacing));
                    verticalWaypoints.Add(new Point2d(localP.X, localP.Y - gridSpacing));
                }
            }

            // Waypoints farther from the midpoint than twice the start-end distance are dropped.
            // For example, start (0,0) and end (300,400) give a radius of 1000 around (150,200).
            // If start equals end, the radius is 0 and only a waypoint exactly at the midpoint
            // survives.
            double estimatedPathLength = startLocal.GetDistanceTo(endLocal) * 2;
            Point2d midPoint = new Point2d((startLocal.X + endLocal.X) / 2, (startLocal.Y + endLocal.Y) / 2);

            List<Point2d> filtered = new List<Point2d>();
            foreach (Point2d wp in verticalWaypoints)
            {
                if (wp.GetDistanceTo(midPoint) <= estimatedPathLength)
                {
                    Point2d localWp = wp; // verticalWaypoints are already local
                    Point2d worldWp = LocalToWorld(localWp, origin, angle);
                    // The region test takes world coordinates, so the local waypoint is converted
                    // first.
                    if (!IsInsideAnyBlockedRoutingRegion(worldWp))
                    {
                        filtered.Add(wp);
                    }
                }
            }
            verticalWaypoints = filtered;

            // Keep the historical X-first pivots only as fallback candidates. They are still verified
            // in world coordinates before being accepted.
            verticalWaypoints.Add(new Point2d(startLocal.X, endLocal.Y));
            verticalWaypoints.Add(new Point2d(endLocal.X, startLocal.Y));

            Point2d? bestVertical = null;
            double bestCost = double.MaxValue;
            foreach (Point2d wp in verticalWaypoints)
            {
                // Case one applies when the waypoint lies within 1 unit of end's X or Y, so wp to
                // end is one straight leg. start reaches wp through either corner,
                // horizontal-first here and vertical-first at the second corner1.
                if (Math.Abs(wp.X - endLocal.X) < 1.0 || Math.Abs(wp.Y - endLocal.Y) < 1.0)
                {
                    Point2d corner1 = new Point2d(wp.X, startLocal.Y);
                    if (IsLocalPathClear(startLocal, corner1) && IsLocalPathClear(corner1, wp) && IsLocalPathClear(wp, endLocal))
                    {
                        // Cost is the Manhattan distance start to wp plus wp to end, which equals
                        // the length of the axis-aligned route. For example, start (0,0), wp
                        // (100,50) and end (100,300) cost 150 + 250 = 400.
                        double cost = Math.Abs(startLocal.X - wp.X) + Math.Abs(startLocal.Y - wp.Y) +
                                      Math.Abs(wp.X - endLocal.X) + Math.Abs(wp.Y - endLocal.Y);
                        // The strict < keeps the first waypoint found on a tie. A waypoint aligned
                        // with both start and end can be scored in both cases, and only its lower
                        // cost counts.
                        if (cost < bestCost)
                        {
                            bestCost = cost;
                            bestVertical = wp;
                        }
                    }

                    corner1 = new Point2d(startLocal.X, wp.Y);
                    if (IsLocalPathClear(startLocal, corner1) && IsLocalPathClear(corner1, wp) && IsLocalPathClear(wp, endLocal))
                    {
                        double cost = Math.Abs(startLocal.X - wp.X) + Math.Abs(startLocal.Y - wp.Y) +
                                      Math.Abs(wp.X - endLocal.X) + Math.Abs(wp.Y - endLocal.Y);
                        if (cost < bestCost)
                        {
                            bestCost = cost;
                            bestVertical = wp;
                        }
                    }
                }

                // Case two applies when the waypoint lies within 1 unit of start's X or Y. start
                // to wp is then one leg, and wp reaches end through corner2, horizontal-first then
                // vertical-first.
                if (Math.Abs(startLocal.X - wp.X) < 1.0 || Math.Abs(startLocal.Y - wp.Y) < 1.0)
                {
                    if (IsLocalPathClear(startLocal, wp))
                    {
                        Point2d corner2 = new Point2d(endLocal.X, wp.Y);
                        if (IsLocalPathClear(wp, corner2) && IsLocalPathClear(corner2, endLocal))
                        {
                            double cost = Math.Abs(startLocal.X - wp.X) + Math.Abs(startLocal.Y - wp.Y) +
                                          Math.Abs(wp.X - endLocal.X) + Math.Abs(wp.Y - endLocal.Y);
                            if (cost < bestCost)
                            {
                                bestCost = cost;
                                bestVertical = wp;
                            }
                        }

                        corner2 = new Point2d(wp.X, endLocal.Y);
                        if (IsLocalPathClear(wp, corner2) && IsLocalPathClear(corner2, endLocal))
                        {
                            double cost = Math.Abs(startLocal.X - wp.X) + Math.Abs(startLocal.Y - wp.Y) +
                                          Math.Abs(wp.X - endLocal.X) + Math.Abs(wp.Y - endLocal.Y);
                            if (cost < bestCost)
                            {
                                bestCost = cost;
                                bestVertical = wp;
                            }
                        }
                    }
                }
            }

            // Only the winning waypoint is kept, not the corner that passed, so the path is
            // rebuilt here. The choice of layout depends only on whether the waypoint is aligned
            // with start, and corners are re-tested in world coordinates.
            if (bestVertical.HasValue)
            {
                List<Point2d> mainPath = new List<Point2d> { startLocal };

                // Start-aligned layout: start, wp, corner, end. The end-row corner is preferred,
                // and the other corner is used whenever the preferred one fails HasClearPath.
                if (Math.Abs(startLocal.X - bestVertical.Value.X) < 1.0 || Math.Abs(startLocal.Y - bestVertical.Value.Y) < 1.0)
                {
                    mainPath.Add(bestVertical.Value);
                    Point2d corner = new Point2d(endLocal.X, bestVertical.Value.Y);
                    Point2d usedCorner = new Point2d(bestVertical.Value.X, endLocal.Y);
                    Point2d cW = LocalToWorld(corner, origin, angle);
                    Point2d vWorld = LocalToWorld(bestVertical.Value, origin, angle);
                    Point2d endW = LocalToWorld(endLocal, origin, angle);
                    if (HasClearPath(vWorld, cW) && HasClearPath(cW, endW))
                        mainPath.Add(corner);
                    else
                        mainPath.Add(usedCorner);
                }
                else
                {
                    // Other layout: start, corner, wp, end. The corner on start's row is preferred
                    // when both of its legs test clear.
                    Point2d corner = new Point2d(bestVertical.Value.X, startLocal.Y);
                    Point2d usedCorner = new Point2d(startLocal.X, bestVertical.Value.Y);
                    Point2d cW = LocalToWorld(corner, origin, angle);
                    Point2d sW = LocalToWorld(startLocal, origin, angle);
                    Point2d vW = LocalToWorld(bestVertical.Value, origin, angle);
                    if (HasClearPath(sW, cW) && HasClearPath(cW, vW))
                        mainPath.Add(corner);
                    else
                        mainPath.Add(usedCorner);
                    mainPath.Add(bestVertical.Value);
                }

                mainPath.Add(endLocal);
                return mainPath;
            }

            // Second tier, searching pairs of waypoints. Each pair gives up to four routes start,
            // corner, wp1, wp2, corner, end. The best is chosen by Euclidean length, not by the
            // Manhattan cost used above. The work grows with the square of the waypoint count.
            List<Point2d> bestPath = null;
            double bestPathLength = double.MaxValue;

            foreach (Point2d wp1 in verticalWaypoints)
            {
                foreach (Point2d wp2 in verticalWaypoints)
                {
                    // Skips a waypoint paired with itself and any pair closer than 48 units.
                    if (wp1.GetDistanceTo(wp2) < gridSpacing)
                        continue;

                    // Only pairs sharing an X or a Y within 1 unit pass, so wp1 to wp2 is a single
                    // axis-aligned leg.
                    if (Math.Abs(wp1.X - wp2.X) > 1.0 && Math.Abs(wp1.Y - wp2.Y) > 1.0)
                        continue;

                    // cornerA and cornerB join start to wp1 horizontal-first and vertical-first.
                    // cornerC and cornerD join wp2 to end the same two ways.
                    Point2d cornerA = new Point2d(wp1.X, startLocal.Y);
                    Point2d cornerB = new Point2d(startLocal.X, wp1.Y);
                    Point2d cornerC = new Point2d(endLocal.X, wp2.Y);
                    Point2d cornerD = new Point2d(wp2.X, endLocal.Y);

                    if (IsLocalPathClear(startLocal, cornerA) && IsLocalPathClear(cornerA, wp1) && IsLocalPathClear(wp1, wp2))
                    {
                        if (IsLocalPathClear(wp2, cornerC) && IsLocalPathClear(cornerC, endLocal))
                        {
                            List<Point2d> p = new List<Point2d> { startLocal, cornerA, wp1, wp2, cornerC, endLocal };
                            double len = PathLengthLocal(p);
                            if (len < bestPathLength) { bestPathLength = len; bestPath = p; }
                        }

                        if (IsLocalPathClear(wp2, cornerD) && IsLocalPathClear(cornerD, endLocal))
                        {
                            List<Point2d> p = new List<Point2d> { startLocal, cornerA, wp1, wp2, cornerD, endLocal };
                            double len = PathLengthLocal(p);
                            if (len < bestPathLength) { bestPathLength = len; bestPath = p; }
                        }
                    }

                    if (IsLocalPathClear(startLocal, cornerB) && IsLocalPathClear(cornerB, wp1) && IsLocalPathClear(wp1, wp2))
                    {
                        if (IsLocalPathClear(wp2, cornerC) && IsLocalPathClear(cornerC, endLocal))
                        {
                            List<Point2d> p = new List<Point2d> { startLocal, cornerB, wp1, wp2, cornerC, endLocal };
                            double len = PathLengthLocal(p);
                            if (len < bestPathLength) { bestPathLength = len; bestPath = p; }
                        }

                        if (IsLocalPathClear(wp2, cornerD) && IsLocalPathClear(cornerD, endLocal))
                        {
                            List<Point2d> p = new List<Point2d> { startLocal, cornerB, wp1, wp2, cornerD, endLocal };
                            double len = PathLengthLocal(p);
                            if (len < bestPathLength) { bestPathLength = len; bestPath = p; }
                        }
                    }
                }
            }

            if (bestPath != null)
                return bestPath;

            // Last resort: an X-first L-path with no clearance check. It is only logged, and
            // unlike the grid search it adds nothing to ObstructedPathWarnings.
            LogMaster("    WARNING: No clear angle-aligned path found, using obstructed L-path\n");
            List<Point2d> fallback = new List<Point2d> { startLocal };
            Point2d cornerPoint = new Point2d(endLocal.X, startLocal.Y);
            fallback.Add(cornerPoint);
            fallback.Add(endLocal);
            return fallback;
        }

        /// <summary>
        /// Works in world coordinates and never returns null. Every branch returns a list that
        /// starts at start and ends at end.
        /// </summary>
        private List<Point2d> FindPathWithGridAStar(Point2d start, Point2d end)
        {
            double gridSize = 96.0;
            // Manhattan distance. The log divides it by 12 to report feet, so 7200 units shows as
            // 600ft, and anything over 6000 skips the grid search.
            double directDistance = Math.Abs(start.X - end.X) + Math.Abs(start.Y - end.Y);
            if (directDistance > 6000.0) // 500ft threshold
            {
                LogMaster($"  A* skipped (distance {directDistance/12:F0}ft > 500ft threshold) - using L-path\n");
                Point2d cornerFallback = new Point2d(end.X, start.Y);
                if (HasClearPath(start, cornerFallback) && HasClearPath(cornerFallback, end))
                    return new List<Point2d> { start, cornerFallback, end };
                cornerFallback = new Point2d(start.X, end.Y);
                if (HasClearPath(start, cornerFallback) && HasClearPath(cornerFallback, end))
                    return new List<Point2d> { start, cornerFallback, end };
                // If neither L is clear, the X-first L is returned unchecked, and no warning is
                // recorded on this branch.
                return new List<Point2d> { start, new Point2d(end.X, start.Y), end };
            }

            LogMaster($"  A* GRID FALLBACK: ({start.X:F1},{start.Y:F1}) -> ({end.X:F1},{end.Y:F1})\n");

            // Use bounding box but prefer nearby paths
            double minX = Math.Min(start.X, end.X) - 1000;
            double maxX = Math.Max(start.X, end.X);
            double minY = Math.Min(start.Y, end.Y) - 1000;
            double maxY = Math.Max(start.Y, end.Y);

            // Points snap to the nearest cell. For example, start.X - minX = 1000 gives 1000/96 ≈
            // 10.42, so cell 10 at 960, 40 units off. ReconstructAndSimplifyPathOptimized later
            // bridges that gap with orthogonal legs.
            int startGridX = (int)Math.Round((start.X - minX) / gridSize);
            int startGridY = (int)Math.Round((start.Y - minY) / gridSize);
            int endGridX = (int)Math.Round((end.X - minX) / gridSize);
            int endGridY = (int)Math.Round((end.Y - minY) / gridSize);

            // Cache blocked cells to avoid repeated DWG queries
            var blockedCache = new Dictionary<(int, int), bool>();
            // A cell is blocked if its centre or any of the four points offset by ±48 falls in a
            // blocked region. The result is cached, so each cell costs at most five region
            // queries.
            bool IsBlockedCell(int gx, int gy)
            {
                var key = (gx, gy);
                if (blockedCache.TryGetValue(key, out bool cached))
                    return cached;

                double wx = gx * gridSize + minX;
                double wy = gy * gridSize + minY;

                bool blocked = IsInsideAnyBlockedRoutingRegion(new Point2d(wx, wy));
                // Also check nearby points in the cell
                if (!blocked)
                {
                    double hg = gridSize / 2.0;
                    blocked = IsInsideAnyBlockedRoutingRegion(new Point2d(wx - hg, wy - hg)) ||
                              IsInsideAnyBlockedRoutingRegion(new Point2d(wx + hg, wy - hg)) ||
                              IsInsideAnyBlockedRoutingRegion(new Point2d(wx - hg, wy + hg)) ||
                              IsInsideAnyBlockedRoutingRegion(new Point2d(wx + hg, wy + hg));
                }

                blockedCache[key] = blocked;
                return blocked;
            }

            // A move needs an unblocked target cell and a clear segment between the two cell
            // centres. The source cell is not re-tested, so a blocked start cell can still be
            // expanded.
            bool CanMoveToCell(int fromX, int fromY, int toX, int toY)
            {
                if (IsBlockedCell(toX, toY))
                    return false;

                // Check if path between cells is clear
                Point2d fromPt = new Point2d(fromX * gridSize + minX, fromY * gridSize + minY);
                Point2d toPt = new Point2d(toX * gridSize + minX, toY * gridSize + minY);
                return HasClearPath(fromPt, toPt);
            }

            // Queue entries carry priority, cell and direction of arrival. inQueue marks open
            // cells, and a dequeued cell not in it is skipped as stale. When a queued cell's
            // gScore improves, no new entry is added, so it is popped with its older priority and
            // direction.
            var pq = new SimplePriorityQueue(1024);
            var cameFrom = new Dictionary<(int, int), (int, int)>();
            var gScore = new Dictionary<(int, int), double>();
            var lastDir = new Dictionary<(int, int), int>();
            var inQueue = new HashSet<(int, int)>();

            var startNode = (startGridX, startGridY);
            gScore[startNode] = 0;
            lastDir[startNode] = -1;
            // Manhattan distance in cells. It never exceeds the true remaining cost, because every
            // step costs at least 1. The local function may be called before its declaration.
            double h0 = Heuristic(startGridX, startGridY, endGridX, endGridY);
            pq.Enqueue(h0, startGridX, startGridY, -1);
            inQueue.Add(startNode);

            // Direction index i means 0 = +X, 1 = +Y, 2 = -X and 3 = -Y. The start entry carries
            // -1, so the first move pays no bend penalty.
            int[] dx = { 1, 0, -1, 0 };
            int[] dy = { 0, 1, 0, -1 };

            // The cap counts every dequeue, including stale entries skipped below.
            int maxIterations = 50000;
            int iterations = 0;

            double Heuristic(int cx, int cy, int gx, int gy)
            {
                return Math.Abs(cx - gx) + Math.Abs(cy - gy);
            }

            while (pq.Count > 0 && iterations < maxIterations)
            {
                iterations++;
                var (_, cx, cy, curDir) = pq.Dequeue();
                var current = (cx, cy);
                if (!inQueue.Contains(current)) continue;
                inQueue.Remove(current);

                // The goal is tested on dequeue, not on enqueue, so it is accepted only once it is
                // the best entry in the queue.
                if (cx == endGridX && cy == endGridY)
                {
                    var path = ReconstructAndSimplifyPathOptimized(cameFrom, endGridX, endGridY,
                        start, end, gridSize, minX, minY);
                    LogMaster($"    A* found path with {path.Count} points in {iterations} iterations\n");
                    return path;
                }

                for (int i = 0; i < 4; i++)
                {
                    int nx = cx + dx[i], ny = cy + dy[i];
                    var neighbor = (nx, ny);

                    if (!CanMoveToCell(cx, cy, nx, ny)) continue;

                    // A turn costs as much as 500 steps. For example, 40 steps with 2 turns cost
                    // 1040, while 300 steps with 1 turn cost 800, so the search strongly favours
                    // fewer bends.
                    double bendPenalty = 0.0;
                    if (curDir >= 0 && curDir != i)
                        bendPenalty = 500.0;

                    double tentativeG = gScore[current] + 1.0 + bendPenalty;
                    // A neighbour already expanded can be reopened here if a cheaper route to it
                    // appears, because it is no longer in inQueue.
                    if (!gScore.ContainsKey(neighbor) || tentativeG < gScore[neighbor])
                    {
                        cameFrom[neighbor] = current;
                        gScore[neighbor] = tentativeG;
                        lastDir[neighbor] = i;
                        double f = tentativeG + Heuristic(nx, ny, endGridX, endGridY);
                        if (!inQueue.Contains(neighbor))
                        {
                            pq.Enqueue(f, nx, ny, i);
                            inQueue.Add(neighbor);
                        }
                    }
                }
            }

            // Reached when the queue empties or the cap is hit. The X-first L is tried before the
            // Y-first L.
            LogMaster($"    A* FAILED after {iterations} iterations - using L-path fallback\n");

            // Try simple L-paths as fallback
            Point2d corner1 = new Point2d(end.X, start.Y);
            bool l1Clear = HasClearPath(start, corner1) && HasClearPath(corner1, end);

            Point2d corner2 = new Point2d(start.X, end.Y);
            bool l2Clear = HasClearPath(start, corner2) && HasClearPath(corner2, end);

            if (l1Clear)
                return new List<Point2d> { start, corner1, end };
            if (l2Clear)
                return new List<Point2d> { start, corner2, end };

            // TIER 2: Try boundary avoidance with deeper search
            var boundaryPath = FindBoundaryAvoidancePath(start, end);
            if (boundaryPath != null && boundaryPath.Count >= 2)
            {
                LogMaster($"    Boundary avoidance path found with {boundaryPath.Count} points\n");
                return boundaryPath;
            }

            // TIER 3: Return obstructed path as last resort (with warning)
            string warning = $"Path from ({start.X:F0},{start.Y:F0}) to ({end.X:F0},{end.Y:F0}) crosses panel groups";
            ObstructedPathWarnings.Add(warning);
            LogMaster($"    WARNING: No clear path found, using obstructed L-path\n");
            return new List<Point2d> { start, corner1, end };
        }

        /// <summary>
        /// World-coordinate search through waypoints 60 units out from each routing boundary
        /// vertex, dropping those inside blocked regions. Any clear one-waypoint route wins over
        /// all two-waypoint routes, each tier keeping its lowest ComputePathLength. Returns null
        /// when no route works.
        /// </summary>
        private List<Point2d> FindBoundaryAvoidancePath(Point2d start, Point2d end)
        {
            double offset = 60.0; // 60" margin from routing boundary vertices
            // Collect waypoints from the routing boundary vertices
            List<Point2d> mlineWaypoints = new List<Point2d>();
            foreach (IReadOnlyList<Point2d> list in EnumerateRoutingBoundaryVertices())
            {
                int count = list.Count;
                for (int j = 0; j < count; j++)
                {
                    Point2d p = list[j];
                    mlineWaypoints.Add(new Point2d(p.X - offset, p.Y));
                    mlineWaypoints.Add(new Point2d(p.X + offset, p.Y));
                    mlineWaypoints.Add(new Point2d(p.X, p.Y - offset));
                    mlineWaypoints.Add(new Point2d(p.X, p.Y + offset));
                }
            }
            // Filter out waypoints inside any blocked routing region
            mlineWaypoints = mlineWaypoints
                .Where(wp => !IsInsideAnyBlockedRoutingRegion(wp))
                .ToList();
            
            // Try simple L-path through one waypoint
            List<Point2d> bestMlinePath = null;
            double bestMlineLength = double.MaxValue;
            
            foreach (var wp in mlineWaypoints)
            {
                // Each leg must be a clear straight or L-shaped route from CreateClearLPath, or
                // this waypoint is skipped.
                var pathToWp = CreateClearLPath(start, wp);
                if (pathToWp == null) continue;
                
                var pathFromWp = CreateClearLPath(wp, end);
                if (pathFromWp == null) continue;
                
                var fullPath = new List<Point2d>();
                fullPath.AddRange(pathToWp);
                // Starts at index 1 because pathFromWp begins with wp, which already ends
                // pathToWp.
                for (int i = 1; i < pathFromWp.Count; i++)
                    fullPath.Add(pathFromWp[i]);
                
                double len = ComputePathLength(fullPath);
                if (len < bestMlineLength)
                {
                    bestMlineLength = len;
                    bestMlinePath = fullPath;
                }
            }
            
            if (bestMlinePath != null)
                return bestMlinePath;
            
            // Try path through two waypoints
            for (int i = 0; i < Math.Min(mlineWaypoints.Count, 50); i++)
            {
                var wp1 = mlineWaypoints[i];
                var pathToWp1 = CreateClearLPath(start, wp1);
                if (pathToWp1 == null) continue;
                
                for (int j = 0; j < Math.Min(mlineWaypoints.Count, 50); j++)
                {
                    if (i == j) continue;
                    var wp2 = mlineWaypoints[j];
                    var pathW1toW2 = CreateClearLPath(wp1, wp2);
                    if (pathW1toW2 == null) continue;
                    
                    var pathFromWp2 = CreateClearLPath(wp2, end);
                    if (pathFromWp2 == null) continue;
                    
                    var fullPath = new List<Point2d>();
                    fullPath.AddRange(pathToWp1);
                    for (int k = 1; k < pathW1toW2.Count; k++)
                        fullPath.Add(pathW1toW2[k]);
                    for (int k = 1; k < pathFromWp2.Count; k++)
                        fullPath.Add(pathFromWp2[k]);
                    
                    double len = ComputePathLength(fullPath);
                    if (len < bestMlineLength)
                    {
                        bestMlineLength = len;
                        bestMlinePath = fullPath;
                    }
                }
            }
            
            return bestMlinePath;
        }

        /// <summary>
        /// Returns a clear axis-aligned route of two or three points, or null. Points within 1 unit
        /// of sharing X or Y count as aligned. For example, (0,0) to (0.5,100) returns the single
        /// direct segment.
        /// </summary>
        private List<Point2d> CreateClearLPath(Point2d start, Point2d end)
        {
            // Check if both directions are clear
            if (Math.Abs(start.X - end.X) < 1.0 || Math.Abs(start.Y - end.Y) < 1.0)
            {
                // Direct line
                if (HasClearPath(start, end))
                    return new List<Point2d> { start, end };
                return null;
            }

            // Try X-first
            Point2d xFirst = new Point2d(end.X, start.Y);
            if (HasClearPath(start, xFirst) && HasClearPath(xFirst, end))
                return new List<Point2d> { start, xFirst, end };

            // Try Y-first
            Point2d yFirst = new Point2d(start.X, end.Y);
            if (HasClearPath(start, yFirst) && HasClearPath(yFirst, end))
                return new List<Point2d> { start, yFirst, end };

            return null;
        }

        /// <summary>
        /// Walks cameFrom from the goal cell back to the start cell, which has no entry, then
        /// reverses the chain. Cells map to world as index × gridSize + min, the same formula
        /// IsBlockedCell uses. If the goal is the start cell, the chain has one cell and the second
        /// leg to it adds nothing.
        /// </summary>
        private List<Point2d> ReconstructAndSimplifyPathOptimized(
            Dictionary<(int, int), (int, int)> cameFrom,
            int goalX, int goalY,
            Point2d actualStart, Point2d actualEnd,
            double gridSize, double minX, double minY)
        {
            var gridPath = new List<(int, int)>();
            var current = (goalX, goalY);
            while (cameFrom.ContainsKey(current))
            {
                gridPath.Add(current);
                current = cameFrom[current];
            }
            gridPath.Add(current);
            gridPath.Reverse();

            var realPath = new List<Point2d>();
            // The real start and end are joined to the snapped first and last cells by
            // orthogonal legs, so the whole route stays axis-aligned.
            realPath.Add(actualStart);
            AppendOrthogonalLeg(realPath, new Point2d(
                gridPath[0].Item1 * gridSize + minX,
                gridPath[0].Item2 * gridSize + minY));

            // Simplify: only keep direction changes
            for (int i = 1; i < gridPath.Count - 1; i++)
            {
                // Compares the step into cell i with the step out of it, and keeps the cell only
                // where they differ. For example, in (10,10), (11,10), (11,11) the middle cell has
                // in-step (1,0) and out-step (0,1), so it is kept.
                var prevDirX = gridPath[i].Item1 - gridPath[i - 1].Item1;
                var prevDirY = gridPath[i].Item2 - gridPath[i - 1].Item2;
                var nextDirX = gridPath[i + 1].Item1 - gridPath[i].Item1;
                var nextDirY = gridPath[i + 1].Item2 - gridPath[i].Item2;

                if (prevDirX != nextDirX || prevDirY != nextDirY)
                {
                    realPath.Add(new Point2d(
                        gridPath[i].Item1 * gridSize + minX,
                        gridPath[i].Item2 * gridSize + minY));
                }
            }

            AppendOrthogonalLeg(realPath, new Point2d(
                gridPath[gridPath.Count - 1].Item1 * gridSize + minX,
                gridPath[gridPath.Count - 1].Item2 * gridSize + minY));
            AppendOrthogonalLeg(realPath, actualEnd);
            return realPath;
        }

        /// <summary>
        /// Appends to, inserting one corner when neither coordinate matches. The path must be
        /// non-empty. Coordinates within 1e-9 count as equal, and a point equal to the last one is
        /// not added.
        /// </summary>
        private void AppendOrthogonalLeg(List<Point2d> path, Point2d to)
        {
            Point2d from = path[path.Count - 1];
            bool sameX = Math.Abs(from.X - to.X) < 1e-9;
            bool sameY = Math.Abs(from.Y - to.Y) < 1e-9;
            if (sameX && sameY)
                return;
            if (!sameX && !sameY)
            {
                // The X-first corner is kept only if both of its legs are clear. Otherwise the
                // Y-first corner is used without a further test.
                Point2d c = new Point2d(to.X, from.Y);
                if (!(HasClearPath(from, c) && HasClearPath(c, to)))
                    c = new Point2d(from.X, to.Y);
                path.Add(c);
            }
            path.Add(to);
        }

        /// <summary>
        /// Same walk and simplification, but cells are mapped by the caller's toWorld. actualStart
        /// and actualEnd are joined straight to the first and last kept points, so those legs may
        /// be diagonal.
        /// </summary>
        private List<Point2d> ReconstructAndSimplifyPath(
            Dictionary<(int, int), (int, int)> cameFrom,
            (int, int) goal,
            Point2d actualStart, Point2d actualEnd,
            Func<(int, int), Point2d> toWorld)
        {
            var gridPath = new List<(int, int)>();
            var current = goal;
            while (cameFrom.ContainsKey(current))
            {
                gridPath.Add(current);
                current = cameFrom[current];
            }
            gridPath.Add(current);
            gridPath.Reverse();

            var realPath = new List<Point2d>();
            realPath.Add(actualStart);

            for (int i = 1; i < gridPath.Count - 1; i++)
            {
                var prevDirX = gridPath[i].Item1 - gridPath[i - 1].Item1;
                var prevDirY = gridPath[i].Item2 - gridPath[i - 1].Item2;
                var nextDirX = gridPath[i + 1].Item1 - gridPath[i].Item1;
                var nextDirY = gridPath[i + 1].Item2 - gridPath[i].Item2;

                if (prevDirX != nextDirX || prevDirY != nextDirY)
                    realPath.Add(toWorld(gridPath[i]));
            }

            realPath.Add(actualEnd);
            return realPath;
        }

        /// <summary>
        /// Sum of Euclidean segment lengths, which is 0 for fewer than two points.
        /// </summary>
        private double PathLength(List<Point2d> path)
        {
            double len = 0;
            for (int i = 0; i < path.Count - 1; i++)
                len += path[i].GetDistanceTo(path[i + 1]);
            return len;
        }

        /// <summary>
        /// Like ReconstructAndSimplifyPath, but a cell maps to index × gridSize with no origin
        /// offset, so cameFrom must hold cells indexed from the world origin. Start and end are
        /// joined directly to the turn points, and those joins may be diagonal.
        /// </summary>
        private List<Point2d> ReconstructOrthogonalPath(Dictionary<(int, int), (int, int)> cameFrom,
            (int, int) goal, Point2d actualStart, Point2d actualEnd, double gridSize)
        {
            // Reconstruct grid path
            var gridPath = new List<(int, int)>();
            var current = goal;
            while (cameFrom.ContainsKey(current))
            {
                gridPath.Add(current);
                current = cameFrom[current];
            }
            gridPath.Add(current);
            gridPath.Reverse();

            // Start with the actual start point
            var realPath = new List<Point2d>();
            realPath.Add(actualStart);

            // Add intermediate waypoints (direction changes only)
            for (int i = 1; i < gridPath.Count - 1; i++)
            {
                var prevDirX = gridPath[i].Item1 - gridPath[i - 1].Item1;
                var prevDirY = gridPath[i].Item2 - gridPath[i - 1].Item2;
                var nextDirX = gridPath[i + 1].Item1 - gridPath[i].Item1;
                var nextDirY = gridPath[i + 1].Item2 - gridPath[i].Item2;

                if (prevDirX != nextDirX || prevDirY != nextDirY)
                {
                    realPath.Add(new Point2d(gridPath[i].Item1 * gridSize, gridPath[i].Item2 * gridSize));
                }
            }

            // End with the actual end point
            realPath.Add(actualEnd);

            return realPath;
        }
    }
}
