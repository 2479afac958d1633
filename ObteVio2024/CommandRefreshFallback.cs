namespace ObteVio {

    /// <summary>What the palette should do for a given command-event observation.</summary>
    public enum FallbackAction {
        /// <summary>Nothing to do.</summary>
        None,
        /// <summary>An end event appears to have been missed; refresh the palette from the document.</summary>
        RefreshAfterMissedEnd,
        /// <summary>Neither a start nor an end event was observed long after subscribing; refresh the palette.</summary>
        RefreshStartNotObserved
    }

    /// <summary>
    /// Decides whether a palette window should refresh its data from the document because
    /// a command's start or end event may not have been observed.
    ///
    /// <para>
    /// The decision is driven entirely by the palette host's own command-event observations and by
    /// how much wall-clock has passed since the palette subscribed:
    /// </para>
    /// <list type="bullet">
    ///   <item>Ended normally, or a command is in progress → nothing to do.</item>
    ///   <item>Observed start, no end, quiet for at least <see cref="QuietSecondsThreshold"/>
    ///   seconds → the end was missed; refresh.</item>
    ///   <item>Observed start, no end, quiet for less than <see cref="QuietSecondsThreshold"/>
    ///   seconds → wait.</item>
    ///   <item>No start, no end, subscribed for at least
    ///   <see cref="StartNotObservedSecondsThreshold"/> seconds → refresh.</item>
    ///   <item>Otherwise → wait.</item>
    /// </list>
    /// </summary>
    public static class CommandRefreshFallback {
        /// <summary>
        /// Seconds a window that shows Started but no Ended must be quiet before the End is
        /// presumed missed.
        /// </summary>
        public const double QuietSecondsThreshold = 1.0;

        /// <summary>
        /// Seconds after the palette subscribed that a window may go with neither Started nor
        /// Ended observed before it is treated as a missed-Start window.
        /// </summary>
        public const double StartNotObservedSecondsThreshold = 120; // 2 minutes

        /// <summary>Folded entry point: returns the action to take for one palette + trigger.</summary>
        public static FallbackAction Decide(bool started,
                                            bool endedNormally,
                                            bool commandInProgress,
                                            double quietSeconds,
                                            double sinceSubscribeSeconds) {
            // Ended normally or still running → nothing to do.
            if (endedNormally || commandInProgress) return FallbackAction.None;

            // Observed start, no end. Only refresh when the window has been quiet long enough.
            if (started) {
                // A start with no end is only treated as missed once the window has been quiet for
                // one second or more, so a command that is still finishing is not cut short by a
                // refresh.
                return quietSeconds >= QuietSecondsThreshold
                    ? FallbackAction.RefreshAfterMissedEnd
                    : FallbackAction.None;
            }

            // Neither start nor end observed. A window alive for long past any plausible command
            // length while still blind to both is refreshed.
            if (sinceSubscribeSeconds >= StartNotObservedSecondsThreshold) {
                // This branch is reached only when no start was seen, so a window that saw a start
                // never takes the two-minute path.
                return FallbackAction.RefreshStartNotObserved;
            }

            // A window younger than the threshold that saw neither event keeps waiting.
            return FallbackAction.None;
        }
    }
}
