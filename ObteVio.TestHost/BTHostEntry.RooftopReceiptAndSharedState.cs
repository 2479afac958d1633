/*
 * Proves that a rooftop drawing survives a save, close and reopen cycle, and holds the static
 * state and small helper types the host keeps across requests. The receipt method saves the source
 * DWG with QSAVE and checks that DBMOD is zero. It then discards the document, polls until no open
 * document matches its object or path, reopens that path read-only and extracts state from the
 * fresh copy. One stopwatch deadline bounds every phase, and a stages object records how far the
 * run got, in both the success result and the failure details. The other members are static
 * tables, registries and helper types, including batch jobs that keep state and error behind one
 * lock so status snapshots stay consistent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;


namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        // Every stage keeps its own UI timeout, while this outer deadline keeps all
        // delays from extending one request indefinitely.
        private static async Task<JObject> PersistRooftopReceiptAsync(int timeoutMs) {
            // All four phases start false and each flips to true only after its checks pass, so in
            // a failure payload the first false entry marks the phase that failed.
            var stages = new JObject { ["save"]=false, ["close"]=false, ["reopen"]=false, ["extraction"]=false };
            Stopwatch clock = Stopwatch.StartNew();
            Document originalDocument = null;
            string path = null;
            // Returns the milliseconds left in the shared budget, or throws once fewer than 100
            // remain. For example, with timeoutMs 5000 it returns 1000 at 4000 ms elapsed, and
            // throws at 4950 ms. It is called at the start of every phase, so a slow earlier phase
            // cannot let a later one start without budget.
            Func<int> remaining = () => {
                int value = timeoutMs - (int)clock.ElapsedMilliseconds;
                if (value < 100) throw new TimeoutException("receipt deadline exceeded");
                return value;
            };
            try {
                await RooftopUiWithinAsync(() => {
                    remaining();
                    originalDocument = RooftopDocument(true);
                    path = originalDocument.Name;
                    // A relative path or a path with no file on disk stops the receipt before
                    // QSAVE runs, because the later reopen needs a real file at the same path.
                    if (!System.IO.Path.IsPathRooted(path) || !System.IO.File.Exists(path)) throw new InvalidOperationException("receipt requires an existing writable DWG copy");
                    stages["sourceDwg"] = path;
                    return true;
                }, clock, timeoutMs);
                // The trailing newline submits the command, and the wait gets only the budget
                // still left, not the full timeoutMs.
                await RunAndWaitAsync("_.QSAVE\n", remaining());
                await RooftopUiWithinAsync(() => {
                    remaining();
                    // After the save, the active document must still be the same object, still
                    // have the same path, and report DBMOD 0, meaning no unsaved changes. Any
                    // mismatch means the save went elsewhere or left edits behind, so reopening
                    // would not prove persistence.
                    if (!ReferenceEquals(RooftopDocument(true), originalDocument) || !IsSameDwgPath(originalDocument.Name, path) ||
                        Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD")) != 0)
                        throw new InvalidOperationException("save did not leave the source document clean");
                    stages["save"] = true;
                    // CloseAndDiscard starts an asynchronous close. Wait until UI state
                    // proves the one source object is gone before reopening its path.
                    DocumentExtension.CloseAndDiscard(originalDocument);
                    return true;
                }, clock, timeoutMs);
                // Polls on the UI side until no open document is the original object or carries
                // its path. remaining() runs on each pass, so a close that never finishes ends in
                // a TimeoutException rather than an endless loop.
                for (bool closed = false; !closed; ) {
                    remaining();
                    closed = await RooftopUiWithinAsync(() =>
                        !Enumerable.Cast<Document>(Application.DocumentManager).Any(d => ReferenceEquals(d, originalDocument) || IsSameDwgPath(d.Name, path)),
                        clock, timeoutMs);
                    // The 100 ms pause only happens between failed checks, so a close that has
                    // already finished costs no delay.
                    if (!closed) await Task.Delay(100);
                }
                stages["close"] = true;
                return await RooftopUiWithinAsync(() => {
                    remaining();
                    // Runs again right before opening, because another operation could have opened
                    // the same path during the polling gap. Opening it twice would make the
                    // read-only check meaningless.
                    if (Enumerable.Cast<Document>(Application.DocumentManager).Any(d => IsSameDwgPath(d.Name, path)))
                        throw new InvalidOperationException("source document was reopened by another operation");
                    // The second argument requests a read-only open, which the check below
                    // confirms through IsReadOnly.
                    Document reopened = DocumentCollectionExtension.Open(Application.DocumentManager, path, true);
                    Application.DocumentManager.MdiActiveDocument = reopened;
                    // A fresh reopen must be a different object from the discarded one, at the
                    // same path, and read-only. Any other result means the state would not come
                    // from the file on disk.
                    if (ReferenceEquals(reopened, originalDocument) || !IsSameDwgPath(reopened.Name, path) || !reopened.IsReadOnly)
                        throw new InvalidOperationException("fresh read-only reopen failed");
                    stages["reopen"] = true;
                    // The extracted state becomes the success result, and the stages object is
                    // attached to it below, so callers see the same phase record on success as on
                    // failure.
                    JObject state = ReadRooftopState();
                    // Answer once the fresh reopen is extracted.
                    remaining();
                    stages["extraction"] = true;
                    state["persistenceVerified"] = true;
                    state["persistence"] = stages;
                    return state;
                }, clock, timeoutMs);
            } catch (System.Exception error) {
                // Retain phase observations beside the proven failing phase. Callers
                // can then distinguish save/close/reopen/extraction failures
                // without retrying a request that may already have mutated data.
                stages["message"] = error.Message;
                stages["retry_safe"] = false;
                // Command exceptions already know their precise failed phase; keep
                // that answer instead of collapsing it into the generic adapter code.
                if (error is RooftopOperationException phase) stages["details"] = phase.Details;
                // The constructor writes error and ok=false onto stages, so the thrown details
                // carry the phase flags, sourceDwg if it was reached, message, retry_safe and any
                // inner details together.
                throw new RooftopOperationException("persistence_receipt_failed", stages);
            }
        }

        private static readonly List<string> _activeCommandNames = new List<string>();
        /// <summary>
        /// ConditionalWeakTable entries do not keep a Document alive, so a closed document's entry
        /// can be collected without explicit removal.
        /// </summary>
        private static readonly ConditionalWeakTable<Document, object> _documentRuntimeIds = new ConditionalWeakTable<Document, object>();

        /// <summary>
        /// Lookups ignore case, so "layer" and "LAYER" both match "Layer".
        /// </summary>
        private static readonly HashSet<string> AllowedEntityPropertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Layer", "Color", "ColorIndex", "Linetype", "LinetypeScale", "Lineweight", "Visible", "Transparency"
        };

        /// <summary>
        /// Keys use ordinal comparison, so batch ids that differ only in case are separate jobs.
        /// ConcurrentDictionary lets callers on different threads add and read jobs without an
        /// outer lock.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BatchJob> _applyBatchJobs = new ConcurrentDictionary<string, BatchJob>(StringComparer.Ordinal);

        /// <summary>
        /// Maps each op name to an array of strings. An empty array means no names are listed for
        /// that op. The dictionary uses the default string comparer, so op names must match case
        /// exactly.
        /// </summary>
        private static readonly Dictionary<string, string[]> OpSignatures = new Dictionary<string, string[]>
        {
            ["ping"] = new string[0],
            ["__meta_dispatch"] = new string[0],
            ["health_check"] = new string[0],
            ["cancel_command"] = new[] { "escapes", "verify", "_dry_run" },
            ["quit"] = new[] { "_dry_run" },
            ["run"] = new[] { "command", "_dry_run" },
            ["run_and_wait"] = new[] { "command", "timeout_ms" },
            ["create_panel_groups"] = new[] { "panel_handles", "group_mode" },
            ["read_rooftop_receipt"] = new[] { "mode", "timeout_ms" },
            ["read_committed_state"] = new string[0],
            ["string_data_all"] = new string[0],
            ["tail_cmdline"] = new[] { "lines" },
            ["open_dwg"] = new[] { "path", "read_only", "close_others" },
            ["dump_dwg"] = new[] { "path" },
            ["list_forms"] = new string[0],
            ["ui_find"] = new[] { "root", "name", "text", "field", "type", "actionable_only", "visible_only", "index", "limit" },
            ["ui_list"] = new[] { "root", "limit" },
            ["ui_wait"] = new[] { "root", "name", "text", "field", "type", "actionable_only", "visible_only", "index", "limit", "timeout_ms" },
            ["ui_stats"] = new string[0],
            ["ui_click"] = new[] { "id" },
            ["snapshot_form"] = new[] { "form" },
            ["click"] = new[] { "form", "control" },
            ["click_async"] = new[] { "form", "control" },
            ["set_text"] = new[] { "form", "control", "value" },
            ["select"] = new[] { "form", "control", "item" },
            ["inspect_combo"] = new[] { "form", "control", "max_items" },
            ["inspect_form_field"] = new[] { "form", "path", "max_depth" },
            ["palette_inspect_field"] = new[] { "control", "max_depth" },
            ["wait_for"] = new[] { "form", "timeout_ms" },
            ["dismiss_dialogs"] = new[] { "keep" },
            ["screenshot"] = new[] { "target", "path" },
            ["palette_state"] = new string[0],
            ["palette_click"] = new[] { "control" },
            ["palette_click_async"] = new[] { "control" },
            ["palette_set_text"] = new[] { "control", "value" },
            ["palette_advance"] = new string[0],
            ["palette_back"] = new string[0],
            ["palette_set_step"] = new[] { "index", "demo_mode", "flow_type", "scenario_name" },
            ["palette_set_flow"] = new[] { "flow_type", "confirm_wipe" },
            ["palette_refresh"] = new string[0],
            ["dismiss_native_dialog"] = new[] { "title", "button" },
            ["native_dialog_set_text"] = new[] { "title", "control", "text" },
            ["accept_dialog"] = new[] { "form", "button" },
            ["plugin_info"] = new string[0],
            ["set_drawing_properties"] = new[] { "properties", "fields", "_dry_run" },
            ["get_drawing_properties"] = new string[0],
            ["get_settings"] = new string[0],
            ["list_panel_handles"] = new[] { "layer" },
            ["list_layers"] = new string[0],
            ["entity_property"] = new[] { "entity_handle", "property" },
            ["entity_bounds"] = new[] { "entity_handle" },
            ["entity_xdata"] = new[] { "entity_handle", "app_name" },
            ["read_panel_groups"] = new string[0],
            ["read_combiner_string_assignments"] = new string[0],
            ["read_estimator_artifacts"] = new string[0],
            ["read_resolve_journal"] = new string[0],
            ["read_block_xrecord"] = new[] { "handle", "key" },
            ["get_active_document"] = new string[0],
            ["add_electrical_zone"] = new[] { "name", "panel_handles", "color_index", "_dry_run" },
            ["clear_electrical_zones"] = new[] { "_dry_run" },
            ["set_entity_xdata"] = new[] { "handle", "leafest", "_dry_run" },
            ["set_entity_property"] = new[] { "handle", "property", "value", "_dry_run" },
            ["update_electrical_zone"] = new[] { "name", "panel_handles", "panels", "color_index", "_dry_run" },
            ["remove_electrical_zone"] = new[] { "name", "_dry_run" },
            ["upsert_annotation"] = new[] { "item_key", "item_kind", "leafest", "payload", "_dry_run" },
            ["upsert_schedule_table"] = new[] { "item_key", "item_kind", "leafest", "payload", "_dry_run" },
            ["clear_estimator_artifact"] = new[] { "item_key", "handle", "_dry_run" },
            ["apply_batch_submit"] = new[] { "batch_id", "request_digest", "sequence", "expect_doc", "mode", "writes" },
            ["apply_batch_status"] = new[] { "batch_id" },
            ["apply_batch_confirm"] = new[] { "batch_id" },
            ["palette_assign_strings_to_inverter"] = new[] { "inverter_handle", "string_handles", "distribution_mode", "_dry_run" },
            ["list_assemblies"] = new[] { "filter" },
            ["list_acad_commands"] = new[] { "filter" },
            ["dump_entities"] = new[] { "layers", "types", "xdata_apps", "include_bbox" },
            ["dump_geometry"] = new[] { "layers", "max_entities", "max_points" },
            ["entity_detail"] = new[] { "handle" },
            ["entity_details"] = new[] { "handles" },
            ["lisp_eval"] = new[] { "expr", "timeout_ms" },
            ["viewport_transform"] = new string[0],
            ["point_at"] = new[] { "screen_x", "screen_y" },
            ["world_to_screen"] = new[] { "world_x", "world_y", "world_z" },
            ["screen_to_world"] = new[] { "screen_x", "screen_y" },
            ["move_entity"] = new[] { "handle", "dx", "dy", "dz" },
            ["stretch_vertex"] = new[] { "handle", "vertex_index", "new_x", "new_y" },
            ["select_entity"] = new[] { "handles" },
            ["palette_close_all"] = new string[0],
            ["palette_list"] = new[] { "include_labels" },
            ["uia_find_window"] = new[] { "title", "class_name" },
            ["uia_click"] = new[] { "window_title", "button_name" },
            ["uia_list_top_windows"] = new string[0],
            ["zoom_to_layer"] = new[] { "layer", "margin" },
            ["zoom_to_entity"] = new[] { "handle", "margin" },
            ["flash_layer"] = new[] { "layer", "count" },
            ["validate_step"] = new[] { "step" },
        };

        /// <summary>
        /// Entries in this list are meant to be accessed under _cmdHistoryLock, since List&lt;T&gt;
        /// is not thread-safe by itself.
        /// </summary>
        private static readonly List<string> _cmdHistory = new List<string>();
        private static readonly object _cmdHistoryLock = new object();
        /// <summary>
        /// Unlike _documentRuntimeIds, this set holds strong references, so a document stays
        /// reachable while it is listed here.
        /// </summary>
        private static readonly HashSet<Document> _cmdHistoryHookedDocs = new HashSet<Document>();

        private sealed class CableXDataRead
        {
            public string Which;
            public string Circuit;
            public string CircuitTextHandle;
            /// <summary>
            /// Starts as an empty list, so readers can add or count handles without a null check.
            /// </summary>
            public List<string> PanelHandles = new List<string>();
        }

        // One in-memory batch job.
        private sealed class BatchJob
        {
            /// <summary>
            /// The identifying fields are set once in the constructor; only state, error and the
            /// late flag change afterward, and only under _gate.
            /// </summary>
            public readonly string BatchId;
            public readonly string RequestDigest;
            public readonly JToken Sequence;
            public readonly JObject ExpectDoc;
            public readonly JArray Writes;
            private string _error;
            private bool _completedLate;
            private readonly object _gate = new object();
            /// <summary>
            /// Every job begins as "queued" until SetState replaces it.
            /// </summary>
            private string _state = "queued";

            public BatchJob(string batchId, string requestDigest, JToken sequence,
                            JObject expectDoc, JArray writes) {
                BatchId = batchId;
                RequestDigest = requestDigest;
                // A null sequence becomes an explicit JSON null, so Sequence itself is never a
                // null reference.
                Sequence = sequence == null ? JValue.CreateNull() : sequence.DeepClone();
                // A null expectDoc stays null; otherwise the job keeps a new JObject built from
                // the caller's properties rather than the caller's instance.
                ExpectDoc = expectDoc == null ? null : new JObject(expectDoc);
                // Each write is deep-cloned, so later edits to the caller's array or its items do
                // not reach the job. A null writes argument becomes an empty array.
                Writes = writes == null ? new JArray() : new JArray(writes.Select(w => w.DeepClone()));
            }

            // One critical section, so a reader never observes a torn pair
            // (new state with an old error, or vice versa).
            public void SetState(string state, string error) {
                lock (_gate) { _state = state; _error = error; }
            }

            public void MarkCompletedLate() {
                lock (_gate) { _completedLate = true; }
            }

            /// <summary>
            /// Reads under the same lock as SetState, so it never sees a half-applied update.
            /// </summary>
            public string State {
                get { lock (_gate) { return _state; } }
            }

            /// <summary>
            /// Builds the snapshot inside the lock, so state, error and completed_late all come
            /// from one moment. error is added only when non-empty, and completed_late only when it
            /// has been set.
            /// </summary>
            public JObject Status() {
                lock (_gate) {
                    var o = new JObject { ["batch_id"] = BatchId, ["state"] = _state };
                    if (!string.IsNullOrEmpty(_error)) o["error"] = _error;
                    if (_completedLate) o["completed_late"] = true;
                    return o;
                }
            }
        }

        /// <summary>
        /// Carries a JObject payload alongside a short code, which becomes the exception message.
        /// PersistRooftopReceiptAsync copies the Details of an inner instance into its own payload.
        /// </summary>
        private sealed class RooftopOperationException : InvalidOperationException
        {
            public JObject Details { get; }
            /// <summary>
            /// The constructor modifies the details object it is given, adding error set to the
            /// code and ok set to false. The caller's object therefore changes too, and a null
            /// details argument would fail here.
            /// </summary>
            public RooftopOperationException(string code, JObject details) : base(code) {
                Details = details;
                Details["error"] = code;
                Details["ok"] = false;
            }
        }
    }
}
