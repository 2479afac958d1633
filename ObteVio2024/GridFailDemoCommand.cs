/*
 * Runs GridSplitHelper.IsResponseFailed over a fixed list of response strings and writes each
 * input with its boolean result as indented JSON to leafgridfail_probes.json in TEMP. The probes
 * go from unusable text, through responses carrying an error field, null data parts, a zero
 * solution count or a "no valid solutions" message, to two well-formed responses. AddProbe makes
 * the call and records the result. Failures are reported only when an editor exists.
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
    public class GridFailDemoCommand
    {
        [CommandMethod("LEAFGRIDFAILDEMO")]
        public void LeafGridFailDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document the editor stays null; messages are then skipped, but the
            // file is still written.
            Editor ed = doc != null ? doc.Editor : null;

            try
            {
                var probes = new List<object>();

                // The two well-formed responses differ only in total_valid_solutions, which is
                // absent in the first and 7 in the second, so both can be set against the
                // zero-count probe.
                string validResp = "{\"data\":{\"final_grid\":{\"rows\":[]},\"best_result\":{\"score\":1.0}}}";
                string validWithValid = "{\"data\":{\"final_grid\":{\"rows\":[]},\"best_result\":{\"score\":1.0},\"total_valid_solutions\":7}}";

                AddProbe(probes, "null_input", null);
                AddProbe(probes, "empty_string", "");
                AddProbe(probes, "malformed_json", "not-json{");

                // Each of these cases keeps the rest of the response shape and changes one field,
                // so each result can be tied to that single field.
                AddProbe(probes, "error_field_present", "{\"error\":\"boom\",\"data\":{\"final_grid\":{},\"best_result\":{}}}");
                AddProbe(probes, "null_data", "{\"data\":null}");
                AddProbe(probes, "null_final_grid", "{\"data\":{\"final_grid\":null,\"best_result\":{}}}");
                AddProbe(probes, "null_best_result", "{\"data\":{\"final_grid\":{},\"best_result\":null}}");
                AddProbe(probes, "zero_valid_solutions", "{\"data\":{\"final_grid\":{},\"best_result\":{},\"total_valid_solutions\":0}}");
                AddProbe(probes, "no_valid_solutions_message", "{\"data\":{\"final_grid\":{},\"best_result\":{},\"message\":\"No valid solutions found after 3 retries\"}}");

                AddProbe(probes, "valid_response", validResp);
                AddProbe(probes, "valid_with_positive_count", validWithValid);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafgridfail_probes.json");
                // WriteAllText replaces any earlier probe file of the same name, so only the
                // latest run is kept.
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFGRIDFAILDEMO: emitted " + probes.Count + " GridSplitHelper.IsResponseFailed probes to " + outPath);
                    ed.WriteMessage("\n  Invariants: I1 result_bool / I2 null_input / I3 empty_string / I4 malformed_json / I5 error_field / I6 null_data / I7 null_final_grid / I8 null_best_result / I9 zero_valid / I10 no_valid_msg / I11 valid_false / I12 positive_coverage / I13 all_fail_true / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFGRIDFAILDEMO error: " + ex.Message);
                }
            }
        }

        private static void AddProbe(List<object> probes, string name, string input)
        {
            // The input string is stored as given, null included, beside the observed result.
            bool observed = GridSplitHelper.IsResponseFailed(input);
            probes.Add(new { name = name, tag = name, input = input, observed = observed });
        }
    }
}
