using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using ObteVio;

namespace ObteVio
{
    // Walks the zigzag over the panel grid and splits the reached panels into
    // strings of length n, n-1 and n-2. Reports unreached panels, connected
    // components and the maximum/total inter-panel hop length.
    public static class ZigzagReachabilityChecker
    {
        /// <summary>
        /// An empty or all-missing input reports FullyReached true with no strings.
        /// </summary>
        public class Result
        {
            public bool FullyReached { get; set; }
            public int UnreachedCount { get; set; }
            public double MaxHopIn { get; set; }
            public double TotalHopIn { get; set; }
            public int ConnectedComponents { get; set; }
            public List<int> StringLengths { get; set; } = new List<int>();
            public string Hint { get; set; }
        }

        // Uses the same pitch along and across rows.
        public static Result Walk(
            List<AutoFillSimulator.SimPanel> panels,
            int n, double pitchIn)
        {
            // Assumes square panels; use the four-argument overload when the width and height
            // pitch differ.
            return Walk(panels, n, pitchIn, pitchIn);
        }

        // Flood-fill connected component count over the 4-neighbor grid lattice.
        // 1 when every panel is reachable via cardinal grid steps; >1 signals
        // isolated islands of panels.
        private static int CountConnectedComponents(Dictionary<(int, int), AutoFillSimulator.SimPanel> grid)
        {
            var visited = new HashSet<(int, int)>();
            int components = 0;
            // Cardinal neighbor offsets only — diagonal adjacency does NOT count as
            // connectivity since the zigzag walk is cardinal-step in grid space.
            var dirs = new[] { (-1, 0), (1, 0), (0, -1), (0, 1) };
            // Breadth-first search over each unvisited key; every start that is not yet visited
            // adds one island.
            foreach (var start in grid.Keys)
            {
                if (visited.Contains(start)) continue;
                components++;
                var queue = new Queue<(int, int)>();
                queue.Enqueue(start);
                visited.Add(start);
                while (queue.Count > 0)
                {
                    var cur = queue.Dequeue();
                    int ca = cur.Item1, cb = cur.Item2;
                    foreach (var d in dirs)
                    {
                        var nb = (ca + d.Item1, cb + d.Item2);
                        if (!grid.ContainsKey(nb)) continue;
                        if (visited.Contains(nb)) continue;
                        visited.Add(nb);
                        queue.Enqueue(nb);
                    }
                }
            }
            return components;
        }

