using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// The electrical audit and equipment values the combiner placement (LEAFCOMBINERAUTO) reads
    /// from and writes into the drawing record: the latest panel-group audit's voltage window and
    /// validation counts, and the string-sizing receipt's currents and voltages.
    /// </summary>
    public partial class DrawingPropertiesJson
    {
        /// <summary>The stored record itself; callers holding a loaded record read its values
        /// through Default as they do through DrawingProperties.Default.</summary>
        [JsonIgnore]
        public DrawingPropertiesJson Default => this;

        public int DataVersion { get; set; } = 1;
        public string InverterModel { get; set; }
        public string CombinerModel { get; set; }
        /// <summary>True when the plan is a rooftop-only (geometric roof) design; null is not set.</summary>
        public bool? RoofOnlyPlan { get; set; }
        public ElectricalEquipmentJson ElectricalEquipment { get; set; }

        // Panel-group audit: DC input kind and voltage limits.
        /// <summary>True when the inverter input is an MPP tracker input (checked against the
        /// MPPT window), false for a plain string input (checked against the string Vmax).</summary>
        public bool IsMppInput { get; set; }
        public double VdcMax { get; set; }
        public double MpptVoltageWindowLow { get; set; }
        public double MpptVoltageWindowHigh { get; set; }
        public double HighTempMaxStringVoltage { get; set; }
        public double LowStringGroupMinVoltage { get; set; }
        public double LowStringGroupMaxVoltage { get; set; }
        public double StringInverterVmax { get; set; }

        // Panel-group audit: groups failing each electrical validation.
        public int MismatchedNecAmpacityGroupCount { get; set; }
        public int ConductorClampedGroupCount { get; set; }
        public int InverterCurrentLimitedGroupCount { get; set; }
        public int FinalPowerOverAmpacityGroupCount { get; set; }

        // String-sizing receipt currents and the combiner sizing they give.
        public double InverterDcTotalCurrent { get; set; }
        public double InverterDcRatedCurrent { get; set; }
        public double MaxStringArrayCurrent { get; set; }
        public double StringShortCircuitCurrent { get; set; }
        public double OverCurrentProtectionRating { get; set; }
        public double PreferredCombinerDeratedAmpacity { get; set; }
    }

    /// <summary>The plotted electrical equipment of a drawing: counts and models of the inverters
    /// and combiners, and the configured overcurrent protection rating (0 when not set).</summary>
    public class ElectricalEquipmentJson
    {
        public int InverterCount { get; set; }
        public int CombinerCount { get; set; }
        public string InverterModel { get; set; }
        public string CombinerModel { get; set; }
        public double OcpRating { get; set; }
    }
}
