/*
 * Runs HandleResolver.IsCompositeHandle and GetRootHandle over fixed handle strings and writes
 * each handle with both results to leafhandleparse_probes.json in TEMP. The inputs cover null,
 * empty and plain handles, two- and three-part colon-separated handles, colons at the start, at
 * the end or alone, adjacent colons, mixed case and an all-digit handle. Any exception is reported
 * only when an editor exists.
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
using Newtonsoft.Json;

namespace ObteVio
{
    public class HandleParseDemoCommand
    {
        [CommandMethod("LEAFHANDLEPARSEDEMO")]
        public void LeafHandleParseDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Without an active document the editor is null; messages are skipped, but the probes
            // are still written.
            Editor ed = doc != null ? doc.Editor : null;

            try
            {
                var probes = new List<object>();

                // The null handle bypasses AddProbe and calls only IsCompositeHandle, so its
                // record has no root field.
                probes.Add(new { name = "null_handle", tag = "null_handle", handle = (string)null, isComposite = HandleResolver.IsCompositeHandle(null) });
                AddProbe(probes, "empty_handle", "empty_handle", "");
                AddProbe(probes, "simple_handle", "simple_handle", "A34");
                AddProbe(probes, "composite_2_part", "composite_2_part", "A34:5F");
                AddProbe(probes, "composite_3_part", "composite_3_part", "A34:5F:123E");
                AddProbe(probes, "colon_at_start", "colon_at_start", ":A34");
                AddProbe(probes, "colon_at_end", "colon_at_end", "A34:");
                AddProbe(probes, "only_colon", "only_colon", ":");
                AddProbe(probes, "adjacent_colons", "adjacent_colons", "::A34");
                AddProbe(probes, "case_preservation", "case_preservation", "aB12:Cd34");
                // Unlike the other probes, the name and tag differ here: the tag repeats
                // simple_handle.
                AddProbe(probes, "numeric_handle", "simple_handle", "12345");

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // WriteAllText overwrites earlier output, so only the latest run is kept.
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafhandleparse_probes.json");
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFHANDLEPARSEDEMO: emitted " + probes.Count + " HandleResolver probes to " + outPath);
                    ed.WriteMessage("\n  Invariants: I1 null->false / I2 empty / I3 simple non-composite / I4 simple GetRoot==input / I5 composite / I6 composite GetRoot pre-colon / I7 composite-3 first-colon / I8 colon-at-start / I9 colon-at-end / I10 only-colon / I11 case preservation / I12 prefix-of-input / I13 IsComposite <=> GetRoot!=input / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFHANDLEPARSEDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Each record carries the handle with both results side by side, so IsCompositeHandle and
        /// GetRootHandle can be compared on the same input.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, string tag, string handle)
        {
            bool isComposite = HandleResolver.IsCompositeHandle(handle);
            string root = HandleResolver.GetRootHandle(handle);
            probes.Add(new { name = name, tag = tag, handle = handle, isComposite = isComposite, root = root });
        }
    }
}
