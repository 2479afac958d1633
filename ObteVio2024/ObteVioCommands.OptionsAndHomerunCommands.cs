/*
 * These are AutoCAD command handlers for combiner diagnostics, branch (string) options and homerun
 * cable routing. Most handlers follow one shape. They tag telemetry with the command name and
 * start a CommandOutcome. Then they check authentication and any drawing or hardware
 * preconditions, run a worker command object, and record success, partial or failure. In finally
 * they report the outcome and clear the telemetry tag. The routing commands judge their result by
 * reading electrical counts back from the drawing after the worker runs. -BranchOptions instead
 * edits an in-memory draft in a keyword loop and writes settings only when the user finishes with
 * Done and something changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using LeafTelemetry;
using Test1.Telemetry;
using ObteVio.Classes;
using ObteVio.Core;
using ObteVio.Engineering;
using ObteVio.Exceptions;
using ObteVio.ExecutionVerification;
using ObteVio.Extensions;
using ObteVio.MultiPanelSearch;
using ObteVio.NonModels;
using ObteVio.Palette;
using ObteVio.Palette.Steps.PvcaseParity;
using ObteVio.Properties;
using ObteVio.Report;
using ObteVio.Runtime;
using ObteVio.Specification;
using Exception = System.Exception;

namespace ObteVio
{
    public partial class ObteVioCommands
    {
        /// <summary>
        /// Prints combiner debug output to the command line.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFCOMBINERDEBUG", "LEAFCOMBINERDEBUG", CommandFlags.Modal)]
        public void LeafCombinerDebugCmd()
        {
            // The command name is set before anything else so that telemetry raised anywhere
            // inside the run is attributed to it. The finally block resets it to null so later
            // events are not tagged with a finished command.
            Test1.Telemetry.Telemetry.CurrentCommand = "LEAFCOMBINERDEBUG";
            // The outcome is created outside the try so the failure paths and the finally block
            // can all reach it. This includes the early return after a failed login, which still
            // reaches ShowAndTrack.
            var outcome = CommandOutcome.Start("LEAFCOMBINERDEBUG");
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFCOMBINERDEBUG");
                // A failed login records a failure that points the user to LEAFLOGIN, then
                // returns. The finally block still shows and tracks that failure.
                if (!checkAuthentication())
                {
                    outcome.Fail("LEAFCOMBINERDEBUG did not run: login required.", "Authenticate first, then rerun LEAFCOMBINERDEBUG.", "LEAFLOGIN");
                    return;
                }
                // The same worker class serves both combiner commands. This one calls RunDebug,
                // while LEAFCOMBINERDIAG calls RunDiag.
                var cmd = new CombinerDebugCmd();
                cmd.RunDebug();
                outcome.Succeed("LEAFCOMBINERDEBUG completed combiner debug output.", "Review the command line for detailed combiner debug diagnostics.");
            }
            catch (Exception ex)
            {
                // The editor is looked up again with null-conditional access because the exception
                // may have happened with no active document. The message goes to the command line
                // and to telemetry, and the full exception text becomes the outcome detail.
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\nException in LEAFCOMBINERDEBUG: {ex.Message}");
                Test1.Telemetry.Telemetry.TrackException(ex, "Commands.LEAFCOMBINERDEBUG");
                outcome.Fail($"LEAFCOMBINERDEBUG failed: {ex.Message}", ex.ToString(), "LEAFCOMBINERDEBUG");
            }
            finally
            {
                // This runs on every path: success, the login early return and the exception
                // handler.
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Runs combiner diagnostics.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFCOMBINERDIAG", "LEAFCOMBINERDIAG", CommandFlags.Modal)]
        public void LeafCombinerDiagCmd()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "LEAFCOMBINERDIAG";
            var outcome = CommandOutcome.Start("LEAFCOMBINERDIAG");
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFCOMBINERDIAG");
                if (!checkAuthentication())
                {
                    outcome.Fail("LEAFCOMBINERDIAG did not run: login required.", "Authenticate first, then rerun LEAFCOMBINERDIAG.", "LEAFLOGIN");
                    return;
                }
                var cmd = new CombinerDebugCmd();
                // This differs from LEAFCOMBINERDEBUG only in calling RunDiag and in its messages.
                cmd.RunDiag();
                outcome.Succeed("LEAFCOMBINERDIAG completed combiner diagnostics.", "Review the command line for detailed combiner diagnostic output.");
            }
            catch (Exception ex)
            {
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\nException in LEAFCOMBINERDIAG: {ex.Message}");
                Test1.Telemetry.Telemetry.TrackException(ex, "Commands.LEAFCOMBINERDIAG");
                outcome.Fail($"LEAFCOMBINERDIAG failed: {ex.Message}", ex.ToString(), "LEAFCOMBINERDIAG");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Dumps combiner placement data to a report file.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFCOMBINERDUMP", "LEAFCOMBINERDUMP", CommandFlags.Modal)]
        public void LeafCombinerDumpCmd()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "LEAFCOMBINERDUMP";
            var outcome = CommandOutcome.Start("LEAFCOMBINERDUMP");
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFCOMBINERDUMP");
                // This command runs the dump without the authentication check the other two
                // combiner commands perform.
                var dumpCmd = new CombinerPlacementDumpCmd();
                // The returned report file path is passed as the success detail, so the user sees
                // where the data was written.
                string reportFile = dumpCmd.DumpProblemAndSolution();
                outcome.Succeed("LEAFCOMBINERDUMP wrote combiner placement data.", reportFile);
            }
            catch (Exception ex)
            {
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\nException in LEAFCOMBINERDUMP: {ex.Message}");
                Test1.Telemetry.Telemetry.TrackException(ex, "Commands.LEAFCOMBINERDUMP");
                outcome.Fail($"LEAFCOMBINERDUMP failed: {ex.Message}", ex.ToString(), "LEAFCOMBINERDUMP");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Opens the branch settings dialog.
        /// </summary>
        [CommandMethod("ObteVio", "BranchOptions", "BranchOptions", CommandFlags.Modal)]
        [CommandMethod("ObteVio", "STRINGOPTIONS", "STRINGOPTIONS", CommandFlags.Modal)]
        public void BranchOptions()
        {
            // The method is registered under both BranchOptions and STRINGOPTIONS, but telemetry
            // always records "BranchOptions".
            Test1.Telemetry.Telemetry.CurrentCommand = "BranchOptions";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("BranchOptions");
                // No CommandOutcome is used here, so a failed login simply returns without an
                // outcome report.
                if (!checkAuthentication())
                    return;

                // ShowDialog is modal, so the command does not finish until the settings form is
                // closed.
                BranchSettings frm = new BranchSettings(DemoCmd.demoActive, null);
                frm.ShowDialog();
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Selects branch settings by keyboard without opening the BranchOptions dialog.
        /// </summary>
        [CommandMethod("ObteVio", "-BranchOptions", "-BranchOptions", CommandFlags.Modal)]
        public void BranchOptionsCommandLine()
        {
            // This is the keyboard-driven counterpart to the BranchOptions dialog, so options can
            // be set from scripts or the command line.
            Test1.Telemetry.Telemetry.CurrentCommand = "-BranchOptions";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("-BranchOptions");
                if (!checkAuthentication())
                    return;

                // This editor is used for every prompt in the loop below.
                var editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                var drawingProps = new DrawingProperties();
                // Drawing-level values take precedence over user settings. A positive
                // BranchMaxOffset stored in the drawing wins; for example, a drawing value of 0.0
                // falls back to Settings.Default.BranchMaxOffset. An empty recorded installation
                // becomes "Ground".
                double drawingMaxOffset = drawingProps.Default.BranchMaxOffset;
                string recordedInstallation = drawingProps.Default.InstallationDesign;
                // The draft holds the starting values. Each accepted edit replaces it with a new
                // candidate object, and nothing is persisted until Done.
                BranchOptionsValues draft = new BranchOptionsValues
                {
                    StringLength = Settings.Default.NumPanelsInSequence,
                    Mppt = Settings.Default.NumMppt,
                    StringsPerMppt = Settings.Default.StringsPerMppt,
                    Inverter = Settings.Default.InverterSelection,
                    Module = Settings.Default.ModuleSelection,
                    Pmp = Settings.Default.Pmp,
                    MaxPanelGap = drawingMaxOffset > 0.0 ? drawingMaxOffset : Settings.Default.BranchMaxOffset,
                    Installation = string.IsNullOrEmpty(recordedInstallation) ? "Ground" : recordedInstallation,
                    NecEdition = drawingProps.Default.NecEdition
                };
                // Verbose is tracked outside the draft because it is stored in user settings
                // rather than saved with the other branch options.
                bool verboseDraft = Settings.Default.BranchVerboseEnabled;
                // The live flag is reset to the stored setting at the start, so a cancelled
                // session leaves it matching the persisted value.
                BranchVerbose.Enabled = verboseDraft;
                // Dirty becomes true only when an edit changes a value. When it stays false, Done
                // writes nothing.
                bool dirty = false;
                // The session records accepted and refused keywords. Its CanSave check at Done can
                // stop the command before anything is saved.
                var session = new BranchOptionsSession();

                while (true)
                {
                    // The keyword prompt is rebuilt on every pass of the loop. The same keyword
                    // list appears in the prompt text and in Keywords.
                    var pko = new PromptKeywordOptions("\nBranch option [Show/StringLength/Mppt/StringsPerMppt/Inverter/Module/Pmp/MaxPanelGap/Installation/NecEdition/Verbose/Done] <Done>:");
                    foreach (string keyword in new[] { "Show", "StringLength", "Mppt", "StringsPerMppt", "Inverter", "Module", "Pmp", "MaxPanelGap", "Installation", "NecEdition", "Verbose", "Done" })
                        pko.Keywords.Add(keyword);
                    // With AllowNone set, pressing Enter returns PromptStatus.None. The check
                    // below treats that the same as typing Done.
                    pko.AllowNone = true;
                    pko.Keywords.Default = "Done";
                    PromptResult pr = editor.GetKeywords(pko);
                    // This is the exit path, reached by Enter or by the Done keyword.
                    if (pr.Status == PromptStatus.None || (pr.Status == PromptStatus.OK && pr.StringResult == "Done"))
                    {
                        // When the session refuses, the command prints the reason and returns, and
                        // nothing is written even if the draft is dirty.
                        if (!session.CanSave(out var refusal))
                        {
                            editor.WriteMessage("\n-BranchOptions: " + refusal);
                            return;
                        }
                        // The NEC edition is written to the drawing properties and Verbose to user
                        // settings. The remaining values go through
                        // BranchSettings.SaveBranchOptions together with the same drawing
                        // properties object.
                        if (dirty)
                        {
                            drawingProps.Default.NecEdition = draft.NecEdition;
                            Settings.Default.BranchVerboseEnabled = verboseDraft;
                            BranchSettings.SaveBranchOptions(draft, drawingProps);
                        }
                        // The live verbose flag takes the draft value whether or not anything was
                        // saved.
                        BranchVerbose.Enabled = verboseDraft;
                        // The summary is prefixed "saved " or "no change " depending on dirty,
                        // followed by the draft's description.
                        editor.WriteMessage("\n-BranchOptions: " + (dirty ? "saved " : "no change ") + BranchOptionsScript.Describe(draft));
                        editor.WriteMessage("\nVerbose=" + (verboseDraft ? "Yes" : "No"));
                        return;
                    }
                    // Any status other than OK or None, such as Esc, abandons the draft and exits
                    // without saving.
                    if (pr.Status != PromptStatus.OK)
                    {
                        editor.WriteMessage("\n-BranchOptions: cancelled");
                        return;
                    }

                    string action = pr.StringResult;
                    // Show prints the current draft, the Verbose flag and the NEC edition without
                    // changing dirty, then returns to the menu.
                    if (action == "Show")
                    {
                        editor.WriteMessage("\n" + BranchOptionsScript.Describe(draft));
                        editor.WriteMessage("\nVerbose=" + (verboseDraft ? "Yes" : "No"));
                        NecEdition show;
                        // The TryParse return value is not checked. If ToStorage yields null, the
                        // line reads "not set".
                        NecEditionProfile.TryParse(draft.NecEdition, out show);
                        editor.WriteMessage("\nNEC edition: " + (NecEditionProfile.ToStorage(show) ?? "not set"));
                        continue;
                    }

                    if (action == "Verbose")
                    {
                        // The sub-prompt defaults to the current value. Pressing Enter returns
                        // None, which goes straight back to the main menu with no change.
                        var boolOptions = new PromptKeywordOptions("\nVerbose [Yes/No] <" + (verboseDraft ? "Yes" : "No") + ">:") { AllowNone = true };
                        boolOptions.Keywords.Add("Yes");
                        boolOptions.Keywords.Add("No");
                        boolOptions.Keywords.Default = verboseDraft ? "Yes" : "No";
                        PromptResult boolResult = editor.GetKeywords(boolOptions);
                        if (boolResult.Status == PromptStatus.None)
                            continue;
                        if (boolResult.Status != PromptStatus.OK)
                        {
                            editor.WriteMessage("\n-BranchOptions: cancelled");
                            return;
                        }
                        bool parsedVerbose = boolResult.StringResult == "Yes";
                        // The |= keeps earlier changes, and this step marks dirty only when the
                        // value flips. For example, answering Yes when the draft is already Yes
                        // leaves dirty as it was.
                        dirty |= verboseDraft != parsedVerbose;
                        verboseDraft = parsedVerbose;
                        continue;
                    }

                    // Each branch below fills valueStatus and a text value, so TryApply parses
                    // every action from the same string form.
                    PromptStatus valueStatus;
                    string value;
                    if (action == "StringLength" || action == "Mppt" || action == "StringsPerMppt")
                    {
                        // The limits are 1 to 100 for StringLength and 1 to 32 for Mppt and
                        // StringsPerMppt. The shown default is the matching draft value.
                        var intOptions = new PromptIntegerOptions("\n" + action + ":") { LowerLimit = 1, UpperLimit = action == "StringLength" ? 100 : 32, AllowNone = true, UseDefaultValue = true, DefaultValue = action == "StringLength" ? draft.StringLength : action == "Mppt" ? draft.Mppt : draft.StringsPerMppt };
                        var intResult = editor.GetInteger(intOptions);
                        valueStatus = intResult.Status;
                        // Invariant formatting keeps the text independent of the user's locale
                        // when TryApply parses it back.
                        value = intResult.Value.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (action == "Pmp" || action == "MaxPanelGap")
                    {
                        var doubleOptions = new PromptDoubleOptions("\n" + action + ":") { AllowNone = true, UseDefaultValue = true, DefaultValue = action == "Pmp" ? draft.Pmp : draft.MaxPanelGap };
                        var doubleResult = editor.GetDouble(doubleOptions);
                        valueStatus = doubleResult.Status;
                        // The "R" format writes a round-trippable string, so the parsed double
                        // equals the entered one. Invariant culture keeps the decimal separator a
                        // dot.
                        value = doubleResult.Value.ToString("R", CultureInfo.InvariantCulture);
                    }
                    else if (action == "Installation")
                    {
                        // This prompt has no default keyword. Pressing Enter gives None, which
                        // leaves the installation unchanged.
                        var installOptions = new PromptKeywordOptions("\nInstallation [Roof/Ground]:") { AllowNone = true };
                        installOptions.Keywords.Add("Roof");
                        installOptions.Keywords.Add("Ground");
                        var installResult = editor.GetKeywords(installOptions);
                        valueStatus = installResult.Status;
                        value = installResult.StringResult;
                    }
                    else
                    {
                        // Inverter, Module and NecEdition fall through to free text. AllowSpaces
                        // lets names containing spaces be entered in one answer.
                        var stringOptions = new PromptStringOptions("\n" + action + ":") { AllowSpaces = true };
                        var stringResult = editor.GetString(stringOptions);
                        valueStatus = stringResult.Status;
                        value = stringResult.StringResult;
                    }

                    // Enter at a value prompt returns to the menu with the draft unchanged. Any
                    // other non-OK status cancels the whole command.
                    if (valueStatus == PromptStatus.None)
                        continue;
                    if (valueStatus != PromptStatus.OK)
                    {
                        editor.WriteMessage("\n-BranchOptions: cancelled");
                        return;
                    }
                    // TryApply produces a new candidate instead of mutating the draft. On a parse
                    // or validation error the message is printed and the draft stays as it was.
                    if (!BranchOptionsScript.TryApply(draft, action, value, out var candidate, out var error))
                    {
                        editor.WriteMessage("\n-BranchOptions: " + error);
                        continue;
                    }
                    // Inverter and Module names must resolve in the hardware database. On a miss,
                    // the session records a refusal for that keyword, the candidate is dropped and
                    // the menu returns.
                    if ((action == "Inverter" && DBUtils.GetInverterFromDB(candidate.Inverter) == null) ||
                        (action == "Module" && DBUtils.GetModuleFromDB(candidate.Module) == null))
                    {
                        session.Refuse(action, action == "Inverter" ? candidate.Inverter : candidate.Module);
                        editor.WriteMessage("\n-BranchOptions: " + action + " \"" + (action == "Inverter" ? candidate.Inverter : candidate.Module) + "\" not found in the hardware database");
                        continue;
                    }
                    // Change is detected by comparing the description text before and after, with
                    // NecEdition compared directly as well. For example, setting Mppt from 4 to 4
                    // yields identical text and leaves dirty unchanged.
                    dirty |= BranchOptionsScript.Describe(draft) != BranchOptionsScript.Describe(candidate) || draft.NecEdition != candidate.NecEdition;
                    draft = candidate;
                    // The candidate becomes the new draft and the session records the keyword as
                    // accepted.
                    session.Accept(action);
                }
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Routes homeruns between strings, DC combiners and devices based on the branch options.
        /// </summary>
        [CommandMethod("ObteVio", "Homeruns", "Homeruns", CommandFlags.Modal)]
        public void Homeruns()
        {
            // Homeruns shares its structure with HomerunsAuto and HomerunAdjust. It differs in the
            // worker call and in the rule that decides success.
            Test1.Telemetry.Telemetry.CurrentCommand = "Homeruns";
            var outcome = CommandOutcome.Start("Homeruns");
            try
            {
                // A using declaration inside the try disposes at the end of the try block. So the
                // bulk-drawing scope ends, with its regen, before the outcome is reported in
                // finally.
                using var command = BeginPerformanceCommand("Homeruns", bulkDrawingMode: true, regenOnDispose: true);
                Test1.Telemetry.Telemetry.TrackEvent("Homeruns");
                if (!checkAuthentication())
                {
                    outcome.Fail("Homeruns did not run: login required.", "Authenticate first, then rerun Homeruns.", "LEAFLOGIN");
                    return;
                }

                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Without an active drawing the command fails early and suggests rerunning
                // Homeruns.
                if (doc == null)
                {
                    outcome.Fail("Homeruns did not run: no active drawing.", "Open a drawing, then rerun Homeruns.", "Homeruns");
                    return;
                }
                // Missing hardware configuration fails the command and points the user to
                // BranchOptions.
                if (!IsHardwareConfigured(doc.Editor))
                {
                    outcome.Fail("Homeruns did not run: hardware is not configured.", "Configure module and hardware settings, then rerun Homeruns.", "BranchOptions");
                    return;
                }
                // When the NEC gate declines, the command returns without marking the outcome. The
                // finally block then reports it in whatever state Start left it.
                if (!NecEditionGate.Ensure(doc))
                    return;

                var optiCmd = new OptiHomerunCmd();
                // Run is called without arguments here. HomerunsAuto calls Run(true, true) on the
                // same class.
                optiCmd.Run();

                // The result is judged by reading counts back from the drawing after routing.
                // Those counts also become the outcome's measurements.
                PvcaseParityElectricalStatus electrical = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                var measurements = new System.Collections.Generic.Dictionary<string, int>
                {
                    { "dc_homeruns", electrical.DcHomeruns },
                    { "feeder_cables", electrical.FeederCables },
                    { "cable_runs", electrical.CableRuns },
                    { "strings", electrical.Strings },
                    { "devices", electrical.Devices }
                };
                // Any cable run counts as success. Zero cable runs marks the outcome partial and
                // suggests rerunning Homeruns.
                if (electrical.CableRuns > 0)
                {
                    outcome.Succeed("Homeruns routed DC cabling.", $"{electrical.DcHomeruns} DC homerun cable(s), {electrical.FeederCables} feeder cable(s) detected.", measurements);
                }
                else
                {
                    outcome.MarkPartial("Homeruns completed but no DC cabling was detected.", "Select strings and devices, then rerun Homeruns.", measurements);
                    outcome.SuggestedNextCommand = "Homeruns";
                }
            }
            catch (Exception ex)
            {
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\nHomeruns failed: {ex.Message}");
                Test1.Telemetry.Telemetry.TrackException(ex, "Homeruns");
                outcome.Fail($"Homeruns failed: {ex.Message}", ex.ToString(), "Homeruns");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Automated homerun and feeder routing.
        /// </summary>
        [CommandMethod("ObteVio", "HomerunsAuto", "HomerunsAuto", CommandFlags.Modal)]
        public void HomerunsAuto()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "HomerunsAuto";
            var outcome = CommandOutcome.Start("HomerunsAuto");
            try
            {
                using var command = BeginPerformanceCommand("HomerunsAuto", bulkDrawingMode: true, regenOnDispose: true);
                Test1.Telemetry.Telemetry.TrackEvent("HomerunsAuto");
                if (!checkAuthentication())
                {
                    outcome.Fail("HomerunsAuto did not run: login required.", "Authenticate first, then rerun HomerunsAuto.", "LEAFLOGIN");
                    return;
                }

                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    outcome.Fail("HomerunsAuto did not run: no active drawing.", "Open a drawing, then rerun HomerunsAuto.", "HomerunsAuto");
                    return;
                }
                if (!IsHardwareConfigured(doc.Editor))
                {
                    outcome.Fail("HomerunsAuto did not run: hardware is not configured.", "Configure module and hardware settings, then rerun HomerunsAuto.", "BranchOptions");
                    return;
                }
                if (!NecEditionGate.Ensure(doc))
                    return;

                var optiCmd = new OptiHomerunCmd();
                // Both flags are passed as true, unlike the argument-less call in Homeruns.
                optiCmd.Run(true, true);

                PvcaseParityElectricalStatus electrical = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                var measurements = new System.Collections.Generic.Dictionary<string, int>
                {
                    { "dc_homeruns", electrical.DcHomeruns },
                    { "feeder_cables", electrical.FeederCables },
                    { "cable_runs", electrical.CableRuns },
                    { "strings", electrical.Strings },
                    { "devices", electrical.Devices },
                    { "l1_devices", electrical.L1Devices },
                    { "l2_devices", electrical.L2Devices }
                };
                // Feeder cables are required only when L2 collectors are enabled and the drawing
                // has both L1 and L2 devices. With the setting on, L1=3, L2=1, 12 homeruns and 0
                // feeders, the outcome is partial and suggests RouteL2Feeders. If L2 were 0, the
                // same counts would succeed.
                bool l2Feeders = Settings.Default.UseL2Collectors && electrical.L1Devices > 0 && electrical.L2Devices > 0;
                if (electrical.DcHomeruns > 0 && (!l2Feeders || electrical.FeederCables > 0))
                {
                    outcome.Succeed("HomerunsAuto routed DC cabling.", $"{electrical.DcHomeruns} DC homerun cable(s), {electrical.FeederCables} feeder cable(s) detected.", measurements);
                }
                else if (electrical.DcHomeruns > 0)
                {
                    outcome.MarkPartial("HomerunsAuto routed DC homeruns; feeder cables are still missing.", $"{electrical.DcHomeruns} DC homerun cable(s), {electrical.FeederCables} feeder cable(s) detected. Run RouteL2Feeders to connect L1 combiners to L2 inverters.", measurements);
                    outcome.SuggestedNextCommand = "RouteL2Feeders";
                }
                else
                {
                    // With no DC homeruns at all, the suggested next step is AssignStrings, to
                    // string the panels and place devices first.
                    outcome.MarkPartial("HomerunsAuto completed but no DC cabling was detected.", "Run Step 8 stringing and place devices before rerunning HomerunsAuto.", measurements);
                    outcome.SuggestedNextCommand = "AssignStrings";
                }
            }
            catch (Exception ex)
            {
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\nHomerunsAuto failed: {ex.Message}");
                Test1.Telemetry.Telemetry.TrackException(ex, "HomerunsAuto");
                outcome.Fail($"HomerunsAuto failed: {ex.Message}", ex.ToString(), "HomerunsAuto");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Adjusts existing homeruns and reports the cabling found.
        /// </summary>
        [CommandMethod("ObteVio", "HomerunAdjust", "HomerunAdjust", CommandFlags.Modal)]
        public void HomerunAdjust()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "HomerunAdjust";
            var outcome = CommandOutcome.Start("HomerunAdjust");
            try
            {
                using var command = BeginPerformanceCommand("HomerunAdjust", bulkDrawingMode: true, regenOnDispose: true);
                Test1.Telemetry.Telemetry.TrackEvent("HomerunAdjust");
                if (!checkAuthentication())
                {
                    outcome.Fail("HomerunAdjust did not run: login required.", "Authenticate first, then rerun HomerunAdjust.", "LEAFLOGIN");
                    return;
                }

                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    outcome.Fail("HomerunAdjust did not run: no active drawing.", "Open a drawing, then rerun HomerunAdjust.", "HomerunAdjust");
                    return;
                }
                if (!IsHardwareConfigured(doc.Editor))
                {
                    outcome.Fail("HomerunAdjust did not run: hardware is not configured.", "Configure module and hardware settings, then rerun HomerunAdjust.", "BranchOptions");
                    return;
                }

                // Unlike Homeruns and HomerunsAuto, this command runs without the NEC edition
                // gate.
                var optiCmd = new OptiAdjustCmd();
                optiCmd.Run();

                PvcaseParityElectricalStatus electrical = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                var measurements = new System.Collections.Generic.Dictionary<string, int>
                {
                    { "dc_homeruns", electrical.DcHomeruns },
                    { "feeder_cables", electrical.FeederCables },
                    { "cable_runs", electrical.CableRuns },
                    { "strings", electrical.Strings },
                    { "devices", electrical.Devices }
                };
                // Present cabling means success. Otherwise the outcome is partial and suggests
                // HomerunsAuto, so cables can be routed before adjusting.
                if (electrical.CableRuns > 0)
                {
                    outcome.Succeed("HomerunAdjust completed with cabling present.", $"{electrical.DcHomeruns} DC homerun cable(s), {electrical.FeederCables} feeder cable(s) detected.", measurements);
                }
                else
                {
                    outcome.MarkPartial("HomerunAdjust completed but no DC cabling was detected.", "Route cabling before rerunning HomerunAdjust.", measurements);
                    outcome.SuggestedNextCommand = "HomerunsAuto";
                }
            }
            catch (Exception ex)
            {
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\nHomerunAdjust failed: {ex.Message}");
                Test1.Telemetry.Telemetry.TrackException(ex, "HomerunAdjust");
                outcome.Fail($"HomerunAdjust failed: {ex.Message}", ex.ToString(), "HomerunAdjust");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }
        /// <summary>
        /// Collects string data from the active drawing.
        /// </summary>
        [CommandMethod("ObteVio", "StringData", "StringData", CommandFlags.Modal)]
        public void StringData()
        {
            // StringData uses no CommandOutcome and no performance scope. After the login check it
            // only hands off to the worker.
            Test1.Telemetry.Telemetry.CurrentCommand = "StringData";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("StringData");
                if (!checkAuthentication())
                    return;

                // Get the current document
                var acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The worker receives the demo flag, and GetStringData is called with null as its
                // argument.
                StringHomeRunCmd strRunCmd = new StringHomeRunCmd(DemoCmd.demoActive);
                strRunCmd.GetStringData(null);
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }
    }
}
