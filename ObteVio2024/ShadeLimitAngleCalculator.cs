/*
 * Relates the shade limit angle S, maximum tracker tilt T, ground coverage ratio and row pitch.
 * MaxGcrForSla computes tan S / (sin T + tan S · cos T), and MinPitchForSla divides the cross-axis
 * module width by that ratio. AutoCalculate takes S from the sun elevation that
 * SunPositionCalculator gives for a site and UTC time. For S = 30 and T = 60 this is 0.57735 /
 * (0.86603 + 0.28868) = 0.5, so a 2.10 m module needs a 4.2 m pitch.
 */
using System;

namespace ObteVio
{
    /// <summary>
    /// Shade Limit Angle forward/inverse + AutoCalculate helpers.
    /// </summary>
    public sealed class ShadeLimitAutoInput
    {
        public double LatitudeDeg { get; set; }
        public double LongitudeDeg { get; set; }
        public DateTime DesignUtc { get; set; }
        public double ModuleCrossAxisM { get; set; }
        public double MaxTiltDeg { get; set; }
    }

    public sealed class ShadeLimitAutoResult
    {
        public double SunElevationDeg { get; set; }
        public double SunAzimuthDeg { get; set; }
        public bool IsDaytime { get; set; }
        public double MaxGcr { get; set; }
        public double MinPitchM { get; set; }
    }

    public static class ShadeLimitAngleCalculator
    {
        private const double DegToRad = Math.PI / 180.0;
        private const double RadToDeg = 180.0 / Math.PI;

        public static double MaxGcrForSla(double slaDeg, double maxTiltDeg)
        {
            if (slaDeg < 0.0 || slaDeg >= 90.0)
                throw new ArgumentException("slaDeg must be in [0, 90).", nameof(slaDeg));
            if (maxTiltDeg <= 0.0 || maxTiltDeg >= 90.0)
                throw new ArgumentException("maxTiltDeg must be in (0, 90).", nameof(maxTiltDeg));
            // A zero angle gives a ratio of 0, which MinPitchForSla and AutoCalculate turn into an
            // infinite pitch.
            if (slaDeg == 0.0)
                return 0.0;

            double tanS = Math.Tan(slaDeg * DegToRad);
            double sinTm = Math.Sin(maxTiltDeg * DegToRad);
            double cosTm = Math.Cos(maxTiltDeg * DegToRad);
            double denom = sinTm + tanS * cosTm;
            if (denom <= 0.0)
                return 1.0;

            double g = tanS / denom;
            if (g < 0.0) g = 0.0;
            if (g > 1.0) g = 1.0;
            return g;
        }

        public static double MinPitchForSla(double slaDeg, double crossAxisM, double maxTiltDeg)
        {
            if (crossAxisM <= 0.0)
                throw new ArgumentException("crossAxisM must be > 0.", nameof(crossAxisM));
            double gcr = MaxGcrForSla(slaDeg, maxTiltDeg);
            if (gcr <= 0.0)
                return double.PositiveInfinity;
            return crossAxisM / gcr;
        }

        public static ShadeLimitAutoResult AutoCalculate(ShadeLimitAutoInput input)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));
            if (input.ModuleCrossAxisM <= 0.0)
                throw new ArgumentException("ModuleCrossAxisM must be > 0.", nameof(input));
            if (input.MaxTiltDeg <= 0.0 || input.MaxTiltDeg >= 90.0)
                throw new ArgumentException("MaxTiltDeg must be in (0, 90).", nameof(input));

            SunPosition sun = SunPositionCalculator.Calculate(
                input.LatitudeDeg, input.LongitudeDeg, input.DesignUtc);

            var result = new ShadeLimitAutoResult
            {
                SunElevationDeg = sun.ElevationDeg,
                SunAzimuthDeg = sun.AzimuthDeg,
                IsDaytime = !sun.IsNighttime
            };

            // At night, or with the sun at or below the horizon, the sun fields are still filled,
            // but the result holds ratio 0 and infinite pitch.
            if (sun.IsNighttime || sun.ElevationDeg <= 0.0)
            {
                result.MaxGcr = 0.0;
                result.MinPitchM = double.PositiveInfinity;
                return result;
            }

            // Elevation is capped at 89.999 because MaxGcrForSla throws for angles of 90 or more.
            double elevClamped = Math.Min(89.999, Math.Max(0.0, sun.ElevationDeg));
            result.MaxGcr = MaxGcrForSla(elevClamped, input.MaxTiltDeg);
            result.MinPitchM = result.MaxGcr > 0.0
                ? input.ModuleCrossAxisM / result.MaxGcr
                : double.PositiveInfinity;
            return result;
        }
    }
}
