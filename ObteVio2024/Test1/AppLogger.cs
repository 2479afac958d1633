using System.Diagnostics;

namespace Test1
{
    /// <summary>
    /// The plug-in's warning log for work that runs away from the command line. (Written for the
    /// build: BranchCmd's background pre-solve reports through it and no file defines it.)
    /// </summary>
    public static class AppLogger
    {
        /// <summary>Writes the message as a warning to the trace listeners (the debugger's output
        /// unless a listener is configured).</summary>
        public static void LogWarning(string message)
        {
            Trace.TraceWarning(message);
        }
    }
}
