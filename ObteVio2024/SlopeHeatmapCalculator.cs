using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Pure slope-heatmap math. No AutoCAD dependency.
    ///
    /// Computes one quad per (rows-1)*(cols-1) grid cell, each with its worst-case
    /// edge slope in percent and the matching slope bucket.
    /// </summary>
    public static class SlopeHeatmapCalculator
    {
        /// <summary>
        /// Builds the slope cells for the interpolator's grid. Returns an empty
        /// list when the grid is smaller than 2x2 or its extents or scale are
        /// not positive.
        /// </summary>
        public static List<SlopeCell> ComputeCells(TerrainGridInterpolator interpolator)
        {
            // A null interpolator throws instead of returning an empty list like the other
            // degenerate cases below.
            if (interpolator == null)
                throw new System.ArgumentNullException(nameof(interpolator));

            int rows = interpolator.Rows, cols = interpolator.Cols;
            // One row or one column gives no cell, so an empty list is returned.
            if (rows < 2 || cols < 2)
                return new List<SlopeCell>();

            double xRange = interpolator.DrawingXMax - interpolator.DrawingXMin;
            double yRange = interpolator.DrawingYMax - interpolator.DrawingYMin;
            // A zero or inverted extent in either axis gives no usable spacing, so no cells are
            // produced.
            if (xRange <= 0 || yRange <= 0)
                return new List<SlopeCell>();

            // Node spacing in drawing units: an x range of 10 over 3 columns gives 10 / 2 = 5
            // units per cell.
            double dxDrawing = xRange / (cols - 1);
            double dyDrawing = yRange / (rows - 1);
            // Slope needs metres over metres, so spacing is scaled by MetersPerUnit; 5 units at
            // 0.3048 gives 1.524 m.
            double dxMeters  = dxDrawing * interpolator.MetersPerUnit;
            double dyMeters  = dyDrawing * interpolator.MetersPerUnit;
            // Also rejects a zero or negative MetersPerUnit, which would otherwise divide by zero
            // or give negative slopes.
            if (dxMeters <= 0 || dyMeters <= 0)
                return new List<SlopeCell>();

            // Snapshot all node elevations from the interpolator into a flat array.
            double[] elev = new double[rows * cols];
            // Assumes AllNodes yields exactly rows*cols nodes, row-major (row r, column c at index
            // r*cols+c), as the lookups below require; more nodes would overflow the array.
            int idx = 0;
            foreach (var (_, _, elevation) in interpolator.AllNodes())
                elev[idx++] = elevation;

            var cells = new List<SlopeCell>((rows - 1) * (cols - 1));

            for (int r = 0; r < rows - 1; r++)
            {
                double y0 = interpolator.DrawingYMin + dyDrawing * r;
                double y1 = y0 + dyDrawing;
                for (int c = 0; c < cols - 1; c++)
                {
                    double x0 = interpolator.DrawingXMin + dxDrawing * c;
                    double x1 = x0 + dxDrawing;

                    // z00 and z01 are the lower and upper x ends of row r, and z10 and z11 the
                    // same for row r+1.
                    double z00 = elev[r * cols + c];
                    double z01 = elev[r * cols + (c + 1)];
                    double z10 = elev[(r + 1) * cols + c];
                    double z11 = elev[(r + 1) * cols + (c + 1)];

                    // Worst-case slope percent across the four edges.
                    double slopeNS = System.Math.Abs(z01 - z00) / dxMeters * 100.0;
                    // Same x-direction edge on row r+1.
                    double slopeSN = System.Math.Abs(z11 - z10) / dxMeters * 100.0;
                    // Edges along y use the y spacing; the two axes can differ when the grid is
                    // not square.
                    double slopeWE = System.Math.Abs(z10 - z00) / dyMeters * 100.0;
                    double slopeEW = System.Math.Abs(z11 - z01) / dyMeters * 100.0;

                    // The steepest edge sets the cell value, so one steep edge colours the whole
                    // cell and no diagonal is considered.
                    double cellSlope = System.Math.Max(
                        System.Math.Max(slopeNS, slopeSN),
                        System.Math.Max(slopeWE, slopeEW));

                    SlopeBucket bucket = TerrainMeshBuilder.ClassifySlope(cellSlope);
                    // Cell corners stay in drawing units; only the slope is in metric percent.
                    cells.Add(new SlopeCell(x0, y0, x1, y1, cellSlope, bucket));
                }
            }

            return cells;
        }

        /// <summary>
        /// Maps a slope bucket to an AutoCAD Color Index.
        /// </summary>
        public static short AciForBucket(SlopeBucket bucket) => bucket switch
        {
            SlopeBucket.Green  => 3,  // Green
            SlopeBucket.Yellow => 2,  // Yellow
            SlopeBucket.Red    => 1,  // Red
            _                  => 7,  // White fallback
        };

        /// <summary>
        /// One quad in drawing-coordinate space, with its computed bucket.
        /// Pure data — carries no AutoCAD types.
        /// </summary>
        public sealed class SlopeCell
        {
            public double X0 { get; } // min X (drawing)
            public double Y0 { get; } // min Y (drawing)
            public double X1 { get; } // max X (drawing)
            public double Y1 { get; } // max Y (drawing)
            public double SlopePercent { get; }
            public SlopeBucket Bucket { get; }

            public SlopeCell(double x0, double y0, double x1, double y1,
                             double slopePercent, SlopeBucket bucket)
            {
                X0 = x0; Y0 = y0; X1 = x1; Y1 = y1;
                SlopePercent = slopePercent; Bucket = bucket;
            }
        }
    }
}
