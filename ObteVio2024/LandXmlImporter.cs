using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// LandXML terrain wiring.
    /// Pure helpers (no AutoCAD live-document dependency) that sit on top of
    /// TerrainImporter, so they can be exercised from a headless host as well
    /// as the palette UI path.
    ///
    /// Coordinate convention: LandXML uses Northing = Y and Easting = X.
    /// The TerrainVisualizer grid expects X = easting, Y = northing,
    /// Z = elevation.  These helpers take the TerrainPoint list directly,
    /// so no axis swap happens here.
    /// </summary>
    public static class LandXmlImporter
    {
        /// <summary>
        /// TerrainPoint — (X = Easting, Y = Northing, Z = Elevation).
        /// Matches TerrainImporter.SurveyPoint but local to this static class
        /// so the helper doesn't drag UI concerns in.
        /// </summary>
        public readonly struct TerrainPoint
        {
            /// <summary>
            /// The struct and its fields are readonly, so a TerrainPoint cannot be altered after
            /// construction and copies held in lists never drift apart.
            /// </summary>
            public readonly double X;
            public readonly double Y;
            public readonly double Z;

            public TerrainPoint(double x, double y, double z)
            {
                X = x;
                Y = y;
                Z = z;
            }
        }

        /// <summary>
        /// Read a LandXML document and flatten it to a list of TerrainPoints
        /// in drawing-space order (Easting → X, Northing → Y).
        /// </summary>
        /// <param name="xmlContent">Raw LandXML text.</param>
        /// <param name="northingIsY">
        /// True for the standard export (Northing is Y).  Pass false
        /// for an odd-ball survey where Easting was recorded as Y.
        /// </param>
        /// <returns>
        /// Flattened list. Empty if no points were recovered.
        /// </returns>
        public static List<TerrainPoint> ParsePoints(string xmlContent, bool northingIsY = true)
        {
            // Reuse the existing parser.
            var parsed = TerrainImporter.ParseLandXmlPoints(xmlContent);
            // One TerrainPoint is added per parsed point with no filtering, so result.Count always
            // equals parsed.Count, and the result is empty exactly when the parser returned
            // nothing.
            var result = new List<TerrainPoint>(parsed.Count);

            // True keeps the parsed X and Y as they are. False swaps them, so a parsed (X = 100, Y
            // = 200) becomes X = 200, Y = 100. Z is never swapped.
            if (northingIsY)
            {
                foreach (var p in parsed)
                    result.Add(new TerrainPoint(p.X, p.Y, p.Z));
            }
            else
            {
                foreach (var p in parsed)
                    result.Add(new TerrainPoint(p.Y, p.X, p.Z));
            }

            return result;
        }

        /// <summary>
        /// A resampled elevation grid suitable for TerrainVisualizer.
        /// Rows map to the S → N axis (i.e. row 0 is the southernmost row);
        /// columns map to the W → E axis (column 0 is the westernmost column).
        /// </summary>
        public sealed class ResampledGrid
        {
            /// <summary>
            /// Elevations is row-major with length Rows * Cols, and cell (r, c) sits at index r *
            /// Cols + c.
            /// </summary>
            public double[] Elevations { get; }
            public int Rows { get; }
            public int Cols { get; }
            /// <summary>
            /// These bounds are the point extents after any padding, not cell edges. The first and
            /// last samples on each axis lie exactly on them.
            /// </summary>
            public double DrawingXMin { get; }
            public double DrawingXMax { get; }
            public double DrawingYMin { get; }
            public double DrawingYMax { get; }
            /// <summary>
            /// This counts the input points that fed the grid, not grid cells.
            /// </summary>
            public int SourcePoints { get; }

            public ResampledGrid(
                double[] elevations,
                int rows,
                int cols,
                double drawingXMin,
                double drawingXMax,
                double drawingYMin,
                double drawingYMax,
                int sourcePoints)
            {
                // Only elevations is checked. Dimensions and bounds are stored as given, so
                // callers must keep Rows * Cols equal to Elevations.Length.
                Elevations    = elevations ?? throw new ArgumentNullException(nameof(elevations));
                Rows          = rows;
                Cols          = cols;
                DrawingXMin   = drawingXMin;
                DrawingXMax   = drawingXMax;
                DrawingYMin   = drawingYMin;
                DrawingYMax   = drawingYMax;
                SourcePoints  = sourcePoints;
            }
        }

        /// <summary>
        /// Resample a scattered <see cref="TerrainPoint"/> list onto a
        /// regular W×H grid by inverse-distance weighting (IDW, p = 2).
        ///
        /// Important: LandXML Surface points are TIN VERTICES, not a grid.
        /// We use IDW rather than bilinear interpolation because triangle
        /// edges of a real site's TIN don't align with a regular grid.
        /// </summary>
        /// <param name="points">Scattered (X = E, Y = N, Z = elev).</param>
        /// <param name="targetCells">
        /// Target count for the larger of (rows, cols). The other axis scales
        /// proportionally to preserve aspect ratio so a tall-thin parcel
        /// does not get letter-boxed.
        /// </param>
        /// <returns>
        /// A <see cref="ResampledGrid"/> with at least 2×2 cells.  If
        /// <paramref name="points"/> has fewer than 3 entries or
        /// <paramref name="targetCells"/> is below 2, an
        /// <see cref="ArgumentException"/> is thrown.
        /// </returns>
        public static ResampledGrid ResampleToGrid(IReadOnlyList<TerrainPoint> points, int targetCells)
        {
            // All argument checks run before any allocation, so an invalid call does no work and
            // returns nothing partial.
            if (points == null) throw new ArgumentNullException(nameof(points));
            if (points.Count < 3)
                throw new ArgumentException("At least 3 points are required to resample a grid.", nameof(points));
            if (targetCells < 2)
                throw new ArgumentException("targetCells must be ≥ 2.", nameof(targetCells));

            // Compute bounding box over the scattered points.
            double xMin = double.MaxValue, xMax = double.MinValue;
            double yMin = double.MaxValue, yMax = double.MinValue;
            foreach (var p in points)
            {
                if (p.X < xMin) xMin = p.X;
                if (p.X > xMax) xMax = p.X;
                if (p.Y < yMin) yMin = p.Y;
                if (p.Y > yMax) yMax = p.Y;
            }

            // Guard against a degenerate axis so downstream
            // viz doesn't divide by zero.
            // Pad each collapsed axis by 1m.
            const double pad = 1.0;
            // If every X is equal, the width would be 0, making aspect infinite and dx zero.
            // Padding gives width 1; for example, all X = 500 gives xMax = 501.
            if (xMin >= xMax)
                xMax = xMin + pad;
            if (yMin >= yMax)
                yMax = yMin + pad;

            double width  = xMax - xMin;
            double height = yMax - yMin;
            // An aspect above 1 means the box is wider than tall. Both width and height are at
            // least 1 here, so this division is finite.
            double aspect = width / height;

            // Pick rows / cols so the larger grid axis == targetCells.
            int cols, rows;
            // For width 200, height 100 and targetCells 50, aspect is 2, giving 50 cols and 25
            // rows. The Max(2) floor covers extreme slivers: width 1000, height 1 and targetCells
            // 10 would round to 0 rows, but get 2.
            if (aspect >= 1.0)
            {
                cols = Math.Max(2, targetCells);
                rows = Math.Max(2, (int)Math.Round(targetCells / aspect));
            }
            else
            {
                rows = Math.Max(2, targetCells);
                cols = Math.Max(2, (int)Math.Round(targetCells * aspect));
            }

            // Rows and cols are at least 2 here, so the division branch is always taken. Dividing
            // by count - 1 puts the first sample at the minimum and the last at the maximum; for
            // width 200 and 50 cols, dx ≈ 4.08.
            double dx = cols > 1 ? width  / (cols - 1) : width;
            double dy = rows > 1 ? height / (rows - 1) : height;

            var elevations = new double[rows * cols];

            // IDW estimator: for each grid cell, compute
            //   w_i = 1 / (distance_i ^ p)   with p = 2
            // and
            //   grid(row, col) = Σ w_i * z_i / Σ w_i
            // Inline-exact-match rule: if the grid cell lands on a source
            // point (distance = 0), copy that point's z instead of dividing
            // by zero.
            for (int r = 0; r < rows; r++)
            {
                // Row 0 lies on yMin, so rows run from south to north, and column 0 lies on xMin,
                // from west to east.
                double yTarget = yMin + r * dy;
                for (int c = 0; c < cols; c++)
                {
                    double xTarget = xMin + c * dx;

                    double weightedSum = 0.0;
                    double weightSum   = 0.0;
                    bool   exactHit    = false;
                    double exactZ      = 0.0;

                    // Every cell visits every point, so the cost is rows × cols × points, which
                    // grows quickly with targetCells on large surveys.
                    foreach (var p in points)
                    {
                        double dxp = p.X - xTarget;
                        double dyp = p.Y - yTarget;
                        double distSq = dxp * dxp + dyp * dyp;

                        // The threshold is on squared distance, so 1e-12 means within 1e-6 drawing
                        // units. The break makes the first such point in list order win when
                        // points are duplicated.
                        if (distSq < 1e-12)
                        {
                            exactHit = true;
                            exactZ = p.Z;
                            break;
                        }

                        // dist^2 then 1/d^2 == 1/d^p for p=2 — saves a sqrt.
                        double w = 1.0 / distSq;
                        weightedSum += w * p.Z;
                        weightSum   += w;
                    }

                    // Without an exact hit, every point adds a positive weight and points is
                    // non-empty, so weightSum > 0. Each cell value is a weighted mean, so it lies
                    // between the smallest and largest source Z.
                    elevations[r * cols + c] = exactHit ? exactZ : (weightedSum / weightSum);
                }
            }

            // The padded bounds are returned, so a collapsed axis reports an extent of 1 rather
            // than 0.
            return new ResampledGrid(
                elevations,
                rows,
                cols,
                xMin,
                xMax,
                yMin,
                yMax,
                points.Count);
        }
    }
}
