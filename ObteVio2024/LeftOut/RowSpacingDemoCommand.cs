/*
 * Implements the LEAFROWSPACINGDEMO command, which runs OptimalRowSpacingCalculator.Calculate for
 * a fixed 200 m square boundary and module at latitudes 30°, 40° and 50°, and writes every sweep
 * entry to a CSV in the temp folder. Shade loss is supplied as a lambda built for each latitude,
 * based on the distance between the axis starts of the first two rows. The "#" header lines record
 * the fixed arguments passed to the calculator, so those lines and the call must be changed
 * together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    public class RowSpacingDemoCommand
    {
        [CommandMethod("LEAFROWSPACINGDEMO")]
        public void LeafRowSpacingDemoCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            try
            {
                var boundary = new List<(double X, double Y)>
                {
                    (0.0, 0.0),
                    (200.0, 0.0),
                    (200.0, 200.0),
                    (0.0, 200.0)
                };
                var module = new TrackerModuleSpec
                {
                    AlongAxisM = 1.0,
                    CrossAxisM = 2.1,
                    GapM = 0.02,
                    RailOverhangM = 0.0,
                    CorridorGapM = 0.0,
                    PmaxW = 600.0
                };
                double[] latitudes = { 30.0, 40.0, 50.0 };

                string csvPath = Path.Combine(Path.GetTempPath(), "leafrowspacing_demo.csv");
                if (File.Exists(csvPath)) File.Delete(csvPath);
                // Invariant culture keeps the decimal point as "." so the commas in the CSV stay
                // field separators under any system locale.
                var inv = CultureInfo.InvariantCulture;
                using (var sw = new StreamWriter(csvPath))
                {
                    sw.WriteLine("# LEAFROWSPACINGDEMO Q10 optimal row-spacing sweep");
                    sw.WriteLine(string.Format(inv,
                        "# boundary=200x200 m, cross_axis_m={0}, target_capture={1}, sweep_steps={2}, pitch_multipliers=[{3}, {4}]",
                        module.CrossAxisM, 0.99, 30, 1.5, 10.0));
                    sw.WriteLine("# shade_model: shade_loss_pct = latFactor * 10 / pitch_m; latFactor = 1/cos(lat_deg)");
                    sw.WriteLine("lat_deg,lat_factor,step_index,pitch_m,gcr,shade_loss_pct,irradiance_fraction,row_count,target_achieved,is_optimal");
                    foreach (var lat in latitudes)
                    {
                        // latFactor = 1/cos(lat), which gives about 1.155 at 30°, 1.305 at 40° and
                        // 1.556 at 50°.
                        double latFactor = 1.0 / Math.Cos(lat * Math.PI / 180.0);
                        Func<List<TrackerRow>, double> shade = rows =>
                        {
                            // With fewer than two rows there is no spacing to measure, so the loss
                            // is 0.
                            if (rows == null || rows.Count < 2) return 0.0;
                            var r0 = rows[0].AxisStart;
                            var r1 = rows[1].AxisStart;
                            double dx = r1.X - r0.X;
                            double dy = r1.Y - r0.Y;
                            double dist = Math.Sqrt(dx * dx + dy * dy);
                            // Coincident axis starts would divide by zero, so they return 0 loss
                            // instead.
                            if (dist < 1e-9) return 0.0;
                            // For example, at 40° with rows 5 m apart, 1.305 × 10 / 5 gives about
                            // 2.61.
                            return latFactor * (10.0 / dist);
                        };
                        // The values 0.99, 30, 1.5 and 10.0 are the same ones named
                        // target_capture, sweep_steps and pitch_multipliers in the header above.
                        var result = OptimalRowSpacingCalculator.Calculate(
                            boundary, module, shade,
                            0.99, 30, 1.5, 10.0);
                        for (int i = 0; i < result.Sweep.Count; i++)
                        {
                            var e = result.Sweep[i];
                            // A row is flagged optimal when its pitch is within 1e-9 of
                            // OptimalPitchM. If several entries share that pitch, each of them is
                            // flagged.
                            bool isOptimal = Math.Abs(e.PitchM - result.OptimalPitchM) < 1e-9;
                            // target_achieved belongs to the whole latitude result, so it is
                            // repeated on every sweep row of that latitude.
                            sw.WriteLine(string.Format(inv,
                                "{0:F6},{1:F9},{2},{3:F6},{4:F9},{5:F9},{6:F9},{7},{8},{9}",
                                lat, latFactor, i,
                                e.PitchM, e.Gcr, e.AnnualShadeLossPct, e.IrradianceFraction,
                                e.RowCount, result.TargetAchieved ? 1 : 0,
                                isOptimal ? 1 : 0));
                        }
                    }
                }
                // The FileInfo is read after the using block has closed the writer, so the length
                // includes all flushed data.
                var fi = new FileInfo(csvPath);
                ed.WriteMessage($"\nLEAFROWSPACINGDEMO - wrote {fi.Length} bytes to {csvPath}.");
                // The counts in this message are fixed literals and are not read from the sweep
                // results.
                ed.WriteMessage($"\n  3 latitudes x {30} pitch steps = 30 sweep rows; target capture {0.99:F2}.");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\nLEAFROWSPACINGDEMO error: {ex.Message}");
            }
        }

    }
}
