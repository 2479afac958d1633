using System;
using System.Collections.Generic;

namespace ObteVio.Routing
{
    // Trench Routing.
    //
    // A* grid-based router from (start) to (end) on a 1 m grid (configurable).
    // It honours obstacle outlines and discounts moves that run along
    // existing trenches.
    //
    // ALGORITHM
    //   The arithmetic (bucketing, distance, segment-in-polygon, min-cost
    //   reconstruction) is LINQ-free. It uses explicit array buffers and
    //   index-for-loops.
    //
    //   The GRID is axis-aligned in MODEL units. It covers the bounding box
    //   of start, end, every obstacle vertex and every existing trench
    //   endpoint, plus `GridPaddingM`. Each cell carries an integer grid
    //   coordinate.
    //
    //   A* over the cell grid from start to end:
    //     - 8-directional (orthogonal + diagonal) neighbor expansion.
    //     - g-score = Euclidean path length in model units; 1 grid cell =
    //       `RoutingOptions.GridStepM`.
    //     - Moves whose straight segment enters an obstacle interior carry
    //       the obstacle penalty.
    //     - Moves whose midpoint lies near an existing trench get a discount,
    //       so the router extends an existing corridor before forking.
    //     - There is no heuristic term (h = 0), so the search expands by
    //       cost alone.
    //
    //   The output holds one segment per grid step of the path.

    public sealed class TrenchSegment
    {
        /// <summary>
        /// Start and End are grid-cell corner points in model units; routed segments always carry
        /// zero bend radius, depth and width.
        /// </summary>
        public Point2d Start { get; }
        public Point2d End { get; }
        public double BendRadiusM { get; }
        public double DepthM { get; }
        public double WidthM { get; }

        public TrenchSegment(Point2d start, Point2d end, double bendRadiusM, double depthM, double widthM)
        {
            Start = start;
            End = end;
            BendRadiusM = bendRadiusM;
            DepthM = depthM;
            WidthM = widthM;
        }

        /// <summary>
        /// Euclidean length in model units. Routing skips existing trenches whose length is 1e-9 or
        /// less.
        /// </summary>
        public double LengthM { get { return Start.DistanceTo(End); } }
    }

    public sealed class RoutingObstacle
    {
        /// <summary>
        /// Simple polygon vertex list — the obstacle the router must steer
        /// around. The outline is treated as closed (the last vertex wraps
        /// back to the first).
        /// </summary>
        public IReadOnlyList<Point2d> Outline { get; }

        public RoutingObstacle(IReadOnlyList<Point2d> outline)
        {
            // A null outline becomes empty. Outlines with fewer than three vertices are never
            // treated as obstacles.
            Outline = outline ?? System.Array.Empty<Point2d>();
        }
    }

    /// <summary>
    /// Tunable knobs for the A* router. `GridStepM` is the cell size
    /// (default 1.0). `ObstaclePenalty` is the multiplier applied to the
    /// cost of a move THROUGH an obstacle (default 1e6, which dwarfs any
    /// valid geometric path length). `TrenchAlignmentBonus` is the fraction
    /// of a move's length that is discounted when the move's midpoint lies
    /// within half of max(WidthM, GridStepM) of an existing trench
    /// (default 0.5, i.e. half-cost along an existing trench).
    /// `MinEdgeWeight` is the floor for a single move's cost.
    /// `MaxGridCellsPerAxis` caps the axis length, so a runaway
    /// `GridStepM`/padding combination cannot allocate a huge array.
    /// </summary>
    public sealed class RoutingOptions
    {
        public double GridStepM { get; set; } = 1.0;
        public double ObstaclePenalty { get; set; } = 1e6;
        public double TrenchAlignmentBonus { get; set; } = 0.5;
        public double MinEdgeWeight { get; set; } = 0.001;
        public int MaxGridCellsPerAxis { get; set; } = 200;
        public double GridPaddingM { get; set; } = 5.0;
    }

    /// <summary>
    /// Output of <see cref="TrenchRouting.RoutePath"/>: an ordered list
    /// of trench segments (one per grid step of the path) and the total
    /// distance the route traversed. `Success` is false and
    /// `ErrorMessage` is populated when the router could not find any path
    /// within the grid bounds.
    /// </summary>
    public sealed class RoutingResult
    {
        /// <summary>
        /// Success is false only when the router returns through Failed.
        /// </summary>
        public bool Success { get; }
        public IReadOnlyList<TrenchSegment> Segments { get; }
        public double TotalLengthM { get; }
        public string ErrorMessage { get; }

