using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Pitch/spacing optimizer for tracker fields with shade-aware GCR selection.
    /// 
    /// For a given boundary, tracker module and annual shade-loss model, this calculator finds the
    /// narrowest pitch whose irradiance-capture fraction reaches a target. The caller owns boundary
    /// and geometry inputs.
    /// </summary>
    public static class OptimalRowSpacingCalculator
    {
        /// <summary>
        /// One evaluated sweep candidate.
        /// </summary>
        public sealed class SweepEntry
        {
            public double PitchM { get; set; }
            public double Gcr { get; set; }
            public double AnnualShadeLossPct { get; set; }

            /// <summary>Irradiance-capture fraction (1 - loss).</summary>
            public double IrradianceFraction { get; set; }

            /// <summary>Tracker rows generated at this pitch.</summary>
            public int RowCount { get; set; }
        }

        /// <summary>
        /// Outcome of the pitch sweep.
        /// </summary>
        public sealed class Result
        {
            public double OptimalPitchM { get; set; }

            /// <summary>Cross-axis span over pitch at the optimum. Unitless fraction.</summary>
            public double OptimalGcr { get; set; }

            /// <summary>Capture fraction at the optimum point.</summary>
            public double IrradianceFraction { get; set; }

            /// <summary>Annual shade-loss percent at the optimum.</summary>
            public double AnnualShadeLossPct { get; set; }

            /// <summary>
            /// True when a sweep point reached the requested target; false when the widest pitch is
            /// returned instead.
            /// </summary>
            public bool TargetAchieved { get; set; }

            /// <summary>Every evaluated point in order from narrowest to widest pitch.</summary>
            public IReadOnlyList<SweepEntry> Sweep { get; set; }
        }

        /// <summary>
        /// Sweeps pitch candidates from <c>pitchMinMultiplier * module.CrossAxisM</c> to
        /// <c>pitchMaxMultiplier * module.CrossAxisM</c> and returns the narrowest pitch whose
        /// irradiance-capture fraction reaches <paramref name="targetCapture"/>.
        /// </summary>
        /// <remarks>
        /// If no swept pitch reaches the target, the widest candidate and its achieved capture
        /// fraction are returned.
        /// </remarks>
        public static Result Calculate(
            IReadOnlyList<(double X, double Y)> boundary,
            TrackerModuleSpec module,
            Func<List<TrackerRow>, double> annualShadeLossPct,
            double targetCapture = 0.99,
            int sweepSteps = 10,
            double pitchMinMultiplier = 1.5,
            double pitchMaxMultiplier = 3.0)
        {
            if (boundary == null)
            {
                throw new ArgumentNullException("boundary");
            }
            if (module == null)
            {
                throw new ArgumentNullException("module");
            }
            if (annualShadeLossPct == null)
            {
                throw new ArgumentNullException("annualShadeLossPct");
            }
            // The bounds are exclusive, so 1.0 cannot be requested and 0.0 or less is rejected.
            if (targetCapture <= 0.0 || targetCapture >= 1.0)
            {
                throw new ArgumentException($"targetCapture must be in (0, 1); got {targetCapture}.", "targetCapture");
            }
            if (sweepSteps < 2)
            {
                throw new ArgumentException($"sweepSteps must be >= 2; got {sweepSteps}.", "sweepSteps");
            }
            if (pitchMinMultiplier <= 0.0)
            {
                throw new ArgumentException($"pitchMinMultiplier must be > 0; got {pitchMinMultiplier}.", "pitchMinMultiplier");
            }
            // Also rules out an empty or reversed range, which would give a zero or negative step.
            if (pitchMinMultiplier >= pitchMaxMultiplier)
            {
                throw new ArgumentException(
                    $"pitchMinMultiplier ({pitchMinMultiplier}) must be < " +
                    $"pitchMaxMultiplier ({pitchMaxMultiplier}).",
                    "pitchMinMultiplier");
            }

            // Pitches are swept as multiples of the module cross-axis width, so the sweep range
            // scales with module size; a 2.1 m module with 1.5x to 3.0x gives 3.15 m to 6.3 m.
            double module_cross_axis_m = module.CrossAxisM;
            double pitch_min_m = pitchMinMultiplier * module_cross_axis_m;
            double pitch_max_m = pitchMaxMultiplier * module_cross_axis_m;
            // Dividing by sweepSteps - 1 puts the last candidate exactly on pitch_max_m;
            // sweepSteps >= 2 was checked above, so this never divides by zero. With 3.15 to 6.3 m
            // over 10 steps the step is 0.35 m.
            double step_pitch_m = (pitch_max_m - pitch_min_m) / (sweepSteps - 1);
            var sweep = new List<SweepEntry>(sweepSteps);

            // Holds the first candidate that meets the target. Candidates run from narrowest to
            // widest, so the first hit is the narrowest qualifying pitch.
            SweepEntry coldest_qualifying = null;
            SweepEntry widest_swept = null;
            for (int s = 0; s < sweepSteps; s++)
            {
                // Computed from the step index, not by adding step_pitch_m each time, so rounding
                // error does not build up across the sweep.
                double pitch_m = pitch_min_m + (step_pitch_m * s);
                List<TrackerRow> rows = TrackerRowGenerator.Generate(boundary, pitch_m, module);
                // The delegate returns a percentage (0-100), not a fraction, and is called once
                // for each candidate.
                double shade_loss = annualShadeLossPct(rows);
                // One call here is the only heavy shade work per candidate.
                double capture_fraction = 1.0 - (shade_loss / 100.0);

                // GCR is cross-axis width over pitch, so it falls as pitch widens; 2.1 m over 4.2
                // m gives 0.5.
                SweepEntry entry = new SweepEntry
                {
                    PitchM = pitch_m,
                    Gcr = module_cross_axis_m / pitch_m,
                    AnnualShadeLossPct = shade_loss,
                    IrradianceFraction = capture_fraction,
                    RowCount = rows.Count
                };
                sweep.Add(entry);
                // Overwritten on every pass, so after the loop it holds the widest candidate; it
                // is the fallback when nothing qualifies.
                widest_swept = entry;

                // The 1e-12 tolerance keeps a capture that equals the target, but lands a rounding
                // step below it, from failing the test. The null check keeps the first, narrowest
                // hit instead of later ones.
                if (coldest_qualifying == null && capture_fraction + 1e-12 >= targetCapture)
                {
                    coldest_qualifying = entry;
                }
            }

            // chosen is never null, because sweepSteps >= 2 means the loop adds at least one
            // entry.
            SweepEntry chosen = coldest_qualifying ?? widest_swept;
            bool achieved = coldest_qualifying != null;
            return new Result
            {
                OptimalPitchM = chosen.PitchM,
                OptimalGcr = chosen.Gcr,
                IrradianceFraction = chosen.IrradianceFraction,
                AnnualShadeLossPct = chosen.AnnualShadeLossPct,
                TargetAchieved = achieved,
                Sweep = sweep
            };
        }

        /// <summary>
        /// Overload that evaluates annual shade loss for each candidate with
        /// <c>ShadeTableGenerator</c> at the given site location.
        /// </summary>
        public static Result Calculate(
            IReadOnlyList<(double X, double Y)> boundary,
            TrackerModuleSpec module,
            double latDeg,
            double lonDeg,
            bool backtracking = true,
            double targetCapture = 0.99,
            int sweepSteps = 10,
            double pitchMinMultiplier = 1.5,
            double pitchMaxMultiplier = 3.0,
            int year = 2025)
        {
            if (module == null)
            {
                throw new ArgumentNullException("module");
            }

            // MetersPerUnit is 1 because the boundary and module sizes given to this overload are
            // already in meters.
            var geometry = new TrackerShadeGeometry
            {
                CollectorWidthM = module.CrossAxisM,
                MetersPerUnit = 1.0,
                Backtracking = backtracking
            };

            // When the boundary yields no rows, shade loss is taken as 0, so that candidate counts
            // as full capture and meets any valid target.
            return Calculate(
                boundary,
                module,
                rows => rows != null && rows.Count > 0
                    ? ShadeTableGenerator.Generate(rows, latDeg, lonDeg, geometry, year).AnnualShadeLoss
                    : 0.0,
                targetCapture,
                sweepSteps,
                pitchMinMultiplier,
                pitchMaxMultiplier);
        }
    }
}
