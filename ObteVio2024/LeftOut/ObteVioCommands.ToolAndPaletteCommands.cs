/*
 * Registers the AutoCAD commands that recolor, delete and export DC strings, open homerun, sizing,
 * schedule and summary dialogs, start the demo, switch the palette workflow and open customer
 * drawings. Most handlers follow one pattern: set the static Telemetry.CurrentCommand, track an
 * event, return early unless checkAuthentication passes, then build a command or form object and
 * run it, clearing CurrentCommand in a finally block. LEAFCOLORSTRINGS and CableExport also fill a
 * CommandOutcome, which the finally block always hands to CommandOutcomeReporter. Other handlers
 * share state through static members such as DemoCmd.demoActive, PaletteController.Instance,
 * StringSizerHandoff and the user settings.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Demo;
using ObteVio.Palette;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Test1.Telemetry;
using System.IO;
using ObteVio.Authentication;
using ObteVio.Diagnostics;
using ObteVio.Settings;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio
{
    public partial class ObteVioCommands
    {
        /// <summary>
        /// Recolors strings through BranchCmd.RecolorStringsByInverter and reports the result as a
        /// CommandOutcome. Each gate (login, active drawing, hardware) records a Fail with a
        /// message, a remedy text and a command name, then returns.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFCOLORSTRINGS", "LEAFCOLORSTRINGS", CommandFlags.Modal)]
        public void LeafColorStrings()
        {
            // Set before any other step so telemetry raised inside the command is tagged with it.
            // The finally block clears it on every exit path.
            Test1.Telemetry.Telemetry.CurrentCommand = "LEAFCOLORSTRINGS";
            // Declared outside the try so the catch and the finally can both reach it. An early
            // return leaves it in the state that its Fail call set.
            CommandOutcome outcome = CommandOutcome.Start("LEAFCOLORSTRINGS");
            try
            {
                // The scope wraps all work after the command starts and is disposed on every exit,
                // early returns included.
                using (BeginPerformanceCommand("LEAFCOLORSTRINGS", true, true))
                {
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFCOLORSTRINGS");
                    // With no login, the outcome becomes a failure and the method returns. The
                    // finally block still reports it.
                    if (!checkAuthentication())
                    {
                        outcome.Fail(
                            "LEAFCOLORSTRINGS did not run: login required.",
                            "Authenticate first, then rerun LEAFCOLORSTRINGS.",
                            "LEAFLOGIN");
                        return;
                    }

                    Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null)
                    {
                        outcome.Fail(
                            "LEAFCOLORSTRINGS did not run: no active drawing.",
                            "Open a drawing, then rerun LEAFCOLORSTRINGS.",
                            "LEAFCOLORSTRINGS");
                        return;
                    }

                    // Recoloring needs module and hardware settings, so it stops here when
                    // IsHardwareConfigured returns false.
                    if (!IsHardwareConfigured(doc.Editor))
                    {
                        outcome.Fail(
                            "LEAFCOLORSTRINGS did not run: hardware is not configured.",
                            "Configure module and hardware settings, then rerun LEAFCOLORSTRINGS.",
                            "BranchOptions");
                        return;
                    }

                    // Reads the drawing's electrical status before recoloring so the counts can
                    // compare string totals from before and after.
                    var before = Palette.Steps.PvcaseParity.PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    // Passes false to the constructor. LeafMatrixGen passes its debug flag in the
                    // same position.
                    BranchCmd branchCmd = new BranchCmd(false);
                    branchCmd.RecolorStringsByInverter();
                    // Reads the status again after recoloring. Every count except strings_before
                    // comes from this second read.
                    var status = Palette.Steps.PvcaseParity.PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    // The counts travel with the outcome whether it ends as success or partial.
                    var counts = new Dictionary<string, int>
                    {
                        { "strings_before", before.Strings },
                        { "strings", status.Strings },
                        { "devices", status.Devices },
                        { "dc_homeruns", status.DcHomeruns },
                        { "feeder_cables", status.FeederCables },
                        { "cable_runs", status.CableRuns }
                    };

                    // Success needs at least one string after recoloring. With zero strings the
                    // command still completes, but it is marked partial and AddString is offered
                    // as the next command.
                    if (status.Strings > 0)
                    {
                        outcome.Succeed(
                            "LEAFCOLORSTRINGS recolored DC strings.",
                            $"{status.Strings} DC string(s) detected after color coding.",
                            counts);
                    }
                    else
                    {
                        outcome.MarkPartial(
                            "LEAFCOLORSTRINGS completed but no DC strings were detected.",
                            "Run Step 8 stringing before color coding strings.",
                            counts);
                        outcome.SuggestedNextCommand = "AddString";
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Writes to the editor only if a document and editor still exist, then records the
                // exception. The full ex.ToString() becomes the outcome detail.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage($"\nLEAFCOLORSTRINGS failed: {ex.Message}");
                Test1.Telemetry.Telemetry.TrackException(ex, "LEAFCOLORSTRINGS");
                outcome.Fail(
                    $"LEAFCOLORSTRINGS failed: {ex.Message}",
                    ex.ToString(),
                    "LEAFCOLORSTRINGS");
            }
            finally
            {
                // Runs after every path, including each early return, so the user always sees
                // exactly one outcome.
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Deletes strings through BranchCmd.StringDelete after the login check. This method has no
        /// catch, so exceptions leave it, but the finally block still clears CurrentCommand.
        /// </summary>
        [CommandMethod("ObteVio", "DeleteString", "DeleteString", CommandFlags.Modal)]
        public void StringDelete()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "DeleteString";
            try
            {
                using (BeginPerformanceCommand("DeleteString", true, true))
                {
                    Test1.Telemetry.Telemetry.TrackEvent("DeleteString");
                    if (!checkAuthentication()) return;

                    Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

                    BranchCmd branchCmd = new BranchCmd(false);
                    branchCmd.StringDelete();
                }
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Opens the homerun options form as a modal dialog after the login check. It has no
        /// performance scope and no outcome.
        /// </summary>
        [CommandMethod("ObteVio", "HomerunOptions", "HomerunOptions", CommandFlags.Modal)]
        public void StringHomeRunOptions()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "HomerunOptions";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("HomerunOptions");
                if (!checkAuthentication()) return;

                StringHomeRunOptionsForm sf = new StringHomeRunOptionsForm();
                sf.ShowDialog();
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Shows the routing configuration form modally. The using block disposes the form once the
        /// dialog closes.
        /// </summary>
        [CommandMethod("ObteVio", "HomerunRoutingConfig", "HomerunRoutingConfig", CommandFlags.Modal)]
        public void HomerunRoutingConfig()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "HomerunRoutingConfig";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("HomerunRoutingConfig");
                if (!checkAuthentication()) return;

                using (HomerunRoutingConfigForm form = new HomerunRoutingConfigForm())
                {
                    form.ShowDialog();
                }
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Runs the cable export when the settings allow it. Otherwise it reports whether the cable
        /// type or the hardware setup is missing.
        /// </summary>
        [CommandMethod("ObteVio", "CableExport", "CableExport", CommandFlags.Modal)]
        public void StringExport()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "CableExport";
            CommandOutcome outcome = CommandOutcome.Start("CableExport");
            try
            {
                using (BeginPerformanceCommand("CableExport", false, false))
                {
                    Test1.Telemetry.Telemetry.TrackEvent("CableExport");
                    if (!checkAuthentication())
                    {
                        outcome.Fail(
                            "CableExport did not run: login required.",
                            "Authenticate first, then rerun CableExport.",
                            "LEAFLOGIN");
                        return;
                    }

                    Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null)
                    {
                        outcome.Fail(
                            "CableExport did not run: no active drawing.",
                            "Open a drawing, then rerun CableExport.",
                            "CableExport");
                        return;
                    }

                    StringExportCmd stringExport = new StringExportCmd();
                    // This is true only when the controller instance and its Steps list both exist
                    // and the list is not empty. A null at either step makes the comparison null >
                    // 0, which is false.
                    bool paletteSetupDone = Palette.PaletteController.Instance?.Steps?.Count > 0;
                    // The condition short-circuits, so ValidateUserSettings runs only when demo
                    // mode is off and the palette has no steps. When it passes, the outcome
                    // returned by Run replaces the local one, and that is what the finally block
                    // reports.
                    if (DemoCmd.demoActive || paletteSetupDone || stringExport.ValidateUserSettings())
                    {
                        outcome = stringExport.Run(false, DemoCmd.demoActive);
                    }
                    else
                    {
                        // Finds the reason for the failed validation: a null user record means the
                        // cable type is missing. Any other case is reported as missing hardware
                        // settings.
                        if (Test1.CableSizingForm.retriveUserInformation() == null)
                        {
                            doc.Editor.WriteMessage("\nCable type not specified. Set your cable type in the Settings panel");
                            outcome.Fail(
                                "CableExport did not run: cable type is not configured.",
                                "Set the cable type in the Settings panel, then rerun CableExport.",
                                "BranchOptions");
                        }
                        else
                        {
                            doc.Editor.WriteMessage("\nPlease configure your hardware specifications in the Settings panel");
                            outcome.Fail(
                                "CableExport did not run: hardware is not configured.",
                                "Configure module and hardware settings, then rerun CableExport.",
                                "BranchOptions");
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage($"\nCableExport failed: {ex.Message}");
                // The telemetry name differs from the event name: "Commands.CableExport" instead
                // of "CableExport".
                Test1.Telemetry.Telemetry.TrackException(ex, "Commands.CableExport");
                outcome.Fail(
                    $"CableExport failed: {ex.Message}",
                    ex.ToString(),
                    "CableExport");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Runs InsertSchedulesCmd after the login check. It has no outcome, catch or performance
        /// scope.
        /// </summary>
        [CommandMethod("ObteVio", "InsertSchedules", "InsertSchedules", CommandFlags.Modal)]
        public void InsertSchedules()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "InsertSchedules";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("InsertSchedules");
                if (!checkAuthentication()) return;

                InsertSchedulesCmd insertSchedulesCmd = new InsertSchedulesCmd();
                insertSchedulesCmd.Run();
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Shows the string sizing form. It passes both the login check and the NecEditionGate
        /// check for the active document first, and either one can end the command silently.
        /// </summary>
        [CommandMethod("ObteVio", "StringSizer", "StringSizer", CommandFlags.Modal)]
        public void StringSizer()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "StringSizer";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("StringSizer");
                if (!checkAuthentication()) return;
                if (!NecEditionGate.Ensure(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument)) return;
                StringSizeForm f = new StringSizeForm(DemoCmd.demoActive);

                // Copies the zone name and module count that the palette left in
                // StringSizerHandoff. They must be set before the dialog opens so the form sees
                // them.
                f.ZoneName = Palette.Steps.StringSizerHandoff.PendingZoneName;
                f.ZoneModuleCount = Palette.Steps.StringSizerHandoff.PendingZoneModuleCount;

                // In demo mode, a message box appears once the form has been shown, pointing the
                // user to the red instructions.
                if (DemoCmd.demoActive)
                {
                    f.Shown += (sender, e) =>
                    {
                        MessageBox.Show("Follow the instructions in red");
                    };
                }
                // AutoCAD's ShowModalDialog hosts the form, unlike the plain ShowDialog calls in
                // the other handlers.
                Application.ShowModalDialog(f);
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Creates panel groups through BranchCmd. It carries no CommandMethod attribute, so it
        /// runs only when other code calls it, and it does not set CurrentCommand. The debug flag
        /// goes both to the constructor and to CreatePanelGroups.
        /// </summary>
        public void LeafMatrixGen(bool debug)
        {
            if (!checkAuthentication()) return;

            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            bool debugMode = debug;

            try
            {
                BranchCmd branchCmd = new BranchCmd(debug);
                branchCmd.CreatePanelGroups(debugMode);
            }
            catch (System.Exception ex)
            {
                // Failures are summarized by ErrorLogger into the editor and recorded under
                // "Commands.PanelGroupsCreate". They are not rethrown.
                ed.WriteMessage(ErrorLogger.LogAndSummarize(ex, "Commands.PanelGroupsCreate"));
                Test1.Telemetry.Telemetry.TrackException(ex, "Commands.PanelGroupsCreate");
            }
        }

        /// <summary>
        /// Shows the command list dialog after the login check.
        /// </summary>
        [CommandMethod("ObteVio", "CommandList", "CommandList", CommandFlags.Modal)]
        public void CommandList()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "CommandList";
            try {
                Test1.Telemetry.Telemetry.TrackEvent("CommandList");
                if (!checkAuthentication()) return;

                CommandList cmdList = new CommandList();
                cmdList.ShowDialog();
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Opens the re-optimization form through ReOptCmd after the login check.
        /// </summary>
        [CommandMethod("ObteVio", "ReOpt", "ReOpt", CommandFlags.Modal)]
        public void ReOpt()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "ReOpt";
            try { 
            Test1.Telemetry.Telemetry.TrackEvent("ReOpt");
            if (!checkAuthentication()) return;

            ReOptCmd reOptcmd = new ReOptCmd();
            reOptcmd.createReoptForm();
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Uses BeginCommandScope rather than setting and clearing CurrentCommand. Disposing the
        /// scope ends it, even on the early return after a failed login.
        /// </summary>
        [CommandMethod("ObteVio", "LeafProfile", "LeafProfile", CommandFlags.Modal)]
        public void LeafProfile()
        {
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LeafProfile"))
            {
                Test1.Telemetry.Telemetry.TrackEvent("LeafProfile");
                if (!checkAuthentication()) return;
                ProfileCommand profileCmd = new ProfileCommand();
                profileCmd.Execute();
            }
        }

        /// <summary>
        /// Shows the project summary form. It gets a builder delegate instead of a finished
        /// summary: the delegate collects inputs from the drawing, builds the workbook result,
        /// renders it to a summary document, echoes a status line and returns the rendered
        /// document.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFPROJECTSUMMARY", "LEAFPROJECTSUMMARY",
            CommandFlags.Modal)]
        public void LeafProjectSummary()
        {
            try
            {
                using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFPROJECTSUMMARY"))
                {
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFPROJECTSUMMARY");
                    if (!checkAuthentication()) return;

                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                        .DocumentManager.MdiActiveDocument;
                    // Returns silently when no drawing is open. The form is never created.
                    if (doc == null) return;

                    using (var form = new ObteVio.Palette.ProjectSummaryForm(
                        () =>
                {
                    try
                    {
                        var inputs = ObteVio.ProjectSummaryLive
                            .ProjectSummaryLiveCollector.Collect(doc);
                        var result = ObteVio.ProjectSummaryLive
                            .ProjectSummaryWorkbook.Build(inputs);
                        var doc2 = ObteVio.ProjectSummaryLive.ProjectSummaryDocument
                            .Render(result, inputs.ProjectName);
                        // Reads Checks[0], [1] and [2] as the cable sizing, cold Voc and DC:AC
                        // statuses. A result with fewer than three checks throws here and goes
                        // through the catch below.
                        doc.Editor.WriteMessage(string.Format(
                            "\nProject summary: {0} circuits, cable sizing {1}, cold Voc {2}, DC:AC {3}.",
                            result.Circuits.Count, result.Checks[0].Status,
                            result.Checks[1].Status, result.Checks[2].Status));
                        return doc2;
                    }
                    catch (System.Exception summaryEx)
                    {
                        // The telemetry call has its own empty catch so a failure there cannot
                        // replace summaryEx. The bare throw then passes the original exception on
                        // to whatever called the delegate.
                        try { Test1.Telemetry.Telemetry.TrackException(
                            summaryEx, "LEAFPROJECTSUMMARY"); } catch { }
                        throw;
                    }
                }))
                    {
                        Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Each reporting step in the outer catch is wrapped on its own so that no
                // exception escapes the command, including one raised while reporting.
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                        .MdiActiveDocument?.Editor
                        .WriteMessage("\nProject summary could not be shown: " + ex.Message);
                }
                catch { }
                try { Test1.Telemetry.Telemetry.TrackException(ex, "LEAFPROJECTSUMMARY"); }
                catch { }
            }
        }

        // ===== Demo Mode V2 =====
        [CommandMethod("ObteVio", "Demo", "Demo", CommandFlags.Modal)]
        public void DemoCommandV2()
        {
            // Starts the demo, either the V3 palette when that setting is on or the V2 form,
            // resuming a cached track when possible.
            Test1.Telemetry.Telemetry.CurrentCommand = "Demo";
            try {
                Test1.Telemetry.Telemetry.TrackEvent("Demo");
                if (!checkAuthentication()) return;

                // The V3 route returns right away. LaunchDemoV3 falls back here itself if it
                // fails.
                if (Properties.Settings.Default.UseDemoV3)
                {
                    LaunchDemoV3();
                    return;
                }

                var controller = ObteVio.Demo.DemoController.Instance;
                // Loads the cached demo state before Track is checked, so a track from an earlier
                // session is visible.
                controller.CurrentState.Load();

                // Check for cached state — offer to resume
                if (controller.CurrentState.Track != ObteVio.Demo.DemoTrack.None)
                {
                    // The resume form opens only when ResumeDemo returns true. If it returns
                    // false, control falls through to the track selector.
                    if (controller.ResumeDemo())
                    {
                        var resumeForm = new ObteVio.Demo.DemoFormV2();
                        Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(resumeForm);
                        return;
                    }
                }

                // Show track selector
                var selector = new ObteVio.Demo.DemoTrackSelector();
                // A track starts only when the dialog ends with OK and the chosen track is not
                // None. A cancelled dialog ends the command with no telemetry event.
                if (selector.ShowDialog() == System.Windows.Forms.DialogResult.OK
                    && selector.SelectedTrack != ObteVio.Demo.DemoTrack.None)
                {
                    Test1.Telemetry.Telemetry.TrackEvent("demo_started",
                        new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["track"] = selector.SelectedTrack.ToString()
                        });

                    // SolarEdge is the one track that also passes the variant chosen in the
                    // selector.
                    if (selector.SelectedTrack == ObteVio.Demo.DemoTrack.SolarEdge)
                    {
                        controller.StartSolarEdgeDemo(selector.SelectedSolarEdgeVariant);
                    }
                    else
                    {
                        controller.StartDemo(selector.SelectedTrack);
                    }

                    var formV2 = new ObteVio.Demo.DemoFormV2();
                    // Shown modeless, so the command ends while the form stays open.
                    Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(formV2);
                }
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Shows the V3 demo palette and attaches the controller to its panel. If the controller
        /// cannot resume, the panel shows its track selector. When PanelControl is null, nothing
        /// happens after the palette is shown.
        /// </summary>
        private void LaunchDemoV3()
        {
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("demo_v3_started");
                ObteVio.Demo.V3.Panel.DemoPaletteSet.ShowDemo();
                var panelControl = ObteVio.Demo.V3.Panel.DemoPaletteSet.PanelControl;
                var controller = ObteVio.Demo.V3.DemoControllerV3.Instance;
                if (panelControl != null)
                {
                    panelControl.AttachController(controller);
                    if (!controller.ResumeDemo())
                    {
                        panelControl.ShowTrackSelector();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // On any failure, V3 is turned off in the saved settings before DemoCommandV2 runs
                // again. That second call sees UseDemoV3 as false and takes the V2 path, so it
                // does not loop back here. It also repeats the login check.
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\nV3 demo failed to initialize: {ex.Message}. Falling back to V2.\n");
                ObteVio.Properties.Settings.Default.UseDemoV3 = false;
                ObteVio.Properties.Settings.Default.Save();
                DemoCommandV2();
            }
        }
        // ===== Leaf Palette =====
        [CommandMethod("ObteVio", "Branch", "Branch", CommandFlags.Modal)]
        [CommandMethod("LEAFPALETTE")]
        public void LeafPaletteCmd()
        {
            // Registered under two names, Branch in the ObteVio group and the global LEAFPALETTE.
            // Toggle runs first, so IsVisible reports the state after the toggle.
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFPALETTE"))
            {
                ObteVio.Palette.LeafPaletteSet.Toggle();
                string state = ObteVio.Palette.LeafPaletteSet.IsVisible ? "open" : "closed";
                Test1.Telemetry.Telemetry.TrackEvent("LEAFPALETTE", new Dictionary<string, string>
                {
                    ["command_status"] = "Succeeded",
                    ["palette_state"] = state
                });
            }
        }

        /// <summary>
        /// Each flow command passes a flow type and its own telemetry name to ShowPaletteFlow.
        /// LEAFFLOWGROUND and LEAFFLOWGMELECTRICAL both pick GroundMount and differ only in the
        /// telemetry name.
        /// </summary>
        [CommandMethod("LEAFFLOWROOFTOP")]
        public void LeafFlowRooftopCmd()
        {
            ShowPaletteFlow(FlowType.Rooftop, "LEAFFLOWROOFTOP");
        }

        [CommandMethod("LEAFFLOWGROUND")]
        public void LeafFlowGroundCmd()
        {
            ShowPaletteFlow(FlowType.GroundMount, "LEAFFLOWGROUND");
        }

        [CommandMethod("LEAFFLOWGMELECTRICAL")]
        public void LeafFlowGroundElectricalCmd()
        {
            ShowPaletteFlow(FlowType.GroundMount, "LEAFFLOWGMELECTRICAL");
        }

        [CommandMethod("LEAFFLOWGMPHYSICAL")]
        public void LeafFlowGroundPhysicalCmd()
        {
            ShowPaletteFlow(FlowType.GroundMountPhysical, "LEAFFLOWGMPHYSICAL");
        }

        [CommandMethod("LEAFFLOWSOLAREDGE")]
        public void LeafFlowSolarEdgeCmd()
        {
            ShowPaletteFlow(FlowType.SolarEdge, "LEAFFLOWSOLAREDGE");
        }

        [CommandMethod("LEAFFLOWPVCASE")]
        public void LeafFlowPvcaseCmd()
        {
            ShowPaletteFlow(FlowType.PvcaseParity, "LEAFFLOWPVCASE");
        }

        /// <summary>
        /// Switches the palette to the given flow and echoes the flow's display name in the editor.
        /// Errors appear in a message box instead of the editor and are not rethrown.
        /// </summary>
        private void ShowPaletteFlow(FlowType flow, string telemetryName)
        {
            Test1.Telemetry.Telemetry.CurrentCommand = telemetryName;
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent(telemetryName);
                LeafPaletteSet.Show(flow);
                // The null-conditional chain skips the message when no drawing is open. The
                // palette switch above has already happened by then.
                Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument?.Editor
                    ?.WriteMessage($"\nLEAFFLOW: switched palette to {PaletteFlowDescriptions.DisplayName(flow)}.\n");
            }
            catch (System.Exception ex)
            {
                Test1.Telemetry.Telemetry.TrackException(ex, telemetryName);
                System.Windows.Forms.MessageBox.Show(
                    "Failed to switch Leaf workflow:\n\n" + ex.Message,
                    "Leaf Workflow", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// The LEAF_CUSTOMER_DWG environment variable comes first. If it is empty or whitespace, a
        /// file dialog asks for the path, and a cancelled dialog (null) ends the command.
        /// </summary>
        [CommandMethod("LEAFOPENCUSTOMERDWG")]
        public void LeafOpenCustomerDwgCmd()
        {
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFOPENCUSTOMERDWG"))
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFOPENCUSTOMERDWG");
                string path = System.Environment.GetEnvironmentVariable("LEAF_CUSTOMER_DWG");
                if (string.IsNullOrWhiteSpace(path))
                {
                    path = PromptForCustomerDwgPath();
                }
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }
                OpenCustomerDwgWithSuppressedStartupDialogs(path);
            }
        }

        /// <summary>
        /// Nests a second command scope and a second event around LeafOpenCustomerDwgCmd, so both
        /// names are recorded for one open.
        /// </summary>
        [CommandMethod("LEAFOPENCUSTOMERPARTIAL")]
        public void LeafOpenCustomerPartialCmd()
        {
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFOPENCUSTOMERPARTIAL"))
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFOPENCUSTOMERPARTIAL");
                LeafOpenCustomerDwgCmd();
            }
        }

        /// <summary>
        /// Asks whether proxy and xref startup warnings should be batched into the welcome banner,
        /// then turns that on, turns it off or reports the current setting.
        /// </summary>
        [CommandMethod("LEAFCUSTOMERDWGWARNINGS")]
        public void ConfigureCustomerDwgWarningSuppressionCmd()
        {
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFCUSTOMERDWGWARNINGS"))
            {
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                    .MdiActiveDocument?.Editor;
                if (ed == null)
                {
                    return;
                }

                try
                {
                    var options = new PromptKeywordOptions(
                        "\nBatch proxy/xref startup warnings into the Branch welcome banner? [On/Off/Status] <Status>: ");
                    options.Keywords.Add("On");
                    options.Keywords.Add("Off");
                    options.Keywords.Add("Status");
                    // AllowNone lets a bare Enter return PromptStatus.None, which the code below
                    // treats as Status. Any other non-OK result, such as a cancel, returns without
                    // a telemetry event.
                    options.Keywords.Default = "Status";
                    options.AllowNone = true;

                    var result = ed.GetKeywords(options);
                    if (result.Status != PromptStatus.OK && result.Status != PromptStatus.None)
                    {
                        return;
                    }

                    var choice = result.Status == PromptStatus.None ? "Status" : result.StringResult;
                    // The keyword comparison ignores case, and any choice other than On or Off
                    // falls to the status report.
                    if (string.Equals(choice, "On", StringComparison.OrdinalIgnoreCase))
                    {
                        CustomerDwgStartupDialogPolicy.SetSuppressionEnabled(true);
                        ed.WriteMessage("\nBranch will batch proxy/xref startup warnings into the customer-DWG welcome banner.");
                    }
                    else if (string.Equals(choice, "Off", StringComparison.OrdinalIgnoreCase))
                    {
                        CustomerDwgStartupDialogPolicy.SetSuppressionEnabled(false);
                        ed.WriteMessage("\nBranch proxy/xref startup warning batching is off. AutoCAD dialogs are re-enabled for this profile.");
                    }
                    else
                    {
                        ed.WriteMessage($"\nBranch proxy/xref startup warning batching is {(CustomerDwgStartupDialogPolicy.SuppressionEnabled ? "on" : "off")}.");
                    }

                    // Recorded as Succeeded for all three choices, the status-only report
                    // included.
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFCUSTOMERDWGWARNINGS", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded"
                    });
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\nCould not update customer DWG warning preference: " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFCUSTOMERDWGWARNINGS", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed"
                    });
                }
            }
        }

        /// <summary>
        /// Returns the chosen file name, or null when the dialog ends with anything other than OK.
        /// CheckFileExists keeps the dialog from accepting a file that does not exist.
        /// </summary>
        private string PromptForCustomerDwgPath()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Open Customer DWG";
                dialog.Filter = "AutoCAD drawings (*.dwg)|*.dwg|All files (*.*)|*.*";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
            }
        }

        /// <summary>
        /// Opens a customer drawing and then shows its welcome banner. A path that does not exist
        /// is reported in the editor, and nothing is opened.
        /// </summary>
        private void OpenCustomerDwgWithSuppressedStartupDialogs(string path)
        {
            var documents = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            var ed = documents.MdiActiveDocument?.Editor;
            if (!File.Exists(path))
            {
                ed?.WriteMessage($"\nCustomer DWG not found: {path}");
                return;
            }

            // Registers the path with the welcome service before the drawing opens.
            CustomerDwgWelcomeService.MarkBranchOpenIntent(path);
            Document doc = null;
            try
            {
                // Only the Open call runs inside the PROXYNOTICE scope with value 0. The scope is
                // disposed before the banner is shown.
                using (new AcadSystemVariableScope("PROXYNOTICE", 0))
                {
                    // The false argument opens the drawing read-write rather than read-only.
                    doc = documents.Open(path, false);
                }

                if (doc != null)
                {
                    // ignoreThrottle is true, so the banner request is made for this explicit open
                    // regardless of any throttling.
                    CustomerDwgWelcomeService.ShowForDocumentIfNeeded(doc, ignoreThrottle: true);
                }
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFOPENCUSTOMERDWG failed: {ex.Message}");
                Test1.Telemetry.Telemetry.TrackException(ex, "Commands.LeafOpenCustomerDwgCmd");
            }
        }

        /// <summary>
        /// Shows the PvcaseParity flow directly. Unlike LEAFFLOWPVCASE, it neither sets
        /// CurrentCommand nor writes an editor message.
        /// </summary>
        [CommandMethod("LEAFPVCASEPALETTE")]
        public void LeafPvcasePaletteCmd()
        {
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFPVCASEPALETTE"))
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFPVCASEPALETTE");
                ObteVio.Palette.LeafPaletteSet.Show(ObteVio.Palette.FlowType.PvcaseParity);
            }
        }
    }
}
