/*
 * Asks the user for the inverter keep-out clearance and stores it in the application settings. The
 * stored value is first passed through InverterPointRefiner.ResolveKeepOutClearanceL to become the
 * prompt's default. The prompt result is then turned into a typed value, no value, or a cancel and
 * handed to KeepOutClearanceSetting.Decide. Decide reports whether the setting changed and which
 * message to print.
 */
using System;
using Exception = System.Exception;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.ExcelReader;
using Test1.Telemetry;

namespace ObteVio.Commands
{
    /// <summary>
    /// LEAFKEEPOUTCLEARANCE — prompt the inverter keep-out clearance, in module
    /// lengths (0 to 8), with the current setting as the shown default, and persist
    /// the decided value.
    /// </summary>
    public class KeepOutClearanceCommand
    {
        [CommandMethod("LEAFKEEPOUTCLEARANCE")]
        public void LeafKeepOutClearance()
        {
            using var _scope = Telemetry.BeginCommandScope("LEAFKEEPOUTCLEARANCE");

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            // Used as the shown default when resolving the stored setting throws.
            double current = 1.0;
            try { current = InverterPointRefiner.ResolveKeepOutClearanceL(ObteVio.Properties.Settings.Default.InverterKeepOutClearanceL); }
            catch (Exception) { }

            var pdo = new PromptDoubleOptions(
                $"\nInverter keep-out clearance in module lengths (0 to 8) <{current:0.##}>: ")
            {
                DefaultValue = current,
                UseDefaultValue = false,
                AllowNone = true, AllowNegative = false, AllowZero = true
            };
            var pr = ed.GetDouble(pdo);

            // OK passes the typed value. None (Enter, allowed by AllowNone) passes null without
            // cancelling. Any other status counts as a cancel.
            var d = KeepOutClearanceSetting.Decide(current,
                pr.Status == PromptStatus.OK ? pr.Value : null,
                cancelled: pr.Status != PromptStatus.OK && pr.Status != PromptStatus.None);

            if (d.Changed)
            {
                ObteVio.Properties.Settings.Default.InverterKeepOutClearanceL = d.Value;
                ObteVio.Properties.Settings.Default.Save();
            }
            ed.WriteMessage(d.Message);
        }
    }
}
