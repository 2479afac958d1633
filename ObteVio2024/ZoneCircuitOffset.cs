using System;

namespace ObteVio
{
    /// <summary>
    /// Adds the zone offset to measured circuit feet once per home-run leg.
    /// </summary>
    public static class ZoneCircuitOffset
    {
        /// <summary>
        /// Adds `zoneOffsetDrawingUnits / 12 * homerunCount` feet to
        /// `circuitLengthFt`. The zone offset is taken in inches.
        /// Throws for NaN or infinite lengths and for a negative homerunCount.
        /// </summary>
        public static double AdjustedCircuitFeet(
            double circuitLengthFt,
            double zoneOffsetDrawingUnits,
            int homerunCount = 2)
        {
            // Zero and negative lengths are allowed; only non-finite values are rejected.
            if (double.IsNaN(circuitLengthFt) || double.IsInfinity(circuitLengthFt))
            {
                throw new ArgumentOutOfRangeException("circuitLengthFt");
            }
            if (double.IsNaN(zoneOffsetDrawingUnits) || double.IsInfinity(zoneOffsetDrawingUnits))
            {
                throw new ArgumentOutOfRangeException("zoneOffsetDrawingUnits");
            }
            if (homerunCount < 0)
            {
                throw new ArgumentOutOfRangeException("homerunCount");
            }

            // The default of two legs covers both ends of a home run. Example: 100 ft with a
            // 24-inch offset gives 100 + 2 × 2 = 104 ft.
            return circuitLengthFt + (zoneOffsetDrawingUnits / 12.0) * homerunCount;
        }
    }
}
