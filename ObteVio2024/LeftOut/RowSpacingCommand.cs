/*
 * Implements the LEAFSPACING command, which prompts for site latitude, frame length, frame tilt
 * and a no-shade window, and passes them to RowSpacingCalculator.ComputeMinimumPitch with a design
 * day chosen by hemisphere. The defaults come from the drawing where possible: latitude from
 * ShadeCommand.TryReadLatLon and frame length from the stored module cross-axis size. On success
 * the minimum pitch is saved into DrawingProperties and printed, followed by a table of pitches
 * for fixed GCRs from PitchFromGcr, marked against that minimum. Cancelling any prompt returns
 * without output or a telemetry event, while failures and success each log one event.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;

namespace ObteVio
{
    public class RowSpacingCommand
    {
        [CommandMethod("LEAFSPACING")]
        public void LeafSpacingCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            // The scope is disposed when the method exits, including on every early return below.
            using var scope = Telemetry.BeginCommandScope("LEAFSPACING");

            try
            {
                // ── Step 1: Fetch latitude ────────────────────────────────────────────
                double lat = 35.0; // fallback default
                double lon = 0.0;
                // The bool result is not checked. Instead, the prompt below treats any latitude
                // other than the 35.0 fallback as read from the drawing.
                ShadeCommand.TryReadLatLon(doc.Database, ref lat, ref lon);

                // A site that really sits at 35.0° is shown with the plain label, because the two
                // cases cannot be told apart.
                var latOptions = new PromptDoubleOptions(
                    lat != 35.0
                        ? $"\nSite latitude (degrees, +N/-S) [from LEAFTOPO] <{lat:F4}>: "
                        : $"\nSite latitude (degrees, +N/-S) <{lat:F1}>: ")
                {
                    DefaultValue = lat,
                    AllowNone = true,
                    AllowNegative = true
                };
                var latResult = ed.GetDouble(latOptions);
                if (latResult.Status == PromptStatus.Cancel) return;
                // Pressing Enter gives None and takes the default. Only Cancel stops the command,
                // and every other status uses latResult.Value.
                lat = latResult.Status == PromptStatus.None ? latOptions.DefaultValue : latResult.Value;

                // Clamp latitude to valid range
                lat = Math.Max(-89.9, Math.Min(89.9, lat));

                // ── Step 2: Panel frame length ───────────────────────────────────────
                double alongAxis = 2.00;
                // A configured value is taken only when it lies strictly between 0.1 and 10.0 m,
                // e.g. 2.1 is used but 12 keeps 2.00. Any exception while reading also keeps 2.00.
                try
                {
                    double configured = new DrawingProperties().Default.TrackerModuleCrossAxisM;
                    if (configured > 0.1 && configured < 10.0) alongAxis = configured;
                }
                catch { }

                // Disallowing zero and negatives means the frame length always passes the
                // calculator's > 0 check.
                var frameLengthOptions = new PromptDoubleOptions(
                    $"\nFrame length in slope direction (m) <{alongAxis:F2}>: ")
                {
                    DefaultValue = alongAxis,
                    AllowNone = true,
                    AllowNegative = false,
                    AllowZero = false
                };
                var frameLengthResult = ed.GetDouble(frameLengthOptions);
                if (frameLengthResult.Status == PromptStatus.Cancel) return;
                double frameLength = frameLengthResult.Status == PromptStatus.None
                    ? frameLengthOptions.DefaultValue : frameLengthResult.Value;

                // ── Step 3: Panel frame tilt ─────────────────────────────────────────
                var tiltOptions = new PromptDoubleOptions(
                    "\nFrame tilt angle from horizontal (degrees) <20.0>: ")
                {
                    DefaultValue = 20.0,
                    AllowNone = true,
                    AllowNegative = false,
                    AllowZero = true
                };
                var tiltResult = ed.GetDouble(tiltOptions);
                if (tiltResult.Status == PromptStatus.Cancel) return;
                double tiltDeg = tiltResult.Status == PromptStatus.None
                    ? tiltOptions.DefaultValue : tiltResult.Value;
                // The prompt already rejects negatives. Capping at 89.9 keeps the tilt inside the
                // calculator's [0, 90) range, which would otherwise throw.
                tiltDeg = Math.Min(tiltDeg, 89.9);

                // ── Step 4: Zero-shade window ────────────────────────────────────────
                var noStartOptions = new PromptDoubleOptions(
                    "\nNo-shade window start (solar hour, e.g. 9.0 for 9:00 AM) <9.0>: ")
                {
                    DefaultValue = 9.0,
                    AllowNone = true,
                    AllowNegative = false
                };
                // Only negatives are rejected, so hours above 24 reach the calculator unchanged.
                var noStartResult = ed.GetDouble(noStartOptions);
                if (noStartResult.Status == PromptStatus.Cancel) return;
                double noStart = noStartResult.Status == PromptStatus.None
                    ? noStartOptions.DefaultValue : noStartResult.Value;

                var noEndOptions = new PromptDoubleOptions(
                    "\nNo-shade window end (solar hour, e.g. 15.0 for 3:00 PM) <15.0>: ")
                {
                    DefaultValue = 15.0,
                    AllowNone = true,
                    AllowNegative = false
                };
                var noEndResult = ed.GetDouble(noEndOptions);
                if (noEndResult.Status == PromptStatus.Cancel) return;
                double noEnd = noEndResult.Status == PromptStatus.None
                    ? noEndOptions.DefaultValue : noEndResult.Value;

                // This check repeats the calculator's own start < end check, so the user gets a
                // message here instead of an ArgumentException.
                if (noStart >= noEnd)
                {
                    ed.WriteMessage("\nNo-shade start hour must be before end hour.");
                    return;
                }

                // ── Step 5: Determine design day ────────────────────────────────────
                // Design day: winter solstice (Dec 21) for northern hemisphere,
                // (Jun 21) for southern hemisphere.
                int designDay = lat >= 0.0 ? 355 : 172;

                // ── Step 6: Compute minimum pitch ────────────────────────────────────
                var result = RowSpacingCalculator.ComputeMinimumPitch(
                    lat, tiltDeg, frameLength, designDay, noStart, noEnd);

                // Null means the sun is at or below the horizon at one of the window boundaries on
                // the design day, for instance at a latitude near enough the pole that the
                // design-day sun is down at the start hour.
                if (result == null)
                {
                    ed.WriteMessage(
                        $"\nSun is below the horizon at no-shade window boundaries " +
                        $"on design day (day {designDay}) at latitude {lat:F1}°. " +
                        $"\nRow spacing cannot be determined from shading constraints - check your inputs.");
                    // This failure is logged as an event, not thrown, so the catch block does not
                    // log it a second time.
                    Telemetry.TrackEvent("LEAFSPACING", new System.Collections.Generic.Dictionary<string, string> { ["command_status"] = "Failed" });
                    return;
                }

                // ── Step 7: Write results ─────────────────────────────────────────────
                // Store the minimum pitch in the drawing properties
                try
                {
                    // Errors while saving are swallowed, so the results are still printed even if
                    // the drawing keeps its old value.
                    var drawing = new DrawingProperties();
                    drawing.Default.LeafSpacingMinPitchM = result.MinPitchM;
                    drawing.Save();
                }
                catch { }

                ed.WriteMessage("\nLEAFSPACING - Optimal Row Spacing Results:");
                ed.WriteMessage($"\n  Site latitude       : {lat:F1}°");
                ed.WriteMessage($"\n  Frame tilt          : {tiltDeg:F1}°");
                ed.WriteMessage($"\n  Frame length        : {frameLength:F2} m");
                ed.WriteMessage($"\n  Frame footprint     : {result.FrameFootprintM:F3} m");
                // The date label follows the same latitude sign test as designDay, so day 355
                // always prints Dec 21 and day 172 prints Jun 21.
                ed.WriteMessage($"\n  Design day          : day {designDay}" +
                    " (" + (lat >= 0 ? "Dec 21" : "Jun 21") + ", winter solstice)");
                ed.WriteMessage($"\n  No-shade window     : {noStart:F1}h to {noEnd:F1}h solar time");
                // The hour angle is (hour − 12) × 15, so a 9.0 boundary prints −45.0° and a 15.0
                // boundary prints 45.0°.
                ed.WriteMessage($"\n  Design hour angle   : {result.WorstCaseHourAngleDeg:F1}°");
                ed.WriteMessage($"\n  Solar elevation     : {result.WorstCaseSolarElevationDeg:F1}°");
                ed.WriteMessage($"\n  Shadow behind row   : {result.ShadowLengthBehindM:F3} m");
                ed.WriteMessage( "\n  ─────────────────────────────────────────");
                ed.WriteMessage($"\n  Minimum pitch       : {result.MinPitchM:F3} m");
                ed.WriteMessage($"\n  GCR at min pitch    : {result.GCR:F3}  ({result.GCR * 100:F1}%)");
                ed.WriteMessage("\n");

                // ── Step 8: Show pitch at common GCRs as context ─────────────────────
                ed.WriteMessage("\n  --- Row spacing at common GCRs ---");
                foreach (double gcr in new[] { 0.25, 0.30, 0.33, 0.35, 0.40, 0.45 })
                {
                    // pitch = length × cos(tilt) / gcr. For example, a 2.00 m frame at 20° has a
                    // 1.879 m footprint, which gives 4.70 m at GCR 0.40.
                    double pitch = RowSpacingCalculator.PitchFromGcr(frameLength, tiltDeg, gcr);
                    // A higher GCR gives a smaller pitch, so rows at or above the minimum-pitch
                    // GCR get the mark. The 0.01 m margin also marks pitches up to 1 cm longer
                    // than the minimum.
                    string mark = pitch < result.MinPitchM + 0.01 ? " ← shading occurs in no-shade window" : "";
                    ed.WriteMessage($"\n  GCR {gcr:F2}: pitch = {pitch:F2} m{mark}");
                }
                ed.WriteMessage($"\n  Minimum no-shade GCR: {result.GCR:F3} → pitch = {result.MinPitchM:F2} m");

                // The success event is logged only after all output has been written.
                Telemetry.TrackEvent("LEAFSPACING", new System.Collections.Generic.Dictionary<string, string> { ["command_status"] = "Succeeded" });
            }
            catch (Exception ex)
            {
                // Any exception from the prompts, the calculator or the output lands here and logs
                // a failure event.
                ed.WriteMessage($"\nLEAFSPACING error: {ex.Message}");
                Telemetry.TrackEvent("LEAFSPACING", new System.Collections.Generic.Dictionary<string, string> { ["command_status"] = "Failed" });
            }
        }
    }
}
