/*
 * Prompts for the solar tracker module and stores its size, gaps, nameplate power and torque tube
 * geometry in the drawing's custom properties. GetActiveModule turns those stored properties back
 * into a TrackerModuleSpec, with fallback values and no prompting. LeafModuleCommand loads the
 * default property set and offers three library modules or manual entry through PromptManualDims.
 * It then asks for rail overhang, tube height, two corridor gaps, power and tube radius, each
 * defaulting to the stored value when that is positive. No property is assigned until every prompt
 * has been answered, so cancelling at any prompt leaves the stored spec unchanged.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// Holds no instance state; each run of the command reads and writes the active document's
    /// property set afresh.
    /// </summary>
    public class ModuleCommand
    {
        // -----------------------------------------------------------------------
        // Read active tracker module from drawing properties
        // -----------------------------------------------------------------------
        public static TrackerModuleSpec GetActiveModule(DrawingPropertiesJson props)
        {
            // A null property set is rejected up front instead of silently producing an
            // all-default spec.
            if (props == null)
                throw new ArgumentNullException(nameof(props));
            // Each field falls back when its stored value is out of range. The two module
            // dimensions and the tube radius must be strictly positive, so a stored 0 yields 1.0,
            // 2.10 or 0.08 m. The gaps, overhang and power accept 0 and replace only negatives: a
            // gap of -1 becomes 0.02 m, but a gap of 0 stays 0.
            return new TrackerModuleSpec
            {
                AlongAxisM      = props.TrackerModuleAlongAxisM > 0 ? props.TrackerModuleAlongAxisM : 1.0,
                CrossAxisM      = props.TrackerModuleCrossAxisM > 0 ? props.TrackerModuleCrossAxisM : 2.10,
                GapM            = props.TrackerModuleGapM >= 0       ? props.TrackerModuleGapM       : 0.02,
                RailOverhangM   = props.TrackerRailOverhangM >= 0    ? props.TrackerRailOverhangM    : 0.0,
                CorridorGapM    = props.TrackerCorridorGapM >= 0     ? props.TrackerCorridorGapM     : 0.0,
                SecondaryCorridorGapM = props.TrackerSecondaryCorridorGapM >= 0 ? props.TrackerSecondaryCorridorGapM : 0.0,
                PmaxW                 = props.TrackerModulePmaxW >= 0           ? props.TrackerModulePmaxW           : 0.0,
                TorqueTubeRadiusM     = props.TrackerTorqueTubeRadiusM > 0      ? props.TrackerTorqueTubeRadiusM     : 0.08,
            };
        }

        // -----------------------------------------------------------------------
        // LEAFMODULE — set active tracker module dimensions
        //
        // Sets the module used by LEAFTRACK and LEAFSAT.
        // Provides common library entries and manual entry.
        // Stores the spec in drawing custom properties for all future runs.
        // -----------------------------------------------------------------------
        [CommandMethod("LEAFMODULE")]
        public void LeafModuleCommand()
        {
            // Prompts and messages all go to the active document's editor.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db  = doc.Database;
            var ed  = doc.Editor;

            // The using declaration disposes the scope on every exit, including the early returns
            // on cancel. Outcomes are told apart only by the Succeeded and Failed events sent
            // below, and a cancel sends neither.
            using var cmdScope = Test1.Telemetry.Telemetry.BeginCommandScope("LEAFMODULE");

            try
            {
                // Default is the property set edited at the end of the command, and Save is called
                // on this same manager to persist it.
                var propsMgr = new DrawingProperties();
                var props    = propsMgr.Default;

                ed.WriteMessage("\n--- LEAFMODULE - Set Active Tracker Module ---");
                // Shows the stored values before any change: dimensions in metres to three places
                // and the gap in millimetres, so 0.02 m prints as 20 mm.
                ed.WriteMessage(
                    $"\nCurrent: {props.TrackerModuleCrossAxisM:F3} m × {props.TrackerModuleAlongAxisM:F3} m " +
                    $"(cross × along axis), gap {props.TrackerModuleGapM*1000:F0} mm");

                // --- Library selection ---
                ed.WriteMessage("\n\nCommon modules (portrait, standard 60/72/96-cell):");
                ed.WriteMessage("\n  [1] Generic 400 W  - 1.000 × 2.100 m");
                ed.WriteMessage("\n  [2] Generic 540 W  - 1.134 × 2.278 m");
                ed.WriteMessage("\n  [3] Generic 665 W  - 1.303 × 2.384 m");
                ed.WriteMessage("\n  [M] Enter manually");

                var kwOpts = new PromptKeywordOptions("\nSelect module [1/2/3/Manual] <1>: ");
                kwOpts.Keywords.Add("1");
                kwOpts.Keywords.Add("2");
                kwOpts.Keywords.Add("3");
                kwOpts.Keywords.Add("Manual");
                // With AllowNone, pressing Enter returns status None instead of prompting again,
                // and that status is mapped to library entry 1 below.
                kwOpts.AllowNone = true;

                var kwResult = ed.GetKeywords(kwOpts);
                // Cancelling here ends the command before anything is changed or saved.
                if (kwResult.Status == PromptStatus.Cancel) return;

                // The 20 mm gap applies to every library entry, and only the manual path can
                // change it. alongM and crossM are assigned in every branch of the switch.
                double alongM, crossM, gapM = 0.020;
                // pmaxW stays 0 on the manual path, which later makes the power prompt fall back
                // to the stored rating or to 550 Wp.
                double pmaxW = 0.0; // Wp — library value; 0 = manual entry

                // Enter is mapped to "1". Manual is the only other keyword registered, and it
                // takes the default branch.
                string kw = kwResult.Status == PromptStatus.None ? "1" : kwResult.StringResult;
                switch (kw)
                {
                    case "1": alongM = 1.000;  crossM = 2.100;  pmaxW = 400.0; break;
                    case "2": alongM = 1.134;  crossM = 2.278;  pmaxW = 540.0; break;
                    case "3": alongM = 1.303;  crossM = 2.384;  pmaxW = 665.0; break;
                    default:  // Manual
                        // A cancel inside the manual prompts returns false and ends the command
                        // with nothing saved.
                        if (!PromptManualDims(ed, out alongM, out crossM, out gapM)) return;
                        break;
                }

                // --- Rail overhang at each end of the torque tube ---
                double overhang = props.TrackerRailOverhangM > 0 ? props.TrackerRailOverhangM : 0.05;
                // The offered default is the stored overhang only when it is strictly positive, so
                // a stored 0 is offered as 0.05 m. Zero is still accepted as an answer.
                var overhangOpts = new PromptDoubleOptions(
                    $"\nRail overhang at each end of torque tube (m) <{overhang:F3}>: "
                ) { DefaultValue = overhang };
                overhangOpts.AllowNone     = true;
                overhangOpts.AllowNegative = false;
                overhangOpts.AllowZero     = true;

                var overhangResult = ed.GetDouble(overhangOpts);
                if (overhangResult.Status == PromptStatus.Cancel) return;
                // Enter accepts the shown default, and every numeric prompt that follows uses the
                // same rule for status None.
                double railOverhangM = overhangResult.Status == PromptStatus.None
                    ? overhangOpts.DefaultValue : overhangResult.Value;

                // --- Torque tube height ---
                double tubeH = props.TorqueTubeHeightM > 0 ? props.TorqueTubeHeightM : 1.5;
                var tubeHeightOpts = new PromptDoubleOptions(
                    $"\nTorque tube centreline height above ground (m) <{tubeH:F2}>: "
                ) { DefaultValue = tubeH };
                tubeHeightOpts.AllowNone     = true;
                tubeHeightOpts.AllowNegative = false;
                // Zero is refused for tube height, unlike the overhang. Since the default offered
                // is also positive, the height stored by this command is always greater than 0.
                tubeHeightOpts.AllowZero     = false;

                var tubeHeightResult = ed.GetDouble(tubeHeightOpts);
                if (tubeHeightResult.Status == PromptStatus.Cancel) return;
                double torqueTubeHeightM = tubeHeightResult.Status == PromptStatus.None
                    ? tubeHeightOpts.DefaultValue : tubeHeightResult.Value;

                // --- Corridor gap (motor-drive passthrough) ---
                double corridorDefault = props.TrackerCorridorGapM > 0 ? props.TrackerCorridorGapM : 0.0;
                // A corridor gap of 0 means no corridor and is reported as "none" in the summary.
                // A stored value of 0 or less is offered as 0.
                var corridorOpts = new PromptDoubleOptions(
                    $"\nMotor-drive corridor gap at table midpoint (m, 0=none) <{corridorDefault:F2}>: "
                ) { DefaultValue = corridorDefault };
                corridorOpts.AllowNone     = true;
                corridorOpts.AllowNegative = false;
                corridorOpts.AllowZero     = true;

                var corridorResult = ed.GetDouble(corridorOpts);
                if (corridorResult.Status == PromptStatus.Cancel) return;
                double corridorGapM = corridorResult.Status == PromptStatus.None
                    ? corridorOpts.DefaultValue : corridorResult.Value;

                // The secondary corridor follows the same rules as the motor-drive corridor, with
                // 0 meaning none.
                double secondaryCorridorDefault = props.TrackerSecondaryCorridorGapM > 0 ? props.TrackerSecondaryCorridorGapM : 0.0;
                var secondaryCorridorOpts = new PromptDoubleOptions(
                    $"\nSecondary equipment corridor gap (m, 0=none) <{secondaryCorridorDefault:F2}>: "
                ) { DefaultValue = secondaryCorridorDefault };
                secondaryCorridorOpts.AllowNone     = true;
                secondaryCorridorOpts.AllowNegative = false;
                secondaryCorridorOpts.AllowZero     = true;

                var secondaryCorridorResult = ed.GetDouble(secondaryCorridorOpts);
                if (secondaryCorridorResult.Status == PromptStatus.Cancel) return;
                double secondaryCorridorGapM = secondaryCorridorResult.Status == PromptStatus.None
                    ? secondaryCorridorOpts.DefaultValue : secondaryCorridorResult.Value;

                // --- Module power (Wp) — nameplate rating ---
                double pmaxDefault = pmaxW > 0 ? pmaxW : (props.TrackerModulePmaxW > 0 ? props.TrackerModulePmaxW : 550.0);
                // The power default comes first from the chosen library entry, then from the
                // stored rating, then 550 Wp. For example, choosing [2] offers 540 even if 665 was
                // stored, and Manual with no stored rating offers 550.
                var pmaxOpts = new PromptDoubleOptions(
                    $"\nModule nameplate power (Wp) <{pmaxDefault:F0}>: "
                ) { DefaultValue = pmaxDefault };
                pmaxOpts.AllowNone     = true;
                pmaxOpts.AllowNegative = false;
                pmaxOpts.AllowZero     = false;

                var pmaxResult = ed.GetDouble(pmaxOpts);
                if (pmaxResult.Status == PromptStatus.Cancel) return;
                double modulePmaxW = pmaxResult.Status == PromptStatus.None
                    ? pmaxOpts.DefaultValue : pmaxResult.Value;

                // --- Torque tube outer radius ---
                double tubeRadDefault = props.TrackerTorqueTubeRadiusM > 0
                    ? props.TrackerTorqueTubeRadiusM : 0.08;
                // A stored radius of 0 or less is offered as 0.08 m, the same fallback
                // GetActiveModule uses.
                var tubeRadOpts = new PromptDoubleOptions(
                    $"\nTorque tube outer radius (m) <{tubeRadDefault:F3}>: "
                ) { DefaultValue = tubeRadDefault };
                tubeRadOpts.AllowNone     = true;
                tubeRadOpts.AllowNegative = false;
                tubeRadOpts.AllowZero     = false;

                var tubeRadResult = ed.GetDouble(tubeRadOpts);
                if (tubeRadResult.Status == PromptStatus.Cancel) return;
                double tubeRadiusM = tubeRadResult.Status == PromptStatus.None
                    ? tubeRadOpts.DefaultValue : tubeRadResult.Value;

                // Echoes the values about to be stored, with gap, overhang and tube radius
                // converted to millimetres; a radius of 0.08 m prints as 80 mm.
                ed.WriteMessage($"\nSetting active module: along={alongM:F3} m, cross={crossM:F3} m, gap={gapM*1000:F0} mm");
                ed.WriteMessage($"\n  Rail overhang: {railOverhangM*1000:F0} mm each end  |  Torque tube height: {torqueTubeHeightM:F2} m");
                string corridorNote = corridorGapM > 0 ? $"{corridorGapM:F2} m" : "none";
                ed.WriteMessage($"\n  Corridor gap: " + corridorNote);
                string secondaryCorridorNote = secondaryCorridorGapM > 0 ? $"{secondaryCorridorGapM:F2} m" : "none";
                ed.WriteMessage($"\n  Secondary corridor gap: " + secondaryCorridorNote);
                ed.WriteMessage($"\n  Power: {modulePmaxW:F0} Wp  |  Tube radius: {tubeRadiusM*1000:F0} mm");
                // The pitch is only shown, never stored: the cross-axis size divided by the fixed
                // GCR of 0.40. For example, 2.100 m gives 5.25 m.
                ed.WriteMessage($"\n  At GCR=0.40: pitch = {crossM / 0.40:F2} m");

                // Store in drawing properties
                props.TrackerModuleAlongAxisM = alongM;
                // All nine properties are assigned together only after every prompt has succeeded,
                // so a partly entered spec is never saved.
                props.TrackerModuleCrossAxisM = crossM;
                props.TrackerModuleGapM       = gapM;
                props.TrackerRailOverhangM    = railOverhangM;
                props.TorqueTubeHeightM       = torqueTubeHeightM;
                props.TrackerCorridorGapM     = corridorGapM;
                props.TrackerSecondaryCorridorGapM = secondaryCorridorGapM;
                props.TrackerModulePmaxW      = modulePmaxW;
                props.TrackerTorqueTubeRadiusM= tubeRadiusM;

                // Save persists the edited Default set into the drawing. If it throws, the catch
                // below reports the error and records Failed instead of Succeeded.
                propsMgr.Save();

                ed.WriteMessage("\nLEAFMODULE: module saved to drawing. LEAFTRACK and LEAFSAT will use these dimensions.");

                Test1.Telemetry.Telemetry.TrackEvent("LEAFMODULE", new Dictionary<string, string>
                {
                    { "command_status", "Succeeded" },
                });
            }
            catch (System.Exception ex)
            {
                // Any exception from the prompts, Save or the messages is reported on the command
                // line and not passed on to AutoCAD.
                ed.WriteMessage("\nLEAFMODULE error: " + ex.Message);
                Test1.Telemetry.Telemetry.TrackEvent("LEAFMODULE", new Dictionary<string, string>
                {
                    { "command_status", "Failed" },
                });
            }
        }

        // -----------------------------------------------------------------------
        // PromptManualDims — ask user to type axis dimensions and gap directly
        // -----------------------------------------------------------------------
        private static bool PromptManualDims(Autodesk.AutoCAD.EditorInput.Editor ed,
            out double alongM, out double crossM, out double gapM)
        {
            // The out parameters get these values before the first prompt because C# requires
            // every out value to be assigned on all paths. The early false returns therefore still
            // carry them.
            alongM = 1.0;
            crossM = 2.10;
            gapM   = 0.020;

            // The cross-axis size is asked first. The prompt refuses zero and negatives, and its
            // default is positive, so both dimensions come back greater than 0.
            var crossOpts = new PromptDoubleOptions("\nModule cross-axis dimension (shade band, metres) <2.1>: ")
                { DefaultValue = 2.10 };
            crossOpts.AllowNone     = true;
            crossOpts.AllowNegative = false;
            crossOpts.AllowZero     = false;
            var crossResult = ed.GetDouble(crossOpts);
            if (crossResult.Status == PromptStatus.Cancel) return false;
            crossM = crossResult.Status == PromptStatus.None ? crossOpts.DefaultValue : crossResult.Value;

            var alongOpts = new PromptDoubleOptions("\nModule along-axis dimension (metres) <1.0>: ")
                { DefaultValue = 1.0 };
            alongOpts.AllowNone     = true;
            alongOpts.AllowNegative = false;
            alongOpts.AllowZero     = false;
            var alongResult = ed.GetDouble(alongOpts);
            if (alongResult.Status == PromptStatus.Cancel) return false;
            alongM = alongResult.Status == PromptStatus.None ? alongOpts.DefaultValue : alongResult.Value;

            // The gap is typed in millimetres, unlike the two dimensions, and zero is allowed.
            var gapOpts = new PromptDoubleOptions("\nInter-module gap (mm) <20>: ")
                { DefaultValue = 20.0 };
            gapOpts.AllowNone     = true;
            gapOpts.AllowNegative = false;
            gapOpts.AllowZero     = true;
            var gapResult = ed.GetDouble(gapOpts);
            if (gapResult.Status == PromptStatus.Cancel) return false;
            double gap_mm = gapResult.Status == PromptStatus.None ? gapOpts.DefaultValue : gapResult.Value;
            // Converts to metres for storage, so the default 20 mm becomes 0.020 m.
            gapM = gap_mm / 1000.0;
            return true;
        }
    }
}
