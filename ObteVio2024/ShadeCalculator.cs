/*
 * Estimates what fraction of a receiving tracker row is shaded by a neighbouring casting row for a
 * given sun position. ComputeShadeFraction scales the across-row fraction from
 * ComputeCrossAxisFraction by how much of the receiving row's length the casting row overlaps.
 * ComputeCrossAxisFraction rejects missing inputs, night or a sun at or below the horizon, rows
 * more than 5 degrees from parallel, zero row offset and a sun on the far side. It then derives
 * the cross-row sun angle, the rotation from TrackerRotationDeg and the fraction from
 * CrossSectionShadeFraction.
 */
using System;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Shaded fraction between tracker rows and HSAT tracker ray-plane geometry.
    /// </summary>
    public static class ShadeCalculator
    {
        private const double DegToRad = Math.PI / 180.0;
        private const double CollinearityAngleDeg = 5.0;

        public static double ComputeShadeFraction(
            TrackerRow castingRow,
            TrackerRow receivingRow,
            SunPosition sun,
            TrackerShadeGeometry geometry)
        {
            // A zero-length receiving row also yields 0 here, so the division by receivingMag
            // below only runs with a positive length.
            double crossAxis = ComputeCrossAxisFraction(castingRow, receivingRow, sun, geometry);
            if (crossAxis <= 0.0)
                return 0.0;

            double receivingDx = receivingRow.AxisEnd.Item1 - receivingRow.AxisStart.Item1;
            double receivingDy = receivingRow.AxisEnd.Item2 - receivingRow.AxisStart.Item2;
            double receivingMag = Math.Sqrt(receivingDx * receivingDx + receivingDy * receivingDy);
            receivingDx /= receivingMag;
            receivingDy /= receivingMag;

            double centerDx = (castingRow.AxisStart.Item1 + castingRow.AxisEnd.Item1
                - receivingRow.AxisStart.Item1 - receivingRow.AxisEnd.Item1) * 0.5;
            double centerDy = (castingRow.AxisStart.Item2 + castingRow.AxisEnd.Item2
                - receivingRow.AxisStart.Item2 - receivingRow.AxisEnd.Item2) * 0.5;
            double centerOffset = centerDx * receivingDx + centerDy * receivingDy;

            double castingDx = castingRow.AxisEnd.Item1 - castingRow.AxisStart.Item1;
            double castingDy = castingRow.AxisEnd.Item2 - castingRow.AxisStart.Item2;
            double receivingHalf = receivingMag * 0.5;
            double castingHalf = Math.Sqrt(castingDx * castingDx + castingDy * castingDy) * 0.5;
            // Intersection of [centerOffset ± castingHalf] with [±receivingHalf], clamped at 0.
            // Receiving (0,0)-(10,0) and casting (5,5)-(15,5) give offset 5 and halves of 5, so
            // overlap = min(10,5) − max(0,−5) = 5, half the row.
            double overlap = Math.Max(
                0.0,
                Math.Min(centerOffset + castingHalf, receivingHalf)
                - Math.Max(centerOffset - castingHalf, -receivingHalf));

            return crossAxis * overlap / receivingMag;
        }

        internal static double ComputeCrossAxisFraction(
            TrackerRow cast,
            TrackerRow recv,
            SunPosition sun,
            TrackerShadeGeometry geometry)
        {
            if (cast == null || recv == null || geometry == null ||
                geometry.CollectorWidthM <= 0.0 || geometry.MetersPerUnit <= 0.0 ||
                sun.IsNighttime || sun.ElevationDeg <= 0.0)
            {
                return 0.0;
            }

            double receivingDx = recv.AxisEnd.Item1 - recv.AxisStart.Item1;
            double receivingDy = recv.AxisEnd.Item2 - recv.AxisStart.Item2;
            double castingDx = cast.AxisEnd.Item1 - cast.AxisStart.Item1;
            double castingDy = cast.AxisEnd.Item2 - cast.AxisStart.Item2;
            double recMag = Math.Sqrt(receivingDx * receivingDx + receivingDy * receivingDy);
            double castMag = Math.Sqrt(castingDx * castingDx + castingDy * castingDy);
            if (recMag <= 0.0 || castMag <= 0.0)
                return 0.0;

            receivingDx /= recMag;
            receivingDy /= recMag;

            // Absolute 2D cross product of the unit axes, which is the sine of the angle between
            // them; reversed but parallel rows therefore still count as parallel.
            double cross = Math.Abs(receivingDx * castingDy / castMag - receivingDy * castingDx / castMag);
            if (cross > Math.Sin(CollinearityAngleDeg * DegToRad))
                return 0.0;

            // Normal of the receiving row: its axis rotated by -90 deg.
            double normalX = receivingDy;
            double normalY = -receivingDx;

            // Offset between the row centres, projected on the receiving normal
            double centerDx = (cast.AxisStart.Item1 + cast.AxisEnd.Item1
                - recv.AxisStart.Item1 - recv.AxisEnd.Item1) * 0.5;
            double centerDy = (cast.AxisStart.Item2 + cast.AxisEnd.Item2
                - recv.AxisStart.Item2 - recv.AxisEnd.Item2) * 0.5;
            double offsetDot = centerDx * normalX + centerDy * normalY;
            if (Math.Abs(offsetDot) < 1e-9)
                return 0.0;

            double azimuthRad = sun.AzimuthDeg * DegToRad;
            double elevationRad = sun.ElevationDeg * DegToRad;
            // Not yet an angle: this is the component along the normal of the sun direction (sin
            // az·cos el, cos az·cos el). A sign opposite to offsetDot puts the sun on the side
            // away from the casting row, so no shade.
            double projectedSunAngleDeg = (Math.Sin(azimuthRad) * normalX
                + Math.Cos(azimuthRad) * normalY) * Math.Cos(elevationRad);
            if (Math.Abs(projectedSunAngleDeg) < 1e-12 ||
                Math.Sign(offsetDot) != Math.Sign(projectedSunAngleDeg))
            {
                return 0.0;
            }

            // Converts to the sun angle from vertical in the cross-row plane, in degrees, using
            // the vertical component sin(el).
            projectedSunAngleDeg = Math.Atan2(projectedSunAngleDeg, Math.Sin(elevationRad)) / DegToRad;
            double pitchM = Math.Abs(offsetDot) * geometry.MetersPerUnit;
            // The row's own range of motion is used only when it has tracker geometry and max
            // exceeds min; otherwise the geometry defaults apply.
            bool hasRom = recv.HasTrackerGeometry && recv.RomMaxDeg > recv.RomMinDeg;
            double rotation = TrackerRotationDeg(
                projectedSunAngleDeg,
                pitchM,
                geometry.CollectorWidthM,
                hasRom ? recv.RomMinDeg : geometry.DefaultRomMinDeg,
                hasRom ? recv.RomMaxDeg : geometry.DefaultRomMaxDeg,
                geometry.Backtracking);
            return CrossSectionShadeFraction(pitchM, geometry.CollectorWidthM, projectedSunAngleDeg, rotation);
        }

        public static double TrackerRotationDeg(
            double projectedSunAngleDeg,
            double pitchM,
            double widthM,
            double romMinDeg,
            double romMaxDeg,
            bool backtracking)
        {
            var rotation = projectedSunAngleDeg;
            // Starts from true tracking. With angle 60, pitch 3 and width 2, normalized is 1.5·0.5
            // = 0.75, so backtracking subtracts acos 0.75 ≈ 41.41 and gives about 18.59. A pitch
            // of 5 gives 1.25 and no backtrack.
            var normalized = pitchM / widthM * Math.Abs(Math.Cos(projectedSunAngleDeg * DegToRad));
            if (backtracking && normalized < 1.0)
            {
                rotation -= Math.Sign(projectedSunAngleDeg) * Math.Acos(normalized) / DegToRad;
            }

            // The clamp runs after backtracking, so a range limit overrides the backtracked angle.
            return Math.Max(romMinDeg, Math.Min(romMaxDeg, rotation));
        }

        public static double CrossSectionShadeFraction(
            double pitchM,
            double widthM,
            double projectedSunAngleDeg,
            double trackerRotationDeg)
        {
            // At or below 0 the sun is behind the collector, and no shade is counted.
            var incidence = Math.Cos((trackerRotationDeg - projectedSunAngleDeg) * DegToRad);
            if (incidence <= 0.0)
                return 0.0;

            // Clamped to [0,1]. With the example above under true tracking, incidence is 1 and the
            // fraction is 1 − 1.5/2 = 0.25. With the 18.59 rotation, incidence is 0.75 and the
            // fraction is 1 − 1.5/1.5 = 0.
            var fraction = 1.0 - pitchM * Math.Abs(Math.Cos(projectedSunAngleDeg * DegToRad))
                / (widthM * incidence);
            return Math.Max(0.0, Math.Min(1.0, fraction));
        }
    }
}
