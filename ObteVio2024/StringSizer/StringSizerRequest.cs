/*
 * Request body for the string-sizing service. Newtonsoft.Json serialises it using the property
 * names as the JSON field names, hence the snake_case. Most numeric inputs travel as strings. The
 * racking block starts with placeholder strings, and the tracker fields and module_parameters are
 * left out of the JSON while they are null.
 */
using Newtonsoft.Json;

namespace ObteVio.StringSizer
{
    public sealed class StringSizerRequest
    {
        public string module_name { get; set; }
        public string full_inverter_name { get; set; }
        public bool bifacial { get; set; }
        public string bifacial_coefficient { get; set; }
        /// <summary>
        /// Simulate reads this with double.TryParse; a blank or unparsable value means 1500 V.
        /// </summary>
        public string max_voltage { get; set; }
        public string thermal_model_type { get; set; }
        public bool open_circuit_rise { get; set; }
        public string zip_code { get; set; }

        public RackingParameters racking_params { get; set; } = new RackingParameters();

        /// <summary>
        /// When null, the JSON has no module block, and Simulate fills one from
        /// ModuleCatalog.Lookup using module_name.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ModuleParameters module_parameters { get; set; }

        public sealed class RackingParameters
        {
            /// <summary>
            /// These placeholder defaults are sent exactly as written unless a caller overwrites
            /// them.
            /// </summary>
            public string racking_type { get; set; } = "default_racking_type";
            public string surface_tilt { get; set; } = "default_surface_tilt";
            public string surface_azimuth { get; set; } = "default_surface_azimuth";
            public string albedo { get; set; } = "default_albedo";

            // Fixed-tilt: null tracker fields are omitted by JSON
            // serialization so the cloud worker does not see them when
            // racking_type is fixed-tilt.
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string axis_tilt { get; set; }
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string axis_azimuth { get; set; }
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string max_angle { get; set; }
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public bool? backtrack { get; set; }   // bool? so JSON omits the field when null on fixed-tilt
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string gcr { get; set; }
        }

        public sealed class ModuleParameters
        {
            public double V_oc_ref { get; set; }
            public double I_sc_ref { get; set; }
            public double V_mp_ref { get; set; }
            public double I_mp_ref { get; set; }
            public double alpha_sc { get; set; }
            public double beta_oc { get; set; }
            public int N_s { get; set; }
            /// <summary>
            /// Module rating in watts; Lookup sets it to the requested wattage or to the reference
            /// rating.
            /// </summary>
            public double STC { get; set; }
            public double gamma_r { get; set; }
            public double T_NOCT { get; set; }
        }
    }
}
