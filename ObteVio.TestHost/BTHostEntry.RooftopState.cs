/*
 * Builds a JSON "rooftop receipt" of a drawing's electrical state. It reads every layout in one
 * open-close transaction and interprets inverter block references and cable polylines through
 * reflected plugin types. It also collects schedule tables from the LEAF-SCHEDULES layer and
 * virtual cable routes stored as chunked JSON in an Xrecord. After the transaction closes, it
 * merges in panel groups, string assignments, drawing properties and settings from other readers,
 * then resolves each device's zones from the strings that feed it. StringDataAll separately
 * gathers model-space "String" polylines, hands them to the plugin's GetStringData, and checks
 * that the returned handles match the scanned ones exactly. Each scan is bounded by an entity
 * count, a 120-second stopwatch and cell or handle limits, and breaking any of them throws instead
 * of returning partial data.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        /// <summary>
        /// Serialises a point as an object with x, y and z members; device and schedule positions
        /// use this shape.
        /// </summary>
        private static JObject RooftopPoint(Point3d point)
        {
            return new JObject { ["x"] = point.X, ["y"] = point.Y, ["z"] = point.Z };
        }

        private static JObject ReadRooftopState()
        {
            Document document = RooftopDocument(false);
            // Started before the scan so the 120000 ms budget checked inside the loop covers every
            // layout together, not each one separately.
            Stopwatch watch = Stopwatch.StartNew();
            JArray devices = new JArray(), cables = new JArray(), schedules = new JArray();
            Type inv = RooftopPluginType("Inverter");
            // Looked up once by its exact (Transaction, BlockReference) signature, so a missing
            // factory fails before any entity is read.
            MethodInfo factory = inv.GetMethod("CreateFromBlockReference",
                new[] { typeof(Transaction), typeof(BlockReference) });
            if (factory == null) throw new MissingMethodException(inv.FullName, "CreateFromBlockReference");
            Type cableXData = RooftopPluginType("CableXData");
            // entities counts every object id visited across all layouts, and cells accumulates
            // the cell count of every schedule table read so far.
            int entities = 0, cells = 0;
            JArray virtualRoutes;
            using (OpenCloseTransaction tr = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                BlockTable blocks = (BlockTable)tr.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId spaceId in blocks)
                {
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead);
                    // Only layout records are walked, so entities nested inside ordinary block
                    // definitions are never visited on their own.
                    if (!space.IsLayout) continue;
                    foreach (ObjectId id in space)
                    {
                        // The counter is raised before the test, so the entity that pushes past
                        // RooftopEntityLimit is the one that throws; non-entity objects skipped
                        // below still count.
                        if (++entities > RooftopEntityLimit || watch.ElapsedMilliseconds > 120000)
                            throw new InvalidOperationException("receipt scan limit exceeded");
                        Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity == null) continue;
                        // Handles are upper-cased so that the sort keys and the handles recorded
                        // in devices, cables and schedules share one letter case.
                        string handle = entity.Handle.ToString().ToUpperInvariant();
                        BlockReference block = entity as BlockReference;
                        if (block != null)
                        {
                            object inverter = factory.Invoke(null, new object[] { tr, block });
                            // Dynamic blocks resolve through DynamicBlockTableRecord, so blockName
                            // is the base definition's name rather than the anonymous block's.
                            BlockTableRecord definition = (BlockTableRecord)tr.GetObject(
                                block.IsDynamicBlock ? block.DynamicBlockTableRecord : block.BlockTableRecord, OpenMode.ForRead);
                            // A null factory result is an error only when the block looks like a
                            // device. The plugin's name check gives a first answer,
                            // RooftopReceiptLogic then revises it using the LEAF XData type codes
                            // and values, and a device still judged recognized throws instead of
                            // being silently dropped.
                            if (inverter == null)
                            {
                                MethodInfo recognized = inv.GetMethod("IsRecognizedInverterBlockName",
                                    BindingFlags.NonPublic | BindingFlags.Static);
                                if (recognized == null) throw new MissingMethodException(inv.FullName, "IsRecognizedInverterBlockName");
                                bool expected = (bool)recognized.Invoke(null, new object[] { definition.Name, null });
                                using (ResultBuffer xdata = block.GetXDataForApplication(LeafRegAppName))
                                {
                                    // Without LEAF XData the array stays null, and null arrays are
                                    // passed through to IsRecognizedDevice.
                                    TypedValue[] values = xdata?.AsArray();
                                    expected = RooftopReceiptLogic.IsRecognizedDevice(
                                        expected, values?.Select(value => value.TypeCode).ToArray(),
                                        values?.Select(value => value.Value).ToArray());
                                }
                                if (expected) throw new InvalidOperationException(
                                    "recognized device " + handle + " has no Number attribute");
                            }
                            if (inverter != null)
                            {
                                // A zero or negative number throws, so every recorded device has a
                                // positive number that ResolveRooftopDeviceZones can match
                                // against.
                                int number = Convert.ToInt32(RooftopMember(inverter, "mNumber"));
                                if (number <= 0) throw new InvalidOperationException("device " + handle + " has an invalid Number attribute");
                                // The zone recorded here is provisional; ResolveRooftopDeviceZones
                                // later overwrites it and adds a zones array.
                                devices.Add(new JObject {
                                    ["handle"] = handle,
                                    ["level"] = (bool)RooftopMember(inverter, "IsL2") ? "L2" : "L1",
                                    ["number"] = number,
                                    ["typeKey"] = RooftopMember(inverter, "TypeKey").ToString(),
                                    ["blockName"] = definition.Name,
                                    ["position"] = RooftopPoint(block.Position),
                                    ["zone"] = (string)RooftopMember(inverter, "ElectricalZoneName"),
                                    ["inputCount"] = Convert.ToInt32(RooftopMember(inverter, "BoxInputCount"))
                                });
                            }
                        }
                        Polyline polyline = entity as Polyline;
                        if (polyline != null)
                        {
                            using (ResultBuffer xdata = polyline.GetXDataForApplication(LeafRegAppName))
                            {
                                if (xdata != null)
                                {
                                    TypedValue[] values = xdata.AsArray();
                                    // The first value returned for an application is its
                                    // registered name, so the cable kind is read from the second
                                    // value.
                                    string which = values.Length > 1 ? values[1].Value as string : null;
                                    // Only these four kinds become physical cables; other LEAF
                                    // polylines are ignored. The match here is ordinal and
                                    // case-sensitive.
                                    if (new[] { "String", "Start Homerun", "End Homerun", "Feeder" }.Contains(which))
                                    {
                                        // The plugin parses the raw buffer, and a result whose
                                        // mValid is false aborts the receipt.
                                        object cable = Activator.CreateInstance(cableXData, new object[] { xdata });
                                        if (!(bool)RooftopMember(cable, "mValid")) throw new InvalidOperationException(
                                            "invalid cable XData: " + handle);
                                        // Both the plugin-parsed fields and the raw XData list are
                                        // recorded, and lengthDrawingUnits sits beside LengthFt so
                                        // the two can be compared.
                                        cables.Add(new JObject {
                                            ["handle"] = handle,
                                            ["Which"] = which,
                                            ["Circuit"] = (string)RooftopMember(cable, "mCircuit"),
                                            ["FromHandle"] = (string)RooftopMember(cable, "mFromHandle"),
                                            ["ToHandle"] = (string)RooftopMember(cable, "mToHandle"),
                                            ["CircuitTextHandle"] = (string)RooftopMember(cable, "mCircuitTextHandle"),
                                            ["NumPanels"] = (string)RooftopMember(cable, "mNumPanels"),
                                            ["panelHandles"] = JArray.FromObject(RooftopMember(cable, "mPanelHandles")),
                                            ["WireGauge"] = (string)RooftopMember(cable, "mWireGauge"),
                                            ["LengthFt"] = Convert.ToDouble(RooftopMember(cable, "mLengthFt")),
                                            ["layer"] = polyline.Layer,
                                            ["lengthDrawingUnits"] = polyline.Length,
                                            ["xdata"] = new JArray(values.Select(v =>
                                                new JObject { ["typeCode"] = v.TypeCode, ["value"] = JToken.FromObject(v.Value) }))
                                        });
                                    }
                                }
                            }
                        }
                        Table table = entity as Table;
                        // The layer name is compared case-insensitively; tables on other layers
                        // are ignored.
                        if (table != null && string.Equals(table.Layer, "LEAF-SCHEDULES", StringComparison.OrdinalIgnoreCase))
                        {
                            // The product is taken as long and tested against the remaining
                            // budget, so neither the product nor the running total can overflow an
                            // int. With a limit of 1000 and 900 cells already read, a 10 by 12
                            // table (120 cells) exceeds the remaining 100 and throws.
                            long newCells = (long)table.Rows.Count * table.Columns.Count;
                            if (newCells > RooftopCellLimit - cells) throw new InvalidOperationException("schedule cell limit exceeded");
                            cells += (int)newCells;
                            JArray rows = new JArray();
                            for (int r = 0; r < table.Rows.Count; r++) {
                                JArray row = new JArray();
                                for (int c = 0; c < table.Columns.Count; c++) row.Add(table.Cells[r, c].TextString);
                                rows.Add(row);
                            }
                            schedules.Add(new JObject {
                                ["handle"] = handle, ["position"] = RooftopPoint(table.Position),
                                ["title"] = table.Rows.Count > 0 && table.Columns.Count > 0 ? table.Cells[0, 0].TextString : "",
                                ["rows"] = table.Rows.Count, ["columns"] = table.Columns.Count,
                                ["width"] = table.Width, ["height"] = table.Height, ["cells"] = rows
                            });
                        }
                    }
                }
                // Read inside the same transaction before Commit, because the Xrecord is opened
                // through tr.
                virtualRoutes = ReadRooftopVirtualRoutes(tr, document.Database);
                tr.Commit();
            }
            // These readers run only after the transaction has closed.
            JObject panelGroups = RooftopStrict(ReadPanelGroups(), "read_panel_groups");
            JObject assignments = RooftopStrict(ReadCombinerStringAssignments(), "read_combiner_string_assignments");
            JObject properties = RooftopStrict(GetDrawingProperties(), "get_drawing_properties");
            JObject settings = RooftopStrict(GetSettings(), "get_settings");
            // Runs before the sort below, so it sees the strings exactly as the assignment reader
            // returned them.
            ResolveRooftopDeviceZones(devices, assignments["strings"] as JArray, properties["values"] as JObject);
            panelGroups["groups"] = RooftopSort(panelGroups["groups"], "groupBlockHandle");
            assignments["strings"] = RooftopSort(assignments["strings"], "handle");
            // persistenceVerified, warnings and skipped are constant here, and dbmod is the DBMOD
            // system variable at the moment the receipt is built.
            return new JObject {
                ["schema"] = "bthost_rooftop_receipt.v1",
                ["sourceDwg"] = document.Name,
                ["persistenceVerified"] = false,
                ["readOnly"] = document.IsReadOnly,
                ["dbmod"] = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD")),
                ["devices"] = RooftopSort(devices, "handle"),
                ["physicalCables"] = RooftopSort(cables, "handle"),
                ["virtualCables"] = virtualRoutes,
                ["schedules"] = RooftopSort(schedules, "handle"),
                ["strings"] = assignments["strings"],
                ["stringAssignments"] = assignments,
                ["panelGroups"] = panelGroups,
                ["drawingProperties"] = properties,
                ["settings"] = settings,
                ["plugin"] = JToken.FromObject(PluginInfo()),
                ["warnings"] = new JArray(),
                ["skipped"] = 0
            };
        }

        /// <summary>
        /// Routes are stored as JSON split across an Xrecord: an Int32 chunk count followed by
        /// exactly that many ASCII string chunks. A missing extension dictionary or entry gives an
        /// empty array, while an entry that is present but malformed throws.
        /// </summary>
        private static JArray ReadRooftopVirtualRoutes(Transaction tr, Database database)
        {
            DBDictionary named = (DBDictionary)tr.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (named.ExtensionDictionary.IsNull) return new JArray();
            DBDictionary extension = (DBDictionary)tr.GetObject(named.ExtensionDictionary, OpenMode.ForRead);
            if (!extension.Contains("LEAF-UTILITY-CABLE-ROUTES")) return new JArray();
            Xrecord record = (Xrecord)tr.GetObject(extension.GetAt("LEAF-UTILITY-CABLE-ROUTES"), OpenMode.ForRead);
            using (ResultBuffer buffer = record.Data)
            {
                TypedValue[] chunks = buffer?.AsArray();
                // For data [Int32 3, s1, s2, s3], count is 3 and chunks.Length - 1 is 3, so the
                // check passes. A trailing or missing chunk fails it.
                if (chunks == null || chunks.Length < 2 || chunks[0].TypeCode != (short)DxfCode.Int32)
                    throw new InvalidOperationException("invalid virtual cable route chunks");
                int count = Convert.ToInt32(chunks[0].Value);
                if (count < 1 || count > RooftopEntityLimit || count != chunks.Length - 1 ||
                    chunks.Skip(1).Any(v => v.TypeCode != (short)DxfCode.ExtendedDataAsciiString))
                    throw new InvalidOperationException("incomplete virtual cable route chunks");
                // Chunks are joined in stored order, so their order must match the order in which
                // they were written.
                JObject root = JObject.Parse(string.Concat(chunks.Skip(1).Select(v => (string)v.Value)));
                JArray routes = root["Routes"] as JArray;
                // The envelope must carry Version 1 and a Routes array no longer than
                // RooftopHandleLimit.
                if (root.Value<int?>("Version") != 1 || routes == null || routes.Count > RooftopHandleLimit)
                    throw new InvalidOperationException("invalid virtual cable route envelope");
                HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (JToken token in routes)
                {
                    // Each route must be an object with a non-blank RouteId that is unique under
                    // ordinal, case-sensitive comparison, and its Which must be one of the four
                    // physical cable kinds.
                    if (!(token is JObject route) || string.IsNullOrWhiteSpace((string)route["RouteId"]) ||
                        !ids.Add((string)route["RouteId"]) || !new[] { "String", "Start Homerun", "End Homerun", "Feeder" }.Contains((string)route["Which"]))
                        throw new InvalidOperationException("invalid virtual cable route record");
                    foreach (string key in new[] { "Circuit", "FromHandle", "ToHandle" })
                        if (route[key]?.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)route[key]))
                            throw new InvalidOperationException("virtual cable route missing " + key);
                    // Each of these must be a JSON integer or float, and NaN or infinite values
                    // are rejected.
                    foreach (string key in new[] { "LengthFt", "StartX", "StartY", "EndX", "EndY" })
                        if (!(route[key]?.Type == JTokenType.Integer || route[key]?.Type == JTokenType.Float) ||
                            double.IsNaN(route[key].Value<double>()) || double.IsInfinity(route[key].Value<double>()))
                            throw new InvalidOperationException("invalid virtual cable route " + key);
                    // Path is optional and counts as zero points when absent; only its length is
                    // checked.
                    if (((route["Path"] as JArray)?.Count ?? 0) > RooftopHandleLimit)
                        throw new InvalidOperationException("virtual cable path point limit exceeded");
                }
                return RooftopSort(routes, "RouteId");
            }
        }

        /// <summary>
        /// Builds a map from panel handle to zone name out of the ElectricalZones property. A panel
        /// listed in several zones keeps the last one. Each device then takes the zones of every
        /// panel on the strings that feed it.
        /// </summary>
        private static void ResolveRooftopDeviceZones(JArray devices, JArray strings, JObject properties)
        {
            Dictionary<string, string> zones = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (JToken zone in properties?["ElectricalZones"] as JArray ?? new JArray())
                foreach (string panel in (zone["PanelHandles"] as JArray ?? new JArray()).Values<string>())
                    zones[panel] = (string)zone["Name"];
            // Keys in this object are L1 numbers written as invariant-culture strings; values are
            // the L2 numbers they feed.
            JObject l1l2 = properties?["L1ToL2Assignments"] as JObject;
            foreach (JToken device in devices)
            {
                int number = device.Value<int>("number");
                SortedSet<string> resolved = new SortedSet<string>(StringComparer.Ordinal);
                foreach (JToken stringToken in strings ?? new JArray())
                {
                    int? l1 = stringToken.Value<int?>("combinerL1");
                    // An L2 device matches a string whose combinerL1 maps to its number through
                    // L1ToL2Assignments. An L1 device matches combinerL1, or inverterNumber when
                    // combinerL1 is absent. With combinerL1 = 4 and L1ToL2Assignments {"4": 2}, L1
                    // device 4 and L2 device 2 both match, and a string without combinerL1 never
                    // matches an L2 device.
                    bool match = ((string)device["level"] == "L2"
                        ? (l1.HasValue ? (int?)l1l2?[l1.Value.ToString(CultureInfo.InvariantCulture)] : null)
                        : l1 ?? stringToken.Value<int?>("inverterNumber")) == number;
                    if (!match) continue;
                    foreach (string panel in stringToken["panelHandles"].Values<string>())
                        if (zones.TryGetValue(panel, out string zone) && !string.IsNullOrWhiteSpace(zone)) resolved.Add(zone);
                }
                // Zones are kept sorted and free of duplicates. zone holds a single name only when
                // exactly one zone was found, and is null for none or several.
                device["zones"] = new JArray(resolved);
                device["zone"] = resolved.Count == 1 ? new JValue(resolved.First()) : JValue.CreateNull();
            }
        }

        private static JObject StringDataAll()
        {
            Document document = RooftopDocument(false);
            Type type = RooftopPluginType("StringHomeRunCmd");
            object command = Activator.CreateInstance(type, new object[] { false });
            MethodInfo get = type.GetMethod("GetStringData");
            // FlattenHierarchy lets the non-public static factory be found on a base type. Being
            // static, it ignores the command instance passed when it is invoked.
            MethodInfo create = type.GetMethod("CreateCableFromPolyline", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
            if (get == null || create == null) throw new MissingMethodException("string data factories unavailable");
            // The list is built from GetStringData's own parameter type, so the plugin receives
            // exactly the collection type it declares; that type must implement IList.
            IList cables = (IList)Activator.CreateInstance(get.GetParameters()[0].ParameterType);
            HashSet<string> expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Stopwatch watch = Stopwatch.StartNew();
            int entities = 0;
            using (OpenCloseTransaction tr = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                BlockTable table = (BlockTable)tr.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                // Unlike ReadRooftopState, only model space is scanned.
                BlockTableRecord model = (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in model)
                {
                    if (++entities > RooftopEntityLimit || watch.ElapsedMilliseconds > 120000)
                        throw new InvalidOperationException("string scan limit exceeded");
                    Polyline polyline = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    if (polyline == null) continue;
                    using (ResultBuffer xdata = polyline.GetXDataForApplication(LeafRegAppName))
                    {
                        TypedValue[] values = xdata?.AsArray();
                        // The kind test here is case-insensitive and accepts only String cables.
                        if (values == null || values.Length < 2 || !string.Equals(values[1].Value as string,
                            "String", StringComparison.OrdinalIgnoreCase)) continue;
                        object cable = create.Invoke(command, new object[] { polyline });
                        if (cable == null) throw new InvalidOperationException(
                            "invalid string cable: " + polyline.Handle);
                        expected.Add(polyline.Handle.ToString().ToUpperInvariant());
                        cables.Add(cable);
                        // Checked after adding, so the string count may reach RooftopHandleLimit,
                        // and one more throws.
                        if (cables.Count > RooftopHandleLimit)
                            throw new InvalidOperationException("string count limit exceeded");
                    }
                }
                tr.Commit();
            }
            // With no strings the plugin is not called, and an empty groups array is returned.
            if (cables.Count == 0) return new JObject { ["groups"] = new JArray() };
            string data = (string)get.Invoke(command, new object[] { cables });
            if (string.IsNullOrWhiteSpace(data)) throw new InvalidOperationException(
                "GetStringData returned no data");
            JObject output = JObject.Parse(data);
            JArray groups = output["groups"] as JArray ?? throw new InvalidOperationException(
                "GetStringData groups missing");
            // Every group must have a strings member; the handle of each string is collected so it
            // can be compared with the scanned set.
            List<string> actual = groups.SelectMany(g => g["strings"] ??
                throw new InvalidOperationException("GetStringData strings missing"))
                .Select(s => (string)s["handle"]).ToList();
            // The count test catches duplicates and the set test catches omissions or extras,
            // comparing case-insensitively. Expected {A, B} with returned [A, B, B] fails on
            // count, and [A, C] fails on set equality.
            if (actual.Count != expected.Count || !expected.SetEquals(actual))
                throw new InvalidOperationException("GetStringData omitted or duplicated strings");
            // Strings are ordered within each group first, and then the groups themselves are
            // ordered by their handle.
            foreach (JToken group in groups)
                group["strings"] = RooftopSort(group["strings"], "handle");
            output["groups"] = RooftopSort(groups, "handle");
            return output;
        }
    }
}
