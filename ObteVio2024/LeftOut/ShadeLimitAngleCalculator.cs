using System;

namespace ObteVio
{
    /// <summary>
    /// Shade limit angle (SLA) math: converts an SLA and a maximum tracker tilt into the
    /// largest allowed ground coverage ratio (GCR) and the matching minimum row pitch, and
    /// derives both from the sun elevation at a site and time.
    ///
    /// <code>     GCR(SLA, maxTilt) = tan(SLA) / (sin(maxTilt) + tan(SLA) * cos(maxTilt))</code>
    /// <code>     pitch = collectorWidth / GCR</code>
    /// </summary>
    public static class ShadeLimitAngleCalculator
    {
        private const double DegToRad = Math.PI / 180.0;
        private const double RadToDeg = 180.0 / Math.PI;

        /// <summary>
        /// Maximum allowed GCR for the given SLA at maxTilt:
        ///     GCR = tan(SLA) / (sin(maxTilt) + tan(SLA) * cos(maxTilt))
        ///
        /// Edge cases:
        /// - slaDeg == 0 → return 0.0.
        /// - denominator ≤ 0 → return 1.0.
        /// - slaDeg must be in [0, 90) and maxTiltDeg in (0, 90), otherwise ArgumentException.
        /// Result is clamped to [0, 1].
        /// </summary>
        public static double MaxGcrForSla(double slaDeg, double maxTiltDeg)
        {
            // Any SLA of 90 or more is rejected, because tan(SLA) is unbounded as the angle
            // approaches 90.
            if (slaDeg < 0.0 || slaDeg >= 90.0)
            {
                throw new ArgumentException("slaDeg must be in [0, 90).", nameof(slaDeg));
            }
            if (maxTiltDeg <= 0.0 || maxTiltDeg >= 90.0)
            {
                throw new ArgumentException("maxTiltDeg must be in (0, 90).", nameof(maxTiltDeg));
            }

            // An SLA of 0 gives tan = 0 and therefore GCR 0. Returning it early keeps
            // MinPitchForSla out of a division by zero.
            if (slaDeg == 0.0)
            {
                return 0.0;  // No shading tolerance — callers must guard against dividing by it.
            }

            double tanSla = Math.Tan(slaDeg * DegToRad);
            double sinTilt = Math.Sin(maxTiltDeg * DegToRad);
            double cosTilt = Math.Cos(maxTiltDeg * DegToRad);

            double denom = sinTilt + tanSla * cosTilt;
            // Once the input checks pass, sin(maxTilt) is positive and tan(SLA) times cos(maxTilt)
            // is not negative, so this branch is only reachable through floating-point edge cases.
            if (denom <= 0.0)
            {
                // Degenerate denominator: clamp to GCR = 1.
                return 1.0;
            }

            // Worked example: with SLA 30 and tilt 60, tan(30) = 0.577 and sin(60) + 0.577 ×
            // cos(60) = 0.866 + 0.289 = 1.155. That gives a GCR of 0.5.
            double gcr = tanSla / denom;
            // Clamp to [0, 1] against floating-point drift.
            if (gcr < 0.0) gcr = 0.0;
            if (gcr > 1.0) gcr = 1.0;
            return gcr;
        }

        /// <summary>
        /// Minimum row pitch (same units as <paramref name="crossAxisM"/>) for the given SLA at
        /// maxTilt:
        ///
        ///     pitch = collectorWidth / GCR
        ///
        /// Returns positive infinity when the GCR is 0 (SLA == 0).
        /// </summary>
        public static double MinPitchForSla(double slaDeg, double crossAxisM, double maxTiltDeg)
        {
            if (crossAxisM <= 0.0)
            {
                throw new ArgumentException("crossAxisM must be > 0.", nameof(crossAxisM));
            }
            double gcr = MaxGcrForSla(slaDeg, maxTiltDeg);
            if (gcr <= 0.0)
            {
                // gcr==0 only at SLA==0; return infinity instead of dividing by zero.
                return double.PositiveInfinity;
            }
            // Worked example: a 2.1 m collector at GCR 0.5 needs a minimum pitch of 4.2.
            return crossAxisM / gcr;
        }

