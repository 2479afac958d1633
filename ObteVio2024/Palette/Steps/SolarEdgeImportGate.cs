/*
 * Decides whether a drawing's imported SolarEdge strings are ready for later steps, and builds the
 * user-facing text for import outcomes. Evaluate checks in a fixed order (no strings, duplicates,
 * missing confirmation, changed count) and returns a result whose Message is chosen by that
 * status. ApplyImportSuccess writes the confirmation flag and string count into a
 * DrawingPropertiesJson object, and the matching Evaluate overload later reads those two values
 * back. A static flag shared by all callers records a stopped import until TakeImportStopped reads
 * and clears it.
 */
using System.Collections.Generic;
using System.Linq;

namespace ObteVio.Palette.Steps
{
    /// <summary>
    /// Immutable snapshot of one gate evaluation; the counts are kept so Message can quote them.
    /// </summary>
    public sealed class SolarEdgeImportGateResult
    {
        public SolarEdgeImportGateResult(
            SolarEdgeImportGateStatus status,
            int currentStringCount,
            int expectedStringCount,
            int duplicateStringCount = 0)
        {
            Status = status;
            CurrentStringCount = currentStringCount;
            ExpectedStringCount = expectedStringCount;
            DuplicateStringCount = duplicateStringCount;
        }

        public SolarEdgeImportGateStatus Status { get; }
        public int CurrentStringCount { get; }
        public int ExpectedStringCount { get; }
        public int DuplicateStringCount { get; }
        public bool IsReady => Status == SolarEdgeImportGateStatus.Ready;

        public string Message
        {
            get
            {
                // The default branch covers MissingImportedStrings and any status without its own
                // case.
                switch (Status)
                {
                    case SolarEdgeImportGateStatus.Ready:
                        return $"Ready with {CurrentStringCount} imported SolarEdge string(s).";
                    case SolarEdgeImportGateStatus.MissingImportConfirmation:
                        return $"Found {CurrentStringCount} string(s), but this drawing has not been confirmed by the SolarEdge PDF import step. Run Import SolarEdge PDF to continue.";
                    case SolarEdgeImportGateStatus.ImportedStringCountChanged:
                        return $"SolarEdge string count changed since import. Expected {ExpectedStringCount}, found {CurrentStringCount}. Re-import the PDF before continuing.";
                    case SolarEdgeImportGateStatus.DuplicateImportedStrings:
                        return $"Found {DuplicateStringCount} duplicate imported SolarEdge string object(s). Clear existing strings and re-import the PDF before continuing.";
                    default:
                        return "No imported SolarEdge strings found. Import the SolarEdge PDF before continuing.";
                }
            }
        }
    }

    public static class SolarEdgeImportGate
    {
        // Set when a SolarEdge import stops mid-drawing. The command line already
        // explains why; this lets the Palette show a matching status line afterwards.
        private static bool _importStopped;

        // Refuse-kind results of the pre-import shape checks. Null means the drawing
        // passed that check.
        public static string GetUnreadableGroupsRefusal(IReadOnlyList<string> unreadableGroupHandles)
        {
            if (unreadableGroupHandles == null || unreadableGroupHandles.Count == 0) return null;
            // At most ten handles are listed; with 13 handles the text shows the first ten
            // followed by ", and 3 more".
            string sample = string.Join(", ", unreadableGroupHandles.Take(10));
            if (unreadableGroupHandles.Count > 10) sample += $", and {unreadableGroupHandles.Count - 10} more";
            return $"SolarEdge import stopped: could not read {unreadableGroupHandles.Count} selected panel group(s) ({sample}). Nothing was imported.";
        }

        /// <summary>
        /// Uses the same ten-handle sampling as the unreadable-groups refusal.
        /// </summary>
        public static string GetStrayBlocksRefusal(IReadOnlyList<string> strayBlockHandles)
        {
            if (strayBlockHandles == null || strayBlockHandles.Count == 0) return null;
            string sample = string.Join(", ", strayBlockHandles.Take(10));
            if (strayBlockHandles.Count > 10) sample += $", and {strayBlockHandles.Count - 10} more";
            return $"SolarEdge import stopped: {strayBlockHandles.Count} block(s) on the panel group layer are not panel groups ({sample}). Move them to another layer, then import again. Nothing was imported.";
        }

        /// <summary>
        /// Passes an expected count of 0, so the count-changed check is skipped and duplicates are
        /// treated as none.
        /// </summary>
        public static bool IsReady(bool importConfirmed, int stringCount)
        {
            return Evaluate(importConfirmed, stringCount, 0).IsReady;
        }

        public static bool IsReady(DrawingPropertiesJson defaults, int stringCount)
        {
            return Evaluate(defaults, stringCount).IsReady;
        }

