/*
 * Registers the LEAFGCRINVERSEDEMO command. It probes RowSpacingCalculator.PitchFromGcr and
 * GcrFromPitch with eleven fixed cases and writes the outcomes as indented JSON in the TEMP
 * folder. Pitch cases go through AddPitchProbe and GCR cases through AddGcrProbe. Each helper
 * catches its own exception, so a failing case becomes a record with threw set and the type name
 * noted, and the next case still runs. Every record lands in one shared list, which is serialized,
 * written, and summarized on the command line when an editor is available.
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
using ObteVio;

namespace ObteVio
{
    /// <summary>
    /// `LEAFGCRINVERSEDEMO`. Companion demo for the
    /// <see cref="RowSpacingCalculator.PitchFromGcr"/> +
    /// <see cref="RowSpacingCalculator.GcrFromPitch"/> pair.
    /// Emits a probe table to a JSON file in %TEMP%; each probe records
    /// either the computed value or the type name of the exception thrown.
    /// </summary>
    public class GcrInverseDemoCommand
    {
        [CommandMethod("LEAFGCRINVERSEDEMO")]
        public void LeafGcrInverseDemoCommand()
        {
            // MdiActiveDocument is null when no drawing is open; the null-conditional then gives a
            // null editor instead of throwing.
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            var editor = doc?.Editor;

            // Because each helper catches its own exceptions, this outer try is reached only by
            // failures outside them, such as the happyPitch computation or the file write.
            try
            {
                // Pitch and GCR records share this one array and are told apart by their fn key.
                var probes = new List<object>();

                // -- PITCH probes ─────────────────────────────────────────
                // (a) happy path: L=2, tilt=20, gcr=0.4
                AddPitchProbe(probes, name: "pitch_happy",
                              tag: "pitch_happy",
                              L: 2.0, tiltDeg: 20.0, gcr: 0.4);

                // (b) flat tilt: L=2, tilt=0, gcr=0.5
                AddPitchProbe(probes, name: "pitch_flat",
                              tag: "pitch_flat",
                              L: 2.0, tiltDeg: 0.0, gcr: 0.5);

                // (c) high tilt: L=2, tilt=60, gcr=0.3
                AddPitchProbe(probes, name: "pitch_high_tilt",
                              tag: "pitch_high_tilt",
                              L: 2.0, tiltDeg: 60.0, gcr: 0.3);

                // (d) gcr=0
                AddPitchProbe(probes, name: "pitch_gcr_zero",
                              tag: "pitch_gcr_zero",
                              L: 2.0, tiltDeg: 20.0, gcr: 0.0);

                // (e) gcr=1
                AddPitchProbe(probes, name: "pitch_gcr_one",
                              tag: "pitch_gcr_one",
                              L: 2.0, tiltDeg: 20.0, gcr: 1.0);

                // (f) L=0
                AddPitchProbe(probes, name: "pitch_zero_length",
                              tag: "pitch_zero_length",
                              L: 0.0, tiltDeg: 20.0, gcr: 0.4);

                // -- GCR probes ───────────────────────────────────────────
                // (g) happy path: L=2, tilt=20, pitch computed from gcr=0.4
                var happyPitch = RowSpacingCalculator.PitchFromGcr(
                    2.0, 20.0, 0.4);
                // happyPitch is computed outside any helper, so an exception there aborts the
                // whole command and no file is written. gcr_happy and gcr_roundtrip pass identical
                // arguments and differ only in name and tag.
                AddGcrProbe(probes, name: "gcr_happy",
                            tag: "gcr_happy",
                            L: 2.0, tiltDeg: 20.0, pitchM: happyPitch,
                            targetGcrForRoundtrip: 0.4);

                // (h) flat tilt: L=2, tilt=0, pitch=4
                AddGcrProbe(probes, name: "gcr_flat",
                            tag: "gcr_flat",
                            L: 2.0, tiltDeg: 0.0, pitchM: 4.0);

                // (i) roundtrip at L=2, tilt=20 against the starting 0.4
                AddGcrProbe(probes, name: "gcr_roundtrip",
                            tag: "gcr_roundtrip",
                            L: 2.0, tiltDeg: 20.0, pitchM: happyPitch,
                            targetGcrForRoundtrip: 0.4);

                // (j) pitch=0
                AddGcrProbe(probes, name: "gcr_zero_pitch",
                            tag: "gcr_zero_pitch",
                            L: 2.0, tiltDeg: 20.0, pitchM: 0.0);

                // (k) L=0
                AddGcrProbe(probes, name: "gcr_zero_length",
                            tag: "gcr_zero_length",
                            L: 0.0, tiltDeg: 20.0, pitchM: 4.0);

                // Keys come from the anonymous-type member names in the two helpers. A double?
                // that stayed null after a throw is written as JSON null.
                string json = JsonConvert.SerializeObject(
                    probes, Formatting.Indented);
                // Fixed file name, so each run overwrites the previous probe table.
                string path = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafgcrinverse_probes.json");
                File.WriteAllText(path, json);

                if (editor != null)
                {
                    editor.WriteMessage($"\nLEAFGCRINVERSEDEMO: emitted " +
                        $"{probes.Count} RowSpacingCalculator.PitchFromGcr/" +
                        $"GcrFromPitch probes to {path}");
                    // These invariant names are printed as text only; the command checks none of
                    // them.
                    editor.WriteMessage($"\n  Invariants: " +
                        $"I1 pitch happy / I2 pitch flat / I3 pitch high-tilt / " +
                        $"I4 gcr=0 throws / I5 gcr=1 throws / I6 zero-length " +
                        $"throws / I7 gcr happy / I8 gcr flat / I9 roundtrip " +
                        $"identity / I10 zero-pitch throws / I11 zero-length " +
                        $"throws / I12 positive result / I13 exception reports / " +
                        $"I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                // With a null editor the failure is dropped silently.
                if (editor != null)
                {
                    editor.WriteMessage($"\nLEAFGCRINVERSEDEMO error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Runs one PitchFromGcr case and records either its result or the exception's type name.
        /// </summary>
        private static void AddPitchProbe(
            List<object> probes, string name, string tag,
            double L, double tiltDeg, double gcr)
        {
            bool threw = false;
            string exceptionName = null;
            // Nullable so that a thrown call leaves it null in the JSON instead of a misleading 0.
            double? pitchMetres = null;
            try
            {
                // Only this call is guarded, so any exception it throws is turned into data and
                // does not abort the command.
                pitchMetres = RowSpacingCalculator.PitchFromGcr(L, tiltDeg, gcr);
            }
            catch (Exception ex)
            {
                threw = true;
                // Only the type name is kept, not the message, so wording changes in exception
                // text do not change the JSON.
                exceptionName = ex.GetType().Name;
            }

            // Keys are camelCase here, unlike the snake_case of the other demos. pitchMetres is an
            // output in pitch records but an input in gcr records, so read it together with fn.
            probes.Add(new
            {
                probe_name = name,
                tag = tag,
                fn = "pitch",
                panelLength = L,
                tiltDeg = tiltDeg,
                gcr = gcr,
                threw = threw,
                exception = exceptionName,
                pitchMetres = pitchMetres,
            });
        }

        /// <summary>
        /// Runs one GcrFromPitch case. targetGcrForRoundtrip is only copied into the record and is
        /// never compared with the computed value here.
        /// </summary>
        private static void AddGcrProbe(
            List<object> probes, string name, string tag,
            double L, double tiltDeg, double pitchM,
            double? targetGcrForRoundtrip = null)
        {
            bool threw = false;
            string exceptionName = null;
            // Stays null when the call throws, giving a JSON null beside threw = true.
            double? computedGcr = null;
            try
            {
                // The only guarded call in this helper, so its exceptions become data instead of
                // stopping the command.
                computedGcr = RowSpacingCalculator.GcrFromPitch(
                    L, tiltDeg, pitchM);
            }
            catch (Exception ex)
            {
                threw = true;
                // Records the exception type name only, the same as in the pitch helper.
                exceptionName = ex.GetType().Name;
            }

            // The record carries the input pitch under pitchMetres and the optional target next to
            // the computed result, so a round-trip check can read both from one record.
            probes.Add(new
            {
                probe_name = name,
                tag = tag,
                fn = "gcr",
                panelLength = L,
                tiltDeg = tiltDeg,
                pitchMetres = pitchM,
                targetGcrForRoundtrip = targetGcrForRoundtrip,
                threw = threw,
                exception = exceptionName,
                computedGcr = computedGcr,
            });
        }
    }
}
