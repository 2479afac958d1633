using System;
using System.Collections.Generic;
using System.Linq;

using static ObteVio.AutoFillSimulator;

namespace ObteVio
{
    public static class SnakePanelSelector
    {
        public static List<SimPanel> Select(
            List<SimPanel> donorPanels,
            List<SimPanel> receiverPanels,
            int count,
            double panelWidth,
            double panelHeight)
        {
            var result = new List<SimPanel>();
            if (donorPanels == null || donorPanels.Count == 0 || count <= 0)
                return result;
            // Non-positive sizes fall back to 1.0 so the grid division below cannot divide by zero
            // or flip signs.
            if (panelWidth  <= 0) panelWidth  = 1.0;
            if (panelHeight <= 0) panelHeight = 1.0;

            // Cap count to available donors — never select more than exist
            int n = Math.Min(count, donorPanels.Count);

            // ---- Rotate donors so the block grid maps to world axes ----
            // For tilted blocks, the insertion grid runs diagonally in world space.
            // Rotating every point by -angle makes the grid axis-aligned so that
            // existing column/row logic works correctly for any block angle.
            double blockAngle = donorPanels[0].Angle;
            // Angle is passed to Math.Cos/Math.Sin, so it is read in radians; below about 0.001
            // the block is treated as axis-aligned and no coordinates are touched. Only the first
            // donor's angle is used for all panels.
            bool needRotation = Math.Abs(blockAngle) > 0.001;
            Dictionary<string, (double x, double y)> origCoords = null;
            if (needRotation)
            {
                // Rotation centre = centroid of all panels (donors + receivers).
                var allPanels = new List<SimPanel>(donorPanels);
                if (receiverPanels != null) allPanels.AddRange(receiverPanels);
                double centX = allPanels.Average(p => p.X);
                double centY = allPanels.Average(p => p.Y);
                double cosA = Math.Cos(-blockAngle);
                double sinA = Math.Sin(-blockAngle);
                origCoords = new Dictionary<string, (double x, double y)>();
                // This writes the rotated position into each panel in place, so every later
                // distance, row and column is measured in the block's own frame. Receivers are
                // rotated too so that donor-to-receiver comparisons stay consistent.
                foreach (var p in allPanels)
                {
                    // Keyed by Handle, so panels that share a handle keep only the last original
                    // position.
                    origCoords[p.Handle] = (p.X, p.Y);
                    double rx = p.X - centX, ry = p.Y - centY;
                    p.X = centX + rx * cosA - ry * sinA;
                    p.Y = centY + rx * sinA + ry * cosA;
                }
            }

            // Jumper: chosen against the receivers.
            // When no receivers yet, fall back to nearest to donor centroid.
            SimPanel jumper = donorPanels[0];
            if (receiverPanels != null && receiverPanels.Count > 0)
            {
                jumper = SelectJumper(donorPanels, receiverPanels, panelWidth, panelHeight);
            }
            else
            {
                double cx = donorPanels.Average(p => p.X);
                double cy = donorPanels.Average(p => p.Y);
                // Without receivers, the jumper is the donor nearest the donor centroid, and the
                // sweep keeps its default upward direction.
                jumper = donorPanels
                    .OrderBy(p => (p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy))
                    .First();
            }

            // Grid origin is the lowest donor, taken after rotation, so rows and columns start at
            // 0 in the block frame.
            double minX = donorPanels.Min(p => p.X);
            double minY = donorPanels.Min(p => p.Y);

            // Donor grid lookup: (row, col) → panel
            var grid = new Dictionary<(int row, int col), SimPanel>();
            // Two donors that round to the same cell overwrite each other, and only the later one
            // can be swept; it can still be picked by the extend step.
            foreach (var p in donorPanels)
                grid[RC(p)] = p;

            // Grid position of a panel as (row, col)
            (int row, int col) RC(SimPanel sp) => (
                (int)Math.Round((sp.Y - minY) / panelHeight),
                (int)Math.Round((sp.X - minX) / panelWidth)
            );

            var (jRow, jCol) = RC(jumper);

            // Sweep direction: snake rows in direction that moves toward receiver.
            // +1 = receiver is below or level → rows above the jumper first
            // -1 = receiver is above         → rows below the jumper first
            int directionSign = 1;
            if (receiverPanels != null && receiverPanels.Count > 0)
            {
                var nearestReceiver = receiverPanels
                    .OrderBy(r => (r.X - jumper.X) * (r.X - jumper.X) + (r.Y - jumper.Y) * (r.Y - jumper.Y))
                    .First();
                // A receiver level with the jumper counts as below, so rows above are swept first.
                directionSign = jumper.Y >= nearestReceiver.Y ? 1 : -1;
            }

            // ---- Column context from the jumper's row ----
            var allCols = grid.Keys.Where(k => k.row == jRow).Select(k => k.col)
                                   .OrderBy(c => c).ToList();
            var leftCols  = allCols.Where(c => c < jCol).ToList();
            var rightCols = allCols.Where(c => c > jCol).ToList();
            var gridBoundedRows = grid.Keys.Select(k => k.row).ToHashSet();
            var gridBoundedCols = grid.Keys.Select(k => k.col).ToHashSet();
            // The jumper row is swept first toward the side with more donor panels
            int outwardSign = rightCols.Count >= leftCols.Count ? 1 : -1;
            bool jumperOnFrontRow = jRow == gridBoundedRows.Min()
                                 || jRow == gridBoundedRows.Max();
            bool jumperOnEdgeCol  = jCol == allCols.Min()
                                 || jCol == allCols.Max();
            int sweepCount = outwardSign > 0 ? rightCols.Count : leftCols.Count; // columns to the sweep side
            // Column of the receiver panel nearest to the jumper
            int acColY = jCol;
            if (receiverPanels != null && receiverPanels.Count > 0)
            {
                var nearToJumper = receiverPanels
                    .OrderBy(r => (r.X - jumper.X) * (r.X - jumper.X) + (r.Y - jumper.Y) * (r.Y - jumper.Y))
                    .First();
                // Receiver column is expressed in the donor grid, so it can be negative or past
                // the last donor column.
                acColY = (int)Math.Round((nearToJumper.X - minX) / panelWidth);
            }
            bool receiverOutsideCols = acColY < gridBoundedCols.Min() || acColY > gridBoundedCols.Max();
            bool hPlusAdjacent = jumperOnFrontRow && jumperOnEdgeCol
                              && sweepCount >= 6 && receiverOutsideCols;

            // The jumper is always the first entry; count is at least 1 here, so it is always
            // kept.
            result.Add(jumper);
            var movedHandles = new HashSet<string> { jumper.Handle };

            var remainingRows = gridBoundedRows.ToList();
            // Rows in sweep direction
            List<int> outFirst = directionSign > 0
                ? remainingRows.Where(r => r > jRow).OrderBy(r => r).ToList()
                : remainingRows.Where(r => r < jRow).OrderByDescending(r => r).ToList();
            // Rows on the opposite side
            List<int> outSecond = directionSign > 0
                ? remainingRows.Where(r => r < jRow).OrderByDescending(r => r).ToList()
                : remainingRows.Where(r => r > jRow).OrderBy(r => r).ToList();

            void TryAddPanel(int row, IEnumerable<int> cols)
            {
                foreach (int c in cols)
                {
                    // Stops at count rather than n. The result is trimmed and extended against n
                    // further down.
                    if (result.Count >= count) return;
                    if (!grid.TryGetValue((row, c), out var sp)) continue;
                    if (movedHandles.Contains(sp.Handle)) continue;
                    result.Add(sp);
                    movedHandles.Add(sp.Handle);
                }
            }

            // Snake across the rows, reversing the column order on every row
            void SweepRows(List<int> rows, int startDir)
            {
                // The first row runs in startDir and each next row reverses, so consecutive rows
                // join at the same end.
                int sweepDir = startDir;
                foreach (int row in rows)
                {
                    if (result.Count >= count) break;
                    // Columns come from each row's own keys, so rows of different lengths or with
                    // gaps still snake correctly.
                    var colsForRow = grid.Keys.Where(k => k.row == row).Select(k => k.col)
                        .OrderBy(c => sweepDir < 0 ? -c : c).ToList();
                    TryAddPanel(row, colsForRow);
                    sweepDir = -sweepDir;
                }
            }

            // Jumper row going left means nearest column first
            IEnumerable<int> leftOutward = Enumerable.Reverse(leftCols);

            // Taken only when the jumper sits on a corner of the donor block, at least 6 donor
            // columns lie on its sweep side, and the nearest receiver's column is outside the
            // donor columns; then the first sweep row is taken before the rest of the jumper row.
            if (hPlusAdjacent)
            {
                // Take the panel beside the jumper on the first sweep row
                if (outFirst.Count > 0 && grid.TryGetValue((outFirst[0], jCol), out var beside)
                    && !movedHandles.Contains(beside.Handle))
                { result.Add(beside); movedHandles.Add(beside.Handle); }

                // Sweep away from the edge column the jumper sits on
                int edgeStep = jCol == gridBoundedCols.Max() ? -1 : 1;
                SweepRows(outFirst, edgeStep);

                if (result.Count < count)
                {
                    TryAddPanel(jRow, outwardSign > 0 ? rightCols : leftOutward);
                    if (result.Count < count)
                        TryAddPanel(jRow, outwardSign > 0 ? leftOutward : rightCols);
                }

                if (result.Count < count)
                    SweepRows(outSecond, edgeStep);
            }
            else
            {
                // Jumper row outward first, then snake sweep over the remaining rows
                TryAddPanel(jRow, outwardSign > 0 ? rightCols : leftOutward);

                // Starts against the outward side, so the first row above or below begins near
                // where the jumper row sweep ended.
                SweepRows(outFirst, -outwardSign);

                // Other side of the jumper row
                if (result.Count < count)
                    TryAddPanel(jRow, outwardSign > 0 ? leftOutward : rightCols);

                if (result.Count < count)
                    SweepRows(outSecond, -outwardSign);
            }

            // ---- Cap or extend ----
            // Extend: nearest remaining donors to the jumper.
            if (result.Count < n)
            {
                var extra = donorPanels
                    .Where(p => !movedHandles.Contains(p.Handle))
                    .OrderBy(p => (p.X - jumper.X) * (p.X - jumper.X) +
                                  (p.Y - jumper.Y) * (p.Y - jumper.Y))
                    .Take(n - result.Count);
                foreach (var sp in extra) { result.Add(sp); movedHandles.Add(sp.Handle); }
            }
            if (result.Count > n)
                result = result.Take(n).ToList();

            // Restore original coordinates of all rotated panels.
            if (needRotation && origCoords != null)
            {
                var allRestore = new List<SimPanel>(donorPanels);
                if (receiverPanels != null) allRestore.AddRange(receiverPanels);
                foreach (var p in allRestore)
                    if (origCoords.TryGetValue(p.Handle, out var orig))
                        { p.X = orig.x; p.Y = orig.y; }
            }

            return result;
        }

