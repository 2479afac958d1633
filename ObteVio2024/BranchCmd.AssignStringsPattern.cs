/*
 * Assigns unassigned string cables to collectors, which are inverters or L2 collectors.
 * TryPrepareAssignStringsAuto loads the cables and collectors in one transaction and rebuilds each
 * collector's string list from the global cable dictionary. It then compares free slots with
 * unassigned strings and either stops, asks the user, or lets the run go on. AssignStringsPattern
 * matches strings to collectors row by row in memory, then writes the assignments in batched
 * transactions, saves changed panel groups, regenerates and reports one outcome. Capacity comes
 * from GetStringsPerCollector in both phases, and string numbers continue from the mStringNumber
 * field.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AcCondManagerNETtest2025;
using Test1.Telemetry;
using ObteVio.Panels;
using NumericSelectionOptions = ObteVio.NumericSelectionOptions;  // Use the custom NumericSelectionOptions

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Returns true only when there is at least one unassigned string, at least one target
        /// collector, and enough free slots, with the user confirming if there are too many slots.
        /// Otherwise it writes a message or shows a dialog and returns false.
        /// </summary>
        private bool TryPrepareAssignStringsAuto(
            string blockType,
            out List<Cable> unassignedStrings,
            out List<Inverter> placedInverters)
        {
            unassignedStrings = null;
            placedInverters = null;

            using (Transaction transaction = mDb.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = transaction.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                // Model space is opened for write and stored on the instance, not in a local, so
                // it is reachable beyond this method.
                mModelSpace = transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                GetCableAndCircuitDictionaries(mDb, transaction);

                // Passing null asks for unassigned strings without a narrower filter argument; the
                // result is read after the transaction commits.
                unassignedStrings = GetUnassignedStrings(null, transaction);

                // Reload all inverters from the document
                App.gDocumentEventHandler?.GetAllInverters(mDoc);

                // The load refresh must follow the collector lookup so that each collector's
                // mStrings reflects the cable data loaded above before the slot count uses it.
                List<Inverter> targetCollectors = GetAssignStringsTargetCollectors();
                RefreshAssignStringsTargetLoads(targetCollectors);
                // ToList gives the caller its own list, holding the same Inverter objects as the
                // global collector list.
                placedInverters = targetCollectors.ToList();

                transaction.Commit();
            }

            int unassignedCount = unassignedStrings.Count;
            // The checks run in a fixed order: no strings, then no collectors, then capacity. An
            // empty drawing therefore reports the missing strings first.
            if (unassignedCount == 0)
            {
                mWriter.WriteMessage("\nNo unassigned strings found in the drawing.");
                return false;
            }

            if (placedInverters.Count == 0)
            {
                mWriter.WriteMessage($"\nNo {blockType}s found in the drawing. Place {blockType}s first using AddInverter.");
                return false;
            }

            // Free slots are the sum of each collector's capacity minus its current strings.
            // Collectors already full or over capacity add nothing, never a negative amount. For
            // example, with capacity 24, one collector with 20 strings adds 4, and one with 26
            // adds 0 instead of -2.
            int totalSlots = 0;
            foreach (Inverter inv in placedInverters)
            {
                int maxCapacity = GetStringsPerCollector(inv);
                int assigned = inv.mStrings.Count;
                int remaining = maxCapacity - assigned;
                if (remaining > 0)
                {
                    totalSlots += remaining;
                }
            }

            // Too few slots aborts before anything is assigned. For example, 30 unassigned strings
            // and 25 slots gives a shortage of 5.
            if (totalSlots < unassignedCount)
            {
                int shortage = unassignedCount - totalSlots;
                System.Windows.Forms.MessageBox.Show(
                    $"There are {unassignedCount} unassigned strings but only {totalSlots} available {blockType} slots " +
                    $"({shortage} short).\n\n" +
                    $"To fix this, either:\n" +
                    $"  •  Place additional {blockType}s using AddInverter\n" +
                    $"  •  Update your {blockType} parameters (MPPTs / strings per MPPT)\n\n" +
                    $"Then run AssignStrings again.",
                    "Not Enough Capacity",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }
            else if (totalSlots > unassignedCount)
            {
                // Too many slots is allowed only with consent. For example, 40 slots for 36
                // strings is 4 excess slots, and any answer other than Yes cancels the run.
                int excess = totalSlots - unassignedCount;
                System.Windows.Forms.DialogResult dialogResult = System.Windows.Forms.MessageBox.Show(
                    $"Your {blockType}s have {totalSlots} available slots but there are only {unassignedCount} unassigned strings ({excess} excess slots).\n\n" +
                    $"At least one {blockType} will not be completely filled.\n\n" +
                    $"Do you want to continue with auto-assignment?",
                    "Excess Capacity",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question);

                if (dialogResult != System.Windows.Forms.DialogResult.Yes)
                {
                    mWriter.WriteMessage("\nAuto-assignment cancelled.");
                    return false;
                }
            }
            else
            {
                // When the counts match exactly, the run only prints a summary and proceeds
                // without a prompt.
                mWriter.WriteMessage($"\n{unassignedCount} unassigned strings, {totalSlots} available slots across {placedInverters.Count} {blockType}(s).");
            }

            return true;
        }

        /// <summary>
        /// Rebuilds each target collector's mStrings from the string cables in
        /// App.gCableDictionary, grouped by mInverterNumber. The old lists are replaced, not
        /// merged. A missing dictionary or missing string entry leaves every collector with an
        /// empty list.
        /// </summary>
        private void RefreshAssignStringsTargetLoads(List<Inverter> targetCollectors)
        {
            if (targetCollectors is null || targetCollectors.Count == 0)
            {
                return;
            }

            Dictionary<int, List<Cable>> loadsByCollector = new Dictionary<int, List<Cable>>();
            if (App.gCableDictionary != null && App.gCableDictionary.TryGetValue(AppConstants.String, out List<Cable> strings) && strings != null)
            {
                foreach (Cable cable in strings)
                {
                    // An inverter number of zero or below marks a string as unassigned, so such
                    // strings count against no collector.
                    if (cable is null || cable.mInverterNumber <= 0)
                    {
                        continue;
                    }

                    if (!loadsByCollector.TryGetValue(cable.mInverterNumber, out List<Cable> loads))
                    {
                        loads = new List<Cable>();
                        loadsByCollector[cable.mInverterNumber] = loads;
                    }

                    loads.Add(cable);
                }
            }

            foreach (Inverter collector in targetCollectors)
            {
                if (collector is null)
                {
                    continue;
                }

                // Example: cables numbered 3, 3 and 5 give collector 3 two strings and collector 5
                // one; collector 7 gets a new empty list. Collectors sharing an mNumber receive
                // the same list instance.
                collector.mStrings = loadsByCollector.TryGetValue(collector.mNumber, out List<Cable> loads)
                    ? loads
                    : new List<Cable>();
            }
        }

        /// <summary>
        /// L2 collectors become the targets only when the setting enables them, no primary
        /// collectors exist, and at least one L2 collector exists. In every other case the primary
        /// list is used, even if it is empty. Null entries are filtered from either list.
        /// </summary>
        private List<Inverter> GetAssignStringsTargetCollectors()
        {
            List<Inverter> primaryCollectors = App.gInverterList ?? new List<Inverter>();
            List<Inverter> l2Collectors = App.gL2CollectorList ?? new List<Inverter>();

            if (mSettings.UseL2Collectors && primaryCollectors.Count == 0 && l2Collectors.Count > 0)
            {
                return l2Collectors.Where(inv => inv != null).ToList();
            }

            return primaryCollectors.Where(inv => inv != null).ToList();
        }

        private Inverter FindRegisteredCollectorForAssignment(Inverter inverter)
        {
            if (inverter is null)
            {
                return null;
            }

            // The search looks first in the list that matches the collector's IsL2 flag, then in
            // the other list. The first entry with the same mNumber is returned, or null if
            // neither list has one.
            List<Inverter> preferred = inverter.IsL2 ? App.gL2CollectorList : App.gInverterList;
            Inverter target = preferred?.FirstOrDefault(i => i != null && i.mNumber == inverter.mNumber);
            if (target != null)
            {
                return target;
            }

            List<Inverter> fallback = inverter.IsL2 ? App.gInverterList : App.gL2CollectorList;
            return fallback?.FirstOrDefault(i => i != null && i.mNumber == inverter.mNumber);
        }

        private void AddAssignedStringToRegisteredCollector(Inverter inverter, Cable cable)
        {
            // Adds the cable to the registered collector rather than the passed instance. It
            // silently does nothing when no collector is found or the cable is null. There is no
            // duplicate check, so a repeated call adds the cable twice.
            Inverter target = FindRegisteredCollectorForAssignment(inverter);
            if (target is null || cable is null)
            {
                return;
            }

            if (target.mStrings is null)
            {
                target.mStrings = new List<Cable>();
            }

            target.mStrings.Add(cable);
        }

        private int GetCollectorNumMppt(Inverter inv)
        {
            // The MPPT count is resolved in this order: the L2 setting, for an L2 collector with
            // L2 enabled and a value above 0; then the drawing default, if above 0; then
            // mSettings.NumMppt.
            if (inv != null && inv.IsL2 && mSettings.UseL2Collectors)
            {
                try
                {
                    var l2Val = ObteVio.Properties.Settings.Default.L2NumMppt;
                    if (l2Val > 0)
                    {
                        return l2Val;
                    }
                }
                catch { }
            }
            // If mDrawingProperties or Default is null, the lifted comparison is false and the
            // global setting is used.
            if (mDrawingProperties?.Default?.NumMppt > 0)
            {
                return mDrawingProperties.Default.NumMppt;
            }
            return mSettings.NumMppt;
        }

        private int GetCollectorStringsPerMppt(Inverter inv)
        {
            // Uses the same resolution order as GetCollectorNumMppt, but for strings per MPPT: the
            // L2 setting, then the drawing default, then mSettings.StringsPerMppt.
            if (inv != null && inv.IsL2 && mSettings.UseL2Collectors)
            {
                try
                {
                    var l2Val = ObteVio.Properties.Settings.Default.L2StringsPerMppt;
                    if (l2Val > 0)
                    {
                        return l2Val;
                    }
                }
                catch { }
            }
            if (mDrawingProperties?.Default?.StringPerMppt > 0)
            {
                return mDrawingProperties.Default.StringPerMppt;
            }
            return mSettings.StringsPerMppt;
        }

        /// <summary>
        /// For an enabled L2 collector, capacity is MPPT count times strings per MPPT; for example,
        /// 4 × 6 = 24. A non-positive product, or any other collector, falls back to
        /// GetStringsPerInverter by number. A null collector uses number 0.
        /// </summary>
        private int GetStringsPerCollector(Inverter inv)
        {
            if (inv != null && inv.IsL2 && mSettings.UseL2Collectors)
            {
                int l2MpptCount = GetCollectorNumMppt(inv);
                int l2StringsPerMppt = GetCollectorStringsPerMppt(inv);
                int l2Capacity = l2MpptCount * l2StringsPerMppt;
                if (l2Capacity > 0)
                {
                    return l2Capacity;
                }
            }
            return GetStringsPerInverter(inv?.mNumber ?? 0);
        }

        /// <summary>
        /// Pattern-based assignment for large projects. Writes results in batched
        /// transactions to keep the number of AutoCAD transactions low.
        /// </summary>
        private Task AssignStringsPattern(List<Cable> unassignedStrings, List<Inverter> placedInverters)
        {
            // Each phase has its own stopwatch; the values appear in the [AssignStringsPerf] line
            // at the end.
            var totalWatch = System.Diagnostics.Stopwatch.StartNew();
            var setupWatch = System.Diagnostics.Stopwatch.StartNew();
            var matchWatch = new System.Diagnostics.Stopwatch();
            var writeWatch = new System.Diagnostics.Stopwatch();
            var panelSaveWatch = new System.Diagnostics.Stopwatch();
            var regenWatch = new System.Diagnostics.Stopwatch();
            // The outcome gathers counts and warnings on both the success and failure paths. It is
            // shown only after the finally block closes the progress UI.
            var outcome = CommandOutcome.Start("AssignStrings");
            int assignmentsFound = 0;
            int skippedNoCapacity = 0;
            int skippedNoZone = 0;
            int failedWrites = 0;
            int writeBatches = 0;

            try
            {
                unassignedStrings = unassignedStrings ?? new List<Cable>();
                placedInverters = placedInverters ?? new List<Inverter>();

                // Null cables are dropped here. The Y-then-X order only seeds grouping, because
                // every row group re-sorts its own strings.
                List<Cable> orderedStrings = unassignedStrings
                    .Where(c => c != null)
                    .OrderBy(c => c.Centroid.Y)
                    .ThenBy(c => c.Centroid.X)
                    .ToList();

                ProgressHelper.ShowDeterminate(
                    "AssignStrings",
                    $"Assigning {unassignedStrings.Count:N0} strings by pattern",
                    orderedStrings.Count);

                // Remaining capacity is keyed by collector number, and only the first collector
                // with a given number is counted. Over-full collectors are clamped to 0.
                var capacityRemaining = new Dictionary<int, int>();
                var assignmentCountByCollector = new Dictionary<int, int>();
                foreach (Inverter inv in placedInverters)
                {
                    if (inv != null && !capacityRemaining.ContainsKey(inv.mNumber))
                    {
                        int maxCapacity = GetStringsPerCollector(inv);
                        int assigned = inv.mStrings?.Count ?? 0;
                        capacityRemaining[inv.mNumber] = Math.Max(0, maxCapacity - assigned);
                        assignmentCountByCollector[inv.mNumber] = 0;
                    }
                }

                // The zones already held by collectors constrain matching. A collector with no
                // zone adopts the zone of its first assigned string further down.
                Dictionary<int, string> existingZonesByCollector = BuildInitialInverterZones(placedInverters);
                bool hasElectricalZones = HasElectricalZonesConfigured();
                // The cache is keyed case-insensitively and shared by the seed search and the
                // per-cable zone lookups, so each cable's zone geometry is resolved at most once.
                var cableGeometryCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                PanelAssignmentContext panelContext = null;

                // The tag color and application registration are set up once, before any write
                // transaction uses them.
                var color = AcadCommandBase.GetColorFromDescription(mDrawingProperties.Default.TagColor);
                AcadCommandBase.RegisterApp(mDb);

                using (Transaction transaction = mDb.TransactionManager.StartTransaction())
                {
                    List<TagXData> existingTags = AcadCommandBase.GetAllTagXData(mDb, transaction);
                    // New string numbers continue after the highest number found in existing tags.
                    // For example, tags 1, 4 and 9 give 10 as the next number, and no tags gives
                    // 1.
                    mStringNumber = 0;
                    foreach (var tag in existingTags)
                    {
                        if (tag.mStringNumber > mStringNumber)
                        {
                            mStringNumber = tag.mStringNumber;
                        }
                    }
                    mStringNumber = mStringNumber + 1;

                    // The panel context is built in this setup transaction; later matching records
                    // panel changes into it without touching the database.
                    panelContext = BuildPanelAssignmentContext(transaction);
                    transaction.Commit();
                }
                setupWatch.Stop();
                ProgressHelper.UpdateProgress("Matching strings by PVcase row/rack...", 0, orderedStrings.Count);

                matchWatch.Start();

                // Matching only fills this in-memory list; nothing is written to the drawing until
                // the batched write phase.
                var assignments = new List<PatternStringAssignment>(orderedStrings.Count);
                var rowGroups = BuildPatternStringRowGroups(orderedStrings);
                int trackerRowCount = rowGroups.Count(g => g.IsTrackerRow);

                // Collectors are processed left to right, then bottom to top, with number breaking
                // ties. Earlier collectors therefore get first pick of nearby rows.
                foreach (Inverter inv in placedInverters
                    .Where(inv => inv != null)
                    .OrderBy(inv => inv.Centroid.X)
                    .ThenBy(inv => inv.Centroid.Y)
                    .ThenBy(inv => inv.mNumber)
                    .ToList())
                {
                    int rowAssignedForCollector;
                    // Each pass seeds one row group and fills from it. The loop repeats while the
                    // previous pass assigned at least one string, and stops on full capacity, no
                    // seed, or a pass that assigned nothing, such as when every candidate fails
                    // the zone check.
                    do
                    {
                        if (!capacityRemaining.TryGetValue(inv.mNumber, out int remaining) || remaining <= 0)
                        {
                            break;
                        }

                        if (!TryFindNearestAssignableRowSeed(inv, rowGroups, existingZonesByCollector, cableGeometryCache, hasElectricalZones, out PatternStringRowGroup rowGroup, out Cable seedCable))
                        {
                            break;
                        }

                        rowAssignedForCollector = 0;
                        // Without zones, the candidate sequence is capped at the remaining
                        // capacity. With zones it is unbounded, because zone-mismatched cables are
                        // skipped and more candidates may be needed; capacity is re-checked per
                        // cable either way.
                        foreach (Cable cable in BuildSeedOutwardRowOrder(rowGroup, seedCable, hasElectricalZones ? int.MaxValue : remaining))
                        {
                            if (!capacityRemaining.TryGetValue(inv.mNumber, out remaining) || remaining <= 0)
                            {
                                break;
                            }

                            string zoneName = GetElectricalZoneForCableCached(cable, cableGeometryCache, hasElectricalZones);
                            // A cable rejected for its zone stays in the row group, so a later
                            // collector can still take it.
                            if (!CanAssignToZone(inv, zoneName, existingZonesByCollector))
                            {
                                continue;
                            }

                            // The post-increment gives this assignment the current number and
                            // advances the shared counter for the next one.
                            int stringNumber = this.mStringNumber++;
                            assignments.Add(BuildPatternStringAssignment(cable, inv, stringNumber));
                            TrackPanelStringAssignment(panelContext, cable, inv.mNumber, stringNumber);

                            // Removing the cable keeps later seeds from reusing it. The strings
                            // left in row groups are counted as skipped after matching.
                            rowGroup.Strings.Remove(cable);
                            capacityRemaining[inv.mNumber]--;
                            assignmentCountByCollector[inv.mNumber] = (assignmentCountByCollector.TryGetValue(inv.mNumber, out int assignedToCollector) ? assignedToCollector : 0) + 1;
                            if (!string.IsNullOrEmpty(zoneName))
                            {
                                // Only the first zone seen sets a collector's zone; later strings
                                // never overwrite it here.
                                if (!existingZonesByCollector.TryGetValue(inv.mNumber, out string existingZone) || string.IsNullOrEmpty(existingZone))
                                {
                                    existingZonesByCollector[inv.mNumber] = zoneName;
                                    inv.ElectricalZoneName = zoneName;
                                }
                            }

                            assignmentsFound++;
                            rowAssignedForCollector++;

                            // Progress updates every 1000 assignments, keeping UI calls rare on
                            // large drawings.
                            if (assignmentsFound % 1000 == 0)
                            {
                                ProgressHelper.UpdateProgress(
                                    $"Matching strings by row ({assignmentsFound:N0}/{orderedStrings.Count:N0})...",
                                    assignmentsFound,
                                    orderedStrings.Count);
                            }
                        }

                        // Emptied row groups are dropped so the seed search cannot pick them
                        // again.
                        if (rowGroup.Strings.Count == 0)
                        {
                            rowGroups.Remove(rowGroup);
                        }
                    }
                    while (rowAssignedForCollector != 0);
                }

                // Every string still in a row group after all collectors are processed is reported
                // as skipped for lack of capacity.
                int oppositeRowFallbackAssignments = rowGroups.Sum(g => g.Strings.Count);
                if (oppositeRowFallbackAssignments > 0)
                {
                    skippedNoCapacity += oppositeRowFallbackAssignments;
                }
                matchWatch.Stop();

                // The progress total is never below the assignment count, so the bar cannot
                // overflow.
                int totalTarget = Math.Max(orderedStrings.Count, assignmentsFound);
                ProgressHelper.RestartDeterminate(
                    "Writing string assignments",
                    totalTarget,
                    $"0 of {assignmentsFound:N0} assignments written.");

                var changedPanelGroups = new Dictionary<int, PatternInverterWriteState>();
                writeWatch.Start();

                // Assignments are written in transactions of up to 2000 each. For example, 4500
                // assignments become batches of 2000, 2000 and 500, so writeBatches is 3. Zero
                // assignments opens no transaction.
                for (int start = 0; start < assignments.Count; start += 2000)
                {
                    int count = Math.Min(2000, assignments.Count - start);
                    using (Transaction transaction = mDb.TransactionManager.StartTransaction())
                    {
                        // Each batch returns its number of failed writes. The batch is still
                        // committed, so successful writes in it persist.
                        failedWrites += ApplyPatternStringAssignmentBatch(transaction, assignments, start, count, color, changedPanelGroups);
                        transaction.Commit();
                    }

                    writeBatches++;
                    ProgressHelper.UpdateProgress(
                        $"Writing string assignments ({Math.Min(start + count, assignments.Count):N0}/{assignments.Count:N0})...",
                        Math.Min(start + count, assignments.Count),
                        totalTarget);
                }

                writeWatch.Stop();

                // Save panel assignments that changed as part of this batch before
                // the regen + summary.
                if (panelContext != null && panelContext.ChangedGroups.Count > 0)
                {
                    ProgressHelper.RestartDeterminate(
                        "Saving panel assignments",
                        panelContext.ChangedGroups.Count,
                        $"Saving {panelContext.ChangedGroups.Count:N0} changed panel group(s).");
                    panelSaveWatch.Start();
                    SaveBlockGroupDataBatch(panelContext.ChangedGroups.ToList());
                    ProgressHelper.UpdateProgress(
                        "Panel assignments saved.",
                        panelContext.ChangedGroups.Count,
                        panelContext.ChangedGroups.Count);
                    panelSaveWatch.Stop();
                }

                mSettings.Save();

                regenWatch.Start();
                // Regen failures are swallowed so that a completed assignment is not reported as
                // failed.
                try { mPrompt.Regen(); } catch { }
                regenWatch.Stop();

                totalWatch.Stop();
                int inverterCount = placedInverters.Count;
                // The average uses Math.Round, which rounds to even: 50 strings over 4 collectors
                // is 12.5, which becomes 12. With no collectors it is 0.
                int stringsPerCollector = inverterCount > 0 ? (int)Math.Round((double)assignmentsFound / inverterCount) : 0;
                int maxStringsPerCollector = assignmentCountByCollector.Count > 0 ? assignmentCountByCollector.Values.Max() : 0;
                // Duration is reported as at least 1 second, even for very fast runs.
                int totalSeconds = Math.Max(1, (int)Math.Round(totalWatch.Elapsed.TotalSeconds));

                string message = $"{assignmentsFound:N0} strings assigned to {inverterCount:N0} collectors in {totalSeconds:N0} seconds";

                string details = $"Average {stringsPerCollector:N0} strings/collector, max {maxStringsPerCollector:N0}. Row/rack-first matching ({trackerRowCount:N0} tracker row group(s)) with {writeBatches:N0} batched write transaction(s).";
                outcome.AddCount("strings_assigned", assignmentsFound)
                       .AddCount("collectors", inverterCount)
                       .AddCount("avg_strings_per_collector", stringsPerCollector)
                       .AddCount("max_strings_per_collector", maxStringsPerCollector)
                       .AddCount("duration_ms", (int)Math.Round(totalWatch.Elapsed.TotalMilliseconds));
                if (skippedNoCapacity > 0)
                {
                    outcome.AddWarning($"{skippedNoCapacity:N0} string(s) skipped because no collector capacity remained.");
                }
                if (skippedNoZone > 0)
                {
                    outcome.AddWarning($"{skippedNoZone:N0} string(s) skipped because no same-zone collector had capacity.");
                }
                if (failedWrites > 0)
                {
                    outcome.AddWarning($"{failedWrites:N0} string assignment write(s) failed. See command line for details.");
                }

                // The run succeeds only if every non-null string was assigned and no write failed;
                // anything else is marked partial.
                if (assignmentsFound == orderedStrings.Count && failedWrites == 0)
                {
                    outcome.Succeed(message, details);
                }
                else
                {
                    outcome.MarkPartial(message, details);
                }

                mWriter.WriteMessage("\nPattern assignment complete. " + message + ".");
                // The per-1000 figure scales write time by assignments. For example, 3000 ms for
                // 1500 assignments gives 2000.0 ms per 1000 strings. Max(1, ...) avoids dividing
                // by zero.
                mWriter.WriteMessage($"\n[AssignStringsPerf] setup {setupWatch.ElapsedMilliseconds}ms | match {matchWatch.ElapsedMilliseconds}ms | " +
                    $"write {writeWatch.ElapsedMilliseconds}ms ({writeBatches:N0} batch(es), {writeWatch.Elapsed.TotalMilliseconds / Math.Max(1, assignmentsFound) * 1000.0:F1}ms/1000 strings) | " +
                    $"panel-save {panelSaveWatch.ElapsedMilliseconds}ms | regen {regenWatch.ElapsedMilliseconds}ms");
            }
            catch (System.Exception ex)
            {
                // On an exception, batches already committed remain in the drawing. The failure
                // records how many assignments had been matched so far.
                totalWatch.Stop();
                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.AssignStringsPattern");
                mWriter.WriteMessage($"\nPattern string assignment failed: {ex.Message}");
                outcome.Fail(
                    $"Pattern string assignment failed: {ex.Message}",
                    ex.ToString(),
                    "LEAFASSIGNSTRINGSCLOUD")
                    .AddCount("strings_assigned", assignmentsFound);
            }
            finally
            {
                // The progress UI is closed on both the success and failure paths.
                ProgressHelper.Close();
            }

            // Surface the result so the user sees message-box feedback.
            CommandOutcomeReporter.ShowAndTrack(outcome);
            // All the work runs synchronously, so an already completed task is returned.
            return Task.CompletedTask;
        }
        /// <summary>
        /// Groups strings into rows. Cables with a parseable tracker row id share a "TRACKER:"
        /// group; the rest go to geometric fallback rows, which replace any group under the same
        /// key. Each group is ordered by row sequence, then X, then Y, and gets an average
        /// centroid. Groups are returned ordered by centroid X, then Y.
        /// </summary>
        private List<PatternStringRowGroup> BuildPatternStringRowGroups(List<Cable> orderedStrings)
        {
            var groups = new Dictionary<string, PatternStringRowGroup>(StringComparer.OrdinalIgnoreCase);
            var ungroupedStrings = new List<Cable>();

            foreach (Cable cable in orderedStrings ?? new List<Cable>())
            {
                if (cable == null)
                {
                    continue;
                }

                string rowKey = GetTrackerRowKey(cable);
                if (string.IsNullOrWhiteSpace(rowKey))
                {
                    ungroupedStrings.Add(cable);
                    continue;
                }

                if (!groups.TryGetValue(rowKey, out PatternStringRowGroup group))
                {
                    group = new PatternStringRowGroup
                    {
                        Key = rowKey,
                        IsTrackerRow = true
                    };
                    groups[rowKey] = group;
                }

                group.Strings.Add(cable);
            }

            foreach (PatternStringRowGroup fallback in BuildGeometricFallbackRows(ungroupedStrings))
            {
                groups[fallback.Key] = fallback;
            }

            List<PatternStringRowGroup> sorted = groups.Values.ToList();
            foreach (PatternStringRowGroup group in sorted)
            {
                group.Strings = group.Strings
                    .OrderBy(GetCableRowSequence)
                    .ThenBy(c => c.Centroid.X)
                    .ThenBy(c => c.Centroid.Y)
                    .ToList();
                group.Centroid = AverageCableCentroid(group.Strings);
            }

            return sorted
                .OrderBy(g => g.Centroid.X)
                .ThenBy(g => g.Centroid.Y)
                .ToList();
        }

        /// <summary>
        /// Uses the row id from the first panel handle that parses. It returns null when the cable
        /// has no handles or none parse, which sends the cable to the geometric fallback rows.
        /// </summary>
        private string GetTrackerRowKey(Cable cable)
        {
            List<string> handles = cable?.mCableData?.mPanelHandles;
            if (handles == null || handles.Count == 0)
            {
                return null;
            }

            foreach (string handle in handles)
            {
                if (PanelRef.TryParsePanelId(handle, out string rowId, out _))
                {
                    return "TRACKER:" + rowId;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the smallest non-negative panel sequence among the parseable handles; for
        /// example, sequences 7 and 3 give 3. When none is found, it returns the cable's centroid X
        /// instead, and 0 for a null cable.
        /// </summary>
        private double GetCableRowSequence(Cable cable)
        {
            List<string> handles = cable?.mCableData?.mPanelHandles;
            if (handles != null && handles.Count > 0)
            {
                int best = int.MaxValue;
                foreach (string handle in handles)
                {
                    if (PanelRef.TryParsePanelId(handle, out _, out int seq) && seq >= 0 && seq < best)
                    {
                        best = seq;
                    }
                }

                if (best != int.MaxValue)
                {
                    return best;
                }
            }

            return cable?.Centroid.X ?? 0;
        }
    }
}
