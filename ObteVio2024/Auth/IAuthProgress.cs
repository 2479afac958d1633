/*
 * Contract for reporting sign-in progress: a phase with an optional step count, detail text, an
 * optional clickable action, network request, response and error markers, and cancellation offered
 * both as a token and as a flag.
 */
using System;
using System.Threading;

namespace ObteVio.Auth
{
    public interface IAuthProgress
    {
        void SetPhase(string description, int totalSteps = 0);
        void SetDetail(string detail);
        void SetActionLink(string text, Action handler);
        void ClearActionLink();
        void MarkNetworkRequest(string label = null);
        void MarkNetworkResponse(string label = null);
        void MarkNetworkError(string label = null);
        CancellationToken CancellationToken { get; }
        bool CancelRequested { get; }
    }
}
