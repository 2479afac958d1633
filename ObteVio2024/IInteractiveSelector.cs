using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    /// <summary>
    /// Interactive selection through the host's picker, with callbacks for
    /// entities added to and removed from the selection.
    /// </summary>
    public interface IInteractiveSelector
    {
        /// <summary>
        /// Route a selection prompt through the host's interactive picker while
        /// dispatching the added/removed callbacks.
        /// </summary>
        SelectionResult GetSelectionWithCallbacks(
            SelectionPromptOptions options,
            TypedValue[] filter,
            System.Action<ObjectId[]> onAdded,
            System.Action<ObjectId[]> onRemoved);
    }

    /// <summary>
    /// Null-object: the headless path has no interactive picker, so every
    /// selection is cancelled.
    /// </summary>
    public sealed class NullInteractiveSelector : IInteractiveSelector
    {
        /// <summary>
        /// A shared instance is enough because the selector holds no state.
        /// </summary>
        public static readonly NullInteractiveSelector Instance = new NullInteractiveSelector();
        public SelectionResult GetSelectionWithCallbacks(
            SelectionPromptOptions options,
            TypedValue[] filter,
            System.Action<ObjectId[]> onAdded,
            System.Action<ObjectId[]> onRemoved)
        {
            // The value is null, and neither onAdded nor onRemoved is ever invoked.
            return new SelectionResult(PromptResultStatus.Cancel, null);
        }
    }
}
