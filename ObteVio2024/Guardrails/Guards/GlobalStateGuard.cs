/*
 * Reads the app-wide inverter list, cable dictionary and tag dictionary, handing back a new empty
 * collection whenever the global is null, so callers can iterate without a null check.
 */
using System.Collections.Generic;

namespace ObteVio.Guardrails.Guards
{
    public static class GlobalStateGuard
    {
        public static List<Inverter> GetInverterList()
        {
            // The empty fallback is not stored back into the global, so items added to it are lost
            // after the call.
            return ObteVio.App.gInverterList ?? new List<Inverter>();
        }

        public static Dictionary<string, List<Cable>> GetCableDictionary()
        {
            return ObteVio.App.gCableDictionary
                ?? new Dictionary<string, List<Cable>>();
        }

        /// <summary>
        /// Returns the cable tag dictionary, or an empty dictionary
        /// when it has not been set.
        /// </summary>
        public static Dictionary<string, List<Cable>> GetTagDictionary()
        {
            return ObteVio.App.gTagDictionary
                ?? new Dictionary<string, List<Cable>>();
        }

        public static List<Cable> GetCables(string key)
        {
            var dict = ObteVio.App.gCableDictionary;
            // A missing key yields a new empty list, while a present key returns the stored list
            // itself, so changes to it reach the shared dictionary.
            if (dict != null && dict.ContainsKey(key))
                return dict[key];
            return new List<Cable>();
        }
    }
}
