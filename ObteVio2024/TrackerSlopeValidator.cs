/*
 * Checks tracker rows against the slope limits of a FramePreset, reading terrain heights through a
 * TerrainGridInterpolator. Validate splits one row's axis into equal segments, measures each
 * segment's rise over its run in metres, records segments that exceed the axial limit, and then
 * proposes split fractions. ValidateRows runs Validate on every row. It then projects all rows
 * onto one shared axis direction and pairs each row with its nearest overlapping neighbour across
 * that axis. For each pair it samples the terrain between the two rows to find cross-axis percent
 * and row-to-row degree exceedances. Rows are never modified; results go only into the returned
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObteVio
{
    /// <summary>
    /// Validates generated mounting-rail tracker rows against the active
    /// frame preset's terrain-follow slope limits. This class contains
    /// no AutoCAD dependencies.
    /// </summary>
    public class TrackerSlopeValidator
    {
        /// <summary>
        /// Tolerance for degenerate lengths and for comparing slopes with limits, so a slope that
        /// equals its limit within rounding is not reported.
        /// </summary>
        private const double Epsilon = 1e-9;
        /// <summary>
        /// Segment count used when a row has no module slots.
        /// </summary>
        private const int DefaultAxialSegments = 16;
        /// <summary>
        /// Upper bound on axial segments per row, which caps the terrain lookups in one Validate
        /// call at 128.
        /// </summary>
        private const int MaxAxialSegments = 64;
        /// <summary>
        /// Five stations place samples at fractions 0, 0.25, 0.5, 0.75 and 1 of the shared overlap
        /// between two rows.
        /// </summary>
        private const int CrossAxisSampleStations = 5;

        private readonly FramePreset _preset;

        public TrackerSlopeValidator()
            : this(new FramePreset())
        {
        }

        public TrackerSlopeValidator(FramePreset preset)
        {
            // A null preset falls back to a default FramePreset, so later reads of the limits
            // never meet null.
            _preset = preset ?? new FramePreset();
        }

        /// <summary>
        /// Validate one tracker row's along-axis slope and emit recommended
        /// split fractions for the row.
        /// </summary>
        public TrackerSlopeReport Validate(TrackerRow row, TerrainGridInterpolator terrain)
        {
            if (row == null)
                throw new ArgumentNullException(nameof(row));
            if (terrain == null)
                throw new ArgumentNullException(nameof(terrain));

            var report = new TrackerSlopeReport(row);
            // Each segment is measured from its own two endpoint heights, so more segments catch
            // shorter steep stretches.
            int segments = AxialSegmentCount(row);

            for (int i = 0; i < segments; i++)
            {
                // Adjacent segments share endpoints: with 16 segments, segment 3 spans fractions
                // 0.1875 to 0.25.
                double startFraction = (double)i / segments;
                double endFraction = (double)(i + 1) / segments;

                var p1 = PointAt(row, startFraction);
                var p2 = PointAt(row, endFraction);
                double? z1 = terrain.InterpolateZ(p1.X, p1.Y);
                double? z2 = terrain.InterpolateZ(p2.X, p2.Y);

                // A segment with either end off the terrain is skipped and is not counted in
                // AxialSegmentsChecked.
                if (!z1.HasValue || !z2.HasValue)
                    continue;

                // The run is the planar distance scaled to metres; the rise uses the Z values as
                // returned, with no scaling.
                double runMeters = Distance(p1, p2) * terrain.MetersPerUnit;
                // A zero-length row gives zero runs, so all of its segments are skipped here.
                if (runMeters <= Epsilon)
                    continue;

                // Rise is absolute, so uphill and downhill read the same. Example: a 2 m rise over
                // a 50 m run gives 4 percent, and atan(0.04) gives about 2.29 degrees.
                double rise = Math.Abs(z2.Value - z1.Value);
                double slopePct = rise / runMeters * 100.0;
                double slopeDeg = Math.Atan(slopePct / 100.0) * 180.0 / Math.PI;
                report.AxialSegmentsChecked++;

                // Only the percent value is compared with the axial limit; the degree value is
                // stored for reporting.
                if (slopePct > _preset.MaxAxialSlopePct + Epsilon)
                {
                    report.AxialViolations.Add(new TrackerSlopeViolation
                    {
                        Type = TrackerSlopeViolationType.Axial,
                        RowIndex = row.RowIndex,
                        SegmentIndex = i,
                        StartFraction = startFraction,
                        EndFraction = endFraction,
                        SlopePercent = slopePct,
                        SlopeDegrees = slopeDeg,
                        Limit = _preset.MaxAxialSlopePct,
                        X0 = p1.X,
                        Y0 = p1.Y,
                        X1 = p2.X,
                        Y1 = p2.Y
                    });
                }
            }

            // Split fractions are added after every segment is checked, because they may be drawn
            // from the collected violations.
            AddRecommendedSplitFractions(row, report);
            return report;
        }

        /// <summary>
        /// Validate all rows, then sample adjacent rows along the array cross
        /// axis to find cross-axis and row-to-row terrain angle exceedances.
        /// The report is detect-only.
        /// </summary>
        public TrackerSlopeBatchReport ValidateRows(
            IReadOnlyList<TrackerRow> rows,
            TerrainGridInterpolator terrain)
        {
            if (rows == null)
                throw new ArgumentNullException(nameof(rows));
            if (terrain == null)
                throw new ArgumentNullException(nameof(terrain));

            // A null entry in rows makes Validate throw, which ends the whole batch.
            var batch = new TrackerSlopeBatchReport { TrackerCount = rows.Count };

            foreach (var row in rows)
            {
                var report = Validate(row, terrain);
                batch.RowReports.Add(report);
                // Rows whose segments all lie off the terrain, or whose axis has zero length, do
                // not add to AxialRowsChecked.
                if (report.AxialSegmentsChecked > 0)
                    batch.AxialRowsChecked++;
            }

            // Pairing needs all rows projected onto one common direction first, so that distances
            // and overlaps between rows are comparable.
            var projections = BuildRowProjections(rows);
            var pairs = BuildAdjacentCrossAxisPairs(projections);
            foreach (var pair in pairs)
                ValidateCrossAxisPair(pair.A, pair.B, terrain, batch);

            return batch;
        }

        /// <summary>
        /// Convert a packed frame into a TrackerRow. The axis runs from the
        /// midpoint of the first two vertices to the midpoint of the last two.
        /// </summary>
        public static TrackerRow FromPackedFrame(
            FramePacker.PackedFrame frame,
            FramePreset preset,
            double metersPerUnit)
        {
            if (frame == null)
                throw new ArgumentNullException(nameof(frame));
            if (frame.Vertices == null || frame.Vertices.Count < 4)
                throw new ArgumentException("Frame must contain four vertices.", nameof(frame));
            // A non-positive scale falls back to 1, which treats drawing units as metres.
            if (metersPerUnit <= 0.0)
                metersPerUnit = 1.0;

            var a = frame.Vertices[0];
            var b = frame.Vertices[1];
            var c = frame.Vertices[2];
            var d = frame.Vertices[3];
            // Example: vertices (0,0), (0,2), (10,2), (10,0) give an axis from (0,1) to (10,1), 10
            // units long.
            var axisStart = ((a.x + b.x) * 0.5, (a.y + b.y) * 0.5);
            var axisEnd = ((c.x + d.x) * 0.5, (c.y + d.y) * 0.5);
            double lengthM = Distance(axisStart, axisEnd) * metersPerUnit;

            // ModuleSlots comes from the preset's Columns. It is 0 when the preset is null or when
            // Columns is negative.
            return new TrackerRow
            {
                AxisStart = axisStart,
                AxisEnd = axisEnd,
                ModuleSlots = Math.Max(0, preset?.Columns ?? 0),
                LengthMeters = lengthM,
                RailOverhangM = 0.0,
                RowIndex = frame.RowIndex
            };
        }

        private static int AxialSegmentCount(TrackerRow row)
        {
            // A null TerrainFollowing counts as one part. Example: PartsCount 3 with ModuleSlots 0
            // gives max(3, 16) = 16 segments. ModuleSlots 100 gives 100, which is capped to 64.
            int splitParts = Math.Max(1, row.TerrainFollowing?.PartsCount ?? 1);
            int moduleParts = row.ModuleSlots > 0 ? row.ModuleSlots : DefaultAxialSegments;
            int desired = Math.Max(splitParts, moduleParts);
            return Math.Max(1, Math.Min(MaxAxialSegments, desired));
        }

        private static void AddRecommendedSplitFractions(
            TrackerRow row,
            TrackerSlopeReport report)
        {
            int parts = Math.Max(1, row.TerrainFollowing?.PartsCount ?? 1);
            // A preset split count takes priority: 4 parts give 0.25, 0.5 and 0.75, whatever the
            // violations are.
            if (parts > 1)
            {
                for (int i = 1; i < parts; i++)
                    report.RecommendedSplitFractions.Add((double)i / parts);
                return;
            }

            // Otherwise the end fractions of violations are used in segment order, and at most
            // three are kept.
            foreach (var violation in report.AxialViolations)
            {
                if (report.RecommendedSplitFractions.Count >= 3)
                    return;
                double fraction = violation.EndFraction;
                // Fractions at 0 or 1 are the row ends, not split points, so the last segment's
                // end of 1.0 is never proposed.
                if (fraction <= Epsilon || fraction >= 1.0 - Epsilon)
                    continue;
                if (!ContainsClose(report.RecommendedSplitFractions, fraction))
                    report.RecommendedSplitFractions.Add(fraction);
            }
        }

        /// <summary>
        /// Linear scan with a fixed 1e-6 tolerance. The list it searches holds at most three values
        /// when called.
        /// </summary>
        private static bool ContainsClose(List<double> values, double value)
        {
            foreach (double existing in values)
            {
                if (Math.Abs(existing - value) < 1e-6)
                    return true;
            }
            return false;
        }

        private static List<RowProjection> BuildRowProjections(IReadOnlyList<TrackerRow> rows)
        {
            var projections = new List<RowProjection>();
            // Shared axis direction, set from the first row with a usable axis. The initial (0,1)
            // is never used for a projection, because skipped rows continue before it is read.
            double refX = 0.0;
            double refY = 1.0;
            bool hasRef = false;

            foreach (var row in rows)
            {
                // Rows with a zero-length axis are left out here, so they never take part in
                // pairing.
                if (!TryUnit(row, out double ux, out double uy))
                    continue;

                if (!hasRef)
                {
                    refX = ux;
                    refY = uy;
                    hasRef = true;
                }
                else if (ux * refX + uy * refY < 0.0)
                {
                    ux = -ux;
                    uy = -uy;
                }

                var center = Center(row);
                // Every row is projected onto the shared reference direction, not its own, so the
                // ranges of different rows lie on one scale. Min and Max order them because a row
                // drawn the other way projects its start higher.
                double axisStartProj = row.AxisStart.X * refX + row.AxisStart.Y * refY;
                double axisEndProj = row.AxisEnd.X * refX + row.AxisEnd.Y * refY;
                // The cross direction is the reference turned 90 degrees counter-clockwise.
                // Example: reference (1,0) gives cross (0,1), so a row centred at y=10 has a cross
                // projection of 10.
                double crossX = -refY;
                double crossY = refX;
                double crossProjection = center.X * crossX + center.Y * crossY;
                projections.Add(new RowProjection
                {
                    Row = row,
                    AxisX = refX,
                    AxisY = refY,
                    CrossX = crossX,
                    CrossY = crossY,
                    CrossProjection = crossProjection,
                    AxisStartProjection = axisStartProj,
                    AxisEndProjection = axisEndProj,
                    AxisMin = Math.Min(axisStartProj, axisEndProj),
                    AxisMax = Math.Max(axisStartProj, axisEndProj)
                });
            }

            return projections;
        }

        /// <summary>
        /// Match each projected row to its nearest higher cross-axis row with
        /// at least 25% overlap along the array axis.
        /// </summary>
        private static List<RowPair> BuildAdjacentCrossAxisPairs(List<RowProjection> rows)
        {
            var pairs = new List<RowPair>();
            // The keys ignore order, so each pair of row indices enters the result at most once.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            for (int i = 0; i < rows.Count; i++)
            {
                RowProjection best = null;
                double bestDistance = double.MaxValue;
                var current = rows[i];

                for (int j = 0; j < rows.Count; j++)
                {
                    if (i == j)
                        continue;

                    var candidate = rows[j];
                    // Only rows strictly on the positive cross side can be candidates, and each
                    // must be nearer than the best so far. On equal distance, the first one found
                    // is kept.
                    double cross = candidate.CrossProjection - current.CrossProjection;
                    if (cross <= Epsilon || cross >= bestDistance)
                        continue;

                    double overlap = AxisOverlap(current, candidate);
                    // Example: spans of 40 and 100 need at least 10 units of shared axis range.
                    double needed = Math.Min(current.AxisSpan, candidate.AxisSpan) * 0.25;
                    if (overlap <= Epsilon || overlap < needed)
                        continue;

                    best = candidate;
                    bestDistance = cross;
                }

                // The row with the greatest cross projection, or one with no overlapping
                // neighbour, gets no pair of its own.
                if (best == null)
                    continue;

                string key = PairKey(current.Row.RowIndex, best.Row.RowIndex);
                if (!seen.Add(key))
                    continue;

                pairs.Add(new RowPair { A = current, B = best });
            }

            return pairs;
        }

        private void ValidateCrossAxisPair(
            RowProjection a,
            RowProjection b,
            TerrainGridInterpolator terrain,
            TrackerSlopeBatchReport batch)
        {
            // Overlap is recomputed from the projections. Pairs from BuildAdjacentCrossAxisPairs
            // always pass this check, since they needed positive overlap.
            double overlapStart = Math.Max(a.AxisMin, b.AxisMin);
            double overlapEnd = Math.Min(a.AxisMax, b.AxisMax);
            double overlap = overlapEnd - overlapStart;
            if (overlap <= Epsilon)
                return;

            bool foundSample = false;
            int worstStation = -1;
            double worstSlopePct = 0.0;
            double worstSlopeDeg = 0.0;
            (double X, double Y) worstP1 = (0.0, 0.0);
            (double X, double Y) worstP2 = (0.0, 0.0);

            for (int i = 0; i < CrossAxisSampleStations; i++)
            {
                // Example: an overlap from 20 to 60 gives stations 20, 30, 40, 50 and 60.
                double alpha = i / (double)(CrossAxisSampleStations - 1);
                double station = overlapStart + overlap * alpha;
                // Each station maps back to a clamped fraction along each row, so the two sample
                // points face each other across the gap between the rows.
                double fa = FractionForAxisStation(a, station);
                double fb = FractionForAxisStation(b, station);
                var p1 = PointAt(a.Row, fa);
                var p2 = PointAt(b.Row, fb);
                double? z1 = terrain.InterpolateZ(p1.X, p1.Y);
                double? z2 = terrain.InterpolateZ(p2.X, p2.Y);

                if (!z1.HasValue || !z2.HasValue)
                    continue;

                // The run is the planar distance between the two rows' points, so the slope is the
                // terrain gradient between the rows at that station.
                double runMeters = Distance(p1, p2) * terrain.MetersPerUnit;
                if (runMeters <= Epsilon)
                    continue;

                double slopePct = Math.Abs(z2.Value - z1.Value)
                    / runMeters * 100.0;
                double slopeDeg = Math.Atan(slopePct / 100.0) * 180.0 / Math.PI;
                foundSample = true;
                // Only the steepest station is kept, and both limits are then judged against that
                // single sample.
                if (slopePct > worstSlopePct)
                {
                    worstSlopePct = slopePct;
                    worstSlopeDeg = slopeDeg;
                    worstStation = i;
                    worstP1 = p1;
                    worstP2 = p2;
                }
            }

            // A pair with no station on the terrain is not counted.
            if (!foundSample)
                return;

            // Both counters move together, because every counted pair is checked against both
            // limits.
            batch.CrossAxisPairsChecked++;
            batch.RowToRowPairsChecked++;
            if (worstSlopePct > _preset.MaxCrossAxisSlopePct + Epsilon)
            {
                batch.CrossAxisViolations.Add(new TrackerSlopeViolation
                {
                    Type = TrackerSlopeViolationType.CrossAxis,
                    RowIndex = a.Row.RowIndex,
                    OtherRowIndex = b.Row.RowIndex,
                    SegmentIndex = worstStation,
                    SlopePercent = worstSlopePct,
                    SlopeDegrees = worstSlopeDeg,
                    Limit = _preset.MaxCrossAxisSlopePct,
                    X0 = worstP1.X,
                    Y0 = worstP1.Y,
                    X1 = worstP2.X,
                    Y1 = worstP2.Y
                });
            }

            // The row-to-row limit is in degrees and is checked on the same worst sample, so one
            // pair can appear in both violation lists.
            if (worstSlopeDeg > _preset.MaxRowToRowSlopeDeg + Epsilon)
            {
                batch.RowToRowAngleViolations.Add(new TrackerSlopeViolation
                {
                    Type = TrackerSlopeViolationType.RowToRowAngle,
                    RowIndex = a.Row.RowIndex,
                    OtherRowIndex = b.Row.RowIndex,
                    SegmentIndex = worstStation,
                    SlopePercent = worstSlopePct,
                    SlopeDegrees = worstSlopeDeg,
                    Limit = _preset.MaxRowToRowSlopeDeg,
                    X0 = worstP1.X,
                    Y0 = worstP1.Y,
                    X1 = worstP2.X,
                    Y1 = worstP2.Y
                });
            }
        }

        private static double FractionForAxisStation(RowProjection row, double station)
        {
            // The span is negative when the row runs against the reference direction. Dividing by
            // the signed span still maps the start to 0 and the end to 1. Example: start 50, end
            // 10 and station 20 give (20-50)/(-40) = 0.75.
            double span = row.AxisEndProjection - row.AxisStartProjection;
            if (Math.Abs(span) <= Epsilon)
                return 0.0;

            double fraction = (station - row.AxisStartProjection) / span;
            if (fraction < 0.0)
                return 0.0;
            if (fraction > 1.0)
                return 1.0;
            return fraction;
        }

        /// <summary>
        /// The result is negative when the ranges do not meet; callers treat any value at or below
        /// Epsilon as no overlap.
        /// </summary>
        private static double AxisOverlap(RowProjection a, RowProjection b)
        {
            return Math.Min(a.AxisMax, b.AxisMax) - Math.Max(a.AxisMin, b.AxisMin);
        }

        /// <summary>
        /// Normalises the axis direction. A zero-length axis sets both outputs to 0 and returns
        /// false.
        /// </summary>
        private static bool TryUnit(TrackerRow row, out double ux, out double uy)
        {
            ux = row.AxisEnd.X - row.AxisStart.X;
            uy = row.AxisEnd.Y - row.AxisStart.Y;
            double len = Math.Sqrt(ux * ux + uy * uy);
            if (len <= Epsilon)
            {
                ux = 0.0;
                uy = 0.0;
                return false;
            }
            ux /= len;
            uy /= len;
            return true;
        }

        private static (double X, double Y) Center(TrackerRow row)
        {
            return ((row.AxisStart.X + row.AxisEnd.X) * 0.5,
                    (row.AxisStart.Y + row.AxisEnd.Y) * 0.5);
        }

        /// <summary>
        /// Linear interpolation: fraction 0 gives AxisStart and fraction 1 gives AxisEnd. Callers
        /// pass values in 0..1.
        /// </summary>
        private static (double X, double Y) PointAt(TrackerRow row, double fraction)
        {
            return (
                row.AxisStart.X + (row.AxisEnd.X - row.AxisStart.X) * fraction,
                row.AxisStart.Y + (row.AxisEnd.Y - row.AxisStart.Y) * fraction);
        }

        private static double Distance((double X, double Y) a, (double X, double Y) b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static string PairKey(int a, int b)
        {
            // The smaller index goes first, so (7,3) and (3,7) both give "3:7". The invariant
            // culture keeps the digits plain.
            if (a > b)
            {
                int tmp = a;
                a = b;
                b = tmp;
            }
            return a.ToString(CultureInfo.InvariantCulture) + ":" + b.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Per-row geometry measured on the shared reference direction. AxisSpan is the row's
        /// extent along that direction.
        /// </summary>
        private sealed class RowProjection
        {
            public TrackerRow Row { get; set; }
            public double AxisX { get; set; }
            public double AxisY { get; set; }
            public double CrossX { get; set; }
            public double CrossY { get; set; }
            public double CrossProjection { get; set; }
            public double AxisStartProjection { get; set; }
            public double AxisEndProjection { get; set; }
            public double AxisMin { get; set; }
            public double AxisMax { get; set; }
            public double AxisSpan { get { return AxisMax - AxisMin; } }
        }

        private sealed class RowPair
        {
            public RowProjection A { get; set; }
            public RowProjection B { get; set; }
        }
    }
}
