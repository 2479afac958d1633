/*
 * Runs a fixed set of canned USGS and PVGIS response strings through ElevationApiClient's two
 * static parsers without any network access. For each string it records whether the parser
 * returned a value or threw, and which exception type. The records are written as indented JSON to
 * leafelevparse_probes.json under TEMP. AddUsgsProbe and AddPvgisProbe only bind the input to the
 * matching parser as a deferred call. AddProbe then invokes that call inside its own try, so one
 * failing case never stops the rest.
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
    public class ElevParseDemoCommand
    {
        [CommandMethod("LEAFELEVPARSEDEMO")]
        public void LeafElevParseDemoCommand()
        {
            // With no active document, ed is null and every status message is skipped through ?.,
            // but the file is still written.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            try
            {
                var probes = new List<object>();

                AddUsgsProbe(probes, "usgs_numeric", "usgs_numeric", "{\"value\": 1234.56}");
                AddUsgsProbe(probes, "usgs_string_quoted", "usgs_string_quoted", "{\"value\": \"100.5\"}");
                AddUsgsProbe(probes, "usgs_zero", "usgs_zero", "{\"value\": 0}");
                AddUsgsProbe(probes, "usgs_negative", "usgs_negative", "{\"value\": -10.25}");
                // With no 'value' key, ParseUsgsResponse throws InvalidOperationException, and
                // JObject.Parse throws on the next line's non-JSON text, so both records show
                // threw true and a null value.
                AddUsgsProbe(probes, "usgs_missing_value", "usgs_missing_value", "{}");
                AddUsgsProbe(probes, "usgs_malformed_json", "usgs_malformed_json", "not json at all");

                AddPvgisProbe(probes, "pvgis_happy", "pvgis_happy", "{\"inputs\":{\"location\":{\"elevation\":250}}}");
                AddPvgisProbe(probes, "pvgis_decimal", "pvgis_decimal", "{\"inputs\":{\"location\":{\"elevation\":123.45}}}");
                AddPvgisProbe(probes, "pvgis_missing_inputs", "pvgis_missing_inputs", "{}");
                // Here 'location' exists but is empty, so the parser's null checks pass and the
                // 'elevation' lookup yields null, producing its InvalidOperationException rather
                // than a null-reference error.
                AddPvgisProbe(probes, "pvgis_missing_elevation", "pvgis_missing_elevation", "{\"inputs\":{\"location\":{}}}");
                AddPvgisProbe(probes, "pvgis_negative", "pvgis_negative", "{\"inputs\":{\"location\":{\"elevation\":-50}}}");

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, the first argument is null, Path.Combine throws, and the outer
                // catch reports it; no file is written.
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafelevparse_probes.json"
                );
                File.WriteAllText(outPath, json);

                ed?.WriteMessage($"\nLEAFELEVPARSEDEMO: emitted {probes.Count} ElevationApiClient.Parse{{Usgs,Pvgis}}Response probes to {outPath}");
                ed?.WriteMessage("\n  Invariants: I1 USGS numeric / I2 USGS quoted-string / I3 USGS zero / I4 USGS negative / I5 USGS missing-value / I6 USGS malformed / I7 PVGIS happy / I8 PVGIS decimal / I9 PVGIS missing-inputs / I10 PVGIS missing-elev / I11 PVGIS negative / I12 culture-invariant / I13 Threw+ThrowType / I14 py-reimpl byte-exact.");
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFELEVPARSEDEMO error: {ex.Message}");
            }
        }

        private static void AddUsgsProbe(List<object> probes, string name, string tag, string inputJson)
        {
            AddProbe(probes, name, tag, "usgs", inputJson,
                () => ElevationApiClient.ParseUsgsResponse(inputJson));
        }

        private static void AddPvgisProbe(List<object> probes, string name, string tag, string inputJson)
        {
            AddProbe(probes, name, tag, "pvgis", inputJson,
                () => ElevationApiClient.ParsePvgisResponse(inputJson));
        }

        private static void AddProbe(List<object> probes, string name, string tag,
            string kind, string inputJson, global::System.Func<double> call)
        {
            bool threw = false;
            string thrown = null;
            double? value = null;
            try
            {
                // The call runs here rather than in the helpers, so parse exceptions land in this
                // catch; value stays null when it throws and serializes as JSON null.
                double result = call();
                value = result;
            }
            catch (global::System.Exception ex)
            {
                threw = true;
                thrown = ex.GetType().Name;
            }

            probes.Add(new
            {
                name = name,
                tag = tag,
                kind = kind,
                input_json = inputJson,
                threw = threw,
                thrown = thrown,
                value = value
            });
        }
    }
}
