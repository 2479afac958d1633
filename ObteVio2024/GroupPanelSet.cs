/*
 * Compares and merges panel matrices by panel id, where only entries with code 1 and a non-empty
 * id count as panels and ids match case-insensitively. KeepInputLayout lays solved panel data back
 * onto the input's row layout for stitched results. LostOrRepeated checks that a transformation
 * kept every panel exactly once, and NotInMatrix finds handles that no matrix panel carries. The
 * private Panels iterator feeds all three and skips null rows, null lists and non-panel entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    public static class GroupPanelSet
    {
        public static MatrixJson KeepInputLayout(MatrixJson input, MatrixJson solved,
            bool stitched)
        {
            // Unstitched results and missing inputs pass the solved matrix through unchanged.
            if (!stitched || input == null || solved == null)
                return solved;

            var inputPanels = Panels(input).ToList();
            var solvedPanels = Panels(solved).ToList();
            var inputIds = new HashSet<string>(inputPanels.Select(p => p.Id),
                StringComparer.OrdinalIgnoreCase);
            var solvedIds = new HashSet<string>(solvedPanels.Select(p => p.Id),
                StringComparer.OrdinalIgnoreCase);
            // Merging needs unique ids on both sides and the same id set; otherwise the solved
            // matrix is returned as is, which also keeps ToDictionary below from failing on
            // duplicate keys and the byId lookup from missing.
            if (inputIds.Count != inputPanels.Count ||
                solvedIds.Count != solvedPanels.Count ||
                !inputIds.SetEquals(solvedIds))
            {
                return solved;
            }

            var byId = solvedPanels.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
            // Metadata comes from the solved matrix, but the rows and each entry's position come
            // from the input; each panel is swapped for the solved panel with the same id,
            // non-panel entries are kept from the input, all as fresh copies, and null rows or
            // panel lists stay null.
            return new MatrixJson
            {
                Dwgname = solved.Dwgname,
                Sequences = solved.Sequences,
                Modify = solved.Modify,
                GridBreakRows = solved.GridBreakRows,
                GridBreakCols = solved.GridBreakCols,
                SubGrids = solved.SubGrids,
                BridgeConnections = solved.BridgeConnections,
                SolvedSequenceLengths = solved.SolvedSequenceLengths,
                SolvedPanelsPerString = solved.SolvedPanelsPerString,
                Rows = input.Rows?.Select(row => row == null ? null : new PanelRowJson
                {
                    Panels = row.Panels?.Select(p => Copy(IsPanel(p) ? byId[p.Id] : p)).ToList()
                }).ToList()
            };
        }

        public static List<string> LostOrRepeated(MatrixJson before, MatrixJson after)
        {
            var afterCounts = Panels(after).GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            // Ids from before that are absent after, plus ids seen more than once after,
            // deduplicated and sorted. Example: before A, B, C and after A, a, C give A and B,
            // since a counts as A.
            return Panels(before).Select(p => p.Id)
                .Where(id => !afterCounts.ContainsKey(id))
                .Concat(afterCounts.Where(pair => pair.Value > 1).Select(pair => pair.Key))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static List<string> NotInMatrix(IEnumerable<string> handles, MatrixJson matrix)
        {
            var ids = new HashSet<string>(Panels(matrix).Select(p => p.Id),
                StringComparer.OrdinalIgnoreCase);
            var missing = new List<string>();
            if (handles == null)
                return missing;
            // Adding each accepted handle to the id set also reports a handle repeated in the
            // input only once; null or empty handles are skipped. Example: 1F, 2A, 2a against a
            // matrix holding 1F give 2A.
            foreach (var handle in handles)
                if (!string.IsNullOrEmpty(handle) && ids.Add(handle))
                    missing.Add(handle);
            return missing;
        }

        private static bool IsPanel(PanelJson panel) =>
            panel != null && panel.Code == 1 && !string.IsNullOrEmpty(panel.Id);

        private static IEnumerable<PanelJson> Panels(MatrixJson matrix)
        {
            if (matrix?.Rows == null)
                yield break;
            foreach (var row in matrix.Rows)
                if (row?.Panels != null)
                    foreach (var panel in row.Panels)
                        if (IsPanel(panel))
                            yield return panel;
        }

        /// <summary>
        /// Each field goes into a new PanelJson, so the merged matrix shares no panel objects with
        /// input or solved.
        /// </summary>
        private static PanelJson Copy(PanelJson panel) => panel == null ? null
            : new PanelJson
            {
                Code = panel.Code,
                Id = panel.Id,
                Seq = panel.Seq,
                InverterId = panel.InverterId,
                StringInputNumber = panel.StringInputNumber,
                X = panel.X,
                Y = panel.Y,
                Angle = panel.Angle
            };
    }
}
