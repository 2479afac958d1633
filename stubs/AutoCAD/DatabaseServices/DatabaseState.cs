// Stand-in for AutoCAD's Database (AutoCAD is not rebuilt): what a committed change does to the
// drawing's state. DBMOD gets bit 1 (objects changed), and the extents (EXTMIN/EXTMAX) grow to take
// in each model-space entity that was added or changed, as AutoCAD keeps them between UpdateExt calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class Database
    {
        /// <summary>The DBMOD bits of this drawing.</summary>
        internal int Dbmod { get; set; }

        internal void NoteCommitted(ICollection<DBObject> touched)
        {
            if (touched.Count == 0) return;
            Dbmod |= 1;
            if (!(BlockTableId.Target is BlockTable blocks)) return;
            var model = blocks[BlockTableRecord.ModelSpace];
            foreach (var e in touched.OfType<Entity>().Where(e => !e.IsErased && e.OwnerId == model))
            {
                Extents3d x;
                try { x = e.GeometricExtents; } catch (System.Exception) { continue; }
                Extmin = new Point3d(Math.Min(Extmin.X, x.MinPoint.X), Math.Min(Extmin.Y, x.MinPoint.Y), Math.Min(Extmin.Z, x.MinPoint.Z));
                Extmax = new Point3d(Math.Max(Extmax.X, x.MaxPoint.X), Math.Max(Extmax.Y, x.MaxPoint.Y), Math.Max(Extmax.Z, x.MaxPoint.Z));
            }
        }
    }
}
