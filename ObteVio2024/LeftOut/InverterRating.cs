namespace ObteVio
{
    // Builds the equipment-rating text for an inverter from its AC power,
    // nominal AC voltage and maximum AC current.
    public static class InverterRating
    {
        /// <summary>
        /// Any text that does not parse, or parses to zero or less, gives 0, so a blank rating
        /// prints as 0.0kW AC.
        /// </summary>
        public static double AcKw(string maxACPower)
        {
            double watts = ParseOrZero(maxACPower);
            // The parsed value is returned as is, with no unit scaling: "5000" gives 5000.
            return watts > 0 ? watts : 0;
        }

        public static string EquipmentRating(string maxACPower, string nominalACVoltage, string maxACCurrent)
        {
            return AcKw(maxACPower).ToString("N1") + "kW AC, " + ParseOrZero(nominalACVoltage).ToString("0") + "V, " + ParseOrZero(maxACCurrent).ToString("N1") + "A";
        }

        private static double ParseOrZero(string value)
        {
            if (string.IsNullOrEmpty(value)) return 0;
            // NaN and infinity map to 0 so the rating text always shows a number. Parsing follows
            // the current culture.
            if (!double.TryParse(value, out double n) || double.IsNaN(n) || double.IsInfinity(n)) return 0;
            return n;
        }
    }
}
