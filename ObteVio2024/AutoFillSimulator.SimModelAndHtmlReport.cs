/*
 * Holds the panel and group model of a simulation that moves panels between groups, infers each
 * group's row and column layout from panel coordinates, and renders a plan as a self-contained
 * HTML page. BuildGrid finds the dominant direction of a group's panel positions by
 * principal-component analysis, may swap in an axis taken from the shared panel angle, and buckets
 * projected coordinates into rows and columns through BuildGridIndices. It then writes the indices
 * back onto each panel and calls ComputeExtremes. GenerateHtml reads a plan's groups, trades and
 * corrections and draws a Before view from original ownership and an After view from CurrentPanels
 * ownership. The grid labels and outlined extreme panels it shows come from BuildGrid, so
 * BuildGrid has to run on each group before the report for them to mean anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// Tagged-panel model of an AutoFill simulation.
    /// Groups keep their original panels; trades move panels between groups.
    /// </summary>
    public partial class AutoFillSimulator
    {
        // ---------------------------------------------------------------
        // Panel
        // ---------------------------------------------------------------
        public class SimPanel
        {
            public string Handle { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public double Angle { get; set; }
            /// <summary>
            /// Row and column are -1 while the panel has no grid cell; BuildGrid resets them to -1
            /// first and then sets them only for panels with usable coordinates.
            /// </summary>
            public int GridRow { get; set; } = -1;
            public int GridCol { get; set; } = -1;

            public SimPanel(string handle, double x, double y) { Handle = handle; X = x; Y = y; }
            /// <summary>
            /// The copy carries all six properties, so a cloned panel keeps its grid cell and
            /// angle.
            /// </summary>
            public SimPanel Clone() { return new SimPanel(Handle, X, Y) { GridRow = GridRow, GridCol = GridCol, Angle = Angle }; }
        }

        // ---------------------------------------------------------------
        // DrawingInfo — panel dimensions
        // ---------------------------------------------------------------
        public class DrawingInfo
        {
            public double PanelWidth { get; set; }
            public double PanelHeight { get; set; }
            public string Units { get; set; }
        }

        // ---------------------------------------------------------------
        // ExtremePoint — panel that defines a corner of a group
        // ---------------------------------------------------------------
        public class ExtremePoint
        {
            public SimPanel Panel { get; set; }
            public string Label { get; set; }
            /// <summary>
            /// Coordinates are read through Panel on each access, so an extreme follows any later
            /// change to its panel's position.
            /// </summary>
            public double X => Panel.X;
            public double Y => Panel.Y;
        }

        // ---------------------------------------------------------------
        // SimGroup
        // ---------------------------------------------------------------
        public partial class SimGroup
        {
            public string Handle { get; set; }
            public string Name { get; set; }
            public double CentroidX { get; set; }
            public double CentroidY { get; set; }

            /// <summary>
            /// CurrentPanels may hold panels from other groups after trades, and GenerateHtml uses
            /// both lists: OriginalPanels for where to draw and CurrentPanels for who owns a panel
            /// now.
            /// </summary>
            public List<SimPanel> OriginalPanels { get; set; }  // always preserved
            public List<SimPanel> CurrentPanels { get; set; } // recalculated after trades

            public int OriginalCount => OriginalPanels.Count;
            public int CurrentCount => CurrentPanels.Count;
            public int Target { get; set; }
            public string DonorSide { get; set; }
            public string ReceiverSide { get; set; }

            public int Row { get; set; }
            public int GridRows { get; set; }
            public int GridCols { get; set; }
            /// <summary>
            /// Indexed [row, col]; cells with no panel stay null, and the size is the largest row
            /// and column index plus one.
            /// </summary>
            public SimPanel[,] Grid { get; set; }  // original grid positions
            public List<ExtremePoint> Extremes { get; set; }
            public Dictionary<string, string> UsedExtremes { get; set; }

            // Zone affiliation
            public string ElectricalZoneName { get; set; }
            public string ElevationZoneName { get; set; }

            /// <summary>
            /// Only the extreme collections are created here; OriginalPanels and CurrentPanels stay
            /// null until assigned, and OriginalCount and CurrentCount read them directly.
            /// </summary>
            public SimGroup()
            {
                UsedExtremes = new Dictionary<string, string>();
                Extremes = new List<ExtremePoint>();
            }

            /// <summary>
            /// The centroid is the plain mean of current panel positions; with no current panels
            /// the previous centroid is kept instead of becoming NaN.
            /// </summary>
            public void RecalcCentroid()
            {
                if (CurrentPanels.Count > 0)
                {
                    CentroidX = CurrentPanels.Average(p => p.X);
                    CentroidY = CurrentPanels.Average(p => p.Y);
                }
            }

            public void BuildGrid()
            {
                // Collect placed, non-degenerate panels
                var placedPanels = new List<SimPanel>();
                if (OriginalPanels != null)
                {
                    foreach (var p in OriginalPanels)
                    {
                        p.GridRow = -1;
                        p.GridCol = -1;
                        // A panel counts as placed only with finite-looking coordinates no larger
                        // than 1e12 in magnitude; others keep row and column -1 and are left out
                        // of the grid.
                        if (!double.IsNaN(p.X) && !double.IsNaN(p.Y) &&
                            Math.Abs(p.X) <= 1e12 && Math.Abs(p.Y) <= 1e12)
                        {
                            placedPanels.Add(p);
                        }
                    }
                }

                // With zero or one placed panel there is no spread to analyse, so the grid is a
                // single row of that many columns (1×0 or 1×1).
                if (placedPanels.Count < 2)
                {
                    GridRows = 1;
                    GridCols = placedPanels.Count;
                    Grid = new SimPanel[1, GridCols];
                    for (int c = 0; c < GridCols; c++)
                    {
                        Grid[0, c] = placedPanels[c];
                        placedPanels[c].GridRow = 0;
                        placedPanels[c].GridCol = c;
                    }
                    ComputeExtremes();
                    return;
                }

                double meanX = placedPanels.Average(p => p.X);
                double meanY = placedPanels.Average(p => p.Y);

                // ---- PCA: principal and minor axes of the plan-view footprint ----
                double sumXX = 0, sumYY = 0, sumXY = 0;
                foreach (var panel in placedPanels)
                {
                    double dx = panel.X - meanX, dy = panel.Y - meanY;
                    // Sums of squared and cross deviations form the 2×2 covariance matrix
                    // (unscaled) of the panel positions.
                    sumXX += dx * dx; sumYY += dy * dy; sumXY += dx * dy;
                }
                double trace = sumXX + sumYY;
                double diff = sumXX - sumYY;
                double root = Math.Sqrt(diff * diff + 4.0 * sumXY * sumXY);
                // lambda1 is the larger eigenvalue of [[sumXX, sumXY], [sumXY, sumYY]]; its
                // eigenvector is (lambda1 − sumYY, sumXY). Example: points (0,0), (2,1), (4,2)
                // give sumXX 8, sumYY 2, sumXY 4, root 10, lambda1 10, so the direction is (8,4),
                // normalised to about (0.894, 0.447).
                double lambda1 = (trace + root) / 2.0; // major axis eigenvalue
                double ux = 1.0, uy = 0.0;            // dominant direction (fallback: +X)
                // When the cross term is nearly zero the eigenvector formula degenerates, so the
                // axis falls back to +X, or +Y when the spread in Y is larger.
                if (Math.Abs(sumXY) > 1e-10) { ux = lambda1 - sumYY; uy = sumXY; }
                else if (sumXX < sumYY) { ux = 0.0; uy = 1.0; }
                double mag = Math.Sqrt(ux * ux + uy * uy);
                if (mag > 1e-10) { ux /= mag; uy /= mag; }

                // Bucketing tolerance is 30% of the value returned by
                // MedianNearestNeighbourDistance, so positions closer than that along an axis fall
                // on the same row or column level.
                double tol = 0.3 * MedianNearestNeighbourDistance(placedPanels);
                var best = BuildGridIndices(placedPanels, meanX, meanY, ux, uy, tol);

                // ---- Orientation-agnostic angle check ----
                // Trackers rotate as rigid bodies, so all panels share one angle.
                // If the panel angles agree, try the panel-angle axis closest to
                // the major axis and keep it when it wastes fewer grid cells.
                double sSum = 0, cSum = 0;
                bool anyAngleInvalid = false;
                foreach (var panel in placedPanels)
                {
                    if (double.IsNaN(panel.Angle) || double.IsInfinity(panel.Angle)) { anyAngleInvalid = true; break; }
                    // Angles are multiplied by four so that directions 90° apart land on the same
                    // point of the circle; a rectangular layout's row and column axes then
                    // reinforce each other instead of cancelling.
                    sSum += Math.Sin(4.0 * panel.Angle);
                    cSum += Math.Cos(4.0 * panel.Angle);
                }
                // Mean resultant length lies in [0, 1]: 1 when every angle agrees modulo 90°, near
                // 0 when they are scattered. An invalid angle skips the check entirely.
                double resultantLength = Math.Sqrt(sSum * sSum + cSum * cSum) / placedPanels.Count;

                if (!anyAngleInvalid && resultantLength >= 0.9)
                {
                    // Dividing the mean quadrupled angle by four gives one axis in (−π/4, π/4];
                    // the loop below tries it and its three quarter-turn rotations.
                    double trackAxis = Math.Atan2(sSum, cSum) / 4.0;
                    double majorAxis = Math.Atan2(uy, ux);
                    double chosen = trackAxis;
                    double bestSeparation = double.PositiveInfinity;

                    for (int i = 0; i < 4; i++)
                    {
                        double candidate = trackAxis + i * Math.PI / 2.0;
                        // C#'s % keeps the sign of the dividend, hence the correction below.
                        // signed − π/2 is the angle between candidate and major axis folded into
                        // (−π/2, π/2], so separation is how far apart the two lines are, ignoring
                        // direction. Example: candidate 1.67, major 1.6 gives signed ≈ 1.641 and
                        // separation ≈ 0.07.
                        double signed = (candidate - majorAxis + Math.PI / 2.0) % Math.PI;
                        if (signed < 0.0) signed += Math.PI;
                        double separation = Math.Abs(signed - Math.PI / 2.0);
                        // Candidates a half-turn apart have equal separation; the strict
                        // comparison keeps the first one found.
                        if (separation < bestSeparation)
                        {
                            chosen = candidate;
                            bestSeparation = separation;
                        }
                    }

                    var real = BuildGridIndices(placedPanels, meanX, meanY, Math.Cos(chosen), Math.Sin(chosen), tol);
                    // The angle-based axis replaces the PCA axis only when it yields a strictly
                    // smaller bounding grid; on a tie the PCA result stands.
                    if (real.Wasted < best.Wasted)
                        best = real;
                }

                // ---- Assign indices and store the grid ----
                for (int i = 0; i < placedPanels.Count; i++)
                {
                    placedPanels[i].GridRow = best.Row[i];
                    placedPanels[i].GridCol = best.Col[i];
                }

                // placedPanels has at least two entries here, so Max is defined; indices from
                // BuildGridIndices start at zero.
                GridRows = placedPanels.Max(p => p.GridRow) + 1;
                GridCols = placedPanels.Max(p => p.GridCol) + 1;
                Grid = new SimPanel[GridRows, GridCols];
                // Walking OriginalPanels rather than placedPanels is equivalent because unplaced
                // panels were reset to -1 above and are skipped by the check.
                foreach (var panel in OriginalPanels)
                {
                    if (panel.GridRow >= 0 && panel.GridCol >= 0)
                        Grid[panel.GridRow, panel.GridCol] = panel;
                }

                ComputeExtremes();
            }

            /// <summary>
            /// Projects each panel onto the row axis (U) and its perpendicular (V), buckets V into
            /// row levels and U into column levels, and reports the size of the bounding grid so
            /// callers can compare orientations.
            /// </summary>
            private static (int[] Row, int[] Col, long Wasted) BuildGridIndices(
                IReadOnlyList<SimPanel> placedPanels,
                double meanX, double meanY,
                double rowAxisX, double rowAxisY,
                double tolerance)
            {
                // The column axis is the row axis rotated 90° counter-clockwise, so (U, V) is a
                // right-handed frame centred on the mean position.
                double colAxisX = -rowAxisY;
                double colAxisY = rowAxisX;

                var projected = placedPanels
                    .Select(p => new
                    {
                        Panel = p,
                        U = (p.X - meanX) * rowAxisX + (p.Y - meanY) * rowAxisY,
                        V = (p.X - meanX) * colAxisX + (p.Y - meanY) * colAxisY
                    })
                    .ToList();

                var us = projected.Select(p => p.U).ToList();
                var vs = projected.Select(p => p.V).ToList();

                int[] rows = BucketLevels(vs, tolerance);
                int[] cols = BucketLevels(us, tolerance);

                // ---- Collision split ----
                var seen = new HashSet<(int, int)>();
                for (int i = 0; i < projected.Count; i++)
                {
                    if (!seen.Add((rows[i], cols[i])))
                    {
                        rows = BucketLevels(vs, 0.0);
                        cols = BucketLevels(us, 0.0);
                        break;
                    }
                }

                // Wasted is the total cell count rows × cols, not empty cells; since the panel
                // count is the same for every orientation tried, comparing totals ranks empty
                // cells the same way. Example: six panels in 2×3 give 6, a skewed 3×4 layout gives
                // 12.
                long wasted = (long)(rows.Max() + 1) * (cols.Max() + 1);
                return (rows, cols, wasted);
            }
        }

        /// <summary>
        /// Builds the HTML page for a plan: summary table, colour legend, Before and After maps
        /// drawn on one shared screen transform, then a trade and correction list. Every group in
        /// plan.Groups needs OriginalPanels, CurrentPanels and Name set.
        /// </summary>
        public string GenerateHtml(SimPlan plan)
        {
            string[] colors = {
            "#FF6B6B","#4ECDC4","#45B7D1","#96CEB4","#FFEAA7","#DDA0DD","#98D8C8","#F7DC6F",
            "#BB8FCE","#85C1E9","#F1948A","#82E0AA","#F8C471","#AED6F1","#D7BDE2","#A3E4D7",
            "#FAD7A0","#A9CCE3","#73C6B6","#F0B27A","#C39BD3","#76D7C4","#F9E79F","#AEB6BF",
            "#E59866","#7FB3D8","#D4EFDF","#EDBB99","#A2D9CE","#F5CBA7"
        };

            // Colours go out in row order, then left to right by centroid X, cycling through the
            // 30-entry palette; the 31st group reuses the first colour, and a repeated handle
            // overwrites its earlier entry.
            var cm = new Dictionary<string, string>();
            var rowOrder = plan.Groups.GroupBy(g => g.Row).OrderBy(r => r.Key).ToList();
            int ci = 0;
            foreach (var row in rowOrder)
                foreach (var g in row.OrderBy(g => g.CentroidX))
                { cm[g.Handle] = colors[ci % colors.Length]; ci++; }

            int padding = 40;

            var allPanels = plan.Groups.SelectMany(g => g.OriginalPanels).ToList();

            // Derive pitch from adjacent panel spacing
            double pw = double.MaxValue, ph = double.MaxValue;
            foreach (var g in plan.Groups)
            {
                if (g.OriginalPanels.Count < 2) continue;
                // After sorting by X then Y, each panel is compared only with its next 29
                // neighbours, which keeps the search linear per group while still reaching nearby
                // panels in the same row or column.
                var gp = g.OriginalPanels.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
                for (int i = 0; i < gp.Count; i++)
                    for (int j = i + 1; j < Math.Min(gp.Count, i + 30); j++)
                    {
                        double dx = Math.Abs(gp[j].X - gp[i].X), dy = Math.Abs(gp[j].Y - gp[i].Y);
                        // Pairs within 5 units vertically count as horizontal neighbours and the
                        // smallest gap above 1 becomes the width pitch; the height pitch mirrors
                        // this. The 1-unit floor ignores coincident or nearly coincident panels.
                        if (dy < 5 && dx > 1 && dx < pw) pw = dx;
                        if (dx < 5 && dy > 1 && dy < ph) ph = dy;
                    }
            }
            // Groups with under two panels, or spacing never matched, leave the pitch unset, so it
            // falls back to the drawing's panel size, then to literal defaults.
            if (pw == double.MaxValue) pw = plan.Drawing?.PanelWidth ?? 77;
            if (ph == double.MaxValue) ph = plan.Drawing?.PanelHeight ?? 38.5;
            int pxW = 32, pxH = 16;

            double cp = (pw + ph) / 2;
            bool showLabels = pxW >= 24 && pxH >= 10;
            // Scale maps the mean pitch to 32 pixels. Example: pitches 77 and 38.5 give mean 57.75
            // and scale ≈ 0.554, so cells become int(77·0.554·0.95) = 40 by int(38.5·0.554·0.95) =
            // 20 pixels, and labels show.
            double scale = pxW / cp;
            // Bounds are widened by one pitch on each side so edge panels are not clipped; wy
            // holds the right-hand X bound.
            double allMinX = allPanels.Min(p => p.X) - pw;
            double wy = allPanels.Max(p => p.X) + pw;
            double minY = allPanels.Min(p => p.Y) - ph;
            double allMaxY = allPanels.Max(p => p.Y) + ph;

            // The 0.95 factor leaves a small gap between adjacent cells, and the 8×4 minimum keeps
            // tiny panels visible; labels need at least 24×10 pixels.
            pxW = Math.Max(8, (int)(pw * scale * 0.95));
            pxH = Math.Max(4, (int)(ph * scale * 0.95));
            showLabels = pxW >= 24 && pxH >= 10;
            int imgW = (int)((wy - allMinX) * scale) + 2 * padding;
            imgW = Math.Max(imgW, 600);

            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><style>");
            sb.AppendLine("body { font-family: 'Segoe UI', sans-serif; background: #1a1a2e; color: #eee; padding: 20px; }");
            sb.AppendLine("h1 { color: #4ECDC4; } h2 { color: #45B7D1; margin-top: 20px; }");
            sb.AppendLine(".summary { background: #16213e; padding: 15px; border-radius: 8px; margin: 15px 0; display: inline-block; }");
            sb.AppendLine(".summary td { padding: 2px 12px; }");
            sb.AppendLine(".valid { color: #82E0AA; } .invalid { color: #FF6B6B; }");
            sb.AppendLine(".legend { display: flex; flex-wrap: wrap; gap: 6px; margin: 10px 0; }");
            sb.AppendLine(".legend-item { display: flex; align-items: center; gap: 3px; font-size: 10px; }");
            sb.AppendLine(".legend-swatch { width: 12px; height: 12px; border-radius: 2px; }");
            sb.AppendLine(".spatial-map { position: relative; border: 1px solid #333; border-radius: 8px; background: #0f0f23; overflow: visible; }");
            sb.AppendLine(".group-stack { position: absolute; display: flex; flex-direction: column-reverse; align-items: center; }");
            sb.AppendLine($".cell {{ width: {pxW}px; height: {pxH}px; }}");
            sb.AppendLine(".cell-empty { background: transparent; }");
            sb.AppendLine(".group-name { font-size: 8px; color: #aaa; text-align: center; white-space: nowrap; margin-top: 2px; }");
            sb.AppendLine(".count-tag { font-size: 9px; font-weight: bold; text-align: center; margin-bottom: 1px; }");
            sb.AppendLine(".trade-line { position: absolute; pointer-events: none; }");
            sb.AppendLine(".views { display: flex; gap: 40px; align-items: flex-start; }");
            sb.AppendLine(".trade-list { background: #16213e; padding: 10px; border-radius: 8px; font-size: 11px; max-width: 500px; }");
            sb.AppendLine(".trade-list div { padding: 1px 0; }");
            sb.AppendLine("</style></head><body>");

            sb.AppendLine($"<h1>AutoFill Simulation - n={_n}, flex {{{_n}, {_n - 1}, {_n - 2}}}</h1>");
            sb.AppendLine("<div class='summary'><table>");
            sb.AppendLine("<tr><td>Valid:</td><td class='" + (plan.Valid ? "valid" : "invalid") + "'><b>" + (plan.Valid ? "PASS" : "FAIL") + "</b></td>");
            sb.AppendLine($"<td>Total:</td><td>{plan.Groups.Sum(g => g.OriginalCount)} panels</td>");
            // Math.Max(1, …) keeps the percentage finite when the plan has no panels.
            sb.AppendLine($"<td>Moved:</td><td><b>{plan.TotalMoved}</b> ({plan.TotalMoved * 100.0 / Math.Max(1, plan.Groups.Sum(g => g.OriginalCount)):F1}%)</td>");
            sb.AppendLine($"<td>Trades:</td><td>{plan.Trades.Count}</td>");
            // Feasibility is judged on each group's current count after trades, not its original
            // count.
            sb.AppendLine($"<td>Feasible:</td><td>{plan.Groups.Count(g => PanelGroupTradeCalculator.IsFeasibleCount(_n, g.CurrentCount))}/{plan.Groups.Count}</td></tr>");
            sb.AppendLine("</table></div>");

            sb.AppendLine("<div class='legend'>");
            // Same ordering as the colour assignment above, so legend entries appear in palette
            // order.
            foreach (var g in plan.Groups.OrderBy(g => g.Row).ThenBy(g => g.CentroidX))
            {
                string c = cm[g.Handle];
                sb.AppendLine("<div class='legend-item'><div class='legend-swatch' style='background:" + c + "'></div>" + g.Name + "</div>");
            }
            sb.AppendLine("</div>");

            int mapW = imgW;
            int mapH = (int)((allMaxY - minY) * scale) + 2 * padding;
            mapH = Math.Max(mapH, 400);

            // Screen Y is flipped (allMaxY − dy) so larger plan Y draws higher on the page; both
            // views share this transform, so panels line up across Before and After.
            Func<double, double, int[]> toScreen = (double dx, double dy) =>
            {
                int sx = padding + (int)((dx - allMinX) * scale);
                int sy = padding + (int)((allMaxY - dy) * scale);
                return new[] { sx, sy };
            };

            var views = new[] { "Before", "After" };
            sb.AppendLine("<div class='views'>");

            // Reverse map: current panel → current owner group
            var panelCurrentOwner = new Dictionary<string, string>();
            foreach (var g in plan.Groups)
                foreach (var p in g.CurrentPanels)
                    panelCurrentOwner[p.Handle] = g.Handle;

            // Build set of extreme panel handles — panels that originally defined group boundaries
            var extremePanelHandles = new HashSet<string>();
            // Extremes come from the groups' stored extreme lists, so only panels picked there get
            // the white outline.
            foreach (var g in plan.Groups)
                foreach (var e in g.Extremes)
                    extremePanelHandles.Add(e.Panel.Handle);

            for (int v = 0; v < 2; v++)
            {
                sb.AppendLine("<div><h2>" + views[v] + "</h2>");
                sb.AppendLine($"<div class='spatial-map' style='width:{mapW}px;height:{mapH}px'>");

                foreach (var g in plan.Groups)
                {
                    string color = cm[g.Handle];
                    string label = g.Name.Replace("Group ", "G");
                    int[] pos = toScreen(g.CentroidX, g.CentroidY);

                    int currentCount = g.CurrentCount;
                    bool currentFeasible = PanelGroupTradeCalculator.IsFeasibleCount(_n, currentCount);
                    // In the After view the count label turns green or red by current feasibility;
                    // Before keeps the group colour.
                    string countColor = v == 0 ? color : (currentFeasible ? "#82E0AA" : "#FF6B6B");
                    int displayCount = v == 0 ? g.OriginalCount : currentCount;

                    sb.AppendLine($"<div style='position:absolute;left:{pos[0] - 30}px;top:{pos[1] - 8}px;font-size:10px;font-weight:bold;color:{countColor};text-align:center;width:60px;z-index:20;text-shadow:0 0 3px #000'>{g.Name}<br>[{displayCount}]</div>");

                    // Both views draw every original panel at its original position; only the fill
                    // colour changes, so a moved panel shows its new owner's colour where it
                    // physically sits.
                    foreach (var p in g.OriginalPanels)
                    {
                        int[] ps = toScreen(p.X, p.Y);
                        int sx = ps[0] - pxW / 2, sy = ps[1] - pxH / 2;
                        string pos_label = $"{label}:{p.GridRow},{p.GridCol}";

                        string bg, tip;
                        string style = "";
                        string styleA = "#000";
                        if (v == 0) // Before — always valid
                        {
                            bg = color;
                            tip = $"{pos_label} {p.Handle}";
                        }
                        else // After
                        {
                            // A panel found in no group's CurrentPanels is treated as still owned
                            // by its original group.
                            string newOwner = panelCurrentOwner.ContainsKey(p.Handle)
                                ? panelCurrentOwner[p.Handle]
                                : g.Handle;

                            // An owner handle missing from the colour map draws grey rather than
                            // throwing.
                            bg = cm.ContainsKey(newOwner) ? cm[newOwner] : "#555";
                            bool moved = newOwner != g.Handle;
                            var target = moved ? plan.Groups.FirstOrDefault(x => x.Handle == newOwner) : null;
                            tip = moved ? $"{pos_label} -> {target?.Name}" : pos_label;

                            // Moved panels get white label text so they stand out against the new
                            // owner's fill.
                            if (moved) styleA = "#fff";
                        }

                        // Highlight extreme panels (originals that defined group boundaries)
                        if (extremePanelHandles.Contains(p.Handle))
                            style = "border:1px solid #fff;";

                        string rn = showLabels ? $"<span style='font-size:6px;color:{styleA}'>{pos_label}</span>" : "";
                        sb.AppendLine($"<div style='position:absolute;left:{sx}px;top:{sy}px;width:{pxW}px;height:{pxH}px;background:{bg};{style}line-height:{pxH}px;text-align:center;overflow:hidden;box-sizing:border-box' title='{tip}'>{rn}</div>");
                    }
                }
                sb.AppendLine("</div></div>");
            }

            sb.AppendLine("<div><h2>Trades</h2><div class='trade-list'>");
            for (int i = 0; i < plan.Trades.Count; i++)
            {
                var trade = plan.Trades[i];
                // Missing donor or receiver groups print an empty name through the
                // null-conditional, and their colour falls back to grey.
                var don = plan.Groups.FirstOrDefault(g => g.Handle == trade.DonorHandle);
                var rec = plan.Groups.FirstOrDefault(g => g.Handle == trade.ReceiverHandle);
                string dc = cm.ContainsKey(trade.DonorHandle) ? cm[trade.DonorHandle] : "#888";
                string rc = cm.ContainsKey(trade.ReceiverHandle) ? cm[trade.ReceiverHandle] : "#888";
                sb.AppendLine($"<div><span style='color:{dc}'>●</span> {don?.Name} → <span style='color:{rc}'>●</span> {rec?.Name}: <b>{trade.Count}</b> from {trade.DonorSide}</div>");
            }

            // Corrections are listed only when present, each with its panel count and recorded
            // reason.
            if (plan.Corrections.Count > 0)
            {
                sb.AppendLine("<br><b>Corrections:</b>");
                foreach (var c in plan.Corrections)
                {
                    var from = plan.Groups.FirstOrDefault(g => g.Handle == c.FromHandle);
                    var to = plan.Groups.FirstOrDefault(g => g.Handle == c.ToHandle);
                    sb.AppendLine($"<div>{from?.Name} → {to?.Name}: {c.PanelHandles.Count} ({c.Reason})</div>");
                }
            }

            sb.AppendLine("</div></div>");
            sb.AppendLine("</div>");

            sb.AppendLine("</body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Plain Euclidean distance between two points.
        /// </summary>
        private static double Dist(double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1, dy = y2 - y1;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
