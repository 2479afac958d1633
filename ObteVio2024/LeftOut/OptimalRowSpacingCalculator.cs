using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Sweeps candidate N-S row pitches and reports the smallest (tightest) pitch whose irradiance
    /// capture still meets or exceeds a target fraction. Pitches are scanned from tightest to widest
    /// (narrowest to broadest) so that the first feasible pitch is the minimum footprint.
    /// </summary>
    public static class OptimalRowSpacingCalculator
    {
        /// <summary>
        /// One swept (pitch, capture) combination for inspection and reporting.
        /// </summary>
        public sealed class SweepEntry
        {
            /// <summary>Candidate N-S pitch (row spacing) in meters.</summary>
            public double PitchM { get; set; }
            /// <summary>Ground Coverage Ratio = cross-axis width / pitch.</summary>
            public double Gcr { get; set; }
            /// <summary>Annual shade loss percentage at this pitch (0 to 100).</summary>
            public double AnnualShadeLossPct { get; set; }
            /// <summary>Plane-of-array irradiance capture fraction = 1 - AnnualShadeLossPct / 100.</summary>
            public double IrradianceFraction { get; set; }
            /// <summary>Number of tracker rows generated for this pitch.</summary>
            public int RowCount { get; set; }
        }

        /// <summary>
        /// Outcome of a spacing sweep: the optimal pitch plus the full sweep for inspection.
        /// </summary>
        public sealed class Result
        {
            /// <summary>Optimal (tightest feasible) N-S pitch in meters.</summary>
            public double OptimalPitchM { get; set; }
            /// <summary>Ground Coverage Ratio at the optimal pitch.</summary>
            public double OptimalGcr { get; set; }
            /// <summary>Irradiance capture fraction at the optimal pitch.</summary>
            public double IrradianceFraction { get; set; }
            /// <summary>Annual shade loss percentage at the optimal pitch.</summary>
            public double AnnualShadeLossPct { get; set; }
            /// <summary>True if an optimal pitch met the target; false means the widest pitch was reported.</summary>
            public bool TargetAchieved { get; set; }
            /// <summary>Every swept entry, ordered from tightest to widest pitch.</summary>
            public IReadOnlyList<SweepEntry> Sweep { get; set; }
        }

        /// <summary>
        /// Computes the optimal N-S row spacing by sweeping candidate pitches and reporting the
        /// smallest pitch whose irradiance capture is at least <paramref name="targetCapture"/>.
        /// </summary>
        /// <param name="boundary">Site boundary as (x,y) meter vertices, implicitly closed.</param>
        /// <param name="module">Tracker module descriptor; supplies CrossAxisM for geometry and generation.</param>
        /// <param name="annualShadeLossPct">
        /// Delegate invoked with the generated tracker rows for each candidate pitch; it returns the
        /// ANNUAL shade-loss percentage (0 to 100). Callers typically closure over latitude,
        /// longitude, and geometry, for example:
        /// <c>rows =&gt; ShadeTableGenerator.Generate(rows, lat, lon, geom).AnnualShadeLoss</c>.
        /// </param>
        /// <param name="targetCapture">
        /// Target irradiance capture fraction in (0, 1). Default 0.99. A pitch is feasible when
        /// <c>1 - shadeLoss/100 &gt;= targetCapture</c>.
        /// </param>
        /// <param name="sweepSteps">Number of candidate pitches swept between the two bounds. Must be at least 2.</param>
        /// <param name="pitchMinMultiplier">
        /// Minimum candidate pitch as a multiple of <c>module.CrossAxisM</c> (default 1.5). The lower bound
        /// must be positive and strictly less than <paramref name="pitchMaxMultiplier"/>.
        /// </param>
        /// <param name="pitchMaxMultiplier">
        /// Maximum candidate pitch as a multiple of <c>module.CrossAxisM</c> (default 3.0). Must be strictly
        /// greater than <paramref name="pitchMinMultiplier"/>.
        /// </param>
        /// <returns>
        /// The optimal pitch plus the full sweep. The first sweep entry to meet the target is returned as the
        /// optimum; if none meets it, the widest pitch is returned with <see cref="Result.TargetAchieved"/> false.
        /// </returns>
        /// <exception cref="ArgumentNullException"><paramref name="boundary"/>, <paramref name="module"/>, or <paramref name="annualShadeLossPct"/> is null.</exception>
        /// <exception cref="ArgumentException">
        /// <paramref name="targetCapture"/> is not in (0, 1), <paramref name="sweepSteps"/> is less than 2,
        /// <paramref name="pitchMinMultiplier"/> is non-positive, or the multipliers are not in ascending order.
        /// </exception>
        public static Result Calculate(
            IReadOnlyList<(double x, double y)> boundary,
            TrackerModuleSpec module,
            Func<List<TrackerRow>, double> annualShadeLossPct,
            double targetCapture = 0.99,
            int sweepSteps = 10,
            double pitchMinMultiplier = 1.5,
            double pitchMaxMultiplier = 3.0)
        {
            if (boundary == null)
            {
                throw new ArgumentNullException(nameof(boundary));
            }

            if (module == null)
            {
                throw new ArgumentNullException(nameof(module));
            }

            if (annualShadeLossPct == null)
            {
                throw new ArgumentNullException(nameof(annualShadeLossPct));
            }

            // Both ends are excluded. A target of 1.0 would only be met with zero shading, and 0
            // or less would accept the tightest pitch immediately.
            if (targetCapture <= 0.0 || targetCapture >= 1.0)
            {
                throw new ArgumentException(
                    $"targetCapture must be in (0, 1); got {targetCapture}.",
                    nameof(targetCapture));
            }

            if (sweepSteps < 2)
            {
                throw new ArgumentException(
                    $"sweepSteps must be >= 2; got {sweepSteps}.",
                    nameof(sweepSteps));
            }

            if (pitchMinMultiplier <= 0.0)
            {
                throw new ArgumentException(
                    $"pitchMinMultiplier must be > 0; got {pitchMinMultiplier}.",
                    nameof(pitchMinMultiplier));
            }

            // Equal multipliers would make step zero and sweep one pitch repeatedly, and reversed
            // ones would sweep in descending order. Either would break the rule that the first
            // feasible entry is the tightest.
            if (pitchMinMultiplier >= pitchMaxMultiplier)
            {
                throw new ArgumentException(
                    $"pitchMinMultiplier ({pitchMinMultiplier}) must be < " +
                    $"pitchMaxMultiplier ({pitchMaxMultiplier}).",
                    nameof(pitchMinMultiplier));
            }

            double cw = module.CrossAxisM;
            double pitchMin = pitchMinMultiplier * cw;
            double pitchMax = pitchMaxMultiplier * cw;
            // Spacing between candidates so that the first pitch is pitchMin and the last is
            // exactly pitchMax. With cw 2.1, multipliers 1.5 and 3.0 and 10 steps: pitchMin 3.15,
            // pitchMax 6.3, step 0.35. This is why sweepSteps must be at least 2, since 1 would
            // divide by zero.
            double step = (pitchMax - pitchMin) / (sweepSteps - 1);

            var sweep = new List<SweepEntry>(sweepSteps);
            SweepEntry optimal = null;
            SweepEntry widest = null;

            for (int i = 0; i < sweepSteps; i++)
            {
                double pitch = pitchMin + step * i;
                // The rows are regenerated for every pitch, so RowCount and the shade loss both
                // reflect how many rows fit in the boundary at that spacing. The boundary is
                // already in meters, which is why 1.0 is passed here.
                List<TrackerRow> rows = TrackerRowGenerator.Generate(boundary, pitch, module, 1.0, 0.0, null);

                // The delegate runs once per candidate, so its cost is multiplied by sweepSteps.
                // Whatever it returns is used unclamped, so a value outside 0 to 100 gives a
                // fraction outside 0 to 1.
                double shadeLoss = annualShadeLossPct(rows);
                double irradianceFraction = 1.0 - shadeLoss / 100.0;

                var entry = new SweepEntry
                {
                    PitchM = pitch,
                    Gcr = cw / pitch,
                    AnnualShadeLossPct = shadeLoss,
                    IrradianceFraction = irradianceFraction,
                    RowCount = rows.Count
                };
                sweep.Add(entry);

                // Sweep ascends from tightest pitch to widest pitch, so the final entry is the widest.
                widest = entry;

                // The 1e-12 slack keeps a capture that lands a rounding error below the target,
                // such as 0.98999999999999, from being rejected. Only the first hit is kept, and
                // because pitch rises with i that is the tightest feasible pitch. Later hits are
                // ignored.
                if (optimal == null && irradianceFraction + 1e-12 >= targetCapture)
                {
                    optimal = entry;
                }
            }

            // When no pitch meets the target, the widest one is reported, since it has the least
            // shading. widest is never null here because the loop runs at least twice.
            SweepEntry chosen = optimal ?? widest;
            bool targetAchieved = optimal != null;

            return new Result
            {
                OptimalPitchM = chosen.PitchM,
                OptimalGcr = chosen.Gcr,
                IrradianceFraction = chosen.IrradianceFraction,
                AnnualShadeLossPct = chosen.AnnualShadeLossPct,
                TargetAchieved = targetAchieved,
                Sweep = sweep
            };
        }

        /// <summary>
        /// Site-geometry convenience for single-axis tracking: sweeps candidate pitches and reports the
        /// tightest pitch whose annual shade loss keeps irradiance capture at or above
        /// <paramref name="targetCapture"/>. Delegates to the full
        /// <see cref="Calculate(IReadOnlyList{ValueTuple{double,double}}, TrackerModuleSpec, Func{List{TrackerRow}, double}, double, int, double, double)"/>
        /// overload with a <see cref="ShadeTableGenerator"/>-backed annual shade-loss delegate.
        /// </summary>
        /// <param name="boundary">Site boundary as (x,y) meter vertices, implicitly closed.</param>
        /// <param name="module">Tracker module descriptor; supplies CrossAxisM for geometry and generation.</param>
        /// <param name="latDeg">Site latitude in degrees (+N / -S) for the shade-loss calculation.</param>
        /// <param name="lonDeg">Site longitude in degrees (+E / -W) for the shade-loss calculation.</param>
        /// <param name="backtracking">Shade-calc backtracking flag on the collector; defaults to true (backtracking on).</param>
        /// <param name="targetCapture">Target irradiance capture fraction in (0, 1). Default 0.99.</param>
        /// <param name="sweepSteps">Number of candidate pitches swept between the two bounds. Must be at least 2.</param>
        /// <param name="pitchMinMultiplier">Minimum candidate pitch as a multiple of module.CrossAxisM (default 1.5).</param>
        /// <param name="pitchMaxMultiplier">Maximum candidate pitch as a multiple of module.CrossAxisM (default 3.0).</param>
        /// <returns>The optimal pitch plus the full sweep. See the full overload for more details.</returns>
        public static Result Calculate(
            IReadOnlyList<(double x, double y)> boundary,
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
            // Checked here because the geometry below reads module.CrossAxisM before the full
            // overload gets to validate it. A null boundary is caught by the other overload.
            if (module == null)
            {
                throw new ArgumentNullException(nameof(module));
            }

            // The rows come from boundary coordinates in meters, so one unit equals one meter. The
            // shaded collector width is the same cross-axis width that sets the pitch range.
            var geometry = new TrackerShadeGeometry
            {
                CollectorWidthM = module.CrossAxisM,
                MetersPerUnit = 1.0,
                Backtracking = backtracking
            };

            return Calculate(
                boundary,
                module,
                rows =>
                {
                    // If no rows fit the boundary at this pitch, the result is zero loss and a
                    // capture of 1.0. That means the pitch counts as feasible even though RowCount
                    // is 0.
                    if (rows == null || rows.Count == 0)
                    {
                        return 0.0;
                    }
                    // The year is forwarded to the shade table. RunCalculation does not pass one,
                    // so the default is used.
                    return ShadeTableGenerator.Generate(rows, latDeg, lonDeg, geometry, year).AnnualShadeLoss;
                },
                targetCapture,
                sweepSteps,
                pitchMinMultiplier,
                pitchMaxMultiplier);
        }
    }
}
