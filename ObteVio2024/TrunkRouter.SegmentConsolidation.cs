/*
 * Rewrites routed point lists in the shared paths dictionary in place, so that paths running close
 * together end up on the same corridor lines. Each method looks for one shape in the paths: a
 * horizontal run that turns vertical, a long final horizontal run, a vertical second segment, or a
 * first segment. It then clusters the matching paths by coordinate, picks a preferred coordinate
 * and rewrites a path only when HasClearPathForConsolidation accepts every new leg. Some methods
 * also require IsAcceptableDetour to accept the new shape. Every method appends a summary to the
 * shared StringBuilder, and because they all edit the same dictionary, each one sees what earlier
 * calls left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    /// <summary>
    /// Routes wire harness trunk cables through junction boxes to monitoring units.
    /// </summary>
    public partial class TrunkRouter
{
    /// <summary>
    /// PASS 4: Consolidation of horizontal branch-off points.
    /// Paths that share the same horizontal corridor may still branch off at different X coordinates,
    /// creating many separate vertical segments. This pass detects a long horizontal run
    /// followed by a vertical segment and moves the vertical branch-off points
    /// to the most extreme X coordinate in the travel direction.
    /// 
    /// Pattern detection: Path has points [..., P0, P1, P2, ...] where:
    ///   P1.X - P0.X is large (more than 50 inches)
    ///   P1.Y - P0.Y is small (no vertical movement, &lt; 10 inches)
    ///   P2.Y - P1.Y is large and P2.X - P1.X is small (vertical branch-off at P1)
    /// </summary>
    private void ConsolidateHorizontalBranchOffPoints(Dictionary<int, List<Point2d>> paths, StringBuilder logBuilder)
    {
        // For each path with a horizontal run followed by a vertical segment:
        // [..., A, B, C, ...] where A=(startX, corridorY), B=(branchX, corridorY), C=(branchX, otherY)
        var branchEntries = new List<(int pathKey, double corridorY, int pointIndex, double branchX, bool east)>();
        
        // Each path adds at most one entry, for the first matching triple, because the inner loop
        // breaks on a match.
        foreach (var kvp in paths)
        {
            var path = kvp.Value;
            // With fewer than three points there can be no run followed by a turn.
            if (path.Count < 3) continue;
            
            // Look for pattern: large horizontal travel followed by vertical travel
            for (int i = 0; i < path.Count - 2; i++)
            {
                var p0 = path[i];
                var p1 = path[i + 1];
                var p2 = path[i + 2];
                
                // deltaX stays signed so that its sign gives the travel direction; the other three
                // deltas are absolute. Example: p0=(0,100), p1=(120,103), p2=(122,300) gives
                // |deltaX|=120>50, deltaY=3<10, deltaY2=197>50 and deltaX2=2<10, so p1 is a
                // branch-off with corridorY 100, branchX 120 and east true.
                double deltaX = p1.X - p0.X;
                double deltaY = Math.Abs(p1.Y - p0.Y);
                double deltaX2 = Math.Abs(p2.X - p1.X);
                double deltaY2 = Math.Abs(p2.Y - p1.Y);
                
                // Pattern: p1 is reached with large horizontal travel from p0 (no vertical),
                // then p2 is reached with large vertical travel — p1 is a branch-off point
                if (Math.Abs(deltaX) > 50.0 && deltaY < 10.0 && deltaY2 > 50.0 && deltaX2 < 10.0)
                {
                    // p1 is at (branchX, corridorY)
                    double corridorY = Math.Round(p0.Y, 0);
                    // corridorY above is p0.Y rounded to a whole inch, so runs starting at 99.6
                    // and 100.4 both key on 100 and group together.
                    double branchX = p1.X;
                    bool east = deltaX > 0;
                    // pointIndex is i + 1, the index of the branch-off point p1, and is always at
                    // least 1.
                    branchEntries.Add((kvp.Key, corridorY, i + 1, branchX, east));
                    break; // Only process first occurrence
                }
            }
        }
        
        // Group by (corridorY, direction)
        var groups = branchEntries
            .GroupBy(e => (e.corridorY, e.east))
            .Where(g => g.Count() >= 2)
            .ToDictionary(g => g.Key, g => g.ToList());
        
        // The grouping keeps only (corridorY, east) keys that have two or more entries, since a
        // single path has nothing to merge with.
        logBuilder.AppendLine($"\nPass 4 (horizontal branch consolidation): {groups.Count} corridors with 2+ paths");
        
        foreach (var kvp in groups)
        {
            double corridorY = kvp.Key.corridorY;
            bool east = kvp.Key.east;
            
            // Split by direction
            var dirGroups = SplitByDirection(paths, kvp.Value.Select(e => e.pathKey).ToList());
            // Each subset returned by SplitByDirection is handled on its own; entries whose keys
            // fall in a subset of fewer than two are skipped.
            foreach (var dirKeys in dirGroups)
            {
                var dirKeySet = new HashSet<int>(dirKeys);
                var dirEntries = kvp.Value.Where(e => dirKeySet.Contains(e.pathKey)).ToList();
                if (dirEntries.Count < 2) continue;
                
                // Prefer the most-extreme X: max for East routes, min for West routes.
                double preferredX = east 
                    ? dirEntries.Max(e => e.branchX) 
                    : dirEntries.Min(e => e.branchX);
                // count covers paths already within 1 inch of preferredX plus paths moved there.
                // Example: east branchX values 120, 180 and 240 give preferredX 240, so only the
                // first two are rerouted.
                int count = 0;
                foreach (var entry in dirEntries)
                {
                    var path = paths[entry.pathKey];
                    // Only adjust if branch-off at a significantly different X
                    if (Math.Abs(entry.branchX - preferredX) < 1.0)
                    {
                        count++;
                        continue;
                    }
                    
                    // The rebuilt path keeps the points up to p0, runs along corridorY to
                    // preferredX, turns to the last point's Y, then goes to the last point. Every
                    // original point after p0 except the last is dropped.
                    var lastPoint = path[path.Count - 1];
                    var preferredBranchOff = new Point2d(preferredX, corridorY);
                    var preferredCorridor = new Point2d(preferredX, lastPoint.Y);
                    int prevIndex = entry.pointIndex - 1;
                    // pointIndex is at least 1, so prevIndex is at least 0 and this guard always
                    // passes.
                    if (prevIndex >= 0)
                    {
                        var prevPoint = path[prevIndex];
                        // All three new legs must be clear; otherwise the path keeps its old shape
                        // and is not counted.
                        if (HasClearPathForConsolidation(prevPoint, preferredBranchOff) &&
                            HasClearPathForConsolidation(preferredBranchOff, preferredCorridor) &&
                            HasClearPathForConsolidation(preferredCorridor, lastPoint))
                        {
                            var newPath = new List<Point2d>();
                            for (int i = 0; i <= prevIndex; i++)
                                newPath.Add(path[i]);
                            newPath.Add(preferredBranchOff);
                            newPath.Add(preferredCorridor);
                            newPath.Add(lastPoint);
                            
                            // Compares the old list with the rebuilt one. A rejection logs both
                            // lengths in feet, taking the lengths as inches divided by 12.
                            if (!IsAcceptableDetour(path, newPath))
                            {
                                logBuilder.AppendLine($"    Path {entry.pathKey} REJECTED: detour too large ({ComputePathLength(newPath) / 12.0:F0}ft vs {ComputePathLength(path) / 12.0:F0}ft)");
                            }
                            else
                            {
                                // Replaces the list stored under this key; the old list object is
                                // no longer referenced by the dictionary.
                                paths[entry.pathKey] = newPath;
                                count++;
                            }
                        }
                    }
                }
                
                if (count > 1)
                {
                    string dir = east ? "East" : "West";
                    logBuilder.AppendLine($"    Corridor Y={corridorY:F0} ({dir}): {count}/{dirEntries.Count} paths branch at X={preferredX:F0}");
                }
            }
        }
    }

    /// <summary>
    /// PASS 3: Consolidation of final horizontal segments.
    /// Groups paths by Y level and moves each final segment to the nearest shared Y corridor.
    /// </summary>
    private void ConsolidateFinalHorizontalSegments(Dictionary<int, List<Point2d>> paths, StringBuilder logBuilder)
    {
        // Collects paths whose last segment is mostly horizontal and longer than 50. Example:
        // prev=(0,200), last=(300,205) has dx 300 and dy 5, so it is added with y 205.
        var finalsH = new List<(int pathKey, double y, double minX, double maxX)>();
        foreach (var kvp in paths)
        {
            if (kvp.Value.Count < 2) continue;
            var last = kvp.Value[kvp.Value.Count - 1];
            var prev = kvp.Value[kvp.Value.Count - 2];
            double dx = Math.Abs(last.X - prev.X);
            double dy = Math.Abs(last.Y - prev.Y);
            if (dx > dy && dx > 50.0)
            {
                finalsH.Add((kvp.Key, last.Y, Math.Min(prev.X, last.X), Math.Max(prev.X, last.X)));
            }
        }
        
        // With fewer than two such paths there is nothing to merge.
        if (finalsH.Count < 2)
        {
            logBuilder.AppendLine($"\nPass 3 (final horizontal): {finalsH.Count} paths (skipped)");
            return;
        }
        
        // Clusters are formed over Y sorted ascending. currentY is the first Y of the cluster, not
        // the latest one, so a cluster spans at most 150. Example: 100, 200, 260 and 400 form
        // [100, 200] and [260, 400]. Clusters of one are dropped.
        double maxGap = 150.0;
        var sorted = finalsH.OrderBy(f => f.y).ToList();
        var groups = new List<List<(int pathKey, double y, double minX, double maxX)>>();
        var current = new List<(int pathKey, double y, double minX, double maxX)>();
        double currentY = 0;
        
        foreach (var item in sorted)
        {
            if (current.Count == 0) { current.Add(item); currentY = item.y; }
            else if (item.y - currentY <= maxGap) { current.Add(item); }
            else
            {
                // A copy is stored because current is cleared and reused on the next line.
                if (current.Count >= 2) groups.Add(new List<(int, double, double, double)>(current));
                current.Clear(); current.Add(item); currentY = item.y;
            }
        }
        // The final cluster is not cleared afterwards, so it is added without copying.
        if (current.Count >= 2) groups.Add(current);
        
        logBuilder.AppendLine($"\nPass 3 (final horizontal): {finalsH.Count} paths, {groups.Count} groups to consolidate");
        
        foreach (var group in groups)
        {
            // yCount holds the number of paths per final Y, rounded to 0.1 inch; later moves
            // update it.
            var yCount = new Dictionary<double, int>();
            foreach (var item in group)
            {
                double rounded = Math.Round(item.y, 1);
                if (!yCount.ContainsKey(rounded)) yCount[rounded] = 0;
                yCount[rounded]++;
            }
            
            foreach (var item in group)
            {
                int pathKey = item.pathKey;
                var path = paths[pathKey];
                double itemRounded = Math.Round(item.y, 1);
                
                // Candidate Ys with a positive count are tried from nearest to farthest, with
                // larger counts first on ties. The nearest other corridor wins, not the most
                // popular one. ToList takes a snapshot, so updates made during this loop do not
                // change the order.
                foreach (var targetY in yCount.Where(kv => kv.Value > 0).OrderBy(kv => Math.Abs(kv.Key - itemRounded)).ThenByDescending(kv => kv.Value).ToList())
                {
                    // The path's own Y (within 1 inch) is skipped, so only other corridors are
                    // tried as targets.
                    if (Math.Abs(itemRounded - targetY.Key) < 1.0) continue;
                    
                    var last = path[path.Count - 1];
                    var prev = path[path.Count - 2];
                    // Both the final and the penultimate points shift vertically to the target Y
                    // and keep their X values, so the final segment keeps its horizontal extent.
                    var connection = new Point2d(prev.X, targetY.Key);
                    var destination = new Point2d(last.X, targetY.Key);
                    
                    bool safe = true;
                    // The leg from the third-to-last point exists only for paths of three or more
                    // points. This pass does no detour check.
                    if (path.Count >= 3)
                    {
                        var pp = path[path.Count - 3];
                        if (!HasClearPathForConsolidation(pp, connection)) safe = false;
                    }
                    if (safe && !HasClearPathForConsolidation(connection, destination)) safe = false;
                    
                    if (safe)
                    {
                        // Edits the path list in place rather than replacing it.
                        path[path.Count - 2] = connection;
                        path[path.Count - 1] = destination;
                        // Updating the counts lets later paths in the group see this move. A Y
                        // whose count drops to zero is no longer offered as a target.
                        yCount[itemRounded]--;
                        if (!yCount.ContainsKey(targetY.Key)) yCount[targetY.Key] = 0;
                        yCount[targetY.Key]++;
                        break;
                    }
                }
            }
            
            // Only Ys that still hold at least one path are logged, most used first.
            var final = yCount.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value).ToList();
            if (final.Count > 0)
            {
                string desc = string.Join(", ", final.Select(kv => $"Y={kv.Key:F0}({kv.Value})"));
                logBuilder.AppendLine($"    Horizontal group: {group.Count} paths -> {final.Count} corridors: {desc}");
            }
        }
    }

    /// <summary>
    /// SAFE version of second segment consolidation.
    /// Identifies the path's second point and Check if moving IT is safe.
    /// </summary>
    private void ConsolidateSecondSegmentSafe(Dictionary<int, List<Point2d>> paths, StringBuilder logBuilder)
    {
        // Identify vertical segment 2 paths only
        var segment2South = new List<int>();
        var segment2North = new List<int>();
        
        // Classifies each path by its second segment, path[1] to path[2], when that segment is
        // mostly vertical and longer than 100. Example: p1=(50,500), p2=(55,200) gives dy -300, so
        // the path goes to South.
        foreach (var kvp in paths)
        {
            if (kvp.Value.Count < 3) continue;
            var p1 = kvp.Value[1];
            var p2 = kvp.Value[2];
            
            double dx = p2.X - p1.X;
            double dy = p2.Y - p1.Y;
            
            if (Math.Abs(dy) > Math.Abs(dx) && Math.Abs(dy) > 100.0)
            {
                if (dy < 0) segment2South.Add(kvp.Key);
                else segment2North.Add(kvp.Key);
            }
        }
        
        logBuilder.AppendLine($"\nPass 2 (segment 1 vertical): N={segment2North.Count} S={segment2South.Count}");
        
        // Each direction needs at least two paths to consolidate.
        if (segment2South.Count >= 2)
            ConsolidateVerticalSegments(paths, segment2South, logBuilder, "South");
        if (segment2North.Count >= 2)
            ConsolidateVerticalSegments(paths, segment2North, logBuilder, "North");
    }

    /// <summary>
    /// Groups paths by X of second point and moves into corridors.
    /// </summary>
    private void ConsolidateVerticalSegments(
        Dictionary<int, List<Point2d>> paths,
        List<int> pathKeys,
        StringBuilder logBuilder,
        string direction)
    {
        // Group by X coordinate
        var groups = new Dictionary<double, List<int>>();
        // Paths are clustered by the X of path[1] in ascending order, and a cluster starts again
        // once X exceeds the cluster's first X by more than 500. Each cluster is keyed by its
        // average X, rounded.
        double maxGap = 500.0;
        var sortedKeys = pathKeys.OrderBy(k => paths[k][1].X).ToList();
        
        var current = new List<int>();
        double currentX = 0;
        
        foreach (var key in sortedKeys)
        {
            double x = paths[key][1].X;
            if (current.Count == 0) { current.Add(key); currentX = x; }
            else if (x - currentX <= maxGap) { current.Add(key); }
            else
            {
                // current is never empty when this branch runs, so the guard always holds.
                if (current.Count > 0) { groups[Math.Round(current.Average(k => paths[k][1].X))] = new List<int>(current); }
                current.Clear(); current.Add(key); currentX = x;
            }
        }
        if (current.Count > 0) { groups[Math.Round(current.Average(k => paths[k][1].X))] = new List<int>(current); }
        
        foreach (var kvp in groups)
        {
            // Clusters of one path are left alone.
            if (kvp.Value.Count < 2) continue;
            
            var dirGroups = SplitByDirection(paths, kvp.Value);
            foreach (var dirKeys in dirGroups)
            {
                if (dirKeys.Count < 2) continue;
                
                // xCount holds the number of paths per path[1].X, rounded to 0.1 inch.
                var xCount = new Dictionary<double, int>();
                foreach (var key in dirKeys)
                {
                    var p = paths[key][1];
                    double rounded = Math.Round(p.X, 1);
                    if (!xCount.ContainsKey(rounded)) xCount[rounded] = 0;
                    xCount[rounded]++;
                }
                
                // Preferred Xs are ordered once, by path count descending, and are not re-sorted
                // after later moves.
                var preferredXs = xCount.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).ToList();
                int unmoved = 0;
                
                int moved = 0;
                foreach (var key in dirKeys)
                {
                    var path = paths[key];
                    var p1 = path[1];
                    double pathRounded = Math.Round(p1.X, 1);
                    bool alreadyPref = false;
                    // Preferred Xs are tried in order. Reaching one within 1 inch of the path's
                    // own X counts the path as already placed, but only if no earlier preference
                    // succeeded.
                    foreach (double pref in preferredXs)
                    {
                        if (Math.Abs(pathRounded - pref) < 1.0) { moved++; alreadyPref = true; break; }
                        
                        var start = path[0];
                        var p2 = path[1];
                        var end = path[path.Count - 1];
                        // The test point keeps path[1]'s Y. The new path is rebuilt from start,
                        // the test point and the end, dropping every other original point.
                        var testPoint = new Point2d(pref, p2.Y);
                        
                        if (HasClearPathForConsolidation(start, testPoint))
                        {
                            var newPath = new List<Point2d> { start, testPoint };
                            bool safe = true;
                            
                            // When the test point lines up with the end in X or in Y, one straight
                            // leg is enough. Otherwise an L is tried, turning first at
                            // (testPoint.X, end.Y) and then at (end.X, testPoint.Y).
                            if (Math.Abs(testPoint.X - end.X) < 1.0)
                            {
                                if (HasClearPathForConsolidation(testPoint, end))
                                    newPath.Add(end);
                                else safe = false;
                            }
                            else if (Math.Abs(testPoint.Y - end.Y) < 1.0)
                            {
                                if (HasClearPathForConsolidation(testPoint, end))
                                    newPath.Add(end);
                                else safe = false;
                            }
                            else
                            {
                                // L-shape to connect to end
                                var corner = new Point2d(testPoint.X, end.Y);
                                var corner2 = new Point2d(end.X, testPoint.Y);
                                if (HasClearPathForConsolidation(testPoint, corner) && 
                                    HasClearPathForConsolidation(corner, end))
                                { newPath.Add(corner); newPath.Add(end); }
                                else if (HasClearPathForConsolidation(testPoint, corner2) && 
                                         HasClearPathForConsolidation(corner2, end))
                                { newPath.Add(corner2); newPath.Add(end); }
                                else safe = false;
                            }
                            
                            // A clear route is still rejected if IsAcceptableDetour refuses it
                            // against the original path.
                            if (safe && !IsAcceptableDetour(path, newPath)) { safe = false; }
                            
                            if (safe)
                            {
                                paths[key] = newPath;
                                moved++;
                                alreadyPref = true;
                                // Moves one count from the old X to the chosen X, for the summary
                                // log.
                                xCount[pathRounded]--;
                                if (!xCount.ContainsKey(pref)) xCount[pref] = 0;
                                xCount[pref]++;
                                break;
                            }
                        }
                    }
                    // A path counts as unmoved when it neither matched a preferred X nor could be
                    // moved to one.
                    if (!alreadyPref) unmoved++;
                }
                
                if (unmoved > 0) logBuilder.AppendLine($"      ({unmoved} paths could not be moved to shared corridors)");
                
                var final = xCount.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value).ToList();
                if (final.Count > 0)
                {
                    string desc = string.Join(", ", final.Select(kv => $"X={kv.Key:F0}({kv.Value})"));
                    logBuilder.AppendLine($"    {direction} group: {dirKeys.Count} paths -> {final.Count} corridors: {desc}");
                }
            }
        }
    }

    /// <summary>
    /// SAFE version of first segment consolidation.
    /// Moves the path's TARGET point (path[1]) toward the preferred corridor.
    /// </summary>
    private void ConsolidateFirstSegmentSafe(
        Dictionary<int, List<Point2d>> paths,
        List<int> pathKeys,
        bool isHorizontal,
        StringBuilder logBuilder)
    {
        // Needs at least two keys, since the preferred corridor comes from one of them.
        if (pathKeys.Count < 2) return;
        
        // Use the first path's start coordinate as the preferred corridor
        var firstPath = paths[pathKeys[0]];
        // The preferred coordinate is the Y (horizontal) or X of the start point of the first
        // listed key, so the order of pathKeys decides the target.
        double preferredCoord = isHorizontal ? firstPath[0].Y : firstPath[0].X;
        
        // Move each path's second point onto the preferred corridor where possible
        int matchCount = 0;
        foreach (int key in pathKeys)
        {
            var path = paths[key];
            if (path.Count < 2) continue;
            var p1 = path[1];
            // Within 1 inch counts as already on the corridor. Example: isHorizontal with
            // preferredCoord 100 and p1=(300,108) gives newTarget (300,100).
            if (Math.Abs((isHorizontal ? p1.Y : p1.X) - preferredCoord) < 1.0)
                matchCount++;
            else
            {
                // Try moving path[1] onto the preferred corridor
                Point2d newTarget = isHorizontal
                    ? new Point2d(p1.X, preferredCoord)
                    : new Point2d(preferredCoord, p1.Y);
                
                // Check both legs
                var start = path[0];
                // Both legs into and out of the new point must be clear; the outgoing leg is
                // checked only when path[2] exists.
                if (HasClearPathForConsolidation(start, newTarget))
                {
                    // Check the leg from newTarget to path[2]
                    bool safe = true;
                    if (path.Count > 2)
                        safe = HasClearPathForConsolidation(newTarget, path[2]);
                    
                    if (safe)
                    {
                        // Create the proposed L-path
                        var originalP1 = path[1];
                        // The path is edited before the detour test. proposed is a copy with the
                        // original point restored, so the call compares the original path against
                        // the edited one.
                        path[1] = newTarget;
                        
                        // Test the deviation constraint with a temp copy
                        var proposed = new List<Point2d>(path);
                        proposed[1] = originalP1; // Original path
                        if (!IsAcceptableDetour(proposed, path))
                        {
                            // On rejection the original point is put back, so the path is left
                            // unchanged.
                            path[1] = originalP1; // Reject — too much detour
                        }
                        else
                        {
                            matchCount++;
                        }
                    }
                }
            }
        }
        
        // The log reports how many of the keys now share the preferred coordinate, counting both
        // earlier matches and successful moves.
        logBuilder.AppendLine($"    Consolidated {matchCount}/{pathKeys.Count} to {(isHorizontal ? "Y" : "X")}={preferredCoord:F0}");
    }
}
}
