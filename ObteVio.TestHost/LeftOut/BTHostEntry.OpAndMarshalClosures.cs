/*
 * Adapts request arguments and deferred UI work into small closure objects that the rest of
 * BTHostEntry can hand off as delegates. ArgsClosure reads named fields from a JObject, fills in
 * defaults and forwards to a static operation. ClickClosure and PaletteClickClosure capture a
 * target, build a click delegate once and run it through OnUiThreadAsync. de sends a command
 * string to a document, listens to its command events and Idle, and completes a task with a health
 * report once the command has settled. MarshalClosure<T> runs a function for a
 * TaskCompletionSource from Idle or a BeginInvoke fallback, with shared flags for claiming and
 * timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Loader;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.PlatformBridge;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        /// <summary>
        /// Each Op method reads its named fields from args and calls one static operation. A
        /// missing or null key gives null for strings and for nullable values, so a default after
        /// ?? applies: for example, a request without "max_items" inspects a combo with 50.
        /// </summary>
        private sealed class ArgsClosure
        {
            /// <summary>
            /// Must be assigned before any Op method runs, since every Op reads from it.
            /// </summary>
            public JObject args;

            internal object RunCommandOp()
	            {
		            return BTHostEntry.RunCommand(args.Value<string>("command"));
	            }

            internal object ScreenshotOp()
	            {
		            // A missing or null "target" falls back to "acad". "path" is passed on as it
		            // is and may be null.
		            return BTHostEntry.Screenshot(args.Value<string>("target") ?? "acad", args.Value<string>("path"));
	            }

            internal object DumpDwgOp()
	            {
		            return BTHostEntry.DumpDwg(args.Value<string>("path"));
	            }

            internal object ClickIndexedOp()
	            {
		            return UiIndexCollector.Click(args.Value<string>("id"));
	            }

            internal object ClickOp()
	            {
		            return BTHostEntry.Click(args.Value<string>("form"), args.Value<string>("control"));
	            }

            internal object SetTextOp()
	            {
		            return BTHostEntry.SetText(args.Value<string>("form"), args.Value<string>("control"), args.Value<string>("value"));
	            }

            internal object SelectItemOp()
	            {
		            return BTHostEntry.SelectItem(args.Value<string>("form"), args.Value<string>("control"), args.Value<string>("item"));
	            }

            internal object InspectComboOp()
	            {
		            return BTHostEntry.InspectCombo(args.Value<string>("form"), args.Value<string>("control"), args.Value<int?>("max_items") ?? 50);
	            }

            internal object InspectFormFieldOp()
	            {
		            return BTHostEntry.InspectFormField(args.Value<string>("form"), args.Value<string>("path"), args.Value<int?>("max_depth") ?? 4);
	            }

            internal object PaletteInspectFieldOp()
	            {
		            return BTHostEntry.PaletteInspectField(args.Value<string>("control"), args.Value<int?>("max_depth") ?? 4);
	            }

            internal object DismissDialogsOp()
	            {
		            // A missing "keep" array becomes an empty list rather than null, so
		            // DismissDialogs always gets a list.
		            return BTHostEntry.DismissDialogs(args.Value<JArray>("keep")?.ToObject<List<string>>() ?? new List<string>());
	            }

            internal object AcceptDialogOp()
	            {
		            return BTHostEntry.AcceptDialog(args.Value<string>("form"), args.Value<string>("button"));
	            }

            internal object OpenDwgOp()
	            {
		            // Both flags default to false when absent, so a bare request opens read-write
		            // and leaves other drawings open.
		            return BTHostEntry.OpenDwg(args.Value<string>("path"), args.Value<bool?>("read_only") ?? false, args.Value<bool?>("close_others") ?? false);
	            }

            internal object TailCmdlineOp()
	            {
		            return BTHostEntry.TailCmdline(args.Value<int?>("lines") ?? 20);
	            }

            internal object ListAssembliesOp()
	            {
		            return BTHostEntry.ListAssemblies(args.Value<string>("filter"));
	            }

            internal object ListAcadCommandsOp()
	            {
		            return BTHostEntry.ListAcadCommands(args.Value<string>("filter"));
	            }

            internal object PaletteListOp()
	            {
		            return BTHostEntry.PaletteList(args.Value<bool?>("include_labels") ?? false);
	            }

            internal object PaletteClickOp()
	            {
		            return BTHostEntry.PaletteClick(args.Value<string>("control"));
	            }

            internal object PaletteSetTextOp()
	            {
		            return BTHostEntry.PaletteSetText(args.Value<string>("control"), args.Value<string>("value"));
	            }

            /// <summary>
            /// Write operations such as this one receive the whole args object and read their own
            /// fields.
            /// </summary>
            internal object SetDrawingPropertiesWriteOp()
	            {
		            return BTHostEntry.SetDrawingPropertiesWrite(args);
	            }

            internal object ListPanelHandlesOp()
	            {
		            return BTHostEntry.ListPanelHandles(args.Value<string>("layer"));
	            }

            internal object EntityPropertyOp()
	            {
		            return BTHostEntry.EntityProperty(args.Value<string>("entity_handle"), args.Value<string>("property"));
	            }

            internal object EntityBoundsOp()
	            {
		            return BTHostEntry.EntityBounds(args.Value<string>("entity_handle"));
	            }

            internal object EntityXdataOp()
	            {
		            return BTHostEntry.EntityXdata(args.Value<string>("entity_handle"), args.Value<string>("app_name"));
	            }

            internal object ReadBlockXrecordOp()
	            {
		            return BTHostEntry.ReadBlockXrecord(args.Value<string>("handle"), args.Value<string>("key"));
	            }

            internal object AddElectricalZoneOp()
	            {
		            // "color_index" defaults to 1. "panel_handles" is passed as a JArray that is
		            // null when the key is absent.
		            return BTHostEntry.AddElectricalZone(args.Value<string>("name"), args.Value<int?>("color_index") ?? 1, args.Value<JArray>("panel_handles"));
	            }

            internal object SetEntityXDataOp()
	            {
		            return BTHostEntry.SetEntityXData(args);
	            }

            internal object SetEntityPropertyOp()
	            {
		            return BTHostEntry.SetEntityProperty(args);
	            }

            internal object UpdateElectricalZoneOp()
	            {
		            return BTHostEntry.UpdateElectricalZone(args);
	            }

            internal object RemoveElectricalZoneOp()
	            {
		            return BTHostEntry.RemoveElectricalZone(args);
	            }

            internal object UpsertAnnotationOp()
	            {
		            return BTHostEntry.UpsertAnnotation(args);
	            }

            internal object UpsertScheduleTableOp()
	            {
		            return BTHostEntry.UpsertScheduleTable(args);
	            }

            internal object ClearEstimatorArtifactOp()
	            {
		            return BTHostEntry.ClearEstimatorArtifact(args);
	            }

            internal object ApplyBatchConfirmOp()
	            {
		            return BTHostEntry.ApplyBatchConfirm(args);
	            }

            internal object PaletteAssignStringsToInverterOp()
	            {
		            // "distribution_mode" falls back to "Sequential". "confirm_wipe" in
		            // PaletteSetFlowOp, by contrast, is passed through without a default.
		            return BTHostEntry.PaletteAssignStringsToInverter(args.Value<string>("inverter_handle"), args.Value<JArray>("string_handles"), args.Value<string>("distribution_mode") ?? "Sequential");
	            }

            internal object PaletteSetFlowOp()
	            {
		            return BTHostEntry.PaletteSetFlow(args.Value<int?>("flow_type") ?? 0, args.Value<string>("confirm_wipe"));
	            }

            internal object SnapshotFormOp()
	            {
		            return BTHostEntry.SnapshotForm(args.Value<string>("form"));
	            }

            internal object DumpEntitiesOp()
	            {
		            // "include_bbox" defaults to true, unlike the other boolean flags here, which
		            // default to false.
		            return BTHostEntry.DumpEntities(args.Value<JArray>("layers"), args.Value<JArray>("types"), args.Value<JArray>("xdata_apps"), args.Value<bool?>("include_bbox") ?? true);
	            }

            internal object DumpGeometryOp()
	            {
		            // The limits stay nullable, so DumpGeometry decides what an absent limit
		            // means.
		            return BTHostEntry.DumpGeometry(args.Value<JArray>("layers"), args.Value<int?>("max_entities"), args.Value<int?>("max_points"));
	            }

            internal object EntityDetailOp()
	            {
		            return BTHostEntry.EntityDetail(args.Value<string>("handle"));
	            }

            internal object EntityDetailsOp()
	            {
		            return BTHostEntry.EntityDetails(args.Value<JArray>("handles"));
	            }

            internal object PointAtOp()
	            {
		            // A missing coordinate becomes 0 instead of an error, so a request without
		            // "screen_x" probes column 0.
		            return BTHostEntry.PointAt(args.Value<int?>("screen_x") ?? 0, args.Value<int?>("screen_y") ?? 0);
	            }

            internal object WorldToScreenOp()
	            {
		            return BTHostEntry.WorldToScreen(args.Value<double?>("world_x") ?? 0.0, args.Value<double?>("world_y") ?? 0.0, args.Value<double?>("world_z") ?? 0.0);
	            }

            internal object ScreenToWorldOp()
	            {
		            return BTHostEntry.ScreenToWorld(args.Value<int?>("screen_x") ?? 0, args.Value<int?>("screen_y") ?? 0);
	            }

            internal object MoveEntityOp()
	            {
		            return BTHostEntry.MoveEntity(args.Value<string>("handle"), args.Value<double?>("dx") ?? 0.0, args.Value<double?>("dy") ?? 0.0, args.Value<double?>("dz") ?? 0.0);
	            }

            internal object StretchVertexOp()
	            {
		            return BTHostEntry.StretchVertex(args.Value<string>("handle"), args.Value<int?>("vertex_index") ?? 0, args.Value<double?>("new_x") ?? 0.0, args.Value<double?>("new_y") ?? 0.0);
	            }

            internal object SelectEntitiesOp()
	            {
		            return BTHostEntry.SelectEntities(args.Value<JArray>("handles"));
	            }

            internal object ZoomToLayerOp()
	            {
		            // A missing "margin" gives 0.15, the same default that ZoomToEntityOp uses.
		            return BTHostEntry.ZoomToLayer(args.Value<string>("layer"), args.Value<double?>("margin") ?? 0.15);
	            }

            internal object ZoomToEntityOp()
	            {
		            return BTHostEntry.ZoomToEntity(args.Value<string>("handle"), args.Value<double?>("margin") ?? 0.15);
	            }

            internal object FlashLayerOp()
	            {
		            // "count" defaults to 3 and "step" in ValidateStepOp defaults to 0. Neither
		            // value is range-checked here.
		            return BTHostEntry.FlashLayer(args.Value<string>("layer"), args.Value<int?>("count") ?? 3);
	            }

            internal object ValidateStepOp()
	            {
		            return BTHostEntry.ValidateStep(args.Value<int?>("step") ?? 0);
	            }
        }

        /// <summary>
        /// Holds the form and control names for a click that runs later, plus the delegate built
        /// for it.
        /// </summary>
        private sealed class ClickClosure
        {
            public string acForm;

            public string acCtl;

            public Func<object> clickFunc;

            /// <summary>
            /// Returns the form and control pair that ResolveClickTarget finds for the captured
            /// names.
            /// </summary>
            internal ValueTuple<Control, Control> ResolveTarget()
	                {
		                return BTHostEntry.ResolveClickTarget(acForm, acCtl);
	                }

            /// <summary>
            /// Builds the click delegate on the first call and stores it in clickFunc, so later
            /// calls reuse it. Every exception, including one raised on the UI thread, is
            /// swallowed, so the returned task never faults.
            /// </summary>
            internal async Task ClickLaterAsync()
	                {
		                try
		                {
			                Func<object> obj = clickFunc;
			                if (obj == null)
			                {
				                Func<object> func2 = () => BTHostEntry.Click(acForm, acCtl);
				                Func<object> func3 = func2;
				                clickFunc = func2;
				                obj = func3;
			                }
			                // The click runs on the UI thread through OnUiThreadAsync, and its
			                // result is discarded.
			                await BTHostEntry.OnUiThreadAsync<object>(obj);
		                }
		                catch
		                {
		                }
	                }
        }

        /// <summary>
        /// Same pattern as ClickClosure, for a palette control named by asyncCtl.
        /// </summary>
        private sealed class PaletteClickClosure
        {
            public string asyncCtl;

            public Func<object> clickFunc;

            internal ValueTuple<Control, Button> ResolveButton()
	                {
		                return BTHostEntry.ResolvePaletteButton(asyncCtl);
	                }

            /// <summary>
            /// Caches a PaletteClick delegate in clickFunc and runs it on the UI thread. Any
            /// failure is swallowed, so the task always completes normally.
            /// </summary>
            internal async Task ClickLaterAsync()
	                {
		                try
		                {
			                Func<object> obj = clickFunc;
			                if (obj == null)
			                {
				                Func<object> func2 = () => BTHostEntry.PaletteClick(asyncCtl);
				                Func<object> func3 = func2;
				                clickFunc = func2;
				                obj = func3;
			                }
			                await BTHostEntry.OnUiThreadAsync<object>(obj);
		                }
		                catch
		                {
		                }
	                }
        }

        private sealed partial class de
        {
            /// <summary>
            /// Runs on each Idle until it either detaches or completes the task. Expiry only
            /// detaches and does not complete the task. Otherwise it waits for an outcome with
            /// depth 0 and for an idle host, then reports.
            /// </summary>
            internal void OnIdle(object s, EventArgs e)
		            {
			            if (Volatile.Read(ref expired) != 0)
			            {
				            detach();
				            return;
			            }
			            // For an expected "CLOSE", the tracked document disappearing from
			            // DocumentManager counts as the end: outcome becomes "ended" and depth is
			            // reset to 0.
			            if (started && expected == "CLOSE")
			            {
				            Func<Document, bool> item;
				            // The predicate is created once and kept in wa, so later Idle calls do
				            // not allocate a new one.
				            if ((item = wa) == null)
				            {
					            Func<Document, bool> func2 = (Document d) => d == doc;
					            Func<Document, bool> func3 = func2;
					            wa = func2;
					            item = func3;
				            }
				            if (!Application.DocumentManager.Cast<Document>().Any(item))
				            {
					            outcome = "ended";
					            depth = 0;
				            }
			            }
			            // Nothing is reported until an outcome has been recorded and depth is back
			            // to 0. The handler stays subscribed and checks again on the next Idle.
			            if (outcome == null || depth != 0)
			            {
				            return;
			            }
			            try
			            {
				            JObject val = (JObject)HealthCheck();
				            // A command still active or a modal dialog still open means the host
				            // has not settled. Returning without detaching retries on a later
				            // Idle.
				            if (val.Value<int>("cmdactive") != 0 || val.Value<bool>("modal_open"))
				            {
					            return;
				            }
				            val["outcome"] = outcome;
				            val["sent"] = sent;
				            val["started"] = started;
				            val["elapsed_ms"] = clock.ElapsedMilliseconds;
				            val["retry_safe"] = false;
				            // Includes the last 40 command-line lines so the report shows what the
				            // command printed.
				            val["cmdline_tail"] = JObject.FromObject(TailCmdline(40))["lines"];
				            Document mdiActiveDocument = Application.DocumentManager.MdiActiveDocument;
				            Func<Document, bool> item2;
				            if ((item2 = wb) == null)
				            {
					            Func<Document, bool> func2 = (Document d) => d == doc;
					            Func<Document, bool> func3 = func2;
					            wb = func2;
					            item2 = func3;
				            }
				            bool flag = Application.DocumentManager.Cast<Document>().Any(item2);
				            // If the document still exists but is no longer the active one, this
				            // throws. The catch below detaches and faults the task instead of
				            // returning a report.
				            if (flag && mdiActiveDocument != doc)
				            {
					            throw new InvalidOperationException("active document changed during command");
				            }
				            val["document_closed"] = !flag;
				            // DBMOD is read only when a document is active. With no active
				            // document, -1 is reported instead.
				            val["dbmod"] = ((mdiActiveDocument == null) ? (-1) : Convert.ToInt32(Application.GetSystemVariable("DBMOD")));
				            // Detaching before TrySetResult stops further Idle and command
				            // callbacks from reaching a task that is already finished.
				            detach();
				            completion.TrySetResult(val);
			            }
			            catch (Exception exception)
			            {
				            detach();
				            completion.TrySetException(exception);
			            }
		            }

            /// <summary>
            /// Identity check against the tracked document; MatchesDocumentAfter performs the same
            /// test.
            /// </summary>
            internal bool MatchesDocument(Document d)
                {
	                return d == doc;
                }

            internal bool MatchesDocumentAfter(Document d)
                {
	                return d == doc;
                }

            /// <summary>
            /// Refuses to start if the closure has already expired or its time budget is used up.
            /// For example, with timeoutMs 5000 and 5000 ms already elapsed, it throws before
            /// touching any document.
            /// </summary>
            internal bool Dispatch()
                {
	                if (Volatile.Read(ref expired) != 0 || clock.ElapsedMilliseconds >= timeoutMs)
	                {
		                throw new TimeoutException("command expired before dispatch");
	                }
	                doc = RooftopDocument(false);
	                // Handlers are attached before the string is sent, so events raised by the
	                // command cannot be missed.
	                doc.CommandWillStart += start;
	                doc.CommandEnded += ended;
	                doc.CommandFailed += failed;
	                doc.CommandCancelled += cancelled;
	                Application.Idle += idle;
	                try
	                {
		                // If sending throws, detach removes the handlers just added and the
		                // exception is rethrown to the caller.
		                doc.SendStringToExecute(sent, true, false, true);
	                }
	                catch
	                {
		                detach();
		                throw;
	                }
	                return true;
                }

            /// <summary>
            /// Detaches all handlers and always returns true.
            /// </summary>
            internal bool DetachAndConfirm()
                {
	                detach();
	                return true;
                }
        }

        /// <summary>
        /// Marshals one call of fn onto the UI thread and settles tcs. timedOut and claimed are
        /// kept in element 0 of arrays so that Volatile and Interlocked can take a ref to them.
        /// </summary>
        private sealed class MarshalClosure<T>
        {
            public TaskCompletionSource<T> tcs;

            public bool[] timedOut;

            public Func<T> fn;

            public Action onLateCompletion;

            public int[] claimed;

            public Control fallbackControl;

            public Action fallbackAction;

            /// <summary>
            /// Faults the task only if nothing has settled it yet. It also sets timedOut, so
            /// RunDirect and RunClaimed skip fn if they start after this point.
            /// </summary>
            internal void OnTimeout(Task a)
			{
				if (!tcs.Task.IsCompleted)
				{
					Volatile.Write(ref timedOut[0], true);
					tcs.TrySetException(new TimeoutException("UI-thread marshal timed out after " + UiMarshalTimeoutMs + "ms (AutoCAD never went idle or the op blocked)"));
				}
			}

            /// <summary>
            /// Runs fn without taking the claim, so it does not compete with the Idle and fallback
            /// paths for claimed.
            /// </summary>
            internal void RunDirect()
					{
						if (Volatile.Read(ref timedOut[0]))
						{
							return;
						}
						try
						{
							T result = fn();
							// TrySetResult returns false when the task was already settled, for
							// example by OnTimeout while fn was running. The late result is then
							// reported through NotifyLateCompletion instead of being lost.
							if (!tcs.TrySetResult(result))
							{
								NotifyLateCompletion(onLateCompletion);
							}
						}
						catch (Exception exception)
						{
							// If the task is already settled, TrySetException leaves it unchanged.
							tcs.TrySetException(exception);
						}
					}

            /// <summary>
            /// Only the first caller changes claimed from 0 to 1 and gets true. Every later call,
            /// from Idle or from the fallback, gets false.
            /// </summary>
            internal bool TryClaim()
                    {
	                    return Interlocked.CompareExchange(ref claimed[0], 1, 0) == 0;
                    }

            internal void RunClaimed()
                    {
						if (Volatile.Read(ref timedOut[0]))
						{
							return;
						}
						try
						{
							T result = fn();
							if (!tcs.TrySetResult(result))
							{
								NotifyLateCompletion(onLateCompletion);
							}
						}
						catch (Exception exception)
						{
							tcs.TrySetException(exception);
						}
                    }

            /// <summary>
            /// Unsubscribes first, so this handler runs at most once per subscription, whether or
            /// not it wins the claim.
            /// </summary>
            internal void OnIdle(object s, EventArgs e)
                    {
	                    Application.Idle -= new EventHandler(OnIdle);
	                    if (!TryClaim())
	                    {
		                    return;
	                    }
	                    RunClaimed();
                    }

            /// <summary>
            /// Posts RunFallback to the fallback control only if the task is still unsettled and
            /// neither path has claimed the run.
            /// </summary>
            internal void OnFallbackDelay(Task a)
			{
				if (tcs.Task.IsCompleted)
				{
					return;
				}
				if (Volatile.Read(ref claimed[0]) != 0)
				{
					return;
				}
				try
				{
					// A control without a window handle, or one that is disposed, cannot accept
					// BeginInvoke, so the fallback is skipped.
					if (!fallbackControl.IsHandleCreated || fallbackControl.IsDisposed)
					{
						return;
					}
					// The RunFallback delegate is created once and stored in fallbackAction. Any
					// exception from BeginInvoke is swallowed.
					fallbackControl.BeginInvoke(fallbackAction ?? (fallbackAction = new Action(RunFallback)));
				}
				catch
				{
				}
			}

            /// <summary>
            /// Wins the claim or does nothing. On success it counts the fallback use and removes
            /// the Idle handler. If Idle still fires, its TryClaim fails, so fn runs only once
            /// across the two paths.
            /// </summary>
            internal void RunFallback()
			{
							if (!TryClaim())
			{
				return;
			}
			Interlocked.Increment(ref _marshalFallbackUsedCount);
			try
			{
				Application.Idle -= new EventHandler(OnIdle);
			}
			catch
			{
			}
			RunClaimed();
			}
        }
    }
}
