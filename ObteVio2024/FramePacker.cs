using System;
using System.Collections.Generic;

namespace ObteVio {

    /// <summary>
    /// Pure geometric bin packer. Tiles axis-aligned rectangular frames across a closed
    /// boundary polygon, keeping only candidates that lie fully within the boundary, do
    /// not overlap an exclusion, and do not exceed the preset's slope cap. Operates
    /// entirely on doubles so it can be unit-tested without AutoCAD geometry types.
    ///
    /// The caller supplies <see cref="FramePreset.HorizontalGapM"/> for the gap across
    /// the frame width and <see cref="FramePreset.VerticalGapM"/> for the gap along the
    /// frame height.
    /// </summary>
    public static class FramePacker {

        /// <summary>
        /// One packed frame: its grid position and its four corner vertices in CCW order.
        /// Translation only — the caller is responsible for rotating the grid first if it
        /// wants a tilted framing.
        /// </summary>
        public class PackedFrame {
            public int RowIndex { get; set; }
            public int ColIndex { get; set; }

            /// <summary>Four corner vertices in CCW order, starting at the lower-left corner.</summary>
            public List<(double x, double y)> Vertices { get; set; } = new List<(double, double)>();
        }

        /// <summary>
        /// The (width, height) footprint of one frame in meters, used as the stepping
        /// distances between successive candidate frames.
        /// </summary>
        public readonly struct FrameDimensions {
            public double WidthM { get; }
            public double HeightM { get; }
            public FrameDimensions(double w, double h) { WidthM = w; HeightM = h; }
        }

        /// <summary>Compute the gridded footprint of one frame in meters.</summary>
        public static FrameDimensions FrameFootprint(FramePreset preset) {
            // Rows and Columns must both be at least 1, because the footprint and the gap count
            // are derived from them.
            if (preset == null) throw new ArgumentNullException(nameof(preset));
            if (preset.Rows < 1 || preset.Columns < 1)
                throw new ArgumentException("Preset Rows and Columns must be >= 1.");

            double L = preset.ModuleLengthM;
            double W = preset.ModuleWidthM;
            // When a tracker pack supplies a positive length, it replaces the computed height but
            // never the width.
            bool hasTrackerPack = TryGetTrackerPackLength(preset, W, out double trackerLengthM);

            if (preset.Orientation == ModuleOrientation.Landscape) {
                // In landscape, rows advance across the module length. Gaps fall only between
                // modules; for example 3 rows of 2.0 m with a 0.02 m gap give 6.04 m.
                double w = preset.Rows * L + Math.Max(0, preset.Rows - 1) * preset.HorizontalGapM;
                double h = hasTrackerPack
                    ? trackerLengthM
                    : preset.Columns * W + Math.Max(0, preset.Columns - 1) * preset.VerticalGapM;
                return new FrameDimensions(w, h);
            } else {
                // In portrait, the module width and length swap roles compared with landscape.
                double w = preset.Rows * W + Math.Max(0, preset.Rows - 1) * preset.HorizontalGapM;
                double h = hasTrackerPack
                    ? trackerLengthM
                    : preset.Columns * L + Math.Max(0, preset.Columns - 1) * preset.VerticalGapM;
                return new FrameDimensions(w, h);
            }
        }

        private static bool TryGetTrackerPackLength(FramePreset preset, double moduleWidthM, out double trackerLengthM) {
            trackerLengthM = 0.0;
            TrackerPack pack = preset.TrackerPack;
            if (pack == null || !pack.HasIntraTrackerSegments) return false;

            trackerLengthM = pack.TrackerLengthM(moduleWidthM);
            // A non-positive tracker length falls back to the height built from the modules.
            return trackerLengthM > 0.0;
        }

