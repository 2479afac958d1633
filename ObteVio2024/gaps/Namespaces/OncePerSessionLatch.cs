using System.Threading;

namespace ObteVio
{
    /// <summary>
    /// Lets one caller through per AutoCAD session until it is opened again. (Written for the
    /// build: CustomerDwgStartupDialogPolicy guards its once-per-session steps with it and no file
    /// defines it.)
    /// </summary>
    internal sealed class OncePerSessionLatch
    {
        private int entered;

        /// <summary>True for the first caller only; false for every later one until Release or
        /// Rearm opens the latch again.</summary>
        public bool TryEnter() => Interlocked.CompareExchange(ref entered, 1, 0) == 0;

        /// <summary>Gives back an entry whose work failed, so a later call can try again.</summary>
        public void Release() => Interlocked.Exchange(ref entered, 0);

        /// <summary>Opens the latch again (a changed setting is to be applied once more).</summary>
        public void Rearm() => Interlocked.Exchange(ref entered, 0);
    }
}
