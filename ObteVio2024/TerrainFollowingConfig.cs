namespace ObteVio {
    /// <summary>
    /// Per-block terrain-following (TF) configuration. When <see cref="IsTerrainFollowing"/>
    /// is false (the default), the block falls back to its
    /// <see cref="FramePreset"/>.
    /// </summary>
    public class TerrainFollowingConfig {
        public bool IsTerrainFollowing { get; set; } = false;
        /// <summary>PartsCount: 1=Solo, 2=Double, 3=Triple.</summary>
        public int PartsCount { get; set; } = 1;
        /// <summary>Identifies the rigid unit (e.g. Row-1-A-B-C). Solo rows use a self-id.</summary>
        public string GroupId { get; set; } = "";
        /// <summary>
        /// This is the zero-based position within the GroupId unit and is expected to be less than
        /// PartsCount.
        /// </summary>
        public int IndexInGroup { get; set; } = 0;
        public double SlopeConstraintBetweenParts { get; set; } = 4.0; // degrees
    }
}
