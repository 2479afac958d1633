/*
 * Decides whether a drawing with panel groups may go on to solving, based on its string length
 * state. Evaluate returns Ready when there are no panel groups or when electrical zones exist.
 * Otherwise it runs two checks in order. First,
 * PaletteZoneAdvanceGate.HasConfirmedGlobalStringSizing must accept the drawing's
 * panels-in-sequence value and its confirmation flag. Second, the current settings length must not
 * differ from that value. Each failure returns its own status and a message telling the user to
 * return to Step 1.
 */
namespace ObteVio.Palette.Steps
{
    public sealed class PanelGroupStringLengthGateResult
    {
        public PanelGroupStringLengthGateResult(PanelGroupStringLengthGateStatus status, string message)
        {
            Status = status;
            Message = message;
        }

        public PanelGroupStringLengthGateStatus Status { get; }
        public string Message { get; }
        public bool IsReady => Status == PanelGroupStringLengthGateStatus.Ready;
    }

    public static class PanelGroupStringLengthGate
    {
        public static PanelGroupStringLengthGateResult Evaluate(
            int panelGroupCount,
            bool hasElectricalZones,
            int drawingPanelsInSequence,
            bool globalStringSizingConfirmed,
            int currentSettingsStringLength)
        {
            // A group count of zero or less, or any electrical zone, skips both checks.
            if (panelGroupCount <= 0 || hasElectricalZones)
                return Ready();

            if (!PaletteZoneAdvanceGate.HasConfirmedGlobalStringSizing(
                    drawingPanelsInSequence,
                    globalStringSizingConfirmed))
            {
                return new PanelGroupStringLengthGateResult(
                    PanelGroupStringLengthGateStatus.MissingDrawingStringSizing,
                    "Panel groups exist, but this drawing does not have a confirmed global string length. Go back to Step 1 and confirm the current StringSizer result before solving.");
            }

            // A setting of zero or less counts as unset and never blocks. For example, with a
            // drawing value of 14, a setting of 16 gives StringLengthChangedAfterPanelGroups,
            // while a setting of 0 gives Ready.
            if (currentSettingsStringLength > 0 &&
                currentSettingsStringLength != drawingPanelsInSequence)
            {
                return new PanelGroupStringLengthGateResult(
                    PanelGroupStringLengthGateStatus.StringLengthChangedAfterPanelGroups,
                    $"String length changed from the drawing-confirmed value ({drawingPanelsInSequence}) to the current setting ({currentSettingsStringLength}) after panel groups were created. Go back to Step 1 to confirm the new length, then recreate/review panel groups before solving.");
            }

            return Ready();
        }

        private static PanelGroupStringLengthGateResult Ready() =>
            new PanelGroupStringLengthGateResult(
                PanelGroupStringLengthGateStatus.Ready,
                "Panel group string length state is ready.");
    }
}
