/*
 * Runs InverterTypeConfigFactory.ExtractModelToken over eleven strings that vary token count and
 * whitespace, including null, blank, leading, trailing and doubled spaces, and an embedded tab.
 * Each input is written beside its result as indented JSON to leafextractmodeltoken_probes.json
 * under TEMP. The inputs are plain text, though the record stores them under input_json.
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
    public class ExtractModelTokenDemoCommand
    {
        [CommandMethod("LEAFEXTRACTMODELTOKENDEMO")]
        public void LeafExtractModelTokenDemoCommand()
        {
            // Without an open document, ed is null and both status messages are skipped, yet the
            // probe file is still produced.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            try
            {
                var probes = new List<object>();

                AddProbe(probes, "null_input", null);
                AddProbe(probes, "empty_string", "");
                AddProbe(probes, "whitespace_only", "   ");
                AddProbe(probes, "single_token", "SE100KUS");
                AddProbe(probes, "two_tokens", "SolarEdge SE50K");
                // Several cases differ from another only in whitespace, such as two_tokens and
                // surrounding_whitespace, so the file lets their results be compared directly.
                AddProbe(probes, "four_tokens_voltage_rating", "SolarEdge Synergy 480V SE100KUS");
                AddProbe(probes, "surrounding_whitespace", "  SolarEdge SE50K  ");
                AddProbe(probes, "trailing_whitespace_single_token", "SE100KUS   ");
                AddProbe(probes, "consecutive_spaces", "Multiple  Spaces  Token");
                AddProbe(probes, "tab_between_words", "Solar\tEdge SE50K");
                AddProbe(probes, "leading_whitespace_two_tokens", "  SolarEdge SE50K");

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafextractmodeltoken_probes.json"
                );
                File.WriteAllText(outPath, json);

                ed?.WriteMessage($"\nLEAFEXTRACTMODELTOKENDEMO: emitted {probes.Count} InverterTypeConfigFactory.ExtractModelToken probes to {outPath}");
                ed?.WriteMessage("\n  Invariants: I1 type / I2 null / I3 empty / I4 whitespace-only / I5 single / I6 two-token / I7 four-token voltage-rating / I8 surrounding ws / I9 trailing ws single / I10 consecutive spaces / I11 tab not-separator / I12 Trim-invariance / I13 idempotence / I14 py-reimpl byte-exact.");
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFEXTRACTMODELTOKENDEMO error: {ex.Message}");
            }
        }

        private static void AddProbe(List<object> probes, string name, string input)
        {
            // A throw here is not caught per probe; it stops the whole run at the outer catch, so
            // no file is written.
            string actual = InverterTypeConfigFactory.ExtractModelToken(input);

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
