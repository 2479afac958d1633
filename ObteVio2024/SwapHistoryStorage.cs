using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Drawing-embedded persistence for the combiner swap/move manual-edit history.
    ///
    /// The history is stored as JSON text in an Xrecord in the extension dictionary of the
    /// drawing's named-objects dictionary, so it is scoped per drawing.
    /// </summary>
    public static class SwapHistoryStorage
    {
        /// <summary>
        /// Serialized shape of the stored record. Keeping the next batch id beside the history lets
        /// batch numbering continue after the drawing is reopened.
        /// </summary>
        private class StorageEnvelope
        {
            public int NextBatchId;
            public List<SwapHistoryEntry> History;
        }

        private const string DictionaryKey = "LEAF-SWAP-HISTORY";

        /// <summary>Persist the full history + next batch id into the drawing's NOD.</summary>
        public static void Save(Database db, List<SwapHistoryEntry> history, int nextBatchId)
        {
            // A null history is written as an empty list, so Load always finds a History array in
            // records written here.
            string json = JsonConvert.SerializeObject(new StorageEnvelope
            {
                NextBatchId = nextBatchId,
                History = history ?? new List<SwapHistoryEntry>(),
            });
            if (string.IsNullOrEmpty(json))
            {
                return;
            }

            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    // Opened ForWrite because an extension dictionary may have to be created on
                    // it.
                    DBDictionary nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
                    if (nod == null)
                    {
                        return;
                    }
                    ObjectId extDict = nod.ExtensionDictionary;
                    if (extDict == ObjectId.Null)
                    {
                        // The extension dictionary is created on first save only; later saves
                        // reuse it.
                        nod.CreateExtensionDictionary();
                        extDict = nod.ExtensionDictionary;
                    }
                    DBDictionary ext = tr.GetObject(extDict, OpenMode.ForWrite) as DBDictionary;
                    // The old record is removed before the new one is set, so the key holds one
                    // Xrecord with the full history and no earlier entries.
                    if (ext.Contains(DictionaryKey))
                    {
                        ext.Remove(DictionaryKey);
                    }
                    Xrecord rec = new Xrecord();
                    ResultBuffer rb = new ResultBuffer();
                    // The whole JSON document goes into a single ASCII-string value; Load reads
                    // only the first value and checks this same type code.
                    rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, json));
                    rec.Data = rb;
                    ext.SetAt(DictionaryKey, rec);
                    // The new Xrecord must be registered with the transaction so it is written to
                    // the drawing when the transaction commits.
                    tr.AddNewlyCreatedDBObject(rec, true);
                }
                catch
                {
                    // Best-effort: a failure only means the history is not persisted - the
                    // edit itself is already applied. Never disturb the manual edit.
                    // Returning without commit lets dispose abort the transaction, so the
                    // previously stored record is kept.
                    return;
                }
                // Commit runs only when no failure was caught.
                tr.Commit();
            }
        }

        /// <summary>Load the persisted history + next batch id from the open drawing's NOD.
        /// An absent / unreadable / corrupt record returns (new List, 1). Never throws.</summary>
        public static (List<SwapHistoryEntry> history, int nextBatchId) Load(Database db)
        {
            // Fallback returned for every missing or bad case: an empty history with batch
            // numbering starting at 1.
            var fresh = (new List<SwapHistoryEntry>(), 1);
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    DBDictionary nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (nod == null)
                    {
                        return fresh;
                    }
                    ObjectId extDict = nod.ExtensionDictionary;
                    if (extDict == ObjectId.Null)
                    {
                        return fresh;
                    }
                    DBDictionary ext = tr.GetObject(extDict, OpenMode.ForRead) as DBDictionary;
                    if (!ext.Contains(DictionaryKey))
                    {
                        return fresh;
                    }
                    ObjectId recId = ext.GetAt(DictionaryKey);
                    Xrecord rec = tr.GetObject(recId, OpenMode.ForRead) as Xrecord;
                    if (rec == null)
                    {
                        return fresh;
                    }
                    ResultBuffer rb = rec.Data;
                    if (rb == null)
                    {
                        return fresh;
                    }
                    TypedValue[] data = rb.AsArray();
                    if (data == null || data.Length == 0)
                    {
                        return fresh;
                    }
                    TypedValue tv = data[0];
                    if (tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString)
                    {
                        return fresh;
                    }
                    // Malformed JSON throws here and is caught below, which returns the fallback.
                    StorageEnvelope env = JsonConvert.DeserializeObject<StorageEnvelope>((string)tv.Value);
                    if (env == null)
                    {
                        return fresh;
                    }
                    // NextBatchId is taken as stored and is not range-checked; a record without
                    // that field deserializes to 0.
                    return (env.History ?? new List<SwapHistoryEntry>(), env.NextBatchId);
                }
                catch
                {
                    return fresh;
                }
                finally
                {
                    // Runs on every return path, including the early fallback returns.
                    tr.Commit();
                }
            }
        }
    }
}
