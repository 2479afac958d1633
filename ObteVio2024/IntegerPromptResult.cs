/*
 * Immutable outcome of an integer prompt; Value stays 0 when only a status is passed, so read
 * Status first.
 */
namespace ObteVio
{
    using Autodesk.AutoCAD.DatabaseServices;

    public class IntegerPromptResult
    {
        public PromptResultStatus Status { get; }
        public int Value { get; }

        public IntegerPromptResult(
            PromptResultStatus status,
            int value = 0)
        {
            Status = status;
            Value = value;
        }
    }
}
