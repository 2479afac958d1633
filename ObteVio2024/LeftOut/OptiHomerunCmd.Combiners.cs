using System;
using ObteVio.CableSizing;
using ObteVio.CombinerPlacement;

namespace ObteVio
{
    public partial class OptiHomerunCmd : AcadCommandBase
    {
        private sealed partial class ve
        {
            /// <summary>
            /// Records the inputs of this sizing run against the drawing database so the report can
            /// show what each run was based on; the method never throws, so any failure leaves the
            /// run without a recorded basis.
            /// </summary>
            internal void BeginCableSizingRun(bool? conservative, double? vdBudget)
            {
                try
                {
                    // Ip of the selected module; absent when the module isn't in the catalog.
                    double? IpMax = null;
                    // A catalog lookup failure is swallowed on purpose so the run still starts;
                    // Imp then stays null.
                    try { var modDef = DBUtils.GetModuleFromDB(moduleName); if (modDef != null) IpMax = modDef.IpMax; } catch { }
                    var tdb = fod.mDb;
                    var basis = new ProjectSummaryLive.CableSizingBasisInfo { ModuleName = moduleName };
                    // When the Isc source is "unknown" the stored Isc is 0, so it is recorded as
                    // null rather than as a zero current.
                    basis.IscA = electricals.Item4 == "unknown" ? (double?)null : electricals.Item2;
                    basis.IscSource = electricals.Item4;
                    // Zero, negative or absent Imp is recorded as null, never as a zero current.
                    basis.ImpA = (IpMax ?? 0) > 0 ? IpMax : null;
                    // A non-positive Vmp is recorded as null.
                    basis.VmpV = electricals.Item1 > 0 ? electricals.Item1 : (double?)null;
                    basis.ConservativeVoltageBasis = conservative;
                    basis.VdBudgetPct = vdBudget;
                    // Null when no stored defaults are loaded; the material is recorded as text.
                    basis.ConductorMaterial = storedDefaults.Defaults?.ConductorMaterial.ToString();
                    ProjectSummaryLive.CableSizingRunCache.Begin(tdb, basis);
                }
                catch { }
            }

            /// <summary>
            /// Strings assigned to the combiner with this L1 number; zero when the combiner has no
            /// entry.
            /// </summary>
            internal int AssignedStringCount(int l1) => assignedStringsByL1.TryGetValue(l1, out var n) ? n : 0;

            /// <summary>
            /// Strings matched to a measured run for this L1 number; zero when none are recorded.
            /// </summary>
            internal int MatchedStringCount(int l1) => matchedStringsByL1.TryGetValue(l1, out var s) ? s.Count : 0;

            /// <summary>
            /// Pairs the combiner's string-side worst drop with its sized trunk result for the
            /// report row.
            /// </summary>
            internal CombinerDrawnVdrop BuildCombinerDrawnVdrop(CableSizingReportRow row, HomerunCableInput input)
            {
                // A combiner with no measured worst string reports 0 %, and DropKnown tells the
                // reader whether that zero is real.
                var hasWorst = worstStringPctByL1.TryGetValue(input.L1Number, out var w);
                return new CombinerDrawnVdrop
                {
                    L1Number = input.L1Number,
                    WorstStringPct = hasWorst ? w : 0.0,
                    DropKnown = CombinerTrunkBudget.StringSideMeasured(
                        AssignedStringCount(input.L1Number),
                        MatchedStringCount(input.L1Number),
                        hasWorst,
                        unsizedStringL1.Contains(input.L1Number)),
                    TrunkPct = row.Pick.VdropPct,
                    TrunkGauge = row.Pick.GaugeLabel
                };
            }
        }
    }

