/*
 * Handles a browser session before a drawing is bound. Ready produces the handshake object,
 * TryRead accepts one signed envelope and turns it into a HostDocumentIdentity, and CreateResult
 * produces the signed reply. Every incoming message must come from the session's allowed origin,
 * deserialize strictly and pass BridgeVerifier against this document's fingerprint and the unbound
 * revision. It must then be either a drawing.bind_grant, checked by BindingGrantVerifier, or a
 * drawing.bind that carries the identity directly in its payload; RequireServerBindingGrant can
 * switch off the drawing.bind path.
 */
using System;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.WebBridge
{
    /// <summary>
    /// Verifies and emits the unbound host-to-browser binding messages.
    /// A fingerprint identifies the object; only a server grant creates authority.
    /// </summary>
    public sealed class SignedDrawingBindingTransport
    {
        /// <summary>
        /// The verifier expects this revision, and CreateResult stamps it on outgoing envelopes,
        /// while no drawing version is bound.
        /// </summary>
        public const string UnboundRevision =
            "00000000-0000-0000-0000-000000000000";

        private readonly BridgeSession _session;
        private readonly BridgeVerifier _verifier;
        private readonly string _documentFingerprint;
        /// <summary>
        /// Null when none is supplied; TryRead then rejects every grant message with
        /// untrusted_origin.
        /// </summary>
        private readonly BindingGrantTrust _grantTrust;

        public string SessionId => _session.SessionId;
        public bool AdvertiseBindingGrant { get; }
        public bool RequireServerBindingGrant { get; }

        public SignedDrawingBindingTransport(BridgeSession session,
            string documentFingerprint,
            BindingGrantTrust? grantTrust = null,
            bool advertiseBindingGrant = false,
            bool requireServerBindingGrant = false)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            // The fingerprint must be "sha256:" plus 64 lowercase hex digits, and it is checked
            // before the verifier is built from it.
            if (!IsFingerprint(documentFingerprint))
            {
                throw new ArgumentException(
                    "a SHA-256 document fingerprint is required",
                    nameof(documentFingerprint));
            }
            _documentFingerprint = documentFingerprint;
            _verifier = new BridgeVerifier(session,
                documentFingerprint,
                UnboundRevision);
            _grantTrust = grantTrust;
            AdvertiseBindingGrant = advertiseBindingGrant;
            RequireServerBindingGrant = requireServerBindingGrant;
        }

        public JObject Ready(DateTimeOffset connectedAt)
        {
            // The handshake carries the session's base64 key, nonce and allowed origin, along with
            // the fingerprint and the unbound revision.
            var ready = JObject.FromObject(new
            {
                type = "host_bridge_unbound",
                transportVersion = "leaf.web-bridge.v1",
                protocol = "leaf.platform.v1alpha1",
                sessionId = _session.SessionId,
                nonce = _session.Nonce,
                allowedOrigin = _session.AllowedOrigin,
                sessionKey = Convert.ToBase64String(_session.SessionKey),
                connectedAt,
                documentFingerprint = _documentFingerprint,
                drawingRevision = UnboundRevision
            });
            // bindingGrantVersion is added, as the integer 1, only when grants are advertised.
            if (AdvertiseBindingGrant)
            {
                ready["bindingGrantVersion"] = 1;
            }
            return ready;
        }

        /// <summary>
        /// Overload for callers that need only the identity; the grant and expiry are discarded.
        /// </summary>
        public bool TryRead(string json,
            Uri? source,
            DateTimeOffset now,
            out HostDocumentIdentity? identity,
            out string? reason) =>
            TryRead(json, source, now, out identity, out _, out _, out reason);

        public bool TryRead(string json,
            Uri? source,
            DateTimeOffset now,
            out HostDocumentIdentity? identity,
            out VerifiedBindingGrant? grant,
            out DateTimeOffset expiresAt,
            out string? reason)
        {
            // Any exception that escapes the core path, including from the verifier or the grant
            // checks, becomes invalid_binding with every output reset.
            try { return TryReadCore(json, source, now, out identity, out grant, out expiresAt, out reason); }
            catch (Exception)
            {
                identity = null; grant = null; expiresAt = default;
                reason = "invalid_binding"; return false;
            }
        }

        private bool TryReadCore(string json,
            Uri? source,
            DateTimeOffset now,
            out HostDocumentIdentity? identity,
            out VerifiedBindingGrant? grant,
            out DateTimeOffset expiresAt,
            out string? reason)
        {
            // Outputs start cleared, so every early return leaves them null or default.
            identity = null;
            grant = null;
            expiresAt = default;
            reason = null;
            // The origin is checked before the body is parsed.
            if (!SameOrigin(source, _session.AllowedOrigin))
            {
                reason = "source_origin_mismatch";
                return false;
            }
            if (string.IsNullOrWhiteSpace(json))
            {
                reason = "invalid_envelope";
                return false;
            }
            BridgeEnvelope envelope;
            try
            {
                // Unknown envelope properties raise a JsonException, reported as invalid_envelope.
                // DateParseHandling.None keeps date-like payload strings as string tokens, which
                // the string-type checks below require.
                envelope = JsonConvert.DeserializeObject<BridgeEnvelope>(
                    json,
                    new JsonSerializerSettings
                    {
                        MissingMemberHandling = MissingMemberHandling.Error,
                        DateParseHandling = DateParseHandling.None
                    })!;
            }
            catch (JsonException)
            {
                reason = "invalid_envelope";
                return false;
            }
            // Verification runs before the verb is looked at, so any rejection reason from the
            // verifier is reported ahead of a verb or payload reason.
            BridgeVerification verification = _verifier.Verify(envelope, now);
            if (verification.Status != BridgeVerificationStatus.Accepted)
            {
                reason = verification.Reason;
                return false;
            }
            // The grant verb is handled before the drawing.bind check and is not affected by
            // RequireServerBindingGrant.
            if (envelope.Verb == "drawing.bind_grant")
            {
                if (_grantTrust == null)
                {
                    reason = "untrusted_origin"; return false;
                }
                JObject? grantPayload = envelope.Payload;
                // The payload must have exactly one property, and it must be a string named grant;
                // a payload with grant plus any extra property fails on the count.
                if (grantPayload == null ||
                    grantPayload.Properties().Count() != 1 ||
                    grantPayload["grant"] is not JValue { Type: JTokenType.String })
                {
                    reason = "invalid_binding_grant_payload"; return false;
                }
                // SessionId must be a hyphenated 36-character GUID so that the grant context can
                // be built from it.
                if (!Guid.TryParseExact(_session.SessionId, "D", out Guid sessionId))
                {
                    reason = "session_mismatch";
                    return false;
                }
                if (!BindingGrantVerifier.TryVerify((string)grantPayload["grant"],
                    _grantTrust,
                    new BindingGrantContext(sessionId, _documentFingerprint),
                    now,
                    out grant,
                    out reason))
                {
                    return false;
                }
                // Exp is read as Unix seconds, and on this path every identity field comes from
                // the verified grant rather than from the envelope.
                expiresAt = DateTimeOffset.FromUnixTimeSeconds(grant.Exp);
                identity = new HostDocumentIdentity(grant.PlatformTenantId,
                    grant.ProjectId,
                    grant.DrawingId,
                    grant.DrawingVersionId,
                    grant.DocumentFingerprint);
                return true;
            }
            // Apart from the grant verb, only drawing.bind is accepted while unbound.
            if (envelope.Verb != "drawing.bind")
            {
                reason = "unbound_verb_not_allowed";
                return false;
            }
            // When this is set, binding by payload identity is refused even if the payload is
            // valid.
            if (RequireServerBindingGrant)
            {
                reason = "binding_grant_required";
                return false;
            }
            JObject? payload = envelope.Payload;
            string[] required =
            {
                "platformTenantId",
                "projectId",
                "drawingId",
                "drawingVersionId",
                "documentFingerprint"
            };
            // The payload must hold exactly these five names, in any order, each as a JSON string.
            // The four ids must parse as hyphenated GUIDs other than Guid.Empty, and the
            // fingerprint must equal this transport's fingerprint ordinally. Any single failure
            // gives the same invalid_binding reason.
            if (payload == null ||
                !payload.Properties().Select(value => value.Name).OrderBy(value => value, StringComparer.Ordinal)
                    .SequenceEqual(required.OrderBy(value => value, StringComparer.Ordinal)) ||
                payload.Properties().Any(value => value.Value is not JValue { Type: JTokenType.String }) ||
                !Guid.TryParseExact(payload.Value<string>("platformTenantId"), "D", out Guid tenantId) ||
                !Guid.TryParseExact(payload.Value<string>("projectId"), "D", out Guid projectId) ||
                !Guid.TryParseExact(payload.Value<string>("drawingId"), "D", out Guid drawingId) ||
                !Guid.TryParseExact(payload.Value<string>("drawingVersionId"), "D", out Guid versionId) ||
                tenantId == Guid.Empty || projectId == Guid.Empty ||
                drawingId == Guid.Empty || versionId == Guid.Empty ||
                !string.Equals(payload.Value<string>("documentFingerprint"),
                    _documentFingerprint,
                    StringComparison.Ordinal))
            {
                reason = "invalid_binding";
                return false;
            }
            identity = new HostDocumentIdentity(tenantId,
                projectId,
                drawingId,
                versionId,
                _documentFingerprint);
            // On this path the expiry comes from the verified envelope, whereas the grant path
            // uses the grant's own Exp.
            expiresAt = envelope.ExpiresAt;
            return true;
        }

        /// <summary>
        /// Builds the reply to a bind attempt, valid for one minute from now and carrying a fresh
        /// message id, then signs it with the session key.
        /// </summary>
        public BridgeEnvelope CreateResult(bool accepted,
            string? reason,
            DateTimeOffset now)
        {
            var envelope = new BridgeEnvelope
            {
                ProtocolVersion = "leaf.web-bridge.v1",
                SessionId = _session.SessionId,
                MessageId = Guid.NewGuid().ToString("D"),
                IssuedAt = now,
                ExpiresAt = now.AddMinutes(1),
                Origin = _session.AllowedOrigin,
                Verb = "drawing.bind_result",
                DrawingFingerprint = _documentFingerprint,
                DrawingRevision = UnboundRevision,
                Payload = JObject.FromObject(new
                {
                    accepted,
                    reason
                })
            };
            // Signing happens after every field is set, so it must stay the last step before
            // returning.
            BridgeSigner.Sign(envelope, _session.SessionKey);
            return envelope;
        }

        /// <summary>
        /// The length of 71 is 7 characters for "sha256:" plus 64 hex digits; uppercase hex and any
        /// other characters are rejected.
        /// </summary>
        private static bool IsFingerprint(string? value) =>
            value != null
            && value.Length == 71
            && value.StartsWith("sha256:", StringComparison.Ordinal)
            && value.Skip(7).All(character =>
                (character is >= '0' and <= '9') ||
                (character is >= 'a' and <= 'f'));

        /// <summary>
        /// Compares only scheme, host and port; path and query are ignored.
        /// </summary>
        private static bool SameOrigin(Uri? source, string allowedOrigin)
        {
            // A missing or relative source, or an allowed origin that is not an absolute URI,
            // fails the check.
            if (source is null || !source.IsAbsoluteUri ||
                !Uri.TryCreate(allowedOrigin, UriKind.Absolute, out Uri? allowed))
            {
                return false;
            }
            // Scheme and host are compared case-insensitively. Uri reports a scheme's default port
            // when none is written, so an explicit default port matches an omitted one.
            return string.Equals(source.Scheme,
                       allowed.Scheme,
                       StringComparison.OrdinalIgnoreCase)
                && string.Equals(source.Host,
                    allowed.Host,
                    StringComparison.OrdinalIgnoreCase)
                && source.Port == allowed.Port;
        }
    }
}
