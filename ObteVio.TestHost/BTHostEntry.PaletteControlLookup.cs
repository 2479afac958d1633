/*
 * Finds and drives the UI of a palette plugin that is loaded in the same AutoCAD process, for a
 * test host that reads and acts on that UI from outside. It locates native windows by caption
 * through UI Automation, and falls back to Win32 enumeration when that finds none. The plugin
 * assembly is found by name in the current AppDomain, and its PaletteController and LeafPaletteSet
 * statics are read by reflection, so every probe gets null, -1 or false instead of an exception
 * when the plugin or palette is absent. Palette controls are looked up by Name, then by field,
 * then by glyph-stripped Text. Clicks are queued on the panel's UI thread, while text is set
 * synchronously. Further helpers report plugin metadata, AutoCAD command methods, loaded
 * assemblies and a flat list of the control tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        /// <summary>
        /// Finds windows whose caption equals <paramref name="title"/> through
        /// UI Automation: top-level windows first, then child windows of this
        /// process's (or any AutoCAD) main windows. Falls back to a Win32
        /// enumeration of this process's visible top-level windows.
        /// </summary>
        private static List<AutomationElement> FindNativeWindows(string title)
        {
            // The search starts at the desktop root and looks only at elements of the Window
            // control type, one level at a time.
            var root = AutomationElement.RootElement;
            var windowCondition = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window);
            var found = new List<AutomationElement>();
            int ownPid;
            using (var self = Process.GetCurrentProcess())
                ownPid = self.Id;

            // Each top-level window is checked itself first, and then its direct child windows;
            // deeper descendants are not searched.
            foreach (AutomationElement top in root.FindAll(TreeScope.Children, windowCondition))
            {
                // A window can close while the loop is reading it, which raises
                // ElementNotAvailableException; that window is skipped and the search goes on.
                try
                {
                    // A matching top-level window is taken as it is, and its children are not
                    // scanned, so a match at the top and a same-named child are not both returned.
                    if (string.Equals(top.Current.Name, title, StringComparison.Ordinal))
                    {
                        found.Add(top);
                        continue;
                    }
                    // Child windows of another process are scanned only when its top-level caption
                    // contains "AutoCAD", ignoring case; windows of this process are always
                    // scanned.
                    if (top.Current.ProcessId != ownPid)
                    {
                        var topName = top.Current.Name;
                        if (topName == null || topName.IndexOf("AutoCAD", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                    }
                    foreach (AutomationElement child in top.FindAll(TreeScope.Children, windowCondition))
                    {
                        if (string.Equals(child.Current.Name, title, StringComparison.Ordinal))
                            found.Add(child);
                    }
                }
                catch (ElementNotAvailableException) { }
            }

            // The Win32 fallback runs only when UI Automation found nothing at all, so a partial
            // UIA result is never merged with it.
            if (found.Count <= 0)
                return FindOwnTopLevelWindowsByTitle(title);
            return found;
        }

        /// <summary>
        /// Enumerates top-level windows with EnumWindows and keeps only the visible ones owned by
        /// this process whose caption equals the title exactly, then wraps each handle as an
        /// AutomationElement.
        /// </summary>
        private static List<AutomationElement> FindOwnTopLevelWindowsByTitle(string title)
        {
            uint ownProcessId;
            using (var self = Process.GetCurrentProcess())
                ownProcessId = (uint)self.Id;

            var handles = new List<IntPtr>();
            // The buffer is sized to the title plus two, so a longer caption comes back cut off
            // but still longer than the title and cannot compare equal; for example, title "Leaf"
            // against caption "Leaf Panel" reads back as "Leaf " and is rejected.
            var caption = new StringBuilder(title.Length + 2);
            // The callback returns true in every branch, so the enumeration always visits every
            // top-level window and never stops early.
            EnumWindows((hWnd, _) =>
            {
                GetWindowThreadProcessId(hWnd, out var processId);
                if (processId != ownProcessId || !IsWindowVisible(hWnd))
                    return true;

                // The one buffer is reused for every window, so it is cleared before each read.
                caption.Clear();
                InternalGetWindowText(hWnd, caption, caption.Capacity);
                if (string.Equals(caption.ToString(), title, StringComparison.Ordinal))
                    handles.Add(hWnd);
                return true;
            }, IntPtr.Zero);

            var found = new List<AutomationElement>();
            foreach (var hWnd in handles)
            {
                try
                {
                    // FromHandle can fail for a window that has closed since it was enumerated;
                    // such handles are skipped rather than failing the whole lookup.
                    var element = AutomationElement.FromHandle(hWnd);
                    if (element != null) found.Add(element);
                }
                catch (ElementNotAvailableException) { }
            }
            return found;
        }

        // ===================================================================
        // Reflect into the plugin's PaletteController singleton
        // and pull out the live step index / step count / flow type. All
        // three are wrapped in TryCatch — if the plugin DLL isn't loaded
        // (e.g. running under bare AutoCAD without the Leaf plugin), we
        // return -1 rather than exploding the caller.
        // ===================================================================

        private static int TryGetCurrentStepIndex()
        {
            // Each call repeats the whole reflection chain (assembly, type, Instance, property),
            // so separate probes read live state at slightly different moments and can disagree if
            // the palette moves between them.
            try
            {
                var pluginAsm = FindPluginAssembly();
                if (pluginAsm == null) return -1;
                var pcType = pluginAsm.GetType("ObteVio.Palette.PaletteController");
                var instance = pcType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (instance == null) return -1;
                // The property is looked up on the runtime type of Instance, and any value that is
                // not a boxed int maps to -1.
                var idx = instance.GetType().GetProperty("CurrentStepIndex")?.GetValue(instance);
                return idx is int i ? i : -1;
            }
            catch { return -1; }
        }

        private static int TryGetCurrentStepCount()
        {
            try
            {
                var pluginAsm = FindPluginAssembly();
                if (pluginAsm == null) return -1;
                var pcType = pluginAsm.GetType("ObteVio.Palette.PaletteController");
                var instance = pcType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (instance == null) return -1;
                var stepsObj = instance.GetType().GetProperty("Steps")?.GetValue(instance);
                // The count comes from any non-generic IList; a Steps value of another type, or a
                // missing Steps property, gives -1.
                return stepsObj is System.Collections.IList li ? li.Count : -1;
            }
            catch { return -1; }
        }

        private static int TryGetCurrentFlowType()
        {
            try
            {
                var pluginAsm = FindPluginAssembly();
                if (pluginAsm == null) return -1;
                var pcType = pluginAsm.GetType("ObteVio.Palette.PaletteController");
                var instance = pcType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (instance == null) return -1;
                var ft = instance.GetType().GetProperty("CurrentFlowType")?.GetValue(instance);
                // Convert.ToInt32 turns an enum into its underlying number; a value that cannot be
                // converted throws and is caught, giving -1.
                return ft == null ? -1 : Convert.ToInt32(ft);
            }
            catch { return -1; }
        }

        private static string TryGetCurrentFlowName()
        {
            try
            {
                var pluginAsm = FindPluginAssembly();
                if (pluginAsm == null) return null;
                var pcType = pluginAsm.GetType("ObteVio.Palette.PaletteController");
                var instance = pcType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (instance == null) return null;
                var ft = instance.GetType().GetProperty("CurrentFlowType")?.GetValue(instance);
                // Unlike the numeric probe, this one returns the value's ToString, which for an
                // enum is its member name.
                return ft?.ToString();
            }
            catch { return null; }
        }

        private static string TryGetCurrentStepName()
        {
            try
            {
                var pluginAsm = FindPluginAssembly();
                if (pluginAsm == null) return null;
                var pcType = pluginAsm.GetType("ObteVio.Palette.PaletteController");
                var instance = pcType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (instance == null) return null;
                var stepsObj = instance.GetType().GetProperty("Steps")?.GetValue(instance);
                var idxObj = instance.GetType().GetProperty("CurrentStepIndex")?.GetValue(instance);
                // Both Steps and CurrentStepIndex must read as an IList and an int; if either is
                // missing or of another type, the name is null.
                if (!(stepsObj is System.Collections.IList steps) || !(idxObj is int i)) return null;
                // The index is checked against the list bounds so that an index of -1, or one past
                // the end, returns null instead of throwing.
                if (i < 0 || i >= steps.Count) return null;
                var item = steps[i];
                // StepName is read from the step object's runtime type; a non-string value comes
                // back as null because of the as cast.
                return item?.GetType().GetProperty("StepName")?.GetValue(item) as string;
            }
            catch { return null; }
        }

        private static string TryGetCurrentStepClass()
        {
            try
            {
                var pluginAsm = FindPluginAssembly();
                if (pluginAsm == null) return null;
                var pcType = pluginAsm.GetType("ObteVio.Palette.PaletteController");
                var instance = pcType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (instance == null) return null;
                var stepsObj = instance.GetType().GetProperty("Steps")?.GetValue(instance);
                var idxObj = instance.GetType().GetProperty("CurrentStepIndex")?.GetValue(instance);
                if (!(stepsObj is System.Collections.IList steps) || !(idxObj is int i)) return null;
                if (i < 0 || i >= steps.Count) return null;
                var item = steps[i];
                // Some SplashStep implementations nest the actual UserControl —
                // try the inner Control first, fall back to the step wrapper.
                var controlObj = item?.GetType().GetProperty("Control")?.GetValue(item);
                // When the step has a non-null Control, that control's type name is returned;
                // otherwise the step's own type name is returned.
                return controlObj != null ? controlObj.GetType().Name : item?.GetType().Name;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns true only when the current step exists and its CanAdvance property reads as a
        /// boolean true; every failure, missing member or out-of-range index gives false.
        /// </summary>
        private static bool TryGetCurrentCanAdvance()
        {
            try
            {
                var pluginAsm = FindPluginAssembly();
                if (pluginAsm == null) return false;
                var pcType = pluginAsm.GetType("ObteVio.Palette.PaletteController");
                var instance = pcType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (instance == null) return false;
                var stepsObj = instance.GetType().GetProperty("Steps")?.GetValue(instance);
                var idxObj = instance.GetType().GetProperty("CurrentStepIndex")?.GetValue(instance);
                if (!(stepsObj is System.Collections.IList steps) || !(idxObj is int i)) return false;
                if (i < 0 || i >= steps.Count) return false;
                var item = steps[i];
                var ca = item?.GetType().GetProperty("CanAdvance")?.GetValue(item);
                return ca is bool b && b;
            }
            catch { return false; }
        }

        // Locate a button by its Control.Name across the
        // palette's UserControl tree (all step UCs are mounted simultaneously
        // in the SplashStep pattern; non-active steps are Visible=false but
        // Enabled=true, so we still reach them).
        private static (Control panel, Button btn) ResolvePaletteButton(string controlName)
        {
            // The checks run in a fixed order (panel, lookup, Button type, Enabled), and each
            // failure throws with a message naming what failed, so the caller can tell the cases
            // apart.
            var panel = TryGetLeafPaletteControl();
            if (panel == null) throw new InvalidOperationException("LeafPaletteSet.PanelControl is null (palette not open?)");
            var target = FindDescendantByName(panel, controlName);
            if (target == null) throw new InvalidOperationException($"control not found in palette: {controlName}");
            var btn = target as Button;
            if (btn == null) throw new InvalidOperationException($"control is not a Button: {target.GetType().Name}");
            // A disabled button is refused here rather than clicked, so a click cannot bypass the
            // UI's own enabling rules.
            if (!btn.Enabled) throw new InvalidOperationException($"control disabled: {controlName} (Enabled=false)");
            return (panel, btn);
        }

        /// <summary>
        /// Invokes Button's protected OnClick on the palette UI thread via
        /// panel.BeginInvoke. We use reflection
        /// instead of Button.PerformClick because OnClick fires the same event
        /// chain as a real user click.
        /// Fire-and-forget at the marshaling layer: success means dispatch
        /// queued; handler exceptions inside OnClick are swallowed and don't
        /// surface here. Callers must verify side effects via a follow-up
        /// *Status / host probe call.
        /// </summary>
        private static object PaletteClick(string controlName)
        {
            // The same panel and lookup checks run up front so that a RadioButton target can be
            // handled before the Button-only path.
            var panel = TryGetLeafPaletteControl();
            if (panel == null) throw new InvalidOperationException("LeafPaletteSet.PanelControl is null (palette not open?)");
            var target = FindDescendantByName(panel, controlName);
            if (target == null) throw new InvalidOperationException($"control not found in palette: {controlName}");

            // For RadioButton: use shared input-equivalent helper.
            if (target is RadioButton rb)
            {
                // A radio button is refused if disabled, and its selection is handed to
                // PaletteRadioSelect.Select on the UI thread; any exception there is dropped, as
                // with the button path.
                if (!rb.Enabled) throw new InvalidOperationException($"control disabled: {controlName} (Enabled=false)");
                panel.BeginInvoke(new Action(() => { try { PaletteRadioSelect.Select(rb, controlName); } catch { } }));
                return new { dispatched = controlName, controlType = "RadioButton", dispatchMode = "Checked(BeginInvoke)" };
            }

            // For every other target the lookup runs again through ResolvePaletteButton, which
            // throws unless the control is an enabled Button.
            var (resolvedPanel, button) = ResolvePaletteButton(controlName);
            resolvedPanel.BeginInvoke(new Action(() =>
            {
                try
                {
                    // OnClick is protected on Control, so it is reached by reflection with
                    // NonPublic and Instance binding, and invoked with EventArgs.Empty.
                    var onClick = typeof(Control).GetMethod("OnClick",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                    onClick?.Invoke(button, new object[] { EventArgs.Empty });
                }
                catch { }
            }));
            // The return value describes what was queued, not what happened, because it is built
            // before the queued delegate runs.
            return new { dispatched = controlName, controlType = button.GetType().Name, dispatchMode = "OnClick(BeginInvoke)" };
        }

        /// <summary>
        /// Sets Control.Text on a TextBox/Label/etc via panel.Invoke
        /// (synchronous on AutoCAD UI thread) so the read-back texts() call
        /// returns the new value.
        /// </summary>
        private static object PaletteSetText(string controlName, string value)
        {
            // No type or Enabled check is made here, so any control found by the lookup, including
            // a disabled one, gets its Text set.
            var panel = TryGetLeafPaletteControl();
            if (panel == null) throw new InvalidOperationException("LeafPaletteSet.PanelControl is null");
            var ctl = FindDescendantByName(panel, controlName);
            if (ctl == null) throw new InvalidOperationException($"control not found in palette: {controlName}");
            // Control.Invoke blocks until the UI thread has run the delegate and passes an
            // exception from the setter back to this caller.
            panel.Invoke(new Action(delegate { ctl.Text = value; }));
            return new { controlName, value };
        }

        /// <summary>
        /// Describes one palette control as a JObject: its type, name, text, typed value, enabled
        /// state and visibility, with errors given as JSON rather than thrown.
        /// </summary>
        private static object PaletteInspectField(string controlName, int maxDepth)
        {
            try
            {
                // Error results come in two shapes: "ok": false for a bad request or an exception,
                // and "found": false when the palette or control is absent.
                if (string.IsNullOrWhiteSpace(controlName))
                    return new JObject { ["ok"] = false, ["error"] = "control is required" };
                // A negative depth is replaced by 4; zero stays valid and checks only the root
                // itself.
                if (maxDepth < 0) maxDepth = 4;

                var root = TryGetLeafPaletteControl();
                if (root == null)
                    return new JObject { ["found"] = false, ["error"] = "LeafPaletteSet.PanelControl unavailable" };

                // This uses the depth-bounded overload, which tests name, field and text at each
                // node before going down, so a shallow text match can win over a deeper Name
                // match.
                var target = FindDescendantByName(root, controlName, 0, maxDepth);
                if (target == null)
                    return new JObject { ["found"] = false, ["control"] = controlName };

                // Return BOTH the string projection (`value`) and a structured
                // `typedValue` so a numeric field's "12.5" doesn't look identical
                // to a text row's "12.5" on the wire. The `typedValue` block lets
                // a client pattern-match on the type name before touching the
                // projection.
                object typedValue = ReadControlTypedValue(target);
                // "value" and "typedValue.value" carry the same converted token; typeName is the
                // runtime type's full name, or null when the value is null.
                return new JObject
                {
                    ["found"] = true,
                    ["controlType"] = target.GetType().Name,
                    ["name"] = target.Name,
                    ["text"] = target.Text,
                    ["value"] = ToJToken(typedValue),
                    ["typedValue"] = new JObject
                    {
                        ["typeName"] = typedValue?.GetType().FullName,
                        ["value"] = ToJToken(typedValue),
                    },
                    ["enabled"] = target.Enabled,
                    ["visible"] = target.Visible
                };
            }
            catch (System.Exception e)
            {
                return new JObject { ["ok"] = false, ["control"] = controlName, ["error"] = e.Message };
            }
        }

        /// <summary>
        /// Returns the typed value of a UI control, picking the right property
        /// based on the control's WinForms type (ComboBox.SelectedItem,
        /// NumericUpDown.Value, CheckBox.Checked, etc.) and falling back to
        /// reflecting common property names. Designed so the smart clients can
        /// distinguish "12.5" the string from 12.5 the decimal.
        /// </summary>
        private static object ReadControlTypedValue(Control ctl)
        {
            // Combo / list boxes — selected item is the SSOT, not Text.
            switch (ctl)
            {
                // For a combo box the selected item wins, then SelectedValue, and only then the
                // visible Text, so an unselected editable combo reports what was typed.
                case ComboBox cb:
                    return cb.SelectedItem ?? (cb.SelectedValue ?? cb.Text);
                // This case also catches types derived from ListBox, such as CheckedListBox, and
                // reports their selected item.
                case ListBox lb:
                    return lb.SelectedItem ?? lb.Text;
                case CheckBox chk:
                    return chk.Checked;
                case RadioButton rb:
                    return rb.Checked;
                // NumericUpDown yields a decimal and DateTimePicker a DateTime, so the caller sees
                // the real type rather than formatted text.
                case NumericUpDown nud:
                    return nud.Value;
                case TrackBar tb:
                    return tb.Value;
                case DateTimePicker dtp:
                    return dtp.Value;
            }

            // Reflection fallback: try common value-bearing properties.
            foreach (var prop in new[] { "Value", "Checked", "SelectedValue", "SelectedItem" })
            {
                // A lookup that throws, for example on an ambiguous match or a getter exception,
                // is ignored, and the next name is tried.
                try
                {
                    var p = ctl.GetType().GetProperty(prop,
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (p == null || !p.CanRead || p.GetIndexParameters().Length != 0) continue;
                    var v = p.GetValue(ctl);
                    if (v != null) return v;
                }
                catch { }
            }

            // When nothing typed is found, the control's Text is the result, so the return value
            // is never null for a non-null control unless Text itself is null.
            return ctl.Text;
        }

        /// <summary>
        /// Matches the plugin by simple assembly name against four fixed names and returns the
        /// first loaded assembly that matches, in AppDomain order; null means none is loaded.
        /// </summary>
        private static Assembly FindPluginAssembly()
            => AppDomain.CurrentDomain.GetAssemblies()
                   .FirstOrDefault(a => a.GetName().Name == "ObteVio2024" ||
                                        a.GetName().Name == "ObteVio2025" ||
                                        a.GetName().Name == "ObteVio2026" ||
                                        a.GetName().Name == "ObteVio");

        /// <summary>
        /// Returns "loaded": false with a reason when the plugin is absent; otherwise returns its
        /// name, version strings, commit id, file location, Version and the sorted keys of
        /// OpSignatures.
        /// </summary>
        private static object PluginInfo()
        {
            var asm = FindPluginAssembly();
            if (asm == null) return new { loaded = false, reason = "plugin assembly not loaded" };

            // The commit SHA is read from the GitCommitId assembly metadata so
            // clients don't have to re-parse the InformationalVersion string.
            string gitCommitId = "unknown";
            try
            {
                // Every AssemblyMetadata attribute is scanned, so if "GitCommitId" appears more
                // than once the last one read wins; with none, the value stays "unknown".
                foreach (AssemblyMetadataAttribute md in asm.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
                    if (md.Key == "GitCommitId") gitCommitId = md.Value;
            }
            catch { }

            string location = null;
            // Location is read in its own try because it can throw, for example for a dynamic
            // assembly; that leaves it null without losing the other fields.
            try { location = asm.Location; } catch { }

            string informationalVersion = null;
            try
            {
                // Only the first informational-version attribute is used; if there is none, the
                // field stays null.
                var attrs = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false);
                if (attrs != null && attrs.Length > 0)
                    informationalVersion = ((System.Reflection.AssemblyInformationalVersionAttribute)attrs[0]).InformationalVersion;
            }
            catch { }

            var ver = asm.GetName().Version;
            return new
            {
                loaded = true,
                assemblyName = asm.GetName().Name,
                version = ver?.ToString(),
                informationalVersion = informationalVersion,
                gitCommitId = gitCommitId,
                location = location,
                autocadVersion = Version,
                supportedOps = OpSignatures.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray(),
            };
        }

        /// <summary>
        /// Lists public methods in the plugin assemblies that carry the AutoCAD CommandMethod
        /// attribute, reading attribute data so that no attribute instances are built.
        /// </summary>
        private static object ListAcadCommands(string filter)
        {
            try
            {
                // Walk a plugin assembly's types looking for [CommandMethod] attrs
                // via reflection on the live AppDomain.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // An active document is required; without one the result is an error object and no
                // assembly is scanned.
                if (doc == null) return new { error = "no active document" };

                var results = new List<object>();
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var an = a.GetName().Name;
                    // Uses the same names as FindPluginAssembly, but scans all of them
                    // instead of only the first.
                    if (an != "ObteVio2024" && an != "ObteVio2025" && an != "ObteVio2026" && an != "ObteVio") continue;
                    Type[] types;
                    try { types = a.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (var t in types)
                    {
                        if (t == null) continue;
                        foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                        {
                            foreach (var attr in m.GetCustomAttributesData()
                                                  .Where(ad => ad.AttributeType.FullName == "Autodesk.AutoCAD.Runtime.CommandMethodAttribute").ToArray())
                            {
                                // CommandMethodAttribute(groupName, globalName, [localName])
                                string name = null;
                                // The command name is the first constructor argument; when a
                                // second string argument exists as well, that second one replaces
                                // it.
                                if (attr.ConstructorArguments.Count >= 1)
                                    name = attr.ConstructorArguments[0].Value as string;
                                if (attr.ConstructorArguments.Count >= 2)
                                {
                                    var gname = attr.ConstructorArguments[1].Value as string;
                                    if (gname != null && name != null) name = gname;
                                }
                                // An empty or null filter keeps every command; otherwise the name
                                // must contain the filter, ignoring case, and unnamed commands are
                                // dropped.
                                if (!string.IsNullOrEmpty(filter) && (name == null || name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0))
                                    continue;
                                // Each entry records the declaring type and method, the resolved
                                // name and the assembly, so the same command seen in two loaded
                                // plugin builds appears twice.
                                results.Add(new { method = t.FullName + "." + m.Name, name, asmName = an });
                            }
                        }
                    }
                }
                return new { commands = results, count = results.Count };
            }
            catch (System.Exception e) { return new { error = e.GetType().Name + ": " + e.Message }; }
        }

        /// <summary>
        /// Returns the simple names of every assembly in the current AppDomain, optionally filtered
        /// by a case-insensitive substring, inside one entry labelled "Default(net48)".
        /// </summary>
        private static object ListAssemblies(string filter)
        {
            var results = new List<object>();
            // Duplicate names are kept, and the sort uses the default string comparer.
            var names = AppDomain.CurrentDomain.GetAssemblies()
                                .Select(a => a.GetName().Name)
                                .Where(n => string.IsNullOrEmpty(filter) || n.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                                .OrderBy(n => n)
                                .ToArray();
            results.Add(new { context = "Default(net48)", names });
            return new { plugins = results };
        }

        /// <summary>
        /// Locate the Leaf PaletteSet's hosted UserControl via cross-version
        /// AppDomain traversal; returns null if it isn't available.
        /// </summary>
        private static Control TryGetLeafPaletteControl()
        {
            try
            {
                // Returns null at each point where the chain breaks (no plugin, no LeafPaletteSet
                // type, no static PanelControl, or a value that is not a Control), so callers only
                // need to check for null.
                var pluginAsm = FindPluginAssembly();
                if (pluginAsm == null) return null;
                // v1.1.4: PanelControl lives on LeafPaletteSet.
                var psType = pluginAsm.GetType("ObteVio.Palette.LeafPaletteSet");
                if (psType == null) return null;
                var prop = psType.GetProperty("PanelControl", BindingFlags.Public | BindingFlags.Static);
                return prop?.GetValue(null) as Control;
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads LeafPaletteSet.IsVisible via cross-version AppDomain traversal.
        /// </summary>
        private static bool TryGetLeafPaletteVisible()
        {
            try
            {
                var pluginAsm = FindPluginAssembly();
                if (pluginAsm == null) return false;
                var psType = pluginAsm.GetType("ObteVio.Palette.LeafPaletteSet");
                if (psType == null) return false;
                var prop = psType.GetProperty("IsVisible", BindingFlags.Public | BindingFlags.Static);
                // A null or non-bool property value makes the cast throw, which is caught and
                // reported as false.
                return prop != null && (bool)prop.GetValue(null);
            }
            catch { return false; }
        }

        /// <summary>
        /// Read PaletteController.Instance.State.DemoMode. When controller
        /// state is unavailable we return false so callers never see a false
        /// green just because reflection failed.
        /// </summary>
        private static bool TryGetDemoModeFlag()
        {
            try
            {
                var pluginAsm = FindPluginAssembly();
                if (pluginAsm == null) return false;
                var pcType = pluginAsm.GetType("ObteVio.Palette.PaletteController");
                var instanceProp = pcType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                var instance = instanceProp?.GetValue(null);
                if (instance == null) return false;
                // State and DemoMode are looked up on runtime types, so any object that exposes
                // those names works; a missing property at any level yields false.
                var stateProp = instance.GetType().GetProperty("State");
                var state = stateProp?.GetValue(instance);
                if (state == null) return false;
                var dmProp = state.GetType().GetProperty("DemoMode");
                return dmProp != null && (bool)dmProp.GetValue(state);
            }
            catch { return false; }
        }

        // ===== Palette UI tree helpers ========================================

        /// <summary>
        /// Depth-bounded search for a descendant Control matching <paramref name="name"/>
        /// against (in order): Control.Name, a Control field with a matching name,
        /// then normalised Text. maxDepth caps walk runaway on deep nesting.
        /// </summary>
        private static Control FindDescendantByName(Control root, string name, int depth, int maxDepth)
        {
            // The depth limit is checked before anything else, so a node deeper than maxDepth is
            // neither matched nor descended into; a null root or empty name also ends the search.
            if (root == null || string.IsNullOrEmpty(name) || depth > maxDepth) return null;
            if (!string.IsNullOrEmpty(root.Name) && string.Equals(root.Name, name, StringComparison.OrdinalIgnoreCase))
                return root;
            // At each node the Name match is tried first, then FindControlByField on that node,
            // then the Text match, and only after all three fail are its children searched,
            // depth-first in Controls order.
            var viaField = FindControlByField(root, name);
            if (viaField != null) return viaField;
            var needle = NormalizeButtonText(name);
            // Text is compared after glyph stripping on both sides; a needle that is all glyphs
            // normalises to "" and so matches a node whose Text is also only glyphs.
            if (!string.IsNullOrEmpty(root.Text) &&
                string.Equals(NormalizeButtonText(root.Text), needle, StringComparison.OrdinalIgnoreCase))
                return root;
            foreach (var childObj in root.Controls)
            {
                var hit = FindDescendantByName(childObj as Control, name, depth + 1, maxDepth);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Unbounded search of the whole tree: by Name first, then by field
        /// name, then by normalised Text.
        /// </summary>
        private static Control FindDescendantByName(Control root, string name)
        {
            // Unlike the bounded overload, each strategy walks the whole tree before the next one
            // starts, so a Name match anywhere beats a field match, and a field match anywhere
            // beats a text match.
            if (root == null || string.IsNullOrEmpty(name)) return null;
            var byName = FindByNameRecursive(root, name);
            if (byName != null) return byName;
            var byField = FindControlByFieldRecursive(root, name);
            if (byField != null) return byField;
            // Text fallback: the palette glyph forms (←, →, …, ✓, ⚠) are stripped.
            var needle = NormalizeButtonText(name);
            return FindByTextRecursive(root, needle);
        }

        /// <summary>
        /// Depth-first, pre-order: FindControlByField is tried on a node before any of its
        /// children, and the first hit ends the walk.
        /// </summary>
        private static Control FindControlByFieldRecursive(Control root, string fieldName)
        {
            if (root == null) return null;
            var hit = FindControlByField(root, fieldName);
            if (hit != null) return hit;
            foreach (var childObj in root.Controls)
            {
                var child = childObj as Control;
                var nested = FindControlByFieldRecursive(child, fieldName);
                if (nested != null) return nested;
            }
            return null;
        }

        // Exact, case-insensitive Name match.
        private static Control FindByNameRecursive(Control root, string name)
        {
            // Non-Control entries in Controls become null through the as cast and end that branch
            // here.
            if (root == null) return null;
            // An empty Name never matches, so unnamed controls are only reachable by the field or
            // text lookups.
            if (!string.IsNullOrEmpty(root.Name) && string.Equals(root.Name, name, StringComparison.OrdinalIgnoreCase))
                return root;
            foreach (var childObj in root.Controls)
            {
                var child = childObj as Control;
                var hit = FindByNameRecursive(child, name);
                if (hit != null) return hit;
            }
            return null;
        }

        // Text match — NormalizeButtonText first so glyph-bearing labels still match a
        // bare-word needle ("back" matches "← Back", "next" matches "Next →").
        private static Control FindByTextRecursive(Control root, string needle)
        {
            if (root == null) return null;
            if (!string.IsNullOrEmpty(root.Text) &&
                string.Equals(NormalizeButtonText(root.Text), needle, StringComparison.OrdinalIgnoreCase))
                return root;
            foreach (var childObj in root.Controls)
            {
                var child = childObj as Control;
                var hit = FindByTextRecursive(child, needle);
                if (hit != null) return hit;
            }
            return null;
        }

        // Strip the icon glyphs the palette prepends/appends to button Text and
        // trim the result. Lets a caller pass the bare English word ("back",
        // "next") and have it match the glyph-decorated runtime label
        // ("← Back", "→ Next", "✓ Session opened").
        //
        // Glyph set: U+2190 ←, U+2192 →, U+2026 …, U+2713 ✓, U+26A0 ⚠.
        private static string NormalizeButtonText(string s)
        {
            // Null and empty input both give "", so callers can compare the result without a null
            // check.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            // Only the five glyphs listed above are removed, wherever they appear in the string;
            // the trim then clears the spaces they leave, so "→ Next" becomes " Next" and then
            // "Next".
            foreach (char c in s)
            {
                switch (c)
                {
                    case '←': case '→': case '…': case '✓': case '⚠':
                        continue;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString().Trim();
        }

        // Disabled (Enabled=false) controls are STILL kept in the output —
        // the caller may want to know what's disabled, and the observe op
        // doesn't filter on enabled.
        private static void CollectControls(Control root, List<object> sink, int depth, int maxDepth)
        {
            // This overload leaves out labels and passes no owner, so owners come only from
            // addressable controls found during the walk.
            CollectControls(root, sink, depth, maxDepth, false);
        }

        private static void CollectControls(Control root, List<object> sink, int depth, int maxDepth, bool includeLabels)
        {
            CollectControls(root, sink, depth, maxDepth, includeLabels, null);
        }

        private static void CollectControls(Control root, List<object> sink, int depth, int maxDepth, bool includeLabels, string ownerForm)
        {
            // Recursion stops past maxDepth; nodes at depth equal to maxDepth are still recorded.
            if (root == null || depth > maxDepth) return;
            // The owner passed to children is the nearest addressable ancestor, counting the node
            // itself, by type name; otherwise the inherited owner, which may be null, is passed
            // on.
            string childOwner = IsAddressableOwner(root) ? root.GetType().Name : ownerForm;
            // By default only named controls and buttons are recorded; includeLabels also adds
            // labels, link labels, combos, text boxes, check boxes and any control with Text.
            bool include = !string.IsNullOrEmpty(root.Name) || root is Button;
            if (includeLabels && !include)
                include = root is Label || root is LinkLabel ||
                          root is ComboBox || root is TextBox ||
                          root is CheckBox || !string.IsNullOrEmpty(root.Text);
            if (include)
            {
                sink.Add(new
                {
                    name = root.Name,
                    type = root.GetType().Name,
                    text = root.Text,
                    visible = root.Visible,
                    enabled = root.Enabled,
                    owner = childOwner,
                    depth = depth
                });
            }
            // Children are always walked, even when their parent was not recorded, so an unnamed
            // container does not hide its named descendants.
            foreach (var childObj in root.Controls)
                CollectControls(childObj as Control, sink, depth + 1, maxDepth, includeLabels, childOwner);
        }

        /// <summary>
        /// A Form is always an owner; a UserControl is one only when its namespace starts with
        /// "ObteVio.", and any other control passes its parent's owner on.
        /// </summary>
        private static bool IsAddressableOwner(Control control)
        {
            if (control == null) return false;
            if (control is Form) return true;
            // Only UserControls whose namespace starts with "ObteVio." count as owners; other
            // UserControls pass the parent's owner on.
            return control is UserControl &&
                ((control.GetType().Namespace ?? "").StartsWith("ObteVio.", StringComparison.Ordinal));
        }
    }
}
