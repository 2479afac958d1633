using System;

namespace ObteVio
{
    /// <summary>
    /// Result of row spacing optimisation.
    /// </summary>
    public class RowSpacingResult
    {
        /// <summary>Minimum row pitch in metres with no inter-row shading in the no-shade window.</summary>
        public double MinPitchM { get; set; }

        /// <summary>Ground coverage ratio at minimum pitch (0–1).</summary>
        public double GCR { get; set; }

        /// <summary>Solar elevation at the worst-case hour on the design day (degrees).</summary>
        public double WorstCaseSolarElevationDeg { get; set; }

        /// <summary>Shadow length cast behind the row (metres).</summary>
        public double ShadowLengthBehindM { get; set; }

        /// <summary>Tilted frame footprint along slope axis (metres).</summary>
        public double FrameFootprintM { get; set; }

        /// <summary>Worst-case solar hour angle from solar noon (degrees).
        /// Negative = morning (before solar noon), positive = afternoon.</summary>
        public double WorstCaseHourAngleDeg { get; set; }

        /// <summary>Day of year used as design day (e.g. 172 = June 21).</summary>
        public int DesignDayOfYear { get; set; }
    }

    /// <summary>
    /// Computes minimum row pitch and ground coverage ratio (GCR) for a
    /// tracking or fixed-tilt PV array using standard solar geometry.
    /// </summary>
    public static class RowSpacingCalculator
    {
        /// <summary>
        /// Computes minimum row pitch such that no two rows cast shadow
        /// on each other during standard production hours (09:00–15:00).
        /// </summary>
        /// <param name="latitudeDeg">
        /// Site latitude in degrees (positive = northern hemisphere).
        /// </param>
        /// <param name="frameTiltDeg">
        /// Panel/module tilt angle from horizontal in degrees (0 = flat).
        /// </param>
        /// <param name="frameLengthM">
        /// Panel/module length along the slope axis in metres.
        /// </param>
        /// <param name="designDayOfYear">
        /// Day of year for shading design (1–365).
        /// Default 355 = December 21 (northern hemisphere winter solstice).
        /// Use 172 (June 21) for southern hemisphere design.
        /// </param>
        /// <param name="noShadeStartHour">Start of no-shade window in solar hours (default 9.0).</param>
        /// <param name="noShadeEndHour">End of no-shade window in solar hours (default 15.0).</param>
        /// <returns>Row spacing result, or null if the sun is below the horizon at either window boundary.</returns>
        public static RowSpacingResult ComputeMinimumPitch(
            double latitudeDeg,
            double frameTiltDeg,
            double frameLengthM,
            int    designDayOfYear  = 355,
            double noShadeStartHour = 9.0,
            double noShadeEndHour   = 15.0)
        {
            // Tilt must stay below 90 degrees; near 90 the horizontal footprint cos(tilt)
            // approaches zero and the GCR division loses meaning.
            if (frameTiltDeg < 0.0 || frameTiltDeg >= 90.0)
                throw new ArgumentException(
                    "frameTiltDeg must be in [0, 90).",
                    nameof(frameTiltDeg));

            if (frameLengthM <= 0.0)
                throw new ArgumentException(
                    "frameLengthM must be > 0.",
                    nameof(frameLengthM));

            if (noShadeStartHour >= noShadeEndHour)
                throw new ArgumentException(
                    "noShadeStartHour must be less than noShadeEndHour.",
                    nameof(noShadeStartHour));

            // Convert to radians
            double tiltRad = frameTiltDeg   * Math.PI / 180.0;
            double latRad  = latitudeDeg    * Math.PI / 180.0;
            // The declination is in degrees, so it is converted here to match the other radian
            // inputs.
            double decRad  = BacktrackingCalculator.SolarDeclination(designDayOfYear)
                           * Math.PI / 180.0;

            // Tilted frame footprint projected onto horizontal plane along slope axis
            double horizFootprint = frameLengthM * Math.Cos(tiltRad);
            // This is the height that casts the shadow; at zero tilt it is 0, so the pitch equals
            // the flat footprint and GCR is 1.
            double vertFootprint  = frameLengthM * Math.Sin(tiltRad); // elevation of frame top above its base

            // Evaluate shadow length at the two boundaries of the no-shade window.
            // The worst-case (longest shadow) occurs at one end of the window.
            double maxShadowLength    = 0.0;
            double worstElevationDeg  = 0.0;
            double worstShadowM       = 0.0;
            double worstHourAngle     = 0.0;

            // Only the two ends of the window are tested. On a given day the sun is lowest at the
            // window edge farthest from noon, but that holds only when the window does not
            // straddle noon on one side alone.
            double[] windowHours = { noShadeStartHour, noShadeEndHour };

            foreach (double hour in windowHours)
            {
                // 15 degrees per hour from solar noon; for example 9.0 gives -45 and 15.0 gives
                // +45.
                double hourAngleDeg = (hour - 12.0) * 15.0;
                double hourAngleRad = hourAngleDeg * Math.PI / 180.0;

                // Solar altitude
                double sinElev = Math.Sin(latRad) * Math.Sin(decRad)
                               + Math.Cos(latRad) * Math.Cos(decRad) * Math.Cos(hourAngleRad);

                // A boundary with the sun at or below the horizon means the sun rises or sets
                // inside the window (or is down all through it), where the shadow has no bound,
                // so no pitch keeps the window free of shade.
                if (sinElev <= 0.0)
                    return null; // sun below horizon at this hour

                double elevationRad = Math.Asin(sinElev);

                // Shadow cast horizontally by vertical height of frame top
                double shadowH = vertFootprint / Math.Tan(elevationRad);

                // Shadow adds to the tilted frame footprint horizontally
                double totalShadow = horizFootprint + shadowH;

                // Strict greater-than keeps the earlier boundary (the start hour) when both
                // shadows are equal, as in a window symmetric about noon.
                if (totalShadow > maxShadowLength)
                {
                    maxShadowLength   = totalShadow;
                    worstElevationDeg = elevationRad * 180.0 / Math.PI;
                    worstShadowM      = shadowH;
                    worstHourAngle    = hourAngleDeg;
                }
            }

            // Both boundaries were evaluated here and horizFootprint > 0 makes each shadow
            // positive, so this does not stay 0.
            if (maxShadowLength <= 0.0)
                return null; // degenerate input

            double minPitch = maxShadowLength;
            // Example: a 2 m frame at 20 degrees has a 1.879 m footprint; with a 3.5 m pitch the
            // GCR is 0.537.
            double gcr      = horizFootprint / minPitch;

            return new RowSpacingResult
            {
                MinPitchM                   = minPitch,
                GCR                         = gcr,
                WorstCaseSolarElevationDeg  = worstElevationDeg,
                ShadowLengthBehindM         = worstShadowM,
                FrameFootprintM             = horizFootprint,
                WorstCaseHourAngleDeg       = worstHourAngle,
                DesignDayOfYear             = designDayOfYear
            };
        }

