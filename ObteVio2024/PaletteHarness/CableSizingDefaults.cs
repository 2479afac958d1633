/*
 * Shared settings for every string sized by CableSizingBridge.SizeAll: conductor, conduit and
 * installation choices, plus defaults of 75 °C insulation, derating 1.0, a 2% voltage-drop limit
 * and a 30 m run.
 */
using ObteVio.Guardrails.Core;

namespace ObteVio.PaletteHarness
{
    public sealed class CableSizingDefaults
    {
        public NecConductorMaterial ConductorMaterial { get; set; }
        public NecConduitMaterial Conduit { get; set; }
        public NecInstallation Installation { get; set; }
        public double InsulationTempRatingC { get; set; } = 75.0;
        public double DeratingFactor { get; set; } = 1.0;
        public double VdRunMaxPercent { get; set; } = 2.0;
        public double DefaultLengthMeters { get; set; } = 30.0;
    }
}
