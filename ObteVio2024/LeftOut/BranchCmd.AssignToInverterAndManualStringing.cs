/*
 * Manual assignment of string cables to an inverter or combiner box, plus two interactive commands
 * that build single or multiple strings from selected panels. AssignStringsToInverterByHandles
 * checks its inputs, resolves the inverter block, and maps each requested handle to a Cable
 * through a lookup built from App.gCableDictionary["String"]. It then checks capacity with
 * StringInverterAssignment.Plan and writes every assignment in one transaction, returning a keyed
 * result dictionary. Helper methods find unassigned or pre-assigned strings and resolve electrical
 * zones, using cached indexes. AddSingleString and AddMultiString select panels and build the
 * panel matrix inside a transaction, commit it, and only then await SolveManualStringAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.BoundaryRepresentation;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {

        // We process only one branch of a custom object.
        // All panels in the selected custom object are at the same angle.
        // We process from the left to the right similar to text reading.

        /// <summary>
        /// Assigns the strings given by their handles to the inverter or combiner box
        /// given by its handle, within its capacity, and reports the result.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object>
            AssignStringsToInverterByHandles(string inverterHandle,
                                             System.Collections.Generic.IList<string> stringHandles,
                                             string distributionMode)
        {
            // Every key a caller reads is filled with a default first, so each early return
            // carries the same shape with success false. The errors list is stored by reference,
            // so per-handle failures added later show up in the result without being stored again.
            var result = new System.Collections.Generic.Dictionary<string, object>();
            var errors = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>();
            result["assigned"] = 0;
            result["capacity"] = 0;
            result["capacity_remaining"] = 0;
            result["errors"] = errors;
            result["success"] = false;

            // These argument checks run before any drawing access, so a bad call only adds an
            // "error" entry.
            if (string.IsNullOrWhiteSpace(inverterHandle))
            {
                result["error"] = "inverter_handle is required";
                return result;
            }

            if (stringHandles == null || stringHandles.Count == 0)
            {
                result["error"] = "string_handles must contain at least one handle";
                return result;
            }

            // A fresh DrawingProperties is made on each call, so the string layer, tag colour and
            // zone data below are read anew. The inverter gathering call is skipped when no
            // document event handler exists.
            mDrawingProperties = new DrawingProperties();
            App.gDocumentEventHandler?.GetAllInverters(mDoc);

            // All reads and writes share one document lock and one transaction. Each early exit
            // commits before returning, and nothing has been opened for write at those points.
            using (DocumentLock docLock = mDoc.LockDocument())
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                Inverter inverter = null;
                BlockReference inverterBlock = null;
                // An unresolvable handle yields ObjectId.Null, which is reported as an error
                // rather than thrown.
                ObjectId inverterId = GetObjectIdFromHandle(mDb, inverterHandle);
                if (inverterId == ObjectId.Null)
                {
                    result["error"] = "inverter_handle '" + inverterHandle + "' does not resolve to any entity in this drawing";
                    tr.Commit();
                    return result;
                }

                inverterBlock = tr.GetObject(inverterId, OpenMode.ForRead) as BlockReference;
                if (inverterBlock == null)
                {
                    // The message names the runtime class of the object the handle points to, or
                    // "null" when it has none.
                    result["error"] = "inverter_handle '" + inverterHandle + "' is not a block reference (got " +
                                      (inverterId.ObjectClass?.Name ?? "null") + ")";
                    tr.Commit();
                    return result;
                }

                // CreateFromBlockReference returns null for a block that is not recognised as an
                // inverter or combiner box.
                inverter = Inverter.CreateFromBlockReference(tr, inverterBlock);
                if (inverter == null)
                {
                    result["error"] = "block '" + inverterHandle + "' is a block reference but not a recognised inverter / combiner box";
                    tr.Commit();
                    return result;
                }

                // The cable and circuit dictionaries are rebuilt from the drawing before the
                // lookup is built, so the lookup reflects the strings as they currently stand.
                GetCableAndCircuitDictionaries(mDb, tr);
                Dictionary<string, Cable> stringCableLookup = BuildStringCableLookup();

                // existingStrings stays zero when the inverter is not yet registered. Otherwise
                // the registered copy reloads its connected cables, and its string count is what
                // the capacity plan builds on.
                int existingStrings = 0;
                Inverter existingInverter = FindRegisteredCollectorForAssignment(inverter);
                if (existingInverter != null)
                {
                    existingInverter.FindConnectedCables(mDb, tr);
                    existingStrings = existingInverter.mStrings.Count;
                }

                int numMppt = GetCollectorNumMppt(inverter);
                int stringsPerMppt = GetCollectorStringsPerMppt(inverter);
                int stringsPerCollector = GetStringsPerCollector(inverter);
                // The MPPT layout falls back to a single MPPT holding every string when a count is
                // missing or the product disagrees with the collector total. For example, 2 MPPTs
                // × 4 strings against a total of 10 gives 8 ≠ 10, so it becomes 1 × 10. When the
                // total is not positive, the values are left unchanged for Plan to judge.
                if (numMppt <= 0 || stringsPerMppt <= 0 || (numMppt * stringsPerMppt) != stringsPerCollector)
                {
                    if (stringsPerCollector > 0)
                    {
                        numMppt = 1;
                        stringsPerMppt = stringsPerCollector;
                    }
                }

                // The drawing's own string layer takes precedence over the global setting. When
                // both are empty, the layer test below is skipped.
                string expectedStringLayer = mDrawingProperties.Default.StringLayer;
                if (string.IsNullOrEmpty(expectedStringLayer))
                    expectedStringLayer = mSettings.StringLayer;

                List<Cable> requestedStrings = new List<Cable>();
                // Each handle is trimmed and upper-cased, then resolved. Any failure is recorded
                // with a reason and the loop moves on, so one bad handle does not block the rest.
                // A handle listed twice is resolved and added twice.
                foreach (string rawHandle in stringHandles)
                {
                    string stringHandle = (rawHandle ?? "").Trim().ToUpper();
                    if (string.IsNullOrEmpty(stringHandle))
                    {
                        // The raw value is reported here, or an empty string for null, because the
                        // normalised handle is empty.
                        errors.Add(new System.Collections.Generic.Dictionary<string, string> { { "handle", rawHandle ?? "" }, { "reason", "empty handle" } });
                        continue;
                    }

                    ObjectId stringEntId = GetObjectIdFromHandle(mDb, stringHandle);
                    if (stringEntId == ObjectId.Null)
                    {
                        errors.Add(new System.Collections.Generic.Dictionary<string, string> { { "handle", stringHandle }, { "reason", "does not resolve to any entity" } });
                        continue;
                    }

                    Entity stringEnt = tr.GetObject(stringEntId, OpenMode.ForRead) as Entity;
                    if (stringEnt == null)
                    {
                        errors.Add(new System.Collections.Generic.Dictionary<string, string> { { "handle", stringHandle }, { "reason", "not an Entity" } });
                        continue;
                    }
                    // The layer match ignores case, so "Strings" and "STRINGS" are treated as the
                    // same layer.
                    if (!string.IsNullOrEmpty(expectedStringLayer) &&
                        !string.Equals(stringEnt.Layer, expectedStringLayer, StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add(new System.Collections.Generic.Dictionary<string, string> {
                            { "handle", stringHandle },
                            { "reason", "on layer '" + stringEnt.Layer + "', expected '" + expectedStringLayer + "'" }
                        });
                        continue;
                    }

                    // The lookup is tried first. GetCableById then falls back to a linear scan
                    // that compares only the cable and polyline handles.
                    Cable cable = GetCableById(stringHandle, tr, stringCableLookup);
                    if (cable == null)
                    {
                        errors.Add(new System.Collections.Generic.Dictionary<string, string> {
                            { "handle", stringHandle },
                            { "reason", "no Cable record found in the String dictionary (rebuild via GetCableAndCircuitDictionaries before calling this op)" }
                        });
                        continue;
                    }

                    requestedStrings.Add(cable);
                }

                // Only strings that passed every check are counted, so rejected handles consume no
                // capacity. Plan decides from the MPPT layout, the existing count and the
                // requested count whether the assignment fits.
                StringInverterAssignment.DistributionMode mode = StringInverterAssignment.ParseMode(distributionMode);
                StringInverterAssignment.AssignmentPlan plan = StringInverterAssignment.Plan(
                    numMppt, stringsPerMppt, existingStrings, requestedStrings.Count, mode);

                // These values are set before the success check, so a refused plan still reports
                // capacity, mode, inverter number and existing count alongside its error message.
                result["capacity"] = plan.Capacity;
                result["capacity_remaining"] = plan.CapacityRemaining;
                result["distribution_mode"] = mode.ToString();
                result["inverter_number"] = inverter.mNumber;
                result["existing_strings"] = existingStrings;

                if (!plan.Success)
                {
                    result["error"] = plan.ErrorMessage;
                    tr.Commit();
                    return result;
                }

                // In sequential mode the requested order is kept. Round robin deals strings into
                // one bucket per MPPT by index modulo numMppt, then joins the buckets. For
                // example, strings A–E with 2 MPPTs give buckets {A,C,E} and {B,D}, so the order
                // is A,C,E,B,D.
                List<Cable> assignmentOrder = requestedStrings;
                if (mode == StringInverterAssignment.DistributionMode.RoundRobin && requestedStrings.Count > 1)
                {
                    List<Cable>[] roundRobinBuckets = new List<Cable>[numMppt];
                    for (int bucket = 0; bucket < numMppt; bucket++)
                        roundRobinBuckets[bucket] = new List<Cable>();

                    for (int i = 0; i < requestedStrings.Count; i++)
                        roundRobinBuckets[i % numMppt].Add(requestedStrings[i]);

                    assignmentOrder = new List<Cable>(requestedStrings.Count);
                    foreach (List<Cable> bucket in roundRobinBuckets)
                        assignmentOrder.AddRange(bucket);
                }

                try
                {
                    // The next string number is the highest number found in all tag XData plus
                    // one. If the highest is 12, the strings here get 13, 14 and so on through
                    // mStringNumber++. With no tags, numbering starts at 1.
                    List<TagXData> tagDataList = GetAllTagXData(mDb, tr);
                    mStringNumber = 0;
                    foreach (TagXData tagData in tagDataList)
                    {
                        if (tagData.mStringNumber > mStringNumber)
                            mStringNumber = tagData.mStringNumber;
                    }
                    mStringNumber++;

                    Color colorTag = GetColorFromDescription(mDrawingProperties.Default.TagColor);
                    BlockReference invBlockRef = tr.GetObject(inverter.mId, OpenMode.ForWrite) as BlockReference;
                    int invColor;
                    // An inverter that already has strings keeps its colour unless that colour is
                    // index 0 (ByBlock) or 7. Otherwise the next colour comes from the type's
                    // colour array, indexed by the global App.mColorCtr. For example, a length of
                    // 4 and a counter of 6 pick index 2, and the counter is then advanced for the
                    // next inverter.
                    if (existingStrings > 0 && invBlockRef.ColorIndex != 0 && invBlockRef.ColorIndex != 7)
                    {
                        invColor = invBlockRef.ColorIndex;
                    }
                    else
                    {
                        int[] typeColorsInv = GetTypeColorArray(inverter.mNumber);
                        invColor = typeColorsInv[App.mColorCtr % typeColorsInv.Length];
                        App.mColorCtr++;
                    }
                    invBlockRef.ColorIndex = invColor;

                    // One StringPlacement, carrying the tag colour and the inverter number, is
                    // shared by every AssignStringToInverter call below. RegisterApp runs once,
                    // before any string is assigned.
                    StringPlacement sp = new StringPlacement(this, colorTag, true, true);
                    sp.mInverterNumber = inverter.mNumber;
                    RegisterApp(mDb);

                    foreach (Cable cable in assignmentOrder)
                    {
                        // Strings are assigned in assignmentOrder, each taking the current string
                        // number and then advancing it, so numbers follow the round-robin order
                        // when that mode is used.
                        AssignStringToInverter(tr, sp, cable, inverter, mStringNumber++, true);
                    }

                    // The commit comes before the result is finished. The remaining capacity is
                    // recomputed from the actual count; for example, a capacity of 12 with 3
                    // existing and 4 assigned leaves 5. Settings are saved only after the commit.
                    tr.Commit();

                    int assigned = assignmentOrder.Count;
                    result["assigned"] = assigned;
                    result["capacity_remaining"] = plan.Capacity - existingStrings - assigned;
                    result["success"] = true;
                    mSettings.Save();
                    return result;
                }
                catch (System.Exception ex)
                {
                    // The transaction is not committed on this path, so disposing it rolls back
                    // the drawing changes made in this call, including the inverter colour. The
                    // exception goes into the result and to telemetry.
                    result["error"] = "exception during XData write: " + ex.Message;
                    Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.AssignStringsToInverterByHandles");
                    return result;
                }
            }
        }

        /// <summary>
        /// Each string cable is reachable under several handles: its own, its polyline, its from
        /// and to entities, and its circuit text. Keys ignore case and the first cable to claim a
        /// handle keeps it. Without a "String" entry the lookup is empty.
        /// </summary>
        private Dictionary<string, Cable> BuildStringCableLookup()
        {
            var lookup = new Dictionary<string, Cable>(StringComparer.OrdinalIgnoreCase);
            if (App.gCableDictionary == null || !App.gCableDictionary.ContainsKey("String"))
                return lookup;

            foreach (Cable cable in App.gCableDictionary["String"])
            {
                if (cable == null)
                    continue;

                if (!string.IsNullOrWhiteSpace(cable.mHandle) && !lookup.ContainsKey(cable.mHandle))
                    lookup[cable.mHandle] = cable;

                AddCableLookupHandle(lookup, cable, cable.mCableData?.mPolylineHandle);
                AddCableLookupHandle(lookup, cable, cable.mCableData?.mFromHandle);
                AddCableLookupHandle(lookup, cable, cable.mCableData?.mToHandle);
                AddCableLookupHandle(lookup, cable, cable.mCableData?.mCircuitTextHandle);
            }

            return lookup;
        }

        private void AddCableLookupHandle(Dictionary<string, Cable> lookup, Cable cable, string handle)
        {
            // Blank handles are skipped, and an existing key is never overwritten, which keeps
            // first-wins ordering across the cables.
            if (lookup == null || cable == null || string.IsNullOrWhiteSpace(handle))
                return;

            if (!lookup.ContainsKey(handle))
                lookup[handle] = cable;
        }

        /// <summary>
        /// The id is trimmed and tried in the optional lookup. Failing that, the cables are scanned
        /// and the first one whose own or polyline handle matches, ignoring case, is returned.
        /// From, to and circuit-text handles resolve only through the lookup. Null is returned for
        /// a blank id or no match.
        /// </summary>
        private Cable GetCableById(string cableId, Transaction tr, Dictionary<string, Cable> cableLookup = null)
        {
            if (string.IsNullOrWhiteSpace(cableId))
                return null;

            string cableHandle = cableId.Trim();
            if (cableLookup != null && cableLookup.TryGetValue(cableHandle, out Cable foundCable))
                return foundCable;

            if (App.gCableDictionary == null || !App.gCableDictionary.ContainsKey("String"))
                return null;

            foreach (Cable cable in App.gCableDictionary["String"])
            {
                if (cable == null)
                    continue;

                if (string.Equals(cable.mHandle, cableHandle, StringComparison.OrdinalIgnoreCase))
                    return cable;

                if (string.Equals(cable.mCableData?.mPolylineHandle, cableHandle, StringComparison.OrdinalIgnoreCase))
                    return cable;
            }

            return null;
        }

        /// <summary>
        /// True when the project has any electrical zones configured.
        /// </summary>
        private bool HasElectricalZonesConfigured()
        {
            // Each step is null-conditional, so a missing properties object, default or zone list
            // all count as not configured.
            var zones = mDrawingProperties?.Default?.ElectricalZones;
            return zones != null && zones.Count > 0;
        }

        /// <summary>
        /// Per-cable cached zone lookup. Short-circuits when no zones are
        /// configured.
        /// </summary>
        private string GetElectricalZoneForCableCached(
            Cable cable,
            Dictionary<string, string> stringZoneCache,
            bool hasElectricalZones)
        {
            // With no zones configured, this returns null at once, without touching the cache or
            // computing a zone.
            if (!hasElectricalZones || cable == null)
                return null;

            // The cache is keyed by cable handle, so a cable without a handle bypasses it and is
            // computed every time.
            string key = cable.mHandle;
            if (string.IsNullOrWhiteSpace(key))
                return GetElectricalZoneForCable(cable);

            if (stringZoneCache != null && stringZoneCache.TryGetValue(key, out string cached))
                return cached;

            string zone = GetElectricalZoneForCable(cable);
            if (stringZoneCache != null)
                stringZoneCache[key] = zone ?? "";
            return zone;
        }

        private string GetElectricalZoneForCable(Cable cable)
        {
            if (cable == null || mDrawingProperties == null)
                return null;

            DrawingPropertiesJson dp = mDrawingProperties.Default;
            if (dp == null || dp.ElectricalZones == null || dp.ElectricalZones.Count == 0)
                return null;

            // Rebuild the panel → zone map only when the data source changes.
            if (!ReferenceEquals(panelZoneIndexSource, dp) || panelZoneIndex == null)
            {
                // The cached index is tied to the DrawingPropertiesJson instance by reference. A
                // new DrawingProperties, such as the one created in
                // AssignStringsToInverterByHandles, forces the index to be rebuilt on the next
                // call.
                panelZoneIndexSource = dp;
                panelZoneIndex = dp.BuildPanelZoneIndex();
            }

            // The zone is taken first from the cable's module handles through the index. Only when
            // that yields nothing, and cable data exists, does it fall back to the zone of the
            // from panel and then the to panel.
            string zone = ZoneInverterAllocation.ZoneOfModules(cable.mCableData?.mPanelHandles, panelZoneIndex);

            if (zone != null || cable.mCableData == null)
                return zone;

            zone = dp.GetElectricalZoneForPanel(cable.mCableData.mFromHandle);
            if (zone == null)
                zone = dp.GetElectricalZoneForPanel(cable.mCableData.mToHandle);

            return zone;
        }

        private List<Cable> GetUnassignedStrings(Inverter inverter, Transaction tr)
        {
            List<Cable> unassignedStrings = new List<Cable>();

            if (App.gCableDictionary != null && App.gCableDictionary.ContainsKey("String"))
            {
                foreach (Cable cable in App.gCableDictionary["String"])
                {
                    // A circuit value of "-" marks an unassigned string. Strings whose polyline
                    // does not open as a Polyline are left out. Each kept string gets its centroid
                    // and, when an inverter is given, its nearest distance from the polyline curve
                    // to the inverter insertion point.
                    if (cable.mCableData.mCircuit == "-")
                    {
                        Polyline polyline = tr.GetObject(cable.mPolylineObjectId, OpenMode.ForRead) as Polyline;
                        if (polyline != null)
                        {
                            cable.Centroid = GetCableCentroid(polyline);

                            Curve3d stringCurve = polyline.GetGeCurve();
                            if (inverter != null)
                                cable.mDistanceToInvertor = stringCurve.GetDistanceTo(inverter.mInsertPt.as3d());
                            unassignedStrings.Add(cable);
                        }
                    }
                }
            }

            // Sort by distance to inverter
            if (inverter != null)
            {
                // The sort is ascending, so the closest string comes first. Without an inverter,
                // the list stays in dictionary order.
                unassignedStrings.Sort((c1, c2) => c1.mDistanceToInvertor.CompareTo(c2.mDistanceToInvertor));
            }

            return unassignedStrings;
        }


        /// <summary>
        /// Three fallbacks are tried in turn, each guarded because geometry access can throw. First
        /// the centre of the extents box: (0,0)–(10,4) gives (5,2). Then the average of the
        /// vertices: (0,0),(10,0),(10,4) gives about (6.67,1.33). Then the start point, and finally
        /// the origin.
        /// </summary>
        private Point2d GetCableCentroid(Polyline polyline)
        {
            if (polyline == null)
                return new Point2d(0, 0);

            try
            {
                Extents3d extents = polyline.GeometricExtents;
                return new Point2d(
                    (extents.MinPoint.X + extents.MaxPoint.X) * 0.5,
                    (extents.MinPoint.Y + extents.MaxPoint.Y) * 0.5);
            }
            catch
            {
            }

            try
            {
                int num = polyline.NumberOfVertices;
                if (num > 0)
                {
                    double sumX = 0, sumY = 0;
                    for (int i = 0; i < num; i++)
                    {
                        Point2d pt = polyline.GetPoint2dAt(i);
                        sumX += pt.X;
                        sumY += pt.Y;
                    }
                    return new Point2d(sumX / num, sumY / num);
                }
            }
            catch
            {
            }

            try
            {
                return polyline.StartPoint.as2d();
            }
            catch
            {
                return new Point2d(0, 0);
            }
        }

        /// <summary>
        /// Get strings that are already pre-assigned to a specific inverter
        /// (from circuit text) but not yet registered with the inverter object.
        /// </summary>
        private List<Cable> GetStringsPreAssignedToInverter(int inverterNumber, Transaction tr)
        {
            List<Cable> result = new List<Cable>();

            // Build a HashSet of all handles already registered across all
            // inverters — used for O(1) exclusion checks below.
            HashSet<string> registeredHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (App.gInverterList != null)
            {
                foreach (Inverter inv in App.gInverterList)
                {
                    if (inv.mStrings != null)
                    {
                        foreach (Cable c in inv.mStrings)
                            registeredHandles.Add(c.mHandle);
                    }
                }
            }

            if (App.gCableDictionary != null && App.gCableDictionary.ContainsKey("String"))
            {
                foreach (Cable cable in App.gCableDictionary["String"])
                {
                    // A string qualifies only when its inverter number matches, its circuit is not
                    // "-", and its handle is not registered with any inverter in
                    // App.gInverterList, not just the target one.
                    if (cable.mInverterNumber == inverterNumber &&
                        !registeredHandles.Contains(cable.mHandle) &&
                        cable.mCableData.mCircuit != "-")
                    {
                        // Verify the polyline still exists in the drawing
                        Polyline pl = tr.GetObject(cable.mPolylineObjectId, OpenMode.ForRead) as Polyline;
                        if (pl != null)
                            result.Add(cable);
                    }
                }
            }

            return result;
        }

        // -dp Add a single string

        public void AddSingleString()
        {
            try
            {
                // The async body runs through CommandThreadAsyncPump with the AutoCAD UI pump. Any
                // exception that escapes is written to the command line and sent to telemetry, and
                // a telemetry failure is itself swallowed.
                CommandThreadAsyncPump.Run(
                    () => AddSingleStringAsync(),
                    AutoCadUiPump.Pump,
                    50);
            }
            catch (System.Exception ex)
            {
                mWriter?.WriteMessage("\nCommand failed: " + ex.GetType().Name + ": " + ex.Message + "\n");
                try { Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.AddSingleString.SyncWrapper"); } catch { }
            }
        }

        private async System.Threading.Tasks.Task AddSingleStringAsync()
        {
            // Panel selection and matrix setup share this transaction. An early return disposes it
            // without committing, and SolveManualStringAsync runs only after it has been committed
            // and closed.
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                SetInstallationDesign();

                Dictionary<string, Cable> existingStringMap = GetPanelToStringMap(tr);

                // Select panels
                bool startedWithClick;
                bool endedWithClick;
                List<Panel> panelsSelected = SelectPanels(tr, "\nSelect panels for single string: ",
                                                          out startedWithClick, out endedWithClick, existingStringMap,
                                                          mWaitForClick: true, mIgnoreExistingStrings: false, mIgnoreQuadrilaterals: false);

                if (panelsSelected.Count == 0)
                {
                    mWriter.WriteMessage("\nNo panels selected. Command cancelled.");
                    return;
                }

                // Extract panel definition from first panel
                string firstPanelHandle = panelsSelected[0].mHandle;
                // A handle of the form "block:sub" names a panel inside a block reference. The
                // part before the colon is the block's own handle, used here to choose the panel
                // definition.
                if (firstPanelHandle.Contains(":"))
                    firstPanelHandle = firstPanelHandle.Split(':')[0];

                mPanelDef = ChoosePanelDefinition(tr, GetObjectIdFromHandle(mDb, firstPanelHandle), mInstallationDesign);

                if (mPanelDef == null)
                {
                    mWriter.WriteMessage("\nFailed to determine panel definition");
                    return;
                }

                // For panels inside blocks, extract the rectangles from their block
                foreach (Panel panel in panelsSelected)
                {
                    // For nested panels, the block's rectangles are added to mRectangleDictionary
                    // under lower-cased handles. Existing keys are left as they are, so repeated
                    // panels from the same block add nothing new.
                    if (panel.mHandle.Contains(":"))
                    {
                        string[] panelParts = panel.mHandle.Split(':');
                        ObjectId blockId = GetObjectIdFromHandle(mDb, panelParts[0]);
                        if (blockId != ObjectId.Null)
                        {
                            BlockReference blockRef = tr.GetObject(blockId, OpenMode.ForRead) as BlockReference;
                            if (blockRef != null)
                            {
                                // Extract all rectangles from block definition
                                List<Rectangle> extractedRectangles = ExtractRectanglesFromBlock(tr, blockRef, blockRef.Handle.ToString());

                                // Add to dictionary for GetRectanglesWindowAndCrossing
                                foreach (Rectangle rect in extractedRectangles)
                                {
                                    if (!mRectangleDictionary.ContainsKey(rect.mHandle.ToLower()))
                                    {
                                        mRectangleDictionary.TryAdd(rect.mHandle.ToLower(), rect);
                                    }
                                }
                            }
                        }
                    }
                }

                // GetOrderedPanels() - not in stringing commands, so do this here
                PanelGroup panelGroup = new PanelGroup(panelsSelected[0].mAngle);
                panelGroup.mPanels = panelsSelected;
                panelGroup.SetExtents();

                // Calculate mRowAngle from parsed panels (needed for PanelMatrix.mRowAngle)
                mRowAngle = panelGroup.mRowAngle;
                mTotalPanels = panelsSelected.Count;

                // A matrix that cannot be built ends the command without committing and without
                // solving.
                if (!BuildPanelMatrixFromGroup(panelGroup))
                {
                    return;
                }

                WriteJson();
                // In single-string mode the sequence length equals the number of selected panels,
                // so the whole selection forms one string and Sequences holds that single length.
                mPanelsInSequence = panelsSelected.Count;
                calculatePlusMinus();

                // Modify carries the plus and minus values set by calculatePlusMinus, in that
                // order.
                mMatrixJsonInput.Modify = new List<int>() { mModifyPlus, mModifyMinus };
                mMatrixJsonInput.Sequences = new List<int> { mPanelsInSequence };
                tr.Commit();
            }

            await SolveManualStringAsync(isSingleStringMode: true);
        }


        // -dp Add multiple strings.
        // The string length is read from the settings (NumPanelsInSequence).
        public void AddMultiString()
        {
            // Run the auto-string without freezing the AutoCAD MDI; status +
            // window pump on CommandThreadAsyncPump.
            try
            {
                CommandThreadAsyncPump.Run(
                    () => AddMultiStringAsync(),
                    AutoCadUiPump.Pump,
                    50);
            }
            catch (System.Exception ex)
            {
                mWriter?.WriteMessage("\nCommand failed: " + ex.GetType().Name + ": " + ex.Message + "\n");
                try { Test1.Telemetry.Telemetry.TrackException(ex, "AddMultiString.SyncWrapper"); } catch { }
            }
        }

        private async System.Threading.Tasks.Task AddMultiStringAsync()
        {
            // Refresh the drawing's string settings from the global settings.
            mDrawingProperties.Default.SyncFromGlobalSettings();

            // Source the string length from settings instead of asking the user per row.
            int stringLength = mSettings.NumPanelsInSequence;
            // A non-positive configured length stops the command before any transaction or
            // selection.
            if (stringLength <= 0)
            {
                mWriter.WriteMessage("\nNo string length configured. Please set NumPanelsInSequence in settings.");
                return;
            }

            mWriter.WriteMessage($"\nMULTI STRING mode - selection will be divided into {stringLength}-panel strings.");

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                SetInstallationDesign();

                Dictionary<string, Cable> existingStringMap = GetPanelToStringMap(tr);

                bool startedWithClick, endedWithClick;
                // Unlike single-string mode, this selection passes mIgnoreQuadrilaterals: true.
                List<Panel> panelsSelected = SelectPanels(tr,
                    $"\nSelect panels for {stringLength}-panel strings: ",
                    out startedWithClick, out endedWithClick, existingStringMap,
                    mWaitForClick: true, mIgnoreExistingStrings: false, mIgnoreQuadrilaterals: true);

                if (panelsSelected.Count == 0)
                {
                    mWriter.WriteMessage("\nNo panels selected. Command cancelled.");
                    return;
                }

                mWriter.WriteMessage($"\n{panelsSelected.Count} panels selected");

                string firstPanelHandle = panelsSelected[0].mHandle;
                if (firstPanelHandle.Contains(":"))
                    firstPanelHandle = firstPanelHandle.Split(':')[0];

                mPanelDef = ChoosePanelDefinition(tr, GetObjectIdFromHandle(mDb, firstPanelHandle), mInstallationDesign);

                if (mPanelDef == null)
                {
                    mWriter.WriteMessage("\nFailed to determine panel definition");
                    return;
                }

                foreach (Panel panel in panelsSelected)
                {
                    if (panel.mHandle.Contains(":"))
                    {
                        string[] parts = panel.mHandle.Split(':');
                        ObjectId blockId = GetObjectIdFromHandle(mDb, parts[0]);
                        if (blockId != ObjectId.Null)
                        {
                            BlockReference blockRef = tr.GetObject(blockId, OpenMode.ForRead) as BlockReference;
                            if (blockRef != null)
                            {
                                var extracted = ExtractRectanglesFromBlock(tr, blockRef, blockRef.Handle.ToString());
                                foreach (Rectangle rect in extracted)
                                {
                                    if (!mRectangleDictionary.ContainsKey(rect.mHandle.ToLower()))
                                        mRectangleDictionary.TryAdd(rect.mHandle.ToLower(), rect);
                                }
                            }
                        }
                    }
                }

                PanelGroup panelGroup = new PanelGroup(panelsSelected[0].mAngle);
                panelGroup.mPanels = panelsSelected;
                panelGroup.SetExtents();

                mRowAngle = panelGroup.mRowAngle;
                mTotalPanels = panelsSelected.Count;

                if (!BuildPanelMatrixFromGroup(panelGroup))
                {
                    return;
                }

                WriteJson();
                // The configured length, rather than the selection size, drives the division into
                // strings. Unlike single-string mode, Sequences is not set here.
                mPanelsInSequence = stringLength;
                calculatePlusMinus();

                mMatrixJsonInput.Modify = new List<int>() { mModifyPlus, mModifyMinus };
                tr.Commit();
            }

            // The solver runs after the transaction has been committed and disposed, in
            // multi-string mode.
            await SolveManualStringAsync(isSingleStringMode: false);
        }
    }
}
