using System;
using System.Collections.Generic;

namespace ObteVio
{
    // Per-model Absolute Maximum Input Voltage (Vdc) lookup for the optimizer catalog.
    //
    // Keyed by output-product model family (the part after the "SolarEdge " prefix). Lookup is
    // case-insensitive ordinal. Returns 0 when the model is not in the dictionary, signalling
    // "no known limit, skip the voltage guard rather than block".
    public static class OptimizerVoltageLookup
    {
        /// <summary>
        /// The comparer makes "s500b" and "S500B" the same key.
        /// </summary>
        private static readonly Dictionary<string, double> MaxInputVoltagePerModel =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                { "S440",  60d  },
                { "S500",  125d },
                { "S500B", 125d },
                { "P300",  48d  },
                { "P350",  60d  },
                { "P400",  80d  },
                { "P404",  125d },
                { "P405",  125d },
                { "P485",  125d },
                { "H1300", 125d },
                { "H1500", 125d }
            };

        // Resolve the output-product family from a model name. Accepts either the bare "S500B"
        // form or the "SolarEdge S500B" form. Returns 0 when no entry exists.
        public static double LookupMaxInputVoltage(string model)
        {
            if (string.IsNullOrEmpty(model)) return 0d;
            string key = model;
            const string prefix = "SolarEdge ";
            // Only a leading prefix is removed; trimming afterwards tolerates extra spaces around
            // the family.
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                key = key.Substring(prefix.Length);
            key = key.Trim();
            if (key.Length == 0) return 0d;
            return MaxInputVoltagePerModel.TryGetValue(key, out double v) ? v : 0d;
        }

        // True if the model has a known Absolute Maximum Input Voltage in this dictionary.
        // False when the caller should skip the voltage guard.
        public static bool HasKnownLimit(string model)
        {
            return LookupMaxInputVoltage(model) > 0d;
        }
    }
}
