/*
 * Turns a list of string terminal pairs into combiner boxes, inverter positions,
 * combiner-to-inverter assignments, homerun paths and text findings, all in plain coordinates.
 * Place is the entry point. It derives lane X positions, then groups strings into combiners in one
 * of two ways: row clustering (DeriveRows then GroupSameRowFirst), or greedy grid-based
 * consolidation (ConsolidateLaneAware). Next it either places inverters freely, using per-section
 * balanced k-means, an optional pull toward the switchgear and a snap to open ground, or keeps the
 * supplied inverters. Combiners and inverters then go to CablingSolver for feeder assignment.
 * Finally it sizes boxes to a SKU, sums string loads, may re-spec underloaded inverters, and
 * writes paths and findings. Every working collection is local to one call; the two static fields
 * are only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObteVio.CombinerPlacement;

namespace ObteVio.LightweightCabling
{
    // Lightweight per-string cabling: per-string home runs, lane-aware capped consolidation, land lanes,
    // inverter assignment to combiners. No AutoCAD Database types.
    public static class LightweightCablingEngine
    {
        /// <summary>
        /// Only boxes smaller than this are merge candidates in GroupSameRowFirst. For example, a
        /// 5-string tail chunk of a row is merged away, while an 8-string box is never moved,
        /// though other boxes may still merge into it.
        /// </summary>
        private const int RowMinFill = 8; // box size at/above which a box is kept as its own string-aligned group

        // Standard combiner SKU catalog - a box stocks at least this many strings.
        private static readonly int[] SkuCatalog = { 8, 12, 16, 20, 24, 28, 32 };

        /// <summary>
        /// Requires a non-null request, because Options and Strings are read directly. Success
        /// stays false on both early returns: no strings, or no usable inverters. In both cases
        /// Warnings says why.
        /// </summary>
        public static LightweightCablingResult Place(LightweightCablingRequest req)
        {
            var res = new LightweightCablingResult();
            var opt = req.Options ?? LightweightCablingOptions.CreateDefault();
            // With no strings there is nothing to group, so the result returns with only this
            // warning and empty collections.
            if (req.Strings == null || req.Strings.Count == 0) { res.Warnings.Add("No strings supplied."); return res; }

            // Each string's A terminal is recorded by Id. If two strings share an Id, the later
            // one overwrites the earlier.
            foreach (var st in req.Strings) res.StringATerminals[st.Id] = st.A;
            // The A terminal stands for the whole string in all grouping. Index i here is the same
            // index i in req.Strings, which is how group indices are turned back into Ids below.
            var panelPts = req.Strings.Select(s => s.A).ToList();
            // Both terminals are collected, but only free inverter placement uses them, so a
            // snapped inverter keeps clear of either end of every string.
            var allPts = new List<XY>(req.Strings.Count * 2);
            foreach (var st in req.Strings) { allPts.Add(st.A); allPts.Add(st.B); }

            // When the caller supplies no rack extents, they are derived from the strings
            // themselves.
            var extents = (req.RackExtents != null && req.RackExtents.Count > 0)
                ? req.RackExtents : LaneDeriver.ExtentsFromStrings(req.Strings);
            var lanes = LaneDeriver.DeriveVerticalLaneXs(extents, opt.LaneBucketFt, opt.MinLaneWidthFt);

            // Combiners
            List<CablingRow> rows = null; int[] s2row = null;
            List<PlacedCombinerLite> combiners;
            if (opt.RowAwareRouting)
            {
                // s2row maps each string index to the id of its row cluster. Both rows and s2row
                // stay null in the other mode, which is why homerun paths are only built in
                // row-aware mode.
                rows = DeriveRows(panelPts, opt.RowXTolFt, opt.RowYGapFt, out s2row);
                combiners = GroupSameRowFirst(panelPts, rows, s2row, lanes, req.Strings, opt.FillCap, opt.Reach,
                    opt.CrossPenaltyFt, opt.RackHalfWidthFt);
            }
            else
            {
                // Groups come back holding indices into panelPts. The loop converts these to
                // string Ids and numbers the combiners from 1 in group order.
                var groups = ConsolidateLaneAware(panelPts, opt.FillCap, opt.Reach, opt.MaxHomerunFt);
                combiners = new List<PlacedCombinerLite>(groups.Count);
                int k = 1;
                foreach (var g in groups)
                {
                    combiners.Add(new PlacedCombinerLite
                    {
                        Number = k++, Location = g.Pos,
                        StringIds = g.StringIds.Select(idx => req.Strings[idx].Id).ToList(), N = g.StringIds.Count
                    });
                }
            }

            // cbPos and cbW are index-aligned with combiners: position and string count of each
            // box.
            var cbPos = combiners.Select(c => c.Location).ToList();
            var cbW = combiners.Select(c => c.N).ToList();

            // Inverters
            List<InvNode> kept;
            if (opt.FreeInverters)
            {
                // Free placement decides inverter positions and numbers, and writes its own
                // warnings into res.
                var freeInvs = BuildFreeInverters(cbPos, cbW, allPts, req.ExistingInverters, req.Switchgear, opt, res);
                res.Inverters = freeInvs;
                // kept is the set of inverter nodes that feeders may be assigned to, whichever
                // branch produced it.
                kept = freeInvs.Select(p => new InvNode { Num = p.Number, Pos = p.Location }).ToList();
            }
            else
            {
                var exist = (req.ExistingInverters ?? new List<InverterInput>()).Select(i => new InvNode { Num = i.Number, Pos = i.Pos }).ToList();
                var cbNodes = combiners.Select(c => new CbNode { Num = c.Number, Pos = c.Location, Weight = c.N }).ToList();
                // Only the inverters returned by FilterPhantomInverters stay in play. The size of
                // the dropped list is surfaced as a warning.
                var keptExisting = CablingSolver.FilterPhantomInverters(cbNodes, exist, out var dropped);
                if (dropped.Count > 0) res.Warnings.Add($"Dropped {dropped.Count} phantom inverter(s).");
                res.Inverters = keptExisting.Select(i => new PlacedInverterLite { Number = i.Num, Location = i.Pos, IsNew = false, FromNumber = i.Num }).ToList();
                kept = keptExisting;
            }

            // Without any inverter no feeder can be assigned. The early return also leaves
            // res.Combiners unset, because that assignment happens later.
            if (kept.Count == 0)
            {
                res.Warnings.Add("No inverters available to assign feeders to.");
                return res;
            }

            // Balance + feeders
            int weightCap = (int)Math.Floor(opt.SkuAcKw() * opt.DcAcMax / opt.StringKw);
            // weightCap is the largest string count one primary-rated inverter may carry. It is
            // floor(ACkW × DcAcMax / StringKw); for example, floor(4000 × 1.25 / 10) = 500
            // strings. The solver receives this together with the per-inverter combiner cap.
            var assign = CablingSolver.AssignFeeders(
                combiners.Select(c => new CbNode { Num = c.Number, Pos = c.Location, Weight = c.N }).ToList(),
                kept, out var totalFt, opt.CapPerInverter, weightCap, opt.FeederTailBias);
            // Total feeder length comes straight from the solver and is not recomputed here.
            res.TotalFeederFt = totalFt;

            foreach (var c in combiners)
            {
                // A combiner missing from the solver's result keeps its default InverterNumber and
                // gets no L1ToL2 entry.
                if (assign.TryGetValue(c.Number, out int invNum))
                {
                    c.InverterNumber = invNum;
                    res.L1ToL2Assignments[c.Number] = invNum;
                }
                // The SKU depends only on the box's string count, so unassigned boxes are sized as
                // well.
                c.Sku = SmallestSku(c.N);
            }

            // string loads
            var load = res.L1ToL2Assignments.GroupBy(kv => kv.Value)
                .ToDictionary(grp => grp.Key, grp => grp.Sum(kv => combiners.First(c => c.Number == kv.Key).N));
            // The load dictionary (built just above) maps inverter number to the summed N of its
            // assigned combiners. Inverters with no assignment get a load of 0.
            foreach (var p in res.Inverters)
                p.StringLoad = load.TryGetValue(p.Number, out int l) ? l : 0;

            // per-inverter fleet selection
            if (opt.Inv2Enabled && opt.Inv2AcKw > 0)
            {
                // An inverter switches to spec 'B' when its DC:AC at the primary rating is below
                // Inv2Floor and the B rating still keeps it within DcAcMax. For example: 300
                // strings × 10 kW = 3000 DC. At a 4000 rating that is 0.75. With a floor of 0.9
                // and a B rating of 2500, the ratio becomes 1.2 ≤ 1.25, so the unit becomes B.
                foreach (var p in res.Inverters)
                {
                    // Idle inverters are never re-specced, so they keep their default Spec.
                    if (p.StringLoad > 0)
                    {
                        double dcAc = p.StringLoad * opt.StringKw / opt.SkuAcKw();
                        double dcAc2 = p.StringLoad * opt.StringKw / opt.Inv2AcKw;
                        if (dcAc < opt.Inv2Floor && dcAc2 <= opt.DcAcMax) p.Spec = 'B';
                    }
                }
            }

            // Findings + paths
            res.Combiners = combiners;
            // Lane centres are stored on the result because BuildFindings reads their count from
            // there.
            res.LaneCentersX = lanes;
            // Homerun paths need row clusters, so they are produced only in row-aware mode.
            if (opt.RowAwareRouting && s2row != null)
            {
                // BuildHomerunPaths works in string indices, so each combiner's Id list is mapped
                // back to indices through this table and the paths are mapped back to Ids
                // afterwards. If two strings share an Id, the later index wins.
                var idToIdx = new Dictionary<int, int>();
                for (int i = 0; i < req.Strings.Count; i++) idToIdx[req.Strings[i].Id] = i;
                var idxCombiners = combiners.Select(c => new PlacedCombinerLite
                {
                    Number = c.Number, Location = c.Location, RowId = c.RowId, XRow = c.XRow,
                    StringIds = c.StringIds.Select(id => idToIdx[id]).ToList()
                }).ToList();
                res.HomerunPaths = BuildHomerunPaths(idxCombiners, panelPts, rows, s2row)
                    .Select(h => new HomerunPath { StringId = req.Strings[h.StringId].Id, CbNumber = h.CbNumber, Points = h.Points })
                    .ToList();
            }
            // Must run after the StringLoad and Spec values are set, because every load and DC:AC
            // finding reads them.
            BuildFindings(res, combiners, kept, weightCap, opt);
            // Success is set even when warnings or WARN findings were added; those describe
            // quality, not failure.
            res.Success = true;
            return res;
        }

        /// <summary>
        /// Appends human-readable summary lines to res.Findings. Lines that flag a problem start
        /// with "WARN:". Nothing here changes the placement.
        /// </summary>
        private static void BuildFindings(LightweightCablingResult res, List<PlacedCombinerLite> combiners,
            List<InvNode> kept, int weightCap, LightweightCablingOptions opt)
        {
            var F = res.Findings;

            {
                double acKw = opt.SkuAcKw();
                // Only loaded inverters enter the min/max range, so idle units do not drag the
                // minimum to 0.
                var loads = res.Inverters.Where(p => p.StringLoad > 0).Select(p => p.StringLoad).ToList();
                if (loads.Count > 0)
                {
                    int lmin = loads.Min(), lmax = loads.Max();
                    // Each inverter's DC:AC uses its own rating, B or primary, so after a re-spec
                    // the range reflects the actual fleet.
                    var dc = res.Inverters.Where(p => p.StringLoad > 0)
                        .Select(p => p.StringLoad * opt.StringKw / (p.Spec == 'B' ? opt.Inv2AcKw : acKw)).ToList();
                    F.Add($"strings/inverter {lmin}-{lmax} (DC:AC {dc.Min():F2}-{dc.Max():F2} at each unit's rating)");
                    int nB = res.Inverters.Count(p => p.Spec == 'B');
                    if (nB > 0)
                    {
                        int nA = res.Inverters.Count(p => p.StringLoad > 0) - nB;
                        F.Add($"re-spec'd {nB} underused inverter(s) (DC:AC < {opt.Inv2Floor:F2} at the {acKw / 1000.0:F2} MW rating) to spec-B {opt.Inv2AcKw / 1000.0:F2} MW - fleet: {nA}x A @ {acKw / 1000.0:F2} MW + {nB}x B @ {opt.Inv2AcKw / 1000.0:F2} MW.");
                    }
                    // A B unit is tested against its own floor(Inv2AcKw × DcAcMax / StringKw) cap;
                    // every other unit is tested against weightCap.
                    int over = res.Inverters.Count(p =>
                        p.StringLoad > (p.Spec == 'B' ? (int)Math.Floor(opt.Inv2AcKw * opt.DcAcMax / opt.StringKw) : weightCap));
                    if (over > 0) F.Add($"WARN: {over} inverter(s) exceed the {weightCap}-string cap (DC:AC > {opt.DcAcMax:F2}) - not enough inverter capacity where the array is dense.");
                    // Imbalance is flagged when the largest load is more than twice the smallest.
                    // For example, 40 vs 90 warns, while 40 vs 80 does not.
                    if (lmin > 0 && lmax > 2 * lmin) F.Add($"WARN: heavy load imbalance ({lmin} vs {lmax} strings) - inverter positions don't match the array distribution (LEAFLITEFREE would rebalance).");
                    int idle = res.Inverters.Count(p => p.StringLoad == 0);
                    if (idle > 0) F.Add($"WARN: {idle} inverter(s) received no combiners (idle) - stacked duplicates or outside the array.");
                }

                // This is the highest number of combiners sharing one inverter. DefaultIfEmpty
                // makes it 0 when nothing was assigned.
                int maxBox = res.L1ToL2Assignments.GroupBy(kv => kv.Value).Select(g => g.Count()).DefaultIfEmpty(0).Max();
                if (maxBox > opt.CapPerInverter)
                    F.Add($"WARN: an inverter has {maxBox} combiners (DC-input cap {opt.CapPerInverter}).");

                // Inverter numbers in kept must be distinct, because ToDictionary throws on a
                // duplicate key.
                var invByNum = kept.ToDictionary(i => i.Num, i => i.Pos);
                var feeders = new List<double>();
                foreach (var c in combiners)
                    if (invByNum.TryGetValue(c.InverterNumber, out var ip)) feeders.Add(Dist(c.Location, ip));
                if (feeders.Count > 0)
                {
                    feeders.Sort();
                    // With an even count the upper middle value is taken. For example, 4 feeders
                    // give index 2.
                    double med = feeders[feeders.Count / 2], mx = feeders[feeders.Count - 1];
                    int long_ = feeders.Count(L => L > 1800);
                    if (long_ > 0) F.Add($"WARN: {long_} feeder(s) over 1,800 ft (max {mx:N0} ft, median {med:N0} ft) - distant combiners; consider relocating those inverters (LEAFLITEFREE).");
                }
                // Two or fewer lane centres are treated as having no interior lanes.
                if (res.LaneCentersX.Count <= 2) F.Add("no interior land lanes derived - feeders fall back to direct orthogonal runs.");
            }
        }

        /// <summary>
        /// Straight-line Euclidean distance.
        /// </summary>
        private static double Dist(XY a, XY b) { double dx = a.X - b.X, dy = a.Y - b.Y; return Math.Sqrt(dx * dx + dy * dy); }

        // Build combiner->inverter feeder paths. direct=false runs the vertical leg on the lane nearest the
        // combiner's X and drops duplicate and collinear points; direct=true is a straight two-point run.
        public static List<FeederPath> BuildFeederPaths(IEnumerable<KeyValuePair<int, int>> assignments,
            IReadOnlyDictionary<int, XY> cbPos, IReadOnlyDictionary<int, XY> invPos, IReadOnlyList<double> lanes, bool direct)
        {
            var paths = new List<FeederPath>();
            foreach (var kv in assignments)
            {
                // An assignment whose combiner or inverter number has no known position is skipped
                // silently.
                if (!cbPos.TryGetValue(kv.Key, out var cb) || !invPos.TryGetValue(kv.Value, out var iv)) continue;
                XY[] pts;
                if (direct)
                {
                    pts = new[] { cb, iv };
                }
                else
                {
                    // The routed path runs horizontally to the chosen lane, vertically along it to
                    // the inverter's Y, then horizontally to the inverter. DedupePath removes the
                    // corners that collapse when the points line up.
                    double mx = NearestLaneX(lanes, cb.X, iv.X);
                    pts = DedupePath(new List<XY> { cb, new XY(mx, cb.Y), new XY(mx, iv.Y), iv });
                }
                // A path that deduplicated to fewer than two points, such as a combiner sitting on
                // its inverter, is dropped.
                if (pts.Length >= 2) paths.Add(new FeederPath { CbNumber = kv.Key, InvNumber = kv.Value, Points = pts });
            }
            return paths;
        }

        /// <summary>
        /// Picks the lane closest to the combiner's X; on a tie the earlier lane wins. With no
        /// lanes it returns the inverter's X, which turns the routed feeder into a single L-shaped
        /// bend.
        /// </summary>
        public static double NearestLaneX(IReadOnlyList<double> lanes, double combinerX, double inverterX)
        {
            if (lanes == null || lanes.Count == 0) return inverterX;
            double best = lanes[0]; double bd = Math.Abs(lanes[0] - combinerX);
            for (int i = 1; i < lanes.Count; i++) { double d = Math.Abs(lanes[i] - combinerX); if (d < bd) { bd = d; best = lanes[i]; } }
            return best;
        }

        /// <summary>
        /// The first pass drops any point within 1e-6 of the previous one. The second removes any
        /// middle point whose cross product with its neighbours is near zero. For example,
        /// (0,0),(5,0),(10,0) loses (5,0), while (0,0),(5,0),(5,10) is kept.
        /// </summary>
        private static XY[] DedupePath(List<XY> raw)
        {
            var p = new List<XY>();
            foreach (var pt in raw)
                if (p.Count == 0 || Dist(p[p.Count - 1], pt) > 1e-6) p.Add(pt);
            // After a removal i is not advanced, so the point that slid into position i is tested
            // against its new neighbours.
            int i = 1;
            while (i < p.Count - 1)
            {
                var A = p[i - 1]; var M = p[i]; var B = p[i + 1];
                double cross = (M.X - A.X) * (B.Y - A.Y) - (M.Y - A.Y) * (B.X - A.X);
                if (Math.Abs(cross) < 1e-6) p.RemoveAt(i); else i++;
            }
            return p.ToArray();
        }

        // ===== Row-aware grouping & routing =====

        internal static List<CablingRow> DeriveRows(List<XY> pts, double xTol, double yGap, out int[] s2row)
        {
            // Clusters points into vertical rows with union-find. Two points join when their X
            // differs by at most xTol and their Y by at most yGap. Because joins are transitive, a
            // row is a chain of points, each within yGap of the next. Only pairs in the
            // surrounding 3×3 block of cells of size gap are compared.
            int n = pts.Count;
            double gap = yGap <= 0 ? 36.0 : yGap;
            var grid = new Dictionary<(long, long), List<int>>();
            for (int i = 0; i < n; i++)
            {
                var key = (Cell(pts[i].X, gap), Cell(pts[i].Y, gap));
                if (!grid.TryGetValue(key, out var l)) { l = new List<int>(); grid[key] = l; }
                l.Add(i);
            }
            int[] parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            for (int i = 0; i < n; i++)
            {
                double xi = pts[i].X, yi = pts[i].Y;
                long gx = Cell(xi, gap), gy = Cell(yi, gap);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if (!grid.TryGetValue((gx + dx, gy + dy), out var list)) continue;
                        foreach (int j in list)
                        {
                            // Each unordered pair is visited once, from its lower index.
                            if (j <= i) continue;
                            if (Math.Abs(pts[j].X - xi) > xTol) continue;
                            if (Math.Abs(pts[j].Y - yi) > yGap) continue;
                            Union(parent, i, j);
                        }
                    }
            }
            var comps = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++)
            {
                int r = Find(parent, i);
                if (!comps.TryGetValue(r, out var l)) { l = new List<int>(); comps[r] = l; }
                l.Add(i);
            }
            // Row ids follow the enumeration order of the component dictionary, starting at 0, and
            // index the returned list.
            s2row = new int[n];
            var rows = new List<CablingRow>(comps.Count);
            foreach (var comp in comps.Values)
            {
                // Members are sorted by Y, so End0 is the lowest end of the row and End1 the
                // highest. Chunking in GroupSameRowFirst relies on this ordering.
                comp.Sort((a, b) => pts[a].Y.CompareTo(pts[b].Y));
                // The row axis X is the mean member X, and both ends sit on that axis.
                double xr = comp.Average(i => pts[i].X);
                int rid = rows.Count;
                foreach (int i in comp) s2row[i] = rid;
                rows.Add(new CablingRow
                {
                    Id = rid, X = xr, Members = comp,
                    End0 = new XY(xr, pts[comp[0]].Y),
                    End1 = new XY(xr, pts[comp[comp.Count - 1]].Y)
                });
            }
            return rows;
        }

        /// <summary>
        /// Estimates cable length between strings i and j. Within one row it is the Y difference.
        /// Across rows it leaves through matching ends (both bottom or both top), adds the legs
        /// between the ends, and adds crossPenalty. For example: row p at x 10 spanning y 0–100,
        /// row q at x 50 spanning y 20–80, i at y 10, j at y 60. The bottom route is 10+40+20+40 =
        /// 110, the top route is 90+40+20+20 = 170, so the result is 110 plus the penalty.
        /// </summary>
        internal static double RoutedDist(int i, int j, List<XY> pts, List<CablingRow> rows, int[] s2row, double crossPenalty)
        {
            int p = s2row[i], q = s2row[j];
            double ya = pts[i].Y;
            if (p == q) return Math.Abs(ya - pts[j].Y);
            var rp = rows[p]; var rq = rows[q]; double yb = pts[j].Y;
            double best = double.MaxValue;
            for (int a = 0; a < 2; a++)
            {
                XY ep = a == 0 ? rp.End0 : rp.End1;
                XY eq = a == 0 ? rq.End0 : rq.End1;
                double d = Math.Abs(ya - ep.Y) + Math.Abs(ep.X - eq.X) + Math.Abs(ep.Y - eq.Y) + Math.Abs(eq.Y - yb) + crossPenalty;
                if (d < best) best = d;
            }
            return best;
        }

        internal static List<PlacedCombinerLite> GroupSameRowFirst(List<XY> pts, List<CablingRow> rows, int[] s2row,
            IReadOnlyList<double> lanes, IReadOnlyList<StringInput> strings, int cap, double reach, double crossPenalty, double rackHalf)
        {
            // Each row's Y-sorted members are cut into consecutive boxes of at most cap strings.
            // For example, 45 strings with a cap of 20 give boxes of 20, 20 and 5.
            var boxes = new List<List<int>>();
            var boxRow = new List<int>();
            foreach (var row in rows)
            {
                var ms = row.Members;
                for (int k = 0; k < ms.Count; k += cap)
                {
                    var chunk = ms.GetRange(k, Math.Min(cap, ms.Count - k));
                    boxes.Add(chunk);
                    boxRow.Add(row.Id);
                }
            }

            bool[] alive = new bool[boxes.Count];
            for (int i = 0; i < alive.Length; i++) alive[i] = true;

            // Lists every box index per row, alive or not. Liveness is checked where the lists are
            // read.
            var byRowAlive = new Dictionary<int, List<int>>();
            for (int i = 0; i < boxes.Count; i++)
            {
                if (!byRowAlive.TryGetValue(boxRow[i], out var l)) { l = new List<int>(); byRowAlive[boxRow[i]] = l; }
                l.Add(i);
            }

            for (int i = 0; i < boxes.Count; i++)
            {
                // Boxes are visited in index order, and only live boxes under RowMinFill try to
                // merge. A merged result may hold up to cap + 4 strings. So 20 + 2 merges into 22,
                // but 20 + 5 = 25 exceeds 24 and must look elsewhere.
                if (!alive[i] || boxes[i].Count >= RowMinFill) continue;
                // The first choice is the live box in the same row whose mean Y is closest.
                int bestSame = -1; double bdSame = double.MaxValue;
                foreach (int k in byRowAlive[boxRow[i]])
                {
                    if (k == i || !alive[k]) continue;
                    if (boxes[k].Count + boxes[i].Count > cap + 4) continue;
                    double dy = Math.Abs(boxes[i].Average(s => pts[s].Y) - boxes[k].Average(s => pts[s].Y));
                    if (dy < bdSame) { bdSame = dy; bestSame = k; }
                }
                int best = bestSame;
                if (best < 0)
                {
                    // The fallback is the box in another row with the smallest RoutedDist within
                    // reach, measured between the first string of each box. If no box qualifies,
                    // the small box stays on its own.
                    int bj = -1; double bdr = double.MaxValue;
                    for (int j = 0; j < boxes.Count; j++)
                    {
                        if (j == i || !alive[j]) continue;
                        if (boxRow[j] == boxRow[i]) continue;
                        if (boxes[j].Count + boxes[i].Count > cap + 4) continue;
                        double d = RoutedDist(boxes[i][0], boxes[j][0], pts, rows, s2row, crossPenalty);
                        if (d <= reach && d < bdr) { bdr = d; bj = j; }
                    }
                    best = bj;
                }
                // The target box absorbs the strings and stays alive, while the source is retired.
                // The index list in byRowAlive is left unchanged.
                if (best >= 0) { boxes[best].AddRange(boxes[i]); alive[i] = false; }
            }

            var groups = new List<PlacedCombinerLite>();
            int nid = 1;
            for (int i = 0; i < boxes.Count; i++)
            {
                if (!alive[i]) continue;
                var ms = boxes[i];
                var counts = new Dictionary<int, int>();
                // Counts strings per row in the box. The row with the most strings becomes the
                // box's home row; on a tie, the row seen first wins.
                foreach (int s in ms) counts[s2row[s]] = counts.TryGetValue(s2row[s], out int cc) ? cc + 1 : 1;
                int dom = counts.Keys.First();
                int bestCount = -1;
                foreach (var kv in counts) if (kv.Value > bestCount) { bestCount = kv.Value; dom = kv.Key; }
                double xr = rows[dom].X;
                // The combiner sits on the side of the home row axis facing the nearest lane,
                // rackHalf away from the axis. Its Y is the upper median Y of its strings.
                int side = NearestLaneSide(xr, lanes);
                var sortedY = ms.Select(s => pts[s].Y).OrderBy(v => v).ToList();
                double medianY = sortedY[sortedY.Count / 2];
                double x = xr + side * rackHalf;     // offset from the row axis toward the nearest lane
                var cb = new XY(x, medianY);
                groups.Add(new PlacedCombinerLite
                {
                    Number = nid++, Location = cb,
                    StringIds = ms.Select(s => strings[s].Id).ToList(),
                    N = ms.Count, RowId = dom, XRow = xr, Side = side,
                    PureSingleRow = counts.Count == 1
                });
            }
            return groups;
        }

        /// <summary>
        /// Returns +1 when the nearest lane lies at or to the right of x, and also when there are
        /// no lanes; otherwise it returns -1.
        /// </summary>
        private static int NearestLaneSide(double x, IReadOnlyList<double> lanes)
        {
            if (lanes == null || lanes.Count == 0) return 1;
            double best = lanes[0]; double bd = Math.Abs(lanes[0] - x);
            for (int i = 1; i < lanes.Count; i++) { double d = Math.Abs(lanes[i] - x); if (d < bd) { bd = d; best = lanes[i]; } }
            return best >= x ? 1 : -1;
        }

        /// <summary>
        /// Expects StringIds to hold indices into pts, not string Ids. Each string gets one
        /// polyline to its combiner, and the points are passed through DedupePath.
        /// </summary>
        internal static List<HomerunPath> BuildHomerunPaths(List<PlacedCombinerLite> combiners, List<XY> pts,
            List<CablingRow> rows, int[] s2row)
        {
            var paths = new List<HomerunPath>();
            foreach (var c in combiners)
            {
                foreach (int sid in c.StringIds)
                {
                    var s = pts[sid];
                    double cx = c.Location.X, cy = c.Location.Y, xrow = c.XRow;
                    XY[] routePts;
                    if (s2row[sid] == c.RowId)
                    {
                        // A string on the combiner's home row goes to the row axis at the
                        // combiner's Y, then across to the combiner.
                        routePts = DedupePath(new List<XY> { s, new XY(xrow, cy), new XY(cx, cy) });
                    }
                    else
                    {
                        // A string from another row runs along its own row to the better end, over
                        // to the home row axis, along that axis to the combiner's Y, then out to
                        // the box. The end is chosen with the same sum-of-legs measure that
                        // RoutedDist uses, without the penalty.
                        var r = rows[s2row[sid]];
                        XY[] bestPts = null; double bestD = double.MaxValue;
                        for (int e = 0; e < 2; e++)
                        {
                            XY end = e == 0 ? r.End0 : r.End1;
                            double d = Math.Abs(s.Y - end.Y) + Math.Abs(r.X - xrow) + Math.Abs(end.Y - cy);
                            if (d < bestD)
                            {
                                bestD = d;
                                bestPts = DedupePath(new List<XY> { s, new XY(r.X, end.Y), new XY(xrow, end.Y), new XY(xrow, cy), new XY(cx, cy) });
                            }
                        }
                        routePts = bestPts;
                    }
                    // Paths that collapsed to a single point are not emitted.
                    if (routePts != null && routePts.Length >= 2)
                        paths.Add(new HomerunPath { StringId = sid, CbNumber = c.Number, Points = routePts });
                }
            }
            return paths;
        }

        // ===== Lane-aware grouping (column model) =====

        private sealed class Group
        {
            /// <summary>
            /// Pos is the A terminal of the member string nearest the group's centroid, not the
            /// centroid itself.
            /// </summary>
            public XY Pos;
            public List<int> StringIds = new List<int>();
        }

        /// <summary>
        /// Greedy clustering used when rows are not derived. Seeds are taken in serpentine order.
        /// Each group grows by the frontier point nearest its running centroid until it reaches
        /// target members, its frontier empties, or the nearest candidate is beyond maxHomerun.
        /// Afterwards, small groups are folded into a neighbouring group.
        /// </summary>
        private static List<Group> ConsolidateLaneAware(List<XY> pts, int target, double reach, double maxHomerun)
        {
            int n = pts.Count;
            // The grid cell equals reach, so any point within reach of a member lies in the 3×3
            // cells around it.
            double cell = reach <= 0 ? 60.0 : reach;

            var grid = new Dictionary<(long, long), List<int>>();
            for (int i = 0; i < n; i++)
            {
                var key = (Cell(pts[i].X, cell), Cell(pts[i].Y, cell));
                if (!grid.TryGetValue(key, out var l)) { l = new List<int>(); grid[key] = l; }
                l.Add(i);
            }

            int bandFt = 24;
            // Y is bucketed into 24 ft bands: y 11 rounds to band 0 and y 13 to band 1. Even bands
            // run by ascending X and odd bands by descending X, so successive seeds snake through
            // the array.
            var order = Enumerable.Range(0, n).OrderBy(i => (long)Math.Round(pts[i].Y / bandFt))
                                  .ThenBy(i => ((long)Math.Round(pts[i].Y / bandFt) % 2 == 0) ? pts[i].X : -pts[i].X).ToList();

            var used = new bool[n];
            var groupOf = new int[n]; for (int i = 0; i < n; i++) groupOf[i] = -1;
            var groups = new List<List<int>>();

            foreach (int seed in order)
            {
                if (used[seed]) continue;
                used[seed] = true;
                var members = new List<int> { seed };
                groupOf[seed] = groups.Count;
                double cx = pts[seed].X, cy = pts[seed].Y;
                var frontier = new HashSet<int>();
                foreach (int j in Neighbors(seed, grid, pts, cell))
                    if (!used[j] && pts[seed].DistanceTo(pts[j]) <= reach) frontier.Add(j);

                // Each step takes the frontier point with the smallest squared distance to the
                // current centroid.
                while (members.Count < target && frontier.Count > 0)
                {
                    int best = -1; double bd = double.MaxValue;
                    foreach (int f in frontier)
                    {
                        double d = (pts[f].X - cx) * (pts[f].X - cx) + (pts[f].Y - cy) * (pts[f].Y - cy);
                        if (d < bd) { bd = d; best = f; }
                    }
                    if (best < 0) break;
                    frontier.Remove(best);
                    // A point claimed by another group is removed from the frontier and skipped.
                    if (used[best]) continue;
                    // The loop stops rather than skipping, because every remaining candidate is at
                    // least as far as this one. bd is squared, hence the square root.
                    if (maxHomerun > 0 && Math.Sqrt(bd) > maxHomerun) break;
                    used[best] = true;
                    members.Add(best);
                    groupOf[best] = groups.Count;
                    // The centroid is updated after every addition, so later picks favour points
                    // near the group's centre of mass.
                    cx = members.Average(idx => pts[idx].X);
                    cy = members.Average(idx => pts[idx].Y);
                    foreach (int j in Neighbors(best, grid, pts, cell))
                        if (!used[j] && pts[best].DistanceTo(pts[j]) <= reach) frontier.Add(j);
                }
                groups.Add(members);
            }

            // The undersize threshold is max(4, target/3): a target of 20 gives 6, and a target of
            // 9 gives 4.
            int minMembers = Math.Max(4, target / 3);
            for (int gi = 0; gi < groups.Count; gi++)
            {
                var mi = groups[gi];
                if (mi.Count == 0 || mi.Count >= minMembers) continue;
                int bestTo = -1; double best = double.MaxValue;
                // Only groups owning a grid neighbour of some member are candidates. The group of
                // the closest such neighbour wins, provided the combined size stays within target
                // + 4.
                foreach (int i in mi)
                    foreach (int j in Neighbors(i, grid, pts, cell))
                    {
                        int gj = groupOf[j];
                        if (gj < 0 || gj == gi) continue;
                        if (groups[gj].Count == 0) continue;
                        if (groups[gj].Count + mi.Count > target + 4) continue;
                        double d = pts[i].DistanceTo(pts[j]);
                        if (d < best) { best = d; bestTo = gj; }
                    }
                if (bestTo >= 0)
                {
                    // groupOf is updated so later small groups see the merged membership. The
                    // source becomes an empty list so group indices stay valid, and empty lists
                    // are skipped below.
                    foreach (int i in mi) groupOf[i] = bestTo;
                    groups[bestTo].AddRange(mi);
                    groups[gi] = new List<int>();
                }
            }

            var placedGroups = new List<Group>();
            foreach (var mi in groups)
            {
                if (mi.Count == 0) continue;
                double cx = mi.Average(i => pts[i].X), cy = mi.Average(i => pts[i].Y);
                // Chooses the member nearest the centroid, so every combiner lands on an actual
                // string's A terminal.
                int repI = mi[0]; double bm = double.MaxValue;
                foreach (int i in mi)
                {
                    double d = (pts[i].X - cx) * (pts[i].X - cx) + (pts[i].Y - cy) * (pts[i].Y - cy);
                    if (d < bm) { bm = d; repI = i; }
                }
                placedGroups.Add(new Group { Pos = pts[repI], StringIds = mi });
            }
            return placedGroups;
        }

        /// <summary>
        /// Yields every point in the 3×3 block of cells around i, including i itself and points
        /// beyond reach. Callers filter.
        /// </summary>
        private static IEnumerable<int> Neighbors(int i, Dictionary<(long, long), List<int>> grid, List<XY> pts, double cell)
        {
            long gx = Cell(pts[i].X, cell), gy = Cell(pts[i].Y, cell);
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (grid.TryGetValue((gx + dx, gy + dy), out var l))
                        foreach (int j in l) yield return j;
        }

        // ===== Free inverter placement =====

        private static List<PlacedInverterLite> BuildFreeInverters(List<XY> cbPts, List<int> cbW, List<XY> panelPts,
            IReadOnlyList<InverterInput> existing, XY? gear, LightweightCablingOptions opt, LightweightCablingResult res)
        {
            // Combiners are split into sections using a block cell size of 130, then clustered
            // into weight-balanced centres. assign0 maps each combiner to a global centre index.
            var (cents0, assign0, sectionLoads) = PlaceInvertersPerSection(cbPts, cbW, opt.SkuAcKw(), opt.FreeDcAc, opt.StringKw, 130.0, opt.BandTol);

            List<XY> cents;
            // When switchgear is given and MvWeight is positive, each non-empty centre moves to a
            // median of its combiners pulled toward the gear. Empty centres keep their k-means
            // position.
            if (gear != null && opt.MvWeight > 0)
            {
                var sec = new List<List<XY>>();
                for (int d = 0; d < cents0.Count; d++) sec.Add(new List<XY>());
                for (int i = 0; i < cbPts.Count; i++) sec[assign0[i]].Add(cbPts[i]);
                cents = new List<XY>(cents0);
                for (int d = 0; d < cents.Count; d++)
                    if (sec[d].Count > 0) cents[d] = WeightedMedian(sec[d], gear.Value, opt.MvWeight);
            }
            else
            {
                cents = cents0;
            }

            // Every centre is moved off the panel area so that no string terminal lies within
            // RoadClearanceFt of it.
            cents = SnapToVoid(cents, panelPts, opt.RoadClearanceFt);

            var exist = (existing ?? new List<InverterInput>()).ToList();
            var used = new bool[exist.Count];
            // New inverters are numbered after the highest existing number. For example, existing
            // 3 and 7 give new 8, 9 and so on.
            int nextNew = exist.Count > 0 ? exist.Max(e => e.Number) : 0;
            var invs = new List<PlacedInverterLite>();

            var secLoad = new int[cents.Count];
            for (int i = 0; i < cbPts.Count; i++) secLoad[assign0[i]] += cbW[i];
            // Centres are matched greedily, in index order, to the nearest unused existing
            // inverter, so earlier centres get first pick. A matched inverter keeps its number but
            // moves to the centre, and it counts as new if it moved more than 5.
            for (int di = 0; di < cents.Count; di++)
            {
                int bestI = -1; double bd = double.MaxValue;
                for (int k = 0; k < exist.Count; k++)
                {
                    if (used[k]) continue;
                    double d = cents[di].DistanceTo(exist[k].Pos);
                    if (d < bd) { bd = d; bestI = k; }
                }
                if (bestI >= 0)
                {
                    used[bestI] = true;
                    invs.Add(new PlacedInverterLite { Number = exist[bestI].Number, Location = cents[di], IsNew = bd > 5.0, FromNumber = exist[bestI].Number, StringLoad = secLoad[di] });
                }
                else
                {
                    nextNew++;
                    invs.Add(new PlacedInverterLite { Number = nextNew, Location = cents[di], IsNew = true, FromNumber = 0, StringLoad = secLoad[di] });
                }
            }
            // Existing inverters that no centre claimed are reported but not returned.
            int freeCount = used.Count(u => !u);
            if (freeCount > 0) res.Warnings.Add($"{freeCount} existing inverter(s) left unused by free placement.");
            return invs;
        }

        /// <summary>
        /// A Weiszfeld-style geometric median: each point is weighted by 1/distance, and the gear
        /// carries mvWeight times that weight. The 1e-6 floor avoids division by zero when the estimate
        /// lands on a point.
        /// </summary>
        private static XY WeightedMedian(List<XY> pts, XY gear, double mvWeight, int iters = 40)
        {
            // Starts at the plain mean and always runs the full iteration count, with no
            // convergence test. A larger mvWeight pulls the result further toward the gear.
            double gx = pts.Average(p => p.X), gy = pts.Average(p => p.Y);
            for (int it = 0; it < iters; it++)
            {
                double wxs = 0, wys = 0, wsum = 0;
                foreach (var p in pts)
                {
                    double d = Math.Max(Math.Sqrt((p.X - gx) * (p.X - gx) + (p.Y - gy) * (p.Y - gy)), 1e-6);
                    double w = 1.0 / d;
                    wxs += w * p.X; wys += w * p.Y; wsum += w;
                }
                {
                    double d = Math.Max(Math.Sqrt((gear.X - gx) * (gear.X - gx) + (gear.Y - gy) * (gear.Y - gy)), 1e-6);
                    double w = mvWeight / d;
                    wxs += w * gear.X; wys += w * gear.Y; wsum += w;
                }
                gx = wxs / wsum; gy = wys / wsum;
            }
            return new XY(gx, gy);
        }

        /// <summary>
        /// Returns one position per centre. A centre already clear is kept. Otherwise square rings
        /// of half-clearance steps are searched outward, and the closest clear point on the first
        /// ring that has any is taken. If none is found within 399 rings, the centre is kept
        /// unchanged.
        /// </summary>
        private static List<XY> SnapToVoid(List<XY> cents, IReadOnlyList<XY> panelPts, double clear)
        {
            var grid = new Dictionary<(long, long), List<XY>>();
            foreach (var p in panelPts)
            {
                var key = (Cell(p.X, clear), Cell(p.Y, clear));
                if (!grid.TryGetValue(key, out var l)) { l = new List<XY>(); grid[key] = l; }
                l.Add(p);
            }
            double clear2 = clear * clear;
            // A point is clear when no panel point lies within clear of it, boundary included. The
            // cell size equals clear, so checking the 3×3 cells is enough.
            var isClear = new Func<double, double, bool>((px, py) =>
            {
                long gx = Cell(px, clear), gy = Cell(py, clear);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        if (grid.TryGetValue((gx + dx, gy + dy), out var l))
                            foreach (var q in l)
                            {
                                double ex = q.X - px, ey = q.Y - py;
                                if (ex * ex + ey * ey <= clear2) return false;
                            }
                return true;
            });

            // With clear 20 the step is 10, so ring 1 tests the 8 offsets at ±10 and ring 2 the 16
            // offsets at ±20.
            double step = clear / 2.0;
            var res = new List<XY>(cents.Count);
            foreach (var c in cents)
            {
                if (isClear(c.X, c.Y)) { res.Add(c); continue; }
                XY best = c; bool found = false;
                for (int r = 1; r < 400 && !found; r++)
                {
                    double bd = double.MaxValue;
                    for (int dx = -r; dx <= r; dx++)
                        for (int dy = -r; dy <= r; dy++)
                        {
                            // Only cells on the ring's perimeter are tested; inner cells were
                            // covered by earlier rings.
                            if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != r) continue;
                            double px = c.X + dx * step, py = c.Y + dy * step;
                            if (!isClear(px, py)) continue;
                            double d = (px - c.X) * (px - c.X) + (py - c.Y) * (py - c.Y);
                            if (d < bd) { bd = d; best = new XY(px, py); }
                        }
                    if (bd < double.MaxValue) found = true;
                }
                res.Add(best);
            }
            return res;
        }

        /// <summary>
        /// Within each connected block, N = max(1, round(strings × StringKw / (ACkW × DcAc))), and
        /// the per-centre weight cap is ceil(strings / N × bandTol). For example, 900 strings × 10
        /// / (4000 × 1.25) = 1.8 gives N = 2, and 900 / 2 × 1.1 gives a cap of 495.
        /// </summary>
        private static (List<XY> cents, int[] assign, int[] sectionLoads) PlaceInvertersPerSection(List<XY> cbPts, List<int> cbW,
            double acKw, double dcAc, double stringKw, double blockCell, double bandTol)
        {
            int n = cbPts.Count;
            var blocks = FieldBlocks(cbPts, blockCell);
            var cents = new List<XY>();
            var assign = new int[n];
            var sectionLoads = new List<int>();
            foreach (var bm in blocks)
            {
                var pb = bm.Select(i => cbPts[i]).ToList();
                var wb = bm.Select(i => cbW[i]).ToList();
                int tot = wb.Sum();
                int N = Math.Max(1, (int)Math.Round(tot * stringKw / (acKw * dcAc)));
                int wcap = (int)Math.Ceiling((double)tot / N * bandTol);
                var (c, a, l) = BalancedKMeans(pb, wb, N, wcap, 16);
                // Each block's local centre indices are shifted by the number of centres already
                // placed, so assign holds global indices.
                int off = cents.Count;
                cents.AddRange(c);
                sectionLoads.AddRange(l);
                for (int i = 0; i < bm.Count; i++) assign[bm[i]] = off + a[i];
            }
            return (cents, assign, sectionLoads.ToArray());
        }

        /// <summary>
        /// With N at or above the point count, each point becomes its own centre. Otherwise seeding
        /// starts near the mean and adds farthest points. Each round then does a capped assignment
        /// and a weighted centroid update, stopping once no centre moves more than 1.
        /// </summary>
        private static (List<XY> cents, int[] assign, int[] load) BalancedKMeans(List<XY> pts, List<int> w, int N, int wcap, int iters = 16)
        {
            int n = pts.Count;
            if (N <= 0) N = 1;
            if (N >= n) return (pts.ToList(), Enumerable.Range(0, n).ToArray(), w.ToArray());

            // seed at the point nearest the mean, then add the farthest point until N centres exist
            double mx = pts.Average(p => p.X), my = pts.Average(p => p.Y);
            int si = 0; double bd = double.MaxValue;
            for (int i = 0; i < n; i++) { double d = (pts[i].X - mx) * (pts[i].X - mx) + (pts[i].Y - my) * (pts[i].Y - my); if (d < bd) { bd = d; si = i; } }
            var centres = new List<XY> { pts[si] };
            while (centres.Count < N)
            {
                int bi = 0; double farthestDist = -1;
                for (int i = 0; i < n; i++)
                {
                    double d = double.MaxValue;
                    foreach (var e in centres) { double v = pts[i].DistanceTo(e); if (v < d) d = v; }
                    if (d > farthestDist) { farthestDist = d; bi = i; }
                }
                centres.Add(pts[bi]);
            }

            var assign = new int[n];
            var load = new int[N];
            for (int it = 0; it < iters; it++)
            {
                Assign(n, N, pts, centres, wcap, w, assign, load);
                var wx = new double[N]; var wy = new double[N]; var ws = new double[N];
                for (int i = 0; i < n; i++)
                {
                    int j = assign[i];
                    wx[j] += pts[i].X * w[i]; wy[j] += pts[i].Y * w[i]; ws[j] += w[i];
                }
                double move = 0;
                for (int j = 0; j < N; j++)
                {
                    // A centre that received no weight keeps its previous position instead of
                    // dividing by zero.
                    if (ws[j] > 0)
                    {
                        var nc = new XY(wx[j] / ws[j], wy[j] / ws[j]);
                        move = Math.Max(move, centres[j].DistanceTo(nc));
                        centres[j] = nc;
                    }
                }
                if (move <= 1.0) break;
            }
            // A final assignment makes the returned assign and load arrays match the final
            // centres.
            Assign(n, N, pts, centres, wcap, w, assign, load);
            return (centres, assign, load);
        }

        /// <summary>
        /// Points are placed in order of distance to their nearest centre, closest first. Each goes
        /// to the nearest centre whose load stays within wcap; a wcap of 0 or less disables the
        /// cap. If no centre fits, the point goes to the least-loaded centre, which may then exceed
        /// the cap.
        /// </summary>
        private static void Assign(int n, int N, List<XY> pts, List<XY> centres, int wcap, List<int> w, int[] assign, int[] load)
        {
            Array.Clear(load, 0, N);
            foreach (int i in Enumerable.Range(0, n).OrderBy(k => buildDist(k)).ToArray())
            {
                int bj = -1; double bd = double.MaxValue;
                for (int j = 0; j < N; j++)
                {
                    if (wcap > 0 && load[j] + w[i] > wcap) continue;
                    double d = pts[i].DistanceTo(centres[j]);
                    if (d < bd) { bd = d; bj = j; }
                }
                if (bj < 0)
                {
                    bj = 0; int l0 = load[0];
                    for (int j = 1; j < N; j++) if (load[j] < l0) { l0 = load[j]; bj = j; }
                }
                assign[i] = bj; load[bj] += w[i];
            }
            double buildDist(int i) { double d = double.MaxValue; foreach (var c in centres) { double v = pts[i].DistanceTo(c); if (v < d) d = v; } return d; }
        }

        /// <summary>
        /// Buckets points into cells, then flood-fills across the 8 neighbouring cells. Points in
        /// touching occupied cells therefore share a block, and any gap of at least one empty cell
        /// separates blocks.
        /// </summary>
        private static List<List<int>> FieldBlocks(IReadOnlyList<XY> pts, double cell)
        {
            var buckets = new Dictionary<(long, long), List<int>>();
            for (int i = 0; i < pts.Count; i++)
            {
                var key = (Cell(pts[i].X, cell), Cell(pts[i].Y, cell));
                if (!buckets.TryGetValue(key, out var l)) { l = new List<int>(); buckets[key] = l; }
                l.Add(i);
            }
            var visited = new HashSet<(long, long)>();
            var blocks = new List<List<int>>();
            foreach (var key in buckets.Keys)
            {
                if (visited.Contains(key)) continue;
                var members = new List<int>();
                var queue = new Queue<(long, long)>();
                queue.Enqueue(key); visited.Add(key);
                while (queue.Count > 0)
                {
                    var k = queue.Dequeue();
                    if (buckets.TryGetValue(k, out var l)) members.AddRange(l);
                    for (int dx = -1; dx <= 1; dx++)
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            if (dx == 0 && dy == 0) continue;
                            var nk = (k.Item1 + dx, k.Item2 + dy);
                            if (buckets.ContainsKey(nk) && !visited.Contains(nk)) { visited.Add(nk); queue.Enqueue(nk); }
                        }
                }
                blocks.Add(members);
            }
            return blocks;
        }

        // Smallest catalog SKU that holds the box's strings; the largest SKU when none does.
        private static int SmallestSku(int stringsPerBox)
        {
            // For example, 13 strings get a 16 and 40 strings get a 32.
            foreach (int c in SkuCatalog) if (c >= stringsPerBox) return c;
            return SkuCatalog[SkuCatalog.Length - 1];
        }

        // ===== Grid / union-find primitives =====

        private static long Cell(double v, double cell)
        {
            // Floor rather than truncation keeps negative coordinates in the correct cell: -0.5
            // with cell 10 gives -1, not 0.
            return (long)Math.Floor(v / cell);
        }

        private static int Find(int[] p, int x)
        {
            // Path halving: each visited node is pointed at its grandparent, shortening future
            // lookups.
            while (p[x] != x) { p[x] = p[p[x]]; x = p[x]; }
            return x;
        }

        private static void Union(int[] p, int a, int b)
        {
            int ra = Find(p, a), rb = Find(p, b);
            // No rank or size is kept; a's root is simply attached under b's root.
            if (ra != rb) p[ra] = rb;
        }
    }
}
