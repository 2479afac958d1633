/*
 * Registers an AutoCAD command that calls DoubleExtensions.vClose on a fixed list of value pairs
 * and tolerances. It collects each input together with its boolean result, writes them as indented
 * JSON to a file in the TEMP folder, and reports the path on the command line.
 */
#nullable disable
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio;
using Newtonsoft.Json;
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;

namespace ObteVio
{
    /// <summary>
    /// Diagnostic command that runs DoubleExtensions.vClose over 11 fixed
    /// probes and writes the results as JSON to %TEMP%.
    /// </summary>
    public class VCloseDemoCommand
    {
        /// <summary>
        /// Command name typed at the AutoCAD prompt.
        /// </summary>
        [CommandMethod("LEAFVCLOSEDEMO")]
        public void LeafVCloseDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document the editor is null. The ?. calls then skip every message,
            // while the file is still written.
            Editor ed = doc?.Editor;
            try
            {
                var probes = new List<object>();

                // Local function that calls vClose once and appends an anonymous object. Both name
                // and input hold the probe name.
                void AddProbe(string name, double d1, double d2, double tol)
                {
                    bool result = DoubleExtensions.vClose(d1, d2, tol);
                    probes.Add(new
                    {
                        name = name,
                        input = name,
                        d1 = d1,
                        d2 = d2,
                        tol = tol,
                        result = result,
                    });
                }

                // Probes are run and written in this order. The cases cover equal values,
                // differences below, near and above the tolerance, negative and opposite-sign
                // values, a large magnitude, and larger and tiny tolerances.
                AddProbe("exact_zero", 0.0, 0.0, 0.001);
                AddProbe("exact_nonzero", 1.0, 1.0, 0.001);
                AddProbe("within_tol", 1.0, 1.0005, 0.001);
                AddProbe("near_boundary_fp", 1.0, 1.001, 0.001);
                AddProbe("outside_tol", 1.0, 1.002, 0.001);
                AddProbe("negative_match", -5.0, -5.0005, 0.001);
                AddProbe("sign_cross", 1.0, -1.0, 0.001);
                AddProbe("large_value", 1e6, 1e6, 0.001);
                AddProbe("custom_tol_pass", 1.0, 1.01, 0.1);
                AddProbe("custom_tol_fail", 1.0, 1.2, 0.1);
                AddProbe("tiny_tol_exact", 1.0, 1.0, 0.000000001);

                var json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, Path.Combine throws, and the catch below prints the message
                // instead of writing a file.
                var outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafvclose_probes.json");
                File.WriteAllText(outPath, json);
                ed?.WriteMessage($"\nLEAFVCLOSEDEMO: emitted {probes.Count} " +
                    "DoubleExtensions.vClose probes to " + outPath);
                // The invariant labels are printed only; this method evaluates none of them.
                ed?.WriteMessage("\n  Invariants: I1 count / I2 order / " +
                    "I3-I13 per-probe Result (bool) / I14 byte-exact py reimpl matches C# Result.");
            }
            catch (Exception ex)
            {
                ed?.WriteMessage("\nLEAFVCLOSEDEMO error: " + ex.Message);
            }
        }
    }
}
