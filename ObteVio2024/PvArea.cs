using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    /// <summary>
    /// 2D axis-aligned bounding box.
    /// </summary>
    public sealed class Aabb2d
    {
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }

        /// <summary>Point-in-bounding-box check.</summary>
        public bool Contains(double x, double y)
        {
            // Edges count as inside; when Min is greater than Max on an axis, no point passes.
            return x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;
        }
    }

    /// <summary>
    /// PV placement area with a DWG boundary and exclusion zones.
    /// </summary>
    public class PvArea
    {
        public string Name { get; set; } = "Area 1";
        /// <summary>
        /// ObjectId.Null marks an area that has no boundary chosen yet.
        /// </summary>
        public ObjectId BoundaryId { get; set; } = ObjectId.Null;
        /// <summary>
        /// Starts as an empty list, so callers can add exclusion ids without a null check.
        /// </summary>
        public List<ObjectId> ExclusionZoneIds { get; set; } = new List<ObjectId>();

        // ── Sub-area ──
        public string SubAreaId { get; set; }

        /// <summary>Frame/rail preset name for this area.</summary>
        public string FramePresetName { get; set; }

        /// <summary>Per-area pitch override in meters.</summary>
        public double PitchOverrideM { get; set; }

        // ── Cached world-coordinate bounds ──
        public Aabb2d CachedBounds { get; set; }
    }
}
