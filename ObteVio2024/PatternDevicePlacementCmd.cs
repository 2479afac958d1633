/*
 * Places central (L2) inverters and end-of-row (L1) combiners in an AutoCAD drawing, working from
 * tracker geometry. Run reads tracker rows and settings, then plans inverters per sub-area and
 * clusters trackers into physical rows. Combiners are planned per row, and each is linked to its
 * nearest planned inverter. All planning is pure geometry over in-memory lists; the drawing is
 * only touched afterwards, under a document lock, when blocks are inserted, tagged with XData and
 * the L1-to-L2 map is saved. Inverters must be planned before combiners, because combiner side
 * selection and parent links read the inverter positions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;
using ObteVio.Pvcase;

namespace ObteVio
{
    /// <summary>
    /// Fast pattern placement from tracker geometry:
    /// PVCase blocks or imported tracker polylines -> tracker rows
    /// -> L2 central inverters sized per sub-area -> L1 combiners on the row ends,
    /// split by the maximum strings per combiner, with about six strings per tracker
    /// when no string cables are present.
    ///
    /// This is intentionally a placement-only command. Run assignment/homerun/design
    /// commands after this command so existing optimizers keep owning routing quality.
    /// </summary>
    internal sealed class PatternDevicePlacementCmd : AcadCommandBase
    {
        /// <summary>
        /// Used whenever string cables are absent or too few to give at least one string per
        /// tracker on average.
        /// </summary>
        private const int DefaultStringsPerTracker = 6;
        /// <summary>
        /// Marker string written into each inserted block's XData so pattern-placed devices can be
        /// told apart.
        /// </summary>
        private const string PlacementMarker = "PATTERN_PLACED";

        /// <summary>
        /// With failIfExistingDevices true, which is the default, the command refuses to run when
        /// any L1 or L2 device is already found, so it only ever builds a fresh fleet.
        /// </summary>
        public CommandOutcome Run(
            string commandName = "LEAFDEVICESPATTERN",
            string warning = null,
            bool failIfExistingDevices = true)
        {
            // Every return path goes through this outcome, so callers always get counts and a
            // status even on early failure.
            CommandOutcome outcome = CommandOutcome.Start(commandName);
            if (!string.IsNullOrWhiteSpace(warning))
            {
                outcome.AddWarning(warning);
            }

            // Started before validation so the reported duration covers planning and insertion.
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var hrCmd = new StringHomeRunCmd(false);

            try
            {
                // Both block definitions are checked before any geometry work, so an invalid block
                // fails fast with no drawing changes.
                if (!hrCmd.IsInverterBlockValid(out string invMessage))
                {
                    mWriter.WriteMessage("\nInvalid Inverter Block: " + invMessage);
                    return outcome.Fail("0 devices placed. Inverter block is invalid.", invMessage, "BranchOptions");
                }

                if (!hrCmd.IsCombinerBoxBlockValid(out string combMessage))
                {
                    mWriter.WriteMessage("\nInvalid Combiner Box Block: " + combMessage);
                    return outcome.Fail("0 devices placed. Combiner block is invalid.", combMessage, "BranchOptions");
                }

                // A non-positive scale is forced to 1 so later meter-to-drawing-unit divisions
                // never divide by zero or flip sign.
                double metersPerUnit = TrackerSlopeDrawing.ActiveMetersPerUnit();
                if (metersPerUnit <= 0)
                {
                    metersPerUnit = 1.0;
                }

                List<TrackerRow> trackerRows = TrackerRowReader.ReadTrackerRows(mDb, metersPerUnit);
                if (trackerRows == null || trackerRows.Count == 0)
                {
                    mWriter.WriteMessage("\nLEAFDEVICESPATTERN: no tracker rows found. Run LEAFTRACKERSTOPANELGROUPS or load a PVCase tracker drawing first.");
                    return outcome.Fail(
                        "0 devices placed. No tracker rows found.",
                        "Pattern placement needs PVCase tracker blocks or LEAF-TRACKERS polylines.",
                        "LEAFTRACK")
                        .AddCount("trackers", 0)
                        .AddCount("inverters", 0)
                        .AddCount("combiners", 0);
                }

                // The string count found here feeds two things: the per-tracker estimate and the
                // final reported string total.
                int stringCableCount = CountStringCables();
                int stringsPerTracker = EstimateStringsPerTracker(trackerRows.Count, stringCableCount);
                int maxStringsPerCombiner = Math.Max(1, ObteVio.Properties.Settings.Default.MaxStringsPerCombiner);
                // Converts the configured meter offset into drawing units; for example 3 m with
                // 0.001 m per unit becomes 3000 units. Negative settings are clamped to 0.
                double combinerOffsetDu = Math.Max(0.0, ObteVio.Properties.Settings.Default.CombinerEndOffsetM) / metersPerUnit;
                string sidePreference = ObteVio.Properties.Settings.Default.CombinerSidePreference ?? "Auto";
                InverterSpec l2 = ResolveL2InverterSpec();
                int modulePowerWatts = ResolveProjectModulePowerWatts();

                // Clusters are used only for combiner planning; inverter planning works directly
                // on the ungrouped tracker rows.
                List<TrackerRowCluster> rowClusters = BuildRowClusters(trackerRows, metersPerUnit);
                // Rows whose axis has near-zero length are dropped during clustering, so this is
                // empty only when every row is degenerate.
                if (rowClusters.Count == 0)
                {
                    return outcome.Fail(
                        "0 devices placed. Tracker geometry could not be grouped into rows.",
                        "The tracker entities were present, but their axis geometry was degenerate.",
                        "LEAFTRACK")
                        .AddCount("trackers", trackerRows.Count)
                        .AddCount("inverters", 0)
                        .AddCount("combiners", 0);
                }

                // Must run before PlanCombiners, which reads these inverter positions to choose
                // combiner sides and parents.
                List<PlannedInverter> inverters = PlanInverters(
                    trackerRows,
                    stringsPerTracker,
                    modulePowerWatts,
                    l2,
                    metersPerUnit);

                List<PlannedCombiner> combiners = PlanCombiners(
                    rowClusters,
                    inverters,
                    stringsPerTracker,
                    maxStringsPerCombiner,
                    combinerOffsetDu,
                    sidePreference);

                // The failure reports the planned counts so it is visible which of the two
                // planners came back empty.
                if (inverters.Count == 0 || combiners.Count == 0)
                {
                    return outcome.Fail(
                        "0 devices placed. Pattern planner produced no devices.",
                        "Tracker rows were found, but no inverter or combiner placements were produced.",
                        "LEAFDEVICESPATTERN")
                        .AddCount("trackers", trackerRows.Count)
                        .AddCount("rows", rowClusters.Count)
                        .AddCount("inverters", inverters.Count)
                        .AddCount("combiners", combiners.Count);
                }

                // Everything that reads or writes the drawing from here on happens inside this
                // lock.
                using (mDoc.LockDocument())
                {
                    try
                    {
                        // Refreshes the global device lists so the existing-device check sees the
                        // current drawing. A failure is ignored, and the check then relies on
                        // whatever the lists already held.
                        App.gDocumentEventHandler?.GetAllInverters(mDoc);
                    }
                    catch
                    {
                    }

                    int existingL1 = App.gInverterList?.Count ?? 0;
                    int existingL2 = App.gL2CollectorList?.Count ?? 0;
                    if (failIfExistingDevices && (existingL1 > 0 || existingL2 > 0))
                    {
                        return outcome.Fail(
                            "0 devices placed. Existing devices are already in the drawing.",
                            "Pattern placement creates a fresh L1/L2 fleet. Remove existing combiner/inverter blocks or run cloud placement for incremental work.",
                            "LEAFELECDESIGN")
                            .AddCount("existing_combiners", existingL1)
                            .AddCount("existing_l2_inverters", existingL2)
                            .AddCount("trackers", trackerRows.Count)
                            .AddCount("rows", rowClusters.Count);
                    }

                    // These two settings are changed only for the insertion calls below and are
                    // restored in the finally block, even when insertion throws.
                    bool previousUseL2 = ObteVio.Properties.Settings.Default.UseL2Collectors;
                    int previousBoxConnections = ObteVio.Properties.Settings.Default.CombinerBoxConnections;
                    try
                    {
                        ObteVio.Properties.Settings.Default.UseL2Collectors = true;
                        // Box connections are set to the same maximum that the planner used to
                        // split rows, so inserted combiners match their planned capacity.
                        ObteVio.Properties.Settings.Default.CombinerBoxConnections = maxStringsPerCombiner;

                        int insertedInverters = InsertInverters(hrCmd, inverters);
                        int insertedCombiners = InsertCombiners(hrCmd, combiners, maxStringsPerCombiner);
                        // Runs after both insert loops. It maps planned numbers, so it is written
                        // even for devices whose insertion failed.
                        PersistAssignments(combiners);

                        try
                        {
                            // Refreshes again so the global lists include the newly inserted
                            // blocks.
                            App.gDocumentEventHandler?.GetAllInverters(mDoc);
                        }
                        catch
                        {
                        }

                        timer.Stop();
                        // Real cable count wins when present; otherwise it is trackers times the
                        // estimated strings per tracker, e.g. 120 trackers × 6 = 720.
                        int estimatedStrings = stringCableCount > 0 ? stringCableCount : trackerRows.Count * stringsPerTracker;
                        string message = string.Format(
                            CultureInfo.InvariantCulture,
                            "Pattern placement grouped {0:N0} tracker(s) into {1:N0} row(s), then placed " +
                            "{2:N0} central inverter(s) and {3:N0} combiner(s) for about {4:N0} string(s) in {5:F1}s.",
                            trackerRows.Count,
                            rowClusters.Count,
                            insertedInverters,
                            insertedCombiners,
                            estimatedStrings,
                            timer.Elapsed.TotalSeconds);

                        mWriter.WriteMessage("\n\nLEAFDEVICESPATTERN: placed " + insertedInverters + " central inverter(s) and " +
                            insertedCombiners + " combiner(s) in " +
                            timer.Elapsed.TotalSeconds.ToString("F1", CultureInfo.InvariantCulture) + "s.");
                        mWriter.WriteMessage("\nNext: run AssignStrings, then OPTIHOMERUN for string homeruns and L1/L2 feeders.");

                        outcome.AddCount("trackers", trackerRows.Count)
                            .AddCount("rows", rowClusters.Count)
                            .AddCount("strings", estimatedStrings)
                            .AddCount("strings_per_tracker", stringsPerTracker)
                            .AddCount("inverters", insertedInverters)
                            .AddCount("combiners", insertedCombiners)
                            .AddCount("duration_ms", (int)Math.Round(timer.Elapsed.TotalMilliseconds));

                        // Success needs every planned device inserted; any shortfall in either
                        // loop yields a partial outcome instead.
                        if (insertedInverters == inverters.Count && insertedCombiners == combiners.Count)
                        {
                            return outcome.Succeed("Pattern-placed devices.", message);
                        }

                        return outcome.MarkPartial(
                            "Pattern placement inserted only part of the planned fleet.",
                            message + " Some block insertions failed; see command line messages.");
                    }
                    finally
                    {
                        // Restores the user's settings whether the insertion succeeded, partially
                        // succeeded or threw.
                        ObteVio.Properties.Settings.Default.UseL2Collectors = previousUseL2;
                        ObteVio.Properties.Settings.Default.CombinerBoxConnections = previousBoxConnections;
                    }
                }
            }
            catch (System.Exception ex)
            {
                timer.Stop();
                mWriter.WriteMessage("\nLEAFDEVICESPATTERN failed: " + ex.Message);
                Telemetry.TrackException(ex, "PatternDevicePlacementCmd.Run");
                return outcome.Fail("Pattern placement failed: " + ex.Message, ex.ToString(), "LEAFDEVICESPATTERN");
            }
        }

        /// <summary>
        /// Inserts each planned inverter at its planned point with Z forced to 0 and tags it as L2.
        /// A failure on one device is reported and skipped, so later devices are still attempted.
        /// Returns the number of non-null placements.
        /// </summary>
        private int InsertInverters(StringHomeRunCmd hrCmd, List<PlannedInverter> planned)
        {
            int inserted = 0;
            foreach (var inv in planned)
            {
                try
                {
                    // The planned number becomes the block's name argument; the arguments here
                    // differ from the combiner call only in the fifth one.
                    Inverter placed = hrCmd.PlaceNewInverterBlock(
                        inv.Number.ToString(CultureInfo.InvariantCulture),
                        true,
                        new Point3d(inv.Position.X, inv.Position.Y, 0.0),
                        false,
                        true,
                        'A');

                    if (placed != null)
                    {
                        inserted++;
                        MarkPlacement(placed, isL2: true, boxInputCount: 0);
                    }
                }
                catch (System.Exception ex)
                {
                    mWriter.WriteMessage("\nLEAFDEVICESPATTERN: failed to place inverter #" + inv.Number + ": " + ex.Message);
                }
            }

            return inserted;
        }

        /// <summary>
        /// Same loop as InsertInverters, but it tags each block as L1 and records boxInputCount as
        /// its input count.
        /// </summary>
        private int InsertCombiners(StringHomeRunCmd hrCmd, List<PlannedCombiner> planned, int boxInputCount)
        {
            int inserted = 0;
            foreach (var combiner in planned)
            {
                try
                {
                    Inverter placed = hrCmd.PlaceNewInverterBlock(
                        combiner.Number.ToString(CultureInfo.InvariantCulture),
                        true,
                        new Point3d(combiner.Position.X, combiner.Position.Y, 0.0),
                        false,
                        false,
                        'A');

                    if (placed != null)
                    {
                        inserted++;
                        MarkPlacement(placed, isL2: false, boxInputCount: boxInputCount);
                    }
                }
                catch (System.Exception ex)
                {
                    mWriter.WriteMessage("\nLEAFDEVICESPATTERN: failed to place combiner #" + combiner.Number + ": " + ex.Message);
                }
            }

            return inserted;
        }

        /// <summary>
        /// Writes the L2 flag, type key, input count and placement marker into the block's XData.
        /// It also mirrors the input count onto the in-memory Inverter object. Missing or erased
        /// blocks are skipped, and any error is swallowed so one bad tag never stops the insert
        /// loop.
        /// </summary>
        private void MarkPlacement(Inverter inv, bool isL2, int boxInputCount)
        {
            if (inv == null || inv.mId.IsNull || inv.mId.IsErased)
            {
                return;
            }

            try
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    BlockReference br = tr.GetObject(inv.mId, OpenMode.ForWrite, false) as BlockReference;
                    if (br != null)
                    {
                        // Called before the XData write, since writing XData needs the application
                        // name registered in the database.
                        RegisterApp(mDb);
                        Inverter.WriteInverterXData(tr, br, isL2, inv.TypeKey, boxInputCount, PlacementMarker);
                        inv.BoxInputCount = boxInputCount;
                    }

                    tr.Commit();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Merges the planned L1-to-L2 links into the saved drawing map. Existing entries for other
        /// numbers are kept, and a combiner number already present is overwritten. Combiners with
        /// no parent, which have number 0, are skipped. Errors are reported but do not fail the
        /// command.
        /// </summary>
        private void PersistAssignments(List<PlannedCombiner> combiners)
        {
            try
            {
                var props = new DrawingProperties();
                Dictionary<int, int> map = props.Default.L1ToL2Assignments ?? new Dictionary<int, int>();
                foreach (var combiner in combiners)
                {
                    if (combiner.ParentL2Number > 0)
                    {
                        map[combiner.Number] = combiner.ParentL2Number;
                    }
                }

                props.Default.L1ToL2Assignments = map;
                props.Save();
            }
            catch (System.Exception ex)
            {
                mWriter.WriteMessage("\nLEAFDEVICESPATTERN: failed to persist L1/L2 assignments: " + ex.Message);
            }
        }

        /// <summary>
        /// Groups rows by normalized sub-area in sorted key order, so inverter numbers run
        /// consecutively across sub-areas starting at 1. Each sub-area gets enough inverters to
        /// satisfy both the DC and the string limit. Its rows are then split spatially into that
        /// many chunks, and each chunk yields one inverter at a snapped, power-weighted centroid.
        /// </summary>
        private List<PlannedInverter> PlanInverters(
            List<TrackerRow> trackerRows,
            int stringsPerTracker,
            int fallbackModulePowerWatts,
            InverterSpec inverterSpec,
            double metersPerUnit)
        {
            List<PlannedInverter> planned = new List<PlannedInverter>();
            int nextNumber = 1;

            foreach (var subAreaGroup in trackerRows.GroupBy(r => NormalizeSubArea(r.SubAreaId)).OrderBy(g => g.Key))
            {
                List<TrackerRow> rows = subAreaGroup.ToList();
                int subAreaStrings = rows.Count * stringsPerTracker;
                // DC kW per row is module slots × module watts ÷ 1000; e.g. 84 slots × 540 W =
                // 45.36 kW.
                double subAreaDcKw = rows.Sum(r => (r.ModuleSlots * ResolveModulePowerWatts(r, fallbackModulePowerWatts)) / 1000.0);

                // A missing spec or a non-positive limit makes that constraint contribute 0. The
                // Math.Max below then still guarantees at least one inverter.
                int byDc = inverterSpec != null && inverterSpec.MaxDcKw > 0
                    ? (int)Math.Ceiling(subAreaDcKw / inverterSpec.MaxDcKw)
                    : 0;
                int byStrings = inverterSpec != null && inverterSpec.MaxStringsPerInverter > 0
                    ? (int)Math.Ceiling(subAreaStrings / (double)inverterSpec.MaxStringsPerInverter)
                    : 0;
                // Example: 600 strings and 4536 kW against a spec of 250 strings and 4000 kW gives
                // byStrings = ceil(2.4) = 3 and byDc = ceil(1.134) = 2, so 3 inverters.
                int inverterCount = Math.Max(1, Math.Max(byDc, byStrings));

                foreach (var chunk in SplitRowsSpatially(rows, inverterCount))
                {
                    Point2d centroid = WeightedCentroid(chunk, fallbackModulePowerWatts);
                    // Snaps against the whole sub-area's extent, not the chunk's, so the point
                    // stays inside the sub-area bounding box.
                    Point2d p = SnapInverterPoint(centroid, rows, metersPerUnit);
                    int chunkStrings = chunk.Count * stringsPerTracker;
                    double chunkDc = chunk.Sum(r => (r.ModuleSlots * ResolveModulePowerWatts(r, fallbackModulePowerWatts)) / 1000.0);

                    planned.Add(new PlannedInverter
                    {
                        Number = nextNumber++,
                        SubAreaId = subAreaGroup.Key,
                        Position = p,
                        StringCount = chunkStrings,
                        DcKw = chunkDc
                    });
                }
            }

            return planned;
        }

        /// <summary>
        /// Walks row clusters ordered by sub-area, then by the smallest tracker X, then by the
        /// smallest tracker Y, so combiner numbers follow that order starting at 1. Each row is
        /// split into ceil(strings ÷ max) contiguous runs of trackers ordered along X. Each run
        /// gets one combiner, placed beyond the end of the tracker at the chosen side and linked to
        /// the nearest inverter.
        /// </summary>
        private List<PlannedCombiner> PlanCombiners(
            List<TrackerRowCluster> rowClusters,
            List<PlannedInverter> inverters,
            int stringsPerTracker,
            int maxStringsPerCombiner,
            double combinerOffsetDu,
            string sidePreference)
        {
            List<PlannedCombiner> planned = new List<PlannedCombiner>();
            int nextNumber = 1;

            foreach (var row in rowClusters.OrderBy(r => r.SubAreaId).ThenBy(r => r.Trackers.Min(t => t.Center.X)).ThenBy(r => r.Trackers.Min(t => t.Center.Y)).ToList())
            {
                int rowStrings = row.Trackers.Count * stringsPerTracker;
                // Example: 4 trackers × 6 strings = 24 strings with a maximum of 16 gives
                // ceil(1.5) = 2 combiners.
                int combinerCount = Math.Max(1, (int)Math.Ceiling(rowStrings / (double)maxStringsPerCombiner));

                bool useMaxX = ResolveCombinerMaxXSide(row, inverters, combinerOffsetDu, sidePreference);

                List<TrackerSample> ordered = row.Trackers
                    .OrderBy(t => t.Center.X)
                    .ThenBy(t => t.Center.Y)
                    .ToList();

                for (int i = 0; i < combinerCount; i++)
                {
                    // Splits the ordered trackers into near-equal index ranges. With 4 trackers
                    // and 2 combiners the ranges are 0–1 and 2–3. When combiners outnumber
                    // trackers, the clamps make ranges repeat, so one tracker can back several
                    // combiners.
                    int start = (int)Math.Floor(i * (double)ordered.Count / combinerCount);
                    int end = (int)Math.Floor((i + 1) * (double)ordered.Count / combinerCount) - 1;
                    if (end < start)
                    {
                        end = start;
                    }
                    if (start < 0)
                    {
                        start = 0;
                    }
                    if (end >= ordered.Count)
                    {
                        end = ordered.Count - 1;
                    }

                    List<TrackerSample> chunk = ordered.GetRange(start, end - start + 1);

                    // Picks the tracker at the chosen extreme of this chunk; ties on X are broken
                    // by Y in the same direction.
                    var sample = useMaxX
                        ? chunk.OrderByDescending(t => t.Center.X).ThenByDescending(t => t.Center.Y).First()
                        : chunk.OrderBy(t => t.Center.X).ThenBy(t => t.Center.Y).First();

                    Point2d p = CombinerPoint(sample.Row, useMaxX, combinerOffsetDu);
                    // The parent is simply the closest planned inverter by straight-line distance,
                    // regardless of sub-area. It is 0 when no inverters exist.
                    PlannedInverter parent = NearestInverter(inverters, p);
                    int chunkStrings = chunk.Count * stringsPerTracker;

                    planned.Add(new PlannedCombiner
                    {
                        Number = nextNumber++,
                        SubAreaId = row.SubAreaId,
                        Position = p,
                        StringCount = chunkStrings,
                        ParentL2Number = parent?.Number ?? 0
                    });
                }
            }

            return planned;
        }

        /// <summary>
        /// Turns each tracker row into a sample with a canonical axis direction, midpoint and
        /// perpendicular coordinate. Samples are grouped by sub-area and 2-degree angle bucket.
        /// Within each group they are swept in order of perpendicular offset, and a new row cluster
        /// starts whenever a sample lies farther than the tolerance from the current cluster's
        /// running mean.
        /// </summary>
        private List<TrackerRowCluster> BuildRowClusters(List<TrackerRow> rows, double metersPerUnit)
        {
            List<TrackerSample> samples = new List<TrackerSample>();
            foreach (TrackerRow row in rows)
            {
                double dx = row.AxisEnd.Item1 - row.AxisStart.Item1;
                double dy = row.AxisEnd.Item2 - row.AxisStart.Item2;
                double mag = Math.Sqrt(dx * dx + dy * dy);
                // Rows whose axis is shorter than 1e-6 units are skipped, since no direction can
                // be derived from them.
                if (mag <= 1e-6)
                {
                    continue;
                }

                Vector2d axis = new Vector2d(dx / mag, dy / mag);
                // Canonicalizes direction so both ends of the same line give the same axis: X is
                // made non-negative, and a vertical axis is made to point +Y.
                if (axis.X < -1e-9 || (Math.Abs(axis.X) <= 1e-9 && axis.Y < 0))
                {
                    axis = axis.Negate();
                }

                Vector2d perp = new Vector2d(-axis.Y, axis.X);
                Point2d center = new Point2d(
                    (row.AxisStart.Item1 + row.AxisEnd.Item1) * 0.5,
                    (row.AxisStart.Item2 + row.AxisEnd.Item2) * 0.5);

                // Folds the angle into [0, π) so opposite directions share a bucket. For example,
                // an axis at 91° is negated to −89° and folded back to 91°.
                double ang = Math.Atan2(axis.Y, axis.X);
                if (ang < 0)
                {
                    ang += Math.PI;
                }
                if (ang >= Math.PI)
                {
                    ang -= Math.PI;
                }

                samples.Add(new TrackerSample
                {
                    Row = row,
                    SubAreaId = NormalizeSubArea(row.SubAreaId),
                    Center = center,
                    Axis = axis,
                    Perp = perp,
                    Along = center.X * axis.X + center.Y * axis.Y,
                    Across = center.X * perp.X + center.Y * perp.Y,
                    AngleBucket = (int)Math.Round(ang * 180.0 / Math.PI / 2.0) // 2-degree tolerance
                });
            }

            List<TrackerRowCluster> clusters = new List<TrackerRowCluster>();
            // The group key joins sub-area and bucket, so trackers are never clustered across
            // sub-areas or distinct orientations.
            foreach (var subAreaAngleGroup in samples.GroupBy(s => s.SubAreaId + "|" + s.AngleBucket).OrderBy(g => g.Key))
            {
                List<TrackerSample> group = subAreaAngleGroup.OrderBy(s => s.Across).ToList();
                double tol = RowGroupingTolerance(group.Select(s => s.Row), metersPerUnit);

                TrackerRowCluster current = null;
                foreach (TrackerSample sample in group)
                {
                    // Example with tolerance 2: Across values 0, 0.2 and 6 give one cluster {0,
                    // 0.2} with mean 0.1, then a new cluster starting at 6.
                    if (current == null || Math.Abs(sample.Across - current.AcrossMean) > tol)
                    {
                        current = new TrackerRowCluster
                        {
                            SubAreaId = sample.SubAreaId,
                            Axis = sample.Axis,
                            Perp = sample.Perp,
                            AcrossMean = sample.Across
                        };
                        clusters.Add(current);
                    }

                    current.Trackers.Add(sample);
                    // The mean is recomputed after each add, so the threshold follows the
                    // cluster's centre rather than its first member.
                    current.AcrossMean = current.Trackers.Average(t => t.Across);
                }
            }

            return clusters.Where(c => c.Trackers.Count > 0).ToList();
        }

        /// <summary>
        /// Returns the maximum Across gap, in drawing units, for two trackers to share a row. It
        /// starts from 35% of the median positive row pitch, or 5 m in units when no pitch is
        /// known. A positive AlignmentTolerance setting caps it, and the result is never below
        /// 0.01. Example at 1 m per unit: pitch 6 gives 2.1, which a setting of 1.0 lowers to 1.0.
        /// </summary>
        private double RowGroupingTolerance(IEnumerable<TrackerRow> rows, double metersPerUnit)
        {
            double fallbackTrackerWidthM = Properties.Settings.Default.AlignmentTolerance;

            double fallbackDu = 5.0 / Math.Max(0.0001, metersPerUnit);
            double medianPitchM = Median(rows
                .Where(r => r.PitchMeters > 0)
                .Select(r => r.PitchMeters / Math.Max(0.0001, metersPerUnit))
                .ToList());

            double chosen = medianPitchM > 0
                ? medianPitchM * 0.35
                : fallbackDu;

            double configured = fallbackTrackerWidthM > 0
                ? Math.Min(fallbackTrackerWidthM, chosen)
                : chosen;

            if (configured <= 0)
            {
                configured = fallbackDu;
            }

            return Math.Max(0.01, configured);
        }

        /// <summary>
        /// Returns true for the max-X end and false for the min-X end. Explicit preferences win;
        /// anything else, including "Auto", compares the squared distances from each candidate end
        /// point to its nearest inverter. Ties and an empty inverter list both choose max-X.
        /// </summary>
        private bool ResolveCombinerMaxXSide(TrackerRowCluster row, List<PlannedInverter> inverters, double offsetDu, string sidePreference)
        {
            if (string.Equals(sidePreference, "Always Min-X", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(sidePreference, "Min-X", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(sidePreference, "Always Max-X", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(sidePreference, "Max-X", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (inverters == null || inverters.Count == 0)
            {
                return true;
            }

            TrackerSample minX = row.Trackers.OrderBy(t => t.Center.X).First();
            TrackerSample maxX = row.Trackers.OrderByDescending(t => t.Center.X).First();
            Point2d minPoint = CombinerPoint(minX.Row, useMaxX: false, offsetDu: offsetDu);
            Point2d maxPoint = CombinerPoint(maxX.Row, useMaxX: true, offsetDu: offsetDu);

            // When no nearest inverter exists the point is compared with itself, giving distance
            // 0.
            double minDist = DistanceSquared(minPoint, NearestInverter(inverters, minPoint)?.Position ?? minPoint);
            double maxDist = DistanceSquared(maxPoint, NearestInverter(inverters, maxPoint)?.Position ?? maxPoint);
            return maxDist <= minDist;
        }

        /// <summary>
        /// Returns the chosen axis end pushed outward along the axis by offsetDu. Example: axis
        /// (0,0)–(100,0), max-X side, offset 3 gives (103,0). A zero-length axis returns the
        /// endpoint unshifted.
        /// </summary>
        private Point2d CombinerPoint(TrackerRow row, bool useMaxX, double offsetDu)
        {
            Point2d a = new Point2d(row.AxisStart.Item1, row.AxisStart.Item2);
            Point2d b = new Point2d(row.AxisEnd.Item1, row.AxisEnd.Item2);
            Point2d endpoint = useMaxX
                ? (a.X > b.X || (a.X == b.X && a.Y >= b.Y) ? a : b)
                : (a.X < b.X || (a.X == b.X && a.Y <= b.Y) ? a : b);
            // The other end is the endpoint that was not picked. When both ends share the same X,
            // Y decides the side, and the offset still points outward along the axis.
            Point2d other = Math.Abs(endpoint.X - a.X) <= 1e-9 && Math.Abs(endpoint.Y - a.Y) <= 1e-9 ? b : a;

            double dx = endpoint.X - other.X;
            double dy = endpoint.Y - other.Y;
            double mag = Math.Sqrt(dx * dx + dy * dy);
            if (mag <= 1e-6)
            {
                return endpoint;
            }

            return new Point2d(endpoint.X + (dx / mag) * offsetDu, endpoint.Y + (dy / mag) * offsetDu);
        }

        /// <summary>
        /// Splits rows into count contiguous chunks after sorting along whichever of the bounding
        /// box's width or height is larger, with width winning ties. count is clamped to between 1
        /// and the row count, so no chunk is empty. An empty input gives an empty list.
        /// </summary>
        private List<List<TrackerRow>> SplitRowsSpatially(List<TrackerRow> rows, int count)
        {
            List<List<TrackerRow>> chunks = new List<List<TrackerRow>>();
            if (rows == null || rows.Count == 0)
            {
                return chunks;
            }

            count = Math.Max(1, Math.Min(count, rows.Count));
            double minX = rows.Min(r => Math.Min(r.AxisStart.Item1, r.AxisEnd.Item1));
            double maxX = rows.Max(r => Math.Max(r.AxisStart.Item1, r.AxisEnd.Item1));
            double minY = rows.Min(r => Math.Min(r.AxisStart.Item2, r.AxisEnd.Item2));
            double maxY = rows.Max(r => Math.Max(r.AxisStart.Item2, r.AxisEnd.Item2));
            bool sortByX = (maxX - minX) >= (maxY - minY);

            List<TrackerRow> ordered = rows
                .OrderBy(r => sortByX ? CenterX(r) : CenterY(r))
                .ThenBy(r => sortByX ? CenterY(r) : CenterX(r))
                .ToList();

            for (int i = 0; i < count; i++)
            {
                // Same near-equal index split as in PlanCombiners; for example 7 rows into 3
                // chunks gives index ranges 0–1, 2–3 and 4–6.
                int start = (int)Math.Floor(i * ordered.Count / (double)count);
                int end = (int)Math.Floor((i + 1) * ordered.Count / (double)count) - 1;
                if (end < start)
                {
                    end = start;
                }
                if (end >= ordered.Count)
                {
                    end = ordered.Count - 1;
                }

                chunks.Add(ordered.GetRange(start, end - start + 1));
            }

            return chunks;
        }

        /// <summary>
        /// Averages row centres weighted by DC watts. Each weight is at least 1, so rows with zero
        /// slots still count a little and the weight sum is always positive for a non-empty list.
        /// </summary>
        private Point2d WeightedCentroid(List<TrackerRow> rows, int fallbackModulePowerWatts)
        {
            double sumX = 0.0, sumY = 0.0, sumW = 0.0;
            foreach (TrackerRow row in rows)
            {
                double w = Math.Max(1.0, row.ModuleSlots * ResolveModulePowerWatts(row, fallbackModulePowerWatts));
                sumX += CenterX(row) * w;
                sumY += CenterY(row) * w;
                sumW += w;
            }

            return sumW > 0 ? new Point2d(sumX / sumW, sumY / sumW) : new Point2d(0, 0);
        }

        /// <summary>
        /// Rounds the centroid onto a grid of the configured pitch anchored at the sub-area's
        /// minimum corner, then clamps it into that bounding box. Example: minX 0, grid 50,
        /// centroid X 137 gives round(2.74) × 50 = 150. A non-positive pitch returns the centroid
        /// unchanged.
        /// </summary>
        private Point2d SnapInverterPoint(Point2d centroid, List<TrackerRow> subAreaRows, double metersPerUnit)
        {
            double gridM = Properties.Settings.Default.InverterGridPitchM;
            if (gridM <= 0 || subAreaRows == null || subAreaRows.Count == 0)
            {
                return centroid;
            }

            double gridDu = gridM / Math.Max(0.0001, metersPerUnit);
            if (gridDu <= 0)
            {
                return centroid;
            }

            double minX = subAreaRows.Min(r => Math.Min(r.AxisStart.Item1, r.AxisEnd.Item1));
            double maxX = subAreaRows.Max(r => Math.Max(r.AxisStart.Item1, r.AxisEnd.Item1));
            double minY = subAreaRows.Min(r => Math.Min(r.AxisStart.Item2, r.AxisEnd.Item2));
            double maxY = subAreaRows.Max(r => Math.Max(r.AxisStart.Item2, r.AxisEnd.Item2));

            double snappedX = minX + Math.Round((centroid.X - minX) / gridDu) * gridDu;
            double snappedY = minY + Math.Round((centroid.Y - minY) / gridDu) * gridDu;
            return new Point2d(Clamp(snappedX, minX, maxX), Clamp(snappedY, minY, maxY));
        }

        /// <summary>
        /// Linear scan by squared distance. With equal distances the earlier inverter in the list
        /// wins, because only a strictly smaller distance replaces the best.
        /// </summary>
        private PlannedInverter NearestInverter(List<PlannedInverter> inverters, Point2d point)
        {
            if (inverters == null || inverters.Count == 0)
            {
                return null;
            }

            PlannedInverter best = null;
            double bestDist = double.MaxValue;
            foreach (var inv in inverters)
            {
                double dist = DistanceSquared(point, inv.Position);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = inv;
                }
            }

            return best;
        }

        /// <summary>
        /// Loads the cable dictionaries into the global cache inside a transaction and counts the
        /// entries under the string key. Any failure yields 0, which makes the estimate fall back
        /// to the default.
        /// </summary>
        private int CountStringCables()
        {
            try
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    GetCableAndCircuitDictionaries(mDb, tr);
                    int count = 0;
                    if (App.gCableDictionary != null &&
                        App.gCableDictionary.TryGetValue(AppConstants.String, out List<Cable> strings) &&
                        strings != null)
                    {
                        count = strings.Count;
                    }
                    tr.Commit();
                    return count;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Averages cables per tracker with Math.Round, which rounds halves to even. For example
        /// 250 cables over 40 trackers gives 6. An average below 0.5, such as 10 cables over 40
        /// trackers, rounds to 0 and falls back to the default.
        /// </summary>
        private int EstimateStringsPerTracker(int trackerCount, int stringCableCount)
        {
            if (trackerCount > 0 && stringCableCount > 0)
            {
                int inferred = (int)Math.Round(stringCableCount / (double)trackerCount);
                if (inferred > 0)
                {
                    return inferred;
                }
            }

            return DefaultStringsPerTracker;
        }

        /// <summary>
        /// Tries the configured power value, then the selected module's Pmax from the database,
        /// then the active frame preset. The first positive value is rounded and used; each
        /// source's errors are ignored. When none gives a positive value, it returns the built-in
        /// fallback of 535.
        /// </summary>
        private int ResolveProjectModulePowerWatts()
        {
            try
            {
                double pmp = ObteVio.Properties.Settings.Default.Pmp;
                if (pmp > 0)
                {
                    return (int)Math.Round(pmp);
                }
            }
            catch
            {
            }

            try
            {
                string selected = ObteVio.Properties.Settings.Default.ModuleSelection;
                if (!string.IsNullOrWhiteSpace(selected))
                {
                    PVModule module = DBUtils.GetModuleFromDB(selected);
                    if (module != null && module.Pmax > 0)
                    {
                        return (int)Math.Round(module.Pmax);
                    }
                }
            }
            catch
            {
            }

            try
            {
                FramePreset preset = new FramePresetStore().GetActive();
                if (preset != null && preset.ModulePowerWp > 0)
                {
                    return preset.ModulePowerWp;
                }
            }
            catch
            {
            }

            return 535;
        }

        /// <summary>
        /// Collects candidate type names in priority order: the L2 selection setting, the active
        /// preset's inverter type, then the general inverter selection. It returns the first one
        /// the catalog resolves and the catalog default when none match. Failures while reading a
        /// source only drop that candidate.
        /// </summary>
        private InverterSpec ResolveL2InverterSpec()
        {
            List<string> candidates = new List<string>();
            try
            {
                candidates.Add(ObteVio.Properties.Settings.Default.L2InverterSelection);
            }
            catch
            {
            }

            try
            {
                FramePreset preset = new FramePresetStore().GetActive();
                candidates.Add(preset?.InverterTypeName);
            }
            catch
            {
            }

            try
            {
                candidates.Add(ObteVio.Properties.Settings.Default.InverterSelection);
            }
            catch
            {
            }

            foreach (string candidate in candidates)
            {
                InverterSpec spec = InverterCatalog.FindByName(candidate);
                if (spec != null)
                {
                    return spec;
                }
            }

            return InverterCatalog.Default();
        }

        /// <summary>
        /// A row's own positive module power overrides the project value; a non-positive project
        /// value falls back to the same 535 used above.
        /// </summary>
        private static int ResolveModulePowerWatts(TrackerRow row, int fallback)
        {
            if (row != null && row.ModulePowerWatts > 0)
            {
                return row.ModulePowerWatts;
            }
            return fallback > 0 ? fallback : 535;
        }

        /// <summary>
        /// Blank or null sub-areas all collapse to one shared key, and other names are trimmed, so
        /// " A " and "A" group together.
        /// </summary>
        private static string NormalizeSubArea(string subArea)
        {
            return string.IsNullOrWhiteSpace(subArea) ? "UNASSIGNED" : subArea.Trim();
        }

        /// <summary>
        /// Uses the stored centre unless both coordinates are within 1e-9 of zero, which is treated
        /// as unset; then it uses the axis midpoint. CenterY applies the same rule.
        /// </summary>
        private static double CenterX(TrackerRow row)
        {
            if (Math.Abs(row.CenterX) > 1e-9 || Math.Abs(row.CenterY) > 1e-9)
            {
                return row.CenterX;
            }
            return (row.AxisStart.Item1 + row.AxisEnd.Item1) * 0.5;
        }

        private static double CenterY(TrackerRow row)
        {
            if (Math.Abs(row.CenterX) > 1e-9 || Math.Abs(row.CenterY) > 1e-9)
            {
                return row.CenterY;
            }
            return (row.AxisStart.Item2 + row.AxisEnd.Item2) * 0.5;
        }

        /// <summary>
        /// Squared distance is used only for comparisons, so the square root is skipped.
        /// </summary>
        private static double DistanceSquared(Point2d a, Point2d b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return dx * dx + dy * dy;
        }

        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }

        /// <summary>
        /// Sorts the given list in place, then returns the middle value, or the mean of the two
        /// middle values for even counts. An empty or null list returns 0, which callers read as
        /// "no pitch".
        /// </summary>
        private static double Median(List<double> values)
        {
            if (values == null || values.Count == 0)
            {
                return 0;
            }

            values.Sort();
            int mid = values.Count / 2;
            return (values.Count % 2) == 1
                ? values[mid]
                : (values[mid - 1] + values[mid]) / 2.0;
        }

        /// <summary>
        /// One tracker row projected into its orientation frame. Samples are shared between
        /// clusters and the combiner planner, which reads Row and Center.
        /// </summary>
        private sealed class TrackerSample
        {
            public TrackerRow Row { get; set; }
            public string SubAreaId { get; set; }
            public Point2d Center { get; set; }
            public Vector2d Axis { get; set; }
            public Vector2d Perp { get; set; }
            public double Along { get; set; }
            public double Across { get; set; }
            public int AngleBucket { get; set; }
        }

        private sealed class TrackerRowCluster
        {
            /// <summary>
            /// Filled as the sweep assigns samples to this cluster; AcrossMean is kept equal to
            /// these samples' average Across.
            /// </summary>
            public readonly List<TrackerSample> Trackers = new List<TrackerSample>();
            public string SubAreaId { get; set; }
            public Vector2d Axis { get; set; }
            public Vector2d Perp { get; set; }
            public double AcrossMean { get; set; }
        }

        /// <summary>
        /// An inverter position computed before insertion; Number is used as the block's number and
        /// is the target of combiner parent links.
        /// </summary>
        private sealed class PlannedInverter
        {
            public int Number { get; set; }
            public string SubAreaId { get; set; }
            public Point2d Position { get; set; }
            public int StringCount { get; set; }
            public double DcKw { get; set; }
        }

        private sealed class PlannedCombiner
        {
            public int Number { get; set; }
            public string SubAreaId { get; set; }
            public Point2d Position { get; set; }
            public int StringCount { get; set; }
            /// <summary>
            /// Number of the nearest planned inverter, or 0 when there was none; PersistAssignments
            /// skips 0.
            /// </summary>
            public int ParentL2Number { get; set; }
        }
    }
}
