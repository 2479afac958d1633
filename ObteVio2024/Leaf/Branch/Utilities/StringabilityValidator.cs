/*
 * Decides whether a set of grid panels can be covered by one path that steps only between
 * orthogonally adjacent panels and visits each panel once, and can return such a path.
 * IsStringable and FindStringPath first run QuickStringabilityCheck, which rejects isolated
 * panels, more than two dead ends, and panels whose removal splits their neighbours into three or
 * more groups. They then run a depth-first search that tries the most constrained neighbours first
 * and prunes with CreatesIsolation. One step counter is shared across all start panels, so
 * maxSearchDepth bounds the whole search, and a false or null result can mean the budget ran out
 * rather than that no path exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Leaf.Branch.Utilities
{
    /// <summary>
    /// Helper class for validating and creating paths that ensure each string's panels form a single connected component.
    /// This prevents invalid configurations where a string is split in the middle by another string's panel.
    /// </summary>
    public static class StringabilityValidator
    {
        /// <summary>
        /// Strict Hamiltonian path checker using DFS
        /// </summary>
        public static bool IsStringable(HashSet<Tuple<int, int>> region, int maxSearchDepth = 10000)
        {
            // Empty and single-panel regions are one string with no search.
            if (region.Count <= 1) return true;
            if (!QuickStringabilityCheck(region))
                return false;

            // A panel with exactly one neighbour has to be an end of any path that covers the
            // region, so the search starts only from such panels. If the region has none, it tries
            // corner panels first and then every other panel.
            var deadEnds = region.Where(p => CountStringNeighbors(p, region) == 1).ToList();
            var startPanels = deadEnds.Count > 0 ? deadEnds : GetCornerPanels(region).Union(region).ToList();
            // One counter serves every start, so with the default 10000 the whole call gets at
            // most 10000 recursive steps, not 10000 per start.
            int searchCount = 0;

            foreach (var start in startPanels)
            {
                var visited = new HashSet<Tuple<int, int>> { start };
                if (FindHamiltonianPath(start, region, visited, ref searchCount, maxSearchDepth))
                    return true;
                // Once the budget is used up, every later start would fail on its first call, so
                // the loop stops.
                if (searchCount >= maxSearchDepth) break;
            }
            // Reached both when every start failed and when the budget ran out.
            return false;
        }

        /// <summary>
        /// Runs the same search as IsStringable but returns the visiting order. An empty region
        /// gives an empty list and a single panel gives a one-item list. Null means the quick check
        /// failed, no path was found, or the budget ran out.
        /// </summary>
        public static List<Tuple<int, int>> FindStringPath(HashSet<Tuple<int, int>> region, int maxSearchDepth = 10000)
        {
            if (region.Count == 0) return new List<Tuple<int, int>>();
            if (region.Count == 1) return region.ToList();
            if (!QuickStringabilityCheck(region))
                return null;

            var deadEnds = region.Where(p => CountStringNeighbors(p, region) == 1).ToList();
            var startPanels = deadEnds.Count > 0 ? deadEnds : GetCornerPanels(region).Union(region).ToList();
            int searchCount = 0;

            foreach (var start in startPanels)
            {
                // path and visited always hold the same panels, and path also keeps their order.
                var path = new List<Tuple<int, int>> { start };
                var visited = new HashSet<Tuple<int, int>> { start };
                if (FindHamiltonianPathWithTrace(start, region, visited, path, ref searchCount, maxSearchDepth))
                    return path;
                if (searchCount >= maxSearchDepth) break;
            }
            return null;
        }

        /// <summary>
        /// Quick stringability check using dead-end (degree-1) analysis.
        /// </summary>
        public static bool QuickStringabilityCheck(HashSet<Tuple<int, int>> region)
        {
            // Regions of up to two panels pass at once, without any adjacency test.
            if (region.Count <= 2) return true;

            int deadEndCount = 0;
            var deadEnds = new List<Tuple<int, int>>();

            foreach (var panel in region)
            {
                int n = CountStringNeighbors(panel, region);
                if (n == 0 && region.Count > 1) return false;
                if (n == 1) { deadEndCount++; deadEnds.Add(panel); }
            }

            // A single path has only two ends, and every degree-one panel must be one of them, so
            // three or more dead ends rule the region out.
            if (deadEndCount > 2) return false;

            foreach (var panel in region)
            {
                // Only panels with three or more neighbours do real work here. See
                // HasBranchingStructure.
                if (HasBranchingStructure(panel, region))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Counts panels with exactly one orthogonal neighbour inside the region. A coverable
        /// region of more than two panels has at most two such panels.
        /// </summary>
        public static int CountDeadEnds(HashSet<Tuple<int, int>> region)
        {
            return region.Count(p => CountStringNeighbors(p, region) == 1);
        }

        /// <summary>
        /// Uses the same degree-one test as CountDeadEnds and returns the panels in the set's
        /// enumeration order.
        /// </summary>
        public static List<Tuple<int, int>> GetDeadEnds(HashSet<Tuple<int, int>> region)
        {
            return region.Where(p => CountStringNeighbors(p, region) == 1).ToList();
        }

        /// <summary>
        /// Holds the four orthogonal unit offsets, so diagonal panels are never neighbours.
        /// Tuple&lt;int,int&gt; compares by value, so the new tuples built in the lookups below
        /// match equal coordinates already in the sets.
        /// </summary>
        private static readonly int[][] StringDirs = new int[][]
        {
            new int[]{0,1}, new int[]{0,-1}, new int[]{1,0}, new int[]{-1,0}
        };

        /// <summary>
        /// Example: in region {(0,0),(0,1),(1,0)}, (0,0) counts 2 and (0,1) counts 1.
        /// </summary>
        private static int CountStringNeighbors(Tuple<int, int> panel, HashSet<Tuple<int, int>> region)
        {
            int count = 0;
            foreach (var d in StringDirs)
            {
                var n = Tuple.Create(panel.Item1 + d[0], panel.Item2 + d[1]);
                if (region.Contains(n)) count++;
            }
            return count;
        }

        private static List<Tuple<int, int>> GetStringNeighbors(Tuple<int, int> panel, HashSet<Tuple<int, int>> region)
        {
            var neighbors = new List<Tuple<int, int>>();
            foreach (var d in StringDirs)
            {
                var n = Tuple.Create(panel.Item1 + d[0], panel.Item2 + d[1]);
                if (region.Contains(n)) neighbors.Add(n);
            }
            return neighbors;
        }

        /// <summary>
        /// Removes the panel, then counts how many groups its neighbours fall into when they are
        /// joined only through the rest of the region. A path through the panel can link at most
        /// two of those groups, so three or more means one string cannot cover the region. Example:
        /// a centre with three arms of two panels each gives three groups and returns true.
        /// </summary>
        private static bool HasBranchingStructure(Tuple<int, int> panel, HashSet<Tuple<int, int>> region)
        {
            var neighbors = GetStringNeighbors(panel, region);
            // A panel with two or fewer neighbours cannot split them into three groups.
            if (neighbors.Count <= 2) return false;

            var otherPanels = new HashSet<Tuple<int, int>>(region);
            otherPanels.Remove(panel);

            var out_ = new HashSet<Tuple<int, int>>(neighbors);

            // Each pass of the outer loop drains one connected group of neighbours from out_ and
            // counts it. Seeing a third group is enough to answer.
            int components = 0;
            while (out_.Count > 0)
            {
                components++;
                if (components > 2) return true;

                var first = out_.First();
                var fillQ = new Queue<Tuple<int, int>>();
                fillQ.Enqueue(first);

                while (fillQ.Count > 0)
                {
                    var p = fillQ.Dequeue();
                    // A neighbour can be enqueued more than once, or already be drained by an
                    // earlier flood. Such entries are skipped.
                    if (!out_.Contains(p)) continue;
                    out_.Remove(p);

                    // The flood walks only otherPanels, so it never passes through the tested
                    // panel. Every neighbour it reaches goes to fillQ, so the whole group leaves
                    // out_ before the next count.
                    var visited = new HashSet<Tuple<int, int>> { p };
                    var bfs = new Queue<Tuple<int, int>>();
                    bfs.Enqueue(p);

                    while (bfs.Count > 0)
                    {
                        var cur = bfs.Dequeue();
                        foreach (var d in StringDirs)
                        {
                            var nn = Tuple.Create(cur.Item1 + d[0], cur.Item2 + d[1]);
                            if (otherPanels.Contains(nn) && !visited.Contains(nn))
                            {
                                visited.Add(nn);
                                bfs.Enqueue(nn);
                                if (out_.Contains(nn))
                                    fillQ.Enqueue(nn);
                            }
                        }
                    }
                }
            }
            // The loop ends only after finding at most two groups, so this evaluates to false.
            return components > 2;
        }

        /// <summary>
        /// Returns the corners of the region's bounding box that belong to the region. If none do,
        /// it falls back to the panel with the smallest Item1 (ties broken by smallest Item2) and
        /// the one with the largest Item1 (ties broken by largest Item2). When both are the same
        /// panel, it is listed once.
        /// </summary>
        private static List<Tuple<int, int>> GetCornerPanels(HashSet<Tuple<int, int>> region)
        {
            if (region.Count == 0) return new List<Tuple<int, int>>();

            int minX = region.Min(p => p.Item1);
            int maxX = region.Max(p => p.Item1);
            int minY = region.Min(p => p.Item2);
            int maxY = region.Max(p => p.Item2);

            var corners = new List<Tuple<int, int>>();
            var cornerCandidates = new[] {
                Tuple.Create(minX, minY), Tuple.Create(minX, maxY),
                Tuple.Create(maxX, minY), Tuple.Create(maxX, maxY)
            };
            foreach (var c in cornerCandidates)
            {
                if (region.Contains(c)) corners.Add(c);
            }

            if (corners.Count == 0)
            {
                corners.Add(region.OrderBy(p => p.Item1).ThenBy(p => p.Item2).First());
                var alt = region.OrderByDescending(p => p.Item1).ThenByDescending(p => p.Item2).First();
                if (!corners.Contains(alt)) corners.Add(alt);
            }

            return corners;
        }

        /// <summary>
        /// Extends the path from current by depth-first search. visited is restored on backtrack,
        /// so it equals its entry state whenever the call returns false.
        /// </summary>
        private static bool FindHamiltonianPath(Tuple<int, int> current, HashSet<Tuple<int, int>> region, HashSet<Tuple<int, int>> visited, ref int searchCount, int maxSearchDepth)
        {
            // The counter rises on every call, including one that exits here, and is shared by the
            // whole search through ref.
            if (searchCount++ >= maxSearchDepth) return false;

            // visited only ever holds region panels, so equal counts mean every panel is covered.
            if (visited.Count == region.Count)
                return true;

            // Tries first the neighbour with the fewest unvisited neighbours of its own
            // (Warnsdorff's rule), so panels about to be cut off are used early. OrderBy is
            // stable, so ties keep StringDirs order.
            var neighbors = GetStringNeighbors(current, region)
                .Where(n => !visited.Contains(n))
                .OrderBy(n => GetStringNeighbors(n, region).Count(nn => !visited.Contains(nn)))
                .ToList();

            foreach (var next in neighbors)
            {
                visited.Add(next);

                // Rejects a step that leaves an unvisited panel with no unvisited neighbour while
                // others remain. That panel could then only be entered straight from next and
                // would end the path, leaving the rest unvisited.
                if (!CreatesIsolation(next, region, visited))
                {
                    if (FindHamiltonianPath(next, region, visited, ref searchCount, maxSearchDepth))
                        return true;
                }

                // Undoes the step so each sibling branch starts from the same visited set.
                visited.Remove(next);
            }

            return false;
        }

        /// <summary>
        /// Runs the same search as FindHamiltonianPath and also keeps path in visiting order. On
        /// success, path runs from the start panel to the last panel reached.
        /// </summary>
        private static bool FindHamiltonianPathWithTrace(Tuple<int, int> current, HashSet<Tuple<int, int>> region, HashSet<Tuple<int, int>> visited, List<Tuple<int, int>> path, ref int searchCount, int maxSearchDepth)
        {
            if (searchCount++ >= maxSearchDepth) return false;
            if (visited.Count == region.Count) return true;

            var neighbors = GetStringNeighbors(current, region)
                .Where(n => !visited.Contains(n))
                .OrderBy(n => GetStringNeighbors(n, region).Count(nn => !visited.Contains(nn)))
                .ToList();

            foreach (var next in neighbors)
            {
                visited.Add(next);
                path.Add(next);

                if (!CreatesIsolation(next, region, visited))
                {
                    if (FindHamiltonianPathWithTrace(next, region, visited, path, ref searchCount, maxSearchDepth))
                        return true;
                }

                visited.Remove(next);
                // Drops the panel added above, keeping path and visited the same size.
                path.RemoveAt(path.Count - 1);
            }

            return false;
        }

        /// <summary>
        /// Checks every unvisited panel for at least one unvisited neighbour, so each call costs
        /// about four lookups per region panel.
        /// </summary>
        private static bool CreatesIsolation(Tuple<int, int> justVisited, HashSet<Tuple<int, int>> region, HashSet<Tuple<int, int>> visited)
        {
            foreach (var panel in region)
            {
                if (visited.Contains(panel)) continue;

                bool hasUnvisitedNeighbor = false;
                foreach (var d in StringDirs)
                {
                    var n = Tuple.Create(panel.Item1 + d[0], panel.Item2 + d[1]);
                    if (region.Contains(n) && !visited.Contains(n))
                    {
                        hasUnvisitedNeighbor = true;
                        break;
                    }
                }

                // With exactly one panel left, that panel naturally has no unvisited neighbour.
                // The remaining-count guard keeps it from being flagged.
                if (!hasUnvisitedNeighbor && (region.Count - visited.Count) > 1)
                    return true;
            }
            return false;
        }
    }
}
