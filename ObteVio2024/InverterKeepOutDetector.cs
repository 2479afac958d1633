/*
 * Picks candidate boxes that can serve as keep-out areas: each must be within size limits measured
 * in module long sides and must not contain any module centre. Accepted boxes are returned as
 * four-corner outlines in input order, at most 10000 of them. Module centres are first placed in a
 * hash grid with cells two long sides wide, so each box checks only the cells it overlaps. Any
 * null, non-finite or unordered input throws ArgumentException.
 */
using System;
using System.Collections.Generic;

namespace ObteVio
{
    public static class InverterKeepOutDetector
    {
        /// <summary>
        /// A box's short side must be at least half a long side, and its long side at most 8 long
        /// sides.
        /// </summary>
        public const double MinShortSideL = 0.5;
        public const double MaxLongSideL = 8.0;
        public const int MaxCandidates = 50000;

        public static IReadOnlyList<IReadOnlyList<(double x, double y)>> Select(
            IReadOnlyList<(double minX, double minY, double maxX, double maxY)> candidates,
            IReadOnlyList<(double x, double y)> moduleCentres, double moduleLongSide)
        {
            if (candidates == null) throw new ArgumentException("candidates must not be null", nameof(candidates));
            if (moduleCentres == null) throw new ArgumentException("moduleCentres must not be null", nameof(moduleCentres));
            if (!Finite(moduleLongSide) || moduleLongSide <= 0)
                throw new ArgumentException("moduleLongSide must be finite and positive", nameof(moduleLongSide));
            if (candidates.Count > MaxCandidates) throw new ArgumentException("candidates exceed MaxCandidates", nameof(candidates));
            foreach (var candidate in candidates)
                if (!Finite(candidate.minX) || !Finite(candidate.minY) || !Finite(candidate.maxX) || !Finite(candidate.maxY) || candidate.maxX < candidate.minX || candidate.maxY < candidate.minY)
                    throw new ArgumentException("candidates must be finite, ordered boxes", nameof(candidates));
            // Maps a grid cell index pair to the module centres inside that cell.
            var grid = new Dictionary<(long, long), List<(double x, double y)>>();
            foreach (var centre in moduleCentres)
            {
                if (!Finite(centre.x) || !Finite(centre.y)) throw new ArgumentException("moduleCentres coordinates must be finite", nameof(moduleCentres));
                var key = (Cell(centre.x, moduleLongSide), Cell(centre.y, moduleLongSide));
                if (!grid.TryGetValue(key, out var cell)) grid[key] = cell = new List<(double x, double y)>();
                cell.Add(centre);
            }
            var result = new List<IReadOnlyList<(double x, double y)>>();
            foreach (var candidate in candidates)
            {
                double width = (candidate.maxX - candidate.minX) / moduleLongSide, height = (candidate.maxY - candidate.minY) / moduleLongSide;
                // Example with a long side of 2: a 1 × 20 box measures 0.5 × 10, and 10 exceeds 8,
                // so it is skipped.
                if (Math.Min(width, height) < MinShortSideL || Math.Max(width, height) > MaxLongSideL) continue;
                // Cell bounds are inclusive, so every cell the box touches is scanned.
                long minCellX = Cell(candidate.minX, moduleLongSide), maxCellX = Cell(candidate.maxX, moduleLongSide), minCellY = Cell(candidate.minY, moduleLongSide), maxCellY = Cell(candidate.maxY, moduleLongSide);
                bool blocked = false;
                for (long x = minCellX; !blocked && x <= maxCellX; x++)
                for (long y = minCellY; !blocked && y <= maxCellY; y++)
                    if (grid.TryGetValue((x, y), out var cell))
                        foreach (var centre in cell)
                            if (centre.x >= candidate.minX && centre.x <= candidate.maxX && centre.y >= candidate.minY && centre.y <= candidate.maxY) { blocked = true; break; }
                if (!blocked)
                {
                    // Corners run from (minX, minY) through (maxX, minY) and (maxX, maxY) to
                    // (minX, maxY), which is counterclockwise when y points up.
                    result.Add(new[] { (candidate.minX, candidate.minY), (candidate.maxX, candidate.minY), (candidate.maxX, candidate.maxY), (candidate.minX, candidate.maxY) });
                    // Output stops at 10000 outlines even if more candidates would qualify.
                    if (result.Count == 10000) break;
                }
            }
            return result;
        }

        private static bool Finite(double value)
        { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Cell index is floor(coordinate / (2 × long side)); for example x = 5 with a long side of
        /// 2 gives floor(1.25) = 1. Throws if the index cannot fit in a long.
        /// </summary>
        private static long Cell(double coordinate, double moduleLongSide)
        {
            double value = Math.Floor(coordinate / moduleLongSide / 2.0);
            if (!Finite(value) || value < long.MinValue || value >= long.MaxValue) throw new ArgumentException("keep-out cell indices must fit in long");
            return (long)value;
        }
    }
}
