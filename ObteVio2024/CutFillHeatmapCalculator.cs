using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Heat-map cell generator. Pure-math wrapper around
    /// <see cref="TerrainGridInterpolator.AllNodes"/> — produces one cell per grid node
    /// with X/Y center, half-width/half-height (in DU), and the signed delta = ground
    /// elevation minus proposed elevation at that node. Positive delta (ground high) maps
    /// to red = cut needed; negative delta (ground low) maps to green = fill needed.
    /// Neutral band |delta| &lt; 0.05 m → grey.
    /// </summary>
    public static class CutFillHeatmapCalculator
    {
        /// <summary>
        /// Deltas with absolute value strictly below 0.05 m are grey; exactly 0.05 m is already
        /// coloured.
        /// </summary>
        public const double NeutralBandM = 0.05;
        /// <summary>
        /// Delta size at which colour saturates; beyond 3 m every cell gets the deepest shade.
        /// </summary>
        public const double MaxDepthM = 3.0;

        public sealed class CutFillCell
        {
            public double CenterX { get; }
            public double CenterY { get; }
            public double HalfWidthDu { get; }
            public double HalfHeightDu { get; }
            public double DeltaM { get; }

            public CutFillCell(double centerX, double centerY, double halfWidthDu, double halfHeightDu, double deltaM)
            {
                CenterX = centerX;
                CenterY = centerY;
                HalfWidthDu = halfWidthDu;
                HalfHeightDu = halfHeightDu;
                DeltaM = deltaM;
            }
        }

        /// <summary>
        /// Returns one cell per node from AllNodes; proposedElevM is a single flat target shared by
        /// every node.
        /// </summary>
        public static List<CutFillCell> ComputeCells(TerrainGridInterpolator interpolator, double proposedElevM)
        {
            if (interpolator == null) throw new ArgumentNullException(nameof(interpolator));

            var cells = new List<CutFillCell>(interpolator.Rows * interpolator.Cols);
            double xRange = interpolator.DrawingXMax - interpolator.DrawingXMin;
            double yRange = interpolator.DrawingYMax - interpolator.DrawingYMin;
            // Half the node spacing, so adjacent cells touch. Example: X range 100 over 5 columns
            // gives 100 / 4 × 0.5 = 12.5. A single column spans the whole range.
            double halfW = interpolator.Cols > 1 ? xRange / (interpolator.Cols - 1) * 0.5 : xRange * 0.5;
            double halfH = interpolator.Rows > 1 ? yRange / (interpolator.Rows - 1) * 0.5 : yRange * 0.5;

            foreach (var node in interpolator.AllNodes())
            {
                double x = node.drawingX;
                double y = node.drawingY;
                double grndElev = node.elevMetres;
                // Sign convention: positive means ground is above the target (cut), negative means
                // below it (fill).
                double delta = grndElev - proposedElevM;
                cells.Add(new CutFillCell(x, y, halfW, halfH, delta));
            }
            return cells;
        }

        public static (byte R, byte G, byte B) ComputeHeatRgb(double deltaM)
        {
            // Neutral band
            if (Math.Abs(deltaM) < NeutralBandM)
            {
                return (210, 210, 210);
            }

            // Red: ground too high (delta > 0). Green: ground too low (delta < 0).
            double mag = Math.Min(Math.Abs(deltaM) / MaxDepthM, 1.0);
            // Higher magnitude → deeper color
            byte channel = (byte)Math.Round(210 * (1 - mag));
            if (deltaM > 0)
            {
                return (255, channel, channel);
            }
            return (channel, 255, channel);
        }

        /// <summary>
        /// Returns 0 for an empty list, so a caller scaling by this value has to guard against
        /// dividing by it.
        /// </summary>
        public static double MaxAbsDeltaM(IReadOnlyList<CutFillCell> cells)
        {
            double max = 0.0;
            foreach (var c in cells)
            {
                double a = Math.Abs(c.DeltaM);
                if (a > max) max = a;
            }
            return max;
        }
    }
}