        // Jumper selection:
        //   1. Donor panels on the array edge facing the receivers are candidates.
        //   2. Of those, keep the panels at both ends of that edge.
        //   3. Strongly diagonal layouts fall back to the donor nearest any receiver.
        //   4. Otherwise pick the candidate nearest to the receiver extremes: the near
        //      receiver edge's ends for a straight layout, the receiver corners otherwise.
        private static SimPanel SelectJumper(
            List<SimPanel> donorPanels,
            List<SimPanel> receiverPanels,
            double pw, double ph)
        {
            double cX = donorPanels.Average(p => p.X);
            double cY = donorPanels.Average(p => p.Y);
            double rX = receiverPanels.Average(p => p.X);
            double rY = receiverPanels.Average(p => p.Y);

            double eRangeMin = donorPanels.Min(p => p.X);
            double eRangeMax = donorPanels.Max(p => p.X);
            double eYMin     = donorPanels.Min(p => p.Y);
            double eYMax     = donorPanels.Max(p => p.Y);

            double ySep = rY - cY;   // positive → receivers above donors
            double xSep = rX - cX;   // positive → receivers right of donors

            // Donor panels on the edge facing the receivers
            List<SimPanel> jumpCandidates;
            // The dominant axis of the centroid offset decides which donor edge faces the
            // receivers.
            if (Math.Abs(xSep) > Math.Abs(ySep))
            {
                double target = xSep > 0 ? eRangeMax : eRangeMin;
                // A tolerance of 0.6 of a panel keeps one line of panels and allows for small
                // placement drift without reaching the next row or column.
                jumpCandidates = donorPanels.Where(p => Math.Abs(p.X - target) < pw * 0.6).ToList();
            }
            else
            {
                double target = ySep > 0 ? eYMax : eYMin;
                jumpCandidates = donorPanels.Where(p => Math.Abs(p.Y - target) < ph * 0.6).ToList();
            }

            if (jumpCandidates.Count == 0)
                return FallbackClosest(donorPanels, receiverPanels);

            // Both ends of that edge
            List<SimPanel> edgeEnds;
            if (Math.Abs(xSep) > Math.Abs(ySep))
            {
                double jMinY = jumpCandidates.Min(p => p.Y);
                double jMaxY = jumpCandidates.Max(p => p.Y);
                edgeEnds = jumpCandidates.Where(p =>
                    Math.Abs(p.Y - jMinY) < ph * 0.6 ||
                    Math.Abs(p.Y - jMaxY) < ph * 0.6).ToList();
            }
            else
            {
                double jMinX = jumpCandidates.Min(p => p.X);
                double jMaxX = jumpCandidates.Max(p => p.X);
                edgeEnds = jumpCandidates.Where(p =>
                    Math.Abs(p.X - jMinX) < pw * 0.6 ||
                    Math.Abs(p.X - jMaxX) < pw * 0.6).ToList();
            }
            // Defensive: the extreme panels themselves always pass, so this only matters if the
            // list is empty.
            if (edgeEnds.Count == 0) edgeEnds = jumpCandidates;

            double dMinX = receiverPanels.Min(p => p.X);
            double dMaxX = receiverPanels.Max(p => p.X);
            double dMinY = receiverPanels.Min(p => p.Y);
            double dMaxY = receiverPanels.Max(p => p.Y);
            // ratio is the smaller offset over the larger one. For xSep 4 and ySep 1 it is 0.25,
            // which is a medium diagonal and leads to receiver corners. For 4 and 0.5 it is 0.125,
            // a straight layout.
            double xAbs = Math.Max(Math.Abs(xSep), Math.Abs(ySep));
            double xMin = Math.Min(Math.Abs(xSep), Math.Abs(ySep));
            // Zero when both centroids coincide, which is treated as a straight layout.
            double ratio = xAbs > 0 ? xMin / xAbs : 0.0;
            // Large diagonal → donor nearest to any receiver.
            if (ratio >= 0.75)
                return FallbackClosest(donorPanels, receiverPanels);

            List<SimPanel> rExtremes;
            if (ratio < 0.25)
            {
                // Small diagonal → ends of the receiver edge facing the donors.
                List<SimPanel> extR;
                if (Math.Abs(xSep) > Math.Abs(ySep))
                {
                    // Uses the receiver edge nearest the donors, the opposite side from the donor
                    // edge picked above.
                    double rTgt = xSep > 0 ? dMinX : dMaxX;
                    extR = receiverPanels.Where(p => Math.Abs(p.X - rTgt) < pw * 0.6).ToList();
                }
                else
                {
                    double rTgt = ySep > 0 ? dMinY : dMaxY;
                    extR = receiverPanels.Where(p => Math.Abs(p.Y - rTgt) < ph * 0.6).ToList();
                }
                if (extR.Count == 0) extR = receiverPanels;
                if (Math.Abs(xSep) > Math.Abs(ySep))
                {
                    double reMinY = extR.Min(p => p.Y);
                    double reMaxY = extR.Max(p => p.Y);
                    rExtremes = extR.Where(p => Math.Abs(p.Y - reMinY) < ph * 0.6 ||
                                                 Math.Abs(p.Y - reMaxY) < ph * 0.6).ToList();
                }
                else
                {
                    double reMinX = extR.Min(p => p.X);
                    double reMaxX = extR.Max(p => p.X);
                    rExtremes = extR.Where(p => Math.Abs(p.X - reMinX) < pw * 0.6 ||
                                                 Math.Abs(p.X - reMaxX) < pw * 0.6).ToList();
                }
                if (rExtremes.Count == 0) rExtremes = extR;
            }
            else
            {
                // Medium diagonal → receiver corners.
                rExtremes = receiverPanels.Where(p =>
                    (Math.Abs(p.X - dMinX) < pw * 0.6 || Math.Abs(p.X - dMaxX) < pw * 0.6) &&
                    (Math.Abs(p.Y - dMinY) < ph * 0.6 || Math.Abs(p.Y - dMaxY) < ph * 0.6)).ToList();
                if (rExtremes.Count == 0) rExtremes = receiverPanels;
            }

            SimPanel jumperStar = edgeEnds[0];
            double best = double.MaxValue;
            foreach (var q in edgeEnds)
                foreach (var e in rExtremes)
                {
                    double dist = (q.X - e.X) * (q.X - e.X) + (q.Y - e.Y) * (q.Y - e.Y);
                    // The strict < keeps the first closest pair on ties, so list order decides
                    // equal distances.
                    if (dist < best) { best = dist; jumperStar = q; }
                }

            return jumperStar;
        }

        /// <summary>
        /// Donor with the smallest squared distance to any receiver; ties keep the earliest donor.
        /// Callers pass non-empty lists.
        /// </summary>
        private static SimPanel FallbackClosest(List<SimPanel> donorPanels, List<SimPanel> receiverPanels)
        {
            var best = donorPanels[0];
            double bestScore = double.MaxValue;
            foreach (var d in donorPanels)
            {
                double score = double.MaxValue;
                foreach (var r in receiverPanels)
                {
                    double dist = (d.X - r.X) * (d.X - r.X) + (d.Y - r.Y) * (d.Y - r.Y);
                    if (dist < score) score = dist;
                }
                if (score < bestScore) { bestScore = score; best = d; }
            }
            return best;
        }
    }
}
