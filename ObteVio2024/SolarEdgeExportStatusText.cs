namespace ObteVio
{
    /// <summary>
    /// Operator-facing SolarEdge export status text.
    /// </summary>
    public static class SolarEdgeExportStatusText
    {
        /// <summary>The status line shown before the string-selection prompt.</summary>
        public const string SelectStrings =
            "Select the strings to export in the drawing, then press Enter. " +
            "Only the strings you select are exported.";
    }
}
