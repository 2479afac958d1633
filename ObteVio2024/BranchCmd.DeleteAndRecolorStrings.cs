// Members that only 009's copy of BranchCmd has, copied from ObteVio2024/LeftOut/BranchCmd.InverterSizing.cs (010's copy is the one built).
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Diagnostics;
using ObteVio.Guardrails.Guards;
using ObteVio.Guardrails.Core;
using ObteVio.Guardrails.UI;
using ObteVio.Optimization;
using ObteVio.Optimization.Cloud;
using ObteVio.Panels;
using Newtonsoft.Json;
using Stringer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Test1.Telemetry;

namespace ObteVio
{
    public partial class BranchCmd
    {
        /// <summary>
        /// Erases each string from GetStrings(false), meaning its polyline, start block, end block
        /// and circuit MText, all in one transaction. It then erases entities on the Optimizers
        /// layer whose LEAF XData names one of the erased polylines. If anything throws, the whole
        /// transaction is aborted and nothing is erased. In that case anyDeleted stays false, so
        /// the orphan warning at the end cannot appear.
        /// </summary>
        public void StringDelete()
        {
            var strings = GetStrings(false);
            if (strings.Count > 0)
            {
                // Counts Optimizers-layer entities that were left in place because none of their
                // linked handles matched an erased polyline. This includes entities whose XData
                // did not give any handles.
                int unmatchedOptimizers = 0;
                bool anyDeleted = false;
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // Handles of the polylines erased in this run, matched without regard to
                        // case. The optimizer scan uses them as link targets, and whether the set
                        // is empty decides anyDeleted.
                        var deletedPolylineHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (Cable cable in strings)
                        {
                            ObjectId oid = cable.mPolylineObjectId;
                            ObjectId oidFrom = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, cable.mCableData.mFromHandle);
                            ObjectId oidTo = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, cable.mCableData.mToHandle);
                            ObjectId oidText = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, cable.mCableData.mCircuitTextHandle);

                            // A string is erased only when all four of its parts resolve to live
                            // objects. Otherwise the message shows True or False for each part and
                            // the string is left untouched, so it is never half-deleted.
                            if (oid.IsNull || oid.IsErased ||
                                oidFrom.IsNull || oidFrom.IsErased ||
                                oidTo.IsNull || oidTo.IsErased ||
                                oidText.IsNull || oidText.IsErased)
                            {
                                mWriter.WriteMessage($"\nSkipping cable with invalid/erased entities. " +
                                    $"Polyline: {!oid.IsNull && !oid.IsErased}, " +
                                    $"From: {!oidFrom.IsNull && !oidFrom.IsErased}, " +
                                    $"To: {!oidTo.IsNull && !oidTo.IsErased}, " +
                                    $"Text: {!oidText.IsNull && !oidText.IsErased}");
                                continue;
                            }

                            // All four parts are opened for write before the type check. If any
                            // one is not the expected type, none of them is erased and only the
                            // handle is reported.
                            Polyline polyline = tr.GetObject(oid, OpenMode.ForWrite) as Polyline;
                            BlockReference blockBegin = tr.GetObject(oidFrom, OpenMode.ForWrite) as BlockReference;
                            BlockReference blockEnd = tr.GetObject(oidTo, OpenMode.ForWrite) as BlockReference;
                            MText mtext = tr.GetObject(oidText, OpenMode.ForWrite) as MText;

                            if (polyline != null && blockBegin != null && blockEnd != null && mtext != null)
                            {
                                polyline.Erase();
                                // The handle's text form is recorded so that it can be compared
                                // with the handle tokens stored in optimizer XData.
                                deletedPolylineHandles.Add(oid.Handle.ToString());
                                blockBegin.Erase();
                                blockEnd.Erase();
                                mtext.Erase();
                            }
                            else
                            {
                                mWriter.WriteMessage($"\nFailed to cast entities to expected types for [{oid.Handle}]");
                            }
                        }

