using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Pure FrameGroup collection operations shared by SELECT Frame Groups (V2) and
    /// LEAFPANELGROUPEDIT D (Delete). Kept free of AutoCAD types so the destructive
    /// registry logic is unit-testable without editor seams. Callers own any locked
    /// AutoCAD Transaction step (counting matched trackers, the delete prompt/yes-no,
    /// and clearing the now-dangling FRAME- handle prefixes) around these calls.
    /// </summary>
    public static class FrameGroupOps
    {
        /// <summary>Result of a rename validation/apply attempt.</summary>
        public enum RenameResult
        {
            Renamed,
            NotFound,
            NewNameAlreadyExists,
            InvalidNewName,
            NoOpSameName,
        }

        /// <summary>First FrameGroup whose Name matches (case-insensitive), or null.</summary>
        public static FrameGroup FindByName(IReadOnlyList<FrameGroup> groups, string name)
        {
            if (groups == null || string.IsNullOrWhiteSpace(name)) return null;
            foreach (var fg in groups)
            {
                if (fg != null && string.Equals(fg.Name, name, StringComparison.OrdinalIgnoreCase))
                    return fg;
            }
            return null;
        }

        /// <summary>
        /// Removes the first FrameGroup whose Name matches (case-insensitive) and
        /// returns it, so a caller can still report its FrameHandles after removal.
        /// Returns null if <paramref name="name"/> is blank or no group matches.
        /// </summary>
        public static FrameGroup DeleteByName(IList<FrameGroup> groups, string name)
        {
            if (groups == null) throw new ArgumentNullException(nameof(groups));
            if (string.IsNullOrWhiteSpace(name)) return null;
            for (int i = 0; i < groups.Count; i++)
            {
                var fg = groups[i];
                if (fg != null && string.Equals(fg.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first match is removed, so any later duplicate names stay.
                    groups.RemoveAt(i);
                    return fg;
                }
            }
            return null;
        }

        /// <summary>True when a FrameGroup with <paramref name="name"/> exists.</summary>
        public static bool ExistsByName(IReadOnlyList<FrameGroup> groups, string name)
        {
            return FindByName(groups, name) != null;
        }

        /// <summary>
        /// Validates and applies a rename in-memory: target must exist, newName must be
        /// non-blank and not collide with any OTHER group (exact case-insensitive compare).
        /// A same-name rename is a distinct no-op outcome (timestamp must not change).
        /// Mutates the targeted FrameGroup.Name and its LastModifiedTicks on success only.
        /// </summary>
        public static RenameResult RenameByName(IList<FrameGroup> groups, string oldName, string newName)
        {
            if (groups == null) throw new ArgumentNullException(nameof(groups));
            if (string.IsNullOrWhiteSpace(newName)) return RenameResult.InvalidNewName;
            if (string.IsNullOrWhiteSpace(oldName)) return RenameResult.NotFound;

            // The lookups run on a snapshot copy. The FrameGroup objects are shared, so renaming
            // target still changes the caller's list.
            var asList = new List<FrameGroup>(groups);
            // The untrimmed names are compared. Names that differ only by surrounding spaces are
            // not treated as the same name here.
            if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
            {
                // Same-name is a deliberate UI no-op in v1: distinct result so the caller
                // does not show success and does not bump LastModifiedTicks.
                return FindByName(asList, oldName) != null ? RenameResult.NoOpSameName : RenameResult.NotFound;
            }

            // The collision check runs before the target is found. An existing new name is
            // reported even when the old name does not exist. The check trims newName, as the
            // stored name is trimmed, and a match on the target's own name is not a collision.
            var clash = FindByName(asList, newName.Trim());
            if (clash != null && !string.Equals(clash.Name, oldName, StringComparison.OrdinalIgnoreCase))
                return RenameResult.NewNameAlreadyExists;

            var target = FindByName(asList, oldName);
            if (target == null) return RenameResult.NotFound;

            target.Name = newName.Trim();
            target.LastModifiedTicks = DateTime.UtcNow.Ticks;
            return RenameResult.Renamed;
        }
    }
}
