using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ILGPU;
using ILGPU.Runtime;
using ObteVio;

namespace ObteVio
{
    public partial class TrunkRouter
    {
        /// <summary>
        /// Pass 1.5: Parallel first-segment bundling.
        /// After A* generates paths, consolidates parallel first segments from the
        /// inverter hub into shared fork/join points. This captures part of the
        /// "Dry Bundle" consolidation benefit within the single-pass architecture:
        ///
        /// BEFORE: 3 separate 1k parallel trunks from inverter hub, each with own first segment
        /// AFTER:  1 trunk goes direct, other 2 fork off the first's first segment
        ///
        /// This is a MAX operation (same length total) but creates PhysicalJunctions
        /// where trunks actually share geometry, enabling the COG conductor recipe
        /// to bundle the shared segments into dry bundles.
        /// </summary>
        private void BundleParallelFirstSegments(
            Dictionary<int, List<Point2d>> paths,
            List<int> pathKeys,
            bool isHorizontal,
            StringBuilder logBuilder)
        {
            if (pathKeys.Count < 2)
                return;

            // Every path is taken to start at the same hub, so path zero's first point stands for
            // all of them; a path with no points here throws.
            var hub = paths[pathKeys[0]][0]; // All paths share the same inverter hub

            // Sort paths by their first waypoint coordinate
            var sorted = pathKeys
                .Where(k => paths[k].Count >= 2)
                .Select(k => new { Key = k, Path = paths[k], Dist = isHorizontal ? paths[k][1].X - hub.X : paths[k][1].Y - hub.Y })
                .OrderBy(p => Math.Abs(p.Dist)) // Order by distance from hub (closest first)
                .ToList();

            // Paths with fewer than two points were filtered out, so fewer than two usable first
            // legs means nothing can be bundled.
            if (sorted.Count < 2)
                return;

            // Determine direction (positive = East/North, negative = West/South)
            bool isPositiveDir = sorted.Average(p => p.Dist) > 0;
            // The direction comes from the average offset, so a trunk whose first waypoint lies on
            // the other side of the hub never passes the between-test below and stays unbundled.
            int bundledCount = 0;

            // Skip the closest trunk — it remains direct with its own first segment
            for (int i = 1; i < sorted.Count; i++)
            {
                // Only trunks farther from the hub than at least one other are rewritten;
                // sorted[0] always keeps its own first leg.
                var current = sorted[i];
                var currentPath = current.Path;
                var currentFirst = currentPath[1]; // The path's first waypoint

                // Find consolidation points from trunks CLOSER to the hub
                var bundlePoints = new List<Point2d>();
                // Only trunks already earlier in the distance order are candidates, so a fork
                // point always lies nearer the hub than the trunk that uses it.
                for (int j = 0; j < i; j++)
                {
                    var closerPath = sorted[j].Path;
                    if (closerPath.Count < 2) continue;

                    var closerWaypoint = closerPath[1];
                    // The offset is signed and measured on the main axis only, for example hub X
                    // 100 and waypoint X 600 gives 500; the cross-axis offset is ignored.
                    double closerDist = isHorizontal ? closerWaypoint.X - hub.X : closerWaypoint.Y - hub.Y;
                    double currentDist = isHorizontal ? currentFirst.X - hub.X : currentFirst.Y - hub.Y;

                    // Check if closer trunk's waypoint is between hub and current trunk
                    // (i.e., the closer trunk's first segment passes through the current trunk's corridor)
                    if ((isPositiveDir && closerDist > 0 && closerDist < currentDist) ||
                        (!isPositiveDir && closerDist < 0 && closerDist > currentDist))
                    {
                        // Deduplicate: skip if there's already a bundle point at a similar location
                        if (!bundlePoints.Any(bp => isHorizontal
                            ? Math.Abs(bp.X - closerWaypoint.X) < 50.0
                            : Math.Abs(bp.Y - closerWaypoint.Y) < 50.0))
                        {
                            // Points within 50 units of each other on the main axis count as one
                            // junction, so two closer trunks ending at X 600 and X 630 give a
                            // single bundle point.
                            bundlePoints.Add(closerWaypoint);
                        }
                    }
                }

                // With no closer waypoint between the hub and this trunk there is nothing to
                // share, and the path stays as it was.
                if (bundlePoints.Count == 0)
                    continue;

                // Order bundle points by distance from hub (nearest first)
                bundlePoints = bundlePoints
                    .OrderBy(bp => isHorizontal ? Math.Abs(bp.X - hub.X) : Math.Abs(bp.Y - hub.Y))
                    .ToList();

                // Check clearance: hub→bundlePoint1, bp1→bp2, ..., bpN→currentFirst must all be clear
                var newFirstPath = new List<Point2d> { hub };
                // Any blocked hop drops the whole rewrite for this trunk; a partial fork path is
                // never kept.
                bool allClear = true;
                var prevPt = hub;

                foreach (var bp in bundlePoints)
                {
                    // Consolidation hops are checked with their own clearance test, which can
                    // differ from HasClearPath used by the pathfinders.
                    if (!HasClearPathForConsolidation(prevPt, bp))
                    {
                        allClear = false;
                        break;
                    }
                    newFirstPath.Add(bp);
                    prevPt = bp;
                }

                // Check final segment: last bundle point → current trunk's first waypoint
                if (allClear && HasClearPathForConsolidation(prevPt, currentFirst))
                {
                    // All clear! Replace current trunk's first segment with fork path
                    // New path: hub → bp1 → bp2 → ... → currentFirst → rest of original path
                    newFirstPath.Add(currentFirst);

                    // Append remaining waypoints from the original path (after index 1)
                    for (int k = 2; k < currentPath.Count; k++)
                    {
                        // Index 1 is replaced by currentFirst above, so copying starts at index 2
                        // to avoid listing that waypoint twice.
                        newFirstPath.Add(currentPath[k]);
                    }

                    // This writes into the caller's dictionary, so later trunks in this loop still
                    // read the closer trunks' old first waypoints from sorted, which holds the
                    // original lists.
                    paths[current.Key] = newFirstPath;
                    bundledCount++;
                }
            }

            if (bundledCount > 0)
            {
                string direction = isHorizontal
                    ? (isPositiveDir ? "East" : "West")
                    : (isPositiveDir ? "North" : "South");
                logBuilder.AppendLine($"    Pass 1.5: Bundled {bundledCount} {direction}-bound paths through shared trunk points");
            }
        }

