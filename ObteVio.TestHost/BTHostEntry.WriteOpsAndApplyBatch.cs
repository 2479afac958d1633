/*
 * Carries out the host's write commands against the active AutoCAD drawing, and runs an
 * asynchronous batch-apply pipeline that can be safely resubmitted. Each single-op handler
 * resolves the active document, locks it, opens a transaction, delegates to a matching *Core
 * method, commits, and turns any exception into an {ok:false,error} object. For batches,
 * ApplyBatchSubmit records a BatchJob in _applyBatchJobs keyed by batch_id and queues it. The job
 * runs in application context, where ApplyBatchCore validates every write before applying any and
 * records a marker in the drawing within the same transaction. Two helpers reach plugin types by
 * reflection instead of a compile-time reference.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
    // Reflects into the plugin assembly so we don't take a compile dependency on plugin types. Clears the
    // in-memory DrawingProperties.Default.ElectricalZones, persists via DrawingProperties.Save(), then
    // activates Step 0 so the new state shows.
    private static object ClearElectricalZones()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) throw new InvalidOperationException("no active document");

        // Every loaded assembly is searched and the first match for each name wins; the loop stops
        // as soon as both types are found.
        Type drawingPropertiesType = null;
        Type zoneType = null;
        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                if (drawingPropertiesType == null) drawingPropertiesType = asm.GetType("ObteVio.DrawingProperties");
                if (zoneType == null) zoneType = asm.GetType("ObteVio.ElectricalZone");
                if (drawingPropertiesType != null && zoneType != null) break;
            }
            catch { /* skip unloadable assemblies */ }
        }
        // Only DrawingProperties is mandatory; if ElectricalZone is not found, the zones are still
        // counted but not replaced (see the check before the list swap).
        if (drawingPropertiesType == null) throw new InvalidOperationException("DrawingProperties type not found");

        int clearedCount = 0;
        using (doc.LockDocument())
        {
            // This needs a public parameterless constructor, and Default is read as a public
            // instance field of this new object, not as a static member.
            object dp = Activator.CreateInstance(drawingPropertiesType);
            FieldInfo defaultField = drawingPropertiesType.GetField("Default", BindingFlags.Public | BindingFlags.Instance);
            object def = defaultField?.GetValue(dp);
            if (def == null) throw new InvalidOperationException("Default field missing/null");
            Type defType = def.GetType();

            // Both a property and a field named ElectricalZones are looked up, so either shape
            // works; the property takes precedence when both exist.
            PropertyInfo zonesProp = defType.GetProperty("ElectricalZones", BindingFlags.Public | BindingFlags.Instance);
            FieldInfo zonesField = defType.GetField("ElectricalZones", BindingFlags.Public | BindingFlags.Instance);

            IList existing = null;
            if (zonesProp != null) existing = zonesProp.GetValue(def) as IList;
            else if (zonesField != null) existing = zonesField.GetValue(def) as IList;
            // clearedCount is the size before clearing, so a drawing with 3 zones reports 3; it
            // stays 0 if the member is missing or is not an IList.
            if (existing != null) clearedCount = existing.Count;

            if (zoneType != null && (zonesProp != null || zonesField != null))
            {
                // The list is built as List<ElectricalZone> through reflection because the element
                // type is unknown at compile time, and SetValue needs a value of the member's
                // declared type.
                Type listType = typeof(List<>).MakeGenericType(zoneType);
                object emptyList = Activator.CreateInstance(listType);
                // A read-only property falls through to a same-named field only if one exists;
                // otherwise nothing is assigned.
                if (zonesProp != null && zonesProp.CanWrite) zonesProp.SetValue(def, emptyList);
                else if (zonesField != null) zonesField.SetValue(def, emptyList);
            }

            // Only a parameterless Save overload is used; if there is none, nothing is persisted
            // and no error is raised.
            MethodInfo save = drawingPropertiesType.GetMethod("Save", Type.EmptyTypes);
            save?.Invoke(dp, null);
        }

        // Let Step 0 re-render the (now empty) zone legend. Best-effort: a missing/empty step list just means
        // the activation call is skipped.
        try
        {
            Type pcType = FindPluginAssembly()?.GetType("ObteVio.Palette.PaletteController");
            object controller = pcType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            PropertyInfo stepsProp = controller?.GetType().GetProperty("Steps");
            IList steps = stepsProp?.GetValue(controller) as IList;
            if (steps != null && steps.Count > 0)
            {
                object step0 = steps[0];
                // Activate must be a public parameterless instance method; otherwise the lookup
                // yields null and the call is skipped.
                step0?.GetType().GetMethod("Activate", BindingFlags.Public | BindingFlags.Instance)
                    ?.Invoke(step0, null);
            }
        }
        catch { /* swallow — the zones are already cleared either way */ }

        // The count is returned even when the swap or the save was skipped, so it reflects what
        // was found, not what was removed.
        return new JObject { ["clearedCount"] = clearedCount };
    }

    // Reflects into the plugin assembly so we don't take a compile dependency on its types;
    // delegates to ObteVio.BranchCmd.AssignStringsToInverterByHandles, the handle-based seam of the
    // AssignStringsToInverter command, and converts its dictionary result to JSON.
    private static object PaletteAssignStringsToInverter(string inverterHandle, JArray stringHandlesJson, string distributionMode)
    {
        if (string.IsNullOrEmpty(inverterHandle)) throw new InvalidOperationException("palette_assign_strings_to_inverter: 'inverter_handle' is required");
        if (stringHandlesJson == null || stringHandlesJson.Count == 0) throw new InvalidOperationException("palette_assign_strings_to_inverter: 'string_handles' must contain at least one handle");
        if (Application.DocumentManager.MdiActiveDocument == null) throw new InvalidOperationException("no active document");

        // Null or empty tokens are dropped, so ["", "1A"] becomes ["1A"]; the non-empty check
        // above applies to the raw array, not to this filtered list.
        List<string> strHandles = new List<string>();
        foreach (JToken t in stringHandlesJson)
        {
            string s = t?.ToString();
            if (!string.IsNullOrEmpty(s)) strHandles.Add(s);
        }

        // Each missing piece (assembly, type, constructor) throws its own message, so the caller
        // can tell which lookup failed.
        Type branchCmdType = (FindPluginAssembly()
                ?? throw new InvalidOperationException("plugin assembly not loaded - is ObteVio.bundle deployed?"))
            .GetType("ObteVio.BranchCmd")
            ?? throw new InvalidOperationException("BranchCmd type not found on plugin assembly");
        // The instance is built through its single bool constructor with false.
        object branchCmd = (branchCmdType.GetConstructor(new[] { typeof(bool) })
                ?? throw new InvalidOperationException("BranchCmd(bool) constructor not found"))
            .Invoke(new object[] { false });

        MethodInfo mi = branchCmdType.GetMethod("AssignStringsToInverterByHandles", BindingFlags.Public | BindingFlags.Instance);
        if (mi == null) throw new InvalidOperationException("BranchCmd.AssignStringsToInverterByHandles not found - plugin DLL may be stale; redeploy and retry.");

        object raw;
        // A null distributionMode is sent as "Sequential". TargetInvocationException is unwrapped
        // so the caller sees the plugin's own exception and message.
        try { raw = mi.Invoke(branchCmd, new object[] { inverterHandle, strHandles, distributionMode ?? "Sequential" }); }
        catch (TargetInvocationException tie) { throw tie.InnerException ?? tie; }

        JObject o = new JObject();
        // A result that is not a dictionary yields an empty JSON object, not an error.
        if (raw is IDictionary dict)
        {
            foreach (DictionaryEntry kv in dict)
            {
                string key = kv.Key?.ToString() ?? "";
                // Entries whose key is null or empty are skipped at the top level.
                if (string.IsNullOrEmpty(key)) continue;
                object val = kv.Value;
                // Top-level null values stay JSON null, while null values inside list rows become
                // "" (see below).
                if (val == null) o[key] = JValue.CreateNull();
                else if (val is IList il && !(val is string))
                {
                    JArray arr = new JArray();
                    foreach (object item in il)
                    {
                        // A dictionary item becomes a JSON row. For example
                        // {"handle":"2F","count":null} turns into {"handle":"2F","count":""},
                        // because null values are replaced by an empty string before conversion.
                        if (item is IDictionary itemDict)
                        {
                            JObject row = new JObject();
                            // A null key becomes the "" key, and keys that stringify to the same
                            // text overwrite one another, so the last one wins.
                            foreach (DictionaryEntry kv2 in itemDict) row[kv2.Key?.ToString() ?? ""] = JToken.FromObject(kv2.Value ?? "");
                            arr.Add(row);
                        }
                        else arr.Add(JToken.FromObject(item));
                    }
                    o[key] = arr;
                }
                else o[key] = JToken.FromObject(val);
            }
        }
        return o;
    }

    /// <summary>
    /// Shared guard for every write path here, so a missing document always fails with the same
    /// message.
    /// </summary>
    private static Document RequireActiveDocument()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) throw new InvalidOperationException("no active document");
        return doc;
    }

    /// <summary>
    /// Each single-op wrapper follows one pattern: lock, transaction, Core call, commit. If the
    /// Core call throws, Commit is never reached and disposing the transaction rolls the change
    /// back; the error comes back as data, not as an exception.
    /// </summary>
    private static object SetEntityXData(JObject args)
    {
        try
        {
            Document doc = RequireActiveDocument();
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                JObject result = SetEntityXDataCore(tr, doc.Database, args);
                tr.Commit();
                return result;
            }
        }
        catch (System.Exception ex)
        {
            return new JObject { ["ok"] = false, ["error"] = ex.Message };
        }
    }

    private static object SetDrawingPropertiesWrite(JObject args)
    {
        try
        {
            Document doc = RequireActiveDocument();
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // On success the response lists the property names that were assigned, in input
                // order.
                JArray set = SetDrawingPropertiesCore(tr, doc.Database, args);
                tr.Commit();
                return new JObject { ["ok"] = true, ["set"] = set };
            }
        }
        catch (System.Exception ex)
        {
            return new JObject { ["ok"] = false, ["error"] = ex.Message };
        }
    }

    /// <summary>
    /// Same lock/transaction/commit pattern as the other wrappers; a missing property or handle
    /// surfaces as ok:false.
    /// </summary>
    private static object SetEntityProperty(JObject args)
    {
        try
        {
            Document doc = RequireActiveDocument();
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                JObject result = SetEntityPropertyCore(tr, doc.Database, args);
                tr.Commit();
                return result;
            }
        }
        catch (System.Exception ex)
        {
            return new JObject { ["ok"] = false, ["error"] = ex.Message };
        }
    }

    private static object UpdateElectricalZone(JObject args)
    {
        try
        {
            Document doc = RequireActiveDocument();
            JObject result;
            // result is declared outside the using blocks so that the zone refresh runs after the
            // transaction is disposed and the lock is released.
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                result = UpdateElectricalZoneCore(tr, doc.Database, args);
                tr.Commit();
            }
            // Reached only on success, because a throw in the Core call jumps to the catch.
            TryRefreshZonesStep();
            return result;
        }
        catch (System.Exception ex)
        {
            return new JObject { ["ok"] = false, ["error"] = ex.Message };
        }
    }

    private static object RemoveElectricalZone(JObject args)
    {
        try
        {
            Document doc = RequireActiveDocument();
            JObject result;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                result = RemoveElectricalZoneCore(tr, doc.Database, args);
                tr.Commit();
            }
            // Same order as the update handler: commit, release the lock, then refresh the zones
            // step.
            TryRefreshZonesStep();
            return result;
        }
        catch (System.Exception ex)
        {
            return new JObject { ["ok"] = false, ["error"] = ex.Message };
        }
    }

    /// <summary>
    /// Single-op entry for upsert_annotation, with the same pattern and error shape as the other
    /// wrappers.
    /// </summary>
    private static object UpsertAnnotation(JObject args)
    {
        try
        {
            Document doc = RequireActiveDocument();
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                JObject result = UpsertAnnotationCore(tr, doc.Database, args);
                tr.Commit();
                return result;
            }
        }
        catch (System.Exception ex)
        {
            return new JObject { ["ok"] = false, ["error"] = ex.Message };
        }
    }

    /// <summary>
    /// Single-op entry for upsert_schedule_table; the batch path shares its validator with
    /// upsert_annotation.
    /// </summary>
    private static object UpsertScheduleTable(JObject args)
    {
        try
        {
            Document doc = RequireActiveDocument();
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                JObject result = UpsertScheduleTableCore(tr, doc.Database, args);
                tr.Commit();
                return result;
            }
        }
        catch (System.Exception ex)
        {
            return new JObject { ["ok"] = false, ["error"] = ex.Message };
        }
    }

    /// <summary>
    /// Single-op entry for clear_estimator_artifact, with the same pattern and error shape.
    /// </summary>
    private static object ClearEstimatorArtifact(JObject args)
    {
        try
        {
            Document doc = RequireActiveDocument();
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                JObject result = ClearEstimatorArtifactCore(tr, doc.Database, args);
                tr.Commit();
                return result;
            }
        }
        catch (System.Exception ex)
        {
            return new JObject { ["ok"] = false, ["error"] = ex.Message };
        }
    }

    private static object ApplyBatchSubmit(JObject args)
    {
        // Unlike the single-op wrappers, missing inputs here throw instead of returning ok:false.
        string batchId = args.Value<string>("batch_id");
        if (string.IsNullOrWhiteSpace(batchId)) throw new InvalidOperationException("apply_batch_submit: 'batch_id' is required");
        string requestDigest = args.Value<string>("request_digest");
        if (string.IsNullOrWhiteSpace(requestDigest)) throw new InvalidOperationException("apply_batch_submit: 'request_digest' is required");
        // A missing mode defaults to "atomic", and only "atomic" in any letter case is accepted.
        string mode = args.Value<string>("mode") ?? "atomic";
        if (!string.Equals(mode, "atomic", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("apply_batch_submit: mode must be atomic");
        JArray writes = args.Value<JArray>("writes");
        if (writes == null) throw new InvalidOperationException("apply_batch_submit: 'writes' is required");

        // sequence is deep-cloned so later edits to args cannot change the job, and it becomes
        // JSON null when absent. A missing expect_doc still creates the job, but the job then
        // fails in ValidateExpectedDocument, because the runtime id it requires is blank.
        BatchJob job = new BatchJob(
            batchId,
            requestDigest,
            args["sequence"] == null ? JValue.CreateNull() : args["sequence"].DeepClone(),
            args.Value<JObject>("expect_doc"),
            writes
        );
        // The loop retries whenever a concurrent submit changes the entry between the read and the
        // TryAdd or TryUpdate, so each batch_id ends up with exactly one registered job.
        while (true)
        {
            if (_applyBatchJobs.TryGetValue(batchId, out BatchJob existing))
            {
                // The same id with a different digest is refused and nothing is queued; the digest
                // acts as the request's identity.
                if (!string.Equals(existing.RequestDigest, requestDigest, StringComparison.Ordinal))
                {
                    return new JObject
                    {
                        ["batch_id"] = batchId,
                        ["accepted"] = false,
                        ["error"] = "batch_id reused with a different request_digest"
                    };
                }
                // A failed job with a matching digest is replaced and requeued as a retry.
                // Pending, running or committed jobs are left alone and the call still reports
                // accepted, so resubmitting is harmless.
                if (string.Equals(existing.State, "failed", StringComparison.Ordinal))
                {
                    // TryUpdate succeeds only if the entry is still the same job that was read;
                    // otherwise the loop starts over.
                    if (!_applyBatchJobs.TryUpdate(batchId, job, existing)) continue;
                    QueueApplyBatchJob(job);
                }
                break;
            }
            if (!_applyBatchJobs.TryAdd(batchId, job)) continue;
            QueueApplyBatchJob(job);
            break;
        }

        // accepted means the job is queued or already known, not that its writes were applied.
        return new JObject
        {
            ["batch_id"] = batchId,
            ["accepted"] = true
        };
    }

    private static object ApplyBatchStatus(JObject args)
    {
        string batchId = args.Value<string>("batch_id");
        if (string.IsNullOrWhiteSpace(batchId)) throw new InvalidOperationException("apply_batch_status: 'batch_id' is required");
        // Ids that were never submitted to _applyBatchJobs report "unknown" instead of an error.
        if (!_applyBatchJobs.TryGetValue(batchId, out BatchJob job))
        {
            return new JObject
            {
                ["batch_id"] = batchId,
                ["state"] = "unknown"
            };
        }
        return job.Status();
    }

    private static object ApplyBatchConfirm(JObject args)
    {
        string batchId = args.Value<string>("batch_id");
        if (string.IsNullOrWhiteSpace(batchId)) throw new InvalidOperationException("apply_batch_confirm: 'batch_id' is required");
        // Only the id is checked here; the confirm logic lives in ApplyBatchConfirmCore.
        return ApplyBatchConfirmCore(batchId);
    }

    private static void QueueApplyBatchJob(BatchJob job)
    {
        // Task.Run returns at once, and the work is marshalled through ExecuteInApplicationContext
        // so the document can be locked from application context.
        Task.Run(() =>
        {
            try
            {
                Application.DocumentManager.ExecuteInApplicationContext(_ =>
                {
                    RunApplyBatchJob(job);
                }, null);
            }
            catch (System.Exception ex)
            {
                // RunApplyBatchJob records its own failures, so this catch mainly covers errors
                // from the marshalling call; a job already marked committed is never downgraded to
                // failed.
                if (!string.Equals(job.State, "committed", StringComparison.Ordinal))
                {
                    job.SetState("failed", ex.GetType().Name + ": " + ex.Message);
                }
            }
        });
    }

    private static void RunApplyBatchJob(BatchJob job)
    {
        // The state moves pending→running, then to committed or failed; the reason string keeps
        // the exception type name, e.g. "InvalidOperationException: expect_doc mismatch".
        job.SetState("running", null);
        try
        {
            // The async path always checks expect_doc, so a job fails if the active drawing is not
            // the one the client targeted.
            ApplyBatchCore(job.BatchId, job.RequestDigest, job.Sequence, job.ExpectDoc, job.Writes, true);
            job.SetState("committed", null);
        }
        catch (System.Exception ex)
        {
            job.SetState("failed", ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static void ApplyBatchCore(
        string batchId,
        string requestDigest,
        JToken sequence,
        JObject expectDoc,
        JArray writes,
        bool checkExpectDoc)
    {
        if (string.IsNullOrWhiteSpace(batchId)) throw new InvalidOperationException("batch_id is required");
        if (string.IsNullOrWhiteSpace(requestDigest)) throw new InvalidOperationException("request_digest is required");
        if (writes == null) throw new InvalidOperationException("writes is required");
        Document doc = RequireActiveDocument();
        Database db = doc.Database;
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // The marker stored in the drawing allows a second check against the stored batch, in
            // addition to the in-memory job table.
            JObject marker = ReadApplyMarker(tr, db);
            if (IsConflictingApplyMarkerRequestDigest(marker, batchId, requestDigest))
            {
                throw new InvalidOperationException("batch_id reused with a different request_digest");
            }
            // A batch already committed with the same digest commits an empty transaction and
            // returns, so replaying it applies nothing twice.
            if (IsMatchingCommittedApplyMarker(marker, batchId, requestDigest))
            {
                tr.Commit();
                return;
            }
            if (checkExpectDoc) ValidateExpectedDocument(doc, expectDoc);
            // Every write is validated before any is applied, so an invalid fourth write fails the
            // whole batch with the drawing untouched.
            foreach (JToken wt in writes) ValidateApplyWrite(tr, db, wt as JObject);
            foreach (JToken wt in writes)
            {
                if (!(wt is JObject write)) continue;
                // A write flagged dry_run is validated above but not applied.
                if (write.Value<bool?>("dry_run") ?? false) continue;
                // All writes share one transaction; if any of them throws, Commit is skipped and
                // the earlier writes are rolled back too.
                ApplyWriteCore(tr, db, write);
            }
            // The marker is written in the same transaction as the writes, so either both are
            // recorded or neither is.
            WriteApplyMarker(tr, db, batchId, requestDigest, sequence);
            // The drawing is not saved here; durability is left to the document's own save.
            tr.Commit();
        }
    }

    private static void ValidateExpectedDocument(Document doc, JObject expectDoc)
    {
        string expectedRuntime = expectDoc?.Value<string>("runtime_doc_id");
        // The runtime id is kept per Document in _documentRuntimeIds; the first lookup for a
        // document creates a new GUID, so a client can only match an id it obtained earlier.
        string currentRuntime = (string)_documentRuntimeIds.GetValue(doc, _ => Guid.NewGuid().ToString());
        // A blank expected id always counts as a mismatch, so runtime_doc_id is effectively
        // mandatory.
        if (string.IsNullOrWhiteSpace(expectedRuntime) || !string.Equals(expectedRuntime, currentRuntime, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("expect_doc mismatch");
        }
        string expectedFingerprint = expectDoc?.Value<string>("fingerprint_guid");
        // fingerprint_guid is optional; when present it must match the database's fingerprint
        // exactly, using case-sensitive ordinal comparison.
        if (!string.IsNullOrWhiteSpace(expectedFingerprint))
        {
            string currentFingerprint = doc.Database.FingerprintGuid.ToString();
            if (!string.Equals(expectedFingerprint, currentFingerprint, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("expect_doc fingerprint_guid mismatch");
            }
        }
    }

    private static void ValidateApplyWrite(Transaction tr, Database db, JObject write)
    {
        if (write == null) throw new InvalidOperationException("write must be an object");
        string op = write.Value<string>("op");
        // Missing args are treated as an empty object, so each validator reports its own missing
        // fields instead of failing on null.
        JObject args = write.Value<JObject>("args") ?? new JObject();
        if (string.IsNullOrWhiteSpace(op)) throw new InvalidOperationException("write.op is required");
        switch (op)
        {
            case "set_entity_xdata":
                ValidateLeafest(args.Value<JObject>("leafest"));
                // The handle is resolved during validation as well, using a different final flag
                // from the apply path.
                GetEntityByHandle(tr, db, args.Value<string>("handle"), false);
                break;
            case "set_drawing_properties":
                ValidateDrawingPropertiesSet(tr, db, args);
                break;
            case "set_entity_property":
                ValidateEntityPropertySet(tr, db, args);
                break;
            case "update_electrical_zone":
                ValidateElectricalZoneMutation(tr, db, args, true);
                break;
            case "remove_electrical_zone":
                ValidateElectricalZoneMutation(tr, db, args, false);
                break;
            // Both upsert ops share one validator.
            case "upsert_annotation":
            case "upsert_schedule_table":
                ValidateEstimatorUpsert(args);
                break;
            case "clear_estimator_artifact":
                ValidateClearEstimatorArtifact(args);
                break;
            default:
                throw new InvalidOperationException("unknown batch write op: " + op);
        }
    }

    /// <summary>
    /// The ops here must match the cases in ValidateApplyWrite, since a batch write reaches this
    /// switch only after passing validation.
    /// </summary>
    private static void ApplyWriteCore(Transaction tr, Database db, JObject write)
    {
        string op = write.Value<string>("op");
        JObject args = write.Value<JObject>("args") ?? new JObject();
        switch (op)
        {
            case "set_entity_xdata":
                SetEntityXDataCore(tr, db, args);
                break;
            case "set_drawing_properties":
                SetDrawingPropertiesCore(tr, db, args);
                break;
            case "set_entity_property":
                SetEntityPropertyCore(tr, db, args);
                break;
            case "update_electrical_zone":
                UpdateElectricalZoneCore(tr, db, args);
                break;
            case "remove_electrical_zone":
                RemoveElectricalZoneCore(tr, db, args);
                break;
            case "upsert_annotation":
                UpsertAnnotationCore(tr, db, args);
                break;
            case "upsert_schedule_table":
                UpsertScheduleTableCore(tr, db, args);
                break;
            case "clear_estimator_artifact":
                ClearEstimatorArtifactCore(tr, db, args);
                break;
            default:
                throw new InvalidOperationException("unknown batch write op: " + op);
        }
    }

    private static JObject SetEntityXDataCore(Transaction tr, Database db, JObject args)
    {
        string handle = args.Value<string>("handle");
        JObject leafest = args.Value<JObject>("leafest");
        ValidateLeafest(leafest);
        Entity ent = GetEntityByHandle(tr, db, handle, true);
        SetLeafestXData(tr, db, ent, leafest);
        // The handle is returned in upper case, so its form does not depend on how the caller
        // wrote it.
        return new JObject { ["ok"] = true, ["handle"] = ent.Handle.ToString().ToUpperInvariant() };
    }

    private static JArray SetDrawingPropertiesCore(Transaction tr, Database db, JObject args)
    {
        // Fields are read through GetDrawingPropertyFields; an empty object is rejected just like
        // a missing one.
        JObject fields = GetDrawingPropertyFields(args);
        if (fields == null || fields.Count == 0)
        {
            throw new InvalidOperationException("set_drawing_properties: 'fields' object is required");
        }
        // Read-modify-write: every field is set on one in-memory copy, and that copy is written
        // back once at the end.
        object defaults = ReadDrawingPropertiesDefaults(tr, db);
        JArray set = new JArray();
        foreach (JProperty p in fields.Properties())
        {
            // The strict setter is used, so an unknown name or an unconvertible value throws and
            // the transaction is abandoned.
            SetReflectedMemberStrict(defaults, p.Name, p.Value);
            set.Add(p.Name);
        }
        WriteDrawingPropertiesDefaults(tr, db, defaults);
        return set;
    }

    private static JObject SetEntityPropertyCore(Transaction tr, Database db, JObject args)
    {
        string handle = args.Value<string>("handle");
        string property = args.Value<string>("property");
        if (string.IsNullOrWhiteSpace(property)) throw new InvalidOperationException("set_entity_property: 'property' is required");
        Entity ent = GetEntityByHandle(tr, db, handle, true);
        // The raw token is passed through, so its conversion is left to SetEntityPropertyValue.
        SetEntityPropertyValue(tr, db, ent, property, args["value"]);
        return new JObject { ["ok"] = true, ["handle"] = ent.Handle.ToString().ToUpperInvariant() };
    }

    private static JObject UpdateElectricalZoneCore(Transaction tr, Database db, JObject args)
    {
        string name = args.Value<string>("name");
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("update_electrical_zone: 'name' is required");
        object defaults = ReadDrawingPropertiesDefaults(tr, db);
        IList zones = GetElectricalZonesList(defaults, true);
        // The zone's position in the list is discarded, since only the object itself is modified
        // in place.
        object zone = FindElectricalZone(zones, name, out _);
        if (zone == null) throw new InvalidOperationException("update_electrical_zone: zone not found: " + name);
        // Only keys present in args change; a missing color_index leaves the current color as it
        // is.
        if (args["color_index"] != null) SetReflectedMemberStrict(zone, "ColorIndex", args["color_index"]);
        // panel_handles takes precedence over panels when both are supplied.
        JArray panels = args.Value<JArray>("panel_handles") ?? args.Value<JArray>("panels");
        if (panels != null) SetZonePanelHandles(zone, panels);
        // Writing back the whole defaults object persists the in-place edit to the zone.
        WriteDrawingPropertiesDefaults(tr, db, defaults);
        // The stored zone name is echoed, falling back to the requested name if none can be read.
        return new JObject { ["ok"] = true, ["name"] = GetZoneName(zone) ?? name };
    }
    }
}
