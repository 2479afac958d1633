/*
 * Describes the result of one command run and reports it. An outcome starts as a failure through
 * Start and is moved to its final state by Succeed, Fail or MarkPartial. Each of these returns the
 * same instance so calls can chain, while AddCount and AddWarning add details. The outcome renders
 * itself either as telemetry properties or as sectioned text, and CommandOutcomeReporter shows it
 * and sends a telemetry event, discarding any exception from either step.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// The properties have public setters and can be set to null, so the methods call
    /// EnsureCollections before using Counts or Warnings.
    /// </summary>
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
        /// Defaults to Failed with the title "&lt;name&gt; did not complete.", so an outcome that
        /// is never finalized reports a failure. Count names ignore case, so "Strings" and
        /// "strings" are one entry.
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
                SuggestedNextCommand = "",
            };
        }

        /// <summary>
        /// Success, Failure and Partial build the default instance and finalize it in one call.
        /// </summary>
        public static CommandOutcome Success(string commandName, string title, string detail = null, Dictionary<string, int> counts = null)
        {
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
        /// Replaces the title and detail, merges counts into the existing ones, and leaves
        /// SuggestedNextCommand unchanged.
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
            // A null argument keeps any suggestion already set instead of clearing it.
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
        /// Blank names are ignored. An existing name is overwritten, not added to.
        /// </summary>
        public CommandOutcome AddCount(string name, int value)
        {
            EnsureCollections();
            if (!string.IsNullOrWhiteSpace(name))
                Counts[name] = value;
            return this;
        }

        public CommandOutcome AddWarning(string warning)
        {
            EnsureCollections();
            // Warnings are trimmed before they are stored, and duplicates are kept.
            if (!string.IsNullOrWhiteSpace(warning))
                Warnings.Add(warning.Trim());
            return this;
        }

        public void EnsureCollections()
        {
            if (Counts == null)
                Counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (Warnings == null)
                Warnings = new List<string>();
        }

        /// <summary>
        /// Each count becomes a property prefixed with "count_"; for example, Counts {Strings: 4}
        /// adds count_Strings = "4" beside the four fixed keys.
        /// </summary>
        public Dictionary<string, string> ToTelemetryProperties()
        {
            EnsureCollections();
            var props = new Dictionary<string, string>
            {
                { "command_status", Status.ToString() },
                { "command_title", Title ?? "" },
                { "suggested_next_command", SuggestedNextCommand ?? "" },
                { "warning_count", Warnings.Count.ToString() },
            };

            foreach (KeyValuePair<string, int> pair in Counts)
                props["count_" + pair.Key] = pair.Value.ToString();

            return props;
        }

        /// <summary>
        /// Builds up to four sections in this order: detail, counts, warnings and suggested next
        /// command. A blank line separates each section from the one before it, and empty sections
        /// are left out. TrimEnd removes the final line break, so an outcome with nothing set
        /// yields an empty string.
        /// </summary>
        public string ToDetailText()
        {
            EnsureCollections();
            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(Detail))
                sb.AppendLine(Detail.Trim());

            if (Counts.Count > 0)
            {
                if (sb.Length > 0)
                    sb.AppendLine();
                sb.AppendLine("Counts");
                foreach (KeyValuePair<string, int> pair in Counts)
                    sb.AppendLine("  " + pair.Key + ": " + pair.Value);
            }

            if (Warnings.Count > 0)
            {
                if (sb.Length > 0)
                    sb.AppendLine();
                sb.AppendLine("Warnings");
                foreach (string warning in Warnings)
                    sb.AppendLine("  " + warning);
            }

            if (!string.IsNullOrWhiteSpace(SuggestedNextCommand))
            {
                if (sb.Length > 0)
                    sb.AppendLine();
                sb.AppendLine("Suggested next command: " + SuggestedNextCommand.Trim());
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Incoming values replace existing ones with the same key; a null argument adds nothing.
        /// </summary>
        private void MergeCounts(Dictionary<string, int> counts)
        {
            EnsureCollections();
            if (counts == null)
                return;
            foreach (KeyValuePair<string, int> pair in counts)
                Counts[pair.Key] = pair.Value;
        }
    }

    internal static class CommandOutcomeReporter
    {
        /// <summary>
        /// The toast call has its own try block, so a display failure still lets the event be
        /// tracked.
        /// </summary>
        public static void ShowAndTrack(CommandOutcome outcome)
        {
            if (outcome == null)
                return;

            try { LeafToast.Show(outcome); } catch { }
            Track(outcome);
        }

        public static void Track(CommandOutcome outcome)
        {
            if (outcome == null)
                return;

            try
            {
                outcome.EnsureCollections();
                // A null CommandName falls back to "CommandOutcome" as the event name. Any
                // exception here is discarded so that reporting never interrupts the command.
                Test1.Telemetry.Telemetry.TrackEvent(outcome.CommandName ?? "CommandOutcome", outcome.ToTelemetryProperties());
            }
            catch { }
        }
    }
}
