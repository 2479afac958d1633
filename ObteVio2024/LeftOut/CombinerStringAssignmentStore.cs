/*
 * Keeps a map of integer keys to integer values inside the drawing. Save wraps the map in a
 * versioned JSON envelope, splits the text into pieces of at most MaxChunk characters, and writes
 * a count followed by the pieces into an xrecord. That xrecord sits under a fixed key in the
 * extension dictionary of the named-objects dictionary. Load walks the same path read-only, then
 * reassembles and deserializes the text, and answers an empty map whenever anything is missing or
 * fails. Merge is Load, overwrite, Save, and Clear saves an empty map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace ObteVio
{
    // Drawing-scoped storage for the user's "assign this string to THAT combiner" decisions.
    //
    // The assignments are serialized as a JSON envelope into an xrecord held in the extension
    // dictionary of the drawing's named-objects dictionary, so they are saved with the drawing.
    public static class CombinerStringAssignmentStore
    {
        /// <summary>
        /// Entry name inside the extension dictionary. Load and Save must agree on it, and Load
        /// does not find data written under any other name.
        /// </summary>
        private const string DictionaryKey = "LEAF-COMBINER-STRING-L1-ASSIGNMENTS";
        /// <summary>
        /// Upper bound on characters per string value written by WriteChunkedString, and the
        /// capacity multiplier in ReadChunkedString. A 500-character JSON text becomes three values
        /// of 240, 240 and 20 characters.
        /// </summary>
        private const int MaxChunk = 240; // safely under AutoCAD's per-text-value xrecord limit

        /// <summary>
        /// Returns the stored map, or a new empty map in any of these cases: db is null, any link
        /// in the dictionary chain is absent, the xrecord has no data, or reading or deserializing
        /// throws. Callers therefore cannot tell an empty store from an unreadable one.
        /// </summary>
        public static Dictionary<int, int> Load(Database db)
        {
            if (db == null) return new Dictionary<int, int>();

            // This transaction is used only for reads. The finally block commits it on every path,
            // including the early returns inside the try.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (nod == null) return new Dictionary<int, int>();

                    var extId = nod.ExtensionDictionary;
                    if (extId == ObjectId.Null) return new Dictionary<int, int>();

                    var extDict = tr.GetObject(extId, OpenMode.ForRead) as DBDictionary;
                    if (extDict == null || !extDict.Contains(DictionaryKey)) return new Dictionary<int, int>();

                    var xrec = tr.GetObject(extDict.GetAt(DictionaryKey), OpenMode.ForRead) as Xrecord;
                    if (xrec?.Data == null) return new Dictionary<int, int>();

                    var values = xrec.Data.AsArray();
                    if (values == null || values.Length == 0) return new Dictionary<int, int>();

                    // ReadChunkedString moves i past the values it consumes, and only the first
                    // encoded string is read.
                    int i = 0;
                    string json = ReadChunkedString(values, ref i);
                    if (string.IsNullOrWhiteSpace(json)) return new Dictionary<int, int>();

                    // Dictionary keys come back from their JSON property-name form as ints. A JSON
                    // body of null yields a null envelope and therefore an empty map.
                    var envelope = JsonConvert.DeserializeObject<StorageEnvelope>(json);
                    return envelope?.Assignments ?? new Dictionary<int, int>();
                }
                catch
                {
                    // Any exception ends up here, including one from malformed JSON.
                    return new Dictionary<int, int>();
                }
                finally
                {
                    tr.Commit();
                }
            }
        }

        // Merge helper: adds/overwrites only the supplied assignments, leaving everything else intact,
        // then persists the merged full map in one shot (this store is a single small JSON xrecord).
        public static bool Merge(Database db, IReadOnlyDictionary<int, int> assignments)
        {
            // Nothing is written for a null or empty map, and false is returned.
            if (db == null || assignments == null || assignments.Count == 0) return false;

            // Load and Save run in separate transactions. Because Load answers an empty map on
            // failure, a store that cannot be read is replaced by just the supplied entries.
            // Example: stored {1:5, 2:6} merged with {2:7, 3:8} saves {1:5, 2:7, 3:8}.
            var existing = Load(db);
            foreach (var kv in assignments)
            {
                existing[kv.Key] = kv.Value;
            }
            return Save(db, existing);
        }

        // Full replace: clear-all-then-save semantics callers can use if they want a hard reset.
        public static bool Save(Database db, Dictionary<int, int> assignments)
        {
            if (db == null) return false;

            string json;
            // The JSON is built before any transaction opens, so a serialization failure returns
            // false without touching the drawing.
            try
            {
                var envelope = new StorageEnvelope
                {
                    Version = 1,
                    Assignments = assignments ?? new Dictionary<int, int>()
                };
                json = JsonConvert.SerializeObject(envelope);
            }
            catch
            {
                return false;
            }

            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
                    if (nod == null) return false;

                    var extId = nod.ExtensionDictionary;
                    // The named-objects dictionary may have no extension dictionary yet. It is
                    // created here, which is why nod was opened for write.
                    if (extId == ObjectId.Null)
                    {
                        nod.CreateExtensionDictionary();
                        extId = nod.ExtensionDictionary;
                    }

                    var extDict = tr.GetObject(extId, OpenMode.ForWrite) as DBDictionary;
                    if (extDict == null) return false;

                    // The old xrecord is removed so that the key ends up pointing only at the
                    // freshly built one.
                    if (extDict.Contains(DictionaryKey))
                    {
                        extDict.Remove(DictionaryKey);
                    }

                    var xrec = new Xrecord();
                    var rb = new ResultBuffer();
                    WriteChunkedString(rb, json);
                    xrec.Data = rb;

                    extDict.SetAt(DictionaryKey, xrec);
                    // The new xrecord is registered with the transaction after SetAt has given it
                    // an owner in the database.
                    tr.AddNewlyCreatedDBObject(xrec, true);
                }
                catch
                {
                    // Returning before Commit lets the transaction dispose uncommitted, so a
                    // half-done change is rolled back, including a newly created extension
                    // dictionary.
                    return false;
                }
                tr.Commit();
            }

            return true;
        }

        // Clears the drawing-scoped store entirely (used when the user explicitly wants a fresh slate).
        public static void Clear(Database db)
        {
            if (db == null) return;
            // Writes an empty envelope rather than erasing the xrecord, so Load then reads an
            // empty map. Save's result is discarded.
            Save(db, new Dictionary<int, int>());
        }

        #region Chunked string encoding

        private static void WriteChunkedString(ResultBuffer rb, string value)
        {
            if (value == null) value = "";

            // Ceiling division: length 480 gives (480+239)/240 = 2 chunks. Length 0 gives 0, which
            // is raised to 1 so that an empty string is still written as a count of 1 plus one
            // empty value.
            int chunkCount = (value.Length + MaxChunk - 1) / MaxChunk;
            if (chunkCount == 0) chunkCount = 1;

            rb.Add(new TypedValue((int)DxfCode.Int32, chunkCount));
            for (int i = 0; i < chunkCount; i++)
            {
                int start = i * MaxChunk;
                // The last chunk takes only the remainder; for example, start 480 of a
                // 500-character text gives len 20.
                int len = Math.Min(MaxChunk, value.Length - start);
                string chunk = len > 0 ? value.Substring(start, len) : "";
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, chunk));
            }
        }

        /// <summary>
        /// Accepts two layouts: a lone string value, returned as is, or an Int32 count followed by
        /// that many strings. Any other first value answers null, which Load treats as empty.
        /// </summary>
        private static string ReadChunkedString(TypedValue[] values, ref int index)
        {
            if (values == null || index >= values.Length) return null;

            if (values[index].TypeCode == (int)DxfCode.ExtendedDataAsciiString)
            {
                string single = values[index].Value as string;
                index++;
                return single;
            }

            if (values[index].TypeCode != (int)DxfCode.Int32) return null;

            int chunkCount = Convert.ToInt32(values[index].Value);
            index++;

            // A negative count makes this capacity negative, and the StringBuilder constructor
            // throws; Load's catch turns that into an empty map.
            var sb = new StringBuilder(chunkCount * MaxChunk);
            // Stops early if the buffer holds fewer values than the count claims. Non-string
            // entries still use up a slot but add no text.
            for (int i = 0; i < chunkCount && index < values.Length; i++)
            {
                if (values[index].TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                {
                    sb.Append(values[index].Value as string);
                }
                index++;
            }

            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Shape of the stored JSON. Save writes Version as 1 every time, and Load does not check
        /// it.
        /// </summary>
        private class StorageEnvelope
        {
            public int Version { get; set; } = 1;
            public Dictionary<int, int> Assignments { get; set; }
        }
    }
}
