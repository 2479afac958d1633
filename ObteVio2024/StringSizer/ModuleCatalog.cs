/*
 * Turns a module name and wattage into the electrical parameter block that a string-sizing request
 * carries. The name is trimmed and matched, ignoring case, against a small fixed table of
 * reference modules. A hit is rescaled to the requested wattage. A miss gets parameters built from
 * the wattage alone, with a higher cell voltage when the name mentions HJT or heterojunction.
 * StringSizerClient.Simulate calls Lookup with zero watts when a request has no module parameters,
 * and IsKnown reports whether a name would hit the table.
 */
using System;
using System.Collections.Generic;
using StringSizerReq = global::ObteVio.StringSizer.StringSizerRequest;

namespace ObteVio.StringSizer
{
    public static class ModuleCatalog
    {
        /// <summary>
        /// Reference values for one module at standard test conditions. Lookup copies these into
        /// ModuleParameters, except Bifacial and Source, which it never reads.
        /// </summary>
        private sealed class CatalogEntry
        {
            public double V_oc_ref;
            public double I_sc_ref;
            public double V_mp_ref;
            public double I_mp_ref;
            /// <summary>
            /// Temperature coefficients are in percent per degree Celsius, not fractions; Simulate
            /// divides beta_oc by 100 before using it.
            /// </summary>
            public double alpha_sc;
            public double beta_oc;
            public int N_s;
            public double NominalPmp;
            public double gamma_r;
            public double T_NOCT;
            public bool Bifacial;
            public string Source;
        }

        /// <summary>
        /// Keys are lower-case, but the comparer ignores case, so any capitalisation matches.
        /// Whitespace is trimmed by the callers, not by the dictionary. The initializer uses the
        /// indexer, so a repeated key silently replaces the earlier entry instead of throwing.
        /// </summary>
        private static readonly Dictionary<string, CatalogEntry> _catalog =
            new Dictionary<string, CatalogEntry>(StringComparer.OrdinalIgnoreCase)
            {
                ["rec alpha pure-r 410w"] = new CatalogEntry
                {
                    V_oc_ref   = 45.7,
                    I_sc_ref   = 11.4,
                    V_mp_ref   = 38.5,
                    I_mp_ref   = 10.65,
                    alpha_sc   = 0.040,   // %/C
                    beta_oc    = -0.24,   // %/C
                    N_s        = 132,
                    NominalPmp = 410,
                    gamma_r    = -0.26,
                    T_NOCT     = 44.0,
                    Bifacial   = false,
                    Source     = "REC Alpha Pure-R datasheet"
                },
                ["generic 300w legacy mono"] = new CatalogEntry
                {
                    V_oc_ref   = 39.8,
                    I_sc_ref   = 9.95,
                    V_mp_ref   = 32.6,
                    I_mp_ref   = 9.21,
                    alpha_sc   = 0.050,   // %/C
                    beta_oc    = -0.30,   // %/C
                    N_s        = 60,
                    NominalPmp = 300,
                    gamma_r    = -0.39,
                    T_NOCT     = 45.0,
                    Bifacial   = false,
                    Source     = "synthetic - typical 2016 60-cell mono"
                },
                ["generic 540w mono"] = new CatalogEntry
                {
                    V_oc_ref   = 49.6,
                    I_sc_ref   = 13.85,
                    V_mp_ref   = 41.6,
                    I_mp_ref   = 12.99,
                    alpha_sc   = 0.045,   // %/C
                    beta_oc    = -0.27,   // %/C
                    N_s        = 144,
                    NominalPmp = 540,
                    gamma_r    = -0.35,
                    T_NOCT     = 45.0,
                    Bifacial   = false,
                    Source     = "synthetic - Jinko Tiger Neo 540 class"
                },
                ["generic 630w bifacial commercial"] = new CatalogEntry
                {
                    V_oc_ref   = 53.5,
                    I_sc_ref   = 15.10,
                    V_mp_ref   = 44.6,
                    I_mp_ref   = 14.13,
                    alpha_sc   = 0.045,   // %/C
                    beta_oc    = -0.25,   // %/C
                    N_s        = 156,
                    NominalPmp = 630,
                    gamma_r    = -0.30,
                    T_NOCT     = 41.0,
                    Bifacial   = true,
                    Source     = "synthetic - Trina Vertex 630 class"
                },
                ["generic 700w bifacial hjt"] = new CatalogEntry
                {
                    V_oc_ref   = 38.9,
                    I_sc_ref   = 22.95,
                    V_mp_ref   = 32.4,
                    I_mp_ref   = 21.61,
                    alpha_sc   = 0.040,   // %/C
                    beta_oc    = -0.23,   // %/C
                    N_s        = 132,
                    NominalPmp = 700,
                    gamma_r    = -0.26,
                    T_NOCT     = 44.0,
                    Bifacial   = true,
                    Source     = "synthetic - Risen/Canadian G12 HJT 700 class"
                }
            };

