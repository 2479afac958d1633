using System.Collections.Generic;
using System.Linq;

namespace ObteVio.Shading
{
    /// <summary>One vegetation region polygon (outer ring only).</summary>
    public sealed class VegetationRegionInput
    {
        /// <summary>
        /// Each entry is a two-element {x, y} point in drawing units.
        /// </summary>
        public List<double[]> Pts { get; set; } = null!; // {x, y}
        public double? HeightFeet { get; set; }
        public string? SourceLayer { get; set; }
    }

    /// <summary>A height label point (location) - matched to the vegetation region it sits inside.</summary>
    public sealed class VegetationHeightLabel
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double HeightFeet { get; set; }
        public string? Text { get; set; }
    }

    /// <summary>Terrain Z grid spanning the given plan extents.</summary>
    public sealed class VegetationTerrainGrid
    {
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        // Z[row][col] (double.NaN where missing; rows ascend in Y, cols ascend in X)
        public double[][] Z { get; set; } = null!;
    }

    public sealed class VegetationMeshRequest
    {
        public List<VegetationRegionInput> Regions { get; set; } = null!;
        public List<VegetationHeightLabel> Labels { get; set; } = null!;
        public double DefaultHeightFeet { get; set; }
        /// <summary>
        /// Default is one foot in meters, for drawings in feet.
        /// </summary>
        public double MetersPerUnit { get; set; } = 0.3048;
        public VegetationTerrainGrid Terrain { get; set; } = null!;
        public double FlatBaseZ { get; set; }
        /// <summary>Max plan distance from a label to a region boundary to "claim" it (orphan snap).</summary>
        public double OrphanSnapToleranceFeet { get; set; } = 75.0;
    }

    /// <summary>One region ready to build a mesh from: drawing-unit outline + per-vertex plan+Z samples.</summary>
    public sealed class VegetationSurfaceRegion
    {
        public List<double[]> Pts { get; set; } = null!; // {x, y} drawing units
        /// <summary>
        /// Height already converted from feet into drawing units.
        /// </summary>
        public double HeightDrawingUnits { get; set; }
        public List<double[]> Samples { get; set; } = null!; // {x, y, z}
    }

    public sealed class VegetationRegionMesh
    {
        public string SourceLayer { get; set; } = null!;
        public double HeightFeet { get; set; }
        public double HeightDrawingUnits { get; set; }
        public int SampleCount { get; set; }
        public int FaceCount { get; set; }
        /// <summary>
        /// Elevation used as the mesh base.
        /// </summary>
        public double BaseZ { get; set; }
        public List<double[]> Faces { get; set; } = null!;
    }

    public sealed class VegetationMeshResult
    {
        public int SourceRegions { get; set; }
        public int HeightLabels { get; set; }
        public int ImportedRegions { get; set; }
        public int SkippedRegions { get; set; }
        public int MeshFaces { get; set; }
        public int SnappedLabels { get; set; }
        public double MetersPerUnit { get; set; }
        public bool UsedTerrainGrid { get; set; }
        public List<VegetationRegionMesh> Regions { get; set; } = new List<VegetationRegionMesh>();
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
