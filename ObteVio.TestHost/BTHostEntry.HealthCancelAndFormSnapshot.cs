/*
 * Serves JSON diagnostics and UI automation for a test host running inside AutoCAD, and stores
 * strings in Xrecords under the named objects dictionary's extension dictionary. HealthCheck
 * gathers modal-dialog state, palette and step state read by reflection from a plugin assembly,
 * timestamps kept in shared static counters, and command-line system variables into one JObject.
 * CancelCommand queues cancel keystrokes to the active document and reports command state before
 * and after. SnapshotForm and SelectItem locate a WinForms form and run their control reads and
 * writes through Invoke on that form's thread. The Xrecord string helpers pair a writer that
 * splits text into chunks with a reader that hands the stored values to ReadChunkedString.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.LayerManager;
using CADApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ACColors = Autodesk.AutoCAD.Colors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        private static string GetApplyMarkerRequestDigest(JObject marker)
        {
            // The null-conditional index returns null for a null marker, and the type check turns
            // a missing key, a JSON null, a number or an object into null as well, so callers get
            // a string only when the marker stores a real JSON string.
            JToken digest = marker?["request_digest"];
            if (digest == null || digest.Type != JTokenType.String) return null;
            return digest.Value<string>();
        }

        private static string ReadNamedObjectsExtensionXrecordString(Transaction tr, Database db, string key)
        {
            // Every object is opened read-only, and this path never creates the extension
            // dictionary or the key. A drawing without either yields null rather than an error, so
            // reading is harmless before anything has been written.
            DBDictionary nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
            if (nod == null || nod.ExtensionDictionary == ObjectId.Null) return null;
            DBDictionary ext = tr.GetObject(nod.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            if (ext == null || !ext.Contains(key)) return null;
            Xrecord xr = tr.GetObject(ext.GetAt(key), OpenMode.ForRead) as Xrecord;
            // If the entry under the key is not an Xrecord, or has no data, a null array is passed
            // on. The index starts at 0 because the chunk count written by WriteChunkedString is
            // the first value in the buffer.
            TypedValue[] tv = xr?.Data?.AsArray();
            int i = 0;
            return ReadChunkedString(tv, ref i);
        }

        // Create or replace an Xrecord in NOD -> ExtensionDictionary under
        // the given key.
        private static void WriteNamedObjectsExtensionXrecordString(Transaction tr, Database db, string key, string value)
        {
            DBDictionary nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
            if (nod == null) throw new InvalidOperationException("NamedObjectsDictionary not found");
            // The dictionary is opened for read and upgraded only when needed, because creating
            // the extension dictionary and setting entries need write access.
            if (!nod.IsWriteEnabled) nod.UpgradeOpen();
            if (nod.ExtensionDictionary == ObjectId.Null) nod.CreateExtensionDictionary();

            DBDictionary ext = tr.GetObject(nod.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            if (ext == null) throw new InvalidOperationException("NOD extension dictionary not found");
            if (!ext.IsWriteEnabled) ext.UpgradeOpen();
            // Removing any existing entry first turns this into a replace, so the key never holds
            // an old Xrecord next to the new one.
            if (ext.Contains(key)) ext.Remove(key);

            Xrecord xr = new Xrecord();
            ResultBuffer rb = new ResultBuffer();
            // A null value is written as an empty string, so reading it back never gives null for
            // a key this method created.
            WriteChunkedString(rb, value ?? "");
            xr.Data = rb;
            ext.SetAt(key, xr);
            // The new Xrecord must be registered with the transaction after SetAt so that it is
            // committed or aborted together with the rest of the transaction's changes.
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        // Xrecord chunking: a code 90 chunk count followed by code 1000
        // strings of up to maxChunk characters each. Reader concatenates
        // in sequence.
        private static void WriteChunkedString(ResultBuffer rb, string value, int maxChunk = 240)
        {
            if (rb == null) throw new ArgumentNullException(nameof(rb));
            // A zero or negative chunk size falls back to 240 instead of causing a divide-by-zero
            // in the count below.
            if (maxChunk <= 0) maxChunk = 240;
            if (value == null) value = "";
            // This is a ceiling division. For example, 500 characters with maxChunk 240 gives (500
            // + 239) / 240 = 3 chunks of 240, 240 and 20 characters.
            int chunkCount = (value.Length + maxChunk - 1) / maxChunk;
            // An empty string gives a count of 0, which is raised to 1, so one empty chunk is
            // still written and the buffer always holds a count followed by at least one string.
            if (chunkCount <= 0) chunkCount = 1;
            rb.Add(new TypedValue((int)DxfCode.Int32, chunkCount));
            for (int i = 0; i < chunkCount; i++)
            {
                int start = i * maxChunk;
                // The length is capped at whatever remains after start, so only the last chunk can
                // be shorter than maxChunk.
                int len = Math.Min(maxChunk, Math.Max(0, value.Length - start));
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, len > 0 ? value.Substring(start, len) : ""));
            }
        }

        private static object HealthCheck()
        {
            bool modal = false;
            string modalName = null;
            int forms = 0;
            try
            {
                // Every open form is counted, but only forms that are modal, have a live handle
                // and are not disposed count as a modal dialog. Because the loop does not break,
                // the last qualifying form in OpenForms is the one reported.
                foreach (Form form in System.Windows.Forms.Application.OpenForms)
                {
                    forms++;
                    if (form != null && form.Modal && form.IsHandleCreated && !form.IsDisposed)
                    {
                        modal = true;
                        modalName = form.GetType().Name;
                        // A form whose type name is empty or just the base "Form" gives no useful
                        // name, so its caption is used instead.
                        if (string.IsNullOrEmpty(modalName) || modalName == "Form") modalName = form.Text;
                    }
                }
            }
            catch {}

            // Also scan unmanaged Win32 windows owned by this process, since
            // native dialogs do not show up in Application.OpenForms.
            if (!modal)
            {
                try
                {
                    foreach (var w in NativeDialogs.EnumerateOwnedWindows())
                    {
                        // The first titled window that is not judged to be the main AutoCAD window
                        // is reported as modal, and its title gets a "Win32:" prefix to set it
                        // apart from managed form names.
                        if (string.IsNullOrEmpty(w.Title)) continue;
                        if (NativeDialogs.IsLikelyMainAcadWindow(w)) continue;
                        modal = true;
                        modalName = "Win32:" + w.Title;
                        break;
                    }
                }
                catch {}
            }
            // These defaults (false, -1, null) are what the JSON reports for any plugin type or
            // property that cannot be found.
            bool pluginVisible = false;
            bool guardrailsPluginVisible = false;
            bool guardrailsPanelAvailable = false;
            bool demoMode = false;
            int currentFlowType = -1;
            string currentFlowTypeName = null;
            int currentStepIndex = -1;
            string currentStepName = null;
            bool currentStepCanAdvance = false;
            try
            {
                // Every plugin value is read by reflection using type and property names, so a
                // missing type or property simply leaves the matching default. An exception
                // partway through stops the remaining probes but keeps the values already read.
                Assembly plugin = FindPluginAssembly();
                if (plugin != null)
                {
                    Type paletteSetType = plugin.GetType("ObteVio.Palette.LeafPaletteSet");
                    PropertyInfo visibleProp = paletteSetType == null ? null : paletteSetType.GetProperty("IsVisible", BindingFlags.Public | BindingFlags.Static);
                    if (visibleProp != null) pluginVisible = (bool)visibleProp.GetValue(null);

                    Type guardrailsPaletteSetType = plugin.GetType("ObteVio.Guardrails.UI.GuardrailsPaletteSet");
                    PropertyInfo guardrailsVisibleProp = guardrailsPaletteSetType == null ? null : guardrailsPaletteSetType.GetProperty("IsVisible", BindingFlags.Public | BindingFlags.Static);
                    if (guardrailsVisibleProp != null) guardrailsPluginVisible = (bool)guardrailsVisibleProp.GetValue(null);

                    PropertyInfo panelProp = guardrailsPaletteSetType == null ? null : guardrailsPaletteSetType.GetProperty("PanelControl", BindingFlags.Public | BindingFlags.Static);
                    // The panel counts as available whenever the static PanelControl property
                    // returns a non-null value.
                    if (panelProp != null) guardrailsPanelAvailable = panelProp.GetValue(null) != null;

                    object controller = plugin.GetType("ObteVio.Palette.PaletteController")?
                        .GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?
                        .GetValue(null);
                    if (controller != null)
                    {
                        object state = controller.GetType().GetProperty("State")?.GetValue(controller);
                        if (state != null)
                        {
                            PropertyInfo demoProp = state.GetType().GetProperty("DemoMode");
                            if (demoProp != null) demoMode = (bool)demoProp.GetValue(state);
                        }
                        object flow = controller.GetType().GetProperty("CurrentFlowType")?.GetValue(controller);
                        if (flow != null)
                        {
                            // The flow value is reported twice: as a number through
                            // Convert.ToInt32, which accepts a boxed enum, and as its ToString
                            // name.
                            currentFlowType = Convert.ToInt32(flow);
                            currentFlowTypeName = flow.ToString();
                        }
                        PropertyInfo stepIndexProp = controller.GetType().GetProperty("CurrentStepIndex");
                        if (stepIndexProp != null) currentStepIndex = (int)stepIndexProp.GetValue(controller);
                        System.Collections.IList steps = controller.GetType().GetProperty("Steps")?.GetValue(controller) as System.Collections.IList;
                        // Step details are read only when the index points inside the Steps list,
                        // so an index of -1 or one past the end leaves the name null and
                        // can_advance false.
                        if (steps != null && currentStepIndex >= 0 && currentStepIndex < steps.Count)
                        {
                            object step = steps[currentStepIndex];
                            PropertyInfo stepNameProp = step?.GetType().GetProperty("StepName");
                            if (stepNameProp != null) currentStepName = stepNameProp.GetValue(step) as string;
                            PropertyInfo canAdvanceProp = step?.GetType().GetProperty("CanAdvance");
                            if (canAdvanceProp != null) currentStepCanAdvance = (bool)canAdvanceProp.GetValue(step);
                        }
                    }
                }
            }
            catch {}

            // Interlocked.Read is used because a 64-bit tick value is not read atomically on every
            // platform, while other threads may be updating these fields.
            long lastUiTicks = Interlocked.Read(ref _lastUiIdleUtcTicks);
            long lastPipeTicks = Interlocked.Read(ref _lastPipeRequestUtcTicks);
            double uiAgeMs = UtcAgeMilliseconds(lastUiTicks);
            int dbmod = -1;
            // CMDACTIVE reads as -1 when it cannot be read. Since -1 is non-zero, active_prompt is
            // still filled in that case, while top_level_prompt is true only for an exact 0.
            int cmdActive = GetCmdActive();
            string lastPrompt = GetLastPrompt();
            string[] activeCommands = ActiveCommandsSnapshot();
            // The last entry of the active-command snapshot is reported as the single active
            // command, and an empty snapshot gives null.
            string activeCommand = activeCommands.Length > 0 ? activeCommands[activeCommands.Length - 1] : null;
            string activePrompt = cmdActive != 0 ? lastPrompt : null;
            string docLockMode = null;
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                docLockMode = doc == null ? null : doc.LockMode().ToString();
            }
            catch { }
            // app_quiescent starts as a JSON null, so the field stays present but null if reading
            // IsQuiescent throws.
            JToken appQuiescent = JValue.CreateNull();
            try { appQuiescent = new JValue(Autodesk.AutoCAD.ApplicationServices.Core.Application.IsQuiescent); }
            catch { }
            // DBMOD is read only when the UI thread recorded idle within the last 2000 ms.
            // Otherwise, and when no idle time has been recorded (age -1), dbmod stays -1.
            if (uiAgeMs >= 0 && uiAgeMs < 2000)
            {
                try { dbmod = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD")); }
                catch { }
            }

            return new JObject
            {
                ["pipe_alive"] = true,
                ["active_pipe_requests"] = Thread.VolatileRead(ref _activePipeRequests),
                ["last_pipe_request_utc"] = FormatUtcTicks(lastPipeTicks),
                ["last_ui_idle_utc"] = FormatUtcTicks(lastUiTicks),
                ["ui_idle_age_ms"] = uiAgeMs >= 0 ? Math.Round(uiAgeMs, 1) : -1,
                ["ui_thread_recently_idle"] = uiAgeMs >= 0 && uiAgeMs < 2000,
                ["marshal_fallback_available"] = _marshalControl != null && _marshalControl.IsHandleCreated,
                ["marshal_fallback_used_count"] = Interlocked.Read(ref _marshalFallbackUsedCount),
                ["modal_open"] = modal,
                ["modal_name"] = modalName,
                ["forms_count"] = forms,
                ["palette_visible"] = pluginVisible,
                ["guardrails_palette_visible"] = guardrailsPluginVisible,
                ["guardrails_panel_available"] = guardrailsPanelAvailable,
                ["demo_mode"] = demoMode,
                ["current_flow_type"] = currentFlowType,
                ["current_flow"] = currentFlowTypeName,
                ["current_step"] = currentStepIndex,
                ["current_step_name"] = currentStepName,
                ["current_step_class"] = TryGetCurrentStepClass(),
                ["can_advance"] = currentStepCanAdvance,
                ["dbmod"] = dbmod,
                ["cmdactive"] = cmdActive,
                ["active_commands"] = new JArray(activeCommands),
                ["active_command"] = activeCommand,
                ["last_prompt"] = lastPrompt,
                ["active_prompt"] = activePrompt,
                ["top_level_prompt"] = cmdActive == 0,
                ["doc_lock_mode"] = docLockMode,
                ["app_quiescent"] = appQuiescent,
                ["cmdline_tail"] = new JArray(TailFallbackCommandLines(5)),
            };
        }

        private static object CancelCommand(int escapes, bool verify)
        {
            // The escape count is clamped to 1..10, so 0 becomes 1 and 25 becomes 10.
            if (escapes < 1) escapes = 1;
            if (escapes > 10) escapes = 10;
            int cmdBefore = GetCmdActive();
            string promptBefore = GetLastPrompt();
            string[] commandsBefore = ActiveCommandsSnapshot();
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Without an active document nothing is sent. The same before snapshot is reported as
            // after, ok and dispatched are false, and cancelled_count is 0.
            if (doc == null)
            {
                JObject emptyBefore = new JObject
                {
                    ["cmdactive"] = cmdBefore,
                    ["active_prompt"] = promptBefore,
                    ["last_prompt"] = promptBefore,
                    ["active_commands"] = new JArray(commandsBefore),
                    ["top_level_prompt"] = cmdBefore == 0,
                };
                return new JObject
                {
                    ["ok"] = false,
                    ["dispatched"] = false,
                    ["reason"] = "no active document",
                    ["before"] = emptyBefore,
                    ["after"] = emptyBefore,
                    ["cmdactive"] = cmdBefore,
                    ["active_prompt"] = promptBefore,
                    ["top_level_prompt"] = cmdBefore == 0,
                    ["cancelled_count"] = 0,
                    ["cmdactive_before"] = cmdBefore,
                    ["last_prompt_before"] = promptBefore,
                };
            }

            // Builds escapes copies of character 3 (Ctrl+C) followed by the same number of
            // character 27 (Esc). For example, escapes = 2 gives the four characters 03 03 1B 1B.
            string sendString = new string((char)3, escapes) + new string((char)27, escapes);
            // The arguments are activate = true, wrapUpInactiveDoc = false and echoCommand = true.
            // The after values below are read only after the 250 ms pause when verify is set, and
            // right away otherwise.
            doc.SendStringToExecute(sendString, true, false, true);
            if (verify) Thread.Sleep(250);
            int cmdAfter = GetCmdActive();
            string promptAfter = GetLastPrompt();
            string[] commandsAfter = ActiveCommandsSnapshot();
            JObject beforeObj = new JObject
            {
                ["cmdactive"] = cmdBefore,
                ["active_prompt"] = promptBefore,
                ["last_prompt"] = promptBefore,
                ["active_commands"] = new JArray(commandsBefore),
                ["top_level_prompt"] = cmdBefore == 0,
            };
            JObject afterObj = new JObject
            {
                ["cmdactive"] = cmdAfter,
                ["active_prompt"] = promptAfter,
                ["last_prompt"] = promptAfter,
                ["active_commands"] = new JArray(commandsAfter),
                ["top_level_prompt"] = cmdAfter == 0,
            };
            // Without verify, ok is true once the keys are dispatched. With verify, ok requires
            // CMDACTIVE to read exactly 0 afterwards. cancelled_count is the drop in CMDACTIVE
            // floored at zero: before 3 and after 0 gives 3, and before -1 and after 0 gives 0.
            return new JObject
            {
                ["ok"] = (!verify || cmdAfter == 0),
                ["dispatched"] = true,
                ["escapes"] = escapes,
                ["before"] = beforeObj,
                ["after"] = afterObj,
                ["cmdactive"] = cmdAfter,
                ["active_prompt"] = promptAfter,
                ["top_level_prompt"] = cmdAfter == 0,
                ["cancelled_count"] = Math.Max(0, cmdBefore - cmdAfter),
                ["cmdactive_before"] = cmdBefore,
                ["cmdactive_after"] = cmdAfter,
                ["active_commands_before"] = new JArray(commandsBefore),
                ["active_commands_after"] = new JArray(commandsAfter),
                ["last_prompt_before"] = promptBefore,
                ["last_prompt_after"] = promptAfter,
                ["top_level_prompt_after"] = cmdAfter == 0,
            };
        }

        static int GetCmdActive()
        {
            // -1 means the variable could not be read or converted, which lets callers tell a
            // failure apart from 0, the value at the top-level prompt.
            try { return Convert.ToInt32(CADApp.GetSystemVariable("CMDACTIVE")); }
            catch { return -1; }
        }

        static string GetLastPrompt()
        {
            // The as cast yields null if LASTPROMPT is not a string, and the catch yields null if
            // reading it throws.
            try { return CADApp.GetSystemVariable("LASTPROMPT") as string; }
            catch { return null; }
        }

        static string[] ActiveCommandsSnapshot()
        {
            // The copy is made while holding _cmdHistoryLock, so callers get a stable array that
            // later changes to _activeCommandNames cannot affect.
            lock (_cmdHistoryLock)
            {
                return _activeCommandNames.ToArray();
            }
        }

        static string FormatUtcTicks(long utcTicks)
        {
            // Zero or negative ticks mean no timestamp has been recorded, so null is returned
            // instead of a year-1 date.
            if (utcTicks <= 0) return null;
            try
            {
                DateTime t = new DateTime(utcTicks, DateTimeKind.Utc);
                // The "o" format gives a round-trip ISO 8601 string, and because the kind is Utc
                // it ends in "Z". Ticks outside the DateTime range throw and end up as null.
                return t.ToString("o");
            }
            catch { return null; }
        }

        static double UtcAgeMilliseconds(long utcTicks)
        {
            // -1 marks an unset or invalid timestamp. A timestamp from 1.5 s ago gives about 1500,
            // and a timestamp in the future is clamped to 0.
            if (utcTicks <= 0) return -1;
            try
            {
                TimeSpan age = DateTime.UtcNow - new DateTime(utcTicks, DateTimeKind.Utc);
                return Math.Max(0, age.TotalMilliseconds);
            }
            catch { return -1; }
        }

        private static object SnapshotForm(string formName)
        {
            Form f = FindForm(formName);
            if (f == null) throw new InvalidOperationException("form not found: " + formName);
            JObject controls = new JObject();
            // Invoke runs the whole walk synchronously on the form's UI thread, so the controls
            // object is fully filled before the return below reads it.
            f.Invoke(new Action(() =>
            {
                foreach (Control c in WalkControls(f))
                {
                    if (c == f) continue;
                    string key = c.Name;
                    // Keys are chosen in this order: the control's Name, then the form field that
                    // holds the control, then the type name plus an 8-digit hex hash, for example
                    // "Label_0012ABCD".
                    if (string.IsNullOrEmpty(key)) key = FindFieldNameForControl(f, c);
                    if (string.IsNullOrEmpty(key)) key = c.GetType().Name + "_" + c.GetHashCode().ToString("X8");
                    JObject info = new JObject
                    {
                        ["type"] = c.GetType().Name,
                        ["text"] = c.Text ?? "",
                        ["enabled"] = c.Enabled,
                        ["visible"] = c.Visible,
                    };
                    if (c is ComboBox cb)
                    {
                        info["selectedIndex"] = cb.SelectedIndex;
                        info["selectedItem"] = cb.SelectedItem?.ToString();
                        info["itemCount"] = cb.Items.Count;
                    }
                    else if (c is CheckBox chk)
                    {
                        info["checked"] = chk.Checked;
                    }
                    else if (c is RadioButton rb)
                    {
                        info["checked"] = rb.Checked;
                    }
                    else if (c is NumericUpDown nud)
                    {
                        // NumericUpDown values are decimals, so these come out as JSON numbers
                        // that can have fractions, while TrackBar values below are integers.
                        info["value"] = nud.Value;
                        info["minimum"] = nud.Minimum;
                        info["maximum"] = nud.Maximum;
                    }
                    else if (c is TrackBar tb)
                    {
                        info["value"] = tb.Value;
                        info["minimum"] = tb.Minimum;
                        info["maximum"] = tb.Maximum;
                    }
                    // Ensure uniqueness of key if multiple unnamed controls share a type name hash collision.
                    if (controls.ContainsKey(key)) key = key + "_" + c.GetHashCode().ToString("X4");
                    controls[key] = info;
                }
            }));
            // controlCount is the number of distinct keys stored, and the form itself is never
            // counted because the walk skips it.
            return new JObject
            {
                ["form"] = formName,
                ["formType"] = f.GetType().Name,
                ["formTitle"] = f.Text,
                ["controlCount"] = controls.Count,
                ["controls"] = controls,
            };
        }

        static string FindFieldNameForControl(Form owner, Control target)
        {
            // Walk the form's class hierarchy + private/public instance fields to
            // find the field name that holds this control.
            for (Type t = owner.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Only fields whose declared type derives from Control are checked, so a
                    // control held in a field typed as object or as an interface is not found.
                    if (!typeof(Control).IsAssignableFrom(f.FieldType)) continue;
                    try
                    {
                        object v = f.GetValue(owner);
                        // This is a reference comparison, so the match must be the same control
                        // instance, not just an equal one.
                        if (v == target) return f.Name;
                    }
                    catch {}
                }
            }
            return null;
        }

        static void SetMember(Type t, object target, string name, object value)
        {
            // Public instance fields are tried before properties, and if neither matches the call
            // does nothing.
            FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (f != null)
            {
                // Convert.ChangeType handles simple conversions, such as "5" to an int field
                // giving 5. If it throws, the raw value is assigned, and an exception from that
                // second assignment is not caught here.
                try { f.SetValue(target, Convert.ChangeType(value, f.FieldType)); }
                catch { f.SetValue(target, value); }
                return;
            }
            PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p != null && p.CanWrite)
            {
                try { p.SetValue(target, Convert.ChangeType(value, p.PropertyType)); }
                catch { p.SetValue(target, value); }
            }
        }

        private static object SelectItem(string formName, string controlName, string item)
        {
            Form f = FindForm(formName);
            if (f == null) throw new InvalidOperationException("form not found: " + formName);
            Control c = FindControl(f, controlName);
            if (c == null) throw new InvalidOperationException("control not found: " + controlName);
            string matchedDisplay = null;
            int matchedIndex = -1;
            int itemCount = 0;
            // Both the type check and the search run on the form's thread, and an exception thrown
            // inside the delegate, such as for a control that is neither a ComboBox nor a ListBox,
            // reaches the caller through Invoke.
            f.Invoke(new Action(() =>
            {
                System.Collections.IList items = null;
                if (c is ComboBox cb) items = cb.Items;
                else if (c is ListBox lb) items = lb.Items;
                else throw new InvalidOperationException("control is not selectable: " + c.GetType().Name);
                itemCount = items.Count;
                for (int i = 0; i < items.Count; i++)
                {
                    string disp = items[i]?.ToString() ?? "";
                    // Matching trims both sides and ignores case, and a null item compares as an
                    // empty string. The first matching entry wins, so " apple " selects an entry
                    // shown as "Apple".
                    if (string.Equals(disp.Trim(), (item ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        matchedIndex = i;
                        matchedDisplay = disp;
                        // Setting SelectedIndex here, on the UI thread, raises the control's usual
                        // selection-change events just as a user's choice would.
                        if (c is ComboBox cb2) { cb2.SelectedIndex = i; }
                        else if (c is ListBox lb2) { lb2.SelectedIndex = i; }
                        break;
                    }
                }
            }));
            // A miss is only detected after Invoke returns, and the thrown message includes the
            // item count captured on the UI thread.
            if (matchedIndex < 0)
            {
                throw new InvalidOperationException(
                    $"item '{item}' not found in {controlName} (Items.Count={itemCount}). " +
                    "Use op:inspect_combo to dump the list.");
            }
            return new JObject
            {
                ["control"] = controlName,
                ["selectedIndex"] = matchedIndex,
                ["selectedDisplay"] = matchedDisplay,
                ["itemCount"] = itemCount,
            };
        }
    }
}
