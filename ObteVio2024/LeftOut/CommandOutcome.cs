/*
 * Records the result of one command as a mutable, chainable object and reports it. An outcome
 * starts as a failure, and Succeed, Fail or MarkPartial move it to its final status; the static
 * shortcuts chain Start to one of these. Along the way it gathers named counts and warnings. The
 * same data is flattened two ways: into string properties for telemetry and into plain multi-line
 * text. CommandOutcomeReporter shows a finished outcome through LeafToast and then tracks it,
 * swallowing errors from both steps.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ObteVio
{
    public class CommandOutcome
    {
        public string CommandName { get; set; }
        public CommandStatus Status { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public Dictionary<string, int> Counts { get; set; }
        public List<string> Warnings { get; set; }
        public string SuggestedNextCommand { get; set; }

        /// <summary>
        /// Defaults to Failed with a title of the command name plus "did not complete.", so an
        /// outcome never moved to another status reports failure. Counts use a case-insensitive
        /// comparer, so "Strings" and "strings" are one entry.
        /// </summary>
        public static CommandOutcome Start(string commandName)
        {
            return new CommandOutcome
            {
                CommandName = commandName,
                Status = CommandStatus.Failed,
                Title = commandName + " did not complete.",
                Detail = "",
                Counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                Warnings = new List<string>(),
                SuggestedNextCommand = ""
            };
        }

        public static CommandOutcome Success(string commandName, string title, string detail = null, Dictionary<string, int> counts = null)
        {
            // Each shortcut builds a fresh outcome with Start and then applies the matching status
            // change.
            return Start(commandName).Succeed(title, detail, counts);
        }

        public static CommandOutcome Failure(string commandName, string title, string detail = null, string suggestedNextCommand = null, Dictionary<string, int> counts = null)
        {
            return Start(commandName).Fail(title, detail, suggestedNextCommand, counts);
        }

        public static CommandOutcome Partial(string commandName, string title, string detail = null, Dictionary<string, int> counts = null)
        {
            return Start(commandName).MarkPartial(title, detail, counts);
        }

        /// <summary>
        /// Each status setter replaces Title and Detail (a null detail becomes empty) and merges
        /// counts over existing ones. Succeed and MarkPartial leave SuggestedNextCommand as it was.
        /// </summary>
        public CommandOutcome Succeed(string title, string detail = null, Dictionary<string, int> counts = null)
        {
            Status = CommandStatus.Succeeded;
            Title = title;
            Detail = detail ?? "";
            MergeCounts(counts);
            EnsureCollections();
            return this;
        }

        public CommandOutcome Fail(string title, string detail = null, string suggestedNextCommand = null, Dictionary<string, int> counts = null)
        {
            Status = CommandStatus.Failed;
            Title = title;
            Detail = detail ?? "";
            // A null argument keeps any suggestion set earlier, and the value becomes empty only
            // when both are null.
            SuggestedNextCommand = suggestedNextCommand ?? SuggestedNextCommand ?? "";
            MergeCounts(counts);
            EnsureCollections();
            return this;
        }

        public CommandOutcome MarkPartial(string title, string detail = null, Dictionary<string, int> counts = null)
        {
            Status = CommandStatus.Partial;
            Title = title;
            Detail = detail ?? "";
            MergeCounts(counts);
            EnsureCollections();
            return this;
        }

        /// <summary>
        /// Replaces rather than adds: AddCount("x", 2) followed by AddCount("x", 3) leaves x = 3.
        /// Blank names are ignored.
        /// </summary>
        public CommandOutcome AddCount(string name, int value)
        {
            EnsureCollections();
            if (!string.IsNullOrWhiteSpace(name))
            {
                Counts[name] = value;
            }

            return this;
        }

        /// <summary>
        /// Warnings are trimmed, blank ones are dropped, and duplicates are kept.
        /// </summary>
        public CommandOutcome AddWarning(string warning)
        {
            EnsureCollections();
            if (!string.IsNullOrWhiteSpace(warning))
            {
                Warnings.Add(warning.Trim());
            }

            return this;
        }

        /// <summary>
        /// Public because Counts and Warnings have public setters and may be null. A dictionary
        /// created here is case-insensitive, but one assigned by a caller keeps its own comparer.
        /// </summary>
        public void EnsureCollections()
        {
            if (Counts == null)
            {
                Counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            }

            if (Warnings == null)
            {
                Warnings = new List<string>();
            }
        }

        /// <summary>
        /// Produces four fixed keys plus one key per count, prefixed "count_". For example, Counts
        /// {strings: 4} adds count_strings = "4".
        /// </summary>
        public Dictionary<string, string> ToTelemetryProperties()
        {
            EnsureCollections();

            var properties = new Dictionary<string, string>
            {
                { "command_status", Status.ToString() },
                { "command_title", Title ?? "" },
                { "suggested_next_command", SuggestedNextCommand ?? "" },
                { "warning_count", Warnings.Count.ToString() }
            };

            foreach (var count in Counts)
            {
                properties["count_" + count.Key] = count.Value.ToString();
            }

            return properties;
        }

        /// <summary>
        /// Builds up to four sections: Detail, Counts, Warnings and the suggested command. Each
        /// section is preceded by a blank line only when text came before it. For example, Detail
        /// "Done" with count a = 1 gives "Done", a blank line, "Counts", then "  a: 1". The final
        /// TrimEnd drops the trailing newline.
        /// </summary>
        public string ToDetailText()
        {
            EnsureCollections();

            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(Detail))
            {
                sb.AppendLine(Detail.Trim());
            }

            if (Counts.Count > 0)
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.AppendLine("Counts");
                foreach (var count in Counts)
                {
                    sb.AppendLine("  " + count.Key + ": " + count.Value);
                }
            }

            if (Warnings.Count > 0)
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.AppendLine("Warnings");
                foreach (var warning in Warnings)
                {
                    sb.AppendLine("  " + warning);
                }
            }

            if (!string.IsNullOrWhiteSpace(SuggestedNextCommand))
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.AppendLine("Suggested next command: " + SuggestedNextCommand.Trim());
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Later values win for equal keys, compared case-insensitively when Counts has the
        /// comparer set by Start or EnsureCollections.
        /// </summary>
        private void MergeCounts(Dictionary<string, int> counts)
        {
            EnsureCollections();
            if (counts == null)
            {
                return;
            }

            foreach (var count in counts)
            {
                Counts[count.Key] = count.Value;
            }
        }
    }

    internal static class CommandOutcomeReporter
    {
        /// <summary>
        /// Does nothing for null, and a failure while showing does not stop tracking.
        /// </summary>
        public static void ShowAndTrack(CommandOutcome outcome)
        {
            if (outcome == null)
            {
                return;
            }

            try
            {
                LeafToast.Show(outcome);
            }
            catch
            {
                // UI notification is best-effort only.
            }

            Track(outcome);
        }

        public static void Track(CommandOutcome outcome)
        {
            if (outcome == null)
            {
                return;
            }

            try
            {
                outcome.EnsureCollections();
                // A null CommandName falls back to the event name "CommandOutcome".
                Test1.Telemetry.Telemetry.TrackEvent(outcome.CommandName ?? "CommandOutcome", outcome.ToTelemetryProperties());
            }
            catch
            {
                // Telemetry must never interfere with command flow.
            }
        }
    }
}
