/*
 * Builds one vertical quad, a "curtain", from a panel sample to the point where a recorded ray hit
 * its blocker, to show what shades the panel. The horizontal direction runs from the panel to the
 * hit. If the two coincide it comes from the hit's azimuth instead. Both ends are widened sideways
 * by a half-width derived from the marker size, and the far edge is raised to the highest of the
 * blocker, ray and panel heights. Any non-finite input gives false and a null quad.
 */
using System;

namespace ObteVio.Shading {
    /// <summary>One translucent 3D quad that blames a ray hit.</summary>
    public sealed class ShadeShadowCurtainQuad {
        public double P0X { get; set; }
        public double P0Y { get; set; }
        public double P0Z { get; set; }
        public double P1X { get; set; }
        public double P1Y { get; set; }
        public double P1Z { get; set; }
        public double P2X { get; set; }
        public double P2Y { get; set; }
        public double P2Z { get; set; }
        public double P3X { get; set; }
        public double P3Y { get; set; }
        public double P3Z { get; set; }
    }

    /// <summary>Geometry helpers for hover shadow curtain quads.</summary>
    public static class ShadeShadowCurtainGeometry {
        public const int DefaultMaxCurtainFaces = 5000;

        /// <summary>Build one vertical translucent quad from panel origin to blocker hit.</summary>
        public static bool TryBuildCurtainQuad(double panelX, double panelY, double panelZ,
            double markerHalfWidthDrawingUnits,
            ShadeHeatmapRayHit hit,
            out ShadeShadowCurtainQuad quad) {
            quad = null;
            if (hit == null || !IsFinite(panelX) || !IsFinite(panelY) || !IsFinite(panelZ)
                || !IsFinite(hit.X) || !IsFinite(hit.Y) || !IsFinite(hit.BlockerZ) || !IsFinite(hit.RayZ)) {
                return false;
            }

            double deltaX = hit.X - panelX;
            double deltaY = hit.Y - panelY;
            double horizontalLength = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            if (horizontalLength <= 1e-9) {
                // Fall back to compass azimuth when the blocker is directly above the panel.
                double azimuthRad = hit.AzimuthDeg * Math.PI / 180.0;
                // Compass convention: 0° points to +Y and 90° points to +X.
                deltaX = Math.Sin(azimuthRad);
                deltaY = Math.Cos(azimuthRad);
                horizontalLength = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                if (horizontalLength <= 1e-9)
                    return false;
            }

            double unitX = deltaX / horizontalLength;
            double unitY = deltaY / horizontalLength;
            // The sideways axis is the direction rotated 90° counterclockwise. A direction of (1,
            // 0) gives (0, 1), so the quad is widened along Y.
            double perpX = -unitY;
            double perpY = unitX;
            double half = CurtainHalfWidth(markerHalfWidthDrawingUnits);
            // The far edge is never lower than the panel, so the curtain does not dip below its
            // starting height.
            double topZ = Math.Max(hit.BlockerZ, Math.Max(hit.RayZ, panelZ));

            // P0 and P1 sit at the panel and P2 and P3 at the hit, ordered so that P0→P1→P2→P3
            // traces the outline without crossing.
            quad = new ShadeShadowCurtainQuad {
                P0X = panelX - perpX * half,
                P0Y = panelY - perpY * half,
                P0Z = panelZ,
                P1X = panelX + perpX * half,
                P1Y = panelY + perpY * half,
                P1Z = panelZ,
                P2X = hit.X + perpX * half,
                P2Y = hit.Y + perpY * half,
                P2Z = topZ,
                P3X = hit.X - perpX * half,
                P3Y = hit.Y - perpY * half,
                P3Z = topZ
            };
            return true;
        }

        private static double CurtainHalfWidth(double markerHalfWidthDrawingUnits) {
            // Invalid or non-positive input falls back to 0.5. Otherwise the half-width is 35% of
            // the marker's with a floor of 0.25: an input of 2.0 gives 0.7, and 0.5 gives 0.25.
            if (!IsFinite(markerHalfWidthDrawingUnits) || markerHalfWidthDrawingUnits <= 0)
                return 0.5;
            return Math.Max(0.25, markerHalfWidthDrawingUnits * 0.35);
        }

        private static bool IsFinite(double value) {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
