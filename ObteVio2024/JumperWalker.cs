/*
 * Walks a grid of panels from a start panel and returns an ordered path of up to count panels,
 * using a depth-first search with backtracking. Panel positions are snapped to row and column
 * cells measured from the pool's minimum X and Y. The reference panel decides which row direction
 * counts as away, and a density check on the start row sets the first column direction. Each row
 * change reverses the column direction, which produces a serpentine order. If the full count is
 * not reached within the backtrack budget, the longest path found is returned.
 */
using System;
using System.Collections.Generic;

namespace ObteVio
{
    public static class JumperWalker
    {
        /// <summary>
        /// count includes the start panel. An empty pool or a count that is not positive returns
        /// just the start panel, or an empty list when it is null. The result can be shorter than
        /// count.
        /// </summary>
        public static List<AutoFillSimulator.SimPanel> Walk(
            List<AutoFillSimulator.SimPanel> pool,
            AutoFillSimulator.SimPanel referencePanel,
            AutoFillSimulator.SimPanel startPanel,
            int count,
            double panelWidth,
            double panelHeight)
        {
            if (pool == null || pool.Count == 0 || count <= 0)
                return startPanel != null ? new List<AutoFillSimulator.SimPanel> { startPanel } : new List<AutoFillSimulator.SimPanel>();

            // 1. Find Origin
            double minX = double.MaxValue, minY = double.MaxValue;
            foreach (var p in pool) {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
            }

            // Snaps a panel to the nearest cell; with width 1.0, a panel 2.4 units right of minX
            // lands in column 2.
            System.Func<AutoFillSimulator.SimPanel, (int r, int c)> ToRC = 
                p => ((int)Math.Round((p.Y - minY) / panelHeight), (int)Math.Round((p.X - minX) / panelWidth));

            // Coordinate lookup
            var lookup = new Dictionary<(int, int), AutoFillSimulator.SimPanel>();
            foreach (var p in pool) {
                var rc = ToRC(p);
                // When two panels snap to the same cell, the first one in pool order is kept and
                // the other can never be reached.
                if (!lookup.ContainsKey(rc)) lookup[rc] = p;
            }

            // 2. Determine Directions
            var (rsRow, rsCol) = ToRC(startPanel);
            var (rrRow, rrCol) = ToRC(referencePanel);

            // Row direction away from the reference panel
            int awayDr = (rsRow >= rrRow) ? 1 : -1;

            // Density check along the start row: which side has more panels within 200 columns
            int countTop = 0, countBot = 0;
            for (int k = 1; k < 200; k++) {
                if (lookup.ContainsKey((rsRow, rsCol - k))) countTop++;
                if (lookup.ContainsKey((rsRow, rsCol + k))) countBot++;
            }
            // countTop tallies cells at lower columns and countBot cells at higher columns; a tie
            // picks +1, so the walk heads toward higher columns.
            int rowDr = (countBot >= countTop) ? 1 : -1;

            // 3. Backtracking State
            var sequence = new List<(int r, int c)> { (rsRow, rsCol) };
            // sequence, seqSet, dirs, candidatesList and candIdx form parallel stacks: entry i
            // holds a path cell, its column direction, its candidate list (null until first
            // needed) and the index of the next candidate to try.
            var seqSet = new HashSet<(int, int)> { (rsRow, rsCol) };
            var dirs = new List<int> { rowDr };
            var candidatesList = new List<List<(int r, int c)>> { null };
            var candIdx = new List<int> { 0 };
            // Holds a copy of the longest path reached, which is returned if the search ends short
            // of count.
            var bestSeq = new List<(int r, int c)> { (rsRow, rsCol) };

            // Only backtracks increment iterations, and forward steps are capped by count, so the
            // loop always ends; count 12 allows 240 backtracks.
            int safetyLimit = count * 20;
            int iterations = 0;

            // The order sets priority: the same row ahead, then the away row (straight, ahead,
            // behind), then the opposite row, then the same row behind, then all eight neighbours.
            // Deduplication keeps the first occurrence of each cell. For cdir = 1 and awayDr = 1
            // from (5,3), the order is (5,4), (6,3), (6,4), (6,2), (4,3), (4,4), (4,2), (5,2).
            System.Func<(int r, int c), int, List<(int r, int c)>> Candidates = (rc, cdir) =>
            {
                int r = rc.r, c = rc.c;
                var candidates = new List<(int r, int c)> { (r, c + cdir) };
                int[] awayDeltas = { awayDr, -awayDr };
                int[] colDeltas = { 0, cdir, -cdir };
                foreach (int dr in awayDeltas)
                    foreach (int dc in colDeltas)
                        candidates.Add((r + dr, c + dc));
                candidates.Add((r, c - cdir));
                for (int dr = -1; dr <= 1; dr++)
                    for (int dc = -1; dc <= 1; dc++)
                        if (dr != 0 || dc != 0)
                            candidates.Add((r + dr, c + dc));
                var seen = new HashSet<(int, int)>();
                var filtered = new List<(int, int)>();
                foreach (var n in candidates)
                    if (seen.Add(n)) filtered.Add(n);
                return filtered;
            };

            // 4. Search Loop
            while (sequence.Count < count && iterations < safetyLimit)
            {
                var last = sequence[sequence.Count - 1];
                int cIdx = dirs[dirs.Count - 1];

                // The candidate list for the path tip is built once, keeping only occupied cells
                // that are not already in the path.
                if (candidatesList[candidatesList.Count - 1] == null)
                {
                    var list = new List<(int r, int c)>();
                    foreach (var rc in Candidates(last, cIdx))
                        if (lookup.ContainsKey(rc) && !seqSet.Contains(rc)) list.Add(rc);
                    candidatesList[candidatesList.Count - 1] = list;
                    candIdx[candIdx.Count - 1] = 0;
                }

                int cIdxPos = candIdx[candIdx.Count - 1];
                var candList = candidatesList[candidatesList.Count - 1];

                // When the tip's candidates run out, the tip is popped and its parent moves on to
                // its next candidate.
                if (cIdxPos >= candList.Count) {
                    iterations++;
                    sequence.RemoveAt(sequence.Count - 1);
                    seqSet.Remove(last);
                    dirs.RemoveAt(dirs.Count - 1);
                    candidatesList.RemoveAt(candidatesList.Count - 1);
                    candIdx.RemoveAt(candIdx.Count - 1);
                    // Popping the start cell means every branch failed; sequence is then empty and
                    // bestSeq is returned.
                    if (sequence.Count == 0) break;
                    candIdx[candIdx.Count - 1] = candIdx[candIdx.Count - 1] + 1;
                    continue;
                }

                var next = candList[cIdxPos];
                int newCdir = cIdx;
                // A row change flips the column direction, and a move within a row takes the sign
                // of the step. For example, going from (5,7) to (6,7) with +1 gives -1, so the
                // next row runs back toward lower columns.
                if (next.r != last.r)
                    newCdir = -cIdx;
                else if (next.c != last.c)
                    newCdir = next.c > last.c ? 1 : -1;

                sequence.Add(next);
                seqSet.Add(next);
                dirs.Add(newCdir);
                candidatesList.Add(null);
                candIdx.Add(0);

                if (sequence.Count > bestSeq.Count)
                    bestSeq = new List<(int, int)>(sequence);
            }

            // The path can never exceed count, because the loop stops adding cells once it reaches
            // count.
            var resultRC = sequence.Count >= count ? sequence : bestSeq;
            var result = new List<AutoFillSimulator.SimPanel>();
            foreach (var rc in resultRC)
            {
                // Cells are mapped back to panels; a start cell with no panel in the pool is
                // dropped here.
                if (lookup.TryGetValue(rc, out var p))
                    result.Add(p);
            }
            return result;
        }
    }
}
