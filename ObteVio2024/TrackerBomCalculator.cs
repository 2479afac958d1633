/*
 * Builds a tracker bill of materials from a list of rows and one module spec.
 * TrackerBomCalculator.Compute walks the rows once, summing module slots, physical tube length,
 * piles, drive units (one per row) and DC capacity. It then emits BomLine entries in a fixed
 * order: modules; tube length and section count when rows exist; piles; drive units; and DC
 * capacity when positive. TrackerBomResult holds those lines and totals and renders them as CSV
 * through ToCsv.
 */
using System;
using System.Collections.Generic;

namespace ObteVio
{
    public class BomLine
    {
        public string Category    { get; set; }
        public string Description { get; set; }
        public string Unit        { get; set; }   // "ea", "m" or "kWp"
        public double Quantity    { get; set; }
    }

    public class TrackerBomResult
    {
        public List<BomLine> Lines         { get; set; } = new List<BomLine>();
        public int    TotalRows            { get; set; }
        public int    TotalModules         { get; set; }
        public double TotalTubeLengthM     { get; set; }
        public int    TotalPiles           { get; set; }
        public int    TotalDriveUnits      { get; set; }
        public double TotalDcCapacityKwp   { get; set; }

        /// <summary>
        /// Unit "ea" quantities are rounded to whole numbers. Other units use two decimals in the
        /// invariant culture, so the decimal separator is always a period.
        /// </summary>
        public string ToCsv()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Category,Description,Unit,Quantity");
            foreach (var line in Lines)
            {
                // Math.Round defaults to banker's rounding, so an "ea" quantity of 2.5 prints as 2
                // and 3.5 as 4.
                string qty = line.Unit == "ea"
                    ? ((int)Math.Round(line.Quantity)).ToString()
                    : line.Quantity.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                sb.AppendLine($"{EscapeCsv(line.Category)},{EscapeCsv(line.Description)},{EscapeCsv(line.Unit)},{qty}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// A field containing a comma, quote or newline is wrapped in quotes with inner quotes
        /// doubled; for example, the tube description "(3 sections, 60.0 m total)" is quoted
        /// because of its comma. Null becomes an empty field.
        /// </summary>
        private static string EscapeCsv(string s)
        {
            if (s == null) return string.Empty;
            if (s.Contains(",") || s.Contains("\"") || s.Contains("\n"))
            {
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            }
            return s;
        }
    }

    // Pure calculator for tracker project BOM. Reads TrackerRow list and
    // TrackerModuleSpec to produce deterministic module/pile/drive-unit
    // estimates.
    public static class TrackerBomCalculator
    {
        // Default pile spacing along the tube.
        public const double DefaultPileSpacingM = 5.0;

        public static TrackerBomResult Compute(
            IReadOnlyList<TrackerRow> rows,
            TrackerModuleSpec module,
            double pileSpacingM = DefaultPileSpacingM)
        {
            if (rows == null) throw new ArgumentNullException(nameof(rows));
            if (module == null) throw new ArgumentNullException(nameof(module));
            if (pileSpacingM <= 0.0) throw new ArgumentException(
                "pileSpacingM must be > 0.", nameof(pileSpacingM));

            int totalModules = 0;
            double totalTubeM = 0.0;
            int totalPiles = 0;
            // Drive units equal the row count regardless of each row's modules, including rows
            // with zero slots.
            int totalRows = rows.Count; // one drive unit per tracker table section (row); no module gate
            double totalDcKwp = 0.0;
            bool usedAnyOverride = false;
            bool usedAnyEstimate = false;

            foreach (var r in rows)
            {
                totalModules += r.ModuleSlots;

                // The same physical length feeds both the tube total and the pile estimate,
                // keeping the two consistent.
                double physLen = r.PhysicalLengthMeters;
                totalTubeM += physLen;

                // A non-negative override is taken as is, even 0; only negative values fall
                // through to estimation or to no piles.
                if (r.PileCountOverride >= 0)
                {
                    totalPiles    += r.PileCountOverride;
                    usedAnyOverride = true;
                }
                else if (!r.NoPilesEstimated)
                {
                    // The estimate rounds up and is at least 1: 12 m at 5 m spacing gives
                    // ceil(2.4) = 3, and 0 m still gives 1. Rows flagged NoPilesEstimated add
                    // nothing.
                    int piles = Math.Max(1, (int)Math.Ceiling(physLen / pileSpacingM));
                    totalPiles += piles;
                    usedAnyEstimate = true;
                }

                // A positive per-row wattage takes precedence over module.PmaxW, and rows with
                // neither add no capacity. Example: 28 slots at 550 W give 15.4 kWp.
                double modWp = r.ModulePowerWatts > 0
                    ? r.ModulePowerWatts
                    : module.PmaxW;
                if (modWp > 0.0)
                {
                    totalDcKwp += r.ModuleSlots * modWp / 1000.0;
                }
            }

            // TotalRows and TotalDriveUnits receive the same count.
            var result = new TrackerBomResult
            {
                TotalRows        = rows.Count,
                TotalModules     = totalModules,
                TotalTubeLengthM = totalTubeM,
                TotalPiles       = totalPiles,
                TotalDriveUnits  = totalRows,
                TotalDcCapacityKwp = totalDcKwp
            };

            // Module line.
            result.Lines.Add(new BomLine
            {
                Category    = "Module",
                Description = $"PV Module - {module.CrossAxisM:F3} m × {module.AlongAxisM:F3} m portrait",
                Unit        = "ea",
                Quantity    = totalModules
            });

            // Torque tube line (only when there are tables).
            if (rows.Count > 0)
            {
                // An empty row list skips both tube lines but still emits the module, pile and
                // drive unit lines with quantity 0.
                result.Lines.Add(new BomLine
                {
                    Category    = "Torque Tube",
                    Description = $"Torque tube / tracker rail ({rows.Count} sections, {totalTubeM:F1} m total)",
                    Unit        = "m",
                    Quantity    = totalTubeM
                });

                result.Lines.Add(new BomLine
                {
                    Category    = "Torque Tube",
                    Description = "Torque tube section count",
                    Unit        = "ea",
                    Quantity    = rows.Count
                });
            }

            // Pile line.
            string pileDesc = usedAnyOverride
                ? (usedAnyEstimate
                    ? $"Ground pile / foundation (drawing XData where present; otherwise {pileSpacingM:F1} m c/c estimated)"
                    : "Ground pile / foundation (from drawing XData)")
                : $"Ground pile / foundation (at {pileSpacingM:F1} m c/c spacing, estimated)";

            // With overrides only, the wording cites XData, and a mix names both sources. With no
            // override at all, including empty input or every row flagged NoPilesEstimated, the
            // estimated-spacing wording is used.
            result.Lines.Add(new BomLine
            {
                Category    = "Pile",
                Description = pileDesc,
                Unit        = "ea",
                Quantity    = totalPiles
            });

            // Drive unit line (one per table section).
            result.Lines.Add(new BomLine
            {
                Category    = "Drive Unit",
                Description = "Single-axis tracker drive unit (one per table section)",
                Unit        = "ea",
                Quantity    = totalRows
            });

            // DC capacity line.
            if (totalDcKwp > 0.0)
            {
                // The wording depends only on module.PmaxW: a positive value shows modules × Pmax,
                // and otherwise it refers to per-row wattage from XData.
                string dcDesc = module.PmaxW > 0.0
                    ? $"Total DC nameplate ({totalModules} × {module.PmaxW:F0} Wp)"
                    : $"Total DC nameplate ({totalModules} modules; per-row Wp from drawing XData)";
                result.Lines.Add(new BomLine
                {
                    Category    = "DC Capacity",
                    Description = dcDesc,
                    Unit        = "kWp",
                    Quantity    = totalDcKwp
                });
            }

            return result;
        }
    }
}
