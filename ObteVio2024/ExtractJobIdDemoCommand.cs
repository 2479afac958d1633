/*
 * Passes eleven fixed inputs to DeepSearchApiClient.ExtractJobId: null, empty, and valid and odd
 * JSON shapes for a job_id key. Each input is written with the string the method returned, as
 * indented JSON to leafextractjobid_probes.json under TEMP. Nothing here judges the results; the
 * file only records what the method returned for each case.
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
    public class ExtractJobIdDemoCommand
    {
        [CommandMethod("LEAFEXTRACTJOBIDDEMO")]
        public void LeafExtractJobIdDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            try
            {
                var probes = new List<object>();

                // A null input is stored as JSON null in input_json, as is a null result in
                // actual, since the serializer keeps null properties by default.
                AddProbe(probes, "null_input", null);
                AddProbe(probes, "empty_string", "");
                AddProbe(probes, "empty_object", "{}");
                AddProbe(probes, "valid_job_id_string", "{\"job_id\":\"abc123\"}");
                AddProbe(probes, "job_id_numeric", "{\"job_id\":456}");
                AddProbe(probes, "job_id_null_value", "{\"job_id\":null}");
                AddProbe(probes, "missing_job_id_key", "{\"other\":\"x\"}");
                AddProbe(probes, "malformed_json", "{not-json");
                AddProbe(probes, "json_array", "[1,2,3]");
                AddProbe(probes, "whitespace_around_json", "  {\"job_id\":\"abc\"}  ");
                AddProbe(probes, "extra_keys", "{\"job_id\":\"j1\",\"status\":\"ok\",\"score\":0.92}");

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafextractjobid_probes.json"
                );
                File.WriteAllText(outPath, json);

                ed?.WriteMessage($"\nLEAFEXTRACTJOBIDDEMO: emitted {probes.Count} DeepSearchApiClient.ExtractJobId probes to {outPath}");
                ed?.WriteMessage("\n  Invariants: I1 type / I2 null / I3 empty / I4 empty-obj / I5 valid-str / I6 numeric-coerce / I7 null-value / I8 missing-key / I9 malformed / I10 array-root / I11 whitespace / I12 catch-all-law / I13 result-is-raw-string / I14 py-reimpl byte-exact.");
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFEXTRACTJOBIDDEMO error: {ex.Message}");
            }
        }

        private static void AddProbe(List<object> probes, string name, string input)
        {
            // No try wraps this call, so if ExtractJobId throws for any input, the outer catch
            // reports it and no file is written.
            string actual = DeepSearchApiClient.ExtractJobId(input);

            // The anonymous type's property names become the JSON keys, so renaming a member
            // changes the file's schema.
            probes.Add(new
            {
                name = name,
                input_name = name,
                input_json = input,
                actual = actual
            });
        }
    }
}
