/*
 * Reaches into the palette plugin's loaded assembly purely by reflection, using the type names
 * PaletteController and LeafPaletteSet, to read wizard state, find and drive WinForms controls,
 * and report plugin and assembly information. FindPluginAssembly is the entry for every lookup:
 * each state reader walks the chain of assembly, type, static Instance or PanelControl, then
 * property, and turns any missing link or exception into -1, null or false. Control lookups start
 * from the palette's PanelControl and search its control tree by Name, by FindControlByField and
 * by normalized caption. Clicks and text changes are marshalled onto the palette's UI thread
 * through BeginInvoke or Invoke, and the report methods return anonymous objects or JObjects for
 * the caller to serialize.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Automation;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        /// <summary>
        /// Enumerate visible top-level windows of this process whose title matches
        /// exactly and wrap each HWND as a UI-Automation element.
        /// </summary>
        private static List<AutomationElement> FindOwnTopLevelWindowsByTitle(string title)
        {
            // The process id is read once, so the enumeration callback can drop windows owned by
            // other processes.
            uint ownProcessId;
            using (var proc = System.Diagnostics.Process.GetCurrentProcess())
                ownProcessId = (uint)proc.Id;

            var handles = new List<IntPtr>();
            // With capacity title.Length + 2, InternalGetWindowText copies at most title.Length +
            // 1 characters. A longer title is cut to a string one character longer than the
            // target, so it can never compare equal. For example, with "Foo" the capacity is 5 and
            // a window titled "Foobar" reads as "Foob".
            var textBuffer = new System.Text.StringBuilder(title.Length + 2);

            // EnumWindows calls the callback once per top-level window, and returning true keeps
            // the enumeration going. Matching handles are only collected here.
            EnumWindows((hWnd, lParam) =>
            {
                GetWindowThreadProcessId(hWnd, out var windowProcessId);
                if (windowProcessId != ownProcessId) return true;
                if (!IsWindowVisible(hWnd)) return true;
                // The builder is shared across callbacks, so it is cleared before each read. Its
                // capacity is unchanged.
                textBuffer.Clear();
                InternalGetWindowText(hWnd, textBuffer, textBuffer.Capacity);
                // The match is ordinal and exact: case, spacing and any extra characters all
                // count.
                if (string.Equals(textBuffer.ToString(), title, StringComparison.Ordinal))
                    handles.Add(hWnd);
                return true;
            }, IntPtr.Zero);

            var results = new List<AutomationElement>();
            // Handles are wrapped only after enumeration finishes. A window that vanished in
            // between raises ElementNotAvailableException, and only that window is dropped.
            foreach (var hwnd in handles)
            {
                try
                {
                    var elem = AutomationElement.FromHandle(hwnd);
                    if (elem != null) results.Add(elem);
                }
                catch (ElementNotAvailableException) { }
            }
            return results;
        }

        /// <summary>
        /// Returns PaletteController.Instance.CurrentStepIndex when it is an int. Returns -1 if the
        /// assembly, type, instance or property is missing, or if any reflection call throws.
        /// </summary>
        private static int TryGetCurrentStepIndex()
        {
            try
            {
                Assembly plugin = FindPluginAssembly();
                if (plugin == null) return -1;
                Type ctrlType = plugin.GetType("ObteVio.Palette.PaletteController");
                if (ctrlType == null) return -1;
                object inst = ctrlType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (inst == null) return -1;
                object vObj = inst.GetType().GetProperty("CurrentStepIndex")?.GetValue(inst);
                return vObj is int i ? i : -1;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Returns the element count of the Steps property when it implements IList. Otherwise
        /// returns -1 under the same rules as TryGetCurrentStepIndex.
        /// </summary>
        private static int TryGetCurrentStepCount()
        {
            try
            {
                Assembly plugin = FindPluginAssembly();
                if (plugin == null) return -1;
                Type ctrlType = plugin.GetType("ObteVio.Palette.PaletteController");
                if (ctrlType == null) return -1;
                object inst = ctrlType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (inst == null) return -1;
                IList steps = inst.GetType().GetProperty("Steps")?.GetValue(inst) as IList;
                return steps == null ? -1 : steps.Count;
            }
            catch { return -1; }
        }

        private static int TryGetCurrentFlowType()
        {
            try
            {
                Assembly plugin = FindPluginAssembly();
                if (plugin == null) return -1;
                Type ctrlType = plugin.GetType("ObteVio.Palette.PaletteController");
                if (ctrlType == null) return -1;
                object inst = ctrlType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (inst == null) return -1;
                object vObj = inst.GetType().GetProperty("CurrentFlowType")?.GetValue(inst);
                // Convert.ToInt32 accepts an enum or any IConvertible, so an enum-typed flow gives
                // its underlying number. A value that cannot convert throws and falls to -1.
                return vObj == null ? -1 : Convert.ToInt32(vObj);
            }
            catch { return -1; }
        }

        /// <summary>
        /// Reads the same CurrentFlowType property as TryGetCurrentFlowType but returns its
        /// ToString(), which gives the member name for an enum. Returns null when anything along
        /// the chain is missing.
        /// </summary>
        private static string TryGetCurrentFlowName()
        {
            try
            {
                Assembly plugin = FindPluginAssembly();
                if (plugin == null) return null;
                Type ctrlType = plugin.GetType("ObteVio.Palette.PaletteController");
                if (ctrlType == null) return null;
                object inst = ctrlType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (inst == null) return null;
                object vObj = inst.GetType().GetProperty("CurrentFlowType")?.GetValue(inst);
                return vObj?.ToString();
            }
            catch { return null; }
        }

        private static string TryGetCurrentStepName()
        {
            try
            {
                Assembly plugin = FindPluginAssembly();
                if (plugin == null) return null;
                Type ctrlType = plugin.GetType("ObteVio.Palette.PaletteController");
                if (ctrlType == null) return null;
                object inst = ctrlType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (inst == null) return null;
                IList steps = inst.GetType().GetProperty("Steps")?.GetValue(inst) as IList;
                object idxObj = inst.GetType().GetProperty("CurrentStepIndex")?.GetValue(inst);
                // The index must be an int within [0, Steps.Count). For example, index 3 with 3
                // steps, or the -1 some controllers use for no step, returns null rather than
                // throwing.
                if (steps == null || !(idxObj is int i) || i < 0 || i >= steps.Count) return null;
                object step = steps[i];
                return step?.GetType().GetProperty("StepName")?.GetValue(step) as string;
            }
            catch { return null; }
        }

        private static string TryGetCurrentStepClass()
        {
            try
            {
                Assembly plugin = FindPluginAssembly();
                if (plugin == null) return null;
                Type ctrlType = plugin.GetType("ObteVio.Palette.PaletteController");
                if (ctrlType == null) return null;
                object inst = ctrlType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (inst == null) return null;
                IList steps = inst.GetType().GetProperty("Steps")?.GetValue(inst) as IList;
                object idxObj = inst.GetType().GetProperty("CurrentStepIndex")?.GetValue(inst);
                if (steps == null || !(idxObj is int i) || i < 0 || i >= steps.Count) return null;
                object step = steps[i];
                object ctrlObj = step?.GetType().GetProperty("Control")?.GetValue(step);
                // Prefers the runtime type name of the step's Control property. When that is null
                // or absent, it falls back to the step object's own type name.
                return ctrlObj != null ? ctrlObj.GetType().Name : step?.GetType().Name;
            }
            catch { return null; }
        }

        private static bool TryGetCurrentCanAdvance()
        {
            // Reads the CanAdvance property of the current step; false when absent.
            try
            {
                Assembly plugin = FindPluginAssembly();
                if (plugin == null) return false;
                Type ctrlType = plugin.GetType("ObteVio.Palette.PaletteController");
                if (ctrlType == null) return false;
                object inst = ctrlType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (inst == null) return false;
                IList steps = inst.GetType().GetProperty("Steps")?.GetValue(inst) as IList;
                object idxObj = inst.GetType().GetProperty("CurrentStepIndex")?.GetValue(inst);
                if (steps == null || !(idxObj is int i) || i < 0 || i >= steps.Count) return false;
                object step = steps[i];
                object advObj = step?.GetType().GetProperty("CanAdvance")?.GetValue(step);
                // Only a boxed true counts. A null, a missing property or a non-bool value all
                // give false.
                return advObj is bool b && b;
            }
            catch { return false; }
        }

        // Resolves a named Control inside LeafPaletteSet.PanelControl by Name, field name
        // or normalized Text, then verifies the control is a Button and is Enabled. Returns
        // a tuple of (palette, button) for the caller to invoke; throws if disabled / wrong
        // type / not found.
        private static (Control palette, Button btn) ResolvePaletteButton(string controlName)
        {
            // Repeats the palette lookup that PaletteClick already performed, so a palette closed
            // in between is still reported here as not open.
            Control palette = TryGetLeafPaletteControl();
            if (palette == null)
                throw new InvalidOperationException("LeafPaletteSet.PanelControl is null (palette not open?)");
            Control found = FindDescendantByName(palette, controlName);
            if (found == null)
                throw new InvalidOperationException("control not found in palette: " + controlName);
            Button btn = found as Button;
            if (btn == null)
                throw new InvalidOperationException("control is not a Button: " + found.GetType().Name);
            if (!btn.Enabled)
                throw new InvalidOperationException("control disabled: " + controlName + " (Enabled=false)");
            return (palette, btn);
        }

        /// <summary>
        /// Performs a palette "click" on a named control, checking the control type before calling
        /// ResolvePaletteButton. A RadioButton is checked directly; anything else must pass the
        /// Button checks there, or an InvalidOperationException propagates to the caller.
        /// </summary>
        private static object PaletteClick(string controlName)
        {
            Control palette0 = TryGetLeafPaletteControl();
            if (palette0 == null)
                throw new InvalidOperationException("LeafPaletteSet.PanelControl is null (palette not open?)");
            Control found0 = FindDescendantByName(palette0, controlName);
            if (found0 == null)
                throw new InvalidOperationException("control not found in palette: " + controlName);
            var rb = found0 as RadioButton;
            if (rb != null)
            {
                if (!rb.Enabled)
                    throw new InvalidOperationException("control disabled: " + controlName + " (Enabled=false)");
                // BeginInvoke queues the change on the UI thread and returns at once. The result
                // therefore reports the request, not a completed state change, and CheckedChanged
                // handlers run later.
                palette0.BeginInvoke(new Action(() => rb.Checked = true));
                return new { control = controlName, controlType = "RadioButton", mode = "Checked(BeginInvoke)" };
            }
            // The control is looked up a second time here, and the Button and Enabled checks are
            // applied to that result.
            var resolved = ResolvePaletteButton(controlName);
            var palette = resolved.palette;
            var button = resolved.btn;
            // PerformClick is queued asynchronously, so any exception from the click handler
            // surfaces on the UI thread, not in this method.
            palette.BeginInvoke(new Action(() =>
            {
                button.PerformClick();
            }));
            return new { control = controlName, controlType = button.GetType().Name, mode = "OnClick(BeginInvoke)" };
        }

        // SETTEXT: skips ResolvePaletteButton (which is Button-only) so any named control
        // stays reachable. Synchronous set via Invoke on the palette.
        private static object PaletteSetText(string controlName, string value)
        {
            // Any control type is accepted, so setting the text of a TextBox, Label or ComboBox is
            // possible as long as the control can be found by name, field or caption.
            Control palette = TryGetLeafPaletteControl();
            if (palette == null)
                throw new InvalidOperationException("LeafPaletteSet.PanelControl is null");
            Control ctl = FindDescendantByName(palette, controlName);
            if (ctl == null)
                throw new InvalidOperationException("control not found in palette: " + controlName);
            // Invoke blocks until the UI thread has applied the text, so handlers such as
            // TextChanged have run before the result returns. An exception thrown there propagates
            // to the caller.
            palette.Invoke(new Action(() => { ctl.Text = value; }));
            return new { control = controlName, value = value };
        }

        /// <summary>
        /// Builds a JObject snapshot of one control found with the depth-limited search. Failures
        /// return JObjects instead of throwing: "ok" false for bad input or an exception, "found"
        /// false when the palette or the control is missing.
        /// </summary>
        private static object PaletteInspectField(string controlName, int maxDepth)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(controlName))
                    return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "control is required" };
                // A negative depth means the default of 4. Depth 0 is the palette itself, so 4
                // covers the palette plus four levels of descendants.
                if (maxDepth < 0) maxDepth = 4;
                Control palette = TryGetLeafPaletteControl();
                if (palette == null)
                    return new Newtonsoft.Json.Linq.JObject { ["found"] = false, ["error"] = "LeafPaletteSet.PanelControl unavailable" };
                Control found = FindDescendantByName(palette, controlName, 0, maxDepth);
                if (found == null)
                    return new Newtonsoft.Json.Linq.JObject { ["found"] = false, ["control"] = controlName };
                object typedValue = ReadControlTypedValue(found);
                // "value" and "typedValue.value" hold the same converted value. "typeName" adds
                // the CLR full name, which is null when the value is null.
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["found"]       = true,
                    ["controlType"] = found.GetType().Name,
                    ["name"]        = found.Name,
                    ["text"]        = found.Text,
                    ["value"]       = ToJToken(typedValue),
                    ["typedValue"]  = new Newtonsoft.Json.Linq.JObject
                    {
                        ["typeName"] = typedValue?.GetType().FullName,
                        ["value"] = ToJToken(typedValue)
                    },
                    ["enabled"]     = found.Enabled,
                    ["visible"]     = found.Visible,
                };
            }
            catch (System.Exception e)
            {
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["control"] = controlName, ["error"] = e.Message };
            }
        }

        /// <summary>
        /// Picks the value a control most plausibly represents. Arms are tried in order, and the
        /// guarded ComboBox and ListBox arms fall through to the next arm when their selection is
        /// null.
        /// </summary>
        private static object ReadControlTypedValue(Control ctl)
        {
            // For example, a ComboBox with no SelectedItem but a bound SelectedValue returns that
            // value. With neither, it returns its Text. A NumericUpDown returns its decimal Value.
            return ctl switch
            {
                ComboBox cb  when cb.SelectedItem  != null => cb.SelectedItem,
                ComboBox cb  when cb.SelectedValue != null => cb.SelectedValue,
                ComboBox cb                                => cb.Text,
                ListBox  lb  when lb.SelectedItem  != null => lb.SelectedItem,
                ListBox  lb                                => lb.Text,
                CheckBox cb                                => cb.Checked,
                RadioButton rb                             => rb.Checked,
                NumericUpDown nu                           => nu.Value,
                TrackBar tb                                => tb.Value,
                DateTimePicker dt                          => dt.Value,
                _ => ReadReflectedValue(ctl),
            };

            // Probe common value-bearing properties by name; fall back to Text.
            static object ReadReflectedValue(Control c)
            {
                // For controls without a switch arm, the first non-null value among these property
                // names wins. A TextBox or Label has none of them and yields Text.
                foreach (string propName in new[] { "Value", "Checked", "SelectedValue", "SelectedItem" })
                {
                    try
                    {
                        PropertyInfo prop = c.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        // Write-only and indexed properties are skipped, because GetValue without
                        // index arguments would fail on them.
                        if (prop == null || !prop.CanRead || prop.GetIndexParameters().Length != 0) continue;
                        object v = prop.GetValue(c);
                        if (v != null) return v;
                    }
                    catch { }
                }
                return c.Text;
            }
        }

        /// <summary>
        /// Accepts any of three assembly names and returns the first loaded assembly that matches.
        /// Returns null when none is loaded.
        /// </summary>
        private static Assembly FindPluginAssembly()
        {
            // AL-agnostic probe: try every loaded AssemblyLoadContext first.
            try
            {
                // Contexts and their assemblies are scanned in enumeration order. If the plugin is
                // loaded in more than one context, whichever comes first wins.
                foreach (var alc in AssemblyLoadContext.All)
                {
                    foreach (var a in alc.Assemblies)
                    {
                        string n = a.GetName().Name;
                        if (n == "ObteVio2025" || n == "ObteVio2026" || n == "ObteVio") return a;
                    }
                }
            }
            catch { }

            // Fallback: scan the AppDomain's assemblies.
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a =>
                a.GetName().Name == "ObteVio2025" || a.GetName().Name == "ObteVio2026" || a.GetName().Name == "ObteVio");
        }

        /// <summary>
        /// Report plugin identity: assembly name and version, informational version,
        /// GitCommitId metadata, location, bridge package and the known ops.
        /// </summary>
        private static object PluginInfo()
        {
            Assembly plugin = FindPluginAssembly();
            if (plugin == null)
                return new { ok = false, error = "plugin assembly not loaded" };
            // Stays "unknown" when the plugin carries no GitCommitId metadata. If several entries
            // share that key, the last one read wins.
            string gitCommit = "unknown";
            try
            {
                foreach (AssemblyMetadataAttribute attr in plugin.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
                    if (attr.Key == "GitCommitId") gitCommit = attr.Value;
            }
            catch { }
            string location = null;
            // Location is read defensively and may remain null, for example for an assembly loaded
            // from bytes, where it is empty.
            try { location = plugin.Location; } catch { }
            string info = null;
            try
            {
                var infoAttr = plugin.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
                if (infoAttr != null && infoAttr.Length > 0)
                    info = ((AssemblyInformationalVersionAttribute)infoAttr[0]).InformationalVersion;
            }
            catch { }
            return new
            {
                ok = true,
                assemblyName = plugin.GetName().Name,
                assemblyVersion = plugin.GetName().Version?.ToString(),
                informationalVersion = info,
                gitCommit = gitCommit,
                assemblyLocation = location,
                bridgePackage = Version,
                knownOps = OpSignatures.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray(),
            };
        }

        /// <summary>
        /// Enumerate every [CommandMethod] across the plugin's loaded assemblies; returns
        /// {binding, effectiveCommand, defaultAssembly} records. Optional substring filter.
        /// </summary>
        private static object ListAcadCommands(string filter)
        {
            try
            {
                // Without an active document no scan happens, and only an error object is
                // returned.
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
                    return new { error = "no active document" };

                var rows = new List<object>();
                // Unlike FindPluginAssembly, this scans only AssemblyLoadContext.All, with no
                // AppDomain fallback. It lists every matching assembly in every context, not just
                // the first.
                foreach (var alc in AssemblyLoadContext.All)
                {
                    foreach (var asm in alc.Assemblies)
                    {
                        string name = asm.GetName().Name;
                        if (name != "ObteVio2025" && name != "ObteVio2026" && name != "ObteVio")
                            continue;
                        Type[] types;
                        try { types = asm.GetTypes(); }
                        catch (ReflectionTypeLoadException rte) { types = rte.Types.Where(t => t != null).ToArray(); }
                        foreach (var t in types)
                        {
                            if (t == null) continue;
                            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance))
                            {
                                // Attributes are matched by the full name in their metadata,
                                // without instantiating them. Matching therefore does not depend
                                // on which load context supplied the attribute type.
                                var attrs = m.GetCustomAttributesData()
                                             .Where(a => a.AttributeType.FullName == "Autodesk.AutoCAD.Runtime.CommandMethodAttribute")
                                             .ToArray();
                                foreach (var a in attrs)
                                {
                                    string group = null;
                                    // The first constructor argument is taken when it is a string.
                                    // A string second argument replaces it, while a non-string
                                    // second argument, such as an enum flag, leaves the first in
                                    // place. For ("GRP", "CMD") the row shows "CMD".
                                    if (a.ConstructorArguments.Count >= 1) group = a.ConstructorArguments[0].Value as string;
                                    if (a.ConstructorArguments.Count >= 2 && group != null)
                                    {
                                        string lg = a.ConstructorArguments[1].Value as string;
                                        if (lg != null) group = lg;
                                    }
                                    // An empty filter keeps every row. Otherwise the resolved name
                                    // must contain the filter case-insensitively, and a null name
                                    // never matches. Each attribute adds its own row, so one
                                    // method can appear more than once.
                                    if (string.IsNullOrEmpty(filter) || (group != null && group.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
                                        rows.Add(new { binding = t.FullName + "." + m.Name, effectiveCommand = group, defaultAssembly = name });
                                }
                            }
                        }
                    }
                }
                return new { commands = rows, total = rows.Count };
            }
            catch (System.Exception e) { return new { error = e.GetType().Name + ": " + e.Message }; }
        }

        /// <summary>
        /// Enumerate loaded AssemblyLoadContexts + the assemblies within each,
        /// optionally filtered by a name substring.
        /// </summary>
        private static object ListAssemblies(string filter)
        {
            List<object> alcList = new List<object>();
            try
            {
                foreach (var alc in AssemblyLoadContext.All)
                {
                    // Names are filtered case-insensitively by substring and sorted by the default
                    // string comparer.
                    var names = alc.Assemblies
                                   .Select(a => a.GetName().Name)
                                   .Where(n => string.IsNullOrEmpty(filter) || n.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                                   .OrderBy(n => n)
                                   .ToArray();
                    // Contexts left with no names after filtering are omitted entirely.
                    if (names.Length == 0) continue;
                    alcList.Add(new { alcName = alc.Name ?? "(unnamed)", assemblies = names });
                }
                return new { alcs = alcList };
            }
            catch (System.Exception e)
            {
                // On failure the contexts gathered so far are still returned alongside the error.
                return new { error = e.Message, alcs = alcList };
            }
        }

        private static Control TryGetLeafPaletteControl()
        {
            try
            {
                Assembly plugin = FindPluginAssembly();
                if (plugin == null) return null;
                Type paletteType = plugin.GetType("ObteVio.Palette.LeafPaletteSet");
                if (paletteType == null) return null;
                // Yields null when PanelControl is absent or its value is not a Control. Every
                // control lookup in this file begins from this root.
                return paletteType.GetProperty("PanelControl", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as Control;
            }
            catch { return null; }
        }

        private static bool TryGetLeafPaletteVisible()
        {
            try
            {
                Assembly plugin = FindPluginAssembly();
                if (plugin == null) return false;
                PropertyInfo visibleProp = plugin.GetType("ObteVio.Palette.LeafPaletteSet")?.GetProperty("IsVisible", BindingFlags.Public | BindingFlags.Static);
                // The (bool) cast throws for a non-bool value, and that is caught as false.
                return visibleProp != null && (bool)visibleProp.GetValue(null);
            }
            catch { return false; }
        }

        private static bool TryGetDemoModeFlag()
        {
            try
            {
                Assembly plugin = FindPluginAssembly();
                if (plugin == null) return false;
                // The Instance lookup is chained with null-conditionals, so a missing type or
                // property returns false without throwing.
                object inst = plugin.GetType("ObteVio.Palette.PaletteController")?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (inst == null) return false;
                object state = inst.GetType().GetProperty("State")?.GetValue(inst);
                if (state == null) return false;
                PropertyInfo demoProp = state.GetType().GetProperty("DemoMode");
                // DemoMode is read from the controller's State object, not from the controller
                // itself.
                return demoProp != null && (bool)demoProp.GetValue(state);
            }
            catch { return false; }
        }

        // Depth-limited lookup: Name, then field name, then normalized Text at each level.
        private static Control FindDescendantByName(Control root, string name, int depth, int maxDepth)
        {
            // A depth past maxDepth stops the descent, so maxDepth 0 inspects only the root.
            if (root == null || string.IsNullOrEmpty(name) || depth > maxDepth) return null;
            // Each node is tested by Name, FindControlByField and caption before its children. A
            // shallow caption match therefore beats a deeper Name match, unlike the whole-tree
            // overload.
            if (!string.IsNullOrEmpty(root.Name) && string.Equals(root.Name, name, StringComparison.OrdinalIgnoreCase))
                return root;
            Control byField = FindControlByField(root, name);
            if (byField != null) return byField;
            string needle = NormalizeButtonText(name);
            if (!string.IsNullOrEmpty(root.Text) && string.Equals(NormalizeButtonText(root.Text), needle, StringComparison.OrdinalIgnoreCase))
                return root;
            foreach (Control child in root.Controls)
            {
                Control found = FindDescendantByName(child, name, depth + 1, maxDepth);
                if (found != null) return found;
            }
            return null;
        }

        // Whole-tree lookup: by Name first, then by field name, then by normalized Text.
        private static Control FindDescendantByName(Control root, string name)
        {
            // Three complete passes run in order. A Name match anywhere in the tree wins over any
            // field or caption match, even one nearer the root.
            if (root == null || string.IsNullOrEmpty(name)) return null;
            Control byName = FindByNameRecursive(root, name);
            if (byName != null) return byName;
            Control byField = FindControlByFieldRecursive(root, name);
            if (byField != null) return byField;
            string needle = NormalizeButtonText(name);
            // The needle is normalized once here. FindByTextRecursive normalizes each control's
            // Text before the case-insensitive comparison.
            return FindByTextRecursive(root, needle);
        }

        /// <summary>
        /// Pre-order, depth-first search: FindControlByField is applied to each node before its
        /// children, and the first non-null result is returned.
        /// </summary>
        private static Control FindControlByFieldRecursive(Control root, string fieldName)
        {
            if (root == null) return null;
            Control found = FindControlByField(root, fieldName);
            if (found != null) return found;
            foreach (Control child in root.Controls)
            {
                Control hit = FindControlByFieldRecursive(child, fieldName);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// The comparison is case-insensitive, and controls with an empty Name are skipped. The
        /// first match in pre-order wins.
        /// </summary>
        private static Control FindByNameRecursive(Control root, string name)
        {
            if (root == null) return null;
            if (!string.IsNullOrEmpty(root.Name) && string.Equals(root.Name, name, StringComparison.OrdinalIgnoreCase))
                return root;
            foreach (Control child in root.Controls)
            {
                Control hit = FindByNameRecursive(child, name);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Expects an already normalized needle. Controls with empty Text never match.
        /// </summary>
        private static Control FindByTextRecursive(Control root, string needle)
        {
            if (root == null) return null;
            if (!string.IsNullOrEmpty(root.Text) && string.Equals(NormalizeButtonText(root.Text), needle, StringComparison.OrdinalIgnoreCase))
                return root;
            foreach (Control child in root.Controls)
            {
                Control hit = FindByTextRecursive(child, needle);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Removes the five decoration characters anywhere in the string, then trims the ends. For
        /// example, "Next →" becomes "Next" and "← Back" becomes "Back". Null or empty input gives
        /// an empty string.
        /// </summary>
        private static string NormalizeButtonText(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // Drop arrow, ellipsis, check-mark and warning glyphs used as caption decoration.
                if (ch == '\u2190' || ch == '\u2192' || ch == '\u2026' || ch == '\u2713' || ch == '\u26A0')
                    continue;
                sb.Append(ch);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// The short overloads default to no labels and no owner form.
        /// </summary>
        private static void CollectControls(Control root, List<object> sink, int depth, int maxDepth)
        {
            CollectControls(root, sink, depth, maxDepth, false, null);
        }

        private static void CollectControls(Control root, List<object> sink, int depth, int maxDepth, bool includeLabels)
        {
            CollectControls(root, sink, depth, maxDepth, includeLabels, null);
        }

        /// <summary>
        /// Flattens the control tree into sink as anonymous records, in pre-order, up to maxDepth.
        /// </summary>
        private static void CollectControls(Control root, List<object> sink, int depth, int maxDepth, bool includeLabels, string ownerForm)
        {
            if (root == null || depth > maxDepth) return;
            // The owner is the type name of the nearest addressable control, counting the node
            // itself. Otherwise the inherited owner name is kept, which may be null.
            string owner = IsAddressableOwner(root) ? root.GetType().Name : ownerForm;
            // By default only named controls and Buttons are recorded. With includeLabels, the
            // listed input and label types and any control with text are recorded too.
            bool include = !string.IsNullOrEmpty(root.Name) || root is Button;
            if (includeLabels && !include)
                include = root is Label || root is LinkLabel || root is ComboBox || root is TextBox || root is CheckBox || !string.IsNullOrEmpty(root.Text);
            if (include)
                sink.Add(new { name = root.Name, type = root.GetType().Name, text = root.Text, visible = root.Visible, enabled = root.Enabled, owner = owner, depth = depth });
            // Children are visited even when their parent was not recorded, so unnamed containers
            // do not hide named descendants.
            foreach (Control child in root.Controls)
                CollectControls(child, sink, depth + 1, maxDepth, includeLabels, owner);
        }

        // A Form, or a UserControl from the plugin's own namespace.
        private static bool IsAddressableOwner(Control control)
        {
            // Any Form counts whatever its namespace. A UserControl counts only by namespace, and
            // other controls never count.
            if (control == null) return false;
            if (control is Form) return true;
            if (!(control is UserControl)) return false;
            // The namespace must begin with "ObteVio.", so a type directly in the bare "ObteVio"
            // namespace does not count.
            return (control.GetType().Namespace ?? "").StartsWith("ObteVio.", StringComparison.Ordinal);
        }
    }
}
