using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// LEAFSELECTBYZONE — Prompts for a zone name, then applies an
    /// implied selection set containing every panel assigned to that
    /// zone. The selection persists across other commands, so the user
    /// can immediately use AutoCAD's native Move/Rotate/Properties/Copy
    /// against the whole grouping.
    ///
    /// Single-responsibility: this command only does selection. The
    /// downstream commands handle the edit.
    /// </summary>
    public class LeafSelectByZoneCommand
    {
        [CommandMethod("LEAFSELECTBYZONE")]
        public void LeafSelectByZone()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSELECTBYZONE"))
            {
                // The work sits in a helper so the telemetry scope closes on every return inside
                // it.
                RunLeafSelectByZone(doc, ed, db);
            }
        }
        private void RunLeafSelectByZone(Document doc, Editor ed, Database db)
{

            // Resolve list of zones from drawing props. Wrap the read in
            // LockDocument() so this command interacts cleanly with other
            // commands running in the same window.
            List<ElectricalZone> zones;
            // The lock is released before prompting. The zone list read here is used after
            // GetString without being re-read.
            using (doc.LockDocument())
            {
                DrawingProperties props = new DrawingProperties();
                zones = props.Default.ElectricalZones;
            }

            if (zones == null || zones.Count == 0)
            {
                ed.WriteMessage(
                    "\nLEAFSELECTBYZONE: no electrical zones defined " +
                    "(use LEAFZONEASSIGNPANELS first).\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYZONE", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed"
                });
                return;
            }

            // Show what's available so the user sees the names without typing 'list'.
            ed.WriteMessage("\nAvailable zones:\n");
            foreach (ElectricalZone z in zones)
            {
                int handleCount = z?.PanelHandles?.Count ?? 0;
                ed.WriteMessage($"  {z?.Name ?? "(unnamed)"} ({handleCount} panel(s))\n");
            }

            // Prompt for the zone name. We deliberately do NOT use
            // GetKeywords because the names are project-defined and may
            // contain spaces / punctuation across users.
            PromptStringOptions opts = new PromptStringOptions("\nZone name: ");
            opts.AllowSpaces = true;
            PromptResult pr = ed.GetString(opts);
            // Cancel and blank input are both logged as Partial, not Failed.
            if (pr.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(pr.StringResult))
            {
                ed.WriteMessage("\nLEAFSELECTBYZONE: cancelled.\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYZONE", new Dictionary<string, string>
                {
                    ["command_status"] = "Partial",
                    ["reason"] = "cancelled"
                });
                return;
            }

            var selector = new ByZoneNameSelector(pr.StringResult.Trim());
            List<string> panelHandles = selector.Select(zones, null);

            // A missing zone is checked before the count, because an unknown name also yields no
            // handles.
            if (selector.MissingZone)
            {
                ed.WriteMessage(
                    $"\nLEAFSELECTBYZONE: zone '{selector.ZoneName}' not found. " +
                    "(Names are case-insensitive.)\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYZONE", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed"
                });
                return;
            }

            // An existing zone with no panels counts as Succeeded with 0 selected.
            if (panelHandles.Count == 0)
            {
                ed.WriteMessage(
                    $"\nLEAFSELECTBYZONE: zone '{selector.ZoneName}' has no assigned panels.\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYZONE", new Dictionary<string, string>
                {
                    ["command_status"] = "Succeeded",
                    ["count_selected"] = "0"
                });
                return;
            }

            // Resolve handles → ObjectIds and apply implied selection.
            var ids = new List<ObjectId>(panelHandles.Count);
            int missed = 0;

            // Composite handles collapse to their root handle; each root
            // is selected only once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (string hStr in panelHandles)
                {
                    // Null or empty entries count as missed.
                    if (string.IsNullOrEmpty(hStr)) { missed++; continue; }
                    string resolvedHandleStr = hStr;
                    if (HandleResolver.IsCompositeHandle(hStr))
                    {
                        resolvedHandleStr = HandleResolver.GetRootHandle(hStr);
                        // A later composite that shares a root already seen is skipped without
                        // counting as missed. Plain handles are not de-duplicated, so a plain
                        // handle and a composite with that root can both add the same id.
                        if (!seen.Add(resolvedHandleStr)) { continue; }
                    }
                    ObjectId id;
                    try
                    {
                        // Any exception from resolving the handle is treated as a stale handle.
                        id = HandleResolver.GetObjectIdFromHandle(db, resolvedHandleStr);
                    }
                    catch
                    {
                        missed++;
                        continue;
                    }
                    // Unlike the frame-group command, this one also rejects erased objects, so
                    // deleted panels are reported as stale.
                    if (id.IsNull || !id.IsValid || id.IsErased)
                    {
                        missed++;
                        continue;
                    }
                    ids.Add(id);
                }
                tr.Commit();
            }

            // Handles that were skipped as duplicates also count toward panelHandles.Count in this
            // message, even though they are not stale.
            if (ids.Count == 0)
            {
                ed.WriteMessage(
                    $"\nLEAFSELECTBYZONE: zone '{selector.ZoneName}' has " +
                    $"{panelHandles.Count} listed handle(s) but none resolved to entities " +
                    "(stale zone - re-run LEAFZONEASSIGNPANELS).\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYZONE", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed"
                });
                return;
            }

            // The implied selection stays active for the next native edit command.
            ed.SetImpliedSelection(ids.ToArray());
            string missedNote = (missed > 0)
                ? $" ({missed} stale handle{(missed == 1 ? "" : "s")} skipped)"
                : "";
            ed.WriteMessage(
                $"\nLEAFSELECTBYZONE: selected {ids.Count} panel(s) " +
                $"in zone '{selector.ZoneName}'{missedNote}.\n");
            Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYZONE", new Dictionary<string, string>
            {
                ["command_status"] = "Succeeded",
                ["count_selected"] = ids.Count.ToString()
            });
}
    }
}
