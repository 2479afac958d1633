/*
 * Drives the shared static HeadlessLayerProfileHost through a fixed list of prefix and layer-name
 * pairs and writes each resolved name as one entry of a JSON ledger in the TEMP folder. Every
 * probe first sets or clears the host's active prefix and then calls Resolve, so each entry
 * depends only on its own inputs and not on the probe before it. A final cleared-state probe and a
 * trailing Clear leave the host with no prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.PaletteHarness;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Probe harness for the pure HeadlessLayerProfileHost.Resolve method.
    /// Captures the exact scoping logic as a JSON probe ledger so that a
    /// Python reimplementation can verify the same invariants byte-for-byte.
    /// </summary>
    public class LayerProfileDemoCommand
    {
        [CommandMethod("LEAFLAYERPROFILEDEMO")]
        public void LeafLayerProfileDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document, ed stays null: the ledger is still written, but neither the
            // summary nor any caught error is shown.
            Editor? ed = doc?.Editor;

            try
            {
                var probes = new List<object>();

                // Resets any prefix left by earlier commands in the same session, because the
                // host's static state outlives this call.
                HeadlessLayerProfileHost.Clear();

                AddProbe(probes, "null_prefix_basic", null, "LAYER");
                AddProbe(probes, "empty_prefix_basic", "", "LAYER");
                AddProbe(probes, "empty_name_with_prefix", "scen1", "");
                AddProbe(probes, "normal_prepend", "scen1", "PANEL-GROUP");
                AddProbe(probes, "already_scoped", "scen1", "scen1_PANEL-GROUP");
                AddProbe(probes, "prefix_substring_only", "scen1", "scen1xyz");
                AddProbe(probes, "alien_prefix_not_scoped", "scenA", "scenB_LAYER");
                AddProbe(probes, "single_char_prefix", "a", "LAYER");
                AddProbe(probes, "leading_underscore", "scen1", "_X");
                AddProbe(probes, "double_scoped_literal", "scen1", "scen1_scen1_LAYER");

                // A real prefix is set before clearing, so this probe shows that Clear removes an
                // existing prefix rather than running on an already empty state.
                HeadlessLayerProfileHost.SetActivePrefix("scen1");
                HeadlessLayerProfileHost.Clear();
                string clearedResolved = HeadlessLayerProfileHost.Resolve("LAYER");
                probes.Add(new
                {
                    probe = "cleared_state",
                    input_prefix = "cleared_state",
                    active_prefix = HeadlessLayerProfileHost.ActivePrefix,
                    input_name = "LAYER",
                    resolved = clearedResolved
                });

                // Leave state tidy for any later same-session probes.
                HeadlessLayerProfileHost.Clear();

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // An unset TEMP variable makes Path.Combine throw, and the catch below then
                // reports the message instead of a file being written.
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"),
                                              "leaflayerprofile_probes.json");
                File.WriteAllText(outPath, json);
                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFLAYERPROFILEDEMO: emitted {probes.Count} HeadlessLayerProfileHost.Resolve probes to {outPath}");
                    ed.WriteMessage("\n  Invariants: I1 type / I2 null-prefix / I3 empty-prefix / I4 empty-name / I5 normal-prepend / I6 already-scoped / I7 substring-only / I8 alien-prefix / I9 single-char / I10 leading-underscore / I11 double-scoped / I12 cleared-state / I13 idempotence / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFLAYERPROFILEDEMO error: {ex.Message}");
            }
        }

        private static void AddProbe(List<object> probes, string probeName, string? prefix, string inputName)
        {
            // A null prefix maps to Clear, so the probe exercises the host's no-prefix state, and
            // SetActivePrefix is never called with null.
            if (prefix == null)
                HeadlessLayerProfileHost.Clear();
            else
                HeadlessLayerProfileHost.SetActivePrefix(prefix);

            // The prefix is read back from the host after setting it, so the ledger records what
            // the host actually holds next to the requested input_prefix.
            string activePrefix = HeadlessLayerProfileHost.ActivePrefix;
            string resolved = HeadlessLayerProfileHost.Resolve(inputName);
            probes.Add(new
            {
                probe = probeName,
                input_prefix = prefix,
                active_prefix = activePrefix,
                input_name = inputName,
                resolved
            });
        }
    }
}
