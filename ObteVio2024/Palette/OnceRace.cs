using System;
using System.Threading;

namespace ObteVio.Palette
{
    /// <summary>
    /// Runs an action once, for whichever of several paths fires first, and remembers that path.
    /// (Written for the build: PaletteUiDispatch races AutoCAD's Idle event against a timer with
    /// it and no file defines it.)
    /// </summary>
    internal sealed class OnceRace
    {
        private const int Armed = 0, Fired = 1, Cancelled = 2;
        private readonly Action action;
        private int state = Armed;

        public OnceRace(Action action)
        {
            this.action = action;
        }

        /// <summary>The path whose Fire ran the action; null while none has.</summary>
        public string WinningPath { get; private set; }

        /// <summary>Runs the action if no path fired before and the race was not cancelled. The
        /// winning path is recorded before the action runs, so the action can read it.</summary>
        public void Fire(string path)
        {
            if (Interlocked.CompareExchange(ref state, Fired, Armed) != Armed) return;
            WinningPath = path;
            action();
        }

        /// <summary>Stops a race that has not fired yet; a later Fire does nothing.</summary>
        public void Cancel()
        {
            Interlocked.CompareExchange(ref state, Cancelled, Armed);
        }
    }
}