        /// <summary>
        /// Tiles axis-aligned frames across the bounding box of <paramref name="boundaryPts"/>,
        /// keeping each candidate that fits entirely within the polygon AND does not intersect
        /// any exclusion polygon. All coordinates are in the same drawing unit; pass
        /// <paramref name="metersPerUnit"/>=1 to skip conversion.
        /// </summary>
        /// <param name="boundaryPts">Closed polygon vertices, first == last is fine.</param>
        /// <param name="preset">Frame size, rows, columns, gaps.</param>
        /// <param name="metersPerUnit">Drawing unit -> meters; 1.0 when units are meters.</param>
        /// <param name="exclusionPolys">Excluded sub-polygons. Empty/null = none.</param>
        /// <param name="pitchM">
        /// Optional per-row pitch in meters. When &gt; 0, the row stride is the maximum of
        /// <paramref name="pitchM"/> and the frame height, so successive rows never overlap
        /// and the larger stride simply inserts extra clearance per row.
        /// </param>
        /// <param name="slopeAtPointPercent">Optional slope lookup in percent at a drawing point.</param>
        public static List<PackedFrame> Pack(IReadOnlyList<(double x, double y)> boundaryPts,
                                             FramePreset preset,
                                             double metersPerUnit = 1.0,
                                             IReadOnlyList<IReadOnlyList<(double x, double y)>> exclusionPolys = null,
                                             double pitchM = 0.0,
                                             Func<double, double, double> slopeAtPointPercent = null) {
            if (boundaryPts == null) throw new ArgumentNullException(nameof(boundaryPts));
            if (boundaryPts.Count < 3)
                throw new ArgumentException("Boundary must have at least 3 vertices.", nameof(boundaryPts));
            if (preset == null) throw new ArgumentNullException(nameof(preset));
            if (metersPerUnit <= 0.0)
                throw new ArgumentException("metersPerUnit must be > 0.", nameof(metersPerUnit));

            var footprint = FrameFootprint(preset);
            // The footprint is in meters and is converted to drawing units once, so every stepping
            // and tolerance check afterwards works in drawing units.
            double stepXUnits = footprint.WidthM / metersPerUnit;
            double stepYUnits = footprint.HeightM / metersPerUnit;

            // Per-row pitch: when supplied, the row stride is max(module-derived,
            // requested-pitch) so the resulting row never sits closer to its
            // neighbour than the requested pitch. We convert pitchM to drawing units once.
            double rowStepUnits = pitchM > 0.0
                ? Math.Max(stepYUnits, pitchM / metersPerUnit)
                : stepYUnits;

            // A non-positive stride would never advance past the boundary.
            if (stepXUnits <= 0.0 || rowStepUnits <= 0.0) return new List<PackedFrame>();

            // Bounding box of the boundary.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (var (x, y) in boundaryPts) {
                if (x < minX) minX = x;
                if (y < minY) minY = y;
                if (x > maxX) maxX = x;
                if (y > maxY) maxY = y;
            }

            var result = new List<PackedFrame>();
            int rowIdx = 0;
            // Small tolerance so a candidate that lands exactly on the boundary edge is kept
            // rather than dropped by floating-point drift.
            const double eps = 1e-9;

            // The candidate's height uses the frame height, not the row stride, so the last row
            // only needs room for the frame itself.
            for (double yPos = minY; yPos + stepYUnits <= maxY + eps; yPos += rowStepUnits) {
                int colIdx = 0;
                for (double xPos = minX; xPos + stepXUnits <= maxX + eps; xPos += stepXUnits) {
                    var verts = new List<(double, double)> {
                        (xPos, yPos),
                        (xPos + stepXUnits, yPos),
                        (xPos + stepXUnits, yPos + stepYUnits),
                        (xPos, yPos + stepYUnits),
                    };

                    // The grid is laid over the bounding box, so concave boundaries have cells
                    // that must be rejected here. The checks run cheapest first and stop at the
                    // first failure.
                    if (AllInside(verts, boundaryPts)
                        && !IntersectsAnyExclusion(verts, exclusionPolys)
                        && !SlopeExceeds(verts, slopeAtPointPercent, preset.MaxSlopePercent)) {
                        result.Add(new PackedFrame { RowIndex = rowIdx, ColIndex = colIdx, Vertices = verts });
                    }
                    // The column index advances even for rejected cells, so indices reflect grid
                    // position and can have gaps.
                    colIdx++;
                }
                // Rows with no kept frames still use up an index.
                rowIdx++;
            }

            return result;
        }

