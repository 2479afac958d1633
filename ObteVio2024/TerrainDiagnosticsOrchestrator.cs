using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Pure helpers for the TerrainDiagnosticsCommand: the grid XRecord
    /// decode and the 3DFACE aggregation. No AutoCAD types are consumed;
    /// they accept .NET primitives and return plain .NET objects.
    /// </summary>
    public static class TerrainDiagnosticsOrchestrator
    {
        /// <summary>
        /// Decodes the LEAFTOPO grid XRecord values: 4 header values
        /// (centerLat, centerLon, rows, cols), then rows*cols elevations,
        /// then up to 4 drawing extents.
        /// </summary>
        public static LeafTopoGridSummary DecodeLeafTopoGrid(
            IReadOnlyList<object> values)
        {
            int valueCount = values?.Count ?? 0;
            // Fewer than four values means no header, so nothing beyond the count is decoded.
            if (values == null || valueCount < 4)
            {
                return new LeafTopoGridSummary
                {
                    Present = false,
                    ValueCount = valueCount,
                    Note = $"grid XRecord has {valueCount} values (need >= 4)",
                };
            }
            double centerLat = ConvertToDouble(values[0]);
            double centerLon = ConvertToDouble(values[1]);
            int rows         = ConvertToInt32(values[2]);
            int cols         = ConvertToInt32(values[3]);

            // A zero or negative rows or cols gives 0 cells, so ExpectedBase is 4 and the extents
            // are read right after the header.
            int cellCount     = SafeCellCount(rows, cols);
            int expectedBase  = SafeExpectedBase(cellCount);

            double elevMin = double.PositiveInfinity;
            double elevMax = double.NegativeInfinity;
            // Reads only elevations that exist; a short record gives a partial range, and zero
            // cells leave min at +infinity, so HasElevRange is false.
            for (int i = 0; i < cellCount && 4 + i < valueCount; i++)
            {
                double v = ConvertToDouble(values[4 + i]);
                if (v < elevMin) elevMin = v;
                if (v > elevMax) elevMax = v;
            }

            bool hasElevRange = !double.IsInfinity(elevMin);

            // ExpectedBase is at least 4 after the guard above, so the >= 0 checks always hold;
            // the extent flags depend only on the value count.
            bool hasDrawingXY = expectedBase >= 0
                && valueCount >= expectedBase + 2;
            bool hasDrawingExtents = expectedBase >= 0
                && valueCount >= expectedBase + 4;

            return new LeafTopoGridSummary
            {
                Present = true,
                ValueCount = valueCount,
                CenterLat = centerLat,
                CenterLon = centerLon,
                Rows = rows,
                Cols = cols,
                ExpectedBase = expectedBase,
                HasDrawingExtents = hasDrawingExtents,
                DrawingXMin = hasDrawingXY ? ConvertToDouble(values[expectedBase    ]) : 0d,
                DrawingXMax = hasDrawingXY ? ConvertToDouble(values[expectedBase + 1]) : 0d,
                DrawingYMin = hasDrawingExtents ? ConvertToDouble(values[expectedBase + 2]) : 0d,
                DrawingYMax = hasDrawingExtents ? ConvertToDouble(values[expectedBase + 3]) : 0d,
                HasElevRange = hasElevRange,
                ElevMin = hasElevRange ? elevMin : 0d,
                ElevMax = hasElevRange ? elevMax : 0d,
            };
        }

        /// <summary>
        /// Aggregates a list of 3DFACE records into a per-layer face count,
        /// the bounding-box extent across all vertices along X/Y/Z, and a
        /// face total. Null faces are skipped in the per-layer counts;
        /// faces without vertices still count but add no bounds.
        /// </summary>
        public static FaceAggregateSummary AggregateFaces(
            IReadOnlyList<FaceRecord> faces)
        {
            var byLayer = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Total counts every list entry, including null faces, which the per-layer counts
            // skip, so per-layer sums can be lower than the total.
            int total = faces?.Count ?? 0;
            double xMin = double.PositiveInfinity, xMax = double.NegativeInfinity;
            double yMin = double.PositiveInfinity, yMax = double.NegativeInfinity;
            double zMin = double.PositiveInfinity, zMax = double.NegativeInfinity;
            bool anyVertex = false;
            if (faces != null)
            {
                foreach (var face in faces)
                {
                    if (face == null) continue;
                    string layer = face.Layer ?? string.Empty;
                    if (!byLayer.ContainsKey(layer)) byLayer[layer] = 0;
                    byLayer[layer]++;
                    var verts = face.Vertices;
                    if (verts == null) continue;
                    foreach (var v in verts)
                    {
                        anyVertex = true;
                        if (v.X < xMin) xMin = v.X;
                        if (v.X > xMax) xMax = v.X;
                        if (v.Y < yMin) yMin = v.Y;
                        if (v.Y > yMax) yMax = v.Y;
                        if (v.Z < zMin) zMin = v.Z;
                        if (v.Z > zMax) zMax = v.Z;
                    }
                }
            }
            return new FaceAggregateSummary
            {
                TotalFaces = total,
                PerLayerCounts = byLayer,
                HasBounds = anyVertex,
                XMin = anyVertex ? xMin : 0d,
                XMax = anyVertex ? xMax : 0d,
                YMin = anyVertex ? yMin : 0d,
                YMax = anyVertex ? yMax : 0d,
                ZMin = anyVertex ? zMin : 0d,
                ZMax = anyVertex ? zMax : 0d,
            };
        }

        /// <summary>
        /// Returns <c>rows * cols</c> clamped into <c>[0, int.MaxValue - 4]</c>
        /// so the subsequent <c>4 + cellCount</c> arithmetic cannot overflow.
        /// </summary>
        private static int SafeCellCount(int rows, int cols)
        {
            long product = (long)rows * cols;
            // A negative product from one negative dimension, or a zero dimension, clamps to 0
            // cells.
            if (product <= 0L) return 0;
            // The cap keeps 4 + cellCount at or below int.MaxValue, e.g. 70000x70000 clamps to
            // int.MaxValue - 4.
            if (product > int.MaxValue - 4)
                return int.MaxValue - 4;
            return (int)product;
        }

        /// <summary>
        /// Returns <c>4 + cellCount</c> or <c>int.MaxValue</c> when the
        /// addition would overflow.
        /// </summary>
        private static int SafeExpectedBase(int cellCount)
        {
            // With the cap in SafeCellCount this branch is never reached; the sum is at most
            // int.MaxValue.
            if (cellCount > int.MaxValue - 4)
                return int.MaxValue;
            return 4 + cellCount;
        }

        /// <summary>
        /// Converts a raw TypedValue.Value into a double, falling back to
        /// zero when the value is not convertible.
        /// </summary>
        private static double ConvertToDouble(object value)
        {
            // Unconvertible values, such as strings, become 0, so a bad value reads as an
            // elevation of zero rather than failing.
            try { return System.Convert.ToDouble(value); }
            catch { return 0d; }
        }

        private static int ConvertToInt32(object value)
        {
            // Doubles round to the nearest integer, so a row count stored as 2.5 reads as 2.
            try { return System.Convert.ToInt32(value); }
            catch { return 0; }
        }

        /// <summary>
        /// A single 3D-face vertex in drawing coordinates. Plain .NET
        /// value, safe to use outside the AutoCAD transaction.
        /// </summary>
        public readonly struct FaceVertex
        {
            public double X { get; }
            public double Y { get; }
            public double Z { get; }

            public FaceVertex(double x, double y, double z)
            {
                X = x;
                Y = y;
                Z = z;
            }
        }

        /// <summary>
        /// One 3D face (its corner vertices) tagged with its layer name.
        /// </summary>
        public sealed class FaceRecord
        {
            public string Layer { get; set; } = string.Empty;
            public IReadOnlyList<FaceVertex> Vertices { get; set; }
                = Array.Empty<FaceVertex>();
        }

        /// <summary>
        /// Decoded LEAFTOPO grid XRecord: the header (rows/cols/centerLat/Lon),
        /// the offset of the drawing extents, the extents themselves and
        /// the min/max of the elevation slab.
        /// </summary>
        public sealed class LeafTopoGridSummary
        {
            public bool Present { get; set; }
            public int ValueCount { get; set; }
            public double CenterLat { get; set; }
            public double CenterLon { get; set; }
            public int Rows { get; set; }
            public int Cols { get; set; }
            public int ExpectedBase { get; set; }
            public bool HasDrawingExtents { get; set; }
            public double DrawingXMin { get; set; }
            public double DrawingXMax { get; set; }
            public double DrawingYMin { get; set; }
            public double DrawingYMax { get; set; }
            public bool HasElevRange { get; set; }
            public double ElevMin { get; set; }
            public double ElevMax { get; set; }

            /// <summary>
            /// Elevation delta between the lowest and highest cells.
            /// </summary>
            public double ElevSpan => ElevMax - ElevMin;

            /// <summary>
            /// Explanation printed when the grid could not be decoded.
            /// </summary>
            public string Note { get; set; } = string.Empty;
        }

        /// <summary>
        /// Per-layer and overall 3DFACE summary. Layers are matched
        /// case-insensitively.
        /// </summary>
        public sealed class FaceAggregateSummary
        {
            public int TotalFaces { get; set; }
            public IReadOnlyDictionary<string, int> PerLayerCounts { get; set; }
                = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public bool HasBounds { get; set; }
            public double XMin { get; set; }
            public double XMax { get; set; }
            public double YMin { get; set; }
            public double YMax { get; set; }
            public double ZMin { get; set; }
            public double ZMax { get; set; }
        }
    }
}
