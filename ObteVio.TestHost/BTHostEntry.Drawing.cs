/*
 * Helpers for a test host that reads and edits an AutoCAD drawing on the plug-in's behalf. Some
 * steps write model-space annotations, schedules, layers and an apply-batch marker inside a
 * caller's transaction. Others convert JSON values onto entity properties, drawing-property
 * objects and electrical zones through reflection. The read ops each open their own open-close
 * transaction on the active document and return JSON-shaped results: panel groups, drawing
 * properties, settings, layers, panel handles, entity details, XData and the current view. The
 * remaining helpers save a copy of the drawing in an older DWG release and test whether a block's
 * LEAF XData has the device layout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace ObteVio.TestHost
{
    /// <summary>
    /// The drawing-side helpers the ops call and neither copy holds: the plug-in's storage keys,
    /// estimator artifacts, the apply marker, reflected member writes, electrical zones, and the
    /// read ops (panel groups, drawing properties, settings, layers, entities, the view).
    /// </summary>
    public partial class BTHostEntry : IExtensionApplication
    {
        // The plug-in's own names (ObteVio2024/Constants/NameConstants.cs,
        // ObteVio2024/XDataStringChunker.cs, ObteVio2024/CableTransferEngine.cs,
        // ObteVio2024/CombinerStringAssignmentStore.cs).
        private const string LeafRegAppName = "LEAF";
        private const string LeafPropertiesDictionaryKey = "LEAF-PROPERTIES";
        private const string LeafPanelGroupDictionaryKey = "LEAF-PANELGROUP";
        private const string ResolveJournalDictionaryKey = "LEAF_RESOLVE_JOURNAL";
        private const string CombinerStringL1DictionaryKey = "LEAF-COMBINER-STRING-L1-ASSIGNMENTS";
        private const string PanelHandlesChunkMarker = "LEAF_PANEL_HANDLES_CHUNKED:";
        // The host's own names: the estimator artifacts' XData application and layer, and the
        // apply-batch marker in the named objects dictionary's extension dictionary.
        private const string LeafEstRegAppName = "LEAFEST";
        private const string EstimatorLayerName = "LEAF-ESTIMATOR";
        private const string ApplyMarkerDictionaryKey = "LEAF-BTHOST-APPLY-MARKER";

        /// <summary>
        /// Opens the layer table for read and upgrades to write only when the layer is missing, so
        /// an existing layer costs no write lock. A new layer takes the table's default settings,
        /// and registering it with the transaction ties its lifetime to that transaction's commit
        /// or abort.
        /// </summary>
        private static void EnsureLayer(Transaction tr, Database db, string layerName)
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layers.Has(layerName)) return;
            layers.UpgradeOpen();
            var layer = new LayerTableRecord { Name = layerName };
            layers.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
        }

        /// <summary>
        /// The entity must be appended to model space before AddNewlyCreatedDBObject is called,
        /// because the transaction can only track an object that is already in the database. The
        /// caller's transaction must be committed for the entity to persist.
        /// </summary>
        private static void AppendToModelSpace(Transaction tr, Database db, Entity entity)
        {
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            model.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
        }

        /// <summary>payload: text, x, y (default 0) and height (default 2.5).</summary>
        private static void ConfigureAnnotationMText(MText text, JObject payload)
        {
            // A missing key falls back to its default, so an empty payload gives empty text at the
            // origin with height 2.5. For example, {"text":"A","y":10} places "A" at (0,10,0).
            text.Contents = payload.Value<string>("text") ?? "";
            text.Location = new Point3d(payload.Value<double?>("x") ?? 0, payload.Value<double?>("y") ?? 0, 0);
            text.TextHeight = payload.Value<double?>("height") ?? 2.5;
        }

        /// <summary>
        /// The schedule's rows as text: an optional title row, an optional header row (payload
        /// columns), then payload rows, each an array of cells or an object read in column order.
        /// </summary>
        private static List<List<string>> BuildScheduleRows(JObject payload)
        {
            var rows = new List<List<string>>();
            // Columns are taken as strings in payload order. They are used both as the header row
            // and as the key order when a row is a JSON object.
            var columns = (payload["columns"] as JArray)?.Select(c => c.ToString()).ToList();
            // The title, when present, is its own one-cell row placed above the header.
            if (!string.IsNullOrEmpty(payload.Value<string>("title"))) rows.Add(new List<string> { payload.Value<string>("title") });
            if (columns != null && columns.Count > 0) rows.Add(columns);
            // A missing or non-array "rows" value is treated as an empty array, so the result may
            // hold only the title and header rows.
            foreach (var row in payload["rows"] as JArray ?? new JArray())
            {
                // Array cells map one to one, with JSON null becoming "". An object row needs
                // columns and reads each column's key, missing keys giving "". For example, with
                // columns [a,b], the row {"b":2} becomes ["", "2"]. Any other row, including an
                // object row when no columns were given, becomes a single cell holding the token's
                // JSON text.
                if (row is JArray cells) rows.Add(cells.Select(c => c.Type == JTokenType.Null ? "" : c.ToString()).ToList());
                else if (row is JObject named && columns != null) rows.Add(columns.Select(c => named[c]?.ToString() ?? "").ToList());
                else rows.Add(new List<string> { row.ToString() });
            }
            return rows;
        }

        private static void ConfigureScheduleTable(Table table, Database db, JObject payload, List<List<string>> rows)
        {
            table.Position = new Point3d(payload.Value<double?>("x") ?? 0, payload.Value<double?>("y") ?? 0, 0);
            // The column count is the longest row's length, and never less than 1. Rows of 1 and 3
            // cells give a table 3 columns wide, with the shorter row's trailing cells left empty.
            table.SetSize(rows.Count, rows.Max(r => Math.Max(1, r.Count)));
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < rows[r].Count; c++)
                    table.Cells[r, c].TextString = rows[r][c];
            // Recomputes the table's layout after the cells are filled, so that sizes reflect the
            // new text.
            table.GenerateLayout();
        }

        /// <summary>The same rows as MText paragraphs, cells separated by " | ".</summary>
        private static void ConfigureScheduleFallbackMText(MText text, JObject payload, List<List<string>> rows)
        {
            // Each row becomes one paragraph. For example, rows [["Title"],["A","B"]] give
            // "Title", a paragraph break, then "A | B".
            text.Contents = string.Join(MText.ParagraphBreak, rows.Select(r => string.Join(" | ", r)));
            text.Location = new Point3d(payload.Value<double?>("x") ?? 0, payload.Value<double?>("y") ?? 0, 0);
            text.TextHeight = payload.Value<double?>("height") ?? 2.5;
        }

        /// <summary>A Table the host cannot build (an AutoCAD error or an unsupported call) falls back to MText.</summary>
        private static bool IsScheduleTableFallbackException(Exception ex) =>
            ex is Autodesk.AutoCAD.Runtime.Exception || ex is NotSupportedException || ex is NotImplementedException;

        /// <summary>The live model-space entity whose LeafEst item_key equals itemKey (ordinal), or ObjectId.Null.</summary>
        private static ObjectId FindLeafestEntityByItemKey(Transaction tr, Database db, string itemKey)
        {
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            // Walks every model-space id in order and returns the first live match, so a
            // duplicated item_key resolves to whichever entity the block table record lists first.
            // Objects that are not entities are read as null.
            foreach (ObjectId id in model)
            {
                // Erased ids are still listed by the block table record, so they are skipped
                // explicitly to keep removed artifacts from matching.
                if (id.IsErased) continue;
                var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (IsLeafestEntity(entity) && string.Equals(ReadLeafestField(entity, "item_key"), itemKey, StringComparison.Ordinal)) return id;
            }
            return ObjectId.Null;
        }

        private static JObject ReadApplyMarker(Transaction tr, Database db)
        {
            string text = ReadNamedObjectsExtensionXrecordString(tr, db, ApplyMarkerDictionaryKey);
            // An absent or blank marker string gives null, meaning no batch has been recorded.
            // Malformed JSON makes DeserializeObject throw.
            return string.IsNullOrWhiteSpace(text) ? null : JsonConvert.DeserializeObject<JObject>(text);
        }

        private static void WriteApplyMarker(Transaction tr, Database db, string batchId, string requestDigest, JToken sequence)
        {
            // The marker always records the state "committed" and a UTC timestamp in round-trip
            // "o" format. A null sequence is stored as JSON null, so the key is present either
            // way.
            var marker = new JObject
            {
                ["batch_id"] = batchId, ["request_digest"] = requestDigest, ["sequence"] = sequence ?? JValue.CreateNull(),
                ["state"] = "committed", ["committed_utc"] = DateTime.UtcNow.ToString("o")
            };
            // The marker is stored as compact JSON text in the named objects dictionary's
            // extension dictionary, and ReadApplyMarker parses it back from there.
            WriteNamedObjectsExtensionXrecordString(tr, db, ApplyMarkerDictionaryKey, marker.ToString(Formatting.None));
        }

        /// <summary>The marker names this batch but carries another (or no string) request digest.</summary>
        private static bool IsConflictingApplyMarkerRequestDigest(JObject marker, string batchId, string requestDigest) =>
            marker != null && string.Equals(marker.Value<string>("batch_id"), batchId, StringComparison.Ordinal)
            && !string.Equals(GetApplyMarkerRequestDigest(marker), requestDigest, StringComparison.Ordinal);

        private static bool IsMatchingCommittedApplyMarker(JObject marker, string batchId, string requestDigest) =>
            marker != null && string.Equals(marker.Value<string>("batch_id"), batchId, StringComparison.Ordinal)
            && string.Equals(GetApplyMarkerRequestDigest(marker), requestDigest, StringComparison.Ordinal)
            && string.Equals(marker.Value<string>("state"), "committed", StringComparison.Ordinal);

        /// <summary>
        /// Converts value to the type of target's public property or field name (ignoring case),
        /// without setting it; an unknown member or a value of the wrong shape throws.
        /// </summary>
        private static object ConvertForReflectedMember(object target, string name, JToken value)
        {
            var t = target.GetType();
            // A property is looked up first, and a field only when no property matches. When both
            // exist under the same name, the property's type wins.
            var prop = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            var field = prop == null ? t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase) : null;
            var type = prop?.PropertyType ?? field?.FieldType ?? throw new InvalidOperationException("unknown member: " + name);
            // A missing or JSON-null token converts to null without a type check. Any conversion
            // failure is rethrown as InvalidOperationException carrying the member name and the
            // original message.
            try { return value == null || value.Type == JTokenType.Null ? null : value.ToObject(type); }
            catch (Exception ex) { throw new InvalidOperationException("invalid value for " + name + ": " + ex.Message); }
        }

        private static void ValidateAllowedEntityPropertyName(string property)
        {
            // The allow-list check comes before any reflection, so a disallowed name is rejected
            // before the entity is inspected. The message lists every allowed name. A null
            // property is checked as "".
            if (!AllowedEntityPropertyNames.Contains(property ?? ""))
                throw new InvalidOperationException("set_entity_property: property not allowed: " + property
                    + " (allowed: " + string.Join(", ", AllowedEntityPropertyNames) + ")");
        }

        /// <summary>Color and ColorIndex take an ACI number, Transparency an alpha 0-255; the others convert to the property's type.</summary>
        private static object ConvertForEntityProperty(Entity entity, string property, JToken value)
        {
            // The lookup ignores case, so "layer" finds Layer. A name that passes the allow-list
            // but does not exist on this entity's type is reported with the type's name.
            var prop = entity.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase)
                ?? throw new InvalidOperationException("set_entity_property: " + entity.GetType().Name + " has no " + property);
            try
            {
                if (prop.PropertyType == typeof(Autodesk.AutoCAD.Colors.Color))
                    return Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, value.Value<short>());
                if (prop.PropertyType == typeof(Autodesk.AutoCAD.Colors.Transparency))
                    return new Autodesk.AutoCAD.Colors.Transparency(value.Value<byte>());
                // Every other property converts through Json.NET to the property's declared type.
                // Conversion errors below are rewrapped with the property name.
                return value.ToObject(prop.PropertyType);
            }
            catch (Exception ex) { throw new InvalidOperationException("set_entity_property: invalid value for " + property + ": " + ex.Message); }
        }

        private static void SetEntityPropertyValue(Transaction tr, Database db, Entity entity, string property, JToken value)
        {
            ValidateAllowedEntityPropertyName(property);
            object converted = ConvertForEntityProperty(entity, property, value);
            // Conversion runs before this check, so the Layer value is already a string. A name
            // missing from the layer table is rejected with a layer-not-found message, and the
            // property is not set.
            if (string.Equals(property, "Layer", StringComparison.OrdinalIgnoreCase)
                && !((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead)).Has((string)converted))
                throw new InvalidOperationException("set_entity_property: layer not found: " + converted);
            // The same case-insensitive lookup that ConvertForEntityProperty resolved is repeated
            // here to write the converted value. The entity must already be open in a state that
            // allows the write.
            entity.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase).SetValue(entity, converted);
        }

        /// <summary>The defaults' ElectricalZones list; with create, a missing list is made and stored, otherwise null.</summary>
        private static IList GetElectricalZonesList(object defaults, bool create)
        {
            var t = defaults.GetType();
            var prop = t.GetProperty("ElectricalZones", BindingFlags.Instance | BindingFlags.Public);
            var field = prop == null ? t.GetField("ElectricalZones", BindingFlags.Instance | BindingFlags.Public) : null;
            // The property is preferred over a field. A defaults object with neither is reported
            // as missing ElectricalZones, even when create is false.
            if (prop == null && field == null) throw new InvalidOperationException("DrawingPropertiesJson.ElectricalZones missing");
            var list = (prop != null ? prop.GetValue(defaults) : field.GetValue(defaults)) as IList;
            // With create false, a missing list returns null and the defaults object is left
            // unchanged.
            if (list != null || !create) return list;
            // The new list is an instance of the member's declared type, so that type needs a
            // public parameterless constructor. The list is stored back on the defaults object
            // before it is returned.
            list = (IList)Activator.CreateInstance(prop?.PropertyType ?? field.FieldType);
            if (prop != null) prop.SetValue(defaults, list); else field.SetValue(defaults, list);
            return list;
        }

        /// <summary>The first zone whose name equals name, ignoring case; index is its position or -1.</summary>
        private static object FindElectricalZone(IList zones, string name, out int index)
        {
            // The out index doubles as the loop counter. A null zones list skips the loop, and
            // both a null list and no match give -1 with a null result.
            for (index = 0; zones != null && index < zones.Count; index++)
                if (string.Equals(GetZoneName(zones[index]), name, StringComparison.OrdinalIgnoreCase)) return zones[index];
            index = -1;
            return null;
        }

        private static string GetZoneName(object zone)
        {
            if (zone == null) return null;
            var t = zone.GetType();
            // Name is read from a property first, then from a field. A non-string value, or a zone
            // with neither member, gives null.
            return (t.GetProperty("Name")?.GetValue(zone) ?? t.GetField("Name")?.GetValue(zone)) as string;
        }

        /// <summary>Replaces the zone's PanelHandles with the non-blank handles given, trimmed and upper-cased.</summary>
        private static void SetZonePanelHandles(object zone, JArray panels)
        {
            // A null token is passed on as a null string. Handles whose normalised form is empty
            // are dropped, so the stored array may be shorter than the input.
            var handles = new JArray(panels.Select(p => UpperHandle(p?.ToString())).Where(h => h.Length > 0));
            // The whole PanelHandles value is replaced rather than merged, so handles not in the
            // request are removed.
            SetReflectedMemberStrict(zone, "PanelHandles", handles);
        }

        /// <summary>
        /// Panel groups: model-space block references carrying a LEAF-PANELGROUP record. A group
        /// that cannot be read is counted in skipped, with at most 25 warnings.
        /// </summary>
        private static object ReadPanelGroups()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                // Error results carry "ok": false, while a successful result has no "ok" key at
                // all.
                if (doc == null) return new JObject { ["ok"] = false, ["error"] = "no active document" };
                var groups = new JArray();
                var warnings = new JArray();
                int skipped = 0;
                using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var blocks = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    var model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                    // Every model-space object is opened, and only block references are examined
                    // further.
                    foreach (ObjectId id in model)
                    {
                        var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (br == null) continue;
                        try
                        {
                            // A null result means this block reference is not a panel group, and
                            // it is skipped without being counted.
                            var data = TryReadPanelGroupJsonObject(tr, br);
                            if (data == null) continue;
                            groups.Add(new JObject
                            {
                                ["groupBlockHandle"] = br.Handle.ToString().ToUpperInvariant(),
                                ["blockName"] = br.Name,
                                ["layer"] = br.Layer,
                                ["panelHandles"] = PanelHandlesArrayFromToken(data["PanelHandlesList"]),
                                ["panelAssignments"] = PanelAssignmentsObjectFromToken(data["PanelAssignments"]),
                                ["usesInBlockPanelRefs"] = data.Value<bool?>("UsesInBlockPanelRefs") == true
                            });
                        }
                        catch (Exception ex)
                        {
                            // Each failing group adds to skipped, but only the first 25 messages
                            // are kept. Thirty failures therefore give "skipped": 30 alongside 25
                            // warnings. Every failure is still logged.
                            skipped++;
                            string warn = "panel group " + br.Handle + ": " + ex.GetType().Name + ": " + ex.Message;
                            LogBTHost(doc, "[read_panel_groups] skipped " + warn);
                            if (warnings.Count < 25) warnings.Add(warn);
                        }
                    }
                    // Nothing is modified here, and committing simply ends the read-only
                    // transaction.
                    tr.Commit();
                }
                return new JObject { ["groups"] = groups, ["count"] = groups.Count, ["skipped"] = skipped, ["warnings"] = warnings };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>The stored DrawingPropertiesJson (LEAF-PROPERTIES), as JSON under "values".</summary>
        private static object GetDrawingProperties()
        {
            try
            {
                var doc = RequireActiveDocument();
                using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    // The defaults object is serialised to JSON through its public members, so the
                    // result shows whatever DrawingPropertiesJson exposes.
                    var values = JObject.FromObject(ReadDrawingPropertiesDefaults(tr, doc.Database));
                    tr.Commit();
                    return new JObject { ["values"] = values };
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>The plug-in's Properties.Settings.Default: every readable setting declared by the settings class.</summary>
        private static object GetSettings()
        {
            try
            {
                // The settings class is found by name in the plug-in assembly. A missing assembly
                // or type is reported as "plugin assembly not loaded".
                Type settingsType = FindPluginAssembly()?.GetType("ObteVio.Properties.Settings");
                if (settingsType == null) return new JObject { ["ok"] = false, ["error"] = "plugin assembly not loaded" };
                object settings = settingsType.GetProperty("Default", BindingFlags.Public | BindingFlags.Static)?.GetValue(null, null)
                    ?? throw new InvalidOperationException("Settings.Default is null");
                var values = new JObject();
                // DeclaredOnly keeps properties inherited from the settings base class out of the
                // result, and the index-parameter check drops indexers. Each remaining readable
                // property is converted with ToJToken under its own name.
                foreach (var p in settingsType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (p.CanRead && p.GetIndexParameters().Length == 0) values[p.Name] = ToJToken(p.GetValue(settings, null));
                return new JObject { ["values"] = values };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private static object ListLayers()
        {
            // Unlike ReadPanelGroups, this read op has no catch, so a missing document or a read
            // failure reaches the caller as an exception.
            var doc = RequireActiveDocument();
            var layers = new JArray();
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var table = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in table)
                {
                    var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    layers.Add(new JObject
                    {
                        ["name"] = layer.Name, ["color_index"] = layer.Color.ColorIndex, ["off"] = layer.IsOff,
                        ["frozen"] = layer.IsFrozen, ["locked"] = layer.IsLocked, ["current"] = id == doc.Database.Clayer
                    });
                }
                tr.Commit();
            }
            return new JObject { ["layers"] = layers, ["count"] = layers.Count };
        }

        /// <summary>Handles of the model-space block references on the layer (default: the plug-in's ModuleLayer setting).</summary>
        private static object ListPanelHandles(string layer)
        {
            // A blank layer argument falls back to the plug-in's ModuleLayer setting. The result
            // echoes whichever layer was actually used.
            layer = string.IsNullOrWhiteSpace(layer) ? TryResolvePluginSettingString("ModuleLayer") : layer;
            if (string.IsNullOrWhiteSpace(layer))
                throw new InvalidOperationException("list_panel_handles: 'layer' not given and the plug-in's ModuleLayer setting is not available");
            var doc = RequireActiveDocument();
            var handles = new JArray();
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var blocks = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                var model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in model)
                    if (tr.GetObject(id, OpenMode.ForRead) is BlockReference br && string.Equals(br.Layer, layer, StringComparison.OrdinalIgnoreCase))
                        handles.Add(br.Handle.ToString().ToUpperInvariant());
                tr.Commit();
            }
            return new JObject { ["layer"] = layer, ["handles"] = handles, ["count"] = handles.Count };
        }

        private static object GetEntityProperty(string handle, string property)
        {
            var doc = RequireActiveDocument();
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var entity = GetEntityByHandle(tr, doc.Database, handle, false);
                bool ok = TryReadEntityProperty(entity, property, out object value, out string error);
                tr.Commit();
                // A property that cannot be read gives an "ok": false result that includes the
                // reader's error. Failures to find the entity come from GetEntityByHandle and are
                // not caught here.
                if (!ok) return new JObject { ["ok"] = false, ["handle"] = UpperHandle(handle), ["property"] = property, ["error"] = error };
                return new JObject { ["handle"] = UpperHandle(handle), ["property"] = property, ["value"] = ToJToken(value) };
            }
        }

        private static object GetEntityBounds(string handle)
        {
            var doc = RequireActiveDocument();
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                // Unlike EntityDetail, a failure to compute extents is not caught here, so it
                // reaches the caller.
                var extents = GetEntityByHandle(tr, doc.Database, handle, false).GeometricExtents;
                tr.Commit();
                return new JObject { ["handle"] = UpperHandle(handle), ["min"] = PointToJObject(extents.MinPoint), ["max"] = PointToJObject(extents.MaxPoint) };
            }
        }

        /// <summary>One application's XData as a flat list, or every application's, keyed by name.</summary>
        private static object ReadEntityXData(string handle, string appName)
        {
            var doc = RequireActiveDocument();
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var entity = GetEntityByHandle(tr, doc.Database, handle, false);
                JToken xdata;
                // With an app name, the result is that application's entries, or JSON null when it
                // has none. Without one, the result is an object keyed by application, and an
                // empty object means the entity carries no XData.
                if (!string.IsNullOrEmpty(appName))
                {
                    var rb = entity.GetXDataForApplication(appName);
                    xdata = rb == null ? JValue.CreateNull() : EncodeXDataPayload(rb);
                }
                else xdata = entity.XData == null ? new JObject() : EncodeAllXData(entity.XData);
                tr.Commit();
                return new JObject { ["handle"] = UpperHandle(handle), ["app_name"] = appName, ["xdata"] = xdata };
            }
        }

        /// <summary>One entity: type, layer, colour, extents, its XData, and the readable entity properties.</summary>
        private static object EntityDetail(string handle)
        {
            var doc = RequireActiveDocument();
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var entity = GetEntityByHandle(tr, doc.Database, handle, false);
                var detail = new JObject
                {
                    ["handle"] = entity.Handle.ToString().ToUpperInvariant(), ["type"] = entity.GetType().Name,
                    ["layer"] = entity.Layer, ["color_index"] = entity.ColorIndex, ["linetype"] = entity.Linetype
                };
                // Some entities have no extents. For them the "bbox" key is left out instead of
                // failing the whole detail.
                try { var e = entity.GeometricExtents; detail["bbox"] = new JObject { ["min"] = PointToJObject(e.MinPoint), ["max"] = PointToJObject(e.MaxPoint) }; }
                catch { }
                var properties = new JObject();
                // These lower-case names are probed on every entity, and only the reads that
                // succeed appear. A line might list length but not area, and a block reference
                // might list position and blockname.
                foreach (var name in new[] { "length", "area", "position", "closed", "blockname" })
                    if (TryReadEntityProperty(entity, name, out object value, out _)) properties[name] = ToJToken(value);
                detail["properties"] = properties;
                detail["xdata"] = entity.XData == null ? new JObject() : EncodeAllXData(entity.XData);
                tr.Commit();
                return detail;
            }
        }

        /// <summary>The view as the screen shows it: centre, height and width in drawing units, twist, and pixels.</summary>
        private static object ViewportTransform()
        {
            if (Application.DocumentManager.MdiActiveDocument == null) throw new InvalidOperationException("no active document");
            // VIEWSIZE is the view height in drawing units. The width is derived from the screen's
            // pixel aspect ratio.
            var center = AsXYZ(Application.GetSystemVariable("VIEWCTR"));
            double height = Convert.ToDouble(Application.GetSystemVariable("VIEWSIZE"));
            double twist = Convert.ToDouble(Application.GetSystemVariable("VIEWTWIST"));
            var screen = AsXYZ(Application.GetSystemVariable("SCREENSIZE"));
            // A zero pixel height would make the width and the units per pixel divide by zero, so
            // a non-positive screen size is rejected.
            if (screen[0] <= 0 || screen[1] <= 0) throw new InvalidOperationException("viewport_transform: invalid SCREENSIZE");
            // For example, VIEWSIZE 100 on a 1600 by 800 screen gives width 200 and 0.125 units
            // per pixel. Twist is passed through as read and is not applied to the width or the
            // scale.
            return new JObject
            {
                ["center"] = new JArray(center[0], center[1], center[2]), ["height"] = height, ["width"] = height * screen[0] / screen[1],
                ["twist"] = twist, ["resolution_px"] = new JArray((int)screen[0], (int)screen[1]), ["units_per_pixel"] = height / screen[1]
            };
        }

        /// <summary>The world point under a screen pixel, and the entities whose extents hold it (within 3 pixels).</summary>
        private static object PointAt(int screenX, int screenY)
        {
            // The screen-to-world conversion is delegated to ScreenToWorldView, and only its
            // world_x and world_y values are used.
            var world = (JObject)ScreenToWorldView(screenX, screenY);
            double x = world.Value<double>("world_x"), y = world.Value<double>("world_y");
            var screen = AsXYZ(Application.GetSystemVariable("SCREENSIZE"));
            // Three pixels converted to drawing units. With VIEWSIZE 100 and a screen 800 pixels
            // high, that is 3 * 100 / 800 = 0.375.
            double tolerance = 3 * Convert.ToDouble(Application.GetSystemVariable("VIEWSIZE")) / screen[1];
            var doc = RequireActiveDocument();
            var hits = new JArray();
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var blocks = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                var model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in model)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity entity)) continue;
                    Extents3d e;
                    // Entities whose extents cannot be computed are skipped rather than failing
                    // the search.
                    try { e = entity.GeometricExtents; } catch { continue; }
                    // The test uses the axis-aligned extents box grown by the tolerance, so a hit
                    // means the point lies near the box, not necessarily on the geometry. Z is
                    // ignored.
                    if (x >= e.MinPoint.X - tolerance && x <= e.MaxPoint.X + tolerance && y >= e.MinPoint.Y - tolerance && y <= e.MaxPoint.Y + tolerance)
                        hits.Add(new JObject { ["handle"] = entity.Handle.ToString().ToUpperInvariant(), ["type"] = entity.GetType().Name, ["layer"] = entity.Layer });
                }
                tr.Commit();
            }
            return new JObject { ["screen_x"] = screenX, ["screen_y"] = screenY, ["world_x"] = x, ["world_y"] = y, ["entities"] = hits };
        }

        /// <summary>Saves a copy of the drawing in the given DWG release (2000 to 2018; default 2018).</summary>
        private static object DumpDwgAs(string path, string version)
        {
            // The copy is written to this path. The drawing's own file on disk is not the target
            // of this call.
            if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("dump_dwg: 'path' is required");
            DwgVersion dwg;
            // The version string must be exactly one of these six release years. Any other value,
            // including null, throws.
            switch (version)
            {
                case "2000": dwg = DwgVersion.AC1015; break;
                case "2004": dwg = DwgVersion.AC1800; break;
                case "2007": dwg = DwgVersion.AC1021; break;
                case "2010": dwg = DwgVersion.AC1024; break;
                case "2013": dwg = DwgVersion.AC1027; break;
                case "2018": dwg = DwgVersion.AC1032; break;
                default: throw new InvalidOperationException("dump_dwg: unsupported version " + version);
            }
            var doc = RequireActiveDocument();
            // The document is locked for the SaveAs write, and the lock is released as soon as the
            // save finishes.
            using (doc.LockDocument()) doc.Database.SaveAs(path, dwg);
            return new { path, version };
        }

        /// <summary>
        /// A block the plug-in could not read as a device is still a device when its name says so
        /// or its LEAF XData has the device layout: app name, the L2 flag ("L2" or empty), a
        /// one-character type key, then a 16-bit integer (FixedL2InverterMetadata.Write in
        /// ObteVio2024/FixedL2InverterMetadata.cs).
        /// </summary>
        private static class RooftopReceiptLogic
        {
            /// <summary>
            /// Accepts the block when it is recognised by name. Otherwise the first four XData
            /// entries must match the layout: an application name, "L2" or "", a one-character
            /// string, then a 16-bit integer.
            /// </summary>
            internal static bool IsRecognizedDevice(bool recognizedByName, short[] codes, object[] values)
            {
                if (recognizedByName) return true;
                // Fewer than four codes or values means the layout cannot be present. Entries
                // beyond the fourth are ignored.
                if (codes == null || values == null || codes.Length < 4 || values.Length < 4) return false;
                // For example, values ["LEAF","L2","X",5] with the matching codes pass. Changing
                // the second value to "L3", or the third to "XY", fails. The application name's
                // value itself is not compared.
                return codes[0] == (short)DxfCode.ExtendedDataRegAppName
                    && codes[1] == (short)DxfCode.ExtendedDataAsciiString && (values[1] as string == "L2" || values[1] as string == "")
                    && codes[2] == (short)DxfCode.ExtendedDataAsciiString && (values[2] as string)?.Length == 1
                    && codes[3] == (short)DxfCode.ExtendedDataInteger16;
            }
        }
    }
}
