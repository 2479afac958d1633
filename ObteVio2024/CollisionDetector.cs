using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Pure geometric helper. Given a list of <see
    /// cref="FramePacker"/>-style packed frames, reports every pair whose axis-aligned
    /// bounding box overlaps on both axes. The caller can use the output to draw
    /// conflict rings or to gate destructive operations (e.g., pile regen) on
    /// non-overlap.
    ///
    /// The check is conservative: two frames whose bounding boxes overlap are flagged
    /// even when their actual outlines do not intersect. False positives are
    /// acceptable — the cost is a ring around a frame that is fine, which is loud but
    /// never destructive.
    ///
    /// Operates purely on doubles; no AutoCAD types are touched here so the function
    /// is unit-testable without a Civil 3D host.
    /// </summary>
    public static class CollisionDetector
    {
        /// <summary>
        /// One overlap entry. <see cref="FrameAIndex"/> &lt; <see cref="FrameBIndex"/>
        /// by construction so callers can dedupe pairs trivially.
        /// </summary>
        public class Collision
        {
            /// <summary>
            /// Indices are positions in the list passed to DetectOverlaps, so FrameAIndex is always
            /// less than FrameBIndex; the row and column fields copy the frames' own grid position.
            /// </summary>
            public int FrameAIndex { get; set; }
            public int FrameBIndex { get; set; }
            public int FrameARow { get; set; }
            public int FrameACol { get; set; }
            public int FrameBRow { get; set; }
            public int FrameBCol { get; set; }

            /// <summary>Overlap bbox minimum corner in meters.</summary>
            public double MinX { get; set; }
            /// <summary>Overlap bbox minimum corner in meters.</summary>
            public double MinY { get; set; }
            /// <summary>Overlap bbox maximum corner in meters.</summary>
            public double MaxX { get; set; }
            /// <summary>Overlap bbox maximum corner in meters.</summary>
            public double MaxY { get; set; }
        }

        /// <summary>
        /// Walks every unordered pair, computes the axis-aligned AABB intersection,
        /// and returns the pairs that overlap. Pairs whose intersection has zero width
        /// or height are not reported — touching edges that share zero area are not
        /// treated as overlaps.
        /// </summary>
        public static List<Collision> DetectOverlaps(IReadOnlyList<FramePacker.PackedFrame> frames)
        {
            // A null list throws, while an empty or single-frame list yields an empty result
            // because the inner loop never runs.
            if (frames == null) throw new ArgumentNullException(nameof(frames));

            var results = new List<Collision>();
            int n = frames.Count;
            for (int i = 0; i < n; i++)
            {
                // Each frame's box is recomputed once per outer step, so the cost grows as n
                // squared over n frames.
                var (aMinX, aMinY, aMaxX, aMaxY) = Bounds(frames[i]);
                for (int j = i + 1; j < n; j++)
                {
                    var (bMinX, bMinY, bMaxX, bMaxY) = Bounds(frames[j]);

                    // The overlap box is the larger of the two minimums and the smaller of the two
                    // maximums; for example [0,2] and [1,3] give [1,2].
                    double ix = Math.Max(aMinX, bMinX);
                    double iy = Math.Max(aMinY, bMinY);
                    double axx = Math.Min(aMaxX, bMaxX);
                    double ayy = Math.Min(aMaxY, bMaxY);

                    // Strict greater-than drops pairs that only share an edge or a corner, since
                    // their overlap width or height is zero.
                    if (!(axx > ix && ayy > iy))
                        continue; // No area overlap.

                    results.Add(new Collision
                    {
                        FrameAIndex = i,
                        FrameBIndex = j,
                        FrameARow   = frames[i].RowIndex,
                        FrameACol   = frames[i].ColIndex,
                        FrameBRow   = frames[j].RowIndex,
                        FrameBCol   = frames[j].ColIndex,
                        MinX = ix, MinY = iy, MaxX = axx, MaxY = ayy,
                    });
                }
            }
            return results;
        }

        /// <summary>
        /// Axis-aligned bounding box of a packed frame's vertices.
        /// </summary>
        private static (double minX, double minY, double maxX, double maxY) Bounds(FramePacker.PackedFrame frame)
        {
            // A frame with no vertices cannot have a box, so it throws rather than reporting a
            // misleading zero-size box.
            if (frame == null || frame.Vertices == null || frame.Vertices.Count == 0)
                throw new ArgumentException("PackedFrame has no vertices.", nameof(frame));

            // Seeding with the first vertex avoids sentinel values and keeps a single-vertex frame
            // as a zero-area box.
            double minX = frame.Vertices[0].x, maxX = frame.Vertices[0].x;
            double minY = frame.Vertices[0].y, maxY = frame.Vertices[0].y;
            for (int k = 1; k < frame.Vertices.Count; k++)
            {
                var v = frame.Vertices[k];
                if (v.x < minX) minX = v.x;
                if (v.x > maxX) maxX = v.x;
                if (v.y < minY) minY = v.y;
                if (v.y > maxY) maxY = v.y;
            }
            return (minX, minY, maxX, maxY);
        }
    }
}
