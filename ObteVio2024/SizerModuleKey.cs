/*
 * Turns module names into lowercase alphanumeric tokens, which are used to build a short search
 * query and to pick a matching key from candidates. A key matches a name when their token
 * sequences are equal, whatever their punctuation, case or spacing. SearchUrl builds the request
 * address with a clamped result limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObteVio
{
    /// <summary>Length-parity module key handshake with the sizer module key (lower-case alnum tokens joined by space).</summary>
    public static class SizerModuleKey
    {
        public const string SearchEndpoint = "https://api.modules.example/string-length/modules";

        public static IReadOnlyList<string> Tokens(string text)
        {
            var outList = new List<string>();
            // Null text yields no tokens. Non-ASCII letters act as separators.
            foreach (Match m in Regex.Matches(text ?? "", "[A-Za-z0-9]+"))
                outList.Add(m.Value.ToLowerInvariant());
            return outList;
        }

        public static string BuildQuery(string moduleName)
        {
            var toks = Tokens(moduleName);
            if (toks.Count == 0) return null;
            var picked = new List<string> { toks[0] };
            // Keeps the first token plus distinct tokens from the last five. Example:
            // "A-B-C-D-E-F-G" has seven tokens, the loop starts at index 2, and the query is "a c
            // d e f g".
            for (int i = Math.Max(1, toks.Count - 5); i < toks.Count; i++)
                if (!picked.Contains(toks[i])) picked.Add(toks[i]);
            var q = string.Join(" ", picked);
            // Removes tokens right after the first until the query fits in 64 characters. If the
            // first token alone is too long, or the result is one character, null is returned.
            while (q.Length > 64 && picked.Count > 1)
            {
                picked.RemoveAt(1);
                q = string.Join(" ", picked);
            }
            return q.Length >= 2 && q.Length <= 64 ? q : null;
        }

        public static string Resolve(string moduleName, IEnumerable<string> candidateKeys)
        {
            var toks = Tokens(moduleName);
            if (toks.Count == 0 || candidateKeys == null) return null;
            string best = null;
            foreach (var key in candidateKeys)
            {
                if (string.IsNullOrEmpty(key)) continue;
                if (!toks.SequenceEqual(Tokens(key), StringComparer.Ordinal)) continue;
                // Among matching keys the ordinally smallest wins, so the result does not depend
                // on enumeration order.
                if (best == null || string.CompareOrdinal(key, best) < 0) best = key;
            }
            return best;
        }

        public static string SearchUrl(string query, int limit) =>
            SearchEndpoint
            + "?q=" + Uri.EscapeDataString(query)
            + "&limit=" + Math.Max(1, Math.Min(50, limit)).ToString(CultureInfo.InvariantCulture);
    }
}
