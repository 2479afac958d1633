using System;

namespace ObteVio.Routing
{
    /// <summary>
    /// Lightweight 2D point used by the routing engine, independent of the
    /// AutoCAD geometry types.
    ///
    /// Convert to AcGePoint2d before passing into AutoCAD API calls.
    /// </summary>
    public readonly struct Point2d : IEquatable<Point2d>
    {
        public double X { get; }
        public double Y { get; }

        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double DistanceTo(Point2d other)
        {
            double dx = X - other.X;
            double dy = Y - other.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Exact comparison: points only nearly equal differ, and hashing agrees with this.
        /// </summary>
        public bool Equals(Point2d other) => X == other.X && Y == other.Y;

        public override bool Equals(object? obj) => obj is Point2d other && Equals(other);

        public override int GetHashCode() => X.GetHashCode() * 397 ^ Y.GetHashCode();

        /// <summary>
        /// Uses the current culture, so the decimal separator may vary.
        /// </summary>
        public override string ToString() => $"({X},{Y})";
    }
}
