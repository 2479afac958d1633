using System;

namespace ObteVio
{
    /// <summary>
    /// Result of minimum row-pitch calculation.
    /// </summary>
    public class RowSpacingResult
    {
        /// <summary>Minimum center-to-center row pitch (m) that avoids shading in the no-shade window on the design day.</summary>
        public double MinPitchM { get; set; }

        /// <summary>Ground Coverage Ratio = frame footprint / min pitch (output, 0–1).</summary>
        public double GCR { get; set; }

        /// <summary>Worst-case solar elevation angle (degrees) that drove the minimum pitch.</summary>
        public double WorstCaseSolarElevationDeg { get; set; }

        /// <summary>Shadow length behind the panel row (m) computed at the worst-case time.</summary>
        public double ShadowLengthBehindM { get; set; }

        /// <summary>Panel frame footprint projected onto the ground (m) = L * cos(frameTilt).</summary>
        public double FrameFootprintM { get; set; }

        /// <summary>Solar hour angle at which the worst case occurs (deg, negative=morning).</summary>
        public double WorstCaseHourAngleDeg { get; set; }

        /// <summary>Design day of year used (355 for winter solstice Dec 21).</summary>
        public int DesignDayOfYear { get; set; }
    }

    /// <summary>
    /// Computes the minimum center-to-center row pitch that keeps adjacent panel rows
    /// unshadowed during the no-shade window (e.g. 9am–3pm solar time) on the winter solstice.
    ///
    ///   MinPitch = max(footprint + shadow_behind_row)  over the no-shade window boundaries
    /// where the worst case is at one of the window boundary hours (lowest sun).
    ///
    /// GCR = footprint / MinPitch  (output, not input).
    /// </summary>
    public static class RowSpacingCalculator
    {
        /// <summary>
        /// Compute minimum row pitch for a single panel frame configuration.
        /// </summary>
        /// <param name="latitudeDeg">Site latitude (degrees, +N/-S).</param>
        /// <param name="frameTiltDeg">Panel frame tilt from horizontal (degrees, [0, 90)).</param>
        /// <param name="frameLengthM">Panel frame length in the slope direction (m).</param>
        /// <param name="designDayOfYear">Day of year for design evaluation (default 355 = Dec 21 winter solstice). For southern hemisphere, use 172 (Jun 21).</param>
        /// <param name="noShadeStartHour">Start hour of zero-shade window (solar hour, 0–24). Default 9.0 for 9:00 AM.</param>
        /// <param name="noShadeEndHour">End hour of zero-shade window (solar hour, 0–24). Default 15.0 for 3:00 PM.</param>
        /// <returns>Minimum pitch calculation result, or null if the sun is below the horizon at either window boundary.</returns>
        public static RowSpacingResult ComputeMinimumPitch(
            double latitudeDeg,
            double frameTiltDeg,
            double frameLengthM,
            int designDayOfYear = 355,
            double noShadeStartHour = 9.0,
            double noShadeEndHour = 15.0)
        {
            // Tilt 90 is excluded because the footprint L*cos(90°) would be 0 and GCR would divide
            // by it. A negative tilt would give a negative rise and so a negative shadow.
            if (frameTiltDeg < 0.0 || frameTiltDeg >= 90.0)
                throw new ArgumentException("frameTiltDeg must be in [0, 90).", nameof(frameTiltDeg));
            if (frameLengthM <= 0.0)
                throw new ArgumentException("frameLengthM must be > 0.", nameof(frameLengthM));
            // The start must come before the end, so a window can't wrap past midnight.
            if (noShadeStartHour >= noShadeEndHour)
                throw new ArgumentException("noShadeStartHour must be less than noShadeEndHour.", nameof(noShadeStartHour));

            double frameTiltRad = frameTiltDeg * Math.PI / 180.0;
            double latRad = latitudeDeg * Math.PI / 180.0;
            // Declination comes back in degrees and is converted here, as latitude is above.
            double decRad = BacktrackingCalculator.SolarDeclination(designDayOfYear) * Math.PI / 180.0;

            double cosTilt = Math.Cos(frameTiltRad);
            double sinTilt = Math.Sin(frameTiltRad);

            // Footprint of the frame projected onto the ground
            double frameFootprint = frameLengthM * cosTilt;
            // The vertical height of the upper edge above the lower edge. This is what casts the
            // shadow onto the next row.
            double frameRise = frameLengthM * sinTilt;

            // This holds the largest required pitch so far, not a shadow length. It starts at 0,
            // so a result of 0 means neither hour qualified.
            double maxShadow = 0.0;
            double worstCaseShadowLength = 0.0;
            double worstCaseHourAngle = 0.0;
            double worstCaseSolarElevation = 0.0;

            // Time window boundaries are the worst case (least sun is at the edges of the window)
            double[] candidateHours = { noShadeStartHour, noShadeEndHour };

            // Only the two boundary hours are tested. This assumes the sun is at its lowest at the
            // window edges, which holds when the window is on one side of solar noon or spans it.
            foreach (double solarHour in candidateHours)
            {
                // 15° per hour from solar noon. For example, 9.0 gives -45° and 15.0 gives +45°.
                double hourAngleDeg = (solarHour - 12.0) * 15.0;
                double hourAngleRad = hourAngleDeg * Math.PI / 180.0;

                double sinElev = Math.Sin(latRad) * Math.Sin(decRad)
                               + Math.Cos(latRad) * Math.Cos(decRad) * Math.Cos(hourAngleRad);

                // With the sun at or below the horizon, it rises or sets inside the window (or is
                // down all through it), where the shadow has no bound, so no pitch will do.
                if (sinElev <= 0.0)
                    return null; // sun below horizon at this hour

                double elevationAngleRad = Math.Asin(sinElev);

                // Shadow cast by the vertical rise of the frame behind it
                // shadow_length = frame_rise / tan(elevation)
                double shadowLength = frameRise / Math.Tan(elevationAngleRad);
                // Example: with L = 2 m, tilt 20° and elevation 15°, the footprint is 1.879 and
                // the rise is 0.684. The shadow is 0.684/0.268 = 2.553, so the pitch is 4.43 m.
                double requiredPitch = frameFootprint + shadowLength;

                // The strict > keeps the start hour when both hours need the same pitch.
                if (requiredPitch > maxShadow)
                {
                    maxShadow = requiredPitch;
                    worstCaseSolarElevation = elevationAngleRad * 180.0 / Math.PI;
                    worstCaseShadowLength = shadowLength;
                    worstCaseHourAngle = hourAngleDeg;
                }
            }

            // At tilt 0, the rise is 0 but the footprint is still above 0, so the result is not
            // null. Null comes only from a boundary with the sun down, above.
            if (maxShadow <= 0.0)
                return null; // no boundary evaluated

            double minPitch = maxShadow;
            // GCR is always in (0, 1], and it equals 1 when the tilt is 0.
            double gcr = frameFootprint / minPitch;

            return new RowSpacingResult
            {
                MinPitchM = minPitch,
                GCR = gcr,
                WorstCaseSolarElevationDeg = worstCaseSolarElevation,
                ShadowLengthBehindM = worstCaseShadowLength,
                FrameFootprintM = frameFootprint,
                WorstCaseHourAngleDeg = worstCaseHourAngle,
                DesignDayOfYear = designDayOfYear
            };
        }

