/*
 * Passes fixed pairs of wire index and breaker amps to
 * NecCableSizingEngine.PassesSmallConductorCheck and writes each pair, with the boolean result, as
 * an indented JSON array in the TEMP folder. For the three smallest indices the probes sit at,
 * under and just over the limit given in their names. Further probes try two larger indices and a
 * negative one. All eleven probes are evaluated before the single file write.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// LEAFSMALLCONDCHECKDEMO — probe for
    /// NecCableSizingEngine.PassesSmallConductorCheck (small-conductor
    /// overcurrent check). The inputs and results are written as JSON to the
    /// TEMP folder.
    /// </summary>
    public class SmallCondCheckDemoCommand
    {
        [CommandMethod("LEAFSMALLCONDCHECKDEMO")]
        public void LeafSmallCondCheckDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Null when no document is active; the check still runs and the file is still written,
            // but without messages.
            Editor ed = doc?.Editor;
            try
            {
                var probes = new List<object>();

                // wire_index 0 = 14 AWG
                AddProbe(probes, "wire_14awg_at_max_15A",      wireIndex: 0,  breakerAmps: 15.0);
                AddProbe(probes, "wire_14awg_under_max_10A",    wireIndex: 0,  breakerAmps: 10.0);
                AddProbe(probes, "wire_14awg_over_max_16A",     wireIndex: 0,  breakerAmps: 16.0);
                // 15.001 lies just past the 15 A probe above it, so the two results separate a
                // strict comparison from an inclusive one.
                AddProbe(probes, "wire_14awg_strict_boundary",  wireIndex: 0,  breakerAmps: 15.001);

                // wire_index 1 = 12 AWG
                AddProbe(probes, "wire_12awg_at_max_20A",       wireIndex: 1,  breakerAmps: 20.0);
                AddProbe(probes, "wire_12awg_over_max_25A",     wireIndex: 1,  breakerAmps: 25.0);

                // wire_index 2 = 10 AWG
                AddProbe(probes, "wire_10awg_at_max_30A",       wireIndex: 2,  breakerAmps: 30.0);
                AddProbe(probes, "wire_10awg_over_max_35A",     wireIndex: 2,  breakerAmps: 35.0);

                // Larger wire indices
                AddProbe(probes, "wire_8awg_large_breaker",     wireIndex: 3,  breakerAmps: 60.0);
                // Index 10 with a 400 A breaker; going by its probe name, this is the 4/0 AWG
                // entry.
                AddProbe(probes, "wire_4_0_awg_heavy_breaker",  wireIndex: 10, breakerAmps: 400.0);

                // Negative wireIndex
                AddProbe(probes, "negative_wire_index",         wireIndex: -1, breakerAmps: 100.0);

                // Serialized only after all eleven probes have run, so an exception from the check
                // for any index leaves no file.
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // Path.Combine throws if TEMP is unset, and the catch reports it; the fixed name
                // overwrites earlier output.
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafsmallcondcheck_probes.json");
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFSMALLCONDCHECKDEMO: emitted {probes.Count} NecCableSizingEngine.PassesSmallConductorCheck probes to {outPath}");
                    ed.WriteMessage($"\n  Invariants: I1 type / I2 14awg_at_max / I3 14awg_under / I4 14awg_over / I5 14awg_strict_boundary / I6 12awg_at_max / I7 12awg_over / I8 10awg_at_max / I9 10awg_over / I10 8awg_exempt / I11 4/0_awg_exempt / I12 strict-> boundary law / I13 large-wire-exempt law / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage($"\nLEAFSMALLCONDCHECKDEMO error: {ex.Message}");
            }
        }

        // Calls NecCableSizingEngine.PassesSmallConductorCheck and records the
        // inputs together with the result.
        private static void AddProbe(List<object> probes, string name, int wireIndex, double breakerAmps)
        {
            // The result is recorded exactly as returned, and the probe name is written twice, as
            // name and as tag.
            bool passes = NecCableSizingEngine.PassesSmallConductorCheck(wireIndex, breakerAmps);
            probes.Add(new
            {
                name = name,
                tag = name,
                wireIndex = wireIndex,
                breakerAmps = breakerAmps,
                csharpResult = passes
            });
        }
    }
}
