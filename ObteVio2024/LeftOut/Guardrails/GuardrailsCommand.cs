/*
 * Provides two AutoCAD commands for the guardrails palette. GUARDRAILS opens the palette (or docks
 * it again) and validates at once. GUARDRAILSVALIDATE validates only if the palette already
 * exists, and it is also the command that the palette's Validate button queues. Both commands
 * record themselves as the current telemetry command. Both send any exception to telemetry and to
 * the active editor instead of letting it escape.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Guardrails.UI;
using Test1.Telemetry;

namespace ObteVio.Guardrails
{
    public class GuardrailsCommand
    {
        [CommandMethod("GUARDRAILS")]
        public void ShowGuardrails()
        {
            Telemetry.CurrentCommand = "GUARDRAILS";
            try
            {
                Telemetry.TrackEvent("GUARDRAILS");
                GuardrailsPaletteSet.ShowGuardrails();
                
                // ShowGuardrails creates the palette set and its panel on first use. This check
                // only matters if that did not happen.
                if (GuardrailsPaletteSet.PanelControl != null)
                {
                    GuardrailsPaletteSet.PanelControl.RunValidation();
                }
            }
            catch (System.Exception ex)
            {
                Telemetry.TrackException(ex, "GuardrailsCommand.ShowGuardrails");
                Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                if (ed != null) ed.WriteMessage($"\n[Guardrails] Error: {ex.Message}");
            }
        }

        [CommandMethod("GUARDRAILSVALIDATE")]
        public void ValidateGuardrails()
        {
            Telemetry.CurrentCommand = "GUARDRAILSVALIDATE";
            try
            {
                Telemetry.TrackEvent("GUARDRAILSVALIDATE");
                GuardrailsPanelControl panel = GuardrailsPaletteSet.PanelControl;
                if (panel == null)
                {
                    Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                    if (ed != null) ed.WriteMessage("\n[Guardrails] Open the Guardrails palette before validating.");
                    return;
                }

                panel.RunValidation();
            }
            catch (System.Exception ex)
            {
                Telemetry.TrackException(ex, "GuardrailsCommand.ValidateGuardrails");
                Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                if (ed != null) ed.WriteMessage($"\n[Guardrails] Error: {ex.Message}");
            }
            finally
            {
                // The finally block runs on every path, including the early return and exceptions.
                // This restores the Validate button that the panel's click handler disabled. With
                // no palette, the ?. makes it a no-op.
                GuardrailsPaletteSet.PanelControl?.CompleteValidation();
            }
        }
    }
}
