using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Cable_Sizing;
using ObteVio.Core;
using ObteVio.Core.Models;
using ObteVio.Core.Extensions;
using ObteVio.Core.Constants;
using Test1.Telemetry;

namespace ObteVio
{
	public partial class BranchCmd : AcadCommandBase
	{
		private MatrixJson AddAdditionalPanels( Transaction tr, PanelGroupData pgdata, string keyword )
		{
			var origMatrix = pgdata.matrixJson;
			var newPanels = new List<Panel>();
			var newHandles = GroupPanelSet.NotInMatrix( pgdata.panelGroupJson.AddedPanelHandlesList, pgdata.matrixJson );

			if ( newHandles.Count == 0 )
			{
				return pgdata.matrixJson; // No changes
			}

			// Check if original matrix has vertical building orientation (for rotating merged matrix)
			// BUT this should be IGNORED for groundmount, which is ALWAYS horizontal!
			bool needsRotation = false;
			if ( pgdata.panelGroupJson.InstallationDesign != AppConstants.Ground && origMatrix != null && origMatrix.Rows.Count > 0 )
			{
				bool panelChecked = false;
				foreach ( var row in origMatrix.Rows )
				{
					foreach ( var panel in row.Panels )
					{
						if ( panel.Code == 1 && !string.IsNullOrEmpty( panel.Id ) )
						{
							try
							{
								ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle( mDb, panel.Id );
								if ( objId != ObjectId.Null )
								{
									Polyline pl = tr.GetObject( objId, OpenMode.ForRead ) as Polyline;
									if ( pl != null && pl.NumberOfVertices == 4 )
									{
										Point2d p0 = pl.GetPoint2dAt( 0 );
										Point2d p1 = pl.GetPoint2dAt( 1 );
										Point2d p2 = pl.GetPoint2dAt( 2 );
										double dx = p1.X - p0.X;
										double dy = p1.Y - p0.Y;
										double dx2 = p2.X - p1.X;
										double dy2 = p2.Y - p1.Y;
										// A panel counts as upright only when its first edge runs
										// in +X and its second edge runs in +Y, each within a
										// slope of 0.2 of its axis. Only the first readable
										// four-vertex panel is tested, and it decides the result
										// for the whole matrix.
										if ( Math.Abs( dy ) < Math.Abs( dx ) * 0.2 && dx > 0 &&
											 Math.Abs( dx2 ) < Math.Abs( dy2 ) * 0.2 && dy2 > 0 )
										{
											needsRotation = true;
										}

										panelChecked = true;
										break;
									}
								}
							}
							catch
							{
							}
						}
					}

					if ( panelChecked )
						break;
				}
			}

			if ( needsRotation )
			{
				// The flip is applied before the jumper is looked up, so the position found later
				// refers to the rotated matrix. Every early return after this point hands back the
				// rotated matrix instead of the stored one.
				origMatrix = RotateMatrix180( origMatrix );
			}

			try
			{
				// Convert handles to panel objects
				mWriter.WriteMessage( "\n\nConfiguring panel placement for " + pgdata.name );
				mWriter.WriteMessage( string.Format( "\nAdding {0} panels to the group", newHandles.Count ) );

				foreach ( var newHandle in newHandles )
				{
					try
					{
						ObjectId objectId = AcadCommandBaseCore.GetObjectIdFromHandle( mDb, newHandle );
						if ( objectId == ObjectId.Null )
						{
							continue;
						}

						Entity entity = tr.GetObject( objectId, OpenMode.ForRead ) as Entity;
						if ( entity == null )
						{
							continue;
						}

						BlockReference blockRef = entity as BlockReference;
						Polyline polyline = entity as Polyline;

						// Handle Polyline3d entities
						Polyline3d poly3d = entity as Polyline3d;
						if ( poly3d != null )
						{
							// Convert Polyline3d to 2D polyline for panel extraction
							polyline = AcadCommandBaseCore.ConvertPolyline3dTo2d( tr, poly3d );
						}

						if ( blockRef != null )
						{
							// Check if we should extract multiple rectangles from the block
							if ( pgdata.panelDef.mIsFromArray )
							{
								// For arrays, extract all rectangles from the block
								var rectangles = ExtractRectanglesFromBlock( tr, blockRef, blockRef.Handle.ToString(), pgdata.panelDef.mSize );

								double? sizeAngle = null;

								foreach ( var rect in rectangles )
								{
									if ( sizeAngle == null )
									{
										var panel = new Panel( rect, pgdata.panelGroupJson.InstallationDesign );
										panel.mPanelDef = pgdata.panelDef;
										sizeAngle = panel.mAngle;
										newPanels.Add( panel );
									}
									else
									{
										var panel = new Panel( rect, pgdata.panelGroupJson.InstallationDesign );

										// Rectangles in an array block are kept only if their
										// angle is within 0.001 of the first rectangle's angle.
										// This keeps the grid built later on a single orientation.
										if ( DoubleExtensions.vClose( panel.mAngle, sizeAngle.Value, 0.001 ) )
										{
											panel.mPanelDef = pgdata.panelDef;
											newPanels.Add( panel );
										}
									}
								}
							}
							else
							{
								// For single blocks, just get the largest polyline
								var largestPolyline = ExtractLargestPolylineFromBlock( tr, blockRef );
								if ( largestPolyline != null )
								{
									var panel = new Panel( blockRef, pgdata.panelDef );
									newPanels.Add( panel );
								}
							}
						}
						else if ( polyline != null )
						{
							// Direct polyline
							var rect = Rectangle.TryCreateFromPolyline( polyline, polyline.Handle.ToString() );
							if ( rect != null )
							{
								var panel = new Panel( polyline, pgdata.panelDef, pgdata.panelGroupJson.InstallationDesign );
								newPanels.Add( panel );
							}
						}
					}
					catch ( System.Exception ex )
					{
						Telemetry.TrackException( ex, "BranchCmd.AddAdditionalPanels.ProcessPanel" );
					}
				}

				if ( newPanels.Count == 0 )
				{
					// When no new handle produces a usable panel, the matrix is returned
					// unchanged, except for the 180-degree flip applied above.
					return origMatrix;
				}

				// Get the panel angle from the first new panel
				double angle = newPanels[0].mAngle;

				// ZOOM to show the added panels for easier selection
				ZoomToAddedPanels( tr, pgdata, newPanels );

				// Build the new panels into a grid using the first panel's angle
				mWriter.WriteMessage( string.Format( "\nBuilding new grid with angle: {0:0.0}\u00b0", DoubleExtensions.RtoD( angle ) ) );
				var newGrid = BuildPanelGridRows( newPanels, angle );

				// Collect all panel handles from the new grid
				var newGridHandles = new HashSet<string>(
					newGrid.SelectMany( r => r.Panels )
						.Where( p => p.Code == 1 )
						.Select( p => p.Id ),
					StringComparer.OrdinalIgnoreCase );

				// Auto-select jumper panels based on screen proximity between old and new panels
				var jumperResult = GetAutoPanelSelection( tr, pgdata,
					new HashSet<string>( pgdata.panelGroupJson.PanelHandlesList.Where( h => !pgdata.panelGroupJson.AddedPanelHandlesList.Contains( h ) ).Select( h => h.ToUpper() ) ),
					newPanels, newGridHandles );

				// Both jumpers are needed to anchor the merge. Without either one, nothing is
				// merged.
				if ( jumperResult.Item1 == null || jumperResult.Item2 == null )
				{
					return origMatrix;
				}

				// Count new grid structure
				int newGridPanelCount = newGrid.Sum( r => r.Panels.Count( p => p.Code == 1 ) );
				int newGridRowCount = newGrid.Count;
				int newGridMaxColCount = newGrid.Max( r => r.Panels.Count );
				// Density is the share of filled cells in the bounding grid. Example: 5 panels
				// across 2 rows whose longest row has 4 cells gives 5 / (2 * 4) = 0.625. The
				// denominator is non-zero only because at least one panel reached this point.
				double newGridDensity = (double)newGridPanelCount / (newGridRowCount * newGridMaxColCount);

				mWriter.WriteMessage( "\n=== New panel grid analysis ===" );
				mWriter.WriteMessage( string.Format( "\nInstallation: {0}, Grid: {1}x{2}, Panels: {3}, Density: {4:P0}",
					pgdata.panelGroupJson.InstallationDesign, newGridRowCount, newGridMaxColCount, newGridPanelCount, newGridDensity ) );

				// Apply column stacking to the new grid ONLY if:
				// 1. Installation is Groundmount AND
				// 2. (Grid is sparse, multi-row AND multi-column) OR (Grid is single-row with multiple columns)
				if ( pgdata.panelGroupJson.InstallationDesign == AppConstants.Ground )
				{
					// Column stacking applies only to groundmount: either a sparse grid with more
					// than one row and more than one column (density at most 0.6), or a single row
					// holding two or more panels. Example: a 3x4 grid with 7 panels has density
					// 7/12 = 0.58, so it is stacked.
					bool needsColumnStack = (newGridRowCount > 1 && newGridMaxColCount > 1 && newGridDensity <= 0.6) ||
											(newGridRowCount == 1 && newGridMaxColCount > 1 && newGridPanelCount > 1);
					mWriter.WriteMessage( string.Format( "\nColumn stack check: rowCount={0}, maxColCount={1}, density={2:F2}, needsColumnStack={3}",
						newGridRowCount, newGridMaxColCount, newGridDensity, needsColumnStack ) );
					if ( needsColumnStack )
					{
						mWriter.WriteMessage( string.Format( "\n*** Groundmount jumper grid ({0}x{1} with {2} panels, {3:P0} dense) needs column stacking...",
							newGridRowCount, newGridMaxColCount, newGridPanelCount, newGridDensity ) );

						// Force column-by-column stacking for jumper grids
						int jumperRow;
						// The jumper handle is passed in so the stacker can report which row the
						// jumper ends up in after the grid is reshaped.
						newGrid = ForceStackToColumn( newGrid, jumperResult.Item2.mHandle, out jumperRow );
						mWriter.WriteMessage( string.Format( "\n*** Stacked {0} panels into column. Jumper at row {1}", newGridPanelCount, jumperRow ) );
					}
				}
				else
				{
					mWriter.WriteMessage( string.Format( "\nSkipping column stack for non-groundmount installation ({0})", pgdata.panelGroupJson.InstallationDesign ) );
				}

				// Mirror grid to match matrix render convention
				newGrid = MirrorGridRowsX( newGrid );

				// Now find positions of the selected jumper panels in both matrix and grid
				mWriter.WriteMessage( "\n=== Finding jumper positions ===" );
				mWriter.WriteMessage( string.Format( "\nSearching for original jumper handle: {0}", jumperResult.Item1.mHandle ) );

				(int, int) originalPos = FindPanelInMatrix( origMatrix, jumperResult.Item1.mHandle );
				if ( originalPos.Item1 == -1 || originalPos.Item2 == -1 )
				{
					// A jumper that came from a block may be stored in the matrix under its
					// composite handle instead of its own handle. That composite handle is tried
					// before the lookup is given up.
					var compositeHandle = GetCompositeJumperHandle( jumperResult.Item1, pgdata.panelGroupJson.PanelHandlesList );
					if ( compositeHandle != null )
					{
						mWriter.WriteMessage( string.Format( "\nOriginal jumper lookup tried: {0}, {1}",
							jumperResult.Item1.mHandle, compositeHandle ) );
						originalPos = FindPanelInMatrix( origMatrix, compositeHandle );
					}
				}
				mWriter.WriteMessage( string.Format( "\nOriginal jumper found at matrix position: [{0},{1}]", originalPos.Item1, originalPos.Item2 ) );

				// The lookup is checked again after the composite fallback, because both tries can
				// miss.
				if ( originalPos.Item1 == -1 || originalPos.Item2 == -1 )
				{
					mWriter.WriteMessage( "\n*** ERROR: Could not find original panel in matrix!" );
					return origMatrix;
				}

				mWriter.WriteMessage( string.Format( "\nSearching for new jumper handle: {0}", jumperResult.Item2.mHandle ) );
				(int, int) newPos = FindPanelInRows( newGrid, jumperResult.Item2.mHandle );
				if ( newPos.Item1 == -1 || newPos.Item2 == -1 )
				{
					var compositeHandle = GetCompositeJumperHandle( jumperResult.Item2, pgdata.panelGroupJson.AddedPanelHandlesList );
					if ( compositeHandle != null )
					{
						mWriter.WriteMessage( string.Format( "\nNew jumper lookup tried: {0}, {1}",
							jumperResult.Item2.mHandle, compositeHandle ) );
						newPos = FindPanelInRows( newGrid, compositeHandle );
					}
				}
				mWriter.WriteMessage( string.Format( "\nNew jumper found at grid position: [{0},{1}]", newPos.Item1, newPos.Item2 ) );

				if ( newPos.Item1 == -1 || newPos.Item2 == -1 )
				{
					mWriter.WriteMessage( "\n*** ERROR: Could not find new panel in grid!" );
					return origMatrix;
				}

				// Merge the new grid into the original matrix
				MatrixJson newMatrix = MergeGrids( origMatrix, newGrid,
					originalPos, newPos,
					jumperResult.Item3, pgdata.panelGroupJson.InstallationDesign );

				// Island detection: check if the merge created disconnected panel groups
				var islands = DetectIslands( newMatrix );
				// When the merge leaves disconnected groups, the merged matrix is thrown away.
				// Panels outside the largest island are queued into AddedPanelHandlesList, with no
				// duplicates regardless of case, so the next solve picks them up. If two islands
				// are equally large, the first one in DetectIslands order is kept.
				if ( islands.Count > 1 )
				{
					// Keep the largest island as the primary jumper path
					var largestIsland = islands.OrderByDescending( i => i.Count ).First();

					// Collect all panel handles from other islands
					var otherIslands = islands.Where( i => i != largestIsland ).ToList();
					var extraHandles = new List<string>();
					foreach ( var island in otherIslands )
					{
						extraHandles.AddRange( ExtractIslandPanelHandles( newMatrix, island ) );
					}

					// Add these panels to AddedPanelHandlesList so the user can re-solve with them
					foreach ( var handle in extraHandles )
					{
						if ( !pgdata.panelGroupJson.AddedPanelHandlesList.Contains( handle, StringComparer.OrdinalIgnoreCase ) )
						{
							pgdata.panelGroupJson.AddedPanelHandlesList.Add( handle );
						}
					}

					mWriter.WriteMessage( string.Format(
						"\nIsland detected: {0} panels added to jumper flow. Run SOLVE again.",
						extraHandles.Count ) );

					// Return original matrix
					return origMatrix;
				}

				// Reset Sequences to NumPanelsInSequence for groundmount after merge
				if ( pgdata.panelGroupJson.InstallationDesign == AppConstants.Ground )
				{
					int ttlCombined = mSettings.NumPanelsInSequence;
					// For groundmount, Sequences becomes one entry equal to the configured panels
					// per sequence, replacing whatever sequence split the merge produced.
					newMatrix.Sequences = new List<int> { ttlCombined };
					mWriter.WriteMessage( $"\n*** Groundmount merge: Reset Sequences to [{ttlCombined}]" );
				}

				return newMatrix;
			}
			catch ( System.Exception ex )
			{
				Telemetry.TrackException( ex, "BranchCmd.AddAdditionalPanels" );
				return origMatrix;
			}
		}


