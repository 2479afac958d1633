namespace ObteVio.CableSizing
{
    using System;

    /// <summary>
    /// UI-independent text for cable/Isc refusals. A module without Isc cannot
    /// derive cable current per NEC 690.8, so cable, Isc, optimizer, and String
    /// Sizer display code share one catalog-backed source.
    /// </summary>
    public static class CableSizingRefusalText
    {
        /// <summary>
        /// Blank or whitespace names read as no module selected, so the same wording covers null,
        /// empty and spaces.
        /// </summary>
        public static string Reason(string moduleName)
            => !string.IsNullOrWhiteSpace(moduleName)
                ? moduleName.Trim() + " has no Isc or Imp in the module catalog"
                : "no module is selected in String Sizer";

        /// <summary>
        /// Product-owned cable chooser wording. <paramref name="moduleName"/>
        /// is the catalog name; <c>null</c>/blank means no module is selected.
        /// </summary>
        public static string CableSizingLine(string moduleName)
            => "Cable sizing: " + Reason(moduleName) + ", so no cable was sized. "
                + (string.IsNullOrWhiteSpace(moduleName)
                    ? "Select a module in String Sizer."
                    : "Add the module's Isc.");

        /// <summary>
        /// HomeRun skip wording. It identifies why HomeRun could not size the
        /// segment without implying a topology problem.
        /// </summary>
        public static string HomerunsLine(string moduleName)
            => "Homeruns: cable sizing refused: " + Reason(moduleName) + ".";

        /// <summary>
        /// Display-only module Isc. <c>null</c> means the module has no usable
        /// catalog Isc at all; the Schedule then shows a dash, never zero.
        /// </summary>
        public static double? ModuleIsc(PVModule module)
        {
            // A null module and a module with no IscA both give null here.
            var isc = module?.IscA;
            if (!isc.HasValue)
                return null;
            // NaN, infinity, zero and negative values are all reported as null, so the Schedule
            // shows a dash instead of a meaningless number.
            var value = isc.Value;
            return !double.IsNaN(value)
                   && !double.IsInfinity(value)
                   && value > 0
                ? value
                : null;
        }

        /// <summary>
        /// Product-owned Schedule honesty note. The caller supplies only the
        /// selected catalog name; this never invents Isc or suppresses faults.
        /// </summary>
        public static string ScheduleIscNote(string moduleName)
            => "Isc: " + (string.IsNullOrWhiteSpace(moduleName)
                    ? "the module"
                    : moduleName.Trim())
                + " has no Isc in the module catalog, so Isc values are shown as '-'.";

        /// <summary>
        /// Unlike Reason, IscReason mentions only Isc, because this check needs Isc specifically,
        /// not Imp.
        /// </summary>
        public static string OptimizerIscLine(string moduleName)
            => "Optimizer compatibility: " + IscReason(moduleName)
                + ", so compatibility was not checked. "
                + (string.IsNullOrWhiteSpace(moduleName)
                    ? "Select a module in String Sizer."
                    : "Add the module's Isc.");

        public static string StringSizerIscLine(string moduleName)
            => "String Sizer: " + IscReason(moduleName)
                + ", so the string size was not requested. "
                + (string.IsNullOrWhiteSpace(moduleName)
                    ? "Select a module in String Sizer."
                    : "Add the module's Isc.");

        /// <summary>
        /// Matches Reason except that Imp is left out of the wording.
        /// </summary>
        private static string IscReason(string moduleName)
            => !string.IsNullOrWhiteSpace(moduleName)
                ? moduleName.Trim() + " has no Isc in the module catalog"
                : "no module is selected in String Sizer";
    }
}
