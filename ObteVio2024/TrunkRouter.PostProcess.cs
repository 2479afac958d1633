using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    public partial class TrunkRouter
    {
        #region Pass 4-6: Final vertical consolidation and shared vertical extension

        /// <summary>
        /// Only paths whose corridor Y, rounded to the nearest unit, matches at least one other
        /// path are touched, and a group needs at least one entry with IsLShaped set; paths in
        /// other groups keep their points.
        /// </summary>
        private void ConsolidateFinalVerticals(Dictionary<int, List<Point2d>> paths, StringBuilder logBuilder)
        {
            // Group paths by their corridor Y (now after consolidation)
            // Use tuples: PathIdx, CorridorY, VertX, IsLShaped, Endpoint
            var pathInfo = new List<(int PathIdx, double CorridorY, double VertX, bool IsLShaped, Point2d Endpoint)>();

            foreach (var kvp in paths)
            {
                var path = kvp.Value;
                // Fewer than three points cannot give both a last segment and the one before it,
                // which the checks below read.
                if (path.Count < 3) continue; // Need hub->corridor->endpoint minimum

                var endpoint = path[path.Count - 1];
                var prevPt = path[path.Count - 2];

                // The dominant axis of the last segment decides the shape; segments shorter than
                // 50 units on that axis are not classified and the path is skipped.
                double dxFinal = Math.Abs(endpoint.X - prevPt.X);
                double dyFinal = Math.Abs(endpoint.Y - prevPt.Y);

                // L-shaped path (corridor horizontal, then final vertical)
                if (dxFinal > dyFinal && dxFinal > 50)
                {
                    // Rounding lets endpoints that differ only by a fraction of a unit share a
                    // group key; for example 1200.4 and 1199.6 both become 1200.
                    double corridorY = Math.Round(endpoint.Y, 0);
                    // The flag is stored as false here, so ConsolidateVerticalsToX counts this
                    // path without moving it.
                    pathInfo.Add((kvp.Key, corridorY, endpoint.X, false, endpoint));
                }
                // Z-shaped path (corridor horizontal shared segment + 2 verticals at ends)
                // Check if path ends with vertical AND has another vertical
                else if (dyFinal > dxFinal && dyFinal > 50 && path.Count >= 4)
                {
                    // Look for the vertical segment at the end of the shared corridor
                    var prevPrevPt = path[path.Count - 3];
                    // The segment before the last vertical must be mostly horizontal and longer
                    // than 50 units before the path is treated as ending on a corridor.
                    double dxPrev = Math.Abs(prevPt.X - prevPrevPt.X);
                    double dyPrev = Math.Abs(prevPt.Y - prevPrevPt.Y);

                    if (dxPrev > dyPrev && dxPrev > 50)
                    {
                        // This is a Z-shaped path - prevPt.Y is the corridor Y
                        double corridorY = Math.Round(prevPt.Y, 0);
                        // The X where the corridor meets the final vertical is recorded, not the
                        // endpoint X, since that junction is what gets aligned.
                        pathInfo.Add((kvp.Key, corridorY, prevPt.X, true, endpoint));
                    }
                }
            }

            // Group by corridor Y
            var verticalGroups = pathInfo
                .GroupBy(p => p.CorridorY)
                .Where(g => g.Count() >= 2 && g.Any(p => p.IsLShaped)) // Only groups with multiple paths, at least one L-shaped
                .ToDictionary(g => g.Key, g => g.ToList());

            logBuilder.AppendLine($"\nPass 4 (final vertical consolidation): {verticalGroups.Count} corridors, {pathInfo.Count} paths detected");
            foreach (var info in pathInfo)
            {
                logBuilder.AppendLine($"  Path {info.PathIdx}: Y={info.CorridorY}, endX={info.VertX:F1}, hasVert={info.IsLShaped}");
            }

            foreach (var kvp in verticalGroups)
            {
                double corridorY = kvp.Key;
                var pathsOnCorridor = kvp.Value;

                // For groups with 4+ paths, cluster by X position first
                // This handles cases where different parts of the corridor have different target verticals
                if (pathsOnCorridor.Count > 3)
                {
                    // Compute centroid X and split into two clusters
                    double totalX = 0;
                    for (int i = 0; i < pathsOnCorridor.Count; i++)
                    {
                        totalX += pathsOnCorridor[i].VertX;
                    }
                    // Four or more paths are split at the mean X, so each side can use its own
                    // target vertical. For X values 100, 200, 900 and 1000, the mean is 550,
                    // giving two per side.
                    double centroidX = totalX / pathsOnCorridor.Count;

                    // Split by comparing each path's X to the centroid
                    var eastPaths = new List<(int PathIdx, double CorridorY, double VertX, bool IsLShaped, Point2d Endpoint)>(pathsOnCorridor.Count);
                    var westPaths = new List<(int PathIdx, double CorridorY, double VertX, bool IsLShaped, Point2d Endpoint)>(pathsOnCorridor.Count);
                    for (int i = 0; i < pathsOnCorridor.Count; i++)
                    {
                        // A path exactly at the mean goes east, so the two lists never share a
                        // path.
                        if (pathsOnCorridor[i].VertX >= centroidX)
                        {
                            eastPaths.Add(pathsOnCorridor[i]);
                        }
                        else
                        {
                            westPaths.Add(pathsOnCorridor[i]);
                        }
                    }

                    // Consolidate east cluster (use highest X within cluster)
                    if (eastPaths.Count >= 2)
                    {
                        var eastLShaped = eastPaths.Where(p => p.IsLShaped).ToList();
                        if (eastLShaped.Any())
                        {
                            // East takes the largest flagged X and west the smallest, which keeps
                            // each shared vertical at the outer edge of its cluster.
                            double eastTargetX = eastLShaped.OrderByDescending(p => p.VertX).First().VertX;
                            ConsolidateVerticalsToX(paths, eastPaths, corridorY, eastTargetX, logBuilder, "East");
                        }
                    }

                    // Consolidate west cluster (use lowest X within cluster)
                    if (westPaths.Count >= 2)
                    {
                        var westLShaped = westPaths.Where(p => p.IsLShaped).ToList();
                        if (westLShaped.Any())
                        {
                            double westTargetX = westLShaped.OrderBy(p => p.VertX).First().VertX;
                            ConsolidateVerticalsToX(paths, westPaths, corridorY, westTargetX, logBuilder, "West");
                        }
                    }
                }
                else
                {
                    // For groups with 2-3 paths, consolidate to single X
                    // Use the X of the first path with a final vertical
                    if (pathsOnCorridor.Any(p => p.IsLShaped))
                    {
                        // With two or three paths the first flagged entry in dictionary order sets
                        // the target, so the result depends on the order paths were added.
                        double targetX = pathsOnCorridor.First(p => p.IsLShaped).VertX;

                        logBuilder.AppendLine($"    Corridor Y={corridorY}: consolidating {pathsOnCorridor.Count} paths to X={targetX:F1}");
                        ConsolidateVerticalsToX(paths, pathsOnCorridor, corridorY, targetX, logBuilder, "Direct");
                    }
                }
            }
        }

        private void ConsolidateVerticalsToX(
            Dictionary<int, List<Point2d>> paths,
            List<(int PathIdx, double CorridorY, double VertX, bool IsLShaped, Point2d Endpoint)> pathsOnCorridor,
            double corridorY,
            double targetX,
            StringBuilder logBuilder,
            string direction)
        {
            // Count how many paths were actually modified
            int modifiedCount = 0;

            // Adjust each path to the target corridor X
            foreach (var pathData in pathsOnCorridor)
            {
                // Entries without the flag and those within 10 units of the target count as done
                // without changing their points, so the logged count can exceed the number of
                // paths rewritten.
                if (!pathData.IsLShaped) { modifiedCount++; continue; } // Already vertical is counted
                if (Math.Abs(pathData.VertX - targetX) < 10) { modifiedCount++; continue; } // Already close to target

                var path = paths[pathData.PathIdx];
                var endpoint = pathData.Endpoint;

                // Target corridor point (shared horizontal segment)
                var targetCorridorPt = new Point2d(targetX, corridorY);

                // Current endpoint remains at its X, but we adjust the final vertical to target X
                // Old structure: ...,corridor(oldX,Y),final(oldX',Y') where Y' > Y (vertical up)
                // New structure: ...,corridor(targetX,Y),final(targetX,Y') - direct vertical at shared X

                var newVertBottom = new Point2d(targetX, endpoint.Y);

                // Find where the horizontal corridor segment starts (first point at Y)
                int horzStartIdx = path.Count - 3;
                // This guard can only fire when fewer than three points remain; the classification
                // above already required at least three.
                if (horzStartIdx < 0) continue;
                // The third point from the end is kept as the start of the horizontal run;
                // everything after it is replaced.
                var horzStart = path[horzStartIdx];

                // Validate clearance for the complete new path
                // New path: four points (horzStart -> targetCorridorPt -> newVertBottom -> endpoint)
                bool horzOk = HasClearPathForConsolidation(horzStart, targetCorridorPt);
                // All three new segments must be clear; if any one is blocked the path is left
                // exactly as it was.
                bool newVertOk = HasClearPathForConsolidation(targetCorridorPt, newVertBottom);
                bool finalOk = HasClearPathForConsolidation(newVertBottom, endpoint);

                if (!horzOk || !newVertOk || !finalOk) // Cannot modify - would go through obstacle
                {
                    logBuilder.AppendLine($"    Path {pathData.PathIdx} FAILED: horz={horzOk}, vert={newVertOk}, final={finalOk}");
                    logBuilder.AppendLine($"      horzStart=({horzStart.X:F1},{horzStart.Y:F1}), newVertTop=({targetCorridorPt.X:F1},{targetCorridorPt.Y:F1})");
                    logBuilder.AppendLine($"      newVertBottom=({newVertBottom.X:F1},{newVertBottom.Y:F1}), endpoint=({endpoint.X:F1},{endpoint.Y:F1})");
                    continue;
                }

                // Create consolidated path by clearing and rebuilding
                var consolidatedPath = new List<Point2d>();
                // Points up to and including horzStartIdx are copied unchanged so the shared
                // upstream part of the path is kept.
                for (int i = 0; i <= horzStartIdx; i++)
                {
                    consolidatedPath.Add(path[i]);
                }

                // Add the new points after horzStart: targetCorridorPt -> newVertBottom -> endpoint
                consolidatedPath.Add(targetCorridorPt);  // Target corridor with correct X
                consolidatedPath.Add(newVertBottom);     // New bottom with correct X
                consolidatedPath.Add(endpoint);         // Original endpoint

                // Validate the consolidated path doesn't overlap/detour significantly
                if (!IsAcceptableDetour(path, consolidatedPath))
                {
                    // Dividing by 12 turns the length into feet for the log only; the
                    // accept/reject decision comes from IsAcceptableDetour.
                    double newDetourRatio = ComputePathLength(consolidatedPath) / 12.0;
                    logBuilder.AppendLine($"    Path {pathData.PathIdx} REJECTED: detour too large ({newDetourRatio:F0}ft vs {ComputePathLength(path)/12.0:F0}ft)");
                    continue;
                }

                // Replace path
                paths[pathData.PathIdx] = consolidatedPath;
                modifiedCount++;
            }

            // The summary line is written only when more than one path ended up at the target X,
            // since a single path is not shared.
            if (modifiedCount > 1)
            {
                logBuilder.AppendLine($"    Corridor Y={corridorY:F0} ({direction}): {modifiedCount}/{pathsOnCorridor.Count} verticals at X={targetX:F0}");
            }
        }
        #endregion

        #region Pass 5-6: Extend shared verticals and clean up

        /// <summary>
        /// Runs after vertical consolidation, because it looks for X positions that several paths
        /// now share.
        /// </summary>
        private void ExtendSharedVerticals(Dictionary<int, List<Point2d>> paths, StringBuilder logBuilder)
        {
            // After consolidating verticals, paths at the same X but different original Y ranges
            // may now use the same vertical corridor. We extend shorter paths to use existing
            // verticals when they're close enough.

            // Group paths by their vertical X position
            var verticalByX = new Dictionary<double, List<(int PathIdx, double MaxY, double MinY)>>();

            foreach (var kvp in paths)
            {
                var path = kvp.Value;
                // Every segment longer than 100 units that is mostly vertical is recorded, so one
                // path can appear more than once under the same or different X keys.
                for (int i = 0; i < path.Count - 1; i++)
                {
                    var p1 = path[i];
                    var p2 = path[i + 1];

                    double dx = Math.Abs(p2.X - p1.X);
                    double dy = Math.Abs(p2.Y - p1.Y);

                    // Find vertical segments
                    if (dy > dx && dy > 100) // Significant vertical segment
                    {
                        // X is rounded to whole units so near-equal verticals fall under one key.
                        double xKey = Math.Round(p1.X, 0);
                        double maxY = Math.Max(p1.Y, p2.Y);
                        double minY = Math.Min(p1.Y, p2.Y);

                        if (!verticalByX.ContainsKey(xKey))
                            verticalByX[xKey] = new List<(int, double, double)>();

                        verticalByX[xKey].Add((kvp.Key, maxY, minY));
                    }
                }
            }

            // Find shared verticals (multiple paths using same X)
            var sharedVerticals = verticalByX
                .Where(kv => kv.Value.Count >= 2)
                .ToDictionary(kv => kv.Key, kv => kv.Value);

            logBuilder.AppendLine($"\nPass 5 (extend shared verticals): {sharedVerticals.Count} shared corridors");

            int extendedCount = 0;
            foreach (var kvp in sharedVerticals)
            {
                double sharedX = kvp.Key;
                var pathsOnX = kvp.Value;

                // Find all corridor Ys for paths on this shared X
                var corridorYs = new List<double>();
                foreach (var pd in pathsOnX)
                {
                    var path = paths[pd.PathIdx];
                    for (int i = 0; i < path.Count - 1; i++)
                    {
                        var p1 = path[i];
                        var p2 = path[i + 1];

                        // Uses a 50-unit tolerance around the shared X, looser than the rounding
                        // used for the key.
                        if (Math.Abs(p1.X - sharedX) < 50) // Vertical near our shared X
                        {
                            double dx = Math.Abs(p2.X - p1.X);
                            double dy = Math.Abs(p2.Y - p1.Y);

                            if (dx > dy && dx > 50) // Corridor segment (horizontal)
                            {
                                // Only the first horizontal segment found next to the shared X is
                                // taken for each path, and duplicate Ys are removed below.
                                corridorYs.Add(p1.Y);
                                break;
                            }
                        }
                    }
                }

                // Sort unique corridor Ys
                corridorYs = corridorYs.Distinct().OrderByDescending(y => y).ToList();

                // For each path on this shared X, check if it needs extension
                // Find the lowest point that needs to be extended to (shortest tree - most negative Y)
                double lowestY = pathsOnX.Min(p => p.MinY);
                // The path reaching furthest down on this X is the reference that others are
                // extended toward.
                var shortestPath = pathsOnX.First(p => Math.Abs(p.MinY - lowestY) < 1.0);
                // A key that is missing gives a bearing of 0, which is then compared as a real
                // bearing.
                var shortestPath_dummy = paths.ContainsKey(shortestPath.PathIdx) ? GetBearingFromHub(paths[shortestPath.PathIdx]) : 0;

                foreach (var pd in pathsOnX)
                {
                    // Paths whose lowest point is within 100 units of the reference are treated as
                    // already reaching it.
                    if (Math.Abs(pd.MinY - lowestY) < 100) continue; // Already at or past the shortest path

                    var path = paths[pd.PathIdx];
                    var endpoint = path[path.Count - 1];

                    // Check if this path's bearing is in the same cone as shortest path
                    double bearing = GetBearingFromHub(path);
                    // Only paths whose hub bearing lies within a quarter turn of the reference are
                    // extended, so branches heading off in other directions are left alone.
                    bool sameDirection = AreSameDirection(bearing, shortestPath_dummy, Math.PI / 2);

                    if (!sameDirection) continue; // Different direction - skip

                    // Check if this path is on the shared corridor already
                    // Path should have corridor segment at sharedX followed by perpendicular segment
                    bool hasSharedVertical = false;
                    int junctionIdx = -1; // Index in path where junction occurs (corridor segment point)
                    double junctionY = 0;
                    // The pattern sought is vertical at the shared X, then horizontal, then
                    // vertical; the first match along the path is used.
                    for (int i = 0; i < path.Count - 2; i++)
                    {
                        var p1 = path[i];
                        var p2 = path[i + 1];
                        var p3 = path[i + 2];

                        // If this segment is at sharedX and next segment is perpendicular, it's a corridor segment
                        if (Math.Abs(p1.X - sharedX) < 50 && Math.Abs(p2.X - sharedX) < 50)
                        {
                            // This is a vertical segment at sharedX - check if next segment is perpendicular
                            double dx = Math.Abs(p3.X - p2.X);
                            double dy = Math.Abs(p3.Y - p2.Y);

                            if (dx > dy && dx > 50) // Next segment is horizontal
                            {
                                // This is a corridor segment - junction occurs at this point
                                junctionY = p2.Y;
                                if (i + 3 < path.Count) // Check if there's a vertical after the horizontal
                                {
                                    var p4 = path[i + 3];
                                    double dxFinal = Math.Abs(p4.X - p3.X);
                                    double dyFinal = Math.Abs(p4.Y - p3.Y);

                                    if (dyFinal > dxFinal && dyFinal > 50) // Final segment is vertical
                                    {
                                        hasSharedVertical = true;
                                        // junctionIdx points at the point where the vertical meets
                                        // the horizontal; the point before it is the top of the
                                        // existing vertical.
                                        junctionIdx = i + 1; // The corridor segment point
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (!hasSharedVertical || junctionIdx < 0) continue;

                    // Find an intermediate corridor Y between junction and endpoint
                    // Strategy: take the first corridor Y below the junction Y that is not below the endpoint Y
                    double newCorridorY = endpoint.Y; // Default: direct to endpoint
                    bool foundClearPath = false;

                    foreach (var corridorY in corridorYs)
                    {
                        // corridorYs is sorted from highest to lowest, so the first match is the
                        // highest corridor more than 50 units below the junction and no more than
                        // 50 units below the endpoint. For a junction at 800 and an endpoint at
                        // 200, corridors at 900, 500 and 300 give 500.
                        if (corridorY < junctionY - 50 && corridorY >= endpoint.Y - 50)
                        {
                            newCorridorY = corridorY;
                            foundClearPath = true;
                            break;
                        }
                    }

                    // Build extended path
                    var junctionPt = new Point2d(sharedX, newCorridorY);
                    // The vertical from this point down to the new junction is checked before
                    // anything is built, so a blocked extension costs no further work.
                    var existingCorridorPt = path[junctionIdx - 1];

                    // Validate joining paths have clear passage before commiting
                    bool joinOk = HasClearPathForConsolidation(existingCorridorPt, junctionPt);
                    if (!joinOk) // Extension along the shared vertical is blocked
                    {
                        logBuilder.AppendLine($"    Path {pd.PathIdx} extend FAILED: vert={joinOk}");
                        continue;
                    }

                    var newPath = new List<Point2d>();
                    // Points before junctionIdx are kept; the old junction and everything after it
                    // is replaced by the new route.
                    for (int i = 0; i < junctionIdx; i++)
                    {
                        newPath.Add(path[i]);
                    }
                    newPath.Add(junctionPt);

                    if (foundClearPath)
                    {
                        // Join at the intermediate corridor, then run horizontally and vertically to the endpoint
                        var finalJoinPt = new Point2d(endpoint.X, newCorridorY);
                        var finalEndpoint = endpoint;

                        // In the log these flags appear under swapped names: vertOk checks the
                        // horizontal run and finalOk the drop to the endpoint.
                        bool vertOk = HasClearPathForConsolidation(junctionPt, finalJoinPt);
                        bool finalOk = HasClearPathForConsolidation(finalJoinPt, finalEndpoint);

                        if (!vertOk || !finalOk)
                        {
                            logBuilder.AppendLine($"    Path {pd.PathIdx} junction extend FAILED: horz={vertOk}, vert={finalOk}");
                            continue;
                        }

                        newPath.Add(finalJoinPt); // Horizontal along the corridor
                        newPath.Add(finalEndpoint); // Connect final endpoint

                        logBuilder.AppendLine($"    Path {pd.PathIdx}: extended to junction Y={newCorridorY:F0}, then H to X={endpoint.X:F0}, V to Y={endpoint.Y:F0}");
                    }
                    else
                    {
                        // No clear intermediate corridor - direct to endpoint
                        bool horzOk = HasClearPathForConsolidation(junctionPt, endpoint);

                        if (!horzOk)
                        {
                            logBuilder.AppendLine($"    Path {pd.PathIdx} extend FAILED: horz={horzOk}");
                            continue;
                        }

                        newPath.Add(endpoint); // Direct corridor extension

                        logBuilder.AppendLine($"    Path {pd.PathIdx}: extended corridor X={sharedX:F0} from Y={pd.MinY:F0} to Y={endpoint.Y:F0}");
                    }

                    // Check if detour is acceptable (not too much path inflation)
                    if (!IsAcceptableDetour(path, newPath))
                    {
                        double newDetourRatioDummy = ComputePathLength(newPath) / 12.0;
                        logBuilder.AppendLine($"    Path {pd.PathIdx} REJECTED: detour too large ({newDetourRatioDummy:F0}ft vs {ComputePathLength(path)/12.0:F0}ft)");
                        continue;
                    }

                    // Replacing entries in paths while looping over sharedVerticals is allowed,
                    // because only the dictionary values change, not its keys; later checks on the
                    // same X then see the rewritten path.
                    paths[pd.PathIdx] = newPath;
                    extendedCount++;
                }
            }

            logBuilder.AppendLine($"    Total paths extended: {extendedCount}");
        }
        #endregion
    }
}
