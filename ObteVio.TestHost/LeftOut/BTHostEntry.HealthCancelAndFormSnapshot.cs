/*
 * Diagnostic and control helpers for a test host running inside AutoCAD. They store a string in an
 * Xrecord under the named objects dictionary's extension dictionary, build a JSON health snapshot,
 * cancel the running command, dump a form's controls, set members by name and select list items.
 * Command state comes from the CMDACTIVE and LASTPROMPT system variables and from static fields
 * shared with the rest of the class: tick counters read with Interlocked and an active-command
 * list read under _cmdHistoryLock. Form work is marshalled onto the form's thread with Invoke.
 * Plugin state is read by reflection, and failures leave default values in place.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Leaf.Telemetry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        /// <summary>Read a chunked XRECORD string from NOD extension dictionary.</summary>
        private static string ReadNamedObjectsExtensionXrecordString(
            Transaction tr, Database db, string key)
        {
            // Everything is opened ForRead, so reading never needs write access. Null is returned
            // when the dictionary is missing, when it has no extension dictionary yet, or when the
            // key is absent.
            var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
            if (nod == null || nod.ExtensionDictionary == ObjectId.Null)
                return null;
            var ext = tr.GetObject(nod.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            if (ext == null || !ext.Contains(key))
                return null;
            var xrec = tr.GetObject(ext.GetAt(key), OpenMode.ForRead) as Xrecord;
            // buf is null when the entry is not an Xrecord or holds no data. The layout it holds
            // is the one WriteChunkedString produces: a count, then the string pieces.
            var buf = xrec?.Data?.AsArray();
            // ReadChunkedString advances pos by ref, so it starts at the first TypedValue of the
            // buffer.
            int pos = 0;
            return ReadChunkedString(buf, ref pos);
        }

        /// <summary>Write a chunked XRECORD string under NOD extension dictionary.</summary>
        private static void WriteNamedObjectsExtensionXrecordString(
            Transaction tr, Database db, string key, string value)
        {
            // The dictionary is opened ForRead and upgraded only when needed, because
            // CreateExtensionDictionary requires it to be write-enabled.
            var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
            if (nod == null) throw new InvalidOperationException("NamedObjectsDictionary not found");
            if (!nod.IsWriteEnabled) nod.UpgradeOpen();
            if (nod.ExtensionDictionary == ObjectId.Null) nod.CreateExtensionDictionary();
            var ext = tr.GetObject(nod.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            if (ext == null) throw new InvalidOperationException("NOD extension dictionary not found");
            if (!ext.IsWriteEnabled) ext.UpgradeOpen();
            // Any existing record under the key is removed first, so the key always ends up
            // holding exactly the freshly built Xrecord.
            if (ext.Contains(key)) ext.Remove(key);
            var xr = new Xrecord();
            var rb = new ResultBuffer();
            // A null value is stored as an empty string, split into pieces of at most 240
            // characters.
            WriteChunkedString(rb, value ?? "", 240);
            xr.Data = rb;
            ext.SetAt(key, xr);
            // The new Xrecord is registered with the transaction after SetAt. It is only persisted
            // if the caller commits tr.
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        /// <summary>Chunked string write shared by NOD key helpers — count + 1000 chunks.</summary>
        private static void WriteChunkedString(
            ResultBuffer rb, string value, int maxChunk)
        {
            if (rb == null) throw new ArgumentNullException(nameof(rb));
            // A non-positive chunk size falls back to 240, so the division below never divides by
            // zero or by a negative number.
            if (maxChunk <= 0) maxChunk = 240;
            if (value == null) value = "";
            // Ceiling division. For example, 500 characters with maxChunk 240 gives (500 + 239) /
            // 240 = 3 chunks of 240, 240 and 20 characters.
            int chunks = (value.Length + maxChunk - 1) / maxChunk;
            // An empty string gives 0 chunks. It is forced to 1, so one empty piece is still
            // written after the count.
            if (chunks <= 0) chunks = 1;
            // The chunk count goes first as an Int32 so a reader knows how many string values
            // follow.
            rb.Add(new TypedValue((int)DxfCode.Int32, chunks));
            for (int i = 0; i < chunks; i++)
            {
                int start = i * maxChunk;
                // Math.Max(0, …) keeps len from going negative. A non-empty value only reaches the
                // empty branch for the single forced chunk.
                int len = Math.Min(maxChunk, Math.Max(0, value.Length - start));
                var part = len > 0 ? value.Substring(start, len) : "";
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, part));
            }
        }

        /// <summary>
        /// Collects every health signal into one JObject. Each probe sits in its own try block, so
        /// one failing source leaves its field at the default and does not abort the report.
        /// </summary>
        private static object HealthCheck()
        {
            bool modal = false;
            string modal_name = null;
            int fcount = 0;
            try
            {
                foreach (Form f in System.Windows.Forms.Application.OpenForms)
                {
                    // Every open form is counted. When several are modal, the last one enumerated
                    // sets modal_name. A name that is empty or just "Form" falls back to the
                    // form's caption.
                    fcount++; if (f != null && f.Modal && f.IsHandleCreated && !f.IsDisposed) { modal = true; modal_name = f.GetType().Name; if (string.IsNullOrEmpty(modal_name) || modal_name == "Form") modal_name = f.Text; }
                }
            }
            catch { }
            // Also check Win32 EnumWindows for owned top-level windows (catches non-Form dialogs)
            if (!modal)
            {
                // The Win32 scan runs only if no modal WinForms form was found. The first titled
                // owned window not judged to be the main window is reported, prefixed "Win32:".
                try
                {
                    foreach (var nd in NativeDialogs.EnumerateOwnedWindows())
                        if (!string.IsNullOrEmpty(nd.Title) && !NativeDialogs.IsLikelyMainAcadWindow(nd))
                        { modal = true; modal_name = "Win32:" + nd.Title; break; }
                }
                catch { }
            }

            // ── pipeline state (best-effort, all reflection-guarded) ──────
            bool paletteVisible = false;
            // These defaults (false, -1, null) are what the report carries whenever the plugin
            // assembly, a type or a property cannot be found.
            bool guardrailsPaletteVisible = false;
            bool guardrailsPanelAvailable = false;
            bool demoMode = false;
            int flowType = -1;
            string flowName = null;
            int stepIndex = -1;
            string stepName = null;
            bool canAdvance = false;
            try
            {
                // All plugin state is read by name through reflection. An exception part way
                // through keeps the values already read and leaves the rest at their defaults.
                var asm = FindPluginAssembly();
                if (asm != null)
                {
                    var ptTypeL2 = asm.GetType("ObteVio.Palette.LeafPaletteSet");
                    var visProp = ptTypeL2?.GetProperty("IsVisible", BindingFlags.Public | BindingFlags.Static);
                    if (visProp != null)
                        paletteVisible = (bool)visProp.GetValue(null);

                    var gp = asm.GetType("ObteVio.Guardrails.UI.GuardrailsPaletteSet");
                    var gVis = gp?.GetProperty("IsVisible", BindingFlags.Public | BindingFlags.Static);
                    if (gVis != null) guardrailsPaletteVisible = (bool)gVis.GetValue(null);
                    var panel = gp?.GetProperty("PanelControl", BindingFlags.Public | BindingFlags.Static);
                    if (panel != null) guardrailsPanelAvailable = panel.GetValue(null) != null;

                    var ptTypeL = asm.GetType("ObteVio.Palette.PaletteController");
                    var ptInst = ptTypeL?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                    if (ptInst != null)
                    {
                        var state = ptInst.GetType().GetProperty("State")?.GetValue(ptInst);
                        if (state != null)
                        {
                            var dmProp = state.GetType().GetProperty("DemoMode");
                            if (dmProp != null) demoMode = (bool)dmProp.GetValue(state);
                        }
                        var ftProp = ptInst.GetType().GetProperty("CurrentFlowType")?.GetValue(ptInst);
                        if (ftProp != null)
                        {
                            // The raw flow value is reported twice: as a number through
                            // Convert.ToInt32 and as text through ToString.
                            flowType = Convert.ToInt32(ftProp);
                            flowName = ftProp.ToString();
                        }
                        var stepIdx = ptInst.GetType().GetProperty("CurrentStepIndex");
                        if (stepIdx != null) stepIndex = (int)stepIdx.GetValue(ptInst);
                        var steps = ptInst.GetType().GetProperty("Steps")?.GetValue(ptInst) as System.Collections.IList;
                        // The step is looked up only when the index is within the list. Otherwise
                        // stepName stays null and canAdvance stays false.
                        if (steps != null && stepIndex >= 0 && stepIndex < steps.Count)
                        {
                            var st = steps[stepIndex];
                            var n = st?.GetType().GetProperty("StepName");
                            if (n != null) stepName = n.GetValue(st) as string;
                            var ca = st?.GetType().GetProperty("CanAdvance");
                            if (ca != null) canAdvance = (bool)ca.GetValue(st);
                        }
                    }
                }
            } catch { }


            // ── active command / idle signals ────────────
            long lastUiIdle = Interlocked.Read(ref _lastUiIdleUtcTicks);
            // Both tick fields are 64-bit and are read with Interlocked.Read, so a concurrent
            // writer cannot produce a torn value.
            long lastPipeReq = Interlocked.Read(ref _lastPipeRequestUtcTicks);
            // The age is -1 when no idle tick has been recorded yet.
            double uiIdleAgeMs = UtcAgeMilliseconds(lastUiIdle);

            // DB mod tick (triage signal). Read only when the UI thread was
            // recently idle.
            int dbmod = -1;
            // GetCmdActive returns -1 when the system variable cannot be read.
            int cmdactive = GetCmdActive();
            string lastPrompt = GetLastPrompt();
            string[] activeCmds = ActiveCommandsSnapshot();
            // The last name in the snapshot is reported as the active command. It is null when the
            // list is empty.
            string activeCmd = activeCmds.Length > 0 ? activeCmds[activeCmds.Length - 1] : null;
            // The prompt is exposed as active only when CMDACTIVE is non-zero. A failed read (-1)
            // also counts as non-zero here.
            string activePrompt = cmdactive != 0 ? lastPrompt : null;

            // Document lock diagnostic
            string docLockMode = null;
            // The lock mode of the active document is reported as text. It is null when there is
            // no document or the call throws.
            try { docLockMode = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.LockMode().ToString(); } catch { }

            // Application quiescence flag (best-effort).
            JToken appQuiescent = JValue.CreateNull();
            try { appQuiescent = new JValue(Autodesk.AutoCAD.ApplicationServices.Core.Application.IsQuiescent); } catch { }

            // DBMOD is read only when the UI thread was idle within the last 2000 ms. An age of
            // 1500 reads it; an age of 2500, or -1, leaves dbmod at -1.
            if (uiIdleAgeMs >= 0 && uiIdleAgeMs < 2000)
            {
                try { dbmod = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD")); }
                catch { }
            }

            // pipe_alive is always true, because building this reply means the request was served.
            // ui_idle_age_ms is rounded to 0.1 ms, or is -1 when unknown.
            var r = new JObject
            {
                ["pipe_alive"] = true,
                ["active_pipe_requests"] = Volatile.Read(ref _activePipeRequests),
                ["last_pipe_request_utc"] = FormatUtcTicks(lastPipeReq),
                ["last_ui_idle_utc"] = FormatUtcTicks(lastUiIdle),
                ["ui_idle_age_ms"] = uiIdleAgeMs >= 0 ? Math.Round(uiIdleAgeMs, 1) : -1,
                ["ui_thread_recently_idle"] = uiIdleAgeMs >= 0 && uiIdleAgeMs < 2000,
                ["marshal_fallback_available"] = _marshalControl != null && _marshalControl.IsHandleCreated,
                ["marshal_fallback_used_count"] = Interlocked.Read(ref _marshalFallbackUsedCount),
                ["modal_open"] = modal,
                ["modal_name"] = modal_name,
                ["forms_count"] = fcount,
                ["palette_visible"] = paletteVisible,
                ["guardrails_palette_visible"] = guardrailsPaletteVisible,
                ["guardrails_panel_available"] = guardrailsPanelAvailable,
                ["demo_mode"] = demoMode,
                ["current_flow_type"] = flowType,
                ["current_flow"] = flowName,
                ["current_step"] = stepIndex,
                ["current_step_name"] = stepName,
                ["current_step_class"] = TryGetCurrentStepClass(),
                ["can_advance"] = canAdvance,
                ["dbmod"] = dbmod,
                ["cmdactive"] = cmdactive,
                ["active_commands"] = new JArray(activeCmds),
                ["active_command"] = activeCmd,
                ["last_prompt"] = lastPrompt,
                ["active_prompt"] = activePrompt,
                ["top_level_prompt"] = cmdactive == 0,
                ["doc_lock_mode"] = docLockMode,
                ["app_quiescent"] = appQuiescent,
                ["cmdline_tail"] = new JArray(TailFallbackCommandLines(5))
            };
            return r;
        }

        /// <summary>
        /// Send Ctrl+C / Escape keystrokes to cancel the active command and
        /// report the command state before and after.
        /// </summary>
        private static object CancelCommand(int escapes, bool verify)
        {
            // The escape count is clamped to 1..10. For example, 0 becomes 1 and 25 becomes 10.
            if (escapes < 1) escapes = 1;
            if (escapes > 10) escapes = 10;
            int cmdactive = GetCmdActive();
            string lastPrompt = GetLastPrompt();
            // The before state is captured first so it can be compared with the state after the
            // keystrokes.
            string[] before = ActiveCommandsSnapshot();

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Without an active document nothing is sent. The reply then carries ok false and
            // identical before and after blocks, built from the same readings.
            if (doc == null)
            {
                return new JObject
                {
                    ["ok"] = false,
                    ["dispatched"] = false,
                    ["reason"] = "no active document",
                    ["before"] = new JObject
                    {
                        ["cmdactive"] = cmdactive,
                        ["active_prompt"] = lastPrompt,
                        ["last_prompt"] = lastPrompt,
                        ["active_commands"] = new JArray(before),
                        ["top_level_prompt"] = cmdactive == 0
                    },
                    ["after"] = new JObject
                    {
                        ["cmdactive"] = cmdactive,
                        ["active_prompt"] = lastPrompt,
                        ["last_prompt"] = lastPrompt,
                        ["active_commands"] = new JArray(before),
                        ["top_level_prompt"] = cmdactive == 0
                    },
                    ["cmdactive"] = cmdactive,
                    ["active_prompt"] = lastPrompt,
                    ["top_level_prompt"] = cmdactive == 0,
                    ["cancelled_count"] = 0,
                    ["cmdactive_before"] = cmdactive,
                    ["last_prompt_before"] = lastPrompt
                };
            }

            // Both strings repeat their control character escapes times and are sent as one
            // string, Ctrl+C characters first and then Escape. With escapes = 2 that is four
            // characters.
            string ctrlEchoes = new string('\u0003', escapes);
            string escEchoes = new string('\u001b', escapes);
            // SendStringToExecute queues the input for the document rather than running it inline,
            // so the readings below may still show the old state.
            doc.SendStringToExecute(ctrlEchoes + escEchoes, true, false, true);

            // With verify, the method waits 250 ms before re-reading, to give the queued
            // keystrokes a chance to run. Without verify, the readings are taken immediately.
            if (verify) System.Threading.Thread.Sleep(250);
            int cmdactiveAfter = GetCmdActive();
            string lastPromptAfter = GetLastPrompt();
            string[] after = ActiveCommandsSnapshot();

            var beforeObj = new JObject
            {
                ["cmdactive"] = cmdactive,
                ["active_prompt"] = lastPrompt,
                ["last_prompt"] = lastPrompt,
                ["active_commands"] = new JArray(before),
                ["top_level_prompt"] = cmdactive == 0
            };
            var afterObj = new JObject
            {
                ["cmdactive"] = cmdactiveAfter,
                ["active_prompt"] = lastPromptAfter,
                ["last_prompt"] = lastPromptAfter,
                ["active_commands"] = new JArray(after),
                ["top_level_prompt"] = cmdactiveAfter == 0
            };

            // ok is always true without verify. With verify, it is true only when CMDACTIVE reads
            // 0 afterwards. cancelled_count is the difference of the two CMDACTIVE readings
            // floored at 0, so 3 before and 1 after gives 2.
            return new JObject
            {
                ["ok"] = !verify || cmdactiveAfter == 0,
                ["dispatched"] = true,
                ["escapes"] = escapes,
                ["before"] = beforeObj,
                ["after"] = afterObj,
                ["cmdactive"] = cmdactiveAfter,
                ["active_prompt"] = lastPromptAfter,
                ["top_level_prompt"] = cmdactiveAfter == 0,
                ["cancelled_count"] = Math.Max(0, cmdactive - cmdactiveAfter),
                ["cmdactive_before"] = cmdactive,
                ["cmdactive_after"] = cmdactiveAfter,
                ["active_commands_before"] = new JArray(before),
                ["active_commands_after"] = new JArray(after),
                ["last_prompt_before"] = lastPrompt,
                ["last_prompt_after"] = lastPromptAfter,
                ["top_level_prompt_after"] = cmdactiveAfter == 0
            };
        }

        // ------------------------------------------------------------------
        // Command state helpers.
        // ------------------------------------------------------------------

        private static int GetCmdActive()
        {
            // Returns -1 if the system variable read throws, and callers treat that as non-zero.
            try { return Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE")); }
            catch { return -1; }
        }

        private static string GetLastPrompt()
        {
            // The as cast yields null when LASTPROMPT is not a string.
            try { return Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("LASTPROMPT") as string; }
            catch { return null; }
        }

        private static string[] ActiveCommandsSnapshot()
        {
            // The array is copied under the shared lock, so callers can enumerate it while other
            // code changes the list.
            lock (_cmdHistoryLock) { return _activeCommandNames.ToArray(); }
        }

        private static string FormatUtcTicks(long utcTicks)
        {
            // Zero or negative ticks mean the event was never recorded, and null is returned.
            // Otherwise the result is the round-trip ISO 8601 form with a UTC marker.
            if (utcTicks <= 0) return null;
            try { return new DateTime(utcTicks, DateTimeKind.Utc).ToString("o"); }
            catch { return null; }
        }

        private static double UtcAgeMilliseconds(long utcTicks)
        {
            // -1 signals an unknown age, and HealthCheck tests for it before using the value.
            if (utcTicks <= 0) return -1;
            try
            {
                double age = (DateTime.UtcNow - new DateTime(utcTicks, DateTimeKind.Utc)).TotalMilliseconds;
                // Timestamps in the future are clamped to an age of 0 rather than going negative.
                return Math.Max(0, age);
            } catch { return -1; }
        }

        private static object SnapshotForm(string formName)
        {
            // Throws when no form with this name is found, so the caller gets an error rather than
            // an empty snapshot.
            var form = FindForm(formName) ?? throw new InvalidOperationException("form not found: " + formName);

            var controls = new JObject();
            // Invoke runs the walk on the form's own thread and blocks until it finishes. controls
            // is fully built before the JObject below is created.
            form.Invoke((Action)(() =>
            {
                foreach (var c in WalkControls(form))
                {
                    // The form itself is skipped, so only its descendants are recorded.
                    if (ReferenceEquals(c, form)) continue;

                    // Key by c.Name, falling back to the designer field name,
                    // then to type + hashcode.
                    string key = c.Name;
                    if (string.IsNullOrEmpty(key)) key = FindFieldNameForControl(form, c);
                    // As a last resort, the key is the type name plus the eight-digit hex hash
                    // code, for example "Label_0012AB34".
                    if (string.IsNullOrEmpty(key)) key = c.GetType().Name + "_" + c.GetHashCode().ToString("X8");

                    var node = new JObject
                    {
                        ["type"] = c.GetType().Name,
                        ["text"] = c.Text ?? "",
                        ["enabled"] = c.Enabled,
                        ["visible"] = c.Visible
                    };

                    // Only the first matching control type adds its extra fields. Other controls
                    // carry just type, text, enabled and visible.
                    if (c is ComboBox cb)
                    {
                        node["selectedIndex"] = cb.SelectedIndex;
                        node["selectedItem"] = cb.SelectedItem?.ToString();
                        node["itemCount"] = cb.Items.Count;
                    }
                    else if (c is CheckBox chk)
                    {
                        node["checked"] = chk.Checked;
                    }
                    else if (c is RadioButton rb)
                    {
                        node["checked"] = rb.Checked;
                    }
                    else if (c is NumericUpDown nud)
                    {
                        node["value"] = nud.Value;
                        node["minimum"] = nud.Minimum;
                        node["maximum"] = nud.Maximum;
                    }
                    else if (c is TrackBar tb)
                    {
                        node["value"] = tb.Value;
                        node["minimum"] = tb.Minimum;
                        node["maximum"] = tb.Maximum;
                    }

                    // Disambiguate any remaining collisions with the hashcode.
                    if (controls.ContainsKey(key))
                        key = key + "_" + c.GetHashCode().ToString("X4");

                    // A colliding key gets the hex hash code appended before it is stored, so an
                    // existing entry is not overwritten by an unrelated control.
                    controls[key] = node;
                }
            }));

            // controlCount is the number of keys stored, which equals the number of controls
            // walked, excluding the form.
            return new JObject
            {
                ["form"] = formName,
                ["formType"] = form.GetType().Name,
                ["formTitle"] = form.Text,
                ["controlCount"] = controls.Count,
                ["controls"] = controls
            };
        }

        /// <summary>Match a control back to its designer field name on the form.</summary>
        private static string FindFieldNameForControl(Form owner, Control target)
        {
            // Fields are searched from the most derived type up through its base types, stopping
            // before object. The first field holding the very same instance wins.
            for (var t = owner.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    // Only fields whose declared type is a Control are checked, which avoids
                    // reading unrelated fields.
                    if (!typeof(Control).IsAssignableFrom(f.FieldType)) continue;
                    try
                    {
                        // A field that throws when read is skipped, and the search continues.
                        if (ReferenceEquals(f.GetValue(owner), target)) return f.Name;
                    }
                    catch { }
                }
            }
            // Null tells SnapshotForm to fall back to the type-plus-hash key.
            return null;
        }

        /// <summary>Generic member setter — handles both fields and properties by name.</summary>
        private static void SetMember(Type t, object target, string name, object value)
        {
            // Try fields first, then properties.
            var f = t.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            // Only public instance members are considered. A field with the name takes precedence
            // over a property with the same name.
            if (f != null)
            {
                // The value is first converted to the field's type, so a string "5" can fill an
                // int. If conversion fails, the raw value is assigned, and an exception from that
                // assignment reaches the caller.
                try { f.SetValue(target, Convert.ChangeType(value, f.FieldType)); }
                catch { f.SetValue(target, value); }
                return;
            }
            var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            // A missing or read-only property is ignored without error, so a name that matches
            // nothing changes nothing.
            if (p != null && p.CanWrite)
            {
                try { p.SetValue(target, Convert.ChangeType(value, p.PropertyType)); }
                catch { p.SetValue(target, value); }
            }
        }

        private static object SelectItem(string formName, string controlName, string item)
        {
            // Both lookups throw at once when the form or control cannot be found, before any
            // UI-thread work happens.
            var form = FindForm(formName) ?? throw new InvalidOperationException("form not found: " + formName);
            var ctrl = FindControl(form, controlName) ?? throw new InvalidOperationException("control not found: " + controlName);

            // Capture mutable result outside the cross-thread closure.
            string matchedDisplay = null;
            int matchedIndex = -1;
            int itemCount = 0;

            // Runs on the form's thread. The closure writes the captured locals, which are read
            // after Invoke returns.
            form.Invoke((Action)(() =>
            {
                System.Collections.IList items = null;
                // Only ComboBox and ListBox are supported. Any other control throws inside Invoke,
                // and the exception reaches the caller.
                if (ctrl is ComboBox cb) items = cb.Items;
                else if (ctrl is ListBox lb) items = lb.Items;
                else throw new InvalidOperationException("control is not selectable: " + ctrl.GetType().Name);

                itemCount = items.Count;
                for (int i = 0; i < items.Count; i++)
                {
                    var raw = items[i]?.ToString() ?? "";
                    // Items match on trimmed text, ignoring case, and a null item is treated as
                    // empty. The first match wins and sets SelectedIndex.
                    if (string.Equals(raw.Trim(), (item ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        matchedIndex = i;
                        matchedDisplay = raw;
                        if (ctrl is ComboBox cb2) cb2.SelectedIndex = i;
                        else if (ctrl is ListBox lb2) lb2.SelectedIndex = i;
                        break;
                    }
                }
            }));

            // A miss throws with the item count, so the caller can tell an empty list from a wrong
            // name.
            if (matchedIndex < 0)
                throw new InvalidOperationException($"item '{item}' not found in {controlName} (Items.Count={itemCount}). " +
                                                    $"Use op:inspect_combo to dump the list.");

            return new JObject
            {
                ["control"] = controlName,
                ["selectedIndex"] = matchedIndex,
                ["selectedDisplay"] = matchedDisplay,
                ["itemCount"] = itemCount
            };
        }
    }
}
