using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Palette;
using Test1.Telemetry;

namespace ObteVio.Aldalin
{
    /// <summary>
    /// Opens the cabling redesign studio (palette). The studio works even with no site loaded: it shows a
    /// "Select a site" card and only activates once a site is present. If a cached render model is found we
    /// pass its path so the site is recognized and any persisted draft opens.
    /// </summary>
    public class CablingViewCommand
    {
        [CommandMethod("LEAFCABLEVIEW")]
        public void LeafCableView()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            string renderPath = ResolveRenderPath();  // null if no model cached/available

            using (TelemetryScope telemetryScope = Telemetry.BeginCommandScope("LEAFCABLEVIEW"))
            {
                try
                {
                    // Both branches return a status string that is echoed to the command line, so
                    // the no-site path still reports a result.
                    string state = renderPath == null
                        ? CablingViewPaletteSet.ShowStudio()      // shell + "Select a site" card
                        : CablingViewPaletteSet.Show(renderPath); // hydrate immediately
                    ed?.WriteMessage($"\nCabling studio: {state}" + (renderPath != null ? $"  ({renderPath})" : ""));
                    Telemetry.TrackEvent("LEAFCABLEVIEW", new Dictionary<string, string>
                    {
                        { "command_status", "Succeeded" },
                        { "has_render_model", (renderPath != null).ToString() }
                    });
                }
                catch (System.Exception e)
                {
                    // Failures are written to the editor and tracked rather than rethrown, so a
                    // palette error never escapes the command.
                    ed?.WriteMessage($"\nCabling redesign: failed to open palette - {e.GetType().Name}: {e.Message}");
                    Telemetry.TrackEvent("LEAFCABLEVIEW", new Dictionary<string, string>
                    {
                        { "command_status", "Failed" }
                    });
                }
            }
        }

        /// Resolve a render-model JSON to feed the studio. Probes the environment override, the user temp
        /// folder and a fixed fallback path. Returns null when nothing cached (the studio then shows the
        /// no-site message).
        private static string ResolveRenderPath()
        {
            // Probe order sets priority: the environment override wins over the temp-folder cache,
            // which wins over the fixed path; the first existing file is used.
            foreach (string?c in new[]
            {
                Environment.GetEnvironmentVariable("LEAF_CABLING_RENDER"),
                Path.Combine(Path.GetTempPath(), "cabling-render.json"),
                @"C:\tmp\cabling-render.json",
            })
            {
                // An unset variable yields null and is skipped here, so only real existing files
                // are returned.
                if (!string.IsNullOrEmpty(c) && File.Exists(c)) return c;
            }
            return null;
        }
    }
}
