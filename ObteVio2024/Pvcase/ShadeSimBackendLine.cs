/*
 * Formats one status line naming GPU or CPU, with the backend name or fallback reason in
 * parentheses.
 */
namespace ObteVio.Pvcase;

internal static class ShadeSimBackendLine {
    internal const string Prefix = "LEAFSHADESIM backend: ";

    internal static string Format(bool usedGpu, string gpuBackend, string fallbackReason) {
        string reason = usedGpu ? gpuBackend : fallbackReason;
        // Blank reasons become "unknown", and line breaks become spaces so the output stays on one
        // line, capped at 200 characters.
        reason = string.IsNullOrWhiteSpace(reason)
            ? "unknown"
            : reason.Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (reason.Length > 200)
            reason = reason.Substring(0, 200);
        return Prefix + (usedGpu ? "GPU (" : "CPU (") + reason + ")";
    }
}