                        // Find and delete any optimizer symbols that were linked to the strings being deleted.
                        int erasedOptimizers = 0;
                        // Model space is scanned only after the strings have been erased. Erased
                        // entries are skipped by the IsErased checks.
                        BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                        BlockTableRecord modelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                        foreach (ObjectId id in modelSpace)
                        {
                            if (id.IsNull || !id.IsValid || id.IsErased) continue;
                            Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            // Only entities whose layer is named Optimizers are considered,
                            // compared without regard to case; everything else is ignored.
                            if (ent == null || ent.IsErased || !string.Equals(ent.Layer, "Optimizers", StringComparison.OrdinalIgnoreCase))
                                continue;
                            var linkedHandles = new List<string>();
                            using (ResultBuffer xdata = ent.GetXDataForApplication("LEAF"))
                            {
                                if (xdata != null)
                                {
                                    // The first value of the buffer is the application name. A
                                    // usable link is exactly three values: an ASCII string at
                                    // index 1 and a handle at index 2. Both are taken as candidate
                                    // polyline handles. Any other shape leaves the list empty.
                                    TypedValue[] values = xdata.AsArray();
                                    if (values.Length == 3 && values[1].TypeCode == (int)DxfCode.ExtendedDataAsciiString && values[2].TypeCode == (int)DxfCode.ExtendedDataHandle)
                                    {
                                        linkedHandles.Add(values[1].Value as string);
                                        linkedHandles.Add(values[2].Value?.ToString());
                                    }
                                }
                            }

                            // The XData token is uppercase from DBObject.Handle — compare
                            // case-insensitively or a lowercase-stored handle never matches (orphaned).
                            if (OptimizerStringLink.IsLinkedToAny(linkedHandles, deletedPolylineHandles))
                            {
                                // The entity is reopened for write with openErased false and
                                // forceOpenOnLockedLayer true, so an optimizer on a locked layer
                                // is still erased.
                                Entity erased = (Entity)tr.GetObject(id, OpenMode.ForWrite, false, true);
                                erased.Erase();
                                erasedOptimizers++;
                            }
                            else
                            {
                                unmatchedOptimizers++;
                            }
                        }
                        // anyDeleted is set only after Commit has returned. It is therefore true
                        // only when the erases were committed and at least one polyline was among
                        // them.
                        tr.Commit();
                        anyDeleted = deletedPolylineHandles.Count > 0;

