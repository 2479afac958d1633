/*
 * Read handlers for the active drawing that return JSON objects: estimator artifact entities, the
 * resolve journal, combiner string assignments, one block's xrecord value and the active
 * document's identity and modified state. Each top-level reader takes the MDI active document,
 * opens an open-close transaction, reads objects ForRead, commits and builds a JObject. Whole-call
 * failures become an object with "ok": false (or "present": false for the journal) plus "error".
 * The scanning readers report per-entity failures as a "skipped" count and at most 25 warning
 * strings. ReadChunkedString is the shared decoder for strings stored in xrecords, either as a
 * single ASCII value or as a count followed by segments. WriteResolveJournalViaProductionHelper
 * calls the plugin's own journal writer through reflection.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Automation;
using Microsoft.Win32;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        /// <summary>
        /// Scans model space for entities that IsEstimatorArtifactEntity accepts and collects their
        /// ReadLeafestField values. A successful result is {artifacts, skipped, warnings} with no
        /// "ok" key; "ok" appears only on failure.
        /// </summary>
        private static object ReadEstimatorArtifacts()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new JObject { ["ok"] = false, ["error"] = "no active document" };
                var db = doc.Database;
                var artifacts = new JArray();
                int skipped = 0;
                var warnings = new JArray();
                // The transaction is committed even though nothing is written, so every path ends
                // the transaction the same way.
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    // If the block table cannot be cast, ms stays null and the result is an empty
                    // artifacts list, not an error.
                    var ms = bt == null ? null : tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    if (ms != null)
                    {
                        foreach (ObjectId id in ms)
                        {
                            // Declared outside the try so the catch can still report the entity's
                            // handle when a later field read throws.
                            Entity e = null;
                            try
                            {
                                e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                                // Non-entities and erased objects are skipped silently and do not
                                // count toward "skipped".
                                if (e == null || e.IsErased) continue;
                                if (!IsEstimatorArtifactEntity(e)) continue;
                                string key = ReadLeafestField(e, "item_key");
                                string kind = ReadLeafestField(e, "item_kind");
                                string hash = ReadLeafestField(e, "content_hash");
                                string profile = ReadLeafestField(e, "profile_id");
                                string syncRev = ReadLeafestField(e, "sync_rev");
                                // A field is JSON null only when ReadLeafestField returns null; an
                                // empty string is kept as "". content_hash is the exception: ""
                                // also becomes null. The handle is upper-cased to match the other
                                // readers' handle form.
                                artifacts.Add(new JObject
                                {
                                    ["item_key"] = key == null ? JValue.CreateNull() : new JValue(key),
                                    ["item_kind"] = kind == null ? JValue.CreateNull() : new JValue(kind),
                                    ["content_hash"] = string.IsNullOrEmpty(hash) ? JValue.CreateNull() : new JValue(hash),
                                    ["handle"] = e.Handle.ToString().ToUpperInvariant(),
                                    ["layer"] = e.Layer,
                                    ["profile_id"] = profile == null ? JValue.CreateNull() : new JValue(profile),
                                    ["sync_rev"] = syncRev == null ? JValue.CreateNull() : new JValue(syncRev)
                                });
                            }
                            catch (Exception entityEx)
                            {
                                // skipped counts every failure, but warnings stop at 25. For
                                // example, 30 failing entities give skipped = 30 and 25 warnings.
                                skipped++;
                                string handleText;
                                // Reading the handle can itself throw on a broken entity, so the
                                // ObjectId text is the fallback.
                                try { handleText = e != null ? e.Handle.ToString() : id.ToString(); } catch { handleText = id.ToString(); }
                                string warn = "estimator artifact " + handleText + ": " + entityEx.GetType().Name + ": " + entityEx.Message;
                                LogBTHost(doc, "[read_estimator_artifacts] skipped " + warn);
                                if (warnings.Count < 25) warnings.Add(warn);
                            }
                        }
                    }
                    tr.Commit();
                }
                return new JObject { ["artifacts"] = artifacts, ["skipped"] = skipped, ["warnings"] = warnings };
            }
            catch (Exception ex)
            {
                // The outer failure carries only the message, unlike the journal reader, which
                // prefixes the exception type name.
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Wrapper that supplies its own transaction to the overload below. Its failure shape uses
        /// "present": false instead of "ok": false, so callers test "present" for this call.
        /// </summary>
        private static object ReadResolveJournal()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new JObject { ["present"] = false, ["error"] = "no active document" };
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var result = ReadResolveJournal(tr, db);
                    tr.Commit();
                    return result;
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["present"] = false, ["error"] = ex.GetType().Name + ": " + ex.Message };
            }
        }

        /// <summary>
        /// Reads the journal JSON stored under ResolveJournalDictionaryKey and returns a normalized
        /// copy. A missing or blank string, or text that deserializes to null (such as "null"),
        /// gives present = false. Malformed JSON throws, and the no-argument wrapper turns that
        /// into an error result. Example: {"rev":3,"cleared":[" 1a2b ",""],"remap":{"ab":"cd"}}
        /// yields rev 3, since_rev 0, source "", cleared ["1A2B"], created [] and remap
        /// {"AB":"CD"}.
        /// </summary>
        private static JObject ReadResolveJournal(Transaction tr, Database db)
        {
            string text = ReadNamedObjectsExtensionXrecordString(tr, db, ResolveJournalDictionaryKey);
            if (string.IsNullOrWhiteSpace(text)) return new JObject { ["present"] = false };
            var raw = JsonConvert.DeserializeObject<JObject>(text);
            if (raw == null) return new JObject { ["present"] = false };
            return new JObject
            {
                ["present"] = true,
                ["rev"] = raw.Value<int?>("rev") ?? 0,
                ["since_rev"] = raw.Value<int?>("since_rev") ?? 0,
                ["source"] = raw.Value<string>("source") ?? "",
                ["cleared"] = NormalizeHandleArray(raw["cleared"]),
                ["created"] = NormalizeHandleArray(raw["created"]),
                ["remap"] = NormalizeHandleMap(raw["remap"] as JObject)
            };
        }

        /// <summary>
        /// Any token that is not a JArray, including null, gives an empty array. Blank entries are
        /// dropped, but duplicates and order are kept.
        /// </summary>
        private static JArray NormalizeHandleArray(JToken token)
        {
            var out_arr = new JArray();
            var arr = token as JArray;
            if (arr != null)
            {
                foreach (var item in arr)
                {
                    var handle = NormalizeHandle(item?.Value<string>());
                    if (!string.IsNullOrEmpty(handle)) out_arr.Add(handle);
                }
            }
            return out_arr;
        }

        /// <summary>
        /// Both the key and the value are normalized. A pair is dropped when either side is blank.
        /// When two keys normalize to the same handle, such as "ab" and " AB", the later property
        /// overwrites the earlier one.
        /// </summary>
        private static JObject NormalizeHandleMap(JObject token)
        {
            var result = new JObject();
            if (token == null) return result;
            foreach (var prop in token.Properties())
            {
                string oldHandle = NormalizeHandle(prop.Name);
                string newHandle = NormalizeHandle(prop.Value?.Value<string>());
                if (!string.IsNullOrEmpty(oldHandle) && !string.IsNullOrEmpty(newHandle))
                    result[oldHandle] = newHandle;
            }
            return result;
        }

        /// <summary>
        /// Whitespace-only or null input returns null, which lets callers drop it with
        /// IsNullOrEmpty. Otherwise the handle is trimmed and upper-cased with the invariant
        /// culture.
        /// </summary>
        private static string NormalizeHandle(string handle)
        {
            return string.IsNullOrWhiteSpace(handle) ? null : handle.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Resolves the static WriteResolveJournal on the plugin's CableTransferEngine type by its
        /// exact parameter list, public or non-public, and invokes it with the caller's
        /// transaction. The plugin's code therefore writes inside the same transaction the test
        /// host controls. A missing type or signature throws InvalidOperationException before
        /// anything is written.
        /// </summary>
        private static void WriteResolveJournalViaProductionHelper(Transaction tr, Database db, string source, IEnumerable<string> cleared, IEnumerable<string> created, IDictionary<string, string> remap)
        {
            var t = FindPluginType("ObteVio.CableTransferEngine");
            if (t == null) throw new InvalidOperationException("CableTransferEngine type not found on plugin assembly");
            var m = t.GetMethod("WriteResolveJournal", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
                null, new[] { typeof(Transaction), typeof(Database), typeof(string), typeof(IEnumerable<string>), typeof(IEnumerable<string>), typeof(IDictionary<string, string>) }, null);
            if (m == null) throw new InvalidOperationException("CableTransferEngine.WriteResolveJournal not found; plugin DLL may be stale");
            try
            {
                m.Invoke(null, new object[] { tr, db, source, cleared, created, remap });
            }
            catch (TargetInvocationException tie)
            {
                // Reflection wraps the plugin's exception in TargetInvocationException. Rethrowing
                // the inner one lets callers see the plugin's real exception type and message.
                throw tie.InnerException ?? tie;
            }
        }

        /// <summary>
        /// Reports every model-space lightweight polyline whose LEAF cable xdata has Which equal to
        /// "String", case-insensitive. Each entry holds the circuit, the inverter number parsed
        /// from the circuit, upper-cased panel handles and the combiner L1 number, looked up
        /// through the resolved string number.
        /// </summary>
        private static object ReadCombinerStringAssignments()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new JObject { ["ok"] = false, ["error"] = "no active document" };
                var db = doc.Database;
                var strings = new JArray();
                int skipped = 0;
                var warnings = new JArray();
                // When StringLayer cannot be resolved, the layer filter is turned off and
                // polylines on all layers are checked. The log line records this.
                string stringLayer = TryResolvePluginSettingString("StringLayer");
                bool hasStringLayer = !string.IsNullOrWhiteSpace(stringLayer);
                if (!hasStringLayer)
                {
                    LogBTHost(doc, "[read_combiner_string_assignments] StringLayer not resolved; scanning all LWPOLYLINEs with LEAF String XData");
                }

                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    Dictionary<int, int> l1ByString;
                    try
                    {
                        // If the combiner L1 store cannot be read, the scan continues with an
                        // empty map, so every combinerL1 comes out null. The warning is added
                        // first and counts toward the 25-warning cap.
                        l1ByString = ReadCombinerStringL1Assignments(tr, db);
                    }
                    catch (System.Exception robustnessEx)
                    {
                        l1ByString = new Dictionary<int, int>();
                        warnings.Add("combinerL1 store read failed: " + robustnessEx.GetType().Name + ": " + robustnessEx.Message);
                        LogBTHost(doc, "[read_combiner_string_assignments] combinerL1 store read failed: " + robustnessEx.Message);
                    }
                    Dictionary<string, int> stringNumberByPanelHandle;
                    try
                    {
                        // The same fallback applies here. With an empty map, ResolveStringNumber
                        // has only the circuit and panel handles to work from.
                        stringNumberByPanelHandle = ReadPanelStringNumbers(tr, db);
                    }
                    catch (System.Exception robustnessEx)
                    {
                        stringNumberByPanelHandle = new Dictionary<string, int>();
                        warnings.Add("panel string-number map read failed: " + robustnessEx.GetType().Name + ": " + robustnessEx.Message);
                        LogBTHost(doc, "[read_combiner_string_assignments] panel string-number map read failed: " + robustnessEx.Message);
                    }
                    var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    var ms = bt == null ? null : tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    if (ms != null)
                    {
                        foreach (ObjectId id in ms)
                        {
                            // The object is opened outside the per-polyline try, so an exception
                            // here ends the whole call through the outer catch instead of counting
                            // as skipped.
                            var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                            if (pl == null) continue;
                            if (hasStringLayer && !string.Equals(pl.Layer, stringLayer, StringComparison.OrdinalIgnoreCase)) continue;
                            try
                            {
                                CableXDataRead cableData;
                                // Polylines without readable LEAF xdata, or with a different Which
                                // value, are skipped silently and are not counted.
                                if (!TryReadLeafCableXData(pl.GetXDataForApplication(LeafRegAppName), out cableData)) continue;
                                if (!string.Equals(cableData.Which, "String", StringComparison.OrdinalIgnoreCase)) continue;

                                var panelHandles = new JArray();
                                foreach (string ph in cableData.PanelHandles)
                                {
                                    // Panel handles are upper-cased, and blank ones are dropped
                                    // before string-number resolution.
                                    var upper = UpperHandle(ph);
                                    if (!string.IsNullOrWhiteSpace(upper)) panelHandles.Add(upper);
                                }
                                int? stringNumber = ResolveStringNumber(cableData.Circuit, panelHandles, stringNumberByPanelHandle);
                                int? combinerL1 = null;
                                int mapped;
                                // combinerL1 is set only when a string number was resolved and the
                                // L1 map has it. For example, string 7 mapped to 2 gives
                                // combinerL1 = 2, and string 8 with no entry gives null.
                                if (stringNumber.HasValue && l1ByString.TryGetValue(stringNumber.Value, out mapped)) combinerL1 = mapped;
                                int? inverterNumber = TryParseInverterNumber(cableData.Circuit);
                                strings.Add(new JObject
                                {
                                    ["handle"] = pl.Handle.ToString().ToUpperInvariant(),
                                    ["which"] = cableData.Which ?? "",
                                    ["circuit"] = cableData.Circuit ?? "",
                                    ["inverterNumber"] = inverterNumber.HasValue ? new JValue(inverterNumber.Value) : JValue.CreateNull(),
                                    ["panelHandles"] = panelHandles,
                                    ["combinerL1"] = combinerL1.HasValue ? new JValue(combinerL1.Value) : JValue.CreateNull()
                                });
                            }
                            catch (Exception polyEx)
                            {
                                skipped++;
                                // The per-polyline failure records the polyline handle; skipped
                                // and the 25-warning cap work as in the estimator scan.
                                string warn = "polyline " + pl.Handle.ToString() + ": " + polyEx.GetType().Name + ": " + polyEx.Message;
                                LogBTHost(doc, "[read_combiner_string_assignments] skipped " + warn);
                                if (warnings.Count < 25) warnings.Add(warn);
                            }
                        }
                    }
                    tr.Commit();
                }
                return new JObject { ["strings"] = strings, ["skipped"] = skipped, ["warnings"] = warnings };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Returns the string stored under key in a block reference's extension dictionary. Inputs
        /// are checked in order: document, handle, key, handle syntax, lookup, block type. Each
        /// check has its own error code. Error results echo the handle, upper-cased once it has
        /// parsed.
        /// </summary>
        private static object ReadBlockXrecord(string handle, string key)
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new JObject { ["ok"] = false, ["error"] = "no active document" };
                if (string.IsNullOrWhiteSpace(handle))
                    return new JObject { ["ok"] = false, ["error"] = "handle is required" };
                if (string.IsNullOrWhiteSpace(key))
                    return new JObject { ["ok"] = false, ["handle"] = handle, ["error"] = "key is required" };
                Handle h;
                if (!TryParseHandle(handle, out h))
                    return new JObject { ["ok"] = false, ["handle"] = handle, ["key"] = key, ["error"] = "bad_handle" };
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    ObjectId id;
                    // An unknown, null or erased id all give entity_not_found. The transaction is
                    // committed before each early return so it is always ended the same way.
                    if (!db.TryGetObjectId(h, out id) || id.IsNull || id.IsErased)
                    {
                        tr.Commit();
                        return new JObject { ["ok"] = false, ["handle"] = UpperHandle(handle), ["key"] = key, ["error"] = "entity_not_found" };
                    }
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null)
                    {
                        tr.Commit();
                        return new JObject { ["ok"] = false, ["handle"] = UpperHandle(handle), ["key"] = key, ["error"] = "object_is_not_block" };
                    }
                    bool found = false;
                    string value = null;
                    // found is false when the block has no extension dictionary or the key is
                    // absent. It is true, with a null value, when the entry is not an Xrecord, has
                    // no data, or does not start with a string or a count.
                    if (br.ExtensionDictionary != ObjectId.Null)
                    {
                        var extDict = tr.GetObject(br.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                        if (extDict != null && extDict.Contains(key))
                        {
                            found = true;
                            var xr = tr.GetObject(extDict.GetAt(key), OpenMode.ForRead) as Xrecord;
                            var values = xr == null || xr.Data == null ? null : xr.Data.AsArray();
                            int idx = 0;
                            // Only the first chunked string in the xrecord is decoded; any values
                            // after it are ignored.
                            value = ReadChunkedString(values, ref idx);
                        }
                    }
                    tr.Commit();
                    // The success shape has no "ok" key; callers check "found" and "value"
                    // instead.
                    return new JObject {
                        ["handle"] = br.Handle.ToString().ToUpperInvariant(),
                        ["key"] = key,
                        ["found"] = found,
                        ["value"] = value == null ? JValue.CreateNull() : new JValue(value)
                    };
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["handle"] = handle, ["key"] = key, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Reports the active document's identity and whether it has unsaved changes.
        /// </summary>
        private static object GetActiveDocument()
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return new JObject { ["ok"] = false, ["error"] = "no active document" };
                // The factory creates a new GUID string only when _documentRuntimeIds has no entry
                // for this document. This gives each open document an id that holds while it stays
                // open, unlike the path, which changes on Save As.
                string runtimeDocId = (string)_documentRuntimeIds.GetValue(doc, _ => Guid.NewGuid().ToString());
                Database db = doc.Database;
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    // DBMOD is a bit-coded modification flag. Any nonzero value, such as 1 after a
                    // database change, is reported as dirty = true.
                    int dbmod = Convert.ToInt32(Application.GetSystemVariable("DBMOD"));
                    string fingerprintGuid = db.FingerprintGuid.ToString();
                    string path = doc.Name ?? string.Empty;
                    tr.Commit();
                    return new JObject
                    {
                        ["runtime_doc_id"] = runtimeDocId,
                        ["fingerprint_guid"] = fingerprintGuid,
                        ["path"] = path,
                        ["dbmod"] = dbmod,
                        ["dirty"] = dbmod != 0
                    };
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Decodes the panel group xrecord as two chunked strings: the first is read only to
        /// advance the index, and the second is parsed as JSON. It returns null when the
        /// dictionary, the key or the second string is missing or blank. Malformed JSON throws to
        /// the caller.
        /// </summary>
        private static JObject TryReadPanelGroupJsonObject(Transaction tr, BlockReference br)
        {
            if (tr == null || br == null || br.ExtensionDictionary == ObjectId.Null) return null;
            var extDict = tr.GetObject(br.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            if (extDict == null || !extDict.Contains(LeafPanelGroupDictionaryKey)) return null;
            var values = (tr.GetObject(extDict.GetAt(LeafPanelGroupDictionaryKey), OpenMode.ForRead) as Xrecord)?.Data?.AsArray();
            // Two values is the minimum for two single-value strings. A chunked layout still needs
            // the decoder to find each segment count.
            if (values == null || values.Length < 2) return null;
            int index = 0;
            ReadChunkedString(values, ref index);
            string json = ReadChunkedString(values, ref index);
            if (string.IsNullOrWhiteSpace(json)) return null;
            return JsonConvert.DeserializeObject<JObject>(json);
        }

        /// <summary>
        /// Decodes one string starting at index and advances index past what it used, so calls can
        /// be chained. A single ExtendedDataAsciiString value is returned as is. An Int32 count
        /// instead introduces that many following values, whose string segments are joined.
        /// Example: [Int32 3, "ab", "cd", "ef"] from index 0 returns "abcdef" and leaves index at
        /// 4.
        /// </summary>
        private static string ReadChunkedString(TypedValue[] values, ref int index)
        {
            if (values == null || index >= values.Length) return null;
            if (values[index].TypeCode == (short)DxfCode.ExtendedDataAsciiString)
            {
                string result = values[index].Value as string;
                index++;
                return result;
            }
            // Any other leading type code returns null without moving index, so a following call
            // reads the same position again.
            if (values[index].TypeCode != (short)DxfCode.Int32) return null;
            int segmentCount = Convert.ToInt32(values[index].Value);
            index++;
            var sb = new StringBuilder();
            // Reading stops at the end of the array when the count is too large. Non-string values
            // are skipped but still use up one count. A zero or negative count returns an empty
            // string.
            for (int i = 0; i < segmentCount && index < values.Length; i++)
            {
                if (values[index].TypeCode == (short)DxfCode.ExtendedDataAsciiString) sb.Append(values[index].Value as string);
                index++;
            }
            return sb.ToString();
        }

    }
}
