// Stand-in for AutoCAD's Database (AutoCAD is not rebuilt): its save and modify events, the table
// style, Purge and linetype loading. Purge works out references from the objects in memory;
// linetypes are read from a .lin file found on the support path. DxfOut writes a plain DXF
// (StandIn/DxfFile.cs); cloning between drawings is not modelled (drawing files are the stand-in's own,
// StandIn/DrawingFile.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DuplicateRecordCloning { Ignore = 1, Replace = 2 }

    public delegate void DatabaseIOEventHandler(object sender, DatabaseIOEventArgs e);

    public partial class DatabaseIOEventArgs : EventArgs
    {
        public DatabaseIOEventArgs(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }

    public partial class TableStyle : DBObject
    {
        public string Name { get; set; } = "";
    }

    public sealed partial class Database
    {
        private ObjectId tablestyle;

        /// <summary>Raised for each object a committed transaction had open for write.</summary>
        public event ObjectEventHandler ObjectModified;
        public event DatabaseIOEventHandler BeginSave;

        internal void RaiseObjectModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));
        internal void RaiseBeginSave(string fileName) => BeginSave?.Invoke(this, new DatabaseIOEventArgs(fileName));

        /// <summary>The current table style; a drawing starts with "Standard" in the ACAD_TABLESTYLE dictionary.</summary>
        public ObjectId Tablestyle
        {
            get
            {
                if (tablestyle.IsNull && NamedObjectsDictionaryId.Target is DBDictionary nod)
                {
                    var styles = new DBDictionary();
                    nod.SetAtInternal("ACAD_TABLESTYLE", styles);
                    tablestyle = styles.SetAtInternal("Standard", new TableStyle { Name = "Standard" });
                }
                return tablestyle;
            }
            set => tablestyle = value;
        }

        /// <summary>Removes from ids every object that cannot be purged: anything in use, the current
        /// settings, the records every drawing keeps, and objects that are not symbol table records.</summary>
        public void Purge(ObjectIdCollection ids)
        {
            var used = new HashSet<ObjectId> { Clayer, Celtype, Textstyle, Dimstyle, LayerZero, ContinuousLinetype, ByLayerLinetype, ByBlockLinetype };
            var reg = RegAppTableId.Target as RegAppTable;
            foreach (var o in Objects.Values.Where(o => !o.IsErased))
            {
                if (o is Entity e) { used.Add(e.LayerId); used.Add(e.LinetypeId); }
                if (o is DBText t) used.Add(t.TextStyleId);
                if (o is MText m) used.Add(m.TextStyleId);
                if (o is BlockReference br) used.Add(br.BlockTableRecord);
                if (o is LayerTableRecord l) used.Add(l.LinetypeObjectId);
                if (reg != null && o.XData != null)
                    foreach (var v in o.XData.AsArray())
                        if (v.TypeCode == (short)DxfCode.ExtendedDataRegAppName && reg.Has((string)v.Value)) used.Add(reg[(string)v.Value]);
            }
            for (int i = ids.Count - 1; i >= 0; i--)
            {
                var r = ids[i].Target as SymbolTableRecord;
                bool keep = r == null || r.IsErased || used.Contains(ids[i])
                    || (r is BlockTableRecord b && b.IsLayout)
                    || (r is TextStyleTableRecord || r is DimStyleTableRecord) && string.Equals(r.Name, "Standard", StringComparison.OrdinalIgnoreCase)
                    || r is RegAppTableRecord && string.Equals(r.Name, "ACAD", StringComparison.OrdinalIgnoreCase);
                if (keep) ids.RemoveAt(i);
            }
        }

        /// <summary>Loads the named linetype ("*" for all) from a .lin file found on the support path.</summary>
        public void LoadLineTypeFile(string ltName, string filename)
        {
            var path = HostApplicationServices.Current.FindFile(filename, this, FindFileHint.Default);
            var table = (LinetypeTable)LinetypeTableId.Target;
            var lines = File.ReadAllLines(path);
            bool found = false;
            for (int i = 0; i < lines.Length; i++)
            {
                var header = lines[i].Trim();
                if (!header.StartsWith("*", StringComparison.Ordinal)) continue;
                var comma = header.IndexOf(',');
                var name = (comma < 0 ? header.Substring(1) : header.Substring(1, comma - 1)).Trim();
                if (ltName != "*" && !string.Equals(name, ltName, StringComparison.OrdinalIgnoreCase)) continue;
                found = true;
                if (table.Has(name))
                {
                    if (ltName == "*") continue;
                    throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, "Linetype " + name + " is already loaded.");
                }
                var pattern = i + 1 < lines.Length ? lines[i + 1].Trim() : "";
                // "A,.5,-.25,..." : the dashes follow the alignment letter; complex elements in [] are skipped.
                var dashes = Regex.Replace(pattern, @"\[[^\]]*\]", "").Split(',').Skip(1)
                    .Select(d => double.TryParse(d.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? (double?)v : null)
                    .Where(v => v.HasValue).Select(v => v.Value).ToList();
                var record = new LinetypeTableRecord { Name = name, AsciiDescription = comma < 0 ? "" : header.Substring(comma + 1).Trim(), NumDashes = dashes.Count, PatternLength = dashes.Sum(Math.Abs) };
                for (int k = 0; k < dashes.Count; k++) record.SetDashLengthAt(k, dashes[k]);
                table.AddInternal(record, this);
            }
            if (!found) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Linetype " + ltName + " is not defined in " + filename + ".");
        }

        public void DxfOut(string fileName, int precision, DwgVersion dwgVersion) => AcadStandIn.DxfFile.Write(this, fileName, precision);

        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation) =>
            throw new NotSupportedException("Database.WblockCloneObjects");
    }
}
