/*
 * Picks a line to align along, trying three sources in order: a user polyline of two or more
 * points is returned as given; failing that, the InterGroup alley whose segment passes nearest the
 * inverter, as its start and end points; failing that, one edge of the bounding box of all panel
 * centers, on the side where the inverter stands farthest outside it. DistancePointToSegment is
 * the measure used to rank alleys. With no usable panels the result is a zero-length pair at the
 * inverter.
 */
using System;
using System.Collections.Generic;

namespace ObteVio.CombinerPlacement
{
    public static class AlignmentDeriver
    {
        public static IReadOnlyList<XY> Resolve(
            IReadOnlyList<XY> userTrenchPolyline,
            IReadOnlyList<Alley> alleys,
            IReadOnlyList<PanelGroupInputXY> panelGroups,
            XY inverterLocation)
        {
            // A polyline of one point cannot define a direction, so it falls through to the
            // derived choices below.
            if (userTrenchPolyline != null && userTrenchPolyline.Count >= 2)
                return userTrenchPolyline;

            Alley chosen = null;
            double chosenDist = double.MaxValue;
            if (alleys != null)
            {
                for (int i = 0; i < alleys.Count; i++)
                {
                    var al = alleys[i];
                    if (al == null) continue;
                    // Alleys of any other kind, and null entries, are never candidates.
                    if (al.Kind != AlleyKind.InterGroup) continue;
                    double d = DistancePointToSegment(inverterLocation, al.StartWorld, al.EndWorld);
                    // Strict less-than keeps the earliest alley when two lie at the same distance.
                    if (d < chosenDist)
                    {
                        chosenDist = d;
                        chosen = al;
                    }
                }
            }

            if (chosen != null)
                return new List<XY> { chosen.StartWorld, chosen.EndWorld };

            return BboxEdgeFacing(panelGroups, inverterLocation);
        }

        internal static IReadOnlyList<XY> BboxEdgeFacing(
            IReadOnlyList<PanelGroupInputXY> panelGroups,
            XY inverterLocation)
        {
            if (panelGroups == null || panelGroups.Count == 0)
                return new List<XY> { inverterLocation, inverterLocation };

            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            for (int i = 0; i < panelGroups.Count; i++)
            {
                var pg = panelGroups[i];
                if (pg == null || pg.Panels == null) continue;
                for (int j = 0; j < pg.Panels.Count; j++)
                {
                    var c = pg.Panels[j].Center;
                    if (c.X < minX) minX = c.X;
                    if (c.X > maxX) maxX = c.X;
                    if (c.Y < minY) minY = c.Y;
                    if (c.Y > maxY) maxY = c.Y;
                }
            }
            // Still true when every group or panel list is null, because the minimums stay at
            // MaxValue and the maximums at MinValue.
            if (minX > maxX || minY > maxY)
                return new List<XY> { inverterLocation, inverterLocation };

            // Each of the four gaps is positive only on the side where the inverter lies outside
            // the box; for example, box x 0..10, y 0..4 and inverter (15, 2) give dxE 5, dxW -15,
            // dyN -2, dyS -2, so the east edge (10,0)-(10,4) wins.
            double dxE = inverterLocation.X - maxX; // inverter east of bbox
            double dxW = minX - inverterLocation.X; // inverter west of bbox
            double dyN = inverterLocation.Y - maxY; // inverter north of bbox
            double dyS = minY - inverterLocation.Y; // inverter south of bbox

            double largest = Math.Max(Math.Max(dxW, dxE), Math.Max(dyS, dyN));
            var result = new List<XY>(2);

            // Equal gaps resolve in the order east, west, north, south, because exact equality is
            // tested in that order; an inverter inside the box gets the edge it is closest to.
            if (largest == dxE)
            {
                // Inverter is east of bbox - put alignment on east edge.
                result.Add(new XY(maxX, minY));
                result.Add(new XY(maxX, maxY));
            }
            else if (largest == dxW)
            {
                result.Add(new XY(minX, minY));
                result.Add(new XY(minX, maxY));
            }
            else if (largest == dyN)
            {
                result.Add(new XY(minX, maxY));
                result.Add(new XY(maxX, maxY));
            }
            else
            {
                // Inverter is south of bbox.
                result.Add(new XY(minX, minY));
                result.Add(new XY(maxX, minY));
            }
            return result;
        }

        public static double DistancePointToSegment(XY p, XY a, XY b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            // A segment shorter than 1e-6 is treated as a point, which avoids dividing by a
            // near-zero length.
            if (len2 < 1e-12)
                return p.DistanceTo(a);
            // t is the projection of p onto the line a-b, clamped to the segment; for a (0,0), b
            // (10,0), p (15,3): t 1.5 clamps to 1, the closest point is (10,0), and the distance
            // is sqrt(25+9), about 5.83.
            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            double cx = a.X + t * dx;
            double cy = a.Y + t * dy;
            double ex = p.X - cx;
            double ey = p.Y - cy;
            return Math.Sqrt(ex * ex + ey * ey);
        }
    }
}
