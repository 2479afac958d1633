using System.Collections.Generic;

namespace ObteVio
{
    public class UV
    {
        public double U;
        public double V;
        public UV(double u, double v)
        {
            U = u;
            V = v;
        }
    }

    /// <summary>
    /// Decides whether a point is inside by adding up quadrant changes along the edges. A total of
    /// ±4 means one full turn around the point.
    /// </summary>
    public class PointInPoly
    {
        #region === Private Methods ===
        // Quadrant Enumeration
        //       (North)
        //    1 | 0
        // W -------- E (East)
        //    2 | 3
        //      S
        private int GetQuadrant(UV vertex, UV p)
        {
            // A vertex level with the point or directly above or below it counts as west or south,
            // so points on an axis fall into one quadrant.
            if (vertex.U > p.U) //East
            {
                if (vertex.V > p.V) //North
                    return 0; //NE
                else
                    return 3; //SE
            }
            else
            {
                if (vertex.V > p.V) //North
                    return 1; //NW
                else
                    return 2; //SW
            }
        }

        private double X_intercept(UV p, UV q, double y)
        {
            // Gives the X where the edge crosses the horizontal line at y. It is only reached for
            // diagonal quadrant jumps, so p.V never equals q.V.
            return q.U - ((q.V - y) * ((p.U - q.U) / (p.V - q.V)));
        }

        private void AdjustDelta(ref int delta, UV vertex, UV next_vertex, UV p)
        {
            switch (delta)
            {
                case 2: // Dif=2, and Line from p to next_vertex Intercepts +X axis
                case -2:
                    // A diagonal jump of ±2 could pass either side of the point. If the crossing
                    // lies east of the point, the sign is flipped.
                    if (X_intercept(vertex, next_vertex, p.V) > p.U) // Requires an intercept calc to determine the side of the intersect point.
                        delta = -delta; // Change sign of delta
                    break;
                // Going between quadrants 0 and 3 is one step round the circle, so ±3 is turned
                // into ∓1.
                case 3: // Altered Intecept Rule, Due to P being the same as the x intercept vertex.
                    delta = -1;
                    break;
                case -3: // Altered Intecept Rule, Due to P being the same as the x intercept vertex.
                    delta = 1;
                    break;
            }
        }

        public bool PolygonContains(List<UV> polygon, UV point)
        {
            // polygon[0] is read before the loop, so an empty list throws. Callers check for
            // emptiness first.
            int quadrant = GetQuadrant(polygon[0], point); // Get Test Point Quadrant, Q1, Q2, Q3, Q4
            int angle = 0;

            // Proccess Polygon, Get total Anglular Delta based on Boundy approach with additional steps if an edge line intersects the +X axis.
            int vertexCount = polygon.Count;

            for (int i = 0; i < vertexCount; i++)
            {
                UV cur_pos = polygon[i];
                // The last vertex links back to the first, so the ring is treated as closed
                // whether or not the first vertex is repeated.
                UV next_pos = polygon[i + 1 < vertexCount ? i + 1 : 0]; // Next Vertex Or First Vertex when at the end of the vertex list.

                int next_quadrant = GetQuadrant(next_pos, point);

                int delta = next_quadrant - quadrant;

                AdjustDelta(ref delta, cur_pos, next_pos, point);

                angle += delta;
                quadrant = next_quadrant;
            }

            // Since we are always in quadrant order, we need to check only for 4 and -4.
            // Any other result such as zero represents we are on the same side regardless outside or inside.
            return ((angle == 4) || (angle == -4)); // True if inside Area Otherwise false.
        }
        #endregion
    }
}
