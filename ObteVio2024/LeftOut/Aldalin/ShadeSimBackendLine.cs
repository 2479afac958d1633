namespace ObteVio.Aldalin;

/// <summary>User-visible one-liner about which shade backend ran (GPU vs CPU fallback).</summary>
internal static class ShadeSimBackendLine
{
    internal const string Prefix = "LEAFSHADESIM backend: ";

    /// <param name="usedGpu">True when the GPU backend was used.</param>
    /// <param name="gpuBackend">Backend name when the GPU backend was used.</param>
    /// <param name="fallbackReason">Reason text when it was not used (short).</param>
    internal static string Format(bool usedGpu, string gpuBackend, string fallbackReason)
    {
        var core = usedGpu
            ? gpuBackend
            : fallbackReason ?? "";
        // A null or blank backend name or reason becomes "unknown", so the parentheses never come
        // out empty.
        if (string.IsNullOrWhiteSpace(core))
            core = "unknown";
        // Line breaks are flattened so the message stays on one line, and trimming runs before the
        // 200-character cap is applied.
        core = core.Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (core.Length > 200)
            core = core[..200];

        var kind = usedGpu ? "GPU (" : "CPU (";
        return Prefix + kind + core + ")";
    }
}
