using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// LEAFSELECTBYZONE - Phase 3 Slice 5.
    /// Single command that lets the user pick a saved ElectricalZone by name and
    /// then highlights the panels in the drawing via SetImpliedSelection.
    /// Composite "root:index" handles are collapsed to their ROOT block
    /// reference (see HandleResolver.GetRootHandle) before selection.
    ///
    /// Zone membership is a panel-HANDLE set (strings), so a zone selection
    /// converts each zone-member handle string back to an ObjectId inside a
    /// single transaction and calls SetImpliedSelection. A handle that no longer
    /// resolves (entity deleted since the zone was assigned) is dropped and
    /// counted as stale.
    /// </summary>
    public class LeafSelectByZoneCommand
    {
        [CommandMethod("LEAFSELECTBYZONE")]
        public void LeafSelectByZone()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            using var scope = Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSELECTBYZONE");
            RunLeafSelectByZone(doc, ed, db);
        }

        private void RunLeafSelectByZone(Document doc, Editor ed, Database db)
        {
            // 1) Load the saved zones (under lock).
            List<ElectricalZone> zones;
            // The zones are read under the lock. The prompt and selection happen after the lock is
            // released.
            using (doc.LockDocument())
            {
                var dp = new DrawingProperties();
                zones = dp.Default.ElectricalZones;
            }

            if (zones == null || zones.Count == 0)
            {
                ed.WriteMessage("\nLEAFSELECTBYZONE: no electrical zones defined (use LEAFZONEASSIGNPANELS first).\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYZONE", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed",
                });
                return;
            }

            // 2) Print names + panel counts, then prompt for a name.
            ed.WriteMessage("\nAvailable zones:\n");
            foreach (ElectricalZone z in zones)
            {
                int n = z?.PanelHandles?.Count ?? 0;
                ed.WriteMessage($"  {z?.Name ?? "(unnamed)"} ({n} panel(s))\n");
            }

            var pso = new PromptStringOptions("\nZone name: ");
            // AllowSpaces keeps zone names that contain spaces as one entry.
            pso.AllowSpaces = true; // names may contain spaces
            PromptResult pr = ed.GetString(pso);
            if (pr.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(pr.StringResult))
            {
                ed.WriteMessage("\nLEAFSELECTBYZONE: cancelled.\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYZONE", new Dictionary<string, string>
                {
                    ["command_status"] = "Partial",
                    ["reason"] = "cancelled",
                });
                return;
            }

            string wanted = pr.StringResult.Trim();
            var selector = new ByZoneNameSelector(wanted);
            List<string> handleStrings = selector.Select(zones, null);

            if (selector.MissingZone)
            {
                ed.WriteMessage($"\nLEAFSELECTBYZONE: zone '{selector.ZoneName}' not found. (Names are case-insensitive.)\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYZONE", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed",
                });
                return;
            }

            // A zone that exists but has no members counts as Succeeded with zero selected.
            if (handleStrings.Count == 0)
            {
                ed.WriteMessage($"\nLEAFSELECTBYZONE: zone '{selector.ZoneName}' has no assigned panels.\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYZONE", new Dictionary<string, string>
                {
                    ["command_status"] = "Succeeded",
                    ["count_selected"] = "0",
                });
                return;
            }

            // 3) Convert handle strings back to ObjectIds via the shared
            //    HandleResolver. Composite "root:index" forms are collapsed to
            //    their root handle and deduped, since several composite panels
            //    share one root block; any that no longer resolve are skipped
            //    and counted as stale.
            var ids = new List<ObjectId>(handleStrings.Count);
            int staleCount = 0;
            // Root handles are compared ignoring case, so "1A:0" and "1a:1" count as one root and
            // that block is selected once.
            var seenRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (string hs in handleStrings)
                {
                    // Empty member strings are counted as stale instead of being passed to the
                    // resolver.
                    if (string.IsNullOrEmpty(hs))
                    {
                        staleCount++;
                        continue;
                    }

                    string rootHandleStr = hs;
                    if (HandleResolver.IsCompositeHandle(hs))
                    {
                        rootHandleStr = HandleResolver.GetRootHandle(hs);
                        // A repeated composite root is skipped without being counted as stale.
                        // Plain, non-composite handles are not deduplicated.
                        if (!seenRoots.Add(rootHandleStr)) continue;
                    }

                    ObjectId id;
                    // Any resolver exception is treated as one stale handle, so a single bad entry
                    // cannot abort the whole selection.
                    try
                    {
                        id = HandleResolver.GetObjectIdFromHandle(db, rootHandleStr);
                    }
                    catch
                    {
                        staleCount++;
                        continue;
                    }
                    // Unlike the frame-group command, this one also drops erased ids.
                    if (id.IsNull || !id.IsValid || id.IsErased)
                    {
                        staleCount++;
                        continue;
                    }
                    ids.Add(id);
                }
                tr.Commit();
            }

            // handleStrings.Count includes composite duplicates, so the reported number of listed
            // handles can be larger than the number of distinct blocks.
            if (ids.Count == 0)
            {
                ed.WriteMessage($"\nLEAFSELECTBYZONE: zone '{selector.ZoneName}' has {handleStrings.Count} listed handle(s) but none resolved to entities " + "(stale zone - re-run LEAFZONEASSIGNPANELS).\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYZONE", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed",
                });
                return;
            }

            ed.SetImpliedSelection(ids.ToArray());
            string staleNote = staleCount > 0 ? $" ({staleCount} stale handle{(staleCount == 1 ? "" : "s")} skipped)" : "";
            ed.WriteMessage($"\nLEAFSELECTBYZONE: selected {ids.Count} panel(s) " + $"in zone '{selector.ZoneName}'{staleNote}.\n");
            Test1.Telemetry.Telemetry.TrackEvent("LEAFSELECTBYZONE", new Dictionary<string, string>
            {
                ["command_status"] = "Succeeded",
                ["count_selected"] = ids.Count.ToString(),
            });
        }
    }
}
