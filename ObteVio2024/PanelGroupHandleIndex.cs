using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Shared normalized tracker-handle containment index. Keep this separate from
    /// BranchDefinition.BuildHandleIndex (location/UID/handle chunks) so future or
    /// divergent field semantics cannot accidentally couple.
    /// </summary>
    public static class PanelGroupHandleIndex
    {
        public static HashSet<string> Create()
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public static bool Add(HashSet<string> index, string storedHandle)
        {
            if (index == null) throw new ArgumentNullException(nameof(index));
            if (string.IsNullOrWhiteSpace(storedHandle)) return false;

            // Handles are stored trimmed and upper-cased. Qualified handles also add their root,
            // so a lookup by the bare handle matches.
            string normalized = storedHandle.Trim().ToUpperInvariant();
            bool added = index.Add(normalized);
            if (normalized.IndexOf(':') >= 0)
            {
                string root = RootOf(normalized);
                if (!string.IsNullOrEmpty(root))
                    index.Add(root);
            }
            // The result reports only whether the full handle was new. Adding the root does not
            // affect it.
            return added;
        }

        public static bool AnyStoredHandleIn(
            IEnumerable<string> storedHandles, ISet<string> inputHandles)
        {
            if (storedHandles == null || inputHandles == null || inputHandles.Count == 0)
                return false;

            foreach (string stored in storedHandles)
            {
                if (string.IsNullOrWhiteSpace(stored)) continue;
                string trimmed = stored.Trim();
                // Input handles are compared as given. An input set built with Create matches
                // regardless of case, but the trimmed stored value is not upper-cased here.
                if (inputHandles.Contains(trimmed) || inputHandles.Contains(RootOf(trimmed)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The one root extractor for FRAME- and instance-qualified handle strings.
        /// </summary>
        public static string RootOf(string handle)
        {
            if (string.IsNullOrWhiteSpace(handle)) return null;
            int colon = handle.IndexOf(':');
            // A handle starting with a colon yields an empty string. Add skips that root.
            return (colon >= 0 ? handle.Substring(0, colon) : handle).Trim().ToUpperInvariant();
        }
    }

    /// <summary>
    /// Tracker handles under one PanelGroup.
    /// "All" is PanelHandlesList first, then AddedPanelHandlesList; absent arrays
    /// produce no handles. Handles from AddedPanelHandlesList that already appeared
    /// (case-insensitive) are skipped.
    /// </summary>
    public static class PanelGroupHandles
    {
        public static IEnumerable<string> AllPanelHandles(PanelGroupJson group)
        {
            if (group == null) yield break;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (group.PanelHandlesList != null)
                foreach (string h in group.PanelHandlesList)
                {
                    // Duplicates within PanelHandlesList are all yielded. Only added handles are
                    // filtered against earlier ones.
                    seen.Add(h);
                    yield return h;
                }
            if (group.AddedPanelHandlesList != null)
                foreach (string h in group.AddedPanelHandlesList)
                    if (seen.Add(h)) yield return h;
        }
    }
}
