/*
 * Immutable selection outcome that can be enumerated directly as object ids. The constructor
 * replaces a null id array with a shared empty array, so ObjectIds is never null and Count is 0
 * for cancelled results.
 */
namespace ObteVio
{
    using Autodesk.AutoCAD.DatabaseServices;
    using System.Collections;
    using System.Collections.Generic;

    public class SelectionResult : IEnumerable<ObjectId>
    {
        public PromptResultStatus Status { get; }
        public ObjectId[] ObjectIds { get; }
        public int Count => ObjectIds?.Length ?? 0;

        public SelectionResult(PromptResultStatus status, ObjectId[] objectIds = null)
        {
            Status = status;
            ObjectIds = objectIds ?? System.Array.Empty<ObjectId>();
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            // Enumerates through the array's generic interface; the non-generic GetEnumerator
            // delegates to this method.
            return ((IEnumerable<ObjectId>)ObjectIds).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
