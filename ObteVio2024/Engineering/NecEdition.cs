/*
 * Converts a drawing's stored NEC edition string to and from positions in a picker list, and
 * decides whether sizing may go ahead, asking for an edition only when a user interface is
 * available. A stored string counts as set only when NecEditionProfile.TryParse accepts it and
 * ToStorage returns a non-null form for the parsed edition; anything else, including null, is
 * treated as not set.
 */
using System.Collections.Generic;

namespace ObteVio.Engineering
{
    public static class NecEditionChoice
    {
        /// <summary>
        /// Position 0 is always "Not set", so position i + 1 holds the label of Selectable[i];
        /// IndexOf and StorageAt depend on this offset of one.
        /// </summary>
        private static IReadOnlyList<string> CreateItems()
        {
            var items = new List<string> { "Not set" };
            foreach (var edition in NecEditionProfile.Selectable)
                items.Add(NecEditionProfile.DisplayLabel(edition));
            return items.AsReadOnly();
        }

        public static IReadOnlyList<string> Items { get; } = CreateItems();

        /// <summary>
        /// Returns 0, the "Not set" entry, for any value that is not set or whose edition is absent
        /// from Selectable.
        /// </summary>
        public static int IndexOf(string stored)
        {
            NecEdition parsed;
            if (!NecEditionProfile.TryParse(stored, out parsed) || NecEditionProfile.ToStorage(parsed) == null)
                return 0;
            for (var i = 0; i < NecEditionProfile.Selectable.Count; i++)
                if (NecEditionProfile.Selectable[i] == parsed)
                    return i + 1;
            return 0;
        }

        /// <summary>
        /// Inverse of IndexOf: 0 gives null, meaning no edition stored, and valid indexes run from
        /// 0 to Selectable.Count inclusive.
        /// </summary>
        public static string StorageAt(int index)
        {
            if (index < 0 || index > NecEditionProfile.Selectable.Count)
                throw new System.ArgumentOutOfRangeException(nameof(index));
            return index == 0 ? null : NecEditionProfile.ToStorage(NecEditionProfile.Selectable[index - 1]);
        }

        /// <summary>
        /// Blank counts as recognized because it means not set; any other string must equal a
        /// storage form exactly, compared ordinally and case-sensitively.
        /// </summary>
        public static bool IsRecognized(string stored)
        {
            if (string.IsNullOrWhiteSpace(stored))
                return true;
            foreach (var edition in NecEditionProfile.Selectable)
                if (stored == NecEditionProfile.ToStorage(edition))
                    return true;
            return false;
        }
    }

    public static class NecEditionGateDecision
    {
        public const string RefuseHeadlessMessage = "NEC edition not set for this drawing. Set it with -BranchOptions NecEdition.";
        public const string CancelMessage = "No NEC edition chosen; nothing was sized.";
        public const string SaveFailedMessage = "Could not save the NEC edition in this drawing; nothing was sized.";

        /// <summary>
        /// Proceed when an edition is set; otherwise Ask when a UI can be shown, or Refuse without
        /// one, the case RefuseHeadlessMessage describes.
        /// </summary>
        public static NecEditionGateAction Decide(string storedEdition, bool canShowUi)
        {
            NecEdition parsed;
            if (NecEditionProfile.TryParse(storedEdition, out parsed) && NecEditionProfile.ToStorage(parsed) != null)
                return NecEditionGateAction.Proceed;
            return canShowUi ? NecEditionGateAction.Ask : NecEditionGateAction.Refuse;
        }

        /// <summary>
        /// Falls back to Nec2017 whenever the last-used value is not set.
        /// </summary>
        public static NecEdition Preselect(string lastUsed)
        {
            NecEdition parsed;
            if (NecEditionProfile.TryParse(lastUsed, out parsed) && NecEditionProfile.ToStorage(parsed) != null)
                return parsed;
            return NecEdition.Nec2017;
        }

        public static string ChosenMessage(NecEdition e) => "NEC edition for this drawing: " + NecEditionProfile.DisplayLabel(e) + ".";
    }
}
