/*
 * Builds a synthetic elevation grid from a sine-cosine formula and stores it with
 * TerrainCommand.PersistElevationGrid. It then reads the grid back through
 * TrackerCommand.TryReadTerrainInterpolator, so a null result reveals a failed round trip. A
 * straight cut line is sampled with TerrainProfileCalculator.SampleLine, and each sample is
 * compared with the exact formula value. The per-sample rows go to a CSV in the temp folder, and
 * the maximum and mean absolute errors are reported on the command line.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    // Synthetic demo: seeds an LEAFTOPO XRecord on the current drawing
    // (z = a*sin(2*pi*x/200)*cos(2*pi*y/200), 41x41 grid at 10 m spacing)
    // then samples the terrain with TerrainProfileCalculator along a
    // 100-sample cut line. Writes sampled vs closed-form max & mean absolute
    // error to a CSV under %TEMP% so the accuracy audit (<= 5 cm)
    // is independently reproducible.
    public class CrossSectionDemoCommand
    {
        [CommandMethod("LEAFCROSSSECTIONDEMO")]
        public void LeafCrossSectionDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            try
            {
                double originX = -200.0;
                double originY = -200.0;
                double spacing = 10.0;
                // 41 points at 10 m spacing from -200 give -200 + 40 * 10 = 200 as the last
                // coordinate. The grid therefore spans -200..200 m on both axes.
                int cols = 41;
                int rows = 41;
                double amp = 1.0;
                // With a 200 m period, one full wave covers 20 grid cells. This keeps the surface
                // smooth enough for interpolation to follow it closely.
                double fX = 2.0 * Math.PI / 200.0;
                double fY = 2.0 * Math.PI / 200.0;

                var values = new double[cols * rows];
                for (int r = 0; r < rows; r++)
                {
                    double y = originY + r * spacing;
                    for (int c = 0; c < cols; c++)
                    {
                        double x = originX + c * spacing;
                        // Values are stored row-major, so index = r * cols + c. For example, r =
                        // 1, c = 2 gives 43. At the corner (-200, -200), the value is
                        // sin(-2π)·cos(-2π), which is about 0.
                        values[r * cols + c] = amp * Math.Sin(fX * x) * Math.Cos(fY * y);
                    }
                }

                TerrainCommand.PersistElevationGrid(
                    db, values, cols, rows,
                    originX, 200.0,
                    originY, 200.0,
                    null, null, null, null, null, null);

                ed.WriteMessage(
                    "\nLEAFCROSSSECTIONDEMO - seeded synthetic LEAFTOPO XRecord " +
                    $"({cols}x{rows} grid, z = sin(2pi x/200) cos(2pi y/200) m).");

                // Passing 1.0 metres per unit makes drawing coordinates equal metres. The
                // closed-form comparison below can then use DrawingX and DrawingY directly.
                TerrainGridInterpolator interp =
                    TrackerCommand.TryReadTerrainInterpolator(db, 1.0);
                if (interp == null)
                {
                    ed.WriteMessage("\nLEAFCROSSSECTIONDEMO: TryReadTerrainInterpolator returned null after PersistElevationGrid - round-trip FAILED.");
                    return;
                }

                // Both endpoints lie inside the ±200 m grid. The line is about sqrt(380² + 320²) ≈
                // 496.8 m long.
                var from = (-190.0, -150.0);
                var to = ( 190.0,  170.0);
                var profile = TerrainProfileCalculator.SampleLine(interp, from, to, 100);

                var ic = CultureInfo.InvariantCulture;
                var sb = new StringBuilder();
                sb.AppendLine("# LEAFCROSSSECTIONDEMO bilinear-interp 5cm accuracy audit (Q20)");
                sb.AppendLine($"# z(x,y) = 1.0 * sin(2pi*x/200) * cos(2pi*y/200) m; grid {cols}x{rows} at {spacing}m");
                sb.AppendLine($"# cut line: ({from.Item1},{from.Item2}) -> ({to.Item1},{to.Item2}); 100 samples");
                sb.AppendLine("distance_m,x,y,z_sampled,z_closed_form,abs_error_m");

                double maxAbs = 0.0;
                double sumAbs = 0.0;
                int n = 0;
                for (int i = 0; i < profile.Count; i++)
                {
                    ProfilePoint p = profile[i];
                    double closed = amp * Math.Sin(fX * p.DrawingX) * Math.Cos(fY * p.DrawingY);
                    // A NaN sample is still written to the CSV with a NaN error. It is left out of
                    // the max and the mean.
                    double err = double.IsNaN(p.ElevationM) ? double.NaN : Math.Abs(p.ElevationM - closed);
                    if (!double.IsNaN(err))
                    {
                        if (err > maxAbs) maxAbs = err;
                        sumAbs += err;
                        n++;
                    }
                    // The invariant culture keeps decimal points as dots, so the comma separators
                    // cannot be confused with decimals.
                    sb.AppendLine(string.Format(
                        ic,
                        "{0:F6},{1:F6},{2:F6},{3:F6},{4:F6},{5:F6}",
                        p.DistanceM, p.DrawingX, p.DrawingY,
                        p.ElevationM, closed, err));
                }

                // The file name is fixed, so each run overwrites the previous CSV.
                string csvPath = Path.Combine(Path.GetTempPath(), "leafcrosssection_demo.csv");
                File.WriteAllText(csvPath, sb.ToString(), Encoding.UTF8);

                // If every sample was NaN, n is zero and the mean is reported as NaN instead of
                // dividing by zero.
                double mean = n > 0 ? sumAbs / n : double.NaN;
                ed.WriteMessage($"\n  Wrote {profile.Count} samples to {csvPath}.");
                ed.WriteMessage(string.Format(ic, "\n  Max abs error: {0:F6} m (Q20 target <= 0.05 m)", maxAbs));
                ed.WriteMessage(string.Format(ic, "\n  Mean abs error: {0:F6} m", mean));
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFCROSSSECTIONDEMO error: " + ex.Message);
            }
        }

    }
}
