/*
 * Evaluates ShadeCalculator.ComputeShadeFraction on hand-built pairs of casting and receiving
 * rows, with one sun position and one collector width per probe. AddProbe builds a geometry with
 * MetersPerUnit 1 and backtracking off, calls the calculator, and appends the inputs and the
 * returned fraction as an anonymous object. The list is then serialized as indented JSON into the
 * TEMP folder, and any exception is reported to the editor when one exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using EditorFactory = Autodesk.AutoCAD.EditorInput.Editor;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using static ObteVio.ShadeCalculator;

namespace ObteVio
{
    /// <summary>
    /// DEV command LEAFSHADEFRACTIONDEMO.
    ///
    /// Runs <see cref="ShadeCalculator.ComputeShadeFraction"/> over a fixed set of edge-case
    /// probes and writes the inputs and results as JSON to
    /// <c>%TEMP%\leafshadefraction_probes.json</c>.
    ///
    /// Probes: nighttime, sun at horizon, negative sun elevation, zero and negative collector
    /// width, co-located rows, sun behind the casting row, partial shade, full-shade clamp,
    /// high sun, oblique receiving row.
    /// </summary>
    public class ShadeFractionDemoCommand
    {
        [CommandMethod("LEAFSHADEFRACTIONDEMO")]
        public void LeafShadeFractionDemoCommand()
        {
            // With no active document both doc and ed are null; each message uses ?. so the probes
            // are still computed and written.
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            EditorFactory? ed = doc?.Editor;

            try
            {
                var probes = new List<object>();

                // The casting row runs from (0,0) to (0,10). The receiving row is parallel, 5
                // units away in x over the same y span, and sameCR duplicates the casting row
                // exactly.
                TrackerRow cast  = Row(0.0, 0.0, 0.0, 10.0);
                TrackerRow recv  = Row(5.0, 0.0, 5.0, 10.0);
                TrackerRow sameCR = Row(0.0, 0.0, 0.0, 10.0);

                // Each sun position is an azimuth and an elevation in degrees plus a night flag.
                // The one flagged as night keeps a 45-degree elevation, so the flag is probed on
                // its own.
                SunPosition AZ225_E30  = Sun(225.0, 30.0, false);
                SunPosition AZ45_E30   = Sun(45.0,  30.0, false);
                SunPosition AZ270_E10  = Sun(270.0, 10.0, false);
                SunPosition AZ225_E75  = Sun(225.0, 75.0, false);
                SunPosition AZ180_E45n = Sun(180.0, 45.0, true); // isNight=true
                SunPosition AZ180_E00  = Sun(180.0,  0.0, false);
                SunPosition AZ180_Em5  = Sun(180.0, -5.0, false);

                AddProbe(probes, "nighttime", "nighttime", cast, recv, AZ180_E45n, 2.0);
                AddProbe(probes, "sun_at_horizon", "sun_at_horizon", cast, recv, AZ180_E00, 2.0);
                AddProbe(probes, "negative_elevation", "negative_elevation", cast, recv, AZ180_Em5, 2.0);
                // These probes use the same rows and sun as partial_shade, with width 0 and then
                // -2, so only the width differs.
                AddProbe(probes, "zero_height", "zero_height", cast, recv, AZ225_E30, 0.0);
                AddProbe(probes, "negative_height", "negative_height", cast, recv, AZ225_E30, -2.0);
                AddProbe(probes, "same_position", "same_position", cast, sameCR, AZ225_E30, 2.0);
                // The sun azimuth is 45 instead of 225, the opposite direction, with everything
                // else as in partial_shade.
                AddProbe(probes, "back_projection", "back_projection", cast, recv, AZ45_E30, 2.0);
                AddProbe(probes, "partial_shade", "partial_shade", cast, recv, AZ225_E30, 2.0);

                // Rows 2 units apart with a 3 m collector and a 10-degree sun from azimuth 270
                // give the tightest spacing and lowest sun of the set.
                TrackerRow full_recv = Row(2.0, 0.0, 2.0, 10.0);
                AddProbe(probes, "full_shade_clamp", "full_shade_clamp", cast, full_recv, AZ270_E10, 3.0);
                // This probe matches partial_shade except the elevation rises from 30 to 75
                // degrees.
                AddProbe(probes, "high_sun_small", "high_sun_small", cast, recv, AZ225_E75, 2.0);

                // This row is parallel to the casting row 5 units away but shifted 5 units along
                // the axis, so the two rows share only the y span from 5 to 10.
                TrackerRow oblique_recv = Row(5.0, 5.0, 5.0, 15.0);
                AddProbe(probes, "oblique_projection", "oblique_projection", cast, oblique_recv, AZ225_E30, 2.0);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // GetEnvironmentVariable returns null when TEMP is unset; Path.Combine then
                // throws, and the catch reports it.
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"),
                    "leafshadefraction_probes.json");
                File.WriteAllText(outPath, json);

                ed?.WriteMessage(
                    $"\nLEAFSHADEFRACTIONDEMO: emitted {probes.Count.ToString()} ComputeShadeFraction probes to {outPath}");
                ed?.WriteMessage(
                    "\n  Invariants: I1 night / I2 sub-horizon / I3 non-positive height / I4 co-located / I5 back-projection / I6 partial / I7 clamp-1 / I8 high-sun < partial / I9 range [0,1] / I10 |projection|<=1 / I11 az-reversal / I12 elev-monotonicity / I13 dist-monotonicity / I14 py-reimpl byte-exact.");
            }
            catch (Exception ex)
            {
                ed?.WriteMessage("\nLEAFSHADEFRACTIONDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a one-slot, one-metre row with no overhang. Its coordinates are read as metres
        /// because every probe geometry uses MetersPerUnit 1.
        /// </summary>
        private static TrackerRow Row(double sx, double sy, double ex, double ey)
        {
            return new TrackerRow
            {
                AxisStart = (sx, sy),
                AxisEnd = (ex, ey),
                ModuleSlots = 1,
                LengthMeters = 1.0,
                RailOverhangM = 0.0,
                RowIndex = 0,
            };
        }

        private static SunPosition Sun(double azDeg, double elevDeg, bool night)
        {
            return new SunPosition
            {
                AzimuthDeg = azDeg,
                ElevationDeg = elevDeg,
                IsNighttime = night,
            };
        }

        /// <summary>
        /// name and tag receive the same string at every call site.
        /// </summary>
        private static void AddProbe(
            System.Collections.Generic.List<object> probes,
            string name,
            string tag,
            TrackerRow castRow,
            TrackerRow recvRow,
            SunPosition sun,
            double collectorWidthM)
        {
            // Backtracking is off for every probe, unlike LEAFSHADE, which turns it on.
            var geom = new TrackerShadeGeometry
            {
                CollectorWidthM = collectorWidthM,
                MetersPerUnit = 1.0,
                Backtracking = false,
            };
            double fraction = ShadeCalculator.ComputeShadeFraction(castRow, recvRow, sun, geom);

            // Property names become the JSON keys. The axis tuples are split into separate x and y
            // fields, so each value is a plain number, string or boolean.
            probes.Add((object)new
            {
                name,
                tag,
                cast_row_start_x = castRow.AxisStart.Item1,
                cast_row_start_y = castRow.AxisStart.Item2,
                cast_row_end_x = castRow.AxisEnd.Item1,
                cast_row_end_y = castRow.AxisEnd.Item2,
                recv_row_start_x = recvRow.AxisStart.Item1,
                recv_row_start_y = recvRow.AxisStart.Item2,
                recv_row_end_x = recvRow.AxisEnd.Item1,
                recv_row_end_y = recvRow.AxisEnd.Item2,
                sun_az_deg = sun.AzimuthDeg,
                sun_elev_deg = sun.ElevationDeg,
                sun_isNight = sun.IsNighttime,
                collectorWidthM,
                fraction,
            });
        }
    }
}