        public RoutingResult(bool success, IReadOnlyList<TrenchSegment> segments, double totalLengthM, string errorMessage)
        {
            Success = success;
            // Null segments and message are normalised, so callers can enumerate Segments and read
            // ErrorMessage without null checks.
            Segments = segments ?? System.Array.Empty<TrenchSegment>();
            TotalLengthM = totalLengthM;
            ErrorMessage = errorMessage ?? "";
        }

        public static RoutingResult Failed(string reason)
        {
            return new RoutingResult(false, System.Array.Empty<TrenchSegment>(), 0.0, reason);
        }
    }

    public static class TrenchRouting
    {
        /// <summary>
        /// Convert AutoCAD drawing units (INSUNITS code) to metres.
        /// Returns 0.0 for unknown codes and for code 0 (unitless).
        /// Codes match AutoCAD's INSUNITS system variable:
        ///   1 Inches           0.0254
        ///   2 Feet             0.3048
        ///   3 Miles            1609.344
        ///   4 Millimeters      0.001
        ///   5 Centimeters      0.01
        ///   6 Meters           1.0
        ///   7 Kilometers       1000.0
        ///   8 Microinches      2.54e-8
        ///   9 Mils             2.54e-5
        ///   10 Yards           0.9144
        ///   11 Angstroms       1.0e-10
        ///   12 Nanometers      1.0e-9
        ///   13 Microns         1.0e-6
        ///   14 Decimeters      0.1
        ///   15 Dekameters      10.0
        ///   16 Hectometers     100.0
        ///   17 Gigameters      1.0e9
        ///   18 Astronomical    1.495978707e11
        ///   19 Lightyears      9.4607304725808e15
        ///   20 Parsecs         3.085677581491367e16
        ///   21 US Survey Feet  0.3048006096012192
        ///   22 US Survey Inch  0.0254000508001016
        ///   23 US Survey Yard  0.9144018288036576
        ///   24 US Survey Mile  1609.3472186944373
        /// </summary>
        public static double MetresPerDrawingUnitFromInsunits(int insunits)
        {
            // Factors convert one drawing unit to metres. For example, code 2 (feet) gives 0.3048,
            // so 10 drawing units are 3.048 m.
            switch (insunits)
            {
                case 1:  return 0.0254;
                case 2:  return 0.3048;
                case 3:  return 1609.344;
                case 4:  return 0.001;
                case 5:  return 0.01;
                case 6:  return 1.0;
                case 7:  return 1000.0;
                case 8:  return 2.54e-8;
                case 9:  return 2.54e-5;
                case 10: return 0.9144;
                case 11: return 1.0e-10;
                case 12: return 1.0e-9;
                case 13: return 1.0e-6;
                case 14: return 0.1;
                case 15: return 10.0;
                case 16: return 100.0;
                case 17: return 1.0e9;
                case 18: return 1.495978707e11;
                case 19: return 9.4607304725808e15;
                case 20: return 3.085677581491367e16;
                case 21: return 0.3048006096012192;
                case 22: return 0.0254000508001016;
                case 23: return 0.9144018288036576;
                case 24: return 1609.3472186944373;
                // Zero means the unit is unknown. OptionsForDrawingUnits treats zero as metres, so
                // callers must not divide by it.
                default: return 0.0;
            }
        }

        /// <summary>
        /// Build a RoutingOptions whose GridStepM and GridPaddingM are
        /// expressed in AutoCAD model units (GridStepM = 1.0 meaning
        /// "one metre along the drawing").
        /// </summary>
        public static RoutingOptions OptionsForDrawingUnits(int insunits,
                                                            double gridStepM = 1.0,
                                                            double gridPaddingM = 5.0)
        {
            // The grid step and padding are divided by metres-per-unit to convert metres into
            // drawing units. For example, 1 m in a millimetre drawing gives 1 / 0.001 = 1000
            // units.
            double metresPerUnit = MetresPerDrawingUnitFromInsunits(insunits);
            // The negated comparison also catches NaN, which a plain "<= 0" test would let
            // through.
            if (!(metresPerUnit > 0.0) || double.IsInfinity(metresPerUnit))
            {
                // Unknown or zero — treat as if the drawing is already in metres.
                metresPerUnit = 1.0;
            }
            return new RoutingOptions
            {
                GridStepM    = gridStepM / metresPerUnit,
                GridPaddingM = gridPaddingM / metresPerUnit
            };
        }

