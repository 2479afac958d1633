/*
 * Merges tracker axis segments that lie on the same physical row into single rows.
 * ClusterPhysicalRows finds one dominant direction for the whole input and rotates every segment
 * into a frame where u runs along it and t across it. It then walks the segments in order of t and
 * greedily attaches each one to the nearest cluster that is close across the axis, nearly
 * parallel, and overlapping or near along it. Each cluster keeps running u extents, a
 * chord-weighted centre line, a doubled-angle direction sum and the collected rack segments, and
 * is finally rotated back into one output row.
 */
using System;
using System.Collections.Generic;

namespace ObteVio.CombinerPlacement
{
    /// <summary>
    /// Collapses near-parallel, overlapping tracker segments into one TrackerRowInputXY
    /// per physical tracker row.
    /// </summary>
    public static class TrackerRowClusterer
    {
        /// <summary>
        /// Floor for the cross-axis distance within which two segments count as one row, used when
        /// chords are small or unknown.
        /// </summary>
        private const double MinSameRowToleranceFt = 2.0;
        /// <summary>
        /// Largest undirected angle difference, about 6.9 degrees, allowed between a segment and a
        /// cluster's mean direction.
        /// </summary>
        private const double AngleToleranceRad = 0.12;
        /// <summary>
        /// Largest gap along the axis between a segment's span and a cluster's span that still lets
        /// them join.
        /// </summary>
        private const double MaxSameRowAlongGapFt = 150.0;

        /// <summary>
        /// Returns one merged row per cluster, ordered by cross-axis position and then by start
        /// along the axis; null and zero-length inputs contribute nothing.
        /// </summary>
        public static List<TrackerRowInputXY> ClusterPhysicalRows(
            IReadOnlyList<TrackerRowInputXY> trackerRows)
        {
            var clusters = new List<TrackerRowInputXY>();
            if (trackerRows == null || trackerRows.Count == 0) return clusters;

            // Projects every segment into one shared frame, where u runs along the dominant axis
            // and t across it.
            double axis = ResolveDominantAxis(trackerRows);
            double cs = Math.Cos(axis);
            double sn = Math.Sin(axis);
            var projected = new List<ProjectedTracker>();

            for (int i = 0; i < trackerRows.Count; i++)
            {
                var row = trackerRows[i];
                if (row == null) continue;
                double u0, t0, u1, t1;
                Project(row.AxisStart, cs, sn, out u0, out t0);
                Project(row.AxisEnd, cs, sn, out u1, out t1);
                double dx = row.AxisEnd.X - row.AxisStart.X;
                double dy = row.AxisEnd.Y - row.AxisStart.Y;
                // Zero-length segments are skipped because they have no direction.
                if (dx * dx + dy * dy < 1e-9) continue;
                // Storing MinU and MaxU in order makes a segment drawn end-to-start cover the same
                // span as one drawn start-to-end.
                projected.Add(new ProjectedTracker
                {
                    Row = row,
                    MinU = Math.Min(u0, u1),
                    MaxU = Math.Max(u0, u1),
                    CenterT = 0.5 * (t0 + t1),
                    Theta = NormalizeUndirectedAngle(Math.Atan2(dy, dx)),
                    ChordWidth = row.ChordWidth
                });
            }
            // Input made only of null or zero-length rows ends here with an empty result.
            if (projected.Count == 0) return clusters;

            // Sorting by CenterT lets FindCluster scan recent clusters backward and stop early.
            projected.Sort(delegate (ProjectedTracker a, ProjectedTracker b)
            {
                // Ties on CenterT fall back to MinU, so rows sharing a centre line are taken in
                // order along the axis.
                int c = a.CenterT.CompareTo(b.CenterT);
                if (c != 0) return c;
                return a.MinU.CompareTo(b.MinU);
            });

            var active = new List<RowCluster>();
            for (int i = 0; i < projected.Count; i++)
            {
                var tracker = projected[i];
                // Assignment is greedy and final: a tracker joins at most one cluster and is never
                // moved, so input order after sorting affects the result.
                RowCluster target = FindCluster(active, tracker);
                if (target == null)
                {
                    target = new RowCluster();
                    active.Add(target);
                }
                AddToCluster(target, tracker);
            }

            // Cluster centres shift as members are added, so the clusters are sorted again before
            // numbering.
            active.Sort(delegate (RowCluster a, RowCluster b)
            {
                int c = a.CenterT.CompareTo(b.CenterT);
                if (c == 0) return a.MinU.CompareTo(b.MinU);
                return c;
            });

            for (int i = 0; i < active.Count; i++)
            {
                var cluster = active[i];
                // Each output row runs from the cluster's MinU to its MaxU on its weighted centre
                // line, so the axis points along the dominant direction. For example, the first
                // cluster with three members gets the handle "physical-row-0 (3 trackers)".
                clusters.Add(new TrackerRowInputXY
                {
                    Handle = "physical-row-" + i.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)
                        + " (" + cluster.Items.Count.ToString(
                            System.Globalization.CultureInfo.InvariantCulture)
                        + " trackers)",
                    AxisStart = PointFromFrame(cluster.MinU, cluster.CenterT, cs, sn),
                    AxisEnd = PointFromFrame(cluster.MaxU, cluster.CenterT, cs, sn),
                    ChordWidth = ResolveClusterChordWidth(cluster),
                    RackSegments = cluster.RackSegments
                });
            }
            return clusters;
        }

