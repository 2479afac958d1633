using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObteVio.CombinerPlacement;

namespace ObteVio.Core
{
    /// <summary>
    /// A single 2D point in project-local coordinates.
    /// </summary>
    public readonly struct LBDPoint
    {
        public double X { get; }
        public double Y { get; }

        public LBDPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public override string ToString()
            => $"({X.ToString("F3", CultureInfo.InvariantCulture)}, {Y.ToString("F3", CultureInfo.InvariantCulture)})";
    }

    /// <summary>
    /// Placement helpers for an LBD: the LBD is put a small offset
    /// (default 1.5) from its upstream point toward its downstream targets.
    /// </summary>
    public static class LBDPlacement
    {
        /// <summary>
        /// Returns the point <paramref name="offsetM"/> from
        /// <paramref name="upstream"/> along the unit vector of
        /// (<paramref name="downstreamDirX"/>, <paramref name="downstreamDirY"/>).
        /// If the direction vector is zero, the offset falls back to +X.
        /// </summary>
        public static LBDPoint OffsetFromUpstream(
            LBDPoint upstream,
            double downstreamDirX,
            double downstreamDirY,
            double offsetM = 1.5)
        {
            // A zero offset is allowed and returns the upstream point unchanged.
            if (offsetM < 0.0)
                throw new ArgumentOutOfRangeException(nameof(offsetM), "offsetM must be non-negative");

            double mag = Math.Sqrt(downstreamDirX * downstreamDirX + downstreamDirY * downstreamDirY);
            double ux, uy;
            // A near-zero direction would divide by roughly zero, so it falls back to +X.
            if (mag < 1e-12)
            {
                ux = 1.0; uy = 0.0;
            }
            else
            {
                ux = downstreamDirX / mag;
                uy = downstreamDirY / mag;
            }
            return new LBDPoint(upstream.X + ux * offsetM, upstream.Y + uy * offsetM);
        }

        /// <summary>
        /// Returns the (unweighted) centroid of a non-empty list of points.
        /// </summary>
        public static LBDPoint Centroid(IList<LBDPoint> points)
        {
            if (points == null) throw new ArgumentNullException(nameof(points));
            if (points.Count == 0) throw new ArgumentException("Centroid requires at least one point", nameof(points));
            double sx = 0.0, sy = 0.0;
            for (int i = 0; i < points.Count; i++)
            {
                sx += points[i].X;
                sy += points[i].Y;
            }
            return new LBDPoint(sx / points.Count, sy / points.Count);
        }

        /// <summary>
        /// Offsets <paramref name="offsetM"/> from the upstream point toward
        /// the centroid of its downstream targets.
        /// If no downstream targets are supplied, falls back to the +X
        /// direction (consistent with <see cref="OffsetFromUpstream"/>).
        /// </summary>
        public static LBDPoint PlaceBetween(LBDPoint upstream, IList<LBDPoint> downstreamTargets, double offsetM = 1.5)
        {
            // Null and empty targets are both treated as no targets. Centroid would throw on
            // these, so it is not reached.
            if (downstreamTargets == null || downstreamTargets.Count == 0)
                return OffsetFromUpstream(upstream, 1.0, 0.0, offsetM);
            var centroid = Centroid(downstreamTargets);
            // The centroid only sets the direction. The distance from upstream is always offsetM,
            // even if the centroid is closer than that.
            return OffsetFromUpstream(upstream, centroid.X - upstream.X, centroid.Y - upstream.Y, offsetM);
        }
    }
}
