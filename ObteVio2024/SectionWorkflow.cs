using System;
using System.Collections.Generic;
using System.Linq;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// Section workflow step between string classification and the auto-layout
    /// simulation.
    ///   1. A plan is captured once and resolved into sections by SectionResolver.
    ///   2. The engineer (or AutoResolveInfeasibles) applies one resolution per
    ///      section through the SectionApplicator, or reverts it.
    ///   3. AutoResolveOrphans handles groups that are still infeasible after the
    ///      sections were applied, by partial trade, full absorb, multi-partner
    ///      absorb or, as a last resort, a reluctant absorb.
    /// </summary>
    public static class SectionWorkflow
    {
        // Captured plan, its resolved sections and the applicator that tracks
        // per-section state. All three are replaced by Reset.
        private static AutoFillSimulator.SimPlan _plan;
        private static List<SectionResolver.Section> _sections = new List<SectionResolver.Section>();
        private static SectionApplicator _applicator = new SectionApplicator();

        /// <summary>True when a plan is captured and at least one section was resolved.</summary>
        public static bool HasSections => _plan != null && _sections != null && _sections.Count > 0;

        /// <summary>Resolved Sections, ordered as produced by SectionResolver.Resolve.
        /// Empty when no plan is captured or no sections were resolved.</summary>
        public static IReadOnlyList<SectionResolver.Section> Sections => _sections;

        /// <summary>The captured start-state plan, or null when not captured.</summary>
        public static AutoFillSimulator.SimPlan CapturedPlan => _plan;

        /// <summary>Capture a plan and resolve its sections.
        /// A null plan resets the workflow. A plan instance other than the one
        /// captured before drops all accumulated state first.
        /// Replaces any prior captured plan + sections.</summary>
        public static void Capture(AutoFillSimulator.SimPlan plan, int panelsPerString, double panelW, double panelH)
        {
            // A null plan clears everything, so HasSections becomes false and Apply and Revert
            // return false until a new capture.
            if (plan == null)
            {
                Reset();
                return;
            }

            // If a new plan instance, drop accumulated state.
            if (!ReferenceEquals(plan, _plan))
                Reset();

            // _plan is assigned only after any Reset, because Reset nulls it.
            _plan = plan;
            var resolver = new SectionResolver();
            // A null result from Resolve is replaced by an empty list, so Sections and the loops
            // over _sections never see null.
            _sections = resolver.Resolve(plan, panelsPerString, panelW, panelH)
                        ?? new List<SectionResolver.Section>();
        }

        /// <summary>Apply a resolution by section id and resolution name.
        /// Returns false when no plan is captured, the section or resolution is
        /// unknown, or the applicator refuses it.</summary>
        public static bool Apply(string sectionId, string resolutionName)
        {
            if (_plan == null) return false;

            // Ids are matched by string equality. If two sections share an id, only the first one
            // is used.
            var section = _sections.FirstOrDefault(s => s.Id == sectionId);
            if (section == null) return false;

            // Resolution names are matched exactly and are case-sensitive, so "MinJumpers" here
            // must equal the name SectionResolver produces.
            var resolution = section.Alternatives.FirstOrDefault(a => a.Name == resolutionName);
            if (resolution == null) return false;

            return _applicator.Apply(_plan, section, resolution);
        }

        /// <summary>Revert a section through the applicator. Returns false when
        /// no plan is captured or the section id is unknown.</summary>
        public static bool Revert(string sectionId)
        {
            if (_plan == null) return false;
            var section = _sections.FirstOrDefault(s => s.Id == sectionId);
            if (section == null) return false;
            return _applicator.Revert(_plan, section);
        }

        /// <summary>Read state of a section.</summary>
        public static SectionApplicator.SectionState GetState(string sectionId)
        {
            return _applicator.GetState(sectionId);
        }

        /// <summary>Read the applied resolution name for a section, if any.</summary>
        public static string GetAppliedResolutionName(string sectionId)
        {
            return _applicator.GetAppliedResolutionName(sectionId);
        }

        /// <summary>Reset all per-plan state. Used when a new plan is captured.</summary>
        public static void Reset()
        {
            // All three fields are replaced together, so section state from an earlier plan can
            // never be read against a new one.
            _plan = null;
            _sections = new List<SectionResolver.Section>();
            _applicator = new SectionApplicator();
        }

        /// <summary>Pre-pass that auto-applies "MinJumpers" to every section
        /// that has at least one infeasible group, subject to two strict gates:
        ///   (a) section-scope guarantee — MinJumpers must not leave any group in
        ///       its post-counts at an infeasible count.
        ///   (b) section-size safety — after MinJumpers, no group of the section
        ///       may have more than maxComponentsPerGroup (default 3) components.
        ///
        /// Failed sections simply gate-fail and the section stays uncorrected; the
        /// subsequent orphan-resolution pass then gets a chance to absorb leftover
        /// infeasibles into neighbors.</summary>
        public static List<string> AutoResolveInfeasibles(int panelsPerString, double panelW, double panelH, int maxComponentsPerGroup = 3)
        {
            return AutoResolveInfeasibles(panelsPerString, panelW, panelH, maxComponentsPerGroup, null);
        }

        /// <summary>Overload with optional diagnostic log action. Caller may pass a lambda
        /// that writes per-section decisions (skip / gate failure / applied).
        /// Null disables logging.</summary>
        public static List<string> AutoResolveInfeasibles(int panelsPerString, double panelW, double panelH, int maxComponentsPerGroup, Action<string> log)
        {
            var auto = new List<string>();
            if (_plan == null || _sections == null) return auto;

            foreach (var sec in _sections)
            {
                string secName = sec.Name(_plan);

                // Skip sections without infeasible groups — nothing to fix.
                var infeasibleHandles = sec.GroupHandles
                    .Where(h =>
                    {
                        // A handle that has no group in the plan, or a group with zero panels,
                        // does not count as infeasible. An emptied group is never a target.
                        var g = _plan.Groups.FirstOrDefault(x => x.Handle == h);
                        return g != null && g.CurrentCount > 0
                            && !PanelGroupTradeCalculator.IsFeasibleCount(panelsPerString, g.CurrentCount);
                    })
                    .ToList();

                if (infeasibleHandles.Count == 0)
                {
                    if (log != null)
                        log("section [" + secName + "] has no infeasible groups - skipped");
                    continue;
                }

                // Only the alternative named exactly "MinJumpers" is auto-applied. Sections
                // without it are left to the orphan pass.
                var minJumpers = sec.Alternatives.FirstOrDefault(a => a.Name == "MinJumpers");
                if (minJumpers == null)
                {
                    if (log != null)
                        log("section [" + secName + "] has no MinJumpers alternative - skipped");
                    continue;
                }

                // GATE (a): section-scope guarantee. After MinJumpers, the section's
                // net post-state must still have every group at a feasible count. If the
                // non-compliant count only moves to another group we disqualify and let
                // the orphan path handle it.
                int novelInfeasible = minJumpers.PostCounts.Count(kv =>
                    kv.Value > 0 && !PanelGroupTradeCalculator.IsFeasibleCount(panelsPerString, kv.Value));
                if (novelInfeasible > 0)
                {
                    if (log != null)
                        log(string.Format("section [{0}] MinJumpers leaves {1} infeasible - gate (a) failed. " +
                                          "section size={2}, infeasible-in-section={3}, " +
                                          "corrections={4}",
                            secName, novelInfeasible, sec.GroupHandles.Count,
                            infeasibleHandles.Count, minJumpers.Corrections.Count));
                    continue;
                }

                // GATE (b): section size safety. Applying the MinJumpers layout must not
                // push any group of the section beyond the per-group component cap.
                int worstComponents;
                // The layout is only simulated on clones here. The plan is not touched until Apply
                // succeeds below.
                if (!LayoutAcceptable(sec, minJumpers, panelsPerString, panelW, panelH, maxComponentsPerGroup, out worstComponents))
                {
                    if (log != null)
                        log(string.Format("section [{0}] MinJumpers post-state has {1} components in worst group - " +
                                          "exceeds cap {2}, gate (b) failed",
                            secName, worstComponents, maxComponentsPerGroup));
                    continue;
                }

                // Apply can still return false if the applicator refuses. In that case the section
                // is neither logged nor listed as auto-applied.
                if (Apply(sec.Id, "MinJumpers"))
                {
                    auto.Add(secName);
                    if (log != null)
                        log(string.Format("section [{0}] AUTO-APPLIED MinJumpers - {1} correction(s), " +
                                          "worst-group components={2}",
                            secName, minJumpers.Corrections.Count, worstComponents));
                }
            }

            return auto;
        }

        /// <summary>Post-pass that handles orphan infeasibles — groups still
        /// non-[2N-1] after Apply() that are not part of an overridden section.
        /// Each orphan tries, in order: partial trade (subset move with a partner),
        /// full absorb into one partner, multi-partner absorb, and finally a
        /// reluctant absorb that ignores the component gate.</summary>
        public static List<string> AutoResolveOrphans(int panelsPerString, double panelW, double panelH, int maxComponentsPerGroup = 3,
                                                      Action<string> log = null)
        {
            var auto = new List<string>();
            if (_plan == null) return auto;

            // Groups of overridden sections are excluded, so the orphan pass never undoes an
            // engineer's chosen resolution. Sections in any other state stay eligible.
            // Order by components DESC, then gap to the nearest feasible count DESC,
            // then size DESC.
            var byDescSize = _plan.Groups
                .Where(g => g.CurrentCount > 0)
                .Where(g => !PanelGroupTradeCalculator.IsFeasibleCount(panelsPerString, g.CurrentCount))
                .Where(g => !InOverriddenSection(g.Handle))
                .Select(g =>
                {
                    // Walk is only run for two or more panels. A single panel counts as one
                    // component.
                    int preComp = g.CurrentPanels.Count >= 2
                        ? ZigzagReachabilityChecker.Walk(g.CurrentPanels, panelsPerString, panelW, panelH).ConnectedComponents
                        : 1;
                    // The gap is the absolute distance to the nearest feasible count. For example,
                    // if the nearest feasible count is 9 and the group has 7 panels, the gap is 2.
                    int gapToFeasible = Math.Abs(PanelGroupTradeCalculator.FindNearestFeasible(panelsPerString, g.CurrentCount) - g.CurrentCount);
                    return new { Group = g, PreComp = preComp, GapToFeasible = gapToFeasible };
                })
                .OrderByDescending(x => x.PreComp)              // most fragmented orphans first
                .ThenByDescending(x => x.GapToFeasible) // tie: most-infeasible-relative-to-feasible first
                .ThenByDescending(x => x.Group.CurrentCount) // tie: larger first
                .Select(x => x.Group)
                .ToList();

            // Each orphan stops at the first strategy that succeeds. Strategies 2 to 4 move the
            // whole orphan, which leaves it at zero panels.
            foreach (var orphan in byDescSize)
            {
                // An earlier orphan may have emptied this group or made its count feasible.
                if (orphan.CurrentCount == 0 || PanelGroupTradeCalculator.IsFeasibleCount(panelsPerString, orphan.CurrentCount))
                    continue;

                // Pre-components are recomputed here, because earlier orphans in this loop may
                // have added panels to this group.
                int orphanPreComp = orphan.CurrentPanels.Count >= 2
                    ? ZigzagReachabilityChecker.Walk(orphan.CurrentPanels, panelsPerString, panelW, panelH).ConnectedComponents
                    : 1;

                // === STRATEGY 1: Partial trade ===
                //
                // For each (partner, delta) pair that leaves both counts feasible, pick the
                // trade with the SMALLEST |delta| first, then the smallest weighted distance.
                // Gate: each side's post components <= max(its pre-comp, cap).
                if (TryPartialTrade(orphan, orphanPreComp, panelsPerString, panelW, panelH, maxComponentsPerGroup, log, auto))
                    continue;

                // === STRATEGY 2: Full-absorb (fallback when no clean partial trade exists) ===
                //
                // The whole orphan moves into the nearest partner whose summed count is
                // feasible, provided post-absorb components <= max(partner_pre_comp, cap).
                if (TryFullAbsorb(orphan, panelsPerString, panelW, panelH, maxComponentsPerGroup, log, auto))
                    continue;

                // === STRATEGY 3: Multi-partner absorb ===
                //
                // Spread the orphan across the nearest partners so that every receiving
                // partner ends at a feasible count. No component gate.
                if (TryMultiPartnerAbsorb(orphan, panelsPerString, panelW, panelH, log, auto))
                    continue;

                // === STRATEGY 4: Reluctant absorb fallback ===
                //
                // Absorb the whole orphan into the nearest partner whose summed count is
                // feasible, bypassing the W14 component gate. The combined group can
                // fragment; the engineer must review it.
                if (TryReluctantAbsorb(orphan, panelsPerString, panelW, panelH, log, auto))
                    continue;

                if (log != null)
                {
                    log(string.Format("orphan {0}({1}, pre-comp={2}) - TRULY UNFIXABLE (all 4 strategies refused)",
                        orphan.Name, orphan.CurrentCount, orphanPreComp));
                }
            }

            return auto;
        }

        /// <summary>Strategy 1: Partial trade. Both post counts must be feasible
        /// (or zero), and each side's post-trade component count must not exceed
        /// max(cap, its pre-trade component count).</summary>
        private static bool TryPartialTrade(AutoFillSimulator.SimGroup orphan, int orphanPreComp,
                                            int panelsPerString, double panelW, double panelH,
                                            int maxComponentsPerGroup, Action<string> log, List<string> applied)
        {
            // Enumerate ALL feasibility-preserving (partner, delta) pairs, then sort by
            // smallest |delta| (minimal motion preference), then by weighted distance.
            var candidates = new List<(AutoFillSimulator.SimGroup Partner, int Delta, double Dist)>();
            int rejectedCandidates = 0, fragOrphanRej = 0, fragPartnerRej = 0;
            foreach (var p in _plan.Groups)
            {
                if (p == orphan || p.CurrentCount == 0 || InOverriddenSection(p.Handle)) continue;
                // Trade sizes range over plus or minus two strings. For example, with 10 panels
                // per string, delta runs from -20 to 20. Positive means the orphan gives panels
                // and negative means it receives them.
                int maxD = panelsPerString * 2;
                for (int d = -maxD; d <= maxD; d++)
                {
                    if (d == 0) continue;
                    int orphanPost = orphan.CurrentCount - d;
                    int partnerPost = p.CurrentCount + d;
                    // A side may end at exactly zero, which empties it. Any positive post-count
                    // must be feasible.
                    if (orphanPost < 0 || partnerPost < 0) continue;
                    if (orphanPost > 0 && !PanelGroupTradeCalculator.IsFeasibleCount(panelsPerString, orphanPost)) continue;
                    if (partnerPost > 0 && !PanelGroupTradeCalculator.IsFeasibleCount(panelsPerString, partnerPost)) continue;

                    double ddx = p.CentroidX - orphan.CentroidX;
                    double ddy = p.CentroidY - orphan.CentroidY;
                    // This uses the same weighted distance as the absorb strategies. Vertical
                    // offset is weighted four times, so dx=3 and dy=2 give 9+16=25. A partner in
                    // the same row gets 1000 subtracted, giving -975, which usually puts same-row
                    // partners first.
                    double dist = ddx * ddx + 4.0 * ddy * ddy;
                    if (p.Row == orphan.Row) dist -= 1000.0;
                    // One partner can add several candidates, one for each feasible delta.
                    candidates.Add((p, d, dist));
                }
            }
            // Sort by smallest |delta| first (minimal-motion preference), then by
            // smallest distance.
            candidates.Sort((a, b) =>
            {
                // A smaller |delta| always wins over a shorter distance. Distance only breaks ties
                // between equal trade sizes.
                int mc = Math.Abs(a.Delta).CompareTo(Math.Abs(b.Delta));
                if (mc != 0) return mc;
                return a.Dist.CompareTo(b.Dist);
            });

            foreach (var (partner, delta, _) in candidates)
            {
                // The partner's pre-components are computed only when its candidate is reached,
                // since the walk is costly.
                int partnerPreCompTentative = partner.CurrentPanels.Count >= 2
                    ? ZigzagReachabilityChecker.Walk(partner.CurrentPanels, panelsPerString, panelW, panelH).ConnectedComponents
                    : 1;
                // Backward-compat rule (productive trade): allow fragmented post-state
                // as long as it does not EXCEED what the group already had before the trade
                // or the cap, whichever is larger.
                int orphanMaxAllowed = Math.Max(orphanPreComp, maxComponentsPerGroup);
                int partnerMaxAllowed = Math.Max(partnerPreCompTentative, maxComponentsPerGroup);

                AutoFillSimulator.SimGroup donor, receiver;
                int n;
                if (delta > 0)
                {
                    // Orphan donates delta panels to partner.
                    donor = orphan;
                    receiver = partner;
                    n = delta;
                }
                else
                {
                    // Partner donates |delta| panels to orphan.
                    donor = partner;
                    receiver = orphan;
                    n = -delta;
                }

                // Try connected subsets of `n` donor panels seeded from each donor panel
                // in pick order; accept the first whose post-states stay within both caps.
                var donorAdjacency = ComputeAdjacencyDegree(donor.CurrentPanels, panelW, panelH);
                // Order donor panels by adjacency ASC then by distance to receiver — try
                // peripheral panels (degree-1 / edge) first because those are least likely
                // to fragment the donor.
                var donorByPickOrder = donor.CurrentPanels
                    .OrderBy(p => donorAdjacency.TryGetValue(p.Handle, out int a) ? a : 0)
                    .ThenBy(p => SqDist(p.X, p.Y, receiver.CentroidX, receiver.CentroidY))
                    .ToList();
                List<AutoFillSimulator.SimPanel> bestSubset = null;
                int bestPostOrphanComp = -1, bestPostPartnerComp = -1;
                bool anyCandidateFoundSimOnly = false;
                bool relaxFeasOnlyRejected = false;
                foreach (var pickPivot in donorByPickOrder)
                {
                    var subset = PickConnectedSubsetFromSeed(donor.CurrentPanels, n, pickPivot, panelW, panelH);
                    // A seed whose connected region has fewer than n panels cannot give a subset,
                    // so the next seed is tried.
                    if (subset == null || subset.Count < n) continue;
                    var moveSet = new HashSet<string>(subset.Select(p => p.Handle));

                    // Hypothetical post-trade blobs: donor - subset, receiver + subset
                    var postDonor = donor.CurrentPanels.Where(p => !moveSet.Contains(p.Handle))
                        .Select(p => p.Clone()).ToList();
                    var postReceiver = receiver.CurrentPanels.Concat(subset).Select(p => p.Clone()).ToList();
                    int pDonorComp = postDonor.Count >= 2
                        ? ZigzagReachabilityChecker.Walk(postDonor, panelsPerString, panelW, panelH).ConnectedComponents : 1;
                    int pRecvComp = postReceiver.Count >= 2
                        ? ZigzagReachabilityChecker.Walk(postReceiver, panelsPerString, panelW, panelH).ConnectedComponents : 1;

                    // Reference comparison decides which cap applies to the donor and which to the
                    // receiver.
                    int donorMaxAllowed = (object)donor == (object)orphan ? orphanMaxAllowed : partnerMaxAllowed;
                    int recvMaxAllowed  = (object)receiver == (object)orphan ? orphanMaxAllowed : partnerMaxAllowed;

                    if (pDonorComp > donorMaxAllowed)
                    {
                        // These flags only feed the rejection counts in the log. They have no
                        // effect on which trade is chosen.
                        if ((object)donor == (object)orphan) anyCandidateFoundSimOnly = true;
                        else relaxFeasOnlyRejected = true;
                        continue;  // donor would fragment → skip this subset
                    }
                    if (pRecvComp > recvMaxAllowed)
                    {
                        if ((object)receiver == (object)orphan) anyCandidateFoundSimOnly = true;
                        else relaxFeasOnlyRejected = true;
                        continue;  // receiver would fragment → skip this subset
                    }

                    // The first subset that passes both gates is taken. There is no search for the
                    // least-fragmenting subset.
                    bestSubset = subset;
                    bestPostOrphanComp = (object)donor == (object)orphan ? pDonorComp : pRecvComp;
                    bestPostPartnerComp = (object)donor == (object)partner ? pDonorComp : pRecvComp;
                    break;
                }
                if (bestSubset == null)
                {
                    rejectedCandidates++;
                    if (anyCandidateFoundSimOnly) fragOrphanRej++;
                    if (relaxFeasOnlyRejected)   fragPartnerRej++;
                    continue;
                }

                // Execute trade: move bestSubset from donor → receiver
                int origOrphan = orphan.CurrentCount;
                int origPartner = partner.CurrentCount;
                var moveList = bestSubset.Select(p => p.Handle).ToList();
                AutoFillSimulator.SimGroup fromG, toG;
                if (delta > 0) { fromG = orphan; toG = partner; }
                else { fromG = partner; toG = orphan; }

                var moveSet2 = new HashSet<string>(moveList);
                // bestSubset holds clones, so the live panels are found again by handle and the
                // real objects are moved, not the clones.
                var movedPanels = fromG.CurrentPanels.Where(p => moveSet2.Contains(p.Handle)).ToList();
                fromG.CurrentPanels.RemoveAll(p => moveSet2.Contains(p.Handle));
                toG.CurrentPanels.AddRange(movedPanels);
                // Centroids are refreshed at once, because later orphans rank partners by centroid
                // distance.
                fromG.RecalcCentroid();
                toG.RecalcCentroid();

                _plan.Corrections.Add(new AutoFillSimulator.SimCorrection
                {
                    FromHandle = fromG.Handle,
                    ToHandle = toG.Handle,
                    PanelHandles = moveList,
                    Reason = string.Format("Orphan partial-trade (P29): {0} → {1} ({2} panels). ",
                                           fromG.Name, toG.Name, moveList.Count) +
                             string.Format("Orphan {0}: {1} → {2}; partner {3}: {4} → {5}; ",
                                           orphan.Name, origOrphan, orphan.CurrentCount,
                                           partner.Name, origPartner, partner.CurrentCount) +
                             string.Format("max-components={0}.",
                                           Math.Max(bestPostOrphanComp, bestPostPartnerComp)),
                    CascadeDepth = -1
                });
                applied.Add(string.Format("{0}↔{1}({2})", orphan.Name, partner.Name, moveList.Count));
                if (log != null)
                {
                    log("orphan " + orphan.Name + " PARTIAL-TRADE with " + partner.Name + ": " +
                        string.Format("{0} {1} panels → orphan now {2}, ",
                            delta > 0 ? "donated" : "accepted", moveList.Count, orphan.CurrentCount) +
                        string.Format("partner {0} ", partner.CurrentCount) +
                        string.Format("(orphan-comp {0}→{1}/cap{2}, partner-comp {3}→{4}/cap{5})",
                            orphanPreComp, bestPostOrphanComp, orphanMaxAllowed,
                            partnerPreCompTentative, bestPostPartnerComp, partnerMaxAllowed));
                }
                // Only one trade is made per orphan. If the orphan is still infeasible, later
                // strategies are not tried for it.
                return true;
            }
            if (log != null)
            {
                log(string.Format("orphan {0}({1}) partial-trade: {2} candidates considered, ",
                    orphan.Name, orphan.CurrentCount, candidates.Count) +
                    string.Format("all rejected ({0} W14 fails: {1} worsened orphan, {2} worsened partner)",
                        rejectedCandidates, fragOrphanRej, fragPartnerRej));
            }
            return false;
        }

        /// <summary>Strategy 2: Full-absorb. Orphan moves whole into a
        /// feasibility-preserving partner. Post-absorb components MUST not exceed
        /// max(partner pre-comp, cap) (same W14 backward-compatibility rule).
        /// Used as a fallback when no clean partial trade exists.</summary>
        private static bool TryFullAbsorb(AutoFillSimulator.SimGroup orphan, int panelsPerString,
                                          double panelW, double panelH, int maxComponentsPerGroup,
                                          Action<string> log, List<string> applied)
        {
            // Pick the partner whose SUM count is feasible AND whose centroid is closest
            // to orphan.
            AutoFillSimulator.SimGroup best = null;
            double bestDist = double.MaxValue;
            foreach (var partner in _plan.Groups)
            {
                // The orphan itself, emptied groups and overridden-section groups are never absorbers.
                if (partner == orphan || partner.CurrentCount == 0 || InOverriddenSection(partner.Handle)) continue;
                int sumCount = partner.CurrentCount + orphan.CurrentCount;
                if (!PanelGroupTradeCalculator.IsFeasibleCount(panelsPerString, sumCount)) continue;
                double dxp = partner.CentroidX - orphan.CentroidX;
                double dyp = partner.CentroidY - orphan.CentroidY;
                // Vertical offset weighs four times the horizontal one and partners in
                // the same row get a bonus, so the orphan prefers partners in its row.
                double weightedDist = dxp * dxp + 4.0 * dyp * dyp;
                // Strict less-than keeps the first group in plan order when two weighted distances
                // are equal.
                if (partner.Row == orphan.Row) weightedDist -= 1000.0;
                if (weightedDist < bestDist)
                {
                    bestDist = weightedDist;
                    best = partner;
                }
            }
            if (best == null)
            {
                if (log != null)
                    log(string.Format("orphan {0}({1}) - no feasibility-preserving full absorber",
                        orphan.Name, orphan.CurrentCount));
                return false;
            }

            // Gate the absorb: hypothetical post-state components must not exceed the
            // partner's pre-comp or the cap, whichever is larger.
            var hypothetical = best.CurrentPanels
                .Concat(orphan.CurrentPanels)
                .Select(p => p.Clone()).ToList();
            int partnerPreComp = best.CurrentPanels.Count >= 2
                ? ZigzagReachabilityChecker.Walk(best.CurrentPanels, panelsPerString, panelW, panelH).ConnectedComponents
                : 1;
            var result = ZigzagReachabilityChecker.Walk(hypothetical, panelsPerString, panelW, panelH);
            int maxAllowed = Math.Max(partnerPreComp, maxComponentsPerGroup);
            // Only the nearest feasible partner is tested. If it fails the gate, the method
            // returns false without trying the next nearest.
            if (result.ConnectedComponents > maxAllowed)
            {
                if (log != null)
                    log(string.Format("orphan {0}({1}) -> {2}: full-absorb post-state has {3} components " +
                                      "(partner pre-comp={4}, cap={5}), W14 gate failed",
                        orphan.Name, orphan.CurrentCount, best.Name,
                        result.ConnectedComponents, partnerPreComp, maxAllowed));
                return false;
            }

            // Handles are captured before Clear, because the correction record and log need the
            // moved panels.
            var orphanHandles = orphan.CurrentPanels.Select(p => p.Handle).ToList();
            // The orphan's panel objects are moved as they are, not cloned. The orphan ends with
            // zero panels and drops out of later partner searches.
            best.CurrentPanels.AddRange(orphan.CurrentPanels);
            orphan.CurrentPanels.Clear();
            orphan.RecalcCentroid();
            best.RecalcCentroid();

            _plan.Corrections.Add(new AutoFillSimulator.SimCorrection
            {
                FromHandle = orphan.Handle,
                ToHandle = best.Handle,
                PanelHandles = orphanHandles,
                Reason = string.Format("Orphan full-absorb (P29 top/bottom, partial trade infeasible): {0} ({1} panels) → {2}.",
                    orphan.Name, orphanHandles.Count, best.Name),
                CascadeDepth = -1
            });
            applied.Add(string.Format("{0}({1})→{2}", orphan.Name, orphanHandles.Count, best.Name));
            if (log != null)
            {
                log(string.Format("orphan {0}({1}) FULL-ABSORBED into {2} (post-absorb components={3})",
                    orphan.Name, orphanHandles.Count, best.Name, result.ConnectedComponents));
            }
            return true;
        }

        /// <summary>Strategy 4 (reluctant fallback): partner whose SUM count is feasible
        /// in panelsPerString, regardless of components. Used as the last resort when
        /// strategies 1-3 all refused; reported explicitly to the log so the engineer knows
        /// the group may have fragmented and requires manual review.</summary>
        private static bool TryReluctantAbsorb(AutoFillSimulator.SimGroup orphan, int panelsPerString,
                                               double panelW, double panelH,
                                               Action<string> log, List<string> applied)
        {
            AutoFillSimulator.SimGroup best = null;
            double bestDist = double.MaxValue;
            foreach (var partner in _plan.Groups)
            {
                if (partner == orphan || partner.CurrentCount == 0 || InOverriddenSection(partner.Handle)) continue;
                int sumCount = partner.CurrentCount + orphan.CurrentCount;
                if (!PanelGroupTradeCalculator.IsFeasibleCount(panelsPerString, sumCount)) continue;
                double dxp = partner.CentroidX - orphan.CentroidX;
                double dyp = partner.CentroidY - orphan.CentroidY;
                double weightedDist = dxp * dxp + 4.0 * dyp * dyp;
                if (partner.Row == orphan.Row) weightedDist -= 1000.0;
                if (weightedDist < bestDist)
                {
                    bestDist = weightedDist;
                    best = partner;
                }
            }
            if (best == null)
            {
                if (log != null)
                    log(string.Format("orphan {0}({1}) - no feasibility-preserving partner exists in the plan " +
                                      "(cannot even reluctantly absorb)",
                        orphan.Name, orphan.CurrentCount));
                return false;
            }
            // No W14 gate. Just absorb.
            var orphanHandles = orphan.CurrentPanels.Select(p => p.Handle).ToList();
            best.CurrentPanels.AddRange(orphan.CurrentPanels);
            orphan.CurrentPanels.Clear();
            orphan.RecalcCentroid();
            best.RecalcCentroid();

            // Compute the post-absorb components count for the log so the engineer sees how bad it got.
            int postComp = best.CurrentPanels.Count >= 2
                ? ZigzagReachabilityChecker.Walk(best.CurrentPanels, panelsPerString, panelW, panelH).ConnectedComponents
                : 1;

            _plan.Corrections.Add(new AutoFillSimulator.SimCorrection
            {
                FromHandle = orphan.Handle,
                ToHandle = best.Handle,
                PanelHandles = orphanHandles,
                Reason = string.Format("Orphan RELUCTANT absorb (no clean trade exists): {0} ({1} panels) → {2}. ",
                    orphan.Name, orphanHandles.Count, best.Name) +
                         string.Format("Layout will be fragmented (post-absorb components={0}). Engineer must review.",
                             postComp),
                CascadeDepth = -1
            });
            applied.Add(string.Format("{0}({1})→{2}*", orphan.Name, orphanHandles.Count, best.Name));
            if (log != null)
            {
                log(string.Format("orphan {0}({1}) RELUCTANT-ABSORBED into {2} (W14 BYPASSED - post-absorb components={3}). " +
                                  "Engineer review required.",
                    orphan.Name, orphanHandles.Count, best.Name, postComp));
            }
            return true;
        }

        /// <summary>Strategy 3: Multi-partner absorb. Distributes the orphan across
        /// up to 24 nearest partners so that every receiving partner ends at a feasible
        /// count (chosen by a small dynamic program over the partners' feasible deltas).
        /// Receivers nearest the orphan pick first, each taking the remaining orphan
        /// panels closest to its centroid. No component gate is applied.</summary>
        private static bool TryMultiPartnerAbsorb(AutoFillSimulator.SimGroup orphan, int panelsPerString,
                                                  double panelW, double panelH,
                                                  Action<string> log, List<string> applied)
        {
            int orphanSize = orphan.CurrentCount;
            // An empty orphan has nothing to distribute.
            if (orphanSize <= 0) return false;

            // Nearest 24 partners by vertical-weighted distance.
            var nearestK = _plan.Groups
                .Where(g => g != orphan && g.CurrentCount > 0 && !InOverriddenSection(g.Handle))
                .OrderBy(g =>
                {
                    double ddx = g.CentroidX - orphan.CentroidX;
                    double ddy = g.CentroidY - orphan.CentroidY;
                    double d = ddx * ddx + 4.0 * ddy * ddy;
                    if (g.Row == orphan.Row) d -= 1000.0;
                    return d;
                })
                .Take(24)
                .ToList();
            if (nearestK.Count == 0) return false;

            // Feasible deltas per partner: 0, or delta in [1..orphanSize] with partner.Count + delta feasible.
            var postOptions = new List<List<int>>();
            foreach (var p in nearestK)
            {
                // Option 0 lets a partner take nothing. Options are added in ascending order, and
                // the break in the dynamic program depends on that order.
                var opts = new List<int> { 0 };
                for (int delta = 1; delta <= orphanSize; delta++)
                {
                    int post = p.CurrentCount + delta;
                    if (PanelGroupTradeCalculator.IsFeasibleCount(panelsPerString, post))
                        opts.Add(delta);
                }
                postOptions.Add(opts);
            }

            // DP: dp[i][r] = feasible after considering receivers i..K-1 with orphan budget r
            int K = nearestK.Count;
            var dp = new bool[K + 1, orphanSize + 1];
            var choice = new int[K + 1, orphanSize + 1];
            // The base case is that no receivers are left and no panels remain. Every orphan panel
            // must be placed.
            dp[K, 0] = true;
            for (int i = K - 1; i >= 0; i--)
                for (int r = 0; r <= orphanSize; r++)
                    foreach (int d in postOptions[i])
                    {
                        // This choice takes the smallest feasible delta for a receiver. For
                        // example, with an orphan of 5, partner A allowing {0,2} and B allowing
                        // {0,3}, A=0 fails, so A takes 2 and B takes 3.
                        if (d > r) break;
                        if (dp[i + 1, r - d]) { dp[i, r] = true; choice[i, r] = d; break; }
                    }

            // If no combination places exactly orphanSize panels, nothing is moved.
            if (!dp[0, orphanSize]) return false;

            // Reconstruct distribution
            var distribution = new List<(AutoFillSimulator.SimGroup Partner, int Delta)>();
            int rem = orphanSize;
            for (int i = 0; i < K; i++)
            {
                int d = choice[i, rem];
                if (d > 0) distribution.Add((nearestK[i], d));
                rem -= d;
            }

            // Receivers nearest the orphan pick first, taking the pool panels closest to their centroid.
            var pool = new List<AutoFillSimulator.SimPanel>(orphan.CurrentPanels);
            // Receivers are reordered by plain, unweighted distance to the orphan's centroid.
            // Nearer receivers take their closest panels from the pool first.
            var receivers = distribution.OrderBy(d => SqDist(d.Item1.CentroidX, d.Item1.CentroidY, orphan.CentroidX, orphan.CentroidY)).ToList();
            foreach (var (recv, delta) in receivers)
            {
                // Each pick is based only on distance. The panels a receiver takes are not
                // guaranteed to be connected.
                var picked = pool.OrderBy(sp => SqDist(sp.X, sp.Y, recv.CentroidX, recv.CentroidY))
                                 .Take(delta).ToList();
                var pickedSet = new HashSet<string>(picked.Select(sp => sp.Handle));
                pool = pool.Where(sp => !pickedSet.Contains(sp.Handle)).ToList();

                recv.CurrentPanels.AddRange(picked);
                // Each receiver gets its own correction record, all pointing from the orphan.
                recv.RecalcCentroid();
                _plan.Corrections.Add(new AutoFillSimulator.SimCorrection
                {
                    FromHandle = orphan.Handle,
                    ToHandle = recv.Handle,
                    PanelHandles = picked.Select(sp => sp.Handle).ToList(),
                    Reason = string.Format("Orphan multi-partner absorb: {0} → {1} ({2} panels). Engineer review.",
                                           orphan.Name, recv.Name, delta),
                    CascadeDepth = -1
                });
            }

            // The orphan is cleared only after all receivers have been served. The pool has then
            // been fully consumed, because the deltas sum to orphanSize.
            orphan.CurrentPanels.Clear();
            orphan.RecalcCentroid();
            applied.Add(string.Format("{0}({1})→multi[{2}]", orphan.Name, orphanSize, receivers.Count));
            if (log != null)
            {
                log(string.Format("orphan {0}({1}) MULTI-PARTNER absorbed across {2} partners: ",
                    orphan.Name, orphanSize, receivers.Count) +
                    string.Join(", ", receivers.Select(d => string.Format("{0}+{1}", d.Partner.Name, d.Delta))));
            }
            return true;
        }

        /// <summary>
        /// True when the group belongs to a section whose state is Overridden.
        /// </summary>
        private static bool InOverriddenSection(string handle)
        {
            foreach (var s in _sections)
                if (_applicator.GetState(s.Id) == SectionApplicator.SectionState.Overridden
                    && s.GroupHandles.Contains(handle))
                    return true;
            return false;
        }

        /// <summary>
        /// This returns the squared distance, which is enough for ranking and avoids a square root.
        /// </summary>
        private static double SqDist(double x1, double y1, double x2, double y2)
        {
            double dx = x1 - x2, dy = y1 - y2;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Returns the count of 4-neighbours for each panel on a grid snapped to panel size. Panels
        /// that snap to the same cell collapse to one entry, so some handles may have no degree and
        /// are treated as 0 by the caller.
        /// </summary>
        private static Dictionary<string, int> ComputeAdjacencyDegree(
            List<AutoFillSimulator.SimPanel> panels, double panelW, double panelH)
        {
            var adj = new Dictionary<string, int>();
            if (panels == null || panels.Count == 0) return adj;

            double minX = panels.Min(p => p.X);
            double minY = panels.Min(p => p.Y);
            double maxX = panels.Max(p => p.X);
            double maxY = panels.Max(p => p.Y);
            // The longer extent of the bounding box is treated as the column axis, and the grid
            // tuple is swapped to match.
            bool xIsCol = (maxX - minX) >= (maxY - minY);
            // A zero or tiny width falls back to 1, and the height falls back to the width, which
            // keeps the division finite.
            double pwIn = panelW > 1e-6 ? panelW : 1.0;
            double phIn = panelH > 1e-6 ? panelH : pwIn;

            // Coordinates are snapped by rounding. For example, with panelW 40, an x offset of 81
            // maps to index 2.
            Func<AutoFillSimulator.SimPanel, (int, int)> ToGrid = p =>
                !xIsCol
                    ? ((int)Math.Round((p.X - minX) / pwIn), (int)Math.Round((p.Y - minY) / phIn))
                    : ((int)Math.Round((p.Y - minY) / phIn), (int)Math.Round((p.X - minX) / pwIn));

            var byCell = new Dictionary<(int, int), AutoFillSimulator.SimPanel>();
            foreach (var p in panels) byCell[ToGrid(p)] = p;

            var dirs = new[] { (-1, 0), (1, 0), (0, -1), (0, 1) };
            foreach (var kv in byCell)
            {
                int degree = 0;
                foreach (var (di, dj) in dirs)
                    if (byCell.ContainsKey((kv.Key.Item1 + di, kv.Key.Item2 + dj))) degree++;
                adj[kv.Value.Handle] = degree;
            }
            return adj;
        }

        /// <summary>
        /// Grows a 4-connected set of exactly count panels outward from the seed, breadth-first. It
        /// returns clones, or null when the seed's region is too small.
        /// </summary>
        private static List<AutoFillSimulator.SimPanel> PickConnectedSubsetFromSeed(
            List<AutoFillSimulator.SimPanel> source, int count, AutoFillSimulator.SimPanel seed,
            double panelW, double panelH)
        {
            if (source == null || source.Count < count) return null;
            // When every panel is requested, all of them are returned without checking that they
            // are connected.
            if (source.Count == count) return source.Select(p => p.Clone()).ToList();

            double minX = source.Min(p => p.X);
            double minY = source.Min(p => p.Y);
            double maxX = source.Max(p => p.X);
            double maxY = source.Max(p => p.Y);
            bool xIsCol = (maxX - minX) >= (maxY - minY);
            double pwIn = panelW > 1e-6 ? panelW : 1.0;
            double phIn = panelH > 1e-6 ? panelH : pwIn;

            var byCell = new Dictionary<(int, int), AutoFillSimulator.SimPanel>();
            foreach (var p in source)
            {
                var key = !xIsCol
                    ? ((int)Math.Round((p.X - minX) / pwIn), (int)Math.Round((p.Y - minY) / phIn))
                    : ((int)Math.Round((p.Y - minY) / phIn), (int)Math.Round((p.X - minX) / pwIn));
                byCell[key] = p;
            }

            (int, int) seedGrid = !xIsCol
                ? ((int)Math.Round((seed.X - minX) / pwIn), (int)Math.Round((seed.Y - minY) / phIn))
                : ((int)Math.Round((seed.Y - minY) / phIn), (int)Math.Round((seed.X - minX) / pwIn));
            // A seed that was overwritten in a shared grid cell is rejected.
            if (!byCell.ContainsKey(seedGrid)) return null;

            var picked = new List<AutoFillSimulator.SimPanel> { seed };
            var pickedHandles = new HashSet<string> { seed.Handle };
            var queue = new Queue<(int, int)>();
            queue.Enqueue(seedGrid);
            var visitedGrid = new HashSet<(int, int)> { seedGrid };
            var dirs = new[] { (-1, 0), (1, 0), (0, -1), (0, 1) };

            double sx = seed.X, sy = seed.Y;
            while (queue.Count > 0 && picked.Count < count)
            {
                var (r, c) = queue.Dequeue();
                var neighbours = new List<((int, int), AutoFillSimulator.SimPanel)>();
                foreach (var (dr, dc) in dirs)
                {
                    var nbKey = (r + dr, c + dc);
                    if (visitedGrid.Contains(nbKey)) continue;
                    if (!byCell.TryGetValue(nbKey, out var nb)) continue;
                    if (pickedHandles.Contains(nb.Handle)) continue;
                    neighbours.Add((nbKey, nb));
                }
                // Unvisited neighbours are added nearest to the seed first, so the subset stays
                // compact around the seed.
                foreach (var (nbGrid, nb) in neighbours.OrderBy(x => SqDist(x.Item2.X, x.Item2.Y, sx, sy)))
                {
                    if (picked.Count >= count) break;
                    picked.Add(nb);
                    pickedHandles.Add(nb.Handle);
                    visitedGrid.Add(nbGrid);
                    queue.Enqueue(nbGrid);
                }
            }
            return picked.Count >= count ? picked.Select(p => p.Clone()).ToList() : null;
        }

        // Pick a connected subset of `count` panels from `source` — BFS from the panel
        // closest to (targetX, targetY), respecting grid-adjacency on the dominant axis.
        private static List<AutoFillSimulator.SimPanel> PickConnectedSubset(
            List<AutoFillSimulator.SimPanel> source, int count, double targetX, double targetY,
            double panelW, double panelH)
        {
            if (source == null || source.Count < count) return null;
            if (source.Count == count) return source.Select(p => p.Clone()).ToList();

            double minX = source.Min(p => p.X);
            double minY = source.Min(p => p.Y);
            double maxX = source.Max(p => p.X);
            double maxY = source.Max(p => p.Y);
            bool xIsCol = (maxX - minX) >= (maxY - minY);
            double pwIn = panelW > 1e-6 ? panelW : 1.0;
            double phIn = panelH > 1e-6 ? panelH : pwIn;

            var byCell = new Dictionary<(int, int), AutoFillSimulator.SimPanel>();
            foreach (var p in source)
            {
                var key = !xIsCol
                    ? ((int)Math.Round((p.X - minX) / pwIn), (int)Math.Round((p.Y - minY) / phIn))
                    : ((int)Math.Round((p.Y - minY) / phIn), (int)Math.Round((p.X - minX) / pwIn));
                byCell[key] = p;
            }

            var seed = source.OrderBy(p => SqDist(p.X, p.Y, targetX, targetY)).First();
            var seedGrid = !xIsCol
                ? ((int)Math.Round((seed.X - minX) / pwIn), (int)Math.Round((seed.Y - minY) / phIn))
                : ((int)Math.Round((seed.Y - minY) / phIn), (int)Math.Round((seed.X - minX) / pwIn));
            if (!byCell.ContainsKey(seedGrid)) return null;

            var picked = new List<AutoFillSimulator.SimPanel> { seed };
            var pickedHandles = new HashSet<string> { seed.Handle };
            var queue = new Queue<(int, int)>();
            queue.Enqueue(seedGrid);
            var visitedGrid = new HashSet<(int, int)> { seedGrid };
            var dirs = new[] { (-1, 0), (1, 0), (0, -1), (0, 1) };

            while (queue.Count > 0 && picked.Count < count)
            {
                var (r, c) = queue.Dequeue();
                var neighbours = new List<((int, int), AutoFillSimulator.SimPanel)>();
                foreach (var (dr, dc) in dirs)
                {
                    var nbKey = (r + dr, c + dc);
                    if (visitedGrid.Contains(nbKey)) continue;
                    if (!byCell.TryGetValue(nbKey, out var nb)) continue;
                    if (pickedHandles.Contains(nb.Handle)) continue;
                    neighbours.Add((nbKey, nb));
                }
                // Sort neighbours by distance to target so we prefer panels closer to it.
                foreach (var (nbGrid, nb) in neighbours.OrderBy(x => SqDist(x.Item2.X, x.Item2.Y, targetX, targetY)))
                {
                    if (picked.Count >= count) break;
                    picked.Add(nb);
                    pickedHandles.Add(nb.Handle);
                    visitedGrid.Add(nbGrid);
                    queue.Enqueue(nbGrid);
                }
            }
            return picked.Count >= count ? picked.Select(p => p.Clone()).ToList() : null;
        }

        // Evaluate one alternative's resulting layout (gate (b)). Apply the
        // alternative's corrections and trades to clones of the section groups' panel
        // sets, then walk each group; the worst component count must be <= cap.
        // Returns false when a section group is missing from the plan.
        private static bool LayoutAcceptable(
            SectionResolver.Section section,
            SectionResolver.SectionResolution resolution,
            int panelsPerString, double panelW, double panelH,
            int maxComponentsPerGroup, out int worstComponents)
        {
            worstComponents = 0;

            // Build a hypothetical group-panel map by applying the alternative's motions
            // to a clone of the plan's group panel sets.
            var byHandle = _plan.Groups.ToDictionary(g => g.Handle, g => g);
            var hypoPanels = new Dictionary<string, List<AutoFillSimulator.SimPanel>>();
            foreach (var gh in section.GroupHandles)
            {
                if (!byHandle.TryGetValue(gh, out var g))
                    return false;
                hypoPanels[gh] = g.CurrentPanels?.Select(p => p.Clone()).ToList()
                                ?? new List<AutoFillSimulator.SimPanel>();
            }

            // Apply corrections: move listed handles from donor to receiver.
            foreach (var c in resolution.Corrections)
            {
                // Moves that involve a group outside the section are skipped, so only panels
                // moving within the section are simulated.
                if (!hypoPanels.ContainsKey(c.FromHandle) || !hypoPanels.ContainsKey(c.ToHandle))
                    continue;
                var moveSet = new HashSet<string>(c.PanelHandles);
                var moved = hypoPanels[c.FromHandle].Where(p => moveSet.Contains(p.Handle)).ToList();
                hypoPanels[c.FromHandle].RemoveAll(p => moveSet.Contains(p.Handle));
                hypoPanels[c.ToHandle].AddRange(moved);
            }

            // Apply trades that carry PanelHandles.
            foreach (var t in resolution.Trades)
            {
                // Trades without panel handles carry no geometry and cannot be simulated, so they
                // are ignored.
                if (t.PanelHandles == null) continue;
                if (!hypoPanels.ContainsKey(t.DonorHandle) || !hypoPanels.ContainsKey(t.ReceiverHandle))
                    continue;
                var moveSet = new HashSet<string>(t.PanelHandles);
                var moved = hypoPanels[t.DonorHandle].Where(p => moveSet.Contains(p.Handle)).ToList();
                hypoPanels[t.DonorHandle].RemoveAll(p => moveSet.Contains(p.Handle));
                hypoPanels[t.ReceiverHandle].AddRange(moved);
            }

            // Walk each group's hypothetical layout, track worst component count.
            foreach (var kv in hypoPanels)
            {
                // Groups with fewer than two panels, including emptied ones, contribute nothing to
                // the worst component count.
                if (kv.Value == null || kv.Value.Count < 2) continue;
                var r = ZigzagReachabilityChecker.Walk(kv.Value, panelsPerString, panelW, panelH);
                if (r.ConnectedComponents > worstComponents)
                    worstComponents = r.ConnectedComponents;
            }

            // worstComponents is set even when the gate fails, so the caller can log it.
            return worstComponents <= maxComponentsPerGroup;
        }
    }
}
