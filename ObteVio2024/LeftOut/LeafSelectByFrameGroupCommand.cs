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
    /// LEAFSELECTBYFRAMEGROUP - Phase 3 Slice 5.
    /// Single command that lets the user pick a FrameGroup by name and then
    /// highlights the frames in the drawing via SetImpliedSelection.
    ///
    /// Prompts the user with the names of available groups in the Editor
    /// (no GUI dialog).
    /// </summary>
    public class LeafSelectByFrameGroupCommand
    {
        [CommandMethod("LEAFSELECTBYFRAMEGROUP")]
        public void LeafSelectByFrameGroup()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            using var scope = Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSELECTBYFRAMEGROUP");
            RunLeafSelectByFrameGroup(doc, ed, db);
        }

        /// <summary>
        /// The groups are read under the lock, but the prompt and selection run after the lock is
        /// released, so the user can answer the prompt while the document is unlocked.
        /// </summary>
        private void RunLeafSelectByFrameGroup(Document doc, Editor ed, Database db)
        {
            // 1) Load the saved FrameGroups (under lock).
            List<FrameGroup> groups;
            using (doc.LockDocument())
            {
                var dp = new DrawingProperties();
                groups = dp.Default.FrameGroups;
            }

            if (groups == null || groups.Count == 0)
            {
                ed.WriteMessage("\nLEAFSELECTBYFRAMEGROUP: no FrameGroups defined (use LEAFFRAMEGROUPCREATE to create a saved selection first).\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYFRAMEGROUP", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed",
                });
                return;
            }

            // 2) Print names + frame counts, then prompt for a name.
            ed.WriteMessage("\nAvailable FrameGroups:\n");
            foreach (FrameGroup g in groups)
            {
                int n = g?.FrameHandles?.Count ?? 0;
                ed.WriteMessage($"  {g?.Name ?? "(unnamed)"} ({n} frame(s))\n");
            }

            var pso = new PromptStringOptions("\nFrameGroup name: ");
            // Without AllowSpaces, pressing space would end the input early and cut off names such
            // as "North Row".
            pso.AllowSpaces = true; // names may contain spaces
            PromptResult pr = ed.GetString(pso);
            // Cancelling the prompt and entering a blank name are treated the same way, and both
            // are logged as Partial rather than Failed.
            if (pr.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(pr.StringResult))
            {
                ed.WriteMessage("\nLEAFSELECTBYFRAMEGROUP: cancelled.\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYFRAMEGROUP", new Dictionary<string, string>
                {
                    ["command_status"] = "Partial",
                    ["reason"] = "cancelled",
                });
                return;
            }

            // The name is trimmed before matching. The not-found message below states that the
            // match ignores case.
            string wanted = pr.StringResult.Trim();
            var selector = new ByFrameGroupNameSelector(wanted);
            List<string> handleStrings = selector.Select(groups, null);

            if (selector.MissingGroup)
            {
                ed.WriteMessage($"\nLEAFSELECTBYFRAMEGROUP: group '{selector.GroupName}' not found. (Names are case-insensitive.)\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYFRAMEGROUP", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed",
                });
                return;
            }

            // An empty group that exists is reported as Succeeded with zero selected, not as a
            // failure.
            if (handleStrings.Count == 0)
            {
                ed.WriteMessage($"\nLEAFSELECTBYFRAMEGROUP: group '{selector.GroupName}' is empty.\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYFRAMEGROUP", new Dictionary<string, string>
                {
                    ["command_status"] = "Succeeded",
                    ["count_selected"] = "0",
                });
                return;
            }

            // 3) Convert handle strings back to ObjectIds. Any that no longer
            //    exist (user manually deleted a block) are simply dropped from
            //    the selection - a stale handle isn't an error worth aborting
            //    the whole select over.
            var ids = new List<ObjectId>(handleStrings.Count);
            int staleCount = 0;
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (string hs in handleStrings)
                {
                    // Stored handles are parsed as hexadecimal, so "2A" becomes 42. Text that
                    // cannot be parsed is counted as stale instead of throwing.
                    if (!long.TryParse(hs, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long hLong))
                    {
                        staleCount++;
                        continue;
                    }
                    var h = new Handle(hLong);
                    // A handle that is not found in the database is counted as stale. An id that
                    // is null, invalid or erased is counted as stale too.
                    if (!db.TryGetObjectId(h, out ObjectId id) || id.IsNull || !id.IsValid || id.IsErased)
                    {
                        staleCount++;
                        continue;
                    }
                    ids.Add(id);
                }
                tr.Commit();
            }

            // A failure is reported only when every listed handle is stale. A partly stale group
            // still selects the frames that resolved.
            if (ids.Count == 0)
            {
                ed.WriteMessage($"\nLEAFSELECTBYFRAMEGROUP: group '{selector.GroupName}' has {handleStrings.Count} listed handle(s) but none resolved to entities " + "(stale group - re-create or delete it).\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYFRAMEGROUP", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed",
                });
                return;
            }

            ed.SetImpliedSelection(ids.ToArray());
            // The singular or plural form follows the count, for example "(1 stale handle
            // skipped)" versus "(3 stale handles skipped)".
            string staleNote = staleCount > 0 ? $" ({staleCount} stale handle{(staleCount == 1 ? "" : "s")} skipped)" : "";
            ed.WriteMessage($"\nLEAFSELECTBYFRAMEGROUP: selected {ids.Count} frame(s) " + $"in group '{selector.GroupName}'{staleNote}.\n");
            Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYFRAMEGROUP", new Dictionary<string, string>
            {
                ["command_status"] = "Succeeded",
                ["count_selected"] = ids.Count.ToString(),
            });
        }
    }
}
