/*
 * Reads solar-layout data stored in an AutoCAD drawing (JSON in an Xrecord, JSON attached to block
 * references, and cable extended data), normalizes it, and works out string and inverter numbers
 * from circuit labels. ReadPanelStringNumbers builds a map from panel handle to string number, and
 * ResolveStringNumber checks that map before falling back to parsing the circuit text. The
 * scanning methods use a transaction the caller opens and owns. Smaller helpers read entity
 * properties by name and turn the values into JSON. AddElectricalZone reaches plugin types through
 * reflection under a document lock, saves the new zone, and then tries to refresh and select it in
 * the palette.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Path = System.IO.Path;
using Exception = System.Exception;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        /// <summary>
        /// Turns a token into an array of trimmed, upper-case handle strings. A token that is not a
        /// JArray gives an empty array, and blank or null items are dropped. For example, [" 1a ",
        /// null, "2B"] becomes ["1A","2B"].
        /// </summary>
        static JArray PanelHandlesArrayFromToken(JToken token)
        {
            var result = new JArray();
            if (token is JArray values)
                foreach (var item in values)
                {
                    var handle = UpperHandle(item?.ToString());
                    if (!string.IsNullOrWhiteSpace(handle))
                        result.Add(handle);
                }
            return result;
        }
        /// <summary>
        /// Copies each object-valued property into a new object with exactly three integer fields.
        /// PascalCase keys win over snake_case keys, and a key that is absent defaults to 0. For
        /// example, {"3":{"string_number":5}} becomes
        /// {"3":{"L2Number":0,"StringNumber":5,"Seq":0}}. Properties whose values are not objects
        /// are skipped, and a token that is not an object gives an empty result.
        /// </summary>
        static JObject PanelAssignmentsObjectFromToken(JToken token)
        {
            var result = new JObject();
            if (token is JObject values)
                foreach (var prop in values.Properties())
                    if (prop.Value is JObject assignment)
                        result[prop.Name] = new JObject
                        {
                            ["L2Number"] = assignment.Value<int?>("L2Number") ?? assignment.Value<int?>("l2_number") ?? 0,
                            ["StringNumber"] = assignment.Value<int?>("StringNumber") ?? assignment.Value<int?>("string_number") ?? 0,
                            ["Seq"] = assignment.Value<int?>("Seq") ?? assignment.Value<int?>("seq") ?? 0
                        };
            return result;
        }
        /// <summary>
        /// Reads a map from panel index to L1 value out of an Xrecord kept in the extension
        /// dictionary of the named-objects dictionary. If any link in that chain is missing, or the
        /// payload is blank, it returns an empty map rather than failing.
        /// </summary>
        static Dictionary<int, int> ReadCombinerStringL1Assignments(Transaction tr, Database db)
        {
            var result = new Dictionary<int, int>();
            try
            {
                var named = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                if (named == null || named.ExtensionDictionary == ObjectId.Null)
                    return result;
                var extension = tr.GetObject(named.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                if (extension == null || !extension.Contains(CombinerStringL1DictionaryKey))
                    return result;
                var record = tr.GetObject(extension.GetAt(CombinerStringL1DictionaryKey), OpenMode.ForRead) as Xrecord;
                TypedValue[] values = record?.Data?.AsArray();
                // The payload is read from the first typed value of the Xrecord, and the index is
                // passed by reference to the chunk reader.
                int index = 0;
                var payload = ReadChunkedString(values, ref index);
                if (string.IsNullOrWhiteSpace(payload))
                    return result;
                var root = JsonConvert.DeserializeObject<JObject>(payload);
                var assignments = root?["Assignments"] as JObject;
                if (assignments == null)
                    return result;
                // Property names that are not integers are ignored, so the map holds only numeric
                // panel indexes.
                foreach (var prop in assignments.Properties())
                    if (int.TryParse(prop.Name, out var panelIndex))
                        result[panelIndex] = prop.Value.Value<int>();
            }
            catch (Exception ex)
            {
                // Any failure, whether in the lookup or in JSON parsing, is wrapped with context
                // so the caller sees which store failed.
                throw new InvalidOperationException("combinerL1 store read failed", ex);
            }
            return result;
        }
        /// <summary>
        /// Walks every block reference in model space and builds a map from panel handle to
        /// positive string number. The map's keys compare case-insensitively. A block that fails to
        /// parse is skipped so the rest of the scan goes on; only failures outside the per-block
        /// loop are rethrown, wrapped.
        /// </summary>
        static Dictionary<string, int> ReadPanelStringNumbers(Transaction tr, Database db)
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = bt == null ? null : tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                if (ms == null) return result;
                foreach (ObjectId id in ms)
                {
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null) continue;
                    try
                    {
                        var data = TryReadPanelGroupJsonObject(tr, br);
                        if (data == null) continue;
                        // The handles come back upper-cased from PanelHandlesArrayFromToken, so
                        // the assignment indexes below refer to positions in this cleaned list,
                        // with blank entries already removed.
                        var handles = PanelHandlesArrayFromToken(data["PanelHandlesList"]).Select(h => h.ToString()).ToList();
                        var assignments = PanelAssignmentsObjectFromToken(data["PanelAssignments"]);
                        bool referencesProxyOwned = data.Value<bool?>("UsesInBlockPanelRefs") == true;
                        foreach (var prop in assignments.Properties())
                        {
                            if (!int.TryParse(prop.Name, out int idx)) continue;
                            int stringNumber = prop.Value.Value<int?>("StringNumber") ?? 0;
                            // A string number of zero or below means the panel has no string
                            // assigned, so it is not recorded.
                            if (stringNumber <= 0) continue;
                            // An index inside the handle list maps to that handle. When the group
                            // uses in-block panel references and lists one handle, an out-of-range
                            // index gets a composite key instead: handle "A1" with index 4 becomes
                            // "A1:4". Any other index is dropped. A later block that lists the
                            // same handle overwrites the earlier value.
                            if (idx >= 0 && idx < handles.Count)
                                result[handles[idx]] = stringNumber;
                            else if (referencesProxyOwned && handles.Count == 1)
                                result[handles[0] + ":" + idx] = stringNumber;
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("panel string-number scan failed", ex);
            }
            return result;
        }
        /// <summary>
        /// Matches the cable kind case-insensitively and returns the canonical spelling, so "start
        /// homerun" becomes "Start Homerun". Any other text gives null, which callers treat as not
        /// a cable.
        /// </summary>
        static string CanonicalizeCableWhich(string which)
        {
            if (string.Equals(which, "String", StringComparison.OrdinalIgnoreCase)) return "String";
            if (string.Equals(which, "Start Homerun", StringComparison.OrdinalIgnoreCase)) return "Start Homerun";
            if (string.Equals(which, "End Homerun", StringComparison.OrdinalIgnoreCase)) return "End Homerun";
            if (string.Equals(which, "Feeder", StringComparison.OrdinalIgnoreCase)) return "Feeder";
            return null;
        }
        /// <summary>
        /// Expects at least five values with these exact type codes: app name, kind, circuit, and
        /// two handles. An optional circuit-text handle sits at position 5 and a panel list starts
        /// at position 7; position 6 is not inspected. On any mismatch it returns false and the out
        /// value stays null.
        /// </summary>
        static bool TryReadLeafCableXData(ResultBuffer rb, out CableXDataRead cable)
        {
            cable = null;
            TypedValue[] xd = rb?.AsArray();
            if (xd == null || xd.Length < 5) return false;
            if (xd[0].TypeCode != (short)DxfCode.ExtendedDataRegAppName ||
                xd[1].TypeCode != (short)DxfCode.ExtendedDataAsciiString ||
                xd[2].TypeCode != (short)DxfCode.ExtendedDataAsciiString ||
                xd[3].TypeCode != (short)DxfCode.ExtendedDataHandle ||
                xd[4].TypeCode != (short)DxfCode.ExtendedDataHandle) return false;
            string which = CanonicalizeCableWhich(xd[1].Value?.ToString());
            if (which == null) return false;
            cable = new CableXDataRead
            {
                Which = which,
                Circuit = xd[2].Value?.ToString() ?? ""
                ,
                CircuitTextHandle = xd.Length >= 6 && xd[5].TypeCode == (short)DxfCode.ExtendedDataHandle
                    ? xd[5].Value?.ToString() ?? ""
                    : ""
            };
            // The panel list may be a plain comma-separated string or a chunked one. The values
            // "NA" and blank both mean no panels. Each piece is trimmed, and empty pieces between
            // commas are skipped.
            if (xd.Length >= 8 && xd[7].TypeCode == (short)DxfCode.ExtendedDataAsciiString)
            {
                string panels = ReadPanelHandlesCsv(xd, 7);
                if (!string.IsNullOrWhiteSpace(panels) && !string.Equals(panels, "NA", StringComparison.OrdinalIgnoreCase))
                    foreach (string handle in panels.Split(new[] { ',' }))
                        if (!string.IsNullOrWhiteSpace(handle))
                            cable.PanelHandles.Add(handle.Trim());
            }
            return true;
        }
        /// <summary>
        /// Returns the value at the given index as it stands, unless it begins with the chunk
        /// marker. In that case the marker is followed by a chunk count, and that many following
        /// ASCII-string values are joined together. For example, the marker followed by 2, then
        /// "A1,B2," and "C3", gives "A1,B2,C3". A count that is not a number, or is zero or below,
        /// gives "". Reading stops early at a value that is not a string or at the end of the
        /// array.
        /// </summary>
        static string ReadPanelHandlesCsv(TypedValue[] values, int panelIndex)
        {
            if (values == null || panelIndex < 0 || panelIndex >= values.Length)
                return "";
            string current = values[panelIndex].Value?.ToString() ?? "";
            if (!current.StartsWith(PanelHandlesChunkMarker, StringComparison.Ordinal))
                return current;
            if (!int.TryParse(current.Substring(PanelHandlesChunkMarker.Length), out int chunkCount) || chunkCount <= 0)
                return "";
            var sb = new System.Text.StringBuilder();
            for (int i = panelIndex + 1, read = 0; read < chunkCount && i < values.Length; read++, i++)
            {
                if (values[i].TypeCode != (short)DxfCode.ExtendedDataAsciiString)
                    break;
                sb.Append(values[i].Value?.ToString() ?? "");
            }
            return sb.ToString();
        }
        /// <summary>
        /// The first handle, in list order, that has a positive number in the map decides the
        /// result. Only when no handle matches is the circuit label parsed.
        /// </summary>
        static int? ResolveStringNumber(string circuit, JArray panelHandles, Dictionary<string, int> stringNumberByPanelHandle)
        {
            if (panelHandles != null && stringNumberByPanelHandle != null)
                foreach (var tok in panelHandles)
                {
                    string handle = tok?.ToString();
                    if (!string.IsNullOrWhiteSpace(handle) && stringNumberByPanelHandle.TryGetValue(handle, out int number) && number > 0)
                        return number;
                }
            return TryParseLeadingStringNumber(circuit);
        }
        /// <summary>
        /// Takes the first run of digits before any slash. "S12/3" gives 12, "12A" gives 12, and
        /// "/5" gives null. A zero, or a run of digits too long for an int, also gives null.
        /// </summary>
        static int? TryParseLeadingStringNumber(string circuit)
        {
            if (string.IsNullOrWhiteSpace(circuit))
                return null;
            string text = circuit.Trim();
            int slash = text.IndexOf('/');
            int end = slash >= 0 ? slash : text.Length;
            int start = 0;
            while (start < end && !char.IsDigit(text[start])) start++;
            if (start >= end)
                return null;
            int stop = start;
            while (stop < end && char.IsDigit(text[stop])) stop++;
            if (int.TryParse(text.Substring(start, stop - start), out int number) && number > 0)
                return number;
            return null;
        }
        /// <summary>
        /// Takes the first run of digits after the first slash. "S12/INV3" gives 3, while "12/" and
        /// "12" both give null. As with the string number, zero gives null.
        /// </summary>
        static int? TryParseInverterNumber(string circuit)
        {
            if (string.IsNullOrWhiteSpace(circuit))
                return null;
            string text = circuit.Trim();
            int slash = text.IndexOf('/');
            if (slash < 0 || slash + 1 >= text.Length)
                return null;
            int start = slash + 1;
            while (start < text.Length && !char.IsDigit(text[start])) start++;
            if (start >= text.Length)
                return null;
            int stop = start;
            while (stop < text.Length && char.IsDigit(text[stop])) stop++;
            if (int.TryParse(text.Substring(start, stop - start), out int number) && number > 0)
                return number;
            return null;
        }
        /// <summary>
        /// Reads a value from the plugin's settings singleton by reflection. It first tries a
        /// readable, non-indexed property of that name (matched case-insensitively), then falls
        /// back to a string-keyed indexer named Item. Any reflection or lookup error gives null.
        /// </summary>
        static string TryResolvePluginSettingString(string name)
        {
            try
            {
                Type settingsType = FindPluginAssembly()?.GetType("ObteVio.Properties.Settings");
                object defaultObj = settingsType?.GetProperty("Default", BindingFlags.Public | BindingFlags.Static)?.GetValue(null, null);
                if (defaultObj == null)
                    return null;
                PropertyInfo prop = defaultObj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop != null && prop.CanRead && prop.GetIndexParameters().Length == 0)
                    return prop.GetValue(defaultObj, null)?.ToString();
                PropertyInfo item = defaultObj.GetType().GetProperty("Item", BindingFlags.Public | BindingFlags.Instance, null, typeof(object), new[] { typeof(string) }, null);
                return item?.GetValue(defaultObj, new object[] { name })?.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Parses the text as hexadecimal, so "1A3" gives handle value 419. Null or text that is
        /// not hex throws inside the try block and is reported as false, with a default handle.
        /// </summary>
        static bool TryParseHandle(string handleText, out Handle handle)
        {
            handle = default;
            try
            {
                handle = new Handle(Convert.ToInt64(handleText.Trim(), 16));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Null becomes "", so callers can compare handles without null checks.
        /// </summary>
        static string UpperHandle(string handle) => (handle ?? "").Trim().ToUpperInvariant();

        /// <summary>
        /// Errors from the editor are swallowed so that logging never interrupts the command that
        /// logs.
        /// </summary>
        static void LogBTHost(Document doc, string message)
        {
            try
            {
                doc?.Editor?.WriteMessage("\n[BTHost] " + message + "\n");
            }
            catch { }
        }
        /// <summary>
        /// Property names are trimmed and matched case-insensitively. Length is the arc-length
        /// difference between the start and end parameters, so it works for any Curve, not only
        /// lines. Area, position and closed are read by reflection, so they work on any entity type
        /// that exposes them.
        /// </summary>
        static bool TryReadEntityProperty(Entity ent, string property, out object value, out string error)
        {
            value = null;
            error = null;
            switch ((property ?? "").Trim().ToLowerInvariant())
            {
                case "layer": value = ent.Layer; return true;
                case "colorindex": value = ent.ColorIndex; return true;
                case "length":
                    var curve = ent as Curve;
                    if (curve == null) { error = "property not supported for " + ent.GetType().Name + ": " + property; return false; }
                    value = curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam);
                    return true;
                case "area": return TryReadReflectedProperty(ent, "Area", out value, out error);
                case "position":
                    // Position is tried first and Location second. Each failed attempt overwrites
                    // the error, so that message is replaced by the generic one below.
                    if (TryReadReflectedProperty(ent, "Position", out value, out error)) return true;
                    if (TryReadReflectedProperty(ent, "Location", out value, out error)) return true;
                    error = "property not supported for " + ent.GetType().Name + ": " + property;
                    return false;
                case "blockname":
                    var block = ent as BlockReference;
                    if (block == null) { error = "property not supported for " + ent.GetType().Name + ": " + property; return false; }
                    value = block.Name;
                    return true;
                case "closed": return TryReadReflectedProperty(ent, "Closed", out value, out error);
                default: error = "unsupported property: " + property; return false;
            }
        }

        /// <summary>
        /// Reads only public, non-indexed instance properties, matched case-insensitively. An
        /// exception thrown by the getter is returned as the error text rather than rethrown.
        /// </summary>
        static bool TryReadReflectedProperty(object target, string property, out object value, out string error)
        {
            value = null;
            error = null;
            PropertyInfo prop = target.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop == null || !prop.CanRead || prop.GetIndexParameters().Length != 0)
            {
                error = "property not supported for " + target.GetType().Name + ": " + property;
                return false;
            }
            try
            {
                value = prop.GetValue(target, null);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        static JObject PointToJObject(Point3d pt) => new JObject { ["x"] = pt.X, ["y"] = pt.Y, ["z"] = pt.Z };

        /// <summary>
        /// An ObjectId becomes its handle string, or "0" when the id is invalid, and points become
        /// x/y(/z) objects. Everything else goes through JToken.FromObject. A serialization failure
        /// is embedded as a string value so that one bad property does not fail the whole response.
        /// </summary>
        static JToken ToJToken(object value)
        {
            if (value == null)
                return JValue.CreateNull();
            if (value is ObjectId id)
                return new JValue(id.IsValid ? id.Handle.ToString() : "0");
            if (value is Point3d pt)
                return PointToJObject(pt);
            if (value is Point2d p2)
                return new JObject { ["x"] = p2.X, ["y"] = p2.Y };
            try
            {
                return JToken.FromObject(value);
            }
            catch (Exception ex)
            {
                return new JValue("<serialization error: " + ex.Message + ">");
            }
        }

        /// <summary>
        /// Validates the arguments, finds the plugin types by name, and under the document lock
        /// loads the properties, appends a zone and saves. Only after the save does it refresh the
        /// palette, on a best-effort basis. A failure at that later stage comes back as a warning
        /// in the result, and the saved zone is not rolled back.
        /// </summary>
        static object AddElectricalZone(string zoneName, int colorIndex, JArray panelHandlesJson)
        {
            if (string.IsNullOrEmpty(zoneName)) throw new InvalidOperationException("add_electrical_zone: 'name' is required");
            if (panelHandlesJson == null) throw new InvalidOperationException("add_electrical_zone: 'panel_handles' is required");
            Document liveDoc = Application.DocumentManager.MdiActiveDocument
                ?? throw new InvalidOperationException("no active document");
            // DrawingProperties and ElectricalZone ship in the plugin assembly.
            Type dpType = null, elecZoneType = null;
            // Searches every loaded assembly, because GetType on an assembly that lacks the type
            // returns null. Errors from individual assemblies are ignored, and the loop stops once
            // both types are found.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    if (dpType == null) dpType = assembly.GetType("ObteVio.DrawingProperties");
                    if (elecZoneType == null) elecZoneType = assembly.GetType("ObteVio.ElectricalZone");
                    if (dpType != null && elecZoneType != null) break;
                }
                catch { }
            }
            if (dpType == null) throw new InvalidOperationException("DrawingProperties type not found");
            if (elecZoneType == null) throw new InvalidOperationException("ElectricalZone type not found");

            // Handles are kept as given, apart from dropping empty entries; they are not
            // upper-cased or checked against the drawing.
            var panelHandles = new List<string>();
            foreach (var tok in panelHandlesJson)
            {
                string s = tok?.ToString();
                if (!string.IsNullOrEmpty(s)) panelHandles.Add(s);
            }

            // Load DrawingProperties, add a new ElectricalZone, and save.
            using (liveDoc.LockDocument())
            {
                // A fresh DrawingProperties instance is created, and its Default field supplies
                // the settings object that the zone is added to and that Save writes.
                object dp = Activator.CreateInstance(dpType);
                FieldInfo defaultField = dpType.GetField("Default", BindingFlags.Public | BindingFlags.Instance);
                if (defaultField == null) throw new InvalidOperationException("DrawingProperties.Default field missing");
                object propsObj = defaultField.GetValue(dp);
                if (propsObj == null) throw new InvalidOperationException("DrawingProperties.Default returned null");

                Type propsType = propsObj.GetType();
                // ElectricalZones is looked up first as a field and then as a property, because
                // the member may be declared either way.
                FieldInfo zonesField = propsType.GetField("ElectricalZones", BindingFlags.Public | BindingFlags.Instance);
                IList zonesList = null;
                if (zonesField != null)
                    zonesList = zonesField.GetValue(propsObj) as IList;
                if (zonesList == null)
                {
                    PropertyInfo zonesProp = propsType.GetProperty("ElectricalZones", BindingFlags.Public | BindingFlags.Instance);
                    if (zonesProp != null)
                        zonesList = zonesProp.GetValue(propsObj) as IList;
                }
                // When no list exists, a new List of the zone type is created. It is stored back
                // only through the field form of ElectricalZones.
                if (zonesList == null)
                {
                    var listType = typeof(List<>).MakeGenericType(elecZoneType);
                    zonesList = (IList)Activator.CreateInstance(listType);
                    if (zonesField != null)
                        zonesField.SetValue(propsObj, zonesList);
                }

                object zone = Activator.CreateInstance(elecZoneType);
                Type zt = zone.GetType();
                SetMember(zt, zone, "Name", zoneName);
                SetMember(zt, zone, "ColorIndex", colorIndex);
                // The handle list is assigned to a PanelHandles field when one exists and its type
                // is compatible with IList, and otherwise to a writable property. If neither
                // exists, the zone is saved without handles.
                FieldInfo phField = zt.GetField("PanelHandles", BindingFlags.Public | BindingFlags.Instance);
                if (phField != null && typeof(IList).IsAssignableFrom(phField.FieldType))
                    phField.SetValue(zone, panelHandles);
                else
                {
                    PropertyInfo phProp = zt.GetProperty("PanelHandles", BindingFlags.Public | BindingFlags.Instance);
                    if (phProp != null && phProp.CanWrite) phProp.SetValue(zone, panelHandles);
                }
                zonesList.Add(zone);

                // Save must take no parameters. Its absence throws after the zone has already been
                // added to the in-memory list.
                MethodInfo saveMethod = dpType.GetMethod("Save", Type.EmptyTypes);
                if (saveMethod == null) throw new InvalidOperationException("DrawingProperties.Save() method missing");
                saveMethod.Invoke(dp, null);
            }

            // Refresh the palette's Electrical Zones list and select the new zone.
            bool selected = false;
            // Treats the first palette step as the electrical step: it activates that step, reads
            // its private zone ListView, and selects the item whose name matches the new zone.
            try
            {
                Type ctrlType = FindPluginAssembly()
                    ?.GetType("ObteVio.Palette.PaletteController");
                object ctrl = ctrlType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)
                    ?.GetValue(null, null);
                object stepsObj = ctrl?.GetType().GetProperty("Steps")?.GetValue(ctrl, null);
                if (stepsObj is System.Collections.IList stepsList && stepsList.Count > 0)
                {
                    object elecStep = stepsList[0];
                    Type elecStepType = elecStep.GetType();
                    elecStepType.GetMethod("Activate", BindingFlags.Public | BindingFlags.Instance)
                        ?.Invoke(elecStep, null);
                    var listField = elecStepType.GetField("_elecZoneList", BindingFlags.NonPublic | BindingFlags.Instance);
                    var lv = listField != null
                        ? listField.GetValue(elecStep) as System.Windows.Forms.ListView
                        : null;
                    if (lv != null && lv.Items.Count > 0)
                    {
                        foreach (System.Windows.Forms.ListViewItem item in lv.Items)
                        {
                            object tag = item.Tag;
                            if (tag == null) continue;
                            Type tagType = tag.GetType();
                            FieldInfo nameField = tagType.GetField("Name", BindingFlags.Public | BindingFlags.Instance);
                            string tagName = nameField != null ? (nameField.GetValue(tag) as string) : null;
                            // An item's name comes from its tag's Name field, then from a Name
                            // property, and finally from the item's own text.
                            if (tagName == null)
                            {
                                PropertyInfo nameProp = tagType.GetProperty("Name", BindingFlags.Public | BindingFlags.Instance);
                                if (nameProp != null) tagName = nameProp.GetValue(tag) as string;
                            }
                            if (tagName == null) tagName = item.Text;
                            // The match ignores case, so if two zones differ only in case, the
                            // first item in the list is selected.
                            if (string.Equals(tagName, zoneName, StringComparison.OrdinalIgnoreCase))
                            {
                                lv.SelectedItems.Clear();
                                item.Selected = true;
                                item.Focused = true;
                                lv.GetType().GetEvent("SelectedIndexChanged", BindingFlags.Public | BindingFlags.Instance);
                                // The private selection handler is invoked directly, with the
                                // ListView as sender, so that the step updates its detail view for
                                // the chosen item.
                                MethodInfo onSel = elecStepType.GetMethod("ElecZoneList_SelectedIndexChanged",
                                        BindingFlags.NonPublic | BindingFlags.Instance);
                                if (onSel != null)
                                    onSel.Invoke(elecStep, new object[] { lv, EventArgs.Empty });
                                selected = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The warning result leaves out color_index and selected, but it still confirms
                // that the zone was saved.
                return new JObject
                {
                    ["zone"] = zoneName,
                    ["panels"] = panelHandles.Count,
                    ["warning"] = "step refresh / select failed: " + ex.Message
                };
            }

            // Selected is false when the palette, the step, the list or a matching item could not
            // be found. None of these cases is an error.
            return new JObject
            {
                ["zone"] = zoneName,
                ["panels"] = panelHandles.Count,
                ["color_index"] = colorIndex,
                ["selected"] = selected
            };
        }
    }
}
