// Stand-in for AutoCAD (AutoCAD is not rebuilt): Autodesk.AutoCAD.Runtime.Converter's distance text
// conversions and the DistanceUnitFormat enum, which the settings forms use to show and read
// distances in the drawing's units (LUNITS / LUPREC); and the ribbon's RibbonRowBreak.
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Autodesk.AutoCAD.Runtime
{
    public enum DistanceUnitFormat
    {
        Current = 0,
        Scientific = 1,
        Decimal = 2,
        Engineering = 3,
        Architectural = 4,
        Fractional = 5
    }

    public static partial class Converter
    {
        /// <summary>Formats a distance as AutoCAD does; Current uses LUNITS, precision -1 uses LUPREC.</summary>
        public static string DistanceToString(double value, DistanceUnitFormat format, int precision)
        {
            if (format == DistanceUnitFormat.Current) format = (DistanceUnitFormat)Convert.ToInt32(AcadStandIn.SystemVariables.Get("LUNITS"));
            if (precision < 0) precision = Convert.ToInt32(AcadStandIn.SystemVariables.Get("LUPREC"));
            var inv = CultureInfo.InvariantCulture;
            switch (format)
            {
                case DistanceUnitFormat.Scientific:
                    return value.ToString("0." + new string('0', precision) + "E+00", inv);
                case DistanceUnitFormat.Engineering:
                {
                    int feet = (int)Math.Truncate(value / 12.0);
                    double inches = Math.Abs(value - feet * 12.0);
                    return (value < 0 && feet == 0 ? "-" : "") + feet + "'-" + inches.ToString("0." + new string('0', precision), inv).TrimEnd('.') + "\"";
                }
                case DistanceUnitFormat.Architectural:
                {
                    int feet = (int)Math.Truncate(value / 12.0);
                    return (value < 0 && feet == 0 ? "-" : "") + feet + "'-" + Fraction(Math.Abs(value - feet * 12.0), precision) + "\"";
                }
                case DistanceUnitFormat.Fractional:
                    return (value < 0 ? "-" : "") + Fraction(Math.Abs(value), precision);
                default:
                    return Math.Round(value, Math.Min(precision, 15)).ToString("0." + new string('0', precision), inv);
            }
        }

        /// <summary>Reads a distance typed in decimal, scientific, feet-inch or fractional form; bad text throws eInvalidInput.</summary>
        public static double StringToDistance(string value, DistanceUnitFormat format)
        {
            string s = (value ?? "").Trim();
            var inv = CultureInfo.InvariantCulture;
            if (double.TryParse(s, NumberStyles.Float, inv, out double plain)) return plain;
            var m = Regex.Match(s, "^(-)?(?:(\\d+(?:\\.\\d+)?)')?-?\\s*(?:(\\d+(?:\\.\\d+)?)(?:\\s+|-)?)?(?:(\\d+)/(\\d+))?\"?$");
            if (s.Length > 0 && m.Success && (m.Groups[2].Success || m.Groups[3].Success || m.Groups[4].Success)
                && (!m.Groups[5].Success || m.Groups[5].Value != "0"))
            {
                double feet = m.Groups[2].Success ? double.Parse(m.Groups[2].Value, inv) : 0;
                double inches = m.Groups[3].Success ? double.Parse(m.Groups[3].Value, inv) : 0;
                if (m.Groups[4].Success) inches += double.Parse(m.Groups[4].Value, inv) / double.Parse(m.Groups[5].Value, inv);
                double total = feet * 12.0 + inches;
                return m.Groups[1].Success ? -total : total;
            }
            throw new Exception(ErrorStatus.InvalidInput, "eInvalidInput");
        }

        private static string Fraction(double value, int precision)
        {
            int denominator = 1 << Math.Max(0, Math.Min(precision, 8));
            long whole = (long)Math.Floor(value);
            long numerator = (long)Math.Round((value - whole) * denominator);
            if (numerator == denominator) { whole++; numerator = 0; }
            if (numerator == 0) return whole.ToString(CultureInfo.InvariantCulture);
            while (numerator % 2 == 0) { numerator /= 2; denominator /= 2; }
            return (whole != 0 ? whole + " " : "") + numerator + "/" + denominator;
        }
    }
}

namespace Autodesk.Windows
{
    /// <summary>Stand-in for AutoCAD's ribbon row break: ends a row of standard-size items in a panel.</summary>
    public partial class RibbonRowBreak : RibbonItem { }
}
