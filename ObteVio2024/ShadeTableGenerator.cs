/*
 * Builds an hourly shading table for a set of tracker rows over 8760 hours, starting 1 January of
 * the given year in UTC. For each hour it gets the sun position and turns its elevation into a
 * clear-sky weight through ClearSkyIrradianceWeight. Hours whose weight is zero are skipped. In
 * every other hour, each row's shade is the largest fraction that any other row casts on it, as
 * computed by ShadeCalculator. Per-row and site-wide sums of plain and weight-scaled shade are
 * gathered in that one pass, then turned into time-weighted and energy-weighted percentages at the
 * end.
 */
using System;
using System.Collections.Generic;

namespace ObteVio
{
    public static class ShadeTableGenerator
    {
        public static ShadeTable Generate(List<TrackerRow> rows, double latDeg, double lonDeg, TrackerShadeGeometry geometry, int year = 2025)
        {
            if (rows == null) throw new ArgumentNullException("rows");
            if (geometry == null) throw new ArgumentNullException("geometry");
            if (geometry.CollectorWidthM <= 0.0 || geometry.MetersPerUnit <= 0.0)
            {
                throw new ArgumentException("Collector width and metres per unit must be positive.", "geometry");
            }

            int n = rows.Count;
            // Night hours are never written, so their entries keep the default 0 both here and in
            // the shared weight array.
            double[][] hourlyFractions = new double[n][];
            for (int j = 0; j < n; j++)
            {
                hourlyFractions[j] = new double[8760];
            }
            // This one array is handed by reference to every RowShadeProfile, so all profiles
            // share the same hourly weights.
            double[] hourlyClearSkyWeights = new double[8760];

            DateTime startUtc = new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            
            double sumShadeFrac = 0.0;
            double sumShadeFracWeighted = 0.0;
            double sumWeight = 0.0;
            long daylightHours = 0;

            double[] sumRowShade = new double[n];
            double[] sumRowShadeWeighted = new double[n];
            double[] sumRowWeight = new double[n];
            long[] daylightHoursPerRow = new long[n];

            for (int hour = 0; hour < 8760; hour++)
            {
                DateTime timeUtc = startUtc.AddHours(hour);
                SunPosition sun = SunPositionCalculator.Calculate(latDeg, lonDeg, timeUtc);
                
                double w = ClearSkyIrradianceWeight(sun);
                if (sun.IsNighttime || w <= 0.0)
                {
                    continue; // skip nighttime
                }
                daylightHours++;
                hourlyClearSkyWeights[hour] = w;

                for (int j = 0; j < n; j++)
                {
                    // Taking the maximum rather than the sum means overlapping shadows from two
                    // neighbours are not added together. With a single row, the self-pair is
                    // skipped and the shade stays 0.
                    double maxShade = 0.0;
                    for (int i = 0; i < n; i++)
                    {
                        if (i == j) continue;
                        double shade = ShadeCalculator.ComputeShadeFraction(rows[i], rows[j], sun, geometry);
                        maxShade = Math.Max(maxShade, shade);
                    }
                    hourlyFractions[j][hour] = maxShade;

                    sumRowShade[j] += maxShade;
                    sumRowShadeWeighted[j] += maxShade * w;
                    sumRowWeight[j] += w;
                    daylightHoursPerRow[j]++;

                    sumShadeFrac += maxShade;
                    sumShadeFracWeighted += maxShade * w;
                    // sumWeight gains w once per row, so it ends as n times the sum of hour
                    // weights, and the site-wide ratio still averages over rows.
                    sumWeight += w;
                }
            }

            List<RowShadeProfile> profiles = new List<RowShadeProfile>(n);
            for (int j = 0; j < n; j++)
            {
                // Example: a row shaded 0.2 in an hour of weight 0.5 and 0.0 in an hour of weight
                // 1.0 gets an energy-weighted loss of 0.1 / 1.5 × 100 ≈ 6.7 % and a time-weighted
                // loss of 0.2 / 2 × 100 = 10 %.
                profiles.Add(new RowShadeProfile
                {
                    RowId = "Row " + j,
                    HourlyFractions = hourlyFractions[j],
                    HourlyClearSkyWeights = hourlyClearSkyWeights,
                    AnnualEnergyWeightedShadeLoss = sumRowWeight[j] > 0.0 ? (sumRowShadeWeighted[j] / sumRowWeight[j]) * 100.0 : 0.0,
                    AnnualTimeWeightedShadeLoss = daylightHoursPerRow[j] > 0 ? (sumRowShade[j] / daylightHoursPerRow[j]) * 100.0 : 0.0
                });
            }

            double annualEnergyWeightedLoss = sumWeight > 0.0 ? (sumShadeFracWeighted / sumWeight) * 100.0 : 0.0;
            double annualTimeWeightedLoss = 0.0;
            // With no rows, daylight hours are still counted but nothing is summed, so the n > 0
            // guard keeps the denominator from being zero.
            if (daylightHours > 0 && n > 0)
            {
                annualTimeWeightedLoss = (sumShadeFrac / ((double)daylightHours * n)) * 100.0;
            }

            // AnnualShadeLoss carries the energy-weighted value, not the time-weighted one.
            return new ShadeTable
            {
                AnnualShadeLoss = annualEnergyWeightedLoss,
                AnnualEnergyWeightedShadeLoss = annualEnergyWeightedLoss,
                AnnualTimeWeightedShadeLoss = annualTimeWeightedLoss,
                Rows = profiles
            };
        }

        /// <summary>
        /// The weight is the sine of solar elevation: 30° gives 0.5 and 90° gives 1.0. Night, and
        /// any elevation at or below zero, gives 0.
        /// </summary>
        internal static double ClearSkyIrradianceWeight(SunPosition sun)
        {
            if (sun.IsNighttime || sun.ElevationDeg <= 0.0)
            {
                return 0.0;
            }
            double sinAlt = Math.Sin(sun.ElevationDeg * Math.PI / 180.0);
            return sinAlt > 0.0 ? sinAlt : 0.0;
        }
    }
}