        /// <summary>
        /// Routes a trench path from <paramref name="start"/> to
        /// <paramref name="end"/> on a `options.GridStepM`-square grid.
        /// The grid bounds the union of the start/end points, every
        /// obstacle vertex and every existing trench's endpoints, padded
        /// outward by `options.GridPaddingM`. Returns one segment per
        /// grid step of the path plus the total traversed length.
        /// </summary>
        public static RoutingResult RoutePath(
            Point2d start,
            Point2d end,
            IReadOnlyList<RoutingObstacle> obstacles,
            IReadOnlyList<TrenchSegment> existingTrenches,
            RoutingOptions options)
        {
            // Null inputs are replaced by defaults or empty lists, so the loops below never see
            // null collections.
            if (options == null) options = new RoutingOptions();
            obstacles = obstacles ?? Array.Empty<RoutingObstacle>();
            existingTrenches = existingTrenches ?? Array.Empty<TrenchSegment>();

            // Coincident endpoints succeed without building a grid, even when GridStepM is
            // invalid.
            if (start.DistanceTo(end) < 1e-9)
            {
                // Trivial — return one zero-length segment.
                return new RoutingResult(true, new[] { new TrenchSegment(start, end, 0, 0, 0) }, 0.0, "");
            }

            // A zero or negative step would give infinite or negative cell counts in the division
            // below.
            if (options.GridStepM <= 0.0)
            {
                return RoutingResult.Failed("GridStepM must be > 0");
            }

            // Compute the grid bounds.
            double minX = Math.Min(start.X, end.X), minY = Math.Min(start.Y, end.Y);
            double maxX = Math.Max(start.X, end.X), maxY = Math.Max(start.Y, end.Y);
            // A local function captures the bounds by reference, so every call widens the same
            // four variables.
            void Expand(Point2d p)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }
            foreach (var ob in obstacles)
            {
                foreach (var v in ob.Outline) Expand(v);
            }
            foreach (var t in existingTrenches)
            {
                Expand(t.Start);
                Expand(t.End);
            }
            minX -= options.GridPaddingM;
            minY -= options.GridPaddingM;
            maxX += options.GridPaddingM;
            maxY += options.GridPaddingM;

            // The +1 counts both ends of the extent. For example, a 10 m extent with a 1 m step
            // gives ceil(10) + 1 = 11 cells.
            int cellsX = (int)Math.Ceiling((maxX - minX) / options.GridStepM) + 1;
            int cellsY = (int)Math.Ceiling((maxY - minY) / options.GridStepM) + 1;
            // A large negative padding can invert the extent and make the cell counts zero or
            // negative.
            if (cellsX <= 0 || cellsY <= 0)
            {
                return RoutingResult.Failed("degenerate grid extent");
            }
            // The default cap of 200 allows at most 200 x 200 = 40,000 nodes per search.
            if (cellsX > options.MaxGridCellsPerAxis || cellsY > options.MaxGridCellsPerAxis)
            {
                return RoutingResult.Failed(
                    $"grid {cellsX}x{cellsY} exceeds MaxGridCellsPerAxis " +
                    $"({options.MaxGridCellsPerAxis}); increase GridStepM " +
                    "or shrink the extent");
            }

            // Convert start/end into integer grid coords (round to nearest cell).
            int startGx = ClampInt((int)Math.Round((start.X - minX) / options.GridStepM), 0, cellsX - 1);
            int startGy = ClampInt((int)Math.Round((start.Y - minY) / options.GridStepM), 0, cellsY - 1);
            int endGx = ClampInt((int)Math.Round((end.X - minX) / options.GridStepM), 0, cellsX - 1);
            int endGy = ClampInt((int)Math.Round((end.Y - minY) / options.GridStepM), 0, cellsY - 1);

