/*
 * Runs DeepSearchApiClient.ExtractJobId over a fixed list of inputs and writes each input with its
 * string result as indented JSON to leafextractjobid_probes.json under TEMP. The inputs range from
 * null and empty, through valid, numeric, null-valued and missing job_id fields, to malformed text
 * and an array root. Nothing in AddProbe catches, so an input that throws stops the run in the
 * outer catch before the file is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Demonstration command.
    /// Drives DeepSearchApiClient.ExtractJobId with a shared set of
    /// deterministic JSON inputs and emits a JSON pinning document
    /// that the Python reimplementation harness compares byte-exactly.
    /// </summary>
    public class ExtractJobIdDemoCommand
    {
        [CommandMethod("LEAFEXTRACTJOBIDDEMO")]
        public void LeafExtractJobIdDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor? ed = doc != null ? doc.Editor : null;

            try
            {
                var probes = new List<object>();
                AddProbe(probes, "null_input", null);
                AddProbe(probes, "empty_string", "");
                AddProbe(probes, "empty_object", "{}");
                AddProbe(probes, "valid_job_id_string", "{\"job_id\":\"abc123\"}");
                // The job_id here is a JSON number rather than a string, so the result shows what
                // comes back for a non-string token.
                AddProbe(probes, "job_id_numeric", "{\"job_id\":456}");
                AddProbe(probes, "job_id_null_value", "{\"job_id\":null}");
                AddProbe(probes, "missing_job_id_key", "{\"other\":\"x\"}");
                AddProbe(probes, "malformed_json", "{not-json");
                AddProbe(probes, "json_array", "[1,2,3]");
                // The leading and trailing spaces sit outside the JSON object, not inside the
                // job_id value.
                AddProbe(probes, "whitespace_around_json", "  {\"job_id\":\"abc\"}  ");
                AddProbe(probes, "extra_keys", "{\"job_id\":\"j1\",\"status\":\"ok\",\"score\":0.92}");

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outFile = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafextractjobid_probes.json");
                File.WriteAllText(outFile, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFEXTRACTJOBIDDEMO: emitted " + probes.Count + " DeepSearchApiClient.ExtractJobId probes to " + outFile);
                    ed.WriteMessage("\n  Invariants: I1 type / I2 null / I3 empty / I4 empty-obj / I5 valid-str / I6 numeric-coerce / I7 null-value / I8 missing-key / I9 malformed / I10 array-root / I11 whitespace / I12 catch-all-law / I13 result-is-raw-string / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFEXTRACTJOBIDDEMO error: " + ex.Message);
            }
        }

        private static void AddProbe(List<object> probes, string name, string input)
        {
            // A null result is kept and serialized as a JSON null, which stays distinct from an
            // empty string.
            string result = DeepSearchApiClient.ExtractJobId(input);
            probes.Add(new
            {
                name,
                tag = name,
                input,
                result,
            });
        }
    }
}