		// ZOOM to show the added panels for easier selection
		private void ZoomToAddedPanels( Transaction tr, PanelGroupData pgdata, List<Panel> newPanels )
		{
			try
			{
				Point3d firstPt = PointExtensions.as3d( newPanels[0].mCentrePt );
				var extents = new Extents3d( firstPt, firstPt );
				var origBlkRef = tr.GetObject( pgdata.blockObjectId, OpenMode.ForRead ) as BlockReference;

				// Add extents of the original block
				if ( origBlkRef != null )
				{
					extents.AddExtents( origBlkRef.GeometricExtents );
				}

				// Add extents of all new panels
				foreach ( var panel in newPanels )
				{
					Point3d ptCenter = PointExtensions.as3d( panel.mCentrePt );
					extents.AddPoint( ptCenter );
				}

				// Add buffer for better visibility
				Vector3d buffer = ( extents.MaxPoint - extents.MinPoint ) * 0.1;
				extents.AddPoint( extents.MinPoint - buffer );
				extents.AddPoint( extents.MaxPoint + buffer );

				// Calculate dimensions
				double height = extents.MaxPoint.Y - extents.MinPoint.Y;
				double width = extents.MaxPoint.X - extents.MinPoint.X;

				// Ensure minimum viewport size
				if ( height < 50 )
					height = 50;
				if ( width < 50 )
					width = 50;

				// Set the view
				var curView = mPrompt.GetCurrentView();
				curView.CenterPoint = new Point2d(
					( extents.MinPoint.X + extents.MaxPoint.X ) / 2,
					( extents.MinPoint.Y + extents.MaxPoint.Y ) / 2
				);
				curView.Height = height;
				curView.Width = width;

				mPrompt.SetCurrentView( curView );
				mWriter.WriteMessage( "\n\nZoomed to " + pgdata.name + " for panel selection" );
			}
			catch ( System.Exception ex )
			{
				Telemetry.TrackException( ex, "BranchCmd.ZoomToAddedPanels" );
			}
		}


