/*
 * Provides static handlers for a test driver. They zoom the active AutoCAD view to an entity,
 * blink the entities on a layer, run count checks through a plugin helper type, read and steer the
 * palette controller, and work native dialog windows through UI Automation. Most handlers report
 * problems as anonymous result objects, while the palette commands throw InvalidOperationException
 * when the plugin or controller is missing. Palette commands find the plugin with
 * FindPluginAssembly, get PaletteController.Instance by reflection, and read live state before and
 * after acting through the TryGet helpers, so results describe what actually happened.
 * PaletteSetStep writes palette_state.json first and only then patches the live controller. The
 * two dialog handlers share FindNativeWindows and act only on its first match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;
using System.Windows.Automation;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        /// <summary>
        /// Centers the active document's view on an entity found by its hexadecimal handle and
        /// sizes the view to the entity's geometric extents plus padding on every side; every
        /// failure comes back as an ok=false object rather than an exception.
        /// </summary>
        static object ZoomToEntity(string handleString, double margin)
        {
            if (string.IsNullOrEmpty(handleString))
                return new { ok = false, error = "handle is empty" };

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return new { ok = false, error = "no active document" };
            var db = doc.Database;

            try
            {
                // The handle text is parsed as base 16, so "2A3" becomes 675; text that is not
                // hexadecimal throws FormatException, which the catch below turns into an error
                // result.
                long hval = Convert.ToInt64(handleString, 16);
                var handle = new Handle(hval);
                var id = db.GetObjectId(false, handle, 0);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The cast with as yields null when the handle names an object that is not an
                    // entity, which gives the "entity not found" result.
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null)
                    {
                        tr.Commit();
                        return new { ok = false, error = "entity not found" };
                    }
                    // The extents are read before the commit; only the numbers copied from them
                    // are used afterwards, so the entity is not touched once the transaction ends.
                    var ext = ent.GeometricExtents;
                    tr.Commit();

                    double width = ext.MaxPoint.X - ext.MinPoint.X;
                    double height = ext.MaxPoint.Y - ext.MinPoint.Y;
                    // Padding is the larger side times margin and is added on both sides. Example:
                    // width 100, height 40 and margin 0.1 give padding 10, so the view becomes 120
                    // wide and 60 high.
                    double padding = Math.Max(width, height) * margin;
                    // A point-like entity, or a margin of zero or less, yields padding below 1e-6;
                    // a fixed 10 drawing units then keeps the view from collapsing to zero size.
                    if (padding < 1e-6) padding = 10;

                    var view = doc.Editor.GetCurrentView();
                    view.CenterPoint = new Point2d(
                        (ext.MinPoint.X + ext.MaxPoint.X) / 2,
                        (ext.MinPoint.Y + ext.MaxPoint.Y) / 2
                    );
                    view.Height = height + padding * 2;
                    view.Width = width + padding * 2;
                    doc.Editor.SetCurrentView(view);
                    // The view record is not used after SetCurrentView, so it is disposed here.
                    view.Dispose();

                    return new { ok = true, handle = handleString };
                }
            }
            catch (System.Exception ex)
            {
                return new { ok = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Collects the model-space entities on a layer, then starts a WinForms timer that toggles
        /// their highlight every 300 ms and returns at once, before any blinking has happened;
        /// count is the number of entities that will blink.
        /// </summary>
        static object FlashLayer(string layerName, int blinkCount)
        {
            if (string.IsNullOrEmpty(layerName))
                return new { ok = false, error = "layer name is empty" };

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return new { ok = false, error = "no active document" };
            var db = doc.Database;

            var ids = new List<ObjectId>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                // A missing layer table or an unknown layer name ends the call before any entity
                // is scanned.
                if (lt == null || !lt.Has(layerName))
                {
                    tr.Commit();
                    return new { ok = false, error = "layer not found" };
                }

                // Only model space is scanned; entities in paper-space layouts or inside block
                // definitions are not collected.
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                foreach (ObjectId eid in ms)
                {
                    var ent = tr.GetObject(eid, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    var layer = tr.GetObject(ent.LayerId, OpenMode.ForRead) as LayerTableRecord;
                    // An entity's layer is matched by the name on its layer record, compared
                    // without regard to case.
                    if (layer != null && string.Equals(layer.Name, layerName, StringComparison.OrdinalIgnoreCase))
                        ids.Add(eid);
                }
                tr.Commit();
            }

            // A layer that exists but has no model-space entities returns an error and starts no
            // timer.
            if (ids.Count == 0)
                return new { ok = false, error = "no entities on layer", layer = layerName };

            // highlighted and cyclesRemaining are captured by the tick handler and are its only
            // state between ticks.
            bool highlighted = false;
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            int cyclesRemaining = blinkCount;
            // Each tick flips every collected entity: odd ticks highlight, even ticks unhighlight,
            // and each unhighlight tick uses up one cycle. With blinkCount 2, tick 1 is on, tick 2
            // is off (1 left), tick 3 is on, and tick 4 is off (0 left, timer stops), about 1.2 s
            // in all. A blinkCount of zero or less still gives one on/off blink, because the
            // decrement runs before the test.
            timer.Tick += delegate (object s, EventArgs e)
            {
                try
                {
                    // Each tick opens its own transaction, because the collecting transaction has
                    // already ended; the ids are reopened for read each time.
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (var eid in ids)
                        {
                            // Entities erased since they were collected are skipped rather than
                            // failing the tick.
                            if (eid.IsNull || eid.IsErased) continue;
                            var ent = tr.GetObject(eid, OpenMode.ForRead) as Entity;
                            if (ent == null) continue;
                            if (highlighted) ent.Unhighlight();
                            else ent.Highlight();
                        }
                        tr.Commit();
                    }
                    // The timer stops only in the off phase, so the entities are left
                    // unhighlighted when blinking ends.
                    if (highlighted)
                    {
                        if (--cyclesRemaining <= 0)
                        {
                            timer.Stop();
                            timer.Dispose();
                        }
                    }
                    highlighted = !highlighted;
                    // UpdateScreen redraws the display so each highlight change becomes visible
                    // between ticks.
                    doc.Editor.UpdateScreen();
                }
                catch
                {
                    // Any exception in a tick stops and disposes the timer so it does not keep
                    // firing.
                    timer.Stop();
                    timer.Dispose();
                }
            };
            timer.Start();

            return new { ok = true, layer = layerName, count = ids.Count, blinkCount = blinkCount };
        }

        /// <summary>
        /// Runs cumulative checks through static count methods on a helper type in the plugin: step
        /// n runs checks 1 through n, and each check records its count and adds an issue when that
        /// count is zero. Example: step 2 records panelGroups and strings only. A step of 0 or less
        /// runs no check and reports passed=true with empty results.
        /// </summary>
        static object ValidateStep(int step)
        {
            var asm = FindPluginAssembly();
            if (asm == null) return new { error = "Plugin assembly not loaded" };

            var helperType = asm.GetType("ObteVio.Demo.DrawingValidationHelper");
            if (helperType == null) return new { error = "DrawingValidationHelper type not found" };

            var result = new JObject();
            var issues = new JArray();
            bool ok = true;

            if (step >= 1)
            {
                var panelsMi = helperType.GetMethod("CountPanelGroups");
                // The method is invoked as static and parameterless, and its boxed result is cast
                // straight to int.
                int panelGroups = (int)panelsMi.Invoke(null, null);
                result["panelGroups"] = panelGroups;
                if (panelGroups == 0)
                {
                    issues.Add("No panel groups found");
                    ok = false;
                }
            }

            if (step >= 2)
            {
                var stringsMi = helperType.GetMethod("CountStrings");
                int strings = (int)stringsMi.Invoke(null, null);
                result["strings"] = strings;
                if (strings == 0)
                {
                    issues.Add("No strings created");
                    ok = false;
                }
            }

            if (step >= 3)
            {
                var invertersMi = helperType.GetMethod("CountInverters");
                int inverters = (int)invertersMi.Invoke(null, null);
                result["inverters"] = inverters;
                if (inverters == 0)
                {
                    issues.Add("No inverters placed");
                    ok = false;
                }
            }

            if (step >= 4)
            {
                var hrMi = helperType.GetMethod("CountHomeruns");
                int hr = (int)hrMi.Invoke(null, null);
                result["homeruns"] = hr;
                if (hr == 0)
                {
                    issues.Add("No homerun cables created");
                    ok = false;
                }
            }

            return new { step, results = result, issues, passed = ok };
        }

        static object PaletteList()
        {
            return PaletteList(false);
        }

        /// <summary>
        /// Walks the palette's panel control tree through CollectControls into a flat list, passing
        /// includeLabels through. When the control is unavailable, the result still carries an
        /// empty controls array, so callers can read that field without a check.
        /// </summary>
        static object PaletteList(bool includeLabels)
        {
            var control = TryGetLeafPaletteControl();
            if (control == null) return new { error = "LeafPaletteSet.PanelControl unavailable", controls = new object[0] };

            var list = new List<object>();
            CollectControls(control, list, 0, 8, includeLabels);
            return new { visible = TryGetLeafPaletteVisible(), controls = list };
        }

        /// <summary>
        /// Builds a snapshot of palette and flow state, one field per TryGet helper; each helper is
        /// called separately, so the fields come from separate reads.
        /// </summary>
        static object PaletteState()
        {
            return new
            {
                visible = TryGetLeafPaletteVisible(),
                controlAvailable = TryGetLeafPaletteControl() != null,
                demoMode = TryGetDemoModeFlag(),
                flowType = TryGetCurrentFlowType(),
                flow = TryGetCurrentFlowName(),
                stepIndex = TryGetCurrentStepIndex(),
                stepName = TryGetCurrentStepName(),
                stepClass = TryGetCurrentStepClass(),
                canAdvance = TryGetCurrentCanAdvance()
            };
        }

        /// <summary>
        /// Calls AdvanceStep on the controller singleton and compares the step index before and
        /// after; advanced is true only when the index grew, so a step that does not move reports
        /// false rather than throwing.
        /// </summary>
        static object PaletteAdvance()
        {
            var asm = FindPluginAssembly();
            if (asm == null) throw new InvalidOperationException("plugin not loaded");
            var controller = asm.GetType("ObteVio.Palette.PaletteController")
                                ?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)
                                ?.GetValue(null);
            if (controller == null) throw new InvalidOperationException("PaletteController.Instance is null");

            int before = TryGetCurrentStepIndex();
            controller.GetType().GetMethod("AdvanceStep").Invoke(controller, null);
            int after = TryGetCurrentStepIndex();
            return new { before = before, after = after, advanced = after > before };
        }

        /// <summary>
        /// Moves the palette to a step in two phases: it writes the target state to
        /// palette_state.json under the user's roaming AppData folder, then, if a controller exists
        /// in this process, patches its live state and jumps to the step. The result holds the
        /// values read back afterwards, the requested values, and which path applied.
        /// </summary>
        static object PaletteSetStep(int index, bool? demoMode, int? flowType, string scenarioName)
        {
            // Defaults: demo on, and the StringTooLong scenario whenever demo is on.
            var effectiveDemo = demoMode ?? true;
            // Only a null scenario takes the default; an explicit name is kept even when demo mode
            // is off.
            var effectiveScenario = scenarioName ?? (effectiveDemo ? "StringTooLong" : null);

            // 1. Record the target state in palette_state.json.
            int flowTypeInt;
            try
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string dir = Path.Combine(appData, "ObteVio");
                string file = Path.Combine(dir, "palette_state.json");
                Directory.CreateDirectory(dir);
                JObject state;
                // An existing file is parsed and its other keys are kept; only the keys set below
                // change.
                if (File.Exists(file))
                    state = JObject.Parse(File.ReadAllText(file));
                else
                    state = new JObject { ["SchemaVersion"] = 3 };

                state["SchemaVersion"] = 3;
                state["DemoMode"] = effectiveDemo;
                state["DemoScenarioName"] = effectiveScenario == null ? JValue.CreateNull() : effectiveScenario;
                // FlowType keeps its value from the file unless one is passed; a missing or
                // JSON-null FlowType becomes 0.
                if (flowType.HasValue)
                    state["FlowType"] = flowType.Value;
                else if (state["FlowType"] == null || state["FlowType"].Type == JTokenType.Null)
                    state["FlowType"] = 0;

                flowTypeInt = state.Value<int>("FlowType");
                state["CurrentStepIndex"] = index;
                var statuses = new JObject();
                // Each step before the target is stored with status 1. Example: index 3 gives
                // {"0":1,"1":1,"2":1}, and index 0 or a negative index gives an empty object. Old
                // statuses are dropped because the whole object is replaced.
                for (int i = 0; i < index; i++) statuses[i.ToString()] = 1;
                state["StepStatuses"] = statuses;
                File.WriteAllText(file, state.ToString(Newtonsoft.Json.Formatting.Indented));
            }
            catch (System.Exception ex)
            {
                // A disk failure ends the call with an exception before any live patch is tried.
                throw new InvalidOperationException("palette_set_step disk write failed: " + ex.Message);
            }

            // 2. Live patch, when a controller exists in this process.
            bool demoApplied = false, flowApplied = false;
            // applyPath stays "disk" unless the live patch gets as far as TestJumpToStep; the
            // reported values start as the requested ones, so a disk-only result still echoes
            // them.
            string applyPath = "disk";
            int reportedStep = index, reportedFlowType = flowTypeInt;
            bool reportedDemo = effectiveDemo;
            string reportedFlow = null;
            int stepCount = -1;
            string applyNote = null;
            try
            {
                var asmP = FindPluginAssembly();
                var ctrlType = asmP?.GetType("ObteVio.Palette.PaletteController");
                var instProp = ctrlType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                var ctrl = instProp?.GetValue(null);
                // With no live controller, the method goes on to return success with only the file
                // written.
                if (ctrl == null)
                {
                    applyNote = "plugin assembly not loaded - palette_state.json was written and applies when PaletteController is first constructed";
                }
                else
                {
                    var ctrlTypeI = ctrl.GetType();
                    var flowEnumType = asmP.GetType("ObteVio.Palette.FlowType");
                    var stateObj = ctrlTypeI.GetProperty("State")?.GetValue(ctrl);
                    var stateType = stateObj?.GetType();
                    if (stateObj != null)
                    {
                        // The demo settings go straight onto the controller's state object; a
                        // property that does not exist is skipped by the null-conditional call.
                        stateType.GetProperty("DemoMode")?.SetValue(stateObj, effectiveDemo);
                        stateType.GetProperty("DemoScenarioName")?.SetValue(stateObj, effectiveScenario);
                        demoApplied = true;
                    }
                    // SetFlow is called only when a flow type was given and differs from the live
                    // one, so asking for the current flow makes no SetFlow call.
                    if (flowType.HasValue && TryGetCurrentFlowType() != flowType.Value)
                    {
                        if (flowEnumType == null)
                            throw new InvalidOperationException("FlowType enum not found - cannot switch flow");
                        // Match on the FlowType parameter rather than by name alone.
                        var setFlow = ctrlTypeI.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                            .FirstOrDefault(m => m.Name == "SetFlow"
                                              && m.GetParameters().Length == 1
                                              && m.GetParameters()[0].ParameterType == flowEnumType);
                        // A missing SetFlow(FlowType) overload throws into the catch below, which
                        // reports the failure.
                        if (setFlow == null)
                            throw new InvalidOperationException(
                                "PaletteController.SetFlow(FlowType) not found - refusing to report a"
                                + " flow change that would leave the old step list in place");
                        setFlow.Invoke(ctrl, new[] { Enum.ToObject(flowEnumType, flowType.Value) });
                        // flowApplied comes from reading back the live flow, not from the call
                        // having returned.
                        flowApplied = (TryGetCurrentFlowType() == flowType.Value);
                    }

                    // The step count is read after any flow switch, so the clamping below uses the
                    // new flow's steps.
                    stepCount = TryGetCurrentStepCount();

                    int target = index;
                    if (target < 0) target = 0;
                    // Clamp example: index 7 in a 5-step flow becomes 4 and adds a note, while -2
                    // becomes 0. A step count of 0 or less (unknown) applies only the lower bound.
                    if (stepCount > 0 && target > stepCount - 1)
                        target = stepCount - 1;
                    if (target != index)
                        applyNote = "requested index " + index + " is outside this flow's " + stepCount + " steps; clamped to " + target;

                    if (stateObj != null)
                    {
                        // The clamped target is written to the state object before the jump, so
                        // the saved state and the jump agree.
                        stateType.GetProperty("CurrentStepIndex")?.SetValue(stateObj, target);

                        // The status dictionary is rebuilt from scratch with integer keys; it
                        // mirrors the disk statuses but is based on the clamped target.
                        var dict = stateType.GetProperty("StepStatuses")?.GetValue(stateObj) as System.Collections.IDictionary;
                        if (dict != null)
                        {
                            // Every step before the target is marked completed.
                            dict.Clear();
                            var statusType = asmP.GetType("ObteVio.Palette.StepStatus");
                            if (statusType != null)
                            {
                                // Enum value 1 stands for completed here, the same 1 that was
                                // written to the file.
                                var completedStatus = Enum.ToObject(statusType, 1);
                                for (int i = 0; i < target; i++)
                                    dict[i] = completedStatus;
                            }
                        }

                        // Save is called only if the state object has such a method.
                        stateType.GetMethod("Save")?.Invoke(stateObj, null);
                    }

                    // TestJumpToStep is called with the clamped target and true. If the method is
                    // absent, nothing jumps, but applyPath still becomes "memory" and the step
                    // check below compares against the unchanged live index.
                    ctrlTypeI.GetMethod("TestJumpToStep")?.Invoke(ctrl, new object[] { target, true });
                    applyPath = "memory";

                    // Report what is actually in effect now, not what was asked for.
                    reportedStep = TryGetCurrentStepIndex();
                    reportedFlowType = TryGetCurrentFlowType();
                    reportedFlow = TryGetCurrentFlowName();
                    reportedDemo = TryGetDemoModeFlag();
                    // The two explanations separate a demo that was set and then turned off from a
                    // demo that was never set because State was unavailable.
                    if (reportedDemo != effectiveDemo)
                        applyNote = (applyNote == null ? "" : applyNote + "; ")
                            + "demo mode is " + reportedDemo + " after requesting " + effectiveDemo
                            + (demoApplied ? " (this flow does not support demo mode, so the demo was stopped)"
                               : " (the request was never applied: PaletteController.State was unavailable)");
                }
            }
            catch (System.Exception inner)
            {
                // Any reflection or controller failure ends here with ok=false and live values
                // read fresh; the file from phase 1 stays written.
                return new { ok = false, step = TryGetCurrentStepIndex(), flowType = TryGetCurrentFlowType(),
                             flow = TryGetCurrentFlowName(), demoMode = TryGetDemoModeFlag(),
                             requestedStep = index, requestedFlowType = flowType, requestedDemoMode = effectiveDemo,
                             flowSwitched = flowApplied, application = "failed", stepCount = stepCount,
                             demoApplied = demoApplied,
                             note = "in-memory patch failed: " + inner.Message + " (palette_state.json was written and applies on next construction)" };
            }

            // On the disk path nothing live can be checked, so both checks pass. Otherwise the
            // live step must equal the requested index rather than the clamped one, so a clamped
            // request comes back with ok=false.
            bool flowVerified = applyPath == "disk" || !flowType.HasValue || reportedFlowType == flowType.Value;
            bool stepVerified = applyPath == "disk" || reportedStep == index;
            if (!flowVerified)
                applyNote = (applyNote == null ? "" : applyNote + "; ")
                    + "flow is still " + reportedFlowType + " after requesting " + flowType.Value;

            // ok needs both the flow check and the step check to pass.
            return new { ok = flowVerified && stepVerified, step = reportedStep, flowType = reportedFlowType,
                         flow = reportedFlow, demoMode = reportedDemo,
                         requestedStep = index, requestedFlowType = flowType, requestedDemoMode = effectiveDemo,
                         flowSwitched = flowApplied, application = applyPath, stepCount = stepCount,
                         demoApplied = demoApplied,
                         note = applyNote };
        }

        /// <summary>
        /// Switches the controller to a flow, optionally pre-answering the wipe confirmation
        /// through a static hook field, and returns before and after snapshots. Bad input or
        /// missing plugin parts throw; the outcome of the switch itself is reported, not thrown.
        /// </summary>
        static object PaletteSetFlow(int flowType, string confirmWipe)
        {
            // confirmWipe, when given as yes or no, pre-answers the wipe prompt of a flow switch;
            // when empty the prompt behaves as usual.
            confirmWipe = string.IsNullOrWhiteSpace(confirmWipe)
                ? null : confirmWipe.Trim().ToLowerInvariant();
            // Normalising first lets " Yes " pass as "yes"; any other non-blank value is rejected.
            if (confirmWipe != null && confirmWipe != "yes" && confirmWipe != "no")
                throw new InvalidOperationException(
                    "palette_set_flow: confirm_wipe must be yes or no");
            var asm = FindPluginAssembly();
            if (asm == null) throw new InvalidOperationException("plugin not loaded");
            var ctrlType = asm.GetType("ObteVio.Palette.PaletteController");
            var ctrl = ctrlType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)
                                ?.GetValue(null);
            if (ctrl == null) throw new InvalidOperationException("PaletteController.Instance is null");
            var flowEnumType = asm.GetType("ObteVio.Palette.FlowType");
            if (flowEnumType == null) throw new InvalidOperationException("FlowType enum not found");
            // Undefined values are rejected with the list of valid names, so Enum.ToObject below
            // cannot produce an unnamed flow value.
            if (!Enum.IsDefined(flowEnumType, flowType))
                throw new InvalidOperationException(
                    "palette_set_flow: flow_type " + flowType + " is not a defined FlowType ("
                    + string.Join(", ", Enum.GetNames(flowEnumType)) + ")");
            var flowEnum = Enum.ToObject(flowEnumType, flowType);
            var setFlow = ctrl.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == "SetFlow" && m.GetParameters().Length == 1
                                  && m.GetParameters()[0].ParameterType == flowEnumType);
            if (setFlow == null) throw new InvalidOperationException("SetFlow(FlowType) not found");

            // The hook is looked up as a static field, public or not; its absence only matters
            // when an answer was supplied.
            var wipeField = ctrlType.GetField("ConfirmSolarEdgeWipe",
                BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            if (confirmWipe != null && wipeField == null)
                throw new InvalidOperationException(
                    "palette_set_flow: this plugin build has no ConfirmSolarEdgeWipe hook; drop confirm_wipe");

            // The before snapshot is taken after all validation, so a rejected call changes
            // nothing.
            var before = new {
                flowType = TryGetCurrentFlowType(), flow = TryGetCurrentFlowName(),
                stepIndex = TryGetCurrentStepIndex(),
                stepName = TryGetCurrentStepName(), stepClass = TryGetCurrentStepClass(),
                stepCount = TryGetCurrentStepCount() };

            // The previous answer hook is restored even when the switch throws.
            object priorWipeAnswer = confirmWipe != null ? wipeField.GetValue(null) : null;
            try
            {
                if (confirmWipe != null)
                {
                    // The field's type is treated as a generic delegate whose first type argument
                    // is its only parameter; the compiled lambda ignores that argument and returns
                    // true for "yes" and false for "no".
                    var boxType = wipeField.FieldType.GetGenericArguments()[0];
                    var pSummary = Expression.Parameter(boxType, "summary");
                    var answerDelegate = Expression.Lambda(wipeField.FieldType,
                        Expression.Constant(confirmWipe == "yes"), new[] { pSummary }).Compile();
                    wipeField.SetValue(null, answerDelegate);
                }
                // SetFlow runs while the hook holds the answer, so any wipe prompt raised inside
                // it gets that answer.
                setFlow.Invoke(ctrl, new object[] { flowEnum });
            }
            finally
            {
                if (confirmWipe != null)
                    wipeField.SetValue(null, priorWipeAnswer);
            }

            var after = new {
                flowType = TryGetCurrentFlowType(), flow = TryGetCurrentFlowName(),
                stepIndex = TryGetCurrentStepIndex(),
                stepName = TryGetCurrentStepName(), stepClass = TryGetCurrentStepClass(),
                stepCount = TryGetCurrentStepCount() };

            // boundToRequest says the live flow now equals the request, and applied says the flow
            // changed. Asking for the flow that is already active gives boundToRequest true and
            // applied false.
            return new { boundToRequest = (after.flowType == flowType),
                         flowType = after.flowType, flow = after.flow,
                         requestedFlowType = flowType, requested = confirmWipe,
                         hookAvailable = (wipeField != null),
                         applied = !(after.flowType == before.flowType),
                         before = before, after = after };
        }

        /// <summary>
        /// Calls GoBack and returns the step index before and after; unlike PaletteAdvance, it does
        /// not judge whether the move happened.
        /// </summary>
        static object PaletteBack()
        {
            var asm = FindPluginAssembly();
            if (asm == null) throw new InvalidOperationException("plugin not loaded");
            var controller = asm.GetType("ObteVio.Palette.PaletteController")
                                ?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)
                                ?.GetValue(null);
            if (controller == null) throw new InvalidOperationException("PaletteController.Instance is null");

            int before = TryGetCurrentStepIndex();
            controller.GetType().GetMethod("GoBack").Invoke(controller, null);
            int after = TryGetCurrentStepIndex();
            return new { before = before, after = after };
        }

        /// <summary>
        /// Re-runs Activate on the current step object and then has the controller raise its
        /// step-state notification, without changing the step index.
        /// </summary>
        static object PaletteRefresh()
        {
            var asm = FindPluginAssembly();
            if (asm == null) throw new InvalidOperationException("plugin not loaded");
            var controller = asm.GetType("ObteVio.Palette.PaletteController")
                                ?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)
                                ?.GetValue(null);
            if (controller == null) throw new InvalidOperationException("PaletteController.Instance is null");

            var cType = controller.GetType();
            int idx = TryGetCurrentStepIndex();
            string name = TryGetCurrentStepName();
            var list = cType.GetProperty("Steps")?.GetValue(controller) as System.Collections.IList;
            bool reactivated = false;
            // The index is checked against the Steps list, so -1 or an out-of-range index skips
            // reactivation, but the notification below still fires.
            if (list != null && idx >= 0 && idx < list.Count)
            {
                var step = list[idx];
                var actMethod = step?.GetType().GetMethod("Activate");
                actMethod?.Invoke(step, null);
                // reactivated only says that an Activate method was found and called, not what it
                // did.
                reactivated = actMethod != null;
            }
            cType.GetMethod("NotifyStepStateChanged")?.Invoke(controller, null);

            return new {
                refreshed = true,
                stepIndex = idx,
                stepName = name,
                stepClass = TryGetCurrentStepClass(),
                reactivated = reactivated
            };
        }

        // ---- native dialog automation (UIA) -------------------------------

        /// <summary>
        /// Clicks the button named <paramref name="button"/> in the first native window
        /// matching <paramref name="title"/>; without such a button, sends Enter to the window.
        /// </summary>
        static object DismissNativeDialog(string title, string button)
        {
            if (string.IsNullOrEmpty(title))
                throw new InvalidOperationException("dismiss_native_dialog: 'title' is required");

            // Only Button controls are searched.
            var buttonCond = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button);

            var winElements = FindNativeWindows(title);
            if (winElements.Count == 0)
                return new { ok=false, found=false, error="no window matches title: " + title };

            // When several windows match the title, only the first is used.
            var window = winElements[0];

            AutomationElement pickedBtn = null;
            // Buttons are searched through all descendants, and the first whose name equals the
            // argument, ignoring case, wins.
            foreach (AutomationElement d in window.FindAll(TreeScope.Descendants, buttonCond))
            {
                if (string.Equals(d.Current.Name, button, StringComparison.OrdinalIgnoreCase))
                    { pickedBtn = d; break; }
            }
            if (pickedBtn == null)
            {
                // Fallback: send Enter to the window
                try
                {
                    var hParent = new IntPtr(window.Current.NativeWindowHandle);
                    if (hParent != IntPtr.Zero)
                    {
                        // The window is brought to the front and given 200 ms to take focus,
                        // because SendKeys types into whichever window has focus.
                        SetForegroundWindow(hParent);
                        System.Threading.Thread.Sleep(200);
                        // Enter triggers the dialog's default button, which is why the result
                        // names "(default)".
                        System.Windows.Forms.SendKeys.SendWait("{ENTER}");
                        return new { ok=true, clicked=true,
                            button="(default)", path="SendKeys.ENTER" };
                    }
                }
                catch (System.Exception sendEx)
                {
                    return new { ok=false, attempted=true, error="SendKeys fallback failed: " + sendEx.Message };
                }
                // Reached when the window reports a native handle of 0, so there was nothing to
                // focus.
                return new { ok=false, found=true,
                    error="no button '" + button + "' found and no hwnd for fallback" };
            }
            try
            {
                // GetCurrentPattern throws when the button does not support Invoke, and the catch
                // turns that into an error result.
                var ip = (InvokePattern)pickedBtn.GetCurrentPattern(InvokePattern.Pattern);
                ip.Invoke();
                return new { ok=true, clicked=true, button=button, path="UIA.InvokePattern" };
            }
            catch (System.Exception ipEx)
            {
                return new { ok=false, attempted=true, error="InvokePattern failed: " + ipEx.Message };
            }
        }

        /// <summary>
        /// Sets the text of an Edit, ComboBox or Document control in the first native window
        /// matching <paramref name="title"/>, through UI Automation's ValuePattern.
        /// <paramref name="control"/> is matched first as an exact AutomationId, then as an
        /// exact Name, then as a Name ignoring case.
        /// </summary>
        static object NativeDialogSetText(string title, string control, string text)
        {
            if (string.IsNullOrEmpty(title))
                throw new InvalidOperationException("native_dialog_set_text: 'title' is required");
            if (string.IsNullOrEmpty(control))
                throw new InvalidOperationException("native_dialog_set_text: 'control' is required");
            // A null text is sent as the empty string, which clears the control.
            text = text ?? string.Empty;

            var winElements = FindNativeWindows(title);
            if (winElements.Count == 0)
                return new { ok = false, found = false, error = "no window matches title: " + title };

            var window = winElements[0];

            // Document controls are matched alongside Edit and ComboBox, so multi-line text areas
            // are found too.
            var editOrCombo = new OrCondition(
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ComboBox),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document));
            AutomationElement byId = null, byExactName = null, byCaseInsensitive = null;
            foreach (AutomationElement d in window.FindAll(TreeScope.Descendants, editOrCombo))
            {
                var info = d.Current;
                // An AutomationId match ends the scan at once; for names, the first match of each
                // kind is kept while the scan goes on looking for an id match.
                if (byId == null && string.Equals(info.AutomationId, control, StringComparison.Ordinal)) { byId = d; break; }
                if (byExactName == null && string.Equals(info.Name, control, StringComparison.Ordinal)) byExactName = d;
                if (byCaseInsensitive == null && string.Equals(info.Name, control, StringComparison.OrdinalIgnoreCase)) byCaseInsensitive = d;
            }
            // Priority is id first, then exact name, then name ignoring case.
            var match = byId ?? byExactName ?? byCaseInsensitive;
            if (match == null)
                return new { ok = false, found = true, control = control,
                    error = "no editable control matches: " + control };

            try
            {
                object vpObj;
                if (match.TryGetCurrentPattern(ValuePattern.Pattern, out vpObj))
                {
                    var vp = (ValuePattern)vpObj;
                    // Read-only controls are refused before SetValue is tried.
                    if (vp.Current.IsReadOnly)
                        return new { ok = false, found = true,
                            control = match.Current.Name, error = "control is read-only" };
                    vp.SetValue(text);
                    // Read back - the set alone proves nothing.
                    string readback = null;
                    // Polls up to 10 times at 50 ms, about half a second, for the control to
                    // report the new value; ok is false if it never does.
                    for (int i = 0; i < 10; i++)
                    {
                        System.Threading.Thread.Sleep(50);
                        readback = vp.Current.Value;
                        if (readback == text) break;
                    }
                    return new { ok = readback == text, found = true,
                        name = match.Current.Name,
                        automationId = match.Current.AutomationId,
                        path = "UIA.ValuePattern", readback = readback, set = true };
                }
                // A control without ValuePattern is reported as a failure rather than typed into.
                return new { ok = false, found = true,
                    name = match.Current.Name, automationId = match.Current.AutomationId,
                    error = "control has no ValuePattern; this op sets text only through UIA ValuePattern" };
            }
            catch (System.Exception vpEx)
            {
                return new { ok = false, attempted = true, error = "ValuePattern failed: " + vpEx.Message };
            }
        }
    }
}
