namespace ObteVio
{
    /// <summary>
    /// Where a panel group's derived string length came from.
    /// </summary>
    public enum PanelGroupStringLengthSource
    {
        /// <summary>
        /// The source used for a group's string length.
        /// </summary>
        TrackerInference,
        Zone,
        Global,
    }
}
