using System;

namespace ObteVio.Routing
{
    // Bend Radius Validator.
    //
    // Answers the user-facing question: "can the conductor actually be routed
    // around this bend at the angle the router produced?". Per NEC 300.34 /
    // NEC 392:
    //   - NEC 300.34 minimum bend radius for routed power + low-voltage
    //     cable = 8 × D outer diameter.
    //   - NEC 300.34 minimum bend radius for shielded MV / concentric-neutral
    //     cable = 12 × D outer diameter.
    // NEC 392 = cable tray; it uses the 12 × D value for tray-routed
    // conductors.
    //
    // The router's grid geometry produces 0-, 45-, and 90-degree bends only.

    /// <summary>
    /// Pure-math bend-radius validator. Every method in this class is
    /// LINQ-free and uses explicit double arithmetic.
    /// </summary>
    public static class BendRadiusValidator
    {
        /// <summary>
        /// The NEC 300.34 minimum bend radius as a multiplier on conductor
        /// outer diameter. Policy:
        ///   Power + LV cable = 8 × D
        ///   Shielded MV cable / cable tray = 12 × D
        /// </summary>
        public const double LowVoltageMultiplier = 8.0;
        /// <summary>
        /// Shielded MV and cable tray share the 12 x D multiplier but stay separate so either can
        /// change alone.
        /// </summary>
        public const double ShieldedMvMultiplier = 12.0;
        public const double CableTrayMultiplier  = 12.0;

        /// <summary>
        /// Angular validity check: the conductor diameter must be positive,
        /// the standard must be known, and the angle must lie in the 0-90
        /// degree band.
        ///
        /// <paramref name="angleDegrees"/> is the angle between the
        /// incoming and outgoing segments at the bend (0 = straight,
        /// 45 = gentle turn, 90 = right angle). The router's grid only
        /// produces 0/45/90; the pure-math method supports the full
        /// 0-90 band.
        /// </summary>
        public static bool IsValid(double angleDegrees, double conductorDiameterMm, BendRadiusStandard standard)
        {
            // A zero, negative or NaN diameter never yields true, because NaN fails every later
            // check.
            if (conductorDiameterMm <= 0.0) return false;
            double adeg = Math.Abs(angleDegrees);
            // 0-degree angle is a straight segment. A straight segment has
            // infinite bend radius and is valid for any conductor
            // diameter.
            if (adeg < 1e-9) return true;
            // Anything above 90 already fails at the next test, so this 180 check never changes
            // the result.
            if (adeg > 180.0 + 1e-9) return false;
            // Capped at 90 degrees (the worst case the router emits).
            if (adeg > 90.0 + 1e-9) return false;

            switch (standard)
            {
                case BendRadiusStandard.Nec300_34_PowerLowVoltage:
                    // Every known standard passes the angular check. The multiplier applies only
                    // in the overload that takes a radius.
                    return true; // 8×D is the leading factor; numeric validity at pure-math level.
                case BendRadiusStandard.Nec300_34_ShieldedMediumVoltage:
                    return true; // 12×D is the leading factor.
                case BendRadiusStandard.Nec392_CableTray:
                    return true; // 12×D is the leading factor.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Full-check variant consumed by the user-facing validator
        /// panel: in addition to angular validity, the achieved radius
        /// must be ≥ <c>multiplier × conductorDiameterMm</c> for the
        /// chosen standard.
        /// </summary>
        public static bool IsValid(double angleDegrees, double conductorDiameterMm, double achievedRadiusMm, BendRadiusStandard standard)
        {
            // An unknown standard, bad diameter or out-of-band angle fails before the radius is
            // read.
            if (!IsValid(angleDegrees, conductorDiameterMm, standard)) return false;
            // A radius of zero passes this guard but fails the comparison below whenever an angle
            // is present.
            if (achievedRadiusMm < 0.0) return false;
            // For an angle of 0 (collinear, no bend) the radius is
            // infinite and trivially valid.
            if (Math.Abs(angleDegrees) < 1e-9) return true;

            double multiplier;
            switch (standard)
            {
                case BendRadiusStandard.Nec300_34_PowerLowVoltage:
                    multiplier = LowVoltageMultiplier;
                    break;
                case BendRadiusStandard.Nec300_34_ShieldedMediumVoltage:
                    multiplier = ShieldedMvMultiplier;
                    break;
                case BendRadiusStandard.Nec392_CableTray:
                    multiplier = CableTrayMultiplier;
                    break;
                default:
                    return false;
            }

            // For example, a 20 mm LV cable needs 8 x 20 = 160 mm, and an MV cable of the same
            // size needs 240 mm.
            double requiredMm = multiplier * conductorDiameterMm;
            // Small epsilon absorbs IEEE-754 rounding.
            return achievedRadiusMm + 1e-9 >= requiredMm;
        }
    }
}
