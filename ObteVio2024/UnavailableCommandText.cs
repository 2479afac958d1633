using System;

namespace ObteVio
{
    // Single source of the message shown for commands that are not available in
    // this version. The command name is echoed uppercased.
    public static class UnavailableCommandText
    {
        // - `command` is required (argument validation, ArgumentException).
        // - `hint` is the command-specific tail; a period is appended only when
        //   the hint does not already end with one.
        public static string Line(string command, string hint = null)
        {
            // Whitespace-only names are rejected too, because they would print as an empty
            // command.
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new ArgumentException("A command is required.", "command");
            }

            string line = command.Trim().ToUpperInvariant() + " is not available in this version of Branch.";
            if (string.IsNullOrWhiteSpace(hint))
            {
                return line;
            }

            string tail = hint.Trim();
            // Ordinal comparison checks for a literal period. Example: hint "Use X" gives "... Use
            // X.", and "Use X." is not given a second period.
            return line + " " + tail + (tail.EndsWith(".", StringComparison.Ordinal) ? "" : ".");
        }
    }
}
