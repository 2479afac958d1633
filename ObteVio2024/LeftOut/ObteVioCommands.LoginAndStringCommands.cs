/*
 * Defines the AutoCAD commands for zone string assignment, sign-in, bug reporting, an Autodesk
 * Assistant preference, and string editing. Zone assignment reads the pending zone name from the
 * zones palette step and the zone list from drawing properties. It then prompts for polylines,
 * moves their handles into the chosen zone, saves the properties and asks the palette to refresh.
 * The string commands share a telemetry pattern: set the current command name, run the
 * authentication and hardware checks, call BranchCmd, and clear the name in a finally block. Login
 * and logout block the command until their async work finishes on a thread-pool thread.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Microsoft.Win32;
using Leaf.Runtime;
using Leaf.Structs;
using Leaf.Xdata;
using Leaf_PDF;
using ObteVio.Blocks;
using ObteVio.BranchWiring;
using ObteVio.CircuitAssignment;
using ObteVio.Palette;
using ObteVio.Palette.Steps;
using ObteVio.Palette.Steps.PvcaseParity;
using ObteVio.Reporting;
using ObteVio.Settings_Forms;
using ObteVio.Solver_Grid_Draw;
using ObteVio.Stringing;
using Leaf_Solar_Utilties;
using ObteVio.Utilities;
using Leaf_Tools;
using Leaf_Tools.Drawing;
using ObteVio;
using static Leaf_Tools.LeafDocumentTools;
using Leaf;
using Leaf.WPF.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows = System.Windows;
using Test1.Telemetry;
using static Test1.Telemetry.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// AutoCAD commands for the Leaf / Branch Circuit Optimizer.
    /// </summary>
    public partial class ObteVioCommands
    {


        //------------------------------------------------------------
        //
        // AutoCAD Entry Points
        //------------------------------------------------------------
        #region AutoCAD Entry Points Branch Options
     
        /// <summary>
        /// LEAFZONEASSIGNSTRINGS — Assign selected LWPOLYLINE strings to the pending elevation zone.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFZONEASSIGNSTRINGS", "LEAFZONEASSIGNSTRINGS", CommandFlags.Modal)]
        public void LeafZoneAssignStrings()
        {
            // The using scope covers the whole command body, so every early return below still
            // disposes the command scope.
            using (BeginCommandScope("LEAFZONEASSIGNSTRINGS"))
            {
                TrackEvent("LEAFZONEASSIGNSTRINGS");

                // The zone name is set by the zones palette step before this command runs. When
                // nothing is pending, the command exits silently and prompts for nothing.
                var zoneName = ZonesStepPanel.PendingElevationZoneName;
                if (string.IsNullOrEmpty(zoneName)) return;

                try
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null) return;
                    var db = doc.Database;
                    var ed = doc.Editor;

                    DrawingProperties dp;
                    List<ElevationZone> zones;
                    ElevationZone target;
                    string stringLayer;
                    // The document lock is held only while the drawing properties are read. It is
                    // released before the selection prompt below and taken again afterwards for
                    // the writes.
                    using (doc.LockDocument())
                    {
                        dp = new DrawingProperties();
                        zones = dp.Default.ElevationZones;
                        if (zones == null) return;
                        // The zone is matched by name, ignoring case, and the first match wins. An
                        // unknown name, or no zone list at all, ends the command without a
                        // message.
                        target = zones.FirstOrDefault(z => string.Equals(z.Name, zoneName, StringComparison.OrdinalIgnoreCase));
                        if (target == null) return;
                        stringLayer = dp.Default.StringLayer;
                    }

                    // When a string layer is configured, the filter accepts only LWPOLYLINE
                    // entities whose layer name contains it, because the name is wrapped in
                    // wildcards. For example, "STR" matches "PV-STR-01". With no configured layer,
                    // any LWPOLYLINE can be picked.
                    TypedValue[] filterValues = !string.IsNullOrEmpty(stringLayer)
                        ? new[]
                        {
                            new TypedValue((int)DxfCode.Start, "LWPOLYLINE"),
                            new TypedValue((int)DxfCode.LayerName, "*" + stringLayer + "*")
                        }
                        : new[]
                        {
                            new TypedValue((int)DxfCode.Start, "LWPOLYLINE")
                        };

                    var opts = new PromptSelectionOptions
                    {
                        MessageForAdding = "\nSelect strings to assign to zone \"" + zoneName + "\":"
                    };
                    // If the user cancels or selects nothing, the command returns before any
                    // change. The pending zone name stays set, because it is only cleared further
                    // down.
                    var res = ed.GetSelection(opts, new SelectionFilter(filterValues));
                    if (res.Status != PromptStatus.OK || res.Value == null) return;

                    // The active document is read again after the interactive prompt, and the
                    // command stops if none is active by then.
                    doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null) return;
                    db = doc.Database;
                    using (doc.LockDocument())
                    {
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // Selected entities that lack "LEAF" xdata, whose xdata does not parse
                            // as valid, or whose xdata is not a string cable are skipped without a
                            // message.
                            foreach (ObjectId id in res.Value.GetObjectIds())
                            {
                                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                                if (ent == null) continue;
                                var xd = ent.GetXDataForApplication("LEAF");
                                if (xd == null) continue;
                                var cd = new CableXData(xd);
                                if (!cd.mValid || cd.mWhich != AppConstants.String) continue;
                                // Zone membership is keyed by the entity handle as an upper-case
                                // hex string. The handle is removed from every zone before it is
                                // added to the target, so assigning moves a string rather than
                                // copying it. For example, a handle listed in zone A and assigned
                                // to zone B ends up only in B. The Contains check keeps the target
                                // free of duplicates.
                                var handleStr = ent.Handle.ToString().ToUpper();
                                foreach (var z in zones)
                                    z.StringHandles.Remove(handleStr);
                                if (!target.StringHandles.Contains(handleStr))
                                    target.StringHandles.Add(handleStr);
                            }
                            // Entities are opened only for read, because membership lives in the
                            // drawing properties rather than on the entities. Committing just
                            // closes the transaction.
                            tr.Commit();
                        }

                        // The mutated zone list is written back and saved while the document is
                        // still locked.
                        dp.Default.ElevationZones = zones;
                        dp.Save();
                        // The reported count is the target zone's total, not only the strings just
                        // added. For example, a zone holding 3 strings plus 2 new picks reports 5.
                        ed.WriteMessage($"\n{target.StringHandles.Count} string(s) now assigned to zone \"{zoneName}\".");
                    }

                    // The pending name is cleared only on the success path. After an exception it
                    // stays set, so the zones step still holds it.
                    ZonesStepPanel.PendingElevationZoneName = null;

                    // The refresh is posted through BeginInvoke on the palette's control to run on
                    // that control's thread. It is skipped when no palette control exists.
                    var refreshCtrl = LeafPaletteSet.PanelControl;
                    if (refreshCtrl != null)
                    {
                        refreshCtrl.BeginInvoke(new Action(() =>
                        {
                            var ctrl = PaletteController.Instance;
                            // The panel reloads only if the zones step is the current step (index
                            // 0) and the first step really is a ZonesStepPanel. Otherwise the
                            // stale view is left until that step is shown again.
                            if (ctrl.CurrentStepIndex == 0 && ctrl.Steps.Count > 0 && ctrl.Steps[0] is ZonesStepPanel panel)
                                panel.RefreshFromDrawingProperties();
                        }));
                    }
                }
                catch (System.Exception ex)
                {
                    // The error goes to whichever document is active, if any. Only the failure
                    // path records a "command_status" value. The success path records just the
                    // plain event near the top.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nError assigning strings: " + ex.Message);
                    TrackEvent("LEAFZONEASSIGNSTRINGS", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed"
                    });
                }
            }
        }


    /// <summary>
    /// Bug Report Command for the Leaf / Branch Circuit Optimizer. 
    /// </summary> 


    [CommandMethod("ObteVio", "BugReport", "BugReport", CommandFlags.Modal)]
        public void BugReport()
        {
            // The current command name is set before the authentication check and cleared in the
            // finally block, so it is reset even when the check returns early.
            Test1.Telemetry.Telemetry.CurrentCommand = "BugReport";
            try
            {
                // Unauthenticated users return before the telemetry event, so bug reports are only
                // counted for signed-in users.
                if (!checkAuthentication())
                    return;

                TrackEvent("BugReport");
                var form = new BugReportForm();
                // ShowDialog blocks the command until the form closes.
                form.ShowDialog();
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }



    /// <summary>
    /// Shows the setup wizard as a modal dialog.
    /// </summary> 

    internal static void ShowSetupWizard()
        {
            // AutoCAD's ShowModalDialog shows the wizard modally over the AutoCAD window, and the
            // caller waits until it closes.
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(new SetupWizardForm());
        }




    /// <summary> 
    /// LEAFLOGIN command implementation — runs the login flow to completion.
    /// </summary>


    [CommandMethod("LEAFLOGIN")]
        public void Login()
        {
            // The command thread blocks until LoginAsyncCmd completes. GetAwaiter().GetResult()
            // rethrows the task's own exception rather than an AggregateException, so the catch
            // below sees the real exception type name.
            try
            {
                // Run the async implementation to completion.
                // Task.Run offloads to a thread-pool thread so .GetAwaiter().GetResult()
                // cannot deadlock when a faulted Auth0 task is pending.
                Task.Run(async () => await LoginAsyncCmd().ConfigureAwait(false))
                    .GetAwaiter().GetResult();
            }
            catch (System.Exception ex)
            {
                // Failures are written to the active editor, if one exists, with the exception
                // type and message.
                var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                doc?.Editor?.WriteMessage("\nLEAFLOGIN failed: " + ex.GetType().Name + ": " + ex.Message + "\n");
                // Telemetry is wrapped in its own empty catch, so a telemetry failure cannot
                // escape the command after the login error.
                try { Telemetry.TrackException(ex, "Login.SyncWrapper"); } catch { }
            }
        }



        [CommandMethod("LEAFASSISTANTPROMOOFF")]
        public void DisableAutodeskAssistantPromoOptIn()
        {
            using (BeginCommandScope("LEAFASSISTANTPROMOOFF"))
            {
            // The user must confirm first. Any answer other than Yes returns without touching the
            // registry or recording a status event.
            var result = System.Windows.Forms.MessageBox.Show(
                "Branch can hide Autodesk Assistant's startup promotional callout by writing HKCU:\\Software\\Autodesk\\Assistant\\Show=0.\n\n" +
                "This changes Autodesk UI preference data for your Windows user only. Continue?",
                "Hide Autodesk Assistant promo?",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question);

            if (result != System.Windows.Forms.DialogResult.Yes)
            {
                return;
            }

            try
            {
                // CreateSubKey opens the key under the current user's hive, or creates it if
                // absent, with write access. The null-conditional skips the write if no key is
                // returned.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Autodesk\Assistant"))
                {
                    // The value is stored as a DWORD 0 named "Show", affecting only the current
                    // Windows user.
                    key?.SetValue("Show", 0, Microsoft.Win32.RegistryValueKind.DWord);
                }

                var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                doc?.Editor?.WriteMessage("\nAutodesk Assistant promo preference set for the current Windows user.");
                    // The Succeeded status is recorded only after the registry write returns
                    // without an exception.
                    TrackEvent("LEAFASSISTANTPROMOOFF", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded"
                    });
            }
            catch (System.Exception ex)
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                // Registry errors, such as a denied write, are reported to the editor, and a
                // Failed status is recorded instead.
                doc?.Editor?.WriteMessage("\nCould not set Autodesk Assistant promo preference: " + ex.Message);
                    TrackEvent("LEAFASSISTANTPROMOOFF", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed"
                    });
                }
            }
        }



    /// <summary>
    /// Logout command implementation — runs the logout flow to completion.
    /// </summary> 

    [CommandMethod("LEAFLOGOUT")]
        public void Logout()
        {
            // Logout uses the same blocking pattern as login. Exceptions that LogoutAsyncCmd does
            // not catch itself arrive here, are printed with their type and are sent to telemetry.
            try
            {
                // Run the async implementation to completion.
                // Task.Run offloads to a thread-pool thread so .GetAwaiter().GetResult()
                // cannot deadlock when a faulted Auth0 task is pending.
                Task.Run(async () => await LogoutAsyncCmd().ConfigureAwait(false))
                    .GetAwaiter().GetResult();
            }
            catch (System.Exception ex)
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                doc?.Editor?.WriteMessage("\nLEAFLOGOUT failed: " + ex.GetType().Name + ": " + ex.Message + "\n");
                try { Telemetry.TrackException(ex, "Logout.SyncWrapper"); } catch { }
            }
        } 
        



 /// <summary> 
 /// Async implementation of the logout command. 
 /// </summary>


    private async Task LogoutAsyncCmd()
        {
            // The current command name is set here and is not cleared within this method.
            Test1.Telemetry.Telemetry.CurrentCommand = "LEAFLOGOUT";

            TrackEvent("LEAFLOGOUT");

            // The document is captured before the await, so the messages below go to the document
            // that was active when logout started.
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;

            try
            {
                // Only AutoCAD runtime exceptions are caught here. Any other exception from the
                // logout call propagates to Logout's catch, which prints "LEAFLOGOUT failed"
                // instead.
                await Auth0Service.LogoutAsync();
                doc.Editor.WriteMessage("\n✓ Logged out successfully\n");
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                doc.Editor.WriteMessage("\n✗ Error: " + ex.Message + "\n");
            }
        }





    /// <summary>
    /// Cancel login command implementation — allows user to abort a pending Auth0 login flow.
    /// </summary> 

        [CommandMethod("LEAFCANCELLOGIN")]
        public void CancelLogin()
        {
            using (BeginCommandScope("LEAFCANCELLOGIN"))
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;

                try
                {
                    // This cancels a pending login through Auth0Service. The success message tells
                    // the user that LEAFLOGIN can be run again.
                    Auth0Service.CancelLogin();
                    doc.Editor.WriteMessage("\n✓ Login cancelled. You can now run LEAFLOGIN again.\n");
                    TrackEvent("LEAFCANCELLOGIN", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded"
                    });
                }
                catch (System.Exception ex)
                {
                    // A cancellation failure is printed and recorded with a Failed status. The
                    // exception does not propagate out of the command.
                    doc.Editor.WriteMessage("\n✗ Error cancelling login: " + ex.Message + "\n");
                    TrackEvent("LEAFCANCELLOGIN", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed"
                    });
                }
            }
        }





 /// <summary>
 /// Adds a single string of panels and reports the resulting string counts.
 /// </summary> 

    [CommandMethod("ObteVio", "SingleString", "SingleString", CommandFlags.Modal)]
        public void SingleString()
        {
            // The outcome object is created before the try block, so the finally block can always
            // report it. That includes the precondition failures below, which return from inside
            // the try.
            Test1.Telemetry.Telemetry.CurrentCommand = "SingleString";
            var outcome = CommandOutcome.Start("SingleString");
            try
            {
                // The performance scope is opened with requireDocument set and is disposed before
                // the catch and finally blocks run.
                using (BeginPerformanceCommand("SingleString", requireDocument: true, logResults: true))
                {
                    TrackEvent("SingleString");

                    // Each failed precondition records a message, a hint and a suggested next
                    // command, then returns. Login failures suggest LEAFLOGIN, and an unconfigured
                    // setup suggests BranchOptions.
                    if (!checkAuthentication())
                    {
                        outcome.Fail(
                            "SingleString did not run: login required.",
                            "Authenticate first, then rerun SingleString.",
                            "LEAFLOGIN");
                        return;
                    }

                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null)
                    {
                        outcome.Fail(
                            "SingleString did not run: no active drawing.",
                            "Open a drawing, then rerun SingleString.",
                            "SingleString");
                        return;
                    }

                    if (!IsHardwareConfigured(doc.Editor))
                    {
                        outcome.Fail(
                            "SingleString did not run: hardware is not configured.",
                            "Configure module and hardware settings, then rerun SingleString.",
                            "BranchOptions");
                        return;
                    }

                    // Success is judged by comparing the string count read from the drawing before
                    // and after BranchCmd runs, not by a value returned from AddSingleString.
                    var before = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    var cmd = new BranchCmd(pv: false);
                    cmd.AddSingleString();
                    var after = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    // The counts attached to the outcome combine the earlier string count with the
                    // post-run totals for strings, devices, DC homeruns, feeder cables and cable
                    // runs.
                    var counts = new Dictionary<string, int>
                    {
                        ["strings_before"] = before.Strings,
                        ["strings"] = after.Strings,
                        ["devices"] = after.Devices,
                        ["dc_homeruns"] = after.DcHomeruns,
                        ["feeder_cables"] = after.FeederCables,
                        ["cable_runs"] = after.CableRuns
                    };

                    // Example: 40 strings before and 41 after records a success reading "1 new
                    // string(s); 41 total string(s) detected". An unchanged or lower count, as
                    // after a cancelled selection, marks the outcome partial and suggests
                    // rerunning SingleString.
                    if (after.Strings > before.Strings)
                    {
                        outcome.Succeed(
                            "SingleString created a DC string.",
                            $"{after.Strings - before.Strings} new string(s); {after.Strings} total string(s) detected.",
                            counts);
                    }
                    else
                    {
                        outcome.MarkPartial(
                            "SingleString completed but no new string was detected.",
                            "Select eligible panels, or run Step 8 stringing before editing individual strings.",
                            counts);
                        outcome.SuggestedNextCommand = "SingleString";
                    }
                }

            }
            catch (System.Exception ex)
            {
                // An exception is shown in the editor, sent to telemetry, and recorded as a failed
                // outcome. The full exception text serves as the outcome detail.
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage("\nSingleString failed: " + ex.Message);
                Telemetry.TrackException(ex, "SingleString");
                outcome.Fail("SingleString failed: " + ex.Message, ex.ToString(), "SingleString");
            }
            finally
            {
                // The outcome is shown and tracked on every path before the current command name
                // is cleared.
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }






    /// <summary>
    /// Adds new string(s) of panels and reports the resulting string counts.
    /// </summary> 
        [CommandMethod("ObteVio", "MultiString", "MultiString", CommandFlags.Modal)]
        public void MultiString()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "MultiString";
            // This follows the same precondition and outcome flow as SingleString, but calls
            // AddMultiString, so several strings may be created in one run.
            var outcome = CommandOutcome.Start("MultiString");
            try
            {
                using (BeginPerformanceCommand("MultiString", requireDocument: true, logResults: true))
                {
                    TrackEvent("MultiString");

                    if (!checkAuthentication())
                    {
                        outcome.Fail(
                            "MultiString did not run: login required.",
                            "Authenticate first, then rerun MultiString.",
                            "LEAFLOGIN");
                        return;
                    }

                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null)
                    {
                        outcome.Fail(
                            "MultiString did not run: no active drawing.",
                            "Open a drawing, then rerun MultiString.",
                            "MultiString");
                        return;
                    }

                    if (!IsHardwareConfigured(doc.Editor))
                    {
                        outcome.Fail(
                            "MultiString did not run: hardware is not configured.",
                            "Configure module and hardware settings, then rerun MultiString.",
                            "BranchOptions");
                        return;
                    }

                    var before = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    var cmd = new BranchCmd(pv: false);
                    cmd.AddMultiString();
                    var after = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    var counts = new Dictionary<string, int>
                    {
                        ["strings_before"] = before.Strings,
                        ["strings"] = after.Strings,
                        ["devices"] = after.Devices,
                        ["dc_homeruns"] = after.DcHomeruns,
                        ["feeder_cables"] = after.FeederCables,
                        ["cable_runs"] = after.CableRuns
                    };

                    // Any increase in the string count counts as success. For example, 40 before
                    // and 43 after reports 3 new strings.
                    if (after.Strings > before.Strings)
                    {
                        outcome.Succeed(
                            "MultiString created DC strings.",
                            $"{after.Strings - before.Strings} new string(s); {after.Strings} total string(s) detected.",
                            counts);
                    }
                    else
                    {
                        outcome.MarkPartial(
                            "MultiString completed but no new strings were detected.",
                            "Select eligible panels, or run Step 8 stringing before editing strings.",
                            counts);
                        // A partial run suggests MultiString itself as the next command.
                        outcome.SuggestedNextCommand = "MultiString";
                    }
                }

            }
            catch (System.Exception ex)
            {
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage("\nMultiString failed: " + ex.Message);
                Telemetry.TrackException(ex, "MultiString");
                outcome.Fail("MultiString failed: " + ex.Message, ex.ToString(), "MultiString");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }
       


        /// <summary>
        /// Runs the same AddMultiString call and before/after count comparison as MultiString. Only
        /// the outcome messages and the suggested next command differ.
        /// </summary>
        [CommandMethod("ObteVio", "AddString", "AddString", CommandFlags.Modal)]
        public void AddString()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "AddString";
            var outcome = CommandOutcome.Start("AddString");
            try
            {
                using (BeginPerformanceCommand("AddString", requireDocument: true, logResults: true))
                {
                    TrackEvent("AddString");

                    if (!checkAuthentication())
                    {
                        outcome.Fail(
                            "AddString did not run: login required.",
                            "Authenticate first, then rerun AddString.",
                            "LEAFLOGIN");
                        return;
                    }

                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null)
                    {
                        outcome.Fail(
                            "AddString did not run: no active drawing.",
                            "Open a drawing, then rerun AddString.",
                            "AddString");
                        return;
                    }

                    if (!IsHardwareConfigured(doc.Editor))
                    {
                        outcome.Fail(
                            "AddString did not run: hardware is not configured.",
                            "Configure module and hardware settings, then rerun AddString.",
                            "BranchOptions");
                        return;
                    }

                    // String counts are read around the BranchCmd call so that the outcome
                    // reflects what actually changed in the drawing.
                    var before = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    var cmd = new BranchCmd(pv: false);
                    cmd.AddMultiString();
                    var after = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    var counts = new Dictionary<string, int>
                    {
                        ["strings_before"] = before.Strings,
                        ["strings"] = after.Strings,
                        ["devices"] = after.Devices,
                        ["dc_homeruns"] = after.DcHomeruns,
                        ["feeder_cables"] = after.FeederCables,
                        ["cable_runs"] = after.CableRuns
                    };

                    if (after.Strings > before.Strings)
                    {
                        outcome.Succeed(
                            "AddString created DC strings.",
                            $"{after.Strings - before.Strings} new string(s); {after.Strings} total string(s) detected.",
                            counts);
                    }
                    else
                    {
                        outcome.MarkPartial(
                            "AddString completed but no new strings were detected.",
                            "Select eligible panels, or run SolveAuto before device placement.",
                            counts);
                        // When no new string appears, the suggestion points to SolveAuto rather
                        // than to this command.
                        outcome.SuggestedNextCommand = "SolveAuto";
                    }
                }

            }
            catch (System.Exception ex)
            {
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage("\nAddString failed: " + ex.Message);
                Telemetry.TrackException(ex, "AddString");
                outcome.Fail("AddString failed: " + ex.Message, ex.ToString(), "AddString");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }





    /// <summary>
    /// Flips strings by adding or removing the final panel.
    /// </summary>

        [CommandMethod("ObteVio", "FlipString", "FlipString", CommandFlags.Modal)]
        public void FlipString()
        {
            // Unlike the commands above, FlipString creates no CommandOutcome. Failed checks
            // return without a report, and exceptions propagate out after the finally block clears
            // the command name.
            Test1.Telemetry.Telemetry.CurrentCommand = "FlipString";
            try
            {
                using (BeginPerformanceCommand("FlipString", requireDocument: true, logResults: true))
                {
                    TrackEvent("FlipString");

                    // Authentication and hardware configuration are checked before BranchCmd is
                    // built, matching the order used by the string-adding commands.
                    if (!checkAuthentication())
                        return;

                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (!IsHardwareConfigured(doc.Editor))
                        return;

                    var cmd = new BranchCmd(pv: false);
                    // All of the flipping work, including any prompts, happens inside
                    // BranchCmd.FlipString. Nothing here inspects its result.
                    cmd.FlipString();
                }
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        #endregion
    }
}
