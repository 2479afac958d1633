/*
 * Builds a small tracker layout, computes its bill of materials, its pile coordinates and four
 * harness plans, and writes them as one xlsx workbook to the temp folder. The three rows go to
 * TrackerBomCalculator.Compute and GeneratePileCoordinates. HarnessCalculator.Plan then runs once
 * per harness input, and TrackerBomXlsxExporter.Write takes all the results through a single file
 * stream. The file's byte size and path are reported afterwards.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;

namespace ObteVio
{
    public class HarnessBomDemoCommand
    {
        [CommandMethod("LEAFHARNESSBOMDEMO")]
        public void LeafHarnessBomDemoCommand()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                // Three parallel tracker rows, 5 m apart and 20 m long, 10 module slots each, 600 W modules.
                var trackerRows = new List<TrackerRow>(3);
                for (int i = 0; i < 3; i++)
                {
                    // The rows sit at x = 0, 5 and 10 m, and each axis runs from y = 0 to y = 20.
                    double x = i * 5.0;
                    trackerRows.Add(new TrackerRow
                    {
                        AxisStart = (x, 0.0),
                        AxisEnd = (x, 20.0),
                        ModuleSlots = 10,
                        LengthMeters = 20.0,
                        RailOverhangM = 0.0,
                        RowIndex = i,
                    });
                }
                var spec = new TrackerModuleSpec { AlongAxisM = 1.0, CrossAxisM = 2.0, GapM = 0.02, PmaxW = 600.0 };
                TrackerBomResult bom = TrackerBomCalculator.Compute(trackerRows, spec, 5.0);
                var piles = TrackerBomXlsxExporter.GeneratePileCoordinates(trackerRows, 5.0, null, 1.2);
                var harnessList = new System.Collections.Generic.List<HarnessSpec>(4);
                // Three identical EndOfRow inputs at 20 A are added here, and the Motor input
                // below brings the list to its capacity of 4.
                for (int k = 0; k < 3; k++)
                {
                    harnessList.Add(HarnessCalculator.Plan(new HarnessStringInput
                    {
                        ModuleCount = 10, ModulePitchM = 1.0, TrunkTapFromStartM = 0.0,
                        StringMaxAmps = 20.0, IsTrackerRow = true, RequestedType = HarnessType.EndOfRow
                    }));
                }
                // One Motor harness at a higher string current.
                harnessList.Add(HarnessCalculator.Plan(new HarnessStringInput
                {
                    ModuleCount = 10, ModulePitchM = 1.0, TrunkTapFromStartM = 0.0,
                    StringMaxAmps = 60.0, IsTrackerRow = true, RequestedType = HarnessType.Motor
                }));

                string outPath = Path.Combine(Path.GetTempPath(), "leafharness_bom_demo.xlsx");
                // FileMode.CreateNew throws if the file already exists, so any earlier output is
                // deleted first.
                if (File.Exists(outPath)) File.Delete(outPath);
                using (var fs = new FileStream(outPath, FileMode.CreateNew))
                {
                    TrackerBomXlsxExporter.Write(fs, bom, trackerRows, piles, harnessList);
                }
                // FileInfo is read after the using block, once the stream has been disposed.
                var fi = new FileInfo(outPath);
                ed.WriteMessage(string.Format("\nLEAFHARNESSBOMDEMO - wrote {0} bytes to {1}.", fi.Length, outPath));
                // The counts and gauges in parentheses are fixed text; only the total comes from
                // harnessList.Count.
                ed.WriteMessage(string.Format("\n  {0} harnesses planned ", harnessList.Count)
                    + string.Format("({0} EndOfRow @ 10 AWG + 1 Motor @ 6 AWG).", 3));
            }
            catch (Exception ex) { ed.WriteMessage("\nLEAFHARNESSBOMDEMO error: " + ex.Message); }
        }
    }
}
