/*
 * Moves a point and an angle between a block's local frame and world space and back. Forward
 * scales the local point, rotates it by the insert rotation, then adds the insertion point.
 * ToBlockRelative undoes those steps in reverse order: it subtracts the insertion point, rotates
 * by minus the rotation, then divides by the scale. Both methods check their inputs before any
 * math. Every angle they return is normalized into [0, 2π).
 */
using System;

namespace ObteVio
{
    /// <summary>
    /// Pure math bridge between a panel definition's block-local frame
    /// (insertion point as origin, no scale or insertion rotation) and world space.
    ///
    /// For a block insert: world = P(insert) * R(rotation) * S(sx, sy) * (lx, ly).
    /// World angle = normalize(rotation + baseAngle).
    /// </summary>
    public static class BlockPanelFrame
    {
        public static void Forward(
            double lx, double ly, double baseAngle,
            double insX, double insY, double rotation, double sx, double sy,
            out double wx, out double wy, out double worldAngle)
        {
            ValidateInputs(lx, ly, baseAngle, insX, insY, rotation, sx, sy);

            double cos = Math.Cos(rotation);
            double sin = Math.Sin(rotation);

            double sxLx = lx * sx;
            double syLy = ly * sy;

            // Worked example: lx=1, ly=0, sx=2, rotation=π/2 and insertion (10,5) give sxLx=2,
            // cos≈0 and sin=1, so the world point is about (10,7).
            wx = insX + sxLx * cos - syLy * sin;
            wy = insY + sxLx * sin + syLy * cos;
            // Each normalized term is below 2π, so their sum can reach almost 4π, and the outer
            // Normalize wraps it back into range.
            worldAngle = Normalize(Normalize(rotation) + Normalize(baseAngle));
        }

        public static void ToBlockRelative(
            double wx, double wy, double worldAngle,
            double insX, double insY, double rotation, double sx, double sy,
            out double lx, out double ly, out double baseAngle)
        {
            ValidateInputs(
                wx,
                wy,
                worldAngle,
                insX,
                insY,
                rotation,
                sx,
                sy);

            double cos = Math.Cos(rotation);
            double sin = Math.Sin(rotation);

            double dx = wx - insX;
            double dy = wy - insY;

            // This applies the transposed rotation, which is the inverse rotation, and then
            // divides out the scale. ValidateInputs has already rejected a zero sx or sy.
            lx = (dx * cos + dy * sin) / sx;
            ly = (-dx * sin + dy * cos) / sy;
            // The difference of two normalized angles lies in (-2π, 2π). The outer Normalize maps
            // negative results up, so -π/2 becomes 3π/2.
            baseAngle = Normalize(Normalize(worldAngle) - Normalize(rotation));
        }

        public static double Normalize(double angle)
        {
            RequireFinite(angle, nameof(angle));
            const double tau = 2.0 * Math.PI;
            // C# % keeps the sign of the dividend, so a negative angle stays negative here and is
            // shifted up on the next line.
            double value = angle % tau;
            if (value < 0) value += tau;
            // Adding tau to a tiny negative remainder can round to exactly tau. That case is
            // folded to 0 so the result stays below 2π.
            return value >= tau ? 0.0 : value;
        }

        private static void ValidateInputs(
            double x,
            double y,
            double angle,
            double insX,
            double insY,
            double rotation,
            double sx,
            double sy)
        {
            RequireFinite(x, nameof(x));
            RequireFinite(y, nameof(y));
            RequireFinite(angle, nameof(angle));
            RequireFinite(insX, nameof(insX));
            RequireFinite(insY, nameof(insY));
            RequireFinite(rotation, nameof(rotation));
            RequireFinite(sx, nameof(sx));
            RequireFinite(sy, nameof(sy));
            // A zero scale would make ToBlockRelative divide by zero.
            if (sx == 0.0) throw new ArgumentException("Scale must be non-zero.", nameof(sx));
            if (sy == 0.0) throw new ArgumentException("Scale must be non-zero.", nameof(sy));
        }

        private static void RequireFinite(double value, string name)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new ArgumentException("Value must be finite.", name);
        }
    }
}
