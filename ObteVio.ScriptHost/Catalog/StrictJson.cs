/*
 * Checks that a string is exactly one JSON value under the strict grammar, without building
 * anything. ReadDocument is the entry point. The recursive methods share the cursor at, each
 * consuming its token and leaving at just past it. Every breach ends in Fail, which throws
 * FormatException with the cursor offset at the moment of detection.
 */
using System;

namespace ObteVio.ScriptHost.Catalog
{
    /// <summary>
    /// RFC 8259 grammar check run before the lenient Newtonsoft read: no comments, single quotes,
    /// trailing commas, bare words, NaN/Infinity, leading zeros or control characters in strings,
    /// and at most 64 levels of nesting. Any breach throws FormatException.
    /// </summary>
    internal sealed class StrictJson
    {
        private const int MaxDepth = 64;
        private readonly string text;
        private int at;

        internal StrictJson(string text) { this.text = text ?? throw new FormatException("no JSON text"); }

        internal void ReadDocument()
        {
            Space(); Value(0); Space();
            if (at != text.Length) Fail("content after the JSON value");
        }

        private void Value(int depth)
        {
            // Depth counts enclosing containers: a scalar inside 65 nested arrays is read at depth
            // 65 and fails.
            if (depth > MaxDepth) Fail("nesting deeper than " + MaxDepth);
            if (at >= text.Length) Fail("unexpected end");
            switch (text[at])
            {
                case '{':
                    at++; Space();
                    if (Take('}')) return;
                    // Keys must be quoted strings because String expects '"', so a trailing comma
                    // as in {"a":1,} fails there on '}'.
                    do { Space(); String(); Space(); Expect(':'); Space(); Value(depth + 1); Space(); } while (Take(','));
                    Expect('}'); return;
                case '[':
                    at++; Space();
                    if (Take(']')) return;
                    // For [1,] the loop calls Value on ']', which falls through to Number and
                    // fails with "invalid value".
                    do { Space(); Value(depth + 1); Space(); } while (Take(','));
                    Expect(']'); return;
                case '"': String(); return;
                case 't': Word("true"); return;
                case 'f': Word("false"); return;
                case 'n': Word("null"); return;
                // Any character that opens no other value goes to Number, which rejects bare
                // words, NaN and Infinity because they start with neither '-' nor a digit;
                // "-Infinity" fails on the 'I'.
                default: Number(); return;
            }
        }

        private void String()
        {
            Expect('"');
            while (true)
            {
                if (at >= text.Length) Fail("unterminated string");
                char c = text[at++];
                if (c == '"') return;
                // Raw characters below U+0020 are refused and must be escaped; the cursor has
                // already moved past the character when this fails.
                if (c < 0x20) Fail("control character in string");
                if (c != '\\') continue;
                if (at >= text.Length) Fail("unterminated escape");
                char e = text[at++];
                if (e == 'u')
                {
                    for (int i = 0; i < 4; i++)
                        if (at >= text.Length || Uri.IsHexDigit(text[at++]) == false) Fail("bad \\u escape");
                }
                else if ("\"\\/bfnrt".IndexOf(e) < 0) Fail("bad escape");
            }
        }

        private void Number()
        {
            Take('-');
            // A leading 0 ends the integer part, so in "01" the 1 is left unread and ReadDocument
            // or the enclosing Expect fails on it.
            if (Take('0')) { }
            else if (at < text.Length && text[at] >= '1' && text[at] <= '9') Digits();
            else Fail("invalid value");
            // "1." fails here, as does "1e" in the exponent check below; the exponent sign is
            // optional.
            if (Take('.')) { if (!Digits()) Fail("digits expected after the point"); }
            if (at < text.Length && (text[at] == 'e' || text[at] == 'E'))
            {
                at++;
                if (!Take('+')) Take('-');
                if (!Digits()) Fail("digits expected in the exponent");
            }
        }

        private bool Digits()
        {
            int start = at;
            while (at < text.Length && text[at] >= '0' && text[at] <= '9') at++;
            return at > start;
        }

        private void Word(string word)
        {
            if (string.CompareOrdinal(text, at, word, 0, word.Length) != 0) Fail("invalid literal");
            at += word.Length;
        }

        private void Space() { while (at < text.Length && (text[at] == ' ' || text[at] == '\t' || text[at] == '\n' || text[at] == '\r')) at++; }
        private bool Take(char c) { if (at < text.Length && text[at] == c) { at++; return true; } return false; }
        private void Expect(char c) { if (!Take(c)) Fail("'" + c + "' expected"); }
        private void Fail(string what) => throw new FormatException("JSON: " + what + " at offset " + at);
    }
}
