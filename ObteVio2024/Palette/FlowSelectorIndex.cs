namespace ObteVio.Palette
{
    /// <summary>
    /// Maps a <see cref="FlowType"/> to the flow-selector combo's item index.
    /// <b>Must stay in lock-step with the combo's Items list.</b>
    /// </summary>
    internal static class FlowSelectorIndex
    {
        /// <summary>
        /// Display index of a flow. Order mirrors the combo Items list exactly:
        ///   0 Rooftop, 1 Ground Mount, 2 Ground Mount Physical, 3 SolarEdge,
        ///   4 PVCase Parity.
        /// </summary>
        public static int DisplayIndexOf(FlowType flow)
        {
            // Unknown flows map to 0, the Rooftop item, so a combo always gets a selectable index.
            switch (flow)
            {
                case FlowType.Rooftop:             return 0;
                case FlowType.GroundMount:         return 1;
                case FlowType.GroundMountPhysical: return 2;
                case FlowType.SolarEdge:           return 3;
                case FlowType.PvcaseParity:        return 4;
                default:                           return 0;   // Rooftop - safe fallback
            }
        }

        /// <summary>
        /// Combo item index for <paramref name="flow"/> given the combo's item count.
        /// Returns -1 if the index would be out of range.
        /// </summary>
        public static int Resolve(FlowType flow, int itemCount)
        {
            // An empty combo, or one shorter than the mapped index, yields -1 (no selection)
            // rather than an out-of-range index.
            if (itemCount <= 0) return -1;
            int idx = DisplayIndexOf(flow);
            return (idx < 0 || idx >= itemCount) ? -1 : idx;
        }
    }
}
