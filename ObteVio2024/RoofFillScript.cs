/*
 * Turns key/value script settings into a RoofFillOptions for roof Auto-Fill and checks them in two
 * stages. TryApply handles one key per call, checks that value on its own, and writes only the
 * matching field when it succeeds. TryValidate then checks the filled options as a whole,
 * including the cross-field rules tying module sides to pitches and orientation, so it belongs
 * after the last TryApply. Both report through an out error message and share the layer-name rule
 * in IsValidLayerName; ResolveOutputLayer separately picks the layer for the placed modules.
 */
using System;
using System.Globalization;

namespace ObteVio
{
    // Validated script settings for roof Auto-Fill.
    public sealed class RoofFillOptions
    {
        /// <summary>
        /// TryValidate requires RegionLayer; KeepOutLayer and OutputLayer may stay null, but any
        /// non-null value must be a valid layer name.
        /// </summary>
        public string RegionLayer;
        public string KeepOutLayer;
        public string OutputLayer;
        /// <summary>
        /// TryValidate requires Short &gt; 0 and Long &gt;= Short, so ModuleLong always holds the
        /// longer module side.
        /// </summary>
        public double ModuleLong;
        public double ModuleShort;
        /// <summary>
        /// Each pitch must be at least the module side lying in its direction, and which side that
        /// is depends on Landscape.
        /// </summary>
        public double ColumnPitch;
        public double RowPitch;
        public double AngleDeg;
        public double Setback;
        public double Clearance;
        /// <summary>
        /// Defaults to true, so options never given an ORIENTATION key validate as landscape.
        /// </summary>
        public bool Landscape = true;
        /// <summary>
        /// False for zero, negative or NaN sides.
        /// </summary>
        public bool HasModule => ModuleLong > 0.0 && ModuleShort > 0.0;
    }

    public static class RoofFillScript
    {
        private const string LeafModulesPrefix = "LEAF-MODULES";

