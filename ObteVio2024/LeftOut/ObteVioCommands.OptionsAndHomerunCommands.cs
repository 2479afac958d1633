/*
 * Registers AutoCAD commands in the "ObteVio" group for combiner debug, diagnostic and dump runs,
 * branch option editing by dialog or by command line, homerun routing and adjustment, and string
 * data. Most commands share one shape: set Telemetry.Telemetry.CurrentCommand, start a
 * CommandOutcome, track the event, check authentication and hand the work to a worker object. Each
 * path then records success, a partial result or failure, and a finally block reports the outcome
 * and clears CurrentCommand. The homerun commands read the drawing's electrical status after their
 * worker runs and grade the outcome from its cable and device counts. -BranchOptions instead runs
 * a prompt loop that edits a local BranchOptionsValues and saves it only on Done.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text;

// AutoCAD Application services used for API programming
using Autodesk.AutoCAD.ApplicationServices.Core;

// The Database class represents the contents of a single drawing (.dwg) file. 
using Autodesk.AutoCAD.DatabaseServices;

using Autodesk.AutoCAD.Geometry;

using Autodesk.AutoCAD.GraphicsInterface;

using Autodesk.AutoCAD.Runtime;

// Editor runtime classes provide the prompting, selection, jig, and
// entity execution functionality.
using Autodesk.AutoCAD.EditorInput;

using Autodesk.AutoCAD.Interop;

using Autodesk.AutoCAD.Colors;

using Image = web.Image;
using Test1;
using Color = Autodesk.AutoCAD.Colors.Color;
using Test1.Telemetry;
using ObteVio.Engineering;
using ObteVio.Palette.Steps.PvcaseParity;
using static PerformanceTimerHelper;
using static PerformanceTimerHelper.PerformanceTimer;

namespace ObteVio
{
    // This class is instantiated by AutoCAD for each document when
    // a command is called by the user the first time in the context
    // of a given document. In other words, non static data in this class
    // is implicitly per-document!

    public partial class ObteVioCommands
    {
        /// <summary>
        /// Sets CurrentCommand before anything else and clears it in finally, so it is reset on
        /// every exit: after a normal run, after the early return on a failed login, and after an
        /// exception.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFCOMBINERDEBUG", "LEAFCOMBINERDEBUG", CommandFlags.Modal)]
        public void LeafCombinerDebugCmd()
        {
            Telemetry.Telemetry.CurrentCommand = "LEAFCOMBINERDEBUG";
            // The outcome is created outside try so that catch and finally can both reach it. Each
            // path calls Succeed or Fail before ShowAndTrack reports it in finally.
            var outcome = CommandOutcome.Start("LEAFCOMBINERDEBUG");
            try
            {
                Telemetry.Telemetry.TrackEvent("LEAFCOMBINERDEBUG");

                // On a failed login the outcome fails without running the worker. The third
                // argument is a command name, LEAFLOGIN, which matches the hint asking the user to
                // authenticate.
                if (!checkAuthentication())
                {
                    outcome.Fail(
                        "LEAFCOMBINERDEBUG did not run: login required.",
                        "Authenticate first, then rerun LEAFCOMBINERDEBUG.",
                        "LEAFLOGIN");
                    return;
                }

                // A new worker is built on each call, so nothing carries over from a previous run
                // of the command.
                var debugCmd = new CombinerDebugCmd();
                debugCmd.RunDebug();
                outcome.Succeed(
                    "LEAFCOMBINERDEBUG completed combiner debug output.",
                    "Review the command line for detailed combiner debug diagnostics."
                );
                // Returning inside try still runs finally, so the outcome is shown and tracked
                // exactly once.
                return;
            }
            catch (System.Exception ex)
            {
                // MdiActiveDocument can be null when the exception happens, so both the document
                // and the editor are read through ?. and the message is simply dropped. The short
                // message goes to the command line, and the full ex.ToString() goes into the
                // outcome details.
                Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\nException in LEAFCOMBINERDEBUG: {ex.Message}");
                Telemetry.Telemetry.TrackException(ex, "Commands.LEAFCOMBINERDEBUG");
                outcome.Fail(
                    $"LEAFCOMBINERDEBUG failed: {ex.Message}",
                    ex.ToString(),
                    "LEAFCOMBINERDEBUG");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Same flow as LEAFCOMBINERDEBUG, except that the worker's RunDiag is called in place of
        /// RunDebug.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFCOMBINERDIAG", "LEAFCOMBINERDIAG", CommandFlags.Modal)]
        public void LeafCombinerDiagCmd()
        {
            Telemetry.Telemetry.CurrentCommand = "LEAFCOMBINERDIAG";
            var outcome = CommandOutcome.Start("LEAFCOMBINERDIAG");
            try
            {
                Telemetry.Telemetry.TrackEvent("LEAFCOMBINERDIAG");

                if (!checkAuthentication())
                {
                    outcome.Fail(
                        "LEAFCOMBINERDIAG did not run: login required.",
                        "Authenticate first, then rerun LEAFCOMBINERDIAG.",
                        "LEAFLOGIN");
                    return;
                }

                var debugCmd = new CombinerDebugCmd();
                debugCmd.RunDiag();
                outcome.Succeed(
                    "LEAFCOMBINERDIAG completed combiner diagnostics.",
                    "Review the command line for detailed combiner diagnostic output."
                );
                return;

            }
            catch (System.Exception ex)
            {
                Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\nException in LEAFCOMBINERDIAG: {ex.Message}");
                Telemetry.Telemetry.TrackException(ex, "Commands.LEAFCOMBINERDIAG");
                outcome.Fail(
                    $"LEAFCOMBINERDIAG failed: {ex.Message}",
                    ex.ToString(),
                    "LEAFCOMBINERDIAG");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Unlike the two combiner commands above, this one runs no authentication check before
        /// creating the worker.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFCOMBINERDUMP", "LEAFCOMBINERDUMP", CommandFlags.Modal)]
        public void LeafCombinerDumpCmd()
        {
            Telemetry.Telemetry.CurrentCommand = "LEAFCOMBINERDUMP";
            var outcome = CommandOutcome.Start("LEAFCOMBINERDUMP");
            try
            {
                Telemetry.Telemetry.TrackEvent("LEAFCOMBINERDUMP");

                var dump = new CombinerPlacementDumpCmd();
                // The path string returned by the dump becomes the success detail text. An
                // exception thrown by the dump skips Succeed and lands in the catch.
                string exportedPath = dump.DumpProblemAndSolution();
                outcome.Succeed(
                    "LEAFCOMBINERDUMP wrote combiner placement data.",
                    exportedPath);
                return;
            }
            catch (System.Exception ex)
            {
                Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\nException in LEAFCOMBINERDUMP: {ex.Message}");
                Telemetry.Telemetry.TrackException(ex, "Commands.LEAFCOMBINERDUMP");
                outcome.Fail(
                    $"LEAFCOMBINERDUMP failed: {ex.Message}",
                    ex.ToString(),
                    "LEAFCOMBINERDUMP");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// The dialog variant records no CommandOutcome. A failed login returns with nothing
        /// reported from this method, and an exception is not caught here, although finally still
        /// clears CurrentCommand.
        /// </summary>
        [CommandMethod("ObteVio", "BranchOptions", "BranchOptions", CommandFlags.Modal)]
        public void BranchOptions()
        {
            Telemetry.Telemetry.CurrentCommand = "BranchOptions";
            try
            {
                Telemetry.Telemetry.TrackEvent("BranchOptions");

                if (!checkAuthentication())
                {
                    return;
                }

                var branchSettings = new BranchSettings(DemoCmd.demoActive);
                // ShowDialog is modal, so the command does not finish until the dialog closes. The
                // demo flag is passed into the dialog's constructor.
                branchSettings.ShowDialog();
            }
            finally
            {
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Command-line variant of BranchOptions. It seeds values from user settings and drawing
        /// properties, then loops over keyword prompts until Done or Enter, a cancel, or a refusal
        /// from session.CanSave.
        /// </summary>
        [CommandMethod("ObteVio", "-BranchOptions", "-BranchOptions", CommandFlags.Modal)]
        public void BranchOptionsCommandLine()
        {
            Telemetry.Telemetry.CurrentCommand = "-BranchOptions";
            try
            {
                Telemetry.Telemetry.TrackEvent("-BranchOptions");

                if (!checkAuthentication())
                {
                    return;
                }

                // The active document is not null-checked here, unlike in the homerun commands.
                var ed = Application.DocumentManager.MdiActiveDocument.Editor;
                // A positive drawing-level BranchMaxOffset wins over the user setting. For
                // example, a drawing value of 0 with a setting of 3.5 gives MaxPanelGap 3.5. An
                // empty or null saved installation becomes "Ground".
                double pvSettingsMaxOffset = new DrawingProperties().Default.BranchMaxOffset;
                string savedInstallation = new DrawingProperties().Default.InstallationDesign;
                var o = new BranchOptionsValues
                {
                    StringLength = Properties.Settings.Default.NumPanelsInSequence,
                    Mppt = Properties.Settings.Default.NumMppt,
                    StringsPerMppt = Properties.Settings.Default.StringsPerMppt,
                    Inverter = Properties.Settings.Default.InverterSelection,
                    Module = Properties.Settings.Default.ModuleSelection,
                    Pmp = Properties.Settings.Default.Pmp,
                    MaxPanelGap = pvSettingsMaxOffset > 0 ? pvSettingsMaxOffset
                        : Properties.Settings.Default.BranchMaxOffset,
                    Installation = string.IsNullOrEmpty(savedInstallation) ? "Ground" : savedInstallation,
                    NecEdition = new DrawingProperties().Default.NecEdition
                };
                // BranchVerbose.Enabled takes the stored setting at once. Later Verbose answers
                // change only the local verbose until Done, so a cancelled session leaves Enabled
                // at the stored value.
                bool verbose = Properties.Settings.Default.BranchVerboseEnabled;
                BranchVerbose.Enabled = verbose;
                // Becomes true only when an accepted edit changes something, and it decides
                // whether anything is written back at Done.
                bool modified = false;
                // Collects an Accept call for every applied field and a Refuse call for every
                // hardware lookup that fails. Done then asks it, through CanSave, whether the
                // session may finish.
                var session = new BranchOptionsSession();

                while (true)
                {
                    // AllowNone together with the default keyword Done means that pressing Enter
                    // (status None) and typing Done are handled the same way below.
                    var opts = new PromptKeywordOptions("\nBranch option [Show/StringLength/Mppt/StringsPerMppt/Inverter/Module/Pmp/MaxPanelGap/Installation/NecEdition/Verbose/Done] <Done>:");
                    foreach (string keyword in new[] { "Show", "StringLength", "Mppt", "StringsPerMppt", "Inverter", "Module", "Pmp", "MaxPanelGap", "Installation",
                        "NecEdition", "Verbose", "Done" })
                    {
                        opts.Keywords.Add(keyword);
                    }
                    opts.AllowNone = true;
                    opts.Keywords.Default = "Done";
                    PromptResult keywordResult = ed.GetKeywords(opts);
                    if (keywordResult.Status == PromptStatus.None ||
                        (keywordResult.Status == PromptStatus.OK && keywordResult.StringResult == "Done"))
                    {
                        // When CanSave gives a reason, the command ends after printing it and
                        // writes nothing, which discards every edit made in this session.
                        if (!session.CanSave(out string reason))
                        {
                            ed.WriteMessage($"\n-BranchOptions: {reason}");
                            return;
                        }
                        // NecEdition is written into the new DrawingProperties before
                        // SaveBranchOptions receives it. The verbose flag goes to
                        // Properties.Settings, and the other values go through SaveBranchOptions
                        // with o.
                        if (modified)
                        {
                            DrawingProperties dp = new DrawingProperties();
                            dp.Default.NecEdition = o.NecEdition;
                            Properties.Settings.Default.BranchVerboseEnabled = verbose;
                            BranchSettings.SaveBranchOptions(o, dp);
                        }
                        // Applies the final verbose value even when nothing was modified; it is
                        // then the same value that was stored.
                        BranchVerbose.Enabled = verbose;
                        ed.WriteMessage($"\n-BranchOptions: {(modified ? "saved " : "no change ")}{BranchOptionsScript.Describe(o)}");
                        ed.WriteMessage($"\nVerbose={(verbose ? "Yes" : "No")}");
                        return;
                    }
                    // Any status other than OK or None, such as a cancel, ends the command.
                    // Nothing is saved, and BranchVerbose.Enabled keeps the stored value.
                    if (keywordResult.Status != PromptStatus.OK)
                    {
                        ed.WriteMessage("\n-BranchOptions: cancelled");
                        return;
                    }

                    string field = keywordResult.StringResult;
                    // Show prints the current values and reprompts without changing anything.
                    if (field == "Show")
                    {
                        ed.WriteMessage($"\n{BranchOptionsScript.Describe(o)}");
                        ed.WriteMessage($"\nVerbose={(verbose ? "Yes" : "No")}");
                        // The result of TryParse is ignored, so the printed edition is whatever
                        // ToStorage returns for the value TryParse leaves in show. "not set"
                        // appears only when ToStorage returns null.
                        NecEditionProfile.TryParse(o.NecEdition, out NecEdition show);
                        ed.WriteMessage($"\nNEC edition: {NecEditionProfile.ToStorage(show) ?? "not set"}");
                        continue;
                    }

                    PromptStatus status;
                    string raw;
                    // Verbose lives only in the local variable and not in BranchOptionsValues, so
                    // it skips TryApply. Pressing Enter keeps the current value. For example,
                    // verbose true and an answer of No sets modified, while answering Yes leaves
                    // modified unchanged.
                    if (field == "Verbose")
                    {
                        var verboseOpts = new PromptKeywordOptions($"\nVerbose [Yes/No] <{(verbose ? "Yes" : "No")}>:") { AllowNone = true };
                        verboseOpts.Keywords.Add("Yes");
                        verboseOpts.Keywords.Add("No");
                        verboseOpts.Keywords.Default = verbose ? "Yes" : "No";
                        PromptResult verboseResult = ed.GetKeywords(verboseOpts);
                        if (verboseResult.Status != PromptStatus.None)
                        {
                            if (verboseResult.Status != PromptStatus.OK)
                            {
                                ed.WriteMessage("\n-BranchOptions: cancelled");
                                return;
                            }
                            bool verboseValue = verboseResult.StringResult == "Yes";
                            modified = modified || verbose != verboseValue;
                            verbose = verboseValue;
                        }
                        continue;
                    }
                    // StringLength accepts 1 to 100, and Mppt and StringsPerMppt accept 1 to 32.
                    // The default shown is the field's current value.
                    if (field == "StringLength" || field == "Mppt" || field == "StringsPerMppt")
                    {
                        var prompt = new PromptIntegerOptions($"\n{field}:") { LowerLimit = 1, UpperLimit = field == "StringLength" ? 100 : 32 };
                        prompt.AllowNone = true;
                        prompt.UseDefaultValue = true;
                        prompt.DefaultValue = field == "StringLength" ? o.StringLength : (field == "Mppt" ? o.Mppt : o.StringsPerMppt);
                        PromptIntegerResult result = ed.GetInteger(prompt);
                        status = result.Status;
                        // Every field is turned into text so that all of them go through the
                        // single TryApply(o, field, raw) path. InvariantCulture keeps the text
                        // independent of the user's locale.
                        raw = result.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else if (field == "Pmp" || field == "MaxPanelGap")
                    {
                        var prompt = new PromptDoubleOptions($"\n{field}:") { AllowNone = true, UseDefaultValue = true,
                            DefaultValue = field == "Pmp" ? o.Pmp : o.MaxPanelGap };
                        PromptDoubleResult result = ed.GetDouble(prompt);
                        status = result.Status;
                        // The "R" round-trip format keeps enough digits to parse back to the same
                        // double, and the invariant culture makes the decimal separator a period.
                        // For example, 410.5 becomes "410.5".
                        raw = result.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else if (field == "Installation")
                    {
                        // Installation accepts only Roof or Ground and has no default keyword, so
                        // Enter returns None and leaves the value unchanged through the check
                        // below.
                        var prompt = new PromptKeywordOptions("\nInstallation [Roof/Ground]:") { AllowNone = true };
                        prompt.Keywords.Add("Roof");
                        prompt.Keywords.Add("Ground");
                        PromptResult result = ed.GetKeywords(prompt);
                        status = result.Status;
                        raw = result.StringResult;
                    }
                    else
                    {
                        // The only keywords left for this branch are Inverter, Module and
                        // NecEdition, which are read as free text. AllowSpaces lets names that
                        // contain spaces be entered.
                        PromptResult result = ed.GetString(new PromptStringOptions($"\n{field}:") { AllowSpaces = true });
                        status = result.Status;
                        raw = result.StringResult;
                    }

                    // Status None, meaning Enter with no input, skips the field and reprompts. Any
                    // other non-OK status ends the whole command without saving.
                    if (status != PromptStatus.OK)
                    {
                        if (status != PromptStatus.None)
                        {
                            ed.WriteMessage("\n-BranchOptions: cancelled");
                            return;
                        }
                        continue;
                    }
                    // TryApply returns its result in next and leaves o as it was. On error, the
                    // message is printed, o is kept and the loop reprompts.
                    if (!BranchOptionsScript.TryApply(o, field, raw, out BranchOptionsValues next, out string error))
                    {
                        ed.WriteMessage($"\n-BranchOptions: {error}");
                        continue;
                    }
                    // Only Inverter and Module changes are checked against the hardware database.
                    // When the lookup returns null, the session records the refusal, o is not
                    // replaced and modified is left as it was.
                    if ((field == "Inverter" && DBUtils.GetInverterFromDB(next.Inverter) == null) ||
                        (field == "Module" && DBUtils.GetModuleFromDB(next.Module) == null))
                    {
                        session.Refuse(field, field == "Inverter" ? next.Inverter : next.Module);
                        ed.WriteMessage($"\n-BranchOptions: {field} \"{(field == "Inverter" ? next.Inverter : next.Module)}\" not found in the hardware database");
                        continue;
                    }
                    // A change is detected by comparing the Describe text of the old and new
                    // values, with NecEdition compared separately. An edit counts only if it
                    // alters Describe's output or the edition, and once modified is true it stays
                    // true.
                    modified = modified || BranchOptionsScript.Describe(o) != BranchOptionsScript.Describe(next) || o.NecEdition != next.NecEdition;
                    o = next;
                    // Accept is recorded only after o has been replaced, so the session sees just
                    // the fields that were actually applied.
                    session.Accept(field);
                }
            }
            finally
            {
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// The performance scope starts before the authentication check, so timing covers the
        /// gating steps. Its using var scope ends when the try block ends, before catch or finally
        /// run. The gates run in order: login, then an active drawing, then hardware configuration,
        /// then the NEC edition.
        /// </summary>
        [CommandMethod("ObteVio", "Homeruns", "Homeruns", CommandFlags.Modal)]
        public void Homeruns()
        {
            Telemetry.Telemetry.CurrentCommand = "Homeruns";
            var outcome = CommandOutcome.Start("Homeruns");
            try
            {
                using var perf = BeginPerformanceCommand("Homeruns",
                    pipelineStep: true,
                    requireCalculatedString: true);
                Telemetry.Telemetry.TrackEvent("Homeruns");

                if (!checkAuthentication())
                {
                    outcome.Fail(
                        "Homeruns did not run: login required.",
                        "Authenticate first, then rerun Homeruns.",
                        "LEAFLOGIN");
                    return;
                }

                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    outcome.Fail(
                        "Homeruns did not run: no active drawing.",
                        "Open a drawing, then rerun Homeruns.",
                        "Homeruns");
                    return;
                }

                if (!IsHardwareConfigured(doc.Editor))
                {
                    outcome.Fail(
                        "Homeruns did not run: hardware is not configured.",
                        "Configure module and hardware settings, then rerun Homeruns.",
                        "BranchOptions");
                    return;
                }

                // When Ensure returns false, the method returns without calling Fail or Succeed,
                // so the outcome is reported in finally in whatever state Start left it.
                if (!NecEditionGate.Ensure(doc))
                {
                    return;
                }

                // The result is judged by reading the drawing after Run finishes, not from
                // anything Run returns.
                var hr = new OptiHomerunCmd();
                hr.Run();

                PvcaseParityElectricalStatus status = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                var data = new Dictionary<string, int>
                {
                    ["dc_homeruns"] = status.DcHomeruns,
                    ["feeder_cables"] = status.FeederCables,
                    ["cable_runs"] = status.CableRuns,
                    ["strings"] = status.Strings,
                    ["devices"] = status.Devices
                };

                // Any cable run at all counts as success. Otherwise the outcome is partial and
                // suggests rerunning Homeruns. Both branches attach the same count dictionary.
                if (status.CableRuns > 0)
                {
                    outcome.Succeed(
                        "Homeruns routed DC cabling.",
                        $"{status.DcHomeruns} DC homerun cable(s), {status.FeederCables} feeder cable(s) detected.",
                        data);
                }
                else
                {
                    outcome.MarkPartial(
                        "Homeruns completed but no DC cabling was detected.",
                        "Select strings and devices, then rerun Homeruns.",
                        data);
                    outcome.SuggestedNextCommand = "Homeruns";
                }
            }
            catch (System.Exception ex)
            {
                Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\nHomeruns failed: {ex.Message}");
                Telemetry.Telemetry.TrackException(ex, nameof(Homeruns));
                outcome.Fail(
                    $"Homeruns failed: {ex.Message}",
                    ex.ToString(),
                    "Homeruns");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Differs from Homeruns in three ways: Run is called with status dialogs suppressed and
        /// cross-string overlap post-processing on, the L1 and L2 device counts are added to the
        /// data, and the outcome is graded three ways.
        /// </summary>
        [CommandMethod("ObteVio", "HomerunsAuto", "HomerunsAuto", CommandFlags.Modal)]
        public void HomerunsAuto()
        {
            Telemetry.Telemetry.CurrentCommand = "HomerunsAuto";
            var outcome = CommandOutcome.Start("HomerunsAuto");
            try
            {
                using var perf = BeginPerformanceCommand("HomerunsAuto",
                    pipelineStep: true,
                    requireCalculatedString: true);
                Telemetry.Telemetry.TrackEvent("HomerunsAuto");

                if (!checkAuthentication())
                {
                    outcome.Fail(
                        "HomerunsAuto did not run: login required.",
                        "Authenticate first, then rerun HomerunsAuto.",
                        "LEAFLOGIN");
                    return;
                }

                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    outcome.Fail(
                        "HomerunsAuto did not run: no active drawing.",
                        "Open a drawing, then rerun HomerunsAuto.",
                        "HomerunsAuto");
                    return;
                }

                if (!IsHardwareConfigured(doc.Editor))
                {
                    outcome.Fail(
                        "HomerunsAuto did not run: hardware is not configured.",
                        "Configure module and hardware settings, then rerun HomerunsAuto.",
                        "BranchOptions");
                    return;
                }

                if (!NecEditionGate.Ensure(doc))
                {
                    return;
                }

                var hr = new OptiHomerunCmd();
                hr.Run(suppressStatusDialogs: true, postProcessCrossStringOverlaps: true);

                PvcaseParityElectricalStatus status = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                var data = new Dictionary<string, int>
                {
                    ["dc_homeruns"] = status.DcHomeruns,
                    ["feeder_cables"] = status.FeederCables,
                    ["cable_runs"] = status.CableRuns,
                    ["strings"] = status.Strings,
                    ["devices"] = status.Devices,
                    ["l1_devices"] = status.L1Devices,
                    ["l2_devices"] = status.L2Devices
                };

                // Feeder cables are expected only when UseL2Collectors is on and the drawing has
                // at least one L1 device and at least one L2 device.
                bool expectsFeeders = ObteVio.Properties.Settings.Default.UseL2Collectors
                    && status.L1Devices > 0 && status.L2Devices > 0;

                // Example: 12 DC homeruns, 4 L1 devices, 1 L2 device, UseL2Collectors on and 0
                // feeders gives expectsFeeders true. This test then fails, the next one passes,
                // and the result is partial with RouteL2Feeders suggested. With UseL2Collectors
                // off, the same counts succeed.
                if (status.DcHomeruns > 0 && (!expectsFeeders || status.FeederCables > 0))
                {
                    outcome.Succeed(
                        "HomerunsAuto routed DC cabling.",
                        $"{status.DcHomeruns} DC homerun cable(s), {status.FeederCables} feeder cable(s) detected.",
                        data);
                }
                else if (status.DcHomeruns > 0)
                {
                    outcome.MarkPartial(
                        "HomerunsAuto routed DC homeruns; feeder cables are still missing.",
                        $"{status.DcHomeruns} DC homerun cable(s), {status.FeederCables} feeder cable(s) detected. Run RouteL2Feeders to connect L1 combiners to L2 inverters.",
                        data);
                    outcome.SuggestedNextCommand = "RouteL2Feeders";
                }
                else
                {
                    // No DC homeruns means partial with AssignStrings suggested, whatever the
                    // feeder count is.
                    outcome.MarkPartial(
                        "HomerunsAuto completed but no DC cabling was detected.",
                        "Run Step 8 stringing and place devices before rerunning HomerunsAuto.",
                        data);
                    outcome.SuggestedNextCommand = "AssignStrings";
                }
            }
            catch (System.Exception ex)
            {
                Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\nHomerunsAuto failed: {ex.Message}");
                Telemetry.Telemetry.TrackException(ex, nameof(HomerunsAuto));
                outcome.Fail(
                    $"HomerunsAuto failed: {ex.Message}",
                    ex.ToString(),
                    "HomerunsAuto");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Same gating as Homeruns except that there is no NEC edition gate. It runs OptiAdjustCmd
        /// and grades the result only by whether any cable run exists.
        /// </summary>
        [CommandMethod("ObteVio", "HomerunAdjust", "HomerunAdjust", CommandFlags.Modal)]
        public void HomerunAdjust()
        {
            Telemetry.Telemetry.CurrentCommand = "HomerunAdjust";
            var outcome = CommandOutcome.Start("HomerunAdjust");
            try
            {
                using var perf = BeginPerformanceCommand("HomerunAdjust",
                    pipelineStep: true,
                    requireCalculatedString: true);
                Telemetry.Telemetry.TrackEvent("HomerunAdjust");

                if (!checkAuthentication())
                {
                    outcome.Fail(
                        "HomerunAdjust did not run: login required.",
                        "Authenticate first, then rerun HomerunAdjust.",
                        "LEAFLOGIN");
                    return;
                }

                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    outcome.Fail(
                        "HomerunAdjust did not run: no active drawing.",
                        "Open a drawing, then rerun HomerunAdjust.",
                        "HomerunAdjust");
                    return;
                }

                if (!IsHardwareConfigured(doc.Editor))
                {
                    outcome.Fail(
                        "HomerunAdjust did not run: hardware is not configured.",
                        "Configure module and hardware settings, then rerun HomerunAdjust.",
                        "BranchOptions");
                    return;
                }

                var hr = new OptiAdjustCmd();
                hr.Run();

                PvcaseParityElectricalStatus status = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                var data = new Dictionary<string, int>
                {
                    ["dc_homeruns"] = status.DcHomeruns,
                    ["feeder_cables"] = status.FeederCables,
                    ["cable_runs"] = status.CableRuns,
                    ["strings"] = status.Strings,
                    ["devices"] = status.Devices
                };

                if (status.CableRuns > 0)
                {
                    outcome.Succeed(
                        "HomerunAdjust completed with cabling present.",
                        $"{status.DcHomeruns} DC homerun cable(s), {status.FeederCables} feeder cable(s) detected.",
                        data);
                }
                else
                {
                    outcome.MarkPartial(
                        "HomerunAdjust completed but no DC cabling was detected.",
                        "Route cabling before rerunning HomerunAdjust.",
                        data);
                    // With no cabling found, the outcome points to HomerunsAuto to route cables
                    // before adjusting.
                    outcome.SuggestedNextCommand = "HomerunsAuto";
                }
            }
            catch (System.Exception ex)
            {
                Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\nHomerunAdjust failed: {ex.Message}");
                Telemetry.Telemetry.TrackException(ex, nameof(HomerunAdjust));
                outcome.Fail(
                    $"HomerunAdjust failed: {ex.Message}",
                    ex.ToString(),
                    "HomerunAdjust");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Records no CommandOutcome. A failed login returns with nothing reported from this
        /// method, and any exception from the worker propagates after finally clears
        /// CurrentCommand.
        /// </summary>
        [CommandMethod("ObteVio", "StringData", "StringData", CommandFlags.Modal)]
        public void StringData()
        {
            Telemetry.Telemetry.CurrentCommand = "StringData";
            try
            {
                Telemetry.Telemetry.TrackEvent("StringData");

                if (!checkAuthentication())
                {
                    return;
                }

                _ = Application.DocumentManager.MdiActiveDocument;

                // The worker receives the demo flag at construction, and then GetStringData is
                // called.
                var shr = new StringHomeRunCmd(DemoCmd.demoActive);
                shr.GetStringData();
            }
            finally
            {
                Telemetry.Telemetry.CurrentCommand = null;
            }
        }
    }

}
