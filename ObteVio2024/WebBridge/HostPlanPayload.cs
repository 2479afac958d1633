/*
 * Validates a JSON object and turns it into an immutable HostPlanPayload holding plan text, its
 * claimed SHA-256 digest, a drawing store id, a parent and result version pair, a result version
 * id and a result content digest. TryRead checks only shape, types and ranges and never hashes the
 * text. Callers must call DigestMatches separately to confirm that PlanText hashes to PlanSha256.
 * HostPlanApplyResult is a read-only list of handle strings.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ObteVio.WebBridge
{
    public sealed class HostPlanApplyResult
    {
        public System.Collections.Generic.IReadOnlyList<string> CreatedHandles { get; }
        public HostPlanApplyResult(System.Collections.Generic.IEnumerable<string> createdHandles)
        {
            // Copies the input into an array and wraps it read-only, so later changes to the
            // caller's sequence do not show through. A null input yields an empty list.
            CreatedHandles = Array.AsReadOnly((createdHandles ?? Enumerable.Empty<string>()).ToArray());
        }
    }

    public sealed class HostPlanPayload
    {
        public string PlanText { get; }
        public string PlanSha256 { get; }
        public string DrawingStoreId { get; }
        public long ParentVersion { get; }
        public long ResultVersion { get; }
        public Guid ResultDrawingVersionId { get; }
        public string ResultContentSha256 { get; }

        private HostPlanPayload(string text, string digest, long parent, long result, Guid resultId, string drawingStoreId, string resultContentSha256)
        {
            PlanText = text;
            PlanSha256 = digest;
            ParentVersion = parent;
            ResultVersion = result;
            ResultDrawingVersionId = resultId;
            DrawingStoreId = drawingStoreId;
            ResultContentSha256 = resultContentSha256;
        }

        /// <summary>
        /// Synchronously validates and destructures an already delivered payload.
        /// Malformed data is rejected before any drawing mutation.
        /// </summary>
        public static bool TryRead(JObject payload, out HostPlanPayload plan)
        {
            plan = null;
            string[] keys = { "planText", "planSha256", "parentVersion", "resultVersion", "resultDrawingVersionId", "drawingStoreId", "resultContentSha256" };
            // JObject keys are unique, so requiring all seven keys and a count of seven also
            // rejects any extra property.
            if (payload == null || payload.Count != keys.Length || keys.Any(key => payload[key] == null))
            {
                return false;
            }
            if (payload["drawingStoreId"].Type != JTokenType.String ||
                !HostSyncPayload.IsDrawingStoreId(payload.Value<string>("drawingStoreId")))
            {
                return false;
            }
            if (payload["planText"].Type != JTokenType.String || payload["planSha256"].Type != JTokenType.String)
            {
                return false;
            }
            string text = payload.Value<string>("planText");
            string digest = payload.Value<string>("planSha256");
            if (payload["resultContentSha256"].Type != JTokenType.String)
            {
                return false;
            }
            string resultDigest = payload.Value<string>("resultContentSha256");
            // Both digests must be exactly 64 lowercase hex characters. IsHex accepts either case,
            // so uppercase A–F is rejected separately.
            if (!LeafMutationPlan.IsHex(resultDigest, 64, 64) ||
                resultDigest.Any(c => c >= 'A' && c <= 'F'))
            {
                return false;
            }
            // Plan text must hold 1 to 4,194,304 characters. Characters above 127 are allowed only
            // when the text starts with the version-3 header line.
            if (text.Length < 1 || text.Length > 4194304 ||
                (!text.StartsWith("LEAF_MUTATION_PLAN|3\n", StringComparison.Ordinal) && text.Any(c => c > 127)) ||
                !LeafMutationPlan.IsHex(digest, 64, 64) || digest.Any(c => c >= 'A' && c <= 'F'))
            {
                return false;
            }
            long parent;
            long result;
            // NumberStyles.None rejects a sign, so negative versions fail to parse. Excluding
            // long.MaxValue keeps parent + 1 from overflowing. For example, parent 7 requires
            // result 8.
            if (payload["parentVersion"].Type != JTokenType.Integer ||
                payload["resultVersion"].Type != JTokenType.Integer ||
                !long.TryParse(payload["parentVersion"].ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out parent) ||
                !long.TryParse(payload["resultVersion"].ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out result) ||
                parent < 1 || parent == long.MaxValue || result != parent + 1)
            {
                return false;
            }
            var rawId = payload["resultDrawingVersionId"];
            Guid resultId;
            // The id may be a JSON string or a Guid token, and the all-zero Guid is refused.
            if ((rawId.Type != JTokenType.String && rawId.Type != JTokenType.Guid) ||
                !Guid.TryParse(rawId.ToString(), out resultId) || resultId == Guid.Empty)
            {
                return false;
            }
            plan = new HostPlanPayload(text, digest, parent, result, resultId, payload.Value<string>("drawingStoreId"), resultDigest);
            return true;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of PlanText and formats them as lowercase hex without dashes, the
        /// same form TryRead requires of PlanSha256. It then compares the two strings ordinally.
        /// </summary>
        public bool DigestMatches()
        {
            using (var sha = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(PlanText);
                string actual = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                return string.Equals(PlanSha256, actual, StringComparison.Ordinal);
            }
        }
    }
}