            // Node IDs are row-major, y * cellsX + x. The same encoding is decoded with / and %
            // below.
            int startNode = startGy * cellsX + startGx;
            int endNode = endGy * cellsX + endGx;

            // Pre-bucket obstacle outlines once so we can check segment-in-polygon
            // per A* step without re-binding the input lists.
            var obstacleOutlines = new List<Point2d[]>(obstacles.Count);
            foreach (var ob in obstacles)
            {
                // Outlines with fewer than three vertices cannot enclose an area, so they are
                // dropped here.
                if (ob.Outline.Count >= 3)
                {
                    var arr = new Point2d[ob.Outline.Count];
                    for (int i = 0; i < arr.Length; i++) arr[i] = ob.Outline[i];
                    obstacleOutlines.Add(arr);
                }
            }

            // Pre-build list of trench center-lines and their widths for alignment bonus.
            var trenchCenters = new List<TrenchSegment>(existingTrenches.Count);
            foreach (var t in existingTrenches)
            {
                if (t != null && t.LengthM > 1e-9)
                {
                    trenchCenters.Add(t);
                }
            }

            // 4-directional expansion (orthogonal only) + 4 diagonals.
            // Zip those into one loop with explicit (dx, dy) pairs.
            int[] dxs = { 0, 1, 1, 1, 0, -1, -1, -1 };
            int[] dys = { 1, 1, 0, -1, -1, -1, 0, 1 };

            int totalNodes = cellsX * cellsY;
            // g-scores keyed by node ID (+infinity = unvisited) and the
            // predecessor of each node (-1 = none), held in plain arrays.
            double[] gScore = new double[totalNodes];
            int[] cameFrom = new int[totalNodes];
            // Every node starts unreached. -1 ends the predecessor walk during reconstruction.
            for (int i = 0; i < totalNodes; i++)
            {
                gScore[i] = double.PositiveInfinity;
                cameFrom[i] = -1;
            }
            gScore[startNode] = 0.0;

            var open = new BinaryHeap();
            open.Push(startNode, 0.0);

            bool found = false;
            while (open.Count > 0)
            {
                open.Pop(out int current, out double curG);
                // Improved nodes are pushed again rather than decreased in the heap. Any popped
                // entry whose key exceeds the stored g is outdated and skipped.
                if (curG > gScore[current])
                {
                    // Stale entry; cheaper lookup than removing from the heap.
                    continue;
                }
                // Stop on the first pop of the goal. Nonnegative edge costs make its g final at
                // that point.
                if (current == endNode)
                {
                    found = true;
                    break;
                }

                int cy0 = current / cellsX;
                int cx0 = current % cellsX;
                // Explicit world-units cell-centers for the cost computation.
                double ax = minX + cx0 * options.GridStepM;
                double ay = minY + cy0 * options.GridStepM;

                for (int k = 0; k < 8; k++)
                {
                    int nx = cx0 + dxs[k];
                    int ny = cy0 + dys[k];
                    if (nx < 0 || nx >= cellsX || ny < 0 || ny >= cellsY) continue;
                    int neighbor = ny * cellsX + nx;
                    double bx = minX + nx * options.GridStepM;
                    double by = minY + ny * options.GridStepM;

                    // Cost of moving from current to neighbor = Euclidean distance,
                    // plus the obstacle penalty if the move enters an obstacle's
                    // interior, minus a discount if the move's midpoint lies near
                    // an existing trench (nudges the router to use existing
                    // trench alignment).
                    double mx = 0.5 * (ax + bx);
                    double my = 0.5 * (ay + by);
                    double diff = bx - ax;
                    double diffY = by - ay;
                    double baseCost = Math.Sqrt(diff * diff + diffY * diffY);
                    // Edge costs stay at least MinEdgeWeight, so Dijkstra ordering remains valid.
                    double edgeCost = baseCost;

                    // Check if the straight-line segment from current→neighbor
                    // passes through any obstacle's interior.
                    bool obstacleOnPath = false;
                    for (int oi = 0; oi < obstacleOutlines.Count; oi++)
                    {
                        if (SegmentEntersObstacleInterior(ax, ay, bx, by, obstacleOutlines[oi]))
                        {
                            obstacleOnPath = true;
                            break;
                        }
                    }
                    if (obstacleOnPath)
                    {
                        // A penalised move is still allowed. Routes through obstacles stay
                        // possible but cost about a million times more, so "unreachable" occurs
                        // only when nothing is enqueued.
                        edgeCost += baseCost * options.ObstaclePenalty;
                    }

                    // Reward alignment with existing trenches.
                    // The distance from the PATH MIDPOINT to the closest
                    // existing-trench segment governs whether this move aligns.
                    double trenchAlignGain = 0.0;
                    for (int ti = 0; ti < trenchCenters.Count; ti++)
                    {
                        TrenchSegment t = trenchCenters[ti];
                        // The band is at least half a grid step, so narrow trenches still catch
                        // the midpoints of adjacent moves.
                        double halfWidth = 0.5 * Math.Max(t.WidthM, options.GridStepM);
                        double perpDist = DistancePointToSegment(mx, my, t.Start.X, t.Start.Y, t.End.X, t.End.Y);
                        if (WithinAlignmentBand(perpDist, halfWidth))
                        {
                            double bonus = baseCost * options.TrenchAlignmentBonus;
                            // Only the single largest bonus applies. Overlapping trenches do not
                            // stack discounts.
                            if (bonus > trenchAlignGain) trenchAlignGain = bonus;
                        }
                    }
                    edgeCost -= trenchAlignGain;

                    // Floor the edge cost so A* still makes progress through
                    // long flat regions.
                    if (edgeCost < options.MinEdgeWeight) edgeCost = options.MinEdgeWeight;

                    double gNew = curG + edgeCost;
                    if (gNew < gScore[neighbor])
                    {
                        gScore[neighbor] = gNew;
                        cameFrom[neighbor] = current;
                        // Key = g alone (no heuristic term).
                        open.Push(neighbor, gNew);
                    }
                }
            }

