/*
 * Static helpers over panel data and handle strings: whether a panel record lacks a position,
 * moving a snapshot entry to a new handle, and building or testing case-insensitive sets of group
 * handles. Null or empty handles are skipped rather than matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    public static class AutoFillRevertLogic
    {
        /// <summary>
        /// True only for a Code 1 record that has an Id and sits at exactly 0.0, 0.0; a null record
        /// gives false.
        /// </summary>
        public static bool NeedsStoredPosition(PanelJson? pj)
        {
            return pj != null && pj.Code == 1 && !string.IsNullOrEmpty(pj.Id) &&
                   pj.X == 0.0 && pj.Y == 0.0;
        }

        // Moves a snapshot entry keyed by an old handle to a new handle.
        public static void RemapSnapshot<T>(Dictionary<string, T> snapshot, string oldHandle, string newHandle)
        {
            if (snapshot == null || string.IsNullOrEmpty(newHandle) ||
                string.Equals(oldHandle, newHandle, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The lookup uses the dictionary's own comparer. If oldHandle is absent nothing
            // changes, and an existing entry under newHandle is overwritten.
            if (!snapshot.TryGetValue(oldHandle, out T? value))
            {
                return;
            }

            snapshot.Remove(oldHandle);
            snapshot[newHandle] = value;
        }

        /// <summary>
        /// A null input counts as empty; for example ["1A", ""] with ["1a", "2B"] gives {1A, 2B}.
        /// </summary>
        public static HashSet<string> GroupMembers(
            IEnumerable<string>? panelHandles, IEnumerable<string>? addedPanelHandles)
        {
            return new HashSet<string>(
                (panelHandles ?? Enumerable.Empty<string>())
                    .Concat(addedPanelHandles ?? Enumerable.Empty<string>())
                    .Where(h => !string.IsNullOrEmpty(h)),
                StringComparer.OrdinalIgnoreCase);
        }

        public static bool BelongsToGroup(HashSet<string>? members, IEnumerable<string>? panelHandles)
        {
            if (members == null || panelHandles == null)
            {
                return false;
            }

            // The input is listed once so that Count and All do not enumerate it twice; an empty
            // list never belongs to a group.
            var list = panelHandles.ToList();
            return list.Count > 0 && list.All(p => !string.IsNullOrEmpty(p) && members.Contains(p));
        }

        public static bool TouchesAny(HashSet<string>? panels, IEnumerable<string>? panelHandles)
        {
            if (panels == null || panelHandles == null)
            {
                return false;
            }

            return panelHandles.Any(p => !string.IsNullOrEmpty(p) && panels.Contains(p));
        }

        /// <summary>
        /// Keeps input order, dropping blank handles and later duplicates that differ only in case.
        /// </summary>
        public static IEnumerable<string> EntityHandles(params string[] handles)
        {
            return handles
                .Where(h => !string.IsNullOrWhiteSpace(h))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }
    }
}
