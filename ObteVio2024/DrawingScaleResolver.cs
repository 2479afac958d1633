using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    /// <summary>
    /// The drawing's own scale: metres per drawing unit from the units the user chose for the
    /// PVcase flow (stored by <see cref="PersistPvcaseDrawingUnits"/>), else from INSUNITS; 0 when
    /// the drawing says nothing (unitless), which callers treat as "fall back". The visual scale
    /// that symbol sizes are multiplied by is the module scale of the drawing. (Written for the
    /// build: DrawingProperties, TerrainPrompt, the metrics and combiner code use it and no file
    /// defines it.)
    /// </summary>
    public static class DrawingScaleResolver
    {
        /// <summary>Named-object Xrecord holding the chosen metres per drawing unit.</summary>
        public const string DrawingUnitsRecord = "LEAF-PVCASE-DRAWING-UNITS";

        public static double ResolveMetersPerUnit(Database db)
        {
            if (db == null) return 0.0;
            double stored = ReadPersistedMetersPerUnit(db);
            if (stored > 0) return stored;
            return MetersPerInsunit(db.Insunits);
        }

        /// <summary>Remembers the metres-per-unit answer for this drawing (ignored when not positive).</summary>
        public static void PersistPvcaseDrawingUnits(Database db, double metersPerUnit)
        {
            if (db == null || !(metersPerUnit > 0) || double.IsInfinity(metersPerUnit)) return;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                Xrecord xr;
                if (nod.Contains(DrawingUnitsRecord))
                {
                    xr = (Xrecord)tr.GetObject(nod.GetAt(DrawingUnitsRecord), OpenMode.ForWrite);
                }
                else
                {
                    nod.UpgradeOpen();
                    xr = new Xrecord();
                    nod.SetAt(DrawingUnitsRecord, xr);
                    tr.AddNewlyCreatedDBObject(xr, true);
                }
                xr.Data = new ResultBuffer(new TypedValue((int)DxfCode.Real, metersPerUnit));
                tr.Commit();
            }
        }

        /// <summary>Symbol scale of the drawing: the module scale (sqrt of module width x length, drawing units).</summary>
        public static double ResolveVisualScale(Database db)
        {
            try { return ModuleScaleResolver.ResolveModuleScale(db); }
            catch { return 1.0; }
        }

        internal static double MetersPerInsunit(UnitsValue units)
        {
            switch (units)
            {
                case UnitsValue.Meters: return 1.0;
                case UnitsValue.Millimeters: return 0.001;
                case UnitsValue.Centimeters: return 0.01;
                case UnitsValue.Kilometers: return 1000.0;
                case UnitsValue.Feet: return 0.3048;
                case UnitsValue.Inches: return 0.0254;
                case UnitsValue.Yards: return 0.9144;
                default: return 0.0;
            }
        }

        private static double ReadPersistedMetersPerUnit(Database db)
        {
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    double value = 0.0;
                    var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    if (nod.Contains(DrawingUnitsRecord)
                        && tr.GetObject(nod.GetAt(DrawingUnitsRecord), OpenMode.ForRead) is Xrecord xr)
                    {
                        TypedValue[] v = xr.Data?.AsArray();
                        if (v != null && v.Length > 0) value = Convert.ToDouble(v[0].Value);
                    }
                    tr.Commit();
                    return value > 0 && !double.IsInfinity(value) ? value : 0.0;
                }
            }
            catch
            {
                return 0.0;
            }
        }
    }
}
