using System;
using System.Collections.Generic;
using System.Linq;
using ObteVio.CombinerPlacement;

namespace ObteVio.Core
{
    /// <summary>
    /// A solar panel as the midpoint placer sees it: its handle, a
    /// group identifier, its centroid, and the handles of its neighbours.
    /// </summary>
    public sealed class PanelNode
    {
        public string Handle { get; }
        public string GroupId { get; }
        public double X { get; }
        public double Y { get; }
        public IReadOnlyList<string> Neighbours { get; }

        public PanelNode(string handle, string groupId, double x, double y, IReadOnlyList<string> neighbours)
        {
            if (string.IsNullOrEmpty(handle)) throw new ArgumentException("handle required", nameof(handle));
            Handle = handle;
            // A null group becomes an empty string, so panels with null and empty group ids land
            // in the same group.
            GroupId = groupId ?? "";
            X = x;
            Y = y;
            // A null neighbour list becomes an empty one, so Neighbours is never null.
            Neighbours = neighbours ?? Array.Empty<string>();
        }
    }

    /// <summary>
    /// Result of a midpoint traversal. On success <see cref="MidIndex"/> tells
    /// the caller which panel in the ordered path is the proposed
    /// LBD location; on failure <see cref="Reason"/> gives the reason.
    /// </summary>
    public sealed class MidpointPlacementResult
    {
        public MidpointPlacementStatus Status { get; }
        public IReadOnlyList<string> Path { get; }
        public int MidIndex { get; }
        public string Reason { get; }

        public MidpointPlacementResult(MidpointPlacementStatus status, IReadOnlyList<string> path, int midIndex, string reason)
        {
            Status = status;
            Path = path ?? Array.Empty<string>();
            MidIndex = midIndex;
            Reason = reason ?? "";
        }
    }

    /// <summary>
    /// Computes the midpoint panel between two panel handles by walking
    /// same-group adjacency links. For a 6-panel path the midpoint is path[3].
    /// </summary>
    public static class StringMidpointPlacer
    {
        public const string TagPositionXDataKey = "tag_position";

        /// <summary>Minimum path length for a midpoint placement.</summary>
        public const int MinimumTraversalLength = 3;

        /// <summary>
        /// path[n/2] is the midpoint panel. For even n the later of the two
        /// middle panels is chosen.
        /// </summary>
        public static int MidpointIndex(int n)
        {
            if (n <= 0) throw new ArgumentOutOfRangeException(nameof(n), "n must be positive");
            // For example, n = 6 gives 3, the later of the two middle panels, and n = 5 gives 2,
            // the true centre.
            return n / 2;
        }

