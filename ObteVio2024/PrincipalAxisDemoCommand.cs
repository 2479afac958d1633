using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Demo command — LEAFPRINCIPALAXISDEMO. Emits
    /// 11 probes of PanelGroupTradeCalculator.ComputePrincipalAxis as
    /// .cs2py fixtures. No AutoCAD API objects are required, but the
    /// command is registered anyway so the .cs2py fixture format stays
    /// consistent with the rest of the pipeline.
    /// </summary>
    public class PrincipalAxisDemoCommand
    {
        [CommandMethod("LEAFPRINCIPALAXISDEMO")]
        public void LeafPrincipalAxisDemoCommand()
        {
            // The command runs with no open drawing; every editor message below is guarded so the
            // fixture file is still written when there is no active document.
            var doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc != null ? doc.Editor : null;

            try
            {
                var probes = new List<object>();

                // === ORIGINAL invariant-test probes (9) ===
                AddProbe(probes, "null_groups", null);
                // Kept separate from the null probe: both emit centroids_count 0, so only the
                // centroids field tells a null groups list from an empty one.
                AddProbe(probes, "empty_groups", new double[0][]);
                AddProbe(probes, "single_group",
                    new[] { new[] { 0.0, 0.0 } });
                AddProbe(probes, "two_groups_horizontal",
                    new[] { new[] { 0.0, 0.0 }, new[] { 10.0, 0.0 } });
                AddProbe(probes, "two_groups_vertical",
                    new[] { new[] { 0.0, 0.0 }, new[] { 0.0, 10.0 } });
                // Collinear points give an axis at 45 degrees, so both output components should
                // have equal magnitude.
                AddProbe(probes, "diagonal_up",
                    new[] { new[] { 0.0, 0.0 }, new[] { 1.0, 1.0 },
                            new[] { 2.0, 2.0 }, new[] { 3.0, 3.0 } });
                // Mirrors diagonal_up across the x axis; the expected output components differ in
                // sign, which checks that the sign is carried through.
                AddProbe(probes, "diagonal_down",
                    new[] { new[] { 0.0, 0.0 }, new[] { 1.0, -1.0 },
                            new[] { 2.0, -2.0 } });
                AddProbe(probes, "horizontal_noisy",
                    new[] { new[] { 0.0, 0.1 }, new[] { 5.0, -0.2 },
                            new[] { 10.0, 0.3 }, new[] { 15.0, -0.1 },
                            new[] { 20.0, 0.2 } });
                // The square spreads equally in every direction, so no single axis is preferred
                // and the output depends on how the calculator settles a tie.
                AddProbe(probes, "symmetric_square",
                    new[] { new[] { 0.0, 0.0 }, new[] { 1.0, 0.0 },
                            new[] { 0.0, 1.0 }, new[] { 1.0, 1.0 } });

                // === Additional probes (2): symmetric_diamond targets the
                // sign-canonicalization branch; vertical_noisy is the
                // structural-symmetry mirror of horizontal_noisy.
                AddProbe(probes, "symmetric_diamond",
                    new[] { new[] { -1.0, 0.0 }, new[] { 1.0, 0.0 },
                            new[] { 0.0, -1.0 }, new[] { 0.0, 1.0 } });
                // Same offsets as horizontal_noisy with x and y swapped, so the two outputs should
                // also match with their components swapped.
                AddProbe(probes, "vertical_noisy",
                    new[] { new[] { 0.1, 0.0 }, new[] { -0.2, 5.0 },
                            new[] { 0.3, 10.0 }, new[] { -0.1, 15.0 },
                            new[] { 0.2, 20.0 } });

                // Emit
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // This reads the TEMP variable, whereas the project summary command uses
                // Path.GetTempPath(). If TEMP is unset, Path.Combine throws on the null path and
                // the catch below only reports the error.
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafprincipalaxis_probes.json");
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage(
                        "\nLEAFPRINCIPALAXISDEMO: emitted "
                        + probes.Count + " PanelGroupTradeCalculator.ComputePrincipalAxis probes to " + outPath);
                    // These labels only describe the checks made on the JSON; nothing in this
                    // command evaluates them.
                    ed.WriteMessage(
                        "\n  Invariants: I1 type / I2 null / I3 empty / I4 single / I5 horiz / I6 vert / I7 diag_up / I8 diag_down / I9 horiz_noisy / I10 sq_sym / I11 diamond_sym / I12 unit_norm / I13 translation / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFPRINCIPALAXISDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Build a probe entry. If `centroids` is null, the probe
        /// passes a null groups list. Otherwise, build a
        /// List&lt;TradeGroupInfo&gt; with one TradeGroupInfo per
        /// centroid (with a single TradePanel at that centroid).
        /// </summary>
        private static void AddProbe(List<object> probes, string name, double[][] centroids)
        {
            // A null centroids array is passed through as a null list, so the calculator's own
            // null handling is probed rather than replaced by an empty list.
            List<TradeGroupInfo> groups;
            if (centroids == null)
            {
                groups = null;
            }
            else
            {
                groups = new List<TradeGroupInfo>();
                for (int i = 0; i < centroids.Length; i++)
                {
                    // Each group holds exactly one panel at the given point, so that point is the
                    // group's only panel position. Each row must have at least two entries,
                    // because indices 0 and 1 are read unguarded.
                    var pts = new List<TradePanel>
                    {
                        new TradePanel("p" + i, centroids[i][0], centroids[i][1], -1, -1)
                    };
                    // The -1 panel values and the 10/false group values are fixed filler shared by
                    // every probe, so they cannot be the cause of a difference between probes.
                    var g = new TradeGroupInfo("g" + i, "h" + i, pts, 10, false);
                    groups.Add(g);
                }
            }

            double vx, vy;
            PanelGroupTradeCalculator.ComputePrincipalAxis(groups, out vx, out vy);

            // Both name and case_id carry the same string, and both are emitted.
            probes.Add(new {
                name = name,
                case_id = name,
                // Emit centroids_count so the compiler can faithfully
                // reproduce the input shape on the python side.
                // 0 = null groups (or empty), N = N groups.
                centroids = centroids,
                centroids_count = (groups == null) ? 0 : groups.Count,
                out_vx = vx,
                out_vy = vy,
            });
        }
    }
}