            // "found" alone guards the exit. The infinity check repeats it for the end node.
            if (!found || double.IsPositiveInfinity(gScore[endNode]))
            {
                return RoutingResult.Failed("destination unreachable - obstacles fully enclose start or end");
            }

            // Reconstruct the cell-level path by walking cameFrom from end back
            // to start; gives us a reversed list of node IDs.
            var rawPath = new List<int> { endNode };
            int cur = endNode;
            // The guard bounds the walk to the node count, so a corrupted predecessor chain cannot
            // loop forever.
            int guard = totalNodes + 1;
            while (cur != startNode && guard-- > 0)
            {
                cur = cameFrom[cur];
                if (cur < 0) break;
                rawPath.Add(cur);
            }
            if (cur != startNode)
            {
                return RoutingResult.Failed("path reconstruction failed");
            }
            rawPath.Reverse();

            // Convert cell IDs back into 2D points, one segment per grid step.
            var outSegments = new List<TrenchSegment>(rawPath.Count - 1);
            double totalLen = 0.0;
            for (int i = 1; i < rawPath.Count; i++)
            {
                int prevNode = rawPath[i - 1];
                int curNode = rawPath[i];
                int prevGy = prevNode / cellsX, prevGx = prevNode % cellsX;
                int curGy = curNode / cellsX, curGx = curNode % cellsX;
                Point2d p1 = new Point2d(minX + prevGx * options.GridStepM, minY + prevGy * options.GridStepM);
                Point2d p2 = new Point2d(minX + curGx * options.GridStepM, minY + curGy * options.GridStepM);
                outSegments.Add(new TrenchSegment(p1, p2, 0.0, 0.0, 0.0));
                // Total length is geometric only. It omits penalties and discounts, so it differs
                // from the search cost.
                totalLen += p1.DistanceTo(p2);
            }

            return new RoutingResult(true, outSegments, totalLen, "");
        }

        // ------------------------------------------------------------------
        // Binary min-heap keyed by (node, key) pairs.
        // ------------------------------------------------------------------
        private sealed class BinaryHeap
        {
            private struct Entry { public int Node; public double Key; }
            /// <summary>
            /// Capacity starts at 64 and doubles when full. Entries are never removed except by
            /// Pop.
            /// </summary>
            private Entry[] _data = new Entry[64];
            private int _count;
            public int Count { get { return _count; } }

