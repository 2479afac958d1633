using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Db = Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
using Matrix2d = Autodesk.AutoCAD.Geometry.Matrix2d;
using Ap = Autodesk.AutoCAD.ApplicationServices;
using Acwnd = Autodesk.AutoCAD.Windows;
using WinDialog = System.Windows;
#if !ACAD2017
using ObteVio.ScriptHost;
#endif
using ObteVio.Controls;
using ObteVio.Utilities;
using ObteVio.Core;
using ObteVio.Core.Geometry;
using ObteVio.Core.ImportModel;
using ObteVio.Core.Placements;
using ObteVio.Core.Racking;
using Test1.Common;
using Test1.Telemetry;
using ObteVio.Commands;
using ObteVio.Commands.Util;
using ObteVio.Placements;
using ObteVio.Palette.Steps.PvcaseParity;


namespace ObteVio
{
    public partial class ObteVioCommands
    {
        [CommandMethod("ObteVio", "MoveInv", "MoveInv", CommandFlags.Modal)]
        public void InverterMove()
        {
            Telemetry.CurrentCommand = "MoveInv";
            CommandOutcome outcome = CommandOutcome.Start("MoveInv");
            try
            {
                using (BeginPerformanceCommand("MoveInv"))
                {
                    Telemetry.TrackEvent("MoveInv");
                    if (!checkAuthentication())
                    {
                        outcome.Fail("MoveInv did not run: login required.", "Authenticate first, then rerun MoveInv.", "LEAFLOGIN");
                        return;
                    }

                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc == null)
                    {
                        outcome.Fail("MoveInv did not run: no active drawing.", "Open a drawing, then rerun MoveInv.", "MoveInv");
                        return;
                    }
                    if (!IsHardwareConfigured(doc.Editor))
                    {
                        outcome.Fail("MoveInv did not run: hardware is not configured.", "Configure module and hardware settings, then rerun MoveInv.", "BranchOptions");
                        return;
                    }
                    if (!NecEditionGate.Ensure(doc))
                        return;

                    StringHomeRunCmd command = new StringHomeRunCmd(false);
                    int? movedInv = command.InverterMove(ObjectId.Null, false, DemoCmd.demoActive);
                    bool rerouteWarning = false;

                    // Run Optimized Homeruns automatically for the moved inverter
                    if (movedInv.HasValue)
                    {
                        doc.Editor.WriteMessage($"\n\nRunning optimized homerun routing for inverter {movedInv.Value}...");
                        try
                        {
                            OptiHomerunCmd optiHomerun = new OptiHomerunCmd();
                            optiHomerun.RunForInverter(movedInv.Value);
                        }
                        catch (System.Exception optiEx)
                        {
                            doc.Editor.WriteMessage($"\nWarning: Could not run optimized homeruns: {optiEx.Message}");
                            Telemetry.TrackException(optiEx, "Commands.InverterMove.OptiHomerun");
                            rerouteWarning = true;
                            outcome.AddWarning($"Optimized homerun reroute failed: {optiEx.Message}");
                        }
                    }

                    PvcaseParityElectricalStatus after = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    var metrics = new Dictionary<string, int>
                    {
                        { "moved_inverter", movedInv ?? 0 },
                        { "dc_homeruns", after.DcHomeruns },
                        { "feeder_cables", after.FeederCables },
                        { "cable_runs", after.CableRuns },
                        { "strings", after.Strings },
                        { "devices", after.Devices }
                    };

                    if (!movedInv.HasValue)
                    {
                        outcome.MarkPartial("MoveInv completed with no inverter moved.", "Pick an inverter to move, then confirm the new location.", metrics);
                    }
                    else if (!rerouteWarning && after.CableRuns > 0)
                    {
                        outcome.Succeed("MoveInv moved inverter and rerouted cabling.", $"Moved inverter {movedInv.Value}; {after.CableRuns} DC cable run(s) detected.", metrics);
                    }
                    else
                    {
                        outcome.MarkPartial("MoveInv moved inverter but cabling needs review.", "Rerun HomerunsAuto or RouteL2Feeders before exporting.", metrics);
                        outcome.SuggestedNextCommand = "HomerunsAuto";
                    }
                }
            }
            catch(System.Exception ex)
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.Editor.WriteMessage($"\nMoveInv failed: {ex.Message}");
                Telemetry.TrackException(ex, "MoveInv");
                outcome.Fail($"MoveInv failed: {ex.Message}", ex.ToString(), "MoveInv");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }

        }

        [CommandMethod("ObteVio", "PostionInv", "PostionInv", CommandFlags.Modal)]
        public void PostionInv()
        {
            using (Telemetry.BeginCommandScope("PostionInv"))
            {
                Telemetry.TrackEvent("PostionInv");
                PositionInv();
            }
        }

        [CommandMethod("ObteVio", "PositionInv", "PositionInv", CommandFlags.Modal)]
        public void PositionInv()
        {
            Telemetry.CurrentCommand = "PositionInv";
            CommandOutcome outcome = CommandOutcome.Start("PositionInv");
            try
            {
                using (BeginPerformanceCommand("PositionInv"))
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
                    if (!NecEditionGate.Ensure(doc))
                        return;

                    StringHomeRunCmd command = new StringHomeRunCmd(false);
                    int? movedInv = command.InverterMove(ObjectId.Null, true, DemoCmd.demoActive);
                    bool rerouteWarning = false;

                    // Run Optimized Homeruns automatically for the moved inverter
                    if (movedInv.HasValue)
                    {
                        doc.Editor.WriteMessage($"\n\nRunning optimized homerun routing for inverter {movedInv.Value}...");
                        try
                        {
                            OptiHomerunCmd optiHomerun = new OptiHomerunCmd();
                            optiHomerun.RunForInverter(movedInv.Value);
                        }
                        catch (System.Exception optiEx)
                        {
                            doc.Editor.WriteMessage($"\nWarning: Could not run optimized homeruns: {optiEx.Message}");
                            Telemetry.TrackException(optiEx, "Commands.PositionInv.OptiHomerun");
                            rerouteWarning = true;
                            outcome.AddWarning($"Optimized homerun reroute failed: {optiEx.Message}");
                        }
                    }

                    PvcaseParityElectricalStatus after = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    var metrics = new Dictionary<string, int>
                    {
                        { "positioned_inverter", movedInv ?? 0 },
                        { "dc_homeruns", after.DcHomeruns },
                        { "feeder_cables", after.FeederCables },
                        { "cable_runs", after.CableRuns },
                        { "strings", after.Strings },
                        { "devices", after.Devices }
                    };

                    if (!movedInv.HasValue)
                    {
                        outcome.MarkPartial("PositionInv completed with no inverter positioned.", "Pick an inverter to position, then confirm the location.", metrics);
                    }
                    else if (!rerouteWarning && after.CableRuns > 0)
                    {
                        outcome.Succeed("PositionInv positioned inverter and rerouted cabling.", $"Positioned inverter {movedInv.Value}; {after.CableRuns} DC cable run(s) detected.", metrics);
                    }
                    else
                    {
                        outcome.MarkPartial("PositionInv positioned inverter but cabling needs review.", "Rerun HomerunsAuto or RouteL2Feeders before exporting.", metrics);
                        outcome.SuggestedNextCommand = "HomerunsAuto";
                    }
                }
            }
            catch(System.Exception ex)
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.Editor.WriteMessage($"\nPositionInv failed: {ex.Message}");
                Telemetry.TrackException(ex, "PositionInv");
                outcome.Fail($"PositionInv failed: {ex.Message}", ex.ToString(), "PositionInv");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }

        }

        [CommandMethod("ObteVio", "AddInverter", "AddInverter", CommandFlags.Modal)]
        public void InverterAdd()
        {
            Telemetry.CurrentCommand = "AddInverter";
            CommandOutcome outcome = CommandOutcome.Start("AddInverter");
            try
            {
                using (BeginPerformanceCommand("AddInverter"))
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
                    if (!NecEditionGate.Ensure(doc))
                        return;
                    if (!IsHardwareConfigured(doc.Editor))
                    {
                        outcome.Fail("AddInverter did not run: hardware is not configured.", "Configure module and hardware settings, then rerun AddInverter.", "BranchOptions");
                        return;
                    }
                    PvcaseParityElectricalStatus before = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    BranchCmd command = new BranchCmd(false);
                    command.InverterAdd(false, DemoCmd.demoActive);
                    AcadCommandBase.EnsureEquipmentMasks(doc.Database);
                    PvcaseParityElectricalStatus after = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    var metrics = new Dictionary<string, int>
                    {
                        { "devices_before", before.Devices },
                        { "devices", after.Devices },
                        { "strings", after.Strings },
                        { "dc_homeruns", after.DcHomeruns },
                        { "feeder_cables", after.FeederCables },
                        { "cable_runs", after.CableRuns }
                    };
                    if (after.Devices > before.Devices)
                        outcome.Succeed("AddInverter placed device equipment.", $"{after.Devices - before.Devices} new device(s); {after.Devices} total device(s) detected.", metrics);
                    else
                    {
                        outcome.MarkPartial("AddInverter completed but no new device was detected.", "Pick an inverter location, or use LEAFDEVICESPATTERN/AddAllInverters for automatic placement.", metrics);
                        outcome.SuggestedNextCommand = "AddInverter";
                    }
                }
            }
            catch(System.Exception ex)
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.Editor.WriteMessage($"\nAddInverter failed: {ex.Message}");
                Telemetry.TrackException(ex, "AddInverter");
                outcome.Fail($"AddInverter failed: {ex.Message}", ex.ToString(), "AddInverter");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }

        }

        [CommandMethod("ObteVio", "AddAllInverters", "AddAllInverters", CommandFlags.Modal)]
        public void InverterAddAll()
        {
            Telemetry.CurrentCommand = "AddAllInverters";
            CommandOutcome outcome = CommandOutcome.Start("AddAllInverters");
            try
            {
                using (BeginPerformanceCommand("AddAllInverters"))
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
                    if (!IsHardwareConfigured(doc.Editor))
                    {
                        outcome.Fail("AddAllInverters did not run: hardware is not configured.", "Configure module and hardware settings, then rerun AddAllInverters.", "BranchOptions");
                        return;
                    }
                    PvcaseParityElectricalStatus before = PvcaseParityElectricalStatus.ReadCurrentDrawing();

                    try
                    {
                        BranchCmd command = new BranchCmd(false);
                        command.InverterAdd(true, DemoCmd.demoActive);
                        AcadCommandBase.EnsureEquipmentMasks(doc.Database);
                    }
                    catch (System.Exception perr)
                    {
                        doc?.Editor.WriteMessage($"\nAddAllInverters failed: {perr.GetType().Name}: {perr.Message}\n");
                        // Modal alert so the user never clicks around a silent failure.
                        System.Windows.Forms.MessageBox.Show(
                            $"Place All Equipment hit an unexpected error and stopped.\n\n" +
                            $"{perr.GetType().Name}: {perr.Message}\n\n" +
                            $"Try \"Place Inverter\" one at a time instead, or send a bug report with this drawing. AutoCAD remains open - your previous work is intact.",
                            "Branch - Place All Equipment failed",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Error);
                        try { Telemetry.TrackException(perr, "InverterAddAll"); } catch { }
                        outcome.Fail($"AddAllInverters failed: {perr.Message}", perr.ToString(), "AddInverter");
                        return;
                    }
                    PvcaseParityElectricalStatus after = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    var metrics = new Dictionary<string, int>
                    {
                        { "devices_before", before.Devices },
                        { "devices", after.Devices },
                        { "strings", after.Strings },
                        { "dc_homeruns", after.DcHomeruns },
                        { "feeder_cables", after.FeederCables },
                        { "cable_runs", after.CableRuns }
                    };
                    if (after.Devices > before.Devices)
                        outcome.Succeed("AddAllInverters placed device equipment.", $"{after.Devices - before.Devices} new device(s); {after.Devices} total device(s) detected.", metrics);
                    else
                    {
                        outcome.MarkPartial("AddAllInverters completed but no new devices were detected.", "Use LEAFDEVICESPATTERN or AddInverter if automatic placement did not find eligible panel groups.", metrics);
                        outcome.SuggestedNextCommand = "LEAFDEVICESPATTERN";
                    }
                }
            }
            catch(System.Exception ex)
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.Editor.WriteMessage($"\nAddAllInverters failed: {ex.Message}");
                Telemetry.TrackException(ex, "AddAllInverters");
                outcome.Fail($"AddAllInverters failed: {ex.Message}", ex.ToString(), "AddAllInverters");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }

        [CommandMethod("ObteVio", "AssignStrings", "AssignStrings", CommandFlags.Modal)]
        public void AssignStrings()
        {
            Telemetry.CurrentCommand = "AssignStrings";
            CommandOutcome outcome = CommandOutcome.Start("AssignStrings");
            try
            {
                using (BeginPerformanceCommand("AssignStrings"))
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
                    BranchCmd command = new BranchCmd(false);
                    command.AssignStrings(false);
                    PvcaseParityElectricalStatus after = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    var metrics = new Dictionary<string, int>
                    {
                        { "strings", after.Strings },
                        { "devices", after.Devices },
                        { "dc_homeruns", after.DcHomeruns },
                        { "feeder_cables", after.FeederCables },
                        { "cable_runs", after.CableRuns }
                    };
                    if (after.Strings > 0 && after.Devices > 0)
                        outcome.Succeed("AssignStrings completed string assignment.", $"{after.Strings} string(s), {after.Devices} device(s) detected.", metrics);
                    else
                    {
                        outcome.MarkPartial("AssignStrings completed but string assignment is not ready.", "Run Step 8 stringing and place devices before rerunning AssignStrings.", metrics);
                        outcome.SuggestedNextCommand = after.Strings == 0 ? "SolveAuto" : "LEAFDEVICESPATTERN";
                    }
                }
            }
            catch(System.Exception ex)
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.Editor.WriteMessage($"\nAssignStrings failed: {ex.Message}");
                Telemetry.TrackException(ex, "AssignStrings");
                outcome.Fail($"AssignStrings failed: {ex.Message}", ex.ToString(), "AssignStrings");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }

        [CommandMethod("ObteVio", "LEAFASSIGNSTRINGSCLOUD", "LEAFASSIGNSTRINGSCLOUD", CommandFlags.Modal)]
        public void LeafAssignStringsCloud()
        {
            Telemetry.CurrentCommand = "LEAFASSIGNSTRINGSCLOUD";
            CommandOutcome outcome = CommandOutcome.Start("LEAFASSIGNSTRINGSCLOUD");
            try
            {
                using (BeginPerformanceCommand("LEAFASSIGNSTRINGSCLOUD"))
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
                    BranchCmd command = new BranchCmd(false);
                    command.AssignStrings(true);
                    PvcaseParityElectricalStatus after = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    var metrics = new Dictionary<string, int>
                    {
                        { "strings", after.Strings },
                        { "devices", after.Devices },
                        { "dc_homeruns", after.DcHomeruns },
                        { "feeder_cables", after.FeederCables },
                        { "cable_runs", after.CableRuns }
                    };
                    if (after.Strings > 0 && after.Devices > 0)
                        outcome.Succeed("LEAFASSIGNSTRINGSCLOUD completed string assignment.", $"{after.Strings} string(s), {after.Devices} device(s) detected.", metrics);
                    else
                    {
                        outcome.MarkPartial("LEAFASSIGNSTRINGSCLOUD completed but string assignment is not ready.", "Run Step 8 stringing and place devices before rerunning LEAFASSIGNSTRINGSCLOUD.", metrics);
                        outcome.SuggestedNextCommand = after.Strings == 0 ? "SolveAuto" : "LEAFDEVICESPATTERN";
                    }
                }
            }
            catch(System.Exception ex)
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.Editor.WriteMessage($"\nLEAFASSIGNSTRINGSCLOUD failed: {ex.Message}");
                Telemetry.TrackException(ex, "LEAFASSIGNSTRINGSCLOUD");
                outcome.Fail($"LEAFASSIGNSTRINGSCLOUD failed: {ex.Message}", ex.ToString(), "LEAFASSIGNSTRINGSCLOUD");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Explicit L2 feeder cable routing command.
        /// Routes feeder cables from each L1 combiner to its assigned L2 inverter.
        /// Use this to generate feeder cables when they are missing (e.g., drawing was designed
        /// without L1 combiners, so no feeder cables were created).
        /// </summary>
        [CommandMethod("ObteVio", "RouteL2Feeders", "RouteL2Feeders", CommandFlags.Modal)]
        public void RouteL2Feeders()
        {
            Telemetry.CurrentCommand = "RouteL2Feeders";
            CommandOutcome outcome = CommandOutcome.Start("RouteL2Feeders");
            try
            {
                using (BeginPerformanceCommand("RouteL2Feeders"))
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
                    if (!NecEditionGate.Ensure(doc))
                        return;

                    OptiHomerunCmd optiHomerun = new OptiHomerunCmd();
                    optiHomerun.RouteL2Feeders();

                    PvcaseParityElectricalStatus after = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    var metrics = new Dictionary<string, int>
                    {
                        { "dc_homeruns", after.DcHomeruns },
                        { "feeder_cables", after.FeederCables },
                        { "cable_runs", after.CableRuns },
                        { "devices", after.Devices }
                    };

                    if (after.FeederCables > 0)
                        outcome.Succeed("RouteL2Feeders routed feeder cables.", $"{after.FeederCables} feeder cable(s), {after.DcHomeruns} DC homerun cable(s) detected.", metrics);
                    else
                    {
                        outcome.MarkPartial("RouteL2Feeders completed but no feeder cables were detected.", "Place L1 combiners and L2 inverters first, then rerun RouteL2Feeders.", metrics);
                        outcome.SuggestedNextCommand = "LEAFCOMBINERAUTO";
                    }
                }
            }
            catch(System.Exception ex)
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.Editor.WriteMessage($"\nRouteL2Feeders failed: {ex.Message}");
                Telemetry.TrackException(ex, "RouteL2Feeders");
                outcome.Fail($"RouteL2Feeders failed: {ex.Message}", ex.ToString(), "RouteL2Feeders");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }

        [CommandMethod("ObteVio", "Swap", "Swap", CommandFlags.Modal)]
        public void StringSwap()
        {
            Telemetry.CurrentCommand = "Swap";
            try
            {
                using (BeginPerformanceCommand("Swap"))
                {
                    Telemetry.TrackEvent("Swap");

                    if (!checkAuthentication())
                    {
                        return;
                    }

                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    if (!IsHardwareConfigured(doc.Editor))
                    {
                        return;
                    }

                    BranchCmd command = new BranchCmd(false);
                    command.StringSwap();
                }
            }
            finally
            {
                Telemetry.CurrentCommand = null;
            }
        }
    }
}
