/*
 * Holds the result of planning combiner inputs: the chosen resize option, the strings per input,
 * and the inverter, module and sizing figures that go with them.
 */
namespace ObteVio
{
    public sealed class CombinerInputPlanningResult
    {
        public CombinerResizeChoice Choice { get; set; }
        public int StringsPerInput { get; set; }
        /// <summary>
        /// These lower-case properties only forward to Choice and StringsPerInput, so setting
        /// either spelling changes the same value.
        /// </summary>
        public CombinerResizeChoice choice { get { return Choice; } set { Choice = value; } }
        public int stringsPerInput { get { return StringsPerInput; } set { StringsPerInput = value; } }

        public string L2InverterName { get; set; }
        public string ModuleName { get; set; }
        public int DcInputsPerL2 { get; set; }
        public int ModulesPerString { get; set; }
        public double ModulePmaxW { get; set; }
        public double TotalL2AcKw { get; set; }
        public double TargetDcAcRatio { get; set; }
        public bool StringLengthChanged { get; set; }
    }
}