        /// <summary>
        /// Walks the shortest path from the <paramref name="startHandle"/> panel
        /// to the <paramref name="endHandle"/> panel along same-group adjacency
        /// links. A path shorter than <see cref="MinimumTraversalLength"/> is
        /// returned with <see cref="MidpointPlacementStatus.TraversalTooShort"/>.
        /// </summary>
        public static MidpointPlacementResult FindMidpointString(
            IReadOnlyDictionary<string, PanelNode> panels,
            string startHandle,
            string endHandle)
        {
            if (panels == null) throw new ArgumentNullException(nameof(panels));
            if (string.IsNullOrEmpty(startHandle))
                return new MidpointPlacementResult(MidpointPlacementStatus.EndpointMissing, null, -1, "start handle empty");
            if (string.IsNullOrEmpty(endHandle))
                return new MidpointPlacementResult(MidpointPlacementStatus.EndpointMissing, null, -1, "end handle empty");
            // The identical-handle check ignores case, but dictionary lookups and the walk below
            // compare ordinally. This means handles differing only by case are rejected here
            // before any lookup happens.
            if (string.Equals(startHandle, endHandle, StringComparison.OrdinalIgnoreCase))
                return new MidpointPlacementResult(MidpointPlacementStatus.TraversalTooShort, null, -1,
                    "start and end handles are identical");
            if (!panels.TryGetValue(startHandle, out var startNode))
                return new MidpointPlacementResult(MidpointPlacementStatus.EndpointMissing, null, -1,
                    $"start handle '{startHandle}' not in panel map");
            if (!panels.TryGetValue(endHandle, out var endNode))
                return new MidpointPlacementResult(MidpointPlacementStatus.EndpointMissing, null, -1,
                    $"end handle '{endHandle}' not in panel map");

            if (!string.Equals(startNode.GroupId, endNode.GroupId, StringComparison.Ordinal))
                return new MidpointPlacementResult(MidpointPlacementStatus.DifferentGroups, null, -1,
                    $"endpoints in different groups: '{startNode.GroupId}' vs '{endNode.GroupId}'");

            // Breadth-first search, so the first time the end handle is reached, the path has the
            // fewest panels. The parent map records the tree used to rebuild it.
            var parent = new Dictionary<string, string>(StringComparer.Ordinal);
            var visited = new HashSet<string>(StringComparer.Ordinal) { startHandle };
            var queue = new Queue<string>();
            queue.Enqueue(startHandle);

            while (queue.Count > 0)
            {
                string cur = queue.Dequeue();
                // Stops once the end handle is dequeued. It was already marked visited when it was
                // enqueued, so the path exists.
                if (string.Equals(cur, endHandle, StringComparison.Ordinal)) break;

                // A neighbour handle with no entry in the map is skipped rather than throwing.
                if (!panels.TryGetValue(cur, out var curNode)) continue;
                foreach (var nb in curNode.Neighbours)
                {
                    if (string.IsNullOrEmpty(nb)) continue;
                    if (visited.Contains(nb)) continue;
                    if (!panels.TryGetValue(nb, out var nbNode)) continue;
                    // The walk never leaves the endpoints' group, even if a neighbour list names a
                    // panel from another group.
                    if (!string.Equals(nbNode.GroupId, startNode.GroupId, StringComparison.Ordinal)) continue;
                    visited.Add(nb);
                    parent[nb] = cur;
                    queue.Enqueue(nb);
                }
            }

            if (!visited.Contains(endHandle))
                return new MidpointPlacementResult(MidpointPlacementStatus.NoPath, null, -1,
                    "no adjacency path between endpoints");

            // The path is rebuilt from end back to start through parents. The start has no parent,
            // which ends the loop, and the list is then reversed into start-to-end order.
            var reversed = new List<string> { endHandle };
            var walk = endHandle;
            while (parent.TryGetValue(walk, out var prev))
            {
                reversed.Add(prev);
                walk = prev;
            }
            reversed.Reverse();
            var path = reversed;

            // Two adjacent endpoints give a path of length 2, which is rejected here. The path is
            // still returned so the caller can handle it as a single string.
            if (path.Count < MinimumTraversalLength)
                return new MidpointPlacementResult(MidpointPlacementStatus.TraversalTooShort, path, -1,
                    $"path length {path.Count} < minimum {MinimumTraversalLength} (use SingleString)");

            int mid = MidpointIndex(path.Count);
            return new MidpointPlacementResult(MidpointPlacementStatus.Ok, path, mid, "");
        }

        /// <summary>
        /// Builds adjacency by proximity: panels in the same group that are
        /// within <paramref name="adjacencyThreshold"/> are considered neighbours.
        /// </summary>
        public static IReadOnlyDictionary<string, PanelNode> BuildAdjacencyByProximity(
            IEnumerable<PanelNode> panels, double adjacencyThreshold)
        {
            if (panels == null) throw new ArgumentNullException(nameof(panels));
            if (adjacencyThreshold <= 0.0)
                throw new ArgumentOutOfRangeException(nameof(adjacencyThreshold));
            var list = panels.ToList();
            double r2 = adjacencyThreshold * adjacencyThreshold;
            var result = new Dictionary<string, PanelNode>(StringComparer.Ordinal);
            // Quadratic in group size: every pair inside a group is compared, and panels are never
            // linked across groups.
            foreach (var grp in list.GroupBy(p => p.GroupId, StringComparer.Ordinal))
            {
                var members = grp.ToList();
                for (int i = 0; i < members.Count; i++)
                {
                    var m = members[i];
                    var nbs = new List<string>();
                    for (int j = 0; j < members.Count; j++)
                    {
                        if (i == j) continue;
                        var n = members[j];
                        double dx = m.X - n.X, dy = m.Y - n.Y;
                        // A distance exactly equal to the threshold still counts as adjacent.
                        // Coincident panels are neighbours too.
                        if (dx * dx + dy * dy <= r2) nbs.Add(n.Handle);
                    }
                    // Returns new nodes; any Neighbours list on the input panels is ignored and
                    // replaced. If a handle appears twice, the later entry overwrites the earlier
                    // one.
                    result[m.Handle] = new PanelNode(m.Handle, m.GroupId, m.X, m.Y, nbs);
                }
            }
            return result;
        }
    }
}