        public static Result Walk(
            List<AutoFillSimulator.SimPanel> panels,
            int n, double panelWidthIn, double panelHeightIn)
        {
            var r = new Result();
            if (panels == null || panels.Count == 0)
            {
                r.FullyReached = true;
                return r;
            }

            // Only a hint is set; the walk still runs and DecomposeIntoStrings works with the
            // smaller count.
            if (panels.Count < n)
            {
                r.Hint = $"count {panels.Count} below n={n}";
            }

            double minX = panels.Min(p => p.X);
            double minY = panels.Min(p => p.Y);
            double maxX = panels.Max(p => p.X);
            double maxY = panels.Max(p => p.Y);
            double spanX = maxX - minX;
            double spanY = maxY - minY;
            // alongRowIsX is true when rows run along X (spanX >= spanY).
            bool alongRowIsX = spanX >= spanY;

            // Pitches at or below 1e-6 fall back so the division cannot blow up. Height falls back
            // to the width pitch.
            double pitch = panelWidthIn > 1e-6 ? panelWidthIn : 1.0;
            double lapPitch = panelHeightIn > 1e-6 ? panelHeightIn : pitch;
            var gridKey = new Dictionary<(int, int), AutoFillSimulator.SimPanel>();
            foreach (var p in panels)
            {
                // row index from the perpendicular axis (rounded to nearest pitch)
                int rowIdx, colIdx;
                if (alongRowIsX)
                {
                    rowIdx = (int)Math.Round((p.Y - minY) / lapPitch);
                    colIdx = (int)Math.Round((p.X - minX) / pitch);
                }
                else
                {
                    // In this branch the row comes from X using the width pitch. The lap and panel
                    // pitches are therefore applied to swapped axes compared with the X branch.
                    rowIdx = (int)Math.Round((p.X - minX) / pitch);
                    colIdx = (int)Math.Round((p.Y - minY) / lapPitch);
                }
                // Panels that round to the same cell overwrite each other, so the later one wins
                // and the earlier one counts as unreached.
                gridKey[(rowIdx, colIdx)] = p;
            }

            if (gridKey.Count == 0)
            {
                r.FullyReached = true;
                return r;
            }

            // Walk rows alternating direction (the zigzag switch: lap k and lap k+1
            // reverse direction at the row boundary).
            int maxRow = gridKey.Keys.Max(k => k.Item1);
            int maxCol = gridKey.Keys.Max(k => k.Item2);

            r.ConnectedComponents = CountConnectedComponents(gridKey);
            if (r.ConnectedComponents > 1)
            {
                r.Hint = $"disconnected: {r.ConnectedComponents} components";
            }

            // Build the ordered walk
            var ordered = new List<AutoFillSimulator.SimPanel>();
            for (int rowI = 0; rowI <= maxRow; rowI++)
            {
                // Even rows run by increasing column and odd rows by decreasing column, so
                // consecutive rows join at the same end.
                bool leftToRight = (rowI % 2 == 0);
                if (leftToRight)
                {
                    for (int col = 0; col <= maxCol; col++)
                    {
                        AutoFillSimulator.SimPanel sp;
                        if (gridKey.TryGetValue((rowI, col), out sp)) ordered.Add(sp);
                    }
                }
                else
                {
                    for (int col = maxCol; col >= 0; col--)
                    {
                        AutoFillSimulator.SimPanel sp;
                        if (gridKey.TryGetValue((rowI, col), out sp)) ordered.Add(sp);
                    }
                }
            }

            // Counts the panels lost to cell collisions, because every surviving cell is visited.
            r.UnreachedCount = panels.Count - ordered.Count;
            int reachable = ordered.Count;
            var lengths = DecomposeIntoStrings(reachable, n);
            r.StringLengths = lengths;

            // Hop length: max + total inter-panel distance along the walk
            int it = 0;
            double maxHop = 0, totalHop = 0;
            foreach (var k in lengths)
            {
                // Hops are measured only inside a string; the jump from one string's last panel to
                // the next string's first panel is skipped.
                for (int j = 0; j < k - 1 && it + j + 1 < ordered.Count; j++)
                {
                    var a = ordered[it + j];
                    var b = ordered[it + j + 1];
                    double dx = a.X - b.X, dy = a.Y - b.Y;
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    if (d > maxHop) maxHop = d;
                    totalHop += d;
                }
                it += k;
            }
            r.MaxHopIn = maxHop;
            r.TotalHopIn = totalHop;

            // The decomposition fallback returns one string of the full count, which still sums to
            // the total; FullyReached therefore depends only on there being no collisions.
            r.FullyReached = (r.UnreachedCount == 0 && lengths.Sum() == reachable);
            return r;
        }

        /// <summary>
        /// Decompose `total` panels into runs of length n, n-1 and n-2, with at most
        /// one run of length n-1, using the fewest runs that fit.
        /// </summary>
        public static List<int> DecomposeIntoStrings(int total, int n)
        {
            if (total <= 0) return new List<int>();
            // The upper bound on slots assumes every string has length n-2, plus one extra slot;
            // Math.Max guards against n <= 2.
            int maxSlots = (total / Math.Max(1, n - 2)) + 1;
            int minSlots = (total + n - 1) / n;               // ceil(total/n)
            for (int slots = minSlots; slots <= maxSlots; slots++)
            {
                // After n-2 panels are placed in every slot, each slot can take 0, 1 or 2 more
                // panels. Example: total 23 and n 10 gives slots 3 and combined 23-24 = -1, which
                // is skipped; slots 4 gives combined -9, so the loop keeps going until the
                // fallback.
                int combined = total - (slots * (n - 2));      // k*n + l*(n-1) + m*(n-2)
                if (combined < 0 || combined > 2 * slots) continue;
                int k = combined / 2;            // count of length-n strings
                // The parity of the leftover decides whether a single n-1 string is needed.
                int l = combined % 2;            // count of length-(n-1) strings (0 or 1)
                int m = slots - k - l;             // count of length-(n-2) strings
                if (k < 0 || l < 0 || m < 0) continue;
                var lengths = new List<int>(slots);
                for (int idx = 0; idx < k; idx++) lengths.Add(n);
                for (int idx = 0; idx < l; idx++) lengths.Add(n - 1);
                for (int idx = 0; idx < m; idx++) lengths.Add(n - 2);
                if (lengths.Sum() == total) return lengths;
            }
            // Fallback: use whatever fits — caller will see the unreached/hint output
            return new List<int> { total };
        }
    }
}
