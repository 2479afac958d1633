using System;
using System.Text;
using System.Text.RegularExpressions;

namespace ObteVio
{
    /// <summary>
    /// Removes local file locations from telemetry strings. On each line, from the first path start
    /// found (a drive-letter path, a UNC path, a "./" or "../" relative path, an environment-form path,
    /// or a "file://" URL) to the line's end, the text is replaced by a fixed token. A ".cs:line N"
    /// source location is carried through after the token as "\file.cs:line N"; otherwise a short
    /// file extension at the end of the line is kept. Pure string logic, testable without the CAD host.
    /// </summary>
    public static class TelemetryPathRedactor
    {
        // Longer input is cut to this length before redaction.
        public const int MaxInputLength = 32 * 1024;

        // A drive letter must not follow a letter or digit; a UNC start must not follow ':'; a relative
        // start must not follow a letter, digit, '.', or a separator. The "file://" scheme matches in
        // any case.
        static readonly Regex s_pathStart = new Regex(
            @"(?<![\p{L}\p{Nd}])[A-Za-z]:[\\/]|(?<!:)\\\\\S|(?<![\p{L}\p{Nd}.\\/])\.{1,2}[\\/]|%[A-Za-z0-9_]+%[\\/]|(?i:file://)",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

        /// <summary>
        /// Replaces file paths in a Windows drive-letter, UNC, "./" or "../" relative, environment-form
        /// ("%APPDATA%\...") or "file://" form with "&lt;path&gt;". Returns "&lt;redacted&gt;" when
        /// matching times out or fails.
        /// </summary>
        public static string Redact(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            try
            {
                // Cutting before matching bounds the regex work per call and the size of the
                // output.
                if (text.Length > MaxInputLength)
                    text = text.Substring(0, MaxInputLength);
                StringBuilder all = new StringBuilder(text.Length);
                int position = 0;
                while (position < text.Length)
                {
                    int lineIndex = text.IndexOf('\n', position);
                    if (lineIndex < 0)
                        lineIndex = text.Length;
                    int contentEnd = lineIndex;
                    if (contentEnd > position && text[contentEnd - 1] == '\r')
                        contentEnd--;
                    // Matching is limited to the line's content, so a path cannot run across lines
                    // and the '\r' stays out of the match.
                    Match match = s_pathStart.Match(text, position, contentEnd - position);
                    if (match.Success)
                    {
                        // Everything from the path start to the end of the line is replaced,
                        // including any text after the path.
                        all.Append(text, position, match.Index - position);
                        all.Append("<path>");
                        // Keep a C# stack trace's source file name and line number.
                        int linePart = FindSourceFileStart(text, match.Index, contentEnd);
                        if (linePart >= 0)
                        {
                            all.Append('\\');
                            all.Append(text, linePart, contentEnd - linePart);
                        }
                        else
                        {
                            int carriedEnd = contentEnd;
                            // Trailing quotes and punctuation are stepped over, so "C:\a\b.dwg')"
                            // still keeps ".dwg".
                            while (carriedEnd > match.Index && (char.IsWhiteSpace(text[carriedEnd - 1]) || IsTrailingPunctuation(text[carriedEnd - 1])))
                                carriedEnd--;
                            int carriedStart = carriedEnd - 1;
                            while (carriedStart >= match.Index && IsAsciiLetterOrDigit(text[carriedStart]))
                                carriedStart--;
                            int extensionLength = carriedEnd - carriedStart - 1;
                            // Keep a file extension of one to five letters or digits.
                            if (carriedStart >= match.Index && text[carriedStart] == '.' && extensionLength >= 1 && extensionLength <= 5)
                                all.Append(text, carriedStart, carriedEnd - carriedStart);
                        }
                    }
                    else
                        all.Append(text, position, contentEnd - position);
                    // The line break itself, "\r\n" or "\n", is copied through unchanged; on the
                    // last line with no break nothing is added.
                    position = lineIndex < text.Length ? lineIndex + 1 : lineIndex;
                    all.Append(text, contentEnd, position - contentEnd);
                }
                return all.ToString();
            }
            catch (RegexMatchTimeoutException)
            {
                // Discard the whole value rather than pass a partial result through.
                return "<redacted>";
            }
            catch (Exception)
            {
                return "<redacted>";
            }
        }

        // The offset of the file name in a ".cs:line N" suffix ("path\file.cs:line 45"): the start
        // after the last separator before ".cs:line ". Returns -1 when the text does not end in such a
        // suffix or no file name precedes it.
        static int FindSourceFileStart(string text, int start, int end)
        {
            while (end > start && char.IsWhiteSpace(text[end - 1]))
                end--;
            int digits = end;
            while (digits > start && char.IsDigit(text[digits - 1]))
                digits--;
            // ".cs:line " is nine characters, so line is where that suffix would start before the
            // digits.
            int line = digits - 9;
            if (digits == end || line < start || string.CompareOrdinal(text, line, ".cs:line ", 0, 9) != 0)
                return -1;
            for (int i = line - 1; i >= start; i--)
            {
                if (IsSeparator(text[i]))
                {
                    // A separator directly before ".cs" leaves no file name, so the source
                    // location is not carried.
                    if (i + 1 >= line)
                        return -1;
                    return i + 1;
                }
            }
            return -1;
        }
        static bool IsSeparator(char value) { return value == '\\' || value == '/'; }
    
        // Quote, sentence, and closing-bracket characters written right after a path.
        static bool IsTrailingPunctuation(char value)
        {
            return value == '\'' || value == '"' || value == '.' || value == ',' || value == ';' || value == ':' || value == ')' || value == ']';
        }

        static bool IsAsciiLetterOrDigit(char value)
        {
            return (value >= 'A' && value <= 'Z') || (value >= 'a' && value <= 'z') || (value >= '0' && value <= '9');
        }
    }
}
