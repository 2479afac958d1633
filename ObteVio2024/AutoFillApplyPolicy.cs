namespace ObteVio
{
    /// <summary>
    /// UI-free core of the Auto-Fill apply decision.
    /// Determines whether the apply is aborted, skipped or carried out.
    /// </summary>
    public static class AutoFillApplyPolicy
    {
        public static AutoFillApplyDecision Decide(bool valid,
            System.Collections.Generic.IReadOnlyCollection<string> violations,
            System.Collections.Generic.IReadOnlyCollection<string> notes,
            int trades, int corrections)
        {
            // Violations always abort. An invalid plan proceeds only when notes accompany it.
            if (violations.Count > 0 || (!valid && notes.Count == 0))
                return AutoFillApplyDecision.Abort;
            // With no trades and no corrections there is nothing to apply, even for an invalid
            // plan with notes.
            if (trades + corrections == 0)
                return AutoFillApplyDecision.NothingToDo;
            // An invalid plan that reaches here has notes, so it is applied with groups left over.
            return valid ? AutoFillApplyDecision.Apply
                         : AutoFillApplyDecision.ApplyWithLeftGroups;
        }
    }
}
