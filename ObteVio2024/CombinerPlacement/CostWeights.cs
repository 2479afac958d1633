namespace ObteVio.CombinerPlacement
{
    /// <summary>
    /// Weights of the combiner position cost (CombinerPositioner.ScoreCandidate):
    /// Alpha x summed homerun length + Beta x trunk length + Gamma x (longest - mean homerun)
    /// + Delta when the spot hits a panel's keep-out + Epsilon x distance from the trench line.
    /// (Written for the build: used by CombinerPlacementOptions and CombinerPositioner and
    /// defined nowhere.)
    /// </summary>
    public sealed class CostWeights
    {
        public double Alpha { get; set; }
        public double Beta { get; set; }
        public double Gamma { get; set; }
        /// <summary>Flat penalty, not a multiplier: large enough that a clear spot always wins.</summary>
        public double Delta { get; set; }
        public double Epsilon { get; set; }

        /// <summary>
        /// Homerun and trunk footage count alike, the spread term as much again, the keep-out
        /// penalty outweighs any realistic footage, and trench distance counts a tenth.
        /// </summary>
        public static CostWeights Default => new CostWeights { Alpha = 1.0, Beta = 1.0, Gamma = 1.0, Delta = 1000.0, Epsilon = 0.1 };
    }
}