        /// <summary>
        /// Compute pitch from a target GCR.  Useful for "what spacing gives 45% GCR?" queries.
        /// </summary>
        public static double PitchFromGcr(double frameLengthM, double frameTiltDeg, double targetGcr)
        {
            if (targetGcr <= 0.0 || targetGcr >= 1.0)
                throw new ArgumentException("targetGcr must be in (0, 1).", nameof(targetGcr));
            if (frameLengthM <= 0.0)
                throw new ArgumentException("frameLengthM must be > 0.", nameof(frameLengthM));
            // Example: L = 2 m, tilt 20° and GCR 0.4 give 1.879/0.4 = 4.70 m.
            return frameLengthM * Math.Cos(frameTiltDeg * Math.PI / 180.0) / targetGcr;
        }

        /// <summary>
        /// Compute GCR from a given pitch.
        /// </summary>
        public static double GcrFromPitch(double frameLengthM, double frameTiltDeg, double pitchM)
        {
            if (pitchM <= 0.0)
                throw new ArgumentException("pitchM must be > 0.", nameof(pitchM));
            if (frameLengthM <= 0.0)
                throw new ArgumentException("frameLengthM must be > 0.", nameof(frameLengthM));
            // Tilt is not range-checked here, so a tilt of 90° or more gives a GCR of zero or
            // below.
            return frameLengthM * Math.Cos(frameTiltDeg * Math.PI / 180.0) / pitchM;
        }
    }
}
