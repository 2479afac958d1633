using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// The string-coverage arithmetic: per-group panel counts, strung counts, and the status texts
    /// built from them.
    /// </summary>
    public static class StrungCoverage
    {
        /// <summary>
        /// Reads the group records into per-group panel counts. A record with settled module slots counts
        /// those; a usable record (matrix and group both readable, not excluded) counts the distinct panels
        /// of its grid and add-ons, judged together with every other usable record; any other record counts
        /// its legacy handle list when it has one. A record that does not deserialise counts nothing.
        /// </summary>
        public static List<int> GroupPanelCounts(IEnumerable<GroupRecordText> records)
        {
            List<int> counts = new List<int>();
            List<GroupPanels> unrecorded = new List<GroupPanels>();
            List<int> unrecordedSlots = new List<int>();
            foreach (GroupRecordText record in records ?? Enumerable.Empty<GroupRecordText>())
            {
                if (record == null || string.IsNullOrWhiteSpace(record.GroupJson))
                    continue;
                try
                {
                    PanelGroupJson group = JsonConvert.DeserializeObject<PanelGroupJson>(record.GroupJson);
                    if (group == null)
                        continue;
                    // Settled module slots are the group's count.
                    if (group.ModuleSlots > 0)
                    {
                        counts.Add(group.ModuleSlots);
                        continue;
                    }
                    MatrixJson matrix;
                    List<string> pending;
                    if (ReadGroupRecord(record.MatrixJson, record.GroupJson, out matrix, out pending) ==
                        GroupRecordState.Usable)
                    {
                        // Remember where this group's count goes; the slot is filled in after
                        // every usable record has been seen, because a panel shared between usable
                        // records counts only in the first of them.
                        unrecordedSlots.Add(counts.Count);
                        // Placeholder count, overwritten below with the group's total from
                        // ForGroups.
                        counts.Add(0);
                        unrecorded.Add(new GroupPanels(null, matrix, pending));
                        continue;
                    }
                    // A record with no usable grid counts through its handle list, if it has one.
                    if (group.PanelHandlesList != null)
                        counts.Add(group.PanelHandlesList.Count);
                }
                catch (JsonException)
                {
                    // An unreadable record carries no panels.
                }
            }
            // The strung set is empty, so only Total is used here. Usable records are judged
            // together, so with two usable groups that both list handle "A", A counts in the first
            // group and not in the second.
            List<GroupStrungCount> restored = ForGroups(unrecorded, new HashSet<string>(System.StringComparer.OrdinalIgnoreCase));
            // ForGroups returns one result per input group in order, so index i lines up with
            // unrecordedSlots[i].
            for (int i = 0; i < restored.Count; i++)
                counts[unrecordedSlots[i]] = restored[i].Total;
            return counts;
        }

        /// <summary>The distinct trimmed panel handles of a group (its handle list first, then its add-ons):
        /// a handle that repeats counts once.</summary>
        public static List<string> GroupPanelHandles(PanelGroupJson group)
        {
            List<string> handles = new List<string>();
            if (group == null)
                return handles;
            HashSet<string> seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string pick in (group.PanelHandlesList ?? Enumerable.Empty<string>())
                .Concat(group.AddedPanelHandlesList ?? Enumerable.Empty<string>()))
            {
                string clean = pick?.Trim();
                if (!string.IsNullOrEmpty(clean) && seen.Add(clean))
                    handles.Add(clean);
            }
            return handles;
        }

        /// <summary>
        /// Folds one string record into the owned set: only a valid String record with at least one
        /// handle counts. Returns false when the record added nothing.
        /// </summary>
        public static bool TryAddStringRecord(ISet<string> strung, bool valid, string which,
            IEnumerable<string> handles)
        {
            // Blank, null and non-String records are rejected before any handle is read, so the
            // caller's set is only touched by a record that contributes.
            if (!valid || !string.Equals(which, AppConstants.String, System.StringComparison.OrdinalIgnoreCase))
                return false;
            // Collect into a local set first, so that a record whose handles are all blank or "NA"
            // leaves the caller's set unchanged and returns false.
            HashSet<string> owned = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            AddStrungHandles(owned, handles);
            if (owned.Count == 0)
                return false;
            foreach (string handle in owned)
                strung.Add(handle);
            return true;
        }

        /// <summary>
        /// Validates one group-info record and deserialises it. Returns Unreadable for a record whose
        /// matrix or group JSON is blank, missing, or invalid; Excluded for a record that uses in-block
        /// panel references or has settled module slots; or Usable with <paramref name="matrix"/> set and
        /// <paramref name="pendingHandles"/> holding the record's panel handles followed by its add-ons.
        /// </summary>
        public static GroupRecordState ReadGroupRecord(string matrixJson, string groupJson,
            out MatrixJson matrix, out List<string> pendingHandles)
        {
            matrix = null;
            pendingHandles = new List<string>();
            // Both JSON texts are needed; with either one blank the record is Unreadable, not
            // Excluded.
            if (string.IsNullOrWhiteSpace(matrixJson) || string.IsNullOrWhiteSpace(groupJson))
                return GroupRecordState.Unreadable;
            try
            {
                MatrixJson decodedMatrix = JsonConvert.DeserializeObject<MatrixJson>(matrixJson);
                PanelGroupJson group = JsonConvert.DeserializeObject<PanelGroupJson>(groupJson);
                if (decodedMatrix == null || group == null)
                    return GroupRecordState.Unreadable;
                // In-block panel references or settled slots: the grid no longer determines the panels.
                if (group.UsesInBlockPanelRefs || group.ModuleSlots > 0)
                    return GroupRecordState.Excluded;
                // The matrix is only handed out for a Usable record; on any other result it stays
                // null and the pending list stays empty.
                matrix = decodedMatrix;
                // Pending handles keep their raw form, untrimmed and possibly repeated; the
                // consumers skip blanks and remove duplicates themselves.
                pendingHandles = (group.PanelHandlesList ?? new List<string>())
                    .Concat(group.AddedPanelHandlesList ?? new List<string>()).ToList();
                return GroupRecordState.Usable;
            }
            catch (JsonException)
            {
                return GroupRecordState.Unreadable;
            }
        }

        /// <summary>
        /// Splits each string value at ',' and ';' and adds the trimmed, non-empty parts other than "NA"
        /// to the owned set.
        /// </summary>
        public static void AddStrungHandles(ISet<string> strung, IEnumerable<string> handles)
        {
            if (handles == null)
                return;
            foreach (string raw in handles)
            {
                if (raw == null)
                    continue;
                // One value may pack several handles, so "A1, B2;NA" adds A1 and B2.
                foreach (string part in raw.Split(new[] { ',', ';' }))
                {
                    string handle = part.Trim();
                    if (handle.Length > 0 && !System.StringComparer.OrdinalIgnoreCase.Equals(handle, "NA"))
                        strung.Add(handle);
                }
            }
        }

        /// <summary>
        /// One group's strung coverage: its distinct grid panel ids plus the pending handles that are not
        /// already in the grid (a joined id's parts included) make the total; the strung count is those
        /// found in <paramref name="strung"/>, and the unstrung extras are the pending handles outside the
        /// grid that are not strung.
        /// </summary>
        public static GroupStrungCount ForGroup(string name, MatrixJson matrix,
            IEnumerable<string> pendingHandles, ISet<string> strung)
        {
            // Distinct panel ids, so an id repeated across rows counts once.
            HashSet<string> gridIds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // Only cells with Code 1 and a non-blank Id count as panels.
            if (matrix?.Rows != null)
                foreach (PanelRowJson row in matrix.Rows)
                    if (row?.Panels != null)
                        foreach (PanelJson panel in row.Panels)
                            if (panel != null && panel.Code == 1 &&
                                !string.IsNullOrWhiteSpace(panel.Id))
                                gridIds.Add(panel.Id);
            // A joined id such as "A:B" is a single grid panel, but its parts A and B also count
            // as in-grid, so a pending "A" is not counted a second time.
            HashSet<string> gridHandles = new HashSet<string>(gridIds, System.StringComparer.OrdinalIgnoreCase);
            foreach (string joined in gridIds)
                foreach (string grid in joined.Split(':'))
                    gridHandles.Add(grid);
            HashSet<string> extraHandles = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (pendingHandles != null)
                foreach (string raw in pendingHandles)
                    if (!string.IsNullOrWhiteSpace(raw) && !gridHandles.Contains(raw) &&
                        gridIds.Add(raw))
                        extraHandles.Add(raw);
            IEnumerable<string> handles = strung ?? Enumerable.Empty<string>();
            HashSet<string> matched = new HashSet<string>(handles, System.StringComparer.OrdinalIgnoreCase);
            // The total is the grid panels plus the extras. The strung count covers both, but the
            // last figure covers only the extras, so a group with 10 grid panels, 2 extras, 7
            // strung and 1 extra unstrung gives 12, 7, 1.
            return new GroupStrungCount(name, gridIds.Count,
                gridIds.Count(matched.Contains),
                extraHandles.Count(handle => !matched.Contains(handle)));
        }

        /// <summary>Per group, the distinct panel ids in order (grid first, then the pending handles no
        /// group's grid holds). A panel counts once across all groups: the first group to list it keeps it.</summary>
        public static List<List<string>> GroupMembers(IReadOnlyList<GroupPanels> groups)
        {
            IReadOnlyList<GroupPanels> loaded = groups ?? new List<GroupPanels>();
            HashSet<string> gridOwners = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            List<List<string>> gridMembers = new List<List<string>>();
            foreach (GroupPanels group in loaded)
            {
                List<string> members = new List<string>();
                HashSet<string> present = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                if (group.Matrix?.Rows != null)
                    foreach (PanelRowJson row in group.Matrix.Rows)
                        if (row?.Panels != null)
                            foreach (PanelJson panel in row.Panels)
                                if (panel != null && panel.Code == 1 &&
                                    !string.IsNullOrWhiteSpace(panel.Id) && present.Add(panel.Id))
                                    members.Add(panel.Id);
                gridMembers.Add(members);
                // A joined id owns its own text and each of its parts.
                foreach (string id in members)
                {
                    gridOwners.Add(id);
                    foreach (string part in id.Split(':'))
                        gridOwners.Add(part);
                }
            }
            // A pending handle already held by any grid is skipped; the rest follow the grid members,
            // and a panel already claimed by an earlier group falls out.
            HashSet<string> extraOwners = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            List<List<string>> extras = new List<List<string>>();
            for (int i = 0; i < loaded.Count; i++)
            {
                GroupPanels group = loaded[i];
                List<string> members = gridMembers[i];
                foreach (string raw in group.PendingHandles)
                {
                    if (string.IsNullOrWhiteSpace(raw) || gridOwners.Contains(raw))
                        continue;
                    members.Add(raw);
                }
                // Where.Add keeps first-claim order across groups: a panel listed by group 0 and
                // group 2 stays only in group 0. The filter runs over grid members too, not just
                // the extras.
                extras.Add(members.Where(extraOwners.Add).ToList());
            }
            return extras;
        }

        /// <summary>
        /// The owned handles, each once, in the order they appear in the panel handles, then the added
        /// handles, then the owned list itself.
        /// </summary>
        public static List<string> InAutoBalanceOrder(IReadOnlyList<string> owned, IReadOnlyList<string> panelHandles,
            IReadOnlyList<string> addedHandles)
        {
            // Only owned handles can be output, and Remove lets each appear once, at its first
            // position across the three lists. An owned handle found in neither list still comes
            // last, in owned order.
            HashSet<string> remaining = new HashSet<string>(owned ?? new List<string>(), System.StringComparer.OrdinalIgnoreCase);
            List<string> ordered = new List<string>();
            foreach (string handle in (panelHandles ?? new List<string>()).Concat(addedHandles ?? new List<string>())
                .Concat(owned ?? new List<string>()))
                if (remaining.Remove(handle))
                    ordered.Add(handle);
            return ordered;
        }

        /// <summary>
        /// Coverage per group: the members come from <see cref="GroupMembers"/>, so a panel counts once
        /// project-wide. The strung count is the members found in <paramref name="strung"/>; the unstrung
        /// outside-grid count is the members no grid holds that are not strung.
        /// </summary>
        public static List<GroupStrungCount> ForGroups(IEnumerable<GroupPanels> groups, ISet<string> strung)
        {
            List<GroupPanels> loaded = (groups ?? Enumerable.Empty<GroupPanels>()).ToList();
            List<List<string>> memberIds = GroupMembers(loaded);
            // Every group's grid ids and their ':' parts, so that "outside grid" means no grid at
            // all, not just the group's own grid.
            HashSet<string> held = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (GroupPanels group in loaded)
                if (group.Matrix?.Rows != null)
                    foreach (PanelRowJson row in group.Matrix.Rows)
                        if (row?.Panels != null)
                            foreach (PanelJson panel in row.Panels)
                                if (panel != null && panel.Code == 1 &&
                                    !string.IsNullOrWhiteSpace(panel.Id))
                                {
                                    held.Add(panel.Id);
                                    foreach (string grid in panel.Id.Split(':'))
                                        held.Add(grid);
                                }
            IEnumerable<string> markers = strung ?? Enumerable.Empty<string>();
            HashSet<string> matched = new HashSet<string>(markers, System.StringComparer.OrdinalIgnoreCase);
            List<GroupStrungCount> counts = new List<GroupStrungCount>();
            for (int i = 0; i < loaded.Count; i++)
            {
                List<string> members = memberIds[i];
                counts.Add(new GroupStrungCount(loaded[i].Name, members.Count,
                    members.Count(matched.Contains),
                    members.Count(id => !held.Contains(id) && !matched.Contains(id))));
            }
            return counts;
        }

        /// <summary>Total panels across the groups: the denominator the headline reports.</summary>
        public static int TotalPanels(IEnumerable<GroupStrungCount> groups)
        {
            return groups == null ? 0 : groups.Sum(group => group.Total);
        }

        /// <summary>Total strung panels across the groups.</summary>
        public static int TotalStrung(IEnumerable<GroupStrungCount> groups)
        {
            return groups == null ? 0 : groups.Sum(group => group.Strung);
        }

        /// <summary>Unstrung panels that sit in no group's grid, summed over the groups: these are the
        /// panels Solve All cannot string.</summary>
        public static int TotalUnstrungOutsideGrid(IEnumerable<GroupStrungCount> groups)
        {
            return groups == null ? 0 : groups.Sum(group => group.UnstrungOutsideGrid);
        }

        /// <summary>True when any group has an unstrung panel.</summary>
        public static bool IsShort(IEnumerable<GroupStrungCount> groups)
        {
            return groups != null && groups.Any(group => group.Unstrung > 0);
        }

        /// <summary>The headline: the string count, then the strung count over the total panels
        /// (<see cref="TotalPanels"/>).</summary>
        public static string OverviewHeadline(int strings, IEnumerable<GroupStrungCount> groups)
        {
            // The sequence is materialised once so that the two sums do not enumerate the caller's
            // sequence twice.
            List<GroupStrungCount> counts = groups != null ? groups.ToList() : null;
            int panels = TotalPanels(counts);
            return string.Format("{0} {1}, {2} of {3} {4} strung", strings, strings == 1 ? "string" : "strings",
                TotalStrung(counts), panels, panels == 1 ? "panel" : "panels");
        }

        /// <summary>The status line: the strung count over the total, pointing to the String Overview.</summary>
        public static string StatusText(IEnumerable<GroupStrungCount> groups)
        {
            List<GroupStrungCount> counts = groups != null ? groups.ToList() : null;
            return TotalUnstrungOutsideGrid(counts) > 0
                ? string.Format("Not all panels are strung: {0} of {1}. See String Overview to fix.", TotalStrung(counts), TotalPanels(counts))
                : string.Format("Not all panels are strung: {0} of {1}. See String Overview.", TotalStrung(counts), TotalPanels(counts));
        }

        /// <summary>The shortfall text: the unstrung total, each short group's unstrung count (most first,
        /// at most <paramref name="maxGroups"/>), and a note on the panels that sit outside their grid.</summary>
        public static string ShortfallText(IEnumerable<GroupStrungCount> groups, int maxGroups = 6)
        {
            List<GroupStrungCount> short_ = (groups ?? Enumerable.Empty<GroupStrungCount>())
                .Where(group => group.Unstrung > 0)
                .OrderByDescending(group => group.Unstrung).ThenBy(group => group.Name, System.StringComparer.Ordinal)
                .ToList();
            if (short_.Count == 0)
                return string.Empty;
            int missing = short_.Sum(group => group.Unstrung);
            List<string> lines = new List<string> { missing == 1 ? "1 panel is not strung:"
                : string.Format("{0} panels are not strung:", missing) };
            // A negative maxGroups is treated as zero, which shows only the total and the "more
            // group(s)" line.
            int shown = System.Math.Min(short_.Count, System.Math.Max(0, maxGroups));
            lines.AddRange(short_.Take(shown).Select(group => string.Format("  {0}: {1}", group.Name, group.Unstrung)));
            if (shown < short_.Count)
                lines.Add(string.Format("  and {0} more group(s)", short_.Count - shown));
            // Counted over the short groups only. Every group with an outside-grid unstrung panel
            // is short, so this matches the project total.
            int orphans = TotalUnstrungOutsideGrid(short_);
            if (orphans > 0)
                lines.Add(orphans == 1 ? "1 of them is not in its panel group's grid, so Solve All cannot string it. If it was added after the groups were made, recreating the groups (Delete All Panel Groups, then Create Panel Groups and Run Auto-Balance on the Panel Groups step) fixes it. If a row is offset from its neighbours so two panels fall in one grid column, recreating gives the same grid, so string it by hand."
                    : string.Format("{0} of them are not in their panel group's grid, so Solve All cannot string them. If they were added after the groups were made, recreating the groups (Delete All Panel Groups, then Create Panel Groups and Run Auto-Balance on the Panel Groups step) fixes it. If a row is offset from its neighbours so two panels fall in one grid column, recreating gives the same grid, so string them by hand.", orphans));
            return string.Join(System.Environment.NewLine, lines);
        }
    }
}
