// Stand-in for AutoCAD's Database.DxfOut (AutoCAD is not rebuilt): writes the drawing as a plain
// ASCII DXF in the R12 layout (AC1009, no handles): a header with the extents, the linetype and
// layer tables, the block definitions and the model-space entities. Lines, polylines (as POLYLINE
// with VERTEX and SEQEND), circles, arcs, points, text (MTEXT as one TEXT of its plain text) and
// block references with their attributes are written; other entity types are left out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AcadStandIn
{
    public sealed partial class DxfFile
    {
        private readonly TextWriter w;
        private readonly string number;
        private DxfFile(TextWriter writer, int precision) { w = writer; number = "0.0" + new string('#', Math.Max(0, Math.Min(16, precision) - 1)); }

        public static void Write(Database db, string fileName, int precision)
        {
            using (var writer = new StreamWriter(fileName, false, new System.Text.UTF8Encoding(false)) { NewLine = "\r\n" })
                new DxfFile(writer, precision).Drawing(db);
        }

        private void Pair(int code, string value) { w.WriteLine(code.ToString(CultureInfo.InvariantCulture).PadLeft(3)); w.WriteLine(value); }
        private void Pair(int code, double value) => Pair(code, value.ToString(number, CultureInfo.InvariantCulture));
        private void Pair(int code, int value) => Pair(code, value.ToString(CultureInfo.InvariantCulture));
        private void Point(int code, Point3d p) { Pair(code, p.X); Pair(code + 10, p.Y); Pair(code + 20, p.Z); }
        private static double Degrees(double radians) => radians * 180.0 / Math.PI;

        private void Drawing(Database db)
        {
            Pair(0, "SECTION"); Pair(2, "HEADER");
            Pair(9, "$ACADVER"); Pair(1, "AC1009");
            Pair(9, "$INSBASE"); Point(10, db.Insbase);
            Pair(9, "$EXTMIN"); Point(10, db.Extmin);
            Pair(9, "$EXTMAX"); Point(10, db.Extmax);
            Pair(0, "ENDSEC");

            Pair(0, "SECTION"); Pair(2, "TABLES");
            var linetypes = Records<LinetypeTableRecord>(db.LinetypeTableId).Where(l => !l.Name.StartsWith("By", StringComparison.OrdinalIgnoreCase)).ToList();
            Pair(0, "TABLE"); Pair(2, "LTYPE"); Pair(70, linetypes.Count);
            // Each linetype is written with no dash elements (72 = 65, 73 = 0, pattern length 0),
            // so dashed patterns come out continuous; AutoCAD writes each linetype's dash lengths.
            foreach (var l in linetypes) { Pair(0, "LTYPE"); Pair(2, l.Name.ToUpperInvariant()); Pair(70, 0); Pair(3, l.AsciiDescription ?? ""); Pair(72, 65); Pair(73, 0); Pair(40, 0.0); }
            Pair(0, "ENDTAB");
            var layers = Records<LayerTableRecord>(db.LayerTableId).ToList();
            Pair(0, "TABLE"); Pair(2, "LAYER"); Pair(70, layers.Count);
            foreach (var l in layers)
            {
                Pair(0, "LAYER"); Pair(2, l.Name); Pair(70, (l.IsFrozen ? 1 : 0) | (l.IsLocked ? 4 : 0));
                var color = l.Color.ColorIndex > 0 && l.Color.ColorIndex < 256 ? l.Color.ColorIndex : 7;
                Pair(62, l.IsOff ? -color : color);
                Pair(6, (l.LinetypeObjectId.Target as LinetypeTableRecord)?.Name.ToUpperInvariant() ?? "CONTINUOUS");
            }
            Pair(0, "ENDTAB");
            Pair(0, "ENDSEC");

            Pair(0, "SECTION"); Pair(2, "BLOCKS");
            // Every block is written with flags 0 and layer 0, so xref and anonymous block flags
            // are lost; AutoCAD writes each block's own flags.
            foreach (var b in Records<BlockTableRecord>(db.BlockTableId).Where(b => !b.IsLayout))
            {
                Pair(0, "BLOCK"); Pair(8, "0"); Pair(2, b.Name); Pair(70, 0); Point(10, b.Origin); Pair(3, b.Name);
                Entities(b);
                Pair(0, "ENDBLK"); Pair(8, "0");
            }
            Pair(0, "ENDSEC");

            Pair(0, "SECTION"); Pair(2, "ENTITIES");
            Entities((BlockTableRecord)((BlockTable)db.BlockTableId.Target)[BlockTableRecord.ModelSpace].Target);
            Pair(0, "ENDSEC");
            Pair(0, "EOF");
        }

        private static IEnumerable<T> Records<T>(ObjectId table) where T : SymbolTableRecord =>
            ((SymbolTable)table.Target).Cast<ObjectId>().Select(id => id.Target).OfType<T>().Where(r => !r.IsErased);

        private void Entities(BlockTableRecord space)
        {
            foreach (ObjectId id in space)
                if (id.Target is Entity e && !e.IsErased) Entity(e);
        }

        private void Common(string type, Entity e)
        {
            Pair(0, type); Pair(8, e.Layer);
            if (!string.Equals(e.Linetype, "ByLayer", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(e.Linetype)) Pair(6, e.Linetype.ToUpperInvariant());
            if (!e.Color.IsByLayer && e.Color.ColorIndex >= 0 && e.Color.ColorIndex < 256) Pair(62, e.Color.ColorIndex);
        }

        private void Vertices(Entity owner, IEnumerable<Tuple<Point3d, double>> vertices, int vertexFlags)
        {
            foreach (var v in vertices)
            {
                Pair(0, "VERTEX"); Pair(8, owner.Layer); Point(10, v.Item1);
                if (v.Item2 != 0) Pair(42, v.Item2);
                if (vertexFlags != 0) Pair(70, vertexFlags);
            }
            Pair(0, "SEQEND"); Pair(8, owner.Layer);
        }

        private void Text(string type, DBText t)
        {
            Common(type, t);
            Point(10, t.Position); Pair(40, t.Height); Pair(1, t.TextString ?? "");
            if (t.Rotation != 0) Pair(50, Degrees(t.Rotation));
            if (t.WidthFactor != 1) Pair(41, t.WidthFactor);
            Pair(7, t.TextStyleName);
            if (t is AttributeReference a) { Pair(2, a.Tag); Pair(70, a.Invisible ? 1 : 0); }
            if (!t.IsDefaultAlignment) { Pair(72, (int)t.HorizontalMode); Point(11, t.AlignmentPoint); }
            if (t.VerticalMode != TextVerticalMode.TextBase) Pair(type == "ATTRIB" ? 74 : 73, (int)t.VerticalMode);
        }

        private void Entity(Entity e)
        {
            switch (e)
            {
                case Line l: Common("LINE", l); Point(10, l.StartPoint); Point(11, l.EndPoint); break;
                case Polyline p:
                    Common("POLYLINE", p); Pair(66, 1); Point(10, new Point3d(0, 0, p.Elevation)); Pair(70, p.Closed ? 1 : 0);
                    Vertices(p, Enumerable.Range(0, p.NumberOfVertices).Select(i => Tuple.Create(new Point3d(p.GetPoint2dAt(i).X, p.GetPoint2dAt(i).Y, p.Elevation), p.GetBulgeAt(i))), 0);
                    break;
                case Polyline2d p:
                    Common("POLYLINE", p); Pair(66, 1); Point(10, new Point3d(0, 0, p.Elevation)); Pair(70, p.Closed ? 1 : 0);
                    Vertices(p, p.Cast<ObjectId>().Select(id => id.Target).OfType<Vertex2d>().Select(v => Tuple.Create(p.VertexPosition(v), v.Bulge)), 0);
                    break;
                case Polyline3d p:
                    Common("POLYLINE", p); Pair(66, 1); Point(10, Point3d.Origin); Pair(70, 8 | (p.Closed ? 1 : 0));
                    Vertices(p, p.Cast<ObjectId>().Select(id => id.Target).OfType<PolylineVertex3d>().Select(v => Tuple.Create(v.Position, 0.0)), 32);
                    break;
                case Circle c: Common("CIRCLE", c); Point(10, c.Center); Pair(40, c.Radius); break;
                case Arc a: Common("ARC", a); Point(10, a.Center); Pair(40, a.Radius); Pair(50, Degrees(a.StartAngle)); Pair(51, Degrees(a.EndAngle)); break;
                case DBPoint p: Common("POINT", p); Point(10, p.Position); break;
                // Attribute definitions are dropped, so block definitions carry no ATTDEF
                // entities, while AutoCAD writes them; an insert's ATTRIB values are still
                // written. This case must stay ahead of DBText, which AttributeDefinition derives
                // from.
                case AttributeDefinition _: break;
                case DBText t: Text("TEXT", t); break;
                case MText m:
                    Common("TEXT", m); Point(10, m.Location); Pair(40, m.TextHeight); Pair(1, m.Text.Replace("\n", " "));
                    if (m.Rotation != 0) Pair(50, Degrees(m.Rotation));
                    break;
                case BlockReference r:
                    var attributes = r.AttributeCollection.Cast<object>().Select(a => a is ObjectId id ? id.Target : a).OfType<AttributeReference>().Where(a => !a.IsErased).ToList();
                    Common("INSERT", r); if (attributes.Count > 0) Pair(66, 1);
                    Pair(2, r.Name); Point(10, r.Position);
                    if (r.ScaleFactors.X != 1 || r.ScaleFactors.Y != 1 || r.ScaleFactors.Z != 1) { Pair(41, r.ScaleFactors.X); Pair(42, r.ScaleFactors.Y); Pair(43, r.ScaleFactors.Z); }
                    if (r.Rotation != 0) Pair(50, Degrees(r.Rotation));
                    if (attributes.Count == 0) break;
                    foreach (var a in attributes) Text("ATTRIB", a);
                    Pair(0, "SEQEND"); Pair(8, r.Layer);
                    break;
            }
        }
    }
}
