/*
 * Converts between ratio text of the form "N:1" and its positive integer numerator N.
 */
using System.Globalization;

namespace ObteVio
{
    public static class OptimizerRatio
    {
        public static int? ParseNumerator(string ratio)
        {
            if (string.IsNullOrWhiteSpace(ratio))
                return null;
            // Only the left side is read, so "3:x" gives 3, while "3", "1:2:3" and "0:1" give
            // null.
            var parts = ratio.Split(':');
            if (parts.Length != 2)
                return null;
            var left = parts[0].Trim();
            if (left.Length == 0)
                return null;
            if (!int.TryParse(left, out var value))
                return null;
            if (value <= 0)
                return null;
            return value;
        }

        public static string FormatRatio(int numerator)
        {
            // FormatRatio(0) and FormatRatio(-2) both give "1:1".
            if (numerator <= 0)
                return "1:1";
            return numerator.ToString(CultureInfo.InvariantCulture) + ":1";
        }
    }
}
