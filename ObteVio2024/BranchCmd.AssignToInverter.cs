/*
 * Assigns string cables (polylines on the string layer) to an inverter or combiner block in the
 * drawing, and offers lookups that other commands use to find unassigned, pre-assigned or zoned
 * strings. AssignStringsToInverterByHandles is the batch entry point: it locks the document,
 * resolves the inverter, indexes App.gCableDictionary["String"] by handle, checks each requested
 * handle, asks StringInverterAssignment.Plan whether the collector has room, and may reorder the
 * cables round-robin. It then takes the next free string number and a colour, and calls
 * AssignStringToInverter per cable inside one transaction. AssignStringToInverter first calls
 * EnsureStringAnnotationMetadata, which rebuilds missing endpoint markers and tag before the XData
 * is written. Shared state includes mStringNumber, the global App.mColorCtr colour counter,
 * mDrawingProperties and the cached panel-zone index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Interop.Common;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Test1.Telemetry;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Turns a handle into an ObjectId through GetObjectIdFromHandle on mDb and opens it
        /// without allowing erased objects. The result is cast to T. It returns false for a null
        /// transaction, a blank handle, an unresolved handle, an object of another type, or any
        /// exception. When an exception is caught, both outputs are reset. When only the cast
        /// fails, id keeps the resolved ObjectId and entity is null.
        /// </summary>
        private bool TryResolveEntity<T>(Transaction tr, string handle, OpenMode openMode, out ObjectId id, out T entity) where T : Entity
        {
            id = ObjectId.Null;
            entity = null;
            if (tr == null || string.IsNullOrWhiteSpace(handle))
            {
                return false;
            }

            try
            {
                id = GetObjectIdFromHandle(mDb, handle);
                if (id == ObjectId.Null)
                {
                    return false;
                }

                // The as cast yields null for any other entity type, so a handle that now points
                // at, say, a Polyline counts as unresolved for T.
                entity = tr.GetObject(id, openMode, false) as T;
                return entity != null;
            }
            catch
            {
                id = ObjectId.Null;
                entity = null;
                return false;
            }
        }

        /// <summary>
        /// Decides whether the string's annotations must be rebuilt. It returns true when the from,
        /// to or tag handle equals the polyline handle, because the polyline was standing in for
        /// its own annotation. It also returns true when the from or to BlockReference, or the tag
        /// MText, no longer resolves. A null transaction or null data gives false, so no rebuild is
        /// attempted.
        /// </summary>
        private bool NeedsStringAnnotationHydration(Transaction tr, CableData cableData)
        {
            if (tr == null || cableData == null)
            {
                return false;
            }

            string polylineHandle = cableData.mPolylineHandle ?? "";
            if (
                string.Equals(cableData.mFromHandle, polylineHandle, StringComparison.OrdinalIgnoreCase)
                || string.Equals(cableData.mToHandle, polylineHandle, StringComparison.OrdinalIgnoreCase)
                || string.Equals(cableData.mCircuitTextHandle, polylineHandle, StringComparison.OrdinalIgnoreCase)
            )
            {
                return true;
            }

            // Objects are only opened for read here, so this check changes nothing. A blank handle
            // fails TryResolveEntity and therefore also triggers a rebuild.
            return
                !TryResolveEntity<BlockReference>(tr, cableData.mFromHandle, OpenMode.ForRead, out _, out _)
                || !TryResolveEntity<BlockReference>(tr, cableData.mToHandle, OpenMode.ForRead, out _, out _)
                || !TryResolveEntity<MText>(tr, cableData.mCircuitTextHandle, OpenMode.ForRead, out _, out _);
        }

        /// <summary>
        /// Erases a separate endpoint marker point of a skeleton polyline, unless the endpoint
        /// handle is the polyline itself.
        /// </summary>
        private void EraseSkeletonEndpointMarker(Transaction tr, string handle, string polylineHandle)
        {
            // Blank handles are ignored, so a cable data record with an empty endpoint handle
            // needs no special case from the caller.
            if (tr == null || string.IsNullOrWhiteSpace(handle))
            {
                return;
            }

            // The polyline itself may serve as its own endpoint.
            if (string.Equals(handle, polylineHandle, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Only a DBPoint is erased. A BlockReference or any other entity at this handle is
            // left untouched, and EnsureStringAnnotationMetadata erases endpoint blocks
            // separately.
            try
            {
                ObjectId id = GetObjectIdFromHandle(mDb, handle);
                if (id == ObjectId.Null)
                {
                    return;
                }

                DBPoint marker = tr.GetObject(id, OpenMode.ForWrite, false) as DBPoint;
                // The IsErased check keeps Erase from being called twice on the same marker.
                if (marker != null && !marker.IsErased)
                {
                    marker.Erase();
                }
            }
            catch
            {
                // Already erased or unavailable.
            }
        }

        // Ensures the cable carries mCableData pointing at real string annotations. When the
        // endpoints or the tag are missing (or are the polyline itself), the start markers and
        // label are created here. No-op for a cable that already has string metadata.
        private CableData EnsureStringAnnotationMetadata(
            Transaction tr,
            StringPlacement stringPlacement,
            Cable cable,
            Polyline polyline,
            string formattedTagText,
            int endpointColorIndex)
        {
            // Guard failures return the incoming cableData unchanged, which may itself be null.
            // The caller then works with whatever data the cable already had.
            CableData cableData = cable?.mCableData;
            if (tr == null || stringPlacement == null || cable == null || polyline == null || cableData == null)
            {
                return cableData;
            }

            if (!NeedsStringAnnotationHydration(tr, cableData))
            {
                return cableData;
            }

            // The placement's layer and width are refreshed from the drawing defaults, and the
            // module scale is applied, before anything is created. New markers and the tag
            // therefore follow the current drawing settings rather than those from when the
            // placement was built.
            stringPlacement.mStringLayer = mDrawingProperties.Default.StringLayer;
            stringPlacement.mStringWidth = mDrawingProperties.Default.StringWidth;
            stringPlacement.ApplyModuleScale(mModuleScaleDU);

            // The new annotations are created before any old ones are erased. If creation fails,
            // the old markers, tag and metadata stay exactly as they were.
            if (!stringPlacement.TryCreateStringAnnotations(
                    tr, polyline, formattedTagText, endpointColorIndex,
                    out string fromHandle, out string toHandle, out string tagHandle))
            {
                return cableData;
            }

            // One object per string: erase the old separate endpoint markers, and any endpoint
            // boxes and tag that survived, so none is left twice.
            EraseSkeletonEndpointMarker(tr, cableData.mFromHandle, cableData.mPolylineHandle);
            // Both endpoint markers are erased using the old handles, which are still held in
            // cableData. The new handles exist only in the local out variables at this point.
            EraseSkeletonEndpointMarker(tr, cableData.mToHandle, cableData.mPolylineHandle);
            // Any old endpoint BlockReference or tag MText that still resolves is erased too. Only
            // the annotations just created remain for this string.
            if (TryResolveEntity<BlockReference>(tr, cableData.mFromHandle, OpenMode.ForWrite, out _, out BlockReference oldFrom))
            {
                oldFrom.Erase();
            }
            if (TryResolveEntity<BlockReference>(tr, cableData.mToHandle, OpenMode.ForWrite, out _, out BlockReference oldTo))
            {
                oldTo.Erase();
            }
            if (TryResolveEntity<MText>(tr, cableData.mCircuitTextHandle, OpenMode.ForWrite, out _, out MText oldTag))
            {
                oldTag.Erase();
            }

            // A new CableData is built rather than the old one being edited. The cable type,
            // circuit, polyline handle and panel count are kept, and only the three annotation
            // handles are replaced by the new ones.
            CableData updated = new CableData(
                cableData.mCableType,
                cableData.mCircuit,
                cableData.mPolylineHandle,
                fromHandle,
                toHandle,
                tagHandle,
                cableData.mNumPanels);

            // The panel handle list is copied so the new record does not share a list with the old
            // one. A null list becomes an empty list.
            updated.mPanelHandles = cableData.mPanelHandles == null
                ? new List<string>()
                : new List<string>(cableData.mPanelHandles);

            // The cable now points at the new record. Callers must use the returned value, as
            // AssignStringToInverter does by reassigning its local cableData.
            cable.mCableData = updated;
            return updated;
        }

        /// <summary>
        /// Writes one string's assignment inside the caller's transaction. It opens the inverter
        /// block and string polyline for write, builds the circuit tag and makes sure the
        /// annotations exist. It then recolours them, writes TagXData on the tag and CableXData on
        /// the polyline, and updates the in-memory cable and collector. Any exception is caught and
        /// written to mWriter without being rethrown, so a batch caller carries on and still
        /// commits. A cable with null mCableData is skipped. Passing saveSettings false lets a
        /// batch caller save once after committing.
        /// </summary>
        private void AssignStringToInverter(
            Transaction tr,
            StringPlacement stringPlacement,
            Cable cable,
            Inverter inverter,
            int stringNumber,
            bool saveSettings = true,
            int? mpptInputNumber = null,
            int? allocationNumMppt = null,
            int? allocationStringsPerMppt = null)
        {
            try
            {
                CableData cableData = cable.mCableData;
                if (cableData != null)
                {
                    BlockReference br = tr.GetObject(inverter.mId, OpenMode.ForWrite) as BlockReference;
                    if (br == null)
                    {
                        // Throwing here goes straight to the catch below, which only prints the
                        // message. Nothing further is written for this string.
                        throw new System.Exception("Null BlockReference");
                    }

                    Polyline polyline = tr.GetObject(cable.mPolylineObjectId, OpenMode.ForWrite) as Polyline;
                    if (polyline == null)
                    {
                        throw new System.Exception("String polyline was not found.");
                    }

                    // Resolve how strings are divided between the collector's MPPTs and build the
                    // letter/number tag from the allocation. Null means "derive it" from the collector.
                    int numMppt = allocationNumMppt ?? GetCollectorNumMppt(inverter);
                    // Each null allocation argument falls back to the collector's own values. When
                    // mpptInputNumber is null, the string number is used as the input number.
                    int stringsPerMppt = allocationStringsPerMppt ?? GetCollectorStringsPerMppt(inverter);
                    CircuitNumber circuitNumber = new CircuitNumber(
                        inverter.mNumber,
                        mpptInputNumber ?? stringNumber,
                        numMppt,
                        stringsPerMppt,
                        stringNumber);
                    string tagText = circuitNumber.mTagText;
                    // The tag text is wrapped in MText inline formatting that sets the Arial font
                    // and a 0.85 tracking factor. The outer braces limit that formatting to the
                    // tag text.
                    string formattedTagText = "{\\fArial|b0|i0|c0|p34;\\T0.85;" + tagText + "}";

                    // If the string has no usable annotations, build the start markers and label
                    // here instead of failing.
                    cableData = EnsureStringAnnotationMetadata(
                        tr,
                        stringPlacement,
                        cable,
                        polyline,
                        formattedTagText,
                        br.ColorIndex);

                    // The tag and endpoints are looked up again from cableData, which may now hold
                    // the handles of annotations just created. The endpoint ids are used only for
                    // recolouring.
                    TryResolveEntity<MText>(tr, cableData.mCircuitTextHandle, out ObjectId _, out MText mText);
                    TryResolveEntity<BlockReference>(tr, cableData.mFromHandle, out ObjectId fromId, out _);
                    TryResolveEntity<BlockReference>(tr, cableData.mToHandle, out ObjectId toId, out _);

                    List<ObjectId> annotationIds = new List<ObjectId>
                    {
                        fromId,
                        toId,
                    };

                    foreach (ObjectId annotationId in annotationIds)
                    {
                        // Any id left as ObjectId.Null is skipped, so a missing endpoint does not
                        // stop the other one from being recoloured.
                        if (annotationId == ObjectId.Null)
                        {
                            continue;
                        }

                        Entity annotation = tr.GetObject(annotationId, OpenMode.ForWrite) as Entity;
                        if (annotation != null)
                        {
                            annotation.ColorIndex = br.ColorIndex;
                        }
                    }

                    // The polyline and both endpoint markers take the inverter block's colour
                    // index. The batch caller sets that colour on the block before calling this
                    // method.
                    polyline.ColorIndex = br.ColorIndex;

                    // This is the collector's total string count. For example, 4 MPPTs × 3 strings
                    // per MPPT gives 12, and that number is stored in the tag XData.
                    int uNumberOfStrings = numMppt * stringsPerMppt;

                    if (mText != null)
                    {
                        // The tag text itself is drawn in colour index 7. The inverter colour is
                        // carried in the TagXData instead of being applied to the MText.
                        mText.ColorIndex = 7;
                        mText.Contents = formattedTagText;
                        TagXData tagXData = new TagXData(
                            numMppt,
                            stringsPerMppt,
                            stringNumber,
                            inverter.mNumber,
                            circuitNumber.mpptLetter.ToString(),
                            uNumberOfStrings,
                            stringPlacement.mTerminalNumber,
                            br.ColorIndex
                        );

                        // XData is replaced only when TagXData reports itself valid. Otherwise the
                        // tag keeps whatever XData it already had.
                        if (tagXData.mValid)
                        {
                            mText.XData = tagXData.BuildResultBuffer();
                        }
                    }

                    CableXData cableXData = new CableXData(
                        AppConstants.String,
                        tagText,
                        cableData.mFromHandle,
                        cableData.mToHandle,
                        mText == null ? cableData.mCircuitTextHandle : mText.Handle.ToString(),
                        cableData.mNumPanels,
                        cableData.mPanelHandles);

                    if (cableXData.mValid)
                    {
                        polyline.XData = cableXData.BuildResultBufferPanels();
                    }

                    // Setting the circuit to the tag text means the cable no longer carries "-".
                    // GetUnassignedStrings will therefore stop listing it as unassigned.
                    cable.mCableData.mCircuit = tagText;
                    cable.mInverterNumber = inverter.mNumber;
                    AddAssignedStringToRegisteredCollector(inverter, cable);

                    if (saveSettings)
                    {
                        mSettings.Save();
                    }
                }
            }
            catch (System.Exception ex)
            {

                // Only the message is written. The transaction stays open and the caller decides
                // whether to commit it.
                mWriter.WriteMessage("\nException in AssignStringToInverter: " + ex.Message);
            }
        }

        /// <summary>
        /// Connects the supplied string handles to the inverter identified by handle, honouring its
        /// existing assigned strings and the requested distribution mode. Returns JSON-shaped
        /// diagnostics rather than throwing.
        /// </summary>
        public Dictionary<string, object> AssignStringsToInverterByHandles(
            string inverterHandle,
            IList<string> stringHandles,
            string distributionMode)
        {
            // The response is filled with zero and false defaults first, so every early return
            // carries the same keys. Rejected handles are collected in the shared errors list.
            Dictionary<string, object> response = new Dictionary<string, object>();
            List<Dictionary<string, string>> errors = new List<Dictionary<string, string>>();
            response["assigned"] = 0;
            response["capacity"] = 0;
            response["capacity_remaining"] = 0;
            response["errors"] = errors;
            response["success"] = false;

            if (string.IsNullOrWhiteSpace(inverterHandle))
            {
                response["error"] = "inverter_handle is required";
                return response;
            }
            if (stringHandles == null || stringHandles.Count == 0)
            {
                response["error"] = "string_handles must contain at least one handle";
                return response;
            }

            // The drawing properties are rebuilt on each call, so the string layer, tag colour and
            // zones reflect the current defaults.
            mDrawingProperties = new DrawingProperties();
            // The inverter list is refreshed when an event handler exists. The null-conditional
            // call skips this when there is none.
            App.gDocumentEventHandler?.GetAllInverters(mDoc);

            // The document is locked and one transaction covers every read and write. The early
            // error returns below commit before returning; at that point objects have only been
            // opened for read.
            using (mDoc.LockDocument())
            {
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    Inverter inverter = null;
                    BlockReference inverterBlock = null;

                    ObjectId inverterId = GetObjectIdFromHandle(mDb, inverterHandle);
                    if (inverterId == ObjectId.Null)
                    {
                        response["error"] = $"inverter_handle '{inverterHandle}' does not resolve to any entity in this drawing";
                        tr.Commit();
                        return response;
                    }

                    inverterBlock = tr.GetObject(inverterId, OpenMode.ForRead) as BlockReference;
                    if (inverterBlock == null)
                    {
                        response["error"] = $"inverter_handle '{inverterHandle}' is not a block reference (got {inverterId.ObjectClass?.Name ?? "null"})";
                        tr.Commit();
                        return response;
                    }

                    // A BlockReference that is not recognised as an inverter or combiner box
                    // yields null and is reported as its own error.
                    inverter = Inverter.CreateFromBlockReference(tr, inverterBlock);
                    if (inverter == null)
                    {
                        response["error"] = $"block '{inverterHandle}' is a block reference but not a recognised inverter / combiner box";
                        tr.Commit();
                        return response;
                    }

                    // Load the cable dictionaries before resolving strings
                    GetCableAndCircuitDictionaries(mDb, tr);
                    Dictionary<string, Cable> stringCablesByHandle = BuildStringCableLookup();

                    // Existing assigned strings
                    int existingCount = 0;
                    // The existing count comes from the registered collector after
                    // FindConnectedCables refreshes its mStrings. With no registered collector,
                    // the inverter is treated as empty.
                    Inverter registeredCollector = FindRegisteredCollectorForAssignment(inverter);
                    if (registeredCollector != null)
                    {
                        registeredCollector.FindConnectedCables(mDb, tr);
                        existingCount = registeredCollector.mStrings.Count;
                    }

                    // Inverter topology
                    int numMppt = GetCollectorNumMppt(inverter);
                    int stringsPerMppt = GetCollectorStringsPerMppt(inverter);
                    int stringsPerCollector = GetStringsPerCollector(inverter);
                    // If the MPPT layout is missing or inconsistent but the collector total is
                    // known, the inverter is treated as one MPPT holding every string. For
                    // example, 3 MPPTs × 4 against a total of 10 gives 12 ≠ 10, so the values
                    // become 1 × 10. A non-positive total leaves the values as they are for the
                    // plan to judge.
                    if (numMppt <= 0 || stringsPerMppt <= 0 || (numMppt * stringsPerMppt) != stringsPerCollector)
                    {
                        if (stringsPerCollector > 0)
                        {
                            numMppt = 1;
                            stringsPerMppt = stringsPerCollector;
                        }
                    }

                    // Resolve handles -> Cables (validating they're really strings)
                    string requiredLayer = mDrawingProperties.Default.StringLayer;
                    // The settings layer is used when the drawing default is empty. If both are
                    // empty, the layer check below is skipped.
                    if (string.IsNullOrEmpty(requiredLayer))
                    {
                        requiredLayer = mSettings.StringLayer;
                    }

                    List<Cable> selectedCables = new List<Cable>();
                    foreach (string rawHandle in stringHandles)
                    {
                        // Handles are trimmed and upper-cased. Each rejected handle adds an entry
                        // to errors and the loop moves on, so one bad handle does not stop the
                        // others.
                        string handle = (rawHandle ?? "").Trim().ToUpper();
                        if (string.IsNullOrEmpty(handle))
                        {
                            errors.Add(new Dictionary<string, string> { ["handle"] = rawHandle ?? "", ["reason"] = "empty handle" });
                            continue;
                        }

                        ObjectId objId = GetObjectIdFromHandle(mDb, handle);
                        if (objId == ObjectId.Null)
                        {
                            errors.Add(new Dictionary<string, string> { ["handle"] = handle, ["reason"] = "does not resolve to any entity" });
                            continue;
                        }

                        Entity ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                        if (ent == null)
                        {
                            errors.Add(new Dictionary<string, string> { ["handle"] = handle, ["reason"] = "not an Entity" });
                            continue;
                        }

                        // The layer must match the string layer, compared without regard to case.
                        if (!string.IsNullOrEmpty(requiredLayer) && !string.Equals(ent.Layer, requiredLayer, StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(new Dictionary<string, string> {
                                ["handle"] = handle,
                                ["reason"] = $"on layer '{ent.Layer}', expected '{requiredLayer}'" });
                            continue;
                        }

                        // The lookup built above answers most handles. GetCableById scans the
                        // String dictionary only on a miss.
                        Cable cable = GetCableById(handle, tr, stringCablesByHandle);
                        if (cable == null)
                        {
                            errors.Add(new Dictionary<string, string> { ["handle"] = handle, ["reason"] = "no Cable record found in the String dictionary (rebuild via GetCableAndCircuitDictionaries before calling this op)" });
                            continue;
                        }

                        selectedCables.Add(cable);
                    }

                    // Plan the addition
                    StringInverterAssignment.DistributionMode modeEnum = StringInverterAssignment.ParseMode(distributionMode);
                    // The plan sees only counts: the MPPT layout, the existing strings and the
                    // number of accepted cables. Rejected handles do not count against capacity.
                    StringInverterAssignment.AssignmentPlan plan = StringInverterAssignment.Plan(
                        numMppt, stringsPerMppt, existingCount, selectedCables.Count, modeEnum);

                    response["capacity"] = plan.Capacity;
                    response["capacity_remaining"] = plan.CapacityRemaining;
                    response["distribution_mode"] = modeEnum.ToString();
                    response["inverter_number"] = inverter.mNumber;
                    response["existing_strings"] = existingCount;

                    // When the plan fails, the capacity fields are already filled in but nothing
                    // has been written to the drawing.
                    if (!plan.Success)
                    {
                        response["error"] = plan.ErrorMessage;
                        tr.Commit();
                        return response;
                    }

                    // Round-robin mode: deal the selected cables over the MPPTs in turn, then
                    // number them block by block. Other modes keep the selection order.
                    List<Cable> ordered = selectedCables;
                    // Example: five cables c0–c4 and two MPPTs give blocks [c0,c2,c4] and [c1,c3],
                    // so the order becomes c0,c2,c4,c1,c3. Because string numbers are handed out
                    // in this order, each block gets a run of consecutive numbers. With one cable,
                    // or in other modes, the selection order is kept.
                    if (modeEnum == StringInverterAssignment.DistributionMode.RoundRobin
                        && selectedCables.Count > 1)
                    {
                        List<Cable>[] blocks = new List<Cable>[numMppt];
                        for (int i = 0; i < numMppt; i++)
                        {
                            blocks[i] = new List<Cable>();
                        }
                        for (int i = 0; i < selectedCables.Count; i++)
                        {
                            blocks[i % numMppt].Add(selectedCables[i]);
                        }
                        ordered = new List<Cable>(selectedCables.Count);
                        foreach (List<Cable> block in blocks)
                        {
                            ordered.AddRange(block);
                        }
                    }

                    try
                    {
                        // String numbering: max existing TagXData + 1
                        List<TagXData> allTags = GetAllTagXData(mDb, tr);
                        // The next number is one past the highest string number in any tag XData
                        // in the drawing. For example, a maximum of 17 gives 18 as the first new
                        // number, and a drawing with no tags starts at 1.
                        mStringNumber = 0;
                        foreach (TagXData td in allTags)
                        {
                            if (td.mStringNumber > mStringNumber) mStringNumber = td.mStringNumber;
                        }
                        mStringNumber++;

                        // Color: copy from inverter block (or pick next cable color)
                        Autodesk.AutoCAD.Colors.Color tagColor = GetColorFromDescription(mDrawingProperties.Default.TagColor);
                        inverterBlock = tr.GetObject(inverter.mId, OpenMode.ForWrite) as BlockReference;
                        int newColor;
                        // The inverter keeps its colour only when it already has strings and its
                        // index is neither 0 (ByBlock) nor 7. Otherwise the next entry of its type
                        // palette is used through the global App.mColorCtr. For example, a counter
                        // of 8 with a six-colour palette picks index 2. The counter advances on
                        // each such pick across calls.
                        if (existingCount > 0 && inverterBlock.ColorIndex != 0 && inverterBlock.ColorIndex != 7)
                        {
                            newColor = inverterBlock.ColorIndex;
                        }
                        else
                        {
                            int[] arColors = GetTypeColorArray(inverter.mNumber);
                            newColor = arColors[App.mColorCtr % arColors.Length];
                            App.mColorCtr++;
                        }
                        // The block is recoloured before the loop because AssignStringToInverter
                        // copies br.ColorIndex onto each polyline and its markers.
                        inverterBlock.ColorIndex = newColor;

                        StringPlacement stringPlacement = new StringPlacement(this, tagColor, true, true);
                        stringPlacement.mInverterNumber = inverter.mNumber;

                        // The application name must be in the registered application table before
                        // XData that uses it is written, so registration comes before any
                        // assignment.
                        RegisterApp(mDb);

                        // Each cable takes the current number and the post-increment advances it,
                        // so numbers follow the ordered list. Settings are not saved per string.
                        foreach (Cable cable in ordered)
                        {
                            AssignStringToInverter(
                                tr,
                                stringPlacement,
                                cable,
                                inverter,
                                mStringNumber++,
                                saveSettings: false);
                        }

                        // AssignStringToInverter handles its own exceptions, so the commit goes
                        // ahead even if a single string only printed an error. assigned is the
                        // number of cables passed to it.
                        tr.Commit();
                        int assigned = ordered.Count;
                        response["assigned"] = assigned;
                        // The remaining capacity is recomputed from the plan's capacity minus the
                        // existing and newly assigned strings.
                        response["capacity_remaining"] = plan.Capacity - existingCount - assigned;
                        response["success"] = true;

                        // Save settings only after the drawing edits committed
                        mSettings.Save();
                    }
                    catch (System.Exception ex)
                    {
                        // Reaching here means Commit was not called. Disposing the transaction
                        // then rolls back every edit made in this block, and settings are not
                        // saved.
                        response["error"] = $"exception during XData write: {ex.Message}";
                        Telemetry.TrackException(ex, "BranchCmd.AssignStringsToInverterByHandles");
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Builds a case-insensitive index from every handle tied to a String cable. When two
        /// cables share a handle, the first one listed keeps it. A missing String dictionary gives
        /// an empty index.
        /// </summary>
        private Dictionary<string, Cable> BuildStringCableLookup()
        {
            Dictionary<string, Cable> lookup = new Dictionary<string, Cable>(StringComparer.OrdinalIgnoreCase);
            if (App.gCableDictionary == null || !App.gCableDictionary.ContainsKey("String"))
            {
                return lookup;
            }

            // Index every handle known for a run (its own plus those in its cable data) so any
            // of them resolves to the same Cable.
            foreach (Cable cable in App.gCableDictionary["String"])
            {
                if (cable == null)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(cable.mHandle) && !lookup.ContainsKey(cable.mHandle))
                {
                    lookup[cable.mHandle] = cable;
                }

                AddCableLookupHandle(lookup, cable, cable.mCableData?.mPolylineHandle);
                AddCableLookupHandle(lookup, cable, cable.mCableData?.mFromHandle);
                AddCableLookupHandle(lookup, cable, cable.mCableData?.mToHandle);
                AddCableLookupHandle(lookup, cable, cable.mCableData?.mCircuitTextHandle);
            }

            return lookup;
        }

        /// <summary>
        /// Adds a handle only if it is unclaimed, so a later cable never overwrites an earlier one.
        /// Blank handles are ignored.
        /// </summary>
        private void AddCableLookupHandle(Dictionary<string, Cable> lookup, Cable cable, string handle)
        {
            if (lookup == null || cable == null || string.IsNullOrWhiteSpace(handle))
            {
                return;
            }

            if (!lookup.ContainsKey(handle))
            {
                lookup[handle] = cable;
            }
        }

        /// <summary>
        /// The identifier is trimmed but not upper-cased, which is enough because the lookup
        /// ignores case. The fallback scan matches only the cable's own handle or its polyline
        /// handle, not its endpoint or tag handles.
        /// </summary>
        private Cable GetCableById(string cableId, Transaction tr, Dictionary<string, Cable> cableLookup = null)
        {
            if (string.IsNullOrWhiteSpace(cableId))
            {
                return null;
            }

            string normalizedCableId = cableId.Trim();

            if (cableLookup != null && cableLookup.TryGetValue(normalizedCableId, out Cable cachedCable))
            {
                return cachedCable;
            }

            if (App.gCableDictionary == null || !App.gCableDictionary.ContainsKey("String"))
            {
                return null;
            }

            foreach (Cable cable in App.gCableDictionary["String"])
            {
                if (cable == null)
                {
                    continue;
                }

                if (string.Equals(cable.mHandle, normalizedCableId, StringComparison.OrdinalIgnoreCase))
                {
                    return cable;
                }

                if (string.Equals(cable.mCableData?.mPolylineHandle, normalizedCableId, StringComparison.OrdinalIgnoreCase))
                {
                    return cable;
                }
            }

            return null;
        }

        private bool HasElectricalZonesConfigured()
        {
            // Returns true only when the default drawing properties list at least one electrical
            // zone.
            List<ElectricalZone> zones = mDrawingProperties?.Default?.ElectricalZones;
            return zones != null && zones.Count > 0;
        }

        /// <summary>
        /// Cached zone lookup keyed by the cable handle. A null zone is cached as "", so a repeated
        /// miss returns an empty string rather than null. Cables without a handle skip the cache.
        /// The caller passes hasElectricalZones so the configuration is checked once, not per
        /// cable.
        /// </summary>
        private string GetElectricalZoneForCableCached(
            Cable cable,
            Dictionary<string, string> stringZoneCache,
            bool hasElectricalZones)
        {
            if (!hasElectricalZones || cable == null)
            {
                return null;
            }

            string cableHandle = cable.mHandle;
            if (string.IsNullOrWhiteSpace(cableHandle))
            {
                return GetElectricalZoneForCable(cable);
            }

            if (stringZoneCache != null && stringZoneCache.TryGetValue(cableHandle, out string cachedZone))
            {
                return cachedZone;
            }

            string zone = GetElectricalZoneForCable(cable);
            if (stringZoneCache != null)
            {
                stringZoneCache[cableHandle] = zone ?? "";
            }

            return zone;
        }

        private string GetElectricalZoneForCable(Cable cable)
        {
            if (cable == null || mDrawingProperties == null)
            {
                return null;
            }

            // A run is classified by the zone of the modules it passes; if that gives no zone,
            // fall back to the zone of its from and then its to endpoint.
            DrawingPropertiesJson drawingProperties = mDrawingProperties.Default;
            if (drawingProperties == null || drawingProperties.ElectricalZones == null || drawingProperties.ElectricalZones.Count == 0)
            {
                return null;
            }

            // The panel-zone index is rebuilt only when the Default object is a different instance
            // or no index exists yet. Changes made to the same instance do not trigger a rebuild.
            if (!ReferenceEquals(panelZoneIndexSource, drawingProperties) || panelZoneIndex == null)
            {
                panelZoneIndexSource = drawingProperties;
                panelZoneIndex = drawingProperties.BuildPanelZoneIndex();
            }

            string zone = ZoneInverterAllocation.ZoneOfModules(
                cable.mCableData?.mPanelHandles,
                panelZoneIndex);

            // A zone found from the modules wins. When none is found and the cable has no data,
            // there are no endpoints to try, so null is returned.
            if (zone != null || cable.mCableData == null)
            {
                return zone;
            }

            // The endpoint handles are tried in order, from before to. The first zone found is
            // returned.
            zone = drawingProperties.GetElectricalZoneForPanel(cable.mCableData.mFromHandle);
            if (zone == null)
            {
                zone = drawingProperties.GetElectricalZoneForPanel(cable.mCableData.mToHandle);
            }

            return zone;
        }

        /// <summary>
        /// Lists strings whose circuit is "-", which marks them as unassigned, and whose polyline
        /// opens as a Polyline. Each gets a centroid. When an inverter is given, each also gets the
        /// distance from its polyline to the inverter's insertion point, and the list is sorted
        /// nearest first. With no inverter, the dictionary order is kept and distances are not
        /// updated.
        /// </summary>
        private List<Cable> GetUnassignedStrings(Inverter inverter, Transaction tr)
        {
            List<Cable> unassignedStrings = new List<Cable>();
            if (App.gCableDictionary != null && App.gCableDictionary.ContainsKey("String"))
            {
                foreach (Cable cable in App.gCableDictionary["String"])
                {
                    if (cable.mCableData.mCircuit == "-")
                    {
                        Polyline pline = tr.GetObject(cable.mPolylineObjectId, OpenMode.ForRead) as Polyline;
                        if (pline != null)
                        {
                            cable.Centroid = GetCableCentroid(pline);

                            Curve3d gcurve = pline.GetGeCurve();
                            if (inverter != null)
                            {
                                cable.mDistanceToInvertor = gcurve.GetDistanceTo(inverter.mInsertPt.as3d());
                            }

                            unassignedStrings.Add(cable);
                        }
                    }
                }
            }

            if (inverter != null)
            {
                unassignedStrings.Sort((c1, c2) =>
                {
                    return c1.mDistanceToInvertor.CompareTo(c2.mDistanceToInvertor);
                });
            }

            return unassignedStrings;
        }

        /// <summary>
        /// Tries three methods in turn: the centre of the geometric extents, then the average of
        /// the vertices, then the start point. Origin is returned for a null polyline or when all
        /// three fail. For example, extents (0,0)–(10,4) give (5,2).
        /// </summary>
        private Point2d GetCableCentroid(Polyline polyline)
        {
            if (polyline == null)
            {
                return new Point2d(0.0, 0.0);
            }

            // Use the centre of the geometric extents when available.
            try
            {
                Extents3d ext = polyline.GeometricExtents;
                return new Point2d(
                    (ext.MinPoint.X + ext.MaxPoint.X) * 0.5,
                    (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5);
            }
            catch
            {
                // Fallback below
            }

            // Fallback for cases where extents are unavailable:
            // use vertex centroid, then start point as last resort.
            try
            {
                int vcount = polyline.NumberOfVertices;
                if (vcount > 0)
                {
                    double sumX = 0.0;
                    double sumY = 0.0;
                    for (int i = 0; i < vcount; i++)
                    {
                        Point2d p = polyline.GetPoint2dAt(i);
                        sumX += p.X;
                        sumY += p.Y;
                    }

                    // This is the plain average of the vertex positions. Arc bulges and segment
                    // lengths are not taken into account.
                    return new Point2d(sumX / vcount, sumY / vcount);
                }
            }
            catch
            {
                // Fallback below
            }

            try
            {
                return polyline.StartPoint.as2d();
            }
            catch
            {
                return new Point2d(0.0, 0.0);
            }
        }

        /// <summary>
        /// Finds strings whose mInverterNumber matches, whose circuit is not "-", and which no
        /// inverter in App.gInverterList has in its mStrings. Handle matching ignores case. Only
        /// cables whose polyline still opens as a Polyline are returned.
        /// </summary>
        private List<Cable> GetStringsPreAssignedToInverter(int inverterNumber, Transaction tr)
        {
            List<Cable> preAssignedStrings = new List<Cable>();
            HashSet<string> assignedHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (App.gInverterList != null)
            {
                foreach (Inverter inv in App.gInverterList)
                {
                    if (inv.mStrings != null)
                    {
                        foreach (Cable cable in inv.mStrings)
                        {
                            assignedHandles.Add(cable.mHandle);
                        }
                    }
                }
            }

            if (App.gCableDictionary != null && App.gCableDictionary.ContainsKey("String"))
            {
                foreach (Cable cable in App.gCableDictionary["String"])
                {
                    if (cable.mInverterNumber == inverterNumber
                        && !assignedHandles.Contains(cable.mHandle)
                        && cable.mCableData.mCircuit != "-")
                    {
                        Polyline pline = tr.GetObject(cable.mPolylineObjectId, OpenMode.ForRead) as Polyline;
                        if (pline != null)
                        {
                            preAssignedStrings.Add(cable);
                        }
                    }
                }
            }

            return preAssignedStrings;
        }

        /// <summary>
        /// Synchronous entry point that runs AddSingleStringAsync through CommandThreadAsyncPump
        /// with the AutoCAD UI pump. Any exception is reported on mWriter and to telemetry. A
        /// failure in telemetry itself is ignored, so the command never throws to its caller.
        /// </summary>
        public void AddSingleString()
        {
            try
            {
                CommandThreadAsyncPump.Run(() => AddSingleStringAsync(), AutoCadUiPump.Pump, 50);
            }
            catch (System.Exception ex)
            {
                mWriter?.WriteMessage($"\nCommand failed: {ex.GetType().Name}: {ex.Message}\n");
                try
                {
                    Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.AddSingleString.SyncWrapper");
                }
                catch { }
            }
        }
    }
}
