using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    /// <summary>
    /// Result from a completed deep search job.
    /// </summary>
    public class DeepSearchResult
    {
        public string JobId { get; set; }
        public System.Collections.Generic.List<string> SolvedJsons { get; set; }
        public double Score { get; set; }
        public double InitialScore { get; set; }
        public double Improvement { get; set; }
        public int SolutionsEvaluated { get; set; }
        public DateTime Timestamp { get; set; }
        /// <summary>Inverter count (Strings array length) for each solution, 1:1 with SolvedJsons.</summary>
        public System.Collections.Generic.List<int> StringCounts { get; set; }
    }

    /// <summary>
    /// Progress info for a running deep search job.
    /// </summary>
    public class DeepSearchJobStatus
    {
        public int BgTotal { get; set; }
        public int BgCompleted { get; set; }
        public int BgRemaining { get; set; }
        public double BestScore { get; set; }
        public double InitialScore { get; set; }
        public bool IsComplete { get; set; }
        public DeepSearchResult BestResult { get; set; }
    }

    /// <summary>
    /// Client for the background deep search API endpoints.
    /// Uses Auth0Service for authentication.
    /// </summary>
    internal static class DeepSearchApiClient
    {
        private const string BaseUrl = "https://api.solar-design.example";

        /// <summary>
        /// Fetch the improved result for a completed (or still-running) deep search job.
        /// Returns null if the job is still processing and no improvement has been found yet.
        /// Throws InvalidOperationException if not authenticated.
        /// </summary>
        public static async Task<DeepSearchResult> GetImprovedResultAsync(string jobId)
        {
            // A fresh client with a 30-second timeout is created and disposed for each call.
            using (var client = Auth0Service.CreateAuthenticatedClient(
                       TimeSpan.FromSeconds(30)))
            {
                var response = await client.GetAsync(
                        $"{BaseUrl}/api/ml/jobs/{jobId}/improved")
                    .ConfigureAwait(false);

                // The auth check comes before the status checks so that an expired login surfaces
                // as an exception instead of a silent null.
                if (Auth0Service.IsAuthError(response))
                    throw new InvalidOperationException(
                        "Authentication failed. Please run LEAFLOGIN again.");

                // 404 and 204 both mean there is nothing to show yet, so they are not treated as
                // failures.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound ||
                    response.StatusCode == System.Net.HttpStatusCode.NoContent)
                    return null; // not found or still processing — less critical, return null

                if (!response.IsSuccessStatusCode)
                    return null;

                var content = await response.Content.ReadAsStringAsync()
                    .ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(content))
                    return null;

                return ParseDeepSearchResult(content, jobId);
            }
        }

        /// <summary>
        /// Get the live progress status of a running deep search job.
        /// Returns an empty, incomplete status if the call fails.
        /// Throws InvalidOperationException if auth fails.
        /// </summary>
        public static async Task<DeepSearchJobStatus> GetJobStatusAsync(string jobId)
        {
            using (var client = Auth0Service.CreateAuthenticatedClient(
                       TimeSpan.FromSeconds(30)))
            {
                var response = await client.GetAsync(
                        $"{BaseUrl}/api/ml/jobs/{jobId}/status")
                    .ConfigureAwait(false);

                if (Auth0Service.IsAuthError(response))
                    throw new InvalidOperationException(
                        "Authentication failed. Please run LEAFLOGIN again.");

                // A failed status call returns a zeroed, incomplete status rather than null, so
                // the poller keeps this job and retries on the next cycle.
                if (!response.IsSuccessStatusCode)
                    return new DeepSearchJobStatus
                    {
                        IsComplete = false,
                        BgTotal = 0,
                        BgCompleted = 0,
                        BgRemaining = 0,
                        BestScore = 0
                    };

                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // This call is outside any try block, so malformed JSON throws to the caller. The
                // poller treats that as a transient error.
                var obj = JObject.Parse(content);

                return new DeepSearchJobStatus
                {
                    BgTotal = obj.Value<int>("bg_total"),
                    BgCompleted = obj.Value<int>("bg_completed"),
                    BgRemaining = obj.Value<int>("bg_remaining"),
                    BestScore = obj.Value<double>("best_score"),
                    InitialScore = obj.Value<double>("initial_score"),
                    IsComplete = obj.Value<bool>("is_complete"),
                    BestResult = obj.Value<bool>("has_improvement")
                        ? ParseDeepSearchResult(obj["best_result"]?.ToString(), jobId)
                        : null
                };
            }
        }

        /// <summary>
        /// Extract the deep search job_id from a solve response JSON.
        /// Returns null if not present.
        /// </summary>
        public static string ExtractJobId(string solveResponse)
        {
            try
            {
                var obj = JObject.Parse(solveResponse);
                return obj.Value<string>("job_id");
            }
            catch
            {
                // Any parse failure, including null or malformed input, yields null, so callers
                // treat an unreadable solve response as having no deep search job.
                return null;
            }
        }

        private static DeepSearchResult ParseDeepSearchResult(string content, string jobId)
        {
            if (string.IsNullOrWhiteSpace(content))
                return null;
            try
            {
                var obj = JObject.Parse(content);
                var score = obj.Value<double>("score");
                var initialScore = obj.Value<double>("initial_score");
                // The improvement is measured against the headroom left below 10000. For example,
                // initial 8000 and score 8500 give 500 / 2000 * 100 = 25%.
                var scoreRange = 10000 - initialScore;
                // With an initial score at or above 10000 there is no headroom, so improvement is
                // 0 and the division is avoided. Math.Abs makes a lower score also read as a
                // positive improvement.
                var improvement = scoreRange > 0 ? Math.Abs(score - initialScore) / scoreRange * 100 : 0;

                var result = new DeepSearchResult
                {
                    JobId = jobId,
                    Score = score,
                    InitialScore = initialScore,
                    Improvement = improvement,
                    SolutionsEvaluated = obj.Value<int>("solutions_evaluated"),
                    Timestamp = DateTime.UtcNow,
                    SolvedJsons = new System.Collections.Generic.List<string>(),
                    StringCounts = new System.Collections.Generic.List<int>()
                };

                var solutions = obj["solutions"] as JArray;
                if (solutions != null)
                {
                    foreach (var sol in solutions)
                    {
                        result.SolvedJsons.Add(sol.ToString());
                        // Strings is the canonical inverter array in the solved JSON format.
                        var stringsArr = sol["Strings"] as JArray;
                        // A solution without a Strings array still gets a 0 entry, so StringCounts
                        // stays index-aligned with SolvedJsons.
                        result.StringCounts.Add(stringsArr?.Count ?? 0);
                    }
                }

                return result;
            }
            catch
            {
                // Malformed or unexpected JSON yields null instead of an exception, so a bad
                // payload reads the same as "no improvement yet".
                return null;
            }
        }
    }
}
