// Stand-in for AutoCAD's Entity, Curve and block types (AutoCAD is not rebuilt): entities keep
// their properties; extents and transforms are computed for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Entity : DBObject
    {
        private string layer = "0";
        private ObjectId layerId;
        public string Layer
        {
            get => layer;
            set
            {
                if (Database != null)
                {
                    var lt = (LayerTable)Database.LayerTableId.Target;
                    if (!lt.Has(value)) throw new Runtime.Exception(ErrorStatus.InvalidLayer, "Layer " + value + " does not exist.");
                    layerId = lt[value]; layer = ((LayerTableRecord)layerId.Target).Name;
                }
                else layer = value;
            }
        }
        public ObjectId LayerId { get => layerId; set { layerId = value; if (value.Target is LayerTableRecord r) layer = r.Name; } }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public int ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        public EntityColor EntityColor => Color.EntityColor;
        public Transparency Transparency { get; set; } = new Transparency(TransparencyMethod.ByLayer);
        public string Linetype { get; set; } = "ByLayer";
        public ObjectId LinetypeId { get; set; }
        public double LinetypeScale { get; set; } = 1.0;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public string PlotStyleName { get; set; } = "ByLayer";
        public bool Visible { get; set; } = true;
        public bool CastShadows { get; set; }
        public bool ReceiveShadows { get; set; }
        public ObjectId MaterialId { get; set; }
        public string Material { get; set; } = "ByLayer";
        public ObjectId BlockId => OwnerId;
        public string BlockName => OwnerId.Target is BlockTableRecord b ? b.Name : "";
        /// <summary>
        /// Always planar in world XY here; in AutoCAD both answers depend on the entity, so a 3D
        /// solid is not planar.
        /// </summary>
        public virtual bool IsPlanar => true;
        public virtual Plane GetPlane() => new Plane(Point3d.Origin, Vector3d.ZAxis);
        public Point3d CompoundObjectTransform => Point3d.Origin;

        /// <summary>The box around the entity's geometry; entities without geometry throw as AutoCAD does.</summary>
        public virtual Extents3d GeometricExtents
        {
            get
            {
                var pts = ExtentPoints().ToList();
                if (pts.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidExtents);
                var e = new Extents3d(pts[0], pts[0]);
                foreach (var p in pts) e.AddPoint(p);
                return e;
            }
        }
        public override Extents3d? Bounds { get { try { return GeometricExtents; } catch (Runtime.Exception) { return null; } } }
        protected virtual IEnumerable<Point3d> ExtentPoints() => Enumerable.Empty<Point3d>();

        /// <summary>
        /// Entity types without an override throw NotSupportedException here, where AutoCAD
        /// transforms its entity types; GetTransformedCopy below fails the same way.
        /// </summary>
        public virtual void TransformBy(Matrix3d transform) => throw new NotSupportedException(GetType().Name + ".TransformBy");
        public Entity GetTransformedCopy(Matrix3d transform) { var c = (Entity)Clone(); c.TransformBy(transform); return c; }
        /// <summary>
        /// Explode likewise throws unless overridden (BlockReference overrides it below), where
        /// AutoCAD explodes polylines and other compound entities.
        /// </summary>
        public virtual void Explode(DBObjectCollection entitySet) => throw new NotSupportedException(GetType().Name + ".Explode");
        public void SetDatabaseDefaults() => SetDatabaseDefaults(HostApplicationServices.WorkingDatabase);
        public void SetDatabaseDefaults(Database db)
        {
            if (db == null) return;
            if (db.Clayer.Target is LayerTableRecord l) { layer = l.Name; layerId = l.ObjectId; }
            Color = db.Cecolor; LineWeight = db.Celweight; LinetypeId = db.Celtype;
        }
        public void SetPropertiesFrom(Entity other)
        {
            layer = other.layer; layerId = other.layerId; Color = other.Color; Linetype = other.Linetype; LinetypeId = other.LinetypeId;
            LineWeight = other.LineWeight; LinetypeScale = other.LinetypeScale; Transparency = other.Transparency; Visible = other.Visible;
        }
        /// <summary>
        /// Highlight, Unhighlight, Draw and RecordGraphicsModified2 do nothing here; in AutoCAD
        /// they change or refresh how the entity is shown in the editor.
        /// </summary>
        public void Highlight() { }
        public void Unhighlight() { }
        public void Draw() { }
        public void RecordGraphicsModified2() { }
        internal bool IsOnLockedLayer() => layerId.Target is LayerTableRecord r && r.IsLocked;
        public virtual void List() { }
        /// <summary>
        /// Grip and stretch points are the points the extents come from, so a block reference gives
        /// its box corners where AutoCAD gives its insertion point; the snap-mode and geometry-id
        /// lists stay empty.
        /// </summary>
        public void GetGripPoints(Point3dCollection gripPoints, IntegerCollection snapModes, IntegerCollection geometryIds) { foreach (var p in ExtentPoints()) gripPoints.Add(p); }
        public void GetStretchPoints(Point3dCollection stretchPoints) { foreach (var p in ExtentPoints()) stretchPoints.Add(p); }
    }

    public partial class DBObjectCollection : System.Collections.ObjectModel.Collection<DBObject>, IDisposable
    {
        public void Dispose() { }
        public DBObject[] ToArray() { var a = new DBObject[Count]; CopyTo(a, 0); return a; }
    }

    public sealed partial class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private readonly List<Entity> entities = new List<Entity>();
        internal IEnumerable<ObjectId> Ids => entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList();
        public Point3d Origin { get; set; }
        public string Comments { get; set; } = "";
        public string PathName { get; set; } = "";
        public bool IsLayout => Name.StartsWith(ModelSpace, StringComparison.OrdinalIgnoreCase) || Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase);
        public bool IsAnonymous => Name.StartsWith("*", StringComparison.Ordinal) && !IsLayout;
        public bool IsFromExternalReference { get; set; }
        public bool IsFromOverlayReference { get; set; }
        public bool IsDynamicBlock { get; set; }
        public bool Explodable { get; set; } = true;
        public bool HasAttributeDefinitions => entities.Any(e => e is AttributeDefinition && !e.IsErased);
        public bool HasPreviewIcon => false;
        public BlockScaling BlockScaling { get; set; }
        public UnitsValue Units { get; set; }
        public ObjectId LayoutId { get; set; }
        public ObjectId AppendEntity(Entity entity)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            AssertWriteEnabled();
            if (!entity.ObjectId.IsNull) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Entity is already in a database.");
            var id = Database.AddInternal(entity);
            entity.OwnerId = ObjectId;
            if (entity.LayerId.IsNull)
            {
                var lt = (LayerTable)Database.LayerTableId.Target;
                var name = lt.Has(entity.Layer) ? entity.Layer : "0";
                entity.LayerId = lt[name];
            }
            entities.Add(entity);
            return id;
        }
        public BlockTableRecordEnumerator GetEnumerator() => new BlockTableRecordEnumerator(Ids.ToList());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Gives the same record, so enumeration still skips erased entities; in AutoCAD this view
        /// also yields the erased ones.
        /// </summary>
        public BlockTableRecord IncludingErased => this;
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var result = new ObjectIdCollection();
            if (Database == null) return result;
            foreach (var o in Database.AllObjects) if (o is BlockReference br && !br.IsErased && br.BlockTableRecord == ObjectId) result.Add(br.ObjectId);
            return result;
        }
        /// <summary>
        /// Empty here, and the update below does nothing; AutoCAD returns and refreshes the
        /// anonymous blocks that a dynamic block's references use.
        /// </summary>
        public ObjectIdCollection GetAnonymousBlockIds() => new ObjectIdCollection();
        public void UpdateAnonymousBlocks() { }
    }

    public enum BlockScaling { Any = 0, Uniform = 1 }

    public sealed partial class BlockTableRecordEnumerator : IEnumerator<ObjectId>
    {
        private readonly List<ObjectId> ids; private int index = -1;
        internal BlockTableRecordEnumerator(List<ObjectId> ids) { this.ids = ids; }
        public ObjectId Current => ids[index];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < ids.Count;
        public void Reset() => index = -1;
        public void Dispose() { }
    }

    public partial class BlockReference : Entity
    {
        private readonly List<AttributeReference> attributes = new List<AttributeReference>();
        public BlockReference() { }
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; set; }
        /// <summary>
        /// Same as BlockTableRecord here, and IsDynamicBlock is false; in AutoCAD a dynamic block's
        /// reference points at an anonymous block and this gives the dynamic definition instead.
        /// </summary>
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public bool IsDynamicBlock => false;
        public string Name => BlockTableRecord.Target is BlockTableRecord b ? b.Name : "";
        public AttributeCollection AttributeCollection => new AttributeCollection(this, attributes);
        /// <summary>Block definition space to world: the definition's base point lands on Position.</summary>
        public Matrix3d BlockTransform => Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Normal, Point3d.Origin) * ScaleFactors.ToMatrix()
            * Matrix3d.Displacement(-((BlockTableRecord.Target as BlockTableRecord)?.Origin ?? Point3d.Origin).GetAsVector());
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection => new DynamicBlockReferencePropertyCollection();
        protected override IEnumerable<Point3d> ExtentPoints()
        {
            if (!(BlockTableRecord.Target is BlockTableRecord def)) { yield return Position; yield break; }
            var any = false;
            foreach (var id in def.Ids)
            {
                if (!(id.Target is Entity e) || e is AttributeDefinition) continue;
                Extents3d x;
                try { x = e.GeometricExtents; } catch { continue; }
                x.TransformBy(BlockTransform);
                any = true; yield return x.MinPoint; yield return x.MaxPoint;
            }
            if (!any) yield return Position;
        }
        public override void TransformBy(Matrix3d m)
        {
            // Rotation is read in world XY from where the X axis lands, and all three scales grow
            // by that axis's new length, but the normal is kept, where AutoCAD moves it with the
            // matrix.
            var x = Position + Vector3d.XAxis.RotateBy(Rotation, Normal);
            Position = Position.TransformBy(m);
            var dir = x.TransformBy(m) - Position;
            Rotation = Math.Atan2(dir.Y, dir.X);
            var s = dir.Length;
            if (Math.Abs(s - 1) > 1e-12) ScaleFactors = new Scale3d(ScaleFactors.X * s, ScaleFactors.Y * s, ScaleFactors.Z * s);
            foreach (var a in attributes) a.TransformBy(m);
        }
        internal void AddAttribute(AttributeReference a) => attributes.Add(a);
        /// <summary>Copies of the definition's entities (attribute definitions included), placed as this reference places them.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            if (!(BlockTableRecord.Target is BlockTableRecord def)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The block reference has no definition.");
            var place = BlockTransform;
            foreach (var id in def.Ids)
            {
                if (!(id.Target is Entity e)) continue;
                var copy = (Entity)e.Clone();
                copy.TransformBy(place);
                entitySet.Add(copy);
            }
        }
        public void RecordGraphicsModified3() { }
    }

    public sealed partial class DynamicBlockReferencePropertyCollection : System.Collections.ObjectModel.Collection<DynamicBlockReferenceProperty> { }
    public sealed partial class DynamicBlockReferenceProperty
    {
        public string PropertyName { get; set; } = "";
        public object Value { get; set; }
        public bool ReadOnly { get; set; }
    }

    public partial struct Scale3d
    {
        public Scale3d(double factor) : this(factor, factor, factor) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public bool IsProportional() => X == Y && Y == Z;
        public Matrix3d ToMatrix() => new Matrix3d(new double[] { X, 0, 0, 0, 0, Y, 0, 0, 0, 0, Z, 0, 0, 0, 0, 1 });
    }

    public sealed partial class AttributeCollection : IEnumerable
    {
        private readonly BlockReference owner; private readonly List<AttributeReference> items;
        internal AttributeCollection(BlockReference owner, List<AttributeReference> items) { this.owner = owner; this.items = items; }
        public int Count => items.Count(a => !a.IsErased);
        public ObjectId this[int index] => items.Where(a => !a.IsErased).ElementAt(index).ObjectId;
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            if (owner.Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            var id = owner.Database.AddInternal(attribute);
            attribute.OwnerId = owner.ObjectId;
            items.Add(attribute);
            return id;
        }
        public IEnumerator GetEnumerator() => items.Where(a => !a.IsErased).Select(a => a.ObjectId).ToList().GetEnumerator();
    }
}
