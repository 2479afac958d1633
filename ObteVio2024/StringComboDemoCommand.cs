/*
 * Registers the LEAFSTRINGCOMBODEMO command, which calls ZoneDesignContract.StringComboFunc for
 * fifteen fixed (target, total panels) pairs. It writes each pair, a computed spread and the
 * function's returned lists as indented JSON to leafstringcombo_probes.json in the TEMP folder.
 * The probes range from exact multiples to totals smaller than the target and a zero total.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using ObteVio;

namespace ObteVio
{
    /// <summary>Writes a JSON fixture of probes for the
    /// <c>ZoneDesignContract.StringComboFunc</c> static function.
    /// Each probe records the string-length target, the total panel
    /// count, the expected spread and the function's result, covering
    /// single-length, mixed, fallback, impossible and zero-total cases.</summary>
    public class StringComboDemoCommand
    {
        /// <summary>
        /// Property names become the JSON keys; Expected stores StringComboFunc's return value
        /// unchanged.
        /// </summary>
        private class Probe
        {
            public string Name { get; set; }
            public int StringNumTarget { get; set; }
            public int TotalPanels { get; set; }
            public int Spread { get; set; }
            public List<List<int>> Expected { get; set; }
        }

        [CommandMethod("LEAFSTRINGCOMBODEMO")]
        public void LeafStringComboDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document, ed is null and messages are skipped, while the file is
            // still written.
            Editor ed = doc?.Editor;
            try
            {
                var probes = new List<Probe>();
                AddProbe(probes, "pass1_exact_single_length", 12, 60);
                AddProbe(probes, "pass1_mixed_3full_1short", 12, 47);
                AddProbe(probes, "pass1_single_short", 12, 11);
                AddProbe(probes, "pass1_extreme_all_full", 10, 100);
                AddProbe(probes, "pass1_high_target", 20, 77);
                AddProbe(probes, "pass1_t2_tiny", 2, 2);
                AddProbe(probes, "pass1_boundary_exact", 12, 12);
                AddProbe(probes, "pass1_t12_total_59", 12, 59);
                AddProbe(probes, "pass2_fallback_20_37", 20, 37);
                AddProbe(probes, "pass2_fallback_22_40", 22, 40);
                AddProbe(probes, "pass2_fallback_15_26", 15, 26);
                AddProbe(probes, "both_fail_impossible_10_1", 10, 1);
                AddProbe(probes, "both_fail_impossible_7_3", 7, 3);
                AddProbe(probes, "both_fail_impossible_15_7", 15, 7);
                // A zero total gives a spread of 0 (0/12 rounds up to 0).
                AddProbe(probes, "zero_total_T12", 12, 0);

                string json = JsonConvert.SerializeObject(
                    probes, Formatting.Indented);
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafstringcombo_probes.json");
                File.WriteAllText(outPath, json);
                ed?.WriteMessage(
                    "\nLEAFSTRINGCOMBODEMO: emitted "
                    + probes.Count + " StringComboFunc probes to " + outPath);
                // These labels are printed only; this command does not evaluate them.
                ed?.WriteMessage(
                    "\n  Invariants: I1 spread / I2-I3 pass1 / I4 pass1-shortcircuit"
                    + " / I5 pass2 / I6 both-fail / I7 exact-single"
                    + " / I8-I9 non-neg-and-bound / I10-I11 lengths-differ-by-1"
                    + " / I12 shape / I13 zero-total / I14 py-reimpl byte-exact.");
            }
            catch (System.Exception ex)
            {
                // If StringComboFunc throws for any probe, no file is written, because
                // serialisation happens after all probes.
                ed?.WriteMessage("\nLEAFSTRINGCOMBODEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Appends one Probe, pairing the inputs with StringComboFunc's result and the spread.
        /// </summary>
        private static void AddProbe(
            List<Probe> probes, string name, int target, int total)
        {
            List<List<int>> expected =
                ObteVio.ZoneDesignContract.StringComboFunc(
                    target, total);
            // Spread is total divided by target, rounded up. For example, 47/12 = 3.92 gives 4,
            // and 60/12 gives exactly 5. A target of zero or less yields 0, which avoids dividing
            // by zero.
            int spread = target > 0
                ? (int)System.Math.Ceiling(total / (double)target)
                : 0;
            probes.Add(new Probe
            {
                Name = name,
                StringNumTarget = target,
                TotalPanels = total,
                Spread = spread,
                Expected = expected,
            });
        }
    }
}
