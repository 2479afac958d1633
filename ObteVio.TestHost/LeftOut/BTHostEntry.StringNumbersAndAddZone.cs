/*
 * Helpers for a test host running inside AutoCAD. They read string-number and combiner data stored
 * in the drawing, parse cable extended data and circuit labels, read entity properties and turn
 * values into JSON, and add an electrical zone through the plugin. ReadPanelStringNumbers walks
 * model-space block references and normalizes each panel group's JSON with
 * PanelHandlesArrayFromToken and PanelAssignmentsObjectFromToken. The handle-to-string-number map
 * it builds is what ResolveStringNumber consults before falling back to parsing the circuit label.
 * Plugin types, settings and palette members are looked up by name through reflection at run time.
 * AddElectricalZone saves the zone first, then tries to select it in the palette, reporting a
 * palette failure as a warning instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        /// <summary>
        /// Returns a new array of handles trimmed and upper-cased by UpperHandle, with blank
        /// entries dropped. A token that is not a JArray, including null, yields an empty array.
        /// For example ["1a3 ", " "] becomes ["1A3"].
        /// </summary>
        static JArray PanelHandlesArrayFromToken(JToken token)
        {
            JArray result = new JArray();
            JArray array = token as JArray;
            if (array != null)
            {
                foreach (JToken token2 in array)
                {
                    string str = UpperHandle(token2?.ToString());
                    if (!string.IsNullOrWhiteSpace(str))
                    {
                        result.Add(str);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a normalized copy of a PanelAssignments object in which every kept entry has
        /// L2Number, StringNumber and Seq. The PascalCase name is read first, the snake_case name
        /// is the fallback, and 0 is used when neither is present. Entries whose value is not an
        /// object are dropped, and a non-object token gives an empty result. For example {"3":
        /// {"string_number": 7}} becomes {"3": {"L2Number": 0, "StringNumber": 7, "Seq": 0}}.
        /// </summary>
        static JObject PanelAssignmentsObjectFromToken(JToken token)
        {
            JObject result = new JObject();
            JObject source = token as JObject;
            if (source != null)
            {
                foreach (JProperty property in source.Properties())
                {
                    JObject assignment = property.Value as JObject;
                    if (assignment != null)
                    {
                        result[property.Name] = new JObject
                        {
                            { "L2Number", assignment.Value<int?>("L2Number") ?? assignment.Value<int?>("l2_number") ?? 0 },
                            { "StringNumber", assignment.Value<int?>("StringNumber") ?? assignment.Value<int?>("string_number") ?? 0 },
                            { "Seq", assignment.Value<int?>("Seq") ?? assignment.Value<int?>("seq") ?? 0 }
                        };
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads an int-to-int map from the JSON held in an Xrecord stored under
        /// CombinerStringL1DictionaryKey in the extension dictionary of the named objects
        /// dictionary. A missing dictionary, a missing key, empty text or a missing "Assignments"
        /// object each give an empty map. Any exception, such as malformed JSON or a non-integer
        /// value, is rethrown wrapped in InvalidOperationException.
        /// </summary>
        static Dictionary<int, int> ReadCombinerStringL1Assignments(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            Dictionary<int, int> result = new Dictionary<int, int>();
            try
            {
                DBDictionary objectsDict = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                if (objectsDict == null || objectsDict.ExtensionDictionary == ObjectId.Null)
                {
                    return result;
                }
                DBDictionary extensionDict = tr.GetObject(objectsDict.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                if (extensionDict == null || !extensionDict.Contains(CombinerStringL1DictionaryKey))
                {
                    return result;
                }
                DBObject record = tr.GetObject(extensionDict.GetAt(CombinerStringL1DictionaryKey), OpenMode.ForRead);
                TypedValue[] buffer = (record as Xrecord)?.Data?.AsArray();
                int index = 0;
                // The JSON text is read from the start of the record's data, with index passed by
                // reference to ReadChunkedString.
                string json = ReadChunkedString(buffer, ref index);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return result;
                }
                JObject assignments = JsonConvert.DeserializeObject<JObject>(json)?["Assignments"] as JObject;
                if (assignments == null)
                {
                    return result;
                }
                foreach (JProperty property in assignments.Properties())
                {
                    int key;
                    // Property names that are not integers are skipped. Names such as "5" and "05"
                    // both parse to 5, so the one read last wins.
                    if (int.TryParse(property.Name, out key)) { result[key] = property.Value.Value<int>(); }
                }
                return result;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("combinerL1 store read failed", ex);
            }
        }

        /// <summary>
        /// Builds a case-insensitive map from panel handle to string number by reading the
        /// panel-group JSON of each block reference in model space. Assignment keys are panel
        /// indexes into the group's handle list, and only positive string numbers are kept. A block
        /// reference that fails to parse is skipped on its own. A failure opening the block table
        /// or model space is wrapped in InvalidOperationException.
        /// </summary>
        static Dictionary<string, int> ReadPanelStringNumbers(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Autodesk.AutoCAD.DatabaseServices.BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockTable;
                Autodesk.AutoCAD.DatabaseServices.BlockTableRecord ms = bt == null ? null : tr.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                if (ms == null) return result;
                foreach (ObjectId id in ms)
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    BlockReference blockRef = ent as BlockReference;
                    if (blockRef == null) continue;
                    try
                    {
                        JObject panelGroup = TryReadPanelGroupJsonObject(tr, blockRef);
                        if (panelGroup == null) continue;
                        // Handles come back upper-cased and with blanks removed, so assignment
                        // indexes are applied to this filtered list.
                        List<string> panelHandles = PanelHandlesArrayFromToken(panelGroup["PanelHandlesList"]).Select(h => h.ToString()).ToList();
                        JObject assignments = PanelAssignmentsObjectFromToken(panelGroup["PanelAssignments"]);
                        // Only an explicit true enables the per-index keys used below; a missing
                        // or null flag counts as false.
                        bool usesInBlockRefs = panelGroup.Value<bool?>("UsesInBlockPanelRefs") == true;
                        foreach (JProperty kv in assignments.Properties())
                        {
                            if (!int.TryParse(kv.Name, out int panelIndex)) continue;
                            int strNum = kv.Value.Value<int?>("StringNumber") ?? 0;
                            if (strNum <= 0) continue;
                            // An in-range index maps straight to its handle. Otherwise, a group
                            // using in-block panel refs with exactly one handle gets a composite
                            // key such as "1A3:4". Any other out-of-range index is dropped, and a
                            // later block overwrites an earlier entry for the same key.
                            if (panelIndex >= 0 && panelIndex < panelHandles.Count) result[panelHandles[panelIndex]] = strNum;
                            else if (usesInBlockRefs && panelHandles.Count == 1) result[panelHandles[0] + ":" + panelIndex] = strNum;
                        }
                    }
                    catch { /* not every block reference is a panel group; ignore */ }
                }
                return result;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("panel string-number scan failed", ex);
            }
        }

        /// <summary>
        /// Maps the cable kind case-insensitively onto one of four canonical spellings. Anything
        /// else, including null, gives null, which makes TryReadLeafCableXData reject the record.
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
        /// Expects xdata laid out as a 1001 application name, a 1000 kind, a 1000 circuit and two
        /// 1005 handles. An optional 1005 circuit-text handle may sit at position 5, and a
        /// panel-handle list may start at position 7; position 6 is not inspected. It returns false
        /// with cable null when the first five type codes do not match or the kind is unknown.
        /// </summary>
        static bool TryReadLeafCableXData(ResultBuffer rb, out CableXDataRead cable)
        {
            cable = null;
            TypedValue[] values = rb?.AsArray();
            if (values == null || values.Length < 5) return false;
            if (values[0].TypeCode != 1001 || values[1].TypeCode != 1000 || values[2].TypeCode != 1000 || values[3].TypeCode != 1005 || values[4].TypeCode != 1005)
                return false;
            string which = CanonicalizeCableWhich(values[1].Value?.ToString());
            if (which == null) return false;
            cable = new CableXDataRead { Which = which, Circuit = values[2].Value?.ToString() ?? "", CircuitTextHandle = values.Length >= 6 && values[5].TypeCode == 1005 ? values[5].Value?.ToString() ?? "" : "" };
            if (values.Length >= 8 && values[7].TypeCode == 1000)
            {
                string csv = ReadPanelHandlesCsv(values, 7);
                // A blank list or "NA" in any case adds no handles.
                if (!string.IsNullOrWhiteSpace(csv) && !string.Equals(csv, "NA", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (string pnl in csv.Split(','))
                    {
                        // Entries are trimmed and blank ones skipped, so "1A3, ,2B0" gives 1A3 and
                        // 2B0.
                        if (!string.IsNullOrWhiteSpace(pnl)) cable.PanelHandles.Add(pnl.Trim());
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the panel-handle text starting at panelIndex. A value without
        /// PanelHandlesChunkMarker is returned as-is. Otherwise the text after the marker is a
        /// chunk count, and that many following 1000 strings are concatenated. For example, a count
        /// of 2 followed by "1A3,2B" and "0" gives "1A3,2B0". An unparsable or non-positive count,
        /// or an out-of-range index, gives "".
        /// </summary>
        static string ReadPanelHandlesCsv(TypedValue[] values, int panelIndex)
        {
            if (values == null || panelIndex < 0 || panelIndex >= values.Length) return "";
            string firstChunk = values[panelIndex].Value?.ToString() ?? "";
            if (!firstChunk.StartsWith(PanelHandlesChunkMarker, StringComparison.Ordinal)) return firstChunk;
            if (!int.TryParse(firstChunk.Substring(PanelHandlesChunkMarker.Length), out int chunkCount) || chunkCount <= 0) return "";
            StringBuilder sb = new StringBuilder();
            for (int chunkIndex = 0, valueIndex = panelIndex + 1; chunkIndex < chunkCount && valueIndex < values.Length; chunkIndex++, valueIndex++)
            {
                // Concatenation stops early at the end of the array or at the first value that is
                // not a 1000 string, so a short record yields the chunks present so far.
                if (values[valueIndex].TypeCode != 1000) break;
                sb.Append(values[valueIndex].Value?.ToString() ?? "");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the string number of the first handle, in array order, that has a positive entry
        /// in the map. If no handle matches, or either argument is null, it falls back to the
        /// number before the slash in the circuit label.
        /// </summary>
        static int? ResolveStringNumber(string circuit, JArray panelHandles, Dictionary<string, int> stringNumberByPanelHandle)
        {
            if (panelHandles != null && stringNumberByPanelHandle != null)
            {
                foreach (JToken handleToken in panelHandles)
                {
                    string handle = handleToken?.ToString();
                    if (!string.IsNullOrWhiteSpace(handle) && stringNumberByPanelHandle.TryGetValue(handle, out int strNum) && strNum > 0) return strNum;
                }
            }
            return TryParseLeadingStringNumber(circuit);
        }

        /// <summary>
        /// Takes the first run of digits before the first '/', or in the whole text when there is
        /// no slash, skipping any leading non-digits. "S12/3" gives 12. "/3" gives null, and "0/3"
        /// also gives null because zero is rejected. A run too long for int fails TryParse and
        /// gives null.
        /// </summary>
        static int? TryParseLeadingStringNumber(string circuit)
        {
            if (string.IsNullOrWhiteSpace(circuit)) return null;
            string trimmed = circuit.Trim();
            int slash = trimmed.IndexOf('/');
            int numEnd = slash >= 0 ? slash : trimmed.Length;
            int start = 0;
            while (start < numEnd && !char.IsDigit(trimmed[start])) start++;
            if (start >= numEnd) return null;
            int end = start;
            while (end < numEnd && char.IsDigit(trimmed[end])) end++;
            if (int.TryParse(trimmed.Substring(start, end - start), out int num) && num > 0) return num;
            return null;
        }

        /// <summary>
        /// Takes the first run of digits after the first '/'. "S12/INV4" gives 4. "12/" and "12"
        /// give null because nothing follows a slash, and a zero or overflowing run also gives
        /// null.
        /// </summary>
        static int? TryParseInverterNumber(string circuit)
        {
            if (string.IsNullOrWhiteSpace(circuit)) return null;
            string trimmed = circuit.Trim();
            int slash = trimmed.IndexOf('/');
            if (slash < 0 || slash + 1 >= trimmed.Length) return null;
            int start = slash + 1;
            while (start < trimmed.Length && !char.IsDigit(trimmed[start])) start++;
            if (start >= trimmed.Length) return null;
            int end = start;
            while (end < trimmed.Length && char.IsDigit(trimmed[end])) end++;
            if (int.TryParse(trimmed.Substring(start, end - start), out int num) && num > 0) return num;
            return null;
        }

        /// <summary>
        /// Reads a named setting from the plugin's static Settings.Default object. It first tries a
        /// public instance property matched case-insensitively that is not an indexer, then the
        /// string indexer "Item". It returns the value's ToString, or null when the assembly, type,
        /// object or value is missing or any reflection call throws.
        /// </summary>
        static string TryResolvePluginSettingString(string name)
        {
            try
            {
                Assembly pluginAsm = FindPluginAssembly();
                Type settingsType = pluginAsm?.GetType("ObteVio.Properties.Settings");
                object settings = settingsType?.GetProperty("Default", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (settings == null) return null;
                PropertyInfo direct = settings.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                if (direct != null && direct.CanRead && direct.GetIndexParameters().Length == 0) return direct.GetValue(settings)?.ToString();
                PropertyInfo item = settings.GetType().GetProperty("Item", BindingFlags.Instance | BindingFlags.Public, null, typeof(object), new[] { typeof(string) }, null);
                return item?.GetValue(settings, new object[] { name })?.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Parses hexadecimal handle text into a Handle. Null, non-hex or out-of-range text is
        /// caught and returns false with the default handle.
        /// </summary>
        static bool TryParseHandle(string handleText, out Autodesk.AutoCAD.DatabaseServices.Handle handle)
        {
            handle = default(Autodesk.AutoCAD.DatabaseServices.Handle);
            try { handle = new Autodesk.AutoCAD.DatabaseServices.Handle(Convert.ToInt64(handleText.Trim(), 16)); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Null becomes "", so callers can compare results without null checks; "  1a3 " becomes
        /// "1A3".
        /// </summary>
        static string UpperHandle(string handle) => (handle ?? "").Trim().ToUpperInvariant();

        static void LogBTHost(Document doc, string message)
        {
            // A null document or editor writes nothing, and exceptions from WriteMessage are
            // swallowed so logging never interrupts the caller.
            try { doc?.Editor?.WriteMessage("\n[BTHost] " + message + "\n"); }
            catch { }
        }

        /// <summary>
        /// Reads one property whose name is matched case-insensitively after trimming. It returns
        /// false with an error message for unknown names or for entity types that lack the
        /// property. Area and Closed are looked up by reflection, so any entity type exposing them
        /// works.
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
                    Curve curve = ent as Curve;
                    if (curve == null) { error = "property not supported for " + ent.GetType().Name + ": " + property; return false; }
                    // Subtracting the distance at the start parameter gives the full length even
                    // when that parameter is not zero.
                    value = curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam);
                    return true;
                case "area": return TryReadReflectedProperty(ent, "Area", out value, out error);
                case "position":
                    if (TryReadReflectedProperty(ent, "Position", out value, out error)) return true;
                    // When neither Position nor Location exists, the error left by either lookup
                    // is replaced by one message naming the requested property.
                    if (TryReadReflectedProperty(ent, "Location", out value, out error)) return true;
                    error = "property not supported for " + ent.GetType().Name + ": " + property;
                    return false;
                case "blockname":
                    BlockReference br = ent as BlockReference;
                    if (br == null) { error = "property not supported for " + ent.GetType().Name + ": " + property; return false; }
                    value = br.Name;
                    return true;
                case "closed": return TryReadReflectedProperty(ent, "Closed", out value, out error);
                default: error = "unsupported property: " + property; return false;
            }
        }

        /// <summary>
        /// Accepts only a readable public instance property matched case-insensitively that is not
        /// an indexer. An exception thrown while reading it is returned as the error text instead
        /// of propagating.
        /// </summary>
        static bool TryReadReflectedProperty(object target, string property, out object value, out string error)
        {
            value = null;
            error = null;
            PropertyInfo pi = target.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (pi == null || !pi.CanRead || pi.GetIndexParameters().Length != 0)
            {
                error = "property not supported for " + target.GetType().Name + ": " + property;
                return false;
            }
            try { value = pi.GetValue(target); return true; }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        static JObject PointToJObject(Point3d pt) =>
            new JObject { ["x"] = pt.X, ["y"] = pt.Y, ["z"] = pt.Z };

        /// <summary>
        /// Converts a value for JSON output. An ObjectId becomes its handle text, or "0" when
        /// invalid, and points become x/y or x/y/z objects. Anything else goes through
        /// JToken.FromObject, and a serialization failure becomes an error string instead of an
        /// exception.
        /// </summary>
        static JToken ToJToken(object value)
        {
            if (value == null) return JValue.CreateNull();
            if (value is ObjectId id) return new JValue(id.IsValid ? id.Handle.ToString() : "0");
            if (value is Point3d p3) return PointToJObject(p3);
            if (value is Point2d p2) return new JObject { ["x"] = p2.X, ["y"] = p2.Y };
            try { return JToken.FromObject(value); }
            catch (Exception ex) { return new JValue("<serialization error: " + ex.Message + ">"); }
        }
        /// <summary>
        /// Registers a new Electrical Zone through the plugin's DrawingProperties:
        /// load it, append a new ElectricalZone (Name/ColorIndex/PanelHandles) to
        /// the ElectricalZones list and Save. Then activates the first palette step
        /// and selects the new zone in its zone list.
        /// </summary>
        static object AddElectricalZone(string zoneName, int colorIndex, JArray panelHandlesJson)
        {
            if (string.IsNullOrEmpty(zoneName))
                throw new InvalidOperationException("add_electrical_zone: 'name' is required");
            if (panelHandlesJson == null)
                throw new InvalidOperationException("add_electrical_zone: 'panel_handles' is required");

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("no active document");

            // Resolve plugin types via the AppDomain - plugin is already loaded
            // by the host, so we reflect against the loaded assembly instead of
            // taking a hard project reference.
            Type dpType = null, zoneType = null;
            // The first assembly defining each type wins. Exceptions from any assembly's GetType
            // are ignored so the search continues with the rest.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    if (dpType == null) dpType = asm.GetType("ObteVio.DrawingProperties");
                    if (zoneType == null) zoneType = asm.GetType("ObteVio.ElectricalZone");
                    if (dpType != null && zoneType != null) break;
                }
                catch { }
            }
            if (dpType == null) throw new InvalidOperationException("DrawingProperties type not found");
            if (zoneType == null) throw new InvalidOperationException("ElectricalZone type not found");

            // The plugin stores PanelHandles as List<string> (not JArray).
            var handles = new System.Collections.Generic.List<string>();
            // Null and empty entries are skipped. Unlike PanelHandlesArrayFromToken, handles are
            // kept as given, without trimming or upper-casing.
            foreach (JToken t in panelHandlesJson)
            {
                string s = t?.ToString();
                if (!string.IsNullOrEmpty(s)) handles.Add(s);
            }

            using (doc.LockDocument())
            {
                // The zone is added to the Default object read from this instance, and Save is
                // then called on the same instance to persist the change.
                object dp = Activator.CreateInstance(dpType);
                var defaultField = dpType.GetField("Default", BindingFlags.Public | BindingFlags.Instance);
                if (defaultField == null) throw new InvalidOperationException("DrawingProperties.Default field missing");
                object props = defaultField.GetValue(dp);
                if (props == null) throw new InvalidOperationException("DrawingProperties.Default returned null");

                Type propsType = props.GetType();
                FieldInfo zonesField = propsType.GetField("ElectricalZones", BindingFlags.Public | BindingFlags.Instance);
                System.Collections.IList zones = null;
                if (zonesField != null)
                {
                    zones = zonesField.GetValue(props) as System.Collections.IList;
                }
                // A public field is tried first, then a property. If neither yields a list, a new
                // List of the zone type is created, but it is stored back only when
                // ElectricalZones is a field.
                if (zones == null)
                {
                    PropertyInfo zonesProp = propsType.GetProperty("ElectricalZones", BindingFlags.Public | BindingFlags.Instance);
                    if (zonesProp != null) zones = zonesProp.GetValue(props) as System.Collections.IList;
                }
                if (zones == null)
                {
                    zones = (System.Collections.IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(zoneType));
                    if (zonesField != null) zonesField.SetValue(props, zones);
                }

                object newZone = Activator.CreateInstance(zoneType);
                Type zt = newZone.GetType();
                SetMember(zt, newZone, "Name", zoneName);
                SetMember(zt, newZone, "ColorIndex", colorIndex);
                // PanelHandles is assigned as a field when it accepts an IList, otherwise as a
                // writable property. If neither exists, the zone is added without handles.
                FieldInfo phField = zt.GetField("PanelHandles", BindingFlags.Public | BindingFlags.Instance);
                if (phField != null && typeof(System.Collections.IList).IsAssignableFrom(phField.FieldType)) phField.SetValue(newZone, handles);
                else
                {
                    PropertyInfo phProp = zt.GetProperty("PanelHandles", BindingFlags.Public | BindingFlags.Instance);
                    if (phProp != null && phProp.CanWrite) phProp.SetValue(newZone, handles);
                }
                zones.Add(newZone);

                MethodInfo save = dpType.GetMethod("Save", Type.EmptyTypes);
                if (save == null) throw new InvalidOperationException("DrawingProperties.Save() method missing");
                save.Invoke(dp, null);
            }

            // From here on the zone is already saved, so any palette failure produces a warning
            // result rather than an exception.
            bool selected = false;
            try
            {
                Assembly pluginAsm = FindPluginAssembly();
                Type pcType = pluginAsm?.GetType("ObteVio.Palette.PaletteController");
                object pc = pcType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                PropertyInfo stepsProp = pc?.GetType().GetProperty("Steps");
                System.Collections.IList steps = stepsProp?.GetValue(pc) as System.Collections.IList;
                if (steps != null && steps.Count > 0)
                {
                    object firstStep = steps[0];
                    Type stepType = firstStep.GetType();
                    // Activate first so the step builds its zone list.
                    stepType.GetMethod("Activate", BindingFlags.Public | BindingFlags.Instance)?.Invoke(firstStep, null);
                    System.Windows.Forms.ListView list = stepType.GetField(
                        "_elecZoneList", BindingFlags.Instance | BindingFlags.NonPublic)
                        ?.GetValue(firstStep) as System.Windows.Forms.ListView;
                    // If the private _elecZoneList field is absent or the list is empty, selected
                    // stays false.
                    if (list != null && list.Items.Count > 0)
                    {
                        // Matches on the tag's Name field, then its Name property, then the item
                        // text, case-insensitively. The first match wins.
                        foreach (System.Windows.Forms.ListViewItem item in list.Items)
                        {
                            object tag = item.Tag;
                            if (tag == null) continue;
                            Type tagType = tag.GetType();
                            string tagName = null;
                            FieldInfo nameField = tagType.GetField("Name", BindingFlags.Public | BindingFlags.Instance);
                            if (nameField != null) tagName = nameField.GetValue(tag) as string;
                            if (tagName == null)
                            {
                                PropertyInfo nameProp = tagType.GetProperty("Name", BindingFlags.Public | BindingFlags.Instance);
                                if (nameProp != null) tagName = nameProp.GetValue(tag) as string;
                            }
                            if (tagName == null) tagName = item.Text;
                            if (string.Equals(tagName, zoneName, StringComparison.OrdinalIgnoreCase))
                            {
                                list.SelectedItems.Clear();
                                item.Selected = true;
                                item.Focused = true;
                                // Setting Selected in code is followed by a direct call to the
                                // step's private handler, with the list as sender, so its
                                // selection logic runs.
                                MethodInfo selectionHandler = stepType.GetMethod(
                                    "ElecZoneList_SelectedIndexChanged", BindingFlags.Instance | BindingFlags.NonPublic);
                                selectionHandler?.Invoke(firstStep, new object[] { list, EventArgs.Empty });
                                selected = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The warning result carries only the zone name and panel count, without
                // color_index or selected.
                return new JObject
                {
                    ["zone"] = zoneName,
                    ["panels"] = handles.Count,
                    ["warning"] = "step refresh / select failed: " + ex.Message
                };
            }

            // selected reports whether a matching entry was found in the first step's zone list.
            return new JObject
            {
                ["zone"] = zoneName,
                ["panels"] = handles.Count,
                ["color_index"] = colorIndex,
                ["selected"] = selected
            };
        }
    }
}
