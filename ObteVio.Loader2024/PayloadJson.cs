/*
 * Turns payload text into a PayloadJsonObject tree by recursive descent over one shared position
 * index. Parse checks for the opening brace and for trailing text. ReadValue looks at the first
 * character and hands off to ReadObject, ReadArray, ReadString, ReadNumber or Literal, and each
 * reader moves the caller's ref position past what it consumed. Depth grows only when an object or
 * array is entered. Every failure becomes an InvalidDataException that carries the character
 * index, built by Error.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// Strict JSON reader for the payload files. The text must be exactly one object, optionally
    /// surrounded by whitespace. Integers become long (one too large for a long is refused rather
    /// than rounded), other numbers double. Duplicate member names, nesting deeper than 64 levels
    /// and anything outside the JSON grammar throw InvalidDataException, so a file that could be
    /// read two ways is never read at all.
    /// </summary>
    internal static class PayloadJson
    {
        /// <summary>
        /// Parse starts at depth 0 and the outer object is depth 1, so 64 levels of objects and
        /// arrays are accepted and the 65th throws.
        /// </summary>
        private const int MaxDepth = 64;

        public static PayloadJsonObject Parse(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            int position = 0;
            SkipWhitespace(text, ref position);
            // Checking for '{' here keeps ReadValue from returning a bare array or scalar, which
            // is what makes the cast below hold.
            if (position >= text.Length || text[position] != '{') throw Error("a JSON object was expected", position);
            var result = (PayloadJsonObject)ReadValue(text, ref position, 0);
            SkipWhitespace(text, ref position);
            // Trailing text is refused, so "{} {}" throws at index 3.
            if (position != text.Length) throw Error("unexpected text after the object", position);
            return result;
        }

        private static PayloadJsonValue ReadValue(string text, ref int position, int depth)
        {
            SkipWhitespace(text, ref position);
            if (position >= text.Length) throw Error("unexpected end of text", position);
            char c = text[position];
            // Only objects and arrays add a level; scalars never touch the depth.
            if (c == '{') return ReadObject(text, ref position, depth + 1);
            if (c == '[') return ReadArray(text, ref position, depth + 1);
            if (c == '"') return new PayloadJsonValue(ReadString(text, ref position));
            if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber(text, ref position);
            // A literal must match exactly and case-sensitively, so "True" falls through to the
            // error; "truex" reads as true and then fails in the caller at the 'x'.
            if (Literal(text, ref position, "true")) return new PayloadJsonValue(true);
            if (Literal(text, ref position, "false")) return new PayloadJsonValue(false);
            if (Literal(text, ref position, "null")) return new PayloadJsonValue(null);
            throw Error("unexpected character", position);
        }

        private static PayloadJsonObject ReadObject(string text, ref int position, int depth)
        {
            if (depth > MaxDepth) throw Error("nesting too deep", position);
            var result = new PayloadJsonObject();
            position++;
            SkipWhitespace(text, ref position);
            // An empty object returns at once; otherwise the loop needs a member after each comma,
            // so "{\"a\":1,}" fails with "a member name was expected".
            if (position < text.Length && text[position] == '}') { position++; return result; }
            while (true)
            {
                SkipWhitespace(text, ref position);
                if (position >= text.Length || text[position] != '"') throw Error("a member name was expected", position);
                // The duplicate error points at the opening quote of the second name rather than
                // past it.
                int at = position;
                string name = ReadString(text, ref position);
                if (result.Contains(name)) throw Error("duplicate member \"" + name + "\"", at);
                SkipWhitespace(text, ref position);
                Expect(text, ref position, ':');
                // The depth is passed unchanged because ReadValue adds one only if the member is
                // itself a container.
                result[name] = ReadValue(text, ref position, depth);
                SkipWhitespace(text, ref position);
                // After a comma the loop goes round to require another member; anything else must
                // be the closing brace.
                if (position < text.Length && text[position] == ',') { position++; continue; }
                Expect(text, ref position, '}');
                return result;
            }
        }

        private static PayloadJsonArray ReadArray(string text, ref int position, int depth)
        {
            if (depth > MaxDepth) throw Error("nesting too deep", position);
            var result = new PayloadJsonArray();
            position++;
            SkipWhitespace(text, ref position);
            // An empty array returns here; "[1,]" fails because ReadValue finds ']' where a value
            // must start.
            if (position < text.Length && text[position] == ']') { position++; return result; }
            while (true)
            {
                result.Add(ReadValue(text, ref position, depth));
                SkipWhitespace(text, ref position);
                if (position < text.Length && text[position] == ',') { position++; continue; }
                Expect(text, ref position, ']');
                return result;
            }
        }

        private static string ReadString(string text, ref int position)
        {
            var result = new StringBuilder();
            // Skips the opening quote, which the caller has already checked.
            position++;
            while (true)
            {
                if (position >= text.Length) throw Error("unterminated string", position);
                char c = text[position++];
                if (c == '"') return result.ToString();
                // Raw characters below U+0020, including a literal tab or newline, must arrive
                // escaped.
                if (c < ' ') throw Error("control character in string", position - 1);
                if (c != '\\') { result.Append(c); continue; }
                if (position >= text.Length) throw Error("unterminated escape", position);
                char e = text[position++];
                switch (e)
                {
                    case '"': result.Append('"'); break;
                    case '\\': result.Append('\\'); break;
                    case '/': result.Append('/'); break;
                    case 'b': result.Append('\b'); break;
                    case 'f': result.Append('\f'); break;
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    case 'u':
                        int code;
                        if (position + 4 > text.Length || !int.TryParse(text.Substring(position, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            throw Error("bad \\u escape", position);
                        result.Append((char)code);
                        position += 4;
                        break;
                    // Any other escape letter, such as \x, is refused, and the reported position
                    // is that letter's index.
                    default: throw Error("bad escape", position - 1);
                }
            }
        }

        /// <summary>
        /// Follows the JSON number grammar exactly: no leading zeros, no '+', no bare '.', and at
        /// least one digit after '.' and after the exponent mark.
        /// </summary>
        private static PayloadJsonValue ReadNumber(string text, ref int position)
        {
            int start = position;
            if (text[position] == '-') position++;
            // A leading zero is taken alone, so "012" stops after the 0 and the caller then fails
            // on the '1'. A lone "-" with no digit throws here.
            if (position < text.Length && text[position] == '0') position++;
            else if (Digits(text, ref position) == 0) throw Error("bad number", start);
            // Any fraction or exponent makes the number a double, so "1.0" and "1e2" are doubles
            // while "100" is a long.
            bool integer = true;
            if (position < text.Length && text[position] == '.')
            {
                integer = false; position++;
                if (Digits(text, ref position) == 0) throw Error("bad number", start);
            }
            if (position < text.Length && (text[position] == 'e' || text[position] == 'E'))
            {
                integer = false; position++;
                if (position < text.Length && (text[position] == '+' || text[position] == '-')) position++;
                if (Digits(text, ref position) == 0) throw Error("bad number", start);
            }
            string number = text.Substring(start, position - start);
            if (integer)
            {
                long whole;
                // An integer beyond the long range, such as 9223372036854775808, is refused rather
                // than read as a double.
                if (!long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out whole)) throw Error("integer out of range", start);
                return new PayloadJsonValue(whole);
            }
            double real;
            // A double that overflows, such as 1e400, is refused whether TryParse fails or returns
            // infinity.
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out real) || double.IsInfinity(real)) throw Error("number out of range", start);
            return new PayloadJsonValue(real);
        }

        /// <summary>
        /// Returns how many ASCII digits were consumed; zero tells the caller that a required digit
        /// was missing.
        /// </summary>
        private static int Digits(string text, ref int position)
        {
            int start = position;
            while (position < text.Length && text[position] >= '0' && text[position] <= '9') position++;
            return position - start;
        }

        private static bool Literal(string text, ref int position, string literal)
        {
            // The position moves only on a full, exact match of the literal.
            if (string.CompareOrdinal(text, position, literal, 0, literal.Length) != 0) return false;
            position += literal.Length;
            return true;
        }

        private static void Expect(string text, ref int position, char expected)
        {
            if (position >= text.Length || text[position] != expected) throw Error("'" + expected + "' was expected", position);
            position++;
        }

        /// <summary>
        /// Only space, tab, line feed and carriage return count, so a text starting with a
        /// byte-order mark fails in Parse with "a JSON object was expected".
        /// </summary>
        private static void SkipWhitespace(string text, ref int position)
        {
            while (position < text.Length && (text[position] == ' ' || text[position] == '\t' || text[position] == '\n' || text[position] == '\r')) position++;
        }

        /// <summary>
        /// The position is a zero-based UTF-16 index into the text, not a line and column.
        /// </summary>
        private static InvalidDataException Error(string message, int position)
        {
            return new InvalidDataException("Invalid JSON at " + position.ToString(CultureInfo.InvariantCulture) + ": " + message + ".");
        }
    }
}
