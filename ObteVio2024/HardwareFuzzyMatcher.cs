/*
 * Ranks candidate hardware names by how closely they match a source name. Both sides are split
 * into uppercase alphanumeric tokens with generic words removed, and each is also compacted into
 * one letters-and-digits string. ScoreCandidate adds points for model-token containment,
 * whole-name containment, per-token matches and an in-order model subsequence. FindBestMatches
 * keeps only positive scores, sorts by score and then by name, and returns the top few.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// One ranked result: the candidate text, its total score, and the distinct reasons that
    /// scored, joined by commas.
    /// </summary>
    public sealed class HardwareFuzzyMatch
    {
        public string Candidate { get; set; }
        public int Score { get; set; }
        public string Reason { get; set; }
    }

    public static class HardwareFuzzyMatcher
    {
        /// <summary>
        /// Generic words removed from both token lists before comparison, ignoring case. They still
        /// remain inside the compact strings used for containment checks.
        /// </summary>
        private static readonly HashSet<string> IgnoredTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "BLOCK", "BLK", "INV", "INVERTER", "INVERTOR", "EQUIP", "EQUIPMENT", "PCS", "SKID", "PAD",
            "PV", "SOLAR", "LEAF"
        };

        /// <summary>
        /// Returns an empty list for a blank source, null candidates, or a source with no letters
        /// or digits. Blank candidates are skipped, and equal scores are ordered by name, ignoring
        /// case. A limit below 1 is raised to 1, so limit 0 still returns the best match.
        /// </summary>
        public static List<HardwareFuzzyMatch> FindBestMatches(
            string sourceName,
            IEnumerable<string> candidates,
            int limit = 8)
        {
            if (string.IsNullOrWhiteSpace(sourceName) || candidates == null)
                return new List<HardwareFuzzyMatch>();

            List<string> sourceTokens = Tokenize(sourceName).Where(token => !IgnoredTokens.Contains(token)).ToList();
            string sourceCompact = Compact(sourceName);
            if (sourceTokens.Count == 0 && string.IsNullOrWhiteSpace(sourceCompact))
                return new List<HardwareFuzzyMatch>();

            return candidates
                .Where(candidate => !string.IsNullOrWhiteSpace(candidate))
                .Select(candidate => ScoreCandidate(sourceTokens, sourceCompact, candidate))
                .Where(match => match.Score > 0)
                .OrderByDescending(match => match.Score)
                .ThenBy(match => match.Candidate, StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(1, limit))
                .ToList();
        }

        /// <summary>
        /// The model check (+120) needs a compacted model token of at least 5 characters found
        /// inside the source; only when that fails is whole-source containment in the candidate
        /// tried (+90). Each distinct source token then scores once: exact +22, else substring
        /// either way for tokens of 4+ characters +10, else Levenshtein distance at most 1 between
        /// 5+ character tokens +8. Example: source "Block A SUNGROW 3600" against "Sungrow
        /// SG3600UD" leaves source tokens SUNGROW and 3600, and the token checks alone give 22 + 10
        /// = 32.
        /// </summary>
        private static HardwareFuzzyMatch ScoreCandidate(
            List<string> sourceTokens,
            string sourceCompact,
            string candidate)
        {
            List<string> candidateTokens = Tokenize(candidate).Where(token => !IgnoredTokens.Contains(token)).ToList();
            string candidateCompact = Compact(candidate);
            string candidateModel = Compact(InverterTypeConfigFactory.ExtractModelToken(candidate));
            int score = 0;
            var reasons = new List<string>();

            if (candidateModel.Length >= 5 && sourceCompact.Contains(candidateModel))
            {
                score += 120;
                reasons.Add("model");
            }
            else if (!string.IsNullOrEmpty(sourceCompact) && candidateCompact.Contains(sourceCompact))
            {
                score += 90;
                reasons.Add("name");
            }

            foreach (string sourceToken in sourceTokens.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (candidateTokens.Any(token => token.Equals(sourceToken, StringComparison.OrdinalIgnoreCase)))
                {
                    score += 22;
                    reasons.Add(sourceToken);
                    continue;
                }

                if (sourceToken.Length >= 4 && candidateTokens.Any(token =>
                        token.IndexOf(sourceToken, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        sourceToken.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    score += 10;
                    reasons.Add(sourceToken);
                    continue;
                }

                if (sourceToken.Length >= 5 && candidateTokens.Any(token =>
                        token.Length >= 5 && LevenshteinDistance(sourceToken, token) <= 1))
                {
                    score += 8;
                    reasons.Add(sourceToken);
                }
            }

            // A model contained in the source is also a subsequence of it, so this +18 stacks on
            // the +120 model bonus.
            if (!string.IsNullOrEmpty(candidateModel) && IsSubsequence(candidateModel, sourceCompact))
            {
                score += 18;
                reasons.Add("model subsequence");
            }

            return new HardwareFuzzyMatch
            {
                Candidate = candidate,
                Score = score,
                Reason = string.Join(", ", reasons.Distinct(StringComparer.OrdinalIgnoreCase))
            };
        }

        /// <summary>
        /// Splits on every non-letter, non-digit character and uppercases, so "sg3600-ud a" gives
        /// ["SG3600", "UD"]. Letters and digits stay together in one token.
        /// </summary>
        private static List<string> Tokenize(string value)
        {
            var tokens = new List<string>();
            StringBuilder current = new StringBuilder();
            foreach (char c in value ?? "")
            {
                if (char.IsLetterOrDigit(c))
                {
                    current.Append(char.ToUpperInvariant(c));
                }
                else
                {
                    AddToken(tokens, current);
                }
            }
            AddToken(tokens, current);
            return tokens;
        }

        /// <summary>
        /// Clears the builder so the next run starts empty. Single-character runs are discarded.
        /// </summary>
        private static void AddToken(List<string> tokens, StringBuilder current)
        {
            if (current.Length == 0)
                return;

            string token = current.ToString();
            current.Clear();
            if (token.Length > 1)
                tokens.Add(token);
        }

        /// <summary>
        /// Keeps only letters and digits, uppercased, so "sg-3600 ud" becomes "SG3600UD"; blank
        /// input gives "".
        /// </summary>
        private static string Compact(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            StringBuilder builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c))
                    builder.Append(char.ToUpperInvariant(c));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Greedy scan: the characters of needle must appear in haystack in order, with gaps
        /// allowed. "SG36" is found in "SXG3Y6", and empty input on either side gives false.
        /// </summary>
        private static bool IsSubsequence(string needle, string haystack)
        {
            if (string.IsNullOrEmpty(needle) || string.IsNullOrEmpty(haystack))
                return false;

            int index = 0;
            foreach (char c in haystack)
            {
                if (index < needle.Length && needle[index] == c)
                    index++;
            }
            return index == needle.Length;
        }

        /// <summary>
        /// grid[i, j] holds the edit count between the first i characters of a and the first j of
        /// b, each insert, delete or substitution costing 1. "SUNGROW" against "SUNGRO" gives 1.
        /// The comparison is case-sensitive, which matters little since tokens arrive uppercased.
        /// </summary>
        private static int LevenshteinDistance(string a, string b)
        {
            int[,] grid = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++)
                grid[i, 0] = i;
            for (int j = 0; j <= b.Length; j++)
                grid[0, j] = j;

            for (int i = 1; i <= a.Length; i++)
            {
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    grid[i, j] = Math.Min(
                        Math.Min(grid[i - 1, j] + 1, grid[i, j - 1] + 1),
                        grid[i - 1, j - 1] + cost);
                }
            }

            return grid[a.Length, b.Length];
        }
    }
}
