using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio.Palette
{
    /// <summary>
    /// What a workflow switch does to the drawing and application defaults. The per-flow values
    /// come from the built-in project presets (ProjectPreset.Rooftop / GroundMount / SolarEdge); the
    /// ground flows (Ground Mount, Ground Mount - Physical, PVcase Parity) take the Ground Mount
    /// preset.
    /// </summary>
    public static class PaletteFlowDefaults
    {
        /// <summary>The drawing defaults a switch into the SolarEdge flow would overwrite.</summary>
        public sealed class FlowWipeSummary
        {
            /// <summary>One line per setting that changes, e.g. "Installation design: Ground -> Roof".</summary>
            public List<string> Changes { get; } = new List<string>();
            public bool HasChanges => Changes.Count > 0;
        }

        private static ProjectPreset PresetFor(FlowType flow)
        {
            switch (flow)
            {
                case FlowType.SolarEdge: return ProjectPreset.SolarEdge;
                case FlowType.GroundMount:
                case FlowType.GroundMountPhysical:
                case FlowType.PvcaseParity: return ProjectPreset.GroundMount;
                default: return ProjectPreset.Rooftop;
            }
        }

        /// <summary>
        /// Compares the drawing's defaults with what the SolarEdge flow resets them to (the reset to
        /// the global branch settings leaves the panel-layer filter empty and the panel-group colour
        /// at 0; the SolarEdge preset sets the installation design and the rack/L2 switches).
        /// </summary>
        public static FlowWipeSummary DescribeSolarEdgeWipe(DrawingPropertiesJson drawing)
        {
            var summary = new FlowWipeSummary();
            if (drawing == null) return summary;
            var target = PresetFor(FlowType.SolarEdge);

            if (!string.IsNullOrEmpty(drawing.InstallationDesign)
                && !string.Equals(drawing.InstallationDesign, target.InstallationDesign, StringComparison.OrdinalIgnoreCase))
                summary.Changes.Add("Installation design: " + drawing.InstallationDesign + " -> " + target.InstallationDesign);
            if (drawing.ExtractPanelsFromRackBlocks != target.ExtractPanelsFromRackBlocks)
                summary.Changes.Add("Extract panels from rack blocks: " + OnOff(drawing.ExtractPanelsFromRackBlocks) + " -> " + OnOff(target.ExtractPanelsFromRackBlocks));
            if (drawing.UseL2Collectors != target.UseL2Collectors)
                summary.Changes.Add("L2 collectors: " + OnOff(drawing.UseL2Collectors) + " -> " + OnOff(target.UseL2Collectors));
            if (!string.IsNullOrEmpty(drawing.PanelLayerContains))
                summary.Changes.Add("Panel layer filter \"" + drawing.PanelLayerContains + "\" is cleared");
            if (drawing.PanelGroupColour != 0)
                summary.Changes.Add("Panel group colour is reset");
            return summary;
        }

        public static string FormatSolarEdgeWipeMessage(FlowWipeSummary summary)
        {
            var lines = summary?.Changes ?? new List<string>();
            return "Switching to SolarEdge PDF Import resets step progress and these drawing defaults:\n\n"
                + string.Join("\n", lines.Select(l => "  - " + l))
                + "\n\nExisting geometry (panels, strings, equipment) is not deleted.\n\nContinue?";
        }

        /// <summary>
        /// True when a user-initiated switch into SolarEdge would overwrite drawing defaults and
        /// the user declines. Other flows, restores and automatic alignments never ask; with no
        /// drawing to describe (null summary) or nothing to overwrite there is nothing to confirm.
        /// </summary>
        public static bool ShouldCancelSolarEdgeSwitch(
            FlowType flow,
            PaletteFlowChangeReason reason,
            Func<FlowWipeSummary> describe,
            Func<FlowWipeSummary, bool> confirm)
        {
            if (flow != FlowType.SolarEdge || !ShouldResetDrawingDefaults(reason))
                return false;
            var summary = describe?.Invoke();
            if (summary == null || !summary.HasChanges)
                return false;
            return confirm != null && !confirm(summary);
        }

        /// <summary>
        /// Only a switch the user asked for resets the drawing defaults; a restore of the saved
        /// state or an alignment to the open drawing keeps them.
        /// </summary>
        public static bool ShouldResetDrawingDefaults(PaletteFlowChangeReason reason)
        {
            return reason == PaletteFlowChangeReason.UserInitiated;
        }

        /// <summary>
        /// Writes the flow's preset values into the drawing defaults (and marks the drawing with the
        /// flow, so it reopens in it) and into the application settings, then saves the settings.
        /// Optimization is left off (-1), as every settings dialog leaves it.
        /// </summary>
        public static void Apply(FlowType flow, DrawingPropertiesJson drawing, IPaletteFlowSettings settings)
        {
            var preset = PresetFor(flow);
            if (drawing != null)
            {
                drawing.InstallationDesign = preset.InstallationDesign;
                drawing.ExtractPanelsFromRackBlocks = preset.ExtractPanelsFromRackBlocks;
                drawing.UseL2Collectors = preset.UseL2Collectors;
                drawing.FlowTypeMarker = flow.ToString();
            }
            if (settings != null)
            {
                settings.InstallationDesign = preset.InstallationDesign;
                settings.ExtractPanelsFromRackBlocks = preset.ExtractPanelsFromRackBlocks;
                settings.UseL2Collectors = preset.UseL2Collectors;
                settings.UseCombinerBox = preset.UseCombinerBox;
                settings.SolarEdgeContinuousNumbering = preset.SolarEdgeContinuousNumbering;
                settings.SolarEdgeMatchPdfColors = preset.SolarEdgeMatchPdfColors;
                settings.OptimizationFrequency = -1;
                settings.Save();
            }
        }

        private static string OnOff(bool value) => value ? "on" : "off";
    }

    /// <summary>The palette's flow settings, read from and saved to the plug-in's Settings.Default.</summary>
    public sealed class PaletteAppSettingsAdapter : IPaletteFlowSettings
    {
        private static ObteVio.Properties.Settings S => ObteVio.Properties.Settings.Default;

        public string InstallationDesign { get => S.InstallationDesign; set => S.InstallationDesign = value; }
        public bool ExtractPanelsFromRackBlocks { get => S.ExtractPanelsFromRackBlocks; set => S.ExtractPanelsFromRackBlocks = value; }
        public bool UseL2Collectors { get => S.UseL2Collectors; set => S.UseL2Collectors = value; }
        public bool UseCombinerBox { get => S.UseCombinerBox; set => S.UseCombinerBox = value; }
        public bool SolarEdgeContinuousNumbering { get => S.SolarEdgeContinuousNumbering; set => S.SolarEdgeContinuousNumbering = value; }
        public bool SolarEdgeMatchPdfColors { get => S.SolarEdgeMatchPdfColors; set => S.SolarEdgeMatchPdfColors = value; }
        public long OptimizationFrequency { get => S.OptimizationFrequency; set => S.OptimizationFrequency = value; }

        public void Save() => S.Save();
    }
}