        /// <summary>
        /// Upper median of the positive chord widths, or 0 when none is known.
        /// </summary>
        public static double EstimateTypicalChordWidthFt(
            IReadOnlyList<TrackerRowInputXY> trackerRows)
        {
            if (trackerRows == null || trackerRows.Count == 0) return 0.0;
            var widths = new List<double>();
            for (int i = 0; i < trackerRows.Count; i++)
            {
                var row = trackerRows[i];
                if (row != null && row.ChordWidth > 1e-9) widths.Add(row.ChordWidth);
            }
            if (widths.Count == 0) return 0.0;
            widths.Sort();
            // Picks index Count / 2 of the sorted widths, so widths 5 and 7 give 7, and 4, 6, 8
            // give 6.
            return widths[widths.Count / 2];
        }

        /// <summary>
        /// When only one chord is known it is used. Example: chords 6 and 8 give 3; chords 0 and 0
        /// give 2.
        /// </summary>
        public static double SamePhysicalRowToleranceFt(double chordA, double chordB)
        {
            // Half the smaller known chord width, never below the minimum tolerance.
            double chord;
            if (chordA > 1e-9 && chordB > 1e-9) chord = Math.Min(chordA, chordB);
            else chord = Math.Max(chordA, chordB);
            // Zero or negative chords count as unknown; with both unknown the minimum tolerance is
            // returned. Chords 0 and 5 give max(2, 2.5) = 2.5.
            if (chord <= 1e-9) return MinSameRowToleranceFt;
            return Math.Max(MinSameRowToleranceFt, chord * 0.5);
        }

        /// <summary>
        /// Returns the matching cluster with the smallest cross-axis distance, or null when none
        /// passes the distance, angle and along-axis tests.
        /// </summary>
        private static RowCluster FindCluster(List<RowCluster> clusters, ProjectedTracker tracker)
        {
            RowCluster best = null;
            double bestCross = double.MaxValue;
            // Scans newest first; once a cluster lies more than twice the tolerance below the
            // tracker, older ones are assumed farther still and the scan stops.
            for (int i = clusters.Count - 1; i >= 0; i--)
            {
                var existing = clusters[i];
                // A MinChordWidth still at double.MaxValue means no member had a positive chord,
                // so 0 is passed to mark it as unknown.
                double tolerance = SamePhysicalRowToleranceFt(
                    existing.MinChordWidth < double.MaxValue ? existing.MinChordWidth : 0.0,
                    tracker.ChordWidth);
                double crossDist = Math.Abs(tracker.CenterT - existing.CenterT);
                if (crossDist > tolerance)
                {
                    // Clusters lying above the tracker are skipped but never end the scan; only a
                    // cluster far below it stops the loop.
                    if (tracker.CenterT > existing.CenterT && crossDist > tolerance * 2.0) break;
                    continue;
                }
                // The tracker is compared with the cluster's mean direction, not with each
                // member's angle.
                if (AngleDiffUndirected(existing.Theta, tracker.Theta) > AngleToleranceRad) continue;
                // Segments up to MaxSameRowAlongGapFt apart along the axis still join one row.
                bool overlaps = tracker.MinU <= existing.MaxU + MaxSameRowAlongGapFt
                                && tracker.MaxU >= existing.MinU - MaxSameRowAlongGapFt;
                if (!overlaps) continue;
                // The strict comparison keeps the first cluster met on a tie, which is the newest
                // because the scan runs backward.
                if (crossDist < bestCross)
                {
                    bestCross = crossDist;
                    best = existing;
                }
            }
            return best;
        }

