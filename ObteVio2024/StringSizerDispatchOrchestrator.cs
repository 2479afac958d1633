namespace ObteVio
{
    /// <summary>
    /// Pure-domain decision helpers for the StringSizerCard's result dispatch, kept free of
    /// WinForms.
    /// </summary>
    public static class StringSizerDispatchOrchestrator
    {
        /// <summary>Coarse classification of a DC/AC utilization ratio.</summary>
        public enum DcAcUtilizationLevel
        {
            /// <summary>DC/AC ratio &lt; 1.0 -- string is undersized for the inverter.</summary>
            TooLow,
            /// <summary>Within the optimal range.</summary>
            Optimal,
            /// <summary>Higher than the optimal range but still acceptable.</summary>
            Elevated,
            /// <summary>Above the acceptable range.</summary>
            Excessive,
        }

        /// <summary>
        /// Classifies a DC/AC utilization ratio. Below <c>1.0</c> is
        /// <see cref="DcAcUtilizationLevel.TooLow"/>. For SolarEdge: optimal up to <c>1.55</c>,
        /// elevated up to <c>2.0</c>, excessive above. Otherwise: optimal up to <c>1.40</c>,
        /// elevated up to <c>1.55</c>, excessive above.
        /// </summary>
        public static DcAcUtilizationLevel ClassifyDcAcUtilization(double dcAc, bool isSolarEdge)
        {
            // Ratios below 1.0 are TooLow regardless of inverter type. NaN fails every comparison
            // in this method and ends up Excessive.
            if (dcAc < 1.0)
            {
                return DcAcUtilizationLevel.TooLow;
            }

            // SolarEdge gets a wider band: 1.50 is Optimal here but Elevated for other inverters.
            if (isSolarEdge)
            {
                // Bounds are inclusive: exactly 1.55 is Optimal and exactly 2.00 is Elevated.
                if (dcAc <= 1.55) return DcAcUtilizationLevel.Optimal;
                if (dcAc <= 2.00) return DcAcUtilizationLevel.Elevated;
                return DcAcUtilizationLevel.Excessive;
            }

            // Example: 1.40 is Optimal, 1.45 is Elevated, and 1.56 is Excessive.
            if (dcAc <= 1.40) return DcAcUtilizationLevel.Optimal;
            if (dcAc <= 1.55) return DcAcUtilizationLevel.Elevated;
            return DcAcUtilizationLevel.Excessive;
        }

        /// <summary>
        /// Result of deciding whether the optimizer card should be shown, and which
        /// optimizer family symbol to use.
        /// </summary>
        public sealed class OptimizerDispatchDecision
        {
            /// <summary>
            /// True when the inverter is marked as optimized or an optimizer family was
            /// inferred from its name.
            /// </summary>
            public bool ShowOptimizerCard { get; set; }
            /// <summary>The inferred optimizer family symbol, or <c>"P"</c> when none was
            /// inferred.</summary>
            public string OptimizerFamily { get; set; } = string.Empty;
        }

        /// <summary>
        /// Decides whether the optimizer card should be shown: either the inverter is explicitly
        /// marked SolarEdge-optimized, or an optimizer family was inferred
        /// (<paramref name="inferredOptimizerFamily"/> not null). The family defaults to
        /// <c>"P"</c> when none was inferred.
        /// </summary>
        public static OptimizerDispatchDecision DecideOptimizerDispatch(bool inverterSolarEdgeOptimized, string inferredOptimizerFamily)
        {
            // Only null counts as "not inferred"; an empty string still counts as recognized and
            // is kept as the family.
            bool recognized = inverterSolarEdgeOptimized || inferredOptimizerFamily != null;
            return new OptimizerDispatchDecision
            {
                ShowOptimizerCard = recognized,
                OptimizerFamily = inferredOptimizerFamily ?? "P",
            };
        }

        /// <summary>
        /// Whether a cached StringSizer result is usable: the response, module name and
        /// inverter name must all be non-empty. Otherwise a fresh sizing run is needed.
        /// </summary>
        public static bool HasValidCachedResult(string lastResponse, string moduleName, string inverterName)
        {
            // A null and an empty string are treated the same here; a whitespace-only value still
            // passes.
            return !string.IsNullOrEmpty(lastResponse)
                && !string.IsNullOrEmpty(moduleName)
                && !string.IsNullOrEmpty(inverterName);
        }
    }
}
