using System;

namespace ObteVio
{
    /// <summary>
    /// Grade-a-Rectangular-Pad calculation engine.
    /// Pure helpers that compute embankment toe outlines for a
    /// rectangular pad.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Sign convention:</b> embankment toe distance is framed on
    /// <em>absolute</em> height delta, so the horizontal run is
    /// <c>abs(padElevM − referenceTerrainM) × slopeRatioH</c>.
    /// Cut-above vs fill-below case is purely a function of the height
    /// delta's sign and is reported in <see cref="EmbankmentToes.HeightDeltaM"/>.
    /// </para>
    /// <para>
    /// <b>Pad elevation</b> is the proposed graded elevation (z value passed
    /// to <see cref="ComputeEmbankmentToes"/>); <b>reference terrain
    /// elevation</b> is the natural-ground elevation the embankment toe
    /// reaches before stopping.
    /// </para>
    /// </remarks>
    public static class GradingPadCalculator
    {
        /// <summary>
        /// Embankment toe for a rectangular pad: the perimeter
        /// expands outward by a uniform horizontal run equal to
        /// <c>abs(padElevM − referenceTerrainM) × slopeRatioH</c>.
        /// </summary>
        /// <param name="pad">
        /// Pad rectangle in drawing units (min/max X and Y). Must be
        /// non-degenerate — a zero-area pad is rejected at construction
        /// time by the <see cref="PadRectangle"/> constructor.
        /// </param>
        /// <param name="padElevM">
        /// Proposed graded elevation of the pad surface in meters.
        /// </param>
        /// <param name="referenceTerrainM">
        /// Natural-ground elevation the embankment toe reaches before
        /// stopping, in meters.
        /// </param>
        /// <param name="slopeRatioH">
        /// H:1 horizontal:vertical slope ratio (e.g. 2.0 for a 2:1
        /// embankment); the run is the height delta times this value.
        /// Must be ≥ 0. A slope ratio of 0 yields zero run.
        /// </param>
        /// <param name="metersPerUnit">
        /// Drawing unit to meter scale. 0.3048 for ft drawings, 1.0
        /// for meter drawings. Default = 1.0 (drawing units are
        /// meters).
        /// </param>
        /// <returns>
        /// The expanded rectangular perimeter as an
        /// <see cref="EmbankmentToes"/> record. The corner order
        /// (BL, BR, TR, TL) matches the input <paramref name="pad"/>
        /// up to the run offset.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// Thrown when <paramref name="slopeRatioH"/> &lt; 0 or
        /// <paramref name="metersPerUnit"/> &lt;= 0.
        /// </exception>
        public static EmbankmentToes ComputeEmbankmentToes(
            PadRectangle pad,
            double padElevM,
            double referenceTerrainM,
            double slopeRatioH,
            double metersPerUnit = 1.0)
        {
            if (slopeRatioH < 0)
                throw new ArgumentException(
                    $"slopeRatioH must be >= 0, got {slopeRatioH}.",
                    nameof(slopeRatioH));
            if (metersPerUnit <= 0)
                throw new ArgumentException(
                    $"metersPerUnit must be > 0, got {metersPerUnit}.",
                    nameof(metersPerUnit));

            // The sign is kept for HeightDeltaM: positive when the pad sits above the reference
            // terrain, negative when it sits below it.
            double dElevM = padElevM - referenceTerrainM;
            // For example, a pad at 102.0 over terrain at 100.5 with a 2:1 slope gives a run of
            // 1.5 × 2 = 3.0 m.
            double runM = Math.Abs(dElevM) * slopeRatioH;
            // The run is converted back to drawing units for the corner offsets. On a 0.3048
            // drawing, 3.0 m becomes about 9.84 units.
            double runDu = runM / metersPerUnit;

            return new EmbankmentToes
            {
                HorizontalRunM = runM,
                HeightDeltaM = dElevM,
                SlopeRatioH = slopeRatioH,
                CornersDu = new[]
                {
                    (pad.MinX - runDu, pad.MinY - runDu),
                    (pad.MaxX + runDu, pad.MinY - runDu),
                    (pad.MaxX + runDu, pad.MaxY + runDu),
                    (pad.MinX - runDu, pad.MaxY + runDu),
                },
            };
        }

