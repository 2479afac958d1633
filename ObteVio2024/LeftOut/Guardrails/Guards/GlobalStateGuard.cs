/*
 * Wraps reads of the shared App inverter list and cable and tag dictionaries so that callers get a
 * new empty collection instead of null when that shared state is unset.
 */
using System.Collections.Generic;

namespace ObteVio.Guardrails.Guards
{
    public static class GlobalStateGuard
    {
        public static List<Inverter> GetInverterList()
        {
            return App.gInverterList ?? new List<Inverter>();
        }

        public static Dictionary<string, List<Cable>> GetCableDictionary()
        {
            return App.gCableDictionary ?? new Dictionary<string, List<Cable>>();
        }

        public static Dictionary<string, List<Cable>> GetTagDictionary()
        {
            return App.gTagDictionary ?? new Dictionary<string, List<Cable>>();
        }

        public static List<Cable> GetCables(string key)
        {
            var dict = App.gCableDictionary;
            // A null dictionary and a missing key both return a fresh list that is not stored, so
            // adding to it leaves App.gCableDictionary unchanged.
            return dict != null && dict.ContainsKey(key) ? dict[key] : new List<Cable>();
        }
    }
}
