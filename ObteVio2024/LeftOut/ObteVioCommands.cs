/*
 * Registers the drawing commands for site import from a map, panel group creation and removal, the
 * solve, string auto-fill, combiners and L2 / device placement. Most handlers check in the same
 * order before doing any work: they set Telemetry.CurrentCommand, track an event, check
 * authentication, confirm hardware is configured (panels per string above zero), and in some cases
 * confirm the cold-Voc result. They then hand the work to a new BranchCmd or a dedicated command
 * object. The solve paths run a preparation step asynchronously, then queue a "<name>_CONTINUE"
 * expression back to the drawing. State shared across calls includes Settings.Default,
 * Telemetry.CurrentCommand and the static LogMessage delegates of the carving helpers.
 */
namespace ObteVio
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.AutoCAD.EditorInput;
    using WinForms = System.Windows.Forms;
    using Telemetry = Test1.Telemetry;

    /// <summary>
    /// LEAF* and panel group CommandMethods for ObteVio: site-from-map,
    /// panel group creation and solve, string auto-fill, combiners and the
    /// L2 + device-placement group.
    /// </summary>
    public partial class ObteVioCommands
    {
        private const string ElecBoundaryLayerName = "LEAF-ZONEBOUNDARY";

        // Performance wrapper for command handlers.
        private static IDisposable BeginPerformanceCommand(string commandName, bool bulkDrawingMode = true, bool regenOnDispose = true)
        {
            // Takes the active document from the Core application; it can be null when no drawing
            // is open, and it is handed to the runner unchanged.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The caller owns the returned scope and must dispose it, normally with a using, to
            // end the performance run with the chosen bulk-drawing and regen flags.
            return ObteVio.Performance.PerformanceCommandRunner.Begin(commandName, doc, bulkDrawingMode, regenOnDispose);
        }

        /// <summary>
        /// UsePickSet lets the command see objects selected before it was typed. The success event
        /// is tracked only if the call returns normally. An exception skips TrackEvent and
        /// propagates, though the using still disposes the telemetry scope.
        /// </summary>
        [CommandMethod("LEAFSITEFROMMAP", CommandFlags.UsePickSet)]
        public void LeafSiteFromMapCmd() { using var tScope = Telemetry.Telemetry.BeginCommandScope("LEAFSITEFROMMAP"); new ObteVio.Pvcase.LeafSiteFromMapCommand().LeafSiteFromMap();         Telemetry.Telemetry.TrackEvent("LEAFSITEFROMMAP", new Dictionary<string, string>{{"command_status","Succeeded"}}); }

        /// <summary>
        /// Same scope-then-success-event pattern as LEAFSITEFROMMAP, calling the fit variant.
        /// </summary>
        [CommandMethod("LEAFSITEFROMMAPFIT", CommandFlags.UsePickSet)]
        public void LeafSiteFromMapFitCmd() { using var tScope = Telemetry.Telemetry.BeginCommandScope("LEAFSITEFROMMAPFIT"); new ObteVio.Pvcase.LeafSiteFromMapCommand().LeafSiteFromMapFit();    Telemetry.Telemetry.TrackEvent("LEAFSITEFROMMAPFIT", new Dictionary<string, string>{{"command_status","Succeeded"}}); }

        /// <summary>
        /// The status command opens no telemetry scope and tracks no success event, unlike its
        /// neighbours.
        /// </summary>
        [CommandMethod("LEAFSITEFROMMAPSTATUS", CommandFlags.Modal)]
        public void LeafSiteFromMapStatusCmd() { new ObteVio.Pvcase.LeafSiteFromMapCommand().LeafSiteFromMapStatus(); }
        
        /// <summary>
        /// Modal and without pick-set access, but otherwise the same telemetry pattern as the other
        /// site commands.
        /// </summary>
        [CommandMethod("LEAFSITEUNDERLAY", CommandFlags.Modal)]
        public void LeafSiteUnderlayCmd() { using var tScope = Telemetry.Telemetry.BeginCommandScope("LEAFSITEUNDERLAY"); new ObteVio.Pvcase.LeafSiteFromMapCommand().LeafSiteUnderlay();     Telemetry.Telemetry.TrackEvent("LEAFSITEUNDERLAY", new Dictionary<string, string>{{"command_status","Succeeded"}}); }

        // ==========================================================================
        // CIRCUIT COMMANDS
        // ==========================================================================

        /// <summary>
        /// Check if hardware specifications are configured (panels per string > 0).
        /// Also checks the saved drawing properties as a fallback — an older process
        /// may have saved hardware settings to DWG but not the EXE config.
        /// </summary>
        private bool IsHardwareConfigured(Editor ed)
        {
            // In-memory / EXE config check
            if (Properties.Settings.Default.NumPanelsInSequence > 0)
                return true;

            // Only the drawing fallback is inside the try. Any exception while reading saved
            // properties falls through to the "configure" message, so the command stops instead of
            // crashing.
            try
            {
                // Try reading from the drawing properties (survives EXE restarts)
                var dp = new DrawingProperties();
                // Default can be null for a drawing that never saved properties, so it is checked
                // first. Example: Settings holds 0 and the drawing holds 12, so Settings becomes
                // 12 and is saved. The next command then returns true at the first check without
                // opening the drawing properties.
                if (dp.Default != null && dp.Default.PanelsInSequence > 0)
                {
                    // Sync to Settings.Default for subsequent commands
                    Properties.Settings.Default.NumPanelsInSequence = dp.Default.PanelsInSequence;
                    // Saves the user setting so the value copied from the drawing outlasts this
                    // session.
                    Properties.Settings.Default.Save();
                    return true;
                }
            }
            catch { /* ignore — treat as unconfigured */ }

            // Reached only when both the setting and the drawing give a value of zero or less, or
            // the drawing read failed.
            ed.WriteMessage("\nPlease configure your hardware specifications");
            return false;
        }


        /// <summary>Runs the blocking PrepareComputation step off the UI thread
        ///  then returns to AutoCAD's thread to continue.</summary>
        private async void RunPanelGroupsSolveCommandAsync(BranchCmd cmd, Editor editor, string commandName)
        {
            // This method is async void, so callers cannot await it or catch its exceptions. Every
            // failure must be handled in this try, and the calling command returns as soon as the
            // first await yields.
            try
            {
                await cmd.PrepareUnifiedCarvingFingerprintAsync();
                // Queues a parenthesised expression that AutoCAD evaluates as Lisp. For example,
                // "Solve" becomes "(Solve_CONTINUE)" followed by a newline. A command or function
                // with that exact name must exist, or the solve never resumes. The flags are
                // activate = true, wrapUpInactiveDoc = false and echo = true.
                editor.Document.SendStringToExecute($"({commandName}_CONTINUE)\n", true, false, true);
            }
            catch (System.Exception ex)
            {
                // On failure nothing is queued, so the solve stops after preparation. The error is
                // logged, sent to telemetry and summarised on the command line.
                Diagnostics.ErrorLogger.Log(ex, "Commands.RunPanelGroupsSolveCommandAsync");
                Telemetry.Telemetry.TrackException(ex, "Commands.RunPanelGroupsSolveCommandAsync");
                editor.WriteMessage("\n" + Diagnostics.ErrorLogger.LogAndSummarize(ex, "Solve preparation failed"));
            }
        }

        /// <summary>
        /// Returns true when the action may go ahead. If there are no saved properties, no recorded
        /// cold-Voc result, or a passing result, it returns true silently. A failing result with no
        /// override shows a blocking warning and returns false. A failing result with an accepted
        /// override shows a warning each time and still returns true.
        /// </summary>
        private bool EnsureVocColdAcknowledged(Editor ed, string actionName)
        {
            try
            {
                var props = new DrawingProperties().Default;
                // VocColdPasses is nullable; null means no result has been recorded and is treated
                // as passing.
                if (props == null || props.VocColdPasses == null || props.VocColdPasses.Value)
                    return true;

                // Example: a suggested length of 26 produces " Pick a string length <= 26 or rerun
                // STRINGSIZER."; zero or less falls back to the generic hint.
                string sizeHint = props.VocColdSuggestedStringLength > 0
                    ? $" Pick a string length <= {props.VocColdSuggestedStringLength} or rerun STRINGSIZER."
                    : " Rerun STRINGSIZER and pick a compliant string length.";
                // Appears only when both voltages are positive. F0 rounds to whole volts, so
                // 1523.4 and 1500 give " Current string Voc_cold is 1523 V vs 1500 V Vmax."
                string voltageHint = props.VocColdStringVoltage > 0 && props.VocColdMaxDcVoltage > 0
                    ? $" Current string Voc_cold is {props.VocColdStringVoltage:F0} V vs {props.VocColdMaxDcVoltage:F0} V Vmax."
                    : "";

                if (!props.VocColdOverrideAccepted)
                {
                    string blockedMsg = $"{actionName} blocked: the accepted StringSizer result fails NEC 690.7(A)(3) cold-Voc and has no explicit override.{voltageHint}{sizeHint}";
                    // The editor is null-conditional here, so the message box below still appears
                    // even without an editor.
                    ed?.WriteMessage($"\n{blockedMsg}");
                    // The modal box holds the command until the user dismisses it, and only then
                    // is false returned.
                    WinForms.MessageBox.Show(blockedMsg, "String length fails Voc_cold", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
                    return false;
                }

                // An accepted override does not silence the check; the warning is repeated on
                // every guarded action.
                string overrideMsg = $"{actionName} warning: this design is using a StringSizer override where Voc_cold exceeds inverter Vmax.{voltageHint}{sizeHint}";
                ed?.WriteMessage($"\n{overrideMsg}");
                WinForms.MessageBox.Show(overrideMsg, "String length override", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
                return true;
            }
            catch
            {
                // Any exception while reading properties lets the action continue, so a read fault
                // never blocks a command.
                return true;
            }
        }

        /// <summary>Create panel groups (additional feature).</summary>
        [CommandMethod("ObteVio", "PanelGroupCreate", "PanelGroupCreate", CommandFlags.Modal)]
        public void LeafMatrixGenStandard()
        {
            // Set before the try and cleared in the finally, so an early return on failed
            // authentication or an exception still resets it.
            Telemetry.Telemetry.CurrentCommand = "PanelGroupCreate";
            try
            {
                Telemetry.Telemetry.TrackEvent("PanelGroupCreate");
                if (!checkAuthentication()) { return; }

                Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;

                // Passes false; the debug command below calls the same method with true. Unlike
                // the zone-aware command, no hardware check runs before it.
                LeafMatrixGen(false);
            }
            finally
            {
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>Creates zone-aware panel groups for the active drawing
        /// without a dialog.</summary>
        [CommandMethod("ObteVio", "PanelGroupCreateZoneAware", "PanelGroupCreateZoneAware", CommandFlags.Modal)]
        public void PanelGroupCreateZoneAwareCmd()
        {
            Telemetry.Telemetry.CurrentCommand = "PanelGroupCreateZoneAware";
            try
            {
                Telemetry.Telemetry.TrackEvent("PanelGroupCreateZoneAware");
                if (!checkAuthentication()) { return; }
                var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                // The hardware check runs only after authentication succeeds, and both return
                // through the finally.
                if (!IsHardwareConfigured(doc.Editor)) { return; }
                var cmd = new BranchCmd(false);
                cmd.CreatePanelGroupsForZones();
            }
            catch (System.Exception ex)
            {
                // Exceptions are logged, summarised to the command line and tracked, but not
                // rethrown, so AutoCAD sees the command end normally.
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor
                    .WriteMessage(Diagnostics.ErrorLogger.LogAndSummarize(ex, "Commands.PanelGroupCreateZoneAware"));
                Telemetry.Telemetry.TrackException(ex, "Commands.PanelGroupCreateZoneAware");
            }
            finally
            {
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>Create panel groups with timing output (additional feature).</summary>
        [CommandMethod("ObteVio", "PanelGroupsSolveDebug", "PanelGroupsSolveDebug", CommandFlags.Modal)]
        public void LeafMatrixGenDebug()
        {
            // The using declaration disposes the scope when the method exits, including the early
            // return after a failed login.
            using var _sg = Telemetry.Telemetry.BeginCommandScope("PanelGroupsSolveDebug");
            Telemetry.Telemetry.TrackEvent("PanelGroupsSolveDebug");
            if (!checkAuthentication()) { return; }
            // No CurrentCommand is set on this path; only the telemetry scope marks the command.
            LeafMatrixGen(true);
        }

        /// <summary>PanelGroups_Solve — manual path. Shows the StringSizer dialog,
        /// then runs the solve when the dialog is confirmed.</summary>
        [CommandMethod("ObteVio", "Solve", "Solve", CommandFlags.Modal)]
        public void PanelGroupsSolveCmd()
        {
            Telemetry.Telemetry.CurrentCommand = "Solve";
            Telemetry.Telemetry.TrackEvent("Solve");
            if (!checkAuthentication()) { return; }
            Document acDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var branchOptionsMenu = new BranchCmd(false);
            // The count is taken before any dialog. A drawing with no LEAF-PANELGROUP block
            // references reaches the "create panel groups" message and never sees the dialog.
            bool panelGroupsExist = CountLeafPanelGroupXRecords(acDoc.Database) > 0;

            // Route carving diagnostics to the AutoCAD command line.
            Leaf.Branch.Utilities.GridSplitHelper.LogMessage =
                (string msg) => acDoc.Editor.WriteMessage(msg);
            // These static delegates capture acDoc and stay assigned after the command ends. Later
            // carving output from any caller goes to this document's editor until another solve
            // reassigns them.
            Leaf.Branch.Utilities.RegionCarvingSplitter.LogMessage =
                (string msg) => acDoc.Editor.WriteMessage(msg);

            // Short-circuit order: the cold-Voc check and its message boxes run only when hardware
            // is configured, and panel group existence is tested only after both pass.
            if (IsHardwareConfigured(acDoc.Editor) && EnsureVocColdAcknowledged(acDoc.Editor, "Solve"))
            {
                if (!panelGroupsExist)
                {
                    acDoc.Editor.WriteMessage("\nPlease create panel groups");
                }
                else if (Properties.Settings.Default.InstallationDesign == AppConstants.Ground)
                {
                    // Pop the StringSizer dialog on every Solve invocation —
                    // user reconfigures hardware as needed.
                    WinForms.DialogResult result;
                    using (var popup = new StringSizerPopupForm())
                    {
                        // ShowModalDialog parents the form to the AutoCAD window. The result is
                        // read before the using disposes the form.
                        result = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(popup);
                    }
                    // Any result other than OK, including closing the window, cancels the solve
                    // before any preparation starts.
                    if (result != WinForms.DialogResult.OK)
                    {
                        acDoc.Editor.WriteMessage("\nSolve canceled.");
                        return;
                    }

                    // Returns at once. The solve resumes later through the queued
                    // "(Solve_CONTINUE)".
                    RunPanelGroupsSolveCommandAsync(branchOptionsMenu, acDoc.Editor, "Solve");
                }
                else
                {
                    // Pop the StringSizer dialog on every Solve invocation —
                    // user reconfigures hardware as needed.
                    WinForms.DialogResult result;
                    using (var popup = new StringSizerPopupForm())
                    {
                        result = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(popup);
                    }
                    if (result != WinForms.DialogResult.OK)
                    {
                        acDoc.Editor.WriteMessage("\nSolve canceled.");
                        return;
                    }

                    RunPanelGroupsSolveCommandAsync(branchOptionsMenu, acDoc.Editor, "Solve");
                }
            }
        }

        /// <summary>PanelGroups_Solve_Auto — runs the solve without the StringSizer dialog.</summary>
        [CommandMethod("ObteVio", "SolveAuto", "SolveAuto", CommandFlags.Modal)]
        public void PanelGroupsSolveAutoCmd()
        {
            Telemetry.Telemetry.CurrentCommand = "SolveAuto";
            Telemetry.Telemetry.TrackEvent("SolveAuto");
            if (!checkAuthentication()) { return; }
            Document acDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            // This path does not count panel groups and shows no dialog; it goes straight from the
            // two checks to preparation.
            var branchOptionsMenu = new BranchCmd(false);

            // Route carving diagnostics to the AutoCAD command line.
            Leaf.Branch.Utilities.GridSplitHelper.LogMessage =
                (string msg) => acDoc.Editor.WriteMessage(msg);
            Leaf.Branch.Utilities.RegionCarvingSplitter.LogMessage =
                (string msg) => acDoc.Editor.WriteMessage(msg);

            if (IsHardwareConfigured(acDoc.Editor) && EnsureVocColdAcknowledged(acDoc.Editor, "SolveAuto"))
            {
                // The continuation queued here is "(SolveAuto_CONTINUE)", so a separate
                // continuation name must exist for this path.
                RunPanelGroupsSolveCommandAsync(branchOptionsMenu, acDoc.Editor, "SolveAuto");
            }
        }

        /// <summary>Opens the Deep Search status window.</summary>
        [CommandMethod("ObteVio", "LEAFDEEPSEARCH", "LEAFDEEPSEARCH", CommandFlags.Modal)]
        public void DeepSearchStatusCmd()
        {
            using var _sg = Telemetry.Telemetry.BeginCommandScope("LEAFDEEPSEARCH");
            Telemetry.Telemetry.TrackEvent("LEAFDEEPSEARCH");
            if (!checkAuthentication()) { return; }
            // Shows the status form modally; the command returns only after the form is closed.
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(new DeepSearchStatusForm());
        }

        /// <summary>Add additional panels to existing panel group(s).</summary>
        [CommandMethod("ObteVio", "AddPanel", "AddPanel", CommandFlags.Modal)]
        public void PanelGroupAddCmd()
        {
            Telemetry.Telemetry.CurrentCommand = "AddPanel";
            try
            {
                Telemetry.Telemetry.TrackEvent("AddPanel");
                if (!checkAuthentication()) { return; }
                Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                if (!IsHardwareConfigured(doc.Editor)) { return; }
                // The cold-Voc message for this command uses the action name "AddInverter", so
                // that text is what the user sees if it blocks.
                if (!EnsureVocColdAcknowledged(doc.Editor, "AddInverter")) { return; }
                var branchOptionsMenu = new BranchCmd(false);
                // DemoCmd.demoActive is a static flag read at call time and passed through
                // unchanged.
                branchOptionsMenu.PanelGroupAddAdditionalPanels(demoActive: DemoCmd.demoActive);
            }
            finally
            {
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>Command-dispatch guard for rooftop-only flows in SolarEdge mode.
        /// Reads the effective flow from the palette, or from the saved drawing
        /// properties and layer names when the palette has no steps.
        /// Returns true when it refused; the caller must not run auto-fill.</summary>
        private static bool RefuseRooftopOnlyInSolarEdge(Document doc, string command)
        {
            try
            {
                // InstanceIfCreated is null when the palette has never been created. In that case,
                // or when it has no steps, the flow is worked out from the drawing instead.
                var pc = Palette.PaletteController.InstanceIfCreated;
                bool hasSteps = pc != null && pc.Steps != null && pc.Steps.Count > 0;
                DrawingPropertiesJson props = null;
                List<string> layerNames = null;
                if (!hasSteps)
                {
                    // The drawing properties and layer names are read under a document lock; the
                    // lock is released before the flow is computed.
                    using (doc.LockDocument())
                    {
                        props = new DrawingProperties().Default;
                        layerNames = Palette.PaletteController.ReadLayerNames(doc.Database);
                    }
                }
                // With palette steps, props and layerNames stay null and the palette's current
                // flow is used. With no palette, Standard is passed as the palette flow.
                var flow = Palette.RooftopOnlyCommandGuard.EffectiveFlow(
                    hasSteps, pc != null ? pc.CurrentFlowType : Palette.FlowType.Standard,
                    props, layerNames);
                // False tells the caller to go on; the refusal message is written only when the
                // effective flow is refused.
                if (!Palette.RooftopOnlyCommandGuard.Refuses(flow))
                    return false;
                doc.Editor.WriteMessage(Palette.RooftopOnlyCommandGuard.RefusalMessage(command));
                return true;
            }
            catch (System.Exception) { return false; } // never block the command on a guard fault
        }

        /// <summary>PVcase-style string auto-fill across all panel groups.</summary>
        [CommandMethod("ObteVio", "AutoFill", "AutoFill", CommandFlags.Modal)]
        public void AutoFillCmd()
        {
            Telemetry.Telemetry.CurrentCommand = "AutoFill";
            try
            {
                Telemetry.Telemetry.TrackEvent("AutoFill");
                if (!checkAuthentication()) { return; }
                Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                // Unlike most handlers, this one checks for a missing drawing; the return still
                // passes through the finally.
                if (doc == null) { return; }
                // Checks run in a fixed order: rooftop-only refusal, hardware, then cold-Voc. Each
                // one ends the command silently apart from its own message.
                if (RefuseRooftopOnlyInSolarEdge(doc, "AUTOFILL")) { return; }
                if (!IsHardwareConfigured(doc.Editor)) { return; }
                if (!EnsureVocColdAcknowledged(doc.Editor, "AddAllInverters")) { return; }
                var branchOptionsMenu = new BranchCmd(false);
                branchOptionsMenu.AutoFillAllPanelGroups(null);
            }
            finally
            {
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>Shared solve launch path for the command and in-process palette pipeline.</summary>
        private bool StartPanelGroupsSolve(bool showStringSizerPopup)
        {
            // Returns false when nothing was started (no drawing, hardware not configured, or no
            // panel groups) and true once the solve call has been made.
            Document acDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (acDoc == null) { return false; }
            if (!IsHardwareConfigured(acDoc.Editor)) { return false; }

            bool panelGroupsExist = CountLeafPanelGroupXRecords(acDoc.Database) > 0;

            // The log delegates are reassigned before the panel group check, so they change even
            // when this method returns false.
            Leaf.Branch.Utilities.GridSplitHelper.LogMessage =
                (string msg) => acDoc.Editor.WriteMessage(msg);
            Leaf.Branch.Utilities.RegionCarvingSplitter.LogMessage =
                (string msg) => acDoc.Editor.WriteMessage(msg);

            if (!panelGroupsExist)
            {
                acDoc.Editor.WriteMessage("\nPlease create panel groups");
                return false;
            }

            if (showStringSizerPopup)
            {
                var popup = new StringSizerPopupForm();
                // This uses Form.ShowDialog rather than AutoCAD's ShowModalDialog, and the dialog
                // result is not read. The solve below runs however the form is closed.
                popup.ShowDialog();
            }

            var cmd = new BranchCmd(false);
            // The call is made without awaiting any result, so true is returned as soon as it has
            // been issued.
            cmd.PanelGroupsSolveAsync(false);
            return true;
        }

        /// <summary>
        /// Counts model-space block references whose extension dictionary holds a "LEAF-PANELGROUP"
        /// entry, and returns 0 for a null database. Example: three references, one with no
        /// extension dictionary, one with the key and one without it, give a count of 1.
        /// </summary>
        private static int CountLeafPanelGroupXRecords(Database db)
        {
            if (db == null) { return 0; }

            int count = 0;
            using (var trans = db.TransactionManager.StartTransaction())
            {
                // Despite its name, this variable holds the model space record, and enumerating it
                // yields the ids of its entities.
                var blockTable = (BlockTableRecord)trans.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId objId in blockTable)
                {
                    try
                    {
                        // The as-cast skips non-block entities, and openErased = false excludes
                        // erased objects.
                        var br = trans.GetObject(objId, OpenMode.ForRead, false) as BlockReference;
                        if (br == null || br.ExtensionDictionary == ObjectId.Null) { continue; }
                        var entDict = trans.GetObject(br.ExtensionDictionary, OpenMode.ForRead, false) as DBDictionary;
                        if (entDict != null && entDict.Contains("LEAF-PANELGROUP"))
                        {
                            count++;
                        }
                    }
                    catch { }
                }
                // Commits even though nothing was modified, so the read-only transaction ends
                // normally rather than being aborted on dispose.
                trans.Commit();
            }
            return count;
        }

        /// <summary>Autofill string groups, then run the shared normal solve path.</summary>
        [CommandMethod("ObteVio", "AutoFillSolve", "AutoFillSolve", CommandFlags.Modal)]
        public void AutoFillSolveCmd()
        {
            Telemetry.Telemetry.CurrentCommand = "AutoFillSolve";
            Telemetry.Telemetry.TrackEvent("AutoFillSolve");
            if (!checkAuthentication()) { return; }
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }
            if (RefuseRooftopOnlyInSolarEdge(doc, "AUTOFILLSOLVE")) { return; }
            if (!IsHardwareConfigured(doc.Editor)) { return; }

            // Auto-fill runs before the solve; the cold-Voc acknowledgement is checked first on this
            // path.
            if (!EnsureVocColdAcknowledged(doc.Editor, "AutoFillSolve")) { return; }
            var autoFillCmd = new BranchCmd(false);
            // Auto-fill finishes synchronously before the solve starts, so the solve sees the
            // filled strings.
            autoFillCmd.AutoFillAllPanelGroups(null);
            // The extra "Solve" event counts this path among solves as well as among AutoFillSolve
            // runs.
            Telemetry.Telemetry.TrackEvent("Solve");
            // Passes false, so no dialog is shown. The return value is ignored; with no panel
            // groups the only trace is the command-line message.
            StartPanelGroupsSolve(false);
        }

        /// <summary>Revert the most recent auto-fill.</summary>
        [CommandMethod("ObteVio", "AutoFillRevert", "AutoFillRevert", CommandFlags.Modal)]
        public void AutoFillRevertCmd()
        {
            Telemetry.Telemetry.CurrentCommand = "AutoFillRevert";
            try
            {
                Telemetry.Telemetry.TrackEvent("AutoFillRevert");
                if (!checkAuthentication()) { return; }
                Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                // Even reverting an auto-fill requires hardware to be configured.
                if (!IsHardwareConfigured(doc.Editor)) { return; }
                var branchOptionsMenu = new BranchCmd(false);
                branchOptionsMenu.RevertLastAutoFill();
            }
            finally
            {
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>Delete ALL panel groups in the drawing.</summary>
        [CommandMethod("ObteVio", "PanelGroupDeleteAll", "PanelGroupDeleteAll", CommandFlags.Modal)]
        public void PanelGroupDeleteAllCmd()
        {
            Telemetry.Telemetry.CurrentCommand = "PanelGroupDeleteAll";
            try
            {
                Telemetry.Telemetry.TrackEvent("PanelGroupDeleteAll");
                if (!checkAuthentication()) { return; }
                Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                // Deleting panel groups is also gated on configured hardware.
                if (!IsHardwareConfigured(doc.Editor)) { return; }
                var branchOptionsMenu = new BranchCmd(false);
                branchOptionsMenu.DeleteAllPanelGroups();
            }
            finally
            {
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>Remove panels from existing panel group(s).</summary>
        [CommandMethod("ObteVio", "RemovePanel", "RemovePanel", CommandFlags.Modal)]
        public void PanelGroupRemoveCmd()
        {
            Telemetry.Telemetry.CurrentCommand = "RemovePanel";
            try
            {
                Telemetry.Telemetry.TrackEvent("RemovePanel");
                if (!checkAuthentication()) { return; }
                Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                if (!IsHardwareConfigured(doc.Editor)) { return; }
                var branchOptionsMenu = new BranchCmd(false);
                branchOptionsMenu.PanelGroupRemoveAdditionalPanels();
            }
            finally
            {
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        // Combiner Actions
        [CommandMethod("ObteVio", "LEAFCOMBINERAUTO", "LEAFCOMBINERAUTO", CommandFlags.Modal)]
        public async void LeafCombinerAutoCmd()
        {
            // The handler is async void, so AutoCAD regains control at the first incomplete await.
            // The catch and finally run when AddCombiner completes, and CurrentCommand stays set
            // until then.
            Telemetry.Telemetry.CurrentCommand = "LEAFCOMBINERAUTO";
            try
            {
                Telemetry.Telemetry.TrackEvent("LEAFCOMBINERAUTO");
                if (!checkAuthentication()) { return; }
                Document acDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                if (!IsHardwareConfigured(acDoc.Editor)) { return; }
                var branchOptionsMenu = new BranchCmd(false);
                // Exceptions thrown after the await are still caught by this method's catch,
                // because it awaits the returned task.
                await branchOptionsMenu.AddCombiner(DemoCmd.demoActive);
            }
            catch (System.Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor
                    .WriteMessage(Diagnostics.ErrorLogger.LogAndSummarize(ex, "Commands.LEAFCOMBINERAUTO"));
                Telemetry.Telemetry.TrackException(ex, "Commands.LEAFCOMBINERAUTO");
            }
            finally
            {
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        // ==========================================================================
        // L2/Device Placement Commands
        // ==========================================================================

        [CommandMethod("ObteVio", "LEAFADOPTL2INVERTERS", "LEAFADOPTL2INVERTERS", CommandFlags.Modal)]
        public void LeafAdoptL2InvertersCmd()
        {
            Telemetry.Telemetry.CurrentCommand = "LEAFADOPTL2INVERTERS";
            // The outcome is started before the try so the login branch, the catch and the finally
            // all share one object.
            var outcome = CommandOutcome.Start("LEAFADOPTL2INVERTERS");
            try
            {
                Telemetry.Telemetry.TrackEvent("LEAFADOPTL2INVERTERS");
                if (!checkAuthentication())
                {
                    // The three strings are the failure text, the guidance text and the command to
                    // run next, which here is the login command.
                    outcome.Fail(
                        "LEAFADOPTL2INVERTERS did not run: login required.",
                        "Authenticate first, then rerun LEAFADOPTL2INVERTERS.",
                        "LEAFLOGIN");
                    return;
                }
                var cmd = new FixedL2InverterAdoptionCmd();
                // Run returns its own outcome, which replaces the started one; the finally reports
                // whichever is current.
                outcome = cmd.Run();
            }
            catch (System.Exception ex)
            {
                var ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\nException in LEAFADOPTL2INVERTERS: {ex.Message}");
                Telemetry.Telemetry.TrackException(ex, "Commands.LEAFADOPTL2INVERTERS");
                // The full exception text is recorded as the detail, while the message alone goes
                // to the command line.
                outcome.Fail($"LEAFADOPTL2INVERTERS failed: {ex.Message}", ex.ToString(), "LEAFADOPTL2INVERTERS");
            }
            finally
            {
                // Reporting in the finally means a login failure, a completed run and an exception
                // are each shown and tracked once.
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        [CommandMethod("ObteVio", "LEAFDEVICESPATTERN", "LEAFDEVICESPATTERN", CommandFlags.Modal)]
        public void LeafDevicesPatternCmd()
        {
            Telemetry.Telemetry.CurrentCommand = "LEAFDEVICESPATTERN";
            var outcome = CommandOutcome.Start("LEAFDEVICESPATTERN");
            try
            {
                Telemetry.Telemetry.TrackEvent("LEAFDEVICESPATTERN");
                if (!checkAuthentication())
                {
                    outcome.Fail(
                        "LEAFDEVICESPATTERN did not run: login required.",
                        "Authenticate first, then rerun LEAFDEVICESPATTERN.",
                        "LEAFLOGIN");
                    return;
                }
                var cmd = new PatternDevicePlacementCmd();
                // Passes the command name, null and explicitRequest: true, and the returned
                // outcome replaces the started one.
                outcome = cmd.Run("LEAFDEVICESPATTERN", null, explicitRequest: true);
            }
            catch (System.Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor
                    .WriteMessage($"\nException in LEAFDEVICESPATTERN: {ex.Message}");
                Telemetry.Telemetry.TrackException(ex, "Commands.LEAFDEVICESPATTERN");
                outcome.Fail($"LEAFDEVICESPATTERN failed: {ex.Message}", ex.ToString(), "LEAFDEVICESPATTERN");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        [CommandMethod("ObteVio", "LEAFDEVICESCLOUD", "LEAFDEVICESCLOUD", CommandFlags.Modal)]
        public void LeafDevicesCloudCmd()
        {
            Telemetry.Telemetry.CurrentCommand = "LEAFDEVICESCLOUD";
            var outcome = CommandOutcome.Start("LEAFDEVICESCLOUD");
            try
            {
                Telemetry.Telemetry.TrackEvent("LEAFDEVICESCLOUD");
                if (!checkAuthentication())
                {
                    outcome.Fail(
                        "LEAFDEVICESCLOUD did not run: login required.",
                        "Authenticate first, then rerun LEAFDEVICESCLOUD.",
                        "LEAFLOGIN");
                    return;
                }
                var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                // Each precondition failure records its own message and suggested command, then
                // returns through the finally.
                if (doc == null)
                {
                    outcome.Fail(
                        "LEAFDEVICESCLOUD did not run: no active drawing.",
                        "Open a drawing, then rerun LEAFDEVICESCLOUD.",
                        "LEAFDEVICESCLOUD");
                    return;
                }
                if (!IsHardwareConfigured(doc.Editor))
                {
                    outcome.Fail(
                        "LEAFDEVICESCLOUD did not run: hardware is not configured.",
                        "Configure hardware in BRANCHOPTIONS, then rerun LEAFDEVICESCLOUD.",
                        "BRANCHOPTIONS");
                    return;
                }

                // This static flag is set before the command object is created, so the following
                // InverterAdd call runs with cloud placement forced.
                BranchCmd.ForceCloudDevicePlacementOnce = true;
                var cmd = new BranchCmd(false);
                cmd.InverterAdd(placePanels: true, isTest: DemoCmd.demoActive);
                // After InverterAdd returns, the outcome is set to null, and that null is what the
                // finally passes to ShowAndTrack.
                outcome = null;
            }
            catch (System.Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor
                    .WriteMessage($"\nException in LEAFDEVICESCLOUD: {ex.Message}");
                Telemetry.Telemetry.TrackException(ex, "Commands.LEAFDEVICESCLOUD");
                // If InverterAdd throws, outcome is still the started object, so the failure is
                // recorded on it before reporting.
                outcome.Fail($"LEAFDEVICESCLOUD failed: {ex.Message}", ex.ToString(), "LEAFDEVICESCLOUD");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }
    }
}
