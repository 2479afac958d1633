using System;
using System.Globalization;

namespace ObteVio
{
    /// <summary>
    /// Pure rule for the ground-coverage-ratio command prompt. GCR is a fraction in
    /// (0,1) — NOT a percent — and the prompt must say so and re-prompt on anything
    /// else rather than silently accepting bad input.
    /// </summary>
    public static class GcrPrompt
    {
        // Exclusive bounds: 0 would divide by zero in block sizing, >= 1 is > 100% coverage.
        public const double MinExclusive = 0.0;
        public const double MaxExclusive = 1.0;

        public const double SuggestedDefault = 0.40;

        // Hard cap so a pathological (or test-scripted) input stream can never loop forever.
        public const int MaxAttempts = 64;

        public static bool IsInRange(double gcr)
        {
            // Both ends are exclusive and NaN compares false, so 0, 1 and NaN are all rejected.
            return gcr > MinExclusive && gcr < MaxExclusive;
        }

        public static string Label(bool derivedFromLeafSpacing)
        {
            return derivedFromLeafSpacing
                ? "\nTarget GCR (Ground Coverage Ratio, fraction 0-1) [from LEAFSPACING]: "
                : "\nTarget GCR (Ground Coverage Ratio, fraction 0-1, e.g. 0.40 = 40%): ";
        }

        public static string RejectMessage(double entered)
        {
            if (double.IsNaN(entered))
                return "GCR must be a fraction between 0 and 1 (exclusive). Try again.";

            // The invariant text form keeps culture from changing the decimal
            // separator inside the message.
            string shown = entered.ToString("0.###", CultureInfo.InvariantCulture);

            // Values from 1 to 100 are read as a likely percentage, e.g. 40 suggests 0.4; anything
            // above 100 or below 0 gets the generic out-of-range message.
            if (entered >= MaxExclusive && entered <= 100.0)
            {
                // "0.####" keeps enough places for entries like 12.5, shown as 0.125.
                string suggested = (entered / 100.0).ToString("0.####", CultureInfo.InvariantCulture);
                return $"GCR must be a fraction between 0 and 1 (exclusive), not a percentage. {shown} looks like a percentage - enter {suggested} for {shown}%. Try again.";
            }

            return $"GCR must be a fraction between 0 and 1 (exclusive). {shown} is out of range. Try again.";
        }

        /// <summary>
        /// Drives the prompt loop through injected delegates (seam for tests and the
        /// CLI command): every value out of (0,1) is reported and re-asked.
        /// </summary>
        public static bool TryResolve(Func<double?> readEntry, Action<string> writeMessage, out double gcr)
        {
            if (readEntry == null) throw new ArgumentNullException(nameof(readEntry));
            if (writeMessage == null) throw new ArgumentNullException(nameof(writeMessage));

            gcr = 0.0;
            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                double? entry = readEntry();
                // Null means the user declined, not a bad value, so no message is written and gcr
                // stays 0.
                if (entry == null) return false; // declined/cancelled keeps the caller's fallback

                if (IsInRange(entry.Value))
                {
                    gcr = entry.Value;
                    return true;
                }

                // Rejected entries are reported but do not end the loop until MaxAttempts is
                // reached.
                writeMessage(RejectMessage(entry.Value));
            }

            // Cap reached: warn instead of silently looping (or silently deciding).
            writeMessage($"No valid GCR after {MaxAttempts} attempts - cancelled. GCR is a fraction between 0 and 1 (exclusive).");
            // gcr is still 0.0 here; callers must check the return value.
            return false;
        }
    }
}
