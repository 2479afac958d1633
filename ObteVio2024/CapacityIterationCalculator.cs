using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// CapacityIterationCalculator — pure arithmetic engine.
    /// <para>
    /// Enumerates scenarios across a (GCR, tilt) cross product. For each
    /// scenario, computes row count, module count, and DC kWp via
    /// <see cref="TrackerRowGenerator.Generate"/>.
    /// </para>
    /// <para>
    /// Sort order: descending by DC kWp; ties broken by lower GCR.
    /// Approx acres computed via Shoelace area.
    /// Throws on GCR values outside (0, 1] or scenario count exceeding
    /// MaxScenarios.
    /// </para>
    /// </summary>
    public static class CapacityIterationCalculator
    {
        /// <summary>
        /// One international acre in square metres, so this assumes boundary coordinates are in
        /// metres.
        /// </summary>
        private const double SqmPerAcre = 4046.8564224;

        /// <summary>
        /// Enumerates scenarios across the (GCR, tilt) cross product.
        /// Throws <see cref="ArgumentException"/> if any GCR value &lt;= 0 or &gt; 1,
        /// or if the total scenario count exceeds <paramref name="maxScenarios"/>.
        /// </summary>
        public static List<ScenarioResult> Enumerate(
            IReadOnlyList<(double x, double y)> boundary,
            TrackerModuleSpec module,
            CapacityRange gcrRange,
            CapacityRange tiltRange,
            int maxScenarios = 100_000)
        {
            if (boundary == null) throw new ArgumentNullException(nameof(boundary));
            if (module == null) throw new ArgumentNullException(nameof(module));
            if (gcrRange == null) throw new ArgumentNullException(nameof(gcrRange));
            if (tiltRange == null) throw new ArgumentNullException(nameof(tiltRange));

            // GCR bounds check.
            if (gcrRange.MinValue <= 0.0 || gcrRange.MaxValue <= 0.0 ||
                gcrRange.MinValue > 1.0 || gcrRange.MaxValue > 1.0)
            {
                throw new ArgumentException(
                    $"GCR values must be in (0, 1]; got range [{gcrRange.MinValue}, {gcrRange.MaxValue}].",
                    nameof(gcrRange));
            }

            // Scenario count guard.
            int scenarioCount = gcrRange.Count * tiltRange.Count;
            // The count is an int product of two int counts, so a very large range pair could
            // overflow before this check.
            if (scenarioCount > maxScenarios)
            {
                throw new ArgumentException(
                    $"Scenario count {scenarioCount} ({gcrRange.Count} GCRs × {tiltRange.Count} tilts) " +
                    $"exceeds maxScenarios={maxScenarios}.",
                    nameof(maxScenarios));
            }

            // Area in acres (Shoelace formula).
            double acresUsed = ShoelaceArea(boundary) / SqmPerAcre;

            // For each GCR, generate rows once, then expand across tilts.
            var gcrValues = gcrRange.Values().ToList();
            // Both ranges are materialised once, since the tilt list is reused for every GCR
            // value.
            var tiltValues = tiltRange.Values().ToList();

            var results = new List<ScenarioResult>(scenarioCount);
            foreach (double gcrTarget in gcrValues)
            {
                // GCR is checked to be in (0, 1] above, so this division is finite and pitch is
                // never shorter than the cross-axis width. Example: 2.0 m at GCR 0.4 gives a 5 m
                // pitch.
                double pitch = module.CrossAxisM / gcrTarget;
                // Rows depend only on pitch, not on tilt, so they are generated once per GCR;
                // every tilt of that GCR then has the same row count, module count and kWp.
                var rows = TrackerRowGenerator.Generate(
                    boundary, pitch, module,
                    1.0,
                    0.0,
                    null);

                int rowCount = rows.Count;
                int moduleCount = rows.Sum(r => r.ModuleSlots);
                // Example: 1,000 modules at 550 W give 550 kWp; with PmaxW of zero every scenario
                // ties at zero.
                double dcKwp = moduleCount * module.PmaxW / 1000.0;

                foreach (double tiltDeg in tiltValues)
                {
                    results.Add(new ScenarioResult
                    {
                        GcrTarget = gcrTarget,
                        TiltDeg = tiltDeg,
                        PitchM = pitch,
                        RowCount = rowCount,
                        ModuleCount = moduleCount,
                        DcKwp = dcKwp,
                        AcresUsed = acresUsed,
                    });
                }
            }

            // Sort: DC kWp desc, then GCR asc as tie-breaker.
            results.Sort((a, b) =>
            {
                // List.Sort is not stable, so scenarios that differ only in tilt (equal kWp and
                // GCR) can come back in any order.
                int cmp = b.DcKwp.CompareTo(a.DcKwp);
                if (cmp != 0) return cmp;
                return a.GcrTarget.CompareTo(b.GcrTarget);
            });

            return results;
        }

        /// <summary>
        /// Shoelace formula for polygon area in the input (x, y) coordinate units.
        /// Returns absolute value (positive for either clockwise or counter-clockwise).
        /// </summary>
        private static double ShoelaceArea(IReadOnlyList<(double x, double y)> poly)
        {
            double sum = 0.0;
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                var p1 = poly[i];
                // The modulo closes the ring from the last vertex back to the first, so the
                // boundary need not repeat its first point. Fewer than three points give an area
                // of zero.
                var p2 = poly[(i + 1) % n];
                sum += p1.x * p2.y - p2.x * p1.y;
            }
            // The absolute value makes winding direction irrelevant. The formula assumes a simple
            // polygon; a self-crossing boundary gives a net signed sum, not the enclosed area.
            return Math.Abs(sum) * 0.5;
        }
    }
}