        /// <summary>
        /// True when the frame's center has a slope exceeding the preset's cap. Per-frame
        /// placement only suppresses frames where the local slope is too steep, so the array
        /// can still spill onto moderately-sloped edges.
        /// </summary>
        private static bool SlopeExceeds(IReadOnlyList<(double x, double y)> frameVerts,
                                          Func<double, double, double> slopeAtPointPercent,
                                          double maxSlopePercent) {
            // A missing lookup or a non-positive cap turns the slope check off completely.
            if (slopeAtPointPercent == null || maxSlopePercent <= 0.0) return false;
            double cx = 0.0, cy = 0.0;
            foreach (var v in frameVerts) { cx += v.x; cy += v.y; }
            // The center is the average of the four corners; only this single point is sampled,
            // not the whole frame.
            cx /= frameVerts.Count;
            cy /= frameVerts.Count;
            double slope = slopeAtPointPercent(cx, cy);
            // A NaN slope, such as a point off the surface, never blocks a frame.
            return !double.IsNaN(slope) && slope > maxSlopePercent;
        }

        /// <summary>
        /// Returns true when the frame overlaps any exclusion polygon with at least three vertices.
        /// </summary>
        private static bool IntersectsAnyExclusion(IReadOnlyList<(double x, double y)> frameVerts,
                                                    IReadOnlyList<IReadOnlyList<(double x, double y)>> exclusionPolys) {
            if (exclusionPolys == null || exclusionPolys.Count == 0) return false;

            foreach (var poly in exclusionPolys) {
                // Degenerate exclusions with fewer than three vertices are ignored rather than
                // treated as errors.
                if (poly == null || poly.Count < 3) continue;
                if (PolygonsOverlap(frameVerts, poly)) return true;
            }
            return false;
        }