        /// <summary>
        /// Per-edge embankment toe: each pad edge is offset outward by its
        /// own run, <c>abs(padElev − terrainZ) × slopeRatioH</c>, where
        /// terrainZ is sampled at the edge's midpoint (a missing sample
        /// takes the pad elevation, so that edge gets no run).
        /// <see cref="EmbankmentToes.HorizontalRunM"/> is the
        /// largest of the four runs and
        /// <see cref="EmbankmentToes.HeightDeltaM"/> is measured against the
        /// mean of the four samples.
        /// </summary>
        public static EmbankmentToes ComputeEmbankmentToesPerEdge(
            PadRectangle pad,
            double padElevM,
            TerrainGridInterpolator terrain,
            double slopeRatioH,
            double metersPerUnit = 1.0)
        {
            if (terrain == null)
                throw new ArgumentNullException(nameof(terrain));
            if (slopeRatioH < 0)
                throw new ArgumentException($"slopeRatioH must be >= 0, got {slopeRatioH}.");
            if (metersPerUnit <= 0)
                throw new ArgumentException($"metersPerUnit must be > 0, got {metersPerUnit}.");

            // Sample terrain at the midpoint of each of the 4 pad edges.
            double midX = (pad.MinX + pad.MaxX) * 0.5;

            // These two samples lie on the bottom and top edges (y = MinY and y = MaxY), both at
            // the middle of X. They set the Y-direction offsets of the toe.
            double zSouth = terrain.InterpolateZ(midX, pad.MinY) ?? padElevM;
            double zNorth = terrain.InterpolateZ(midX, pad.MaxY) ?? padElevM;
            // These two samples lie on the left and right edges at the middle of Y. They set the
            // X-direction offsets.
            double zWest = terrain.InterpolateZ(pad.MinX, (pad.MinY + pad.MaxY) * 0.5) ?? padElevM;
            double zEast = terrain.InterpolateZ(pad.MaxX, (pad.MinY + pad.MaxY) * 0.5) ?? padElevM;

            // Each edge's run uses its own height difference. For example, a pad at 101 with
            // terrain at 100.2 and a 2:1 slope gives a run of 0.8 × 2 = 1.6 units when
            // metersPerUnit is 1.
            double runSouthDu = Math.Abs(padElevM - zSouth) * slopeRatioH / metersPerUnit;
            double runNorthDu = Math.Abs(padElevM - zNorth) * slopeRatioH / metersPerUnit;
            double runWestDu = Math.Abs(padElevM - zWest) * slopeRatioH / metersPerUnit;
            double runEastDu = Math.Abs(padElevM - zEast) * slopeRatioH / metersPerUnit;

            // Max run across all 4 edges.
            double maxRunDu = Math.Max(runSouthDu, runNorthDu);
            maxRunDu = Math.Max(maxRunDu, runWestDu);
            maxRunDu = Math.Max(maxRunDu, runEastDu);

            // Missing samples take the pad elevation both in this mean and in the runs above.
            double meanTerrainZ = 0.25 * (zSouth + zNorth + zWest + zEast);

            return new EmbankmentToes
            {
                HorizontalRunM = maxRunDu * metersPerUnit,
                HeightDeltaM = padElevM - meanTerrainZ,
                SlopeRatioH = slopeRatioH,
                CornersDu = new[]
                {
                    (pad.MinX - runWestDu, pad.MinY - runSouthDu),
                    (pad.MaxX + runEastDu, pad.MinY - runSouthDu),
                    (pad.MaxX + runEastDu, pad.MaxY + runNorthDu),
                    (pad.MinX - runWestDu, pad.MaxY + runNorthDu),
                },
            };
        }

        /// <summary>
        /// Axis-aligned rectangle in drawing units. Min &lt; Max in each axis
        /// is enforced at construction time; zero-area pads are rejected.
        /// </summary>
        public readonly struct PadRectangle
        {
            public double MinX { get; }
            public double MinY { get; }
            public double MaxX { get; }
            public double MaxY { get; }

            public PadRectangle(double minX, double minY, double maxX, double maxY)
            {
                // Rejecting equal bounds as well as reversed ones keeps every rectangle at
                // non-zero width and height.
                if (maxX <= minX)
                    throw new ArgumentException(
                        $"MaxX {maxX} must be > MinX {minX}.");
                if (maxY <= minY)
                    throw new ArgumentException(
                        $"MaxY {maxY} must be > MinY {minY}.");
                MinX = minX;
                MinY = minY;
                MaxX = maxX;
                MaxY = maxY;
            }

            /// <summary>
            /// The four corners of the rectangle in CCW order starting
            /// from BL: (MinX, MinY), (MaxX, MinY), (MaxX, MaxY), (MinX, MaxY).
            /// </summary>
            public (double dX, double dY)[] Corners()
            {
                return new[]
                {
                    (MinX, MinY),
                    (MaxX, MinY),
                    (MaxX, MaxY),
                    (MinX, MaxY),
                };
            }
        }

        /// <summary>
        /// Result of an embankment-toe computation. The corners of the
        /// expanded perimeter (<see cref="CornersDu"/>) are in absolute
        /// drawing (CAD) coordinates.
        /// </summary>
        public class EmbankmentToes
        {
            public double HorizontalRunM { get; set; }
            public double HeightDeltaM { get; set; }
            public double SlopeRatioH { get; set; }
            public (double dX, double dY)[] CornersDu { get; set; }
        }
    }
}
