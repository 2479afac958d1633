// Decides whether the XLOADCTL suppression set by an earlier run should be
// restored to on-demand xref loading (XLOADCTL 2).
//
// - ShouldRestore takes the two Boolean facts and the current value and returns
//   whether to restore. `currentValue` is the raw Env.Get("XLOADCTL") result
//   (typically an int 0/2, but possibly short/long or null).
// - The caller owns the actual Env.Set(XLOADCTL 2) call; this file holds only
//   the decision.
namespace ObteVio
{
    public static class XloadctlRestorePolicy
    {
        /// <summary>
        /// Message to show once the caller has actually set XLOADCTL back.
        /// </summary>
        public const string RestoredMessage = "Branch restored AutoCAD xref demand loading (XLOADCTL 2), which an earlier version had turned off.";

        public const int RestoreValue = 2;

        /// <param name="suppressionEverOn">true once any run has EVER set XLOADCTL 0.</param>
        /// <param name="alreadyRestored">true once the restore has already fired this session — no-op for the rest of the session.</param>
        /// <param name="currentValue">Raw Env.Get("XLOADCTL") result; restore fires only when this reads an integer-like zero.</param>
        public static bool ShouldRestore(bool suppressionEverOn, bool alreadyRestored, object currentValue)
        {
            // Restore only once per session, and only if suppression was ever applied; otherwise
            // the user's own setting is left alone.
            if (!suppressionEverOn || alreadyRestored)
            {
                return false;
            }
            // Boxed numbers need an exact type match, so each integer width is checked separately.
            // Null, doubles and strings never trigger a restore.
            if (currentValue is int && (int)currentValue == 0) return true;
            if (currentValue is short && (short)currentValue == 0) return true;
            if (currentValue is long && (long)currentValue == 0) return true;
            return false;
        }
    }
}
