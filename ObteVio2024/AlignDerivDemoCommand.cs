/*
 * Runs AlignmentDeriver.Resolve on eleven hand-built inputs and writes each input, its result, and
 * a bitwise comparison against a local reimplementation to a JSON file in TEMP. The AutoCAD
 * command builds shared fixtures: a four-panel group plus inter-group, inner-row and tracker-row
 * alleys. It then calls AddProbe once per case. AddProbe runs both the library and ReimplResolve,
 * compares the two lines with LineByteExact, and appends an anonymous record shaped by the To*Dto
 * helpers. Probes are appended in call order, so the JSON order follows the AddProbe calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CombinerPlacement;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Dev / brownfield-validation command for AlignmentDeriver.Resolve.
    /// Emits a deterministic JSON file of AlignmentDeriver.Resolve probes
    /// covering all branches (user_trench / single_fall_through /
    /// alleys / panelgroups_bbox_fallback), each compared byte-exact against
    /// an independent reimplementation. Writes to the TEMP folder only.
    /// </summary>
    public class AlignDerivDemoCommand
    {
        [CommandMethod("LEAFALIGNDERIVDEMO")]
        public void LeafAlignDerivDemoCommand()
        {
            // With no active drawing, doc and ed are null, so every WriteMessage is skipped
            // through ?. but the probes are still computed and written.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            try
            {
                var probes = new List<object>();

                // Canonical 10m wide x 10m tall bbox, square, unrotated, 4-panel
                // substrate. The empty-group case further down uses
                // PanelGroupInputXY with null Panels.
                var bboxPanels = new List<PanelGroupInputXY>
                {
                    new PanelGroupInputXY
                    {
                        // The reimplemented bbox reads only the panel centers, giving minX = minY
                        // = 0 and maxX = maxY = 10. GroupId is copied into the JSON, while
                        // RowAngleRad is neither read nor serialized here.
                        GroupId = "gBBox",
                        RowAngleRad = 0.0,
                        Panels = new List<PanelInputXY>
                        {
                            new PanelInputXY { Center = new XY(0.0, 0.0) },
                            new PanelInputXY { Center = new XY(10.0, 0.0) },
                            new PanelInputXY { Center = new XY(10.0, 10.0) },
                            new PanelInputXY { Center = new XY(0.0, 10.0) },
                        }
                    }
                };

                // Runs along y = 0 from x 0 to 10, so it is 3 units from the inverter (5, 3) used
                // by most alley probes. Width, RowAngleRad and the group ids are not read by
                // ReimplResolve or written by ToAlleyListDto.
                var trenchAlley = new Alley
                {
                    Kind = AlleyKind.InterGroup,
                    StartWorld = new XY(0.0, 0.0),
                    EndWorld = new XY(10.0, 0.0),
                    Width = 6.0,
                    RowAngleRad = 0.0,
                    GroupIdA = "gA",
                    GroupIdB = "gB",
                };

                // Lies along y = 10, 7 units from (5, 3). It is listed before trenchAlley in probe
                // 9, so that probe checks that distance, not list order, decides the winner.
                var trenchAlley2 = new Alley
                {
                    Kind = AlleyKind.InterGroup,
                    StartWorld = new XY(0.0, 10.0),
                    EndWorld = new XY(10.0, 10.0),
                    Width = 6.0,
                    RowAngleRad = 0.0,
                    GroupIdA = "gC",
                    GroupIdB = "gD",
                };

                // Has the same endpoints as trenchAlley, but its InnerRow kind makes ReimplResolve
                // skip it.
                var innerRow = new Alley
                {
                    Kind = AlleyKind.InnerRow,
                    StartWorld = new XY(0.0, 0.0),
                    EndWorld = new XY(10.0, 0.0),
                    Width = 2.0,
                    RowAngleRad = 0.0,
                    GroupId = "gA",
                };

                // Its TrackerRow kind is also skipped, so probe 4 ends in the bbox branch even
                // with two alleys present.
                var outerRow = new Alley
                {
                    Kind = AlleyKind.TrackerRow,
                    StartWorld = new XY(0.0, 5.0),
                    EndWorld = new XY(10.0, 5.0),
                    Width = 2.0,
                    RowAngleRad = 0.0,
                };

                // Probe 1: user_trench with 2 pts (branch 1).
                var userTrench2 = new List<XY>
                {
                    new XY(1.0, 2.0),
                    new XY(9.0, 2.0),
                };
                // With two or more points, ReimplResolve returns the userTrench list itself, so
                // the alleys and panel groups passed here are never consulted.
                AddProbe(probes, "user_trench_wins",
                    userTrench2,
                    new List<Alley> { trenchAlley },
                    bboxPanels,
                    new XY(5.0, 3.0));

                // Probe 2: user_trench with 1 pt -> falls through to alleys branch.
                var userTrench1 = new List<XY>
                {
                    new XY(5.0, 5.0),
                };
                // One point fails the Count >= 2 test. The reimplementation then picks trenchAlley
                // and returns (0,0)-(10,0).
                AddProbe(probes, "user_trench_single_falls_through",
                    userTrench1,
                    new List<Alley> { trenchAlley },
                    bboxPanels,
                    new XY(5.0, 3.0));

                // Probe 3: user_trench null with alleys (branch 2 alleys).
                AddProbe(probes, "user_trench_null_use_alley",
                    null,
                    new List<Alley> { trenchAlley },
                    bboxPanels,
                    new XY(5.0, 3.0));

                // Probe 4: inner_row alone falls through to bbox branch
                // (kind != Trench -> skipped in scan).
                AddProbe(probes, "innerrow_only_falls_through",
                    null,
                    new List<Alley> { innerRow, outerRow },
                    bboxPanels,
                    new XY(20.0, 5.0));

                // Probe 5: no alleys, callable with alleys=null, edge selection
                // right-facing (inverter right of bbox).
                AddProbe(probes, "alleys_null_bbox_right",
                    null,
                    null,
                    bboxPanels,
                    new XY(20.0, 5.0));

                // Probe 6: left-facing edge selection.
                AddProbe(probes, "alleys_null_bbox_left",
                    null,
                    null,
                    bboxPanels,
                    new XY(-10.0, 5.0));

                // Probe 7: top-facing edge selection (Y-up convention).
                AddProbe(probes, "alleys_null_bbox_top",
                    null,
                    null,
                    bboxPanels,
                    new XY(5.0, 20.0));

                // Probe 8: bottom-facing edge selection.
                AddProbe(probes, "alleys_null_bbox_bottom",
                    null,
                    null,
                    bboxPanels,
                    new XY(5.0, -10.0));

                // Probe 9: nearest-Trench selection picks the nearer of 2 alleys.
                AddProbe(probes, "pick_nearest_alley",
                    null,
                    new List<Alley> { trenchAlley2, trenchAlley },
                    bboxPanels,
                    new XY(5.0, 3.0));

                // Probe 10: degenerate -- no user_trench, no alleys, no
                // panel_groups -> degenerate line (inv, inv).
                AddProbe(probes, "degenerate_no_panelgroups",
                    null, null, null,
                    new XY(7.0, 9.0));

                // Probe 11: degenerate -- group with null Panels.
                var emptyGroups = new List<PanelGroupInputXY>
                {
                    new PanelGroupInputXY
                    {
                        GroupId = "gX",
                        Panels = null
                    }
                };
                // Trace: Count is 1, so the early return is skipped. The only group is passed over
                // for its null Panels, so the min/max values stay at their extremes, minX > maxX
                // holds, and the result is (7,9),(7,9).
                AddProbe(probes, "degenerate_empty_groups",
                    null, null, emptyGroups,
                    new XY(7.0, 9.0));

                // Newtonsoft takes the JSON property names from the anonymous-object members as
                // declared, for example py_byte_exact_match.
                var json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, GetEnvironmentVariable returns null and Path.Combine throws
                // ArgumentNullException, which lands in the catch below.
                var outPath = Path.Combine(System.Environment.GetEnvironmentVariable("TEMP"), "leafalignderiv_probes.json");
                // Overwrites any file left by an earlier run.
                File.WriteAllText(outPath, json);

                ed?.WriteMessage($"\nLEAFALIGNDERIVDEMO: emitted {probes.Count} AlignmentDeriver.Resolve probes to {outPath}");
                // These labels are only printed. The only check made in this command is the
                // per-probe py_byte_exact_match flag.
                ed?.WriteMessage("\n  Invariants: I1 count / I2-I12 per-probe / I13 len>=2 / I14 py-reimpl byte-exact.");
            }
            catch (System.Exception ex)
            {
                // An exception from any probe, the serializer or the write ends the whole run.
                // Because the file write comes last, no probes reach disk in that case.
                ed?.WriteMessage($"\nLEAFALIGNDERIVDEMO error: {ex.Message}");
            }
        }

        private static void AddProbe(
            List<object> probes,
            string name,
            IReadOnlyList<XY> userTrench,
            IReadOnlyList<Alley> alleys,
            IReadOnlyList<PanelGroupInputXY> panelGroups,
            XY inverter)
        {
            // The library and the reimplementation receive the same argument references, so their
            // results differ only by their own logic.
            var result = AlignmentDeriver.Resolve(userTrench, alleys, panelGroups, inverter);
            var pyRef = ReimplResolve(userTrench, alleys, panelGroups, inverter);
            bool match = LineByteExact(result, pyRef);

            // Null inputs are written as JSON null rather than empty arrays, which keeps "not
            // supplied" distinct from "supplied but empty" in the output.
            probes.Add(new
            {
                name,
                inputs = new
                {
                    user_trench = userTrench == null ? null : ToLineDto(userTrench),
                    alleys = alleys == null ? null : ToAlleyListDto(alleys),
                    panel_groups = panelGroups == null ? null : ToGroupsListDto(panelGroups),
                    inverter = ToXyDto(inverter),
                },
                result = ToLineDto(result),
                py_byte_exact_match = match,
            });
        }

        /// <summary>
        /// Independent reimplementation of AlignmentDeriver.Resolve. Kept
        /// here (not in library) so the harness verifies the library against
        /// an independent implementation.
        /// </summary>
        private static IReadOnlyList<XY> ReimplResolve(
            IReadOnlyList<XY> userTrench,
            IReadOnlyList<Alley> alleys,
            IReadOnlyList<PanelGroupInputXY> panelGroups,
            XY inverter)
        {
            // Precedence: a trench of at least two points wins outright. Otherwise the nearest
            // InterGroup alley wins. Otherwise the facing bbox edge is used.
            if (userTrench != null && userTrench.Count >= 2)
                return userTrench;

            // bestD starts at double.MaxValue, so the first finite distance is taken. The strict <
            // keeps the earliest alley in list order on ties.
            Alley best = null;
            double bestD = double.MaxValue;
            if (alleys != null)
            {
                for (int i = 0; i < alleys.Count; i++)
                {
                    var a = alleys[i];
                    // Only InterGroup alleys are candidates. InnerRow and TrackerRow entries are skipped
                    // even when closer, as in probe 4.
                    if (a == null || a.Kind != AlleyKind.InterGroup)
                        continue;
                    // Uses distance to the finite segment, not the infinite line, so an alley
                    // whose extension passes near the inverter is not favoured.
                    double d = ReimplDistPtSeg(inverter, a.StartWorld, a.EndWorld);
                    if (d < bestD)
                    {
                        bestD = d;
                        best = a;
                    }
                }
            }

            if (best != null)
            {
                // Endpoints are returned in the alley's own Start-to-End order.
                return new List<XY> { best.StartWorld, best.EndWorld };
            }

            // Reached when no alleys are given or none is a non-null InterGroup alley.
            return ReimplBboxEdgeFacing(panelGroups, inverter);
        }

        /// <summary>
        /// Projects p onto segment a-b and clamps the parameter t to [0,1]. Example: p=(5,3),
        /// a=(0,0), b=(10,0) gives c1=100, t=50/100=0.5, closest point (5,0), distance 3.
        /// </summary>
        private static double ReimplDistPtSeg(XY p, XY a, XY b)
        {
            double vx = b.X - a.X, vy = b.Y - a.Y;
            double wx = p.X - a.X, wy = p.Y - a.Y;
            double c1 = vx * vx + vy * vy;
            // A segment with squared length under 1e-12 is treated as the single point a, which
            // avoids dividing by a near-zero c1.
            if (c1 < 1e-12)
                return p.DistanceTo(a);
            double t = (wx * vx + wy * vy) / c1;
            if (t < 0.0) t = 0.0;
            if (t > 1.0) t = 1.0;
            double closestX = a.X + t * vx;
            double closestY = a.Y + t * vy;
            double dx = p.X - closestX, dy = p.Y - closestY;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static IReadOnlyList<XY> ReimplBboxEdgeFacing(
            IReadOnlyList<PanelGroupInputXY> panelGroups, XY inv)
        {
            // Null or empty input yields a degenerate two-point line at the inverter.
            if (panelGroups == null || panelGroups.Count == 0)
                return new List<XY> { inv, inv };

            // Seeding with the extremes lets the first center set all four bounds. double.MinValue
            // is the most negative double.
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            for (int gi = 0; gi < panelGroups.Count; gi++)
            {
                var pg = panelGroups[gi];
                if (pg == null || pg.Panels == null) continue;
                for (int pi = 0; pi < pg.Panels.Count; pi++)
                {
                    var c = pg.Panels[pi].Center;
                    if (c.X < minX) minX = c.X;
                    if (c.X > maxX) maxX = c.X;
                    if (c.Y < minY) minY = c.Y;
                    if (c.Y > maxY) maxY = c.Y;
                }
            }

            // Still inverted bounds mean no panel center was seen, for example when every group
            // has null Panels.
            if (minX > maxX || minY > maxY)
                return new List<XY> { inv, inv };

            // Each gap is positive when the inverter lies beyond the bbox on that side. For
            // inverter (20,5): distLeft=10, distRight=-20, distBelow=-5, distAbove=-5, so the
            // maximum is 10 and the x = maxX edge (10,0)-(10,10) is returned.
            double distLeft = inv.X - maxX;
            double distRight = minX - inv.X;
            double distBelow = inv.Y - maxY;
            double distAbove = minY - inv.Y;
            double facingDist = Math.Max(Math.Max(distRight, distLeft), Math.Max(distAbove, distBelow));

            // Exact == against the maximum works because facingDist is one of the four values.
            // Ties resolve in check order: left, right, below, then the default. An inverter at
            // the center (5,5) gives all gaps -5 and takes the maxX edge.
            if (facingDist == distLeft)
                return new List<XY> { new XY(maxX, minY), new XY(maxX, maxY) };
            if (facingDist == distRight)
                return new List<XY> { new XY(minX, minY), new XY(minX, maxY) };
            // For (5,20): distBelow = 20 - 10 = 10 is the largest, giving the top edge y = maxY.
            if (facingDist == distBelow)
                return new List<XY> { new XY(minX, maxY), new XY(maxX, maxY) };
            // Default case, the y = minY edge. For (5,-10): distAbove = 0 - (-10) = 10.
            return new List<XY> { new XY(minX, minY), new XY(maxX, minY) };
        }

        /// <summary>
        /// Compares raw IEEE bit patterns, so 0.0 and -0.0 count as different, while identical NaN
        /// bits count as equal.
        /// </summary>
        private static bool LineByteExact(IReadOnlyList<XY> a, IReadOnlyList<XY> b)
        {
            // Two nulls match. A single null never matches.
            if (a == null || b == null)
                return a == b;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (BitConverter.DoubleToInt64Bits(a[i].X) != BitConverter.DoubleToInt64Bits(b[i].X)) return false;
                if (BitConverter.DoubleToInt64Bits(a[i].Y) != BitConverter.DoubleToInt64Bits(b[i].Y)) return false;
            }
            return true;
        }

        private static object ToXyDto(XY p) => new { x = p.X, y = p.Y };

        private static List<object> ToLineDto(IReadOnlyList<XY> line)
        {
            var list = new List<object>();
            // Expects a non-null line. AddProbe checks the inputs for null before calling it.
            for (int i = 0; i < line.Count; i++) list.Add(ToXyDto(line[i]));
            return list;
        }

        private static List<object> ToAlleyListDto(IReadOnlyList<Alley> alleys)
        {
            var list = new List<object>();
            for (int i = 0; i < alleys.Count; i++)
            {
                var a = alleys[i];
                // A null alley is written as JSON null, so output indices stay aligned with the
                // input list.
                if (a == null) { list.Add(null); continue; }
                list.Add(new
                {
                    kind = a.Kind.ToString(),
                    start_world = ToXyDto(a.StartWorld),
                    end_world = ToXyDto(a.EndWorld),
                });
            }
            return list;
        }

        private static List<object> ToGroupsListDto(IReadOnlyList<PanelGroupInputXY> groups)
        {
            var list = new List<object>();
            for (int i = 0; i < groups.Count; i++)
            {
                var g = groups[i];
                if (g == null) { list.Add(null); continue; }
                // Null Panels stays JSON null while an empty list stays [], matching the two
                // separate degenerate cases in ReimplBboxEdgeFacing.
                List<object> panels = g.Panels == null ? null : new List<object>();
                if (panels != null)
                {
                    for (int pi = 0; pi < g.Panels.Count; pi++)
                    {
                        var p = g.Panels[pi];
                        if (p == null) { panels.Add(null); continue; }
                        panels.Add(new { center = ToXyDto(p.Center) });
                    }
                }
                list.Add(new
                {
                    group_id = g.GroupId,
                    panels,
                });
            }
            return list;
        }
    }
}
