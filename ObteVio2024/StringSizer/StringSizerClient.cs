/*
 * Produces string-length results for a sizing request in one of two ways. SendAsync serialises the
 * request to JSON, posts it with a bearer token through the retry helper and the shared
 * HttpClient, and deserialises the reply into FunctionResults; a non-success status becomes an
 * exception. Simulate makes no network call. It fills module parameters from the catalog when the
 * request has none, computes a cold-weather open-circuit voltage, and derives every scenario's
 * string length from one base length, labelling each result as synthetic.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using StringSizerReq = global::ObteVio.StringSizer.StringSizerRequest;

namespace ObteVio.StringSizer
{
    public sealed class StringSizerClient
    {
        public const string Endpoint = "https://api.pvsizing.example/string-length";

        /// <summary>
        /// One HttpClient serves every instance and call, and its ten-minute timeout applies to
        /// each send made through it.
        /// </summary>
        static readonly HttpClient SharedClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(10)
        };

        public async Task<FunctionResults> SendAsync(StringSizerReq request, string bearerToken)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (string.IsNullOrEmpty(bearerToken))
                throw new InvalidOperationException("StringSizer requires a Bearer auth token. Run LEAFLOGIN first.");

            // Serialised once, outside the lambda. The lambda builds fresh content and a fresh
            // HttpRequestMessage every time it runs, because a request message cannot be sent
            // twice.
            string json = JsonConvert.SerializeObject(request);
            using (var resp = await ObteVio.CloudRetryPolicy.SendWithBackoffAsync(
                async () =>
                {
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    using (var req = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = content })
                    {
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                        return await SharedClient.SendAsync(req).ConfigureAwait(false);
                    }
                }).ConfigureAwait(false))
            {
                // The body is read before the status check so that failure messages can include
                // it.
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    string detail = string.Format("{0} {1} - {2}",
                        (int)resp.StatusCode, resp.StatusCode, body);
                    // The detail holds the numeric code, the status name and the body. When the
                    // helper judges it a transient overload, its server-busy message is thrown
                    // instead of the generic failure.
                    if (ObteVio.CloudRetryPolicy.IsLikelyTransientOverloadMessage(detail))
                        throw new Exception(
                            ObteVio.CloudRetryPolicy.BuildServerBusyFailureMessage(
                                "StringSizer", detail));
                    throw new Exception("StringSizer call failed: " + detail);
                }

                return JsonConvert.DeserializeObject<FunctionResults>(body);
            }
        }

        public FunctionResults Simulate(StringSizerReq request)
        {
            var mp = request.module_parameters ?? ModuleCatalog.Lookup(request.module_name, 0);
            double vocRef = mp.V_oc_ref, iscRef = mp.I_sc_ref, vmpRef = mp.V_mp_ref, impRef = mp.I_mp_ref;
            // An STC of zero or less falls back to V_mp × I_mp, and a non-positive cell count is
            // reported as 144.
            double stc = mp.STC > 0 ? mp.STC : (vmpRef * impRef);
            double alpha = mp.alpha_sc;
            int cells = mp.N_s > 0 ? mp.N_s : 144;
            double beta = mp.beta_oc;

            double maxV = 1500.0;
            // A blank or unparsable max_voltage keeps 1500 V; TryParse uses the current culture.
            if (!string.IsNullOrEmpty(request.max_voltage) &&
                double.TryParse(request.max_voltage, out double parsed)) maxV = parsed;

            double cold = -20.0;
            // beta_oc is in percent per degree, so it is divided by 100; -0.27 is used when it is
            // zero. Example: V_oc 45.7 V with beta -0.24 gives 45.7 × (1 + 0.0024 × 45) = 50.64 V
            // at -20 °C.
            double dV = (beta != 0.0 ? beta : -0.27) / 100.0;
            double vocCold = vocRef * (1.0 + dV * (cold - 25.0));

            // The longest string whose cold V_oc stays at or under the limit, and never below 1.
            // For 1500 / 50.64, that is 29 modules.
            int strLen = Math.Max(1, (int)Math.Floor(maxV / vocCold));

            // The scenarios differ only by offsets from the base length, giving 28, 29, 30, 29, 30
            // and 31 in the example; the conservative length is 0 when the base is 1.
            var results = new FunctionResults
            {
                cells = cells,
                voc = vocRef,
                isc = iscRef,
                pmp = stc,
                vmp = vmpRef,
                imp = impRef,
                bpmp = 0,
                bvoc = 0,
                alphasc = alpha,
                mintemp = cold,
                simulation_results = new SimulationResults
                {
                    standard     = MakeSim("Standard",     vocCold, strLen,     maxV),
                    conservative = MakeSim("Conservative", vocCold, strLen - 1, maxV),
                    day          = MakeSim("Day-Temp",     vocCold, strLen + 1, maxV),
                    nsrdb        = MakeSim("NSRDB",        vocCold, strLen,     maxV),
                    ashrae1      = MakeSim("ASHRAE 1%",    vocCold, strLen + 1, maxV),
                    ashrae2      = MakeSim("ASHRAE 2%",    vocCold, strLen + 2, maxV),
                }
            };

            return results;
        }

        /// <summary>
        /// Cell temperature and irradiance are fixed, and the design voltage is the limit truncated
        /// to an integer.
        /// </summary>
        private static SimulationResult MakeSim(string conditions, double vocCold, int stringLen, double maxV)
        {
            return new SimulationResult
            {
                Conditions        = conditions,
                max_module_voltage = vocCold,
                string_design_voltage = (int)maxV,
                safety_facotr     = 1.0,
                string_length     = stringLen,
                cellTemp          = -20.0,
                poaIrradiance     = 1000.0,
                short_note        = $"SYNTHETIC: harness Simulate() - {stringLen} modules at maxV={maxV}, V_oc_cold={vocCold:F1}",
                long_note         = "This result was generated by StringSizerClient.Simulate() because the harness does not have a Bearer token to call api.pvsizing.example/string-length. The numbers are physically plausible but not authoritative - never use them for a real design. Run interactively for real results."
            };
        }
    }
}
