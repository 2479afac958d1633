/*
 * Draws homerun cables from the endpoints of photovoltaic string cables to inverter blocks, and
 * lets the user move an inverter, either by dragging it or through a grid search for the lowest
 * total homerun length. Run and AddStringsToInverter share one pipeline. It loads string cables
 * into mStringList, then GroupInverterStrings turns their circuit tags into groups keyed by
 * rotation and inverter number. AddHomeRunsToEachInverter then places any missing inverter block
 * and calls DrawHomeRuns once per group. Each call draws through AddHomerun, which collects the
 * new cables in mHomerunCables. These steps pass data through instance fields, so they must run in
 * that order. InverterMove and InverterMoveSave hide an inverter's homeruns while a drag jig runs,
 * then erase or restore them.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Data;

using String = ObteVio.PvStrings.String;
using acApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio
{
    public partial class StringHomeRunCmd : AcadCommandBase
    {
        /// <summary>
        /// Built by GroupInverterStrings, one entry per cable for which CreateStringFromCable
        /// returned a non-null string.
        /// </summary>
        private List<String> mStrings;
        /// <summary>
        /// Circuit-text tags read from the string cables. Only tags whose parsed inverter number is
        /// greater than zero are kept.
        /// </summary>
        private List<StringTag> mStringTags;
        /// <summary>
        /// Groups tags that share a rotation (within 0.001) and an inverter number.
        /// AddHomeRunsToEachInverter draws one set of homeruns per key.
        /// </summary>
        private Dictionary<StringGroup, List<StringTag>> mAlignedTagsDictionary;
        /// <summary>
        /// A long line through the current group's inverter insertion point, along the group
        /// rotation. Homerun corners are placed where perpendiculars from the string endpoints
        /// cross this line.
        /// </summary>
        private LineSegment2d mXAxis;
        /// <summary>
        /// The companion line through the same point, perpendicular to mXAxis. Rebuilt for every
        /// group.
        /// </summary>
        private LineSegment2d mYAxis;
        /// <summary>
        /// Object ids of the polylines made by the latest DrawHomeRuns call. Reset at the start of
        /// every call.
        /// </summary>
        private List<ObjectId> mHomerunObjectIds;
        /// <summary>
        /// Cables made by the latest DrawHomeRuns call. AddHomeRunsToEachInverter reads this list
        /// straight after each call, before the next group resets it.
        /// </summary>
        private List<Cable> mHomerunCables;
        /// <summary>
        /// The string cables currently being processed. Run, AddStringsToInverter and the move
        /// commands each replace the whole list.
        /// </summary>
        private List<Cable> mStringList;
        private string mBlockName;
        private string mHomerunLayerName;
        /// <summary>
        /// Inverters grouped by number, because several blocks can carry the same number.
        /// GetInverterForTag picks the nearest of them.
        /// </summary>
        private Dictionary<int, List<Inverter>> mInverterDictionary;
        /// <summary>
        /// Maps panel-group outline polylines to their data. GetStringPanelGroupData expects this
        /// to be filled before it is called.
        /// </summary>
        private Dictionary<Polyline, PanelGroupData> mGroupPolylinePanelGroupDataDictionary;
        /// <summary>
        /// Reads the inverter block name and the homerun layer name from drawing settings once.
        /// Later placement and drawing use these cached names.
        /// </summary>
        public StringHomeRunCmd(bool demo = false)
        {
            mBlockName = mDrawingProperties.Default.InverterBlock;
            mHomerunLayerName = mDrawingProperties.Default.HomeRunLayer;
            mStringList = new List<Cable>();
        }

        /// <summary>
        /// The order matters. Both blocks are validated (and created if absent), the inverter
        /// lookup is rebuilt, strings are loaded, tags are grouped, and finally homeruns are drawn.
        /// It stops quietly when there are no strings, and after printing the message when a block
        /// check fails.
        /// </summary>
        public void Run(bool demo = false)
        {
            string msg = "";
            if (!IsInverterBlockValid(out msg))
            {
                mDoc.Editor.WriteMessage(msg);
                return;
            }
            if (!IsCombinerBoxBlockValid(out msg))
            {
                mDoc.Editor.WriteMessage(msg);
                return;
            }
            FindAllInverterBlocks();

            // A null inverter number is passed here, unlike AddStringsToInverter, which passes a
            // specific inverter's number.
            mStringList = GetStrings(false, null, demo);
            if (mStringList.Count < 1)
            {
                return;
            }
            // GroupInverterStrings fills mAlignedTagsDictionary, which AddHomeRunsToEachInverter
            // then iterates.
            GroupInverterStrings();

            AddHomeRunsToEachInverter();
        }

        /// <summary>
        /// Rebuilds the inverter lookup and then redraws homeruns one inverter at a time.
        /// AddStringsToInverter calls AddHomeRunsToEachInverter itself, so each inverter's groups
        /// are drawn once.
        /// </summary>
        public void ActivateDocument()
        {
            FindAllInverterBlocks();
            foreach (Inverter inverter in App.gInverterList)
            {
                // The boolean result is ignored. Inverters for which no strings are found are
                // simply skipped.
                AddStringsToInverter(inverter);
            }
        }

        /// <summary>
        /// Resolves the handle to a block reference and returns the data of the first outline
        /// polyline that contains its 2D insertion point. It returns null when the handle does not
        /// resolve, when the object is not a block reference, or when no outline contains the
        /// point.
        /// </summary>
        private PanelGroupData GetStringPanelGroupData(Transaction tr, string handle)
        {
            PanelGroupData pg = null;
            ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
            if (id != ObjectId.Null)
            {
                BlockReference stringBlockReference = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (stringBlockReference != null)
                {
                    Point2d stringPosition = stringBlockReference.Position.as2d();
                    foreach (KeyValuePair<Polyline, PanelGroupData> kvp in mGroupPolylinePanelGroupDataDictionary)
                    {
                        // Dictionary order decides the winner when outlines overlap, because the
                        // loop stops at the first hit.
                        if (kvp.Key.PointIsInside(stringPosition))
                        {
                            pg = kvp.Value;
                            break;
                        }
                    }
                }
            }
            return pg;
        }

        /// <summary>
        /// Returns the 2D position of a string endpoint that may be stored either as a block
        /// reference or as a database point. Returns null when the handle does not resolve or the
        /// object is of another type.
        /// </summary>
        private Point2d? GetStringEndpoint(Transaction tr, string handle)
        {
            ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
            if (id != ObjectId.Null)
            {
                BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br != null)
                {
                    return br.Position.as2d();
                }
                // Reached only when the object is not a block reference. The same id is reopened
                // and tested as a DBPoint.
                DBPoint dbp = tr.GetObject(id, OpenMode.ForRead) as DBPoint;
                if(dbp != null)
                {
                    return dbp.Position.as2d();
                }
            }
            return null;
        }

        /// <summary>
        /// Redraws the homeruns for one inverter by running the grouping and drawing pipeline on a
        /// string list loaded for that inverter's number. Returns false without drawing anything
        /// when no strings are found.
        /// </summary>
        public bool AddStringsToInverter(Inverter inverter)
        {
            mStringList = GetStrings(false, inverter.mNumber, false);
            if (mStringList.Count < 1)
            {
                return false;
            }
            // Rebuilds groups from the freshly loaded list, so groups from an earlier call are
            // discarded.
            GroupInverterStrings();

            AddHomeRunsToEachInverter();
            return true;
        }

        /// <summary>
        /// Interactive move that also redraws the homeruns. The selected inverter's homeruns are
        /// hidden while a jig previews the new routing. On accept, the block and its attributes
        /// move, the old homerun polylines are erased, and the jig's preview polylines are written
        /// to the database as new homeruns. On cancel, the hidden homeruns are shown again.
        /// </summary>
        public void InverterMoveSave(bool optimumPosition, bool demo = false)
        {
            if (demo)
            {
                MessageBox.Show("Select an inverter that has already been strung. As you move the inverter around the drawing, the cumulative homerun distance will update.");
            }
            PromptEntityOptions peo = new PromptEntityOptions("\nSelect inverter to move: ");
            peo.AllowNone = true;
            peo.AllowObjectOnLockedLayer = false;
            peo.SetRejectMessage("Invalid Selection");
            peo.AddAllowedClass(typeof(BlockReference), true);

            PromptEntityResult res = mDoc.Editor.GetEntity(peo);
            BlockReference inverterBlockReference = null;
            InverterMoveJig jig = null;
            List<Polyline> excludedPolylineList = new List<Polyline>();

            // Everything below needs a picked entity. Cancelling or pressing Enter at the prompt
            // ends the command silently.
            if (res.Status == PromptStatus.OK)
            {
                Inverter inverter = null;

                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    if (optimumPosition)
                    {
                        BranchCmd cmd = new BranchCmd(false);
                        List<PanelGroupData> panelGroupDataList = cmd.GetPanelGroupData(tr);
                        foreach (PanelGroupData panelGroupData in panelGroupDataList)
                        {
                            foreach (Polyline outlinePolyline in panelGroupData.GetPolylineOutlines(tr))
                            {
                                Polyline expandedPolyline = outlinePolyline.ExpandOut(50);
                                if (expandedPolyline != null)
                                {
                                    excludedPolylineList.Add(expandedPolyline);
                                }
                                outlinePolyline.Dispose();
                            }
                        }
                    }
                    // The allowed-class filter already limits the pick to block references.
                    // Inverter.CreateFromBlockReference decides whether the block is actually an
                    // inverter and returns null if it is not.
                    inverterBlockReference = tr.GetObject(res.ObjectId, OpenMode.ForRead) as BlockReference;
                    if (inverterBlockReference != null)
                    {
                        inverter = Inverter.CreateFromBlockReference(tr, inverterBlockReference);
                        if (inverter != null)
                        {
                            // Fills inverter.mHomeRuns and inverter.mStringTags, which the
                            // visibility toggle, the jig and the erase loop use later.
                            inverter.FindConnectedCables(mDb, tr);
                            mStringList = new List<Cable>();
                            // The string cables come from the global cable dictionary under the
                            // string key. The list stays empty when that key is missing.
                            if (App.gCableDictionary.ContainsKey(AppConstants.String))
                            {
                                mStringList = App.gCableDictionary[AppConstants.String];
                            }
                        }
                        else
                        {
                            mDoc.Editor.WriteMessage("\nInvalid Selection.");
                        }
                    }
                    tr.Commit();
                }
                // A move only makes sense when there are homeruns to reroute. Otherwise the user
                // is told that the inverter has no connected strings.
                if (inverter != null
                    && inverter.mHomeRuns.Count() > 0)
                {
                    using (Transaction tr = mDb.TransactionManager.StartTransaction())
                    {
                        // The existing homerun polylines are hidden in their own committed
                        // transaction, so that only the jig preview shows during the drag.
                        SetHomerunVisibility(tr, inverter, false);
                        tr.Commit();
                    }
                    Point3d? newInverterLocation = null;
                    using (Transaction tr = mDb.TransactionManager.StartTransaction())
                    {
                        // The drag can run along the inverter's string axis or perpendicular to
                        // it. dragAngles holds both angles, and toggleAxis selects which one the
                        // jig uses.
                        LineSegment2d axis = inverter.GetInverterStringAxis(tr);
                        double axisAngle = axis.StartPoint.GetVectorTo(axis.EndPoint).Angle;
                        double dragAngle = axisAngle + Math.PI / 2.0;
                        double[] dragAngles = { axisAngle, dragAngle };

                        LineSegment2d xAxis = new LineSegment2d();
                        LineSegment2d yAxis = new LineSegment2d();
                        int toggleAxis = 0;
                        HomeRunLengthForm hrlf = new HomeRunLengthForm();
                        // A modeless form is handed to the jig. The demo text says the cumulative
                        // homerun distance updates while dragging.
                        acApp.ShowModelessDialog(hrlf);
                        // Focus goes back to the main window so that the drag input reaches the
                        // drawing and not the form.
                        acApp.MainWindow.Focus();

                        PromptResult dragResult;
                        // Each keyword response ends the current drag. A fresh jig is then started
                        // from the block's original position with the other axis, until the user
                        // accepts or cancels.
                        while (true)
                        {
                            jig = new InverterMoveJig(inverterBlockReference.Position.as2d(), inverter.mNumber, dragAngles, toggleAxis, inverter.mStringTags, hrlf);
                            dragResult = mDoc.Editor.Drag(jig);
                            if (dragResult.Status != PromptStatus.Keyword)
                            {
                                break;
                            }
                            // The next axis is the opposite of the one the jig ended on. For
                            // example, if the jig used axis 0, the next jig uses axis 1.
                            toggleAxis = jig.mAxisToggle == 1 ? 0 : 1;
                        }

                        // Only an accepted drag yields a location. Cancel or any other status
                        // leaves it null, and the homeruns are restored below.
                        if (dragResult.Status == PromptStatus.OK)
                        {
                            newInverterLocation = jig.mDragPt.as3d();
                        }
                        hrlf.Close();
                        tr.Commit();
                    }

                    if (newInverterLocation.HasValue)
                    {
                        using (Transaction tr1 = mDb.TransactionManager.StartTransaction())
                        {
                            inverterBlockReference = tr1.GetObject(res.ObjectId, OpenMode.ForWrite) as BlockReference;
                            // The displacement is computed from the old position before Position
                            // is overwritten. It is then applied to every attribute reference,
                            // because attributes are separate entities and must be shifted by the
                            // same offset.
                            Matrix3d transform = Matrix3d.Displacement(new Vector3d(newInverterLocation.Value.X - inverterBlockReference.Position.X,
                                                      newInverterLocation.Value.Y - inverterBlockReference.Position.Y,
                                                      0.0));
     
                            inverterBlockReference.Position = newInverterLocation.Value;

                            foreach (ObjectId id in inverterBlockReference.AttributeCollection)
                            {
                                AttributeReference attRef = tr1.GetObject(id, OpenMode.ForWrite) as AttributeReference;
                                if (attRef != null)
                                {
                                    attRef.TransformBy(transform);
                                }
                            }

                            // The old homerun polylines are erased rather than moved, because new
                            // geometry comes from the jig.
                            foreach (Cable homerun in inverter.mHomeRuns)
                            {
                                Polyline homerunPolyline = tr1.GetObject(homerun.mPolylineObjectId, OpenMode.ForWrite) as Polyline;
                                if (homerunPolyline != null)
                                {
                                    homerunPolyline.Erase();
                                }
                            }
                            
                            // mModelSpace is reopened for write in this transaction before
                            // AddPolyline is called.
                            BlockTable bt = tr1.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                            mModelSpace = tr1.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                            ObjectId layId = GetLayer(mDb, mHomerunLayerName, 7);

                            // For each string tag the jig keeps a list of transient graphics
                            // polylines. Index 0 is saved as the homerun start and index 1 as the
                            // homerun end.
                            foreach (KeyValuePair<StringTag, List<global::Autodesk.AutoCAD.GraphicsInterface.Polyline>> kvp in jig.mPolylineDictionary)
                            {
                                StringTag stringTag = kvp.Key;
                                Cable stringCable = stringTag.mString.mCable;
                                CableData stringCableData = stringCable.mCableData;
                                string circuitString = stringCable.mCircuit;
                                List<global::Autodesk.AutoCAD.GraphicsInterface.Polyline> polylineList = kvp.Value;

                                // Tags without exactly two preview polylines get no new homerun
                                // cables.
                                if (polylineList != null
                                    && polylineList.Count == 2)
                                {
                                    global::Autodesk.AutoCAD.GraphicsInterface.Polyline polyline0 = polylineList[0];
                                    if (polyline0 != null)
                                    {
                                        // Colour 256 is ByLayer, so these homeruns take the
                                        // homerun layer's colour, unlike AddHomerun, which uses
                                        // the group colour.
                                        Polyline homerunStartPolyline = AddPolyline(tr1, PolylinePts(polyline0), layId, 256, false);
                                        homerunStartPolyline.ConstantWidth = VisualSize(ModuleVisualElement.HomerunCableWidth);
                                        // The xdata links the polyline back to the string cable,
                                        // the moved inverter and the tag by handle. It is attached
                                        // only when CableXData reports itself valid.
                                        CableXData homerunStartXData = new CableXData(AppConstants.HomeRunStart, circuitString, stringCable.mHandle, inverterBlockReference.Handle.ToString(), stringTag.mHandle);
                                        if (homerunStartXData.mValid)
                                        {
                                            homerunStartPolyline.XData = homerunStartXData.BuildResultBuffer();
                                        }
                                    }
                                    global::Autodesk.AutoCAD.GraphicsInterface.Polyline polyline1 = polylineList[1];
                                    if (polyline1 != null)
                                    {
                                        Polyline homerunEndPolyline = AddPolyline(tr1, PolylinePts(polyline1), layId, 256, false);
                                        homerunEndPolyline.ConstantWidth = VisualSize(ModuleVisualElement.HomerunCableWidth);
                                        CableXData homerunEndXData = new CableXData(AppConstants.HomeRunEnd, circuitString, stringCable.mHandle, inverterBlockReference.Handle.ToString(), stringTag.mHandle);
                                        if (homerunEndXData.mValid)
                                        {
                                            homerunEndPolyline.XData = homerunEndXData.BuildResultBuffer();
                                        }
                                    }
                                }
                            }
                            tr1.Commit();
                        }
                    }
                    else
                    {             
                        // A cancelled drag leaves the block in place, so the homeruns hidden
                        // earlier are shown again.
                        using (Transaction tr = mDb.TransactionManager.StartTransaction())
                        {
                            SetHomerunVisibility(tr, inverter, true);
                            tr.Commit();
                        }
                    }
                }
                else
                {
                    mDoc.Editor.WriteMessage("\nThe selected inverter is not connected to strings");
                }
            }

        }

        /// <summary>
        /// Moves an inverter either by interactive drag or, when optimumPosition is set, by a grid
        /// search for the position with the least total homerun length. The block and its
        /// attributes are moved and the old homerun polylines are erased. The inverter number is
        /// returned only when the block actually moved. It is null after a cancelled pick, a failed
        /// search, a cancelled drag or an inverter without homeruns.
        /// </summary>
        public int? InverterMove(ObjectId blockId, bool optimumPosition, bool demo = false)
        {
            int? inverterNumber = null;
            if (demo)
            {
                MessageBox.Show("Select an inverter that has already been strung. As you move the inverter around the drawing, the cumulative homerun distance will update.");
            }
            // A caller can pass a known block id to skip the prompt. With a null id the user is
            // asked to pick one.
            if (blockId == ObjectId.Null)
            {
                PromptEntityOptions peo = new PromptEntityOptions("\nSelect Inverter Block: ");
                peo.AllowNone = true;
                peo.AllowObjectOnLockedLayer = false;
                peo.SetRejectMessage("Invalid Selection");
                peo.AddAllowedClass(typeof(BlockReference), true);

                PromptEntityResult res = mDoc.Editor.GetEntity(peo);
                if (res.Status == PromptStatus.OK)
                {
                    blockId = res.ObjectId;
                }
            }
            BlockReference inverterBlockReference = null;
            InverterMoveJig jig = null;
            List<Polyline> excludedPolylineList = new List<Polyline>();

            // Still null here when the prompt was cancelled, and then the method returns null.
            if (blockId != ObjectId.Null)
            {
                Inverter inverter = null;

                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    if (optimumPosition)
                    {
                        BranchCmd cmd = new BranchCmd(false);
                        List<PanelGroupData> panelGroupDataList = cmd.GetPanelGroupData(tr);
                        foreach (PanelGroupData panelGroupData in panelGroupDataList)
                        {
                            foreach (Polyline outlinePolyline in panelGroupData.GetPolylineOutlines(tr))
                            {
                                Polyline expandedPolyline = outlinePolyline.ExpandOut(50);
                                if (expandedPolyline != null)
                                {
                                    excludedPolylineList.Add(expandedPolyline);
                                }
                                outlinePolyline.Dispose();
                            }
                        }
                    }
                    // The outline polylines were expanded by 50 and collected above. They become
                    // no-go zones for the candidate positions in the optimum search.
                    inverterBlockReference = tr.GetObject(blockId, OpenMode.ForRead) as BlockReference;
                    if (inverterBlockReference != null)
                    {
                        int colorIndex = inverterBlockReference.ColorIndex;
                        inverter = Inverter.CreateFromBlockReference(tr, inverterBlockReference);
                        if (inverter != null)
                        {
                            inverter.FindConnectedCables(mDb, tr);
                            mStringList = new List<Cable>();
                            if (App.gCableDictionary.ContainsKey(AppConstants.String))
                            {
                                mStringList = App.gCableDictionary[AppConstants.String];
                            }
                        }
                        else
                        {
                            mDoc.Editor.WriteMessage("\nInvalid Selection.");
                        }
                    }
                    tr.Commit();
                }
                // Both branches below need existing homeruns. The jig works from
                // inverter.mStringTags, and the erase step uses inverter.mHomeRuns.
                if (inverter != null
                    && inverter.mHomeRuns.Count() > 0)
                {
                    using (Transaction tr = mDb.TransactionManager.StartTransaction())
                    {
                        SetHomerunVisibility(tr, inverter, false);
                        tr.Commit();
                    }
                    Point3d? newInverterLocation = null;
                    Dictionary<StringTag, List<global::Autodesk.AutoCAD.GraphicsInterface.Polyline>> polylineDictionary = new Dictionary<StringTag, List<global::Autodesk.AutoCAD.GraphicsInterface.Polyline>>();
                    using (Transaction tr = mDb.TransactionManager.StartTransaction())
                    {
                        // The two drag angles are the string-axis direction and its perpendicular.
                        // toggleAxis selects between them in both the search and the manual drag.
                        LineSegment2d axis = inverter.GetInverterStringAxis(tr);
                        double axisAngle = axis.StartPoint.GetVectorTo(axis.EndPoint).Angle;
                        double dragAngle = axisAngle + Math.PI / 2.0;

                        double[] dragAngles = { axisAngle, dragAngle };

                        int toggleAxis = 0;

                        if (optimumPosition)
                        {
                            Extents3d extents3d = new Extents3d();

                            // Only strings assigned to this inverter's number define the search
                            // area.
                            List<Cable> cableList = mStringList.Where(c => c.mInverterNumber == inverter.mNumber).ToList();

                            int totalStringCount = 0;
                            if (cableList != null
                                && cableList.Count > 0)
                            {
                                foreach (Cable cable in cableList)
                                {
                                    Autodesk.AutoCAD.DatabaseServices.Entity polygon = tr.GetObject(cable.mPolylineObjectId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                                    if (polygon != null)
                                    {
                                        extents3d.AddExtents(polygon.GeometricExtents);
                                        totalStringCount++;
                                    }
                                }
                            }

                            // The guard receives the count of cable entities actually opened and
                            // their combined extents. When it refuses, the inverter stays put and
                            // nothing is moved.
                            if (!InverterPositionGuard.CanSearch(totalStringCount,
                                                                 extents3d.MinPoint.X, extents3d.MinPoint.Y,
                                                                 extents3d.MaxPoint.X, extents3d.MaxPoint.Y))
                            {
                                mDoc.Editor.WriteMessage(string.Format("\nInverter {0} has no connected strings; its position is unchanged.",
                                                                       inverter.mNumber));
                            }
                            else
                            {
                                Point2d topLeft = new Point2d(extents3d.MinPoint.X, extents3d.MinPoint.Y);
                                Point2d bottomRight = new Point2d(extents3d.MaxPoint.X, extents3d.MaxPoint.Y);

                                // Adding points 50 units beyond the min and max corners grows the
                                // box by 50 on every side. For example, string extents
                                // (0,0)-(200,100) become a search box of (-50,-50)-(250,150).
                                extents3d.AddPoint(topLeft.AddXY(-50, -50).as3d());
                                extents3d.AddPoint(bottomRight.AddXY(50, 50).as3d());

                                double bottomLeft_X = extents3d.MinPoint.X;
                                double bottomLeft_Y = extents3d.MinPoint.Y;
                                double topRight_X = extents3d.MaxPoint.X;
                                double topRight_Y = extents3d.MaxPoint.Y;
                                double spacing = 20.0;
                                // Candidate points are laid out over the grown box at a spacing of
                                // 20 drawing units.
                                IReadOnlyList<(double x, double y)> searchPoints =
                                    InverterMoveSearch.Plan(bottomLeft_X, bottomLeft_Y, topRight_X, topRight_Y,
                                                            spacing, 10000);

                                double? minDistance = null;
                                Point2d? bestPoint = null;

                                int toggleAxisFinal = 0;
                                DateTime searchStart = DateTime.Now;
                                int evaluated = 0;

                                // One jig instance, with no form, is reused for every candidate.
                                // Its drag point and axis toggle are set directly instead of
                                // running an interactive drag.
                                jig = new InverterMoveJig(inverterBlockReference.Position.as2d(),
                                                          inverter.mNumber, dragAngles, 0,
                                                          inverter.mStringTags, null);

                                foreach ((double x, double y) candidate in searchPoints)
                                {
                                    Point2d dragPt = new Point2d(candidate.x, candidate.y);

                                    bool pointIsExcluded = false;
                                    // A candidate inside any expanded panel-group outline is
                                    // skipped, which keeps the inverter at least 50 units outside
                                    // the arrays.
                                    foreach (Polyline excludePolyline in excludedPolylineList)
                                    {
                                        if (excludePolyline.PointIsInside(dragPt))
                                        {
                                            pointIsExcluded = true;
                                            break;
                                        }
                                    }

                                    if (!pointIsExcluded)
                                    {
                                        // Each allowed point is scored with both axis
                                        // orientations. BuildPolylineDictionary returns the total
                                        // homerun length for the current point and toggle.
                                        List<int> toggleList = new List<int> { 0, 1 };
                                        foreach (int toggleInt in toggleList)
                                        {
                                            jig.mDragPt = dragPt;
                                            jig.mAxisToggle = toggleInt;

                                            double totalDistance = jig.BuildPolylineDictionary(null);
                                            // Only a strictly smaller total replaces the best, so
                                            // ties keep the first pair evaluated. For example,
                                            // A/0=120 and A/1=110 make A/1 best, and a later
                                            // B/0=110 does not replace it.
                                            if (!minDistance.HasValue
                                                || totalDistance < minDistance.Value)
                                            {
                                                minDistance = totalDistance;
                                                bestPoint = new Point2d(jig.mDragPt.X, jig.mDragPt.Y);
                                                toggleAxisFinal = toggleInt;
                                            }
                                            evaluated++;
                                        }
                                    }
                                }

                                // bestPoint stays null when every candidate was excluded or the
                                // plan was empty. The failure is then reported and the homeruns
                                // are restored.
                                if (bestPoint.HasValue)
                                {
                                    jig.mDragPt = bestPoint.Value;
                                    jig.mAxisToggle = toggleAxisFinal;
                                    // Rebuilding at the winning point leaves the jig's polyline
                                    // dictionary matching the chosen position rather than the last
                                    // candidate tried.
                                    jig.BuildPolylineDictionary(null);
                                    polylineDictionary = jig.mPolylineDictionary;

                                    toggleAxis = toggleAxisFinal;

                                    newInverterLocation = bestPoint.Value.as3d();
                                }
                                else
                                {
                                    mDoc.Editor.WriteMessage(string.Format("\nFailed to find optimum position for Inverter: {0}", inverter.mNumber));
                                }
                            }
                        }
                        else
                        {
                            // The manual branch repeats the keyword-driven drag loop of
                            // InverterMoveSave, restarting the jig with the other axis on each
                            // keyword.
                            HomeRunLengthForm hrlf = new HomeRunLengthForm();
                            acApp.ShowModelessDialog(hrlf);
                            acApp.MainWindow.Focus();

                            PromptResult dragResult;
                            while (true)
                            {
                                jig = new InverterMoveJig(inverterBlockReference.Position.as2d(),
                                                          inverter.mNumber, dragAngles, toggleAxis,
                                                          inverter.mStringTags, hrlf);
                                dragResult = mDoc.Editor.Drag(jig);
                                if (dragResult.Status != PromptStatus.Keyword)
                                {
                                    break;
                                }
                                toggleAxis = jig.mAxisToggle == 1 ? 0 : 1;
                            }

                            if (dragResult.Status == PromptStatus.OK)
                            {
                                newInverterLocation = jig.mDragPt.as3d();
                                polylineDictionary = jig.mPolylineDictionary;
                            }

                            hrlf.Close();
                        }
                        // The expanded outlines are not in the database, so they are disposed here
                        // in both branches once the search or drag is over.
                        foreach (Polyline polyline in excludedPolylineList)
                        {
                            polyline.Dispose();
                        }
                        tr.Commit();
                    }

                    if (newInverterLocation.HasValue)
                    {
                        using (Transaction tr1 = mDb.TransactionManager.StartTransaction())
                        {
                            // The displacement uses the old position before it is overwritten, and
                            // the same offset is applied to each attribute reference.
                            inverterBlockReference = tr1.GetObject(blockId, OpenMode.ForWrite) as BlockReference;
                            Matrix3d transform = Matrix3d.Displacement(new Vector3d(newInverterLocation.Value.X - inverterBlockReference.Position.X,
                                                      newInverterLocation.Value.Y - inverterBlockReference.Position.Y,
                                                      0.0));
                            inverterBlockReference.Position = newInverterLocation.Value;

                            foreach (ObjectId id in inverterBlockReference.AttributeCollection)
                            {
                                AttributeReference attRef = tr1.GetObject(id, OpenMode.ForWrite) as AttributeReference;
                                if (attRef != null)
                                {
                                    attRef.TransformBy(transform);
                                }
                            }

                            // Only the old homerun polylines are erased on this path. No
                            // replacement polylines are written here.
                            foreach (Cable homerun in inverter.mHomeRuns)
                            {
                                Polyline homerunPolyline = tr1.GetObject(homerun.mPolylineObjectId, OpenMode.ForWrite) as Polyline;
                                if (homerunPolyline != null)
                                {
                                    homerunPolyline.Erase();
                                }
                            }

                            // Set only after a successful move, which makes a non-null return mean
                            // the block was relocated.
                            inverterNumber = inverter.mNumber;
                            tr1.Commit();
                        }
                    }
                    else
                    {
                        // No new location was chosen, so the homeruns hidden before the search or
                        // drag are shown again.
                        using (Transaction tr = mDb.TransactionManager.StartTransaction())
                        {
                            SetHomerunVisibility(tr, inverter, true);
                            tr.Commit();
                        }
                    }
                }
                else
                {
                    mDoc.Editor.WriteMessage("\nInverter has no homeruns yet. Run HOMERUNSAUTO (or create homeruns) first, then MOVEINV or POSITIONINV.");
                }
            }
            return inverterNumber;
        }

        /// <summary>
        /// Flattens the points of a transient graphics polyline to 2D by dropping Z, for use with
        /// AddPolyline.
        /// </summary>
        private List<Point2d> PolylinePts(global::Autodesk.AutoCAD.GraphicsInterface.Polyline polyline)
        {
            List<Point2d> ptList = new List<Point2d>();
            foreach (Point3d pt3d in polyline.Points)
            {
                ptList.Add(pt3d.as2d());
            }
            return ptList;
        }
        /// <summary>
        /// Opens each homerun polyline for write and sets its visibility. The caller's transaction
        /// must be committed for the change to stick. Handles that no longer open as a polyline are
        /// skipped.
        /// </summary>
        public void SetHomerunVisibility(Transaction tr, Inverter inverter, bool visible)
        {
            foreach (Cable homerun in inverter.mHomeRuns)
            {
                Polyline homerunPolyline = tr.GetObject(homerun.mPolylineObjectId, OpenMode.ForWrite) as Polyline;
                if (homerunPolyline != null)
                {
                    homerunPolyline.Visible = visible;
                }
            }
        }

        /// <summary>
        /// Rebuilds mInverterDictionary from the global inverter list, appending blocks that share
        /// a number to the same list. For example, two inverters numbered 3 give one key 3 holding
        /// both.
        /// </summary>
        public void FindAllInverterBlocks()
        {
            // With no global list, the method returns early and mInverterDictionary keeps whatever
            // it held before.
            if (App.gInverterList == null)
            {
                return;
            }
            mInverterDictionary = new Dictionary<int, List<Inverter>>();
            foreach(Inverter inverter in App.gInverterList)
            {
                if(mInverterDictionary.ContainsKey(inverter.mNumber))
                {
                    mInverterDictionary[inverter.mNumber].Add(inverter);
                }
                else
                {
                    mInverterDictionary.Add(inverter.mNumber, new List<Inverter>() { inverter });
                }
            }
        }

        /// <summary>
        /// Builds mStrings and mStringTags from mStringList, then buckets the tags into
        /// mAlignedTagsDictionary by rotation (to within 0.001) and inverter number.
        /// </summary>
        private void GroupInverterStrings()
        {
            mStrings = new List<String>();
            mStringTags = new List<StringTag>();
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                try
                {
                    // Counts tags read from a circuit text whose parsed inverter number is zero or
                    // less, so that one summary message can be shown.
                    int ignoredTagCount = 0;
                    // Every inverter whose number appears in mStringList has its string list
                    // cleared before the strings are added again.
                    foreach (Inverter inverter in App.gInverterList.Where(i => mStringList.Any(c => c.mInverterNumber == i.mNumber)))
                    {
                        inverter.mStrings.Clear();
                    }
                    foreach (Cable cable in mStringList)
                    {
                        // The cable is added to its inverter's list even when
                        // CreateStringFromCable returns null. Only non-null strings enter
                        // mStrings.
                        String str = CreateStringFromCable(tr, cable);
                        Inverter cableInverter = App.gInverterList.Find(i => i.mNumber == cable.mInverterNumber);
                        if (cableInverter != null)
                        {
                            cableInverter.mStrings.Add(cable);
                        }
                        if (str != null)
                        {
                            mStrings.Add(str);
                        }
                        // Tags come from the MText whose handle is stored on the cable. Cables
                        // without a handle, or whose handle does not open as MText, produce no
                        // tag.
                        if(!string.IsNullOrEmpty(cable.mCableData.mCircuitTextHandle))
                        {
                            ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, cable.mCableData.mCircuitTextHandle);
                            MText tag = tr.GetObject(id, OpenMode.ForRead) as MText;
                            if (tag != null)
                            {
                                Point2d pos = tag.Location.as2d();
                                string handle = tag.Handle.ToString().ToUpper();
                                StringTag stringTag = new StringTag(id, handle, pos, tag.Rotation, tag.Text, str);
                                // The StringTag constructor parses the inverter number. Tags that
                                // do not parse to a positive number are left out of every group.
                                if(stringTag.mInverter > 0)
                                {
                                    mStringTags.Add(stringTag);
                                }
                                else
                                {
                                    ignoredTagCount++;
                                }
                            }
                        }
                    }
                    // Builds a singular or plural message. One ignored tag gives "Ignored 1 tag
                    // that is not assigned", and three give "Ignored 3 tags that are not
                    // assigned".
                    if (ignoredTagCount > 0)
                    {
                        string tagWord = ignoredTagCount == 1 ? "tag" : "tags";
                        string isWord = ignoredTagCount == 1 ? "is" : "are";
                        mDoc.Editor.WriteMessage(string.Format("\nIgnored {0} {1} that {2} not assigned to an inverter", ignoredTagCount, tagWord, isWord));
                    }
                    mAlignedTagsDictionary = new Dictionary<StringGroup, List<StringTag>>();
                    foreach (StringTag stringTag in mStringTags)
                    {
                        bool found = false;
                        // A tag joins an existing group when both the rotation (within 0.001
                        // radians) and the inverter number match.
                        foreach (KeyValuePair<StringGroup, List<StringTag>> kvp in mAlignedTagsDictionary)
                        {
                            double stringGroupRotation = kvp.Key.mRotation;
                            int stringGroupInverterNumber = kvp.Key.mInverterNumber;
                            if (stringGroupRotation.vClose(stringTag.mRotation, 0.001)
                                && stringGroupInverterNumber == stringTag.mInverter)
                            {
                                kvp.Value.Add(stringTag);
                                found = true;
                            }
                        }
                        if (!found)
                        {
                            Inverter existingInverter = null;
                            // The nearest inverter with the tag's number is probed by opening its
                            // id. If that throws, the group is created without an inverter, and
                            // AddHomeRunsToEachInverter will place a new block for it.
                            try
                            {
                                existingInverter = GetInverterForTag(stringTag);
                                if (existingInverter != null)
                                {
                                    tr.GetObject(existingInverter.mId, OpenMode.ForRead);
                                }
                            }
                            catch (System.Exception)
                            {
                                existingInverter = null;
                            }
                            // The group takes its colour from the string of the first tag that
                            // creates it.
                            StringGroup group = new StringGroup(stringTag.mRotation, stringTag.mInverter, existingInverter, stringTag.mString.mColor);
                            mAlignedTagsDictionary.Add(group, new List<StringTag>() { stringTag });
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    mDoc.Editor.WriteMessage("Exception: " + ex.Message);
                }
                // The transaction is committed even after an exception. Groups built before the
                // failure remain in mAlignedTagsDictionary.
                tr.Commit();
            }
        }

        /// <summary>
        /// Walks every tag group, makes sure it has an inverter block, syncs the block colour to
        /// the group colour, builds the axis through the inverter at the group rotation, and draws
        /// the group's homeruns. The cables drawn are then stored on the inverter.
        /// </summary>
        private void AddHomeRunsToEachInverter()
        {
            HashSet<Inverter> homerunsAssigned = new HashSet<Inverter>();
            foreach (KeyValuePair<StringGroup, List<StringTag>> kvp in mAlignedTagsDictionary)
            {
                StringGroup stringGroup = kvp.Key;
                // Groups without an inverter trigger an interactive placement. The group's number
                // is passed as the inverter number, so the user is only asked for an insertion
                // point.
                if (stringGroup.mInverter == null)
                {
                    stringGroup.mInverter = PlaceNewInverterBlock(stringGroup.mInverterNumber.ToString(), false, null, false);
                    if (stringGroup.mInverter != null)
                    {
                        // The new block is shared with every group of the same number, so a later
                        // group with a different rotation does not place a second block.
                        foreach (KeyValuePair<StringGroup, List<StringTag>> kvp1 in mAlignedTagsDictionary)
                        {
                            StringGroup candidateGroup = kvp1.Key;
                            if (candidateGroup.mInverterNumber == stringGroup.mInverterNumber)
                            {
                                candidateGroup.mInverter = stringGroup.mInverter;
                            }
                        }
                    }
                }
                if (stringGroup.mInverter != null)
                {
                    Point2d inverterLocation;
                    string inverterHandle;
                    double inverterRotation;
                    using (Transaction tr = mDb.TransactionManager.StartTransaction())
                    {
                        BlockReference inverterBlockReference = tr.GetObject(stringGroup.mInverter.mId, OpenMode.ForRead) as BlockReference;
                        // The block is upgraded to write only when its colour differs from the
                        // group colour, so an unchanged block is never opened for write.
                        if (inverterBlockReference != null && inverterBlockReference.ColorIndex != stringGroup.mColor)
                        {
                            inverterBlockReference.UpgradeOpen();
                            inverterBlockReference.ColorIndex = stringGroup.mColor;
                        }
                        tr.Commit();
                    }

                    // The location and handle come from the stored Inverter object, not from the
                    // block reopened above.
                    inverterLocation = stringGroup.mInverter.mInsertPt;
                    inverterHandle = stringGroup.mInverter.mHandle;
                    inverterRotation = kvp.Key.mRotation;
                    using (Transaction tr = mDb.TransactionManager.StartTransaction())
                    {
                        using (mDoc.LockDocument())
                        {
                            BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                            mModelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                            // Both ends lie App.gBigDistance from the inverter point. With the
                            // inverter at (100,50) and rotation 0, mXAxis runs from (100-D,50) to
                            // (100+D,50), and mYAxis is the vertical line through the same point.
                            Point2d p1 = inverterLocation.Polar(inverterRotation, App.gBigDistance);
                            Point2d p2 = inverterLocation.Polar(inverterRotation + Math.PI, App.gBigDistance);
                            mXAxis = new LineSegment2d(p2, p1);
                            Point2d p3 = inverterLocation.Polar(inverterRotation + Math.PI / 2.0, App.gBigDistance);
                            Point2d p4 = inverterLocation.Polar(inverterRotation - Math.PI / 2.0, App.gBigDistance);
                            mYAxis = new LineSegment2d(p4, p3);
                            tr.Commit();
                        }
                    }

                    // DrawHomeRuns resets and refills mHomerunCables, which is read immediately
                    // below before the next group runs.
                    DrawHomeRuns(inverterLocation, mXAxis, inverterLocation, inverterHandle, stringGroup.mColor, kvp.Value);
                    // The first group of an inverter replaces its homeruns. When one inverter
                    // serves several rotation groups, later groups' cables are appended to
                    // mHomeRuns.
                    if (homerunsAssigned.Add(stringGroup.mInverter))
                    {
                        stringGroup.mInverter.mHomeRuns = mHomerunCables;
                    }
                    else
                    {
                        stringGroup.mInverter.mHomeRuns = stringGroup.mInverter.mHomeRuns.Concat(mHomerunCables).ToList();
                    }
                }
            }
        }

        /// <summary>
        /// Treats the configured inverter block as valid when its definition has an attribute
        /// tagged NUMBER, compared case-insensitively. When the block is absent it is created, and
        /// success counts as valid. On an exception the message is written to the editor, false is
        /// returned, and msg stays empty.
        /// </summary>
        public bool IsInverterBlockValid(out string msg)
        {
            string blkName = Properties.Settings.Default.InverterBlock;
            bool isValid = false;
            msg = "";
            try
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    // The attribute search stops at the first NUMBER tag found. Other entities in
                    // the definition are ignored.
                    if (bt.Has(blkName))
                    {
                        ObjectId invBlockId = bt[blkName];
                        BlockTableRecord btr = tr.GetObject(invBlockId, OpenMode.ForRead) as BlockTableRecord;
                        foreach (ObjectId id in btr)
                        {
                            AttributeDefinition ad = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                            if (ad != null)
                            {
                                if (ad.Tag.ToUpper() == "NUMBER")
                                {
                                    isValid = true;
                                    break;
                                }
                            }
                        }
                        if (!isValid)
                        {
                            msg = "The Inverter block \"" + blkName + "\" does not have a \"Number\" attribute.";
                        }
                    }
                    else
                    {
                        // Creation uses the configured inverter block size. A null id from
                        // CreateInverterBlock is reported as failure through msg.
                        ObjectId invBlockId = CreateInverterBlock(tr, mDb, blkName, Properties.Settings.Default.InverterBlockSize);
                        if (invBlockId != ObjectId.Null)
                        {
                            isValid = true;
                        }
                        if (!isValid)
                        {
                            msg = "Inverter block \"" + blkName + "\" could not be created.";
                        }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                mDoc.Editor.WriteMessage("\nException: " + ex.Message);
            }
            return isValid;
        }
		
        /// <summary>
        /// Same check as IsInverterBlockValid, applied to the configured combiner-box block name.
        /// </summary>
        public bool IsCombinerBoxBlockValid(out string msg)
        {
            string blkName = Properties.Settings.Default.CombinerBlock;
            bool isValid = false;
            msg = "";
            try
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    if (bt.Has(blkName))
                    {
                        ObjectId combinerBlockId = bt[blkName];
                        BlockTableRecord btr = tr.GetObject(combinerBlockId, OpenMode.ForRead) as BlockTableRecord;
                        foreach (ObjectId id in btr)
                        {
                            AttributeDefinition ad = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                            if (ad != null)
                            {
                                if (ad.Tag.ToUpper() == "NUMBER")
                                {
                                    isValid = true;
                                    break;
                                }
                            }
                        }
                        if (!isValid)
                        {
                            msg = "The Combiner box block \"" + blkName + "\" does not have a \"Number\" attribute.";
                        }
                    }
                    else
                    {
                        // A missing combiner-box block is created through the same helper and size
                        // setting that the inverter block uses.
                        ObjectId invBlockId = CreateInverterBlock(tr, mDb, blkName, Properties.Settings.Default.InverterBlockSize);
                        if (invBlockId != ObjectId.Null)
                        {
                            isValid = true;
                        }
                        if (!isValid)
                        {
                            msg = "Combiner box block \"" + blkName + "\" could not be created.";
                        }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                mDoc.Editor.WriteMessage("\nException: " + ex.Message);
            }
            return isValid;
        }
		

        /// <summary>
        /// Inserts a new inverter or combiner-box block. It picks a number and a point, prompting
        /// for either one when it is not supplied. It then scales the block, fills its NUMBER and
        /// LABEL attributes, writes inverter xdata and registers the block through the document
        /// event handler. It returns null when a prompt is cancelled or no point is given. After a
        /// caught exception it returns whatever inverter was built, possibly null.
        /// </summary>
        public Inverter PlaceNewInverterBlock(string inum, bool automode, Point3d? pos, bool demo = false, bool isL2 = false, char typeKey = 'A')
        {
            Inverter inverter = null;
            // The label used in prompts is "inverter" for L2 boxes. Otherwise it is "combiner box"
            // when either the L2-collector or the combiner-box setting is on, and "inverter" when
            // neither is.
            string boxLabel = isL2 ? "inverter"
                : ObteVio.Properties.Settings.Default.UseL2Collectors ? "combiner box"
                : ObteVio.Properties.Settings.Default.UseCombinerBox ? "combiner box" : "inverter";

            try
            {
                string number = inum;
                if (number == null)
                {
                    int newnum = 1;
                    var existingList = isL2 ? App.gL2CollectorList : App.gInverterList;
                    // Suggests the lowest unused number from 1 upward in the relevant list. With
                    // existing numbers 1, 2 and 4 the suggestion is 3. If every number below
                    // 100000 is taken, the suggestion stays 1.
                    for (int j = 1; j < 100000; j++)
                    {
                        Inverter existing = existingList.Find(inv => inv.mNumber == j);
                        if (existing == null)
                        {
                            newnum = j;
                            break;
                        }
                    }
                    if (demo && newnum == 1)
                    {
                        MessageBox.Show("Enter the number you want assigned to this " + boxLabel + ".");
                    }
                    // In manual mode the suggestion is only the default. Pressing Enter accepts
                    // it, a typed positive integer replaces it, and any other status cancels
                    // placement.
                    if (!automode)
                    {
                        PromptIntegerOptions pio = new PromptIntegerOptions("\nAssign " + boxLabel + " number: ");
                        pio.AllowNegative = false;
                        pio.AllowZero = false;
                        pio.DefaultValue = newnum;
                        pio.UseDefaultValue = true;

                        PromptIntegerResult resultF = mDoc.Editor.GetInteger(pio);

                        if (resultF.Status == PromptStatus.OK)
                        {
                            number = string.Format("{0}", resultF.Value);
                        }
                        else if (resultF.Status == PromptStatus.None)
                        {
                            number = newnum.ToString();
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        number = newnum.ToString();
                    }
                }
                // This demo hint depends on the caller passing the number "1". It is not shown for
                // numbers chosen above.
                if (demo
                   && inum == "1")
                {
                    MessageBox.Show("Choose a spot where you want the " + boxLabel + ", we'll optimize it's location at a later step.");
                }
                // Without a supplied position the user clicks one. Pressing Enter or cancelling
                // leaves pos empty, and the method returns null.
                if (!pos.HasValue)
                {

                    PromptPointOptions ppo = new PromptPointOptions("\nClick to specify " + boxLabel + " (" + number + ") insertion point: ");
                    ppo.AllowNone = true;

                    PromptPointResult res = mDoc.Editor.GetPoint(ppo);
                    if (res.Status == PromptStatus.OK)
                    {
                        pos = res.Value;
                    }
                }

                if (pos.HasValue)
                {
                    using (Transaction tr = mDb.TransactionManager.StartTransaction())
                    {
                        BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                        mModelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                        ObjectId invBlockId = ObjectId.Null;
                        // Reuses the block definition when it exists, otherwise creates it. A null
                        // id skips the insertion, and the transaction still commits.
                        if (bt.Has(mBlockName))
                        {
                            invBlockId = bt[mBlockName];
                        }
                        else
                        {
                            invBlockId = CreateInverterBlock(tr, mDb, mBlockName, Properties.Settings.Default.InverterBlockSize);
                        }

                        if (invBlockId != ObjectId.Null)
                        {
                            BlockReference br = new BlockReference(pos.Value, invBlockId);
                            br.SetDatabaseDefaults();
                            // The visual element depends on the box kind, the collector and
                            // combiner settings and whether the site is a roof. Its scale is
                            // applied uniformly to X, Y and Z.
                            ModuleVisualElement element = ModuleVisualScale.InverterBlockElement(
                                isL2,
                                ObteVio.Properties.Settings.Default.UseL2Collectors,
                                ObteVio.Properties.Settings.Default.UseCombinerBox,
                                IsRoofInstallation());
                            double inverterBlockScale = EquipmentSymbolScale(tr, invBlockId, element);

                            br.ScaleFactors = new Scale3d(inverterBlockScale,
                                                          inverterBlockScale,
                                                          inverterBlockScale);

                            try
                            {
                                // A failure to get the layer is caught on its own, so the block is
                                // still inserted on the current layer.
                                ObjectId inverterLayId = GetLayer(mDb, "Inverter", 1);
                                if (inverterLayId != ObjectId.Null)
                                {
                                    br.LayerId = inverterLayId;
                                }
                            }
                            catch (System.Exception layerEx)
                            {
                                mDoc.Editor.WriteMessage("\nWarning: could not set Inverter layer (" + layerEx.Message + "), block will use current layer.");
                            }

                            mModelSpace.AppendEntity(br);
                            tr.AddNewlyCreatedDBObject(br, true);

                            BlockTableRecord btr = tr.GetObject(invBlockId, OpenMode.ForRead) as BlockTableRecord;
                            // The label prefix follows the same precedence as boxLabel. L2 gives
                            // INV, the L2-collector setting gives CB, and otherwise the
                            // combiner-box setting decides between CB and INV.
                            string LABEL;
                            if (isL2)
                            {
                                LABEL = "INV";
                            }
                            else if (ObteVio.Properties.Settings.Default.UseL2Collectors)
                            {
                                LABEL = "CB";
                            }
                            else
                            {
                                LABEL = ObteVio.Properties.Settings.Default.UseCombinerBox ? "CB" : "INV";
                            }
                            foreach (ObjectId id in btr)
                            {
                                AttributeDefinition ad = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                                if (ad != null)
                                {
                                    AttributeReference attRef = new AttributeReference();
                                    attRef.SetAttributeFromBlock(ad, br.BlockTransform);
                                    string tag = ad.Tag.ToUpper();
                                    // NUMBER gets the type key followed by the number. For
                                    // example, typeKey 'A' and number "3" give "A3".
                                    if (tag == "NUMBER")
                                    {
                                        attRef.TextString = string.Format("{0}{1}", typeKey, number);
                                    }
                                    else if (tag == "LABEL")
                                    {
                                        // LABEL gets the prefix, a hyphen and the type key, for
                                        // example "CB-A". Other attribute definitions keep their
                                        // default text.
                                        attRef.TextString = string.Format("{0}-{1}", LABEL, typeKey);
                                    }
                                    br.AttributeCollection.AppendAttribute(attRef);
                                    tr.AddNewlyCreatedDBObject(attRef, true);
                                }
                            }

                            int boxInputs = InverterPlacementHelper.ResolveBoxInputCount(
                                isL2,
                                ObteVio.Properties.Settings.Default.UseL2Collectors,
                                ObteVio.Properties.Settings.Default.UseCombinerBox,
                                ObteVio.Properties.Settings.Default.CombinerBoxConnections);

                            // The application name is registered before any xdata is written,
                            // because xdata can only reference a registered application.
                            RegisterApp(mDb);
                            if (!br.IsWriteEnabled)
                            {
                                br.UpgradeOpen();
                            }
                            Inverter.WriteInverterXData(tr, br, isL2, typeKey, boxInputs, null);

                            DocumentEventHandler documentEvents = App.TryGetDocumentEvents();
                            // Returning here leaves the transaction uncommitted. Disposing it
                            // rolls back the new block reference and its attributes.
                            if (documentEvents == null)
                            {
                                mDoc.Editor.WriteMessage("\nLeaf: could not register the inverter. The document event handler is unavailable. Reopen the drawing, or restart AutoCAD if this persists.");
                                return null;
                            }
                            inverter = documentEvents.AddInverter(tr, br.Id);
                        }
                        tr.Commit();
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (System.Exception ex)
            {
                mDoc.Editor.WriteMessage("\nException: " + ex.Message);
            }
            return inverter;
        }

        /// <summary>
        /// Among the inverters sharing the tag's number, returns the one whose insertion point is
        /// closest to the tag location. Ties keep the earlier inverter, and an unknown number
        /// yields null.
        /// </summary>
        private Inverter GetInverterForTag(StringTag stringTag)
        {
            Inverter nearestInverter = null;
            int inverterNumber = stringTag.mInverter;
            double? minDistance = null;
            if (mInverterDictionary.ContainsKey(inverterNumber))
            {
                foreach (Inverter inverter in mInverterDictionary[inverterNumber])
                {
                    double distance = stringTag.mLocation.GetDistanceTo(inverter.mInsertPt);
                    if (!minDistance.HasValue
                        || distance < minDistance.Value)
                    {
                        minDistance = distance;
                        nearestInverter = inverter;
                    }
                }
            }
            return nearestInverter;
        }

        /// <summary>
        /// Draws two homeruns for each tag that has a string, one from the string's start point and
        /// one from its end point. Each is routed to the axis and then to the inverter. The new ids
        /// and cables replace mHomerunObjectIds and mHomerunCables.
        /// </summary>
        private void DrawHomeRuns(Point2d dragPt, LineSegment2d axis, Point2d inverterLocation, string inverterHandle, int color, List<StringTag> stringTags)
        {
            using (mDoc.LockDocument())
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    RegisterApp(mDb);
                    ObjectId layId = GetLayer(mDb, mHomerunLayerName, 7);
                    BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    // ang is perpendicular to the axis. AddHomerun extends its probe line both
                    // ways from the endpoint, so either side choice finds the same crossing on the
                    // axis.
                    int side = dragPt.FindSide(axis);
                    double ang = 0.0;
                    double axisAngle = axis.StartPoint.GetVectorTo(axis.EndPoint).Angle;
                    if (side == 1)
                    {
                        ang = axisAngle - Math.PI / 2.0;
                    }
                    else
                    {
                        ang = axisAngle + Math.PI / 2.0;
                    }

                    mHomerunObjectIds = new List<ObjectId>();
                    mHomerunCables = new List<Cable>();
                    foreach (StringTag stringTag in stringTags)
                    {
                        // Tags whose string could not be built are skipped and get no homeruns.
                        if (stringTag.mString != null)
                        {
                            string stringHandle = stringTag.mString.mCable.mHandle;
                            AddHomerun(tr, stringTag.mString.mStartPt, ang, inverterLocation, stringHandle, inverterHandle, stringTag.mHandle, axis, AppConstants.HomeRunStart, stringTag.mText, layId, color);
                            AddHomerun(tr, stringTag.mString.mEndPt, ang, inverterLocation, stringHandle, inverterHandle, stringTag.mHandle, axis, AppConstants.HomeRunEnd, stringTag.mText, layId, color);
                        }
                    }
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Drops a perpendicular from a string endpoint to the axis and draws a three-vertex
        /// polyline from the endpoint to that crossing and then to the inverter. It attaches cable
        /// xdata and records a Cable with the polyline's length.
        /// </summary>
        private void AddHomerun(Transaction tr, Point2d p1, double ang,
                                Point2d inverterLocation, string stringHandle, string inverterHandle, string stringTagHandle,
                                LineSegment2d axis, string which, string circuit, ObjectId layId, int color)
        {
            // p2 and p3 lie App.gBigDistance on either side of p1, so the probe crosses the axis
            // wherever the foot of the perpendicular falls within that reach.
            Point2d p2 = p1.Polar(ang, App.gBigDistance);
            Point2d p3 = p1.Polar(ang + Math.PI, App.gBigDistance);
            Point2d[] axisCrossings = new LineSegment2d(p2, p3).IntersectWith(axis);
            // Nothing is drawn unless there is exactly one crossing. For example, with the axis
            // along y=0 and the inverter at (0,0), the endpoint (10,5) gives vertices (10,5),
            // (10,0) and (0,0), a length of 15.
            if (axisCrossings != null
                && axisCrossings.Count() == 1)
            {
                Polyline homerunPolyline = AddPolyline(tr, new List<Point2d> { p1, axisCrossings.First(), inverterLocation }, layId, color, false);
                homerunPolyline.ConstantWidth = VisualSize(ModuleVisualElement.HomerunCableWidth); 
                CableXData cableXData = new CableXData(which, circuit, stringHandle, inverterHandle, stringTagHandle);
                // The xdata is attached only when CableXData reports itself valid. The in-memory
                // Cable is recorded either way.
                if (cableXData.mValid)
                {
                    homerunPolyline.XData = cableXData.BuildResultBuffer();
                }
                // The CableData holds the new polyline's own handle alongside the string, inverter
                // and tag handles, so the recorded cable can be traced back to its entity.
                CableData cableData = new CableData(which, circuit, homerunPolyline.Handle.ToString(), stringHandle, inverterHandle, stringTagHandle);
                Cable cable = new Cable(homerunPolyline.Id, homerunPolyline.Handle.ToString(), cableData, homerunPolyline.Length);
                mHomerunObjectIds.Add(homerunPolyline.ObjectId);
                mHomerunCables.Add(cable);
            }
        }
    }
}
