/*
 * An AutoCAD command that feeds eleven fixed parameter sets to
 * RowSpacingCalculator.ComputeMinimumPitch and writes one JSON record per set to TEMP. Each
 * parameter set gives latitude, frame tilt, frame length, design day of year and a no-shade hour
 * window. AddProbe catches exceptions per probe, so a throwing input is recorded by its exception
 * type name and the remaining probes still run. Each record also keeps the result's value fields,
 * or a null output when the call returns null. The outer catch only covers serialisation and file
 * errors, which are reported in the editor.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using AcadDoc = Autodesk.AutoCAD.ApplicationServices.Document;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    public class MinPitchDemoCommand
    {
        [CommandMethod("LEAFMINPITCHDEMO")]
        public void LeafMinPitchDemoCommand()
        {
            AcadDoc doc = AcadApp.DocumentManager.MdiActiveDocument;
            // ed is null when there is no active document, and every message call below is
            // null-conditional.
            Editor ed   = doc?.Editor;
            try
            {
                var probes = new List<object>();

                // 8 regular + 3 invalid-input = 11 probes.

                // Baseline: latitude 40°N, tilt 20°, length 2m, DOY 355, scan hours 9..15.
                AddProbe(probes, "happy_40n",               "happy_40n",               40d,  20d, 2d, 355, 9d,  15d);
                // Same inputs as happy_40n; only the name differs.
                AddProbe(probes, "window_start_worst",      "window_start_worst",      40d,  20d, 2d, 355, 9d,  15d); // I2
                // 85° latitude on day 355 probes what the calculator returns when the sun stays
                // low or below the horizon.
                AddProbe(probes, "polar_winter",            "polar_winter",            85d,  20d, 2d, 355, 9d,  15d); // I3
                AddProbe(probes, "flat_panel",              "flat_panel",              40d,   0d, 2d, 355, 9d,  15d); // I4
                AddProbe(probes, "high_tilt",               "high_tilt",               40d,  70d, 2d, 355, 9d,  15d); // I5
                // Same as the baseline except for a southern latitude; days 355 and 172 swap
                // seasons for this hemisphere.
                AddProbe(probes, "southern_summer",         "southern_summer",        -40d,  20d, 2d, 355, 9d,  15d); // I6
                AddProbe(probes, "southern_winter",         "southern_winter",        -40d,  20d, 2d, 172, 9d,  15d); // I7
                AddProbe(probes, "summer_40n",              "summer_40n",              40d,  20d, 2d, 172, 9d,  15d); // I8
                // These three inputs are labelled as exception cases, but each record simply
                // stores whatever the call actually does.
                AddProbe(probes, "exception_negative_tilt", "exception_negative_tilt", 40d,  -5d, 2d, 355, 9d,  15d); // I13
                AddProbe(probes, "exception_tilt_90",       "exception_tilt_90",       40d,  90d, 2d, 355, 9d,  15d); // I13
                AddProbe(probes, "exception_zero_length",   "exception_zero_length",   40d,  20d, 0d, 355, 9d,  15d); // I13

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string tempPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafminpitch_probes.json");
                // The JSON is overwritten on every run, and a missing TEMP variable ends up in the
                // outer catch.
                File.WriteAllText(tempPath, json);

                ed?.WriteMessage($"\nLEAFMINPITCHDEMO: emitted {probes.Count} RowSpacingCalculator.ComputeMinimumPitch probes to {tempPath}");
                ed?.WriteMessage(
                    $"\n  Invariants: I1 happy-40N / I2 start-hour wins tie / I3 polar-winter null / I4 flat panel / I5 high-tilt GCR / I6 S-summer / I7 S-winter / I8 summer<winter / I9 pitch>footprint / I10 GCR exact / I11 shadow>=0 / I12 elev in (0,90] / I13 exception branches / I14 py-reimpl byte-exact.");
            }
            catch (Exception ex)
            {
                ed?.WriteMessage($"\nLEAFMINPITCHDEMO error: {ex.Message}");
            }
        }

        private static void AddProbe(
            List<object> probes,
            string name,
            string tag,
            double latitudeDeg,
            double frameTiltDeg,
            double frameLengthM,
            int designDayOfYear,
            double noShadeStartHour,
            double noShadeEndHour)
        {
            // These defaults mean that a null result with exception_raised false can be told apart
            // from a call that threw.
            bool exc      = false;
            string excType = null;
            object outputValue = null;

            try
            {
                RowSpacingResult r = RowSpacingCalculator.ComputeMinimumPitch(
                    latitudeDeg, frameTiltDeg, frameLengthM, designDayOfYear,
                    noShadeStartHour, noShadeEndHour);

                // When r is null, output stays null, and the record still counts as a
                // non-exception run.
                if (r != null)
                {
                    // Serialise the value fields only.
                    outputValue = new
                    {
                        MinPitchM            = r.MinPitchM,
                        GCR                  = r.GCR,
                        WorstCaseSolarElevationDeg = r.WorstCaseSolarElevationDeg,
                        ShadowLengthBehindM  = r.ShadowLengthBehindM,
                        FrameFootprintM      = r.FrameFootprintM,
                        WorstCaseHourAngleDeg = r.WorstCaseHourAngleDeg,
                        DesignDayOfYear      = r.DesignDayOfYear
                    };
                }
            }
            catch (Exception e)
            {
                // Only the short type name is kept; the exception message is dropped.
                exc    = true;
                excType = e.GetType().Name;
            }

            // A record is appended on every path, success, null or exception, so the file always
            // has one entry per AddProbe call.
            probes.Add(new
            {
                name                  = name,
                tag                   = tag,
                latitudeDeg           = latitudeDeg,
                frameTiltDeg          = frameTiltDeg,
                frameLengthM          = frameLengthM,
                designDayOfYear       = designDayOfYear,
                noShadeStartHour      = noShadeStartHour,
                noShadeEndHour        = noShadeEndHour,
                exception_raised      = exc,
                exception_type        = excType,
                output                = outputValue
            });
        }
    }
}
