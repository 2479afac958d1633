/*
 * Provides handlers for the test host that return anonymous result objects: zooming the view to an
 * entity, blinking a layer, checking drawing contents step by step, reading and driving the
 * plugin's palette, and typing into native dialogs. Plugin types are never referenced directly;
 * they are reached by reflection on the assembly from FindPluginAssembly, mostly through the
 * static PaletteController.Instance. Palette operations read the current flow and step through the
 * TryGetCurrent helpers before and after acting, so each result shows what actually changed. Some
 * handlers report failure as success false with an error text, while palette handlers that cannot
 * find the controller throw InvalidOperationException. Native dialog edits go from
 * FindNativeWindows to a UI Automation ValuePattern on the first matching window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Automation;
using System.Windows.Forms;
using ObteVio.Telemetry;
using ObteVio.Utilities;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Process = System.Diagnostics.Process;
using Autodesk.AutoCAD.Colors;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        /// <summary>
        /// Centers the active document's view on the entity's geometric extents, with padding added
        /// on every side. Any exception, such as a handle that is not valid hexadecimal, is
        /// returned as success false with its message.
        /// </summary>
        private static object ZoomToEntity(string handleString, double margin)
        {
            if (string.IsNullOrEmpty(handleString))
                return new { success = false, error = "handle is empty" };
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return new { success = false, error = "no active document" };
            var db = doc.Database;
            try
            {
                // The handle arrives as a hexadecimal string, so "1A3" becomes the handle value
                // 419 before it is resolved to an ObjectId in this database.
                var h = new Handle(Convert.ToInt64(handleString, 16));
                var id = db.GetObjectId(false, h, 0);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) { tr.Commit(); return new { success = false, error = "entity not found" }; }
                    var ext = ent.GeometricExtents;
                    // Only the extents are read, so the transaction is committed before the view
                    // changes; the view work needs no open objects.
                    tr.Commit();
                    double w = ext.MaxPoint.X - ext.MinPoint.X;
                    double hh = ext.MaxPoint.Y - ext.MinPoint.Y;
                    // Padding scales with the larger side: a 100 by 40 entity with margin 0.1 gets
                    // pad 10, so the view becomes 120 wide and 60 high.
                    double pad = Math.Max(w, hh) * margin;
                    // A zero-size entity, a zero margin or a negative margin all give pad below
                    // 1e-6, and a fixed 10 drawing units is used so the view never collapses to
                    // zero height or width.
                    if (pad < 1e-6) pad = 10.0;
                    var view = doc.Editor.GetCurrentView();
                    view.CenterPoint = new Point2d((ext.MinPoint.X + ext.MaxPoint.X) / 2.0, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2.0);
                    view.Height = hh + pad * 2.0;
                    view.Width = w + pad * 2.0;
                    doc.Editor.SetCurrentView(view);
                    // The view record returned by GetCurrentView is disposed here once
                    // SetCurrentView has taken its values.
                    view.Dispose();
                    return new { success = true, handle = handleString };
                }
            }
            catch (System.Exception ex) { return new { success = false, error = ex.Message }; }
        }

        /// <summary>
        /// Collects every model-space entity whose layer name matches case-insensitively, then
        /// toggles their highlight from a WinForms timer so the call returns before the blinking
        /// ends.
        /// </summary>
        private static object FlashLayer(string layerName, int blinkCount)
        {
            if (string.IsNullOrEmpty(layerName))
                return new { success = false, error = "layer name is empty" };
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return new { success = false, error = "no active document" };
            var db = doc.Database;
            var ids = new List<ObjectId>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (lt == null || !lt.Has(layerName)) { tr.Commit(); return new { success = false, error = "layer not found" }; }
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                // Only model space is scanned, so entities on the layer inside paper-space layouts
                // or block definitions are not flashed.
                foreach (var id in ms)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    var layer = tr.GetObject(ent.LayerId, OpenMode.ForRead) as LayerTableRecord;
                    if (string.Equals(layer?.Name, layerName, StringComparison.OrdinalIgnoreCase))
                        ids.Add(id);
                }
                tr.Commit();
            }
            // The layer existing is not enough: a layer with no model-space entities is reported
            // as a failure with the layer name attached.
            if (ids.Count == 0) return new { success = false, error = "no entities on layer", layer = layerName };
            // The timer state is held by the closure: highlighted says which toggle runs next, and
            // cyclesRemaining counts whole on-off blinks still to show.
            bool highlighted = false;
            int cyclesRemaining = blinkCount;
            // A WinForms timer raises Tick on the UI thread, which lets each tick open a
            // transaction and redraw the editor screen.
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (s, ev) =>
            {
                try
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (var id in ids)
                        {
                            // Entities may be erased between ticks, so stale ids are skipped
                            // rather than opened.
                            if (id.IsNull || id.IsErased) continue;
                            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (ent == null) continue;
                            if (highlighted) ent.Unhighlight(); else ent.Highlight();
                        }
                        tr.Commit();
                    }
                    // A blink is counted only on the unhighlight tick, so blinkCount 3 runs six
                    // ticks (about 1.8 s) and ends with the entities unhighlighted. A blinkCount
                    // of 0 or less still shows one blink, because the first decrement already
                    // reaches zero or below.
                    if (highlighted && --cyclesRemaining <= 0) { timer.Stop(); timer.Dispose(); }
                    highlighted = !highlighted;
                    doc.Editor.UpdateScreen();
                }
                catch { timer.Stop(); timer.Dispose(); }
            };
            // The result is returned as soon as the timer starts, so success only means the
            // blinking was scheduled.
            timer.Start();
            return new { success = true, layer = layerName, entityCount = ids.Count, blinks = blinkCount };
        }

        /// <summary>
        /// Checks are cumulative: step N runs every check from 1 to N, so step 3 counts panel
        /// groups, strings and inverters. Step 0 or less runs no check and returns empty stats with
        /// success true.
        /// </summary>
        private static object ValidateStep(int step)
        {
            // Reflective calls into DrawingValidationHelper — this bundle doesn't reference
            // the plugin directly (no plugin DLL on the build-time ref path), so look up
            // the helper type at runtime after the plugin assembly loads.
            var pluginAsm = FindPluginAssembly();
            if (pluginAsm == null) return new { error = "Plugin assembly not loaded" };

            var helperType = pluginAsm.GetType("ObteVio.Demo.DrawingValidationHelper");
            if (helperType == null) return new { error = "DrawingValidationHelper type not found" };

            var stats = new JObject();
            var problems = new JArray();
            bool success = true;

            if (step >= 1)
            {
                // Each helper method is called as static with no arguments and its result is
                // unboxed to int; a missing method or a non-int result throws out of this method,
                // since nothing here catches.
                int pgCount = (int)helperType.GetMethod("CountPanelGroups").Invoke(null, null);
                stats["panelGroups"] = pgCount;
                if (pgCount == 0) { problems.Add("No panel groups found"); success = false; }
            }
            if (step >= 2)
            {
                int sCount = (int)helperType.GetMethod("CountStrings").Invoke(null, null);
                stats["strings"] = sCount;
                if (sCount == 0) { problems.Add("No strings created"); success = false; }
            }
            if (step >= 3)
            {
                int invCount = (int)helperType.GetMethod("CountInverters").Invoke(null, null);
                stats["inverters"] = invCount;
                if (invCount == 0) { problems.Add("No inverters placed"); success = false; }
            }
            if (step >= 4)
            {
                int hrCount = (int)helperType.GetMethod("CountHomeruns").Invoke(null, null);
                stats["homeruns"] = hrCount;
                if (hrCount == 0) { problems.Add("No homerun cables created"); success = false; }
            }

            // Every failed check adds its own problem entry, so one call can report several
            // missing parts at once.
            return new { step, stats, problems, success };
        }

        private static object PaletteList() =>
            PaletteList(false);

        /// <summary>
        /// Returns an error with an empty controls array when the palette panel cannot be obtained,
        /// so callers can always read controls.
        /// </summary>
        private static object PaletteList(bool includeLabels)
        {
            var panel = TryGetLeafPaletteControl();
            if (panel is null)
                return new { error = "LeafPaletteSet.PanelControl unavailable", controls = new object[0] };

            var items = new List<object>();
            // CollectControls walks the panel and appends entries to items; includeLabels is
            // passed through unchanged.
            CollectControls(panel, items, 0, 8, includeLabels);

            return new
            {
                visible = TryGetLeafPaletteVisible(),
                controls = items,
            };
        }

        /// <summary>
        /// Each field is read by its own TryGet helper, so the values are separate reads rather
        /// than one atomic snapshot.
        /// </summary>
        private static object PaletteState()
        {
            return new
            {
                paletteVisible = TryGetLeafPaletteVisible(),
                panelControlAvailable = TryGetLeafPaletteControl() is not null,
                demoMode = TryGetDemoModeFlag(),
                flow = TryGetCurrentFlowType(),
                flowName = TryGetCurrentFlowName(),
                stepIndex = TryGetCurrentStepIndex(),
                stepName = TryGetCurrentStepName(),
                stepClass = TryGetCurrentStepClass(),
                canAdvance = TryGetCurrentCanAdvance(),
            };
        }

        /// <summary>
        /// Calls the controller's public AdvanceStep and compares the step index before and after;
        /// success is true whenever the call returns, so advanced is the field that shows real
        /// movement.
        /// </summary>
        private static object PaletteAdvance()
        {
            var asm = FindPluginAssembly()
                      ?? throw new InvalidOperationException("plugin not loaded");
            var paletteType = asm.GetType("ObteVio.Palette.PaletteController");
            var instance = paletteType?
                .GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)
                ?.GetValue(null);
            if (instance is null)
                throw new InvalidOperationException("PaletteController.Instance is null");

            int before = TryGetCurrentStepIndex();
            instance.GetType().GetMethod("AdvanceStep").Invoke(instance, null);
            int after = TryGetCurrentStepIndex();

            return new { success = true, before, after, advanced = after > before };
        }

        /// <summary>
        /// Writes the requested flow, step and demo settings to palette_state.json first, then
        /// patches the live controller if one exists, and finally reports whether the state read
        /// back matches the request.
        /// </summary>
        private static object PaletteSetStep(int index, bool? demoMode, int? flowType, string scenarioName)
        {
            // PaletteController.State is loaded once and written only on Save, so
            // write palette_state.json first and then patch the live instance.
            bool effectiveDemo = demoMode ?? (scenarioName != null);
            // Example: demoMode null with scenario "X" gives demo true and scenario "X"; demoMode
            // true with no scenario gives demo true and "StringTooLong"; both null give demo false
            // and a null scenario.
            string effectiveScenario = scenarioName ?? (demoMode == true ? "StringTooLong" : null);
            // Set inside the disk block from the FlowType finally stored, and used as the reported
            // flow when no live controller exists.
            int effectiveFlow;
            {
                try
                {
                    var stateDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "ObteVio");
                    var statePath = Path.Combine(stateDir, "palette_state.json");
                    // The ApplicationData folder is created if needed, so the first write on a new
                    // machine does not fail.
                    Directory.CreateDirectory(stateDir);

                    // Build on the existing disk state so a previously selected
                    // FlowType survives when no flow is requested.
                    JObject doc;
                    // An existing file is loaded and changed rather than replaced, so keys this
                    // method does not touch are kept.
                    if (File.Exists(statePath))
                        doc = JObject.Parse(File.ReadAllText(statePath));
                    else
                        doc = new JObject { ["SchemaVersion"] = 3 };

                    doc["SchemaVersion"] = 3;
                    doc["DemoMode"] = effectiveDemo;
                    doc["DemoScenarioName"] = effectiveScenario == null ? JValue.CreateNull() : new JValue(effectiveScenario);

                    // A requested flow overwrites the stored one; otherwise a stored flow is kept,
                    // and a missing or null one becomes 0.
                    if (flowType != null)
                        doc["FlowType"] = flowType.Value;
                    else if (doc["FlowType"] == null || doc["FlowType"].Type == JTokenType.Null)
                        doc["FlowType"] = 0;
                    effectiveFlow = doc.Value<int>("FlowType");

                    doc["CurrentStepIndex"] = index;
                    var stepStatuses = new JObject();
                    // Every step before the target is written as status 1 with string keys, as
                    // JSON requires: index 3 writes {"0":1,"1":1,"2":1}, and an index of 0 or less
                    // writes an empty object.
                    for (int i = 0; i < index; i++)
                        stepStatuses[i.ToString()] = 1; // StepStatus.Accepted
                    doc["StepStatuses"] = stepStatuses;

                    // The disk copy keeps the requested index as given; any clamping below affects
                    // only the live state.
                    File.WriteAllText(statePath, doc.ToString(Formatting.Indented));
                }
                catch (System.Exception ex)
                {
                    // A failed disk write ends the call with an exception before the live
                    // controller is touched.
                    throw new InvalidOperationException("palette_set_step disk write failed: " + ex.Message);
                }

                // cacheMode records whether the reported state was read live ("memory")
                // or is what was written to disk ("disk").
                bool diskWritten = true;
                // flowApplied ends up true when the live State object was patched, and is then
                // replaced by the read-back result if SetFlow is called.
                bool flowApplied = false;
                string cacheMode = "disk";
                int cacheStepIndex = index;
                int cacheFlowType = effectiveFlow;
                bool cacheDemoMode = effectiveDemo;
                string verificationError = null;
                // Stays -1 when no live controller exists, which tells the caller that the step
                // count was never read.
                int seen = -1;

                try
                {
                    var pluginAsm = FindPluginAssembly();
                    var controllerType = pluginAsm?.GetType("ObteVio.Palette.PaletteController");
                    var liveInstance = controllerType
                        ?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)
                        ?.GetValue(null);
                    // With no controller the method keeps cacheMode "disk" and reports the written
                    // values; every match check below then passes, so success is true with this
                    // note in the error.
                    if (liveInstance is null)
                    {
                        verificationError = "plugin assembly not loaded - palette_state.json was written and applies when PaletteController is first constructed";
                    }
                    else
                    {
                        var ctrlType = liveInstance.GetType();
                        var flowEnumType = pluginAsm.GetType("ObteVio.Palette.FlowType");
                        var stateObj = ctrlType.GetProperty("State")?.GetValue(liveInstance);
                        var stateType = stateObj?.GetType();

                        if (stateObj != null)
                        {
                            stateType.GetProperty("DemoMode")?.SetValue(stateObj, effectiveDemo);
                            stateType.GetProperty("DemoScenarioName")?.SetValue(stateObj, effectiveScenario);
                            flowApplied = true;
                        }

                        // SetFlow(FlowType) resets Steps and rebuilds the palette's
                        // controls, so the flow is read back afterwards.
                        if (flowType != null && TryGetCurrentFlowType() != flowType.Value)
                        {
                            if (flowEnumType == null)
                                throw new InvalidOperationException("FlowType enum not found - cannot switch flow");
                            // SetFlow is looked up by name and by its single FlowType parameter,
                            // whether it is public or not, so an overload with a different
                            // signature is not picked.
                            var setFlow = ctrlType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                                .FirstOrDefault(m => m.Name == "SetFlow" && m.GetParameters().Length == 1
                                                     && m.GetParameters()[0].ParameterType == flowEnumType);
                            if (setFlow == null)
                                throw new InvalidOperationException("PaletteController.SetFlow(FlowType) not found - refusing to report a flow change that would leave the old step list in place");
                            setFlow.Invoke(liveInstance, new[] { Enum.ToObject(flowEnumType, flowType.Value) });
                            // The flow is read back instead of trusting the call, since SetFlow
                            // may leave the flow unchanged.
                            flowApplied = TryGetCurrentFlowType() == flowType.Value;
                        }

                        // Clamp the requested index into this flow's step count; a
                        // clamped index is reported in the error.
                        seen = TryGetCurrentStepCount();
                        // Example: with 5 steps, index 7 becomes 4 and index -2 becomes 0, each
                        // adding a clamp note. When the step count is 0 or unknown, only the lower
                        // bound is applied.
                        int applied = index < 0 ? 0 : index;
                        if (seen > 0 && applied > seen - 1)
                            applied = seen - 1;
                        if (applied != index)
                            verificationError = "requested index " + index + " is outside this flow's " + seen + " steps; clamped to " + applied;

                        if (stateObj != null)
                        {
                            stateType.GetProperty("CurrentStepIndex")?.SetValue(stateObj, applied);
                            // Steps before the target read as accepted; the rest are left pending.
                            if (stateType.GetProperty("StepStatuses")?.GetValue(stateObj) is IDictionary statuses)
                            {
                                // The live status map is cleared and refilled with int keys and
                                // enum values, matching the step count after clamping rather than
                                // the disk copy.
                                statuses.Clear();
                                var statusEnumType = pluginAsm.GetType("ObteVio.Palette.StepStatus");
                                if (statusEnumType != null)
                                {
                                    var acceptedVal = Enum.ToObject(statusEnumType, 1); // StepStatus.Accepted
                                    for (int i = 0; i < applied; i++)
                                        statuses[i] = acceptedVal;
                                }
                            }
                            // Save is called so that the live State and the file agree on the
                            // clamped index.
                            stateType.GetMethod("Save")?.Invoke(stateObj, null);
                        }

                        // The jump is called only if TestJumpToStep exists; its absence is not
                        // reported, but the index read back below shows whether the step changed.
                        ctrlType.GetMethod("TestJumpToStep")?.Invoke(liveInstance, new object[] { applied, true });
                        cacheMode = "memory";
                        // From here the reported values are read from the live controller instead
                        // of copied from the request.
                        cacheStepIndex = TryGetCurrentStepIndex();
                        cacheFlowType = TryGetCurrentFlowType();
                        cacheDemoMode = TryGetDemoModeFlag();

                        // The live demo flag is read back after the jump; a mismatch
                        // with the request is reported.
                        if (cacheDemoMode != effectiveDemo)
                        {
                            // The two endings separate a demo flag that was written but later
                            // reset from one that was never written because State was missing.
                            verificationError = (verificationError == null ? "" : verificationError + "; ")
                                + "demo mode is " + cacheDemoMode + " after requesting " + effectiveDemo
                                + (flowApplied ? " (this flow does not support demo mode, so the demo was stopped)"
                                               : " (the request was never applied: PaletteController.State was unavailable)");
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // The palette_state.json write still succeeded and applies on the
                    // next controller construction.
                    return new { success = false, step = TryGetCurrentStepIndex(), flow = TryGetCurrentFlowType(), flowName = TryGetCurrentFlowName(), demoMode = TryGetDemoModeFlag(), requestedStep = index, requestedFlow = flowType, requestedDemoMode = effectiveDemo, flowApplied = flowApplied, cacheMode = "failed", seenStepCount = seen, diskWritten = true, error = "in-memory patch failed: " + ex.Message + " (palette_state.json was written and applies on next construction)" };
                }

                // Success means the reported state matches the requested flow, step
                // and demo mode.
                bool demoMatches = cacheMode == "disk" || cacheDemoMode == effectiveDemo;
                // In disk mode nothing live can disagree, so the demo check passes automatically.
                bool flowMatches = diskWritten && (flowType == null || cacheFlowType == flowType.Value);
                // The comparison is against the requested index, so a clamped request reports
                // success false even though the jump worked.
                bool indexMatches = diskWritten && cacheStepIndex == index;
                // flowMatches can only be false when flowType has a value, so flowType.Value below
                // cannot throw.
                if (!flowMatches)
                    verificationError = (verificationError == null ? "" : verificationError + "; ")
                        + "flow is still " + cacheFlowType + " after requesting " + flowType.Value;
                // indexApplied needs both flow and index to match, because a step index has
                // meaning only within its flow.
                return new { success = flowMatches && indexMatches && demoMatches, step = cacheStepIndex, flow = cacheFlowType, flowName = TryGetCurrentFlowName(), demoMode = cacheDemoMode, requestedStep = index, requestedFlow = flowType, requestedDemoMode = effectiveDemo, flowApplied = flowApplied, indexApplied = flowMatches && indexMatches, cacheMode = cacheMode, seenStepCount = seen, diskWritten = diskWritten, error = verificationError };
            }
        }

        /// <summary>
        /// Switches the palette to a defined flow by calling SetFlow, optionally presetting the
        /// wipe confirmation hook for the call, and returns before and after snapshots of the flow
        /// and step.
        /// </summary>
        private static object PaletteSetFlow(int flowType, string confirmWipe)
        {
            // Calls PaletteController.SetFlow(FlowType) directly and returns the
            // resulting flow/step coordinates. For SolarEdge SetFlow raises its wipe
            // dialog unless ConfirmSolarEdgeWipe is preset, which the optional
            // confirm_wipe argument does.
            confirmWipe = string.IsNullOrWhiteSpace(confirmWipe)
                ? null
                : confirmWipe.Trim().ToLowerInvariant();
            // The argument is trimmed and lower-cased first, so " YES " counts as yes; blank
            // counts as not given, and any other value is rejected before anything changes.
            if (confirmWipe is not null && confirmWipe != "yes" && confirmWipe != "no")
                throw new InvalidOperationException("palette_set_flow: confirm_wipe must be yes or no");

            var asm = FindPluginAssembly()
                      ?? throw new InvalidOperationException("plugin not loaded");
            var paletteType = asm.GetType("ObteVio.Palette.PaletteController");
            var instance = paletteType?
                .GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)
                ?.GetValue(null);
            if (instance is null)
                throw new InvalidOperationException("PaletteController.Instance is null");

            var flowEnumType = asm.GetType("ObteVio.Palette.FlowType")
                               ?? throw new InvalidOperationException("FlowType enum not found");
            // Undefined values are rejected with the list of valid names, so Enum.ToObject below
            // never creates an unnamed enum value.
            if (!Enum.IsDefined(flowEnumType, flowType))
                throw new InvalidOperationException(
                    "palette_set_flow: flow_type " + flowType + " is not a defined FlowType ("
                    + string.Join(", ", Enum.GetNames(flowEnumType)) + ")");
            var flowEnum = Enum.ToObject(flowEnumType, flowType);

            var setFlow = instance.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == "SetFlow"
                                     && m.GetParameters().Length == 1
                                     && m.GetParameters()[0].ParameterType == flowEnumType)
                ?? throw new InvalidOperationException("SetFlow(FlowType) not found");

            // The hook is read as a static field, public or not; without confirm_wipe its absence
            // is allowed and only reported as confirmHookAvailable.
            var confirmField = paletteType.GetField("ConfirmSolarEdgeWipe",
                BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            if (confirmWipe is not null && confirmField is null)
                throw new InvalidOperationException("palette_set_flow: this plugin build has no ConfirmSolarEdgeWipe hook; drop confirm_wipe");

            var before = new
            {
                flowType = TryGetCurrentFlowType(),
                flow = TryGetCurrentFlowName(),
                step = TryGetCurrentStepIndex(),
                stepName = TryGetCurrentStepName(),
                stepClass = TryGetCurrentStepClass(),
                count = TryGetCurrentStepCount()
            };

            // The existing hook is saved only when it will be replaced, so the finally block
            // restores exactly what was there.
            object previousHook = confirmWipe is null ? null : confirmField.GetValue(null);
            try
            {
                if (confirmWipe is not null)
                {
                    // The field type is used as a generic delegate whose first type argument is
                    // the summary passed in, and the hook is built for that type at runtime.
                    var summaryType = confirmField.FieldType.GetGenericArguments()[0];
                    var p = Expression.Parameter(summaryType, "summary");
                    var body = Expression.Constant(confirmWipe == "yes");
                    // The compiled lambda ignores its summary and returns the constant answer, so
                    // yes always confirms the wipe and no always declines it.
                    var makeHook = Expression.Lambda(confirmField.FieldType, body, p).Compile();
                    confirmField.SetValue(null, makeHook);
                }
                setFlow.Invoke(instance, new[] { flowEnum });
            }
            finally
            {
                // The previous hook is restored even when SetFlow throws, so the preset answer
                // never affects later flow switches.
                if (confirmWipe is not null)
                    confirmField.SetValue(null, previousHook);
            }

            var after = new
            {
                flowType = TryGetCurrentFlowType(),
                flow = TryGetCurrentFlowName(),
                step = TryGetCurrentStepIndex(),
                stepName = TryGetCurrentStepName(),
                stepClass = TryGetCurrentStepClass(),
                count = TryGetCurrentStepCount()
            };

            // Success depends only on the flow read back; flowChanged is false when the requested
            // flow was already active.
            return new
            {
                success = after.flowType == flowType,
                flowType = after.flowType,
                flow = after.flow,
                requestedFlowType = flowType,
                confirmWipe,
                confirmHookAvailable = confirmField is not null,
                flowChanged = after.flowType != before.flowType,
                before,
                after,
            };
        }

        /// <summary>
        /// Calls the controller's GoBack and reports the step index before and after; success is
        /// true whenever the call returns, even if the index did not move.
        /// </summary>
        private static object PaletteBack()
        {
            var asm = FindPluginAssembly()
                      ?? throw new InvalidOperationException("plugin not loaded");
            var paletteType = asm.GetType("ObteVio.Palette.PaletteController");
            var instance = paletteType?
                .GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)
                ?.GetValue(null);
            if (instance is null)
                throw new InvalidOperationException("PaletteController.Instance is null");

            int before = TryGetCurrentStepIndex();
            instance.GetType().GetMethod("GoBack").Invoke(instance, null);
            int after = TryGetCurrentStepIndex();

            return new { success = true, before, after };
        }

        private static object PaletteRefresh()
        {
            // Re-activate the current palette step and notify a state change, so
            // the driver can re-request palette_state afterwards.
            var asm = FindPluginAssembly()
                      ?? throw new InvalidOperationException("plugin not loaded");
            var paletteType = asm.GetType("ObteVio.Palette.PaletteController");
            var instance = paletteType?
                .GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)
                ?.GetValue(null);
            if (instance is null)
                throw new InvalidOperationException("PaletteController.Instance is null");

            // Both values are read before any change, and the returned step and name are those
            // values.
            var ct = instance.GetType();
            int idx = TryGetCurrentStepIndex();
            var name = TryGetCurrentStepName();

            // Activate runs only when Steps is a list and the index lies inside it, so a step
            // index of -1 or one past the end skips activation.
            var steps = ct.GetProperty("Steps")?.GetValue(instance) as IList;
            bool activated = false;
            if (steps != null && idx >= 0 && idx < steps.Count)
            {
                var step = steps[idx];
                var activateMethod = step?.GetType().GetMethod("Activate");
                activateMethod?.Invoke(step, null);
                activated = activateMethod != null;
            }
            // The state-change notification is sent whether or not a step was activated.
            ct.GetMethod("NotifyStepStateChanged")?.Invoke(instance, null);

            // activated reports only that an Activate method was found and called on the step.
            return new { success = true, step = idx, stepName = name, stepClass = TryGetCurrentStepClass(), activated };
        }

        /// <summary>
        /// Sets text in an editable control of a native dialog through UI Automation and checks the
        /// result by reading the value back.
        /// </summary>
        private static object NativeDialogSetText(string title, string control, string text)
        {
            if (string.IsNullOrEmpty(title))
                throw new InvalidOperationException("native_dialog_set_text: 'title' is required");
            if (string.IsNullOrEmpty(control))
                throw new InvalidOperationException("native_dialog_set_text: 'control' is required");
            // A null text becomes empty, so passing null clears the control.
            text = text ?? string.Empty;

            // Only the first window found is searched, even when several have the same title.
            var windows = FindNativeWindows(title);
            if (windows.Count == 0)
                return new { success = false, found = false, error = "no window matches title: " + title };

            // Edit, ComboBox and Document controls are searched; other control types are never
            // matched, even if their names match.
            var editable = new OrCondition(
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ComboBox),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document));

            AutomationElement match = null;
            AutomationElement caseInsensitiveMatch = null;
            AutomationElement nameMatch = null;
            // Match order: an exact AutomationId ends the search at once; otherwise the first
            // exact Name match wins over the first case-insensitive Name match.
            foreach (AutomationElement c in windows[0].FindAll(TreeScope.Descendants, editable))
            {
                if (string.Equals(c.Current.AutomationId, control, StringComparison.Ordinal))
                {
                    match = c;
                    break;
                }
                if (caseInsensitiveMatch == null
                    && string.Equals(c.Current.Name, control, StringComparison.OrdinalIgnoreCase))
                    caseInsensitiveMatch = c;
                if (nameMatch == null
                    && string.Equals(c.Current.Name, control, StringComparison.Ordinal))
                    nameMatch = c;
            }
            match = match ?? nameMatch ?? caseInsensitiveMatch;
            if (match == null)
                return new { success = false, found = true, control, error = "no editable control matches: " + control };

            // SetValue raises ElementNotEnabledException when the control is
            // read-only; that must report success false, not leak as an
            // exception that discards the reason.
            try
            {
                // Controls without a ValuePattern are not typed into by other means; they return
                // success false with the reason.
                if (match.TryGetCurrentPattern(ValuePattern.Pattern, out object pattern))
                {
                    var vp = (ValuePattern)pattern;
                    // Read-only controls are turned away before SetValue, so this common case gets
                    // its own error text.
                    if (vp.Current.IsReadOnly)
                        return new { success = false, found = true, control = match.Current.Name, error = "control is read-only" };
                    vp.SetValue(text);
                    // SetValue is requested, not guaranteed at the instant it
                    // returns, so poll on a short retry and report success from
                    // the settled Value.
                    string actual = null;
                    // Polls at most 10 times, 50 ms apart, so a value that has not settled after
                    // about 500 ms is reported with its latest actual text.
                    for (int attempt = 0; attempt < 10; attempt++)
                    {
                        System.Threading.Thread.Sleep(50);
                        actual = vp.Current.Value;
                        if (actual == text) break;
                    }
                    // success reflects the value read back, while textChanged only records that
                    // SetValue was called.
                    bool applied = actual == text;
                    return new { success = applied, found = true,
                                 control = match.Current.Name, automationId = match.Current.AutomationId,
                                 method = "UIA.ValuePattern", actual, textChanged = true };
                }
                return new { success = false, found = true, control = match.Current.Name,
                             automationId = match.Current.AutomationId,
                             error = "control has no ValuePattern; this op sets text only through UIA ValuePattern" };
            }
            catch (System.Exception ex)
            {
                // Any Automation failure, including a control disabled between lookup and
                // SetValue, is returned as success false with its message.
                return new { success = false, found = true, error = "ValuePattern failed: " + ex.Message };
            }
        }

        /// <summary>
        /// Finds windows titled exactly as given: top-level windows, and windows
        /// directly under top-level windows owned by this process or titled as
        /// AutoCAD's own. Falls back to FindOwnTopLevelWindowsByTitle when none match.
        /// </summary>
        private static List<AutomationElement> FindNativeWindows(string title)
        {
            var desktop = AutomationElement.RootElement;
            var windows = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window);
            var found = new List<AutomationElement>();
            int hostPid;
            // The process handle is disposed right after its id is read; only the id is needed
            // below.
            using (var self = Process.GetCurrentProcess()) hostPid = self.Id;

            foreach (AutomationElement w in desktop.FindAll(TreeScope.Children, windows))
            {
                try
                {
                    // An exact match among top-level windows is added as it is, and its children
                    // are not searched.
                    if (string.Equals(w.Current.Name, title, StringComparison.Ordinal))
                    {
                        found.Add(w);
                        continue;
                    }

                    // A dialog worth surfacing is owned by this process or
                    // titled as one of AutoCAD's own - search inside those only,
                    // so other applications' windows are never walked.
                    bool acadOwned = w.Current.ProcessId == hostPid
                        || (w.Current.Name != null && w.Current.Name.IndexOf("AutoCAD", StringComparison.OrdinalIgnoreCase) >= 0);
                    // Windows are searched only when they belong to this process or contain
                    // "AutoCAD" in their title, checked case-insensitively.
                    if (!acadOwned) continue;

                    // Only direct child windows are checked, so deeper nested dialogs are not
                    // found by this pass.
                    foreach (AutomationElement child in w.FindAll(TreeScope.Children, windows))
                    {
                        if (string.Equals(child.Current.Name, title, StringComparison.Ordinal))
                            found.Add(child);
                    }
                }
                catch (ElementNotAvailableException) { /* window closed mid-walk */ }
            }
            // The fallback runs only when both passes find nothing, so its results are never mixed
            // with the matches above.
            return found.Count > 0 ? found : FindOwnTopLevelWindowsByTitle(title);
        }
    }
}
