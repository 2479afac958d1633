// Part of the AutoCAD stand-in (AutoCAD is not rebuilt): the few AutoCAD drawing commands the jobs
// need to build their input drawings. They prompt through the Editor like any command.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace AcadStandIn
{
    internal static partial class Builtins
    {
        private static Document Doc => Session.Documents.MdiActiveDocument;

        public static void Register()
        {
            Session.RegisterBuiltin("LINE", _ => Line());
            Session.RegisterBuiltin("PLINE", _ => Pline());
            Session.RegisterBuiltin("CIRCLE", _ => Circle());
            Session.RegisterBuiltin("-LAYER", _ => Layer());
            Session.RegisterBuiltin("ERASE", _ => Erase());
            Session.RegisterBuiltin("NETLOAD", _ => NetLoad());
            Session.RegisterBuiltin("SAVEAS", _ => DrawingFile.SaveAsCommand());
            // ZOOM only reads its answer and throws it away, so the view never changes; in
            // AutoCAD, ZOOM changes the displayed area.
            Session.RegisterBuiltin("ZOOM", _ => Doc.Editor.GetString(new PromptStringOptions("Specify corner of window, enter a scale factor (nX or nXP), or [All/Center/Dynamic/Extents/Previous/Scale/Window/Object] <real time>: ")));
            // REGEN does nothing here, while AutoCAD regenerates the drawing.
            Session.RegisterBuiltin("REGEN", _ => { });
            // QUIT ends the session at once, with no prompt to save the changes AutoCAD asks
            // about.
            Session.RegisterBuiltin("QUIT", _ => Session.RequestQuit());
            RegisterBlockCommands();
        }

        private static void Append(Entity e)
        {
            var db = Doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                e.SetDatabaseDefaults(db);
                space.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                tr.Commit();
            }
        }

        private static void Line()
        {
            var ed = Doc.Editor;
            var first = ed.GetPoint("Specify first point: ");
            if (first.Status != PromptStatus.OK) return;
            var prev = first.Value;
            while (true)
            {
                // The prompt names Undo, but no keyword is set up, so any answer that is not a
                // point ends the command; AutoCAD's LINE takes Undo, and Close once two segments
                // exist.
                var next = ed.GetPoint(new PromptPointOptions("Specify next point or [Undo]: ") { AllowNone = true, BasePoint = prev, UseBasePoint = true });
                if (next.Status != PromptStatus.OK) return;
                Append(new Line(prev, next.Value));
                prev = next.Value;
            }
        }

        private static void Pline()
        {
            var ed = Doc.Editor;
            var pl = new Polyline();
            var first = ed.GetPoint("Specify start point: ");
            if (first.Status != PromptStatus.OK) return;
            pl.AddVertexAt(0, new Point2d(first.Value.X, first.Value.Y), 0, 0, 0);
            while (true)
            {
                // Only Close is offered; AutoCAD's PLINE also has Arc, Halfwidth, Length, Undo and
                // Width.
                var o = new PromptPointOptions("Specify next point or [Close]: ", "Close") { AllowNone = true };
                var next = ed.GetPoint(o);
                if (next.Status == PromptStatus.Keyword) { pl.Closed = true; break; }
                if (next.Status != PromptStatus.OK) break;
                pl.AddVertexAt(pl.NumberOfVertices, new Point2d(next.Value.X, next.Value.Y), 0, 0, 0);
            }
            if (pl.NumberOfVertices > 1) Append(pl);
        }

        private static void Circle()
        {
            var ed = Doc.Editor;
            var c = ed.GetPoint("Specify center point for circle: ");
            if (c.Status != PromptStatus.OK) return;
            // Only a center and a radius are taken; AutoCAD's CIRCLE also has 3P, 2P, Ttr and a
            // Diameter option.
            var r = ed.GetDistance(new PromptDistanceOptions("Specify radius of circle: ") { BasePoint = c.Value, UseBasePoint = true, AllowNegative = false, AllowZero = false });
            if (r.Status != PromptStatus.OK) return;
            Append(new Circle(c.Value, Vector3d.ZAxis, r.Value));
        }

        /// <summary>-LAYER with the options the jobs use: Make, Set, New, Color, Lock, Unlock, Freeze, Thaw, Off, ON.</summary>
        private static void Layer()
        {
            var ed = Doc.Editor; var db = Doc.Database;
            while (true)
            {
                var k = ed.GetKeywords(new PromptKeywordOptions("Enter an option [?/Make/Set/New/Color/Lock/Unlock/Freeze/Thaw/OFf/ON]: ", "? Make Set New Color Lock Unlock Freeze Thaw OFf ON") { AllowNone = true });
                if (k.Status != PromptStatus.OK) return;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                    if (k.StringResult == "?") { foreach (ObjectId id in lt) ed.WriteMessage("\n" + ((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name); ed.WriteMessage("\n"); tr.Commit(); continue; }
                    var color = 0;
                    if (k.StringResult == "Color")
                    {
                        // Only a number is read, though the prompt, like AutoCAD, offers a color
                        // name too.
                        var ci = ed.GetInteger("Enter color name or number (1-255): ");
                        if (ci.Status != PromptStatus.OK) return;
                        color = ci.Value;
                    }
                    var names = ed.GetString(new PromptStringOptions("Enter name(s) of layer(s): ") { AllowSpaces = true });
                    if (names.Status != PromptStatus.OK) return;
                    foreach (var name in names.StringResult.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0))
                    {
                        LayerTableRecord rec = lt.Has(name) ? (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForWrite) : null;
                        if (rec == null && (k.StringResult == "Make" || k.StringResult == "New"))
                        {
                            rec = new LayerTableRecord { Name = name, LinetypeObjectId = db.ContinuousLinetype };
                            lt.Add(rec); tr.AddNewlyCreatedDBObject(rec, true);
                        }
                        if (rec == null) { ed.WriteMessage("\nCannot find layer \"" + name + "\"."); continue; }
                        switch (k.StringResult)
                        {
                            case "Make": case "Set": db.Clayer = rec.ObjectId; break;
                            case "Color": rec.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)color); break;
                            case "Lock": rec.IsLocked = true; break;
                            case "Unlock": rec.IsLocked = false; break;
                            case "Freeze": rec.IsFrozen = true; break;
                            case "Thaw": rec.IsFrozen = false; break;
                            case "OFf": rec.IsOff = true; break;
                            case "ON": rec.IsOff = false; break;
                        }
                    }
                    tr.Commit();
                }
            }
        }

        private static void Erase()
        {
            var sel = Doc.Editor.GetSelection();
            if (sel.Status != PromptStatus.OK) return;
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var id in sel.Value.GetObjectIds()) tr.GetObject(id, OpenMode.ForWrite).Erase();
                tr.Commit();
            }
        }

        private static void NetLoad()
        {
            var file = Doc.Editor.GetString(new PromptStringOptions("Assembly file name: ") { AllowSpaces = true });
            if (file.Status != PromptStatus.OK) return;
            Session.NetLoad(file.StringResult.Trim('"'));
        }
    }
}
