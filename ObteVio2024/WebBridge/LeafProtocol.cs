/*
 * Validates, queues and answers commands sent between a browser page and the host, and publishes
 * the host's selection as observation events. HostCommandValidator gates every command before
 * HostCommandQueue accepts it. Each queued entry keeps the session generation and document
 * fingerprint from when it was queued, so StaleReason can refuse it after either changes.
 * DrawingBindAdmission tracks consumed nonces and at most one pending prompt per session
 * generation, and DrawingBindRecheck merges its verdict with later generation and document checks.
 * HostSelectionPublisher builds events through HostSelectionPayload and skips a repeat of the same
 * identity and handle set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.WebBridge
{
    /// <summary>
    /// All state is read and written under gate. Until BeginSession sets a non-null session id,
    /// every TryReserve fails with "session_changed".
    /// </summary>
    public sealed class DrawingBindAdmission
    {
        /// <summary>
        /// Caps the number of unexpired consumed nonces. At 64, TryReserve refuses until entries
        /// expire or BeginSession clears them.
        /// </summary>
        public const int Capacity = 64;
        /// <summary>
        /// Maps each consumed nonce to its expiry. Entries are purged lazily inside TryReserve, so
        /// the map can hold expired nonces between calls.
        /// </summary>
        readonly object gate = new object(); readonly Dictionary<string, DateTimeOffset> consumed = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        /// <summary>
        /// A tick source and its ticks per second, giving elapsed time that does not depend on the
        /// wall-clock values callers pass in.
        /// </summary>
        readonly Func<long> timestamp; readonly long frequency;
        /// <summary>
        /// generation rises on each BeginSession and invalidates every older Reservation; prompt is
        /// the single outstanding reservation.
        /// </summary>
        string sessionId; long generation; Reservation prompt;
        public DrawingBindAdmission() : this(Stopwatch.GetTimestamp, Stopwatch.Frequency) { }
        public DrawingBindAdmission(Func<long> timestamp, long frequency)
        { this.timestamp = timestamp ?? throw new ArgumentNullException(nameof(timestamp)); if (frequency <= 0) throw new ArgumentOutOfRangeException(nameof(frequency)); this.frequency = frequency; }
        /// <summary>
        /// Starting a session forgets all consumed nonces and any pending prompt. Passing null
        /// leaves admission closed.
        /// </summary>
        public void BeginSession(string nativeSessionId) { lock (gate) { sessionId = nativeSessionId; generation++; consumed.Clear(); prompt = null; } }
        /// <summary>
        /// The order of checks matters. Purging first keeps expired nonces out of the capacity
        /// count. The replay check comes before the expiry check, so a reused, still-recorded nonce
        /// reports "binding_grant_replay". The nonce is stored only after every check passes, so a
        /// nonce refused for a pending prompt or for capacity can be offered again.
        /// </summary>
        public bool TryReserve(string nativeSessionId, string nonce, DateTimeOffset expiresAt, DateTimeOffset now,
            out Reservation reservation, out string reason)
        {
            reservation = null;
            lock (gate)
            {
                if (sessionId == null || !string.Equals(sessionId, nativeSessionId, StringComparison.Ordinal)) { reason = "session_changed"; return false; }
                if (string.IsNullOrEmpty(nonce)) { reason = "invalid_nonce"; return false; }
                // Materialised with ToArray because the dictionary cannot be modified while it is
                // being enumerated.
                foreach (var stale in consumed.Where(pair => pair.Value <= now).Select(pair => pair.Key).ToArray()) consumed.Remove(stale);
                if (consumed.ContainsKey(nonce)) { reason = "binding_grant_replay"; return false; }
                if (expiresAt <= now) { reason = "expired"; return false; }
                if (prompt != null) { reason = "binding_prompt_pending"; return false; }
                if (consumed.Count >= Capacity) { reason = "binding_capacity_reached"; return false; }
                // The nonce stays consumed after Complete, until a later TryReserve sees its
                // expiry pass.
                consumed.Add(nonce, expiresAt);
                // Captures the caller's now and the current tick count, so the reservation's time
                // budget is expiresAt minus now.
                reservation = new Reservation(generation, expiresAt, now, timestamp(), timestamp, frequency);
                prompt = reservation; reason = null; return true;
            }
        }
        /// <summary>
        /// Returns null while the reservation is still usable. It returns "session_changed" after a
        /// new session, after Complete, or for any object other than the current prompt, and
        /// "expired" otherwise.
        /// </summary>
        public string Check(Reservation reservation, DateTimeOffset now)
        {
            lock (gate)
            {
                if (reservation == null || reservation.Generation != generation || !ReferenceEquals(prompt, reservation)) return "session_changed";
                return reservation.IsExpired(now) ? "expired" : null;
            }
        }
        /// <summary>
        /// Releases the pending slot only for the current prompt; a stale reservation has no
        /// effect. The nonce is not removed.
        /// </summary>
        public void Complete(Reservation reservation) { lock (gate) { if (ReferenceEquals(prompt, reservation)) prompt = null; } }
        public sealed class Reservation
        {
            internal long Generation { get; } public DateTimeOffset ExpiresAt { get; } readonly long started; readonly TimeSpan budget; readonly Func<long> timestamp; readonly long frequency;
            internal Reservation(long generation, DateTimeOffset expiresAt, DateTimeOffset acceptedAt, long started, Func<long> timestamp, long frequency)
            { Generation = generation; ExpiresAt = expiresAt; budget = expiresAt - acceptedAt; this.started = started; this.timestamp = timestamp; this.frequency = frequency; }
            /// <summary>
            /// Expired when either the wall clock reaches ExpiresAt or the measured ticks use up
            /// the budget. Example: accepted at 10:00:00 with expiry 10:00:30 gives a 30 s budget;
            /// after 30 s of ticks it is expired even if the now passed in still reads 10:00:10.
            /// </summary>
            public bool IsExpired(DateTimeOffset now) => now >= ExpiresAt || (double)(timestamp() - started) / frequency >= budget.TotalSeconds;
        }
    }
    /// <summary>
    /// The admission failure wins. Next comes a generation mismatch. Then an empty expected
    /// fingerprint, a different document, or an ordinal fingerprint mismatch gives
    /// "active_document_changed". Null means the binding may proceed.
    /// </summary>
    public static class DrawingBindRecheck { public static string Check(string admissionFailure,
        long acceptedGeneration, long currentGeneration, bool sameActiveDocument,
        string expectedFingerprint, string currentFingerprint) =>
        admissionFailure ??
        (acceptedGeneration != currentGeneration ? "session_changed" :
            !sameActiveDocument || string.IsNullOrEmpty(expectedFingerprint) ||
            !string.Equals(expectedFingerprint, currentFingerprint, StringComparison.Ordinal)
                ? "active_document_changed"
                : null); }
    /// <summary>
    /// Wire shape of an inbound command. None of its fields are checked until
    /// HostCommandValidator.Validate runs.
    /// </summary>
    public sealed class HostCommand
    {
        [JsonProperty("kind")] public string Kind { get; set; }
        [JsonProperty("contractVersion")] public string ContractVersion { get; set; }
        [JsonProperty("commandId")] public Guid CommandId { get; set; }
        [JsonProperty("platformTenantId")] public Guid PlatformTenantId { get; set; }
        [JsonProperty("projectId")] public Guid ProjectId { get; set; }
        [JsonProperty("drawingId")] public Guid DrawingId { get; set; }
        [JsonProperty("drawingVersionId")] public Guid DrawingVersionId { get; set; }
        [JsonProperty("nonce")] public string Nonce { get; set; }
        [JsonProperty("issuedAt")] public DateTimeOffset IssuedAt { get; set; }
        [JsonProperty("expiresAt")] public DateTimeOffset ExpiresAt { get; set; }
        [JsonProperty("action")] public string Action { get; set; }
        [JsonProperty("dispatchMode")] public string DispatchMode { get; set; }
        [JsonProperty("allowedMutation")] public string AllowedMutation { get; set; }
        [JsonProperty("payload")] public JObject Payload { get; set; }
    }

    /// <summary>
    /// Immutable snapshot of the active document. The fingerprint may be null, and the publisher
    /// compares null as empty.
    /// </summary>
    public sealed class HostDocumentIdentity
    {
        public Guid PlatformTenantId { get; }
        public Guid ProjectId { get; }
        public Guid DrawingId { get; }
        public Guid DrawingVersionId { get; }
        public string DocumentFingerprint { get; }
        public HostDocumentIdentity(Guid tenantId, Guid projectId, Guid drawingId, Guid drawingVersionId, string documentFingerprint)
        { PlatformTenantId = tenantId; ProjectId = projectId; DrawingId = drawingId; DrawingVersionId = drawingVersionId; DocumentFingerprint = documentFingerprint; }
    }

    /// <summary>
    /// Reply to a command. ExportBytes is never serialised, and payload is left out of the JSON
    /// when null.
    /// </summary>
    public sealed class HostCallback
    {
        [JsonProperty("kind")] public string Kind { get; set; } = "callback";
        [JsonProperty("contractVersion")] public string ContractVersion { get; set; }
        [JsonProperty("commandId")] public Guid CommandId { get; set; }
        [JsonProperty("platformTenantId")] public Guid PlatformTenantId { get; set; }
        [JsonProperty("projectId")] public Guid ProjectId { get; set; }
        [JsonProperty("drawingId")] public Guid DrawingId { get; set; }
        [JsonProperty("drawingVersionId")] public Guid DrawingVersionId { get; set; }
        [JsonProperty("nonce")] public string Nonce { get; set; }
        [JsonProperty("handledAt")] public DateTimeOffset HandledAt { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("reason")] public string Reason { get; set; }
        [JsonProperty("provenance")] public JObject Provenance { get; set; }
        [JsonIgnore] public byte[] ExportBytes { get; set; }
        [JsonProperty("payload", NullValueHandling = NullValueHandling.Ignore)] public JObject Payload { get; set; }
        /// <summary>
        /// "applied" reads as completed, "stale" as stale, and every other status as rejected.
        /// Example: Status "stale" with Reason "document_changed" gives "AutoCAD command stale:
        /// document changed.".
        /// </summary>
        public string StatusText() => Status == "applied" ? "AutoCAD command completed." : "AutoCAD command " + (Status == "stale" ? "stale" : "rejected") + (string.IsNullOrEmpty(Reason) ? "." : ": " + Reason.Replace('_', ' ') + ".");
    }
    /// <summary>
    /// Two payload forms are accepted: a lone objectId, or objectHandles holding 1 to 1000 unique
    /// hexadecimal handles of up to 16 characters.
    /// </summary>
    public static class HostSelectionPayload
    {
        /// <summary>
        /// Throws ArgumentException through Normalize when the handles break the rules.
        /// </summary>
        public static JObject Create(IEnumerable<string> objectHandles) => JObject.FromObject(new { objectHandles = Normalize(objectHandles) });
        public const int MaximumHandles = 1000;
        /// <summary>
        /// Does no validation. It keeps the first 1000 values, upper-cases them and sorts them
        /// ordinally, so the same handles in any order give the same array. Nulls and duplicates
        /// pass through.
        /// </summary>
        public static string[] BoundObservation(IEnumerable<string> objectHandles) =>
            (objectHandles ?? Enumerable.Empty<string>()).Take(MaximumHandles).Select(value => value?.ToUpperInvariant()).OrderBy(value => value, StringComparer.Ordinal).ToArray();
        public static JObject CreateObservation(IEnumerable<string> objectHandles)
        {
            var bounded = BoundObservation(objectHandles);
            // An empty array bypasses Create, which would throw on zero handles. A non-empty array
            // still throws there if any handle is invalid or repeated.
            return bounded.Length == 0 ? JObject.FromObject(new { objectHandles = bounded }) : Create(bounded);
        }

        /// <summary>
        /// Reads either form. The objectId form yields an empty handle array. Duplicates are
        /// compared case-insensitively, so ["a1","A1"] fails, and accepted handles come back
        /// upper-cased.
        /// </summary>
        public static bool TryRead(JObject payload, out string[] objectHandles)
        {
            objectHandles = null;
            if (payload == null) return false;
            var properties = payload.Properties().Select(property => property.Name).ToArray();
            // Callers tell this form from a handle list only by the empty array, then use
            // ReadObjectId to get the id.
            if (properties.Length == 1 && properties[0] == "objectId")
            {
                if (!IsObjectId(payload.Value<string>("objectId"))) return false;
                objectHandles = Array.Empty<string>();
                return true;
            }
            // objectHandles must be the only property, and its array must hold 1 to 1000 entries.
            if (properties.Any(property => property != "objectHandles") || !(payload["objectHandles"] is JArray values) || values.Count < 1 || values.Count > MaximumHandles) return false;
            // Non-string tokens become null, which IsHandle rejects.
            var parsed = values.Select(value => value.Type == JTokenType.String ? value.Value<string>() : null).ToArray();
            if (parsed.Any(value => !IsHandle(value)) || parsed.Distinct(StringComparer.OrdinalIgnoreCase).Count() != parsed.Length) return false;
            objectHandles = parsed.Select(value => value.ToUpperInvariant()).ToArray();
            return true;
        }

        /// <summary>
        /// Checks only the objectId value and ignores any other properties.
        /// </summary>
        public static string ReadObjectId(JObject payload) =>
            payload == null || !IsObjectId(payload.Value<string>("objectId")) ? null : payload.Value<string>("objectId");

        static string[] Normalize(IEnumerable<string> objectHandles)
        {
            var normalized = (objectHandles ?? Enumerable.Empty<string>()).Select(value => value?.ToUpperInvariant()).ToArray();
            // An empty input also fails here, so Create never yields an empty handle list.
            if (normalized.Length < 1 || normalized.Length > MaximumHandles || normalized.Any(value => !IsHandle(value)) || normalized.Distinct(StringComparer.OrdinalIgnoreCase).Count() != normalized.Length)
                throw new ArgumentException("one to 1000 unique hexadecimal object handles are required");
            return normalized;
        }

        /// <summary>
        /// One to sixteen hexadecimal digits, in either case.
        /// </summary>
        static bool IsHandle(string value) =>
            !string.IsNullOrEmpty(value) && value.Length <= 16 && value.All(character => character >= '0' && character <= '9' || character >= 'a' && character <= 'f' || character >= 'A' && character <= 'F');
        /// <summary>
        /// char.IsLetterOrDigit also admits non-ASCII letters and digits, not only ASCII.
        /// </summary>
        static bool IsObjectId(string value) =>
            !string.IsNullOrWhiteSpace(value) && value.Length <= 200 &&
            value.All(character => char.IsLetterOrDigit(character) || character == '-' || character == '_' || character == '.' || character == ':');
    }

    public sealed class HostSelectionEvent
    {
        [JsonProperty("kind")]
        public string Kind { get; set; } = "selection_event";
        [JsonProperty("contractVersion")]
        public string ContractVersion { get; set; } = "leaf.platform.v1alpha1";
        [JsonProperty("eventId")]
        public Guid EventId { get; set; }
        [JsonProperty("platformTenantId")]
        public Guid PlatformTenantId { get; set; }
        [JsonProperty("projectId")]
        public Guid ProjectId { get; set; }
        [JsonProperty("drawingId")]
        public Guid DrawingId { get; set; }
        [JsonProperty("drawingVersionId")]
        public Guid DrawingVersionId { get; set; }
        [JsonProperty("observedAt")]
        public DateTimeOffset ObservedAt { get; set; }
        [JsonProperty("payload")]
        public JObject Payload { get; set; }
        [JsonProperty("provenance")]
        public JObject Provenance { get; set; }

        /// <summary>
        /// An empty handle set produces an empty objectHandles array. Any invalid or repeated
        /// handle makes this throw ArgumentException.
        /// </summary>
        public static HostSelectionEvent Create(
            HostDocumentIdentity identity,
            IEnumerable<string> handles,
            DateTimeOffset observedAt,
            string pluginVersion,
            string autocadVersion)
        {
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            return new HostSelectionEvent
            {
                EventId = Guid.NewGuid(),
                PlatformTenantId = identity.PlatformTenantId,
                ProjectId = identity.ProjectId,
                DrawingId = identity.DrawingId,
                DrawingVersionId = identity.DrawingVersionId,
                ObservedAt = observedAt,
                Payload = HostSelectionPayload.CreateObservation(handles),
                Provenance = JObject.FromObject(new
                {
                    pluginVersion = pluginVersion,
                    autocadVersion = autocadVersion,
                    documentFingerprint = identity.DocumentFingerprint
                })
            };
        }

        public static HostSelectionEvent CreateForObjectId(
            HostDocumentIdentity identity,
            string objectId,
            DateTimeOffset observedAt,
            string pluginVersion,
            string autocadVersion)
        {
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            var payload = JObject.FromObject(new { objectId = objectId });
            string[] ignored;
            // Validates the id through TryRead, so a blank, overlong or oddly-charactered id
            // throws before an event exists.
            if (!HostSelectionPayload.TryRead(payload, out ignored)) throw new ArgumentException("canonical object identity is invalid", nameof(objectId));
            return new HostSelectionEvent
            {
                EventId = Guid.NewGuid(),
                PlatformTenantId = identity.PlatformTenantId,
                ProjectId = identity.ProjectId,
                DrawingId = identity.DrawingId,
                DrawingVersionId = identity.DrawingVersionId,
                ObservedAt = observedAt,
                Payload = payload,
                Provenance = JObject.FromObject(new
                {
                    pluginVersion = pluginVersion,
                    autocadVersion = autocadVersion,
                    documentFingerprint = identity.DocumentFingerprint
                })
            };
        }
    }

    // Event payloads are intentionally mere observations: no command, nonce, token, or authority field.
    public sealed class HostSelectionPublisher
    {
        /// <summary>
        /// Fields describing the last published event, used to suppress an identical repeat.
        /// </summary>
        HostDocumentIdentity _previousIdentity;
        ulong _previousDigest;
        int _previousCount;
        bool _previousTruncated;
        /// <summary>
        /// Forgetting the identity forces the next Publish to send.
        /// </summary>
        public void BeginSession() => _previousIdentity = null;
        /// <summary>
        /// Returns false when nothing is sent, whether from a null identity or publisher or from a
        /// duplicate of the previous event.
        /// </summary>
        public bool Publish(HostDocumentIdentity identity, IEnumerable<string> handles, DateTimeOffset now,
            string pluginVersion, string autocadVersion, Func<string[], string> resolveObjectId,
            Action<HostSelectionEvent> publish)
        {
            if (identity == null || publish == null) return false;
            // Holds at most MaximumHandles values. Exactly 1000 handles is not truncated; a 1001st
            // sets truncated and stops reading.
            string[] captured = new string[HostSelectionPayload.MaximumHandles];
            int count = 0; bool truncated = false; ulong digest = 0;
            foreach (var value in handles ?? Enumerable.Empty<string>())
            {
                if (count == captured.Length) { truncated = true; break; }
                // Summing per-handle hashes makes the digest independent of order, so a reordered
                // selection with the same count compares equal.
                captured[count++] = value; digest += HashHandle(value);
            }
            // Any two selections whose digest, count, truncation flag, ids and fingerprint all
            // match count as the same, and nothing is sent.
            if (_previousIdentity != null && _previousDigest == digest && _previousCount == count &&
                _previousTruncated == truncated &&
                _previousIdentity.PlatformTenantId == identity.PlatformTenantId &&
                _previousIdentity.ProjectId == identity.ProjectId &&
                _previousIdentity.DrawingId == identity.DrawingId &&
                _previousIdentity.DrawingVersionId == identity.DrawingVersionId &&
                string.Equals(_previousIdentity.DocumentFingerprint ?? "", identity.DocumentFingerprint ?? "", StringComparison.Ordinal))
                return false;
            var bounded = HostSelectionPayload.BoundObservation(captured.Take(count));
            // An object id is resolved only for a complete, non-empty selection. A null from the
            // resolver falls back to the handle list.
            var objectId = bounded.Length == 0 || truncated ? null : resolveObjectId?.Invoke(bounded);
            publish(objectId == null
                ? HostSelectionEvent.Create(identity, bounded, now, pluginVersion, autocadVersion)
                : HostSelectionEvent.CreateForObjectId(identity, objectId, now, pluginVersion, autocadVersion));
            // Recorded only after publish returns, so if publish throws, the next call retries
            // rather than being suppressed.
            _previousIdentity = identity; _previousDigest = digest;
            _previousCount = count; _previousTruncated = truncated; return true;
        }

        /// <summary>
        /// A 64-bit FNV-1a hash over upper-cased characters, then a MurmurHash3-style final mix.
        /// ASCII a–z is upper-cased by subtracting 32; any non-ASCII character first triggers
        /// ToUpperInvariant on the whole handle. Null hashes like the empty string.
        /// </summary>
        static ulong HashHandle(string handle)
        {
            if (handle != null) foreach (var character in handle) if (character > 127) { handle = handle.ToUpperInvariant(); break; }
            ulong value = 14695981039346656037UL;
            foreach (var raw in handle ?? "")
            {
                char character = raw >= 'a' && raw <= 'z' ? (char)(raw - 32) : raw;
                value = (value ^ character) * 1099511628211UL;
            }
            value ^= value >> 33; value *= 18397679294719823053UL; value ^= value >> 33; value *= 14181476777654086739UL; return value ^ value >> 33;
        }
    }
    /// <summary>
    /// A validated command tied to the session generation and document fingerprint that were
    /// current when it was queued.
    /// </summary>
    public sealed class QueuedHostCommand
    {
        public HostCommand Command { get; }
        public string DocumentFingerprint { get; }
        public long SessionGeneration { get; }
        public QueuedHostCommand(HostCommand command, string documentFingerprint, long sessionGeneration)
        { Command = command; DocumentFingerprint = documentFingerprint; SessionGeneration = sessionGeneration; }
        /// <summary>
        /// A generation change wins and gives "session_revoked". Otherwise the stored fingerprint
        /// must be non-empty and equal the active one ordinally, or the result is
        /// "document_changed".
        /// </summary>
        public string StaleReason(long currentGeneration, string activeFingerprint) =>
            SessionGeneration != currentGeneration ? "session_revoked" :
            !string.IsNullOrEmpty(DocumentFingerprint) && string.Equals(DocumentFingerprint, activeFingerprint, StringComparison.Ordinal) ? null : "document_changed";
    }

    /// <summary>
    /// Thread-safe FIFO of at most 128 unexpired commands.
    /// </summary>
    public sealed class HostCommandQueue
    {
        public const int Capacity = 128;
        readonly Queue<QueuedHostCommand> _pending = new Queue<QueuedHostCommand>();
        readonly object _sync = new object();
        public bool TryEnqueue(HostCommand command, string documentFingerprint, long sessionGeneration, DateTimeOffset now)
        {
            // Validation runs outside the lock, and an invalid command is simply refused without
            // its reason.
            if (HostCommandValidator.Validate(command, now) != null) return false;
            // Expired entries are dropped before the capacity check, so they never block room for
            // new commands.
            lock (_sync) { RemoveExpired(now); if (_pending.Count >= Capacity) return false; _pending.Enqueue(new QueuedHostCommand(command, documentFingerprint, sessionGeneration)); return true; }
        }
        public bool TryDequeue(DateTimeOffset now, out QueuedHostCommand command)
        {
            // Purging first means an already-expired command is never returned. It can still
            // expire after being dequeued.
            lock (_sync) { RemoveExpired(now); command = _pending.Count == 0 ? null : _pending.Dequeue(); return command != null; }
        }
        public void Clear() { lock (_sync) _pending.Clear(); }
        void RemoveExpired(DateTimeOffset now)
        {
            // Rotates exactly the original count through the queue, which keeps order. An entry
            // expiring at exactly now is dropped.
            for (int count = _pending.Count, index = 0; index < count; index++) { var command = _pending.Dequeue(); if (command.Command.ExpiresAt > now) _pending.Enqueue(command); }
        }
    }

    public static class HostCommandValidator
    {
        /// <summary>
        /// Returns the first failing reason code, or null when the command is acceptable.
        /// </summary>
        public static string Validate(HostCommand command, DateTimeOffset now)
        {
            if (command == null) return "missing_command";
            if (command.Kind != "command" || command.ContractVersion != "leaf.platform.v1alpha1") return "contract_mismatch";
            if (command.CommandId == Guid.Empty || command.PlatformTenantId == Guid.Empty || command.ProjectId == Guid.Empty || command.DrawingId == Guid.Empty || command.DrawingVersionId == Guid.Empty)
                return "missing_identity";
            // A nonce must hold 32 to 200 characters.
            if (command.Nonce == null || command.Nonce.Length < 32 || command.Nonce.Length > 200) return "invalid_nonce";
            // IssuedAt may be at most 15 s ahead of now. Expiry must come after both now and
            // IssuedAt, within two minutes of IssuedAt. Example: issued 10:00:00 and expiring
            // 10:02:01 gives "invalid_lifetime".
            if (command.IssuedAt > now.AddSeconds(15) || command.ExpiresAt <= now || command.ExpiresAt <= command.IssuedAt || command.ExpiresAt - command.IssuedAt > TimeSpan.FromMinutes(2))
                return "invalid_lifetime";
            if (command.DispatchMode != "autocad_idle_document_lock") return "dispatch_not_allowed";
            if (command.Action == "select" || command.Action == "focus")
            {
                if (!string.IsNullOrEmpty(command.AllowedMutation)) return "mutation_not_allowed";
                // The discard keeps only the verdict, so either payload form is accepted.
                if (!HostSelectionPayload.TryRead(command.Payload, out _)) return "invalid_payload";
            }
            else if (command.Action == "apply_plan")
            {
                if (command.AllowedMutation != "leaf.mutation_plan.v1") return "mutation_not_allowed";
                // Checks run in order: payload shape, then digest, then plan parsing. The parser's
                // own reason code is returned unchanged.
                if (!HostPlanPayload.TryRead(command.Payload, out var payload)) return "invalid_payload";
                if (!payload.DigestMatches()) return "plan_digest_mismatch";
                if (!LeafMutationPlan.TryParse(payload.PlanText, out _, out var reason)) return reason;
            }
            else if (command.Action == "export_dxf")
            {
                // No browser-supplied path, name, or byte reaches the file system.
                if (!string.IsNullOrEmpty(command.AllowedMutation)) return "mutation_not_allowed";
                // The payload must be present and be an empty object.
                if (command.Payload == null || command.Payload.Count != 0) return "invalid_payload";
            }
            else if (command.Action == "sync_cursor")
            {
                if (command.AllowedMutation != "leaf.sync_cursor.v1") return "mutation_not_allowed";
                if (!HostSyncPayload.TryRead(command.Payload, out _)) return "invalid_payload";
            }
            else if (command.Action == "run_tool")
            {
                // Deterministic tools are versioned host commands with a closed content schema.
                if (command.AllowedMutation != "leaf.tool_run.v1" || !HostToolBridge.ValidPayload(command.Payload)) 
                    return "invalid_command";
            }
            else if (command.Action == "list_tools")
            {
                // A zero-payload manifest request.
                if (!string.IsNullOrEmpty(command.AllowedMutation) || command.Payload == null || command.Payload.Count != 0)
                    return "invalid_command";
            }
            else return "action_not_allowed";
            // Reached only by the listed actions once their checks pass.
            return null;
        }
    }
}