            public void Push(int node, double key)
            {
                if (_count == _data.Length)
                {
                    var bigger = new Entry[_data.Length * 2];
                    Array.Copy(_data, bigger, _count);
                    _data = bigger;
                }
                _data[_count] = new Entry { Node = node, Key = key };
                SiftUp(_count);
                _count++;
            }

            /// <summary>
            /// The caller must check Count first. Popping an empty heap reads a stale slot or
            /// throws.
            /// </summary>
            public void Pop(out int node, out double key)
            {
                node = _data[0].Node;
                key = _data[0].Key;
                _count--;
                if (_count > 0)
                {
                    // The last entry moves to the root and sinks until the heap order holds again.
                    _data[0] = _data[_count];
                    SiftDown(0);
                }
            }

            private void SiftUp(int i)
            {
                while (i > 0)
                {
                    int parent = (i - 1) / 2;
                    // Equal keys stop the sift, so ties keep their relative order only where no
                    // swap happens.
                    if (!(_data[i].Key < _data[parent].Key)) break;
                    Entry tmp = _data[i]; _data[i] = _data[parent]; _data[parent] = tmp;
                    i = parent;
                }
            }

            private void SiftDown(int i)
            {
                while (true)
                {
                    int left = 2 * i + 1, right = 2 * i + 2, min = i;
                    if (left < _count && _data[left].Key < _data[min].Key) min = left;
                    if (right < _count && _data[right].Key < _data[min].Key) min = right;
                    if (min == i) break;
                    Entry tmp = _data[i]; _data[i] = _data[min]; _data[min] = tmp;
                    i = min;
                }
            }
        }

