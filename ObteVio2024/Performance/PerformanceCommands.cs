/*
 * Provides AutoCAD commands that check drawing performance, apply and undo a performance baseline,
 * clean up a drawing, and show or clear a command profile. Each command calls an analyzer or
 * service and reports what happened. The commands that record a result build a CommandOutcome and
 * hand it to CommandOutcomeReporter.ShowAndTrack in their finally block. LEAFPERF, LEAFPERFPROFILE
 * and LEAFPERFPROFILECLEAR instead write to the editor and send TrackEvent themselves.
 * LEAFOPTIMIZESAFE applies the sysvar baseline and then the drawing optimizer, and LEAFPERFRESET
 * undoes them in the reverse order.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;

namespace ObteVio.Performance
{
    /// <summary>
    /// Holds the command handlers; it keeps no fields, so each command works only from the active
    /// document and the static services it calls.
    /// </summary>
    public class PerformanceCommands
    {
        /// <summary>
        /// Scans the active drawing and prints a health report, then records six counters from that
        /// report as outcome metrics.
        /// </summary>
        [CommandMethod("LEAFHEALTHCHECK")]
        public void LeafHealthCheck()
        {
            // Set before any work starts and reset to null in finally, so it is cleared whether
            // the command succeeds or throws.
            Telemetry.CurrentCommand = "LEAFHEALTHCHECK";
            var outcome = CommandOutcome.Start("LEAFHEALTHCHECK");

            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                PerformanceHealthReport report = PerformanceHealthAnalyzer.Analyze(doc);
                // Analyze is called even when no drawing is open; in that case only the editor
                // output is skipped by the null-conditional chain.
                doc?.Editor?.WriteMessage(report.ToCommandLineText());

                // The detail text depends on the warning count: 0 gives "No warnings found by this
                // scan.", and 3 gives "3 performance warnings found."
                outcome.Succeed(
                    "Performance health check complete.",
                    report.WarningCount == 0 ? "No warnings found by this scan." : report.WarningCount + " performance warnings found.",
                    new System.Collections.Generic.Dictionary<string, int>
                    {
                        { "warnings", report.WarningCount },
                        { "modelspace_entities", report.ModelSpaceEntityCount },
                        { "hatches", report.HatchCount },
                        { "missing_xrefs", report.MissingXrefCount },
                        { "proxy_entities", report.ProxyEntityCount },
                        { "regapps", report.RegAppCount }
                    });
            }
            catch (System.Exception ex)
            {
                outcome.Fail("LEAFHEALTHCHECK failed: " + ex.Message, ex.ToString(), "LEAFHEALTHCHECK");
                // Any exception from telemetry is swallowed, so the outcome set by Fail still
                // reaches the reporter in finally.
                try { Telemetry.TrackException(ex, "PerformanceCommands.LeafHealthCheck"); } catch { }
            }
            finally
            {
                // Runs on success and on failure, so every path reports exactly one outcome for
                // this command.
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Opens the command center dialog on its performance tab, and logs success or failure as a
        /// telemetry event instead of a CommandOutcome.
        /// </summary>
        [CommandMethod("LEAFPERF")]
        public void LeafPerf()
        {
            Telemetry.CurrentCommand = "LEAFPERF";

            try
            {
                // The using block disposes the dialog once the modal call returns, which happens
                // after the user closes it.
                using (var center = new BranchCommandCenter())
                {
                    // The tab is selected before ShowModalDialog because that call blocks until
                    // the dialog closes.
                    center.SelectPerformanceTab();
                    Application.ShowModalDialog(center);
                }

                // The success event is sent only after the dialog has closed without throwing.
                Telemetry.TrackEvent("LEAFPERF", new System.Collections.Generic.Dictionary<string, string>
                {
                    { "command_status", "Succeeded" }
                });
            }
            catch (System.Exception ex)
            {
                // Reporting is wrapped in its own try so that an error while writing or tracking
                // does not escape the command handler.
                try
                {
                    Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage(
                        "\nLEAFPERF failed: " + ex.Message);
                    Telemetry.TrackEvent("LEAFPERF", new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "command_status", "Failed" }
                    });
                    Telemetry.TrackException(ex, "PerformanceCommands.LeafPerf");
                }
                catch { }
            }
            finally
            {
                Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Applies the sysvar baseline and the drawing optimizer, then reanalyzes the drawing so
        /// the warning count reflects the state after the changes.
        /// </summary>
        [CommandMethod("LEAFOPTIMIZESAFE")]
        public void LeafOptimizeSafe()
        {
            Telemetry.CurrentCommand = "LEAFOPTIMIZESAFE";
            var outcome = CommandOutcome.Start("LEAFOPTIMIZESAFE");

            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                // The baseline service takes no document and runs even when no drawing is open;
                // only the editor message below needs doc.
                PerformanceBaselineResult result = PerformanceBaselineService.Apply();
                DrawingPerformanceOptimizer.ApplyIfNeeded(doc);
                PerformanceHealthReport report = PerformanceHealthAnalyzer.Analyze(doc);
                if (doc != null)
                {
                    // An empty Targets list means no sysvars are managed, so the message says
                    // nothing changed instead of listing counts.
                    bool disabled = PerformanceBaselineService.Targets.Count == 0;
                    doc.Editor?.WriteMessage(disabled
                        ? "\nLEAFOPTIMIZESAFE: AutoCAD sysvar baseline is disabled; using AutoCAD defaults. No sysvars changed.\n"
                        : "\nLEAFOPTIMIZESAFE applied reversible performance baseline.\n"
                          + "Changed sysvars: " + result.ChangedCount + "\n"
                          + "Unavailable sysvars: " + result.UnavailableCount + "\n"
                          + "Run LEAFPERFRESET to restore captured values.\n");
                }

                // The same empty-Targets test chooses the outcome text; for example, ChangedCount
                // 4 gives "Changed sysvars: 4. Run LEAFPERFRESET to restore captured values."
                bool baselineDisabled = PerformanceBaselineService.Targets.Count == 0;
                outcome.Succeed(
                    baselineDisabled ? "AutoCAD default sysvars preserved." : "Safe performance baseline applied.",
                    baselineDisabled
                        ? "Leaf sysvar overrides are disabled, so drawing load will not apply fast-mode system variable changes."
                        : "Changed sysvars: " + result.ChangedCount + ". Run LEAFPERFRESET to restore captured values.",
                    new System.Collections.Generic.Dictionary<string, int>
                    {
                        { "changed_sysvars", result.ChangedCount },
                        { "unavailable_sysvars", result.UnavailableCount },
                        { "warnings", report.WarningCount }
                    });
            }
            catch (System.Exception ex)
            {
                outcome.Fail("LEAFOPTIMIZESAFE failed: " + ex.Message, ex.ToString(), "LEAFOPTIMIZESAFE");
                try { Telemetry.TrackException(ex, "PerformanceCommands.LeafOptimizeSafe"); } catch { }
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Prints the profiler's report to the command line and records a success or failure event.
        /// </summary>
        [CommandMethod("LEAFPERFPROFILE")]
        public void LeafPerfProfile()
        {
            Telemetry.CurrentCommand = "LEAFPERFPROFILE";
            try
            {
                Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage(
                    PerformanceCommandProfiler.BuildReport());
                Telemetry.TrackEvent("LEAFPERFPROFILE", new System.Collections.Generic.Dictionary<string, string>
                {
                    { "command_status", "Succeeded" }
                });
            }
            catch (System.Exception ex)
            {
                try
                {
                    Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage(
                        "\nLEAFPERFPROFILE failed: " + ex.Message);
                    Telemetry.TrackEvent("LEAFPERFPROFILE", new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "command_status", "Failed" }
                    });
                    Telemetry.TrackException(ex, "PerformanceCommands.LeafPerfProfile");
                }
                catch { }
            }
            finally
            {
                Telemetry.CurrentCommand = null;
            }
        }

        [CommandMethod("LEAFPERFPROFILECLEAR")]
        public void LeafPerfProfileClear()
        {
            // Clear runs before the try, so an exception from it is not caught here; this command
            // sets no CurrentCommand and builds no outcome.
            PerformanceCommandProfiler.Clear();
            try
            {
                Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage(
                    "\nLeaf performance profile history cleared.");
                Telemetry.TrackEvent("LEAFPERFPROFILECLEAR", new System.Collections.Generic.Dictionary<string, string>
                {
                    { "command_status", "Succeeded" }
                });
            }
            catch { }
        }

        /// <summary>
        /// Audits object storage in the active drawing, covering XData and extension dictionaries,
        /// and records the scanned counts as metrics.
        /// </summary>
        [CommandMethod("LEAFSTORAGEAUDIT")]
        public void LeafStorageAudit()
        {
            Telemetry.CurrentCommand = "LEAFSTORAGEAUDIT";
            var outcome = CommandOutcome.Start("LEAFSTORAGEAUDIT");

            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                // As in LEAFHEALTHCHECK, the analyzer gets the document even if it is null, and
                // output is skipped when there is no editor.
                PerformanceStorageReport report = PerformanceStorageAnalyzer.Analyze(doc);
                doc?.Editor?.WriteMessage(report.ToCommandLineText());

                outcome.Succeed(
                    "Object storage audit complete.",
                    "Scanned " + report.ScannedEntityCount + " entities.",
                    new System.Collections.Generic.Dictionary<string, int>
                    {
                        { "entities_scanned", report.ScannedEntityCount },
                        { "xdata_entities", report.XDataEntityCount },
                        { "xdata_values", report.XDataTypedValueCount },
                        { "extension_dictionary_entities", report.ExtensionDictionaryEntityCount }
                    });
            }
            catch (System.Exception ex)
            {
                outcome.Fail("LEAFSTORAGEAUDIT failed: " + ex.Message, ex.ToString(), "LEAFSTORAGEAUDIT");
                try { Telemetry.TrackException(ex, "PerformanceCommands.LeafStorageAudit"); } catch { }
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Runs a cleanup that changes the drawing, and only after the user answers Yes to a
        /// prompt.
        /// </summary>
        [CommandMethod("LEAFOPTIMIZE")]
        public void LeafOptimize()
        {
            Telemetry.CurrentCommand = "LEAFOPTIMIZE";
            var outcome = CommandOutcome.Start("LEAFOPTIMIZE");

            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                Editor editor = doc?.Editor;
                // Returning from inside the try still runs finally, so this failure is reported
                // and CurrentCommand is cleared.
                if (doc == null || editor == null)
                {
                    outcome.Fail("No active drawing.", "Open a DWG before running LEAFOPTIMIZE.");
                    return;
                }

                var confirm = new PromptKeywordOptions(
                    "\nLEAFOPTIMIZE creates a backup, purges unreferenced symbols/regapps, detaches missing xrefs, and regens once. "
                    + "AutoCAD sysvars stay at their current/default values. Continue?");
                confirm.Keywords.Add("Yes");
                confirm.Keywords.Add("No");
                // The default is No and an empty answer is allowed, so pressing Enter can never
                // start the cleanup.
                confirm.Keywords.Default = "No";
                confirm.AllowNone = true;
                confirm.AppendKeywordsToMessage = true;
                PromptResult choice = editor.GetKeywords(confirm);
                // Anything other than an OK status with "Yes" counts as a cancel, including
                // Escape, Enter or No; the comparison ignores case.
                if (choice.Status != PromptStatus.OK || !string.Equals(choice.StringResult, "Yes", StringComparison.OrdinalIgnoreCase))
                {
                    // A cancel is marked partial rather than failed, because nothing was
                    // attempted.
                    outcome.MarkPartial("LEAFOPTIMIZE canceled.", "No drawing changes were made.");
                    return;
                }

                PerformanceCleanupResult result = PerformanceCleanupService.Run(doc, true);
                // A result that did not succeed makes the command stop before it writes the
                // summary.
                if (!result.Succeeded)
                {
                    // When the service gives no warning text, a fixed message is used; the third
                    // argument is the same one the catch block passes.
                    outcome.Fail("LEAFOPTIMIZE did not run.", result.Warning ?? "Cleanup failed before changing the drawing.", "LEAFHEALTHCHECK");
                    return;
                }

                editor.WriteMessage(
                    "\nLEAFOPTIMIZE complete.\n"
                    + "Backup: " + result.BackupPath + "\n"
                    + "Purged objects: " + result.PurgedObjectCount + "\n"
                    + "Detached missing xrefs: " + result.DetachedMissingXrefCount + "\n"
                    + "AutoCAD sysvars were left unchanged.\n");

                // Per-category purge counts come from Category, so a category missing from the
                // result is recorded as 0.
                outcome.Succeed(
                    "Drawing optimization complete.",
                    "Backup created: " + result.BackupPath,
                    new System.Collections.Generic.Dictionary<string, int>
                    {
                        { "purged_objects", result.PurgedObjectCount },
                        { "purged_regapps", Category(result, "regapp") },
                        { "purged_blocks", Category(result, "block") },
                        { "purged_layers", Category(result, "layer") },
                        { "purged_linetypes", Category(result, "linetype") },
                        { "purged_textstyles", Category(result, "textstyle") },
                        { "purged_dimstyles", Category(result, "dimstyle") },
                        { "skipped_objects", result.SkippedObjectCount },
                        { "detached_missing_xrefs", result.DetachedMissingXrefCount },
                        { "skipped_missing_xrefs", result.SkippedMissingXrefCount },
                        { "baseline_changed_sysvars", result.BaselineChangedCount }
                    });
            }
            catch (System.Exception ex)
            {
                outcome.Fail("LEAFOPTIMIZE failed: " + ex.Message, ex.ToString(), "LEAFHEALTHCHECK");
                try { Telemetry.TrackException(ex, "PerformanceCommands.LeafOptimize"); } catch { }
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Restores values captured earlier: the document-level optimizer first, then the sysvar
        /// baseline, which is the reverse of the order in LEAFOPTIMIZESAFE.
        /// </summary>
        [CommandMethod("LEAFPERFRESET")]
        public void LeafPerfReset()
        {
            Telemetry.CurrentCommand = "LEAFPERFRESET";
            var outcome = CommandOutcome.Start("LEAFPERFRESET");

            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                DrawingPerformanceOptimizer.Restore(doc);
                // ChangedCount is reported as the number of sysvars restored, and it also fills
                // the restored_sysvars metric.
                PerformanceBaselineResult result = PerformanceBaselineService.Restore();
                if (doc != null)
                {
                    doc.Editor?.WriteMessage(
                        "\nLEAFPERFRESET restored captured performance values.\n"
                        + "Restored sysvars: " + result.ChangedCount + "\n");
                }

                outcome.Succeed(
                    "Performance baseline reset.",
                    "Restored sysvars: " + result.ChangedCount + ".",
                    new System.Collections.Generic.Dictionary<string, int>
                    {
                        { "restored_sysvars", result.ChangedCount },
                        { "unavailable_sysvars", result.UnavailableCount }
                    });
            }
            catch (System.Exception ex)
            {
                outcome.Fail("LEAFPERFRESET failed: " + ex.Message, ex.ToString(), "LEAFPERFRESET");
                try { Telemetry.TrackException(ex, "PerformanceCommands.LeafPerfReset"); } catch { }
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Looks up one category's purge count and returns 0 when the result, its dictionary or the
        /// key is missing; with {"layer": 5}, "layer" gives 5 and "block" gives 0.
        /// </summary>
        private static int Category(PerformanceCleanupResult result, string category)
        {
            if (result == null || result.PurgedByCategory == null) return 0;
            int value;
            // Whether the key is matched with or without case depends on the comparer the
            // dictionary was built with.
            return result.PurgedByCategory.TryGetValue(category, out value) ? value : 0;
        }
    }
}
