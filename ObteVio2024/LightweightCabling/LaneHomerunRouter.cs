using System;
using System.Collections.Generic;
using System.Linq;
using CbPos = ObteVio.CombinerPlacement.XY;

namespace ObteVio.LightweightCabling
{
    /// <summary>
    /// Routes the lane-graph homerun geometry for a final combiner assignment. Replays
    /// <see cref="LightweightCablingEngine.DeriveRows"/>, groups the legs per combiner (the
    /// combiner's row is the row holding most of its strings, lowest row index on ties), and
    /// builds the paths with <see cref="LightweightCablingEngine.BuildHomerunPaths"/>.
    /// Any replay failure leaves the direct leg-start → combiner segments in place; a leg
    /// whose combiner index is out of range gets an empty path.
    /// </summary>
    internal static class LaneHomerunRouter
    {
        /// <summary>
        /// Returns exactly one path per leg, at the same index as the leg.
        /// </summary>
        internal static List<CbPos[]> Route(
            IReadOnlyList<CbPos> legStarts,
            IReadOnlyList<int> legCombiner,
            IReadOnlyList<CbPos> combinerLocations,
            double xTol,
            double yGap)
        {
            if (legStarts == null || legCombiner == null || combinerLocations == null
                || legStarts.Count != legCombiner.Count)
                throw new ArgumentException(
                    "Leg starts, combiner indices and locations must be supplied with matching leg counts.");

            // Fallback paths are filled in before the replay, so an exception there still leaves
            // every leg with its direct segment.
            var routed = new List<CbPos[]>(legStarts.Count);
            for (int i = 0; i < legStarts.Count; i++)
            {
                int ci = legCombiner[i];
                routed.Add(ci >= 0 && ci < combinerLocations.Count
                    ? new[] { legStarts[i], combinerLocations[ci] }
                    : Array.Empty<CbPos>());
            }
            if (legStarts.Count == 0)
                return routed;

            try
            {
                var strings = legStarts.ToList();
                // stringRow maps each leg index to the index of its row in rows.
                var rows = LightweightCablingEngine.DeriveRows(strings, xTol, yGap, out var stringRow);

                var placed = new List<PlacedCombinerLite>();
                // Legs with an out-of-range combiner are excluded here, so they keep their empty
                // path. The group key is the combiner index.
                foreach (var member in Enumerable.Range(0, strings.Count)
                    .Where(i => legCombiner[i] >= 0 && legCombiner[i] < combinerLocations.Count)
                    .GroupBy(i => legCombiner[i]))
                {
                    // Range yields ascending indices and GroupBy keeps source order within a
                    // group, so ids is ascending.
                    var ids            = member.ToList();                // ascending string order
                    var occ            = ids.GroupBy(i => stringRow[i]).ToList();
                    // Majority row wins. For example, 3 strings in row 2 and 3 in row 1 pick row
                    // 1, the lower index on the tie.
                    int row            = occ
                        .OrderByDescending(g => g.Count())
                        .ThenBy(g => g.Key)
                        .First().Key;
                    double xR          = rows[row].X;
                    var   loc          = combinerLocations[member.Key];

                    // Side is +1 when the combiner sits at or to the right of the row's X,
                    // otherwise -1.
                    placed.Add(new PlacedCombinerLite
                    {
                        Number      = member.Key,
                        Location    = loc,
                        StringIds   = ids,
                        N           = ids.Count,
                        RowId       = row,
                        XRow        = xR,
                        Side        = loc.X >= xR ? 1 : -1,
                        PureSingleRow = occ.Count == 1,
                    });
                }

                var homeruns = LightweightCablingEngine.BuildHomerunPaths(
                    placed, strings, rows, stringRow);
                foreach (var hp in homeruns)
                {
                    // Paths for unknown legs, or with fewer than two points, are ignored, so the
                    // direct fallback stays.
                    if (hp.StringId < 0 || hp.StringId >= routed.Count)
                        continue;
                    if (hp.Points == null || hp.Points.Length < 2)
                        continue;
                    routed[hp.StringId] = hp.Points;
                }
            }
            catch (Exception)
            {
                // Preview geometry only — never fail assignment on this mirror.
            }

            return routed;
        }

        /// <summary>
        /// A null path or one with a single point has length 0.
        /// </summary>
        internal static double PathLength(CbPos[] path)
        {
            double len = 0;
            if (path == null)
                return len;
            for (int i = 1; i < path.Length; i++)
                len += path[i - 1].DistanceTo(path[i]);
            return len;
        }
    }
}
