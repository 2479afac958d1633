/*
 * Reports sign-in progress on the console. Phase, detail and network labels go to stderr with a
 * two-space indent, and action links are ignored. Ctrl+C cancels the shared token instead of
 * ending the process.
 */
using ObteVio.Auth;
using System;
using System.Threading;

namespace ObteVio.AuthCli
{
    /// <summary>
    /// Console implementation of <see cref="IAuthProgress"/> for the headless
    /// sign-in CLI.  Phase text goes to stderr.
    /// </summary>
    internal sealed class ConsoleAuthProgress : IAuthProgress
    {
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public ConsoleAuthProgress()
        {
            // Setting e.Cancel keeps the process running after Ctrl+C. The sign-in code then sees
            // CancelRequested and the cancelled token and can stop on its own.
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel  = true;
                CancelRequested = true;
                try { _cts.Cancel(); } catch { /* disposed */ }
            };
        }

        public CancellationToken CancellationToken => _cts.Token;
        public bool              CancelRequested   { get; private set; }

        public void SetPhase(string description, int totalSteps) => Log(description);
        public void SetDetail(string detail)                     => Log(detail);
        public void SetActionLink(string text, Action handler)   { /* no UI */ }
        public void ClearActionLink()                            { /* no UI */ }
        public void MarkNetworkRequest (string label = null)     => Log(label);
        public void MarkNetworkResponse(string label = null)     => Log(label);
        public void MarkNetworkError   (string label = null)     => Log(label);

        private static void Log(string message)
        {
            // Null, empty or whitespace text prints nothing. This includes the default null label
            // of the three network markers.
            if (string.IsNullOrWhiteSpace(message)) return;
            Console.Error.WriteLine("  " + message);
        }
    }
}
