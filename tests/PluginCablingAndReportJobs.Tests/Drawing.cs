using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

// The stand-in session (active document, command line) is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declaring this attribute lets the compiler accept ModuleInitializer on a framework that does
    /// not provide it.
    /// </summary>
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace ObteVio.Tests
{
    internal static class ThrowAwayHome
    {
        /// <summary>The plug-in keeps per-user settings and files: the tests get a home of their own.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Set()
        {
            string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cabling-" + System.Guid.NewGuid().ToString("N"))).FullName;
            // HOME gets the directory itself, and the XDG variables get its "/data" and "/config"
            // subpaths, which are not created here.
            foreach (var (k, v) in new[] { ("HOME", ""), ("XDG_DATA_HOME", "/data"), ("XDG_CONFIG_HOME", "/config") }) System.Environment.SetEnvironmentVariable(k, home + v);
        }
    }

    /// <summary>A fresh active drawing in the stand-in session, with the command line captured.</summary>
    internal sealed class Drawing
    {
        public readonly Document Doc = AcadStandIn.Session.NewDrawing();
        public readonly StringWriter Log = new StringWriter();
        public Database Db => Doc.Database;

        public Drawing()
        {
            AcadStandIn.Session.Out = Log;
            // These lists are static, so each new Drawing clears what an earlier test left in
            // them.
            App.gInverterList = new List<Inverter>();
            App.gL2CollectorList = new List<Inverter>();
        }

        public T[] Add<T>(params T[] entities) where T : Entity
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)tr.GetObject(Db.LayerTableId, OpenMode.ForWrite);
                // Distinct ensures that a layer name shared by several entities is created only
                // once, and names already in the table are skipped.
                foreach (var name in entities.Select(e => e.Layer).Distinct().Where(n => !lt.Has(n)))
                {
                    var layer = new LayerTableRecord { Name = name };
                    lt.Add(layer);
                    tr.AddNewlyCreatedDBObject(layer, true);
                }
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForWrite);
                foreach (var e in entities) { ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }
                tr.Commit();
            }
            return entities;
        }

        public List<T> All<T>() where T : Entity
        {
            // Erased ids are skipped, and OfType keeps only entities of type T, so All<Entity>
            // returns every live model-space entity.
            using (var tr = Db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForRead))
                    .Cast<ObjectId>().Where(id => !id.IsErased).Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();
        }

        public static Polyline Pline(string layer, bool closed, params double[] xy)
        {
            var pl = new Polyline { Closed = closed, Layer = layer };
            // xy holds flat x,y pairs; for example (0,0, 0,100) gives vertex 0 at (0,0) and vertex
            // 1 at (0,100).
            for (int i = 0; i < xy.Length; i += 2) pl.AddVertexAt(i / 2, new Point2d(xy[i], xy[i + 1]), 0, 0, 0);
            return pl;
        }

        /// <summary>A cable polyline as the routing commands leave it: LEAF XData of its kind and circuit, from and to
        /// the points at its ends.</summary>
        public Polyline Cable(string kind, string circuit, string panels, params double[] xy)
        {
            // XData can only be attached under a registered application name.
            AcadCommandBase.RegisterApp(Db);
            // These points mark the first and last pair, and their handles become the cable's from
            // and to.
            var ends = Add(new DBPoint(new Point3d(xy[0], xy[1], 0)), new DBPoint(new Point3d(xy[xy.Length - 2], xy[xy.Length - 1], 0)));
            // The layer follows the kind: String, Feeder, or HomeRun for any other kind.
            var pl = Add(Pline(kind == AppConstants.String ? "String" : kind == AppConstants.Feeder ? "Feeder" : "HomeRun", false, xy))[0];
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                // With panels "NA" the buffer carries no panel count; any other value is written
                // with the panels.
                var x = new CableXData(kind, circuit, ends[0].Handle.ToString(), ends[1].Handle.ToString(), "", panels);
                ((Polyline)tr.GetObject(pl.ObjectId, OpenMode.ForWrite)).XData = panels == "NA" ? x.BuildResultBuffer() : x.BuildResultBufferPanels();
                tr.Commit();
            }
            return pl;
        }
    }
}
