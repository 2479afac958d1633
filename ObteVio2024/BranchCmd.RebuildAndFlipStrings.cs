using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Diagnostics;
using ObteVio.PanelGroups;
using ObteVio.SysUpgrade;
using ObteVio.Utilities;
using Stringer;
using System;
using System.Collections.Generic;
using System.Linq;
using Test1.Modules.API;
using Test1.Telemetry;
using ApplicationDbl = Autodesk.AutoCAD.ApplicationServices.Application;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
	public partial class BranchCmd : AcadCommandBase
	{
	private List<ModuleRect> GetModuleRectsForPlacement(Transaction tr, ISet<string> placementLayers = null)
	{
		// Keep module collection aligned with add-all placement:
		// 1) accept LWPOLYLINE panels (not only blocks),
		// 2) tolerate bracket-suffixed handles (for example "1ABC[0]:1ABD[0]"),
		// 3) emit unrotated rectangle fallback when module block is unavailable.
		var moduleRects = new List<ModuleRect>();
		var panelCache = new Dictionary<string, Dictionary<string, Rectangle>>(StringComparer.OrdinalIgnoreCase);
		var addedHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		int groupCount = 0;
		int noDataGroups = 0;
		int noPanelDef = 0;
		int handleCount = 0;
		int plainOk = 0;
		int plainNull = 0;
		int compositeOk = 0;
		int compositeNull = 0;
		int addedMatches = 0;
		int matrixMatches = 0;
		var panelGroupBlocks = GetAllPanelGroupBlocks(tr);
		foreach (var blockId in panelGroupBlocks)
		{
			groupCount++;
			// Snapshot the layer of every panel-group block, not just those with
			// resolvable panels. ADDALLINVERTERS judges "is there at least one
			// panel in this placement area" mostly from the modules it placed.
			// A group whose panels fail to resolve contributes zero module
			// rects, so without a layer snapshot it was invisible to the
			// emptiness check, and inverters could be added even though a
			// panel group sat right there.
			if (placementLayers != null)
			{
				try
				{
					var groupEntity = tr.GetObject(blockId, OpenMode.ForRead) as Entity;
					if (groupEntity != null)
						placementLayers.Add(groupEntity.Layer);
				}
				catch { /* skip unreadable group */ }
			}
			var pgdata = ReadBlockGroupData(tr, blockId);
			if (pgdata?.panelGroupJson == null)
			{
				noDataGroups++;
				continue;
			}
			if (pgdata.panelDef == null)
			{
				noPanelDef++;
			}
			var installationDesign = pgdata.panelGroupJson.InstallationDesign;
			var panelDef = pgdata.panelDef;

			// Use the loaded matrix, not MatrixHandles: composite panel handles are
			// xdata keys, not INSERT entity handles, so resolving MatrixHandles
			// yields zero panels for array-created composites.
			var matrixPanelLabels = (pgdata.matrixJson?.Rows)?
				.Where(row => row.Panels != null)
				.SelectMany(row => row.Panels)
				.Where(panel => panel != null && panel.Code == 1)
				.Select(panel => panel.Id)
				.ToList();
			var addedPanelHandles = pgdata.panelGroupJson.AddedPanelHandlesList as IEnumerable<string>;
			var nativePanelHandles = pgdata.panelGroupJson.PanelHandlesList as IEnumerable<string>;

			// Shared membership rule with PROBLEMS and repair: PanelHandles are
			// native entries unconditionally, filtered only by delete tombstones.
			var membershipHandles = PanelGroupMergePlanner.PlacementMembership(
				pgdata.panelGroupJson.PanelHandlesList,
				pgdata.panelGroupJson.AddedPanelHandlesList,
				matrixPanelLabels);
			var addedPanelHandleSet = new HashSet<string>(addedPanelHandles ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
			var nativePanelHandleSet = new HashSet<string>(nativePanelHandles ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

			foreach (var handle in membershipHandles)
			{
				// Counters are bumped only on first sight; a handle in neither the added nor the
				// native list came only from the matrix labels.
				if (addedHandles.Add(handle))
				{
					handleCount++;
					if (addedPanelHandleSet.Contains(handle))
						addedMatches++;
					else if (!nativePanelHandleSet.Contains(handle))
						matrixMatches++;
				}
				else
				{
					continue; // already processed (shared panel)
				}

				bool isComposite = HandleResolver.IsCompositeHandle(handle);
				Panel panel = isComposite
					? ResolveCompositePanel(tr, handle, pgdata, panelCache)
					: CreatePanelForSearch(tr, handle, pgdata);

				if (isComposite)
				{
					if (panel != null) compositeOk++; else compositeNull++;
				}
				else if (panel != null)
				{
					plainOk++;
				}
				else
				{
					plainNull++;
				}

				// Diagnostic: name why a member handle resolved to no panel
				// (only the first few are reported).
				if (panel == null && (plainNull + compositeNull) <= 3)
				{
					try
					{
						string detail;
						try
						{
							if (isComposite)
							{
								string childH, containerH;
								if (!HandleResolver.TrySplitComposite(handle, out containerH, out childH))
								{
									detail = "split=no";
								}
								else
								{
									var ci = HandleResolver.GetObjectIdFromHandle(mDb, childH);
									var oi = HandleResolver.GetObjectIdFromHandle(mDb, containerH);
									var childObj = ci.IsNull ? null : tr.GetObject(ci, OpenMode.ForRead);
									// Read the container independently of its child.
									var containerObj = oi.IsNull ? null : tr.GetObject(oi, OpenMode.ForRead);

									// Owner test: the child belongs to the container's block definition.
									var e = childObj as Entity;
									// A composite handle resolves when the child entity's owner is
									// the block definition the container references;
									// owner_match=false means the pair splits but does not nest.
									var inv = containerObj as BlockReference;
									bool ownerMatch = e != null && inv != null
										&& e.OwnerId == inv.BlockTableRecord;

									detail = $"child={childObj?.GetType().Name ?? "missing"} " +
											 $"container={containerObj?.GetType().Name ?? "missing"} " +
											 $"owner_match={(ownerMatch ? "true" : "false")}";
								}
							}
							else
							{
								var oid = GetObjectIdFromHandle(mDb, handle);
								var obj = oid.IsNull ? null : tr.GetObject(oid, OpenMode.ForRead);
								detail = $"object={obj?.GetType().Name ?? "missing"} panel_def=" +
										 (pgdata.panelDef != null ? "set" : "null");
							}
						}
						catch (System.Exception ex)
						{
							detail = $"error:{ex.GetType().Name}";
						}
						mWriter.WriteMessage(
							$"\nAddAllInverters: placement module unresolved handle={handle} kind={(isComposite ? "composite" : "plain")} detail={detail}");
					}
					catch { }
				}

				if (panel != null)
				{
					// Track the panel's own layer. For composite arrays,
					// fall back to the layers of the handle's parts.
					if (placementLayers != null)
					{
						try
						{
							// A panel built from the rectangle cache carries a null mId, so its
							// layer is taken from each colon-separated part of the handle instead.
							if (!panel.mId.IsNull)
							{
								var panelEnt = tr.GetObject(panel.mId, OpenMode.ForRead) as Entity;
								if (panelEnt != null) placementLayers.Add(panelEnt.Layer);
							}
							else
							{
								foreach (string h in handle.Split(new[] { ':' }))
								{
									var ci = HandleResolver.GetObjectIdFromHandle(mDb, h);
									var child = ci.IsNull ? null : tr.GetObject(ci, OpenMode.ForRead) as Entity;
									if (child != null) placementLayers.Add(child.Layer);
								}
							}
						}
						catch { }
					}
					// A group counted in noPanelDef can still reach here if CreatePanelForSearch
					// resolved it through the rectangle cache; it has no dimensions to add.
					if (panelDef != null)
					moduleRects.Add(new ModuleRect(
						panel.mCentrePt.X,
						panel.mCentrePt.Y,
						panelDef.ColumnDimension(installationDesign),
						panelDef.RowDimension(installationDesign),
						panel.mAngle));
				}
			}
		}
		try
		{
			mWriter.WriteMessage(
				$"\nAddAllInverters: placement modules groups={groupCount} no_group_data={noDataGroups} no_panel_def={noPanelDef} handles={handleCount} plain_ok={plainOk} plain_null={plainNull} composite_ok={compositeOk} composite_null={compositeNull} rects={moduleRects.Count} added={addedMatches} matrix_only={matrixMatches}");
		}
		catch { }
		return moduleRects;
	}

	/// <summary>
	/// Builds a search Panel for a plain handle: a block reference or LWPOLYLINE when the group has
	/// a panelDef, otherwise the cached rectangle. Any exception yields null, so callers treat
	/// failure and absence alike.
	/// </summary>
	private Panel CreatePanelForSearch(
		Transaction tr,
		string handle,
		PanelGroupData pgdata)
	{
		if (tr == null || string.IsNullOrWhiteSpace(handle))
		{
			return null;
		}

		try
		{
			string baseHandle = handle;
			// Only the part before the first colon names the entity; for example "1ABC[0]:1ABD[0]"
			// looks up "1ABC[0]".
			int suffixIndex = handle.IndexOf(':');
			if (suffixIndex >= 0)
				baseHandle = handle.Substring(0, suffixIndex);

			ObjectId panelId = GetObjectIdFromHandle(mDb, baseHandle);
			if (panelId != ObjectId.Null)
			{
				DBObject panelObj = tr.GetObject(panelId, OpenMode.ForRead);

				BlockReference blockRef = panelObj as BlockReference;
				if (blockRef != null && pgdata.panelDef != null)
					return new Panel(blockRef, pgdata.panelDef);

				Polyline panelPolyline = panelObj as Polyline;
				if (panelPolyline != null && pgdata.panelDef != null)
					return new Panel(panelPolyline, pgdata.panelDef, pgdata.panelGroupJson.InstallationDesign);
			}

			// Fall back to the rectangle cache, keyed by lower-case handle
			string rectangleKey = handle.ToLower();
			if (mRectangleDictionary != null && mRectangleDictionary.ContainsKey(rectangleKey))
				return new Panel(mRectangleDictionary[rectangleKey], pgdata.panelGroupJson.InstallationDesign);
		}
		catch
		{
		}

		return null;
	}

	/// <summary>
	/// Returns model-space INSERTs whose extension dictionary holds a LEAF-PANELGROUP entry; when
	/// SelectAll finds nothing or fails, the list is empty.
	/// </summary>
	private List<ObjectId> GetAllPanelGroupBlocks(Transaction tr)
	{
		List<ObjectId> panelGroupBlocks = new List<ObjectId>();

		// Select all block references in model space
		TypedValue[] filter = new TypedValue[]
		{
			new TypedValue((int)DxfCode.Operator, "<AND"),
			new TypedValue((int)DxfCode.Start, "INSERT"),
			new TypedValue((int)DxfCode.LayoutName, "Model"),
			new TypedValue((int)DxfCode.Operator, "AND>")
		};

		SelectionResult res = mPrompt.SelectAll(filter);
		if (res.Status != PromptResultStatus.OK)
		{
			return panelGroupBlocks;
		}

		foreach (ObjectId objId in res.ObjectIds)
		{
			try
			{
				BlockReference blockRef = tr.GetObject(objId, OpenMode.ForRead) as BlockReference;
				if (blockRef != null && blockRef.ExtensionDictionary != ObjectId.Null &&
					tr.GetObject(blockRef.ExtensionDictionary, OpenMode.ForRead) is DBDictionary dict &&
					dict.Contains("LEAF-PANELGROUP"))
				{
					panelGroupBlocks.Add(objId);
				}
			}
			catch
			{
				// Skip blocks that can't be read (including a stale/erased reference)
			}
		}

		return panelGroupBlocks;
	}

	[CommandMethod("STRINGREBUILD")]
	public static void RebuildStringPanelAssociationsCommand()
	{
		new BranchCmd(false).RebuildStringPanelAssociations();
	}

	public void RebuildStringPanelAssociations()
	{
		using (Telemetry.BeginCommandScope("STRINGREBUILD"))
		{
		try
		{
			// Build a selection prompt with ALL keyword option
			// When user presses Enter with no selection, it returns Keyword with "ALL"
			SelectionPromptOptions pso = new SelectionPromptOptions();
			pso.MessageForAdding = "\nSelect strings to rebuild or type ALL (or Enter for all): ";
			pso.Keywords.Add("ALL");

			TypedValue[] filter = new TypedValue[]
			{
				new TypedValue((int)DxfCode.Start, "LWPOLYLINE")
			};

			SelectionResult res = mPrompt.GetSelection(pso, filter);
			List<ObjectId> targetIds = new List<ObjectId>();

			// Only Cancel stops the command; OK uses the picked polylines, and every other status
			// (ALL keyword or Enter with nothing picked) processes every string.
			if (res.Status == PromptResultStatus.Cancel)
			{
				mWriter.WriteMessage("\nSTRINGREBUILD cancelled.");
				return;
			}
			else if (res.Status == PromptResultStatus.OK)
			{
				// User selected specific entities
				targetIds.AddRange(res.ObjectIds);
			}
			else if (res.Status == PromptResultStatus.Keyword)
			{
				// User typed/pressed ALL keyword - process all strings
				var allStrings = GetStrings(true);
				targetIds.AddRange(allStrings.Select(c => c.mPolylineObjectId).ToList());
			}
			else
			{
				// Enter with no selection - treat as ALL
				var allStrings = GetStrings(true);
				targetIds.AddRange(allStrings.Select(c => c.mPolylineObjectId).ToList());
			}

			int rebuilt = 0;
			int skipped = 0;

			using (Transaction tr = mDb.TransactionManager.StartTransaction())
			{
				// Panels and the search index are built once per run, before the loop, and are
				// shared by all target strings.
				List<Panel> allPanels = GetAllPanelsForSearch(tr);
				var grid = BuildPanelSearchIndex(allPanels, 1.0); // 1mm tolerance

				foreach (ObjectId plId in targetIds)
				{
					// Opened for write because the XData is replaced below; picked non-string
					// polylines are then dropped by the cable-type check.
					Polyline pl = tr.GetObject(plId, OpenMode.ForWrite) as Polyline;
					if (pl == null) continue;

					// Re-create Cable object to safely get XData and vertices
					Cable c = CreateCableFromPolyline(pl);
					if (c == null || c.mCableData.mCableType != AppConstants.String) continue;

					// Vertices
					List<(double X, double Y)> vertices = new List<(double X, double Y)>();
					for (int i = 0; i < pl.NumberOfVertices; i++)
					{
						Point2d pt = pl.GetPoint2dAt(i);
						vertices.Add((pt.X, pt.Y));
					}

					// Match the vertices against the panel search index; skip strings that cannot be matched
					if (!StringRebuildMatch.TryMatch(vertices, (x, y) => FindPanelNearPoint(new Point2d(x, y), 1.0, grid)?.mHandle, out List<string> refs))
					{
						skipped++;
						continue;
					}

					// Update XData with the matched panel references, keeping the order chosen against the existing ones
					CableXData cx = new CableXData((pl.GetXDataForApplication("LEAF")));
					// The old handle list is passed so the new list can keep its existing ordering
					// where it still applies.
					refs = StringRebuildOrder.Choose(cx.mPanelHandles, refs);

					cx.mPanelHandles = refs;
					// mNumPanels is stored as text and must track the list length; for example
					// three matched panels store "3".
					cx.mNumPanels = refs.Count.ToString();

					pl.XData = cx.BuildResultBufferPanels();
					rebuilt++;
				}

				// All strings are committed together; an exception before this point rolls back
				// every change of the run.
				tr.Commit();
			}

			string message = $"Rebuilt panel associations for {rebuilt} string(s)";
			if (skipped > 0)
			{
				message += $"; skipped {skipped}";
			}
			mWriter.WriteMessage("\n" + message);
			CommandOutcomeReporter.Track(CommandOutcome.Success(
				"STRINGREBUILD",
				"STRINGREBUILD rebuilt panel associations.",
				$"{message}.",
				new Dictionary<string, int>
				{
					{ "strings_rebuilt", rebuilt },
					{ "strings_skipped", skipped }
				}));
		}
		catch (System.Exception ex)
		{
			mWriter.WriteMessage(ErrorLogger.LogAndSummarize(ex, "BranchCmd.RebuildStringPanelAssociations"));
		}
		}
	}

	/// <summary>
	/// Reverses a string's direction by swapping its endpoint blocks' positions and the From/To
	/// handles, leaving the polyline vertices untouched.
	/// </summary>
	public void FlipString()
	{
		// Select polyline or any part of string (label, endpoint block...)
		EntityPickOptions peo = new EntityPickOptions();
		peo.Message = "\nSelect string to flip (polyline, endpoint, or label): ";
		peo.RejectMessage = "\nMust be a polyline, block, or text.";
		peo.AllowedClasses.Add(new AllowedEntityClass(typeof(Polyline), true));
		peo.AllowedClasses.Add(new AllowedEntityClass(typeof(BlockReference), true));
		peo.AllowedClasses.Add(new AllowedEntityClass(typeof(MText), true));

		EntityPickResult targetEntity = mPrompt.GetEntity(peo);

		if (targetEntity.Status != PromptResultStatus.OK)
		{
			mWriter.WriteMessage("\nCommand cancelled.");
			return;
		}

		// Resolve entity to string
		ObjectId cableId;
		// A separate read transaction only resolves the picked entity, which may be a label or an
		// endpoint, to the cable's polyline id.
		using (Transaction tx = mDb.TransactionManager.StartTransaction())
		{
			Entity entity = tx.GetObject(targetEntity.ObjectId, OpenMode.ForRead) as Entity;

			// Use ResolveCableFromEntity to handle proxies (Block proxies, etc.)
			Cable c = ResolveCableFromEntity(tx, entity);

			// The type test here ignores case and culture-sensitive casing, unlike the exact
			// AppConstants.String comparison used in STRINGREBUILD.
			if (c == null || c.mCableData == null || !c.mCableData.mCableType.Equals("String", StringComparison.CurrentCultureIgnoreCase))
			{
				mWriter.WriteMessage("\nSelected entity is not part of a valid string.");
				tx.Commit();
				return;
			}

			cableId = c.mPolylineObjectId;
			tx.Commit();
		}

		using (Transaction trans = mDb.TransactionManager.StartTransaction())
		{
			try
			{
				// 1. Get Cable Polyline
				Polyline cablePolyline = trans.GetObject(cableId, OpenMode.ForWrite) as Polyline;

				if (cablePolyline == null)
				{
					mWriter.WriteMessage("\nSelected entity is not a polyline.");
					return;
				}

				// 2. Read XData
				CableXData cableXData = new CableXData(cablePolyline.GetXDataForApplication("LEAF"));

				if (!cableXData.mValid)
				{
					mWriter.WriteMessage("\nSelected polyline is not a valid string.");
					return;
				}

				// 3. Check Constraints: Reject if both ends are StringStart
				bool fromIsStringStart = false;
				bool toIsStringStart = false;

				if (!string.IsNullOrEmpty(cableXData.mFromHandle))
				{
					ObjectId fromId = GetObjectIdFromHandle(mDb, cableXData.mFromHandle);
					if (fromId != ObjectId.Null)
					{
						BlockReference fromBlock = trans.GetObject(fromId, OpenMode.ForRead) as BlockReference;
						if (fromBlock != null)
						{
							BlockTableRecord fromBlockDef = trans.GetObject(fromBlock.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
							if (fromBlockDef != null && fromBlockDef.Name == "StringStart")
								fromIsStringStart = true;
						}
					}
				}

				if (!string.IsNullOrEmpty(cableXData.mToHandle))
				{
					ObjectId toId = GetObjectIdFromHandle(mDb, cableXData.mToHandle);
					if (toId != ObjectId.Null)
					{
						BlockReference toBlock = trans.GetObject(toId, OpenMode.ForRead) as BlockReference;
						if (toBlock != null)
						{
							BlockTableRecord toBlockDef = trans.GetObject(toBlock.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
							if (toBlockDef != null && toBlockDef.Name == "StringStart")
								toIsStringStart = true;
						}
					}
				}

				// Two StringStart ends cannot be swapped meaningfully; one StringStart at either
				// end is still allowed.
				if (fromIsStringStart && toIsStringStart)
				{
					mWriter.WriteMessage("\nFlip is not supported for strings with 'Along Segment' labels.");
					return;
				}

				// 4. Flip Geometry
				// Do NOT reverse vertexes geometrically.
				// Just swap the endpoint blocks and their positions.
				mWriter.WriteMessage("\nFlipping string...");

				BlockReference fromBlockRef = null;
				BlockReference toBlockRef = null;

				// Get Blocks
				if (!string.IsNullOrEmpty(cableXData.mFromHandle))
				{
					ObjectId fromId = GetObjectIdFromHandle(mDb, cableXData.mFromHandle);
					if (fromId != ObjectId.Null) fromBlockRef = trans.GetObject(fromId, OpenMode.ForWrite) as BlockReference;
				}
				if (!string.IsNullOrEmpty(cableXData.mToHandle))
				{
					ObjectId toId = GetObjectIdFromHandle(mDb, cableXData.mToHandle);
					if (toId != ObjectId.Null) toBlockRef = trans.GetObject(toId, OpenMode.ForWrite) as BlockReference;
				}

				// Positions and the label move only when both endpoint blocks resolve; otherwise
				// only the XData handles and panel order are flipped.
				if (fromBlockRef != null && toBlockRef != null)
				{
					// Swap Positions
					Point3d fromPos = fromBlockRef.Position;
					Point3d toPos = toBlockRef.Position;

					// Determine if these are Start/End markers or Inverters
					BlockTableRecord fromDef = trans.GetObject(fromBlockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
					BlockTableRecord toDef = trans.GetObject(toBlockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;

					bool fromIsStringEnd = fromDef != null && fromDef.Name.StartsWith("StringEnd_");
					bool toIsStringEnd = toDef != null && toDef.Name.StartsWith("StringEnd_");

					// Calculate Delta to move associated text
					Vector3d delta;
					// The label follows the StringEnd_ marker; for example with from at (0,0) and
					// to at (10,0), a StringEnd_ from block gives delta (10,0), moving the label
					// along with it.
					if (fromIsStringEnd) delta = (toPos - fromPos); // StringEnd stays at string end
					else if (toIsStringEnd) delta = (fromPos - toPos); // StringEnd is the 'to' block
					else delta = new Vector3d(0, 0, 0);

					// Move Blocks
					// We swap positions: From moves to To, To moves to From
					// This effectively flips the connectivity direction
					fromBlockRef.Position = toPos;
					toBlockRef.Position = fromPos;

					// Move Associated Text (circuit label)
					if (!string.IsNullOrEmpty(cableXData.mCircuitTextHandle))
					{
						ObjectId textId = GetObjectIdFromHandle(mDb, cableXData.mCircuitTextHandle);
						if (textId != ObjectId.Null)
						{
							MText textObj = trans.GetObject(textId, OpenMode.ForWrite) as MText;
							if (textObj != null)
							{
								textObj.Location = textObj.Location + delta;
							}
						}
					}
				}

				// 5. Update XData (Swap From/To)
				string oldFrom = cableXData.mFromHandle;
				// After a position swap each handle already names the block on its new end, so the
				// handles are swapped only when the blocks were not moved.
				if (fromBlockRef == null || toBlockRef == null)
				{
					cableXData.mFromHandle = cableXData.mToHandle;
					cableXData.mToHandle = oldFrom;
				}

				// 6. Update PanelHandles order (Reverse)
				if (cableXData.mPanelHandles != null && cableXData.mPanelHandles.Count > 0)
				{
					// Reversing keeps the panel order consistent with the new From-to-To
					// direction.
					cableXData.mPanelHandles.Reverse();
				}

				// 7. Save XData
				cablePolyline.XData = cableXData.BuildResultBufferPanels();

				trans.Commit();
				mWriter.WriteMessage("\nString flipped successfully.");

				// Regen to show changes
				mPrompt.Regen();
			}
			catch (System.Exception ex)
			{
				mWriter.WriteMessage("\nError flipping string: " + ex.Message);
				Telemetry.TrackException(ex, "BranchCmd.FlipString");
				// Abort undoes the position, label and XData changes made before the failure.
				trans.Abort();
			}
		}
	}


	/// <summary>
	/// Check if a block reference has a LEAF-PANELGROUP entry in its extension dictionary.
	/// IMPORTANT: Only checks extension dictionary, NOT XDATA.
	/// </summary>
	private static bool HasLeafPanelGroupXRecord(Transaction tr, BlockReference blockRef)
	{
		if (tr == null || blockRef == null || blockRef.ExtensionDictionary == ObjectId.Null)
			return false;

		try
		{
			DBDictionary extDict = tr.GetObject(blockRef.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
			return extDict != null && extDict.Contains("LEAF-PANELGROUP");
		}
		catch
		{
			return false;
		}
	}
	}
}
