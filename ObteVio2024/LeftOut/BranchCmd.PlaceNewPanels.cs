/*
 * Adds panels to an existing panel group block by inferring its grid from the panels already in
 * it. The method reads the group's panels, which are block references or polylines, from the
 * stored handle list. It sorts their centres into rows and columns by signed distance to two lines
 * through the array midpoint, then derives step vectors and spacings from adjacent occupied cells.
 * An interactive loop draws green circles at free cells next to occupied ones and places a panel
 * of the same kind at the cell nearest each click. Marking that cell occupied lets later rounds
 * grow from it. Afterwards the handle list is rewritten, the old block is erased, class fields and
 * matrix data are updated, and a new block is built; ResolveAutoFillStringLength separately
 * resolves the panels-per-string value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Stringer;
using Newtonsoft.Json;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using O = Autodesk.AutoCAD.Runtime.Exception;
using DB = Autodesk.AutoCAD.DatabaseServices;
using Obtevio.Core;
using Microsoft.VisualBasic;

using Exception = System.Exception;

namespace ObteVio
{
	public partial class BranchCmd: AcadCommandBase
	{
		/// <summary>
		/// Places new panels into an existing block group at positions
		/// that match the existing grid spacing. Shows green indicator circles at available
		/// positions; user clicks to place panels one at a time.
		/// The block is rebuilt to include the new panels.
		/// </summary>
		private void PlaceNewPanelsInGroup(Transaction tr, PanelGroupData pgdata)
		{
			// ---- Step 1: Collect existing panels to compute grid ----
			List<Panel> existingPanels = new List<Panel>();
			string layerName = null;
			double existingRotation = 0.0;
			ObjectId existingBlockId = ObjectId.Null;
			bool existingIsBlock = false;

			foreach (string handle in pgdata.panelGroupJson.PanelHandlesList)
			{
				// Entries containing ':' are not panels to measure; they are kept unchanged when
				// the handle list is rebuilt after placement.
				if (handle.Contains(":")) continue;
				ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
				if (objId == ObjectId.Null) continue;

				Entity ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
				BlockReference br = ent as BlockReference;
				Polyline plPoly = ent as Polyline;

				Panel pt = null;
				if (br != null)
				{
					pt = new Panel(br, pgdata.panelDef);
					// Only the first resolvable entity sets layer and rotation, and only a block
					// there sets the block definition, so it alone decides whether new panels are
					// blocks or polylines.
					if (layerName == null)
					{
						layerName = br.Layer;
						existingRotation = br.Rotation;
						existingBlockId = br.BlockTableRecord;
						existingIsBlock = true;
					}
				}
				else if (plPoly != null)
				{
					pt = new Panel(plPoly, pgdata.panelDef, mInstallationDesign);
					if (layerName == null)
					{
						layerName = plPoly.Layer;
						existingRotation = pt.mAngle;
					}
				}
				if (pt != null)
					existingPanels.Add(pt);
			}

			// With fewer than two panels no spacing can be measured, so the command ends with
			// nothing changed.
			if (existingPanels.Count < 2)
			{
				mWriter.WriteMessage("\nNeed at least 2 panels to determine grid spacing.");
				return;
			}

			// ---- Step 2: Compute grid parameters ----
			double minX = existingPanels.Min(p => p.mCentrePt.X);
			double maxX = existingPanels.Max(p => p.mCentrePt.X);
			double minY = existingPanels.Min(p => p.mCentrePt.Y);
			double maxY = existingPanels.Max(p => p.mCentrePt.Y);

			Point2d arrayMidpoint = new Point2d(
				(minX + maxX) / 2.0,
				(minY + maxY) / 2.0);

			// Extending each reference line by the full diagonal plus 100 keeps every centre's
			// perpendicular foot inside the finite segments, so GetDistanceTo measures
			// perpendicular distance.
			double diagLen = new Point2d(minX, minY).GetDistanceTo(new Point2d(maxX, maxY));
			double extendLen = diagLen + 100;

			double rowAngle = pgdata.rowAngle;
			Point2d lowerX = arrayMidpoint.Polar(rowAngle + Math.PI, extendLen);
			Point2d upperX = arrayMidpoint.Polar(rowAngle, extendLen);
			Point2d prevY = arrayMidpoint.Polar(rowAngle - Math.PI / 2.0, extendLen);
			Point2d nextY = arrayMidpoint.Polar(rowAngle + Math.PI / 2.0, extendLen);

			LineSegment2d psLines = new LineSegment2d(lowerX, upperX);
			LineSegment2d psCols = new LineSegment2d(prevY, nextY);

			double tol = mDrawingProperties.Default.AlignmentTolerance;

			// ---- Step 3: Compute distances and cluster into indices ----
			Dictionary<double, List<Panel>> dictX = new Dictionary<double, List<Panel>>();
			Dictionary<double, List<Panel>> dictY = new Dictionary<double, List<Panel>>();

			foreach (Panel p in existingPanels)
			{
				// Each distance is multiplied by the FindSide result, and the column distance is
				// also negated, so panels on opposite sides of a line get different values.
				p.mDistanceToXaxis = psLines.GetDistanceTo(p.mCentrePt) * p.mCentrePt.FindSide(psLines);
				p.mDistanceToYaxis = psCols.GetDistanceTo(p.mCentrePt) * p.mCentrePt.FindSide(psCols) * -1;

				bool added = false;
				// A panel joins the first cluster whose key is within tol, and the key stays the
				// first member's distance, not an average. With tol 0.1, distances 0.0, 0.05 and
				// 2.0 give two clusters keyed 0.0 and 2.0.
				foreach (var kvp in dictX)
				{
					if (DoubleExtensions.vClose(p.mDistanceToXaxis, kvp.Key, tol))
					{
						kvp.Value.Add(p);
						added = true;
						break;
					}
				}
				if (!added) dictX.Add(p.mDistanceToXaxis, new List<Panel> { p });

				added = false;
				foreach (var kvp in dictY)
				{
					if (DoubleExtensions.vClose(p.mDistanceToYaxis, kvp.Key, tol))
					{
						kvp.Value.Add(p);
						added = true;
						break;
					}
				}
				if (!added) dictY.Add(p.mDistanceToYaxis, new List<Panel> { p });
			}

			// ---- Step 4: Build grid array to infer spacing and available positions ----
			List<double> sortedX = new List<double>(dictX.Keys);
			sortedX.Sort();

			List<double> sortedY = new List<double>(dictY.Keys);
			sortedY.Sort();
			sortedY.Reverse();

			int numRows = sortedX.Count;
			int numCols = sortedY.Count;

			Panel[,] array = new Panel[numRows, numCols];

			foreach (Panel p in existingPanels)
			{
				// A panel without both indices is left out of the array and therefore out of the
				// occupied set.
				int? ri = FindPanelPositionInArray(p, sortedX, dictX);
				int? ci = FindPanelPositionInArray(p, sortedY, dictY);
				if (ri.HasValue && ci.HasValue)
				{
					array[ri.Value, ci.Value] = p;
					p.mRowIndex = ri.Value;
					p.mColIndex = ci.Value;
				}
			}

			// ---- Step 5: Compute spacing vectors ----
			Vector2d rowStep = Vector2d.YAxis; // column direction (between rows)
			Vector2d colStep = Vector2d.XAxis; // row direction (between columns)
			double rowSpacing = 0;
			double colSpacing = 0;
			bool foundRowStep = false;
			bool foundColStep = false;
			Panel anchor = null;
			int anchorRow = 0, anchorCol = 0;

			// The anchor is the first occupied cell in row-major order. Each step comes from the
			// first occupied pair that is adjacent along that axis, and the outer loop stops once
			// both steps and the anchor are known.
			for (int r = 0; r < numRows && (!foundRowStep || !foundColStep || anchor == null); r++)
			{
				for (int c = 0; c < numCols; c++)
				{
					if (array[r, c] == null) continue;
					if (anchor == null)
					{
						anchor = array[r, c];
						anchorRow = r;
						anchorCol = c;
					}
					if (!foundColStep && c + 1 < numCols && array[r, c + 1] != null)
					{
						Vector2d diff = array[r, c + 1].mCentrePt - array[r, c].mCentrePt;
						colSpacing = diff.Length;
						// A zero-length difference (coincident centres) is ignored so that no
						// division by zero occurs.
						if (colSpacing > 0)
						{
							colStep = diff / colSpacing;
							foundColStep = true;
						}
					}
					if (!foundRowStep && r + 1 < numRows && array[r + 1, c] != null)
					{
						Vector2d diff = array[r + 1, c].mCentrePt - array[r, c].mCentrePt;
						rowSpacing = diff.Length;
						if (rowSpacing > 0)
						{
							rowStep = diff / rowSpacing;
							foundRowStep = true;
						}
					}
				}
			}

			// Fallback: use perpendicular or panel dimensions
			if (!foundRowStep && foundColStep)
			{
				// When only one direction was measured, the other is its perpendicular and its
				// spacing comes from the panel definition. If neither was measured, for example
				// with panels only in cells (0,0) and (1,1), both spacings stay 0 and the check
				// below stops the command.
				rowStep = new Vector2d(-colStep.Y, colStep.X);
				rowSpacing = pgdata.panelDef.RowDimension(mInstallationDesign);
			}
			else if (!foundColStep && foundRowStep)
			{
				colStep = new Vector2d(rowStep.Y, -rowStep.X); // row dir = perpendicular to column dir
				colSpacing = pgdata.panelDef.ColumnDimension(mInstallationDesign);
			}

			if (rowSpacing <= 0 || colSpacing <= 0 || anchor == null)
			{
				mWriter.WriteMessage("\nCould not determine panel spacing from group.");
				return;
			}

			// ---- Step 6: Build occupied set ----
			HashSet<string> occupied = new HashSet<string>();
			// Cells are keyed as "row,col" strings, for example "2,3", so parsing and neighbour
			// lookups share one format.
			for (int r = 0; r < numRows; r++)
				for (int c = 0; c < numCols; c++)
					if (array[r, c] != null)
						occupied.Add(r + "," + c);

			// ---- Step 7: Interactive placement loop ----
			BlockTableRecord btr = tr.GetObject(mDb.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
			List<Panel> newPanels = new List<Panel>();
			List<ObjectId> previewIds = new List<ObjectId>();
			bool placing = true;
			// Paired offsets give the four orthogonal neighbours: up, down, left and right.
			int[] offsetRows = new int[] { -1, 1, 0, 0 };
			int[] offsetCols = new int[] { 0, 0, -1, 1 };

			mWriter.WriteMessage("\nClick near a green marker to place a panel. Press Enter or Esc to finish.");

			while (placing)
			{
				// Clear previous green circle previews
				foreach (ObjectId pid in previewIds)
				{
					Entity old = tr.GetObject(pid, OpenMode.ForWrite) as Entity;
					if (old != null && !old.IsErased) old.Erase();
				}
				previewIds.Clear();

				// Find available positions (adjacent to occupied, not occupied)
				HashSet<string> candidates = new HashSet<string>();
				// Candidates are the free orthogonal neighbours of every occupied cell. Indices
				// are not limited to the original array, so from "0,0" the cells "-1,0" and "0,-1"
				// are offered. The set removes duplicates.
				foreach (string key in occupied)
				{
					string[] parts = key.Split(',');
					int cr = int.Parse(parts[0]);
					int cc = int.Parse(parts[1]);
					for (int d = 0; d < 4; d++)
					{
						string newKey = (cr + offsetRows[d]) + "," + (cc + offsetCols[d]);
						if (!occupied.Contains(newKey))
							candidates.Add(newKey);
					}
				}

				// Convert grid positions to world coordinates and draw green circles
				List<int[]> gridPositions = new List<int[]>();
				List<Point2d> worldPositions = new List<Point2d>();

				foreach (string key in candidates)
				{
					string[] parts = key.Split(',');
					int r = int.Parse(parts[0]);
					int c = int.Parse(parts[1]);
					// Each cell's position is the anchor centre plus whole multiples of the two
					// steps. Anchor cell (0,0), rowSpacing 2 and colSpacing 1 put cell (-1,2) at
					// the anchor minus 2·rowStep plus 2·colStep.
					Point2d worldPt = anchor.mCentrePt
						+ (r - anchorRow) * rowSpacing * rowStep
						+ (c - anchorCol) * colSpacing * colStep;

					gridPositions.Add(new int[] { r, c });
					worldPositions.Add(worldPt);
				}

				if (gridPositions.Count == 0)
				{
					mWriter.WriteMessage("\nNo valid placement positions found.");
					break;
				}

				// Draw green circle indicators at each available position
				double circleRadius = Math.Min(pgdata.panelDef.mWidth, pgdata.panelDef.mHeight) * 0.25;
				for (int i = 0; i < worldPositions.Count; i++)
				{
					Point2d pt = worldPositions[i];
					Circle cir = new Circle(new Point3d(pt.X, pt.Y, 0), Vector3d.ZAxis, circleRadius);
					cir.ColorIndex = 3; // green
					btr.AppendEntity(cir);
					tr.AddNewlyCreatedDBObject(cir, true);
					previewIds.Add(cir.Id);
				}

				// Prompt user to click near a marker
				PointPromptOptions ppo = new PointPromptOptions
				{
					Message = string.Format("\nClick to place panel ({0} placed, {1} positions) [Enter to finish]: ",
						newPanels.Count, gridPositions.Count)
				};
				// AllowNone makes Enter return None, which ends the loop like Esc.
				ppo.AllowNone = true;

				PointPromptResult ppr = mPrompt.GetPoint(ppo);

				if (ppr.Status == PromptResultStatus.Cancel || ppr.Status == PromptResultStatus.None)
				{
					placing = false;
				}
				else if (ppr.Status == PromptResultStatus.OK)
				{
					Point2d clickPt = new Point2d(ppr.Value.X, ppr.Value.Y);

					// Find nearest available position
					double bestDist = double.MaxValue;
					int bestIdx = -1;
					for (int i = 0; i < worldPositions.Count; i++)
					{
						double d = clickPt.GetDistanceTo(worldPositions[i]);
						if (d < bestDist) { bestDist = d; bestIdx = i; }
					}

					// Validate click is reasonably close to a position
					double maxSnapDist = Math.Max(pgdata.panelDef.mWidth, pgdata.panelDef.mHeight) * 1.5;
					if (bestIdx >= 0 && bestDist <= maxSnapDist)
					{
						Point2d finalPt = worldPositions[bestIdx];
						int gr = gridPositions[bestIdx][0];
						int gc = gridPositions[bestIdx][1];

						// Place panel based on existing panel type
						Panel newPanel = null;
						if (existingIsBlock && existingBlockId != ObjectId.Null)
						{
							// The definition's centre offset is rotated by the block rotation and
							// subtracted from the target, so the block's centre lands on the
							// marker. Centre (1,0) at 90° gives offset (0,1).
							double bc = Math.Cos(existingRotation);
							double bs = Math.Sin(existingRotation);
							double cx = pgdata.panelDef.mCentre.X;
							double cy = pgdata.panelDef.mCentre.Y;
							double offsetX = cx * bc - cy * bs;
							double offsetY = cx * bs + cy * bc;

							BlockReference newBr = new BlockReference(
								new Point3d(finalPt.X - offsetX, finalPt.Y - offsetY, 0),
								existingBlockId);
							newBr.Rotation = existingRotation;
							newBr.Layer = layerName;
							btr.AppendEntity(newBr);
							tr.AddNewlyCreatedDBObject(newBr, true);
							newPanel = new Panel(newBr, pgdata.panelDef);
						}
						else
						{
							double w = pgdata.panelDef.mWidth;
							double h = pgdata.panelDef.mHeight;
							// The rectangle is built around the origin and rotated before it is
							// moved. Reversing the two transforms would swing the panel about the
							// drawing origin.
							Polyline newPl = new Polyline();
							newPl.AddVertexAt(0, new Point2d(-w / 2, -h / 2), 0, 0, 0);
							newPl.AddVertexAt(1, new Point2d(w / 2, -h / 2), 0, 0, 0);
							newPl.AddVertexAt(2, new Point2d(w / 2, h / 2), 0, 0, 0);
							newPl.AddVertexAt(3, new Point2d(-w / 2, h / 2), 0, 0, 0);
							newPl.Closed = true;
							newPl.TransformBy(Matrix3d.Rotation(existingRotation, Vector3d.ZAxis, Point3d.Origin));
							newPl.TransformBy(Matrix3d.Displacement(new Vector3d(finalPt.X, finalPt.Y, 0)));
							newPl.Layer = layerName;
							btr.AppendEntity(newPl);
							tr.AddNewlyCreatedDBObject(newPl, true);
							newPanel = new Panel(newPl, pgdata.panelDef, mInstallationDesign);
						}

						if (newPanel != null)
						{
							newPanel.mRowIndex = gr;
							newPanel.mColIndex = gc;
							newPanels.Add(newPanel);
							// The new cell becomes occupied, so its neighbours appear as
							// candidates next round. The array from step 4 is not updated.
							occupied.Add(gr + "," + gc);
							mWriter.WriteMessage(string.Format("\nPlaced panel at grid ({0}, {1})", gr, gc));
						}
					}
					else
					{
						mWriter.WriteMessage("\nClick too far from any valid position. Try again.");
					}
				}
			}

			// ---- Step 8: Cleanup previews ----
			foreach (ObjectId pid in previewIds)
			{
				Entity ent = tr.GetObject(pid, OpenMode.ForWrite) as Entity;
				if (ent != null && !ent.IsErased) ent.Erase();
			}

			if (newPanels.Count == 0)
			{
				mWriter.WriteMessage("\nNo panels placed.");
				return;
			}

			// ---- Step 9: Rebuild the group with all panels ----
			mWriter.WriteMessage(string.Format("\nRebuilding group with {0} new panels...", newPanels.Count));

			// Get existing block position and attributes before erasing
			BlockReference existingBlock = tr.GetObject(pgdata.blockObjectId, OpenMode.ForRead) as BlockReference;
			Point3d blockPosition = existingBlock.Position;
			int blockColorIndex = existingBlock.ColorIndex;
			ObjectId blockLayerId = existingBlock.LayerId;
			AttributeReference existingAttr = GetGroupAttribute(tr, existingBlock);

			// Combine existing + new panels
			List<Panel> allPanels = new List<Panel>(existingPanels);
			allPanels.AddRange(newPanels);

			// Update handle list
			List<string> keptEntries = pgdata.panelGroupJson.PanelHandlesList.Where(h => h.Contains(":")).ToList();
			pgdata.panelGroupJson.PanelHandlesList.Clear();
			foreach (string kept in keptEntries)
				pgdata.panelGroupJson.PanelHandlesList.Add(kept);
			foreach (Panel p in allPanels)
				pgdata.panelGroupJson.PanelHandlesList.Add(p.mHandle.ToUpper());
			pgdata.panelGroupJson.AddedPanelHandlesList.Clear();

			// Erase old block
			existingBlock.UpgradeOpen();
			existingBlock.Erase();

			// Create new group with all panels
			PanelGroup tmpGroup = new PanelGroup(allPanels[0].mAngle);
			tmpGroup.mPanels = allPanels;
			tmpGroup.SetExtents();
			mRowAngle = tmpGroup.mRowAngle;
			mPanelDef = pgdata.panelDef;
			mTotalPanels = allPanels.Count;

			WriteMatrixForPanelGroup(tmpGroup, pgdata);

			// Resolution follows ResolveAutoFillStringLength, but falls back to 15 instead of
			// returning 0.
			int panelsInSeq = mSettings.NumPanelsInSequence;
			if (panelsInSeq <= 0)
				panelsInSeq = mPanelsInSequence;
			if (panelsInSeq <= 0) panelsInSeq = 15;
			// With 15 per string and 40 panels, minus is 40 % 15 = 10 and plus is 5. With 45
			// panels, plus would be 15 and is reset to 0, and minus is 0.
			mModifyPlus = panelsInSeq - mTotalPanels % panelsInSeq;
			mModifyMinus = mTotalPanels % panelsInSeq;
			if (mModifyPlus == panelsInSeq) mModifyPlus = 0;

			pgdata.matrixJson.Modify = new List<int> { mModifyPlus, mModifyMinus };
			pgdata.matrixJson.Sequences = new List<int>();

			// The new block is inserted at the old position with rotation 0 and an ACI colour
			// taken from the old block.
			ObjectId newBlockId = CreatePanelGroupBlock(
				tr, blockPosition, 0.0,
				Color.FromColorIndex(ColorMethod.ByAci, (short)blockColorIndex),
				pgdata.panelGroupJson, allPanels, existingAttr);

			// The layer, the stored block id, the group data and both settings objects are saved
			// only when a block id comes back.
			if (newBlockId != ObjectId.Null)
			{
				Entity newEntity = tr.GetObject(newBlockId, OpenMode.ForWrite) as Entity;
				if (newEntity != null) newEntity.LayerId = blockLayerId;

				pgdata.blockObjectId = newBlockId;
				SaveBlockGroupData(pgdata);

				mSettings.NumPanels = allPanels.Count;
				mSettings.Save();
				mDrawingProperties.Save();

				mWriter.WriteMessage(string.Format("\nSuccessfully placed {0} new panels in {1}",
					newPanels.Count, pgdata.name));
			}
		}

		/// <summary>
		/// Resolves the panels-per-string value.
		/// Prefers global settings mSettings.NumPanelsInSequence, falls back to this
		/// drawing's mPanelsInSequence, and returns 0 if neither is set.
		/// Writes a command-line hint when returning 0.
		/// </summary>
		private int ResolveAutoFillStringLength()
		{
			// Global settings win. This drawing's value is used only when the global one is zero
			// or negative.
			int value = mSettings.NumPanelsInSequence;
			if (value <= 0) value = mPanelsInSequence;
			if (value > 0) return value;

			// Zero tells the caller to skip the string-length step. The null-conditional call
			// means no message is written when mWriter is null.
			mWriter?.WriteMessage("\nWARNING: string length (modules per string) is not set in global settings or this drawing - run Hardware Setup. Skipping the string-length step.");
			return 0;
		}
	}
}
