/*
 * These are plain data classes for a JSON payload. FunctionResults holds a set of numeric module
 * values and one SimulationResults. SimulationResults holds one SimulationResult for each named
 * scenario. Properties without attributes bind by their own names, and the JsonProperty attributes
 * map keys that differ from the C# names.
 */
using Newtonsoft.Json;

namespace ObteVio
{
    public class FunctionResults
    {
        public int cells { get; set; }
        public double voc { get; set; }
        public double isc { get; set; }
        public double pmp { get; set; }
        public double vmp { get; set; }
        public double imp { get; set; }
        public double bpmp { get; set; }
        public double bvoc { get; set; }
        /// <summary>
        /// The JSON key uses underscores, so this attribute maps it onto a property name without
        /// them.
        /// </summary>
        [JsonProperty("alpha_sc")]
        public double alphasc { get; set; }
        [JsonProperty("min_temp")]
        public double mintemp { get; set; }

        public SimulationResults simulation_results { get; set; }
    }

    public class SimulationResults
    {
        public SimulationResult standard { get; set; }
        public SimulationResult conservative { get; set; }
        public SimulationResult day { get; set; }
        public SimulationResult nsrdb { get; set; }
        [JsonProperty("ashrae_1")]
        public SimulationResult ashrae1 { get; set; }
        [JsonProperty("ashrae_2")]
        public SimulationResult ashrae2 { get; set; }
    }

    public class SimulationResult
    {
        public string Conditions { get; set; }
        public double max_module_voltage { get; set; }
        public int string_design_voltage { get; set; }
        /// <summary>
        /// The property name itself is the JSON key, so renaming it changes which key binds.
        /// </summary>
        public double safety_facotr { get; set; }
        public double string_length { get; set; }
        /// <summary>
        /// Keys containing spaces cannot be C# identifiers, so these keys are mapped explicitly.
        /// </summary>
        [JsonProperty("Cell Temperature")]
        public double cellTemp { get; set; }
        [JsonProperty("POA Irradiance")]
        public double poaIrradiance { get; set; }
        public string long_note { get; set; }
        public string short_note { get; set; }
    }
}
