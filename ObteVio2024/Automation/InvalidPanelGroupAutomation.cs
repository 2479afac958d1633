using System;
using System.Text.RegularExpressions;

namespace ObteVio.Automation
{
    /// <summary>
    /// Headless-run policy for the Isc branching pipeline's BLOCK_INVALID
    /// invalid-panel-group prompts.
    ///
    /// <para>
    /// A blocked group otherwise raises a modal <c>Prompt.Keywords</c>
    /// dialog that stalls an unattended automation run. Escape semantics are
    /// left to the caller's existing cancel path.
    /// </para>
    /// <para>
    /// The envelope here is dialog-specific: only the headed automation run
    /// sets <c>BRANCH_AUTOMATION=1</c>; every other environment - including
    /// an unset variable - keeps the interactive prompt.
    /// </para>
    /// </summary>
    public static class InvalidPanelGroupAutomation
    {
        /// <summary>Only the exact value "1" opts the process into the
        /// headless skip.</summary>
        public const string AutomationEnvVar = "BRANCH_AUTOMATION";

        /// <summary>True only when <c>BRANCH_AUTOMATION=1</c> is set (exact,
        /// ordinal-case comparison).</summary>
        public static bool IsEnabled()
        {
            return IsEnabled(Environment.GetEnvironmentVariable);
        }

        /// <summary>Test seam: inject the environment lookup.</summary>
        /// <param name="getEnvironmentVariable">Lookup providing the variable's
        /// value, or null when unset (matches
        /// <see cref="Environment.GetEnvironmentVariable(string)"/>); a null
        /// delegate or a null value both resolve to disabled.</param>
        public static bool IsEnabled(Func<string, string> getEnvironmentVariable)
        {
            if (getEnvironmentVariable == null)
            {
                return false;
            }
            // Ordinal comparison of the exact text "1": "true", " 1" or "01" all leave the
            // interactive prompt in place.
            return string.Equals(getEnvironmentVariable(AutomationEnvVar), "1",
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Compose the one-line skip note surfaced to the reviewer on the
        /// command line. Leads with a newline so it starts on a fresh line
        /// whatever text precedes it on the console; whitespace runs and
        /// bullets in the hint collapse to single spaces so nothing can forge
        /// a fake stage banner.
        /// </summary>
        public static string ComposeSkipNote(
            string groupName, int panelCount, int stringLen, string hint)
        {
            // Null hint is treated as empty; every whitespace run, newlines included, and every
            // bullet collapse to one space so the note stays on a single line.
            string cleanedHint = Regex.Replace(hint ?? "",
                @"[\s\u2022]+", " ");
            cleanedHint = cleanedHint.Trim();
            // Without a hint no extra space is added before the closing sentence.
            string hintPart = cleanedHint.Length == 0 ? "" : (cleanedHint + " ");
            return "\n[IxmeTor] Invalid Panel Group: \""
                + (groupName ?? "") + "\" has " + panelCount + " panels; "
                + "no combination of " + stringLen + "s and "
                + (stringLen - 1) + "s can string it. "
                + hintPart
                + "Continuing with the remaining groups (BRANCH_AUTOMATION=1, "
                + "no prompt).";
        }
    }
}