        /// <summary>
        /// CenterT is recomputed as a chord-weighted mean over all items, each weight at least 1,
        /// so narrow or unknown chords still count.
        /// </summary>
        private static void AddToCluster(RowCluster cluster, ProjectedTracker tracker)
        {
            // The tracker is added before the mean is recomputed, so the loop always sees at least
            // one item.
            cluster.Items.Add(tracker);
            // The same weight floor is applied to the angle sums below.
            double weight = Math.Max(tracker.ChordWidth, 1.0);
            double totalWeight = 0.0;
            double weightedT = 0.0;
            for (int i = 0; i < cluster.Items.Count; i++)
            {
                var item = cluster.Items[i];
                double w = Math.Max(item.ChordWidth, 1.0);
                totalWeight += w;
                weightedT += item.CenterT * w;
            }
            // Example: members at t 0 with chord 6 and at t 1 with chord 2 give (0 * 6 + 1 * 2) /
            // 8 = 0.25.
            cluster.CenterT = totalWeight > 1e-9 ? weightedT / totalWeight : tracker.CenterT;

            // MinU and MaxU start at double.MaxValue and double.MinValue, so the first tracker
            // sets both directly.
            cluster.MinU = Math.Min(cluster.MinU, tracker.MinU);
            cluster.MaxU = Math.Max(cluster.MaxU, tracker.MaxU);
            // Non-positive chords leave MinChordWidth unchanged, so it stays at its sentinel until
            // a real width arrives.
            if (tracker.ChordWidth > 1e-9)
                cluster.MinChordWidth = Math.Min(cluster.MinChordWidth, tracker.ChordWidth);
            // Rack segments are gathered per member in arrival order, the same order as Items.
            AddRackSegments(cluster.RackSegments, tracker.Row);

            // Axis-doubled average so opposite directions along the same axis agree.
            cluster.AngleX += Math.Cos(2.0 * tracker.Theta) * weight;
            cluster.AngleY += Math.Sin(2.0 * tracker.Theta) * weight;
        }

        /// <summary>
        /// A row's own rack segments are carried through when present; otherwise the row itself
        /// becomes one segment.
        /// </summary>
        private static void AddRackSegments(List<TrackerRackSegmentXY> target, TrackerRowInputXY row)
        {
            // Null segments inside a row's list are dropped; the row is not turned into a segment
            // in that case.
            if (target == null || row == null) return;
            if (row.RackSegments != null && row.RackSegments.Count > 0)
            {
                for (int i = 0; i < row.RackSegments.Count; i++)
                {
                    var segment = row.RackSegments[i];
                    if (segment != null) target.Add(segment);
                }
                return;
            }
            // The fallback segment takes the row's handle, axis and chord unchanged.
            target.Add(new TrackerRackSegmentXY
            {
                Handle = row.Handle,
                AxisStart = row.AxisStart,
                AxisEnd = row.AxisEnd,
                ChordWidth = row.ChordWidth
            });
        }

        /// <summary>
        /// One segment's values in the shared frame: its span along u, the mean t of its two ends,
        /// and its undirected angle in [0, pi).
        /// </summary>
        private sealed class ProjectedTracker
        {
            public TrackerRowInputXY Row;
            public double MinU;
            public double MaxU;
            public double CenterT;
            public double Theta;
            public double ChordWidth;
        }

        /// <summary>
        /// Running state of one physical row; Items, extents, CenterT, MinChordWidth and the angle
        /// sums are all updated together in AddToCluster.
        /// </summary>
        private sealed class RowCluster
        {
            public readonly List<ProjectedTracker> Items = new List<ProjectedTracker>();
            public readonly List<TrackerRackSegmentXY> RackSegments = new List<TrackerRackSegmentXY>();
            public double MinU = double.MaxValue;
            public double MaxU = double.MinValue;
            public double CenterT;
            public double MinChordWidth = double.MaxValue;
            public double AngleX;
            public double AngleY;

