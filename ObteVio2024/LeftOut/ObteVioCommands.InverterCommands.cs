/*
 * AutoCAD command entry points that place, move, position and wire string inverters, assign
 * strings to devices, route feeders and swap strings. Each command runs the same pipeline: it tags
 * Telemetry.CurrentCommand, starts a CommandOutcome, opens a perf scope, then checks login, the
 * active drawing, the hardware configuration and, for some commands, the NEC edition gate. It then
 * hands the work to a worker object (StringHomeRunCmd, BranchCmd or OptiHomerunCmd), reads a
 * PvcaseParityElectricalStatus snapshot of the drawing, and sorts the run into success or partial
 * with a metrics dictionary. Move and position follow up with optimized homerun routing for the
 * one inverter, while the add commands compare device counts before and after placement. A finally
 * block always reports the outcome and clears the telemetry command, except in Swap, which records
 * no outcome at all.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System.Collections.Generic;
using ObteVio.Palette.Steps.Helpers;
using ObteVio.Palette.Steps.PvcaseParity;
using Test1.Util;
using Test1.Telemetry;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;

namespace ObteVio
{
    public partial class ObteVioCommands
    {
        /// <summary>
        /// Public path for moving a string inverter (routes to StringHomeRunCmd.InverterMove)
        /// </summary>
        [CommandMethod("ObteVio", "MoveInv", "MoveInv", CommandFlags.Modal)]
        public void InverterMove()
        {
            // Set first so every event and exception tracked during this run is tagged MoveInv;
            // the finally block clears it on every exit path, including the early returns below.
            Telemetry.CurrentCommand = "MoveInv";
            // Created outside the try so both the catch and the finally can reach it; each early
            // return keeps whatever Fail recorded, and the finally reports it.
            CommandOutcome outcome = CommandOutcome.Start("MoveInv");
            try
            {
                // The using ends before the finally runs, so the perf scope is disposed before the
                // outcome is shown and tracked.
                using (ObteVio.Diagnostics.PerfScope perf = BeginPerformanceCommand("MoveInv", trackUsage: true, writeSummary: true))
                {
                    Telemetry.TrackEvent("MoveInv");
                    // Login is checked before anything touches the drawing; on failure the third
                    // Fail argument names LEAFLOGIN, while the later gates name BranchOptions or
                    // the command itself.
                    if (!checkAuthentication())
                    {
                        outcome.Fail("MoveInv did not run: login required.", "Authenticate first, then rerun MoveInv.", "LEAFLOGIN");
                        return;
                    }

                    // MdiActiveDocument is null when no drawing is active, so this check must come
                    // before every use of doc.Editor below.
                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc == null)
                    {
                        outcome.Fail("MoveInv did not run: no active drawing.", "Open a drawing, then rerun MoveInv.", "MoveInv");
                        return;
                    }

                    // Hardware is checked before the NEC gate here; AddInverter runs these two
                    // checks in the reverse order.
                    if (!IsHardwareConfigured(doc.Editor))
                    {
                        outcome.Fail("MoveInv did not run: hardware is not configured.", "Configure module and hardware settings, then rerun MoveInv.", "BranchOptions");
                        return;
                    }

                    // NEC edition gate - see NecEditionGate.
                    if (!NecEditionGate.Ensure(doc)) return;

                    StringHomeRunCmd cmd = new StringHomeRunCmd(false);
                    // Returns the index of the moved inverter, or null when no inverter was moved;
                    // that null decides both whether homeruns are rerouted and which outcome is
                    // reported.
                    int? movedInverterIndex = cmd.InverterMove(ObjectId.Null, false, Test1.Util.DemoCmd.demoActive);

                    // Re-optimize homeruns whenever an inverter was moved (idx != null).
                    bool needsHomerunRecalc = false;
                    // Rerouting runs only for a real index, and only for that one inverter, not
                    // the whole drawing.
                    if (movedInverterIndex.HasValue)
                    {
                        {
                            doc.Editor.WriteMessage($"\n\nRunning optimized homerun routing for inverter {movedInverterIndex.Value}...");
                            // A reroute failure is caught here so the move itself still counts;
                            // the failure becomes a warning and sets needsHomerunRecalc, which
                            // forces the partial outcome below even when cable runs exist.
                            try
                            {
                                OptiHomerunCmd optiHomerunCmd = new OptiHomerunCmd();
                                optiHomerunCmd.RunForInverter(movedInverterIndex.Value);
                            }
                            catch (Exception optiEx)
                            {
                                doc.Editor.WriteMessage($"\nWarning: Could not run optimized homeruns: {optiEx.Message}");
                                // Tracked under its own context name, so a reroute failure can be
                                // told apart from a whole-command failure, which is tracked as
                                // MoveInv in the outer catch.
                                Telemetry.TrackException(optiEx, "Commands.InverterMove.OptiHomerun");
                                needsHomerunRecalc = true;
                                outcome.AddWarning($"Optimized homerun reroute failed: {optiEx.Message}");
                            }
                        }
                    }

	                    // Read after any rerouting so the counts match the drawing the user now
	                    // sees; it is read even when nothing moved, so the partial outcome still
	                    // carries metrics.
	                    PvcaseParityElectricalStatus status = PvcaseParityElectricalStatus.ReadCurrentDrawing();
	                    // A null index is stored as 0 under moved_inverter, the same value as a
	                    // real inverter 0, so the outcome kind, not this metric, shows whether
	                    // anything moved.
	                    Dictionary<string, int> metrics = new Dictionary<string, int>
                    {
                        ["moved_inverter"] = movedInverterIndex ?? 0,
                        ["dc_homeruns"] = status.DcHomeruns,
                        ["feeder_cables"] = status.FeederCables,
                        ["cable_runs"] = status.CableRuns,
                        ["strings"] = status.Strings,
                        ["devices"] = status.Devices
	                    };

	                    // Three cases: no index gives partial; a moved inverter with a clean
	                    // reroute and at least one cable run gives success; anything else gives
	                    // partial. For example, inverter 3 moved, reroute fine and CableRuns 12
	                    // gives "Moved inverter 3; 12 DC cable run(s) detected."; the same move
	                    // with CableRuns 0, or with RunForInverter throwing, falls to the last
	                    // branch.
	                    if (movedInverterIndex == null)
	                    {
	                        outcome.MarkPartial("MoveInv completed with no inverter moved.", "Pick an inverter to move, then confirm the new location.", metrics);
	                    }
	                    else if (!needsHomerunRecalc && status.CableRuns > 0)
	                    {
	                        outcome.Succeed("MoveInv moved inverter and rerouted cabling.", $"Moved inverter {movedInverterIndex.Value}; {status.CableRuns} DC cable run(s) detected.", metrics);
	                    }
	                    else
	                    {
	                        outcome.MarkPartial("MoveInv moved inverter but cabling needs review.", "Rerun HomerunsAuto or RouteL2Feeders before exporting.", metrics);
	                        // A next command is suggested only on this branch; the no-move partial
	                        // above leaves SuggestedNextCommand as Start set it.
	                        outcome.SuggestedNextCommand = "HomerunsAuto";
	                    }
	                }
	            }
	            catch (Exception ex)
	            {
                // Uses ?. on the document because the exception can come from the login check,
                // before the document was read, or after the drawing closed.
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nMoveInv failed: " + ex.Message);
                Telemetry.TrackException(ex, "MoveInv");
                // ex.ToString() supplies the exception type, message and stack trace as the
                // outcome detail, while the short message stays in the summary.
                outcome.Fail("MoveInv failed: " + ex.Message, ex.ToString(), "MoveInv");
            }
            finally
            {
                // Runs on every path (success, partial, each gate return and each exception), so
                // each run reports one outcome. The NEC gate return records no Fail, so there the
                // outcome is reported in whatever state Start left it.
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Alternate spelling of the PositionInv command (runs PositionInv)
        /// </summary>
        [CommandMethod("ObteVio", "PostionInv", "PostionInv", CommandFlags.Modal)]
        
        public void PostionInv()
        {
            // The scope wraps the call, but PositionInv sets and then clears
            // Telemetry.CurrentCommand itself, so once it returns the current command is null
            // while this scope is still open.
            using (Telemetry.BeginCommandScope("PostionInv"))
            {
                Telemetry.TrackEvent("PostionInv");
                // Delegates fully, so every gate, metric and outcome report is PositionInv's own.
                PositionInv();
            }
        }

        [CommandMethod("ObteVio", "PositionInv", "PositionInv", CommandFlags.Modal)]
        public void PositionInv()
        {
            // Follows the same pipeline as MoveInv; only the edit-mode argument, the message text,
            // the metric key and the telemetry contexts differ.
            Telemetry.CurrentCommand = "PositionInv";
            CommandOutcome outcome = CommandOutcome.Start("PositionInv");
            try
            {
                using (ObteVio.Diagnostics.PerfScope perf = BeginPerformanceCommand("PositionInv", trackUsage: true, writeSummary: true))
                {
                    Telemetry.TrackEvent("PositionInv");
                    if (!checkAuthentication())
                    {
                        outcome.Fail("PositionInv did not run: login required.", "Authenticate first, then rerun PositionInv.", "LEAFLOGIN");
                        return;
                    }

                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc == null)
                    {
                        outcome.Fail("PositionInv did not run: no active drawing.", "Open a drawing, then rerun PositionInv.", "PositionInv");
                        return;
                    }

                    if (!IsHardwareConfigured(doc.Editor))
                    {
                        outcome.Fail("PositionInv did not run: hardware is not configured.", "Configure module and hardware settings, then rerun PositionInv.", "BranchOptions");
                        return;
                    }

                    // NEC edition gate - see NecEditionGate.
                    if (!NecEditionGate.Ensure(doc)) return;

                    // PositionInv == MoveInv with editMode forced true.
                    StringHomeRunCmd cmd = new StringHomeRunCmd(false);
                    // Same StringHomeRunCmd entry as MoveInv, with the same return rule: an index
                    // when an inverter was placed, null when none was.
                    int? positionedInverterIndex = cmd.InverterMove(ObjectId.Null, true, Test1.Util.DemoCmd.demoActive);

                    // Re-optimize when an inverter was (re)placed (idx != null).
                    bool needsHomerunRecalc = false;
                    // Homerun rerouting is limited to the placed inverter, as in MoveInv.
                    if (positionedInverterIndex.HasValue)
                    {
                        {
                            doc.Editor.WriteMessage($"\n\nRunning optimized homerun routing for inverter {positionedInverterIndex.Value}...");
                            // A reroute error is downgraded to a warning and marks cabling for
                            // review, so the placement is still kept and reported.
                            try
                            {
                                OptiHomerunCmd optiHomerunCmd = new OptiHomerunCmd();
                                optiHomerunCmd.RunForInverter(positionedInverterIndex.Value);
                            }
                            catch (Exception optiEx)
                            {
                                doc.Editor.WriteMessage($"\nWarning: Could not run optimized homeruns: {optiEx.Message}");
                                // Distinct telemetry context from the outer PositionInv catch.
                                Telemetry.TrackException(optiEx, "Commands.PositionInv.OptiHomerun");
                                needsHomerunRecalc = true;
                                outcome.AddWarning($"Optimized homerun reroute failed: {optiEx.Message}");
                            }
                        }
                    }

	                    // Snapshot taken after rerouting, so CableRuns reflects any new homeruns.
	                    PvcaseParityElectricalStatus status = PvcaseParityElectricalStatus.ReadCurrentDrawing();
	                    // A null index is stored as 0 under positioned_inverter, so this value
	                    // alone cannot tell "nothing placed" from inverter 0.
	                    Dictionary<string, int> metrics = new Dictionary<string, int>
                    {
                        ["positioned_inverter"] = positionedInverterIndex ?? 0,
                        ["dc_homeruns"] = status.DcHomeruns,
                        ["feeder_cables"] = status.FeederCables,
                        ["cable_runs"] = status.CableRuns,
                        ["strings"] = status.Strings,
                        ["devices"] = status.Devices
	                    };

	                    // Example: inverter 5 placed, reroute succeeded and CableRuns 8 gives
	                    // Succeed with "Positioned inverter 5; 8 DC cable run(s) detected."; a
	                    // reroute exception or CableRuns 0 gives the review partial pointing to
	                    // HomerunsAuto.
	                    if (positionedInverterIndex == null)
	                    {
	                        outcome.MarkPartial("PositionInv completed with no inverter positioned.", "Pick an inverter to position, then confirm the location.", metrics);
	                    }
	                    else if (!needsHomerunRecalc && status.CableRuns > 0)
	                    {
	                        outcome.Succeed("PositionInv positioned inverter and rerouted cabling.", $"Positioned inverter {positionedInverterIndex.Value}; {status.CableRuns} DC cable run(s) detected.", metrics);
	                    }
	                    else
	                    {
	                        outcome.MarkPartial("PositionInv positioned inverter but cabling needs review.", "Rerun HomerunsAuto or RouteL2Feeders before exporting.", metrics);
	                        // Set only on the review branch, matching the rerun advice in the
	                        // message.
	                        outcome.SuggestedNextCommand = "HomerunsAuto";
	                    }
	                }
	            }
	            catch (Exception ex)
	            {
                // Guarded with ?. since the failure may come before or after a document was
                // available.
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nPositionInv failed: " + ex.Message);
                Telemetry.TrackException(ex, "PositionInv");
                outcome.Fail("PositionInv failed: " + ex.Message, ex.ToString(), "PositionInv");
            }
            finally
            {
                // Reports exactly once per run and clears the tag, so later commands' telemetry is
                // not attributed to PositionInv.
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Public path for adding a string inverter (routes to BranchCmd.InverterAdd)
        /// </summary>
        [CommandMethod("ObteVio", "AddInverter", "AddInverter", CommandFlags.Modal)]
        public void InverterAdd()
        {
            // Measures success as a rise in device count across placement rather than by any
            // return value from the worker.
            Telemetry.CurrentCommand = "AddInverter";
            CommandOutcome outcome = CommandOutcome.Start("AddInverter");
            try
            {
                using (ObteVio.Diagnostics.PerfScope perf = BeginPerformanceCommand("AddInverter", trackUsage: true, writeSummary: true))
                {
                    Telemetry.TrackEvent("AddInverter");
                    if (!checkAuthentication())
                    {
                        outcome.Fail("AddInverter did not run: login required.", "Authenticate first, then rerun AddInverter.", "LEAFLOGIN");
                        return;
                    }

                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc == null)
                    {
                        outcome.Fail("AddInverter did not run: no active drawing.", "Open a drawing, then rerun AddInverter.", "AddInverter");
                        return;
                    }

                    // NEC edition gate first, then hardware.
                    if (!NecEditionGate.Ensure(doc))
                    {
                        // Unlike the other gates here, this return records no Fail, so the
                        // reported outcome is whatever Start set up.
                        return;
                    }

                    // Checked after the NEC gate, the reverse of MoveInv and PositionInv.
                    if (!IsHardwareConfigured(doc.Editor))
                    {
                        outcome.Fail("AddInverter did not run: hardware is not configured.", "Configure module and hardware settings, then rerun AddInverter.", "BranchOptions");
                        return;
                    }

	                    // Taken before placement so the result can be judged as a change in
	                    // Devices rather than an absolute count.
	                    PvcaseParityElectricalStatus before = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    BranchCmd cmd = new BranchCmd(false);
                    // Single placement passes false as the first argument; AddAllInverters calls
                    // the same method with true.
                    cmd.InverterAdd(false, Test1.Util.DemoCmd.demoActive);
                    // Runs after placement and before the second snapshot, so the after-counts
                    // reflect the drawing once the masks are applied.
                    AcadCommandBase.EnsureEquipmentMasks(doc.Database);
	                    PvcaseParityElectricalStatus after = PvcaseParityElectricalStatus.ReadCurrentDrawing();
	                    // Both devices_before and devices are kept so the reported delta can be
	                    // checked against the metrics.
	                    Dictionary<string, int> metrics = new Dictionary<string, int>
                    {
                        ["devices_before"] = before.Devices,
                        ["devices"] = after.Devices,
                        ["strings"] = after.Strings,
                        ["dc_homeruns"] = after.DcHomeruns,
                        ["feeder_cables"] = after.FeederCables,
                        ["cable_runs"] = after.CableRuns
	                    };

	                    // Example: before 4 devices, after 5 gives "1 new device(s); 5 total
	                    // device(s) detected.". Equal counts, or a lower count after, gives the
	                    // partial outcome suggesting AddInverter again.
	                    if (after.Devices > before.Devices)
	                    {
	                        outcome.Succeed("AddInverter placed device equipment.", $"{after.Devices - before.Devices} new device(s); {after.Devices} total device(s) detected.", metrics);
	                    }
	                    else
	                    {
	                        outcome.MarkPartial("AddInverter completed but no new device was detected.", "Pick an inverter location, or use LEAFDEVICESPATTERN/AddAllInverters for automatic placement.", metrics);
	                        // Suggests rerunning itself, since the message asks the user to pick a
	                        // location.
	                        outcome.SuggestedNextCommand = "AddInverter";
	                    }
	                }
	            }
	            catch (Exception ex)
	            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nAddInverter failed: " + ex.Message);
                Telemetry.TrackException(ex, "AddInverter");
                outcome.Fail("AddInverter failed: " + ex.Message, ex.ToString(), "AddInverter");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Public path for automatic device and inverter placement (routes to BranchCmd.InverterAdd)
        /// </summary>
        [CommandMethod("ObteVio", "AddAllInverters", "AddAllInverters", CommandFlags.Modal)]
        public void InverterAddAll()
        {
            // Automatic counterpart of AddInverter; this command has no NEC gate and wraps
            // placement in its own error handling.
            Telemetry.CurrentCommand = "AddAllInverters";
            CommandOutcome outcome = CommandOutcome.Start("AddAllInverters");
            try
            {
                using (ObteVio.Diagnostics.PerfScope perf = BeginPerformanceCommand("AddAllInverters", trackUsage: true, writeSummary: true))
                {
                    Telemetry.TrackEvent("AddAllInverters");
                    if (!checkAuthentication())
                    {
                        outcome.Fail("AddAllInverters did not run: login required.", "Authenticate first, then rerun AddAllInverters.", "LEAFLOGIN");
                        return;
                    }

                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc == null)
                    {
                        outcome.Fail("AddAllInverters did not run: no active drawing.", "Open a drawing, then rerun AddAllInverters.", "AddAllInverters");
                        return;
                    }

                    // Only login, drawing and hardware gate this command; the NEC edition gate is
                    // not called here.
                    if (!IsHardwareConfigured(doc.Editor))
                    {
                        outcome.Fail("AddAllInverters did not run: hardware is not configured.", "Configure module and hardware settings, then rerun AddAllInverters.", "BranchOptions");
                        return;
                    }

	                    // Snapshot before placement so the device delta can be computed
	                    // afterwards.
	                    PvcaseParityElectricalStatus before = PvcaseParityElectricalStatus.ReadCurrentDrawing();

                    // Placement is wrapped so any failure is reported to the user
                    // and telemetry instead of reaching AutoCAD unhandled.
                    try
                    {
                        // Same BranchCmd entry as AddInverter, with true for automatic placement;
                        // masks are applied inside the same try, so a mask failure is reported the
                        // same way.
                        BranchCmd cmd = new BranchCmd(false);
                        cmd.InverterAdd(true, Test1.Util.DemoCmd.demoActive);
                        AcadCommandBase.EnsureEquipmentMasks(doc.Database);
                    }
                    catch (Exception ex)
                    {
                        // The ?. is not needed here because doc was already checked; the type name
                        // is included so the user sees the kind of exception, not just its
                        // message.
                        doc?.Editor.WriteMessage("\nAddAllInverters failed: "
                            + ex.GetType().Name + ": " + ex.Message + "\n");
                        // A modal box blocks until the user dismisses it, so the error cannot be
                        // missed in the command line; the outcome report in finally still follows.
                        System.Windows.Forms.MessageBox.Show(
                            "Place All Equipment hit an unexpected error and stopped.\n\n"
                            + ex.GetType().Name + ": " + ex.Message + "\n\n"
                            + "Try \"Place Inverter\" one at a time instead, or send a "
                            + "bug report with this drawing. AutoCAD remains open - your "
                            + "previous work is intact.",
                            "Branch - Place All Equipment failed",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Hand);
                        // The telemetry call is wrapped in an empty catch so a telemetry failure
                        // cannot replace the placement error before Fail is recorded.
                        try { Telemetry.TrackException(ex, "InverterAddAll"); } catch { }
                        // Points to AddInverter as the next command, matching the box's advice to
                        // place one at a time.
                        outcome.Fail("AddAllInverters failed: " + ex.Message, ex.ToString(), "AddInverter");
                        // Returning from inside the using and the outer try disposes the perf
                        // scope and still runs the finally, so this Fail is reported; the outer
                        // catch never sees this exception.
                        return;
                    }
	                    // Read only when placement finished without throwing.
	                    PvcaseParityElectricalStatus after = PvcaseParityElectricalStatus.ReadCurrentDrawing();
	                    Dictionary<string, int> metrics = new Dictionary<string, int>
                    {
                        ["devices_before"] = before.Devices,
                        ["devices"] = after.Devices,
                        ["strings"] = after.Strings,
                        ["dc_homeruns"] = after.DcHomeruns,
                        ["feeder_cables"] = after.FeederCables,
                        ["cable_runs"] = after.CableRuns
	                    };

	                    // Example: before 0 devices, after 12 gives "12 new device(s); 12 total
	                    // device(s) detected."; no increase gives the partial result pointing to
	                    // LEAFDEVICESPATTERN.
	                    if (after.Devices > before.Devices)
	                    {
	                        outcome.Succeed("AddAllInverters placed device equipment.", $"{after.Devices - before.Devices} new device(s); {after.Devices} total device(s) detected.", metrics);
	                    }
	                    else
	                    {
	                        outcome.MarkPartial("AddAllInverters completed but no new devices were detected.", "Use LEAFDEVICESPATTERN or AddInverter if automatic placement did not find eligible panel groups.", metrics);
	                        outcome.SuggestedNextCommand = "LEAFDEVICESPATTERN";
	                    }
	                }
	            }
	            catch (Exception ex)
	            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nAddAllInverters failed: " + ex.Message);
                Telemetry.TrackException(ex, "AddAllInverters");
                outcome.Fail("AddAllInverters failed: " + ex.Message, ex.ToString(), "AddAllInverters");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Assigns strings with no NEC gate; success is judged only on absolute counts in one
        /// snapshot taken afterwards.
        /// </summary>
        [CommandMethod("ObteVio", "AssignStrings", "AssignStrings", CommandFlags.Modal)]
        public void AssignStrings()
        {
            Telemetry.CurrentCommand = "AssignStrings";
            CommandOutcome outcome = CommandOutcome.Start("AssignStrings");
            try
            {
                using (ObteVio.Diagnostics.PerfScope perf = BeginPerformanceCommand("AssignStrings", trackUsage: true, writeSummary: true))
                {
                    Telemetry.TrackEvent("AssignStrings");
                    if (!checkAuthentication())
                    {
                        outcome.Fail("AssignStrings did not run: login required.", "Authenticate first, then rerun AssignStrings.", "LEAFLOGIN");
                        return;
                    }

                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc == null)
                    {
                        outcome.Fail("AssignStrings did not run: no active drawing.", "Open a drawing, then rerun AssignStrings.", "AssignStrings");
                        return;
                    }

                    if (!IsHardwareConfigured(doc.Editor))
                    {
                        outcome.Fail("AssignStrings did not run: hardware is not configured.", "Configure module and hardware settings, then rerun AssignStrings.", "BranchOptions");
                        return;
                    }
                    // cloud:false - LEAFASSIGNSTRINGSCLOUD runs the cloud variant.

                    BranchCmd cmd = new BranchCmd(false);
                    // No before-snapshot is taken, so a drawing that already had strings and
                    // devices reports success even if this call changed nothing.
                    cmd.AssignStrings(false);
	                    PvcaseParityElectricalStatus status = PvcaseParityElectricalStatus.ReadCurrentDrawing();
	                    Dictionary<string, int> metrics = new Dictionary<string, int>
                    {
                        ["strings"] = status.Strings,
                        ["devices"] = status.Devices,
                        ["dc_homeruns"] = status.DcHomeruns,
                        ["feeder_cables"] = status.FeederCables,
                        ["cable_runs"] = status.CableRuns
	                    };

	                    // Both counts must be positive. Example: 40 strings and 3 devices gives
	                    // "40 string(s), 3 device(s) detected."
	                    if (status.Strings > 0 && status.Devices > 0)
	                    {
	                        outcome.Succeed("AssignStrings completed string assignment.", $"{status.Strings} string(s), {status.Devices} device(s) detected.", metrics);
	                    }
	                    else
	                    {
	                        outcome.MarkPartial("AssignStrings completed but string assignment is not ready.", "Run Step 8 stringing and place devices before rerunning AssignStrings.", metrics);
	                        // Missing strings take priority: 0 strings suggests SolveAuto whatever
	                        // the device count; strings present but 0 devices suggests
	                        // LEAFDEVICESPATTERN.
	                        outcome.SuggestedNextCommand = status.Strings == 0 ? "SolveAuto" : "LEAFDEVICESPATTERN";
	                    }
	                }
	            }
	            catch (Exception ex)
	            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nAssignStrings failed: " + ex.Message);
                Telemetry.TrackException(ex, "AssignStrings");
                outcome.Fail("AssignStrings failed: " + ex.Message, ex.ToString(), "AssignStrings");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Same pipeline and success rule as AssignStrings; it differs only in the argument passed
        /// to BranchCmd and in its names.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFASSIGNSTRINGSCLOUD", "LEAFASSIGNSTRINGSCLOUD", CommandFlags.Modal)]
        public void LeafAssignStringsCloud()
        {
            Telemetry.CurrentCommand = "LEAFASSIGNSTRINGSCLOUD";
            CommandOutcome outcome = CommandOutcome.Start("LEAFASSIGNSTRINGSCLOUD");
            try
            {
                using (ObteVio.Diagnostics.PerfScope perf = BeginPerformanceCommand("LEAFASSIGNSTRINGSCLOUD", trackUsage: true, writeSummary: true))
                {
                    Telemetry.TrackEvent("LEAFASSIGNSTRINGSCLOUD");
                    if (!checkAuthentication())
                    {
                        outcome.Fail("LEAFASSIGNSTRINGSCLOUD did not run: login required.", "Authenticate first, then rerun LEAFASSIGNSTRINGSCLOUD.", "LEAFLOGIN");
                        return;
                    }

                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc == null)
                    {
                        outcome.Fail("LEAFASSIGNSTRINGSCLOUD did not run: no active drawing.", "Open a drawing, then rerun LEAFASSIGNSTRINGSCLOUD.", "LEAFASSIGNSTRINGSCLOUD");
                        return;
                    }

                    if (!IsHardwareConfigured(doc.Editor))
                    {
                        outcome.Fail("LEAFASSIGNSTRINGSCLOUD did not run: hardware is not configured.", "Configure module and hardware settings, then rerun LEAFASSIGNSTRINGSCLOUD.", "BranchOptions");
                        return;
                    }
                    // cloud:true variant of AssignStrings.

                    BranchCmd cmd = new BranchCmd(false);
                    // The only call that differs from AssignStrings; the status read and
                    // classification below are identical.
                    cmd.AssignStrings(true);
	                    PvcaseParityElectricalStatus status = PvcaseParityElectricalStatus.ReadCurrentDrawing();
	                    Dictionary<string, int> metrics = new Dictionary<string, int>
                    {
                        ["strings"] = status.Strings,
                        ["devices"] = status.Devices,
                        ["dc_homeruns"] = status.DcHomeruns,
                        ["feeder_cables"] = status.FeederCables,
                        ["cable_runs"] = status.CableRuns
	                    };

	                    // Success needs at least one string and one device in the drawing after
	                    // the call.
	                    if (status.Strings > 0 && status.Devices > 0)
	                    {
	                        outcome.Succeed("LEAFASSIGNSTRINGSCLOUD completed string assignment.", $"{status.Strings} string(s), {status.Devices} device(s) detected.", metrics);
	                    }
	                    else
	                    {
	                        outcome.MarkPartial("LEAFASSIGNSTRINGSCLOUD completed but string assignment is not ready.", "Run Step 8 stringing and place devices before rerunning LEAFASSIGNSTRINGSCLOUD.", metrics);
	                        // 0 strings suggests SolveAuto first; otherwise devices are what is
	                        // missing, so LEAFDEVICESPATTERN is suggested.
	                        outcome.SuggestedNextCommand = status.Strings == 0 ? "SolveAuto" : "LEAFDEVICESPATTERN";
	                    }
	                }
	            }
	            catch (Exception ex)
	            {
                // Tracked under the cloud command's own name so its failures stay separate from
                // AssignStrings.
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nLEAFASSIGNSTRINGSCLOUD failed: " + ex.Message);
                Telemetry.TrackException(ex, "LEAFASSIGNSTRINGSCLOUD");
                outcome.Fail("LEAFASSIGNSTRINGSCLOUD failed: " + ex.Message, ex.ToString(), "LEAFASSIGNSTRINGSCLOUD");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Feeder routing is gated by login, the active drawing and the NEC edition only; no
        /// hardware configuration check runs here.
        /// </summary>
        [CommandMethod("ObteVio", "RouteL2Feeders", "RouteL2Feeders", CommandFlags.Modal)]
        public void RouteL2Feeders()
        {
            Telemetry.CurrentCommand = "RouteL2Feeders";
            CommandOutcome outcome = CommandOutcome.Start("RouteL2Feeders");
            try
            {
                using (ObteVio.Diagnostics.PerfScope perf = BeginPerformanceCommand("RouteL2Feeders", trackUsage: true, writeSummary: true))
                {
                    Telemetry.TrackEvent("RouteL2Feeders");
                    if (!checkAuthentication())
                    {
                        outcome.Fail("RouteL2Feeders did not run: login required.", "Authenticate first, then rerun RouteL2Feeders.", "LEAFLOGIN");
                        return;
                    }

                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc == null)
                    {
                        outcome.Fail("RouteL2Feeders did not run: no active drawing.", "Open a drawing, then rerun RouteL2Feeders.", "RouteL2Feeders");
                        return;
                    }

                    // NEC edition gate - see NecEditionGate.
                    if (!NecEditionGate.Ensure(doc)) return;

                    OptiHomerunCmd cmd = new OptiHomerunCmd();
                    // Routes through OptiHomerunCmd, the same worker MoveInv and PositionInv use
                    // for per-inverter homeruns.
                    cmd.RouteL2Feeders();
	                    PvcaseParityElectricalStatus status = PvcaseParityElectricalStatus.ReadCurrentDrawing();
	                    // Strings are left out of these metrics because this command judges only
	                    // cabling and devices.
	                    Dictionary<string, int> metrics = new Dictionary<string, int>
                    {
                        ["dc_homeruns"] = status.DcHomeruns,
                        ["feeder_cables"] = status.FeederCables,
                        ["cable_runs"] = status.CableRuns,
                        ["devices"] = status.Devices
	                    };

	                    // Only feeder cables count toward success; DC homeruns appear in the
	                    // detail text only. Example: 6 feeders and 20 DC homeruns gives "6 feeder
	                    // cable(s), 20 DC homerun cable(s) detected."; 0 feeders gives partial
	                    // even if DC homeruns exist.
	                    if (status.FeederCables > 0)
	                    {
	                        outcome.Succeed("RouteL2Feeders routed feeder cables.", $"{status.FeederCables} feeder cable(s), {status.DcHomeruns} DC homerun cable(s) detected.", metrics);
	                    }
	                    else
	                    {
	                        outcome.MarkPartial("RouteL2Feeders completed but no feeder cables were detected.", "Place L1 combiners and L2 inverters first, then rerun RouteL2Feeders.", metrics);
	                        // Points to combiner placement, since the partial message names
	                        // placing L1 combiners and L2 inverters as the missing step.
	                        outcome.SuggestedNextCommand = "LEAFCOMBINERAUTO";
	                    }
	                }
	            }
	            catch (Exception ex)
	            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nRouteL2Feeders failed: " + ex.Message);
                Telemetry.TrackException(ex, "RouteL2Feeders");
                outcome.Fail("RouteL2Feeders failed: " + ex.Message, ex.ToString(), "RouteL2Feeders");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Unlike the other commands, Swap builds no CommandOutcome and has no catch, so failed
        /// gates return silently and exceptions from StringSwap leave this method after the tag is
        /// cleared.
        /// </summary>
        [CommandMethod("ObteVio", "Swap", "Swap", CommandFlags.Modal)]
        public void StringSwap()
        {
            Telemetry.CurrentCommand = "Swap";
            try
            {
                using (ObteVio.Diagnostics.PerfScope perf = BeginPerformanceCommand("Swap", trackUsage: true, writeSummary: true))
                {
                    Telemetry.TrackEvent("Swap");
                    // Returns with no message or outcome when login fails.
                    if (!checkAuthentication())
                        return;

                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    // The no-drawing and no-hardware cases are combined, so the user gets no
                    // feedback on which one stopped the command.
                    if (doc == null || !IsHardwareConfigured(doc.Editor))
                        return;

                    BranchCmd cmd = new BranchCmd(false);
                    // All swap logic and any user interaction are inside BranchCmd.StringSwap.
                    cmd.StringSwap();
                }
            }
            finally
            {
                // Still clears the tag when StringSwap throws, because this finally runs before
                // the exception leaves the method.
                Telemetry.CurrentCommand = null;
            }
        }
    }
}
