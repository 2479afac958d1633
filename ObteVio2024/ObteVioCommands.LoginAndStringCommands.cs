/*
 * Defines AutoCAD commands that assign picked string polylines to an elevation zone, open a bug
 * report, sign in and out, write a registry value that hides a startup promo, and add or flip
 * strings. The zone command starts from a zone name left in a static field on ZonesStepPanel. It
 * reads the zones from drawing properties, lets the user pick polylines, moves each qualifying
 * string's handle into that zone, saves, and queues a panel refresh on the UI thread.
 * SingleString, MultiString and AddString share one shape: check login, active drawing and
 * hardware setup, count electrical objects before and after the work, and record a success,
 * partial or failed outcome that a finally block always shows. Login and logout block the command
 * until their asynchronous work has finished.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Microsoft.Win32;
using System.Linq;
using System.Collections.Generic;
using acad_final.assets.vbnet;
using Newtonsoft.Json;
using PvCaseSync.AutoCAD;
using ObteVio.Palette;
using ObteVio.Palette.Steps;
using ObteVio.Palette.Steps.PvcaseParity;
using System.Windows.Forms;
using Test1.Telemetry;
using Exception = System.Exception;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using ObteVio;


namespace ObteVio
{
    public partial class ObteVioCommands
    {
        /// <summary>
        /// Acts only on the zone named in ZonesStepPanel.PendingElevationZoneName. When that name
        /// is null or empty, the command returns before any prompt, so typing it at the command
        /// line by hand does nothing.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFZONEASSIGNSTRINGS",
            "LEAFZONEASSIGNSTRINGS", CommandFlags.Modal)]
        public void LeafZoneAssignStrings()
        {
            // The scope is disposed when the method exits, so it covers every early return and the
            // catch path as well.
            using var cmdScope = Telemetry.BeginCommandScope("LEAFZONEASSIGNSTRINGS");
            Telemetry.TrackEvent("LEAFZONEASSIGNSTRINGS");
            string? zoneName = ZonesStepPanel.PendingElevationZoneName;
            if (string.IsNullOrEmpty(zoneName)) return;

            try
            {
                Document? doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                Database db = doc.Database;
                Editor ed = doc.Editor;

                DrawingProperties props;
                List<ElevationZone>? zones;
                ElevationZone? zone;
                string stringLayer;

                // The lock covers only reading the properties. It is released before the selection
                // prompt, and a second lock is taken later for the write.
                using (doc.LockDocument())
                {
                    props = new DrawingProperties();
                    zones = props.Default.ElevationZones;
                    if (zones == null) return;
                    // The zone name match ignores case, so "north" finds a zone stored as "NORTH".
                    // If several zones share a name, the first one is used. A missing zone list or
                    // no match ends the command silently.
                    zone = zones.FirstOrDefault(z =>
                        string.Equals(z.Name, zoneName, StringComparison.OrdinalIgnoreCase));
                    if (zone == null) return;
                    stringLayer = props.Default.StringLayer;
                }

                // Filter to polylines on the string layer
                TypedValue[] filterList;
                // The layer filter uses wildcards on both sides, so a string layer of "STR" also
                // accepts polylines on "PV-STR-01". With no string layer configured, any
                // lightweight polyline can be picked.
                if (!string.IsNullOrEmpty(stringLayer))
                {
                    filterList = new[]
                    {
                        new TypedValue((int)DxfCode.Start, "LWPOLYLINE"),
                        new TypedValue((int)DxfCode.LayerName, $"*{stringLayer}*")
                    };
                }
                else
                {
                    filterList = new[]
                    {
                        new TypedValue((int)DxfCode.Start, "LWPOLYLINE")
                    };
                }

                PromptSelectionOptions pso = new PromptSelectionOptions()
                {
                    MessageForAdding = $"\nSelect strings to assign to zone \"{zoneName}\":"
                };
                // Only LWPOLYLINE entities pass the filter. Cancelling or picking nothing returns
                // here and leaves the pending zone name set.
                PromptSelectionResult sel = ed.GetSelection(pso, new SelectionFilter(filterList));
                if (sel.Status != PromptStatus.OK || sel.Value == null) return;

                // Re-acquire the active document and lock it for the write phase.
                Document? doc2 = Application.DocumentManager.MdiActiveDocument;
                if (doc2 == null) return;
                Database db2 = doc2.Database;

                using (doc2.LockDocument())
                {
                    // Entities are opened for read only, so committing changes nothing in the
                    // drawing. The zone assignment is stored through the drawing properties saved
                    // below.
                    using (Transaction tr = db2.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in sel.Value.GetObjectIds())
                        {
                            Entity? ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (ent == null) continue;

                            // A picked polyline is assigned only if it carries xdata under "LEAF",
                            // CableXData marks it valid, and its mWhich equals
                            // AppConstants.String. Any other polyline is skipped without a
                            // message.
                            ResultBuffer? buf = ent.GetXDataForApplication("LEAF");
                            if (buf == null) continue;

                            CableXData xdata = new CableXData(buf);
                            if (!xdata.mValid) continue;
                            if (xdata.mWhich != AppConstants.String) continue;

                            // Uppercasing gives each handle one spelling, so the Remove and
                            // Contains calls below match entries stored the same way.
                            string handle = ent.Handle.ToString().ToUpper();

                            // Remove from all zones first, then add to target
                            foreach (ElevationZone z in zones)
                                z.StringHandles.Remove(handle);

                            // The check keeps the target zone's handle list free of duplicates
                            // when the same entity id is processed again.
                            if (!zone.StringHandles.Contains(handle))
                                zone.StringHandles.Add(handle);
                        }
                        tr.Commit();
                    }

                    // The zone objects were changed in place. They are written back and saved
                    // while the lock is held, and this also happens when no picked entity
                    // qualified.
                    props.Default.ElevationZones = zones;
                    props.Save();

                    // The count is the zone's total, not the number just picked. A zone holding 3
                    // handles that gains 2 new picks reports 5; re-picking the same 3 reports 3.
                    ed.WriteMessage($"\n{zone.StringHandles.Count} string(s) now assigned to zone \"{zoneName}\".");
                }

                // Clear the pending trigger and refresh panel on the main thread
                ZonesStepPanel.PendingElevationZoneName = null;

                // BeginInvoke queues the refresh on the thread that owns the palette control and
                // returns without waiting. If the control has not been created, nothing is
                // refreshed.
                if (LeafPaletteSet.PanelControl != null)
                {
                    LeafPaletteSet.PanelControl.BeginInvoke(new Action(() =>
                    {
                        var controller = PaletteController.Instance;
                        // The refresh runs only while the palette is on step 0 and that step is a
                        // ZonesStepPanel. On any other step the panel is not refreshed here.
                        if (controller.CurrentStepIndex == 0 && controller.Steps.Count > 0)
                        {
                            if (controller.Steps[0] is ZonesStepPanel zp)
                                zp.RefreshFromDrawingProperties();
                        }
                    }));
                }
            }
            catch (System.Exception ex)
            {
                // Any exception, including one from the selection or the save, is printed and
                // tracked as Failed. The pending zone name is not cleared on this path, so the
                // next run targets the same zone.
                Application.DocumentManager.MdiActiveDocument?
                    .Editor.WriteMessage($"\nError assigning strings: {ex.Message}");
                Telemetry.TrackEvent("LEAFZONEASSIGNSTRINGS", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed"
                });
            }
        }

        [CommandMethod("ObteVio", "BugReport", "BugReport", CommandFlags.Modal)]
        public void BugReport()
        {
            // The command name is set before the login check, and the finally block resets it even
            // if the dialog throws. Exceptions are not caught here and leave the command.
            Telemetry.CurrentCommand = "BugReport";
            try
            {
                // When checkAuthentication returns false, neither the event nor the form follows.
                if (!checkAuthentication()) { return; }
                Telemetry.TrackEvent("BugReport");
                var form = new BugReportForm();
                form.ShowDialog();
            }
            finally
            {
                Telemetry.CurrentCommand = null;
            }
        }

        internal static void ShowSetupWizard()
        {
            // ShowModalDialog hosts the wizard as a modal dialog of the AutoCAD main window and
            // blocks until the user closes it.
            var wizard = new SetupWizardForm();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(wizard);
        }

        // Synchronous AutoCAD entry point (safe for CommandMethod)
        [CommandMethod("LEAFLOGIN")]
        public void Login()
        {
            try
            {
                // Explicitly hop to ThreadPool to avoid potential STA/Message Loop deadlocks
                // but WAIT for it to complete so command line doesn't reappear early.
                Task.Run(async () => await LoginAsyncCmd().ConfigureAwait(false)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Command-level fault barrier
                var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                // AggregateException, so the printed type name is the real failure type.
                ed?.WriteMessage($"\nLEAFLOGIN failed: {ex.GetType().Name}: {ex.Message}\n");
                // Any telemetry failure is swallowed, so this fault barrier cannot itself throw
                // out of the command.
                try { Telemetry.TrackException(ex, "Login.SyncWrapper"); } catch { }
            }
        }
        [CommandMethod("LEAFASSISTANTPROMOOFF")]
        public void DisableAutodeskAssistantPromoOptIn()
        {
            using var cmdScope = Telemetry.BeginCommandScope("LEAFASSISTANTPROMOOFF");
            // Any answer other than Yes returns before the registry is touched.
            if (MessageBox.Show(
                "Branch can hide Autodesk Assistant's startup promotional callout by writing HKCU:\\Software\\Autodesk\\Assistant\\Show=0.\n\nThis changes Autodesk UI preference data for your Windows user only. Continue?",
                "Hide Autodesk Assistant promo?",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            try
            {
                // CreateSubKey opens the key under the current user's hive, or creates it if it is
                // absent, so the value can be written on a first run.
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Autodesk\Assistant"))
                {
                    // The value is stored as a DWORD 0 named Show.
                    key?.SetValue("Show", 0, RegistryValueKind.DWord);
                }
                Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage(
                    "\nAutodesk Assistant promo preference set for the current Windows user.");
                Telemetry.TrackEvent("LEAFASSISTANTPROMOOFF", new Dictionary<string, string>
                {
                    ["command_status"] = "Succeeded"
                });
            }
            catch (System.Exception ex)
            {
                // Registry errors are reported and tracked as Failed rather than rethrown.
                Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage(
                    $"\nCould not set Autodesk Assistant promo preference: {ex.Message}");
                Telemetry.TrackEvent("LEAFASSISTANTPROMOOFF", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed"
                });
            }
        }

        [CommandMethod("LEAFLOGOUT")]
        public void Logout()
        {
            try
            {
                // This blocks until logout completes, so the command does not return early; only
                // the sign-out call itself runs on the thread pool.
                LogoutAsyncCmd().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\nLEAFLOGOUT failed: {ex.GetType().Name}: {ex.Message}\n");
                try { Telemetry.TrackException(ex, "Logout.SyncWrapper"); } catch { }
            }
        }

        /// <summary>
        /// The method contains no await, so its body runs to completion on the calling thread and
        /// the returned task has already finished.
        /// </summary>
        private async Task LogoutAsyncCmd()
        {
            Telemetry.CurrentCommand = "LEAFLOGOUT";
            Telemetry.TrackEvent("LEAFLOGOUT");
            Document doc = Application.DocumentManager.MdiActiveDocument;

            // Only Autodesk.AutoCAD.Runtime.Exception is handled here. Any other exception from
            // the sign-out call escapes to the catch in Logout.
            try
            {
                // The sign-out runs on a thread-pool thread, and the blocking GetResult keeps the
                // success message from printing before it ends.
                Task.Run(() => Auth0Service.LogoutAsync()).GetAwaiter().GetResult();
                doc.Editor.WriteMessage("\n✓ Logged out successfully\n");
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                doc.Editor.WriteMessage("\n✗ Error: " + ex.Message + "\n");
            }
        }

        [CommandMethod("LEAFCANCELLOGIN")]
        public void CancelLogin()
        {
            using var cmdScope = Telemetry.BeginCommandScope("LEAFCANCELLOGIN");
            Document doc = Application.DocumentManager.MdiActiveDocument;
            try
            {
                // After a cancel, the message tells the user that LEAFLOGIN can be run again.
                // Errors are printed and tracked as Failed rather than rethrown.
                Auth0Service.CancelLogin();
                doc.Editor.WriteMessage("\n✓ Login cancelled. You can now run LEAFLOGIN again.\n");
                Telemetry.TrackEvent("LEAFCANCELLOGIN", new Dictionary<string, string> { ["command_status"] = "Succeeded" });
            }
            catch (System.Exception ex)
            {
                doc.Editor.WriteMessage("\n✗ Error cancelling login: " + ex.Message + "\n");
                Telemetry.TrackEvent("LEAFCANCELLOGIN", new Dictionary<string, string> { ["command_status"] = "Failed" });
            }
        }


        
        [CommandMethod("ObteVio", "SingleString", "SingleString", CommandFlags.Modal)]
        public void SingleString()
        {
            Telemetry.CurrentCommand = "SingleString";
            // The outcome is created before the try, so the finally block can always show it. Each
            // early return first records Fail with a message, a remedy and a suggested next
            // command.
            var outcome = CommandOutcome.Start("SingleString");
            try
            {
                // A using var declared inside the try is disposed when the try block ends, which
                // is before the finally block shows the outcome.
                using var cmdScope = BeginPerformanceCommand("SingleString");
                Telemetry.TrackEvent("SingleString");
                if (!checkAuthentication())
                {
                    outcome.Fail(
                        "SingleString did not run: login required.",
                        "Authenticate first, then rerun SingleString.",
                        "LEAFLOGIN");
                    return;
                }

                Document doc = Application.DocumentManager.MdiActiveDocument;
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

                // Counts are read from the drawing before and after the string work, and the
                // evidence map carries both string totals plus the post-run device and cable
                // counts.
                var before = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                var cmd = new BranchCmd(debug: false);
                cmd.AddSingleString();
                var after = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                var evidence = new Dictionary<string, int>
                {
                    ["strings_before"] = before.Strings,
                    ["strings"] = after.Strings,
                    ["devices"] = after.Devices,
                    ["dc_homeruns"] = after.DcHomeruns,
                    ["feeder_cables"] = after.FeederCables,
                    ["cable_runs"] = after.CableRuns
                };

                // Success requires the string total to rise. For example, 10 before and 12 after
                // yields "2 new string(s); 12 total string(s) detected."
                if (after.Strings > before.Strings)
                {
                    outcome.Succeed(
                        "SingleString created a DC string.",
                        $"{after.Strings - before.Strings} new string(s); {after.Strings} total string(s) detected.",
                        evidence);
                }
                else
                {
                    // An equal or lower count, such as 10 before and 10 after, is recorded as
                    // partial rather than failed, and SingleString is suggested again.
                    outcome.MarkPartial(
                        "SingleString completed but no new string was detected.",
                        "Select eligible panels, or run Step 8 stringing before editing individual strings.",
                        evidence);
                    outcome.SuggestedNextCommand = "SingleString";
                }
            }
            catch (Exception ex)
            {
                // An exception is printed, tracked and turned into a Fail outcome whose detail
                // holds the full exception text.
                Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage(
                    $"\nSingleString failed: {ex.Message}");
                Telemetry.TrackException(ex, "SingleString");
                outcome.Fail($"SingleString failed: {ex.Message}", ex.ToString(), "SingleString");
            }
            finally
            {
                // This runs on every path, including the early returns, so the user always sees
                // one outcome, and the telemetry command name is then cleared.
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Follows the same checks, counting and outcome reporting as SingleString, but the work is
        /// done by BranchCmd.AddMultiString.
        /// </summary>
        [CommandMethod("ObteVio", "MultiString", "MultiString", CommandFlags.Modal)]
        public void MultiString()
        {
            Telemetry.CurrentCommand = "MultiString";
            var outcome = CommandOutcome.Start("MultiString");
            try
            {
                using var cmdScope = BeginPerformanceCommand("MultiString");
                Telemetry.TrackEvent("MultiString");
                if (!checkAuthentication())
                {
                    outcome.Fail(
                        "MultiString did not run: login required.",
                        "Authenticate first, then rerun MultiString.",
                        "LEAFLOGIN");
                    return;
                }

                Document doc = Application.DocumentManager.MdiActiveDocument;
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
                var cmd = new BranchCmd(debug: false);
                cmd.AddMultiString();
                var after = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                var evidence = new Dictionary<string, int>
                {
                    ["strings_before"] = before.Strings,
                    ["strings"] = after.Strings,
                    ["devices"] = after.Devices,
                    ["dc_homeruns"] = after.DcHomeruns,
                    ["feeder_cables"] = after.FeederCables,
                    ["cable_runs"] = after.CableRuns
                };

                // As in SingleString, only a higher string total counts as success. For example, 4
                // before and 9 after reports 5 new strings.
                if (after.Strings > before.Strings)
                {
                    outcome.Succeed(
                        "MultiString created DC strings.",
                        $"{after.Strings - before.Strings} new string(s); {after.Strings} total string(s) detected.",
                        evidence);
                }
                else
                {
                    outcome.MarkPartial(
                        "MultiString completed but no new strings were detected.",
                        "Select eligible panels, or run Step 8 stringing before editing strings.",
                        evidence);
                    // With no new strings, MultiString itself is suggested as the next command.
                    outcome.SuggestedNextCommand = "MultiString";
                }
            }
            catch (Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage(
                    $"\nMultiString failed: {ex.Message}");
                Telemetry.TrackException(ex, "MultiString");
                outcome.Fail($"MultiString failed: {ex.Message}", ex.ToString(), "MultiString");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Uses the same flow as MultiString and also calls AddMultiString. Only its messages and
        /// its partial-case suggestion differ.
        /// </summary>
        [CommandMethod("ObteVio", "AddString", "AddString", CommandFlags.Modal)]
        public void AddString()
        {
            Telemetry.CurrentCommand = "AddString";
            var outcome = CommandOutcome.Start("AddString");
            try
            {
                using var cmdScope = BeginPerformanceCommand("AddString");
                Telemetry.TrackEvent("AddString");
                if (!checkAuthentication())
                {
                    outcome.Fail(
                        "AddString did not run: login required.",
                        "Authenticate first, then rerun AddString.",
                        "LEAFLOGIN");
                    return;
                }

                Document doc = Application.DocumentManager.MdiActiveDocument;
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

                var before = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                var cmd = new BranchCmd(debug: false);
                cmd.AddMultiString();
                var after = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                var evidence = new Dictionary<string, int>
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
                        evidence);
                }
                else
                {
                    outcome.MarkPartial(
                        "AddString completed but no new strings were detected.",
                        "Select eligible panels, or run SolveAuto before device placement.",
                        evidence);
                    // When no new strings appear, the suggested next command is SolveAuto, not
                    // AddString.
                    outcome.SuggestedNextCommand = "SolveAuto";
                }
            }
            catch (Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage(
                    $"\nAddString failed: {ex.Message}");
                Telemetry.TrackException(ex, "AddString");
                outcome.Fail($"AddString failed: {ex.Message}", ex.ToString(), "AddString");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Unlike the string-adding commands, this records no outcome. A failed login or hardware
        /// check returns quietly, and exceptions are not caught here.
        /// </summary>
        [CommandMethod("ObteVio", "FlipString", "FlipString", CommandFlags.Modal)]
        public void FlipString()
        {
            Telemetry.CurrentCommand = "FlipString";
            try
            {
                using var cmdScope = BeginPerformanceCommand("FlipString");
                Telemetry.TrackEvent("FlipString");
                if (!checkAuthentication()) { return; }

                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (!IsHardwareConfigured(doc.Editor)) { return; }

                var cmd = new BranchCmd(debug: false);
                cmd.FlipString();
            }
            finally
            {
                // The telemetry command name is reset whether FlipString returns early, finishes,
                // or throws.
                Telemetry.CurrentCommand = null;
            }
        }
    }
}
