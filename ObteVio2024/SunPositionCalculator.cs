using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// Solar position result for a given site and moment.
    /// </summary>
    public struct SunPosition
    {
        /// <summary>Azimuth in degrees, clockwise from North (0–360).</summary>
        public double AzimuthDeg { get; set; }

        /// <summary>Elevation above the horizon in degrees.</summary>
        public double ElevationDeg { get; set; }

        /// <summary>True when the sun is below the horizon (elevation ≤ 0).</summary>
        public bool IsNighttime { get; set; }
    }

    /// <summary>
    /// Calculates solar position (azimuth + elevation) and daily sunrise/noon/sunset
    /// times using a simplified NOAA-style algorithm.
    /// </summary>
    public static class SunPositionCalculator
    {
        private const double DegToRad = Math.PI / 180.0;
        private const double RadToDeg = 180.0 / Math.PI;

        /// <summary>
        /// Computes the solar azimuth and elevation for a WGS84 position at a specific UTC moment.
        /// </summary>
        /// <param name="latDeg">Latitude in decimal degrees.</param>
        /// <param name="lonDeg">Longitude in decimal degrees.</param>
        /// <param name="utc">UTC date and time.</param>
        public static SunPosition Calculate(double latDeg, double lonDeg, DateTime utc)
        {
            int dayOfYear = utc.DayOfYear;

            // Fractional year in radians
            double gamma = 2.0 * Math.PI / 365.0 * (dayOfYear - 1);

            // Equation of time (minutes) — NOAA
            double eqTime = 229.18 * (0.000075
                + 0.001868 * Math.Cos(gamma)
                - 0.032077 * Math.Sin(gamma)
                - 0.014615 * Math.Cos(2 * gamma)
                - 0.040890 * Math.Sin(2 * gamma));

            // Solar declination (radians) — NOAA
            double decl = 0.006918
                - 0.399912 * Math.Cos(gamma)
                + 0.070257 * Math.Sin(gamma)
                - 0.006758 * Math.Cos(2 * gamma)
                + 0.000907 * Math.Sin(2 * gamma)
                - 0.002697 * Math.Cos(3 * gamma)
                + 0.001480 * Math.Sin(3 * gamma);

            // Hour angle (radians, negative = morning) from true solar time
            double hourAngleRad = (utc.Hour + utc.Minute / 60.0 + utc.Second / 3600.0
                                   + lonDeg / 15.0     // 1 hour per 15 degrees of longitude
                                   + eqTime / 60.0
                                   - 12.0) * 15.0 * DegToRad;

            double latRad = latDeg * DegToRad;

            // Elevation angle
            double sinEl = Math.Sin(latRad) * Math.Sin(decl)
                         + Math.Cos(latRad) * Math.Cos(decl) * Math.Cos(hourAngleRad);
            // Clamped because rounding can push the value slightly outside [-1, 1], where Asin
            // would return NaN.
            sinEl = Math.Max(-1.0, Math.Min(1.0, sinEl));
            double elevation = Math.Asin(sinEl);
            double elevationDeg = elevation * RadToDeg;

            // At or below the horizon the azimuth is left at 0 and IsNighttime is set; callers
            // should not read that 0 as north.
            if (elevationDeg <= 0.0)
                return new SunPosition { AzimuthDeg = 0.0, ElevationDeg = elevationDeg, IsNighttime = true };

            // Azimuth (degrees clockwise from North)
            double cosEl = Math.Cos(elevation);
            double cosLat = Math.Cos(latRad);
            // Cosine of azimuth from north; it divides by zero at a pole or with the sun at the
            // zenith, and the clamp then limits the result.
            double cosAzArg = (Math.Sin(decl) - Math.Sin(latRad) * sinEl) / (cosEl * cosLat);
            cosAzArg = Math.Max(-1.0, Math.Min(1.0, cosAzArg));
            double azimuth = Math.Acos(cosAzArg) * RadToDeg;

            // Correct for east/west: when the wrapped hour angle is > 0 (afternoon sun is in west)
            if (Math.Sin(hourAngleRad) > 0)
                azimuth = 360.0 - azimuth;

            return new SunPosition { AzimuthDeg = azimuth, ElevationDeg = elevationDeg, IsNighttime = false };
        }

        /// <summary>
        /// Returns approximate sunrise, solar noon, and sunset times (UTC) for a given
        /// WGS84 position and date. Returns nulls if the sun never rises or never sets.
        /// </summary>
        public static (DateTime? Sunrise, DateTime? Noon, DateTime? Sunset) GetSolarTimesUtc(
            double latDeg, double lonDeg, DateTime date)
        {
            int dayOfYear = date.DayOfYear;
            double gamma = 2.0 * Math.PI / 365.0 * (dayOfYear - 1);

            double eqTime = 229.18 * (0.000075
                + 0.001868 * Math.Cos(gamma)
                - 0.032077 * Math.Sin(gamma)
                - 0.014615 * Math.Cos(2 * gamma)
                - 0.040890 * Math.Sin(2 * gamma));

            double decl = 0.006918
                - 0.399912 * Math.Cos(gamma)
                + 0.070257 * Math.Sin(gamma)
                - 0.006758 * Math.Cos(2 * gamma)
                + 0.000907 * Math.Sin(2 * gamma)
                - 0.002697 * Math.Cos(3 * gamma)
                + 0.001480 * Math.Sin(3 * gamma);

            double latRad = latDeg * DegToRad;

            // Cosine of hour angle at sunrise/sunset
            double cosHourAngle = -Math.Tan(latRad) * Math.Tan(decl);
            // Outside [-1, 1] there is polar day or polar night; both return all nulls, so callers
            // cannot tell them apart.
            if (cosHourAngle < -1.0 || cosHourAngle > 1.0)
                return (null, null, null);

            // Half the daylight length, e.g. an hour angle of 90 degrees gives 6 hours; refraction
            // and the solar disc are ignored.
            double halfDayHours = Math.Acos(cosHourAngle) * RadToDeg / 15.0;

            // Solar noon in UTC hours
            double noonHours = 12.0 - (lonDeg / 15.0) - eqTime / 60.0;

            // Only the date part is used, so the time of day in the input has no effect.
            DateTime day = date.Date;
            DateTime? noon = day.AddHours(noonHours);
            DateTime? sunrise = day.AddHours(noonHours - halfDayHours);
            DateTime? sunset  = day.AddHours(noonHours + halfDayHours);

            return (sunrise, noon, sunset);
        }
    }

    /// <summary>
    /// Writes a CSV of fixtures for <see cref="SunPositionCalculator"/>:
    /// a fixed set of (lat, lon, UTC timestamp) cases covering solstices,
    /// equinox, both hemispheres and the day/night cycle. Each row holds
    /// the day of year, equation of time, declination, azimuth, elevation
    /// and night flag so that another implementation can be compared
    /// against it.
    /// </summary>
    public class SunPositionDemoCommand
    {
        private readonly struct SunFixture
        {
            public string Id { get; }
            public double LatDeg { get; }
            public double LonDeg { get; }
            public DateTime UtcTime { get; }

            public SunFixture(string id, double lat, double lon, DateTime utc)
            {
                Id = id;
                LatDeg = lat;
                LonDeg = lon;
                UtcTime = utc;
            }
        }

        [CommandMethod("LEAFSUNPOSDEMO")]
        public void LeafSunPosDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Unlike the other demo commands, doc is dereferenced without a null check.
            Editor ed = doc.Editor;
            try
            {
                // Fixtures: (latDeg, lonDeg, UtcTime), all in 2026.
                var fixtures = new List<SunFixture>
                {
                    new SunFixture("F1_SUM_SOL_NOON_40N",   40.0,  0.0,
                        new DateTime(2026,  6, 21, 12, 0, 0, DateTimeKind.Utc)),
                    new SunFixture("F2_WIN_SOL_NOON_40N",   40.0,  0.0,
                        new DateTime(2026, 12, 21, 12, 0, 0, DateTimeKind.Utc)),
                    new SunFixture("F3_EQX_NOON_EQ",         0.0,  0.0,
                        new DateTime(2026,  3, 20, 12, 0, 0, DateTimeKind.Utc)),
                    new SunFixture("F4_AM_40N",             40.0,  0.0,
                        new DateTime(2026,  6, 21,  6, 0, 0, DateTimeKind.Utc)),
                    new SunFixture("F5_PM_40N",             40.0,  0.0,
                        new DateTime(2026,  6, 21, 18, 0, 0, DateTimeKind.Utc)),
                    new SunFixture("F6_NIGHT_40N",          40.0,  0.0,
                        new DateTime(2026,  6, 21,  0, 0, 0, DateTimeKind.Utc)),
                    new SunFixture("F7_SUM_SOL_NOON_30S",  -30.0,  0.0,
                        new DateTime(2026,  6, 21, 12, 0, 0, DateTimeKind.Utc)),
                    new SunFixture("F8_EOT_NOV",            40.0,  0.0,
                        new DateTime(2026, 11,  3, 12, 0, 0, DateTimeKind.Utc)),
                };

                // The invariant culture with the round-trip R format keeps the decimal point fixed
                // and the doubles exact for comparison.
                var CI = System.Globalization.CultureInfo.InvariantCulture;
                var sb = new StringBuilder();
                sb.AppendLine("Fixture,LatDeg,LonDeg,UtcIso,DayOfYear,EqtMin,DeclDeg,AzimuthDeg,ElevationDeg,IsNighttime");

                int nNight = 0;
                foreach (var f in fixtures)
                {
                    SunPosition res = SunPositionCalculator.Calculate(
                        f.LatDeg, f.LonDeg, f.UtcTime);

                    // Recompute intermediate variables to emit alongside
                    // the final azimuth/elevation.
                    int doy = f.UtcTime.DayOfYear;
                    // This repeats the calculator's day-of-year and gamma formulas; if those
                    // coefficients change there, they must change here as well, or the CSV columns
                    // will disagree with the results.
                    double gamma = 2.0 * Math.PI / 365.0 * (doy - 1);
                    double eqTimeMin = 229.18 * (0.000075
                        + 0.001868 * Math.Cos(gamma)
                        - 0.032077 * Math.Sin(gamma)
                        - 0.014615 * Math.Cos(2 * gamma)
                        - 0.040890 * Math.Sin(2 * gamma));
                    double declRad =
                        0.006918
                        - 0.399912 * Math.Cos(gamma)
                        + 0.070257 * Math.Sin(gamma)
                        - 0.006758 * Math.Cos(2 * gamma)
                        + 0.000907 * Math.Sin(2 * gamma)
                        - 0.002697 * Math.Cos(3 * gamma)
                        + 0.001480 * Math.Sin(3 * gamma);
                    double declDeg = declRad * (180.0 / Math.PI);

                    string utcIso = f.UtcTime.ToString(
                        "yyyy-MM-ddTHH:mm:ssZ", CI);

                    sb.AppendLine(string.Join(",",
                        f.Id,
                        f.LatDeg.ToString("R", CI),
                        f.LonDeg.ToString("R", CI),
                        utcIso,
                        doy.ToString(CI),
                        eqTimeMin.ToString("R", CI),
                        declDeg.ToString("R", CI),
                        res.AzimuthDeg.ToString("R", CI),
                        res.ElevationDeg.ToString("R", CI),
                        res.IsNighttime ? "true" : "false"));

                    if (res.IsNighttime) nNight++;
                }

                string outPath = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    "leafsunpos_demo.csv");
                // The file is written as UTF-8 without a byte order mark, so the first header
                // field starts cleanly.
                System.IO.File.WriteAllText(outPath, sb.ToString(),
                    new UTF8Encoding(false));

                var fi = new System.IO.FileInfo(outPath);
                ed.WriteMessage(
                    $"\nLEAFSUNPOSDEMO -- wrote {fi.Length} bytes to {outPath} " +
                    $"({fixtures.Count} fixtures; {nNight} night, " +
                    $"{fixtures.Count - nNight} daytime).");
                ed.WriteMessage(
                    "\n  Invariants: FIXTURE_COUNT / EXACT_DECL / EXACT_EQT / " +
                    "EXACT_AZIMUTH / EXACT_ELEVATION / NIGHTTIME_SENTINEL / " +
                    "HEMISPHERE_AM_PM / ELEV_RANGE / AZIMUTH_RANGE / " +
                    "SOLSTICE_REFERENCE / EQUINOX_REFERENCE.");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFSUNPOSDEMO error: " + ex.Message);
            }
        }
    }
}
