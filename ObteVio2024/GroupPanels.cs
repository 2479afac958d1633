/*
 * Holds a named panel group with its matrix and a list of pending handle strings, all fixed once
 * constructed.
 */
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Immutable panel group with its matrix and pending entity handles.
    /// </summary>
    public sealed class GroupPanels
    {
        public GroupPanels(
            string name,
            MatrixJson matrix,
            IEnumerable<string> pendingHandles)
        {
            Name = name;
            Matrix = matrix;
            // Copies the handles into a new list, so later changes to the caller's sequence don't
            // show here; a null sequence gives an empty list.
            PendingHandles = pendingHandles?.ToList() ?? Enumerable.Empty<string>().ToList();
        }

        public string Name { get; }
        public MatrixJson Matrix { get; }
        public IReadOnlyList<string> PendingHandles { get; }
    }
}
