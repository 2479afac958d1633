/*
 * Finds the longest string length in one solved group's JSON response. It returns null for blank
 * or unparsable input, a missing sequence array, an empty or incomplete matrix, no panels with
 * Code 1, or any non-positive normalized length. The real extraction is left to
 * StringSolvePatternReuse and StringSequenceLengths.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    /// <summary>
    /// Size of the largest string in one solved group's response, whether it
    /// carries Rows (nested) or Sequences (inline). Doubles as the presence
    /// check: a payload with neither shape yields null.
    /// </summary>
    public static class SolveResponseStringSizes
    {
        public static int? Largest(string responseJson)
        {
            if (string.IsNullOrWhiteSpace(responseJson)) return null;
            JObject response;
            JObject data;
            JObject bestResult;
            JObject math;
            try
            {
                response = JObject.Parse(responseJson);
                data = response["data"] as JObject;
                bestResult = data?["best_result"] as JObject;
                math = bestResult?["info"] as JObject;
                // A top-level Rows key selects the inline Sequences array. Otherwise
                // data.best_result.info.sequence_length is used, and the ?. chain turns any
                // missing level into null.
                var inlineSequences = response["Rows"] != null
                    ? response["Sequences"]
                    : math?["sequence_length"];
                if (!(inlineSequences is JArray)) return null;
            }
            catch (JsonException) { return null; }
            MatrixJson interpreted;
            if (!StringSolvePatternReuse.TryExtractSolvedMatrix(responseJson, out interpreted)
                || interpreted.Rows.Count == 0
                || interpreted.Rows.Any(row => row?.Panels == null || row.Panels.Any(panel => panel == null)))
                return null;
            // Only panels whose Code is 1 are counted, and that total goes to Normalize along with
            // the sequences.
            var rowPanelCount = interpreted.Rows.Sum(row =>
                row.Panels.Count(panel => panel.Code == 1));
            if (rowPanelCount == 0) return null;
            var normalizedSequences = StringSequenceLengths.Normalize(
                interpreted.Sequences, rowPanelCount, out _);
            if (normalizedSequences is null || normalizedSequences.Count == 0
                || normalizedSequences.Any(length => length <= 0))
                return null;
            // For normalized lengths 10, 12 and 12 the result is 12.
            return normalizedSequences.Max();
        }
    }
}
