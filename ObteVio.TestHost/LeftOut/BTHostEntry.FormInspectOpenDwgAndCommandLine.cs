/*
 * Provides the test host's bridge handlers for inspecting and driving a running AutoCAD session:
 * reading a Form's field chain by reflection, snapshotting list controls, closing leftover
 * dialogs, waiting for a form to appear, opening a DWG, tailing the command line and zooming the
 * view to a layer. Forms and controls are located through FindForm and FindControl, and UI-bound
 * reads go through Control.Invoke or OnUiThreadAsync. Command-line history is kept in _cmdHistory
 * under _cmdHistoryLock. InstallCommandHistoryHooks attaches per-document command events that feed
 * RememberCommandLine, and RemoveCommandHistoryHooks detaches them. TailCmdline first tries
 * AutoCAD's internal GetLastCommandLines through reflection and falls back to that recorded
 * history, so the hooks must be installed before commands run for the fallback to have content.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Automation;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Bridges.Security;
using ObteVio.PlatformBridge.Abstractions;
using ObteVio.PlatformBridge.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelneTor;
using Exception = System.Exception;
using DmgdArea = Autodesk.AutoCAD.DatabaseServices.Area;
using DmgdCircle = Autodesk.AutoCAD.DatabaseServices.Circle;
using DmgdEllipse = Autodesk.AutoCAD.DatabaseServices.Ellipse;
using DmgdEntity = Autodesk.AutoCAD.DatabaseServices.Entity;
using DmgdLine = Autodesk.AutoCAD.DatabaseServices.Line;
using DmgdArc = Autodesk.AutoCAD.DatabaseServices.Arc;
using DmgdPolyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using DmgdSolid = Autodesk.AutoCAD.DatabaseServices.Solid;
using DmgdAppService = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        #region Bridge host code

        // ------------------------------------------------------------------
        // host_state.inspect_form_field — walk a dotted path on a Form's
        // field/property chain and return what's found.
        //
        //   path: "masterData.Register" — each segment is matched first
        //         against fields, then properties (case-insensitive), on
        //         the current object.
        //   returns: { form, path, resolved: string, typeName, value }
        //            or { resolved, error, availableMembers } on failure.
        // ------------------------------------------------------------------
        private static object InspectFormField(string formName, string path, int maxDepth)
        {
            // A missing form is thrown as an exception, while a bad path segment below is returned
            // as a JSON error object, so callers see two different failure shapes.
            Form form = FindForm(formName);
            if (form == null)
            {
                throw new InvalidOperationException("form not found: " + formName);
            }
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("inspect_form_field: 'path' is required");
            }

            // The walk starts at the Form itself. For "masterData.Register" it first reads
            // masterData from the form, then Register from that value.
            object current = form;
            string[] segments = path.Split('.');
            List<string> resolved = new List<string>();
            foreach (string seg in segments)
            {
                // A null intermediate value stops the walk. For example, if masterData holds null,
                // the result has resolved "masterData" and an error naming "Register".
                if (current == null)
                {
                    return new JObject
                    {
                        ["resolved"] = string.Join(".", resolved),
                        ["error"] = "null encountered before " + seg
                    };
                }
                // The runtime type is used rather than the declared type, so members added by
                // derived classes are found at each step.
                Type t = current.GetType();
                object next = null;
                // Fields are tried before properties, and only instance members are searched, so
                // static members cannot be reached through a path.
                FieldInfo fi = t.GetField(seg, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (fi != null)
                {
                    next = fi.GetValue(current);
                }
                else
                {
                    PropertyInfo pi = t.GetProperty(seg, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (pi != null)
                    {
                        next = pi.GetValue(current);
                    }
                }
                if (fi == null && next == null)
                {
                    // The failure result lists every instance field and property name of the
                    // current type, deduplicated and sorted, so the caller can correct the segment
                    // that failed.
                    var availableMembers = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                        .Select(fi => fi.Name)
                        .Concat(t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                                   .Select(pi => pi.Name))
                        .Distinct()
                        .OrderBy(n => n)
                        .ToArray();
                    return new JObject
                    {
                        ["resolved"] = string.Join(".", resolved),
                        ["error"] = "no field or property '" + seg + "' on " + t.Name,
                        ["availableMembers"] = JArray.FromObject(availableMembers)
                    };
                }
                // A segment is added to resolved only after it has been read, so on an error
                // resolved holds exactly the prefix that succeeded.
                resolved.Add(seg);
                current = next;
            }

            JToken valueToken;
            // JToken.FromObject serializes the whole object graph with Json.NET. Any failure, such
            // as a reference loop or a throwing getter, becomes a marker string, so the path and
            // type are still returned.
            try
            {
                valueToken = current == null ? JValue.CreateNull() : JToken.FromObject(current);
            }
            catch (Exception ex)
            {
                valueToken = new JValue("<serialization error: " + ex.Message + ">");
            }
            // typeName is the runtime type of the final value and is null when that value is null.
            return new JObject
            {
                ["form"] = formName,
                ["path"] = path,
                ["resolved"] = string.Join(".", resolved),
                ["typeName"] = current?.GetType().FullName,
                ["value"] = valueToken
            };
        }

        // ------------------------------------------------------------------
        // host_state.inspect_combo — snapshot a ComboBox/ListBox's Items
        // collection, together with its current selection.
        //
        // Read on the UI thread via Invoke().
        // ------------------------------------------------------------------
        private static object InspectCombo(string formName, string controlName, int maxItems)
        {
            // Both lookups throw instead of returning an error object.
            Form form = FindForm(formName) ?? throw new InvalidOperationException("form not found: " + formName);
            Control ctrl = FindControl(form, controlName) ?? throw new InvalidOperationException("control not found: " + controlName);
            // A zero or negative maxItems falls back to 50 items.
            if (maxItems <= 0) maxItems = 50;

            // These locals are written inside the Invoke delegate and read after it. This works
            // because Control.Invoke blocks until the delegate has finished on the UI thread.
            JArray snapshot = new JArray();
            int total = 0;
            int selectedIndex = -1;
            string selectedDisplay = null;
            // The delegate runs on the form's UI thread. The exception for an unsupported control
            // type is thrown inside it and is propagated to this caller by Invoke.
            form.Invoke((System.Action)(() =>
            {
                IList items = null;
                // ComboBox is tested first, then ListBox. Any other control type fails.
                ComboBox combo = ctrl as ComboBox;
                if (combo != null)
                {
                    items = combo.Items;
                    selectedIndex = combo.SelectedIndex;
                    selectedDisplay = combo.SelectedItem?.ToString();
                }
                else
                {
                    ListBox lb = ctrl as ListBox;
                    if (lb != null)
                    {
                        items = lb.Items;
                        selectedIndex = lb.SelectedIndex;
                        selectedDisplay = lb.SelectedItem?.ToString();
                    }
                    else
                    {
                        throw new InvalidOperationException("control not a ComboBox/ListBox");
                    }
                }
                // total counts every item even though the snapshot is capped. With 120 items and
                // maxItems 50, totalItems is 120 and itemsShown is 50.
                total = items.Count;
                for (int i = 0; i < items.Count && i < maxItems; i++)
                {
                    // Null items become empty strings, so snapshot positions still line up with
                    // Items indices.
                    snapshot.Add(items[i]?.ToString() ?? "");
                }
            }));

            return new JObject
            {
                ["control"] = controlName,
                ["totalItems"] = total,
                ["selectedIndex"] = selectedIndex,
                ["selectedDisplay"] = selectedDisplay,
                ["itemsShown"] = snapshot.Count,
                ["items"] = snapshot
            };
        }

        // ------------------------------------------------------------------
        // host_state.dismiss_dialogs — close every Form in the host's
        // Application.OpenForms collection whose name, type name or text
        // is not listed in keep.
        //
        // Also sweeps native top-level windows owned by the process that
        // are not AutoCAD's own main window.
        // ------------------------------------------------------------------
        private static object DismissDialogs(List<string> keep)
        {
            // closed collects one label per closed window, plus an error label if the native sweep
            // fails.
            var closed = new List<string>();
            // OpenForms is copied with ToList first because closing a form removes it from that
            // collection during the loop.
            foreach (Form f in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
            {
                string name = f.Name ?? string.Empty;
                string typeName = f.GetType().Name ?? string.Empty;
                string text = f.Text ?? string.Empty;
                // A form is kept when its name, type name or caption equals any keep entry,
                // ignoring case.
                if (keep.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                if (keep.Contains(typeName, StringComparer.OrdinalIgnoreCase)) continue;
                if (keep.Contains(text, StringComparer.OrdinalIgnoreCase)) continue;
                try
                {
                    // Close runs on the form's own thread. A form is recorded only if Invoke
                    // returned, and any failure is swallowed so one form cannot stop the rest.
                    f.Invoke((System.Action)(() => f.Close()));
                    closed.Add("Form:" + typeName + (string.IsNullOrEmpty(text) ? "" : "(" + text + ")"));
                }
                catch { /* best effort */ }
            }
            // Native sweep — runs after the Application.OpenForms walk.
            // Skips windows still backed by a registered Form and never
            // closes the AutoCAD main frame.
            try
            {
                foreach (var w in NativeDialogs.EnumerateOwnedWindows())
                {
                    // Windows without a title are never closed by the native sweep.
                    if (string.IsNullOrEmpty(w.Title)) continue;
                    if (NativeDialogs.IsLikelyMainAcadWindow(w)) continue;
                    if (keep.Contains(w.Title, StringComparer.OrdinalIgnoreCase)) continue;
                    // Native windows can also be kept by their window class name.
                    if (keep.Contains(w.ClassName ?? string.Empty, StringComparer.OrdinalIgnoreCase)) continue;

                    // Skip windows that still belong to a registered Form.
                    bool stillRegistered = false;
                    // OpenForms is read again here, after the first pass. A form whose Close was
                    // cancelled still has a live handle, so it is matched and left alone rather
                    // than closed natively.
                    foreach (Form f in System.Windows.Forms.Application.OpenForms)
                    {
                        try
                        {
                            // IsHandleCreated is checked first because reading Handle on a form
                            // without one would create it.
                            if (f.IsHandleCreated && f.Handle == w.Hwnd)
                            {
                                stillRegistered = true;
                                break;
                            }
                        }
                        catch { }
                    }
                    if (stillRegistered) continue;

                    // A window is closed only after passing every filter above.
                    NativeDialogs.Close(w.Hwnd);
                    closed.Add("Win32:" + w.Title);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the whole native sweep. Entries already added stay in closed,
                // followed by this error label.
                closed.Add("native-sweep-error: " + ex.Message);
            }
            return new { closed };
        }

        // ------------------------------------------------------------------
        // host_state.wait_for — poll OpenForms every 100 ms until a Form
        // with the given name appears, or timeoutMs elapses.
        // ------------------------------------------------------------------
        private static async Task<object> WaitForAsync(string formName, int timeoutMs)
        {
            // A timeoutMs of zero or less means the loop body never runs and the TimeoutException
            // is thrown at once.
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                Form found = null;
                // FindForm runs on the UI thread through OnUiThreadAsync. Its return value is
                // unused, and the result comes back through the captured found variable.
                await OnUiThreadAsync<object>(() =>
                {
                    found = FindForm(formName);
                    return null;
                });
                if (found != null) return new { found = formName };
                // ConfigureAwait(false) keeps the wait off the UI thread; each poll marshals back
                // on its own. The effective interval is 100 ms plus that round trip.
                await Task.Delay(100).ConfigureAwait(false);
            }
            throw new TimeoutException("form did not appear: " + formName);
        }

        // ------------------------------------------------------------------
        // app_state.open_dwg — load a drawing in AutoCAD via
        // Application.DocumentManager.Open(path, readOnly), make it the
        // active document and return the resulting Document.Name.
        // ------------------------------------------------------------------

        /// <summary>
        /// Open (or focus) a DWG via the host's <see cref="DocumentManager"/>.
        /// When <paramref name="closeOthers"/> is true and the target is
        /// already the active document with the same read-only mode, it is
        /// reused. Otherwise every open document with the target's path is
        /// closed WITHOUT SAVING before the target is opened again. The
        /// closed doc names are returned in <c>closeOthersAttempted</c>.
        /// </summary>
        private static object OpenDwg(string path, bool readOnly, bool closeOthers = false)
        {
            // Input is validated before anything touches the DocumentManager.
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("open_dwg requires a path");
            if (!File.Exists(path))
                throw new FileNotFoundException("DWG not found", path);

            var closedDocNames = new List<string>();
            bool reusedExistingTarget = false;

            string fullPath;
            // fullPath is used for every comparison. If GetFullPath throws, the path is compared
            // as given.
            try { fullPath = Path.GetFullPath(path); } catch { fullPath = path; }

            // Without closeOthers, existing documents are left alone and Open is called directly.
            if (closeOthers)
            {
                DocumentCollection docMgr = DmgdAppService.DocumentManager;
                Document activeDoc = docMgr.MdiActiveDocument;

                // If the requested file is already active with the same
                // read-only mode, this is a no-op: return its name.
                if (activeDoc != null
                    && IsSameDwgPath(activeDoc.Name, fullPath)
                    && activeDoc.IsReadOnly == readOnly)
                {
                    // Editor messages are best effort and never affect the result.
                    try { activeDoc.Editor?.WriteMessage("\n[open_dwg] close_others: target already active at '" + activeDoc.Name + "' - reusing\n"); } catch { }
                    return new
                    {
                        requestedPath = path,
                        readOnly = readOnly,
                        openedName = activeDoc.Name,
                        activeName = activeDoc.Name,
                        activateVerified = true,
                        closeOthersAttempted = new string[0],
                        reusedExistingTarget = true,
                    };
                }

                // Matches are collected first and closed afterwards, so the document collection is
                // not changed while it is being enumerated.
                var targetDocsToClose = new List<Document>();
                foreach (Document d in docMgr)
                {
                    if (d == null) continue;
                    // IsSameDwgPath never matches untitled drawings, so they are never closed
                    // here.
                    if (IsSameDwgPath(d.Name, fullPath)) targetDocsToClose.Add(d);
                }
                try { activeDoc?.Editor?.WriteMessage($"\n[open_dwg] close_others: scanning {docMgr.Count} doc(s); matched {targetDocsToClose.Count} for path '{fullPath}'\n"); } catch { }

                // Only documents with the same path as the target are closed, not all other
                // documents. Changes in them are discarded. The name is read before
                // CloseAndDiscard, while the document is still open.
                foreach (Document doc in targetDocsToClose)
                {
                    string docName = doc.Name;
                    try
                    {
                        // Whether this was the active document is captured before the close, while
                        // doc can still be compared.
                        bool closingActiveDoc = doc == activeDoc;
                        // Close without saving.
                        doc.CloseAndDiscard();
                        closedDocNames.Add(docName);
                        if (closingActiveDoc)
                        {
                            // Window messages are pumped once the active document has gone, before
                            // the next close or the Open below.
                            try { System.Windows.Forms.Application.DoEvents(); } catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed close is recorded in the name list and the loop goes on. Open
                        // is still attempted afterwards.
                        closedDocNames.Add(docName + " (close failed: " + ex.Message + ")");
                    }
                }
            }

            // Open receives the path as given, not fullPath. The match is checked afterwards
            // against fullPath.
            Document opened = DmgdAppService.DocumentManager.Open(path, readOnly);
            if (opened != null)
            {
                // Activation is requested and messages are pumped, but it is not assumed to have
                // taken effect; the check below verifies it.
                DmgdAppService.DocumentManager.MdiActiveDocument = opened;
                try { System.Windows.Forms.Application.DoEvents(); } catch { }
            }
            Document active = DmgdAppService.DocumentManager.MdiActiveDocument;
            // If Open returned a document but a different one is active, activation is retried
            // once before failing.
            bool activateVerified = active != null && IsSameDwgPath(active.Name, fullPath);
            if (!activateVerified && opened != null)
            {
                try
                {
                    DmgdAppService.DocumentManager.MdiActiveDocument = opened;
                    active = DmgdAppService.DocumentManager.MdiActiveDocument;
                    activateVerified = active != null && IsSameDwgPath(active.Name, fullPath);
                }
                catch
                {
                    // Keep the structured error from the common mismatch path below.
                }
            }
            // The call fails here when Open returned null or the active document still does not
            // match, and the message names both documents.
            if (!activateVerified)
            {
                throw new InvalidOperationException(
                    "open_dwg opened '" + (opened?.Name ?? path)
                    + "' but active document is '" + (active?.Name ?? "<none>")
                    + "'; expected '" + fullPath + "'");
            }
            // closeOthersAttempted is empty when closeOthers is false, and it also lists closes
            // that failed.
            return new
            {
                requestedPath = path,
                readOnly = readOnly,
                openedName = opened?.Name,
                activeName = active?.Name,
                activateVerified = activateVerified,
                closeOthersAttempted = closedDocNames.ToArray(),
                reusedExistingTarget = reusedExistingTarget,
            };
        }

        /// <summary>
        /// Compare an AutoCAD document name (typically the absolute path)
        /// to a target full path using case-insensitive equality. Names
        /// without a directory part never match.
        /// </summary>
        private static bool IsSameDwgPath(string docName, string targetFullPath)
        {
            // Null or empty names never match.
            if (string.IsNullOrEmpty(docName)) return false;
            // Untitled docs (AutoCAD's "Drawing1.dwg") have no directory.
            if (docName.IndexOf(Path.DirectorySeparatorChar) < 0
                && docName.IndexOf(Path.AltDirectorySeparatorChar) < 0)
                return false;
            try
            {
                // Both sides go through full-path normalization, so "C:\a\..\b\x.dwg" matches
                // "C:\b\X.DWG" because the comparison ignores case.
                string full = Path.GetFullPath(docName);
                return string.Equals(full, targetFullPath, StringComparison.OrdinalIgnoreCase);
            }
            catch { return string.Equals(docName, targetFullPath, StringComparison.OrdinalIgnoreCase); }
        }

        // ------------------------------------------------------------------
        // app_state.tail_cmdline — return the last lines of the AutoCAD
        // command line. Falls back to the locally recorded command history
        // plus LASTPROMPT when the internal API is unavailable.
        // ------------------------------------------------------------------
        private static object TailCmdline(int lines)
        {
            // The count is clamped once, so the primary and fallback paths use the same limit.
            lines = ClampCommandLineCount(lines);
            try
            {
                // Entries are read, split into single trimmed lines, then tailed again. This
                // second tail is needed because one entry can hold several lines, so the split
                // list can exceed the requested count.
                return new { lines = Tail(NormalizeCommandLineEntries(ReadAutoCADCommandLines(lines)), lines) };
            }
            catch (Exception ex)
            {
                // Any failure of the reflection path switches to recorded history, and the
                // fallback field carries the reason so the caller can tell which source was used.
                return new
                {
                    lines = TailFallbackCommandLines(lines),
                    fallback = "fallback: " + ex.Message
                };
            }
        }

        private static int ClampCommandLineCount(int lines)
        {
            // For example, 0 gives 20, and 5000 gives MaxCommandHistoryLines if that is smaller.
            if (lines <= 0) return 20;
            return Math.Min(lines, MaxCommandHistoryLines);
        }

        private static IEnumerable<string> ReadAutoCADCommandLines(int lines)
        {
            // Loaded assemblies are searched first, then the type is tried by assembly-qualified
            // name in the two AutoCAD managed assemblies. A GetType error from any single assembly
            // is ignored.
            Type utilsType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => {
                    try { return a.GetType("Autodesk.AutoCAD.Internal.Utils", false); }
                    catch { return null; }
                })
                .FirstOrDefault(t => t != null)
                ?? Type.GetType("Autodesk.AutoCAD.Internal.Utils, accoremgd", false)
                ?? Type.GetType("Autodesk.AutoCAD.Internal.Utils, acmgd", false);

            if (utilsType == null)
                throw new MissingMethodException("Autodesk.AutoCAD.Internal.Utils was not found");

            // Two signatures are accepted, (int, bool) and (int), and the first match in
            // GetMethods order is used.
            MethodInfo method = utilsType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => string.Equals(m.Name, "GetLastCommandLines", StringComparison.Ordinal)
                    && (
                        (m.GetParameters().Length == 2
                            && m.GetParameters()[0].ParameterType == typeof(int)
                            && m.GetParameters()[1].ParameterType == typeof(bool))
                        || (m.GetParameters().Length == 1
                            && m.GetParameters()[0].ParameterType == typeof(int))
                    ));

            if (method == null)
                throw new MissingMethodException(utilsType.FullName, "GetLastCommandLines");

            // For the two-parameter form, true is passed as the second argument.
            var result = method.GetParameters().Length == 2
                ? method.Invoke(null, new object[] { lines, true })
                : method.Invoke(null, new object[] { lines });
            // Result shapes are handled as follows: null gives no lines, a string gives one entry,
            // an enumerable gives each non-null item as text, and anything else gives its string
            // form.
            if (result == null) return new string[0];
            // string is tested before IEnumerable because a string is itself enumerable as
            // characters.
            if (result is string one) return new[] { one };
            if (result is IEnumerable many)
            {
                var values = new List<string>();
                foreach (object value in many)
                {
                    if (value != null) values.Add(Convert.ToString(value));
                }
                return values;
            }

            return new[] { Convert.ToString(result) };
        }

        private static string[] NormalizeCommandLineEntries(IEnumerable<string> entries)
        {
            // For example, "Command: LINE\r\nSpecify first point:  \r\n" becomes "Command: LINE"
            // and "Specify first point:".
            if (entries == null) return new string[0];

            var normalized = new List<string>();
            foreach (string entry in entries)
            {
                if (entry == null) continue;
                // "\r\n" is replaced before lone '\r', so each line break counts once.
                string[] lines = entry.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                foreach (string candidate in lines)
                {
                    // Only trailing whitespace is removed; indentation is kept, and blank lines
                    // are dropped.
                    string trimmed = candidate.TrimEnd();
                    if (trimmed.Length == 0) continue;
                    normalized.Add(trimmed);
                }
            }

            return normalized.ToArray();
        }

        private static string[] Tail(string[] lines, int count)
        {
            if (lines == null || lines.Length == 0) return new string[0];
            // With 30 lines and a count of 20, the first 10 are skipped. A count larger than the
            // array returns all of it.
            return lines.Skip(Math.Max(0, lines.Length - count)).ToArray();
        }

        private static string[] TailFallbackCommandLines(int lines)
        {
            var values = new List<string>();
            // The history is copied under the lock so the hooks can keep appending while the copy
            // is tailed.
            lock (_cmdHistoryLock)
            {
                values.AddRange(_cmdHistory);
            }

            try
            {
                // LASTPROMPT is appended unless it equals the last recorded line. Any failure
                // reading it is ignored.
                object raw = DmgdAppService.GetSystemVariable("LASTPROMPT") as string;
                foreach (string prompt in NormalizeCommandLineEntries(new[] { raw as string }))
                {
                    if (values.Count == 0 || !string.Equals(values[values.Count - 1], prompt, StringComparison.Ordinal))
                        values.Add(prompt);
                }
            }
            catch { }

            return Tail(values.ToArray(), lines);
        }

        private static void RememberCommandLine(string line)
        {
            // Each non-empty line is stored separately, and a line equal to the newest entry is
            // skipped. For example, recording "Command: ZOOM" twice in a row keeps one entry.
            foreach (string item in NormalizeCommandLineEntries(new[] { line }))
            {
                lock (_cmdHistoryLock)
                {
                    if (_cmdHistory.Count > 0 && string.Equals(_cmdHistory[_cmdHistory.Count - 1], item, StringComparison.Ordinal))
                        continue;

                    _cmdHistory.Add(item);
                    // Once the history exceeds MaxCommandHistoryLines, the oldest entries are
                    // dropped so exactly that many remain.
                    if (_cmdHistory.Count > MaxCommandHistoryLines)
                        _cmdHistory.RemoveRange(0, _cmdHistory.Count - MaxCommandHistoryLines);
                }
            }
        }

        private static void InstallCommandHistoryHooks()
        {
            // The flag is set under the lock before subscribing, so a repeated call returns at
            // once. The flag stays set even if subscribing fails.
            lock (_cmdHistoryLock)
            {
                if (_cmdHistoryHooksInstalled) return;
                _cmdHistoryHooksInstalled = true;
            }

            try
            {
                // New and activated documents are hooked as they appear, and documents already
                // open are hooked now. The hooked-document set makes repeated activations no-ops.
                DmgdAppService.DocumentManager.DocumentCreated += OnCommandHistoryDocumentChanged;
                DmgdAppService.DocumentManager.DocumentActivated += OnCommandHistoryDocumentChanged;
                foreach (Document doc in DmgdAppService.DocumentManager)
                    HookCommandHistory(doc);
            }
            catch (Exception ex)
            {
                // The failure is written into the history itself, so it shows up in the
                // TailCmdline fallback.
                RememberCommandLine("[BTHOST] cmdline hook failed: " + ex.Message);
            }
        }

        private static void RemoveCommandHistoryHooks()
        {
            try
            {
                // Collection events are detached first, then the hooked list is copied and cleared
                // under the lock. Resetting the flag lets InstallCommandHistoryHooks run again.
                DmgdAppService.DocumentManager.DocumentCreated -= OnCommandHistoryDocumentChanged;
                DmgdAppService.DocumentManager.DocumentActivated -= OnCommandHistoryDocumentChanged;
            }
            catch { }

            Document[] docs;
            lock (_cmdHistoryLock)
            {
                docs = _cmdHistoryHookedDocs.ToArray();
                _cmdHistoryHookedDocs.Clear();
                _cmdHistoryHooksInstalled = false;
            }

            // Per-document events are detached outside the lock, disposed documents are skipped,
            // and errors are ignored per document.
            foreach (Document doc in docs)
            {
                try
                {
                    if (doc == null || doc.IsDisposed) continue;
                    doc.CommandWillStart -= OnCommandWillStart;
                    doc.CommandEnded -= OnCommandFinished;
                    doc.CommandCancelled -= OnCommandFinished;
                    doc.CommandFailed -= OnCommandFinished;
                }
                catch { }
            }
        }

        private static void OnCommandHistoryDocumentChanged(object sender, DocumentCollectionEventArgs e)
        {
            HookCommandHistory(e?.Document);
        }

        private static void HookCommandHistory(Document doc)
        {
            if (doc == null || doc.IsDisposed) return;

            lock (_cmdHistoryLock)
            {
                // The check and add happen under one lock, so each document receives its handlers
                // only once.
                if (_cmdHistoryHookedDocs.Contains(doc)) return;
                _cmdHistoryHookedDocs.Add(doc);
            }

            try
            {
                doc.CommandWillStart += OnCommandWillStart;
                doc.CommandEnded += OnCommandFinished;
                doc.CommandCancelled += OnCommandFinished;
                doc.CommandFailed += OnCommandFinished;
            }
            catch
            {
                lock (_cmdHistoryLock)
                {
                    // If attaching fails, the document is removed from the set so a later Created
                    // or Activated event can try again.
                    _cmdHistoryHookedDocs.Remove(doc);
                }
            }
        }

        private static void OnCommandWillStart(object sender, CommandEventArgs e)
        {
            // Blank command names are ignored. Otherwise the name is pushed onto
            // _activeCommandNames and recorded as "Command: NAME".
            string name = e?.GlobalCommandName;
            if (!string.IsNullOrWhiteSpace(name))
            {
                lock (_cmdHistoryLock)
                {
                    _activeCommandNames.Add(name);
                }
                RememberCommandLine("Command: " + name);
            }
        }

        private static void OnCommandFinished(object sender, CommandEventArgs e)
        {
            // One handler serves ended, cancelled and failed commands. It removes the newest entry
            // matching the name, ignoring case. For example, [LINE, ZOOM] becomes [LINE] when ZOOM
            // ends.
            string name = e?.GlobalCommandName;
            lock (_cmdHistoryLock)
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    for (int i = _activeCommandNames.Count - 1; i >= 0; i--)
                    {
                        if (string.Equals(_activeCommandNames[i], name, StringComparison.OrdinalIgnoreCase))
                        {
                            _activeCommandNames.RemoveAt(i);
                            return;
                        }
                    }
                }

                // If there is no name or no match, the newest entry is popped instead, so the list
                // still shrinks once per finished command.
                if (_activeCommandNames.Count > 0)
                    _activeCommandNames.RemoveAt(_activeCommandNames.Count - 1);
            }
        }

        // ------------------------------------------------------------------
        // nav.zoom_to_layer — zoom the AutoCAD editor view to fit all entities on a layer.
        // ------------------------------------------------------------------
        private static object ZoomToLayer(string layerName, double margin)
        {
            // Failures in this method are returned as ok=false objects rather than thrown.
            if (string.IsNullOrEmpty(layerName))
                return new { ok = false, message = "layer name is empty" };

            Document doc = DmgdAppService.DocumentManager.MdiActiveDocument;
            if (doc == null) return new { ok = false, message = "no active document" };

            Database db = doc.Database;
            // The bounds start at opposite extremes so the first entity with extents sets all four
            // values.
            double xmin = double.MaxValue, ymin = double.MaxValue;
            double xmax = double.MinValue, ymax = double.MinValue;
            int entityCount = 0;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Layer existence is checked first so that a missing layer gets its own message,
                // distinct from an empty one.
                LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (lt == null || !lt.Has(layerName))
                {
                    tr.Commit();
                    return new { ok = false, message = "layer not found: " + layerName };
                }

                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                // Only model space is scanned; entities in paper-space layouts are not considered.
                BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                foreach (ObjectId objId in ms)
                {
                    DmgdEntity entity = tr.GetObject(objId, OpenMode.ForRead) as DmgdEntity;
                    if (entity == null) continue;

                    LayerTableRecord ltr = tr.GetObject(entity.LayerId, OpenMode.ForRead) as LayerTableRecord;
                    // Each entity's layer is looked up through its LayerId and compared by name,
                    // ignoring case.
                    if (ltr == null || !string.Equals(ltr.Name, layerName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    try
                    {
                        // GeometricExtents throws an AutoCAD runtime exception for entities
                        // without extents. Such entities are skipped and not counted.
                        Extents3d ext = entity.GeometricExtents;
                        xmin = Math.Min(xmin, ext.MinPoint.X);
                        ymin = Math.Min(ymin, ext.MinPoint.Y);
                        xmax = Math.Max(xmax, ext.MaxPoint.X);
                        ymax = Math.Max(ymax, ext.MaxPoint.Y);
                        entityCount++;
                    }
                    catch (global::Autodesk.AutoCAD.Runtime.Exception) { /* entity without extents */ }
                }

                // The transaction only reads data and is committed on both exit paths.
                tr.Commit();
            }

            if (entityCount == 0)
                return new { ok = false, message = "no entities with extents on layer", layerName, entityCount };

            double width = xmax - xmin;
            double height = ymax - ymin;
            // The padding is the larger side times margin. For a 100 by 40 box with margin 0.1,
            // pad is 10 and the view becomes 120 wide and 60 high, centred on the box.
            double pad = Math.Max(width, height) * margin;
            // The 10-unit fallback applies whenever pad is below 1e-6, which includes a margin of
            // 0.
            if (pad < 1e-6) pad = 10.0; // single-entity or degenerate extents

            // The current view is copied, edited, applied with SetCurrentView, then disposed.
            ViewTableRecord view = doc.Editor.GetCurrentView();
            view.CenterPoint = new Point2d((xmin + xmax) / 2.0, (ymin + ymax) / 2.0);
            view.Height = height + pad * 2.0;
            view.Width = width + pad * 2.0;
            doc.Editor.SetCurrentView(view);
            view.Dispose();

            // The returned bounds are the unpadded extents of the counted entities.
            return new { ok = true, layerName, entityCount, xmin, ymin, xmax, ymax };
        }
        #endregion
    }
}
