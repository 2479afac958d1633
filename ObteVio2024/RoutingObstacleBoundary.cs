/*
 * Holds a vertex polygon, an interior-blocking flag and a label, all set once by the constructor.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    internal sealed class RoutingObstacleBoundary
    {
        public RoutingObstacleBoundary(List<Point2d> vertices, bool blocksInterior, string label)
        {
            // A null list becomes an empty one, so Vertices is never null.
            Vertices = vertices ?? new List<Point2d>();
            BlocksInterior = blocksInterior;
            Label = label ?? "civil obstacle";
        }

        public List<Point2d> Vertices { get; }
        public bool BlocksInterior { get; }
        public string Label { get; }
    }
}
