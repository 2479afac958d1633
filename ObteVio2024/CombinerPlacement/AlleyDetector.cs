using System;
using System.Collections.Generic;

namespace ObteVio.CombinerPlacement
{
    /// <summary>
    /// Detects inner-row and inter-group / road alleys from a Modeling layout.
    ///
    /// • Inner-row alley:  perpendicular gap between two adjacent sets of
    ///   panel centers within a single group, where each set spans ~ one
    ///   column construction footprint (HeightAcrossRow). Detection is done
    ///   on the unrotated centers using the group's RowAngleRad.
    ///
    /// • Inter-group / road alley:  centerline gap between two groups whose
    ///   bounding extents overlap along the row axis but do not overlap
    ///   perpendicular to it, with width in [minAisleWidth, maxRoadWidth].
    /// </summary>
    public static class AlleyDetector
    {
        /// <summary>
        /// Default minimum perpendicular gap for an "alley" between two
        /// side-by-side columns [m].
        /// </summary>
        public const double DefaultMinAlleyWidth = 3.0;

        /// <summary>Default min aisle (inter-group) width [m].  Engineering-conventional 10 m.</summary>
        public const double DefaultMinAisleWidth = 10.0;

        /// <summary>Default max road alley width [m].</summary>
        public const double DefaultMaxRoadWidth = 60.0;

        /// <summary>Default tolerance when groups are considered parallel: 5° in radians.</summary>
        public const double DefaultParallelToleranceRad = 5.0 * Math.PI / 180.0;

        /// <summary>
        /// Detect all alleys for a set of ground-mount panel groups.
        /// </summary>
        /// <param name="panelGroups">Component XY info from PlotLayoutModel.GetComponentsXY().</param>
        /// <param name="minAlleyWidth">Minimum perpendicular gap (between columns within a group) to count as an inner-row alley [m].</param>
        /// <param name="maxRoadWidth">Maximum gap between groups to count as a road alley [m].</param>
        /// <param name="parallelToleranceRad">Tolerance when checking row-angle parallelism.</param>
        /// <param name="minAisleWidth">Minimum gap between groups to count as a service aisle [m].</param>
        public static IReadOnlyList<Alley> Detect(
            IReadOnlyList<PanelGroupInputXY> panelGroups,
            double minAlleyWidth = DefaultMinAlleyWidth,
            double maxRoadWidth = DefaultMaxRoadWidth,
            double parallelToleranceRad = DefaultParallelToleranceRad,
            double minAisleWidth = DefaultMinAisleWidth)
        {
            if (panelGroups == null) throw new ArgumentNullException("panelGroups");

            // ── Auto-scale dimensional thresholds using construction footprint ──
            // When the caller keeps the defaults, scale them against the first
            // positive column-across-row dimension so detection stays geometry-relative.
            if (panelGroups.Count > 0)
            {
                double colAcrossRow = 0.0;
                // Takes the first positive HeightAcrossRow found in any group, synthesized groups
                // included, and stops there. Heights in later groups have no effect on the
                // thresholds.
                for (int gi = 0; gi < panelGroups.Count && colAcrossRow <= 0.0; gi++)
                {
                    PanelGroupInputXY grp = panelGroups[gi];
                    if (grp == null || grp.Panels == null) continue;
                    for (int pi = 0; pi < grp.Panels.Count; pi++)
                    {
                        double h = grp.Panels[pi].HeightAcrossRow;
                        if (h > 0.0) { colAcrossRow = h; break; }
                    }
                }
                if (colAcrossRow > 0.0)
                {
                    // Aisle ≈ 3× column footprint.
                    if (minAisleWidth == DefaultMinAisleWidth) minAisleWidth = 3.0 * colAcrossRow;
                    // Road alley ≈ 60× column footprint.
                    if (maxRoadWidth == DefaultMaxRoadWidth) maxRoadWidth = DefaultMaxRoadWidth * colAcrossRow;
                }
            }

            List<Alley> alleys = new List<Alley>();

            // 1) Inner-row alleys per group
            for (int i = 0; i < panelGroups.Count; i++)
            {
                PanelGroupInputXY g = panelGroups[i];
                if (g == null || g.Panels == null || g.Panels.Count == 0) continue;
                // Skip synthesized groups — outline-based groups have no real column geometry,
                // so column-spacing analysis produces noise alleys around the phantom corridors.
                if (g.IsSynthesizedFromOutline) continue;

                IReadOnlyList<Alley> innerRows = DetectInnerRowAlleys(g, minAlleyWidth);
                for (int k = 0; k < innerRows.Count; k++) alleys.Add(innerRows[k]);
            }

            // 2) Inter-group / road alleys for each unordered pair
            for (int i = 0; i < panelGroups.Count; i++)
            {
                // Each unordered pair is tested once. GroupIdA is always the group that comes
                // earlier in the input.
                for (int j = i + 1; j < panelGroups.Count; j++)
                {
                    PanelGroupInputXY ga = panelGroups[i];
                    PanelGroupInputXY gb = panelGroups[j];
                    if (ga == null || gb == null || ga.Panels == null || ga.Panels.Count == 0
                        || gb.Panels == null || gb.Panels.Count == 0) continue;

                    Alley inter = TryDetectInterGroupAlley(
                        ga, gb, minAisleWidth, maxRoadWidth, parallelToleranceRad);
                    // A pair yields at most one inter-group alley.
                    if (inter != null) alleys.Add(inter);
                }
            }

            return alleys;
        }

