using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Site-level annual per-module shade-table generator.
    /// </summary>
    /// <remarks>
    /// <para>
    /// For each hour of the year and each receiver row r, calls
    /// <see cref="PerModuleShadeCalculator.ComputeAxialModuleFractions"/> with
    /// every other row as caster, takes the per-slot maximum across casters,
    /// and weights it by <see cref="ShadeTableGenerator.ClearSkyIrradianceWeight"/>.
    /// Hours at night or with a non-positive weight are skipped.
    /// </para>
    /// </remarks>
    public static class PerModuleShadeTableGenerator
    {
        /// <summary>
        /// Compile a per-module annual shade table for every row in the layout.
        /// Returns per-(row, slot) annual average fractions in row-major order
        /// PLUS a site-wide annual shade-loss percentage in [0, 100].
        /// </summary>
        /// <param name="rows">All tracker rows in the layout.</param>
        /// <param name="latDeg">Site latitude in degrees, north positive.</param>
        /// <param name="lonDeg">Site longitude in degrees, east positive.</param>
        /// <param name="geometry">Tracker geometry (collector width, metres per unit, backtracking flag).</param>
        /// <param name="year">Calendar year of the evaluation; 8760 hours from 1 January 00:00 UTC are evaluated.</param>
        public static PerModuleShadeTable Generate(List<TrackerRow> rows, double latDeg, double lonDeg,
                                                   TrackerShadeGeometry geometry, int year = 2025)
        {
            // Invalid geometry is rejected before the 8760-hour loop, instead of yielding NaN or
            // infinite fractions.
            if (rows == null) throw new ArgumentNullException(nameof(rows));
            if (geometry == null) throw new ArgumentNullException(nameof(geometry));
            if (geometry.CollectorWidthM <= 0 || geometry.MetersPerUnit <= 0)
                throw new ArgumentException("Collector width and metres per unit must be positive.", nameof(geometry));

            int nRows = rows.Count;

            // Per-row accumulator pair: AvgLoss += fraction × irradianceWeight,
            // CumWt += irradianceWeight.
            double[][] rowAvgLoss = new double[nRows][];
            double[][] rowCumWt = new double[nRows][];
            for (int i = 0; i < nRows; i++)
            {
                // Negative slot counts are clamped to 0 for allocation. The later loops read
                // ModuleSlots directly, so a negative value simply makes them run zero times.
                int n = Math.Max(0, rows[i].ModuleSlots);
                rowAvgLoss[i] = new double[n];
                rowCumWt[i] = new double[n];
            }

            // Hours start at UTC midnight on 1 January and are not aligned to local time. A leap
            // year's last day is not evaluated.
            DateTime startUtc = new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            double siteLossNumerator = 0.0;
            double siteLossWeightSum = 0.0;

            for (int hour = 0; hour < 8760; hour++)
            {
                DateTime t = startUtc.AddHours(hour);
                SunPosition sun = SunPositionCalculator.Calculate(latDeg, lonDeg, t);

                double irradianceWeight = ShadeTableGenerator.ClearSkyIrradianceWeight(sun);
                // Night hours and hours with no weight contribute to neither the numerator nor the
                // denominator.
                if (sun.IsNighttime || irradianceWeight <= 0.0) continue;

                for (int r = 0; r < nRows; r++)
                {
                    int nSlots = rows[r].ModuleSlots;
                    if (nSlots == 0) continue;

                    // Per-slot max across all casters (k != r).
                    double[] casterMaxFrac = new double[nSlots];

                    for (int k = 0; k < nRows; k++)
                    {
                        if (k == r) continue;
                        double[] casterArr = PerModuleShadeCalculator.ComputeAxialModuleFractions(
                            rows[k], rows[r], sun, geometry);
                        for (int slot = 0; slot < nSlots; slot++)
                        {
                            // casterArr has length rows[r].ModuleSlots, which equals nSlots, so
                            // indexing is in range.
                            casterMaxFrac[slot] = Math.Max(casterMaxFrac[slot], casterArr[slot]);
                        }
                    }

                    // Weighted accumulate per module slot, plus the site-level
                    // numerator + denominator.
                    for (int slot = 0; slot < nSlots; slot++)
                    {
                        rowAvgLoss[r][slot] += casterMaxFrac[slot] * irradianceWeight;
                        rowCumWt[r][slot]   += irradianceWeight;
                        siteLossNumerator  += casterMaxFrac[slot] * irradianceWeight;
                        // Every slot adds the same weight, so the site figure is the plain
                        // slot-mean of the weighted fractions. Rows with more slots count
                        // proportionally more.
                        siteLossWeightSum  += irradianceWeight;
                    }
                }
            }

            // Resolve per-row per-slot annual mean in row-major order; slots
            // with no accumulated weight resolve to 0.0.
            List<ModuleShadeResult> moduleResults = new List<ModuleShadeResult>();
            for (int r = 0; r < nRows; r++)
            {
                int nSlots = rows[r].ModuleSlots;
                for (int slot = 0; slot < nSlots; slot++)
                {
                    // Weight is shared by all slots of a row in a given hour. A slot's weight
                    // stays 0 only when no daylight hour was counted.
                    double resolvedFrac = rowCumWt[r][slot] > 0
                        ? rowAvgLoss[r][slot] / rowCumWt[r][slot]
                        : 0.0;
                    moduleResults.Add(new ModuleShadeResult
                    {
                        RowIndex = r,
                        ModuleIndex = slot,
                        AnnualShadeLossFraction = resolvedFrac
                    });
                }
            }

            // Site-wide irradiance-weighted loss, × 100 for percent.
            double siteLossPct = siteLossWeightSum > 0
                ? siteLossNumerator / siteLossWeightSum * 100.0
                : 0.0;

            return new PerModuleShadeTable
            {
                AnnualShadeLoss = siteLossPct,
                Modules = moduleResults
            };
        }
    }
}