        /// <summary>
        /// Computes the pitch corresponding to a target GCR, given a frame
        /// along-slope length and tilt angle. Inverse of the GCR constraint:
        /// pitch = (length * cos(tilt)) / gcr.
        /// </summary>
        /// <param name="frameLengthM">Panel length along the slope axis in metres.</param>
        /// <param name="frameTiltDeg">Panel tilt angle from horizontal in degrees.</param>
        /// <param name="targetGcr">Target ground coverage ratio in (0, 1).</param>
        /// <returns>Pitch in metres achieving the target GCR.</returns>
        public static double PitchFromGcr(double frameLengthM, double frameTiltDeg, double targetGcr)
        {
            // GCR is limited to (0, 1): zero would divide by zero, and 1 or more would mean rows
            // overlapping or touching.
            if (targetGcr <= 0.0 || targetGcr >= 1.0)
                throw new ArgumentException("targetGcr must be in (0, 1).", nameof(targetGcr));
            if (frameLengthM <= 0.0)
                throw new ArgumentException("frameLengthM must be > 0.", nameof(frameLengthM));

            double tiltRad = frameTiltDeg * Math.PI / 180.0;
            // Example: 2 m at 20 degrees with GCR 0.40 gives 1.879 / 0.40 = 4.70 m.
            return frameLengthM * Math.Cos(tiltRad) / targetGcr;
        }

        /// <summary>
        /// Computes GCR for a given pitch and along-slope frame length/tilt.
        /// </summary>
        /// <param name="frameLengthM">Panel length along the slope axis in metres.</param>
        /// <param name="frameTiltDeg">Panel tilt angle from horizontal in degrees.</param>
        /// <param name="pitchM">Row pitch in metres.</param>
        /// <returns>GCR for the given pitch.</returns>
        public static double GcrFromPitch(double frameLengthM, double frameTiltDeg, double pitchM)
        {
            // Tilt is not range checked here; a tilt above 90 degrees gives a negative GCR.
            if (pitchM <= 0.0)
                throw new ArgumentException("pitchM must be > 0.", nameof(pitchM));
            if (frameLengthM <= 0.0)
                throw new ArgumentException("frameLengthM must be > 0.", nameof(frameLengthM));

            double tiltRad = frameTiltDeg * Math.PI / 180.0;
            // Same relation as PitchFromGcr solved for GCR, so the two are exact inverses for the
            // same length and tilt.
            return frameLengthM * Math.Cos(tiltRad) / pitchM;
        }
    }
}
