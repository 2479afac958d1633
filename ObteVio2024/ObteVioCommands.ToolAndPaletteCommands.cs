/*
 * Registers the AutoCAD commands that connect the user to the plugin's string, cable, schedule,
 * demo, palette and customer-drawing features. Most commands share one shape: record the current
 * command for telemetry, track an event, and stop quietly unless checkAuthentication passes. They
 * then hand off to a command object, form or palette. The heavier commands build a CommandOutcome,
 * fill it through Fail, Succeed or MarkPartial on each path, and report it from a finally block,
 * so early returns and exceptions are reported too. Telemetry.CurrentCommand is cleared in
 * finally, or a BeginCommandScope is disposed, so the command name set at entry is cleared however
 * the command exits.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Palette;
using ObteVio.Palette.Steps;
using ObteVio.Palette.Steps.PvcaseParity;
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.EditorInput;
using System.Windows.Forms;
using Test1.Telemetry;

namespace ObteVio
{
    public partial class ObteVioCommands
    {
        /// <summary>
        /// Recolors DC strings by inverter and reports counts read from the drawing before and
        /// after the recolor. Three gates run in order: login, an active drawing, then configured
        /// hardware. Each failed gate records the command that would fix it, such as LEAFLOGIN or
        /// BranchOptions.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFCOLORSTRINGS", "LEAFCOLORSTRINGS", CommandFlags.Modal)]
        public void LeafColorStrings()
        {
            Telemetry.CurrentCommand = "LEAFCOLORSTRINGS";
            CommandOutcome outcome = CommandOutcome.Start("LEAFCOLORSTRINGS");
            try
            {
                using (BeginPerformanceCommand("LEAFCOLORSTRINGS", true, true))
                {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFCOLORSTRINGS");
                if (!checkAuthentication())
                {
                        // Returning here still reaches the finally block, so this failed outcome
                        // is shown and tracked like any other.
                        outcome.Fail(
                            "LEAFCOLORSTRINGS did not run: login required.",
                            "Authenticate first, then rerun LEAFCOLORSTRINGS.",
                            "LEAFLOGIN");
                    return;
                }

                var doc = Autodesk.AutoCAD.ApplicationServices
                                .Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null)
                    {
                            outcome.Fail(
                                "LEAFCOLORSTRINGS did not run: no active drawing.",
                                "Open a drawing, then rerun LEAFCOLORSTRINGS.",
                                "LEAFCOLORSTRINGS");
                        return;
                    }

                    // Mandatory gate
                    if (!IsHardwareConfigured(doc.Editor))
                    {
                            outcome.Fail(
                                "LEAFCOLORSTRINGS did not run: hardware is not configured.",
                                "Configure module and hardware settings, then rerun LEAFCOLORSTRINGS.",
                                "BranchOptions");
                        return;
                    }

                        // This snapshot is taken before recoloring so the stats can show whether
                        // the string count changed; the second read, after
                        // RecolorStringsByInverter, supplies every other figure.
                        var before = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    BranchCmd cmd = new BranchCmd(false);
                    cmd.RecolorStringsByInverter();
                        var after = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                        var stats = new Dictionary<string, int>
                        {
                            ["strings_before"] = before.Strings,
                            ["strings"] = after.Strings,
                            ["devices"] = after.Devices,
                            ["dc_homeruns"] = after.DcHomeruns,
                            ["feeder_cables"] = after.FeederCables,
                            ["cable_runs"] = after.CableRuns
                        };
                        // A drawing with no strings still completes but is marked partial. For
                        // example, after.Strings = 0 points the user to AddString, while 12
                        // reports success with 12 strings detected.
                        if (after.Strings > 0)
                        {
                            outcome.Succeed(
                                "LEAFCOLORSTRINGS recolored DC strings.",
                                $"{after.Strings} DC string(s) detected after color coding.",
                                stats);
                        }
                        else
                        {
                            outcome.MarkPartial(
                                "LEAFCOLORSTRINGS completed but no DC strings were detected.",
                                "Run Step 8 stringing before color coding strings.",
                                stats);
                            outcome.SuggestedNextCommand = "AddString";
                        }
                }
            }
            catch (System.Exception ex)
            {
                // The document is looked up again because doc is out of scope in this handler. The
                // null-conditional keeps the handler from throwing when no drawing is open.
                var editor = Autodesk.AutoCAD.ApplicationServices
                                .Core.Application.DocumentManager.MdiActiveDocument?.Editor;

                editor?.WriteMessage("\nLEAFCOLORSTRINGS failed: " + ex.Message);
                Telemetry.TrackException(ex, "LEAFCOLORSTRINGS");
                outcome.Fail("LEAFCOLORSTRINGS failed: " + ex.Message, ex.ToString(), "LEAFCOLORSTRINGS");
            }
            finally
            {
                // This runs on every exit path, including the login, drawing and hardware returns,
                // so one outcome is reported per run.
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Deletes strings through BranchCmd inside a performance scope. Unlike LEAFCOLORSTRINGS it
        /// builds no outcome, so a failed login returns with no message from this method.
        /// </summary>
        [CommandMethod("ObteVio", "DeleteString", "DeleteString", CommandFlags.Modal)]
        public void StringDelete()
        {
            Telemetry.CurrentCommand = "DeleteString";
            try
            {
                using (BeginPerformanceCommand("DeleteString", true, true))
                {
                    Telemetry.TrackEvent("DeleteString");
                    bool isAuthenticated = checkAuthentication();
                    if (!isAuthenticated) { return; }
                    BranchCmd cmd = new BranchCmd(false);
                    cmd.StringDelete();
                }
            }
            finally
            {
                Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Opens the home-run options form modally after login. Nothing in this method reads the
        /// dialog result, so whatever the form changes is handled by the form itself.
        /// </summary>
        [CommandMethod("ObteVio", "HomerunOptions", "HomerunOptions", CommandFlags.Modal)]
        public void StringHomeRunOptions()
        {
            Telemetry.CurrentCommand = "HomerunOptions";
            try
            {
                Telemetry.TrackEvent("HomerunOptions");
                bool isAuthenticated = checkAuthentication();
                if (!isAuthenticated) { return; }
                StringHomeRunOptionsForm form = new StringHomeRunOptionsForm();
                form.ShowDialog();
            }
            finally
            {
                Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Uses the same gating as HomerunOptions, but the routing form sits in a using block and
        /// is disposed once ShowDialog returns.
        /// </summary>
        [CommandMethod("ObteVio", "HomerunRoutingConfig", "HomerunRoutingConfig", CommandFlags.Modal)]
        public void HomerunRoutingConfig()
        {
            Telemetry.CurrentCommand = "HomerunRoutingConfig";
            try
            {
                Telemetry.TrackEvent("HomerunRoutingConfig");
                bool isAuthenticated = checkAuthentication();
                if (!isAuthenticated)
                {
                    return;
                }
                using (var form = new HomerunRoutingConfigForm())
                {
                    form.ShowDialog();
                }
            }
            finally
            {
                Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Runs the cable export and takes its outcome from StringExportCmd.Run. A settings check
        /// decides whether the export may run and, if it may not, which missing setting to report.
        /// </summary>
        [CommandMethod("ObteVio", "CableExport", "CableExport", CommandFlags.Modal )]
        public void StringExport()
        {
            Telemetry.CurrentCommand = "CableExport";
            CommandOutcome outcome = CommandOutcome.Start("CableExport");
            try
            {
                // The two false flags differ from the true, true passed by LEAFCOLORSTRINGS and
                // DeleteString; their meaning is set by BeginPerformanceCommand.
                using (BeginPerformanceCommand("CableExport", false, false))
                {
                    Telemetry.TrackEvent("CableExport");
                    bool isAuthenticated = checkAuthentication();
                    if (!isAuthenticated)
                    {
                        outcome.Fail(
                            "CableExport did not run: login required.",
                            "Authenticate first, then rerun CableExport.",
                            "LEAFLOGIN");
                        return;
                    }
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                        if (doc == null)
                        {
                            outcome.Fail(
                                "CableExport did not run: no active drawing.",
                                "Open a drawing, then rerun CableExport.",
                                "CableExport");
                            return;
                        }
                        StringExportCmd cmd = new StringExportCmd();
                        // Comparing a null Count with 0 yields false, so a missing controller or
                        // step list counts as no wizard context instead of throwing.
                        bool wizardContext = PaletteController.Instance?.Steps?.Count > 0;
                        // Short-circuit order matters here: in demo mode or inside the palette
                        // wizard, ValidateUserSettings is never called and the export runs
                        // whatever the saved settings are.
                        if (DemoCmd.demoActive || wizardContext || cmd.ValidateUserSettings())
                        {
                            // Run replaces the started outcome, so the outcome reported in finally
                            // is the one the export built.
                            outcome = cmd.Run(false, DemoCmd.demoActive);
                        } else if (Test1.CableSizingForm.retriveUserInformation() == null)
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
            catch (System.Exception ex)
            {
                var editor = Autodesk.AutoCAD.ApplicationServices
                                .Core.Application.DocumentManager.MdiActiveDocument?.Editor;

                editor?.WriteMessage("\nCableExport failed: " + ex.Message);
                // The exception is tracked under Commands.CableExport, while the outcome keeps
                // CableExport as its fix command.
                Telemetry.TrackException(ex, "Commands.CableExport");
                outcome.Fail("CableExport failed: " + ex.Message, ex.ToString(), "CableExport");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Inserts schedules through InsertSchedulesCmd after the login check, with no outcome and
        /// no performance scope.
        /// </summary>
        [CommandMethod("ObteVio", "InsertSchedules", "InsertSchedules", CommandFlags.Modal)]
        public void InsertSchedules()
        {
            Telemetry.CurrentCommand = "InsertSchedules";
            try
            {
                Telemetry.TrackEvent("InsertSchedules");
                
                bool isAuthenticated = checkAuthentication();
                if (!isAuthenticated)
                {
                    return;
                }
                InsertSchedulesCmd cmd = new InsertSchedulesCmd();
                cmd.Run();
            }
            finally
            {
                Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Opens the string sizing form only after both login and the NEC edition gate pass. If
        /// Ensure returns false for the active document, the command stops.
        /// </summary>
        [CommandMethod("ObteVio", "StringSizer", "StringSizer", CommandFlags.Modal)]
        public void StringSizer()
        {
            Telemetry.CurrentCommand = "StringSizer";
            try
            {
                Telemetry.TrackEvent("StringSizer");
                
                bool isAuthenticated = checkAuthentication();
                if (!isAuthenticated)
                {
                    return;
                }
                if (!NecEditionGate.Ensure(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument))
                {
                    return;
                }
                StringSizeForm stringSizeForm = new StringSizeForm(DemoCmd.demoActive);
                // Zone values left pending by a palette step are copied onto the form before it is
                // shown, so the form holds them from the moment it opens.
                stringSizeForm.ZoneName         = ObteVio.Palette.Steps.StringSizerHandoff.PendingZoneName;
                stringSizeForm.ZoneModuleCount  = ObteVio.Palette.Steps.StringSizerHandoff.PendingZoneModuleCount;
                if (DemoCmd.demoActive)
                {
                    // In demo mode a message box appears when the form is first displayed, telling
                    // the user to follow the demo instructions.
                    stringSizeForm.Shown += (sender, e) =>
                    {
                        MessageBox.Show("Follow the instructions in red");
                    };
                }
                // AutoCAD's ShowModalDialog is used instead of Form.ShowDialog, so the dialog
                // opens modally over the AutoCAD window.
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(stringSizeForm);
            }
            finally
            {
                Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Creates panel groups with BranchCmd. It has no CommandMethod attribute, so it runs only
        /// when other code calls it. The same debug value goes to both the constructor and
        /// CreatePanelGroups.
        /// </summary>
        public void LeafMatrixGen(bool debug)
        {
            bool isAuthenticated = checkAuthentication();
            if (!isAuthenticated)
            {
                return;
            }

            var editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            bool debugArgument = debug;
            try
            {
                BranchCmd b = new BranchCmd(debug);
                b.CreatePanelGroups(debugArgument);
            }
            catch (System.Exception ex)
            {
                // Errors are summarized by ErrorLogger for the command line and tracked as
                // Commands.PanelGroupsCreate; they are not rethrown.
                editor.WriteMessage(ObteVio.Diagnostics.ErrorLogger.LogAndSummarize(ex, "Commands.PanelGroupsCreate"));
                Telemetry.TrackException(ex, "Commands.PanelGroupsCreate");
            }

        }
        /// <summary>
        /// Shows the command list dialog after the login check.
        /// </summary>
        [CommandMethod("ObteVio", "CommandList", "CommandList", CommandFlags.Modal)]
        public void CommandList()
        {
            Telemetry.CurrentCommand = "CommandList";
            try
            {
                Telemetry.TrackEvent("CommandList");
                bool isAuthenticated = checkAuthentication();
                if (!isAuthenticated)
                {
                    return;
                }
                CommandList s = new CommandList();
                s.ShowDialog();
            }
            finally
            {
                Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Opens the form built by ReOptCmd.createReoptForm after the login check.
        /// </summary>
        [CommandMethod("ObteVio", "ReOpt", "ReOpt", CommandFlags.Modal)]
        public void ReOpt()
        {
            Telemetry.CurrentCommand = "ReOpt";
            try
            {
                Telemetry.TrackEvent("ReOpt");
                bool isAuthenticated = checkAuthentication();
                if (!isAuthenticated)
                {
                    return;
                }
                ReOptCmd cmd = new ReOptCmd();
                cmd.createReoptForm();
            }
            finally
            {
                Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Runs ProfileCommand inside a telemetry command scope instead of setting and clearing
        /// CurrentCommand by hand. The scope is disposed at the end of the using block, which
        /// covers the early return as well.
        /// </summary>
        [CommandMethod("ObteVio", "LeafProfile", "LeafProfile", CommandFlags.Modal)]
        public void LeafProfile()
        {
            using (Telemetry.BeginCommandScope("LeafProfile"))
            {
                Telemetry.TrackEvent("LeafProfile");
                bool isAuthenticated = checkAuthentication();
                if (!isAuthenticated)
                {
                    return;
                }
                ProfileCommand pc = new ProfileCommand();
                pc.Execute();
            }
        }
        /// <summary>
        /// Shows the project summary form for the active drawing. The form receives a callback
        /// instead of a finished result, so collection, workbook build and rendering run whenever
        /// the form invokes it, against the document captured here. A failed login or missing
        /// drawing ends the command with no message.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFPROJECTSUMMARY", "LEAFPROJECTSUMMARY", CommandFlags.Modal)]
        public void LeafProjectSummary()
        {
            try
            {
                using (Telemetry.BeginCommandScope("LEAFPROJECTSUMMARY"))
                {
                    Telemetry.TrackEvent("LEAFPROJECTSUMMARY");
                    if (!checkAuthentication()) return;

                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null) return;

                    // The lambda gathers live data, builds the workbook result from it and renders
                    // that result under the project name. It also writes a one-line summary to the
                    // command line before returning the rendered document to the form.
                    using (var form = new ObteVio.Palette.ProjectSummaryForm(() =>
                    {
                        try
                        {
                            var input = ObteVio.ProjectSummaryLive.ProjectSummaryLiveCollector.Collect(doc);
                            var result = ObteVio.ProjectSummaryLive.ProjectSummaryWorkbook.Build(input);
                            var render = ObteVio.ProjectSummaryLive.ProjectSummaryDocument.Render(
                                result, input.ProjectName);
                            // The checks are read by position: index 0 as cable sizing, 1 as cold
                            // Voc and 2 as DC:AC.
                            doc.Editor.WriteMessage(
                                $"\nProject summary: {result.Circuits.Count} circuits, cable sizing {result.Checks[0].Status}, cold Voc {result.Checks[1].Status}, DC:AC {result.Checks[2].Status}.");
                            return render;
                        }
                        catch (System.Exception ex)
                        {
                            // The inner handler only records the error and rethrows, leaving the
                            // failure to the form. Its own empty catch keeps a telemetry error
                            // from replacing the original exception.
                            try { Telemetry.TrackException(ex, "LEAFPROJECTSUMMARY"); } catch { }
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
                // Each reporting call has its own empty catch, so a failure while reporting cannot
                // escape the command.
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                    .WriteMessage("\nProject summary could not be shown: " + ex.Message); } catch { }
                try { Telemetry.TrackException(ex, "LEAFPROJECTSUMMARY"); } catch { }
            }
        }
        /// <summary>
        /// Starts or resumes the guided demo. The V3 setting switches to the palette-based demo.
        /// Otherwise, persisted V2 state is loaded and resumed if a track is active, and failing
        /// that the user picks a track. The V2 demo form is shown modeless.
        /// </summary>
        [CommandMethod("ObteVio", "Demo", "Demo", CommandFlags.Modal)]
        public void DemoCommandV2()
        {
            Telemetry.CurrentCommand = "Demo";
            try
            {
                Telemetry.TrackEvent("Demo");
                bool isAuthenticated = checkAuthentication();
                if (!isAuthenticated) { return; }

                // Check if V3 demo is enabled
                if (ObteVio.Properties.Settings.Default.UseDemoV3)
                {
                    LaunchDemoV3();
                    return;
                }

                // V2 Demo (default)
                var controller = ObteVio.Demo.DemoController.Instance;

                // First load state from disk
                controller.CurrentState.Load();

                // If a track is active (from persisted state), resume it
                if (controller.CurrentState.Track != ObteVio.Demo.DemoTrack.None)
                {
                    // If ResumeDemo returns false, control falls through to the track selector, so
                    // a persisted track that cannot resume is handled like having no track.
                    if (controller.ResumeDemo())
                    {
                        // Successfully resumed - show V2 form
                        var form = new ObteVio.Demo.DemoFormV2();
                        // The form is modeless so the user can keep working in the drawing while
                        // it stays open.
                        Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(form);
                        return;
                    }
                }

                // No active demo - show track selector
                var selector = new ObteVio.Demo.DemoTrackSelector();
                // Cancelling, or confirming with no track selected, ends the command without
                // starting anything.
                if (selector.ShowDialog() == System.Windows.Forms.DialogResult.OK &&
                    selector.SelectedTrack != ObteVio.Demo.DemoTrack.None)
                {
                    Telemetry.TrackEvent("demo_started", new Dictionary<string, string>
                    {
                        ["track"] = selector.SelectedTrack.ToString()
                    });

                    // One track is started with the variant picked in the selector; every other
                    // track goes through StartDemo with just the track.
                    if (selector.SelectedTrack == ObteVio.Demo.DemoTrack.SolarEdge)
                    {
                        controller.StartSolarEdgeDemo(selector.SelectedSolarEdgeVariant);
                    }
                    else
                    {
                        controller.StartDemo(selector.SelectedTrack);
                    }

                    var newForm = new ObteVio.Demo.DemoFormV2();
                    Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(newForm);
                }
            }
            finally
            {
                Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Shows the V3 demo palette, attaches the V3 controller to its panel, and either resumes
        /// an active demo or offers the track selector. If the panel control is null after
        /// ShowDemo, nothing further happens.
        /// </summary>
        private void LaunchDemoV3()
        {
            try
            {
                Telemetry.TrackEvent("demo_v3_started");

                // Show the palette
                ObteVio.Demo.V3.Panel.DemoPaletteSet.ShowDemo();

                var panelControl = ObteVio.Demo.V3.Panel.DemoPaletteSet.PanelControl;
                var controllerV3 = ObteVio.Demo.V3.DemoControllerV3.Instance;

                if (panelControl != null)
                {
                    // Attach panel to controller
                    panelControl.AttachController(controllerV3);

                    // Resume if active, otherwise show track selector
                    if (!controllerV3.ResumeDemo())
                    {
                        panelControl.ShowTrackSelector();
                    }
                }
            }
            catch (System.Exception ex)
            {
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\nV3 demo failed to initialize: {ex.Message}. Falling back to V2.\n");

                // Fall back to V2 on error
                ObteVio.Properties.Settings.Default.UseDemoV3 = false;
                ObteVio.Properties.Settings.Default.Save();
                DemoCommandV2();
            }
        }

        /// <summary>
        /// Both the Branch name in the ObteVio group and LEAFPALETTE run this same toggle.
        /// </summary>
        [CommandMethod("ObteVio", "Branch", "Branch", CommandFlags.Modal)]
        [CommandMethod("LEAFPALETTE")]  // No group prefix lets users type LEAFPALETTE directly
        public void LeafPaletteCmd()
        {
            using (Telemetry.BeginCommandScope("LEAFPALETTE"))
            {
                LeafPaletteSet.Toggle();
                // Visibility is read after Toggle, so the event reports the resulting state; for
                // example, a palette that was open is tracked as closed.
                string paletteState = LeafPaletteSet.IsVisible ? "open" : "closed";
                Telemetry.TrackEvent("LEAFPALETTE", new System.Collections.Generic.Dictionary<string, string>
                {
                    ["command_status"] = "Succeeded",
                    ["palette_state"] = paletteState
                });
            }
        }

        /// <summary>
        /// Switches the palette to the given flow and names it on the command line. The telemetry
        /// name doubles as the current command and as the exception tag. Failures are shown in an
        /// error message box rather than thrown, and the command then ends normally.
        /// </summary>
        private void ShowPaletteFlow(ObteVio.Palette.FlowType flow, string telemetryName)
        {
            Telemetry.CurrentCommand = telemetryName;
            try
            {
                Telemetry.TrackEvent(telemetryName);
                LeafPaletteSet.Show(flow);
                var editorObj = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                editorObj?.WriteMessage("\nLEAFFLOW: switched palette to " + ObteVio.Palette.PaletteFlowDescriptions.DisplayName(flow)
                    + ".\n");
            }
            catch (System.Exception ex)
            {
                Telemetry.TrackException(ex, telemetryName);
                System.Windows.Forms.MessageBox.Show(
                    "Failed to switch Leaf workflow:\n\n" + ex.Message,
                    "Leaf Workflow",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Each LEAFFLOW command only chooses a flow and a telemetry name. LEAFFLOWGROUND and
        /// LEAFFLOWGMELECTRICAL open the same GroundMount flow and differ only in the name tracked.
        /// </summary>
        [CommandMethod("LEAFFLOWROOFTOP")]
        public void LeafFlowRooftopCmd() => ShowPaletteFlow(ObteVio.Palette.FlowType.Rooftop, "LEAFFLOWROOFTOP");

        [CommandMethod("LEAFFLOWGROUND")]
        public void LeafFlowGroundCmd() => ShowPaletteFlow(ObteVio.Palette.FlowType.GroundMount, "LEAFFLOWGROUND");

        [CommandMethod("LEAFFLOWGMELECTRICAL")]
        public void LeafFlowGroundElectricalCmd() => ShowPaletteFlow(ObteVio.Palette.FlowType.GroundMount, "LEAFFLOWGMELECTRICAL");

        [CommandMethod("LEAFFLOWGMPHYSICAL")]
        public void LeafFlowGroundPhysicalCmd() => ShowPaletteFlow(ObteVio.Palette.FlowType.GroundMountPhysical, "LEAFFLOWGMPHYSICAL");

        [CommandMethod("LEAFFLOWSOLAREDGE")]
        public void LeafFlowSolarEdgeCmd() => ShowPaletteFlow(ObteVio.Palette.FlowType.SolarEdge, "LEAFFLOWSOLAREDGE");

        [CommandMethod("LEAFFLOWPVCASE")]
        public void LeafFlowPvcaseCmd() => ShowPaletteFlow(ObteVio.Palette.FlowType.PvcaseParity, "LEAFFLOWPVCASE");

        //==================================================================
    // OPEN CUSTOMER DWG WITH SUPPRESSED AUTOCAD DIALOGS
    // Branch can temporarily batch proxy/xref startup warnings without
    // changing AutoCAD dialog preferences permanently.
    //==================================================================
    [CommandMethod("LEAFOPENCUSTOMERDWG")]
    public void LeafOpenCustomerDwgCmd()
    {
        using (Telemetry.BeginCommandScope("LEAFOPENCUSTOMERDWG"))
        {
            Telemetry.TrackEvent("LEAFOPENCUSTOMERDWG");

            // Optional pipeline override lets the next autonomous gate target
            // a known customer drawing without changing user settings.
            var pipelinePath = System.Environment.GetEnvironmentVariable("LEAF_CUSTOMER_DWG");
            // An empty or whitespace LEAF_CUSTOMER_DWG falls back to the file dialog; cancelling
            // that dialog leaves a null path, and the command ends without opening anything.
            if (string.IsNullOrWhiteSpace(pipelinePath))
                pipelinePath = PromptForCustomerDwgPath();

            if (string.IsNullOrWhiteSpace(pipelinePath))
                return;

            OpenCustomerDwgWithSuppressedStartupDialogs(pipelinePath);
        }
    }

    /// <summary>
    /// Delegates to LEAFOPENCUSTOMERDWG inside its own telemetry scope, so both command names are
    /// tracked for the same open.
    /// </summary>
    [CommandMethod("LEAFOPENCUSTOMERPARTIAL")]
    public void LeafOpenCustomerPartialCmd()
    {
        using (Telemetry.BeginCommandScope("LEAFOPENCUSTOMERPARTIAL"))
        {
            Telemetry.TrackEvent("LEAFOPENCUSTOMERPARTIAL");
            LeafOpenCustomerDwgCmd();
        }
    }

    /// <summary>
    /// Returns the chosen path, or null when the dialog is cancelled. CheckFileExists makes the
    /// dialog reject names of files that do not exist.
    /// </summary>
    private string PromptForCustomerDwgPath()
    {
        using (var dialog = new OpenFileDialog())
        {
            dialog.Title = "Open Customer DWG";
            dialog.Filter = "AutoCAD drawings (*.dwg)|*.dwg|All files (*.*)|*.*";
            dialog.CheckFileExists = true;
            dialog.Multiselect = false;
            return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK
                ? dialog.FileName
                : null;
        }
    }

    /// <summary>
    /// Stops with a message if the file is missing. Otherwise it records the open intent, opens the
    /// drawing inside a PROXYNOTICE system-variable scope, and passes the new document to the
    /// welcome service.
    /// </summary>
    private void OpenCustomerDwgWithSuppressedStartupDialogs(string path)
    {
        var docs = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
        var editor = docs.MdiActiveDocument?.Editor;
        if (!System.IO.File.Exists(path))
        {
            editor?.WriteMessage("\nCustomer DWG not found: " + path);
            return;
        }
        // The intent is recorded before Open, so it is already in place while the drawing loads.
        CustomerDwgWelcomeService.MarkBranchOpenIntent(path);

        Document doc = null;
        try
        {
            // The system-variable scope wraps only the Open call and is disposed as soon as Open
            // returns.
            using (new AcadSystemVariableScope("PROXYNOTICE", 0))
            {
                // The false argument opens the drawing for writing, not read-only.
                doc = docs.Open(path, false);
            }
            if (doc != null)
                CustomerDwgWelcomeService.ShowForDocumentIfNeeded(doc, true);
        }
        catch (System.Exception ex)
        {
            editor?.WriteMessage("\nLEAFOPENCUSTOMERDWG failed: " + ex.Message);
            Telemetry.TrackException(ex, "Commands.LeafOpenCustomerDwgCmd");
        }
    }

    /// <summary>
    /// Reads or sets whether proxy and xref startup warnings are batched into the welcome banner.
    /// It returns at once when no drawing editor is available.
    /// </summary>
    [CommandMethod("LEAFCUSTOMERDWGWARNINGS")]
    public void ConfigureCustomerDwgWarningSuppressionCmd()
    {
        using (Telemetry.BeginCommandScope("LEAFCUSTOMERDWGWARNINGS"))
        {
        var editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
        if (editor == null)
            return;

        try
        {
            var keywords = new Autodesk.AutoCAD.EditorInput.PromptKeywordOptions(
                "\nBatch proxy/xref startup warnings into the Branch welcome banner? [On/Off/Status] <Status>: ");
            keywords.Keywords.Add("On");
            keywords.Keywords.Add("Off");
            keywords.Keywords.Add("Status");
            keywords.Keywords.Default = "Status";
            keywords.AllowNone = true;

            var result = editor.GetKeywords(keywords);
            // Pressing Enter gives PromptStatus.None, which is handled as Status below; cancelling
            // or any other status ends the command with no change.
            if (result.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK &&
                result.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.None)
                return;

            var requested = result.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.None
                ? "Status"
                : result.StringResult;

            // Keywords are compared case-insensitively. Anything other than On or Off, including
            // Status, only reports the current setting.
            if (string.Equals(requested, "On", System.StringComparison.OrdinalIgnoreCase))
            {
                CustomerDwgStartupDialogPolicy.SetSuppressionEnabled(true);
                editor.WriteMessage("\nBranch will batch proxy/xref startup warnings into the customer-DWG welcome banner.");
            }
            else if (string.Equals(requested, "Off", System.StringComparison.OrdinalIgnoreCase))
            {
                CustomerDwgStartupDialogPolicy.SetSuppressionEnabled(false);
                editor.WriteMessage("\nBranch proxy/xref startup warning batching is off. AutoCAD dialogs are re-enabled for this profile.");
            }
            else
            {
                editor.WriteMessage("\nBranch proxy/xref startup warning batching is " +
                                    (CustomerDwgStartupDialogPolicy.SuppressionEnabled ? "on." : "off."));
            }
            Telemetry.TrackEvent("LEAFCUSTOMERDWGWARNINGS", new System.Collections.Generic.Dictionary<string, string>
            {
                ["command_status"] = "Succeeded"
            });
        }
        catch (System.Exception ex)
        {
            editor.WriteMessage("\nCould not update customer DWG warning preference: " + ex.Message);
            // A failure is tracked as a Failed event rather than through TrackException, so the
            // exception message appears only on the command line.
            Telemetry.TrackEvent("LEAFCUSTOMERDWGWARNINGS", new System.Collections.Generic.Dictionary<string, string>
            {
                ["command_status"] = "Failed"
            });
        }
        }
    }

    /// <summary>
    /// Shows the palette on a fixed flow. It skips the command-line notice and the message-box
    /// error handling that ShowPaletteFlow adds, and it calls Show rather than the Toggle used by
    /// LEAFPALETTE.
    /// </summary>
    [CommandMethod("LEAFPVCASEPALETTE")]
    public void LeafPvcasePaletteCmd()
    {
        using (Telemetry.BeginCommandScope("LEAFPVCASEPALETTE"))
        {
            Telemetry.TrackEvent("LEAFPVCASEPALETTE");
            LeafPaletteSet.Show(ObteVio.Palette.FlowType.PvcaseParity);
        }
    }
    }

}
