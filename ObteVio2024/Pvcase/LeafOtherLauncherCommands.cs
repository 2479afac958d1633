/*
 * Registers CAD commands that each pass a fixed web address to the shell through the shared Launch
 * helper. Launch echoes the outcome on the active document's command line and records a Succeeded
 * or Failed telemetry event under the command's name. The about command instead builds a text
 * block from the running assembly's version and the runtime version and shows it modally. Every
 * command does its work inside a telemetry command scope that is disposed when the command ends.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// CAD has no embedded web view, so every entry opens the relevant product
    /// web page in the default browser. LEAFABOUT is the one non-URL entry: it
    /// shows the version in a message box.
    /// </summary>
    public class LeafOtherLauncherCommands
    {
        /// <summary>
        /// Every launcher address is this base plus a fixed path segment, so changing it moves all
        /// pages at once.
        /// </summary>
        private const string BaseUrl = "https://solar-design.example";

        [CommandMethod("LEAFACADEMY")]
        public void LeafAcademy() =>
            Launch($"{BaseUrl}/academy", "Academy", "LEAFACADEMY");

        [CommandMethod("LEAFTUTORIAL")]
        public void LeafTutorial() =>
            Launch($"{BaseUrl}/tutorials", "Tutorial", "LEAFTUTORIAL");

        [CommandMethod("LEAFHELP")]
        public void LeafHelp() =>
            Launch($"{BaseUrl}/docs", "Help", "LEAFHELP");

        [CommandMethod("LEAFSUBMITIDEA")]
        public void LeafSubmitIdea() =>
            Launch($"{BaseUrl}/ideas", "Submit idea", "LEAFSUBMITIDEA");

        [CommandMethod("LEAFREPORTPROBLEM")]
        public void LeafReportProblem() =>
            Launch($"{BaseUrl}/report", "Report problem", "LEAFREPORTPROBLEM");

        [CommandMethod("LEAFABOUT")]
        public void LeafAbout()
        {
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFABOUT"))
            {
                // GetExecutingAssembly returns the assembly holding this class, so the version
                // shown is whatever version that build was stamped with.
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                var text = new System.Text.StringBuilder();
                text.AppendLine("QuavaVik");
                text.AppendLine($"Version {version}");
                text.AppendLine();
                text.AppendLine("© QuavaVik. PVcase-parity AutoCAD toolset.");
                // Environment.Version gives the version of the runtime the code is currently
                // running on.
                text.AppendLine($"Built against {System.Environment.Version}.");
                text.AppendLine();
                text.AppendLine("Ribbon tab: Leaf Ground Mount");
                text.AppendLine("Website: https://solar-design.example");

                // Show blocks until the box is dismissed, so the success event below is tracked
                // only after the user closes it.
                System.Windows.Forms.MessageBox.Show(
                    text.ToString(), "About QuavaVik",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                Test1.Telemetry.Telemetry.TrackEvent("LEAFABOUT", new System.Collections.Generic.Dictionary<string, string> { { "command_status", "Succeeded" } });
            }
        }

        private static void Launch(string url, string label, string eventName)
        {
            // The active document can be null, for example when no drawing is open. The
            // null-conditional writes below then skip the echo, while the browser launch and
            // telemetry still run.
            var doc = Application.DocumentManager.MdiActiveDocument;
            using (Test1.Telemetry.Telemetry.BeginCommandScope(eventName))
            {
                try
                {
                    // UseShellExecute = true makes the OS open the address with its default
                    // handler. On .NET Core and later it defaults to false, and starting an
                    // address without it throws.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true,
                    });
                    doc?.Editor.WriteMessage($"\n{label}: opened {url}");
                    Test1.Telemetry.Telemetry.TrackEvent(eventName, new System.Collections.Generic.Dictionary<string, string> { { "command_status", "Succeeded" } });
                }
                catch (System.Exception ex)
                {
                    // Any launch exception is caught and reported with its type name and message
                    // instead of reaching CAD, and telemetry marks the command Failed.
                    doc?.Editor.WriteMessage($"\n{label}: failed to open {url} - {ex.GetType().Name}: {ex.Message}");
                    Test1.Telemetry.Telemetry.TrackEvent(eventName, new System.Collections.Generic.Dictionary<string, string> { { "command_status", "Failed" } });
                }
            }
        }
    }
}
