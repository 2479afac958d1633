namespace ObteVio
{
    /// <summary>Module Vmp/Isc resolution for DC cable sizing (no AutoCAD deps — unit-testable).</summary>
    internal static class CableSizingModuleElectricals
    {
        /// <summary>Default panels per string when no panel count is available.</summary>
        internal const int FallbackPanelsPerString = 16;

        /// <summary>Indicative Vmp used for the fallback basis.</summary>
        internal const double FallbackVmpV = 41.0;

        /// <summary>Factor applied to Imp to bound Isc when the module catalog has no Isc.</summary>
        internal const double IscOverImpBound = 1.083;

        /// <summary>Floor for the Imp-derived Isc bound on small-Imp modules.</summary>
        internal const double MinimumEstimatedIscA = 11.0;

        /// <summary>Human label for the Imp-derived Isc bound (used in the DC cable report).</summary>
        internal static string EstimateDescription(double impA, double iscA)
        {
            // The text matches the clamp in Resolve: the floor wins when Imp × 1.083 is below 11
            // A. For example, Imp 9 A gives 9.747 A, so 11.00 A is shown.
            return MinimumEstimatedIscA > impA * IscOverImpBound
                ? $"max(Imp {impA:F2} A x 1.083, {MinimumEstimatedIscA:F2} A) = {iscA:F2} A"
                : $"Imp {impA:F2} A x 1.083 = {iscA:F2} A";
        }

        /// <summary>
        /// Vmp/panel-count basis the sizing run actually used: unless the Isc came from the
        /// module catalog, Vmp is the indicative 41 V fallback.
        /// </summary>
        internal static (double VmpV, int PanelsPerString, bool FallbackBasis)
            SizingBasis(double resolvedVmpV, string iscSource, int configuredPanelsInSequence)
        {
            // Only a catalog Isc keeps the resolved Vmp. An Imp-bound or unknown Isc returns 41 V
            // with a panel count of 0, and that 0 sends StringCircuit to its 16-panel fallback.
            return string.Equals(iscSource, "module-catalog", System.StringComparison.Ordinal)
                ? (resolvedVmpV, configuredPanelsInSequence, false)
                : (FallbackVmpV, 0, true);
        }

        /// <summary>
        /// Panels per string: the XData count when positive, else the configured count,
        /// else the fallback.
        /// </summary>
        internal static int EffectivePanelCount(int fromXdata, int configuredPanelsInSequence)
        {
            // Zero or negative counts fall through. For example, (0, 0) gives 16 and (0, 20) gives
            // 20.
            if (fromXdata > 0)
                return fromXdata;
            return configuredPanelsInSequence > 0 ? configuredPanelsInSequence : FallbackPanelsPerString;
        }

        /// <summary>
        /// Resolve module Vmp/Isc for the drawn home-run branch string.
        /// Catalog wins per-field when present; the package Vmp feeds the Vmp fallback
        /// only when its value is positive.
        /// </summary>
        internal static (double VmpV, double IscA, string VmpSource, string IscSource) Resolve(
            double? catalogVpMax,
            double? catalogIscA,
            double? settingsVmp)
        {
            // Imp is not passed, so without a catalog Isc the result is always 0 A with the source
            // "unknown".
            return Resolve(catalogVpMax, catalogIscA, settingsVmp, null, null);
        }

        /// <summary>
        /// Overload carrying the module's Imp so the Isc ≤ 1.083 × Imp bound applies
        /// when the module catalog has no Isc.
        /// </summary>
        internal static (double VmpV, double IscA, string VmpSource, string IscSource) Resolve(
            double? catalogVpMax,
            double? catalogIscA,
            double? settingsVmp,
            double? catalogImpA,
            double? settingsImpA)
        {
            var hasVmpCatalog = IsPositiveFinite(catalogVpMax);
            var hasVmpPackage = IsPositiveFinite(settingsVmp);
            var hasIscCatalog = IsPositiveFinite(catalogIscA);
            var vmpV = hasVmpCatalog
                ? catalogVpMax!.Value
                : hasVmpPackage
                    ? settingsVmp!.Value
                    : FallbackVmpV;
            // The product check rejects an Imp so large that × 1.083 overflows to infinity.
            var hasImpDerivedIsc = IsPositiveFinite(catalogImpA) && IsPositiveFinite((catalogImpA!.Value * IscOverImpBound));
            double iscA;
            // A catalog Isc always beats the Imp bound. Catalog Imp 12 A would give 12.996 A, but
            // settingsImpA is never read.
            if (IsPositiveFinite(catalogIscA))
                iscA = catalogIscA!.Value;
            else if (hasImpDerivedIsc)
                iscA = System.Math.Max(catalogImpA!.Value * IscOverImpBound, MinimumEstimatedIscA);
            else
                iscA = 0.0;
            var vmpSrc = hasVmpCatalog ? "module-catalog"
                : hasVmpPackage ? "string-sizer"
                : "fallback";
            // Each source label follows its own value's fallback chain, so Vmp and Isc can report
            // different sources.
            var iscSrc = hasIscCatalog ? "module-catalog"
                : hasImpDerivedIsc ? "module-imp-bound"
                : "unknown";
            return (vmpV, iscA, vmpSrc, iscSrc);
        }

        /// <summary>String circuit voltage from panel count and module Vmp, and circuit current as Isc × 1.25.</summary>
        internal static (double CircuitVoc, double CircuitIsc) StringCircuit(int panelCount, double vmpV, double iscA)
        {
            // Voltage is panels × Vmp, for example 20 × 41 = 820 V. With a count of 0 it uses 16 ×
            // Vmp = 656 V. Current is Isc × 1.25, for example 11 A gives 13.75 A.
            return (panelCount > 0 ? panelCount * vmpV : vmpV * FallbackPanelsPerString, iscA * 1.25);
        }

        private static bool IsPositiveFinite(double? value)
        {
            // Null, zero, negative, NaN and infinite values all count as absent.
            return value.HasValue && value.Value > 0.0 && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value);
        }
    }
}
