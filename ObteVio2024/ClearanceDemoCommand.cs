using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using static Autodesk.AutoCAD.Runtime.DisposableWrapper;

[assembly: CommandClass(typeof(ObteVio.ClearanceDemoCommand))]

namespace ObteVio
{
    /// <summary>
    /// Dev / verification command: LEAFCLEARANCEDEMO.
    ///
    /// Runs <see cref="GradingCalculator.FindClearanceElevation"/> over a set
    /// of hardcoded test scenarios, and writes the results to a CSV in the
    /// TEMP directory for
    /// python_reference/q18_overlays/compare_demo_clearance.py to consume:
    ///
    ///   Label,ClearanceM,ElevationM,SampleCount
    ///
    /// A scenario whose solve throws InvalidOperationException is written
    /// with ElevationM = ERROR and SampleCount = 0.
    ///
    /// Invariants checked by the Python comparison helper:
    ///   FORMULA / ZERO_C / ADDITIVITY / MONO / BELOW_ABOVE / POLYGON /
    ///   UNIQUENESS / WHOLE_GRID / ERROR_PATH.
    /// </summary>
    public class ClearanceDemoCommand
    {
        /// <summary>
        /// Unlike the other demo commands, this one reads Editor without a null check, so it throws
        /// if no document is open.
        /// </summary>
        [CommandMethod("LEAFCLEARANCEDEMO")]
        public void LeafClearanceDemoCommand()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                             .DocumentManager.MdiActiveDocument.Editor;

