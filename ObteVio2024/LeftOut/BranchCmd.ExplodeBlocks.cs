/*
 * Part of BranchCmd that turns a selection into panel-level polylines by exploding block
 * references, nested ones included, into model space. Exploded polylines are kept and other pieces
 * are erased, then the result is narrowed to the polylines sharing the most common rounded area.
 * The same file runs a determinate progress meter whose active flag, count and total are shared by
 * the cancel, restart and update overrides, so StartDeterminateProgress must run before any of
 * them does anything. It also resolves the panels-per-string count from the prompt, settings and
 * drawing properties, and builds the panel matrix JSON from mPanelArray.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using BranchCmdCore;
using ObteVio.Messages;
using ObteVio.Panels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using AcadBrep = Autodesk.AutoCAD.BoundaryRepresentation;

namespace ObteVio
{
		public partial class BranchCmd : AcadCommandBase
		{
				/// <summary>
				/// Returns object ids of panel polylines, either taken from the selection directly
				/// or created in model space by exploding the selected block references.
				/// </summary>
				private List<ObjectId> ExplodeAllBlocksToPanelLevel(
				Transaction tr,
				IList<ObjectId> selSet,
				BlockTableRecord modelSpace)
				{
						var allPolylines = new List<ObjectId>();
						var blocksToExplode = new List<ObjectId>();

						// First, collect all polylines and blocks from selection
						foreach (ObjectId id in selSet)
						{
								// Objects that are not entities become null, fail every type test
								// below, and are skipped.
								var obj = tr.GetObject(id, OpenMode.ForRead) as Entity;
								if (obj is BlockReference)
								{
										blocksToExplode.Add(id);
								}
								else if (obj is Polyline)
								{
										allPolylines.Add(id);
								}
								else if (obj is Polyline3d)
								{
										// Polyline3d ids are collected here, but the area grouping
										// below casts to Polyline, so they drop out whenever any
										// block was exploded.
										allPolylines.Add(id);
								}
						}

						// If no blocks to explode, return the polylines directly
						if (blocksToExplode.Count == 0)
						{
								// With no blocks, the selected polylines are returned unfiltered,
								// Polyline3d included.
								mWriter.WriteMessage($"\nNo blocks to explode - using {allPolylines.Count} selected polylines directly");
								return allPolylines;
						}

						mWriter.WriteMessage($"\nExploding {blocksToExplode.Count} nested blocks to panel level...");

						// Explode each block recursively to get panel-level polylines
						foreach (var blockId in blocksToExplode)
						{
								// Each call appends new entities to model space and erases the
								// block reference it exploded.
								var panelPolylines = ExplodeBlocksRecursively(tr, blockId, modelSpace);
								mWriter.WriteMessage($"\n  Got {panelPolylines.Count} panel polylines from this block");
								allPolylines.AddRange(panelPolylines);
						}

						// Areas are rounded to whole units with Math.Round's default to-even rule.
						// For example, areas 1.6, 2.4 and 2.0 all give key 2 and 5.0 gives key 5,
						// so the group of three with key 2 is kept. OrderByDescending is stable,
						// so when counts tie, the group whose first polyline came first in the
						// list wins.
						var polylinesWithAreas = allPolylines
						.Select(id => tr.GetObject(id, OpenMode.ForRead) as Polyline)
						.Where(pl => pl != null)
						.GroupBy(pl => Math.Round(pl.Area, 0))
						.OrderByDescending(g => g.Count()) // Take the most common area (panels)
						.ToList();

						if (polylinesWithAreas.Count > 0)
						{
								var panelPolylines = polylinesWithAreas[0];
								var panelArea = panelPolylines.Key;
								var finalList = panelPolylines.ToList();

								// Counts everything dropped, whether it had another area or was
								// not a Polyline; those entities stay in the drawing.
								var filteredOut = allPolylines.Count - finalList.Count;
								if (filteredOut > 0)
								{
										mWriter.WriteMessage($"\nFiltering exploded results - keeping {finalList.Count} polylines with area ~{panelArea:F0}");
										mWriter.WriteMessage($"\nFiltered out {filteredOut} non-panel polylines (not deleted)");
								}

								allPolylines = finalList.Select(pl => pl.ObjectId).ToList();
						}

						mWriter.WriteMessage($"\nFound {allPolylines.Count} panels after processing");
						return allPolylines;
				}
				/// <summary>
				/// Explodes one block reference into model space and recurses into nested
				/// references. It returns the ids of kept polylines, and a Polyline3d is replaced
				/// by its converted 2D polyline when conversion succeeds.
				/// </summary>
				private List<ObjectId> ExplodeBlocksRecursively(Transaction tr, ObjectId blockId, BlockTableRecord modelSpace, int nestingLevel = 0)
				{
						var result = new List<ObjectId>();

						try
						{
								// Opened for write because the reference is erased once its
								// contents are processed.
								var blockRef = tr.GetObject(blockId, OpenMode.ForWrite) as BlockReference;
								if (blockRef == null)
								{
										return result;
								}

								string indent = new string(' ', nestingLevel * 2);
								mWriter.WriteMessage($"\n{indent}Exploding block: {blockRef.Name} (Handle: {blockRef.Handle})");

								// Analyze what's inside this block
								var blockDef = tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
								// Found from the block definition rather than the exploded copies;
								// when true, polylines at this level are treated as containers and
								// erased.
								bool hasNestedBlocks = false;
								int polylineCount = 0;
								int nestedBlockCount = 0;

								foreach (ObjectId objId in blockDef)
								{
										var entity = tr.GetObject(objId, OpenMode.ForRead) as Entity;
										if (entity is BlockReference)
										{
												hasNestedBlocks = true;
												nestedBlockCount++;
										}
										else if (entity is Polyline || entity is Polyline3d)
										{
												polylineCount++;
										}
								}

								mWriter.WriteMessage($"\n{indent}  Contains: {nestedBlockCount} nested blocks, {polylineCount} polylines");
								mWriter.WriteMessage($"\n{indent}  Has nested blocks: {hasNestedBlocks}");

								// Explode the block
								var exploded = new DBObjectCollection();
								// Explode fills the collection with new entities that are not yet
								// in the database and leaves the reference itself in place.
								blockRef.Explode(exploded);

								mWriter.WriteMessage($"\n{indent}  Exploded into {exploded.Count} objects");

								int keptCount = 0;
								int erasedCount = 0;

								// Process each exploded entity
								foreach (DBObject obj in exploded)
								{
										var entity = obj as Entity;
										if (entity == null)
										{
												continue;
										}

										// Add to model space
										var newId = modelSpace.AppendEntity(entity);
										// Adding the entity to the transaction first lets the
										// recursive call open it by newId.
										tr.AddNewlyCreatedDBObject(entity, true);

										if (entity is BlockReference)
										{
												// This is a nested block - recurse into it
												mWriter.WriteMessage($"\n{indent}    Found nested block, recursing...");
												// The recursive call erases this reference itself on
												// success; the IsErased check below only erases it
												// when that call failed before reaching its own
												// erase.
												var nestedResults = ExplodeBlocksRecursively(tr, newId, modelSpace, nestingLevel + 1);
												result.AddRange(nestedResults);

												// Now erase this nested block after we've processed it
												if (!entity.IsErased)
												{
														entity.UpgradeOpen();
														entity.Erase();
												}
										}
										else if ((entity is Polyline || entity is Polyline3d) && hasNestedBlocks)
										{
												// This polyline was inside a container block that also has nested blocks
												// Erase it - the actual panels are probably inside the nested blocks
												double area = 0;
												if (entity is Polyline pl)
												{
														area = pl.Area;
												}
												else if (entity is Polyline3d)
												{
														// The 3D area is only shown in the message, so it
														// stays 0.
														area = 0;
												}

												mWriter.WriteMessage($"\n{indent}    ERASING container polyline (Area: {area:F2})");
												entity.UpgradeOpen();
												entity.Erase();
												erasedCount++;
										}
										else if (entity is Polyline || entity is Polyline3d)
										{
												// "Loose" polyline with no nested blocks - keep it as a panel
												double area = 0;
												string handleStr = "";

												if (entity is Polyline pl)
												{
														area = pl.Area;
														handleStr = pl.Handle.ToString();
												}
												else if (entity is Polyline3d p3d)
												{
														// CONVERT Polyline3d to Polyline immediately
														var p2dConv = AcadCommandBaseCore.ConvertPolyline3dTo2d(tr, p3d);
														// When conversion returns null, control falls
														// through and the original Polyline3d id is kept,
														// with area 0 and an empty handle in the message.
														if (p2dConv != null)
														{
																area = p2dConv.Area;
																var convertedId = modelSpace.AppendEntity(p2dConv);
																tr.AddNewlyCreatedDBObject(p2dConv, true);
																handleStr = p2dConv.Handle.ToString();

																result.Add(convertedId);
																keptCount++;

																// Kill the ORIGINAL Polyline3d
																entity.UpgradeOpen();
																entity.Erase();

																mWriter.WriteMessage($"\n{indent}    KEEPING panel polyline3d->polyline (Area: {area:F2}, Handle: {handleStr})");
																// Skips the shared keep below so the erased 3D id is
																// not added as well.
																continue; // We handled it
														}
												}

												mWriter.WriteMessage($"\n{indent}    KEEPING panel polyline (Area: {area:F2}, Handle: {handleStr})");
												result.Add(newId);
												keptCount++;
										}
										else
										{
												// Not a polyline or nested block, erase it
												entity.UpgradeOpen();
												// Anything that is neither a polyline nor a block
												// reference is erased, so only polylines survive the
												// explode.
												entity.Erase();
										}
								}

								// erasedCount only counts container polylines, not other erased
								// entities.
								mWriter.WriteMessage($"\n{indent}  Result: Kept {keptCount} polylines, Erased {erasedCount} container polylines");

								// Kill the original block to prevent duplicate panels
								blockRef.Erase();

						}
						catch (System.Exception ex)
						{
								// Ids collected before the failure are still returned; entities
								// already appended stay in model space and the reference may
								// remain unerased.
								mWriter.WriteMessage("\nException exploding block: " + ex.Message);
								Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.ExplodeBlockToDrawing");
						}

						return result;
				}

				/// <summary>
				/// Start determinate progress that deduplicates into PROGRESSMETER.
				/// All progress goes through PROGRESSMETER (reusable instance).
				/// </summary>
				private void StartDeterminateProgress(string phase, int total)
				{
						ProgressHelper.ShowDeterminate("CreatePanelGroups", phase, total, canCancel: true);
						mDeterminateProgressActive = true;
						mDeterminateProgressCount = 0;
						// A negative total is stored as 0.
						mDeterminateProgressTotal = Math.Max(0, total);
				}

				/// <summary>
				/// Close determinate progress.
				/// </summary>
				private void CloseDeterminateProgress()
				{
						// The guard makes repeated calls harmless and keeps Close from running
						// when no meter was started.
						if (!mDeterminateProgressActive)
						{
								return;
						}

						ProgressHelper.Close();
						mDeterminateProgressActive = false;
						mDeterminateProgressCount = 0;
						mDeterminateProgressTotal = 0;
				}

				protected override bool HasCancelled()
				{
						// Cancel requests only count while a determinate meter is active.
						return mDeterminateProgressActive && ProgressHelper.CancelRequested;
				}

				protected override void ProgressRestart(long total, string label)
				{
						if (!mDeterminateProgressActive)
						{
								return;
						}

						mDeterminateProgressCount = 0;
						// Clamps the long total into int range: -5 becomes 0 and 3,000,000,000
						// becomes int.MaxValue.
						mDeterminateProgressTotal = (int)Math.Min(int.MaxValue, Math.Max(0, total));
						ProgressHelper.RestartDeterminate(label, mDeterminateProgressTotal);
				}

				protected override void ProgressUpdate(int inc = 1)
				{
						if (!mDeterminateProgressActive)
						{
								return;
						}

						mDeterminateProgressCount += inc;
						int tot = mDeterminateProgressTotal;
						// Throttle: only update every 0.5% or at completion to avoid UI lag
						int step = Math.Max(1, tot / 200);
						if (mDeterminateProgressCount % step != 0 && mDeterminateProgressCount < tot)
						{
								return;
						}

						// Math.Min keeps the text from showing more than the total when increments
						// overshoot.
						ProgressHelper.UpdateProgress($"{Math.Min(mDeterminateProgressCount, tot)} of {tot} complete.", mDeterminateProgressCount, tot);
				}

				protected override void PumpUi()
				{
						AutoCadUiPump.Pump();
				}

				/// <summary>
				/// Returns false when the prompt ends in any status other than OK or Keyword, or,
				/// with skipPrompt, when the stored count is not positive.
				/// </summary>
				private bool GetStringLength(bool skipPrompt = false)
				{
						// Sync layered DB value with settings on every call.
						// PurgeCmd resets both settings AND DB, so we must write settings into DB.
						mDrawingProperties.Default.PanelsInSequence = mSettings.NumPanelsInSequence;
						if (skipPrompt)
						{
								// Without a prompt, the value just copied from settings becomes
								// the active count.
								mPanelsInSequence = mDrawingProperties.Default.PanelsInSequence;
								return mPanelsInSequence > 0;
						}

								IntegerPromptResult result;
								IntegerPromptOptions stringOptions = new IntegerPromptOptions
								{
										Message = "\nEnter Desired String Number",
										AllowNegative = false,
										AllowNone = true
								};
								mDrawingProperties.Default.PanelsInSequence = mSettings.NumPanelsInSequence;
								stringOptions.DefaultValue = mDrawingProperties.Default.PanelsInSequence;
								stringOptions.UseDefaultValue = true;
								result = mPrompt.GetInteger(stringOptions);

								if (result.Status == PromptResultStatus.OK)
						{
								// An accepted value is saved to both the drawing properties and
								// the user settings so the two stay in step.
								mPanelsInSequence = result.Value;
								mDrawingProperties.Default.PanelsInSequence = mPanelsInSequence;
								mDrawingProperties.Save();
								mSettings.NumPanelsInSequence = mPanelsInSequence;
								mSettings.Save();
						}
						else if (result.Status == PromptResultStatus.Keyword)
						{
								mPanelsInSequence = mDrawingProperties.Default.PanelsInSequence;
						}
						else
						{
								return false;
						}

						return true;
				}

				private int ResolveGroupStringLength(PanelGroupData pgdata)
				{
						return ResolveGroupStringLength(pgdata, pgdata?.panelGroupJson?.ElectricalZoneName);
				}

				private int ResolveGroupStringLength(PanelGroupData pgdata, string zoneName)
				{
						return ResolveGroupStringLengthWithSource(pgdata, zoneName).Item1;
				}

				/// <summary>
				/// Settings win when their count is positive, otherwise the count last set by
				/// GetStringLength is used. Missing module slots are passed as 0, the per-zone
				/// lookup yields 0 when drawing properties are absent, and the roof default is
				/// allowed unless the design is "Roof".
				/// </summary>
				private (int, PanelGroupStringLengthSource) ResolveGroupStringLengthWithSource(PanelGroupData pgdata, string zoneName)
				{
						int drawingDefault = mSettings != null && mSettings.NumPanelsInSequence > 0
								? mSettings.NumPanelsInSequence
								: mPanelsInSequence;

						int? moduleSlots = pgdata?.panelGroupJson?.ModuleSlots;

						return PanelGroupStringLengthResolver.ResolveWithSource(
								moduleSlots ?? 0,
								zoneName,
								(z) => mDrawingProperties?.Default?.GetPanelsInSequenceForZone(z) ?? 0,
								drawingDefault,
								allowRoofDefault: mInstallationDesign != "Roof");
				}

				/// <summary>
				/// Rebuilds mMatrixJsonInput from scratch: one row per grid row, with one entry per
				/// cell marking whether a panel is present and giving its handle.
				/// </summary>
				private void WriteJson()
				{
						string drawingName = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DWGNAME") as string;

						mMatrixJsonInput = new MatrixJson();
						mMatrixJsonInput.Dwgname = drawingName;

						int panelCount = 0;
						for (int i = 0; i < mRowCount; i++)
						{
								PanelRowJson prj = new PanelRowJson();

								for (int j = 0; j < mColumnCount; j++)
								{

										PanelJson pJson = new PanelJson();

										Panel p = mPanelArray[i, j];

										//0 for false. 1 for true          
										pJson.Code = p != null ? 1 : 0;
										// Empty cells carry an empty Id and Code 0.
										pJson.Id = p != null ? p.mHandle : "";

										prj.Panels.Add(pJson);


										if (p != null)
										{
												panelCount += 1;
										}
								}

								mMatrixJsonInput.Rows.Add(prj);
						}


						// The result is read as two pairs, so it needs at least two lists of two
						// entries each or the indexing below throws.
						List<List<int>> stringCombos = StringComboCalculator.StringComboFunc(mSettings.NumPanelsInSequence, panelCount);

						int minString = stringCombos[0][0];
						int maxString = stringCombos[0][1];
						int plusComboCount = stringCombos[1][0];
						int minusComboCount = stringCombos[1][1];

						// The plus value comes first, then the minus value.
						mMatrixJsonInput.Modify = new List<int>() { mModifyPlus, mModifyMinus };

						mMatrixJsonInput.Sequences = new List<int>();
				}
	}
}
