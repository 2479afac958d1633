/*
 * Turns a selection of block references and polylines into a flat list of panel polyline ids in
 * model space. It explodes blocks level by level, then keeps only the most common area group. The
 * same part of BranchCmd also does three other jobs. It tracks determinate progress through the
 * mDeterminateProgress* fields, which StartDeterminateProgress and CloseDeterminateProgress set;
 * the progress and cancel overrides act only while that flag is set. It reads the string length
 * into mPanelsInSequence, which the string-length resolver uses as its last fallback. WriteJson
 * builds the panel matrix JSON from mPanelArray.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.EditorInput.Core;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Core;
using Test1.Extensions;
using Test1.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using static Test1.Commands.CommandsCore;
using static Test1.SqlControllerTables;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Returns polyline ids built from the selection. Selected polylines are kept as they are,
        /// and each selected block is exploded into modelSpace by ExplodeBlocksRecursively.
        /// modelSpace must be open for write, because the exploded and converted entities are
        /// appended to it.
        /// </summary>
        private List<ObjectId> ExplodeAllBlocksToPanelLevel(Transaction tr, IList<ObjectId> selSet, BlockTableRecord modelSpace)
        {
            var panelPolylines = new List<ObjectId>();
            var blocksToExplode = new List<ObjectId>();
            
            // First, separate blocks from polylines
            foreach (ObjectId objId in selSet)
            {
                // A non-entity comes back as null here, matches neither test and is ignored.
                Entity ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                
                if (ent is BlockReference)
                {
                    blocksToExplode.Add(objId);
                }
                else if (ent is Polyline || ent is Polyline3d)
                {
                    panelPolylines.Add(objId);
                }
            }

            // With no blocks, the selected polylines are returned unfiltered, Polyline3d included,
            // and no area filter applies.
            if (blocksToExplode.Count == 0)
            {
                mWriter.WriteMessage($"\nNo blocks to explode - using {panelPolylines.Count} selected polylines directly");
                return panelPolylines;
            }

            mWriter.WriteMessage($"\nExploding {blocksToExplode.Count} nested blocks to panel level...");

            // Explode each block recursively until we get polylines
            foreach (ObjectId blockId in blocksToExplode)
            {
                // Each top-level block starts at nesting level 0, so its log lines have no indent.
                var extractedPolylines = ExplodeBlocksRecursively(tr, blockId, modelSpace, 0);
                mWriter.WriteMessage($"\n  Got {extractedPolylines.Count} panel polylines from this block");
                panelPolylines.AddRange(extractedPolylines);
            }

            // Filter exploded results to keep only polylines with uniform area
            var polylineGroups = panelPolylines
                .Select(id => tr.GetObject(id, OpenMode.ForRead) as Polyline)
                .Where(pl => pl != null)
                .GroupBy(pl => Math.Round(pl.Area, 0))
                .OrderByDescending(g => g.Count())
                .ToList();
            
            // Groups by area rounded to whole units, largest group first. For example, ten
            // polylines of area 24.4 and two of 100.2 give keys 24 and 100, and the group of ten
            // wins. Equal counts keep the order in which each area first appeared. Polyline3d ids
            // become null under the Polyline cast and drop out of every group. An empty group
            // list, where there were no 2D polylines, leaves the list unchanged.
            if (polylineGroups.Count > 0)
            {
                var dominantArea = polylineGroups[0].Key;
                var dominantPolylines = polylineGroups[0].ToList();
                // This count includes any Polyline3d ids dropped by the cast, not only polylines
                // with other areas.
                var discardedCount = panelPolylines.Count - dominantPolylines.Count;
                if (discardedCount > 0)
                {
                    mWriter.WriteMessage($"\nFiltering exploded results - keeping {dominantPolylines.Count} polylines with area ~{dominantArea:F0}");
                    // Filtered polylines only leave the returned list; they stay in the drawing.
                    mWriter.WriteMessage($"\nFiltered out {discardedCount} non-panel polylines (not deleted)");
                }
                panelPolylines = dominantPolylines.Select(pl => pl.ObjectId).ToList();
            }

            mWriter.WriteMessage($"\nFound {panelPolylines.Count} panels after processing");
            return panelPolylines;
        }

        /// <summary>
        /// Explodes one reference into modelSpace and returns the ids of the kept polylines. If the
        /// block definition contains any block reference, its polylines count as containers and are
        /// erased. Polylines from a block with no nested references are kept. Nested references are
        /// exploded by recursion, and any other entity is erased. On an exception the message is
        /// logged and the ids gathered so far are returned.
        /// </summary>
        private List<ObjectId> ExplodeBlocksRecursively(Transaction tr, ObjectId blockId, BlockTableRecord modelSpace,
            int nestingLevel = 0)
        {
            var panelPolylines = new List<ObjectId>();
            
            try
            {
                // Opened for write because the reference is erased after its contents are placed
                // in model space.
                BlockReference blockRef = tr.GetObject(blockId, OpenMode.ForWrite) as BlockReference;
                if (blockRef == null)
                    return panelPolylines;

                // Two spaces per level, so level 2 indents log lines by four spaces.
                var indent = new string(' ', nestingLevel * 2);
                mWriter.WriteMessage($"\n{indent}Exploding block: {blockRef.Name} (Handle: {blockRef.Handle})");

                // Check if block contains nested blocks
                BlockTableRecord btr = tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                // Scans the definition, not the exploded copies. Only hasNestedBlocks steers the
                // decisions below; the counts only feed the log.
                bool hasNestedBlocks = false;
                
                int polylineCount = 0;
                int nestedBlockCount = 0;
                foreach (ObjectId objId in btr)
                {
                    Entity ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                    if (ent is BlockReference)
                    {
                        hasNestedBlocks = true;
                        nestedBlockCount++;
                    }
                    else if (ent is Polyline || ent is Polyline3d)
                    {
                        polylineCount++;
                    }
                }
                
                mWriter.WriteMessage($"\n{indent}  Contains: {nestedBlockCount} nested blocks, {polylineCount} polylines");
                mWriter.WriteMessage($"\n{indent}  Has nested blocks: {hasNestedBlocks}");

                // Explode the block into a collection of entities
                DBObjectCollection explodedObjects = new DBObjectCollection();
                // Explode fills the collection with new entities that are not yet in the database;
                // the loop below adds each one.
                blockRef.Explode(explodedObjects);
                
                mWriter.WriteMessage($"\n{indent}  Exploded into {explodedObjects.Count} objects");

                int keptCount = 0;
                int erasedCount = 0;

                foreach (DBObject explodedObj in explodedObjects)
                {
                    var explodedEntity = explodedObj as Entity;
                    if (explodedEntity == null) continue;

                    // Appending first gives the entity an id, which the recursive call needs to
                    // reopen it through the transaction.
                    ObjectId newObjId = modelSpace.AppendEntity(explodedEntity);
                    tr.AddNewlyCreatedDBObject(explodedEntity, true);

                    if (explodedEntity is BlockReference)
                    {
                        // Recursively explode nested blocks
                        mWriter.WriteMessage($"\n{indent}    Found nested block, recursing...");
                        // The recursive call erases this nested reference itself at its end.
                        var nestedPolylines = ExplodeBlocksRecursively(tr, newObjId, modelSpace, nestingLevel + 1);
                        panelPolylines.AddRange(nestedPolylines);
                        
                        // Clean up the block reference
                        if (!explodedEntity.IsErased)
                        {
                            explodedEntity.UpgradeOpen();
                            explodedEntity.Erase();
                        }
                    }
                    else if ((explodedEntity is Polyline || explodedEntity is Polyline3d) && hasNestedBlocks)
                    {
                        // ERASE container polylines that had nested blocks!
                        double area = 0;
                        var poly2d = explodedEntity as Polyline;
                        if (poly2d != null)
                        {
                            area = poly2d.Area;
                        }
                        else if (explodedEntity is Polyline3d)
                        {
                            // A Polyline3d has no Area here, so 0 is only a log value.
                            area = 0; // 3D polylines don't have Area
                        }
                        
                        mWriter.WriteMessage($"\n{indent}    ERASING container polyline (Area: {area:F2})");
                        explodedEntity.UpgradeOpen();
                        explodedEntity.Erase();
                        // erasedCount counts container polylines only, not the other entities
                        // erased below.
                        erasedCount++;
                    }
                    else if ((explodedEntity is Polyline || explodedEntity is Polyline3d) && !hasNestedBlocks)
                    {
                        // Keep polylines from blocks without nested blocks, but convert 3D to 2D
                        double area = 0;
                        string handle = "";
                        
                        // A 2D polyline keeps its exploded id. A 3D one is replaced by a converted
                        // 2D copy so that the area grouping in ExplodeAllBlocksToPanelLevel can
                        // read its Area.
                        var poly2d = explodedEntity as Polyline;
                        if (poly2d != null)
                        {
                            area = poly2d.Area;
                            handle = poly2d.Handle.ToString();
                        }
                        else if (explodedEntity is Polyline3d poly3d)
                        {
                            // Convert Polyline3d to standard 2D Polyline for consistent processing
                            var convertedPoly = AcadCommandBaseCore.ConvertPolyline3dTo2d(tr, poly3d);
                            // If conversion returns null, control falls through and the Polyline3d
                            // id itself is kept. The top-level area filter later drops it, because
                            // it casts to Polyline.
                            if (convertedPoly != null)
                            {
                                area = convertedPoly.Area;
                                // Append the new 2D polyline to model space instead of the 3D one
                                var convertedObjId = modelSpace.AppendEntity(convertedPoly);
                                tr.AddNewlyCreatedDBObject(convertedPoly, true);
                                handle = convertedPoly.Handle.ToString();
                                panelPolylines.Add(convertedObjId); // Use the converted object ID
                                keptCount++;
                                
                                // Clean up the original 3D polyline
                                explodedEntity.UpgradeOpen();
                                explodedEntity.Erase();
                                mWriter.WriteMessage($"\n{indent}    KEEPING panel polyline3d->polyline (Area: {area:F2}, Handle: {handle})");
                                // Skips the shared add below so the erased 3D id is not returned
                                // as well.
                                continue; // Skip the general panelPolylines.Add(newObjId) below
                            }
                        }
                        mWriter.WriteMessage($"\n{indent}    KEEPING panel polyline (Area: {area:F2}, Handle: {handle})");
                        panelPolylines.Add(newObjId);
                        keptCount++;
                    }
                    else
                    {
                        // Erase non-polyline objects
                        explodedEntity.UpgradeOpen();
                        // Lines, text and any other non-polyline entities from the block are
                        // removed rather than left in model space.
                        explodedEntity.Erase();
                    }
                }
                
                mWriter.WriteMessage($"\n{indent}  Result: Kept {keptCount} polylines, Erased {erasedCount} container polylines");

                // Erase the block reference after explosion
                blockRef.Erase();
            }
            catch (System.Exception ex)
            {
                mWriter.WriteMessage("\nException exploding block: " + ex.Message);
                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.ExplodeBlockToDrawing");
            }

            return panelPolylines;
        }

        /// <summary>
        /// Clamps the total to zero or more and resets the counter. Setting the flag switches on
        /// the progress and cancel overrides below.
        /// </summary>
        private void StartDeterminateProgress(string phase, int total)
        {
            ProgressHelper.ShowDeterminate("CreatePanelGroups", phase, total, true);
            mDeterminateProgressActive = true;
            mDeterminateProgressCount = 0;
            mDeterminateProgressTotal = Math.Max(0, total);
        }

        private void CloseDeterminateProgress()
        {
            // Safe to call when no progress is showing; the calls after it run only once per
            // start.
            if (!mDeterminateProgressActive) return;
            ProgressHelper.Close();
            mDeterminateProgressActive = false;
            mDeterminateProgressCount = 0;
            mDeterminateProgressTotal = 0;
        }

        protected override bool HasCancelled()
        {
            // Cancellation is only seen while determinate progress is active.
            return mDeterminateProgressActive && ProgressHelper.CancelRequested;
        }

        protected override void ProgressRestart(long total, string label)
        {
            if (!mDeterminateProgressActive) return;
            mDeterminateProgressCount = 0;
            // Clamps the long total into int range before the cast so it cannot wrap;
            // 5,000,000,000 becomes int.MaxValue and a negative total becomes 0.
            mDeterminateProgressTotal = (int)Math.Min(int.MaxValue, Math.Max(0L, total));
            ProgressHelper.RestartDeterminate(label, mDeterminateProgressTotal, null);
        }

        protected override void ProgressUpdate(int inc = 1)
        {
            if (!mDeterminateProgressActive) return;
            mDeterminateProgressCount += inc;
            int t = mDeterminateProgressTotal;
            // Throttles the display to about 200 updates. A total of 1000 gives step 5, so counts
            // 5, 10, 15… are shown. A total under 400 gives step 1, so every call is shown. Once
            // the count reaches the total it is always shown.
            int step = Math.Max(1, t / 200);
            if (mDeterminateProgressCount % step != 0 && mDeterminateProgressCount < t)
            {
                return;
            }

            // The text caps the shown count at the total, even if increments overshoot it.
            ProgressHelper.UpdateProgress($"{Math.Min(mDeterminateProgressCount, t)} of {t} complete.", mDeterminateProgressCount, t);
        }

        protected override void PumpUi()
        {
            // Lets AutoCAD process pending UI messages during long loops.
            AutoCadUiPump.Pump();
        }


        /// <summary>
        /// Sets mPanelsInSequence and returns false when the prompt is cancelled or fails. With
        /// skipPrompt it returns false when the value is not positive. The drawing default is first
        /// overwritten with the settings value, so skipPrompt reads back
        /// mSettings.NumPanelsInSequence.
        /// </summary>
        bool GetStringLength(bool skipPrompt = false)
        {
            mDrawingProperties.Default.PanelsInSequence = mSettings.NumPanelsInSequence;

            // When skipPrompt is true (early string length prompt already done), just use the stored value
            if (skipPrompt)
            {
                mPanelsInSequence = mDrawingProperties.Default.PanelsInSequence;
                return mPanelsInSequence > 0;
            }

            IntegerPromptOptions Popt = new IntegerPromptOptions { Message = "\nEnter Desired String Number" };
            Popt.AllowNegative = false;
            Popt.AllowNone = true;
            mDrawingProperties.Default.PanelsInSequence = mSettings.NumPanelsInSequence;

            // Pressing Enter accepts this default, which returns status None.
            Popt.DefaultValue = mDrawingProperties.Default.PanelsInSequence;
            Popt.UseDefaultValue = true;
            IntegerPromptResult intRes = mPrompt.GetInteger(Popt);
            // An entered value is stored in both the drawing properties and the user settings, and
            // both are saved.
            if (intRes.Status == PromptResultStatus.OK)
            {
                mPanelsInSequence = intRes.Value;
      
                mDrawingProperties.Default.PanelsInSequence = mPanelsInSequence;
                mDrawingProperties.Save();

                mSettings.NumPanelsInSequence = mPanelsInSequence;
                mSettings.Save();

            }
            else if (intRes.Status == PromptResultStatus.None)
            {
                mPanelsInSequence = mDrawingProperties.Default.PanelsInSequence;
            }
            else //esc
            {
                // Any status other than OK or None, such as Escape, ends without changing
                // mPanelsInSequence.
                return false;
            }

            return true;
        }

        /// <summary>Resolved string length for logic (electrical design / stringing) — see PanelGroupStringLengthResolver.</summary>
        private int ResolveGroupStringLength(PanelGroupData pgdata) =>
            ResolveGroupStringLength(pgdata, pgdata?.panelGroupJson?.ElectricalZoneName);

        /// <summary>
        /// Same resolution as the method below, without the source of the value.
        /// </summary>
        private int ResolveGroupStringLength(PanelGroupData pgdata, string zoneName) =>
            ResolveGroupStringLengthWithSource(pgdata, zoneName).length;

        private (int length, PanelGroupStringLengthSource source) ResolveGroupStringLengthWithSource(
            PanelGroupData pgdata, string zoneName)
        {
            // Uses the user setting, or mPanelsInSequence when that setting is zero or less. The
            // zone lookup yields 0 when drawing properties are missing. A null group passes 0
            // module slots. Tracker inference is turned off for "Roof" installations.
            var fallback = mSettings.NumPanelsInSequence;
            if (fallback <= 0) fallback = mPanelsInSequence;
            return PanelGroupStringLengthResolver.ResolveWithSource(
                pgdata?.panelGroupJson?.ModuleSlots ?? 0,
                zoneName,
                z => mDrawingProperties?.Default?.GetPanelsInSequenceForZone(z) ?? 0,
                fallback,
                allowTrackerInference: mInstallationDesign != "Roof");
        }

        void WriteJson()
        {
            // DWGNAME is the AutoCAD system variable holding the current drawing's file name.
            string name = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DWGNAME") as string;
            mMatrixJsonInput = new MatrixJson() { Dwgname = name };

            // Walks the whole mRowCount × mColumnCount grid. It writes code 1 with the panel
            // handle, or code 0 with an empty id for an empty cell, and counts filled cells in i.
            // A 2×3 grid with one empty cell gives six entries and i = 5.
            int i = 0;
            for (int row = 0; row < mRowCount; row++)
            {
                PanelRowJson panelRowJson = new PanelRowJson();
                for (int column = 0; column < mColumnCount; column++)
                {
                    PanelJson panelJson = new PanelJson();

                    Panel panel = mPanelArray[row, column];
                    panelJson.Code = (panel != null) ? 1 : 0;
                    panelJson.Id = (panel != null) ? panel.mHandle : "";
                    panelRowJson.Panels.Add(panelJson);

                    if (panel != null)
                    {
                        i++;
                    }
                }
                mMatrixJsonInput.Rows.Add(panelRowJson);
            }
            // Reads pairs at res[0] and res[1], so the calculator's result must hold at least two
            // entries of two values each, or the indexing throws.
            var res = BranchCmdCore.StringComboCalculator.StringComboFunc(mSettings.NumPanelsInSequence, i);
            // Adjacent: pick best (sequences + dimensions)
            int panels1Adj, panels2Adj;
            // Other: pick best (dimensions only)
            int panels1Other, panels2Other;

            panels1Adj = res[0][0];
            panels2Adj = res[0][1];
            panels1Other = res[1][0];
            panels2Other = res[1][1];

            // The order is fixed: plus adjustment first, then minus.
            mMatrixJsonInput.Modify = new List<int> { mModifyPlus, mModifyMinus };

            // Sequences starts as an empty list.
            mMatrixJsonInput.Sequences = new List<int>();
        }
    }
}
