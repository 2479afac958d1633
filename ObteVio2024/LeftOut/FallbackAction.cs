/*
 * Fallback choices: none, or one of two refresh variants.
 */
namespace ObteVio
{
    public enum FallbackAction
    {
        None,
        RefreshAfterMissedEnd,
        RefreshStartNotObserved,
    }
}
