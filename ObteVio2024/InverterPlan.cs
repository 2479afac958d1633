using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Per-inverter string plan: a type key, full and short string lengths and
    /// their counts, and the strings per inverter. TotalStrings and TotalModules
    /// are computed properties (NOT serialized via [JsonIgnore]).
    /// </summary>
    public class InverterPlan
    {
        public int InverterNumber { get; set; }

        /// <summary>
        /// Single-letter type key.
        /// </summary>
        public char TypeKey { get; set; }

        /// <summary>
        /// String length (number of modules) for the "full" string type.
        /// </summary>
        public int FullStringLength { get; set; }

        /// <summary>
        /// Count of full-length strings within this inverter's pod.
        /// </summary>
        public int FullStringCount { get; set; }

        /// <summary>
        /// String length (number of modules) for the "short" string type.
        /// </summary>
        public int ShortStringLength { get; set; }

        /// <summary>
        /// Count of short strings within this inverter's pod.
        /// </summary>
        public int ShortStringCount { get; set; }

        /// <summary>
        /// Number of strings assigned to this inverter.
        /// </summary>
        public int StringsPerInverter { get; set; }

        // Computed for callers that previously had to sum the per-type columns.
        [JsonIgnore]
        public int TotalStrings => FullStringCount + ShortStringCount;

        /// <summary>
        /// Example: 3 full strings of 28 modules and 1 short string of 26 give 28×3 + 26×1 = 110
        /// modules across 4 strings.
        /// </summary>
        [JsonIgnore]
        public int TotalModules => FullStringLength * FullStringCount + ShortStringLength * ShortStringCount;
    }
}
