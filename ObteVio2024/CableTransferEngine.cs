/*
 * Replaces the strings of one panel group in the active drawing with those from a solved grid, and
 * carries circuit, inverter, MPPT and colour data over from the strings they replace.
 * ApplyImprovedSolution runs the sequence: parse the solved JSON, find the panel group whose
 * stored grid shares the most panels (or the block named by a known handle), refuse a grid that
 * covers only part of that group, snapshot the existing strings, erase them with their linked
 * homeruns, draw the new strings, then rewrite their tags from the best-matching old snapshot. New
 * strings are matched to old ones first by panel-handle overlap and then by equal panel count.
 * Afterwards a stricter one-to-one polyline remap, with the cleared and created handle lists, is
 * written as a journal record in the extension dictionary of the named objects dictionary. Each
 * phase runs under its own document lock and transaction, so a failure in a later phase leaves
 * earlier phases committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

using Test1.Telemetry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    /// <summary>
    /// Engine for transferring DeepSearch-improved grid solutions
    /// back into the drawing and preserving circuit assignments.
    /// </summary>
    public static class CableTransferEngine
    {
        /// <summary>
        /// Key of the single journal XRecord in the extension dictionary of the named objects
        /// dictionary. Each write removes the previous entry, so only the latest revision is kept,
        /// and its rev seeds the next one.
        /// </summary>
        private const String ResolveJournalDictionaryKey = "LEAF_RESOLVE_JOURNAL";

        /// <summary>
        /// Returned by ApplyImprovedSolution when the solved grid omits some of the matched group's
        /// panels. It differs from -1 (general failure) and from the non-negative drawn count, so a
        /// caller can tell "refused, drawing unchanged" apart from an error.
        /// </summary>
        public const int PartialGroupResult = -2;

        public static bool CoversWholeGroup(IEnumerable<string> improvedHandles,
                                            IEnumerable<string> groupHandles)
        {
            // A null group gives false, and an empty group also gives false through the Count
            // check below, so an empty target is never reported as covered.
            if (groupHandles == null)
                return false;
            HashSet<string> group = new HashSet<string>(groupHandles, StringComparer.OrdinalIgnoreCase);
            // Null improved handles become an empty set, which cannot cover a non-empty group.
            HashSet<string> improved = new HashSet<string>(
                improvedHandles ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // True when every group handle appears among the improved handles, ignoring case;
            // extra improved handles are allowed. Example: group {1A, 2B} with improved {1a, 2b,
            // 3C} gives true, and improved {1A} alone gives false.
            return group.Count > 0 && improved.IsSupersetOf(group);
        }

        #region Field-based circuit mapping

        /// <summary>
        /// Extract the MPPT string letter (lowercase letter suffix) from a full
        /// circuit string like "+201/2a". Returns 'a' if no letter found.
        /// </summary>
        public static char ExtractMpptLetter(string circuit)
        {
            // A null or empty circuit falls back to 'a'.
            if (string.IsNullOrEmpty(circuit)) return 'a';
            char lastChar = circuit[circuit.Length - 1];
            // Only a lowercase final character counts. "+201/2c" gives 'c', while "+201/2" and
            // "+201/2C" both fall through to 'a'.
            if (lastChar >= 'a' && lastChar <= 'z') return lastChar;
            return 'a';
        }

        #endregion

        #region Improved Matrix Parsing

        /// <summary>
        /// Extract string groups from an improved MatrixJson.
        /// Each panel with Code==1 and a positive Seq belongs to the string identified by its Seq.
        /// </summary>
        public static List<NewStringInfo> ExtractNewStrings(MatrixJson solvedMatrix)
        {
            // Keyed by Seq, so panels from any row that share a Seq land in one string, whatever
            // order the rows come in.
            Dictionary<int, NewStringInfo> strings = new Dictionary<int, NewStringInfo>();

            // Rows and each row's Panels must be non-null here; ParseImprovedMatrix only
            // guarantees that Rows is non-empty.
            foreach (PanelRowJson row in solvedMatrix.Rows)
            {
                foreach (PanelJson panel in row.Panels)
                {
                    // Only Code 1 panels with a positive Seq form strings. Other codes, and Seq 0
                    // or below, are ignored.
                    if (panel.Code == 1 && panel.Seq > 0)
                    {
                        // The group is created even when the panel's Id is empty, so a string can
                        // end up with fewer handles than panels, or with none.
                        if (!strings.ContainsKey(panel.Seq))
                            strings[panel.Seq] = new NewStringInfo { SeqId = panel.Seq, PanelHandles = new List<string>() };

                        // Handles are upper-cased so that later set comparisons and HandleSetKey
                        // agree with the upper-cased handles taken from the drawing.
                        if (!string.IsNullOrEmpty(panel.Id))
                            strings[panel.Seq].PanelHandles.Add(panel.Id.ToUpper());                  
                    }
                }
            }

            // PanelCount mirrors the number of stored handles, not the number of Code 1 panels
            // seen. Example: Seq 3 with panel ids "a1", "" and "b2" gives PanelHandles [A1, B2]
            // and PanelCount 2.
            foreach (NewStringInfo si in strings.Values)
                si.PanelCount = si.PanelHandles.Count;

            // Ascending SeqId fixes the order in which BuildOverlapMap claims old strings, so
            // lower Seq values get first pick of donors.
            return strings.Values.OrderBy(g => g.SeqId).ToList();
        }

        #endregion

        #region String Inheritance 

        /// <summary>
        /// Build a mapping from new (Improved) strings back to old (working) strings by finding the
        /// best handle overlap between their panels. The goal is to preserve circuit assignments when the 
        /// user accepts a new solution, by "transferring" assignments from strings that overlap the most 
        /// with the new strings.
        /// Strategy:
        /// 1. For each new string, find the unclaimed old string with the most panel handles in common.
        /// 2. If every overlapping old string is already claimed, reuse the claimed one with the most overlap.
        /// 3. If no old string shares any panel, leave the new string unassigned.
        /// </summary>
        public static List<TransferredStringInfo> BuildOverlapMap(
            List<StringSnapshot> oldStrings,
            List<NewStringInfo> newStrings)
        {
            // With no old strings, every new string comes back unmatched, one entry per new string
            // in input order.
            if (oldStrings == null || oldStrings.Count == 0)
                return newStrings.Select(ns => new TransferredStringInfo { NewString = ns, MatchedOldString = null }).ToList();

            // Each old string's handles go into a case-insensitive set once, so the inner loop's
            // lookups stay constant time.
            var stringSourceList = oldStrings.Select(old => new
            {
                Snapshot = old,
                HandleSet = new HashSet<string>(old.PanelHandles, StringComparer.OrdinalIgnoreCase)
            }).ToList();
            // Working copy of newStrings; the result keeps this order, one entry per new string.
            List<NewStringInfo> transferTargetList = new List<NewStringInfo>(newStrings);  

            /* For each new string, find the Source with the most panel handles in common ,,  */
            List<TransferredStringInfo> result = new List<TransferredStringInfo>();
            // Indexes of old strings already given to an earlier new string. They remain eligible
            // only as the claimed fallback.
            HashSet<int> usedOldIndices = new HashSet<int>();

            for (int i = 0; i < transferTargetList.Count; i++)
            {
                NewStringInfo nw = transferTargetList[i];
                // nw's own handles also become a set, so a duplicate in its list counts only once
                // toward the overlap.
                HashSet<string> nwSet = new HashSet<string>(nw.PanelHandles,StringComparer.OrdinalIgnoreCase);
                int bestSourceIndex = -1;
                int bestOverlap = 0;
                int bestClaimedIndex = -1;
                int bestClaimedOverlap = 0;

                for (int os = 0; os < stringSourceList.Count; os++)
                {
                    // Number of distinct nw handles that this old string also holds. Example: nw
                    // {A,B,C} against old {B,C,D} gives 2.
                    int sharedPanels = nwSet.Count(h => stringSourceList[os].HandleSet.Contains(h));

                    // A claimed old string only feeds the fallback best. An unclaimed one with
                    // less overlap still wins over a claimed one with more.
                    if (usedOldIndices.Contains(os))
                    {
                        if (sharedPanels > bestClaimedOverlap)
                        {
                            bestClaimedOverlap = sharedPanels;
                            bestClaimedIndex = os;
                        }
                        continue;
                    }

                    // Strict > keeps the earliest old string on ties, so input order decides
                    // between equal overlaps.
                    if (sharedPanels > bestOverlap)
                    {
                        bestOverlap = sharedPanels;
                        bestSourceIndex = os;
                    }
                }

                int matchedIndex;
                int matchedOverlap;
                // The claimed fallback is used only when no unclaimed old string shares any panel,
                // because bestSourceIndex stays -1 until some overlap above zero is found.
                if (bestSourceIndex >= 0)
                {
                    matchedIndex = bestSourceIndex;
                    matchedOverlap = bestOverlap;
                }
                else
                {
                    matchedIndex = bestClaimedIndex;
                    matchedOverlap = bestClaimedOverlap;
                }

                // Zero overlap leaves the new string unmatched. Worked: old S1 {A,B} and S2 {C};
                // new N1 {A} and N2 {B}. N1 takes S1 with overlap 1. For N2, S2 shares nothing and
                // the claimed S1 shares 1, so N2 also maps to S1.
                if (matchedIndex >= 0 && matchedOverlap > 0)
                {
                    // Adding an index that is already claimed leaves the set unchanged, which is
                    // how a fallback reuse is recorded.
                    usedOldIndices.Add(matchedIndex);
                    result.Add(new TransferredStringInfo
                    {
                        NewString = nw,
                        MatchedOldString = stringSourceList[matchedIndex].Snapshot
                    });
                }
                else
                {
                    result.Add(new TransferredStringInfo
                    {
                        NewString = nw,
                        MatchedOldString = null
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Wraps <see cref="BuildOverlapMap"/> and fills in any still-unmatched pairs by a length heuristic:
        /// new strings whose panel count equals an unclaimed old string's panel count, in the order they appear. 
        /// 
        /// Because string entities are contiguous chunks of the panel list, two strings with
        /// the same panel count are most likely the same string.
        /// Run BuildOverlapMap first; any new string still MatchedOldString==null is then matched
        /// against an old string not already claimed, by PanelCount. This is the DeepSearch use case,
        /// where total panel count is preserved but the names/handle identity sometimes differ enough
        /// to miss the panel-set matcher.
        /// </summary>
        public static List<TransferredStringInfo> BuildOverlapMapWithLengthFallback(
            List<StringSnapshot> oldStrings,
            List<NewStringInfo> newStrings)
        {
            // The overlap pass may hand one old string to several new strings. The steps below
            // keep only the first holder and retry the rest by length.
            List<TransferredStringInfo> result = BuildOverlapMap(oldStrings, newStrings);
            // No old strings means BuildOverlapMap already returned everything unmatched, and
            // nothing is left to pair by length.
            if (oldStrings == null || oldStrings.Count == 0)
                return result;

            /* Track old strings that are already claimed, by reference
             * equality on the snapshot.
             */
            HashSet<StringSnapshot> claimed = new HashSet<StringSnapshot>(ReferenceEqualityComparer.Instance);

            foreach (TransferredStringInfo tsi in result)
            {
                if (tsi.MatchedOldString == null)
                    continue;
                // Add fails for the second and later holders of a snapshot in result order, so the
                // earliest new string keeps the donor. In the S1 example above, N2 is cleared here
                // and may then match by length.
                if (!claimed.Add(tsi.MatchedOldString))
                {
                    /* Same snapshot matched twice - undo the duplicate.
                     * We let it be unmatched rather than
                     * double-applying circuit/inverter data.
                     */
                    tsi.MatchedOldString = null;
                }
            }

            // Unclaimed old strings grouped by panel count. Each queue keeps the old strings'
            // input order, so pairing is first come, first served.
            Dictionary<int, Queue<StringSnapshot>> byLength = new Dictionary<int, Queue<StringSnapshot>>();
            foreach (StringSnapshot s in oldStrings)
            {
                if (claimed.Contains(s))
                    continue;
                // The handle list's length takes precedence over the stored PanelCount, which is
                // used only when the list is null.
                int len = s.PanelHandles?.Count ?? s.PanelCount;
                // An old string with no panels can never be matched by length.
                if (len <= 0)
                    continue;
                if (!byLength.TryGetValue(len, out Queue<StringSnapshot> q))
                {
                    q = new Queue<StringSnapshot>();
                    byLength[len] = q;
                }
                q.Enqueue(s);                           
            }

            foreach (TransferredStringInfo tsi in result)
            {
                if (tsi.MatchedOldString != null)
                    continue;
                // The new side uses the same preference: handle count first, then PanelCount, else
                // 0, which skips the string.
                int targetLen = tsi.NewString?.PanelHandles?.Count ?? tsi.NewString?.PanelCount ?? 0;   
                if (targetLen <= 0)
                    continue;
                // Dequeue gives each old snapshot to at most one new string. Example: unclaimed
                // old strings of lengths 12, 12 and 10, and unmatched new strings of 12, 10 and
                // 12. The first new 12 takes the first old 12, the 10 takes the 10, and the second
                // new 12 takes the second old 12.
                if (byLength.TryGetValue(targetLen, out Queue<StringSnapshot> q) && q.Count > 0)
                {
                    tsi.MatchedOldString = q.Dequeue();
                }
            }

            return result;
        }

        /// <summary>
        /// Build a one-to-one old→new polyline handle remap.
        /// 1) Pairs whose panel-set key appears exactly once on each side are accepted first.
        /// 2) Remaining candidates are matched by overlap, but ONLY when:
        ///      a) each is the other's unique best overlap among unclaimed candidates, AND
        ///      b) the overlap covers at least 50% of the smaller string and at least 50%
        ///         of the union of both panel sets.
        /// </summary>
        internal static Dictionary<string, string> ComputeStrictRemap(
            List<StringSnapshot> old, List<StringSnapshot> @new)
        {
            // Maps an old polyline handle to a new one, both normalised. Every accepted pair marks
            // both indices used, so each handle appears at most once as a key and at most once as
            // a value.
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Snapshots without a polyline handle or without any usable panel handle are dropped
            // here and never appear in the remap.
            List<StrictRemapCandidate> oldCandidates = BuildStrictRemapCandidates(old);
            List<StrictRemapCandidate> newCandidates = BuildStrictRemapCandidates(@new);
            // Nothing can be paired when either side has no usable candidates.
            if (oldCandidates.Count == 0 || newCandidates.Count == 0)
                return result;

            HashSet<int> usedOld = new HashSet<int>();
            HashSet<int> usedNew = new HashSet<int>();

            // Index each side by all panel-set keys.
            Dictionary<string, List<int>> oldByPanelKey = GroupCandidateIndicesByPanelKey(oldCandidates);
            // Keys are sorted joined panel lists, so two candidates share a key only when their
            // deduplicated panel sets are equal.
            Dictionary<string, List<int>> newByPanelKey = GroupCandidateIndicesByPanelKey(newCandidates);

            // ── BILATERAL UNIQUE-KEY PASS ──────────────────────────────────
            // Lock in pairs whose panel-key appears exactly ONCE on each side.
            // These cannot be ambiguous regardless of overlap geometry.
            foreach (KeyValuePair<string, List<int>> kv in oldByPanelKey)
            {                                              
                // A key held by two or more old polylines is ambiguous and is left for the overlap
                // pass.
                if (kv.Value.Count != 1)
                    continue;
                // The new side must also hold the key exactly once.
                if (!newByPanelKey.TryGetValue(kv.Key, out List<int> newIdx) || newIdx.Count != 1)
                    continue;
                int oldK = kv.Value[0];
                int newK = newIdx[0];
                // Identical panel sets on both sides are paired without further checks. Example:
                // old "2F" and new "3A", both over {A1, B2, C3}, map 2F to 3A.
                result[oldCandidates[oldK].Handle] = newCandidates[newK].Handle;
                usedOld.Add(oldK);
                usedNew.Add(newK);
            }

            // ── OVERLAP PASS ────────────────────────────────────────────────
            // For unclaimed indices, find best overlap. Accept the pair only if
            // overlap >= 50% of the smaller string AND >= 50% of the union.
            int oldCount = oldCandidates.Count;
            int newCount = newCandidates.Count;

            // Precompute pairwise overlap and best-overlap caches.
            int[,] overlap = new int[oldCount, newCount];
            // Pairs that involve an index locked in by the key pass keep overlap 0, so they never
            // become anyone's best below.
            for (int oi = 0; oi < oldCount; oi++)
            {
                if (usedOld.Contains(oi))
                    continue;
                for (int ni = 0; ni < newCount; ni++)
                {
                    if (usedNew.Contains(ni))                                  
                        continue;
                    // Counted by probing the larger set with each element of the smaller one.
                    overlap[oi, ni] = CountPanelOverlap(oldCandidates[oi].PanelSet, newCandidates[ni].PanelSet);
                }
            }

            // -1 marks an old candidate with no positive overlap to any unclaimed new candidate.
            int[] bestNewForOld      = Enumerable.Repeat(-1,   oldCount).ToArray();
            int[] bestOverlapForOld  = new int[oldCount];                              // best overlap across unclaimed new for each old
            // Set when a second new candidate reaches the same best overlap. A later, strictly
            // larger overlap clears it again, so the flag always describes the current best.
            bool[] bestTieOld        = new bool[oldCount];

            int[] bestOldForNew      = Enumerable.Repeat(-1, newCount).ToArray();
            int[] bestOverlapForNew  = new int[newCount];
            bool[] bestTieNew        = new bool[newCount];

            // Both directions are filled in one sweep: each old candidate's best new and each new
            // candidate's best old, with ties recorded on each side.
            for (int oi = 0; oi < oldCount; oi++)
            {
                if (usedOld.Contains(oi))
                    continue;
                for (int ni = 0; ni < newCount; ni++)
                {
                    if (usedNew.Contains(ni))
                        continue;
                    int ov = overlap[oi, ni];
                    // Zero overlaps are skipped, so a candidate sharing nothing stays at -1 and is
                    // never paired.
                    if (ov <= 0)
                        continue;

                    if (ov > bestOverlapForOld[oi])
                    {
                        bestOverlapForOld[oi] = ov;
                        bestNewForOld[oi] = ni;
                        bestTieOld[oi] = false;
                    }
                    else if (ov == bestOverlapForOld[oi])
                    {
                        bestTieOld[oi] = true;
                    }

                    if (ov > bestOverlapForNew[ni])
                    {
                        bestOverlapForNew[ni] = ov;
                        bestOldForNew[ni] = oi;
                        bestTieNew[ni] = false;
                    }
                    else if (ov == bestOverlapForNew[ni])
                    {
                        bestTieNew[ni] = true;
                    }
                }
            }

            // Accept only mutually-unique best pairs.
            for (int oi = 0; oi < oldCount; oi++)
            {
                if (usedOld.Contains(oi))
                    continue;
                // A tied best on the old side is ambiguous, so that old candidate is left
                // unmapped.
                if (bestTieOld[oi])
                    continue;
                int pair = bestNewForOld[oi];
                if (pair < 0 || usedNew.Contains(pair))
                    continue;
                // The same holds when the new candidate's own best is tied.
                if (bestTieNew[pair])
                    continue;
                // Pairs only when each is the other's best. Example: O1 overlaps N1 by 3 and N2 by
                // 2, but N1 overlaps O2 by 4. N1's best is then O2, so O1 gets no pair.
                if (bestOldForNew[pair] != oi)                                // not mutual
                    continue;

                int overlapCount = overlap[oi, pair];
                int smaller = Math.Min(oldCandidates[oi].PanelSet.Count,
                                       newCandidates[pair].PanelSet.Count);
                // Union size by inclusion-exclusion on the two sets.
                int unionCount = oldCandidates[oi].PanelSet.Count + newCandidates[pair].PanelSet.Count - overlapCount;
                if (smaller <= 0 || unionCount <= 0)
                    continue;
                // Example: old {A,B,C,D} and new {B,C,D,E} give overlap 3; 3/4 = 0.75 of the
                // smaller and 3/5 = 0.6 of the union, so the pair is accepted. Old {A,B,C,D,E,F}
                // and new {E,F} give 1.0 of the smaller but only 2/6 ≈ 0.33 of the union, so the
                // pair is rejected.
                double smallerFraction = (double)overlapCount / smaller;
                double unionFraction = (double)overlapCount / unionCount;

                // Require a true sibling relationship (>=50% of the smaller string's panels
                // AND >=50% of the union of both strings' panels).
                if (smallerFraction < 0.5 || unionFraction < 0.5)
                    continue;
                // An acceptance here cannot double-book a new candidate, because each new
                // candidate has a single bestOldForNew.
                result[oldCandidates[oi].Handle] = newCandidates[pair].Handle;
                usedOld.Add(oi);
                usedNew.Add(pair);
            }

            return result;
        }

        /// <summary>
        /// Turns snapshots into remap candidates with trimmed, upper-cased polyline and panel
        /// handles. Null snapshots, snapshots without a handle and snapshots whose panel set ends
        /// up empty are skipped. Repeated panel handles collapse in the set.
        /// </summary>
        private static List<StrictRemapCandidate> BuildStrictRemapCandidates(
            IEnumerable<StringSnapshot> snapshots)
        {
            List<StrictRemapCandidate> candidates = new List<StrictRemapCandidate>();
            if (snapshots == null)
                return candidates;

            foreach (StringSnapshot snap in snapshots)
            {
                string handle = NormalizeHandle(snap?.PolylineHandle);
                if (string.IsNullOrEmpty(handle))
                    continue;

                HashSet<string> panelSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (snap?.PanelHandles != null)
                {
                    foreach (string ph in snap.PanelHandles)
                    {
                        string normalized = NormalizeHandle(ph);
                        if (!string.IsNullOrEmpty(normalized))
                            panelSet.Add(normalized);
                    }
                }

                if (panelSet.Count == 0)
                    continue;

                // The key is built from the deduplicated set, so two polylines that list the same
                // panels with repeats still share a key.
                candidates.Add(new StrictRemapCandidate
                {
                    Handle = handle,
                    PanelSet = panelSet,
                    PanelKey = HandleSetKey(panelSet)
                });
            }

            return candidates;
        }

        /// <summary>
        /// Maps each panel key to the indices of the candidates that hold it, in list order.
        /// Ordinal comparison suffices because keys are already upper-cased. Null candidates and
        /// empty keys are skipped.
        /// </summary>
        private static Dictionary<string, List<int>> GroupCandidateIndicesByPanelKey(
            List<StrictRemapCandidate> candidates)
        {
            Dictionary<string, List<int>> grouped = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            if (candidates == null)
                return grouped;

            for (int i = 0; i < candidates.Count; i++)
            {
                string key = candidates[i]?.PanelKey;
                if (string.IsNullOrEmpty(key))
                    continue;

                if (!grouped.TryGetValue(key, out List<int> indices))
                {
                    indices = new List<int>();
                    grouped[key] = indices;
                }

                indices.Add(i);
            }

            return grouped;
        }

        /// <summary>
        /// Size of the intersection of two sets. Null or empty input gives 0.
        /// </summary>
        private static int CountPanelOverlap(HashSet<string> left, HashSet<string> right)
        {
            if (left == null || right == null || left.Count == 0 || right.Count == 0)
                return 0;

            // Iterating the smaller set keeps the cost at its size. Membership tests use the
            // larger set's own comparer.
            HashSet<string> small = left.Count <= right.Count ? left : right;
            HashSet<string> large = ReferenceEquals(small, left) ? right : left;

            int overlap = 0;
            foreach (string handle in small)
            {
                if (large.Contains(handle))
                    overlap++;
            }

            return overlap;
        }

        /// <summary>
        /// Summarize the transfer for reporting.
        /// </summary>
        public static CableTransferSummary Summarize(
            List<StringSnapshot> oldStrings,
            List<TransferredStringInfo> transferred)
        {
            // Counts come from the transfer list, not from the drawing. A null oldStrings gives
            // TotalOldStrings 0, while transferred must be non-null.
            return new CableTransferSummary
            {
                TotalOldStrings = oldStrings?.Count ?? 0,
                TotalNewStrings = transferred.Count,
                MappedStrings = transferred.Count(t => !t.Unassigned),
                UnassignedStrings = transferred.Count(t => t.Unassigned)
            };
        }

        #endregion

        #region Apply Improved Solution

        /// <summary>
        /// Apply a DeepSearch-improved solution to the drawing:
        ///   1. Parse the improved matrix and find the panel group it belongs to
        ///   2. Refuse to apply when the solution covers only part of the group
        ///   3. Capture current string assignments (circuit, inverter, MPPT, colour) BEFORE erasing
        ///   4. Erase target-group string/homerun entities
        ///   5. Match new strings to old ones for inheritance
        ///   6. Draw new strings via StringPlacement
        ///   7. Rewrite circuits and colours of the new strings from their inheritance source
        ///   8. Persist the improved matrix and write a ReSolveJournal record
        /// </summary>
        public static int ApplyImprovedSolution(DeepSearchResult improvedResult, IMessageWriter writer)
        {
            // Neither a known group handle nor a handle callback is passed, so the group is found
            // by panel overlap across every panel group in model space.
            return ApplyImprovedSolution(improvedResult, writer, null, null);
        }

        /// <summary>
        /// Returns the drawn count on success. Returns -1 when input is missing, there is no active
        /// document, parsing or matching fails, or any error is thrown. Returns PartialGroupResult
        /// when the grid covers only part of the group. knownPanelGroupHandle narrows matching to
        /// one block, and capturedHandleOut receives the matched block's handle before anything is
        /// changed.
        /// </summary>
        public static int ApplyImprovedSolution(
            DeepSearchResult improvedResult,
            IMessageWriter writer,
            string knownPanelGroupHandle,
            System.Action<string> capturedHandleOut)
        {
            // Only SolvedJsons[0] is used. An empty list is rejected before the drawing is
            // touched.
            if (improvedResult?.SolvedJsons == null || improvedResult.SolvedJsons.Count == 0)
            {
                if (writer != null)
                    writer.WriteMessage("\n[CableTransfer] No improved solution data to apply.");
                return -1;
            }

            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return -1;

            Database db = doc.Database;

            try
            {
                // ParseImprovedMatrix reports its own parse failures, so only the return code is
                // checked here.
                MatrixJson improvedMatrix = ParseImprovedMatrix(improvedResult.SolvedJsons[0], writer);
                if (improvedMatrix == null)
                    return -1;

                // New strings are extracted from the solved grid before any group is found. Their
                // handles drive the inheritance match later.
                List<NewStringInfo> newStrings = ExtractNewStrings(improvedMatrix);
                if (writer != null)
                    writer.WriteMessage($"\n[CableTransfer] Improved solution has {newStrings.Count} string(s) across {improvedMatrix.Rows.Count} rows.");

                ObjectId targetGroupId;
                HashSet<string> targetPanelHandles;
                List<StringSnapshot> oldStrings;
                HashSet<string> erasedStartEndHandles;
                // Matching runs under its own lock and only reads, so returning from inside this
                // block leaves the drawing as it was.
                using (doc.LockDocument())
                {
                    targetGroupId = FindMatchingPanelGroupBlock(db, improvedMatrix, knownPanelGroupHandle, out targetPanelHandles);

                    // Matching also fails when the matched group's stored grid lists no Code 1
                    // panels.
                    if (targetGroupId.IsNull || targetPanelHandles == null || targetPanelHandles.Count == 0)
                    {
                        if (writer != null)
                            writer.WriteMessage("\n[CableTransfer] Could not match improved matrix to any panel group in the drawing.");
                        return -1;
                    }

                    // The handle is read in a separate short transaction, and any failure there is
                    // swallowed so the callback never stops the apply. A null handle is passed
                    // when the object is not a block reference.
                    if (capturedHandleOut != null)
                    {
                        try
                        {
                            using (Transaction htr = db.TransactionManager.StartTransaction())
                            {
                                BlockReference hrefForHandle = htr.GetObject(targetGroupId, OpenMode.ForRead) as BlockReference;
                                capturedHandleOut(hrefForHandle?.Handle.ToString());
                                htr.Commit();
                            }
                        }
                        catch { }
                    }
                }

                // Checked against the stored group's panels, not the improved grid's own list. A
                // solution missing any stored panel is therefore refused before any snapshot or
                // erase.
                if (!CoversWholeGroup(ExtractPanelHandlesFromMatrix(improvedMatrix), targetPanelHandles))
                {
                    if (writer != null)
                        writer.WriteMessage("\n[CableTransfer] Improved solution covers part of a panel group, so it was not applied. Existing strings are unchanged.");
                    return PartialGroupResult;
                }

                using (doc.LockDocument())
                {
                    // Snapshots must be taken before the erase below, which removes the very
                    // polylines and labels these snapshots read from.
                    oldStrings = CaptureStringSnapshotsForGroup(db, targetPanelHandles, writer);
                    if (writer != null)
                        writer.WriteMessage($"\n[CableTransfer] Captured {oldStrings.Count} pre-apply string snapshot(s).");

                    // This call aborts its own transaction and throws on failure. The outer catch
                    // then returns -1 before anything is drawn.
                    int erased = ErasePanelGroupEntities(db, targetPanelHandles, writer,
                                                         out erasedStartEndHandles);
                    if (writer != null)
                        writer.WriteMessage($"\n[CableTransfer] Erased {erased} string/homerun entities from this panel group.");
                }

                // Runs outside any lock because it only compares in-memory handle lists.
                List<TransferredStringInfo> inheritanceMap = BuildOverlapMapWithLengthFallback(oldStrings, newStrings);
                int mappedCount = inheritanceMap.Count(t => t.MatchedOldString != null);
                if (writer != null)
                    writer.WriteMessage($"\n[CableTransfer] Inheritance: {mappedCount}/{newStrings.Count} new string(s) matched to old assignments.");

                int drawn;
                using (doc.LockDocument())
                {
                    // The drawn count comes back as newStrings.Count, not from a scan of the
                    // drawing.
                    drawn = DrawStringsForMatrix(db, improvedMatrix, newStrings.Count, writer);
                }

                // Skipped when no new string found a donor. The drawn strings then keep whatever
                // circuit data the placement wrote.
                if (drawn > 0 && mappedCount > 0)
                {
                    using (doc.LockDocument())
                    {
                        int rewritten = RewriteAssignmentsFromInheritance(
                            db, targetPanelHandles, inheritanceMap, writer);
                        if (writer != null)
                            writer.WriteMessage($"\n[CableTransfer] Rewrote assignments on {rewritten} new string(s).");
                    }
                }

                if (drawn > 0)
                {
                    using (doc.LockDocument())
                    {
                        try
                        {
                            // A fresh BranchCmd is used only to read the group's stored data and
                            // then save it. The read uses its own committed transaction.
                            BranchCmd persistCmd = new BranchCmd(false);

                            PanelGroupData pgData;
                            using (Transaction readTr = db.TransactionManager.StartTransaction())
                            {
                                pgData = persistCmd.ReadBlockGroupData(readTr, targetGroupId);
                                readTr.Commit();
                            }

                            // The stored matrix is replaced by MatrixToPersist's merge of the old
                            // stored matrix and the improved one. Both JSON strings are serialised
                            // here and handed over ready to write.
                            if (pgData?.panelGroupJson != null)
                            {
                                MatrixJson persistedMatrix = MatrixToPersist(pgData.matrixJson, improvedMatrix);
                                pgData.matrixJson = persistedMatrix;
                                string newMatrixJsonStr = JsonConvert.SerializeObject(persistedMatrix);
                                string pgJsonStr = JsonConvert.SerializeObject(pgData.panelGroupJson);

                                persistCmd.SaveBlockGroupDataBatchPreSerialized(
                                    new List<PanelGroupData> { pgData },
                                    new[] { newMatrixJsonStr },
                                    new[] { pgJsonStr });

                                if (writer != null)
                                    writer.WriteMessage("\n[CableTransfer] Persisted improved matrix to panel group XRecord.");
                            }
                            else
                            {
                                if (writer != null)
                                    writer.WriteMessage("\n[CableTransfer] Warning: could not read panel group data to persist improved matrix (stale matrix may revert on next solve).");
                            }
                        }
                        catch (Exception persistEx)
                        {
                            // A persist failure only produces a warning; the drawn strings stay in
                            // place.
                            if (writer != null)
                                writer.WriteMessage($"\n[CableTransfer] Warning: failed to persist improved matrix: {persistEx.Message}");
                        }
                    }
                }

                if (writer != null)
                    writer.WriteMessage($"\n[CableTransfer] Transfer complete: {drawn} strings drawn, inheritance applied.");
                // The endpoint set is non-empty whenever an erased string had from or to handles,
                // which is also when linked homeruns may have been removed.
                if (erasedStartEndHandles != null
                    && erasedStartEndHandles.Count > 0
                    && writer != null)
                {
                    writer.WriteMessage("\n[CableTransfer] Homeruns linked to erased strings were cleared - re-run LEAFHOMERUNS for this panel group when ready.");
                }

                // Journal emission is best-effort. Any failure is reported, and the method still
                // returns drawn.
                try
                {
                    using (doc.LockDocument())
                    {
                        // Captured after drawing and rewriting, so these are the group's polylines
                        // as they are now. Example: three strings cleared and three drawn, with
                        // one pair passing the strict rules, gives cleared=3, created=3 and
                        // remap=1.
                        List<StringSnapshot> currentEmit = CaptureStringSnapshotsForGroup(db, targetPanelHandles, writer);
                        // Handles are trimmed and upper-cased, and blank ones are dropped. The ??
                        // guards fall back to empty lists.
                        List<string> clearedHandles = NormalizeHandles((oldStrings ?? new List<StringSnapshot>()).Select(s => s.PolylineHandle));
                        List<string> createdHandles = NormalizeHandles((currentEmit ?? new List<StringSnapshot>()).Select(s => s.PolylineHandle));

                        // A cleared polyline maps to a created one only when the strict rules
                        // accept the pair. Unmatched handles simply get no entry.
                        Dictionary<string, string> emitRemap = ComputeStrictRemap(oldStrings, currentEmit);

                        using (Transaction jtr = db.TransactionManager.StartTransaction())
                        {
                            WriteResolveJournal(jtr, db, "deep_search_apply", clearedHandles, createdHandles, emitRemap);
                            jtr.Commit();
                        }

                        if (writer != null)
                            writer.WriteMessage($"\n[CableTransfer] ReSolveJournal rev written: cleared={clearedHandles.Count}, created={createdHandles.Count}, remap={emitRemap.Count}.");
                    }
                }
                catch (Exception journalEx)
                {
                    // The inner try stops a failing writer from escaping the journal handler.
                    try
                    {
                        if (writer != null)
                            writer.WriteMessage($"\n[CableTransfer] ReSolveJournal emit skipped: {journalEx.Message}");
                    }
                    catch { }
                }

                // Also reached when the grid had no strings; 0 is then returned.
                return drawn;
            }
            catch (Exception ex)
            {
                // Any other failure lands here, including an erase failure rethrown from
                // ErasePanelGroupEntities. It is reported, sent to telemetry and mapped to -1.
                // Transactions already committed by earlier phases stay committed.
                if (writer != null)
                    writer.WriteMessage($"\n[CableTransfer] Error: {ex.Message}");
                Telemetry.TrackException(ex, "CableTransferEngine.ApplyImprovedSolution");
                return -1;
            }
        }

        /// <summary>
        /// Capture the SPECIFIC panel group's current string layout as a serialised MatrixJson string.
        /// This is the correct snapshot for undo/revert: it contains only the target group's panels/Seq values,
        /// so restoring it via ApplyMatrixSnapshot will ONLY affect the targeted panel group.
        ///
        /// Pass the already-known block handle (e.g. captured by ApplyImprovedSolution),
        /// or null to fall back to the panel-list match (slower; scans ALL PANELGROUP XRecords).
        ///
        /// Returns null if no matching group can be identified.
        /// </summary>
        public static string CaptureMatrixSnapshotForGroup(Document doc,
                                                           string panelGroupBlockHandle,
                                                           MatrixJson referenceMatrix)
        {
            // A null document or database yields null, the same value as "no group found".
            if (doc == null)
                return null;

            Database db = doc.Database;
            if (db == null)
                return null;

            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                    // Create a fast lookup set from the reference matrix when no handle is given.
                    HashSet<string> refPanelIds = null;
                    // The reference matrix is used only when no handle is given. With neither a
                    // handle nor a reference, the first panel group with a readable XRecord is
                    // returned.
                    if (string.IsNullOrEmpty(panelGroupBlockHandle) && referenceMatrix != null)
                        refPanelIds = ExtractPanelHandlesFromMatrix(referenceMatrix);

                    // Blocks are visited in model space order, and the first acceptable one ends
                    // the scan.
                    foreach (ObjectId objId in btr)
                    {
                        BlockReference blockRef = tr.GetObject(objId, OpenMode.ForRead) as BlockReference;
                        if (blockRef == null)
                            continue;

                        // FAST PATH: caller already knows which block is this group.
                        if (!string.IsNullOrEmpty(panelGroupBlockHandle) &&
                            blockRef.Handle.ToString() != panelGroupBlockHandle)
                            continue;

                        // Read XRecord and verify it is a matrix snapshot.
                        ObjectId extDictId = blockRef.ExtensionDictionary;
                        if (extDictId == ObjectId.Null)
                            continue;

                        DBDictionary extDict = tr.GetObject(extDictId, OpenMode.ForRead) as DBDictionary;
                        // Only blocks carrying a LEAF-PANELGROUP entry in their extension
                        // dictionary count as panel groups.
                        if (extDict == null || !extDict.Contains("LEAF-PANELGROUP"))
                            continue;

                        ObjectId xrecId = extDict.GetAt("LEAF-PANELGROUP");
                        Xrecord xrec = tr.GetObject(xrecId, OpenMode.ForRead) as Xrecord;
                        if (xrec?.Data == null)
                            continue;

                        TypedValue[] values = xrec.Data.AsArray();
                        if (values == null || values.Length == 0)
                            continue;

                        int index = 0;
                        // The stored JSON is returned exactly as read, without flattening a
                        // two-part Sequences array. ApplyMatrixSnapshot later replays it through
                        // the same parser that does the flattening.
                        string json = BranchCmdCore.ReadChunkedStringPublic(values, ref index);
                        if (string.IsNullOrEmpty(json))
                            continue;

                        // When no handle is given, verify this group actually overlaps the reference.
                        if (refPanelIds != null)
                        {
    try
    {
        MatrixJson candidate = JsonConvert.DeserializeObject<MatrixJson>(json);
        HashSet<string> candidatePanels = ExtractPanelHandlesFromMatrix(candidate);
        // A single shared Code 1 panel is enough. Unlike FindMatchingPanelGroupBlock, this takes
        // the first overlapping group, not the one with the most overlap.
        if (!candidatePanels.Overlaps(refPanelIds))
            continue;
    }
    catch (Exception pex)
    {
        doc?.Editor?.WriteMessage($"\n[CableTransfer:CaptureMatrixSnapshotForGroup] Skipped panel group {blockRef.Handle}: XRecord parse failed: {pex.GetType().Name}: {pex.Message}\n");
        continue;
    }
                        }

                        // The read-only transaction is committed before the JSON is returned.
                        tr.Commit();
                        return json;
                    }

                    tr.Commit();
                }
            }
            catch (Exception)
            {
                // Defensive: never let the revert path crash the command.
            }

            // Also reached when the scan finds nothing.
            return null;
        }

        [Obsolete("Use CaptureMatrixSnapshotForGroup with a known handle or reference matrix.")]
        public static string CaptureCurrentMatrixSnapshot(Document doc)
        {
            // Same as calling the newer method with neither a handle nor a reference, so it
            // returns the first panel group in model space that has stored data.
            return CaptureMatrixSnapshotForGroup(doc, null, null);
        }

        /// <summary>
        /// Restore a previously captured matrix snapshot by applying it as a "solved"
        /// grid to the TARGETED panel group. All existing string/homerun entities are
        /// erased first, then strings are drawn fresh from the snapshot matrix.
        ///
        /// When <paramref name="panelGroupBlockHandle"/> is known, the exact panel group is
        /// targeted without a full ModelSpace scan beyond locating its block.
        /// </summary>
        public static int ApplyMatrixSnapshot(string matrixJsonText,
                                              string panelGroupBlockHandle,
                                              IMessageWriter writer)
        {
            // Null or empty text is refused before the synthetic result is built.
            if (string.IsNullOrEmpty(matrixJsonText))
            {
                if (writer != null)
                    writer.WriteMessage("\n[CableTransfer] ApplyMatrixSnapshot: empty snapshot.");
                return -1;
            }

            // Wraps the snapshot as a one-element SolvedJsons list so it runs through the full
            // apply path: whole-group check, erase, inheritance, persist and journal.
            // ApplyImprovedSolution does not read the score fields.
            DeepSearchResult synthetic = new DeepSearchResult
            {
                JobId = "history-snapshot",
                SolvedJsons = new List<string> { matrixJsonText },
                Score = 0.0,
                InitialScore = 0.0,
                Improvement = 0.0,
                SolutionsEvaluated = 0,
                Timestamp = DateTime.UtcNow,
                StringCounts = new List<int>()
            };

            // No handle callback is passed, and the journal source stays "deep_search_apply",
            // since the apply path fixes it.
            return ApplyImprovedSolution(synthetic, writer, panelGroupBlockHandle, null);
        }

        [Obsolete("Pass the panel-group handle so revert targets the right group.")]
        public static int ApplyMatrixSnapshot(string matrixJsonText, IMessageWriter writer)
        {
            // Without a handle, matching falls back to the panel-overlap search over every group.
            return ApplyMatrixSnapshot(matrixJsonText, null, writer);
        }

        #endregion

        #region Helpers

        public static MatrixJson MatrixToPersist(MatrixJson stored, MatrixJson improved)
        {
            // This merged result, not the raw improved matrix, is what ApplyImprovedSolution
            // stores back on the group.
            return GroupPanelSet.KeepInputLayout(stored, improved, stitched: true);
        }

        /// <summary>
        /// Parse the improved grid JSON from the first improved DeepSearch result.
        /// A two-part "Sequences" array is flattened into a single list of rows before deserialising.
        /// </summary>
        private static MatrixJson ParseImprovedMatrix(String improvedJson, IMessageWriter writer)
        {
            try
            {
                // Parsed once as a JObject so the shape of Sequences can be checked before typed
                // deserialisation.
                JObject rootDoc = JObject.Parse(improvedJson);
                JToken sequencesToken = rootDoc["Sequences"];
                if (sequencesToken?.Type == JTokenType.Array)
                {
                    JArray outer = sequencesToken as JArray;
                    // Only an outer array of exactly two elements whose first element is itself an
                    // array is flattened; other shapes pass through unchanged. Example: [[r1, r2],
                    // [r3]] becomes [r1, r2, r3].
                    if (outer.Count == 2 && outer[0].Type == JTokenType.Array)
                    {
                        JArray merged = new JArray();
                        foreach (JToken row in (JArray)outer[0])
                            merged.Add(row);
                        foreach (JToken row in (JArray)outer[1])
                            merged.Add(row);
                        rootDoc["Sequences"] = merged;
                        // The rewritten JSON replaces the input text, so the typed deserialiser
                        // sees the flat row list.
                        improvedJson = rootDoc.ToString();
                    }
                }

                MatrixJson solved = JsonConvert.DeserializeObject<MatrixJson>(improvedJson);
                // A grid that deserialises to null or has no rows yields null with a message. Any
                // exception, including malformed JSON, does the same through the catch.
                if (solved?.Rows == null || solved.Rows.Count == 0)
                {
                    if (writer != null)
                        writer.WriteMessage("\n[CableTransfer] Improved grid has no rows - cannot redraw.");
                    return null;
                }
                return solved;
            }
            catch (Exception ex)
            {
                if (writer != null)
                    writer.WriteMessage($"\n[CableTransfer] Failed to parse improved matrix: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Upper-cased ids of Code 1 panels regardless of Seq, so Code 1 panels that belong to no
        /// string still count as group members. A null matrix, rows list or panel list gives an
        /// empty or partial set instead of throwing.
        /// </summary>
        private static HashSet<string> ExtractPanelHandlesFromMatrix(MatrixJson matrix)
        {
            HashSet<string> handles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (matrix?.Rows == null) return handles;
            foreach (PanelRowJson row in matrix.Rows)
            {
                if (row?.Panels == null) continue;
                foreach (PanelJson panel in row.Panels)
                {
                    if (panel != null && panel.Code == 1 && !string.IsNullOrEmpty(panel.Id))
                        handles.Add(panel.Id.ToUpper());
                }
            }
            return handles;
        }

        /// <summary>
        /// Find the panel group block that owns most of the improved matrix's panels.
        /// Fast path if knownHandle is provided: only that block is read.
        /// </summary>
        private static ObjectId FindMatchingPanelGroupBlock(
            Database db,
            MatrixJson improvedMatrix,
            String knownHandle,
            out HashSet<String> targetPanelHandles)
        {
            // Never null on return, even on the failure paths.
            targetPanelHandles = new HashSet<String>(StringComparer.OrdinalIgnoreCase);

            // Collect all panel handles from improved matrix (single pass: Code==1 panels)
            HashSet<String> improvedPanels = ExtractPanelHandlesFromMatrix(improvedMatrix);
            // A grid with no Code 1 panels cannot match any group.
            if (improvedPanels.Count == 0)
                return ObjectId.Null;

            ObjectId bestMatch = ObjectId.Null;
            int bestMatchCount = 0;
            HashSet<String> bestMatchSet = null;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                    foreach (ObjectId id in btr)
                    {
                        BlockReference blockRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (blockRef == null)
                            continue;

                        // FAST PATH: if we already know the target panel group, skip all
                        // other panel groups. Avoids N-1 xrecord deserialisations.
                        if (!string.IsNullOrEmpty(knownHandle)
                            && blockRef.Handle.ToString() != knownHandle)
                            continue;

                        ObjectId extDictId = blockRef.ExtensionDictionary;
                        if (extDictId == ObjectId.Null)
                            continue;

                        DBDictionary extDict = tr.GetObject(extDictId, OpenMode.ForRead) as DBDictionary;
                        if (extDict == null || !extDict.Contains("LEAF-PANELGROUP"))
                            continue;

                        ObjectId xrecId = extDict.GetAt("LEAF-PANELGROUP");
                        Xrecord xrec = tr.GetObject(xrecId, OpenMode.ForRead) as Xrecord;
                        if (xrec?.Data == null)
                            continue;

                        TypedValue[] values = xrec.Data.AsArray();
                        if (values == null || values.Length == 0)
                            continue;

                        int index = 0;
                        // The group's stored JSON, read from the start of the record through
                        // BranchCmdCore's chunk reader.
                        string json = BranchCmdCore.ReadChunkedStringPublic(values, ref index);
                        if (string.IsNullOrEmpty(json))
                            continue;

                        try
                        {

// The same two-part Sequences flattening as ParseImprovedMatrix, applied to the stored group JSON
// before deserialising.
Newtonsoft.Json.Linq.JObject root = Newtonsoft.Json.Linq.JObject.Parse(json);
JToken seqToken = root["Sequences"];
MatrixJson groupMatrix;
if (seqToken?.Type == JTokenType.Array)
{
    JArray outer = seqToken as JArray;
    if (outer.Count == 2 && outer[0].Type == JTokenType.Array)
    {
        // Flat array of rows
        JArray merged = new JArray();
        foreach (JToken row in (JArray)outer[0]) merged.Add(row);
        foreach (JToken row in (JArray)outer[1]) merged.Add(row);
        root["Sequences"] = merged;
        json = root.ToString();
    }
}
groupMatrix = JsonConvert.DeserializeObject<MatrixJson>(json);
                            HashSet<string> groupPanels = ExtractPanelHandlesFromMatrix(groupMatrix);
                            // Groups without Code 1 panels are skipped even on the fast path, so a
                            // known handle whose record lists no panels yields ObjectId.Null.
                            if (groupPanels.Count == 0)
                                continue;

                            // FAST PATH result: exact match on the known handle, no overlap scan needed.
                            if (!string.IsNullOrEmpty(knownHandle))
                            {
                                // On the fast path the stored panels become the target directly.
                                // bestMatchSet stays null, so the assignment after the loop leaves
                                // them alone.
                                bestMatch = id;
                                targetPanelHandles = groupPanels;
                                break;
                            }

                            /* SECONDARY MATCH: count overlap between improved and the group. */
                            int overlap = improvedPanels.Count(h => groupPanels.Contains(h));
                            // Overlap counts the improved panels found in this group. Example: an
                            // improved grid of 20 panels, group A holding 18 of them and group B
                            // holding 5, so A wins. Strict > keeps the first group seen when
                            // counts are equal.
                            if (overlap > bestMatchCount)
                            {
                                bestMatchCount = overlap;
                                bestMatch = id;
                                bestMatchSet = groupPanels;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A group whose XRecord cannot be parsed is reported and skipped, and
                            // the scan continues.
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage($"\n[CableTransfer:FindMatchingPanelGroupBlock] Skipped panel group {blockRef.Handle}: XRecord parse failed: {ex.GetType().Name}: {ex.Message}\n");
                            continue;
                        }
                    }

                    tr.Commit();
                }
                catch
                {
                    // On any other failure the transaction is aborted. Whatever best match was
                    // found before the failure is still returned.
                    tr.Abort();
                }
            }

            // Target panels are the whole stored group, which can include panels absent from the
            // improved grid. ApplyImprovedSolution relies on this to detect partial coverage.
            if (bestMatchSet != null)
                targetPanelHandles = bestMatchSet;

            return bestMatch;
        }

        /// <summary>
        /// Capture existing LEAF-tagged strings on the string layer that lie entirely within
        /// the target panel group, recording their string polylines' circuit
        /// and panel set so we can find overlap-based inheritance donors.
        /// </summary>
        private static List<StringSnapshot> CaptureStringSnapshotsForGroup(Database db,
                                                                           HashSet<String> targetPanelHandles,
                                                                           IMessageWriter writer)
        {
            List<StringSnapshot> snapshots = new List<StringSnapshot>();
            // An empty target or an unset string layer yields an empty list without opening a
            // transaction.
            if (targetPanelHandles == null || targetPanelHandles.Count == 0)
                return snapshots;

            string stringLayer = Properties.Settings.Default.StringLayer;
            if (string.IsNullOrEmpty(stringLayer))
                return snapshots;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                    foreach (ObjectId id in btr)
                    {
                        Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity == null || entity.IsErased)
                            continue;

                        Polyline poly = entity as Polyline;
                        if (poly == null)                                            // Not a string
                            continue;
                        // The layer match ignores case.
                        if (!String.Equals(poly.Layer, stringLayer, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // THIS IS THE MATCHING XDATA FROM CREATION
                        ResultBuffer rb = poly.GetXDataForApplication("LEAF");
                        if (rb == null)                                                  // No LEAF xdata
                            continue;

                        CableXData cableData = new CableXData(rb);
                        // The xdata must parse and mark the polyline as a string; other LEAF
                        // cables on the same layer are skipped.
                        if (!cableData.mValid || cableData.mWhich != AppConstants.String)           // Does not describe a string.
                            continue;
                        if (cableData.mPanelHandles == null || cableData.mPanelHandles.Count == 0)
                            continue;

                        // A string is captured only if all of its panels are in the group, so one
                        // panel outside excludes it. ErasePanelGroupEntities and
                        // RewriteAssignmentsFromInheritance use the same test, so the captured,
                        // erased and rewritten sets line up.
                        bool allInGroup = true;
                        foreach (String ph in cableData.mPanelHandles)
                        {
                            if (!targetPanelHandles.Contains(ph.ToUpper()))
                            {
                                allInGroup = false;
                                break;
                            }
                        }

                        if (!allInGroup)
                            continue;

                        // Panel handles are upper-cased to match the new strings' handles from
                        // ExtractNewStrings. PanelCount is the raw list length.
                        StringSnapshot snap = new StringSnapshot
                        {
                            PolylineHandle = poly.Handle.ToString(),
                            Circuit = cableData.mCircuit,
                            PanelHandles = cableData.mPanelHandles.Select(h => h.ToUpper()).ToList(),
                            PanelCount = cableData.mPanelHandles.Count
                        };

                        // MTEXT label has its own xdata carrying inverter/mppt/colour.
                        if (!String.IsNullOrEmpty(cableData.mCircuitTextHandle))
                        {
                            try
                            {
                                // Label lookup fails quietly. When the label cannot be resolved or
                                // read, or its xdata is invalid, the snapshot keeps only circuit
                                // and panels, and inverter, MPPT and colour stay as the snapshot
                                // type sets them. The rewrite step treats '\0', 0 and below as
                                // missing.
                                ObjectId textId = AcadCommandBaseCore.GetObjectIdFromHandle(
                                    db, cableData.mCircuitTextHandle);

                                if (textId != ObjectId.Null && !textId.IsErased)
                                {
                                    MText labelMText = tr.GetObject(textId, OpenMode.ForRead) as MText;
                                        if (labelMText != null)
                                    {
                                        ResultBuffer textXData = labelMText.GetXDataForApplication("LEAF");
                                        if (textXData != null)
                                        {
                                            TagXData tagData = new TagXData(textXData);             // Circuit tags
                                            if (tagData.mValid)
                                            {
                                                snap.InverterNumber = tagData.mInverterNumber;
                                                // Only the first character of the stored MPPT letter
                                                // is kept; an empty value becomes 'a'.
                                                snap.MpptLetter = !String.IsNullOrEmpty(tagData.mMpptLetter)
                                                    ? tagData.mMpptLetter[0] : 'a';
                                                snap.ColorIndex = tagData.mColorCtr;
                                            }
                                        }
                                    }
                                }
                            }
                            catch { }
                        }

                        snapshots.Add(snap);
                    }

                    tr.Commit();
                }
                catch (Exception ex)
                {
                    // On error the transaction is aborted, and the snapshots gathered so far are
                    // still returned.
                    if (writer != null)
                        writer.WriteMessage($"\n[CableTransfer] CaptureStringSnapshotsForGroup error: {ex.Message}");
                    tr.Abort();
                }
            }

            return snapshots;
        }

        /// <summary>
        /// True when either end handle of a homerun appears among the erased string polylines or
        /// their endpoint objects. Blank handles and null sets never match. Example: a homerun from
        /// "4F" to "9C" with erased endpoints {4F} returns true. Lookups use whatever comparer the
        /// passed sets carry.
        /// </summary>
        internal static bool HomerunLinksToErasedString(string homerunFromHandle,
                                                        string homerunToHandle,
                                                        HashSet<string> erasedStringPolylineHandles,
                                                        HashSet<string> erasedStringEndpointHandles)
        {
            bool Hit(string h) => !string.IsNullOrEmpty(h)
                && ((erasedStringPolylineHandles != null && erasedStringPolylineHandles.Contains(h))
                    || (erasedStringEndpointHandles != null && erasedStringEndpointHandles.Contains(h)));
            return Hit(homerunFromHandle) || Hit(homerunToHandle);
        }

        /// <summary>
        /// Erases, in one transaction, every LEAF string lying fully inside the group, its endpoint
        /// and label objects, and any homerun linked to them. Returns the total erased, strings and
        /// homeruns together. erasedStartEndHandles receives the strings' from and to handles for
        /// the caller's homerun message.
        /// </summary>
        private static int ErasePanelGroupEntities(Database db,
                                                   HashSet<String> targetPanelHandles,
                                                   IMessageWriter writer,
                                                   out HashSet<string> erasedStartEndHandles)
        {
            int erased = 0;
            erasedStartEndHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string stringLayer = Properties.Settings.Default.StringLayer;
            string homeRunLayer = Properties.Settings.Default.HomeRunLayer;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                    // Strings are collected in a read-only pass and erased in a second pass, so no
                    // erase happens while the first enumeration is running.
                    List<ObjectId> stringsToErase = new List<ObjectId>();
                    HashSet<string> erasedStringPolyHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (ObjectId id in btr)
                    {
                        Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity == null || entity.IsErased)
                            continue;

                        Polyline poly = entity as Polyline;
                        if (poly == null)
                            continue;
                        if (!String.Equals(poly.Layer, stringLayer,StringComparison.OrdinalIgnoreCase))
                            continue;

                        ResultBuffer rb = poly.GetXDataForApplication("LEAF");
                        if (rb == null)
                            continue;

                        CableXData cableData = new CableXData(rb);
                        if (!cableData.mValid || cableData.mWhich != AppConstants.String)
                            continue;
                        if (cableData.mPanelHandles == null || cableData.mPanelHandles.Count == 0)
                            continue;

                        bool allInGroup = true;
                        foreach (string ph in cableData.mPanelHandles)
                        {
                            if (!targetPanelHandles.Contains(ph.ToUpper()))
                            {
                                allInGroup = false;
                                break;
                            }
                        }

                        if (allInGroup)
                        {
                            // The polyline handle and both end handles are recorded so that the
                            // homerun pass can find cables pointing at either.
                            stringsToErase.Add(id);
                            erasedStringPolyHandles.Add(poly.Handle.ToString());
                            if (!string.IsNullOrEmpty(cableData.mFromHandle))
                                erasedStartEndHandles.Add(cableData.mFromHandle);
                            if (!string.IsNullOrEmpty(cableData.mToHandle))
                                erasedStartEndHandles.Add(cableData.mToHandle);
                        }
                    }

                    foreach (ObjectId id in stringsToErase)
                    {
                        // Xdata is read again from the write-opened polyline to get the end and
                        // label handles to remove.
                        Polyline poly = tr.GetObject(id, OpenMode.ForWrite) as Polyline;
                        if (poly == null || poly.IsErased)
                            continue;

                        ResultBuffer rb = poly.GetXDataForApplication("LEAF");
                        if (rb == null)
                            continue;

                        CableXData cableData = new CableXData(rb);

                        poly.Erase();
                        erased++;

                        // Free circuit / text / endpoint bulb objects
                        EraseHandleEntity(tr, db, cableData.mFromHandle);
                        EraseHandleEntity(tr, db, cableData.mToHandle);
                        EraseHandleEntity(tr, db, cableData.mCircuitTextHandle);
                    }


                    // Second scan of model space, for homeruns. Entities erased above now report
                    // IsErased and are skipped.
                    foreach (ObjectId id in btr)
                    {
                        Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity == null || entity.IsErased)
                            continue;

                        Polyline poly = entity as Polyline;
                        if (poly == null)
                            continue;
                        if (!String.Equals(poly.Layer, homeRunLayer, StringComparison.OrdinalIgnoreCase))
                            continue;

                        ResultBuffer rb = poly.GetXDataForApplication("LEAF");
                        if (rb == null)
                            continue;

                        CableXData cableData = new CableXData(rb);
                        if (!cableData.mValid)
                            continue;
                        // Only homerun start or end pieces are considered; other cables on the
                        // homerun layer stay.
                        if (cableData.mWhich != AppConstants.HomeRunStart && cableData.mWhich != AppConstants.HomeRunEnd)
                            continue;

                        if (HomerunLinksToErasedString(cableData.mFromHandle, cableData.mToHandle, erasedStringPolyHandles, erasedStartEndHandles))
                        {
                            // Opened for read during the scan, so it is upgraded before erasing.
                            poly.UpgradeOpen();
                            poly.Erase();
                            erased++;
                        }
                    }



                    tr.Commit();
                }
                catch (Exception ex)
                {
                    if (writer != null)
                        writer.WriteMessage($"\n[CableTransfer] ErasePanelGroupEntities error: {ex.Message}");
                    // On failure the whole transaction is aborted, so nothing is erased, and the
                    // error is passed on so the caller stops before drawing.
                    tr.Abort();
                    throw;
                }
            }
            return erased;
        }

        /// <summary>
        /// Wrap the new matrix in a transient BranchCmd so we can reuse
        /// StringPlacement.AddStrings to draw the new strings.
        /// </summary>
        private static int DrawStringsForMatrix(Database db,
                                                MatrixJson improvedMatrix,
                                                int expectedStringCount,
                                                IMessageWriter writer)
        {
            // BranchCmd(false) carries the improved matrix as mMatrixJsonSolved, and
            // StringPlacement is built on it to draw the strings.
            BranchCmd branchCmd = new BranchCmd(false);
            branchCmd.mMatrixJsonSolved = improvedMatrix;

            DrawingProperties props = new DrawingProperties();
            // Drawing settings are read again on each call.
            props.Read();
            Autodesk.AutoCAD.Colors.Color tagColor = AcadCommandBase.GetColorFromDescription(props.Default.TagColor);

            StringPlacement stringPlacement = new StringPlacement(branchCmd, tagColor, true, true);
            stringPlacement.ReadSolvedMatrix(props.Default.InstallationDesign);

            // BEGIN PARAMETER BLOCK — required before AddStrings(false)
            stringPlacement.mStringNumber = 1;
            // Numbering restarts at string 1 on inverter 1 for every call. Inherited numbers are
            // written afterwards by RewriteAssignmentsFromInheritance.
            stringPlacement.mInverterNumber = 1;

            stringPlacement.mNumStringPerMppt = props.Default.StringPerMppt;
            // A zero or negative setting falls back to 3, both for strings per MPPT and for the
            // MPPT count.
            if (stringPlacement.mNumStringPerMppt <= 0)
                stringPlacement.mNumStringPerMppt = 3;

            stringPlacement.mNumMppt = props.Default.NumMppt;
            if (stringPlacement.mNumMppt <= 0)
                stringPlacement.mNumMppt = 3;

            stringPlacement.mTerminalNumber = 1;
            stringPlacement.mStringsOnInverter = 0;
            // With both values at the fallback, one inverter takes 3 × 3 = 9 strings.
            stringPlacement.mMaxStringsPerInverter = stringPlacement.mNumMppt * stringPlacement.mNumStringPerMppt;
            stringPlacement.mColorCtr = 0;

            stringPlacement.mSequences = improvedMatrix.Sequences;
            stringPlacement.mStringLayer = props.Default.StringLayer;
            StringSizeForm.InverterData inverterData = DBUtils.GetInverterFromDB(Properties.Settings.Default.InverterSelection);
            // A missing inverter record yields false.
            stringPlacement.isOptimized = inverterData != null && inverterData.solarEdgeOptimized;
            stringPlacement.mStringWidth = props.Default.StringWidth;
            // END PARAMETER BLOCK

            stringPlacement.AddStrings(false);

            if (writer != null)
                writer.WriteMessage($"\n[CableTransfer] Drew {expectedStringCount} improved string(s).");

            // Returns the count the caller passed in, not a count read back from the drawing.
            return expectedStringCount;
        }

        #endregion

        #region Circuit inheritance rewrite helpers

        /// <summary>
        /// Build the replacement TagXData for a new string's circuit-text MText
        /// during post-solve inheritance.
        ///
        /// Behavior:
        ///   - Existing NUMMPPT, NSTRMPPT, STRNUM, strings-on-inverter and terminal
        ///     fields are preserved (not re-parsed from the circuit string).
        ///   - Only the fields that belong to "circuit identity/color" are
        ///     overwritten: inverter number, MPPT letter, colour index.
        ///   - If no valid existing tag data is available the preserved fields
        ///     are set to zero.
        /// </summary>
        internal static TagXData BuildInheritedTagXData(TagXData existing,
                                                        int inverterNumber,
                                                        string mpptLetter,
                                                        int colorIndex)
        {
            // Existing data counts only when it is present and valid.
            bool existingValid = existing != null && existing.mValid;

            // Example: a valid existing tag with 3 MPPTs, 2 strings per MPPT, string 5 and
            // terminal 7, inheriting inverter 4, letter "b" and colour 30. The 3, 2, 5 and 7 are
            // kept, along with strings-on-inverter, and 4, "b" and 30 are replaced. With a null
            // existing tag the kept fields become 0.
            return new TagXData(
                numMppt: existingValid ? existing.mNumMppt : 0,
                numStringPerMppt: existingValid ? existing.mNumStringPerMppt : 0,
                stringNumber: existingValid ? existing.mStringNumber : 0,
                inverterNumber: inverterNumber,
                mpptLetter: mpptLetter,
                stringsOnInverter: existingValid ? existing.mStringsOnInverter : 0,
                terminalNumber: existingValid ? existing.mTerminalNumber : 0,
                colorCtr: colorIndex);
        }

        /// <summary>
        /// Post-solve pass.
        ///
        /// Walk LEAF-tagged STRING polylines inside the target panel group and
        /// overwrite their Circuit / inverter / mppt / colour data from the
        /// matching donor snapshot. Geometry is left alone; only xdata, colours
        /// and MText contents are changed.
        ///
        /// This is the step that actually delivers "new solution inherits the
        /// closest-matching existing circuit". Without it, new strings just
        /// carry the circuit string prescribed by the solver.
        ///
        /// The destination MText's existing tag fields are preserved; only the
        /// identity/colour fields (inverter number, MPPT letter, colour index)
        /// are overridden.
        /// </summary>
        /// <returns>Number of strings whose assignment was actually rewritten.</returns>
        private static int RewriteAssignmentsFromInheritance(Database db,
                                                             HashSet<string> targetPanelHandles,
                                                             List<TransferredStringInfo> inheritanceMap,
                                                             IMessageWriter writer)
        {
            int rewritten = 0;
            string stringLayer = Properties.Settings.Default.StringLayer;
            // With the string layer unset nothing can be found, so 0 is returned.
            if (string.IsNullOrEmpty(stringLayer))
                return 0;

            // Donor lookup keyed by the new string's sorted, upper-cased panel list. Drawn
            // polylines are matched to donors through the same key.
            Dictionary<string, StringSnapshot> snapByKey = new Dictionary<string, StringSnapshot>(StringComparer.Ordinal);
            foreach (TransferredStringInfo tsi in inheritanceMap)
            {
                if (tsi.MatchedOldString == null) continue;
                if (tsi.NewString?.PanelHandles == null) continue;
                string key = HandleSetKey(tsi.NewString.PanelHandles);
                // If two new strings share a key, the first in the map keeps its donor.
                if (!snapByKey.ContainsKey(key))
                    snapByKey[key] = tsi.MatchedOldString;
            }

            // With no donor at all, the transaction is skipped.
            if (snapByKey.Count == 0)
                return 0;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                    foreach (ObjectId id in btr)
                    {
                        Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity == null || entity.IsErased)
                            continue;

                        Polyline poly = entity as Polyline;
                        if (poly == null)
                            continue;
                        if (!String.Equals(poly.Layer, stringLayer, StringComparison.OrdinalIgnoreCase))
                            continue;

                        ResultBuffer rb = poly.GetXDataForApplication("LEAF");
                        if (rb == null)
                            continue;

                        CableXData cableData = new CableXData(rb);
                        if (!cableData.mValid || cableData.mWhich != AppConstants.String)
                            continue;
                        if (cableData.mPanelHandles == null || cableData.mPanelHandles.Count == 0)
                            continue;

                        // The same full-containment test as capture and erase. A string with a
                        // panel outside the group is left untouched.
                        bool allInGroup = true;
                        foreach (string ph in cableData.mPanelHandles)
                        {
                            if (!targetPanelHandles.Contains(ph.ToUpper()))
                            {
                                allInGroup = false;
                                break;
                            }
                        }

                        if (!allInGroup)
                            continue;

                        // Handles are upper-cased before keying, so a drawn string matches when it
                        // lists the same panels as a new string in any order or case. Strings
                        // whose panel list matches no mapped new string are skipped.
                        string panelKey = HandleSetKey(cableData.mPanelHandles.Select(h => h.ToUpper()));
                        if (!snapByKey.TryGetValue(panelKey, out StringSnapshot donor))
                            continue;

                        // Defaults for donors whose label gave no data: a missing letter becomes
                        // 'a', and inverter 0 or below becomes 1.
                        char donorLetter = donor.MpptLetter == '\0' ? 'a' : donor.MpptLetter;
                        int donorInverter = donor.InverterNumber > 0 ? donor.InverterNumber : 1;

                        // Use the donor's circuit; when it has none, build a placeholder
                        // from the donor's inverter number and MPPT letter.
                        string inheritedCircuit = donor.Circuit;
                        if (String.IsNullOrEmpty(inheritedCircuit) || inheritedCircuit == "-")
                        {
                            // Example: a donor with no circuit, inverter 2 and letter 'b' gives
                            // "+?/2b". A donor circuit of "-" is treated the same way.
                            inheritedCircuit = String.Format("+?/{0}{1}", donorInverter, donorLetter);
                        }

                        // Only the circuit changes. End handles, label handle, panel count and
                        // panel list are copied from the drawn string's own xdata.
                        CableXData newCable = new CableXData(AppConstants.String, inheritedCircuit,
                                                             cableData.mFromHandle, cableData.mToHandle,
                                                             cableData.mCircuitTextHandle, cableData.mNumPanels,
                                                             cableData.mPanelHandles);
                        poly.UpgradeOpen();
                        poly.XData = newCable.BuildResultBufferPanels();
                        // A donor colour of 0 or below leaves the polyline's current colour.
                        poly.ColorIndex = donor.ColorIndex > 0 ? donor.ColorIndex : poly.ColorIndex;

                        // Touch the endpoint bulbs so they stay visually consistent with the
                        // new circuit. Geometry is unchanged so we don't re-place them.
                        TryRecolorEntity(tr, db, cableData.mFromHandle, donor.ColorIndex);
                        TryRecolorEntity(tr, db, cableData.mToHandle, donor.ColorIndex);

                        // Update the MTEXT label with the inherited circuit + inverter.
                        // Carry forward the destination MText's existing tag
                        // XData (MPPT count, string-per-MPPT, string number, terminals) instead
                        // of rebuilding it exclusively from the donor circuit string. Only the
                        // identity/colour fields (inverter number, MPPT letter, colour index) are
                        // overridden - everything else stays as the destination inverter had it.
                        if (!String.IsNullOrEmpty(cableData.mCircuitTextHandle))
                        {
                            try
                            {
                                ObjectId textId = AcadCommandBaseCore.GetObjectIdFromHandle(
                                    db, cableData.mCircuitTextHandle);
                                if (!textId.IsNull && !textId.IsErased)
                                {
                                    // Opened for write because its xdata, contents and colour may
                                    // all be replaced.
                                    MText labelMText = tr.GetObject(textId, OpenMode.ForWrite) as MText;
                                    if (labelMText != null)
                                    {
                                        // Read existing tag xdata (may be absent / invalid on a
                                        // hand-drawn label - in that case BuildInheritedTagXData
                                        // fills the preserved fields with zeros).
                                        TagXData existingTagData = null;
                                        try
                                        {
                                            ResultBuffer existingTextXData =
                                                labelMText.GetXDataForApplication("LEAF");
                                            if (existingTextXData != null)
                                                existingTagData = new TagXData(existingTextXData);
                                        }
                                        catch { /* missing or malformed - inheritance still proceeds below */ }

                                        TagXData newTag = BuildInheritedTagXData(
                                            existingTagData, donorInverter,
                                            donorLetter.ToString(), donor.ColorIndex);

                                        // If the built tag is not valid, the label's old xdata
                                        // stays, but its contents are still rewritten below.
                                        if (newTag.mValid)
                                            labelMText.XData = newTag.BuildResultBuffer();

                                        // The visible label text is the inherited circuit wrapped
                                        // in fixed formatting codes.
                                        labelMText.Contents =
                                            "{\\fArial|b0|i0|c0|p34;\\T0.85;" + inheritedCircuit + "}";
                                        if (donor.ColorIndex > 0)
                                            labelMText.ColorIndex = donor.ColorIndex;
                                    }
                                }
                            }
                            catch { }
                        }

                        // Counted once the polyline xdata is written, whether or not the label
                        // update succeeded.
                        rewritten++;
                    }

                    tr.Commit();
                }
                catch (Exception ex)
                {
                    if (writer != null)
                        writer.WriteMessage($"\n[CableTransfer] RewriteAssignmentsFromInheritance error: {ex.Message}");
                    tr.Abort();
                    // Any failure rolls back every rewrite in this pass, so the reported count is
                    // reset to 0.
                    rewritten = 0;
                }
            }

            return rewritten;
        }

        /// <summary>
        /// Builds an order-insensitive key: handles are upper-cased, sorted ordinally and joined
        /// with "|". Example: ["b2", "A1"] gives "A1|B2". Duplicates are kept, so ["A1", "A1"] and
        /// ["A1"] give different keys. Null elements become empty strings, and a null list gives
        /// the empty string.
        /// </summary>
        private static String HandleSetKey(IEnumerable<String> handles)
        {
            if (handles == null)
                return String.Empty;
            return String.Join("|", handles.Select(h => (h ?? String.Empty).ToUpper())
                                            .OrderBy(h => h, StringComparer.Ordinal));
        }

        /// <summary>
        /// Trims and upper-cases using invariant rules. Null, empty or whitespace-only input yields
        /// null. Example: " 2f " gives "2F".
        /// </summary>
        private static string NormalizeHandle(string handle)
        {
            if (string.IsNullOrWhiteSpace(handle))
                return null;
            return handle.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Normalises each handle and drops those that normalise to null, keeping order and
        /// duplicates. Null input gives an empty list.
        /// </summary>
        private static List<string> NormalizeHandles(IEnumerable<string> handles)
        {
            List<string> result = new List<string>();
            if (handles == null)
                return result;
            foreach (string h in handles)
            {
                string normalized = NormalizeHandle(h);
                if (!string.IsNullOrEmpty(normalized))
                    result.Add(normalized);
            }
            return result;
        }

        /// <summary>
        /// Write a single ReSolveJournal record into the NOD extension dictionary.
        ///
        /// Sets rev to one above the rev of the existing journal record, stamps since_rev
        /// with that existing rev, and stores the provided
        /// cleared / created handle vectors plus a flat remap from cleared to surviving.
        ///
        /// Best-effort: callers wrap in try/catch because the journal is optional
        /// infrastructure: failure to write must not block the apply path.
        /// </summary>
        public static void WriteResolveJournal(Transaction tr, Database db,
                                               string source,
                                               IEnumerable<string> cleared,
                                               IEnumerable<string> created,
                                               IDictionary<string, string> remap)
        {
            if (tr == null)  throw new ArgumentNullException(nameof(tr));
            if (db == null)  throw new ArgumentNullException(nameof(db));

            // sinceRev is the previous record's rev. Example: a stored rev of 4 gives rev 5 with
            // since_rev 4. No record, or unreadable JSON, gives rev 1 with since_rev 0, and a
            // negative stored rev is clamped to 0.
            int sinceRev = 0;
            string existing = ReadNamedObjectsExtensionXrecordString(tr, db, ResolveJournalDictionaryKey);
            if (!string.IsNullOrWhiteSpace(existing))
            {
                try
                {
                    JObject node = JsonConvert.DeserializeObject<JObject>(existing);
                    sinceRev = Math.Max(0, node?.Value<int?>("rev") ?? 0);
                }
                catch { sinceRev = 0; }
            }

            JObject remapJson = new JObject();
            if (remap != null)
            {
                // Entries are emitted in key order ignoring case, so the same remap always
                // serialises the same way. Pairs whose key or value normalises to null are
                // dropped, and keys that collide after normalisation keep the last value.
                foreach (KeyValuePair<string, string> kv in remap.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                {
                    string from = NormalizeHandle(kv.Key);
                    string to = NormalizeHandle(kv.Value);
                    if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to))
                        continue;
                    remapJson[from] = to;
                }
            }

            // The record holds rev, since_rev, source (empty for null), the normalised cleared and
            // created lists, and the remap object.
            JObject root = new JObject
            {
                ["rev"] = sinceRev + 1,
                ["since_rev"] = sinceRev,
                ["source"] = source ?? string.Empty,
                ["cleared"] = new JArray(NormalizeHandles(cleared)),
                ["created"] = new JArray(NormalizeHandles(created)),
                ["remap"] = remapJson
            };

            // Written as compact JSON, replacing any earlier record under the same key.
            WriteNamedObjectsExtensionXrecordString(tr, db, ResolveJournalDictionaryKey, root.ToString(Formatting.None));
        }

        private static string ReadNamedObjectsExtensionXrecordString(Transaction tr, Database db, string key)
        {
            // Returns null when the named objects dictionary has no extension dictionary or lacks
            // the key. Nothing is created on read.
            DBDictionary nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
            if (nod == null || nod.ExtensionDictionary == ObjectId.Null)
                return null;

            DBDictionary extDict = tr.GetObject(nod.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            if (extDict == null || !extDict.Contains(key))
                return null;

            Xrecord x = tr.GetObject(extDict.GetAt(key), OpenMode.ForRead) as Xrecord;
            var data = x?.Data?.AsArray();
            int index = 0;
            // A null record or null data reaches ReadChunkedString, which returns null.
            return ReadChunkedString(data, ref index);
        }

        private static void WriteNamedObjectsExtensionXrecordString(Transaction tr, Database db, string key, string value)
        {
            DBDictionary nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
            if (nod == null)
                throw new InvalidOperationException("NamedObjectsDictionary not found");

            // Upgraded only when needed, because the extension dictionary may have to be created
            // on it.
            if (!nod.IsWriteEnabled)
                nod.UpgradeOpen();

            if (nod.ExtensionDictionary == ObjectId.Null)
                nod.CreateExtensionDictionary();

            DBDictionary extDict = tr.GetObject(nod.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            if (extDict == null)
                throw new InvalidOperationException("NOD extension dictionary not found");

            if (!extDict.IsWriteEnabled)
                extDict.UpgradeOpen();

            // Remove, then SetAt, replaces the previous record instead of leaving a second entry.
            if (extDict.Contains(key))
                extDict.Remove(key);

            Xrecord xrec = new Xrecord();
            ResultBuffer rb = new ResultBuffer();
            // Chunks are at most 240 characters each, preceded by their count.
            WriteChunkedString(rb, value ?? string.Empty, 240);
            xrec.Data = rb;
            extDict.SetAt(key, xrec);
            // The new Xrecord must be registered with the transaction so that the commit keeps it.
            tr.AddNewlyCreatedDBObject(xrec, true);
        }

        /// <summary>
        /// Reads either a single 1000 string value as the whole payload, or a leading
        /// 90 chunk-count value followed by that many string chunks.
        /// </summary>
        private static string ReadChunkedString(TypedValue[] values, ref int index)
        {
            if (values == null || index >= values.Length)
                return null;

            // Single-string form: the whole payload is in one entry, and the index is advanced
            // past it.
            if (values[index].TypeCode == (short)DxfCode.ExtendedDataAsciiString)
            {
                string first = values[index].Value as string;
                index++;
                return first;
            }

            // Any other leading type means there is no readable string: null is returned and the
            // index is left unchanged.
            if (values[index].TypeCode != (short)DxfCode.Int32)
                return null;

            int count = Convert.ToInt32(values[index].Value);
            index++;
            StringBuilder sb = new StringBuilder();
            // Stops after count entries or at the end of the array. Entries of other types inside
            // the run are skipped but still consumed. Example: [Int32 3, "ab", "cd", "e"] returns
            // "abcde" and leaves index at 4.
            for (int i = 0; i < count && index < values.Length; i++)
            {
                if (values[index].TypeCode == (short)DxfCode.ExtendedDataAsciiString)
                    sb.Append(values[index].Value as string);
                index++;
            }

            return sb.ToString();
        }

        private static void WriteChunkedString(ResultBuffer rb, string value, int maxChunk)
        {
            if (rb == null) throw new ArgumentNullException(nameof(rb));
            // A chunk size of zero or below falls back to 240.
            if (maxChunk <= 0) maxChunk = 240;
            if (value == null) value = string.Empty;

            // Ceiling division. Example: 500 characters with maxChunk 240 gives (500 + 239) / 240
            // = 3 chunks of 240, 240 and 20.
            int chunkCount = (value.Length + maxChunk - 1) / maxChunk;
            // An empty value still writes a count of 1 and one empty chunk, which
            // ReadChunkedString returns as "".
            if (chunkCount <= 0) chunkCount = 1;
            rb.Add(new TypedValue((int)DxfCode.Int32, chunkCount));

            for (int i = 0; i < chunkCount; i++)
            {
                int start = i * maxChunk;
                int len = Math.Min(maxChunk, Math.Max(0, value.Length - start));
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, len > 0 ? value.Substring(start, len) : string.Empty));
            }
        }

        /// <summary>
        /// Sets the colour of the entity named by the handle within the caller's transaction. A
        /// blank handle, colour 0 or below, or an unresolved or erased object is ignored, and
        /// errors are swallowed so a missing endpoint bulb never stops the rewrite.
        /// </summary>
        private static void TryRecolorEntity(Transaction tr, Database db, string handle, int colorIndex)
        {
            if (string.IsNullOrEmpty(handle) || colorIndex <= 0)
                return;
            try
            {
                ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(db, handle);
                if (id.IsNull || id.IsErased)
                    return;
                Entity entity = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                if (entity != null && !entity.IsErased)
                    entity.ColorIndex = colorIndex;
            }
            catch { }
        }

        /// <summary>
        /// Erases the entity named by the handle within the caller's transaction. A blank,
        /// unresolved or already erased handle is skipped, and any error is swallowed.
        /// </summary>
        private static void EraseHandleEntity(Transaction tr, Database db, string handle)
        {
            if (string.IsNullOrEmpty(handle))
                return;
            try
            {
                ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(db, handle);
                if (id.IsNull || id.IsErased)
                    return;
                Entity entity = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                if (entity != null && !entity.IsErased)
                    entity.Erase();
            }
            catch { }
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// One ComputeStrictRemap input: a normalised polyline handle, its normalised panel set and
        /// the sorted key of that set.
        /// </summary>
        private sealed class StrictRemapCandidate
        {
            public string Handle { get; set; }

            public HashSet<string> PanelSet { get; set; }

            public string PanelKey { get; set; }
        }

        /// <summary>
        /// Compares snapshots by identity, so two distinct snapshots with equal contents stay
        /// separate entries, and any Equals override on StringSnapshot is bypassed.
        /// </summary>
        private sealed class ReferenceEqualityComparer : IEqualityComparer<StringSnapshot>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

            public bool Equals(StringSnapshot x, StringSnapshot y)
                => ReferenceEquals(x, y);

            /// <summary>
            /// Identity hash, consistent with the ReferenceEquals test above.
            /// </summary>
            public int GetHashCode(StringSnapshot obj)
                => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }

        #endregion
    }
}
