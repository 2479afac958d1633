/*
 * Applies and validates edits to an AutoCAD drawing that are described by JSON argument objects.
 * Edits include removing an electrical zone from the drawing-properties object, creating or
 * replacing estimator annotations and schedule tables, erasing estimator artifacts and reporting
 * whether an apply batch was saved. Drawing properties live as a JSON string in a named-objects
 * xrecord. That string is deserialized into a plugin type found by reflection, changed in memory,
 * then serialized back whole. Estimator entities are matched by the item_key stored in their
 * leafest XData group, placed on the estimator layer, and have that group rewritten on every
 * upsert. The Validate methods repeat the write paths' lookups and value conversions but leave the
 * drawing unchanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LeafTelemetry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DbLine = Autodesk.AutoCAD.DatabaseServices.Line;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        /// <summary>
        /// The removal reaches the drawing only through the defaults object written back at the
        /// end, so the list returned here must be the one held inside that object.
        /// </summary>
        private static JObject RemoveElectricalZoneCore(Transaction tr, Database db, JObject args)
        {
            var name = args.Value<string>("name");
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("remove_electrical_zone: 'name' is required");

            var defaults = ReadDrawingPropertiesDefaults(tr, db);
            var zones = GetElectricalZonesList(defaults, false);
            int index;
            // The index found here is the one passed to RemoveAt below; the zone object itself is
            // only used as the found/not-found signal.
            var zone = FindElectricalZone(zones, name, out index);
            if (zone == null)
                throw new InvalidOperationException("remove_electrical_zone: zone not found: " + name);

            zones.RemoveAt(index);
            WriteDrawingPropertiesDefaults(tr, db, defaults);
            return new JObject { ["ok"] = true, ["name"] = name };
        }

        /// <summary>
        /// Keeps at most one annotation per item_key. An existing MText is edited in place and
        /// keeps its handle. Any other entity found under that key is erased and replaced by a new
        /// MText, so the returned handle changes.
        /// </summary>
        private static JObject UpsertAnnotationCore(Transaction tr, Database db, JObject args)
        {
            var itemKey = RequiredString(args, "item_key", "upsert_annotation");
            var leafest = args.Value<JObject>("leafest");
            // Both checks run before the layer is created or anything is erased, so a bad leafest
            // object leaves the drawing untouched.
            ValidateLeafest(leafest);
            ValidateEstimatorUpsertIdentity(args, leafest);
            var payload = args.Value<JObject>("payload") ?? new JObject();

            // The layer must exist before it is assigned to the text further down.
            EnsureLayer(tr, db, EstimatorLayerName);
            var existingId = FindLeafestEntityByItemKey(tr, db, itemKey);
            MText mt = null;
            if (!existingId.IsNull)
            {
                var entity = tr.GetObject(existingId, OpenMode.ForRead) as Entity;
                if (entity is MText existingText)
                {
                    mt = existingText;
                    // GetObject opened the entity for read, so it must be upgraded before it can
                    // be modified.
                    if (!mt.IsWriteEnabled) mt.UpgradeOpen();
                }
                else if (entity != null)
                {
                    if (!entity.IsWriteEnabled) entity.UpgradeOpen();
                    entity.Erase();
                }
            }

            if (mt == null)
            {
                mt = new MText();
                // The new text is added to model space before it is configured, so it already has
                // the handle returned at the end.
                AppendToModelSpace(tr, db, mt);
            }

            ConfigureAnnotationMText(mt, payload);
            mt.Layer = EstimatorLayerName;
            // XData is written last, after content and layer, and replaces only the leafest group.
            SetLeafestXData(tr, db, mt, leafest);

            return new JObject
            {
                ["ok"] = true,
                ["handle"] = mt.Handle.ToString().ToUpperInvariant()
            };
        }

        /// <summary>
        /// Follows the same reuse-or-replace pattern as the annotation upsert. If an exception
        /// matches IsScheduleTableFallbackException, whatever table is in play is erased and the
        /// rows are written into a new MText instead. Any other exception propagates unchanged.
        /// </summary>
        private static JObject UpsertScheduleTableCore(Transaction tr, Database db, JObject args)
        {
            var itemKey = RequiredString(args, "item_key", "upsert_schedule_table");
            var leafest = args.Value<JObject>("leafest");
            ValidateLeafest(leafest);
            ValidateEstimatorUpsertIdentity(args, leafest);
            var payload = args.Value<JObject>("payload") ?? new JObject();
            // A payload with no rows becomes a single row holding one empty cell, so the table is
            // always configured with at least one cell.
            var rows = BuildScheduleRows(payload);
            if (rows.Count == 0)
                rows.Add(new List<string> { "" });

            EnsureLayer(tr, db, EstimatorLayerName);
            var existingId = FindLeafestEntityByItemKey(tr, db, itemKey);
            // A resolved object that is not an Entity is treated the same as no match.
            var existing = existingId.IsNull ? null : tr.GetObject(existingId, OpenMode.ForRead) as Entity;
            Table table = null;
            try
            {
                if (existing is Table existingTable)
                {
                    table = existingTable;
                    if (!table.IsWriteEnabled) table.UpgradeOpen();
                }
                else if (existing != null)
                {
                    if (!existing.IsWriteEnabled) existing.UpgradeOpen();
                    existing.Erase();
                }
                if (table == null)
                {
                    table = new Table();
                    AppendToModelSpace(tr, db, table);
                }

                ConfigureScheduleTable(table, db, payload, rows);
                table.Layer = EstimatorLayerName;
                SetLeafestXData(tr, db, table, leafest);

                return new JObject
                {
                    ["ok"] = true,
                    ["handle"] = table.Handle.ToString().ToUpperInvariant()
                };
            }
            catch (System.Exception ex) when (IsScheduleTableFallbackException(ex))
            {
                // When an existing table was reused, table and existing are the same object, so
                // this branch covers it. The else branch handles a non-table entity whose erase at
                // the top had not yet happened when the exception was raised.
                if (table != null && !table.IsErased)
                {
                    if (!table.IsWriteEnabled) table.UpgradeOpen();
                    table.Erase();
                }
                else if (existing != null && !existing.IsErased)
                {
                    if (!existing.IsWriteEnabled) existing.UpgradeOpen();
                    existing.Erase();
                }
                // The fallback always creates a fresh MText, so its handle differs from any
                // earlier table's handle.
                var mt = new MText();
                AppendToModelSpace(tr, db, mt);
                ConfigureScheduleFallbackMText(mt, payload, rows);
                mt.Layer = EstimatorLayerName;
                SetLeafestXData(tr, db, mt, leafest);
                return new JObject
                {
                    ["ok"] = true,
                    ["handle"] = mt.Handle.ToString().ToUpperInvariant()
                };
            }
        }

        /// <summary>
        /// When the handle resolves, that result is final and item_key is never searched, even if
        /// nothing was erased. A blank or unresolved handle falls through to the item_key search. A
        /// malformed handle throws from TryResolveObjectId. The result reports ok in every
        /// non-throwing case.
        /// </summary>
        private static JObject ClearEstimatorArtifactCore(Transaction tr, Database db, JObject args)
        {
            var handle = args.Value<string>("handle");
            var itemKey = args.Value<string>("item_key");
            bool cleared = false;
            ObjectId id;
            if (!string.IsNullOrWhiteSpace(handle) && TryResolveObjectId(db, handle, out id))
            {
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                // Entities that lack leafest XData, sit off the estimator layer, or are not MText,
                // Table or DBText are left alone.
                if (!IsEstimatorArtifactEntity(ent))
                    return new JObject { ["ok"] = true, ["cleared"] = false };
                var existingItemKey = ReadLeafestField(ent, "item_key");
                // When both inputs are given they must agree. For example, a handle whose entity
                // stores item_key "A", paired with a requested "B", erases nothing and does not go
                // on to search for "B".
                if (!string.IsNullOrWhiteSpace(itemKey) && !string.Equals(existingItemKey, itemKey, StringComparison.Ordinal))
                    return new JObject { ["ok"] = true, ["cleared"] = false };
                if (!ent.IsWriteEnabled) ent.UpgradeOpen();
                ent.Erase();
                cleared = true;
                return new JObject { ["ok"] = true, ["cleared"] = cleared };
            }

            // Cleared is still false whenever this line is reached, so only the presence of an
            // item_key decides the search.
            if (!cleared && !string.IsNullOrWhiteSpace(itemKey))
            {
                var existing = FindLeafestEntityByItemKey(tr, db, itemKey);
                if (!existing.IsNull)
                {
                    var ent = tr.GetObject(existing, OpenMode.ForRead) as Entity;
                    if (IsEstimatorArtifactEntity(ent))
                    {
                        if (!ent.IsWriteEnabled) ent.UpgradeOpen();
                        ent.Erase();
                        cleared = true;
                    }
                }
            }

            return new JObject { ["ok"] = true, ["cleared"] = cleared };
        }

        /// <summary>
        /// Reads the apply marker in its own short transaction on the active document. The marker
        /// counts only if its batch_id matches exactly and its request_digest is present and
        /// non-null. DBMOD is nonzero while the drawing has unsaved changes. For example, a
        /// matching marker with DBMOD 4 gives dirty true and durable false. Without a matching
        /// marker, digest and sequence are returned as null and the requested batch id is echoed
        /// back.
        /// </summary>
        private static JObject ApplyBatchConfirmCore(string batchId)
        {
            var doc = RequireActiveDocument();
            var db = doc.Database;
            JObject marker;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                marker = ReadApplyMarker(tr, db);
                tr.Commit();
            }
            var markerPresent = marker != null && string.Equals(marker.Value<string>("batch_id"), batchId, StringComparison.Ordinal)
                && marker["request_digest"] != null && marker["request_digest"].Type != JTokenType.Null;
            int dbmod = Convert.ToInt32(Application.GetSystemVariable("DBMOD"));
            return new JObject
            {
                ["batch_id"] = markerPresent ? marker.Value<string>("batch_id") : batchId,
                ["marker_present"] = markerPresent,
                ["dbmod"] = dbmod,
                ["dirty"] = dbmod != 0,
                ["durable"] = markerPresent && dbmod == 0,
                ["request_digest"] = markerPresent ? marker["request_digest"] : JValue.CreateNull(),
                ["sequence"] = markerPresent ? (marker["sequence"] ?? JValue.CreateNull()) : JValue.CreateNull()
            };
        }

        /// <summary>
        /// Accepts either a fields or a properties object. Each entry is passed through the same
        /// conversion the write path uses, against a freshly read defaults object, and the results
        /// are discarded.
        /// </summary>
        private static void ValidateDrawingPropertiesSet(Transaction tr, Database db, JObject args)
        {
            var fields = GetDrawingPropertyFields(args);
            if (fields == null || fields.Count == 0)
                throw new InvalidOperationException("set_drawing_properties: 'fields' object is required");

            var defaults = ReadDrawingPropertiesDefaults(tr, db);
            foreach (var prop in fields.Properties())
                ConvertForReflectedMember(defaults, prop.Name, prop.Value);
        }

        /// <summary>
        /// The entity is opened for read only. A blank handle fails as entity_not_found because
        /// TryResolveObjectId returns false for it.
        /// </summary>
        private static void ValidateEntityPropertySet(Transaction tr, Database db, JObject args)
        {
            var propName = args.Value<string>("property");
            if (string.IsNullOrWhiteSpace(propName))
                throw new InvalidOperationException("set_entity_property: 'property' is required");
            ValidateAllowedEntityPropertyName(propName);

            var ent = GetEntityByHandle(tr, db, args.Value<string>("handle"), false);
            ConvertForEntityProperty(ent, propName, args["value"]);
        }

        /// <summary>
        /// Repeats the zone lookup that the remove core uses. For updates, only color_index is
        /// checked, by converting it against the found zone.
        /// </summary>
        private static void ValidateElectricalZoneMutation(Transaction tr, Database db, JObject args, bool update)
        {
            var op = update ? "update_electrical_zone" : "remove_electrical_zone";
            var name = args.Value<string>("name");
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException(op + ": 'name' is required");

            var defaults = ReadDrawingPropertiesDefaults(tr, db);
            var zones = GetElectricalZonesList(defaults, false);
            int index;
            var zone = FindElectricalZone(zones, name, out index);
            if (zone == null)
                throw new InvalidOperationException(op + ": zone not found: " + name);
            // An update without color_index passes once the zone is found.
            if (update && args["color_index"] != null)
                ConvertForReflectedMember(zone, "ColorIndex", args["color_index"]);
        }

        private static void ValidateEstimatorUpsert(JObject args)
        {
            RequiredString(args, "item_key", "estimator upsert");
            var leafest = args.Value<JObject>("leafest");
            ValidateLeafest(leafest);
            ValidateEstimatorUpsertIdentity(args, leafest);
        }

        /// <summary>
        /// A null leafest returns silently here because every caller has already run
        /// ValidateLeafest, which rejects null. The comparison is ordinal, so "Pipe" and "pipe"
        /// differ, while a missing item_kind on both sides counts as a match.
        /// </summary>
        private static void ValidateEstimatorUpsertIdentity(JObject args, JObject leafest)
        {
            if (leafest == null)
                return;
            var itemKey = args.Value<string>("item_key");
            var itemKind = args.Value<string>("item_kind");
            var leafestItemKey = leafest.Value<string>("item_key");
            var leafestItemKind = leafest.Value<string>("item_kind");
            if (!string.Equals(itemKey, leafestItemKey, StringComparison.Ordinal) ||
                !string.Equals(itemKind, leafestItemKind, StringComparison.Ordinal))
                throw new InvalidOperationException("upsert item_key/item_kind must match leafest.item_key/item_kind");
        }

        /// <summary>
        /// Only requires that at least one of the two inputs is non-blank; it does not resolve
        /// either one.
        /// </summary>
        private static void ValidateClearEstimatorArtifact(JObject args)
        {
            var handle = args.Value<string>("handle");
            var itemKey = args.Value<string>("item_key");
            if (string.IsNullOrWhiteSpace(handle) && string.IsNullOrWhiteSpace(itemKey))
                throw new InvalidOperationException("clear_estimator_artifact: 'handle' or 'item_key' is required");
        }

        private static JObject GetDrawingPropertyFields(JObject args)
        {
            // Fields takes precedence; properties is read only when fields is absent or null.
            return args.Value<JObject>("fields") ?? args.Value<JObject>("properties");
        }

        /// <summary>
        /// Whitespace-only values are rejected the same way as missing ones.
        /// </summary>
        private static string RequiredString(JObject args, string name, string op)
        {
            var value = args.Value<string>(name);
            if (string.IsNullOrWhiteSpace(value))
                throw new InvalidOperationException(op + ": '" + name + "' is required");
            return value;
        }

        /// <summary>
        /// The first pass requires all five keys to be present and non-null. The second pass
        /// requires four of them to be JSON strings. Sync_rev may be any non-null type; a number
        /// such as 7 is later stored as "7".
        /// </summary>
        private static void ValidateLeafest(JObject leafest)
        {
            if (leafest == null)
                throw new InvalidOperationException("leafest object is required");
            foreach (var name in new[] { "profile_id", "item_kind", "item_key", "sync_rev", "content_hash" })
            {
                if (leafest[name] == null || leafest[name].Type == JTokenType.Null)
                    throw new InvalidOperationException("leafest." + name + " is required");
            }
            foreach (var name in new[] { "profile_id", "item_kind", "item_key", "content_hash" })
                RequireLeafestString(leafest, name);
        }

        /// <summary>
        /// Failure messages carry the handle in upper case, matching the form the upsert methods
        /// return.
        /// </summary>
        private static Entity GetEntityByHandle(Transaction tr, Database db, string handle, bool forWrite)
        {
            ObjectId id;
            if (!TryResolveObjectId(db, handle, out id))
                throw new InvalidOperationException("entity_not_found: " + UpperHandle(handle));
            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (ent == null)
                throw new InvalidOperationException("object_is_not_entity: " + UpperHandle(handle));
            if (forWrite && !ent.IsWriteEnabled)
                ent.UpgradeOpen();
            return ent;
        }

        /// <summary>
        /// Returns false for a blank handle or one that names a missing or erased object, but
        /// throws for text that does not parse as a handle.
        /// </summary>
        private static bool TryResolveObjectId(Database db, string handle, out ObjectId objId)
        {
            objId = ObjectId.Null;
            if (string.IsNullOrWhiteSpace(handle))
                return false;
            Handle h;
            if (!TryParseHandle(handle, out h))
                throw new InvalidOperationException("bad_handle: " + handle);
            return db.TryGetObjectId(h, out objId) && !objId.IsNull && !objId.IsErased;
        }

        /// <summary>
        /// An XData group can only be attached under a registered application name, so the record
        /// is added on first use.
        /// </summary>
        private static void EnsureRegApp(Transaction tr, Database db, string regAppName)
        {
            var regTable = tr.GetObject(db.RegAppTableId, OpenMode.ForRead) as RegAppTable;
            if (regTable == null)
                throw new InvalidOperationException("RegAppTable not found");
            if (regTable.Has(regAppName))
                return;
            regTable.UpgradeOpen();
            var rec = new RegAppTableRecord { Name = regAppName };
            regTable.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        /// <summary>
        /// Rebuilds the entity's XData by copying every group except the leafest one, then
        /// appending a fresh leafest group. The flag changes at each application-name code. For
        /// example, groups APPX,a,LEAF,old,APPY,b keep APPX,a,APPY,b, and the new LEAF group is
        /// appended after them. Values before the first name code are kept.
        /// </summary>
        private static void SetLeafestXData(Transaction tr, Database db, Entity ent, JObject leafest)
        {
            ValidateLeafest(leafest);
            EnsureRegApp(tr, db, LeafEstRegAppName);
            var rb = new ResultBuffer();
            var existing = ent.XData?.AsArray();
            bool inLeafestGroup = false;
            if (existing != null)
            {
                foreach (var tv in existing)
                {
                    if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                        inLeafestGroup = string.Equals(tv.Value?.ToString(), LeafEstRegAppName, StringComparison.Ordinal);
                    if (!inLeafestGroup)
                        rb.Add(tv);
                }
            }
            AddLeafestXDataValues(rb, leafest);
            ent.XData = rb;
        }

        /// <summary>
        /// The layout is the application name followed by five key/value string pairs in a fixed
        /// order. ReadLeafestField relies on keys at odd indices and each value in the slot after
        /// its key.
        /// </summary>
        private static void AddLeafestXDataValues(ResultBuffer rb, JObject leafest)
        {
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, LeafEstRegAppName));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, "profile_id"));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, RequireLeafestString(leafest, "profile_id")));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, "item_kind"));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, RequireLeafestString(leafest, "item_kind")));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, "item_key"));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, RequireLeafestString(leafest, "item_key")));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, "sync_rev"));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, LeafestFieldString(leafest, "sync_rev")));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, "content_hash"));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, RequireLeafestString(leafest, "content_hash")));
        }

        /// <summary>
        /// A non-null token of any non-string type is rejected; for example, a numeric profile_id
        /// throws "must be a string".
        /// </summary>
        private static string RequireLeafestString(JObject leafest, string name)
        {
            var token = leafest?[name];
            if (token == null || token.Type == JTokenType.Null)
                throw new InvalidOperationException("leafest." + name + " is required");
            if (token.Type != JTokenType.String)
                throw new InvalidOperationException("leafest." + name + " must be a string");
            return token.Value<string>();
        }

        /// <summary>
        /// A missing or null token gives an empty string. Strings pass through unchanged, and other
        /// tokens become compact JSON, so 12 becomes "12" and an object becomes its one-line JSON
        /// text.
        /// </summary>
        private static string LeafestFieldString(JObject leafest, string name)
        {
            var token = leafest?[name];
            if (token == null || token.Type == JTokenType.Null)
                return "";
            return token.Type == JTokenType.String ? token.Value<string>() : token.ToString(Formatting.None);
        }

        private static bool IsLeafestEntity(Entity ent)
        {
            return ent?.GetXDataForApplication(LeafEstRegAppName) != null;
        }

        /// <summary>
        /// The layer name comparison ignores case, while type membership is limited to the three
        /// text-like entity kinds.
        /// </summary>
        private static bool IsEstimatorArtifactEntity(Entity ent)
        {
            if (!IsLeafestEntity(ent))
                return false;
            if (!string.Equals(ent.Layer, EstimatorLayerName, StringComparison.OrdinalIgnoreCase))
                return false;
            return ent is MText || ent is Table || ent is DBText;
        }

        /// <summary>
        /// Index 0 holds the application name, so pairs start at 1; fewer than three values means
        /// there is no complete pair. For example, with app,profile_id,p1,item_kind,k and the field
        /// item_kind, i=1 does not match and i=3 does, so the method returns "k". The first
        /// matching key wins.
        /// </summary>
        private static string ReadLeafestField(Entity ent, string field)
        {
            var rb = ent?.GetXDataForApplication(LeafEstRegAppName);
            var arr = rb?.AsArray();
            if (arr == null || arr.Length < 3)
                return null;
            for (var i = 1; i + 1 < arr.Length; i += 2)
            {
                if (string.Equals(arr[i].Value?.ToString(), field, StringComparison.Ordinal))
                    return arr[i + 1].Value?.ToString();
            }
            return null;
        }

        /// <summary>
        /// A missing or blank xrecord, or JSON that deserializes to null, produces a new instance
        /// from the type's parameterless constructor.
        /// </summary>
        private static object ReadDrawingPropertiesDefaults(Transaction tr, Database db)
        {
            var defaultsType = FindPluginType("ObteVio.DrawingPropertiesJson");
            if (defaultsType == null)
                throw new InvalidOperationException("DrawingPropertiesJson type not found");
            var json = ReadNamedObjectsExtensionXrecordString(tr, db, LeafPropertiesDictionaryKey);
            object defaults = null;
            if (!string.IsNullOrWhiteSpace(json))
                defaults = JsonConvert.DeserializeObject(json, defaultsType);
            return defaults ?? Activator.CreateInstance(defaultsType);
        }

        /// <summary>
        /// Serializes the whole object and overwrites the stored string, so any field not on the
        /// type is dropped.
        /// </summary>
        private static void WriteDrawingPropertiesDefaults(Transaction tr, Database db, object defaults)
        {
            var json = JsonConvert.SerializeObject(defaults);
            WriteNamedObjectsExtensionXrecordString(tr, db, LeafPropertiesDictionaryKey, json);
        }

        /// <summary>
        /// Searches the plugin assembly first, then every assembly loaded in the app domain, and
        /// returns the first match. Exceptions from GetType are swallowed and treated as not found.
        /// </summary>
        private static Type FindPluginType(string typeName)
        {
            var asm = FindPluginAssembly();
            Type t = null;
            try { if (asm != null) t = asm.GetType(typeName); } catch { }
            if (t != null) return t;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { t = a.GetType(typeName); if (t != null) return t; } catch { }
            }
            return null;
        }

        /// <summary>
        /// Converts before looking up members, so a bad value throws before anything is assigned. A
        /// writable public non-indexed property takes precedence, then a public field, both matched
        /// without regard to case. A read-only property falls through to the field lookup.
        /// </summary>
        private static void SetReflectedMemberStrict(object target, string name, JToken value)
        {
            var converted = ConvertForReflectedMember(target, name, value);
            var t = target.GetType();
            var prop = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (prop != null && prop.CanWrite && prop.GetIndexParameters().Length == 0)
            {
                prop.SetValue(target, converted);
                return;
            }
            var field = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (field != null)
            {
                field.SetValue(target, converted);
                return;
            }
            throw new InvalidOperationException("member not writable: " + name);
        }
    }
}
