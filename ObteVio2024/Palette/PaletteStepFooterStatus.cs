namespace ObteVio.Palette
{
    /// <summary>
    /// The palette footer's status line: which state the current step is in and the text that says
    /// so. A visible modal window of the add-in blocks first; then a stale step, a completed step,
    /// a step that can advance (with or without warnings), and last a step that still needs action.
    /// </summary>
    internal static class PaletteStepFooterStatus
    {
        internal static StepFooterState ResolveState(bool canAdvance, StepStatus status, bool hasWarnings, string blockingModalTitle)
        {
            if (!string.IsNullOrEmpty(blockingModalTitle)) return StepFooterState.BlockedByModal;
            if (status == StepStatus.Stale) return StepFooterState.Stale;
            if (status == StepStatus.Complete) return StepFooterState.Complete;
            if (canAdvance) return hasWarnings ? StepFooterState.ReadyWithWarnings : StepFooterState.Ready;
            return StepFooterState.NeedsAction;
        }

        /// <summary>For example "Step 3 of 8 · Solve: Ready - click Next to continue".</summary>
        internal static string Format(int stepIndex, int stepCount, string stepName, bool canAdvance, StepStatus status,
            bool hasWarnings, string blockingModalTitle)
        {
            string head = $"Step {stepIndex + 1} of {stepCount} · {stepName}: ";
            switch (ResolveState(canAdvance, status, hasWarnings, blockingModalTitle))
            {
                case StepFooterState.BlockedByModal: return head + $"waiting for \"{blockingModalTitle}\" to close";
                case StepFooterState.Stale: return head + "the drawing changed since this step was completed - run it again";
                case StepFooterState.Complete: return head + "Complete";
                case StepFooterState.ReadyWithWarnings: return head + "Ready with warnings - review them, then click Next";
                case StepFooterState.Ready: return head + "Ready - click Next to continue";
                default: return head + "action needed";
            }
        }
    }
}
