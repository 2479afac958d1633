using System;
using ObteVio;

namespace ObteVio
{
    // Pure-math helper for torque tube self-shading.
    //
    // Backsheet clearance per module is (TorqueTubeBottomGapM + TorqueTubeTopGapM).
    // When the tube rotates with tilt by angle theta, its vertical projection widens to
    // (2r + (topGap + bottomGap)*|sin theta|) where r = TorqueTubeRadiusM.
    //
    // That widening, normalised by the cross-axis module length, is the per-module
    // self-shading fraction contributed by the tube at any tilt angle.
    //
    // The class is stateless so it can be tested in isolation.
    public static class TorqueTubeShadeCalculator
    {
        private const double DegToRad = Math.PI / 180.0;

        // Computes the rear-edge self-shade fraction of a single module at the given tilt.
        // Returns 0..1. Zero radius together with zero clearance gaps produces a fraction of 0.
        // With zero radius, positive gaps only contribute at non-zero tilt.
        //
        // Parameters:
        //   module    - TrackerModuleSpec with CrossAxisM (cross-axis module length),
        //               TorqueTubeRadiusM, TorqueTubeBottomGapM, TorqueTubeTopGapM.
        //   tiltDeg   - Tracker tilt angle in degrees.
        public static double ComputeRearSelfShadeFraction(TrackerModuleSpec module, double tiltDeg)
        {
            if (module == null) throw new ArgumentNullException(nameof(module));
            // A module with no cross-axis length cannot be normalised against, so it reports no
            // shading instead of dividing by zero.
            if (module.CrossAxisM <= 0.0) return 0.0;

            // Negative radius or gaps are clamped to 0, so bad specs cannot make the extent
            // negative.
            double r  = Math.Max(0.0, module.TorqueTubeRadiusM);
            double tG = Math.Max(0.0, module.TorqueTubeTopGapM);
            double bG = Math.Max(0.0, module.TorqueTubeBottomGapM);
            if (r <= 0.0 && tG <= 0.0 && bG <= 0.0) return 0.0;

            // The gaps contribute in proportion to |sin(tilt)|.
            double sinTilt = Math.Abs(Math.Sin(tiltDeg * DegToRad));

            // Example: r 0.08, gaps 0.05 + 0.05 at 30 degrees gives 0.16 + 0.1 × 0.5 = 0.21. For a
            // 2.0 m module that is a fraction of 0.105.
            double extent = 2.0 * r + (tG + bG) * sinTilt;
            double f      = extent / module.CrossAxisM;
            if (f < 0.0) return 0.0;
            // A tube wider than the module is capped so the result is always a fraction from 0 to
            // 1.
            if (f > 1.0) return 1.0;
            return f;
        }
    }
}
