using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// LEAFSELECTBYFRAMEGROUP — Prompts for a frame group name, then
    /// applies an implied selection set containing every frame assigned
    /// to that group. The user can immediately use any AutoCAD edit
    /// command (Rotate, Move, Properties, etc.) on the result.
    /// </summary>
    public class LeafSelectByFrameGroupCommand
    {
        [CommandMethod("LEAFSELECTBYFRAMEGROUP")]
        public void LeafSelectByFrameGroup()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSELECTBYFRAMEGROUP"))
            {
                // The work sits in a helper so the telemetry scope closes on every return inside
                // it.
                RunLeafSelectByFrameGroup(doc, ed, db);
            }
        }
        private void RunLeafSelectByFrameGroup(Document doc, Editor ed, Database db)
{

            // Resolve list of groups from drawing props. Wrap the read in
            // LockDocument() so this command interacts cleanly with other
            // commands running in the same window.
            List<FrameGroup> groups;
            // The lock is released before prompting. The group list read here is used after
            // GetString without being re-read.
            using (doc.LockDocument())
            {
                DrawingProperties props = new DrawingProperties();
                groups = props.Default.FrameGroups;
            }

            if (groups == null || groups.Count == 0)
            {
                ed.WriteMessage(
                    "\nLEAFSELECTBYFRAMEGROUP: no FrameGroups defined " +
                    "(use LEAFFRAMEGROUPCREATE to create a saved " +
                    "selection first).\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYFRAMEGROUP", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed"
                });
                return;
            }

            // Show what's available so the user sees the names without typing 'list'.
            ed.WriteMessage("\nAvailable FrameGroups:\n");
            foreach (FrameGroup g in groups)
            {
                // Null groups and null handle lists are listed as 0 frames rather than throwing.
                int handleCount = g?.FrameHandles?.Count ?? 0;
                ed.WriteMessage($"  {g?.Name ?? "(unnamed)"} ({handleCount} frame(s))\n");
            }

            // Prompt for the group name. We deliberately do NOT use
            // GetKeywords because the names are project-defined and may
            // contain spaces / punctuation across users.
            PromptStringOptions opts = new PromptStringOptions("\nFrameGroup name: ");
            opts.AllowSpaces = true;
            PromptResult pr = ed.GetString(opts);
            // Cancel and blank input are both logged as Partial, not Failed.
            if (pr.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(pr.StringResult))
            {
                ed.WriteMessage("\nLEAFSELECTBYFRAMEGROUP: cancelled.\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYFRAMEGROUP", new Dictionary<string, string>
                {
                    ["command_status"] = "Partial",
                    ["reason"] = "cancelled"
                });
                return;
            }

            // The name is trimmed; per the message below, matching in the selector is
            // case-insensitive.
            var selector = new ByFrameGroupNameSelector(pr.StringResult.Trim());
            List<string> panelHandles = selector.Select(groups, null);

            // A missing group is checked before the count, because an unknown name also yields no
            // handles.
            if (selector.MissingGroup)
            {
                ed.WriteMessage(
                    $"\nLEAFSELECTBYFRAMEGROUP: group '{selector.GroupName}' not found. " +
                    "(Names are case-insensitive.)\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYFRAMEGROUP", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed"
                });
                return;
            }

            // An existing but empty group counts as Succeeded with 0 selected, and the current
            // selection is left untouched.
            if (panelHandles.Count == 0)
            {
                ed.WriteMessage(
                    $"\nLEAFSELECTBYFRAMEGROUP: group '{selector.GroupName}' is empty.\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYFRAMEGROUP", new Dictionary<string, string>
                {
                    ["command_status"] = "Succeeded",
                    ["count_selected"] = "0"
                });
                return;
            }

            // Resolve handles → ObjectIds and apply implied selection.
            var ids = new List<ObjectId>(panelHandles.Count);
            int missed = 0;

            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (string hStr in panelHandles)
                {
                    // Handles are stored as hex strings. Any string that cannot be parsed,
                    // including null or empty, is counted as missed.
                    if (!long.TryParse(hStr, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long hVal))
                    {
                        missed++;
                        continue;
                    }
                    var handle = new Handle(hVal);
                    // Handles absent from this database are counted as missed rather than
                    // created. Erased objects are counted as missed too.
                    if (!db.TryGetObjectId(handle, out ObjectId id) || id.IsNull || !id.IsValid || id.IsErased)
                    {
                        missed++;
                        continue;
                    }
                    ids.Add(id);
                }
                tr.Commit();
            }

            if (ids.Count == 0)
            {
                ed.WriteMessage(
                    $"\nLEAFSELECTBYFRAMEGROUP: group '{selector.GroupName}' has " +
                    $"{panelHandles.Count} listed handle(s) but none resolved to entities " +
                    "(stale group - re-create or delete it).\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYFRAMEGROUP", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed"
                });
                return;
            }

            // The implied selection stays active, so the next edit command acts on these frames
            // without prompting.
            ed.SetImpliedSelection(ids.ToArray());
            // For example, missed = 1 gives " (1 stale handle skipped)" and missed = 3 gives " (3
            // stale handles skipped)".
            string missedNote = (missed > 0)
                ? $" ({missed} stale handle{(missed == 1 ? "" : "s")} skipped)"
                : "";
            ed.WriteMessage(
                $"\nLEAFSELECTBYFRAMEGROUP: selected {ids.Count} frame(s) " +
                $"in group '{selector.GroupName}'{missedNote}.\n");
            Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYFRAMEGROUP", new Dictionary<string, string>
            {
                ["command_status"] = "Succeeded",
                ["count_selected"] = ids.Count.ToString()
            });
}
    }
}