    /// <summary>
    /// Resolves the per-module electrical inputs the string/homerun sizing paths use -
    /// module Vpmax/Vmp and Isc.
    /// </summary>
    /// <remarks>
    /// Vmp order: module catalog Vpmax, then the OptiHomeRun settings Vmp, then the
    /// 41 V fallback basis (<see cref="FallbackVmpV"/>).
    /// Isc order: module catalog Isc, then the catalog Imp x <see cref="IscOverImpBound"/> estimate
    /// (floored at <see cref="MinimumEstimatedIscA"/>), then "unknown" (caller omits Isc).
    /// </remarks>
    internal static class CableSizingModuleElectricals
    {
        /// <summary>Assumed modules per string when none is configured.</summary>
        internal const int FallbackPanelsPerString = 16;

        /// <summary>Fallback design Vmp (V) used when no module catalog or settings value exists.</summary>
        internal const double FallbackVmpV = 41.0;

        /// <summary>
        /// Multiplier estimating a module's Isc from its Imp when the catalog Isc is unknown.
        /// </summary>
        internal const double IscOverImpBound = 1.083;

        /// <summary>
        /// Floor applied to an Isc estimated from Imp.
        /// </summary>
        internal const double MinimumEstimatedIscA = 11.0;

        /// <summary>
        /// Human-readable derivation of the estimated Isc, naming the applied floor when it binds.
        /// </summary>
        internal static string EstimateDescription(double impA, double iscA)
        {
            // The floor binds only when Imp x 1.083 falls below 11 A, e.g. Imp 9.00 A gives 9.747,
            // so the text shows max(...) = 11.00 A; Imp 12.00 A gives 12.996 A with no floor.
            return impA * IscOverImpBound < MinimumEstimatedIscA
                ? $"max(Imp {impA.ToString("F2")} A x {IscOverImpBound.ToString("F3")}, {MinimumEstimatedIscA.ToString("F2")} A) = {iscA.ToString("F2")} A"
                : $"Imp {impA.ToString("F2")} A x {IscOverImpBound.ToString("F3")} = {iscA.ToString("F2")} A";
        }

        /// <summary>
        /// The Vmp and panels per string to size with: the resolved values when Isc comes from the
        /// module catalog, otherwise the fallback Vmp with no panel count and the fallback flag set.
        /// </summary>
        /// <param name="resolvedVmpV">Vmp the call site resolved (<see cref="Resolve(double?, double?, double?, double?, double?)"/>)</param>
        /// <param name="iscSource">The matching "module-catalog" / "unknown" label</param>
        /// <param name="configuredPanelsInSequence">Optimizer panels/string as configured, where the caller has one</param>
        internal static (double VmpV, int PanelsPerString, bool UsingFallbackElectricals) SizingBasis(
            double resolvedVmpV, string iscSource, int configuredPanelsInSequence)
        {
            // Only a catalog Isc keeps the resolved Vmp and configured count; an Imp estimate or
            // unknown Isc both fall back to 41 V with a panel count of 0.
            return string.Equals(iscSource, "module-catalog", StringComparison.Ordinal)
                ? (resolvedVmpV, configuredPanelsInSequence, false)
                : (FallbackVmpV, 0, true);
        }

        /// <summary>
        /// Panel count of a string: the xdata value, else the configured count, else <see cref="FallbackPanelsPerString"/>.
        /// </summary>
        internal static int EffectivePanelCount(int fromXdata, int configuredPanelsInSequence)
        {
            // Values of zero or below at either level fall through, so the result is always
            // positive.
            if (fromXdata > 0) return fromXdata;
            return configuredPanelsInSequence > 0 ? configuredPanelsInSequence : FallbackPanelsPerString;
        }

        /// <param name="catalogVpMax">Vpmax read from the module catalog, or null when unreadable</param>
        /// <param name="catalogIscA">Module-catalog Isc, or null when unreadable</param>
        /// <param name="settingsVmp">OptiHomeRun Vmp setting, or null when unavailable</param>
        internal static (double VmpV, double IscA, string VmpSource, string IscSource) Resolve(
            double? catalogVpMax,
            double? catalogIscA,
            double? settingsVmp)
        {
            // Without an Imp argument, a missing catalog Isc always resolves to 0 with source
            // "unknown".
            return Resolve(catalogVpMax, catalogIscA, settingsVmp, null, null);
        }

