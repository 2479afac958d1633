/*
 * Extension methods on double for tolerance comparison and angle work; RtoD converts radians to
 * degrees and uses vClose to snap results near 0, 90, 180, 270 or 360 to those exact values.
 */
using System;

namespace ObteVio
{
    public static class DoubleExtensions
    {
        public static bool vClose(this double d1, double d2, double tol = 0.001)
        {
            // Both bounds are strict, so a gap of exactly tol does not count as close.
            if (d1 < (d2 + tol) && d1 > (d2 - tol))
                return true;
            return false;
        }

        public static double RtoD(this double rad)
        {
            double d = rad * (180.0 / Math.PI);
            if (d.vClose(360.0))
                return 360.0;
            else if (d.vClose(270.0))
                return 270.0;
            else if (d.vClose(180.0))
                return 180.0;
            else if (d.vClose(90.0))
                return 90.0;
            else if (d.vClose(0.0))
                return 0.0;
            return d;
        }

        public static double AngleRationalise(this double ang)
        {
            // The result lies in [0, 2π]; exactly 2π is kept, because the first loop subtracts
            // only while the angle is above it.
            double pi2 = Math.PI * 2.0;
            while (ang > pi2) ang -= pi2;
            while (ang < 0.0) ang += pi2;
            return ang;
        }

        public static double DtoR(this double deg)
        {
            return deg * (Math.PI / 180.0);
        }
    }
}
