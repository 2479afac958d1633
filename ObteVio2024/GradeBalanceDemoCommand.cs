/*
 * Registers the LEAFGRADEBALANCEDEMO command. It builds three synthetic 101 by 101 terrain grids
 * from elevation formulas and runs GradingCalculator.FindBalancedElevation on each. ComputeFlat is
 * then run at the elevation returned. A seven-step elevation sweep over the third grid follows.
 * BuildInterp turns each formula into a TerrainGridInterpolator, and AppendRow writes one CSV line
 * per ComputeFlat result into a shared StringBuilder. The finished text is saved as ASCII in the
 * temp folder, and the byte count and balanced elevations are printed to the editor.
 */
using System;
using Exception = System.Exception;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    // -----------------------------------------------------------------------
    // LEAFGRADEBALANCEDEMO: runs GradingCalculator.FindBalancedElevation /
    // ComputeFlat over synthetic 101x101 terrain grids (100x100 m, 1 m
    // sample spacing) and writes the results as CSV to %TEMP%.
    // -----------------------------------------------------------------------
    public class GradeBalanceDemoCommand
    {
        /// <summary>
        /// 101 samples at 1 m spacing span exactly 100 m, since (101 - 1) * 1 = 100, which matches
        /// the 0 to 100 extents passed in BuildInterp.
        /// </summary>
        private const int GRID_ROWS = 101;
        private const int GRID_COLS = 101;

        [CommandMethod("LEAFGRADEBALANCEDEMO")]
        public void LeafGradeBalanceDemoCommand()
        {
            Editor ed = AcadApp.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                // --- F1: flat plane at 50.0 ---
                var flatInterp = BuildInterp(
                    elevAt: (r, c) => 50.0);

                // --- F2: LINEAR_Y — E(r,c) = r / (rows - 1) ---
                var linYInterp = BuildInterp(
                    elevAt: (r, c) => r / (double)(GRID_ROWS - 1));

                // --- F3: LINEAR_XY — E(r,c) = 0.01*c + 0.02*r ---
                var linXYInterp = BuildInterp(
                    elevAt: (r, c) => (0.01 * c) + (0.02 * r));

                // Result accumulators
                var sb = new StringBuilder();
                // Invariant culture keeps '.' as the decimal separator, so numbers never add extra
                // commas into the comma-separated rows.
                var inv = CultureInfo.InvariantCulture;
                // The column order here must match the value order in AppendRow.
                sb.AppendLine("Fixture,Role,ProposedElevM,NetVolumeM3,CutVolumeM3,FillVolumeM3,SampleCount");

                // F1: FindBalancedElevation + ComputeFlat
                double f1Balanced = GradingCalculator.FindBalancedElevation(
                    flatInterp, FullBoundary, 1.0, 1.0, maxIterations: 30);
                // ComputeFlat is evaluated at the elevation the search returned, so this row
                // records the cut, fill and net volumes at that level.
                CutFillResult f1Result = GradingCalculator.ComputeFlat(
                    flatInterp, f1Balanced, FullBoundary, 1.0, 1.0);
                AppendRow(sb, inv, "F1_FLAT", "BALANCED",
                    f1Balanced, f1Result);

                // F2: FindBalancedElevation + ComputeFlat
                double f2Balanced = GradingCalculator.FindBalancedElevation(
                    linYInterp, FullBoundary, 1.0, 1.0, maxIterations: 30);
                // The F2 elevations are r / 100 for r from 0 to 100, so they run 0 to 1 with a
                // mean of 0.5, the target printed below.
                CutFillResult f2Result = GradingCalculator.ComputeFlat(
                    linYInterp, f2Balanced, FullBoundary, 1.0, 1.0);
                AppendRow(sb, inv, "F2_LINEAR_Y", "BALANCED",
                    f2Balanced, f2Result);

                // F3: FindBalancedElevation + ComputeFlat
                double f3Balanced = GradingCalculator.FindBalancedElevation(
                    linXYInterp, FullBoundary, 1.0, 1.0, maxIterations: 30);
                // The F3 elevations are 0.01*c + 0.02*r, whose means over 0 to 100 are 0.5 and
                // 1.0, giving the target 1.5 printed below.
                CutFillResult f3Result = GradingCalculator.ComputeFlat(
                    linXYInterp, f3Balanced, FullBoundary, 1.0, 1.0);
                AppendRow(sb, inv, "F3_LINEAR_XY", "BALANCED",
                    f3Balanced, f3Result);

                // F4: 7-probe monotonicity sweep at F3's geometry
                foreach (double e in SweepElevs)
                {
                    // The sweep's 0.0 to 3.0 range matches the F3 terrain's range, from 0 at r = c
                    // = 0 up to 0.01*100 + 0.02*100 = 3 at r = c = 100.
                    CutFillResult f4Result = GradingCalculator.ComputeFlat(
                        linXYInterp, e, FullBoundary, 1.0, 1.0);
                    AppendRow(sb, inv, "F4_MONO_SWEEP", "SWEEP",
                        e, f4Result);
                }

                // Write CSV to TEMP
                string outPath = Path.Combine(Path.GetTempPath(),
                    "leafgradebalance_demo.csv");
                // ASCII is enough because every field is an ASCII label or an invariant-culture
                // number, and this encoding writes no byte-order mark.
                File.WriteAllText(outPath, sb.ToString(), Encoding.ASCII);

                // FileInfo is read after the write, so the printed length is the on-disk size,
                // which equals the character count under ASCII.
                FileInfo fi = new FileInfo(outPath);
                ed.WriteMessage($"\nLEAFGRADEBALANCEDEMO -- wrote {fi.Length} bytes " +
                    $"to {outPath}.");
                ed.WriteMessage($"\n  3 balance fixtures (FLAT / LINEAR_Y / LINEAR_XY) + " +
                    $"7-row F3 monotonicity sweep (E=0..3 step 0.5).");
                // F9 is for display only; the CSV keeps the full round-trip values.
                ed.WriteMessage($"\n  F1 balanced={f1Balanced.ToString("F9", inv)} (target 50); " +
                    $"F2 balanced={f2Balanced.ToString("F9", inv)} (target 0.5); " +
                    $"F3 balanced={f3Balanced.ToString("F9", inv)} (target 1.5).");
                // These invariant names are printed only and are not checked here.
                ed.WriteMessage($"\n  Invariants: SCHEMA / ROW_COUNT / CUT_FILL_ID / " +
                    $"SAMPLE_COUNT / F1_FLAT_EXACT / F2_LINEAR_Y_MEAN / " +
                    $"F3_LINEAR_XY_MEAN / NET_CLOSED_FORM / NET_MONO / " +
                    $"NET_NEAR_ZERO_AT_MID.");
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\nLEAFGRADEBALANCEDEMO error: " + ex.Message);
            }
        }

        // Fixture-shared boundary (100x100 m rect)
        private static readonly (double X, double Y)[] FullBoundary = new[]
        {
            (0.0, 0.0),
            (100.0, 0.0),
            (100.0, 100.0),
            (0.0, 100.0),
        };

        // Elevations 0.0..3.0 in 0.5 steps for the monotonicity sweep
        private static readonly double[] SweepElevs = new double[] { 0.0, 0.5, 1.0, 1.5, 2.0, 2.5, 3.0 };

        /// <summary>
        /// Build a 101x101 TerrainGridInterpolator over 0..100 m in X and Y
        /// with 1 m sample spacing, filled from an elevation callback.
        /// </summary>
        private static TerrainGridInterpolator BuildInterp(
            Func<int, int, double> elevAt)
        {
            // Row-major buffer: sample (r, c) sits at r * 101 + c, so r = 2, c = 3 lands at index
            // 205.
            double[] data = new double[GRID_ROWS * GRID_COLS];
            for (int r = 0; r < GRID_ROWS; r++)
                for (int c = 0; c < GRID_COLS; c++)
                    data[r * GRID_COLS + c] = elevAt(r, c);
            // The same row and column counts used to fill the buffer are passed here, so
            // data.Length equals rows times columns.
            return new TerrainGridInterpolator(data,
                GRID_ROWS, GRID_COLS,
                0.0, 100.0,
                0.0, 100.0,
                1.0);
        }

        /// <summary>
        /// Append one CSV row. Net/Cut/Fill volumes and the proposed
        /// elevation are emitted with the "R" round-trip format; the
        /// sample count is emitted as a plain int.
        /// </summary>
        private static void AppendRow(StringBuilder sb, CultureInfo inv,
            string fixture, string role,
            double proposedElev, CutFillResult r)
        {
            // The "R" format writes each double so it can be parsed back to the same value. The
            // sample count uses the integer ToString with the same culture.
            sb.AppendLine(string.Join(",", new[]
            {
                fixture,
                role,
                proposedElev.ToString("R", inv),
                r.NetVolumeM3.ToString("R", inv),
                r.CutVolumeM3.ToString("R", inv),
                r.FillVolumeM3.ToString("R", inv),
                r.SampleCount.ToString(inv),
            }));
        }
    }
}
