// Members that only 009's copy of BranchCmd has, copied from ObteVio2024/LeftOut/BranchCmd.ManualStringing.cs (010's copy is the one built).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;
using BranchCmdCore = ObteVio.BranchCmdCore;
using Leaf.Branch.Drawing;
using Leaf.Branch.Placement;
using Leaf.Branch.Commands;
using Leaf.Branch.Models;
using Leaf.Branch.Analysis;
using Leaf.Branch.MultiString;
using Leaf.Branch.CloudSolver;
using Leaf.Branch.Telemetry;
using Leaf.Branch.Backup;
using Leaf.Branch.Utilities;
using Leaf.Hardware.Services;
using Leaf.Branch.BridgeConnections;
using System.IO;
using Leaf.Commands.Core;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    public partial class BranchCmd
    {
        /// <summary>
        /// Maps each panel handle stored in a string's LEAF XData to that string. GetStrings runs
        /// its own transaction over every string in model space. The caller's transaction is used
        /// only to reopen each string's polyline.
        /// </summary>
        public Dictionary<string, Cable> GetPanelToStringMap(Transaction tr)
        {
            var map = new Dictionary<string, Cable>();
            // The arguments take every string with no prompt. A null inverter number keeps strings
            // of all inverters.
            var existingStrings = GetStrings(true, null, false);

            foreach (var cable in existingStrings)
            {

                var polyline = tr.GetObject(cable.mPolylineObjectId, OpenMode.ForRead) as Polyline;
                if (polyline == null) continue;

                // CableXData is built again from the raw XData because the Cable objects from
                // GetStrings do not expose the panel-handle list here.
                var xdata = polyline.GetXDataForApplication("LEAF");
                var cableXData = new CableXData(xdata);

                if (cableXData.mPanelHandles != null)
                {

                    foreach (var handle in cableXData.mPanelHandles)
                    {

                        // Keys are upper-cased so a lookup with a handle in either case finds the
                        // same panel. FindCableByHandle also compares handles in upper case.
                        var cleanHandle = handle.ToUpper();

                        // When two strings list the same panel, the string read first keeps it and
                        // later ones are ignored.
                        if (!map.ContainsKey(cleanHandle))
                        {
                            map[cleanHandle] = cable;
                        }
                    }
                }

            }

            return map;
        }

        /// <summary>
        /// Turns the map's keys into the distinct ObjectIds of the panels they name. Handles that
        /// no longer resolve give ObjectId.Null and are left out.
        /// </summary>
        private List<ObjectId> GetAssignedPanelObjectIds(Transaction tr,
            Dictionary<string, Cable> panelToStringMap)
        {
            var assignedPanelIds = new List<ObjectId>();

            foreach (var panelHandleWithSeq in panelToStringMap.Keys)
            {
                string panelHandle = panelHandleWithSeq;
                // A key may carry a suffix after a colon. Only the part before the first colon is
                // the handle, so "2A4F:3" resolves to handle 2A4F.
                if (panelHandleWithSeq.Contains(":"))
                {
                    panelHandle = panelHandleWithSeq.Split(':')[0];
                }

                var panelObjectId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, panelHandle);
                // Several suffixed keys can name one panel, and the Contains check adds it only
                // once.
                if (panelObjectId != ObjectId.Null && !assignedPanelIds.Contains(panelObjectId))
                {
                    assignedPanelIds.Add(panelObjectId);
                }
            }

            return assignedPanelIds;
        }

        /// <summary>
        /// Hides the given panels by moving each one onto a frozen layer. Returns each panel's old
        /// layer so RestorePanelLayers can put it back, which means the two must be called as a
        /// pair.
        /// </summary>
        private Dictionary<ObjectId, ObjectId> FreezeAssignedPanels(Transaction tr,
            List<ObjectId> assignedPanelIds)
        {
            var originalLayers = new Dictionary<ObjectId, ObjectId>();
            // An empty list returns before the layer table is touched, so no frozen layer is
            // created.
            if (assignedPanelIds.Count == 0)
            {
                return originalLayers;
            }

            LayerTable layerTable = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
            ObjectId tempLayerId;
            if (!layerTable.Has("_TEMP_FROZEN_PANELS"))
            {
                layerTable.UpgradeOpen();
                // The holding layer is created frozen with ACI colour 8 the first time it is
                // needed. Later calls reuse it as it is.
                LayerTableRecord tempLayer = new LayerTableRecord { Name = "_TEMP_FROZEN_PANELS", IsFrozen = true, Color = Color.FromColorIndex(ColorMethod.ByAci, 8) };
                tempLayerId = layerTable.Add(tempLayer);
                tr.AddNewlyCreatedDBObject(tempLayer, true);
            }
            else
            {
                tempLayerId = layerTable["_TEMP_FROZEN_PANELS"];
            }
            foreach (var panelId in assignedPanelIds)
            {
                try
                {
                    var entity = tr.GetObject(panelId, OpenMode.ForWrite) as Entity;
                    if (entity != null)
                    {
                        // The old layer is recorded before the panel is moved. A panel that cannot
                        // be opened for write is skipped and stays out of the returned map.
                        originalLayers[panelId] = entity.LayerId;
                        entity.LayerId = tempLayerId;
                    }
                }
                catch
                {
                }
            }
            return originalLayers;
        }

        /// <summary>
        /// Puts each panel back on the layer saved by FreezeAssignedPanels. A null or empty map
        /// does nothing, and panels that cannot be opened are skipped.
        /// </summary>
        private void RestorePanelLayers(Transaction tr, Dictionary<ObjectId, ObjectId> originalLayers)
        {
            if (originalLayers == null || originalLayers.Count == 0)
            {
                return;
            }

            foreach (var kvp in originalLayers)
            {
                try
                {
                    var entity = tr.GetObject(kvp.Key, OpenMode.ForWrite) as Entity;
                    if (entity != null)
                    {
                        entity.LayerId = kvp.Value;
                    }
                }
                catch
                {
                }
            }
        }

        public Panel FindPanelNearPoint(Transaction tr, Point2d point, double tolerance)
        {
            return FindPanelNearPoint(tr, point, tolerance, null);
        }

        /// <summary>
        /// Returns the panel whose centre is closest to the point and strictly nearer than the
        /// tolerance, or null when none qualifies. A null candidate list searches all panels.
        /// </summary>
        public Panel FindPanelNearPoint(Transaction tr, Point2d point, double tolerance, List<Panel> candidatePanels)
        {
            Panel closestPanel = null;
            double closestDistance = double.MaxValue;

            var panels = candidatePanels ?? GetAllPanelsForSearch(tr);
            foreach (var panel in panels)
            {
                if (panel == null) continue;

                var panelCenter = panel.mCentrePt;
                var distance = panelCenter.GetDistanceTo(point);

                // With tolerance 5, panel centres at distances 3 and 4 give the first panel. A
                // centre at exactly 5 is rejected, and when two panels are equally close the one
                // listed first is kept.
                if (distance < tolerance && distance < closestDistance)
                {
                    closestPanel = panel;
                    closestDistance = distance;
                }
            }

            return closestPanel;
        }
    }
}
