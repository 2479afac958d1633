/*
 * Asks in turn for site latitude, frame length, tilt and a no-shade window, and passes them to
 * RowSpacingCalculator.ComputeMinimumPitch. The latitude default comes from the drawing through
 * ShadeCommand.TryReadLatLon, and the length default comes from DrawingProperties. On success it
 * stores the minimum pitch back into DrawingProperties, prints the geometry and a table of pitches
 * at common GCRs, and records a Succeeded telemetry event. A null result or an exception records
 * Failed. Cancelling a prompt, or giving a start hour not before the end hour, returns without any
 * telemetry event. The whole run sits inside one telemetry command scope.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Shared.Constants;
using Test1.Telemetry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace ObteVio
{
    /// <summary>
    /// LEAFSPACING - Calculates minimum row pitch and GCR for a PV array.
    ///
    /// Prompts for site parameters then writes results to AutoCAD command line.
    ///
    /// Usage: LEAFSPACING
    /// </summary>
    public class RowSpacingCommand
    {
        [CommandMethod("LEAFSPACING")]
        public void LeafSpacingCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // The ! operator only suppresses the nullable warning; a null document would throw
            // here, before the telemetry scope and the try block begin.
            Editor   ed  = doc!.Editor;

            // The using statement disposes the scope on every exit, including the early returns
            // inside.
            using (Telemetry.BeginCommandScope("LEAFSPACING"))
            {
            try
            {
                // --- Step 1: site latitude ---
                double effLat = 35.0;
                // TryReadLatLon writes through ref only when it finds values, so 35.0 and 0.0
                // remain otherwise; effLon is read alongside the latitude.
                double effLon = 0.0;
                ShadeCommand.TryReadLatLon(doc.Database, ref effLat, ref effLon);

                // A latitude that differs from 35.0 is labelled as coming from LEAFTOPO and shown
                // to 4 decimals. A drawing latitude of exactly 35.0 gets the plain prompt.
                var latOpts = new PromptDoubleOptions(
                    effLat != 35.0
                        ? $"\nSite latitude (degrees, +N/-S) [from LEAFTOPO] <{effLat:F4}>: "
                        : $"\nSite latitude (degrees, +N/-S) <{effLat:F1}>: ")
                {
                    DefaultValue  = effLat,
                    AllowNone     = true,
                    AllowNegative = true
                };
                var latResult = ed.GetDouble(latOpts);
                // Cancel ends the command and None (Enter) takes the default; any other status
                // falls through to Value.
                if (latResult.Status == PromptStatus.Cancel) return;
                double latitudeDeg = latResult.Status == PromptStatus.None
                    ? latOpts.DefaultValue : latResult.Value;
                // Clamps to ±89.9, so 95 becomes 89.9 and -90 becomes -89.9.
                latitudeDeg = Math.Max(-89.9, Math.Min(89.9, latitudeDeg));

                // --- Step 2: frame length ---
                double frameLengthM = 2.0;
                // Any failure while reading drawing properties keeps 2.0; a stored value outside
                // (0.1, 10) m, such as 0 or 25, is also ignored.
                try
                {
                    // Pull tracker module cross-axis length from drawing properties as default
                    double dtLen = new DrawingProperties().Default.TrackerModuleCrossAxisM;
                    if (dtLen > 0.1 && dtLen < 10.0) frameLengthM = dtLen;
                }
                catch { /* fall through to hardcoded default */ }

                var lengthOpts = new PromptDoubleOptions(
                    $"\nFrame length in slope direction (m) <{frameLengthM:F2}>: ")
                {
                    DefaultValue  = frameLengthM,
                    AllowNone     = true,
                    AllowNegative = false,
                    AllowZero     = false
                };
                var lengthResult = ed.GetDouble(lengthOpts);
                if (lengthResult.Status == PromptStatus.Cancel) return;
                // AllowNegative and AllowZero are false, so the length is positive and meets the
                // calculator's frameLengthM > 0 check.
                double resolvedLengthM = lengthResult.Status == PromptStatus.None
                    ? lengthOpts.DefaultValue : lengthResult.Value;

                // --- Step 3: frame tilt angle ---
                var tiltOpts = new PromptDoubleOptions(
                    "\nFrame tilt angle from horizontal (degrees) <20.0>: ")
                {
                    DefaultValue  = 20.0,
                    AllowNone     = true,
                    AllowNegative = false,
                    AllowZero     = true
                };
                var tiltResult = ed.GetDouble(tiltOpts);
                if (tiltResult.Status == PromptStatus.Cancel) return;
                double frameTiltDeg = tiltResult.Status == PromptStatus.None
                    ? tiltOpts.DefaultValue : tiltResult.Value;
                // The calculator throws for tilt >= 90, so 90 is clamped to 89.9; AllowNegative
                // false already keeps tilt from going below 0.
                frameTiltDeg = Math.Min(frameTiltDeg, 89.9);

                // --- Step 4: no-shade window start ---
                var startOpts = new PromptDoubleOptions(
                    "\nNo-shade window start (solar hour, e.g. 9.0 for 9:00 AM) <9.0>: ")
                {
                    DefaultValue  = 9.0,
                    AllowNone     = true,
                    AllowNegative = false
                };
                // The window hours have no upper bound, so values above 24 are accepted and go
                // into the hour-angle formula unchanged.
                var startResult = ed.GetDouble(startOpts);
                if (startResult.Status == PromptStatus.Cancel) return;
                double noShadeStart = startResult.Status == PromptStatus.None
                    ? startOpts.DefaultValue : startResult.Value;

                // --- Step 5: no-shade window end ---
                var endOpts = new PromptDoubleOptions(
                    "\nNo-shade window end (solar hour, e.g. 15.0 for 3:00 PM) <15.0>: ")
                {
                    DefaultValue  = 15.0,
                    AllowNone     = true,
                    AllowNegative = false
                };
                var endResult = ed.GetDouble(endOpts);
                if (endResult.Status == PromptStatus.Cancel) return;
                double noShadeEnd = endResult.Status == PromptStatus.None
                    ? endOpts.DefaultValue : endResult.Value;

                // Checked here so the user gets a plain message instead of the calculator's
                // ArgumentException; this path sends no telemetry event.
                if (noShadeStart >= noShadeEnd)
                {
                    ed.WriteMessage(
                        "\nNo-shade start hour must be before end hour.");
                    return;
                }

                // --- Compute ---
                // Design day: December 21 for northern hemisphere, June 21 for southern
                int designDay = latitudeDeg >= 0 ? 355 : 172;

                var result = RowSpacingCalculator.ComputeMinimumPitch(
                    latitudeDeg,
                    frameTiltDeg,
                    resolvedLengthM,
                    designDayOfYear : designDay,
                    noShadeStartHour: noShadeStart,
                    noShadeEndHour  : noShadeEnd);

                // Null means the sun is below the horizon at a window end; this is reported as a
                // failed run, not as an error.
                if (result == null)
                {
                    ed.WriteMessage(
                        $"\nSun is below the horizon at no-shade window boundaries " +
                        $"on design day (day {designDay}) at latitude {latitudeDeg:F1}°. " +
                        $"\nRow spacing cannot be determined from shading constraints - " +
                        $"check your inputs.");
                    Telemetry.TrackEvent("LEAFSPACING", new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "command_status", "Failed" }
                    });
                    return;
                }


                // --- Persist result to drawing properties ---
                try
                {
                    // Only MinPitchM is persisted; if this throws, the exception is swallowed and
                    // the results below still print.
                    var dp = new DrawingProperties();
                    dp.Default.LeafSpacingMinPitchM = result.MinPitchM;
                    dp.Save();
                }
                catch { /* non-fatal - properties panel just won't show spacing */ }
                // --- Output ---
                ed.WriteMessage("\nLEAFSPACING - Optimal Row Spacing Results:");
                ed.WriteMessage($"\n  Site latitude       : {latitudeDeg:F1}°");
                ed.WriteMessage($"\n  Frame tilt          : {frameTiltDeg:F1}°");
                ed.WriteMessage($"\n  Frame length        : {resolvedLengthM:F2} m");
                ed.WriteMessage($"\n  Frame footprint     : {result.FrameFootprintM:F3} m");
                // Both choices are labelled winter solstice, because the design day is picked by
                // hemisphere above.
                ed.WriteMessage($"\n  Design day          : day {designDay} ({(latitudeDeg >= 0 ? "Dec 21" : "Jun 21")}, winter solstice)");
                ed.WriteMessage($"\n  No-shade window     : {noShadeStart:F1}h to {noShadeEnd:F1}h solar time");
                // A negative angle means the worst case falls at the morning boundary, a positive
                // one the afternoon.
                ed.WriteMessage($"\n  Design hour angle   : {result.WorstCaseHourAngleDeg:F1}°");
                ed.WriteMessage($"\n  Solar elevation     : {result.WorstCaseSolarElevationDeg:F1}°");
                ed.WriteMessage($"\n  Shadow behind row   : {result.ShadowLengthBehindM:F3} m");
                ed.WriteMessage($"\n  ─────────────────────────────────────────");
                ed.WriteMessage($"\n  Minimum pitch       : {result.MinPitchM:F3} m");
                ed.WriteMessage($"\n  GCR at min pitch    : {result.GCR:F3}  ({result.GCR*100:F1}%)");
                ed.WriteMessage($"\n");
                ed.WriteMessage($"\n  --- Row spacing at common GCRs ---");
                // Example: length 2.0 m and tilt 20° give a footprint of about 1.879 m, so GCR
                // 0.40 gives a pitch of about 4.70 m.
                foreach (double gcr in new[] { 0.25, 0.30, 0.33, 0.35, 0.40, 0.45 })
                {
                    double p = RowSpacingCalculator.PitchFromGcr(resolvedLengthM, frameTiltDeg, gcr);
                    // Flags any pitch below the minimum plus 0.01 m, so a pitch up to 1 cm above
                    // the minimum is flagged as well.
                    string note = p < result.MinPitchM + 0.01 ? " ← shading occurs in no-shade window" : "";
                    ed.WriteMessage($"\n  GCR {gcr:F2}: pitch = {p:F2} m{note}");
                }
                ed.WriteMessage($"\n  Minimum no-shade GCR: {result.GCR:F3} → pitch = {result.MinPitchM:F2} m");

                Telemetry.TrackEvent("LEAFSPACING", new System.Collections.Generic.Dictionary<string, string>
                {
                    { "command_status", "Succeeded" }
                });
            }
            catch (System.Exception ex)
            {
                // Reports only the message and records Failed; the scope is still disposed when
                // the using block ends.
                ed.WriteMessage("\nLEAFSPACING error: " + ex.Message);
                Telemetry.TrackEvent("LEAFSPACING", new System.Collections.Generic.Dictionary<string, string>
                {
                    { "command_status", "Failed" }
                });
            }
            } // end using BeginCommandScope
        }
    }
}
