/*
 * Splits a grid of panels, given as JSON, into two JSON grids whose panel counts can be shared out
 * as whole strings of the original string sizes. SplitJson deserializes the grid and reads the
 * candidate sizes from a four-entry Sequences list. It then hands the rows to SegmentCarver, which
 * tries a peninsula split, then a split at a vertical gap column, then growing a region from edge
 * segments until it holds exactly one target size. Carves are judged with the shape helpers here:
 * a weighted simplicity score, dead-end and branching counts, and a step-capped Hamiltonian path
 * search over orthogonal neighbours. The public static fields are read at call time, so changing
 * them affects every later split.
 */
#nullable disable
/*
 * Region Carving Algorithm v3 - Approach flexibility in corners
 * Segment-based carving with proper overlap handling and stringability checks
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
namespace Leaf.Branch.Utilities
{
    public static class RegionCarvingSplitter
    {
        /// <summary>
        /// Panel count below which IsSafeToAdd stops checking the remainder. It is also the least
        /// size both halves of a column split need when neither half matches a target size exactly.
        /// </summary>
        public static int MinRemainderSize = 50;
        /// <summary>
        /// Sink for debug text. The static LogDebug and the carver's logging both do nothing while
        /// this is null.
        /// </summary>
        public static Action<string> LogMessage = null;
        public static bool DebugLogging = false;
        /// <summary>
        /// Least CalculateShapeSimplicity score the remainder must reach in ValidateCarving. It
        /// does not gate the fallback carve, which uses a fixed 0.3.
        /// </summary>
        public static double MinRemainderSimplicity = 0.5;

        /// <summary>
        /// Minimum strings per resulting piece after splitting.
        /// Each piece must have at least MinStringsPerPiece × max(stringSize) blocks.
        /// Default 1 = each piece needs at least one full string of its largest size.
        /// </summary>
        public static int MinStringsPerPiece = 1;

        // Directions for connectivity and stringing
        private static readonly int[][] StringDirs = new[] {
            new[] { 0, 1 }, new[] { 0, -1 }, new[] { 1, 0 }, new[] { -1, 0 }
        };
        /// <summary>
        /// Eight-neighbour set, diagonals included, used to decide whether a region is connected
        /// and whether a panel touches the carve. StringDirs, the four orthogonal steps, is used
        /// for path search and dead-end counts.
        /// </summary>
        private static readonly int[][] ConnectivityDirs = new[] {
            new[] { 0, 1 }, new[] { 0, -1 }, new[] { 1, 0 }, new[] { -1, 0 },
            new[] { 1, 1 }, new[] { 1, -1 }, new[] { -1, 1 }, new[] { -1, -1 }
        };

        /// <summary>
        /// Output needs both DebugLogging set and a non-null LogMessage.
        /// </summary>
        private static void LogDebug(string msg) { if (DebugLogging) LogMessage?.Invoke(msg); }

        /// <summary>
        /// Returns true only when a carve is found, both pieces meet the MinStringsPerPiece size,
        /// and the original strings can be shared out between them. jsonA receives the piece whose
        /// size the carver reports and jsonB receives the other piece. Any exception, such as
        /// malformed JSON, makes the method return false.
        /// </summary>
        public static bool SplitJson(string inputJson, out string jsonA, out string jsonB)
        {
            jsonA = null; jsonB = null;
            try
            {
                var input = JsonConvert.DeserializeObject<CarverGrid>(inputJson);
                // A null document or an explicit null Rows ends the split here.
                if (input?.Rows == null) return false;

                // Sequences is read as [size1, size2, count1, count2]. With fewer than four
                // entries, or no size that has strings, there is nothing to carve for.
                var validSizes = GetValidStringSizes(input.Sequences);
                if (validSizes.Count == 0) return false;

                // The carver captures the static logging settings as they are at this call.
                var carver = new SegmentCarver(input.Rows, LogMessage, DebugLogging);
                // Largest size first, so at each start segment the carver tries the bigger string
                // size before the smaller.
                var targetSizes = validSizes.OrderByDescending(s => s).ToList();

                if (!carver.CarveSegments(targetSizes, out var rowsA, out var rowsB, out var carved))
                    return false;

                // ── MinStringsPerPiece: reject if either piece is too small ──
                int panelsA = CountPanelsInRows(rowsA), panelsB = CountPanelsInRows(rowsB);
                if (MinStringsPerPiece > 0)
                {
                    // Sequences has at least four entries here, because GetValidStringSizes
                    // returns no sizes otherwise. Example: sizes 20 and 18 with MinStringsPerPiece
                    // 1 give a minimum of 20, so a piece of 19 panels rejects the split.
                    int maxStringSize = Math.Max(input.Sequences[0], input.Sequences[1]);
                    int minPieceSize = MinStringsPerPiece * maxStringSize;
                    if (panelsA < minPieceSize || panelsB < minPieceSize) return false;
                }

                // The two counts must add up to the original string total, and piece A must be
                // filled exactly by whole strings, or the split is dropped.
                if (!AllocateSingleString(input.Sequences, panelsA, panelsB, out var seqA, out var seqB))
                    return false;

                // Both grids keep the drawing name and get their own copy of Modify, so later
                // changes to one list do not reach the other or the input.
                var gridA = new CarverGrid
                {
                    Dwgname = input.Dwgname,
                    Rows = rowsA,
                    Sequences = seqA,
                    Modify = input.Modify != null ? new List<int>(input.Modify) : new List<int>()
                };
                var gridB = new CarverGrid
                {
                    Dwgname = input.Dwgname,
                    Rows = rowsB,
                    Sequences = seqB,
                    Modify = input.Modify != null ? new List<int>(input.Modify) : new List<int>()
                };

                jsonA = JsonConvert.SerializeObject(gridA);
                jsonB = JsonConvert.SerializeObject(gridB);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Duplicate sizes collapse through the set, and sizes that are not positive or have no
        /// strings are dropped. For example, {20, 20, 3, 2} gives [20], and {20, 18, 0, 2} gives
        /// [18].
        /// </summary>
        public static List<int> GetValidStringSizes(List<int> flatSequences)
        {
            var sizes = new HashSet<int>();
            if (flatSequences == null || flatSequences.Count < 4) return sizes.ToList();
            var s1 = flatSequences[0]; var s2 = flatSequences[1];
            var stringsOfSize1 = flatSequences[2]; var stringsOfSize2 = flatSequences[3];
            if (stringsOfSize1 > 0 && s1 > 0) sizes.Add(s1);
            if (stringsOfSize2 > 0 && s2 > 0) sizes.Add(s2);
            return sizes.OrderByDescending(s => s).ToList();
        }

        /// <summary>
        /// Shares the original strings greedily. Piece A (carvedSize panels) takes as many strings
        /// of the larger size as fit, then of the smaller, and must end with nothing left over.
        /// Example: {20, 18, 3, 2} with 38 and 58 panels gives a total of 96, which equals 3×20 +
        /// 2×18. A takes one 20 (leaving 18) and then one 18, so A is {20, 18, 1, 1} and B is {20,
        /// 18, 2, 1}.
        /// </summary>
        internal static bool AllocateSingleString(List<int> originalSeq, int carvedSize, int remainderSize,
            out List<int> sizesA, out List<int> sizesB)
        {
            int origS1 = originalSeq[0], origS2 = originalSeq[1];
            int origStrings1 = originalSeq[2], origStrings2 = originalSeq[3];
            sizesA = new List<int> { 0, 0, 0, 0 };
            sizesB = new List<int> { 0, 0, 0, 0 };

            // Both pieces together must hold exactly the panels of the original strings
            int totalPieces = carvedSize + remainderSize;
            int originalPanelCount = origS1 * origStrings1 + origS2 * origStrings2;
            if (totalPieces != originalPanelCount) return false; // bogus sizes — reject

            int bigCount = 0, smallCount = 0;
            int remaining = carvedSize;

            // The larger size is taken first, whichever slot it sits in. On equal sizes, slot one
            // goes first.
            if (origS1 >= origS2)
            {
                if (origStrings1 > 0 && origS1 > 0) { bigCount = Math.Min(origStrings1, remaining / origS1); remaining -= bigCount * origS1; }
                if (origStrings2 > 0 && origS2 > 0 && remaining > 0) { smallCount = Math.Min(origStrings2, remaining / origS2); remaining -= smallCount * origS2; }
            }
            else
            {
                if (origStrings2 > 0 && origS2 > 0) { smallCount = Math.Min(origStrings2, remaining / origS2); remaining -= smallCount * origS2; }
                if (origStrings1 > 0 && origS1 > 0 && remaining > 0) { bigCount = Math.Min(origStrings1, remaining / origS1); remaining -= bigCount * origS1; }
            }

            // Panels left that no remaining whole string fits mean piece A cannot be filled
            // exactly.
            if (remaining > 0) return false;
            // Both counts can be zero only when carvedSize is 0, and then piece B keeps every
            // string.
            if (bigCount == 0 && smallCount == 0)
            { sizesA = new List<int> { 0, 0, 0, 0 }; sizesB = new List<int> { origS1, origS2, origStrings1, origStrings2 }; }
            else
            {
                sizesA = new List<int> { origS1, origS2, bigCount, smallCount };
                sizesB = new List<int> { origS1, origS2, origStrings1 - bigCount, origStrings2 - smallCount };
            }

            // Piece B is reshaped when one of its counts is zero. The size still in use moves to
            // slot one, slot two becomes that size minus one, and its count becomes the only
            // non-zero count. For example, B {20, 18, 0, 2} becomes {18, 17, 2, 0}. Piece A is not
            // reshaped.
            if (sizesB[2] == 0 && sizesB[3] == 0)
                sizesB = new List<int> { 0, 0, 0, 0 };
            else if (sizesB[2] == 0)
                sizesB = new List<int> { sizesB[1], sizesB[1] - 1, sizesB[3], 0 };
            else if (sizesB[3] == 0)
                sizesB = new List<int> { sizesB[0], sizesB[0] - 1, sizesB[2], 0 };

            return true;
        }

        /// <summary>
        /// Counts code-1 panels directly from a rows list (faster than re-serialising to JSON).
        /// </summary>
        private static int CountPanelsInRows(List<CarverRow> rows)
        {
            int count = 0;
            // Null rows in the list are skipped, and rows whose Panels list is null add nothing.
            foreach (var row in rows)
                if (row?.Panels != null)
                    foreach (var p in row.Panels)
                        if (p.Code == 1) count++;
            return count;
        }

        /// <summary>
        /// Counts Code-1 panels in a serialized grid. Invalid JSON, or a grid without Rows, counts
        /// as 0.
        /// </summary>
        public static int CountPanels(string json)
        {
            try
            {
                var grid = JsonConvert.DeserializeObject<CarverGrid>(json);
                if (grid?.Rows == null) return 0;
                return grid.Rows.Sum(r => r.Panels?.Count(p => p.Code == 1) ?? 0);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Calculates the shape simplicity of a region (0.0 to 1.0).
        /// Higher values = simpler, more string-friendly shapes.
        /// Factors in: compactness, edge smoothness, boundary straightness, connectivity density, and string-friendliness.
        /// </summary>
        public static double CalculateShapeSimplicity(HashSet<Tuple<int, int>> region)
        {
            if (region.Count == 0) return 0.0;
            if (region.Count == 1) return 1.0; // Single panel is perfectly simple

            // 1. Compactness: How close to a perfect rectangle
            int minR = region.Min(p => p.Item1), maxR = region.Max(p => p.Item1);
            int minC = region.Min(p => p.Item2), maxC = region.Max(p => p.Item2);
            int bboxWidth = maxC - minC + 1;
            int bboxHeight = maxR - minR + 1;
            int bboxArea = bboxWidth * bboxHeight;
            // Compactness and the gap term below both fall as bounding-box cells go empty, so
            // holes lower the score twice. For example, 10 panels in a 3×4 box give compactness
            // 0.83 and 2 gaps.
            double compactness = (double)region.Count / bboxArea;

            // 2. Edge Simplicity: Count boundary direction changes
            // Simple shapes have few direction changes around their perimeter
            int directionChanges = CountBoundaryDirectionChanges(region);
            int expectedMinChanges = 4; // Rectangle
            // Penalize excessive direction changes (natural rectangles with jagged edges)
            double edgeSimplicity = Math.Max(0.0, 1.0 - (directionChanges - expectedMinChanges) / 20.0);

            // 3. Connectivity Density: Panels should connect to neighbors properly
            int deadEnds = CountDeadEnds(region);
            // Adjusted to be more lenient - only severe dead ends penalized
            double connectivityScore = deadEnds > 2 ? 0.0 : 1.0 - (deadEnds / 4.0);

            // 4. Internal Gaps: Holes or concavities inside bounding box
            int internalGaps = CountInternalGaps(region, minR, maxR, minC, maxC);
            double gapScore = Math.Max(0.0, 1.0 - (internalGaps / 10.0));

            // 5. Elongation penalty: Very thin shapes are hard to string
            double elongation = (double)Math.Max(bboxWidth, bboxHeight) / Math.Max(1, Math.Min(bboxWidth, bboxHeight));
            // Adjusted threshold to 3:1 ratio - more lenient than 2:1
            double elongationScore = elongation > 3.0 ? Math.Max(0.0, 1.0 - (elongation - 3.0) / 10.0) : 1.0;

            // Weighted combination
            double simplicity = 
                compactness * 0.35 +
                edgeSimplicity * 0.25 +
                connectivityScore * 0.20 +
                gapScore * 0.15 +
                elongationScore * 0.05;

            return Math.Max(0.0, Math.Min(1.0, simplicity));
        }

        /// <summary>
        /// Counts "direction changes" on the boundary of the region.
        /// Higher counts indicate more jagged, complex boundaries.
        /// </summary>
        private static int CountBoundaryDirectionChanges(HashSet<Tuple<int, int>> region)
        {
            // A boundary panel is one missing any of its eight neighbours. Each such panel with
            // fewer than four of the eight present counts once, so the result counts panels, not
            // turns along the outline.
            var boundaryPanels = region.Where(p => IsBoundaryPanel(p, region)).ToList();
            // Regions of one or two panels report no changes.
            if (boundaryPanels.Count <= 2) return 0;
            
            // Boundary panels with fewer than 4 of their 8 neighbors mark corners or jagged edges
            int directionChanges = 0;
            foreach (var panel in boundaryPanels)
            {
                int neighbors = CountConnectivityNeighbors(panel, region);
                if (neighbors < 4)
                    directionChanges++;
            }
            
            return directionChanges;
        }

        /// <summary>
        /// Counts empty cells within the bounding box of the region.
        /// </summary>
        private static int CountInternalGaps(HashSet<Tuple<int, int>> region, int minR, int maxR, int minC, int maxC)
        {
            // The result equals the bounding-box area minus the region size, since every region
            // panel lies inside the box.
            int gaps = 0;
            for (int r = minR; r <= maxR; r++)
            {
                for (int c = minC; c <= maxC; c++)
                {
                    if (!region.Contains(Tuple.Create(r, c)))
                        gaps++;
                }
            }
            return gaps;
        }

        /// <summary>
        /// Uses all eight directions, so a panel missing only a diagonal neighbour still counts as
        /// boundary. In a 3×3 block, only the centre panel is interior.
        /// </summary>
        private static bool IsBoundaryPanel(Tuple<int, int> panel, HashSet<Tuple<int, int>> region)
        {
            foreach (var dir in ConnectivityDirs)
            {
                var neighbor = Tuple.Create(panel.Item1 + dir[0], panel.Item2 + dir[1]);
                if (!region.Contains(neighbor)) return true;
            }
            return false;
        }

        private static int CountConnectivityNeighbors(Tuple<int, int> panel, HashSet<Tuple<int, int>> region)
        {
            int count = 0;
            foreach (var dir in ConnectivityDirs)
            {
                var neighbor = Tuple.Create(panel.Item1 + dir[0], panel.Item2 + dir[1]);
                if (region.Contains(neighbor)) count++;
            }
            return count;
        }

        /// <summary>
        /// Quick check: can this region potentially form a valid string path?
        /// Returns false if the region has structural issues that prevent stringing.
        /// </summary>
        public static bool QuickStringabilityCheck(HashSet<Tuple<int, int>> region)
        {
            // Regions of up to two panels pass without any further test.
            if (region.Count <= 2) return true;

            // Count panels with very few neighbors (potential problem spots)
            int sparsePanels = 0;
            // Rejects three cases: any panel with no orthogonal neighbour, more than two dead ends
            // (a path has at most two ends), and any panel whose removal splits its neighbours
            // into three or more separate groups.
            foreach (var panel in region)
            {
                int neighbors = CountStringNeighbors(panel, region);
                if (neighbors == 0 && region.Count > 1) 
                    return false; // Isolated panel that can't be reached
                if (neighbors == 1) 
                    sparsePanels++;
            }

            // If too many sparse panels (dead-end tendrils), not stringable
            if (sparsePanels > 2) 
                return false;

            // Check for T-junction patterns that might be problematic
            // Panels with 3+ neighbors can create branching paths
            foreach (var panel in region)
            {
                if (HasBranchingStructure(panel, region)) 
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Full stringability check using Hamiltonian path detection.
        /// Used as final validation after carving.
        /// </summary>
        public static bool IsStringable(HashSet<Tuple<int, int>> region, int maxSearchDepth = 10000)
        {
            if (region.Count <= 1) return true;

            // Quick check first
            if (!QuickStringabilityCheck(region)) return false;

            // Find endpoints (panels with exactly 1 string-neighbor)
            var endpoints = region.Where(p => CountStringNeighbors(p, region) == 1).ToList();
            // Regions with no dead ends, such as full rectangles, have no natural endpoint, so
            // bounding-box corners are tried as starts first and then every other panel.
            if (endpoints.Count == 0) endpoints = GetCornerPanels(region).Union(region).ToList(); // Try corners as potential endpoints

            // searchCount is shared by all start panels, so maxSearchDepth caps the whole search
            // rather than each start. Running out of budget gives false.
            int searchCount = 0;
            foreach (var start in endpoints)
            {
                var visited = new HashSet<Tuple<int, int>> { start };
                if (FindHamiltonianPath(start, region, visited, ref searchCount, maxSearchDepth))
                    return true;
                if (searchCount >= maxSearchDepth)
                    break; // Give up if search is too expensive
            }
            return false;
        }

        /// <summary>
        /// Counts panels that have only 1 orthogonal neighbor (dead ends).
        /// </summary>
        public static int CountDeadEnds(HashSet<Tuple<int, int>> region)
        {
            // Isolated panels, with no orthogonal neighbour, are not counted.
            return region.Count(p => CountStringNeighbors(p, region) == 1);
        }

        private static int CountStringNeighbors(Tuple<int, int> panel, HashSet<Tuple<int, int>> region)
        {
            int count = 0;
            foreach (var dir in StringDirs)
            {
                var neighbor = Tuple.Create(panel.Item1 + dir[0], panel.Item2 + dir[1]);
                if (region.Contains(neighbor)) count++;
            }
            return count;
        }

        private static List<Tuple<int, int>> GetStringNeighbors(Tuple<int, int> panel, HashSet<Tuple<int, int>> region)
        {
            var neighbors = new List<Tuple<int, int>>();
            foreach (var dir in StringDirs)
            {
                var neighbor = Tuple.Create(panel.Item1 + dir[0], panel.Item2 + dir[1]);
                if (region.Contains(neighbor)) neighbors.Add(neighbor);
            }
            return neighbors;
        }

        private static bool HasBranchingStructure(Tuple<int, int> panel, HashSet<Tuple<int, int>> region)
        {
            // A branching structure is when removing a panel would split the region into 3+ components
            var neighbors = GetStringNeighbors(panel, region);
            // Only panels with three or four orthogonal neighbours are examined further. Each is
            // removed, and its neighbours are grouped by what is still reachable from each of
            // them.
            if (neighbors.Count <= 2) return false; // Simple path or dead-end

            // Remove this panel and check if neighbors are still connected
            var testRegion = new HashSet<Tuple<int, int>>(region);
            testRegion.Remove(panel);

            // BFS from first neighbor to count reachable neighbors
            var reachableNeighbors = new HashSet<Tuple<int, int>>(neighbors);
            int components = 0;

            // Each outer pass takes one neighbour not yet grouped, floods from it through the
            // region without the panel, and removes every neighbour met along the way. The number
            // of passes equals the number of separate groups. Example: the centre of a five-panel
            // plus shape has four neighbours, none reachable from another, so the third pass
            // returns true.
            while (reachableNeighbors.Count > 0)
            {
                components++;
                if (components > 2) return true; // Would split into 3+ components = branching

                // Start BFS from next unvisited neighbor
                var start = reachableNeighbors.First();
                var toVisit = new Queue<Tuple<int, int>>();
                toVisit.Enqueue(start);

                while (toVisit.Count > 0)
                {
                    var current = toVisit.Dequeue();
                    // A neighbour already claimed by an earlier flood is skipped.
                    if (!reachableNeighbors.Contains(current)) continue;
                    
                    reachableNeighbors.Remove(current);

                    // Each claimed neighbour starts its own flood with a fresh visited set. Floods
                    // can cover the same cells again, but only enqueue neighbours not yet claimed.
                    var visited = new HashSet<Tuple<int, int>> { current };
                    var bfs = new Queue<Tuple<int, int>>();
                    bfs.Enqueue(current);

                    while (bfs.Count > 0)
                    {
                        var n = bfs.Dequeue();
                        foreach (var dir in StringDirs)
                        {
                            var nn = Tuple.Create(n.Item1 + dir[0], n.Item2 + dir[1]);
                            if (testRegion.Contains(nn) && !visited.Contains(nn))
                            {
                                visited.Add(nn);
                                bfs.Enqueue(nn);
                                if (reachableNeighbors.Contains(nn))
                                    toVisit.Enqueue(nn);
                            }
                        }
                    }
                }
            }

            return components > 2;
        }

        private static List<Tuple<int, int>> GetCornerPanels(HashSet<Tuple<int, int>> region)
        {
            if (region.Count == 0) return new List<Tuple<int, int>>();
            
            int minR = region.Min(p => p.Item1), maxR = region.Max(p => p.Item1);
            int minC = region.Min(p => p.Item2), maxC = region.Max(p => p.Item2);

            var corners = new List<Tuple<int, int>>();
            var candidates = new[] {
                Tuple.Create(minR, minC), Tuple.Create(minR, maxC),
                Tuple.Create(maxR, minC), Tuple.Create(maxR, maxC)
            };

            // Only bounding-box corners that are actually in the region are returned, up to four.
            foreach (var c in candidates)
                if (region.Contains(c)) corners.Add(c);

            // If no exact corners, use panels close to corners
            if (corners.Count == 0)
            {
                // When no corner cell is filled, as in a plus shape, the first panel in row-major
                // order and the last one are used instead.
                corners.Add(region.OrderBy(p => p.Item1).ThenBy(p => p.Item2).First());
                var last = region.OrderByDescending(p => p.Item1).ThenByDescending(p => p.Item2).First();
                if (!corners.Contains(last))
                    corners.Add(last);
            }

            return corners;
        }

        /// <summary>
        /// Depth-first search for a path through every panel using orthogonal steps, starting at
        /// current, which must already be in visited. Each call spends one unit of the shared
        /// budget, and success means visited covers the whole region.
        /// </summary>
        private static bool FindHamiltonianPath(Tuple<int, int> current, HashSet<Tuple<int, int>> region,
            HashSet<Tuple<int, int>> visited, ref int searchCount, int maxSearchDepth)
        {
            if (searchCount++ >= maxSearchDepth) return false;
            if (visited.Count == region.Count) return true;

            // Neighbours with the fewest unvisited onward neighbours go first, so panels close to
            // being cut off are taken before they are stranded.
            var neighbors = GetStringNeighbors(current, region)
                .Where(n => !visited.Contains(n))
                .OrderBy(n => GetStringNeighbors(n, region).Count(nn => !visited.Contains(nn))) // Prefer panels with fewer unvisited neighbors
                .ToList();

            foreach (var next in neighbors)
            {
                // visited is changed in place and restored on backtrack, so after a false return
                // it holds the same panels it had on entry.
                visited.Add(next);
                // Check: adding this panel doesn't create an isolated region
                if (!CreatesIsolation(region, visited) && FindHamiltonianPath(next, region, visited, ref searchCount, maxSearchDepth))
                    return true;
                visited.Remove(next);
            }
            return false;
        }

        /// <summary>
        /// Prunes a branch when some unvisited panel has no unvisited orthogonal neighbour while
        /// more than one panel is still unvisited. A single leftover panel is allowed, since it may
        /// still be reached as the final step. Each call scans the whole region.
        /// </summary>
        private static bool CreatesIsolation(HashSet<Tuple<int, int>> region, HashSet<Tuple<int, int>> visited)
        {
            // Check if any unvisited panel would become unreachable
            foreach (var panel in region)
            {
                if (visited.Contains(panel)) continue;

                bool reachable = false;
                foreach (var dir in StringDirs)
                {
                    var neighbor = Tuple.Create(panel.Item1 + dir[0], panel.Item2 + dir[1]);
                    if (region.Contains(neighbor) && !visited.Contains(neighbor))
                    {
                        reachable = true;
                        break;
                    }
                }
                if (!reachable && region.Count - visited.Count > 1)
                    return true; // This panel would be isolated
            }
            return false;
        }

        #region Data Structures

        /// <summary>
        /// Newtonsoft maps these properties by name in both directions. Fields absent from the JSON
        /// keep these empty defaults, but an explicit null still yields null, which is why
        /// SplitJson and CountPanels check Rows.
        /// </summary>
        internal class CarverGrid
        {
            public string Dwgname { get; set; } = "";
            public List<int> Sequences { get; set; } = new();
            public List<CarverRow> Rows { get; set; } = new();
            public List<int> Modify { get; set; } = new();
        }

        internal class CarverRow
        {
            public List<CarverPanel> Panels { get; set; } = new();
        }

        internal class CarverPanel
        {
            /// <summary>
            /// Only Code 1 counts as a panel anywhere in this class, and every other value is
            /// treated as an empty cell.
            /// </summary>
            public int Code { get; set; }
            public int Seq { get; set; }
            public string Id { get; set; } = "";
        }

        /// <summary>
        /// A run of consecutive panels in one row, inclusive at both ends. For example, ColStart 3
        /// and ColEnd 5 hold 3 panels.
        /// </summary>
        private class Segment
        {
            public int Row { get; set; }
            public int ColStart { get; set; }
            public int ColEnd { get; set; }
            public int PanelCount => ColEnd - ColStart + 1;

            /// <summary>
            /// True only for a segment in the row directly above or below whose column range shares
            /// at least one column.
            /// </summary>
            public bool Overlaps(Segment other)
            {
                if (other.Row != Row - 1 && other.Row != Row + 1) return false;
                return !(ColEnd < other.ColStart || ColStart > other.ColEnd);
            }

            /// <summary>
            /// Like Overlaps, but also true when the ranges are one column apart. For example,
            /// [2-4] and [5-7] in adjacent rows touch diagonally without overlapping.
            /// </summary>
            public bool TouchesDiagonally(Segment other)
            {
                if (Math.Abs(other.Row - Row) != 1) return false;
                return !(ColEnd < other.ColStart - 1 || ColStart > other.ColEnd + 1);
            }

            public override string ToString() => $"R{Row}[{ColStart}-{ColEnd}]({PanelCount})";
        }

        #endregion

        #region Segment Carver

        /// <summary>
        /// Holds one input grid both as panel coordinates (row, column index) and as per-row
        /// segments. Both are built once in the constructor and only read afterwards, and each
        /// carve attempt builds its own sets.
        /// </summary>
        private class SegmentCarver
        {
            /// <summary>
            /// Input rows shared with the caller. CreateRowsForRegion reads them again to copy Id
            /// and Seq into the output pieces.
            /// </summary>
            private readonly List<CarverRow> _rows;
            private readonly List<Segment> _allSegments;
            private readonly HashSet<Tuple<int, int>> _allPanels;
            private readonly Action<string> _log;
            private readonly bool _debugLogging;

            public SegmentCarver(List<CarverRow> rows, Action<string> log, bool debugLogging = false)
            {
                _rows = rows;
                _log = log;
                _debugLogging = debugLogging;
                _allPanels = ExtractPanels();
                _allSegments = BuildSegments();
            }

            private void Log(string msg) => _log?.Invoke(msg);
            private void LogDebug(string msg) { if (_debugLogging) _log?.Invoke(msg); }

            private HashSet<Tuple<int, int>> ExtractPanels()
            {
                var panels = new HashSet<Tuple<int, int>>();
                // Coordinates are list positions, so a shorter row simply has no columns past its
                // end.
                for (int r = 0; r < _rows.Count; r++)
                    if (_rows[r].Panels != null)
                        for (int c = 0; c < _rows[r].Panels.Count; c++)
                            if (_rows[r].Panels[c].Code == 1)
                                panels.Add(Tuple.Create(r, c));
                return panels;
            }

            /// <summary>
            /// Scans each row for runs of Code-1 panels. For example, codes 1,1,0,1 in row 2 give
            /// R2[0-1] and R2[3-3].
            /// </summary>
            private List<Segment> BuildSegments()
            {
                var segments = new List<Segment>();
                for (int r = 0; r < _rows.Count; r++)
                {
                    if (_rows[r].Panels == null) continue;
                    int segStart = -1;

                    for (int c = 0; c < _rows[r].Panels.Count; c++)
                    {
                        bool isPanel = _rows[r].Panels[c].Code == 1;
                        if (isPanel && segStart == -1)
                            segStart = c;
                        else if (!isPanel && segStart != -1)
                        {
                            segments.Add(new Segment { Row = r, ColStart = segStart, ColEnd = c - 1 });
                            segStart = -1;
                        }
                    }
                    // Closes a run that reaches the end of the row.
                    if (segStart != -1)
                        segments.Add(new Segment { Row = r, ColStart = segStart, ColEnd = _rows[r].Panels.Count - 1 });
                }
                return segments;
            }

            /// <summary>
            /// Tries the strategies in order and returns the first that succeeds. Regions that
            /// ColumnCarvingStrategy judges too sparse by row are refused first. rowsA is always
            /// the piece whose panel count is returned in carvedSize.
            /// </summary>
            public bool CarveSegments(List<int> targetSizes, out List<CarverRow> rowsA, out List<CarverRow> rowsB, out int carvedSize)
            {
                rowsA = null; rowsB = null; carvedSize = 0;
                LogDebug($"\n[Carver] {_allPanels.Count} panels in {_allSegments.Count} segments, trying sizes [{string.Join(",", targetSizes)}]");

                // Check for extremely sparse regions that would likely create major vertical movements
                if (ColumnCarvingStrategy.HasPoorRowDensity(_allPanels))
                {
                    double avgPanelsPerRow = ColumnCarvingStrategy.CalculateRowDensity(_allPanels);
                    LogDebug($"[Carver] REJECTING region due to poor row density (avg={avgPanelsPerRow:F1} panels/row)");
                    LogDebug("[Carver] This region is too vertically sparse and would likely produce high vertical movement");
                    return false;
                }

                // STRATEGY 0: Detect vertical peninsula first
                if (ColumnCarvingStrategy.DetectPeninsula(_allPanels, out int peninsulaCol))
                {
                    LogDebug($"[Carver] Detected vertical peninsula - splitting at column {peninsulaCol}");
                    ColumnCarvingStrategy.SplitAtColumn(_allPanels, peninsulaCol, out var peninsula, out var mainBody);
                    
                    // The smaller side is treated as the peninsula, and piece A is always the main
                    // body. carvedSize here need not equal any target size; SplitJson's allocation
                    // decides whether the counts work out.
                    if (peninsula.Count > mainBody.Count)
                    {
                        var temp = peninsula; peninsula = mainBody; mainBody = temp;
                    }
                    
                    LogDebug($"[Carver] Peninsula split: peninsula={peninsula.Count} panels, main={mainBody.Count} panels");
                    
                    // Check row density for both halves before allowing this split
                    bool peninsulaRejected = ColumnCarvingStrategy.HasPoorRowDensity(peninsula);
                    bool mainBodyRejected = ColumnCarvingStrategy.HasPoorRowDensity(mainBody);
                    
                    if (peninsulaRejected || mainBodyRejected)
                    {
                        LogDebug($"[Carver] Peninsula split rejected due to poor row density (peninsula={peninsulaRejected}, main={mainBodyRejected})");
                        // Fall through to next strategy
                    }
                    else
                    {
                        rowsA = CreateRowsForRegion(mainBody);
                        rowsB = CreateRowsForRegion(peninsula);
                        carvedSize = mainBody.Count;
                        return true;
                    }
                }

                // STRATEGY 0.5: Detect and use vertical column gaps for better separation
                if (ColumnCarvingStrategy.ShouldUseColumnCarving(_allPanels, out var gapColumns))
                {
                    LogDebug($"[Carver] Detected {gapColumns.Count} vertical gap columns - attempting column-based carving");
                    
                    int splitColumn = ColumnCarvingStrategy.FindBestVerticalSplitColumn(_allPanels, gapColumns);
                    // Only split columns above 0 are used.
                    if (splitColumn > 0)
                    {
                        ColumnCarvingStrategy.SplitAtColumn(_allPanels, splitColumn, out var leftRegion, out var rightRegion);
                        LogDebug($"[Carver] Column split at c={splitColumn}: left={leftRegion.Count} panels, right={rightRegion.Count} panels");
                        
                        // Check if either region matches target sizes
                        foreach (var size in targetSizes)
                        {
                            if (leftRegion.Count == size)
                            {
                                LogDebug($"[Carver] Column-carved LEFT section matches target size {size}");
                                rowsA = CreateRowsForRegion(leftRegion);
                                rowsB = CreateRowsForRegion(rightRegion);
                                carvedSize = size;
                                return true;
                            }
                            if (rightRegion.Count == size)
                            {
                                LogDebug($"[Carver] Column-carved RIGHT section matches target size {size}");
                                rowsA = CreateRowsForRegion(rightRegion);
                                rowsB = CreateRowsForRegion(leftRegion);
                                carvedSize = size;
                                return true;
                            }
                        }
                        
                        // If column split gives us 2 good pieces, use that regardless of exact target sizes
                        int totalPieces = Math.Max(leftRegion.Count, rightRegion.Count);
                        // Without an exact match, the split is kept only when both sides hold at
                        // least MinRemainderSize panels, and the larger side becomes piece A.
                        if (Math.Min(leftRegion.Count, rightRegion.Count) >= MinRemainderSize && totalPieces >= MinRemainderSize)
                        {
                            LogDebug($"[Carver] Using column split (no exact size match, but good horizontal separation)");
                            if (leftRegion.Count > rightRegion.Count)
                            {
                                rowsA = CreateRowsForRegion(leftRegion);
                                rowsB = CreateRowsForRegion(rightRegion);
                                carvedSize = leftRegion.Count;
                            }
                            else
                            {
                                rowsA = CreateRowsForRegion(rightRegion);
                                rowsB = CreateRowsForRegion(leftRegion);
                                carvedSize = rightRegion.Count;
                            }
                            return true;
                        }
                    }
                }

                // STRATEGY 1: Original horizontal segment-based carving
                LogDebug($"[Carver] Using horizontal segment-based carving");
                // Each corner segment is tried with every target size, largest first. The first
                // carve that passes ValidateCarving wins, so the order from GetCornerSegments
                // decides which valid carve is returned.
                var cornerSegments = GetCornerSegments();
                LogDebug($"[Carver] Found {cornerSegments.Count} corner starting segments");

                // Track best fallback (highest remainder simplicity)
                HashSet<Tuple<int, int>> fallbackCarved = null;
                HashSet<Tuple<int, int>> fallbackRemainder = null;
                double bestRemainderSimplicity = -1.0;
                int fallbackSize = 0;

                int totalAttempts = 0;

                foreach (var startSeg in cornerSegments)
                {
                    foreach (var targetSize in targetSizes)
                    {
                        totalAttempts++;

                        var carved = TryCarveFromSegment(startSeg, targetSize);
                        if (carved == null || carved.Count != targetSize)
                            continue;

                        var remainder = new HashSet<Tuple<int, int>>(_allPanels);
                        remainder.ExceptWith(carved);

                        // Try with stringability requirement first
                        if (ValidateCarving(carved, remainder, startSeg, totalAttempts))
                        {
                            rowsA = CreateRowsForRegion(carved);
                            rowsB = CreateRowsForRegion(remainder);
                            carvedSize = targetSize;
                            return true;
                        }

                        // Track as fallback if remainder is connected (for later evaluation)
                        if (IsConnected(remainder))
                        {
                            // A carve that fails validation is still remembered when its remainder
                            // is connected. Only a strictly higher simplicity replaces it, so on
                            // ties the earliest attempt is kept.
                            double remainderSimplicity = RegionCarvingSplitter.CalculateShapeSimplicity(remainder);
                            if (remainderSimplicity > bestRemainderSimplicity)
                            {
                                bestRemainderSimplicity = remainderSimplicity;
                                fallbackCarved = carved;
                                fallbackRemainder = remainder;
                                fallbackSize = targetSize;
                            }
                        }
                    }
                }

                // Use fallback with best remainder simplicity even if stringability check failed
                if (fallbackCarved != null && bestRemainderSimplicity >= 0.3)
                {
                    // The fallback needs a remainder simplicity of at least 0.3 and skips the
                    // dead-end and path checks that rejected it.
                    LogDebug($"[Carver] Using FALLBACK carving (remainder simplicity={bestRemainderSimplicity:F3})");
                    rowsA = CreateRowsForRegion(fallbackCarved);
                    rowsB = CreateRowsForRegion(fallbackRemainder);
                    carvedSize = fallbackSize;
                    return true;
                }

                LogDebug($"[Carver] FAILED after {totalAttempts} attempts");
                return false;
            }

            /// <summary>
            /// Returns false at the first failed check. Remainder connectivity here counts diagonal
            /// contact, so a remainder joined only at a corner passes. Only the remainder's
            /// simplicity is tested; carvedSimplicity appears only in the log.
            /// </summary>
            private bool ValidateCarving(HashSet<Tuple<int, int>> carved, HashSet<Tuple<int, int>> remainder,
                Segment startSeg, int attempts)
            {
                // === HARD CONSTRAINTS (must pass) ===

                // 1. Remainder must be connected
                if (!IsConnected(remainder))
                {
                    LogDebug($"[Validate] FAIL: remainder not connected after carving from {startSeg}");
                    return false;
                }

                // 2. Shape simplicity checks - ensure reasonable shapes for both halves
                double remainderSimplicity = RegionCarvingSplitter.CalculateShapeSimplicity(remainder);
                double carvedSimplicity = RegionCarvingSplitter.CalculateShapeSimplicity(carved);
                
                if (remainderSimplicity < RegionCarvingSplitter.MinRemainderSimplicity)
                {
                    LogDebug($"[Validate] FAIL: remainder too complex (simplicity={remainderSimplicity:F3} < {RegionCarvingSplitter.MinRemainderSimplicity:F1}) from {startSeg}");
                    return false;
                }

                // 3. Carved region must have minimal dead ends (it WILL be stringed)
                int carvedDeadEnds = RegionCarvingSplitter.CountDeadEnds(carved);
                // The carved piece may have at most two orthogonal dead ends, tighter than the
                // three IsSafeToAdd tolerates while growing.
                if (carvedDeadEnds > 2)
                {
                    LogDebug($"[Validate] FAIL: carved region has {carvedDeadEnds} dead ends (max 2) from {startSeg}");
                    return false;
                }

                // 4. Both regions must pass quick stringability check (no branching structures)
                if (!RegionCarvingSplitter.QuickStringabilityCheck(carved))
                {
                    LogDebug($"[Validate] FAIL: carved region fails quick stringability check from {startSeg}");
                    return false;
                }

                // 5. Require actual Hamiltonian path for small regions (has valid string path)
                if (carved.Count <= 60 && !RegionCarvingSplitter.IsStringable(carved, 8000))
                {
                    // Reached when the carve has at most 60 panels and no path was found within
                    // 8000 search steps. Larger carves never run the path search.
                    LogDebug($"[Validate] FAIL: no valid string path found in carved region from {startSeg}");
                    return false;
                }

                // === SHAPE PREFERENCES (still checked but more lenient) ===
                
                // 6. Remainder must have reasonable dead ends (max 2, more lenient for complex shapes)
                int remainderDeadEnds = RegionCarvingSplitter.CountDeadEnds(remainder);
                int maxRemainderDeadEnds = remainderSimplicity > 0.7 ? 2 : 2; // Increased from 1 to 2 for all cases
                if (remainderDeadEnds > maxRemainderDeadEnds)
                {
                    LogDebug($"[Validate] FAIL: remainder has {remainderDeadEnds} dead ends (max {maxRemainderDeadEnds}), " +
                             $"simplicity={remainderSimplicity:F3} from {startSeg}");
                    return false;
                }

                // 7. Remainder should also pass quick stringability check
                if (!RegionCarvingSplitter.QuickStringabilityCheck(remainder))
                {
                    LogDebug($"[Validate] FAIL: remainder fails quick stringability check from {startSeg}");
                    return false;
                }

                // 8. For small regions, require Hamiltonian path existence
                if (remainder.Count <= 60 && !RegionCarvingSplitter.IsStringable(remainder, 8000))
                {
                    LogDebug($"[Validate] FAIL: no valid string path in remainder from {startSeg}");
                    return false;
                }

                // Calculate shape metrics for logging
                int cMinR = carved.Min(p => p.Item1), cMaxR = carved.Max(p => p.Item1);
                int cMinC = carved.Min(p => p.Item2), cMaxC = carved.Max(p => p.Item2);

                // The bounding-box values above feed only these log lines.
                LogDebug($"[Carver] SUCCESS after {attempts}: Carved {carved.Count} panels from {startSeg}");
                LogDebug($"  Carved: bbox={cMaxR - cMinR + 1}r x {cMaxC - cMinC + 1}c, deadEnds={carvedDeadEnds}, simplicity={carvedSimplicity:F3}");
                LogDebug($"  Remainder: {remainder.Count} panels, deadEnds={remainderDeadEnds}, simplicity={remainderSimplicity:F3}");

                return true;
            }

            /// <summary>
            /// Builds the ordered list of start segments. It takes the ends of the top row, then
            /// the next row's segment ending furthest right when the top row has a single segment,
            /// then the ends of the bottom row, then every other segment of the top three and
            /// bottom three rows. Contains compares by reference, which matches because every entry
            /// comes from _allSegments.
            /// </summary>
            private List<Segment> GetCornerSegments()
            {
                if (_allSegments.Count == 0) return new List<Segment>();

                int minRow = _allSegments.Min(s => s.Row);
                int maxRow = _allSegments.Max(s => s.Row);

                var corners = new List<Segment>();

                // First and last segment of the top row
                var topSegs = _allSegments.Where(s => s.Row == minRow).OrderBy(s => s.ColStart).ToList();
                if (topSegs.Count > 0) corners.Add(topSegs.First());
                if (topSegs.Count > 1) corners.Add(topSegs.Last());

                // If only 1 top segment, get adjacent row too
                if (topSegs.Count == 1)
                {
                    var adjSegs = _allSegments.Where(s => s.Row == minRow + 1).OrderByDescending(s => s.ColEnd).ToList();
                    if (adjSegs.Count > 0 && !corners.Contains(adjSegs.First()))
                        corners.Add(adjSegs.First());
                }

                // Similarly for bottom
                var botSegs = _allSegments.Where(s => s.Row == maxRow).OrderBy(s => s.ColStart).ToList();
                if (botSegs.Count > 0 && !corners.Contains(botSegs.First())) corners.Add(botSegs.First());
                if (botSegs.Count > 0 && !corners.Contains(botSegs.Last())) corners.Add(botSegs.Last());

                // Add every segment of the first and last 3 rows as extra start points
                for (int r = minRow; r <= Math.Min(minRow + 2, maxRow); r++)
                    foreach (var seg in _allSegments.Where(s => s.Row == r).ToList())
                        if (!corners.Contains(seg))
                            corners.Add(seg);

                // On grids of three rows or fewer, the top and bottom loops cover the same rows,
                // and repeats are skipped.
                for (int r = maxRow; r >= Math.Max(maxRow - 2, minRow); r--)
                    foreach (var seg in _allSegments.Where(s => s.Row == r).ToList())
                        if (!corners.Contains(seg))
                            corners.Add(seg);

                return corners;
            }

            /// <summary>
            /// Grows a region from the start segment until it holds exactly targetSize panels,
            /// returning null if that size is not reached. Each pass tries, in turn: extending rows
            /// one column further in the growth direction, opening one more row and taking
            /// connected safe panels, and then the single best connected safe panel. Every added
            /// panel must touch the region, with diagonals counting, and pass IsSafeToAdd.
            /// </summary>
            private HashSet<Tuple<int, int>> TryCarveFromSegment(Segment startSeg, int targetSize)
            {
                var result = new HashSet<Tuple<int, int>>();

                // Determine carve direction based on where segment is relative to grid
                int gridMinR = _allSegments.Min(s => s.Row);
                int gridMaxR = _allSegments.Max(s => s.Row);
                // The midpoint uses integer division. With rows 0 to 9 the midpoint is 4, so start
                // rows 0 to 4 grow downward and rows 5 to 9 grow upward.
                bool expandDown = startSeg.Row <= (gridMinR + gridMaxR) / 2;

                // Calculate bounding box to prevent expanding outside the region
                int carveRegionMinCol = _allSegments.Min(s => s.ColStart);
                int carveRegionMaxCol = _allSegments.Max(s => s.ColEnd);
                // Segments starting at or left of the column midpoint grow right, and the others
                // grow left. This direction fixes which way every row is extended.
                bool expandRight = startSeg.ColStart <= (carveRegionMinCol + carveRegionMaxCol) / 2;

                // Add panels from start segment using column-based direction (left or right)
                int startCol = expandRight ? startSeg.ColStart : startSeg.ColEnd;
                int endCol = expandRight ? startSeg.ColEnd : startSeg.ColStart;
                int colStep = expandRight ? 1 : -1;

                // Add panels from start segment using the start column direction
                for (int col = startCol; expandRight ? col <= endCol : col >= endCol; col += colStep)
                {
                    // The start segment is walked from the end facing away from the growth
                    // direction and can alone satisfy a small target. For example, with target 3,
                    // R0[0-5] growing right yields columns 0, 1 and 2.
                    var p = Tuple.Create(startSeg.Row, col);
                    if (_allPanels.Contains(p))
                    {
                        result.Add(p);
                        if (result.Count >= targetSize) return result;
                    }
                }

                // Then expand vertically in the chosen direction (column-based approach)
                int currentMinRow = startSeg.Row;
                int currentMaxRow = startSeg.Row;

                // Maps each row to the last column reached there. The next horizontal step in that
                // row tries that column plus colStep.
                var activeColEndByRow = new Dictionary<int, int> { { startSeg.Row, expandRight ? endCol : startCol } };

                int iterations = 0;
                // Every pass counts, whether or not it adds a panel, so at most 5 × targetSize
                // passes run. For example, a target of 20 allows 100 passes.
                int maxIterations = targetSize * 5; // Reduced from 10 since column-based fills faster

                while (result.Count < targetSize && iterations++ < maxIterations)
                {
                    bool addedThisPass = false;

                    // Try to extend columns horizontally first
                    for (int row = currentMinRow; row <= currentMaxRow && result.Count < targetSize; row++)
                    {
                        if (!activeColEndByRow.ContainsKey(row))
                        {
                            // A row seen for the first time inherits the column of the nearest row
                            // already tracked, so its extension continues from about the same
                            // column.
                            activeColEndByRow[row] = activeColEndByRow.OrderBy(kv => Math.Abs(kv.Key - row)).First().Value;
                        }

                        var nextCol = activeColEndByRow[row] + colStep;
                        var testPanel = Tuple.Create(row, nextCol);
                        
                        // A candidate outside the region, already carved, not touching, or unsafe
                        // leaves that row's column unchanged, so the row stays stalled until the
                        // entry step below moves it.
                        if (_allPanels.Contains(testPanel) && !result.Contains(testPanel) &&
                            IsConnectedTo(testPanel, result) && IsSafeToAdd(testPanel, result))
                        {
                            result.Add(testPanel);
                            activeColEndByRow[row] = nextCol;
                            addedThisPass = true;
                        }
                    }

                    // If no horizontal progress, try to reach new rows
                    if (!addedThisPass)
                    {
                        // At most one row is opened per stalled pass: in the preferred direction
                        // first, and in the other direction only once the grid edge is reached.
                        bool canExpandRows = false;

                        // Try expanding in our preferred direction first
                        if (expandDown && currentMaxRow < gridMaxR)
                        {
                            currentMaxRow++;
                            canExpandRows = true;
                        }
                        else if (!expandDown && currentMinRow > gridMinR)
                        {
                            currentMinRow--;
                            canExpandRows = true;
                        }

                        // If blocked, try the other direction
                        if (!canExpandRows)
                        {
                            if (expandDown && currentMinRow > gridMinR)
                            {
                                currentMinRow--;
                                canExpandRows = true;
                            }
                            else if (!expandDown && currentMaxRow < gridMaxR)
                            {
                                currentMaxRow++;
                                canExpandRows = true;
                            }
                        }

                        // If we expanded rows, find entry points for new rows
                        if (canExpandRows)
                        {
                            // Every row in the open range is rescanned, not only the new one,
                            // ordered by column in the growth direction. Each accepted entry may
                            // push that row's tracked column further.
                            for (int row = currentMinRow; row <= currentMaxRow && result.Count < targetSize; row++)
                            {
                                var entryCandidates = _allPanels.Where(p => p.Item1 == row && !result.Contains(p)).ToList();
                                entryCandidates = expandRight ? entryCandidates.OrderBy(p => p.Item2).ToList() : entryCandidates.OrderByDescending(p => p.Item2).ToList();

                                foreach (var entry in entryCandidates)
                                {
                                    if (result.Count >= targetSize) break;
                                    if (IsConnectedTo(entry, result) && IsSafeToAdd(entry, result))
                                    {
                                        result.Add(entry);
                                        if (!activeColEndByRow.ContainsKey(row) || 
                                            (expandRight && entry.Item2 > activeColEndByRow[row]) ||
                                            (!expandRight && entry.Item2 < activeColEndByRow[row]))
                                        {
                                            activeColEndByRow[row] = entry.Item2;
                                        }
                                        addedThisPass = true;
                                    }
                                }
                            }
                        }
                    }

                    // Priority #1: If still no progress, expand in the SAME preferred direction (up or down only)
                    // Only allow sideways expansion as last resort within same row
                    if (!addedThisPass && result.Count < targetSize)
                    {
                        // Find expansion candidates - prioritize same direction movement
                        var expansionCandidates = _allPanels
                            .Where(p => !result.Contains(p) && IsConnectedTo(p, result) && IsSafeToAdd(p, result))
                            .OrderBy(p => Math.Abs(p.Item1 - startSeg.Row)) // Closest rows first (vertical priority)
                            .ThenBy(p => expandRight ? p.Item2 : -p.Item2) // Maintain expansion direction, not just random
                            .ToList();

                        // Reached only when neither the horizontal step nor the row step added
                        // anything. If no panel anywhere both touches the carve and is safe,
                        // growth stops short and null is returned.
                        if (expansionCandidates.Count == 0)
                            break; // No more panels can connect

                        // Add the best candidate (maintains expansion direction)
                        var best = expansionCandidates.First();
                        // This step adds one panel per pass. The row nearest the start wins, then
                        // the lowest column when growing right or the highest when growing left.
                        result.Add(best);

                        // Update bounds to allow further expansion
                        if (best.Item1 < currentMinRow) currentMinRow = best.Item1;
                        if (best.Item1 > currentMaxRow) currentMaxRow = best.Item1;
                    }
                }

                // Only return if we successfully carved the target size
                return result.Count == targetSize ? result : null;
            }

            /// <summary>
            /// Judges a candidate by building the carve and the remainder as they would be with it
            /// added. Both sets are copied on every call, so the cost grows with region size.
            /// </summary>
            private bool IsSafeToAdd(Tuple<int, int> panel, HashSet<Tuple<int, int>> currentCarve)
            {
                var newCarve = new HashSet<Tuple<int, int>>(currentCarve) { panel };
                var potentialRemainder = new HashSet<Tuple<int, int>>(_allPanels);
                potentialRemainder.ExceptWith(newCarve);

                // Small remainders are not checked any further
                if (potentialRemainder.Count < RegionCarvingSplitter.MinRemainderSize)
                    return true;

                // A panel with few neighbors may cut the remainder apart
                int panelNeighbors = 0;
                // Neighbours are counted in the whole region, not in the carve. Only panels with
                // at most two of the eight trigger the full connectivity test of the remainder;
                // better-connected panels skip it.
                foreach (var dir in RegionCarvingSplitter.ConnectivityDirs)
                {
                    var neighbor = Tuple.Create(panel.Item1 + dir[0], panel.Item2 + dir[1]);
                    if (_allPanels.Contains(neighbor))
                        panelNeighbors++;
                }
                if (panelNeighbors <= 2 && !IsConnected(potentialRemainder))
                    return false;

                // Check that adding this panel doesn't create too many dead ends in the carved region
                int tempDeadEnds = 0;
                // More than three orthogonal dead ends in the grown carve rejects the panel.
                foreach (var p in newCarve)
                {
                    int neighbors = 0;
                    foreach (var dir in RegionCarvingSplitter.StringDirs)
                    {
                        var nn = Tuple.Create(p.Item1 + dir[0], p.Item2 + dir[1]);
                        if (newCarve.Contains(nn)) neighbors++;
                    }
                    if (neighbors == 1) tempDeadEnds++;
                }
                if (tempDeadEnds > 3) return false;

                // Periodic check of the remainder shape
                if (newCarve.Count % 10 == 0 && potentialRemainder.Count <= 200)
                {
                    // Runs only when the carve size is a multiple of 10 (10, 20, 30 and so on) and
                    // the remainder has at most 200 panels, which limits how often the remainder
                    // is scored.
                    int remainderDeadEnds = 0;
                    foreach (var p in potentialRemainder)
                    {
                        int neighbors = 0;
                        foreach (var dir in RegionCarvingSplitter.StringDirs)
                        {
                            var nn = Tuple.Create(p.Item1 + dir[0], p.Item2 + dir[1]);
                            if (potentialRemainder.Contains(nn)) neighbors++;
                        }
                        if (neighbors == 1) remainderDeadEnds++;
                    }
                    if (remainderDeadEnds > 3) return false; // Max 3 dead ends for the remainder

                    // Remainder must stay reasonably simple
                    double remainderSimplicity = RegionCarvingSplitter.CalculateShapeSimplicity(potentialRemainder);
                    // A threshold of 0.35 is looser than the default MinRemainderSimplicity of 0.5
                    // that ValidateCarving applies.
                    if (remainderSimplicity < 0.35) return false;
                }

                return true;
            }

            private bool IsConnectedTo(Tuple<int, int> panel, HashSet<Tuple<int, int>> region)
            {
                // An empty region accepts any panel as connected. Beyond that, diagonal contact is
                // enough.
                if (region.Count == 0) return true;

                foreach (var dir in RegionCarvingSplitter.ConnectivityDirs)
                {
                    var neighbor = Tuple.Create(panel.Item1 + dir[0], panel.Item2 + dir[1]);
                    if (region.Contains(neighbor)) return true;
                }
                return false;
            }

            /// <summary>
            /// Flood fill over eight directions from an arbitrary panel. The set is connected when
            /// the fill reaches all of it, and empty or single-panel sets count as connected.
            /// </summary>
            private bool IsConnected(HashSet<Tuple<int, int>> panels)
            {
                if (panels.Count <= 1) return true;

                var visited = new HashSet<Tuple<int, int>>();
                var queue = new Queue<Tuple<int, int>>();
                queue.Enqueue(panels.First());

                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    if (visited.Contains(current)) continue;
                    visited.Add(current);

                    foreach (var dir in RegionCarvingSplitter.ConnectivityDirs)
                    {
                        var neighbor = Tuple.Create(current.Item1 + dir[0], current.Item2 + dir[1]);
                        if (panels.Contains(neighbor) && !visited.Contains(neighbor))
                            queue.Enqueue(neighbor);
                    }
                }
                return visited.Count == panels.Count;
            }

            /// <summary>
            /// Rebuilds a grid with the same row count and row lengths as the input. Positions in
            /// the region keep their Id and Seq, and all others become empty Code-0 cells, so both
            /// pieces keep the original coordinates. A row with a null Panels list throws here, and
            /// SplitJson turns that into false.
            /// </summary>
            private List<CarverRow> CreateRowsForRegion(HashSet<Tuple<int, int>> region)
            {
                var result = new List<CarverRow>();

                for (int r = 0; r < _rows.Count; r++)
                {
                    var row = new CarverRow { Panels = new List<CarverPanel>() };

                    for (int c = 0; c < _rows[r].Panels.Count; c++)
                    {
                        var orig = _rows[r].Panels[c];
                        bool include = region.Contains(Tuple.Create(r, c));

                        row.Panels.Add(include && orig.Code == 1
                            ? new CarverPanel { Code = 1, Id = orig.Id, Seq = orig.Seq }
                            : new CarverPanel { Code = 0, Id = "", Seq = 0 });
                    }
                    result.Add(row);
                }
                return result;
            }
        }

        #endregion
    }
}