        /// <summary>
        /// Evaluates the sun position at the site and <see cref="ShadeLimitAutoInput.DesignUtc"/>.
        /// In daylight the sun elevation is used as the SLA to derive the max GCR and min pitch
        /// at <see cref="ShadeLimitAutoInput.MaxTiltDeg"/>; at night MaxGcr is 0 and MinPitchM is
        /// infinity.
        /// </summary>
        public static ShadeLimitAutoResult AutoCalculate(ShadeLimitAutoInput input)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }
            if (input.ModuleCrossAxisM <= 0.0)
            {
                throw new ArgumentException("ModuleCrossAxisM must be > 0.", nameof(input));
            }
            // Tilt is validated up front so that bad input throws even at night, when MaxGcrForSla
            // would never be reached.
            if (input.MaxTiltDeg <= 0.0 || input.MaxTiltDeg >= 90.0)
            {
                throw new ArgumentException("MaxTiltDeg must be in (0, 90).", nameof(input));
            }

            SunPosition sun = SunPositionCalculator.Calculate(
                input.LatitudeDeg, input.LongitudeDeg, input.DesignUtc);

            var result = new ShadeLimitAutoResult
            {
                SunElevationDeg = sun.ElevationDeg,
                SunAzimuthDeg = sun.AzimuthDeg,
                IsDaytime = !sun.IsNighttime,
            };

            // An elevation of 0 or below is handled as night even when the night flag is false,
            // because it would otherwise become an SLA of 0.
            if (sun.IsNighttime || sun.ElevationDeg <= 0.0)
            {
                // Nighttime → no GCR limit from the sun.
                result.MaxGcr = 0.0;
                result.MinPitchM = double.PositiveInfinity;
                return result;
            }

            // Daytime — clamp elevation into [0, 90) for the inverse formula.
            double elev = Math.Min(89.999, Math.Max(0.0, sun.ElevationDeg));

            result.MaxGcr = ShadeLimitAngleCalculator.MaxGcrForSla(
                slaDeg: elev,
                maxTiltDeg: input.MaxTiltDeg);

            result.MinPitchM = result.MaxGcr > 0.0
                ? input.ModuleCrossAxisM / result.MaxGcr
                : double.PositiveInfinity;

            return result;
        }
    }

    /// <summary>Input for the auto-calculate gate.</summary>
    public sealed class ShadeLimitAutoInput
    {
        public double LatitudeDeg { get; set; }
        public double LongitudeDeg { get; set; }
        /// <summary>
        /// Time at which to evaluate the sun position. Pass
        /// <see cref="System.DateTime.UtcNow"/> for a real-time run; pass a fixed UTC for
        /// deterministic demos / tests.
        /// </summary>
        public System.DateTime DesignUtc { get; set; }
        /// <summary>Collector cross-axis width in meters. Must be &gt; 0.</summary>
        public double ModuleCrossAxisM { get; set; }
        /// <summary>Maximum tracker tilt in degrees; must be in (0, 90).</summary>
        public double MaxTiltDeg { get; set; }
    }

    /// <summary>Output of the auto-calculate gate.</summary>
    public sealed class ShadeLimitAutoResult
    {
        /// <summary>Solar elevation at the site and time.</summary>
        public double SunElevationDeg { get; set; }
        /// <summary>Solar azimuth at the site and time.</summary>
        public double SunAzimuthDeg { get; set; }
        /// <summary>True unless the sun position is flagged as nighttime.</summary>
        public bool IsDaytime { get; set; }
        /// <summary>
        /// Max GCR using the sun elevation as SLA at the chosen max tilt, in [0, 1].
        /// 0 at night.
        /// </summary>
        public double MaxGcr { get; set; }
        /// <summary>Min pitch in the same length units as ModuleCrossAxisM
        /// (= ModuleCrossAxisM / MaxGcr). Infinity when MaxGcr is 0.</summary>
        public double MinPitchM { get; set; }
    }
}
