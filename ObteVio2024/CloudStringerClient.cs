using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    /// <summary>
    /// HTTP client for the CloudStringer endpoint.
    ///
    ///   1. RowTruncationHelper strips empty rows and columns from the matrix
    ///   2. The truncated matrix is posted to the cloud solver
    ///   3. The response metadata is restored to the original counts
    ///   4. visited_path is remapped from truncated coords to original grid coords
    /// </summary>
    public sealed class CloudStringerClient
    {
        /// <summary>
        /// The trailing slash is required. CloudSolveTransport appends "jobs/..." straight onto
        /// this string.
        /// </summary>
        public const string Endpoint = "https://api.cloudsolver.example/api/ml/";

        /// <summary>
        /// One handler is shared by every default instance. Each call's HttpClient is built with
        /// disposeHandler false, so the pooled connections outlive the clients.
        /// </summary>
        private static readonly HttpClientHandler SharedHandler = BuildHandler();
        private readonly HttpMessageHandler handler;

        public CloudStringerClient()
            : this(SharedHandler)
        {
        }

        internal CloudStringerClient(HttpMessageHandler handler)
        {
            this.handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        private static HttpClientHandler BuildHandler()
        {
            // Sets process-wide ServicePointManager state the first time the class is used. It
            // affects all HTTP in the process, not just this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 75;
            return new HttpClientHandler { /* UseProxy=true (default) for corporate proxy */ };
        }

        /// <summary>
        /// Serializes a MatrixJson and posts it to CloudStringer.
        /// Truncation, metadata restoration and visited_path remapping are done by
        /// the string overload.
        /// </summary>
        /// <param name="matrix">MatrixJson with grid_x/grid_y/null_rows/null_columns etc.</param>
        /// <param name="bearerToken">Auth0 access token. Required.</param>
        /// <returns>JSON string of the /stringer response with visited_path in original grid coords.</returns>
        public async Task<string> StringGroupAsync(MatrixJson matrix, string bearerToken)
        {
            if (matrix == null) { throw new ArgumentNullException(nameof(matrix)); }
            if (string.IsNullOrEmpty(bearerToken))
            {
                throw new InvalidOperationException(
                    "CloudStringer requires a Bearer token. In production, obtain from Auth0Service.AccessToken.");
            }

            string truncPayload = JsonConvert.SerializeObject(matrix);

            return await StringGroupAsync(truncPayload, bearerToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Truncates the matrix JSON string, posts it and returns the Stringer's
        /// JSON response with metadata restored and visited_path remapped to
        /// original grid coords.
        /// </summary>
        public async Task<string> StringGroupAsync(string matrixJsonString, string bearerToken)
        {
            if (string.IsNullOrEmpty(matrixJsonString)) { throw new ArgumentException(nameof(matrixJsonString)); }
            if (string.IsNullOrEmpty(bearerToken))
            {
                throw new System.InvalidOperationException(
                    "bearerToken required");
            }

            MatrixJson matrix = JsonConvert.DeserializeObject<MatrixJson>(matrixJsonString);
            // At least four Sequences entries are needed because they are regrouped below into two
            // pairs. Example: [a,b,c,d] becomes [[a,b],[c,d]].
            if (matrix == null || matrix.Sequences == null || matrix.Sequences.Count < 4)
            {
                throw new InvalidOperationException(
                    "MatrixJson missing Sequences; expected [len1,len2,count1,count2].");
            }

            // CloudStringer expects Sequences as [[len1,len2],[count1,count2]].
            // Re-parse the matrix into a JObject so we can mutate the
            // Sequences field without losing other unknown properties.
            JObject obj = JObject.Parse(matrixJsonString);

            List<List<int>> seqWrapped = new List<List<int>>
            {
                new List<int> { matrix.Sequences[0], matrix.Sequences[1] },
                new List<int> { matrix.Sequences[2], matrix.Sequences[3] }
            };
            obj["Sequences"] = JArray.FromObject(seqWrapped);
            string matrixPanelOnlyJson = obj.ToString();

            // The original size is read from Rows and from the first row's Panels count. If there
            // are no rows both are 0, and a row-less grid leaves columns at 0.
            int origRows = ((obj["Rows"] as JArray)?.Count) ?? 0;
            int origCols = 0;
            JToken firstRow = (obj["Rows"] as JArray)?[0];
            if (firstRow != null) origCols = ((firstRow["Panels"] as JArray)?.Count) ?? 0;

            List<int> rowKeep;
            List<int> colKeep;
            string truncPayload = RowTruncationHelper.TruncateEmptyRowsAndColumns(matrixPanelOnlyJson, out rowKeep, out colKeep);

            int truncR = rowKeep.Count;
            int truncC = colKeep.Count;
            // The limit is checked on the trimmed size. A grid larger than the threshold still
            // passes if trimming empty edges brings it under.
            if (truncR > GridSplitHelper.MaxDimensionThreshold
                || truncC > GridSplitHelper.MaxDimensionThreshold)
            {
                throw new InvalidOperationException(
                    $"Grid dims after truncation ({truncR}x{truncC}) exceed cloud limit " +
                    $"({GridSplitHelper.MaxDimensionThreshold}). Caller must split via GridSplitHelper before invoking.");
            }

            // Cloud expects {"grid": MatrixJson}
            JObject envelope = new JObject { ["grid"] = JToken.Parse(truncPayload) };
            string payload = envelope.ToString();

            // The 10 min HttpClient timeout applies to each single request. The overall wait is
            // bounded separately by the transport budgets.
            HttpClient client = new HttpClient(handler, false)
            {
                Timeout = System.TimeSpan.FromMinutes(10),  // total request timeout
            };
            try
            {
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", bearerToken);

                using (HttpResponseMessage response = await CloudSolveTransport.SendAsync(
                    client,
                    payload,
                    System.Threading.CancellationToken.None).ConfigureAwait(false))
                {
                    // The body is read before the status check so it can go into the failure
                    // message. 401 and 403 are split out as auth errors.
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (response.StatusCode == HttpStatusCode.Unauthorized
                        || response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        throw new UnauthorizedAccessException(
                            $"CloudStringer auth failed ({(int)response.StatusCode}). Refresh Bearer token via LEAFLOGIN.");
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception(
                            $"CloudStringer call failed: {(int)response.StatusCode} {response.StatusCode} - {body}");
                    }

                    // Restore metadata to the original counts, then remap visited_path
                    // from truncated coords to original grid coords.
                    var postRestore = RowTruncationHelper.RestoreEmptyRowsAndColumns(
                        body, rowKeep, origRows, colKeep, origCols);
                    return RemapVisitedPathToOriginalIndices(postRestore, rowKeep, colKeep);
                }
            }
            finally
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// Remaps visited_path vertices from truncated-coord space (1-based) to the
        /// original grid through the kept row and column indices. Vertices outside
        /// the kept ranges are left unchanged; if the response cannot be parsed it is
        /// returned as is.
        /// </summary>
        private static string RemapVisitedPathToOriginalIndices(
            string responseJson, List<int> keptRowIndices, List<int> keptColIndices)
        {
            if (keptRowIndices == null || keptColIndices == null) return responseJson;

            try
            {
                JObject root = JObject.Parse(responseJson);
                JArray visitedPath = root.SelectToken("data.best_result.info.visited_path") as JArray;
                if (visitedPath == null) return responseJson;

                foreach (JToken vertexToken in visitedPath)
                {
                    JArray vertex = vertexToken as JArray;
                    if (vertex == null) continue;
                    if (vertex.Count < 2) continue;
                    // Solver vertices are 1-based within the trimmed grid. The keep lists map a
                    // 0-based trimmed index to the stored original index. Example: rowKeep [2,5,6]
                    // with vertex row 2 gives r1 = 1, which maps to 5.
                    int r1 = vertex[0].Value<int>() - 1;
                    int c1 = vertex[1].Value<int>() - 1;

                    if (r1 >= 0 && r1 < keptRowIndices.Count)
                    {
                        vertex[0] = keptRowIndices[r1];
                    }
                    if (c1 >= 0 && c1 < keptColIndices.Count)
                    {
                        vertex[1] = keptColIndices[c1];
                    }
                }
                return root.ToString();
            }
            catch
            {
                return responseJson;
            }
        }
    }
}
