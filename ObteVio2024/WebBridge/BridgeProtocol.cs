/*
 * Defines the wire shape of a bridge message and the outcome object its verifier returns.
 * BridgeSigner signs every envelope field except Signature, and BridgeVerifier compares those
 * fields to its session and drawing.
 */
using System;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.WebBridge
{
    public sealed class BridgeEnvelope
    {
        /// <summary>
        /// Required.Always makes Json.NET deserialization throw when the property is absent or
        /// null.
        /// </summary>
        [JsonProperty("protocolVersion", Required = Required.Always)]
        public string ProtocolVersion { get; set; }

        [JsonProperty("sessionId", Required = Required.Always)]
        public string SessionId { get; set; }

        [JsonProperty("messageId", Required = Required.Always)]
        public string MessageId { get; set; }

        /// <summary>
        /// Signed in UTC round-trip form, so the same instant written with a different offset
        /// produces the same signature.
        /// </summary>
        [JsonProperty("issuedAt", Required = Required.Always)]
        public DateTimeOffset IssuedAt { get; set; }

        [JsonProperty("expiresAt", Required = Required.Always)]
        public DateTimeOffset ExpiresAt { get; set; }

        [JsonProperty("origin", Required = Required.Always)]
        public string Origin { get; set; }

        [JsonProperty("verb", Required = Required.Always)]
        public string Verb { get; set; }

        [JsonProperty("drawingFingerprint", Required = Required.Always)]
        public string DrawingFingerprint { get; set; }

        [JsonProperty("drawingRevision", Required = Required.Always)]
        public string DrawingRevision { get; set; }

        [JsonProperty("payload", Required = Required.Always)]
        public JObject Payload { get; set; }

        /// <summary>
        /// Lowercase hex HMAC-SHA256, 64 characters, and never part of the signed bytes.
        /// </summary>
        [JsonProperty("signature", Required = Required.Always)]
        public string Signature { get; set; }
    }

    public sealed class BridgeVerification
    {
        public BridgeVerificationStatus Status { get; }
        public string Reason { get; }

        /// <summary>
        /// The constructor is internal, so outside this assembly outcomes come only from code
        /// inside it.
        /// </summary>
        internal BridgeVerification(BridgeVerificationStatus status, string reason)
        {
            Status = status;
            Reason = reason;
        }
    }
}
