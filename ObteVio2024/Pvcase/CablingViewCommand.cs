using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Palette;
using Test1.Telemetry;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// LEAFCABLEVIEW — opens / focuses the Cabling Studio palette. The command always
    /// resolves and opens; a staged render model (LEAF_CABLING_RENDER first) is shown
    /// when one exists, otherwise the studio opens empty.
    ///
    /// This command only selects the source and opens the palette — it owns no
    /// acquisition path.
    /// </summary>
    public class CablingViewCommand
    {
        [CommandMethod("LEAFCABLEVIEW")]
        public void LeafCableView()
        {
            var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            string path = ResolveRenderPath();
            // The path is resolved before the scope opens; a missing render model is a normal
            // case, not a failure.
            using (Telemetry.BeginCommandScope("LEAFCABLEVIEW"))
            {
                try
                {
                    // With no render model the studio opens empty instead of the command failing.
                    string status = path == null
                        ? CablingViewPaletteSet.ShowStudio(false)
                        : CablingViewPaletteSet.Show(path);
                    // The path is echoed so the user can see which staged file was picked.
                    ed?.WriteMessage("\nCabling studio: " + status +
                        (path != null ? "  (" + path + ")" : ""));
                    Telemetry.TrackEvent("LEAFCABLEVIEW", new Dictionary<string, string>
                    { { "command_status", "Succeeded" }, { "has_render_model", (path != null).ToString() } });
                }
                catch (Exception ex)
                {
                    ed?.WriteMessage("\nCabling redesign: failed to open palette - " +
                        ex.GetType().Name + ": " + ex.Message);
                    // Only the status is recorded on failure; the exception text goes to the
                    // command line only.
                    Telemetry.TrackEvent("LEAFCABLEVIEW", new Dictionary<string, string>
                    { { "command_status", "Failed" } });
                }
            }
        }
        private static string ResolveRenderPath()
        {
            // The order sets precedence: the environment variable, then the user temp folder, then
            // a fixed path. The first existing file wins.
            foreach (string candidate in new string[]
            {
                Environment.GetEnvironmentVariable("LEAF_CABLING_RENDER"),
                Path.Combine(Path.GetTempPath(), "cabling-render.json"),
                @"C:\tmp\cabling-render.json"
            })
            {
                // An unset or empty variable is skipped rather than probed as a relative path.
                if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }
    }
}
