/*
 * Holds the catalog specs of one optimizer model. The sizing engine reads them and treats a zero
 * per-string power limit or a zero MaxInputVoltage as no limit.
 */
namespace ObteVio
{
    public class OptimizerData
    {
        public string Family { get; set; }
        public string Model { get; set; }
        public double MaxInputPower { get; set; }
        public double MaxInputIsc { get; set; }
        public int ModulesPerOptimizer { get; set; }
        public double OutputVoltage { get; set; }
        public int MinOptimizersPerString { get; set; }
        public int MaxOptimizersPerString { get; set; }
        public double MaxContinuousPowerPerString { get; set; }
        public double MaxConnectedPowerPerString { get; set; }
        public int MaxStringLengthDelta { get; set; }
        public string CompatibleInverterSeries { get; set; }
        public string DatasheetUrl { get; set; }
        public double MaxInputVoltage { get; set; }

        /// <summary>
        /// Prefixes the model with the vendor name; "S440" gives "SolarEdge S440", and ToString
        /// returns the same text.
        /// </summary>
        public string FullOptimizerName => $"SolarEdge {Model}";

        public override string ToString() => FullOptimizerName;
    }
}
