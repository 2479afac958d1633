/*
 * Emits LEAFSHADEFRACTIONDEMO probe data. It builds a few straight tracker rows and sun positions,
 * feeds named caster, receiver, sun and width combinations through
 * ShadeCalculator.ComputeShadeFraction, and records every input beside the returned fraction. The
 * records are serialized as indented JSON to a fixed file under the TEMP folder, replaced on each
 * run, and the probe count is echoed to the editor. Every probe uses a geometry with one metre per
 * drawing unit and backtracking off, so only rows, sun and width vary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// LEAFSHADEFRACTIONDEMO — emits external oracle JSON for ComputeShadeFraction invariants.
    /// Each probe carries constructed castRow/recvRow/sun/collectorWidth plus the C# output.
    /// </summary>
    public class ShadeFractionDemoCommand
    {
        [CommandMethod("LEAFSHADEFRACTIONDEMO")]
        public void LeafShadeFractionDemoCommand()
        {
            // Document and editor are read through null-conditionals, so the probes are still
            // computed and written when no document is active; only the messages are skipped.
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            Editor? ed = doc?.Editor;
            try
            {
                List<object> probes = new List<object>();

                // Axis endpoints are in drawing units, which equal metres here: the caster runs 10
                // units along +y from the origin, and the receiver runs parallel to it 5 units
                // along +x.
                TrackerRow cast = Row(0.0, 0.0, 0.0, 10.0);   // fixed caster
                TrackerRow recv = Row(5.0, 0.0, 5.0, 10.0);   // receiving row 5 m in +x
                Row(10.0, 0.0, 10.0, 10.0);   // row 10 m in +x
                TrackerRow coloc = Row(0.0, 0.0, 0.0, 10.0); // co-located

                // The first four positions vary azimuth and elevation with the night flag off; the
                // last three set the night flag or push elevation to 0 and -5 degrees.
                SunPosition sun225 = Sun(225.0, 30.0, false);
                SunPosition sun45  = Sun(45.0, 30.0, false);
                SunPosition sun270 = Sun(270.0, 10.0, false);
                SunPosition sun225hi = Sun(225.0, 75.0, false);
                SunPosition nightSun = Sun(180.0, 45.0, true);
                SunPosition subHorizonSun = Sun(180.0, 0.0, false);
                SunPosition belowHorizonSun = Sun(180.0, -5.0, false);

                // Name and tag get the same text for every probe, so both JSON fields match.
                AddProbe(probes, "nighttime", "nighttime", cast, recv, nightSun, 2.0);
                AddProbe(probes, "sun_at_horizon", "sun_at_horizon", cast, recv, subHorizonSun, 2.0);
                AddProbe(probes, "negative_elevation", "negative_elevation", cast, recv, belowHorizonSun, 2.0);
                // Zero and negative widths reach ComputeShadeFraction as given, because AddProbe
                // passes the width through without checks.
                AddProbe(probes, "zero_height", "zero_height", cast, recv, sun225, 0.0);
                AddProbe(probes, "negative_height", "negative_height", cast, recv, sun225, -2.0);
                AddProbe(probes, "same_position", "same_position", cast, coloc, sun225, 2.0);
                AddProbe(probes, "back_projection", "back_projection", cast, recv, sun45, 2.0);
                AddProbe(probes, "partial_shade", "partial_shade", cast, recv, sun225, 2.0);

                TrackerRow nearRecv = Row(2.0, 0.0, 2.0, 10.0);
                // Pairs the caster with a receiver only 2 units away, the lowest sun in the set at
                // 10 degrees, and the widest collector at 3 m.
                AddProbe(probes, "full_shade_clamp", "full_shade_clamp", cast, nearRecv, sun270, 3.0);
                AddProbe(probes, "high_sun_small", "high_sun_small", cast, recv, sun225hi, 2.0);

                // Runs from (5,5) to (5,15), so along y its axis overlaps only half of the
                // caster's 0 to 10 span.
                TrackerRow obliqueRecv = Row(5.0, 5.0, 5.0, 15.0);
                AddProbe(probes, "oblique_projection", "oblique_projection", cast, obliqueRecv, sun225, 2.0);

                string json = Newtonsoft.Json.JsonConvert.SerializeObject(probes, Newtonsoft.Json.Formatting.Indented);
                // Path.Combine throws when TEMP is unset, and the catch below reports that;
                // WriteAllText replaces any earlier file.
                string tempPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP")!, "leafshadefraction_probes.json");
                File.WriteAllText(tempPath, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFSHADEFRACTIONDEMO: emitted " + probes.Count +
                        " ComputeShadeFraction probes to " + tempPath);
                    ed.WriteMessage("\n  Invariants: I1 night / I2 sub-horizon / I3 non-positive height / " +
                        "I4 co-located / I5 back-projection / I6 partial / I7 clamp-1 / " +
                        "I8 high-sun < partial / I9 range [0,1] / I10 |projection|<=1 / " +
                        "I11 az-reversal / I12 elev-monotonicity / I13 dist-monotonicity / " +
                        "I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFSHADEFRACTIONDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a one-slot, 1 m row with no rail overhang between two axis points; RowIndex is 0
        /// for every probe row.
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
                RowIndex = 0
            };
        }

        /// <summary>
        /// Only bundles the three sun fields the probes vary; no solar position is calculated.
        /// </summary>
        private static SunPosition Sun(double azDeg, double elevDeg, bool night)
        {
            return new SunPosition
            {
                AzimuthDeg = azDeg,
                ElevationDeg = elevDeg,
                IsNighttime = night
            };
        }

        /// <summary>
        /// Makes one ComputeShadeFraction call and appends its inputs and output as an anonymous
        /// object, whose property names become the JSON keys.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, string tag,
            TrackerRow castRow, TrackerRow recvRow, SunPosition sun, double collectorWidthM)
        {
            var geom = new TrackerShadeGeometry
            {
                CollectorWidthM = collectorWidthM,
                MetersPerUnit = 1.0,
                Backtracking = false
            };
            double v = ShadeCalculator.ComputeShadeFraction(castRow, recvRow, sun, geom);
            probes.Add(new
            {
                name,
                tag,
                castRowAx = castRow.AxisStart.Item1,
                castRowAy = castRow.AxisStart.Item2,
                castRowEx = castRow.AxisEnd.Item1,
                castRowEy = castRow.AxisEnd.Item2,
                recvRowAx = recvRow.AxisStart.Item1,
                recvRowAy = recvRow.AxisStart.Item2,
                recvRowEx = recvRow.AxisEnd.Item1,
                recvRowEy = recvRow.AxisEnd.Item2,
                sunAzDeg = sun.AzimuthDeg,
                sunElevDeg = sun.ElevationDeg,
                sunIsNight = sun.IsNighttime,
                collectorWidthM,
                outShadeFraction = v
            });
        }
    }
}
