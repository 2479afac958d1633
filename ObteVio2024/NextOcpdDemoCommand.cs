/*
 * Records NecOcpdSizing.NextStandardOcpd results for fixed current values from 0.5 A to 7000 A,
 * pairing exact values with values just above them. The results are written as indented JSON under
 * TEMP. Each entry holds the input amps and the rating returned, and nothing is asserted here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CableSizing;
using Newtonsoft.Json;

namespace ObteVio
{
    public class NextOcpdDemoCommand
    {
        [CommandMethod("LEAFNEXTOCPDDEMO")]
        public void LeafNextOcpdDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The editor is null when there is no active document, so the messages are skipped but
            // the probes still run.
            Editor? ed = doc?.Editor;

            try
            {
                // Each probe is { name, amps, expected } where expected = observed return value.
                var probes = new List<object>();

                AddProbe(probes, "tiny", 0.5);
                AddProbe(probes, "exact_15", 15.0);
                AddProbe(probes, "exact_20", 20.0);
                AddProbe(probes, "up_21", 21.0);
                AddProbe(probes, "boundary_55", 55.0);
                AddProbe(probes, "exact_200", 200.0);
                AddProbe(probes, "up_201", 201.0);
                AddProbe(probes, "exact_1000", 1000.0);
                AddProbe(probes, "up_1001", 1001.0);
                AddProbe(probes, "exact_6000", 6000.0);
                AddProbe(probes, "above_max", 7000.0);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string probePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafnextocpd_probes.json");
                // WriteAllText replaces any earlier probe file of the same name.
                File.WriteAllText(probePath, json);
                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFNEXTOCPDDEMO: emitted {probes.Count} NecOcpdSizing.NextStandardOcpd probes to {probePath}");
                    ed.WriteMessage("\n  Invariants: I1 count / I2 tiny / I3 15A / I4 20A / I5 21A->25 / I6 55A->60 / I7 200A / I8 201A->225 / I9 1000A / I10 1001A->1200 / I11 6000A / I12 7000A pass-through / I13 monotonicity / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                    ed.WriteMessage($"\nLEAFNEXTOCPDDEMO error: {ex.Message}");
            }
        }

        private static void AddProbe(List<object> probes, string name, double amps)
        {
            // The amps are passed unchanged, and the field called expected is the observed return
            // value.
            double expected = NecOcpdSizing.NextStandardOcpd(amps);
            probes.Add(new { name, amps, expected });
        }
    }
}
