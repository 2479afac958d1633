using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    public partial class TrunkRouter
    {
        /// <summary>
        /// Compute panel-based spine path for a panel group.
        /// 
        /// Works in a local frame whose origin is the entry point and whose X axis runs along the rows:
        /// 1. Each row's tap-off Y is the mean local Y of that row's string endpoints
        /// 2. Tap-offs sit on the delivery edge of the panel area (panel centers +/- half width + buffer),
        ///    which is the edge facing the entry point
        /// 3. The spine runs from the entry to the tap-offs, preferring diagonals that clear every panel
        /// 4. The spine is then simplified by skipping points that have a clear line of sight
        /// </summary>
        private (List<Point2d> spinePath, Dictionary<int, Point2d> tapOffs) ComputePanelBasedSpine(
            int panelGroupIndex, Point2d entryPoint, List<StringEndpointData> endpoints)
        {
            var spinePath = new List<Point2d> { entryPoint };
            var tapOffs = new Dictionary<int, Point2d>();

            var pgMeta = mPanelGroupMetadata[panelGroupIndex];
            double rowAngle = pgMeta.RowAngle;

            LogBranch(string.Format("\n  Computing spine for PG{0} (PANEL-BASED mode):\n", panelGroupIndex));
            LogBranch(string.Format("    Entry point: ({0:F1}, {1:F1})\n", entryPoint.X, entryPoint.Y));
            LogBranch(string.Format("    Row angle: {0:F1}°\n", rowAngle * 180 / Math.PI));
            LogBranch(string.Format("    Panel count: {0}\n", pgMeta.PanelCenters.Count));
            LogBranch(string.Format("    Panel size: {0:F1}\" x {1:F1}\"\n", pgMeta.PanelWidth, pgMeta.PanelHeight));
            LogBranch(string.Format("    Buffer: {0:F1}\"\n", pgMeta.BufferDistance));
            LogMaster(string.Format("\n*** USING PANEL-BASED SPINE for PG{0}, rowAngle={1:F1}° ***\n", panelGroupIndex, rowAngle * 180 / Math.PI));

            // Local frame origin is the entry point
            var origin = entryPoint;

            // Group string endpoints by row; each row's Y is the mean local Y of its endpoints
            var endpointsByRow = endpoints
                .GroupBy(e => e.RowIndex)
                .ToDictionary(g => g.Key, g => g.ToList());
            var rowYMap = new Dictionary<int, double>();
            foreach (var kv in endpointsByRow)
            {
                // Local Y is measured across the rows in the frame rotated by rowAngle, so
                // endpoints of one row share a similar Y and the average is the row's level.
                double avgY = kv.Value.Average(e => WorldToLocal(e.Position, origin, rowAngle).Y);
                rowYMap[kv.Key] = avgY;
            }

            // Rows are sorted by local Y ascending. First() and Last() below depend on this order.
            var sortedRows = rowYMap.OrderBy(kvp => kvp.Value).ToList();

            // With no endpoints the spine is only the entry point and the tap-off map is empty.
            if (sortedRows.Count == 0)
            {
                return (spinePath, tapOffs);
            }

            // Panel center extents in LOCAL space
            double minCenterX = double.MaxValue;
            // The extents start at MaxValue and MinValue. If PanelCenters is empty they stay that
            // way, and the Average call below throws.
            double maxCenterX = double.MinValue;
            double minCenterY = double.MaxValue;
            double maxCenterY = double.MinValue;
            foreach (var center in pgMeta.PanelCenters)
            {
                var localCenter = WorldToLocal(center, origin, rowAngle);
                minCenterX = Math.Min(minCenterX, localCenter.X);
                maxCenterX = Math.Max(maxCenterX, localCenter.X);
                minCenterY = Math.Min(minCenterY, localCenter.Y);
                maxCenterY = Math.Max(maxCenterY, localCenter.Y);
            }

            // The panel area extends from centers by half width/height + buffer
            double halfWidth = pgMeta.PanelWidth / 2 + pgMeta.BufferDistance;
            double halfHeight = pgMeta.PanelHeight / 2 + pgMeta.BufferDistance;

            // The clear zone is the panel-center span widened by half a panel plus the buffer on
            // each side. Example: centers from 100 to 300, width 40 and buffer 12 give a zone from
            // 68 to 332.
            double clearZoneMinX = minCenterX - halfWidth;
            double clearZoneMaxX = maxCenterX + halfWidth;

            // Delivery edge is the panel-area edge facing the entry point
            double deliveryX = pgMeta.PanelCenters.Average(p => WorldToLocal(p, origin, rowAngle).X) > 0
                ? clearZoneMinX
                : clearZoneMaxX;

            LogBranch(string.Format("    Panel range X: [{0:F1}, {1:F1}] local\n", minCenterX, maxCenterX));
            LogBranch(string.Format("    Panel range Y: [{0:F1}, {1:F1}] local\n", minCenterY, maxCenterY));
            LogBranch(string.Format("    Clear zone X: [{0:F1}, {1:F1}]\n", clearZoneMinX, clearZoneMaxX));
            LogBranch(string.Format("    Delivery edge at X = {0:F1} local\n", deliveryX));
            LogBranch(string.Format("    Rows to serve: {0}\n", sortedRows.Count));

            // Calculate tap-offs on the delivery side for each row
            // Key fix: Project along local X axis, then transform back to world
            foreach (var kvp in sortedRows)
            {
                int rowIndex = kvp.Key;
                double panelY = kvp.Value; // Y of this row in LOCAL space

                // Tap-off point in LOCAL space (on delivery edge, at row's Y level)
                var localTapOff = new Point2d(deliveryX, panelY);

                // Transform back to WORLD space
                var worldTapOff = LocalToWorld(localTapOff, origin, rowAngle);

                tapOffs[rowIndex] = worldTapOff;

                LogBranch(string.Format("      Row {0}: Y = {1:F1}, tap-off at ({2:F1}, {3:F1})\n",
                    rowIndex, panelY, worldTapOff.X, worldTapOff.Y));
            }

            // Build spine path - DIAGONAL from entry to tap-offs (clear of panels)
            spinePath.Clear();
            spinePath.Add(entryPoint);

            double firstY = sortedRows.First().Value;
            double lastY = sortedRows.Last().Value;

            // Traversal starts on whichever side of local Y = 0 holds the row nearer the entry.
            // Example: rows at Y = -40, 10, 90 give |-40| < |90|, so useLowerY is false and the
            // non-negative side is walked first.
            bool useLowerY = Math.Abs(firstY) > Math.Abs(lastY);

            // Build tap-off ordering for traversal
            var orderedTapOffs = new List<Point2d>();

            if (useLowerY)
            {
                // Non-positive Y side first, starting nearest to 0 and moving down
                foreach (var kv in sortedRows.OrderBy(kv => kv.Value))
                {
                    if (kv.Value <= 0)
                        orderedTapOffs.Add(tapOffs[kv.Key]);
                }
                // The loop above adds non-positive rows from lowest up; reversing makes the list
                // start at the row closest to Y = 0 and move away from the entry.
                orderedTapOffs.Reverse();

                // Then positive Y side, from lowest up
                foreach (var kv in sortedRows.OrderBy(kv => kv.Value))
                {
                    if (kv.Value > 0)
                        orderedTapOffs.Add(tapOffs[kv.Key]);
                }
            }
            else
            {
                // Non-negative Y side first, starting nearest to 0 and moving up
                foreach (var kv in sortedRows.OrderBy(kv => -kv.Value))
                {
                    if (kv.Value >= 0)
                        orderedTapOffs.Add(tapOffs[kv.Key]);
                }
                // The loop above adds non-negative rows from highest down; reversing makes the
                // list start at the row closest to Y = 0 and move upward.
                orderedTapOffs.Reverse();

                // Then negative Y side, from highest down
                foreach (var kv in sortedRows.OrderBy(kv => -kv.Value))
                {
                    if (kv.Value < 0)
                        orderedTapOffs.Add(tapOffs[kv.Key]);
                }
            }

            // Remove duplicates
            var filteredTapOffs = new List<Point2d>();
            foreach (var pt in orderedTapOffs)
            {
                // Consecutive tap-offs closer than 1.0 drawing unit are collapsed into one, so
                // points that share a position do not add zero-length spine segments. Only
                // adjacent entries are compared.
                if (filteredTapOffs.Count == 0 ||
                    pt.GetDistanceTo(filteredTapOffs.Last()) > 1.0)
                {
                    filteredTapOffs.Add(pt);
                }
            }

            // DIAGONAL from entry to tap-offs - NO rectilinear L-path around panels
            if (filteredTapOffs.Count > 0)
            {
                var lastTapOff = filteredTapOffs[filteredTapOffs.Count - 1];
                // The other spine end is the tap-off farthest from the last one, so rows on both sides are spanned
                var farTapOff = filteredTapOffs.OrderByDescending(p => p.GetDistanceTo(lastTapOff)).First();

                // STRATEGY: Find a diagonal that does NOT cross ANY panels
                // The path may go in any direction as long as it's clear

                if (!LineCrossesAnyPanelWithBuffer(entryPoint, lastTapOff, panelGroupIndex))
                {
                    // Direct diagonal to LAST tap-off is clear!
                    spinePath.Add(lastTapOff);
                    LogBranch("    DIAGONAL: Entry -> last tap-off (clear)\n");

                    // A second tap-off is added only when it is more than 1.0 unit from the one just added,
                    // which keeps a single-row group to a two-point spine.
                    if (filteredTapOffs.Count > 1 && farTapOff.GetDistanceTo(lastTapOff) > 1.0)
                    {
                        spinePath.Add(farTapOff);
                    }
                }
                else if (!LineCrossesAnyPanelWithBuffer(entryPoint, farTapOff, panelGroupIndex))
                {
                    // Diagonal to the far tap-off is clear
                    spinePath.Add(farTapOff);
                    LogBranch("    DIAGONAL: Entry -> first tap-off (clear)\n");

                    if (filteredTapOffs.Count > 1 && lastTapOff.GetDistanceTo(farTapOff) > 1.0)
                    {
                        spinePath.Add(lastTapOff);
                    }
                }
                else
                {
                    // Entry is inside or near panels - try shifting the entry along local X
                    bool foundTranslated = false;

                    // Shift by one to three buffer distances
                    double offsetDist = pgMeta.BufferDistance;
                    double maxOffset = pgMeta.BufferDistance * 3;

                    // Each pass moves the entry one more buffer distance along local +X, so at
                    // most three candidates are tried (1x, 2x, 3x buffer). The offsetDist > 0
                    // guard stops an endless loop when the buffer is zero or negative, since
                    // offset would never grow.
                    for (double offset = offsetDist; offsetDist > 0 && offset <= maxOffset && !foundTranslated; offset += offsetDist)
                    {
                        var perpOffset = new Point2d(offset, 0);
                        var perpEntry = LocalToWorld(perpOffset, entryPoint, rowAngle);

                        // Check if diagonal from translated entry to tap-offs is clear
                        if (!LineCrossesAnyPanelWithBuffer(perpEntry, lastTapOff, panelGroupIndex))
                        {
                            spinePath.Add(perpEntry);
                            spinePath.Add(lastTapOff);
                            if (filteredTapOffs.Count > 1 && farTapOff.GetDistanceTo(lastTapOff) > 1.0)
                            {
                                spinePath.Add(farTapOff);
                            }
                            foundTranslated = true;
                            // Lengths are in inches, so dividing by 12 logs feet. The same applies
                            // to the other /12.0 conversions here.
                            LogBranch(string.Format("    TRANSLATED DIAGONAL: Entry + {0:F1}ft extension -> last tap-off\n", offset / 12.0));
                        }
                        else if (!LineCrossesAnyPanelWithBuffer(perpEntry, farTapOff, panelGroupIndex))
                        {
                            spinePath.Add(perpEntry);
                            spinePath.Add(farTapOff);
                            if (filteredTapOffs.Count > 1 && lastTapOff.GetDistanceTo(farTapOff) > 1.0)
                            {
                                spinePath.Add(lastTapOff);
                            }
                            foundTranslated = true;
                            LogBranch(string.Format("    TRANSLATED DIAGONAL: Entry + {0:F1}ft extension -> first tap-off\n", offset / 12.0));
                        }
                    }

                    if (!foundTranslated)
                    {
                        // No safe translated path - use L-path with its corner on the delivery edge at local Y = 0
                        var cornerLocal = new Point2d(deliveryX, 0);
                        var cornerWorld = LocalToWorld(cornerLocal, origin, rowAngle);

                        // The corner is skipped when it sits within 1.0 unit of the entry, so the
                        // path never holds a near-duplicate point.
                        if (cornerWorld.GetDistanceTo(entryPoint) > 1.0)
                        {
                            spinePath.Add(cornerWorld);
                        }
                        if (farTapOff.GetDistanceTo(spinePath.Last()) > 1.0)
                        {
                            spinePath.Add(farTapOff);
                        }
                        if (filteredTapOffs.Count > 1 && lastTapOff.GetDistanceTo(spinePath.Last()) > 1.0)
                        {
                            spinePath.Add(lastTapOff);
                        }
                        LogBranch("    L-PATH: No clear diagonal found, using corner\n");
                    }
                }
            }
            else
            {
                // No tap-offs: add the delivery-edge corner so the spine still leaves the panel field
                var cornerLocal = new Point2d(deliveryX, 0);
                var cornerWorld = LocalToWorld(cornerLocal, origin, rowAngle);
                if (cornerWorld.GetDistanceTo(entryPoint) > 1.0)
                {
                    spinePath.Add(cornerWorld);
                }
            }

            // Simplify spine: from each point, jump to the farthest later point with a clear line
            if (spinePath.Count > 2)
            {
                LogBranch(string.Format("    Simplifying spine ({0} points):\n", spinePath.Count));
                var simplified = new List<Point2d> { spinePath[0] };  // Keep entry

                int current = 0;
                // Each pass advances current by at least one, so the loop always ends and the last
                // spine point is always kept.
                while (current < spinePath.Count - 1)
                {
                    int next = current + 1;
                    // Scans from the end backward, so the farthest point with a clear line wins.
                    // If no later point is clear, next stays current + 1 and the original segment
                    // is kept even if it crosses panels.
                    for (int far = spinePath.Count - 1; far > current + 1; far--)
                    {
                        if (!LineCrossesAnyPanelWithBuffer(spinePath[current], spinePath[far], panelGroupIndex))
                        {
                            next = far;
                            LogBranch(string.Format("      [{0}]->[{1}]: CLEAR - skipping {2} points\n",
                                current, far, far - current - 1));
                            break;
                        }
                    }
                    simplified.Add(spinePath[next]);
                    current = next;
                }

                spinePath = simplified;
            }

            // Snap every tap-off onto the final spine
            foreach (int rowIndex in tapOffs.Keys.ToList())
            {
                var tapOff = tapOffs[rowIndex];
                // After simplification a tap-off may no longer be a spine vertex, so it is moved
                // onto the nearest point of the final path.
                tapOffs[rowIndex] = FindClosestPointOnPath(spinePath, tapOff);
            }

            // Calculate and log wire lengths
            try
            {
                double spineLength = 0;
                for (int i = 1; i < spinePath.Count; i++)
                {
                    spineLength += spinePath[i - 1].GetDistanceTo(spinePath[i]);
                }
                LogBranch(string.Format("    Spine: {0} points, {1:F1} ft (cable tray)\n",
                    spinePath.Count, spineLength / 12.0));

                // Print full spine path coordinates for LOG workspace visualization
                LogMaster("  Spine path points:\n");
                for (int si = 0; si < spinePath.Count; si++)
                {
                    LogMaster(string.Format("    [{0}] ({1:F1}, {2:F1})\n",
                        si, spinePath[si].X, spinePath[si].Y));
                }

                // Under-panel is done by ObteVio harness (3" grid), not by trunk
                double underPanelTotal = 0;
                // Each string endpoint is measured straight to its row's snapped tap-off. The
                // total is only logged and does not change the result.
                foreach (var ep in endpoints)
                {
                    if (tapOffs.ContainsKey(ep.RowIndex))
                    {
                        underPanelTotal += tapOffs[ep.RowIndex]
                            .GetDistanceTo(ep.Position);
                    }
                }
                LogBranch(string.Format("    Total under-panel: {0:F1} ft (harness)\n",
                    underPanelTotal / 12.0));
            }
            catch { }

            return (spinePath, tapOffs);
        }

        /// <summary>
        /// Casts a long line along local X at row level targetY and returns the boundary crossing
        /// nearest the entry, with its edge index and fractional position on that edge. The line
        /// reaches 100000 units each way from origin.
        /// </summary>
        private System.ValueTuple<Autodesk.AutoCAD.Geometry.Point2d, int, double> FindDeliverySideTapOff(
    System.Collections.Generic.IReadOnlyList<Autodesk.AutoCAD.Geometry.Point2d> boundary, Autodesk.AutoCAD.Geometry.Point2d origin,
    double rowAngle, double targetY, Autodesk.AutoCAD.Geometry.Point2d entryPoint)
    {
      var localTop = new Autodesk.AutoCAD.Geometry.Point2d(-100000, targetY);
      var localBottom = new Autodesk.AutoCAD.Geometry.Point2d(100000, targetY);
      var worldTop = LocalToWorld(localTop, origin, rowAngle);
      var worldBottom = LocalToWorld(localBottom, origin, rowAngle);

      var rayCrossings = new List<(Autodesk.AutoCAD.Geometry.Point2d point, int edgeIndex, double param)>();
      int n = boundary.Count;

      for (int i = 0; i < n; i++)
      {
        var edgeStart = boundary[i];
        var edgeEnd = boundary[(i + 1) % n];
        var crossing = LineSegmentIntersection(worldTop, worldBottom, edgeStart, edgeEnd);
        if (crossing.HasValue)
        {
          double edgeLen = edgeStart.GetDistanceTo(edgeEnd);
          // The parameter is the fraction of the edge length from the edge start. Edges of
          // near-zero length get 0 so the division cannot blow up.
          double param = edgeLen > 0.000001 ? edgeStart.GetDistanceTo(crossing.Value) / edgeLen : 0;
          rayCrossings.Add((crossing.Value, i, param));
        }
      }

      if (rayCrossings.Count > 0)
      {
        return rayCrossings.OrderBy(x => x.point.GetDistanceTo(entryPoint)).First();
      }

      // When the row line meets no edge, the result falls back to the boundary point closest to
      // local (0, targetY).
      var eastLocal = new Autodesk.AutoCAD.Geometry.Point2d(0, targetY);
      var eastWorld = LocalToWorld(eastLocal, origin, rowAngle);
      var closestBoundaryPt = FindClosestPointOnBoundary(boundary, eastWorld);
      int closestEdge = FindEdgeContainingPoint(boundary, closestBoundaryPt);
      double closestParam = GetParameterOnBoundary(boundary, closestBoundaryPt, closestEdge);

      return (closestBoundaryPt, closestEdge, closestParam);
    }

    private List<Point2d> TraceBoundaryPathDirectional(
      IReadOnlyList<Point2d> boundary, int startEdge, double startParam,
      int endEdge, double endParam, bool forward)
    {
      var path = new List<Point2d>();
      int n = boundary.Count;

      if (startEdge == endEdge)
      {
        return path;
      }

      int currentEdge = startEdge;
      int step = forward ? 1 : -1;
      // The start edge itself is skipped, and only the vertices between the start and end edges
      // are collected.
      currentEdge = (currentEdge + step + n) % n;

      // maxEdges caps the walk at n + 1 steps, so an endEdge outside 0..n-1 cannot loop forever.
      int maxEdges = n + 1;
      int edgeCount = 0;
      while (currentEdge != endEdge && edgeCount < maxEdges)
      {
        // Going forward, edge i is left through its end vertex, which is the start of the next
        // edge. Going backward, the vertex passed is the end of the current edge, (i + 1) % n.
        int edgeI = forward ? currentEdge : (currentEdge + 1) % n;
        var edgePoint = boundary[edgeI];
        path.Add(edgePoint);

        currentEdge = (currentEdge + step + n) % n;
        edgeCount++;
      }
      if (currentEdge == endEdge)
      {
        path.Add(boundary[forward ? endEdge : (endEdge + 1) % n]);
      }

      return path;
    }

    private int FindEdgeContainingPoint(IReadOnlyList<Point2d> boundary, Point2d pt)
    {
      int n = boundary.Count;
      double minDist = double.MaxValue;
      int bestEdge = 0;

      for (int i = 0; i < n; i++)
      {
        var a = boundary[i];
        var b = boundary[(i + 1) % n];
        var closest = ClosestPointOnSegment(a, b, pt);
        double dist = closest.GetDistanceTo(pt);

        if (dist < minDist)
        {
          minDist = dist;
          bestEdge = i;
        }
      }

      return bestEdge;
    }

    private double GetParameterOnBoundary(IReadOnlyList<Point2d> boundary, Point2d pt, int edgeIndex)
    {
      int n = boundary.Count;
      var edgeStart = boundary[edgeIndex];
      var edgeEnd = boundary[(edgeIndex + 1) % n];
      double edgeLen = edgeStart.GetDistanceTo(edgeEnd);

      if (edgeLen < 0.000001) return 0;

      double dist = edgeStart.GetDistanceTo(pt);
      // The value is clamped to [0, 1] because pt may lie off the edge. The distance is taken from
      // the edge start, so a point beyond the start also gives a positive fraction.
      return Math.Min(1.0, Math.Max(0.0, dist / edgeLen));
    }

    private double GetBoundaryDistance(IReadOnlyList<Point2d> boundary,
      int edge1, double param1, int edge2, double param2)
    {
      int n = boundary.Count;

      // On one edge the distance is |param2 - param1| times the edge length, whatever the
      // direction.
      if (edge1 == edge2)
      {
        var p1 = boundary[edge1];
        var p2 = boundary[(edge1 + 1) % n];
        double edgeLen = p1.GetDistanceTo(p2);
        return Math.Abs(param2 - param1) * edgeLen;
      }

      // Otherwise the walk always goes forward in index order: the rest of edge1, then every whole
      // edge between, then the first param2 fraction of edge2. Example: square sides 10, edge1 = 0
      // at 0.5 and edge2 = 2 at 0.25 give 5 + 10 + 2.5 = 17.5.
      double dist = 0;
      var ed1Start = boundary[edge1];
      var ed1End = boundary[(edge1 + 1) % n];
      dist += (1.0 - param1) * ed1Start.GetDistanceTo(ed1End);

      int edgeI = (edge1 + 1) % n;
      while (edgeI != edge2)
      {
        var a = boundary[edgeI];
        var b = boundary[(edgeI + 1) % n];
        dist += a.GetDistanceTo(b);
        edgeI = (edgeI + 1) % n;
      }

      var ed2Start = boundary[edge2];
      var ed2End = boundary[(edge2 + 1) % n];
      dist += param2 * ed2Start.GetDistanceTo(ed2End);

      return dist;
    }

    private List<Point2d> TraceBoundaryPath(IReadOnlyList<Point2d> boundary,
      int startEdge, double startParam, int endEdge, double endParam)
    {
      var path = new List<Point2d>();
      int n = boundary.Count;

      if (startEdge == endEdge)
      {
        return path;
      }

      int currentEdge = startEdge;
      // Only forward vertices are collected, and startParam and endParam are not used, so the path
      // holds just the corners between the two edges.
      var currentPt = boundary[(currentEdge + 1) % n];
      path.Add(currentPt);

      currentEdge = (currentEdge + 1) % n;
      while (currentEdge != endEdge)
      {
        var edgeEnd = boundary[(currentEdge + 1) % n];
        path.Add(edgeEnd);
        currentEdge = (currentEdge + 1) % n;
      }

      return path;
    }

    private (Point2d point, int edgeIndex, double param) FindBoundaryPointAtRowYWithEdge(
      IReadOnlyList<Point2d> boundary, Point2d origin, double rowAngle, double targetY, Point2d entryPoint)
    {
      // This does the same as FindDeliverySideTapOff but with a 10000-unit line, so crossings
      // farther out along the row are missed.
      var localTop = new Point2d(-10000, targetY);
      var localBottom = new Point2d(10000, targetY);
      var worldTop = LocalToWorld(localTop, origin, rowAngle);
      var worldBottom = LocalToWorld(localBottom, origin, rowAngle);

      var rayCrossings = new List<(Point2d point, int edgeIndex, double param)>();
      for (int i = 0; i < boundary.Count; i++)
      {
        var edgeStart = boundary[i];
        var edgeEnd = boundary[(i + 1) % boundary.Count];
        var crossing = LineSegmentIntersection(worldTop, worldBottom, edgeStart, edgeEnd);
        if (crossing.HasValue)
        {
          double edgeLen = edgeStart.GetDistanceTo(edgeEnd);
          double param = edgeLen > 0.000001 ? edgeStart.GetDistanceTo(crossing.Value) / edgeLen : 0;
          rayCrossings.Add((crossing.Value, i, param));
        }
      }

      if (rayCrossings.Count == 0)
      {
        var closestPt = FindClosestBoundaryPointAtY(boundary, origin, rowAngle, targetY, entryPoint);
        int edgeIndex = FindEdgeContainingPoint(boundary, closestPt);
        double param = GetParameterOnBoundary(boundary, closestPt, edgeIndex);
        return (closestPt, edgeIndex, param);
      }

      return rayCrossings.OrderBy(x => x.point.GetDistanceTo(entryPoint)).First();
    }

    private Point2d? LineSegmentIntersection(Point2d a1, Point2d a2, Point2d b1, Point2d b2)
    {
      double d = (a1.X - a2.X) * (b1.Y - b2.Y) - (a1.Y - a2.Y) * (b1.X - b2.X);
      // Near-parallel lines (determinant under 1e-10) are treated as non-intersecting.
      if (Math.Abs(d) < 1e-10) return null;

      double t = ((a1.X - b1.X) * (b1.Y - b2.Y) - (a1.Y - b1.Y) * (b1.X - b2.X)) / d;
      double u = -((a1.X - a2.X) * (a1.Y - b1.Y) - (a1.Y - a2.Y) * (a1.X - b1.X)) / d;

      // Only u, the position on the b segment, is bounded to [0, 1]. The a pair is treated as an
      // infinite line, so t may lie outside it.
      if (u >= 0 && u <= 1)
      {
        double x = a1.X + t * (a2.X - a1.X);
        double y = a1.Y + t * (a2.Y - a1.Y);
        return new Point2d(x, y);
      }

      return null;
    }

    private Point2d FindClosestBoundaryPointAtY(IReadOnlyList<Point2d> boundary, Point2d origin,
      double rowAngle, double targetY, Point2d entryPoint)
    {
      Point2d best = entryPoint;
      double bestDist = double.MaxValue;
      // Only samples within 120 units of the row level are considered. When none qualify, the
      // entry point itself is returned.
      double yTolerance = 120;

      for (int i = 0; i < boundary.Count; i++)
      {
        var p1 = boundary[i];
        var p2 = boundary[(i + 1) % boundary.Count];

        // Each edge is sampled at about eleven points spaced by t = 0.1. Floating-point
        // accumulation can make the last step land just above 1.0 and be skipped.
        for (double t = 0; t <= 1.0; t += 0.1)
        {
          var samplePoint = new Point2d(
            p1.X + t * (p2.X - p1.X),
            p1.Y + t * (p2.Y - p1.Y)
          );

          var local = WorldToLocal(samplePoint, origin, rowAngle);
          double yDist = Math.Abs(local.Y - targetY);

          if (yDist < yTolerance)
          {
            double entryDist = samplePoint.GetDistanceTo(entryPoint);
            // The score mostly favors nearness to the row level, with the distance to the entry
            // weighted at one tenth as a tie-breaker.
            double combined = yDist + entryDist * 0.1;

            if (combined < bestDist)
            {
              bestDist = combined;
              best = samplePoint;
            }
          }
        }
      }

      return best;
    }
    }
}
