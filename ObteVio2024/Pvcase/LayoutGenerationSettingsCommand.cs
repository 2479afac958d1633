/*
 * Runs the AutoCAD command LEAFLAYOUTSETTINGS, which loads the stored layout generation settings,
 * shows them in a modal settings dialog and reports the outcome. Each step is written to a
 * diagnostics log and echoed to the command line. The whole run sits inside a telemetry command
 * scope. The outcome is tracked as Succeeded only when the dialog returns OK with a non-null
 * Result, as Cancelled otherwise, and as Failed when any step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio.Pvcase
{
    public class LayoutGenerationSettingsCommand
    {
        private const string DiagLog = @"C:\tmp\hub\logs\leaflayoutsettings_diag.log";
        /// <summary>
        /// Appends a timestamped line; any IO failure is swallowed so that logging cannot stop the
        /// command.
        /// </summary>
        private static void Diag(string msg)
        {
            try
            {
                Directory.CreateDirectory(@"C:\tmp\hub\logs");
                File.AppendAllText(DiagLog, $"{DateTime.Now:HH:mm:ss.fff} {msg}{Environment.NewLine}");
            }
            catch { }
        }

        [CommandMethod("LEAFLAYOUTSETTINGS")]
        public void LeafLayoutSettings()
        {
            Diag("=== LeafLayoutSettings invoked ===");
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Without an active document there is no editor to write to, so the command returns
            // before the telemetry scope starts.
            if (doc == null) { Diag("doc null - early return"); return; }
            Diag("doc ok: " + doc.Name);

            // The scope is disposed after the catch block, so Failed events are still tracked
            // inside it.
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFLAYOUTSETTINGS"))
            {
                try
                {
                    doc.Editor.WriteMessage("\nLEAFLAYOUTSETTINGS loading settings...\n");
                    Diag("loading store");
                    var loaded = LayoutGenerationSettingsStore.Load();
                    Diag("store loaded");
                    doc.Editor.WriteMessage("\nLEAFLAYOUTSETTINGS constructing form...\n");
                    Diag("constructing form");
                    // The form receives the loaded settings, and the using block disposes it after
                    // the modal call whatever the result.
                    using (var dlg = new LayoutGenerationSettingsForm(loaded))
                    {
                        Diag("form constructed");
                        doc.Editor.WriteMessage("\nLEAFLAYOUTSETTINGS showing dialog...\n");
                        Diag("calling ShowModalDialog");
                        // Blocks until the dialog closes and returns its DialogResult.
                        var result = Application.ShowModalDialog(dlg);
                        Diag($"ShowModalDialog returned: {result}");
                        doc.Editor.WriteMessage($"\nLEAFLAYOUTSETTINGS dialog closed: {result}\n");

                        // Both checks are needed: an OK result with a null Result is reported as
                        // cancelled.
                        if (result == DialogResult.OK && dlg.Result != null)
                        {
                            doc.Editor.WriteMessage(
                                $"\nLEAFLAYOUTSETTINGS saved: topo={dlg.Result.TopographicLayout} " +
                                $"distance={dlg.Result.Distance} slope={dlg.Result.Slope} " +
                                $"optimized={dlg.Result.OptimizedFrames}\n");
                            Test1.Telemetry.Telemetry.TrackEvent("LEAFLAYOUTSETTINGS",
                                new Dictionary<string, string> { ["command_status"] = "Succeeded" });
                        }
                        else
                        {
                            doc.Editor.WriteMessage("\nLEAFLAYOUTSETTINGS cancelled.\n");
                            Test1.Telemetry.Telemetry.TrackEvent("LEAFLAYOUTSETTINGS",
                                new Dictionary<string, string> { ["command_status"] = "Cancelled" });
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // System.Exception is named in full because Autodesk.AutoCAD.Runtime also
                    // defines an Exception type. The error goes to the log with its stack trace,
                    // to the command line and to telemetry.
                    Diag($"EXCEPTION: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                    doc.Editor.WriteMessage($"\nLEAFLAYOUTSETTINGS error: {ex.GetType().Name}: {ex.Message}\n");
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFLAYOUTSETTINGS",
                        new Dictionary<string, string> { ["command_status"] = "Failed" });
                }
            }
        }
    }
}
