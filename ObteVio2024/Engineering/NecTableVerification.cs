namespace ObteVio.Engineering
{
    public static class NecTableVerification
    {
        // NEC 2017 and 2020 are unverified; NEC 2023 is awaiting the owner's check.
        public static NecTableVerificationState StateFor(NecEdition edition)
        {
            // Unspecified and unknown values report Unverified, the most cautious state, and never
            // PendingOwnerCheck.
            switch (edition)
            {
                case NecEdition.Nec2017:
                case NecEdition.Nec2020:
                    return NecTableVerificationState.Unverified;
                case NecEdition.Nec2023:
                    return NecTableVerificationState.PendingOwnerCheck;
                default: return NecTableVerificationState.Unverified;
            }
        }

        // The text a report prints under a table so a reader does not take an edition label to
        // mean the library has been checked against that edition. Edition-specific so the
        // qualifier can never contradict the edition a report is about.
        public static string NoteFor(NecEdition edition)
        {
            // Unknown editions get a generic note with no edition named, so the note never claims
            // an edition the report does not have.
            switch (edition)
            {
                case NecEdition.Nec2020:
                    return "NEC 2020 table values: unverified. The library uses the same values for every "
                         + "edition and has not checked them against NEC 2020.";
                case NecEdition.Nec2017:
                    return "NEC 2017 table values: unverified. The library uses the same values for every "
                         + "edition and has not checked them against NEC 2017.";
                case NecEdition.Nec2023:
                    return "NEC 2023 table values: checked against public reproductions; the owner's check "
                         + "against a printed NEC 2023 is pending.";
                default:
                    return "NEC table values: unverified.";
            }
        }
    }
}
