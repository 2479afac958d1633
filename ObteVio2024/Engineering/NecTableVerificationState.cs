namespace ObteVio.Engineering
{
    /// <summary>
    /// Verification state of one NEC table row.
    /// </summary>
    public enum NecTableVerificationState
    {
        /// <summary>
        /// Only Verified rows are confirmed. The numeric order follows increasing confidence.
        /// </summary>
        Unverified = 0,
        PendingOwnerCheck = 1,
        Verified = 2,
    }
}
