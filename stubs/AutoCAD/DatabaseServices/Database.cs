// Stand-in for AutoCAD's Autodesk.AutoCAD.DatabaseServices core (AutoCAD is not rebuilt): an
// in-memory drawing database with handles, symbol tables, dictionaries and transactions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public partial struct Handle : IEquatable<Handle>, IComparable<Handle>
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public static Handle Null => new Handle(0);
        public bool IsNull => Value == 0;
        public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
        public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
        public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;
        public bool Equals(Handle other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Handle h && h.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(Handle other) => Value.CompareTo(other.Value);
    }

    public partial struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
    {
        internal ObjectId(DBObject target) { Target = target; }
        internal DBObject Target { get; }
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => Target == null;
        public bool IsValid => Target != null;
        public bool IsErased => Target != null && Target.IsErased;
        /// <summary>
        /// Same as IsErased in this stub, unlike AutoCAD, where it is also true when an owner of
        /// the object is erased.
        /// </summary>
        public bool IsEffectivelyErased => IsErased;
        public bool IsResident => Target != null;
        public bool IsWellBehaved => Target != null;
        public Handle Handle => Target?.Handle ?? Handle.Null;
        public Database Database => Target?.Database;
        public Database OriginalDatabase => Target?.Database;
        public RXClass ObjectClass => Target == null ? null : RXClass.GetClass(Target.GetType());
        /// <summary>
        /// Built from the handle value in this stub, unlike AutoCAD, where it is the address of the
        /// object in memory.
        /// </summary>
        public IntPtr OldIdPtr => new IntPtr(Handle.Value);
        public long OldId => Handle.Value;
        [Obsolete("Use a transaction")] public DBObject GetObject(OpenMode mode) => GetObject(mode, false, false);
        public DBObject GetObject(OpenMode mode, bool openErased) => GetObject(mode, openErased, false);
        public DBObject GetObject(OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (Target == null) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            var tr = Target.Database?.TransactionManager.TopTransaction;
            if (tr != null) return tr.GetObject(this, mode, openErased, forceOpenOnLockedLayer);
            return Target.OpenFor(mode, openErased);
        }
        [Obsolete("Use a transaction")] public T Open<T>(OpenMode mode) where T : DBObject => (T)GetObject(mode, false, false);
        public static bool operator ==(ObjectId a, ObjectId b) => ReferenceEquals(a.Target, b.Target);
        public static bool operator !=(ObjectId a, ObjectId b) => !ReferenceEquals(a.Target, b.Target);
        public static bool operator <(ObjectId a, ObjectId b) => a.Handle.Value < b.Handle.Value;
        public static bool operator >(ObjectId a, ObjectId b) => a.Handle.Value > b.Handle.Value;
        public bool Equals(ObjectId other) => this == other;
        public override bool Equals(object obj) => obj is ObjectId o && this == o;
        public override int GetHashCode() => Target == null ? 0 : Target.GetHashCode();
        public int CompareTo(ObjectId other) => Handle.Value.CompareTo(other.Handle.Value);
        public override string ToString() => "(" + Handle.Value.ToString(CultureInfo.InvariantCulture) + ")";
    }

    public partial class ObjectIdCollection : System.Collections.ObjectModel.Collection<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { foreach (var id in ids) Add(id); }
        public void CopyTo(ObjectId[] array) => CopyTo(array, 0);
        public ObjectId[] ToArray() { var a = new ObjectId[Count]; CopyTo(a, 0); return a; }
        public void Dispose() { }
    }

    public enum DwgVersion { Current = 36, AC1015 = 23, AC1800 = 27, AC1021 = 29, AC1024 = 31, AC1027 = 33, AC1032 = 36, Newest = 36 }

    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7, Yards = 10 }

    /// <summary>The drawing: every object lives in an in-memory table keyed by handle.</summary>
    public sealed partial class Database : Runtime.DisposableWrapper
    {
        private long nextHandle = 1;
        internal readonly Dictionary<long, DBObject> Objects = new Dictionary<long, DBObject>();

        public Database() : this(true, false) { }
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (!buildDefaultDrawing) return;
            BlockTableId = AddInternal(new BlockTable());
            LayerTableId = AddInternal(new LayerTable());
            TextStyleTableId = AddInternal(new TextStyleTable());
            LinetypeTableId = AddInternal(new LinetypeTable());
            RegAppTableId = AddInternal(new RegAppTable());
            DimStyleTableId = AddInternal(new DimStyleTable());
            ViewportTableId = AddInternal(new ViewportTable());
            UcsTableId = AddInternal(new UcsTable());
            ViewTableId = AddInternal(new ViewTable());
            NamedObjectsDictionaryId = AddInternal(new DBDictionary());
            var groups = new DBDictionary();
            GroupDictionaryId = AddInternal(groups);
            ((DBDictionary)NamedObjectsDictionaryId.Target).SetAtInternal("ACAD_GROUP", groups);
            var layouts = new DBDictionary();
            LayoutDictionaryId = AddInternal(layouts);
            ((DBDictionary)NamedObjectsDictionaryId.Target).SetAtInternal("ACAD_LAYOUT", layouts);
            var blocks = (BlockTable)BlockTableId.Target;
            var model = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            blocks.AddInternal(model, this);
            var paper = new BlockTableRecord { Name = BlockTableRecord.PaperSpace };
            blocks.AddInternal(paper, this);
            var modelLayout = new Layout { LayoutName = "Model", BlockTableRecordId = model.ObjectId, TabOrder = 0 };
            layouts.SetAtInternal("Model", modelLayout); AddInternal(modelLayout); model.LayoutId = modelLayout.ObjectId;
            var paperLayout = new Layout { LayoutName = "Layout1", BlockTableRecordId = paper.ObjectId, TabOrder = 1 };
            layouts.SetAtInternal("Layout1", paperLayout); AddInternal(paperLayout); paper.LayoutId = paperLayout.ObjectId;
            CurrentSpaceId = model.ObjectId;
            var layer0 = new LayerTableRecord { Name = "0" };
            ((LayerTable)LayerTableId.Target).AddInternal(layer0, this);
            Clayer = layer0.ObjectId;
            var standard = new TextStyleTableRecord { Name = "Standard" };
            ((TextStyleTable)TextStyleTableId.Target).AddInternal(standard, this);
            Textstyle = standard.ObjectId;
            foreach (var lt in new[] { "ByBlock", "ByLayer", "Continuous" })
                ((LinetypeTable)LinetypeTableId.Target).AddInternal(new LinetypeTableRecord { Name = lt }, this);
            Celtype = ((LinetypeTable)LinetypeTableId.Target)["ByLayer"];
            ContinuousLinetype = ((LinetypeTable)LinetypeTableId.Target)["Continuous"];
            layer0.LinetypeObjectId = ContinuousLinetype;
            ((RegAppTable)RegAppTableId.Target).AddInternal(new RegAppTableRecord { Name = "ACAD" }, this);
            var dim = new DimStyleTableRecord { Name = "Standard" };
            ((DimStyleTable)DimStyleTableId.Target).AddInternal(dim, this);
            Dimstyle = dim.ObjectId;
            ((ViewportTable)ViewportTableId.Target).AddInternal(new ViewportTableRecord { Name = "*Active" }, this);
        }

        internal ObjectId AddInternal(DBObject obj)
        {
            if (obj.Database == this && !obj.ObjectId.IsNull) return obj.ObjectId;
            obj.Attach(this, new Handle(nextHandle++));
            Objects[obj.Handle.Value] = obj;
            RaiseObjectAppended(obj);
            return obj.ObjectId;
        }

        internal void RemoveInternal(DBObject obj) { Objects.Remove(obj.Handle.Value); }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId DimStyleTableId { get; }
        public ObjectId ViewportTableId { get; }
        public ObjectId UcsTableId { get; }
        public ObjectId ViewTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId GroupDictionaryId { get; }
        public ObjectId LayoutDictionaryId { get; }
        public ObjectId CurrentSpaceId { get; set; }
        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId Celtype { get; set; }
        public ObjectId ContinuousLinetype { get; }
        public ObjectId ByLayerLinetype => ((LinetypeTable)LinetypeTableId.Target)["ByLayer"];
        public ObjectId ByBlockLinetype => ((LinetypeTable)LinetypeTableId.Target)["ByBlock"];
        public ObjectId Dimstyle { get; set; }
        public string Filename { get; internal set; } = "";
        public string OriginalFileName => Filename;
        public UnitsValue Insunits { get; set; } = UnitsValue.Inches;
        public int Lunits { get; set; } = 2;
        public int Luprec { get; set; } = 4;
        public int Aunits { get; set; }
        public int Auprec { get; set; }
        public double Ltscale { get; set; } = 1.0;
        public double Textsize { get; set; } = 0.2;
        public double Pdsize { get; set; }
        public int Pdmode { get; set; }
        public bool TileMode { get; set; } = true;
        public Point3d Extmin { get; set; } = new Point3d(1e20, 1e20, 1e20);
        public Point3d Extmax { get; set; } = new Point3d(-1e20, -1e20, -1e20);
        public Point3d Insbase { get; set; }
        public Point3d Ucsorg { get; set; }
        public Vector3d Ucsxdir { get; set; } = Vector3d.XAxis;
        public Vector3d Ucsydir { get; set; } = Vector3d.YAxis;
        public double Elevation { get; set; }
        public Colors.Color Cecolor { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByLayer, 256);
        public LineWeight Celweight { get; set; } = LineWeight.ByLayer;
        public int MaxActVp { get; set; } = 64;
        public bool Regenmode { get; set; } = true;
        public short Measurement { get; set; }
        public DateTime Tdcreate { get; } = DateTime.Now;
        public DateTime Tdupdate { get; internal set; } = DateTime.Now;
        public Guid FingerprintGuid { get; set; } = Guid.NewGuid();
        public Guid VersionGuid { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Fixed at false in this stub, unlike AutoCAD, which reports whether a loaded drawing
        /// needs recovery.
        /// </summary>
        public bool NeedsRecovery => false;
        public int ApproxNumObjects => Objects.Count;
        public DatabaseSummaryInfo SummaryInfo { get; set; } = new DatabaseSummaryInfo();

        /// <summary>Finds the object that carries the handle, or throws as AutoCAD does.</summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int xRefId)
        {
            if (Objects.TryGetValue(objHandle.Value, out var obj)) return obj.ObjectId;
            throw new Runtime.Exception(ErrorStatus.UnknownHandle, "Unknown handle " + objHandle);
        }
        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = Objects.TryGetValue(handle.Value, out var obj) ? obj.ObjectId : ObjectId.Null;
            return !id.IsNull;
        }

        /// <summary>
        /// This stub ignores bBestFit and measures only model space entities; an entity whose
        /// extents throw is skipped. Extmin and Extmax are left unchanged when no extents are
        /// found.
        /// </summary>
        public void UpdateExt(bool bBestFit)
        {
            var ms = (BlockTableRecord)((BlockTable)BlockTableId.Target)[BlockTableRecord.ModelSpace].Target;
            Extents3d? ext = null;
            foreach (var id in ms.Ids)
            {
                if (!(id.Target is Entity e) || e.IsErased) continue;
                try { var x = e.GeometricExtents; if (ext == null) ext = x; else { var t = ext.Value; t.AddExtents(x); ext = t; } } catch { }
            }
            if (ext != null) { Extmin = ext.Value.MinPoint; Extmax = ext.Value.MaxPoint; }
        }

        public IEnumerable<DBObject> AllObjects => Objects.Values;

        public void SaveAs(string fileName, DwgVersion version) { RaiseBeginSave(fileName); Dbmod = 0; AcadStandIn.DrawingFile.Save(this, fileName); Filename = fileName; }
        /// <summary>
        /// Ignores bBakAndRename and security in this stub, unlike AutoCAD, which uses them for a
        /// backup file and for security settings.
        /// </summary>
        public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, object security) => SaveAs(fileName, version);
        public void ReadDwgFile(string fileName, System.IO.FileShare mode, bool allowCPConversion, string password) { AcadStandIn.DrawingFile.Load(this, fileName); Filename = fileName; }
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) => ReadDwgFile(fileName, System.IO.FileShare.Read, allowCPConversion, password);
        /// <summary>
        /// Does nothing in this stub, unlike AutoCAD, where it loads all objects and can close the
        /// input file.
        /// </summary>
        public void CloseInput(bool closeFile) { }
        public static Database WorkingDatabase => HostApplicationServices.WorkingDatabase;
    }

    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3, OpenTryForReadShare = 4 }

    public sealed partial class DatabaseSummaryInfo
    {
        public string Title { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Author { get; set; } = "";
        public string Keywords { get; set; } = "";
        public string Comments { get; set; } = "";
        public IDictionaryEnumerator CustomProperties => Custom.GetEnumerator();
        internal Hashtable Custom { get; } = new Hashtable();
    }

    public abstract partial class HostApplicationServices
    {
        private static Database working;
        public static Database WorkingDatabase { get => working; set => working = value; }
        public static HostApplicationServices Current { get; } = new DefaultHostServices();
        public virtual string FindFile(string fileName, Database database, FindFileHint hint)
        {
            // Only checks the name as given, relative to the working folder, unlike AutoCAD, which
            // also searches the support path.
            if (System.IO.File.Exists(fileName)) return System.IO.Path.GetFullPath(fileName);
            throw new Runtime.Exception(ErrorStatus.FileNotFound);
        }
        /// <summary>
        /// Both registry keys are fixed strings in this stub, unlike AutoCAD, which reports the key
        /// of the running product.
        /// </summary>
        public virtual string UserRegistryProductRootKey => @"Software\Autodesk\AutoCAD\R24.3\ACAD-7101:409";
        public virtual string MachineRegistryProductRootKey => @"Software\Autodesk\AutoCAD\R24.3\ACAD-7101:409";
        private sealed class DefaultHostServices : HostApplicationServices { }
    }

    public enum FindFileHint { Default = 0, FontFile = 1, CompiledShapeFile = 2, TrueTypeFontFile = 3, EmbeddedImageFile = 4, XRefDrawing = 5, PatternFile = 6, ArxApplication = 7, FontMapFile = 8, UnderlayFile = 9 }

}

