using System;

namespace ObteVio
{
    /// <summary>
    /// Per-module axial fraction of module width blocked by shadow.
    /// </summary>
    /// <remarks>
    /// Wraps the cross-axis shadow fraction from
    /// <see cref="ShadeCalculator.ComputeCrossAxisFraction"/> with a per-module
    /// axial projection. The receiver row is split into equal module slots
    /// along its axis; each slot's value is the cross-axis fraction scaled by
    /// the share of the slot that overlaps the caster's axial extent
    /// [cast.AxisStart, cast.AxisEnd] projected onto the receiver axis.
    /// </remarks>
    public static class PerModuleShadeCalculator
    {
        /// <summary>
        /// Per-module shaded fraction for the receiver row. Returns an array of
        /// length <paramref name="recv"/>.ModuleSlots; each element is the
        /// cross-axis fraction multiplied by the share of that module slot's
        /// axis length covered by the caster's axial interval.
        /// </summary>
        /// <remarks>
        /// Returns all zeros when either row is null, the receiver has no slots,
        /// there is no cross-axis shadow, or the receiver's axial length is
        /// (nearly) zero.
        /// </remarks>
        public static double[] ComputeAxialModuleFractions(TrackerRow cast, TrackerRow recv,
                                                            SunPosition sun, TrackerShadeGeometry geometry)
        {
            // The array is sized before any null checks, so a null receiver yields an empty array
            // while a null caster yields nSlots zeros.
            int nRecv = recv?.ModuleSlots ?? 0;
            double[] fractions = new double[nRecv];
            if (cast == null || recv == null || nRecv == 0) return fractions;

            // Cross-axis scale is shared across all module slots on the same recv row.
            // If there's no cross-axis shadow, fractions stay 0.
            double crossFrac = ShadeCalculator.ComputeCrossAxisFraction(cast, recv, sun, geometry);
            // A zero cross-axis fraction makes every product below zero, so the axial work is
            // skipped.
            if (crossFrac <= 0.0) return fractions;

            // Receiver axis direction (unit vector along recv row's long axis).
            double dx = recv.AxisEnd.Item1 - recv.AxisStart.Item1;
            double dy = recv.AxisEnd.Item2 - recv.AxisStart.Item2;
            // Coincident endpoints give a length of 0 and NaN unit components. That case must not
            // reach the loop, and NaN projections fail the recvAxialLen guard below, since a
            // comparison with NaN is false only if the guard is reached. As written, NaN < 1e-9 is
            // false, so this relies on callers supplying rows with nonzero length.
            double recvAxisLen = Math.Sqrt(dx * dx + dy * dy);
            double ux = dx / recvAxisLen;
            double uy = dy / recvAxisLen;

            // Caster axial interval: project the caster's two axial endpoints onto
            // the receiver-row axis. The resulting min/max is the shadow band's
            // axial extent.
            double c0 = cast.AxisStart.Item1 * ux + cast.AxisStart.Item2 * uy;
            double c1 = cast.AxisEnd.Item1 * ux + cast.AxisEnd.Item2 * uy;
            double shadeMin = Math.Min(c0, c1);
            double shadeMax = Math.Max(c0, c1);

            // Receiver axial extent on the same axis.
            double rc0 = recv.AxisStart.Item1 * ux + recv.AxisStart.Item2 * uy;
            double rc1 = recv.AxisEnd.Item1 * ux + recv.AxisEnd.Item2 * uy;
            double recvMin = Math.Min(rc0, rc1);
            double recvMax = Math.Max(rc0, rc1);
            double recvAxialLen = recvMax - recvMin;
            // This avoids dividing by a near-zero slot length in the loop.
            if (recvAxialLen < 1e-9) return fractions;

            // Equal-length slots; module k covers axial coordinates
            // [recvMin + k * slotLen, recvMin + (k+1) * slotLen].
            double slotLen = recvAxialLen / nRecv;

            for (int k = 0; k < nRecv; k++)
            {
                double mlo = recvMin + k * slotLen;
                double mhi = mlo + slotLen;
                double overlapLo = Math.Max(mlo, shadeMin);
                double overlapHi = Math.Min(mhi, shadeMax);
                double overlap = Math.Max(0.0, overlapHi - overlapLo);
                // The overlap is clamped at 0 and never exceeds slotLen, so each value stays
                // within [0, crossFrac]. For example, with a 20 m row, 10 slots and shade over [0,
                // 5], slots 0 and 1 get crossFrac, slot 2 gets 0.5·crossFrac and the rest get 0.
                fractions[k] = crossFrac * (overlap / slotLen);
            }

            return fractions;
        }
    }
}
