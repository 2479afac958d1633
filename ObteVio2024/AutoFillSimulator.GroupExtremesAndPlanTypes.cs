/*
 * Geometry helpers for the auto-fill simulation that work on panel coordinates, plus the plain
 * records a simulated plan is built from. SimGroup snaps scalar values onto evenly spaced integer
 * levels and estimates typical panel spacing as the median nearest-neighbour distance. It also
 * picks up to four corner panels, which can then be searched by distance to a target point. Both
 * statistical helpers end in the in-place quickselect Median. LandingGrid is a separate uniform
 * spatial hash that answers nearest-distance queries only within one cell of a point.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    public partial class AutoFillSimulator
    {
        #region Data Classes

        public partial class SimGroup
        {
            /// <summary>
            /// Groups values whose sorted neighbours differ by at most tolerance, then places each
            /// group on a lattice whose step is the median gap between group means, so a missing
            /// row or column leaves a hole in the numbering. Example with tolerance 0.5: values 0,
            /// 0.1, 10, 20.2, 40 give means 0.05, 10, 20.2, 40, gaps 9.95, 10.2, 19.8 and period
            /// 10.2. The slots then grow by 1, 1, 2, so the result is 0, 0, 1, 2, 4.
            /// </summary>
            private static int[] BucketLevels(IReadOnlyList<double> values, double tolerance)
            {
                var sorted = Enumerable.Range(0, values.Count)
                    .OrderBy(i => values[i]).ToArray();
                var level = new int[values.Count];
                var centers = new List<double>();
                for (int i = 0; i < sorted.Length;)
                {
                    int j = i + 1;
                    double mean = values[sorted[i]];
                    while (j < sorted.Length
                        && values[sorted[j]] - values[sorted[j - 1]] <= tolerance)
                    {
                        // Incremental mean over the j-i+1 members seen so far, so the group centre
                        // needs no second pass.
                        mean += (values[sorted[j]] - mean) / (j - i + 1);
                        j++;
                    }
                    for (int k = i; k < j; k++)
                        level[sorted[k]] = centers.Count;
                    centers.Add(mean);
                    i = j;
                }
                // With zero or one group every value is level 0, since no period can be measured.
                if (centers.Count <= 1)
                    return new int[values.Count];

                var gaps = new double[centers.Count - 1];
                for (int i = 1; i < centers.Count; i++)
                    gaps[i - 1] = centers[i] - centers[i - 1];
                double period = Median(gaps);
                double slots = Math.Round((centers[centers.Count - 1] - centers[0]) / period) + 1.0;
                // If the lattice would need more than four slots per group plus 16, or the period
                // gives NaN, the plain group ranks are returned instead.
                if (slots > 4.0 * centers.Count + 16.0 || double.IsNaN(slots))
                    return level;
                var slot = new int[centers.Count];
                for (int i = 1; i < centers.Count; i++)
                    slot[i] = slot[i - 1] + Math.Max(1, (int)Math.Round(
                        (centers[i] - centers[i - 1]) / period, MidpointRounding.AwayFromZero));
                // Cumulative rounding can overshoot the estimate taken from the span, so the same
                // cap is checked again against the actual last slot.
                if (slot[slot.Length - 1] + 1 > 4.0 * centers.Count + 16.0)
                    return level;
                for (int i = 0; i < level.Length; i++)
                    level[i] = slot[level[i]];
                return level;
            }

            /// <summary>
            /// Typical panel spacing, taken as the median over panels of the distance to the
            /// nearest other panel. Median needs at least one panel, and a single panel yields
            /// positive infinity.
            /// </summary>
            private static double MedianNearestNeighbourDistance(
                IReadOnlyList<SimPanel> panels)
            {
                // Up to 32 panels the all-pairs scan is cheap and exact.
                if (panels.Count <= 32)
                {
                    // Exact small-site fallback.
                    var small = new double[panels.Count];
                    for (int i = 0; i < panels.Count; i++)
                    {
                        double best = double.PositiveInfinity;
                        for (int j = 0; j < panels.Count; j++)
                        {
                            if (i == j) continue;
                            double dx = panels[i].X - panels[j].X;
                            double dy = panels[i].Y - panels[j].Y;
                            best = Math.Min(best, dx * dx + dy * dy);
                        }
                        small[i] = Math.Sqrt(best);
                    }
                    return Median(small);
                }
                double minX = panels.Min(p => p.X), minY = panels.Min(p => p.Y);
                double width = panels.Max(p => p.X) - minX;
                double height = panels.Max(p => p.Y) - minY;
                // The cell edge is the bounding-box diagonal over sqrt(n). For example, 100 panels
                // spread over 10 by 10 get cells of about 1.41, roughly 7 per side, so each cell
                // holds only a few panels.
                double cell = Math.Sqrt(width * width + height * height) / Math.Sqrt(panels.Count);
                // When all panels sit at one point no grid can be built, so a fixed small value is
                // returned.
                if (cell == 0.0)
                    return 3.3333333333333333E-06;
                Dictionary<(double, double), int> multiplicity = new Dictionary<(double, double), int>();
                Dictionary<(int cx, int cy), List<SimPanel>> cells = new Dictionary<(int cx, int cy), List<SimPanel>>();
                foreach (SimPanel panel in panels)
                {
                    (double, double) key = (panel.X, panel.Y);
                    // Only the first panel at each exact position enters the grid. Every panel
                    // whose position is shared has a nearest distance of zero, which the search
                    // loop leaves as the array default.
                    if (multiplicity.TryGetValue(key, out int seen))
                    {
                        multiplicity[key] = seen + 1;
                    }
                    else
                    {
                        multiplicity.Add(key, 1);
                        (int cx, int cy) cellKey = ((int)((panel.X - minX) / cell), (int)((panel.Y - minY) / cell));
                        if (!cells.TryGetValue(cellKey, out List<SimPanel> bucket))
                        {
                            bucket = new List<SimPanel>();
                            cells.Add(cellKey, bucket);
                        }
                        bucket.Add(panel);
                    }
                }
                // The widest span of cell indices bounds the ring count; by that ring every
                // occupied cell has been visited.
                int levels = Math.Max(cells.Keys.Max((k) => k.cx) - cells.Keys.Min((k) => k.cx),
                    cells.Keys.Max((k) => k.cy) - cells.Keys.Min((k) => k.cy));
                double[] values = new double[panels.Count];
                for (int i = 0; i < panels.Count; i++)
                {
                    SimPanel p = panels[i];
                    if (multiplicity[(p.X, p.Y)] > 1)
                        continue;
                    int cx = (int)((p.X - minX) / cell);
                    int cy = (int)((p.Y - minY) / cell);
                    double bestSquared = double.PositiveInfinity;
                    // Ring r is the square border of cells at Chebyshev distance r from the
                    // panel's cell. The top and bottom rows include the corners and the side
                    // columns exclude them, so ring 0 visits its single cell only once.
                    for (int ring = 0; ring <= levels; ring++)
                    {
                        for (int x = cx - ring; x <= cx + ring; x++)
                        {
                            VisitCell(x, cy - ring, ref cells, ref p, ref bestSquared);
                            if (ring > 0)
                                VisitCell(x, cy + ring, ref cells, ref p, ref bestSquared);
                        }
                        for (int y = cy - ring + 1; y < cy + ring; y++)
                        {
                            VisitCell(cx - ring, y, ref cells, ref p, ref bestSquared);
                            VisitCell(cx + ring, y, ref cells, ref p, ref bestSquared);
                        }
                        // Shortest distance from the panel to the outer edge of the searched
                        // square. Any unvisited panel is at least this far away, so once the best
                        // distance found is within it, the answer is final.
                        double lowerBound = Math.Min(Math.Min(p.X - (minX + (cx - ring) * cell), (minX + ((cx + ring) + 1) * cell) - p.X), Math.Min(p.Y - (minY + (cy - ring) * cell), (minY + ((cy + ring) + 1) * cell) - p.Y));
                        if (bestSquared <= (lowerBound * lowerBound))
                            break;
                    }
                    values[i] = Math.Sqrt(bestSquared);
                }
                return Median(values);
            }

            /// <summary>
            /// Lowers bestSquared to the squared distance from p to any panel in cell (x, y) other
            /// than p itself, compared by reference. An absent cell is ignored.
            /// </summary>
            internal static void VisitCell(int x, int y, ref Dictionary<(int cx, int cy), List<SimPanel>> cells, ref SimPanel p, ref double bestSquared)
            {
                if (!cells.TryGetValue((x, y), out List<SimPanel> bucket))
                    return;
                foreach (SimPanel candidate in bucket) {
                    if (object.ReferenceEquals(p, candidate))
                        continue;
                    double dx = p.X - candidate.X;
                    double dy = p.Y - candidate.Y;
                    bestSquared = Math.Min(bestSquared, dx * dx + dy * dy);
                }
            }

            /// <summary>
            /// Quickselect with Hoare partitioning that reorders the caller's array in place and
            /// returns the element at index Length/2. For an even count this is the upper of the
            /// two middle values, not their mean. The array must not be empty.
            /// </summary>
            private static double Median(double[] values)
            {
                int lo = 0, hi = values.Length - 1, middle = values.Length / 2;
                while (lo < hi)
                {
                    double pivot = values[lo + (hi - lo) / 2];
                    int i = lo, j = hi;
                    while (i <= j)
                    {
                        while (values[i] < pivot) i++;
                        while (values[j] > pivot) j--;
                        if (i <= j)
                        {
                            double swap = values[i];
                            values[i] = values[j];
                            values[j] = swap;
                            i++;
                            j--;
                        }
                    }

                    // After partitioning, lo..j hold values no greater than the pivot and i..hi
                    // hold values no smaller. If middle falls strictly between j and i, it already
                    // holds a value equal to the pivot.
                    if (middle <= j) hi = j;
                    else if (middle >= i) lo = i;
                    else break;
                }
                return values[middle];
            }
            /// <summary>
            /// Rebuilds Extremes from scratch. Panels within 1.0 of the minimum X form the left
            /// column and panels within 1.0 of the maximum X the right column; the lowest and
            /// highest Y in each column become the four labelled corners.
            /// </summary>
            public void ComputeExtremes()
            {
                Extremes = new List<ExtremePoint>();
                if (OriginalPanels == null || OriginalPanels.Count == 0)
                    return;

                var tl = OriginalPanels.Where(p => Math.Abs(p.X - OriginalPanels.Min(q => q.X)) < 1.0).ToList();
                var tr = OriginalPanels.Where(p => Math.Abs(p.X - OriginalPanels.Max(q => q.X)) < 1.0).ToList();

                AddExtreme("minX_minY", tl.OrderBy(p => p.Y).FirstOrDefault());
                AddExtreme("minX_maxY", tl.OrderByDescending(p => p.Y).FirstOrDefault());
                AddExtreme("maxX_minY", tr.OrderBy(p => p.Y).FirstOrDefault());
                AddExtreme("maxX_maxY", tr.OrderByDescending(p => p.Y).FirstOrDefault());

                // One panel can fill several corners, for example on a site with a single column.
                // Only the first label per panel Handle is kept, in the order added above, so a
                // lone panel keeps only minX_minY.
                var seen = new HashSet<string>();
                Extremes = Extremes.Where(e =>
                {
                    if (seen.Contains(e.Panel.Handle)) return false;
                    seen.Add(e.Panel.Handle); return true;
                }).ToList();
            }

            private void AddExtreme(string label, SimPanel panel)
            {
                if (panel != null)
                    Extremes.Add(new ExtremePoint { Panel = panel, Label = label });
            }

            /// <summary>
            /// Linear scan for the extreme nearest the target by Euclidean distance, optionally
            /// skipping one label; on a tie the earlier entry wins. Returns null when Extremes is
            /// empty or every entry is excluded, and expects Extremes to be set, as ComputeExtremes
            /// does.
            /// </summary>
            public ExtremePoint FindClosestExtreme(double targetX, double targetY, string excludeLabel = null)
            {
                ExtremePoint closest = null;
                double bestDist = double.MaxValue;
                foreach (var e in Extremes)
                {
                    if (excludeLabel != null && e.Label == excludeLabel)
                        continue;
                    double d = Math.Sqrt(
                        (e.X - targetX) * (e.X - targetX) +
                        (e.Y - targetY) * (e.Y - targetY));
                    if (d < bestDist)
                    {
                        bestDist = d;
                        closest = e;
                    }
                }
                return closest;
            }
        }

        public class SimTrade
        {
            public string ReceiverHandle { get; set; }
            public string DonorHandle { get; set; }
            public List<string> PanelHandles { get; set; }
            public string DonorSide { get; set; }
            /// <summary>
            /// Reads PanelHandles directly, so that list must be assigned.
            /// </summary>
            public int Count => PanelHandles.Count;
        }

        public class SimCorrection
        {
            public string FromHandle { get; set; }
            public string ToHandle { get; set; }
            public List<string> PanelHandles { get; set; }
            public string Reason { get; set; }
            public int CascadeDepth { get; set; }
        }

        public class SimPlan
        {
            public string Phase { get; set; }

            public List<SimGroup> Groups { get; set; }
            public List<SimTrade> Trades { get; set; }
            public List<SimCorrection> Corrections { get; set; }
            public int TotalMoved { get; set; }
            public bool Valid { get; set; }
            public List<string> Violations { get; set; }
            public DrawingInfo Drawing { get; set; }
            public List<string> Notes { get; set; } = new List<string>();

            /// <summary>
            /// The collections start empty so callers can append without null checks; Phase and
            /// Drawing stay unset.
            /// </summary>
            public SimPlan()
            {
                Groups = new List<SimGroup>();
                Trades = new List<SimTrade>();
                Corrections = new List<SimCorrection>();
                Violations = new List<string>();
            }
        }

        #endregion

        /// <summary>
        /// Uniform spatial hash of panels keyed by the floor of each coordinate over cellSize.
        /// Floor rather than truncation keeps negative coordinates in their own cells: with
        /// cellSize 10, a panel at (25, -3) goes to cell (2, -1).
        /// </summary>
        internal sealed class LandingGrid
        {
            private readonly double cellSize;
            private readonly Dictionary<(long, long), List<SimPanel>> cells = new Dictionary<(long, long), List<SimPanel>>();

            public LandingGrid(List<SimPanel> panels, double cellSize)
            {
                this.cellSize = cellSize;
                foreach (SimPanel panel in panels)
                    Add(panel);
            }

            public void Add(SimPanel panel)
            {
                (long, long) key = ((long)Math.Floor(panel.X / cellSize), (long)Math.Floor(panel.Y / cellSize));
                if (!cells.TryGetValue(key, out List<SimPanel> bucket))
                    cells[key] = bucket = new List<SimPanel>();
                bucket.Add(panel);
            }

            /// <summary>
            /// Smallest squared distance from the panel to any stored panel in its own cell and the
            /// eight cells around it. The result is exact only when the true nearest panel lies
            /// within cellSize; otherwise it may report a farther panel or positive infinity. The
            /// panel itself is not skipped, so querying a stored panel gives 0.
            /// </summary>
            public double NearestSquared(SimPanel panel)
            {
                long cx = (long)Math.Floor(panel.X / cellSize);
                long cy = (long)Math.Floor(panel.Y / cellSize);
                double bestSquared = double.PositiveInfinity;
                for (long dx = -1L; dx <= 1L; dx++)
                {
                    for (long dy = -1L; dy <= 1L; dy++)
                    {
                        if (!cells.TryGetValue((cx + dx, cy + dy), out List<SimPanel> bucket))
                            continue;
                        foreach (SimPanel other in bucket)
                        {
                            double ox = panel.X - other.X;
                            double oy = panel.Y - other.Y;
                            bestSquared = Math.Min(bestSquared, ox * ox + oy * oy);
                        }
                    }
                }
                return bestSquared;
            }
        }
    }
}