		// ZOOM to show only the new panels (not the base block) for easier selection
		private void ZoomToNewPanels( List<Panel> newPanels )
		{
			try
			{
				// With no panels the extents stay empty, so there is nothing to zoom to.
				if ( newPanels == null || newPanels.Count == 0 )
					return;

				Point3d firstPt = PointExtensions.as3d( newPanels[0].mCentrePt );
				var extents = new Extents3d( firstPt, firstPt );

				// Add extents of all new panels
				foreach ( var panel in newPanels )
				{
					Point3d ptCenter = PointExtensions.as3d( panel.mCentrePt );
					extents.AddPoint( ptCenter );
				}

				// Add buffer around the new panels for better visibility
				Vector3d buffer = ( extents.MaxPoint - extents.MinPoint ) * 0.2;
				extents.AddPoint( extents.MinPoint - buffer );
				extents.AddPoint( extents.MaxPoint + buffer );

				// Calculate dimensions with minimum viewport size
				double height = extents.MaxPoint.Y - extents.MinPoint.Y;
				double width = extents.MaxPoint.X - extents.MinPoint.X;

				if ( height < 50 )
					height = 50;
				if ( width < 50 )
					width = 50;

				// Set the view to zoom to new panels
				var curView = mPrompt.GetCurrentView();
				curView.CenterPoint = new Point2d(
					( extents.MinPoint.X + extents.MaxPoint.X ) / 2,
					( extents.MinPoint.Y + extents.MaxPoint.Y ) / 2
				);
				curView.Height = height;
				curView.Width = width;

				mPrompt.SetCurrentView( curView );
				mWriter.WriteMessage( "\n\nZoomed to new panels for selection" );
			}
			catch ( System.Exception ex )
			{
				Telemetry.TrackException( ex, "BranchCmd.ZoomToNewPanels" );
			}
		}


