/*
 * Places inverters or combiner boxes in one async method of the partial BranchCmd class. A single
 * add places one block interactively; a full run sizes and places a whole set from the unassigned
 * strings. A full run checks the blocks, may end early through pattern placement, then picks the
 * equipment type and the device count. It then finds positions with the local engine, cloud
 * batches or a grid fallback. Zone re-mapping, refinement and swaps reshape two shared slot
 * dictionaries, one of positions and one of string entries, and a per-slot loop reads both to
 * insert blocks and assign strings. A document lock is held until the finally block.
 */
using ObteVio.SiteFromMap;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Stringer.Telemetry;
using Autodesk.AutoCAD.Colors;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        #region Add Inverters with Strings

        /// <summary>
        /// Places one device, or with addAll a full set sized from the unassigned strings. The
        /// steps run in order: block checks, optional pattern placement, equipment choice and count
        /// sizing. Sizing covers zones, StringSizer, a fixed collector count and the resize review.
        /// Positions come from the local engine for a fixed count, otherwise from cloud batches
        /// with a pattern or grid fallback. Then come zone re-mapping and refinement, and finally
        /// one transaction per block to insert it and assign strings. addAllOutcome is tracked at
        /// most once.
        /// </summary>
        private async Task InverterAddInternalAsync(bool addAll, bool demo)
        {
            // Each block returned by the full-run loop is added here, including a null one when
            // insertion returns nothing. That is why the closing summary and both outcome counts
            // skip null entries. The single-add path never adds to this list.
            var placedInverters = new List<Inverter>();
            // The equipment and sizing branches below test the field mAddAll, while later steps
            // test the addAll parameter. Both carry the same value for the whole run.
            mAddAll = addAll;
            var addAllStartTime = DateTime.Now;
            // The outcome record exists only for a full run. Every use below is guarded by a null
            // check or a null-conditional call, so a single add tracks nothing through it.
            var addAllOutcome = addAll ? CommandOutcome.Start("AddAllInverters") : null;
            // The top-level catch tests this flag as well as the final summary does. An unexpected
            // error after an early report therefore adds no second failure record.
            bool addAllOutcomeShown = false;

            // Every early exit that reports the outcome goes through here, so the summary at the
            // end sees addAllOutcomeShown and does not track a second time. Callers check
            // addAllOutcome for null first, since it only exists when addAll is set.
            void TrackAddAllOutcome()
            {
                CommandOutcomeReporter.Track(addAllOutcome);
                addAllOutcomeShown = true;
            }

            // Each run works on a new DrawingProperties instance. Zones, layers, installation
            // design and tag colour are read through its Default, and zone results are written
            // back through its Save.
            mDrawingProperties = new ObteVio.DrawingProperties();
            panelZoneIndexSource = mDrawingProperties.Default;
            // The null-conditional call leaves panelZoneIndex null when Default is null.
            // panelZoneIndexSource keeps the object the index was built from.
            panelZoneIndex = panelZoneIndexSource?.BuildPanelZoneIndex();
            // The force-cloud flag is read and cleared before any check can return, so it applies
            // to this one run only, even when the run stops at an invalid block.
            bool forceCloud = BranchCmd.ForceCloudDevicePlacementOnce;
            BranchCmd.ForceCloudDevicePlacementOnce = false;
            // The inverter block is checked before the combiner box block, and both checks run
            // before the document lock is taken. An invalid block ends a full run with a
            // zero-inverter failure, and nothing is placed.
            if (!mStringHomeRunCmd.IsInverterBlockValid(out var inverterBlockMessage))
            {
                // The checker's own explanation is written to the command line for single and full
                // runs alike, before any outcome is recorded.
                mWriter.WriteMessage("\nInvalid Inverter Block: " + inverterBlockMessage);
                if (addAllOutcome != null)
                {
                    addAllOutcome.Fail("0 inverters. Inverter block is invalid.", inverterBlockMessage, "BranchOptions")
                        .AddCount("inverters", 0);
                    TrackAddAllOutcome();
                }
                return;
            }
            // This check runs whatever equipment is about to be placed. An invalid combiner box
            // block therefore also stops a run that would place only inverters.
            if (!mStringHomeRunCmd.IsCombinerBoxBlockValid(out var combinerBlockMessage))
            {
                mWriter.WriteMessage("\nInvalid Inverter Block: " + combinerBlockMessage);
                if (addAllOutcome != null)
                {
                    addAllOutcome.Fail("0 inverters. Combiner box block is invalid.", combinerBlockMessage, "BranchOptions")
                        .AddCount("inverters", 0);
                    TrackAddAllOutcome();
                }
                return;
            }
            // Pattern placement is tried first only for a full, non-demo run in L1/L2 mode with
            // pattern placement on and a non-roof design. Success or Partial ends the command with
            // the pattern outcome; any other status falls through to the cloud path.
            if (addAll && !demo && !forceCloud
                && Properties.Settings.Default.UsePatternPlacement
                && Properties.Settings.Default.UseL2Collectors
                && !string.Equals(Properties.Settings.Default.InstallationDesign, AppConstants.Roof, StringComparison.OrdinalIgnoreCase))
            {
                // The pattern command runs to completion inside this call and returns its own
                // outcome object. Only its Status, Title and Warnings are read here.
                var patternCmd = new PatternDevicePlacementCmd();
                var patternOutcome = patternCmd.Run("AddAllInverters", null, true);
                if (patternOutcome.Status == CommandStatus.Succeeded || patternOutcome.Status == CommandStatus.Partial)
                {
                    // The pattern command's outcome replaces this command's own, so the tracked
                    // result describes what was actually placed.
                    addAllOutcome = patternOutcome;
                    TrackAddAllOutcome();
                    return;
                }
                // The pattern outcome's Title is quoted in the fallback message before the
                // cloud-optimized path continues.
                mWriter.WriteMessage(
                    "\nPattern placement did not run (" + patternOutcome.Title +
                    "). Falling back to cloud-optimized AddAllInverters.");
                // Warnings from the failed pattern attempt are carried into this outcome so they
                // still reach the report.
                if (addAllOutcome != null && patternOutcome.Warnings != null)
                {
                    foreach (string warning in patternOutcome.Warnings)
                        addAllOutcome.AddWarning(warning);
                }
            }
            // In a single add this holds the block placed interactively before the loop. In a full
            // run the loop overwrites it for each slot, and it is null for a slot that gets no
            // block.
            Inverter inverter = null;
            List<Cable> unassignedStrings = null;
            // When L1/L2 mode is off this default stands for the whole run. Otherwise each
            // equipment branch below replaces it through the overload that takes a flag.
            int stringsPerInverter = GetDefaultStringsPerInverter();
            // One is the count the placement loop uses for a single add, so that path runs the
            // loop exactly once. A full run replaces it during sizing.
            int desiredInverterCount = 1;
            // Under map automation the StringSizer mismatch dialog is replaced by a command-line
            // message and a fixed count is checked for capacity. This flag is also passed to the
            // final resize decision.
            bool states = ObteVio.SiteFromMap.SiteFromMapAutomation.IsEnabled();
            // A non-null value means zone-aware sizing ran. It switches on zone result storage,
            // the re-mapping of buckets onto positions, point refinement and the equal-length
            // swap.
            ZoneAllocationResult zoneAllocation = null;
            // This is computed from the configured zones only when zone-aware sizing runs, and it
            // is saved beside the zone result.
            string zoneSignature = null;
            // This is set only when the shared-zone allocation succeeds. Its Inverters list then
            // decides which zone buckets each slot receives and which MPPT positions its strings
            // get at assignment.
            SharedAllocation sharedAllocation = null;
            // This is the module-length unit for the planner, swappers, refiner and obstacle
            // reach. It changes only inside the zone-aware branch, which is also the only branch
            // where those steps run.
            double minRefinedSize = 1.0;
            // This stays 0.0 outside zone-aware sizing. Inside that branch it becomes eight module
            // lengths and is passed to the shared allocation.
            double maxShift = 0.0;
            // Both maps are keyed by string handle and filled only in the zone-aware branch.
            // Centroids place buckets during position matching, and point lists feed the planner,
            // shared allocation, refiner and equal-length swap.
            var zoneCentroidsByHandle = new Dictionary<string, (double X, double Y)>();
            var zonePointsByHandle = new Dictionary<string, IReadOnlyList<(double X, double Y)>>();
            // selectedBuckets holds the buckets actually used, as lists of string handles.
            // initialBuckets keeps the planner's unswapped buckets so the shared-allocation check
            // can restore them.
            List<List<string>> selectedBuckets = new List<List<string>>();
            List<List<string>> initialBuckets = new List<List<string>>();
            // This is set only when a valid swap result moved at least one string. It triggers the
            // comparison of shared allocations with and without swaps.
            bool bucketsChanged = false;
            // This maps a slot to the zone slots of the shared inverter placed there. During
            // assignment, a slot with more than one entry counts as shared by zones and drops the
            // zone-match filter.
            Dictionary<int, IReadOnlyList<ZoneInverterSlot>> prePlacedLayout = new Dictionary<int, IReadOnlyList<ZoneInverterSlot>>();
            List<KeyValuePair<string, int>> zoneCounts = null;
            // cablesByZone and unzonedCables are filled by the zone partition. The equal-length
            // swap later rebuilds them into per-handle cable and zone maps.
            Dictionary<string, List<Cable>> cablesByZone = null;
            List<Cable> unzonedCables = null;
            // This stays at the origin until a full run computes the strings' bounding box.
            // Afterwards it is the grid origin and the fallback point for strings whose geometry
            // cannot be read.
            Point2d leftMostStart = default;
            // Cells are keyed by cell number, which equals the slot index used in the placement
            // loop.
            Dictionary<int, GridCell> gridCells = new Dictionary<int, GridCell>();
            // This maps a slot index to a position with keys "x" and "y". The local engine, cloud
            // results or grid fallback fill it, refinement may move entries, and the placement
            // loop inserts a block only for slots that have an entry.
            var inverterDetailDictionary = new Dictionary<int, Dictionary<string, double>>();
            // This maps a slot index to string entries. Each entry is a dictionary whose
            // "string_handle" key is the only one read in this method; the local engine writes the
            // other keys as empty strings.
            Dictionary<int, List<Dictionary<string, string>>> allPreAssignedStrings = new Dictionary<int, List<Dictionary<string, string>>>();
            // This is set when the cloud request times out or fails and the run falls back. It
            // marks placed blocks with the fallback marker, adds a warning to the outcome and
            // turns on emergency mode in the outline pass.
            bool cloudOptimizationFailed = false;
            // The set is handed to the refiner and read by the placement loop. There, a slot in
            // this set skips the panel group outline pass and keeps its stored position.
            HashSet<int> cloudFailedSlots = new HashSet<int>();
            string cloudOptimizationFailureReason = "";
            // These batch statistics stay 0 unless the cloud path builds batches. The closing
            // outcome reports them as counts.
            int inverterPlacementCloudBatches = 0;
            int inverterPlacementPayloadBytes = 0;
            int inverterPlacementMaxBatchPayloadBytes = 0;
            int inverterPlacementMaxBatchStrings = 0;
            int inverterPlacementMaxBatchInverters = 0;
            // The lock is released in the finally block. Paths that dispose it early and set it to
            // null leave nothing for the finally to release.
            var lockDoc = mDoc.LockDocument();
            try
            {
            // The outer try carries only the finally that releases the lock. This inner try's
            // catch reports unexpected errors first, so the lock is still held while the error is
            // reported.
            try
            {
                bool placeAsL2 = false;
                // This is non-null only when the central-inverter sizer ran. It also skips the
                // StringSizer mismatch check, because the sizer's count is already applied.
                InverterSizingRecommendation stringSizing = null;
                // placeAsL2 is true when the devices being placed are central inverters. A full run in
                // L1/L2 mode always places central inverters and discards any palette preset; a
                // single add uses the preset once, or asks.
                if (mSettings.UseL2Collectors && mAddAll)
                {
                    placeAsL2 = true;
                    // The preset is cleared here as well, so a value left by the palette cannot
                    // carry into a later single add.
                    BranchCmd.PendingPlaceAsL2 = null;
                    stringsPerInverter = GetDefaultStringsPerInverter(false);
                    mWriter.WriteMessage("\nL1/L2 mode detected: AddAllInverters will place central inverters.");
                }
                else if (mSettings.UseL2Collectors && BranchCmd.PendingPlaceAsL2.HasValue)
                {
                    placeAsL2 = BranchCmd.PendingPlaceAsL2.Value;
                    BranchCmd.PendingPlaceAsL2 = null;
                    mWriter.WriteMessage("\nEquipment type preset by palette: " + (placeAsL2 ? "Central inverter" : "Combiner box") + ".");
                    stringsPerInverter = GetDefaultStringsPerInverter(!placeAsL2);
                }
                else if (mSettings.UseL2Collectors)
                {
                    // The installation design changes only the wording of the first choice; the
                    // actual choice comes from the dialog or the prompt.
                    string installationDesign = mDrawingProperties.Default.InstallationDesign;
                    // combinerFirst is false only when the design equals the roof constant. Any
                    // other value, including an unset one, offers the combiner box first.
                    bool combinerFirst = installationDesign == AppConstants.Ground || installationDesign != AppConstants.Roof;
                    string firstLabel = combinerFirst ? "Combiner box" : "String inverter";
                    string firstDescription = combinerFirst
                        ? "Aggregates strings on the array side, then feeds the central inverter via a trunk."
                        : "One inverter per string block, paired up under a central recombiner.";
                    string centralLabel = "Central inverter";
                    string centralDescription = "Single large central inverter that takes feeders from upstream collectors.";
                    EquipmentTypeChoice equipmentChoice;
                    try
                    {
                        // Only L2Central sets placeAsL2 below. Cancelled stops the command, and
                        // any other choice places combiner-side devices.
                        equipmentChoice = EquipmentTypeDialog.Prompt(firstLabel, firstDescription, centralLabel, centralDescription);
                    }
                    catch (Exception dialogEx)
                    {
                        // If the dialog cannot be shown, the choice falls back to a command-line
                        // keyword. An empty reply gives no "Central" result and so picks the
                        // combiner; only Cancel stops the command.
                        mWriter.WriteMessage("\nEquipment type dialog failed (" + dialogEx.Message + "), falling back to command-line prompt.");
                        var equipmentOptions = new KeywordPromptOptions { Message = "\nSelect equipment type [Combiner/Central] <Combiner>: " };
                        equipmentOptions.Keywords.Add("Combiner");
                        equipmentOptions.Keywords.Add("Central");
                        equipmentOptions.DefaultKeyword = "Combiner";
                        equipmentOptions.AllowNone = true;
                        var equipmentResult = mPrompt.GetKeywords(equipmentOptions);
                        if (equipmentResult.Status == PromptResultStatus.Cancel)
                        {
                            lockDoc.Dispose();
                            lockDoc = null;
                            return;
                        }
                        equipmentChoice = equipmentResult.StringResult == "Central" ? EquipmentTypeChoice.L2Central : EquipmentTypeChoice.L1Local;
                    }
                    if (equipmentChoice == EquipmentTypeChoice.Cancelled)
                    {
                        lockDoc.Dispose();
                        lockDoc = null;
                        return;
                    }
                    placeAsL2 = equipmentChoice == EquipmentTypeChoice.L2Central;
                    stringsPerInverter = GetDefaultStringsPerInverter(!placeAsL2);
                }

                // Sizing and position finding belong to a full run only. A single add goes to the
                // else branch, which places one block interactively.
                if (mAddAll)
                {
                    if (!HasElectricalZonesConfigured())
                    {
                        // With no electrical zones configured, any zone allocation saved by an
                        // earlier run is cleared so it is not read as current.
                        mDrawingProperties.Default.ZoneAllocatedInverters = null;
                        mDrawingProperties.Default.ZoneAllocatedStrings = null;
                        mDrawingProperties.Default.ZoneAllocatedSignature = null;
                        mDrawingProperties.Save();
                    }
                    // This transaction spans sizing and position finding, and whichever step
                    // produces positions commits it. The zone re-mapping afterwards only edits
                    // in-memory dictionaries, and blocks are inserted later in per-slot
                    // transactions.
                    using (Transaction transaction = mDb.TransactionManager.StartTransaction())
                    {
                        BlockTable blockTable = transaction.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                        mModelSpace = transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                        // The cable and circuit dictionaries are loaded in this transaction before
                        // the unassigned strings are queried with it.
                        AcadCommandBase.GetCableAndCircuitDictionaries(mDb, transaction);
                        // Returns inside this transaction that skip Commit dispose it uncommitted,
                        // which rolls back any change made in it.
                        unassignedStrings = GetUnassignedStrings(null, transaction);
                        if (addAllOutcome != null)
                        {
                            // This count is added before the empty check. The no-work branch below
                            // then adds its own strings count of 0.
                            addAllOutcome.AddCount("strings", unassignedStrings?.Count ?? 0);
                        }
                        if (unassignedStrings == null || unassignedStrings.Count == 0)
                        {
                            mWriter.WriteMessage("\nNo unassigned strings found. AddAllInverters has nothing to place.");
                            if (addAllOutcome != null)
                            {
                                // The no-work case is recorded as a success with zero inverters.
                                // The transaction is then committed and the lock released before
                                // returning.
                                addAllOutcome.Succeed(
                                        "0 inverters placed. No unassigned strings found.",
                                        "AddAllInverters completed with no work to do because every string is already assigned or no string polylines were found.")
                                    .AddCount("inverters", 0)
                                    .AddCount("strings", 0);
                                TrackAddAllOutcome();
                            }
                            transaction.Commit();
                            lockDoc.Dispose();
                            return;
                        }
                        // The global device lists are refreshed so the capacity check below sees
                        // the current drawing.
                        App.TryGetDocumentEvents()?.GetAllInverters(mDoc);
                        // Central inverters are checked against the L2 collector list, and every
                        // other device against the inverter list.
                        var cbsInvList = mSettings.UseL2Collectors && placeAsL2 ? App.gL2CollectorList : App.gInverterList;
                        if (cbsInvList != null && cbsInvList.Count > 0)
                        {
                            // Each existing device is measured against its own limit from
                            // GetStringsPerInverter for its number, after FindConnectedCables runs
                            // on it in this transaction.
                            var invsWithCap = new List<Inverter>();
                            foreach (var inv in cbsInvList)
                            {
                                inv.FindConnectedCables(mDb, transaction);
                                int invMaxStrings = GetStringsPerInverter(inv.mNumber);
                                // A device counts as having spare capacity when it holds fewer
                                // strings than its own per-device limit.
                                if (inv.mStrings.Count < invMaxStrings) invsWithCap.Add(inv);
                            }
                            if (invsWithCap.Count > 0)
                            {
                                // This affects only the wording. In L1/L2 mode anything other than
                                // a central inverter is called a combiner box; otherwise the
                                // combiner-box setting decides.
                                bool isCol = mSettings.UseL2Collectors
                                    ? !placeAsL2
                                    : mSettings.UseCombinerBox;
                                string noun = isCol ? "combiner box" : "inverter";
                                string nounPlural = isCol ? "combiner boxes" : "inverters";
                                string ids = string.Join(", ", invsWithCap.Select(existing => existing.mNumber.ToString()));
                                string existingMessage =
                                    $"There {(invsWithCap.Count == 1 ? "is" : "are")} {invsWithCap.Count} existing {(invsWithCap.Count == 1 ? noun : nounPlural)} " +
                                    $"({ids}) with unassigned string capacity.\n\n" +
                                    $"Add All {(string.Concat(nounPlural.Substring(0, 1).ToUpper(), nounPlural.Substring(1)))} creates a fresh set and cannot assign to existing ones.\n\n" +
                                    "Options:\n" +
                                    $"  •  Remove the existing {(invsWithCap.Count == 1 ? noun : nounPlural)}, then run this command again\n" +
                                    $"  •  Assign strings to {(invsWithCap.Count == 1 ? "it" : "them")} manually (select strings → Assign Strings)\n" +
                                    $"  •  Place all {nounPlural} by hand, then use Assign Strings to auto-assign everything at once";
                                // The message box offers only OK, and the command ends after it
                                // whatever the user does.
                                System.Windows.Forms.MessageBox.Show(
                                    existingMessage,
                                    "Existing " + noun + " detected",
                                    System.Windows.Forms.MessageBoxButtons.OK,
                                    System.Windows.Forms.MessageBoxIcon.Information);
                                // A full run always creates a fresh set and never fills existing
                                // devices. Any existing device with spare capacity therefore stops
                                // the command before anything is placed.
                                lockDoc.Dispose();
                                lockDoc = null;
                                return;
                            }
                        }
                        // Bounding box across all strings — works before any inverters are placed
                        Extents3d extents = new Extents3d();
                        // Only strings whose object opens as a Polyline contribute to the box; any
                        // other object is skipped without error.
                        foreach (Cable cable in unassignedStrings)
                        {
                            if (!(transaction.GetObject(cable.mPolylineObjectId, OpenMode.ForRead) is Polyline polyline)) continue;
                            extents.AddExtents(polyline.GeometricExtents);
                        }
                        // These are the corners of the strings' bounding box. leftMostStart, the
                        // lower-left corner, is also the fallback position for any string whose
                        // geometry cannot be read.
                        var firstCorner = new Point2d(extents.MinPoint.X, extents.MinPoint.Y);
                        var leftMostEnd = new Point2d(extents.MinPoint.X, extents.MaxPoint.Y);
                        var rightMostEnd = new Point2d(extents.MaxPoint.X, extents.MaxPoint.Y);
                        var rightMostStart = new Point2d(extents.MaxPoint.X, extents.MinPoint.Y);
                        leftMostStart = firstCorner;
                        // numberOfStrings is fixed here and feeds every later sizing formula,
                        // remainder and message, even after zone sizing replaces the device count.
                        int numberOfStrings = unassignedStrings.Count;
                        // The stopwatch is only handed to the forensic log calls made around an
                        // applied resize.
                        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                        // Compute desired inverter / CB count from unassigned string count.
                        if (stringsPerInverter <= 0) stringsPerInverter = 1;
                        // This is ceiling division. Example: 23 strings at 10 per device gives
                        // floor 2 with 3 left over, so 3 devices and stringsInLast 3. The guard
                        // above keeps the divisor at least 1.
                        desiredInverterCount = (int)Math.Floor((double)numberOfStrings / stringsPerInverter);
                        int stringsInLast = numberOfStrings % stringsPerInverter;
                        if (stringsInLast != 0) desiredInverterCount++;
                        // && binds tighter than ||, so collector mode means L1/L2 with combiner
                        // boxes chosen, or plain mode with the combiner-box setting on.
                        bool isCollectorMode = mSettings.UseL2Collectors && !placeAsL2 || !mSettings.UseL2Collectors && mSettings.UseCombinerBox;
                        // Zone-aware sizing runs only for plain string inverters, not for combiner
                        // boxes or L1/L2. When it runs, the bucket count or the shared allocation
                        // replaces desiredInverterCount.
                        if (!isCollectorMode && !mSettings.UseL2Collectors && HasElectricalZonesConfigured())
                        {
                            zoneSignature = InverterTargetCount.ZoneSignature(mDrawingProperties.Default.ElectricalZones);
                            // Each string is paired with its handle and the zone reported by
                            // GetElectricalZoneForCable. Partition groups the handles against the
                            // configured zone names into named zones, unzoned handles and a count
                            // of tags naming no configured zone.
                            var partition = ZoneInverterAllocation.Partition(
                                unassignedStrings.Select(cable => new KeyValuePair<string, string>(cable.mHandle, GetElectricalZoneForCable(cable))),
                                mDrawingProperties.Default.ElectricalZones.Select(z => z.Name));
                            // Handles must be unique among the unassigned strings. ToDictionary
                            // throws on a duplicate key, and the outer catch reports that as a
                            // failed run.
                            var cablesByHandle = unassignedStrings.ToDictionary(cable => cable.mHandle, StringComparer.Ordinal);
                            // cablesByHandle turns the partition's handles back into Cable
                            // objects, keeping each zone's order as Partition returned it.
                            cablesByZone = partition.Zoned.ToDictionary(
                                zone => zone.Key,
                                zone => zone.Value.Select(handle => cablesByHandle[handle]).ToList(),
                                StringComparer.Ordinal);
                            unzonedCables = partition.Unzoned.Select(handle => cablesByHandle[handle]).ToList();
                            // zoneCounts keeps the partition's zone order, and Allocate receives
                            // it together with the unzoned count and the per-bucket limit.
                            zoneCounts = partition.Zoned.Select(zone => new KeyValuePair<string, int>(zone.Key, zone.Value.Count)).ToList();
                            if (partition.UnknownZoneCount > 0)
                            {
                                // Strings tagged with a deleted zone are counted separately but
                                // are placed together with the unzoned strings.
                                mWriter.WriteMessage($"\nAddAllInverters: {partition.UnknownZoneCount} strings tagged with zones that no longer exist were treated as unzoned");
                            }
                            // allocationStrings is the per-bucket limit passed to Allocate and to
                            // the planner. It starts at the per-device count.
                            int allocationStrings = stringsPerInverter;
                            if (mSettings.NumMppt > 0 && mSettings.StringsPerMppt > 0)
                            {
                                // A bucket never holds more strings than the inverter's MPPT
                                // inputs can take. Example: 12 strings per inverter with 4 MPPTs
                                // of 2 strings each gives 8. The product is taken in long so large
                                // settings cannot overflow before Math.Min.
                                allocationStrings = (int)Math.Min(stringsPerInverter, (long)mSettings.NumMppt * mSettings.StringsPerMppt);
                            }
                            // Each share returned here is planned on its own in the loop below, so
                            // no bucket mixes strings from two shares.
                            zoneAllocation = ZoneInverterAllocation.Allocate(zoneCounts, unzonedCables.Count, allocationStrings);
                            foreach (var group in GetPanelGroupData(transaction))
                            {
                                // The longer side of the first panel group with a valid module
                                // size becomes the length unit for planning, refinement and swaps.
                                // It stays 1.0 when no group qualifies.
                                if (group.panelDef == null || group.panelDef.mWidth <= 0 || group.panelDef.mHeight <= 0) continue;
                                minRefinedSize = Math.Max(group.panelDef.mWidth, group.panelDef.mHeight);
                                break;
                            }
                            foreach (var cable in unassignedStrings)
                            {
                                // Each string's centroid is the plain average of its polyline
                                // vertices. A string without readable geometry is placed at the
                                // lower-left corner and given that single point, so every handle
                                // has at least one point for the planners.
                                double cx = leftMostStart.X;
                                double cy = leftMostStart.Y;
                                var cablePts = new List<(double X, double Y)>();
                                if (transaction.GetObject(cable.mPolylineObjectId, OpenMode.ForRead) is Polyline polyline && polyline.NumberOfVertices > 0)
                                {
                                    cx = 0.0;
                                    cy = 0.0;
                                    for (int pi = 0; pi < polyline.NumberOfVertices; pi++)
                                    {
                                        var pt = polyline.GetPoint2dAt(pi);
                                        cablePts.Add((pt.X, pt.Y));
                                        cx += pt.X;
                                        cy += pt.Y;
                                    }
                                    // Example: vertices (0, 0), (4, 0) and (4, 2) give the
                                    // centroid (2.67, 0.67).
                                    cx /= polyline.NumberOfVertices;
                                    cy /= polyline.NumberOfVertices;
                                }
                                zoneCentroidsByHandle[cable.mHandle] = (cx, cy);
                                if (cablePts.Count == 0) cablePts.Add((cx, cy));
                                zonePointsByHandle[cable.mHandle] = cablePts;
                            }
                            // This is how far a zone's leftover strings may be shared into another
                            // zone's inverter, measured in module lengths. Example: a module whose
                            // long side is 2.0 gives 16.0.
                            maxShift = 8.0 * minRefinedSize;
                            // One ZoneDemand per bucket is collected across all shares. The shared
                            // allocation therefore sees every bucket with its zone name and string
                            // count.
                            var zoneDemandList = new List<ZoneDemand>();
                            foreach (var share in zoneAllocation.Shares)
                            {
                                // A share with no zone name is the unzoned group.
                                var shareCables = share.ZoneName == null
                                    ? unzonedCables
                                    : cablesByZone[share.ZoneName];
                                var pointsList = shareCables.Select(c => zonePointsByHandle[c.mHandle]).ToList();
                                // Plan returns buckets of indexes into pointsList. That list lines
                                // up with shareCables, so each index maps straight back to a cable
                                // and its handle.
                                var buckets = ArrayInverterPlanner.Plan(pointsList, allocationStrings, minRefinedSize, 1.6, ArrayInverterPlanner.JoinGapL);
                                // lengths also lines up with pointsList, giving the swapper each
                                // string's panel count.
                                var lengths = shareCables.Select((c, _) =>
                                {
                                    // A missing or non-numeric panel count parses as 0.
                                    int.TryParse(c.mCableData?.mNumPanels, out int panels);
                                    return panels;
                                }).ToList();
                                // When the swapper reports invalid input, the planner's buckets
                                // are kept unchanged. bucketsChanged only flips for a valid result
                                // that actually swapped strings.
                                var refined = InverterBucketSwapper.Improve(pointsList, buckets, minRefinedSize, lengths);
                                var swappedBuckets = refined.Invalid ? buckets : refined.Buckets;
                                if (!refined.Invalid && refined.Swaps > 0)
                                {
                                    bucketsChanged = true;
                                }
                                if (refined.Swaps > 0)
                                {
                                    mWriter.WriteMessage($"\nAddAllInverters: zone \"{share.ZoneName ?? ""}\" swapped {refined.Swaps} string(s) between inverters ({refined.Before:F2} to {refined.After:F2}).");
                                }
                                // Both bucket sets are kept as handle lists, because the
                                // shared-allocation check below can revert to initialBuckets.
                                foreach (var b in buckets)
                                {
                                    initialBuckets.Add(b.Select(i => shareCables[i].mHandle).ToList());
                                }
                                foreach (var b in swappedBuckets)
                                {
                                    selectedBuckets.Add(b.Select(i => shareCables[i].mHandle).ToList());
                                    // One demand is added per bucket, in the same order as
                                    // selectedBuckets, so bucket indexes in the shared allocation
                                    // refer back into selectedBuckets.
                                    zoneDemandList.Add(new ZoneDemand { ZoneName = share.ZoneName, Strings = b.Count });
                                }
                                // The log shows each final bucket's string count in order, for
                                // example 10,10,4 for three inverters.
                                mWriter.WriteMessage($"\nAddAllInverters: zone \"{share.ZoneName ?? ""}\" {swappedBuckets.Count} inverter(s) by array ({string.Join(",", swappedBuckets.Select(b => b.Count))})");
                            }
                            // From here the bucket count drives sizing. stringsInLast is the last
                            // bucket's size modulo the per-inverter count, so a full last bucket
                            // reads as 0 and does not trigger the low-utilization review.
                            desiredInverterCount = selectedBuckets.Count;
                            stringsInLast = selectedBuckets.Count == 0 ? 0 : selectedBuckets[selectedBuckets.Count - 1].Count % stringsPerInverter;
                            if (mSettings.NumMppt > 0 && mSettings.StringsPerMppt > 0)
                            {
                                // Shared allocation needs the MPPT layout, so it only runs when
                                // both MPPT settings are positive.
                                List<IReadOnlyList<(double X, double Y)>> bucketPoints = selectedBuckets
                                    .Select(bucket => (IReadOnlyList<(double X, double Y)>)bucket
                                        .SelectMany(handle => zonePointsByHandle[handle])
                                        .ToList())
                                    .ToList();
                                try
                                {
                                    // AllocateShared receives one demand per bucket, each bucket's
                                    // points, both MPPT settings and maxShift. It returns a total
                                    // inverter count and, for each inverter, the zone slots it
                                    // serves.
                                    sharedAllocation = ZoneInverterAllocation.AllocateShared(
                                        zoneDemandList,
                                        bucketPoints,
                                        mSettings.NumMppt,
                                        mSettings.StringsPerMppt,
                                        maxShift);
                                    // The swapped buckets are kept only if allocating the
                                    // unswapped buckets gives the same shared inverters. Otherwise
                                    // the unswapped buckets and their allocation are used, so the
                                    // inverter count matches the plan made before swapping.
                                    if (bucketsChanged)
                                    {
                                        // Swapped strings must keep the shared-zone count.
                                        SharedAllocation swapped;
                                        try
                                        {
                                            var initialPoints = initialBuckets
                                                .Select(bucket => (IReadOnlyList<(double X, double Y)>)bucket
                                                    .SelectMany(handle => zonePointsByHandle[handle])
                                                    .ToList())
                                                .ToList();
                                            swapped = ZoneInverterAllocation.AllocateShared(
                                                zoneDemandList,
                                                initialPoints,
                                                mSettings.NumMppt,
                                                mSettings.StringsPerMppt,
                                                maxShift);
                                        }
                                        catch (Exception)
                                        {
                                            // If allocating the unswapped buckets fails, the
                                            // buckets are reverted before rethrowing. The catch
                                            // below then drops shared allocation and counts the
                                            // reverted buckets.
                                            selectedBuckets.Clear();
                                            selectedBuckets.AddRange(initialBuckets);
                                            throw;
                                        }
                                        // SameInverters compares the allocation from the unswapped
                                        // buckets with the one from the swapped buckets.
                                        if (!ZoneInverterAllocation.SameInverters(swapped, sharedAllocation))
                                        {
                                            // The total with swaps is kept before sharedAllocation
                                            // is replaced, so the message can report both counts.
                                            int swappedInverters = sharedAllocation.TotalInverters;
                                            selectedBuckets.Clear();
                                            selectedBuckets.AddRange(initialBuckets);
                                            sharedAllocation = swapped;
                                            // The message gives the planned total without swaps
                                            // first and the total with swaps second.
                                            mWriter.WriteMessage(
                                                "\nAddAllInverters: string swaps kept off, because they would " +
                                                $"change shared inverters ({swapped.TotalInverters} planned, {swappedInverters} with swaps).");
                                        }
                                    }
                                    // A zone whose leftover strings found a free MPPT only beyond
                                    // maxShift keeps its own inverter, and its distance is
                                    // reported.
                                    foreach (var kv in sharedAllocation.GapRejectedRemainders)
                                    {
                                        // Distances print with no decimals, and maxShift is
                                        // printed as the limit for comparison.
                                        mWriter.WriteMessage($"\nAddAllInverters: zone \"{kv.Key}\" kept its own inverter; nearest zone with a free MPPT is {kv.Value:F0} away (limit {maxShift:F0})");
                                    }
                                    // From here the shared allocation's total, not the bucket
                                    // count, is the device count.
                                    desiredInverterCount = sharedAllocation.TotalInverters;
                                }
                                catch (Exception sharedEx)
                                {
                                    // Any failure here, including the rethrow after reverting,
                                    // leaves one inverter per bucket. With no shared allocation,
                                    // the later assignment uses no shared MPPT ranges and no
                                    // shared zone layout.
                                    sharedAllocation = null;
                                    desiredInverterCount = selectedBuckets.Count;
                                    mWriter.WriteMessage($"\nAddAllInverters: shared-zone allocation skipped: {sharedEx.Message}");
                                }
                            }
                        }

                        // L2Collector (central inverter) sizing: run the sizer so the recommended
                        // central-inverter count and strings per inverter flow into placement.
                        if (mSettings.UseL2Collectors && placeAsL2)
                        {
                            // For central inverters the sizer's recommendation overrides the
                            // string-based count. The rated maximum strings per inverter is
                            // preferred over the average; the average, at least 1, is used only
                            // when no rating is known.
                            stringSizing = TryRecommendL2InverterSizing(transaction);
                            if (stringSizing != null && stringSizing.InverterCount > 0)
                            {
                                desiredInverterCount = stringSizing.InverterCount;
                                int invRatedMax = stringSizing.Inverter?.MaxStringsPerInverter ?? 0;
                                int stringsPerInv = invRatedMax > 0 ? invRatedMax : Math.Max(1, stringSizing.AverageStringsPerInverter);
                                stringsPerInverter = stringsPerInv;
                                // Example: a rated maximum of 0 and an average of 12 give 12 per
                                // inverter, and 100 strings then leave 4 for the last one.
                                stringsInLast = numberOfStrings % stringsPerInverter;

                                // The recommendation and the chosen inverter's MPPT data are
                                // written to both settings stores before the user confirms, so
                                // they stay saved even if the confirmation is declined.
                                mSettings.SuggestedInverterCount = stringSizing.InverterCount;
                                mSettings.SuggestedStringsPerInverter = stringSizing.AverageStringsPerInverter;
                                Properties.Settings.Default.SuggestedInverterCount = stringSizing.InverterCount;
                                Properties.Settings.Default.SuggestedInverterCountA = stringSizing.InverterCount;
                                Properties.Settings.Default.SuggestedStringsPerInverter = stringSizing.AverageStringsPerInverter;

                                // Each inverter detail is written only when it is present and
                                // positive, or non-blank for the name. A missing value leaves the
                                // previous setting in place.
                                if (!string.IsNullOrWhiteSpace(stringSizing.Inverter?.DisplayName))
                                    Properties.Settings.Default.L2InverterSelection = stringSizing.Inverter.DisplayName;
                                if (stringSizing.Inverter?.MaxMpptInputs > 0)
                                    Properties.Settings.Default.L2NumMppt = stringSizing.Inverter.MaxMpptInputs;
                                if (stringSizing.Inverter?.StringsPerMpptInput > 0)
                                    Properties.Settings.Default.L2StringsPerMppt = stringSizing.Inverter.StringsPerMpptInput;

                                Properties.Settings.Default.Save();
                                mSettings.Save();

                                if (!ConfirmL2InverterSizing(stringSizing))
                                {
                                    // Declining the sizing ends the command. The transaction is
                                    // committed even though nothing was placed.
                                    transaction.Commit();
                                    lockDoc.Dispose();
                                    return;
                                }
                            }
                        }

                        bool useFixedCount = false;
                        int fixedInverterCount = 0;
                        if (isCollectorMode)
                        {
                            // The StringSizer combiner count is the target that a forced count
                            // would use.
                            int collectorTargetCount = mSettings.SuggestedCombinerCount;
                            // In collector mode, ResolveBlockCount decides whether the StringSizer
                            // combiner count is forced. It is told whether zone allocation ran.
                            desiredInverterCount = ZoneInverterAllocation.ResolveBlockCount(
                                desiredInverterCount, zoneAllocation != null,
                                collectorTargetCount, out useFixedCount);
                            if (useFixedCount)
                            {
                                // A forced count equals the StringSizer target exactly. The
                                // message shows strings per box as "?" when no suggestion is
                                // stored.
                                fixedInverterCount = collectorTargetCount;
                                mWriter.WriteMessage(string.Format("\nCombiner count forced to {0} (StringSizer recommendation, {1} strings/box).",
                                    fixedInverterCount,
                                    mSettings.SuggestedStringsPerCombiner > 0 ? mSettings.SuggestedStringsPerCombiner.ToString() : "?"));
                            }
                            else if (zoneAllocation == null && mSettings.UseL2Collectors)
                            {
                                // Without a forced count or zones in L1/L2 mode, the box count is
                                // one per MPPT of each central inverter. Existing central
                                // inverters are counted first, falling back to the suggested
                                // count. Example: 2 central inverters with 6 MPPTs gives 12 boxes.
                                int centralCount = App.gL2CollectorList != null ? App.gL2CollectorList.Count : 0;
                                // When the drawing holds no central inverter, the suggested
                                // central-inverter count is used instead.
                                if (centralCount == 0) centralCount = mSettings.SuggestedInverterCount;
                                int mpptsPerCentral = mSettings.NumMppt;
                                // Example: no central inverters and no suggestion leave
                                // centralCount at 0, so no count is forced and the string-based
                                // count stands.
                                if (centralCount > 0 && mpptsPerCentral > 0)
                                {
                                    fixedInverterCount = centralCount * mpptsPerCentral;
                                    useFixedCount = true;
                                    mWriter.WriteMessage(string.Format("\nCombiner count forced to {0} (L1/L2 fallback: {1} central × {2} MPPT). Run StringSizer to use the datasheet-aware count instead.",
                                        fixedInverterCount, centralCount, mpptsPerCentral));
                                }
                            }
                            if (useFixedCount)
                            {
                                // Example: 23 strings over 3 boxes gives stringsInLast 2.
                                desiredInverterCount = fixedInverterCount;
                                // With a fixed count, stringsInLast becomes the remainder over the
                                // box count rather than over the box size.
                                stringsInLast = numberOfStrings % fixedInverterCount;
                            }
                        }

                        // deviceKind and its plural follow collector mode and are used in every
                        // message and dialog from here on.
                        string deviceKind = isCollectorMode ? "combiner box" : "inverter";
                        string deviceKindPlural = isCollectorMode ? "combiner boxes" : "inverters";
                        if (zoneAllocation != null)
                        {
                            // This message records that the StringSizer combiner suggestion was
                            // not applied because zones set the count.
                            mWriter.WriteMessage(string.Format(
                                "\nAddAllInverters: electrical zones set {0} {1}; StringSizer suggestion {2} not applied",
                                desiredInverterCount, deviceKindPlural, mSettings.SuggestedCombinerCount));
                            // The zone result is stored in the drawing together with its string
                            // count and zone signature, so a later read can tell whether zones or
                            // strings have changed since.
                            mDrawingProperties.Default.ZoneAllocatedInverters = desiredInverterCount;
                            mDrawingProperties.Default.ZoneAllocatedStrings = numberOfStrings;
                            mDrawingProperties.Default.ZoneAllocatedSignature = zoneSignature;
                            mDrawingProperties.Save();
                        }

                        // Mismatch-warning dialog between the StringSizer recommendation and the drawing.
                        int sugCount = mSettings.SuggestedInverterCount;
                        int sugPerInv = mSettings.SuggestedStringsPerInverter;
                        // The StringSizer mismatch check applies to plain mode and to central
                        // inverters, never to L1/L2 combiner boxes. It is skipped when the sizer
                        // already ran in this command.
                        bool showMismatchDialog = !mSettings.UseL2Collectors || placeAsL2;
                        if (showMismatchDialog && stringSizing == null
                            && sugCount > 0 && sugCount != desiredInverterCount)
                        {
                            string deviceLabel = deviceKindPlural;
                            // Example: a suggestion of 5 while the drawing yields 6 shows both
                            // counts and asks whether to proceed with 6.
                            string mismatchMessage = string.Format(
                                "The StringSizer recommended {0} {1} ({2} strings each), but the current drawing has {3} unassigned strings which yields {4} {1} ({5} strings each).\n\n" +
                                "This may indicate the array module count has changed since sizing.\n\n" +
                                "Proceed with {4} {1}?",
                                sugCount, deviceLabel,
                                sugPerInv > 0 ? sugPerInv.ToString() : "?",
                                numberOfStrings, desiredInverterCount, stringsPerInverter);
                            // Yes is the default, so automation, which shows no dialog, proceeds
                            // with the drawing-derived count.
                            DialogResult resp = DialogResult.Yes;
                            // Under map automation no dialog is shown, and the drawing-derived
                            // count is kept.
                            if (states)
                            {
                                mWriter.WriteMessage($"\nAddAllInverters: automation, kept {desiredInverterCount} {deviceLabel} (StringSizer suggested {sugCount})");
                            }
                            else
                            {
                                resp = MessageBox.Show(mismatchMessage, string.Concat(deviceLabel.Substring(0, 1).ToUpper(), deviceLabel.Substring(1), " count differs from StringSizer"),
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                            }
                            if (resp == DialogResult.No)
                            {
                                // Declining commits this transaction and ends the command with
                                // nothing placed. A zone result saved above stays in the drawing.
                                transaction.Commit();
                                lockDoc.Dispose();
                                lockDoc = null;
                                return;
                            }
                        }
                        else if (showMismatchDialog && stringSizing == null && sugCount > 0)
                        {
                            // This branch only logs that the stored suggestion matches the
                            // drawing; it shows no dialog.
                            mWriter.WriteMessage(string.Format(
                                "\nStringSizer recommendation: {0} {1} - matches drawing.",
                                sugCount, deviceKindPlural));
                        }

                        // Pattern detection - check if last inverter would be < 50% utilized.
                        string collectorLabel = deviceKind;
                        bool runPatternDialog;
                        // A fixed count is always reviewed. Otherwise the review runs only when
                        // the last device would be under half full. Example: 3 strings over 10
                        // inputs is 30%, so the review runs.
                        if (useFixedCount)
                        {
                            runPatternDialog = true;
                        }
                        else
                        {
                            runPatternDialog = false;
                            if (stringsInLast > 0)
                            {
                                double lastInvUtilization = ((double)stringsInLast / stringsPerInverter) * 100.0;
                                runPatternDialog = lastInvUtilization < 50.0;
                            }
                        }
                        // Under automation with a fixed count there is no dialog, and the run
                        // stops if the boxes cannot hold all strings.
                        if (useFixedCount && states)
                        {
                            // FixedCountHasCapacity checks the fixed box count, box size and
                            // string count. Failing it commits and stops with nothing placed.
                            if (!ZoneInverterAllocation.FixedCountHasCapacity(fixedInverterCount, stringsPerInverter, numberOfStrings))
                            {
                                mWriter.WriteMessage(
                                    $"\nAddAllInverters: automation, {fixedInverterCount} {deviceKindPlural} at {stringsPerInverter} inputs cannot hold {numberOfStrings} strings; run StringSizer or raise the box size");
                                transaction.Commit();
                                lockDoc.Dispose();
                                lockDoc = null;
                                return;
                            }
                            mWriter.WriteMessage(
                                $"\nAddAllInverters: automation, kept {fixedInverterCount} {deviceKindPlural} at {stringsPerInverter} inputs (capacity ok)");
                        }
                        else if (runPatternDialog && states)
                        {
                            // A last device with no remainder is reported as 100% full.
                            double inPct = stringsInLast > 0 ? ((double)stringsInLast / stringsPerInverter) * 100.0 : 100.0;
                            mWriter.WriteMessage(
                                $"\nAddAllInverters: automation, last {collectorLabel} {inPct:F0}% full, no resize");
                        }
                        else if (runPatternDialog && zoneAllocation != null)
                        {
                            // Zones fix the count here, so the review is only logged, and the zone
                            // result is saved again.
                            mWriter.WriteMessage(
                                $"\nAddAllInverters: electrical zones set {desiredInverterCount} {deviceKindPlural}; resize review skipped");
                            mDrawingProperties.Default.ZoneAllocatedInverters = desiredInverterCount;
                            mDrawingProperties.Default.ZoneAllocatedStrings = numberOfStrings;
                            mDrawingProperties.Default.ZoneAllocatedSignature = zoneSignature;
                            mDrawingProperties.Save();
                        }
                        // This makes the final decision on whether to show the resize dialog; the
                        // branches above only log.
                        runPatternDialog = ZoneInverterAllocation.ShouldOfferResize(
                            zoneAllocation != null, states, runPatternDialog);
                        if (runPatternDialog)
                        {
                            // choice and recommendedSize come from the dialog, or from the
                            // fallback prompts when the dialog throws.
                            CombinerResizeChoice choice;
                            int recommendedSize;
                            // A fixed count gets the fixed-count prompt, which is given the box
                            // count and size. Otherwise the plain prompt is given only the string
                            // count and size.
                            try
                            {
                                (choice, recommendedSize) = useFixedCount
                                    ? CombinerResizeDialog.PromptFixedCount(collectorLabel, numberOfStrings, fixedInverterCount, stringsPerInverter, null)
                                    : CombinerResizeDialog.Prompt(collectorLabel, numberOfStrings, stringsPerInverter);
                            }
                            catch (Exception resizeEx)
                            {
                                // The fallback offers only keep or cancel, so ApplyRecommended can
                                // come only from the dialog itself.
                                mWriter.WriteMessage("\nResize dialog failed (" + resizeEx.Message + "), falling back.");
                                if (useFixedCount)
                                {
                                    // This is the ceiling of strings per box, shown in the
                                    // fallback prompt. Example: 23 strings over 3 boxes gives 8.
                                    int perMpptLoad = (numberOfStrings + fixedInverterCount - 1) / fixedInverterCount;
                                    // Yes keeps the configured size, and any other answer cancels
                                    // the command.
                                    choice = MessageBox.Show(
                                        string.Format("Configured {0} size ({1} inputs) is too small for the per-MPPT load ({2} strings).\n\nPlace anyway with the configured size?",
                                            collectorLabel, stringsPerInverter, perMpptLoad),
                                        string.Concat(collectorLabel.Substring(0, 1).ToUpper(), collectorLabel.Substring(1), " size too small"),
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes
                                        ? CombinerResizeChoice.KeepCurrent
                                        : CombinerResizeChoice.Cancelled;
                                }
                                else
                                {
                                    double lastUtilization = ((double)stringsInLast / stringsPerInverter) * 100.0;
                                    choice = MessageBox.Show(
                                        string.Format("The last {0} will only have {1} of {2} strings ({3:F0}% utilization).\n\nProceed anyway?",
                                            collectorLabel, stringsInLast, stringsPerInverter, lastUtilization),
                                        "Low utilization on last " + collectorLabel,
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes
                                        ? CombinerResizeChoice.KeepCurrent
                                        : CombinerResizeChoice.Cancelled;
                                }
                                // After a fallback the recommended size equals the current size,
                                // so the apply step below is skipped.
                                recommendedSize = stringsPerInverter;
                            }
                            if (choice == CombinerResizeChoice.Cancelled)
                            {
                                // Cancelling commits this transaction and ends the command with
                                // nothing placed.
                                transaction.Commit();
                                lockDoc.Dispose();
                                lockDoc = null;
                                return;
                            }
                            // Applying a recommendation changes the box size. With a fixed count
                            // the number of boxes stays and only the remainder is recomputed.
                            // Otherwise the count is recomputed by ceiling division with the new
                            // size.
                            if (choice == CombinerResizeChoice.ApplyRecommended && recommendedSize != stringsPerInverter)
                            {
                                int previousInverterTarget = desiredInverterCount;
                                int previousSizePerDevice = stringsPerInverter;
                                // The same forensic log is written before and after the change, so
                                // the pair shows the device count and size on both sides of the
                                // resize.
                                LogStep4OptimizationForensics(
                                    "pre-apply-recommended-rebalance",
                                    previousInverterTarget,
                                    0,
                                    numberOfStrings,
                                    previousSizePerDevice,
                                    numberOfStrings,
                                    sw,
                                    "recommended_strings_per_inverter=" + recommendedSize);
                                mWriter.WriteMessage($"\nResizing {collectorLabel}s from {stringsPerInverter} → {recommendedSize} inputs per box (per dialog).");
                                // From here the new size feeds the cloud batches, the point-count
                                // normalisation, the grid fallback and manual string selection.
                                stringsPerInverter = recommendedSize;
                                // The new size is saved as the combiner box connection setting for
                                // fixed-count runs and for any device other than a central
                                // inverter.
                                bool userDrivenCustomSize = useFixedCount || !placeAsL2;
                                if (userDrivenCustomSize)
                                {
                                    Properties.Settings.Default.CombinerBoxConnections = recommendedSize;
                                    Properties.Settings.Default.Save();
                                }
                                if (useFixedCount)
                                {
                                    stringsInLast = numberOfStrings % fixedInverterCount;
                                }
                                else
                                {
                                    // Example: 23 strings at a new size of 8 give floor 2 with 7
                                    // left over, so 3 devices.
                                    desiredInverterCount = (int)Math.Floor((double)numberOfStrings / stringsPerInverter);
                                    stringsInLast = numberOfStrings % stringsPerInverter;
                                    if (stringsInLast != 0) desiredInverterCount++;
                                }
                                LogStep4OptimizationForensics(
                                    "post-apply-recommended-rebalance",
                                    desiredInverterCount,
                                    0,
                                    numberOfStrings,
                                    stringsPerInverter,
                                    numberOfStrings,
                                    sw,
                                    $"previous_inverter_count={previousInverterTarget};previous_strings_per_inverter={previousSizePerDevice}");
                            }
                        }

                        // The fallback grid starts square and grows alternately by a column and a
                        // row until it has at least one cell per device. Example: 7 devices gives
                        // 2×2, then 3×2 (6 cells), then 3×3 (9 cells).
                        int gridSide = (int)Math.Floor(Math.Sqrt(desiredInverterCount));
                        if (gridSide < 1) gridSide = 1;
                        int gridCols = gridSide;
                        int gridRows = gridSide;
                        bool addCol = true;
                        while (gridCols * gridRows < desiredInverterCount)
                        {
                            if (addCol) gridCols++; else gridRows++;
                            addCol = !addCol;
                        }
                        // Cell width and height divide the strings' bounding box evenly.
                        var colSpacing = leftMostStart.GetDistanceTo(rightMostStart) / gridCols;
                        // Example: a box 200 tall over 2 rows gives rows 100 apart.
                        var rowSpacing = leftMostStart.GetDistanceTo(leftMostEnd) / gridRows;

                        int gridNum = 0;
                        // Cells are numbered column by column from the lower-left corner and keyed
                        // by that number, matching the device index used in the placement loop.
                        for (int col = 0; col < gridCols; col++)
                            for (int row = 0; row < gridRows; row++)
                            {
                                // The four points span the cell from (col, row) to (col + 1, row +
                                // 1) in spacing units, measured from the lower-left corner of the
                                // strings' box.
                                var topLeft = leftMostStart.AddXY(colSpacing * col, rowSpacing * row);
                                var bottomLeftCell = leftMostStart.AddXY(colSpacing * col, rowSpacing * (row + 1));
                                var bottomRight = leftMostStart.AddXY(colSpacing * (col + 1), rowSpacing * (row + 1));
                                var topRight = leftMostStart.AddXY(colSpacing * (col + 1), rowSpacing * row);
                                // The flags mark cells on the first row, last row, first column
                                // and last column, in that order.
                                var gridCell = new GridCell(gridNum++, col, row, topLeft, bottomLeftCell, bottomRight, topRight,
                                    row == 0, row == (gridRows - 1), col == 0, col == (gridCols - 1));
                                // Cell numbers run from 0 upward with no gaps, so every slot below
                                // the cell count has a cell.
                                gridCells.Add(gridCell.mCellNum, gridCell);
                            }

                        // A fixed count uses the local engine. If that engine fills
                        // inverterDetailDictionary, the cloud step below is skipped; if it throws
                        // before storing any position, the cloud step runs.
                        if (useFixedCount)
                        {
                            // The progress window stays open through the local engine and is
                            // closed on each path out of it.
                            ProgressHelper.Show($"Local engine: placing {desiredInverterCount} {deviceKindPlural}...");
                            try
                            {
                                // The command returns without placing anything when
                                // NecEditionGate.Ensure refuses; the progress window is closed
                                // first.
                                if (!NecEditionGate.Ensure(mDoc))
                                {
                                    ProgressHelper.Close();
                                    return;
                                }

                                // Panel groups are read through a CombinerAutoCmd helper. A short
                                // transaction of their own then turns them into engine inputs with
                                // resolved coordinates and layer names.
                                CombinerAutoCmd helper = new CombinerAutoCmd();
                                var panelGroups = helper.ReadAllPanelGroupData(false);
                                List<ObteVio.CombinerPlacement.PanelGroupInputXY> panelGroupInputs;
                                List<string> panelLayerNames;
                                using (var pgTr = mDb.TransactionManager.StartTransaction())
                                {
                                    panelGroupInputs = helper.BuildPanelGroupInputsWithCoordResolution(
                                        panelGroups, mDb, pgTr, out panelLayerNames);
                                    pgTr.Commit();
                                }

                                // The detected alleys feed two things: the logged aisle count and
                                // the mount edges below. Both use only the inter-group kind.
                                var alleys = ObteVio.CombinerPlacement.AlleyDetector.Detect(panelGroupInputs);
                                int aisleCount = 0;
                                foreach (var a in alleys)
                                    if (a.Kind == ObteVio.CombinerPlacement.AlleyKind.InterGroup) aisleCount++;
                                mWriter.WriteMessage($"\nLocal engine: {panelGroupInputs.Count} panel groups, {aisleCount} aisles detected.");

                                // Initial even split of the strings over the fixed box count.
                                int coordBoxStringsPerTarget = (numberOfStrings + fixedInverterCount - 1) / fixedInverterCount;
                                // Example: 23 strings over 3 boxes gives 8 per box, filled in
                                // string order as 8, 8 and 7. The last box takes any overflow,
                                // because boxIdx never moves past it.
                                int boxIdx = 0;
                                int filled = 0;
                                foreach (var cable in unassignedStrings)
                                {
                                    // Each box's list is created on first use. Only
                                    // "string_handle" carries a value; the other keys are empty.
                                    if (!allPreAssignedStrings.ContainsKey(boxIdx)) allPreAssignedStrings[boxIdx] = new List<Dictionary<string, string>>();
                                    allPreAssignedStrings[boxIdx].Add(new Dictionary<string, string> { { "string_handle", cable.mHandle }, { "group_handle", "" }, { "start_coordinate", "" }, { "end_coordinate", "" } });
                                    filled++;
                                    if (filled >= coordBoxStringsPerTarget && boxIdx < fixedInverterCount - 1)
                                    {
                                        boxIdx++;
                                        filled = 0;
                                    }
                                }

                                // Outer footprints and extents of each panel group outline.
                                var outerFootprints = new List<List<Point2d>>();
                                // outerExtents holds one rectangle per accepted outline.
                                // outerFootprints keeps the full vertex lists used for inside
                                // tests and passed to the optimizer.
                                var outerExtents = new Dictionary<string, List<(double XMin, double XMax, double YMin, double YMax)>>();
                                using (var outlineTr = mDb.TransactionManager.StartTransaction())
                                {
                                    // Outline extents are grouped by panel group key, so mount
                                    // sites can later be matched to mount edges of the same group.
                                    for (int gi = 0; gi < panelGroups.Count; gi++)
                                    {
                                        var pg = panelGroups[gi];
                                        // A group without a handle gets a positional key so its
                                        // outlines still get an entry.
                                        string gid = pg?.handle ?? ("pg" + gi.ToString());
                                        try
                                        {
                                            var polylines = pg.GetPolylineOutlines(outlineTr);
                                            if (!outerExtents.ContainsKey(gid))
                                                outerExtents[gid] = new List<(double XMin, double XMax, double YMin, double YMax)>();
                                            foreach (var pl in polylines)
                                            {
                                                var verts = new List<Point2d>();
                                                // The starting bounds let the first vertex set all
                                                // four values.
                                                double vxmin = double.MaxValue, vxmax = double.MinValue;
                                                double vymin = double.MaxValue, vymax = double.MinValue;
                                                for (int vi = 0; vi < pl.NumberOfVertices; vi++)
                                                {
                                                    var pt = pl.GetPoint2dAt(vi);
                                                    verts.Add(pt);
                                                    if (pt.X < vxmin) vxmin = pt.X;
                                                    if (pt.X > vxmax) vxmax = pt.X;
                                                    if (pt.Y < vymin) vymin = pt.Y;
                                                    if (pt.Y > vymax) vymax = pt.Y;
                                                }
                                                // Only outlines with at least three vertices count
                                                // as footprints.
                                                if (verts.Count >= 3)
                                                {
                                                    outerFootprints.Add(verts);
                                                    outerExtents[gid].Add((vxmin, vxmax, vymin, vymax));
                                                }
                                            }
                                        }
                                        catch { /* per-group outline read failure is non-fatal */ }
                                    }
                                    outlineTr.Commit();
                                }

                                // Group bounds from panel centres.
                                var groupBounds = new List<(string GroupId, double XMin, double XMax, double YMin, double YMax, double XMid)>();
                                foreach (var input in panelGroupInputs)
                                {
                                    // A group with no panels keeps these starting bounds. Its
                                    // height then comes out negative and is floored to 1.0 below.
                                    double pxmin = double.MaxValue, pxmax = double.MinValue;
                                    double pymin = double.MaxValue, pymax = double.MinValue;
                                    foreach (var panel in input.Panels)
                                    {
                                        if (panel.Center.X < pxmin) pxmin = panel.Center.X;
                                        if (panel.Center.X > pxmax) pxmax = panel.Center.X;
                                        if (panel.Center.Y < pymin) pymin = panel.Center.Y;
                                        if (panel.Center.Y > pymax) pymax = panel.Center.Y;
                                    }
                                    // XMid is the centre between the outermost panel centres and
                                    // appears only in the per-box log.
                                    groupBounds.Add((input.GroupId, pxmin, pxmax, pymin, pymax, (pxmin + pxmax) * 0.5));
                                }
                                var boundsById = new Dictionary<string, (double XMin, double XMax, double YMin, double YMax, double Height)>();
                                foreach (var bounds in groupBounds)
                                {
                                    // Group heights are floored at 1.0 so the tolerances derived
                                    // from them never reach zero.
                                    double height = bounds.YMax - bounds.YMin;
                                    if (height < 1.0) height = 1.0;
                                    // If a GroupId appears twice, only its first entry is kept.
                                    if (!boundsById.ContainsKey(bounds.GroupId))
                                        boundsById[bounds.GroupId] = (bounds.XMin, bounds.XMax, bounds.YMin, bounds.YMax, height);
                                }

                                // Segments lying inside another group are excluded as mount candidates.
                                var innerSegments = new HashSet<string>();
                                foreach (var inner in groupBounds)
                                {
                                    foreach (var outer in groupBounds)
                                    {
                                        if (inner.GroupId == outer.GroupId) continue;
                                        // A group counts as inner when its panel-centre box lies
                                        // within another group's box, allowing 1% of the taller of
                                        // the two heights. Inner groups never get mount edges.
                                        double tolerance = Math.Max(inner.YMax - inner.YMin, outer.YMax - outer.YMin) * 0.01;
                                        if (inner.XMin >= outer.XMin - tolerance && inner.XMax <= outer.XMax + tolerance
                                            && inner.YMin >= outer.YMin - tolerance && inner.YMax <= outer.YMax + tolerance)
                                        {
                                            // Example: heights of 100 and 400 give a tolerance of
                                            // 4, so the inner box may reach 4 past the outer box
                                            // on any side.
                                            innerSegments.Add(inner.GroupId);
                                            break;
                                        }
                                    }
                                }
                                if (innerSegments.Count > 0)
                                {
                                    mWriter.WriteMessage(string.Format("\nLocal engine: {0} inner segments excluded: {1}", innerSegments.Count, string.Join(", ", innerSegments)));
                                }

                                // Each mount edge records the group, the edge's Y, whether it is
                                // the south edge and the aisle's mid Y.
                                var mountEdges = new List<(string GroupId, double EdgeY, bool IsSouth, double AisleY)>();
                                var aisleYs = new List<double>();
                                foreach (var alley in alleys)
                                {
                                    if (alley.Kind != ObteVio.CombinerPlacement.AlleyKind.InterGroup) continue;
                                    // An aisle whose mid Y lies within half an aisle width of one
                                    // already seen is counted once. This only affects the logged
                                    // count.
                                    double aisleY = (alley.StartWorld.Y + alley.EndWorld.Y) * 0.5;
                                    bool knownAisle = false;
                                    for (int ai = 0; ai < aisleYs.Count; ai++)
                                    {
                                        // Example: an aisle 10 wide at mid Y 50 matches one
                                        // already at Y 53, since 3 is less than 5.
                                        if (Math.Abs(aisleYs[ai] - aisleY) < alley.Width * 0.5)
                                        {
                                            knownAisle = true;
                                            break;
                                        }
                                    }
                                    if (!knownAisle) aisleYs.Add(aisleY);
                                    // Both groups on either side of an aisle can receive a mount
                                    // edge facing it.
                                    foreach (string edgeGroup in new[] { alley.GroupIdA, alley.GroupIdB })
                                    {
                                        // A group name that is empty, marked inner or without
                                        // panel bounds yields no edge.
                                        if (string.IsNullOrEmpty(edgeGroup) || innerSegments.Contains(edgeGroup) || !boundsById.ContainsKey(edgeGroup)) continue;
                                        var edgeBounds = boundsById[edgeGroup];
                                        // Example: a group spanning Y 100 to 500 beside an aisle
                                        // at Y 80 is 20 from its south edge and 420 from its north
                                        // edge, so the south edge is used.
                                        double southDistance = Math.Abs(edgeBounds.YMin - aisleY);
                                        double northDistance = Math.Abs(edgeBounds.YMax - aisleY);
                                        // Each group bordering an aisle is mounted on whichever of
                                        // its south or north edges is nearer the aisle's mid Y.
                                        if (southDistance < northDistance)
                                            mountEdges.Add((edgeGroup, edgeBounds.YMin, true, aisleY));
                                        else
                                            mountEdges.Add((edgeGroup, edgeBounds.YMax, false, aisleY));
                                    }
                                }
                                aisleYs.Sort();
                                mWriter.WriteMessage("\nLocal engine: " + aisleYs.Count.ToString() + " distinct aisle(s), " + mountEdges.Count.ToString() + " valid mount edges (after inner-segment filter).");
                                foreach (var edge in mountEdges)
                                {
                                    mWriter.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                                        "\n  mount edge: group={0} edge={1} edgeY={2:F0} aisleY={3:F0}",
                                        edge.GroupId, edge.IsSouth ? "south" : "north", edge.EdgeY, edge.AisleY));
                                }

                                // This is the standoff from the edge. The default 12 is kept when
                                // the first group is 100 or less tall. Taller groups use 0.3% of
                                // their height, never below 6. Example: height 5000 gives 15, and
                                // height 1500 gives 4.5, which is raised to 6.
                                double standoff = 12.0;
                                if (groupBounds.Count > 0)
                                {
                                    double firstHeight = groupBounds[0].YMax - groupBounds[0].YMin;
                                    if (firstHeight > 100.0) standoff = firstHeight * 0.003;
                                    if (standoff < 6.0) standoff = 6.0;
                                }

                                var outlineRects = new List<(string GroupId, double XMin, double XMax, double YMin, double YMax)>();
                                // Rectangles are keyed by panel group handle, while mount edges
                                // carry the engine input's GroupId. A rectangle yields a site only
                                // where the two keys are equal.
                                foreach (var pair in outerExtents)
                                    foreach (var rect in pair.Value)
                                        outlineRects.Add((pair.Key, rect.XMin, rect.XMax, rect.YMin, rect.YMax));

                                // A rectangle can yield one site per matching mount edge, so a
                                // group bordering two aisles may get sites on both sides.
                                var mountSites = new List<ObteVio.CombinerPlacement.MountSite>();
                                foreach (var rect in outlineRects)
                                {
                                    foreach (var edge in mountEdges)
                                    {
                                        if (edge.GroupId != rect.GroupId) continue;
                                        // An outline rectangle becomes a mount site when its
                                        // bottom (south) or top (north) lies within 5% of its
                                        // group's height of the chosen edge, with a minimum
                                        // tolerance of 1. The site sits at the rectangle's X
                                        // middle, offset outward by the standoff.
                                        double edgeTolerance = 1.0;
                                        // Example: a group 400 tall gives a tolerance of 20; one
                                        // 10 tall gives 0.5, which is raised to 1.
                                        if (boundsById.ContainsKey(edge.GroupId)) edgeTolerance = boundsById[edge.GroupId].Height * 0.05;
                                        if (edgeTolerance < 1.0) edgeTolerance = 1.0;
                                        if (edge.IsSouth && Math.Abs(rect.YMin - edge.EdgeY) < edgeTolerance)
                                        {
                                            // A south site sits one standoff below the rectangle's
                                            // bottom, and a north site one standoff above its top.
                                            mountSites.Add(new ObteVio.CombinerPlacement.MountSite
                                            {
                                                GroupId = rect.GroupId,
                                                X = (rect.XMin + rect.XMax) * 0.5,
                                                Y = rect.YMin - standoff,
                                                EdgeY = rect.YMin,
                                                IsSouthEdge = true,
                                                EdgeToAisleDist = Math.Abs(rect.YMin - edge.EdgeY),
                                                XMin = rect.XMin,
                                                XMax = rect.XMax,
                                                YMin = rect.YMin,
                                                YMax = rect.YMax
                                            });
                                        }
                                        else if (!edge.IsSouth && Math.Abs(rect.YMax - edge.EdgeY) < edgeTolerance)
                                        {
                                            mountSites.Add(new ObteVio.CombinerPlacement.MountSite
                                            {
                                                GroupId = rect.GroupId,
                                                X = (rect.XMin + rect.XMax) * 0.5,
                                                Y = rect.YMax + standoff,
                                                EdgeY = rect.YMax,
                                                IsSouthEdge = false,
                                                EdgeToAisleDist = Math.Abs(rect.YMax - edge.EdgeY),
                                                XMin = rect.XMin,
                                                XMax = rect.XMax,
                                                YMin = rect.YMin,
                                                YMax = rect.YMax
                                            });
                                        }
                                    }
                                }

                                using (var mountTr = mDb.TransactionManager.StartTransaction())
                                {
                                    // Each box's initial position is the average midpoint of its
                                    // assigned strings, snapped to the nearest mount site. The
                                    // distance is measured to the site's X and its rectangle's
                                    // vertical middle, not to the offset site Y. A box with no
                                    // readable strings starts at the lower-left corner.
                                    for (int box = 0; box < fixedInverterCount; box++)
                                    {
                                        double sumX = 0.0;
                                        double sumY = 0.0;
                                        int midCount = 0;
                                        // Boxes are read from the initial split made above, so
                                        // each box's average covers the strings it starts with.
                                        if (allPreAssignedStrings.ContainsKey(box))
                                        {
                                            foreach (var entry in allPreAssignedStrings[box])
                                            {
                                                string stringHandle = entry["string_handle"];
                                                try
                                                {
                                                    // The handle is resolved in the drawing, and a
                                                    // handle that gives a null id is left out of the
                                                    // average.
                                                    ObjectId stringId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, stringHandle);
                                                    if (stringId != ObjectId.Null)
                                                    {
                                                        if (mountTr.GetObject(stringId, OpenMode.ForRead) is Polyline stringLine && stringLine.NumberOfVertices > 0)
                                                        {
                                                            // Each string's midpoint is taken halfway along its
                                                            // length, not as the vertex average used in zone
                                                            // sizing.
                                                            Point3d mid = stringLine.GetPointAtDist(stringLine.Length / 2.0);
                                                            sumX += mid.X;
                                                            sumY += mid.Y;
                                                            midCount++;
                                                        }
                                                    }
                                                }
                                                catch { }
                                            }
                                        }
                                        // Example: midpoints (0, 0) and (10, 4) average to (5, 2).
                                        if (midCount > 0)
                                        {
                                            sumX /= midCount;
                                            sumY /= midCount;
                                        }
                                        else
                                        {
                                            sumX = leftMostStart.X;
                                            sumY = leftMostStart.Y;
                                        }
                                        double mountX = sumX;
                                        double mountY = sumY;
                                        int edgeHits = 0;
                                        string siteGroup = "?";
                                        bool siteFound = false;
                                        double bestSiteDistance = double.MaxValue;
                                        foreach (var site in mountSites)
                                        {
                                            double siteMidY = (site.YMin + site.YMax) * 0.5;
                                            double ddx = sumX - site.X;
                                            double ddy = sumY - siteMidY;
                                            double siteDistance = Math.Sqrt(ddx * ddx + ddy * ddy);
                                            // The loop keeps the site nearest the strings'
                                            // average. With no sites at all, the average itself is
                                            // used.
                                            if (siteDistance < bestSiteDistance)
                                            {
                                                bestSiteDistance = siteDistance;
                                                mountX = site.X;
                                                mountY = site.Y;
                                                siteGroup = site.GroupId;
                                                edgeHits = 1;
                                                siteFound = true;
                                            }
                                        }
                                        if (!siteFound)
                                        {
                                            mountX = sumX;
                                            mountY = sumY;
                                        }
                                        // siteBounds, targetY, southEdge and edgeHits feed only
                                        // the log line. southEdge reads south when the chosen
                                        // position lies below the strings' average.
                                        var siteBounds = groupBounds.Count > 0 ? groupBounds[0] : default;
                                        double targetY = mountY;
                                        bool southEdge = mountY < sumY;
                                        for (int bi = 0; bi < groupBounds.Count; bi++)
                                        {
                                            if (groupBounds[bi].GroupId == siteGroup)
                                            {
                                                siteBounds = groupBounds[bi];
                                                break;
                                            }
                                        }
                                        // A position inside a panel outline is first nudged right
                                        // or left in steps of 50 up to 500, trying right first at
                                        // each step. If that fails it is nudged up or down in
                                        // steps of 50 up to 300. If every probe is still inside,
                                        // the position is kept as it is.
                                        if (BranchCmd.IsInsideAnyOutline(mountX, mountY, outerFootprints))
                                        {
                                            bool nudged = false;
                                            // Example: if 50 to the right is inside but 50 to the
                                            // left is clear, the box moves 50 left and the search
                                            // stops.
                                            for (int step = 50; step <= 500 && !nudged; step += 50)
                                            {
                                                if (!BranchCmd.IsInsideAnyOutline(mountX + step, mountY, outerFootprints))
                                                {
                                                    mountX += step;
                                                    nudged = true;
                                                }
                                                else if (!BranchCmd.IsInsideAnyOutline(mountX - step, mountY, outerFootprints))
                                                {
                                                    mountX -= step;
                                                    nudged = true;
                                                }
                                            }
                                            if (!nudged)
                                            {
                                                for (int step = 50; step <= 300 && !nudged; step += 50)
                                                {
                                                    if (!BranchCmd.IsInsideAnyOutline(mountX, mountY + step, outerFootprints))
                                                    {
                                                        mountY += step;
                                                        nudged = true;
                                                    }
                                                    else if (!BranchCmd.IsInsideAnyOutline(mountX, mountY - step, outerFootprints))
                                                    {
                                                        mountY -= step;
                                                        nudged = true;
                                                    }
                                                }
                                            }
                                        }
                                        // Every box gets a position in this loop. Once the first
                                        // position is stored, the cloud step will be skipped.
                                        inverterDetailDictionary[box] = new Dictionary<string, double> { { "x", mountX }, { "y", mountY } };
                                        mWriter.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                                            "\n  CB {0}: group={1} bbox=({2:F0},{3:F0})..({4:F0},{5:F0}) edge={6} targetY={7:F0} edgeHits={8} xMid={9:F0} → mount=({10:F0},{11:F0})",
                                            box + 1, siteBounds.GroupId, siteBounds.XMin, siteBounds.YMin, siteBounds.XMax, siteBounds.YMax,
                                            southEdge ? "south" : "north", targetY, edgeHits, siteBounds.XMid, mountX, mountY));
                                    }
                                    mountTr.Commit();
                                }

                                // The progress text changes for the optimizer; the same window is
                                // closed after the local engine finishes.
                                ProgressHelper.Show("Optimizing combiner positions and string assignments...");
                                try
                                {
                                    mWriter.WriteMessage(string.Format("\nOptimizer: {0} mount sites from {1} polylines.", mountSites.Count, outlineRects.Count));
                                    // The optimizer works on string indexes into
                                    // unassignedStrings. Each string gets its length midpoint, or
                                    // the lower-left corner when its polyline cannot be read.
                                    var optimizerStrings = new List<ObteVio.CombinerPlacement.StringForOptimizer>(unassignedStrings.Count);
                                    using (var midTr = mDb.TransactionManager.StartTransaction())
                                    {
                                        for (int si = 0; si < unassignedStrings.Count; si++)
                                        {
                                            Cable optimizerCable = unassignedStrings[si];
                                            double midX = 0.0;
                                            double midY = 0.0;
                                            bool hasMid = false;
                                            try
                                            {
                                                ObjectId cableId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, optimizerCable.mHandle);
                                                if (cableId != ObjectId.Null)
                                                {
                                                    if (midTr.GetObject(cableId, OpenMode.ForRead) is Polyline cableLine && cableLine.NumberOfVertices > 0)
                                                    {
                                                        Point3d mid = cableLine.GetPointAtDist(cableLine.Length / 2.0);
                                                        midX = mid.X;
                                                        midY = mid.Y;
                                                        hasMid = true;
                                                    }
                                                }
                                            }
                                            catch { }
                                            // RowKey and RowSequence come from the cable's tracker
                                            // row helpers and are passed to the optimizer
                                            // unchanged.
                                            optimizerStrings.Add(new ObteVio.CombinerPlacement.StringForOptimizer
                                            {
                                                Index = si,
                                                Midpoint = hasMid
                                                    ? new ObteVio.CombinerPlacement.XY(midX, midY)
                                                    : new ObteVio.CombinerPlacement.XY(leftMostStart.X, leftMostStart.Y),
                                                RowKey = GetTrackerRowKey(optimizerCable),
                                                RowSequence = GetCableRowSequence(optimizerCable)
                                            });
                                        }
                                        midTr.Commit();
                                    }
                                    // The handle lookup ignores case, and the first index wins if
                                    // a handle repeats.
                                    var indexByHandle = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                                    for (int si = 0; si < unassignedStrings.Count; si++)
                                    {
                                        // Null strings and blank handles get no index.
                                        string indexHandle = unassignedStrings[si]?.mHandle;
                                        if (!string.IsNullOrWhiteSpace(indexHandle) && !indexByHandle.ContainsKey(indexHandle))
                                            indexByHandle[indexHandle] = si;
                                    }
                                    // Every box gets a list, even an empty one, and any handle
                                    // missing from indexByHandle is dropped.
                                    var initialAssignments = new Dictionary<int, List<int>>();
                                    for (int box = 0; box < fixedInverterCount; box++)
                                    {
                                        initialAssignments[box] = new List<int>();
                                        if (!allPreAssignedStrings.ContainsKey(box)) continue;
                                        foreach (var entry in allPreAssignedStrings[box])
                                        {
                                            if (entry.TryGetValue("string_handle", out string assignedHandle) && indexByHandle.TryGetValue(assignedHandle, out int assignedIndex))
                                                initialAssignments[box].Add(assignedIndex);
                                        }
                                    }
                                    // Only boxes with a stored position get a starting point;
                                    // after the loop above, that is every box.
                                    var initialPositions = new Dictionary<int, ObteVio.CombinerPlacement.XY>();
                                    for (int box = 0; box < fixedInverterCount; box++)
                                    {
                                        if (inverterDetailDictionary.ContainsKey(box))
                                            initialPositions[box] = new ObteVio.CombinerPlacement.XY(inverterDetailDictionary[box]["x"], inverterDetailDictionary[box]["y"]);
                                    }
                                    var footprintOutlines = new List<IReadOnlyList<ObteVio.CombinerPlacement.XY>>();
                                    foreach (var footprint in outerFootprints)
                                    {
                                        var footprintPoints = new List<ObteVio.CombinerPlacement.XY>();
                                        foreach (var vertex in footprint)
                                            footprintPoints.Add(new ObteVio.CombinerPlacement.XY(vertex.X, vertex.Y));
                                        footprintOutlines.Add(footprintPoints);
                                    }
                                    // Each box may hold at most the ceiling share computed for the
                                    // initial split.
                                    int boxCapacity = coordBoxStringsPerTarget;
                                    // The optimizer receives strings, the box count and capacity,
                                    // the initial split and positions, the mount sites and the
                                    // footprints. It returns positions, assignments, chosen sites
                                    // and distance figures.
                                    var optimized = ObteVio.CombinerPlacement.CombinerStringOptimizer.Optimize(
                                        optimizerStrings, fixedInverterCount, boxCapacity, initialAssignments, initialPositions, mountSites, footprintOutlines);
                                    // Only boxes present in the result get new positions; any
                                    // other box keeps its snapped position.
                                    foreach (var position in optimized.CbPositions)
                                    {
                                        inverterDetailDictionary[position.Key] = new Dictionary<string, double> { { "x", position.Value.X }, { "y", position.Value.Y } };
                                    }
                                    // The optimizer's assignments replace the initial split
                                    // entirely. A box missing from its result becomes empty, and
                                    // indexes outside unassignedStrings are dropped.
                                    for (int box = 0; box < fixedInverterCount; box++)
                                    {
                                        allPreAssignedStrings[box] = new List<Dictionary<string, string>>();
                                        if (!optimized.Assignments.ContainsKey(box)) continue;
                                        foreach (int stringIndex in optimized.Assignments[box])
                                        {
                                            if (stringIndex >= 0 && stringIndex < unassignedStrings.Count)
                                                allPreAssignedStrings[box].Add(new Dictionary<string, string> { { "string_handle", unassignedStrings[stringIndex].mHandle }, { "group_handle", "" }, { "start_coordinate", "" }, { "end_coordinate", "" } });
                                        }
                                    }
                                    // The reduction is 1 minus final/initial. Example: 1000 to 750
                                    // reports 25.0%, and an initial distance of 0 reports 0.
                                    mWriter.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                                        "\nOptimizer: {0} iterations, {1} final reassignments, distance {2:F0} → {3:F0} ({4:F1}% reduction)",
                                        optimized.Iterations, optimized.FinalReassignments, optimized.InitialTotalDistance, optimized.FinalTotalDistance,
                                        optimized.InitialTotalDistance > 0.0 ? (1.0 - optimized.FinalTotalDistance / optimized.InitialTotalDistance) * 100.0 : 0.0));
                                    // A box missing from the result is logged with 0 strings, "no
                                    // site" and position (0, 0).
                                    for (int box = 0; box < fixedInverterCount; box++)
                                    {
                                        int boxStrings = optimized.Assignments.ContainsKey(box) ? optimized.Assignments[box].Count : 0;
                                        string siteText = optimized.CbMountSites.ContainsKey(box)
                                            ? string.Format("group={0} edge={1}", optimized.CbMountSites[box].GroupId, optimized.CbMountSites[box].IsSouthEdge ? "south" : "north")
                                            : "no site";
                                        mWriter.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                                            "\n  CB {0}: {1} strings, {2}, mount=({3:F0},{4:F0})",
                                            box + 1, boxStrings, siteText,
                                            optimized.CbPositions.ContainsKey(box) ? optimized.CbPositions[box].X : 0.0,
                                            optimized.CbPositions.ContainsKey(box) ? optimized.CbPositions[box].Y : 0.0));
                                    }
                                }
                                catch (Exception optimizerEx)
                                {
                                    // Any optimizer failure keeps the initial split and the
                                    // snapped positions computed above.
                                    mWriter.WriteMessage("\nOptimizer warning: " + optimizerEx.Message + " - using initial placement.");
                                }
                                mWriter.WriteMessage(string.Format("\nLocal engine: computed {0} combiner positions.", inverterDetailDictionary.Count));
                            }
                            catch (Exception localEx)
                            {
                                // A failure after some positions were stored leaves
                                // inverterDetailDictionary non-empty. The cloud step is then
                                // skipped and this transaction is committed with those positions.
                                ProgressHelper.Close();
                                mWriter.WriteMessage($"\nLocal engine failed: {localEx.Message}\nFalling back to cloud.");
                                Test1.Telemetry.Telemetry.TrackException(localEx, "BranchCmd.InverterAdd.LocalEngine");
                            }
                            ProgressHelper.Close();
                            // Without positions the transaction stays open, and the cloud step
                            // uses it next.
                            if (inverterDetailDictionary.Count > 0)
                                transaction.Commit();
                        }

                        // The cloud optimizer runs whenever no positions exist yet. That means
                        // always when the count is not fixed, and after a local engine failure
                        // that happened before any position was stored.
                        if (inverterDetailDictionary.Count == 0)
                        {
                            string jobName = "AddAllInverters";
                            // The session carries progress, cancellation and network-error marks
                            // for the cloud step, and it is disposed on each path out of it.
                            var session = new ProgressSession(jobName, $"AddAllInverters - optimizing {desiredInverterCount} {deviceKindPlural}", true, ProgressRenderTarget.BranchDialog);
                            var stringHomeRunCmd = new StringHomeRunCmd(false);
                            List<InverterPlacementPoint> placementPoints = null;
                            string stringData = "";
                            // This starts as the strings' bounding box and is replaced once
                            // sign-in and subscription pass. The grid fallback uses whichever box
                            // is current.
                            Extents3d inverterPlacementExtents = extents;
                            // This sets the process-wide protocol for ServicePointManager-based
                            // connections before the cloud calls.
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                            try
                            {
                                session.SetPhase("Step 1 of 3: Preparing string data", 1);
                                // GetStringData turns the unassigned strings into the request
                                // payload text.
                                stringData = stringHomeRunCmd.GetStringData(unassignedStrings);
                                // This is the UTF-8 byte size of the full payload, reported even
                                // when the run stops at sign-in.
                                int fullStringDataBytes = string.IsNullOrEmpty(stringData) ? 0 : Encoding.UTF8.GetByteCount(stringData);
                                inverterPlacementPayloadBytes = fullStringDataBytes;
                                session.SetDetail($"{unassignedStrings.Count} strings prepared for cloud optimization.");
                                session.Tick(1);

                                // Sign-in and subscription are checked after the payload is built,
                                // so their failure outcomes can carry the payload size. Neither
                                // failure falls back to grid placement.
                                if (!Auth0Service.IsAuthenticated)
                                {
                                    session.Dispose();
                                    mWriter.WriteMessage("\nSign in to Northwind Cloud to continue.");
                                    if (addAllOutcome != null)
                                    {
                                        addAllOutcome.Fail("0 inverters. Login required for cloud optimizer.", "AddAllInverters could not call the inverter placement optimizer because the user is not authenticated.", "LEAFLOGIN")
                                            .AddCount("inverters", 0)
                                            .AddCount("strings", numberOfStrings)
                                            .AddCount("request_size_strings", numberOfStrings)
                                            .AddCount("payload_bytes", inverterPlacementPayloadBytes)
                                            .AddCount("requested_inverters", desiredInverterCount);
                                        TrackAddAllOutcome();
                                    }
                                    lockDoc.Dispose();
                                    // The sign-in offer is made only after the lock is released.
                                    BranchCmd.OfferLeafLoginFromAuthGate();
                                    return;
                                }
                                if (!Auth0Service.HasActiveSubscription)
                                {
                                    session.Dispose();
                                    mWriter.WriteMessage("\nActive subscription required. Please renew at https://subscriptions.example");
                                    if (addAllOutcome != null)
                                    {
                                        addAllOutcome.Fail("0 inverters. Active subscription required.", "AddAllInverters could not call the inverter placement optimizer because the account does not have an active subscription.", "BranchOptions")
                                            .AddCount("inverters", 0)
                                            .AddCount("strings", numberOfStrings)
                                            .AddCount("request_size_strings", numberOfStrings)
                                            .AddCount("payload_bytes", inverterPlacementPayloadBytes)
                                            .AddCount("requested_inverters", desiredInverterCount);
                                        TrackAddAllOutcome();
                                    }
                                    lockDoc.Dispose();
                                    return;
                                }

                                // The strings' extents are passed in as the fallback argument.
                                inverterPlacementExtents = GetPanelGroupExtentsOrFallback(transaction, extents);
                                // The panel group metadata built here goes into the batch builder
                                // together with the string data.
                                var placementMetadata = BuildPanelGroupPlacementMetadata(transaction);
                                // The request is split into batches. An empty batch list is thrown
                                // as an ordinary failure, so it takes the pattern or grid fallback
                                // in the general catch.
                                var placementBatches = BuildInverterPlacementBatches(stringData, placementMetadata, numberOfStrings, desiredInverterCount, stringsPerInverter);
                                inverterPlacementCloudBatches = placementBatches.Count;
                                // These maxima are logged below and reported in the outcome. Each
                                // is 0 for an empty batch list.
                                inverterPlacementMaxBatchPayloadBytes = placementBatches.Count == 0 ? 0 : placementBatches.Max(batch => batch.PayloadBytes);
                                inverterPlacementMaxBatchStrings = placementBatches.Count == 0 ? 0 : placementBatches.Max(batch => batch.StringCount);
                                inverterPlacementMaxBatchInverters = placementBatches.Count == 0 ? 0 : placementBatches.Max(batch => batch.TargetInverters);
                                if (placementBatches.Count == 0)
                                {
                                    throw new Exception("No optimizer batches could be built from the drawing string data.");
                                }
                                mWriter.WriteMessage(string.Format("\nCloud optimizer endpoint: {0}?pairs_per_point=<batch>&iterations=50", InverterPlacementEndpoint));
                                mWriter.WriteMessage(string.Format(
                                    "\nCloud optimizer payload: {0:N0} strings, {1:N0} byte full request. Chunking into {2} batch(es); largest batch {3:N0} strings, {4:N0} requested {5}, {6:N0} bytes.",
                                    numberOfStrings, inverterPlacementPayloadBytes, placementBatches.Count,
                                    inverterPlacementMaxBatchStrings, inverterPlacementMaxBatchInverters, deviceKindPlural, inverterPlacementMaxBatchPayloadBytes));
                                // The client allows 10 minutes. A timeout surfaces as
                                // OperationCanceledException and is handled below as a fallback,
                                // not as a user cancel.
                                using (var client = Auth0Service.CreateAuthenticatedClient(TimeSpan.FromMinutes(10)))
                                {
                                    mWriter.WriteMessage(string.Format("\nCloud optimizer client timeout: {0:F0}s. Cloudflare 524 indicates the origin exceeded Cloudflare's response window.", client.Timeout.TotalSeconds));

                                    session.SetPhase("Step 2 of 3: Cloud optimizer batches", placementBatches.Count);
                                    session.SetDetail($"Running {placementBatches.Count} placement batch(es) in parallel.");

                                    // This is the method's only await. The document lock stays
                                    // held while the batches run, and the session's token lets the
                                    // user cancel them.
                                    placementPoints = await RunInverterPlacementBatchesAsync(
                                        client, placementBatches, session, session.CancellationToken);
                                }

                                // The point list is reconciled with desiredInverterCount, using
                                // the strings and extents, before points are stored by slot index.
                                placementPoints = NormalizePlacementPointCount(placementPoints, desiredInverterCount, unassignedStrings, stringsPerInverter, inverterPlacementExtents);

                                session.SetPhase("Step 3 of 3: Processing optimization results", placementPoints.Count);
                                session.SetDetail($"0 of {placementPoints.Count} optimizer points processed.");
                                for (int pointIndex = 0; pointIndex < placementPoints.Count; pointIndex++)
                                {
                                    // Cancel is checked before each point is stored. Nothing has
                                    // been drawn yet, so stopping here leaves the drawing
                                    // unchanged.
                                    if (session.CancelRequested)
                                    {
                                        session.Dispose();
                                        mWriter.WriteMessage("\nAddAllInverters canceled by user before any inverter blocks were emitted.");
                                        // A new failure outcome is shown and tracked here instead
                                        // of addAllOutcome. The return comes before the summary
                                        // could track addAllOutcome.
                                        CommandOutcomeReporter.ShowAndTrack(CommandOutcome.Failure(
                                            "AddAllInverters",
                                            "AddAllInverters canceled by user",
                                            "No inverter or combiner blocks were emitted."));
                                        lockDoc.Dispose();
                                        return;
                                    }
                                    var place = placementPoints[pointIndex];
                                    // The point index becomes the slot index, so slot i takes both
                                    // its position and its strings from point i.
                                    inverterDetailDictionary[pointIndex] = new Dictionary<string, double>
                                    {
                                        { "x", place.Position.X },
                                        { "y", place.Position.Y }
                                    };
                                    // A point without strings gets an empty list, which later
                                    // places an empty block with a warning.
                                    allPreAssignedStrings[pointIndex] = place.Strings ?? new List<Dictionary<string, string>>();
                                    session.SetDetail($"{pointIndex + 1} of {placementPoints.Count} optimizer points processed.");
                                    session.Tick(1);
                                }
                                session.Dispose();
                                // Committing here ends the sizing transaction; blocks are inserted
                                // later in per-slot transactions.
                                transaction.Commit();
                            }
                            catch (OperationCanceledException ex)
                            {
                                // This is read before Dispose because it tells a user cancel apart
                                // from a request timeout. A user cancel ends the command, while a
                                // timeout falls back like any other cloud failure.
                                bool userRequestedCancel = session.CancelRequested;
                                session.Dispose();
                                // The cancel goes to telemetry whether it came from the user or
                                // from the timeout.
                                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.InverterAddAll.OptimizeInverterPlacement.Cancel");
                                if (userRequestedCancel)
                                {
                                    mWriter.WriteMessage("\nAddAllInverters canceled by user before any inverter blocks were emitted.");
                                    if (addAllOutcome != null)
                                    {
                                        // The user-cancel outcome carries the same counts as the
                                        // sign-in failures, plus the batch count.
                                        addAllOutcome.Fail("AddAllInverters canceled by user", "No inverter or combiner blocks were emitted.")
                                            .AddCount("inverters", 0)
                                            .AddCount("strings", numberOfStrings)
                                            .AddCount("request_size_strings", numberOfStrings)
                                            .AddCount("payload_bytes", inverterPlacementPayloadBytes)
                                            .AddCount("requested_inverters", desiredInverterCount)
                                            .AddCount("cloud_batches", inverterPlacementCloudBatches);
                                        TrackAddAllOutcome();
                                    }
                                    else
                                    {
                                        CommandOutcomeReporter.ShowAndTrack(CommandOutcome.Failure(
                                            "AddAllInverters",
                                            "AddAllInverters canceled by user",
                                            "No inverter or combiner blocks were emitted."));
                                    }
                                    lockDoc.Dispose();
                                    return;
                                }
                                // This flag marks every block placed in this run with the fallback
                                // marker. It also switches the outline pass to emergency mode for
                                // devices that are not central inverters.
                                cloudOptimizationFailed = true;
                                cloudOptimizationFailureReason = "cloud request timed out or was canceled";
                                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.InverterAddAll.GridFallbackAfterCancel");
                                // ShouldUsePatternFallbackAfterCloud decides between pattern
                                // placement, which ends this command, and grid placement into the
                                // same slot dictionaries.
                                if (ShouldUsePatternFallbackAfterCloud(placeAsL2, demo))
                                {
                                    mWriter.WriteMessage("\nCloud optimizer timed out or was canceled by the HTTP stack. Falling back to pattern device placement.");
                                    transaction.Commit();
                                    lockDoc.Dispose();
                                    // The pattern fallback is reported after the lock is released,
                                    // and this command ends without placing blocks itself.
                                    ReportPatternFallbackAfterCloud("cloud request timed out or was canceled");
                                    return;
                                }
                                mWriter.WriteMessage("\nCloud optimizer timed out or was canceled by the HTTP stack. Falling back to deterministic grid placement.");
                                // BuildGridFallbackPlacement fills both slot dictionaries
                                // directly, so placement continues as it would after cloud points.
                                BuildGridFallbackPlacement(
                                    unassignedStrings,
                                    desiredInverterCount,
                                    stringsPerInverter,
                                    inverterPlacementExtents,
                                    inverterDetailDictionary,
                                    allPreAssignedStrings);
                                transaction.Commit();
                            }
                            catch (UnauthorizedAccessException ex)
                            {
                                // An expired session ends the command with a sign-in failure.
                                // Unlike the other cloud errors it does not fall back to pattern
                                // or grid placement.
                                session.MarkNetworkError("inverter-placement auth failed");
                                session.Dispose();
                                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.InverterAddAll.OptimizeInverterPlacement.Auth");
                                mWriter.WriteMessage("\nAuthentication expired. Please run LEAFLOGIN command again.");
                                if (addAllOutcome != null)
                                {
                                    addAllOutcome.Fail("0 inverters. Login required for cloud optimizer.", "AddAllInverters could not call the inverter placement optimizer because the authenticated session expired.", "LEAFLOGIN")
                                        .AddCount("inverters", 0)
                                        .AddCount("strings", numberOfStrings)
                                        .AddCount("request_size_strings", numberOfStrings)
                                        .AddCount("payload_bytes", inverterPlacementPayloadBytes)
                                        .AddCount("requested_inverters", desiredInverterCount)
                                        .AddCount("cloud_batches", inverterPlacementCloudBatches);
                                    TrackAddAllOutcome();
                                }
                                lockDoc.Dispose();
                                return;
                            }
                            catch (Exception ex)
                            {
                                // MarkNetworkError is wrapped so that a failure inside it cannot
                                // replace the error being handled.
                                try { session.MarkNetworkError("inverter-placement failed"); } catch { }
                                session.Dispose();
                                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.InverterAddAll.OptimizeInverterPlacement");
                                cloudOptimizationFailed = true;
                                // The exception message becomes the fallback reason in the outcome
                                // details.
                                cloudOptimizationFailureReason = ex.Message;
                                mWriter.WriteMessage($"\nFailed to optimize inverter placement: {ex.Message}");
                                if (ShouldUsePatternFallbackAfterCloud(placeAsL2, demo))
                                {
                                    mWriter.WriteMessage("\nFalling back to pattern device placement.");
                                    transaction.Commit();
                                    lockDoc.Dispose();
                                    ReportPatternFallbackAfterCloud(ex.Message);
                                    return;
                                }
                                mWriter.WriteMessage("\nFalling back to deterministic grid placement. Blocks will be marked auto-placed, not optimized.");
                                BuildGridFallbackPlacement(
                                    unassignedStrings,
                                    desiredInverterCount,
                                    stringsPerInverter,
                                    inverterPlacementExtents,
                                    inverterDetailDictionary,
                                    allPreAssignedStrings);
                                transaction.Commit();
                            }
                            session = null;
                        }

                        // With zones, the optimizer's slot positions are kept but the strings are
                        // regrouped by zone bucket. Entries are indexed by handle first, so each
                        // bucket reuses the entry the cloud returned for that string.
                        if (zoneAllocation != null)
                        {
                            // Re-map the zone buckets onto the optimizer positions.
                            var entriesByHandle = new Dictionary<string, Dictionary<string, string>>();
                            foreach (var slotEntries in allPreAssignedStrings.Values)
                            {
                                foreach (var entry in slotEntries)
                                {
                                    // Entries without a handle are dropped from the re-mapping.
                                    if (entry.TryGetValue("string_handle", out string entryHandle))
                                        entriesByHandle[entryHandle] = entry;
                                }
                            }
                            allPreAssignedStrings.Clear();
                            // The set is sorted so Min gives the lowest free slot.
                            var freeSlots = new SortedSet<int>(Enumerable.Range(0, desiredInverterCount));
                            // inverterBuckets holds one list of handles per device to place.
                            var inverterBuckets = new List<List<string>>();
                            if (sharedAllocation != null)
                            {
                                // For a shared allocation, each inverter's bucket is the
                                // concatenation of the zone buckets it serves, in slot order.
                                foreach (var inverterSlots in sharedAllocation.Inverters)
                                {
                                    var bucketHandles = new List<string>();
                                    foreach (var zoneSlot in inverterSlots)
                                        bucketHandles.AddRange(selectedBuckets[zoneSlot.SourceBucketIndex]);
                                    inverterBuckets.Add(bucketHandles);
                                }
                            }
                            else
                            {
                                // Without a shared allocation, each selected bucket is one device.
                                inverterBuckets.AddRange(selectedBuckets);
                            }
                            // Each bucket's centroid is the average of its strings' centroids.
                            // Example: strings at (0, 0) and (4, 2) give (2, 1).
                            var bucketCentroids = inverterBuckets
                                .Select(bucket => (bucket.Average(handle => zoneCentroidsByHandle[handle].X), bucket.Average(handle => zoneCentroidsByHandle[handle].Y)))
                                .ToList();
                            // Only slots that have a position take part in matching. When there
                            // are fewer positions than buckets, only the first buckets are
                            // matched.
                            var positionedSlots = freeSlots.Where(index => inverterDetailDictionary.ContainsKey(index)).ToList();
                            var slotPositions = positionedSlots
                                .Select(index => (inverterDetailDictionary[index]["x"], inverterDetailDictionary[index]["y"]))
                                .ToList();
                            // This starts empty so that, if matching fails, every bucket goes to
                            // the lowest free slot.
                            int[] matches = new int[0];
                            try
                            {
                                // MatchToPositions returns, for each centroid passed, an index
                                // into slotPositions. It is never given more centroids than
                                // positions.
                                matches = slotPositions.Count < inverterBuckets.Count
                                    ? StringTerritories.MatchToPositions(bucketCentroids.Take(slotPositions.Count).ToList(), slotPositions)
                                    : StringTerritories.MatchToPositions(bucketCentroids, slotPositions);
                            }
                            catch (Exception matchEx)
                            {
                                mWriter.WriteMessage("\nAddAllInverters: position matching skipped: " + matchEx.Message);
                            }
                            if (matches.Length < inverterBuckets.Count)
                            {
                                mWriter.WriteMessage($"\nAddAllInverters: {inverterBuckets.Count - matches.Length} bucket(s) placed without an optimizer position");
                            }
                            for (int bucketIndex = 0; bucketIndex < inverterBuckets.Count; bucketIndex++)
                            {
                                // BuildBucket turns the bucket's handles back into entries through
                                // entriesByHandle.
                                var bucketEntries = ZoneInverterAllocation.BuildBucket(inverterBuckets[bucketIndex], entriesByHandle);
                                // The loop stops once every slot is taken.
                                if (freeSlots.Count == 0) break;
                                // matches[i] indexes positionedSlots, not the slot number itself.
                                // Buckets without a match take the lowest free slot.
                                int targetSlot = bucketIndex < matches.Length ? positionedSlots[matches[bucketIndex]] : freeSlots.Min;
                                // Example: with positionedSlots 0, 2 and 3 and a match value of 2,
                                // the bucket goes to slot 3, which is then removed from freeSlots.
                                freeSlots.Remove(targetSlot);
                                allPreAssignedStrings[targetSlot] = bucketEntries;
                                // The layout is stored under the target slot. bucketIndex lines up
                                // with the shared allocation's inverter order because
                                // inverterBuckets was built in that order.
                                if (sharedAllocation != null)
                                    prePlacedLayout[targetSlot] = sharedAllocation.Inverters[bucketIndex];
                            }
                        }
                    }
                }
                else
                {
                    // The single-add path places one block interactively. A central inverter is
                    // placed without string assignment, so the method ends there.
                    inverter = mStringHomeRunCmd.PlaceNewInverterBlock(null, false, null, demo, placeAsL2, 'A');
                    // A null result ends the command with nothing more done.
                    if (inverter == null) return;
                    if (placeAsL2) return;
                }

                if (mAddAll)
                {
                    // The determinate bar counts slots, and the loop advances it only when there
                    // are more than three devices.
                    mDisplayProgress = true;
                    ProgressHelper.ShowDeterminate("AddAllInverters", "Adding inverters to the drawing", desiredInverterCount, false);
                }
                // For a full run, addAllStringLookup is built once and passed to GetCableById
                // whenever slot handles are resolved.
                Dictionary<string, Cable> addAllStringLookup = null;
                bool stringCounterUnique = false;
                // For a full run the next string number is computed once, one above the highest
                // existing number, and then incremented across all boxes. stringCounterUnique
                // stops the per-box loop from recomputing it.
                if (addAll && !placeAsL2)
                {
                    using (var counterTr = mDb.TransactionManager.StartTransaction())
                    {
                        // The dictionaries are reloaded before the lookup is built and the tag
                        // data read in this transaction.
                        AcadCommandBase.GetCableAndCircuitDictionaries(mDb, counterTr);
                        addAllStringLookup = BuildStringCableLookup();
                        // Tag XData across the whole drawing is scanned for the highest string
                        // number.
                        var allTagXData = AcadCommandBase.GetAllTagXData(mDb, counterTr);
                        mStringNumber = 0;
                        foreach (TagXData tagXData in allTagXData)
                        {
                            if (tagXData.mStringNumber > mStringNumber)
                                mStringNumber = tagXData.mStringNumber;
                        }
                        // Example: a highest existing string number of 41 makes the first new
                        // string 42.
                        mStringNumber = mStringNumber + 1;
                        stringCounterUnique = true;
                        counterTr.Commit();
                    }
                }

                // Fire and access pathway keep-outs.
                var pathwayOutlines = new List<IReadOnlyList<(double X, double Y)>>();
                var pathwayLayers = new List<string>();
                int pathwayOpenSkipped = 0;
                int pathwayRejected = 0;
                try
                {
                    using (var pathwayTr = mDb.TransactionManager.StartTransaction())
                    {
                        // Layers of strings, panel groups and this tool's own overlays are never
                        // treated as keep-outs.
                        var pathwayIgnoredLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        {
                            mSettings.StringLayer, mSettings.PanelGroupLayer,
                            mDrawingProperties.Default.StringLayer, mDrawingProperties.Default.PanelGroupLayer,
                            "String", "Inverter", "Inverters", "Panel Group",
                            "LEAF-ZONEBOUNDARY", "LEAF-ZONEHEIGHT", "LEAF-STRING-PANEL-OVERLAY"
                        };
                        // The tuple holds the outlines, their layers in the same order, the count
                        // of open shapes skipped and the count rejected. The keep-out check after
                        // placement uses the shared index to name a layer.
                        var pathwayKeepOuts = CollectPathwayKeepOuts(pathwayTr, pathwayIgnoredLayers);
                        pathwayOutlines = pathwayKeepOuts.Item1;
                        pathwayLayers = pathwayKeepOuts.Item2;
                        pathwayOpenSkipped = pathwayKeepOuts.Item3;
                        pathwayRejected = pathwayKeepOuts.Item4;
                        pathwayTr.Commit();
                    }
                }
                catch (Exception pathwayEx)
                {
                    // A partial read is discarded entirely, so keep-outs are either all applied or
                    // not applied at all.
                    pathwayOutlines.Clear();
                    pathwayLayers.Clear();
                    pathwayOpenSkipped = 0;
                    pathwayRejected = 0;
                    mWriter.WriteMessage("\nAddAllInverters: fire and access keep-outs skipped: " + pathwayEx.Message);
                }
                // The log lists each keep-out layer once, ignoring case.
                if (pathwayOutlines.Count > 0)
                {
                    mWriter.WriteMessage($"\nAddAllInverters: fire and access keep-outs outlines={pathwayOutlines.Count} layers={string.Join("; ", pathwayLayers.Distinct(StringComparer.OrdinalIgnoreCase))} open_skipped={pathwayOpenSkipped} rejected={pathwayRejected}");
                }
                else
                {
                    mWriter.WriteMessage($"\nAddAllInverters: fire and access keep-outs none found (open_skipped={pathwayOpenSkipped})");
                }

                // Point refinement and the equal-length swap only run for a zone-allocated full
                // run.
                if (addAll && zoneAllocation != null)
                {
                    // This stays null until BuildIndex succeeds, and it may be replaced by a
                    // roof-aware index below.
                    ModuleClearanceIndex clearanceIndex = null;
                    try
                    {
                        using (var refineTr = mDb.TransactionManager.StartTransaction())
                        {
                            var moduleLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            // moduleLayers is passed in empty and is read afterwards as the base
                            // of both the roof ignore list and the obstacle ignore list.
                            List<ModuleRect> moduleRects = GetModuleRectsForPlacement(refineTr, moduleLayers);
                            // This clearance index has no roof margin. It is replaced below only
                            // when a roof outline is accepted.
                            clearanceIndex = InverterPointRefiner.BuildIndex(moduleRects, minRefinedSize, 0.0);
                            try
                            {
                                // Roof candidates are searched within the bounds of the module
                                // centres.
                                double roofMinX = double.PositiveInfinity;
                                double roofMinY = double.PositiveInfinity;
                                double roofMaxX = double.NegativeInfinity;
                                double roofMaxY = double.NegativeInfinity;
                                var roofModuleCentres = new List<(double X, double Y)>();
                                // Module centres, not module extents, bound the roof search.
                                foreach (ModuleRect moduleRect in moduleRects)
                                {
                                    roofModuleCentres.Add((moduleRect.X, moduleRect.Y));
                                    roofMinX = Math.Min(roofMinX, moduleRect.X);
                                    roofMaxX = Math.Max(roofMaxX, moduleRect.X);
                                    roofMinY = Math.Min(roofMinY, moduleRect.Y);
                                    roofMaxY = Math.Max(roofMaxY, moduleRect.Y);
                                }
                                // Unlike the pathway and obstacle lists, this set leaves out the
                                // zone and overlay layers.
                                var roofIgnoredLayers = new HashSet<string>(moduleLayers, StringComparer.OrdinalIgnoreCase);
                                roofIgnoredLayers.UnionWith(new[]
                                {
                                    mSettings.StringLayer, mSettings.PanelGroupLayer,
                                    mDrawingProperties.Default.StringLayer, mDrawingProperties.Default.PanelGroupLayer,
                                    "String", "Inverter", "Inverters", "Panel Group"
                                });
                                var scanCounts = new InverterRoofEdge.OutlineScanCounts();
                                // The search is bounded by the module centres' box and the module
                                // length. The scan counts feed the message shown when no roof edge
                                // is accepted.
                                var roofOutlineCandidates = CollectRoofOutlineCandidates(refineTr, roofIgnoredLayers, roofMinX, roofMinY, roofMaxX, roofMaxY, minRefinedSize, scanCounts);
                                var roofCandidates = roofOutlineCandidates.Item1;
                                var otherCandidates = roofOutlineCandidates.Item2;
                                // Decide weighs roof and other candidates against the module
                                // centres and returns a chosen index, a roof margin and messages.
                                var roofDecision = InverterRoofEdge.Decide(roofCandidates.Outlines, roofCandidates.Layers, otherCandidates.Outlines, otherCandidates.Layers, roofModuleCentres, minRefinedSize);
                                // A negative index means no roof edge was accepted. The plain
                                // index then stays in use, and the reason is logged.
                                if (roofDecision.RoofIndex >= 0)
                                {
                                    // The roof index is built from the same module rectangles and
                                    // module length, but with the decision's margin.
                                    var roofIndex = InverterPointRefiner.BuildIndex(moduleRects, minRefinedSize, roofDecision.RoofMarginL);
                                    InverterPointRefiner.SetRoofEdge(roofIndex, roofCandidates.Outlines[roofDecision.RoofIndex], 1.0);
                                    clearanceIndex = roofIndex;
                                }
                                mWriter.WriteMessage("\nAddAllInverters: " + roofDecision.Message);
                                if (roofDecision.RoofIndex < 0)
                                {
                                    mWriter.WriteMessage("\nAddAllInverters: " + InverterRoofEdge.InactiveMessage(scanCounts));
                                }
                                if (roofDecision.CandidateMessage != null)
                                {
                                    mWriter.WriteMessage("\nAddAllInverters: " + roofDecision.CandidateMessage);
                                }
                                if (roofCandidates.SetAside > 0 || otherCandidates.SetAside > 0)
                                {
                                    mWriter.WriteMessage($"\nAddAllInverters: roof outline search kept the 64 smallest of each kind; set aside {roofCandidates.SetAside} roof and {otherCandidates.SetAside} other outlines.");
                                }
                            }
                            catch (Exception roofEx)
                            {
                                mWriter.WriteMessage("\nAddAllInverters: roof edge check skipped: " + roofEx.Message);
                            }
                            // This starts at the refiner's default, which also stands if reading
                            // the stored value throws.
                            double keepOutClearance = InverterPointRefiner.KeepOutClearanceL;
                            string clearanceNote = "";
                            try
                            {
                                double storedClearance = Properties.Settings.Default.InverterKeepOutClearanceL;
                                // ResolveKeepOutClearanceL decides the value used. The note only
                                // explains a stored value outside 0 to 8, and a read failure falls
                                // back to 1 module length.
                                keepOutClearance = InverterPointRefiner.ResolveKeepOutClearanceL(storedClearance);
                                if (double.IsNaN(storedClearance) || double.IsInfinity(storedClearance) || storedClearance < 0.0 || storedClearance > InverterPointRefiner.MaxKeepOutClearanceL)
                                {
                                    clearanceNote = $" (stored {storedClearance} is out of range 0 to 8, using 1)";
                                }
                            }
                            catch (Exception)
                            {
                                keepOutClearance = InverterPointRefiner.KeepOutClearanceL;
                            }
                            mWriter.WriteMessage($"\nAddAllInverters: keep-out clearance {keepOutClearance:0.##} module lengths{clearanceNote}");
                            try
                            {
                                // These layers are added after the roof search, so the obstacle
                                // scan below also skips string, panel group and overlay layers.
                                moduleLayers.UnionWith(new[]
                                {
                                    mSettings.StringLayer, mSettings.PanelGroupLayer,
                                    mDrawingProperties.Default.StringLayer, mDrawingProperties.Default.PanelGroupLayer,
                                    "String", "Inverter", "Inverters", "Panel Group",
                                    "LEAF-ZONEBOUNDARY", "LEAF-ZONEHEIGHT", "LEAF-STRING-PANEL-OVERLAY"
                                });
                                // Obstacles are collected within 6 module lengths of the array's
                                // axis-aligned bounds.
                                double reach = 6.0 * minRefinedSize;
                                double arrayMinX = double.PositiveInfinity;
                                double arrayMinY = double.PositiveInfinity;
                                double arrayMaxX = double.NegativeInfinity;
                                double arrayMaxY = double.NegativeInfinity;
                                var moduleCentres = new List<(double X, double Y)>();
                                foreach (ModuleRect moduleRect in moduleRects)
                                {
                                    moduleCentres.Add((moduleRect.X, moduleRect.Y));
                                    double cos = Math.Abs(Math.Cos(moduleRect.AngleRadians));
                                    double sin = Math.Abs(Math.Sin(moduleRect.AngleRadians));
                                    // These are the axis-aligned half extents of a rotated module.
                                    // Example: width 2 and height 1 at 90° gives halfX 0.5 and
                                    // halfY 1.
                                    double halfX = (moduleRect.Width * cos + moduleRect.Height * sin) / 2.0;
                                    double halfY = (moduleRect.Width * sin + moduleRect.Height * cos) / 2.0;
                                    arrayMinX = Math.Min(arrayMinX, moduleRect.X - halfX);
                                    arrayMaxX = Math.Max(arrayMaxX, moduleRect.X + halfX);
                                    arrayMinY = Math.Min(arrayMinY, moduleRect.Y - halfY);
                                    arrayMaxY = Math.Max(arrayMaxY, moduleRect.Y + halfY);
                                }
                                var obstacleBoxes = new List<(double MinX, double MinY, double MaxX, double MaxY)>();
                                // Model space is opened for read only, so obstacles are gathered
                                // without changing the drawing.
                                var obstacleBlockTable = (BlockTable)refineTr.GetObject(mDb.BlockTableId, OpenMode.ForRead);
                                var obstacleModelSpace = (BlockTableRecord)refineTr.GetObject(obstacleBlockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                                foreach (ObjectId obstacleId in obstacleModelSpace)
                                {
                                    var entity = refineTr.GetObject(obstacleId, OpenMode.ForRead) as Entity;
                                    // Only the three polyline kinds, circles and block references
                                    // can be obstacles, and entities on ignored layers are
                                    // skipped.
                                    if (!(entity is Polyline || entity is Polyline2d || entity is Polyline3d || entity is Circle || entity is BlockReference)) continue;
                                    if (moduleLayers.Contains(entity.Layer)) continue;
                                    Extents3d obstacleExtents;
                                    // Entities whose extents cannot be computed are skipped.
                                    try
                                    {
                                        obstacleExtents = entity.GeometricExtents;
                                    }
                                    catch
                                    {
                                        continue;
                                    }
                                    // Example: with a reach of 12 and an array starting at X 100,
                                    // an obstacle ending before X 88 is skipped.
                                    if (obstacleExtents.MaxPoint.X < arrayMinX - reach) continue;
                                    if (obstacleExtents.MinPoint.X > arrayMaxX + reach) continue;
                                    if (obstacleExtents.MaxPoint.Y < arrayMinY - reach) continue;
                                    if (obstacleExtents.MinPoint.Y > arrayMaxY + reach) continue;
                                    obstacleBoxes.Add((obstacleExtents.MinPoint.X, obstacleExtents.MinPoint.Y, obstacleExtents.MaxPoint.X, obstacleExtents.MaxPoint.Y));
                                    // The scan stops at MaxCandidates, the most boxes Select accepts.
                                    if (obstacleBoxes.Count == InverterKeepOutDetector.MaxCandidates) break;
                                }
                                // Select picks from the candidate boxes using the module centres
                                // and module length. The kept boxes join the clearance index with
                                // the chosen clearance.
                                var placementKeepOuts = InverterKeepOutDetector.Select(obstacleBoxes, moduleCentres, minRefinedSize);
                                InverterPointRefiner.AddKeepOuts(clearanceIndex, placementKeepOuts, keepOutClearance);
                                mWriter.WriteMessage($"\nAddAllInverters: placement keep-outs candidates={obstacleBoxes.Count} kept={placementKeepOuts.Count}");
                            }
                            catch (Exception keepOutEx)
                            {
                                mWriter.WriteMessage("\nAddAllInverters: placement keep-outs skipped: " + keepOutEx.Message);
                            }
                            try
                            {
                                // Fire and access pathways are added to the same index with the
                                // same clearance, so refinement keeps inverters out of them as
                                // well.
                                if (clearanceIndex != null && pathwayOutlines.Count > 0)
                                {
                                    InverterPointRefiner.AddKeepOuts(clearanceIndex, pathwayOutlines, keepOutClearance);
                                }
                            }
                            catch (Exception pathwayApplyEx)
                            {
                                mWriter.WriteMessage("\nAddAllInverters: WARNING fire and access keep-outs not applied: " + pathwayApplyEx.Message);
                                addAllOutcome?.AddWarning("Fire and access keep-outs were not applied, so inverters may sit in a pathway. See the command line.");
                            }
                            refineTr.Commit();
                        }
                    }
                    catch (Exception refineEx)
                    {
                        // Refinement still runs when the clearance setup fails, with a null index.
                        clearanceIndex = null;
                        mWriter.WriteMessage("\nAddAllInverters: tuned inverter placement skipped: " + refineEx.Message);
                    }
                    // This maps each slot to its string handles, the input the refiner uses to
                    // move each position.
                    var handlesBySlot = allPreAssignedStrings.ToDictionary(
                        pair => pair.Key,
                        pair => (IReadOnlyList<string>)pair.Value
                            .Where(assignment => assignment.ContainsKey("string_handle"))
                            .Select(assignment => assignment["string_handle"])
                            .ToList());
                    // RefineBuckets is given the position dictionary itself, so the placement loop
                    // reads whatever positions it leaves. Its messages go straight to the command
                    // line.
                    InverterPointRefiner.RefineBuckets(clearanceIndex, handlesBySlot, zonePointsByHandle, inverterDetailDictionary, cloudFailedSlots, message => mWriter.WriteMessage(message));

                    try
                    {
                        // Setting this environment variable to "1" turns the swap off.
                        if (Environment.GetEnvironmentVariable("LEAF_EQUAL_LENGTH_SWAP_OFF") == "1")
                        {
                            mWriter.WriteMessage("\nAddAllInverters: equal-length swap off (LEAF_EQUAL_LENGTH_SWAP_OFF=1)");
                        }
                        else
                        {
                            // The cable and zone maps are keyed by handle with ordinal comparison.
                            // A handle found in neither gets length 0 and zone null.
                            var swapCableByHandle = new Dictionary<string, Cable>(StringComparer.Ordinal);
                            var swapZoneByHandle = new Dictionary<string, string>(StringComparer.Ordinal);
                            if (cablesByZone != null)
                            {
                                foreach (var zoneCables in cablesByZone)
                                {
                                    foreach (Cable zoneCable in zoneCables.Value)
                                    {
                                        swapCableByHandle[zoneCable.mHandle] = zoneCable;
                                        swapZoneByHandle[zoneCable.mHandle] = zoneCables.Key;
                                    }
                                }
                            }
                            if (unzonedCables != null)
                            {
                                foreach (Cable unzonedCable in unzonedCables)
                                {
                                    swapCableByHandle[unzonedCable.mHandle] = unzonedCable;
                                    swapZoneByHandle[unzonedCable.mHandle] = null;
                                }
                            }
                            // Slots are handled in ascending order. Swap results refer to
                            // positions in slotOrder, and members index the flattened per-string
                            // lists.
                            var slotOrder = allPreAssignedStrings.Keys.OrderBy(key => key).ToList();
                            // The first five lists hold one element per string, in the same order.
                            // The last two hold one element per slot, in slotOrder.
                            var swapPoints = new List<IReadOnlyList<(double X, double Y)>>();
                            var swapLengths = new List<int>();
                            var swapZones = new List<string>();
                            var swapEntries = new List<Dictionary<string, string>>();
                            var swapHandles = new List<string>();
                            var swapAssignment = new List<IReadOnlyList<int>>();
                            var swapPositions = new List<(double X, double Y)?>();
                            foreach (int slotKey in slotOrder)
                            {
                                var members = new List<int>();
                                foreach (var entry in allPreAssignedStrings[slotKey])
                                {
                                    // Entries without a "string_handle" key are skipped here and
                                    // take no part in the swap.
                                    if (!entry.TryGetValue("string_handle", out string swapHandle)) continue;
                                    if (!zonePointsByHandle.TryGetValue(swapHandle, out var swapStringPoints))
                                    {
                                        // A string without points aborts the whole swap. The catch
                                        // below logs it and keeps the assignments unchanged.
                                        throw new InvalidOperationException("missing points for string " + swapHandle);
                                    }
                                    // members records each string's index into the flattened lists
                                    // that swapEntries, swapHandles, swapPoints, swapLengths and
                                    // swapZones share.
                                    members.Add(swapEntries.Count);
                                    swapEntries.Add(entry);
                                    swapHandles.Add(swapHandle);
                                    swapPoints.Add(swapStringPoints);
                                    // A string not found in the zone maps gets length 0 and a null
                                    // zone.
                                    swapCableByHandle.TryGetValue(swapHandle, out Cable swapCable);
                                    int.TryParse(swapCable?.mCableData?.mNumPanels, out int swapPanels);
                                    swapLengths.Add(swapPanels);
                                    swapZoneByHandle.TryGetValue(swapHandle, out string swapZone);
                                    swapZones.Add(swapZone);
                                }
                                swapAssignment.Add(members);
                                (double X, double Y)? slotPosition = null;
                                // A slot with no stored position is passed to the swapper as null.
                                if (inverterDetailDictionary.TryGetValue(slotKey, out var slotDetail) && slotDetail != null
                                    && slotDetail.TryGetValue("x", out double slotX) && slotDetail.TryGetValue("y", out double slotY))
                                {
                                    slotPosition = (slotX, slotY);
                                }
                                swapPositions.Add(slotPosition);
                            }
                            // The result's Invalid flag, new assignment over flattened indexes,
                            // swap list, cost before and after and CapReached flag are all read
                            // below.
                            var swapResult = PlacedInverterStringSwapper.Improve(swapPoints, swapLengths, swapZones, swapAssignment, swapPositions, minRefinedSize, 64, 20000, 200000);
                            if (swapResult.Invalid)
                            {
                                mWriter.WriteMessage("\nAddAllInverters: equal-length swap skipped: invalid input");
                            }
                            else
                            {
                                // ApplyToEntries receives the current slot dictionary, slotOrder,
                                // the flattened entries and the new assignment.
                                var swappedEntries = PlacedInverterStringSwapper.ApplyToEntries(allPreAssignedStrings, slotOrder, swapEntries, swapResult.Assignment);
                                var swapLabels = new List<string>();
                                // Only the first 24 swaps are listed; any beyond that are shown as
                                // "...".
                                for (int swapIndex = 0; swapIndex < swapResult.Swaps.Count && swapIndex < 24; swapIndex++)
                                {
                                    var swap = swapResult.Swaps[swapIndex];
                                    // Each label names two string handles and their slot keys,
                                    // mapped back through slotOrder.
                                    swapLabels.Add($"{swapHandles[swap.StringA]} pos {slotOrder[swap.InverterA]}<->{swapHandles[swap.StringB]} pos {slotOrder[swap.InverterB]}");
                                }
                                string swapText = swapLabels.Count == 0 ? "" : ": " + string.Join(", ", swapLabels);
                                if (swapResult.Swaps.Count > 24)
                                {
                                    swapText += ", ...";
                                }
                                mWriter.WriteMessage($"\nAddAllInverters: equal-length swap made {swapResult.Swaps.Count} swap(s), cost {swapResult.Before:F2} to {swapResult.After:F2} (delta {swapResult.After - swapResult.Before:F2}){(swapResult.CapReached ? ", cap reached" : "")}{swapText}");
                                // The assignments are replaced only for a valid swap result.
                                allPreAssignedStrings = swappedEntries;
                            }
                        }
                    }
                    catch (Exception swapEx)
                    {
                        mWriter.WriteMessage("\nAddAllInverters: equal-length swap skipped: " + swapEx.Message);
                    }
                }

                // Block centres are collected only when keep-outs exist, and they are checked
                // after all blocks are placed.
                var keepOutCentres = pathwayOutlines.Count > 0 ? new List<(int Slot, double X, double Y)>() : null;
                // The loop runs once per device. A single add runs it once, with the block placed
                // earlier.
                for (int boxIndex = 0; boxIndex < desiredInverterCount; boxIndex++)
                {
                    // Each slot gets its own transaction, so one slot's block and string
                    // assignments commit apart from the others.
                    using (var transaction = mDb.TransactionManager.StartTransaction())
                    {
                        var blockTable = transaction.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                        transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                        try
                        {
                            // Outside a full run, the next string number is recomputed from the
                            // drawing for each box.
                            if (!stringCounterUnique)
                            {
                                AcadCommandBase.GetCableAndCircuitDictionaries(mDb, transaction);
                                foreach (TagXData tagXData in AcadCommandBase.GetAllTagXData(mDb, transaction))
                                {
                                    if (tagXData.mStringNumber > mStringNumber)
                                        mStringNumber = tagXData.mStringNumber;
                                }
                                mStringNumber = mStringNumber + 1;
                            }
                            if (addAll)
                            {
                                gridCells.TryGetValue(boxIndex, out GridCell gridCell);
                                inverterDetailDictionary.TryGetValue(boxIndex, out var placement);
                                // A slot without a stored position is not inserted.
                                if (placement != null)
                                {
                                    // The stored position is the starting point. The outline pass
                                    // below may push it out of panel groups before insertion.
                                    Point3d placement3d = PointExtensions.as3d(new Point2d(placement["x"], placement["y"]));
                                    Point3d? matchedInterior = null;
                                    Vector2d insideDirection = Vector2d.YAxis;
                                    double insideRowAngle = 0.0;
                                    // The label band depth defaults to the panel group label size
                                    // until an emergency match records a group header size.
                                    double cloudInteriorBandDepth = VisualSize(ModuleVisualElement.PanelGroupLabelText);
                                    double triedBestOutDistance = double.MaxValue;
                                    // cloudInteriorLabeledAnchor keeps the position as stored. It
                                    // is the probe in emergency mode and the insertion point
                                    // whenever an edge was matched.
                                    Point3d cloudInteriorLabeledAnchor = placement3d;
                                    // Slots listed in cloudFailedSlots skip the outline pass and
                                    // keep their stored position.
                                    foreach (var group in cloudFailedSlots.Contains(boxIndex)
                                        ? new List<PanelGroupData>()
                                        : GetPanelGroupData(transaction))
                                    {
                                        // All vertices of all the group's outlines are gathered
                                        // first, because the header size fit needs the whole
                                        // group.
                                        var groupOutlines = group.GetPolylineOutlines(transaction);
                                        var groupVertices = new List<Point2d>();
                                        foreach (var outline in groupOutlines)
                                            for (int vertex = 0; vertex < outline.NumberOfVertices; ++vertex)
                                                groupVertices.Add(outline.GetPoint2dAt(vertex));
                                        foreach (var outline in groupOutlines)
                                        {
                                            try
                                            {
                                                // In emergency mode (cloud failed and the devices
                                                // are not central inverters), every outline is
                                                // considered, whether or not it contains the point.
                                                // The position moves to the nearest edge found
                                                // across all groups. Outside that mode, only an
                                                // outline that contains the point pushes it out.
                                                bool emergencyOut = cloudOptimizationFailed && !placeAsL2;
                                                // In emergency mode every outline is tested from the
                                                // unmoved anchor. Otherwise the test uses the
                                                // current position, which earlier outlines may have
                                                // moved.
                                                Point2d containmentProbe = emergencyOut ? PointExtensions.as2d(cloudInteriorLabeledAnchor) : new Point2d(placement3d.X, placement3d.Y);
                                                bool containsProbe = PolylineExtensions.PointIsInside(outline, containmentProbe);
                                                if (containsProbe || emergencyOut)
                                                {
                                                    double bestSquaredInterior = double.MaxValue;
                                                    Point2d segmentPoint = containmentProbe;
                                                    Vector2d segmentDirection = Vector2d.XAxis;
                                                    double oriented = 0.0;
                                                    for (int vertex = 0; vertex < outline.NumberOfVertices; ++vertex)
                                                    {
                                                        Point2d a = outline.GetPoint2dAt(vertex);
                                                        // The modulo closes the loop, so the segment from
                                                        // the last vertex back to the first is always
                                                        // tested.
                                                        Point2d b = outline.GetPoint2dAt((vertex + 1) % outline.NumberOfVertices);
                                                        Vector2d toA = a - containmentProbe;
                                                        Vector2d toB = b - containmentProbe;
                                                        // Summing these cross products gives twice the
                                                        // outline's signed area, and a positive sum means
                                                        // counter-clockwise vertex order. This sum decides
                                                        // which side is outward when the point lies on an
                                                        // edge.
                                                        oriented += toA.X * toB.Y - toA.Y * toB.X;
                                                        Vector2d edge = b - a;
                                                        Vector2d fromA = containmentProbe - a;
                                                        double edgeLength = edge.Length;
                                                        // Edges shorter than 0.001 are skipped because they
                                                        // have no usable direction.
                                                        if (edgeLength <= 0.001)
                                                            continue;
                                                        // Example: a point at (3, 5) and an edge from (0, 0)
                                                        // to (10, 0) give fraction 0.3 and the nearest point
                                                        // (3, 0).
                                                        double fraction = fromA.DotProduct(edge) / (edgeLength * edgeLength);
                                                        // Clamping keeps the nearest point on the segment
                                                        // rather than on its infinite line.
                                                        fraction = Math.Max(0.0, Math.Min(1.0, fraction));
                                                        // projected is the nearest point on this edge. The
                                                        // nearest point over all edges is kept, together
                                                        // with its edge direction.
                                                        Point2d projected = a + edge * fraction;
                                                        double squaredDistance = containmentProbe.GetDistanceTo(projected);
                                                        if (squaredDistance < bestSquaredInterior)
                                                        {
                                                            bestSquaredInterior = squaredDistance;
                                                            segmentPoint = projected;
                                                            segmentDirection = edge;
                                                        }
                                                    }
                                                    if (emergencyOut && bestSquaredInterior < triedBestOutDistance)
                                                    {
                                                        // The group's block is read for its Name and Detail
                                                        // attributes, which set the header size.
                                                        var groupBlock = (BlockReference)transaction.GetObject(group.blockObjectId, OpenMode.ForRead);
                                                        int shift = 0;
                                                        double rowAngle = group.rowAngle;
                                                        // The header size grows with the longest Name or
                                                        // Detail text. The Name attribute's rotation
                                                        // replaces the group's row angle for that fit.
                                                        foreach (ObjectId attributeId in groupBlock.AttributeCollection)
                                                        {
                                                            if (!(transaction.GetObject(attributeId, OpenMode.ForRead) is AttributeReference attribute))
                                                                continue;
                                                            bool isName = string.Equals(attribute.Tag, "Name", StringComparison.OrdinalIgnoreCase);
                                                            if (!isName && !string.Equals(attribute.Tag, "Detail", StringComparison.OrdinalIgnoreCase))
                                                                continue;
                                                            // The longer of the two attribute texts, by
                                                            // character count, sets shift.
                                                            shift = Math.Max(shift, attribute.TextString.Length);
                                                            if (isName)
                                                                rowAngle = attribute.Rotation;
                                                        }
                                                        // Fit receives the label text size, the group's
                                                        // extent along the row angle and the longest
                                                        // attribute length.
                                                        double groupHeight = GroupHeaderSize.Fit(
                                                            VisualSize(ModuleVisualElement.PanelGroupLabelText),
                                                            BranchCmdCore.GroupHeaderExtent(groupVertices, rowAngle),
                                                            shift);
                                                        Vector2d outward;
                                                        if (bestSquaredInterior <= 0.000001)
                                                        {
                                                            // A zero or non-finite area leaves the outward side
                                                            // undefined. The per-outline catch absorbs the throw
                                                            // and this outline is skipped.
                                                            if (oriented == 0 || double.IsNaN(oriented) || double.IsInfinity(oriented))
                                                                throw new InvalidOperationException("Cannot resolve outline winding.");
                                                            // For counter-clockwise order the outward normal of
                                                            // edge (dx, dy) is (dy, -dx); for clockwise order it
                                                            // is the opposite.
                                                            outward = oriented > 0
                                                                ? new Vector2d(segmentDirection.Y, -segmentDirection.X).GetNormal()
                                                                : new Vector2d(-segmentDirection.Y, segmentDirection.X).GetNormal();
                                                        }
                                                        else
                                                        {
                                                            // When the point is inside, outward runs from the
                                                            // point to the edge; when it is outside, outward
                                                            // runs from the edge to the point.
                                                            outward = (containsProbe
                                                                ? segmentPoint - containmentProbe
                                                                : containmentProbe - segmentPoint).GetNormal();
                                                        }
                                                        matchedInterior = new Point3d(segmentPoint.X, segmentPoint.Y, placement3d.Z);
                                                        insideDirection = outward;
                                                        insideRowAngle = group.rowAngle;
                                                        cloudInteriorBandDepth = groupHeight;
                                                        triedBestOutDistance = bestSquaredInterior;
                                                        // An inside point is moved 50 units past the nearest
                                                        // edge, while an outside point keeps its position.
                                                        // triedBestOutDistance makes a later group win only
                                                        // if its edge is nearer.
                                                        Point2d moved = containsProbe ? segmentPoint + outward * 50.0 : containmentProbe;
                                                        placement3d = new Point3d(moved.X, moved.Y, placement3d.Z);
                                                    }
                                                    else if (!emergencyOut && containsProbe)
                                                    {
                                                        // Outside emergency mode only a containing outline
                                                        // moves the point. Each containing outline pushes
                                                        // from wherever the previous one left it.
                                                        Vector2d toEdge = (segmentPoint - containmentProbe).GetNormal();
                                                        // This is the same 50-unit push past the nearest
                                                        // edge, without recording a group or a label band.
                                                        Point2d clamped = segmentPoint + toEdge * 50.0;
                                                        placement3d = new Point3d(clamped.X, clamped.Y, placement3d.Z);
                                                    }
                                                }
                                            }
                                            catch { }
                                            // Each outline is disposed after its check, including
                                            // when the check failed.
                                            outline.Dispose();
                                        }
                                    }
                                    // When an edge was matched, the block is inserted at the
                                    // original anchor and then moved relative to the matched edge
                                    // point below.
                                    inverter = mStringHomeRunCmd.PlaceNewInverterBlock(null, true, matchedInterior.HasValue ? cloudInteriorLabeledAnchor : placement3d, demo, placeAsL2, 'A');
                                    if (matchedInterior.HasValue && inverter != null)
                                    {
                                        BlockReference placedBlock = null;
                                        try
                                        {
                                            // The block is opened for write here because the
                                            // clearance step may move it.
                                            placedBlock = transaction.GetObject(inverter.mId, OpenMode.ForWrite) as BlockReference;
                                            // The placed block's extents, not its insertion point,
                                            // drive the clearance move.
                                            Extents3d blockExtents = placedBlock.GeometricExtents;
                                            // This is half the block's extent measured along the
                                            // outward direction. Example: outward (0, 1) and a
                                            // block 20 wide by 10 tall gives 5.
                                            double bandDepth = 0.5 * (Math.Abs(insideDirection.X) * (blockExtents.MaxPoint.X - blockExtents.MinPoint.X)
                                                + Math.Abs(insideDirection.Y) * (blockExtents.MaxPoint.Y - blockExtents.MinPoint.Y));
                                            double halfBandDepth = 0.5 * bandDepth;
                                            // The label band comes from the header size recorded
                                            // for the matched group.
                                            double labelBand = PlacementClearance.LabelBandHeight(cloudInteriorBandDepth);
                                            // A non-finite row angle throws into the catch below,
                                            // which moves the block back.
                                            if (double.IsNaN(insideRowAngle) || double.IsInfinity(insideRowAngle))
                                                throw new ArgumentOutOfRangeException("clearanceRowAngle");
                                            // The group counts as above the block when the outward
                                            // direction, turned into the row's frame, lies within
                                            // 60° of that frame's Y axis (Y above 0.5).
                                            bool groupAbove = insideDirection.RotateBy(-insideRowAngle).Y > 0.5;
                                            double requiredPlacementGap = PlacementClearance.OutwardDistance(bandDepth, halfBandDepth, groupAbove, labelBand);
                                            // The block centre is the middle of its extents, kept
                                            // at the block's own Z.
                                            Point3d blockCentre = new Point3d(
                                                blockExtents.MinPoint.X + 0.5 * (blockExtents.MaxPoint.X - blockExtents.MinPoint.X),
                                                blockExtents.MinPoint.Y + 0.5 * (blockExtents.MaxPoint.Y - blockExtents.MinPoint.Y),
                                                placedBlock.Position.Z);
                                            // Example: a centre 30 units out from the edge point
                                            // along the outward direction gives 30; a centre on
                                            // the inner side gives a negative value.
                                            double currentDistance = (PointExtensions.as2d(blockCentre) - PointExtensions.as2d(matchedInterior.Value)).DotProduct(insideDirection);
                                            if (double.IsNaN(currentDistance) || double.IsInfinity(currentDistance))
                                                throw new ArgumentOutOfRangeException("currentDistance");
                                            // The block is moved so its centre sits the required
                                            // gap out from the edge point, when it is closer than
                                            // that gap or on the inner side.
                                            if (PlacementClearance.NeededShift(Math.Max(0.0, currentDistance), requiredPlacementGap) > 0.0 || currentDistance < 0.0)
                                            {
                                                // Example: an edge point at (0, 0), outward (0, 1)
                                                // and a required gap of 40 move the centre to (0,
                                                // 40).
                                                Point3d anchor = matchedInterior.Value + new Vector3d(insideDirection.X, insideDirection.Y, 0.0) * requiredPlacementGap;
                                                placedBlock.TransformBy(Matrix3d.Displacement(anchor - blockCentre));
                                            }
                                            // mInsertPt is refreshed from the moved block, so the
                                            // summary reports the final position.
                                            inverter.mInsertPt = PointExtensions.as2d(placedBlock.Position);
                                        }
                                        catch
                                        {
                                            // On any failure the block is moved back to the
                                            // position worked out before insertion.
                                            if (placedBlock != null)
                                            {
                                                placedBlock.TransformBy(Matrix3d.Displacement(placement3d - placedBlock.Position));
                                                inverter.mInsertPt = PointExtensions.as2d(placedBlock.Position);
                                            }
                                        }
                                    }
                                    // The centre comes from the placed block's extents in this
                                    // transaction. A failure leaves this slot out of the keep-out
                                    // check.
                                    if (pathwayOutlines.Count > 0 && inverter != null)
                                    {
                                        try
                                        {
                                            Extents3d placedExtents = (transaction.GetObject(inverter.mId, OpenMode.ForRead) as BlockReference).GeometricExtents;
                                            keepOutCentres.Add((boxIndex,
                                                (placedExtents.MinPoint.X + placedExtents.MaxPoint.X) / 2.0,
                                                (placedExtents.MinPoint.Y + placedExtents.MaxPoint.Y) / 2.0));
                                        }
                                        catch { }
                                    }
                                    // A null block is still added here; the summary and the
                                    // outcome count skip nulls.
                                    placedInverters.Add(inverter);
                                }
                                else
                                {
                                    // A slot without a position gets no block. The continue
                                    // disposes this transaction without Commit and skips this
                                    // slot's settings save and progress update.
                                    inverter = null;
                                    continue;
                                }
                            }
                            if (inverter != null)
                            {
                                // The tag colour comes from the drawing's TagColor description and
                                // is handed to the string placement helper.
                                Color tagColor = AcadCommandBase.GetColorFromDescription(mDrawingProperties.Default.TagColor);
                                // The colour palette is chosen by the device number.
                                int[] typeColors = GetTypeColorArray(inverter.mNumber);
                                // Colours cycle through the device type's palette via a shared
                                // counter. A cancelled single add decrements the counter so the
                                // next block reuses the colour.
                                int colorIndex = typeColors[App.mColorCtr % typeColors.Length];
                                // Example: a palette of 4 colours and a counter of 6 picks the
                                // third entry.
                                App.mColorCtr++;
                                var stringPlacement = new StringPlacement(this, tagColor, true, true);
                                // The helper is given the device number as an integer.
                                stringPlacement.mInverterNumber = Convert.ToInt32(inverter.mNumber);
                                var inverterBlock = transaction.GetObject(inverter.mId, OpenMode.ForWrite) as BlockReference;
                                // A missing block reference throws into the per-slot catch, so the
                                // slot's block stays in place without assignments.
                                if (inverterBlock == null)
                                    throw new Exception("Null BlockReference");
                                // The block takes the cycled colour. A single add sets it again
                                // before assigning strings.
                                inverterBlock.ColorIndex = colorIndex;
                                // The application is registered before any XData is written to the
                                // block.
                                AcadCommandBase.RegisterApp(mDb);
                                if (cloudOptimizationFailed)
                                {
                                    // Only blocks from a failed cloud run carry the fallback
                                    // marker.
                                    Inverter.WriteInverterXData(transaction, inverterBlock, inverter.IsL2, inverter.TypeKey, inverter.BoxInputCount, InverterPlacementFallbackMarker);
                                }
                                // isCombiner follows the same rule as the existing-device check:
                                // in L1/L2 mode anything but a central inverter is a combiner box.
                                bool isCombiner = mSettings.UseL2Collectors ? !placeAsL2 : mSettings.UseCombinerBox;
                                string equipmentLabel = isCombiner ? "combiner box" : "inverter";
                                if (addAll)
                                {
                                    // Central inverters never receive strings here. Other devices
                                    // with no strings in their slot are left empty with a warning.
                                    if (!placeAsL2 && !allPreAssignedStrings.ContainsKey(boxIndex))
                                    {
                                        mWriter.WriteMessage(string.Format("\nWarning: cloud returned no strings for {0} #{1} (slot {2} of {3}). Block placed empty; use Assign Strings to populate.",
                                            equipmentLabel, inverter.mNumber, boxIndex, desiredInverterCount));
                                    }
                                    if (!placeAsL2 && allPreAssignedStrings.ContainsKey(boxIndex))
                                    {
                                        var slotEntries = allPreAssignedStrings[boxIndex];
                                        // An inverter served by more than one zone has no single
                                        // zone, so the zone-match filter below is off for it.
                                        bool sharedByZones = prePlacedLayout.TryGetValue(boxIndex, out var zoneSlots) && zoneSlots.Count > 1;
                                        if (sharedByZones)
                                        {
                                            inverter.ElectricalZoneName = null;
                                            // Example: a zone slot with FirstMppt 3 and MpptCount
                                            // 2 reads "MPPT 3-4"; a single MPPT shows one number.
                                            var zoneTexts = zoneSlots.Select(zoneSlot =>
                                                $"\"{zoneSlot.ZoneName ?? "unzoned"}\" ({zoneSlot.Strings} strings, MPPT "
                                                + (zoneSlot.MpptCount == 1 ? $"{zoneSlot.FirstMppt}" : $"{zoneSlot.FirstMppt}-{zoneSlot.FirstMppt + zoneSlot.MpptCount - 1}")
                                                + ")");
                                            mWriter.WriteMessage($"\nAddAllInverters: inverter {inverter.mNumber} shared by zones {string.Join(" and ", zoneTexts)}");
                                        }
                                        // Otherwise the inverter takes the zone of the first
                                        // string that resolves to a cable.
                                        if (!sharedByZones && string.IsNullOrEmpty(inverter.ElectricalZoneName))
                                        {
                                            foreach (var entry in slotEntries)
                                            {
                                                Cable zoneCable = entry.TryGetValue("string_handle", out string zoneHandle)
                                                    ? GetCableById(zoneHandle, transaction, addAllStringLookup)
                                                    : null;
                                                if (zoneCable != null)
                                                {
                                                    inverter.ElectricalZoneName = GetElectricalZoneForCable(zoneCable);
                                                    break;
                                                }
                                            }
                                        }
                                        int mpptCursor = 1;
                                        // These are the string positions for a shared inverter,
                                        // one run per zone. Example: FirstMppt 2, 2 strings per
                                        // MPPT and 3 strings gives positions 5, 6 and 7.
                                        int[] slotMppts = zoneSlots == null
                                            ? null
                                            : zoneSlots.SelectMany(zoneSlot => Enumerable.Range(zoneSlot.FirstMppt * mSettings.StringsPerMppt + 1, zoneSlot.Strings)).ToArray();
                                        // slotCables lines up with slotEntries. It holds null
                                        // where a handle is missing or GetCableById returns null.
                                        Cable[] slotCables = slotEntries
                                            .Select(entry => entry.TryGetValue("string_handle", out string cableHandle)
                                                ? GetCableById(cableHandle, transaction, addAllStringLookup)
                                                : null)
                                            .ToArray();
                                        // Shared allocations use the global MPPT settings so the
                                        // positions match the allocation. Other inverters use
                                        // their own collector values.
                                        int numMppt = sharedAllocation != null ? mSettings.NumMppt : GetCollectorNumMppt(inverter);
                                        int stringsPerMppt = sharedAllocation != null ? mSettings.StringsPerMppt : GetCollectorStringsPerMppt(inverter);
                                        // The plan stays null for combiner boxes and when either
                                        // MPPT value is not positive.
                                        int[] mpptPlan = null;
                                        // Only inverters get an MPPT plan; combiner boxes are
                                        // assigned with no MPPT data.
                                        if (!isCombiner && numMppt > 0 && stringsPerMppt > 0)
                                        {
                                            // stringLengths lines up with slotCables. An
                                            // unresolved cable or a non-numeric panel count gives
                                            // 0.
                                            int[] stringLengths = slotCables.Select(slotCable =>
                                            {
                                                int.TryParse(slotCable?.mCableData?.mNumPanels, out int panels);
                                                return panels;
                                            }).ToArray();
                                            bool mixedLengths = false;
                                            if (zoneSlots != null)
                                            {
                                                // offset walks through stringLengths zone by zone,
                                                // so each zone's plan covers only its own run of
                                                // strings.
                                                mpptPlan = new int[stringLengths.Length];
                                                int offset = 0;
                                                bool slotMixed = false;
                                                foreach (var zoneSlot in zoneSlots)
                                                {
                                                    // Each zone's strings are planned on that zone's
                                                    // MPPTs only and then offset into its MPPT range.
                                                    // slotMixed is reused across zones, and mixedLengths
                                                    // keeps any mix found.
                                                    int[] slotPlan = MpptSlotPlanner.Plan(stringLengths.Skip(offset).Take(zoneSlot.Strings).ToArray(), zoneSlot.MpptCount, stringsPerMppt, out slotMixed);
                                                    mixedLengths |= slotMixed;
                                                    for (int planIndex = 0; planIndex < slotPlan.Length; planIndex++)
                                                    {
                                                        // Example: FirstMppt 1, 2 strings per MPPT and a
                                                        // zone-local plan value 3 give position 5.
                                                        mpptPlan[offset + planIndex] = zoneSlot.FirstMppt * stringsPerMppt + slotPlan[planIndex];
                                                    }
                                                    offset += zoneSlot.Strings;
                                                }
                                            }
                                            else
                                            {
                                                // Without zone slots, the whole slot is planned at
                                                // once over all MPPTs.
                                                mpptPlan = MpptSlotPlanner.Plan(stringLengths, numMppt, stringsPerMppt, out mixedLengths);
                                            }
                                            if (mixedLengths)
                                            {
                                                mWriter.WriteMessage($"\nAddAllInverters: inverter {inverter.mNumber} mixes string lengths on an MPPT ({stringLengths.Distinct().Count()} lengths, {numMppt} MPPTs)");
                                            }
                                        }
                                        for (int cableIndex = 0; cableIndex < slotCables.Length; cableIndex++)
                                        {
                                            Cable slotCable = slotCables[cableIndex];
                                            // A string whose zone differs from the inverter's zone
                                            // is skipped and stays unassigned.
                                            if (!sharedByZones && slotCable != null && !string.IsNullOrEmpty(inverter.ElectricalZoneName))
                                            {
                                                string cableZone = GetElectricalZoneForCable(slotCable);
                                                if (!string.IsNullOrEmpty(cableZone) && cableZone != inverter.ElectricalZoneName)
                                                {
                                                    mWriter.WriteMessage($"\nSkipped string [{slotCable.mHandle}]: zone '{cableZone}' does not match {equipmentLabel} zone '{inverter.ElectricalZoneName}'.");
                                                    continue;
                                                }
                                            }
                                            int? mpptSlot;
                                            int? mpptCount;
                                            int? mpptStrings;
                                            // mpptPlan is indexed by the string's position in the
                                            // slot, so a skipped string leaves its planned
                                            // position unused.
                                            if (mpptPlan != null)
                                            {
                                                mpptSlot = mpptPlan[cableIndex];
                                                mpptCount = numMppt;
                                                mpptStrings = stringsPerMppt;
                                            }
                                            else if (sharedAllocation != null)
                                            {
                                                // mpptCursor advances only for strings actually
                                                // assigned. The plan above, by contrast, is indexed
                                                // by each string's position in the slot.
                                                mpptSlot = slotMppts == null ? mpptCursor++ : slotMppts[mpptCursor++ - 1];
                                                mpptCount = mSettings.NumMppt;
                                                mpptStrings = mSettings.StringsPerMppt;
                                            }
                                            else
                                            {
                                                mpptSlot = null;
                                                mpptCount = null;
                                                mpptStrings = null;
                                            }
                                            // Each assigned string takes the next string number,
                                            // so in a full run the numbers keep increasing across
                                            // slots.
                                            AssignStringToInverter(transaction, stringPlacement, slotCable, inverter, mStringNumber++, true, mpptSlot, mpptCount, mpptStrings);
                                        }
                                    }
                                }
                                else
                                {
                                    // In a single add, strings already pre-assigned to this number
                                    // are used; otherwise the user picks them or defers.
                                    var assignStrings = new List<Cable>();
                                    // GetStringsPreAssignedToInverter is asked for strings already
                                    // tied to this device number.
                                    var preAssigned = GetStringsPreAssignedToInverter(inverter.mNumber, transaction);
                                    if (preAssigned.Count > 0)
                                    {
                                        assignStrings = preAssigned;
                                        mWriter.WriteMessage($"\nFound {assignStrings.Count} string(s) already assigned to {equipmentLabel} {inverter.mNumber}.");
                                    }
                                    else
                                    {
                                        var assignmentOptions = new KeywordPromptOptions { Message = "\nSelect string assignment mode [Manual/AddLater] <Manual>: " };
                                        assignmentOptions.Keywords.Add("Manual");
                                        assignmentOptions.Keywords.Add("AddLater");
                                        assignmentOptions.DefaultKeyword = "Manual";
                                        assignmentOptions.AllowNone = true;
                                        var assignmentResult = mPrompt.GetKeywords(assignmentOptions);
                                        bool addLater = false;
                                        // OK with AddLater defers the assignment. OK with Manual,
                                        // an empty reply or any other status selects strings now,
                                        // and Cancel removes the block.
                                        if (assignmentResult.Status == PromptResultStatus.OK)
                                        {
                                            addLater = assignmentResult.StringResult == "AddLater";
                                        }
                                        else if (assignmentResult.Status == PromptResultStatus.None)
                                        {
                                            addLater = false;
                                        }
                                        else if (assignmentResult.Status == PromptResultStatus.Cancel)
                                        {
                                            mWriter.WriteMessage("\nSelection cancelled. Removing " + equipmentLabel + ".");
                                            // Cancelling removes the block just placed and commits
                                            // that removal.
                                            inverterBlock.Erase();
                                            App.mColorCtr--;
                                            transaction.Commit();
                                            return;
                                        }
                                        if (addLater)
                                        {
                                            mWriter.WriteMessage("\nString assignment deferred. Use AssignStrings to assign strings to this " + equipmentLabel + " later.");
                                        }
                                        else
                                        {
                                            // stringsPerInverter is passed to the selection, and a
                                            // null result is treated as a cancel.
                                            var selectedStrings = GetSelectedStrings(false, null, false, stringsPerInverter);
                                            if (selectedStrings == null)
                                            {
                                                mWriter.WriteMessage("\nSelection cancelled. Removing " + equipmentLabel + ".");
                                                inverterBlock.Erase();
                                                App.mColorCtr--;
                                                transaction.Commit();
                                                return;
                                            }
                                            assignStrings = selectedStrings;
                                            mWriter.WriteMessage($"\n{assignStrings.Count} string(s) will be assigned to {equipmentLabel} {inverter.mNumber}.");
                                        }
                                    }
                                    // Nothing is assigned when the user deferred or selected no
                                    // strings, so the block stays empty.
                                    if (assignStrings.Count > 0)
                                    {
                                        inverterBlock.ColorIndex = colorIndex;
                                        AcadCommandBase.RegisterApp(mDb);
                                        foreach (Cable assignCable in assignStrings)
                                        {
                                            AssignStringToInverter(transaction, stringPlacement, assignCable, inverter, mStringNumber++, true, null, null, null);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A null inverter ends the placement loop.
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception affects this box only. The loop continues and the
                            // transaction is still committed, so work done before the failure
                            // stays.
                            mWriter.WriteMessage($"\nException in InverterAdd: {ex.Message}");
                            Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.InverterAdd");
                        }
                        transaction.Commit();
                    }
                    // Settings are saved after every slot that reaches this point, including slots
                    // whose assignment threw.
                    mSettings.Save();
                    if (desiredInverterCount > 3)
                    {
                        // The progress bar moves only when there are more than three devices.
                        ProgressHelper.UpdateProgress($"Adding inverter {boxIndex + 1}/{desiredInverterCount}", boxIndex + 1, desiredInverterCount);
                    }
                }

                if (pathwayOutlines.Count > 0)
                {
                    // A centre inside a keep-out is warned about, not moved.
                    int[] containingOutline = InverterPathwayKeepOuts.ContainingOutline(
                        keepOutCentres.Select(centre => (centre.X, centre.Y)).ToList(),
                        pathwayOutlines);
                    int insideCount = 0;
                    var insideLayers = new HashSet<string>();
                    for (int centreIndex = 0; centreIndex < containingOutline.Length; centreIndex++)
                    {
                        if (containingOutline[centreIndex] < 0) continue;
                        var centre = keepOutCentres[centreIndex];
                        mWriter.WriteMessage($"\nAddAllInverters: WARNING inverter position {centre.Slot} at ({centre.X:F1}, {centre.Y:F1}) is inside a fire or access keep-out on layer \"{pathwayLayers[containingOutline[centreIndex]]}\"; move it by hand.");
                        insideCount++;
                        insideLayers.Add(pathwayLayers[containingOutline[centreIndex]]);
                    }
                    if (insideCount > 0 && addAllOutcome != null)
                    {
                        // The keep-out warning is moved to the front of the warnings list.
                        string keepOutWarning = $"{insideCount} inverter(s) sit inside a fire or access keep-out ({string.Join("; ", insideLayers)}). Move them by hand before issuing.".Trim();
                        addAllOutcome.AddWarning(keepOutWarning);
                        addAllOutcome.Warnings.Remove(keepOutWarning);
                        addAllOutcome.Warnings.Insert(0, keepOutWarning);
                    }
                }
                // The progress window is closed before the summary and the outcome are written.
                ProgressHelper.Close();

                // The summary is guarded on its own, so a failure in it goes to telemetry without
                // failing the run.
                try
                {
                    if (addAll && placedInverters != null && placedInverters.Count > 0)
                    {
                        // The summary lists each placed block's number and its final insertion
                        // point.
                        string placedLabel = (mSettings.UseL2Collectors ? !placeAsL2 : mSettings.UseCombinerBox) ? "combiner box" : "inverter";
                        mWriter.WriteMessage("\n\n--- Placed " + placedInverters.Count.ToString() + " " + placedLabel + "(s) ---");
                        foreach (var placedInverter in placedInverters)
                        {
                            if (placedInverter == null) continue;
                            mWriter.WriteMessage(string.Format("\n  {0} #{1} at ({2:F1}, {3:F1})",
                                placedLabel, placedInverter.mNumber, placedInverter.mInsertPt.X, placedInverter.mInsertPt.Y));
                        }
                        mWriter.WriteMessage("\nRunning ZoomExtents so the new " + placedLabel + "(s) are visible.");
                        try
                        {
                            // The zoom is queued to the command line and runs after this command.
                            mDoc.SendStringToExecute("_.ZOOM _E ", true, false, false);
                        }
                        catch { }
                    }
                }
                catch (Exception diagEx)
                {
                    Test1.Telemetry.Telemetry.TrackException(diagEx, "BranchCmd.InverterAdd.PostPlacementDiagnostics");
                }

                // In L1/L2 mode, a full run that placed combiner-side devices reminds the user to
                // place the central inverter. The noun follows the same roof rule as the equipment
                // choice.
                if (mSettings.UseL2Collectors && addAll && !placeAsL2 && placedInverters != null && placedInverters.Count > 0)
                {
                    string installationDesign = mDrawingProperties.Default.InstallationDesign;
                    string placedKindPlural = installationDesign == AppConstants.Ground || installationDesign != AppConstants.Roof
                        ? "combiner boxes"
                        : "string inverters";
                    mWriter.WriteMessage($"\n{placedInverters.Count} {placedKindPlural} placed. Use the palette to place the central inverter.");
                }

                // This is skipped when an earlier path already tracked the outcome.
                if (addAllOutcome != null && !addAllOutcomeShown)
                {
                    // Only non-null blocks count as placed.
                    int inverterCountForOutcome = placedInverters == null ? 0 : placedInverters.Count(placed => placed != null);
                    int stringsAssigned = 0;
                    // stringsAssigned adds up each placed device's mStrings count as it stands
                    // after the loop.
                    if (placedInverters != null)
                    {
                        foreach (var placedInverter in placedInverters)
                        {
                            if (placedInverter?.mStrings != null)
                                stringsAssigned += placedInverter.mStrings.Count;
                        }
                    }

                    // The plural label follows the same combiner rule and names central inverters
                    // separately.
                    string invLabel = (mSettings.UseL2Collectors ? !placeAsL2 : mSettings.UseCombinerBox) ? "combiner boxes" : (placeAsL2 ? "central inverters" : "inverters");
                    addAllOutcome
                        .AddCount("inverters", inverterCountForOutcome)
                        .AddCount("requested_inverters", desiredInverterCount)
                        .AddCount("strings", unassignedStrings?.Count ?? 0)
                        .AddCount("strings_assigned", stringsAssigned)
                        .AddCount("cloud_batches", inverterPlacementCloudBatches)
                        .AddCount("payload_bytes", inverterPlacementPayloadBytes)
                        .AddCount("max_batch_payload_bytes", inverterPlacementMaxBatchPayloadBytes)
                        .AddCount("max_batch_strings", inverterPlacementMaxBatchStrings)
                        .AddCount("max_batch_inverters", inverterPlacementMaxBatchInverters);
                    string details = $"AddAllInverters requested {desiredInverterCount} {invLabel}, placed {inverterCountForOutcome}, " +
                        $"and assigned {stringsAssigned} string(s).";
                    // The batch detail is added only when the cloud path built batches.
                    if (inverterPlacementCloudBatches > 0)
                    {
                        details += $" Cloud placement used {inverterPlacementCloudBatches} batch(es); " +
                            $"largest batch was {inverterPlacementMaxBatchStrings} string(s) / {inverterPlacementMaxBatchInverters} requested {invLabel}.";
                    }
                    if (cloudOptimizationFailed)
                    {
                        addAllOutcome.AddWarning("Cloud optimizer failed; used deterministic grid placement. Blocks are marked AUTO_PLACED_NOT_OPTIMIZED.");
                        details += " Cloud optimization failed and Branch used deterministic grid placement instead. Review the marked blocks before final routing.";
                        if (!string.IsNullOrWhiteSpace(cloudOptimizationFailureReason))
                        {
                            details += " Fallback reason: " + cloudOptimizationFailureReason;
                        }
                    }

                    // No placed block gives Fail, fewer than requested gives Partial, and
                    // otherwise the outcome is Succeed.
                    if (inverterCountForOutcome == 0)
                    {
                        addAllOutcome.Fail(
                            $"0 {invLabel} placed.",
                            details + " Check messages above for skipped placement slots or block insertion failures.",
                            "AddAllInverters");
                    }
                    else if (inverterCountForOutcome < desiredInverterCount)
                    {
                        addAllOutcome.MarkPartial(
                            $"Placed {inverterCountForOutcome} of {desiredInverterCount} {invLabel}.",
                            details);
                    }
                    else
                    {
                        addAllOutcome.Succeed(
                            $"Placed {inverterCountForOutcome} {invLabel}.",
                            details);
                    }
                    TrackAddAllOutcome();
                }
                // On the normal path the lock is released here and nulled, so the finally block
                // finds nothing left to release.
                lockDoc?.Dispose();
                lockDoc = null;
            }
            catch (Exception outerEx)
            {
                // Unexpected errors close progress, report the outcome once and show a message
                // box. Each step is guarded so a failing report cannot hide the original error.
                try { ProgressHelper.Close(); } catch { }
                // The exception goes to telemetry before any report the user sees.
                Test1.Telemetry.Telemetry.TrackException(outerEx, "BranchCmd.InverterAdd.TopLevel");
                if (addAllOutcome != null && !addAllOutcomeShown)
                {
                    // The details carry the full exception text, and the count reflects the blocks
                    // placed before the error.
                    addAllOutcome.Fail(
                        $"AddAllInverters failed: {outerEx.Message}",
                        outerEx.ToString(),
                        "AddAllInverters")
                        .AddCount("inverters", placedInverters == null ? 0 : placedInverters.Count(placed => placed != null));
                    TrackAddAllOutcome();
                }
                try { mWriter?.WriteMessage($"\nUnexpected error placing equipment: {outerEx.Message}"); } catch { }
                try
                {
                    // The error box comes last, after the outcome and the command-line message.
                    System.Windows.Forms.MessageBox.Show(
                        $"An unexpected error occurred while placing equipment.\n\n{outerEx.Message}\n\n" +
                        "The placement was cancelled. The error has been reported.",
                        "Equipment Placement Failed",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                }
                catch { }
            }
            }
            finally
            {
                try
                {
                    // This releases the lock on every path, including returns inside the try.
                    lockDoc?.Dispose();
                }
                catch { }
            }
        }

        #endregion
    } // class BranchCmd
} // namespace ObteVio
