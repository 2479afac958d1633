/*
 * Decides whether typed module text counts as a real choice, and which list entry a default module
 * name should select.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    public static class StringSizerModuleChoice
    {
        public const string Placeholder = "Start typing to search...";

        public static bool IsChosen(string text)
        {
            // Blank text, or text equal to the placeholder after trimming, is not a choice.
            return !string.IsNullOrWhiteSpace(text) &&
                   !string.Equals(text.Trim(), Placeholder, StringComparison.Ordinal);
        }

        public static string ProjectDefaultTarget(
            string candidate,
            IEnumerable<string> listItems,
            bool inDatabase)
        {
            // Tries an exact ordinal list match first, then SizerModuleKey.Resolve. If both fail,
            // returns the candidate only when inDatabase is true, otherwise null.
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return null;
            }

            List<string> items = (listItems ?? Enumerable.Empty<string>()).ToList();
            if (items.Contains(candidate, StringComparer.Ordinal))
            {
                return candidate;
            }

            string keyed = SizerModuleKey.Resolve(candidate, items);
            if (keyed != null)
            {
                return keyed;
            }

            return inDatabase ? candidate : null;
        }
    }
}
