#nullable disable
namespace ObteVio.CombinerPlacement
{
    /// <summary>
    /// Thin wrapper over the cable-sizing engine's conductor table: the wire rows and their resistance
    /// figures live once, in <see cref="NecCableSizingEngine.WireLabels"/> / <see cref="NecCableSizingEngine.WireUnits"/> /
    /// <see cref="NecCableSizingEngine.Electrical"/>.
    /// </summary>
    public static class WireResistivityLookup
    {
        /// <summary>
        /// DC resistance for a gauge label of the form "&lt;wire&gt; &lt;unit&gt;", or 0 when not found,
        /// so <see cref="VdropValidator.Validate(CombinerGroup, int, XY, XY, CombinerPlacementOptions)"/> can report an unknown gauge.
        /// </summary>
        public static double DcOhmsPer1000Ft(string gaugeLabel)
        {
            if (string.IsNullOrEmpty(gaugeLabel)) return 0.0;
            // The first two space-separated tokens are the wire label and unit tag; extra tokens
            // are ignored. For example, "#10 AWG PV" looks up row "#10" with unit "AWG".
            string[] parts = gaugeLabel.Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) return 0.0;
            string wireLabel = parts[0];
            string unitTag = parts[1];
            for (int row = 0; row < NecCableSizingEngine.WireLabels.Length; row++)
            {
                // The first matching row wins. Column 2 of Electrical holds the DC resistance used
                // here.
                if (NecCableSizingEngine.WireLabels[row] == wireLabel && NecCableSizingEngine.WireUnits[row] == unitTag)
                    return NecCableSizingEngine.Electrical[row, 2];
            }
            return 0.0;
        }
    }
}
