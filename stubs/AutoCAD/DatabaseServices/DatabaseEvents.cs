// Stand-in for AutoCAD's Database change events and handle seed (AutoCAD is not rebuilt): the
// stand-in raises ObjectAppended when an object is added, ObjectOpenedForModify when one is opened
// for write, and ObjectErased when one is erased or unerased.
using System;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

    public partial class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject obj) { DBObject = obj; }
        public DBObject DBObject { get; }
    }

    public sealed partial class Database
    {
        public event ObjectEventHandler ObjectAppended;
        public event ObjectEventHandler ObjectOpenedForModify;
        public event ObjectErasedEventHandler ObjectErased;

        /// <summary>The next handle the drawing will hand out.</summary>
        public Handle Handseed => new Handle(nextHandle);

        internal void RaiseObjectAppended(DBObject obj) => ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
        internal void RaiseObjectOpenedForModify(DBObject obj) => ObjectOpenedForModify?.Invoke(this, new ObjectEventArgs(obj));
        internal void RaiseObjectErased(DBObject obj, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, erased));
    }
}
