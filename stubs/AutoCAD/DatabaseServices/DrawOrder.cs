// Stand-in for AutoCAD's wipeouts and draw order (AutoCAD is not rebuilt): a wipeout keeps its
// frame; a block's draw order is the order of its entities, which the draw-order table (kept in the
// block's extension dictionary as ACAD_SORTENTS, as AutoCAD does) rearranges.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A polygon that masks what is drawn under it.</summary>
    public partial class Wipeout : Entity
    {
        private List<Point3d> frame = new List<Point3d>();

        /// <summary>The frame from points in the plane of the normal (a closed frame repeats its first point).</summary>
        public void SetFrom(Point2dCollection points, Vector3d normal)
        {
            AssertWriteEnabled();
            if (points == null || points.Count < 3) throw new Runtime.Exception(ErrorStatus.InvalidInput, "A wipeout frame needs at least three points.");
            var plane = new Plane(Point3d.Origin, normal);
            frame = points.Select(p => new Point3d(plane, p)).ToList();
        }

        protected override IEnumerable<Point3d> ExtentPoints() => frame;
        public override void TransformBy(Matrix3d transform) { frame = frame.Select(p => p.TransformBy(transform)).ToList(); }
    }

    public partial class DrawOrderTable : DBObject
    {
        internal ObjectId BlockId { get; set; }

        /// <summary>Puts the entities under all others of the block, keeping their own order.</summary>
        public void MoveToBottom(ObjectIdCollection objectIds)
        {
            AssertWriteEnabled();
            if (!(BlockId.Target is BlockTableRecord block)) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            block.MoveToBottom(objectIds.ToArray());
        }
    }

    public sealed partial class BlockTableRecord
    {
        /// <summary>The block's draw-order table, made on first use.</summary>
        public ObjectId DrawOrderTableId
        {
            get
            {
                if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
                if (ExtensionDictionary.IsNull) CreateExtensionDictionary();
                var dict = (DBDictionary)ExtensionDictionary.Target;
                if (dict.Contains("ACAD_SORTENTS")) return dict.GetAt("ACAD_SORTENTS");
                return dict.SetAtInternal("ACAD_SORTENTS", new DrawOrderTable { BlockId = ObjectId });
            }
        }

        internal void MoveToBottom(ObjectId[] ids)
        {
            var moved = entities.Where(e => ids.Contains(e.ObjectId)).ToList();
            if (moved.Count != ids.Distinct().Count()) throw new Runtime.Exception(ErrorStatus.InvalidInput, "An object is not in this block.");
            entities.RemoveAll(moved.Contains);
            entities.InsertRange(0, moved);
        }
    }
}
