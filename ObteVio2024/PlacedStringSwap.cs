using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// One applied or proposed string swap between two inverters.
    /// </summary>
    public sealed class PlacedStringSwap
    {
        public int StringA;
        public int StringB;
        public int InverterA;
        public int InverterB;
        public double Gain;
    }

    /// <summary>
    /// Result of a post-placement string swap search.
    /// </summary>
    public sealed class PlacedSwapResult
    {
        /// <summary>
        /// One list of string indices per inverter; the outer index is the inverter.
        /// </summary>
        public List<List<int>> Assignment;
        public List<PlacedStringSwap> Swaps = new List<PlacedStringSwap>();
        public int Iterations;
        public int Evaluations;
        public bool CapReached;
        public double Before;
        public double After;
        /// <summary>
        /// Set when the result must not be applied.
        /// </summary>
        public bool Invalid;
    }
}
