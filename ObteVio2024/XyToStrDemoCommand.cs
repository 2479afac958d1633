using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using ObteVio.CombinerPlacement;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    /// <summary>
    /// Unit check for <see cref="CombinerPlacement.XY.ToString"/>. Walks a battery of
    /// probes — origin (0,0), unit (1,1), positive (1.23,4.56), negative (-1.5,-2.5),
    /// zero-x (0,5), zero-y (5,0), truncate (1.234,2.567), round-up
    /// (1.236,2.564), large (1000.99,2000.01), small (0.01,0.02), and
    /// negative-fraction (-0.49,200.5) — and serializes the ordered
    /// probe list to <c>%TEMP%\leafxytostr_probes.json</c>.
    /// </summary>
    public class XyToStrDemoCommand
    {
        /// <summary>
        /// Registered as an AutoCAD command. The results go to %TEMP% and replace any earlier file.
        /// </summary>
        [CommandMethod("LEAFXYTOSTRDEMO")]
        public void LeafXyToStrDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            try
            {
                // Probe names must be unique. Probe ORDER is preserved
                // by serializing a list rather than a dictionary.
                var probes = new List<object>();

                // ---- origin (0, 0) bite (I2) ----
                AddProbe(probes, "origin", 0, 0);

                // ---- unit (1, 1) bite (I3) ----
                AddProbe(probes, "unit", 1, 1);

                // ---- positive bite (I4) ----
                AddProbe(probes, "positive", 1.23, 4.56);

                // ---- negative (both) bite (I5) ----
                AddProbe(probes, "negative_both", -1.5, -2.5);

                // ---- zero-x bite (I6) ----
                AddProbe(probes, "zero_x", 0, 5);

                // ---- zero-y bite (I7) ----
                AddProbe(probes, "zero_y", 5, 0);

                // ---- truncate bite (I8) ----
                AddProbe(probes, "truncate", 1.234, 2.567);

                // ---- round-up bite (I9) ----
                AddProbe(probes, "round_up", 1.236, 2.564);

                // ---- large bite (I10) ----
                AddProbe(probes, "large", 1000.99, 2000.01);

                // ---- small bite (I11) ----
                AddProbe(probes, "small", 0.01, 0.02);

                // ---- negative-fraction bite (I12) ----
                AddProbe(probes, "neg_fraction", -0.49, 200.5);

                // The order of the list is the order of the probes in the JSON, so adding a probe
                // in the middle shifts every position after it.
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string tmpDir = Environment.GetEnvironmentVariable("TEMP");
                string outPath = System.IO.Path.Combine(tmpDir, "leafxytostr_probes.json");
                System.IO.File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFXYTOSTRDEMO: emitted {probes.Count} "
                                  + $"CombinerPlacement.XY.ToString probes to {outPath}");
                    // I1 (count) and I13 (structure) are checked over the whole file, not by
                    // single probes. I13 expects two '.' characters, one for each coordinate.
                    ed.WriteMessage("\n  Invariants: I1 count / I2 origin / I3 unit /"
                                  + " I4 positive / I5 negative_both / I6 zero_x / I7 zero_y /"
                                  + " I8 truncate / I9 round_up / I10 large / I11 small /"
                                  + " I12 neg_fraction / I13 structural (parens+comma+2*'.') /"
                                  + " I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                // An exception from XY.ToString or from the file write lands here, and then no
                // file is produced.
                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFXYTOSTRDEMO error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Run <see cref="CombinerPlacement.XY.ToString"/> on one (x, y) input and push the
        /// probe name, inputs and observed string into the probes list.
        /// </summary>
        private static void AddProbe(
            List<object> probes,
            string name,
            double x,
            double y)
        {
            // Only the string formatting is recorded here. The rounding behaviour is checked by
            // the truncate and round_up probes, which differ in the third decimal place.
            var xy = new CombinerPlacement.XY(x, y);
            string observed = xy.ToString();
            probes.Add(new
            {
                name = name,
                probe = name,
                x = x,
                y = y,
                observed = observed,
            });
        }
    }
}
