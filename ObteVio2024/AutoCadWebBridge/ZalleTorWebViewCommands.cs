/*
 * Registers the AutoCAD ZALLETOR command, which opens the ZalleTor web view palette within a
 * telemetry command scope and then records that the palette opened.
 */
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;

namespace ObteVio.AutoCadWebBridge
{
    public sealed class ZalleTorWebViewCommands
    {
        [CommandMethod(
            "ZALLETOR",
            CommandFlags.Session)]
        public void ShowPlatform()
        {
            using (Telemetry.BeginCommandScope("ZALLETOR"))
            {
                ZalleTorWebViewPalette.ShowPlatform();
                // Runs only after ShowPlatform returns, so if opening the palette throws, no event
                // is recorded.
                Telemetry.TrackEvent("ZALLETOR", new System.Collections.Generic.Dictionary<string, string>
                {
                    { "command_status", "palette_opened" }
                });
            }
        }
    }
}
