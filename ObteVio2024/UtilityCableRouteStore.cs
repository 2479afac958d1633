/*
 * Stores a list of cable route records in an AutoCAD drawing. It wraps them in a versioned
 * envelope, serializes that to JSON, and keeps the text in an Xrecord under a fixed key in the
 * extension dictionary of the named objects dictionary. Save replaces any existing Xrecord with
 * one holding a chunk count followed by the string chunks, and Load reads the count, joins the
 * chunks and deserializes. Clear writes an empty list rather than removing the entry. Load returns
 * an empty list for any missing piece or failure, and Save reports failure as false.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Color = Autodesk.AutoCAD.Colors.Color;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    public static class UtilityCableRouteStore
    {
        private const string DictionaryKey = "LEAF-UTILITY-CABLE-ROUTES";
        /// <summary>
        /// Longest string put in one Xrecord value; a 500-character JSON text is split into chunks
        /// of 240, 240 and 20.
        /// </summary>
        private const int MaxChunk = 240;

        public sealed class CableRouteRecord
        {
            public string RouteId { get; set; }
            public string Which { get; set; }
            public string Circuit { get; set; }
            public string FromHandle { get; set; }
            public string ToHandle { get; set; }
            public string CircuitTextHandle { get; set; }
            public string NumPanels { get; set; }
            public string WireGauge { get; set; }
            public double LengthFt { get; set; }
            public double StartX { get; set; }
            public double StartY { get; set; }
            public double EndX { get; set; }
            public double EndY { get; set; }
            public string Layer { get; set; }
            public string Source { get; set; }
            public List<RoutePoint> Path { get; set; }
        }

        public sealed class RoutePoint
        {
            public double X { get; set; }
            public double Y { get; set; }
        }

        /// <summary>
        /// Save writes Version and CreatedUtc, but Load only uses Routes from the deserialized
        /// envelope.
        /// </summary>
        private sealed class StorageEnvelope
        {
            public int Version { get; set; } = 1;
            public string CreatedUtc { get; set; }
            public List<CableRouteRecord> Routes { get; set; }
        }

        public static List<CableRouteRecord> Load(Database db)
        {
            if (db == null)
                return new List<CableRouteRecord>();

            // Only reads happen here, so the finally block commits on every path, including the
            // early returns and the catch.
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    DBDictionary named = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (named == null)
                        return new List<CableRouteRecord>();

                    ObjectId extId = named.ExtensionDictionary;
                    if (extId == ObjectId.Null)
                        return new List<CableRouteRecord>();

                    DBDictionary ext = tr.GetObject(extId, OpenMode.ForRead) as DBDictionary;
                    if (ext == null || !ext.Contains(DictionaryKey))
                        return new List<CableRouteRecord>();

                    Xrecord xr = tr.GetObject(ext.GetAt(DictionaryKey), OpenMode.ForRead) as Xrecord;
                    if (xr?.Data == null)
                        return new List<CableRouteRecord>();

                    TypedValue[] values = xr.Data.AsArray();
                    if (values == null || values.Length == 0)
                        return new List<CableRouteRecord>();

                    int idx = 0;
                    string json = ReadChunkedString(values, ref idx);
                    if (string.IsNullOrWhiteSpace(json))
                        return new List<CableRouteRecord>();

                    StorageEnvelope env = Newtonsoft.Json.JsonConvert.DeserializeObject<StorageEnvelope>(json);
                    return env?.Routes ?? new List<CableRouteRecord>();
                }
                catch
                {
                    // Any failure, including malformed JSON or an unexpected object type, gives
                    // the same empty list as no stored data, so callers cannot tell the two apart.
                    return new List<CableRouteRecord>();
                }
                finally
                {
                    tr.Commit();
                }
            }
        }

        public static bool Save(Database db, IReadOnlyList<CableRouteRecord> routes)
        {
            if (db == null)
                return false;

            string json;
            try
            {
                StorageEnvelope env = new StorageEnvelope
                {
                    Version = 1,
                    CreatedUtc = DateTime.UtcNow.ToString("o"),
                    Routes = routes == null ? new List<CableRouteRecord>() : new List<CableRouteRecord>(routes)
                };
                json = Newtonsoft.Json.JsonConvert.SerializeObject(env);
            }
            catch
            {
                return false;
            }

            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    // Opened for write because CreateExtensionDictionary below modifies this
                    // dictionary when it has no extension dictionary yet.
                    DBDictionary named = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
                    if (named == null)
                        return false;

                    ObjectId extId = named.ExtensionDictionary;
                    if (extId == ObjectId.Null)
                    {
                        named.CreateExtensionDictionary();
                        extId = named.ExtensionDictionary;
                    }

                    DBDictionary ext = tr.GetObject(extId, OpenMode.ForWrite) as DBDictionary;
                    if (ext == null)
                        return false;

                    // The previous entry is taken out so the new Xrecord replaces it whole; routes
                    // are never merged with what was stored.
                    if (ext.Contains(DictionaryKey))
                        ext.Remove(DictionaryKey);

                    Xrecord xr = new Xrecord();
                    ResultBuffer rb = new ResultBuffer();
                    WriteChunkedString(rb, json);
                    xr.Data = rb;
                    ext.SetAt(DictionaryKey, xr);
                    // The new Xrecord must be registered with the transaction so that it is
                    // committed to the database with the dictionary change.
                    tr.AddNewlyCreatedDBObject(xr, true);
                }
                catch
                {
                    // Returning here skips Commit, so disposing the transaction discards any
                    // partial changes, such as a newly created extension dictionary.
                    return false;
                }

                tr.Commit();
            }
            return true;
        }

        public static void Clear(Database db)
        {
            if (db == null)
                return;
            // This leaves an Xrecord holding an empty envelope in place, and Load then returns an
            // empty list.
            Save(db, new List<CableRouteRecord>());
        }

        private static void WriteChunkedString(ResultBuffer rb, string value)
        {
            if (value == null) value = "";
            // Ceiling division: a length of 241 gives (241 + 239) / 240 = 2 chunks.
            int chunks = (value.Length + MaxChunk - 1) / MaxChunk;
            // An empty string would give zero chunks, so one empty chunk is written and the count
            // is always followed by at least one string value.
            if (chunks == 0) chunks = 1;
            // The layout is an Int32 count followed by that many ASCII string values, the order
            // ReadChunkedString expects.
            rb.Add(new TypedValue((int)DxfCode.Int32, chunks));
            for (int i = 0; i < chunks; i++)
            {
                int start = i * MaxChunk;
                int len = Math.Min(MaxChunk, value.Length - start);
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, len > 0 ? value.Substring(start, len) : ""));
            }
        }

        private static string ReadChunkedString(TypedValue[] values, ref int idx)
        {
            if (values == null || idx >= values.Length)
                return "";
            int chunks;
            // The count is read at the current position. If it cannot be converted to a number,
            // the method returns an empty string.
            try { chunks = Convert.ToInt32(values[idx++].Value); }
            catch { return ""; }
            var parts = new List<string>(Math.Max(1, chunks));
            // Reading stops at the end of the array if fewer chunks are stored than the count
            // claims, and the method returns only the parts found.
            for (int i = 0; i < chunks && idx < values.Length; i++)
            {
                // A null value becomes an empty string. The index advances past each consumed
                // value, so the caller's idx ends just after the chunked string.
                parts.Add(values[idx].Value?.ToString() ?? "");
                idx++;
            }
            return string.Concat(parts);
        }
    }
}
