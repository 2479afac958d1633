using System;
using System.Collections.Generic;

namespace ObteVio.CableSizing
{
    /// <summary>
    /// Shared post-traversal cable-sizing loop. Operates on the shapes that
    /// <see cref="ProjectCableSizingService"/> already emits, so the palette's
    /// CableSize step and the harness-only WorkbookRunner consume one sizing
    /// engine instead of repeating the loop and record shape.
    /// </summary>
    public static class CableSizingPostProcessor
    {
        /// <summary>
        /// Size one conductor per input using the project's cable-sizing
        /// service. Routes to
        /// <see cref="ProjectCableSizingService.SizeAcFeeder"/> when the input
        /// is flagged AC; otherwise <see cref="ProjectCableSizingService.SizeDcFeeder"/>.
        /// Failed picks count toward FailureCount; passing picks whose VdropPct
        /// exceeds <paramref name="overBudgetPct"/> count toward OverBudgetCount.
        /// <para>
        /// When a DC input carries its own
        /// <see cref="HomerunCableInput.VdBudgetPercent"/>, the per-cable
        /// budget overrides the project default. If no cable fits the
        /// budget, the conductor is sized at the service's
        /// <see cref="ProjectCableSizingService.VdRunMaxPercent"/> and the row
        /// is flagged as budget-violating
        /// (<see cref="CableSizingReportRow.BudgetNotMet"/>).
        /// </para>
        /// </summary>
        public static CableSizingReport SizeAll(
            IReadOnlyList<HomerunCableInput> cables,
            ProjectCableSizingService service,
            double overBudgetPct = 2.0)
        {
            // A null service is rejected before the empty-input check, so even an empty call with
            // no service throws.
            if (service == null) throw new ArgumentNullException(nameof(service));
            var result = new CableSizingReport();
            // Null or empty input yields an empty report with zero counts rather than an error.
            if (cables == null || cables.Count == 0) return result;

            for (int i = 0; i < cables.Count; i++)
            {
                var c = cables[i];
                // Null entries are skipped without a row, so the row count can be smaller than the
                // input count.
                if (c == null) continue;
                bool budgetMiss = false;
                CableSizingPick pick;
                // Only DC inputs with a positive per-cable budget take the budget path; a zero or
                // negative budget falls through to the project default sizing.
                if (!c.IsAcFeeder
                    && c.VdBudgetPercent.HasValue
                    && c.VdBudgetPercent.Value > 0)
                {
                    pick = service.SizeDcFeederWithinBudget(
                        c.LengthFt,
                        c.ContinuousCurrentA,
                        c.SystemVoltageV,
                        c.VdBudgetPercent.Value,
                        BuildLabel(c));
                    // The retry uses the service's project ceiling, so a row flagged BudgetNotMet
                    // still carries a gauge whenever the looser ceiling can be met.
                    if (!pick.Success)
                    {
                        // Fall back to the project limit so we still emit a
                        // usable gauge and flag the row as budget-violating.
                        pick = service.SizeDcFeederWithinBudget(
                            c.LengthFt,
                            c.ContinuousCurrentA,
                            c.SystemVoltageV,
                            service.VdRunMaxPercent,
                            BuildLabel(c));
                        budgetMiss = true;
                    }
                }
                else
                {
                    // Any Phase of 1 or less is treated as single-phase and everything else as
                    // three-phase; a power factor of zero or below becomes 0.95.
                    pick = c.IsAcFeeder
                        ? service.SizeAcFeeder(
                            c.LengthFt,
                            c.ContinuousCurrentA,
                            c.SystemVoltageV,
                            phase: c.Phase <= 1 ? 1 : 3,
                            powerFactor: c.PowerFactor > 0 ? c.PowerFactor : 0.95)
                        : service.SizeDcFeeder(
                            c.LengthFt,
                            c.ContinuousCurrentA,
                            c.SystemVoltageV,
                            BuildLabel(c));
                }

                result.Rows.Add(new CableSizingReportRow
                {
                    PolylineHandle = c.PolylineHandle,
                    Circuit = c.Circuit,
                    LengthFt = c.LengthFt,
                    ContinuousCurrentA = c.ContinuousCurrentA,
                    SystemVoltageV = c.SystemVoltageV,
                    Pick = pick,
                    BudgetNotMet = budgetMiss,
                });
                // Failures and over-budget are exclusive: a failed pick never counts as over
                // budget, and only successful picks are compared to overBudgetPct.
                if (!pick.Success) result.FailureCount++;
                else if (pick.VdropPct > overBudgetPct) result.OverBudgetCount++;
            }
            return result;
        }

        /// <summary>
        /// Circuit wins over the polyline handle; with neither, every such row gets the same bare
        /// label.
        /// </summary>
        static string BuildLabel(HomerunCableInput c)
            => !string.IsNullOrEmpty(c.Circuit) ? "Cable " + c.Circuit
             : !string.IsNullOrEmpty(c.PolylineHandle) ? "Cable " + c.PolylineHandle
             : "Cable";
    }
}