            public double Theta
            {
                get
                {
                    // With no usable angle the cluster axis defaults to 0.
                    if (Math.Abs(AngleX) < 1e-9 && Math.Abs(AngleY) < 1e-9) return 0.0;
                    // Halving the angle of the doubled sum undoes the doubling and gives a
                    // direction in [0, pi).
                    return NormalizeUndirectedAngle(0.5 * Math.Atan2(AngleY, AngleX));
                }
            }
        }

        /// <summary>
        /// Upper median of the members' positive chords, by the same rule as
        /// EstimateTypicalChordWidthFt; widths 4, 6, 8, 10 give 8.
        /// </summary>
        private static double ResolveClusterChordWidth(RowCluster cluster)
        {
            if (cluster == null || cluster.Items.Count == 0) return 0.0;
            var widths = new List<double>();
            for (int i = 0; i < cluster.Items.Count; i++)
            {
                double w = cluster.Items[i].ChordWidth;
                if (w > 1e-9) widths.Add(w);
            }
            if (widths.Count == 0) return 0.0;
            widths.Sort();
            return widths[widths.Count / 2];
        }

        /// <summary>
        /// Length-weighted mean direction of all usable rows on doubled angles. Example: equal
        /// segments at 10 and 170 degrees double to 20 and 340, whose sines cancel, giving an axis
        /// of 0. Equal segments at 0 and 90 degrees cancel fully and also return 0.
        /// </summary>
        private static double ResolveDominantAxis(IReadOnlyList<TrackerRowInputXY> rows)
        {
            double sumCos2 = 0.0;
            double sumSin2 = 0.0;
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                if (r == null) continue;
                double dx = r.AxisEnd.X - r.AxisStart.X;
                double dy = r.AxisEnd.Y - r.AxisStart.Y;
                double len2 = dx * dx + dy * dy;
                if (len2 < 1e-9) continue;
                double theta = NormalizeUndirectedAngle(Math.Atan2(dy, dx));
                double weight = Math.Sqrt(len2);
                sumCos2 += Math.Cos(2.0 * theta) * weight;
                sumSin2 += Math.Sin(2.0 * theta) * weight;
            }
            if (Math.Abs(sumCos2) < 1e-9 && Math.Abs(sumSin2) < 1e-9) return 0.0;
            return NormalizeUndirectedAngle(0.5 * Math.Atan2(sumSin2, sumCos2));
        }

        /// <summary>
        /// Rotates a point into the frame whose u axis is (cs, sn) and whose t axis is (-sn, cs).
        /// For an axis of 90 degrees, point (3, 5) gives u = 5 and t = -3.
        /// </summary>
        private static void Project(XY p, double cs, double sn, out double u, out double t)
        {
            u = p.X * cs + p.Y * sn;
            t = p.X * -sn + p.Y * cs;
        }

        /// <summary>
        /// Inverse of Project: u = 5 and t = -3 with the 90 degree axis give back (3, 5).
        /// </summary>
        private static XY PointFromFrame(double u, double t, double cs, double sn)
        {
            return new XY(cs * u + -sn * t, sn * u + cs * t);
        }

        /// <summary>
        /// Angles pi apart are the same line, so the result lies in [0, pi/2]; 0.05 and 3.10 differ
        /// by about 0.09, inside the angle tolerance.
        /// </summary>
        private static double AngleDiffUndirected(double a, double b)
        {
            double d = Math.Abs(NormalizeUndirectedAngle(a) - NormalizeUndirectedAngle(b));
            return Math.Min(d, Math.PI - d);
        }

        /// <summary>
        /// Folds an angle into [0, pi) by adding or removing whole multiples of pi, so opposite
        /// directions map to one value.
        /// </summary>
        private static double NormalizeUndirectedAngle(double angle)
        {
            const double pi = Math.PI;
            while (angle < 0) angle += pi;
            while (angle >= pi) angle -= pi;
            return angle;
        }
    }
}
