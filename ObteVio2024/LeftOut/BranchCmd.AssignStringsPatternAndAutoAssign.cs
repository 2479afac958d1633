/*
 * Assigns unassigned string cables in an AutoCAD drawing to placed collectors by a row/rack
 * pattern, then writes tags, colours and XData. AssignStringsPattern works out each collector's
 * free capacity and the next string number. It groups cables into rows, either by panel-ID prefix
 * or by geometric Y bands, and visits collectors in insertion-point order. For each collector it
 * repeatedly seeds at the nearest zone-compatible cable and takes cables outward from it along
 * that row. Planned assignments are written in 2000-item transactions: payloads are built first,
 * then applied to entities and to the in-memory Cable and Inverter objects. The method shares the
 * mStringNumber counter, the shrinking row groups and the per-collector zone map across these
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Panels;
using ObteVio.TrackerCreation;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {

#pragma warning disable CA1416 // Suppress platform warning since this is Microsoft Windows exclusive software

        /// <summary>
        /// Runs synchronously and returns a completed task. Every exception is caught and turned
        /// into a failed outcome, and the outcome is shown whether matching succeeded or not.
        /// </summary>
        private Task AssignStringsPattern(List<Cable> unassignedStrings, List<Inverter> placedInverters)
        {
            // setupStopwatch spans the whole run and feeds the total duration. setupStageStopwatch
            // stops after the setup transaction, so the "setup" figure in the perf line covers
            // only that first stage.
            Stopwatch setupStopwatch = Stopwatch.StartNew();
            Stopwatch setupStageStopwatch = Stopwatch.StartNew();
            Stopwatch matchStopwatch = new Stopwatch();
            Stopwatch writeStopwatch = new Stopwatch();
            Stopwatch panelSaveStopwatch = new Stopwatch();
            Stopwatch regenStopwatch = new Stopwatch();
            CommandOutcome outcome = CommandOutcome.Start("AssignStrings");
            int assignedCount = 0;
            int skippedCapacity = 0;
            int skippedZone = 0;
            int writeFailures = 0;
            int writeTransactions = 0;
            try
            {
                // Null inputs become empty lists so the LINQ and Count calls below cannot throw on
                // them.
                unassignedStrings = unassignedStrings ?? new List<Cable>();
                placedInverters = placedInverters ?? new List<Inverter>();

                // Null cables are dropped and the rest are sorted by centroid X then Y. This gives
                // row grouping a repeatable input order, and its count is the denominator for
                // progress and for the success check.
                List<Cable> orderedStrings = unassignedStrings
                    .Where(c => c != null)
                    .OrderBy(c => c.Centroid.X)
                    .ThenBy(c => c.Centroid.Y)
                    .ToList();
                ProgressHelper.ShowDeterminate(
                    "AssignStrings",
                    string.Format("Assigning {0:N0} strings by pattern", unassignedStrings.Count),
                    orderedStrings.Count);

                // Free capacity is strings per collector minus strings already attached, floored
                // at zero. For example, 24 per collector with 20 existing leaves 4, and 24 with 30
                // existing leaves 0. Collectors with a repeated mNumber keep only the first entry,
                // and assignedByInverter starts at zero for each.
                Dictionary<int, int> capacityRemaining = new Dictionary<int, int>();
                Dictionary<int, int> assignedByInverter = new Dictionary<int, int>();
                foreach (Inverter inv in placedInverters)
                {
                    if (inv == null || capacityRemaining.ContainsKey(inv.mNumber)) continue;
                    int perCollector = GetStringsPerCollector(inv);
                    int existing = inv.mStrings?.Count ?? 0;
                    capacityRemaining[inv.mNumber] = Math.Max(0, perCollector - existing);
                    assignedByInverter[inv.mNumber] = 0;
                }

                Dictionary<int, string> inverterZones = BuildInitialInverterZones(placedInverters);
                bool hasElectricalZones = HasElectricalZonesConfigured();
                // This case-insensitive cache is shared by the seed search and the assignment
                // loop, so each cable's zone is looked up through the same cache in both places.
                Dictionary<string, string> stringZoneCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                PanelAssignmentContext panelContext = null;
                Color tagColor = GetColorFromDescription(mDrawingProperties.Default.TagColor);

                RegisterApp(mDb);
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    List<TagXData> tagDataList = AcadCommandBase.GetAllTagXData(mDb, tr);
                    // Numbering continues after the highest string number already stored in tag
                    // XData. Tags numbered up to 57 make the first new string 58, and a drawing
                    // with no tags starts at 1.
                    mStringNumber = 0;
                    foreach (var tagData in tagDataList)
                    {
                        if (tagData.mStringNumber > mStringNumber)
                        {
                            mStringNumber = tagData.mStringNumber;
                        }
                    }
                    mStringNumber++;
                    // The panel context is read in the same transaction, and the transaction is
                    // committed before any matching starts. Later batches therefore open their own
                    // transactions.
                    panelContext = BuildPanelAssignmentContext(tr);
                    tr.Commit();
                }
                setupStageStopwatch.Stop();
                ProgressHelper.UpdateProgress("Matching strings by PVcase row/rack...", 0, orderedStrings.Count);

                matchStopwatch.Start();
                List<PatternStringAssignment> plannedAssignments = new List<PatternStringAssignment>(orderedStrings.Count);
                // Rows are sorted left to right by centroid. The loop below mutates them, removing
                // cables as they are taken and dropping rows once they are empty.
                List<PatternStringRowGroup> rowGroups = BuildPatternStringRowGroups(orderedStrings);
                int trackerRowCount = rowGroups.Count(r => r.IsTrackerRow);
                // Collectors are processed bottom-to-top by insertion Y, then by X and number.
                // Only numbers present in the capacity map take part, so collectors sharing a
                // number also share one capacity entry.
                List<Inverter> collectorOrder = placedInverters
                    .Where(inv => capacityRemaining.ContainsKey(inv.mNumber))
                    .OrderBy(inv => inv.mInsertPt.Y)
                    .ThenBy(inv => inv.mInsertPt.X)
                    .ThenBy(inv => inv.mNumber)
                    .ToList();

                foreach (Inverter inv in collectorOrder)
                {
                    // Each pass finds the closest cable, across all remaining rows, that this
                    // collector may take by zone. It then drains that cable's row outward from it.
                    // The loop ends when capacity runs out or no compatible cable remains.
                    while (capacityRemaining.TryGetValue(inv.mNumber, out int remaining)
                        && remaining > 0
                        && TryFindNearestAssignableRowSeed(
                            inv,
                            rowGroups,
                            inverterZones,
                            stringZoneCache,
                            hasElectricalZones,
                            out PatternStringRowGroup selectedRow,
                            out Cable seed))
                    {
                        int assignedFromRow = 0;
                        // When zones are configured, the full outward order is requested because
                        // some cables will be skipped by the zone check. Capping the order at
                        // remaining could then leave capacity unused while compatible cables
                        // further along the row remain.
                        foreach (Cable cable in BuildSeedOutwardRowOrder(selectedRow, seed, hasElectricalZones ? int.MaxValue : remaining))
                        {
                            // Capacity is re-read on each cable, so the row walk stops as soon as
                            // this collector is full.
                            if (!capacityRemaining.TryGetValue(inv.mNumber, out int currentRemaining) || currentRemaining <= 0)
                            {
                                break;
                            }

                            string cableZone = GetElectricalZoneForCableCached(cable, stringZoneCache, hasElectricalZones);
                            if (!CanAssignToZone(inv, cableZone, inverterZones))
                            {
                                continue;
                            }

                            // The post-increment consumes a number only for an accepted cable, so
                            // zone-skipped cables leave no gaps in the numbering.
                            int stringNumber = mStringNumber++;
                            plannedAssignments.Add(BuildPatternStringAssignment(cable, inv, stringNumber));
                            // Recording against the panel context marks the affected panel groups
                            // as changed, and those groups are saved after all write batches.
                            TrackPanelStringAssignment(panelContext, cable, inv.mNumber, stringNumber);
                            // Removing the cable is allowed during the foreach because the outward
                            // order is a separate list. Removal keeps later seed searches and the
                            // leftover count from seeing assigned cables.
                            selectedRow.Strings.Remove(cable);

                            capacityRemaining[inv.mNumber]--;
                            assignedByInverter[inv.mNumber] = assignedByInverter.TryGetValue(inv.mNumber, out int count)
                                ? count + 1
                                : 1;

                            // A collector with no zone adopts the zone of its first zoned cable,
                            // both in the map and on the Inverter. Later CanAssignToZone checks
                            // for it then see that zone.
                            if (!string.IsNullOrEmpty(cableZone)
                                && (!inverterZones.TryGetValue(inv.mNumber, out string currentZone)
                                    || string.IsNullOrEmpty(currentZone)))
                            {
                                inverterZones[inv.mNumber] = cableZone;
                                inv.ElectricalZoneName = cableZone;
                            }

                            assignedCount++;
                            assignedFromRow++;
                            // Progress updates every 1000 assignments, which keeps UI calls rare
                            // on large drawings.
                            if (assignedCount % 1000 == 0)
                            {
                                ProgressHelper.UpdateProgress(
                                    string.Format("Matching strings by row ({0:N0}/{1:N0})...", assignedCount, orderedStrings.Count),
                                    assignedCount,
                                    orderedStrings.Count);
                            }
                        }

                        // Empty rows are dropped so the seed search no longer scans them.
                        if (selectedRow.Strings.Count == 0)
                        {
                            rowGroups.Remove(selectedRow);
                        }

                        // This prevents an endless loop. If nothing was taken, the rows and
                        // capacity are unchanged, so the next search would return the same row and
                        // seed.
                        if (assignedFromRow == 0)
                        {
                            break;
                        }
                    }
                }

                // Cables left in any row after every collector is processed are counted as
                // capacity skips, including those that no collector's zone allowed.
                int unassignedAfterPrimary = rowGroups.Sum(r => r.Strings.Count);
                if (unassignedAfterPrimary > 0)
                {
                    skippedCapacity += unassignedAfterPrimary;
                }
                matchStopwatch.Stop();

                // The progress total is the larger of cable count and assigned count, so the bar's
                // maximum is never below either.
                int writeTotal = Math.Max(orderedStrings.Count, assignedCount);
                ProgressHelper.RestartDeterminate(
                    "Writing string assignments",
                    writeTotal,
                    string.Format("0 of {0:N0} assignments written.", assignedCount));
                Dictionary<int, PatternInverterWriteState> inverterStates = new Dictionary<int, PatternInverterWriteState>();
                writeStopwatch.Start();
                // Assignments are written 2000 per transaction. For example, 4500 planned
                // assignments give three transactions covering 0–1999, 2000–3999 and 4000–4499.
                // Each batch is committed on its own, so earlier batches stay in the drawing if a
                // later one throws.
                for (int startIndex = 0; startIndex < plannedAssignments.Count; startIndex += 2000)
                {
                    int batchCount = Math.Min(2000, plannedAssignments.Count - startIndex);
                    using (var tr = mDb.TransactionManager.StartTransaction())
                    {
                        // inverterStates persists across batches, so each collector's colour and
                        // StringPlacement are chosen once and reused by all its strings.
                        writeFailures += ApplyPatternStringAssignmentBatch(
                            tr,
                            plannedAssignments,
                            startIndex,
                            batchCount,
                            tagColor,
                            inverterStates);
                        tr.Commit();
                    }
                    writeTransactions++;
                    ProgressHelper.UpdateProgress(
                        string.Format("Writing string assignments ({0:N0}/{1:N0})...", Math.Min(startIndex + batchCount, plannedAssignments.Count), plannedAssignments.Count),
                        Math.Min(startIndex + batchCount, plannedAssignments.Count),
                        writeTotal);
                }
                writeStopwatch.Stop();

                // Panel groups are saved only when the matching loop recorded changes. ToList
                // passes a snapshot of the changed set.
                if (panelContext != null && panelContext.ChangedGroups.Count > 0)
                {
                    ProgressHelper.RestartDeterminate(
                        "Saving panel assignments",
                        panelContext.ChangedGroups.Count,
                        string.Format("Saving {0:N0} changed panel group(s).", panelContext.ChangedGroups.Count));
                    panelSaveStopwatch.Start();
                    SaveBlockGroupDataBatch(panelContext.ChangedGroups.ToList());
                    ProgressHelper.UpdateProgress(
                        "Panel assignments saved.",
                        panelContext.ChangedGroups.Count,
                        panelContext.ChangedGroups.Count);
                    panelSaveStopwatch.Stop();
                }
                mSettings.Save();

                regenStopwatch.Start();
                // A failed regen is swallowed so that it cannot turn an assignment that is already
                // committed into a reported failure.
                try
                {
                    mPrompt.Regen();
                }
                catch
                {
                }
                regenStopwatch.Stop();

                setupStopwatch.Stop();
                int collectorCount = placedInverters.Count;
                // The average divides by all placed inverters, not only those that received
                // strings. For example, 500 assigned across 12 collectors is 41.67, which rounds
                // to 42.
                int averageStringsPerCollector = collectorCount > 0
                    ? (int)Math.Round(assignedCount / (double)collectorCount)
                    : 0;
                int maxStringsPerCollector = assignedByInverter.Count > 0 ? assignedByInverter.Values.Max() : 0;
                // Elapsed time is floored at one second for the message, so very fast runs do not
                // report 0 seconds.
                int elapsedSeconds = Math.Max(1, (int)Math.Round(setupStopwatch.Elapsed.TotalSeconds));
                // Write cost is normalised per 1000 assigned strings, with a divisor of at least
                // 1. For example, 3000 ms for 1500 strings gives 2000.0.
                double writeMsPerThousand = writeStopwatch.Elapsed.TotalMilliseconds / Math.Max(1, assignedCount) * 1000.0;
                string resultMessage = string.Format(
                    "{0:N0} strings assigned to {1:N0} collectors in {2:N0} seconds",
                    assignedCount,
                    collectorCount,
                    elapsedSeconds);
                string resultDetail = string.Format(
                    "Average {0:N0} strings/collector, max {1:N0}. Row/rack-first matching ({2:N0} tracker row group(s)) with {3:N0} batched write transaction(s).",
                    averageStringsPerCollector,
                    maxStringsPerCollector,
                    trackerRowCount,
                    writeTransactions);

                outcome
                    .AddCount("strings_assigned", assignedCount)
                    .AddCount("collectors", collectorCount)
                    .AddCount("avg_strings_per_collector", averageStringsPerCollector)
                    .AddCount("max_strings_per_collector", maxStringsPerCollector)
                    .AddCount("duration_ms", (int)Math.Round(setupStopwatch.Elapsed.TotalMilliseconds));
                if (skippedCapacity > 0)
                    outcome.AddWarning(string.Format("{0:N0} string(s) skipped because no collector capacity remained.", skippedCapacity));
                if (skippedZone > 0)
                    outcome.AddWarning(string.Format("{0:N0} string(s) skipped because no same-zone collector had capacity.", skippedZone));
                if (writeFailures > 0)
                    outcome.AddWarning(string.Format("{0:N0} string assignment write(s) failed. See command line for details.", writeFailures));
                // Success needs every non-null input cable assigned and no write failures. Any
                // leftover or failed write makes the outcome partial.
                if (assignedCount == orderedStrings.Count && writeFailures == 0)
                {
                    outcome.Succeed(resultMessage, resultDetail);
                }
                else
                {
                    outcome.MarkPartial(resultMessage, resultDetail);
                }

                mWriter.WriteMessage("\nPattern assignment complete. " + resultMessage + ".");
                mWriter.WriteMessage(
                    "\n[AssignStringsPerf] setup " + setupStageStopwatch.ElapsedMilliseconds + "ms | " +
                    "match " + matchStopwatch.ElapsedMilliseconds + "ms | " +
                    "write " + writeStopwatch.ElapsedMilliseconds + "ms (" + writeTransactions.ToString("N0") + " batch(es), " + writeMsPerThousand.ToString("F1") + "ms/1000 strings) | " +
                    "panel-save " + panelSaveStopwatch.ElapsedMilliseconds + "ms | regen " + regenStopwatch.ElapsedMilliseconds + "ms");
            }
            catch (System.Exception ex)
            {
                // Batches committed before the exception remain in the drawing. The failure
                // outcome carries the count reached by matching, not the count actually written.
                setupStopwatch.Stop();
                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.AssignStringsPattern");
                mWriter.WriteMessage("\nPattern string assignment failed: " + ex.Message);
                outcome.Fail("Pattern string assignment failed: " + ex.Message, ex.ToString(), "LEAFASSIGNSTRINGSCLOUD")
                    .AddCount("strings_assigned", assignedCount);
            }
            finally
            {
                ProgressHelper.Close();
            }

            // Reporting happens after the finally block, so the progress UI is closed before the
            // outcome is shown.
            CommandOutcomeReporter.ShowAndTrack(outcome);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Cables whose panel handles yield a prefix are grouped by a "TRACKER:" key, and the rest
        /// go through geometric banding under "GEOROW:" keys. The two prefixes keep the two kinds
        /// of key from colliding in one dictionary. Each row is then sorted by panel row sequence,
        /// then X and Y, and rows are ordered by average centroid.
        /// </summary>
        private List<PatternStringRowGroup> BuildPatternStringRowGroups(List<Cable> orderedStrings)
        {
            Dictionary<string, PatternStringRowGroup> trackerGroups = new Dictionary<string, PatternStringRowGroup>(StringComparer.OrdinalIgnoreCase);
            List<Cable> unmatchedStrings = new List<Cable>();

            foreach (Cable cable in orderedStrings ?? new List<Cable>())
            {
                if (cable == null) continue;
                string rowKey = GetTrackerRowKey(cable);
                if (string.IsNullOrWhiteSpace(rowKey))
                {
                    unmatchedStrings.Add(cable);
                    continue;
                }

                if (!trackerGroups.TryGetValue(rowKey, out PatternStringRowGroup group))
                {
                    group = new PatternStringRowGroup
                    {
                        Key = rowKey,
                        IsTrackerRow = true,
                    };
                    trackerGroups[rowKey] = group;
                }
                group.Strings.Add(cable);
            }

            foreach (PatternStringRowGroup fallbackGroup in BuildGeometricFallbackRows(unmatchedStrings))
            {
                trackerGroups[fallbackGroup.Key] = fallbackGroup;
            }

            List<PatternStringRowGroup> rows = trackerGroups.Values.ToList();
            foreach (PatternStringRowGroup row in rows)
            {
                row.Strings = row.Strings
                    .OrderBy(GetCableRowSequence)
                    .ThenBy(c => c.Centroid.X)
                    .ThenBy(c => c.Centroid.Y)
                    .ToList();
                row.Centroid = AverageCableCentroid(row.Strings);
            }

            return rows
                .OrderBy(g => g.Centroid.X)
                .ThenBy(g => g.Centroid.Y)
                .ToList();
        }

        /// <summary>
        /// Returns the prefix from the first handle that PanelRef can parse. Later handles are
        /// ignored once one parses, and cables with no parsable handle return null and fall to
        /// geometric banding.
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
                if (PanelRef.TryParsePanelId(handle, out string prefix, out int _))
                {
                    return "TRACKER:" + prefix;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the smallest non-negative row number among the parsable handles. For example, rows
        /// 7, 3 and 12 give 3. Cables with no usable row fall back to centroid X, so they still
        /// sort within the row.
        /// </summary>
        private double GetCableRowSequence(Cable cable)
        {
            List<string> handles = cable?.mCableData?.mPanelHandles;
            if (handles != null && handles.Count > 0)
            {
                int minimumRow = int.MaxValue;
                foreach (string handle in handles)
                {
                    if (PanelRef.TryParsePanelId(handle, out string _, out int row)
                        && row >= 0
                        && row < minimumRow)
                    {
                        minimumRow = row;
                    }
                }
                if (minimumRow != int.MaxValue)
                {
                    return minimumRow;
                }
            }

            return cable?.Centroid.X ?? 0.0;
        }

        /// <summary>
        /// Sorts by Y and starts a new band when a cable's Y is more than bandHeight from the
        /// current band's running mean Y.
        /// </summary>
        private List<PatternStringRowGroup> BuildGeometricFallbackRows(List<Cable> strings)
        {
            List<PatternStringRowGroup> result = new List<PatternStringRowGroup>();
            if (strings == null || strings.Count == 0)
            {
                return result;
            }

            List<Cable> ordered = strings
                .Where(c => c != null)
                .OrderBy(c => c.Centroid.Y)
                .ThenBy(c => c.Centroid.X)
                .ToList();
            if (ordered.Count == 0)
            {
                return result;
            }

            double minimumY = ordered.First().Centroid.Y;
            double maximumY = ordered.Last().Centroid.Y;
            // Band height is the Y span divided by max(4, 2·√n), with a minimum of 1. For example,
            // 100 cables over Y 0–400 give 400/20 = 20, and 9 cables over 0–40 give 40/6 ≈ 6.67.
            double bandHeight = Math.Max(1.0, (maximumY - minimumY) / Math.Max(4.0, Math.Sqrt(ordered.Count) * 2.0));
            PatternStringRowGroup current = null;
            double currentY = 0.0;
            int rowNumber = 0;
            foreach (Cable cable in ordered)
            {
                if (current == null || Math.Abs(cable.Centroid.Y - currentY) > bandHeight)
                {
                    current = new PatternStringRowGroup
                    {
                        Key = "GEOROW:" + (++rowNumber).ToString(CultureInfo.InvariantCulture),
                        IsTrackerRow = false,
                    };
                    result.Add(current);
                    currentY = cable.Centroid.Y;
                }

                current.Strings.Add(cable);
                // This is an incremental mean. A band with mean 10 over 2 cables that gains a
                // cable at Y 13 becomes (10·2 + 13) / 3 = 11.
                currentY = ((currentY * (current.Strings.Count - 1)) + cable.Centroid.Y) / current.Strings.Count;
            }

            return result;
        }

        /// <summary>
        /// An empty or null list gives the origin rather than dividing by zero.
        /// </summary>
        private Point2d AverageCableCentroid(List<Cable> strings)
        {
            if (strings == null || strings.Count == 0)
            {
                return new Point2d(0.0, 0.0);
            }

            double x = 0.0;
            double y = 0.0;
            foreach (Cable cable in strings)
            {
                x += cable.Centroid.X;
                y += cable.Centroid.Y;
            }

            return new Point2d(x / strings.Count, y / strings.Count);
        }

        /// <summary>
        /// A brute-force scan over every remaining cable in every row, skipping cables the
        /// collector's zone rule rejects. Squared distance avoids a square root, and the strict
        /// less-than keeps the first cable found on ties. Returns false when nothing is compatible.
        /// </summary>
        private bool TryFindNearestAssignableRowSeed(
            Inverter targetCollector,
            List<PatternStringRowGroup> rowGroups,
            Dictionary<int, string> inverterZones,
            Dictionary<string, string> stringZoneCache,
            bool hasElectricalZones,
            out PatternStringRowGroup bestRow,
            out Cable bestCable)
        {
            bestRow = null;
            bestCable = null;
            if (targetCollector == null || rowGroups == null || rowGroups.Count == 0)
            {
                return false;
            }

            double bestDistanceSquared = double.MaxValue;
            foreach (PatternStringRowGroup row in rowGroups)
            {
                if (row?.Strings == null || row.Strings.Count == 0)
                {
                    continue;
                }

                foreach (Cable cable in row.Strings)
                {
                    string cableZone = GetElectricalZoneForCableCached(cable, stringZoneCache, hasElectricalZones);
                    if (!CanAssignToZone(targetCollector, cableZone, inverterZones))
                    {
                        continue;
                    }

                    double dx = cable.Centroid.X - targetCollector.mInsertPt.X;
                    double dy = cable.Centroid.Y - targetCollector.mInsertPt.Y;
                    double distanceSquared = (dx * dx) + (dy * dy);
                    if (distanceSquared < bestDistanceSquared)
                    {
                        bestDistanceSquared = distanceSquared;
                        bestRow = row;
                        bestCable = cable;
                    }
                }
            }

            return bestRow != null && bestCable != null;
        }

        /// <summary>
        /// Returns the seed, then alternates one step right and one step left until maxCount or the
        /// row is used up. With 6 cables and the seed at index 2, the order is 2, 3, 1, 4, 0, 5,
        /// and with maxCount 3 it is 2, 3, 1. A seed not in the row makes index 0 the start.
        /// </summary>
        private List<Cable> BuildSeedOutwardRowOrder(PatternStringRowGroup row, Cable seed, int maxCount = int.MaxValue)
        {
            List<Cable> result = new List<Cable>();
            if (row?.Strings == null || row.Strings.Count == 0 || seed == null)
            {
                return result;
            }
            if (maxCount <= 0)
            {
                return result;
            }

            int seedIndex = row.Strings.IndexOf(seed);
            if (seedIndex < 0)
            {
                seedIndex = 0;
            }

            result.Add(row.Strings[seedIndex]);
            // wanted never exceeds the row length. Once both sides are exhausted every index has
            // been added, so the loop always reaches wanted and ends.
            int wanted = Math.Min(row.Strings.Count, maxCount);
            int offset = 1;
            while (result.Count < wanted)
            {
                int rightIndex = seedIndex + offset;
                if (rightIndex < row.Strings.Count)
                {
                    result.Add(row.Strings[rightIndex]);
                }

                if (result.Count >= wanted)
                {
                    break;
                }

                int leftIndex = seedIndex - offset;
                if (leftIndex >= 0)
                {
                    result.Add(row.Strings[leftIndex]);
                }
                offset++;
            }

            return result;
        }

        /// <summary>
        /// CircuitNumber derives the tag text from the collector number, string number and the
        /// collector's MPPT settings. The formatted text wraps that tag in MText inline codes that
        /// select an Arial font and set tracking to 0.85.
        /// </summary>
        private PatternStringAssignment BuildPatternStringAssignment(Cable cable, Inverter inv, int stringNumber)
        {
            int stringsPerMppt = GetCollectorNumMppt(inv);
            int maxStrings = GetCollectorStringsPerMppt(inv);
            CircuitNumber circuitNumber = new CircuitNumber(inv.mNumber, stringNumber, stringsPerMppt, maxStrings);
            string tag = circuitNumber.mTagText;
            return new PatternStringAssignment
            {
                Cable = cable,
                Inverter = inv,
                TargetIsL2 = inv?.IsL2 ?? false,
                StringNumber = stringNumber,
                CircuitNumber = circuitNumber,
                Tag = tag,
                FormattedTagText = "{\\fArial|b0|i0|c0|p34;\\T0.85;" + tag + "}",
            };
        }

        /// <summary>
        /// Works in two phases. First it builds a payload for each assignment, which may create or
        /// refresh tag annotation. Then it applies entity colours and XData and updates the
        /// in-memory cable and collector. A failure in either phase counts one error and the rest
        /// of the batch continues. Build failures reported by a false return are counted but not
        /// logged.
        /// </summary>
        private int ApplyPatternStringAssignmentBatch(
            Transaction tr,
            List<PatternStringAssignment> assignments,
            int startIndex,
            int count,
            Color tagColor,
            Dictionary<int, PatternInverterWriteState> inverterStates)
        {
            int errors = 0;
            int end = Math.Min(assignments.Count, startIndex + count);
            List<PatternStringXDataPayload> payloads = new List<PatternStringXDataPayload>(Math.Max(0, end - startIndex));

            for (int i = startIndex; i < end; i++)
            {
                PatternStringAssignment assignment = assignments[i];
                try
                {
                    PatternInverterWriteState inverterState = EnsurePatternInverterWriteState(tr, tagColor, assignment.Inverter, inverterStates);
                    if (TryBuildPatternStringXDataPayload(tr, assignment, inverterState, out PatternStringXDataPayload payload))
                    {
                        payloads.Add(payload);
                    }
                    else
                    {
                        errors++;
                    }
                }
                catch (System.Exception ex)
                {
                    errors++;
                    LogPatternAssignmentFailure(assignment, ex);
                }
            }

            foreach (PatternStringXDataPayload payload in payloads)
            {
                try
                {
                    ApplyPatternStringEntityUpdates(tr, payload);
                    // In-memory cable and collector state is updated only after the entity updates
                    // succeed, so a thrown update leaves the objects as they were.
                    Cable cable = payload.Assignment.Cable;
                    Inverter inv = payload.Assignment.Inverter;
                    cable.mCableData.mCircuit = payload.Assignment.Tag;
                    cable.mInverterNumber = inv.mNumber;
                    AddAssignedStringToRegisteredCollector(inv, cable);
                }
                catch (System.Exception ex)
                {
                    errors++;
                    LogPatternAssignmentFailure(payload.Assignment, ex);
                }
            }

            return errors;
        }

        /// <summary>
        /// Returns one cached write state per collector number. The first call for a number chooses
        /// a colour and sets it on the collector's block.
        /// </summary>
        private PatternInverterWriteState EnsurePatternInverterWriteState(
            Transaction tr,
            Color tagColor,
            Inverter inv,
            Dictionary<int, PatternInverterWriteState> inverterStates)
        {
            if (inverterStates.TryGetValue(inv.mNumber, out PatternInverterWriteState existing))
            {
                return existing;
            }

            int colorIndex = 7;
            if (tr.GetObject(inv.mId, OpenMode.ForWrite) is BlockReference inverterBlockRef)
            {
                // An existing block colour is kept only if the collector already has strings and
                // the colour is not ByBlock (0) or 7. Otherwise the next colour from the
                // collector's type palette is taken.
                if ((inv.mStrings?.Count ?? 0) > 0 && inverterBlockRef.ColorIndex != 0 && inverterBlockRef.ColorIndex != 7)
                {
                    colorIndex = inverterBlockRef.ColorIndex;
                }
                else
                {
                    int[] typeColors = GetTypeColorArray(inv.mNumber);
                    // The global counter rotates colours across collectors. For example, with a
                    // 5-colour palette and the counter at 12, index 2 is used and the counter
                    // moves to 13. If the object is not a BlockReference, colour 7 is used.
                    colorIndex = typeColors[App.mColorCtr % typeColors.Length];
                    App.mColorCtr++;
                }
                inverterBlockRef.ColorIndex = colorIndex;
            }

            PatternInverterWriteState state = new PatternInverterWriteState
            {
                ColorIndex = colorIndex,
                StringPlacement = new StringPlacement(this, tagColor, true, true)
                {
                    mInverterNumber = inv.mNumber,
                },
            };
            inverterStates[inv.mNumber] = state;
            return state;
        }

        /// <summary>
        /// Returns false when the cable, collector, cable data or state is missing, when the
        /// polyline id does not open as a Polyline, or when the tag text handle does not resolve.
        /// </summary>
        private bool TryBuildPatternStringXDataPayload(
            Transaction tr,
            PatternStringAssignment assignment,
            PatternInverterWriteState state,
            out PatternStringXDataPayload payload)
        {
            payload = null;

            Cable cable = assignment?.Cable;
            Inverter inv = assignment?.Inverter;
            CableData cableData = cable?.mCableData;
            if (cable == null || inv == null || cableData == null || state == null) return false;

            Polyline cablePoly = tr.GetObject(cable.mPolylineObjectId, OpenMode.ForWrite) as Polyline;
            if (cablePoly == null) return false;

            // The metadata call returns the cable data used from here on, so the tag text handle
            // and endpoint handles below come from its result.
            cableData = EnsureStringAnnotationMetadata(tr, state.StringPlacement, cable, cablePoly, assignment.FormattedTagText, state.ColorIndex);

            ObjectId tagTextId = TryGetObjectIdFromHandle(cableData.mCircuitTextHandle);
            if (tagTextId == ObjectId.Null || cable.mPolylineObjectId == ObjectId.Null) return false;

            int stringsPerMppt = GetCollectorNumMppt(inv);
            int maxStrings = GetCollectorStringsPerMppt(inv);
            // The MPPT capacity is the product of the two collector settings. For example, 4 and 6
            // give 24.
            int maxMpptStrings = stringsPerMppt * maxStrings;
            TagXData tagData = new TagXData(
                stringsPerMppt,
                maxStrings,
                assignment.StringNumber,
                inv.mNumber,
                assignment.CircuitNumber.mpptLetter.ToString(),
                maxMpptStrings,
                state.StringPlacement.mTerminalNumber,
                state.ColorIndex);

            CableXData cxd = new CableXData(
                AppConstants.String,
                assignment.Tag,
                cableData.mFromHandle,
                cableData.mToHandle,
                cableData.mCircuitTextHandle,
                cableData.mNumPanels,
                cableData.mPanelHandles);

            payload = new PatternStringXDataPayload
            {
                Assignment = assignment,
                TextId = tagTextId,
                PolylineId = cable.mPolylineObjectId,
                FromBlockId = TryGetObjectIdFromHandle(cableData.mFromHandle),
                ToBlockId = TryGetObjectIdFromHandle(cableData.mToHandle),
                ColorIndex = state.ColorIndex,
                TagXData = tagData.mValid ? tagData.BuildResultBuffer() : null,
                CableXData = cxd.mValid ? cxd.BuildResultBufferPanels() : null,
            };
            return true;
        }

        /// <summary>
        /// Both endpoint blocks and the polyline take the collector colour, while the tag text is
        /// set to colour 7. A missing polyline or tag text throws, so the batch loop counts the
        /// error.
        /// </summary>
        private void ApplyPatternStringEntityUpdates(Transaction tr, PatternStringXDataPayload payload)
        {
            ApplyPatternEndpointColor(tr, payload.FromBlockId, payload.ColorIndex);
            ApplyPatternEndpointColor(tr, payload.ToBlockId, payload.ColorIndex);

            if (!(tr.GetObject(payload.PolylineId, OpenMode.ForWrite) is Polyline cablePoly))
            {
                throw new System.Exception("String polyline was not found.");
            }
            cablePoly.ColorIndex = payload.ColorIndex;
            if (payload.CableXData != null)
            {
                cablePoly.XData = payload.CableXData;
            }

            if (!(tr.GetObject(payload.TextId, OpenMode.ForWrite) is MText tagText))
            {
                throw new System.Exception("String tag text was not found.");
            }
            tagText.ColorIndex = 7;
            tagText.Contents = payload.Assignment.FormattedTagText;
            if (payload.TagXData != null)
            {
                tagText.XData = payload.TagXData;
            }
        }

        private void ApplyPatternEndpointColor(Transaction tr, ObjectId id, int colorIndex)
        {
            // A null id, from a missing or unresolvable handle, is skipped. An object that is not
            // an Entity is left unchanged.
            if (id == ObjectId.Null) return;
            Entity entity = tr.GetObject(id, OpenMode.ForWrite) as Entity;
            if (entity != null)
            {
                entity.ColorIndex = colorIndex;
            }
        }

        /// <summary>
        /// Blank handles and lookup exceptions both map to ObjectId.Null, so callers check for Null
        /// instead of catching exceptions.
        /// </summary>
        private ObjectId TryGetObjectIdFromHandle(string handle)
        {
            if (string.IsNullOrWhiteSpace(handle)) return ObjectId.Null;
            try
            {
                return AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
            }
            catch
            {
                return ObjectId.Null;
            }
        }
    }
}
#pragma warning restore CA1416 // Suppress platform warning since this is Microsoft Windows exclusive software
