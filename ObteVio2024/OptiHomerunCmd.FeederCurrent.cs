namespace ObteVio
{
    public partial class OptiHomerunCmd
    {
        /// <summary>
        /// Three-phase line current (A) of an AC feeder carrying the given DC-side watts at the
        /// given line voltage and power factor: W / (√3 · V · pf), by the NEC sizing engine's load
        /// current rule; 0 when the power or voltage is not positive. A power factor that is not
        /// positive counts as 1.
        /// </summary>
        private double CalculateThreePhaseCurrentA(double watts, double voltageV, double powerFactor)
        {
            return NecCableSizingEngine.CalculateCurrent(new NecCableSizingInput
            {
                Phase = NecPhase.ThreePhaseAC,
                PowerKw = watts / 1000.0,
                VoltageV = voltageV,
                PowerFactor = powerFactor > 0 ? powerFactor : 1.0
            });
        }
    }
}
