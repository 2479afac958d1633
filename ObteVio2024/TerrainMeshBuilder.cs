using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Builds a <see cref="TerrainMesh"/> from an elevation grid and classifies each quad
    /// by its maximum edge slope.
    /// </summary>
    public static class TerrainMeshBuilder
    {
        // Threshold constants (percent).
        public const double GreenThreshold  = 5.0;
        public const double YellowThreshold = 15.0;

        /// <summary>
        /// Classify a slope percentage into a <see cref="SlopeBucket"/>:
        /// &lt; 5% → Green, ≤ 15% (and ≥ 5%) → Yellow, &gt; 15% → Red.
        /// </summary>
        public static SlopeBucket ClassifySlope(double slopePercent)
        {
            // Exactly 5% counts as Yellow and exactly 15% still counts as Yellow. Red starts above
            // 15%.
            if (slopePercent < GreenThreshold)  return SlopeBucket.Green;
            if (slopePercent <= YellowThreshold) return SlopeBucket.Yellow;
            return SlopeBucket.Red;
        }

        /// <summary>
        /// Compute the slope percentage between two grid points (%).
        /// slope = |Δelevation| / haversine(lat1,lon1,lat2,lon2) × 100.0
        /// Returns 0 when the horizontal distance is effectively zero (same node).
        /// </summary>
        public static double ComputeSlopePercent(ElevationPoint p1, ElevationPoint p2)
        {
            double deltaElev = Math.Abs(p2.ElevationMeters - p1.ElevationMeters);
            // The horizontal distance comes from latitude and longitude, not grid coordinates, so
            // points need real geographic positions.
            double horizDist = HaversineMeters(p1.Lat, p1.Lon, p2.Lat, p2.Lon);
            // Coincident points would divide by zero, so they count as flat.
            if (horizDist < 1e-9)
                return 0.0;
            return (deltaElev / horizDist) * 100.0;
        }

        /// <summary>
        /// Build a <see cref="TerrainMesh"/> from a flat list of grid points laid out in
        /// row-major order: row[0] is north, col[0] is west, rows increase south, cols increase east.
        /// </summary>
        public static TerrainMesh Build(List<ElevationPoint> points, int rows, int cols)
        {
            if (points == null) throw new ArgumentNullException(nameof(points));
            if (rows < 2) throw new ArgumentException("rows must be >= 2", nameof(rows));
            if (cols < 2) throw new ArgumentException("cols must be >= 2", nameof(cols));
            // The count must match exactly, or the row-major indexing below would misplace or
            // overrun points.
            if (points.Count != rows * cols)
                throw new ArgumentException($"Expected {rows * cols} points for a {rows}×{cols} grid, got {points.Count}.");

            // Index helper: grid[row, col] = points[row * cols + col]
            var grid = new ElevationPoint[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    grid[r, c] = points[r * cols + c];

            var faces = new List<TerrainFace>((rows - 1) * (cols - 1));
            for (int r = 0; r < rows - 1; r++)
            {
                for (int c = 0; c < cols - 1; c++)
                {
                    // P1=top-left, P2=top-right, P3=bottom-right, P4=bottom-left
                    var p1 = grid[r,     c];
                    var p2 = grid[r,     c + 1];
                    var p3 = grid[r + 1, c + 1];
                    var p4 = grid[r + 1, c];

                    // Max slope = worst-case of the 4 edges.
                    double maxSlope = MaxQuadEdgeSlope(p1, p2, p3, p4);

                    faces.Add(new TerrainFace
                    {
                        P1          = p1,
                        P2          = p2,
                        P3          = p3,
                        P4          = p4,
                        SlopePercent = maxSlope,
                        Bucket      = ClassifySlope(maxSlope)
                    });
                }
            }

            return new TerrainMesh { Faces = faces, Grid = grid };
        }

        /// <summary>
        /// Maximum edge slope for a quad face. Computes the slope along each of
        /// the 4 edges (P1-P2, P2-P3, P3-P4, P4-P1) and returns the worst case.
        /// </summary>
        public static double MaxQuadEdgeSlope(
            ElevationPoint p1, ElevationPoint p2,
            ElevationPoint p3, ElevationPoint p4)
        {
            double s12 = ComputeSlopePercent(p1, p2);
            double s23 = ComputeSlopePercent(p2, p3);
            double s34 = ComputeSlopePercent(p3, p4);
            double s41 = ComputeSlopePercent(p4, p1);
            return Math.Max(Math.Max(s12, s23), Math.Max(s34, s41));
        }

        /// <summary>Great-circle distance in metres between two WGS84 coordinates (haversine formula).</summary>
        public static double HaversineMeters(double lat1, double lon1, double lat2, double lon2)
        {
            const double R = 6_371_000.0; // Mean Earth radius in metres
            double dLat = (lat2 - lat1) * Math.PI / 180.0;
            double dLon = (lon2 - lon1) * Math.PI / 180.0;
            double rLat1 = lat1 * Math.PI / 180.0;
            double rLat2 = lat2 * Math.PI / 180.0;

            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                     + Math.Cos(rLat1) * Math.Cos(rLat2)
                     * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Atan2 stays stable for nearly antipodal points, where a rounded a can exceed 1
            // slightly.
            double c = 2.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1.0 - a));
            return R * c;
        }
    }
}
