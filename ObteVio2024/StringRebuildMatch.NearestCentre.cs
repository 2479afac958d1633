// Members that only 009's copy of StringRebuildMatch has, copied from ObteVio2024/LeftOut/StringBuilder.Core.cs (010's copy is the one built).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    public static partial class StringRebuildMatch
    {
        // Nearest surviving identity-handle centre within tolerance, or null.
        private static string NearestCentreHandle(
            double x, double y, IReadOnlyList<(string Handle, double X, double Y)> centres, double tolerance)
        {
            string best = null;
            // Starting at the tolerance admits only centres strictly closer than it; on equal
            // distances the first centre listed wins.
            double bestDist = tolerance;
            foreach (var c in centres)
            {
                if (string.IsNullOrWhiteSpace(c.Handle))
                    continue;
                var dx = c.X - x;
                var dy = c.Y - y;
                var d = Math.Sqrt(dx * dx + dy * dy);
                if (d < bestDist)
                {
                    best = c.Handle;
                    bestDist = d;
                }
            }
            return best;
        }
    }
}