        /// <summary>
        /// Conservative two-polygon overlap test. Returns true if any of the following hold:
        /// (a) any frame vertex is inside the exclusion;
        /// (b) any exclusion vertex is inside the frame;
        /// (c) any pair of edges crosses. Conditions (a)-(c) together cover every geometric
        /// situation in which the two polygons share interior area, including the case where
        /// the exclusion fits entirely within one frame with no vertex of either polygon
        /// landing inside the other.
        /// </summary>
        private static bool PolygonsOverlap(IReadOnlyList<(double x, double y)> a,
                                             IReadOnlyList<(double x, double y)> b) {
            // Because vertices on an edge count as inside, frames that only touch an exclusion are
            // also rejected.
            foreach (var v in a) if (PointInPolygon(v, b)) return true;
            foreach (var v in b) if (PointInPolygon(v, a)) return true;

            int na = a.Count, nb = b.Count;
            // The pattern j = i++ walks each closing edge, including last to first, without
            // needing a repeated first point.
            for (int i = 0, j = na - 1; i < na; j = i++) {
                for (int k = 0, l = nb - 1; k < nb; l = k++) {
                    if (SegmentsIntersect(a[j], a[i], b[l], b[k])) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Standard segment-segment intersection test via orientation cross products.
        /// Returns true only when (p1,p2) and (p3,p4) properly cross; collinear,
        /// disjoint, and endpoint-only contact return false.
        /// </summary>
        private static bool SegmentsIntersect((double x, double y) p1, (double x, double y) p2,
                                               (double x, double y) p3, (double x, double y) p4) {
            double d1 = Cross(p4.x - p3.x, p4.y - p3.y, p1.x - p3.x, p1.y - p3.y);
            double d2 = Cross(p4.x - p3.x, p4.y - p3.y, p2.x - p3.x, p2.y - p3.y);
            double d3 = Cross(p2.x - p1.x, p2.y - p1.y, p3.x - p1.x, p3.y - p1.y);
            double d4 = Cross(p2.x - p1.x, p2.y - p1.y, p4.x - p1.x, p4.y - p1.y);

            // Strict signs mean a touching or collinear case is caught, if at all, by the vertex
            // tests above.
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
                ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
            return false;
        }

        private static double Cross(double ax, double ay, double bx, double by) => ax * by - ay * bx;

        /// <summary>
        /// Renders a circle of given center + radius as a regular polygon with <paramref name="sides"/>
        /// vertices in CCW order.
        /// </summary>
        public static List<(double x, double y)> CircleToPolygon(double cx, double cy, double radius, int sides = 32) {
            // Fewer than three sides would not form a polygon, so it is raised to a triangle.
            if (sides < 3) sides = 3;
            var pts = new List<(double, double)>(sides);
            for (int i = 0; i < sides; i++) {
                double t = 2.0 * Math.PI * i / sides;
                pts.Add((cx + radius * Math.Cos(t), cy + radius * Math.Sin(t)));
            }
            return pts;
        }

        /// <summary>
        /// Returns true when every corner of <paramref name="pts"/> lies inside (or on)
        /// <paramref name="poly"/> and no boundary edge or vertex enters the axis-aligned
        /// frame's interior. Border-on-edge is treated as inside so a frame whose
        /// perimeter coincides with the boundary still packs.
        /// </summary>
        private static bool AllInside(IReadOnlyList<(double x, double y)> pts, IReadOnlyList<(double x, double y)> poly) {
            foreach (var p in pts) {
                if (!PointInPolygon(p, poly)) return false;
            }
            // Corners alone miss a concave notch that cuts into the frame between them.
            double fMinX = double.MaxValue, fMinY = double.MaxValue;
            double fMaxX = double.MinValue, fMaxY = double.MinValue;
            foreach (var p in pts) {
                if (p.x < fMinX) fMinX = p.x;
                if (p.y < fMinY) fMinY = p.y;
                if (p.x > fMaxX) fMaxX = p.x;
                if (p.y > fMaxY) fMaxY = p.y;
            }
            const double tol = 1e-9;
            foreach (var v in poly) {
                if (v.x > fMinX + tol && v.x < fMaxX - tol && v.y > fMinY + tol && v.y < fMaxY - tol) return false;
            }
            // The edges are tested on the frame shrunk by tol, so a frame that the grid's eps lets
            // overhang a boundary edge by drift still packs.
            var inner = new List<(double x, double y)> {
                (fMinX + tol, fMinY + tol), (fMaxX - tol, fMinY + tol), (fMaxX - tol, fMaxY - tol), (fMinX + tol, fMaxY - tol),
            };
            int nq = poly.Count;
            for (int i = 0, j = inner.Count - 1; i < inner.Count; j = i++) {
                for (int k = 0, l = nq - 1; k < nq; l = k++) {
                    if (SegmentsIntersect(inner[j], inner[i], poly[l], poly[k])) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Standard ray-casting point-in-polygon test, inclusive of boundary. A point that
        /// lies on an edge (within a small tolerance) is treated as inside.
        /// </summary>
        private static bool PointInPolygon((double x, double y) p, IReadOnlyList<(double x, double y)> poly) {
            int n = poly.Count;
            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++) {
                double xi = poly[i].x, yi = poly[i].y;
                double xj = poly[j].x, yj = poly[j].y;
                // Because of the straddle test, yj cannot equal yi here, so the division is safe.
                if (((yi > p.y) != (yj > p.y)) &&
                    (p.x < (xj - xi) * (p.y - yi) / (yj - yi) + xi)) {
                    inside = !inside;
                }
            }
            if (inside) return true;

            // Boundary inclusion: distance-to-segment threshold ~ 1e-9 units.
            for (int i = 0, j = n - 1; i < n; j = i++) {
                double x1 = poly[i].x, y1 = poly[i].y;
                double x2 = poly[j].x, y2 = poly[j].y;
                double dx = x2 - x1, dy = y2 - y1;
                double len2 = dx * dx + dy * dy;
                // Edges shorter than about 3e-5 units, including a repeated closing point, are
                // skipped.
                if (len2 < 1e-9) continue;
                double t = ((p.x - x1) * dx + (p.y - y1) * dy) / len2;
                if (t < -1e-9 || t > 1.0 + 1e-9) continue;
                double qx = x1 + t * dx, qy = y1 + t * dy;
                // The fixed absolute tolerance of 1e-9 does not scale with drawing units.
                if (Math.Abs(qx - p.x) < 1e-9 && Math.Abs(qy - p.y) < 1e-9) return true;
            }
            return false;
        }
    }
}