        // ============================================================================
        // Inner-row alley detection (within a group)
        // ============================================================================

        /// <summary>
        /// Sweeps the group perpendicular to its row direction, clusters panel
        /// centers into "column bands" (each band = one perpendicular slot, with its
        /// width approximating HeightAcrossRow), and reports any perpendicular gap
        /// between adjacent bands that is at least minAlleyWidth.
        /// </summary>
        internal static IReadOnlyList<Alley> DetectInnerRowAlleys(PanelGroupInputXY group, double minAlleyWidth)
        {
            List<Alley> result = new List<Alley>();
            // Fewer than two panels cannot form two bands. The check also makes byV[0] below
            // valid.
            if (group.Panels.Count < 2) return result;

            double rowAngle = group.RowAngleRad;
            double cs = Math.Cos(rowAngle);
            double sn = Math.Sin(rowAngle);

            // Compute group centroid via simple mean of panel centers
            double cx = 0.0;
            double cy = 0.0;
            for (int i = 0; i < group.Panels.Count; i++)
            {
                PanelInputXY p = group.Panels[i];
                cx += p.Center.X;
                cy += p.Center.Y;
            }
            cx /= group.Panels.Count;
            cy /= group.Panels.Count;

            // Project each panel onto (u = along row, v = perpendicular to row)
            // where u points along row direction, v points outward (across alleys).
            int n = group.Panels.Count;
            double[] u = new double[n];
            double[] v = new double[n];

            double sumAcrossHeight = 0.0;
            for (int k = 0; k < n; k++)
            {
                PanelInputXY p = group.Panels[k];
                double dx = p.Center.X - cx;
                double dy = p.Center.Y - cy;
                // Inverse rotation: rotate by -rowAngle
                u[k] =  dx * cs + dy * sn;
                v[k] = -dx * sn + dy * cs;
                sumAcrossHeight += p.HeightAcrossRow;
            }
            sumAcrossHeight /= n;
            // A non-positive average height would make the jitter zero or negative and make the
            // footprint subtraction meaningless.
            if (sumAcrossHeight <= 0.0) return result;

            // Cluster by v: a panel joins the current band if its v lies within
            // 0.4 * sumAcrossHeight of the band's largest v so far. HeightAcrossRow is
            // one column pitch, so this lets a band of staggered columns merge while
            // keeping real perpendicular gaps (which are several pitches) split into
            // separate bands.
            double v_jitter = 0.4 * sumAcrossHeight;

            // Order panel indexes by v
            int[] byV = new int[n];
            for (int i = 0; i < n; i++) byV[i] = i;
            Array.Sort(byV, delegate(int a, int b) { return v[a].CompareTo(v[b]); });

            List<List<int>> bands = new List<List<int>>();
            List<int> current = new List<int>();
            current.Add(byV[0]);
            double lastV = v[byV[0]];
            for (int i = 1; i < n; i++)
            {
                int idx = byV[i];
                // The panels are sorted by v, so lastV only grows and each step is measured from
                // the previous panel. A band can therefore grow wider than v_jitter if its panels
                // step by 0.8 m or less each (for a 2 m height). Only a single jump larger than
                // the threshold starts a new band.
                if (v[idx] - lastV <= v_jitter)
                {
                    current.Add(idx);
                    if (v[idx] > lastV) lastV = v[idx];
                }
                else
                {
                    bands.Add(current);
                    current = new List<int>();
                    current.Add(idx);
                    lastV = v[idx];
                }
            }
            bands.Add(current);

            // A single band has no gap between bands.
            if (bands.Count < 2) return result;

            // For each adjacent band pair: perpendicular gap = distance between band mean v
            // values minus one average column footprint.
            for (int i = 0; i + 1 < bands.Count; i++)
            {
                List<int> banda = bands[i];
                List<int> bandb = bands[i + 1];

                double vMeanA = MeanV(v, banda);
                double vMeanB = MeanV(v, bandb);
                // Band means sit about one footprint apart even with no aisle between them, so one
                // average footprint is subtracted. For example, means of 0 and 8 with an average
                // height of 2 give a gap of 6. That passes a 3 m minimum, while means of 0 and 4
                // give 2 and are skipped.
                double perpGap = (vMeanB - vMeanA) - sumAcrossHeight;
                if (perpGap < minAlleyWidth) continue;

                // u-extent of the alley (use union of u-extents)
                double uMin = double.MaxValue;
                // MinValue for a double is the most negative value, so the first panel always sets
                // both bounds.
                double uMax = double.MinValue;
                ExtendU(u, banda, ref uMin, ref uMax);
                ExtendU(u, bandb, ref uMin, ref uMax);

                // Centerline of the alley in local frame: between bands, at v = (vMeanA + vMeanB)/2
                double vCenter = (vMeanA + vMeanB) * 0.5;

                // World endpoints along u direction, at v = vCenter
                XY a0 = new XY(cx + uMin * cs - vCenter * sn, cy + uMin * sn + vCenter * cs);
                XY a1 = new XY(cx + uMax * cs - vCenter * sn, cy + uMax * sn + vCenter * cs);

                result.Add(new Alley
                {
                    Kind = AlleyKind.InnerRow,
                    StartWorld = a0,
                    EndWorld = a1,
                    Width = perpGap,
                    RowAngleRad = rowAngle,
                    GroupId = group.GroupId
                });
            }

            return result;
        }

