/*
 * Registers LEAFVDROPDEMO, which calls NecCitation.VoltageDrop for eleven fixed combinations of
 * current, length, resistance per 1000 ft and voltage. Each input set is saved with the returned
 * Result to leafvdrop_probes.json under TEMP. Unlike the AC command, only the numeric Result is
 * kept, not the other citation fields. Probes are collected in call order and serialized once. The
 * file is then written, and the count is reported to the editor if one exists.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using ObteVio.Engineering;

namespace ObteVio
{
    public class VdropDemoCommand
    {
        [CommandMethod("LEAFVDROPDEMO")]
        public void LeafVdropDemoCommand()
        {
            // With no open drawing ed is null; messages are skipped but the JSON is still written.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc != null ? doc.Editor : null;

            // A throw from any probe or from the file write ends the sweep, and no probes are
            // saved, because writing happens only after all eleven succeed.
            try
            {
                // 11 probe sweep.
                var probes = new List<object>();

                // #1 - basic: 10 A branch, 100 ft one-way, rho=1.29/kft, V=400.
                AddProbe(probes, "basic", 10.0, 100.0, 1.29, 400.0);

                // #2 - zero current.
                AddProbe(probes, "zero_I", 0.0, 100.0, 1.29, 400.0);

                // #3 - zero length.
                AddProbe(probes, "zero_L", 10.0, 0.0, 1.29, 400.0);

                // #4 - unit scenario: I=1, L=1, rho=1, V=1 (round-trip baseline).
                AddProbe(probes, "unit", 1.0, 1.0, 1.0, 1.0);

                // #5 - large drop: I=100 A, L=1000 ft, rho=1.29/kft, V=100 (synthetic).
                AddProbe(probes, "big_drop", 100.0, 1000.0, 1.29, 100.0);

                // #6 - long run: 500 ft at 20 A, rho=1.29/kft, V=480.
                AddProbe(probes, "long_run", 20.0, 500.0, 1.29, 480.0);

                // #7 - short run: 5 A over 10 ft, rho=2.05/kft, V=600.
                AddProbe(probes, "short_run", 5.0, 10.0, 2.05, 600.0);

                // #8 - high voltage: DC bus, 1000 V.
                AddProbe(probes, "high_V", 10.0, 100.0, 1.29, 1000.0);

                // #9 - low voltage (12 V).
                AddProbe(probes, "low_V", 10.0, 100.0, 1.29, 12.0);

                // #10 - aluminum-like rho=2.05/kft, 15 A over 200 ft.
                AddProbe(probes, "al_rho", 15.0, 200.0, 2.05, 400.0);

                // #11 - negative current (edge case).
                AddProbe(probes, "neg_I", -10.0, 100.0, 1.29, 400.0);

                string json = JsonConvert.SerializeObject(probes, Newtonsoft.Json.Formatting.Indented);
                // A missing TEMP variable makes Path.Combine throw into the catch; an existing
                // file of this name is overwritten.
                string path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafvdrop_probes.json");
                File.WriteAllText(path, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFVDROPDEMO: emitted " + probes.Count + " NecCitation.VoltageDrop probes to " + path);
                    ed.WriteMessage("\n  Invariants: I1 count / I2 basic / I3 zero_I / I4 zero_L / I5 unit / I6 big_drop / I7 long_run / I8 short_run / I9 high_V / I10 low_V / I11 al_rho / I12 neg_I / I13 linearity basic-mirror-neg_I / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    // Errors reach the user only through the editor; with no document open a
                    // failure leaves no trace.
                    ed.WriteMessage("\nLEAFVDROPDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads only .Result from the returned citation. The JSON key is rhoPer1000Ft while the
        /// parameter is rhoPer1000, so readers of the file must use the key as written.
        /// </summary>
        private static void AddProbe(List<object> probes, string name,
            double currentA, double lengthFt, double rhoPer1000, double voltageV)
        {
            double res = NecCitation.VoltageDrop(currentA, lengthFt, rhoPer1000, voltageV).Result;
            probes.Add(new
            {
                name = name,
                probe = name,
                currentA = currentA,
                lengthFt = lengthFt,
                rhoPer1000Ft = rhoPer1000,
                voltageV = voltageV,
                result = res
            });
        }
    }
}