        // ------------------------------------------------------------------
        // Helpers.
        // ------------------------------------------------------------------
        private static int ClampInt(int v, int lo, int hi)
        {
            // Rounding can reach one past the edge, so clamping keeps indices inside the array.
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        /// <summary>
        /// True when segment (ax,ay)-(bx,by) has positive-length overlap
        /// with the polygon's interior.
        ///
        /// Approach: the segment midpoint is tested first. Otherwise every
        /// edge crossing parameter in (0,1) is collected (for edges collinear
        /// with the segment, the projections of both edge endpoints), the
        /// parameters are sorted, and the midpoint between each consecutive
        /// pair is tested with PointInPolygon.
        /// </summary>
        internal static bool SegmentEntersObstacleInterior(double ax, double ay, double bx, double by, Point2d[] outline)
        {
            // Zero-length moves and degenerate outlines never count as entering.
            if (outline == null || outline.Length < 3) return false;
            double adx = bx - ax, ady = by - ay;
            double segLenSq = adx * adx + ady * ady;
            if (segLenSq == 0.0) return false;

            double midCheckX = 0.5 * (ax + bx), midCheckY = 0.5 * (ay + by);
            // The fast path is one midpoint test. It covers most grid moves that cut straight
            // through an obstacle.
            if (PointInPolygon(midCheckX, midCheckY, outline)) return true;

            // For each polygon edge e = [q0, q1], solve the 2D line-line
            // intersection system
            //   A + s*AD = Q0 + t*ED
            // where AD = (BX - AX, BY - AY) and ED = (q1 - q0).
            // The system has exactly one solution when not collinear
            // (z = ADX*EDY - ADY*EDX ≠ 0); s is kept when it lies in (0,1)
            // and t lies in [0,1].
            var intersections = new List<double> { 0.0, 1.0 };
            int prev = outline.Length - 1;
            for (int ei = 0; ei < outline.Length; ei++)
            {
                double q0x = outline[prev].X, q0y = outline[prev].Y;
                double edx = outline[ei].X - q0x;
                double edy = outline[ei].Y - q0y;
                double rx = q0x - ax;
                double ry = q0y - ay;
                double z = adx * edy - ady * edx;

                // Exact zero is tested, so nearly parallel edges take the intersection branch and
                // may give large s values, which the range check then drops.
                if (z != 0.0)
                {
                    // Non-collinear — single intersection candidate.
                    double s = (rx * edy - ry * edx) / z;
                    double t = (rx * ady - ry * adx) / z;
                    if (s > 0.0 && s < 1.0 && t >= 0.0 && t <= 1.0)
                    {
                        intersections.Add(s);
                    }
                }
                else
                {
                    // Parallel — project both edge endpoints onto the
                    // segment's parameter line and keep those in (0, 1).
                    double t0 = (rx * adx + ry * ady) / segLenSq;
                    // t1 adds the edge direction's projection to t0. The two values are the
                    // segment parameters of q0 and q1.
                    double t1 = t0 + (edx * adx + edy * ady) / segLenSq;
                    if (t0 > 0.0 && t0 < 1.0) intersections.Add(t0);
                    if (t1 > 0.0 && t1 < 1.0) intersections.Add(t1);
                }
                prev = ei;
            }
            intersections.Sort();
            for (int i = 1; i < intersections.Count; i++)
            {
                // Dedupe coincident crossings (e.g. two edges meeting at a
                // vertex the segment passes through) so the midpoint of the
                // span between two consecutive intersections is always genuine.
                if (intersections[i] <= intersections[i - 1]) continue;
                double mid = 0.5 * (intersections[i - 1] + intersections[i]);
                // Span midpoints lie strictly between crossings, so each is inside or outside for
                // the whole span.
                if (PointInPolygon(ax + mid * adx, ay + mid * ady, outline))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Standard ray-parity point-in-polygon test. Outline is assumed
        /// closed (last vertex wraps back to first) — the
        /// <c>(yi > y) != (yj > y)</c> guard naturally handles the wrap.
        /// Points on (or within a tiny tolerance of) an edge return
        /// false: the boundary is outside the penalty zone.
        /// </summary>
        internal static bool PointInPolygon(double px, double py, Point2d[] outline)
        {
            if (outline == null || outline.Length < 3) return false;
            bool inside = false;
            int n = outline.Length;
            int prev = n - 1;
            for (int i = 0; i < n; i++)
            {
                double xi = outline[i].X, yi = outline[i].Y;
                double xj = outline[prev].X, yj = outline[prev].Y;
                prev = i;

                // Distance-to-edge pre-check rejects points ON the
                // boundary. The tolerance is `1e-10 × edge_length`.
                double edx = xi - xj, edy = yi - yj;
                double edgeLenSq = edx * edx + edy * edy;
                double tol = 1e-10 * Math.Sqrt(edgeLenSq);
                double d = DistancePointToSegment(px, py, xi, yi, xj, yj);
                // Boundary points return false at once, so a move along an obstacle edge gets no
                // penalty.
                if (d <= tol) return false;

                // Standard ray-parity test.
                if ((yi > py) != (yj > py))
                {
                    // 1e-30 prevents division by zero. The branch guard already makes yj differ
                    // from yi here.
                    double intersectX = (xj - xi) * (py - yi) / (yj - yi + 1e-30) + xi;
                    if (px < intersectX)
                    {
                        inside = !inside;
                    }
                }
            }
            return inside;
        }

        /// <summary>
        /// Returns true when <paramref name="d"/> falls within
        /// <paramref name="half"/> (with a tiny relative epsilon to
        /// avoid IEEE-754 artifacts at band edges).
        /// </summary>
        public static bool WithinAlignmentBand(double d, double half)
        {
            // For example, half = 0.5 accepts d up to 0.5000000005.
            return d <= half * (1.0 + 1e-9);
        }

        /// <summary>
        /// Minimum distance from a query point to a 2D line segment.
        /// Used by the A* router for the trench alignment discount and by
        /// the point-in-polygon boundary check.
        /// </summary>
        internal static double DistancePointToSegment(double px, double py,
                                                      double ax, double ay,
                                                      double bx, double by)
        {
            double dx = bx - ax, dy = by - ay;
            double lenSq = dx * dx + dy * dy;
            // A degenerate segment falls back to point-to-point distance, avoiding division by
            // near-zero length.
            if (lenSq < 1e-30)
            {
                double ex = px - ax, ey = py - ay;
                return Math.Sqrt(ex * ex + ey * ey);
            }
            double t = ((px - ax) * dx + (py - ay) * dy) / lenSq;
            // Clamping t to [0, 1] measures to the nearer endpoint when the projection falls
            // outside the segment.
            if (t < 0.0) t = 0.0;
            else if (t > 1.0) t = 1.0;
            double cx = ax + t * dx, cy = ay + t * dy;
            double ufx = px - cx, ufy = py - cy;
            return Math.Sqrt(ufx * ufx + ufy * ufy);
        }
    }
}
