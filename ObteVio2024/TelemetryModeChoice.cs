using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// The three telemetry settings a user can choose: the full stream, errors and key events only,
    /// or nothing but the anonymous licensing ping.
    /// </summary>
    public static class TelemetryModeChoice
    {
        /// <summary>The list of mode names that may be chosen.</summary>
        public static IReadOnlyList<string> Modes { get; } = Array.AsReadOnly(new[] { "Full", "Errors", "Off" });

        /// <summary>
        /// What each mode sends, in the words a user reads before choosing.
        /// </summary>
        public static string Describe(string mode)
        {
            // Normalizing first means that unknown, blank or null modes describe as Full.
            switch (Normalize(mode))
            {
                case "Errors":
                    return "Errors: only command results, errors, signing in, start and stop events are sent, still with your email and drawing name.";
                case "Off":
                    return "Off: only an anonymous usage ping for licensing is sent, with no drawing, email or error details.";
                default:
                    return "Full: usage, errors and diagnostics are sent to Brightfield Systems.";
            }
        }

        /// <summary>The status sentence for a change of mode: unchanged, or applying from the next
        /// AutoCAD start, followed by the chosen mode's description.</summary>
        public static string StatusLine(string current, string next)
        {
            string chosen = Normalize(next);
            // Both sides are normalized, so " off " against "Off" reads as unchanged.
            return (chosen == Normalize(current) ? "Telemetry stays " + chosen + ". " : "Telemetry set to " + chosen + " from the next AutoCAD start. ")
                + Describe(chosen);
        }

        /// <summary>Anything that is not one of the names above reads as Full.</summary>
        public static string Normalize(string raw)
        {
            // Trim runs before the comparison, so padded or differently cased names still match;
            // null falls through to Full.
            string text = raw == null ? null : raw.Trim();
            foreach (string known in Modes)
                if (string.Equals(text, known, StringComparison.OrdinalIgnoreCase))
                    return known;
            return "Full";
        }
    }
}
