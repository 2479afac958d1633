/*
 * Extension helpers for AutoCAD 2D and 3D points: conversions that drop Z or set it to zero,
 * offsets, midpoints, tolerance comparisons, and a test of which side of a directed line a point
 * lies on.
 */
using Autodesk.AutoCAD.Geometry;
using System;

namespace ObteVio
{
    public static class PointExtensions
    {
        /// <summary>
        /// Drops Z; as3d below places the point at Z = 0, so a round trip loses any elevation.
        /// </summary>
        public static Point2d as2d(this Point3d pt)
        {
            return new Point2d(pt.X, pt.Y);
        }
        public static Point3d as3d(this Point2d pt)
        {
            return new Point3d(pt.X, pt.Y, 0);
        }

        /// <summary>
        /// ang is in radians, as Math.Cos and Math.Sin expect; angle 0 moves along +X and PI/2
        /// along +Y.
        /// </summary>
        public static Point2d Polar(this Point2d pt, double ang, double dist)
        {
            double deltaX = dist * Math.Cos(ang);
            double deltaY = dist * Math.Sin(ang);

            return new Point2d(pt.X + deltaX, pt.Y + deltaY);
        }

        public static Point2d AddXY(this Point2d pt, double x, double y)
        {
            return new Point2d(pt.X + x, pt.Y + y);
        }

        public static Point2d MidpointTo(this Point2d pt, Point2d otherPt)
        {
            double x = (pt.X + otherPt.X) / 2;
            double y = (pt.Y + otherPt.Y) / 2;

            return new Point2d(x, y);
        }

        /// <summary>
        /// Compares only X and Y, each with the double vClose using tol, so points that differ only
        /// in Z count as close.
        /// </summary>
        public static bool vClose(this Point3d p1, Point3d p2, double tol = 0.001)
        {
            if (p1.X.vClose(p2.X, tol) && p1.Y.vClose(p2.Y, tol))
            {
                return true;
            }
            return false;
        }
        public static bool vClose(this Point2d p1, Point2d p2, double tol = 0.001)
        {
            if (p1.X.vClose(p2.X, tol) && p1.Y.vClose(p2.Y, tol))
            {
                return true;
            }
            return false;
        }

        public static int FindSide(this Point2d c, LineSegment2d seg)
        {
            return FindSide(c, seg.StartPoint, seg.EndPoint);
        }

        /// <summary>
        /// Returns 1 when c lies left of the direction from a to b, -1 when it lies right and 0
        /// when it is on the line; e.g. a (0,0), b (1,1), c (0,1) gives 1.
        /// </summary>
        public static int FindSide(this Point2d c, Point2d a, Point2d b)
        {
            // Near-vertical lines are handled apart to avoid dividing by a near-zero X difference;
            // which side is left depends on whether the line runs up or down.
            if (b.X.vClose(a.X))
            {
                if (c.X < b.X)
                {
                    if (b.Y > a.Y) return 1;
                    else return -1;
                }
                else if (c.X > b.X)
                {
                    if (b.Y > a.Y) return -1;
                    else return 1;
                }
                else
                {
                    return 0;
                }
            }
            else if (b.Y.vClose(a.Y))
            {
                // Near-horizontal lines compare Y directly, and the sign flips when the line runs
                // toward -X.
                if (c.Y < b.Y)
                {
                    if (b.X > a.X) return -1;
                    else return 1;
                }
                else if (c.Y > b.Y)
                {
                    if (b.X > a.X) return 1;
                    else return -1;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                // The general case compares c.Y with the line's Y at c.X; above the line is left
                // when a to b runs toward +X.
                double m = (b.Y - a.Y) / (b.X - a.X);
                double c2 = a.Y - a.X * m;
                double cx = m * c.X + c2;

                if (m!=0)
                {
                    if (c.Y > cx)
                    {
                        if (b.X > a.X) return 1;
                        else return -1;
                    }
                    else if (c.Y < cx)
                    {
                        if (b.X > a.X) return -1;
                        else return 1;
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    return 0;
                }
            }
        }
    }
}