        private static double MeanV(double[] v, List<int> indices)
        {
            double s = 0.0;
            for (int i = 0; i < indices.Count; i++) s += v[indices[i]];
            // Band lists are never empty, because each band is created with one index already in
            // it.
            return s / indices.Count;
        }

        private static void ExtendU(double[] u, List<int> indices, ref double uMin, ref double uMax)
        {
            for (int i = 0; i < indices.Count; i++)
            {
                double x = u[indices[i]];
                if (x < uMin) uMin = x;
                if (x > uMax) uMax = x;
            }
        }

        // ============================================================================
        // Inter-group (road / aisle) alley detection
        // ============================================================================
        /// <summary>
        /// Test whether two groups form an inter-group alley.
        /// 1. Row angles must be within parallelToleranceRad (mod π).
        /// 2. In the rotated common frame, their u-extents must overlap
        ///    (the alley is meaningful only if there's row overlap).
        /// 3. Their v-extents must NOT overlap, and the gap must be in
        ///    [minAisleWidth, maxRoadWidth].
        /// </summary>
        internal static Alley TryDetectInterGroupAlley(
            PanelGroupInputXY a, PanelGroupInputXY b,
            double minAisleWidth, double maxRoadWidth, double parallelToleranceRad)
        {
            // 1. Angle parallelism (treat θ and θ+π as the same axis)
            double dAngle = Math.Abs(a.RowAngleRad - b.RowAngleRad);
            dAngle = dAngle % Math.PI;
            // Folds the difference onto [0, π/2] so opposite row directions count as parallel. For
            // example, 179° and 0° differ by 1°.
            if (dAngle > Math.PI / 2.0) dAngle = Math.PI - dAngle;
            if (dAngle > parallelToleranceRad) return null;

            // Use a's row angle as the common frame (b might be slightly off-parallel)
            double rowAngle = a.RowAngleRad;
            double cs = Math.Cos(rowAngle);
            double sn = Math.Sin(rowAngle);

            // 2. Compute extents for each group in the rotated frame using panel centers
            double uAMin, uAMax, vAMin, vAMax;
            ProjectExtent(a, cs, sn, out uAMin, out uAMax, out vAMin, out vAMax);

            double uBMin, uBMax, vBMin, vBMax;
            ProjectExtent(b, cs, sn, out uBMin, out uBMax, out vBMin, out vBMax);

            // 2b. u-overlap
            double uInter = Math.Max(uAMin, uBMin);
            double uUnion = Math.Min(uAMax, uBMax);
            // The shared along-row interval is [max of the mins, min of the maxes]. The alley
            // endpoints span only this shared stretch. Groups that merely touch at a single u give
            // an empty interval and are rejected.
            if (uUnion <= uInter) return null;   // no u-overlap → not aligned along row

            // 3. Perpendicular separation: pick the larger of (vBmin - vAmax) and (vAmin - vBmax)
            double gap;
            double vMid;
            // At most one branch can hold. Groups whose v ranges overlap or touch produce no
            // alley.
            if (vBMin > vAMax)
            {
                gap = vBMin - vAMax;
                vMid = (vAMax + vBMin) * 0.5;
            }
            else if (vAMin > vBMax)
            {
                gap = vAMin - vBMax;
                vMid = (vBMax + vAMin) * 0.5;
            }
            else return null;

            // Both limits are inclusive. A gap exactly equal to minAisleWidth or to maxRoadWidth
            // is accepted.
            if (gap < minAisleWidth || gap > maxRoadWidth) return null;

            // Build world endpoints
            XY start = new XY(uInter * cs - vMid * sn, uInter * sn + vMid * cs);
            XY end   = new XY(uUnion * cs - vMid * sn, uUnion * sn + vMid * cs);

            return new Alley
            {
                Kind = AlleyKind.InterGroup,
                StartWorld = start,
                EndWorld = end,
                Width = gap,
                RowAngleRad = rowAngle,
                GroupIdA = a.GroupId,
                GroupIdB = b.GroupId
            };
        }

