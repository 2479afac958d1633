/*
 * Holds one string's cable sizing outcome as plain settable properties: the run length, continuous
 * current and voltage that were used, and the conductor, ampacity, voltage drop, note and pass
 * flag that resulted.
 */
namespace ObteVio.PaletteHarness
{
    public sealed class CableSizeRow
    {
        public int StringIndex { get; set; }
        public string Circuit { get; set; }
        public double LengthFeet { get; set; }
        public double IscContinuousAmps { get; set; }
        public double SystemVoltageV { get; set; }
        public string AwgOrKcmil { get; set; }
        public double AmpacityA { get; set; }
        public double VoltageDropPct { get; set; }
        public string NecCitationNote { get; set; }
        public bool PassFail { get; set; }
        public string FailureReason { get; set; }
    }
}
