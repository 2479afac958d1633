using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CombinerPlacement;

namespace ObteVio
{
    /// <summary>
    /// Phase 2 PVCase parity - Slice 3: LEAFPVCASESOLVE command.
    ///
    /// Reads every panel group in the drawing, builds the v1
    /// <see cref="PanelGroupInputXY"/> input list (via
    /// <see cref="CombinerAutoCmd.BuildPanelGroupInputsWithDiagnostics"/>),
    /// builds the L2 snapshot list from App.gL2CollectorList, runs
    /// <see cref="PvcaseSolver.Solve"/> with the panels-per-string setting
    /// read from the drawing (falling back to the settings default), and
    /// writes the solver's per-panel L2/String tags back onto each panel
    /// group's matrix (batched through <see cref="BranchCmd.SaveBlockGroupDataBatch"/>).
    /// </summary>
    public class LeafPvcaseSolveCommand
    {
        /// <summary>
        /// Entry point for LEAFPVCASESOLVE. Every early exit records a Failed telemetry event, and
        /// any exception inside the lock is reported to the editor and telemetry instead of
        /// escaping to AutoCAD.
        /// </summary>
        [CommandMethodAttribute("LEAFPVCASESOLVE")]
        public void LeafPvcaseSolve()
        {
            Document acDoc = AcadApp.DocumentManager.MdiActiveDocument;
            if (acDoc is null) return;
            Editor acDocEd = acDoc.Editor;

            // The telemetry scope is opened before the try block, so it covers both the failure
            // paths and the success path.
            using var scope = Test1.Telemetry.Telemetry.BeginCommandScope("LEAFPVCASESOLVE");
            try
            {
                // The lock is held across reading, solving and saving, so the matrices written
                // back belong to the same read.
                using (DocumentLock acLckDoc = acDoc.LockDocument())
                {
                    CombinerAutoCmd autoCmd = new CombinerAutoCmd();
                    List<PanelGroupData> pgDataList = autoCmd.ReadAllPanelGroupData(true);
                    if (pgDataList is null || pgDataList.Count == 0)
                    {
                        acDocEd.WriteMessage("\nLEAFPVCASESOLVE: no panel groups found in the drawing. Create and Solve panel groups first.");
                        Test1.Telemetry.Telemetry.TrackEvent("LEAFPVCASESOLVE", new Dictionary<string, string>
                        {
                            ["command_status"] = "Failed",
                        });
                        return;
                    }

                    List<string> skipDiagnostics;
                    // Panel groups that cannot be turned into solver input are dropped here. Their
                    // reasons come back in skipDiagnostics, which this command does not print.
                    List<PanelGroupInputXY> groupInputs = CombinerAutoCmd.BuildPanelGroupInputsWithDiagnostics(pgDataList, out skipDiagnostics);
                    if (groupInputs is null || groupInputs.Count == 0)
                    {
                        acDocEd.WriteMessage("\nLEAFPVCASESOLVE: no usable panels in the panel groups.");
                        Test1.Telemetry.Telemetry.TrackEvent("LEAFPVCASESOLVE", new Dictionary<string, string>
                        {
                            ["command_status"] = "Failed",
                        });
                        return;
                    }

                    // Build the L2 snapshot list from the current App.gL2CollectorList.
                    // Refresh the list from the drawing first; a failure there is
                    // ignored and the list is snapshotted as it stands.
                    List<L2Snapshot> l2Snapshots = new List<L2Snapshot>();
                    // Failure to refresh is swallowed on purpose. The solver still runs against
                    // whatever inverters the global list already holds, and that list may be
                    // empty.
                    try
                    {
                        App.gDocumentEventHandler?.GetAllInverters(acDoc);
                    }
                    catch
                    {
                    }
                    // If the list is null, the solver gets zero L2 snapshots rather than aborting.
                    // The summary message will then report 0 L2 inverters.
                    if (App.gL2CollectorList != null)
                    {
                        // Each snapshot takes its XY from the block's insertion point.
                        foreach (Inverter l2 in App.gL2CollectorList)
                        {
                            l2Snapshots.Add(new L2Snapshot(
                                l2.mNumber,
                                new XY(l2.mInsertPt.X, l2.mInsertPt.Y),
                                l2.mHandle));
                        }
                    }

                    // Read the per-string panel count from this drawing's Design
                    // Profile (PanelsInSequence), falling back to the user's saved
                    // Settings value when a drawing has never been configured.
                    int panelsPerString = PvcaseSolver.ResolvePanelsPerString(
                        new DrawingProperties(acDoc).Default.PanelsInSequence,
                        ObteVio.Properties.Settings.Default.StringLength);
                    acDocEd.WriteMessage($"\nLEAFPVCASESOLVE: solving at {panelsPerString} panel(s) per string.");

                    // Solve writes its tags onto the PanelInputXY objects in groupInputs.
                    // BuildHandleAssignmentMap reads them from there rather than from result.
                    PvcaseSolveResult result = PvcaseSolver.Solve(groupInputs, l2Snapshots, panelsPerString);

                    // Map every solved panel's stable handle to its (L2, String) so
                    // the solver's tags can be written back onto the live panel-group
                    // matrices without guessing row/col indices.
                    Dictionary<string, (int L2Number, int StringNumber)> byPanelHandle = BuildHandleAssignmentMap(groupInputs);
                    // This must run before the save, because SaveBlockGroupDataBatch persists the
                    // same pgDataList objects that are changed here.
                    int panelsWritten = ApplyAssignmentsToMatrix(pgDataList, byPanelHandle);

                    // Persist the updated matrices so a reload (or another command's
                    // ReadAllPanelGroupData) sees the new assignments.
                    new BranchCmd(false).SaveBlockGroupDataBatch(pgDataList);

                    // PanelsAssigned comes from the solver, while panelsWritten counts matched
                    // matrix entries. The two differ when panel IDs do not match any solved
                    // handle.
                    acDocEd.WriteMessage(
                        $"\nLEAFPVCASESOLVE: solved {result.PanelsAssigned} panel(s) into " +
                        $"{result.StringsCreated} string(s) across {l2Snapshots.Count} L2 inverter(s); " +
                        $"{panelsWritten} panel assignment(s) written back to the drawing.");
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFPVCASESOLVE", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded",
                        ["count_panels_assigned"] = result.PanelsAssigned.ToString(),
                        ["count_strings_created"] = result.StringsCreated.ToString(),
                    });
                }
            }
            catch (System.Exception ex)
            {
                acDocEd.WriteMessage("\nLEAFPVCASESOLVE failed: " + ex.Message);
                Test1.Telemetry.Telemetry.TrackEvent("LEAFPVCASESOLVE", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed",
                });
                Test1.Telemetry.Telemetry.TrackException(ex, "LeafPvcaseSolveCommand.LeafPvcaseSolve");
            }
        }

        /// <summary>
        /// Maps each panel's stable AutoCAD handle to its solved (L2, String)
        /// pair. Panels without a handle are left out of the map.
        /// </summary>
        private static Dictionary<string, (int L2Number, int StringNumber)> BuildHandleAssignmentMap(List<PanelGroupInputXY> groupInputs)
        {
            // Matching ignores case, so a handle read as "1A3F" matches a panel Id stored as
            // "1a3f". If the same handle appears twice, the last assignment wins.
            var map = new Dictionary<string, (int L2Number, int StringNumber)>(StringComparer.OrdinalIgnoreCase);
            foreach (PanelGroupInputXY pg in groupInputs)
            {
                if (pg?.Panels is null) continue;
                foreach (PanelInputXY panel in pg.Panels)
                {
                    if (panel is null || string.IsNullOrEmpty(panel.Handle)) continue;
                    map[panel.Handle] = (panel.L2Number, panel.StringNumber);
                }
            }
            return map;
        }

        /// <summary>
        /// Writes each solved panel's L2/String tag back to its PanelJson in
        /// the live matrix graph. Returns the number of panel assignments
        /// actually written.
        /// </summary>
        private static int ApplyAssignmentsToMatrix(
            List<PanelGroupData> pgDataList,
            Dictionary<string, (int L2Number, int StringNumber)> byPanelHandle)
        {
            int updates = 0;

            foreach (PanelGroupData pgData in pgDataList)
            {
                // Groups without a matrix or rows are skipped silently and contribute nothing to
                // the count.
                if (pgData?.matrixJson?.Rows is null) continue;

                foreach (PanelRowJson row in pgData.matrixJson.Rows)
                {
                    if (row?.Panels is null) continue;
                    foreach (PanelJson panel in row.Panels)
                    {
                        if (panel is null || string.IsNullOrEmpty(panel.Id)) continue;
                        // PanelJson.Id is matched against the solver handle. Panels the solver did
                        // not tag keep their previous InverterId and StringInputNumber.
                        if (!byPanelHandle.TryGetValue(panel.Id, out var assignment)) continue;

                        panel.InverterId = assignment.L2Number;
                        panel.StringInputNumber = assignment.StringNumber;
                        updates++;
                    }
                }
            }

            return updates;
        }
    }
}
