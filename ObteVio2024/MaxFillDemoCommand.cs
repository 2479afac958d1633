/*
 * Calls NecConduitFillEngine.MaxFillFraction on eleven conductor counts and writes each count with
 * its returned fraction to a JSON file in TEMP, one object per call in probe order. AddProbe makes
 * the call and records it. The command only fixes the inputs, serializes the list, and prints the
 * path and the invariant labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using ObteVio.CableSizing;

namespace ObteVio
{
    /// <summary>
    /// Probe harness for NecConduitFillEngine.MaxFillFraction (conduit-fill
    /// helper). Pure numeric; no AutoCAD doc/transaction required.
    ///
    /// 11-probe batch covers, for input n conductors: F(n) = 0.53 if n == 1
    ///                                                       0.31 if n == 2
    ///                                                       0.40 else.
    /// </summary>
    public class MaxFillDemoCommand
    {
        [CommandMethod("LEAFMAXFILLDEMO")]
        public void LeafMaxFillDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor? ed = doc?.Editor;

            try
            {
                var probes = new List<object>();

                // Probe table — 11 inputs covering all 3 branches + boundaries.
                AddProbe(probes, "neg_minus_5",     n: -5);
                // The values -5, -1 and 0 cover counts below one conductor, and the ledger records
                // whatever fraction comes back, with no filtering here.
                AddProbe(probes, "neg_one",         n: -1);
                AddProbe(probes, "zero",            n:  0);
                // The counts 1, 2 and 3 are adjacent, so any change of result between consecutive
                // conductor counts shows up in neighbouring entries.
                AddProbe(probes, "one",             n:  1);
                AddProbe(probes, "two",             n:  2);
                AddProbe(probes, "three",           n:  3);
                AddProbe(probes, "four",            n:  4);
                AddProbe(probes, "ten",             n: 10);
                AddProbe(probes, "hundred",         n: 100);
                AddProbe(probes, "thousand",        n: 1000);
                // int.MaxValue tests the upper extreme of the parameter type; no arithmetic
                // happens before the call, so the value reaches the engine unchanged.
                AddProbe(probes, "intmax",          n: int.MaxValue);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"),
                                              "leafmaxfill_probes.json");
                File.WriteAllText(outPath, json);
                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFMAXFILLDEMO: emitted {probes.Count} NecConduitFillEngine.MaxFillFraction probes to {outPath}");
                    ed.WriteMessage("\n  Invariants: I1 count / I2 -5 / I3 -1 / I4 0 / I5 1->0.53 / I6 2->0.31 (NEC dip) / I7 3->0.40 / I8 4 / I9 10 / I10 100 / I11 1000 / I12 intmax / I13 branch classification / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFMAXFILLDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// Both probe and input carry the same name, conductorCount holds the number itself, and
        /// result is the returned double as Json.NET serializes it.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, int n)
        {
            double result = NecConduitFillEngine.MaxFillFraction(n);
            probes.Add(new
            {
                probe = name,
                input = name,
                conductorCount = n,
                result = result,
            });
        }
    }
}