		/// <summary>
		/// This reverses both the rows and the panels within each row. Dwgname, Modify and the
		/// Sequences list reference are carried over from the original.
		/// </summary>
		private MatrixJson RotateMatrix180( MatrixJson original )
		{
			var rotated = new MatrixJson();
			rotated.Dwgname = original.Dwgname;
			rotated.Modify = original.Modify;
			rotated.Sequences = original.Sequences;

			// Reverse row order and reverse panel order within rows
			for ( int r = original.Rows.Count - 1; r >= 0; r-- )
			{
				var row = new PanelRowJson();
				for ( int c = original.Rows[r].Panels.Count - 1; c >= 0; c-- )
				{
					row.Panels.Add( original.Rows[r].Panels[c] );
				}
				rotated.Rows.Add( row );
			}

			return rotated;
		}

		private List<PanelRowJson> RotateGridRows180( List<PanelRowJson> original )
		{
			var rotated = new List<PanelRowJson>();

			// Reverse row order and reverse panel order within rows
			for ( int r = original.Count - 1; r >= 0; r-- )
			{
				var row = new PanelRowJson();
				for ( int c = original[r].Panels.Count - 1; c >= 0; c-- )
				{
					row.Panels.Add( original[r].Panels[c] );
				}
				rotated.Add( row );
			}

			return rotated;
		}

