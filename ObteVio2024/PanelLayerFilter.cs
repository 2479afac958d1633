namespace ObteVio {
    /// <summary>
    /// Where the panel group tool looks for panels. With an explicit layer name fragment it searches
    /// every layer containing that fragment; otherwise it searches the module block's own layer, or
    /// any layer when that is not known. A search by name fragment that finds nothing falls back to
    /// the module block's layer.
    /// </summary>
    public static class PanelLayerFilter {
        public static string Pattern(string moduleLayer, string panelLayerContains) {
            // Empty means unset here, but a whitespace-only fragment still becomes a pattern.
            if (!string.IsNullOrEmpty(panelLayerContains))
                return "*" + panelLayerContains + "*";
            if (string.IsNullOrWhiteSpace(moduleLayer))
                return "*";
            return moduleLayer;
        }
        public static string FallbackPattern(string moduleLayer, string panelLayerContains) {
            // Null means no fallback. The fallback applies only when a name fragment was used.
            if (string.IsNullOrEmpty(panelLayerContains)) return null;
            if (!string.IsNullOrWhiteSpace(moduleLayer))
                return moduleLayer;
            return "*";
        }
        public static string Describe(string pattern) {
            if (pattern == "*") return "any layer";
            return "layer \"" + pattern + "\"";
        }
        /// <summary>
        /// AutoCAD's wildcard rule for a layer-list filter: "*" is any run of characters, "?" any
        /// single character, everything else must match, ignoring case. A full implementation rather
        /// than translating to a .NET regex keeps metacharacters like "." as literal dots.
        /// </summary>
        public static bool LayerMatches(string layer, string pattern) {
            if (layer == null || pattern == null) return false;
            // A comma separates alternatives, and the layer matches if any one of them matches.
            foreach (var single in pattern.Split(',')) {
                int t = 0, p = 0, star = -1, match = 0;
                bool failed = false;
                while (t < layer.Length) {
                    // Records the star and the text position it stands at, so a later mismatch can
                    // retry with the star absorbing one more character.
                    if (p < single.Length && single[p] == '*') { star = p++; match = t; }
                    else if (p < single.Length && (single[p] == '?' || char.ToUpperInvariant(single[p]) == char.ToUpperInvariant(layer[t]))) { p++; t++; }
                    else if (star >= 0) { p = star + 1; t = ++match; }
                    else { failed = true; break; }
                }
                if (failed) continue;
                while (p < single.Length && single[p] == '*') p++;
                if (p == single.Length) return true;
            }
            return false;
        }
    }
}
