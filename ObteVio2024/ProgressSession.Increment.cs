namespace ObteVio
{
    public sealed partial class ProgressSession
    {
        /// <summary>
        /// Reports that done of total steps have finished (work that completes out of order
        /// counts finished items, not positions). Safe from any thread, like SetProgress.
        /// </summary>
        public void ReportIncrement(int done, int total, string detail = null)
        {
            SetProgress(done, total, detail);
        }
    }
}
