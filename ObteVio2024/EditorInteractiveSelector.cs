using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace ObteVio
{
    /// <summary>
    /// IInteractiveSelector over an AutoCAD editor: the selection runs through the editor's
    /// prompt, and the objects it ends with are reported once through onAdded.
    /// </summary>
    public sealed class EditorInteractiveSelector : IInteractiveSelector
    {
        private readonly EditorUserPrompt mPrompt;

        public EditorInteractiveSelector(Editor editor)
        {
            mPrompt = new EditorUserPrompt(editor);
        }

        public SelectionResult GetSelectionWithCallbacks(
            SelectionPromptOptions options,
            TypedValue[] filter,
            Action<ObjectId[]> onAdded,
            Action<ObjectId[]> onRemoved)
        {
            SelectionResult result = mPrompt.GetSelection(options, filter);
            if (result.Status == PromptResultStatus.OK && result.Count > 0)
                onAdded?.Invoke(result.ObjectIds);
            return result;
        }
    }
}
