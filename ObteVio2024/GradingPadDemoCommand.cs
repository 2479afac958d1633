/*
 * Seeds a synthetic terrain grid into the drawing, reads it back as an interpolator, and computes
 * embankment toes for one fixed pad in both uniform and per-edge modes. The toe corners and run
 * values are then written to a CSV in the temp folder, and a summary is echoed to the editor. The
 * order matters: the grid must be persisted before TryReadTerrainInterpolator can return it, and
 * both toe calculations run from the same pad and pad elevation. Any exception is reported to the
 * editor and ends the run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    /// <summary>
    /// LEAFGRADINGPADDEMO, the LEAFGRADINGPAD end-to-end demo:
    /// seeds LEAFTOPO's elevation grid via <see cref="TerrainCommand.PersistElevationGrid"/>, reads
    /// it back through <see cref="TrackerCommand.TryReadTerrainInterpolator"/>, overlays a known
    /// 10m x 10m pad on the grid's central sub-area, computes
    /// <see cref="GradingPadCalculator.ComputeEmbankmentToes"/>, writes the toe geometry (both the
    /// uniform and the per-edge result) to %TEMP%\leafgradingpad_demo.csv and echoes a summary
    /// via ed.WriteMessage.
    /// </summary>
    public class GradingPadDemoCommand
    {
        [CommandMethod("LEAFGRADINGPADDEMO")]
        public void LeafGradingPadDemoCommand()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            try
            {
                // ---- Step 1: synthetic 31x31 grid, z = 0.05*x (a tilted plane, east-rising), spacing
                //      1.0m. Origin (0,0), extent 0..30 both axes.
                const int n = 31;
                const double spacing = 1.0;
                // Row-major storage at index row * n + col; z depends only on the column, so every
                // row is identical. For example, col 30 gives x = 30 and z = 1.5 m.
                double[] values = new double[n * n];
                for (int row = 0; row < n; row++)
                {
                    for (int col = 0; col < n; col++)
                    {
                        // With 31 columns at 1.0 m spacing, x runs 0..30, matching the
                        // drawingXMin/drawingXMax extents passed below.
                        double x = 0.0 + col * spacing;
                        values[row * n + col] = 0.05 * x;
                    }
                }

                // Both grid dimensions are n, and the X and Y extents are both 0..30, so grid
                // cells line up one-to-one with drawing units.
                TerrainCommand.PersistElevationGrid(db, values, n, n,
                    drawingXMin: 0.0, drawingXMax: 30.0, drawingYMin: 0.0, drawingYMax: 30.0,
                    elevationMinM: null, elevationMaxM: null,
                    tinX: null, tinY: null, tinZ: null, tinFaces: null,
                    pointCountUsed: null);

                ed.WriteMessage("\nLEAFGRADINGPADDEMO - seeded tilted-plane LEAFTOPO XRecord " +
                    $"({n}x{n} grid, z = 0.05 * x m).");

                // Reads the grid back at 1.0 metre per drawing unit, so the drawing coordinates
                // used below are also metres.
                TerrainGridInterpolator grid = TrackerCommand.TryReadTerrainInterpolator(db, 1.0);
                // A null interpolator means the seeded grid could not be read back, so no toes are
                // computed.
                if (grid == null)
                {
                    ed.WriteMessage("\nLEAFGRADINGPADDEMO: TryReadTerrainInterpolator returned null - FAILED.");
                    return;
                }

                // ---- Step 2: a known pad, 10 x 10 m, axis aligned, sitting on the grid's central
                //      sub-area. Pad spans x:[10,20], y:[10,20].
                GradingPadCalculator.PadRectangle pad = new GradingPadCalculator.PadRectangle(10, 10, 20, 20);

                // On the seeded plane these mid-edge points lie at S = N = 0.75 m (x = 15), W =
                // 0.5 m (x = 10) and E = 1.0 m (x = 20). GetValueOrDefault below turns a missing
                // value into 0.
                double? zAtPad0 = grid.InterpolateZ(15.0, 10.0); // mid-S edge
                double? zAtPad1 = grid.InterpolateZ(15.0, 20.0); // mid-N edge
                double? zAtPad2 = grid.InterpolateZ(10.0, 15.0); // mid-W edge
                double? zAtPad3 = grid.InterpolateZ(20.0, 15.0); // mid-E edge
                // 1.5 m sits above every mid-edge terrain value. The uniform reference works out
                // to 0.25 × (0.75 + 0.75 + 0.5 + 1.0) = 0.75 m, a 0.75 m gap to the pad.
                const double padElevM = 1.5;

                // Uniform reference = 4-edge midpoint average.
                double referenceTerrainM = 0.25 * (zAtPad0.GetValueOrDefault() + zAtPad1.GetValueOrDefault() + zAtPad2.GetValueOrDefault() + zAtPad3.GetValueOrDefault());
                // The uniform mode gets only the single averaged reference; the per-edge mode on
                // the next line samples the grid itself.
                GradingPadCalculator.EmbankmentToes toesUniform = GradingPadCalculator.ComputeEmbankmentToes(pad, padElevM, referenceTerrainM, slopeRatioH: 2.0, metersPerUnit: 1.0);
                GradingPadCalculator.EmbankmentToes toesPerEdge = GradingPadCalculator.ComputeEmbankmentToesPerEdge(pad, padElevM, grid, slopeRatioH: 2.0, metersPerUnit: 1.0);

                // ---- Step 3: %TEMP% CSV.
                CultureInfo inv = CultureInfo.InvariantCulture;
                // Lines starting with # are comments ahead of the column header. Invariant culture
                // keeps '.' as the decimal separator regardless of locale.
                StringBuilder csv = new StringBuilder();
                csv.AppendLine("# LEAFGRADINGPADDEMO Q19 embankment-toe geometry audit");
                csv.AppendLine("# terrain z(x,y) = 0.05*x m; pad [10,10]-[20,20]; padElev=1.5m; slope 2H:1V");
                csv.AppendLine(string.Format(inv, "# mid-edge z: S={0:F6} N={1:F6} W={2:F6} E={3:F6}; uniform_ref={4:F6}",
                    zAtPad0.GetValueOrDefault(), zAtPad1.GetValueOrDefault(), zAtPad2.GetValueOrDefault(), zAtPad3.GetValueOrDefault(), referenceTerrainM));
                csv.AppendLine("mode,corner,toe_x,toe_y,horizontal_run_m,height_delta_m,slope_ratio_h");
                // Labels are paired with CornersDu by index, and both loops read exactly the first
                // four entries of each result.
                string[] corners = new[] { "SW", "SE", "NE", "NW" };
                for (int i = 0; i < 4; i++)
                {
                    (double x, double y) = toesUniform.CornersDu[i];
                    csv.AppendLine(string.Format(inv, "uniform,{0},{1:F6},{2:F6},{3:F6},{4:F6},{5:F6}",
                        corners[i], x, y, toesUniform.HorizontalRunM, toesUniform.HeightDeltaM, toesUniform.SlopeRatioH));
                }
                for (int i = 0; i < 4; i++)
                {
                    (double x, double y) = toesPerEdge.CornersDu[i];
                    csv.AppendLine(string.Format(inv, "per_edge,{0},{1:F6},{2:F6},{3:F6},{4:F6},{5:F6}",
                        corners[i], x, y, toesPerEdge.HorizontalRunM, toesPerEdge.HeightDeltaM, toesPerEdge.SlopeRatioH));
                }
                // Uses a fixed file name, so each run overwrites the previous CSV.
                string path = Path.Combine(Path.GetTempPath(), "leafgradingpad_demo.csv");
                File.WriteAllText(path, csv.ToString(), Encoding.UTF8);

                ed.WriteMessage(string.Format(inv, "\n  Wrote 8 corners (4 uniform + 4 per-edge) to {0}.", path));
                ed.WriteMessage(string.Format(inv, "\n  Uniform run: {0:F3} m (symmetric)", toesUniform.HorizontalRunM));
                ed.WriteMessage(string.Format(inv, "\n  Per-edge max run: {0:F3} m (asymmetric: W deepest, E shallowest)", toesPerEdge.HorizontalRunM));
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFGRADINGPADDEMO error: " + ex.Message);
            }
        }
    }
}
