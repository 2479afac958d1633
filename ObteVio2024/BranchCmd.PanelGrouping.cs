/*
 * Turns a user selection of panel entities into angle-grouped panel groups, one dictionary per
 * outline, stored in mPanelsAngleGroupedDictionaryList. Before prompting, panels found through
 * GetPanelToStringMap are frozen out of the way, and a finally block restores their layers. The
 * selection is filtered by layer, optionally exploded down to panel polylines, checked for
 * rectangularity and turned into Panel objects using a shared reference definition in mPanelDef.
 * groupOutlines then gives temporary outlines that partition the panels, and each outline's panels
 * are bucketed by clustered angle. The gap auto-tuner may change the max panel gap setting before
 * outlines are built.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using Cable_Sizing;
using ObteVio.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Stringer;
using System.Text.Json;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
	public partial class BranchCmd : AcadCommandBase
	{
		/// <summary>
		/// Returns the number of outline dictionaries built, which is also saved as NumGroups, or 0
		/// when the user cancels. With demo set, a message box tells the user to select every
		/// ungrouped panel before the prompt appears.
		/// </summary>
		private int SelectAndGroupPanels(bool demo = false)
		{
			NearRectangleFit nearFit1 = default, nearFit2 = default;
			string reason = null;
			// Primary layer test built from the saved module layer and the drawing's "layer
			// contains" text; a fallback pattern is tried only if nothing matches this one.
			string panelLayerPattern = PanelLayerFilter.Pattern(mSettings.ModuleLayer, mDrawingProperties.Default.PanelLayerContains);

			// Reset on every call, so groups from an earlier run are never carried into this
			// count.
			mPanelsAngleGroupedDictionaryList = new List<Dictionary<string, PanelGroup>>();
			// The selection filter admits only block references and lightweight polylines, through
			// the DXF entity type code.
			TypedValue[] acceptableTypes = new TypedValue[]{
				new TypedValue((int)DxfCode.Start, "INSERT,LWPOLYLINE")};

			SelectionPromptOptions promptSelectionOptions = new()
			{
				MessageForAdding = "\nSelect ungrouped panels to create Panel Groups : "
			};
			if (demo) { System.Windows.Forms.MessageBox.Show("Select ALL the ungrouped panels in your drawing then press Enter"); }

			using (Transaction tr = mDoc.TransactionManager.StartTransaction())
			{
				// The string map gives the assigned panel ids, and their layers are frozen so they
				// cannot be picked; frozenPanelLayers is what RestorePanelLayers needs to undo
				// this.
				var panelToStringMap = GetPanelToStringMap(tr);
				List<ObjectId> assignedPanelIds = GetAssignedPanelObjectIds(tr, panelToStringMap);
				var frozenPanelLayers = FreezeAssignedPanels(tr, assignedPanelIds);
				SelectionResult selectionResult = null;
				SelectionResult validSelection = null;
				try
				{
					selectionResult = mPrompt.GetSelection(promptSelectionOptions, acceptableTypes);
					if (selectionResult != null && selectionResult.Status == PromptResultStatus.OK)
					{
						string fallbackPattern = PanelLayerFilter.FallbackPattern(mSettings.ModuleLayer, mDrawingProperties.Default.PanelLayerContains);
						// Each selected id is resolved to its layer once, and ids that do not open
						// as an Entity are dropped, so both the primary and the fallback layer
						// passes reuse this list without reopening objects.
						var selected = selectionResult.ObjectIds
							.Select(id => new { Id = id, Entity = tr.GetObject(id, OpenMode.ForRead) as Entity })
							.Where(entry => entry.Entity != null)
							.Select(entry => new { entry.Id, entry.Entity.Layer })
							.ToList();
						ObjectId[] acceptedIds = selected
							.Where(entry => PanelLayerFilter.LayerMatches(entry.Layer, panelLayerPattern))
							.Select(entry => entry.Id)
							.ToArray();

						// If nothing matched the panel layer pattern, try the fallback pattern
						if (acceptedIds.Length == 0 && fallbackPattern != null && fallbackPattern != panelLayerPattern)
						{
							// Only reached when the primary pattern matched nothing and a distinct
							// fallback exists; the fallback result replaces the empty array even
							// if it is empty too.
							mWriter.WriteMessage($"\nNo panels on {PanelLayerFilter.Describe(panelLayerPattern)}; trying {PanelLayerFilter.Describe(fallbackPattern)}.");
							acceptedIds = selected
								.Where(entry => PanelLayerFilter.LayerMatches(entry.Layer, fallbackPattern))
								.Select(entry => entry.Id)
								.ToArray();
						}

						// Keeps the prompt status but carries only the layer-accepted ids.
						validSelection = new SelectionResult(selectionResult.Status, acceptedIds);
						if (validSelection != null && validSelection.Count > 0)
						{
							BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
							// Model space is opened for write because explosion adds the extracted
							// panel entities to it.
							BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

							List<ObjectId> panels;

							if (mDrawingProperties.Default.ExtractPanelsFromRackBlocks)
							{
								// Explode nested blocks down to panel level.
								mWriter.WriteMessage("\nExploding nested blocks to panel level...");
								panels = ExplodeAllBlocksToPanelLevel(tr, validSelection.ObjectIds, btr);
								mWriter.WriteMessage($"\nFound {panels.Count} panels after explosion");

							// Detect panel layer from most common panel size.
							// Only runs in extraction mode.
							if (panels.Count > 0)
							{
								// panelRects and panelIds are filled in step, only for polylines
								// that CreateRectangle accepts, so index i of sizeClusters maps
								// back to panelIds[i].
								List<Rectangle> panelRects = new List<Rectangle>();
								List<ObjectId> panelIds = new List<ObjectId>();
								Dictionary<ObjectId, string> panelIdToLayer = new Dictionary<ObjectId, string>();
								foreach (ObjectId id in panels)
								{
									Polyline pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
									if (pl != null)
									{
										Rectangle rect = AcadCommandBaseCore.CreateRectangle(pl, pl.Handle.ToString());
										if (rect != null)
										{
											panelRects.Add(rect);
											panelIds.Add(id);
											panelIdToLayer[id] = pl.Layer;
										}
									}
								}

								// ClusterSizes returns one cluster number per rectangle, grouping
								// lengths and widths that agree within the module side tolerance.
								int[] sizeClusters = NearRectangle.ClusterSizes(
									panelRects.Select(r => r.mLength).ToArray(),
									panelRects.Select(r => r.mWidth).ToArray(),
									NearRectangle.ModuleSideTolerance);

								// Find the cluster with the most panels, then get that panel's actual layer
								Dictionary<int, List<ObjectId>> clusterGroups = new Dictionary<int, List<ObjectId>>();
								for (int i = 0; i < sizeClusters.Length; i++)
								{
									if (!clusterGroups.ContainsKey(sizeClusters[i]))
										clusterGroups.Add(sizeClusters[i], new List<ObjectId>());
									clusterGroups[sizeClusters[i]].Add(panelIds[i]);
								}

								// The cluster with the most members wins. Because the test is
								// strictly greater, a tie goes to the cluster met first: counts
								// {0: 40, 1: 40, 2: 3} pick cluster 0.
								int mostCommonClusterId = -1;
								int maxPanelCount = 0;
								foreach (var kvp in clusterGroups)
								{
									if (kvp.Value.Count > maxPanelCount)
									{
										maxPanelCount = kvp.Value.Count;
										mostCommonClusterId = kvp.Key;
									}
								}

								if (mostCommonClusterId >= 0 && clusterGroups[mostCommonClusterId].Count > 0)
								{
									// The first panel of the winning cluster supplies the layer,
									// which overwrites and persists ModuleLayer, so later runs use
									// the detected layer as their primary pattern.
									ObjectId representativePanel = clusterGroups[mostCommonClusterId][0];
									if (panelIdToLayer.ContainsKey(representativePanel))
									{
										string detectedLayer = panelIdToLayer[representativePanel];
										mSettings.ModuleLayer = detectedLayer;
										mSettings.Save();
										// Array.IndexOf finds the first rectangle in that cluster,
										// only to print its size.
										mWriter.WriteMessage($"\nPanel layer set to: \"{detectedLayer}\" (from most common size: {panelRects[Array.IndexOf(sizeClusters, mostCommonClusterId)].mSize})");
									}
								}
							}
							}
							else
							{
								// Explosion disabled — use selected entities directly (including rack blocks)
								panels = validSelection.ObjectIds.ToList();
								mWriter.WriteMessage($"\nUsing {panels.Count} selected objects directly (explosion disabled)");
							}


							
							List<Panel> foundPanels = new List<Panel>();
							int skippedAlreadyInGroup = 0;
							int rejectedNonPanelPolylines = 0;
							List<string> rejectedFragmentSamples = new List<string>();
							string rejectedFragmentReason = null;
							List<ObjectId> selectedPanelIds = new List<ObjectId>();
							// Holds upper-case handles, which is why each candidate handle below
							// is upper-cased before the lookup.
							var panelsAlreadyInGroups = GetPanelsAlreadyInGroups(tr);
							// Collect panel objects - don't filter by layer
							foreach (ObjectId panelId in panels)
							{
								Entity ent = tr.GetObject(panelId, OpenMode.ForRead) as Entity;

								BlockReference blkRef = ent as BlockReference;
								if (blkRef != null)
								{
									string panelHandle = blkRef.Handle.ToString().ToUpper();
									if (panelsAlreadyInGroups.Contains(panelHandle)) { skippedAlreadyInGroup++; continue; }
									// A block reference that already carries group data is dropped
									// without being counted as skipped; only those with no data
									// become candidates.
									if (ReadBlockGroupData(tr, panelId) == null)
									{
										selectedPanelIds.Add(panelId);
									}
									continue;
								}

								Polyline pline = ent as Polyline;
								Polyline3d pline3d = ent as Polyline3d;
								if (pline3d != null)
								{
									// A 3D polyline is replaced by a 2D conversion so the same
									// rectangularity tests and handle check apply.
									pline = AcadCommandBaseCore.ConvertPolyline3dTo2d(tr, pline3d);
								}

								if (pline != null)
								{
									string panelHandle = pline.Handle.ToString().ToUpper();
									if (panelsAlreadyInGroups.Contains(panelHandle)) { skippedAlreadyInGroup++; continue; }
									
									// Check rectangularity - same validation as extracted panels
									// Accept polylines that are rectangular OR near-rectangular
									string fitFailureReason = null;
									// The near-rectangular test runs only when the strict test
									// fails, and its failure reason is kept for the summary
									// message.
									if (pline.IsRectangular() || pline.IsNearRectangular(out nearFit1, out fitFailureReason))
									{
										selectedPanelIds.Add(panelId);
									}
									else
									{
										rejectedNonPanelPolylines++;
										// At most five rejected handles are listed, together with
										// the reason from the first rejection only.
										if (rejectedFragmentSamples.Count < 5) { rejectedFragmentSamples.Add(panelHandle); }
										if (rejectedFragmentReason == null) { rejectedFragmentReason = fitFailureReason; }
									}
								}
							}
							if (rejectedNonPanelPolylines > 0) { mWriter.WriteMessage($"\nPanelGroupCreate: {rejectedNonPanelPolylines} selected polylines are not rectangular enough to be panels (first: {string.Join(", ", rejectedFragmentSamples)}; {rejectedFragmentReason})"); }

							if (skippedAlreadyInGroup > 0) { mWriter.WriteMessage($"\nIgnored {skippedAlreadyInGroup} panels already in Panel Groups"); }
							if (selectedPanelIds.Count > 0)
							{
								// The reference definition is cleared and then taken from the
								// first candidate, in selection order, that yields one; if none
								// does, nothing is grouped and the failure message below is shown.
								mPanelDef = null;
								for (int p = 0; p < selectedPanelIds.Count; p++)
								{
									ObjectId id = selectedPanelIds[p];
									var panelDef = CreatePanelDef(tr, id);
									if (panelDef != null)
									{
										mPanelDef = panelDef;
										break;
									}
								}

								if (mPanelDef != null)
								{
									// Debug: Show which module we selected
									mWriter.WriteMessage($"\n>>> Panel def found! mIsFromArray = {mPanelDef.mIsFromArray}, BlockName = {mPanelDef.mBlockName}");

									// Progress display starts only above 500 candidates;
									// mDisplayProgress later decides whether the bar is restarted
									// for group definition.
									if (selectedPanelIds.Count > 500) { StartDeterminateProgress("Validating selected entities", selectedPanelIds.Count); mDisplayProgress = true; }

									foreach (ObjectId panelId in selectedPanelIds)
									{
										Entity ent = tr.GetObject(panelId, OpenMode.ForRead) as Entity;
										BlockReference blkRef = ent as BlockReference;
										if (blkRef != null)
										{
											// Block references get their own definition through
											// ChoosePanelDefinition; a reference that gained group
											// data since the first pass is skipped.
											if (ReadBlockGroupData(tr, panelId) != null) { continue; }
											PanelDef panelDef = ChoosePanelDefinition(tr, panelId, mInstallationDesign);
											if (panelDef != null)
											{
												Panel newPanel = new Panel(blkRef, panelDef);
												foundPanels.Add(newPanel);
											}
											ProgressUpdate(1);
											if (HasCancelled()) { break; }
											continue;
										}

										Polyline pline = ent as Polyline;

										Polyline3d pline3d = ent as Polyline3d;
										if (pline3d != null)
										{
											pline = AcadCommandBaseCore.ConvertPolyline3dTo2d(tr, pline3d);
										}

										if (pline != null)
										{
											// Accept polylines that are rectangular OR near-rectangular
											if (pline.IsRectangular() || pline.IsNearRectangular(out nearFit2, out reason))
											{
												// Each polyline gets its own definition from its
												// geometry; a null result logs the handle and the
												// panel is left out.
												PanelDef panelDef = AcadCommandBaseCore.PanelPolylineDefinition(tr, pline, mInstallationDesign);

												if (panelDef != null)
												{
													Panel newPanel = new Panel(pline, panelDef, mInstallationDesign);
													foundPanels.Add(newPanel);
												}
												else
												{
													mWriter.WriteMessage($"\nFailed to define panel from polyline: {pline.Handle}");
												}
											}
											else
											{
												mWriter.WriteMessage($"\nRejecting non-rectangular polyline: {pline.Handle}");
											}
										}
										ProgressUpdate(1);
										
										if (HasCancelled()) { break; }
									}

									// Grouping proceeds only when the loop was not cancelled and
									// at least one Panel was built; the saved panel count is the
									// number built, not the number selected.
									if (!HasCancelled() && foundPanels.Count > 0)
									{
							// Persist the panel count from this grouping step.
							mSettings.NumPanels = foundPanels.Count;
							mSettings.Save();

							// ---- Auto-tune gap before clustering ----
							if (mPanelDef != null && foundPanels.Count >= 25)
							{
								// Tuning runs only for 25 or more panels, and any exception is
								// reported and ignored so grouping still goes ahead with the
								// current gap.
								try { OfferAutoTuneGap(foundPanels); }
								catch (Exception ex) { mWriter.WriteMessage($"\nAuto-tune skipped: {ex.Message}"); }
							}

							// The outlines returned here are temporary: each panel is assigned to
							// one of them and all of them are erased below. A null result skips
							// grouping, leaving the group count at zero.
							List<Polyline> polys = groupOutlines(tr, foundPanels);
									if (polys != null)
									{
										// Group panels by the outline polyline that contains them
										Dictionary<string, List<Panel>> panelsByPolyline = new Dictionary<string, List<Panel>>();

										// An active bar from validation is reused; otherwise a new
										// one starts only above 500 panels.
										if (mDeterminateProgressActive) { ProgressRestart(foundPanels.Count, "Sorting panels into clusters"); }
										else if (foundPanels.Count > 500) { StartDeterminateProgress("Sorting panels into clusters", foundPanels.Count); mDisplayProgress = true; }

										// Single pass: for each panel, find which polyline contains it
										foreach (Panel panel in foundPanels)
										{
											foreach (Polyline polyline in polys)
											{
												// A panel goes to the first outline whose area
												// contains its centre point; a panel inside no
												// outline is not added to any group.
												if (polyline.PointIsInside(panel.mCentrePt) == true)
												{
													string key = polyline.Handle.ToString();

													if (!panelsByPolyline.ContainsKey(key))
													{
														panelsByPolyline.Add(key, new List<Panel> { panel });
													}
													else
													{
														panelsByPolyline[key].Add(panel);
													}
													break; // Found the polyline, move to next panel
												}
											}
											ProgressUpdate(1);
											if (HasCancelled()) { break; }
										}

										// Erasing happens inside the transaction, so if an
										// exception escapes before Commit the erasures are
										// discarded along with the rest of the work.
										foreach (Polyline polyToErase in polys)
										{
											// Erase the outline polyline
											polyToErase.UpgradeOpen();
											polyToErase.Erase();
										}

										if (mDisplayProgress) { ProgressRestart(panelsByPolyline.Count, "Defining panel groups"); }
										// Keys are outline handle strings sorted ordinally, not
										// numerically, so the order is repeatable but "1A" (26)
										// comes before "9".
										foreach (string key in panelsByPolyline.Keys.OrderBy(_k => _k, StringComparer.Ordinal))
										{
										List<Panel> panelsForOutline = panelsByPolyline[key];

										foundPanels = new List<Panel>();

										try
										{
											Dictionary<string, PanelGroup> angleGroupedDictionary = new Dictionary<string, PanelGroup>();
											// The dictionary is added before it is filled, so an
											// outline whose processing throws still counts as a
											// group in the returned total.
											mPanelsAngleGroupedDictionaryList.Add(angleGroupedDictionary);
											// The definition found earlier is kept. It is rebuilt
											// from the first selected id only if it is missing, not
											// from that outline's own panels.
											mPanelDef ??= CreatePanelDef(tr, selectedPanelIds.First());

											if (mPanelDef != null)
											{
												// Bucket panels by clustered angle so near-equal orientations share a group.
												string[] angleKeys = PanelAngleClusters.ClusterKeys(panelsForOutline.Select(p => p.mAngle).ToList(), PanelAngleClusters.DefaultToleranceDeg);
												// angleKeys is parallel to panelsForOutline; the
												// first panel seen with a key sets that PanelGroup's
												// angle, and later panels with the same key join it.
												for (int i = 0; i < panelsForOutline.Count; i++)
												{
													Panel panel = panelsForOutline[i];
													string angleKey = angleKeys[i];
													if (!angleGroupedDictionary.ContainsKey(angleKey))
													{
														PanelGroup panelGroup = new PanelGroup(panel.mAngle);
														panelGroup.mPanels.Add(panel);
														angleGroupedDictionary.Add(angleKey, panelGroup);
													}
													else
													{
														angleGroupedDictionary[angleKey].mPanels.Add(panel);
													}
												}
												// For each angle cluster that merged panels whose
												// exact angle keys differ, a message names the
												// merged angles.
												foreach (var anglePanels in panelsForOutline.Select((panel, index) => new { Panel = panel, Cluster = angleKeys[index] }).GroupBy(p => p.Cluster))
												{
													List<string> distinctAngles = anglePanels.Select(p => p.Panel.GetAngleKey()).Distinct().ToList();
													if (distinctAngles.Count > 1)
													{
														mWriter.WriteMessage($"\nPanelGroupCreate: grouped {anglePanels.Count()} panels at angles {string.Join(", ", distinctAngles)} degrees as one array (within 0.5 degrees)");
													}
												}
											}
										}
											catch (Exception)
											{
												// Silently continue processing other groups
											}
											// One progress step per outline; cancelling stops
											// further outlines, but those already added stay in
											// the list.
											ProgressUpdate(1);
											if (HasCancelled()) { break; }
										}

									}
									}
									else
									{
										mWriter.WriteMessage("\nNo Panels Found");
									}
								}
								else
								{
									mWriter.WriteMessage("\nFailed to determine Panel Definition!");
								}
							}

						}
					}
				}
				finally
				{
					// Runs even if selection or grouping throws, so frozen layers are restored
					// inside the same transaction.
					RestorePanelLayers(tr, frozenPanelLayers);
				}
				// Commit makes the exploded panels, erased outlines, layer restoration and any
				// other changes made in this transaction permanent together.
				tr.Commit();
			}
		// A cancel returns 0 and leaves the saved NumGroups untouched, even though the groups
		// built before cancelling remain in the list.
		if (HasCancelled()) { return 0; }
		mSettings.NumGroups = mPanelsAngleGroupedDictionaryList.Count;
		mSettings.Save();
		return mPanelsAngleGroupedDictionaryList.Count;
		}

		/// <summary>
		/// Analyzes panel distribution and recommends optimal MaxPanelGap.
		/// If a meaningfully better gap is found and the user confirms,
		/// the Max Panel Gap setting is updated.
		/// </summary>
		private void OfferAutoTuneGap(List<Panel> allPanels)
		{
			// Column and row sizes of the reference definition; if either is zero or negative the
			// tuner is not run and nothing is printed.
			double colDim = mPanelDef.ColumnDimension(mInstallationDesign);
			double rowDim = mPanelDef.RowDimension(mInstallationDesign);
			if (colDim <= 0 || rowDim <= 0) return;

			// Build panel info
			var panelInfos = BuildPanelInfosForGap(allPanels, colDim, rowDim);
			// BranchMaxOffset is the setting treated as the current maximum panel gap, and it is
			// the one updated if the user accepts.
			double currentGap = mDrawingProperties.Default.BranchMaxOffset;

			// Evaluate current gap first
			var currentResult = PanelGroupAutoTuner.Evaluate(panelInfos, currentGap);

			// If current gap already produces clean results, skip
			if (currentResult != null && currentResult.FragmentCount == 0 && currentResult.OversizedCount == 0)
			{
				mWriter.WriteMessage($"\n{allPanels.Count} panels → {currentResult.GroupCount} groups " +
					$"(avg {currentResult.AvgGroupSize:F0} panels/group) at current gap {currentGap:F0}");
				return;
			}

			// Find optimal gap
			List<PanelGroupAutoTuner.TuneResult> allResults;
			// FindOptimalGap returns the chosen candidate and fills allResults with every
			// candidate it evaluated.
			var bestResult = PanelGroupAutoTuner.FindOptimalGap(panelInfos, colDim, rowDim, out allResults);
			if (bestResult == null) return;

			// Show comparison
			mWriter.WriteMessage($"\n\n--- Panel Group Auto-Tune ({allPanels.Count} panels) ---");
			mWriter.WriteMessage($"\nCurrent: {currentResult.Summary}");
			// Only every fourth candidate is printed, so the recommended marker appears only when
			// the best gap falls on one of the printed rows.
			for (int i = 0; i < allResults.Count; i += 4)
			{
				string rec = allResults[i].MaxPanelGap == bestResult.MaxPanelGap ? " ← recommended" : "";
				mWriter.WriteMessage($"\n  {allResults[i].Summary}{rec}");
			}

			// Only suggest if it's meaningfully different/better
			if (Math.Abs(bestResult.MaxPanelGap - currentGap) < colDim * 0.1)
			{
				mWriter.WriteMessage($"\nCurrent gap is near optimal. Keeping {currentGap:F0}.");
				return;
			}

			// Ask user
			mWriter.WriteMessage($"\n\nRecommended: Max Panel Gap = {bestResult.MaxPanelGap:F0} " +
				$"({bestResult.GroupCount} groups, avg {bestResult.AvgGroupSize:F0} panels)");

			KeywordPromptOptions optApply = new KeywordPromptOptions
			{
				Message = $"\nApply recommended gap of {bestResult.MaxPanelGap:F0}? [Yes/No] "
			};
			optApply.Keywords.Add("Yes");
			optApply.Keywords.Add("No");
			optApply.AllowNone = true;
			// AllowNone with a Yes default means pressing Enter applies the gap. Any keyword
			// status applies it only when the keyword is Yes.
			optApply.DefaultKeyword = "Yes";

			var resApply = mPrompt.GetKeywords(optApply);
			// Only a "Yes" result applies the new gap; "No", cancel or any other status keeps the
			// current value.
			if ((resApply.Status == PromptResultStatus.Keyword && resApply.StringResult == "Yes") ||
				(resApply.Status == PromptResultStatus.OK && resApply.StringResult == "Yes"))
			{
				// Updated before the caller builds outlines, so the value in BranchMaxOffset when
				// outlines are built is the accepted one.
				mDrawingProperties.Default.BranchMaxOffset = bestResult.MaxPanelGap;
				mWriter.WriteMessage($"\nMax Panel Gap updated to {bestResult.MaxPanelGap:F0}");
			}
			else
			{
				mWriter.WriteMessage($"\nKeeping current gap of {currentGap:F0}");
			}
			mWriter.WriteMessage("\n");
		}

		/// <summary>
		/// Flattens each panel into the tuner's input. A panel with its own definition uses that
		/// definition's dimensions; one without falls back to the reference dimensions passed in.
		/// </summary>
		private List<PanelGroupAutoTuner.PanelInfo> BuildPanelInfosForGap(List<Panel> panels, double colDim, double rowDim)
		{
			return panels.Select(p => new PanelGroupAutoTuner.PanelInfo
			{
				CenterX = p.mCentrePt.X,
				CenterY = p.mCentrePt.Y,
				Angle = p.mAngle,
				ColumnDim = p.mPanelDef != null ? p.mPanelDef.ColumnDimension(mInstallationDesign) : colDim,
				RowDim = p.mPanelDef != null ? p.mPanelDef.RowDimension(mInstallationDesign) : rowDim
			}).ToList();
		}
	}
}
