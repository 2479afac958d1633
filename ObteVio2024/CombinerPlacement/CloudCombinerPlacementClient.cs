/*
 * Sends a serialized layout dump to a remote combiner-placement solver and turns its JSON reply
 * into a CombinerPlacementResult. The endpoint is fixed once at construction, from the argument,
 * an environment variable or the default. SolveDumpJsonAsync gzips the dump, posts it with a
 * bearer token over one static HttpClient, maps auth, edge-timeout and other HTTP failures to
 * distinct exception types, and hands the body to ParseResponse. The parsing helpers accept both
 * camelCase and PascalCase keys and substitute zeros, empty lists or nulls for missing values.
 * They throw only when ok is false, the solution is JSON null or no combiners come back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using ObteVio.Engineering;
using Newtonsoft.Json.Linq;

namespace ObteVio.CombinerPlacement
{
    /// <summary>
    /// Thin wrapper around the remote combiner solver.
    /// </summary>
    public sealed class CloudCombinerPlacementClient
    {
        /// <summary>
        /// Fallback used only when neither the constructor argument nor EndpointEnvironmentVariable
        /// supplies a non-blank value.
        /// </summary>
        public const string DefaultEndpoint = "https://api.combiner-solver.example/combiner-placement/solve";
        /// <summary>
        /// Read by IsEnabledFromEnvironment; the feature is opt-out, so an unset or blank variable
        /// means enabled.
        /// </summary>
        public const string EnabledEnvironmentVariable = "LEAF_COMBINER_PLACEMENT_CLOUD";
        public const string EndpointEnvironmentVariable = "LEAF_COMBINER_PLACEMENT_ENDPOINT";

        private readonly string _endpoint;
        /// <summary>
        /// Built once and reused by every instance, so the timeout and protocol settings in
        /// BuildClient apply to all solver calls.
        /// </summary>
        private static readonly HttpClient SharedClient = BuildClient();

        /// <summary>
        /// The chosen endpoint is stored once; later changes to the environment variable do not
        /// affect an existing instance.
        /// </summary>
        public CloudCombinerPlacementClient(string endpoint = null)
        {
            // A non-blank argument is used as given, without trimming, while the environment value
            // is trimmed.
            _endpoint = string.IsNullOrWhiteSpace(endpoint)
                ? ResolveEndpointFromEnvironment()
                : endpoint;
        }

        /// <summary>
        /// Only the exact words 0, false, no and off, in any case, disable the feature; values are
        /// not trimmed, so " off" or "2" count as enabled.
        /// </summary>
        public static bool IsEnabledFromEnvironment()
        {
            string raw = Environment.GetEnvironmentVariable(EnabledEnvironmentVariable);
            if (string.IsNullOrWhiteSpace(raw))
                return true;
            return !string.Equals(raw, "0", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(raw, "no", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(raw, "off", StringComparison.OrdinalIgnoreCase);
        }

        public static string ResolveEndpointFromEnvironment()
        {
            string raw = Environment.GetEnvironmentVariable(EndpointEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(raw))
                return raw.Trim();
            return DefaultEndpoint;
        }

        /// <summary>
        /// Runs from the static initializer of SharedClient, so the process-wide
        /// ServicePointManager protocol is set before the first request.
        /// </summary>
        private static HttpClient BuildClient()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Ten minutes covers the whole round trip, including the solver's run time, for every
            // request sent through this client.
            return new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        }

        /// <summary>
        /// Validates input before any network work, then compresses, posts and parses. The body is
        /// read before the status checks so that the generic failure message can include the
        /// server's text.
        /// </summary>
        public async Task<CombinerPlacementResult> SolveDumpJsonAsync(string dumpJson, string bearerToken)
        {
            if (string.IsNullOrWhiteSpace(dumpJson)) throw new ArgumentException(nameof(dumpJson));
            if (string.IsNullOrWhiteSpace(bearerToken)) throw new InvalidOperationException("Cloud combiner placement requires a Bearer token. Run LEAFLOGIN first.");

            // The bytes are gzip, so the content headers below must declare both JSON and gzip
            // encoding for the server to inflate them before parsing.
            byte[] compressed = CompressUtf8(dumpJson);
            using (HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Post, _endpoint))
            using (ByteArrayContent content = new ByteArrayContent(compressed))
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                content.Headers.ContentEncoding.Add("gzip");
                msg.Content = content;
                msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

                using (HttpResponseMessage resp = await SharedClient.SendAsync(msg).ConfigureAwait(false))
                {
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // 401 and 403 both become UnauthorizedAccessException, separate from other
                    // failures, so callers can tell the user to log in again.
                    if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                        throw new UnauthorizedAccessException("Cloud combiner placement auth failed (" + (int)resp.StatusCode + "). Run LEAFLOGIN to refresh.");
                    if (!resp.IsSuccessStatusCode)
                    {
                        // 524 has no HttpStatusCode member, so it is compared as an integer and
                        // reported as a TimeoutException.
                        if ((int)resp.StatusCode == 524)
                            throw new TimeoutException("Cloud combiner placement timed out at the edge before the solver returned. The cloud service may still be running, but the plugin did not receive a result.");

                        // Catch-all for other non-success codes; the message carries the numeric
                        // code, the enum name and the raw response body.
                        throw new Exception("Cloud combiner placement failed: " + (int)resp.StatusCode + " " + resp.StatusCode + " - " + text);
                    }

                    return ParseResponse(text);
                }
            }
        }

        /// <summary>
        /// leaveOpen keeps the MemoryStream usable after the GZipStream is disposed. Disposing it
        /// writes the gzip trailer, so ToArray must come after the inner using ends or the output
        /// would be truncated.
        /// </summary>
        private static byte[] CompressUtf8(string text)
        {
            byte[] raw = Encoding.UTF8.GetBytes(text);
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
                    gz.Write(raw, 0, raw.Length);
                return ms.ToArray();
            }
        }

        private static CombinerPlacementResult ParseResponse(string json)
        {
            JObject root = JObject.Parse(json);
            // Only an explicit JSON boolean false stops parsing; a missing ok key, true, or a
            // string such as "false" lets parsing continue.
            JToken ok = root["ok"] ?? root["Ok"];
            if (ok != null && ok.Type == JTokenType.Boolean && !ok.Value<bool>())
            {
                // The first present key among message, Message, error and Error supplies the text,
                // and the exception wording changes when none is found.
                string message = (root["message"] ?? root["Message"] ?? root["error"] ?? root["Error"])?.ToString();
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(message)
                    ? "Cloud combiner placement returned ok=false."
                    : "Cloud combiner placement returned ok=false: " + message);
            }

            // Falls back to the root object itself, so a flat response without a wrapper key also
            // parses. The null check below therefore fires only when a wrapper key is present with
            // a JSON null value.
            JToken sol = root["solution"] ?? root["Solution"] ?? root["result"] ?? root["Result"] ?? root;
            if (sol == null || sol.Type == JTokenType.Null)
                throw new InvalidOperationException("Cloud combiner placement response missing solution.");

            // DetectedAlleys is always empty here; the other members come from the solution, with
            // empty lists or null for absent keys.
            CombinerPlacementResult result = new CombinerPlacementResult
            {
                Combiners = ParseCombiners(sol["combiners"] ?? sol["Combiners"]),
                L1ToL2Assignments = ParseAssignments(sol["l1ToL2Assignments"] ?? sol["L1ToL2Assignments"]),
                AlignmentLine = ParsePolyline(sol["alignmentLine"] ?? sol["AlignmentLine"]),
                DetectedAlleys = new List<Alley>(),
                Warnings = ParseWarnings(sol["warnings"] ?? sol["Warnings"]),
                HomerunRouting = ParseHomerunRouting(sol["homerunRouting"] ?? sol["HomerunRouting"])
            };
            // A successful result always holds at least one combiner, even if every other section
            // is empty.
            if (result.Combiners == null || result.Combiners.Count == 0)
                throw new InvalidOperationException("Cloud combiner placement returned no combiners.");
            return result;
        }

        /// <summary>
        /// Entries that are not JSON objects are skipped silently. Missing numeric fields become 0,
        /// a missing rationale becomes empty, and an unknown snap value becomes Centroid.
        /// </summary>
        private static IReadOnlyList<PlacedCombiner> ParseCombiners(JToken token)
        {
            var list = new List<PlacedCombiner>();
            JArray array = token as JArray;
            if (array == null)
                return list;
            for (int i = 0; i < array.Count; i++)
            {
                JObject obj = array[i] as JObject;
                if (obj == null) continue;
                list.Add(new PlacedCombiner
                {
                    L1Number = Int(obj, "L1Number"),
                    ParentL2Number = Int(obj, "ParentL2Number"),
                    Location = Point(obj["location"] ?? obj["Location"]),
                    ServedStringIds = IntList(obj["ServedStringIds"] ?? obj["servedStringIds"]),
                    InputCountUsed = Int(obj, "InputCountUsed"),
                    InputCountSku = Int(obj, "InputCountSku"),
                    Snap = ParseSnap(String(obj, "snap") ?? String(obj, "Snap")),
                    PlacementRationale = String(obj, "PlacementRationale") ?? string.Empty,
                    StringSideVdrop = ToCitation(obj["stringSideVdrop"] ?? obj["StringSideVdrop"]),
                    TrunkVdrop = ToCitation(obj["trunkVdrop"] ?? obj["TrunkVdrop"]),
                    RoutedTrunkDistanceFt = Double(obj, "RoutedTrunkDistanceFt", "routedTrunkDistanceFt"),
                    StraightTrunkDistanceFt = Double(obj, "StraightTrunkDistanceFt", "straightTrunkDistanceFt"),
                    TrunkRoutePoints = ParsePolyline(obj["TrunkRoutePoints"] ?? obj["trunkRoutePoints"])
                });
            }
            return list;
        }

        /// <summary>
        /// Maps an object keyed by L1 number to an L2 number. For example, {"3": 1, "x": 2, "4":
        /// "2"} yields {3: 1, 4: 0}: the non-numeric key is dropped and the string value becomes 0.
        /// </summary>
        private static IReadOnlyDictionary<int, int> ParseAssignments(JToken token)
        {
            var dict = new Dictionary<int, int>();
            JObject obj = token as JObject;
            if (obj == null)
                return dict;
            foreach (JProperty prop in obj.Properties())
            {
                int key;
                if (!int.TryParse(prop.Name, out key)) continue;
                int value = prop.Value.Type == JTokenType.Integer ? prop.Value.Value<int>() : 0;
                dict[key] = value;
            }
            return dict;
        }

        /// <summary>
        /// Every element passes through Point, so malformed points become (0, 0) rather than being
        /// removed, and the list length always equals the array length.
        /// </summary>
        private static IReadOnlyList<XY> ParsePolyline(JToken token)
        {
            var list = new List<XY>();
            JArray array = token as JArray;
            if (array == null) return list;
            for (int i = 0; i < array.Count; i++)
                list.Add(Point(array[i]));
            return list;
        }

        /// <summary>
        /// Returns null when the token is not an object or the built set reports no geometry, so
        /// callers never receive an empty routing set. feederRoutes is accepted as an alias for
        /// trunkRoutes.
        /// </summary>
        private static CloudHomerunRouteSet ParseHomerunRouting(JToken token)
        {
            JObject obj = token as JObject;
            if (obj == null)
                return null;

            CloudHomerunRouteSet routing = new CloudHomerunRouteSet
            {
                AppendTrunkToInverter = BoolAny(obj, "AppendTrunkToInverter"),
                AppendSharedHubToInverter = BoolAny(obj, "AppendSharedHubToInverter"),
                StringRoutes = ParseCloudStringRoutes(obj["stringRoutes"] ?? obj["StringRoutes"]),
                TrunkRoutes = ParseCloudTrunkRoutes(obj["trunkRoutes"] ?? obj["TrunkRoutes"] ?? obj["feederRoutes"] ?? obj["FeederRoutes"])
            };
            return routing.HasGeometry ? routing : null;
        }

        private static IReadOnlyList<CloudStringRoute> ParseCloudStringRoutes(JToken token)
        {
            var list = new List<CloudStringRoute>();
            JArray array = token as JArray;
            if (array == null)
                return list;
            for (int i = 0; i < array.Count; i++)
            {
                JObject obj = array[i] as JObject;
                if (obj == null) continue;
                IReadOnlyList<XY> path = ParsePolyline(obj["path"] ?? obj["Path"] ?? obj["points"] ?? obj["Points"]);
                // A route needs at least two points to form a segment; shorter ones are dropped,
                // not padded.
                if (path == null || path.Count < 2) continue;
                list.Add(new CloudStringRoute
                {
                    StringId = IntAny(obj, "StringId"),
                    EndpointRole = StringAny(obj, "EndpointRole", "Role"),
                    IsStartHomerun = BoolAny(obj, "IsStartHomerun"),
                    L1Number = IntAny(obj, "L1Number"),
                    ParentL2Number = IntAny(obj, "ParentL2Number", "L2Number"),
                    Path = path,
                    Classification = StringAny(obj, "Classification")
                });
            }
            return list;
        }

        private static IReadOnlyList<CloudTrunkRoute> ParseCloudTrunkRoutes(JToken token)
        {
            var list = new List<CloudTrunkRoute>();
            JArray array = token as JArray;
            if (array == null)
                return list;
            for (int i = 0; i < array.Count; i++)
            {
                JObject obj = array[i] as JObject;
                if (obj == null) continue;
                // Same two-point minimum as string routes; L2Number falls back to ParentL2Number
                // when absent.
                IReadOnlyList<XY> path = ParsePolyline(obj["path"] ?? obj["Path"] ?? obj["points"] ?? obj["Points"]);
                if (path == null || path.Count < 2) continue;
                list.Add(new CloudTrunkRoute
                {
                    L1Number = IntAny(obj, "L1Number"),
                    L2Number = IntAny(obj, "L2Number", "ParentL2Number"),
                    Path = path
                });
            }
            return list;
        }

        /// <summary>
        /// Each token is converted with ToString, so a nested object becomes its JSON text; null
        /// and whitespace-only entries are skipped.
        /// </summary>
        private static IReadOnlyList<string> ParseWarnings(JToken token)
        {
            var list = new List<string>();
            JArray array = token as JArray;
            if (array == null)
                return list;
            for (int i = 0; i < array.Count; i++)
            {
                string s = array[i] == null ? null : array[i].ToString();
                if (!string.IsNullOrWhiteSpace(s))
                    list.Add(s);
            }
            return list;
        }

        private static IReadOnlyList<int> IntList(JToken token)
        {
            var list = new List<int>();
            JArray array = token as JArray;
            if (array == null)
                return list;
            for (int i = 0; i < array.Count; i++)
                list.Add(array[i].Value<int>());
            return list;
        }

        /// <summary>
        /// Accepts [x, y] arrays, ignoring extra elements, or {x, y} / {X, Y} objects; anything
        /// else gives (0, 0). For example, [3.5, null, 9] yields (3.5, 0).
        /// </summary>
        private static XY Point(JToken token)
        {
            JArray array = token as JArray;
            if (array != null && array.Count >= 2)
                return new XY(array[0] == null || array[0].Type == JTokenType.Null ? 0.0 : array[0].Value<double>(),
                              array[1] == null || array[1].Type == JTokenType.Null ? 0.0 : array[1].Value<double>());
            JObject obj = token as JObject;
            if (obj == null)
                return new XY(0, 0);
            return new XY(Double(obj, "x", "X"), Double(obj, "y", "Y"));
        }

        /// <summary>
        /// JSON null or a missing token gives null; anything else is deserialized with Newtonsoft's
        /// default member mapping.
        /// </summary>
        private static NecCitation ToCitation(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                return null;
            return token.ToObject<NecCitation>();
        }

        /// <summary>
        /// Parsing ignores case, and null is treated as empty, which fails to parse and therefore
        /// falls back to Centroid.
        /// </summary>
        private static SnapSource ParseSnap(string value)
        {
            SnapSource parsed;
            return Enum.TryParse(value ?? string.Empty, true, out parsed) ? parsed : SnapSource.Centroid;
        }

        private static int Int(JObject obj, string name)
        {
            JToken t = Get(obj, name);
            return t != null && t.Type != JTokenType.Null ? t.Value<int>() : 0;
        }

        /// <summary>
        /// Unlike Int and String, this tries only the two given names and does not derive a
        /// camelCase variant.
        /// </summary>
        private static double Double(JObject obj, string nameA, string nameB)
        {
            JToken t = obj[nameA] ?? obj[nameB];
            return t != null && t.Type != JTokenType.Null ? t.Value<double>() : 0.0;
        }

        private static string String(JObject obj, string name)
        {
            JToken t = Get(obj, name);
            return t != null && t.Type != JTokenType.Null ? t.ToString() : null;
        }

        /// <summary>
        /// Tries each name in order and returns the first value that is an integer or whose text
        /// parses as one. An unparseable value moves on to the next name, so StringId "abc" with no
        /// alias gives 0.
        /// </summary>
        private static int IntAny(JObject obj, params string[] names)
        {
            if (obj == null || names == null)
                return 0;
            for (int i = 0; i < names.Length; i++)
            {
                JToken t = Get(obj, names[i]);
                if (t == null || t.Type == JTokenType.Null)
                    continue;
                if (t.Type == JTokenType.Integer)
                    return t.Value<int>();
                int parsed;
                if (int.TryParse(t.ToString(), out parsed))
                    return parsed;
            }
            return 0;
        }

        /// <summary>
        /// Returns at the first recognized boolean, integer or word. Unrecognized text such as
        /// "maybe" falls through to the next name and finally to false.
        /// </summary>
        private static bool BoolAny(JObject obj, params string[] names)
        {
            if (obj == null || names == null)
                return false;
            for (int i = 0; i < names.Length; i++)
            {
                JToken t = Get(obj, names[i]);
                if (t == null || t.Type == JTokenType.Null)
                    continue;
                if (t.Type == JTokenType.Boolean)
                    return t.Value<bool>();
                if (t.Type == JTokenType.Integer)
                    return t.Value<int>() != 0;
                string s = t.ToString();
                if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s, "yes", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s, "on", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s, "1", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s, "no", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s, "off", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s, "0", StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Whitespace-only values are skipped so a later alias can win. For example, EndpointRole
        /// "" with Role "start" returns "start".
        /// </summary>
        private static string StringAny(JObject obj, params string[] names)
        {
            if (obj == null || names == null)
                return null;
            for (int i = 0; i < names.Length; i++)
            {
                string s = String(obj, names[i]);
                if (!string.IsNullOrWhiteSpace(s))
                    return s;
            }
            return null;
        }

        /// <summary>
        /// Every Int, String, IntAny, BoolAny and StringAny lookup goes through here, giving the
        /// exact name priority over its camelCase form.
        /// </summary>
        private static JToken Get(JObject obj, string name)
        {
            if (obj == null)
                return null;
            // Lowercases only the first character, so "L1Number" becomes "l1Number"; a null or
            // empty name is passed through unchanged.
            string camel = string.IsNullOrEmpty(name) ? name : name.Substring(0, 1).ToLowerInvariant() + name.Substring(1);
            return obj[name] ?? obj[camel];
        }
    }
}
