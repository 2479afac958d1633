using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// A fixed-tilt PV array as LEAFDEFINEARRAY keeps it in the drawing: centre and half-extents
    /// (metres, local EN frame), orientation, module layout and row pitch.
    /// </summary>
    public sealed class LeafArrayRecord
    {
        public string Key { get; set; }
        public double CentreX { get; set; }
        public double CentreY { get; set; }
        public double HalfX { get; set; }
        public double HalfY { get; set; }
        public double TiltDeg { get; set; }
        public double AzimuthDeg { get; set; }
        public double ModuleWidthM { get; set; }
        public double ModuleHeightM { get; set; }
        public int Orientation { get; set; }
        public int NbModulesX { get; set; }
        public int NbModulesY { get; set; }
        public double ModuleXSpacingM { get; set; }
        public double ModuleYSpacingM { get; set; }
        public double RowPitchM { get; set; }
        public string ModuleManufacturer { get; set; }
        public string ModuleName { get; set; }
    }

    /// <summary>
    /// Reads the persisted arrays: the named-object dictionary LEAFARRAYS holds one Xrecord per
    /// array (keyed by array key) whose text values, joined, are the record's JSON. Entries that
    /// do not parse are skipped. (Written for the build: LEAFEXPORTSCENE uses it and no file
    /// defines it.)
    /// </summary>
    public static class LeafArrayStore
    {
        public const string DictionaryName = "LEAFARRAYS";

        public static List<LeafArrayRecord> ReadAll(Database db)
        {
            var records = new List<LeafArrayRecord>();
            if (db == null) return records;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (nod.Contains(DictionaryName) && tr.GetObject(nod.GetAt(DictionaryName), OpenMode.ForRead) is DBDictionary arrays)
                {
                    foreach (DBDictionaryEntry entry in arrays)
                    {
                        if (!(tr.GetObject(entry.Value, OpenMode.ForRead) is Xrecord xr)) continue;
                        TypedValue[] values = xr.Data?.AsArray();
                        if (values == null) continue;
                        var json = new StringBuilder();
                        foreach (TypedValue v in values)
                            if (v.Value is string s) json.Append(s);
                        try
                        {
                            var record = JsonConvert.DeserializeObject<LeafArrayRecord>(json.ToString());
                            if (record == null) continue;
                            if (string.IsNullOrWhiteSpace(record.Key)) record.Key = entry.Key;
                            records.Add(record);
                        }
                        catch (JsonException)
                        {
                        }
                    }
                }
                tr.Commit();
            }
            records.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.Ordinal));
            return records;
        }
    }
}
