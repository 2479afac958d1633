using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// POST-SOLVER REFINEMENT RESULT
    /// -----------------------------------------------
    /// Result of a bucket swap refinement. Contains the improved string
    /// buckets, plus before/after diagnostics and convergence metadata.
    /// </summary>
    public sealed class BucketSwapResult
    {
        /// <summary>
        /// Final improved string buckets.
        /// </summary>
        public List<List<int>> Buckets;

        /// <summary>Total number of accepted commits applied.</summary>
        public int Swaps;

        /// <summary>Number of outer passes actually run.</summary>
        public int Passes;

        /// <summary>Total evaluations consumed across the whole run.</summary>
        public int Evaluations;

        /// <summary>True if the retry cap was reached before convergence.</summary>
        public bool CapReached;

        /// <summary>Score of the input buckets.</summary>
        public double Before;

        /// <summary>Score of the returned buckets.</summary>
        public double After;

        /// <summary>
        /// True when the input buckets were invalid.
        /// </summary>
        public bool Invalid;
    }
}
