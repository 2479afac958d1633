/*
 * Decides whether and where a grid region of cells, each a (row, column) tuple, should be cut
 * vertically, and flags regions whose row fill is poor. ShouldUseColumnCarving builds per-column
 * cell counts and collects candidate gap columns; FindBestVerticalSplitColumn picks the candidate
 * nearest the middle that leaves two large 4-connected sides, and SplitAtColumn cuts there.
 * DetectPeninsula separately looks for a narrow full strip on the left or right edge. Every method
 * recomputes its own counts from the region passed in, and the only shared state is the two public
 * size thresholds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Leaf.Branch.Utilities
{
    public static class ColumnCarvingStrategy
    {
        /// <summary>
        /// Minimum cell count each side must have when the chosen gap column holds fewer than 5
        /// cells; MinSizeForCliffSplit applies otherwise. Both are mutable statics shared by all
        /// callers.
        /// </summary>
        public static int MinSizeForGapSplit = 20;
        public static int MinSizeForCliffSplit = 50;
        
        public static bool ShouldUseColumnCarving(HashSet<Tuple<int, int>> region, out List<int> gapColumns)
        {
            gapColumns = new List<int>();
            
            if (region.Count == 0)
                return false;
            
            var minCol = region.Min(p => p.Item2);
            var maxCol = region.Max(p => p.Item2);
            var minRow = region.Min(p => p.Item1);
            var maxRow = region.Max(p => p.Item1);
            var width = maxCol - minCol + 1;
            
            // Calculate column densities
            var colDensity = new Dictionary<int, int>();
            for (var c = minCol; c <= maxCol; c++)
            {
                var count = region.Count(p => p.Item2 == c);
                colDensity[c] = count;
            }
            
            // Find typical column density (use median as more robust than average)
            var nonZeroDensities = colDensity.Values.OrderBy(x => x).ToList();
            // Index Count/2 takes the upper middle value when the count is even, and the sorted
            // list includes empty columns. Example: median 20 makes the gap limit below 3, the
            // cliff limit below 6, the notch limit below 12 and the transition limit above 6.
            var medianDensity = nonZeroDensities[nonZeroDensities.Count / 2];
            
            // Find low-density gaps (more sensitive for full row height coverage)
            for (var c = minCol; c <= maxCol; c++)
            {
                if (colDensity[c] < medianDensity * 0.15)
                    gapColumns.Add(c);
            }
            
            // Find completely empty columns
            var emptyColumns = new List<int>();
            for (var c = minCol; c <= maxCol; c++)
            {
                if (colDensity[c] == 0)
                {
                    emptyColumns.Add(c);
                    if (!gapColumns.Contains(c))
                        gapColumns.Add(c);
                }
            }
            
            // Find columns with consistently low density (more aggressive for cliffs)
            for (var c = minCol; c <= maxCol - 1; c++)
            {
                var consecutiveLow = 0;
                // The run stops at the first column at or above the limit, so consecutiveLow is 0
                // to 3. A run of 2 or 3 both give gapCenter = c + 1, because integer division
                // makes 2/2 and 3/2 both 1.
                for (var i = 0; i < 3 && c + i <= maxCol; i++)
                {
                    if (colDensity[c + i] < medianDensity * 0.3)
                        consecutiveLow++;
                    else
                        break;
                }
                
                if (consecutiveLow >= 2)
                {
                    // Cliff gap detected, add middle column of the gap
                    var gapCenter = c + consecutiveLow / 2;
                    if (!gapColumns.Contains(gapCenter))
                        gapColumns.Add(gapCenter);
                }
            }
            
            // Find columns that are significantly lower than neighbors (potential notch)
            for (var c = minCol + 1; c < maxCol; c++)
            {
                var curr = colDensity[c];
                if (curr < medianDensity * 0.6) // More sensitive threshold
                {
                    var left = colDensity[c - 1];
                    var right = colDensity[c + 1];
                    var avgNeighbor = (left + right) / 2.0;
                    
                    // The neighbours must be near-typical and the column clearly lower than them.
                    // Example with median 20: left 18 and right 20 average 19, which is above 17,
                    // so a column of 12 or fewer qualifies because it is below 13.3.
                    if (avgNeighbor > medianDensity * 0.85 && curr < avgNeighbor * 0.7)
                    {
                        if (!gapColumns.Contains(c))
                            gapColumns.Add(c);
                    }
                }
            }
            
            // Collect columns at sharp density transitions
            var sortedGaps = new List<int>();
            for (var c = minCol; c < maxCol; c++)
            {
                var curr = colDensity[c];
                var next = colDensity[c + 1];
                
                // Look for sharp density transitions
                if (System.Math.Abs(curr - next) > medianDensity * 0.3)
                {
                    // The lower of the two columns is taken as the gap.
                    var gapCol = curr < next ? c : c + 1;
                    sortedGaps.Add(gapCol);
                    
                    // Prioritize gaps in the middle
                    if (gapCol > minCol + width / 5 && gapCol < maxCol - width / 5)
                    {
                        if (!gapColumns.Contains(gapCol))
                            gapColumns.Add(gapCol);
                    }
                }
            }
            
            // The inner half band uses width/4. In the width-20 example this is columns 6 to 13.
            // Any empty column or at least two density transitions also make the method return
            // true.
            var hasSignificantGaps = gapColumns.Any(c => c > minCol + width / 4 && c < maxCol - width / 4);
            var hasEmptyColumns = emptyColumns.Count > 0;
            var hasMultipleGaps = sortedGaps.Count >= 2;
            
            return hasSignificantGaps || hasEmptyColumns || hasMultipleGaps;
        }
        
        /// <summary>
        /// Returns -1 when there are no candidates or none passes. Gap columns must lie within the
        /// region's column range, otherwise the density lookups throw KeyNotFoundException.
        /// </summary>
        public static int FindBestVerticalSplitColumn(HashSet<Tuple<int, int>> region, List<int> gapColumns)
        {
            if (gapColumns.Count == 0)
                return -1;
            
            var minCol = region.Min(p => p.Item2);
            var maxCol = region.Max(p => p.Item2);
            var width = maxCol - minCol + 1;
            
            // Prefer gaps near the middle of the region
            var middleColumn = minCol + width / 2;
            
            // Calculate column densities for better gap evaluation
            var colDensity = new Dictionary<int, int>();
            for (var c = minCol; c <= maxCol; c++)
            {
                var count = region.Count(p => p.Item2 == c);
                colDensity[c] = count;
            }
            
            // Find the best gap that creates two substantial regions
            var sortedGaps = new List<int>();
            foreach (var gap in gapColumns)
            {
                // Prioritize gaps that are at the edge or next to an occupied column
                var leftSideOk = gap == minCol || colDensity[gap - 1] > 0;
                var rightSideOk = gap == maxCol || colDensity[gap + 1] > 0;
                
                if (leftSideOk || rightSideOk)
                    sortedGaps.Insert(0, gap);
                else
                    sortedGaps.Add(gap);
            }
            
            // OrderBy is a stable sort, so distance to the middle decides the order. The
            // insert-at-front placement above only breaks ties between equally distant gaps.
            foreach (var gap in sortedGaps.OrderBy(c => Math.Abs(c - middleColumn)))
            {
                // Cells in the gap column itself go to neither side, as in SplitAtColumn.
                var leftRegion = region.Where(p => p.Item2 < gap).ToHashSet();
                var rightRegion = region.Where(p => p.Item2 > gap).ToHashSet();
                
                // Use smaller threshold for near-empty gap columns
                var threshold = colDensity[gap] < 5 ? MinSizeForGapSplit : MinSizeForCliffSplit;
                
                // Both regions must be substantial and connected
                if (leftRegion.Count >= threshold && 
                    rightRegion.Count >= threshold &&
                    IsConnected(leftRegion, false) && 
                    IsConnected(rightRegion, false))
                {
                    // Both sides must pass the threshold and be connected using only edge
                    // neighbours, with no diagonals.
                    return gap;
                }
            }
            
            return -1;
        }
        
        public static void SplitAtColumn(HashSet<Tuple<int, int>> region, int splitColumn, 
            out HashSet<Tuple<int, int>> left, out HashSet<Tuple<int, int>> right)
        {
            // Cells in splitColumn are dropped from both outputs, so left.Count + right.Count can
            // be less than region.Count.
            left = region.Where(p => p.Item2 < splitColumn).ToHashSet();
            right = region.Where(p => p.Item2 > splitColumn).ToHashSet();
        }
        
        /// <summary>
        /// splitColumn can be left set even when the size or connectivity checks then fail and
        /// false is returned, so callers should go by the return value.
        /// </summary>
        public static bool DetectPeninsula(HashSet<Tuple<int, int>> region, out int splitColumn)
        {
            splitColumn = -1;
            
            if (region.Count == 0)
                return false;
            
            var minCol = region.Min(p => p.Item2);
            var maxCol = region.Max(p => p.Item2);
            var minRow = region.Min(p => p.Item1);
            var height = region.Max(p => p.Item1) - minRow + 1;
            
            // Must be wide and tall enough
            if (maxCol - minCol + 1 < 5 || height < 10)
                return false;
            
            // Calculate column densities
            var colDensity = new Dictionary<int, int>();
            for (var c = minCol; c <= maxCol; c++)
            {
                var count = region.Count(p => p.Item2 == c);
                colDensity[c] = count;
            }
            
            var sortedDensities = colDensity.Values.OrderBy(x => x).ToList();
            double medianDensity = sortedDensities[sortedDensities.Count / 2];
            
            // Left edge: up to three full columns followed by a sparse column
            var leftPeninsula = false;
            var fullColumns = 0;
            for (var c = minCol; c <= Math.Min(minCol + 2, maxCol); c++)
            {
                // A column counts as full at 60% of the region height or more. Example: height 20
                // needs 12 cells.
                if (!(colDensity[c] >= height * 0.6))
                    break;
                fullColumns++;
            }
            
            if (fullColumns > 0 && fullColumns <= 3)
            {
                // Example: columns 0 and 1 are full, so nextCol is 2. If column 2 holds under half
                // the median, the split is at 2: the peninsula is columns 0 to 1, and the sparse
                // column joins the main part.
                var nextCol = minCol + fullColumns;
                if (nextCol <= maxCol && colDensity[nextCol] < medianDensity * 0.5)
                {
                    leftPeninsula = true;
                    splitColumn = nextCol;
                }
            }
            
            // Right edge: up to three full columns preceded by a sparse column
            var rightPeninsula = false;
            fullColumns = 0;
            // This check runs after the left one, and a right peninsula is only taken when no left
            // peninsula was found, so splitColumn and the partition always agree.
            for (var c = maxCol; c >= Math.Max(maxCol - 2, minCol); c--)
            {
                if (!(colDensity[c] >= height * 0.6))
                    break;
                fullColumns++;
            }
            
            if (fullColumns > 0 && fullColumns <= 3)
            {
                var prevCol = maxCol - fullColumns;
                if (!leftPeninsula && prevCol >= minCol && colDensity[prevCol] < medianDensity * 0.5)
                {
                    rightPeninsula = true;
                    // The split is the first full column, so the peninsula is the right strip and
                    // the sparse prevCol stays with the main part.
                    splitColumn = prevCol + 1;
                }
            }
            
            if (leftPeninsula || rightPeninsula)
            {
                var splitCol = splitColumn;
                var peninsulaPart = region.Where(p => leftPeninsula ? p.Item2 < splitCol : p.Item2 >= splitCol).ToHashSet();
                var mainPart = region.Where(p => leftPeninsula ? p.Item2 >= splitCol : p.Item2 < splitCol).ToHashSet();
                
                // The peninsula must hold 10 to 99 cells and the main part at least 50. Both are
                // checked with 8-neighbour connectivity, unlike the vertical split.
                if (peninsulaPart.Count >= 10 && peninsulaPart.Count < 100 && 
                    mainPart.Count >= 50 && IsConnected(peninsulaPart, true) && 
                    IsConnected(mainPart, true))
                {
                    return true;
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Rows with no cells are left out of the mean. Example: row counts 4, 0 and 6 give 5, not
        /// 3.33.
        /// </summary>
        public static double CalculateRowDensity(HashSet<Tuple<int, int>> region)
        {
            if (region.Count == 0)
                return 0;
            
            var minRow = region.Min(p => p.Item1);
            var maxRow = region.Max(p => p.Item1);
            
            var rowDensity = new Dictionary<int, int>();
            for (var r = minRow; r <= maxRow; r++)
            {
                var count = region.Count(p => p.Item1 == r);
                rowDensity[r] = count;
            }
            
            // Calculate average density per row
            var densities = rowDensity.Values.Where(c => c > 0).ToList();
            if (densities.Count == 0)
                return 0;
            
            return densities.Average();
        }
        
        public static bool HasPoorRowDensity(HashSet<Tuple<int, int>> region)
        {
            // Regions under 50 cells are never flagged.
            if (region.Count < 50)
                return false;
            
            var minRow = region.Min(p => p.Item1);
            var maxRow = region.Max(p => p.Item1);
            var minCol = region.Min(p => p.Item2);
            var maxCol = region.Max(p => p.Item2);
            var width = maxCol - minCol + 1;
            
            var rowDensity = new Dictionary<int, int>();
            for (var r = minRow; r <= maxRow; r++)
            {
                var count = region.Count(p => p.Item1 == r);
                rowDensity[r] = count;
            }
            
            var densities = rowDensity.Values.Where(c => c > 0).ToList();
            if (densities.Count == 0)
                return true;
            
            var avgDensity = densities.Average();
            
            // Key indicators of poor row density:
            
            // 1. Number of occupied rows exceeds 1.5x the width
            if (densities.Count > width * 1.5)
                return true;
            
            // 2. Overall density is low (less than half the max possible row density)
            var maxPossibleRowDensity = width;
            if (avgDensity < maxPossibleRowDensity * 0.5)
                return true;
            
            // 3. High variance in row density suggests irregular shape
            var variance = densities.Select(d => Math.Pow(d - avgDensity, 2)).Average();
            var stdDev = Math.Sqrt(variance);
            
            if (stdDev > avgDensity * 0.4 && avgDensity < maxPossibleRowDensity * 0.75)
                return true;
            
            return false;
        }
        
        /// <summary>
        /// Breadth-first search from an arbitrary cell. Tuple equality compares values, so
        /// HashSet.Contains finds neighbours that were built fresh.
        /// </summary>
        private static bool IsConnected(HashSet<Tuple<int, int>> region, bool allowDiagonal = true)
        {
            if (region.Count == 0)
                return true;
            if (region.Count == 1)
                return true;
            
            var visited = new HashSet<Tuple<int, int>>();
            var queue = new Queue<Tuple<int, int>>();
            queue.Enqueue(region.First());
            
            var directions = allowDiagonal ? 
                new[] { (0, 1), (0, -1), (1, 0), (-1, 0), (1, 1), (1, -1), (-1, 1), (-1, -1) } :
                new[] { (0, 1), (0, -1), (1, 0), (-1, 0) };
            
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                
                // A cell can be queued more than once before it is visited, and this skips the
                // repeats.
                if (visited.Contains(current))
                    continue;
                    
                visited.Add(current);
                
                foreach (var dir in directions)
                {
                    var neighbor = Tuple.Create(current.Item1 + dir.Item1, current.Item2 + dir.Item2);
                    
                    if (region.Contains(neighbor) && !visited.Contains(neighbor))
                    {
                        queue.Enqueue(neighbor);
                    }
                }
            }
            
            // Returns true only if the search reached every cell.
            return visited.Count == region.Count;
        }
    }
}
