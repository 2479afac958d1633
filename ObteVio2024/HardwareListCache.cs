using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Session-scoped cache of SQL hardware lists (solar module names, CEC-flagged
    /// modules, and inverter names).
    ///
    /// Invalidate after any add/edit/delete on the Modules or Inverters tables.
    /// </summary>
    internal static class HardwareListCache
    {
        private static List<string> _moduleNames;
        private static HashSet<string> _cecModuleNames;
        private static List<string> _inverterNames;

        /// <summary>Cached list of all solar-module names.</summary>
        public static List<string> GetModuleNames()
        {
            if (_moduleNames == null) RebuildModules();
            // This hands back the cached instance itself, so every caller shares it until the
            // cache is invalidated.
            return _moduleNames;
        }

        /// <summary>
        /// Cached HashSet of module names flagged as CEC.
        /// </summary>
        public static HashSet<string> GetCecModuleNames()
        {
            if (_cecModuleNames == null) RebuildModules();
            return _cecModuleNames;
        }

        /// <summary>
        /// Cached list of all inverter names.
        /// </summary>
        public static List<string> GetInverterNames()
        {
            // The inverter list loads separately, so invalidating modules never reloads it.
            if (_inverterNames == null)
                _inverterNames = DBUtils.GetAllInverterNames();
            return _inverterNames;
        }

        /// <summary>Clear the module cache (call after any add/edit/delete on Modules).</summary>
        public static void InvalidateModules()
        {
            // Both module fields are cleared together because a single rebuild always refills
            // both.
            _moduleNames = null;
            _cecModuleNames = null;
        }

        /// <summary>Clear the inverter cache (call after any add/edit/delete on Inverters).</summary>
        public static void InvalidateInverters()
        {
            _inverterNames = null;
        }

        /// <summary>Clear both caches at once (e.g. after a bulk import into the shared hardware DB).</summary>
        public static void InvalidateAll()
        {
            InvalidateModules();
            InvalidateInverters();
        }

        /// <summary>
        /// One call refills both module fields, so a null in either one makes the next getter
        /// reload both, keeping the list and the set in step.
        /// </summary>
        private static void RebuildModules()
        {
            // Rebuild the name list, and the HashSet from the rows whose source is the CEC list.
            var cec = new HashSet<string>();
            List<string> names = DBUtils.GetAllModuleNames();
            foreach (var m in DBUtils.GetAllModules())
                if (m.Source == "cec") cec.Add(m.FullModuleName);

            // Both fields are assigned only after the queries return, so if one throws they stay
            // null and the next getter call retries the load.
            _moduleNames = names;
            _cecModuleNames = cec;
        }
    }
}
