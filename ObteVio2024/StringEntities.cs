using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    /// <summary>
    /// The drawing entities of one PV string, found from its polyline's LEAF cable XData: the
    /// polyline, the string start and end blocks (From / To handles) and the circuit tag MText.
    /// Opened for read; UpgradeOpen makes them writable.
    /// </summary>
    public class StringEntities
    {
        public Polyline mPolyline { get; }
        public BlockReference mStartBlock { get; }
        public BlockReference mEndBlock { get; }
        public MText mTagText { get; }
        /// <summary>True when the polyline carries string XData and its circuit tag was found.</summary>
        public bool mEntitiesFound { get; }

        public StringEntities(Database db, Transaction tr, Polyline polyline)
        {
            mPolyline = polyline;
            if (db == null || tr == null || polyline == null) return;
            var xdata = new CableXData(polyline.GetXDataForApplication("LEAF"));
            if (!xdata.mValid || xdata.mWhich != AppConstants.String) return;
            mStartBlock = Open<BlockReference>(db, tr, xdata.mFromHandle);
            mEndBlock = Open<BlockReference>(db, tr, xdata.mToHandle);
            mTagText = Open<MText>(db, tr, xdata.mCircuitTextHandle);
            mEntitiesFound = mTagText != null;
        }

        /// <summary>Opens every found entity for write.</summary>
        public void UpgradeOpen()
        {
            foreach (Entity ent in new Entity[] { mPolyline, mStartBlock, mEndBlock, mTagText })
                if (ent != null && !ent.IsWriteEnabled) ent.UpgradeOpen();
        }

        /// <summary>Colours the string: its polyline and its start and end blocks (the tag keeps its own colour).</summary>
        public void ColorIndex(int colorIndex)
        {
            foreach (Entity ent in new Entity[] { mPolyline, mStartBlock, mEndBlock })
                if (ent != null) ent.ColorIndex = colorIndex;
        }

        private static T Open<T>(Database db, Transaction tr, string handle) where T : DBObject
        {
            if (string.IsNullOrEmpty(handle)) return null;
            try
            {
                ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(db, handle);
                if (id.IsNull || id.IsErased) return null;
                return tr.GetObject(id, OpenMode.ForRead, false) as T;
            }
            catch
            {
                return null;
            }
        }
    }
}
