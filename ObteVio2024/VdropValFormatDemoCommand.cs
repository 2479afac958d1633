/*
 * Registers LEAFVDROPVALDEMO, which builds synthetic CombinerGroup inputs, runs
 * VdropValidator.Validate on each, and writes the inputs with the warnings, string-side and trunk
 * results to leafvdropval_probes.json under TEMP. For each case AddProbe either builds a group
 * through BuildGroup and BuildString or passes null. It places the inverter at the origin and the
 * combiner trunkLengthFt along the x axis, and copies budgets, gauges and panel ratings onto a
 * default options object. The eleven cases go in call order into one list, which is serialized and
 * written only after all succeed; the count and path are then echoed to the editor if one exists.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using ObteVio.CombinerPlacement;

namespace ObteVio
{
    public class VdropValFormatDemoCommand
    {
        [CommandMethod("LEAFVDROPVALDEMO")]
        public void LeafVdropValDemoCommand()
        {
            // No active document leaves ed null; output then goes only to the file.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc != null ? doc.Editor : null;

            // Every probe shares this try, so a throw from Validate, or from BuildGroup on
            // mismatched arrays, stops the run before the file write.
            try
            {
                // 11 probe sweep: 1 null-group + 1 empty + 2 zero-input + 2 bad-gauge + 1 happy path + 4 longer-run cases.
                var probes = new List<object>();

                // ---- Degenerate: group is null ----
                AddProbe(probes, "null_group", 1, 1,
                    new int[0], new int[0], new double[0],
                    11.0, 41.0, "10 AWG", "1/0 AWG", 100.0,
                    1.5, 1.5, 2.0, groupIsNull: true);

                // ---- Degenerate: empty Strings list ----
                AddProbe(probes, "empty_strings", 2, 1,
                    new int[0], new int[0], new double[0],
                    11.0, 41.0, "10 AWG", "1/0 AWG", 100.0,
                    1.5, 1.5, 2.0, groupIsNull: false);

                // ---- Degenerate: one string with zero panels ----
                AddProbe(probes, "zero_voltage_zero_panels", 3, 1,
                    new int[] {0}, new int[] {1}, new double[] {30.0},
                    11.0, 41.0, "10 AWG", "1/0 AWG", 100.0,
                    1.5, 1.5, 2.0, groupIsNull: false);

                // ---- Degenerate: panelVmpV=0 with a real string ----
                AddProbe(probes, "zero_voltage_zero_vmp", 4, 1,
                    new int[] {10}, new int[] {1}, new double[] {30.0},
                    11.0, 0.0, "10 AWG", "1/0 AWG", 100.0,
                    1.5, 1.5, 2.0, groupIsNull: false);

                // ---- Degenerate: invalid string-side wire gauge ("XX AWG") ----
                AddProbe(probes, "bad_string_gauge", 5, 1,
                    new int[] {10}, new int[] {1}, new double[] {30.0},
                    11.0, 41.0, "XX AWG", "1/0 AWG", 100.0,
                    1.5, 1.5, 2.0, groupIsNull: false);

                // ---- Degenerate: invalid trunk gauge ("ZZ AWG") ----
                AddProbe(probes, "bad_trunk_gauge", 6, 1,
                    new int[] {10}, new int[] {1}, new double[] {30.0},
                    11.0, 41.0, "10 AWG", "ZZ AWG", 100.0,
                    1.5, 1.5, 2.0, groupIsNull: false);

                // ---- Within-budget happy path: 3 short runs ----
                AddProbe(probes, "within_budget_mixed", 7, 1,
                    new int[] {8, 10, 12}, new int[] {11, 22, 33}, new double[] {30.0, 45.0, 60.0},
                    11.0, 41.0, "10 AWG", "1/0 AWG", 100.0,
                    1.5, 1.5, 2.0, groupIsNull: false);

                // ---- String side: one 10-panel string with a 200 ft home run and a 30 ft trunk ----
                AddProbe(probes, "string_over_budget", 8, 1,
                    new int[] {10}, new int[] {88}, new double[] {200.0},
                    11.0, 41.0, "10 AWG", "1/0 AWG", 30.0,
                    1.5, 1.5, 2.0, groupIsNull: false);

                // ---- Trunk side: 4 strings on a 500 ft trunk ----
                AddProbe(probes, "trunk_over_budget_multi", 9, 1,
                    new int[] {10, 10, 10, 10}, new int[] {91, 92, 93, 94}, new double[] {30.0, 30.0, 30.0, 30.0},
                    11.0, 41.0, "10 AWG", "1/0 AWG", 500.0,
                    1.5, 1.5, 2.0, groupIsNull: false);

                // ---- Combined: 3 strings with 100 ft home runs on a 500 ft trunk ----
                AddProbe(probes, "soft_combined_breach", 10, 1,
                    new int[] {10, 10, 10}, new int[] {101, 102, 103}, new double[] {100.0, 100.0, 100.0},
                    11.0, 41.0, "10 AWG", "1/0 AWG", 500.0,
                    1.5, 1.5, 2.0, groupIsNull: false);

                // ---- Combined: 4 strings with 200 ft home runs on a 500 ft trunk ----
                AddProbe(probes, "hard_combined_breach", 11, 1,
                    new int[] {10, 10, 10, 10}, new int[] {111, 112, 113, 114}, new double[] {200.0, 200.0, 200.0, 200.0},
                    11.0, 41.0, "10 AWG", "1/0 AWG", 500.0,
                    1.5, 1.5, 2.0, groupIsNull: false);

                string json = JsonConvert.SerializeObject(probes, Newtonsoft.Json.Formatting.Indented);
                // Path.Combine throws when TEMP is unset; WriteAllText overwrites any previous
                // output.
                string path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafvdropval_probes.json");
                File.WriteAllText(path, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFVDROPVALDEMO: emitted " + probes.Count + " VdropValidator.Validate probes to " + path);
                    ed.WriteMessage("\n  Invariants: I1 count / I2-I11 per-scenario / I12 CRITICAL-prefix / I13 total%-consistency / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    // Without an editor the exception is swallowed with no message.
                    ed.WriteMessage("\nLEAFVDROPVALDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Combines group construction, geometry and option overrides for one case, then flattens
        /// the validator result into a JSON row. l1Number goes straight to Validate, while l2Number
        /// only labels the group, so for a null group it is recorded but otherwise unused.
        /// </summary>
        private static void AddProbe(List<object> probes, string name,
            int l1Number, int l2Number,
            int[] panelCounts, int[] stringNumbers, double[] homeRuns,
            double panelIscA, double panelVmpV,
            string stringGauge, string trunkGauge, double trunkLengthFt,
            double strBudget, double trkBudget, double totBudget,
            bool groupIsNull)
        {
            // When groupIsNull is true the three arrays are ignored and Validate receives null
            // directly.
            CombinerGroup group = groupIsNull ? null : BuildGroup(l2Number, panelCounts, stringNumbers, homeRuns);

            // The straight-line distance from inverterOrigin to combinerPos equals trunkLengthFt;
            // for example, 500.0 puts the combiner at (500, 0).
            XY inverterOrigin = new XY(0.0, 0.0);
            XY combinerPos = new XY(trunkLengthFt, 0.0);

            // Starts from the default option set and overrides only the seven values below, so
            // every other option keeps its default for every probe.
            CombinerPlacementOptions opts = CombinerPlacementOptions.CreateDefault();
            opts.StringMaxVdropPct = strBudget;
            opts.TrunkMaxVdropPct = trkBudget;
            opts.TotalMaxVdropPct = totBudget;
            opts.StringWireGauge = stringGauge;
            opts.TrunkWireGauge = trunkGauge;
            opts.PanelIscA = panelIscA;
            opts.PanelVmpV = panelVmpV;

            // Validate receives the group, the l1Number, both positions and the options built
            // above; its Warnings, StringSide and Trunk are all that the JSON row keeps from the
            // result.
            VdropValidator.Result r = VdropValidator.Validate(group, l1Number, inverterOrigin, combinerPos, opts);

            // StringSide and Trunk are null-checked before use. The cast to double? gives each
            // conditional a common type, so a missing side serializes as JSON null rather than 0.
            probes.Add(new
            {
                name = name,
                probe = name,
                l1Number = l1Number,
                l2Number = l2Number,
                panelCounts = panelCounts,
                stringNumbers = stringNumbers,
                homeRuns = homeRuns,
                panelIscA = panelIscA,
                panelVmpV = panelVmpV,
                stringGauge = stringGauge,
                trunkGauge = trunkGauge,
                trunkLengthFt = trunkLengthFt,
                strBudget = strBudget,
                trkBudget = trkBudget,
                totBudget = totBudget,
                groupIsNull = groupIsNull,
                warnings = r.Warnings,
                stringResult = r.StringSide != null ? (double?)r.StringSide.Result : null,
                stringShortDescription = r.StringSide != null ? r.StringSide.ShortDescription : null,
                trunkResult = r.Trunk != null ? (double?)r.Trunk.Result : null,
                trunkShortDescription = r.Trunk != null ? r.Trunk.ShortDescription : null
            });
        }

        /// <summary>
        /// Pairs stringNumbers[i], panelCounts[i] and homeRuns[i] by index over panelCounts.Length.
        /// The other two arrays must be at least that long or indexing throws, and any extra
        /// entries are ignored. Empty arrays give a group with an empty Strings list, as in
        /// empty_strings.
        /// </summary>
        private static CombinerGroup BuildGroup(int l2Number, int[] panelCounts, int[] stringNumbers, double[] homeRuns)
        {
            CombinerGroup g = new CombinerGroup();
            g.L2Number = l2Number;
            for (int i = 0; i < panelCounts.Length; i++)
            {
                // Strings are appended in array order, so the group's Strings list matches the
                // order of the input arrays.
                g.Strings.Add(BuildString(stringNumbers[i], panelCounts[i], homeRuns[i]));
            }
            return g;
        }

        /// <summary>
        /// Builds a string whose panels differ only in handle: every panel sits at the origin with
        /// the same 5 by 3 footprint and handles p0, p1 and so on. A panelCount of zero leaves
        /// Panels empty, as in zero_voltage_zero_panels.
        /// </summary>
        private static StringSummary BuildString(int stringNumber, int panelCount, double homeRunFt)
        {
            List<PanelInputXY> panels = new List<PanelInputXY>();
            for (int i = 0; i < panelCount; i++)
            {
                panels.Add(new PanelInputXY
                {
                    Handle = "p" + i,
                    Center = new XY(0.0, 0.0),
                    WidthAlongRow = 5.0,
                    HeightAcrossRow = 3.0
                });
            }

            // EndpointA lies homeRunFt along the x axis, for example (200, 0) in
            // string_over_budget, while EndpointB is placed 1.0e9 up the y axis. L2Number here is
            // 0 regardless of the group's L2Number set in BuildGroup.
            return new StringSummary
            {
                L2Number = 0,
                StringNumber = stringNumber,
                Panels = panels,
                EndpointA = new XY(homeRunFt, 0.0),
                EndpointB = new XY(0.0, 1.0e9),
                RowAngleRad = 0.0
            };
        }
    }
}
