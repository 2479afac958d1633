/*
 * Calls OptimizerSizingEngine.InferOptimizerFamily on eighteen inverter-name strings and writes
 * each name, a category tag and the returned family to an indented JSON file in the TEMP folder.
 * The probes cover null and empty input, each name pattern, no-match names, mixed case, names
 * embedded in longer part numbers and inputs that match more than one pattern. AddProbe calls the
 * engine and wraps the result in a private Probe class. The command reports the count and path, or
 * the message of any exception.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    /// <summary>
    /// Has no parameters or state; all probe data is inline literals.
    /// </summary>
    public class OptFamilyDemoCommand
    {
        [CommandMethod("LEAFOPTFAMILYDEMO")]
        public void LeafOptFamilyDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;

            try
            {
                // The list order, which follows the AddProbe calls, is the JSON array order.
                var probes = new List<Probe>();

                // null / empty boundaries
                AddProbe(probes, "null_input", null, "null_input");
                // null and "" are passed straight to the engine, so its handling of them is what
                // gets recorded. A throw would abort every later probe.
                AddProbe(probes, "empty_input", "", "empty_input");

                // TerraMax branch
                AddProbe(probes, "terramax_upper", "TerraMax SE480K", "terramax");
                AddProbe(probes, "terramax_substring", "SolarEdge TERRAMAX X1", "terramax");

                // SE330K bare
                AddProbe(probes, "se330k_bare", "SE330K", "se330k");

                // COMMERCIAL branch
                AddProbe(probes, "commercial_se14", "SolarEdge SE14KUS", "commercial");
                AddProbe(probes, "commercial_se40", "SolarEdge SE40K", "commercial");

                // Priority pin: commercial wins over residential range
                AddProbe(probes, "commercial_se100", "SolarEdge SE100KUS", "priority_commercial_over_residential");

                // RESIDENTIAL branch
                AddProbe(probes, "residential_se3k", "SolarEdge SE3K", "residential");
                AddProbe(probes, "residential_se11", "SolarEdge SE11KUS", "residential");

                // HD-Wave branch (dashed and spaced)
                AddProbe(probes, "hd_wave_dashed", "HD-Wave 7600H", "hd_wave");
                AddProbe(probes, "hd_wave_spaced", "HD Wave 7600H", "hd_wave");

                // Generic SolarEdge fallback
                AddProbe(probes, "generic_solaredge", "SolarEdge Mystery", "generic_solaredge");

                // No-match cases
                AddProbe(probes, "no_match_random", "Acme InverterPro", "no_match");
                AddProbe(probes, "no_match_enphase", "Enphase IQ8M", "no_match");

                // Case insensitivity
                AddProbe(probes, "case_insensitive_lower", "solaredge terramax v2", "case_insensitive");

                // Substring matching
                AddProbe(probes, "substring_embedded_inv_pn", "OEM-SE14-PN-12345", "substring_embedded");

                // Priority chain pin (TerraMax > generic SolarEdge)
                AddProbe(probes, "priority_terramax_wins", "SolarEdge TerraMax Beta", "priority_terramax_wins");

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string path = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafoptfamily_probes.json"
                );
                // Overwrites any earlier output with the same name in the TEMP folder.
                File.WriteAllText(path, json);

                ed?.WriteMessage($"\nLEAFOPTFAMILYDEMO: emitted {probes.Count} InferOptimizerFamily probes to {path}");
                ed?.WriteMessage("\n  Invariants: I1 null / I2 empty / I3 TerraMax / I4 SE330K / I5 commercial / I6 residential / I7 HD-Wave / I8 generic SE / I9 no-match / I10 case-insensitive / I11 substring embedded / I12 priority TerraMax>generic / I13 priority commercial>residential / I14 py-reimpl byte-exact.");
            }
            catch (Exception ex)
            {
                ed?.WriteMessage($"\nLEAFOPTFAMILYDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// Expected receives the engine's actual return value, not an independent expectation.
        /// ExpectedTag is only a category label and is never compared with the result.
        /// </summary>
        private static void AddProbe(List<Probe> probes, string name, string inverterName, string expectedTag)
        {
            string actual = OptimizerSizingEngine.InferOptimizerFamily(inverterName);
            probes.Add(new Probe
            {
                Name = name,
                InverterName = inverterName,
                Expected = actual,
                ExpectedTag = expectedTag,
            });
        }

        /// <summary>
        /// Has no JsonProperty attributes, so the JSON keys are the PascalCase property names Name,
        /// InverterName, Expected and ExpectedTag.
        /// </summary>
        private class Probe
        {
            public string Name { get; set; }
            public string InverterName { get; set; }
            public string Expected { get; set; }
            public string ExpectedTag { get; set; }
        }
    }
}