                        if (erasedOptimizers > 0)
                            mWriter.WriteMessage($"\nErased {erasedOptimizers} optimizer symbol(s) with those strings.");
                    }
                    catch (System.Exception ex)
                    {
                        // The error summary is written and tracked, and Abort rolls back every
                        // erase made in this run, including optimizers already erased.
                        mWriter.WriteMessage(ErrorLogger.LogAndSummarize(ex, "BranchCmd.StringDelete"));
                        Telemetry.TrackException(ex, "BranchCmd.StringDelete");
                        tr.Abort();
                    }
                }

                // If strings were deleted, none remain, and objects on the Optimizers layer have no
                // string link, warn rather than silently leave orphaned optimizers behind.
                if (anyDeleted && unmatchedOptimizers > 0 && ObteVio.Palette.Steps.PaletteDrawingCounts.CountStringPolylines(mDb) == 0)
                    mWriter.WriteMessage($"\n{unmatchedOptimizers} object(s) on the Optimizers layer have no string link and were left in place.");
            }
        }

        // ---------------------------------------------------------------
        // Recolour existing strings by inverter
        // ---------------------------------------------------------------

        /// <summary>
        /// LEAFCOLORSTRINGS: recolour every string polyline by its inverter, using the same
        /// per-inverter-type colour family as fresh string creation, and (re)draw the in-block
        /// module overlay on each string.
        /// </summary>
        public void RecolorStringsByInverter()
        {
            // With no strings from GetStrings(true), it reports the configured string layer and
            // returns before any transaction is opened.
            var strings = GetStrings(true);
            if (strings.Count == 0)
            {
                mWriter.WriteMessage("\nLEAFCOLORSTRINGS: no strings found on layer " + mSettings.StringLayer + ".");
                return;
            }

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                try
                {
                    BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                    ObjectId overlayLayerId = AcadCommandBase.GetLayer(mDb, "LEAF-STRING-PANEL-OVERLAY", 7);
                    // All existing entities on the overlay layer are erased first, so running the
                    // command again replaces the overlays instead of stacking copies.
                    EraseExistingPanelRefOverlays(tr, ms, "LEAF-STRING-PANEL-OVERLAY");

                    // Maps an inverter number to its chosen colour index so each family is looked
                    // up once. Its size is reported as the inverter count, which leaves out
                    // unassigned strings because they are never cached.
                    var colorCache = new Dictionary<int, int>();
                    // Block handle to enumerated panels, case-insensitive. A block is enumerated
                    // once even when many strings reference its panels.
                    var panelRefCache = new Dictionary<string, PanelRefOverlayCacheEntry>(StringComparer.OrdinalIgnoreCase);
                    int recoloured = 0;
                    int overlayPanels = 0;
                    foreach (Cable cable in strings)
                    {
                        int inverter = cable.mInverterNumber;
                        int colorIndex;
                        // Strings with an inverter number of zero or less get colour index 7.
                        if (inverter <= 0)
                        {
                            colorIndex = 7;
                        }
                        else if (!colorCache.TryGetValue(inverter, out colorIndex))
                        {
                            // The colour is picked from the inverter's family at (inverter − 1)
                            // modulo the family length. For example, a four-entry family and
                            // inverter 6 give index 5 % 4 = 1, the second entry. A null or empty
                            // family gives 7.
                            int[] familyIndices = GetTypeColorArray(inverter);
                            colorIndex = (familyIndices != null && familyIndices.Length > 0)
                                ? familyIndices[(inverter - 1) % familyIndices.Length]
                                : 7;
                            colorCache[inverter] = colorIndex;
                        }

                        ObjectId polylineId = cable.mPolylineObjectId;
                        // Strings without a live polyline are skipped. They still count in the
                        // total shown in the summary but not in recoloured.
                        if (polylineId.IsNull || polylineId.IsErased) continue;
                        Polyline pline = tr.GetObject(polylineId, OpenMode.ForRead) as Polyline;
                        if (pline == null) continue;

                        // Only when StringEntities reports its entities found are they upgraded to
                        // write access and given the colour.
                        var entities = new StringEntities(mDb, tr, pline);
                        if (!entities.mEntitiesFound) continue;
                        entities.UpgradeOpen();
                        entities.ColorIndex(colorIndex);
                        recoloured++;

                        // Overlays come from the panel handles in the polyline's LEAF XData. A
                        // polyline without valid string XData is still recoloured but gets no
                        // overlay; the continue disposes the buffer and moves to the next string.
                        using (ResultBuffer rb = pline.GetXDataForApplication("LEAF"))
                        {
                            if (rb == null) continue;
                            CableXData cxd = new CableXData(rb);
                            if (!cxd.mValid || cxd.mWhich != AppConstants.String || cxd.mPanelHandles == null) continue;

                            foreach (string handle in cxd.mPanelHandles)
                            {
                                Point2d center;
                                double rowAngle;
                                double width;
                                double height;
                                // Panel handles that do not parse, or whose block or sub-index
                                // cannot be found, are skipped without a message.
                                if (!TryResolvePanelRefOverlay(tr, handle, panelRefCache, out center, out rowAngle, out width, out height))
                                    continue;

                                // Each overlay is put on the overlay layer in the string's colour
                                // and appended to model space. overlayPanels counts them for the
                                // summary.
                                var overlay = CreatePanelRefOverlay(center, rowAngle, width, height);
                                overlay.LayerId = overlayLayerId;
                                overlay.ColorIndex = colorIndex;
                                ms.AppendEntity(overlay);
                                tr.AddNewlyCreatedDBObject(overlay, true);
                                overlayPanels++;
                            }
                        }
                    }

                    mWriter.WriteMessage($"\nLEAFCOLORSTRINGS: recoloured {recoloured} of {strings.Count} strings across " +
                        $"{colorCache.Count} inverter(s); drew {overlayPanels} in-block module overlay(s).");
                    tr.Commit();
                }
                catch (System.Exception ex)
                {
                    mWriter.WriteMessage(ErrorLogger.LogAndSummarize(ex, "BranchCmd.RecolorStringsByInverter"));
                    Telemetry.TrackException(ex, "BranchCmd.RecolorStringsByInverter");
                    tr.Abort();
                }
            }
        }

        /// <summary>
        /// Matching ids are collected first and erased in a second pass, so model space is not
        /// modified while it is being enumerated. Layer names are compared without regard to case.
        /// </summary>
        private static void EraseExistingPanelRefOverlays(Transaction tr, BlockTableRecord modelSpace, string overlayLayer)
        {
            var toErase = new List<ObjectId>();
            foreach (ObjectId id in modelSpace)
            {
                Entity ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (ent != null && string.Equals(ent.Layer, overlayLayer, StringComparison.OrdinalIgnoreCase))
                    toErase.Add(id);
            }
            foreach (ObjectId id in toErase)
            {
                Entity ent = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                if (ent != null && !ent.IsErased) ent.Erase();
            }
        }

        /// <summary>
        /// A panel id is split into a block handle and a sub-index. The outputs are zeroed first,
        /// so a false return leaves them at zero.
        /// </summary>
        private bool TryResolvePanelRefOverlay(
            Transaction tr,
            string panelHandle,
            Dictionary<string, PanelRefOverlayCacheEntry> cache,
            out Point2d center,
            out double rowAngle,
            out double width,
            out double height)
        {
            center = new Point2d(0, 0);
            rowAngle = 0.0;
            width = 0.0;
            height = 0.0;

            if (!PanelRef.TryParsePanelId(panelHandle, out string blockHandle, out int subIndex))
                return false;

            PanelRefOverlayCacheEntry cached;
            // The first time a block handle is seen, its block reference's panels are enumerated
            // and the result is cached. The entry is stored even when it is empty, so a failed
            // block is not retried. When sub-indices repeat, the first panel is kept.
            if (!cache.TryGetValue(blockHandle, out cached))
            {
                cached = new PanelRefOverlayCacheEntry();
                try
                {
                    ObjectId blockId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, blockHandle);
                    BlockReference br = blockId == ObjectId.Null ? null : tr.GetObject(blockId, OpenMode.ForRead, false) as BlockReference;
                    PanelEnumerator.PanelEnumerationResult enumeration;
                    if (br != null && PanelEnumerator.TryEnumeratePanels(br, tr, out enumeration) &&
                        enumeration?.Panels != null)
                    {
                        foreach (PanelRef panel in enumeration.Panels)
                        {
                            if (!cached.PanelsBySubIndex.ContainsKey(panel.SubIndex))
                                cached.PanelsBySubIndex.Add(panel.SubIndex, panel);
                        }
                        cached.RowAngle = enumeration.RowAngleRad;
                        cached.Width = enumeration.WidthAlongRow;
                        cached.Height = enumeration.HeightAcrossRow;
                    }
                }
                catch
                {
                    // An exception part-way through empties the block's panel map, so every panel
                    // of that block then resolves to false.
                    cached.PanelsBySubIndex.Clear();
                }
                cache[blockHandle] = cached;
            }

            PanelRef found;
            // A sub-index that the block does not contain makes the lookup fail.
            if (!cached.PanelsBySubIndex.TryGetValue(subIndex, out found))
                return false;

            center = found.WorldPosition.as2d();
            rowAngle = cached.RowAngle;
            // When enumeration gave no positive size, the module dimensions are used, but never
            // less than 1.0. For example, width 0 with a module width of 0.5 gives 1.0.
            width = cached.Width > 0 ? cached.Width : Math.Max(1.0, mModuleDimsDU.Item1);
            height = cached.Height > 0 ? cached.Height : Math.Max(1.0, mModuleDimsDU.Item2);
            return true;
        }
    }
}
