using System;
using System.Collections.Generic;

namespace ObteVio
{
    public static class TerrainProfileCalculator
    {
        /// <summary>
        /// Walks N evenly-spaced samples along the line from <paramref name="startDu"/>
        /// to <paramref name="endDu"/> in drawing units. Each sample is interpolated
        /// against the terrain. Return list starts with the sample AT <paramref name="startDu"/>
        /// and ends with the sample AT <paramref name="endDu"/>, both inclusive, so
        /// <c>list.Count == sampleCount</c>. Distances are reported in METRES
        /// (<see cref="ProfilePoint.DistanceM"/>) using the interpolator's
        /// MetersPerUnit; the drawing-space position of each sample is kept in
        /// DrawingX / DrawingY.
        ///
        /// <para>Off-terrain samples carry NaN for ElevationM (never throws).</para>
        /// </summary>
        /// <param name="terrain">Terrain grid to sample against.</param>
        /// <param name="startDu">Drawing-space start point (Drawing X, Drawing Y).</param>
        /// <param name="endDu">Drawing-space end point.</param>
        /// <param name="sampleCount">Number of samples including endpoints. Must be ≥ 1.
        /// With <c>sampleCount == 1</c>, only the start sample is returned
        /// (a degenerate zero-length profile).</param>
        /// <returns>List of <see cref="ProfilePoint"/> ordered from start to end.</returns>
        public static List<ProfilePoint> SampleLine(
            TerrainGridInterpolator terrain,
            (double X, double Y) startDu,
            (double X, double Y) endDu,
            int sampleCount)
        {
            if (terrain == null) throw new ArgumentNullException(nameof(terrain));
            if (sampleCount < 1) throw new ArgumentException("sampleCount must be ≥ 1.", nameof(sampleCount));

            double dx = endDu.X - startDu.X;
            double dy = endDu.Y - startDu.Y;
            double totalDuLen = Math.Sqrt(dx * dx + dy * dy);
            // Convert drawing-unit line length to metres once up-front so the
            // per-sample distance is a single multiply.
            double totalDistanceM = totalDuLen * terrain.MetersPerUnit;

            var result = new List<ProfilePoint>(sampleCount);
            for (int i = 0; i < sampleCount; i++)
            {
                // A single sample sits at t = 0, which avoids dividing by zero.
                double t = sampleCount == 1 ? 0.0 : (double)i / (sampleCount - 1);
                double x = startDu.X + t * dx;
                double y = startDu.Y + t * dy;
                // InterpolateZ returns null off the grid, which becomes NaN. A renderer has to
                // skip or break the line at NaN values.
                var z    = terrain.InterpolateZ(x, y);
                result.Add(new ProfilePoint
                {
                    DistanceM = t * totalDistanceM,
                    ElevationM = z ?? double.NaN,
                    DrawingX = x,
                    DrawingY = y,
                });
            }
            return result;
        }

        /// <summary>
        /// Variant of <see cref="SampleLine"/> that samples a POLYLINE (sequence of
        /// straight segments) rather than a single segment. Each segment is divided
        /// into <paramref name="samplesPerSegment"/> equal intervals (with the
        /// segment-start sample deduplicated against the previous segment's
        /// final sample).
        ///
        /// <para>
        /// Distances in the returned list are CUMULATIVE along the polyline path
        /// in metres — seg 1 samples cover <c>[0, l₁]</c> in metres, seg 2
        /// samples cover <c>[l₁, l₁+l₂]</c>, etc. where <c>lᵢ</c> is the geometric
        /// length of segment <c>i</c> in metres. This lets the renderer plot the
        /// full polyline as one continuous X/Z curve without re-deriving per-point
        /// distance.
        /// </para>
        ///
        /// <para>Off-terrain samples carry NaN for ElevationM (never throws).</para>
        /// </summary>
        /// <param name="terrain">Terrain grid to sample against.</param>
        /// <param name="verticesDu">Polyline vertices in drawing units; must have ≥ 2.</param>
        /// <param name="samplesPerSegment">Number of intervals per segment. Each segment
        /// yields <c>samplesPerSegment + 1</c> samples including its endpoints; every
        /// segment after the first drops its start sample.</param>
        /// <returns>List of <see cref="ProfilePoint"/> ordered along the polyline path,
        /// with CUMULATIVE path distance.</returns>
        public static List<ProfilePoint> SamplePolyline(
            TerrainGridInterpolator terrain,
            IReadOnlyList<(double X, double Y)> verticesDu,
            int samplesPerSegment)
        {
            if (terrain == null) throw new ArgumentNullException(nameof(terrain));
            if (verticesDu == null) throw new ArgumentNullException(nameof(verticesDu));
            if (verticesDu.Count < 2)
                throw new ArgumentException(
                    "verticesDu must have at least 2 vertices.", nameof(verticesDu));
            if (samplesPerSegment < 1)
                throw new ArgumentException(
                    "samplesPerSegment must be ≥ 1.", nameof(samplesPerSegment));

            int segmentCount = verticesDu.Count - 1;
            // The capacity is exact: the first segment gives n+1 samples and each later one gives
            // n.
            var result = new List<ProfilePoint>(segmentCount * samplesPerSegment + 1);

            // Track cumulative path distance in metres across all segments so the
            // renderer can plot X as a single monotonic metre sequence.
            double cumulativeDistanceM = 0.0;

            for (int s = 0; s < segmentCount; s++)
            {
                var a = verticesDu[s];
                var b = verticesDu[s + 1];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double segLenDu = Math.Sqrt(dx * dx + dy * dy);
                double segLenM  = segLenDu * terrain.MetersPerUnit;

                // Skip the FIRST sample of every segment past the first one — it
                // is identical (in drawing-space) to the last sample of the
                // previous segment. Sample index 0 belongs to segment 0 only.
                int startSample = (s == 0) ? 0 : 1;
                for (int i = startSample; i <= samplesPerSegment; i++)
                {
                    // A zero-length segment still emits its samples at one position. Its distance
                    // does not advance, so repeated X values appear.
                    double t = (double)i / samplesPerSegment;
                    double x = a.X + t * dx;
                    double y = a.Y + t * dy;
                    var z    = terrain.InterpolateZ(x, y);
                    result.Add(new ProfilePoint
                    {
                        // Cumulative path distance in metres: full completed
                        // segments + in-segment offset along this one (in metres).
                        DistanceM = cumulativeDistanceM + t * segLenM,
                        ElevationM = z ?? double.NaN,
                        DrawingX = x,
                        DrawingY = y,
                    });
                }

                // The running total is added after the segment, so the next segment's t = 1 sample
                // lands at l₁ + l₂. Example: segments of 10 and 5 units at 1 m/unit end at 10 m
                // and 15 m.
                cumulativeDistanceM += segLenM;
            }

            return result;
        }
    }
}
