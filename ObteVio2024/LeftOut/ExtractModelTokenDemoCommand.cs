/*
 * Passes a fixed list of inverter type names through InverterTypeConfigFactory.ExtractModelToken
 * and writes each input with its returned string as indented JSON to
 * leafextractmodeltoken_probes.json under TEMP. The inputs vary the token count and the
 * whitespace: leading, trailing, doubled spaces, and a tab inside a word pair. AddProbe has no try
 * block, so a throw from the factory method ends the run in the outer catch with no file written.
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
    /// Drives InverterTypeConfigFactory.ExtractModelToken with a shared
    /// set of deterministic inverter-type names and emits a JSON pinning
    /// document that the Python reimplementation harness compares
    /// byte-exactly.
    /// </summary>
    public class ExtractModelTokenDemoCommand
    {
        [CommandMethod("LEAFEXTRACTMODELTOKENDEMO")]
        public void LeafExtractModelTokenDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor? ed = doc != null ? doc.Editor : null;

            try
            {
                var probes = new List<object>();
                AddProbe(probes, "null_input", null);
                AddProbe(probes, "empty_string", "");
                AddProbe(probes, "whitespace_only", "   ");
                AddProbe(probes, "single_token", "SE100KUS");
                AddProbe(probes, "two_tokens", "SolarEdge SE50K");
                // Four space-separated tokens, one of them a voltage rating, with the model code
                // last.
                AddProbe(probes, "four_tokens_voltage_rating", "SolarEdge Synergy 480V SE100KUS");
                AddProbe(probes, "surrounding_whitespace", "  SolarEdge SE50K  ");
                AddProbe(probes, "trailing_whitespace_single_token", "SE100KUS   ");
                // Two spaces sit between each pair of words, so splitting on single spaces would
                // produce empty tokens.
                AddProbe(probes, "consecutive_spaces", "Multiple  Spaces  Token");
                // Only a tab separates Solar from Edge, so this case shows whether a tab counts as
                // a separator alongside a space.
                AddProbe(probes, "tab_between_words", "Solar\tEdge SE50K");
                AddProbe(probes, "leading_whitespace_two_tokens", "  SolarEdge SE50K");

                // probes keeps insertion order, so the records appear in the order the AddProbe
                // calls are made.
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outFile = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafextractmodeltoken_probes.json");
                File.WriteAllText(outFile, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFEXTRACTMODELTOKENDEMO: emitted " + probes.Count + " InverterTypeConfigFactory.ExtractModelToken probes to " + outFile);
                    ed.WriteMessage("\n  Invariants: I1 type / I2 null / I3 empty / I4 whitespace-only / I5 single / I6 two-token / I7 four-token voltage-rating / I8 surrounding ws / I9 trailing ws single / I10 consecutive spaces / I11 tab not-separator / I12 Trim-invariance / I13 idempotence / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFEXTRACTMODELTOKENDEMO error: " + ex.Message);
            }
        }

        private static void AddProbe(List<object> probes, string name, string input)
        {
            string result = InverterTypeConfigFactory.ExtractModelToken(input);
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
