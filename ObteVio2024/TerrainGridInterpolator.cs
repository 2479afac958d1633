using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Bilinear interpolator over a regular elevation grid. Stores a flat
    /// <c>[rows * cols]</c> array in row-major order. The grid is placed in
    /// drawing space by an origin and two axis vectors spanning the full grid
    /// (column axis and row axis); the simpler constructor uses an axis-aligned
    /// placement from <c>drawingXMin</c>/<c>drawingYMin</c> to
    /// <c>drawingXMax</c>/<c>drawingYMax</c>. <see cref="InterpolateZ(double, double)"/>
    /// returns the bilinearly blended elevation at any drawing-space XY inside
    /// the grid, or null for queries that fall outside it — callers should treat
    /// null as "off-terrain, no elevation".
    ///
    /// <para>
    /// The interpolation is intentionally LOCAL to the 2×2 grid cell containing the
    /// query point (true bilinear interpolation, the standard GIS / photogrammetry
    /// approach for regular raster grids).
    /// </para>
    /// </summary>
    public class TerrainGridInterpolator
    {
        private readonly double[] _elevations;
        private readonly int _rows;
        private readonly int _cols;
        private readonly double _drawingXMin;
        private readonly double _drawingXMax;
        private readonly double _drawingYMin;
        private readonly double _drawingYMax;
        private readonly double _metersPerUnit;
        private readonly double _originX;
        private readonly double _originY;
        private readonly double _xAxisX;
        private readonly double _xAxisY;
        private readonly double _yAxisX;
        private readonly double _yAxisY;

        public TerrainGridInterpolator(
            double[] elevations,
            int rows,
            int cols,
            double drawingXMin,
            double drawingXMax,
            double drawingYMin,
            double drawingYMax,
            double metersPerUnit = 1.0)
            : this(elevations, rows, cols,
                   drawingXMin, drawingXMax, drawingYMin, drawingYMax,
                   metersPerUnit,
                   drawingXMin, drawingYMin,
                   drawingXMax - drawingXMin, 0.0,
                   0.0, drawingYMax - drawingYMin)
        {
        }

        public TerrainGridInterpolator(
            double[] elevations,
            int rows,
            int cols,
            double drawingXMin,
            double drawingXMax,
            double drawingYMin,
            double drawingYMax,
            double metersPerUnit,
            double originX,
            double originY,
            double xAxisX,
            double xAxisY,
            double yAxisX,
            double yAxisY)
        {
            _elevations   = elevations ?? throw new ArgumentNullException(nameof(elevations));
            _rows         = rows;
            _cols         = cols;
            _drawingXMin  = drawingXMin;
            _drawingXMax  = drawingXMax;
            _drawingYMin  = drawingYMin;
            _drawingYMax  = drawingYMax;
            // A non-positive factor falls back to 1.0 instead of throwing, so every distance
            // derived later stays positive.
            _metersPerUnit = metersPerUnit > 0 ? metersPerUnit : 1.0;
            _originX      = originX;
            _originY      = originY;
            _xAxisX       = xAxisX;
            _xAxisY       = xAxisY;
            _yAxisX       = yAxisX;
            _yAxisY       = yAxisY;
        }

        public double DrawingXMin => _drawingXMin;
        public double DrawingXMax => _drawingXMax;
        public double DrawingYMin => _drawingYMin;
        public double DrawingYMax => _drawingYMax;
        public int    Rows        => _rows;
        public int    Cols        => _cols;

        /// <summary>
        /// Drawing-units → metres conversion factor for horizontal coordinates.
        /// Non-positive values passed to the constructor fall back to 1.0.
        /// </summary>
        public double MetersPerUnit => _metersPerUnit;

        public double OriginX => _originX;
        public double OriginY => _originY;
        public double XAxisX  => _xAxisX;
        public double XAxisY  => _xAxisY;
        public double YAxisX  => _yAxisX;
        public double YAxisY  => _yAxisY;

        /// <summary>
        /// Bilinear elevation lookup. Returns null if the query XY falls outside
        /// the grid, the grid is empty, or the grid axes are degenerate. The four
        /// cell corner values are blended with weights (1−u)(1−v) for (r,c),
        /// u(1−v) for (r,c+1), (1−u)v for (r+1,c), uv for (r+1,c+1), where (u,v)
        /// are the in-cell fractional offsets along the column and row axes.
        /// </summary>
        public double? InterpolateZ(double drawingX, double drawingY)
        {
            // Rows and columns are not checked against the length of _elevations. A mismatched
            // array fails on indexing, not here.
            if (_rows < 1 || _cols < 1) return null;

            double det = _xAxisX * _yAxisY - _xAxisY * _yAxisX;
            // Parallel or zero-length axes cannot be inverted, so no point can be mapped into the
            // grid.
            if (Math.Abs(det) <= 1e-12) return null;

            // Map the query point into grid-normalised (0..1) coordinates by
            // inverting the axis matrix, then scale to a continuous index into
            // the [0, cols-1] / [0, rows-1] range.
            double relX = drawingX - _originX;
            double relY = drawingY - _originY;
            // This is Cramer's rule on [xAxis yAxis]·(u,v) = rel, which gives fractions 0..1
            // across the full grid.
            double gridU = (relX * _yAxisY - relY * _yAxisX) / det;
            double gridV = (_xAxisX * relY - _xAxisY * relX) / det;
            double fx = gridU * (_cols - 1);
            double fy = gridV * (_rows - 1);
            // Points exactly on the far edge are inside. Anything past it returns null instead of
            // extrapolating.
            if (fx < 0 || fx > _cols - 1 || fy < 0 || fy > _rows - 1) return null;

            // Clamping to cols-2 keeps c1 valid on the last edge. Example: fx = cols-1 gives c0 =
            // cols-2 and u = 1, so the value is taken from the last column.
            int c0 = Math.Min((int)fx,     _cols - 2);
            int r0 = Math.Min((int)fy,     _rows - 2);
            int c1 = c0 + 1;
            int r1 = r0 + 1;

            double u = fx - c0;
            double v = fy - r0;

            double z00 = _elevations[r0 * _cols + c0];
            double z01 = _elevations[r0 * _cols + c1];
            double z10 = _elevations[r1 * _cols + c0];
            double z11 = _elevations[r1 * _cols + c1];

            double bottom = (1 - u) * z00 + u * z01;
            double top    = (1 - u) * z10 + u * z11;
            return (1 - v) * bottom + v * top;
        }

        /// <summary>
        /// Min + max elevation across the grid. Useful for mapping a colour
        /// ramp onto the surface (height-shaded overview figures). Returns
        /// (0, 0) for an empty grid so the caller can treat it as a "no range"
        /// signal without an extra null check.
        /// </summary>
        public (double Min, double Max) GetElevationRange()
        {
            // An empty array returns (0,0), so callers cannot tell an empty grid from flat ground
            // at elevation 0.
            if (_elevations == null || _elevations.Length == 0)
                return (0.0, 0.0);
            double mn = _elevations[0];
            double mx = _elevations[0];
            foreach (var z in _elevations)
            {
                if (z < mn) mn = z;
                if (z > mx) mx = z;
            }
            return (mn, mx);
        }

        /// <summary>
        /// Every (drawingX, drawingY, elevMetres) triple in grid iteration
        /// order (rows outer, columns inner), with drawing coordinates derived
        /// from the grid origin and axes.
        /// </summary>
        public IEnumerable<(double drawingX, double drawingY, double elevMetres)> AllNodes()
        {
            for (int r = 0; r < _rows; r++)
            {
                // Math.Max avoids dividing by zero for a single row or column, which puts all
                // nodes on the origin side.
                double fy = (double)r / Math.Max(1, _rows - 1);
                for (int c = 0; c < _cols; c++)
                {
                    double fx = (double)c / Math.Max(1, _cols - 1);
                    // Node positions come from the origin and axes, not the Min/Max fields. For a
                    // rotated grid the two can differ.
                    double drawingX = _originX + _xAxisX * fx + _yAxisX * fy;
                    double drawingY = _originY + _xAxisY * fx + _yAxisY * fy;
                    yield return (drawingX, drawingY, _elevations[r * _cols + c]);
                }
            }
        }
    }
}
