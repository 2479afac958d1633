// Members that only 009's copy of BranchCmd has, copied from ObteVio2024/LeftOut/BranchCmd.BatchStringerAndAddedPanels.cs (010's copy is the one built).
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Test1;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    public partial class BranchCmd
    {
        /// <summary>
        /// Determines whether the added panels extend the panel group along a row or a column.
        /// </summary>
        /// <param name="tr">The transaction to use.</param>
        /// <param name="pgdata">The panel group data.</param>
        /// <returns>"Row" if the added panels lie further from the group centre horizontally than vertically, "Column" otherwise.</returns>
        private string DetermineRowOrColumn(Transaction tr, PanelGroupData pgdata)
        {
            // "Column" is returned when there are no bounds, no readable new panels, or any
            // exception, so callers always get one of the two values.
            string RowColumn = "Column"; // Default to "Column"

            try
            {
                // Get the panel group bounds
                Point2d panelGroupRectCentre = new Point2d();
                bool foundBounds = false;

                // The block's geometric extents are preferred. Panel centres are averaged only
                // when the block is missing or isn't an Entity.
                if (!pgdata.blockObjectId.IsNull)
                {
                    Entity blockEntity = tr.GetObject(pgdata.blockObjectId, OpenMode.ForRead) as Entity;
                    if (blockEntity != null)
                    {
                        Extents3d bounds = blockEntity.GeometricExtents;
                        var centerPoint = new Point3d((bounds.MinPoint.X + bounds.MaxPoint.X) / 2,
                                                    (bounds.MinPoint.Y + bounds.MaxPoint.Y) / 2, 0);
                        panelGroupRectCentre = new Point2d(centerPoint.X, centerPoint.Y);
                        foundBounds = true;
                    }
                }

                if (!foundBounds)
                {
                    // Fallback: use panel handles to determine group center
                    var groupPanels = new Dictionary<string, Point2d>();

                    // First get original panels from matrix
                    foreach (var row in pgdata.matrixJson.Rows)
                    {
                        foreach (PanelJson panel in row.Panels)
                        {
                            // Only Code 1 cells are read as panels. Other codes are left out of
                            // the fallback centre.
                            if (panel.Code == 1) // Valid panel
                            {
                                try
                                {
                                    ObjectId panelId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, panel.Id);
                                    Entity panelEntity = tr.GetObject(panelId, OpenMode.ForRead) as Entity;
                                    if (panelEntity != null)
                                    {
                                        Panel p = new Panel();
                                        if (p.SetByEntity(panelEntity, pgdata.panelDef, pgdata.panelGroupJson.InstallationDesign))
                                        {
                                            // The panel Id is used as the key, so a handle that
                                            // appears twice in the matrix is counted only once in
                                            // the average.
                                            groupPanels[panel.Id] = p.mCentrePt;
                                        }
                                    }
                                }
                                catch
                                {
                                    // Continue processing other panels
                                }
                            }
                        }
                    }

                    // Calculate center from existing panels if we have any
                    if (groupPanels.Count > 0)
                    {
                        // The fallback centre is the mean of the valid panel centres, not the
                        // centre of their bounding box. A cluster of panels on one side therefore
                        // pulls it toward that side.
                        var avgX = groupPanels.Values.Average(p => p.X);
                        var avgY = groupPanels.Values.Average(p => p.Y);
                        panelGroupRectCentre = new Point2d(avgX, avgY);
                        foundBounds = true;
                    }
                }

                // Get positions of new panels (those with added handles)
                var newPanelPositions = new List<Point2d>();
                foreach (string handle in pgdata.panelGroupJson.AddedPanelHandlesList)
                {
                    try
                    {
                        ObjectId panelId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                        Entity panelEntity = tr.GetObject(panelId, OpenMode.ForRead) as Entity;
                        if (panelEntity != null)
                        {
                            Panel p = new Panel();
                            if (p.SetByEntity(panelEntity, pgdata.panelDef, pgdata.panelGroupJson.InstallationDesign))
                            {
                                newPanelPositions.Add(p.mCentrePt);
                            }
                        }
                    }
                    catch
                    {
                        // Continue processing other panels
                    }
                }

                // If we have both group bounds and new panel positions, determine orientation
                if (foundBounds && newPanelPositions.Count > 0)
                {
                    double totalDX = 0;
                    double totalDY = 0;

                    foreach (Point2d pos in newPanelPositions)
                    {
                        // The absolute offsets are summed over all new panels. For example, two
                        // panels at (+10, +2) and (-8, -1) from the centre give DX 18 and DY 3, so
                        // the result is "Row". A tie gives "Column".
                        totalDX += Math.Abs(pos.X - panelGroupRectCentre.X);
                        totalDY += Math.Abs(pos.Y - panelGroupRectCentre.Y);
                    }

                    // Determine if new panels are arranged horizontally (Row) or vertically (Column)
                    RowColumn = totalDX > totalDY ? "Row" : "Column";
                }
            }
            catch (System.Exception)
            {
                // If anything goes wrong, default to "Column"
                RowColumn = "Column";
            }

            return RowColumn;
        }

        private int GetStringCountFromJson(string json)
        {
            try
            {
                var matrixJson = JsonConvert.DeserializeObject(json, typeof(MatrixJson)) as MatrixJson; // Use MatrixJson here
                // Strings per request are read from Sequences[2] + Sequences[3]. For example, with
                // Sequences = [x, y, 3, 2] this request counts as 5 strings. A missing or short
                // list, or JSON that won't parse, counts as 1 so every request still adds weight
                // to a batch.
                return (matrixJson?.Sequences != null && matrixJson.Sequences.Count >= 4)
                    ? matrixJson.Sequences[2] + matrixJson.Sequences[3]
                    : 1;
            }
            catch
            {
                return 1; // Fallback
            }
        }
    }
}
