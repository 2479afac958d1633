/*
 * Ranks candidate hardware names by how closely each matches a source name, using additive
 * heuristic scores. FindBestMatches tokenizes and compacts the source once, then ScoreCandidate
 * does the same to each candidate and adds points for a model-token or whole-name hit, per-token
 * exact, partial or one-edit matches, and an in-order model-letter match. Tokenize and Compact
 * upper-case everything, so the matching ignores case. Candidates scoring zero are dropped, and
 * the rest are sorted by score, then alphabetically, and cut to the limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObteVio
{
    public sealed class HardwareFuzzyMatch
    {
        public string Candidate { get; set; }
        public int Score { get; set; }
        public string Reason { get; set; }
    }

    public static class HardwareFuzzyMatcher
    {
        /// <summary>
        /// Generic words removed from both sides before token scoring, so a shared word like BLOCK
        /// or INV adds no points.
        /// </summary>
        private static readonly HashSet<string> IgnoredTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "BLOCK", "BLK", "INV", "INVERTER", "INVERTOR", "EQUIP", "EQUIPMENT", "PCS", "SKID", "PAD", "PV", "SOLAR", "LEAF"
        };

        public static List<HardwareFuzzyMatch> FindBestMatches(string sourceName, IEnumerable<string> candidates, int limit = 8)
        {
            // A blank source or a null candidate list gives an empty result rather than an
            // exception.
            if (string.IsNullOrWhiteSpace(sourceName) || candidates == null)
            {
                return new List<HardwareFuzzyMatch>();
            }

            var sourceTokens = Tokenize(sourceName)
                .Where(token => !IgnoredTokens.Contains(token))
                .ToList();
            var sourceCompact = Compact(sourceName);
            // The source is rejected only when both views are empty; "INV BLOCK" loses all its
            // tokens but keeps the compact form "INVBLOCK", which can still hit the whole-name
            // rule.
            if (sourceTokens.Count == 0 && string.IsNullOrWhiteSpace(sourceCompact))
            {
                return new List<HardwareFuzzyMatch>();
            }

            // Blank candidates are skipped before scoring, and the alphabetical tie-break keeps
            // equal scores in a stable order. Math.Max makes a limit of zero or less still return
            // up to one match.
            return candidates
                .Where(candidate => !string.IsNullOrWhiteSpace(candidate))
                .Select(candidate => ScoreCandidate(sourceTokens, sourceCompact, candidate))
                .Where(match => match.Score > 0)
                .OrderByDescending(match => match.Score)
                .ThenBy(match => match.Candidate, StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(1, limit))
                .ToList();
        }

        private static HardwareFuzzyMatch ScoreCandidate(List<string> sourceTokens, string sourceCompact, string candidate)
        {
            var candidateTokens = Tokenize(candidate)
                .Where(token => !IgnoredTokens.Contains(token))
                .ToList();
            var candidateCompact = Compact(candidate);
            // Compact turns a null or blank model token into "", which the empty checks below rely
            // on.
            var candidateModel = Compact(InverterTypeConfigFactory.ExtractModelToken(candidate));

            int score = 0;
            var reasons = new List<string>();

            // The model rule and the whole-name rule exclude each other, so a candidate earns 120
            // or 90 but never both. Requiring five characters keeps short model fragments from
            // matching by chance.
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

            // Distinct stops a word repeated in the source from scoring twice. Each token takes
            // only the best of three tiers, because every hit ends with continue.
            foreach (var sourceToken in sourceTokens.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (candidateTokens.Any(token => token.Equals(sourceToken, StringComparison.OrdinalIgnoreCase)))
                {
                    score += 22;
                    reasons.Add(sourceToken);
                    continue;
                }

                // Containment runs both ways: "SUNGROW" against a candidate token "SUN" scores 10,
                // since "SUN" occurs inside it.
                if (sourceToken.Length >= 4 && candidateTokens.Any(token =>
                    token.IndexOf(sourceToken, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    sourceToken.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    score += 10;
                    reasons.Add(sourceToken);
                    continue;
                }

                // One edit apart, for example "SUNNY" against "SUNNI", gives 8. Both tokens need
                // five characters, so short codes never count as typos of each other.
                if (sourceToken.Length >= 5 && candidateTokens.Any(token =>
                    token.Length >= 5 && LevenshteinDistance(sourceToken, token) <= 1))
                {
                    score += 8;
                    reasons.Add(sourceToken);
                }
            }

            // This can add to a model hit from the first rule, because a contained token is also a
            // subsequence.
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
        /// Splits on every non-letter, non-digit character and upper-cases the pieces. "SG-3 A125"
        /// gives ["SG", "A125"], because one-character pieces are dropped.
        /// </summary>
        private static List<string> Tokenize(string value)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            foreach (char ch in value ?? "")
            {
                if (char.IsLetterOrDigit(ch))
                {
                    current.Append(char.ToUpperInvariant(ch));
                }
                else
                {
                    AddToken(tokens, current);
                }
            }

            AddToken(tokens, current);
            return tokens;
        }

        private static void AddToken(List<string> tokens, StringBuilder current)
        {
            if (current.Length == 0)
            {
                return;
            }

            var token = current.ToString();
            current.Clear();
            if (token.Length > 1)
            {
                tokens.Add(token);
            }
        }

        /// <summary>
        /// Unlike Tokenize, this keeps single characters and removes all separators. "sg-3 a125"
        /// becomes "SG3A125".
        /// </summary>
        private static string Compact(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            var builder = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    builder.Append(char.ToUpperInvariant(ch));
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Walks the haystack once and advances through the needle on each matching character.
        /// "ABC" is found in "XAYBZC" because A, B and C appear in that order with other characters
        /// between them.
        /// </summary>
        private static bool IsSubsequence(string needle, string haystack)
        {
            if (string.IsNullOrEmpty(needle) || string.IsNullOrEmpty(haystack))
            {
                return false;
            }

            int index = 0;
            foreach (char ch in haystack)
            {
                if (index < needle.Length && needle[index] == ch)
                {
                    index++;
                }
            }

            return index == needle.Length;
        }

        /// <summary>
        /// Standard edit-distance table in which each cell holds the cost of turning the first i
        /// characters of a into the first j of b. Insertions, deletions and substitutions each cost
        /// 1.
        /// </summary>
        private static int LevenshteinDistance(string a, string b)
        {
            int[,] distance = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++)
            {
                distance[i, 0] = i;
            }

            for (int j = 0; j <= b.Length; j++)
            {
                distance[0, j] = j;
            }

            for (int i = 1; i <= a.Length; i++)
            {
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    distance[i, j] = Math.Min(
                        Math.Min(distance[i - 1, j] + 1, distance[i, j - 1] + 1),
                        distance[i - 1, j - 1] + cost);
                }
            }

            return distance[a.Length, b.Length];
        }
    }
}
