/*
 * Checks a JSON array of entity handles and normalizes it. The array must hold 1 to 500 entries,
 * each a string of 1 to 16 hex digits, and each entry is upper-cased into a read-only list in the
 * original order. Any violation throws ArgumentException, naming the index when a single entry is
 * bad.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ObteVio.TestHost
{
    public static class EntityDetailsRequest
    {
        public const int MaxHandles = 500;

        public static IReadOnlyList<string> Parse(JArray handles)
        {
            if (handles == null || handles.Count == 0)
                throw new ArgumentException("entity_details: 'handles' must be a non-empty array");
            if (handles.Count > MaxHandles)
                throw new ArgumentException("entity_details: at most 500 handles per call");

            var parsed = new List<string>(handles.Count);
            for (int i = 0; i < handles.Count; i++)
            {
                JToken token = handles[i];
                // The || short-circuits, so a number token such as 31 is rejected before
                // Value<string> runs. The \A and \z anchors reject strings like "1F\n" or "0x1F".
                if (token.Type != JTokenType.String || !Regex.IsMatch(token.Value<string>(), @"\A[0-9A-Fa-f]{1,16}\z"))
                    throw new ArgumentException(string.Format("entity_details: handles[{0}] is not a hex handle", i));
                // Duplicates are kept as they are, and "1f" becomes "1F".
                parsed.Add(token.Value<string>().ToUpperInvariant());
            }

            return parsed.AsReadOnly();
        }
    }
}
