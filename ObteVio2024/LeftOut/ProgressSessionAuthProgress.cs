using System;
using System.Threading;
using ObteVio.Auth;

namespace ObteVio {
    // Adapter: lets the Auth namespace drive the palette's progress bar.
    // Implements the IAuthProgress contract by forwarding every call to a
    // ProgressSession; the adapter itself does no dispatch.
    internal sealed class ProgressSessionAuthProgress : IAuthProgress {
        /// <summary>
        /// Every member forwards straight to this session, so its phase, detail, link and cancel
        /// state are what the Auth caller sees and sets.
        /// </summary>
        private readonly ProgressSession _session;
        public ProgressSessionAuthProgress(ProgressSession session) { _session = session; }

        public void SetPhase(string description, int totalSteps) => _session.SetPhase(description, totalSteps);
        public void SetDetail(string detail) => _session.SetDetail(detail);
        public void SetActionLink(string text, Action handler) => _session.SetActionLink(text, handler);
        public void ClearActionLink() => _session.ClearActionLink();
        public void MarkNetworkRequest(string label = null) => _session.MarkNetworkRequest(label);
        public void MarkNetworkResponse(string label = null) => _session.MarkNetworkResponse(label);
        public void MarkNetworkError(string label = null) => _session.MarkNetworkError(label);
        /// <summary>
        /// Returns the session's token, so cancelling the palette session also cancels the auth
        /// work that observes it.
        /// </summary>
        public CancellationToken CancellationToken => _session.CancellationToken;
        public bool CancelRequested => _session.CancelRequested;
    }
}
