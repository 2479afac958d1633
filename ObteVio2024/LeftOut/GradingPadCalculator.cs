using System;

namespace ObteVio
{
    /// <summary>
    /// Pure geometry calculator for rectangular grading pad footprints.
    /// Produces the mathematical spec for embankment toes around a pad.
    ///
    /// NO AutoCAD dependencies. NO overlap checking.
    /// Single slope ratio H for all edges.
    /// </summary>
    public static class GradingPadCalculator
    {
        /// <summary>
        /// Axis-aligned rectangular footprint in drawing units.
        /// </summary>
        public readonly struct PadRectangle
        {
            public double MinX { get; }
            public double MinY { get; }
            public double MaxX { get; }
            public double MaxY { get; }

            public PadRectangle(double minX, double minY, double maxX, double maxY)
            {
                // Zero-width and inverted rectangles are rejected here, so corner order and
                // outward runs always make geometric sense.
                if (maxX <= minX)
                    throw new ArgumentException($"MaxX {maxX} must be > MinX {minX}.");
                if (maxY <= minY)
                    throw new ArgumentException($"MaxY {maxY} must be > MinY {minY}.");
                MinX = minX;
                MinY = minY;
                MaxX = maxX;
                MaxY = maxY;
            }

            /// <summary>Returns the 4 corners as (X, Y) tuples in CCW order from MinX/MinY.</summary>
            public (double X, double Y)[] Corners() => new[]
            {
                (MinX, MinY),  // SW
                (MaxX, MinY),  // SE
                (MaxX, MaxY),  // NE
                (MinX, MaxY)   // NW
            };
        }

        /// <summary>
        /// Result of an embankment-toe calculation: the extended rectangle that defines
        /// where the embankment slopes (cut or fill) meet undisturbed terrain.
        /// </summary>
        public class EmbankmentToes
        {
            /// <summary>Horizontal run (in meters) by which the pad extends per edge (largest edge run for per-edge results).</summary>
            public double HorizontalRunM { get; set; }

            /// <summary>Raw height delta used in slope calc (pad elev - reference terrain).</summary>
            public double HeightDeltaM { get; set; }

            /// <summary>Slope ratio (horizontal per unit vertical) supplied by caller.</summary>
            public double SlopeRatioH { get; set; }

            /// <summary>4 corners of extended rectangle, CCW order from SW (DU coordinates).</summary>
            public (double X, double Y)[] CornersDu { get; set; }
        }

        /// <summary>
        /// Compute embankment toes: extend the pad outward on all 4 sides by run = |delta| * H.
        /// </summary>
        /// <param name="pad">Finished pad rectangle (drawing units).</param>
        /// <param name="padElevM">Proposed pad top elevation (meters).</param>
        /// <param name="referenceTerrainM">Reference undisturbed terrain elevation (meters).</param>
        /// <param name="slopeRatioH">Slope ratio: horizontal per unit vertical (e.g. 2.0 for 1:2, NOT %).</param>
        /// <param name="metersPerUnit">1 drawing unit = this many meters. Default 1.0.</param>
        /// <returns>EmbankmentToes result — flat rectangle mathematical spec.</returns>
        /// <exception cref="ArgumentException">slopeRatioH negative, metersPerUnit non-positive.</exception>
        public static EmbankmentToes ComputeEmbankmentToes(
            PadRectangle pad,
            double padElevM,
            double referenceTerrainM,
            double slopeRatioH,
            double metersPerUnit = 1.0)
        {
            // A slope ratio of zero gives a run of zero, and the toes then match the pad itself.
            if (slopeRatioH < 0)
                throw new ArgumentException($"slopeRatioH must be >= 0, got {slopeRatioH}.", nameof(slopeRatioH));
            if (metersPerUnit <= 0)
                throw new ArgumentException($"metersPerUnit must be > 0, got {metersPerUnit}.", nameof(metersPerUnit));

            // Only the size of the height difference matters for the run. The sign is kept in
            // HeightDeltaM to show fill (positive) or cut (negative).
            double delta = padElevM - referenceTerrainM;
            double runM = Math.Abs(delta) * slopeRatioH;
            // With a 1.5 m difference and H = 2, the run is 3 m. At 1000 m per unit that becomes
            // 0.003 DU.
            double runDu = runM / metersPerUnit;

            return new EmbankmentToes
            {
                HorizontalRunM = runM,
                HeightDeltaM = delta,
                SlopeRatioH = slopeRatioH,
                CornersDu = new (double X, double Y)[]
                {
                    (pad.MinX - runDu,  pad.MinY - runDu),
                    (pad.MaxX + runDu,  pad.MinY - runDu),
                    (pad.MaxX + runDu,  pad.MaxY + runDu),
                    (pad.MinX - runDu,  pad.MaxY + runDu)
                }
            };
        }

