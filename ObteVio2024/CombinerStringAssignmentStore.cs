/*
 * Persists a map of integer keys to integer values in the drawing database, as JSON stored in an
 * Xrecord inside the extension dictionary of the named objects dictionary. Load reads and
 * deserializes the map, and Save serializes it and replaces the whole Xrecord. Merge loads,
 * overlays the new pairs and saves; Clear saves an empty map. The JSON is split by
 * WriteChunkedString into string entries of at most MaxChunk characters, preceded by a count, and
 * ReadChunkedString reassembles them. Failures return an empty map or false instead of throwing.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace ObteVio
{
    public static class CombinerStringAssignmentStore
    {
        /// <summary>
        /// Entry name in the extension dictionary; Load, Save and Clear all find the Xrecord by
        /// this key.
        /// </summary>
        private const string DictionaryKey = "LEAF-COMBINER-STRING-L1-ASSIGNMENTS";
        /// <summary>
        /// Largest number of characters put in one string entry; a 500-character payload is written
        /// as three entries of 240, 240 and 20.
        /// </summary>
        private const int MaxChunk = 240;

        /// <summary>
        /// Returns an empty map, never null, for a null database, a missing extension dictionary or
        /// entry, an empty or blank payload, or any exception.
        /// </summary>
        public static Dictionary<int, int> Load(Database db)
        {
            if (db == null)
                return new Dictionary<int, int>();

            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    DBDictionary namedObjects = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (namedObjects == null)
                        return new Dictionary<int, int>();

                    // Reading never creates the extension dictionary; only Save does, so a drawing
                    // that was never saved to yields an empty map here.
                    ObjectId extensionId = namedObjects.ExtensionDictionary;
                    if (extensionId == ObjectId.Null)
                        return new Dictionary<int, int>();

                    DBDictionary extension = tr.GetObject(extensionId, OpenMode.ForRead) as DBDictionary;
                    if (extension == null || !extension.Contains(DictionaryKey))
                        return new Dictionary<int, int>();

                    Xrecord xrec = tr.GetObject(extension.GetAt(DictionaryKey), OpenMode.ForRead) as Xrecord;
                    if (xrec?.Data == null)
                        return new Dictionary<int, int>();

                    TypedValue[] values = xrec.Data.AsArray();
                    if (values == null || values.Length == 0)
                        return new Dictionary<int, int>();

                    int index = 0;
                    string payload = ReadChunkedString(values, ref index);
                    if (string.IsNullOrWhiteSpace(payload))
                        return new Dictionary<int, int>();

                    // JSON without an Assignments property gives a null map here, which the next
                    // line turns into an empty one.
                    StorageEnvelope envelope = JsonConvert.DeserializeObject<StorageEnvelope>(payload);
                    return envelope?.Assignments ?? new Dictionary<int, int>();
                }
                catch
                {
                    return new Dictionary<int, int>();
                }
                finally
                {
                    // Commit runs on every exit, including the early returns and the catch; this
                    // transaction only opened objects for read.
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Keys in assignments overwrite stored values with the same key, other stored keys are
        /// kept, and nothing is removed. A null or empty input returns false without writing.
        /// </summary>
        public static bool Merge(Database db, IReadOnlyDictionary<int, int> assignments)
        {
            if (db == null || assignments == null || assignments.Count == 0)
                return false;

            // Load swallows errors, so an unreadable store counts as empty and the Save below
            // replaces it.
            Dictionary<int, int> existing = Load(db);
            foreach (KeyValuePair<int, int> pair in assignments)
                existing[pair.Key] = pair.Value;

            return Save(db, existing);
        }

        /// <summary>
        /// Replaces the whole stored map; a null map is stored as empty. The JSON is built before
        /// the transaction opens, so a serialization error writes nothing.
        /// </summary>
        public static bool Save(Database db, Dictionary<int, int> assignments)
        {
            if (db == null)
                return false;

            string payload;
            try
            {
                payload = JsonConvert.SerializeObject(new StorageEnvelope
                {
                    Version = 1,
                    Assignments = assignments ?? new Dictionary<int, int>(),
                });
            }
            catch
            {
                return false;
            }

            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    DBDictionary namedObjects = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
                    if (namedObjects == null)
                        return false;

                    ObjectId extensionId = namedObjects.ExtensionDictionary;
                    if (extensionId == ObjectId.Null)
                    {
                        // Creating the extension dictionary needs its owner open for write, which
                        // is why the named objects dictionary is opened ForWrite above.
                        namedObjects.CreateExtensionDictionary();
                        extensionId = namedObjects.ExtensionDictionary;
                    }

                    DBDictionary extension = tr.GetObject(extensionId, OpenMode.ForWrite) as DBDictionary;
                    if (extension == null)
                        return false;

                    // The old entry is removed first, so SetAt stores a fresh Xrecord under the
                    // key.
                    if (extension.Contains(DictionaryKey))
                        extension.Remove(DictionaryKey);

                    Xrecord xrec = new Xrecord();
                    ResultBuffer rb = new ResultBuffer();
                    WriteChunkedString(rb, payload);
                    xrec.Data = rb;
                    extension.SetAt(DictionaryKey, xrec);
                    // The new Xrecord has to be registered with the transaction to be committed
                    // along with it.
                    tr.AddNewlyCreatedDBObject(xrec, true);
                }
                catch
                {
                    // Returning here skips Commit, so disposing the transaction aborts any partial
                    // change.
                    return false;
                }

                tr.Commit();
            }

            return true;
        }

        /// <summary>
        /// Writes an empty map instead of deleting the entry; Load then returns an empty
        /// dictionary.
        /// </summary>
        public static void Clear(Database db)
        {
            if (db == null)
                return;

            Save(db, new Dictionary<int, int>());
        }

        /// <summary>
        /// Writes an Int32 chunk count, then that many string entries. An empty value gives (0 +
        /// 239) / 240 = 0 chunks, which is raised to 1, so one empty string still follows the
        /// count.
        /// </summary>
        private static void WriteChunkedString(ResultBuffer rb, string value)
        {
            if (value == null)
                value = string.Empty;

            int chunks = (value.Length + MaxChunk - 1) / MaxChunk;
            if (chunks == 0)
                chunks = 1;

            rb.Add(new TypedValue((int)DxfCode.Int32, chunks));
            for (int i = 0; i < chunks; i++)
            {
                int start = i * MaxChunk;
                int len = Math.Min(MaxChunk, value.Length - start);
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, len > 0 ? value.Substring(start, len) : string.Empty));
            }
        }

        /// <summary>
        /// Reads from index and moves it past the entries it used. A bare string entry with no
        /// count is returned as is. Otherwise the first entry must be an Int32 chunk count, and any
        /// other type code yields null.
        /// </summary>
        private static string ReadChunkedString(TypedValue[] values, ref int index)
        {
            if (values == null || index >= values.Length)
                return null;

            if (values[index].TypeCode == (int)DxfCode.ExtendedDataAsciiString)
            {
                string single = values[index].Value as string;
                index++;
                return single;
            }

            if (values[index].TypeCode != (int)DxfCode.Int32)
                return null;

            int chunks = Convert.ToInt32(values[index].Value);
            index++;

            StringBuilder sb = new StringBuilder(chunks * MaxChunk);
            // Stops early if the buffer ends before the stated count. Non-string entries within
            // the count still advance index but add no text.
            for (int i = 0; i < chunks && index < values.Length; i++)
            {
                if (values[index].TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                    sb.Append(values[index].Value as string);
                index++;
            }

            return sb.ToString();
        }

        /// <summary>
        /// JSON shape of the stored payload. Version is written as 1 and is not checked on load.
        /// </summary>
        private class StorageEnvelope
        {
            public int Version { get; set; } = 1;
            public Dictionary<int, int> Assignments { get; set; }
        }
    }
}
