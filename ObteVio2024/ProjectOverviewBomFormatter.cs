/*
 * Turns aggregated layout metrics into two outputs: a list of readable summary lines (one per area
 * plus a total) and a CSV text with a general-information block followed by a per-area table and a
 * Total row. Both outputs build their total through BuildTotalAreaMetric. That method sums
 * per-area values when areas exist and otherwise falls back to the layout-level fields. Metres are
 * converted to feet, and every number is formatted with the invariant culture so the decimal
 * separator stays a period. Each CSV cell passes through EscapeCsv before the cells are joined
 * with commas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ObteVio
{
    public static class ProjectOverviewBomFormatter
    {
        /// <summary>
        /// Dividing by these converts metres to feet or square feet, e.g. 10 m / 0.3048 ≈ 32.808 ft
        /// and 100 m² / 0.09290304 ≈ 1076.391 ft².
        /// </summary>
        private const double SqMPerSqFt = 0.09290304;
        private const double MetersPerFoot = 0.3048;

        /// <summary>
        /// With no per-area data this returns an empty list, so no Total line appears, whereas the
        /// CSV still writes a Total row from layout-level fields.
        /// </summary>
        public static List<string> BuildSummaryLines(LayoutMetricsAggregator.LayoutMetrics metrics)
        {
            var lines = new List<string>();
            if (metrics == null || metrics.AreaMetrics == null || metrics.AreaMetrics.Count == 0)
                return lines;

            foreach (var area in metrics.AreaMetrics)
                lines.Add(FormatAreaLine(area));

            lines.Add(FormatTotalLine(metrics));
            return lines;
        }

        public static string BuildProjectOverviewCsv(
            LayoutMetricsAggregator.LayoutMetrics metrics,
            string projectName)
        {
            if (metrics == null)
                metrics = new LayoutMetricsAggregator.LayoutMetrics();
            if (string.IsNullOrWhiteSpace(projectName))
                projectName = "Current drawing";

            var sb = new StringBuilder();
            // The project name fills both cells of the first row; a name containing a comma is
            // quoted by EscapeCsv.
            AppendRow(sb, "Project name: " + projectName, "Project name: " + projectName);
            AppendRow(sb, "General information", "General information");
            AppendRow(sb, "Total capacity, kWp",
                FormatNumber(TotalKwp(metrics), "0.##"));
            AppendRow(sb, "Module power, Wp",
                FormatNumber(PrimaryModulePower(metrics), "0"));
            AppendRow(sb, "Module quantity",
                TotalModules(metrics).ToString(CultureInfo.InvariantCulture));
            // Road, trench, fence and grade rows are always written as zero; no metric feeds them.
            AppendRow(sb, "Road length, ft.", "0");
            AppendRow(sb, "Trench length, ft.", "0");
            AppendRow(sb, "Fence length, ft.", "0");
            AppendRow(sb, "Total grade CUT, yd3", "0");
            AppendRow(sb, "Total grade FILL, yd3", "0");
            AppendRow(sb, "Total grade NET, yd3", "0");

            // The heading is repeated across all ten cells so this row is as wide as the table
            // below it.
            AppendRow(sb, Enumerable.Repeat("Information by area", 10).ToArray());
            AppendRow(sb,
                "No.",
                "14 String  ",
                "18 String ",
                "Modules",
                "Max. pitch, ft",
                "Min. pitch, ft",
                "Area coverage, %",
                "GCR",
                "Capacity, kWp",
                "Covered Area, ft2");

            int no = 1;
            // A null area list yields no numbered rows, but the Total row is still appended.
            foreach (var area in metrics.AreaMetrics ?? new List<LayoutMetricsAggregator.AreaMetric>())
            {
                AppendAreaCsvRow(sb, no.ToString(CultureInfo.InvariantCulture), area);
                no++;
            }
            AppendAreaCsvRow(sb, "Total", BuildTotalAreaMetric(metrics));

            return sb.ToString();
        }

        private static string FormatAreaLine(LayoutMetricsAggregator.AreaMetric area)
        {
            string frames = FormatFrameTypes(area.FrameTypes);
            // A missing GCR reads "--" in the summary line, while the CSV writes 0 for it.
            string gcr = area.GcrRatio.HasValue
                ? area.GcrRatio.Value.ToString("0.###", CultureInfo.InvariantCulture)
                : "--";
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}: {1} = {2} modules ({3:0.##} kWp, GCR {4})",
                area.Name, frames, area.Modules, area.KwpTotal, gcr);
        }

        private static string FormatTotalLine(LayoutMetricsAggregator.LayoutMetrics metrics)
        {
            var total = BuildTotalAreaMetric(metrics);
            string frames = FormatFrameTypes(total.FrameTypes);
            string gcr = total.GcrRatio.HasValue
                ? total.GcrRatio.Value.ToString("0.###", CultureInfo.InvariantCulture)
                : "--";
            return string.Format(
                CultureInfo.InvariantCulture,
                "Total: {0} = {1} modules ({2:0.##} kWp, GCR {3})",
                frames, total.Modules, total.KwpTotal, gcr);
        }

        /// <summary>
        /// Zero-count types are dropped and the rest are sorted by ascending string count; a
        /// non-positive string count prints as "?". Example: {5 of 18-string, 3 of 14-string} gives
        /// "3 14-string + 5 18-string". If every count is zero, the result is an empty string, not
        /// "0 frames".
        /// </summary>
        private static string FormatFrameTypes(IReadOnlyList<LayoutMetricsAggregator.FrameTypeMetric> frameTypes)
        {
            if (frameTypes == null || frameTypes.Count == 0)
                return "0 frames";

            return string.Join(" + ", frameTypes
                .Where(t => t.Count > 0)
                .OrderBy(t => t.StringCount)
                .Select(t => string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} {1}-string",
                    t.Count,
                    t.StringCount > 0 ? t.StringCount.ToString(CultureInfo.InvariantCulture) : "?")));
        }

        private static void AppendAreaCsvRow(StringBuilder sb, string number, LayoutMetricsAggregator.AreaMetric area)
        {
            int c14 = CountForString(area, 14);
            int c18 = CountForString(area, 18);
            // Non-positive pitches stay 0 instead of being converted; the long format keeps up to
            // 15 decimal places.
            double maxPitchFt = area.MaxPitchM > 0 ? area.MaxPitchM / MetersPerFoot : 0;
            double minPitchFt = area.MinPitchM > 0 ? area.MinPitchM / MetersPerFoot : 0;
            // The ratio becomes a percentage, e.g. 0.42 gives 42.
            double coveragePct = area.CoverageRatio.HasValue ? area.CoverageRatio.Value * 100.0 : 0;
            double gcr = area.GcrRatio.HasValue ? area.GcrRatio.Value : 0;
            double coveredAreaFt2 = area.CoveredAreaSqM > 0 ? area.CoveredAreaSqM / SqMPerSqFt : 0;

            AppendRow(sb,
                number,
                c14.ToString(CultureInfo.InvariantCulture),
                c18.ToString(CultureInfo.InvariantCulture),
                area.Modules.ToString(CultureInfo.InvariantCulture),
                FormatNumber(maxPitchFt, "0.###############"),
                FormatNumber(minPitchFt, "0.###############"),
                FormatNumber(coveragePct, "0.###"),
                FormatNumber(gcr, "0.###"),
                FormatNumber(area.KwpTotal, "0.##"),
                FormatNumber(coveredAreaFt2, "0.###"));
        }

        /// <summary>
        /// Frame types with any other string count appear in neither column, although their modules
        /// are still counted under Modules.
        /// </summary>
        private static int CountForString(LayoutMetricsAggregator.AreaMetric area, int stringCount)
        {
            if (area.FrameTypes == null)
                return 0;
            return area.FrameTypes
                .Where(t => t.StringCount == stringCount)
                .Sum(t => t.Count);
        }

        private static LayoutMetricsAggregator.AreaMetric BuildTotalAreaMetric(LayoutMetricsAggregator.LayoutMetrics metrics)
        {
            // With no areas, covered area is derived as boundary × coverage, e.g. 1000 m² × 0.35 =
            // 350 m². GCR and pitches keep their defaults, so the CSV shows 0 for them.
            if (metrics.AreaMetrics == null || metrics.AreaMetrics.Count == 0)
            {
                return new LayoutMetricsAggregator.AreaMetric
                {
                    Name = "Total",
                    FrameCount = metrics.Frames,
                    Modules = TotalModules(metrics),
                    KwpTotal = metrics.KwpTotal,
                    BoundaryAreaSqM = metrics.BoundaryAreaSqM,
                    CoveredAreaSqM = metrics.CoverageRatio.HasValue
                        ? metrics.BoundaryAreaSqM * metrics.CoverageRatio.Value
                        : 0.0,
                    CoverageRatio = metrics.CoverageRatio,
                    FrameTypes = metrics.FrameTypes ?? new List<LayoutMetricsAggregator.FrameTypeMetric>()
                };
            }

            var total = new LayoutMetricsAggregator.AreaMetric
            {
                Name = "Total",
                FrameCount = metrics.AreaMetrics.Sum(a => a.FrameCount),
                Modules = metrics.AreaMetrics.Sum(a => a.Modules),
                KwpTotal = metrics.AreaMetrics.Sum(a => a.KwpTotal),
                BoundaryAreaSqM = metrics.AreaMetrics.Sum(a => a.BoundaryAreaSqM),
                CoveredAreaSqM = metrics.AreaMetrics.Sum(a => a.CoveredAreaSqM),
                MinPitchM = metrics.AreaMetrics.Where(a => a.MinPitchM > 0).Select(a => a.MinPitchM).DefaultIfEmpty(0).Min(),
                MaxPitchM = metrics.AreaMetrics.Where(a => a.MaxPitchM > 0).Select(a => a.MaxPitchM).DefaultIfEmpty(0).Max()
            };
            // The ratio is capped at 1.0 and is null when the summed boundary is zero.
            total.CoverageRatio = total.BoundaryAreaSqM > 0
                ? Math.Min(total.CoveredAreaSqM / total.BoundaryAreaSqM, 1.0)
                : null;
            // GCR is weighted by module count, with a floor of 1 so an area with no modules still
            // counts. Example: 0.4 over 100 modules and 0.5 over 300 give (40 + 150) / 400 =
            // 0.475.
            total.GcrRatio = WeightedAverage(
                metrics.AreaMetrics.Where(a => a.GcrRatio.HasValue),
                a => a.GcrRatio.Value,
                a => Math.Max(1, a.Modules));

            // Frame types are merged by string count across areas. ModuleSlots and
            // ModulePowerWatts come from the first entry in each group, so differing values within
            // a group are not carried.
            total.FrameTypes = metrics.AreaMetrics
                .SelectMany(a => a.FrameTypes ?? new List<LayoutMetricsAggregator.FrameTypeMetric>())
                .GroupBy(t => t.StringCount)
                .OrderBy(g => g.Key)
                .Select(g => new LayoutMetricsAggregator.FrameTypeMetric
                {
                    StringCount = g.Key,
                    ModuleSlots = g.First().ModuleSlots,
                    Count = g.Sum(t => t.Count),
                    ModulePowerWatts = g.First().ModulePowerWatts
                })
                .ToList();

            return total;
        }

        private static double? WeightedAverage<T>(
            IEnumerable<T> rows,
            Func<T, double> value,
            Func<T, int> weight)
        {
            double numerator = 0;
            double denominator = 0;
            foreach (var row in rows)
            {
                // Negative weights clamp to zero and are skipped; if nothing contributes, the
                // result is null rather than a division by zero.
                double w = Math.Max(0, weight(row));
                if (w <= 0)
                    continue;
                numerator += value(row) * w;
                denominator += w;
            }
            return denominator > 0 ? numerator / denominator : null;
        }

        /// <summary>
        /// With no areas, the total falls back to slots × count per frame type, e.g. 10 frames of
        /// 28 slots give 280.
        /// </summary>
        private static int TotalModules(LayoutMetricsAggregator.LayoutMetrics metrics)
        {
            if (metrics.AreaMetrics != null && metrics.AreaMetrics.Count > 0)
                return metrics.AreaMetrics.Sum(a => a.Modules);
            if (metrics.FrameTypes == null)
                return 0;
            return metrics.FrameTypes.Sum(t => t.ModuleSlots * t.Count);
        }

        /// <summary>
        /// Per-area sums take precedence; the layout-level total is used only when no areas exist.
        /// </summary>
        private static double TotalKwp(LayoutMetricsAggregator.LayoutMetrics metrics)
        {
            if (metrics.AreaMetrics != null && metrics.AreaMetrics.Count > 0)
                return metrics.AreaMetrics.Sum(a => a.KwpTotal);
            return metrics.KwpTotal;
        }

        /// <summary>
        /// Picks the power of the frame type with the largest count among those with positive
        /// power, returning 0 when none exist. OrderByDescending is stable, so on a tie the earlier
        /// entry wins.
        /// </summary>
        private static double PrimaryModulePower(LayoutMetricsAggregator.LayoutMetrics metrics)
        {
            return (metrics.FrameTypes ?? new List<LayoutMetricsAggregator.FrameTypeMetric>())
                .Where(t => t.ModulePowerWatts > 0)
                .OrderByDescending(t => t.Count)
                .Select(t => (double)t.ModulePowerWatts)
                .FirstOrDefault();
        }

        private static string FormatNumber(double value, string format)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        private static void AppendRow(StringBuilder sb, params string[] cells)
        {
            // Each row ends with AppendLine, so the line terminator is the platform newline.
            sb.AppendLine(string.Join(",", cells.Select(EscapeCsv)));
        }

        private static string EscapeCsv(string value)
        {
            // A null cell becomes an empty field.
            if (value == null)
                return "";
            // A cell with a comma, quote or newline is wrapped in quotes with its inner quotes
            // doubled, e.g. a"b becomes "a""b".
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }
    }
}
