/*
 * Maps each workflow to the fixed display name and one-sentence help text the palette shows for
 * it, through two plain switches with no shared state.
 */
namespace ObteVio.Palette
{
    /// <summary>
    /// Names and one-line descriptions of the palette's workflows, shown in the flow selector, its
    /// help label and tooltip, the palette title and the LEAFFLOW messages.
    /// </summary>
    public static class PaletteFlowDescriptions
    {
        /// <summary>
        /// There is no Rooftop case: it and any flow value without its own case fall to the default
        /// and read "Rooftop".
        /// </summary>
        public static string DisplayName(FlowType flow)
        {
            switch (flow)
            {
                case FlowType.GroundMount: return "Ground Mount";
                case FlowType.GroundMountPhysical: return "Ground Mount - Physical";
                case FlowType.SolarEdge: return "SolarEdge PDF Import";
                case FlowType.PvcaseParity: return "PVcase Parity";
                default: return "Rooftop";
            }
        }

        /// <summary>
        /// Uses the same fallback as DisplayName, so an unlisted flow gets the rooftop description;
        /// a new flow needs a case in both methods to get its own name and text.
        /// </summary>
        public static string HelpText(FlowType flow)
        {
            switch (flow)
            {
                case FlowType.GroundMount:
                    return "Ground-mount electrical design: panel groups from rack blocks, strings, inverters, combiner boxes, homeruns and export.";
                case FlowType.GroundMountPhysical:
                    return "Ground-mount physical layout: site, tracker layout, grading, 3D review, shading and export.";
                case FlowType.SolarEdge:
                    return "Import a SolarEdge stringing report PDF onto the panel groups, review the counts, then export.";
                // PVcase Parity has its own description here, though PaletteFlowDefaults gives it
                // the Ground Mount preset values.
                case FlowType.PvcaseParity:
                    return "Site from map, frames, roads, fence, shading objects, piling, shading and slope analysis, strings, devices and cabling, export and project summary.";
                default:
                    return "Rooftop electrical design: zones, panel groups, strings, inverters, combiners, homeruns, export and project summary.";
            }
        }
    }
}
