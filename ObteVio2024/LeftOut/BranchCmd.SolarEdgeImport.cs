/*
 * Regroups the selected panel groups so that their count matches the number of grids read from a
 * SolarEdge PDF before the import goes on. A first transaction checks the model space for other
 * panel-group blocks, refuses when any selected panel is already strung, and resolves every
 * selected panel to compute candidate gaps. Each candidate gap is then tried in its own
 * transaction: the old groups are deleted and the panels are regrouped without prompts. Only when
 * the group count equals the grid count are the rebuilt groups saved, read back and handed to the
 * caller through the ref parameter. Offset settings are restored whenever no attempt commits.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Palette.Steps;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WinApp = System.Windows.Forms.Application;
using System.Linq.Expressions;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Returns true when regrouping succeeded or was skipped, and false after writing a refusal
        /// message; groups changes only after a committed rebuild.
        /// </summary>
        private bool TryRegroupForSolarEdgeImport(ref List<PanelGroupData> groups, int gridCount)
        {
            // Snapshot of the settings that regrouping changes; the finally blocks put them back
            // unless a rebuild commits.
            double originalOffset = mDrawingProperties.Default.BranchMaxOffset;
            double? originalOffsetOverride = BranchMaxOffsetOverride;
            int originalTarget = mDrawingProperties.Default.PanelGroupNumber;
            bool committed = false;
            try
            {
                int originalCount = groups.Count;
                // The selected group blocks are skipped in the scan below, so only blocks outside
                // the selection are judged.
                var groupIds = new HashSet<ObjectId>(groups.Select(g => g.blockObjectId));
                var locations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var panels = new List<Panel>();
                double columnDimension, rowDimension;
                IReadOnlyList<double> candidateGaps;
                int lowestAttemptedCount;

                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(mDb), OpenMode.ForRead);
                    bool hasLeafGroups = false;
                    var strayBlocks = new List<string>();
                    foreach (ObjectId id in modelSpace)
                    {
                        if (!id.IsValid || id.IsErased) continue;
                        var block = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (block == null || groupIds.Contains(id)) continue;
                        // Any block outside the selection that carries the leaf panel group
                        // xrecord makes the method return true at once, with groups unchanged.
                        // Otherwise, a block on the panel group layer is recorded as stray by its
                        // upper-case handle.
                        if (HasLeafPanelGroupXRecord(tr, block)) hasLeafGroups = true;
                        else if (!string.IsNullOrEmpty(mSettings.PanelGroupLayer) &&
                            string.Equals(block.Layer, mSettings.PanelGroupLayer, StringComparison.OrdinalIgnoreCase))
                            strayBlocks.Add(id.Handle.ToString().ToUpperInvariant());
                    }
                    if (hasLeafGroups) return true;
                    // Any stray block refuses the import before anything in the drawing is
                    // changed.
                    if (strayBlocks.Count > 0)
                    {
                        mWriter.WriteMessage("\n" + ObteVio.Palette.Steps.SolarEdgeImportGate.GetStrayBlocksRefusal(strayBlocks));
                        return false;
                    }
                    foreach (var group in groups)
                    {
                        // The case-insensitive set keeps a handle once even if it appears in both
                        // lists or in two groups; these handles drive the regrouping later.
                        locations.UnionWith(group.panelGroupJson.PanelHandlesList);
                        if (group.panelGroupJson.AddedPanelHandlesList != null)
                            locations.UnionWith(group.panelGroupJson.AddedPanelHandlesList);
                    }
                    var strungPanels = GetPanelToStringMap(tr);
                    // Refuses when any panel is already on a string, either by its upper-cased
                    // handle in the string map or by a stored assignment with a positive string
                    // number.
                    if (locations.Any(h => strungPanels.ContainsKey(h.ToUpperInvariant())) ||
                        groups.Any(g => g.panelGroupJson.PanelAssignments != null &&
                            g.panelGroupJson.PanelAssignments.Values.Any(a => a != null && a.StringNumber > 0)))
                    {
                        mWriter.WriteMessage($"\nSolarEdge import stopped: the PDF has {gridCount} grids but {originalCount} panel groups are selected. Clear the existing strings first. Nothing was imported.");
                        return false;
                    }

                    var unpickedGroups = new Dictionary<string, Dictionary<string, Rectangle>>(StringComparer.OrdinalIgnoreCase);
                    var loadedLocations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var group in groups)
                        foreach (string location in group.panelGroupJson.PanelHandlesList.Concat(group.panelGroupJson.AddedPanelHandlesList ?? new List<string>()))
                        {
                            // Each panel is resolved once; composite handles share the
                            // unpickedGroups dictionary across calls.
                            if (!loadedLocations.Add(location)) continue;
                            Panel panel = HandleResolver.IsCompositeHandle(location)
                                ? ResolveCompositePanel(tr, location, group, unpickedGroups)
                                : CreatePanelForSearch(tr, location, group);
                            // An unreadable panel throws, and the outer catch turns that into a
                            // refusal message.
                            if (panel == null) throw new InvalidOperationException($"Panel {location} could not be read for regrouping.");
                            if (panel.mPanelDef == null) panel.mPanelDef = group.panelDef;
                            panels.Add(panel);
                        }
                    tr.Commit();
                }

                // Panel dimensions come from the first group's definition and are applied to every
                // panel when computing the gaps that can yield gridCount groups.
                var panelDefinition = groups[0].panelDef;
                columnDimension = panelDefinition.ColumnDimension(mInstallationDesign);
                rowDimension = panelDefinition.RowDimension(mInstallationDesign);
                candidateGaps = PanelGroupGapCandidates.ForGroupCount(BuildPanelInfosForGap(panels, columnDimension, rowDimension), columnDimension, rowDimension, gridCount, 8);
                if (candidateGaps.Count == 0)
                {
                    mWriter.WriteMessage($"\nSolarEdge import stopped: the PDF has {gridCount} grids and no panel gap produces {gridCount} groups ({originalCount} groups selected). Nothing was imported.");
                    return false;
                }

                lowestAttemptedCount = 0;
                // Gaps are tried in order until one gives exactly gridCount groups. Example: with
                // gridCount 3, a gap giving 4 groups logs a message and moves on; its transaction
                // is disposed without Commit, which aborts it.
                foreach (double offset in candidateGaps)
                {
                    try
                    {
                        using (var tr = mDb.TransactionManager.StartTransaction())
                        {
                            mDrawingProperties.Default.BranchMaxOffset = offset;
                            BranchMaxOffsetOverride = offset;
                            // Element 1 of the result is compared with the original count as text;
                            // a mismatch throws and ends all attempts.
                            if (DeleteAllPanelGroups()[1] != originalCount.ToString()) throw new InvalidOperationException("Not all selected panel groups could be deleted.");
                            mGroupLayer = GetLayer(mDb, mSettings.PanelGroupLayer, 3);
                            mDisplayProgress = false;
                            int regroupedCount;
                            var regroupPrompt = mPrompt;
                            try
                            {
                                // NullUserPrompt stands in during regrouping so no user input is
                                // requested; the finally restores the prompt even if grouping
                                // throws.
                                mPrompt = new NullUserPrompt { Db = mDb };
                                SelectAndGroupPanelsFromHandles(locations.ToList());
                                regroupedCount = BranchCmdCore.FlattenAngleGroupedListDeterministic(mPanelsAngleGroupedDictionaryList).Count;
                            }
                            finally
                            {
                                mPrompt = regroupPrompt;
                            }
                            if (regroupedCount != gridCount)
                            {
                                // Holds the count from the most recent gap that missed, for the
                                // final error message.
                                lowestAttemptedCount = regroupedCount;
                                mWriter.WriteMessage($"\nGap {offset:F0} gave {regroupedCount} groups; trying the next gap.");
                                // continue still runs the inner finally, which resets the settings
                                // before the next gap sets them again.
                                continue;
                            }
                            var rebuiltHandles = BuildAndSaveGroupsForZone(null);
                            var rebuiltGroups = new List<PanelGroupData>();
                            foreach (string handle in rebuiltHandles)
                            {
                                PanelGroupData group = ReadBlockGroupData(tr, HandleResolver.GetObjectIdFromHandle(mDb, handle));
                                // Only groups with matrix, panel group data and definition all
                                // present are kept; too few throws before Commit.
                                if (group?.matrixJson != null && group.panelGroupJson != null && group.panelDef != null) rebuiltGroups.Add(group);
                            }
                            if (rebuiltGroups.Count != gridCount) throw new InvalidOperationException($"The PDF has {gridCount} grids but {rebuiltGroups.Count} rebuilt groups could be read.");
                            tr.Commit();
                            // The ref parameter is replaced only after Commit, so the caller never
                            // receives a partial rebuild.
                            groups = rebuiltGroups;
                            committed = true;
                        }
                    }
                    finally
                    {
                        // Runs after every failed attempt, including exceptions, so the settings
                        // are back at their original values before the outer catch reports.
                        if (!committed)
                        {
                            mDrawingProperties.Default.BranchMaxOffset = originalOffset;
                            BranchMaxOffsetOverride = originalOffsetOverride;
                            mDrawingProperties.Default.PanelGroupNumber = originalTarget;
                        }
                    }
                    // Reached only after a commit; it persists the winning gap as BranchMaxOffset.
                    mDrawingProperties.Save();
                    mWriter.WriteMessage($"\nSolarEdge import: regrouped {originalCount} panel groups into {gridCount} at gap {offset:F0} to match the PDF's {gridCount} grids.");
                    return true;
                }
                // Reached when every candidate gap missed gridCount.
                throw new InvalidOperationException($"The PDF has {gridCount} grids but regrouping produced {lowestAttemptedCount} groups.");
            }
            catch (Exception ex)
            {
                // Line breaks in the exception text are replaced with spaces so the message stays
                // on one command line.
                mWriter.WriteMessage("\nSolarEdge import stopped: " + ex.Message.Replace('\r', ' ').Replace('\n', ' ') + " Nothing was imported.");
                return false;
            }
            finally
            {
                // The override is reset even on success, while the saved BranchMaxOffset keeps the
                // winning gap.
                BranchMaxOffsetOverride = originalOffsetOverride;
                if (!committed)
                {
                    mDrawingProperties.Default.BranchMaxOffset = originalOffset;
                    mDrawingProperties.Default.PanelGroupNumber = originalTarget;
                }
            }
        }
    }
}
