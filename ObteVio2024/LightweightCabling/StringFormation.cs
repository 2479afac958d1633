/*
 * Turns frame points into strings: points are clustered into rows by Y, each row is sorted by X
 * and split into chains wherever neighbours are more than the gap break apart, and each chain is
 * cut into runs of ModulesPerString frames, with the remainder recorded as a leftover. Row
 * tolerance and gap break come from the options and are swapped for values derived from the point
 * spacing only when the requested ones look like they lose strings and the derived value is over
 * 5% larger. Notes record which values were used, and a final check demands that used plus
 * leftover frames equal the input count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObteVio.CombinerPlacement;

namespace ObteVio.LightweightCabling
{
    /// <summary>
    /// FormStrings replaces non-positive option values with the private defaults and adds a note
    /// for each one replaced.
    /// </summary>
    public sealed class FramePoint { public double X { get; set; } public double Y { get; set; } }
    public sealed class StringFormationOptions {
        public int ModulesPerString { get; set; } = 26;
        public double RowTolFt { get; set; } = 6.0;
        public double GapBreakFt { get; set; } = 40.0;
    }
    /// <summary>
    /// Added once per chain whose frame count is not a multiple of ModulesPerString. Y is the row
    /// mean, and MinX and MaxX span only the unused tail frames.
    /// </summary>
    public sealed class StringFormationLeftover {
        public int Count { get; set; }
        public int RowIndex { get; set; }
        public double Y { get; set; }
        public double MinX { get; set; }
        public double MaxX { get; set; }
    }
    public sealed class StringFormationResult {
        public List<StringInput> Strings { get; set; } = new List<StringInput>();
        public List<StringFormationLeftover> Leftovers { get; set; } = new List<StringFormationLeftover>();
        public int RowCount { get; set; }
        public int FramesUsed { get; set; }
        public int LeftoverFrames { get; set; }
        public List<string> Notes { get; set; } = new List<string>();
    }

    public static class StringFormation
    {
        private const int DefaultModulesPerString = 26;
        private const double DefaultRowTolFt = 6.0;
        private const double DefaultGapBreakFt = 40.0;

        /// <summary>
        /// Null or empty input returns a result with a note instead of throwing. It throws only for
        /// a null point in the list or a failed conservation check. ClusterRows copies the caller's
        /// list, so that list keeps its order, while rows and their frame lists are sorted in
        /// place.
        /// </summary>
        public static StringFormationResult FormStrings(IReadOnlyList<FramePoint> frames, StringFormationOptions opt)
        {
            var result = new StringFormationResult();
            if (frames == null || frames.Count == 0) { result.Notes.Add("no frame points supplied"); return result; }
            opt = opt ?? new StringFormationOptions();
            int modulesPerString = opt.ModulesPerString > 0 ? opt.ModulesPerString : DefaultModulesPerString;
            double rowTolFt = opt.RowTolFt > 0.0 ? opt.RowTolFt : DefaultRowTolFt;
            double gapBreakFt = opt.GapBreakFt > 0.0 ? opt.GapBreakFt : DefaultGapBreakFt;
            if (modulesPerString != opt.ModulesPerString) result.Notes.Add("invalid ModulesPerString; used 26");
            if (Math.Abs(rowTolFt - opt.RowTolFt) > 1e-9) result.Notes.Add("invalid RowTolFt; used 6.0 ft");
            if (Math.Abs(gapBreakFt - opt.GapBreakFt) > 1e-9) result.Notes.Add("invalid GapBreakFt; used 40.0 ft");

            // The requested tolerance is tried first. Its row split is the baseline that any
            // fallback must match or beat.
            var rows = ClusterRows(frames, rowTolFt);
            double effectiveRowTol = rowTolFt;
            double derivedRowTol = DeriveRowTolerance(frames, rowTolFt);
            // For example, with RowTolFt 6 the derived tolerance must exceed 6.3 before a fallback
            // clustering is even tried.
            if (RowToleranceMissed(rows, modulesPerString, frames.Count) && derivedRowTol > rowTolFt * 1.05)
            {
                var fallbackRows = ClusterRows(frames, derivedRowTol);
                // Ties go to the fallback, since it was only tried because the first clustering
                // looked fragmented.
                if (ScoreRows(fallbackRows, modulesPerString) >= ScoreRows(rows, modulesPerString))
                {
                    rows = fallbackRows;
                    effectiveRowTol = derivedRowTol;
                    result.Notes.Add($"rowTolFt fallback used {effectiveRowTol:F3} ft from median nearest-neighbor dy");
                }
            }
            // When the fallback is used, this note is skipped because the fallback branch already
            // recorded its own value.
            if (Math.Abs(effectiveRowTol - rowTolFt) <= 1e-9) result.Notes.Add($"rowTolFt used {effectiveRowTol:F3} ft");
            // Rows are sorted by mean Y and then by smallest X, so string Ids and leftover row
            // indices follow bottom-to-top, left-to-right order.
            rows.Sort(CompareRows);
            result.RowCount = rows.Count;
            double effectiveGapBreak = gapBreakFt;
            double derivedGap = DeriveGapBreak(rows, gapBreakFt);
            // The same pattern as the row tolerance: the gap break is derived from the actual X
            // spacing only when the requested value loses strings and the derived value is over 5%
            // larger.
            if (GapBreakMissed(rows, gapBreakFt, modulesPerString) && derivedGap > gapBreakFt * 1.05)
            { effectiveGapBreak = derivedGap; result.Notes.Add($"gapBreakFt fallback used {effectiveGapBreak:F3} ft from adjacent dx distribution"); }
            if (Math.Abs(effectiveGapBreak - gapBreakFt) <= 1e-9) result.Notes.Add($"gapBreakFt used {effectiveGapBreak:F3} ft");

            int framesUsed = 0, leftover = 0;
            for (int ri = 0; ri < rows.Count; ri++)
            {
                var row = rows[ri];
                row.Frames.Sort(CompareFramesByX);
                int chainStart = 0;
                // The loop runs to Count inclusive, so the final chain of each row is flushed when
                // i reaches Count.
                for (int i = 1; i <= row.Frames.Count; i++)
                {
                    bool end = i == row.Frames.Count;
                    if (!end)
                        end = row.Frames[i].X - row.Frames[i - 1].X > effectiveGapBreak;
                    if (end)
                    {
                        // The chain is the half-open range [chainStart, i) of the X-sorted row.
                        ProcessChain(row.Frames, chainStart, i, ri, row.MeanY, modulesPerString, result, ref framesUsed, ref leftover);
                        chainStart = i;
                    }
                }
            }

            result.FramesUsed = framesUsed;
            result.LeftoverFrames = leftover;
            // Each frame lands in exactly one row and one chain, and each chain frame is counted
            // as either used or leftover, so any mismatch means that partition broke.
            if (framesUsed + leftover != frames.Count) throw new InvalidOperationException("String formation conservation failed: framesUsed + leftover != input count.");
            result.Notes.Add($"conservation: framesUsed {framesUsed} + leftover {leftover} = frameCount {frames.Count}");
            return result;
        }

        /// <summary>
        /// Two rows of 56 frames 20 ft apart stay separate at tolerance 6. Each row holds 56 / 26 =
        /// 2 strings and leaves 4 frames, giving 4 strings, 104 used and 8 leftover. In the second
        /// case, one row of 52 frames has an 855 ft gap. The 30-frame chain yields 1 string and 4
        /// leftover, and the 22-frame chain yields 22 leftover. No fallback triggers, because
        /// GapBreakMissed counts 1 chain string against a row score of 2, and that test needs a row
        /// score of at least 10.
        /// </summary>
        public static void SelfTest()
        {
            var twoRows = new List<FramePoint>();
            AddRow(twoRows, 0.0, 0.0, 56, 5.0);
            AddRow(twoRows, 1.0, 20.0, 56, 5.0);
            var r1 = FormStrings(twoRows, new StringFormationOptions { ModulesPerString = DefaultModulesPerString, RowTolFt = DefaultRowTolFt, GapBreakFt = DefaultGapBreakFt });
            Require(r1.RowCount == 2, "expected two rows");
            Require(r1.Strings.Count == 4, "expected four strings");
            Require(r1.FramesUsed == 104, "expected 104 used frames");
            Require(r1.LeftoverFrames == 8, "expected eight leftover frames");
            Require(r1.FramesUsed + r1.LeftoverFrames == twoRows.Count, "expected conservation");

            var gapped = new List<FramePoint>();
            AddRow(gapped, 0.0, 0.0, 30, 5.0);
            AddRow(gapped, 1000.0, 0.0, 22, 5.0);
            var r2 = FormStrings(gapped, new StringFormationOptions { ModulesPerString = DefaultModulesPerString, RowTolFt = DefaultRowTolFt, GapBreakFt = DefaultGapBreakFt });
            Require(r2.Strings.Count == 1, "expected a gap to prevent the second partial chain from completing a string");
            Require(r2.LeftoverFrames == 26, "expected gap-separated leftovers to be reported");
            Require(r2.FramesUsed + r2.LeftoverFrames == gapped.Count, "expected gap conservation");
        }

        /// <summary>
        /// Cuts the chain [start, end) into consecutive blocks of modulesPerString frames from the
        /// left. For example, 56 frames with 26 per string give blocks [start..start+25] and
        /// [start+26..start+51], and the last 4 frames become one leftover.
        /// </summary>
        private static void ProcessChain(List<FramePoint> rowFrames, int start, int end, int rowIndex, double rowY,
            int modulesPerString, StringFormationResult result, ref int framesUsed, ref int leftover)
        {
            int count = end - start;
            if (count <= 0) return;
            int strCount = count / modulesPerString;
            for (int s = 0; s < strCount; s++)
            {
                int a = start + s * modulesPerString;
                int b = a + modulesPerString - 1;
                var pa = rowFrames[a];
                var pb = rowFrames[b];
                // Ids equal the running string count, so they are unique and sequential across all
                // rows. Both end points use the row mean Y rather than each frame's own Y.
                result.Strings.Add(new StringInput { Id = result.Strings.Count, A = new XY(pa.X, rowY), B = new XY(pb.X, rowY) });
            }
            framesUsed += strCount * modulesPerString;
            // used is the first frame index after the last full string. Frames from there to end
            // are the remainder.
            int used = start + strCount * modulesPerString;
            int rem = end - used;
            if (rem > 0)
            {
                leftover += rem;
                // rem > 0 guarantees rowFrames[used] exists inside the chain, so the min and max
                // can be seeded from it.
                double mn = rowFrames[used].X, mx = rowFrames[used].X;
                for (int i = used + 1; i < end; i++)
                {
                    double v = rowFrames[i].X;
                    if (v < mn) mn = v;
                    if (v > mx) mx = v;
                }
                result.Leftovers.Add(new StringFormationLeftover { Count = rem, RowIndex = rowIndex, Y = rowY, MinX = mn, MaxX = mx });
            }
        }

        /// <summary>
        /// A row under construction. MeanY is refreshed on every Add, so ClusterRows always
        /// compares the next point with the current mean rather than the first point.
        /// </summary>
        private sealed class Row
        {
            public readonly List<FramePoint> Frames = new List<FramePoint>();
            public double SumY;
            public double MeanY;
            public double MinY;
            public double MaxY;
            public double MinX;
            public void Add(FramePoint p)
            {
                if (Frames.Count == 0) { MinY = MaxY = p.Y; MinX = p.X; }
                else { if (p.Y < MinY) MinY = p.Y; if (p.Y > MaxY) MaxY = p.Y; if (p.X < MinX) MinX = p.X; }
                Frames.Add(p); SumY += p.Y; MeanY = SumY / Frames.Count;
            }
        }

        /// <summary>
        /// Points are visited in Y order, and each one joins the newest row if it lies within tol
        /// of that row's running mean; otherwise it starts a new row. For example, with tol 6 the Y
        /// values 0, 5 and 10 give a mean of 2.5 after two points, and 10 − 2.5 = 7.5 &gt; 6 starts
        /// a second row.
        /// </summary>
        private static List<Row> ClusterRows(IReadOnlyList<FramePoint> frames, double tol)
        {
            var sorted = new List<FramePoint>(frames.Count);
            for (int i = 0; i < frames.Count; i++) { if (frames[i] == null) throw new ArgumentException("Frame list contains a null point.", nameof(frames)); sorted.Add(frames[i]); }
            sorted.Sort(CompareFramesByY);
            var rows = new List<Row>();
            for (int i = 0; i < sorted.Count; i++)
            {
                var p = sorted[i];
                if (rows.Count == 0) { var r = new Row(); r.Add(p); rows.Add(r); continue; }
                var cur = rows[rows.Count - 1];
                if (Math.Abs(p.Y - cur.MeanY) <= tol) cur.Add(p);
                else { var r = new Row(); r.Add(p); rows.Add(r); }
            }
            return rows;
        }

        /// <summary>
        /// Estimates row spacing from the sorted Y values. Each point's nearest distinct neighbour
        /// gap is taken, and differences of 0.05 ft or less count as the same row and are ignored.
        /// The result is never below requestedTol, and requestedTol is returned when there are
        /// fewer than two points or every Y value is effectively equal.
        /// </summary>
        private static double DeriveRowTolerance(IReadOnlyList<FramePoint> frames, double requestedTol)
        {
            if (frames.Count < 2) return requestedTol;
            var ysAll = new List<double>(frames.Count);
            for (int i = 0; i < frames.Count; i++) ysAll.Add(frames[i].Y);
            ysAll.Sort();
            var nn = new List<double>();
            for (int i = 0; i < ysAll.Count; i++)
            {
                double best = double.MaxValue;
                if (i > 0) { double dy = ysAll[i] - ysAll[i - 1]; if (dy > 0.05 && dy < best) best = dy; }
                if (i + 1 < ysAll.Count) { double dy = ysAll[i + 1] - ysAll[i]; if (dy > 0.05 && dy < best) best = dy; }
                if (best < double.MaxValue) nn.Add(best);
            }
            if (nn.Count == 0) return requestedTol;
            nn.Sort();
            var gaps = new List<double>();
            // Only nearest gaps larger than the requested tolerance are treated as gaps between
            // rows.
            for (int i = 0; i < nn.Count; i++) if (nn[i] > requestedTol) gaps.Add(nn[i]);
            double derived;
            if (gaps.Count > 0)
            {
                gaps.Sort();
                // Gaps above the requested tolerance are taken as spacing between rows. Using 0.45
                // times their median keeps the tolerance below half the row spacing. For example, a
                // median gap of 20 ft gives 9 ft.
                derived = gaps[gaps.Count / 2] * 0.45;
            }
            else
            {
                // In this branch every nearest gap is at most requestedTol, so derived is at most
                // 0.45 × requestedTol and the check below returns requestedTol.
                derived = nn[nn.Count / 2] * 0.45;
            }
            if (derived <= requestedTol) return requestedTol;
            return derived;
        }

        /// <summary>
        /// Judges whether the row split looks fragmented: no full string at all, under 90% of the
        /// strings the frame count allows, or no row long enough for a single string.
        /// </summary>
        private static bool RowToleranceMissed(List<Row> rows, int modulesPerString, int frameCount)
        {
            // With fewer frames than one string, no clustering can form a string, so no fallback
            // is requested.
            if (frameCount < modulesPerString) return false;
            int score = ScoreRows(rows, modulesPerString);
            if (score == 0) return true;
            // If row clustering is over-fragmented, it can create no strings while still
            // reporting many frames.
            int strings = frameCount / modulesPerString;
            // For example, 112 frames at 26 per string allow 4 strings. A score of 3 gives 30 <
            // 36, which counts as missed.
            if (strings > 0 && score * 10 < strings * 9) return true;
            int maxRow = 0;
            for (int i = 0; i < rows.Count; i++) if (rows[i].Frames.Count > maxRow) maxRow = rows[i].Frames.Count;
            return maxRow < modulesPerString;
        }

        /// <summary>
        /// Counts the full strings that chains could hold at the given gap break and compares them
        /// with the gap-free row score. It also sorts each row's frames by X in place.
        /// </summary>
        private static bool GapBreakMissed(List<Row> rows, double gapBreak, int modulesPerString)
        {
            // If the rows hold no full string even without gaps, a larger gap break cannot help.
            if (ScoreRows(rows, modulesPerString) == 0) return false;
            int chains = 0;
            for(int ri=0; ri<rows.Count; ri++)
            {
                var row = rows[ri];
                row.Frames.Sort(CompareFramesByX);
                int chain = row.Frames.Count > 0 ? 1 : 0;
                for (int i = 1; i < row.Frames.Count; i++)
                {
                    // Each closed chain contributes floor(length / modulesPerString) strings, and
                    // the new chain starts with the current frame.
                    if (row.Frames[i].X - row.Frames[i - 1].X > gapBreak) { chains += chain / modulesPerString; chain = 1; }
                    else chain++;
                }
                chains += chain / modulesPerString;
            }
            int rowScore = ScoreRows(rows, modulesPerString);
            if (chains == 0) return true;
            // Besides the zero case, a shortfall counts only when the row score is at least 10.
            // For example, a row score of 20 with 17 chain strings gives 170 < 180, which counts
            // as missed.
            return rowScore >= 10 && chains * 10 < rowScore * 9;
        }

        /// <summary>
        /// Collects every adjacent X gap over 0.05 ft in all rows, sorting each row's frames in
        /// place. It returns the larger of 1.5 × the median gap and 2 × the 99.5th-percentile gap,
        /// but never less than requestedGap. For example, 200 gaps of 30 ft give max(45, 60) = 60.
        /// </summary>
        private static double DeriveGapBreak(List<Row> rows, double requestedGap)
        {
            var gaps = new List<double>();
            for(int ri=0; ri<rows.Count; ri++)
            {
                var row = rows[ri];
                row.Frames.Sort(CompareFramesByX);
                for (int i = 1; i < row.Frames.Count; i++)
                {
                    double dx = row.Frames[i].X - row.Frames[i - 1].X;
                    if (dx > 0.05) gaps.Add(dx);
                }
            }
            if (gaps.Count == 0) return requestedGap;
            gaps.Sort();
            double med = gaps[gaps.Count / 2];
            int p995 = (int)(gaps.Count * 0.995);
            if (p995 >= gaps.Count) p995 = gaps.Count - 1;
            double derived = Math.Max(med * 1.5, gaps[p995] * 2.0);
            return derived > requestedGap ? derived : requestedGap;
        }

        /// <summary>
        /// Counts the full strings each row could hold if it had no gaps, such as 56 / 26 = 2 for a
        /// 56-frame row.
        /// </summary>
        private static int ScoreRows(List<Row> rows, int modulesPerString)
        {
            int score = 0;
            for (int i = 0; i < rows.Count; i++) score += rows[i].Frames.Count / modulesPerString;
            return score;
        }

        /// <summary>
        /// Orders rows by mean Y, then by smallest X when the means are equal.
        /// </summary>
        private static int CompareRows(Row a, Row b)
        {
            int c = a.MeanY.CompareTo(b.MeanY);
            if (c != 0) return c;
            return a.MinX.CompareTo(b.MinX);
        }

        /// <summary>
        /// Sorts by Y and breaks ties by X. Identical points compare equal, and because List.Sort
        /// is unstable their relative order is not fixed.
        /// </summary>
        private static int CompareFramesByY(FramePoint a, FramePoint b)
        {
            int c = a.Y.CompareTo(b.Y);
            if (c != 0) return c;
            c = a.X.CompareTo(b.X);
            if (c != 0) return c;
            return 0;
        }

        /// <summary>
        /// Sorts by X and breaks ties by Y, so chain boundaries depend only on X order within a
        /// row.
        /// </summary>
        private static int CompareFramesByX(FramePoint a, FramePoint b)
        {
            int c = a.X.CompareTo(b.X);
            if (c != 0) return c;
            c = a.Y.CompareTo(b.Y);
            if (c != 0) return c;
            return 0;
        }

        /// <summary>
        /// Appends count frames at fixed y, spaced stepX apart starting at startX.
        /// </summary>
        private static void AddRow(List<FramePoint> frames, double startX, double y, int count, double stepX)
        {
            for (int i = 0; i < count; i++) frames.Add(new FramePoint { X = startX + i * stepX, Y = y });
        }

        /// <summary>
        /// Every failed check throws InvalidOperationException with a common prefix, so SelfTest
        /// stops at the first failure.
        /// </summary>
        private static void Require(bool ok, string message) { if (!ok) throw new InvalidOperationException("StringFormation.SelfTest failed: " + message); }
    }
}
