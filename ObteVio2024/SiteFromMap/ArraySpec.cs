using System;

namespace ObteVio.SiteFromMap {
    /// <summary>
    /// PV-array descriptor (centre + half-extents + tilt + azimuth + module/frame breakdown +
    /// maintenance margin). Coordinates are in the parent DTM's local EN frame
    /// (metres, +X east, +Y north, +Z up).
    /// </summary>
    public class ArraySpec {
        /// <summary>Stable id of the array.</summary>
        public string Key = "array_0";

        // --- Geometry (metres) ---

        /// <summary>Plan-view centre, easting (X) in the parent DTM's local frame.</summary>
        public double CentreX;
        /// <summary>Plan-view centre, northing (Y) in the parent DTM's local frame.</summary>
        public double CentreY;

        /// <summary>Half-extent along the array's local X (East before azimuth rotation).</summary>
        public double HalfX;
        /// <summary>Half-extent along the array's local Y (North before azimuth rotation).</summary>
        public double HalfY;

        /// <summary>Panel tilt (deg).</summary>
        public double TiltDeg = 15.0;

        /// <summary>
        /// Azimuth of the array's local axes from north (deg).
        /// </summary>
        public double AzimuthDeg = 0.0;

        /// <summary>Module footprint, along local X (m).</summary>
        public double ModuleWidthM = 0.992;
        /// <summary>Module footprint, along local Y (m).</summary>
        public double ModuleHeightM = 1.640;
        /// <summary>Modules per frame, along local X.</summary>
        public int NbModulesX = 1;
        /// <summary>Modules per frame, along local Y.</summary>
        public int NbModulesY = 1;
        /// <summary>Gap between modules along X (m, edge-to-edge).</summary>
        public double ModuleXSpacingM = 0.020;
        /// <summary>Gap between modules along Y (m, edge-to-edge).</summary>
        public double ModuleYSpacingM = 0.020;
        /// <summary>Frames tiled across the X axis (1 = single-frame array).</summary>
        public int FramesInX = 1;
        /// <summary>Frames tiled across the Y axis.</summary>
        public int FramesInY = 1;

        /// <summary>Module orientation code.</summary>
        public int Orientation;

        /// <summary>Clearance added around the array footprint.</summary>
        public double MaintenanceMarginM = 2.0;

        /// <summary>Module manufacturer (vendor key for panel library).</summary>
        public string ModuleManufacturer = "generic";
        /// <summary>Module product name within the manufacturer.</summary>
        public string ModuleName = "generic";

        /// <summary>
        /// Point-membership test in the parent DTM's local frame, applying the inverse
        /// azimuth rotation so the caller doesn't have to. The footprint is inflated by
        /// <see cref="MaintenanceMarginM"/>.
        /// </summary>
        public bool ContainsXY(double x, double y) {
            // Offsets are taken relative to the centre first, so the rotation below pivots about
            // the array centre rather than the frame origin.
            double dx = x - CentreX, dy = y - CentreY;
            double azRad = AzimuthDeg * Math.PI / 180.0;
            double cos = Math.Cos(azRad), sin = Math.Sin(azRad);
            // Inverse rotation into the array's local frame.
            double lx =  dx * cos + dy * sin;
            double ly = -dx * sin + dy * cos;
            // Inflate by the maintenance margin so the region covers the footprint AND
            // the surrounding lane.
            double margin = MaintenanceMarginM;
            // The margin is added to each half-extent, so the inflated footprint is
            // 2*(HalfX+margin) by 2*(HalfY+margin). Points exactly on the boundary count as
            // inside.
            return Math.Abs(lx) <= HalfX + margin && Math.Abs(ly) <= HalfY + margin;
        }

        /// <summary>
        /// Axis-aligned bounding box of the rotated footprint inflated by
        /// <see cref="MaintenanceMarginM"/>.
        /// </summary>
        /// <returns>(minX, maxX, minY, maxY) in the parent DTM's local EN frame.</returns>
        public (double minX, double maxX, double minY, double maxY) WorldAabb() {
            double azRad = AzimuthDeg * Math.PI / 180.0;
            double c = Math.Abs(Math.Cos(azRad)), s = Math.Abs(Math.Sin(azRad));
            double halfBaseX = HalfX + MaintenanceMarginM;
            double halfBaseY = HalfY + MaintenanceMarginM;
            // These are the extents of a rotated rectangle: each world half-extent combines both
            // local half-extents weighted by |cos| and |sin|. With HalfX=10, HalfY=5 and margin 2:
            // at azimuth 0, amx=12 and amy=7. At azimuth 90, amx=7 and amy=12. At 45, both are
            // about 13.4.
            double amx = halfBaseX * c + halfBaseY * s;
            double amy = halfBaseX * s + halfBaseY * c;
            return (CentreX - amx, CentreX + amx, CentreY - amy, CentreY + amy);
        }
    }
}
