/*
 * Handles browser messages once a session is bound to a HostDocumentIdentity. Ready produces the
 * handshake with the identity, tool capabilities and an optional pipe endpoint. TryRead turns a
 * signed envelope into a HostCommand, CreateEvent signs outgoing events, and the Matches overloads
 * test callbacks and selection events against the bound identity. TryRead accepts six verbs,
 * requires a matching command action for some of them and runs HostCommandValidator. Last, it
 * rejects commands addressed to another tenant, project, drawing or drawing version.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.WebBridge
{
    /// <summary>
    /// Bridges verified browser envelopes to the existing host command validator.
    /// It admits only the selection/focus verb and reports its document identity.
    /// </summary>
    public sealed class SignedHostCommandTransport
    {
        private readonly BridgeSession _session;
        private readonly BridgeVerifier _verifier;
        private readonly HostDocumentIdentity _identity;

        public SignedHostCommandTransport(BridgeSession session,
            HostDocumentIdentity identity)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _identity = identity ?? throw new ArgumentNullException(nameof(identity));
            // The bound drawing version id, in hyphenated form, is the revision the verifier
            // checks; it replaces the unbound revision used before binding.
            _verifier = new BridgeVerifier(session,
                identity.DocumentFingerprint,
                identity.DrawingVersionId.ToString("D"));
        }

        public JObject Ready(DateTimeOffset connectedAt,
            BridgeHostEndpoint? bridgeEndpoint = null)
        {
            var ready = JObject.FromObject(new
            {
                type = "host_bridge_ready",
                transportVersion = "leaf.web-bridge.v1",
                protocol = "leaf.platform.v1alpha1",
                sessionId = _session.SessionId,
                nonce = _session.Nonce,
                allowedOrigin = _session.AllowedOrigin,
                sessionKey = Convert.ToBase64String(_session.SessionKey),
                connectedAt,
                platformTenantId = _identity.PlatformTenantId,
                projectId = _identity.ProjectId,
                drawingId = _identity.DrawingId,
                drawingVersionId = _identity.DrawingVersionId,
                documentFingerprint = _identity.DocumentFingerprint
            });
            // Capabilities are added after FromObject, as a separate property of the ready object.
            ready["capabilities"] = HostToolBridge.Capabilities;
            // The bridgeEndpoint property appears only when an endpoint is passed.
            if (bridgeEndpoint != null)
            {
                ready["bridgeEndpoint"] = JObject.FromObject(new
                {
                    pipeName = bridgeEndpoint.PipeName,
                    hostVersion = bridgeEndpoint.HostVersion,
                    hostProcessId = bridgeEndpoint.HostProcessId,
                    readySentinelPath = bridgeEndpoint.ReadySentinelPath
                });
            }
            return ready;
        }

        public bool TryRead(string json,
            Uri? source,
            DateTimeOffset now,
            out HostCommand? command,
            out string? reason)
        {
            command = null;
            reason = null;
            // The origin is checked first, before the body is parsed.
            if (!SameOrigin(source, _session.AllowedOrigin))
            {
                reason = "source_origin_mismatch";
                return false;
            }
            BridgeEnvelope envelope;
            try
            {
                // Unknown envelope properties throw a JsonException, which yields
                // invalid_envelope.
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
            BridgeVerification verification = _verifier.Verify(envelope, now);
            if (verification.Status != BridgeVerificationStatus.Accepted)
            {
                reason = verification.Reason;
                return false;
            }
            // These six verbs are the only inbound ones; any other verb is rejected before the
            // payload is read.
            if (envelope.Verb != "drawing.focus_objects"
                && envelope.Verb != "drawing.apply_plan"
                && envelope.Verb != "drawing.export_dxf"
                && envelope.Verb != "drawing.sync_cursor"
                && envelope.Verb != "run_tool"
                && envelope.Verb != "list_tools")
            {
                reason = "browser_verb_not_allowed";
                return false;
            }
            try
            {
                // A missing payload yields a null command, which goes on to the checks below.
                command = envelope.Payload?.ToObject<HostCommand>();
            }
            catch (JsonException)
            {
                reason = "invalid_command";
                return false;
            }
            // For the tool verbs, the command's Action must equal the verb itself, so run_tool
            // needs Action "run_tool".
            if ((envelope.Verb == "run_tool" ||
                 envelope.Verb == "list_tools") &&
                envelope.Verb != command?.Action)
            {
                command = null;
                reason = "invalid_command";
                return false;
            }
            // Each drawing.* verb other than focus_objects needs the matching action without the
            // prefix, so drawing.export_dxf needs export_dxf; a mismatch is reported as
            // browser_verb_not_allowed.
            if ((envelope.Verb == "drawing.apply_plan" &&
                 command?.Action != "apply_plan") ||
                (envelope.Verb == "drawing.export_dxf" &&
                 command?.Action != "export_dxf") ||
                (envelope.Verb == "drawing.sync_cursor" &&
                 command?.Action != "sync_cursor"))
            {
                command = null;
                reason = "browser_verb_not_allowed";
                return false;
            }
            // Validate returns null when the command passes and a reason string otherwise; its
            // reason takes precedence over the focus and identity checks that follow.
            reason = HostCommandValidator.Validate(command, now);
            if (reason != null)
            {
                command = null;
                return false;
            }
            // A focus_objects envelope may carry only the select or focus action.
            if (envelope.Verb == "drawing.focus_objects" &&
                command!.Action != "select" && command.Action != "focus")
            {
                command = null;
                reason = "browser_mutation_not_allowed";
                return false;
            }
            // The identity check comes last, so a command that is valid but aimed at another
            // drawing version is reported as stale_document.
            if (command!.PlatformTenantId != _identity.PlatformTenantId ||
                command.ProjectId != _identity.ProjectId ||
                command.DrawingId != _identity.DrawingId ||
                command.DrawingVersionId != _identity.DrawingVersionId)
            {
                command = null;
                reason = "stale_document";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only three outbound verbs are allowed; any other verb throws ArgumentException before
        /// anything is built.
        /// </summary>
        public BridgeEnvelope CreateEvent(string verb, object payload,
            DateTimeOffset now)
        {
            if (verb != "drawing.selection_changed" && verb != "host.callback" &&
                verb != "drawing.dxf_export")
            {
                throw new ArgumentException("outbound verb is not allowed",
                    nameof(verb));
            }
            // The envelope expires one minute after now, carries a fresh message id and uses the
            // bound version id as its revision.
            var envelope = new BridgeEnvelope
            {
                ProtocolVersion = "leaf.web-bridge.v1",
                SessionId = _session.SessionId,
                MessageId = Guid.NewGuid().ToString("D"),
                IssuedAt = now,
                ExpiresAt = now.AddMinutes(1),
                Origin = _session.AllowedOrigin,
                Verb = verb,
                DrawingFingerprint = _identity.DocumentFingerprint,
                DrawingRevision = _identity.DrawingVersionId.ToString("D"),
                Payload = JObject.FromObject(payload)
            };
            // Signed with the session key after every field is set.
            BridgeSigner.Sign(envelope, _session.SessionKey);
            return envelope;
        }

        /// <summary>
        /// A null callback gives false; otherwise all four ids must equal the bound identity.
        /// </summary>
        public bool Matches(HostCallback? callback) =>
            callback != null && Matches(callback.PlatformTenantId,
                callback.ProjectId,
                callback.DrawingId,
                callback.DrawingVersionId);

        /// <summary>
        /// A null selection event gives false; otherwise all four ids must equal the bound
        /// identity.
        /// </summary>
        public bool Matches(HostSelectionEvent? selection) =>
            selection != null && Matches(selection.PlatformTenantId,
                selection.ProjectId,
                selection.DrawingId,
                selection.DrawingVersionId);

        private bool Matches(Guid tenantId,
            Guid projectId,
            Guid drawingId,
            Guid drawingVersionId) =>
            tenantId == _identity.PlatformTenantId
            && projectId == _identity.ProjectId
            && drawingId == _identity.DrawingId
            && drawingVersionId == _identity.DrawingVersionId;

        /// <summary>
        /// Compares scheme and host case-insensitively and the port exactly; path and query are
        /// ignored.
        /// </summary>
        private static bool SameOrigin(Uri? source, string allowedOrigin)
        {
            // A null source, or an allowed origin that is not an absolute URI, fails the check.
            if (source is null ||
                !Uri.TryCreate(allowedOrigin, UriKind.Absolute, out var allowed))
            {
                return false;
            }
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
