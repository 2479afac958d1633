/*
 * An AutoCAD command that runs eleven fixed pairs of 2-D points through the MidpointTo extension
 * and writes each pair with its midpoint to a JSON file in TEMP. AddProbe computes each midpoint
 * and appends an anonymous record, so the file keeps the order of the calls. Every editor message
 * uses ?., so when no document is active the file is still written, just without output. Errors
 * raised while computing, serialising or writing are reported in the editor.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using AcadDoc = Autodesk.AutoCAD.ApplicationServices.Document;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    public class MidpointDemoCommand
    {
        [CommandMethod("LEAFMIDPOINTDEMO")]
        public void LeafMidpointDemoCommand()
        {
            // doc may be null, and then ed is null too; the null-conditional calls below skip
            // messages instead of throwing.
            AcadDoc doc = AcadApp.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            try
            {
                var probes = new List<object>();

                // 11 inputs spanning the edge cases.
                AddProbe(probes, "origin_to_east",    new Point2d(0,    0),    new Point2d(10,  0));   // I1/I2
                AddProbe(probes, "origin_to_north",   new Point2d(0,    0),    new Point2d(0,  10));   // I1/I3
                // Both points are identical, the zero-length case.
                AddProbe(probes, "self_midpoint",     new Point2d(3,    4),    new Point2d(3,  4));    // I1/I4
                AddProbe(probes, "diagonal",          new Point2d(0,    0),    new Point2d(10, 10));   // I1/I5
                // The two points mirror each other through the origin.
                AddProbe(probes, "negative_coords",   new Point2d(-4,  -6),    new Point2d(4,   6));   // I1/I6
                AddProbe(probes, "mixed_signs",       new Point2d(-10,  5),    new Point2d(10, -5));   // I1/I7
                // 0.5, 1.5 and 2.5 are exact in binary, so their midpoint values can be compared
                // without rounding error.
                AddProbe(probes, "fractional_coords", new Point2d(0.5,  1.5),  new Point2d(1.5, 2.5));  // I1/I8
                AddProbe(probes, "asymmetric_offset", new Point2d(1,    2),    new Point2d(7,  10));   // I1/I9
                AddProbe(probes, "vertical_line",     new Point2d(5,    0),    new Point2d(5,  100));  // I1/I10
                AddProbe(probes, "horizontal_line",   new Point2d(0,    7),    new Point2d(100,7));    // I1/I11
                AddProbe(probes, "same_y_different_x",new Point2d(-5,   3),    new Point2d(5,   3));    // I1/I7-extreme

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, Path.Combine receives null and throws. The catch below reports
                // that error and no file is written.
                string tempPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafmidpoint_probes.json");
                // The file is overwritten on each run and written as UTF-8 by default.
                File.WriteAllText(tempPath, json);

                // The count comes from the list (11), while the invariant names on the next line
                // are fixed text.
                ed?.WriteMessage($"\nLEAFMIDPOINTDEMO: emitted {probes.Count} PointExtensions.MidpointTo probes to {tempPath}");
                ed?.WriteMessage($"\n  Invariants: I1 type / I2 east / I3 north / I4 self / I5 diagonal / I6 negative / I7 mixed-signs / I8 fractional / I9 asymmetric / I10 vertical / I11 horizontal / I12 commutativity / I13 equidistance / I14 py-reimpl byte-exact.");
            }
            catch (Exception ex)
            {
                ed?.WriteMessage($"\nLEAFMIDPOINTDEMO error: {ex.Message}");
            }
        }

        private static void AddProbe(
            List<object> probes,
            string name,
            Point2d a,
            Point2d b)
        {
            // The midpoint is taken only in the a-to-b direction.
            Point2d midA = a.MidpointTo(b);
            // These member names become the JSON keys, so renaming one changes the file's schema.
            // name and tag always hold the same value.
            probes.Add(new
            {
                name       = name,
                tag        = name,
                a_x        = a.X,
                a_y        = a.Y,
                b_x        = b.X,
                b_y        = b.Y,
                mid_x      = midA.X,
                mid_y      = midA.Y,
            });
        }
    }
}
