/*
 * Writes a CSV of reference values computed by BacktrackingCalculator. It covers ideal tracking
 * angles at the equator, at noon across latitudes and across an hour-angle sweep at 35° latitude,
 * plus the full GenerateTable output at GCR 0.5, backtracking angles for three high-hour-angle
 * cases, and Spencer declinations for five days. Every row passes through AppendRow, which fixes
 * the ten-column schema and formats numbers with the invariant culture and the round-trip "R"
 * format, so values can be compared exactly. Columns a fixture does not use are written as 0 or
 * False. The file goes to the temp path, and the command reports its size and the expected row
 * counts.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// Debug-only command that writes a fixture CSV covering the ideal-angle,
    /// backtracking-angle, table and declination calculations.
    /// </summary>
    /// <remarks>
    /// NOT PUBLIC.
    /// </remarks>
    public class BacktrackDemoCommand
    {
        /// <summary>
        /// Each positive hour angle has its negative: with declination 0 the numerator cosδ·sinω is
        /// odd in ω and the denominator is even, so ω and −ω give ideal angles of opposite sign.
        /// </summary>
        private static readonly double[] F3_HourAngles = new[]
        {
            15.0,  30.0,  45.0,  60.0,  75.0,
           -15.0, -30.0, -45.0, -60.0, -75.0
        };

        /// <summary>
        /// Every GCR is inside (0, 1), since BacktrackingAngle throws otherwise. Example for (0,
        /// 80, 0.5): ideal is 80°, cos 80° ≈ 0.174, divided by 0.5 that is 0.347, acos gives ≈
        /// 69.7°, so the backtrack angle is ≈ 10.3°.
        /// </summary>
        private static readonly (double Lat, double Ha, double Gcr)[] F5_FullBacktrackCases = new[]
        {
            (0.0, 80.0, 0.5),
            (0.0, 85.0, 0.3),
            (0.0, 75.0, 0.95),
        };

        /// <summary>Spencer 1971 known fixture days-of-year.</summary>
        private static readonly int[] F6_Days = new[] { 1, 80, 172, 264, 355 };

        [CommandMethod("LEAFBACKTRACKDEMO")]
        public void LeafBacktrackDemoCommand()
        {
            // The editor comes from the active document, which is used outside the try block.
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;

            try
            {
                var sb = new StringBuilder();
                // The invariant culture keeps '.' as the decimal separator whatever the user's
                // locale is, so commas only ever separate columns.
                var inv = CultureInfo.InvariantCulture;

                // CSV header.
                sb.AppendLine(
                    "Fixture,Role,DayOfYear,DeclinationDeg,HourAngleDeg,LatitudeDeg," +
                    "Gcr,IdealAngleDeg,BacktrackAngleDeg,IsBacktracking");

                // ── F1: equator-equinox (class 2) ────────────────────────────
                foreach (var ha in new[] { -75.0, -45.0, -15.0, 0.0, 15.0, 45.0, 75.0 })
                {
                    // At latitude 0 and declination 0 the denominator reduces to cos ω and the
                    // numerator to sin ω, so the ideal angle equals the hour angle; for example
                    // −45 gives −45.
                    double ideal = BacktrackingCalculator.IdealTrackingAngle(
                        ha, latitudeDeg: 0.0, declinationDeg: 0.0);
                    AppendRow(sb, inv, "F1_EQUATOR_EQUINOX", "IDEAL_EQUATOR",
                        day: 0, delta: 0.0, ha: ha, phi: 0.0,
                        gcr: 0.0, ideal: ideal, bt: 0.0, isBt: false);
                }

                // ── F2: lat-noon (class 3) ───────────────────────────────────
                foreach (var lat in new[] { -45.0, -15.0, 0.0, 15.0, 35.0, 55.0 })
                {
                    // At hour angle 0 the numerator is 0 and the denominator is cos φ, which is
                    // positive for these latitudes, so atan2 returns 0 for every row.
                    double ideal = BacktrackingCalculator.IdealTrackingAngle(
                        hourAngleDeg: 0.0, latitudeDeg: lat, declinationDeg: 0.0);
                    AppendRow(sb, inv, "F2_LAT_NOON", "IDEAL_NOON",
                        day: 0, delta: 0.0, ha: 0.0, phi: lat,
                        gcr: 0.0, ideal: ideal, bt: 0.0, isBt: false);
                }

                // ── F3: non-trivial hour-angle (class 1 + 2) ─────────────────
                foreach (var ha in F3_HourAngles)
                {
                    // Example at ω = 45°: the numerator is sin 45° ≈ 0.707 and the denominator is
                    // cos 45°·cos 35° ≈ 0.579, so atan2 gives ≈ 50.7°.
                    double ideal = BacktrackingCalculator.IdealTrackingAngle(
                        ha, latitudeDeg: 35.0, declinationDeg: 0.0);
                    AppendRow(sb, inv, "F3_IDEAL_NONTRIV", "IDEAL_NONTRIV",
                        day: 0, delta: 0.0, ha: ha, phi: 35.0,
                        gcr: 0.0, ideal: ideal, bt: 0.0, isBt: false);
                }

                // ── F4: GenerateTable rows (hour-angle sweep at GCR 0.5) ─────
                foreach (var row in BacktrackingCalculator.GenerateTable(
                    latitudeDeg: 35.0, gcr: 0.5, declinationDeg: 0.0))
                {
                    // GenerateTable steps from −90 to +90 by 15, giving 13 rows. At ±90 the
                    // denominator falls below 1e-9, so ideal is ±90; BacktrackingAngle then sees a
                    // cosine below 1e-9 and returns 0, so IsBacktracking is True there.
                    AppendRow(sb, inv, "F4_TABLE_BT", "TABLE_BT",
                        day: 0, delta: 0.0, ha: row.HourAngleDeg,
                        phi: 35.0, gcr: 0.5,
                        ideal: row.IdealAngleDeg, bt: row.BacktrackAngleDeg,
                        isBt: row.IsBacktracking);
                }

                // ── F5: full-backtrack cases (class 5) ───────────────────────
                foreach (var (lat, ha, gcr) in F5_FullBacktrackCases)
                {
                    double ideal = BacktrackingCalculator.IdealTrackingAngle(
                        ha, latitudeDeg: lat, declinationDeg: 0.0);
                    double bt = BacktrackingCalculator.BacktrackingAngle(
                        hourAngleDeg: ha, latitudeDeg: lat, gcr: gcr, declinationDeg: 0.0);
                    // isBt repeats the 0.01° rule of BacktrackingTableEntry.IsBacktracking, so F5
                    // rows are flagged the same way as the F4 table rows.
                    AppendRow(sb, inv, "F5_BT_FULL", "BT_FULL",
                        day: 0, delta: 0.0, ha: ha, phi: lat,
                        gcr: gcr, ideal: ideal, bt: bt,
                        isBt: (Math.Abs(bt) < Math.Abs(ideal) - 0.01));
                }

                // ── F6: Spencer (1971) known fixtures (class 4) ──────────────
                foreach (int day in F6_Days)
                {
                    // Day 1 gives a fractional-year angle of 0, so the series sums to 0.006918 −
                    // 0.399912 − 0.006758 − 0.002697 = −0.402449 rad ≈ −23.06°.
                    double delta = BacktrackingCalculator.SolarDeclination(day);
                    AppendRow(sb, inv, "F6_DECLINATION", "DECLINATION",
                        day: day, delta: delta, ha: 0.0, phi: 0.0,
                        gcr: 0.0, ideal: 0.0, bt: 0.0, isBt: false);
                }

                string outPath = Path.Combine(Path.GetTempPath(), "leafbacktrack_demo.csv");
                // Any earlier file at this path is overwritten; names, digits, signs, exponent
                // letters and True/False are all ASCII.
                File.WriteAllText(outPath, sb.ToString(), Encoding.ASCII);

                var fileInfo = new FileInfo(outPath);
                ed.WriteMessage($"\nLEAFBACKTRACKDEMO -- wrote {fileInfo.Length} bytes " +
                                 $"to {outPath}.");
                // These counts are fixed text that matches the loops above (7, 6 and 10 inputs, 13
                // table rows, 3 cases, 5 days); the header line is not part of the 44.
                ed.WriteMessage("\n  F1 equator-equinox (7) + F2 lat-noon (6) + " +
                                 "F3 non-trivial (10) + F4 GenerateTable (13) + " +
                                 "F5 full-backtrack (3) + F6 Spencer (5) = 44 rows.");
                ed.WriteMessage("\n  Invariants: SCHEMA / ROW_COUNT / F1_EQUATOR_EQUINOX / " +
                                 "F2_LAT_NOON / F3_IDEAL_REIMPL / F3_SIGN_SYMMETRY / " +
                                 "F4_TABLE_HA_SWEEP / F4_BT_REIMPL / F4_BT_NO_EXCEED_IDEAL / " +
                                 "F4_BT_IS_BACKTRACKING / F5_FULL_BACKTRACK / F6_DECL_REIMPL / " +
                                 "F6_DECL_RANGE / F6_DECL_JAN1_WINTER / F6_DECL_JUN21_SUMMER.");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFBACKTRACKDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// string.Join adds no quoting, which holds only because no fixture or role name contains a
        /// comma; "R" keeps enough digits for each double to parse back to the same value.
        /// </summary>
        private static void AppendRow(StringBuilder sb, CultureInfo inv,
                                       string fixture, string role,
                                       int day, double delta, double ha, double phi,
                                       double gcr, double ideal, double bt, bool isBt)
        {
            // Schema: Fixture,Role,DayOfYear,DeclinationDeg,HourAngleDeg,
            //   LatitudeDeg,Gcr,IdealAngleDeg,BacktrackAngleDeg,IsBacktracking
            sb.AppendLine(string.Join(",",
                fixture, role,
                day.ToString(inv),
                delta.ToString("R", inv),
                ha.ToString("R", inv),
                phi.ToString("R", inv),
                gcr.ToString("R", inv),
                ideal.ToString("R", inv),
                bt.ToString("R", inv),
                isBt ? "True" : "False"));
        }
    }
}
