using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Drops pile positions along a packed frame's footprint.
    /// 
    /// Two modes are supported:
    /// <list type="bullet">
    ///   <item>Grid mode: evenly spaced grid across the frame footprint, with
    ///         independent horizontal (W) and vertical (H) pole counts and optional
    ///         joint piles at tube and clamp markers.</item>
    ///   <item>Axis-stations mode: the template has a non-empty Stations list → one
    ///         pile per station evaluated along the template's station axis.</item>
    /// </list>
    /// </summary>
    public static class PilePlacer
    {
        /// <summary>
        /// Piles produced for a single frame. Each pile's world Z is optionally
        /// resolved via a caller-supplied ground-elevation sampler. When the
        /// sampler is null or returns <c>null</c>, Z is left at 0 and can be
        /// filled in after the fact.
        /// </summary>
        public class Pile
        {
            public int FrameRow { get; set; }
            public int FrameCol { get; set; }

            /// <summary>
            /// In grid mode: 0-based index along the W axis (horizontal pole count),
            /// -1 for joint piles.
            /// In station mode: monotonically-increasing station index along the axis.
            /// </summary>
            public int PileH { get; set; }

            /// <summary>
            /// In grid mode: 0-based index along the H axis (vertical pole count),
            /// or the joint index for joint piles.
            /// In station mode: always 0 (single axis).
            /// </summary>
            public int PileV { get; set; }

            /// <summary>True for piles placed at tube/clamp joints; false for base grid poles.</summary>
            public bool IsJointPile { get; set; }

            /// <summary>Segment kind when <see cref="IsJointPile"/> is true (reuse for station kind too).</summary>
            public PackSegmentKind JointKind { get; set; }

            /// <summary>Axial offset (metres) from mapping frame start when this pile was placed on a joint.</summary>
            public double JointOffsetM { get; set; }

            public PilePlacementMode PlacementMode { get; set; }
            public PileStationKind StationKind { get; set; }
            /// <summary>Station label (e.g. "D1", "J1", "E"). Empty for grid-mode piles.</summary>
            public string StationLabel { get; set; } = "";

            /// <summary>
            /// Per-pile diameter override in metres. 0 → use the PileTemplate's default.
            /// </summary>
            public double PileDiameterM { get; set; }

            /// <summary>Per-pile reveal override in metres. 0 → use the template default.</summary>
            public double PileRevealM { get; set; }

            /// <summary>Per-pile embedment override in metres. 0 → use the template default.</summary>
            public double PileEmbedmentM { get; set; }

            /// <summary>Name of the PileTemplate that produced this pile.</summary>
            public string TemplateName { get; set; } = "";

            /// <summary>World X / Y / Z in project units. Z is 0 when no DEM was available.</summary>
            public double X { get; set; }
            public double Y { get; set; }
            public double Z { get; set; }

            /// <summary>
            /// Stable tracker-panel handle (hex) the pile belongs to, if any.
            /// </summary>
            public string SourceTrackerHandle { get; set; }

            /// <summary>
            /// Encoded mapping signature
            /// (e.g. <c>grid:4x5::1.200x0.200x0.000</c>) identifying the
            /// geometry settings that produced this pile.
            /// </summary>
            public string MappingSignature { get; set; } = "";
        }

        /// <summary>
        /// Legacy discrete-count entrypoint. Retained for callers that predate the
        /// PileTemplate generalization. Internally wraps PilingConfig into a
        /// PileTemplate (grid mode) and delegates.
        /// </summary>
        public static List<Pile> Place(
            FramePacker.PackedFrame frame,
            PilingConfig cfg,
            Func<double, double, double?> sampleZ = null)
        {
            // These checks repeat those in the template overload so that the error message names
            // PilingConfig.
            if (frame == null) throw new ArgumentNullException(nameof(frame));
            if (cfg == null) throw new ArgumentNullException(nameof(cfg));
            if (cfg.HorizontalPolesPerFrame < 1 || cfg.VerticalPolesPerGroup < 1)
                throw new ArgumentException(
                    "PilingConfig pole counts must be >= 1.");

            PileTemplate tmpl = PileTemplate.FromLegacyConfig(cfg, "Default");
            return Place(frame, tmpl, sampleZ);
        }

        /// <summary>
        /// Template-driven entrypoint. Uses station-based placement when
        /// <see cref="PileTemplate.PlacementMode"/> asks for it and the station
        /// list is non-empty; otherwise places a grid.
        /// </summary>
        public static List<Pile> Place(
            FramePacker.PackedFrame frame,
            PileTemplate template,
            Func<double, double, double?> sampleZ = null,
            IReadOnlyList<PackAxisMarker> jointMarkersAlongAxisM = null,
            double metersPerUnit = 1.0)
        {
            if (frame == null) throw new ArgumentNullException(nameof(frame));
            if (template == null) throw new ArgumentNullException(nameof(template));
            if (template.HorizontalPoleCount < 1 || template.VerticalPoleCount < 1)
                throw new ArgumentException(
                    "PileTemplate pole counts must be >= 1.");

            // AxisStations with an empty or null station list quietly falls back to grid
            // placement.
            if (template.PlacementMode == PilePlacementMode.AxisStations
                && template.Stations != null && template.Stations.Count > 0)
            {
                return PlaceAxisStations(frame, template, sampleZ, metersPerUnit);
            }

            return PlaceGrid(frame, template, sampleZ, jointMarkersAlongAxisM);
        }

        /// <summary>Places piles for every frame with a legacy piling config.</summary>
        public static List<Pile> PlaceAll(
            IEnumerable<FramePacker.PackedFrame> frames,
            PilingConfig cfg,
            Func<double, double, double?> sampleZ = null)
        {
            if (frames == null) throw new ArgumentNullException(nameof(frames));

            var all = new List<Pile>();
            foreach (var frame in frames)
                all.AddRange(Place(frame, cfg, sampleZ));
            return all;
        }

        /// <summary>Places piles for every frame with a pile template.</summary>
        public static List<Pile> PlaceAll(
            IEnumerable<FramePacker.PackedFrame> frames,
            PileTemplate template,
            Func<double, double, double?> sampleZ = null)
        {
            if (frames == null) throw new ArgumentNullException(nameof(frames));

            var all = new List<Pile>();
            foreach (var frame in frames)
                all.AddRange(Place(frame, template, sampleZ));
            return all;
        }

        /// <summary>
        /// Grid mode: two independent pole run axes (W across the panel, H along
        /// the row) spanning the frame from its first to its third vertex. Joint
        /// piles are added when the template asks for them.
        /// </summary>
        private static List<Pile> PlaceGrid(
            FramePacker.PackedFrame frame,
            PileTemplate template,
            Func<double, double, double?> sampleZ,
            IReadOnlyList<PackAxisMarker> jointMarkersAlongAxisM)
        {
            // Only vertices 0 and 2 span the grid, so this assumes they are opposite corners of
            // the footprint; the other vertices are ignored.
            double x0 = frame.Vertices[0].x;
            double y0 = frame.Vertices[0].y;
            double x1 = frame.Vertices[2].x;
            double y1 = frame.Vertices[2].y;

            // Only the W axis honours SelectedMiddlePole; the H axis never gets an extra middle
            // pole.
            var xs = BuildAxisPositions(x0, x1, template.HorizontalPoleCount,
                template.HorizontalDistancesM, template.SelectedMiddlePole);
            var ys = BuildAxisPositions(y0, y1, template.VerticalPoleCount,
                template.VerticalDistancesM, selectedMiddlePole: false);

            // The inner loop runs over X, so piles are emitted row by row along Y. PileV is the
            // outer index.
            var result = new List<Pile>(xs.Count * ys.Count);
            for (int pileV = 0; pileV < ys.Count; pileV++)
            {
                double py = ys[pileV];
                for (int pileH = 0; pileH < xs.Count; pileH++)
                {
                    double px = xs[pileH];
                    double z;
                    if (sampleZ != null)
                    {
                        double? resolved = sampleZ(px, py);
                        z = resolved ?? 0.0;
                    }
                    else
                    {
                        z = 0.0;
                    }
                    result.Add(new Pile
                    {
                        FrameRow = frame.RowIndex,
                        FrameCol = frame.ColIndex,
                        PileH = pileH,
                        PileV = pileV,
                        IsJointPile = false,
                        PlacementMode = PilePlacementMode.Grid,
                        StationKind = PileStationKind.Bearing,
                        X = px,
                        Y = py,
                        Z = z
                    });
                }
            }

            // Joint piles are appended after the full grid because the proximity check below
            // compares each joint against the grid piles already in the list.
            if (template.ShouldPlacePilesAtJoints)
            {
                AddJointPiles(
                    frame, jointMarkersAlongAxisM, sampleZ,
                    x0, y0, x1, y1, result);
            }

            return result;
        }

        /// <summary>
        /// Adds a support pile at every joint marker that falls within the frame.
        /// Joint piles carry negative PileH / contiguous PileV indices so they
        /// don't collide with the grid indices. Joints with an existing grid pile
        /// within half the marker's gap width are skipped.
        /// </summary>
        private static void AddJointPiles(
            FramePacker.PackedFrame frame,
            IReadOnlyList<PackAxisMarker> markers,
            Func<double, double, double?> sampleZ,
            double x0,
            double y0,
            double x1,
            double y1,
            List<Pile> piles)
        {
            if (markers == null || markers.Count == 0) return;

            // The pile axis is inferred from the frame because markers carry only offsets. An axis
            // that can hold the largest offset is preferred; if neither or both can, the longer
            // side is used.
            bool lengthAxisX = ChooseAxisIsX(markers, x0, y0, x1, y1);
            double axialOrigin = lengthAxisX ? Math.Min(x0, x1) : Math.Min(y0, y1);
            double lengthMax = lengthAxisX ? Math.Max(x0, x1) : Math.Max(y0, y1);
            double perpCenter = lengthAxisX ? (y0 + y1) * 0.5 : (x0 + x1) * 0.5;

            int jointIdx = 0;
            foreach (var m in markers)
            {
                if (m == null) continue;
                // Marker offsets are added to world coordinates without unit conversion. Unlike
                // station mode, this assumes project units are metres.
                double offset = axialOrigin + m.OffsetM;
                if (offset < axialOrigin - 1e-9 || offset > lengthMax + 1e-9)
                    continue;
                // The tolerance has a small floor so that zero-width markers still suppress a
                // joint pile placed exactly on a grid line.
                double tolerance = Math.Max(m.GapWidthM * 0.5, 1e-6);
                // Only the axial coordinate is compared, so any grid pile in that cross-section
                // blocks the joint, whatever its lateral position.
                if (HasGridPileNearAxisOffset(piles, lengthAxisX, offset, tolerance))
                    continue;
                double px = lengthAxisX ? offset : perpCenter;
                double py = lengthAxisX ? perpCenter : offset;
                var pile = new Pile
                {
                    FrameRow = frame.RowIndex,
                    FrameCol = frame.ColIndex,
                    PileH = -1,
                    PileV = jointIdx,
                    IsJointPile = true,
                    JointKind = m.Kind,
                    JointOffsetM = m.OffsetM,
                    PlacementMode = PilePlacementMode.Grid,
                    StationKind = PileStationKind.Joint,
                    X = px,
                    Y = py
                };
                double? z = sampleZ != null ? sampleZ(px, py) : null;
                pile.Z = z ?? 0.0;
                piles.Add(pile);
                jointIdx++;
            }
        }

        /// <summary>
        /// Station mode: walk the template's Stations list; for each station emit
        /// one pile at <c>axisStart ± offsetUnits</c> along the template's station axis,
        /// perpendicular coordinate at the frame midpoint plus the station's
        /// cross-axis offset.
        /// </summary>
        private static List<Pile> PlaceAxisStations(
            FramePacker.PackedFrame frame,
            PileTemplate template,
            Func<double, double, double?> sampleZ,
            double metersPerUnit)
        {
            // Unlike grid mode, station mode tolerates a frame with no vertices and returns no
            // piles for it.
            if (frame.Vertices == null || frame.Vertices.Count == 0)
                return new List<Pile>();

            GetBounds(frame, out double minX, out double minY, out double maxX, out double maxY);

            // A non-positive or near-zero scale falls back to 1 rather than dividing by zero.
            double mpu = metersPerUnit > 1e-12 ? metersPerUnit : 1.0;
            bool axisIsX = template.StationAxis == PileStationAxis.LocalX;
            double axisMin = axisIsX ? minX : minY;
            double axisMax = axisIsX ? maxX : maxY;
            double perpCenter = axisIsX ? (minY + maxY) * 0.5 : (minX + maxX) * 0.5;
            double axisSpan = Math.Abs(axisMax - axisMin);
            // When reversed, stations are measured back from the max end. An offset of 2 on a span
            // of 0 to 10 lands at 8.
            double axisStart = template.ReverseStationStart ? axisMax : axisMin;
            double sign = template.ReverseStationStart ? -1.0 : 1.0;

            var result = new List<Pile>(template.Stations.Count);
            int idx = 0;
            foreach (var st in template.Stations)
            {
                if (st == null) continue;
                // Station offsets are in metres and are converted to project units, the units
                // axisSpan is in.
                double offsetUnits = st.OffsetM / mpu;
                // Stations beyond the frame are dropped. idx advances only for stations that are
                // placed, so PileH stays contiguous.
                if (offsetUnits < -1e-9 || offsetUnits > axisSpan + 1e-9) continue;
                double along = axisStart + sign * offsetUnits;
                double cross = perpCenter + (st.CrossAxisOffsetM / mpu);
                double px = axisIsX ? along : cross;
                double py = axisIsX ? cross : along;
                result.Add(new Pile
                {
                    FrameRow = frame.RowIndex,
                    FrameCol = frame.ColIndex,
                    PileH = idx,
                    PileV = 0,
                    IsJointPile = st.Kind == PileStationKind.Joint,
                    JointKind = st.Kind == PileStationKind.Drive
                        ? PackSegmentKind.Motor
                        : st.Kind == PileStationKind.Joint
                            ? PackSegmentKind.JointGap
                            : PackSegmentKind.Modules,
                    JointOffsetM = st.OffsetM,
                    PlacementMode = PilePlacementMode.AxisStations,
                    StationKind = st.Kind,
                    StationLabel = st.Label ?? "",
                    X = px,
                    Y = py,
                    Z = sampleZ != null ? (sampleZ(px, py) ?? 0.0) : 0.0
                });
                idx++;
            }
            return result;
        }

        /// <summary>
        /// The caller must ensure the frame has at least one vertex, because this reads
        /// Vertices[0].
        /// </summary>
        private static void GetBounds(
            FramePacker.PackedFrame frame,
            out double minX,
            out double minY,
            out double maxX,
            out double maxY)
        {
            minX = maxX = frame.Vertices[0].x;
            minY = maxY = frame.Vertices[0].y;
            foreach (var v in frame.Vertices)
            {
                if (v.x < minX) minX = v.x;
                if (v.x > maxX) maxX = v.x;
                if (v.y < minY) minY = v.y;
                if (v.y > maxY) maxY = v.y;
            }
        }

        private static bool ChooseAxisIsX(
            IReadOnlyList<PackAxisMarker> markers,
            double x0,
            double y0,
            double x1,
            double y1)
        {
            // The offset starts at 0, so negative or empty marker offsets always fit both axes and
            // the decision falls to the longer side.
            double maxOffset = 0.0;
            foreach (var m in markers)
                if (m != null && m.OffsetM > maxOffset) maxOffset = m.OffsetM;
            double lengthX = Math.Abs(x1 - x0);
            double lengthY = Math.Abs(y1 - y0);
            bool xFits = maxOffset <= lengthX + 1e-9;
            bool yFits = maxOffset <= lengthY + 1e-9;
            if (xFits && !yFits) return true;
            if (yFits && !xFits) return false;
            // Equal lengths resolve to X.
            return lengthX >= lengthY;
        }

        private static bool HasGridPileNearAxisOffset(
            IEnumerable<Pile> piles,
            bool axisIsX,
            double axisCoord,
            double tolerance)
        {
            foreach (var p in piles)
            {
                if (p.IsJointPile) continue;
                double coord = axisIsX ? p.X : p.Y;
                if (Math.Abs(coord - axisCoord) < tolerance) return true;
            }
            return false;
        }

        private static List<double> BuildAxisPositions(
            double min,
            double max,
            int count,
            IList<double> distances,
            bool selectedMiddlePole,
            IReadOnlyList<double> extraOffsets = null)
        {
            double span = max - min;
            var positions = new List<double>();

            // Custom distances are used only when there is one more entry than poles (the gaps
            // before, between and after the poles). Negative gaps count as zero. For example count
            // 2 with distances {1,2,1} on a span of 8 gives 1/4 and 3/4 of the way, so positions
            // min+2 and min+6.
            if (distances != null && distances.Count == count + 1)
            {
                double total = 0.0;
                foreach (double d in distances) if (d > 0) total += d;
                if (total > 0.0)
                {
                    double accum = 0.0;
                    for (int i = 0; i < count; i++)
                    {
                        accum += Math.Max(0.0, distances[i]);
                        positions.Add(min + span * accum / total);
                    }
                }
            }
            // This is the fallback when distances are missing, the wrong length or all
            // non-positive. Poles sit at cell centres, so count 4 on a span of 8 gives offsets 1,
            // 3, 5 and 7.
            if (positions.Count == 0)
            {
                for (int i = 0; i < count; i++)
                    positions.Add(min + span * (i + 0.5) / count);
            }

            if (selectedMiddlePole)
                positions.Add((min + max) * 0.5);

            if (extraOffsets != null)
            {
                // Extra offsets are measured from min toward max even when max < min, and any
                // offset beyond the span is dropped.
                double extent = Math.Abs(span);
                double dir = (span >= 0) ? 1.0 : -1.0;
                foreach (double off in extraOffsets)
                {
                    if (off < -1e-9 || off > extent + 1e-9) continue;
                    positions.Add(min + dir * off);
                }
            }

            // Sorting first is required because Deduplicate only compares neighbours. Sorting also
            // puts the middle and extra poles in order, so grid indices follow coordinates and not
            // insertion order.
            positions.Sort();
            return Deduplicate(positions);
        }

        private static List<double> Deduplicate(List<double> sorted)
        {
            var list = new List<double>(sorted.Count);
            foreach (var x in sorted)
            {
                // Positions within 1e-7 of the last kept value are merged, and the first one is
                // kept.
                if (list.Count == 0 || Math.Abs(list[list.Count - 1] - x) > 1e-7)
                    list.Add(x);
            }
            return list;
        }
    }
}
