/*
 * Opens the cabling palette from an AutoCAD command. It loads the palette from the first render
 * JSON file it finds in a fixed list of candidate paths, or opens the studio on its own when none
 * is found. The path lookup runs before the telemetry scope opens. Inside the scope, the result
 * line is written to the command line and reported as a success or failure event, together with
 * whether a render file was used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Palette;
using Test1.Telemetry;

namespace ObteVio.Pvcase
{
    public class CablingViewCommand
    {
        [CommandMethod("LEAFCABLEVIEW")]
        public void LeafCableView()
        {
            // The editor is null when no document is active; every write goes through ?. so the
            // palette still opens without one.
            Editor editor = Application.DocumentManager.MdiActiveDocument?.Editor;

            string renderPath = ResolveRenderPath();

            using (Telemetry.BeginCommandScope("LEAFCABLEVIEW"))
            {
                try
                {
                    // Without a render file the studio opens on its own.
                    string line = renderPath == null
                        ? CablingViewPaletteSet.ShowStudio(false)
                        : CablingViewPaletteSet.Show(renderPath);
                    editor?.WriteMessage(
                        "\nCabling studio: " + line
                        + (renderPath != null ? "  (" + renderPath + ")" : ""));
                    Telemetry.TrackEvent("LEAFCABLEVIEW", new Dictionary<string, string>
                    {
                        { "command_status", "Succeeded" },
                        { "has_render_model", (renderPath != null).ToString() }
                    });
                }
                catch (System.Exception ex)
                {
                    editor?.WriteMessage(
                        "\nCabling redesign: failed to open palette - "
                        + ex.GetType().Name + ": " + ex.Message);
                    Telemetry.TrackEvent("LEAFCABLEVIEW", new Dictionary<string, string>
                    {
                        { "command_status", "Failed" }
                    });
                }
            }
        }

        /// <summary>
        /// Checks the candidates in order and returns the first that is non-empty and exists on
        /// disk: the environment variable, then the user temp folder, then the fixed path. Returns
        /// null when none qualify.
        /// </summary>
        private static string ResolveRenderPath()
        {
            string[] candidates = new[]
            {
                Environment.GetEnvironmentVariable("LEAF_CABLING_RENDER"),
                Path.Combine(Path.GetTempPath(), "cabling-render.json"),
                @"C:\tmp\cabling-render.json",
            };
            foreach (string path in candidates)
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    return path;
            }
            return null;
        }
    }
}
