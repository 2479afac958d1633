/*
 * Runs a fixed set of panel-group probes through both CP.StringExtractor.Extract and
 * ReimplExtract, a local rebuild that buckets panels by (L2, string). It then writes each probe's
 * input, Extract's output and whether the two results agree to a JSON file in the TEMP directory.
 * AddProbe handles each probe in turn: it converts the PanelSpec/GroupSpec fixtures into CP inputs
 * with nulls kept in place, runs both extractors on the same list, and compares their results with
 * SummariesByteExact. Records collect in one shared list that is serialized only after every probe
 * has run, so a probe that throws stops the file from being written at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Leaf.Branch.Utilities;
using CP = ObteVio.CombinerPlacement;

namespace ObteVio
{
    public class StrExtractDemoCommand
    {
        /// <summary>
        /// Fixture for one panel; AddProbe copies each field into a CP.PanelInputXY, with X and Y
        /// becoming its Center, and into the plain JSON input record.
        /// </summary>
        private sealed class PanelSpec
        {
            public int L2;
            public int Str;
            public double X;
            public double Y;
            public int Row;
            public int Col;

            public PanelSpec(int l2, int str, double x, double y, int row, int col)
            {
                L2 = l2; Str = str; X = x; Y = y; Row = row; Col = col;
            }
        }

        /// <summary>
        /// Fixture for one panel group; a null Panels list is passed on as a null panel collection,
        /// so the null_panels_collection probe reaches both extractors unchanged.
        /// </summary>
        private sealed class GroupSpec
        {
            public string Id;
            public double RowAngleRad;
            public List<PanelSpec> Panels;

            public GroupSpec(string id, double rowAngleRad, List<PanelSpec> panels)
            {
                Id = id; RowAngleRad = rowAngleRad; Panels = panels;
            }
        }

        /// <summary>
        /// Running accumulator for one (L2, string) pair inside ReimplExtract: it holds coordinate
        /// sums for the centroid, the smallest row, and the smallest and largest column with the
        /// centers of the panels that first reached them.
        /// </summary>
        private sealed class BucketState
        {
            public int L2Number;
            public int StringNumber;
            public List<CP.PanelInputXY> Panels;
            public double SumX;
            public double SumY;
            public int MinRow;
            public int MinCol;
            public int MaxCol;
            public CP.XY MinColCenter;
            public CP.XY MaxColCenter;
            /// <summary>
            /// GroupId and RowAngleRad come from the first group in which the pair appears and are
            /// never updated, so in multi_group_merge the merged summary reports gD and 1.5, not
            /// gE.
            /// </summary>
            public string GroupId;
            public double RowAngleRad;
        }

        [CommandMethod("LEAFSTREXTRACTDEMO")]
        public void LeafStrExtractDemoCommand()
        {
            // Editor is null when no document is active; the probes still run and the file is
            // still written, and only the messages are skipped.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;

            try
            {
                var probes = new List<object>();

                // A null group list exercises the top-level null path: ReimplExtract returns an
                // empty list and the JSON input shows groups as null.
                AddProbe(probes, "null_input", null);
                AddProbe(probes, "empty_groups", new List<GroupSpec>());
                AddProbe(probes, "single_panel", new List<GroupSpec> {
                    new GroupSpec("g1", 0.0, new List<PanelSpec> { new PanelSpec(1, 1, 5.0, 7.0, 0, 0) })
                });
                // The null panel stays a null element in the CP input, so both extractors have to
                // skip it; the remaining panel still forms one (1, 1) summary with angle 0.5.
                AddProbe(probes, "null_panel_in_list", new List<GroupSpec> {
                    new GroupSpec("g1", 0.5, new List<PanelSpec> { new PanelSpec(1, 1, 0, 0, 0, 0), null })
                });
                AddProbe(probes, "null_panels_collection", new List<GroupSpec> {
                    new GroupSpec("g1", 0.0, null)
                });
                // L2 0 and string 0 count as unassigned: ReimplExtract drops any panel with either
                // value at or below zero, so these two probes produce no summaries there.
                AddProbe(probes, "unassigned_l2_skip", new List<GroupSpec> {
                    new GroupSpec("g1", 0.0, new List<PanelSpec> { new PanelSpec(0, 1, 0, 0, 0, 0) })
                });
                AddProbe(probes, "unassigned_string_skip", new List<GroupSpec> {
                    new GroupSpec("g1", 0.0, new List<PanelSpec> { new PanelSpec(1, 0, 0, 0, 0, 0) })
                });
                // Traced through ReimplExtract, all three panels share key (1, 1): the centroid is
                // (30/3, 9/3) = (10, 3), RowIndex is the smallest row 4, and columns run from 1 to
                // 3. EndpointA is the column-1 center (0, 1) and EndpointB the column-3 center
                // (20, 4).
                AddProbe(probes, "multi_panel_one_string", new List<GroupSpec> {
                    new GroupSpec("gA", 1.0, new List<PanelSpec> {
                        new PanelSpec(1, 1, 0.0, 1.0, 5, 1),
                        new PanelSpec(1, 1, 10.0, 4.0, 4, 2),
                        new PanelSpec(1, 1, 20.0, 4.0, 6, 3)
                    })
                });
                // One group yields two buckets: string 1 gives centroid (2, 0) with columns 1 to
                // 2, and string 2 gives centroid (4, 10) with endpoints (0, 10) and (8, 10).
                AddProbe(probes, "two_strings_same_l2", new List<GroupSpec> {
                    new GroupSpec("gB", 0.0, new List<PanelSpec> {
                        new PanelSpec(1, 1, 0.0, 0.0, 0, 1),
                        new PanelSpec(1, 1, 4.0, 0.0, 0, 2),
                        new PanelSpec(1, 2, 0.0, 10.0, 1, 1),
                        new PanelSpec(1, 2, 4.0, 10.0, 1, 2),
                        new PanelSpec(1, 2, 8.0, 10.0, 1, 3)
                    })
                });
                // The same string number under different L2 numbers gives different keys, so the
                // probe yields two one-panel summaries.
                AddProbe(probes, "two_l2_same_string", new List<GroupSpec> {
                    new GroupSpec("gC", 0.0, new List<PanelSpec> {
                        new PanelSpec(1, 1, 0.0, 0.0, 0, 0),
                        new PanelSpec(2, 1, 100.0, 0.0, 0, 0)
                    })
                });
                // Panels from two groups share the pair (3, 1) and merge into one summary:
                // centroid (3, 4), row 0, columns 0 to 1, endpoints (0, 0) and (6, 8).
                AddProbe(probes, "multi_group_merge", new List<GroupSpec> {
                    new GroupSpec("gD", 1.5, new List<PanelSpec> { new PanelSpec(3, 1, 0, 0, 0, 0) }),
                    new GroupSpec("gE", 0.25, new List<PanelSpec> { new PanelSpec(3, 1, 6.0, 8.0, 1, 1) })
                });

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, Path.Combine receives null and throws; the catch below reports
                // the error and no file is written.
                string tempDir = Environment.GetEnvironmentVariable("TEMP");
                string outPath = Path.Combine(tempDir, "leafstrextract_probes.json");
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFSTREXTRACTDEMO: emitted {probes.Count} StringExtractor.Extract probes to {outPath}");
                    ed.WriteMessage("\n  Invariants: I1 count / I2-I12 per-probe / I13 panel-count conservation / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from a probe, from serialization or from the write ends the
                // command here; with no editor it is dropped without a message.
                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFSTREXTRACTDEMO error: {ex.Message}");
                }
            }
        }

        private static void AddProbe(List<object> probes, string name, List<GroupSpec> groupSpecs)
        {
            // Null stays null at every level (whole list, group, panel list, panel), so the null
            // handling of both extractors is exercised instead of being filtered out here.
            List<CP.PanelGroupInputXY> cslGroups = null;
            if (groupSpecs != null)
            {
                cslGroups = new List<CP.PanelGroupInputXY>();
                foreach (var gs in groupSpecs)
                {
                    if (gs == null)
                    {
                        cslGroups.Add(null);
                        continue;
                    }
                    List<CP.PanelInputXY> cslPanels = null;
                    if (gs.Panels != null)
                    {
                        cslPanels = new List<CP.PanelInputXY>();
                        foreach (var ps in gs.Panels)
                        {
                            if (ps == null)
                            {
                                cslPanels.Add(null);
                                continue;
                            }
                            cslPanels.Add(new CP.PanelInputXY
                            {
                                Center = new CP.XY(ps.X, ps.Y),
                                L2Number = ps.L2,
                                StringNumber = ps.Str,
                                RowIndex = ps.Row,
                                ColIndex = ps.Col
                            });
                        }
                    }
                    cslGroups.Add(new CP.PanelGroupInputXY
                    {
                        GroupId = gs.Id,
                        RowAngleRad = gs.RowAngleRad,
                        Panels = cslPanels
                    });
                }
            }

            // Both extractors receive the same cslGroups list, and ReimplExtract does not change
            // it.
            IReadOnlyList<CP.StringSummary> cslSummaries =
                CP.StringExtractor.Extract(cslGroups);

            List<CP.StringSummary> pyRefSummaries = ReimplExtract(cslGroups);

            // matches_python_ref in the JSON holds this result, while the output written below
            // comes from Extract's summaries, not from the reimplementation.
            bool byteExact = SummariesByteExact(cslSummaries, pyRefSummaries);

            // Builds a second, plain-object copy of the input with short lower-case keys for the
            // JSON, again keeping nulls in place.
            List<object> pyGroups = null;
            if (groupSpecs != null)
            {
                pyGroups = new List<object>();
                foreach (var gs in groupSpecs)
                {
                    if (gs == null)
                    {
                        pyGroups.Add(null);
                        continue;
                    }
                    List<object> pyPanels = null;
                    if (gs.Panels != null)
                    {
                        pyPanels = new List<object>();
                        foreach (var ps in gs.Panels)
                        {
                            if (ps == null)
                            {
                                pyPanels.Add(null);
                                continue;
                            }
                            pyPanels.Add(new
                            {
                                l2 = ps.L2,
                                str = ps.Str,
                                center = new { x = ps.X, y = ps.Y },
                                row = ps.Row,
                                col = ps.Col
                            });
                        }
                    }
                    pyGroups.Add(new
                    {
                        id = gs.Id,
                        rowAngleRad = gs.RowAngleRad,
                        panels = pyPanels
                    });
                }
            }

            // Summaries are written in the order Extract returns them; a null Panels list is
            // written as panel_count 0.
            var pySummaries = new List<object>();
            foreach (var s in cslSummaries)
            {
                pySummaries.Add(new
                {
                    l2 = s.L2Number,
                    str = s.StringNumber,
                    panel_count = s.Panels == null ? 0 : s.Panels.Count,
                    centroid = new { x = s.Centroid.X, y = s.Centroid.Y },
                    row_index = s.RowIndex,
                    col_min = s.ColIndexMin,
                    col_max = s.ColIndexMax,
                    endpoint_a = new { x = s.EndpointA.X, y = s.EndpointA.Y },
                    endpoint_b = new { x = s.EndpointB.X, y = s.EndpointB.Y },
                    row_angle_rad = s.RowAngleRad,
                    group_id = s.GroupId
                });
            }

            probes.Add(new
            {
                name = name,
                input = new { groups = pyGroups },
                output = pySummaries,
                matches_python_ref = byteExact
            });
        }

        /// <summary>
        /// Rebuilds the expected summaries independently. The first pass groups valid panels by
        /// (L2, string) across all groups into BucketState accumulators, and the second turns each
        /// bucket into a CP.StringSummary. A null list, group, panel list or panel is skipped, so
        /// null input gives an empty result.
        /// </summary>
        private static List<CP.StringSummary> ReimplExtract(IReadOnlyList<CP.PanelGroupInputXY> panelGroups)
        {
            var result = new List<CP.StringSummary>();
            if (panelGroups == null) return result;

            var buckets = new Dictionary<long, BucketState>();
            for (int gi = 0; gi < panelGroups.Count; gi++)
            {
                var group = panelGroups[gi];
                if (group == null) continue;

                if (group.Panels == null) continue;

                for (int pi = 0; pi < group.Panels.Count; pi++)
                {
                    var p = group.Panels[pi];
                    if (p == null) continue;
                    if (p.L2Number <= 0 || p.StringNumber <= 0) continue;

                    // Packs both numbers into one 64-bit key, with L2 in the high 32 bits and the
                    // string number in the low 32; for example, L2 1 and string 2 give
                    // 0x1_0000_0002. The uint cast stops the string number from sign-extending
                    // into the L2 half.
                    long key = ((long)p.L2Number << 32) | (uint)p.StringNumber;

                    BucketState b;
                    if (!buckets.TryGetValue(key, out b))
                    {
                        b = new BucketState();
                        b.L2Number = p.L2Number;
                        b.StringNumber = p.StringNumber;
                        b.Panels = new List<CP.PanelInputXY>();
                        // These sentinels let the first panel's row and columns replace them in
                        // the comparisons below, unless the panel itself sits at int.MaxValue or
                        // int.MinValue.
                        b.MinRow = int.MaxValue;
                        b.MinCol = int.MaxValue;
                        b.MaxCol = int.MinValue;
                        b.GroupId = group.GroupId;
                        b.RowAngleRad = group.RowAngleRad;
                        buckets[key] = b;
                    }

                    b.Panels.Add(p);
                    b.SumX += p.Center.X;
                    b.SumY += p.Center.Y;

                    if (p.RowIndex < b.MinRow) b.MinRow = p.RowIndex;
                    // Strict comparisons keep the earlier panel on ties, so when two panels share
                    // the extreme column, the first one seen supplies the endpoint center.
                    if (p.ColIndex < b.MinCol)
                    {
                        b.MinCol = p.ColIndex;
                        b.MinColCenter = p.Center;
                    }
                    if (p.ColIndex > b.MaxCol)
                    {
                        b.MaxCol = p.ColIndex;
                        b.MaxColCenter = p.Center;
                    }
                }
            }

            // Summary order follows the dictionary's enumeration; SummariesByteExact sorts before
            // comparing, so this order does not affect the check.
            foreach (var kvp in buckets)
            {
                BucketState b = kvp.Value;
                int n = b.Panels.Count;
                if (n == 0) continue;

                // The centroid is the plain mean of the panel centers; a sentinel still in place
                // is reported as 0.
                result.Add(new CP.StringSummary
                {
                    L2Number = b.L2Number,
                    StringNumber = b.StringNumber,
                    Panels = b.Panels,
                    Centroid = new CP.XY(b.SumX / n, b.SumY / n),
                    RowIndex = b.MinRow == int.MaxValue ? 0 : b.MinRow,
                    ColIndexMin = b.MinCol == int.MaxValue ? 0 : b.MinCol,
                    ColIndexMax = b.MaxCol == int.MinValue ? 0 : b.MaxCol,
                    EndpointA = b.MinColCenter,
                    EndpointB = b.MaxColCenter,
                    RowAngleRad = b.RowAngleRad,
                    GroupId = b.GroupId
                });
            }

            return result;
        }

        /// <summary>
        /// Compares two summary lists after sorting copies of both by L2, then string number, so
        /// neither input list is reordered. Doubles are compared by raw bit pattern, which is
        /// stricter than ==: 0.0 and -0.0 differ, and two NaNs match only with identical bits.
        /// Panel lists are compared by count only, with a null list counting as zero.
        /// </summary>
        private static bool SummariesByteExact(IReadOnlyList<CP.StringSummary> a, IReadOnlyList<CP.StringSummary> b)
        {
            // A count mismatch fails before any sorting is done.
            if (a.Count != b.Count) return false;

            // Sort both by L2 then Str ascending before compare
            var aSorted = new List<CP.StringSummary>(a);
            var bSorted = new List<CP.StringSummary>(b);
            aSorted.Sort((x, y) =>
            {
                int c = x.L2Number.CompareTo(y.L2Number);
                return c != 0 ? c : x.StringNumber.CompareTo(y.StringNumber);
            });
            bSorted.Sort((x, y) =>
            {
                int c = x.L2Number.CompareTo(y.L2Number);
                return c != 0 ? c : x.StringNumber.CompareTo(y.StringNumber);
            });

            for (int i = 0; i < aSorted.Count; i++)
            {
                var x = aSorted[i];
                var y = bSorted[i];

                if (x.L2Number != y.L2Number) return false;
                if (x.StringNumber != y.StringNumber) return false;
                int xc = x.Panels == null ? 0 : x.Panels.Count;
                int yc = y.Panels == null ? 0 : y.Panels.Count;
                if (xc != yc) return false;

                if (BitConverter.DoubleToInt64Bits(x.Centroid.X) != BitConverter.DoubleToInt64Bits(y.Centroid.X)) return false;
                if (BitConverter.DoubleToInt64Bits(x.Centroid.Y) != BitConverter.DoubleToInt64Bits(y.Centroid.Y)) return false;
                if (x.RowIndex != y.RowIndex) return false;
                if (x.ColIndexMin != y.ColIndexMin) return false;
                if (x.ColIndexMax != y.ColIndexMax) return false;
                if (BitConverter.DoubleToInt64Bits(x.EndpointA.X) != BitConverter.DoubleToInt64Bits(y.EndpointA.X)) return false;
                if (BitConverter.DoubleToInt64Bits(x.EndpointA.Y) != BitConverter.DoubleToInt64Bits(y.EndpointA.Y)) return false;
                if (BitConverter.DoubleToInt64Bits(x.EndpointB.X) != BitConverter.DoubleToInt64Bits(y.EndpointB.X)) return false;
                if (BitConverter.DoubleToInt64Bits(x.EndpointB.Y) != BitConverter.DoubleToInt64Bits(y.EndpointB.Y)) return false;
                if (BitConverter.DoubleToInt64Bits(x.RowAngleRad) != BitConverter.DoubleToInt64Bits(y.RowAngleRad)) return false;
                // String != compares text, so equal ids held in different instances still match.
                if (x.GroupId != y.GroupId) return false;
            }

            return true;
        }
    }
}
