using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    // LEAFOPTVOLTLOOKUPDEMO — runs OptimizerVoltageLookup.LookupMaxInputVoltage
    // and OptimizerVoltageLookup.HasKnownLimit on a small set of optimizer model
    // strings (null, empty, whitespace, exact, lower-case, "SolarEdge "-prefixed,
    // trailing whitespace, unknown) and dumps a JSON array of
    // {name, inputCase, input, result, hasKnownLimit} entries to
    // %TEMP%\leafoptvolt_probes.json.
    //
    // No drawing is read or modified; output goes to the editor only.
    // =========================================================================
    public class OptVoltLookupDemoCommand
    {
        [CommandMethod("LEAFOPTVOLTLOOKUPDEMO")]
        public void LeafOptVoltLookupDemoCommand()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            try
            {
                List<object> probes = new List<object>();

                // null / empty / whitespace inputs
                AddProbe(probes, "null_input", null);
                // Null, empty and whitespace inputs are passed straight through, so the lookup
                // itself must handle them without throwing for the probe to be recorded.
                AddProbe(probes, "empty_input", "");
                AddProbe(probes, "whitespace_only", "   ");

                // exact model names
                AddProbe(probes, "exact_s440", "S440");
                AddProbe(probes, "exact_s500b_upper", "S500B");

                // lower-case model name
                AddProbe(probes, "case_insensitive_lower_s500", "s500");

                // "SolarEdge " prefix, mixed and upper case
                AddProbe(probes, "prefix_strip_s440", "SolarEdge S440");
                AddProbe(probes, "prefix_case_insensitive_all_caps", "SOLAREDGE s500");

                // trailing whitespace after the prefixed model
                AddProbe(probes, "prefix_with_trailing_ws", "SolarEdge S440   ");

                // unknown model
                AddProbe(probes, "unknown_model", "S9999");

                // H-series model
                AddProbe(probes, "h1500_series", "H1500");

                // Serialization runs only after every probe has been added. An exception from the
                // lookup in any probe means no file is written.
                string json = JsonConvert.SerializeObject(probes, Newtonsoft.Json.Formatting.Indented);
                // This reads the TEMP environment variable directly. If TEMP is unset,
                // Path.Combine receives null and throws, which the catch reports.
                string path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"),
                    "leafoptvolt_probes.json");
                File.WriteAllText(path, json);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFOPTVOLTLOOKUPDEMO: emitted " + probes.Count +
                        " OptimizerVoltageLookup.LookupMaxInputVoltage probes to " + path);
                    ed.WriteMessage(
                        "\n  Invariants: I1 null / I2 empty / I3 whitespace / I4 exact match / " +
                        "I5 case-insensitive / I6 prefix strip / I7 prefix case-insensitive / " +
                        "I8 trim after prefix / I9 unknown -> 0 / I10 HasKnown consistency / " +
                        "I11 table sanity / I12 non-negative / I13 enumerated set / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFOPTVOLTLOOKUPDEMO error: " + ex.Message);
                }
            }
        }

        private static void AddProbe(List<object> probes, string name, string input)
        {
            // Lookup and HasKnownLimit are called independently on the same input, so their
            // consistency is recorded rather than assumed.
            double voltage = OptimizerVoltageLookup.LookupMaxInputVoltage(input);
            bool hasLimit = OptimizerVoltageLookup.HasKnownLimit(input);
            // Both name and inputCase carry the same label. The anonymous type's member names
            // become the JSON keys.
            probes.Add(new { name, inputCase = name, input, result = voltage, hasKnownLimit = hasLimit });
        }
    }
}
