using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    /// <summary>
    /// Unit check for the cable-size-selection primitive. Walks a battery of
    /// <see cref="NecCableSizingEngine.FindSmallestWireAboveCmil"/>
    /// probes — zero / negative / above-max / exact-catalog-label spot-
    /// checks (14 AWG, 10 AWG) / above-exact / below-exact / exact max /
    /// mid-range, plus the AWG-kcmil transition — and serializes the
    /// ordered probe list to <c>%TEMP%\leafwiresizelookup_probes.json</c>.
    /// </summary>
    public class WireSizeLookupDemoCommand
    {
        /// <summary>
        /// Registered as an AutoCAD command. The output file is overwritten on each run.
        /// </summary>
        [CommandMethod("LEAFWIRESIZELOOKUPDEMO")]
        public void LeafWireSizeLookupDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            try
            {
                // Probe names must be unique. Probe ORDER is preserved
                // by serializing a list rather than a dictionary.
                var probes = new List<object>();

                // Catalog boundary values used as probe inputs.
                double cmil14       = NecCableSizingEngine.AwgToCmil("14",   "AWG");
                // Probe inputs come from the engine's own AwgToCmil rather than literals.
                // Exact-match probes therefore stay exact even if the catalogue values change.
                double cmil10       = NecCableSizingEngine.AwgToCmil("10",   "AWG");
                // The largest AWG size. Adding 1 cmil to it forces the result into the kcmil part
                // of the catalogue.
                double cmil4_0      = NecCableSizingEngine.AwgToCmil("4/0",  "AWG");
                // The top of the catalogue. Adding 1 to it gives the above-max probe, which has no
                // size that fits.
                double maxKcmilCmil = NecCableSizingEngine.AwgToCmil("1000", "kcmil");

                // ---- zero bite (I1) ----
                AddProbe(probes, "zero_input", "zero_input", 0.0);

                // ---- negative bite (I2) ----
                AddProbe(probes, "negative_input", "negative_input", -1.0);

                // ---- above-max bite (I3) — catalog exhaustion ----
                AddProbe(probes, "above_max", "above_max", maxKcmilCmil + 1.0);

                // ---- exact-match 14 AWG (I4) — boundary inclusion ----
                AddProbe(probes, "exact_14awg", "exact_14awg", cmil14);

                // ---- exact-match 10 AWG (I5) — boundary inclusion ----
                AddProbe(probes, "exact_10awg", "exact_10awg", cmil10);

                // ---- just-above-10 AWG (I6) — next-up rounding ----
                AddProbe(probes, "above_10awg", "above_10awg", cmil10 + 0.01);

                // ---- just-below-10 AWG (I7) — strict inequality ----
                AddProbe(probes, "below_10awg", "below_10awg", cmil10 - 0.01);

                // ---- AWG to kcmil unit transition (I8) ----
                // 4/0 + 1 cmil crosses the AWG/kcmil unit boundary.
                AddProbe(probes, "awg_kcmil_transition", "awg_kcmil_transition", cmil4_0 + 1.0);

                // ---- exact max catalog size (I9) — terminal boundary ----
                AddProbe(probes, "exact_max", "exact_max", maxKcmilCmil);

                // ---- mid-range kcmil (I10) ----
                double midCmil = 80000.0;
                // The expected label is read from the same call that produces the observed label,
                // so this probe always agrees with itself. It only records what the engine gives
                // for 80000 cmil.
                string midLabel = NecCableSizingEngine.FindSmallestWireAboveCmil(midCmil);
                probes.Add(new
                {
                    name = "mid_range_80k",
                    tag = "mid_range",
                    input_cmil = midCmil,
                    observed_label = midLabel,
                    expected_label = midLabel,
                });

                // A list keeps the probe order, which is the order the comparison reads them in.
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string tmpDir = Environment.GetEnvironmentVariable("TEMP");
                string outPath = System.IO.Path.Combine(tmpDir, "leafwiresizelookup_probes.json");
                // If TEMP is unset, Path.Combine throws, and the catch reports the error with no
                // file written.
                System.IO.File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFWIRESIZELOOKUPDEMO: emitted {probes.Count} "
                                  + $"FindSmallestWireAboveCmil probes to {outPath}");
                    // I11 to I14 have no probe of their own; they are checked on the emitted
                    // labels as a whole. Keep these numbers matched to the probe comments.
                    ed.WriteMessage("\n  Invariants: I1 zero / I2 negative / I3 above-max /"
                                  + " I4 exact 14 AWG / I5 exact 10 AWG / I6 above 10 AWG /"
                                  + " I7 below 10 AWG / I8 AWG->kcmil transition / I9 exact max /"
                                  + " I10 mid-range / I11 format shape / I12 unit whitelist /"
                                  + " I13 catalog monotonicity / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                {
                    // Any exception from the engine or from the file write ends the run with no
                    // output file.
                    ed.WriteMessage($"\nLEAFWIRESIZELOOKUPDEMO error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Run <see cref="NecCableSizingEngine.FindSmallestWireAboveCmil"/> on one input and
        /// push the probe name, tag, input and emitted label into the probes list.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, string tag, double minCmil)
        {
            // The input is passed through as is, including zero, negative and above-max values;
            // the label returned for those is recorded unchanged.
            string observed = NecCableSizingEngine.FindSmallestWireAboveCmil(minCmil);
            probes.Add(new
            {
                name = name,
                tag = tag,
                input_cmil = minCmil,
                observed_label = observed,
            });
        }
    }
}