        /// <summary>
        /// Expand a known module name + watt rating into a fully-populated
        /// <see cref="StringSizerReq.ModuleParameters"/> block ready to go into a
        /// <see cref="StringSizerReq"/> request body.
        /// </summary>
        public static StringSizerReq.ModuleParameters Lookup(string moduleName, double moduleWatts)
        {
            // A null name becomes empty, which matches no entry and falls through to the generic
            // fallback below.
            string key = (moduleName ?? string.Empty).Trim();

            if (_catalog.TryGetValue(key, out CatalogEntry e))
            {
                // Zero or negative watts keeps the reference rating. V_mp, I_mp and I_sc are each
                // multiplied by the square root of the scale, so V_mp × I_mp grows by the full
                // scale. V_oc_ref stays unscaled. Example: the 410 W entry asked for 430 W gives a
                // scale of 1.0488 and a root of 1.0241, so V_mp is 39.43 V, I_mp is 10.91 A, and
                // their product is about 430 W.
                double scale = moduleWatts > 0 ? moduleWatts / e.NominalPmp : 1.0;

                return new StringSizerReq.ModuleParameters
                {
                    V_oc_ref = e.V_oc_ref,
                    I_sc_ref = e.I_sc_ref * Math.Sqrt(scale),
                    V_mp_ref = e.V_mp_ref * Math.Sqrt(scale),
                    I_mp_ref = e.I_mp_ref * Math.Sqrt(scale),
                    alpha_sc = e.alpha_sc,
                    beta_oc  = e.beta_oc,
                    N_s      = e.N_s,
                    STC      = moduleWatts > 0 ? moduleWatts : e.NominalPmp,
                    gamma_r  = e.gamma_r,
                    T_NOCT   = e.T_NOCT
                };
            }

            // Generic fallback
            double watts = moduleWatts > 0 ? moduleWatts : 400;
            // Tested on the trimmed name. It picks the higher per-cell voltage and the
            // smaller-magnitude temperature coefficients below.
            bool isHjt = key.IndexOf("hjt", StringComparison.OrdinalIgnoreCase) >= 0
                      || key.IndexOf("heterojunction", StringComparison.OrdinalIgnoreCase) >= 0;

            // Cell count grows with the square root of wattage and is clamped to 36..156. For 400
            // W, 1.5 × 20 = 30, which is raised to 36; for 700 W, 39.7 rounds to 40.
            int cells = (int)Math.Round(1.5 * Math.Sqrt(watts));
            if (cells < 36) cells = 36;
            if (cells > 156) cells = 156;

            double vPerCell = isHjt ? 0.740 : 0.685;
            // Voltages follow from the cell count and currents from power. For 400 W without HJT:
            // V_oc = 36 × 0.685 = 24.66 V, V_mp = 20.22 V, I_mp = 400 / 20.22 = 19.78 A and I_sc =
            // 21.04 A.
            double vocRef   = cells * vPerCell;
            double vmpRef   = vocRef * 0.82;
            double impRef   = watts / vmpRef;
            double iscRef   = impRef / 0.94;

            return new StringSizerReq.ModuleParameters
            {
                V_oc_ref = vocRef,
                I_sc_ref = iscRef,
                V_mp_ref = vmpRef,
                I_mp_ref = impRef,
                alpha_sc = 0.045,
                beta_oc  = isHjt ? -0.24 : -0.28,
                N_s      = cells,
                STC      = watts,
                gamma_r  = isHjt ? -0.26 : -0.35,
                T_NOCT   = 44.0
            };
        }

        /// <summary>Returns true when the catalog has a datasheet entry for this module name.</summary>
        public static bool IsKnown(string moduleName)
        {
            // Uses the same trim and case-insensitive match as Lookup, so true means Lookup
            // returns rescaled table values rather than the synthesised fallback.
            if (string.IsNullOrWhiteSpace(moduleName)) return false;
            return _catalog.ContainsKey(moduleName.Trim());
        }
    }
}