		private List<PanelRowJson> MirrorGridRowsX( List<PanelRowJson> original )
		{
			// Build a new mirrored grid from original, preserving the relative jumper positions
			var mirrored = new List<PanelRowJson>();

			// Process rows in reverse order
			for ( int r = original.Count - 1; r >= 0; r-- )
			{
				var newRow = new PanelRowJson();

				// Copy panels in forward order; only the row order is reversed
				for ( int c = 0; c < original[r].Panels.Count; c++ )
				{
					newRow.Panels.Add( original[r].Panels[c] );
				}

				mirrored.Add( newRow );
			}

			return mirrored;
		}

		/// <summary>
		/// Resolve a composite handle ("outerHandle_insertHandle") to a Panel.
		/// Uses ResolveCompositePanelRectangle for rectangle-based composite panels.
		/// Falls back to SetByEntity on the inner entity of the block reference.
		/// </summary>
		private Panel ResolveCompositePanel( Transaction tr, string handle, PanelGroupData pgdata,
			Dictionary<string, Dictionary<string, Rectangle>> compositeRoots )
		{
			try
			{
				// First: try rectangle-based composite resolution
				var rect = ResolveCompositePanelRectangle( tr, handle, compositeRoots );
				if ( rect != null )
				{
					var rectPanel = new Panel( rect, pgdata.panelGroupJson.InstallationDesign );
					rectPanel.mHandle = handle;
					return rectPanel;
				}

				// Second: fall back to original composite handle resolution
				if ( !HandleResolver.TrySplitComposite( handle, out string insertHandle, out string outerHandle ) )
					return null;

				ObjectId outerId = HandleResolver.GetObjectIdFromHandle( mDb, outerHandle );
				ObjectId insertId = HandleResolver.GetObjectIdFromHandle( mDb, insertHandle );
				if ( outerId.IsNull || insertId.IsNull )
					return null;

				var innerEntity = tr.GetObject( outerId, OpenMode.ForRead ) as Entity;
				var blockRef = tr.GetObject( insertId, OpenMode.ForRead ) as BlockReference;
				// The inner entity must belong to the block definition the insert points at.
				// Otherwise the two halves of the composite handle do not belong together.
				if ( innerEntity == null || blockRef == null || innerEntity.OwnerId != blockRef.BlockTableRecord )
					return null;

				var panel = new Panel();

				if ( !panel.SetByEntity( innerEntity, pgdata.panelDef, pgdata.panelGroupJson.InstallationDesign ) )
					return null;

				var local = PointExtensions.as3d( panel.mCentrePt );
				// The inner entity is read in block coordinates. Its centre and angle are moved
				// into drawing space with the insert's transform and rotation.
				panel.mCentrePt = PointExtensions.as2d( local.TransformBy( blockRef.BlockTransform ) );
				panel.mAngle += blockRef.Rotation;
				panel.mHandle = handle;
				return panel;
			}
			catch
			{
				return null;
			}
		}

