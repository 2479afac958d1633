/*
 * Runs the capacity sweep on fixed inputs with no prompts: a 100 by 50 m rectangle, a 2.1 by 1.0
 * m, 600 W module, GCR 0.30 to 0.50 in 5 steps and tilt 20 to 50 degrees in 2 steps. It calls
 * CapacityIterationCalculator.Enumerate directly, bypassing RunIteration's checks. The results are
 * written as CSV to the temp folder and the first scenario is printed as the top one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// Synthetic-data end-to-end validator for the capacity-iteration helper.
    /// Builds a 100 x 50 m boundary + a typical 600 Wp tracker module + a
    /// small GCR/tilt sweep, enumerates scenarios, writes a CSV, and prints
    /// a top-line summary. Invoke <c>LEAFCAPACITYITERATEDEMO</c> in any
    /// loaded drawing.
    /// </summary>
    public class CapacityIterationDemoCommand
    {
        [CommandMethod("LEAFCAPACITYITERATEDEMO")]
        public void LeafCapacityIterateDemoCommand()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                // Coordinates are already in meters, so no unit scaling applies. The area is 5000
                // m², about 1.24 acres, a handy check on the acres_used column.
                List<(double X, double Y)> boundary = new List<(double X, double Y)>
                {
                    (0.0, 0.0),
                    (100.0, 0.0),
                    (100.0, 50.0),
                    (0.0, 50.0),
                };
                // The overhang and corridor fields are set to zero explicitly, whereas
                // RunIteration leaves them at their type defaults.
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
                CapacityRange gcrRange = new CapacityRange(0.30, 0.50, 5);
                CapacityRange tiltRange = new CapacityRange(20.0, 50.0, 2);

                // The cap of 100 equals AbsoluteMaxScenarios, the largest value RunIteration would
                // accept.
                List<ScenarioResult> results = CapacityIterationCalculator.Enumerate(
                    boundary, module, gcrRange, tiltRange, 100);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# LEAFCAPACITYITERATEDEMO synthetic capacity iteration");
                sb.AppendLine("# Boundary: 100.0 x 50.0 m rectangle; PmaxW=600.0; CrossAxisM=2.1");
                // Uses the same column layout and number formats as WriteCapacityCsv, but builds
                // the file inline.
                sb.AppendLine("gcr,tilt_deg,pitch_m,row_count,module_count,dc_kwp,acres_used");
                foreach (ScenarioResult r in results)
                {
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "{0:F4},{1:F4},{2:F6},{3},{4},{5:F6},{6:F6}",
                        r.GcrTarget, r.TiltDeg, r.PitchM,
                        r.RowCount, r.ModuleCount, r.DcKwp, r.AcresUsed));
                }
                // The file name is fixed, so each run overwrites the previous demo output.
                string tempPath = Path.Combine(Path.GetTempPath(), "leafcapacity_demo.csv");
                File.WriteAllText(tempPath, sb.ToString(), Encoding.UTF8);

                ed.WriteMessage("\nLEAFCAPACITYITERATEDEMO - synthetic 100x50 m + 600 Wp module:");
                // These range values are printed with the current culture, unlike the
                // invariant-formatted lines.
                ed.WriteMessage($"\n  GCR sweep:  [{gcrRange.MinValue}, {gcrRange.MaxValue}] x {gcrRange.Count} steps");
                ed.WriteMessage($"\n  Tilt sweep: [{tiltRange.MinValue}, {tiltRange.MaxValue}] x {tiltRange.Count} steps");
                ed.WriteMessage($"\n  Wrote {results.Count} scenarios to: {tempPath}");
                // The guard avoids indexing an empty list. The label treats results[0] as the
                // highest-capacity scenario.
                if (results.Count > 0)
                {
                    ScenarioResult first = results[0];
                    ed.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                        "\n  Top (max DC kWp): gcr={0:F2} tilt={1:F1} rows={2} modules={3} dc={4:F2} kWp",
                        first.GcrTarget, first.TiltDeg, first.RowCount,
                        first.ModuleCount, first.DcKwp));
                }
            }
            catch (Exception ex)
            {
                // Errors are only printed; this command records no telemetry.
                ed.WriteMessage("\nLEAFCAPACITYITERATEDEMO error: " + ex.Message);
            }
        }
    }
}