        private static void ProjectExtent(
            PanelGroupInputXY group, double cs, double sn,
            out double uMin, out double uMax, out double vMin, out double vMax)
        {
            uMin = double.MaxValue; uMax = double.MinValue;
            vMin = double.MaxValue; vMax = double.MinValue;
            for (int i = 0; i < group.Panels.Count; i++)
            {
                PanelInputXY p = group.Panels[i];
                double px = p.Center.X;
                double py = p.Center.Y;
                // Rotate panel center into group frame (u along rowAngle, v perpendicular)
                double u =  px * cs + py * sn;
                double v = -px * sn + py * cs;
                if (u < uMin) uMin = u;
                if (u > uMax) uMax = u;
                if (v < vMin) vMin = v;
                if (v > vMax) vMax = v;
                // Note: we use centers only — half-extent adds noise. The road "extent" is the
                // distance between group centroid-bands, which is what user means by gap.
            }
        }
        // ============================================================================
        // Tracker / single-axle row alley detection
        //
        // For trackers, between two adjacent parallel rows the gap is computed as:
        //     centerline_perp_dist - (chord_width_a / 2 + chord_width_b / 2)
        // Footprint overlap is assumed for distinct neighboring rows.
        // ============================================================================
        public static IReadOnlyList<Alley> DetectTrackerAlleys(
            IReadOnlyList<TrackerRowInputXY> trackerRows,
            double minAlleyWidth = DefaultMinAlleyWidth)
        {
            List<Alley> result = new List<Alley>();
            if (trackerRows == null || trackerRows.Count < 2) return result;

            // Determine the row direction from the first tracker. All trackers in a site
            // share the same row orientation by convention.
            TrackerRowInputXY ref0 = trackerRows[0];
            // Only the first row sets the frame. Every other row is projected onto it whatever its
            // own direction.
            double rx = ref0.AxisEnd.X - ref0.AxisStart.X;
            double ry = ref0.AxisEnd.Y - ref0.AxisStart.Y;
            double rLen = Math.Sqrt(rx * rx + ry * ry);
            // A zero-length first axis gives no direction, so no tracker alleys are reported at
            // all.
            if (rLen < 1e-9) return result;
            double ux = rx / rLen;            // unit row direction
            double uy = ry / rLen;
            // Perpendicular = (-uy, ux)
            int n = trackerRows.Count;
            double[] vProj = new double[n];
            double[] halfChord = new double[n];
            int[] byV = new int[n];
            for (int i = 0; i < n; i++)
            {
                TrackerRowInputXY t = trackerRows[i];
                double mx = (t.AxisStart.X + t.AxisEnd.X) * 0.5;
                double my = (t.AxisStart.Y + t.AxisEnd.Y) * 0.5;
                // The projection is against the world origin, not a centroid, which matches the
                // start/end formula below that has no offset.
                vProj[i] = -mx * uy + my * ux;     // perpendicular projection
                halfChord[i] = t.ChordWidth * 0.5;
                byV[i] = i;
            }
            // Order by perpendicular projection value
            Array.Sort(byV, delegate(int a, int b) { return vProj[a].CompareTo(vProj[b]); });

            for (int i = 0; i + 1 < n; i++)
            {
                int a = byV[i];
                int b = byV[i + 1];
                // Centreline distance minus the two half chords. For example, centres at 0 and 6
                // with chords of 2 and 2 give a gap of 6 − 1 − 1 = 4.
                double gap = (vProj[b] - halfChord[b]) - (vProj[a] + halfChord[a]);
                if (gap < minAlleyWidth) continue;
                // The midpoint of the two facing chord edges, not of the two axes, so unequal
                // chords shift the centreline toward the narrower row.
                double vMid = (vProj[a] + halfChord[a] + vProj[b] - halfChord[b]) * 0.5;

                // Along-row extent: union of axis extents along the row direction.
                TrackerRowInputXY ta = trackerRows[a];
                TrackerRowInputXY tb = trackerRows[b];
                double uA_min, uA_max, uB_min, uB_max;
                AxisURange(ta, ux, uy, out uA_min, out uA_max);
                AxisURange(tb, ux, uy, out uB_min, out uB_max);
                // Unlike the inter-group case, the tracker alley spans the union of both rows'
                // along-row ranges.
                double uInter = uA_min < uB_min ? uA_min : uB_min;
                double uUnion = uA_max > uB_max ? uA_max : uB_max;

                XY start = new XY(uInter * ux - vMid * uy, uInter * uy + vMid * ux);
                XY end   = new XY(uUnion * ux - vMid * uy, uUnion * uy + vMid * ux);

                result.Add(new Alley
                {
                    Kind = AlleyKind.TrackerRow,
                    StartWorld = start,
                    EndWorld = end,
                    Width = gap,
                    RowAngleRad = Math.Atan2(uy, ux)
                });
            }
            return result;
        }

        private static void AxisURange(TrackerRowInputXY row, double ux, double uy,
                                       out double uMin, out double uMax)
        {
            double u1 = row.AxisStart.X * ux + row.AxisStart.Y * uy;
            double u2 = row.AxisEnd.X * ux + row.AxisEnd.Y * uy;
            // The axis may be drawn in either direction, so the two ends are ordered here.
            if (u1 <= u2) { uMin = u1; uMax = u2; }
            else { uMin = u2; uMax = u1; }
        }
    }
}
