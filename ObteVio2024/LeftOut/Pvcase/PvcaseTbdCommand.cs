using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// Generic placeholder for every PVcase-mirror ribbon button whose real implementation hasn't
    /// shipped yet.
    ///
    /// The label recorded through <see cref="PvcaseRibbon.ConsumePendingTbdLabel"/> lets the
    /// message identify which PVcase intent the user clicked on.
    /// </summary>
    public class PvcaseTbdCommand
    {
        [CommandMethod("LEAFTBD")]
        public void LeafTbd()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            var ed = doc.Editor;
            // The scope is disposed when the method returns, so it covers the message and the
            // event below.
            using var tbdScope = Telemetry.BeginCommandScope("LEAFTBD");
            var label = PvcaseRibbon.ConsumePendingTbdLabel();
            // A null or empty label means LEAFTBD was started without going through a ribbon TBD
            // button.
            if (string.IsNullOrEmpty(label))
            {
                label = "(button label not recorded)";
            }
            ed.WriteMessage("\n[LEAFTBD] Mirrors PVcase " + label + ". Implementation pending - see .planning/PVCASE_UI_SHELL_INVENTORY.md for the build order.\n");
            Telemetry.TrackEvent("LEAFTBD", new System.Collections.Generic.Dictionary<string, string>
            {
                { "command_status", "Succeeded" },
                { "tbd_label", label }
            });
        }
    }
}
