using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    /// <summary>
    /// Finds drawing resources (block definitions, text styles) by name. (Written for the build:
    /// StringPlacement looks its blocks and text styles up through it and no file defines it.)
    /// </summary>
    internal static class DocumentResourceCache
    {
        /// <summary>
        /// The id of the record called <paramref name="name"/> in <paramref name="table"/> that is
        /// still in the drawing. An erased record of that name does not count: a table can hold
        /// one beside a live record of the same name, so then the live records are searched.
        /// </summary>
        public static bool TryGetLiveRecord(Transaction tr, SymbolTable table, string name, out ObjectId id)
        {
            id = ObjectId.Null;
            if (tr == null || table == null || string.IsNullOrEmpty(name) || !table.Has(name)) return false;
            ObjectId hit = table[name];
            if (!hit.IsNull && !hit.IsErased)
            {
                id = hit;
                return true;
            }
            foreach (ObjectId recordId in table)
            {
                if (recordId.IsNull || recordId.IsErased) continue;
                var record = tr.GetObject(recordId, OpenMode.ForRead) as SymbolTableRecord;
                if (record != null && string.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    id = recordId;
                    return true;
                }
            }
            return false;
        }
    }
}
