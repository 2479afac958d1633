/*
 * Result codes for three palette gate checks, each with Ready first; being zero, Ready is also the
 * default value of each enum.
 */
namespace ObteVio.Palette.Steps
{
    public enum PaletteZoneAdvanceGateStatus
    {
        /// <summary>
        /// Each of the remaining values names one missing, empty or duplicate piece of global,
        /// electrical-zone or elevation-zone data.
        /// </summary>
        Ready,
        MissingGlobalStringSizing,
        EmptyElectricalZoneName,
        DuplicateElectricalZoneName,
        EmptyElectricalZonePanels,
        MissingElectricalZonePanelHandles,
        MissingElectricalZoneSizing,
        EmptyElevationZoneName,
        DuplicateElevationZoneName,
        EmptyElevationZonePanels,
        MissingElevationZonePanelHandles
    }

    public enum PanelGroupStringLengthGateStatus
    {
        Ready,
        MissingDrawingStringSizing,
        StringLengthChangedAfterPanelGroups
    }

    public enum SolarEdgeImportGateStatus
    {
        Ready,
        MissingImportedStrings,
        MissingImportConfirmation,
        ImportedStringCountChanged,
        DuplicateImportedStrings
    }
}
