/*
 * Runs the LEAFCOMBINERAUTO command from start to finish. It checks that L1/L2 collector mode is
 * on and that L2 inverters exist, adopting fixed central inverter blocks if none are registered.
 * It then reads panel-group and string-cable inputs, plus optional trench, road and tracker-row
 * geometry. It builds one CombinerPlacementRequest and solves it in the cloud when that planner is
 * enabled and returns a result, or with the local CombinerPlacementEngine otherwise. Inside a
 * document lock it inserts one L1 block per computed combiner, merges the L1-to-L2 map into
 * drawing properties and links string cables to the new blocks. Finally it routes cabling and
 * reports voltage drop and a Succeed, Partial or Fail outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ObteVio.CableSizing;
using ObteVio.CombinerPlacement;
using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// LEAFCOMBINERAUTO command for the "Auto-Place Combiners" workflow.
    ///
    /// Reads all solved panel groups from the drawing (these carry per-panel string
    /// and L2 assignments), spec panel-bbox centers, and L2 inverter snapshots, then
    /// delegates computation to <see cref="ObteVio.CombinerPlacement.CombinerPlacementEngine"/>.
    /// The command persists L1↔L2 assignments via <see cref="DrawingProperties.L1ToL2Assignments"/>,
    /// inserts L1 combiners through the in-process block command flow, and associates each
    /// string's NN_LEAF-CABLE source polyline with its new combiner block.
    /// </summary>
    public partial class CombinerAutoCmd : AcadCommandBase
    {
        /// <summary>
        /// Every early exit returns the same CommandOutcome, marked Fail and carrying a combiners
        /// count of 0. The other exits are Succeed or MarkPartial, depending on insertion failures,
        /// cabling routing and voltage-drop checks.
        /// </summary>
        public CommandOutcome Run()
        {
            // Cleared first so that the drawn voltage-drop check at the end only sees figures
            // produced during this run, never those left over from an earlier run.
            _drawnCombinerVdrop = null;
            // The outcome is started before any checks so that every Fail path below can add
            // counts and a hint to the same object.
            CommandOutcome outcome = CommandOutcome.Start("LEAFCOMBINERAUTO");
            // The progress session is disposed explicitly just before cabling routing, so the
            // routing step runs after this dialog has been closed.
            using (ProgressSession progress = new ProgressSession(
                "LEAFCOMBINERAUTO",
                "LEAFCOMBINERAUTO - optimizing combiners",
                true,
                ProgressRenderTarget.BranchDialog))
            {
            // Step 1 is given a single tick, which is consumed once both prerequisite checks have
            // passed.
            progress.SetPhase("Step 1 of 5: Checking L1/L2 prerequisites", 1);
            // ── 1) Pre-flight: must be in L1/L2 mode with at least one L2 present ─────
            if (!Properties.Settings.Default.UseL2Collectors)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: L1/L2 collector mode is not enabled. Enable 'Use L2 Collectors' in Branch Options before running this command.");
                // Returning before any drawing read means nothing is changed in the drawing when
                // collector mode is off.
                return outcome
                    .Fail(
                        "0 combiners. UseL2Collectors must be enabled in Branch Options first.",
                        "LEAFCOMBINERAUTO only runs in L1/L2 collector mode. Enable Use L2 Collectors, place L2 central inverters, then rerun LEAFCOMBINERAUTO.",
                        "BranchOptions")
                    .AddCount("combiners", 0);
            }

            // Refresh the known inverters before the collector list is read.
            try { App.gDocumentEventHandler?.GetAllInverters(mDoc); } catch { }

            // ── 1b) Adopt unregistered central-inverter blocks ────────────────────
            // When no L2 inverter is registered, scan the drawing for fixed central
            // inverter blocks and register them as L2 collectors.
            if (App.gL2CollectorList == null || App.gL2CollectorList.Count == 0)
            {
                // Adoption errors are only reported as a warning; the recheck just below decides
                // whether the command can continue.
                try
                {
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO: No registered L2 inverters found; scanning for fixed central inverter blocks.");
                    // Registration happens as a side effect, so the recheck below reads
                    // App.gL2CollectorList again rather than trusting the adopted count.
                    FixedL2AdoptionResult adopted = new FixedL2InverterAdoptionCmd().AdoptFixedL2Blocks();
                    if (adopted.AdoptedBlocks > 0)
                        mWriter.WriteMessage("\nLEAFCOMBINERAUTO: adopted " + adopted.AdoptedBlocks + " fixed L2 inverter block(s) before combiner placement.");
                }
                catch (System.Exception adoptEx)
                {
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO: fixed L2 block adoption failed: " + adoptEx.Message);
                    outcome.AddWarning("Fixed L2 block adoption failed: " + adoptEx.Message);
                }
            }

            // Checked a second time because adoption may have filled the list, or may have left it
            // empty or null.
            if (App.gL2CollectorList == null || App.gL2CollectorList.Count == 0)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: No L2 inverters found. Place L2 inverters first via ADDINVERTER (in L2 mode), or run LEAFADOPTL2INVERTERS for fixed central inverter blocks, then re-run.");
                return outcome
                    .Fail(
                        "0 combiners. No L2 inverters found.",
                        "LEAFCOMBINERAUTO needs at least one L2 central inverter before it can place L1 combiners. Existing central inverter blocks can be registered with LEAFADOPTL2INVERTERS.",
                        "LEAFADOPTL2INVERTERS")
                    .AddCount("combiners", 0)
                    .AddCount("l2_inverters", 0);
            }
            // Ends step 1; the steps that follow set their own phase names.
            progress.Tick();

            // ── 2) Read all solved panel groups ──────────────────────────────────────
            progress.SetPhase("Step 2 of 5: Reading panel groups");
            progress.SetDetail("Reading solved panel-group data from the drawing.");
            // Reading failures are fatal because both the per-panel inputs and the outline inputs
            // are built from this list.
            List<PanelGroupData> panelGroups;
            try
            {
                panelGroups = ReadAllPanelGroupData(readPanelCenter: true);
            }
            catch (System.Exception exPg)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: failed to read panel groups: " + exPg.Message);
                Telemetry.TrackException(exPg, "CombinerAutoCmd.ReadPanelGroups");
                // The full exception text goes into the outcome detail, while the command line
                // shows only the message.
                return outcome
                    .Fail("0 combiners. Failed to read panel groups.", exPg.ToString(), "Solve")
                    .AddCount("combiners", 0);
            }
            
            // These are per-panel inputs built from the matrix data, and buildReasons collects why
            // groups or panels were left out; it is printed in the debug block below.
            var perPanelInputsDiag = BuildPanelGroupInputsWithDiagnostics(panelGroups, out List<string> buildReasons);
            
            List<PanelGroupInputXY> outlineInputs;
            // The outline-based build resolves coordinates from drawing objects, so it needs an
            // open transaction, which is committed once the inputs are built.
            using (Autodesk.AutoCAD.DatabaseServices.Transaction txCoords = mDb.TransactionManager.StartTransaction())
            {
                outlineInputs = BuildPanelGroupInputsWithCoordResolution(panelGroups, mDb, txCoords, out List<string> _);
                txCoords.Commit();
            }

            // The flag starts true and becomes false as soon as any per-panel center is off the
            // origin. A false value therefore means the matrix data carries real coordinates.
            bool anyCentersNonZero = true;
            foreach (var g in perPanelInputsDiag)
            {
                if (g?.Panels == null) continue;
                foreach (var p in g.Panels)
                {
                    // A panel counts as located when either coordinate is non-zero; a panel at
                    // exactly (0,0) is treated as having no position.
                    if (p != null && (p.Center.X != 0.0 || p.Center.Y != 0.0))
                    {
                        anyCentersNonZero = false;
                        break;
                    }
                }
                // Stops the outer loop too once a located panel is found, since one is enough to
                // decide.
                if (!anyCentersNonZero) break;
            }

            List<PanelGroupInputXY> panelGroupInputs;
            // If at least one per-panel center is known, the per-panel inputs are used as they are
            // and the outline inputs are ignored.
            if (!anyCentersNonZero && perPanelInputsDiag.Count > 0)
            {
                panelGroupInputs = perPanelInputsDiag;
            }
            else if (perPanelInputsDiag.Count > 0 && outlineInputs.Count > 0)
            {
                // Per-panel centers are all zero, so the outline groups supply geometry. A
                // per-panel group, still at 0,0, goes into the list only when no outline group
                // stands for the same panel group. Outline groups come first.
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: panel X/Y are zero in matrixJson, using outline geometry for the groups that have it.");
                panelGroupInputs = new List<PanelGroupInputXY>(outlineInputs);
                foreach (var pg in perPanelInputsDiag)
                    if (!outlineInputs.Any(o => o.GroupId == pg.GroupId))
                        panelGroupInputs.Add(pg);
            }
            else if (outlineInputs.Count > 0)
            {
                // Reached when there are no per-panel groups at all but outline groups exist.
                panelGroupInputs = outlineInputs;
            }
            else
            {
                // The fallback covers the case where outlineInputs is empty, so the result may be
                // an empty list.
                panelGroupInputs = perPanelInputsDiag;
            }

            // An empty list is not fatal here, because string summaries built from cable polylines
            // can still drive placement; the combined check comes after those are built.
            if (panelGroupInputs.Count == 0)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: No solved panel groups found. Trying visible string cable polylines as the placement source.");
            }
            progress.SetDetail($"{panelGroupInputs.Count} panel groups ready for optimization.");
            progress.Tick();

            {
                // This diagnostic block only writes counts to the command line and changes no
                // inputs. It compares the chosen inputs, the per-panel build and the outline
                // build.
                int dbgPanelsTotal = 0, dbgWithString = 0, dbgWithL2 = 0, dbgWithCoord = 0;
                foreach (var grp in panelGroupInputs)
                    if (grp?.Panels != null) foreach (var p in grp.Panels) if (p != null) { dbgPanelsTotal++; if (p.StringNumber > 0) dbgWithString++; if (p.L2Number > 0) dbgWithL2++; if (p.Center.X != 0 || p.Center.Y != 0) dbgWithCoord++; }
                mWriter.WriteMessage($"\nLEAFCOMBINERAUTO DEBUG: {panelGroupInputs.Count} groups, {dbgPanelsTotal} panels total");
                mWriter.WriteMessage($"\n  StringNumber>0: {dbgWithString}, L2Number>0: {dbgWithL2}, coords non-zero: {dbgWithCoord}");
                int perPanelTotal = 0, perPanelString = 0, perPanelL2 = 0, perPanelCoord = 0;
                foreach (var grp in perPanelInputsDiag)
                    if (grp?.Panels != null) foreach (var p in grp.Panels) if (p != null) { perPanelTotal++; if (p.StringNumber > 0) perPanelString++; if (p.L2Number > 0) perPanelL2++; if (p.Center.X != 0 || p.Center.Y != 0) perPanelCoord++; }
                mWriter.WriteMessage($"\n  perPanelInputs: {perPanelInputsDiag.Count} groups, {perPanelTotal} panels, StringNumber>0: {perPanelString}, L2>0: {perPanelL2}, coords: {perPanelCoord}");
                int outlinePanelsTotal = 0;
                foreach (var og in outlineInputs) if (og?.Panels != null) outlinePanelsTotal += og.Panels.Count;
                mWriter.WriteMessage($"\n  outlineInputs: {outlineInputs.Count} groups, {outlinePanelsTotal} panels (synthesized corners)");
                if (buildReasons != null && buildReasons.Count > 0)
                {
                    mWriter.WriteMessage($"\n  buildReasons ({buildReasons.Count}):");
                    foreach (string reason in buildReasons) mWriter.WriteMessage($"\n    {reason}");
                }
                if (panelGroups != null && panelGroups.Count > 0)
                {
                    PanelGroupData sampleGrp = panelGroups[0];
                    if (sampleGrp?.matrixJson != null)
                    {
                        MatrixJson m = sampleGrp.matrixJson;
                        string seqs = m.Sequences != null ? string.Join(",", m.Sequences) : "null";
                        int rawCells = 0, rawCells1 = 0, rawCellsSeq=0, rawCellsInv=0, rawCellsSni=0;
                        // Counts the raw cells of the first panel group's matrix by code,
                        // sequence, inverter id and string input number, to show where per-panel
                        // data dropped out.
                        if (m.Rows != null) foreach (var r in m.Rows) if (r?.Panels != null) foreach (var p in r.Panels) if (p != null) { rawCells++; if (p.Code==1) rawCells1++; if (p.Seq>0) rawCellsSeq++; if (p.InverterId>0) rawCellsInv++; if (p.StringInputNumber>0) rawCellsSni++; }
                        mWriter.WriteMessage($"\n  RAW matrixJson[0]: rows={m.Rows?.Count}, Sequences=[{seqs}]");
                        mWriter.WriteMessage($"\n    cells={rawCells}, Code=1: {rawCells1}, Seq>0: {rawCellsSeq}, InverterId>0: {rawCellsInv}, StringInputNumber>0: {rawCellsSni}");
                    }
                }
            }

            // ── 3) Pull current L2 snapshots ─────────────────────────────────────────
            List<L2Snapshot> l2List = new List<L2Snapshot>();
            // Each L2 collector is reduced to its number, insertion point in XY and handle. These
            // snapshots are the L2 inputs given to the engine.
            foreach (Inverter l2 in App.gL2CollectorList)
            {
                l2List.Add(new L2Snapshot(l2.mNumber,
                    new XY(l2.mInsertPt.X, l2.mInsertPt.Y),
                    l2.mHandle));
            }

            // Panels with a string but no L2 assignment go to the nearest L2.
            if (l2List.Count > 0)
            {
                // Only panels that already have a string number but no L2 number are changed here;
                // panels without a string, or with an L2 already assigned, are left alone.
                int unassignedCount = 0;
                int autoAssigned = 0;
                foreach (var g in panelGroupInputs)
                {
                    if (g?.Panels == null) continue;
                    foreach (var p in g.Panels)
                    {
                        // The check is done panel by panel, so one group may end up with panels
                        // assigned to different L2 inverters.
                        if (p == null || p.StringNumber <= 0 || p.L2Number > 0) continue;
                        unassignedCount++;
                        // Auto-assign to nearest L2 inverter
                        double bestDist = double.MaxValue;
                        // Starting from the first L2 and comparing with a strict "less than" means
                        // ties go to the L2 that appears earliest in the list.
                        int bestL2 = l2List[0].Number;
                        foreach (var l2 in l2List)
                        {
                            double ddx = p.Center.X - l2.InsertPt.X;
                            double ddy = p.Center.Y - l2.InsertPt.Y;
                            // Squared distance is enough for ranking, so no square root is taken.
                            // For example, a panel at (10,0) with L2 #1 at (0,0) and L2 #2 at
                            // (30,0) gives 100 against 400, so it goes to #1.
                            double dist = ddx * ddx + ddy * ddy;
                            if (dist < bestDist) { bestDist = dist; bestL2 = l2.Number; }
                        }
                        // The assignment changes the input objects themselves, so the engine sees
                        // it through panelGroupInputs.
                        p.L2Number = bestL2;
                        autoAssigned++;
                    }
                }
                if (autoAssigned > 0)
                    mWriter.WriteMessage($"\nLEAFCOMBINERAUTO: Auto-assigned {autoAssigned} panel(s) to nearest L2 by proximity.");
            }

            // ── 3b) Read optional user-drawn trench polyline ─────────────────────────
            var alignmentLine = ReadOptionalTrenchPolyline();
            if (alignmentLine != null)
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: Using user-drawn LEAF-TRENCH polyline as alignment line (" + alignmentLine.Count + " vertices).");
            var accessRoadLines = ReadAccessRoadLinesForPlacement();
            if (accessRoadLines.Count > 0)
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: Using " + accessRoadLines.Count + " road/access line(s) to prefer road-side combiner placement.");
            var trackerRows = ReadTrackerRowsForPlacement();
            if (trackerRows.Count > 0)
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: Using " + trackerRows.Count + " tracker/rack row axis(es) for row-end combiner placement.");

            // ── 4) Build placement request ───────────────────────────────────────────
            CombinerPlacementOptions opts = CombinerPlacementOptions.CreateDefault();
            // The SolarEdge options apply as soon as any single L2 in the drawing is a SolarEdge
            // inverter.
            opts.IsSolarEdge = l2List.Any(l2 => IsInverterSolarEdge(l2.Number));
            if (opts.IsSolarEdge)
            {
                // Module power only feeds the SolarEdge planning limits, so it is resolved only in
                // this branch.
                opts.PanelPmaxW = ResolveModulePmaxWForCombinerPlanning();
                // Use the configured optimizer's output voltage as the bus voltage
                // limit when it is known.
                try
                {
                    string optimizerModel = Properties.Settings.Default.OptimizerModel;
                    if (!string.IsNullOrEmpty(optimizerModel))
                    {
                        // If the optimizer lookup fails or gives no positive output voltage, the
                        // default bus voltage from CreateDefault stays in place; errors are
                        // swallowed.
                        OptimizerData optData = DBUtils.GetOptimizerFromDB(optimizerModel);
                        if (optData != null && optData.OutputVoltage > 0)
                            opts.SolarEdgeBusVoltageV = optData.OutputVoltage;
                    }
                }
                catch { }
            }
            // One environment check controls two things: whether the cloud placement call is
            // attempted, and whether homerun routing is asked of the cloud.
            bool useCloudCombinerPlanner = CloudCombinerPlacementClient.IsEnabledFromEnvironment();
            opts.RouteHomerunsInCloud = useCloudCombinerPlanner;
            // Seed combiner L2 assignments from the panel-grouping target when the user
            // has set one. Otherwise the optimizer's area-balanced default kicks in.
            if (Properties.Settings.Default.L1CollectorsPerL2 > 0)
                opts.MaxL1PerL2 = Properties.Settings.Default.L1CollectorsPerL2;

            // Cable-size source for every gauge and voltage-drop figure the placement
            // engine produces.
            StoredDefaultsResult sizingDefaults = CableSizingStoredDefaults.Create();
            // Placement stops when stored cable-sizing defaults are refused, because the engine
            // needs a wire-gauge provider for every gauge and voltage-drop figure.
            if (sizingDefaults.Refusal != null)
            {
                mWriter.WriteMessage("\n" + sizingDefaults.Refusal);
                return outcome
                    .Fail(sizingDefaults.Refusal, sizingDefaults.Refusal, "CableSizing")
                    .AddCount("combiners", 0);
            }
            // This service is passed to the request as the WireGaugeProvider.
            ProjectCableSizingService projectCableSizingService =
                new ProjectCableSizingService(sizingDefaults.Defaults);

            List<StringSummary> prebuiltStrings = null;
            Dictionary<int, Cable> stringNumberToCable = null;
            try
            {
                // Also fills stringNumberToCable, the map later used to link each string's source
                // cable to its combiner block. It is also used for cloud homerun drawing.
                prebuiltStrings = BuildStringSummariesFromCables(l2List, out stringNumberToCable);
                if (prebuiltStrings.Count > 0)
                    mWriter.WriteMessage($"\nLEAFCOMBINERAUTO: Built {prebuiltStrings.Count} string(s) from cable polylines.");
            }
            catch (System.Exception exCb)
            {
                // A failed cable build is reported and ignored, so prebuiltStrings and the cable
                // map may stay null.
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: cable-based string build failed: " + exCb.Message);
            }
            // Nothing to place from: neither solved panel groups nor string cables.
            if (panelGroupInputs.Count == 0 && (prebuiltStrings == null || prebuiltStrings.Count == 0))
            {
                // Only reached when both sources are empty. With either solved panel groups or
                // cable-built strings present, the command continues.
                return outcome
                    .Fail(
                        "0 combiners. No solved panel groups or string cables found.",
                        "LEAFCOMBINERAUTO could not find solved panel-group matrix data or visible string cable polylines to use as L1 combiner inputs.",
                        "Solve")
                    .AddCount("combiners", 0)
                    .AddCount("panel_groups", 0)
                    .AddCount("strings", 0)
                    .AddCount("l2_inverters", l2List.Count);
            }

            // The prompt below is skipped entirely when no placement strings are counted, and the
            // options keep their defaults.
            int autoPlacementStringCount = CountPlacementStrings(panelGroupInputs, prebuiltStrings);
            if (autoPlacementStringCount > 0)
            {
                progress.SetPhase("Step 2 of 5: Choosing combiner input plan");
                progress.SetDetail($"{autoPlacementStringCount.ToString("N0", CultureInfo.InvariantCulture)} strings detected. Waiting for source-strings-per-L1-combiner selection.");
                // The planner returns -1 when the hardware settings were changed, any other value
                // of zero or below when canceled, and a positive per-combiner string target
                // otherwise.
                int userTarget = PromptForCombinerInputTarget(autoPlacementStringCount, l2List);
                // A changed string length means the drawn strings no longer match the settings, so
                // placement stops and asks for a re-solve.
                if (userTarget == -1)
                {
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO: hardware settings changed; re-solve strings before combiner placement.");
                    return outcome
                        .Fail(
                            "0 combiners. Hardware settings changed.",
                            "String length was changed in the combiner input planner. Remove/re-solve the existing strings so the drawing matches the new string length, then rerun LEAFCOMBINERAUTO.",
                            "Solve")
                        .AddCount("combiners", 0)
                        .AddCount("strings", autoPlacementStringCount)
                        .AddCount("l2_inverters", l2List.Count);
                }

                // Every non-positive value other than -1 is treated as a cancel, before any block
                // is inserted.
                if (userTarget <= 0)
                {
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO canceled before combiner placement.");
                    return outcome
                        .Fail(
                            "LEAFCOMBINERAUTO canceled before placement.",
                            "Canceled while selecting the source-strings-per-L1-combiner target.",
                            "LEAFCOMBINERAUTO")
                        .AddCount("combiners", 0)
                        .AddCount("strings", autoPlacementStringCount)
                        .AddCount("l2_inverters", l2List.Count);
                }

                // Writes the chosen target into the same options object that is passed into the
                // request below.
                ApplyCombinerInputTargetToOptions(opts, userTarget, autoPlacementStringCount);
            }

            // The request gathers every input read so far. The same object is dumped before
            // solving and again alongside the result at step 6e.
            CombinerPlacementRequest req = new CombinerPlacementRequest
            {
                PanelGroups = panelGroupInputs,
                L2Inverters = l2List,
                AlignmentLine = alignmentLine,
                AccessRoadLines = accessRoadLines,
                TrackerRows = trackerRows,
                Options = opts,
                WireGaugeProvider = projectCableSizingService,
                PreBuiltStrings = prebuiltStrings
            };

            // Dump request so the exact placement scenario can be reproduced headlessly.
            string placementInputPath = TryDumpPlacementInput(req);

            // ── 5) Run the engine ────────────────────────────────────────────────────
            bool usedCloudCombinerPlacement = false;
            // Any exception from either solver path lands in the catch below and ends the command
            // with no blocks inserted.
            CombinerPlacementResult geom;
            try
            {
                progress.SetPhase("Step 3 of 5: Optimizing combiner placement");
                progress.SetDetail(useCloudCombinerPlanner
                    ? "Running cloud combiner placement solver."
                    : "Running combiner placement engine.");
                // Returns null when the cloud planner is not used or gives no result. The outcome
                // is passed in so the cloud path can record its own warnings.
                geom = TryPlaceWithCloudCombiner(req, placementInputPath, outcome);
                usedCloudCombinerPlacement = geom != null;
                // The local engine runs only when the cloud returned nothing, so exactly one
                // solver result is used.
                if (geom == null)
                    geom = CombinerPlacementEngine.Place(req);
                // Cancel is only checked after solving has finished, so a cancel request made
                // during solving takes effect here, before any drawing change.
                if (progress.CancelRequested)
                {
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO canceled by user before any combiner blocks were emitted.");
                    return outcome
                        .Fail(
                            "LEAFCOMBINERAUTO canceled by user.",
                            "Canceled after optimization and before any combiner blocks were emitted.")
                        .AddCount("combiners", 0)
                        .AddCount("panel_groups", panelGroupInputs.Count)
                        .AddCount("l2_inverters", l2List.Count);
                }
            }
            catch (System.Exception exEngine)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: engine raised an exception: " + exEngine.Message);
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: failed. 0 combiners placed; the placement engine stopped with the error above.");
                Telemetry.TrackException(exEngine, "CombinerAutoCmd.EnginePlace");
                return outcome
                    .Fail(
                        "0 combiners. Combiner placement engine failed.",
                        exEngine.ToString(),
                        "LEAFCOMBINERAUTO")
                    .AddCount("combiners", 0)
                    .AddCount("panel_groups", panelGroupInputs.Count)
                    .AddCount("l2_inverters", l2List.Count);
            }

            // Every engine warning goes both to the command line and into the outcome.
            if (geom.Warnings != null)
            {
                foreach (string w in geom.Warnings)
                {
                    mWriter.WriteMessage("\n  " + w);
                    outcome.AddWarning(w);
                }
                // The "CRITICAL combiner" lines quote the engine's voltage-drop
                // estimates; the closing line reports the figure from the drawn result.
                if (geom.Warnings.Any(w => w != null
                    && w.StartsWith("CRITICAL combiner", System.StringComparison.Ordinal)))
                {
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO: the voltage drops above are placement estimates; cables are sized next and the last line reports the drawn result.");
                }
            }
            // Empty or missing combiner lists end the command here, so the code below can rely on
            // at least one combiner.
            if (geom.Combiners == null || geom.Combiners.Count == 0)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: No combiners produced. See warnings above.");
                return outcome
                    .Fail(
                        "0 combiners produced.",
                        "Combiner placement ran but produced no L1 combiner candidates. See warnings for skipped inputs.",
                        "LEAFCOMBINERAUTO")
                    .AddCount("combiners", 0)
                    .AddCount("panel_groups", panelGroupInputs.Count)
                    .AddCount("l2_inverters", l2List.Count);
            }
            // ── 6) Insert L1 combiner blocks ─────────────────────────────────────
            int placed = 0;
            // These counters feed the final counts, the output dump and the success detail text.
            int failed = 0;
            int stringsAssociated = 0;
            int stringAssociationFailures = 0;
            int panelGroupsUpdated = 0;
            // The object ids of the blocks placed in this run are kept so that a cancel can erase
            // exactly those blocks.
            var insertedCombinerObjectIds = new List<ObjectId>();
            // Keyed by L1 number. A later combiner with the same number would replace the earlier
            // entry. This map links strings to blocks and is used for cloud route drawing.
            var insertedInverterBlocks = new Dictionary<int, Inverter>();

            // Insertion, persistence and string linking all happen under one document lock;
            // cabling routing runs after the lock is released.
            using (mDoc.LockDocument())
            {
                try
                {
                    // Blocks are inserted through the in-process block command flow rather than by
                    // writing block references directly.
                    StringHomeRunCmd blockCmd = new StringHomeRunCmd(false);

                    progress.SetPhase("Step 4 of 5: Inserting combiner blocks", geom.Combiners.Count);
                    progress.SetDetail($"0 of {geom.Combiners.Count} combiner blocks inserted.");
                    foreach (var pc in geom.Combiners)
                    {
                        // Checked before each insertion. Canceling erases every block inserted so
                        // far in this run and reports 0 combiners.
                        if (progress.CancelRequested)
                        {
                            EraseInsertedObjects(insertedCombinerObjectIds);
                            mWriter.WriteMessage("\nLEAFCOMBINERAUTO canceled by user. Inserted draft combiner blocks were cleaned up.");
                            return outcome
                                .Fail(
                                    "LEAFCOMBINERAUTO canceled by user.",
                                    "Inserted draft combiner blocks from this run were erased.",
                                    null)
                                .AddCount("combiners", 0)
                                .AddCount("computed_combiners", geom.Combiners.Count)
                                .AddCount("l2_inverters", l2List.Count);
                        }

                        try
                        {
                            // The block is named by the combiner's L1 number in invariant culture
                            // and placed at the engine's XY location with Z set to 0.
                            Inverter invert = blockCmd.PlaceNewInverterBlock(
                                pc.L1Number.ToString(CultureInfo.InvariantCulture),
                                writeProperties: true,
                                customInsertPoint: new Point3d(pc.Location.X, pc.Location.Y, 0.0));
                            // A null result or a null object id counts as a failed insertion and
                            // is not recorded for cleanup or linking.
                            if (invert != null && !invert.mId.IsNull)
                            {
                                placed++;
                                insertedCombinerObjectIds.Add(invert.mId);
                                // Only blocks that were inserted successfully are added here, so
                                // strings whose combiner failed to insert cannot be linked.
                                insertedInverterBlocks[pc.L1Number] = invert;
                            }
                            else
                            {
                                failed++;
                                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: failed to insert combiner #" + pc.L1Number + ": PlaceNewInverterBlock returned no object.");
                            }
                        }
                        catch (System.Exception exIns)
                        {
                            failed++;
                            mWriter.WriteMessage("\nLEAFCOMBINERAUTO: failed to insert combiner #" + pc.L1Number + ": " + exIns.Message);
                        }
                        // Each combiner ticks once, whether it succeeded or failed, which matches
                        // the phase total set from geom.Combiners.Count.
                        progress.SetDetail($"{placed} of {geom.Combiners.Count} combiner blocks inserted.");
                        progress.Tick();
                    }
                }
                catch (System.Exception exInsAll)
                {
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO: block insertion fatal error: " + exInsAll.Message);
                    Telemetry.TrackException(exInsAll, "CombinerAutoCmd.InsertBlocks");
                    // This catch only sees errors outside the per-combiner try, such as from
                    // creating blocks or the cancel cleanup. Blocks already inserted are not
                    // erased on this path.
                    return outcome
                        .Fail(
                            "0 combiners inserted. Block insertion failed.",
                            exInsAll.ToString(),
                            "LEAFCOMBINERAUTO")
                        .AddCount("combiners", 0)
                        .AddCount("computed_combiners", geom.Combiners.Count)
                        .AddCount("l2_inverters", l2List.Count);
                }

                // A cancel made during the last insertion is caught here, before any property or
                // cable data is written.
                if (progress.CancelRequested)
                {
                    EraseInsertedObjects(insertedCombinerObjectIds);
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO canceled by user. Inserted draft combiner blocks were cleaned up.");
                    return outcome
                        .Fail(
                            "LEAFCOMBINERAUTO canceled by user.",
                            "Inserted draft combiner blocks from this run were erased.",
                            null)
                        .AddCount("combiners", 0)
                        .AddCount("computed_combiners", geom.Combiners.Count)
                        .AddCount("l2_inverters", l2List.Count);
                }

                // ── 6b) Persist L1↔L2 assignments permanently (drawing properties) ───
                progress.SetPhase("Step 5 of 5: Persisting combiner associations", 2);
                progress.SetDetail("Saving L1/L2 assignments to drawing properties.");
                try
                {
                    // New assignments are merged into the stored map. L1 numbers from this run
                    // overwrite earlier values, and entries for other L1 numbers are kept.
                    DrawingProperties dpL1L2 = new DrawingProperties();
                    var existing = dpL1L2.Default.L1ToL2Assignments ?? new Dictionary<int, int>();
                    foreach (var kvp in geom.L1ToL2Assignments)
                        existing[kvp.Key] = kvp.Value;
                    dpL1L2.Default.L1ToL2Assignments = existing;

                    // Seed the L2 input-channel range for the combiners placed in this run.
                    int l2MpptWidth = Properties.Settings.Default.L2NumMppt;
                    // When the L2 MPPT count is zero or less, input-channel ranges are left
                    // unchanged.
                    if (l2MpptWidth > 0)
                    {
                        var existingRange = dpL1L2.Default.L1ToL2InputAssignments ?? new Dictionary<int, int>();
                        // Defaults are computed from the whole merged map, but only L1 numbers
                        // placed in this run are written. For example, with stored L1 1 and new L1
                        // 2 and 3, only the ranges for 2 and 3 are replaced.
                        foreach (var kvp in MpptBalanceAnalyzer
                                                .SeedDefaultL1ToL2InputAssignments(existing, l2MpptWidth))
                        {
                            if (geom.L1ToL2Assignments.ContainsKey(kvp.Key))
                                existingRange[kvp.Key] = kvp.Value;
                        }
                        dpL1L2.Default.L1ToL2InputAssignments = existingRange;
                    }

                    // Both maps are written in one save; a failure here is only a warning, because
                    // the blocks are already in the drawing.
                    dpL1L2.Save();
                    progress.Tick();
                }
                catch (System.Exception exPersist)
                {
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO: failed to persist L1ToL2 assignments: " + exPersist.Message);
                    Telemetry.TrackException(exPersist, "CombinerAutoCmd.PersistAssignments");
                    outcome.AddWarning("Failed to persist L1ToL2 assignments: " + exPersist.Message);
                }

                // ── 6c) Associate each served string's NN_LEAF-CABLE source polyline
                // with its L1 combiner so the placed combiner block is found later
                // instead of falling back to L2.
                progress.SetDetail("Assigning served strings to placed L1 combiners.");
                try
                {
                    // Uses the engine result, the string-to-cable map (which may be null) and the
                    // blocks inserted in this run to write the string-to-combiner links.
                    CombinerStringAssociationResult stringAssocResult = PersistStringAssociations(geom, stringNumberToCable, insertedInverterBlocks);
                    stringsAssociated = stringAssocResult.StringsAssigned;
                    stringAssociationFailures = stringAssocResult.Failures;
                    panelGroupsUpdated = stringAssocResult.PanelGroupsUpdated;
                    // Skipped strings are those whose source cable was not available; they are
                    // reported separately from failed writes.
                    if (stringAssocResult.Skipped > 0)
                        outcome.AddWarning(stringAssocResult.Skipped + " string(s) were not associated because their source cable was unavailable.");
                    if (stringAssociationFailures > 0)
                        outcome.AddWarning(stringAssociationFailures + " string association write(s) failed. See command line for details.");
                    progress.Tick();
                }
                catch (System.Exception exPa)
                {
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO: failed to persist string-to-combiner associations: " + exPa.Message);
                    Telemetry.TrackException(exPa, "CombinerAutoCmd.PersistStringAssociations");
                    outcome.AddWarning("Failed to persist string-to-combiner associations: " + exPa.Message);
                }
            } // end LockDocument

            // ── 6e) Dump request + result side-by-side for headless reproduction ──
            TryDumpPlacementOutput(req, geom, placed, failed, stringsAssociated, stringAssociationFailures, panelGroupsUpdated);

            // ── 6f) Summarize what was placed.
            int totalDrawnInputs = 0;
            // The sum covers every computed combiner, including any whose block failed to insert.
            // It is the number reported as the string count.
            for (int chk = 0; chk < geom.Combiners.Count; chk++)
                totalDrawnInputs += geom.Combiners[chk].InputCountUsed;

            // Counts the distinct L2 numbers in the engine's L1-to-L2 map. That map is not
            // filtered by whether each block was inserted.
            int l2AssignedToPlacedCombs = geom.L1ToL2Assignments.Values.Distinct().Count();
            outcome
                .AddCount("combiners", placed)
                .AddCount("computed_combiners", geom.Combiners.Count)
                .AddCount("failed_combiners", failed)
                .AddCount("strings", totalDrawnInputs)
                .AddCount("strings_associated", stringsAssociated)
                .AddCount("string_association_failures", stringAssociationFailures)
                .AddCount("panel_groups_updated", panelGroupsUpdated)
                .AddCount("l2_inverters", l2AssignedToPlacedCombs)
                .AddCount("panel_groups", panelGroupInputs.Count);
            // This detail text is shared by the fail, partial and success outcomes below.
            string successDetail = $"LEAFCOMBINERAUTO computed {geom.Combiners.Count} L1 combiner(s), inserted {placed}, " +
                $"assigned them across {l2AssignedToPlacedCombs} L2 inverter(s), and associated {stringsAssociated} of {totalDrawnInputs} string(s).";

            // Computed combiners with not one inserted block make the run fail, even though the
            // properties and the output dump were still written.
            if (placed == 0)
                return outcome.Fail(
                    "0 combiners inserted. Block insertion failed.",
                    successDetail + $" {failed} block insertion(s) failed; see AutoCAD command line for details.",
                    "LEAFCOMBINERAUTO");

            mWriter.WriteMessage("\n\nLEAFCOMBINERAUTO: placed " + placed + " of " + geom.Combiners.Count + " combiner(s) for " + totalDrawnInputs + " strings across " + l2AssignedToPlacedCombs + " L2 inverter(s). Associated " + stringsAssociated + " string(s) to L1 combiner blocks.");
            if (failed > 0) mWriter.WriteMessage("\n  " + failed + " block insertion(s) failed - see messages above.");
            // Per-combiner breakdown so the user can tell which CBs account for those
            // strings (the aggregate count hides under-loaded blocks).
            for (int i = 0; i < geom.Combiners.Count; i++)
            {
                ObteVio.CombinerPlacement.PlacedCombiner pc = geom.Combiners[i];
                // Either voltage-drop result may be missing, so each is shown as "n/a" instead of
                // a percentage.
                string stringVdropLabel = pc.StringSideVdrop != null
                    ? pc.StringSideVdrop.Result.ToString("F2", CultureInfo.InvariantCulture) + "%" : "n/a";
                string trunkVdropLabel = pc.TrunkVdrop != null
                    ? pc.TrunkVdrop.Result.ToString("F2", CultureInfo.InvariantCulture) + "%" : "n/a";
                mWriter.WriteMessage("\n  CB " + pc.L1Number + " (" + pc.InputCountUsed + " inputs / SKU " + pc.InputCountSku + ", L2 " + pc.ParentL2Number + ", snap " + pc.Snap + ") - string Vdrop " + stringVdropLabel + ", trunk Vdrop " + trunkVdropLabel);
            }
            // The progress dialog is closed here, before cabling routing starts. The early returns
            // above leave disposal to the using block.
            progress.Dispose();

            // Cloud homerun drawing is used only when the cloud actually produced this placement
            // and cloud routing was asked for; otherwise local cabling routing runs.
            bool usedCloudHomerunRoutes = usedCloudCombinerPlacement && opts != null && opts.RouteHomerunsInCloud;
            bool cablingRouted = usedCloudHomerunRoutes
                ? DrawCloudHomerunRoutes(outcome, geom, stringNumberToCable, insertedInverterBlocks)
                : TryRouteCablingAfterCombinerPlacement(outcome);

            // Prefer the voltage drop measured on the drawn geometry over the
            // engine's placement estimate when it is available.
            var overLimitFinal = ObteVio.CombinerPlacement.VdropValidator.OverHardLimit(geom.Combiners);
            // Starts from the engine's estimated over-limit list, which is used when no drawn
            // figures are available.
            int overLimitCount = overLimitFinal.Count;
            string overLimitLine = ObteVio.CombinerPlacement.VdropValidator.FormatOverLimitLine(overLimitFinal);
            string uncheckedLine = null;
            // When routing recorded drawn voltage drops, the over-limit result and message are
            // taken from those instead of the engine estimate.
            if (_drawnCombinerVdrop != null && _drawnCombinerVdrop.Count > 0)
            {
                var overDrawn = ObteVio.CombinerPlacement.VdropValidator.DrawnOverHardLimit(_drawnCombinerVdrop);
                var uncheckedDrawn = ObteVio.CombinerPlacement.VdropValidator.DrawnUnchecked(_drawnCombinerVdrop);
                // Drawn figures replace the estimate completely, so a combiner over the limit only
                // in the estimate is no longer counted.
                overLimitCount = overDrawn.Count;
                overLimitLine = ObteVio.CombinerPlacement.VdropValidator.FormatOverLimitLine(overDrawn);
                if (uncheckedDrawn.Count > 0)
                {
                    uncheckedLine = ObteVio.CombinerPlacement.VdropValidator.FormatUncheckedLine(uncheckedDrawn);
                }
                else if (overLimitCount == 0)
                {
                    // The within-limit line is written only when every drawn figure was checked
                    // and none is over the limit.
                    mWriter.WriteMessage("\n" + ObteVio.CombinerPlacement.VdropValidator.FormatWithinLimitLine(_drawnCombinerVdrop));
                }
            }
            // Voltage problems are always printed, but they only decide the outcome when every
            // computed combiner was inserted.
            if (overLimitCount > 0 || uncheckedLine != null)
            {
                if (overLimitCount > 0)
                    mWriter.WriteMessage("\n" + overLimitLine);
                if (uncheckedLine != null)
                    mWriter.WriteMessage("\n" + uncheckedLine);
                // With insertion failures, this branch falls through to the partial result at the
                // end, whose message names the insertion failures instead.
                if (placed == geom.Combiners.Count && failed == 0)
                {
                    // Both the over-limit line and the unchecked line are joined when both exist;
                    // otherwise only the one present is used.
                    string voltageDetail = overLimitCount > 0 && uncheckedLine != null
                        ? $"{overLimitLine} {uncheckedLine}"
                        : overLimitCount > 0 ? overLimitLine : uncheckedLine;
                    return outcome.MarkPartial(
                        overLimitCount > 0
                            ? $"Auto-placed {placed} L1 combiners; {overLimitCount} over the 3% voltage-drop limit."
                            : $"Auto-placed {placed} L1 combiners; voltage drop could not be checked on every combiner.",
                        successDetail + " " + voltageDetail);
                }
            }

            // A clean insertion run succeeds only when routing also reported success; otherwise it
            // is marked partial for review.
            if (placed == geom.Combiners.Count && failed == 0)
            {
                // The cloud path has its own wording because local homerun routing was skipped and
                // cloud-drawn geometry was used instead.
                if (usedCloudHomerunRoutes)
                {
                    string cloudSuccessDetail = successDetail + " Cloud associations were drawn with string-to-L1 legs and trunk-router L1-to-L2 feeder geometry; local HomerunsAuto was skipped.";
                    if (cablingRouted)
                        return outcome.Succeed($"Auto-placed {placed} L1 combiners; homerun routing delegated to cloud.", cloudSuccessDetail);
                    return outcome.MarkPartial($"Auto-placed {placed} L1 combiners; cloud homerun routing needs review.", cloudSuccessDetail);
                }

                if (cablingRouted)
                    return outcome.Succeed($"Auto-placed {placed} L1 combiners and routed DC cabling.", successDetail);
                return outcome.MarkPartial($"Auto-placed {placed} L1 combiners; automatic cabling needs review.", successDetail);
            }

            // Reached when some, but not all, blocks were inserted; the case of none inserted was
            // already returned as a Fail above.
            return outcome.MarkPartial(
                $"Auto-placed {placed} of {geom.Combiners.Count} L1 combiners.",
                successDetail + $" {failed} block insertion(s) failed.");
            }
        }
    }
}
