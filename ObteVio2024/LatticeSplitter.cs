/*
 * Groups module centres into connected regular lattices and returns one dense label per centre.
 * Split rotates the centres into the panel frame, hashes them into square cells, and uses Nearest
 * to measure each centre's closest neighbour along each panel axis. AddPitch and Mode turn those
 * distances into a column pitch and a row pitch. Neighbours then scans the cells around each
 * centre, and pairs spaced one or two pitches apart along an axis, or bridged by the optional row
 * gap, are merged in a union-find forest whose roots become the labels. The pitch estimate must be
 * finished before the merge pass, which reads it.
 */
using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Partitions a raster of module centres into regular field lattices.
    /// </summary>
    public static class LatticeSplitter
    {
        /// <summary>
        /// Lies inside the [0, 2] range Split accepts for rowGapPitches; passed there with the
        /// default tolerance 0.08, it also joins same-row centres between 1.08 and 1.5 pitches
        /// apart.
        /// </summary>
        public const double GroundRackRowGapPitches = 1.5;
        /// <summary>
        /// Nearest looks no farther than this many times the larger panel side for a neighbour.
        /// </summary>
        const double MaxPitchModules = 8.0;
        /// <summary>
        /// Pitch bins are this fraction of the panel side wide, so with colDim 2 a distance of 2.1
        /// lands in bin 105.
        /// </summary>
        const double PitchBinFraction = 0.01;

        /// <summary>
        /// Discards the measured pitches and returns the labels of the overload it calls.
        /// </summary>
        public static int[] Split(IReadOnlyList<double> cx, IReadOnlyList<double> cy,
            double angle, double colDim, double rowDim,
            double tolerance = 0.08, double rowGapPitches = 0)
        {
            double unusedPitchU;
            double unusedPitchV;
            return Split(cx, cy, angle, colDim, rowDim,
                out unusedPitchU, out unusedPitchV, tolerance, rowGapPitches);
        }

        /// <summary>
        /// Angle is in radians. Labels run densely from 0 in order of each group's first centre;
        /// with fewer than two centres every label is 0 and the pitches equal colDim and rowDim.
        /// </summary>
        internal static int[] Split(IReadOnlyList<double> cx, IReadOnlyList<double> cy,
            double angle, double colDim, double rowDim,
            out double pitchU, out double pitchV,
            double tolerance = 0.08, double rowGapPitches = 0)
        {
            if (cx == null || cy == null || cx.Count != cy.Count)
                throw new ArgumentException("Centre coordinates must be non-null and have matching counts.");
            if (!Finite(angle) || !Finite(colDim) || colDim <= 0 || !Finite(rowDim) || rowDim <= 0)
                throw new ArgumentException("Angle must be finite and panel dimensions must be finite and positive.");
            // A tolerance below 0.5 keeps the windows around one and two pitches in AtPitch from
            // overlapping.
            if (!Finite(tolerance) || tolerance <= 0 || tolerance >= 0.5)
                throw new ArgumentException("Tolerance must be in (0, 0.5).", nameof(tolerance));
            if (!Finite(rowGapPitches) || rowGapPitches < 0 || rowGapPitches > 2)
                throw new ArgumentException("Row gap pitches must be finite and in [0, 2].", nameof(rowGapPitches));

            int n = cx.Count;
            double[] u = new double[n];
            double[] v = new double[n];
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            int[] idx = new int[n];

            for (int i = 0; i < n; i++)
            {
                if (!Finite(cx[i]) || !Finite(cy[i]))
                    throw new ArgumentException("Centre coordinates must be finite.");
                // Rotates each centre by minus angle, so u is the axis measured against colDim and
                // v the axis measured against rowDim; huge coordinates that overflow here are
                // rejected next.
                u[i] = cx[i] * cos + cy[i] * sin;
                v[i] = -cx[i] * sin + cy[i] * cos;
                if (!Finite(u[i]) || !Finite(v[i]))
                    throw new ArgumentException("Centre coordinates overflow the panel frame.");
            }

            // The pitches default to the panel dimensions.
            pitchU = colDim;
            pitchV = rowDim;
            if (n < 2)
                return idx;

            // Hash the centres into square cells for neighbour lookup.
            double cellSize = Math.Min(
                double.MaxValue / 2.2, Math.Max(colDim, rowDim)) * 2.2;
            // Each Min clamps its factor so the product stays finite. A cell 2.2 panel sides wide
            // lets one cell either side across cover the tenth-of-a-side band Nearest uses.
            double reach = Math.Min(
                double.MaxValue / MaxPitchModules, Math.Max(colDim, rowDim)) * MaxPitchModules;
            // Keys stay doubles, so very large floored coordinates need no int conversion.
            var cells = new Dictionary<(double, double), List<int>>();
            var cellOf = new (double, double)[n];
            for (int i = 0; i < n; i++)
            {
                var cell = (Math.Floor(u[i] / cellSize), Math.Floor(v[i] / cellSize));
                cellOf[i] = cell;
                List<int> co;
                if (!cells.TryGetValue(cell, out co)) cells.Add(cell, co = new List<int>());
                co.Add(i);
            }

            // Nearest-neighbour distances along each axis, binned at a fraction of the panel size.
            double minimumNeighbourGap = PitchBinFraction * colDim;
            double minimumFileGap = PitchBinFraction * rowDim;
            var frequenciesU = new Dictionary<double, List<double>>();
            var frequenciesV = new Dictionary<double, List<double>>();
            for (int i = 0; i < n; i++)
            {
                // A neighbour counts toward the column pitch only if it lies more than half a
                // column width away along u and within a tenth of a row height across; a centre
                // with no such neighbour yields infinity, which AddPitch drops.
                double nearU = Nearest(i, u, v, cellOf[i], cells, true,
                    cellSize, reach, 0.5 * colDim, 0.1 * rowDim);
                double nearV = Nearest(i, v, u, cellOf[i], cells, false,
                    cellSize, reach, 0.5 * rowDim, 0.1 * colDim);
                AddPitch(frequenciesU, nearU, minimumNeighbourGap);
                AddPitch(frequenciesV, nearV, minimumFileGap);
            }

            // With no measured distances Mode falls back to the panel dimension.
            pitchU = Mode(frequenciesU, colDim);
            pitchV = Mode(frequenciesV, rowDim);

            // Cell reach covers two pitches plus tolerance along an axis and the tolerance across it.
            int reachU = CellReach(Math.Min(
                double.MaxValue / (2.0 + tolerance), pitchU) * (2.0 + tolerance), cellSize);
            // An accepted pair is at most (2 + tolerance) pitches apart along one axis and under
            // tolerance pitches across, and two points d apart differ by at most ceil(d /
            // cellSize) cells, so these counts bound the Neighbours window.
            int reachV = CellReach(Math.Min(
                double.MaxValue / (2.0 + tolerance), pitchV) * (2.0 + tolerance), cellSize);
            int crossU = Math.Max(1, CellReach(
                tolerance * pitchU, cellSize));
            int crossV = Math.Max(1, CellReach(
                tolerance * pitchV, cellSize));

            // Union each module with its grid neighbours.
            int[] parent = new int[n], size = new int[n];
            // Union-find forest: Root shortens paths and the merge below joins by size.
            for (int i = 0; i < n; i++) { parent[i] = i; size[i] = 1; }

            for (int i = 0; i < n; i++)
            {
                foreach (int j in Neighbours(cellOf[i], cells, reachU, reachV, crossU, crossV))
                {
                    // Each unordered pair is tested once, from its lower index; this also skips
                    // the centre itself, which Neighbours yields.
                    if (j <= i) continue;
                    double du = Math.Abs(u[j] - u[i]);
                    double dv = Math.Abs(v[j] - v[i]);
                    // Same row: under tolerance pitches apart across and one or two pitches apart
                    // along u, so a single missing module still links. With pitchU 2 and tolerance
                    // 0.08, du in (1.84, 2.16) or (3.84, 4.16) qualifies.
                    bool sameRackRow = dv < tolerance * pitchV
                        && AtPitch(du, pitchU, tolerance);
                    // Can only hold when rowGapPitches exceeds 1 + tolerance; it then joins
                    // same-row centres spaced beyond one pitch and up to rowGapPitches pitches.
                    bool sameRackColumn = rowGapPitches > 0
                        && dv < tolerance * pitchV
                        && du >= (1 + tolerance) * pitchU
                        && du <= rowGapPitches * pitchU;
                    // Same file: the same test with the roles of u and v swapped.
                    bool sameFile = du < tolerance * pitchU
                        && AtPitch(dv, pitchV, tolerance);
                    if (!sameRackRow && !sameRackColumn && !sameFile) continue;
                    int a = Root(parent, i), b = Root(parent, j);
                    if (a == b) continue;
                    // Hanging the smaller tree under the larger keeps the trees shallow.
                    if (size[a] < size[b]) { int t = a; a = b; b = t; }
                    parent[b] = a;
                    size[a] += size[b];
                }
            }

            var labels = new Dictionary<int, int>();
            for (int i = 0; i < n; i++)
            {
                int root = Root(parent, i), label;
                // Labels are handed to roots in order of first appearance by index, so centre 0
                // always gets label 0.
                if (!labels.TryGetValue(root, out label)) labels.Add(root, label = labels.Count);
                idx[i] = label;
            }
            return idx;
        }

        /// <summary>
        /// Number of cells needed to cover a distance, kept below int.MaxValue so loops that count
        /// up to it inclusively cannot wrap.
        /// </summary>
        static int CellReach(double reach, double cellSize)
        {
            double cells = Math.Ceiling(reach / cellSize);
            return cells >= int.MaxValue ? int.MaxValue - 1 : (int)cells;
        }

        /// <summary>
        /// Returns the smallest along-axis distance to another centre that lies within band across,
        /// above minimum and at most reach, or positive infinity if none qualifies. Rings of cells
        /// are visited in order of their nearest edge, so the search stops once that edge passes
        /// reach or the best distance found.
        /// </summary>
        static double Nearest(int i, double[] along, double[] across,
            (double, double) cell, Dictionary<(double, double), List<int>> cells,
            bool horizontal, double cellSize, double reach, double minimum, double band)
        {
            double best = double.PositiveInfinity;
            int maximumCell = CellReach(reach, cellSize);
            // local is the centre's fractional position inside its own cell along the axis, in [0,
            // 1).
            double local = along[i] / cellSize - (horizontal ? cell.Item1 : cell.Item2);
            int backward = 0, forward = 1;
            while (backward >= -maximumCell || forward <= maximumCell)
            {
                // Backward ring 0 is the centre's own cell at distance 0; ring -1 begins local
                // cell widths behind, and each further ring one cell width more.
                double backEdge = backward >= -maximumCell ? Math.Max(0, -backward - 1 + local) * cellSize
                                                           : double.PositiveInfinity;
                double forwardEdge = forward <= maximumCell ? (forward - local) * cellSize
                                                            : double.PositiveInfinity;
                double edge = Math.Min(backEdge, forwardEdge);
                if (edge > reach || edge >= best) break;
                // Takes whichever side has the nearer unvisited ring, preferring backward on a
                // tie.
                int ring = backEdge <= forwardEdge ? backward-- : forward++;
                // Three cells across suffice because the band is far narrower than a cell.
                for (int other = -1; other <= 1; other++)
                {
                    var key = horizontal
                        ? (cell.Item1 + ring, cell.Item2 + other)
                        : (cell.Item1 + other, cell.Item2 + ring);
                    List<int> members;
                    if (!cells.TryGetValue(key, out members)) continue;
                    foreach (int j in members)
                    {
                        if (j == i) continue;
                        double d = Math.Abs(along[j] - along[i]);
                        if (Math.Abs(across[j] - across[i]) < band && d > minimum && d <= reach)
                            best = Math.Min(best, d);
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Yields every member of the cells in two crossed windows around a cell: wide along u and
        /// narrow across v, then wide along v and narrow across u. The cell itself is included, so
        /// callers also see the centre they started from.
        /// </summary>
        static IEnumerable<int> Neighbours((double, double) cell, Dictionary<(double, double), List<int>> cells,
            int reachU, int reachV, int crossU, int crossV)
        {
            for (int dx = -reachU; dx <= reachU; dx++)
                for (int dy = -crossV; dy <= crossV; dy++)
                {
                    List<int> c;
                    if (cells.TryGetValue((cell.Item1 + dx, cell.Item2 + dy), out c))
                        foreach (int j in c) yield return j;
                }
            // The transposed window covers the cross direction, skipping cells already visited.
            for (int dx = -reachV; dx <= reachV; dx++)
                for (int dy = -crossU; dy <= crossU; dy++)
                {
                    // Skips exactly the cells the first window covered, so no cell is yielded
                    // twice.
                    if (Math.Abs(dy) <= reachU && Math.Abs(dx) <= crossV) continue;
                    List<int> c;
                    if (cells.TryGetValue((cell.Item1 + dy, cell.Item2 + dx), out c))
                        foreach (int j in c) yield return j;
                }
        }

        /// <summary>
        /// Files distance under bin number round(distance / bin); infinite distances from Nearest
        /// are ignored.
        /// </summary>
        static void AddPitch(Dictionary<double, List<double>> frequencies, double distance, double bin)
        {
            if (!Finite(distance)) return;
            double id = Math.Round(distance / bin);
            List<double> values;
            if (!frequencies.TryGetValue(id, out values)) frequencies.Add(id, values = new List<double>());
            values.Add(distance);
        }

        /// <summary>
        /// Picks the bin with the most distances, the lower bin on a tie, and returns the median of
        /// its raw distances, averaging the two middle values for an even count.
        /// </summary>
        static double Mode(Dictionary<double, List<double>> frequencies, double fallback)
        {
            int best = 0;
            double bestId = double.PositiveInfinity;
            List<double> members = null;
            foreach (var item in frequencies)
            {
                if (item.Value.Count > best
                    || item.Value.Count == best && item.Key < bestId)
                { bestId = item.Key; best = item.Value.Count; members = item.Value; }
            }
            if (members == null) return fallback;
            members.Sort();
            int middle = members.Count / 2;
            return members.Count % 2 == 0
                ? members[middle - 1] * .5 + members[middle] * .5 : members[middle];
        }

        /// <summary>
        /// True within tolerance pitches of either one pitch or two pitches.
        /// </summary>
        static bool AtPitch(double distance, double pitch, double tolerance)
        {
            return Math.Abs(distance - pitch) < tolerance * pitch
                || Math.Abs(distance - 2 * pitch) < tolerance * pitch;
        }

        /// <summary>
        /// Walks to the root, pointing each visited node at its grandparent on the way.
        /// </summary>
        static int Root(int[] parents, int index)
        {
            while (parents[index] != index) { parents[index] = parents[parents[index]]; index = parents[index]; }
            return index;
        }
        static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
