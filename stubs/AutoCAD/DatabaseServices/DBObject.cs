// Stand-in for AutoCAD's DBObject, transactions, XData and extension dictionaries (AutoCAD is not
// rebuilt): objects keep their data in memory; an aborted transaction restores what it opened.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class DBObject : RXObject
    {
        private readonly List<TypedValue> xdata = new List<TypedValue>();
        public ObjectId ObjectId { get; private set; }
        public Handle Handle { get; private set; }
        public Database Database { get; private set; }
        public ObjectId OwnerId { get; internal set; }
        public ObjectId ExtensionDictionary { get; private set; }
        public bool IsErased { get; private set; }
        public bool IsWriteEnabled { get; internal set; } = true;
        /// <summary>
        /// Always true in this stub, unlike AutoCAD, where it is false for an object that is not
        /// open.
        /// </summary>
        public bool IsReadEnabled => true;
        public bool IsNotifyEnabled => false;
        public bool IsNewObject => ObjectId.IsNull;
        public bool IsModified { get; internal set; }
        public bool IsPersistent => !ObjectId.IsNull;
        public bool IsTransactionResident => !ObjectId.IsNull;
        /// <summary>
        /// Fixed at false in this stub, unlike AutoCAD, where it is true while an undo is being
        /// applied to the object.
        /// </summary>
        public bool IsUndoing => false;
        public bool IsAProxy => false;
        public bool HasSaveVersionOverride => false;
        public Database OwnerDatabase => Database;
        public event EventHandler Modified;
        public event ObjectErasedEventHandler Erased;

        internal void Attach(Database db, Handle handle) { Database = db; Handle = handle; ObjectId = new ObjectId(this); }

        internal DBObject OpenFor(OpenMode mode, bool openErased)
        {
            if (IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            IsWriteEnabled = mode == OpenMode.ForWrite;
            if (IsWriteEnabled) Database?.RaiseObjectOpenedForModify(this);
            return this;
        }

        public void UpgradeOpen() { IsWriteEnabled = true; Database?.RaiseObjectOpenedForModify(this); Database?.TransactionManager.TopTransaction?.Remember(this); }
        public void DowngradeOpen() { IsWriteEnabled = false; }
        /// <summary>
        /// UpgradeFromNotify and DowngradeToNotify do nothing in this stub, unlike AutoCAD, where
        /// they switch an object between notify and write state.
        /// </summary>
        public void UpgradeFromNotify() { }
        public void DowngradeToNotify(bool wasWritable) { }
        /// <summary>
        /// Does nothing in this stub, unlike AutoCAD, where Close ends an object opened with Open
        /// and sends its notifications.
        /// </summary>
        public void Close() { }
        public void Cancel() { }

        protected void AssertWriteEnabled() { if (!IsWriteEnabled && !ObjectId.IsNull) throw new Runtime.Exception(ErrorStatus.NotOpenForWrite); }

        public void Erase() => Erase(true);
        public virtual void Erase(bool erasing)
        {
            if (IsErased == erasing) { if (erasing) throw new Runtime.Exception(ErrorStatus.WasErased); return; }
            IsErased = erasing;
            Erased?.Invoke(this, new ObjectErasedEventArgs(this, erasing));
            Database?.RaiseObjectErased(this, erasing);
        }

        public void RecordGraphicsModified(bool setModified) { IsModified = true; Modified?.Invoke(this, EventArgs.Empty); }

        /// <summary>All XData, grouped by application as AutoCAD stores it (1001 starts each group).</summary>
        public ResultBuffer XData
        {
            get => xdata.Count == 0 ? null : new ResultBuffer(xdata.ToArray());
            set
            {
                if (value == null) return;
                var values = value.AsArray();
                // Setting XData replaces only the groups of the applications it names.
                var apps = new HashSet<string>(values.Where(v => v.TypeCode == (short)DxfCode.ExtendedDataRegAppName).Select(v => (string)v.Value));
                foreach (var app in apps)
                {
                    var all = XDataGroups();
                    if (!(Database?.RegAppTableId.Target is RegAppTable reg) || !reg.Has(app))
                        if (Database != null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Application name " + app + " is not registered.");
                    all.Remove(app);
                    xdata.Clear();
                    foreach (var g in all.Values) xdata.AddRange(g);
                }
                string current = null; var group = new List<TypedValue>();
                foreach (var v in values)
                {
                    if (v.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                    {
                        if (current != null && group.Count > 1) xdata.AddRange(group);
                        current = (string)v.Value; group = new List<TypedValue> { v };
                    }
                    else group.Add(v);
                }
                if (current != null && group.Count > 1) xdata.AddRange(group);
                IsModified = true;
            }
        }

        private Dictionary<string, List<TypedValue>> XDataGroups()
        {
            var result = new Dictionary<string, List<TypedValue>>(StringComparer.OrdinalIgnoreCase);
            List<TypedValue> group = null;
            foreach (var v in xdata)
            {
                if (v.TypeCode == (short)DxfCode.ExtendedDataRegAppName) { group = new List<TypedValue>(); result[(string)v.Value] = group; }
                group?.Add(v);
            }
            return result;
        }

        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            return XDataGroups().TryGetValue(applicationName ?? "", out var g) ? new ResultBuffer(g.ToArray()) : null;
        }

        public void CreateExtensionDictionary()
        {
            if (!ExtensionDictionary.IsNull) return;
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            var dict = new DBDictionary { OwnerId = ObjectId };
            ExtensionDictionary = Database.AddInternal(dict);
        }

        public void ReleaseExtensionDictionary()
        {
            if (ExtensionDictionary.IsNull) return;
            if (ExtensionDictionary.Target is DBDictionary d && d.Count > 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Extension dictionary is not empty.");
            ExtensionDictionary = ObjectId.Null;
        }

        public virtual DBObject Clone()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.ObjectId = ObjectId.Null; copy.Handle = Handle.Null; copy.Database = null; copy.IsErased = false;
            copy.ExtensionDictionary = ObjectId.Null; copy.IsWriteEnabled = true;
            AcadStandIn.ObjectState.DeepCopyLists(copy);
            return copy;
        }

        /// <summary>
        /// This stub ignores owner, idMap and isPrimary and returns a plain Clone, unlike AutoCAD,
        /// where DeepClone adds the copy to the owner and records the id pair in the map.
        /// </summary>
        public virtual DBObject DeepClone(DBObject owner, IdMapping idMap, bool isPrimary) => Clone();
        /// <summary>
        /// Throws in this stub, unlike AutoCAD, which swaps the two objects' ids.
        /// </summary>
        public void SwapIdWith(ObjectId otherId, bool swapXdata, bool swapExtDict) => throw new NotSupportedException("DBObject.SwapIdWith");
        public virtual void HandOverTo(DBObject newObject, bool keepXData, bool keepExtDict) => throw new NotSupportedException("DBObject.HandOverTo");
        /// <summary>
        /// Persistent reactors are not kept in this stub: the list is always empty and adding or
        /// removing one does nothing, unlike AutoCAD, which stores reactor ids on the object.
        /// </summary>
        public ObjectIdCollection GetPersistentReactorIds() => new ObjectIdCollection();
        public void AddPersistentReactor(ObjectId id) { }
        public void RemovePersistentReactor(ObjectId id) { }
        public bool MergeStyle => false;
        /// <summary>The object's extents, or null when it has none.</summary>
        public virtual Extents3d? Bounds => null;
        public AcadStandIn.ObjectState Snapshot() => AcadStandIn.ObjectState.Take(this);
    }

    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);
    public partial class ObjectErasedEventArgs : EventArgs
    {
        public ObjectErasedEventArgs(DBObject obj, bool erased) { DBObject = obj; Erased = erased; }
        public DBObject DBObject { get; }
        public bool Erased { get; }
    }

    public sealed partial class IdMapping : DisposableWrapper
    {
        private readonly Dictionary<ObjectId, ObjectId> map = new Dictionary<ObjectId, ObjectId>();
        public IdPair this[ObjectId key] => new IdPair(key, map[key], true, true, true);
        public void Add(IdPair pair) { map[pair.Key] = pair.Value; }
        public bool Contains(ObjectId key) => map.ContainsKey(key);
        public IEnumerator GetEnumerator() { foreach (var kv in map) yield return new IdPair(kv.Key, kv.Value, true, true, true); }
    }

    public partial struct IdPair
    {
        public IdPair(ObjectId key, ObjectId value, bool isCloned, bool isPrimary, bool isOwnerTranslated) { Key = key; Value = value; IsCloned = isCloned; IsPrimary = isPrimary; IsOwnerXlated = isOwnerTranslated; }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
        public bool IsPrimary { get; }
        public bool IsOwnerXlated { get; }
    }

    public partial class Transaction : DisposableWrapper
    {
        private readonly Dictionary<DBObject, AcadStandIn.ObjectState> opened = new Dictionary<DBObject, AcadStandIn.ObjectState>();
        private readonly List<DBObject> created = new List<DBObject>();
        private bool done;
        internal Transaction(TransactionManager manager) { Manager = manager; }
        internal TransactionManager Manager { get; }
        public TransactionManager TransactionManager => Manager;
        public bool AutoDelete => false;

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            bool heldForWrite = id.Target.IsWriteEnabled && Manager.HoldsForWrite(id.Target);
            var obj = id.Target.OpenFor(mode, openErased);
            if (heldForWrite) obj.IsWriteEnabled = true;
            if (mode == OpenMode.ForWrite)
            {
                if (!forceOpenOnLockedLayer && obj is Entity e && e.IsOnLockedLayer()) throw new Runtime.Exception(ErrorStatus.OnLockedLayer);
                Remember(obj);
            }
            return obj;
        }

        internal void Remember(DBObject obj)
        {
            if (!opened.ContainsKey(obj) && !created.Contains(obj)) opened[obj] = AcadStandIn.ObjectState.Take(obj);
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            if (obj.Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            if (add) created.Add(obj); else created.Remove(obj);
        }

        public virtual void Commit()
        {
            if (done) throw new Runtime.Exception(ErrorStatus.InvalidContext, "Transaction already ended.");
            done = true;
            var modified = opened.Keys.Where(o => !created.Contains(o)).ToList();
            var touched = opened.Keys.Concat(created).ToList();
            opened.Clear(); created.Clear();
            Manager.End(this);
            Manager.Database.Tdupdate = DateTime.Now;
            Manager.Database.NoteCommitted(touched);
            foreach (var o in modified) o.Database?.RaiseObjectModified(o);
        }

        public virtual void Abort()
        {
            if (done) return;
            done = true;
            foreach (var kv in opened) kv.Value.Restore();
            foreach (var obj in created) { obj.Database?.RemoveInternal(obj); AcadStandIn.ObjectState.Detach(obj); }
            opened.Clear(); created.Clear();
            Manager.End(this);
        }

        protected override void DeleteUnmanagedObject() { if (!done) Abort(); }

        public ObjectId[] GetAllObjects() => opened.Keys.Concat(created).Select(o => o.ObjectId).ToArray();
        public DBObject[] GetAllObjectsArray() => opened.Keys.Concat(created).ToArray();
    }

    public sealed partial class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { manager.Push(this); }
    }

    public partial class TransactionManager : RXObject
    {
        private readonly Stack<Transaction> stack = new Stack<Transaction>();
        internal TransactionManager(Database db) { Database = db; }
        internal Database Database { get; }
        public Transaction TopTransaction => stack.Count == 0 ? null : stack.Peek();
        public int NumberOfActiveTransactions => stack.Count;
        public Transaction StartTransaction() { var t = new Transaction(this); stack.Push(t); return t; }
        public OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction(this);
        internal void Push(Transaction t) => stack.Push(t);
        internal void End(Transaction t)
        {
            if (stack.Count > 0 && ReferenceEquals(stack.Peek(), t)) stack.Pop();
            else if (stack.Contains(t)) { var keep = stack.Where(x => !ReferenceEquals(x, t)).Reverse().ToList(); stack.Clear(); foreach (var x in keep) stack.Push(x); }
        }
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            var t = TopTransaction;
            if (t == null) throw new Runtime.Exception(ErrorStatus.NoActiveTransactions);
            return t.GetObject(id, mode, openErased, forceOpenOnLockedLayer);
        }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { var t = TopTransaction; if (t == null) throw new Runtime.Exception(ErrorStatus.NoActiveTransactions); t.AddNewlyCreatedDBObject(obj, add); }
        /// <summary>
        /// The graphics flush calls do nothing in this stub, unlike AutoCAD, which queues and
        /// redraws changed graphics.
        /// </summary>
        public void QueueForGraphicsFlush() { }
        public void FlushGraphics() { }
        public void EnableGraphicsFlush(bool doEnable) { }
    }
}
