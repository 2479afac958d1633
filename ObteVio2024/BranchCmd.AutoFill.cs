/*
 * Balances panel counts across every panel group in model space so that each group's count suits
 * the string length. It reads each group's stored JSON, locates its planned panels as simulation
 * panels with grid positions, and hands those groups to the orchestrator, which plans trades and
 * corrections between them. The plan may then be refined by the section workflow, and an apply
 * policy decides whether to abort, do nothing or apply. Applying changes only the in-memory JSON,
 * after taking a snapshot. Modified groups are then saved in a second transaction and rebuilt one
 * transaction each, and the snapshot is re-keyed to the new block handles. The method shares
 * `panelGroups`, `plannedByKey`, `modifiedHandles` and the `_lastAutoFillSnapshot` field across
 * these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Test1;
using Newtonsoft.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Auto-fills all panel groups: plans trades between neighbouring groups so each
        /// reaches a feasible panel count, then applies, saves and rebuilds them.
        /// </summary>
        public string[] AutoFillAllPanelGroups(HashSet<string> targetGroupHandles = null)
        {
            // Every early return leaves both entries null; only a run that reaches the apply steps
            // sets them to "AutoAll" and the moved count.
            string[] result = new string[2];
            int totalPanelsMoved = 0;
            // Called before `mInstallationDesign` is compared with the ground constant further
            // down.
            SetInstallationDesign();
            int panelsPerString = mSettings.NumPanelsInSequence;
            // When the settings value is zero or negative, the command's own sequence length is
            // used instead; if that is also non-positive, the later rebuild skips each group with
            // a message.
            if (panelsPerString <= 0) panelsPerString = mPanelsInSequence;

            // `panelGroups` and `plannedByKey` share the same keys (the key of record), and both
            // are filled together. The indexer lookup of `plannedByKey` during trades depends on
            // this.
            var panelGroups = new Dictionary<string, PanelGroupData>();
            var plannedByKey = new Dictionary<string, List<string>>();
            // Holds the key of every group that is a donor, receiver or correction end; only these
            // are saved, rebuilt and kept in the snapshot.
            var modifiedHandles = new HashSet<string>();
            int telemetryFailures = 0;
            AutoFillSimulator.SimPlan plan = null;
            List<AutoFillSimulator.SimGroup> modelPanelGroups;
            List<CloudAutofillClient.StringAssignment> capturedCloudStrings = null;

            // Step 1: Collect all panel groups
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                modelPanelGroups = new List<AutoFillSimulator.SimGroup>();
                // The backquote escapes the first asterisk in the AutoCAD wildcard, so only
                // inserts of anonymous blocks whose names start with "*U" in the Model layout are
                // selected.
                var groupFilter = new TypedValue[]
                {
                    new TypedValue((int)DxfCode.Start, "INSERT"),
                    new TypedValue((int)DxfCode.LayoutName, "Model"),
                    new TypedValue((int)DxfCode.BlockName, "`*U*")
                };
                SelectionResult groupSelResult = mPrompt.SelectAll(groupFilter);

                if (groupSelResult.Status == PromptResultStatus.OK)
                {
                    if (groupSelResult != null)
                    {
                    // Created empty and passed to every `HealMatrixPositions` and
                    // `TryLocateCompositePanel` call, so all groups in this run share it; its keys
                    // ignore case.
                    var handleToPosition = new Dictionary<string,
                        Dictionary<string, Rectangle>>(StringComparer.OrdinalIgnoreCase);

                    var groupDataList = new List<PanelGroupData>();
                    foreach (ObjectId id in groupSelResult)
                    {
                        // A group whose data cannot be read is counted as a failure and skipped,
                        // and the remaining inserts are still read.
                        try
                        {
                            PanelGroupData pgd = ReadBlockGroupData(tr, id);
                            // Inserts with no panel-group JSON are not treated as panel groups and
                            // are skipped without a message.
                            if (pgd?.panelGroupJson == null) continue;
                            groupDataList.Add(pgd);
                        }
                        catch (Exception ex)
                        {
                            telemetryFailures++;
                            mWriter.WriteMessage(
                                $"\n[AutoFill] Panel group {id.Handle}: left out of the balance after an error: {ex.Message}");
                        }
                    }

                    // Groups without module slots that do not use in-block panel
                    // references take part in the strung partition.
                    var zonedGroups = groupDataList
                        .Where(pgd => pgd.panelGroupJson.ModuleSlots <= 0
                                      && !pgd.panelGroupJson.UsesInBlockPanelRefs)
                        .ToList();

                    // One strung partition for the whole drawing: strung panels are
                    // distributed across these groups once, here.
                    var groupMembers = StrungCoverage.GroupMembers(zonedGroups.Select(
                        pgd => new GroupPanels(pgd.name, pgd.matrixJson,
                            StrungCoverage.GroupPanelHandles(pgd.panelGroupJson))).ToList());
                    // Each group's planned handles, in auto-balance order.
                    var amendPlanned = new Dictionary<PanelGroupData, List<string>>();
                    // `groupMembers` comes back in the same order as `zonedGroups`, so index i
                    // pairs each group with its share of the strung partition.
                    for (int i = 0; i < zonedGroups.Count; i++)
                    {
                        var pgd = zonedGroups[i];
                        amendPlanned[pgd] = StrungCoverage.InAutoBalanceOrder(
                            groupMembers[i], pgd.panelGroupJson.PanelHandlesList,
                            pgd.panelGroupJson.AddedPanelHandlesList);
                    }

                    // Groups outside the zoned set have no entry in `amendPlanned` and fall back
                    // to their main handle list as the planned set.
                    foreach (var pgd in groupDataList)
                    {
                        try
                        {
                        List<string> planned;
                        if (!amendPlanned.TryGetValue(pgd, out planned))
                            planned = pgd.panelGroupJson.PanelHandlesList;
                        // A group with no planned panels never reaches `panelGroups`, so no trade
                        // or correction can touch it.
                        if (planned == null || planned.Count == 0) continue;

                        // Key of record: the group's handle, or its block's handle.
                        string keyOfRecord = pgd.handle ?? pgd.blockObjectId.Handle.ToString();
                        // Honour the caller's target set.
                        if (targetGroupHandles != null && !targetGroupHandles.Contains(keyOfRecord.ToUpper()))
                            continue;

                        // The target check above compares the upper-cased key, so a caller's set
                        // must hold upper-case handles. A null set lets every group through.
                        panelGroups[keyOfRecord] = pgd;
                        plannedByKey[keyOfRecord] = planned;

                        // Restore stored matrix positions and save them when any were restored.
                        int healed = HealMatrixPositions(tr, pgd, handleToPosition);
                        // A healed group is saved at once in this read transaction, whether or not
                        // any trade later touches it.
                        if (healed > 0)
                        {
                            SaveXRecordInline(tr, pgd);
                            mWriter.WriteMessage(
                                $"\n[AutoFill] {pgd.name}: restored stored positions for {healed} panel(s).");
                        }

                        // Count planned panels that are not on the group's main handle list.
                        var mainHandles = new HashSet<string>(
                            pgd.panelGroupJson.PanelHandlesList ?? new List<string>(),
                            StringComparer.OrdinalIgnoreCase);
                        // The comparison ignores case. For example, 12 planned handles of which 10
                        // are on the main list give `crossGroup` = 2.
                        int crossGroup = planned.Count(handle => !mainHandles.Contains(handle));
                        if (crossGroup > 0)
                        {
                            mWriter.WriteMessage(
                                $"\n[AutoFill] {pgd.name}: counting {crossGroup} panel(s) held outside its main handle list.");
                        }

                        var simPanels = new List<AutoFillSimulator.SimPanel>();
                        // Holds only matrix cells with a non-empty id and Code 1, keyed without
                        // regard to case, so the upper-cased lookup below still matches.
                        var mplPanelLookup = new Dictionary<string, PanelJson>(StringComparer.OrdinalIgnoreCase);
                        if (pgd.matrixJson?.Rows != null)
                        {
                            foreach (var row in pgd.matrixJson.Rows)
                                foreach (var p in row.Panels)
                                    if (!string.IsNullOrEmpty(p.Id) && p.Code == 1)
                                        mplPanelLookup[p.Id] = p;
                        }
                        int locateFailures = 0;
                        foreach (var h in planned)
                        {
                            // Simulation panels carry upper-cased handles, so the grid and trade
                            // steps see one spelling per panel.
                            string upperH = h.ToUpper();
                            // A handle containing a colon does not go through the database handle
                            // lookup. It is placed from its matrix cell first, and otherwise
                            // through `TryLocateCompositePanel`.
                            if (h.Contains(":"))
                            {
                                // A matrix cell at exactly (0, 0) counts as having no stored
                                // position and falls through to the locate call.
                                if (mplPanelLookup.TryGetValue(upperH, out var mpl)
                                    && (mpl.X != 0 || mpl.Y != 0))
                                {
                                    var sp = new AutoFillSimulator.SimPanel(upperH, mpl.X, mpl.Y);
                                    sp.Angle = mpl.Angle;
                                    simPanels.Add(sp);
                                    continue;
                                }
                                if (TryLocateCompositePanel(tr, h, pgd.panelGroupJson.InstallationDesign,
                                        handleToPosition, out var located))
                                {
                                    simPanels.Add(new AutoFillSimulator.SimPanel(
                                        upperH, located.mCentrePt.X, located.mCentrePt.Y)
                                    { Angle = located.mAngle });
                                }
                                else
                                {
                                    locateFailures++;
                                }
                                // A composite handle is either added or counted as a failure here,
                                // and never reaches the database lookup below.
                                continue;
                            }

                            // A plain handle that does not resolve, or resolves to something that
                            // is not an `Entity`, is counted as a locate failure and left out.
                            ObjectId realId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, h);
                            if (realId == ObjectId.Null) { locateFailures++; continue; }
                            Entity ent = tr.GetObject(realId, OpenMode.ForRead) as Entity;
                            if (ent == null) { locateFailures++; continue; }

                            // The angle is the block rotation plus the definition's base angle (0
                            // without a definition) for block references, or comes from a `Panel`
                            // built on the polyline. Other entity types keep the SimPanel's
                            // default angle.
                            var pt = GetEntityCentre(ent, pgd.panelDef, pgd.panelGroupJson.InstallationDesign);
                            var sp2 = new AutoFillSimulator.SimPanel(upperH, pt.X, pt.Y);
                            if (ent is BlockReference br)
                                sp2.Angle = br.Rotation + (pgd.panelDef?.mBaseAngle ?? 0);
                            else if (ent is Polyline pl)
                            {
                                var p = new Panel(pl, pgd.panelDef, pgd.panelGroupJson.InstallationDesign);
                                sp2.Angle = p.mAngle;
                            }
                            simPanels.Add(sp2);
                        }

                        // Panels that could not be located are left out of `simPanels`, so the
                        // simulated count can be lower than the planned count.
                        if (locateFailures > 0)
                        {
                            mWriter.WriteMessage(
                                $"\n[AutoFill] {pgd.name}: {locateFailures} panel(s) could not be located and were left out of the balance.");
                        }

                        // Record each located panel's grid position from the matrix.
                        if (pgd.matrixJson?.Rows != null)
                        {
                            // `ToDictionary` throws on a duplicate handle (ignoring case); the
                            // per-group catch then leaves the whole group out of the balance.
                            var simByHandle = simPanels.ToDictionary(
                                p => p.Handle, StringComparer.OrdinalIgnoreCase);
                            for (int r = 0; r < pgd.matrixJson.Rows.Count; r++)
                            {
                                var row = pgd.matrixJson.Rows[r];
                                for (int c = 0; c < row.Panels.Count; c++)
                                {
                                    var p = row.Panels[c];
                                    // Matrix ids are matched to the upper-cased simulation handles
                                    // without regard to case; cells whose panel was not located
                                    // are skipped.
                                    if (!string.IsNullOrEmpty(p.Id) && simByHandle.ContainsKey(p.Id))
                                    {
                                        simByHandle[p.Id].GridRow = r;
                                        simByHandle[p.Id].GridCol = c;
                                    }
                                }
                            }
                        }

                        var simGroup = new AutoFillSimulator.SimGroup();
                        simGroup.Handle = keyOfRecord;
                        simGroup.Name = pgd.name;
                        // The centroid is the mean of the located panel positions. For example,
                        // panels at X = 0, 2 and 4 give `CentroidX` = 2. With no located panels it
                        // is 0.
                        simGroup.CentroidX = simPanels.Count > 0 ? simPanels.Average(p => p.X) : 0;
                        simGroup.CentroidY = simPanels.Count > 0 ? simPanels.Average(p => p.Y) : 0;
                        // `OriginalPanels` holds clones, while `CurrentPanels` is the list the
                        // simulator works on.
                        simGroup.OriginalPanels = simPanels.Select(p => p.Clone()).ToList();
                        simGroup.CurrentPanels = simPanels;
                        // Grid size comes from the matrix, even when no panels were located.
                        simGroup.GridRows = pgd.matrixJson?.Rows?.Count ?? 0;
                        // The column count is the longest row. Rows of 5, 7 and 6 panels give 7
                        // columns, so shorter rows leave null cells at their ends.
                        simGroup.GridCols = (pgd.matrixJson?.Rows?.Count > 0)
                            ? pgd.matrixJson.Rows.Max(r => r.Panels.Count) : 0;
                        if (simGroup.GridRows > 0 && simGroup.GridCols > 0)
                        {
                            simGroup.Grid = new AutoFillSimulator.SimPanel[simGroup.GridRows, simGroup.GridCols];
                            foreach (var p in simPanels)
                            {
                                // A panel whose recorded grid position is negative or beyond the
                                // array is kept in `CurrentPanels` but not placed in the grid.
                                if (p.GridRow >= 0 && p.GridCol >= 0
                                    && p.GridRow < simGroup.GridRows && p.GridCol < simGroup.GridCols)
                                {
                                    simGroup.Grid[p.GridRow, p.GridCol] = p;
                                }
                            }
                            // Extremes are computed only when a grid exists; groups with an empty
                            // matrix skip this call.
                            simGroup.ComputeExtremes();
                        }
                        // Stamp zone metadata; the elevation zone is taken from the
                        // group's first panel.
                        simGroup.ElectricalZoneName = pgd.panelGroupJson.ElectricalZoneName;
                        // The elevation zone is looked up from the first handle of the main list,
                        // not the planned list, and stays unset when that list is null or empty.
                        var firstPanelHandle = pgd.panelGroupJson.PanelHandlesList?.FirstOrDefault();
                        if (!string.IsNullOrEmpty(firstPanelHandle))
                            simGroup.ElevationZoneName =
                                mDrawingProperties.Default.GetElevationZoneForPanel(firstPanelHandle);
                        // A group is added only after every step above succeeds.
                        modelPanelGroups.Add(simGroup);
                        }
                        catch (Exception ex)
                        {
                            // `panelGroups` and `plannedByKey` were already filled for this key,
                            // so a group that fails here stays in them while it is missing from
                            // `modelPanelGroups`.
                            telemetryFailures++;
                            mWriter.WriteMessage(
                                $"\n[AutoFill] Panel group {pgd.name} ({pgd.handle ?? pgd.blockObjectId.Handle.ToString()}): " +
                                $"left out of the balance after an error: {ex.Message}");
                        }
                    }
                    }
                }

            // This count combines read failures and failures while building simulation groups.
            if (telemetryFailures > 0)
            {
                mWriter.WriteMessage(
                    $"\n[AutoFill] {telemetryFailures} panel group(s) left out of the balance after an error (see above).");
            }

            // Step 2: Plan trades between the collected groups.
            if (modelPanelGroups.Count == 0)
            {
                // The read transaction is still committed before returning, so any healed
                // positions saved above are kept.
                mWriter.WriteMessage("\nNo panel groups found in drawing.");
                tr.Commit();
                return result;
            }

            // The same `RunGroundMount` entry is called either way; only the `GroundMode` option
            // follows this flag.
            bool grdMountDetected = mInstallationDesign == AppConstants.Ground;
            if (grdMountDetected)
            {
                mWriter.WriteMessage("\n[AutoFill] Ground mount - trying BalanceSweepBidirectional (BalanceSweep fallback), exact-n targets, no same-side repeats");
            }

            // Panel dimensions for the orchestrator, taken from the first group
            // with a panel definition.
            var refPanelForDims = panelGroups.Values.FirstOrDefault(p => p.panelDef != null)?.panelDef;
            // Panel width and height are passed as 0 when no collected group has a panel
            // definition.
            var orchestratorResult = AutoFillOrchestrator.RunGroundMount(
                modelPanelGroups,
                panelsPerString,
                new AutoFillOrchestrator.Options
                {
                    GroundMode = grdMountDetected,
                    UseOptimalSolver = true,
                    PanelWidth = refPanelForDims?.mWidth ?? 0,
                    PanelHeight = refPanelForDims?.mHeight ?? 0
                });

            // The simulator is kept to revalidate the plan after section resolution and to render
            // the HTML views.
            var sim = orchestratorResult.Simulator;
            plan = orchestratorResult.Plan;
            capturedCloudStrings = orchestratorResult.CloudStrings;
            foreach (string logLine in orchestratorResult.Log)
                mWriter.WriteMessage("\n[AutoFill] " + logLine);

            // Stamp drawing metadata into the plan.
            var refPanelDef = panelGroups.Values.FirstOrDefault(p => p.panelDef != null)?.panelDef;
            // Drawing info is set only when some group has a panel definition; otherwise the
            // section dimensions below are 0 and the section workflow is reset.
            if (refPanelDef != null)
            {
                string unitsDesc = "Unknown";
                try
                {
                    // INSUNITS codes 1, 2, 4, 5 and 6 are the standard AutoCAD unit codes named
                    // here; any other code is shown as a raw number, and a failed read or cast
                    // leaves "Unknown".
                    var raw = (short)Application.GetSystemVariable("INSUNITS");
                    switch (raw)
                    {
                        case 1: unitsDesc = "Inches"; break;
                        case 2: unitsDesc = "Feet"; break;
                        case 4: unitsDesc = "Millimeters"; break;
                        case 5: unitsDesc = "Centimeters"; break;
                        case 6: unitsDesc = "Meters"; break;
                        default: unitsDesc = $"Unit({raw})"; break;
                    }
                }
                catch { }
                plan.Drawing = new AutoFillSimulator.DrawingInfo
                {
                    PanelWidth = refPanelDef.mWidth,
                    PanelHeight = refPanelDef.mHeight,
                    Units = unitsDesc
                };
            }

            mWriter.WriteMessage($"\nSimulation: {plan.Phase}, valid={plan.Valid}, " +
                $"{plan.Trades.Count} trades, {plan.TotalMoved} panels");

            if (plan.Violations.Count > 0)
            {
                foreach (var v in plan.Violations)
                    mWriter.WriteMessage($"\n  VIOLATION: {v}");
            }

            double sectionPW = plan.Drawing?.PanelWidth ?? 0;
            double sectionPH = plan.Drawing?.PanelHeight ?? 0;
            // Both panel dimensions must be positive for section capture; otherwise any earlier
            // section state is cleared.
            bool sectionGeometryAvailable = sectionPW > 0 && sectionPH > 0;
            if (sectionGeometryAvailable)
            {
                SectionWorkflow.Capture(plan, panelsPerString, sectionPW, sectionPH);
                // Collects the handles of every group that belongs to any candidate section, so
                // orphan reporting can leave them out.
                var inSection = new HashSet<string>();
                if (SectionWorkflow.HasSections)
                {
                    mWriter.WriteMessage($"\n[Sections] {SectionWorkflow.Sections.Count} candidate section(s) found.");
                    foreach (var sec in SectionWorkflow.Sections)
                    {
                        foreach (var h in sec.GroupHandles) inSection.Add(h);
                        // The section id is shortened to at most 8 characters; shorter ids are
                        // printed whole.
                        mWriter.WriteMessage($"\n[Sections]   {string.Join("+", sec.GroupNames)} (id {sec.Id.Substring(0, Math.Min(8, sec.Id.Length))}, {sec.GroupHandles.Count} groups, {sec.Alternatives.Count} alts)");
                    }
                }

                // Report infeasible groups that no section covers.
                var orphans = plan.Groups
                    .Where(g => g.CurrentCount > 0
                                && !PanelGroupTradeCalculator.IsFeasibleCount(panelsPerString, g.CurrentCount)
                                && !inSection.Contains(g.Handle))
                    .Select(g => $"{g.Name}({g.CurrentCount})")
                    .ToList();
                // Orphans are groups with panels whose count is infeasible for the string length
                // and which no section covers.
                if (orphans.Count > 0)
                    mWriter.WriteMessage($"\n[Sections] ORPHAN infeasible: {string.Join(", ", orphans)}");

                void BalanceStatus(string msg) => mWriter.WriteMessage("\n[Sections]   " + msg);
                // Infeasibles are resolved before orphans, and both calls share the dimensions,
                // the limit argument and the status callback that prefixes "[Sections]".
                var sectionResolvedInfeasibles = SectionWorkflow.AutoResolveInfeasibles(
                    panelsPerString, sectionPW, sectionPH, 3, BalanceStatus);
                var sectionResolvedOrphans = SectionWorkflow.AutoResolveOrphans(
                    panelsPerString, sectionPW, sectionPH, 3, BalanceStatus);
                foreach (var msg in sectionResolvedOrphans)
                    mWriter.WriteMessage($"\n[Sections]   ORPHAN-ABSORBED: {msg}");

                // Revalidation runs only when either resolver reports a change, so `plan.Valid`
                // and `plan.Violations` match the section changes before the apply policy reads
                // them.
                if (sectionResolvedInfeasibles.Count > 0 || sectionResolvedOrphans.Count > 0)
                {
                    sim.Revalidate(plan);
                    mWriter.WriteMessage(string.Format(
                        "\n[Sections]   Post-auto-resolve: valid={0}, {1} remaining violation(s).",
                        plan.Valid, plan.Violations.Count));
                }
            }
            else
            {
                SectionWorkflow.Reset();
            }

            // Any decision other than `Abort` or `NothingToDo` falls through to the snapshot and
            // apply steps; `ApplyWithLeftGroups` only adds extra messages first.
            var applyDecision = AutoFillApplyPolicy.Decide(
                plan.Valid, plan.Violations, plan.Notes, plan.Trades.Count, plan.Corrections.Count);
            if (applyDecision == AutoFillApplyDecision.Abort)
            {
                // Always dump on abort.
                try
                {
                    // The abort dump is written whatever the `AutoFillDebug` setting is. Files go
                    // to the temp folder and are time-stamped to the second, so two aborts in the
                    // same second reuse a name.
                    string debugPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                        $"autofill_debug_ABORT_{DateTime.Now:yyyyMMdd_HHmmss}.json");
                    // A fresh simulator serves only to serialise the plan; the HTML view uses the
                    // orchestrator's simulator.
                    var sim2 = new AutoFillSimulator(panelsPerString);
                    var json = JsonConvert.SerializeObject(sim2.SerializePlan(plan), Formatting.Indented);
                    System.IO.File.WriteAllText(debugPath, json);
                    mWriter.WriteMessage("\nDebug dump (abort): " + debugPath);

                    string vizPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                        $"autofill_viz_ABORT_{DateTime.Now:yyyyMMdd_HHmmss}.html");
                    System.IO.File.WriteAllText(vizPath, sim.GenerateHtml(plan));
                    mWriter.WriteMessage("\nVisualization (abort): " + vizPath);
                }
                catch (Exception ex)
                {
                    mWriter.WriteMessage($"\nFailed to write abort debug dump: {ex.Message}");
                }
                // Surface the per-group failure count so an aborted run is never silent about it.
                if (telemetryFailures > 0)
                {
                    mWriter.WriteMessage(
                        $"\nAutoFill: {telemetryFailures} panel group(s) were left out after an error.");
                }
                mWriter.WriteMessage("\nSimulation produced invalid plan. Aborting.");
                // On abort nothing is applied or saved beyond healed positions, and neither
                // pre-solve nor snake walk is started.
                tr.Commit();
                return result;
            }

            if (applyDecision == AutoFillApplyDecision.NothingToDo)
            {
                // Nothing is moved: the groups are left as they are.
                if (plan.Valid)
                {
                    mWriter.WriteMessage("\nAll groups already have feasible panel counts. Nothing to do.");
                }
                else
                {
                    foreach (var note in plan.Notes) mWriter.WriteMessage("\n" + note);
                    mWriter.WriteMessage("\nAutoFill: no adjacent trade was possible. Groups left for Solve.");
                }
                // No trades are applied here, but pre-solve still starts on the collected groups;
                // snake walk does not.
                tr.Commit();
                KickOffPreSolve(panelGroups, panelsPerString, capturedCloudStrings);
                return result;
            }

            if (applyDecision == AutoFillApplyDecision.ApplyWithLeftGroups)
            {
                foreach (var note in plan.Notes) mWriter.WriteMessage("\n" + note);
                // Say how many groups still need Solve.
                int openSeams = plan.Notes.Count(note => note.StartsWith(
                    "AutoFill: Group ", StringComparison.Ordinal));
                mWriter.WriteMessage($"\nAutoFill: applied {plan.Trades.Count + plan.Corrections.Count} " +
                    $"neighbour trade(s); {openSeams} group(s) left for Solve");
            }

            // Snapshot BEFORE the panel moves so progressive undo can restore the
            // auto-fill batch.
            var autoFillSnapshot = new Dictionary<string, AutoFillSnapshotEntry>(StringComparer.OrdinalIgnoreCase);
            // Each collected group's JSON is serialised before any trade changes it. The snapshot
            // replaces the previous run's field and is pruned to modified groups after the read
            // transaction ends.
            foreach (var kv in panelGroups)
            {
                autoFillSnapshot[kv.Key] = new AutoFillSnapshotEntry
                {
                    PanelGroupJson = JsonConvert.SerializeObject(kv.Value.panelGroupJson),
                    MatrixJson = JsonConvert.SerializeObject(kv.Value.matrixJson)
                };
            }
            _lastAutoFillSnapshot = autoFillSnapshot;

            // Step 3: Apply moves to live data
            foreach (var trade in plan.Trades)
            {
                // A trade that names a group missing from `panelGroups` is skipped whole: it is
                // not counted, and neither side is marked modified.
                if (!panelGroups.ContainsKey(trade.DonorHandle) ||
                    !panelGroups.ContainsKey(trade.ReceiverHandle))
                    continue;

                var donor = panelGroups[trade.DonorHandle];
                var receiver = panelGroups[trade.ReceiverHandle];

                string donorName = donor.name;
                string receiverName = receiver.name;

                mWriter.WriteMessage($"\n  {receiverName}: taking {trade.Count} panels from {donorName} ({trade.DonorSide})");

                foreach (var handle in trade.PanelHandles)
                {
                    // The handle is removed from the donor's main list, or from its added list
                    // when it was not on the main list.
                    if (!donor.panelGroupJson.PanelHandlesList.Remove(handle))
                        donor.panelGroupJson.AddedPanelHandlesList.Remove(handle);

                    // Clearing the donor's matrix cell (empty Id, Code 0) keeps it out of the Code
                    // 1 lookups used when panels are located. The receiver's matrix is not touched
                    // here.
                    var panelJson = donor.matrixJson.GetPanel(handle);
                    if (panelJson != null)
                    {
                        panelJson.Id = "";
                        panelJson.Code = 0;
                    }

                    receiver.panelGroupJson.PanelHandlesList.Add(handle);
                }
                // Added panels counted in the receiver's planned set move to its main list first;
                // the added-panel list is then emptied after each trade, so any stale
                // additions are dropped once the receiver holds the traded panels on its main
                // list.
                var receiverPlanned = plannedByKey[trade.ReceiverHandle];
                // `ToList` materialises the filter before `AddRange`, since the filter reads the
                // same main list that is being appended to.
                receiver.panelGroupJson.PanelHandlesList.AddRange(receiver.panelGroupJson.AddedPanelHandlesList
                    .Where(ah => receiverPlanned.Contains(ah, StringComparer.OrdinalIgnoreCase)
                                 && !receiver.panelGroupJson.PanelHandlesList.Contains(ah, StringComparer.OrdinalIgnoreCase))
                    .ToList());
                // Because the list is cleared after every trade, a second trade to the same
                // receiver finds no added panels left to promote.
                receiver.panelGroupJson.AddedPanelHandlesList.Clear();
                modifiedHandles.Add(trade.DonorHandle);
                modifiedHandles.Add(trade.ReceiverHandle);
                // The total adds `trade.Count`, while corrections below add the number of handles
                // they actually move.
                totalPanelsMoved += trade.Count;
            }

            // Apply Wrong-Side Corrections
            foreach (var correction in plan.Corrections)
            {
                if (!panelGroups.ContainsKey(correction.FromHandle) ||
                    !panelGroups.ContainsKey(correction.ToHandle))
                    continue;

                var fromGroup = panelGroups[correction.FromHandle];
                var toGroup = panelGroups[correction.ToHandle];

                mWriter.WriteMessage($"\n  Correction: {correction.Reason}");

                foreach (var handle in correction.PanelHandles)
                {
                    // Corrections remove handles from the main list only, unlike trades, which
                    // also try the added list.
                    fromGroup.panelGroupJson.PanelHandlesList.Remove(handle);

                    var panelJson = fromGroup.matrixJson.GetPanel(handle);
                    if (panelJson != null)
                    {
                        panelJson.Id = "";
                        panelJson.Code = 0;
                    }

                    toGroup.panelGroupJson.PanelHandlesList.Add(handle);
                }

                modifiedHandles.Add(correction.FromHandle);
                modifiedHandles.Add(correction.ToHandle);
                totalPanelsMoved += correction.PanelHandles.Count;
            }

            // Step 4: Save debug dump + visualization if enabled
            if (mSettings.AutoFillDebug)
            {
                try
                {
                    string debugPath = System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(),
                        $"autofill_debug_{DateTime.Now:yyyyMMdd_HHmmss}.json");
                    var sim2 = new AutoFillSimulator(panelsPerString);
                    var json = JsonConvert.SerializeObject(sim2.SerializePlan(plan), Formatting.Indented);
                    System.IO.File.WriteAllText(debugPath, json);
                    mWriter.WriteMessage("\nDebug dump: " + debugPath);

                    string vizPath = System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(),
                        $"autofill_viz_{DateTime.Now:yyyyMMdd_HHmmss}.html");
                    var html = sim.GenerateHtml(plan);
                    System.IO.File.WriteAllText(vizPath, html);
                    mWriter.WriteMessage("\nVisualization: " + vizPath);
                }
                catch (Exception ex)
                {
                    mWriter.WriteMessage($"\nFailed to write debug dump: {ex.Message}");
                }
            }

            // Trades and corrections so far changed only in-memory JSON objects; they are written
            // to the drawing in the next transaction.
            tr.Commit();
            }

            // Drop snapshot entries for groups this run did not modify.
            foreach (var staleKey in _lastAutoFillSnapshot.Keys.ToList())
            {
                // After pruning, the snapshot holds only groups that a trade or correction
                // touched, keyed the same way as `panelGroups`.
                if (!modifiedHandles.Contains(staleKey)) _lastAutoFillSnapshot.Remove(staleKey);
            }

            // Step 5: Write back XRecords
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                // Each group is saved on its own try, so one failure is logged and the rest still
                // commit. A group that failed to save is still rebuilt below.
                foreach (var handle in modifiedHandles)
                {
                    try
                    {
                        var pgd = panelGroups[handle];
                        UpdateGroupHeader(tr, pgd);
                        SaveXRecordInline(tr, pgd);
                        mWriter.WriteMessage($"\n  Saved {pgd.name}: {pgd.panelGroupJson.PanelHandlesList.Count} panels");
                    }
                    catch (Exception ex)
                    {
                        mWriter.WriteMessage($"\n  Error saving {handle}: {ex.Message}");
                    }
                }
                tr.Commit();
            }

            // Step 5.5: rebuild every modified panel-group block, each in its own
            // transaction, so the new layout becomes visible. The rebuild replaces the
            // block reference, so the snapshot is re-keyed to the new block handle.
            foreach (var handle in modifiedHandles)
            {
                // Each rebuild runs in its own transaction, so a failure in one group does not
                // roll back the others.
                RebuildPanelGroupBlockFromPgd(panelGroups[handle], panelsPerString,
                    "AutoFillAllPanelGroups.Rebuild");
                // `blockObjectId` is read after the rebuild so the snapshot entry moves from the
                // old key to the new block handle.
                AutoFillRevertLogic.RemapSnapshot(
                    _lastAutoFillSnapshot, handle, panelGroups[handle].blockObjectId.Handle.ToString());
            }

            mWriter.WriteMessage($"\nAuto-fill complete: {modifiedHandles.Count} groups modified, {totalPanelsMoved} panels moved.");

            // Pre-solve is started before snake walk, and both get the same `panelGroups` and
            // string length.
            KickOffPreSolve(panelGroups, panelsPerString, capturedCloudStrings);
            KickOffSnakeWalk(plan, panelGroups, panelsPerString);
            result[0] = "AutoAll";
            result[1] = totalPanelsMoved.ToString();
            return result;
        }

        /// <summary>
        /// Wraps the transactional rebuild overload: it opens a transaction, calls the overload
        /// with false, and commits only if it returns. On an exception the message is logged and
        /// tracked under "BranchCmd." plus the tag, and disposing the uncommitted transaction
        /// aborts its changes.
        /// </summary>
        private void RebuildPanelGroupBlockFromPgd(PanelGroupData pgd, int panelsPerString, string telemetryTag)
        {
            if (pgd == null) return;
            // A non-positive string length skips the rebuild with a message instead of calling the
            // overload.
            if (panelsPerString <= 0)
            {
                mWriter?.WriteMessage("\nSkipping rebuild of " + pgd.name + ": string length (modules per string) is not set - run Hardware Setup.");
                return;
            }

            // Messages name the group by its handle, else by its block handle when the block id is
            // valid, else by "<unknown>".
            string groupLabel = pgd.handle
                ?? (pgd.blockObjectId.IsValid ? pgd.blockObjectId.Handle.ToString() : "<unknown>");
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                try
                {
                    RebuildPanelGroupBlockFromPgd(tr, pgd, panelsPerString, false);
                    tr.Commit();
                }
                catch (Exception ex)
                {
                    mWriter.WriteMessage("\n  Exception rebuilding group " + groupLabel + ": " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd." + telemetryTag);
                }
            }
        }
    }
}
