/*
 * Implements the write handlers and dry-run checks for drawing mutations in the AutoCAD host. It
 * can remove a named electrical zone from a JSON settings object kept in the named objects
 * dictionary, upsert estimator annotations and schedule tables identified by an item key, clear
 * those artifacts, and report whether an apply-batch marker has been saved. An upsert looks up the
 * entity registered under the item key and reuses it when it already has the right type, or erases
 * it otherwise. It then restyles the entity, moves it to the estimator layer and rewrites its
 * leafest XData. The Validate methods repeat the argument and conversion checks of the core
 * methods without writing, so a request can be rejected before anything changes. Drawing settings
 * are read as one JSON string, changed in memory and written back whole.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        /// <summary>
        /// Deserializes the settings object, locates the zone's index in its zone list, removes it,
        /// and serializes the settings back into the drawing. A blank name or an unmatched zone
        /// throws before the write-back, so the drawing is left untouched in those cases.
        /// </summary>
        private static JObject RemoveElectricalZoneCore(Transaction tr, Database db, JObject args)
        {
            string name = args.Value<string>("name");
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("remove_electrical_zone: 'name' is required");

            object defaults = ReadDrawingPropertiesDefaults(tr, db);
            IList zones = GetElectricalZonesList(defaults, false);
            int index;
            object existing = FindElectricalZone(zones, name, out index);
            if (existing == null) throw new InvalidOperationException("remove_electrical_zone: zone not found: " + name);

            zones.RemoveAt(index);
            WriteDrawingPropertiesDefaults(tr, db, defaults);

            JObject result = new JObject();
            result["ok"] = true;
            result["name"] = name;
            return result;
        }

        /// <summary>
        /// Validates item_key and the leafest block, which must agree on item_key and item_kind. It
        /// reuses an MText already registered under that key, or erases any other entity found
        /// under it and creates a new MText. Returns the uppercase handle of the MText that now
        /// holds the content.
        /// </summary>
        private static JObject UpsertAnnotationCore(Transaction tr, Database db, JObject args)
        {
            string itemKey = RequiredString(args, "item_key", "upsert_annotation");
            JObject leafest = args.Value<JObject>("leafest");
            ValidateLeafest(leafest);
            ValidateEstimatorUpsertIdentity(args, leafest);
            // A missing payload becomes an empty object, so configuration still runs instead of
            // failing.
            JObject payload = args.Value<JObject>("payload") ?? new JObject();

            EnsureLayer(tr, db, EstimatorLayerName);

            ObjectId existingId = FindLeafestEntityByItemKey(tr, db, itemKey);
            MText mtext = null;
            // An entity of another type under the same item key is erased rather than converted,
            // and a fresh MText takes its place.
            if (!existingId.IsNull)
            {
                Entity existingEntity = tr.GetObject(existingId, OpenMode.ForRead) as Entity;
                mtext = existingEntity as MText;
                if (mtext != null)
                {
                    // The entity was opened for read, so it has to be upgraded before its contents
                    // can be changed.
                    if (!mtext.IsWriteEnabled) mtext.UpgradeOpen();
                }
                else if (existingEntity != null)
                {
                    if (!existingEntity.IsWriteEnabled) existingEntity.UpgradeOpen();
                    existingEntity.Erase();
                }
            }

            if (mtext == null)
            {
                mtext = new MText();
                AppendToModelSpace(tr, db, mtext);
            }

            // Content is configured first, then the layer, then the XData. SetLeafestXData
            // validates leafest again and keeps XData that belongs to other applications.
            ConfigureAnnotationMText(mtext, payload);
            mtext.Layer = EstimatorLayerName;
            SetLeafestXData(tr, db, mtext, leafest);

            JObject result = new JObject();
            result["ok"] = true;
            result["handle"] = mtext.Handle.ToString().ToUpperInvariant();
            return result;
        }

        /// <summary>
        /// Follows the same reuse-or-replace rule as the annotation upsert, but with a Table. If
        /// building the table throws an exception that IsScheduleTableFallbackException accepts,
        /// the table or the entity found under the key is erased. The rows are then written into a
        /// new MText that carries the same leafest XData.
        /// </summary>
        private static JObject UpsertScheduleTableCore(Transaction tr, Database db, JObject args)
        {
            string itemKey = RequiredString(args, "item_key", "upsert_schedule_table");
            JObject leafest = args.Value<JObject>("leafest");
            ValidateLeafest(leafest);
            ValidateEstimatorUpsertIdentity(args, leafest);
            JObject payload = args.Value<JObject>("payload") ?? new JObject();
            List<List<string>> rows = BuildScheduleRows(payload);
            // An empty row list is replaced by one row holding a single empty cell, so the table
            // or the fallback text always has at least one cell.
            if (rows.Count == 0)
            {
                rows.Add(new List<string> { "" });
            }

            EnsureLayer(tr, db, EstimatorLayerName);

            ObjectId existingId = FindLeafestEntityByItemKey(tr, db, itemKey);
            Entity existingEntity = existingId.IsNull ? null : tr.GetObject(existingId, OpenMode.ForRead) as Entity;
            Table table = null;

            try
            {
                table = existingEntity as Table;
                if (table != null)
                {
                    if (!table.IsWriteEnabled) table.UpgradeOpen();
                }
                else if (existingEntity != null)
                {
                    if (!existingEntity.IsWriteEnabled) existingEntity.UpgradeOpen();
                    existingEntity.Erase();
                }

                if (table == null)
                {
                    table = new Table();
                    AppendToModelSpace(tr, db, table);
                }

                ConfigureScheduleTable(table, db, payload, rows);
                table.Layer = EstimatorLayerName;
                SetLeafestXData(tr, db, table, leafest);

                JObject result = new JObject();
                result["ok"] = true;
                result["handle"] = table.Handle.ToString().ToUpperInvariant();
                return result;
            }
            catch (System.Exception ex)
            {
                // Any other exception propagates unchanged, and the caller decides what happens to
                // the transaction.
                if (!IsScheduleTableFallbackException(ex)) throw;
                // Erases whatever may hold partial state. That is the table being configured,
                // whether reused or new; failing that, the found entity if an exception hit before
                // it was erased. A non-Table entity that was already erased is skipped by the
                // IsErased checks.
                if (table != null && !table.IsErased)
                {
                    if (!table.IsWriteEnabled) table.UpgradeOpen();
                    table.Erase();
                }
                else if (existingEntity != null && !existingEntity.IsErased)
                {
                    if (!existingEntity.IsWriteEnabled) existingEntity.UpgradeOpen();
                    existingEntity.Erase();
                }

                // The fallback is always a new MText, so the returned handle differs from the
                // handle of any entity that was replaced.
                MText fallback = new MText();
                AppendToModelSpace(tr, db, fallback);
                ConfigureScheduleFallbackMText(fallback, payload, rows);
                fallback.Layer = EstimatorLayerName;
                SetLeafestXData(tr, db, fallback, leafest);

                JObject result = new JObject();
                result["ok"] = true;
                result["handle"] = fallback.Handle.ToString().ToUpperInvariant();
                return result;
            }
        }

        /// <summary>
        /// Tries the handle first and the item key second. A handle that resolves to a live object
        /// decides the result by itself: a non-artifact returns cleared false, and a mismatching
        /// item_key leaves the entity in place. The item key is searched only when the handle is
        /// blank or does not resolve.
        /// </summary>
        private static JObject ClearEstimatorArtifactCore(Transaction tr, Database db, JObject args)
        {
            string handle = args.Value<string>("handle");
            string itemKey = args.Value<string>("item_key");
            bool cleared = false;

            ObjectId id;
            // TryResolveObjectId throws on a malformed handle and returns false for a blank,
            // unknown or erased one.
            if (!string.IsNullOrWhiteSpace(handle) && TryResolveObjectId(db, handle, out id))
            {
                Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (!IsEstimatorArtifactEntity(ent))
                {
                    JObject noop = new JObject();
                    noop["ok"] = true;
                    noop["cleared"] = false;
                    return noop;
                }

                string foundKey = ReadLeafestField(ent, "item_key");
                // A blank item_key lets the handle alone identify the entity; otherwise the keys
                // are compared case-sensitively. Example: a stored key "A" and a requested key "a"
                // leave the entity in place and return cleared false.
                if (string.IsNullOrWhiteSpace(itemKey) || string.Equals(foundKey, itemKey, StringComparison.Ordinal))
                {
                    if (!ent.IsWriteEnabled) ent.UpgradeOpen();
                    ent.Erase();
                    cleared = true;
                }

                JObject res = new JObject();
                res["ok"] = true;
                res["cleared"] = cleared;
                return res;
            }

            // Reached only when the handle was blank or did not resolve to a live object.
            if (!cleared && !string.IsNullOrWhiteSpace(itemKey))
            {
                ObjectId found = FindLeafestEntityByItemKey(tr, db, itemKey);
                if (!found.IsNull)
                {
                    Entity ent = tr.GetObject(found, OpenMode.ForRead) as Entity;
                    // A matching item key is not enough on its own. The entity must also carry
                    // leafest XData, sit on the estimator layer, and be an MText, Table or DBText.
                    if (IsEstimatorArtifactEntity(ent))
                    {
                        if (!ent.IsWriteEnabled) ent.UpgradeOpen();
                        ent.Erase();
                        cleared = true;
                    }
                }
            }

            {
                JObject result = new JObject();
                result["ok"] = true;
                result["cleared"] = cleared;
                return result;
            }
        }

        /// <summary>
        /// Reports whether the marker for a batch is stored in the active drawing and whether the
        /// drawing has unsaved changes. The marker is read in its own open-close transaction, which
        /// commits right away because nothing is written.
        /// </summary>
        private static JObject ApplyBatchConfirmCore(string batchId)
        {
            Document doc = RequireActiveDocument();
            Database db = doc.Database;

            JObject marker = null;
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                marker = ReadApplyMarker(tr, db);
                tr.Commit();
            }

            // The marker counts as present only when its batch_id equals the requested one exactly
            // and its request_digest exists and is not JSON null.
            bool present = marker != null && string.Equals(marker.Value<string>("batch_id"), batchId, StringComparison.Ordinal) && marker["request_digest"] != null && marker["request_digest"].Type != JTokenType.Null;
            // DBMOD is nonzero while the drawing has changes since its last save. Example: marker
            // present and DBMOD 1 gives dirty true and durable false; the same marker with DBMOD 0
            // gives durable true.
            int dbmod = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD"));

            JObject result = new JObject();
            // Without a matching marker, the requested batch id is echoed back and the digest and
            // sequence are null.
            result["batch_id"] = present ? marker.Value<string>("batch_id") : batchId;
            result["marker_present"] = present;
            result["dbmod"] = dbmod;
            result["dirty"] = dbmod != 0;
            result["durable"] = present && dbmod == 0;
            result["request_digest"] = present ? marker["request_digest"] : JValue.CreateNull();
            result["sequence"] = present ? ((marker["sequence"] ?? JValue.CreateNull())) : JValue.CreateNull();
            return result;
        }

        /// <summary>
        /// Dry run of set_drawing_properties. Each field value is converted against the settings
        /// member of the same name, so a bad name or value throws before any write; the converted
        /// values are discarded.
        /// </summary>
        private static void ValidateDrawingPropertiesSet(Transaction tr, Database db, JObject args)
        {
            JObject fields = GetDrawingPropertyFields(args);
            if (fields == null || fields.Count == 0) throw new InvalidOperationException("set_drawing_properties: 'fields' object is required");

            object defaults = ReadDrawingPropertiesDefaults(tr, db);
            foreach (JProperty prop in fields.Properties())
            {
                ConvertForReflectedMember(defaults, prop.Name, prop.Value);
            }
        }

        /// <summary>
        /// Checks the property name against the allowed list, resolves the entity without opening
        /// it for write, and converts the value without assigning it.
        /// </summary>
        private static void ValidateEntityPropertySet(Transaction tr, Database db, JObject args)
        {
            string propertyName = args.Value<string>("property");
            if (string.IsNullOrWhiteSpace(propertyName)) throw new InvalidOperationException("set_entity_property: 'property' is required");
            ValidateAllowedEntityPropertyName(propertyName);

            Entity ent = GetEntityByHandle(tr, db, args.Value<string>("handle"), false);
            ConvertForEntityProperty(ent, propertyName, args["value"]);
        }

        /// <summary>
        /// Shared pre-check for zone update and removal. For an update, a supplied color_index must
        /// also convert to the zone's ColorIndex member.
        /// </summary>
        private static void ValidateElectricalZoneMutation(Transaction tr, Database db, JObject args, bool update)
        {
            string op = update ? "update_electrical_zone" : "remove_electrical_zone";
            string name = args.Value<string>("name");
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException(op + ": 'name' is required");

            object defaults = ReadDrawingPropertiesDefaults(tr, db);
            int index;
            object existing = FindElectricalZone(GetElectricalZonesList(defaults, false), name, out index);
            if (existing == null) throw new InvalidOperationException(op + ": zone not found: " + name);
            if (update && args["color_index"] != null) ConvertForReflectedMember(existing, "ColorIndex", args["color_index"]);
        }

        private static void ValidateEstimatorUpsert(JObject args)
        {
            RequiredString(args, "item_key", "estimator upsert");
            JObject leafest = args.Value<JObject>("leafest");
            ValidateLeafest(leafest);
            ValidateEstimatorUpsertIdentity(args, leafest);
        }

        /// <summary>
        /// A null leafest returns here because ValidateLeafest runs first in each caller and
        /// reports it. ValidateLeafest requires leafest.item_kind to be a string, so an args object
        /// without item_kind always fails the ordinal comparison.
        /// </summary>
        private static void ValidateEstimatorUpsertIdentity(JObject args, JObject leafest)
        {
            if (leafest == null) return;
            string itemKey = args.Value<string>("item_key");
            string itemKind = args.Value<string>("item_kind");
            string leafestKey = leafest.Value<string>("item_key");
            string leafestKind = leafest.Value<string>("item_kind");
            if (!string.Equals(itemKey, leafestKey, StringComparison.Ordinal) || !string.Equals(itemKind, leafestKind, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("upsert item_key/item_kind must match leafest.item_key/item_kind");
            }
        }

        private static void ValidateClearEstimatorArtifact(JObject args)
        {
            string handle = args.Value<string>("handle");
            string itemKey = args.Value<string>("item_key");
            if (string.IsNullOrWhiteSpace(handle) && string.IsNullOrWhiteSpace(itemKey))
            {
                throw new InvalidOperationException("clear_estimator_artifact: 'handle' or 'item_key' is required");
            }
        }

        /// <summary>
        /// "fields" takes precedence; "properties" is used only when "fields" is missing or not an
        /// object.
        /// </summary>
        private static JObject GetDrawingPropertyFields(JObject args)
        {
            return args.Value<JObject>("fields") ?? args.Value<JObject>("properties");
        }

        /// <summary>
        /// Returns the value as given, untrimmed.
        /// </summary>
        private static string RequiredString(JObject args, string name, string op)
        {
            string value = args.Value<string>(name);
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException(op + ": '" + name + "' is required");
            return value;
        }

        /// <summary>
        /// sync_rev must be present and not null but may be of any JSON type. The other four fields
        /// must also be JSON strings.
        /// </summary>
        private static void ValidateLeafest(JObject leafest)
        {
            if (leafest == null) throw new InvalidOperationException("leafest object is required");

            string[] required = { "profile_id", "item_kind", "item_key", "sync_rev", "content_hash" };
            foreach (string name in required)
            {
                if (leafest[name] == null || leafest[name].Type == JTokenType.Null) throw new InvalidOperationException("leafest." + name + " is required");
            }
            string[] nonEmpty = { "profile_id", "item_kind", "item_key", "content_hash" };
            foreach (string name in nonEmpty)
            {
                RequireLeafestString(leafest, name);
            }
        }

        /// <summary>
        /// The entity is opened for read and upgraded only when forWrite is set. An unresolved
        /// handle or a non-entity object throws.
        /// </summary>
        private static Entity GetEntityByHandle(Transaction tr, Database db, string handle, bool forWrite)
        {
            ObjectId id;
            if (!TryResolveObjectId(db, handle, out id)) throw new InvalidOperationException("entity_not_found: " + UpperHandle(handle));

            Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (ent == null) throw new InvalidOperationException("object_is_not_entity: " + UpperHandle(handle));
            if (forWrite && !ent.IsWriteEnabled) ent.UpgradeOpen();
            return ent;
        }

        private static bool TryResolveObjectId(Database db, string handle, out ObjectId objId)
        {
            objId = ObjectId.Null;
            if (string.IsNullOrWhiteSpace(handle)) return false;
            Autodesk.AutoCAD.DatabaseServices.Handle h;
            if (!TryParseHandle(handle, out h)) throw new InvalidOperationException("bad_handle: " + handle);
            return db.TryGetObjectId(h, out objId) && !objId.IsNull && !objId.IsErased;
        }

        /// <summary>
        /// Adds the application name to the RegApp table only if it is missing, since AutoCAD
        /// rejects XData under an unregistered name.
        /// </summary>
        private static void EnsureRegApp(Transaction tr, Database db, string regAppName)
        {
            RegAppTable table = tr.GetObject(db.RegAppTableId, OpenMode.ForRead) as RegAppTable;
            if (table == null) throw new InvalidOperationException("RegAppTable not found");
            if (table.Has(regAppName)) return;

            table.UpgradeOpen();
            RegAppTableRecord record = new RegAppTableRecord
            {
                Name = regAppName
            };
            table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        /// <summary>
        /// Rebuilds the entity's XData: groups of other applications are copied, the old leafest
        /// group is dropped, and a fresh one is appended. Code 1001 starts each application's
        /// group, so seenLeafest is reset at every application name and skips values only until the
        /// next group begins.
        /// </summary>
        private static void SetLeafestXData(Transaction tr, Database db, Entity ent, JObject leafest)
        {
            ValidateLeafest(leafest);
            EnsureRegApp(tr, db, LeafEstRegAppName);

            ResultBuffer rb = new ResultBuffer();
            TypedValue[] existing = ent.XData == null ? null : ent.XData.AsArray();
            if (existing != null)
            {
                bool seenLeafest = false;
                foreach (TypedValue tv in existing)
                {
                    if (tv.TypeCode == 1001)
                    {
                        seenLeafest = string.Equals(Convert.ToString(tv.Value), LeafEstRegAppName, StringComparison.Ordinal);
                    }

                    if (seenLeafest) continue;
                    rb.Add(tv);
                }
            }

            AddLeafestXDataValues(rb, leafest);
            ent.XData = rb;
        }

        /// <summary>
        /// Layout: the application name, then five name/value pairs of 1000 strings in a fixed
        /// order. ReadLeafestField relies on this pairing starting at index 1.
        /// </summary>
        private static void AddLeafestXDataValues(ResultBuffer rb, JObject leafest)
        {
            rb.Add(new TypedValue(1001, LeafEstRegAppName));
            rb.Add(new TypedValue(1000, "profile_id"));
            rb.Add(new TypedValue(1000, RequireLeafestString(leafest, "profile_id")));
            rb.Add(new TypedValue(1000, "item_kind"));
            rb.Add(new TypedValue(1000, RequireLeafestString(leafest, "item_kind")));
            rb.Add(new TypedValue(1000, "item_key"));
            rb.Add(new TypedValue(1000, RequireLeafestString(leafest, "item_key")));
            rb.Add(new TypedValue(1000, "sync_rev"));
            // A non-string sync_rev is stored as compact JSON text, for example the number 7
            // becomes "7".
            rb.Add(new TypedValue(1000, LeafestFieldString(leafest, "sync_rev")));
            rb.Add(new TypedValue(1000, "content_hash"));
            rb.Add(new TypedValue(1000, RequireLeafestString(leafest, "content_hash")));
        }

        private static string RequireLeafestString(JObject leafest, string name)
        {
            JToken token = leafest == null ? null : leafest[name];
            if (token == null || token.Type == JTokenType.Null) throw new InvalidOperationException("leafest." + name + " is required");
            if (token.Type != JTokenType.String) throw new InvalidOperationException("leafest." + name + " must be a string");
            return token.Value<string>();
        }

        private static string LeafestFieldString(JObject leafest, string name)
        {
            JToken token = leafest == null ? null : leafest[name];
            // A missing or null field becomes an empty string instead of throwing.
            if (token == null || token.Type == JTokenType.Null) return "";
            return token.Type == JTokenType.String ? token.Value<string>() : token.ToString(Formatting.None);
        }

        private static bool IsLeafestEntity(Entity ent)
        {
            return ent != null && ent.GetXDataForApplication(LeafEstRegAppName) != null;
        }

        private static bool IsEstimatorArtifactEntity(Entity ent)
        {
            if (!IsLeafestEntity(ent)) return false;
            // The layer name is compared case-insensitively.
            if (!string.Equals(ent.Layer, EstimatorLayerName, StringComparison.OrdinalIgnoreCase)) return false;
            return ent is MText || ent is Table || ent is DBText;
        }

        /// <summary>
        /// Walks the name/value pairs from index 1 ([1]/[2], [3]/[4], …) and returns the value
        /// after the first matching name. It returns null when there are fewer than three values or
        /// no name matches. Example: in the layout that AddLeafestXDataValues writes, "item_key"
        /// sits at index 5 and its value at index 6.
        /// </summary>
        private static string ReadLeafestField(Entity ent, string field)
        {
            ResultBuffer rb = ent == null ? null : ent.GetXDataForApplication(LeafEstRegAppName);
            TypedValue[] values = rb == null ? null : rb.AsArray();
            if (values == null || values.Length < 3) return null;
            for (int i = 1; i + 1 < values.Length; i += 2)
            {
                if (string.Equals(values[i].Value?.ToString(), field, StringComparison.Ordinal))
                {
                    return values[i + 1].Value?.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the settings type by name at runtime and deserializes the JSON stored in the
        /// xrecord. Blank JSON, or a null result from deserialization, yields a new instance built
        /// with the type's parameterless constructor.
        /// </summary>
        private static object ReadDrawingPropertiesDefaults(Transaction tr, Database db)
        {
            Type type = FindPluginType("ObteVio.DrawingPropertiesJson");
            if (type == null) throw new InvalidOperationException("DrawingPropertiesJson type not found");

            string json = ReadNamedObjectsExtensionXrecordString(tr, db, LeafPropertiesDictionaryKey);
            object defaults = null;
            if (!string.IsNullOrWhiteSpace(json)) defaults = JsonConvert.DeserializeObject(json, type);
            return defaults ?? Activator.CreateInstance(type);
        }

        private static void WriteDrawingPropertiesDefaults(Transaction tr, Database db, object defaults)
        {
            string json = JsonConvert.SerializeObject(defaults);
            WriteNamedObjectsExtensionXrecordString(tr, db, LeafPropertiesDictionaryKey, json);
        }

        /// <summary>
        /// Looks in the plugin assembly first, then scans every loaded assembly. Exceptions from
        /// GetType are swallowed, and null is returned if no assembly has the type.
        /// </summary>
        private static Type FindPluginType(string typeName)
        {
            Assembly asm = FindPluginAssembly();
            Type type = null;
            try { if (asm != null) type = asm.GetType(typeName); } catch { }
            if (type != null) return type;

            foreach (Assembly candidate in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    type = candidate.GetType(typeName);
                    if (type != null) return type;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Converts the value first, which throws on bad input. It then sets a writable,
        /// non-indexed public instance property matched case-insensitively, or failing that a
        /// public field, and throws if neither exists.
        /// </summary>
        private static void SetReflectedMemberStrict(object target, string name, JToken value)
        {
            object converted = ConvertForReflectedMember(target, name, value);
            Type type = target.GetType();

            PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property != null && property.CanWrite && property.GetIndexParameters().Length == 0)
            {
                property.SetValue(target, converted, null);
                return;
            }

            FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (field != null)
            {
                field.SetValue(target, converted);
                return;
            }

            throw new InvalidOperationException("member not writable: " + name);
        }
    }

}
