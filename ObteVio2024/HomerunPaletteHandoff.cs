namespace ObteVio
{
    /// <summary>
    /// Pending Utility/Combiner hub mode from the palette, consumed by OptiHomerunCmd.
    /// </summary>
    internal static class HomerunPaletteHandoff
    {
        internal static bool? PendingHubMode { get; set; }

        /// <summary>
        /// Reading clears the pending value, so each palette request is used once. A second call
        /// returns null.
        /// </summary>
        internal static bool? TakePendingHubMode()
        {
            var v = PendingHubMode;
            PendingHubMode = null;
            return v;
        }
    }
}
