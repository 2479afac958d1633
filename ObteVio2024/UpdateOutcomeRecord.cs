using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    /// <summary>
    /// The per-user record of how the LAST update attempt ended, read by the next
    /// AutoCAD startup.
    ///
    /// <list type="bullet">
    /// <item><c>schema</c> is checked before anything is interpreted, and every known key
    ///   validates its own type. An unknown key — or a known key with a surprising
    ///   shape — rejects the whole record.</item>
    /// <item>Expected schema: <c>leaf.update-outcome.v1</c>.</item>
    /// </list>
    /// </summary>
    internal sealed class UpdateOutcomeRecord
    {
        public Version StagedVersion;
        public ProgramFilesCopyOutcome ProgramFilesCopy;
        public DateTime AtUtc;
        /// <summary>
        /// Populated only when <see cref="ProgramFilesCopy"/> is MigrationBlocked: the
        /// AutoCAD years of installed Leaf Automation bundles that were not
        /// upgraded, and which the operator is therefore still running the old plugin in.
        /// Empty for every other outcome.
        /// </summary>
        public int[] MissingYears = new int[0];

        /// <summary>
        /// Serialize to the v1 wire format: schema, staged_version, program_files_copy,
        /// optional missing_years, at_utc as round-trip ISO UTC.
        /// A blank version serializes as "".
        /// </summary>
        public static string Serialize(UpdateOutcomeRecord record)
        {
            // Years are sorted and deduplicated, so {2024,2022,2024} is written as "2022,2024";
            // empty or null omits the key.
            string years = record.MissingYears == null || record.MissingYears.Length == 0
                ? ""
                : "\",\"missing_years\":\""
                    + string.Join(",", new SortedSet<int>(record.MissingYears));
            // Strings are concatenated with no escaping; TryParse accepts only values free of
            // quotes and backslashes.
            return "{\"schema\":\"leaf.update-outcome.v1"
                + "\",\"staged_version\":\"" + record.StagedVersion
                + "\",\"program_files_copy\":\"" + record.ProgramFilesCopy + years
                + "\",\"at_utc\":\""
                + record.AtUtc.ToUniversalTime().ToString(
                    "o", CultureInfo.InvariantCulture) + "\"}";
        }

        public static UpdateOutcomeRecord TryParse(string text)
        {
            // Anything over 4096 chars is refused before the regex runs.
            if (string.IsNullOrEmpty(text) || text.Length > 4 * 1024) return null;
            try
            {
                // Accepts only a flat object of string values with lowercase keys; numbers,
                // nesting and escapes fail to match.
                var match = System.Text.RegularExpressions.Regex.Match(
                    text,
                    "\\A\\s*\\{\\s*\"(?<key>[a-z_]+)\"\\s*:\\s*\"(?<value>[^\"\\\\]*)\"" +
                    "(?:\\s*,\\s*\"(?<key>[a-z_]+)\"\\s*:\\s*\"(?<value>[^\"\\\\]*)\")*" +
                    "\\s*\\}\\s*\\z",
                    System.Text.RegularExpressions.RegexOptions.ExplicitCapture |
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                if (!match.Success) return null;
                var values = new Dictionary<string, string>(StringComparer.Ordinal);
                var keys = match.Groups["key"].Captures;
                var field = match.Groups["value"].Captures;
                for (int i = 0; i < keys.Count; i++)
                {
                    // A repeated key rejects the record instead of letting the last one win.
                    if (values.ContainsKey(keys[i].Value)) return null;
                    values.Add(keys[i].Value, field[i].Value);
                }
                // Exactly the four required keys, or those plus missing_years, so an unknown key
                // causes rejection.
                if ((values.Count != 4 && (values.Count != 5
                        || !values.ContainsKey("missing_years")))
                    || !values.TryGetValue("schema", out string schema)
                    || schema != "leaf.update-outcome.v1"
                    || !values.TryGetValue("staged_version", out string versionText)
                    || !values.TryGetValue("program_files_copy", out string stateText)
                    || !values.TryGetValue("at_utc", out string timestampText)
                    || !Version.TryParse(versionText, out Version stagedVersion)
                    || !Enum.TryParse(stateText, false, out ProgramFilesCopyOutcome programFilesCopy)
                    || !Enum.IsDefined(typeof(ProgramFilesCopyOutcome), programFilesCopy)
                    || programFilesCopy.ToString() != stateText
                    || !DateTime.TryParseExact(timestampText,
                        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out DateTime atUtc))
                {
                    return null;
                }
                var years = new SortedSet<int>();
                if (values.TryGetValue("missing_years", out string yearsText)
                    && yearsText.Length > 0)
                {
                    foreach (string year in yearsText.Split(','))
                    {
                        // Each year must be exactly four digits in 2018..2026; an empty element
                        // such as "2022," rejects the record.
                        if (!System.Text.RegularExpressions.Regex.IsMatch(
                                year, "\\A[0-9]{4}\\z")
                            || !int.TryParse(year, out int parsed)
                            || parsed < 2018 || parsed > 2026) return null;
                        years.Add(parsed);
                    }
                }
                return new UpdateOutcomeRecord
                {
                    StagedVersion = stagedVersion,
                    ProgramFilesCopy = programFilesCopy,
                    AtUtc = atUtc,
                    MissingYears = new List<int>(years).ToArray()
                };
            }
            catch { return null; }
        }
    }
}
