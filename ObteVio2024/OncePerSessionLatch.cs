using System.Threading;

namespace ObteVio
{
    /// <summary>
    /// A thread-safe once-per-session gate: the first TryEnter wins and every later one is
    /// refused until the latch is released (after a failed attempt, so a later call may retry) or
    /// rearmed (after a setting changed, so the action applies again). (Written for the build:
    /// CustomerDwgStartupDialogPolicy uses it and no file defines it.)
    /// </summary>
    internal sealed class OncePerSessionLatch
    {
        private int _entered;

        public bool IsEntered => Volatile.Read(ref _entered) != 0;

        /// <summary>True for the one caller that takes the latch.</summary>
        public bool TryEnter() => Interlocked.CompareExchange(ref _entered, 1, 0) == 0;

        /// <summary>Gives the latch back after a failed attempt.</summary>
        public void Release() => Interlocked.Exchange(ref _entered, 0);

        /// <summary>Opens the latch again so the next TryEnter succeeds.</summary>
        public void Rearm() => Interlocked.Exchange(ref _entered, 0);
    }
}