		private (Panel originalJumper, Panel newJumper, string relation) GetAutoPanelSelection(
			Transaction tr, PanelGroupData pgdata, HashSet<string> existingHandles, List<Panel> newPanels,
			HashSet<string> newGridIds )
		{
			var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

			// Load ALL existing panels from the ORIGINAL handles (for finding the closest old panel)
			var allExistingPanels = new List<Panel>();
			var compositeRoots = new Dictionary<string, Dictionary<string, Rectangle>>( StringComparer.OrdinalIgnoreCase );
			foreach ( var handle in existingHandles )
			{
				try
				{
					if ( HandleResolver.IsCompositeHandle( handle ) )
					{
						var compositePanel = ResolveCompositePanel( tr, handle, pgdata, compositeRoots );
						if ( compositePanel == null )
							continue;
						allExistingPanels.Add( compositePanel );
						continue;
					}

					ObjectId objectId = AcadCommandBaseCore.GetObjectIdFromHandle( mDb, handle );
					if ( objectId == ObjectId.Null )
						continue;

					Entity ent = tr.GetObject( objectId, OpenMode.ForRead ) as Entity;
					if ( ent == null )
						continue;

					var panel = new Panel();
					if ( panel.SetByEntity( ent, pgdata.panelDef, pgdata.panelGroupJson.InstallationDesign ) )
						allExistingPanels.Add( panel );
				}
				catch { }
			}

			if ( allExistingPanels.Count == 0 || newPanels.Count == 0 )
			{
				ed.WriteMessage( "\n[AUTO] Cannot auto-select jumper panels: no existing or new panels loaded." );
				return (null, null, null);
			}

			// Filter new panels to only those in the new grid.
			// Fall back to all new panels if filtering removes everything.
			var filteredNew = newPanels.Where( p => newGridIds.Contains( p.mHandle ) ).ToList();
			if ( filteredNew.Count == 0 )
				filteredNew = newPanels;
			if ( filteredNew.Count < newPanels.Count )
				ed.WriteMessage( string.Format( "\n[AUTO] Jumper candidates: {0} of {1} new panels are in the new grid",
					filteredNew.Count, newPanels.Count ) );

			// Find the closest existing panel to any new panel
			Panel origBest = null;
			Panel newBest = null;
			double minDist = double.MaxValue;

			foreach ( var existingPanel in allExistingPanels )
			{
				foreach ( var newPanel in filteredNew )
				{
					double dx = existingPanel.mCentrePt.X - newPanel.mCentrePt.X;
					double dy = existingPanel.mCentrePt.Y - newPanel.mCentrePt.Y;
					double dist = Math.Sqrt( dx * dx + dy * dy );

					// The test is a strict less-than, so when distances tie the first pair met is
					// kept.
					if ( dist < minDist )
					{
						minDist = dist;
						origBest = existingPanel;
						newBest = newPanel;
					}
				}
			}

			if ( origBest == null || newBest == null )
			{
				return (null, null, null);
			}

			// Determine relationship based on screen coordinates
			// newBest.mCentrePt is relative to origBest
			double relX = newBest.mCentrePt.X - origBest.mCentrePt.X;
			double relY = newBest.mCentrePt.Y - origBest.mCentrePt.Y;

			// The relation gives the quadrant of the new jumper relative to the old one. A zero
			// offset counts as Top or Right.
			string verticalPart = relY >= 0 ? "Top" : "Bottom";
			string horizontalPart = relX >= 0 ? "Right" : "Left";

			// Note: verticalPart represents how new panel is positioned relative to the original
			string relation = verticalPart + horizontalPart;

			ed.WriteMessage( "\n[AUTO] Jumper auto-selected: origin=" + origBest.mHandle + ", dest=" + newBest.mHandle );
			ed.WriteMessage( string.Format( "\n[AUTO] Distance={0:F1} units, relationship={1}", minDist, relation ) );

			return (origBest, newBest, relation);
		}
	}
}
