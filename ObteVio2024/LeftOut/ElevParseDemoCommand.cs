/*
 * Builds a list of probe records by feeding fixed USGS and PVGIS response bodies to the two static
 * parsers of ElevationApiClient. For each input it captures either the parsed double or the thrown
 * exception's type name, then writes the list as indented JSON to leafelevparse_probes.json in the
 * TEMP folder. AddUsgsProbe and AddPvgisProbe only bind the input to the matching parser and hand
 * it to AddProbe, which does the capture, so a failing parse never stops the run. The editor, when
 * there is one, is told the count and the path.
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
    /// Drives ElevationApiClient.ParseUsgsResponse and
    /// ElevationApiClient.ParsePvgisResponse with a shared set of
    /// deterministic inputs, emitting a JSON pinning document that the
    /// Python reimplementation harness compares byte-exactly.
    /// </summary>
    public class ElevParseDemoCommand
    {
        [CommandMethod("LEAFELEVPARSEDEMO")]
        public void LeafElevParseDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active drawing, doc is null; the file is still written but nothing is
            // echoed.
            Editor? ed = doc != null ? doc.Editor : null;

            try
            {
                var probes = new List<object>();
                AddUsgsProbe(probes, "usgs_numeric", "usgs_numeric",
                    "{\"value\": 1234.56}");
                // The string branch of ParseUsgsResponse applies here: "100.5" is parsed with the
                // invariant culture, giving 100.5 whatever the machine's decimal separator.
                AddUsgsProbe(probes, "usgs_string_quoted", "usgs_string_quoted",
                    "{\"value\": \"100.5\"}");
                // The parser does not apply IsNoDataValue, so zero and negative values come back
                // unchanged.
                AddUsgsProbe(probes, "usgs_zero", "usgs_zero",
                    "{\"value\": 0}");
                AddUsgsProbe(probes, "usgs_negative", "usgs_negative",
                    "{\"value\": -10.25}");
                // An empty object has no "value" token, so the parser throws
                // InvalidOperationException and the probe records threw as true, that type name,
                // and a null result.
                AddUsgsProbe(probes, "usgs_missing_value", "usgs_missing_value",
                    "{}");
                // JObject.Parse rejects this text before any field lookup, so the recorded type
                // name is the JSON reader's exception rather than InvalidOperationException.
                AddUsgsProbe(probes, "usgs_malformed_json", "usgs_malformed_json",
                    "not json at all");

                AddPvgisProbe(probes, "pvgis_happy", "pvgis_happy",
                    "{\"inputs\":{\"location\":{\"elevation\":250}}}");
                AddPvgisProbe(probes, "pvgis_decimal", "pvgis_decimal",
                    "{\"inputs\":{\"location\":{\"elevation\":123.45}}}");
                // This case and the next reach the same throw, because the ?. chain yields null
                // whether inputs or elevation is absent.
                AddPvgisProbe(probes, "pvgis_missing_inputs", "pvgis_missing_inputs",
                    "{}");
                AddPvgisProbe(probes, "pvgis_missing_elevation", "pvgis_missing_elevation",
                    "{\"inputs\":{\"location\":{}}}");
                AddPvgisProbe(probes, "pvgis_negative", "pvgis_negative",
                    "{\"inputs\":{\"location\":{\"elevation\":-50}}}");

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outFile = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafelevparse_probes.json");
                File.WriteAllText(outFile, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFELEVPARSEDEMO: emitted " + probes.Count + " ElevationApiClient.Parse{Usgs,Pvgis}Response probes to " + outFile);
                    ed.WriteMessage("\n  Invariants: I1 USGS numeric / I2 USGS quoted-string / I3 USGS zero / I4 USGS negative / I5 USGS missing-value / I6 USGS malformed / I7 PVGIS happy / I8 PVGIS decimal / I9 PVGIS missing-inputs / I10 PVGIS missing-elev / I11 PVGIS negative / I12 culture-invariant / I13 Threw+ThrowType / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFELEVPARSEDEMO error: " + ex.Message);
            }
        }

        private static void AddUsgsProbe(List<object> probes, string name, string tag, string inputJson)
        {
            AddProbe(probes, name, tag, "usgs", inputJson, () => ElevationApiClient.ParseUsgsResponse(inputJson));
        }

        private static void AddPvgisProbe(List<object> probes, string name, string tag, string inputJson)
        {
            AddProbe(probes, name, tag, "pvgis", inputJson, () => ElevationApiClient.ParsePvgisResponse(inputJson));
        }

        /// <summary>
        /// Runs call once; when it throws, result stays null and thrownType gets the short type
        /// name, so each record has exactly one of the two set.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, string tag, string kind, string inputJson, Func<double> call)
        {
            bool threw = false;
            string thrownType = null;
            double? result = null;

            try
            {
                double r = call();
                result = r;
            }
            catch (Exception ex)
            {
                threw = true;
                thrownType = ex.GetType().Name;
            }

            // Anonymous members serialize under their own names in this order, which fixes the key
            // order of each JSON record.
            probes.Add(new
            {
                name,
                tag,
                kind,
                inputJson,
                threw,
                thrownType,
                result,
            });
        }
    }
}
