/*
 * Registers the LEAFFEEDEROCPDDEMO command. It runs NecOcpdSizing.SizeFeederOcpd over eleven fixed
 * load cases and saves the inputs and results as indented JSON in the TEMP folder. The command
 * method names each case and hands it to AddProbe, which calls the sizing routine and appends one
 * anonymous record to a shared list. Once every case is added, the list is serialized in one step
 * and written to disk. The probe count and a list of invariant labels are then echoed to the
 * command line. Any exception on the way is caught and reported instead of propagating out of the
 * command.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Newtonsoft.Json;
using ObteVio.CableSizing;

namespace ObteVio
{
    /// <summary>
    /// `LEAFFEEDEROCPDDEMO`. Companion demo for the
    /// <see cref="NecOcpdSizing.SizeFeederOcpd"/> leaf. Emits a small probe
    /// table to a JSON file in %TEMP%.
    /// </summary>
    public class FeederOcpdDemoCommand
    {
        [CommandMethod("LEAFFEEDEROCPDDEMO")]
        public void LeafFeederOcpdDemoCommand()
        {
            // MdiActiveDocument is null when no drawing is open. The null-conditional then leaves
            // editor null instead of throwing, and each message below checks for that, so the JSON
            // file is still produced, only without feedback.
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            var editor = doc?.Editor;

            try
            {
                // Shared accumulator that AddProbe fills in call order, so the JSON array lists
                // the cases in the same order as the calls below.
                var probes = new List<object>();

                // -- continuous Cu --
                AddProbe(probes, "feeder_cont_cu_20a",
                    continuousA: 20.0, isContinuous: true,
                    egcMaterial: NecConductorMaterial.Copper);

                // -- continuous Al --
                AddProbe(probes, "feeder_cont_al_20a",
                    continuousA: 20.0, isContinuous: true,
                    egcMaterial: NecConductorMaterial.Aluminum);

                // -- non-continuous Cu --
                AddProbe(probes, "feeder_noncont_cu_20a",
                    continuousA: 20.0, isContinuous: false,
                    egcMaterial: NecConductorMaterial.Copper);

                // -- bigger continuous load (100A) --
                AddProbe(probes, "feeder_cont_cu_100a",
                    continuousA: 100.0, isContinuous: true,
                    egcMaterial: NecConductorMaterial.Copper);

                // -- smaller continuous load (10A) --
                AddProbe(probes, "feeder_cont_small_10a",
                    continuousA: 10.0, isContinuous: true,
                    egcMaterial: NecConductorMaterial.Copper);

                // -- boundary — exactly 12A --
                AddProbe(probes, "feeder_cont_at_boundary_12a",
                    continuousA: 12.0, isContinuous: true,
                    egcMaterial: NecConductorMaterial.Copper);

                // -- boundary — exactly 4800A --
                AddProbe(probes, "feeder_cont_at_table_max_4800a",
                    continuousA: 4800.0, isContinuous: true,
                    egcMaterial: NecConductorMaterial.Copper);

                // -- above-table — 7000A --
                AddProbe(probes, "feeder_cont_above_table_7000a",
                    continuousA: 7000.0, isContinuous: true,
                    egcMaterial: NecConductorMaterial.Copper);

                // -- non-continuous Cu, 100A --
                AddProbe(probes, "feeder_noncont_cu_100a",
                    continuousA: 100.0, isContinuous: false,
                    egcMaterial: NecConductorMaterial.Copper);

                // -- non-continuous Al, 100A --
                AddProbe(probes, "feeder_noncont_al_100a",
                    continuousA: 100.0, isContinuous: false,
                    egcMaterial: NecConductorMaterial.Aluminum);

                // -- non-integer continuous load (12.5A) --
                AddProbe(probes, "feeder_cont_fractional_12p5a",
                    continuousA: 12.5, isContinuous: true,
                    egcMaterial: NecConductorMaterial.Copper);

                // Json.NET takes the keys from the anonymous-type member names in AddProbe, so
                // renaming one of those members renames the matching JSON key.
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // The file name is fixed, so every run overwrites the previous probe table.
                string path = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leaffeederocpd_probes.json");
                File.WriteAllText(path, json);

                if (editor != null)
                {
                    editor.WriteMessage($"\nLEAFFEEDEROCPDDEMO: emitted " +
                        $"{probes.Count} NecOcpdSizing.SizeFeederOcpd " +
                        $"probes to {path}");
                    // The invariant names are printed as text only; this command evaluates none of
                    // them against the results.
                    editor.WriteMessage($"\n  Invariants: " +
                        $"I1 215.3 token / I2 210.20(A) token / " +
                        $"I3 continuous min math / I4 non-continuous " +
                        $"min math / I5 ocpd rounding / I6 continuous " +
                        $"segment / I7 non-continuous elision / I8 " +
                        $"Cu/Al asymmetry / I9 EGC label pattern / " +
                        $"I10 above-table null / I11 bucket boundary / " +
                        $"I12 passthrough / I13 F1 formatting / I14 " +
                        $"py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                // Failures from sizing, serialization or the file write all end here. When editor
                // is null they leave no trace, and a failure before the write leaves no file.
                if (editor != null)
                {
                    editor.WriteMessage($"\nLEAFFEEDEROCPDDEMO error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Runs one sizing case and appends a flat record of its inputs and outputs. probe_name and
        /// name carry the same string, and material is written as the enum member name, such as
        /// Copper.
        /// </summary>
        private static void AddProbe(
            List<object> probes, string name,
            double continuousA, bool isContinuous,
            NecConductorMaterial egcMaterial)
        {
            // The fallback flag is set only when the gauge is null and the rating is 6000 A or
            // less. A missing gauge with a rating above 6000 A is therefore recorded with an empty
            // flag. All other result fields are copied as returned.
            OcpdSizingResult result = NecOcpdSizing.SizeFeederOcpd(
                continuousA, isContinuous, egcMaterial);

            // An in-range OCPD without an EGC gauge is flagged explicitly.
            probes.Add(new
            {
                probe_name = name,
                name = name,
                continuous_a = continuousA,
                is_continuous = isContinuous,
                material = egcMaterial.ToString(),
                min_ocpd_a = result.MinOcpdA,
                ocpd_rating_a = result.OcpdRatingA,
                egc_gauge = result.EgcGauge,
                note = result.Note,
                egc_fallback = result.EgcGauge is null
                    && result.OcpdRatingA <= 6.0e3
                    ? "not in catalog"
                    : "",
            });
        }
    }
}
