/*
 * Reads data from the active AutoCAD drawing and returns it as JSON objects for a test host:
 * estimator artifact entities in model space, a resolve journal kept in the named-objects
 * dictionary, string polylines with their inverter and combiner numbers, one string stored on a
 * block reference, and the identity and modified state of the document. Each top-level reader
 * fetches MdiActiveDocument, reads through an OpenCloseTransaction that it commits before
 * returning, and turns an exception into an error object instead of letting it escape. The two
 * model-space scans count each entity whose read throws as skipped, log it and keep at most 25
 * warning messages. ReadChunkedString decodes strings held in Xrecords, either as one 1000 value
 * or as a 90 count followed by 1000 chunks, for the block and panel-group readers. Journal writing
 * goes through reflection to the plugin's CableTransferEngine.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        /// <summary>
        /// A successful result has artifacts, skipped and warnings but no "ok" key; only an absent
        /// document or a failure outside the per-entity try gives ok=false with the exception
        /// message.
        /// </summary>
        private static object ReadEstimatorArtifacts() {
            try {
                Document doc = AcadApplication.DocumentManager.MdiActiveDocument;
                if (doc == null) {
                    return new JObject { ["ok"] = false, ["error"] = "no active document" };
                }
                Database db = doc.Database;
                JArray artifacts = new JArray();
                // skipped counts every entity whose read threw, while warnings keeps only the
                // first 25 messages, so 30 failures give skipped=30 and 25 warnings.
                int skipped = 0;
                JArray warnings = new JArray();
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction()) {
                    BlockTable table = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    // If the block table or model space can't be opened as the expected type,
                    // modelSpace stays null and the call returns an empty artifact list rather
                    // than an error.
                    BlockTableRecord modelSpace = table == null ? null : tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    if (modelSpace != null) {
                        foreach (ObjectId id in modelSpace) {
                            // Declared outside the try so the catch can label its warning with the
                            // entity's handle when the open itself succeeded.
                            Entity entity = null;
                            try {
                                entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                                // Erased objects and objects that aren't entities are passed over
                                // without being counted as skipped.
                                if (entity == null || entity.IsErased) {
                                    continue;
                                }
                                if (!IsEstimatorArtifactEntity(entity)) {
                                    continue;
                                }
                                // A field read as null becomes JSON null; content_hash alone also
                                // maps an empty string to null, so the other fields can come out
                                // as "".
                                string itemKey = ReadLeafestField(entity, "item_key");
                                string itemKind = ReadLeafestField(entity, "item_kind");
                                string contentHash = ReadLeafestField(entity, "content_hash");
                                string profileId = ReadLeafestField(entity, "profile_id");
                                string syncRev = ReadLeafestField(entity, "sync_rev");
                                // The handle is uppercased, the same form NormalizeHandle
                                // produces, so artifact handles can be compared directly with
                                // journal handles.
                                artifacts.Add(new JObject {
                                    ["item_key"] = itemKey == null ? JValue.CreateNull() : new JValue(itemKey),
                                    ["item_kind"] = itemKind == null ? JValue.CreateNull() : new JValue(itemKind),
                                    ["content_hash"] = String.IsNullOrEmpty(contentHash) ? JValue.CreateNull() : new JValue(contentHash),
                                    ["handle"] = entity.Handle.ToString().ToUpperInvariant(),
                                    ["layer"] = entity.Layer,
                                    ["profile_id"] = profileId == null ? JValue.CreateNull() : new JValue(profileId),
                                    ["sync_rev"] = syncRev == null ? JValue.CreateNull() : new JValue(syncRev)
                                });
                            } catch (System.Exception ex) {
                                skipped++;
                                string label;
                                try {
                                    // Reading the handle can itself throw, so the inner catch
                                    // falls back to the ObjectId text to keep the warning label.
                                    label = entity != null ? entity.Handle.ToString() : id.ToString();
                                } catch {
                                    label = id.ToString();
                                }
                                string warning = "estimator artifact " + label + ": " + ex.GetType().Name + ": " + ex.Message;
                                LogBTHost(doc, "[read_estimator_artifacts] skipped " + warning);
                                if (warnings.Count < 25) {
                                    warnings.Add(warning);
                                }
                            }
                        }
                    }
                    tr.Commit();
                }
                return new JObject { ["artifacts"] = artifacts, ["skipped"] = skipped, ["warnings"] = warnings };
            } catch (System.Exception ex) {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Errors here come back as present=false with the exception type and message, so callers
        /// read present first and the error field to tell an absent journal from a failed read.
        /// </summary>
        private static object ReadResolveJournal() {
            try {
                Document doc = AcadApplication.DocumentManager.MdiActiveDocument;
                if (doc == null) {
                    return new JObject { ["present"] = false, ["error"] = "no active document" };
                }
                Database db = doc.Database;
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction()) {
                    // If the inner read throws, the using block disposes the transaction without
                    // committing and the outer catch reports the failure.
                    JObject journal = ReadResolveJournal(tr, db);
                    tr.Commit();
                    return journal;
                }
            } catch (System.Exception ex) {
                return new JObject { ["present"] = false, ["error"] = ex.GetType().Name + ": " + ex.Message };
            }
        }

        /// <summary>
        /// Missing or blank stored text gives present=false; text that isn't valid JSON makes
        /// DeserializeObject throw, which the wrapper above reports. Example: {"rev":3,"cleared":["
        /// 1a2b ",""]} gives rev 3, since_rev 0, source "", cleared ["1A2B"], created [] and remap
        /// {}.
        /// </summary>
        private static JObject ReadResolveJournal(Transaction tr, Database db) {
            string raw = ReadNamedObjectsExtensionXrecordString(tr, db, ResolveJournalDictionaryKey);
            if (String.IsNullOrWhiteSpace(raw)) {
                return new JObject { ["present"] = false };
            }
            // Text such as the JSON literal null deserializes to a null JObject, which is reported
            // the same as no journal.
            JObject journal = JsonConvert.DeserializeObject<JObject>(raw);
            if (journal == null) {
                return new JObject { ["present"] = false };
            }
            return new JObject {
                ["present"] = true,
                ["rev"] = journal.Value<int?>("rev").GetValueOrDefault(),
                ["since_rev"] = journal.Value<int?>("since_rev").GetValueOrDefault(),
                ["source"] = journal.Value<string>("source") ?? "",
                ["cleared"] = NormalizeHandleArray(journal["cleared"]),
                ["created"] = NormalizeHandleArray(journal["created"]),
                ["remap"] = NormalizeHandleMap(journal["remap"] as JObject)
            };
        }

        /// <summary>
        /// A token that isn't an array, including null, yields an empty array; blank entries are
        /// dropped, order is kept and duplicates are not removed.
        /// </summary>
        private static JArray NormalizeHandleArray(JToken token) {
            JArray result = new JArray();
            JArray items = token as JArray;
            if (items != null) {
                foreach (JToken item in items) {
                    string raw = item == null ? null : item.Value<string>();
                    string handle = NormalizeHandle(raw);
                    if (!String.IsNullOrEmpty(handle)) {
                        result.Add(handle);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Both key and value are normalized and a pair is kept only when both are non-blank; keys
        /// that differ only in case or surrounding space, such as "1a" and " 1A", collapse to one
        /// entry and the later one wins.
        /// </summary>
        private static JObject NormalizeHandleMap(JObject token) {
            JObject result = new JObject();
            if (token == null) {
                return result;
            }
            foreach (JProperty property in token.Properties()) {
                string from = NormalizeHandle(property.Name);
                JToken value = property.Value;
                string raw = value == null ? null : value.Value<string>();
                string to = NormalizeHandle(raw);
                if (!String.IsNullOrEmpty(from) && !String.IsNullOrEmpty(to)) {
                    result[from] = to;
                }
            }
            return result;
        }

        /// <summary>
        /// Trims and uppercases, so " 2f " becomes "2F"; null, empty or whitespace-only input
        /// returns null, which callers treat as "drop this handle".
        /// </summary>
        private static string NormalizeHandle(string handle) {
            if (!String.IsNullOrWhiteSpace(handle)) {
                return handle.Trim().ToUpperInvariant();
            }
            return null;
        }

        /// <summary>
        /// The engine type is looked up by name at run time and the static method must match all
        /// six parameter types exactly, public or not; a missing type or method throws
        /// InvalidOperationException before anything is written.
        /// </summary>
        private static void WriteResolveJournalViaProductionHelper(Transaction tr, Database db, string source, IEnumerable<string> cleared, IEnumerable<string> created, IDictionary<string, string> remap) {
            Type engineType = FindPluginType("ObteVio.CableTransferEngine");
            if (engineType == null) {
                throw new InvalidOperationException("CableTransferEngine type not found on plugin assembly");
            }
            MethodInfo method = engineType.GetMethod(
                "WriteResolveJournal",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new Type[] { typeof(Transaction), typeof(Database), typeof(string), typeof(IEnumerable<string>), typeof(IEnumerable<string>), typeof(IDictionary<string, string>) },
                null);
            if (method == null) {
                throw new InvalidOperationException("CableTransferEngine.WriteResolveJournal not found; plugin DLL may be stale");
            }
            try {
                method.Invoke(null, new object[] { tr, db, source, cleared, created, remap });
            } catch (TargetInvocationException ex) {
                throw ex.InnerException ?? ex;
            }
        }

        /// <summary>
        /// The layer filter comes from the plugin's StringLayer setting; when that is blank every
        /// polyline in model space is checked and only the XData decides. Each lookup map that
        /// fails to load is replaced by an empty map with a warning, so the scan still runs but
        /// combinerL1 or the string number comes out null.
        /// </summary>
        private static object ReadCombinerStringAssignments() {
            try {
                Document doc = AcadApplication.DocumentManager.MdiActiveDocument;
                if (doc == null) {
                    return new JObject { ["ok"] = false, ["error"] = "no active document" };
                }
                Database db = doc.Database;
                JArray strings = new JArray();
                int skipped = 0;
                JArray warnings = new JArray();
                string stringLayer = TryResolvePluginSettingString("StringLayer");
                bool filterByLayer = !String.IsNullOrWhiteSpace(stringLayer);
                if (!filterByLayer) {
                    LogBTHost(doc, "[read_combiner_string_assignments] StringLayer not resolved; scanning all LWPOLYLINEs with LEAF String XData");
                }
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction()) {
                    Dictionary<int, int> combinerL1;
                    Dictionary<string, int> panelStringNumbers;
                    try {
                        combinerL1 = ReadCombinerStringL1Assignments(tr, db);
                    } catch (System.Exception ex) {
                        // With an empty map every combinerL1 in the result is null, and the
                        // failure is visible only through warnings.
                        combinerL1 = new Dictionary<int, int>();
                        warnings.Add("combinerL1 store read failed: " + ex.GetType().Name + ": " + ex.Message);
                        LogBTHost(doc, "[read_combiner_string_assignments] combinerL1 store read failed: " + ex.Message);
                    }
                    try {
                        panelStringNumbers = ReadPanelStringNumbers(tr, db);
                    } catch (System.Exception ex) {
                        panelStringNumbers = new Dictionary<string, int>();
                        warnings.Add("panel string-number map read failed: " + ex.GetType().Name + ": " + ex.Message);
                        LogBTHost(doc, "[read_combiner_string_assignments] panel string-number map read failed: " + ex.Message);
                    }
                    BlockTable table = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord modelSpace = table == null ? null : tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    if (modelSpace != null) {
                        foreach (ObjectId id in modelSpace) {
                            // The open happens outside the per-polyline try, so an exception here
                            // ends the whole scan and the call returns ok=false.
                            Polyline polyline = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                            if (polyline == null) {
                                continue;
                            }
                            // The layer comparison ignores case.
                            if (filterByLayer && !String.Equals(polyline.Layer, stringLayer, StringComparison.OrdinalIgnoreCase)) {
                                continue;
                            }
                            try {
                                CableXDataRead xdata;
                                // Polylines without readable LEAF cable XData, or whose Which
                                // isn't "String" in any case, are passed over without counting as
                                // skipped.
                                if (!TryReadLeafCableXData(polyline.GetXDataForApplication(LeafRegAppName), out xdata)) {
                                    continue;
                                }
                                if (!String.Equals(xdata.Which, "String", StringComparison.OrdinalIgnoreCase)) {
                                    continue;
                                }
                                JArray panelHandles = new JArray();
                                foreach (string panelHandle in xdata.PanelHandles) {
                                    // Panel handles are uppercased with blanks dropped, keeping
                                    // their order, before they are used for the string-number
                                    // lookup and output.
                                    string upper = UpperHandle(panelHandle);
                                    if (!String.IsNullOrWhiteSpace(upper)) {
                                        panelHandles.Add(upper);
                                    }
                                }
                                // The combiner is looked up only when a string number resolves;
                                // for example string number 7 with combinerL1 mapping 7 to 2 gives
                                // combinerL1 2, while a number absent from the map leaves it null.
                                int? stringNumber = ResolveStringNumber(xdata.Circuit, panelHandles, panelStringNumbers);
                                int? combinerNumber = null;
                                int assigned;
                                if (stringNumber.HasValue && combinerL1.TryGetValue(stringNumber.Value, out assigned)) {
                                    combinerNumber = assigned;
                                }
                                int? inverterNumber = TryParseInverterNumber(xdata.Circuit);
                                strings.Add(new JObject {
                                    ["handle"] = polyline.Handle.ToString().ToUpperInvariant(),
                                    ["which"] = xdata.Which ?? "",
                                    ["circuit"] = xdata.Circuit ?? "",
                                    ["inverterNumber"] = inverterNumber.HasValue ? new JValue((long)inverterNumber.Value) : JValue.CreateNull(),
                                    ["panelHandles"] = panelHandles,
                                    ["combinerL1"] = combinerNumber.HasValue ? new JValue((long)combinerNumber.Value) : JValue.CreateNull()
                                });
                            } catch (System.Exception ex) {
                                skipped++;
                                string warning = "polyline " + polyline.Handle.ToString() + ": " + ex.GetType().Name + ": " + ex.Message;
                                LogBTHost(doc, "[read_combiner_string_assignments] skipped " + warning);
                                // The warnings array also holds any map-read failures added above,
                                // which count against the 25 cap: if both maps failed, only 23
                                // polyline warnings fit.
                                if (warnings.Count < 25) {
                                    warnings.Add(warning);
                                }
                            }
                        }
                    }
                    tr.Commit();
                }
                return new JObject { ["strings"] = strings, ["skipped"] = skipped, ["warnings"] = warnings };
            } catch (System.Exception ex) {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Checks run in order: document, handle, key, handle syntax, lookup, object type; each
        /// failure returns ok=false with a short error code. Success has no "ok" key; found is
        /// false when the block has no extension dictionary or no entry for key, and value is null
        /// when the entry isn't a readable string.
        /// </summary>
        private static object ReadBlockXrecord(string handle, string key) {
            try {
                Document doc = AcadApplication.DocumentManager.MdiActiveDocument;
                if (doc == null) {
                    return new JObject { ["ok"] = false, ["error"] = "no active document" };
                }
                if (String.IsNullOrWhiteSpace(handle)) {
                    return new JObject { ["ok"] = false, ["error"] = "handle is required" };
                }
                if (String.IsNullOrWhiteSpace(key)) {
                    return new JObject { ["ok"] = false, ["handle"] = handle, ["error"] = "key is required" };
                }
                Handle parsed;
                if (!TryParseHandle(handle, out parsed)) {
                    return new JObject { ["ok"] = false, ["handle"] = handle, ["key"] = key, ["error"] = "bad_handle" };
                }
                Database db = doc.Database;
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction()) {
                    ObjectId id;
                    // An unknown handle and an erased object both report entity_not_found.
                    if (!db.TryGetObjectId(parsed, out id) || id.IsNull || id.IsErased) {
                        // Each early return commits first, so the transaction ends the same way on
                        // every path.
                        tr.Commit();
                        return new JObject { ["ok"] = false, ["handle"] = UpperHandle(handle), ["key"] = key, ["error"] = "entity_not_found" };
                    }
                    BlockReference block = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (block == null) {
                        tr.Commit();
                        return new JObject { ["ok"] = false, ["handle"] = UpperHandle(handle), ["key"] = key, ["error"] = "object_is_not_block" };
                    }
                    bool found = false;
                    string value = null;
                    if (block.ExtensionDictionary != ObjectId.Null) {
                        DBDictionary dictionary = tr.GetObject(block.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                        if (dictionary != null && dictionary.Contains(key)) {
                            found = true;
                            // An entry that isn't an Xrecord leaves values null, so found stays
                            // true while value comes back null.
                            TypedValue[] values = (tr.GetObject(dictionary.GetAt(key), OpenMode.ForRead) as Xrecord)?.Data?.AsArray();
                            int index = 0;
                            value = ReadChunkedString(values, ref index);
                        }
                    }
                    tr.Commit();
                    return new JObject {
                        ["handle"] = block.Handle.ToString().ToUpperInvariant(),
                        ["key"] = key,
                        ["found"] = found,
                        ["value"] = value == null ? JValue.CreateNull() : new JValue(value)
                    };
                }
            } catch (System.Exception ex) {
                return new JObject { ["ok"] = false, ["handle"] = handle, ["key"] = key, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Reports a per-session document id, the database fingerprint GUID, the file path and the
        /// DBMOD count; dirty is derived from DBMOD, so DBMOD 0 gives dirty=false and any nonzero
        /// value such as 1 gives true.
        /// </summary>
        private static object GetActiveDocument() {
            try {
                Document doc = AcadApplication.DocumentManager.MdiActiveDocument;
                if (doc == null) {
                    return new JObject { ["ok"] = false, ["error"] = "no active document" };
                }
                // The factory runs only when the document has no id yet, so later calls for the
                // same document object return the same GUID; the id is never written to the
                // drawing.
                string runtimeDocId = (string)_documentRuntimeIds.GetValue(doc, _ => Guid.NewGuid().ToString());
                Database db = doc.Database;
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction()) {
                    int dbmod = Convert.ToInt32(AcadApplication.GetSystemVariable("DBMOD"));
                    string fingerprint = db.FingerprintGuid.ToString();
                    string path = doc.Name ?? "";
                    tr.Commit();
                    return new JObject {
                        ["runtime_doc_id"] = runtimeDocId,
                        ["fingerprint_guid"] = fingerprint,
                        ["path"] = path,
                        ["dbmod"] = dbmod,
                        ["dirty"] = dbmod != 0
                    };
                }
            } catch (System.Exception ex) {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Returns the second string of the panel-group Xrecord parsed as JSON; null comes back
        /// when the transaction or block is null, the dictionary or key is absent, the data has
        /// fewer than two values or the second string is blank. Invalid JSON throws to the caller.
        /// </summary>
        private static JObject TryReadPanelGroupJsonObject(Transaction tr, BlockReference br) {
            if (tr == null || br == null || br.ExtensionDictionary == ObjectId.Null) {
                return null;
            }
            DBDictionary dictionary = tr.GetObject(br.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            if (dictionary == null || !dictionary.Contains(LeafPanelGroupDictionaryKey)) {
                return null;
            }
            TypedValue[] values = (tr.GetObject(dictionary.GetAt(LeafPanelGroupDictionaryKey), OpenMode.ForRead) as Xrecord)?.Data?.AsArray();
            // Two values is the smallest layout holding two strings, for example two single 1000
            // values; a chunked first string takes more values, which the index handles.
            if (values == null || values.Length < 2) {
                return null;
            }
            int index = 0;
            // The first string is read only to move index past it; its text is discarded.
            ReadChunkedString(values, ref index);
            string json = ReadChunkedString(values, ref index);
            if (String.IsNullOrWhiteSpace(json)) {
                return null;
            }
            return JsonConvert.DeserializeObject<JObject>(json);
        }

        /// <summary>
        /// Decodes one string starting at index and leaves index just after it. Example: [90:2,
        /// 1000:"ab", 1000:"cd"] from index 0 returns "abcd" with index 3. A type code other than
        /// 1000 or 90, or an index past the end, returns null without moving index.
        /// </summary>
        private static string ReadChunkedString(TypedValue[] values, ref int index) {
            if (values == null || index >= values.Length) {
                return null;
            }
            if (values[index].TypeCode == 1000) {
                string single = values[index].Value as string;
                index = index + 1;
                return single;
            }
            if (values[index].TypeCode != 90) {
                return null;
            }
            // A count of 0 returns "" after stepping past the count value.
            int chunkCount = Convert.ToInt32(values[index].Value);
            index = index + 1;
            StringBuilder builder = new StringBuilder();
            // The loop stops at the end of the array, so a count larger than the remaining values
            // yields the chunks present.
            for (int chunk = 0; chunk < chunkCount && index < values.Length; chunk++) {
                // A chunk with another type code still uses up one slot of the count but adds no
                // text.
                if (values[index].TypeCode == 1000) {
                    builder.Append(values[index].Value as string);
                }
                index = index + 1;
            }
            return builder.ToString();
        }
    }
}
