/*
 * Decides the keep-out clearance from a prompt result and returns the value to keep, whether it
 * changed, and a message to print. The current value is first passed through
 * InverterPointRefiner.ResolveKeepOutClearanceL.
 */
namespace ObteVio
{
    public static class KeepOutClearanceSetting
    {
        public static (double Value, bool Changed, string Message) Decide(
            double current,
            double? input,
            bool cancelled)
        {
            current = InverterPointRefiner.ResolveKeepOutClearanceL(current);
            if (cancelled || !input.HasValue)
            {
                return Unchanged(current);
            }

            var value = input.Value;
            // This test runs before the NaN and infinity test. Positive infinity therefore gets
            // the "above 8" message, while NaN falls through to the plain unchanged message.
            if (value > 8)
            {
                return (current, false,
                    $"\nLEAFKEEPOUTCLEARANCE: {value} is above 8; unchanged at {current:0.##} module lengths.");
            }

            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
            {
                return Unchanged(current);
            }

            return (value, true, $"\nLEAFKEEPOUTCLEARANCE: set to {value:0.##} module lengths. Add All Inverters uses it on the next run.");
        }

        private static (double Value, bool Changed, string Message) Unchanged(double current)
            => (current, false, $"\nLEAFKEEPOUTCLEARANCE: unchanged at {current:0.##} module lengths.");
    }
}
