#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace ObteVio.CalcData
{
    /// <summary>
    /// Electrical calc data — NEC factors, module and inverter electricals, the wire ladder,
    /// conduit trade areas, trench dimensions and design heights — read from a shared
    /// calc-data JSON file.
    ///
    /// The path is resolved at first use: the <c>LEAF_CALC_DATA</c> environment variable,
    /// else a walk up from the application base directory looking for the shared calc-data folder.
    ///
    /// When the file is missing or unreadable every value falls back to a built-in default,
    /// so the plugin stays functional and testable without it.
    /// </summary>
    public static class ElectricalCalcData
    {
        static JObject _root;
        static string _resolvedPath;

        /// <summary>The full path the file was loaded from (null = fallback in use).</summary>
        public static string ResolvedPath { get { Ensure(); return _resolvedPath; } }

        // ---- NEC factors -----------------------------------------------------

        public static double NecContinuous => Num("necFactors.continuous", 1.25);
        /// <summary>
        /// Each getter re-reads the parsed tree on every call. A present value that is not numeric
        /// throws on the cast instead of falling back.
        /// </summary>
        public static double FeederVdLimitPct => Num("necFactors.feederVdLimitPct", 3.0);
        public static double HomerunVdLimitPct => Num("necFactors.homerunVdLimitPct", 2.0);
        public static double ConduitFillPct => Num("necFactors.conduitFillPct", 40.0);

        /// <summary>Module Imp, from the first module in the hardware library.</summary>
        public static double ImpStringA => ModuleNum("impA", 12.2);

        /// <summary>Module Vmp, from the first module in the hardware library.</summary>
        public static double VmpBaseV => ModuleNum("vmpV", 1170.0);

        /// <summary>String power, from the first module in the hardware library.</summary>
        public static double PstrKw => ModuleNum("pstrKw", 14.3);

        /// <summary>Inverter AC rating, from the first inverter in the hardware library.</summary>
        public static double InverterAcKw => InverterNum("acKw", 5040.0);

        /// <summary>
        /// The value is truncated toward zero by the int cast.
        /// </summary>
        public static int CbFillCap => (int)Num("hardwareLibrary.cb.fillCap", 16);
        public static double PullLimitFt => Num("pullLimitFt", 1500.0);

        /// <summary>String homerun wire label.</summary>
        public static string HomerunWireLabel { get { Ensure(); return (string)(_root?["homerunWire"]?["label"]) ?? "#10 AWG PV"; } }

        /// <summary>String homerun wire overall diameter (ft) for conduit fill.</summary>
        public static double HomerunWireOdFt => Num("homerunWire.odFt", 0.022);

        // ---- wire ladder + conduit trade areas -------------------------------

        public static System.Collections.Generic.IReadOnlyList<WireRung> WireLadder()
        {
            Ensure();
            var list = new System.Collections.Generic.List<WireRung>();
            // Any entry missing a numeric field throws on the cast. Only an absent or empty ladder
            // uses the fallback.
            JArray arr = _root?["wire"]?["ladder"] as JArray;
            if (arr != null)
                foreach (var w in arr)
                    list.Add(new WireRung
                    {
                        Gauge = (string)w["gauge"],
                        Key = (string)w["key"],
                        AmpacityA = (double)w["ampacityA"],
                        OdIn = (double)w["odIn"],
                        ROhmKft = (double)w["rOhmKft"],
                    });
            if (list.Count == 0) list.AddRange(FallbackLadder());
            return list;
        }

        /// <summary>Conduit trade areas (in²) keyed by trade size.</summary>
        public static System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, double>> ConduitTradeAreas()
        {
            Ensure();
            var list = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>>();
            JArray arr = _root?["conduit"]?["tradeAreaIn2"] as JArray;
            if (arr != null)
                foreach (var c in arr)
                    list.Add(new System.Collections.Generic.KeyValuePair<string, double>(
                        (string)c["size"], (double)c["areaIn2"]));
            // Unlike WireLadder, there is no fallback here, so a missing section returns an empty
            // list.
            return list;
        }

        // ---- trench dimensions ----------------------------------------------

        /// <summary>Trench cross-section from the data file.</summary>
        public static TrenchData Trench()
        {
            Ensure();
            return new TrenchData
            {
                WidthFt = Num("trench.widthFt", 3.0),
                DepthFt = Num("trench.depthFt", 3.0),
                SideClearanceFt = Num("trench.sideClearanceFt", 0.25),
                FillCapConductors = (int)Num("trench.fillCapConductors", 48),
                CasingFactor = Num("trench.casingFactor", 5.0),
            };
        }

        /// <summary>Z heights (ft).</summary>
        public static HeightsData Heights()
        {
            Ensure();
            return new HeightsData
            {
                PanelZ = Num("heights.panelZ", 8.0),
                HomerunZ = Num("heights.homerunZ", 4.0),
                CbZ = Num("heights.cbZ", 4.5),
                HarnessZ = Num("heights.harnessZ", 3.0),
                TrenchDepth = Num("heights.trenchDepth", 3.0),
            };
        }

        // ---- internals -------------------------------------------------------

        static readonly object Gate = new object();

        static void Ensure()
        {
            // Double-checked lock: the first call loads once. After that _root is never null, so
            // the file is never re-read in the process, even after it appears or changes.
            if (_root != null) return;
            lock (Gate)
            {
                if (_root != null) return;
                string path = Resolve();
                if (path != null && File.Exists(path))
                {
                    try
                    {
                        _root = JObject.Parse(File.ReadAllText(path));
                        _resolvedPath = path;
                        return;
                    }
                    catch { /* fall through to fallback */ }
                }
                _root = new JObject();
                _resolvedPath = null;
            }
        }

        /// <summary>
        /// Resolves the calc-data file. Order:
        ///   1. <c>LEAF_CALC_DATA</c> env var (explicit path).
        ///   2. Walk up the directory tree from the application base directory looking for
        ///      <c>shared/calc-data/electrical.json</c>.
        /// </summary>
        static string Resolve()
        {
            string env = Environment.GetEnvironmentVariable("LEAF_CALC_DATA");
            // The environment path is returned without checking that the file exists; Ensure falls
            // back if it does not.
            if (!string.IsNullOrEmpty(env)) return env;

            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walk up to 8 levels looking for <ancestor>/shared/calc-data/electrical.json.
            for (int lvl = 0; lvl < 8 && dir != null; lvl++)
            {
                string candidate = Path.Combine(dir, "shared", "calc-data", "electrical.json");
                if (File.Exists(candidate)) return candidate;
                // TrimEnd strips the trailing separator in the base directory so GetDirectoryName
                // moves up one level instead of returning the same folder. GetDirectoryName
                // returns null at the root, which ends the loop.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }

            return null;
        }

        static double Num(string dottedPath, double fallback)
        {
            Ensure();
            JToken t = _root;
            foreach (string part in dottedPath.Split('.'))
            {
                if (t == null) break;
                // Indexing a JValue by name throws, so a scalar found mid-path is not treated as
                // missing.
                t = t[part];
            }
            if (t == null || t.Type == JTokenType.Null) return fallback;
            return (double)t;
        }

        static double ModuleNum(string field, double fallback)
        {
            Ensure();
            JArray modules = _root?["hardwareLibrary"]?["modules"] as JArray;
            if (modules != null && modules.Count > 0)
            {
                JToken t = modules[0][field];
                // An explicit JSON null is not caught here, unlike Num, and casting it to double
                // throws.
                if (t != null) return (double)t;
            }
            return fallback;
        }

        static double InverterNum(string field, double fallback)
        {
            Ensure();
            JArray inv = _root?["hardwareLibrary"]?["inverters"] as JArray;
            if (inv != null && inv.Count > 0)
            {
                JToken t = inv[0][field];
                if (t != null) return (double)t;
            }
            return fallback;
        }

        static System.Collections.Generic.IEnumerable<WireRung> FallbackLadder()
        {
            return new[]
            {
                new WireRung { Gauge = "#2 Al",       Key = "#2",   AmpacityA = 90, OdIn = 0.34, ROhmKft = 0.319 },
                new WireRung { Gauge = "1/0 Al",      Key = "1/0",  AmpacityA = 120, OdIn = 0.42, ROhmKft = 0.201 },
                new WireRung { Gauge = "4/0 Al",      Key = "4/0",  AmpacityA = 180, OdIn = 0.55, ROhmKft = 0.1 },
                new WireRung { Gauge = "350 kcmil Al", Key = "350",  AmpacityA = 250, OdIn = 0.75, ROhmKft = 0.0605 },
                new WireRung { Gauge = "500 kcmil Al", Key = "500",  AmpacityA = 310, OdIn = 0.87, ROhmKft = 0.0424 },
                new WireRung { Gauge = "750 kcmil Al", Key = "750",  AmpacityA = 385, OdIn = 1.04, ROhmKft = 0.0282 },
                new WireRung { Gauge = "1000 kcmil Al", Key = "1000", AmpacityA = 445, OdIn = 1.17, ROhmKft = 0.0212 },
                new WireRung { Gauge = "1250 kcmil Al", Key = "1250", AmpacityA = 495, OdIn = 1.3, ROhmKft = 0.0169 },
            };
        }
    }

    /// <summary>One rung of the wire ladder.</summary>
    public sealed class WireRung
    {
        public string Gauge { get; set; }
        public string Key { get; set; }
        public double AmpacityA { get; set; }
        public double OdIn { get; set; }
        public double ROhmKft { get; set; }
    }

    /// <summary>Trench cross-section parameters from the calc-data file.</summary>
    public sealed class TrenchData
    {
        public double WidthFt { get; set; }
        public double DepthFt { get; set; }
        public double SideClearanceFt { get; set; }
        public int FillCapConductors { get; set; }
        public double CasingFactor { get; set; }
    }

    /// <summary>Design heights from the calc-data file (ft).</summary>
    public sealed class HeightsData
    {
        public double PanelZ { get; set; }
        public double HomerunZ { get; set; }
        public double CbZ { get; set; }
        public double HarnessZ { get; set; }
        public double TrenchDepth { get; set; }
    }
}
