namespace ObteVio
{
    /// <summary>
    /// A home-run cable polyline with its handle and cable data.
    /// </summary>
    public class HomeRun
    {
        /// <summary>
        /// Holds the ObjectId only, so it is valid just for the database session that issued it.
        /// </summary>
        public Autodesk.AutoCAD.DatabaseServices.ObjectId mPolylineObjectId { get; }
        public string mHandle { get; }
        public CableData mCableData { get; }

        public HomeRun(Autodesk.AutoCAD.DatabaseServices.ObjectId id, string handle, CableData cableData)
        {
            mPolylineObjectId = id;
            mHandle = handle;
            mCableData = cableData;
        }
    }
}
