using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// One row of the tracker backtracking schedule output table.
    /// </summary>
    public class BacktrackingTableEntry
    {
        /// <summary>Hour angle in decimal degrees (0 = solar noon, negative = morning).</summary>
        public double HourAngleDeg { get; set; }

        /// <summary>Ideal tracking angle before backtracking correction, degrees.</summary>
        public double IdealAngleDeg { get; set; }

        /// <summary>Backtracking-corrected tracking angle, degrees.</summary>
        public double BacktrackAngleDeg { get; set; }

        /// <summary>True when |BacktrackAngleDeg| &lt; |IdealAngleDeg| by more than 0.01°.</summary>
        public bool IsBacktracking =>
            Math.Abs(BacktrackAngleDeg) < Math.Abs(IdealAngleDeg) - 0.01;
    }

    /// <summary>
    /// Tracker shade-limited backtracking calculator.
    /// All inputs and outputs in decimal degrees.
    /// </summary>
    public static class BacktrackingCalculator
    {
        // ─────────────────────────────────────────────────────────────────────
        //  Solar geometry: ideal (non-shaded) tracker tilt angle
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Ideal (non-shaded) single-axis tracker tilt angle in degrees,
        /// measured from horizontal. Positive = west tilt (afternoon),
        /// negative = east tilt (morning).
        ///
        /// Formula: atan2( cos(δ)·sin(ω),  cos(φ)·cos(ω)·cos(δ) + sin(φ)·sin(δ) )
        /// where δ = declination, φ = latitude, ω = hour angle,
        /// all in radians.
        ///
        /// hourAngleDeg convention: 0 = solar noon, therefore
        /// hourAngle = (TrueSolarTime_hr − 12) × 15°.
        /// </summary>
        public static double IdealTrackingAngle(
            double hourAngleDeg,
            double latitudeDeg,
            double declinationDeg = 0.0)
        {
            // Trigonometric functions take radians, so every input is converted first.
            double omega = hourAngleDeg * System.Math.PI / 180.0;
            double phi   = latitudeDeg  * System.Math.PI / 180.0;
            double delta = declinationDeg * System.Math.PI / 180.0;

            double sinOmega = System.Math.Sin(omega);
            double cosOmega = System.Math.Cos(omega);
            double sinPhi   = System.Math.Sin(phi);
            double cosPhi   = System.Math.Cos(phi);
            double sinDelta = System.Math.Sin(delta);
            double cosDelta = System.Math.Cos(delta);

            double num = cosDelta * sinOmega;
            // When φ = δ = 0 this reduces to cos ω. At ω = ±90° it is close to zero.
            double den = cosOmega * cosPhi * cosDelta + sinPhi * sinDelta;

            // Near-zero denominator: the tilt is ±90°.
            if (System.Math.Abs(den) < 1e-9)
                return 90.0 * System.Math.Sign(num);

            // Atan2 keeps the sign of the numerator, so morning hour angles (ω < 0) give an east
            // (negative) tilt.
            double rad = System.Math.Atan2(num, den);
            return rad * 180.0 / System.Math.PI;
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Backtracking: shade-limited tilt angle
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Shade-limited (backtracking) tracker tilt angle in degrees.
        ///
        /// When the sun is low enough that the ideal tilt would cause adjacent
        /// rows to shade each other, the tracker backs off from the ideal tilt
        /// to prevent inter-row shading.
        ///
        ///   limit = |idealAngle| − acos( cos(idealAngle) / gcr )
        ///   backtrackAngle = min(|idealAngle|, limit) × sign(idealAngle)
        ///
        /// gcr is the Ground Coverage Ratio = module_width / row_pitch. Must be
        /// strictly between 0 and 1.
        /// </summary>
        public static double BacktrackingAngle(
            double hourAngleDeg,
            double latitudeDeg,
            double gcr,
            double declinationDeg = 0.0)
        {
            // Both bounds are excluded: gcr = 0 and gcr = 1 are rejected as well as values
            // outside.
            if (gcr <= 0.0 || gcr >= 1.0)
                throw new ArgumentException("gcr must be in the open interval (0, 1).", nameof(gcr));

            double idealAngle = IdealTrackingAngle(hourAngleDeg, latitudeDeg, declinationDeg);

            // Avoid division by zero when ideal angle is near ±90°
            double cosIdeal = System.Math.Cos(idealAngle * System.Math.PI / 180.0);
            // When the ideal tilt is near ±90°, the division below would blow up. The row is sent
            // flat instead.
            if (System.Math.Abs(cosIdeal) < 1e-9)
                return 0.0;

            // For example, an ideal angle of 60° has cosine 0.5, so gcr 0.5 gives an argument of
            // 1, shading just begins, and the ideal tilt is kept.
            double acosArg = cosIdeal / gcr;

            // Out of acos range — no inter-row shading, keep the ideal tilt.
            if (acosArg >= 1.0)
                return idealAngle;

            // The limit is never negative, since cos(idealAngle) / gcr ≥ cos(idealAngle).
            double limitAngle = System.Math.Abs(idealAngle)
                - System.Math.Acos(acosArg) * 180.0 / System.Math.PI;

            // Apply limit only to the forward-shade side (sign(idealAngle))
            return System.Math.Abs(idealAngle) > limitAngle
                ? limitAngle * System.Math.Sign(idealAngle)
                : idealAngle;
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Table generation (hour angle −90° to +90° in 15° steps)
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Generate a backtracking schedule from hour angle −90° to +90° at
        /// 15° (one-hour) intervals for a single tracker position.
        /// </summary>
        public static List<BacktrackingTableEntry> GenerateTable(
            double latitudeDeg,
            double gcr,
            double declinationDeg = 0.0)
        {
            var result = new List<BacktrackingTableEntry>();

            // Stepping the double by 15 is exact in binary, so +90 is reached and included.
            for (double hourAngle = -90.0; hourAngle <= 90.0; hourAngle += 15.0)
            {
                double ideal = IdealTrackingAngle(hourAngle, latitudeDeg, declinationDeg);
                double backtrack = BacktrackingAngle(hourAngle, latitudeDeg, gcr, declinationDeg);

                result.Add(new BacktrackingTableEntry
                {
                    HourAngleDeg    = hourAngle,
                    IdealAngleDeg   = ideal,
                    BacktrackAngleDeg = backtrack,
                });
            }

            return result;
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Solar declination (Spencer 1971)
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Solar declination in degrees for day-of-year using the Spencer (1971)
        /// Fourier series (computed in radians, then converted to degrees).
        /// </summary>
        public static double SolarDeclination(int dayOfYear)
        {
            // gamma = 2π(N-1)/365 — fractional year angle in radians
            double gammaRad = 2.0 * System.Math.PI * (dayOfYear - 1) / 365.0;

            // Spencer (1971) Fourier series; result in radians, then
            // converted to degrees.
            return 180.0 / System.Math.PI * (
                  0.006918
                - 0.399912 * System.Math.Cos(gammaRad)
                + 0.070257 * System.Math.Sin(gammaRad)
                - 0.006758 * System.Math.Cos(2.0 * gammaRad)
                + 0.000907 * System.Math.Sin(2.0 * gammaRad)
                - 0.002697 * System.Math.Cos(3.0 * gammaRad)
                + 0.00148 * System.Math.Sin(3.0 * gammaRad));
        }

        /// <summary>
        /// Shade-limit angle in degrees for the given ground coverage ratio and
        /// maximum tilt:
        /// <code>
        ///   θ     = maxTilt in radians
        ///   denom = 1 − gcr × cos(θ)
        ///   limit = atan( gcr × sin(θ) / denom )   (90° when denom ≤ 0)
        /// </code>
        /// gcr must lie in (0, 1) and maxTiltDeg in (0°, 90°); otherwise an
        /// <see cref="ArgumentException"/> is thrown.
        /// </summary>
        public static double ComputeShadeLimitAngle(double gcr, double maxTiltDeg)
        {
            if (gcr <= 0.0 || gcr >= 1.0)
                throw new ArgumentException("gcr must be in the open interval (0, 1).", nameof(gcr));

            if (maxTiltDeg <= 0.0 || maxTiltDeg >= 90.0)
                throw new ArgumentException("maxTiltDeg must be in the open interval (0°, 90°).", nameof(maxTiltDeg));

            double thetaRad = maxTiltDeg * System.Math.PI / 180.0;
            double sintheta = System.Math.Sin(thetaRad);
            double costheta = System.Math.Cos(thetaRad);

            // With gcr in (0,1) and maxTiltDeg in (0,90), gcr·cos θ is below 1, so this branch
            // can't trigger after validation.
            double denom = 1.0 - gcr * costheta;

            if (denom <= 0.0)
                return 90.0;

            // For example, gcr 0.5 and a 60° tilt give atan(0.433/0.75) ≈ 30°.
            double alphaRad = Math.Atan(gcr * sintheta / denom);
            return alphaRad * 180.0 / Math.PI;
        }
    }
}
