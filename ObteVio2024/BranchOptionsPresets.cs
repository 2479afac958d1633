/*
 * Bundles the option values for two site types as settable properties with rooftop defaults.
 * Rooftop and GroundMount build a fresh instance on each access and override only the layout and
 * extraction values, so layer and style values stay at the defaults for both.
 */
using System;

namespace ObteVio
{
    /// <summary>
    /// Holds pre-configured BranchSettings values for site type presets (Rooftop vs Ground Mount).
    /// </summary>
    public class BranchOptionsPresets
    {
        // Drawing/Layout properties
        public bool IsRooftop { get; set; } = true;
        public string MaxPanelGap { get; set; } = "20";
        public string AlignmentTolerance { get; set; } = "12";

        // Layer/Style properties
        public string PanelGroupLayer { get; set; } = "Panel Group";
        public string PanelGroupNameHeight { get; set; } = "50";
        public string PanelGroupLineWidth { get; set; } = "2";
        public string StringLayer { get; set; } = "String";
        public string StringWidth { get; set; } = "3";
        public string TagHeight { get; set; } = "5";

        // Station Array properties
        public bool ExtractFromBlocks { get; set; } = false;

        // Pre-defined presets
        public static BranchOptionsPresets Rooftop => new BranchOptionsPresets
        {
            IsRooftop = true,
            MaxPanelGap = "20",
            AlignmentTolerance = "12",
            ExtractFromBlocks = false
        };

        /// <summary>
        /// Differs from Rooftop in three values: IsRooftop is false, MaxPanelGap is "24" instead of
        /// "20", and ExtractFromBlocks is true.
        /// </summary>
        public static BranchOptionsPresets GroundMount => new BranchOptionsPresets
        {
            IsRooftop = false,
            MaxPanelGap = "24",
            AlignmentTolerance = "12",
            ExtractFromBlocks = true
        };
    }
}
