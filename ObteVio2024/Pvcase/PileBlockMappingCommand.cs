/*
 * Stores saved pile-block mappings and runs the LEAFPILEBLOCKMAP AutoCAD command. The mapping
 * document keeps one mapping per signature, matched without regard to case. The source summary
 * records one pile source type and derives its status from its flags. The command opens a modal
 * mapper form over the active drawing's database. After the dialog closes, it reads the form's
 * source counts into a tracked command outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// Serializable container for pile-block mappings, looked up and replaced by signature with
    /// ordinal case-insensitive matching.
    /// </summary>
    public sealed class PileBlockMappingDocument
    {
        public int Version { get; set; } = 1;
        public List<PileBlockMapping> Mappings { get; set; } = new List<PileBlockMapping>();

        public PileBlockMapping Find(string signature)
        {
            // A blank signature or a null list returns null instead of throwing.
            if (string.IsNullOrWhiteSpace(signature) || Mappings == null)
                return null;

            // The null-conditional skips null entries, and the first case-insensitive match wins,
            // so "Tracker-A" finds a stored "tracker-a".
            return Mappings.FirstOrDefault(m => string.Equals(m?.Signature, signature, StringComparison.OrdinalIgnoreCase));
        }

        public void Upsert(PileBlockMapping mapping)
        {
            if (mapping == null || string.IsNullOrWhiteSpace(mapping.Signature))
                return;

            // Mappings has a public setter and can be set to null, so it is recreated before any
            // write.
            if (Mappings == null)
                Mappings = new List<PileBlockMapping>();

            // Removing every case-insensitive match before adding leaves one entry per signature,
            // with the new one at the end: upserting "b" into [a, B, c] gives [a, c, b].
            Mappings.RemoveAll(m => string.Equals(m?.Signature, mapping.Signature, StringComparison.OrdinalIgnoreCase));
            Mappings.Add(mapping);
        }
    }

    public sealed class PileBlockMapping
    {
        public string Signature { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string SourceKind { get; set; } = "";
        public string BlockName { get; set; } = "";
        public string Layer { get; set; } = "";
        public bool UserOverride { get; set; } = true;
        public PileTemplate Template { get; set; } = new PileTemplate();
    }

    public sealed class PileBlockSourceSummary
    {
        public string Signature { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string SourceKind { get; set; } = "";
        public string BlockName { get; set; } = "";
        public string Layer { get; set; } = "";
        public int InstanceCount { get; set; }
        public bool HasMapping { get; set; }
        public bool HasPvcasePiling { get; set; }
        public string TemplateSource { get; set; } = "";
        public PileTemplate MappingTemplate { get; set; }
        public PileTemplate PvcaseTemplate { get; set; }
        public double LocalWidth { get; set; }
        public double LocalHeight { get; set; }

        /// <summary>
        /// StatusText is derived from the two flags, so it is left out of the JSON. HasMapping
        /// takes priority: when both flags are true, the status is "mapped".
        /// </summary>
        [JsonIgnore]
        public string StatusText
        {
            get
            {
                if (HasMapping)
                    return "mapped";
                if (HasPvcasePiling)
                    return "PVcase XData";
                return "unmapped";
            }
        }
    }

    public class PileBlockMappingCommand
    {
        [CommandMethod("LEAFPILEBLOCKMAP")]
        public void LeafPileBlockMap()
        {
            // Without an active drawing there is no database for the form, so a failure is
            // reported at once and no outcome is started.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                CommandOutcomeReporter.ShowAndTrack(CommandOutcome.Failure(
                    "LEAFPILEBLOCKMAP",
                    "LEAFPILEBLOCKMAP did not run: no active drawing.",
                    "Open a drawing with tracker blocks or LEAF-TRACKERS, then rerun LEAFPILEBLOCKMAP.",
                    "LEAFPILEBLOCKMAP"));
                return;
            }

            Editor ed = doc.Editor;
            var outcome = CommandOutcome.Start("LEAFPILEBLOCKMAP");
            try
            {
                // The form reads the database itself. Its counts are read only after
                // ShowModalDialog returns, and the using block disposes the form after that.
                using (var form = new PileBlockMapperForm(doc.Database))
                {
                    Application.ShowModalDialog(form);
                    var counts = BuildOutcomeCounts(form);
                    string summary = $"Found {form.SourceCount:N0} pile source type(s): " +
                                     $"{form.MappedSourceCount:N0} mapped, " +
                                     $"{form.PvcaseSourceCount:N0} with PVCasePiling XData, " +
                                     $"{form.UnmappedSourceCount:N0} unmapped.";
                    // Finding no sources counts as a failure even if the dialog opened and closed
                    // normally.
                    if (form.SourceCount == 0)
                    {
                        outcome.Fail(
                            "LEAFPILEBLOCKMAP did not find pile source blocks.",
                            "No LEAF-TRACKERS polylines, PVcase tracker blocks, or racking-like blocks were found in modelspace.",
                            "LEAFPILING",
                            counts);
                    }
                    else
                    {
                        outcome.Succeed("LEAFPILEBLOCKMAP opened pile block mapper.", summary, counts);
                        // The warning is added only on the success path, after Succeed, when some
                        // source types still have no saved mapping.
                        if (form.UnmappedSourceCount > 0)
                            outcome.AddWarning($"{form.UnmappedSourceCount:N0} pile source type(s) still need saved mappings before LEAFPILING can use manual pile stations.");
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The message goes to the command line right away. The outcome keeps the full
                // exception text for tracking.
                ed?.WriteMessage($"\nLEAFPILEBLOCKMAP error: {ex.Message}\n");
                outcome.Fail($"LEAFPILEBLOCKMAP failed: {ex.Message}", ex.ToString(), "LEAFPILEBLOCKMAP");
            }
            finally
            {
                // Runs in finally, so the outcome is reported exactly once whether the command
                // succeeded, failed or threw.
                CommandOutcomeReporter.ShowAndTrack(outcome);
            }
        }

        private static Dictionary<string, int> BuildOutcomeCounts(PileBlockMapperForm form)
        {
            // The four keys are always present, and a null form gives zero for each.
            return new Dictionary<string, int>
            {
                ["source_types"] = form?.SourceCount ?? 0,
                ["mapped_source_types"] = form?.MappedSourceCount ?? 0,
                ["pvcase_source_types"] = form?.PvcaseSourceCount ?? 0,
                ["unmapped_source_types"] = form?.UnmappedSourceCount ?? 0,
            };
        }
    }
}
