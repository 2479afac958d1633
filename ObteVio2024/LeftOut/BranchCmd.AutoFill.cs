/*
 * Runs one whole AutoFill balancing pass over the drawing's panel groups and returns "AutoAll"
 * with the number of panels moved, or an array of two nulls when it stops early. The first
 * transaction does several things in order: it reads every anonymous block reference in model
 * space as panel-group data, works out each group's member panels, and turns each group into a
 * simulator group with positions, angles and matrix grid cells. It then runs the orchestrator,
 * optionally resolves sections, and asks the apply policy whether to abort, stop or go on. If it
 * goes on, it snapshots the before-state and moves handles between the groups' in-memory lists. A
 * second transaction saves each changed group, and then each changed group is rebuilt in its own
 * transaction before the pre-solve and snake-walk steps are started. pgDatasByHandle,
 * groupsNeedingSave and the _lastAutoFillSnapshot field link these phases together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Test1.Telemetry;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// AutoFill All PGs: simulation-based balancing.
        /// Collects all groups, runs AutoFillSimulator, applies the trades.
        /// </summary>
        public string[] AutoFillAllPanelGroups(HashSet<string> targetGroupHandles = null)
        {
            // Left as two nulls on every early return; it is filled only at the end of a run that
            // applied its trades.
            string[] result = new string[2];
            // The sum of trade counts and correction handle counts; it goes into result[1] and the
            // final log line.
            int totalMoved = 0;

            SetInstallationDesign();
            // The configured panels-per-string setting comes first, and mPanelsInSequence is used
            // only when that setting is zero or negative. Every later feasibility check,
            // simulation and rebuild uses this value.
            int panelsPerString = mSettings.NumPanelsInSequence;
            if (panelsPerString <= 0) panelsPerString = mPanelsInSequence;

            // Holds every group that passed zone and target filtering, keyed by its handle string.
            // Trades, corrections, the snapshot, saving, rebuilding and pre-solve all look groups
            // up here.
            Dictionary<string, PanelGroupData> pgDatasByHandle = new Dictionary<string, PanelGroupData>();
            // Gets both handles of every applied trade or correction; only these groups are saved,
            // rebuilt and kept in the revert snapshot.
            HashSet<string> groupsNeedingSave = new HashSet<string>();
            int failedGroupCount = 0;

            // These are declared outside the transaction because the snake walk and pre-solve read
            // them after the transaction has closed.
            AutoFillSimulator.SimPlan simPlan = null;
            List<CloudAutofillClient.StringAssignment> cloudStrings = null;

            using (Transaction trans = mDb.TransactionManager.StartTransaction())
            {
                // === Step 1+2: Collect groups + reconstruct grids ===
                var simGroups = new List<AutoFillSimulator.SimGroup>();

                // The block-name filter uses a backquote to escape the first asterisk, so it
                // matches names that begin with the literal "*U", which are anonymous block
                // references, and only those in model space.
                var filterList = new TypedValue[]
                {
                    new TypedValue((int)DxfCode.Start, "INSERT"),
                    new TypedValue((int)DxfCode.LayoutName, "Model"),
                    new TypedValue((int)DxfCode.BlockName, "`*U*")
                };
                // Any status other than OK leaves simGroups empty, so the method reports that no
                // groups were found and returns.
                SelectionResult psr = mPrompt.SelectAll(filterList);

                if (psr.Status == PromptResultStatus.OK)
                {
                    SelectionResult ss = psr;
                    if (ss != null)
                    {
                        // Shared zone cache for position healing and composite panel lookup
                        var dictZones = new Dictionary<string, Dictionary<string, Rectangle>>(StringComparer.OrdinalIgnoreCase);
                        // Step 1: Read all block data
                        var rawGroups = new List<PanelGroupData>();
                        foreach (ObjectId id in ss)
                        {

                            try
                            {
                                // A read that throws is counted and logged and then skipped, so
                                // one broken block does not stop the others from being balanced.
                                PanelGroupData pgd = ReadBlockGroupData(trans, id);

                                // Blocks without panel-group JSON are skipped silently and not
                                // counted as failures; because of this, every later use of
                                // panelGroupJson can assume it is not null.
                                if (pgd?.panelGroupJson == null) continue;
                                rawGroups.Add(pgd);
                            }
                            catch (System.Exception ex)
                            {
                                ++failedGroupCount;
                                mWriter.WriteMessage($"\n[AutoFill] Panel group {id.Handle}: left out of the balance after an error: {ex.Message}");
                            }
                        }

                        // Step 2: Load positions, validate, create SimGroups

                        // Anchored stacks (module slot count > 0) are left out
                        // of the electrical-zone decision.
                        var candidateGroups = rawGroups
                            .Where(pgd => pgd.panelGroupJson.ModuleSlots <= 0)
                            // In-block-ref groups are left out as well.
                            .Where(pgd => !pgd.panelGroupJson.UsesInBlockPanelRefs)
                            .ToList();

                        // Discover electrical zones from the groups' panels.
                        var memberZones = StrungCoverage.GroupMembers(
                            candidateGroups.Select(pgd => new GroupPanels(
                                pgd.name,
                                pgd.matrixJson,
                                StrungCoverage.GroupPanelHandles(pgd.panelGroupJson))).ToList());

                        // memberZones[i] is read for candidateGroups[i], so the result of
                        // GroupMembers is expected to keep the order of the list it was given.
                        // Groups left out of candidateGroups have no entry here and fall back to
                        // their own handle list below.
                        var zoneOfGroup = new Dictionary<PanelGroupData, List<string>>();
                        for (int i = 0; i < candidateGroups.Count; i++)
                        {
                            var pgd = candidateGroups[i];
                            zoneOfGroup[pgd] = StrungCoverage.InAutoBalanceOrder(
                                memberZones[i],
                                pgd.panelGroupJson.PanelHandlesList,
                                pgd.panelGroupJson.AddedPanelHandlesList);
                        }

                        // This loop runs over rawGroups, not just the candidates, so anchored and
                        // in-block-ref groups are still simulated; their members come from their
                        // own PanelHandlesList.
                        foreach (var pgd in rawGroups)
                        {
                            try
                            {
                                // Discovered zone membership where available,
                                // otherwise the group's own panel handle list.
                                var memberHandles = zoneOfGroup.TryGetValue(pgd, out var zone)
                                    ? zone
                                    : pgd.panelGroupJson.PanelHandlesList;
                                // A group with no member handles is skipped without being
                                // registered, so it is never traded, saved or rebuilt.
                                if (memberHandles == null || memberHandles.Count == 0) continue;

                                // Prefers the stored handle and falls back to the block
                                // reference's own handle; this string becomes the key for the
                                // group everywhere from here on.
                                string pgHandle = pgd.handle
                                                  ?? pgd.blockObjectId.Handle.ToString();
                                // The filter compares the upper-cased handle, so entries in
                                // targetGroupHandles have to match that form under the set's
                                // comparer. A null set means every group is included.
                                if (targetGroupHandles != null &&
                                    !targetGroupHandles.Contains(pgHandle.ToUpper()))
                                    continue;

                                // The group is registered before healing and position reads, so a
                                // group that throws later in this block stays in this map even
                                // though it never becomes a simulator group.
                                pgDatasByHandle[pgHandle] = pgd;
                                // === Heal: restore stored matrix positions; a healed
                                // group is saved straight away.
                                int grid_healed = HealMatrixPositions(trans, pgd, dictZones);
                                // A healed group is written inside this first transaction. Every
                                // exit path from the transaction commits, so the healed positions
                                // persist even when the plan is later aborted.
                                if (grid_healed > 0)
                                {
                                    SaveXRecordInline(trans, pgd);
                                    mWriter.WriteMessage($"\n[AutoFill] {pgd.name}: restored stored positions for {grid_healed} panel(s).");
                                }
                                // Panels counted in the zone but held outside the
                                // group's main handle list. Matching is by handle.
                                var mainHandles = new HashSet<string>(
                                    pgd.panelGroupJson.PanelHandlesList ?? new List<string>(),
                                    System.StringComparer.OrdinalIgnoreCase);
                                // Example: zone members {A, B, C} with a main list {A, B} give 1.
                                // The check is case-insensitive, and it only affects this log
                                // line.
                                int added_count = memberHandles.Count(handle => !mainHandles.Contains(handle));
                                if (added_count > 0)
                                    mWriter.WriteMessage($"\n[AutoFill] {pgd.name}: counting {added_count} panel(s) held outside its main handle list.");

                                // Get positions from block entities.
                                // Only include panels that still exist - deleted panels must not inflate counts.
                                var simPanels = new List<AutoFillSimulator.SimPanel>();
                                // Indexes the matrix cells whose Code is 1 by their Id,
                                // case-insensitively, so that handles containing a colon can take
                                // their position from the group's own matrix before the drawing is
                                // searched.
                                var codeBHandles = new Dictionary<string, PanelJson>(StringComparer.OrdinalIgnoreCase);
                                if (pgd.matrixJson?.Rows != null)
                                {
                                    foreach (var row in pgd.matrixJson.Rows)
                                    {
                                        foreach (var pj in row.Panels)
                                        {
                                            if (!string.IsNullOrEmpty(pj.Id) && pj.Code == 1)
                                                codeBHandles[pj.Id] = pj;
                                        }
                                    }
                                }

                                int skippedCount = 0;
                                // Each handle becomes at most one SimPanel. Any handle that cannot
                                // be located adds to skippedCount, so deleted or unresolvable
                                // panels do not inflate the group's count.
                                foreach (string handle in memberHandles)
                                {
                                    // Simulator panels carry upper-cased handles; the trades later
                                    // applied to PanelHandlesList use these forms.
                                    string handleUpper = handle.ToUpper();

                                    // Composite in-block refs carry a "BH:slot" address.
                                    // Two sources for their position:
                                    //
                                    // 1. The group's own matrix cell, when it holds a
                                    //    position.
                                    //
                                    // 2. Otherwise, the owning BlockReference.
                                    //    Anything still unlocated is counted and
                                    //    logged.
                                    if (!handle.Contains(":"))
                                    {
                                        // Plain handle - read live from the drawing.
                                        ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                                        // A handle that no longer resolves to an object in the
                                        // database is treated as a deleted panel.
                                        if (objId == ObjectId.Null)
                                        {
                                            skippedCount++;
                                            continue;
                                        }

                                        var entity = trans.GetObject(objId, OpenMode.ForRead) as Entity;
                                        // Objects that are not entities have no geometry to place,
                                        // so they are skipped in the same way as missing handles.
                                        if (entity == null) { skippedCount++; continue; }

                                        // The centre comes from the entity, the panel definition
                                        // and the installation design together, so a panel is
                                        // placed using the same rules whether it is a block
                                        // reference or a polyline.
                                        Point2d center = GetEntityCentre(entity, pgd.panelDef, pgd.panelGroupJson.InstallationDesign);
                                        var sp = new AutoFillSimulator.SimPanel(handleUpper, center.X, center.Y);

                                        if (entity is BlockReference br)
                                        {
                                            // Block references add the definition's base angle to
                                            // their rotation, or add 0 when the group has no panel
                                            // definition. Entities that are neither a block
                                            // reference nor a polyline keep the SimPanel's own
                                            // default angle.
                                            sp.Angle = br.Rotation + (pgd.panelDef?.mBaseAngle ?? 0.0);
                                        }
                                        else if (entity is Polyline pline)
                                        {
                                            // The polyline is wrapped in a Panel only to read the
                                            // angle it computes.
                                            var panel = new Panel(pline, pgd.panelDef, pgd.panelGroupJson.InstallationDesign);
                                            sp.Angle = panel.mAngle;
                                        }
                                        simPanels.Add(sp);
                                    }
                                    else
                                    {
                                        // 1: matrix-authoritative read
                                        if (codeBHandles.TryGetValue(handleUpper, out var pj) &&
                                            (pj.X != 0.0 || pj.Y != 0.0))
                                        {
                                            // A matrix cell at exactly (0, 0) is taken to hold no
                                            // position and falls through to the block-reference
                                            // lookup.
                                            var sp = new AutoFillSimulator.SimPanel(handleUpper, pj.X, pj.Y) { Angle = pj.Angle };
                                            simPanels.Add(sp);
                                            continue;
                                        }

                                        // 2: owning-BlockReference read (common case).
                                        if (TryLocateCompositePanel(trans, handle, pgd.panelGroupJson.InstallationDesign, dictZones, out Panel compPanel))
                                        {
                                            // Uses the centre and angle of the resolved composite
                                            // panel, and the same shared zone cache as healing.
                                            simPanels.Add(new AutoFillSimulator.SimPanel(handleUpper, compPanel.mCentrePt.X, compPanel.mCentrePt.Y)
                                            {
                                                Angle = compPanel.mAngle
                                            });
                                        }
                                        else
                                        {
                                            skippedCount++;
                                        }
                                    }
                                }

                                if (skippedCount > 0)
                                    mWriter.WriteMessage($"\n[AutoFill] {pgd.name}: {skippedCount} panel(s) could not be located and were left out of the balance.");

                                // Build SimPanels from matrix positions for matched handles
                                // (We need matrix grid positions, not entity coords, for proper string ordering)
                                if (pgd.matrixJson?.Rows != null)
                                {
                                    // ToDictionary throws on two handles that differ only in case.
                                    // That exception is caught by the per-group handler, and the
                                    // whole group is then counted as failed and left out.
                                    var spByHandle = simPanels.ToDictionary(p => p.Handle, p => p, System.StringComparer.OrdinalIgnoreCase);
                                    // Example: a panel found at Rows[2].Panels[3] gets GridRow 2
                                    // and GridCol 3. Panels missing from the matrix keep whatever
                                    // grid indices the SimPanel already had.
                                    for (int r = 0; r < pgd.matrixJson.Rows.Count; r++)
                                    {
                                        var row = pgd.matrixJson.Rows[r];
                                        for (int c = 0; c < row.Panels.Count; c++)
                                        {
                                            var pj = row.Panels[c];
                                            if (!string.IsNullOrEmpty(pj.Id) && spByHandle.ContainsKey(pj.Id))
                                            {
                                                spByHandle[pj.Id].GridRow = r;
                                                spByHandle[pj.Id].GridCol = c;
                                            }
                                        }
                                    }
                                }

                                // Example centroid: panels at X 0, 2 and 4 give CentroidX 2. An
                                // empty group gets (0, 0). GridCols is the longest row, so rows of
                                // 3, 5 and 4 panels give 5. OriginalPanels holds Clone() results,
                                // while CurrentPanels is the list itself.
                                var sg = new AutoFillSimulator.SimGroup
                                {
                                    Handle = pgHandle,
                                    Name = pgd.name,
                                    CentroidX = simPanels.Count > 0 ? simPanels.Average(p => p.X) : 0,
                                    CentroidY = simPanels.Count > 0 ? simPanels.Average(p => p.Y) : 0,
                                    OriginalPanels = simPanels.Select(p => p.Clone()).ToList(),
                                    CurrentPanels = simPanels,
                                    GridRows = pgd.matrixJson?.Rows?.Count ?? 0,
                                    GridCols = pgd.matrixJson?.Rows?.Count > 0
                                        ? pgd.matrixJson.Rows.Max(r => r.Panels.Count) : 0
                                };

                                // Build Grid for geometric predecessor lookup
                                if (sg.GridRows > 0 && sg.GridCols > 0)
                                {
                                    // Only panels whose row and column fall inside the grid are
                                    // placed, and cells with no panel stay null. ComputeExtremes
                                    // runs only after a grid has been built.
                                    sg.Grid = new AutoFillSimulator.SimPanel[sg.GridRows, sg.GridCols];
                                    foreach (var panel in simPanels)
                                    {
                                        if (panel.GridRow >= 0 && panel.GridCol >= 0 &&
                                            panel.GridRow < sg.GridRows && panel.GridCol < sg.GridCols)
                                            sg.Grid[panel.GridRow, panel.GridCol] = panel;
                                    }
                                    // Runs only when the grid has both rows and columns, so a
                                    // group without a matrix never computes extremes.
                                    sg.ComputeExtremes();
                                }

                                // Propagate electrical zone name for vertical trade filtering
                                sg.ElectricalZoneName = pgd.panelGroupJson.ElectricalZoneName;

                                // Look up elevation zone name from drawing properties
                                string firstHandle = pgd.panelGroupJson.PanelHandlesList.FirstOrDefault();
                                if (!string.IsNullOrEmpty(firstHandle))
                                    sg.ElevationZoneName = mDrawingProperties.Default
                                        .GetElevationZoneForPanel(firstHandle);

                                simGroups.Add(sg);
                            }
                            catch (System.Exception ex)
                            {
                                ++failedGroupCount;
                                // The log falls back to the block's handle in the same way as
                                // pgHandle, so failed groups can still be identified when no
                                // stored handle exists.
                                mWriter.WriteMessage($"\n[AutoFill] Panel group {pgd.name} ({pgd.handle ?? pgd.blockObjectId.Handle.ToString()}): left out of the balance after an error: {ex.Message}");
                            }
                        }
                    }
                } // end of getting panel data from block reference 

                // Tell the user up front how many groups were left out, rather than
                // letting a skipped group look identical to one that was left
                // untouched by choice later in the log.
                if (failedGroupCount > 0)
                    mWriter.WriteMessage($"\n[AutoFill] {failedGroupCount} panel group(s) left out of the balance after an error (see above).");

                // Still commits, so any heal saves made above persist. The pre-solve step is not
                // started on this path.
                if (simGroups.Count == 0)
                {
                    mWriter.WriteMessage("\nNo panel groups found in drawing.");
                    trans.Commit();
                    return result;
                }

                // === Step 3: Run AutoFill orchestrator ===
                bool groundMode = mInstallationDesign == AppConstants.Ground;
                if (groundMode)
                    mWriter.WriteMessage("\n[AutoFill] Ground mount - trying BalanceSweepBidirectional (BalanceSweep fallback), exact-n targets, no same-side repeats");

                // Panel size comes from the first group that has a panel definition, and falls
                // back to 0 × 0 when no group has one.
                var panelDef = pgDatasByHandle.Values.FirstOrDefault(p => p.panelDef != null)?.panelDef;
                var ofResult = AutoFillOrchestrator.RunGroundMount(
                    simGroups, panelsPerString,
                    new AutoFillOrchestrator.Options
                    {
                        GroundMode = groundMode,
                        UseOptimalSolver = true,
                        PanelWidth = panelDef != null ? panelDef.mWidth : 0.0,
                        PanelHeight = panelDef != null ? panelDef.mHeight : 0.0
                    });
                var sim = ofResult.Simulator;
                simPlan = ofResult.Plan;
                // The plan and cloud strings are kept in the outer variables for use after the
                // transaction ends.
                cloudStrings = ofResult.CloudStrings;
                foreach (string line in ofResult.Log)
                    mWriter.WriteMessage($"\n[AutoFill] {line}");

                // Populate drawing info and serialize grids
                var panelDefForUnits = pgDatasByHandle.Values.FirstOrDefault(p => p.panelDef != null)?.panelDef;
                // simPlan.Drawing is filled only when some group has a panel definition. Without
                // one, the section width and height below read as 0, and the section workflow is
                // reset.
                if (panelDefForUnits != null)
                {
                    string units = "Unknown";
                    try
                    {
                        // INSUNITS is returned as a boxed short, so it is unboxed as short and
                        // then widened. Codes not in the switch are shown as "Unit(n)", and any
                        // failure leaves "Unknown".
                        int insUnits = (short)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("INSUNITS");
                        switch (insUnits)
                        {
                            case 1: units = "Inches"; break;
                            case 2: units = "Feet"; break;
                            case 4: units = "Millimeters"; break;
                            case 5: units = "Centimeters"; break;
                            case 6: units = "Meters"; break;
                            default: units = $"Unit({insUnits})"; break;
                        }
                    }
                    catch { }
                    simPlan.Drawing = new AutoFillSimulator.DrawingInfo
                    {
                        PanelWidth = panelDefForUnits.mWidth,
                        PanelHeight = panelDefForUnits.mHeight,
                        Units = units
                    };
                }

                mWriter.WriteMessage($"\nSimulation: {simPlan.Phase}, valid={simPlan.Valid}, {simPlan.Trades.Count} trades, {simPlan.TotalMoved} panels");

                // Violations are only logged here; whether the plan is applied is decided later by
                // the apply policy.
                if (simPlan.Violations.Count > 0)
                {
                    foreach (string v in simPlan.Violations)
                        mWriter.WriteMessage($"\n  VIOLATION: {v}");
                }

                // === Capture geometric sections for the Sections view ===
                {
                    // Sections are captured only when both panel dimensions are positive;
                    // otherwise the section workflow is reset, so earlier sections do not carry
                    // over.
                    double secW = simPlan.Drawing?.PanelWidth ?? 0.0;
                    double secH = simPlan.Drawing?.PanelHeight ?? 0.0;
                    if (secW > 0.0 && secH > 0.0)
                    {
                        SectionWorkflow.Capture(simPlan, panelsPerString, secW, secH);

                        // Section membership per group just captured.
                        var inSection = new HashSet<string>();
                        // Collects the handle of every group that belongs to any captured section,
                        // so that orphans can be found next.
                        if (SectionWorkflow.HasSections)
                        {
                            mWriter.WriteMessage(
                                $"\n[Sections] {SectionWorkflow.Sections.Count} candidate section(s) found.");
                            foreach (var s in SectionWorkflow.Sections)
                            {
                                foreach (var h in s.GroupHandles)
                                    inSection.Add(h);
                                // Shows the first eight characters of the section id, or the whole
                                // id when it is shorter, as in "ab12".
                                mWriter.WriteMessage(
                                    $"\n[Sections]   {string.Join("+", s.GroupNames)} (id {s.Id.Substring(0, System.Math.Min(8, s.Id.Length))}, {s.GroupHandles.Count} groups, {s.Alternatives.Count} alts)");
                            }
                        }

                        // Orphans: an infeasible group outside every
                        // section. Reported, then auto-resolved where possible.
                        {
                            // An orphan has panels, has a count that IsFeasibleCount rejects, and
                            // belongs to no captured section. Empty groups are never reported.
                            var orphans = simPlan.Groups
                                .Where(g => g.CurrentCount > 0 &&
                                            !PanelGroupTradeCalculator.IsFeasibleCount(panelsPerString, g.CurrentCount) &&
                                            !inSection.Contains(g.Handle))
                                .Select(g => $"{g.Name}({g.CurrentCount})");
                            var orphanList = orphans.ToList();
                            if (orphanList.Count > 0)
                                mWriter.WriteMessage($"\n[Sections] ORPHAN infeasible: {string.Join(", ", orphanList)}");

                            // Resolve infeasible groups, then absorb orphans.
                            var killBandResolutions = SectionWorkflow.AutoResolveInfeasibles(
                                panelsPerString, secW, secH,
                                onLog: msg => mWriter.WriteMessage($"\n[Sections]   {msg}"));
                            var absorbed = SectionWorkflow.AutoResolveOrphans(
                                panelsPerString, secW, secH,
                                onLog: msg => mWriter.WriteMessage($"\n[Sections]   {msg}"));
                            foreach (var a in absorbed)
                                mWriter.WriteMessage($"\n[Sections]   ORPHAN-ABSORBED: {a}");

                            // The plan is revalidated only when either step changed something, so
                            // the apply policy below judges the plan after resolution.
                            if (killBandResolutions.Count > 0 || absorbed.Count > 0)
                            {
                                // Re-validate the plan after the auto-resolve.
                                sim.Revalidate(simPlan);
                                mWriter.WriteMessage(
                                    $"\n[Sections]   Post-auto-resolve: valid={simPlan.Valid}, {simPlan.Violations.Count} remaining violation(s).");
                            }
                        }
                    }
                    else
                    {
                        SectionWorkflow.Reset();
                    }
                }

                // The decision rests only on validity, violations, notes and the trade and
                // correction counts.
                var decision = AutoFillApplyPolicy.Decide(
                    simPlan.Valid, simPlan.Violations, simPlan.Notes,
                    simPlan.Trades.Count, simPlan.Corrections.Count);

                // On abort, the plan is dumped to timestamped JSON and HTML files in the temp
                // folder; a failed write is only logged. The transaction is still committed, so
                // heal saves survive, and no trade is applied.
                if (decision == AutoFillApplyDecision.AbortEmpty)
                {
                    try
                    {
                        string tempPath = System.IO.Path.Combine(
                            System.IO.Path.GetTempPath(),
                            $"autofill_debug_ABORT_{System.DateTime.Now:yyyyMMdd_HHmmss}.json");
                        string json = Newtonsoft.Json.JsonConvert.SerializeObject(
                            new AutoFillSimulator(panelsPerString).SerializePlan(simPlan),
                            Newtonsoft.Json.Formatting.Indented);
                        System.IO.File.WriteAllText(tempPath, json);
                        mWriter.WriteMessage($"\nDebug dump (abort): {tempPath}");

                        string vizPath = System.IO.Path.Combine(
                            System.IO.Path.GetTempPath(),
                            $"autofill_viz_ABORT_{System.DateTime.Now:yyyyMMdd_HHmmss}.html");
                        System.IO.File.WriteAllText(vizPath, sim.GenerateHtml(simPlan));
                        mWriter.WriteMessage($"\nVisualization (abort): {vizPath}");
                    }
                    catch (System.Exception dmpEx)
                    {
                        mWriter.WriteMessage($"\nFailed to write abort debug dump: {dmpEx.Message}");
                    }

                    if (failedGroupCount > 0)
                        mWriter.WriteMessage($"\nAutoFill: {failedGroupCount} panel group(s) were left out after an error.");
                    mWriter.WriteMessage("\nSimulation produced invalid plan. Aborting.");
                    trans.Commit();
                    return result;
                }

                // A valid plan with nothing to change and an invalid plan with no possible trade
                // both end here. The transaction is committed, and pre-solve starts without the
                // snapshot, trades or snake walk.
                if (decision == AutoFillApplyDecision.NothingToDo)
                {
                    if (simPlan.Valid)
                        mWriter.WriteMessage("\nAll groups already have feasible panel counts. Nothing to do.");
                    else
                    {
                        foreach (string note in simPlan.Notes)
                            mWriter.WriteMessage($"\n{note}");
                        mWriter.WriteMessage("\nAutoFill: no adjacent trade was possible. Groups left for Solve.");
                    }
                    trans.Commit();
                    KickOffPreSolve(pgDatasByHandle, panelsPerString, cloudStrings);
                    return result;
                }

                // Even if not all groups could be fixed, apply trades for the groups that can be fixed
                if (decision == AutoFillApplyDecision.ApplyExcused)
                {
                    foreach (string note in simPlan.Notes)
                        mWriter.WriteMessage($"\n{note}");
                    // Count groups left for Solve
                    int excusedGroups = simPlan.Notes.Count(note => note.StartsWith("AutoFill: Group ", StringComparison.Ordinal));
                    mWriter.WriteMessage($"\nAutoFill: applied {simPlan.Trades.Count + simPlan.Corrections.Count} neighbour trade(s); {excusedGroups} group(s) left for Solve");
                }

                // === Snapshot before-state for REVERT-VISION ===
                var newSnapshot = new Dictionary<string, AutoFillSnapshotEntry>(StringComparer.OrdinalIgnoreCase);
                // Serializes every registered group, not just the ones that will change; groups
                // left unchanged are pruned from the snapshot after the transaction.
                foreach (var kvp in pgDatasByHandle)
                {
                    newSnapshot[kvp.Key] = new AutoFillSnapshotEntry
                    {
                        PanelGroupJson = Newtonsoft.Json.JsonConvert.SerializeObject(kvp.Value.panelGroupJson),
                        MatrixJson = Newtonsoft.Json.JsonConvert.SerializeObject(kvp.Value.matrixJson)
                    };
                }
                // The previous run's snapshot is replaced, even if no trade below ends up being
                // applied.
                _lastAutoFillSnapshot = newSnapshot;

                // === Trades ===
                foreach (AutoFillSimulator.SimTrade trade in simPlan.Trades)
                {
                    // A trade that names a group outside pgDatasByHandle, for example one excluded
                    // by targetGroupHandles, is skipped entirely.
                    if (!pgDatasByHandle.ContainsKey(trade.DonorHandle) || !pgDatasByHandle.ContainsKey(trade.ReceiverHandle))
                        continue;

                    PanelGroupData donor = pgDatasByHandle[trade.DonorHandle];
                    PanelGroupData receiver = pgDatasByHandle[trade.ReceiverHandle];

                    // Name the groups, not just the handles.
                    string donorName = donor.name;
                    string receiverName = receiver.name;
                    mWriter.WriteMessage($"\n  {receiverName}: taking {trade.Count} panels from {donorName} ({trade.DonorSide})");

                    // Each handle is removed from the donor's list, and the donor's matrix cell is
                    // cleared to an empty Id and Code 0. The handle is then appended to the
                    // receiver's list. The receiver's matrix is not touched here, since its block
                    // is rebuilt after saving.
                    foreach (string handle in trade.PanelHandles)
                    {
                        donor.panelGroupJson.PanelHandlesList.Remove(handle);
                        var dj = donor.matrixJson.GetPanel(handle);
                        if (dj != null) { dj.Id = ""; dj.Code = 0; }
                        receiver.panelGroupJson.PanelHandlesList.Add(handle);
                    }

                    // Before it is cleared, the receiver's added-handle list is folded into its
                    // main list, skipping handles that are already present in any casing; this
                    // happens only for groups that receive a trade.
                    foreach (string added in receiver.panelGroupJson.AddedPanelHandlesList)
                        if (!receiver.panelGroupJson.PanelHandlesList.Contains(added, StringComparer.OrdinalIgnoreCase))
                            receiver.panelGroupJson.PanelHandlesList.Add(added);
                    receiver.panelGroupJson.AddedPanelHandlesList.Clear();

                    // Both sides are marked for saving and rebuilding.
                    groupsNeedingSave.Add(trade.DonorHandle);
                    groupsNeedingSave.Add(trade.ReceiverHandle);
                    totalMoved += trade.Count;
                }

                // Apply colinearity corrections
                foreach (AutoFillSimulator.SimCorrection corr in simPlan.Corrections)
                {
                    // Corrections move handles between the two main lists only. Neither matrix is
                    // edited, and the added-handle lists are left alone.
                    if (!pgDatasByHandle.ContainsKey(corr.FromHandle) || !pgDatasByHandle.ContainsKey(corr.ToHandle))
                        continue;

                    PanelGroupData fromPg = pgDatasByHandle[corr.FromHandle];
                    PanelGroupData toPg = pgDatasByHandle[corr.ToHandle];

                    mWriter.WriteMessage($"\n  Correction: {corr.Reason}");

                    foreach (string handle in corr.PanelHandles)
                    {
                        fromPg.panelGroupJson.PanelHandlesList.Remove(handle);
                        toPg.panelGroupJson.PanelHandlesList.Add(handle);
                    }

                    groupsNeedingSave.Add(corr.FromHandle);
                    groupsNeedingSave.Add(corr.ToHandle);
                    // Each corrected handle counts as one moved panel toward the total.
                    totalMoved += corr.PanelHandles.Count;
                }

                // === Debug: Save JSON + HTML when AutoFillDebug is set ===
                if (mSettings.AutoFillDebug)
                {
                    try
                    {
                        string tempPath = System.IO.Path.Combine(
                            System.IO.Path.GetTempPath(),
                            $"autofill_debug_{System.DateTime.Now:yyyyMMdd_HHmmss}.json");
                        string json = Newtonsoft.Json.JsonConvert.SerializeObject(
                            new AutoFillSimulator(panelsPerString).SerializePlan(simPlan),
                            Newtonsoft.Json.Formatting.Indented);
                        System.IO.File.WriteAllText(tempPath, json);
                        mWriter.WriteMessage($"\nDebug dump: {tempPath}");

                        string vizPath = System.IO.Path.Combine(
                            System.IO.Path.GetTempPath(),
                            $"autofill_viz_{System.DateTime.Now:yyyyMMdd_HHmmss}.html");
                        System.IO.File.WriteAllText(vizPath, sim.GenerateHtml(simPlan));
                        mWriter.WriteMessage($"\nVisualization: {vizPath}");
                    }
                    catch (System.Exception dumpEx)
                    {
                        mWriter.WriteMessage($"\nFailed to write debug dump: {dumpEx.Message}");
                    }
                }

                // Commits the heal saves. The trades and corrections live only in the in-memory
                // JSON until the save transaction below.
                trans.Commit();
            } // End transaction - trades in panelGroupJson and matrixJson updated
            // Prune the static REVERT-VISION snapshot: keep only entries whose
            // group is part of THIS run's changeset.
            foreach (string stale in _lastAutoFillSnapshot.Keys.ToList())
            {
                // After pruning, the snapshot holds only groups marked for saving by a trade or
                // correction, so a revert restores exactly the groups this run changed.
                if (!groupsNeedingSave.Contains(stale))
                    _lastAutoFillSnapshot.Remove(stale);
            }

            // Save updated data for changed groups
            using (Transaction saveTrans = mDb.TransactionManager.StartTransaction())
            {
                // Each group is saved on its own: a failure is logged and the loop goes on. The
                // save transaction is still committed for the groups that succeeded.
                foreach (string pgHandle in groupsNeedingSave)
                {
                    try
                    {
                        // Writes the group header and then the record data from the updated
                        // in-memory JSON, and logs the new size of the main list.
                        PanelGroupData pgd = pgDatasByHandle[pgHandle];

                        UpdateGroupHeader(saveTrans, pgd);
                        SaveXRecordInline(saveTrans, pgd);
                        mWriter.WriteMessage($"\n  Saved {pgd.name}: {pgd.panelGroupJson.PanelHandlesList.Count} panels");
                    }
                    catch (System.Exception ex)
                    {
                        mWriter.WriteMessage($"\n  Error saving {pgHandle}: {ex.Message}");
                    }
                }
                saveTrans.Commit();
            }

            // === Rebuild phase ===
            // Every group whose assignment changed is rebuilt from its saved
            // assignment - rebuilds are independent, so each runs in its own
            // guard. The snapshot is remapped to the rebuilt block's handle.
            foreach (string handle in groupsNeedingSave)
            {
                // Each rebuild runs in its own transaction through the overload below, so one
                // failed rebuild leaves the others in place. The snapshot key is then remapped to
                // the handle the block carries after the rebuild.
                RebuildPanelGroupBlockFromPgd(
                    pgDatasByHandle[handle], panelsPerString, "AutoFillAllPanelGroups.Rebuild");
                AutoFillRevertLogic.RemapSnapshot(
                    _lastAutoFillSnapshot, handle, pgDatasByHandle[handle].blockObjectId.Handle.ToString());
            }


            mWriter.WriteMessage($"\nAuto-fill complete: {groupsNeedingSave.Count} groups modified, {totalMoved} panels moved.");

            // Pre-solve gets every registered group and the cloud strings, while the snake walk
            // gets the final plan. Both start only after saving and rebuilding.
            KickOffPreSolve(pgDatasByHandle, panelsPerString, cloudStrings);
            KickOffSnakeWalk(simPlan, pgDatasByHandle, panelsPerString);
            result[0] = "AutoAll";
            result[1] = totalMoved.ToString();
            return result;
        }

        // =========================================================================
        // Shared rebuild: rebuilds one group's block in its own transaction,
        // logging and reporting any failure.
        // =========================================================================

        private void RebuildPanelGroupBlockFromPgd(PanelGroupData pgd, int panelsPerString, string telemetryTag)
        {
            // A null group is ignored without a message.
            if (pgd == null) return;

            // Never rebuild against a missing setting: it would silently size the
            // rebuild to a guessed panels-per-string and wire the growth up wrongly.
            if (panelsPerString <= 0)
            {
                mWriter?.WriteMessage("\nSkipping rebuild of " + pgd.name + ": string length (modules per string) is not set - run Hardware Setup.");
                return;
            }

            // Only used to label the failure message; the handle of an invalid block id is never
            // read.
            string pgHandle = pgd.handle
                ?? (pgd.blockObjectId.IsValid ? pgd.blockObjectId.Handle.ToString() : "<unknown>");

            // Commits only when the rebuild returns normally. If it throws, the transaction is
            // disposed without a commit, the rebuild's changes to this group are discarded, and
            // the exception is logged and sent to telemetry under "BranchCmd." plus the caller's
            // tag.
            using (Transaction trans = mDb.TransactionManager.StartTransaction())
            {
                try
                {
                    RebuildPanelGroupBlockFromPgd(trans, pgd, panelsPerString, false);
                    trans.Commit();
                }
                catch (System.Exception ex)
                {
                    mWriter.WriteMessage($"\n  Exception rebuilding group {pgHandle}: {ex.Message}");
                    Telemetry.TrackException(ex, $"BranchCmd.{telemetryTag}");
                }
            }
        }
    }
} // end of ObteVio
