// Part of the AutoCAD stand-in (AutoCAD is not rebuilt): the AutoCAD drawing commands that make
// blocks, block references and text, with only the prompts a script answers:
//   -BLOCK   name, base point, objects (the objects move into the new block, as AutoCAD's -BLOCK erases them)
//   -INSERT  name, insertion point, X scale <1>, Y scale <X scale>, rotation <0>
//   TEXT     start point, height <TEXTSIZE>, rotation <0>, one line of text
using System;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace AcadStandIn
{
    internal static partial class Builtins
    {
        private static void RegisterBlockCommands()
        {
            Session.RegisterBuiltin("-BLOCK", _ => Block());
            Session.RegisterBuiltin("-INSERT", _ => Insert());
            Session.RegisterBuiltin("TEXT", _ => Text());
        }

        private static void Block()
        {
            var ed = Doc.Editor; var db = Doc.Database;
            // A reply of ? is taken as a block name here, whereas AutoCAD's -BLOCK lists the
            // defined blocks for it.
            var name = ed.GetString(new PromptStringOptions("Enter block name or [?]: ") { AllowSpaces = true });
            if (name.Status != PromptStatus.OK || name.StringResult.Trim().Length == 0) return;
            var blockName = name.StringResult.Trim();
            if (((BlockTable)db.BlockTableId.Target).Has(blockName))
            {
                var redefine = ed.GetKeywords(new PromptKeywordOptions("Block \"" + blockName + "\" already exists. Redefine it? [Yes/No] <N>: ", "Yes No") { AllowNone = true });
                if (redefine.Status != PromptStatus.OK || redefine.StringResult != "Yes") return;
            }
            var basePoint = ed.GetPoint("Specify insertion base point or [Annotative]: ");
            if (basePoint.Status != PromptStatus.OK) return;
            var sel = ed.GetSelection();
            if (sel.Status != PromptStatus.OK) return;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                BlockTableRecord block;
                if (bt.Has(blockName))
                {
                    block = (BlockTableRecord)tr.GetObject(bt[blockName], OpenMode.ForWrite);
                    foreach (ObjectId id in block) tr.GetObject(id, OpenMode.ForWrite).Erase();
                    block.Origin = basePoint.Value;
                }
                else
                {
                    block = new BlockTableRecord { Name = blockName, Origin = basePoint.Value };
                    bt.Add(block); tr.AddNewlyCreatedDBObject(block, true);
                }
                foreach (var id in sel.Value.GetObjectIds())
                {
                    var e = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                    var copy = (Entity)e.Clone();
                    block.AppendEntity(copy); tr.AddNewlyCreatedDBObject(copy, true);
                    e.Erase();
                }
                tr.Commit();
            }
        }

        private static void Insert()
        {
            var ed = Doc.Editor; var db = Doc.Database;
            var name = ed.GetString(new PromptStringOptions("Enter block name or [?]: ") { AllowSpaces = true });
            if (name.Status != PromptStatus.OK) return;
            var bt = (BlockTable)db.BlockTableId.Target;
            // AutoCAD's -INSERT would look for a drawing file of that name; this stub only reports
            // it as not found.
            if (!bt.Has(name.StringResult.Trim())) { ed.WriteMessage("\nBlock \"" + name.StringResult.Trim() + "\" not found.\n"); return; }
            var point = ed.GetPoint("Specify insertion point or [Basepoint/Scale/X/Y/Z/Rotate]: ");
            if (point.Status != PromptStatus.OK) return;
            var x = ed.GetDouble(new PromptDoubleOptions("Enter X scale factor, specify opposite corner, or [Corner/XYZ] <1>: ") { DefaultValue = 1, UseDefaultValue = true, AllowZero = false });
            if (x.Status != PromptStatus.OK) return;
            var y = ed.GetDouble(new PromptDoubleOptions("Enter Y scale factor <use X scale factor>: ") { DefaultValue = x.Value, UseDefaultValue = true, AllowZero = false });
            if (y.Status != PromptStatus.OK) return;
            var rotation = ed.GetAngle(new PromptAngleOptions("Specify rotation angle <0>: ") { DefaultValue = 0, UseDefaultValue = true, BasePoint = point.Value, UseBasePoint = true });
            if (rotation.Status != PromptStatus.OK) return;
            // No attribute values are asked for or added, unlike AutoCAD's -INSERT, which prompts
            // for each attribute the block defines.
            Append(new BlockReference(point.Value, bt[name.StringResult.Trim()]) { ScaleFactors = new Scale3d(x.Value, y.Value, x.Value), Rotation = rotation.Value });
        }

        private static void Text()
        {
            var ed = Doc.Editor;
            var size = Convert.ToDouble(SystemVariables.Get("TEXTSIZE"), CultureInfo.InvariantCulture);
            // The style and justification are fixed text here, not the drawing's current settings
            // that AutoCAD reports.
            ed.WriteMessage("\nCurrent text style:  \"Standard\"  Text height:  " + size.ToString("0.0000", CultureInfo.InvariantCulture) + "  Annotative:  No  Justify:  Left\n");
            var start = ed.GetPoint("Specify start point of text or [Justify/Style]: ");
            if (start.Status != PromptStatus.OK) return;
            var height = ed.GetDistance(new PromptDistanceOptions("Specify height <" + size.ToString("0.0000", CultureInfo.InvariantCulture) + ">: ") { DefaultValue = size, UseDefaultValue = true, BasePoint = start.Value, UseBasePoint = true, AllowZero = false, AllowNegative = false });
            if (height.Status != PromptStatus.OK) return;
            var rotation = ed.GetAngle(new PromptAngleOptions("Specify rotation angle of text <0>: ") { DefaultValue = 0, UseDefaultValue = true, BasePoint = start.Value, UseBasePoint = true });
            if (rotation.Status != PromptStatus.OK) return;
            // AutoCAD's TEXT keeps asking for further lines until an empty reply; this stub stops
            // after one.
            var text = ed.GetString(new PromptStringOptions("Enter text: ") { AllowSpaces = true });
            if (text.Status != PromptStatus.OK || text.StringResult.Length == 0) return;
            Append(new DBText { Position = start.Value, Height = height.Value, Rotation = rotation.Value, TextString = text.StringResult });
        }
    }
}
