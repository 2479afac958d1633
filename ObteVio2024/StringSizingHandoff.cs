using System;

namespace ObteVio
{
    /// <summary>Whether an inverter's best position can be searched for: it needs connected
    /// strings whose extents form a real box (finite, min not past max).</summary>
    public static class InverterPositionGuard
    {
        public static bool CanSearch(int connectedStringCount, double minX, double minY, double maxX, double maxY)
        {
            if (connectedStringCount <= 0) return false;
            foreach (double v in new[] { minX, minY, maxX, maxY })
                if (double.IsNaN(v) || double.IsInfinity(v)) return false;
            return minX <= maxX && minY <= maxY;
        }
    }
}

namespace ObteVio.Palette.Steps
{
    /// <summary>The zone the String Sizer should size next (its name and module count), left by
    /// the step that opens it; null / 0 when none is pending.</summary>
    public static class StringSizerHandoff
    {
        public static string PendingZoneName { get; set; }
        public static int PendingZoneModuleCount { get; set; }

        public static void Clear()
        {
            PendingZoneName = null;
            PendingZoneModuleCount = 0;
        }
    }
}
