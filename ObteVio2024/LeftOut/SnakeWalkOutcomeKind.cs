/*
 * Result kinds of a snake walk: success, empty response, no strings, or failure.
 */
namespace ObteVio
{
    public enum SnakeWalkOutcomeKind
    {
        Success,
        EmptyResponse,
        NoStrings,
        Failed,
    }
}