        // The output layer is explicit when named, else the module-layer setting,
        // but only if it still contains the selected panel string, else a default
        // modules layer. The flag tells whether the layer contains the panel string.
        public static (string Layer, bool UsedModuleSetting) ResolveOutputLayer(
            string explicitLayer, string moduleLayerSetting, string panelLayerContains)
        {
            // Examples: setting "PV-MODULES" with contains "MOD" uses the setting. Setting "ROOF"
            // with contains "PANEL" gives "LEAF-MODULES-PANEL". With neither, the result is
            // "LEAF-MODULES". A whitespace-only explicit layer counts as absent.
            string layer;
            if (!string.IsNullOrWhiteSpace(explicitLayer))
            {
                layer = explicitLayer;
            }
            else if (!string.IsNullOrWhiteSpace(moduleLayerSetting)
                     && (string.IsNullOrEmpty(panelLayerContains)
                         || moduleLayerSetting.IndexOf(panelLayerContains, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                layer = moduleLayerSetting;
            }
            else if (!string.IsNullOrEmpty(panelLayerContains))
            {
                layer = LeafModulesPrefix + "-" + panelLayerContains;
            }
            else
            {
                layer = LeafModulesPrefix;
            }
            // Only an explicit layer can make the flag false: explicit "ROOF-A" with contains
            // "PANEL" returns ("ROOF-A", false). An empty contains string always yields true.
            return (layer, string.IsNullOrEmpty(panelLayerContains)
                           || layer.IndexOf(panelLayerContains, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // Control characters in the key are blanked before it is echoed in an error.
        public static bool TryApply(string key, string value, RoofFillOptions options, out string error)
        {
            // A null key is shown as "<null>" in messages and, with normalized "", falls to the
            // default case.
            string safeKey = key ?? "<null>";
            foreach (char c in key ?? "") { if (char.IsControl(c)) safeKey = safeKey.Replace(c, ' '); }
            error = safeKey + " must be a supported roof-fill key.";
            // Key matching ignores case but not spacing, so " LONG" is unsupported.
            string normalized = (key ?? "").ToUpperInvariant();
            // The unsupported-key message is preset before the switch so the default case can
            // return false without setting it again.
            if (options == null)
            {
                error = safeKey + " requires options.";
                return false;
            }
            switch (normalized)
            {
                case "REGIONS":
                case "KEEPOUTS":
                case "LAYER":
                    // ValidLayer replaces the error with the layer-name rule; a valid value is
                    // stored untrimmed.
                    if (!ValidLayer(value, safeKey, out error)) return false;
                    if (normalized == "REGIONS") options.RegionLayer = value;
                    else if (normalized == "KEEPOUTS") options.KeepOutLayer = value;
                    else options.OutputLayer = value;
                    break;
                case "ORIENTATION":
                    error = "Orientation must be Landscape or Portrait.";
                    if (string.Equals(value, "Landscape", StringComparison.OrdinalIgnoreCase)) options.Landscape = true;
                    else if (string.Equals(value, "Portrait", StringComparison.OrdinalIgnoreCase)) options.Landscape = false;
                    else return false;
                    break;
                case "LONG":
                case "SHORT":
                case "COLUMNPITCH":
                case "ROWPITCH":
                case "ANGLE":
                case "SETBACK":
                case "CLEARANCE":
                    // There are three ranges: the sides and pitches must be > 0, ANGLE may be any
                    // finite value, and SETBACK and CLEARANCE must be >= 0.
                    bool positive = normalized == "LONG" || normalized == "SHORT"
                                    || normalized == "COLUMNPITCH" || normalized == "ROWPITCH";
                    error = safeKey + " must be a finite invariant-culture number"
                            + (positive ? " greater than zero." :
                               normalized == "ANGLE" ? "." : " at least zero.");
                    // NumberStyles.Float accepts a sign, a decimal point, an exponent and
                    // surrounding whitespace, but no thousands separator, so "1,5" fails. Example:
                    // SETBACK "-1" fails with "must be a finite invariant-culture number at least
                    // zero."
                    if (!double.TryParse(value, NumberStyles.Float,
                                         CultureInfo.InvariantCulture, out double parsed)
                        || !Finite(parsed) || (positive ? parsed <= 0.0
                                               : normalized != "ANGLE" && parsed < 0.0))
                        return false;
                    if (normalized == "LONG") options.ModuleLong = parsed;
                    else if (normalized == "SHORT") options.ModuleShort = parsed;
                    else if (normalized == "COLUMNPITCH") options.ColumnPitch = parsed;
                    else if (normalized == "ROWPITCH") options.RowPitch = parsed;
                    else if (normalized == "ANGLE") options.AngleDeg = parsed;
                    else if (normalized == "SETBACK") options.Setback = parsed;
                    else options.Clearance = parsed;
                    break;
                default:
                    return false;
            }
            // Success clears the preset message, so callers can rely on error being null whenever
            // true is returned.
            error = null;
            return true;
        }

        // Roof Auto-Fill's required/finite/positive/pitch/margin prerequisites.
        public static bool TryValidate(RoofFillOptions options, out string error)
        {
            // Each check first sets its own message, so on failure error describes the first rule
            // that failed.
            error = "Regions requires options and a layer name.";
            if (options == null) return false;
            if (!ValidLayer(options.RegionLayer, "Regions", out error)) return false;
            // A null layer is allowed here, but an empty or whitespace string fails the layer-name
            // rule.
            if (options.KeepOutLayer != null && !ValidLayer(options.KeepOutLayer, "KeepOuts", out error)) return false;
            if (options.OutputLayer != null && !ValidLayer(options.OutputLayer, "Layer", out error)) return false;
            error = "Short must be finite and greater than zero.";
            if (!Finite(options.ModuleShort) || options.ModuleShort <= 0.0) return false;
            error = "Long must be finite and at least Short.";
            if (!Finite(options.ModuleLong) || options.ModuleLong < options.ModuleShort) return false;
            // Example: Long 1.7 and Short 1.0 in landscape need ColumnPitch >= 1.7 and RowPitch >=
            // 1.0; portrait swaps the two sides.
            error = "ColumnPitch must be finite and at least the along-row module side.";
            if (!Finite(options.ColumnPitch)
                || options.ColumnPitch < (options.Landscape ? options.ModuleLong : options.ModuleShort)) return false;
            error = "RowPitch must be finite and at least the across-row module side.";
            if (!Finite(options.RowPitch)
                || options.RowPitch < (options.Landscape ? options.ModuleShort : options.ModuleLong)) return false;
            // Default fields of 0 pass this check and the Clearance check, but fail the earlier
            // Short check.
            error = "Setback must be finite and at least zero.";
            if (!Finite(options.Setback) || options.Setback < 0.0) return false;
            error = "Clearance must be finite and at least zero.";
            if (!Finite(options.Clearance) || options.Clearance < 0.0) return false;
            error = "Angle must be finite.";
            if (!Finite(options.AngleDeg)) return false;
            error = null;
            return true;
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static bool ValidLayer(string value, string key, out string error)
        {
            // The message is set before the test and cleared on success, matching the error
            // convention of TryApply and TryValidate.
            error = key + " must be a layer name of 1..255 characters, without controls or < > / \\ \" : ; ? * | , = `.";
            if (!IsValidLayerName(value)) return false;
            error = null;
            return true;
        }

        public static bool IsValidLayerName(string value)
        {
            // Leading and trailing spaces are allowed as long as the name is not all whitespace.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 255) return false;
            foreach (char c in value)
                if (char.IsControl(c) || "<>/\\\":;?*|,=`".IndexOf(c) >= 0) return false;
            return true;
        }
    }
}
