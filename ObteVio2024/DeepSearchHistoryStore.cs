/*
 * Keeps a rolling list of deep search history entries as one JSON string inside an Xrecord in the
 * extension dictionary of the drawing's named objects dictionary. Load deserializes the whole
 * list; AppendEntry, UpdateEntry and Clear build a full list and pass it to Save, which replaces
 * the Xrecord. The text is split into chunks behind an Int32 count, and the reader also accepts a
 * single unprefixed string. Read failures yield an empty list and write failures are swallowed.
 */
using System;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Persistent history of completed deep-search evaluations, stored in the
    /// extension dictionary of the document's NamedObjectsDictionary.
    /// </summary>
    public static class DeepSearchHistoryStore
    {
        private const string DictionaryKey = "LEAF-DEEP-SEARCH-HISTORY";
        /// <summary>
        /// Maximum characters per string value written by WriteChunkedString.
        /// </summary>
        private const int MaxChunk = 240;
        public const int MaxEntries = 50;

        /// <summary>
        /// Wraps the list so the stored JSON has a Version field next to Entries; Save always
        /// writes 1 and Load does not check it.
        /// </summary>
        private class StorageEnvelope
        {
            public int Version { get; set; } = 1;
            public List<DeepSearchHistoryEntry> Entries { get; set; }
        }

        /// <summary>
        /// Returns an empty list when a dictionary, key or Xrecord is missing, the data is empty,
        /// the text cannot be read or any exception is caught.
        /// </summary>
        public static List<DeepSearchHistoryEntry> Load(Database db)
        {
            if (db == null) return new List<DeepSearchHistoryEntry>();
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (nod == null) return new List<DeepSearchHistoryEntry>();
                    var extId = nod.ExtensionDictionary;
                    if (extId == ObjectId.Null) return new List<DeepSearchHistoryEntry>();
                    var extDict = tr.GetObject(extId, OpenMode.ForRead) as DBDictionary;
                    if (extDict == null || !extDict.Contains(DictionaryKey)) return new List<DeepSearchHistoryEntry>();

                    var xrecId = extDict.GetAt(DictionaryKey);
                    var xrec = tr.GetObject(xrecId, OpenMode.ForRead) as Xrecord;
                    if (xrec == null || xrec.Data == null) return new List<DeepSearchHistoryEntry>();

                    var rvArr = xrec.Data.AsArray();
                    if (rvArr == null || rvArr.Length == 0) return new List<DeepSearchHistoryEntry>();

                    int index = 0;
                    string json = ReadChunkedString(rvArr, ref index);
                    if (string.IsNullOrEmpty(json)) return new List<DeepSearchHistoryEntry>();

                    var envelope = JsonConvert.DeserializeObject<StorageEnvelope>(json);
                    return envelope?.Entries ?? new List<DeepSearchHistoryEntry>();
                }
                catch { return new List<DeepSearchHistoryEntry>(); }
                finally { tr.Commit(); }
            }
        }

        public static void AppendEntry(Database db, DeepSearchHistoryEntry entry)
        {
            if (db == null || entry == null) return;
            var entries = Load(db);
            // The whole list is reloaded and rewritten on each append; with 50 entries stored,
            // adding one gives 51 and the loop below removes index 0, the oldest.
            entries.Add(entry);
            // Trim to a rolling cap to prevent unbounded growth.
            while (entries.Count > MaxEntries) entries.RemoveAt(0);
            Save(db, entries);
        }

        /// <summary>
        /// Replace the entry with matching Id, or no-op if not found.
        /// </summary>
        public static void UpdateEntry(Database db, DeepSearchHistoryEntry entry)
        {
            if (db == null || entry == null || string.IsNullOrEmpty(entry.EntryId)) return;
            var entries = Load(db);
            for (int i = 0; i < entries.Count; i++)
            {
                // Only the first entry with the same EntryId is replaced; with no match nothing is
                // saved.
                if (entries[i].EntryId == entry.EntryId)
                {
                    entries[i] = entry;
                    Save(db, entries);
                    return;
                }
            }
        }

        public static void Save(Database db, List<DeepSearchHistoryEntry> entries)
        {
            if (db == null) return;
            // A null list is stored as an empty one, and serialization runs before the transaction
            // so a serializer failure returns without touching the drawing.
            var envelope = new StorageEnvelope { Version = 1, Entries = entries ?? new List<DeepSearchHistoryEntry>() };
            string json;
            try { json = JsonConvert.SerializeObject(envelope); }
            catch { return; }

            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
                    // Returning here skips Commit, and disposing an uncommitted transaction aborts
                    // it.
                    if (nod == null) return;

                    var extId = nod.ExtensionDictionary;
                    if (extId == ObjectId.Null)
                    {
                        nod.CreateExtensionDictionary();
                        extId = nod.ExtensionDictionary;
                    }
                    var extDict = tr.GetObject(extId, OpenMode.ForWrite) as DBDictionary;
                    if (extDict == null) return;

                    // The old Xrecord is removed before SetAt stores the new one under the same
                    // key, so the history lives in one record.
                    if (extDict.Contains(DictionaryKey))
                        extDict.Remove(DictionaryKey);

                    var xrec = new Xrecord();
                    var rb = new ResultBuffer();
                    WriteChunkedString(rb, json);
                    xrec.Data = rb;

                    extDict.SetAt(DictionaryKey, xrec);
                    tr.AddNewlyCreatedDBObject(xrec, true);
                }
                catch { }
                // Commit runs after the try block whether or not an exception was caught inside
                // it.
                tr.Commit();
            }
        }

        public static void Clear(Database db)
        {
            if (db == null) return;
            // Clearing writes an envelope with an empty list rather than removing the key, so Load
            // afterwards yields an empty list.
            Save(db, new List<DeepSearchHistoryEntry>());
        }

        // ---- chunked string helpers ----

        private static void WriteChunkedString(ResultBuffer rb, string s)
        {
            if (s == null) s = "";
            // Ceiling division: 500 characters give (500 + 239) / 240 = 3 chunks of 240, 240 and
            // 20.
            int totalChunks = (s.Length + MaxChunk - 1) / MaxChunk;
            // An empty string yields zero chunks, so it is forced to one empty chunk, keeping the
            // count prefix followed by one string.
            if (totalChunks == 0) totalChunks = 1;
            rb.Add(new TypedValue((int)DxfCode.Int32, totalChunks));
            for (int i = 0; i < totalChunks; i++)
            {
                int offset = i * MaxChunk;
                int len = Math.Min(MaxChunk, s.Length - offset);
                string chunk = len > 0 ? s.Substring(offset, len) : "";
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, chunk));
            }
        }

        private static string ReadChunkedString(TypedValue[] rvArr, ref int startIndex)
        {
            // startIndex is passed by ref and left just past the values read, so a caller can
            // continue reading after the string.
            if (rvArr == null || startIndex >= rvArr.Length) return null;
            if (rvArr[startIndex].TypeCode == (short)DxfCode.ExtendedDataAsciiString)
            {
                // Legacy: single string value, no length prefix.
                string s = rvArr[startIndex].Value as string;
                startIndex++;
                return s;
            }
            if (rvArr[startIndex].TypeCode != (short)DxfCode.Int32) return null;
            int chunkCount = Convert.ToInt32(rvArr[startIndex].Value);
            startIndex++;
            StringBuilder sb = new StringBuilder();
            // Reading stops after chunkCount values or at the array end, whichever comes first; a
            // value that is not an ASCII string is skipped but still counts as a chunk.
            for (int i = 0; i < chunkCount && startIndex < rvArr.Length; i++, startIndex++)
                if (rvArr[startIndex].TypeCode == (short)DxfCode.ExtendedDataAsciiString) sb.Append(rvArr[startIndex].Value as string);
            return sb.ToString();
        }
    }
}
