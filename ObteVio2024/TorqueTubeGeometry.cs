using System;
using System.Collections.Generic;

namespace ObteVio
{
    // Pure torque tube geometry. Row axis coordinates come in drawing units and
    // are converted to metres with metersPerUnit; the caller converts back to
    // drawing units when drawing.

    public class TorqueTubeSegment
    {
        // Path endpoints in metres, (X, Y, Z).
        public (double X, double Y, double Z) StartPt { get; }
        /// <summary>
        /// Z is the tube centreline elevation: heightM plus the terrain elevation, or heightM alone
        /// without terrain.
        /// </summary>
        public (double X, double Y, double Z) EndPt   { get; }
        // Outer radius of the tube, in metres.
        public double RadiusM { get; }
        // Length of this segment (= 3D distance between endpoints).
        public double LengthM  { get; }
        /// <summary>
        /// Copied from the source TrackerRow, so segments can be matched back to rows whatever
        /// their order.
        /// </summary>
        public int RowIndex    { get; }

        public TorqueTubeSegment((double X, double Y, double Z) startPt,
                                  (double X, double Y, double Z) endPt,
                                  double radiusM, int rowIndex = 0)
        {
            StartPt  = startPt;
            EndPt    = endPt;
            RadiusM  = radiusM;
            RowIndex = rowIndex;
            double dx = endPt.X - startPt.X;
            double dy = endPt.Y - startPt.Y;
            double dz = endPt.Z - startPt.Z;
            // LengthM includes the Z difference, so on a slope it exceeds the plan length. For
            // example, a 10 m run rising 10 m gives about 14.14 m.
            LengthM  = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    /// <summary>
    /// Returns exactly one segment per input row, in input order, including zero-length rows.
    /// </summary>
    public static class TorqueTubeGeometryCalculator
    {
        // Generate one cylinder axis segment per tracker row.
        //
        // heightM   : torque tube centreline height above ground, in metres.
        // radiusM   : torque tube outer radius, in metres.
        // terrain   : optional terrain grid; its elevation at each axis endpoint is added to heightM.
        // metersPerUnit: metres per drawing unit.
        //
        // X/Y of the returned endpoints are the row axis endpoints converted to metres.
        public static List<TorqueTubeSegment> Compute(
            IEnumerable<TrackerRow> rows,
            double heightM,
            double radiusM,
            TerrainGridInterpolator terrain = null,
            double metersPerUnit = 1.0)
        {
            if (rows == null)            throw new ArgumentNullException(nameof(rows));
            // Zero height is allowed. Negative height, zero or negative radius, and zero or
            // negative mpu throw before any row is read.
            if (heightM  < 0)            throw new ArgumentOutOfRangeException(nameof(heightM),  $"heightM must be >= 0, got {heightM}.");
            if (radiusM  <= 0)           throw new ArgumentOutOfRangeException(nameof(radiusM),  $"radiusM must be > 0, got {radiusM}.");
            if (metersPerUnit <= 0)      throw new ArgumentOutOfRangeException(nameof(metersPerUnit), $"metersPerUnit must be > 0, got {metersPerUnit}.");

            var segments = new List<TorqueTubeSegment>();

            foreach (var row in rows)
            {
                // Convert from drawing units to metres for consistent output.
                double startXm = row.AxisStart.X * metersPerUnit;
                double startYm = row.AxisStart.Y * metersPerUnit;
                double endXm   = row.AxisEnd.X   * metersPerUnit;
                double endYm   = row.AxisEnd.Y   * metersPerUnit;

                double heightZStart, heightZEnd;
                if (terrain != null)
                {
                    // The terrain is sampled with the raw drawing-unit X/Y, not the metre values.
                    // A null result, such as a point outside the grid, counts as elevation 0.
                    // Whatever the interpolator returns is added to heightM as it is.
                    double zStart = terrain.InterpolateZ(row.AxisStart.X, row.AxisStart.Y) ?? 0.0;
                    double zEnd   = terrain.InterpolateZ(row.AxisEnd.X,   row.AxisEnd.Y)   ?? 0.0;
                    heightZStart  = heightM + zStart;
                    heightZEnd    = heightM + zEnd;
                }
                else
                {
                    heightZStart = heightM;
                    heightZEnd   = heightM;
                }

                var start = (startXm, startYm, heightZStart);
                var end   = (endXm,   endYm,   heightZEnd);

                segments.Add(new TorqueTubeSegment(start, end, radiusM, row.RowIndex));
            }

            return segments;
        }
    }
}