            try
            {
                // ---- 11x11 plane: z = 100 + 0.1*x + 0.2*y.
                const int Cols = 11, Rows = 11;
                const double StepM = 10.0;
                // The samples are stored row by row: index = row * Cols + col, so row 2, col 3 is
                // index 25.
                var samples = new double[Cols * Rows];
                for (int row = 0; row < Rows; row++)
                    for (int col = 0; col < Cols; col++)
                    {
                        double x = col * StepM;
                        double y = row * StepM;
                        samples[row * Cols + col] = 100.0 + 0.1 * x + 0.2 * y;
                    }
                // The arguments 0, 100, 0, 100 match the 11 points at a 10 m step, which span
                // 0 to 100; the boundaries below are given in those 0 to 100 units.
                var interp = new TerrainGridInterpolator(
                    samples, Cols, Rows,
                    0.0, 100.0, 0.0, 100.0, StepM);

                var scenarios = new List<ClearanceScenario>();

                // S1_C0  : C=0 seed (ZERO_C).
                scenarios.Add(new ClearanceScenario("S1_C0", 0.0,
                    new[] { (10.0, 10.0), (30.0, 10.0), (30.0, 30.0), (10.0, 30.0) }));

                // S2_Cp15 : C=+1.5 (ADDITIVITY +1.5 + MONO pair).
                scenarios.Add(new ClearanceScenario("S2_Cp15", 1.5,
                    new[] { (10.0, 10.0), (30.0, 10.0), (30.0, 30.0), (10.0, 30.0) }));

                // S3_Cn05 : C=-0.5 (ADDITIVITY -0.5 + MONO pair).
                scenarios.Add(new ClearanceScenario("S3_Cn05", -0.5,
                    new[] { (10.0, 10.0), (30.0, 10.0), (30.0, 30.0), (10.0, 30.0) }));

                // S4_NE   : off-origin rectangle, C=0.
                scenarios.Add(new ClearanceScenario("S4_NE", 0.0,
                    new[] { (50.0, 50.0), (100.0, 50.0), (100.0, 100.0), (50.0, 100.0) }));

                // S6_NEsm : small off-origin rectangle, C=0.
                scenarios.Add(new ClearanceScenario("S6_NEsm", 0.0,
                    new[] { (90.0, 90.0), (100.0, 90.0), (100.0, 100.0), (90.0, 100.0) }));

                // S5_Tri  : triangular polygon (POLYGON).
                scenarios.Add(new ClearanceScenario("S5_Tri", 1.0,
                    new[] { (10.0, 10.0), (40.0, 10.0), (25.0, 40.0) }));

                // S7_All  : whole grid as boundary (WHOLE_GRID).
                scenarios.Add(new ClearanceScenario("S7_All", 1.0,
                    new[] { (0.0, 0.0), (100.0, 0.0), (100.0, 100.0), (0.0, 100.0) }));

                // S8_Err  : boundary off the grid (ERROR_PATH).
                scenarios.Add(new ClearanceScenario("S8_Err", 0.5,
                    new[] { (200.0, 200.0), (210.0, 200.0), (210.0, 210.0), (200.0, 210.0) }));

                // ---- Run + collect ------------------------------------
                var sb = new StringBuilder();
                sb.AppendLine("Label,ClearanceM,ElevationM,SampleCount");

                var ci = CultureInfo.InvariantCulture;
                int solvedCount = 0;

                foreach (var sc in scenarios)
                {
                    string elevText;
                    int sampleCount;

                    // Only InvalidOperationException is caught per scenario; any other exception
                    // ends the whole command and no CSV is written.
                    try
                    {
                        double elev = GradingCalculator.FindClearanceElevation(
                            interp, sc.BoundaryDu, sc.ClearanceM, 1.0, 1.0);
                        // The "R" round-trip format keeps the full precision of the double, so the
                        // comparison can be exact.
                        elevText = elev.ToString("R", ci);

                        // Compute sample count by running ComputeFlat at the
                        // resulting elevation less the clearance.
                        var flat = GradingCalculator.ComputeFlat(
                            interp, elev - sc.ClearanceM, sc.BoundaryDu, 1.0, 1.0);
                        sampleCount = flat.SampleCount;
                    }
                    catch (InvalidOperationException)
                    {
                        // ERROR_PATH scenario: emit ERROR, SampleCount=0.
                        elevText = "ERROR";
                        sampleCount = 0;
                    }

                    sb.AppendLine(string.Join(",",
                        sc.Label,
                        sc.ClearanceM.ToString("R", ci),
                        elevText,
                        sampleCount.ToString(ci)));

                    // The count also includes ERROR scenarios, so it is the number of rows
                    // written, not the number of successful solves.
                    solvedCount++;
                }

                // ---- Write to TEMP -----------------------------------
                var tmpPath = Path.Combine(Path.GetTempPath(), "leafclearance_demo.csv");
                // ASCII is safe here because labels, "ERROR" and invariant-culture numbers are all
                // ASCII.
                File.WriteAllText(tmpPath, sb.ToString(), Encoding.ASCII);

                var fi = new FileInfo(tmpPath);
                ed.WriteMessage(
                    $"\nLEAFCLEARANCEDEMO -- wrote {fi.Length} bytes " +
                    $"to {tmpPath}.");
                ed.WriteMessage(
                    $"\n  {solvedCount} Q18 clearance-mode scenarios " +
                    "(baseline, ADDITIVITY+/-, UNIQUENESS pair, triangle POLYGON, WHOLE_GRID, ERROR_PATH).");
                ed.WriteMessage(
                    "\n  Invariants: FORMULA / ZERO_C / ADDITIVITY / MONO / BELOW_ABOVE / POLYGON / UNIQUENESS / WHOLE_GRID / ERROR_PATH.");
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\nLEAFCLEARANCEDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// BoundaryDu keeps the array reference, so the readonly struct does not protect the
        /// vertices from being changed.
        /// </summary>
        private readonly struct ClearanceScenario
        {
            public readonly string Label;
            public readonly double ClearanceM;
            public readonly (double X, double Y)[] BoundaryDu;

            public ClearanceScenario(string label, double c, (double, double)[] boundary)
            {
                Label = label;
                ClearanceM = c;
                BoundaryDu = boundary;
            }
        }
    }
}
