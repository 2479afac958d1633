/*
 * Calls ConduitConductor.Parse on a fixed list of conductor size strings and records what comes
 * back. Each AddProbe call parses one string with a given insulation type. It appends the raw
 * input, the insulation argument, and either the parsed gauge, unit and insulation or nulls when
 * Parse returns null. The records are written as indented JSON to leafconductorparse_probes.json
 * in TEMP once every probe has run.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CableSizing;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Demo command — runs ConduitConductor.Parse against a fixed set of
    /// conductor size strings and writes the parsed gauge, unit and
    /// insulation to a JSON file in the TEMP folder.
    ///
    /// 11 probes:
    ///   - null input
    ///   - empty string
    ///   - whitespace-only
    ///   - single-token default-AWG
    ///   - 2-token AWG
    ///   - 2-token kcmil
    ///   - case-preserved gauge + unit (KCMIL)
    ///   - leading/trailing spaces
    ///   - extra token ignored
    ///   - double space between gauge and unit
    ///   - explicit insulation pass-through
    /// </summary>
    public class ConductorParseDemoCommand
    {
        [CommandMethod("LEAFCONDUCTORPARSEDEMO")]
        public void LeafConductorParseDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc != null ? doc.Editor : null;
            try
            {
                var probes = new List<object>();

                // Name and tag receive the same text in every probe, so the two JSON fields always
                // match.
                AddProbe(probes, "null_input",            "null_input",            null,           NecInsulationType.THWN2);
                AddProbe(probes, "empty_string",          "empty_string",          "",             NecInsulationType.THWN2);
                AddProbe(probes, "whitespace_only",       "whitespace_only",       "   ",           NecInsulationType.THWN2);
                AddProbe(probes, "single_token_default_awg", "single_token_default_awg", "10",      NecInsulationType.THWN2);
                AddProbe(probes, "two_token_awg",         "two_token_awg",         "10 AWG",       NecInsulationType.THWN2);
                AddProbe(probes, "two_token_kcmil",       "two_token_kcmil",       "250 kcmil",    NecInsulationType.THWN2);
                // This is the two_token_kcmil text in upper case, so comparing the two records
                // shows whether Parse keeps the unit's casing.
                AddProbe(probes, "case_preserved",        "case_preserved",        "250 KCMIL",    NecInsulationType.THWN2);
                // This has the same tokens as two_token_awg plus padding at both ends, so
                // comparing the two records isolates the effect of surrounding spaces.
                AddProbe(probes, "leading_trailing_spaces","leading_trailing_spaces","  10 AWG  ",  NecInsulationType.THWN2);
                AddProbe(probes, "extra_tokens_ignored",  "extra_tokens_ignored",  "250 kcmil XHHW", NecInsulationType.THWN2);
                // Two spaces separate gauge and unit here, unlike two_token_awg, so comparing the
                // two records shows how Parse treats the extra space.
                AddProbe(probes, "double_space_empty_unit","double_space_empty_unit","10  AWG",     NecInsulationType.THWN2);
                // This is the only probe that passes an insulation type other than THWN2.
                // Changing it removes the pass-through check.
                AddProbe(probes, "custom_insulation",     "custom_insulation",     "10 AWG",       NecInsulationType.XHHW2);

                var json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                var path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafconductorparse_probes.json");
                File.WriteAllText(path, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFCONDUCTORPARSEDEMO: emitted " + probes.Count
                        + " ConduitConductor.Parse probes to " + path);
                    ed.WriteMessage("\n  Invariants: I1 null / I2 empty / I3 whitespace-only / I4 default AWG / I5 two-token / I6 kcmil verbatim / I7 case preserved / I8 Trim-then-split / I9 extra tokens ignored / I10 double-space empty unit / I11 default insulation THWN2 / I12 explicit insulation passes through / I13 Gauge never null on success / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) { ed.WriteMessage("\nLEAFCONDUCTORPARSEDEMO error: " + ex.Message); }
            }
        }

        private static void AddProbe(List<object> probes, string name, string tag,
            string input, NecInsulationType insulation)
        {
            // A null result marks a failed parse, and the conditionals below then write null for
            // gauge, unit and insulation instead of dereferencing it. An exception from Parse is
            // not caught here and ends the whole run in the command's catch.
            var result = ConduitConductor.Parse(input, insulation);
            // Both the argument and the parsed insulation are written as enum member names, so the
            // two can be compared as plain strings.
            probes.Add(new
            {
                name = name,
                tag = tag,
                rawInput = input,
                insulationArg = insulation.ToString(),
                parseFailed = result == null,
                gauge = result != null ? result.Gauge : null,
                gaugeUnit = result != null ? result.GaugeUnit : null,
                insulation = result != null ? result.Insulation.ToString() : null,
            });
        }
    }
}
