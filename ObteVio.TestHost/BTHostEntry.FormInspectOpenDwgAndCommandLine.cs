/*
 * Provides test-host helpers that run inside AutoCAD. They read a form's nested field or property
 * by a dotted path, snapshot ComboBox/ListBox items, close open forms and native dialogs outside a
 * keep-list, and poll for a form to appear. OpenDwg opens a DWG, can first close documents for the
 * same file, and checks that the result became the active document. Command-line history is read
 * by reflection on AutoCAD's internal Utils type. If that read fails, it comes from a locked
 * in-memory list fed by per-document command events, which InstallCommandHistoryHooks attaches and
 * RemoveCommandHistoryHooks detaches. ZoomToLayer fits the view to one layer's model-space
 * extents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
// Disambiguate System.IO.Path from AcRx.Path (referenced via Autodesk.AutoCAD.Runtime).
using Path = System.IO.Path;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        /// <summary>
        /// Walks the dotted path from the form object one segment at a time. Each segment is
        /// matched against an instance field first, then a property, public or not, ignoring case.
        /// A null along the way or an unknown member returns a JObject with the prefix resolved so
        /// far and an error, rather than throwing. Unlike InspectCombo, the reads are not
        /// marshalled through Invoke, so they run on the calling thread.
        /// </summary>
        private static object InspectFormField(string formName, string path, int maxDepth)
        {
            var f = FindForm(formName);
            if (f == null) throw new InvalidOperationException("form not found: " + formName);
            // The form lookup runs before this check, so a missing form is reported even when the
            // path is also empty.
            if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("inspect_form_field: 'path' is required");
            object cur = f;
            var parts = path.Split('.');
            var resolved = new List<string>();

            foreach (var p in parts)
            {
                // Checked at the top of each pass, so only a null that still has segments after it
                // is an error; a null final value is returned normally. Example: path "a.b" with a
                // null gives resolved "a" and error "null encountered before b".
                if (cur == null)
                    return new JObject { ["resolved"] = string.Join(".", resolved), ["error"] = "null encountered before " + p };
                var t = cur.GetType();
                object next = null;
                bool ok = false;
                // IgnoreCase lets "textbox1" match "textBox1". Where a field and a property both
                // match, the field is used because it is tried first.
                BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;
                var fi = t.GetField(p, bf);
                if (fi != null) { next = fi.GetValue(cur); ok = true; }
                else
                {
                    var pi = t.GetProperty(p, bf);
                    if (pi != null) { next = pi.GetValue(cur); ok = true; }
                }
                if (!ok)
                {
                    // Lists every instance field and property name, public and non-public,
                    // deduplicated and sorted, so the caller can correct the failing segment.
                    var available = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                                     .Select(fi2 => fi2.Name)
                                     .Concat(t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Select(pi2 => pi2.Name))
                                     .Distinct().OrderBy(n => n).ToArray();
                    return new JObject
                    {
                        ["resolved"] = string.Join(".", resolved),
                        ["error"] = "no field or property '" + p + "' on " + t.Name,
                        ["availableMembers"] = JArray.FromObject(available),
                    };
                }
                // Segments are appended only after a successful lookup, so "resolved" always names
                // the exact prefix that was reached.
                resolved.Add(p);
                cur = next;
            }

            // Serialize the resolved value.
            JToken valJson;
            // JToken.FromObject serializes the whole object graph with default Json.NET settings,
            // and UI objects can make that throw. In that case the exception message becomes the
            // value instead of failing the whole call.
            try
            {
                valJson = cur == null ? JValue.CreateNull() : JToken.FromObject(cur);
            }
            catch (Exception ex)
            {
                valJson = new JValue("<serialization error: " + ex.Message + ">");
            }
            return new JObject
            {
                ["form"] = formName,
                ["path"] = path,
                ["resolved"] = string.Join(".", resolved),
                ["typeName"] = cur?.GetType().FullName,
                ["value"] = valJson,
            };
        }

        /// <summary>
        /// All reads of the control happen inside f.Invoke, on the form's UI thread. The captured
        /// locals are assigned in the delegate and read only after Invoke returns, because Invoke
        /// blocks until the delegate has run.
        /// </summary>
        private static object InspectCombo(string formName, string controlName, int maxItems)
        {
            Form f = FindForm(formName) ?? throw new InvalidOperationException("form not found: " + formName);
            Control c = FindControl(f, controlName) ?? throw new InvalidOperationException("control not found: " + controlName);
            // A non-positive limit falls back to 50. Example: a combo with 120 items and maxItems
            // 0 gives totalItems 120 and itemsShown 50.
            if (maxItems <= 0) maxItems = 50;
            JArray snapshot = new JArray();
            int total = 0;
            int selectedIndex = -1;
            string selectedDisplay = null;
            // An exception thrown inside the delegate, such as the wrong-control case, comes back
            // out of Invoke to the caller of this method.
            f.Invoke((Action)delegate
            {
                System.Collections.IList items = null;
                if (c is System.Windows.Forms.ComboBox cb)
                {
                    items = cb.Items;
                    selectedIndex = cb.SelectedIndex;
                    // With nothing selected, SelectedItem is null and SelectedIndex is -1, so both
                    // are reported as such.
                    selectedDisplay = cb.SelectedItem?.ToString();
                }
                else if (c is System.Windows.Forms.ListBox lb)
                {
                    items = lb.Items;
                    selectedIndex = lb.SelectedIndex;
                    selectedDisplay = lb.SelectedItem?.ToString();
                }
                else
                {
                    throw new InvalidOperationException("control not a ComboBox/ListBox");
                }
                total = items.Count;
                for (int i = 0; i < items.Count && i < maxItems; i++)
                {
                    // Null items are stored as empty strings, so position i in the snapshot still
                    // matches item index i.
                    snapshot.Add(items[i]?.ToString() ?? "");
                }
            });
            return new JObject
            {
                ["control"] = controlName,
                ["totalItems"] = total,
                ["selectedIndex"] = selectedIndex,
                ["selectedDisplay"] = selectedDisplay,
                ["itemsShown"] = snapshot.Count,
                ["items"] = snapshot,
            };
        }

        /// <summary>
        /// Runs two passes. The first closes managed Forms whose Name, type name and caption are
        /// all missing from the keep-list, compared ignoring case. The second closes titled native
        /// windows that the form walk did not cover. Each closed window adds a tagged entry to the
        /// returned list.
        /// </summary>
        private static object DismissDialogs(List<string> keep)
        {
            // Walk open Forms by Name + Type.Name + Text, close any not in `keep`.
            var dismissed = new List<string>();
            // OpenForms is copied to a list first because closing a form removes it from
            // OpenForms, which would break enumeration of the live collection.
            foreach (Form f in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<Form>(System.Windows.Forms.Application.OpenForms)))
            {
                string n = f.Name;
                string t = f.GetType().Name;
                string title = f.Text ?? "";
                bool keepThis = keep.Contains(n, StringComparer.OrdinalIgnoreCase)
                              || keep.Contains(t, StringComparer.OrdinalIgnoreCase)
                              || keep.Contains(title, StringComparer.OrdinalIgnoreCase);
                if (keepThis) continue;
                try
                {
                    // Close runs on the form's own thread through Invoke. If Invoke or Close
                    // throws, the form is not added to the dismissed list.
                    f.Invoke((Action)delegate { f.Close(); });
                    // Entry format example: a form of type SettingsDlg titled "Options" gives
                    // "Form:SettingsDlg(Options)"; with an empty title it is just
                    // "Form:SettingsDlg".
                    dismissed.Add("Form:" + t + (string.IsNullOrEmpty(title) ? "" : "(" + title + ")"));
                }
                catch { /* form already disposing; skip */ }
            }

            // Sweep native Win32 dialogs: anything that isn't the main window
            // and isn't in the keep-list. Catches MessageBox, FileDialog, and
            // any owned popup the form-walk above can't see.
            try
            {
                foreach (var w in NativeDialogs.EnumerateOwnedWindows())
                {
                    // Untitled native windows are never closed by this sweep.
                    if (string.IsNullOrEmpty(w.Title)) continue;
                    if (NativeDialogs.IsLikelyMainAcadWindow(w)) continue;
                    if (keep.Contains(w.Title, StringComparer.OrdinalIgnoreCase)) continue;
                    // In this pass the keep-list also matches on window class name; a null class
                    // name is compared as "".
                    if (keep.Contains(w.ClassName ?? "", StringComparer.OrdinalIgnoreCase)) continue;
                    // Skip anything we already closed via Form walk above (handle still valid).
                    bool alreadyDone = false;
                    foreach (Form f2 in System.Windows.Forms.Application.OpenForms)
                    {
                        // IsHandleCreated is checked first because reading Handle on a form
                        // without one would create a handle.
                        try { if (f2.IsHandleCreated && f2.Handle == w.Hwnd) { alreadyDone = true; break; } }
                        catch { }
                    }
                    if (alreadyDone) continue;
                    NativeDialogs.Close(w.Hwnd);
                    dismissed.Add("Win32:" + w.Title);
                }
            }
            catch (Exception ex)
            {
                // An exception stops the rest of the native sweep. It is recorded as an entry, not
                // thrown, so forms already closed are still reported.
                dismissed.Add("native-sweep-error: " + ex.Message);
            }

            return new { dismissed };
        }

        /// <summary>
        /// Polls about every 100 ms until the deadline, doing each FindForm call through
        /// OnUiThreadAsync. A timeoutMs of zero or less skips the loop and throws TimeoutException
        /// at once. Example: 1000 ms allows roughly ten checks.
        /// </summary>
        private static async Task<object> WaitForAsync(string formName, int timeoutMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                Form f = null;
                await OnUiThreadAsync<object>(delegate
                {
                    f = FindForm(formName);
                    return null;
                });
                if (f != null) return new { found = formName };
                // After ConfigureAwait(false) the loop may continue on a pool thread; the next
                // lookup still goes through OnUiThreadAsync.
                await Task.Delay(100).ConfigureAwait(false);
            }
            throw new TimeoutException("form did not appear: " + formName);
        }

        // ---------------------------------------------------------------
        //  Document lifecycle
        // ---------------------------------------------------------------
        // Open (or focus) a .dwg.
        private static object OpenDwg(string path, bool readOnly, bool closeOthers = false)
        {
            if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("open_dwg requires a path");
            // The existence check runs before any document is closed, so a bad path leaves every
            // open document untouched.
            if (!System.IO.File.Exists(path)) throw new System.IO.FileNotFoundException("DWG not found", path);

            var closedDocs = new List<string>();
            bool skipped = false;

            string fullPath;
            // If GetFullPath throws on a malformed path, the raw path is used as the comparison
            // target.
            try { fullPath = System.IO.Path.GetFullPath(path); } catch { fullPath = path; }

            // Without closeOthers nothing is closed, skipped stays false, and Open is called even
            // if the file is already open.
            if (closeOthers)
            {
                var dm = Application.DocumentManager;
                var active = dm.MdiActiveDocument;

                // Reuse-first: if the caller asked to open exactly the
                // document that's already active and it's in the right
                // readOnly mode, there's nothing to close and nothing to
                // (re)open. Skip the whole close+reopen sequence.
                if (active != null
                    && IsSameDwgPath(active.Name, fullPath)
                    && active.IsReadOnly == readOnly)
                {
                    // The message write is wrapped so an editor failure cannot block the reuse
                    // return.
                    try { active.Editor?.WriteMessage($"\n[open_dwg] close_others: target already active at '{active.Name}' - reusing\n"); } catch { }
                    return new
                    {
                        path,
                        readOnly,
                        result = active.Name,
                        activeDoc = active.Name,
                        activeMatches = true,
                        closedDocs = Array.Empty<string>(),
                        skipped = true,
                    };
                }

                // Snapshot targets first - we mutate the collection as we close.
                var toClose = new List<Document>();
                // Only documents whose name resolves to the same file as fullPath are collected;
                // documents for other files stay open.
                foreach (Document d in dm)
                {
                    if (d == null) continue;
                    if (IsSameDwgPath(d.Name, fullPath)) toClose.Add(d);
                }
                try { active?.Editor?.WriteMessage($"\n[open_dwg] close_others: scanning {dm.Count} doc(s); matched {toClose.Count} for path '{fullPath}'\n"); } catch { }
                foreach (var d in toClose)
                {
                    // The name is read while the document is still open, so it stays usable
                    // after the document has been discarded.
                    string docName = d.Name;
                    try
                    {
                        // Closing the active doc shifts activation; pump
                        // pending messages so AutoCAD settles before reopening.
                        bool wasActive = d == active;
                        // CloseAndDiscard closes without saving, so unsaved edits in matched
                        // documents are lost.
                        d.CloseAndDiscard();
                        closedDocs.Add(docName);
                        if (wasActive)
                        {
                            try { System.Windows.Forms.Application.DoEvents(); } catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed close is recorded with its message, and the loop goes on with
                        // the remaining documents.
                        closedDocs.Add($"{docName} (close failed: {ex.Message})");
                    }
                }
            }

            // Open receives the caller's original path, not fullPath; the check below compares
            // against fullPath.
            var opened = Application.DocumentManager.Open(path, readOnly);

            // Activate the opened document explicitly so siren reports the right doc.
            if (opened != null)
            {
                Application.DocumentManager.MdiActiveDocument = opened;
                // Give AutoCAD a tick to finish applying the activation; some
                // commands rely on it being current before they're called.
                try { System.Windows.Forms.Application.DoEvents(); } catch { }
            }

            // Post-open verification: the requested dwg must end up as the
            // active document. Retry the activation once, then throw loud
            // so the caller knows the open did not take effect.
            Document activeNow = Application.DocumentManager.MdiActiveDocument;
            // Because IsSameDwgPath requires a directory separator, an active document whose name
            // has no separator is treated as a mismatch.
            bool activeMatches = activeNow != null && IsSameDwgPath(activeNow.Name, fullPath);
            // Activation is retried only when Open returned a document; otherwise the code goes
            // straight to the throw.
            if (!activeMatches && opened != null)
            {
                try
                {
                    Application.DocumentManager.MdiActiveDocument = opened;
                    activeNow = Application.DocumentManager.MdiActiveDocument;
                    activeMatches = activeNow != null && IsSameDwgPath(activeNow.Name, fullPath);
                }
                catch { /* fall through to throw below */ }
            }
            if (!activeMatches)
            {
                // Example message: "open_dwg opened 'C:\a\x.dwg' but active document is
                // 'Drawing1.dwg'; expected 'C:\a\x.dwg'".
                throw new InvalidOperationException(
                    "open_dwg opened '" + (opened?.Name ?? path) +
                    "' but active document is '" + (activeNow?.Name ?? "<none>") +
                    "'; expected '" + fullPath + "'");
            }

            // skipped is always false on this path; only the reuse return above reports true.
            return new
            {
                path,
                readOnly,
                result = opened?.Name,
                activeDoc = activeNow?.Name,
                activeMatches,
                closedDocs = closedDocs.ToArray(),
                skipped,
            };
        }

        // True if docName refers to the same file as targetFullPath.
        // Compares on the absolute path so relative/forward-slash variants
        // still match, case-insensitively because Windows treats paths
        // case-insensitively.
        // Constrained to strings with at least one path separator so short
        // names like "A.dwg" don't get matched against any full path.
        private static bool IsSameDwgPath(string docName, string targetFullPath)
        {
            if (string.IsNullOrEmpty(docName)) return false;
            bool hasSep = docName.IndexOf(System.IO.Path.DirectorySeparatorChar) >= 0
                          || docName.IndexOf(System.IO.Path.AltDirectorySeparatorChar) >= 0;
            if (!hasSep) return false;
            string docFull;
            // GetFullPath resolves relative names against the process current directory. Example:
            // "c:/Work/A.dwg" and "C:\work\a.dwg" both become the same path and match ignoring
            // case.
            try { docFull = System.IO.Path.GetFullPath(docName); } catch { docFull = docName; }
            return string.Equals(docFull, targetFullPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clamps the count, reads history by reflection, splits it into single lines and keeps the
        /// last N. Any exception switches to the in-memory fallback, and only that response carries
        /// a "source" field holding the error message.
        /// </summary>
        private static object TailCmdline(int lines)
        {
            lines = ClampCommandLineCount(lines);
            try
            {
                var all = NormalizeCommandLineEntries(ReadAutoCADCommandLines(lines));
                return new { lines = Tail(all, lines) };
            }
            catch (Exception ex)
            {
                return new
                {
                    lines = TailFallbackCommandLines(lines),
                    source = "fallback: " + ex.Message,
                };
            }
        }

        /// <summary>
        /// Example: 0 or -5 gives 20. Values above MaxCommandHistoryLines are capped at it;
        /// anything in between passes through unchanged.
        /// </summary>
        private static int ClampCommandLineCount(int lines)
        {
            if (lines <= 0) return 20;
            return Math.Min(lines, MaxCommandHistoryLines);
        }

        private static IEnumerable<string> ReadAutoCADCommandLines(int lines)
        {
            // Searches the loaded assemblies first, then tries the assembly-qualified names for
            // accoremgd and acmgd. Each per-assembly lookup is wrapped because GetType can throw
            // for some loaded assemblies.
            Type utils = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => { try { return a.GetType("Autodesk.AutoCAD.Internal.Utils", false); } catch { return null; } })
                .FirstOrDefault(t => t != null)
                ?? Type.GetType("Autodesk.AutoCAD.Internal.Utils, accoremgd", throwOnError: false)
                ?? Type.GetType("Autodesk.AutoCAD.Internal.Utils, acmgd", throwOnError: false);
            if (utils == null) throw new MissingMethodException("Autodesk.AutoCAD.Internal.Utils was not found");

            // Accepts either a (int, bool) or an (int) overload; the first match in GetMethods
            // order is used.
            var method = utils.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                .FirstOrDefault(m =>
                {
                    if (!string.Equals(m.Name, "GetLastCommandLines", StringComparison.Ordinal)) return false;
                    var ps = m.GetParameters();
                    return (ps.Length == 2 && ps[0].ParameterType == typeof(int) && ps[1].ParameterType == typeof(bool))
                        || (ps.Length == 1 && ps[0].ParameterType == typeof(int));
                })
                ?? throw new MissingMethodException(utils.FullName, "GetLastCommandLines");

            // The two-parameter form is called with true as its second argument.
            object raw = method.GetParameters().Length == 2
                ? method.Invoke(null, new object[] { lines, true })
                : method.Invoke(null, new object[] { lines });

            // Normalizes the result shape: null gives an empty list and a plain string gives one
            // entry. An enumerable gives each non-null item through Convert.ToString; anything
            // else is converted whole.
            if (raw == null) return Array.Empty<string>();
            // The string test must come before IEnumerable, because a string is enumerable and
            // would otherwise be split into characters.
            if (raw is string one) return new[] { one };
            if (raw is IEnumerable many)
            {
                var rows = new List<string>();
                foreach (var item in many)
                    if (item != null) rows.Add(Convert.ToString(item));
                return rows;
            }
            return new[] { Convert.ToString(raw) };
        }

        /// <summary>
        /// Splits entries on embedded line breaks, trims trailing whitespace and drops blank lines.
        /// Example: "Command: LINE\r\n  \r\nSpecify" becomes "Command: LINE" and "Specify".
        /// </summary>
        private static string[] NormalizeCommandLineEntries(IEnumerable<string> entries)
        {
            if (entries == null) return Array.Empty<string>();
            var rows = new List<string>();
            foreach (var entry in entries)
            {
                if (entry == null) continue;
                // "\r\n" is replaced before a lone '\r', so a CRLF counts as one break and does
                // not create an empty part.
                foreach (var part in entry.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                {
                    // Only trailing whitespace is removed, so leading indentation is kept.
                    var clean = part.TrimEnd();
                    if (clean.Length > 0) rows.Add(clean);
                }
            }
            return rows.ToArray();
        }

        private static string[] Tail(string[] lines, int count)
        {
            if (lines == null || lines.Length == 0) return Array.Empty<string>();
            // Example: 30 lines with count 20 skips the first 10. When count exceeds the length,
            // Max clamps the skip to 0 and the whole array is returned.
            return lines.Skip(Math.Max(0, lines.Length - count)).ToArray();
        }

        private static string[] TailFallbackCommandLines(int lines)
        {
            var rows = new List<string>();
            // The history is copied under the lock so command events appending on another thread
            // cannot change it while it is read.
            lock (_cmdHistoryLock) rows.AddRange(_cmdHistory);
            try
            {
                // If the system variable read throws, the catch below swallows it and the stored
                // history is returned alone.
                var last = Application.GetSystemVariable("LASTPROMPT") as string;
                foreach (var clean in NormalizeCommandLineEntries(new[] { last }))
                {
                    // A LASTPROMPT line is added only when it differs from the current last row,
                    // so a prompt already recorded is not shown twice.
                    if (rows.Count == 0 || !string.Equals(rows[rows.Count - 1], clean, StringComparison.Ordinal))
                        rows.Add(clean);
                }
            }
            catch { }
            return Tail(rows.ToArray(), lines);
        }

        /// <summary>
        /// Appends each normalized line unless it equals the current last entry, so consecutive
        /// duplicates are dropped. When the count passes MaxCommandHistoryLines, the oldest extra
        /// entries are removed from the front.
        /// </summary>
        private static void RememberCommandLine(string line)
        {
            foreach (var clean in NormalizeCommandLineEntries(new[] { line }))
            {
                // The lock is taken per line, so lines from another thread can interleave with the
                // parts of one multi-line input.
                lock (_cmdHistoryLock)
                {
                    if (_cmdHistory.Count > 0 && string.Equals(_cmdHistory[_cmdHistory.Count - 1], clean, StringComparison.Ordinal))
                        continue;
                    _cmdHistory.Add(clean);
                    if (_cmdHistory.Count > MaxCommandHistoryLines)
                        _cmdHistory.RemoveRange(0, _cmdHistory.Count - MaxCommandHistoryLines);
                }
            }
        }

        /// <summary>
        /// The flag is set under the lock before subscribing, so repeated calls install once. It
        /// stays set even when subscribing fails, so only RemoveCommandHistoryHooks makes a new
        /// install possible.
        /// </summary>
        private static void InstallCommandHistoryHooks()
        {
            lock (_cmdHistoryLock)
            {
                if (_cmdHistoryHooksInstalled) return;
                _cmdHistoryHooksInstalled = true;
            }

            try
            {
                // Creation and activation both route to HookCommandHistory, whose hooked-document
                // set stops a document from being subscribed twice.
                Application.DocumentManager.DocumentCreated += OnCommandHistoryDocumentChanged;
                Application.DocumentManager.DocumentActivated += OnCommandHistoryDocumentChanged;
                foreach (Document doc in Application.DocumentManager)
                    HookCommandHistory(doc);
            }
            catch (Exception ex)
            {
                // The failure is written into the command history itself, so it appears in the
                // fallback output of TailCmdline.
                RememberCommandLine("[BTHOST] cmdline hook failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Unsubscribes the manager events, then takes and clears the hooked set and resets the
        /// flag under the lock. Per-document handlers are detached outside the lock, and disposed
        /// documents are skipped.
        /// </summary>
        private static void RemoveCommandHistoryHooks()
        {
            try
            {
                Application.DocumentManager.DocumentCreated -= OnCommandHistoryDocumentChanged;
                Application.DocumentManager.DocumentActivated -= OnCommandHistoryDocumentChanged;
            }
            catch { }

            Document[] docs;
            lock (_cmdHistoryLock)
            {
                docs = _cmdHistoryHookedDocs.ToArray();
                _cmdHistoryHookedDocs.Clear();
                _cmdHistoryHooksInstalled = false;
            }

            foreach (var doc in docs)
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
            // The document is added to the set before its events are subscribed, so a concurrent
            // second call returns early. If subscribing throws, removing it from the set allows a
            // later attempt.
            if (doc == null || doc.IsDisposed) return;
            lock (_cmdHistoryLock)
            {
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
                lock (_cmdHistoryLock) _cmdHistoryHookedDocs.Remove(doc);
            }
        }

        /// <summary>
        /// Pushes the global command name onto the active-names list and records a "Command: NAME"
        /// history line; blank names are ignored.
        /// </summary>
        private static void OnCommandWillStart(object sender, CommandEventArgs e)
        {
            string name = e?.GlobalCommandName;
            if (string.IsNullOrWhiteSpace(name)) return;
            lock (_cmdHistoryLock) _activeCommandNames.Add(name);
            RememberCommandLine("Command: " + name);
        }

        /// <summary>
        /// Removes the newest entry matching the name, ignoring case. With a blank name or no match
        /// it pops the newest entry instead. Example: with [LINE, ZOOM], ZOOM ending leaves [LINE],
        /// and a blank name then leaves []. Nothing is written to history here.
        /// </summary>
        private static void OnCommandFinished(object sender, CommandEventArgs e)
        {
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
                if (_activeCommandNames.Count > 0)
                    _activeCommandNames.RemoveAt(_activeCommandNames.Count - 1);
            }
        }

        // ---------------------------------------------------------------
        //  View helpers
        // ---------------------------------------------------------------
        // Zoom the active viewport to the bounding extents of every entity
        // on the named layer in model space. The larger of width/height,
        // multiplied by margin, is added as padding on each side. Returns
        // ok=false if the layer has no entities with valid extents.
        private static object ZoomToLayer(string layerName, double margin)
        {
            if (string.IsNullOrEmpty(layerName)) return new { ok = false, error = "layer name is empty" };
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return new { ok = false, error = "no active document" };
            Database db = doc.Database;

            // Sentinels chosen so the first entity's extents replace all four values.
            double minX = double.MaxValue, minY = double.MaxValue,
                   maxX = double.MinValue, maxY = double.MinValue;
            int hit = 0;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layerTable = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (layerTable == null || !layerTable.Has(layerName))
                {
                    // Committing ends the read-only transaction before the early return; nothing
                    // was modified.
                    tr.Commit();
                    return new { ok = false, error = "layer not found: " + layerName };
                }

                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                // Only top-level model-space entities are visited, so a block reference counts by
                // its own layer, not by the layers of its nested contents.
                foreach (ObjectId id in ms)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    var ltr = tr.GetObject(ent.LayerId, OpenMode.ForRead) as LayerTableRecord;
                    if (ltr == null) continue;
                    // Each entity's layer record is opened to get its name, which is compared
                    // ignoring case.
                    if (!string.Equals(ltr.Name, layerName, StringComparison.OrdinalIgnoreCase)) continue;

                    try
                    {
                        // GeometricExtents can throw for some entities. Those are caught below,
                        // are not counted in hit and do not widen the bounds.
                        var ext = ent.GeometricExtents;
                        minX = Math.Min(minX, ext.MinPoint.X);
                        minY = Math.Min(minY, ext.MinPoint.Y);
                        maxX = Math.Max(maxX, ext.MaxPoint.X);
                        maxY = Math.Max(maxY, ext.MaxPoint.Y);
                        hit++;
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        // Some entities (rare) don't compute extents. Skip.
                    }
                }
                tr.Commit();
            }

            // Covers both a layer with no model-space entities and one where every extents read
            // failed.
            if (hit == 0) return new { ok = false, error = "no entities with extents on layer", layer = layerName, hits = hit };

            double width = maxX - minX;
            double height = maxY - minY;
            double padding = Math.Max(width, height) * margin;
            // Example: a single point gives width and height 0, so padding becomes 10 and the view
            // is 20 by 20. A zero or negative margin also drops below the threshold and gets 10.
            if (padding < 1e-6) padding = 10; // sane fallback for tiny extents

            // Apply via Editor.SetCurrentView instead of editor.Command():
            // Command() is unavailable while the editor has a modal Form open
            // ("Cannot call command when the command prompt is not active").
            var cv = doc.Editor.GetCurrentView();
            // Worked example: extents 0..100 by 0..40 with margin 0.1 give padding = 100 * 0.1 =
            // 10. That makes Width = 100 + 20 = 120 and Height = 40 + 20 = 60, centred on (50,
            // 20).
            cv.CenterPoint = new Point2d((minX + maxX) / 2.0, (minY + maxY) / 2.0);
            cv.Height = height + padding * 2.0;
            cv.Width  = width  + padding * 2.0;
            // The view values take effect only when SetCurrentView is called; the record is
            // disposed afterwards.
            doc.Editor.SetCurrentView(cv);
            cv.Dispose();

            return new
            {
                ok = true,
                layer = layerName,
                hits = hit,
                minX,
                minY,
                maxX,
                maxY,
            };
        }
    }
}
