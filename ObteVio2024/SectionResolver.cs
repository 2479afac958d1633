using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// Section-level layout resolution for Auto Fill.
    ///
    /// Partitions the SimPlan into connected components of "interesting" sections —
    /// groups within (PitchMultiplier × estimated panel pitch) of each other, same
    /// electrical zone, where the plan made changes. Each section gets multiple
    /// named resolutions that the GUI presents as a pick-list.
    ///
    /// Named resolutions:
    ///   - MaxNStrings:  built from the Scored simulation strategy
    ///   - MinJumpers:   built by biasing toward fewer cross-group transitions
    ///   - StatusQuo:    empty plan — original geometry preserved
    /// </summary>
    public sealed class SectionResolver
    {
        // ── Configuration ─────────────────────────────────────────────────────────────
        // 10 × panel pitch: large enough to connect cluster groups across one-panel
        // gaps; small enough to isolate genuinely separate building wings that happen
        // to be in the same zone.
        private const double DefaultPitchMultiplier = 10.0;
        public double PitchMultiplier { get; set; } = DefaultPitchMultiplier;

        // Maximum section size before we stop resolving. Sections this large are
        // likely the entire building in one zone — multiple pick-list applications
        // can't cover the search space.
        private const int MaxSectionSize = 12;

        // Up to 3 named variants per section: MaxNStrings, MinJumpers, StatusQuo.
        private const int MaxAlternativesPerSection = 3;

        /// <summary>
        /// Ground mode: parallel string rows (ground-mount driven pile rows).
        ///
        /// When true, the resolver uses a tighter connectivity threshold:
        /// min(10×pitch, 2×row_pitch). This prevents connecting across intervening
        /// rows where each row is its own independent string.
        ///
        /// Auto-detect: ground mode is ON if the plan has more than max(8, |groups|/4)
        /// distinct rows.
        /// </summary>
        public bool GroundMode { get; set; }

        /// <summary>When true, each section also offers the unchanged StatusQuo alternative.</summary>
        public bool IncludeStatusQuo { get; set; } = true;

        // ── Public data model ─────────────────────────────────────────────────────────

        public sealed class Section
        {
            public string Id { get; set; }                  // Content hash of sorted group handles
            public List<string> GroupHandles { get; set; } = new List<string>();
            public List<string> GroupNames { get; set; } = new List<string>();  // Display
            public string ElectricalZone { get; set; }
            public string ElevationZone { get; set; }
            public List<SectionResolution> Alternatives { get; set; } = new List<SectionResolution>();
        }

        public sealed class SectionResolution
        {
            public string Name { get; set; }                // "MaxNStrings" | "MinJumpers" | "StatusQuo"
            public List<AutoFillSimulator.SimTrade> Trades { get; set; } = new List<AutoFillSimulator.SimTrade>();
            public List<AutoFillSimulator.SimCorrection> Corrections { get; set; } = new List<AutoFillSimulator.SimCorrection>();
            public Dictionary<string, int> PostCounts { get; set; } = new Dictionary<string, int>();
            public Metrics Metrics { get; set; } = new Metrics();
            public string TradeoffSummary { get; set; }
        }

        public sealed class Metrics
        {
            public int FullStringCount;
            public int ShortStringCount;
            public int InfeasibleCount;
            public int JumperSegmentCount;
            public int PanelsMoved;
            public int RowCrossings;
        }

        // ── Top-level ────────────────────────────────────────────────────────────────

        /// <summary>
        /// Resolve a plan into its interesting sections. Each section has 2-3 named
        /// alternatives; sections are sorted by their content-hash Id.
        /// </summary>
        public List<Section> Resolve(AutoFillSimulator.SimPlan plan, int panelsPerString,
                                     double panelW, double panelH)
        {
            if (plan == null || plan.Groups == null || plan.Groups.Count == 0)
                return new List<Section>();

            if (!GroundMode)
            {
                int distinctRows = plan.Groups.Select(g => g.Row).Distinct().Count();
                // Once set to true, GroundMode stays true on this instance, so later calls skip
                // auto-detection. Example: 40 groups spread over 12 distinct rows gives 12 >
                // max(8, 10), so ground mode turns on.
                GroundMode = distinctRows > Math.Max(8, plan.Groups.Count / 4);
            }

            double pitch = EstimatePitch(plan, panelW, panelH);
            double rowPitch = EstimateRowPitch(plan);
            double threshold = PitchMultiplier * pitch;
            // The threshold shrinks only when a row pitch was found. Example: a pitch of 2.0 gives
            // 20.0, and a row pitch of 6.0 caps it at 12.0.
            if (GroundMode && rowPitch > 0)
                threshold = Math.Min(threshold, 2.0 * rowPitch);

            var sections = new List<Section>();

            // Groups are split by the electrical and elevation zone pair before clustering, so a
            // section never spans two zone pairs. A null zone name joins as an empty string.
            var zoneGroups = plan.Groups
                .GroupBy(g => g.ElectricalZoneName + "|" + g.ElevationZoneName)
                .ToList();

            foreach (var zone in zoneGroups)
            {
                var comps = ConnectedComponents(zone.ToList(), threshold);
                foreach (var comp in comps)
                {
                    if (comp.Count == 0) continue;
                    // Components above MaxSectionSize are dropped entirely, not split. Their
                    // groups appear in no section.
                    if (comp.Count > MaxSectionSize) continue;

                    bool interesting = IsInteresting(comp, plan, panelsPerString);
                    bool isolated = IsIsolated(comp, plan);
                    // A section must have something to decide and no trade or correction crossing
                    // its edge. Otherwise choosing an alternative here could leave panels flowing
                    // to or from groups outside it.
                    if (!interesting || !isolated) continue;

                    sections.Add(BuildSection(comp, plan, panelsPerString, panelW, panelH));
                }
            }

            // Ordinal sort by Id gives the same section order for the same set of handles,
            // whatever the dictionary or zone iteration order.
            sections.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));

            return sections;
        }

        // ── Connected components ──────────────────────────────────────────────────────

        /// <summary>
        /// Find connected components in the proximity graph where two groups are
        /// connected iff their centroids are within `threshold`.
        /// </summary>
        private static List<List<AutoFillSimulator.SimGroup>> ConnectedComponents(
            List<AutoFillSimulator.SimGroup> groups, double threshold)
        {
            double thr2 = threshold * threshold;
            var groupIndex = new Dictionary<string, int>();
            for (int i = 0; i < groups.Count; i++)
                groupIndex[groups[i].Handle] = i;

            int[] parent = Enumerable.Range(0, groups.Count).ToArray();

            int Find(int x)
            {
                while (parent[x] != x)
                {
                    // This is path halving: each node is re-pointed to its grandparent while
                    // walking up. Roots are merged without rank.
                    parent[x] = parent[parent[x]];  // Path compression
                    x = parent[x];
                }
                return x;
            }
            void Union(int a, int b)
            {
                int ra = Find(a), rb = Find(b);
                if (ra != rb) parent[ra] = rb;
            }

            // All pairs are compared, which is O(n²) per zone.
            for (int i = 0; i < groups.Count; i++)
            {
                for (int j = i + 1; j < groups.Count; j++)
                {
                    double dx = groups[i].CentroidX - groups[j].CentroidX;
                    double dy = groups[i].CentroidY - groups[j].CentroidY;
                    // Squared distances are compared, so no square root is needed. A distance
                    // exactly equal to the threshold still connects.
                    if (dx * dx + dy * dy <= thr2)
                        Union(i, j);
                }
            }

            var compMap = new Dictionary<int, List<AutoFillSimulator.SimGroup>>();
            for (int i = 0; i < groups.Count; i++)
            {
                int root = Find(i);
                if (!compMap.TryGetValue(root, out var list))
                    compMap[root] = list = new List<AutoFillSimulator.SimGroup>();
                list.Add(groups[i]);
            }

            return compMap.Values.ToList();
        }

        // ── Classification ────────────────────────────────────────────────────────────

        /// <summary>
        /// A section is "interesting" when at least one non-empty group in it has a
        /// count that isn't a clean multiple of N or isn't feasible, or when the plan
        /// has trades or corrections between its groups. Otherwise there is nothing
        /// for the user to decide.
        /// </summary>
        private static bool IsInteresting(List<AutoFillSimulator.SimGroup> comp,
                                          AutoFillSimulator.SimPlan plan, int n)
        {
            var handles = new HashSet<string>(comp.Select(g => g.Handle));
            foreach (var g in comp)
            {
                if (g.CurrentCount <= 0) continue;
                // A non-empty group that does not split into whole strings of n is enough on its
                // own. n must be non-zero, or the modulo throws.
                if (g.CurrentCount % n != 0) return true;  // Short string present
                if (!PanelGroupTradeCalculator.IsFeasibleCount(n, g.CurrentCount)) return true;
            }
            // Only trades with both ends inside count here. Trades that cross the boundary are
            // handled by IsIsolated.
            if (plan.Trades != null && plan.Trades.Any(t => handles.Contains(t.DonorHandle) && handles.Contains(t.ReceiverHandle)))
                return true;
            if (plan.Corrections != null && plan.Corrections.Any(c => handles.Contains(c.FromHandle) && handles.Contains(c.ToHandle)))
                return true;
            return false;
        }

        /// <summary>
        /// A section must be fully self-contained — no trades or corrections cross
        /// its boundary. Otherwise picking different strategies here would strand
        /// panel flows and break downstream constraints.
        /// </summary>
        public static bool IsIsolated(List<AutoFillSimulator.SimGroup> comp,
                                      AutoFillSimulator.SimPlan plan)
        {
            var handles = new HashSet<string>(comp.Select(g => g.Handle));
            if (plan.Trades != null)
            {
                foreach (var t in plan.Trades)
                {
                    bool donorIn = handles.Contains(t.DonorHandle);
                    bool receiverIn = handles.Contains(t.ReceiverHandle);
                    // One end inside and one outside means the flow crosses the section boundary.
                    // Trades entirely outside are ignored.
                    if (donorIn != receiverIn) return false;
                }
            }
            if (plan.Corrections != null)
            {
                foreach (var c in plan.Corrections)
                {
                    bool fromIn = handles.Contains(c.FromHandle);
                    bool toIn = handles.Contains(c.ToHandle);
                    if (fromIn != toIn) return false;
                }
            }
            return true;
        }

        // ── Section build ─────────────────────────────────────────────────────────────

        private Section BuildSection(List<AutoFillSimulator.SimGroup> comp,
                                      AutoFillSimulator.SimPlan plan,
                                      int panelsPerString,
                                      double panelW, double panelH)
        {
            // Handles are sorted ordinally, so the Id depends only on which groups are in the
            // section. GroupNames use the same order, so index i matches GroupHandles[i].
            var sortedHandles = comp.Select(g => g.Handle).OrderBy(h => h, StringComparer.Ordinal).ToList();
            var section = new Section
            {
                Id = HashHandles(sortedHandles),
                GroupHandles = sortedHandles,
                GroupNames = comp.OrderBy(g => g.Handle, StringComparer.Ordinal).Select(g => g.Name ?? g.Handle).ToList(),
                ElectricalZone = comp.First().ElectricalZoneName,
                ElevationZone = comp.First().ElevationZoneName
            };

            // Resolution 1: MaxNStrings — the Scored simulation result.
            var maxNResolution = BuildMaxNStrings(comp, plan, panelsPerString, panelW, panelH);
            section.Alternatives.Add(maxNResolution);

            // Resolution 2: MinJumpers — biased absorb-toward-fewer-transitions.
            var minJumpResolution = BuildMinJumpers(comp, plan, panelsPerString, panelW, panelH);
            section.Alternatives.Add(minJumpResolution);

            // Resolution 3: StatusQuo — original counts, no moves.
            if (IncludeStatusQuo)
            {
                var sqResolution = BuildStatusQuo(comp, plan, panelsPerString, panelW, panelH);
                section.Alternatives.Add(sqResolution);
            }

            // Compute tradeoff summaries: diff each alternative against MaxNStrings.
            foreach (var alt in section.Alternatives)
                alt.TradeoffSummary = SummariseDiff(alt, maxNResolution);

            // Cap at 3 alternatives (in case the section ends up with more).
            if (section.Alternatives.Count > MaxAlternativesPerSection)
                section.Alternatives = section.Alternatives.Take(MaxAlternativesPerSection).ToList();

            return section;
        }

        private SectionResolution BuildMaxNStrings(List<AutoFillSimulator.SimGroup> comp,
                                                    AutoFillSimulator.SimPlan plan,
                                                    int panelsPerString, double panelW, double panelH)
        {
            var freshGroups = CloneFromOriginal(comp);
            var sim = new AutoFillSimulator(panelsPerString);
            // The simulation runs on clones of this component alone, so its trades stay inside the
            // section.
            var subPlan = sim.SimulateSingle(freshGroups, AutoFillSimulator.Strategy.Scored);
            return BuildResolution("MaxNStrings", subPlan, comp, panelsPerString, panelW, panelH);
        }

        private SectionResolution BuildMinJumpers(List<AutoFillSimulator.SimGroup> comp,
                                                   AutoFillSimulator.SimPlan plan,
                                                   int panelsPerString, double panelW, double panelH)
        {
            var freshGroups = CloneFromOriginal(comp);
            var subPlan = new AutoFillSimulator.SimPlan { Phase = "MinJumpers", Groups = freshGroups };
            subPlan.Trades = new List<AutoFillSimulator.SimTrade>();
            subPlan.Corrections = new List<AutoFillSimulator.SimCorrection>();

            // MinJumpers = top/bottom absorb only.
            TopBottomAbsorb(subPlan, freshGroups, panelsPerString);

            return BuildResolution("MinJumpers", subPlan, comp, panelsPerString, panelW, panelH);
        }

        /// <summary>
        /// Top/bottom absorb. For every infeasible group, move all of its panels
        /// into the nearest other group whose combined count is feasible, weighting
        /// N-S distance more heavily and strongly favoring groups in the same row.
        /// Each move is recorded as a jumper correction.
        /// </summary>
        private static void TopBottomAbsorb(AutoFillSimulator.SimPlan plan,
                                            List<AutoFillSimulator.SimGroup> groups, int n)
        {
            // The infeasible set is taken once, before any moves. A group that receives panels is
            // not re-checked later, and a group already emptied has CurrentCount 0 when the loop
            // considers it as a target.
            foreach (var g in groups.Where(g => g.CurrentCount > 0 && !PanelGroupTradeCalculator.IsFeasibleCount(n, g.CurrentCount)).ToList())
            {
                if (g.CurrentPanels == null || g.CurrentPanels.Count == 0) continue;

                AutoFillSimulator.SimGroup best = null;
                double bestScore = double.MaxValue;
                foreach (var other in groups)
                {
                    if (other == g) continue;
                    if (other.CurrentCount <= 0) continue;
                    // A candidate is taken only if the merged count is feasible. If no group
                    // qualifies, the infeasible group is left as it is.
                    if (!PanelGroupTradeCalculator.IsFeasibleCount(n, other.CurrentCount + g.CurrentCount)) continue;
                    // Favor closest centroid distance, with N-S distance weighted more.
                    double dx = other.CentroidX - g.CentroidX;
                    double dy = other.CentroidY - g.CentroidY;
                    // Weighting dy² by 4 is the same as doubling the N-S distance before squaring.
                    double score = dx * dx + dy * dy * 4.0;  // Bias N-S
                    // The bonus is subtracted from a squared distance. A same-row group therefore
                    // wins over a closer group in another row unless the squared-score gap exceeds
                    // 1000. Example: same row at dx=30 scores 900-1000=-100, which beats another
                    // row at dy=5, scoring 100.
                    if (other.Row == g.Row) score -= 1000.0;  // Strongly favor same row
                    if (score < bestScore) { bestScore = score; best = other; }
                }
                if (best == null) continue;

                // Move all panels from g to best — graph edge becomes jumper.
                var moved = g.CurrentPanels.ToList();
                var handles = moved.Select(p => p.Handle).ToList();
                best.CurrentPanels.AddRange(moved);
                // The donor is emptied rather than removed, so it still appears in PostCounts with
                // 0.
                g.CurrentPanels.Clear();
                g.RecalcCentroid();
                best.RecalcCentroid();
                // String membership now crosses groups — record as jumper correction.
                plan.Corrections.Add(new AutoFillSimulator.SimCorrection
                {
                    FromHandle = g.Handle,
                    ToHandle = best.Handle,
                    PanelHandles = handles,
                    Reason = $"MinJumpers absorb (P29 top/bottom bias): {g.Name} ({handles.Count} panels) → {best.Name}.",
                    CascadeDepth = -1
                });
            }
        }

        private SectionResolution BuildStatusQuo(List<AutoFillSimulator.SimGroup> comp,
                                                   AutoFillSimulator.SimPlan plan,
                                                   int panelsPerString, double panelW, double panelH)
        {
            // StatusQuo = no changes. Post-counts are the original counts and
            // metrics are computed against the component as-is.
            var sq = new SectionResolution { Name = "StatusQuo" };
            foreach (var g in comp)
                sq.PostCounts[g.Handle] = g.OriginalCount;
            sq.Metrics = ComputeMetrics(comp, sq.PostCounts, sq.Trades, sq.Corrections, panelsPerString,
                                         panelW, panelH);
            return sq;
        }

        private SectionResolution BuildResolution(string name, AutoFillSimulator.SimPlan subPlan,
                                                   List<AutoFillSimulator.SimGroup> originals,
                                                   int panelsPerString, double panelW, double panelH)
        {
            // The lists are copied so the resolution does not share list objects with the
            // sub-plan.
            var res = new SectionResolution { Name = name, Trades = subPlan.Trades?.ToList() ?? new List<AutoFillSimulator.SimTrade>(), Corrections = subPlan.Corrections?.ToList() ?? new List<AutoFillSimulator.SimCorrection>() };
            foreach (var g in subPlan.Groups)
                res.PostCounts[g.Handle] = g.CurrentCount;
            // Any group missing from the sub-plan is counted as empty.
            foreach (var g in originals)
            {
                // Handles the sub-plan dropped are counted as empty, not left out, so every
                // original group has a post count.
                if (!res.PostCounts.ContainsKey(g.Handle))
                    res.PostCounts[g.Handle] = 0;
            }
            res.Metrics = ComputeMetrics(originals, res.PostCounts, res.Trades, res.Corrections, panelsPerString,
                                          panelW, panelH);
            return res;
        }

        private static Metrics ComputeMetrics(List<AutoFillSimulator.SimGroup> originals,
                                               Dictionary<string, int> postCounts,
                                               List<AutoFillSimulator.SimTrade> trades,
                                               List<AutoFillSimulator.SimCorrection> corrections,
                                               int n, double panelW, double panelH)
        {
            var m = new Metrics();
            foreach (var g in originals)
            {
                // A handle without a post count falls back to the group's current count.
                if (!postCounts.TryGetValue(g.Handle, out int cnt)) cnt = g.CurrentCount;
                if (cnt <= 0) continue;
                // Infeasible counts are reported only as infeasible and not also as full or short.
                if (!PanelGroupTradeCalculator.IsFeasibleCount(n, cnt)) { m.InfeasibleCount++; continue; }
                if (cnt % n == 0) m.FullStringCount++;
                else m.ShortStringCount++;
            }
            // Each trade or correction counts as one jumper segment, whatever the number of panels
            // it moves.
            m.JumperSegmentCount = (trades?.Count ?? 0) + (corrections?.Count ?? 0);
            m.PanelsMoved = (trades?.Sum(t => t.Count) ?? 0) + (corrections?.Sum(c => c.PanelHandles?.Count ?? 0) ?? 0);
            // RowCrossings: count moves that cross row boundaries (one SimTrade moves
            // panel from group A row 1 to group B row 2 → 1 crossing).
            var rowOf = originals.ToDictionary(g => g.Handle, g => g.Row);
            int crossings = 0;
            if (trades != null)
            {
                foreach (var t in trades)
                {
                    // Moves whose ends are outside this component are skipped for row crossings,
                    // but they still count in JumperSegmentCount and PanelsMoved.
                    if (!rowOf.ContainsKey(t.DonorHandle) || !rowOf.ContainsKey(t.ReceiverHandle)) continue;
                    if (rowOf[t.DonorHandle] != rowOf[t.ReceiverHandle]) crossings++;
                }
            }
            if (corrections != null)
            {
                foreach (var c in corrections)
                {
                    if (!rowOf.ContainsKey(c.FromHandle) || !rowOf.ContainsKey(c.ToHandle)) continue;
                    if (rowOf[c.FromHandle] != rowOf[c.ToHandle]) crossings++;
                }
            }
            m.RowCrossings = crossings;
            return m;
        }

        private static string SummariseDiff(SectionResolution alt, SectionResolution baseline)
        {
            if (ReferenceEquals(alt, baseline))
                return $"Baseline: {baseline.Metrics.FullStringCount} full string{(baseline.Metrics.FullStringCount==1?"":"s")}, {baseline.Metrics.ShortStringCount} short, {baseline.Metrics.InfeasibleCount} infeasible";

            var bits = new List<string>();
            int dShort = alt.Metrics.ShortStringCount - baseline.Metrics.ShortStringCount;
            int dInf = alt.Metrics.InfeasibleCount - baseline.Metrics.InfeasibleCount;
            int dJumps = alt.Metrics.JumperSegmentCount - baseline.Metrics.JumperSegmentCount;
            int dPanels = alt.Metrics.PanelsMoved - baseline.Metrics.PanelsMoved;
            int dRows = alt.Metrics.RowCrossings - baseline.Metrics.RowCrossings;

            if (dShort != 0) bits.Add($"{Sign(dShort)} short string{Plural(Math.Abs(dShort))}");
            if (dInf != 0) bits.Add($"{Sign(dInf)} infeasible group{Plural(Math.Abs(dInf))}");
            if (dJumps != 0) bits.Add($"{Sign(dJumps)} jumper{Plural(Math.Abs(dJumps))}");
            // The sign is spelled out in words here. Example: -3 becomes "3 fewer panels moved".
            if (dPanels != 0) bits.Add(dPanels < 0 ? $"{-dPanels} fewer panel{Plural(-dPanels)} moved" : $"{dPanels} more panel{Plural(dPanels)} moved");
            if (dRows != 0) bits.Add($"{Sign(dRows)} row crossing{Plural(Math.Abs(dRows))}");

            // Full string count is not diffed, so two alternatives that differ only in full
            // strings also get this text.
            return bits.Count == 0 ? "Same outcome as Maximize Full Strings" : string.Join(", ", bits);
        }

        /// <summary>
        /// Zero never reaches here, because callers only format non-zero deltas. Negative values
        /// keep their own minus sign.
        /// </summary>
        private static string Sign(int x) => x > 0 ? $"+{x}" : x.ToString();
        private static string Plural(int n) => n == 1 ? "" : "s";

        // ── Helpers ────────────────────────────────────────────────────────────────────

        /// <summary>Clone groups from their *Original* state — sub-plans need a fresh starting point.</summary>
        private static List<AutoFillSimulator.SimGroup> CloneFromOriginal(List<AutoFillSimulator.SimGroup> originals)
        {
            var clones = new List<AutoFillSimulator.SimGroup>(originals.Count);
            foreach (var orig in originals)
            {
                // Deep-clone BOTH OriginalPanels and CurrentPanels as separate panel
                // objects, so the sub-plan's CurrentPanels changes never touch the
                // original panels' state.
                var origPanelClones = orig.OriginalPanels?.Select(p => p.Clone()).ToList() ?? new List<AutoFillSimulator.SimPanel>();
                // The current panels start as a second, separate clone of the original panels, so
                // each sub-plan begins from the original layout even if the plan being resolved
                // has already moved panels. The two lists never share panel objects, so editing
                // CurrentPanels cannot change OriginalPanels.
                var curPanelClones = orig.OriginalPanels?.Select(p => p.Clone()).ToList() ?? new List<AutoFillSimulator.SimPanel>();
                var clone = new AutoFillSimulator.SimGroup
                {
                    Handle = orig.Handle,
                    Name = orig.Name,
                    Row = orig.Row,
                    CentroidX = origPanelClones.Count > 0 ? origPanelClones.Average(p => p.X) : orig.CentroidX,
                    CentroidY = origPanelClones.Count > 0 ? origPanelClones.Average(p => p.Y) : orig.CentroidY,
                    OriginalPanels = origPanelClones,
                    CurrentPanels = curPanelClones,
                    ElectricalZoneName = orig.ElectricalZoneName,
                    ElevationZoneName = orig.ElevationZoneName
                };
                // Re-assemble grid from the cloned original panel set.
                if (orig.GridRows > 0 && orig.GridCols > 0)
                {
                    clone.GridRows = orig.GridRows;
                    clone.GridCols = orig.GridCols;
                    clone.Grid = new AutoFillSimulator.SimPanel[orig.GridRows, orig.GridCols];
                    // Panels whose grid coordinates fall outside the stored grid, or are negative,
                    // are left out of the grid. They remain in the panel lists.
                    foreach (var p in origPanelClones)
                        if (p.GridRow >= 0 && p.GridCol >= 0 && p.GridRow < orig.GridRows && p.GridCol < orig.GridCols)
                            clone.Grid[p.GridRow, p.GridCol] = p;
                    // Extremes are recomputed only when a grid was rebuilt. A group without grid
                    // dimensions keeps whatever the clone's defaults are.
                    clone.ComputeExtremes();
                }
                clones.Add(clone);
            }
            return clones;
        }

        /// <summary>
        /// Deterministic content hash of the sorted group handles. Stable across
        /// sessions of the same drawing.
        /// </summary>
        private static string HashHandles(IEnumerable<string> sortedHandles)
        {
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(string.Join("|", sortedHandles)));
                var sb = new System.Text.StringBuilder(16);
                // Only the first 8 of the 20 SHA-1 bytes are used, giving a 16-character lowercase
                // hex Id. The hash serves only as a stable identifier.
                for (int i = 0; i < 8; i++) sb.Append(bytes[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Estimate panel pitch — the larger extent of a single panel.
        ///
        /// Priority order:
        ///   1. max(plan.Drawing.PanelWidth, plan.Drawing.PanelHeight).
        ///   2. max(panelW, panelH) parameters passed in from the call site.
        ///   3. Fallback: median of centroid-centroid distances among the first 20 groups.
        /// </summary>
        private static double EstimatePitch(AutoFillSimulator.SimPlan plan, double panelW, double panelH)
        {
            // 1. Drawing panel dims — most authoritative.
            if (plan.Drawing != null)
            {
                double pw = plan.Drawing.PanelWidth;
                double ph = plan.Drawing.PanelHeight;
                // Pitch = max dimension (portrait or landscape depends on how user rotated).
                double fromDrawing = Math.Max(pw, ph);
                // Values of 1.0 or less are treated as unset, and the next source is tried.
                if (fromDrawing > 1.0) return fromDrawing;
            }
            // 2. Panel dims passed by caller.
            double fromArgs = Math.Max(panelW, panelH);
            if (fromArgs > 1.0) return fromArgs;
            // 3. Fallback: median of centroid-centroid distances.
            var dists = new List<double>();
            // Only pairs among the first 20 groups are sampled, which caps the work at 190
            // distances.
            for (int i = 0; i < plan.Groups.Count && i < 20; i++)
                for (int j = i + 1; j < plan.Groups.Count && j < 20; j++)
                {
                    double dx = plan.Groups[i].CentroidX - plan.Groups[j].CentroidX;
                    double dy = plan.Groups[i].CentroidY - plan.Groups[j].CentroidY;
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    // Near-coincident centroids are skipped so stacked groups do not pull the
                    // median toward zero.
                    if (d > 1.0) dists.Add(d);
                }
            // With no usable distances, 100.0 drawing units is used.
            if (dists.Count == 0) return 100.0;
            dists.Sort();
            // For an even count this takes the upper middle value. Example: [3,5,8,9] gives 8.
            return dists[dists.Count / 2];  // Median
        }

        /// <summary>
        /// Estimate row pitch — median gap between the mean Y of consecutive rows.
        /// In ground mount, this is the pile row pitch.
        /// </summary>
        private static double EstimateRowPitch(AutoFillSimulator.SimPlan plan)
        {
            var rowCenters = plan.Groups
                .GroupBy(g => g.Row)
                .Select(grp => grp.Average(g => g.CentroidY))
                .OrderBy(y => y)
                .ToList();

            // With fewer than two rows, or no gap above 1.0, 0 is returned, and Resolve then keeps
            // the plain pitch threshold.
            if (rowCenters.Count < 2) return 0.0;
            var gaps = new List<double>();
            for (int i = 1; i < rowCenters.Count; i++)
            {
                double gap = rowCenters[i] - rowCenters[i - 1];
                if (gap > 1.0) gaps.Add(gap);
            }
            if (gaps.Count == 0) return 0.0;
            gaps.Sort();
            return gaps[gaps.Count / 2];  // Median
        }
    }
}
