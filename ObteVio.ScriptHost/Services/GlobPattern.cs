/*
 * Matches relative '/'-separated paths against a glob, ignoring case. TryParse rejects empty or
 * overlong input, backslashes, colons and bad segments. IsMatch applies the same checks to the
 * path, then uses dynamic programming in which "**" spans zero or more whole segments.
 * CanMatchDescendant reports whether a path that begins with the given prefix could still match.
 */
using System;

namespace ObteVio.ScriptHost.Services;

/// <summary>Case-insensitive relative glob matcher for the read-only drawing-directory service.</summary>
public sealed class GlobPattern
{
    /// <summary>
    /// The glob split at '/', one pattern per path level; TryParse is the only way to build one.
    /// </summary>
    private readonly string[] segments;

    private GlobPattern(string glob)
    {
        segments = glob.Split('/');
    }

    public static bool TryParse(string glob, out GlobPattern pattern)
    {
        pattern = null;
        // Rejecting backslash and colon leaves only forward-slash relative paths with no drive
        // part.
        if (string.IsNullOrEmpty(glob) || glob.Length > 260 || glob.IndexOf('\\') >= 0 || glob.IndexOf(':') >= 0) { return false; }
        foreach (var segment in glob.Split('/'))
        {
            // Empty segments reject leading, trailing or doubled slashes, and the trailing-dot
            // rule also rejects "." and "..".
            if (segment.Length == 0 || segment.EndsWith(".", StringComparison.Ordinal) || segment.EndsWith(" ", StringComparison.Ordinal) || IsDeviceName(segment)) { return false; }
        }
        pattern = new GlobPattern(glob);
        return true;
    }

    public bool IsMatch(string relativePath)
    {
        // A path that fails the glob rules never matches, for example one containing "..", a
        // device name or a backslash.
        if (!TryParse(relativePath, out var pathProbe)) { return false; }
        var parts = relativePath.Split('/');
        // current[i] is true when the segments processed so far match exactly the first i path
        // parts.
        var current = new bool[parts.Length + 1];
        current[0] = true;
        foreach (var pattern in segments)
        {
            var next = new bool[parts.Length + 1];
            if (pattern == "**") { next[0] = current[0]; }
            for (var i = 1; i <= parts.Length; i++)
            {
                next[i] = pattern == "**" ? current[i] || next[i - 1] : current[i - 1] && MatchSegment(pattern, parts[i - 1]);
            }
            current = next;
        }
        return current[parts.Length];
    }

    internal bool CanMatchDescendant(string prefix)
    {
        var current = new bool[segments.Length + 1];
        current[0] = true;
        foreach (var part in prefix.Split('/'))
        {
            // Stepping past "**" first lets it match zero parts.
            for (var i = 0; i < segments.Length; i++) { if (current[i] && segments[i] == "**") { current[i + 1] = true; } }
            var next = new bool[current.Length];
            for (var i = 0; i < segments.Length; i++)
            {
                if (!current[i]) { continue; }
                // "**" stays at its own position, so it can absorb this part and later ones.
                if (segments[i] == "**") { next[i] = true; }
                else if (MatchSegment(segments[i], part)) { next[i + 1] = true; }
            }
            current = next;
        }
        for (var i = 0; i < segments.Length; i++) { if (current[i]) { return true; } }
        return false;
    }

    private static bool IsDeviceName(string segment)
    {
        // Only the text before the first dot is checked, with trailing spaces trimmed, so
        // "nul.txt" and "COM1.dwg" are device names but "COM0" and "COM10" are not.
        var name = segment.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        return name == "CON" || name == "PRN" || name == "AUX" || name == "NUL" || ((name.StartsWith("COM", StringComparison.Ordinal) || name.StartsWith("LPT", StringComparison.Ordinal)) && name.Length == 4 && name[3] >= '1' && name[3] <= '9');
    }

    private static bool MatchSegment(string pattern, string value)
    {
        // Works per character: '*' matches any run, including an empty one, '?' matches exactly
        // one character, and other characters compare after ToUpperInvariant, so "*.DWG" matches
        // "plan.dwg".
        var current = new bool[value.Length + 1];
        current[0] = true;
        foreach (var ch in pattern)
        {
            var next = new bool[value.Length + 1];
            next[0] = ch == '*' && current[0];
            for (var i = 1; i <= value.Length; i++)
            {
                next[i] = ch == '*' ? current[i] || next[i - 1] : current[i - 1] && (ch == '?' || char.ToUpperInvariant(ch) == char.ToUpperInvariant(value[i - 1]));
            }
            current = next;
        }
        return current[value.Length];
    }
}
