/*
 * Marks setback zones for a ground-mount layout. The main command collects a zone kind, a closed
 * polyline and a distance, then in one transaction either moves the boundary to the kind's layer
 * or adds inward offset rings there. A harness command runs the same offset path on a generated
 * square. Both commands share OffsetInward, which tries both offset signs and keeps the smaller
 * closed result, and EnsureLayer, which creates the target layer in red when it is absent. Layer
 * names per kind come from SetbackZones.LayerName.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio.Pvcase
{
	public class LeafSetbackCommand
	{
		// LEAFSETBACK: turns a picked closed boundary polyline into a setback
		// zone on the layer of the chosen kind (Fence, Array or Collection).
		// With a distance of 0 the boundary itself is moved to that layer;
		// otherwise the inward-offset rings of the boundary are added there.
		[CommandMethod("LEAFSETBACK")]
		public void LeafSetback()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;
			if (doc == null) return;
			Database db = doc.Database;
			Editor ed = doc.Editor;

			using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSETBACK"))
			{
				try
				{
					PromptKeywordOptions kwOpts = new PromptKeywordOptions("\nSetback kind [Fence/Array/Collection] <Array>: ");
					kwOpts.Keywords.Add("Fence");
					kwOpts.Keywords.Add("Array");
					kwOpts.Keywords.Add("Collection");
					kwOpts.AllowNone = true;
					PromptResult kwRes = ed.GetKeywords(kwOpts);
					// Pressing Enter returns None, which keeps the Array default; only Cancel
					// aborts the command.
					if (kwRes.Status == PromptStatus.Cancel) return;
					SetbackKind kind = SetbackKind.ArraySetback;
					if (kwRes.Status == PromptStatus.OK)
					{
						// Matching ignores case, and any keyword other than Fence or Collection,
						// including Array, leaves the default kind.
						if (kwRes.StringResult.Equals("Fence", StringComparison.OrdinalIgnoreCase)) kind = SetbackKind.FenceSetback;
						else if (kwRes.StringResult.Equals("Collection", StringComparison.OrdinalIgnoreCase)) kind = SetbackKind.CollectionSetback;
					}
					string layerName = SetbackZones.LayerName(kind);

					PromptEntityOptions peo = new PromptEntityOptions("\nSelect the closed boundary LWPolyline: ");
					peo.SetRejectMessage("\nPlease select an LWPolyline.");
					// exactMatch false also accepts classes derived from Polyline.
					peo.AddAllowedClass(typeof(Polyline), exactMatch: false);
					PromptEntityResult pr = ed.GetEntity(peo);
					if (pr.Status != PromptStatus.OK) return;

					PromptDoubleOptions distOpts = new PromptDoubleOptions("\nInward setback distance (drawing units, 0 = mark boundary as-is) <0>: ") { DefaultValue = 0.0 };
					distOpts.AllowNone = true;
					distOpts.AllowNegative = false;
					distOpts.AllowZero = true;
					PromptDoubleResult srProp = ed.GetDouble(distOpts);
					if (srProp.Status == PromptStatus.Cancel) return;
					// Enter gives None and is treated as 0, the same as the default; the prompt
					// itself rejects negative input.
					double distance = srProp.Status == PromptStatus.None ? 0.0 : srProp.Value;

					using (Transaction tr = db.TransactionManager.StartTransaction())
					{
						// The layer is created inside the same transaction, so an abort before
						// Commit also undoes a newly added layer.
						EnsureLayer(tr, db, layerName, 1); // color 1 = red
						BlockTableRecord ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
						Polyline boundary = tr.GetObject(pr.ObjectId, OpenMode.ForWrite) as Polyline;
						// Returning here disposes the transaction without Commit, which aborts it,
						// so the layer creation above is rolled back too.
						if (boundary == null || boundary.NumberOfVertices < 3)
						{
							ed.WriteMessage("\nNeed an LWPolyline with at least 3 vertices.");
							return;
						}
						// An open polyline is closed in place so that area and offset treat it as
						// a ring. The change persists only if the transaction commits.
						if (!boundary.Closed) boundary.Closed = true;

						// The 1e-9 tolerance treats tiny positive entries as zero, so no
						// degenerate offset is attempted.
						if (distance <= 1e-9)
						{
							// No offset: the boundary as drawn is the setback limit.
							boundary.Layer = layerName;
							ed.WriteMessage($"\nMarked boundary as {kind} setback on {layerName}.");
						}
						else
						{
							List<Polyline> rings = OffsetInward(boundary, distance);
							// Null or empty means neither offset sign gave closed rings enclosing
							// less than the boundary. Returning aborts the transaction, including
							// the Closed change.
							if (rings == null || rings.Count == 0)
							{
								ed.WriteMessage($"\nCould not generate an inward offset at {distance:F3} (distance too " +
									"large or boundary self-intersects). Try a smaller distance, or re-run with 0 to mark the boundary as-is.");
								return;
							}
							foreach (Polyline ring in rings)
							{
								ring.Layer = layerName;
								// The rings are new, unattached objects; appending each one and
								// registering it with the transaction hands ownership to the
								// database.
								ms.AppendEntity(ring);
								tr.AddNewlyCreatedDBObject(ring, true);
							}
							ed.WriteMessage($"\nGenerated {kind} setback offset {distance:F3} inward on {layerName} " +
								$"({rings.Count} ring(s)).");
						}
						tr.Commit();
					}
					ed.WriteMessage("\nLEAFGENERATE will now keep frames inside this boundary (SetbackZones.FilterFramesInsideSetbacks).");
					Test1.Telemetry.Telemetry.TrackEvent("LEAFSETBACK", new System.Collections.Generic.Dictionary<string, string> { { "command_status", "Succeeded" } });
				}
				catch (System.Exception ex)
				{
					// Failures in the prompts or the transaction land here and are tracked as
					// Failed; the using block has already aborted any uncommitted transaction.
					ed.WriteMessage("\nLEAFSETBACK error: " + ex.Message);
					Test1.Telemetry.Telemetry.TrackEvent("LEAFSETBACK", new System.Collections.Generic.Dictionary<string, string> { { "command_status", "Failed" } });
				}
			}
		}

		// Drawing-free smoke test for the inward-offset path: builds a 100x100
		// square on layer 0, generates a 5-unit inward offset and appends the
		// inset ring to the array setback layer for visual inspection.
		[CommandMethod("LEAFSETBACKHARNESS")]
		public void LeafSetbackHarness()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;
			if (doc == null) return;
			Database db = doc.Database;
			Editor ed = doc.Editor;

			using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSETBACKHARNESS"))
			{
				try
				{
					string layerName = SetbackZones.LayerName(SetbackKind.ArraySetback);
					using (Transaction tr = db.TransactionManager.StartTransaction())
					{
						EnsureLayer(tr, db, layerName, 1);
						BlockTableRecord ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

						// The square encloses 10000. A 5-unit inset should yield one 90x90 ring
						// enclosing 8100, which OffsetInward accepts because 8100 is below 10000.
						Polyline square = new Polyline(4);
						square.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
						square.AddVertexAt(1, new Point2d(100, 0), 0, 0, 0);
						square.AddVertexAt(2, new Point2d(100, 100), 0, 0, 0);
						square.AddVertexAt(3, new Point2d(0, 100), 0, 0, 0);
						square.Closed = true;
						square.Layer = "0";
						ms.AppendEntity(square);
						tr.AddNewlyCreatedDBObject(square, true);

						const double inset = 5.0;
						List<Polyline> rings = OffsetInward(square, inset);
						int ringCount = 0;
						// A null result leaves ringCount at 0, and the message reports FAILED. The
						// square is still committed and the event is still tracked as Succeeded.
						if (rings != null)
						{
							foreach (Polyline ring in rings)
							{
								ring.Layer = layerName;
								ms.AppendEntity(ring);
								tr.AddNewlyCreatedDBObject(ring, true);
								ringCount++;
							}
						}
						tr.Commit();
						ed.WriteMessage($"\nLEAFSETBACKHARNESS: setback {(ringCount > 0 ? $"{ringCount} ring(s) generated" : "FAILED")} on {layerName}.");
					}
					Test1.Telemetry.Telemetry.TrackEvent("LEAFSETBACKHARNESS", new System.Collections.Generic.Dictionary<string, string> { { "command_status", "Succeeded" } });
				}
				catch (System.Exception ex)
				{
					ed.WriteMessage("\nLEAFSETBACKHARNESS error: " + ex.Message);
					Test1.Telemetry.Telemetry.TrackEvent("LEAFSETBACKHARNESS", new System.Collections.Generic.Dictionary<string, string> { { "command_status", "Failed" } });
				}
			}
		}

		// Tries both negative and positive offsets and picks whichever results in
		// a strictly smaller enclosed area, so the boundary's winding direction
		// does not matter.
		private static List<Polyline> OffsetInward(Polyline source, double distance)
		{
			// Magnitudes are compared throughout, so the test does not depend on the sign Area
			// reports.
			double sourceArea = Math.Abs(source.Area);
			List<Polyline> best = null;
			double bestArea = double.MaxValue;
			// Example: offsetting a 100x100 square by 5 gives a 110x110 ring (12100) for one sign
			// and a 90x90 ring (8100) for the other. Only the 8100 set passes the
			// smaller-than-source test, whatever the winding.
			foreach (double probe in new[] { -distance, distance })
			{
				DBObjectCollection offsets;
				try
				{
					// GetOffsetCurves can throw when no offset can be built at this distance, and
					// that sign is then skipped.
					offsets = source.GetOffsetCurves(probe);
				}
				catch
				{
					continue;
				}
				List<Polyline> rings = new List<Polyline>();
				double areaSum = 0;
				foreach (DBObject obj in offsets)
				{
					// An offset can split into several pieces. Only closed polylines are kept as
					// rings, their areas are summed, and other pieces are disposed.
					if (obj is Polyline p && p.Closed)
					{
						rings.Add(p);
						areaSum += Math.Abs(p.Area);
					}
					else
					{
						obj.Dispose(); // discard non-closed offset output
					}
				}
				// A sign wins only if its rings together enclose strictly less than the source and
				// less than the best so far. A replaced best and rejected rings are disposed,
				// leaving only the returned list alive.
				if (rings.Count > 0 && areaSum < sourceArea - 1e-9 && areaSum < bestArea)
				{
					if (best != null) foreach (Polyline b in best) b.Dispose();
					best = rings;
					bestArea = areaSum;
				}
				else
				{
					foreach (Polyline r in rings) r.Dispose();
				}
			}
			// Returns null when both signs threw or failed to shrink the area. Otherwise the
			// caller must append or dispose the returned rings.
			return best;
		}

		/// <summary>
		/// The layer table is upgraded to write only when the layer is missing, so an existing
		/// layer keeps its current color.
		/// </summary>
		private static void EnsureLayer(Transaction tr, Database db, string name, short colorIndex)
		{
			LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
			if (lt.Has(name)) return;
			lt.UpgradeOpen();
			LayerTableRecord ltr = new LayerTableRecord
			{
				Name = name,
				Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex),
			};
			lt.Add(ltr);
			tr.AddNewlyCreatedDBObject(ltr, true);
		}
	}
}
