/*
 * Builds the one-line tracker summary text. The preset overload reads seven preset fields and
 * passes no source-height text. The other overload joins the azimuth, range, heights and two slope
 * values into fixed labeled segments. Every number goes through FormatNumber, and the range may
 * shorten to a ± form.
 */
using System;
using System.Globalization;

namespace ObteVio
{
    /// <summary>
    /// Renders the tracker pose/slope summary shown in the Pick Points command-line status.
    /// The values mirror <see cref="FramePreset"/> so users can confirm what drives the
    /// tracker sizing and verification before a command takes over input.
    /// </summary>
    public static class TrackerGeometryStatusFormatter
    {
        public static string FormatLine(FramePreset preset)
        {
            // A null preset gives an empty string instead of an exception.
            if (preset == null) return string.Empty;

            return FormatLine(
                preset.AxisAzimuthDeg,
                preset.RomMinDeg,
                preset.RomMaxDeg,
                preset.HeightAtLowPoseM,
                preset.HeightAtHighPoseM,
                preset.MaxNsSlopePct,
                preset.MaxRowToRowEwSlopePct,
                sourceHeightText: null);
        }

        public static string FormatLine(
            double axisAzimuthDeg,
            double romMinDeg,
            double romMaxDeg,
            double heightAtLowPoseM,
            double heightAtHighPoseM,
            double maxNsSlopePct,
            double maxRowToRowEwSlopePct,
            string sourceHeightText = null)
        {
            string heights = $"{FormatNumber(heightAtLowPoseM)}-{FormatNumber(heightAtHighPoseM)}m";
            // The optional source text is appended in parentheses after the height range, for
            // example "1.2-2.5m (terrain)".
            if (!string.IsNullOrWhiteSpace(sourceHeightText))
                heights += $" ({sourceHeightText})";

            return
                $"Tracker: azimuth={FormatNumber(axisAzimuthDeg)}°, " +
                $"ROM={FormatRom(romMinDeg, romMaxDeg)}, " +
                $"height={heights}, " +
                $"slope-budget={FormatNumber(maxNsSlopePct)}%/{FormatNumber(maxRowToRowEwSlopePct)}%";
        }

        public static string FormatRom(double minDeg, double maxDeg)
        {
            // A symmetric range around zero is shortened. For example, -60 and 60 give "±60°",
            // while -45 and 60 give "-45°..60°". The 1e-6 tolerance absorbs floating-point noise,
            // and 0 and 0 give "±0°".
            if (minDeg <= 0 && maxDeg >= 0 && Math.Abs(Math.Abs(minDeg) - Math.Abs(maxDeg)) < 1e-6)
                return $"±{FormatNumber(Math.Abs(maxDeg))}°";

            return $"{FormatNumber(minDeg)}°..{FormatNumber(maxDeg)}°";
        }

        public static string FormatNumber(double value)
        {
            // The "0.###" format drops trailing zeros and rounds to at most three decimals, so
            // 30.0 gives "30" and 1.23456 gives "1.235". The invariant culture keeps "." as the
            // decimal separator.
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
