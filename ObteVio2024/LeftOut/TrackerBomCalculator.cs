/*
 * Builds a tracker bill of materials in one pass over the rows, then turns the totals into
 * categorized BomLine entries on a TrackerBomResult. Each row adds its module slots, its physical
 * rail length, a pile count and a DC capacity share. The pile count comes from a per-row override
 * when one is set, otherwise from rail length and spacing, unless the row is flagged as having no
 * piles. Which pile sources were actually used decides the wording of the pile line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Single-axis tracker bill of materials calculator.
    /// Takes row layouts and produces a categorized BOM.
    /// </summary>
    public static class TrackerBomCalculator
    {
        /// <summary>
        /// Center-to-center spacing in meters, applied only to rows whose pile count is estimated.
        /// </summary>
        public const double DefaultPileSpacingM = 5.0;

        /// <summary>BOM for a portrait bifacial tracker layout. <paramref name="pileSpacingM"/> only applies when pile count is estimated.</summary>
        public static TrackerBomResult Compute(
            IReadOnlyList<TrackerRow> rows,
            TrackerModuleSpec module,
            double pileSpacingM = DefaultPileSpacingM)
        {
            if (rows == null) throw new ArgumentNullException(nameof(rows));
            if (module == null) throw new ArgumentNullException(nameof(module));
            // A zero or negative spacing would make the pile estimate divide into an infinite or
            // negative count.
            if (pileSpacingM <= 0) throw new ArgumentException("pileSpacingM must be > 0.", nameof(pileSpacingM));

            int totalModules = 0;
            double totalTubeLength = 0;
            int totalPiles = 0;
            // Each row is counted as one table section with one drive unit.
            int totalDriveUnits = rows.Count; // one drive per section
            double totalDcKwp = 0;
            // These two flags record which pile sources appeared across the rows, and they choose
            // the pile line description further down.
            bool anyPileOverride = false;
            bool anyPileEstimate = false;

            foreach (var r in rows)
            {
                totalModules += r.ModuleSlots;

                double railL = r.PhysicalLengthMeters;
                totalTubeLength += railL;

                int pileCount;
                // A negative override means none is set, while zero is a valid override that gives
                // the row no piles.
                if (r.PileCountOverride >= 0)
                {
                    pileCount = r.PileCountOverride;
                    anyPileOverride = true;
                }
                else if (!r.NoPilesEstimated)
                {
                    // Example: a 23 m rail at 5 m spacing gives Ceiling(4.6) = 5 piles. Max keeps
                    // a zero-length rail at one pile.
                    pileCount = Math.Max(1, (int)Math.Ceiling(railL / pileSpacingM));
                    anyPileEstimate = true;
                }
                else
                {
                    pileCount = 0;
                }
                totalPiles += pileCount;

                // A positive per-row wattage wins over the module spec. If both are non-positive,
                // the row adds no capacity but its modules are still counted. Example: 28 slots at
                // 550 W add 15.4 kWp.
                double modW = r.ModulePowerWatts > 0 ? r.ModulePowerWatts : module.PmaxW;
                if (modW > 0)
                    totalDcKwp += r.ModuleSlots * modW / 1000.0;
            }

            var result = new TrackerBomResult
            {
                TotalRows = rows.Count,
                TotalModules = totalModules,
                TotalTubeLengthM = totalTubeLength,
                TotalPiles = totalPiles,
                TotalDriveUnits = totalDriveUnits,
                TotalDcCapacityKwp = totalDcKwp,
            };

            // Build line items
            result.Lines.Add(new BomLine
            {
                Category = "Module",
                Description = $"PV Module - {module.CrossAxisM:F3} m × {module.AlongAxisM:F3} m portrait",
                Unit = "ea",
                Quantity = totalModules
            });

            // With no rows the tube lines are skipped, but the module, pile and drive lines are
            // still added with zero quantities.
            if (rows.Count > 0)
            {
                result.Lines.Add(new BomLine
                {
                    Category = "Torque Tube",
                    Description = $"Torque tube / tracker rail ({rows.Count} sections, {totalTubeLength:F1} m total)",
                    Unit = "m",
                    Quantity = totalTubeLength
                });

                result.Lines.Add(new BomLine
                {
                    Category = "Torque Tube",
                    Description = "Torque tube section count",
                    Unit = "ea",
                    Quantity = rows.Count
                });
            }

            string pileDesc;
            // The wording says whether the total came from drawing overrides, from spacing
            // estimates, or from a mix of both.
            if (anyPileOverride)
            {
                if (anyPileEstimate)
                    pileDesc = $"Ground pile / foundation (drawing XData where present; otherwise {pileSpacingM:F1} m c/c estimated)";
                else
                    pileDesc = "Ground pile / foundation (from drawing XData)";
            }
            else
            {
                pileDesc = $"Ground pile / foundation (at {pileSpacingM:F1} m c/c spacing, estimated)";
            }

            result.Lines.Add(new BomLine
            {
                Category = "Pile",
                Description = pileDesc,
                Unit = "ea",
                Quantity = totalPiles
            });

            result.Lines.Add(new BomLine
            {
                Category = "Drive Unit",
                Description = "Single-axis tracker drive unit (one per table section)",
                Unit = "ea",
                Quantity = totalDriveUnits
            });

            // The DC line is omitted when capacity is not positive. The exporter's Electrical tab
            // then shows its fallback message.
            if (totalDcKwp > 0)
            {
                // If the module spec has no positive wattage, any capacity came only from per-row
                // values, so the text names no single Wp figure.
                string dcDesc = module.PmaxW > 0
                    ? $"Total DC nameplate ({totalModules} × {module.PmaxW:F0} Wp)"
                    : $"Total DC nameplate ({totalModules} modules; per-row Wp from drawing XData)";
                result.Lines.Add(new BomLine
                {
                    Category = "DC Capacity",
                    Description = dcDesc,
                    Unit = "kWp",
                    Quantity = totalDcKwp
                });
            }

            return result;
        }
    }
}
