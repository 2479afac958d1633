/*
 * Turns catalog entries into display rows and builds the status strings shown for them. Rows maps
 * up to 200 non-null entries, CountText picks wording from the row count, and ResultText condenses
 * one tool-run JSON response into a single line with up to six numeric result fields. Every member
 * is static, keeps no state and returns a fallback text or empty array on null input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObteVio.ScriptHost.Package;
using Newtonsoft.Json.Linq;

namespace ObteVio.ScriptHost.Catalog
{
    public static class StudioToolsView
    {
        /// <summary>
        /// Caps how many numeric result properties ResultText lists; later ones are dropped.
        /// </summary>
        public const int MaximumResultCounts = 6;
        public const string EmptyText = "No Studio tools synced yet. A tool published from Leaf Automation Studio appears here within 30 s.";

        public static IReadOnlyList<StudioToolRow> Rows(IEnumerable<CatalogEntry> entries)
        {
            if (entries == null)
            {
                return Array.Empty<StudioToolRow>();
            }
            // Nulls are filtered before Take, so the 200-row cap counts only real entries; the
            // source enum is shown lowercased.
            return entries
                .Where(e => e != null)
                .Take(200)
                .Select(e => new StudioToolRow(
                    e.Name,
                    e.Version,
                    e.PackageDigest,
                    e.Source.ToString().ToLowerInvariant(),
                    Capabilities(e.Manifest),
                    ToolDecisions.Code(e.Decision),
                    e.Runnable))
                .ToArray();
        }

        public static string CountText(IReadOnlyList<StudioToolRow> rows)
        {
            var count = rows?.Count ?? 0;
            // Null rows count as zero: 0 gives EmptyText, 1 the singular form, 3 gives "3 Studio
            // tools installed.".
            switch (count)
            {
                case 1:
                    return "1 Studio tool installed.";
                case 0:
                    return EmptyText;
                default:
                    return count + " Studio tools installed.";
            }
        }

        public static string ResultText(StudioToolRow row, JObject response)
        {
            var name = row == null ? "Tool" : row.Name + " " + row.Version;
            if (response == null)
            {
                return name + ": no response";
            }
            // Anything other than exactly "accept", including a missing decision, is reported as
            // not run, with "refused" when no reason is given.
            if ((string)response["decision"] != "accept")
            {
                return name + ": not run (" + ((string)response["reason"] ?? "refused") + ")";
            }
            // Only an integer durationMs is used; a float, string or missing value shows as 0 ms.
            var duration = response["durationMs"]?.Type == JTokenType.Integer ? (long)response["durationMs"] : 0L;
            // The truncated flag is checked before the result object, so a truncated run never
            // lists counts.
            if ((bool?)response["resultTruncated"] == true)
            {
                return name + ": ran in " + duration + " ms, result too large to show";
            }
            var counts = Counts(response["result"] as JObject);
            return name + ": " + (counts.Length == 0 ? "ran, no counts returned" : string.Join(", ", counts)) + " (" + duration + " ms)";
        }

        private static string[] Counts(JObject result)
        {
            if (result == null)
            {
                return Array.Empty<string>();
            }
            // Example: {"rows_read": 12, "ok": true, "ratio": 0.5} gives "rows read 12, ratio
            // 0.5"; booleans and strings are skipped, order follows the JSON, and invariant
            // culture keeps the decimal point.
            return result.Properties()
                .Where(p => p.Value.Type == JTokenType.Integer || p.Value.Type == JTokenType.Float)
                .Take(MaximumResultCounts)
                .Select(p => Clean(p.Name) + " " + Convert.ToString(((JValue)p.Value).Value, CultureInfo.InvariantCulture))
                .ToArray();
        }

        private static string Clean(string name)
        {
            // Underscores and line breaks become spaces so a property name stays on one line; null
            // gives an empty label and longer names are cut to 40 characters.
            var text = (name ?? "").Replace('_', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            return text.Length <= 40 ? text : text.Substring(0, 40);
        }

        private static IReadOnlyList<string> Capabilities(JObject manifest)
        {
            // Non-string items are dropped before the 16-item cap, so up to 16 strings survive.
            var array = manifest?["capabilities"] as JArray;
            return array == null ? Array.Empty<string>() : array.Where(v => v.Type == JTokenType.String).Select(v => (string)v).Take(16).ToArray();
        }
    }
}
