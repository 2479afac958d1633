/*
 * Posts a snake-walk request as JSON to a fixed cloud endpoint with a bearer token, and
 * deserializes the JSON reply into the nested response types. Every call shares one HttpClient,
 * which is built on first use of the class; building it also sets the process-wide TLS protocol.
 * The nested classes map to wire names through JsonProperty attributes, so C# names can differ
 * from the JSON keys. SnakeWalkOutcome.Classify later sorts the returned SnakeWalkResponse.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// HTTP client for the cloud /snake-walk endpoint.
    /// Caller owns the bearer token.
    /// </summary>
    public sealed class SnakeWalkerClient
    {
        /// Make sure the process is using TLS 1.2: .NET on some machines
        /// negotiates older protocols, which surfaces as an opaque network error.
        private static readonly HttpClient SharedClient = BuildClient();

        /// <summary>
        /// Runs once, from the static field initializer. Assigning SecurityProtocol replaces the
        /// protocol setting for every ServicePointManager-based connection in the process, not only
        /// this client's. The nine-minute timeout applies to each SendAsync on the shared client.
        /// </summary>
        private static HttpClient BuildClient()
        {
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12;
            return new HttpClient { Timeout = TimeSpan.FromMinutes(9) };
        }
        public const string Endpoint = "https://api.solar-cloud.example/snake-walk";

        /// <summary>
        /// Submit a snake-walk request. Throws HttpRequestException on non-2xx.
        /// </summary>
        public static async Task<SnakeWalkResponse> SubmitAsync(SnakeWalkRequest request, string bearerToken)
        {
            // Both checks run before any serialization or network work, so bad arguments fail
            // without a request being sent.
            if (request == null) throw new ArgumentNullException("request");
            if (string.IsNullOrEmpty(bearerToken))
                throw new InvalidOperationException("Snake-walker requires an Auth0 bearer token. Run LEAFLOGIN.");

            string json = JsonConvert.SerializeObject(request);
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                var req = new HttpRequestMessage(HttpMethod.Post, Endpoint);
                req.Content = content;
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);

                // With ConfigureAwait(false) the continuation may resume off the caller's
                // synchronization context, so code after the await should not assume it is back on
                // the calling thread.
                HttpResponseMessage response = await SharedClient.SendAsync(req).ConfigureAwait(false);
                // A non-2xx status becomes an HttpRequestException whose message holds the numeric
                // status, the reason phrase and the raw body, e.g. "snake-walk failed: 401
                // Unauthorized - " followed by the server's text.
                if (!response.IsSuccessStatusCode)
                {
                    string err = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new HttpRequestException(
                        string.Format("snake-walk failed: {0} {1} - {2}",
                            (int)response.StatusCode, response.ReasonPhrase, err));
                }

                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A literal null body deserializes to null rather than throwing, and Classify
                // reports that as EmptyResponse. Malformed JSON throws a JsonException instead.
                return JsonConvert.DeserializeObject<SnakeWalkResponse>(body);
            }
        }

        public sealed class SnakeWalkRequest
        {
            [JsonProperty("fixture")] public FixturePayload Fixture { get; set; }
            [JsonProperty("options")] public SnakeWalkOptions Options { get; set; }
        }

        public sealed class FixturePayload
        {
            [JsonProperty("panelsPerString")] public int PanelsPerString { get; set; }
            [JsonProperty("drawing")] public DrawingMeta Drawing { get; set; }
            /// <summary>
            /// Groups use the input type of CloudAutofillClient, so group entries serialize with
            /// that type's JSON names.
            /// </summary>
            [JsonProperty("groups")] public List<CloudAutofillClient.GroupInput> Groups { get; set; }
        }

        public sealed class DrawingMeta
        {
            [JsonProperty("panelWidth")] public double PanelWidth { get; set; }
            [JsonProperty("panelHeight")] public double PanelHeight { get; set; }
            [JsonProperty("units")] public string Units { get; set; }
        }

        public sealed class SnakeWalkOptions
        {
            /// <summary>
            /// Sent as 1.5 unless the caller sets it.
            /// </summary>
            [JsonProperty("threshold")] public double Threshold { get; set; } = 1.5;
        }

        public sealed class SnakeWalkResponse
        {
            [JsonProperty("strings")] public List<SnakeString> Strings { get; set; }
            [JsonProperty("stats")] public SnakeWalkStats Stats { get; set; }
        }

        public sealed class SnakeString
        {
            [JsonProperty("type")] public string Type { get; set; }
            [JsonProperty("string_idx")] public int StringIdx { get; set; }
            [JsonProperty("panels")] public List<string> Panels { get; set; }
            [JsonProperty("length")] public int Length { get; set; }
            [JsonProperty("donor_group")] public string DonorGroup { get; set; }
            [JsonProperty("receiver_group")] public string ReceiverGroup { get; set; }
            [JsonProperty("group")] public string Group { get; set; }
        }

        public sealed class SnakeWalkStats
        {
            [JsonProperty("fails")] public int Fails { get; set; }
            [JsonProperty("feasible_groups")] public int FeasibleGroups { get; set; }
            [JsonProperty("total_groups")] public int TotalGroups { get; set; }
            [JsonProperty("wired_panels")] public int WiredPanels { get; set; }
            [JsonProperty("panels_total")] public int PanelsTotal { get; set; }
            [JsonProperty("wired_pct")] public double WiredPct { get; set; }
            [JsonProperty("n_jumper_strings")] public int NJumperStrings { get; set; }
            [JsonProperty("n_native_picker_strings")] public int NNativePickerStrings { get; set; }
            [JsonProperty("n_native_solver_strings")] public int NNativeSolverStrings { get; set; }
            [JsonProperty("elapsed_s")] public double ElapsedS { get; set; }
        }
    }
}
