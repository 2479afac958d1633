/*
 * Turns inverter nameplate strings into numbers and a display rating. Missing, unparsable, NaN or
 * infinite values are treated as zero, so the formatting never fails on bad input.
 */
namespace ObteVio
{
    public static class InverterRating
    {
        public static double AcKw(string maxACPower)
        {
            double acKw = ParseOrZero(maxACPower);
            // Negative parsed power is clamped to zero; for example "-3" gives 0.0.
            return acKw > 0.0 ? acKw : 0.0;
        }

        public static string EquipmentRating(
            string maxACPower,
            string nominalACVoltage,
            string maxACCurrent)
        {
            double acKw = AcKw(maxACPower);
            double nominalV = ParseOrZero(nominalACVoltage);
            double maxA = ParseOrZero(maxACCurrent);
            // For example, 5, 240 and 21 format as "5.0kW AC, 240V, 21.0A". The voltage is rounded
            // to a whole number, while power and current keep one decimal.
            return acKw.ToString("N1") + "kW AC, " + nominalV.ToString("0") + "V, " + maxA.ToString("N1") + "A";
        }

        private static double ParseOrZero(string value)
        {
            if (string.IsNullOrEmpty(value))
                return 0.0;
            double parsed;
            return double.TryParse(value, out parsed) &&
                   !double.IsNaN(parsed) && !double.IsInfinity(parsed)
                ? parsed
                : 0.0;
        }
    }
}
