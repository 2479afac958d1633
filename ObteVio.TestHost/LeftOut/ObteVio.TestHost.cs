/*
 * Extends BTHostEntry with a persistence check for the active rooftop drawing: it saves the
 * drawing, closes it, reopens it read-only and re-reads its state, all within one deadline. Each
 * UI step runs through RooftopUiWithinAsync with the same stopwatch and budget. Completed steps
 * are marked in a stage record, and any failure wraps that record in a RooftopOperationException.
 * BatchJob keeps its state, error and late-completion flag behind one lock, so Status returns a
 * consistent snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Leaf.Modules.Estimator.Core;
using Leaf.Modules.Estimator.Core.Models;
using Leaf.Modules.Estimator.Core.Overlay;
using Leaf.Modules.SystemDesign.Core;
using Leaf.Modules.SystemDesign.Core.BlockRegistry;
using ObteVio.Plugin.Orchestrator;
using ObteVio.PluginCommands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.TestHost
{
	public partial class BTHostEntry : IExtensionApplication
	{
		private static async Task<JObject> PersistRooftopReceiptAsync(int timeoutMs)
		{
			// Every stage starts false, so a failure report shows how far the sequence got.
			JObject stages = new JObject { ["save"] = false, ["close"] = false, ["reopen"] = false, ["extraction"] = false };
			Stopwatch clock = Stopwatch.StartNew();
			Document original = null;
			string path = null;
			// Returns the milliseconds left and throws once fewer than 100 remain; with timeoutMs
			// 5000 and 4950 elapsed it gets 50 and throws. Each step calls it before acting.
			Func<int> remaining = delegate
			{
				int value = timeoutMs - (int)clock.ElapsedMilliseconds;
				if (value < 100)
				{
					throw new TimeoutException("receipt deadline exceeded");
				}
				return value;
			};
			try
			{
				await BTHostEntry.RooftopUiWithinAsync<bool>(delegate
				{
					remaining();
					original = BTHostEntry.RooftopDocument(required: true);
					path = original.Name;
					// A drawing with no rooted path on disk has no file to reopen, so the check
					// stops before anything is saved.
					if (!Path.IsPathRooted(path) || !File.Exists(path))
					{
						throw new InvalidOperationException("receipt requires an existing writable DWG copy");
					}
					stages["sourceDwg"] = path;
					return true;
				}, clock, timeoutMs);
				// QSAVE gets only the budget still left after the first UI step.
				await BTHostEntry.RunAndWaitAsync("_.QSAVE\n", remaining());
				await BTHostEntry.RooftopUiWithinAsync<bool>(delegate
				{
					remaining();
					// The same document must still be active at the same path, and DBMOD must be
					// 0, meaning no unsaved changes remain.
					if (!object.ReferenceEquals(BTHostEntry.RooftopDocument(required: true), original) || !BTHostEntry.IsSameDwgPath(original.Name, path) || Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD")) != 0)
					{
						throw new InvalidOperationException("save did not leave the source document clean");
					}
					stages["save"] = true;
					// Changes are discarded only after the save has been confirmed clean, so
					// nothing unsaved is lost.
					original.CloseAndDiscard();
					return true;
				}, clock, timeoutMs);
				bool closed = false;
				// Polls every 100 ms until no open document matches the original, either by
				// reference or by path; each pass re-checks the deadline.
				while (!closed)
				{
					remaining();
					closed = await BTHostEntry.RooftopUiWithinAsync<bool>(() => !Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Cast<Document>().Any((Document d) => object.ReferenceEquals(d, original) || BTHostEntry.IsSameDwgPath(d.Name, path)), clock, timeoutMs);
					if (!closed)
					{
						await Task.Delay(100);
					}
				}
				stages["close"] = true;
				return await BTHostEntry.RooftopUiWithinAsync<JObject>(delegate
				{
					remaining();
					// The reopen must be fresh; an existing open copy of the same path ends the
					// check.
					if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Cast<Document>().Any((Document d) => BTHostEntry.IsSameDwgPath(d.Name, path)))
					{
						throw new InvalidOperationException("source document was reopened by another operation");
					}
					// The second argument opens the file read-only, and the document is made
					// active before its state is read.
					Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Open(path, true);
					Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = document;
					// The reopened document must be a new object, at the same path and read-only.
					if (object.ReferenceEquals(document, original) || !BTHostEntry.IsSameDwgPath(document.Name, path) || !document.IsReadOnly)
					{
						throw new InvalidOperationException("fresh read-only reopen failed");
					}
					stages["reopen"] = true;
					JObject jObject = BTHostEntry.ReadRooftopState();
					// The deadline is checked again after extraction, so a slow read still fails.
					remaining();
					stages["extraction"] = true;
					jObject["persistenceVerified"] = true;
					jObject["persistence"] = stages;
					return jObject;
				}, clock, timeoutMs);
			}
			catch (System.Exception ex)
			{
				// Failures are never marked retry-safe. Details from an inner
				// RooftopOperationException are nested under "details".
				stages["message"] = ex.Message;
				stages["retry_safe"] = false;
				if (ex is RooftopOperationException ex2)
				{
					stages["details"] = ex2.Details;
				}
				throw new RooftopOperationException("persistence_receipt_failed", stages);
			}
		}

		private sealed class CableXDataRead
		{
			public string Which;

			public string Circuit;

			public string CircuitTextHandle;

			public List<string> PanelHandles = new List<string>();
		}

		// BatchJob: in-memory lifecycle for one apply_batch submission.
		private sealed class BatchJob
		{
			/// <summary>
			/// Guards _state, _error and _completedLate.
			/// </summary>
			private readonly object _gate = new object();

			private string _state = "queued";

			private string _error;

			private bool _completedLate;

			public readonly string BatchId;

			public readonly string RequestDigest;

			public readonly JToken Sequence;

			public readonly JObject ExpectDoc;

			public readonly JArray Writes;

			public string State
			{
				get
				{
					lock (_gate)
					{
						return _state;
					}
				}
			}

			/// <summary>
			/// Inputs are copied, so later edits by the caller do not change the job. A null
			/// sequence becomes JSON null and null writes become an empty array.
			/// </summary>
			public BatchJob(string batchId, string requestDigest, JToken sequence, JObject expectDoc, JArray writes)
			{
				BatchId = batchId;
				RequestDigest = requestDigest;
				Sequence = ((sequence == null) ? JValue.CreateNull() : sequence.DeepClone());
				ExpectDoc = ((expectDoc == null) ? null : new JObject(expectDoc));
				Writes = ((writes == null) ? new JArray() : new JArray(writes.Select((JToken w) => w.DeepClone())));
			}

			/// <summary>
			/// State and error are replaced together, so passing a null error clears any earlier
			/// one.
			/// </summary>
			public void SetState(string state, string error)
			{
				lock (_gate)
				{
					_state = state;
					_error = error;
				}
			}

			public void MarkCompletedLate()
			{
				lock (_gate)
				{
					_completedLate = true;
				}
			}

			/// <summary>
			/// The error key is added only when non-empty, and completed_late only once it has been
			/// set.
			/// </summary>
			public JObject Status()
			{
				lock (_gate)
				{
					JObject jObject = new JObject
					{
						["batch_id"] = BatchId,
						["state"] = _state
					};
					if (!string.IsNullOrEmpty(_error))
					{
						jObject["error"] = _error;
					}
					if (_completedLate)
					{
						jObject["completed_late"] = true;
					}
					return jObject;
				}
			}
		}

		private sealed class RooftopOperationException : InvalidOperationException
		{
			public JObject Details
			{
				get;
			}

			/// <summary>
			/// Writes "error" and "ok" into the passed object itself, so the caller's stage record
			/// is changed too.
			/// </summary>
			public RooftopOperationException(string code, JObject details)
				: base(code)
			{
				Details = details;
				Details["error"] = code;
				Details["ok"] = false;
			}
		}
	}
}
