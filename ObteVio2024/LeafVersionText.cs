/*
 * Builds the version banner, showing "unknown" for a null version or a blank build hash.
 */
using System;

namespace ObteVio;

public static class LeafVersionText
{
    public static string Format(string? version, string? buildSha)
        => $"Leaf Automation v{version ?? "unknown"} build {(string.IsNullOrWhiteSpace(buildSha) ? "unknown" : buildSha.Trim())}";
}
