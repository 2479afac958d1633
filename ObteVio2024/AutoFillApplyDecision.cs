/*
 * Outcomes for applying an auto-fill result: apply, apply with left groups, nothing to do, or
 * abort.
 */
namespace ObteVio
{
    public enum AutoFillApplyDecision
    {
        Apply = 0,
        ApplyWithLeftGroups = 1,
        NothingToDo = 2,
        Abort = 3,
    }
}
