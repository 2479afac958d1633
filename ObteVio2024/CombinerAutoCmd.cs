/*
 * Runs the LEAFCOMBINERAUTO command end to end, from the L1/L2 prerequisite checks to the final
 * outcome report. It gathers L2 inverters, adopting fixed central inverter blocks when none are
 * registered, and reads panel groups from the drawing. It picks per-panel or outline coordinates,
 * adds any string-cable summaries, and builds a CombinerPlacementRequest for the cloud solver or
 * the local CombinerPlacementEngine. The combiners that come back are inserted as blocks under a
 * document lock, and then L1-to-L2 assignments and string associations are persisted. DC cabling
 * is routed last, and the drawn voltage drops left in _drawnCombinerVdrop decide between success,
 * partial and failure.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Test1;
using Test1.Telemetry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.CombinerPlacement;

using ACApplication = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio
{
    /// <summary>
    /// Command entry point: "LEAFCOMBINERAUTO".
    /// Reads L2 inverters and solved panel-group data from the drawing, hands
    /// them to CombinerPlacementEngine (or the cloud placement solver), and
    /// inserts the resulting combiner blocks one at a time.
    ///
    /// After insertion the L1-to-L2 assignments are saved to the drawing
    /// properties and the served strings are associated with the placed
    /// combiner blocks.
    /// </summary>
    public partial class CombinerAutoCmd : AcadCommandBase
    {
        /// <summary>
        /// Returns the CommandOutcome built from result on every path. Early exits call Fail with a
        /// zero combiner count. The end of the method chooses Fail, MarkPartial or Succeed from the
        /// insertion, routing and voltage-drop results.
        /// </summary>
        public CommandOutcome Run()
        {
            // Cleared before any work so that the final voltage-drop check reads only drawn values
            // produced during this run, not values from an earlier run of the command.
            _drawnCombinerVdrop = null;
            // Every exit below adds its counts and warnings to this same outcome object, so
            // warnings recorded along the way stay attached to the returned result.
            var result = CommandOutcome.Start("LEAFCOMBINERAUTO");
            // 1. Read L2 inverters from gL2CollectorList. When none are
            //    registered, fixed central inverter blocks are adopted; if there
            //    are still none, the command fails and asks the user to place
            //    L2 inverters first via ADDINVERTER.
            using (var progress = new ProgressSession(
                "LEAFCOMBINERAUTO",
                "LEAFCOMBINERAUTO - optimizing combiners",
                canCancel: true,
                renderTarget: ProgressRenderTarget.BranchDialog))
            {
            // The progress session is cancellable. CancelRequested is checked after optimization,
            // inside the insertion loop and after it, so a cancel can arrive at each of these
            // points.
            progress.SetPhase("Step 1 of 5: Checking L1/L2 prerequisites", 1);

            // The command only works in L1/L2 collector mode. Without the setting it stops here,
            // before any drawing or inverter data is read.
            if (!Properties.Settings.Default.UseL2Collectors)
            {
                mWriter.WriteMessage(
                    "\nLEAFCOMBINERAUTO: L1/L2 collector mode is not enabled. Enable 'Use L2 Collectors' in Branch Options before running this command.");
                return result.Fail(
                    "0 combiners. UseL2Collectors must be enabled in Branch Options first.",
                    "LEAFCOMBINERAUTO only runs in L1/L2 collector mode. Enable Use L2 Collectors, place L2 central inverters, then rerun LEAFCOMBINERAUTO.",
                    "BranchOptions")
                    .AddCount("combiners", 0);
            }

            // Refreshes the inverter data for this document. Any exception is swallowed so that
            // the gL2CollectorList checks below make the decision instead.
            try
            {
                App.gDocumentEventHandler?.GetAllInverters(mDoc);
            }
            catch
            {
            }

            // With no registered L2 inverters, fixed central inverter blocks are adopted first. A
            // failure here is only logged and kept as a warning, because the recheck below still
            // decides whether the command can go on.
            if (App.gL2CollectorList == null || App.gL2CollectorList.Count == 0)
            {
                try
                {
                    mWriter.WriteMessage(
                        "\nLEAFCOMBINERAUTO: No registered L2 inverters found; scanning for fixed central inverter blocks.");
                    // AdoptedBlocks counts the blocks adopted by this call. A message is written
                    // only when at least one was adopted.
                    var adopted = new FixedL2InverterAdoptionCmd().AdoptFixedL2Blocks();
                    if (adopted.AdoptedBlocks > 0)
                    {
                        mWriter.WriteMessage(
                            "\nLEAFCOMBINERAUTO: adopted " + adopted.AdoptedBlocks + " fixed L2 inverter block(s) before combiner placement.");
                    }
                }
                catch (Exception ex)
                {
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO: fixed L2 block adoption failed: " + ex.Message);
                    result.AddWarning("Fixed L2 block adoption failed: " + ex.Message);
                }
            }

            // Second check after the adoption attempt. Reaching this branch means neither the
            // registered list nor adoption gave any L2 inverter, so no combiner can have a parent.
            if (App.gL2CollectorList == null || App.gL2CollectorList.Count == 0)
            {
                mWriter.WriteMessage(
                    "\nLEAFCOMBINERAUTO: No L2 inverters found. " +
                    "Place L2 inverters first via ADDINVERTER (in L2 mode), or run " +
                    "LEAFADOPTL2INVERTERS for fixed central inverter blocks, then re-run.");
                return result
                    .Fail(
                        "0 combiners. No L2 inverters found.",
                        "LEAFCOMBINERAUTO needs at least one L2 central inverter before it can place L1 combiners. Existing central inverter blocks can be registered with LEAFADOPTL2INVERTERS.",
                        "LEAFADOPTL2INVERTERS")
                    .AddCount("combiners", 0)
                    .AddCount("l2_inverters", 0);
            }

            // Step 1 finishes here and step 2 begins. Phase totals passed to SetPhase size the
            // ticks that follow.
            progress.Tick(1);
            progress.SetPhase("Step 2 of 5: Reading panel groups", 0);
            progress.SetDetail("Reading solved panel-group data from the drawing.");
            // Filled inside the try below. If the read throws, the command fails before any
            // geometry is built.
            List<PanelGroupData> pgList;
            // healPositions heals each group's matrix positions as it is read. A read failure
            // ends the command before anything is drawn.
            try { pgList = ReadAllPanelGroupData(healPositions: true); }
            catch (System.Exception ex)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: failed to read panel groups: " + ex.Message);
                Telemetry.TrackException(ex, GetType().Name + ".ReadPanelGroups");
                return result.Fail("0 combiners. Failed to read panel groups.", ex.ToString(), "Solve").AddCount("combiners", 0);
            }

            // Per-panel inputs from the panel groups' matrixJson.
            var perPanelInputs = BuildPanelGroupInputsWithDiagnostics(pgList, out var buildReasons);

            // Always build outline-based inputs as well, so the engine has
            // usable coordinates even when the per-panel data has none.
            List<PanelGroupInputXY> outlineInputs;
            // Outline inputs need drawing geometry, so they are built inside their own
            // transaction. It is committed right after the build and does not stay open for the
            // rest of the command.
            using (var tr = mDb.TransactionManager.StartTransaction())
            {
                var outlineBuildReasons = new List<string>();
                outlineInputs = BuildPanelGroupInputsWithCoordResolution(pgList, mDb, tr, out outlineBuildReasons);
                tr.Commit();
            }

            // Check if per-panel coordinates are degenerate.
            // If perPanelInputs has no valid coordinates, merge outline geometry with per-panel string data.
            bool perPanelCoordinatesZero = true;
            // Scans every per-panel input for a non-zero center and leaves both loops at the first
            // one found. If every panel sits at (0,0), or there are no panels at all, the flag
            // stays true and the per-panel coordinates count as unusable.
            foreach (var pg in perPanelInputs)
            {
                if (pg?.Panels == null) continue;
                foreach (var p in pg.Panels)
                {
                    if (p == null) continue;
                    if (p.Center.X != 0 || p.Center.Y != 0)
                    {
                        perPanelCoordinatesZero = false;
                        break;
                    }
                }
                if (!perPanelCoordinatesZero) break;
            }

            List<PanelGroupInputXY> panelGroupInputs;
            // Picks the coordinate source in order. Per-panel data is used when it has real
            // coordinates. Next comes a hybrid of outline groups plus the per-panel groups without
            // an outline, then outline only. Last comes per-panel data as it is, which may be
            // empty or all zeros.
            if (!perPanelCoordinatesZero && perPanelInputs.Count > 0)
            {
                // Per-panel data has valid coordinates — use it directly
                panelGroupInputs = perPanelInputs;
            }
            else if (perPanelInputs.Count > 0 && outlineInputs.Count > 0)
            {
                // Hybrid: outline groups first, then the per-panel groups that have no outline.
                mWriter.WriteMessage(
                    "\nLEAFCOMBINERAUTO: panel X/Y are zero in matrixJson, using outline geometry for the groups that have it.");

                // Outline groups come first. A per-panel group, whose panels all sit at 0,0, is
                // added only when no outline group stands for the same panel group, so the engine
                // receives each group once.
                var merged = new List<PanelGroupInputXY>();
                // Every outline group is taken as is. These groups carry synthesized coordinates
                // from the drawing geometry.
                foreach (var g in outlineInputs)
                {
                    merged.Add(g);
                }
                foreach (var g in perPanelInputs)
                {
                    // Groups are matched by GroupId. For example, with outline groups 1 and 2 and
                    // per-panel groups 1, 2 and 3, only per-panel group 3 is added.
                    if (!outlineInputs.Any(o => o.GroupId == g.GroupId))
                        merged.Add(g);
                }
                panelGroupInputs = merged;
            }
            else if (outlineInputs.Count > 0)
            {
                // Reached when there are no per-panel groups at all but outline groups exist.
                panelGroupInputs = outlineInputs;
            }
            else
            {
                // Last fallback. This list may be empty, which the check below reports without
                // stopping the command.
                panelGroupInputs = perPanelInputs;
            }

            // An empty list is not fatal yet. String summaries built from cable polylines can
            // still feed the engine, and the real stop for having neither source comes later.
            if (panelGroupInputs.Count == 0)
            {
                mWriter.WriteMessage(
                    "\nLEAFCOMBINERAUTO: No solved panel groups found. Trying visible string cable polylines as the placement source.");
            }

            progress.SetDetail($"{panelGroupInputs.Count} panel groups ready for optimization.");
            // The block below only writes diagnostic counts to the command line. It changes no
            // inputs.
            progress.Tick(1);
            {
                // Counts over the chosen inputs: all panels, those with a string number, those
                // already tied to an L2, and those with a non-zero center.
                int dbgTotalPanels = 0, dbgStrNum = 0, dbgL2Num = 0, dbgCoordsNonzero = 0;
                foreach (var pg in panelGroupInputs)
                {
                    if (pg?.Panels == null) continue;
                    foreach (var p in pg.Panels)
                    {
                        if (p == null) continue;
                        dbgTotalPanels++;
                        if (p.StringNumber > 0) dbgStrNum++;
                        if (p.L2Number > 0) dbgL2Num++;
                        if (p.Center.X != 0 || p.Center.Y != 0) dbgCoordsNonzero++;
                    }
                }
                mWriter.WriteMessage(
                    $"\nLEAFCOMBINERAUTO DEBUG: {panelGroupInputs.Count} groups, {dbgTotalPanels} panels total");
                mWriter.WriteMessage(
                    $"\n  StringNumber>0: {dbgStrNum}, L2Number>0: {dbgL2Num}, coords non-zero: {dbgCoordsNonzero}");
                // Same counts over the per-panel inputs, so they can be compared with the chosen
                // list when the hybrid or outline path was taken.
                int pp1Panels = 0, pp1Str = 0, pp1L2 = 0, pp1Coords = 0;
                foreach (var pg in perPanelInputs)
                {
                    if (pg?.Panels == null) continue;
                    foreach (var p in pg.Panels)
                    {
                        if (p == null) continue;
                        pp1Panels++;
                        if (p.StringNumber > 0) pp1Str++;
                        if (p.L2Number > 0) pp1L2++;
                        if (p.Center.X != 0 || p.Center.Y != 0) pp1Coords++;
                    }
                }
                mWriter.WriteMessage(
                    $"\n  perPanelInputs: {perPanelInputs.Count} groups, {pp1Panels} panels, StringNumber>0: {pp1Str}, L2>0: {pp1L2}, coords: {pp1Coords}");
                // Outline groups are only counted by panel total, because their panels are corners
                // synthesized from geometry.
                int outlinePanels = 0;
                foreach (var pg in outlineInputs)
                {
                    if (pg?.Panels != null) outlinePanels += pg.Panels.Count;
                }
                mWriter.WriteMessage(
                    $"\n  outlineInputs: {outlineInputs.Count} groups, {outlinePanels} panels (synthesized corners)");
                if (buildReasons != null && buildReasons.Count > 0)
                {
                    mWriter.WriteMessage(
                        $"\n  buildReasons ({buildReasons.Count}):");
                    foreach (var r in buildReasons)
                        mWriter.WriteMessage("\n    " + r);
                }
                // Diagnostic: dump raw matrixJson structure for the first panel group
                if (pgList != null && pgList.Count > 0)
                {
                    // Only the first panel group's raw matrixJson is dumped. It counts cells with
                    // Code 1, a positive Seq, a positive InverterId and a positive
                    // StringInputNumber.
                    var dbgPg = pgList[0];
                    if (dbgPg?.matrixJson != null)
                    {
                        var dbgMj = dbgPg.matrixJson;
                        string seqStr = dbgMj.Sequences != null ? string.Join(",", dbgMj.Sequences) : "null";
                        int rawTotalPanels = 0, rawCode1 = 0, rawSeqPos = 0, rawInv = 0, rawStr = 0;
                        if (dbgMj.Rows != null)
                        {
                            foreach (var row in dbgMj.Rows)
                            {
                                if (row?.Panels == null) continue;
                                foreach (var panel in row.Panels)
                                {
                                    if (panel == null) continue;
                                    rawTotalPanels++;
                                    if (panel.Code == 1)    rawCode1++;
                                    if (panel.Seq > 0)       rawSeqPos++;
                                    if (panel.InverterId > 0) rawInv++;
                                    if (panel.StringInputNumber > 0) rawStr++;
                                }
                            }
                        }
                        mWriter.WriteMessage(
                            $"\n  RAW matrixJson[0]: rows={dbgMj.Rows?.Count}, Sequences=[{seqStr}]");
                        mWriter.WriteMessage(
                            $"\n    cells={rawTotalPanels}, Code=1: {rawCode1}, Seq>0: {rawSeqPos}, InverterId>0: {rawInv}, StringInputNumber>0: {rawStr}");
                    }
                }
            }

            // 2. Build engine inputs.
            var l2Snapshots = new List<L2Snapshot>();
            // Each registered L2 becomes a snapshot of its number, its insertion point in XY and
            // its handle. The engine receives these snapshots instead of the live collector
            // objects.
            foreach (var l2 in App.gL2CollectorList)
            {
                l2Snapshots.Add(new L2Snapshot(
                    l2.mNumber,
                    new XY(l2.mInsertPt.X, l2.mInsertPt.Y),
                    l2.mHandle));
            }

            // Each panel with a string number but no L2 gets the L2 nearest its center, by squared
            // distance. For example, a panel at (10,0) with L2 #1 at (0,0) and L2 #2 at (30,0)
            // gives 100 against 400, so it gets L2 #1. The strict less-than keeps the earlier
            // snapshot on a tie. Panels are changed in place.
            if (l2Snapshots.Count > 0)
            {
                int panelsBeforeAssign = 0, panelsAssigned = 0;
                foreach (var pg in panelGroupInputs)
                {
                    if (pg?.Panels == null) continue;
                    foreach (var panel in pg.Panels)
                    {
                        if (panel == null) continue;
                        if (panel.StringNumber > 0 && panel.L2Number <= 0)
                        {
                            panelsBeforeAssign++;
                            double bestDistSq = double.MaxValue;
                            // Starts from the first snapshot. Any finite distance beats MaxValue,
                            // so the loop replaces this with the nearest L2.
                            int bestL2 = l2Snapshots[0].Number;
                            foreach (var l2 in l2Snapshots)
                            {
                                double dx = panel.Center.X - l2.InsertPt.X;
                                double dy = panel.Center.Y - l2.InsertPt.Y;
                                double dSq = dx * dx + dy * dy;
                                if (dSq < bestDistSq) { bestDistSq = dSq; bestL2 = l2.Number; }
                            }
                            panel.L2Number = bestL2;
                            panelsAssigned++;
                        }
                    }
                }
                // Both counters rise together, so this message appears whenever at least one panel
                // was given an L2 here.
                if (panelsAssigned > 0)
                {
                    mWriter.WriteMessage(
                        $"\nLEAFCOMBINERAUTO: Auto-assigned {panelsAssigned} panel(s) to nearest L2 by proximity.");
                }
            }

            // Null when the drawing has no LEAF-TRENCH polyline. It is passed to the request as
            // the alignment line either way.
            IReadOnlyList<XY> alignment = ReadOptionalTrenchPolyline();
            if (alignment != null)
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: Using user-drawn LEAF-TRENCH polyline as alignment line (" + alignment.Count + " vertices).");
            // Road and access lines let the engine prefer road-side placement. The count check
            // relies on a non-null list.
            IReadOnlyList<IReadOnlyList<XY>> accessRoadLines = ReadAccessRoadLinesForPlacement();
            if (accessRoadLines.Count > 0)
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: Using " + accessRoadLines.Count + " road/access line(s) to prefer road-side combiner placement.");
            // Tracker or rack row axes, used for row-end placement. Same handling as the road
            // lines.
            List<TrackerRowInputXY> trackerRows = ReadTrackerRowsForPlacement();
            if (trackerRows.Count > 0)
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: Using " + trackerRows.Count + " tracker/rack row axis(es) for row-end combiner placement.");

            // Default options that the lines below adjust. These cover SolarEdge, cloud routing,
            // the L1-per-L2 limit and the strings-per-combiner target.
            var options = CombinerPlacementOptions.CreateDefault();

            // Flag SolarEdge topology when any L2 inverter is a SolarEdge unit.
            options.IsSolarEdge = l2Snapshots.Any(l2 => IsInverterSolarEdge(l2.Number));

            // When SolarEdge, set the module Pmax used for planning.
            if (options.IsSolarEdge)
            {
                // Only set for SolarEdge topology. It is the module Pmax the planner works from.
                options.PanelPmaxW = ResolveModulePmaxWForCombinerPlanning();

                // Also set SolarEdgeBusVoltageV from the assigned optimizer
                try
                {
                    // The bus voltage comes from the optimizer model in settings, and only when
                    // its output voltage is positive. A lookup failure is swallowed and leaves the
                    // default bus voltage in place.
                    string optModel = ObteVio.Properties.Settings.Default.OptimizerModel;
                    if (!string.IsNullOrEmpty(optModel))
                    {
                        var optimizer = DBUtils.GetOptimizerFromDB(optModel);
                        if (optimizer != null && optimizer.OutputVoltage > 0)
                            options.SolarEdgeBusVoltageV = optimizer.OutputVoltage;
                    }
                }
                catch { }
            }

            // Read once from the environment. The same flag later decides whether routing is drawn
            // from cloud results or done by the local cabling step.
            bool routeHomerunsInCloud = CloudCombinerPlacementClient.IsEnabledFromEnvironment();
            options.RouteHomerunsInCloud = routeHomerunsInCloud;

            // Max L1 combiners per L2 central inverter
            if (ObteVio.Properties.Settings.Default.L1CollectorsPerL2 > 0)
                options.MaxL1PerL2 = ObteVio.Properties.Settings.Default.L1CollectorsPerL2;

            // When stored sizing defaults refuse to load, the refusal text becomes both the
            // summary and the detail, and the command stops before anything is placed.
            var sizingCtx = CableSizingStoredDefaults.Create();
            if (sizingCtx.Refusal != null)
            {
                mWriter.WriteMessage("\n" + sizingCtx.Refusal);
                return result.Fail(sizingCtx.Refusal, sizingCtx.Refusal, "BranchOptions")
                    .AddCount("combiners", 0);
            }
            // The engine uses this provider to size wires while estimating voltage drops during
            // placement.
            var wireGaugeProvider = new ObteVio.CableSizing.ProjectCableSizingService(sizingCtx.Defaults);
            List<ObteVio.CombinerPlacement.StringSummary> buildStringSummaries = null;
            Dictionary<int, Cable> stringToCableMap = null;
            try
            {
                // Builds string summaries from visible cable polylines and an out map from string
                // number to cable. The map is used later when strings are associated with placed
                // combiners. A failure is only logged, so placement can go on with panel groups
                // alone.
                buildStringSummaries = BuildStringSummariesFromCables(l2Snapshots, out stringToCableMap);
                if (buildStringSummaries.Count > 0)
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO: Built " + buildStringSummaries.Count + " string(s) from cable polylines.");
            }
            catch (System.Exception ex)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: cable-based string build failed: " + ex.Message);
            }

            // The command stops only when both sources are empty: no panel groups and no
            // cable-built strings.
            if (panelGroupInputs.Count == 0)
            {
                if (buildStringSummaries == null || buildStringSummaries.Count == 0)
                {
                    return result
                        .Fail(
                            "0 combiners. No solved panel groups or string cables found.",
                            "LEAFCOMBINERAUTO could not find solved panel-group matrix data or visible string cable polylines to use as L1 combiner inputs.",
                            "Solve")
                        .AddCount("combiners", 0)
                        .AddCount("panel_groups", 0)
                        .AddCount("strings", 0)
                        .AddCount("l2_inverters", l2Snapshots.Count);
                }
            }

            // Counts strings from panel groups and cable summaries together. A zero count skips
            // the prompt and keeps the default input target.
            int stringCount = CountPlacementStrings(panelGroupInputs, buildStringSummaries);
            if (stringCount > 0)
            {
                progress.SetPhase("Step 2 of 5: Choosing combiner input plan", 0);
                progress.SetDetail(stringCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " strings detected. Waiting for source-strings-per-L1-combiner selection.");
                // The return value acts as a signal. -1 means hardware settings changed, 0 or
                // below means cancel, and a positive value is the source-strings-per-combiner
                // target.
                int sourceStringsPerCombiner = PromptForCombinerInputTarget(stringCount, l2Snapshots);
                if (sourceStringsPerCombiner == -1)
                {
                    // The existing strings no longer match the new string length, so the run stops
                    // and asks for a re-solve first.
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO: hardware settings changed; re-solve strings before combiner placement.");
                    return result
                        .Fail(
                            "0 combiners. Hardware settings changed.",
                            "String length was changed in the combiner input planner. Remove/re-solve the existing strings so the drawing matches the new string length, then rerun LEAFCOMBINERAUTO.",
                            "Solve")
                        .AddCount("combiners", 0)
                        .AddCount("strings", stringCount)
                        .AddCount("l2_inverters", l2Snapshots.Count);
                }
                // Any other non-positive value is treated as a cancel at the prompt, before
                // anything is computed.
                if (sourceStringsPerCombiner <= 0)
                {
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO canceled before combiner placement.");
                    return result
                        .Fail(
                            "LEAFCOMBINERAUTO canceled before placement.",
                            "Canceled while selecting the source-strings-per-L1-combiner target.",
                            "LEAFCOMBINERAUTO")
                        .AddCount("combiners", 0)
                        .AddCount("strings", stringCount)
                        .AddCount("l2_inverters", l2Snapshots.Count);
                }
                // Writes the chosen target into options, scaled against the total string count,
                // before the request is built.
                ApplyCombinerInputTargetToOptions(options, sourceStringsPerCombiner, stringCount);
            }

            // Packs every input gathered above. PreBuiltStrings may be null when the cable build
            // failed or was skipped.
            var request = new CombinerPlacementRequest
            {
                PanelGroups  = panelGroupInputs,
                L2Inverters  = l2Snapshots,
                AlignmentLine = alignment,
                AccessRoadLines = accessRoadLines,
                TrackerRows = trackerRows,
                Options      = options,
                WireGaugeProvider = wireGaugeProvider,
                // Pass pre-built strings from cable data if available
                PreBuiltStrings = buildStringSummaries
            };

            // Dump the planning inputs for replay experiments
            string placementDumpPath = TryDumpPlacementInput(request);

            // 3. Run the engine.
            CombinerPlacementResult engineResult;
            // Stays false unless the cloud path returns a result. Together with the cloud option
            // it later decides how homeruns are routed.
            bool placementUsedCloud = false;
            try
            {
                progress.SetPhase("Step 3 of 5: Optimizing combiner placement", 0);
                progress.SetDetail(routeHomerunsInCloud
                    ? "Running cloud combiner placement solver."
                    : "Running combiner placement engine.");
                // A null return means the cloud path produced no placement, and the local engine
                // then runs on the same request. The outcome object is passed along with the
                // request and dump path.
                engineResult = TryPlaceWithCloudCombiner(request, placementDumpPath, result);
                placementUsedCloud = engineResult != null;
                if (engineResult == null)
                    engineResult = CombinerPlacementEngine.Place(request);

                // Checked after optimization and before any block exists, so a cancel here needs
                // no cleanup.
                if (progress.CancelRequested)
                {
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO canceled by user before any combiner blocks were emitted.");
                    return result
                        .Fail(
                            "LEAFCOMBINERAUTO canceled by user.",
                            "Canceled after optimization and before any combiner blocks were emitted.",
                            null)
                        .AddCount("combiners", 0)
                        .AddCount("panel_groups", panelGroupInputs.Count)
                        .AddCount("l2_inverters", l2Snapshots.Count);
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from either solver ends the command with its full text as the
                // detail. No drawing changes have been made at this point.
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: engine raised an exception: " + ex.Message);
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: failed. 0 combiners placed; the placement engine stopped with the error above.");
                Telemetry.TrackException(ex, GetType().Name + ".EnginePlace");
                return result
                    .Fail(
                        "0 combiners. Combiner placement engine failed.",
                        ex.ToString(),
                        "LEAFCOMBINERAUTO")
                    .AddCount("combiners", 0)
                    .AddCount("panel_groups", panelGroupInputs.Count)
                    .AddCount("l2_inverters", l2Snapshots.Count);
            }

            // Every engine warning is echoed to the command line and copied into the outcome.
            if (engineResult.Warnings != null)
            {
                foreach (var w in engineResult.Warnings)
                {
                    mWriter.WriteMessage("\n  " + w);
                    result.AddWarning(w);
                }
                // The engine's CRITICAL warnings are placement estimates; the
                // drawn result is reported after cable sizing.
                if (engineResult.Warnings.Any(w => w != null && w.StartsWith("CRITICAL combiner", StringComparison.Ordinal)))
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO: the voltage drops above are placement estimates; cables are sized next and the last line reports the drawn result.");
            }

            // An empty or null combiner list fails the command. The warnings already echoed
            // explain the skipped inputs.
            if (engineResult.Combiners == null || engineResult.Combiners.Count == 0)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: No combiners produced. See warnings above.");
                return result
                    .Fail(
                        "0 combiners produced.",
                        "Combiner placement ran but produced no L1 combiner candidates. See warnings for skipped inputs.",
                        "LEAFCOMBINERAUTO")
                    .AddCount("combiners", 0)
                    .AddCount("panel_groups", panelGroupInputs.Count)
                    .AddCount("l2_inverters", l2Snapshots.Count);
            }

            // Insert each placed combiner block and collect the inserted
            // object IDs so persistence can stamp the physical blocks.
            int placed = 0;
            // Counters for the summary and outcome. placed and failed always add up to the
            // combiners handled before the loop ends.
            int failed = 0;
            int stringsAssociated = 0;
            int associationFailures = 0;
            int panelGroupsAssociated = 0;
            // Object IDs of the blocks inserted in this run. A cancel erases exactly these IDs.
            var insertedCombiners = new List<ObjectId>();
            // Maps each L1 number to the inserted block's Inverter. String association only links
            // strings to combiners found in this map. A repeated L1 number keeps the last block.
            var insertedByL1Number = new Dictionary<int, Inverter>();
            // Insertion and the persistence steps run while the document lock is held. It is
            // released before the output dump and cabling.
            using (mDoc.LockDocument())
            {
                try
                {
                    // One inserter is shared by every combiner in the loop below.
                    var inserter = new StringHomeRunCmd(false);
                    progress.SetPhase("Step 4 of 5: Inserting combiner blocks", engineResult.Combiners.Count);
                    progress.SetDetail("0 of " + engineResult.Combiners.Count + " combiner blocks inserted.");
                    foreach (var c in engineResult.Combiners)
                    {
                        // A cancel in the middle of the loop erases every block inserted so far in
                        // this run before returning, so no partial set of combiners is left
                        // behind.
                        if (progress.CancelRequested)
                        {
                            EraseInsertedObjects(insertedCombiners);
                            mWriter.WriteMessage("\nLEAFCOMBINERAUTO canceled by user. Inserted draft combiner blocks were cleaned up.");
                            return result
                                .Fail(
                                    "LEAFCOMBINERAUTO canceled by user.",
                                    "Inserted draft combiner blocks from this run were erased.",
                                    null)
                                .AddCount("combiners", 0)
                                .AddCount("computed_combiners", engineResult.Combiners.Count)
                                .AddCount("l2_inverters", l2Snapshots.Count);
                        }
                        try
                        {
                            // The L1 number, formatted with the invariant culture, names the
                            // block. The engine's XY location is placed at elevation 0.
                            var ret = inserter.PlaceNewInverterBlock(
                                c.L1Number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                true,
                                new Point3d(c.Location.X, c.Location.Y, 0),
                                false, // do not force a further serpentine stagger from here
                                false,
                                'A');
                            // Counted as placed only when a block object came back with a non-null
                            // ID. Anything else counts as a failure and the loop moves on.
                            if (ret != null && !ret.mId.IsNull)
                            {
                                ++placed;
                                insertedCombiners.Add(ret.mId);
                                insertedByL1Number[c.L1Number] = ret;
                            }
                            else
                            {
                                ++failed;
                                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: failed to insert combiner #" +
                                    c.L1Number + ": PlaceNewInverterBlock returned no object.");
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // An exception from one insertion counts as a failure for that
                            // combiner only, and the loop continues with the next one.
                            ++failed;
                            mWriter.WriteMessage("\nLEAFCOMBINERAUTO: failed to insert combiner #" +
                                c.L1Number + ": " + ex.Message);
                        }
                        // The detail shows placed blocks out of the total, while the tick moves
                        // once per combiner whether it succeeded or not.
                        progress.SetDetail(placed + " of " + engineResult.Combiners.Count + " combiner blocks inserted.");
                        progress.Tick(1);
                    }
                }
                catch (System.Exception ex)
                {
                    // Reached only on an error outside the per-combiner try. It reports zero
                    // inserted combiners and keeps the computed count for reference.
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO: block insertion fatal error: " + ex.Message);
                    Telemetry.TrackException(ex, GetType().Name + ".InsertBlocks");
                    return result
                        .Fail(
                            "0 combiners inserted. Block insertion failed.",
                            ex.ToString(),
                            "LEAFCOMBINERAUTO")
                        .AddCount("combiners", 0)
                        .AddCount("computed_combiners", engineResult.Combiners.Count)
                        .AddCount("l2_inverters", l2Snapshots.Count);
                }

                // A cancel that arrives after the last insertion still erases this run's blocks,
                // before anything is persisted.
                if (progress.CancelRequested)
                {
                    EraseInsertedObjects(insertedCombiners);
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO canceled by user. Inserted draft combiner blocks were cleaned up.");
                    return result
                        .Fail(
                            "LEAFCOMBINERAUTO canceled by user.",
                            "Inserted draft combiner blocks from this run were erased.",
                            null)
                        .AddCount("combiners", 0)
                        .AddCount("computed_combiners", engineResult.Combiners.Count)
                        .AddCount("l2_inverters", l2Snapshots.Count);
                }

                // Two ticks follow, one for each persistence step.
                progress.SetPhase("Step 5 of 5: Persisting combiner associations", 2);
                progress.SetDetail("Saving L1/L2 assignments to drawing properties.");

                // 4. Persist L1ToL2Assignments to DrawingProperties (merge with existing assignments).
                try
                {
                    // New assignments are merged into the stored map. Keys from this run overwrite
                    // older ones and other keys stay. For example, stored {1:1, 5:2} merged with
                    // engine {1:2, 2:2} gives {1:2, 2:2, 5:2}.
                    var drawingProps = new DrawingProperties();
                    var existing = drawingProps.Default.L1ToL2Assignments
                        ?? new Dictionary<int, int>();
                    foreach (var kvp in engineResult.L1ToL2Assignments)
                    {
                        existing[kvp.Key] = kvp.Value;
                    }
                    drawingProps.Default.L1ToL2Assignments = existing;

                    // Input assignments are only seeded when the L2 MPPT count setting is
                    // positive. Seeding uses the whole merged map, but only L1 numbers from this
                    // run are written, so stored inputs for other combiners stay as they were.
                    int perInv = ObteVio.Properties.Settings.Default.L2NumMppt;
                    if (perInv > 0)
                    {
                        var inputAssignments = drawingProps.Default.L1ToL2InputAssignments
                            ?? new Dictionary<int, int>();
                        foreach (var kvp in MpptBalanceAnalyzer.SeedDefaultL1ToL2InputAssignments(existing, perInv))
                        {
                            if (engineResult.L1ToL2Assignments.ContainsKey(kvp.Key))
                                inputAssignments[kvp.Key] = kvp.Value;
                        }
                        drawingProps.Default.L1ToL2InputAssignments = inputAssignments;
                    }

                    // A failure anywhere in this step becomes a warning, and the blocks already
                    // inserted stay in the drawing.
                    drawingProps.Save();
                    progress.Tick(1);
                }
                catch (System.Exception ex)
                {
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO" +
                        ": failed to persist L1ToL2 assignments: " + ex.Message);
                    Telemetry.TrackException(ex, GetType().Name + ".PersistAssignments");
                    result.AddWarning("Failed to persist L1ToL2 assignments: " + ex.Message);
                }

                // 5. Persist the string-to-combiner association.
                progress.SetDetail("Assigning served strings to placed L1 combiners.");
                try
                {
                    // Uses the string-to-cable map and the inserted blocks. Strings whose cable is
                    // missing are counted as skipped, and failed writes are counted as failures.
                    // Both become warnings.
                    var pgResults = PersistStringAssociations(engineResult, stringToCableMap, insertedByL1Number);
                    stringsAssociated = pgResults.StringsAssigned;
                    associationFailures = pgResults.Failures;
                    panelGroupsAssociated = pgResults.PanelGroupsUpdated;
                    if (pgResults.Skipped > 0)
                        result.AddWarning(pgResults.Skipped + " string(s) were not associated because their source cable was unavailable.");
                    if (associationFailures > 0)
                        result.AddWarning(associationFailures + " string association write(s) failed. See command line for details.");
                    progress.Tick(1);
                }
                catch (System.Exception ex)
                {
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO" +
                        ": failed to persist string-to-combiner associations: " + ex.Message);
                    Telemetry.TrackException(ex, GetType().Name + ".PersistStringAssociations");
                    result.AddWarning("Failed to persist string-to-combiner associations: " + ex.Message);
                }
            }

            // Dump the placement results for replay experiments
            TryDumpPlacementOutput(request, engineResult, placed, failed,
                stringsAssociated, associationFailures, panelGroupsAssociated);

            // Sums InputCountUsed over every computed combiner, inserted or not. For example,
            // combiners using 8, 8 and 6 inputs give 22.
            int totalStringsAssigned = 0;
            for (int ci = 0; ci < engineResult.Combiners.Count; ci++)
                totalStringsAssigned += engineResult.Combiners[ci].InputCountUsed;
            // Counts the distinct L2 numbers among the engine's assignments for this run.
            int uniqueL2 = engineResult.L1ToL2Assignments.Values.Distinct().Count();
            // Success-path counts. Here combiners is the inserted count, and computed_combiners is
            // what the engine produced.
            result
                .AddCount("combiners", placed)
                .AddCount("computed_combiners", engineResult.Combiners.Count)
                .AddCount("failed_combiners", failed)
                .AddCount("strings", totalStringsAssigned)
                .AddCount("strings_associated", stringsAssociated)
                .AddCount("string_association_failures", associationFailures)
                .AddCount("panel_groups_updated", panelGroupsAssociated)
                .AddCount("l2_inverters", uniqueL2)
                .AddCount("panel_groups", panelGroupInputs.Count);
            var humanSummary =
                "LEAFCOMBINERAUTO computed " + engineResult.Combiners.Count + " L1 combiner(s), inserted " + placed + ", " +
                "assigned them across " + uniqueL2 + " L2 inverter(s), and associated " + stringsAssociated +
                " of " + totalStringsAssigned + " string(s).";
            // With no block inserted, the command fails even though the persistence steps above
            // have already run.
            if (placed == 0)
            {
                return result.Fail(
                    "0 combiners inserted. Block insertion failed.",
                    humanSummary + " " + failed + " block insertion(s) failed; see AutoCAD command line for details.",
                    "LEAFCOMBINERAUTO");
            }
            mWriter.WriteMessage("\n\nLEAFCOMBINERAUTO: placed " + placed + " of " +
                engineResult.Combiners.Count + " combiner(s) for " + totalStringsAssigned +
                " strings across " + uniqueL2 + " L2 inverter(s). Associated " + stringsAssociated + " string(s) to L1 combiner blocks.");
            if (failed > 0)
            {
                mWriter.WriteMessage(
                    "\n  " + failed + " block insertion(s) failed - see messages above.");
            }
            // Per-combiner electrical report: string count, SKU headroom and
            // each hop's voltage drop.
            for (int i = 0; i < engineResult.Combiners.Count; i++)
            {
                var b = engineResult.Combiners[i];
                // Each hop shows n/a when the engine left its voltage-drop result null, and
                // otherwise a percentage with two decimals.
                string sPct = b.StringSideVdrop == null ? "n/a" : b.StringSideVdrop.Result.ToString("F2", CultureInfo.InvariantCulture) + "%";
                string tPct = b.TrunkVdrop == null ? "n/a" : b.TrunkVdrop.Result.ToString("F2", CultureInfo.InvariantCulture) + "%";
                mWriter.WriteMessage(
                    "\n  CB " + b.L1Number +
                    " (" + b.InputCountUsed + " inputs / SKU " + b.InputCountSku +
                    ", L2 " + b.ParentL2Number + ", snap " + b.Snap + ")" +
                    " - string Vdrop " + sPct + ", trunk Vdrop " + tPct);
            }

            // The progress display is closed before cabling is routed.
            progress.Dispose();

            // Cloud routes are drawn only when the cloud result was used and the option asked for
            // cloud homeruns. Otherwise the local cabling step runs. Either call returns whether
            // routing completed.
            bool routedCloudAssociations = placementUsedCloud && request.Options != null && request.Options.RouteHomerunsInCloud;
            bool cablingRouted = routedCloudAssociations
                ? DrawCloudHomerunRoutes(result, engineResult, stringToCableMap, insertedByL1Number)
                : TryRouteCablingAfterCombinerPlacement(result);

            // Evaluate the drawn result when available: a combiner can pass
            // the placement estimate and still exceed 3% once its cable is
            // drawn. The command must not report success while a group
            // draws above the limit.
            var overHard = VdropValidator.OverHardLimit(engineResult.Combiners);
            // Starts from the engine's estimated drops. These are replaced below when drawn values
            // were recorded during this run.
            int vdropWarnings = overHard.Count;
            string vdropLine = VdropValidator.FormatOverLimitLine(overHard);
            string uncheckedLine = null;
            // Drawn drops take priority. The over-limit list and count come from them, and
            // combiners with no drawn check go to a separate unchecked line. The within-limit line
            // is written only when nothing is over the limit and nothing is unchecked.
            if (_drawnCombinerVdrop != null && _drawnCombinerVdrop.Count > 0)
            {
                var drawnOverHard = VdropValidator.DrawnOverHardLimit(_drawnCombinerVdrop);
                var drawnUnchecked = VdropValidator.DrawnUnchecked(_drawnCombinerVdrop);
                vdropWarnings = drawnOverHard.Count;
                vdropLine = VdropValidator.FormatOverLimitLine(drawnOverHard);
                if (drawnUnchecked.Count > 0)
                    uncheckedLine = VdropValidator.FormatUncheckedLine(drawnUnchecked);
                else if (vdropWarnings == 0)
                    mWriter.WriteMessage("\n" + VdropValidator.FormatWithinLimitLine(_drawnCombinerVdrop));
            }
            if (vdropWarnings > 0 || uncheckedLine != null)
            {
                if (vdropWarnings > 0)
                    mWriter.WriteMessage("\n" + vdropLine);
                if (uncheckedLine != null)
                    mWriter.WriteMessage("\n" + uncheckedLine);
                // With every combiner inserted, any over-limit or unchecked result makes the
                // outcome partial instead of success. When some insertions failed, control falls
                // through to the final partial return.
                if (placed == engineResult.Combiners.Count && failed == 0)
                {
                    // Joins the over-limit and unchecked lines when both exist, and otherwise uses
                    // whichever one is present.
                    string cabGap = vdropWarnings > 0 && uncheckedLine != null
                        ? vdropLine + " " + uncheckedLine
                        : vdropWarnings > 0 ? vdropLine : uncheckedLine;
                    return result.MarkPartial(
                        vdropWarnings > 0
                            ? "Auto-placed " + placed + " L1 combiners; " + vdropWarnings + " over the 3% voltage-drop limit."
                            : "Auto-placed " + placed + " L1 combiners; voltage drop could not be checked on every combiner.",
                        humanSummary + " " + cabGap,
                        null);
                }
            }

            // Reached with every block inserted and no voltage-drop problem. The outcome then
            // depends on whether cabling was routed.
            if (placed == engineResult.Combiners.Count && failed == 0)
            {
                // On the cloud path local HomerunsAuto is skipped. The cloud routing result alone
                // decides between success and partial.
                if (routedCloudAssociations)
                {
                    string gap = humanSummary + " Cloud associations were drawn with string-to-L1 legs and trunk-router L1-to-L2 feeder geometry; local HomerunsAuto was skipped.";
                    if (cablingRouted)
                        return result.Succeed("Auto-placed " + placed + " L1 combiners; homerun routing delegated to cloud.", gap);
                    return result.MarkPartial("Auto-placed " + placed + " L1 combiners; cloud homerun routing needs review.", gap);
                }
                if (cablingRouted)
                    return result.Succeed("Auto-placed " + placed + " L1 combiners and routed DC cabling.", humanSummary);
                return result.MarkPartial("Auto-placed " + placed + " L1 combiners; automatic cabling needs review.", humanSummary);
            }

            // Some insertions failed, so the outcome is partial and reports inserted against
            // computed counts.
            return result.MarkPartial(
                "Auto-placed " + placed + " of " + engineResult.Combiners.Count + " L1 combiners.",
                humanSummary + " " + failed + " block insertion(s) failed.");
            }
        }

    }
}
