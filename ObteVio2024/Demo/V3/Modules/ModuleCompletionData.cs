using System.Collections.Generic;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// Data returned when a module completes, shown on the celebration prompt
    /// </summary>
    public class ModuleCompletionData
    {
        /// <summary>
        /// All text fields may stay null when a module does not set them.
        /// </summary>
        public string Headline { get; set; }
        public string TimeNote { get; set; }
        public string NextTeaser { get; set; }

        /// <summary>
        /// Module-specific stats displayed on the celebration prompt.
        /// Key = label, Value = formatted value string.
        /// Examples: "Strings created" → "47", "Achieved ratio" → "107%"
        /// </summary>
        public Dictionary<string, string> Stats { get; set; } = new Dictionary<string, string>();
    }
}