        /// <param name="catalogVpMax">Vpmax read from the module catalog, or null when unreadable</param>
        /// <param name="catalogIscA">Module-catalog Isc, or null when unreadable</param>
        /// <param name="settingsVmp">OptiHomeRun Vmp setting, or null when unavailable</param>
        /// <param name="catalogImpA">Module-catalog Imp, or null when unreadable</param>
        /// <param name="settingsImpA">
        /// Reserved OptiHomeRun Imp setting fallback; not read yet.
        /// </param>
        internal static (double VmpV, double IscA, string VmpSource, string IscSource) Resolve(
            double? catalogVpMax,
            double? catalogIscA,
            double? settingsVmp,
            double? catalogImpA,
            double? settingsImpA)
        {
            // Null, zero, negative, NaN and infinite inputs all count as absent, so each falls
            // through to the next source.
            bool hasCatalogVmp = IsPositiveFinite(catalogVpMax);
            bool hasSettingsVmp = IsPositiveFinite(settingsVmp);
            bool hasCatalogIsc = IsPositiveFinite(catalogIscA);
            // Vmp is always positive: at worst it is the 41 V fallback.
            var vmp = hasCatalogVmp ? catalogVpMax!.Value
                : (hasSettingsVmp ? settingsVmp!.Value
                : FallbackVmpV);
            // Isc estimate derived from the module's own catalog Imp.
            var hasImpEstimate = IsPositiveFinite(catalogImpA) && IsPositiveFinite(catalogImpA * IscOverImpBound);
            // The floor applies only on the Imp-estimate path; a catalog Isc stays verbatim.
            var isc = hasCatalogIsc ? catalogIscA!.Value
                : (hasImpEstimate ? Math.Max(catalogImpA!.Value * IscOverImpBound, MinimumEstimatedIscA) : 0.0);
            // These labels must match the ones compared elsewhere; SizingBasis tests for
            // "module-catalog" with ordinal comparison.
            var vmpSrc = hasCatalogVmp ? "module-catalog" : (hasSettingsVmp ? "string-sizer" : "fallback");
            // When the source is "unknown", Isc is 0.0 and callers must not use it as a current.
            var iscSrc = hasCatalogIsc ? "module-catalog" : (hasImpEstimate ? "module-imp-bound" : "unknown");
            return (vmp, isc, vmpSrc, iscSrc);
        }

        /// <summary>
        /// The string's circuit values: panel count x module Vmp (16 panels when none is given), and 1.25 x Isc.
        /// </summary>
        internal static (double IbranchA, double IratedA) StringCircuit(int panelCount, double vmpV, double iscA)
        {
            // With no panel count, 16 panels are assumed, e.g. 16 x 41 V = 656 V; the rated
            // current is 1.25 x Isc, so 11 A gives 13.75 A.
            return (panelCount > 0 ? panelCount * vmpV : vmpV * FallbackPanelsPerString, iscA * 1.25);
        }

        /// <summary>
        /// Rejects null as well as NaN and infinity, which would otherwise pass a "&gt; 0" check in
        /// the infinity case.
        /// </summary>
        private static bool IsPositiveFinite(double? value)
            => value.HasValue && value.Value > 0 && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value);
    }

    /// <summary>
    /// One-shot seed for the palette's hub mode at its next construction.
    /// </summary>
    internal static class HomerunPaletteHandoff
    {
        /// <summary>
        /// Null means no seed; a set value is read once by TakePendingHubMode.
        /// </summary>
        internal static bool? PendingHubMode { get; set; }

        /// <summary>Consumes the seed: returns it and clears it.</summary>
        internal static bool? TakePendingHubMode()
        {
            // Read then cleared, so a second palette construction gets null rather than reusing
            // the seed.
            var seed = PendingHubMode;
            PendingHubMode = null;
            return seed;
        }
    }
}
