// Stand-in for the maps proxy (the maker's maps server cannot be reached here): the weather year it
// answers /maps/tmy and /maps/pvwatts from, a clear sky computed hour by hour for the site (sun position
// by the USNO approximation, beam by Meinel's air-mass law raised for the site's height on the terrain,
// diffuse one tenth of the beam).
using System;
using System.Collections.Generic;

namespace MapsProxy
{
    public sealed class SkyHour
    {
        public DateTime Local;            // local standard time, at the middle of the hour
        public double Dni, Dhi, Ghi;      // W/m²
        public double ZenithDeg, AzimuthDeg;
    }

    public static class ClearSky
    {
        public const int Year = 2023;

        public static double TimeZone(double lon) => Math.Round(lon / 15.0);

        public static List<SkyHour> Year8760(double lat, double lon, double elevationM)
        {
            var hours = new List<SkyHour>(8760);
            double tz = TimeZone(lon), h = Math.Max(0, elevationM) / 1000.0;
            for (var local = new DateTime(Year, 1, 1, 0, 30, 0); local.Year == Year; local = local.AddHours(1))
            {
                var (zenith, azimuth) = Sun(local.AddHours(-tz), lat, lon);
                double cosZ = Math.Cos(zenith * Math.PI / 180.0), dni = 0;
                if (cosZ > 0)
                {
                    double airMass = 1.0 / (cosZ + 0.50572 * Math.Pow(96.07995 - zenith, -1.6364));
                    dni = Math.Round(1353.0 * ((1 - 0.14 * h) * Math.Pow(0.7, Math.Pow(airMass, 0.678)) + 0.14 * h));
                }
                hours.Add(new SkyHour { Local = local, Dni = dni, Dhi = Math.Round(0.1 * dni), Ghi = Math.Round(dni * Math.Max(0, cosZ) + 0.1 * dni), ZenithDeg = zenith, AzimuthDeg = azimuth });
            }
            return hours;
        }

        /// <summary>Zenith angle and azimuth (clockwise from north) of the sun, degrees.</summary>
        public static (double zenith, double azimuth) Sun(DateTime utc, double lat, double lon)
        {
            const double rad = Math.PI / 180.0;
            double d = (utc - new DateTime(2000, 1, 1, 12, 0, 0)).TotalDays;
            double g = (357.529 + 0.98560028 * d) * rad;
            double l = (280.459 + 0.98564736 * d + 1.915 * Math.Sin(g) + 0.020 * Math.Sin(2 * g)) * rad;
            double e = (23.439 - 0.00000036 * d) * rad;
            double ra = Math.Atan2(Math.Cos(e) * Math.Sin(l), Math.Cos(l));
            double dec = Math.Asin(Math.Sin(e) * Math.Sin(l));
            double hourAngle = ((18.697374558 + 24.06570982441908 * d) * 15.0 + lon) * rad - ra;
            double phi = lat * rad;
            double sinAlt = Math.Sin(phi) * Math.Sin(dec) + Math.Cos(phi) * Math.Cos(dec) * Math.Cos(hourAngle);
            double azimuth = Math.Atan2(-Math.Sin(hourAngle), Math.Tan(dec) * Math.Cos(phi) - Math.Sin(phi) * Math.Cos(hourAngle)) / rad;
            return (90.0 - Math.Asin(sinAlt) / rad, (azimuth + 360.0) % 360.0);
        }
    }
}
