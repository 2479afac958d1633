namespace ObteVio
{
    /// <summary>
    /// One scenario evaluation: (GcrTarget, TiltDeg) pair → row/module count + DC kWp.
    /// </summary>
    public sealed class ScenarioResult
    {
        /// <summary>Target GCR for this scenario (0..1).</summary>
        public double GcrTarget { get; set; }

        /// <summary>Tilt angle in degrees.</summary>
        public double TiltDeg { get; set; }

        /// <summary>Pitch (meters) = CrossAxisM / GcrTarget.</summary>
        public double PitchM { get; set; }

        /// <summary>Number of tracker rows.</summary>
        public int RowCount { get; set; }

        /// <summary>Total module count across all rows.</summary>
        public int ModuleCount { get; set; }

        /// <summary>DC kWp = ModuleCount × Pmax/1000.</summary>
        public double DcKwp { get; set; }

        /// <summary>Approx acres within boundary.</summary>
        public double AcresUsed { get; set; }
    }
}
