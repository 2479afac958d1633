/*
 * Holds one immutable SolarEdge import-gate outcome: a status plus current, expected and duplicate
 * string counts. Readiness and a user-facing message are both derived from the status alone.
 */
namespace ObteVio.Palette.Steps
{
    /// <summary>
    /// Small pure gate object that keeps the SolarEdge import workflow explicit
    /// before export/tracking or packaging. It intentionally avoids AutoCAD and
    /// WinForms dependencies so we can test/logically reason about it directly.
    /// </summary>
    public sealed class SolarEdgeImportGateResult
    {
        /// <summary>
        /// The duplicate count defaults to 0 for callers that do not track duplicates.
        /// </summary>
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

        /// <summary>
        /// Only the Ready status counts as ready; every other status blocks.
        /// </summary>
        public bool IsReady => Status == SolarEdgeImportGateStatus.Ready;

        public string Message
        {
            get
            {
                // Each message embeds only the counts relevant to its status; for example,
                // expected 10 and found 8 reads "Expected 10, found 8."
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

                    // Any status not listed above, including values added to the enum later, falls
                    // through to the "no strings found" message.
                    default:
                        return "No imported SolarEdge strings found. Import the SolarEdge PDF before continuing.";
                }
            }
        }
    }
}
