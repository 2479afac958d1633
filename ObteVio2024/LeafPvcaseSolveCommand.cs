/*
 * Assigns the drawing's panels to L2 inverters and string numbers by running PvcaseSolver.Solve,
 * then saves those assignments back into the drawing. The panel group data is read through
 * CombinerAutoCmd and translated into solver inputs. The solver then runs against a snapshot of
 * the current L2 inverter list and a resolved panels-per-string target. The assignments are read
 * back from the solver's input objects into a handle-keyed map. That map is copied onto matching
 * panels in each group's matrixJson, and the same edited group objects are saved through
 * BranchCmd. Everything runs inside one document lock, and any exception ends in a failure message
 * and failure telemetry.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using PlacementPanelGroupInputXY = ObteVio.CombinerPlacement.PanelGroupInputXY;
using PlacementPanelInputXY = ObteVio.CombinerPlacement.PanelInputXY;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CombinerPlacement;
using ObteVio.Properties;

namespace ObteVio
{
    /// <summary>
    /// LEAFPVCASESOLVE — runs the PV Case Solver
    /// (PvcaseSolver.Solve) and writes each panel's InverterId /
    /// StringInputNumber back into the drawing.
    ///
    /// Pipeline: ReadAllPanelGroupData → BuildPanelGroupInputsWithDiagnostics
    /// (translates Leaf's per-panel records to the solver's
    /// CombinerPlacement.PanelGroupInputXY shape) → snapshot live L2
    /// inverter positions from App.gL2CollectorList → call PvcaseSolver.Solve
    /// at the resolved panels-per-string count → apply the per-panel
    /// assignments back into each group's MatrixJson →
    /// SaveBlockGroupDataBatch.
    /// </summary>
    public class LeafPvcaseSolveCommand
    {
        /// <summary>
        /// The whole sequence, from reading the panel groups to saving them back, runs inside one
        /// LockDocument scope, so there is no unlocked gap between the read and the write.
        /// </summary>
        [CommandMethod("LEAFPVCASESOLVE", CommandFlags.Modal)]
        public void LeafPvcaseSolve()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFPVCASESOLVE"))
            {
                try
                {
                    using (doc.LockDocument())
                    {
                        // CombinerAutoCmd serves only as a reader here. The returned
                        // PanelGroupData objects are later edited in place and saved, so this list
                        // is both the command's input and its output.
                        var runner = new CombinerAutoCmd();
                        List<PanelGroupData> pgDataList = runner.ReadAllPanelGroupData();
                        if (pgDataList == null || pgDataList.Count == 0)
                        {
                            ed.WriteMessage("\nLEAFPVCASESOLVE: no panel groups found in the drawing. " +
                                            "Create and Solve panel groups first.");
                            Test1.Telemetry.Telemetry.TrackEvent("LEAFPVCASESOLVE",
                                new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
                                {
                                    ["command_status"] = "Failed",
                                });
                            return;
                        }

                        // Translate Leaf panel records → solver-shape PanelGroupInputXY.
                        var groupInputs = CombinerAutoCmd.BuildPanelGroupInputsWithDiagnostics(
                            pgDataList, out _);
                        // The translation diagnostics are discarded. An input list that is null or
                        // empty after translation ends the command before any L2 lookup or solve.
                        if (groupInputs == null || groupInputs.Count == 0)
                        {
                            ed.WriteMessage("\nLEAFPVCASESOLVE: no usable panels in the panel groups.");
                            Test1.Telemetry.Telemetry.TrackEvent("LEAFPVCASESOLVE",
                                new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
                                {
                                    ["command_status"] = "Failed",
                                });
                            return;
                        }

                        // Snapshot live L2 positions.
                        var l2List = new List<L2Snapshot>();
                        // A null handler skips the call, and any exception from it is swallowed.
                        // The snapshot below is therefore built from whatever App.gL2CollectorList
                        // holds at this point, which may be nothing. The solver is still called
                        // when the snapshot is empty.
                        try { App.gDocumentEventHandler?.GetAllInverters(doc); } catch { }
                        if (App.gL2CollectorList != null)
                        {
                            // Only X and Y of each inverter insert point are copied, because the
                            // solver's XY type has no Z.
                            foreach (var inv in App.gL2CollectorList)
                            {
                                l2List.Add(new L2Snapshot(
                                    number: inv.mNumber,
                                    insertPt: new ObteVio.CombinerPlacement.XY(inv.mInsertPt.X, inv.mInsertPt.Y),
                                    handle: inv.mHandle));
                            }
                        }

                        // PanelsPerString resolution from the project's
                        // DrawingProperties.Default.PanelsInSequence, with
                        // Settings.Default.StringLength as the fallback.
                        int targetK = PvcaseSolver.ResolvePanelsPerString(
                            new DrawingProperties(doc).Default.PanelsInSequence,
                            Settings.Default.StringLength);
                        ed.WriteMessage($"\nLEAFPVCASESOLVE: solving at {targetK} panel(s) per string.");

                        // Run the solver.
                        var result = PvcaseSolver.Solve(groupInputs, l2List, targetK);

                        // Apply per-panel assignments back to the matrix.
                        var byHandle = BuildHandleAssignmentMap(groupInputs);
                        // BuildHandleAssignmentMap reads L2Number and StringNumber from the
                        // groupInputs panel objects after Solve, so it must run after Solve. The
                        // returned count covers only matrix panels whose Id matched a handle, so
                        // it can differ from result.PanelsAssigned.
                        int updatedPanels = ApplyAssignmentsToMatrix(pgDataList, byHandle);

                        // Persist back to the drawing.
                        var writer = new BranchCmd(debug: false);
                        // This saves the same pgDataList objects that ApplyAssignmentsToMatrix
                        // edited in place; without this call the assignments would exist only in
                        // memory.
                        writer.SaveBlockGroupDataBatch(pgDataList);

                        ed.WriteMessage(
                            $"\nLEAFPVCASESOLVE: solved {result.PanelsAssigned} panel(s) into " +
                            $"{result.StringsCreated} string(s) across {l2List.Count} L2 inverter(s); " +
                            $"{updatedPanels} panel assignment(s) written back to the drawing.");
                        Test1.Telemetry.Telemetry.TrackEvent("LEAFPVCASESOLVE",
                            new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
                            {
                                ["command_status"] = "Succeeded",
                                ["count_panels_assigned"] = result.PanelsAssigned.ToString(),
                                ["count_strings_created"] = result.StringsCreated.ToString(),
                            });
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from reading, solving, applying or saving all land here, after
                    // the document lock has been released. A failure before
                    // SaveBlockGroupDataBatch leaves the stored group data unwritten.
                    ed.WriteMessage("\nLEAFPVCASESOLVE failed: " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFPVCASESOLVE",
                        new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["command_status"] = "Failed",
                        });
                    Test1.Telemetry.Telemetry.TrackException(ex, "LeafPvcaseSolveCommand.LeafPvcaseSolve");
                }
            }
        }

        /// <summary>
        /// Map each solver PanelGroupInputXY's panel.Handle to the
        /// assignment values stored on its PanelInputXY after Solve()
        /// has run: a handle → (L2Number, StringNumber) read-back over
        /// the input list.
        /// </summary>
        private static Dictionary<string, (int l2Num, int strNum)> BuildHandleAssignmentMap(
            List<PlacementPanelGroupInputXY> groupInputs)
        {
            // Handles compare case-insensitively, so a matrix panel Id of "1a3f" matches a solver
            // handle of "1A3F". When two input panels share a handle, the later one's values
            // replace the earlier one's.
            var map = new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase);
            foreach (PlacementPanelGroupInputXY gi in groupInputs)
            {
                if (gi?.Panels == null) continue;
                foreach (PlacementPanelInputXY p in gi.Panels)
                {
                    // Null groups, null panels and panels without a handle add nothing to the map,
                    // so any matrix panels tied to them keep their old values.
                    if (p == null || string.IsNullOrEmpty(p.Handle)) continue;
                    map[p.Handle] = (p.L2Number, p.StringNumber);
                }
            }
            return map;
        }

        /// <summary>
        /// Walk each group's MatrixJson and write the matching
        /// per-panel assignment back into the JSON tree. Returns the
        /// number of panel entries updated. Panels with no handle
        /// match in the map keep their pre-existing InverterId /
        /// StringInputNumber values untouched.
        /// </summary>
        private static int ApplyAssignmentsToMatrix(
            List<PanelGroupData> pgDataList,
            Dictionary<string, (int l2Num, int strNum)> byHandle)
        {
            // The count tallies matches, not changes: a panel that already held the solver's
            // values still adds one.
            int updated = 0;
            foreach (PanelGroupData pg in pgDataList)
            {
                if (pg?.matrixJson?.Rows == null) continue;
                foreach (PanelRowJson row in pg.matrixJson.Rows)
                {
                    if (row?.Panels == null) continue;
                    foreach (PanelJson panel in row.Panels)
                    {
                        if (panel == null || string.IsNullOrEmpty(panel.Id)) continue;
                        // Example: a matrix holds panels with Ids A, B and C, and the map holds
                        // only A and C. A and C are rewritten and the method returns 2, while B
                        // keeps its previous InverterId and StringInputNumber.
                        if (!byHandle.TryGetValue(panel.Id, out var assignment)) continue;
                        panel.InverterId = assignment.l2Num;
                        panel.StringInputNumber = assignment.strNum;
                        updated++;
                    }
                }
            }
            return updated;
        }
    }
}
