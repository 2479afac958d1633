/*
 * Immutable outcome of a keyword prompt; StringResult stays null when only a status is given, as
 * with NullUserPrompt's cancelled result.
 */
namespace ObteVio
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;

    public class KeywordPromptResult
    {
        public PromptResultStatus Status { get; }
        public string StringResult { get; }

        public KeywordPromptResult(
            PromptResultStatus status,
            string stringResult = null)
        {
            Status = status;
            StringResult = stringResult;
        }
    }
}
