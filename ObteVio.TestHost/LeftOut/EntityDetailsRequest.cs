/*
 * Validates the handle list of an entity_details request: it must be non-empty and hold at most
 * 500 entries. Each entry must be a string of 1 to 16 hex digits. The handles are returned
 * upper-cased in input order, with duplicates kept.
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
            if (handles is null || handles.Count == 0)
                throw new ArgumentException("entity_details: 'handles' must be a non-empty array");
            if (handles.Count > MaxHandles)
                throw new ArgumentException("entity_details: at most 500 handles per call");
            var normalized = new List<string>(handles.Count);
            for (var i = 0; i < handles.Count; i++)
            {
                var token = handles[i];
                // \A and \z anchor the whole string, so "1a2F\n" fails where $ would allow the
                // newline; "1a2F" becomes "1A2F".
                if (token.Type != JTokenType.String || !Regex.IsMatch(token.Value<string>(), @"\A[0-9A-Fa-f]{1,16}\z"))
                    throw new ArgumentException($"entity_details: handles[{i}] is not a hex handle");
                normalized.Add(token.Value<string>().ToUpperInvariant());
            }
            return normalized.AsReadOnly();
        }
    }
}
