namespace ObteVio {
    /// <summary>
    /// Pure, testable inverter-count math. Inputs are plain ints; outputs carry a
    /// Success/Error shape so callers can branch without try/catch.
    /// </summary>
    public static class EquipmentSizing {

        /// <summary>
        /// Result of computing the inverter count needed to host the supplied string count.
        /// </summary>
        public sealed class InverterCountResult {
            public bool Success { get; set; }
            public int NumInverters { get; set; }
            public int Remainder { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Number of inverters needed when each inverter accepts up to
        /// <paramref name="stringsPerInverter"/> strings.
        ///
        /// We treat the capacity as a hard per-inverter cap (no headroom target). If the
        /// total string count is exactly divisible by the capacity we report the exact
        /// quotient; otherwise we round up so the design always has enough hardware.
        /// Callers that want a soft headroom factor can multiply
        /// <paramref name="stringsPerInverter"/> beforehand.
        /// </summary>
        public static InverterCountResult ComputeInverterCount(int totalStrings, int stringsPerInverter) {
            var r = new InverterCountResult();

            // A zero capacity would divide by zero, and a negative capacity would give a
            // meaningless count, so both return an error.
            if (stringsPerInverter <= 0) {
                r.Success = false;
                r.ErrorMessage =
                    $"Strings-per-inverter capacity is {stringsPerInverter} (must be > 0). " +
                    "Confirm the inverter SKU has populated MPPT count, strings per MPPT, and " +
                    "(if using combiner boxes) DC inputs per combiner.";
                return r;
            }

            if (totalStrings < 0) {
                r.Success = false;
                r.ErrorMessage = $"Total string count is negative ({totalStrings}).";
                return r;
            }

            // Rounds up; for example 25 strings at 8 per inverter gives 3 full inverters plus a
            // remainder of 1, so 4. Zero strings gives 0.
            int numInverters = totalStrings / stringsPerInverter;
            int remainder = totalStrings % stringsPerInverter;
            if (remainder != 0) numInverters += 1;

            r.Success = true;
            r.NumInverters = numInverters;
            // The remainder is the size of the last partial inverter's load, not its spare
            // capacity.
            r.Remainder = remainder;
            return r;
        }
    }
}
