/*
 * Builds hand-made TrackerRow pairs and SunPosition values for a set of edge cases and runs
 * PerModuleShadeCalculator.ComputeAxialModuleFractions on each case through AddProbe. Each case's
 * inputs and returned per-module fractions are written as indented JSON to a file in the TEMP
 * folder. MakeRow turns start and end coordinates into a row whose LengthMeters is the
 * straight-line axis length. RowJson reduces a row to its axis endpoints and slot count for the
 * JSON. Every probe shares a geometry with MetersPerUnit 1.0 and backtracking off, so only the
 * rows, the sun and the collector width vary between cases.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Debug-only command that emits <c>ComputeAxialModuleFractions</c> probes
    /// to a JSON file in the temp folder.
    ///
    /// <para>NOT PUBLIC.</para>
    /// </summary>
    public class AxialShadeDemoCommand
    {
        [CommandMethod("LEAFAXIALSHADEDEMO")]
        public void LeafAxialShadeDemoCommand()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document the editor is null and every message is skipped through ?.,
            // but the file is still written.
            Editor editor = doc?.Editor;

            try
            {
                var probes = new List<object>();

                // === Class 1 — null cast row ===
                var recvOk = MakeRow(0, 0, 0, 20, slots: 0);
                // castOk runs from (5,0) to (5,20) with 10 slots, 5 units along x from recvOk,
                // which has none; most probes below pass recvOk as castRow and castOk as recvRow,
                // names as they stand.
                var castOk = MakeRow(5, 0, 5, 20, slots: 10);
                // Azimuth 270° with elevation 45° is the daytime sun shared by every case that
                // does not need its own.
                var sun    = new SunPosition { AzimuthDeg = 270.0, ElevationDeg = 45.0, IsNighttime = false };

                // A null castRow reaches the calculator unchanged, and AddProbe writes cast as
                // null in the JSON through its null check.
                AddProbe(probes, "null_cast", "null_cast", castRow: null, recvRow: castOk, sun: sun, collectorWidthM: 2.0);

                // === Class 2 — zero slots ===
                var recvZero = MakeRow(5, 0, 5, 20, slots: 0);
                // recvZero lies on the same axis as castOk but has 0 slots.
                AddProbe(probes, "zero_slots", "zero_slots", castRow: recvOk, recvRow: recvZero, sun: sun, collectorWidthM: 2.0);

                // === Class 3 — nighttime ===
                var sunNight = new SunPosition { AzimuthDeg = 270.0, ElevationDeg = 0.0, IsNighttime = true };
                // The nighttime flag is set together with elevation 0; the rows match the
                // full-overlap case.
                AddProbe(probes, "nighttime", "nighttime", castRow: recvOk, recvRow: castOk, sun: sunNight, collectorWidthM: 2.0);

                // === Class 4 — zero-height collector ===
                AddProbe(probes, "zero_height", "zero_height", castRow: recvOk, recvRow: castOk, sun: sun, collectorWidthM: 0.0);

                // === Class 5 — degenerate (zero-length) receiving axis ===
                var castIdentical = MakeRow(5, 0.0, 5, 0.0, slots: 10);
                // Start and end are both (5,0), so MakeRow computes dx = 0, dy = 0 and
                // LengthMeters = 0.
                AddProbe(probes, "degenerate_axis", "degenerate_axis", castRow: recvOk, recvRow: castIdentical, sun: sun, collectorWidthM: 2.0);

                // === Class 6 — wrong-side cast (back shades front) ===
                var sunEastTravel = new SunPosition { AzimuthDeg = 90.0, ElevationDeg = 45.0, IsNighttime = false };
                // Only the azimuth changes, from 270° to 90°; the rows and elevation are the same
                // as the full-overlap case.
                AddProbe(probes, "wrong_side", "wrong_side", castRow: recvOk, recvRow: castOk, sun: sunEastTravel, collectorWidthM: 2.0);

                // === Class 7 — full overlap ===
                AddProbe(probes, "full_overlap", "full_overlap", castRow: recvOk, recvRow: castOk, sun: sun, collectorWidthM: 2.0);

                // === Class 8 — partial overlap (cast 0-10 vs recv 0-20) ===
                var castPartial = MakeRow(0, 0, 0, 10, slots: 0);
                // castPartial spans y 0 to 10, which is half of the receiving row's 0 to 20 span.
                AddProbe(probes, "partial_overlap", "partial_overlap", castRow: castPartial, recvRow: castOk, sun: sun, collectorWidthM: 2.0);

                // === Class 9 — very high Sun ===
                var sunHigh = new SunPosition { AzimuthDeg = 270.0, ElevationDeg = 70.0, IsNighttime = false };
                AddProbe(probes, "high_sun", "high_sun", castRow: recvOk, recvRow: castOk, sun: sunHigh, collectorWidthM: 2.0);

                // === Class 10 — very low (near-horizon) Sun (E near 0°) ===
                var sunLow = new SunPosition { AzimuthDeg = 270.0, ElevationDeg = 1.0, IsNighttime = false };
                // An elevation of 1° probes the low-sun limit, with the same rows as the
                // full-overlap case.
                AddProbe(probes, "low_sun_zero", "low_sun_zero", castRow: recvOk, recvRow: castOk, sun: sunLow, collectorWidthM: 2.0);

                // === Class 11 — long rows (cast 40 m, recv 40 m, 20 slots) ===
                var castLong = MakeRow(0, 0, 0, 40, slots: 0);
                var recvLong = MakeRow(5, 0, 5, 40, slots: 20);
                // Doubles both the row length and the slot count of the standard case: 40 units
                // and 20 slots.
                AddProbe(probes, "long_recv", "long_recv", castRow: castLong, recvRow: recvLong, sun: sun, collectorWidthM: 2.0);

                var json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                var outPath = System
                    .IO
                    .Path
                    .Combine(System.Environment.GetEnvironmentVariable("TEMP"), "leafaxialshade_probes.json");
                // Any earlier file at this path is overwritten.
                System.IO.File.WriteAllText(outPath, json);

                editor?.WriteMessage(
                    "\nLEAFAXIALSHADEDEMO: emitted " + probes.Count + " " +
                    "PerModuleShadeCalculator.ComputeAxialModuleFractions probes to " + outPath);
                editor?.WriteMessage(
                    "\n  Invariants: I1 null-cast / I2 zero-slots / I3 nighttime / " +
                    "I4 zero-height / I5 degenerate-axis / I6 wrong-side / I7 full-overlap / " +
                    "I8 partial-overlap / I9 high-sun / I10 [0,1] range / I11 length-eq-slots / " +
                    "I12 full>=partial / I13 zero-family completeness / I14 py-reimpl byte-exact.");
            }
            catch (System.Exception ex)
            {
                editor?.WriteMessage("\nLEAFAXIALSHADEDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Example: (5,0) to (5,20) gives dx = 0, dy = 20 and LengthMeters = 20; RowIndex is always
        /// 0 and RailOverhangM is left at its default.
        /// </summary>
        private static TrackerRow MakeRow(double sx, double sy, double ex, double ey, int slots)
        {
            var dx = ex - sx;
            var dy = ey - sy;
            var len = Math.Sqrt(dx * dx + dy * dy);
            return new TrackerRow
            {
                AxisStart    = (sx, sy),
                AxisEnd      = (ex, ey),
                ModuleSlots  = slots,
                LengthMeters = len,
                RowIndex     = 0
            };
        }

        private static void AddProbe(List<object> probes, string name, string tag,
                                     TrackerRow castRow, TrackerRow recvRow,
                                     SunPosition sun, double collectorWidthM)
        {
            // MetersPerUnit 1.0 makes the drawing coordinates used here count directly as meters.
            var geom = new TrackerShadeGeometry
            {
                CollectorWidthM = collectorWidthM,
                MetersPerUnit   = 1.0,
                Backtracking    = false
            };

            var fractions = PerModuleShadeCalculator.ComputeAxialModuleFractions(castRow, recvRow, sun, geom);

            // sun is dereferenced without a null check, so every call above passes a non-null
            // SunPosition; recvRow is checked for null in the same way as castRow.
            probes.Add(new
            {
                name = name,
                tag = tag,
                cast = castRow == null ? null : RowJson(castRow),
                recv = recvRow == null ? null : RowJson(recvRow),
                sun = new { azimuth_deg = sun.AzimuthDeg, elevation_deg = sun.ElevationDeg, is_nighttime = sun.IsNighttime },
                collector_width_m = collectorWidthM,
                fractions_per_module = fractions
            });
        }

        /// <summary>
        /// LengthMeters and RowIndex are left out, so the JSON holds only what MakeRow received
        /// apart from them.
        /// </summary>
        private static object RowJson(TrackerRow r)
        {
            return new
            {
                axis_start = new { x = r.AxisStart.X, y = r.AxisStart.Y },
                axis_end   = new { x = r.AxisEnd.X,   y = r.AxisEnd.Y },
                module_slots = r.ModuleSlots
            };
        }
    }
}
