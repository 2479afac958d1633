using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    /// <summary>
    /// Solves per-group panel targets given the current electrical structure by
    /// partitioning strings into islands (or falling back to independent
    /// per-group targets when no islands are defined).
    ///
    /// Within an island, panels drained from under-filled strings are moved to
    /// receivers so the island's panel total is conserved; every non-zero
    /// target is snapped to a feasible count for the panels-per-string value.
    /// </summary>
    public static class IslandAwareSolver
    {
        // ── IslandConfig persistence ─────────────────────────────────────────
        // Definition of which strings are grouped together and which
        // strings are allowed to absorb deficits.
        public sealed class IslandConfig
        {
            public List<IslandDef> Islands { get; set; } = new List<IslandDef>();
            // Strings that may absorb the panels drained from other members
            // of their island.
            public HashSet<string> Receivers { get; set; } = new HashSet<string>();
            // Optional explicit per-string targets. A missing key means
            // "let the solver pick". Overrides win.
            public Dictionary<string, int> TargetOverrides { get; set; } = new Dictionary<string, int>();

            public static IslandConfig FromJson(JObject json)
            {
                var result = new IslandConfig();
                var islandArr = json["islands"] as JArray;
                if (islandArr != null)
                {
                    foreach (var islandToken in islandArr.Children<JObject>())
                    {
                        result.Islands.Add(new IslandDef
                        {
                            Id = islandToken["id"]?.Value<int>() ?? 0,
                            Name = islandToken["name"]?.Value<string>() ?? "",
                            Members = ((JArray)(islandToken["members"] ?? new JArray()))
                                .Select(x => x.Value<string>()).ToList(),
                            Secondary = ((JArray)(islandToken["secondary"] ?? new JArray()))
                                .Select(x => x.Value<string>()).ToList(),
                        });
                    }
                }
                var rec = json["receivers"] as JArray;
                if (rec != null)
                    result.Receivers = new HashSet<string>(rec.Select(x => x.Value<string>()));
                var ovr = json["targetOverrides"] as JObject;
                if (ovr != null)
                {
                    foreach (var kv in ovr)
                    {
                        // Explicit JSON nulls are skipped, so the solver picks that string's
                        // target.
                        if (kv.Value != null && kv.Value.Type != JTokenType.Null)
                            result.TargetOverrides[kv.Key] = kv.Value.Value<int>();
                    }
                }
                return result;
            }
        }

        public sealed class IslandDef
        {
            public int Id;
            public string Name;
            public List<string> Members = new List<string>();
            public List<string> Secondary = new List<string>();
        }

        // ── Solution output ─────────────────────────────────────────────────
        public sealed class Result
        {
            public bool Feasible;
            public Dictionary<string, int> GroupTargets = new Dictionary<string, int>();
            public List<string> Diagnostics = new List<string>();
        }

        // ── Public entry point ───────────────────────────────────────────────
        // Wall-proximity solve. Each group starts at an override, at 0 (when
        // more than two panels short of a full string) or at the largest
        // feasible count not above its current count. Island donors then push
        // their excess to non-donor members, nearest first, and after that to
        // any non-donor group within the distance cutoff.
        public static Result SolveProximity(
            List<AutoFillSimulator.SimGroup> groups,
            int panelsPerString,
            IslandConfig config)
        {
            var result = new Result { Feasible = true };

            // With no islands, each group snaps independently. This path adds no diagnostic and
            // does not check conservation.
            if (config == null || config.Islands == null || config.Islands.Count == 0)
            {
                foreach (var g in groups)
                    result.GroupTargets[g.Handle] = PanelGroupTradeCalculator.FindNearestFeasible(panelsPerString, g.CurrentCount);
                return result;
            }

            int T = panelsPerString;
            // ToDictionary throws on duplicate group names, so names must be unique across the
            // whole layout.
            var byName = groups.ToDictionary(g => g.Name);
            var targets = new Dictionary<string, int>();
            foreach (var g in groups)
            {
                int ov;
                if (config.TargetOverrides.TryGetValue(g.Name, out ov))
                    targets[g.Name] = ov;
                else if (g.CurrentCount < T - 2)
                    targets[g.Name] = 0;
                else
                    targets[g.Name] = FindFeasibleAtOrBelow(g.CurrentCount, T);
            }

            foreach (var isl in config.Islands)
            {
                var members = isl.Members.Where(byName.ContainsKey).Select(m => byName[m]).ToList();
                if (members.Count == 0) continue;

                var donors = new List<(string Name, int Excess)>();
                foreach (var m in members)
                {
                    // Overrides above the current count give a negative excess, so those groups
                    // never act as donors.
                    int excess = m.CurrentCount - targets[m.Name];
                    if (excess > 0) donors.Add((m.Name, excess));
                }
                double crossIslandCutoff = MedianPairwiseDist(members) * 2.0;
                // Donors are served smallest excess first, so small donors claim the nearest
                // capacity before large ones do.
                donors.Sort((a, b) => a.Excess.CompareTo(b.Excess));
                foreach (var donor in donors)
                {
                    var supplier = byName[donor.Name];
                    int remaining = donor.Excess;
                    var candidates = members
                        .Where(r => r.Name != donor.Name)
                        .OrderBy(r => Dist(supplier, r))
                        .ToList();
                    // A donor never receives panels from another donor. This keeps a drained or
                    // trimmed string from being refilled in the same pass.
                    var donorNames = new HashSet<string>(donors.Select(s=>s.Name));
                    foreach (var rec in candidates)
                    {
                        if (remaining <= 0) break;
                        if (donorNames.Contains(rec.Name) && rec.Name != donor.Name)
                            continue;
                        // A receiver is only topped up to its current band's upper bound. Whatever
                        // does not fit spills to the next-nearest candidate.
                        int recentDrop = targets[rec.Name];
                        int nextUp = FindNextFeasibleBandUpperBound(recentDrop, T);
                        int take = Math.Max(0, nextUp - recentDrop);
                        if (take > 0)
                        {
                            int use = Math.Min(remaining, take);
                            targets[rec.Name] = recentDrop + use;
                            remaining -= use;
                        }
                    }
                    if (remaining > 0)
                    {
                        var recipients = groups
                            .Where(g => g.Name != donor.Name && !donorNames.Contains(g.Name))
                            .Select(g => new { g, d = Dist(supplier, g) })
                            .Where(x => x.d <= crossIslandCutoff * 2.0)
                            .OrderBy(x => x.d)
                            .ToList();
                        foreach (var entry in recipients)
                        {
                            if (remaining <= 0) break;
                            int recentDrop = targets[entry.g.Name];
                            int nextUp = FindNextFeasibleBandUpperBound(recentDrop, T);
                            int take = Math.Max(0, nextUp - recentDrop);
                            if (take > 0)
                            {
                                int use = Math.Min(remaining, take);
                                targets[entry.g.Name] = recentDrop + use;
                                remaining -= use;
                            }
                        }
                        if (remaining > 0)
                            result.Diagnostics.Add(donor.Name + ": " + remaining + " panels could not be placed (no capable receiver within range).");
                    }
                }
            }

            // Sanity: ensure every group has a feasible integer target at the
            // effective pitch; snap non-feasible counts to the nearest
            // feasible target.
            foreach (var g in groups)
            {
                // Zero is exempt from snapping. Snapping can change the total, which the
                // conservation check below reports.
                int c = targets[g.Name];
                if (c != 0 && !PanelGroupTradeCalculator.IsFeasibleCount(T, c))
                    targets[g.Name] = PanelGroupTradeCalculator.FindNearestFeasible(T, c);
            }

            // Materialize: every group gets a target, falling back to its
            // current count.
            foreach (var g in groups)
            {
                int t;
                result.GroupTargets[g.Handle] = targets.TryGetValue(g.Name, out t) ? t : g.CurrentCount;
            }

            // Groups are summed by Handle, while targets above are keyed by Name. The fallback in
            // the materialize loop above covers any handle that has no target.
            int beforeProx = groups.Sum(g => g.CurrentCount);
            int afterProx = groups.Sum(g => result.GroupTargets.TryGetValue(g.Handle, out int t) ? t : g.CurrentCount);
            // In this solve, drift is only reported as a diagnostic. Feasible stays true.
            if (beforeProx != afterProx)
                result.Diagnostics.Add("Proximity solve conservation drift: pre=" + beforeProx + ", post=" + afterProx + " (Δ=" + (afterProx - beforeProx) + ").");
            return result;
        }

        // Geometric distance between two strings, measured between centroids.
        private static double Dist(AutoFillSimulator.SimGroup a, AutoFillSimulator.SimGroup b)
        {
            double dx = a.CentroidX - b.CentroidX;
            double dy = a.CentroidY - b.CentroidY;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // Median pairwise centroid distance among an island's members. Used
        // to set the distance cutoff for receivers outside the island.
        private static double MedianPairwiseDist(List<AutoFillSimulator.SimGroup> members)
        {
            // This gives a cross-island cutoff of 2000, so a lone member can still reach fairly
            // distant groups.
            if (members.Count < 2) return 1000.0; // sentinel for single-member islands.
            var dists = new List<double>();
            for (int i = 0; i < members.Count; i++)
                for (int j = i + 1; j < members.Count; j++)
                    dists.Add(Dist(members[i], members[j]));
            dists.Sort();
            // With an even number of distances this takes the upper of the two middle values. For
            // example, four distances give index 2.
            return dists[dists.Count / 2];
        }

        /// <summary>
        /// Returns the top of the band a receiver may grow to. Band k covers k*(n-2) through k*n,
        /// where k = ceil(t/n). If t lies in that band, the result is k*n; otherwise it is the next
        /// multiple. For n=12: t=20 gives k=2, band 20..24, result 24. t=13 gives k=2, but 13 is
        /// below 20, so the result is 36.
        /// </summary>
        private static int FindNextFeasibleBandUpperBound(int t, int n)
        {
            // An empty group may be filled up to one full string.
            if (t == 0) return n;
            int k = t / n;
            if (t % n != 0) k = t / n + 1;
            int uk = k * n;
            while (t > uk) { k++; uk = k * n; }
            if (k * (n - 2) <= t && t <= uk)
                return uk;
            k++;
            return k * n;
        }

        // ── Main entry point ─────────────────────────────────────────────────

        // Returns an island-aware target distribution. Falls back to per-group
        // nearest-feasible targets if no islands are defined.
        public static Result Solve(
            List<AutoFillSimulator.SimGroup> groups,
            int panelsPerString,
            IslandConfig config)
        {
            var result = new Result { Feasible = true };

            if (config == null || config.Islands == null || config.Islands.Count == 0)
            {
                foreach (var g in groups)
                    result.GroupTargets[g.Handle] = PanelGroupTradeCalculator.FindNearestFeasible(panelsPerString, g.CurrentCount);
                result.Diagnostics.Add("No IslandConfig - fell back to nearest-feasible per group.");
                return result;
            }

            // Group lookup by name; island members are listed by name.
            var byName = groups.ToDictionary(g => g.Name);

            int n = panelsPerString;

            foreach (var isl in config.Islands)
            {
                var members = isl.Members.Where(byName.ContainsKey).Select(m => byName[m]).ToList();
                if (members.Count == 0) continue;

                // T is the island's own current total. Each island conserves its own panels rather
                // than the layout total.
                int T = members.Sum(g => g.CurrentCount);
                SolveIslandInto(members, T, n, config, result);
            }

            // Any group not in an island gets its nearest-feasible target.
            var covered = new HashSet<string>(result.GroupTargets.Keys);
            foreach (var g in groups)
            {
                if (!covered.Contains(g.Handle))
                    result.GroupTargets[g.Handle] = PanelGroupTradeCalculator.FindNearestFeasible(n, g.CurrentCount);
            }

            // Conservation invariant.
            int total = groups.Sum(g => g.CurrentCount);
            // Only Solve marks the result infeasible on drift. Callers should check Feasible as
            // well as Diagnostics.
            int after = groups.Sum(g => result.GroupTargets.TryGetValue(g.Handle, out int t) ? t : g.CurrentCount);
            if (total != after)
            {
                result.Feasible = false;
                result.Diagnostics.Add("Island solve leaked panels: pre=" + total + ", post=" + after + ", drift=" + (after - total) + ".");
            }

            return result;
        }

        private static void SolveIslandInto(
            List<AutoFillSimulator.SimGroup> members,
            int T,
            int n,
            IslandConfig config,
            Result result)
        {
            var targets = new Dictionary<string, int>();
            var pinned = new HashSet<string>();

            // Overrides are pinned and never adjusted afterwards.
            foreach (var m in members)
            {
                int ov;
                if (config.TargetOverrides.TryGetValue(m.Name, out ov))
                {
                    targets[m.Handle] = ov;
                    pinned.Add(m.Handle);
                }
            }

            // Tight excursion threshold: only members with count < n-2 (<10 at 12) drain.
            int drainThreshold = n - 2;
            // Empty strings are not drainees, so they fall through to the receiver or non-receiver
            // lists.
            var drainees = members.Where(m => !pinned.Contains(m.Handle)
                && m.CurrentCount > 0
                && m.CurrentCount < drainThreshold).ToList();
            foreach (var d in drainees)
            {
                targets[d.Handle] = 0;
            }
            var receivers = members.Where(m => !pinned.Contains(m.Handle) && config.Receivers.Contains(m.Name)).ToList();
            var nonReceivers = members.Where(m => !pinned.Contains(m.Handle)
                                                       && !drainees.Any(d => d.Handle == m.Handle)
                                                       && !receivers.Any(r => r.Handle == m.Handle)).ToList();
            foreach (var nr in nonReceivers)
            {
                // Non-receivers settle at their legal count at-or-below
                // CurrentCount.
                targets[nr.Handle] = FindFeasibleAtOrBelow(nr.CurrentCount, n);
            }

            // What the receivers have to absorb: the island total minus what
            // the non-receivers and pinned members keep.
            int rcvSum = nonReceivers.Sum(m => targets[m.Handle]);
            int drainableSum = 0;
            int pinnedSum = members.Where(m => pinned.Contains(m.Handle)).Sum(m => targets[m.Handle]);
            // drainableSum is zero here, so the drained panels stay inside unabsorbedExcess and
            // are handed to the receivers.
            int unabsorbedExcess = T - rcvSum - drainableSum - pinnedSum;

            // Without declared receivers, the fullest non-receiver becomes
            // the receiver and the budget is recomputed without it.
            if (receivers.Count == 0)
            {
                // The fullest non-receiver is promoted. If every member is pinned or drained, no
                // receiver exists and the excess stays unassigned until balancing.
                receivers = nonReceivers.OrderByDescending(m => m.CurrentCount).Take(1).ToList();
                foreach (var r in receivers)
                {
                    nonReceivers.Remove(r);
                    rcvSum = nonReceivers.Sum(m => targets[m.Handle]);
                    unabsorbedExcess = T - rcvSum - pinnedSum;
                    // The promoted receiver's at-or-below target is discarded so that it can be
                    // reassigned from the excess.
                    targets.Remove(r.Handle);
                }
            }
            // Split the excess across receivers in proportion to their
            // current counts; the last receiver takes the rounding remainder.
            if (receivers.Count == 1)
            {
                // A negative excess, which happens when overrides exceed the island total, is
                // clamped to 0. The shortfall then surfaces as drift in AdjustToFeasible.
                targets[receivers[0].Handle] = Math.Max(0, unabsorbedExcess);
            }
            else if (receivers.Count > 1)
            {
                int csum = receivers.Sum(r => r.CurrentCount);
                // This guard prevents division by zero when all receivers are empty. In that case
                // all but the last receiver round to 0.
                if (csum == 0) csum = 1;
                int used = 0;
                for (int i = 0; i < receivers.Count; i++)
                {
                    var r = receivers[i];
                    int t;
                    if (i == receivers.Count - 1)
                        t = unabsorbedExcess - used;
                    else
                    {
                        // Example: an excess of 30 over counts 10 and 20 gives round(30*10/30)=10
                        // to the first receiver. The last receiver takes 30-10=20.
                        t = (int)Math.Round((double)unabsorbedExcess * r.CurrentCount / csum);
                        used += t;
                    }
                    targets[r.Handle] = Math.Max(0, t);
                }
            }

            // Final feasibility correction and conservation balancing.
            AdjustToFeasible(targets, members, pinned, receivers, nonReceivers, T, n, result);

            // If a group appears in two islands, the later island's target overwrites the earlier
            // one.
            foreach (var kv in targets)
                result.GroupTargets[kv.Key] = kv.Value;
        }

        private static void AdjustToFeasible(Dictionary<string, int> targets, List<AutoFillSimulator.SimGroup> members, HashSet<string> pinned,
            List<AutoFillSimulator.SimGroup> receivers, List<AutoFillSimulator.SimGroup> nonReceivers, int T, int n, Result result)
        {
            foreach (var m in members)
            {
                // Pinned overrides are never snapped, even when they are not feasible counts.
                if (pinned.Contains(m.Handle)) continue;
                int t = targets[m.Handle];
                if (t != 0 && !PanelGroupTradeCalculator.IsFeasibleCount(n, t))
                {
                    int snapped = PanelGroupTradeCalculator.FindNearestFeasible(n, t);
                    targets[m.Handle] = snapped;
                }
            }
            int after = members.Sum(m => targets[m.Handle]);
            int drift = T - after;
            if (drift == 0) return;
            // Receivers balance first, then the fullest non-receiver, then
            // the fullest unpinned member.
            var balancer = receivers.FirstOrDefault() ?? nonReceivers.OrderByDescending(m=>m.CurrentCount).FirstOrDefault()
                ?? members.Where(m => !pinned.Contains(m.Handle)).OrderByDescending(m=>m.CurrentCount).FirstOrDefault();
            if (balancer == null)
            {
                result.Diagnostics.Add("No balancer for drift=" + drift);
                return;
            }
            int proposed = targets[balancer.Handle] + drift;
            // The whole drift is accepted only if the result is 0 or a feasible count. Otherwise
            // the balancer is snapped and the residual is reported.
            if (proposed >= 0 && (proposed == 0 || PanelGroupTradeCalculator.IsFeasibleCount(n, proposed)))
            {
                targets[balancer.Handle] = proposed;
                return;
            }
            int snapTo = PanelGroupTradeCalculator.FindNearestFeasible(n, Math.Max(0, proposed));
            // A nonzero residual means the island total no longer equals T. Solve reports this as
            // leaked panels.
            int residual = proposed - snapTo;
            targets[balancer.Handle] = snapTo;
            if (residual != 0)
                result.Diagnostics.Add("Island drift residual=" + residual + " could not be absorbed (balancer=" + balancer.Name + ", target now=" + snapTo + ").");
        }

        // Largest feasible count ≤ count (0 when none is feasible).
        private static int FindFeasibleAtOrBelow(int count, int n)
        {
            // The scan walks down one count at a time, which costs at most count feasibility
            // checks. If nothing above 0 is feasible, it returns 0.
            if (count == 0 || PanelGroupTradeCalculator.IsFeasibleCount(n, count)) return count;
            for (int c = 1; c <= count; c++)
            {
                if (PanelGroupTradeCalculator.IsFeasibleCount(n, count - c)) return count - c;
            }
            return 0;
        }
    }
}