        public static SolarEdgeImportGateResult Evaluate(bool importConfirmed, int currentStringCount, int expectedStringCount = 0, int duplicateStringCount = 0)
        {
            // Order decides the status when several problems exist: Evaluate(false, 0, 5, 3)
            // reports missing strings, and Evaluate(false, 12, 10, 2) reports duplicates rather
            // than the missing confirmation.
            if (currentStringCount <= 0)
                return new SolarEdgeImportGateResult(SolarEdgeImportGateStatus.MissingImportedStrings, currentStringCount, expectedStringCount);
            if (duplicateStringCount > 0)
                return new SolarEdgeImportGateResult(SolarEdgeImportGateStatus.DuplicateImportedStrings, currentStringCount, expectedStringCount, duplicateStringCount);
            if (!importConfirmed)
                return new SolarEdgeImportGateResult(SolarEdgeImportGateStatus.MissingImportConfirmation, currentStringCount, expectedStringCount);
            // An expected count of 0 means no count was recorded, so the comparison is skipped;
            // Evaluate(true, 12, 10) gives ImportedStringCountChanged, while Evaluate(true, 12, 0)
            // is Ready.
            if (expectedStringCount > 0 && expectedStringCount != currentStringCount)
                return new SolarEdgeImportGateResult(SolarEdgeImportGateStatus.ImportedStringCountChanged, currentStringCount, expectedStringCount);
            return new SolarEdgeImportGateResult(SolarEdgeImportGateStatus.Ready, currentStringCount, expectedStringCount);
        }

        public static SolarEdgeImportGateResult Evaluate(DrawingPropertiesJson defaults, int currentStringCount, int duplicateStringCount = 0)
        {
            // Null properties are treated as an unconfirmed import with no recorded count;
            // duplicates are still passed through.
            if (defaults == null) return Evaluate(false, currentStringCount, 0, duplicateStringCount);
            return Evaluate(
                defaults.SolarEdgePdfImportConfirmed,
                currentStringCount,
                defaults.SolarEdgeImportedStringCount,
                duplicateStringCount);
        }

        /// <summary>
        /// Only a strict increase counts as a completed import; 0 before and 0 after does not.
        /// </summary>
        public static bool ShouldConfirmCompletedImport(int stringCountBeforeImport, int stringCountAfterImport)
        {
            return stringCountAfterImport > stringCountBeforeImport;
        }

        /// <summary>
        /// Confirms a completed import: true on the first confirmation and when the
        /// recorded count changed.
        /// </summary>
        public static bool ApplyImportSuccess(DrawingPropertiesJson defaults, int stringCount)
        {
            if (defaults == null) return false;
            // A negative count is stored as 0.
            if (stringCount < 0) stringCount = 0;

            // Already confirmed with 10 and called with 10 returns false; called with 12 returns
            // true. Both flag and count are written in either case, but only to the object passed
            // in.
            bool firstTimeOrChanged = !defaults.SolarEdgePdfImportConfirmed
                || defaults.SolarEdgeImportedStringCount != stringCount;

            defaults.SolarEdgePdfImportConfirmed = true;
            defaults.SolarEdgeImportedStringCount = stringCount;
            return firstTimeOrChanged;
        }

        /// <summary>
        /// An import may start only when the drawing has no string objects.
        /// </summary>
        public static bool CanStartImport(int existingStringCount)
        {
            return existingStringCount <= 0;
        }

        public static string GetImportStartMessage(int existingStringCount)
        {
            if (!CanStartImport(existingStringCount))
                return $"Found {existingStringCount} existing string object(s). Clear existing strings before importing or re-importing a SolarEdge PDF.";

            return "Ready to import a SolarEdge PDF.";
        }

        public static string GetPlacementFailureMessage(string groupName, string failure, int groupsAlreadyDrawn)
        {
            // The wording depends on whether any panel group was drawn before the failure, since
            // only then is there something to undo.
            if (groupsAlreadyDrawn == 0)
                return $"SolarEdge import stopped: could not draw strings for panel group '{groupName}': {failure}. No strings were drawn; the panel groups may have been regrouped.";

            return $"SolarEdge import stopped: could not draw strings for panel group '{groupName}': {failure}. {groupsAlreadyDrawn} panel group(s) were already drawn; use Undo to remove them.";
        }

        public static void NoteImportStopped()
        {
            _importStopped = true;
        }

        public static void ClearImportStopped()
        {
            _importStopped = false;
        }

        /// <summary>
        /// Read-and-reset: a stop is reported once, and later calls return false until
        /// NoteImportStopped runs again.
        /// </summary>
        public static bool TakeImportStopped()
        {
            bool wasStopped = _importStopped;
            _importStopped = false;
            return wasStopped;
        }

        public static string GetImportStoppedMessage()
        {
            return "The import stopped before it finished; see the command line. Use Undo to remove anything it drew, then import again.";
        }

        public static bool IsImportCommand(string commandName)
        {
            // Case-insensitive match against the import command's name.
            return string.Equals(commandName, "ImportSolarEdgePDF", System.StringComparison.OrdinalIgnoreCase);
        }

        public static string GetImportFinishedMessage(
            bool wasCancelled,
            int stringCountBeforeImport,
            int stringCountAfterImport)
        {
            // Cancellation is checked before the counts, so a cancelled run never reports imported
            // strings.
            if (wasCancelled)
                return "SolarEdge PDF import was cancelled. Select the SolarEdge stringing report PDF to continue.";

            // The message quotes the difference; 3 strings before and 11 after reports 8 imported.
            if (ShouldConfirmCompletedImport(stringCountBeforeImport, stringCountAfterImport))
                return $"Imported {stringCountAfterImport - stringCountBeforeImport} SolarEdge string object(s).";

            return "SolarEdge PDF import finished but did not create any string objects. Confirm this is the SolarEdge stringing report PDF, then re-run Import SolarEdge PDF.";
        }
    }
}
