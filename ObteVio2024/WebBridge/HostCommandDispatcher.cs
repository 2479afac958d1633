/*
 * Runs validated host commands against the active drawing and turns each outcome into a
 * `HostCallback` that can be replayed. `HostCommandDispatcher` first checks the command, the
 * active document and any queued stale reason. It then branches on the action: plan apply, DXF
 * export, sync confirmation, tool run or listing, or selection. Export and sync move a
 * `HostSyncCursor` through the pure `HostSyncRules`: an export records a pending digest, and a
 * later sync promotes it to synced content. Results are cached by command id under one lock until
 * the command expires, so a repeated id gets the earlier answer back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.WebBridge
{
    /// <summary>
    /// All dispatch and cache work happens inside `_handledLock`, so commands are processed one at
    /// a time per dispatcher instance.
    /// </summary>
    public sealed class HostCommandDispatcher
    {
        public const int HandledCapacity = 1024;
        /// <summary>
        /// Maps each command id to the callback first returned for it and to the command's
        /// `ExpiresAt`. Entries are dropped once that time is at or before the `now` passed to a
        /// later dispatch.
        /// </summary>
        readonly Dictionary<Guid, Tuple<HostCallback, DateTimeOffset>> _handled =
            new Dictionary<Guid, Tuple<HostCallback, DateTimeOffset>>();
        readonly object _handledLock = new object();
        /// <summary>
        /// Removing an id lets a later dispatch of the same command run it again instead of
        /// replaying the cached callback.
        /// </summary>
        public void Invalidate(Guid commandId) { lock (_handledLock) _handled.Remove(commandId); }
        /// <summary>
        /// Direct overload: no queued stale reason is supplied, so only the validator and the
        /// document identity checks can reject the command.
        /// </summary>
        public HostCallback DispatchAtIdle(HostCommand command, HostDocumentIdentity active,
            IHostCommandTarget target, DateTimeOffset now, string pluginVersion, string autocadVersion)
        {
            lock (_handledLock)
                return Dispatch(command, active, target, now, pluginVersion, autocadVersion, null);
        }

        /// <summary>
        /// The queued command computes its own stale reason from the current generation and
        /// fingerprint. That reason only takes effect when no earlier check has already produced
        /// one.
        /// </summary>
        public HostCallback DispatchAtIdle(QueuedHostCommand queued, long currentGeneration,
            string activeFingerprint, HostDocumentIdentity active, IHostCommandTarget target,
            DateTimeOffset now, string pluginVersion, string autocadVersion)
        {
            lock (_handledLock)
                return Dispatch(queued.Command, active, target, now, pluginVersion, autocadVersion,
                    queued.StaleReason(currentGeneration, activeFingerprint));
        }

        HostCallback Dispatch(HostCommand command, HostDocumentIdentity active,
            IHostCommandTarget target, DateTimeOffset now, string pluginVersion,
            string autocadVersion, string staleReason = null)
        {
            // Expire stale command identities before bounding.
            foreach (var id in _handled.Where(e => e.Value.Item2 <= now).Select(e => e.Key).ToArray())
                _handled.Remove(id);
            // A known id returns the stored callback as is, before validation, so replays do not
            // re-run the action or touch the cursor.
            if (command != null) { Tuple<HostCallback, DateTimeOffset> previous;
                if (_handled.TryGetValue(command.CommandId, out previous)) return previous.Item1;
            }
            string reason = HostCommandValidator.Validate(command, now);
            // Only commands that pass validation are cached, and only while fewer than
            // `HandledCapacity` (1024) live entries remain. With 1024 unexpired entries, a new
            // valid command gets "host_busy" and is not stored.
            bool dedupe = reason == null && _handled.Count < HandledCapacity;
            if (reason == null && !dedupe) reason = "host_busy";
            // With no active document, a queued stale reason wins over the generic
            // "no_active_document".
            if (reason == null && active == null) reason = staleReason ?? "no_active_document";
            // All four identity ids must match the active document. For example, the same drawing
            // with a different `DrawingVersionId` yields "stale_document".
            if (reason == null &&
                (active.PlatformTenantId != command.PlatformTenantId || active.ProjectId != command.ProjectId ||
                 active.DrawingId != command.DrawingId || active.DrawingVersionId != command.DrawingVersionId))
                reason = "stale_document";
            if (reason == null) reason = staleReason;
            // "stale_document", "session_revoked" and "document_changed" report as "stale". No
            // reason means "applied", and every other reason means "rejected". Later branches
            // overwrite both fields when an action refuses or fails.
            string status = reason == "stale_document" || reason == "session_revoked" ||
                reason == "document_changed" ? "stale"
                : reason == null ? "applied" : "rejected";
            HostPlanApplyResult applied = null;
            HostPlanPayload appliedPlan = null;
            HostSyncPayload appliedSync = null;
            HostDxfExport exportedDxf = null;
            JObject exportedTools = null;
            string syncedChange = null;
            // Actions run only when every pre-check passed. Any exception thrown inside is turned
            // into an action-specific rejection below rather than escaping.
            if (reason == null) try
            {
                if (command.Action == "apply_plan")
                {
                    var planTarget = target as IHostPlanTarget;
                    var syncTarget = target as IHostSyncTarget;
                    // Plan application needs the target to support both plan mutation and the sync
                    // cursor, since the cursor is checked before applying.
                    if (planTarget == null || syncTarget == null)
                    {
                        reason = "sync_unavailable"; status = "rejected";
                    }
                    else
                    {
                        LeafMutationPlan parsed; string parseError;
                        // The payload must parse, its digest must match, and its plan text must
                        // parse. Any failure throws and so becomes "plan_apply_failed".
                        if (!HostPlanPayload.TryRead(command.Payload, out appliedPlan) ||
                            !appliedPlan.DigestMatches() ||
                            !LeafMutationPlan.TryParse(appliedPlan.PlanText, out parsed, out parseError))
                            throw new InvalidOperationException("Invalid mutation plan at dispatch.");
                        // Cursor preconditions failing here report as "stale" with the specific
                        // rule's reason rather than as a rejection.
                        reason = HostSyncRules.CheckApply(syncTarget.ReadCursor(), appliedPlan,
                            parsed.BaseSha256, syncTarget.ChangeToken());
                        if (reason != null) status = "stale";
                        else applied = ApplyPlanOnCursor(planTarget, parsed, appliedPlan);
                    }
                }
                else if (command.Action == "export_dxf" || command.Action == "sync_cursor")
                {
                    var syncTarget = target as IHostSyncTarget;
                    if (syncTarget == null)
                    {
                        reason = "sync_unavailable"; status = "rejected";
                    }
                    else if (command.Action == "export_dxf")
                    {
                        exportedDxf = syncTarget.ExportDxf();
                        // Exports must be 1 to 16777216 bytes, and the reported digest must equal
                        // the hex SHA-256 of the bytes. Otherwise the command fails with
                        // "export_failed".
                        if (exportedDxf == null || exportedDxf.Bytes == null || exportedDxf.Bytes.Length == 0 ||
                            exportedDxf.Bytes.Length > 16777216)
                            throw new InvalidOperationException("Invalid DXF export size.");
                        using (var digest = System.Security.Cryptography.SHA256.Create())
                            if (exportedDxf.Sha256 != BridgeSigner.Hex(digest.ComputeHash(exportedDxf.Bytes)))
                                throw new InvalidOperationException("Invalid DXF export digest.");
                        // The change token is read once and used both in the cursor write and in
                        // the callback provenance. A later sync_cursor must then see this same
                        // token.
                        syncedChange = syncTarget.ChangeToken();
                        syncTarget.WriteCursor(HostSyncRules.AfterExport(syncTarget.ReadCursor(),
                            exportedDxf.Sha256, syncedChange));
                    }
                    else
                    {
                        if (!HostSyncPayload.TryRead(command.Payload, out appliedSync))
                            throw new InvalidOperationException("Invalid sync payload at dispatch.");
                        // Reading the cursor and change token once keeps `CheckSync` and
                        // `AfterSync` working from the same snapshot.
                        var cursor = syncTarget.ReadCursor();
                        syncedChange = syncTarget.ChangeToken();
                        reason = HostSyncRules.CheckSync(cursor, appliedSync, syncedChange);
                        if (reason != null) status = "stale";
                        else syncTarget.WriteCursor(HostSyncRules.AfterSync(cursor,
                            appliedSync, syncedChange));
                    }
                }
                else if (command.Action == "run_tool" || command.Action == "list_tools")
                {
                    var toolTarget = target as IHostToolTarget;
                    // A missing tool target produces the same refusal shape a runner would return,
                    // so the refusal check below handles both cases.
                    exportedTools = toolTarget == null
                        ? HostToolBridge.Refused("run_tool_unavailable")
                        : (command.Action == "run_tool" ? toolTarget.RunTool(command.Payload) : toolTarget.ListTools());
                    // A refusal from the runner becomes a rejected callback carrying the runner's
                    // own reason. The refusal object is still returned as the payload.
                    if ((string)exportedTools["decision"] == "refused")
                    {
                        reason = (string)exportedTools["reason"];
                        status = "rejected";
                    }
                }
                else target.ApplySelection(command.Payload, command.Action == "focus");
            }
            catch (Exception)
            {
                // Failures map to a reason by action: tools give "run_tool_unavailable",
                // apply_plan gives "plan_apply_failed", export_dxf gives "export_failed",
                // sync_cursor gives "sync_failed", and anything else gives
                // "selection_apply_failed".
                reason = command.Action == "run_tool" || command.Action == "list_tools"
                    ? "run_tool_unavailable"
                    : (command.Action == "apply_plan" ? "plan_apply_failed"
                    : (command.Action == "export_dxf" ? "export_failed"
                    : (command.Action == "sync_cursor" ? "sync_failed" : "selection_apply_failed")));
                status = "rejected";
                if (command.Action == "run_tool" || command.Action == "list_tools")
                    exportedTools = HostToolBridge.Refused(reason);
            }
            // Identity fields fall back to `Guid.Empty` when there is no command. With no active
            // document, the fingerprint falls back to a fixed string of zeros after the "sha256:"
            // prefix.
            var result = new HostCallback
            {
                ContractVersion = "leaf.platform.v1alpha1",
                CommandId = command?.CommandId ?? Guid.Empty,
                PlatformTenantId = command?.PlatformTenantId ?? Guid.Empty,
                ProjectId = command?.ProjectId ?? Guid.Empty,
                DrawingId = command?.DrawingId ?? Guid.Empty,
                DrawingVersionId = command?.DrawingVersionId ?? Guid.Empty,
                Nonce = command?.Nonce,
                HandledAt = now,
                Status = status,
                Reason = reason,
                Payload = exportedTools,
                Provenance = JObject.FromObject(new
                {
                    pluginVersion,
                    autocadVersion,
                    documentFingerprint = active?.DocumentFingerprint ?? "sha256:" + new string('0', 64)
                })
            };
            // The change token is reported for stale outcomes too, so the caller can see which
            // document state the sync check compared against.
            if ((status == "applied" || status == "stale") && syncedChange != null)
                result.Provenance["changeToken"] = syncedChange;
            // Plan results add the created handles (an empty array if none came back) and the
            // plan's declared result versions.
            if (status == "applied" && appliedPlan != null)
            {
                result.Provenance["createdHandles"] = new JArray(applied?.CreatedHandles ?? Array.Empty<string>());
                result.Provenance["resultVersion"] = appliedPlan.ResultVersion;
                result.Provenance["resultDrawingVersionId"] = appliedPlan.ResultDrawingVersionId.ToString("D");
            }
            // Only an applied export carries raw bytes. Their digest and length are recorded in
            // provenance for `HostDxfExportMessage`.
            if (status == "applied" && exportedDxf != null)
            {
                result.ExportBytes = exportedDxf.Bytes;
                result.Provenance["exportSha256"] = exportedDxf.Sha256;
                result.Provenance["byteLength"] = exportedDxf.Bytes.Length;
            }
            if (status == "applied" && appliedSync != null)
            {
                result.Provenance["drawingStoreId"] = appliedSync.DrawingStoreId;
                result.Provenance["version"] = appliedSync.Version;
            }
            if (dedupe)
            {
                // When export bytes are present, a JSON round trip stores a separately built copy.
                // The cached entry is then a different object from the callback returned to this
                // caller.
                var durable = result.ExportBytes == null ? result :
                    Newtonsoft.Json.JsonConvert.DeserializeObject<HostCallback>(
                        Newtonsoft.Json.JsonConvert.SerializeObject(result));
                _handled.Add(command.CommandId, Tuple.Create(durable, command.ExpiresAt));
            }
            return result;
        }

        /// <summary>
        /// Delegates straight to the target. The cursor is not rewritten here after a plan is
        /// applied.
        /// </summary>
        static HostPlanApplyResult ApplyPlanOnCursor(IHostPlanTarget target,
            LeafMutationPlan plan, HostPlanPayload payload)
        {
            return target.ApplyPlan(plan, payload);
        }
    }
    /// <summary>
    /// Sync state for a document. The pending fields hold an export awaiting confirmation, and the
    /// synced fields hold the last confirmed content and change token.
    /// </summary>
    public sealed class HostSyncCursor
    {
        public string DrawingStoreId { get; }
        public int Version { get; }
        public string PendingExportSha256 { get; }
        public string PendingExportChangeToken { get; }
        public string SyncedChangeToken { get; }
        public string SyncedContentSha256 { get; }
        public HostSyncCursor(string drawingStoreId = null, int version = 0, string pendingExportSha256 = null,
            string pendingExportChangeToken = null, string syncedChangeToken = null, string syncedContentSha256 = null)
        { DrawingStoreId = drawingStoreId; Version = version; PendingExportSha256 = pendingExportSha256;
          PendingExportChangeToken = pendingExportChangeToken; SyncedChangeToken = syncedChangeToken;
          // The synced digest is lowercased on construction, which `CheckApply` relies on only
          // loosely since it also compares case-insensitively.
          SyncedContentSha256 = syncedContentSha256?.ToLowerInvariant(); }
    }
    public sealed class HostSyncPayload
    {
        public string DrawingStoreId { get; }
        public int Version { get; }
        public string ExportSha256 { get; }
        HostSyncPayload(string drawingStoreId, int version, string exportSha256)
        { DrawingStoreId = drawingStoreId; Version = version; ExportSha256 = exportSha256; }
        /// <summary>
        /// A valid id is 1 to 63 characters. It starts with a lowercase letter or digit and
        /// continues with those plus '_' or '-'.
        /// </summary>
        internal static bool IsDrawingStoreId(string value)
        {
            return !string.IsNullOrEmpty(value) && value.Length <= 63 && IsIdStart(value[0]) &&
                value.All(c => IsIdStart(c) || c == '_' || c == '-');
        }
        static bool IsIdStart(char c) { return (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'); }
        public static bool TryRead(JObject payload, out HostSyncPayload sync)
        {
            sync = null;
            // The payload must have exactly three properties with the expected JSON types, so
            // extra or missing keys are rejected.
            if (payload == null || payload.Count != 3 || payload["drawingStoreId"]?.Type != JTokenType.String ||
                payload["version"]?.Type != JTokenType.Integer || payload["exportSha256"]?.Type != JTokenType.String)
                return false;
            string store = payload.Value<string>("drawingStoreId");
            string digest = payload.Value<string>("exportSha256");
            int version;
            // The digest must be 64 hex characters with no uppercase A to F. `NumberStyles.None`
            // rejects signs, and `int.TryParse` rejects values beyond the int range. The version
            // must be at least 1.
            if (!IsDrawingStoreId(store) || !LeafMutationPlan.IsHex(digest, 64, 64) ||
                digest.Any(c => c >= 'A' && c <= 'F') ||
                !int.TryParse(payload["version"].ToString(), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out version) || version < 1) return false;
            sync = new HostSyncPayload(store, version, digest);
            return true;
        }
    }
    /// <summary>
    /// Pure functions that check or advance a `HostSyncCursor`. They never mutate the cursor passed
    /// in and always build a new one.
    /// </summary>
    public static class HostSyncRules
    {
        /// <summary>
        /// Applying needs a cursor bound to the plan's store and parent version. Its synced change
        /// token must equal the current one, and its synced content must equal the plan's base
        /// digest.
        /// </summary>
        public static string CheckApply(HostSyncCursor current, HostPlanPayload p,
            string planBaseSha256, string changeToken)
        {
            if (current == null || string.IsNullOrEmpty(current.DrawingStoreId)) return "sync_cursor_missing";
            if (current.DrawingStoreId != p.DrawingStoreId || current.Version != p.ParentVersion)
                return "sync_cursor_mismatch";
            if (current.SyncedChangeToken == null || current.SyncedChangeToken != changeToken)
                return "document_changed_since_sync";
            if (current.SyncedContentSha256 == null ||
                !string.Equals(current.SyncedContentSha256, planBaseSha256,
                    StringComparison.OrdinalIgnoreCase))
                return "plan_base_mismatch";
            return null;
        }

        public static HostSyncCursor AfterApply(HostSyncCursor current, HostPlanPayload p, string changeToken)
        {
            // `checked` throws if the plan's result version exceeds the int range.
            return new HostSyncCursor(p.DrawingStoreId, checked((int)p.ResultVersion), null, null,
                changeToken, p.ResultContentSha256);
        }

        /// <summary>
        /// Records a pending export and its change token, and carries the last synced state over
        /// unchanged.
        /// </summary>
        public static HostSyncCursor AfterExport(HostSyncCursor current, string sha256, string changeToken)
        {
            return new HostSyncCursor(current?.DrawingStoreId, current?.Version ?? 0, sha256, changeToken,
                current?.SyncedChangeToken, current?.SyncedContentSha256);
        }
        /// <summary>
        /// Confirms a pending export. For example, with cursor version 3, a sync payload at version
        /// 3 gives "sync_version_not_newer" and version 4 passes. A cursor with no store id accepts
        /// any store.
        /// </summary>
        public static string CheckSync(HostSyncCursor current, HostSyncPayload s, string changeToken)
        {
            if (current == null || string.IsNullOrEmpty(current.PendingExportSha256)) return "no_pending_export";
            if (current.PendingExportSha256 != s.ExportSha256) return "export_mismatch";
            if (current.PendingExportChangeToken != changeToken) return "document_changed_since_export";
            if (current.DrawingStoreId != null && current.DrawingStoreId != s.DrawingStoreId) return "sync_drawing_mismatch";
            if (s.Version <= current.Version) return "sync_version_not_newer";
            return null;
        }

        public static HostSyncCursor AfterSync(HostSyncCursor current, HostSyncPayload s, string changeToken)
        {
            // Confirming clears the pending export and makes the exported digest the synced
            // content at the payload's store and version.
            return new HostSyncCursor(s.DrawingStoreId, s.Version, null, null, changeToken, s.ExportSha256);
        }
    }
    public sealed class HostDxfExport
    {
        public byte[] Bytes { get; set; }
        public string Sha256 { get; set; }
    }
    public static class HostDxfExportMessage
    {
        public static JObject Create(HostCallback callback)
        {
            // Only an applied callback with export bytes can be packaged. Its provenance must
            // carry the export digest written by the dispatcher.
            if (callback == null || callback.Status != "applied" || callback.ExportBytes == null)
                throw new ArgumentException("An applied export callback with bytes is required.", "callback");
            return new JObject
            {
                ["commandId"] = callback.CommandId.ToString("D"),
                ["exportSha256"] = callback.Provenance.Value<string>("exportSha256"),
                ["byteLength"] = callback.ExportBytes.Length,
                ["dxfBase64"] = Convert.ToBase64String(callback.ExportBytes)
            };
        }
    }
    public static class HostToolBridge
    {
        /// <summary>
        /// Process-wide runner. Capabilities report run_tool as true only while it is set.
        /// </summary>
        public static IHostToolRunner Current { get; set; }
        public static JObject Capabilities
        {
            get { return JObject.FromObject(new { maxConcurrent = 2, run_tool = Current != null, version = 1 }); }
        }
        public static bool ValidPayload(JObject payload)
        {
            // Exactly four properties named name, version, packageDigest and args are allowed.
            if (payload == null || payload.Count != 4 ||
                payload.Properties().Any(p => p.Name != "name" && p.Name != "version" && p.Name != "packageDigest" && p.Name != "args")) return false;
            foreach (var n in new[] { "name", "version", "packageDigest" })
                if (payload[n]?.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)payload[n])) return false;
            string digest = (string)payload["packageDigest"];
            // The package digest must be 64 lowercase hex characters, and args must be a JSON
            // object.
            if (digest.Length != 64 || !digest.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')) ||
                !(payload["args"] is JObject)) return false;
            // The limit applies to the compact UTF-8 encoding of args, at most 65536 bytes.
            return Encoding.UTF8.GetByteCount(payload["args"].ToString(Formatting.None)) <= 65536;
        }
        /// <summary>
        /// The dispatcher reads the "decision" and "reason" fields of this object to reject a tool
        /// command.
        /// </summary>
        public static JObject Refused(string reason)
        {
            return new JObject { ["decision"] = "refused", ["reason"] = reason,
                ["result"] = JValue.CreateNull(), ["resultTruncated"] = false,
                ["generation"] = 0, ["durationMs"] = 0 };
        }
    }
}
