/*
 * Holds a refined inverter-point result, an immutable module rectangle, and ModuleClearanceIndex,
 * which decides whether a point keeps its required distances. Clear runs its checks in a fixed
 * order and returns false at the first one that fails. The roof edge is checked only for points
 * outside the array bounds. Module rectangles are found in a square window of grid cells, then
 * each keep-out polygon is tested for containment. Last, keep-out edge segments bucketed by cell
 * are checked against KeepOutClearance. The index constructor sets nothing, so Cell, Reach, the
 * cell maps, bounds and clearances must be filled before Clear is called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Can only be built inside the assembly because its constructor is internal. All properties
    /// are read-only once built.
    /// </summary>
    public sealed class RefinedInverterPoint
    {
        public bool Refined { get; }
        public double X { get; }
        public double Y { get; }
        public int CandidatesTested { get; }
        public int FeasibleCandidates { get; }
        public double Cost { get; }
        public int Crossings { get; }
        public string Reason { get; }

        internal RefinedInverterPoint(
            bool refined, double x, double y, int tested, int feasible, double cost, string reason,
            int crossings = -1)
        {
            Refined = refined;
            X = x;
            Y = y;
            CandidatesTested = tested;
            FeasibleCandidates = feasible;
            Cost = cost;
            Crossings = crossings;
            Reason = reason;
        }
    }

    /// <summary>
    /// Clear does not read AngleRadians. It uses the ExtentX and ExtentY stored next to each
    /// rectangle in Cells.
    /// </summary>
    public readonly struct ModuleRect
    {
        public ModuleRect(double x, double y, double width, double height, double angleRadians)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            AngleRadians = angleRadians;
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
        public double AngleRadians { get; }
    }

    /// <summary>Spatial clearance index over the module rectangles and keep-outs.</summary>
    public sealed class ModuleClearanceIndex
    {
        // Per cell: the module rectangles with their half-extents.
        internal double Cell;
        /// <summary>
        /// Reach is added to the clearance when sizing the search window, so a module bucketed
        /// several cells away whose body extends toward the point is still visited.
        /// </summary>
        internal double Reach;
        internal double L;
        /// <summary>
        /// Keys are the floored cell indices stored as doubles, and must be built the same way as
        /// the lookup in Clear, Math.Floor(coord / Cell).
        /// </summary>
        internal readonly Dictionary<(double, double), List<(ModuleRect Rect, double ExtentX, double ExtentY)>> Cells =
            new Dictionary<(double, double), List<(ModuleRect, double, double)>>();
        internal List<KeepOut> KeepOuts = new List<KeepOut>();
        internal Dictionary<(long, long), List<(double X1, double Y1, double X2, double Y2)>> KeepOutCells =
            new Dictionary<(long, long), List<(double, double, double, double)>>();
        internal double MinX, MinY, MaxX, MaxY;
        // Outside these bounds a point must lie inside the roof edge and keep its clearance from it.
        internal double ArrayMinX, ArrayMinY, ArrayMaxX, ArrayMaxY;
        internal KeepOut RoofEdge;
        internal double RoofEdgeClearance;
        internal int KeepOutVertices;
        internal int KeepOutCellEntries;
        /// <summary>
        /// A value of zero turns off the keep-out segment-distance check entirely.
        /// </summary>
        internal double KeepOutClearance;

        internal ModuleClearanceIndex()
        {
        }

        /// <summary>
        /// The clearance argument applies only to modules. The roof-edge and keep-out checks use
        /// their own stored clearances.
        /// </summary>
        internal bool Clear(double x, double y, double clearance)
        {
            if (RoofEdge != null && (x < ArrayMinX || x > ArrayMaxX || y < ArrayMinY || y > ArrayMaxY))
            {
                if (!RoofEdge.Contains(x, y))
                {
                    return false;
                }

                (double X, double Y)[] edge = RoofEdge.Points;
                // j trails i, so the closing edge from the last vertex back to the first is also
                // checked.
                for (int i = 0, j = edge.Length - 1; i < edge.Length; j = i++)
                {
                    if (SegmentDistance(x, y, edge[j].X, edge[j].Y, edge[i].X, edge[i].Y) < RoofEdgeClearance)
                    {
                        return false;
                    }
                }
            }

            // Example: clearance 0.5, Reach 1.2, Cell 1 gives span = ceil(1.7) = 2. That makes a
            // 5×5 block of cells centred on the point's cell.
            double span = Math.Ceiling((clearance + Reach) / Cell);
            double cellX = Math.Floor(x / Cell);
            double cellY = Math.Floor(y / Cell);
            for (double cx = cellX - span; cx <= cellX + span; cx++)
            {
                for (double cy = cellY - span; cy <= cellY + span; cy++)
                {
                    if (!Cells.TryGetValue((cx, cy), out List<(ModuleRect Rect, double ExtentX, double ExtentY)> modules))
                    {
                        continue;
                    }

                    foreach ((ModuleRect Rect, double ExtentX, double ExtentY) module in modules)
                    {
                        // These lines measure the distance from the point to an axis-aligned box
                        // with half-extents ExtentX and ExtentY centred on the rectangle, which is
                        // zero inside it. Example: point (3, 0), centre (0, 0), ExtentX 1 gives dx
                        // = 2.
                        double dx = Math.Max(0, Math.Abs(x - module.Rect.X) - module.ExtentX);
                        double dy = Math.Max(0, Math.Abs(y - module.Rect.Y) - module.ExtentY);
                        if (Math.Sqrt(dx * dx + dy * dy) < clearance)
                        {
                            return false;
                        }
                    }
                }
            }

            // Every keep-out is tested for containment with no spatial filter. A point deep inside
            // a large keep-out is rejected even when it is far from all of that keep-out's edges.
            foreach (KeepOut keepOut in KeepOuts)
            {
                if (keepOut.Contains(x, y))
                {
                    return false;
                }
            }

            if (KeepOutCells.Count == 0 || KeepOutClearance == 0)
            {
                return true;
            }

            // The cell range is widened by KeepOutClearance on each side, so any segment within
            // that distance lies in a visited cell.
            long fromX = InverterPointRefiner.KeepOutCell(x - KeepOutClearance, Cell);
            long toX = InverterPointRefiner.KeepOutCell(x + KeepOutClearance, Cell);
            long fromY = InverterPointRefiner.KeepOutCell(y - KeepOutClearance, Cell);
            long toY = InverterPointRefiner.KeepOutCell(y + KeepOutClearance, Cell);
            for (long kx = fromX; kx <= toX; kx++)
            {
                for (long ky = fromY; ky <= toY; ky++)
                {
                    if (!KeepOutCells.TryGetValue((kx, ky), out List<(double X1, double Y1, double X2, double Y2)> segments))
                    {
                        continue;
                    }

                    foreach ((double X1, double Y1, double X2, double Y2) segment in segments)
                    {
                        if (SegmentDistance(x, y, segment.X1, segment.Y1, segment.X2, segment.Y2) < KeepOutClearance)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        // Distance from the point to the segment (x1, y1)-(x2, y2).
        private static double SegmentDistance(double x, double y, double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1;
            double dy = y2 - y1;
            double lengthSquared = dx * dx + dy * dy;
            // Clamping t to [0, 1] projects onto the segment rather than the infinite line. A
            // zero-length segment reduces to the distance to (x1, y1). Example: point (1, 1) and
            // segment (0, 0)-(2, 0) give t = 0.5 and a distance of 1.
            double t = lengthSquared == 0
                ? 0
                : Math.Max(0, Math.Min(1, ((x - x1) * dx + (y - y1) * dy) / lengthSquared));
            double px = x - (x1 + t * dx);
            double py = y - (y1 + t * dy);
            return Math.Sqrt(px * px + py * py);
        }

        /// <summary>
        /// MinX..MaxY must bound Points, because Contains uses them as a quick reject before the
        /// ray test.
        /// </summary>
        internal sealed class KeepOut
        {
            internal (double X, double Y)[] Points;
            internal double MinX, MinY, MaxX, MaxY;

            // The exact even-odd point-in-polygon test.
            internal bool Contains(double x, double y)
            {
                // A polygon with fewer than three vertices never contains a point.
                if (Points.Length < 3 || x < MinX || x > MaxX || y < MinY || y > MaxY)
                {
                    return false;
                }

                bool inside = false;
                for (int i = 0, j = Points.Length - 1; i < Points.Length; j = i++)
                {
                    (double X, double Y) a = Points[i];
                    (double X, double Y) b = Points[j];
                    // The half-open test (a.Y > y) != (b.Y > y) skips horizontal edges, so b.Y -
                    // a.Y is never zero in the division, and a vertex lying exactly on the ray is
                    // counted once.
                    if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * ((y - a.Y) / (b.Y - a.Y)) + a.X)
                    {
                        inside = !inside;
                    }
                }
                return inside;
            }
        }
    }
}
