/*
 * Computes home-run routes from string endpoints to inverter positions in plain XY coordinates.
 * RunXY first tries the AutoCAD-geometry router, which pairs endpoints, assigns each pair to the
 * inverter nearest its midpoint and passes group boundaries to TrunkRouter. If the AutoCAD
 * assembly or its type initialisation is unavailable, it falls back to RunStub instead. RunStub
 * gives a straight-line estimate to each endpoint's nearest inverter, optionally via the
 * inverters' centroid, and counts legs that cross a boundary. Both fill the same
 * HomerunRoutingResult, and IsStub tells which one ran.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio.PaletteHarness
{
    public readonly struct XY
    {
        public readonly double X;
        public readonly double Y;
        public XY(double x, double y) { X = x; Y = y; }
        public double DistanceTo(XY o) { double dx = X - o.X, dy = Y - o.Y; return Math.Sqrt(dx * dx + dy * dy); }
    }
    public sealed class HomerunRoutingInputsXY
    {
        public IReadOnlyList<XY> StringEndpoints { get; set; }
        public IReadOnlyDictionary<int, XY> Inverters { get; set; }
        public IReadOnlyList<IReadOnlyList<XY>> GroupBoundaries { get; set; }
        public bool HubMode { get; set; }
    }
    public sealed class HomerunRoutingResult
    {
        public double TotalTrunkLength { get; set; }
        public double TotalBranchLength { get; set; }
        public int RouteCount => RoutePolylines.Count;
        public int ObstructedPathWarningCount { get; set; }
        public List<XY[]> RoutePolylines { get; set; } = new List<XY[]>();
        /// <summary>
        /// Defaults to true; only the AutoCAD-based router sets it to false.
        /// </summary>
        public bool IsStub { get; set; } = true;
        public string Mode { get; set; } = "";
    }
    public static class HomerunRoutingCore
    {
        public static HomerunRoutingResult RunXY(HomerunRoutingInputsXY inputs)
        {
            if (inputs == null) throw new ArgumentNullException(nameof(inputs));
            // Only these two exceptions switch to the stub; any other failure in the real router
            // propagates to the caller.
            try { return HomerunRoutingCoreRealRouter.Run(inputs); }
            catch (System.IO.FileNotFoundException) { /* AutoCAD assembly not present */ }
            catch (TypeInitializationException) { /* AutoCAD provider missing */ }
            return RunStub(inputs);
        }
        internal static HomerunRoutingResult RunStub(HomerunRoutingInputsXY inputs)
        {
            var result = new HomerunRoutingResult
            {
                Mode = inputs.HubMode ? "Hub" : "Direct",
                IsStub = true,
            };
            var endpoints = inputs.StringEndpoints;
            var invMap = inputs.Inverters;
            // With no endpoints or no inverters, the result is empty but still carries its mode.
            if (endpoints == null || endpoints.Count == 0 || invMap == null || invMap.Count == 0)
                return result;
            var invList = new List<XY>(invMap.Count);
            foreach (var kv in invMap) invList.Add(kv.Value);
            double hubX = 0, hubY = 0;
            for (int i = 0; i < invList.Count; i++) { hubX += invList[i].X; hubY += invList[i].Y; }
            // The hub is the centroid of all inverter positions; for example, inverters at (0,0)
            // and (10,0) give a hub at (5,0).
            var hub = new XY(hubX / invList.Count, hubY / invList.Count);
            for (int i = 0; i < endpoints.Count; i++)
            {
                var ep = endpoints[i];
                var inv = invList[0];
                double best = ep.DistanceTo(inv);
                // Picks the nearest inverter by straight distance; on a tie, the one met first in
                // dictionary order is kept.
                for (int j = 1; j < invList.Count; j++)
                {
                    double d = ep.DistanceTo(invList[j]);
                    if (d < best) { best = d; inv = invList[j]; }
                }
                // Hub routing needs two or more inverters. Example: with inverters (0,0) and
                // (10,0) and endpoint (8,4), the nearest is (10,0) at about 4.47, so direct mode
                // adds 4.47. Hub mode adds 5 to the hub plus 5 from hub to endpoint, 10 in all.
                bool viaHub = inputs.HubMode && invList.Count > 1;
                if (viaHub)
                {
                    result.TotalTrunkLength += inv.DistanceTo(hub) + hub.DistanceTo(ep);
                    result.RoutePolylines.Add(new[] { inv, hub, ep });
                }
                else
                {
                    // The stub puts all length into the trunk total, so branch length stays zero.
                    result.TotalTrunkLength += best;
                    result.RoutePolylines.Add(new[] { inv, ep });
                }
                if (inputs.GroupBoundaries != null && inputs.GroupBoundaries.Count > 0)
                {
                    foreach (var gb in inputs.GroupBoundaries)
                    {
                        if (gb == null || gb.Count < 3) continue;
                        // A route is flagged only when its endpoint lies outside the boundary and
                        // a leg properly crosses one of its edges. The break counts each endpoint
                        // at most once.
                        if (!PointInPolygon(ep, gb) && (viaHub
                                ? (SegmentCrossesPolygon(inv, hub, gb) || SegmentCrossesPolygon(hub, ep, gb))
                                : SegmentCrossesPolygon(inv, ep, gb)))
                        {
                            result.ObstructedPathWarningCount++;
                            break;
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Uses even-odd ray casting: each edge that straddles the point's Y and crosses to its
        /// right toggles the result. The tiny term keeps the denominator off zero, and points
        /// exactly on an edge may land either way.
        /// </summary>
        private static bool PointInPolygon(XY pt, IReadOnlyList<XY> poly)
        {
            bool inside = false;
            int n = poly.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = poly[i].X, yi = poly[i].Y;
                double xj = poly[j].X, yj = poly[j].Y;
                if (((yi > pt.Y) != (yj > pt.Y)) && (pt.X < (xj - xi) * (pt.Y - yi) / (yj - yi + 1e-12) + xi))
                    inside = !inside;
            }
            return inside;
        }
        private static bool SegmentCrossesPolygon(XY a, XY b, IReadOnlyList<XY> poly)
        {
            int n = poly.Count;
            // j trails i, so the closing edge from the last vertex back to the first is tested
            // too.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                if (SegmentsIntersect(a, b, poly[j], poly[i])) return true;
            }
            return false;
        }
        private static bool SegmentsIntersect(XY p1, XY p2, XY p3, XY p4)
        {
            double d1 = Cross(p4.X - p3.X, p4.Y - p3.Y, p1.X - p3.X, p1.Y - p3.Y);
            double d2 = Cross(p4.X - p3.X, p4.Y - p3.Y, p2.X - p3.X, p2.Y - p3.Y);
            double d3 = Cross(p2.X - p1.X, p2.Y - p1.Y, p3.X - p1.X, p3.Y - p1.Y);
            double d4 = Cross(p2.X - p1.X, p2.Y - p1.Y, p4.X - p1.X, p4.Y - p1.Y);
            // Strict signs mean only proper crossings count; touching an edge, ending on it or
            // running along it does not.
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
                return true;
            return false;
        }
        private static double Cross(double ax, double ay, double bx, double by) => ax * by - ay * bx;
    }
    internal static class HomerunRoutingCoreRealRouter
    {
        public static HomerunRoutingResult Run(HomerunRoutingInputsXY inputs)
        {
            var result = new HomerunRoutingResult
            {
                Mode = inputs.HubMode ? "Hub" : "Direct",
                IsStub = false,
            };
            var endpoints = inputs.StringEndpoints;
            var invMap = inputs.Inverters;
            if (endpoints == null || endpoints.Count == 0 || invMap == null || invMap.Count == 0)
                return result;
            var invPoints = new Dictionary<int, Point2d>(invMap.Count);
            foreach (var kv in invMap) invPoints[kv.Key] = new Point2d(kv.Value.X, kv.Value.Y);
            var router = new TrunkRouter(Math.PI / 12.0);
            router.DispersedMode = !inputs.HubMode;
            // Endpoints are read in consecutive pairs, one pair per string, and with an odd count
            // the last endpoint is ignored. The stub, by contrast, routes every endpoint
            // separately.
            int pairCount = endpoints.Count / 2;
            int fallbackInvNum = -1;
            // The first key in dictionary order is a default, kept only if no squared distance
            // compares below double.MaxValue, as with NaN coordinates.
            foreach (var k in invPoints.Keys) { fallbackInvNum = k; break; }
            for (int i = 0; i < pairCount; i++)
            {
                var aXy = endpoints[i * 2];
                var bXy = endpoints[i * 2 + 1];
                var a = new Point2d(aXy.X, aXy.Y);
                var b = new Point2d(bXy.X, bXy.Y);
                int invNum = fallbackInvNum;
                // The pair goes to the inverter nearest its midpoint, compared by squared distance
                // because only the order matters.
                double mx = (aXy.X + bXy.X) * 0.5;
                double my = (aXy.Y + bXy.Y) * 0.5;
                double bestDist = double.MaxValue;
                foreach (var kv in invPoints)
                {
                    double dx = kv.Value.X - mx;
                    double dy = kv.Value.Y - my;
                    double dist = dx * dx + dy * dy;
                    if (dist < bestDist) { bestDist = dist; invNum = kv.Key; }
                }
                // Labels use the zero-based pair index, so the first pair is S0, C0 and 1/0.
                router.AddStringEndpoints(a, b, invPoints[invNum], invNum, "S" + i, "C" + i, "1/" + i);
            }
            if (inputs.GroupBoundaries != null)
            {
                foreach (var gb in inputs.GroupBoundaries)
                {
                    if (gb == null || gb.Count < 3) continue;
                    var pts = new Point2d[gb.Count];
                    for (int i = 0; i < gb.Count; i++) pts[i] = new Point2d(gb[i].X, gb[i].Y);
                    router.AddPanelGroupBoundary(pts);
                }
            }
            var solution = router.ComputeRouting();
            // A null solution leaves zero lengths and no polylines, but the warning count is still
            // read from the router.
            if (solution != null)
            {
                solution.CalculateMetrics();
                result.TotalTrunkLength = solution.Metrics.TotalTrunkLength;
                result.TotalBranchLength = solution.Metrics.TotalBranchLength;
                foreach (var tr in solution.Trunks)
                {
                    // Trunks with fewer than two points are dropped, so RouteCount can be lower
                    // than the trunk count.
                    if (tr.Points == null || tr.Points.Count < 2) continue;
                    var poly = new XY[tr.Points.Count];
                    for (int i = 0; i < tr.Points.Count; i++) poly[i] = new XY(tr.Points[i].X, tr.Points[i].Y);
                    result.RoutePolylines.Add(poly);
                }
            }
            result.ObstructedPathWarningCount = router.ObstructedPathWarnings?.Count ?? 0;
            return result;
        }
    }
}
