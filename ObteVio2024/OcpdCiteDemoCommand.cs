/*
 * Registers an AutoCAD command that runs NecCitation.OvercurrentDevice_690_9B on eleven fixed
 * continuous-current values and writes the results to an indented JSON file in the TEMP folder.
 * AddProbe calls the factory and appends an anonymous record per value to a list owned by the
 * command method. The command then serializes that list, writes the file and reports the probe
 * count and path to the active editor. An exception anywhere, including in the factory, is caught
 * and only its message is shown, and no file is written unless serialization completed.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Engineering;
using Newtonsoft.Json;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    /// <summary>
    /// Demo command for the NecCitation factory
    /// OvercurrentDevice_690_9B(iContinuous). Emits a JSON battery of probe
    /// inputs covering boundary, typical and edge-case continuous currents.
    /// </summary>
    public class OcpdCiteDemoCommand
    {
        [CommandMethod("LEAFOCPDCITEDEMO")]
        public void LeafOcpdCiteDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active drawing, doc is null and so is ed, so every message is silently
            // dropped while the probes are still computed and the file still written.
            Editor ed = doc?.Editor;

            try
            {
                // The order of the AddProbe calls below is the order of the JSON array.
                var probes = new List<object>();

                // Boundary: zero.
                AddProbe(probes, "zero", 0.0);

                // Boundary: one amp.
                AddProbe(probes, "one_amp_cont", 1.0);

                // Small residential module.
                AddProbe(probes, "small_residential_cont", 5.0);

                // Typical retail module.
                AddProbe(probes, "typical_module_cont", 12.5);

                // High-efficiency module.
                AddProbe(probes, "hi_efficiency_cont", 16.875);

                // Large array module.
                AddProbe(probes, "large_module_cont", 25.0);

                // Commercial string.
                AddProbe(probes, "commercial_string_cont", 50.0);

                // Array bus.
                AddProbe(probes, "array_bus_cont", 125.0);

                // Fractional.
                AddProbe(probes, "fractional", 9.125);

                // Sub-amp.
                AddProbe(probes, "sub_amp", 0.625);

                // Large industrial.
                AddProbe(probes, "large_industrial_cont", 400.0);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, GetEnvironmentVariable returns null and Path.Combine throws,
                // which the catch reports. The file name matches the one LEAFOCPDDEMO writes, so
                // when both resolve to the same folder the last command run owns the file.
                string path = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafocpd_probes.json"
                );
                // WriteAllText replaces any existing file rather than appending.
                File.WriteAllText(path, json);

                // The count is the number of AddProbe calls that completed, here 11.
                ed?.WriteMessage($"\nLEAFOCPDCITEDEMO: emitted {probes.Count} NecCitation.OvercurrentDevice_690_9B probes to {path}");
                ed?.WriteMessage("\n  Invariants: I1 count / I2 order / I3-I13 per-probe Result / I14 byte-exact py reimpl / S1 Article 'NEC 690.9(B)' / S2 Units 'A' / S3 Formula byte-exact / S4 three U+00D7 chars / S5 ShortDescription byte-exact.");
            }
            catch (Exception ex)
            {
                ed?.WriteMessage($"\nLEAFOCPDCITEDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// Each record stores the probe name under both "probe" and "name". The input value is
        /// passed to the factory unvalidated, so zero and sub-amp values reach it as they are.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, double iContinuous)
        {
            // A throw here propagates to the command's catch and ends the whole run before
            // anything is written.
            var cit = NecCitation.OvercurrentDevice_690_9B(iContinuous);
            probes.Add(new
            {
                probe = name,
                name,
                iContinuous,
                article = cit.Article,
                shortDescription = cit.ShortDescription,
                units = cit.Units,
                formula = cit.Formula,
                result = cit.Result,
            });
        }
    }
}
