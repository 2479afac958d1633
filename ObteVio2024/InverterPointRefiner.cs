/*
 * Picks a placement point for each inverter by searching a grid of candidate points around the
 * vertices of the strings assigned to it. Each candidate is kept only if the clearance index
 * accepts it. Kept candidates are ranked by a distance cost, and the cheapest few are then
 * re-ranked by how many homerun segments of other inverters they would cross. BuildIndex creates
 * the module index first; AddKeepOuts and SetRoofEdge then write obstacle data into that same
 * index, and Refine reads it. RefineAll runs Refine over inverters in ascending key order for
 * several passes, writing each accepted point back into the shared positions so later refinements
 * see it. RefineBuckets adapts handle-based inputs to RefineAll and reports one message per
 * inverter.
 */
using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Lengths whose names end in L are multiples of index.L, the module long side given to
    /// BuildIndex.
    /// </summary>
    public static class InverterPointRefiner
    {
        /// <summary>
        /// Refine coarsens its grid step until the estimated candidate count is at most this bound.
        /// </summary>
        public const int MaxCandidatesPerInverter = 40_000;
        /// <summary>
        /// Only this many of the cheapest clear candidates, by base cost, get crossing counts.
        /// </summary>
        public const int CrossingTopK = 300;
        /// <summary>
        /// When more homerun segments than this are passed in, Refine skips the crossing stage
        /// entirely and picks purely by cost.
        /// </summary>
        public const int MaxCrossingSegments = 2000;
        /// <summary>
        /// Number of RefineAll passes that RefineBuckets requests.
        /// </summary>
        public const int CrossingPasses = 2;
        /// <summary>
        /// Cost added per crossing. With the divisors below, one crossing weighs as much as 20 L of
        /// summed homerun distance, or 3 L of distance to the nearest string.
        /// </summary>
        public const double CrossingPenalty = 1.0;
        /// <summary>
        /// Clearance passed to index.Clear for every candidate, scaled by index.L.
        /// </summary>
        public const double ClearanceL = 0.5;
        /// <summary>
        /// Starting grid step before any coarsening.
        /// </summary>
        public const double StepL = 0.25;
        /// <summary>
        /// Margin added on each side of the strings' bounding box to form the search box.
        /// </summary>
        public const double SearchL = 6.0;
        /// <summary>
        /// Divisor, in L, for the summed string distances in Cost.
        /// </summary>
        public const double HomerunUnit = 20.0;
        /// <summary>
        /// Divisor, in L, for the single smallest string distance in Cost.
        /// </summary>
        public const double OffsetUnit = 3.0;
        /// <summary>
        /// Default keep-out clearance. ResolveKeepOutClearanceL also falls back to it.
        /// </summary>
        public const double KeepOutClearanceL = 1.0;
        public const double MaxKeepOutClearanceL = 8.0;
        /// <summary>
        /// The four limits below are checked in AddKeepOuts before the index is changed. Each
        /// counts the new items plus the ones already stored in the index.
        /// </summary>
        public const int MaxKeepOuts = 10_000;
        public const int MaxKeepOutVertices = 200_000;
        public const int MaxCellsPerKeepOutEdge = 4096;
        public const int MaxKeepOutCellEntries = 2_000_000;

        /// <summary>
        /// True only for ordinary numbers: NaN and both infinities fail.
        /// </summary>
        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Returns a stored clearance unchanged when it lies in [0, MaxKeepOutClearanceL]; anything
        /// else is replaced by the default rather than clamped. For example, 12 gives 1.0, not 8.0.
        /// </summary>
        public static double ResolveKeepOutClearanceL(double stored)
        {
            return Finite(stored) && stored >= 0.0 && stored <= MaxKeepOutClearanceL
                ? stored
                : KeepOutClearanceL;
        }

        /// <summary>
        /// Maps a coordinate to its integer grid cell as floor(coordinate / cell). For example,
        /// -0.5 with cell 4 gives -1.
        /// </summary>
        internal static long KeepOutCell(double coordinate, double cell)
        {
            double floor = Math.Floor(coordinate / cell);
            // Rejects values beyond the long range. Values at or above 2^63 fail because
            // (double)long.MaxValue rounds up to 2^63. This is why the checked cast below cannot
            // overflow.
            if (!Finite(floor) || floor < long.MinValue || floor >= long.MaxValue)
            {
                throw new ArgumentException("outlines cell indices must fit in long", "outlines");
            }

            return checked((long)floor);
        }

        /// <summary>
        /// Appends keep-out outlines to the index and records each edge in every grid cell the edge
        /// passes through. All limits are checked, and every cell index is computed, before
        /// anything is written. An exception therefore leaves the index exactly as it was. An empty
        /// outlines list returns without changes once the arguments are validated.
        /// </summary>
        public static void AddKeepOuts(
            ModuleClearanceIndex index,
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> outlines,
            double clearanceL = KeepOutClearanceL)
        {
            if (index == null)
            {
                throw new ArgumentException("index must not be null", nameof(index));
            }

            if (outlines == null)
            {
                throw new ArgumentException("outlines must not be null", nameof(outlines));
            }

            if (!Finite(clearanceL)
                || clearanceL < 0.0
                || clearanceL > MaxKeepOutClearanceL)
            {
                throw new ArgumentException(
                    "clearanceL must be finite, non-negative and at most MaxKeepOutClearanceL",
                    nameof(clearanceL));
            }

            // Written as a subtraction so that the sum of new and existing counts cannot overflow
            // int. The vertex and entry checks below use the same pattern.
            if (outlines.Count > MaxKeepOuts - index.KeepOuts.Count)
            {
                throw new ArgumentException("outlines exceed MaxKeepOuts", nameof(outlines));
            }

            List<ModuleClearanceIndex.KeepOut> added = new List<ModuleClearanceIndex.KeepOut>();
            // Running vertex total over existing and new outlines; it is stored back only on
            // commit.
            int rings = index.KeepOutVertices;
            foreach (IReadOnlyList<(double X, double Y)> outline in outlines)
            {
                // A two-point outline is a single segment. Three or more points form a closed
                // ring.
                if (outline == null || outline.Count < 2)
                {
                    throw new ArgumentException(
                        "outlines must contain at least two points per outline",
                        nameof(outlines));
                }

                if (outline.Count > MaxKeepOutVertices - rings)
                {
                    throw new ArgumentException(
                        "outlines exceed MaxKeepOutVertices",
                        nameof(outlines));
                }

                rings += outline.Count;

                ModuleClearanceIndex.KeepOut ko =
                    new ModuleClearanceIndex.KeepOut
                    {
                        Points = new (double X, double Y)[outline.Count],
                        MinX = double.PositiveInfinity,
                        MinY = double.PositiveInfinity,
                        MaxX = double.NegativeInfinity,
                        MaxY = double.NegativeInfinity
                    };

                for (int i = 0; i < outline.Count; i++)
                {
                    (double X, double Y) p = outline[i];
                    if (!Finite(p.X) || !Finite(p.Y))
                    {
                        throw new ArgumentException(
                            "outlines coordinates must be finite",
                            nameof(outlines));
                    }

                    ko.Points[i] = p;
                    ko.MinX = Math.Min(ko.MinX, p.X);
                    ko.MaxX = Math.Max(ko.MaxX, p.X);
                    ko.MinY = Math.Min(ko.MinY, p.Y);
                    ko.MaxY = Math.Max(ko.MaxY, p.Y);
                }

                added.Add(ko);
            }

            if (added.Count == 0)
            {
                return;
            }

            // First pass: sizes the work so the limits can be enforced before any cell list is
            // touched. The estimate is the Manhattan cell distance plus one, which equals the
            // number of cells the walk below visits. For example, with cell 4, (1,1) to (9,1)
            // spans cells x 0..2, so the estimate is 3.
            int projectedEntries = index.KeepOutCellEntries;
            foreach (ModuleClearanceIndex.KeepOut ko in added)
            {
                // A two-point outline gets one edge; otherwise the modulo adds the closing edge
                // from the last point back to the first.
                int n = ko.Points.Length == 2 ? 1 : ko.Points.Length;
                for (int i = 0; i < n; i++)
                {
                    (double X, double Y) a = ko.Points[i];
                    (double X, double Y) b = ko.Points[(i + 1) % ko.Points.Length];
                    long ax = KeepOutCell(a.X, index.Cell);
                    long ay = KeepOutCell(a.Y, index.Cell);
                    long bx = KeepOutCell(b.X, index.Cell);
                    long by = KeepOutCell(b.Y, index.Cell);
                    // Decimal keeps the differences exact even when the long cell indices are far
                    // apart, where a long subtraction could overflow.
                    decimal estimate = Math.Abs((decimal)bx - ax) +
                        Math.Abs((decimal)by - ay) + 1m;
                    if (estimate > MaxCellsPerKeepOutEdge)
                    {
                        throw new ArgumentException(
                            "outlines exceed MaxCellsPerKeepOutEdge",
                            nameof(outlines));
                    }

                    if (estimate > MaxKeepOutCellEntries - projectedEntries)
                    {
                        throw new ArgumentException(
                            "outlines exceed MaxKeepOutCellEntries",
                            nameof(outlines));
                    }

                    // The cast is safe because the check above keeps the running total at or below
                    // MaxKeepOutCellEntries.
                    projectedEntries += (int)estimate;
                }
            }

            // Shallow copy of the cell map. Its lists still belong to the index until they are
            // cloned below.
            var cells = new Dictionary<(long, long), List<(double, double, double, double)>>(
                index.KeepOutCells);
            // Cells whose lists have already been cloned during this call.
            HashSet<(long, long)> added_cells = new HashSet<(long, long)>();
            foreach (ModuleClearanceIndex.KeepOut ko in added)
            {
                int n = ko.Points.Length == 2 ? 1 : ko.Points.Length;
                for (int i = 0; i < n; i++)
                {
                    (double X, double Y) a = ko.Points[i];
                    (double X, double Y) b = ko.Points[(i + 1) % ko.Points.Length];
                    long cx = KeepOutCell(a.X, index.Cell);
                    long cy = KeepOutCell(a.Y, index.Cell);
                    long bx = KeepOutCell(b.X, index.Cell);
                    long by = KeepOutCell(b.Y, index.Cell);
                    // Grid walk along the segment, parametrised by t from 0 to 1. tdx and tdy are
                    // the t needed to cross one cell on each axis. tx and ty are the t at the next
                    // x and y cell boundary. An axis with no cell change gets infinity so it is
                    // never chosen.
                    int sx = bx.CompareTo(cx);
                    int sy = by.CompareTo(cy);
                    double dx = b.X / index.Cell - a.X / index.Cell;
                    double dy = b.Y / index.Cell - a.Y / index.Cell;
                    double tdx = sx == 0 ? double.PositiveInfinity : 1.0 / Math.Abs(dx);
                    double tdy = sy == 0 ? double.PositiveInfinity : 1.0 / Math.Abs(dy);
                    double tx = sx == 0 ? double.PositiveInfinity :
                        (sx > 0 ? 1.0 - (a.X / index.Cell - cx) : a.X / index.Cell - cx) * tdx;
                    double ty = sy == 0 ? double.PositiveInfinity :
                        (sy > 0 ? 1.0 - (a.Y / index.Cell - cy) : a.Y / index.Cell - cy) * tdy;
                    while (true)
                    {
                        (long, long) cell = (cx, cy);
                        // Copy on first touch, so lists shared with the current index are never
                        // mutated. A cell crossed by several edges gets one entry per edge.
                        if (added_cells.Add(cell))
                        {
                            cells.TryGetValue(cell, out List<(double, double, double, double)> old);
                            cells[cell] = old == null
                                ? new List<(double, double, double, double)>()
                                : new List<(double, double, double, double)>(old);
                        }

                        cells[cell].Add((a.X, a.Y, b.X, b.Y));
                        if (cx == bx && cy == by)
                        {
                            break;
                        }

                        // Steps the axis whose boundary comes first; ties go to x. The cx != bx
                        // guard stops x from passing its target cell. Every step therefore moves
                        // one axis toward the end cell, and the loop ends after exactly estimate -
                        // 1 steps.
                        if (cx != bx && (cy == by || tx <= ty))
                        {
                            cx += sx;
                            tx += tdx;
                        }
                        else
                        {
                            cy += sy;
                            ty += tdy;
                        }
                    }
                }
            }

            // Commit: all index fields are replaced together only after every check has passed.
            var combined = new List<ModuleClearanceIndex.KeepOut>(index.KeepOuts);
            combined.AddRange(added);
            index.KeepOutCells = cells;
            index.KeepOuts = combined;
            index.KeepOutVertices = rings;
            index.KeepOutCellEntries = projectedEntries;
            // The stored clearance, in world units, only ever grows: it keeps the largest value
            // given to any call.
            index.KeepOutClearance = Math.Max(index.KeepOutClearance, clearanceL * index.L);
        }

        /// <summary>
        /// Resolves each inverter's string handles to point lists and reads its current point from
        /// the "x" and "y" entries of positions. It then refines all inverters together and writes
        /// accepted points back into positions. Handles without points are skipped without notice.
        /// Inverters whose entries fail to resolve keep their point, and the failure text becomes
        /// their message.
        /// </summary>
        public static void RefineBuckets(
            ModuleClearanceIndex index,
            IReadOnlyDictionary<int, IReadOnlyList<string>> buckets,
            IReadOnlyDictionary<string, IReadOnlyList<(double X, double Y)>> pointsByHandle,
            Dictionary<int, Dictionary<string, double>> positions,
            ISet<int> tunedPositions,
            Action<string> writeMessage)
        {
            var stringsByInv = new Dictionary<int,
                IReadOnlyList<IReadOnlyList<(double X, double Y)>>>();
            var fallbackByInv = new Dictionary<int, (double X, double Y)>();
            var fallbackReasonByInv = new Dictionary<int, string>();
            foreach (var kv in buckets)
            {
                // Inverters without a position are left out of refinement and reported in the
                // second loop.
                if (!positions.TryGetValue(kv.Key, out var p))
                {
                    continue;
                }
                try
                {
                    var strs = new List<IReadOnlyList<(double X, double Y)>>();
                    foreach (string h in kv.Value)
                    {
                        if (pointsByHandle.TryGetValue(h, out var pts))
                        {
                            strs.Add(pts);
                        }
                    }

                    // Read before either Add, so a missing "x" or "y" key throws before anything
                    // is recorded. The inverter then appears in neither map.
                    var fb = (p["x"], p["y"]);
                    stringsByInv.Add(kv.Key, strs);
                    fallbackByInv.Add(kv.Key, fb);
                }
                catch (Exception ex)
                {
                    fallbackReasonByInv[kv.Key] = ex.Message;
                }
            }

            // Uses the vertex-based cost (allPoints true) and CrossingPasses passes. fallbackByInv
            // is updated in place between passes.
            var results = RefineAll(index, stringsByInv, fallbackByInv, true, CrossingPasses);

            foreach (var kv in buckets)
            {
                int inv = kv.Key;
                string message;
                try
                {
                    if (!positions.TryGetValue(inv, out var p))
                    {
                        // Written directly because continue skips the common writeMessage below.
                        // Inverter numbers in messages are one-based.
                        writeMessage($"\nAddAllInverters: inverter {inv + 1} kept its position (no optimizer point)");
                        continue;
                    }

                    // Rethrown so that preparation failures reach the same catch and message as
                    // refinement errors.
                    if (fallbackReasonByInv.TryGetValue(inv, out var pre))
                    {
                        throw new ArgumentException(pre);
                    }

                    var strs = stringsByInv[inv];
                    // Every inverter that reaches this line was refined, so its result exists. An
                    // inverter with no resolved strings gets a Failure result here, not an
                    // exception.
                    RefinedInverterPoint r = results[inv];
                    // Only accepted results change positions and mark the inverter in
                    // tunedPositions.
                    if (r.Refined)
                    {
                        p["x"] = r.X;
                        p["y"] = r.Y;
                        tunedPositions.Add(inv);
                        message = $"\nAddAllInverters: inverter {inv + 1} placed for its {strs.Count} strings by total distance and crossings ({r.FeasibleCandidates} clear candidates, 0.5 L clearance, {r.Crossings} crossings)";
                    }
                    else
                    {
                        message = $"\nAddAllInverters: inverter {inv + 1} kept the optimizer point ({r.Reason})";
                    }
                }
                catch (Exception ex)
                {
                    message = $"\nAddAllInverters: inverter {inv + 1} kept the optimizer point ({ex.Message})";
                }

                writeMessage(message);
            }
        }

        /// <summary>
        /// Replaces the index's single roof outline and its clearance. Unlike AddKeepOuts, it keeps
        /// no cell entries and does not combine with a previous value. The clearance is
        /// overwritten, not maximised.
        /// </summary>
        public static void SetRoofEdge(
            ModuleClearanceIndex index,
            IReadOnlyList<(double X, double Y)> outline,
            double clearanceL = KeepOutClearanceL)
        {
            if (index == null)
            {
                throw new ArgumentException("index must not be null", nameof(index));
            }

            // The outline must be a ring of 3 to 500 points.
            if (outline == null || outline.Count < 3 || outline.Count > 500)
            {
                throw new ArgumentException(
                    "outline must have between 3 and MaxRoofVertices points",
                    nameof(outline));
            }

            if (!Finite(clearanceL)
                || clearanceL < 0.0
                || clearanceL > MaxKeepOutClearanceL)
            {
                throw new ArgumentException(
                    "clearanceL must be finite, non-negative and at most MaxKeepOutClearanceL",
                    nameof(clearanceL));
            }

            ModuleClearanceIndex.KeepOut ko =
                new ModuleClearanceIndex.KeepOut
                {
                    Points = new (double X, double Y)[outline.Count],
                    MinX = double.PositiveInfinity,
                    MinY = double.PositiveInfinity,
                    MaxX = double.NegativeInfinity,
                    MaxY = double.NegativeInfinity
                };

            for (int i = 0; i < outline.Count; i++)
            {
                (double X, double Y) p = outline[i];
                if (!Finite(p.X) || !Finite(p.Y))
                {
                    throw new ArgumentException("outline coordinates must be finite",
                        nameof(outline));
                }

                ko.Points[i] = p;
                ko.MinX = Math.Min(ko.MinX, p.X);
                ko.MaxX = Math.Max(ko.MaxX, p.X);
                ko.MinY = Math.Min(ko.MinY, p.Y);
                ko.MaxY = Math.Max(ko.MaxY, p.Y);
            }

            // Both fields are written only after every point has been validated.
            index.RoofEdge = ko;
            index.RoofEdgeClearance = clearanceL * index.L;
        }

        /// <summary>
        /// Buckets each module into a square grid of side 2 L, keyed by the floored cell of its (X,
        /// Y). It also records the largest module reach and the module position bounds. The search
        /// bounds are those position bounds widened by roofMarginL times L on each side. A negative
        /// margin shrinks them.
        /// </summary>
        public static ModuleClearanceIndex BuildIndex(IReadOnlyList<ModuleRect> modules,
            double moduleLongSide, double roofMarginL = 0.0)
        {
            if (modules == null || modules.Count == 0)
            {
                throw new ArgumentException("modules must not be null or empty",
                    nameof(modules));
            }

            if (!Finite(moduleLongSide) || moduleLongSide <= 0.0)
            {
                throw new ArgumentException(
                    "moduleLongSide must be finite and positive", nameof(moduleLongSide));
            }

            if (!Finite(roofMarginL))
            {
                throw new ArgumentException("roofMarginL must be finite", nameof(roofMarginL));
            }

            // Module cells are keyed by double tuples here, while keep-out cells use long tuples.
            var index = new ModuleClearanceIndex
            {
                L = moduleLongSide,
                Cell = 2.0 * moduleLongSide,
                MinX = double.PositiveInfinity,
                MinY = double.PositiveInfinity,
                MaxX = double.NegativeInfinity,
                MaxY = double.NegativeInfinity
            };

            foreach (var module in modules)
            {
                if (!Finite(module.X) || !Finite(module.Y) || !Finite(module.Width)
                    || !Finite(module.Height) || !Finite(module.AngleRadians)
                    || module.Width <= 0.0 || module.Height <= 0.0)
                {
                    throw new ArgumentException(
                        "module coordinates, sizes and angles must be finite, with positive sizes",
                        nameof(modules));
                }

                // Axis-aligned half extents of the rotated rectangle. For example, Width 2 and
                // Height 1 turned by 90 degrees give halfWidth 0.5 and halfHeight 1.
                double cos = Math.Abs(Math.Cos(module.AngleRadians));
                double sin = Math.Abs(Math.Sin(module.AngleRadians));
                double halfWidth = (module.Width * cos + module.Height * sin) / 2.0;
                double halfHeight = (module.Width * sin + module.Height * cos) / 2.0;
                // Largest half-diagonal over all modules' axis-aligned boxes.
                index.Reach = Math.Max(
                    index.Reach, Math.Sqrt(halfWidth * halfWidth + halfHeight * halfHeight));
                (double X, double Y) cell = (
                    Math.Floor(module.X / index.Cell),
                    Math.Floor(module.Y / index.Cell));
                if (!index.Cells.TryGetValue(cell, out var bucket))
                {
                    index.Cells[cell] = bucket =
                        new List<(ModuleRect Module, double HalfWidth, double HalfHeight)>();
                }

                bucket.Add((module, halfWidth, halfHeight));
                index.MinX = Math.Min(index.MinX, module.X);
                index.MaxX = Math.Max(index.MaxX, module.X);
                index.MinY = Math.Min(index.MinY, module.Y);
                index.MaxY = Math.Max(index.MaxY, module.Y);
            }

            // The unwidened bounds of module positions are kept separately from the search bounds.
            index.ArrayMinX = index.MinX;
            index.ArrayMinY = index.MinY;
            index.ArrayMaxX = index.MaxX;
            index.ArrayMaxY = index.MaxY;
            double margin = roofMarginL * moduleLongSide;
            index.MinX -= margin;
            index.MinY -= margin;
            index.MaxX += margin;
            index.MaxY += margin;

            return index;
        }

        /// <summary>
        /// Grid-searches around the strings for a clear point with the lowest distance cost. When a
        /// usable set of other homerun segments is given, it then picks, among the cheapest
        /// candidates, the one with the lowest cost plus crossing penalty. Failures return the
        /// fallback point with Refined false. The reported cost is always the base cost, never the
        /// penalised score.
        /// </summary>
        public static RefinedInverterPoint Refine(
            ModuleClearanceIndex index, IReadOnlyList<IReadOnlyList<(double X, double Y)>> strings,
            double fallbackX, double fallbackY, bool allPoints = true,
            IReadOnlyList<((double X, double Y) Point, (double X, double Y) Inverter)> otherHomeruns = null)
        {
            // A failure result has NaN cost and crossings set to -1.
            RefinedInverterPoint Failure(string reason, int tested = 0, int feasible = 0)
            {
                return new RefinedInverterPoint(false, fallbackX, fallbackY, tested, feasible,
                    double.NaN, reason, -1);
            }

            if (index == null)
            {
                return Failure("null module index");
            }

            if (strings == null || strings.Count == 0)
            {
                return Failure("null or empty strings list");
            }

            double minX = double.PositiveInfinity;
            double minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity;
            foreach (var s in strings)
            {
                if (s == null || s.Count == 0)
                {
                    return Failure("string has zero vertices");
                }

                foreach (var p in s)
                {
                    if (!Finite(p.X) || !Finite(p.Y))
                    {
                        return Failure("non-finite string vertex");
                    }

                    minX = Math.Min(minX, p.X);
                    maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y);
                    maxY = Math.Max(maxY, p.Y);
                }
            }

            // The strings' bounding box, grown by SearchL times L and clipped to the index bounds.
            // For example, with L 2, minX 10 and index.MinX 0, x0 is max(-2, 0) = 0.
            double x0 = Math.Max(minX - SearchL * index.L, index.MinX);
            double x1 = Math.Min(maxX + SearchL * index.L, index.MaxX);
            double y0 = Math.Max(minY - SearchL * index.L, index.MinY);
            double y1 = Math.Min(maxY + SearchL * index.L, index.MaxY);
            double step = StepL * index.L;
            if (!Finite(x0) || !Finite(x1) || !Finite(y0) || !Finite(y1))
            {
                return Failure("non-finite candidate bounds");
            }

            // The grown box lies entirely outside the index bounds, so no point can be tested.
            if (x1 < x0 || y1 < y0)
            {
                return Failure("no feasible candidate");
            }

            // Coarsen uniformly until the grid is at most the candidate bound.
            while (true)
            {
                if (!Finite(step) || step <= 0.0)
                {
                    return Failure("non-positive or non-finite step");
                }

                // For a 100 by 100 box with L 2, step 0.5 gives 201 * 201 = 40401, which is too
                // many. Step 0.625 gives 161 * 161 = 25921.
                double estimatedCount = ((x1 - x0) / step + 1.0) * ((y1 - y0) / step + 1.0);
                if (estimatedCount <= MaxCandidatesPerInverter)
                {
                    break;
                }

                step *= 1.25;
            }

            // Truncation anchors the grid at x0 and y0 and may leave x1 or y1 untested. The counts
            // never exceed the estimate that passed.
            int xCount = (int)((x1 - x0) / step) + 1;
            int yCount = (int)((y1 - y0) / step) + 1;
            int tested = 0;
            int feasible = 0;
            double bestX = fallbackX;
            double bestY = fallbackY;
            double bestCost = double.PositiveInfinity;
            // Null means the crossing stage is skipped. Then bestCrossings stays -1 on success.
            List<((double X, double Y) Candidate, double BaseCost)> feasibleCandidates =
                otherHomeruns != null && otherHomeruns.Count > 0
                    && otherHomeruns.Count <= MaxCrossingSegments
                    ? new List<((double X, double Y) Candidate, double BaseCost)>()
                    : null;
            for (int xi = 0; xi < xCount; xi++)
            {
                for (int yi = 0; yi < yCount; yi++)
                {
                    double x = x0 + xi * step;
                    double y = y0 + yi * step;
                    tested++;
                    // Rejected points still count toward tested.
                    if (!index.Clear(x, y, ClearanceL * index.L))
                    {
                        continue;
                    }

                    feasible++;
                    double cost = Cost(strings, x, y, index.L, allPoints);
                    feasibleCandidates?.Add(((x, y), cost));
                    // Ties are broken by smaller x, then smaller y, the same order the crossing
                    // stage sorts by.
                    if (feasible == 1 || cost < bestCost
                        || cost == bestCost && (x < bestX || (x == bestX && y < bestY)))
                    {
                        bestX = x;
                        bestY = y;
                        bestCost = cost;
                    }
                }
            }

            int bestCrossings = -1;
            if (feasibleCandidates != null && feasible > 0)
            {
                // The sort makes the top-K cut and the tie-breaks deterministic: by cost, then x,
                // then y.
                feasibleCandidates.Sort((a, b) =>
                {
                    int c = a.BaseCost.CompareTo(b.BaseCost);
                    if (c == 0)
                    {
                        c = a.Candidate.X.CompareTo(b.Candidate.X);
                    }

                    return c != 0 ? c : a.Candidate.Y.CompareTo(b.Candidate.Y);
                });
                double bestScore = double.PositiveInfinity;
                int scored = Math.Min(CrossingTopK, feasibleCandidates.Count);
                for (int i = 0; i < scored; i++)
                {
                    var cand = feasibleCandidates[i];
                    int crossings = CountCrossings(strings, cand.Candidate.X, cand.Candidate.Y,
                        otherHomeruns);
                    double score = cand.BaseCost + CrossingPenalty * crossings;
                    // The first candidate sets the baseline. Later ones win only with a strictly
                    // lower score, so score ties keep the earlier, cheaper candidate.
                    if (i == 0 || score < bestScore)
                    {
                        bestScore = score;
                        bestX = cand.Candidate.X;
                        bestY = cand.Candidate.Y;
                        bestCost = cand.BaseCost;
                        bestCrossings = crossings;
                    }
                }
            }

            return feasible > 0
                ? new RefinedInverterPoint(true, bestX, bestY, tested, feasible, bestCost,
                    null, bestCrossings)
                : Failure("no feasible candidate", tested);
        }

        /// <summary>
        /// Reports only a proper crossing, where each segment's endpoints lie strictly on opposite
        /// sides of the other. Touching endpoints, points lying on a segment and collinear overlaps
        /// all give false. Example: (0,0)-(2,2) against (0,2)-(2,0) gives d1 = -4, d2 = 4, d3 = 4,
        /// d4 = -4, so the segments cross.
        /// </summary>
        public static bool SegmentsCross((double X, double Y) p1,
                                        (double X, double Y) p2,
                                        (double X, double Y) q1,
                                        (double X, double Y) q2)
        {
            double d1 = Cross(q1, q2, p1);
            double d2 = Cross(q1, q2, p2);
            double d3 = Cross(p1, p2, q1);
            double d4 = Cross(p1, p2, q2);
            return d1 * d2 < 0 && d3 * d4 < 0;
        }


        /// <summary>
        /// Returns the first point with the smallest squared distance. points must be non-empty.
        /// </summary>
        private static (double X, double Y) NearestPoint(
            IReadOnlyList<(double X, double Y)> points, double x, double y)
        {
            var best = points[0];
            double bestDist = double.PositiveInfinity;
            foreach (var p in points)
            {
                double dx = p.X - x;
                double dy = p.Y - y;
                double d = dx * dx + dy * dy;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = p;
                }
            }
            return best;
        }

        /// <summary>
        /// For each non-empty string, draws a homerun from its nearest vertex to (x, y) and counts
        /// how many of the other segments it properly crosses. One other segment can be counted
        /// once per string.
        /// </summary>
        public static int CountCrossings(
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> strings,
            double x, double y,
            IReadOnlyList<((double X, double Y) P1, (double X, double Y) P2)> others)
        {
            int crossings = 0;
            foreach (var s in strings)
            {
                if (s == null || s.Count == 0)
                {
                    continue;
                }

                var nearest = NearestPoint(s, x, y);
                foreach (var o in others)
                {
                    if (SegmentsCross(nearest, (x, y), o.P1, o.P2))
                    {
                        crossings++;
                    }
                }
            }
            return crossings;
        }
        /// <summary>
        /// Refines every inverter that has a position, in ascending key order, for the given number
        /// of passes. An accepted point is written into positions at once. Later inverters in the
        /// same pass, and every later pass, build their crossing segments from those updated
        /// points. Results from the last pass overwrite earlier ones. Keys without a position get
        /// no result, and passes of zero or less return an empty map.
        /// </summary>
        public static Dictionary<int, RefinedInverterPoint> RefineAll(
            ModuleClearanceIndex index,
            IReadOnlyDictionary<int, IReadOnlyList<IReadOnlyList<(double X, double Y)>>> buckets,
            IDictionary<int, (double X, double Y)> positions,
            bool allPoints = true,
            int passes = 2)
        {
            var keys = new List<int>(buckets.Keys);
            keys.Sort();
            var results = new Dictionary<int, RefinedInverterPoint>();
            for (int pass = 0; pass < passes; pass++)
            {
                foreach (int key in keys)
                {
                    if (!positions.TryGetValue(key, out var position))
                    {
                        continue;
                    }

                    // Homeruns of every other inverter: from each non-empty string's nearest
                    // vertex to that inverter's current position.
                    var others = new List<((double, double), (double, double))>();
                    foreach (int otherKey in keys)
                    {
                        if (otherKey == key || !positions.TryGetValue(otherKey, out var others_pos)
                            || buckets[otherKey] == null)
                        {
                            continue;
                        }

                        foreach (var otherString in buckets[otherKey])
                        {
                            if (otherString != null && otherString.Count > 0)
                            {
                                others.Add((NearestPoint(otherString, others_pos.X,
                                    others_pos.Y), others_pos));
                            }
                        }
                    }

                    // The current position is the fallback, so a failed refinement leaves it
                    // unchanged.
                    var refined = Refine(index, buckets[key], position.X, position.Y,
                        allPoints, others);
                    results[key] = refined;
                    if (refined.Refined)
                    {
                        positions[key] = (refined.X, refined.Y);
                    }
                }
            }
            return results;
        }
        /// <summary>
        /// Scores a point by its distance to each string. A string's distance is measured to its
        /// nearer end vertex, or to its nearest vertex of any kind when allPoints is true. Every
        /// string must have at least one vertex; a single-vertex string uses it as both ends.
        /// </summary>
        public static double Cost(
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> strings,
            double x, double y, double moduleLongSide, bool allPoints = true)
        {
            double dh = 0.0;
            double d0 = double.PositiveInfinity;
            foreach (var s in strings)
            {
                var s0 = s[0];
                var s1 = s[s.Count - 1];
                double dx = x - s0.X;
                double dy = y - s0.Y;
                double dmin = Math.Sqrt(dx * dx + dy * dy);
                dx = x - s1.X;
                dy = y - s1.Y;
                dmin = Math.Min(dmin, Math.Sqrt(dx * dx + dy * dy));
                if (allPoints)
                {
                    for (int i = 1; i < s.Count - 1; i++)
                    {
                        dx = x - s[i].X;
                        dy = y - s[i].Y;
                        dmin = Math.Min(dmin, Math.Sqrt(dx * dx + dy * dy));
                    }
                }
                dh += dmin;
                d0 = Math.Min(d0, dmin);
            }

            // Summed distances are scaled by 20 L and the smallest distance by 3 L. For example,
            // with L 2 and string distances 10 and 20: 30/2/20 + 10/2/3 = 0.75 + 1.667 = 2.417.
            return dh / moduleLongSide / HomerunUnit + d0 / moduleLongSide / OffsetUnit;
        }

        /// <summary>
        /// z component of (a - o) x (b - o). With the y axis pointing up, it is positive when b
        /// lies counterclockwise of a around o, and zero when the three points are collinear.
        /// </summary>
        internal static double Cross((double X, double Y) o,
                                    (double X, double Y) a,
                                    (double X, double Y) b)
        {
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }
    }
}
