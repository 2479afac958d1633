/*
 * Provides two command-line commands for the Guardrails palette, one that opens or focuses it and
 * one that re-runs validation, and both call RunValidation on the same panel reached through
 * GuardrailsPaletteSet.PanelControl. Each command records its name in Telemetry.CurrentCommand
 * before anything can fail. Any exception is reported to telemetry and echoed on the active editor
 * instead of being rethrown.
 */
using System;
using Exception = System.Exception;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;
using ObteVio.Guardrails.UI;

namespace ObteVio.Guardrails
{
    /// <summary>
    /// AutoCAD commands for the Design Guardrails palette.
    /// </summary>
    public class GuardrailsCommand
    {
        /// <summary>
        /// Open or focus the Design Guardrails palette.
        /// </summary>
        [CommandMethod("GUARDRAILS")]
        public void ShowGuardrails()
        {
            Telemetry.CurrentCommand = "GUARDRAILS";
            try
            {
                Telemetry.TrackEvent("GUARDRAILS");
                // Showing the palette creates the single palette set on first use, so PanelControl
                // is non-null for the validation call that follows.
                GuardrailsPaletteSet.ShowGuardrails();

                // Opening or focusing the palette always re-validates current state
                // automatically.
                GuardrailsPaletteSet.PanelControl?.RunValidation();
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex, "GuardrailsCommand.ShowGuardrails");
                // With no active document the editor is null, and the error message is dropped
                // while the telemetry record is kept.
                Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\n[Guardrails] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Manually validate design against guardrails rules.
        /// </summary>
        [CommandMethod("GUARDRAILSVALIDATE")]
        public void ValidateGuardrails()
        {
            Telemetry.CurrentCommand = "GUARDRAILSVALIDATE";
            try
            {
                Telemetry.TrackEvent("GUARDRAILSVALIDATE");

                GuardrailsPanelControl panel = GuardrailsPaletteSet.PanelControl;
                // This command does not open the palette itself; without a panel it only prints a
                // hint and returns.
                if (panel == null)
                {
                    Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                    ed?.WriteMessage("\n[Guardrails] Open the Guardrails palette before validating.");
                    return;
                }

                // The finally block below still runs after the early return, but then PanelControl
                // is null and the completion call is skipped.
                panel.RunValidation();
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex, "GuardrailsCommand.ValidateGuardrails");
                Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\n[Guardrails] Error: {ex.Message}");
            }
            finally
            {
                // Complete validation even if RunValidation threw.
                GuardrailsPaletteSet.PanelControl?.CompleteValidation();
            }
        }
    }
}
