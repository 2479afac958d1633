/*
 * Builds a grid of candidate (X, Y) points over a rectangle, starting at its minimum corner and
 * coarsening the spacing until the point count fits a cap. Plan validates inputs, sizes the grid,
 * then emits points row by row.
 */
using System;
using System.Collections.Generic;

namespace ObteVio
{
    public static class InverterMoveSearch
    {
        public const int MaxCandidatePoints = 10000;

        public static IReadOnlyList<(double X, double Y)> Plan(
            double minX,
            double minY,
            double maxX,
            double maxY,
            double step,
            int cap)
        {
            if (!IsFinite(step) || step <= 0) throw new ArgumentOutOfRangeException(nameof(step));
            if (cap < 1) throw new ArgumentOutOfRangeException(nameof(cap));
            var width = maxX - minX;
            var height = maxY - minY;
            if (!IsFinite(minX) || !IsFinite(minY) || !IsFinite(maxX) || !IsFinite(maxY) ||
                !IsFinite(width) || !IsFinite(height) || width < 0 || height < 0)
                throw new ArgumentException("Search extents must be finite and ordered.");
            var points = new List<(double X, double Y)>();
            // A zero-width or zero-height rectangle yields an empty list, since kept points must
            // lie strictly below maxX and maxY.
            if (width == 0 || height == 0) return points;

            var columns = Math.Max(1, Math.Ceiling(width / step));
            var rows = Math.Max(1, Math.Ceiling(height / step));
            // Doubling ends once step reaches the larger extent, giving one column and one row,
            // which any cap of at least 1 admits; e.g. 100 by 100 with step 1 and cap 2500 becomes
            // step 2, giving 50 by 50.
            while (columns * rows > cap)
            {
                step = Math.Min(step * 2, Math.Max(width, height));
                columns = Math.Max(1, Math.Ceiling(width / step));
                rows = Math.Max(1, Math.Ceiling(height / step));
            }
            for (var row = 0; row < (int)rows; row++)
                for (var column = 0; column < (int)columns; column++)
                {
                    var x = minX + column * step;
                    var y = minY + row * step;
                    // Keeps only points strictly below the upper bounds, so width 9 with step 3
                    // gives offsets 0, 3 and 6.
                    if (x < maxX && y < maxY) points.Add((x, y));
                }
            return points;
        }

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
