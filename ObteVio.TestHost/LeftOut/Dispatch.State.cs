/*
 * Serves the host's dispatch commands for zones, string-to-inverter assignment, single writes and
 * batch writes against the active AutoCAD drawing. Zone clearing and inverter assignment reach
 * plugin types through reflection, because those types are looked up by name at run time. Each
 * single-write handler locks the document, opens a transaction and calls a matching Core method,
 * which the batch pipeline also uses. A batch submit registers a job in `_applyBatchJobs` keyed by
 * batch_id and queues it onto AutoCAD's application context. The job checks an apply marker stored
 * in the drawing, validates every write, applies the writes and records the marker, all in one
 * transaction that either commits or is dropped as a whole.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using Newtonsoft.Json.Linq;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        /// <summary>
        /// Empties the ElectricalZones list on the drawing-properties defaults, saves, and asks the
        /// palette to re-activate its first step. Unlike the Set* handlers below, failures here are
        /// thrown rather than returned as an ok=false object.
        /// </summary>
        private static object ClearElectricalZones()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                throw new InvalidOperationException("no active document");
            }

            Type type = null;
            Type zoneType = null;
            // Type names are resolved against every loaded assembly, and the scan stops once both
            // are found. An assembly whose GetType throws is skipped, so one faulty assembly does
            // not end the search.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    if (type == null)
                    {
                        type = asm.GetType("ObteVio.DrawingProperties");
                    }

                    if (zoneType == null)
                    {
                        zoneType = asm.GetType("ObteVio.ElectricalZone");
                    }

                    if (type != null && zoneType != null)
                    {
                        break;
                    }
                }
                catch
                {
                }
            }

            if (type == null)
            {
                throw new InvalidOperationException("DrawingProperties type not found");
            }

            int cleared = 0;
            using (doc.LockDocument())
            {
                // A fresh DrawingProperties instance is built, and its public instance field
                // "Default" supplies the object that actually holds the zones. Save is later
                // invoked on this same instance.
                object instance = Activator.CreateInstance(type);
                FieldInfo defaultField = type.GetField("Default", BindingFlags.Instance | BindingFlags.Public);
                object defaults = defaultField?.GetValue(instance);
                if (defaults == null)
                {
                    throw new InvalidOperationException("Default field missing/null");
                }

                Type defType = defaults.GetType();
                PropertyInfo listProp = defType.GetProperty("ElectricalZones", BindingFlags.Instance | BindingFlags.Public);
                FieldInfo listField = defType.GetField("ElectricalZones", BindingFlags.Instance | BindingFlags.Public);
                IList list = null;
                // ElectricalZones may be exposed either as a property or as a field; the property
                // wins when both exist.
                if (listProp != null)
                {
                    list = listProp.GetValue(defaults) as IList;
                }
                else if (listField != null)
                {
                    list = listField.GetValue(defaults) as IList;
                }

                if (list != null)
                {
                    // The count is taken before the list is replaced, so a list of 3 zones reports
                    // clearedCount = 3. A missing or non-IList value reports 0.
                    cleared = list.Count;
                }

                // When the ElectricalZone type was not found, nothing is replaced and the count
                // read above is still returned.
                if (zoneType != null)
                {
                    if (listProp != null || listField != null)
                    {
                        // A new List<ElectricalZone> is assigned instead of calling Clear, so the
                        // member's declared type is matched exactly for SetValue.
                        object emptyList = Activator.CreateInstance(typeof(List<>).MakeGenericType(zoneType));
                        if (listProp != null)
                        {
                            listProp.SetValue(defaults, emptyList);
                        }
                        else if (listField != null)
                        {
                            listField.SetValue(defaults, emptyList);
                        }
                    }
                }

                // Only a parameterless Save is looked for; without one the change stays in memory.
                MethodInfo save = type.GetMethod("Save", Type.EmptyTypes);
                if (save != null)
                {
                    save.Invoke(instance, null);
                }
            }

            // Palette refresh is best effort: any failure, including the controller or Steps being
            // absent, is swallowed so the clear still returns its count.
            try
            {
                Type controllerType = FindPluginAssembly()?.GetType("ObteVio.Palette.PaletteController");
                object controller = controllerType?.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
                PropertyInfo stepsProp = controller?.GetType().GetProperty("Steps");
                object stepsValue = stepsProp?.GetValue(controller);
                IList steps = stepsValue as IList;
                if (steps != null && steps.Count > 0)
                {
                    // Only the first entry of Steps is activated, and only when the list has at
                    // least one entry.
                    object zones = steps[0];
                    MethodInfo activate = zones?.GetType().GetMethod("Activate", BindingFlags.Instance | BindingFlags.Public);
                    activate?.Invoke(zones, null);
                }
            }
            catch
            {
            }

            return new JObject { ["clearedCount"] = cleared };
        }
        /// <summary>
        /// Assigns string entities to an inverter by calling the plugin's BranchCmd through
        /// reflection, then flattens the returned dictionary into JSON.
        /// </summary>
        private static object PaletteAssignStringsToInverter(string inverterHandle, JArray stringHandlesJson, string distributionMode)
        {
            if (string.IsNullOrEmpty(inverterHandle)) throw new InvalidOperationException("palette_assign_strings_to_inverter: 'inverter_handle' is required");
            if (stringHandlesJson == null || stringHandlesJson.Count == 0)
                throw new InvalidOperationException("palette_assign_strings_to_inverter: 'string_handles' must contain at least one handle");
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("no active document");

            var handles = new System.Collections.Generic.List<string>();
            // Tokens whose text is null or empty are dropped. If every token is empty the list
            // passes through empty, since only the raw array's count was checked above.
            foreach (var t in stringHandlesJson) { var s = t?.ToString(); if (!string.IsNullOrEmpty(s)) handles.Add(s); }

            Assembly asm = FindPluginAssembly() ?? throw new InvalidOperationException("plugin assembly not loaded - is ObteVio.bundle deployed?");
            Type branchType = asm.GetType("ObteVio.BranchCmd") ?? throw new InvalidOperationException("BranchCmd type not found on plugin assembly");
            // BranchCmd is built through its (bool) constructor with false.
            object instance = (branchType.GetConstructor(new[] { typeof(bool) })
                ?? throw new InvalidOperationException("BranchCmd(bool) constructor not found"))
                .Invoke(new object[] { false });
            MethodInfo assignMethod = branchType.GetMethod("AssignStringsToInverterByHandles", BindingFlags.Instance | BindingFlags.Public);
            if (assignMethod == null)
                throw new InvalidOperationException("BranchCmd.AssignStringsToInverterByHandles not found - plugin DLL may be stale; redeploy and retry.");
            object resultDict;
            // Reflection wraps the method's own exception, so the inner one is rethrown to give
            // the caller the real message. A missing distribution mode becomes "Sequential".
            try { resultDict = assignMethod.Invoke(instance, new object[] { inverterHandle, handles, distributionMode ?? "Sequential" }); }
            catch (TargetInvocationException tie) { throw tie.InnerException ?? tie; }

            var result = new JObject();
            // A result that is not an IDictionary yields an empty JSON object.
            if (resultDict is System.Collections.IDictionary dict)
            {
                foreach (DictionaryEntry entry in dict)
                {
                    string key = entry.Key?.ToString() ?? "";
                    // Entries whose key is null or prints as empty are skipped.
                    if (string.IsNullOrEmpty(key)) continue;
                    object v = entry.Value;
                    if (v == null) { result[key] = JValue.CreateNull(); continue; }
                    // List values become JSON arrays, and each dictionary item becomes a nested
                    // object. For example, {"assigned": [{"h":"1A", "n":null}]} turns into
                    // {"assigned":[{"h":"1A","n":""}]}, since nested nulls are written as empty
                    // strings, not JSON null.
                    if (v is System.Collections.IList list && !(v is string))
                    {
                        var arr = new JArray();
                        foreach (var item in list)
                        {
                            if (item is System.Collections.IDictionary d)
                            {
                                var o = new JObject();
                                foreach (DictionaryEntry de in d) o[de.Key?.ToString() ?? ""] = JToken.FromObject(de.Value ?? "");
                                arr.Add(o);
                            }
                            else arr.Add(JToken.FromObject(item));
                        }
                        result[key] = arr;
                    }
                    else result[key] = JToken.FromObject(v);
                }
            }
            return result;
        }

        /// <summary>Active document, or throw — every single-write and batch-write core needs one.</summary>
        private static Document RequireActiveDocument()
        {
            // Shared guard used by every handler that writes to the drawing.
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                throw new InvalidOperationException("no active document");
            }

            return doc;
        }

        /// <summary>dispatch `set_entity_xdata`: set one entity's Leafest XData.</summary>
        private static object SetEntityXData(JObject args)
        {
            // The lock is taken before the transaction is opened. Commit runs only when the core
            // returns, so a thrown error disposes the transaction uncommitted and comes back as
            // {ok:false, error}.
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
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>Write fields into the per-doc DrawingProperties.Default.</summary>
        private static object SetDrawingPropertiesWrite(JObject args)
        {
            try
            {
                Document doc = RequireActiveDocument();
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The returned "set" array lists the field names written, in request order.
                    JArray set = SetDrawingPropertiesCore(tr, doc.Database, args);
                    tr.Commit();
                    return new JObject { ["ok"] = true, ["set"] = set };
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>dispatch `set_entity_property`: set one property on one entity.</summary>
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
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Hot-reload for zones: mutate the live drawing's own DrawingProperties.Default in
        /// place and persist it, then refresh the Zones step. A bad arg fails the whole
        /// call with no zone touched.
        /// </summary>
        private static object UpdateElectricalZone(JObject args)
        {
            try
            {
                Document doc = RequireActiveDocument();
                JObject result;
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The Core call runs in its own transaction; the zones refresh waits until the
                    // lock is released and the commit has happened.
                    result = UpdateElectricalZoneCore(tr, doc.Database, args);
                    tr.Commit();
                }

                // Skipped when the core throws, because control jumps straight to the catch.
                TryRefreshZonesStep();
                return result;
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Hot-reload for zones, removal: drop the named zone from the drawing's
        /// DrawingProperties.Default and persist, then refresh the Zones step.
        /// </summary>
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

                // Same order as the update path: commit and release the lock, then refresh.
                TryRefreshZonesStep();
                return result;
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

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
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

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
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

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
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Registers a batch job and returns at once, before any write runs; progress is read back
        /// through ApplyBatchStatus. Missing arguments throw, while a digest conflict comes back as
        /// accepted=false.
        /// </summary>
        private static object ApplyBatchSubmit(JObject args)
        {
            string batchId = args.Value<string>("batch_id");
            if (string.IsNullOrWhiteSpace(batchId))
            {
                throw new InvalidOperationException("apply_batch_submit: 'batch_id' is required");
            }

            string requestDigest = args.Value<string>("request_digest");
            if (string.IsNullOrWhiteSpace(requestDigest))
            {
                throw new InvalidOperationException("apply_batch_submit: 'request_digest' is required");
            }

            // A missing mode defaults to atomic, and any other value is refused. "ATOMIC" is
            // accepted, since the comparison ignores case.
            string mode = args.Value<string>("mode") ?? "atomic";
            if (!string.Equals(mode, "atomic", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("apply_batch_submit: mode must be atomic");
            }

            JArray writes = args.Value<JArray>("writes");
            if (writes == null)
            {
                throw new InvalidOperationException("apply_batch_submit: 'writes' is required");
            }

            // The sequence token is deep-cloned so the job does not share it with the incoming
            // request. A missing sequence becomes an explicit JSON null.
            var job = new BatchJob(
                batchId,
                requestDigest,
                args["sequence"]?.DeepClone() ?? JValue.CreateNull(),
                args.Value<JObject>("expect_doc"),
                writes);
            // Each pass reads the current entry and tries to change it. When another caller adds
            // or replaces the entry in between, TryAdd or TryUpdate fails and the loop starts
            // again with the new state.
            while (true)
            {
                if (!_applyBatchJobs.TryGetValue(batchId, out BatchJob existing))
                {
                    if (!_applyBatchJobs.TryAdd(batchId, job))
                    {
                        continue;
                    }

                    QueueApplyBatchJob(job);
                    break;
                }

                // The same batch_id with a different digest is refused without touching the stored
                // job.
                if (!string.Equals(existing.RequestDigest, requestDigest, StringComparison.Ordinal))
                {
                    return new JObject
                    {
                        ["batch_id"] = batchId,
                        ["accepted"] = false,
                        ["error"] = "batch_id reused with a different request_digest"
                    };
                }

                // A failed job with the same digest is replaced by the new job and queued again,
                // so a retry can proceed.
                if (string.Equals(existing.State, "failed", StringComparison.Ordinal))
                {
                    if (!_applyBatchJobs.TryUpdate(batchId, job, existing))
                    {
                        continue;
                    }

                    QueueApplyBatchJob(job);
                }
                // A same-digest job in any state other than failed is left alone and reported as
                // accepted, making a resubmission idempotent.
                break;
            }

            return new JObject
            {
                ["batch_id"] = batchId,
                ["accepted"] = true
            };
        }

        private static object ApplyBatchStatus(JObject args)
        {
            string batchId = args.Value<string>("batch_id");
            if (string.IsNullOrWhiteSpace(batchId))
            {
                throw new InvalidOperationException("apply_batch_status: 'batch_id' is required");
            }

            // An id never submitted in this process reports state "unknown" rather than throwing.
            if (!_applyBatchJobs.TryGetValue(batchId, out BatchJob job))
            {
                return new JObject { ["batch_id"] = batchId, ["state"] = "unknown" };
            }

            return job.Status();
        }

        private static object ApplyBatchConfirm(JObject args)
        {
            string batchId = args.Value<string>("batch_id");
            if (string.IsNullOrWhiteSpace(batchId))
            {
                throw new InvalidOperationException("apply_batch_confirm: 'batch_id' is required");
            }

            return ApplyBatchConfirmCore(batchId);
        }

        /// <summary>
        /// Hands the job to a pool thread, which asks AutoCAD to run it in the application context;
        /// the submit call does not wait for it.
        /// </summary>
        private static void QueueApplyBatchJob(BatchJob job)
        {
            Task.Run(() =>
            {
                try
                {
                    AcApp.DocumentManager.ExecuteInApplicationContext(_ =>
                    {
                        RunApplyBatchJob(job);
                    }, null);
                }
                catch (Exception ex)
                {
                    // RunApplyBatchJob catches its own errors, so this catch handles failures from
                    // the dispatch itself. A job already marked committed keeps that state.
                    if (!string.Equals(job.State, "committed", StringComparison.Ordinal))
                    {
                        job.SetState("failed", ex.GetType().Name + ": " + ex.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Moves the job from running to committed or failed, recording the exception type and
        /// message on failure. The expected-document check is always on for queued jobs.
        /// </summary>
        private static void RunApplyBatchJob(BatchJob job)
        {
            job.SetState("running");
            try
            {
                ApplyBatchCore(job.BatchId, job.RequestDigest, job.Sequence, job.ExpectDoc, job.Writes, true);
                job.SetState("committed");
            }
            catch (Exception ex)
            {
                job.SetState("failed", ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Applies one batch atomically in a single transaction. A throw at any point leaves the
        /// transaction uncommitted, so none of the writes persist.
        /// </summary>
        private static void ApplyBatchCore(
            string batchId,
            string requestDigest,
            JToken sequence,
            JObject expectDoc,
            JArray writes,
            bool checkExpectDoc)
        {
            if (string.IsNullOrWhiteSpace(batchId))
            {
                throw new InvalidOperationException("batch_id is required");
            }
            if (string.IsNullOrWhiteSpace(requestDigest))
            {
                throw new InvalidOperationException("request_digest is required");
            }
            if (writes == null)
            {
                throw new InvalidOperationException("writes is required");
            }

            Document doc = RequireActiveDocument();
            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The marker stored in the drawing is checked first: a conflicting digest for this
                // batch_id throws.
                JObject newMarker = ReadApplyMarker(tr, db);
                if (IsConflictingApplyMarkerRequestDigest(newMarker, batchId, requestDigest))
                {
                    throw new InvalidOperationException("batch_id reused with a different request_digest");
                }
                // A matching committed marker ends the call with no writes, so replaying a batch
                // already in the drawing does nothing.
                if (IsMatchingCommittedApplyMarker(newMarker, batchId, requestDigest))
                {
                    tr.Commit();
                    return;
                }

                if (checkExpectDoc)
                {
                    // Called with checkExpectDoc set, this throws when the active document is not
                    // the one the client expected.
                    ValidateExpectedDocument(doc, expectDoc);
                }

                // Every write is validated before any is applied, so a bad write in position 5
                // fails the batch before writes 1 to 4 change anything.
                foreach (JToken writeToken in writes)
                {
                    ValidateApplyWrite(tr, db, writeToken as JObject);
                }

                foreach (JToken writeToken in writes)
                {
                    // Writes flagged dry_run pass validation but are not applied. Non-object
                    // tokens never reach here, because validation rejects them.
                    if (writeToken is JObject writeObj && !(writeObj.Value<bool?>("dry_run") ?? false))
                    {
                        ApplyWriteCore(tr, db, writeObj);
                    }
                }

                // The marker is written in the same transaction as the writes, so it persists only
                // when they do.
                WriteApplyMarker(
                    tr,
                    db,
                    batchId,
                    requestDigest,
                    sequence);

                tr.Commit();
            }
        }

        /// <summary>
        /// Requires runtime_doc_id and checks fingerprint_guid only when supplied. A missing
        /// expect_doc or an empty runtime_doc_id throws "expect_doc mismatch".
        /// </summary>
        private static void ValidateExpectedDocument(Document doc, JObject expectDoc)
        {
            string expectedRuntimeDocId = expectDoc?.Value<string>("runtime_doc_id");
            // The runtime id is kept per Document object in this process, and a new GUID string is
            // produced for a document that has none. An id from another session or document
            // therefore does not match.
            string actualRuntimeDocId = (string)_documentRuntimeIds.GetValue(
                doc,
                _ => Guid.NewGuid().ToString());
            if (string.IsNullOrWhiteSpace(expectedRuntimeDocId) ||
                !string.Equals(expectedRuntimeDocId, actualRuntimeDocId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("expect_doc mismatch");
            }

            string expectedFingerprint = expectDoc?.Value<string>("fingerprint_guid");
            if (!string.IsNullOrWhiteSpace(expectedFingerprint))
            {
                string actualFingerprint = doc.Database.FingerprintGuid.ToString();
                if (!string.Equals(expectedFingerprint, actualFingerprint, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("expect_doc fingerprint_guid mismatch");
                }
            }
        }

        /// <summary>
        /// Checks one write without applying it: the op must be known, and its arguments and target
        /// entity or zone must pass that op's validator.
        /// </summary>
        private static void ValidateApplyWrite(Transaction tr, Database db, JObject write)
        {
            if (write == null)
            {
                throw new InvalidOperationException("write must be an object");
            }

            string op = write.Value<string>("op");
            // Missing args count as an empty object, so each validator decides which keys are
            // required.
            JObject args = write.Value<JObject>("args") ?? new JObject();
            if (string.IsNullOrWhiteSpace(op))
            {
                throw new InvalidOperationException("write.op is required");
            }

            switch (op)
            {
                case "set_entity_xdata":
                {
                    JObject leafest = args.Value<JObject>("leafest");
                    ValidateLeafest(leafest);
                    // The entity is only looked up here, not opened for write; this confirms the
                    // handle resolves.
                    GetEntityByHandle(tr, db, args.Value<string>("handle"), requireOpenWrite: false);
                    break;
                }

                case "set_drawing_properties":
                    ValidateDrawingPropertiesSet(tr, db, args);
                    break;

                case "set_entity_property":
                    ValidateEntityPropertySet(tr, db, args);
                    break;

                case "update_electrical_zone":
                    ValidateElectricalZoneMutation(tr, db, args, allowPropertyUpdate: true);
                    break;

                case "remove_electrical_zone":
                    ValidateElectricalZoneMutation(tr, db, args, allowPropertyUpdate: false);
                    break;

                // Both estimator upserts share a single argument validator.
                case "upsert_annotation":
                case "upsert_schedule_table":
                {
                    ValidateEstimatorUpsert(args);
                    break;
                }

                case "clear_estimator_artifact":
                    ValidateClearEstimatorArtifact(args);
                    break;

                default:
                    throw new InvalidOperationException("unknown batch write op: " + op);
            }
        }

        /// <summary>
        /// Applies one write already checked by ValidateApplyWrite. Core results are discarded,
        /// since the batch reports only its state.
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
            // The payload is validated before the entity is opened for write. The returned handle
            // is upper-cased.
            ValidateLeafest(leafest);
            Entity entity = GetEntityByHandle(tr, db, handle, requireOpenWrite: true);
            SetLeafestXData(tr, db, entity, leafest);
            return new JObject
            {
                ["ok"] = true,
                ["handle"] = entity.Handle.ToString().ToUpperInvariant()
            };
        }

        /// <summary>
        /// Requires a non-empty "fields" object. Each field is written strictly onto the defaults,
        /// and the first failure throws before anything is written back.
        /// </summary>
        private static JArray SetDrawingPropertiesCore(Transaction tr, Database db, JObject args)
        {
            JObject fields = GetDrawingPropertyFields(args);
            if (fields == null || fields.Count == 0)
            {
                throw new InvalidOperationException("set_drawing_properties: 'fields' object is required");
            }

            object defaults = ReadDrawingPropertiesDefaults(tr, db);
            JArray set = new JArray();
            foreach (JProperty property in fields.Properties())
            {
                SetReflectedMemberStrict(defaults, property.Name, property.Value);
                set.Add(property.Name);
            }

            // The defaults are written back once, after all fields are set.
            WriteDrawingPropertiesDefaults(tr, db, defaults);
            return set;
        }

        private static JObject SetEntityPropertyCore(Transaction tr, Database db, JObject args)
        {
            string handle = args.Value<string>("handle");
            string property = args.Value<string>("property");
            if (string.IsNullOrWhiteSpace(property))
            {
                throw new InvalidOperationException("set_entity_property: 'property' is required");
            }

            // The value token is passed as given, including a missing one, and
            // SetEntityPropertyValue decides how to convert it.
            Entity entity = GetEntityByHandle(tr, db, handle, requireOpenWrite: true);
            SetEntityPropertyValue(tr, db, entity, property, args["value"]);
            return new JObject
            {
                ["ok"] = true,
                ["handle"] = entity.Handle.ToString().ToUpperInvariant()
            };
        }

        /// <summary>
        /// Changes color and panel handles on one existing zone, found by name; it never creates a
        /// zone.
        /// </summary>
        private static JObject UpdateElectricalZoneCore(Transaction tr, Database db, JObject args)
        {
            string name = args.Value<string>("name");
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new InvalidOperationException("update_electrical_zone: 'name' is required");
            }

            object defaults = ReadDrawingPropertiesDefaults(tr, db);
            // The list is created when missing, but an empty list still fails the lookup below and
            // throws.
            IList list = GetElectricalZonesList(defaults, createIfMissing: true);
            int matchedIndex;
            object zone = FindElectricalZone(list, name, out matchedIndex);
            if (zone == null)
            {
                throw new InvalidOperationException("update_electrical_zone: zone not found: " + name);
            }

            // Runs whenever the key is present, including an explicit JSON null, because the
            // indexer returns a null token rather than C# null.
            if (args["color_index"] != null)
            {
                SetReflectedMemberStrict(zone, "ColorIndex", args["color_index"]);
            }

            // panel_handles takes precedence, and "panels" is read only when panel_handles is
            // absent.
            JArray panelHandles = args.Value<JArray>("panel_handles") ?? args.Value<JArray>("panels");
            if (panelHandles != null)
            {
                SetZonePanelHandles(zone, panelHandles);
            }

            // The reported name comes from the stored zone, falling back to the requested name
            // when none is read.
            WriteDrawingPropertiesDefaults(tr, db, defaults);
            return new JObject
            {
                ["ok"] = true,
                ["name"] = GetZoneName(zone) ?? name
            };
        }
    }
}
