/*
 * Groups panels into islands of touching grid cells, with diagonal neighbours counting as
 * touching, and returns the islands largest first. Positions snap to a grid anchored at the
 * smallest X and Y. A breadth-first search over the occupied cells then collects each island.
 */
using System;
using System.Collections.Generic;

namespace ObteVio
{
    public static class SpatialIslandDetector
    {
        /// <summary>
        /// Find 8-way connected islands in the panel grid.
        /// Returns islands sorted by size descending (largest first).
        /// </summary>
        public static List<List<AutoFillSimulator.SimPanel>> FindIslands(
            List<AutoFillSimulator.SimPanel> panels, double panelWidth, double panelHeight)
        {
            if (panels == null || panels.Count == 0) return new List<List<AutoFillSimulator.SimPanel>>();
            
            double minX = double.MaxValue, minY = double.MaxValue;
            foreach (var p in panels)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
            }

            var grid = new Dictionary<(int r, int c), AutoFillSimulator.SimPanel>();
            foreach (var p in panels)
            {
                // Rounding to the nearest cell absorbs small drift: with width 2 and minX 0, X
                // values 0, 2.0 and 4.1 map to columns 0, 1 and 2.
                int r = (int)Math.Round((p.Y - minY) / panelHeight);
                int c = (int)Math.Round((p.X - minX) / panelWidth);
                var key = (r, c);
                // When two panels round into the same cell only the first is kept, so the later
                // one appears in no island.
                if (!grid.ContainsKey(key)) grid[key] = p;
            }

            // Holds every occupied cell. seen is what marks cells already queued.
            var visited = new HashSet<(int r, int c)>(grid.Keys);
            var seen = new HashSet<(int r, int c)>();
            var islands = new List<List<AutoFillSimulator.SimPanel>>();

            foreach (var k in visited)
            {
                if (!seen.Contains(k))
                {
                    var group = new List<AutoFillSimulator.SimPanel>();
                    var q = new Queue<(int r, int c)>();
                    q.Enqueue(k);
                    seen.Add(k);
                    
                    while (q.Count > 0)
                    {
                        var cur = q.Dequeue();
                        if (grid.TryGetValue(cur, out var p)) group.Add(p);

                        for (int dr = -1; dr <= 1; dr++)
                        {
                            for (int dc = -1; dc <= 1; dc++)
                            {
                                if (dr == 0 && dc == 0) continue;
                                var nk = (cur.r + dr, cur.c + dc);
                                if (visited.Contains(nk) && !seen.Contains(nk))
                                {
                                    // Cells are marked when queued, not when dequeued, so no cell
                                    // enters the queue twice.
                                    seen.Add(nk);
                                    q.Enqueue(nk);
                                }
                            }
                        }
                    }
                    islands.Add(group);
                }
            }
            
            // List.Sort is not stable, so islands of equal size may come back in any order.
            islands.Sort((a, b) => b.Count.CompareTo(a.Count));
            return islands;
        }
    }
}
