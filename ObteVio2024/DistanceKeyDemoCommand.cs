using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Control-side harness for
    /// <see cref="MpptBalanceAnalyzer.DistanceKey"/>. Emits a JSON blob of
    /// (name, handle, inverter, expectedKey) rows so the future Py
    /// cascade can replicate the byte-exact string contract without
    /// having to execute .NET IL. Covers:
    /// - null handle (no input)
    /// - empty handle
    /// - normal AutoCAD handle
    /// - distinct inverters share same handle but produce distinct keys
    /// - handle with embedded pipe (restricted AutoCAD handle alphabet
    ///   does not contain pipes - included as a probe to show the
    ///   concatenation does not escape)
    /// - zero / negative / large inverter numbers
    ///
    /// Strings travel through the parity surface as text encoded with
    /// Python <c>json.dumps(ensure_ascii=True)</c>.
    ///
    /// This command does NOT affect design output. It is a diagnostic /
    /// byte-exact-validation probe.
    /// Usage in AutoCAD: type <c>LEAFDISTANCEKEYDEMO</c>.
    /// </summary>
    public class DistanceKeyDemoCommand
    {
        /// <summary>
        /// Output goes to %TEMP%\leafdistancekey_probes.json and replaces any earlier file.
        /// </summary>
        [CommandMethod("LEAFDISTANCEKEYDEMO")]
        public void LeafDistanceKeyDemoCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed  = doc?.Editor;

            try
            {
                // Anonymous objects, so the JSON keys are exactly the property names written in
                // AddProbe.
                var probes = new List<object>();

                // null handle
                AddProbe(probes, "null_handle_one", null, 1);

                // empty handle
                AddProbe(probes, "empty_handle_two", "", 2);

                // normal handle
                AddProbe(probes, "normal_handle_one",   "ABC123", 1);
                // Same handle as the row above with a different inverter; the two keys must differ
                // for DistanceKey to tell inverters apart.
                AddProbe(probes, "normal_handle_three", "ABC123", 3);

                // handle containing pipe (probe: concatenation is literal,
                // no escape - the restricted alphabet matters, not the
                // concatenator)
                AddProbe(probes, "handle_with_pipe",    "AB|C",   5);

                // inverter numbers
                AddProbe(probes, "zero_inverter",       "XYZ",    0);
                // Zero, negative and large numbers show how the inverter integer is rendered; a
                // negative value keeps its minus sign.
                AddProbe(probes, "negative_inverter",   "XYZ",   -1);
                AddProbe(probes, "large_inverter",      "XYZ",   99999);

                // hex-looking handle (still arbitrary non-null)
                AddProbe(probes, "hex_looking_handle",  "1F2A",   3);

                // whitespace in handle (probe: string concatenation
                // is not trimming)
                AddProbe(probes, "whitespace_handle",   "  A B  ",  4);

                // underscore handle
                AddProbe(probes, "underscore_handle",   "my_cable_1",  6);

                // A null handle serializes as JSON null in the handle field.
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string tempPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafdistancekey_probes.json");
                File.WriteAllText(tempPath, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFDISTANCEKEYDEMO: emitted "
                        + probes.Count + " MpptBalanceAnalyzer.DistanceKey probes to " + tempPath);
                    ed.WriteMessage("\n  Invariants: I1 type / I2 null / I3 empty / I4 normal_one / "
                      + "I5 normal_three / I6 pipe-in-handle / I7 zero_inv / I8 negative_inv / "
                      + "I9 large_inv / I10 hex_handle / I11 whitespace / I12 separator law / "
                      + "I13 uniqueness / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFDISTANCEKEYDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// name and label carry the same string; both are kept because readers may use either key.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, string handle, int inverter)
        {
            // The result is recorded as returned. Null and empty handles go straight to
            // DistanceKey, so any exception there reaches the command's catch and cancels the
            // whole file.
            var expected = MpptBalanceAnalyzer.DistanceKey(handle, inverter);
            probes.Add(new
            {
                name      = name,
                label     = name,
                handle    = handle,
                inverter  = inverter,
                expected  = expected
            });
        }
    }
}