        /// <summary>
        /// Compute embankment toes for an inclined pad: each edge extends by
        /// run = |padElev - terrainElevAtEdgeMidpoint| * slopeRatioH / metersPerUnit.
        /// Edges where the pad meets the terrain get a run close to zero.
        /// </summary>
        /// <param name="pad">Finished pad rectangle (drawing units).</param>
        /// <param name="padElevM">Proposed pad top elevation (meters).</param>
        /// <param name="terrain">Terrain grid interpolator for Z at edge midpoints.</param>
        /// <param name="slopeRatioH">Slope ratio: horizontal per unit vertical (e.g. 2.0 for 1:2).</param>
        /// <param name="metersPerUnit">1 drawing unit = this many meters.</param>
        /// <returns>EmbankmentToes with asymmetric run per edge.</returns>
        /// <exception cref="ArgumentNullException">terrain is null.</exception>
        /// <exception cref="ArgumentException">slopeRatioH negative, metersPerUnit non-positive.</exception>
        public static EmbankmentToes ComputeEmbankmentToesPerEdge(
            PadRectangle pad,
            double padElevM,
            TerrainGridInterpolator terrain,
            double slopeRatioH,
            double metersPerUnit = 1.0)
        {
            // These exceptions carry no parameter name, unlike those in ComputeEmbankmentToes.
            if (terrain == null) throw new System.ArgumentNullException(nameof(terrain));
            if (slopeRatioH < 0)
                throw new System.ArgumentException($"slopeRatioH must be >= 0, got {slopeRatioH}.");
            if (metersPerUnit <= 0)
                throw new System.ArgumentException($"metersPerUnit must be > 0, got {metersPerUnit}.");

            double midX = (pad.MinX + pad.MaxX) * 0.5;
            double midY = (pad.MinY + pad.MaxY) * 0.5;

            // Sample terrain Z at the middle of each edge
            double zSouth = terrain.InterpolateZ(midX, pad.MinY).GetValueOrDefault(padElevM);  // south edge
            // A midpoint with no terrain data takes the pad elevation, so that edge gets no run
            // instead of a toe sized from 0 m terrain.
            double zNorth = terrain.InterpolateZ(midX, pad.MaxY).GetValueOrDefault(padElevM);  // north edge
            double zWest  = terrain.InterpolateZ(pad.MinX, midY).GetValueOrDefault(padElevM);  // west edge
            double zEast  = terrain.InterpolateZ(pad.MaxX, midY).GetValueOrDefault(padElevM);  // east edge

            // Per-edge run: abs(padElevM - edgeZ) * H / metersPerUnit
            double runS = System.Math.Abs(padElevM - zSouth) * slopeRatioH / metersPerUnit;
            // Each run is already divided into drawing units here, so the corner offsets below can
            // use these values directly.
            double runN = System.Math.Abs(padElevM - zNorth) * slopeRatioH / metersPerUnit;
            double runW = System.Math.Abs(padElevM - zWest)  * slopeRatioH / metersPerUnit;
            double runE = System.Math.Abs(padElevM - zEast)  * slopeRatioH / metersPerUnit;
            
            // Convert runs to meters for output
            double runSouthM = runS * metersPerUnit;
            // Multiplying back by metersPerUnit gives the runs in metres. For example, 3 m at 1000
            // m per unit is 0.003 DU, and times 1000 is 3 m again.
            double runNorthM = runN * metersPerUnit;
            double runWestM = runW * metersPerUnit;
            double runEastM = runE * metersPerUnit;

            return new EmbankmentToes
            {
                HorizontalRunM = System.Math.Max(System.Math.Max(runSouthM, runNorthM), System.Math.Max(runWestM, runEastM)),
                HeightDeltaM   = padElevM - 0.25 * (zSouth + zNorth + zWest + zEast),
                SlopeRatioH    = slopeRatioH,
                CornersDu = new (double X, double Y)[]
                {
                    (pad.MinX - runW,  pad.MinY - runS),   // SW
                    (pad.MaxX + runE,  pad.MinY - runS),   // SE
                    (pad.MaxX + runE,  pad.MaxY + runN),   // NE
                    (pad.MinX - runW,  pad.MaxY + runN)    // NW
                }
            };
        }
    }
}
