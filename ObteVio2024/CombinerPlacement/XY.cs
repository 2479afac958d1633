using System;
using System.Globalization;

namespace ObteVio.CombinerPlacement
{
    /// <summary>
    /// Plan coordinates used by the combiner placement engines, independent of the AutoCAD
    /// geometry types. (Written for the build: used throughout CombinerPlacement and
    /// LightweightCabling and defined nowhere.) Settable, so JSON round-trips it.
    /// </summary>
    public struct XY
    {
        public double X { get; set; }
        public double Y { get; set; }

        public XY(double x, double y) { X = x; Y = y; }

        public double Dot(XY o) => X * o.X + Y * o.Y;

        public double DistanceTo(XY o) { double dx = X - o.X, dy = Y - o.Y; return Math.Sqrt(dx * dx + dy * dy); }

        /// <summary>"(x, y)" with two decimals, culture-invariant.</summary>
        public override string ToString()
            => $"({X.ToString("F2", CultureInfo.InvariantCulture)}, {Y.ToString("F2", CultureInfo.InvariantCulture)})";
    }
}
