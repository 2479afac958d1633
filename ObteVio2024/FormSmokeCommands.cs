/*
 * Registers AutoCAD commands that each open one dialog modally, so a form can be checked on its
 * own. Every command goes through ShowSmokeDialog, which wraps the dialog in a telemetry scope and
 * records a success or failure event.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio
{
    public class FormSmokeCommands
    {
        [CommandMethod("LEAFSMOKEZONEHEIGHT")]
        public void LeafSmokeZoneHeight()
        {
            ShowSmokeDialog("LEAFSMOKEZONEHEIGHT", () => new ZoneHeightForm());
        }

        [CommandMethod("LEAFSMOKEHOMERUNOPTIONS")]
        public void LeafSmokeHomerunOptions()
        {
            ShowSmokeDialog("LEAFSMOKEHOMERUNOPTIONS", () => new StringHomeRunOptionsForm());
        }

        [CommandMethod("LEAFSMOKESTRINGSIZERPOPUP")]
        public void LeafSmokeStringSizerPopup()
        {
            ShowSmokeDialog("LEAFSMOKESTRINGSIZERPOPUP", () => new StringSizerPopupForm());
        }

        [CommandMethod("LEAFSMOKEDEVTOOLS")]
        public void LeafSmokeDevTools()
        {
            ShowSmokeDialog("LEAFSMOKEDEVTOOLS", () => new DevToolsForm());
        }

        [CommandMethod("LEAFSMOKEDEEPSEARCHSTATUS")]
        public void LeafSmokeDeepSearchStatus()
        {
            ShowSmokeDialog("LEAFSMOKEDEEPSEARCHSTATUS", () => new DeepSearchStatusForm());
        }

        /// <summary>
        /// createForm runs inside the try, so a failing form constructor is reported like a failing
        /// dialog. The form is disposed once the modal dialog closes. A success event is sent only
        /// when showing and closing complete without an exception.
        /// </summary>
        private static void ShowSmokeDialog(string commandName, Func<Form> createForm)
        {
            using (Telemetry.BeginCommandScope(commandName))
            {
                try
                {
                    using (var frm = createForm())
                    {
                        AcadApp.ShowModalDialog(frm);
                    }
                    Telemetry.TrackEvent(commandName, new System.Collections.Generic.Dictionary<string, string> { { "command_status", "Succeeded" } });
                }
                catch (Exception ex)
                {
                    // With no active document the command-line message is skipped, but the failure
                    // event and exception are still recorded.
                    Editor? ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                    ed?.WriteMessage("\n" + commandName + " failed: " + ex.GetType().Name + ": " + ex.Message + "\n");
                    Telemetry.TrackEvent(commandName, new System.Collections.Generic.Dictionary<string, string> { { "command_status", "Failed" } });
                    Telemetry.TrackException(ex, "FormSmokeCommands." + commandName);
                }
            }
        }
    }
}
