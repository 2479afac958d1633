/*
 * Runs OptimalRowSpacingCalculator.Calculate once per latitude (30, 40 and 50°) on a fixed 200 m
 * square boundary and a fixed module spec, and writes every sweep entry as a CSV row in a temp
 * file. The shade evaluator is a closure over each latitude's factor. Comment lines at the head of
 * the file record the parameters used. All numbers are formatted with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// Replay demo. Runs
    /// <see cref="OptimalRowSpacingCalculator"/> against three latitudes
    /// (30, 40, 50 degrees) on a fixed 200 m x 200 m boundary using an
    /// inlined shade evaluator (loss = latFactor * 10 / pitch_m),
    /// then emits the full per-pitch sweep to CSV.
    /// </summary>
    public class RowSpacingDemoCommand
    {
        [CommandMethod("LEAFROWSPACINGDEMO")]
        public void LeafRowSpacingDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Unlike the other demos, there is no null check here; a missing document throws
            // before the try block.
            Editor ed = doc.Editor;

            try
            {
                // --- In-memory boundary ---
                var boundary = new List<(double X, double Y)>
                {
                    (0.0,   0.0),
                    (200.0, 0.0),
                    (200.0, 200.0),
                    (0.0,   200.0)
                };

                var spec = new TrackerModuleSpec
                {
                    AlongAxisM = 1.0,
                    CrossAxisM = 2.1,
                    GapM = 0.02,
                    RailOverhangM = 0.0,
                    CorridorGapM = 0.0,
                    PmaxW = 600.0
                };

                var latitudes = new[] { 30.0, 40.0, 50.0 };

                string outPath = Path.Combine(Path.GetTempPath(), "leafrowspacing_demo.csv");
                // The file is deleted first, so each run leaves only this run's rows.
                if (File.Exists(outPath)) File.Delete(outPath);

                // The invariant culture keeps '.' as the decimal mark, so numbers never contain
                // commas that would split CSV fields.
                var inv = CultureInfo.InvariantCulture;
                using (var writer = new StreamWriter(outPath))
                {
                    writer.WriteLine("# LEAFROWSPACINGDEMO Q10 optimal row-spacing sweep");
                    // These literals duplicate the Calculate arguments below; changing one without
                    // the other makes the header wrong.
                    writer.WriteLine(string.Format(inv,
                        "# boundary=200x200 m, cross_axis_m={0}, target_capture={1}, sweep_steps={2}, pitch_multipliers=[{3}, {4}]",
                        spec.CrossAxisM, 0.99, 30, 1.5, 10.0));
                    writer.WriteLine("# shade_model: shade_loss_pct = latFactor * 10 / pitch_m; latFactor = 1/cos(lat_deg)");
                    writer.WriteLine("lat_deg,lat_factor,step_index,pitch_m,gcr,shade_loss_pct,irradiance_fraction,row_count,target_achieved,is_optimal");

                    foreach (double lat in latitudes)
                    {
                        // Inlined shade evaluator: latFactor * 10 / pitch_m.
                        double lat_rad = lat * Math.PI / 180.0;
                        // Example values: 30° gives about 1.1547, 40° about 1.3054 and 50° about
                        // 1.5557.
                        double latFactor = 1.0 / Math.Cos(lat_rad);

                        // latFactor is declared inside the loop, so each closure keeps its own
                        // latitude's value. Pitch is the distance between the AxisStart points of
                        // the first two rows. Example: a 5 m pitch at 50° gives 1.5557*2, about
                        // 3.111.
                        Func<List<TrackerRow>, double> trackerShadeEvaluator = rows =>
                        {
                            if (rows == null || rows.Count < 2) return 0.0;
                            var first = rows[0].AxisStart;
                            var second = rows[1].AxisStart;
                            double dx = second.Item1 - first.Item1;
                            double dy = second.Item2 - first.Item2;
                            double pitch_m = Math.Sqrt(dx * dx + dy * dy);
                            // Coincident first axes, or fewer than two rows, report zero loss
                            // instead of dividing by zero.
                            if (pitch_m < 1e-9) return 0.0;
                            return latFactor * (10.0 / pitch_m);
                        };

                        var result = OptimalRowSpacingCalculator.Calculate(
                            boundary,
                            spec,
                            trackerShadeEvaluator,
                            0.99,
                            30,
                            1.5,
                            10.0);

                        for (int i = 0; i < result.Sweep.Count; i++)
                        {
                            var entry = result.Sweep[i];
                            // Pitches within 1e-9 of the optimum are all flagged, so several rows
                            // could be marked optimal; target_achieved is repeated on every row of
                            // a latitude.
                            bool isOptimal = Math.Abs(entry.PitchM - result.OptimalPitchM) < 1e-9;
                            writer.WriteLine(string.Format(inv,
                                "{0:F6},{1:F9},{2},{3:F6},{4:F9},{5:F9},{6:F9},{7},{8},{9}",
                                lat,
                                latFactor,
                                i,
                                entry.PitchM,
                                entry.Gcr,
                                entry.AnnualShadeLossPct,
                                entry.IrradianceFraction,
                                entry.RowCount,
                                result.TargetAchieved ? 1 : 0,
                                isOptimal ? 1 : 0));
                        }
                    }
                }

                var fi = new FileInfo(outPath);
                ed.WriteMessage($"\nLEAFROWSPACINGDEMO - wrote {fi.Length} bytes to {outPath}.");
                // The counts in this message are literals, not read from the sweep; only the byte
                // length comes from the written file.
                ed.WriteMessage($"\n  3 latitudes x {30} pitch steps = 30 sweep rows; target capture {0.99:F2}.");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFROWSPACINGDEMO error: " + ex.Message);
            }
        }
    }
}
