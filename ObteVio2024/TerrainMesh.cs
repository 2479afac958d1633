using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// A single quad face in the terrain mesh; always has 4 corners.
    /// </summary>
    public class TerrainFace
    {
        /// <summary>Top-left corner (north-west in plan view).</summary>
        public ElevationPoint P1 { get; set; }
        /// <summary>Top-right corner (north-east).</summary>
        public ElevationPoint P2 { get; set; }
        /// <summary>Bottom-right corner (south-east).</summary>
        public ElevationPoint P3 { get; set; }
        /// <summary>Bottom-left corner (south-west).</summary>
        public ElevationPoint P4 { get; set; }

        /// <summary>Maximum edge slope = the largest of the 4 per-edge slopes, in percent (%).</summary>
        public double SlopePercent { get; set; }

        /// <summary>Classification bucket derived from <see cref="SlopePercent"/>.</summary>
        public SlopeBucket Bucket { get; set; }
    }

    /// <summary>
    /// Polygon mesh of quad faces constructed from a regular elevation grid.
    /// </summary>
    public class TerrainMesh
    {
        /// <summary>Elevation source grid. Indexed [row, col].</summary>
        public ElevationPoint[,] Grid { get; set; }

        /// <summary>All quad faces. Count == (rows-1) * (cols-1).</summary>
        public List<TerrainFace> Faces { get; set; } = new List<TerrainFace>();
    }
}
