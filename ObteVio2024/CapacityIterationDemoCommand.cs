using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// Synthetic smoke for cascade-DP capacity-iteration enumeration.
    ///
    /// Runs CapacityIterationCalculator.Enumerate against a
    /// programmatically-synthesized 100 m x 50 m boundary with a generic 600 W
    /// module spec, walks the GCR x Tilt grid end-to-end, and writes a CSV of
    /// the scenarios so a reviewer can sanity-check the results.
    ///
    /// Output: a CSV under %TEMP%\leafcapacity_demo.csv + inline summary of
    /// the top scenario by DC kWp. The whole demo wraps the engine call in
    /// a top-level try/catch so a failure cannot crash the host AutoCAD session.
    /// </summary>
    public class CapacityIterationDemoCommand
    {
        /// <summary>
        /// Runs the engine on fixed inputs that match the interactive defaults, with no prompts and
        /// no drawing geometry, so engine output can be checked in isolation.
        /// </summary>
        [CommandMethod("LEAFCAPACITYITERATEDEMO")]
        public void LeafCapacityIterateDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            try
            {
                // Synthetic 100 x 50 m rectangle in map-local meters.
                List<(double X, double Y)> boundary = new List<(double X, double Y)>
                {
                    (X: 0.0, Y: 0.0),
                    (X: 100.0, Y: 0.0),
                    (X: 100.0, Y: 50.0),
                    (X: 0.0, Y: 50.0),
                };

                // Generic 600 W module: 2.1 m x 1.0 m.
                TrackerModuleSpec module = new TrackerModuleSpec
                {
                    AlongAxisM = 1.0,
                    CrossAxisM = 2.1,
                    GapM = 0.02,
                    RailOverhangM = 0.0,
                    CorridorGapM = 0.0,
                    SecondaryCorridorGapM = 0.0,
                    PmaxW = 600.0,
                };

                // GCR sweep [0.30, 0.50] x 5, tilt sweep [20, 50] x 2.
                CapacityRange gcrRange = new CapacityRange(minValue: 0.30, maxValue: 0.50, count: 5);
                // With count 2, the sweep takes only the endpoints 20 and 50 if count includes
                // both ends. Together with 5 GCR steps, that gives a grid of 10 combinations, well
                // under the cap of 100.
                CapacityRange tiltRange = new CapacityRange(minValue: 20.0, maxValue: 50.0, count: 2);

                List<ScenarioResult> results = CapacityIterationCalculator.Enumerate(
                    boundary, module, gcrRange, tiltRange, 100);

                // CSV out
                StringBuilder csv = new StringBuilder();
                csv.AppendLine("# LEAFCAPACITYITERATEDEMO synthetic capacity iteration");
                csv.AppendLine("# Boundary: 100.0 x 50.0 m rectangle; PmaxW=600.0; CrossAxisM=2.1");
                csv.AppendLine("gcr,tilt_deg,pitch_m,row_count,module_count,dc_kwp,acres_used");
                foreach (ScenarioResult r in results)
                {
                    csv.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "{0:F4},{1:F4},{2:F6},{3},{4},{5:F6},{6:F6}",
                        r.GcrTarget, r.TiltDeg, r.PitchM, r.RowCount, r.ModuleCount, r.DcKwp, r.AcresUsed));
                }

                // The file goes to the temp folder under a fixed name, so each run overwrites the
                // last one.
                string csvPath = Path.Combine(Path.GetTempPath(), "leafcapacity_demo.csv");
                File.WriteAllText(csvPath, csv.ToString(), Encoding.UTF8);

                ed.WriteMessage($"\nLEAFCAPACITYITERATEDEMO - synthetic 100x50 m + 600 Wp module:");
                ed.WriteMessage($"\n  GCR sweep:  [{gcrRange.MinValue}, {gcrRange.MaxValue}] x {gcrRange.Count} steps");
                ed.WriteMessage($"\n  Tilt sweep: [{tiltRange.MinValue}, {tiltRange.MaxValue}] x {tiltRange.Count} steps");
                ed.WriteMessage($"\n  Wrote {results.Count} scenarios to: {csvPath}");

                if (results.Count > 0)
                {
                    // This relies on the engine returning results sorted by DC kWp descending, so
                    // index 0 is the best scenario.
                    ScenarioResult best = results[0];
                    ed.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                        "\n  Top (max DC kWp): gcr={0:F2} tilt={1:F1} rows={2} modules={3} dc={4:F2} kWp",
                        best.GcrTarget, best.TiltDeg, best.RowCount, best.ModuleCount, best.DcKwp));
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFCAPACITYITERATEDEMO error: " + ex.Message);
            }
        }
    }
}
