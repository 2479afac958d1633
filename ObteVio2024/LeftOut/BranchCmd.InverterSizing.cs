/*
 * Confirms an inverter-sizing recommendation, resolves per-inverter type settings, and provides
 * the string editing commands that swap, delete, erase and recolour strings in the drawing.
 * Inverter type lookup is a two-step map, inverter number to type key to config, read from
 * mDrawingProperties; the colour, key and voltage-warning helpers all build on it. The editing
 * commands share mDb, mWriter and mPrompt, and each one does its drawing changes inside a single
 * transaction that is committed only on success and aborted on any exception. Recolouring first
 * clears old overlays and then redraws them, caching colours per inverter and panel geometry per
 * block.
 */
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
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Shows a modal summary of the recommendation that has a single confirming button. It
        /// returns true only when that button (or Enter) closes the dialog. Closing the window any
        /// other way returns false.
        /// </summary>
        private bool ConfirmL2InverterSizing(InverterSizingRecommendation recommendation)
        {
            // A missing recommendation does not block placement, so the caller proceeds without
            // any prompt.
            if (recommendation == null) return true;
            string mix = recommendation.HasMixedStringLengths ? "mixed 14-/18-string" : "uniform";
            string dcSize = FormatDcMw(recommendation.TotalDcKw);
            // Uses invariant culture so separators do not change with the user's locale. {5:N0}
            // adds thousands grouping to the string count, and {7:F2} gives the ratio two
            // decimals. When no inverter is set, the text says "catalog".
            string message = string.Format(
                CultureInfo.InvariantCulture,
                "Sizing {0} {1} central inverters for {2} DC across {3} trackers ({4}).\n\n{5:N0} strings total, about {6} strings per inverter. DC/AC ratio: {7:F2}.",
                recommendation.InverterCount,
                recommendation.Inverter?.DisplayName ?? "catalog",
                dcSize,
                recommendation.TrackerCount,
                mix,
                recommendation.TotalStrings,
                recommendation.AverageStringsPerInverter,
                recommendation.ActualDcAcRatio);
            // The using blocks dispose the form and both controls once ShowDialog returns.
            using (var dialog = new Form())
            using (var messageLabel = new Label())
            using (var okButton = new Button())
            {
                dialog.Text = "Place inverters";
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterScreen;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ClientSize = new System.Drawing.Size(520, 170);
                dialog.ShowInTaskbar = false;

                messageLabel.Text = message;
                messageLabel.Location = new System.Drawing.Point(18, 18);
                messageLabel.Size = new System.Drawing.Size(484, 92);
                messageLabel.Font = new System.Drawing.Font("Segoe UI", 9.5F);
                messageLabel.ForeColor = System.Drawing.Color.FromArgb(30, 30, 30);
                dialog.Controls.Add(messageLabel);

                okButton.Text = "Place inverters";
                okButton.Size = new System.Drawing.Size(130, 32);
                okButton.Location = new System.Drawing.Point(372, 122);
                okButton.DialogResult = DialogResult.OK;
                okButton.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
                dialog.Controls.Add(okButton);
                // Making the OK button the AcceptButton lets Enter confirm the dialog.
                dialog.AcceptButton = okButton;

                return dialog.ShowDialog() == DialogResult.OK;
            }
        }

        /// <summary>
        /// Converts kW to MW. At 100 MW and above it shows no decimals, and below that it shows
        /// one. For example, 45,300 kW gives "45.3 MW" and 125,400 kW gives "125 MW". 99,960 kW is
        /// 99.96, which is below the threshold, so it rounds to "100.0 MW".
        /// </summary>
        private static string FormatDcMw(double totalDcKw)
        {
            double megawatts = totalDcKw / 1000.0;
            return megawatts >= 100.0
                ? megawatts.ToString("0", CultureInfo.InvariantCulture) + " MW"
                : megawatts.ToString("0.0", CultureInfo.InvariantCulture) + " MW";
        }

        /// <summary>
        /// Pattern placement is a fallback only when all of these hold: placing as L2, not a demo,
        /// the UseL2Collectors setting is on, and the installation design is not the roof design
        /// (compared without regard to case).
        /// </summary>
        private bool ShouldUsePatternFallbackAfterCloud(bool placeAsL2, bool demo)
        {
            return placeAsL2
                && !demo
                && Properties.Settings.Default.UseL2Collectors
                && !string.Equals(Properties.Settings.Default.InstallationDesign, AppConstants.Roof, StringComparison.OrdinalIgnoreCase);
        }

        private void ReportPatternFallbackAfterCloud(string reason)
        {
            string fallbackReason = "Cloud optimizer failed; Branch used pattern placement instead.";
            // A blank or whitespace reason is left out, so the text never ends in an empty
            // "Reason:".
            if (!string.IsNullOrWhiteSpace(reason))
                fallbackReason += " Reason: " + reason;
            CommandOutcomeReporter.ShowAndTrack(new PatternDevicePlacementCmd().Run("AddAllInverters", fallbackReason, true));
        }

        /// <summary>
        /// Two lookups are needed here: the inverter number gives a type key, and the key gives a
        /// config. The method returns null if the drawing properties, either dictionary, or either
        /// entry is missing.
        /// </summary>
        protected InverterTypeConfig GetInverterTypeConfig(int inverterNumber)
        {
            var drawingProps = mDrawingProperties?.Default;
            if (drawingProps?.InverterTypeAssignments != null &&
                drawingProps.InverterTypeAssignments.TryGetValue(inverterNumber, out char typeKey) &&
                drawingProps.InverterTypes != null &&
                drawingProps.InverterTypes.TryGetValue(typeKey, out var cfg))
            {
                return cfg;
            }
            return null;
        }

        /// <summary>
        /// Best-effort DC voltage-window sanity check; never throws — failures are swallowed
        /// so they can't break the command.
        /// </summary>
        private void WarnIfStringVoltageWindowViolated(int inverterNumber)
        {
            // The whole check sits in a try block, so snapshot collection, lookups and validation
            // can fail without reaching the caller.
            try
            {
                var snap = DesignSnapshotCollector.Collect();
                if (snap == null) return;

                var cfg = GetInverterTypeConfig(inverterNumber);
                // If this inverter has no type assignment, the first non-null type in the snapshot
                // is used instead.
                if (cfg == null && snap.InverterTypes != null)
                    cfg = snap.InverterTypes.Values.FirstOrDefault(c => c != null);

                // If no config is found at all, 0 is passed for both voltage limits and the type
                // flag is false.
                double maxDc = cfg != null ? cfg.MaxDcVoltage : 0.0;
                double mpptMin = cfg != null ? cfg.MpptVoltageRangeMin : 0.0;
                bool isSolarEdge = cfg != null && cfg.IsSolarEdge;

                var result = StringCreationGuard.ValidateVoltageWindow(
                    snap.ModuleVoc, snap.ModuleBVocPct, snap.ModuleVmp, snap.PanelsInSequence,
                    maxDc, mpptMin, snap.DesignMinTempC, snap.DesignMaxTempC, isSolarEdge);
                // A null result means no rule was broken. Only a non-null result is written, as a
                // single command-line line.
                if (result != null)
                {
                    mWriter?.WriteMessage("\nString voltage-window warning: " + result.RuleTitle + ". " +
                                         result.Description + " " + result.CurrentValue + " vs " + result.LimitValue + ".");
                }
            }
            catch
            {
                // Guardrail/advisory only — never let this interfere with string creation.
            }
        }

        /// <summary>
        /// Returns the colour family of the inverter's type config when one is found. The family
        /// array itself may be null or empty, and RecolorStringsByInverter guards for that.
        /// </summary>
        protected int[] GetTypeColorArray(int inverterNumber)
        {
            var cfg = GetInverterTypeConfig(inverterNumber);
            if (cfg != null) return cfg.ColorFamily;
            // Fallback palette
            return BranchCmdCore.buildColorArray();
        }

        /// <summary>
        /// Looks only at the assignment map, without needing a config. An unassigned inverter gets
        /// 'A', and this method does not check that 'A' exists in InverterTypes.
        /// </summary>
        protected char GetInverterTypeKey(int inverterNumber)
        {
            var drawingProps = mDrawingProperties?.Default;
            if (drawingProps?.InverterTypeAssignments != null &&
                drawingProps.InverterTypeAssignments.TryGetValue(inverterNumber, out char typeKey))
                return typeKey;
            return 'A'; // default
        }

        public void StringSwap()
        {
            // The same options are used for both picks. A string may be picked by its polyline, by
            // a block reference, or by its MText label.
            var opts = new EntityPickOptions { Message = "\nSelect First String: " };
            opts.RejectMessage = "\nInvalid selection";
            opts.AllowedClasses.Add(new AllowedEntityClass(typeof(BlockReference), true));
            opts.AllowedClasses.Add(new AllowedEntityClass(typeof(Polyline), true));
            opts.AllowedClasses.Add(new AllowedEntityClass(typeof(MText), true));

            EntityPickResult result = mPrompt.GetEntity(opts);
            // Cancelling at either prompt ends the command before any transaction is opened.
            if (result.Status != PromptResultStatus.OK)
                return;
            ObjectId oid0 = result.ObjectId;

            opts.Message = "\nSelect Second String: ";
            result = mPrompt.GetEntity(opts);
            if (result.Status != PromptResultStatus.OK)
                return;
            ObjectId oid1 = result.ObjectId;

            // Picking the same entity twice is rejected before the database is touched.
            if (oid0 == oid1)
            {
                MessageBox.Show("Picked the same string twice", "Contoso Design Tools", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                Cable cable0 = null;
                Cable cable1 = null;
                CableData cableData0 = null;
                CableData cableData1 = null;

                try
                {
                    // This runs inside the transaction and before the handle lookups below.
                    GetCableAndCircuitDictionaries(mDb, tr);

                    Entity ent0 = tr.GetObject(oid0, OpenMode.ForRead) as Entity;

                    Polyline pLine0 = ent0 as Polyline;
                    BlockReference blockRef0 = ent0 as BlockReference;
                    MText mText0 = ent0 as MText;
                    if (pLine0 != null)
                    {
                        // For a polyline, the cable data is read straight from its LEAF XData,
                        // using the polyline's handle.
                        cableData0 = GetCableData(pLine0.Handle.ToString(), pLine0.GetXDataForApplication("LEAF"));
                    }
                    else if (blockRef0 != null || mText0 != null)
                    {
                        // A block or label is matched against known strings by its uppercased
                        // handle. If nothing matches, cableData0 stays null.
                        cable0 = FindCableByHandle(AppConstants.String, ent0.Handle.ToString().ToUpper());
                        if (cable0 != null)
                            cableData0 = cable0.mCableData;
                    }

                    Entity ent1 = tr.GetObject(oid1, OpenMode.ForRead) as Entity;

                    Polyline pLine1 = ent1 as Polyline;
                    BlockReference blockRef1 = ent1 as BlockReference;
                    MText mText1 = ent1 as MText;
                    if (pLine1 != null)
                    {
                        cableData1 = GetCableData(pLine1.Handle.ToString(), pLine1.GetXDataForApplication("LEAF"));
                    }
                    else if (blockRef1 != null || mText1 != null)
                    {
                        cable1 = FindCableByHandle(AppConstants.String, ent1.Handle.ToString().ToUpper());
                        if (cable1 != null)
                            cableData1 = cable1.mCableData;
                    }

                    // Both strings must pass IsAValidString, labelled "First" and "Second".
                    // Because of the &&, the second string is not checked when the first one
                    // fails, and no swap happens.
                    if (IsAValidString(tr, cableData0, "First") == true && IsAValidString(tr, cableData1, "Second") == true)
                    {
                        SwapStrings(tr, cableData0, cableData1);
                    }
                }
                catch (System.Exception ex)
                {
                    // Any exception is shown and tracked, and the transaction is aborted so no
                    // part of the swap is kept.
                    MessageBox.Show("Exception: " + ex.Message, "Contoso Design Tools", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Telemetry.TrackException(ex, "BranchCmd.StringSwap");
                    tr.Abort();
                    return;
                }

                // Reached only when the swap did not throw. A failed swap is aborted above, so no
                // partial changes are kept.
                tr.Commit();
            }
        }

        /// <summary>
        /// Erases every string that belongs to the group. Group membership covers both the group's
        /// original panel handles and its added ones. For each such string, the polyline, both end
        /// blocks and the circuit text are erased.
        /// </summary>
        private void EraseGroupStrings(Transaction tr, PanelGroupData group, List<Cable> existingStrings)
        {
            HashSet<string> members = AutoFillRevertLogic.GroupMembers(
                group.panelGroupJson.PanelHandlesList,
                group.panelGroupJson.AddedPanelHandlesList);

            foreach (Cable cable in existingStrings)
            {
                CableData data = cable?.mCableData;
                // Null cables, and cables without data, are skipped rather than treated as errors.
                if (data == null || !AutoFillRevertLogic.BelongsToGroup(members, data.mPanelHandles)) continue;

                foreach (string handle in AutoFillRevertLogic.EntityHandles(
                    data.mPolylineHandle,
                    data.mFromHandle,
                    data.mToHandle,
                    data.mCircuitTextHandle))
                {
                    ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                    // Handles that do not resolve, or whose objects are already erased, are
                    // skipped, so re-running on a partly cleared group is harmless.
                    if (id.IsNull || !id.IsValid || id.IsErased) continue;

                    Entity entity = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                    if (entity != null && !entity.IsErased) entity.Erase();
                }
            }
        }

        /// <summary>
        /// Works like EraseGroupStrings, but the test is any overlap with the given panels rather
        /// than belonging to a group. It returns how many strings matched. A null panel set or
        /// string list returns 0.
        /// </summary>
        private int EraseStringsTouching(Transaction tr, HashSet<string> panels, List<Cable> existingStrings)
        {
            if (panels == null || existingStrings == null) return 0;

            int removed = 0;
            foreach (Cable cable in existingStrings)
            {
                CableData data = cable?.mCableData;
                if (data == null) continue;

                // Remove any string that touches a module we're about to clear.
                if (!AutoFillRevertLogic.TouchesAny(panels, data.mPanelHandles)) continue;

                foreach (string handle in AutoFillRevertLogic.EntityHandles(
                    data.mPolylineHandle,
                    data.mFromHandle,
                    data.mToHandle,
                    data.mCircuitTextHandle))
                {
                    ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                    if (id.IsNull || !id.IsValid || id.IsErased) continue;

                    Entity entity = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                    if (entity != null && !entity.IsErased) entity.Erase();
                }
                // A matched string is counted even if none of its entities were still present to
                // erase.
                removed++;
            }
            return removed;
        }

        public void StringDelete()
        {
            // Does nothing at all when no strings are returned.
            var strings = GetStrings(false);
            if (strings.Count > 0)
            {
                int unmatchedOptimizers = 0;
                bool anyDeleted = false;
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // Holds the handles of erased polylines, compared case-insensitively.
                        // Optimizers are matched against this set afterwards.
                        var deletedPolylineHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (Cable cable in strings)
                        {
                            ObjectId oid = cable.mPolylineObjectId;
                            ObjectId oidFrom = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, cable.mCableData.mFromHandle);
                            ObjectId oidTo = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, cable.mCableData.mToHandle);
                            ObjectId oidText = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, cable.mCableData.mCircuitTextHandle);

                            // All four entities must be live. A string with any one missing is
                            // skipped entirely and reported, so no partial string is erased.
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

                            Polyline polyline = tr.GetObject(oid, OpenMode.ForWrite) as Polyline;
                            BlockReference blockBegin = tr.GetObject(oidFrom, OpenMode.ForWrite) as BlockReference;
                            BlockReference blockEnd = tr.GetObject(oidTo, OpenMode.ForWrite) as BlockReference;
                            MText mtext = tr.GetObject(oidText, OpenMode.ForWrite) as MText;

                            // If any entity is not the expected type, nothing is erased for that
                            // string and its handle is not recorded.
                            if (polyline != null && blockBegin != null && blockEnd != null && mtext != null)
                            {
                                polyline.Erase();
                                // Only the polyline handle is recorded. Optimizers are matched to
                                // the deleted strings through it.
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
                        BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                        BlockTableRecord modelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                        // Scans all of model space, keeping only objects on the Optimizers layer.
                        foreach (ObjectId id in modelSpace)
                        {
                            if (id.IsNull || !id.IsValid || id.IsErased) continue;
                            Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (ent == null || ent.IsErased || !string.Equals(ent.Layer, "Optimizers", StringComparison.OrdinalIgnoreCase))
                                continue;
                            var linkedHandles = new List<string>();
                            using (ResultBuffer xdata = ent.GetXDataForApplication("LEAF"))
                            {
                                if (xdata != null)
                                {
                                    TypedValue[] values = xdata.AsArray();
                                    // Only LEAF XData with exactly three values, an ASCII string
                                    // at index 1 and a handle at index 2, yields link handles. Any
                                    // other layout contributes none.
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
                                // The last argument forces the object open even if its layer is
                                // locked, so linked optimizers are erased regardless.
                                Entity erased = (Entity)tr.GetObject(id, OpenMode.ForWrite, false, true);
                                erased.Erase();
                                erasedOptimizers++;
                            }
                            else
                            {
                                // This counts every Optimizers-layer object not linked to a string
                                // deleted in this run, including ones linked to strings that still
                                // exist.
                                unmatchedOptimizers++;
                            }
                        }
                        tr.Commit();
                        // Set only after a successful commit. After an exception it stays false,
                        // so the orphan warning below cannot fire.
                        anyDeleted = deletedPolylineHandles.Count > 0;

                        if (erasedOptimizers > 0)
                            mWriter.WriteMessage($"\nErased {erasedOptimizers} optimizer symbol(s) with those strings.");
                    }
                    catch (System.Exception ex)
                    {
                        mWriter.WriteMessage(ErrorLogger.LogAndSummarize(ex, "BranchCmd.StringDelete"));
                        Telemetry.TrackException(ex, "BranchCmd.StringDelete");
                        // Aborting rolls back every erasure made in this run, including strings
                        // processed before the failure.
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
            var strings = GetStrings(true);
            // When no strings are found, the method reports this and returns without opening a
            // transaction.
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
                    // Model space is opened for write because new overlay entities are appended to
                    // it.
                    BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                    ObjectId overlayLayerId = AcadCommandBase.GetLayer(mDb, "LEAF-STRING-PANEL-OVERLAY", 7);
                    // All previous overlays on this layer are cleared first, so running the
                    // command again replaces overlays instead of stacking duplicates.
                    EraseExistingPanelRefOverlays(tr, ms, "LEAF-STRING-PANEL-OVERLAY");

                    // The colour is cached per inverter number. Panel geometry is cached per block
                    // handle, because many strings share one block.
                    var colorCache = new Dictionary<int, int>();
                    var panelRefCache = new Dictionary<string, PanelRefOverlayCacheEntry>(StringComparer.OrdinalIgnoreCase);
                    int recoloured = 0;
                    int overlayPanels = 0;
                    foreach (Cable cable in strings)
                    {
                        int inverter = cable.mInverterNumber;
                        int colorIndex;
                        // Strings with no positive inverter number get colour index 7. They are
                        // not cached, so the reported inverter count includes only positive
                        // numbers.
                        if (inverter <= 0)
                        {
                            colorIndex = 7;
                        }
                        else if (!colorCache.TryGetValue(inverter, out colorIndex))
                        {
                            // The colour is picked cyclically from the family. With a family of
                            // [1, 3, 5], inverter 2 gives (2-1) % 3 = 1, so colour 3. Inverter 4
                            // gives 0, so colour 1.
                            int[] familyIndices = GetTypeColorArray(inverter);
                            colorIndex = (familyIndices != null && familyIndices.Length > 0)
                                ? familyIndices[(inverter - 1) % familyIndices.Length]
                                : 7;
                            colorCache[inverter] = colorIndex;
                        }

                        ObjectId polylineId = cable.mPolylineObjectId;
                        // Erased or non-polyline strings are skipped before counting, so they do
                        // not add to the recoloured total.
                        if (polylineId.IsNull || polylineId.IsErased) continue;
                        Polyline pline = tr.GetObject(polylineId, OpenMode.ForRead) as Polyline;
                        if (pline == null) continue;

                        var entities = new StringEntities(mDb, tr, pline);
                        if (!entities.mEntitiesFound) continue;
                        // The related entities are found while opened for read, then upgraded to
                        // write just before their colour is changed.
                        entities.UpgradeOpen();
                        entities.ColorIndex(colorIndex);
                        recoloured++;

                        using (ResultBuffer rb = pline.GetXDataForApplication("LEAF"))
                        {
                            // Reached after the string is already counted as recoloured, so a
                            // string without usable XData is recoloured but gets no overlays. The
                            // using block still disposes the buffer on continue.
                            if (rb == null) continue;
                            CableXData cxd = new CableXData(rb);
                            if (!cxd.mValid || cxd.mWhich != AppConstants.String || cxd.mPanelHandles == null) continue;

                            foreach (string handle in cxd.mPanelHandles)
                            {
                                Point2d center;
                                double rowAngle;
                                double width;
                                double height;
                                // Panel handles that cannot be parsed or found in their block are
                                // skipped. The remaining panels of the string still get overlays.
                                if (!TryResolvePanelRefOverlay(tr, handle, panelRefCache, out center, out rowAngle, out width, out height))
                                    continue;

                                // Each overlay goes on the overlay layer in the same colour as its
                                // string. This is what lets the next run find and erase it.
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
                    // Aborting undoes the colour changes and the erasure of old overlays, leaving
                    // the drawing as it was.
                    mWriter.WriteMessage(ErrorLogger.LogAndSummarize(ex, "BranchCmd.RecolorStringsByInverter"));
                    Telemetry.TrackException(ex, "BranchCmd.RecolorStringsByInverter");
                    tr.Abort();
                }
            }
        }

        /// <summary>
        /// All matching ids are collected before any is erased, so nothing changes while model
        /// space is being enumerated. Layer names are compared case-insensitively.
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
        /// Splits a panel id into a block handle and a sub-index, then looks up that panel's
        /// position and the block's row geometry. The out values are set first so that every false
        /// return leaves zeros.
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
            // Each block is enumerated only once per cache. Later panels from the same block are
            // answered from the cached entry.
            if (!cache.TryGetValue(blockHandle, out cached))
            {
                cached = new PanelRefOverlayCacheEntry();
                try
                {
                    ObjectId blockId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, blockHandle);
                    // A handle that does not resolve gives no block reference, so the entry stays
                    // empty.
                    BlockReference br = blockId == ObjectId.Null ? null : tr.GetObject(blockId, OpenMode.ForRead, false) as BlockReference;
                    PanelEnumerator.PanelEnumerationResult enumeration;
                    if (br != null && PanelEnumerator.TryEnumeratePanels(br, tr, out enumeration) &&
                        enumeration?.Panels != null)
                    {
                        foreach (PanelRef panel in enumeration.Panels)
                        {
                            // When sub-indices repeat, the first panel wins. Adding a duplicate
                            // would otherwise throw.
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
                    // A failed enumeration leaves an empty panel map, so every lookup against that
                    // block misses.
                    cached.PanelsBySubIndex.Clear();
                }
                // Failures are cached too, so a bad block is not re-enumerated for each of its
                // panels.
                cache[blockHandle] = cached;
            }

            PanelRef found;
            if (!cached.PanelsBySubIndex.TryGetValue(subIndex, out found))
                return false;

            // The panel's world position is reduced to 2D with as2d.
            center = found.WorldPosition.as2d();
            rowAngle = cached.RowAngle;
            // Zero dimensions fall back to the module dimensions, with a floor of 1.0. For
            // example, a cached width of 0 and a module width of 0.5 gives 1.0.
            width = cached.Width > 0 ? cached.Width : Math.Max(1.0, mModuleDimsDU.Item1);
            height = cached.Height > 0 ? cached.Height : Math.Max(1.0, mModuleDimsDU.Item2);
            return true;
        }
    }
}