        private static double DistanceFast(Autodesk.AutoCAD.Geometry.Point2d a, Autodesk.AutoCAD.Geometry.Point2d b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private bool HasClearPathFast(Autodesk.AutoCAD.Geometry.Point2d start, Autodesk.AutoCAD.Geometry.Point2d end)
        {
            foreach (var boundaryVertices in EnumerateRoutingBoundaryVertices())
            {
                // Only the midpoint and both ends are tested, so a segment that crosses a boundary
                // between those three points can still count as clear.
                var segmentMidPoint = new Autodesk.AutoCAD.Geometry.Point2d((start.X + end.X) / 2, (start.Y + end.Y) / 2);
                if (PolylineExtensions.PointIsInside(boundaryVertices, segmentMidPoint) ||
                    PolylineExtensions.PointIsInside(boundaryVertices, start) ||
                    PolylineExtensions.PointIsInside(boundaryVertices, end))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Twice the signed area of a closed outline: positive when counter-clockwise, negative
        /// when clockwise.
        /// </summary>
        private static double TwiceSignedArea(IReadOnlyList<Autodesk.AutoCAD.Geometry.Point2d> outline)
        {
            int n = outline.Count;
            double signedArea = 0.0;
            for (int k = 0; k < n; k++)
                signedArea += outline[k].X * outline[(k + 1) % n].Y - outline[(k + 1) % n].X * outline[k].Y;
            return signedArea;
        }

        private IEnumerable<IReadOnlyList<Autodesk.AutoCAD.Geometry.Point2d>> EnumerateRoutingBoundaryVertices()
        {
            // Panel groups are listed first and obstacles after, and both are treated alike as
            // closed outlines by callers of this sequence.
            foreach (var boundaryVertices in mPanelGroupBoundaries)
            {
                yield return boundaryVertices;
            }

            foreach (var obstacle in mRoutingObstacleBoundaries)
            {
                yield return obstacle.Vertices;
            }
        }

        private bool IsInsideAnyBlockedRoutingObstacle(Point2d pt)
        {
            foreach (var obstacle in mRoutingObstacleBoundaries)
            {
                // Obstacles that do not block their interior, or have fewer than three vertices,
                // are edges only and never contain a point.
                if (obstacle.BlocksInterior && obstacle.Vertices.Count >= 3 && PointIsInsideFast(obstacle.Vertices, pt))
                    return true;
            }

            return false;
        }

        private bool IsInsideAnyBlockedRoutingRegion(Point2d pt)
        {
            return IsInsideAnyPanelGroup(pt) || IsInsideAnyBlockedRoutingObstacle(pt);
        }

        private bool RoutingObstacleIntersectsSegment(Point2d start, Point2d end)
        {
            foreach (var obstacle in mRoutingObstacleBoundaries)
            {
                var vertices = obstacle.Vertices;
                // A blocking obstacle is a closed polygon and adds the closing edge from the last
                // vertex back to the first; a non-blocking one is an open polyline with one fewer
                // edge.
                int edgeCount = obstacle.BlocksInterior && vertices.Count > 2
                    ? vertices.Count
                    : vertices.Count - 1;

                for (int i = 0; i < edgeCount; i++)
                {
                    var edgeStart = vertices[i];
                    var edgeEnd = vertices[(i + 1) % vertices.Count];
                    if (LineSegmentsIntersect(start, end, edgeStart, edgeEnd))
                        return true;
                }

                if (obstacle.BlocksInterior && vertices.Count >= 3)
                {
                    // A segment lying fully inside a blocking obstacle crosses no edge, so its
                    // ends are also tested for containment.
                    if (PointIsInsideFast(vertices, start) || PointIsInsideFast(vertices, end))
                        return true;
                }
            }

            return false;
        }

        private List<Autodesk.AutoCAD.Geometry.Point2d> RemoveCollinearPointsFast(List<Autodesk.AutoCAD.Geometry.Point2d> path)
        {
            // With two or fewer points there is no middle point to drop, and the same list is
            // returned rather than a copy.
            if (path.Count <= 2) return path;

            var result = new List<Autodesk.AutoCAD.Geometry.Point2d>(path.Count);
            result.Add(path[0]);

            for (int i = 1; i < path.Count - 1; i++)
            {
                // Comparing with the last kept point, not path[i - 1], lets a run of several
                // straight points collapse into one segment.
                var prev = result[result.Count - 1];
                var curr = path[i];
                var next = path[i + 1];

                // Points count as in line when they differ by less than 1 unit on the shared axis,
                // so small drift still merges.
                bool isHorizontal = Math.Abs(prev.Y - curr.Y) < 1.0 && Math.Abs(curr.Y - next.Y) < 1.0;
                bool isVertical = Math.Abs(prev.X - curr.X) < 1.0 && Math.Abs(curr.X - next.X) < 1.0;

                if (!isHorizontal && !isVertical)
                {
                    result.Add(curr);
                }
            }

            result.Add(path[path.Count - 1]);
            return result;
        }

        private List<Point2d> RemoveCollinearPoints(List<Point2d> path)
        {
            if (path.Count <= 2) return path;

            var result = new List<Point2d> { path[0] };

            for (int i = 1; i < path.Count - 1; i++)
            {
                var prev = result[result.Count - 1];
                var curr = path[i];
                var next = path[i + 1];

                // Check if three points are collinear (same X or same Y)
                bool isHorizontal = Math.Abs(prev.Y - curr.Y) < 1.0 && Math.Abs(curr.Y - next.Y) < 1.0;
                bool isVertical = Math.Abs(prev.X - curr.X) < 1.0 && Math.Abs(curr.X - next.X) < 1.0;

                if (!isHorizontal && !isVertical)
                {
                    result.Add(curr);
                }
            }

            result.Add(path[path.Count - 1]);
            return result;
        }

        /// <summary>
        /// Detect and eliminate loops where path doubles back on itself.
        /// A loop occurs when a later segment comes within LOOP_PROXIMITY_TOLERANCE of an earlier point.
        /// </summary>
        private List<Point2d> EliminatePathLoops(List<Point2d> path)
        {
            // A loop needs at least two segments apart, so paths of three points or fewer are
            // returned unchanged as the same instance.
            if (path.Count <= 3) return path;

            var result = new List<Point2d>(path);
            bool loopFound = true;
            // Each pass fixes at most one loop, and after 10 passes the path is returned even if
            // loops remain.
            int iterations = 10;  // Max iterations to prevent infinite loops

            while (loopFound && iterations-- > 0)
            {
                loopFound = false;

                // Check for points that loop back close to earlier points
                for (int i = 0; i < result.Count - 2 && !loopFound; i++)
                {
                    for (int j = i + 2; j < result.Count; j++)
                    {
                        double distance = result[i].GetDistanceTo(result[j]);

                        if (distance < LOOP_PROXIMITY_TOLERANCE)
                        {
                            // Found a loop - merge points i through j into a single midpoint
                            var midpoint = new Point2d(
                                (result[i].X + result[j].X) / 2,
                                (result[i].Y + result[j].Y) / 2
                            );

                            // Both ends of the loop are replaced by their midpoint, so the path
                            // may move slightly off its right angles at that point.
                            result[i] = midpoint;
                            // For example with i 1 and j 4, points 2 and 3 are removed and the old
                            // point 4 is dropped with them because point 1 now stands for both.
                            result.RemoveRange(i + 1, j - i - 1);

                            loopFound = true;
                            break;
                        }
                    }
                }

                // Also check for segment-segment proximity (parallel runs close together)
                if (!loopFound)
                {
                    for (int i = 0; i < result.Count - 1 && !loopFound; i++)
                    {
                        var p1 = result[i];
                        var p2 = result[i + 1];

                        // Starting at i + 2 skips the adjacent segment, which always shares an end
                        // point and would always read as close.
                        for (int j = i + 2; j < result.Count - 1; j++)
                        {
                            var p3 = result[j];
                            var p4 = result[j + 1];

                            // Check if segments are close
                            double minDist = ClosestDistanceBetweenSegments(p1, p2, p3, p4);

                            if (minDist < LOOP_PROXIMITY_TOLERANCE)
                            {
                                // These segments are close - they form a loop
                                // Merge them into a single path
                                var bridgeP1 = p2;
                                var bridgeP2 = p3;

                                // If bridge is short enough, just connect directly
                                if (bridgeP1.GetDistanceTo(bridgeP2) < LOOP_PROXIMITY_TOLERANCE || HasClearPath(bridgeP1, bridgeP2))
                                {
                                    // Remove the intermediate points
                                    int removeStart = i + 2;
                                    // The points between segment i and segment j are dropped so
                                    // the path runs straight from p2 to p3; with no points between
                                    // them nothing changes and the search goes on.
                                    int removeCount = j - removeStart;
                                    if (removeCount > 0)
                                    {
                                        result.RemoveRange(removeStart, removeCount);
                                        loopFound = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Calculate minimum distance between two line segments
        /// </summary>
        private static double ClosestDistanceBetweenSegments(Point2d a1, Point2d a2, Point2d b1, Point2d b2)
        {
            // Simplified: check distance from endpoints to other segment
            double d1 = DistancePointToSegment(a1, b1, b2);
            // Only the four endpoint distances are used, so two segments that cross in their
            // middles can report a distance above zero.
            double d2 = DistancePointToSegment(a2, b1, b2);
            double d3 = DistancePointToSegment(b1, a1, a2);
            double d4 = DistancePointToSegment(b2, a1, a2);

            return Math.Min(Math.Min(d1, d2), Math.Min(d3, d4));
        }

        /// <summary>
        /// Distance from a point to a line segment
        /// </summary>
        private static double DistancePointToSegment(Point2d pt, Point2d segA, Point2d segB)
        {
            double dx = segB.X - segA.X;
            double dy = segB.Y - segA.Y;
            double lengthSq = dx * dx + dy * dy;

            // A segment shorter than about 1e-5 units is treated as a point to avoid dividing by
            // near zero.
            if (lengthSq < 1e-10)
                return pt.GetDistanceTo(segA);

            double t = ((pt.X - segA.X) * dx + (pt.Y - segA.Y) * dy) / lengthSq;
            // t is clamped so the nearest point stays on the segment, for example t 1.4 becomes 1
            // and measures to segB.
            t = Math.Max(0, Math.Min(1, t));

            Point2d proj = new Point2d(segA.X + t * dx, segA.Y + t * dy);
            return pt.GetDistanceTo(proj);
        }

        // CPU-based pathfinding
        private List<Autodesk.AutoCAD.Geometry.Point2d> FindOrthogonalPathAStar(Autodesk.AutoCAD.Geometry.Point2d start, Autodesk.AutoCAD.Geometry.Point2d end)
        {
            // First try: has a clear path
            var directPath = CreateSimpleOrthogonalPath(start, end);
            // The straight one-elbow route is tried first so the waypoint searches run only when
            // it is blocked.
            if (IsPathClear(directPath))
                return directPath;

            // Second try: use known group boundaries as waypoints
            return FindMinimalTurnPath(start, end);
        }

        private bool IsPathClear(List<Autodesk.AutoCAD.Geometry.Point2d> path)
        {
            for (int i = 0; i < path.Count - 1; i++)
            {
                if (!HasClearPath(path[i], path[i + 1]))
                    return false;
            }
            return true;
        }

        private List<Autodesk.AutoCAD.Geometry.Point2d> FindMinimalTurnPath(
            Autodesk.AutoCAD.Geometry.Point2d start,
            Autodesk.AutoCAD.Geometry.Point2d end)
        {
            // Build list of waypoints: corners of panel groups.
            var waypoints = new List<Autodesk.AutoCAD.Geometry.Point2d>();
            // Each corner gives up to three candidates, one 48 units along the outward bisector
            // and two shifted 48 units in +X and +Y.
            double safeOffset = 48.0;  // Offset from blocked routing boundaries

            // Add perimeter waypoints for panel groups.
            foreach (var groupBoundary in mPanelGroupBoundaries)
            {
                int n = groupBoundary.Count;
                double signedArea = TwiceSignedArea(groupBoundary);
                for (int i = 0; i < n; i++)
                {
                    var v = groupBoundary[i];
                    // Add safe waypoint outside each corner using the polygon interior as direction.
                    var prev = groupBoundary[(i - 1 + n) % n];
                    var next = groupBoundary[(i + 1) % n];
                    var toPrev = (prev - v).GetNormal();
                    var toNext = (next - v).GetNormal();
                    // The bisector of the two edges points toward the interior; negate it for "outside"
                    var outward = toPrev + toNext;
                    // Cross-product combined with the outline's signed area tells us whether the corner is convex
                    double cross = toPrev.X * toNext.Y - toPrev.Y * toNext.X;
                    // The bisector points inward on one winding; the cross product flips it so it
                    // points out for either winding of the outline.
                    if (cross * signedArea < 0.0)
                        outward = -outward;
                    // At a straight vertex the two unit edges cancel and the bisector has no
                    // direction, so only the two axis-shifted points are added.
                    if (outward.Length > 0.001)
                    {
                        outward = outward.GetNormal();
                        var safePoint = new Autodesk.AutoCAD.Geometry.Point2d(
                            v.X + outward.X * safeOffset,
                            v.Y + outward.Y * safeOffset);
                        waypoints.Add(safePoint);
                    }
                    waypoints.Add(new Autodesk.AutoCAD.Geometry.Point2d(v.X + safeOffset, v.Y)); // Safe offset corners
                    waypoints.Add(new Autodesk.AutoCAD.Geometry.Point2d(v.X, v.Y + safeOffset)); // Safe offset corners
                }
            }

            // Prune waypoints that sit inside any blocked region.
            var clearedWaypoints = new List<Autodesk.AutoCAD.Geometry.Point2d>(waypoints.Count);
            // Waypoints inside any panel group or blocking obstacle are dropped so no route is
            // planned through them.
            for (int i = 0; i < waypoints.Count; i++)
            {
                if (!IsInsideAnyBlockedRoutingRegion(waypoints[i]))
                    clearedWaypoints.Add(waypoints[i]);
            }
            waypoints = clearedWaypoints;

            // Also add direct routing points (elbow points that go straight from start/end)
            waypoints.Add(new Autodesk.AutoCAD.Geometry.Point2d(start.X, end.Y));  // Horizontal then vertical
            waypoints.Add(new Autodesk.AutoCAD.Geometry.Point2d(end.X, start.Y));  // Vertical then horizontal

            // Find the shortest clear path through a single waypoint.
            System.Nullable<Autodesk.AutoCAD.Geometry.Point2d> bestWaypoint = null;
            double bestLength = double.MaxValue;

            foreach (var wp in waypoints)
            {
                var pathToWp = CreateSimpleOrthogonalPath(start, wp);
                if (IsPathClear(pathToWp))
                {
                    // The last leg is taken only as a single straight run, so the waypoint must
                    // share X or Y with the end within 1 unit.
                    if (Math.Abs(wp.X - end.X) < 1.0 || Math.Abs(wp.Y - end.Y) < 1.0)
                    {
                        if (HasClearPath(wp, end))
                        {
                            var len = PathLength(pathToWp) + wp.GetDistanceTo(end);
                            if (len < bestLength)
                            {
                                bestLength = len;
                                bestWaypoint = wp;
                            }
                        }
                    }
                }
                // This is the mirror case, with a straight first leg and an elbow leg to the end;
                // both cases can update the same best length.
                if (Math.Abs(start.X - wp.X) < 1.0 || Math.Abs(start.Y - wp.Y) < 1.0)
                {
                    if (HasClearPath(start, wp))
                    {
                        var pathFromWp = CreateSimpleOrthogonalPath(wp, end);
                        if (IsPathClear(pathFromWp))
                        {
                            var len = start.GetDistanceTo(wp) + PathLength(pathFromWp);
                            if (len < bestLength)
                            {
                                bestLength = len;
                                bestWaypoint = wp;
                            }
                        }
                    }
                }
            }

            if (bestWaypoint != null)
            {
                var path = new List<Autodesk.AutoCAD.Geometry.Point2d> { start };
                var toBest = CreateSimpleOrthogonalPath(start, bestWaypoint.Value);
                // Rebuilding runs the first case's checks again to decide which shape was chosen,
                // since only the waypoint itself was kept.
                if (IsPathClear(toBest))
                {
                    if (Math.Abs(bestWaypoint.Value.X - end.X) < 1.0 || Math.Abs(bestWaypoint.Value.Y - end.Y) < 1.0)
                    {
                        if (HasClearPath(bestWaypoint.Value, end))
                        {
                            for (int i = 1; i < toBest.Count; i++)
                                path.Add(toBest[i]);
                            // The end is added only if the last point is more than 1 unit away, so
                            // it is not listed twice.
                            if (path[path.Count - 1].GetDistanceTo(end) > 1.0)
                                path.Add(end);
                            return path;
                        }
                    }
                }
                // Any other case is built as waypoint then elbow path to the end.
                path.Add(bestWaypoint.Value);
                var fromBest = CreateSimpleOrthogonalPath(bestWaypoint.Value, end);
                for (int i = 1; i < fromBest.Count; i++)
                    path.Add(fromBest[i]);
                return path;
            }

            // If 2-turn doesn't work, find optimal 3-turn path (6 points total)
            return FindThreeTurnPath(start, end, waypoints);
        }

        private List<Autodesk.AutoCAD.Geometry.Point2d> FindThreeTurnPath(
            Autodesk.AutoCAD.Geometry.Point2d start,
            Autodesk.AutoCAD.Geometry.Point2d end,
            List<Autodesk.AutoCAD.Geometry.Point2d> waypoints)
        {
            // Find optimal 3-turn path: start -> wp1 -> wp2 -> end
            System.Nullable<Autodesk.AutoCAD.Geometry.Point2d> waypoint1 = null;
            System.Nullable<Autodesk.AutoCAD.Geometry.Point2d> waypoint2 = null;
            double minTotalLength = double.MaxValue;

            foreach (var wp1 in waypoints)
            {
                var leg1 = CreateSimpleOrthogonalPath(start, wp1);
                if (!IsPathClear(leg1)) continue;

                foreach (var wp2 in waypoints)
                {
                    // LOOP OPTIMIZATION: Skip waypoints too close to WP1
                    if (wp1.GetDistanceTo(wp2) < LOOP_PROXIMITY_TOLERANCE) continue;

                    // Only connect waypoints that share an X or Y coordinate.
                    bool aligned = Math.Abs(wp1.X - wp2.X) <= 1.0 || Math.Abs(wp1.Y - wp2.Y) <= 1.0;
                    if (!aligned) continue;

                    if (!HasClearPath(wp1, wp2)) continue;

                    // Check wp2 -> end
                    var leg3 = CreateSimpleOrthogonalPath(wp2, end);

                    // Final routing check
                    if (!IsPathClear(leg3)) continue;

                    double totalLength = PathLength(leg1) +
                                        wp1.GetDistanceTo(wp2) +
                                        PathLength(leg3);

                    if (totalLength < minTotalLength)
                    {
                        minTotalLength = totalLength;
                        waypoint1 = wp1;
                        waypoint2 = wp2;
                    }
                }
            }

            if (waypoint1 != null && waypoint2 != null)
            {
                var path = new List<Autodesk.AutoCAD.Geometry.Point2d>();
                foreach (var p in CreateSimpleOrthogonalPath(start, waypoint1.Value))
                    path.Add(p);
                // The second waypoint is added only if it is more than 1 unit from the last point,
                // so a repeat point is not added.
                if (path[path.Count - 1].GetDistanceTo(waypoint2.Value) > 1.0)
                    path.Add(waypoint2.Value);
                {
                    // Index 0 of this leg is waypoint2 itself, already in the path, so copying
                    // starts at index 1.
                    var toEnd = CreateSimpleOrthogonalPath(waypoint2.Value, end);
                    for (int i = 1; i < toEnd.Count; i++)
                        path.Add(toEnd[i]);
                }
                return path;
            }

            // Fall back to A* grid search if no 3-turn path found
            return FindPathWithGridAStar(start, end);
        }
    }
}
