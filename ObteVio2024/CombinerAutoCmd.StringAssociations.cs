/*
 * Links auto-placed combiners to the string cables they serve, updates those strings' drawing
 * entities, and gathers panel-group data to feed combiner placement. PersistStringAssociations
 * copies each placed combiner's string ids onto the in-memory Cable and Inverter objects and saves
 * a compact string-to-combiner map. ApplyCombinerStringAssignment recolors and retags one string
 * inside a caller's transaction; EnsureStringAnnotationMetadata rebuilds a string's endpoint and
 * tag annotations when their handles are missing or point back at the polyline itself. The panel
 * helpers index panel groups by handle, record per-panel string assignments, and turn each group
 * into placement input, either from real in-block panel positions or from four outline corners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using AcadTransaction = Autodesk.AutoCAD.DatabaseServices.Transaction;
using ObteVio.CombinerPlacement;
using ObteVio.Panels;
using Test1.Telemetry;
using L2NameText = Autodesk.AutoCAD.DatabaseServices.MText;

namespace ObteVio
{
    public partial class CombinerAutoCmd : AcadCommandBase
    {
        /// <summary>
        /// Returns a tally with three counters: Skipped counts string ids that could not be linked,
        /// StringsAssigned counts distinct string ids written to the store, and Failures counts
        /// failed saves. For example, combiners serving {3,4} and {5}, with no cable for 5, give
        /// Skipped = 1 and a saved map of {3, 4}.
        /// </summary>
        private CombinerStringAssociationResult PersistStringAssociations(
            CombinerPlacementResult placement,
            Dictionary<int, Cable> cableByStringId,
            Dictionary<int, Inverter> insertedL1ByNumber)
        {
            var result = new CombinerStringAssociationResult();
            // With no placed combiners there is nothing to count, so every counter stays at zero.
            if (placement?.Combiners == null || placement.Combiners.Count == 0)
                return result;

            if (cableByStringId == null || cableByStringId.Count == 0)
            {
                // Without any cables, every served string id counts as skipped. Null id lists add
                // zero.
                result.Skipped = placement.Combiners.Sum(c => c.ServedStringIds?.Count ?? 0);
                return result;
            }

            var combinerNumberByStringId = new Dictionary<int, int>();

            // Combiners are visited in ascending L1Number order. If a string id appears under two
            // combiners, the later one overwrites both the map entry and cable.mInverterNumber.
            foreach (var placedCombiner in placement.Combiners.OrderBy(c => c.L1Number))
            {
                if (placedCombiner?.ServedStringIds == null || placedCombiner.ServedStringIds.Count == 0)
                    continue;

                // The placed combiner is looked up by L1Number among the inserted blocks. If it is
                // absent, all of its strings are skipped.
                if (!insertedL1ByNumber.TryGetValue(placedCombiner.L1Number, out var combiner) || combiner == null)
                {
                    result.Skipped += placedCombiner.ServedStringIds.Count;
                    continue;
                }

                foreach (int stringNumber in placedCombiner.ServedStringIds)
                {
                    if (!cableByStringId.TryGetValue(stringNumber, out Cable cable) || cable == null)
                    {
                        result.Skipped++;
                        continue;
                    }

                    // The map value is the inserted combiner's mNumber, not the placement's
                    // L1Number key.
                    combinerNumberByStringId[stringNumber] = combiner.mNumber;

                    // Cable and combiner are cross-linked in memory only; nothing is written to
                    // the drawing here.
                    cable.mInverterNumber = combiner.mNumber;
                    if (combiner.mStrings == null)
                        combiner.mStrings = new List<Cable>();
                    // Cables are compared by handle, ignoring case, so repeated calls never add
                    // the same cable twice to the combiner's string list.
                    if (!combiner.mStrings.Any(c => c != null && string.Equals(c.mHandle, cable.mHandle, StringComparison.OrdinalIgnoreCase)))
                        combiner.mStrings.Add(cable);
                }
            }

            // If no string was linked, nothing is saved and StringsAssigned stays 0.
            if (combinerNumberByStringId.Count == 0)
                return result;

            // Persist compact string->combiner assignment and verify the write.
            try
            {
                // A false return is turned into an exception so that it goes through the same
                // failure path as a thrown error.
                var persisted = CombinerStringAssignmentStore.Save(mDb, combinerNumberByStringId);
                if (!persisted)
                    throw new System.Exception("AutoCAD rejected the compact XRecord write.");
                // This is set only after a successful save, so a failed save leaves
                // StringsAssigned at 0 and Failures at 1.
                result.StringsAssigned = combinerNumberByStringId.Count;
            }
            catch (System.Exception ex)
            {
                // A failed save is reported, not rethrown, so the in-memory links made above stay
                // in place.
                result.Failures++;
                mWriter.WriteMessage($"\nLEAFCOMBINERAUTO: failed to persist compact string/L1 assignment map: {ex.Message}");
                Telemetry.TrackException(ex, "CombinerAutoCmd.PersistStringL1AssignmentMap");
            }

            return result;
        }

        /// <summary>
        /// Returns one more than the highest mStringNumber among all tag XData entries in the
        /// drawing. With tags numbered 2, 7 and 5 it returns 8, and with no tags it returns 1.
        /// </summary>
        private int ResolveNextStringNumber()
        {
            int maxStringNumber = 0;
            try
            {
                // The transaction is opened only for reading tag data. It is committed at the end
                // and disposed by the using declaration.
                using var tr = mDb.TransactionManager.StartTransaction();
                var cables = GetAllTagXData(mDb, tr);
                if (cables != null)
                {
                    foreach (var cable in cables)
                    {
                        if (cable == null)
                            continue;
                        if (cable.mStringNumber > maxStringNumber)
                            maxStringNumber = cable.mStringNumber;
                    }
                }
                // Any exception thrown before this point ends the scan silently, and the highest
                // number seen so far is used.
                tr.Commit();
            }
            catch
            {
            }

            // Adding one starts new strings just past the highest existing number.
            return maxStringNumber + 1;
        }

        /// <summary>
        /// Input count sources, checked in order: the inserted block's BoxInputCount, the
        /// placement's InputCountSku, the CombinerBoxConnections user setting, and finally
        /// InputCountUsed. The result is never below 1 when the last source is used.
        /// </summary>
        private int ResolveCombinerInputCount(Inverter combiner, PlacedCombiner placed)
        {
            if (combiner != null && combiner.BoxInputCount > 0)
                return combiner.BoxInputCount;
            if (placed != null && placed.InputCountSku > 0)
                return placed.InputCountSku;
            if (ObteVio.Properties.Settings.Default.CombinerBoxConnections > 0)
                return ObteVio.Properties.Settings.Default.CombinerBoxConnections;
            // With placed null, or InputCountUsed 0 or negative, Math.Max gives 1.
            return Math.Max(1, placed?.InputCountUsed ?? 1);
        }

        /// <summary>
        /// Applies one string-to-combiner assignment inside the caller's transaction. Any missing
        /// object throws, so the caller must handle the exception and decide whether to abort the
        /// transaction. It colors the combiner block, both endpoints and the polyline alike, then
        /// rewrites the circuit tag text and the polyline's cable XData.
        /// </summary>
        private void ApplyCombinerStringAssignment(
            AcadTransaction tr,
            StringPlacement stringPlacement,
            CombinerStringAssignment assignment)
        {
            // stringPlacement is checked for null here but not read further in this method.
            if (tr == null || stringPlacement == null || assignment?.Cable == null || assignment.Combiner == null)
                throw new System.Exception("Invalid combiner string assignment payload.");

            var cable = assignment.Cable;
            var combiner = assignment.Combiner;
            var cableData = cable.mCableData;
            if (cableData == null)
                throw new System.Exception("String cable has no cable XData.");

            // The combiner block is opened for write because its color is normalized below.
            var combinerBlock = tr.GetObject(combiner.mId, OpenMode.ForWrite) as BlockReference;
            if (combinerBlock == null)
                throw new System.Exception("Combiner block was not found.");
            // The resolved color is also written back to the block, so a block at ByBlock (0) or 7
            // is given its family color.
            int combinerBlockColorIndex = ResolveCombinerColorIndex(combiner, combinerBlock);
            combinerBlock.ColorIndex = combinerBlockColorIndex;

            var polyline = tr.GetObject(cable.mPolylineObjectId, OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.Polyline;
            if (polyline == null)
                throw new System.Exception("String polyline was not found.");

            // Failures to resolve are ignored. A missing circuit text only skips the tag update,
            // and a null endpoint id makes ApplyEntityColor do nothing.
            TryResolveEntity(tr, cableData.mCircuitTextHandle, out ObjectId _, out L2NameText circuitText);
            // The id out-parameter is filled whenever the handle resolves, even if the object is
            // not a BlockReference. In that case the entity is still recolored below.
            TryResolveEntity(tr, cableData.mFromHandle, out ObjectId fromId, out BlockReference _);
            TryResolveEntity(tr, cableData.mToHandle, out ObjectId toId, out BlockReference _);

            ApplyEntityColor(tr, fromId, combinerBlockColorIndex);
            ApplyEntityColor(tr, toId, combinerBlockColorIndex);
            polyline.ColorIndex = combinerBlockColorIndex;

            // A string gets one tag. The same resolved input count is passed as both the box input
            // count and the tag input count.
            int tagIndex = 1;
            // A null placement is passed, so the count comes from the block, the user setting, or
            // the default of 1.
            int inputCount = ResolveCombinerInputCount(combiner, null);
            int tagInputCount = inputCount;
            if (circuitText != null)
            {
                // The tag text uses color 7 (ACI white/black) rather than the combiner color, so
                // only the block, endpoints and polyline share the combiner's color.
                circuitText.ColorIndex = 7;
                circuitText.Contents = assignment.FormattedTagText;
                var circuitTagXData = new TagXData(
                    tagIndex,
                    inputCount,
                    assignment.StringNumber,
                    combiner.mNumber,
                    assignment.CircuitNumber.mpptLetter.ToString(),
                    tagInputCount,
                    assignment.TerminalNumber,
                    combinerBlockColorIndex);
                // Tag XData is attached only when TagXData reports its fields valid. Otherwise the
                // text keeps its old XData, though its contents have already changed.
                if (circuitTagXData.mValid)
                    circuitText.XData = circuitTagXData.BuildResultBuffer();
            }
            // The cable XData is rebuilt with the assignment's tag as the circuit. The endpoint
            // handles and panel list stay the same, and the circuit text handle is refreshed from
            // the resolved text when there is one.
            var updatedCableData = new CableXData(
                AppConstants.String,
                assignment.Tag,
                cableData.mFromHandle,
                cableData.mToHandle,
                circuitText != null ? circuitText.Handle.ToString() : cableData.mCircuitTextHandle,
                cableData.mNumPanels,
                cableData.mPanelHandles);
            if (updatedCableData.mValid)
                polyline.XData = updatedCableData.BuildResultBufferPanels();

            // The in-memory cable is updated even when the rebuilt XData is invalid and was not
            // written.
            cable.mCableData.mCircuit = assignment.Tag;
            cable.mInverterNumber = combiner.mNumber;
            if (combiner.mStrings == null)
                combiner.mStrings = new List<Cable>();
            if (!combiner.mStrings.Any(c => c != null && string.Equals(c.mHandle, cable.mHandle, StringComparison.OrdinalIgnoreCase)))
                combiner.mStrings.Add(cable);
        }

        /// <summary>
        /// Resolves the entity color index for the combiner box
        /// of an auto-placed string. Strings ride in the same
        /// color as their combiner so the box and the string's
        /// endpoint markers agree.
        ///
        /// Resolution order:
        /// <list type="number">
        ///   <item>The inserted block's own ColorIndex unless it
        ///   is 0 or 7.</item>
        ///   <item><paramref name="combiner"/>.mNumber modulo the
        ///   length of <see cref="ModuleVisualScale.DefaultStringColorFamily"/>
        ///   picks a color from that family (1 if the pick is
        ///   not positive).</item>
        /// </list>
        /// </summary>
        private int ResolveCombinerColorIndex(
            Inverter combiner,
            BlockReference combinerBlock)
        {
            // A null block is treated as color 0, which falls through to the family pick.
            int idx = combinerBlock?.ColorIndex ?? 0;
            // ACI 0 is ByBlock and 7 is white/black; both are replaced by a family color. Other
            // values, including 256 (ByLayer), are returned unchanged.
            if (idx != 0 && idx != 7)
                return idx;

            var family = ModuleVisualScale.DefaultStringColorFamily();
            // Math.Abs keeps the index non-negative for negative numbers. With a family of 6,
            // combiner number 8 picks family[2] and number -3 picks family[3].
            int pick = family[Math.Abs(combiner?.mNumber ?? 0) % family.Length];
            return pick > 0 ? pick : 1;
        }

        private void ApplyEntityColor(
            AcadTransaction tr,
            ObjectId id,
            int colorIndex)
        {
            // A null id is skipped quietly, which lets callers pass unresolved endpoint ids
            // without checking them first.
            if (tr == null || id == ObjectId.Null)
                return;

            // The object is opened for write. Objects that are not entities are left alone.
            var entity = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
            if (entity != null)
                entity.ColorIndex = colorIndex;
        }

        /// <summary>
        /// Resolves a handle string to an object id and an entity of type T, opened for write.
        /// Returns true only when both succeed. When the object exists but is of another type, id
        /// stays filled while entity is null and the result is false.
        /// </summary>
        private bool TryResolveEntity<T>(
            AcadTransaction tr,
            string handle,
            out ObjectId id,
            out T entity)
            where T : Entity
        {
            id = ObjectId.Null;
            entity = default;

            if (tr == null || string.IsNullOrWhiteSpace(handle))
                return false;

            try
            {
                // A handle that does not parse or does not exist throws or yields ObjectId.Null.
                // Both cases return false.
                id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                if (id == ObjectId.Null)
                    return false;

                // openErased is false, so an erased object is not opened as a live entity. Opening
                // for write means every caller needs a transaction that allows writes.
                entity = tr.GetObject(id, OpenMode.ForWrite, false) as T;
                return entity != null;
            }
            catch
            {
                // Both outputs are reset, so a caller never sees an id from a lookup that failed
                // partway.
                id = ObjectId.Null;
                entity = default;
                return false;
            }
        }

        /// <summary>
        /// Reports whether a string's annotations must be rebuilt. That is the case when any
        /// annotation handle equals the polyline's own handle, or when any of them fails to resolve
        /// to the expected type (block reference for the endpoints, MText for the circuit tag).
        /// </summary>
        private bool NeedsStringAnnotationHydration(
            AcadTransaction tr,
            CableData cableData)
        {
            if (tr == null || cableData == null)
                return false;

            // A null polyline handle becomes empty so that the comparisons below never equal a
            // real handle.
            var polylineHandle = cableData.mPolylineHandle ?? "";
            // A handle equal to the polyline handle means the endpoint or tag slot refers back to
            // the polyline instead of its own annotation.
            if (string.Equals(cableData.mFromHandle, polylineHandle, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(cableData.mToHandle, polylineHandle, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(cableData.mCircuitTextHandle, polylineHandle, StringComparison.OrdinalIgnoreCase))
                return true;

            // Resolving opens each entity for write as a side effect, which is harmless inside the
            // same transaction.
            return !TryResolveEntity(tr, cableData.mFromHandle, out ObjectId _, out BlockReference _)
                || !TryResolveEntity(tr, cableData.mToHandle, out ObjectId _, out BlockReference _)
                || !TryResolveEntity(tr, cableData.mCircuitTextHandle, out ObjectId _, out L2NameText _);
        }

        /// <summary>
        /// Returns the cable's current data unchanged when inputs are missing, when rebuilding is
        /// not needed, or when creating the annotations fails. Otherwise it returns a new CableData
        /// with the new endpoint and tag handles, which also replaces cable.mCableData. Only the
        /// in-memory data is replaced here; the polyline XData is left to callers such as
        /// ApplyCombinerStringAssignment.
        /// </summary>
        private CableData EnsureStringAnnotationMetadata(
            AcadTransaction tr,
            StringPlacement stringPlacement,
            Cable cable,
            Autodesk.AutoCAD.DatabaseServices.Polyline polyline,
            string formattedTagText,
            int endpointColorIndex)
        {
            var original = cable?.mCableData;
            if (tr == null || stringPlacement == null || cable == null || polyline == null || original == null)
                return original;
            // Strings whose annotations already resolve are left as they are, so repeated runs do
            // not recreate them.
            if (!NeedsStringAnnotationHydration(tr, original))
                return original;

            // Layer, width and module scale are set on the placement before
            // TryCreateStringAnnotations uses them.
            stringPlacement.mStringLayer = mDrawingProperties.Default.StringLayer;
            stringPlacement.mStringWidth = mDrawingProperties.Default.StringWidth;
            stringPlacement.ApplyModuleScale(mModuleScaleDU);

            var ok = stringPlacement.TryCreateStringAnnotations(
                tr,
                polyline,
                formattedTagText,
                endpointColorIndex,
                out string fromHandle,
                out string toHandle,
                out string circuitTextHandle);
            if (!ok)
                return original;

            // The old markers, any surviving endpoint boxes and the old tag text are erased only
            // after the new annotations exist, so a failed rebuild leaves the drawing as it was.
            EraseSkeletonEndpointMarker(tr, original.mFromHandle, original.mPolylineHandle);
            EraseSkeletonEndpointMarker(tr, original.mToHandle, original.mPolylineHandle);
            EraseStaleStringAnnotation<BlockReference>(tr, original.mFromHandle, original.mPolylineHandle);
            EraseStaleStringAnnotation<BlockReference>(tr, original.mToHandle, original.mPolylineHandle);
            EraseStaleStringAnnotation<L2NameText>(tr, original.mCircuitTextHandle, original.mPolylineHandle);

            // The cable type, circuit, polyline handle and panel count are carried over; only the
            // three annotation handles are new.
            var hydrated = new CableData(
                original.mCableType,
                original.mCircuit,
                original.mPolylineHandle,
                fromHandle,
                toHandle,
                circuitTextHandle,
                original.mNumPanels);
            // The panel handle list is copied, so later edits to the hydrated list do not change
            // the original's list.
            hydrated.mPanelHandles = original.mPanelHandles == null
                ? new System.Collections.Generic.List<string>()
                : new System.Collections.Generic.List<string>(original.mPanelHandles);
            cable.mCableData = hydrated;
            return hydrated;
        }

        /// <summary>
        /// Erases the entity at handle if it resolves to type T and is not already erased.
        /// </summary>
        private void EraseStaleStringAnnotation<T>(AcadTransaction tr, string handle, string polylineHandle) where T : Entity
        {
            // A handle equal to the polyline's own is skipped, so the string polyline itself is
            // never erased as a stale annotation.
            if (string.Equals(handle, polylineHandle, StringComparison.OrdinalIgnoreCase))
                return;
            // A handle that now points to another type, such as a DBPoint already handled by
            // EraseSkeletonEndpointMarker, resolves to false and is left alone.
            if (TryResolveEntity(tr, handle, out ObjectId _, out T entity) && !entity.IsErased)
                entity.Erase();
        }

        /// <summary>
        /// Erases the endpoint only when it is a DBPoint, the simple point marker an endpoint slot
        /// may hold before real annotations exist. Other entity types and all errors are ignored.
        /// </summary>
        private void EraseSkeletonEndpointMarker(
            AcadTransaction tr,
            string handle,
            string polylineHandle)
        {
            if (tr == null || string.IsNullOrWhiteSpace(handle))
                return;
            // The same self-reference guard as EraseStaleStringAnnotation, so the polyline is
            // never erased.
            if (string.Equals(handle, polylineHandle, StringComparison.OrdinalIgnoreCase))
                return;
            try
            {
                var id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                if (id == ObjectId.Null)
                    return;
                var point = tr.GetObject(id, OpenMode.ForWrite, false) as Autodesk.AutoCAD.DatabaseServices.DBPoint;
                if (point != null && !point.IsErased)
                    point.Erase();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds lookup tables over every panel group: groups keyed by tracker handle and by their
        /// own handle, and matrix panels keyed by panel id. TrackPanelStringAssignment then reads
        /// these tables and records what it changes in ChangedGroups.
        /// </summary>
        private PanelAssignmentContext BuildPanelAssignmentContext(AcadTransaction tr)
        {
            var context = new PanelAssignmentContext();
            // BranchCmd is used only to read panel group data within the given transaction.
            var branch = new BranchCmd(false);
            var pgDataList = branch.GetPanelGroupData(tr);
            foreach (var pgData in pgDataList)
            {
                if (pgData?.panelGroupJson == null)
                    continue;
                // An empty assignment dictionary is created here so that
                // TrackPanelStringAssignment can index into it without null checks.
                if (pgData.panelGroupJson.PanelAssignments == null)
                    pgData.panelGroupJson.PanelAssignments = new Dictionary<int, PanelStringAssignment>();

                // A group can be found by its tracker handle, the root of in-block panel ids, or
                // by its own handle. When two groups share a key, the first one read keeps it.
                if (!string.IsNullOrWhiteSpace(pgData.panelGroupJson.TrackerHandle) &&
                    !context.GroupsByPanelRefRoot.ContainsKey(pgData.panelGroupJson.TrackerHandle))
                {
                    context.GroupsByPanelRefRoot[pgData.panelGroupJson.TrackerHandle] = pgData;
                }
                if (!string.IsNullOrWhiteSpace(pgData.handle) &&
                    !context.GroupsByPanelRefRoot.ContainsKey(pgData.handle))
                {
                    context.GroupsByPanelRefRoot[pgData.handle] = pgData;
                }

                if (pgData.matrixJson?.Rows == null)
                    continue;
                foreach (var row in pgData.matrixJson.Rows)
                {
                    if (row?.Panels == null)
                        continue;
                    foreach (var panel in row.Panels)
                    {
                        if (panel == null || string.IsNullOrWhiteSpace(panel.Id))
                            continue;
                        // A duplicate panel id keeps its first group and panel pair.
                        if (!context.MatrixPanelsByHandle.ContainsKey(panel.Id))
                            context.MatrixPanelsByHandle[panel.Id] = Tuple.Create(pgData, panel);
                    }
                }
            }
            return context;
        }

        /// <summary>
        /// Stamps one string's combiner number and string number onto each panel it covers. This
        /// uses two paths: the group's PanelAssignments keyed by sub-index for in-block panel ids,
        /// and the matrix panel object for matrix ids. Both can apply to the same id. Nothing is
        /// saved here; changed groups are collected in context.ChangedGroups for the caller to
        /// write back.
        /// </summary>
        private void TrackPanelStringAssignment(
            PanelAssignmentContext context,
            Cable cable,
            int inverterNumber,
            int stringNumber)
        {
            var panelHandles = cable?.mCableData?.mPanelHandles;
            if (context == null || panelHandles == null || panelHandles.Count == 0)
                return;

            foreach (var panelId in panelHandles)
            {
                if (string.IsNullOrWhiteSpace(panelId))
                    continue;
                // Ids are trimmed so that lookups match the keys stored by
                // BuildPanelAssignmentContext.
                var handle = panelId.Trim();

                // Only ids that parse as a tracker root plus a sub-index, with a known root,
                // update PanelAssignments.
                if (PanelRef.TryParsePanelId(handle, out string rootHandle, out int subIndex) &&
                    context.GroupsByPanelRefRoot.TryGetValue(rootHandle, out var byRoot))
                {
                    PanelStringAssignment existing = null;
                    byRoot.panelGroupJson.PanelAssignments?.TryGetValue(subIndex, out existing);
                    // Seq is kept from any earlier assignment. The matrix panel's Seq, when
                    // present, takes priority.
                    int seq = existing?.Seq ?? 0;
                    if (context.MatrixPanelsByHandle.TryGetValue(handle, out var byMatrix) &&
                        byMatrix.Item2 != null)
                    {
                        seq = byMatrix.Item2.Seq;
                    }
                    // The entry is replaced whole, so an earlier string or combiner number for
                    // this sub-index is overwritten.
                    byRoot.panelGroupJson.PanelAssignments[subIndex] = new PanelStringAssignment
                    {
                        L2Number = inverterNumber,
                        StringNumber = stringNumber,
                        Seq = seq
                    };
                    context.ChangedGroups.Add(byRoot);
                }

                // This runs independently of the branch above, so an id known in both places
                // updates both.
                if (context.MatrixPanelsByHandle.TryGetValue(handle, out var byHandle) &&
                    byHandle.Item2 != null)
                {
                    byHandle.Item2.InverterId = inverterNumber;
                    byHandle.Item2.StringInputNumber = stringNumber;
                    context.ChangedGroups.Add(byHandle.Item1);
                }
            }
        }

        // ─── PanelGroupInput synthesis ────────────────────────────

        /// <summary>
        /// Reads all PanelData XData entries in the current drawing and optionally
        /// heals their matrix-position assignments.
        /// Opens its own transaction (no surrounding transaction needed).
        /// </summary>
        internal System.Collections.Generic.List<PanelGroupData> ReadAllPanelGroupData(
            bool healPositions = false)
        {
            // The default healPositions = false makes this a plain read. With true, matrix
            // positions are healed inside the same transaction and committed with it.
            var branchCmd = new BranchCmd(false);
            using (var tr = mDb.TransactionManager.StartTransaction())
            {
                var pgDataList = branchCmd.GetPanelGroupData(tr);
                if (healPositions && pgDataList != null)
                {
                    // One case-insensitive dictionary is shared across all groups, so healing each
                    // group sees the locations recorded for the groups processed before it.
                    var healSeenLocations = new System.Collections.Generic.Dictionary<string,
                        System.Collections.Generic.Dictionary<string, Rectangle>>(
                            System.StringComparer.OrdinalIgnoreCase);
                    foreach (var pg in pgDataList)
                        if (pg != null)
                            branchCmd.HealMatrixPositions(tr, pg, healSeenLocations);
                }
                // Read each group's outline polylines before commit; failures are ignored.
                if (pgDataList != null)
                {
                    foreach (var pg in pgDataList)
                    {
                        try { pg.GetPolylineOutlines(tr); }
                        catch { }
                    }
                }
                tr.Commit();
                // Callers always get a list, never null.
                return pgDataList ?? new System.Collections.Generic.List<PanelGroupData>();
            }
        }

        /// <summary>
        /// Resolves panel geometry for each PanelGroupData using the given
        /// transaction. Groups with in-block panel references yield their real
        /// panel positions; otherwise we fall back to outline-bbox synthesis.
        /// </summary>
        internal System.Collections.Generic.List<ObteVio.CombinerPlacement.PanelGroupInputXY>
            BuildPanelGroupInputsWithCoordResolution(
                System.Collections.Generic.List<PanelGroupData> pgDataList,
                Autodesk.AutoCAD.DatabaseServices.Database db,
                Autodesk.AutoCAD.DatabaseServices.Transaction tr,
                out System.Collections.Generic.List<string> rejectionReasons)
        {
            // Despite its name, this list also receives success notes such as panel counts and
            // outline bounds, so it serves as a per-group diagnostic log.
            rejectionReasons = new System.Collections.Generic.List<string>();
            var result = new System.Collections.Generic.List<
                ObteVio.CombinerPlacement.PanelGroupInputXY>();
            if (pgDataList == null) return result;

            for (int idx = 0; idx < pgDataList.Count; idx++)
            {
                var pg = pgDataList[idx];
                // Groups without a handle are labeled by their list position, for example "idx3",
                // in log lines and corner panel ids.
                string name = pg?.handle ?? ("idx" + idx);
                if (pg == null)
                {
                    rejectionReasons.Add($"[{name}] null PanelGroupData");
                    continue;
                }
                if (pg.panelGroupJson == null)
                {
                    rejectionReasons.Add($"[{name}] panelGroupJson == null");
                    continue;
                }
                if (pg.panelDef == null)
                {
                    rejectionReasons.Add($"[{name}] panelDef == null");
                    continue;
                }
                // A group with no installation design is sized as Ground. The column and row
                // dimensions are the fallback panel size for both paths below.
                string installDesign = pg.panelGroupJson.InstallationDesign ?? AppConstants.Ground;
                double col = pg.panelDef.ColumnDimension(installDesign);
                double row = pg.panelDef.RowDimension(installDesign);

                // The in-block path is tried first. If it throws, finds no tracker, or enumerates
                // no panels, the code falls through to outline synthesis instead of rejecting the
                // group.
                if (pg.panelGroupJson.UsesInBlockPanelRefs &&
                    !string.IsNullOrWhiteSpace(pg.panelGroupJson.TrackerHandle))
                {
                    try
                    {
                        var trId = AcadCommandBaseCore.GetObjectIdFromHandle(
                            db, pg.panelGroupJson.TrackerHandle);
                        var tracker = trId != Autodesk.AutoCAD.DatabaseServices.ObjectId.Null
                            ? tr.GetObject(trId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, false)
                                as Autodesk.AutoCAD.DatabaseServices.BlockReference
                            : null;
                        if (tracker != null &&
                            ObteVio.Panels.PanelEnumerator.TryEnumeratePanels(
                                tracker, tr, out var enumResult))
                        {
                            if (enumResult?.Panels != null && enumResult.Panels.Count > 0)
                            {
                                // Panel size is taken first from the enumeration, then from the
                                // group's stored module size, then from the panel definition's
                                // dimensions.
                                double widthAlongRow = enumResult.WidthAlongRow > 0
                                    ? enumResult.WidthAlongRow
                                    : (pg.panelGroupJson.ModuleWidthAlongRow > 0
                                        ? pg.panelGroupJson.ModuleWidthAlongRow : col);
                                double heightAcrossRow = enumResult.HeightAcrossRow > 0
                                    ? enumResult.HeightAcrossRow
                                    : (pg.panelGroupJson.ModuleHeightAcrossRow > 0
                                        ? pg.panelGroupJson.ModuleHeightAcrossRow : row);
                                // The stored column count takes priority over the enumerated one,
                                // and the count is at least 1.
                                int intendedColumns = pg.panelGroupJson.ModuleColumns > 0
                                    ? pg.panelGroupJson.ModuleColumns
                                    : Math.Max(1, enumResult.ColumnCount);
                                // Existing assignments are looked up by panel sub-index so that
                                // each input panel carries its current combiner and string
                                // numbers.
                                var assignmentsBySubIndex =
                                    BuildPanelAssignmentsBySubIndex(pg);

                                var panels = new System.Collections.Generic.List<
                                    ObteVio.CombinerPlacement.PanelInputXY>(
                                        enumResult.Panels.Count);
                                for (int panelIdx = 0; panelIdx < enumResult.Panels.Count; panelIdx++)
                                {
                                    var panel = enumResult.Panels[panelIdx];
                                    assignmentsBySubIndex.TryGetValue(
                                        panel.SubIndex, out var panelAssignment);
                                    // Panel ids use the tracker handle plus sub-index, the same
                                    // form TrackPanelStringAssignment parses. Unassigned or
                                    // non-positive numbers become 0. Row and column come from list
                                    // order: with 4 columns, panel 9 is row 2, column 1.
                                    panels.Add(new ObteVio.CombinerPlacement.PanelInputXY
                                    {
                                        Handle = ObteVio.Panels.PanelRef.FormatPanelId(
                                            pg.panelGroupJson.TrackerHandle,
                                            panel.SubIndex),
                                        Center = new ObteVio.CombinerPlacement.XY(
                                            panel.WorldPosition.X,
                                            panel.WorldPosition.Y),
                                        WidthAlongRow = widthAlongRow,
                                        HeightAcrossRow = heightAcrossRow,
                                        L2Number = panelAssignment != null && panelAssignment.L2Number > 0
                                            ? panelAssignment.L2Number : 0,
                                        StringNumber = panelAssignment != null && panelAssignment.StringNumber > 0
                                            ? panelAssignment.StringNumber : 0,
                                        RowIndex = intendedColumns > 0 ? panelIdx / intendedColumns : 0,
                                        ColIndex = intendedColumns > 0 ? panelIdx % intendedColumns : panelIdx
                                    });
                                }
                                // The group id falls back to "pg" plus its index, so ids stay
                                // distinct when handles are missing.
                                result.Add(new ObteVio.CombinerPlacement.PanelGroupInputXY
                                {
                                    GroupId = string.IsNullOrEmpty(pg.handle) ? "pg" + idx : pg.handle,
                                    RowAngleRad = enumResult.RowAngleRad,
                                    Panels = panels
                                });
                                // A success note is logged before continue, so this group skips
                                // outline synthesis.
                                rejectionReasons.Add(
                                    $"[{name}] in-block panels={panels.Count}");
                                continue;
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // The error is logged and the group still goes on to outline synthesis
                        // below.
                        rejectionReasons.Add($"[{name}] in-block panel resolution failed: {ex.Message}");
                    }
                }

                // Outline-bbox synthesis: walk every outline polyline, collect the global
                // bounding box, then emit 4 corner pseudo-panels.
                double minX = double.MaxValue, minY = double.MaxValue;
                // The bounds start at the extreme double values, so the first vertex sets both min
                // and max.
                double maxX = double.MinValue, maxY = double.MinValue;
                int totalVerts = 0;
                try
                {
                    // The bounds are taken over all outline polylines together, giving one box per
                    // group.
                    foreach (var outLine in pg.GetPolylineOutlines(tr))
                    {
                        for (int i = 0; i < outLine.NumberOfVertices; i++)
                        {
                            var pt = outLine.GetPoint2dAt(i);
                            if (pt.X < minX) minX = pt.X;
                            if (pt.X > maxX) maxX = pt.X;
                            if (pt.Y < minY) minY = pt.Y;
                            if (pt.Y > maxY) maxY = pt.Y;
                            totalVerts++;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    rejectionReasons.Add($"[{name}] outline read failed: {ex.Message}");
                    continue;
                }
                // A group with no outline vertices is rejected, since no corners can be derived.
                if (totalVerts == 0 || minX == double.MaxValue)
                {
                    rejectionReasons.Add($"[{name}] no outline polylines found");
                    continue;
                }

                // Four panels of col by row size are placed at the box corners, standing in for
                // the group's extent. For a box from (0,0) to (100,50), the corners are SW (0,0),
                // SE (100,0), NE (100,50) and NW (0,50).
                var pseudoPanels = new System.Collections.Generic.List<
                    ObteVio.CombinerPlacement.PanelInputXY>
                {
                    MakeCornerPanel($"{name}:SW", minX, minY, col, row),
                    MakeCornerPanel($"{name}:SE", maxX, minY, col, row),
                    MakeCornerPanel($"{name}:NE", maxX, maxY, col, row),
                    MakeCornerPanel($"{name}:NW", minX, maxY, col, row),
                };
                // Bounds are logged rounded to whole units, for example (0,0)..(100,50).
                rejectionReasons.Add($"[{name}] outline bbox=({minX:F0},{minY:F0})..({maxX:F0},{maxY:F0}) from {totalVerts} outline vertices");
                // The flag marks these panels as outline corners, not real modules. The group's
                // stored rowAngle is passed as RowAngleRad.
                result.Add(new ObteVio.CombinerPlacement.PanelGroupInputXY
                {
                    GroupId = string.IsNullOrEmpty(pg.handle) ? "pg" + idx : pg.handle,
                    RowAngleRad = pg.rowAngle,
                    Panels = pseudoPanels,
                    IsSynthesizedFromOutline = true,
                });
            }
            return result;
        }

    }
}
