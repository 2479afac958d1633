/*
 * Holds the working state for one panel group, tied to a source block insertion by ObjectId. The
 * constructor sets empty defaults, and GetPolylineOutlines, called inside an open Transaction,
 * refreshes insPt, handle, rowAngle and rowCount from the live block reference. It then returns
 * world-space copies of the block definition's polylines.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    public class PanelGroupData
    {
        public MatrixJson matrixJson;
        public PanelGroupJson panelGroupJson;
        public PanelDef panelDef;
        public string name;
        public Point2d insPt;
        public string handle;
        public double rowAngle;
        public int rowCount;
        public List<Panel> panelsToAdd;

        /// <summary>
        /// The source block insertion's ObjectId; its geometry is re-read at draw
        /// time by GetPolylineOutlines.
        /// </summary>
        public ObjectId blockObjectId { get; set; }

        public List<int> Modify { get; set; }
        public List<int> Sequences { get; set; }

        public PanelGroupData(ObjectId id)
        {
            panelGroupJson = null;
            panelDef = null;
            blockObjectId = id;
            panelsToAdd = new List<Panel>();
            name = "";
            Modify = null;
            Sequences = null;
            rowAngle = 0;
            rowCount = 0;
        }

        /// <summary>
        /// Re-reads the source block insertion's current geometry (position, rotation,
        /// and child polylines) from the live document and returns world-space copies
        /// of the block's polylines.
        /// </summary>
        public List<Polyline> GetPolylineOutlines(Transaction tr)
        {
            var result = new List<Polyline>();
            var blockRef = tr.GetObject(blockObjectId, OpenMode.ForRead) as BlockReference;
            // If the id does not open as a BlockReference, an empty list comes back and the cached
            // fields keep their earlier values.
            if (blockRef == null)
                return result;

            insPt = blockRef.Position.as2d();
            handle = blockRef.Handle.ToString();
            rowAngle = blockRef.Rotation;
            // rowCount is refreshed only when matrixJson and its Rows were assigned beforehand;
            // otherwise it keeps its prior value, 0 from the constructor.
            if (matrixJson != null && matrixJson.Rows != null)
                rowCount = matrixJson.Rows.Count;

            var blockDef = tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            Polyline pline = null;
            // Only Polyline entities in the definition are collected; any other entity type is
            // skipped.
            foreach (ObjectId objId in blockDef)
            {
                pline = tr.GetObject(objId, OpenMode.ForRead) as Polyline;
                if (pline != null)
                {
                    // The clone is transformed, not the definition's own entity, which stays open
                    // for read and unchanged; the clones are not added to the database.
                    var boundary = pline.Clone() as Polyline;
                    boundary.TransformBy(blockRef.BlockTransform);
                    result.Add(boundary);
                }
            }
            return result;
        }
    }
}
