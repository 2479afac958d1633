namespace ObteVio
{
    /// <summary>
    /// Single-axis tracker geometry used by <see cref="ShadeCalculator"/>.
    /// </summary>
    public sealed class TrackerShadeGeometry
    {
        /// <summary>
        /// Width is in metres and must be positive, or the cross-axis shade is 0.
        /// </summary>
        public double CollectorWidthM { get; set; }
        /// <summary>
        /// Scales drawing units of row offsets to metres; must be positive.
        /// </summary>
        public double MetersPerUnit { get; set; } = 1.0;
        public bool Backtracking { get; set; } = true;
        public double DefaultRomMinDeg { get; set; } = -60.0;
        public double DefaultRomMaxDeg { get; set; } = 60.0;
    }
}
