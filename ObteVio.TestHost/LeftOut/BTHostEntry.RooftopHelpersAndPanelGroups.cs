/*
 * Validates JSON arguments, runs work on the AutoCAD UI thread under a deadline, reaches plugin
 * types by reflection, and creates panel groups from entity handles. CreateRooftopPanelGroups
 * first requires an idle, writable active document. It reads the existing groups strictly and
 * screens each requested handle in a read transaction. It then builds the plugin core by
 * reflection and calls CreatePanelGroupsFromHandles under a document lock. Finally it checks the
 * save and drop statistics and rereads the groups to confirm the result. RooftopUiWithinAsync
 * writes the static fields _rooftopUiExecuting and _rooftopPendingUi.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Pipes;
using System.Diagnostics;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        /// <summary>
        /// Returns the value only when it is present, a JSON string and not blank, so a missing
        /// value, a number or "  " all throw; the returned value is not trimmed.
        /// </summary>
        static string RequiredRooftopString(JObject args, string name)
        {
            if (args[name] == null || args[name].Type != JTokenType.String ||
                string.IsNullOrWhiteSpace((string)args[name]))
                throw new ArgumentException(name + " must be a nonempty string");
            return (string)args[name];
        }

        static int RooftopTimeout(JObject args)
        {
            // A missing timeout_ms defaults to 120000 ms.
            if (args["timeout_ms"] == null) return 120000;
            if (args["timeout_ms"].Type != JTokenType.Integer)
                throw new ArgumentException("timeout_ms must be an integer");
            // Read as long and range-checked before narrowing, so the int cast cannot overflow;
            // 5000 returns 5000, while 50 or 5000.0 (a Float token) throws.
            long value = args.Value<long>("timeout_ms");
            if (value < 100 || value > 600000)
                throw new ArgumentException("timeout_ms must be between 100 and 600000");
            return (int)value;
        }

        static async Task<T> RooftopUiWithinAsync<T>(Func<T> action, Stopwatch clock, int timeoutMs)
        {
            // The budget comes from the caller's stopwatch, so time spent earlier counts:
            // timeoutMs 1000 with 700 ms elapsed leaves 300 ms to wait.
            int remaining = timeoutMs - (int)clock.ElapsedMilliseconds;
            if (remaining <= 0) throw new TimeoutException("rooftop deadline exceeded");
            Task<T> work = OnUiThreadAsync(() =>
            {
                // The flag stays raised for the whole UI-thread run and is cleared in finally,
                // even when action throws.
                Interlocked.Exchange(ref _rooftopUiExecuting, 1);
                try
                {
                    // Checked again on the UI thread because dispatch can start after the
                    // deadline; the check after action rejects a late result although its effects
                    // have already happened.
                    if (clock.ElapsedMilliseconds >= timeoutMs)
                        throw new TimeoutException("rooftop operation expired before UI dispatch");
                    T value = action();
                    if (clock.ElapsedMilliseconds >= timeoutMs)
                        throw new TimeoutException("rooftop operation completed after its deadline");
                    return value;
                }
                finally
                {
                    Interlocked.Exchange(ref _rooftopUiExecuting, 0);
                }
            });
            // Each call overwrites this with its own dispatched task.
            _rooftopPendingUi = work;
            // If the delay wins, the UI work keeps running; the continuation reads its exception
            // so a later fault is observed, and the message says the outcome is unknown.
            if (await Task.WhenAny(work, Task.Delay(remaining)) != work)
            {
                work.ContinueWith(t => { var _ = t.Exception; },
                    TaskContinuationOptions.OnlyOnFaulted);
                throw new TimeoutException("rooftop operation timed out; outcome unknown; do not retry");
            }
            // Awaiting rethrows the action's exception or either deadline TimeoutException.
            return await work;
        }

        static Document RooftopDocument(bool writable = false)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                throw new InvalidOperationException("no active document");
            // A running command or an open modal dialog, as reported by HealthCheck, blocks all
            // use of the document.
            if (GetCmdActive() != 0 ||
                (bool)((JObject)HealthCheck()).Value<bool>("modal_open"))
                throw new InvalidOperationException("document is not at an idle top-level prompt");
            if (writable && doc.IsReadOnly)
                throw new InvalidOperationException("active document is read-only");
            return doc;
        }

        static string RooftopCommandName(string command)
        {
            // Leading underscores and dots are stripped in any mix, so " _.line " becomes "LINE".
            return command.Trim().TrimStart('_', '.').ToUpperInvariant();
        }

        static Type RooftopPluginType(string name)
        {
            var asm = FindPluginAssembly();
            if (asm == null) throw new InvalidOperationException("plugin assembly not loaded");
            // Looks in the plugin assembly first; otherwise it walks the base-type chain of
            // BranchCmd and searches each base type's assembly, throwing TypeLoadException when
            // nothing matches.
            var type = asm.GetType("ObteVio." + name);
            for (var baseType = asm.GetType("ObteVio.BranchCmd");
                type == null && baseType != null; baseType = baseType.BaseType)
                type = baseType.Assembly.GetType("ObteVio." + name);
            return type ?? throw new TypeLoadException("ObteVio." + name);
        }

        static object RooftopMember(object target, string name)
        {
            var type = target.GetType();
            // A public instance property wins over a field of the same name; non-public members
            // are never found.
            var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property != null) return property.GetValue(target);
            var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (field != null) return field.GetValue(target);
            throw new MissingMemberException(type.FullName, name);
        }

        static JObject RooftopStrict(object value, string reader)
        {
            // Missing ok counts as success; failure is ok false, any error, non-empty warnings, or
            // skipped as a non-empty array or positive integer, and the whole report goes into the
            // exception.
            var report = value as JObject ?? JObject.FromObject(value);
            JToken reasons = report["skipped"];
            bool failed = report.Value<bool?>("ok") == false ||
                report["error"] != null ||
                (report["warnings"] as JArray)?.Count > 0 ||
                (reasons is JArray list && list.Count > 0) ||
                (reasons is JValue count && count.Type == JTokenType.Integer &&
                    count.Value<int>() > 0);
            if (failed) throw new RooftopOperationException(
                "semantic_extraction_failed",
                new JObject { ["reader"] = reader, ["details"] = report });
            return report;
        }

        static JArray RooftopSort(System.Collections.Generic.IEnumerable<JToken> items, string key)
        {
            // Ordinal, stable order on the string key; items lacking the key give null, which
            // sorts first.
            return new JArray(items.OrderBy(t => (string)t[key], StringComparer.Ordinal));
        }

        static JObject CreateRooftopPanelGroups(JArray requested)
        {
            Document doc = RooftopDocument(true);
            var before = RooftopStrict(ReadPanelGroups(), "read_panel_groups");
            // Handles already in any existing group, compared case-insensitively.
            var assigned = new System.Collections.Generic.HashSet<string>(
                ((IEnumerable<JToken>)before["groups"]).SelectMany(g =>
                    g["panelHandles"].Values<string>()), StringComparer.OrdinalIgnoreCase);
            var accepted = new System.Collections.Generic.List<string>();
            var rejections = new JArray();
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (JToken item in requested)
                {
                    // Each item becomes trimmed upper-case text, so "1a3" and "1A3" count as
                    // duplicates.
                    string text = ((object)item).ToString().Trim().ToUpperInvariant();
                    string reason = null;
                    Handle h;
                    // The first failing check wins: parse, duplicate, already assigned, resolve,
                    // erased, type. A second copy of an assigned handle therefore reports
                    // duplicate_input.
                    if (!TryParseHandle(text, out h)) reason = "invalid_handle";
                    else if (!seen.Add(text)) reason = "duplicate_input";
                    else if (assigned.Contains(text)) reason = "already_assigned";
                    else
                    {
                        ObjectId id;
                        if (!doc.Database.TryGetObjectId(h, out id) || id.IsNull) reason = "handle_did_not_resolve";
                        else if (id.IsErased) reason = "entity_erased";
                        else
                        {
                            Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            // Only block references and polylines are accepted; a non-entity
                            // object gives null from the cast and is also unsupported.
                            if (!(entity is BlockReference || entity is Polyline))
                                reason = "unsupported_entity_type";
                        }
                    }
                    if (reason == null) accepted.Add(text);
                    else rejections.Add(new JObject { ["handle"] = text, ["reason"] = reason });
                }
                // The transaction only reads, so committing just closes it.
                tr.Commit();
            }
            Type core = RooftopPluginType("BranchCmdCore");
            object prompt = Activator.CreateInstance(RooftopPluginType("NullUserPrompt"));
            prompt.GetType().GetProperty("Db").SetValue(prompt, doc.Database);
            object writer = RooftopPluginType("NullMessageWriter").GetField("Instance").GetValue(null);
            // The core has exactly one non-public six-parameter constructor; Single throws if
            // there are none or several.
            var ctor = core.GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)
                .Single(c => c.GetParameters().Length == 6);
            object work = ctor.Invoke(new[] { doc.Database, writer, prompt,
                Activator.CreateInstance(RooftopPluginType("PropertiesSettingsAdapter")),
                Activator.CreateInstance(RooftopPluginType("AppDesignStateAdapter")),
                Activator.CreateInstance(RooftopPluginType("DrawingProperties")) });
            var groups = new System.Collections.Generic.List<string>();
            // With nothing accepted the plugin is not called and groups stays empty; otherwise the
            // write happens under a document lock.
            if (accepted.Count > 0)
                using (doc.LockDocument())
                    groups = ((IEnumerable)core.GetMethod("CreatePanelGroupsFromHandles")
                        .Invoke(work, new object[] { accepted })).Cast<string>().ToList();
            // These statistics are read even when the call was skipped. Any save message, outline
            // failure text or positive batch failure count aborts with retry_safe false, since
            // groups may already be written.
            string saveError = RooftopMember(work, "LastSaveBlockExceptionMessage") as string;
            var drops = JObject.FromObject(RooftopMember(work, "LastDropStats"));
            if (!string.IsNullOrEmpty(saveError) ||
                !string.IsNullOrEmpty((string)drops["OutlineFailure"]) ||
                (int?)drops["OutlineBatchFailures"] > 0)
                throw new RooftopOperationException("group_creation_failed", new JObject {
                    ["save_error"] = saveError, ["drop_reasons"] = drops, ["retry_safe"] = false });
            // Every created group handle must appear among the live group block handles.
            var live = RooftopStrict(ReadPanelGroups(), "read_panel_groups");
            var liveHandles = new System.Collections.Generic.HashSet<string>(
                ((IEnumerable<JToken>)live["groups"]).Select(g => (string)g["groupBlockHandle"]),
                StringComparer.OrdinalIgnoreCase);
            if (groups.Any(h => !liveHandles.Contains(h)))
                throw new InvalidOperationException("created group missing from live reread");
            var assignedAfter = new System.Collections.Generic.HashSet<string>(
                ((IEnumerable<JToken>)live["groups"]).SelectMany(g => g["panelHandles"].Values<string>()),
                StringComparer.OrdinalIgnoreCase);
            // Accepted handles found in no live group after creation are reported with a copy of
            // the drop statistics.
            foreach (string h in accepted.Where(h => !assignedAfter.Contains(h)))
                rejections.Add(new JObject { ["handle"] = h,
                    ["reason"] = "not_in_live_group", ["drop_reasons"] = drops.DeepClone() });
            // Handle lists are sorted ordinally, while rejected_handles keeps rejection order:
            // screening rejections first, then not_in_live_group entries.
            return new JObject {
                ["group_mode"] = "Balanced", ["created_handles"] = new JArray(groups.OrderBy(h => h,
                    StringComparer.Ordinal)),
                ["live_handles"] = new JArray(liveHandles.OrderBy(h => h, StringComparer.Ordinal)),
                ["rejected_handles"] = new JArray(rejections.Select(r => r["handle"])),
                ["rejections"] = rejections, ["drop_reasons"] = drops, ["live"] = live };
        }

        static JObject RooftopPoint(Point3d point)
        {
            return new JObject { ["x"] = point.X, ["y"] = point.Y, ["z"] = point.Z };
        }
    }
}
