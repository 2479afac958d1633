/*
 * Places combiner boxes for a solar layout. Place checks the request, gathers alleys from panel
 * groups and tracker rows, and resolves an alignment line. It takes pre-built strings or extracts
 * them from the panel groups, partitions them into combiner groups, and positions each group
 * against its parent L2 inverter. An optional joint optimizer then revisits the longest trunks: it
 * moves a combiner to another L2, or swaps two combiners between L2s, when that lowers a
 * trunk-based objective, while keeping the per-L2 cap and allowing only one combiner per mount
 * position. The optimizer mutates shared WorkingCombinerPlacement objects and keeps per-L2 counts,
 * mount usage and a position cache in step with them. Each surviving group then gets a sequential
 * L1 number, a voltage-drop check and a SKU, and any L2 over the cap produces a warning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace ObteVio.CombinerPlacement
{
    /// <summary>
    /// Orchestrator: takes an assigned panel layout + L2 inverters + alignment
    /// line, produces a list of combiner placements. The main entry point for
    /// callers (UI, command, etc.).
    /// </summary>
    public static class CombinerPlacementEngine
    {
        /// <summary>
        /// Run the combiner placement pipeline.
        /// Returns a list of placed combiners (possibly fewer than # strings, if
        /// combining reduces SKU count; possibly more than L2-home strings, if
        /// strings cross alleys to share combiners).
        /// </summary>
        public static CombinerPlacementResult Place(CombinerPlacementRequest req)
        {
            // Warnings build up across every stage and are attached to the result on every return
            // path, including the early exits below.
            var result = new CombinerPlacementResult();
            var warnings = new List<string>();

            // Each early exit fills every collection on the result with an empty or already
            // computed value rather than null, so callers can iterate the result without null
            // checks.
            if (req == null)
            {
                warnings.Add("CRITICAL: null request.");
                result.Warnings = warnings;
                result.Combiners = new List<PlacedCombiner>();
                result.L1ToL2Assignments = new Dictionary<int, int>();
                result.DetectedAlleys = new List<Alley>();
                result.AlignmentLine = new List<XY>();
                return result;
            }

            // A missing Options object falls back to the default option set, and all later stages
            // read their thresholds from opts.
            var opts = req.Options ?? CombinerPlacementOptions.CreateDefault();

            // Accept either inputs.Groups (ADDPANEL path) or inputs.PreBuiltStrings
            // (supervisor's /api/solar-design/combiners/place path). At least one
            // must be populated.
            bool hasGroups = req.PanelGroups != null && req.PanelGroups.Count > 0;
            bool hasPreBuilt = req.PreBuiltStrings != null && req.PreBuiltStrings.Count > 0;
            // When only pre-built strings are supplied, groups becomes an empty list, so alley
            // detection, alignment resolution and panel flattening still receive a non-null list.
            IReadOnlyList<PanelGroupInputXY> groups = hasGroups ? req.PanelGroups : new List<PanelGroupInputXY>();

            if (!hasGroups && !hasPreBuilt)
            {
                warnings.Add("CRITICAL: no panel groups or pre-built strings in request.");
                result.Warnings = warnings;
                result.Combiners = new List<PlacedCombiner>();
                result.L1ToL2Assignments = new Dictionary<int, int>();
                result.DetectedAlleys = new List<Alley>();
                result.AlignmentLine = new List<XY>();
                return result;
            }

            // This check also guards ComputeL2Centroid, which divides by the inverter count and
            // would produce NaN coordinates for an empty list.
            if (req.L2Inverters == null || req.L2Inverters.Count == 0)
            {
                warnings.Add("CRITICAL: no L2 inverters in request - place L2 inverters first via ADDINVERTER.");
                result.Warnings = warnings;
                result.Combiners = new List<PlacedCombiner>();
                result.L1ToL2Assignments = new Dictionary<int, int>();
                result.DetectedAlleys = new List<Alley>();
                result.AlignmentLine = new List<XY>();
                return result;
            }

            // 1) Alley detection
            //    Also detect alleys between consecutive tracker rows.
            var alleys = AlleyDetector.Detect(groups,
                                              opts.MinAlleyWidthFt,
                                              opts.MaxRoadWidthFt,
                                              5 * Math.PI / 180.0,   // parallelism tolerance
                                              10.0);                 // merge fragments within 10 ft

            // Tracker-row alleys are appended after the group alleys in a new list, so the
            // group-derived alleys keep their order at the front. The parallelism tolerance passed
            // above is 5 degrees expressed in radians, about 0.0873.
            if (req.TrackerRows != null && req.TrackerRows.Count > 0)
            {
                var trackerAlleys = AlleyDetector.DetectTrackerAlleys(req.TrackerRows, opts.MinAlleyWidthFt);
                var allAlleys = new List<Alley>(alleys.Count + trackerAlleys.Count);
                for (int i = 0; i < alleys.Count; i++) allAlleys.Add(alleys[i]);
                for (int i = 0; i < trackerAlleys.Count; i++) allAlleys.Add(trackerAlleys[i]);
                alleys = allAlleys;
            }

            // 2) Resolve/derive alignment line
            XY l2Centroid = ComputeL2Centroid(req.L2Inverters);
            // The L2 centroid is passed to the alignment resolver together with the caller's line,
            // the alleys and the groups, and the resolved line is also returned to the caller in
            // AlignmentLine.
            IReadOnlyList<XY> alignment = AlignmentDeriver.Resolve(req.AlignmentLine, alleys, groups, l2Centroid);

            // 3) Extract strings from panel assignments, or accept pre-built strings
            IReadOnlyList<StringSummary> strings;
            // Pre-built strings take precedence. When both sources are present, the panel groups
            // are used only for alleys, alignment and the flattened panel list, never for string
            // extraction.
            if (req.PreBuiltStrings != null && req.PreBuiltStrings.Count > 0)
            {
                strings = req.PreBuiltStrings;
            }
            else
            {
                strings = StringExtractor.Extract(groups);
            }
            // An empty string list is reported after alleys and alignment have been computed, so
            // this exit returns those values instead of empty lists.
            if (strings.Count == 0)
            {
                warnings.Add("CRITICAL: no strings found - panels have no L2/string assignments. Run Solve first.");
                result.Warnings = warnings;
                result.Combiners = new List<PlacedCombiner>();
                result.L1ToL2Assignments = new Dictionary<int, int>();
                result.DetectedAlleys = alleys;
                result.AlignmentLine = alignment;
                return result;
            }

            // Runs before partitioning because it writes RowAngleRad onto the StringSummary
            // objects in place and may pass them to row inference. With pre-built strings these
            // are the same objects held by the request, so the caller's data changes.
            ApplyTrackerRowAxisHint(strings, req.TrackerRows);

            // 4) Build L2-location lookup and partition strings into combiner groups
            var l2Lookup = BuildL2Lookup(req.L2Inverters);
            // Each returned group carries an L2Number, and that number is checked against this
            // same lookup in the loop below.
            var combinerGroups = StringPartitioner.Partition(strings, opts, l2Lookup);

            // 5) Position each combiner group (reject any whose parent L2 is not in the
            //    provided L2 list — signals a bug upstream in partitioning or a caller
            //    who forgot to include L2s; silent fallback would misplace the group).
            var placementSpace = PlacementSpace.Create(strings, req.TrackerRows, alleys, opts);
            // The flattened panel list is built once and shared by the initial positioning and by
            // every optimizer evaluation.
            List<PanelInputXY> allPanels = FlattenPanels(groups);

            List<WorkingCombinerPlacement> working = new List<WorkingCombinerPlacement>();
            for (int i = 0; i < combinerGroups.Count; i++)
            {
                CombinerGroup g = combinerGroups[i];
                XY parentL2Location;
                // A group whose L2 is missing is dropped with a warning and never reaches the
                // optimizer or receives an L1 number.
                if (!l2Lookup.TryGetValue(g.L2Number, out parentL2Location))
                {
                    warnings.Add($"CRITICAL combiner group: parent L2 #{g.L2Number} not found in request.L2Inverters. Skipping.");
                    continue;
                }
                CombinerPositioner.PositionResult pos = CombinerPositioner.Place(g, parentL2Location, placementSpace,
                                                                                 alignment, req.AccessRoadLines,
                                                                                 allPanels, opts);
                // OriginalL2Number and InitialTrunkLength freeze the state before optimization so
                // the rationale text can report what changed. ParentL2Number and Position are the
                // fields the optimizer rewrites.
                working.Add(new WorkingCombinerPlacement
                {
                    Group = g,
                    OriginalL2Number = g.L2Number,
                    ParentL2Number = g.L2Number,
                    Position = pos,
                    InitialTrunkLength = EffectiveTrunkLength(pos)
                });
            }

            // The optimizer edits the working list in place. After it returns, ParentL2Number,
            // Position and Group.L2Number may differ from the partitioner's choice, and the loop
            // below reads only the updated values.
            JointOptimizerSummary optSummary = OptimizeJointL2RowEndPlacements(
                working, req.L2Inverters, placementSpace, alignment, req.AccessRoadLines,
                allPanels, opts);
            // The summary warning is emitted only when the optimizer moved something or ran out of
            // time. MovesApplied counts placements, so one swap adds two moves.
            if (optSummary.MovesApplied > 0 || optSummary.BudgetHit)
            {
                warnings.Add("Joint L2/row-end optimizer moved " + optSummary.MovesApplied.ToString(CultureInfo.InvariantCulture) +
                    " combiner(s), including " + optSummary.L2Moved.ToString(CultureInfo.InvariantCulture) +
                    " L2 reassignment(s) and " + optSummary.SwapsApplied.ToString(CultureInfo.InvariantCulture) +
                    " swap(s). Routed trunk estimate " + optSummary.TrunkBeforeFt.ToString("F1", CultureInfo.InvariantCulture) +
                    " -> " + optSummary.TrunkAfterFt.ToString("F1", CultureInfo.InvariantCulture) +
                    " ft. Evaluated " + optSummary.PositionEvaluations.ToString(CultureInfo.InvariantCulture) +
                    " unique placement(s), reused " + optSummary.PositionCacheHits.ToString(CultureInfo.InvariantCulture) +
                    " cached placement(s), elapsed " + optSummary.ElapsedMs.ToString(CultureInfo.InvariantCulture) +
                    " ms" + (optSummary.BudgetHit ? " and stopped at the joint optimizer time budget." : "."));
            }

            List<PlacedCombiner> placed = new List<PlacedCombiner>();
            Dictionary<int, int> l1ToL2 = new Dictionary<int, int>();
            // L1 numbers are drawn only for combiners that pass the lookup, so skipped groups
            // leave no gaps. Numbering follows the working-list order, which is the partition
            // order with skipped groups removed.
            int nextL1 = 1;

            for (int i = 0; i < working.Count; i++)
            {
                WorkingCombinerPlacement wp = working[i];
                CombinerGroup g = wp.Group;
                XY parentL2Location;
                // The parent is looked up again because the optimizer may have reassigned it to a
                // different L2.
                if (!l2Lookup.TryGetValue(wp.ParentL2Number, out parentL2Location))
                {
                    warnings.Add($"CRITICAL combiner group: optimized parent L2 #{wp.ParentL2Number} not found in request.L2Inverters. Skipping.");
                    continue;
                }

                int l1Number = nextL1++;
                CombinerPositioner.PositionResult pos = wp.Position;

                // Voltage drop is checked at the final, possibly optimized, location using the
                // positioner's routed trunk length and longest home run. Its warnings are added to
                // the shared list.
                VdropValidator.Result vdrop = VdropValidator.Validate(
                    g, l1Number, pos.Location, parentL2Location, opts, req.WireGaugeProvider,
                    pos.MaxHomeRunLength, pos.TrunkRouteLength);
                if (vdrop.Warnings != null)
                    for (int w = 0; w < vdrop.Warnings.Count; w++) warnings.Add(vdrop.Warnings[w]);

                // Build list of string ids this combiner serves
                List<int> servedIds = new List<int>(g.Strings.Count);
                // String numbers are copied in the group's own order.
                for (int s = 0; s < g.Strings.Count; s++) servedIds.Add(g.Strings[s].StringNumber);

                placed.Add(new PlacedCombiner
                {
                    L1Number = l1Number,
                    ParentL2Number = wp.ParentL2Number,
                    Location = pos.Location,
                    ServedStringIds = servedIds,
                    InputCountUsed = g.Strings.Count,
                    InputCountSku = ChooseSku(g.Strings.Count, opts),
                    Snap = pos.Snap,
                    StringSideVdrop = vdrop.StringSide,
                    TrunkVdrop = vdrop.Trunk,
                    PlacementRationale = BuildOptimizedRationale(wp, pos)
                });

                // Keys are unique because each L1 number is used only once.
                l1ToL2[l1Number] = wp.ParentL2Number;
            }

            // MaxL1PerL2 check: combiners per L2 don't exceed cap
            if (opts.MaxL1PerL2 > 0)
            {
                // Counts come from the final placed list, so combiners moved by the optimizer
                // count toward their new L2. A cap of zero or less skips this check. Exceeding the
                // cap only adds a warning and removes nothing; for example, with MaxL1PerL2 = 4
                // and six combiners on L2 #3, one warning reports 6 against 4.
                var l2Counts = new Dictionary<int, int>();
                for (int i = 0; i < placed.Count; i++)
                {
                    int l2 = placed[i].ParentL2Number;
                    int cur; l2Counts.TryGetValue(l2, out cur);
                    l2Counts[l2] = cur + 1;
                }
                foreach (var kv in l2Counts)
                {
                    if (kv.Value > opts.MaxL1PerL2)
                        warnings.Add($"L2 #{kv.Key} has {kv.Value} combiners - exceeds MaxL1PerL2 = {opts.MaxL1PerL2}. Consider larger combiner SKU or splitting strings across more L2s.");
                }
            }

            result.Combiners = placed;
            result.L1ToL2Assignments = l1ToL2;
            result.DetectedAlleys = placementSpace.Alleys;
            result.AlignmentLine = alignment;
            result.Warnings = warnings;
            return result;
        }

        // --- Private helpers ---

        private static XY ComputeL2Centroid(IReadOnlyList<L2Snapshot> l2s)
        {
            // Takes the plain arithmetic mean of the insert points, and the caller ensures there
            // is at least one inverter. Example: points (0,0) and (100,50) give (50,25).
            double sx = 0, sy = 0;
            for (int i = 0; i < l2s.Count; i++) { sx += l2s[i].InsertPt.X; sy += l2s[i].InsertPt.Y; }
            return new XY(sx / l2s.Count, sy / l2s.Count);
        }

        private static Dictionary<int, XY> BuildL2Lookup(IReadOnlyList<L2Snapshot> l2s)
        {
            // The same lookup is built again inside the optimizer from the same inverter list.
            var d = new Dictionary<int, XY>();
            for (int i = 0; i < l2s.Count; i++) d[l2s[i].Number] = l2s[i].InsertPt;
            return d;
        }

        /// <summary>
        /// Sets every string's RowAngleRad to one dominant tracker-axis direction. When the string
        /// list can be modified, it then infers row membership using a typical chord width
        /// estimated from the tracker rows. It does nothing when there are no strings or no tracker
        /// rows.
        /// </summary>
        private static void ApplyTrackerRowAxisHint(IReadOnlyList<StringSummary> strings,
                                                    IReadOnlyList<TrackerRowInputXY> trackerRows)
        {
            if (strings == null || strings.Count == 0 || trackerRows == null || trackerRows.Count == 0)
                return;

            // Axes have no direction, so angles are averaged on the doubled angle. A row at 1° and
            // one at 179° double to 2° and 358°, whose cosines sum to about 2 and sines to about
            // 0, giving a mean of 0° instead of the naive 90°.
            double sumSin2 = 0, sumCos2 = 0;
            int count = 0;
            for (int i = 0; i < trackerRows.Count; i++)
            {
                var row = trackerRows[i];
                if (row == null) continue;
                double dx = row.AxisEnd.X - row.AxisStart.X;
                double dy = row.AxisEnd.Y - row.AxisStart.Y;
                // Rows whose start and end points coincide have no direction and are skipped.
                if (dx * dx + dy * dy < 1e-9) continue;
                double ang = NormalizeUndirectedAngle(Math.Atan2(dy, dx));
                sumCos2 += Math.Cos(2 * ang);
                sumSin2 += Math.Sin(2 * ang);
                count++;
            }
            // When the doubled-angle vectors cancel, there is no dominant axis and nothing is
            // written. For example, rows at 0° and 90° give a cosine sum of 1 + (−1) = 0 and a
            // sine sum of 0.
            if (count == 0 || (Math.Abs(sumSin2) < 1e-9 && Math.Abs(sumCos2) < 1e-9))
                return;

            // Halving the doubled mean gives an angle in (−π/2, π/2], and every string receives
            // the same value.
            double row0 = 0.5 * Math.Atan2(sumSin2, sumCos2);
            for (int i = 0; i < strings.Count; i++)
            {
                var s = strings[i];
                if (s != null) s.RowAngleRad = row0;
            }
            // Row inference needs a list it can modify. When the read-only list is not also an
            // IList, the angle is still set but rows are not inferred.
            IList<StringSummary> mutable = strings as IList<StringSummary>;
            if (mutable != null)
            {
                StringRowInference.InferRows(mutable,
                    TrackerRowClusterer.EstimateTypicalChordWidthFt(trackerRows));
            }
        }

        /// <summary>
        /// Folds an angle into [0, π) so that opposite directions of the same axis give one value.
        /// Example: −π/4 becomes 3π/4, and π becomes 0.
        /// </summary>
        private static double NormalizeUndirectedAngle(double angle)
        {
            const double pi = Math.PI;
            while (angle < 0) angle += pi;
            while (angle >= pi) angle -= pi;
            return angle;
        }

        /// <summary>
        /// Null groups and groups without panels are skipped. Panels keep group order, then their
        /// order within each group.
        /// </summary>
        private static List<PanelInputXY> FlattenPanels(IReadOnlyList<PanelGroupInputXY> groups)
        {
            var list = new List<PanelInputXY>();
            for (int gi = 0; gi < groups.Count; gi++)
            {
                PanelGroupInputXY g = groups[gi];
                if (g == null || g.Panels == null) continue;
                for (int j = 0; j < g.Panels.Count; j++) list.Add(g.Panels[j]);
            }
            return list;
        }

        /// <summary>
        /// Runs a greedy local search over combiner-to-L2 assignments. Each pass ranks combiners by
        /// objective and, in that order, commits each one's best reassignment or swap whose gain
        /// exceeds the minimum savings. It returns at once with fewer than two L2s, when the
        /// feature is disabled, or when MaxL1PerL2 is not positive, so a cap always applies while
        /// it runs.
        /// </summary>
        private static JointOptimizerSummary OptimizeJointL2RowEndPlacements(
            List<WorkingCombinerPlacement> placements,
            IReadOnlyList<L2Snapshot> l2s,
            PlacementSpace placementSpace,
            IReadOnlyList<XY> alignment,
            IReadOnlyList<IReadOnlyList<XY>> accessRoadLines,
            IReadOnlyList<PanelInputXY> allPanels,
            CombinerPlacementOptions options)
        {
            JointOptimizerSummary summary = new JointOptimizerSummary();
            if (placements == null || placements.Count == 0 || l2s == null || l2s.Count <= 1 ||
                options == null || !options.EnableJointL2RowEndOptimization || options.MaxL1PerL2 <= 0)
                return summary;

            // Non-positive option values fall back to defaults: 4 passes, 8 candidate L2s, 4 swap
            // partners per full L2, and a minimum gain of 0.001 ft.
            int maxPasses = PositiveOrDefault(options.JointL2RowEndMaxPasses, 4);
            int maxCandidateL2 = PositiveOrDefault(options.JointL2RowEndMaxCandidateL2, 8);
            int maxSwapPartners = PositiveOrDefault(options.JointL2RowEndMaxSwapPartnersPerL2, 4);
            double minSavingsFt = NonNegativeOrDefault(options.JointL2RowEndMinSavingsFt, 0.001);
            // A budget of zero, or a negative value clamped to zero, means no time limit, since
            // every budget check requires budgetMs > 0.
            int budgetMs = options.JointL2RowEndMaxMilliseconds;
            if (budgetMs < 0) budgetMs = 0;

            // counts and mountUse are the bookkeeping that CommitJointMove updates on every
            // applied move, and FindBestJointMove reads them for its cap and mount checks.
            Dictionary<int, XY> l2Lookup = BuildL2Lookup(l2s);
            Dictionary<int, int> counts = CountPlacementsByL2(placements, l2s);
            Dictionary<string, int> mountUse = CountMounts(placements);
            // Each key pairs a placement object with an L2 number. WorkingCombinerPlacement does
            // not override equality, so two placements never share entries. The cache starts with
            // each placement's current position under its current parent, and no entry is removed
            // during the run.
            Dictionary<Tuple<WorkingCombinerPlacement, int>, CombinerPositioner.PositionResult> positionCache =
                new Dictionary<Tuple<WorkingCombinerPlacement, int>, CombinerPositioner.PositionResult>(
                    placements.Count * Math.Min(l2s.Count, maxCandidateL2));
            for (int i = 0; i < placements.Count; i++)
                positionCache[Tuple.Create(placements[i], placements[i].ParentL2Number)] = placements[i].Position;

            // Total trunk length before any move, reported later in the summary warning.
            summary.TrunkBeforeFt = TotalTrunk(placements);
            Stopwatch timer = Stopwatch.StartNew();
            for (int pass = 0; pass < maxPasses; pass++)
            {
                // The median and the ranking stay fixed for the whole pass even though positions
                // change inside it. Each visit recomputes the combiner's current objective from
                // its live position instead.
                double median = MedianTrunk(placements);
                // Example: with a median trunk of 200 ft and the default ratio of 4.0, combiners
                // with trunks of 800 ft or less are skipped, on the first pass only.
                double noOptimizeUnder = median * PositiveDoubleOrDefault(options.JointL2RowEndTailRatio, 4.0);
                List<RankedPlacement> ranked = RankPlacements(placements, median, options);
                int movesThisPass = 0;

                for (int ri = 0; ri < ranked.Count; ri++)
                {
                    // The budget is checked before each combiner, so a pass can stop partway
                    // through, and combiners already committed stay moved.
                    if (budgetMs > 0 && timer.ElapsedMilliseconds >= budgetMs)
                    {
                        summary.BudgetHit = true;
                        break;
                    }

                    WorkingCombinerPlacement current = ranked[ri].Placement;
                    double currentObjective = JointObjective(current.Position, median, options);
                    // Only pass 0 skips the short trunks; later passes revisit every combiner.
                    if (pass == 0 && EffectiveTrunkLength(current.Position) <= noOptimizeUnder)
                        continue;

                    JointMove best = FindBestJointMove(
                        current, currentObjective, placements, ranked, l2s, l2Lookup, counts, mountUse,
                        median, placementSpace, alignment, accessRoadLines, allPanels, options,
                        positionCache, summary, timer, budgetMs, maxCandidateL2, maxSwapPartners);

                    // Gains no greater than minSavingsFt are ignored, so moves with negligible
                    // improvement are not committed.
                    if (best != null && best.Gain > minSavingsFt)
                    {
                        CommitJointMove(best, counts, mountUse, summary);
                        movesThisPass++;
                    }
                }

                // A pass 0 without moves does not end the search, because pass 1 is the first pass
                // that also considers the short-trunk combiners skipped in pass 0. After that, a
                // pass without moves ends it.
                if (summary.BudgetHit || (movesThisPass == 0 && pass > 0))
                    break;
            }

            // ElapsedMs covers all passes. TrunkAfterFt uses the same effective-length rule as
            // TrunkBeforeFt, so the two can be compared directly.
            summary.ElapsedMs = timer.ElapsedMilliseconds;
            summary.TrunkAfterFt = TotalTrunk(placements);
            return summary;
        }

        /// <summary>
        /// Returns the highest-gain move for one combiner, or null. For each candidate L2 it
        /// computes where the combiner would sit. If that L2 is the current parent or still below
        /// the cap, a plain move is considered. Otherwise, up to maxSwapPartners combiners on the
        /// full L2 are tried in rank order as partners sent to the current combiner's L2.
        /// </summary>
        private static JointMove FindBestJointMove(
            WorkingCombinerPlacement current,
            double currentObjective,
            List<WorkingCombinerPlacement> placements,
            List<RankedPlacement> ranked,
            IReadOnlyList<L2Snapshot> l2s,
            Dictionary<int, XY> l2Lookup,
            Dictionary<int, int> counts,
            Dictionary<string, int> mountUse,
            double median,
            PlacementSpace placementSpace,
            IReadOnlyList<XY> alignment,
            IReadOnlyList<IReadOnlyList<XY>> accessRoadLines,
            IReadOnlyList<PanelInputXY> allPanels,
            CombinerPlacementOptions options,
            Dictionary<Tuple<WorkingCombinerPlacement, int>, CombinerPositioner.PositionResult> positionCache,
            JointOptimizerSummary summary,
            Stopwatch stopwatch,
            int budgetMs,
            int maxCandidateL2,
            int maxSwapPartners)
        {
            JointMove best = null;
            List<L2Snapshot> candidates = CandidateL2s(current, l2s, maxCandidateL2);
            int cap = options.MaxL1PerL2;

            for (int ci = 0; ci < candidates.Count; ci++)
            {
                if (budgetMs > 0 && stopwatch != null && stopwatch.ElapsedMilliseconds >= budgetMs)
                {
                    if (summary != null) summary.BudgetHit = true;
                    break;
                }

                L2Snapshot newL2 = candidates[ci];
                XY newL2Loc;
                if (!l2Lookup.TryGetValue(newL2.Number, out newL2Loc))
                    continue;

                CombinerPositioner.PositionResult newPos = EvaluatePlacementForL2(
                    current, newL2.Number, newL2Loc, placementSpace, alignment, accessRoadLines,
                    allPanels, options, positionCache, summary);
                // The candidate position's mount key is what the mount checks below compare.
                string newKey = MountKey(newPos);

                // The optimizer runs only with a positive cap, so this branch is taken for the
                // current parent or for an L2 with spare room. A full L2 falls through to the swap
                // search.
                if (newL2.Number == current.ParentL2Number || cap <= 0 || CountForL2(counts, newL2.Number) < cap)
                {
                    // The current combiner's own mount is released for this check, so it may keep
                    // or take a mount that only it uses.
                    if (!MountAvailable(mountUse, current, null, newKey))
                        continue;
                    double newObjective = JointObjective(newPos, median, options);
                    // Gain is the drop in objective, and only a strictly positive gain can replace
                    // best. Example: a current objective of 1310 and a candidate of 900 give a
                    // gain of 410.
                    double gain = currentObjective - newObjective;
                    if (gain > 0 && (best == null || gain > best.Gain))
                    {
                        best = new JointMove
                        {
                            A = current,
                            NewL2A = newL2.Number,
                            NewPositionA = newPos,
                            Gain = gain
                        };
                    }
                    // A candidate that allows a plain move never also tries swaps.
                    continue;
                }

                int partnerChecks = 0;
                // Partners are tried in rank order, worst objective first. Only combiners whose
                // live parent equals the candidate L2 count toward the limit.
                for (int ri = 0; ri < ranked.Count && partnerChecks < maxSwapPartners; ri++)
                {
                    if (budgetMs > 0 && stopwatch != null && stopwatch.ElapsedMilliseconds >= budgetMs)
                    {
                        if (summary != null) summary.BudgetHit = true;
                        break;
                    }

                    WorkingCombinerPlacement partner = ranked[ri].Placement;
                    if (ReferenceEquals(partner, current) || partner.ParentL2Number != newL2.Number)
                        continue;

                    partnerChecks++;
                    XY oldL2Loc;
                    // The old L2's location is needed to position the partner where the current
                    // combiner came from.
                    if (!l2Lookup.TryGetValue(current.ParentL2Number, out oldL2Loc))
                        continue;

                    CombinerPositioner.PositionResult partnerPos = EvaluatePlacementForL2(
                        partner, current.ParentL2Number, oldL2Loc, placementSpace, alignment,
                        accessRoadLines, allPanels, options, positionCache, summary);
                    string partnerKey = MountKey(partnerPos);
                    // A swap that would put both combiners on the same mount position is rejected.
                    if (StringEqualsOrdinal(newKey, partnerKey))
                        continue;

                    // Both target mounts must be free once the two swapping combiners have left
                    // their own mounts.
                    if (!MountAvailable(mountUse, current, partner, newKey))
                        continue;
                    if (!MountAvailable(mountUse, current, partner, partnerKey))
                        continue;

                    double partnerCurrentObjective = JointObjective(partner.Position, median, options);
                    // Swap gain compares the summed objectives before and after the swap. Example:
                    // 1310 and 400 before, 700 and 600 after, give 1710 − 1300 = 410.
                    double swapGain = currentObjective + partnerCurrentObjective
                                      - JointObjective(newPos, median, options)
                                      - JointObjective(partnerPos, median, options);
                    // Written as a negated comparison so that a NaN gain is rejected as well.
                    if (!(swapGain > 0))
                        continue;

                    if (best == null || swapGain > best.Gain)
                    {
                        best = new JointMove
                        {
                            A = current,
                            B = partner,
                            NewL2A = newL2.Number,
                            NewL2B = current.ParentL2Number,
                            NewPositionA = newPos,
                            NewPositionB = partnerPos,
                            Gain = swapGain
                        };
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Applies a chosen move and keeps the bookkeeping in sync. Mounts are released before
        /// ApplyPlacement and reserved after it, because MountKey reads the placement's current
        /// Position, and the reverse order would adjust the wrong keys.
        /// </summary>
        private static void CommitJointMove(JointMove move,
                                            Dictionary<int, int> counts,
                                            Dictionary<string, int> mountUse,
                                            JointOptimizerSummary summary)
        {
            if (move == null || move.A == null) return;

            // A swap leaves the per-L2 counts unchanged, since each of the two L2s loses one
            // combiner and gains one.
            if (move.IsSwap)
            {
                ReleaseMount(mountUse, move.A);
                ReleaseMount(mountUse, move.B);
                ApplyPlacement(move.A, move.NewL2A, move.NewPositionA, summary);
                ApplyPlacement(move.B, move.NewL2B, move.NewPositionB, summary);
                ReserveMount(mountUse, move.A);
                ReserveMount(mountUse, move.B);
                summary.SwapsApplied++;
                return;
            }

            ReleaseMount(mountUse, move.A);
            int oldL2 = move.A.ParentL2Number;
            ApplyPlacement(move.A, move.NewL2A, move.NewPositionA, summary);
            ReserveMount(mountUse, move.A);
            // Counts change only when the combiner actually switched L2, not when it was
            // repositioned under the same one.
            if (oldL2 != move.NewL2A)
            {
                counts[oldL2] = CountForL2(counts, oldL2) - 1;
                counts[move.NewL2A] = CountForL2(counts, move.NewL2A) + 1;
            }
        }

        /// <summary>
        /// Updates both ParentL2Number and Group.L2Number so the group passed to the voltage-drop
        /// check matches the new assignment. JointMovedPosition is set when the mount key changes,
        /// that is, when the kind, extent key or location rounded to 0.1 ft differs.
        /// </summary>
        private static void ApplyPlacement(WorkingCombinerPlacement placement,
                                           int newL2,
                                           CombinerPositioner.PositionResult newPosition,
                                           JointOptimizerSummary summary)
        {
            int oldL2 = placement.ParentL2Number;
            string oldKey = MountKey(placement.Position);
            string newKey = MountKey(newPosition);
            placement.ParentL2Number = newL2;
            placement.Group.L2Number = newL2;
            placement.Position = newPosition;
            if (oldL2 != newL2)
            {
                placement.JointMovedL2 = true;
                summary.L2Moved++;
            }
            if (!StringEqualsOrdinal(oldKey, newKey))
                placement.JointMovedPosition = true;
            // Counted once per placement, so a swap adds two.
            summary.MovesApplied++;
        }

        /// <summary>
        /// Positions a combiner as if it belonged to the given L2, memoized per placement and L2
        /// number. Group.L2Number is set to the candidate only for the call to Place and is
        /// restored in the finally block even if Place throws, so the caller sees the group
        /// unchanged.
        /// </summary>
        private static CombinerPositioner.PositionResult EvaluatePlacementForL2(
            WorkingCombinerPlacement placement,
            int l2Number,
            XY l2Location,
            PlacementSpace placementSpace,
            IReadOnlyList<XY> alignment,
            IReadOnlyList<IReadOnlyList<XY>> accessRoadLines,
            IReadOnlyList<PanelInputXY> allPanels,
            CombinerPlacementOptions options,
            Dictionary<Tuple<WorkingCombinerPlacement, int>, CombinerPositioner.PositionResult> positionCache,
            JointOptimizerSummary summary)
        {
            Tuple<WorkingCombinerPlacement, int> key = Tuple.Create(placement, l2Number);
            CombinerPositioner.PositionResult cached;
            if (positionCache != null && positionCache.TryGetValue(key, out cached))
            {
                // A cache hit returns the stored position object itself. Hits and fresh
                // evaluations are both tallied for the summary warning.
                if (summary != null) summary.PositionCacheHits++;
                return cached;
            }

            int oldL2 = placement.Group.L2Number;
            placement.Group.L2Number = l2Number;
            try
            {
                if (summary != null) summary.PositionEvaluations++;
                CombinerPositioner.PositionResult computed = CombinerPositioner.Place(
                    placement.Group, l2Location, placementSpace, alignment, accessRoadLines,
                    allPanels, options);
                if (positionCache != null) positionCache[key] = computed;
                return computed;
            }
            finally
            {
                placement.Group.L2Number = oldL2;
            }
        }

        /// <summary>
        /// Returns the maxCandidateL2 inverters nearest the combiner's current location, plus the
        /// current parent if it fell outside that set, so the list can hold maxCandidateL2 + 1
        /// entries. Example: with a limit of 8 and the parent tenth nearest, nine candidates come
        /// back with the parent last.
        /// </summary>
        private static List<L2Snapshot> CandidateL2s(WorkingCombinerPlacement placement,
                                                     IReadOnlyList<L2Snapshot> l2s,
                                                     int maxCandidateL2)
        {
            List<L2Snapshot> nearest = new List<L2Snapshot>(l2s);
            XY origin = placement.Position.Location;
            // List.Sort is not stable, so inverters at equal distance can come out in either
            // order.
            nearest.Sort((a, b) => origin.DistanceTo(a.InsertPt).CompareTo(origin.DistanceTo(b.InsertPt)));

            List<L2Snapshot> result = new List<L2Snapshot>();
            bool hasParent = false;
            for (int i = 0; i < nearest.Count && result.Count < maxCandidateL2; i++)
            {
                if (nearest[i].Number == placement.ParentL2Number) hasParent = true;
                result.Add(nearest[i]);
            }
            if (!hasParent)
            {
                for (int i = 0; i < l2s.Count; i++)
                {
                    if (l2s[i].Number == placement.ParentL2Number)
                    {
                        result.Add(l2s[i]);
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sorts by descending objective, then descending trunk, then ascending original index, so
        /// the order is fully determined even though List.Sort is not stable.
        /// </summary>
        private static List<RankedPlacement> RankPlacements(List<WorkingCombinerPlacement> placements,
                                                             double median,
                                                             CombinerPlacementOptions options)
        {
            List<RankedPlacement> ranked = new List<RankedPlacement>(placements.Count);
            for (int i = 0; i < placements.Count; i++)
            {
                double d = JointObjective(placements[i].Position, median, options);
                ranked.Add(new RankedPlacement
                {
                    Placement = placements[i],
                    Objective = d,
                    Trunk = EffectiveTrunkLength(placements[i].Position),
                    Index = i
                });
            }
            ranked.Sort((a, b) =>
            {
                int c = b.Objective.CompareTo(a.Objective);
                if (c != 0) return c;
                c = b.Trunk.CompareTo(a.Trunk);
                if (c != 0) return c;
                return a.Index.CompareTo(b.Index);
            });
            return ranked;
        }

        /// <summary>
        /// Every known L2 starts at zero so the cap check also sees empty inverters. A placement
        /// whose parent is not in the list still gets a count entry.
        /// </summary>
        private static Dictionary<int, int> CountPlacementsByL2(List<WorkingCombinerPlacement> placements,
                                                                IReadOnlyList<L2Snapshot> l2s)
        {
            Dictionary<int, int> counts = new Dictionary<int, int>();
            for (int i = 0; i < l2s.Count; i++)
                counts[l2s[i].Number] = 0;
            for (int i = 0; i < placements.Count; i++)
            {
                int l2 = placements[i].ParentL2Number;
                counts[l2] = CountForL2(counts, l2) + 1;
            }
            return counts;
        }

        /// <summary>
        /// Counts how many placements sit on each mount key.
        /// </summary>
        private static Dictionary<string, int> CountMounts(List<WorkingCombinerPlacement> placements)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            for (int i = 0; i < placements.Count; i++)
            {
                string key = MountKey(placements[i].Position);
                if (key.Length == 0) continue;
                int cur;
                counts.TryGetValue(key, out cur);
                counts[key] = cur + 1;
            }
            return counts;
        }

        /// <summary>
        /// A target mount is available when nobody still uses it after subtracting the placements
        /// being moved off it. Example: a key held only by releasedA gives 1 − 1 = 0, so it is
        /// available; a key held by another combiner stays at 1, so it is not.
        /// </summary>
        private static bool MountAvailable(Dictionary<string, int> mountUse,
                                           WorkingCombinerPlacement releasedA,
                                           WorkingCombinerPlacement releasedB,
                                           string targetKey)
        {
            if (targetKey.Length == 0) return true;
            int count;
            mountUse.TryGetValue(targetKey, out count);
            if (releasedA != null && StringEqualsOrdinal(MountKey(releasedA.Position), targetKey)) count--;
            if (releasedB != null && StringEqualsOrdinal(MountKey(releasedB.Position), targetKey)) count--;
            return count <= 0;
        }

        /// <summary>
        /// Removes the key when its last user leaves, so the dictionary holds only occupied mounts.
        /// A key that is not present is ignored.
        /// </summary>
        private static void ReleaseMount(Dictionary<string, int> mountUse, WorkingCombinerPlacement placement)
        {
            string key = MountKey(placement.Position);
            if (key.Length == 0) return;
            int count;
            if (!mountUse.TryGetValue(key, out count)) return;
            if (count <= 1) mountUse.Remove(key);
            else mountUse[key] = count - 1;
        }

        private static void ReserveMount(Dictionary<string, int> mountUse, WorkingCombinerPlacement placement)
        {
            string key = MountKey(placement.Position);
            if (key.Length == 0) return;
            int count;
            mountUse.TryGetValue(key, out count);
            mountUse[key] = count + 1;
        }

        /// <summary>
        /// Two positions count as the same mount when extent kind, extent key and location rounded
        /// to 0.1 ft all match. Example: X values of 120.04 and 120.01 both become "120", so they
        /// collide.
        /// </summary>
        private static string MountKey(CombinerPositioner.PositionResult position)
        {
            return (position.PlacementExtentKind ?? string.Empty) + "|" +
                   (position.PlacementExtentKey ?? string.Empty) + "|" +
                   Math.Round(position.Location.X, 1).ToString(CultureInfo.InvariantCulture) + "|" +
                   Math.Round(position.Location.Y, 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The objective is trunk + tailPenalty × max(0, trunk − median × tailRatio) + wireWeight ×
        /// the sum of home runs. With the defaults 4.0, 1.5 and 0.02, a 200 ft median, a 1000 ft
        /// trunk and 500 ft of home runs, overflow is 200 and the objective is 1000 + 300 + 10 =
        /// 1310.
        /// </summary>
        private static double JointObjective(CombinerPositioner.PositionResult position,
                                             double median,
                                             CombinerPlacementOptions options)
        {
            double trunk = EffectiveTrunkLength(position);
            double tailRatio = PositiveDoubleOrDefault(options.JointL2RowEndTailRatio, 4.0);
            double tailPenalty = NonNegativeOrDefault(options.JointL2RowEndTailPenalty, 1.5);
            double wireWeight = NonNegativeOrDefault(options.JointL2RowEndWireWeight, 0.02);
            double overflow = trunk - median * tailRatio;
            if (overflow < 0) overflow = 0;
            return trunk + tailPenalty * overflow + wireWeight * position.SumHomeRunLength;
        }

        /// <summary>
        /// For an even count this picks the lower of the two middle values. Example: trunks 100,
        /// 200, 300 and 400 give index 1, which is 200. An empty list returns 0.
        /// </summary>
        private static double MedianTrunk(List<WorkingCombinerPlacement> placements)
        {
            if (placements == null || placements.Count == 0) return 0;
            List<double> values = new List<double>(placements.Count);
            for (int i = 0; i < placements.Count; i++)
                values.Add(EffectiveTrunkLength(placements[i].Position));
            values.Sort();
            return values[(values.Count - 1) / 2];
        }

        /// <summary>
        /// Sums the effective trunk lengths; a null list gives 0.
        /// </summary>
        private static double TotalTrunk(List<WorkingCombinerPlacement> placements)
        {
            double total = 0;
            if (placements == null) return total;
            for (int i = 0; i < placements.Count; i++)
                total += EffectiveTrunkLength(placements[i].Position);
            return total;
        }

        /// <summary>
        /// Uses the routed trunk length when it is positive, otherwise the straight-line length.
        /// </summary>
        private static double EffectiveTrunkLength(CombinerPositioner.PositionResult position)
        {
            return position.TrunkRouteLength > 0 ? position.TrunkRouteLength : position.StraightTrunkLength;
        }

        /// <summary>
        /// A missing entry or a null dictionary counts as zero.
        /// </summary>
        private static int CountForL2(Dictionary<int, int> counts, int l2)
        {
            int value;
            return counts != null && counts.TryGetValue(l2, out value) ? value : 0;
        }

        private static int PositiveOrDefault(int value, int fallback)
        {
            return value > 0 ? value : fallback;
        }

        /// <summary>
        /// NaN, infinity and non-positive values all take the fallback. NonNegativeOrDefault below
        /// accepts zero as well, so a zero tail penalty or wire weight turns that term off.
        /// </summary>
        private static double PositiveDoubleOrDefault(double value, double fallback)
        {
            return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value) ? value : fallback;
        }

        private static double NonNegativeOrDefault(double value, double fallback)
        {
            return value >= 0 && !double.IsNaN(value) && !double.IsInfinity(value) ? value : fallback;
        }

        /// <summary>
        /// Null and empty strings compare equal.
        /// </summary>
        private static bool StringEqualsOrdinal(string a, string b)
        {
            return string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Leaves the positioner's rationale unchanged unless the optimizer moved this combiner.
        /// Otherwise it appends text such as "reassigned from L2 2 to L2 5 and repicked row-end
        /// mount; initial trunk 840.0 ft, final trunk 410.0 ft."
        /// </summary>
        private static string BuildOptimizedRationale(WorkingCombinerPlacement placement,
                                                      CombinerPositioner.PositionResult position)
        {
            string rationale = position.Rationale ?? string.Empty;
            if (placement == null || (!placement.JointMovedL2 && !placement.JointMovedPosition))
                return rationale;
            return rationale + " Joint L2/row-end optimizer" +
                (placement.JointMovedL2
                    ? " reassigned from L2 " + placement.OriginalL2Number.ToString(CultureInfo.InvariantCulture) +
                      " to L2 " + placement.ParentL2Number.ToString(CultureInfo.InvariantCulture) +
                      (placement.JointMovedPosition ? " and repicked row-end mount" : string.Empty)
                    : " repicked row-end mount") +
                "; initial trunk " + placement.InitialTrunkLength.ToString("F1", CultureInfo.InvariantCulture) +
                " ft, final trunk " + EffectiveTrunkLength(position).ToString("F1", CultureInfo.InvariantCulture) + " ft.";
        }

        /// <summary>Pick the smallest SKU from the catalog that covers actualInputs and is &lt;= MaxInputs.</summary>
        public static int ChooseSku(int actualInputs, CombinerPlacementOptions options)
        {
            // Returns the first catalog entry, in catalog order, that fits both bounds; this is
            // the smallest only if the catalog is ascending. When no entry fits, it returns
            // MaxInputs, even if that is below actualInputs.
            int[] catalog = CombinerBoxAutoResizer.DefaultCatalog;
            for (int i = 0; i < catalog.Length; i++)
            {
                int inp = catalog[i];
                if (inp >= actualInputs && inp <= options.MaxInputs) return inp;
            }
            return options.MaxInputs;
        }

        /// <summary>
        /// Mutable per-group state shared by the initial positioning, the optimizer and the final
        /// loop that builds the output.
        /// </summary>
        private sealed class WorkingCombinerPlacement
        {
            public CombinerGroup Group;
            /// <summary>
            /// Never changed after creation; used only in the rationale text.
            /// </summary>
            public int OriginalL2Number;
            public int ParentL2Number;
            public CombinerPositioner.PositionResult Position;
            public double InitialTrunkLength;
            /// <summary>
            /// Set by ApplyPlacement and never cleared, so any move during the run is reported in
            /// the rationale.
            /// </summary>
            public bool JointMovedL2;
            public bool JointMovedPosition;
        }

        /// <summary>
        /// Counters filled in by the optimizer and read once to build the warning message.
        /// </summary>
        private sealed class JointOptimizerSummary
        {
            public int MovesApplied;
            public int L2Moved;
            public int SwapsApplied;
            public double TrunkBeforeFt;
            public double TrunkAfterFt;
            public int PositionEvaluations;
            /// <summary>
            /// PositionEvaluations counts fresh positioner calls, and PositionCacheHits counts
            /// reused stored results.
            /// </summary>
            public int PositionCacheHits;
            public bool BudgetHit;
            public long ElapsedMs;
        }

        /// <summary>
        /// A candidate move. When B is null, A alone is reassigned; otherwise A and B swap L2s.
        /// </summary>
        private sealed class JointMove
        {
            public WorkingCombinerPlacement A;
            public WorkingCombinerPlacement B;
            public int NewL2A;
            public int NewL2B;
            public CombinerPositioner.PositionResult NewPositionA;
            public CombinerPositioner.PositionResult NewPositionB;
            /// <summary>
            /// Measured in objective units: trunk feet plus the weighted tail and home-run terms.
            /// </summary>
            public double Gain;

            public bool IsSwap { get { return B != null; } }
        }

        /// <summary>
        /// Holds a placement's objective and trunk as they were when ranked, with Index as the
        /// final tie-breaker.
        /// </summary>
        private sealed class RankedPlacement
        {
            public WorkingCombinerPlacement Placement;
            public double Objective;
            public double Trunk;
            public int Index;
        }
    }
}
