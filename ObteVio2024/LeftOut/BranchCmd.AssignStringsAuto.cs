/*
 * Assigns unassigned string cables to placed inverters. AssignStringsAuto sends the strings and
 * inverters to a remote placement service, then maps each returned point's endpoints onto the
 * inverters in ascending number order. Each candidate string must pass an electrical-zone check
 * that uses a per-inverter lock map, and an unlocked inverter takes the zone of the first zoned
 * string it accepts. Each accepted string gets the next free string number and has its panels'
 * records updated in a shared PanelAssignmentContext; accepted strings are then written in
 * transactions of up to 2000, and changed panel groups are saved once at the end. The remaining
 * helpers gather panel-group sub-area ids, bounding-box centres and overall extents, and split
 * string groups into placement batches that each carry their own JSON payload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Panels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Test1.Themes;
using Test1.Telemetry;
using PanelAssignmentTuple = System.Tuple<ObteVio.PanelGroupData, ObteVio.Panels.PanelJson>;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Reports one failed pattern write without rethrowing. A missing cable handle shows as
        /// "(unknown)" and a missing inverter as collector 0, and the exception also goes to
        /// telemetry under the pattern-assignment label.
        /// </summary>
        private void LogPatternAssignmentFailure(PatternStringAssignment assignment, Exception ex)
        {
            string handle = assignment?.Cable?.mHandle ?? "(unknown)";
            int collector = assignment?.Inverter?.mNumber ?? 0;
            mWriter.WriteMessage($"\nException assigning string [{handle}] to collector {collector}: {ex.Message}");
            Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.AssignStringsPattern.ApplyString");
        }

        /// <summary>
        /// Seeds the zone lock map read by CanAssignToZone, keyed by inverter mNumber. An
        /// inverter's own ElectricalZoneName wins; when that is empty, the zone of the first
        /// already-attached string that has one is used. Inverters with neither map to an empty
        /// string, which means unlocked. A null list gives an empty map, and duplicate numbers keep
        /// the last inverter.
        /// </summary>
        private Dictionary<int, string> BuildInitialInverterZones(List<Inverter> placedInverters)
        {
            Dictionary<int, string> inverterZones = new();
            if (placedInverters == null)
                return inverterZones;

            foreach (Inverter inv in placedInverters)
            {
                if (inv == null)
                    continue;

                string zone = inv.ElectricalZoneName ?? "";
                if (string.IsNullOrEmpty(zone) && inv.mStrings != null)
                {
                    foreach (Cable existing in inv.mStrings)
                    {
                        zone = GetElectricalZoneForCable(existing);
                        if (!string.IsNullOrEmpty(zone))
                            break;
                    }
                }

                inverterZones[inv.mNumber] = zone ?? "";
            }

            return inverterZones;
        }

        /// <summary>
        /// Applies the zone rule. A string with no zone fits any inverter, and an inverter with no
        /// entry or an empty locked zone accepts any string. Otherwise the names must match
        /// ignoring case: a lock of "North" accepts "north" but rejects "South". A null inverter is
        /// always rejected.
        /// </summary>
        private bool CanAssignToZone(Inverter inv, string stringZone, Dictionary<int, string> inverterZones)
        {
            if (inv == null)
                return false;
            if (string.IsNullOrEmpty(stringZone))
                return true;
            if (inverterZones == null || !inverterZones.TryGetValue(inv.mNumber, out string locked) || string.IsNullOrEmpty(locked))
                return true;

            return string.Equals(locked, stringZone, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds two lookups over the drawing's panel groups. GroupsByPanelRefRoot maps both the
        /// tracker handle and the group's own handle to the group, and MatrixPanelsByHandle maps
        /// each matrix panel Id to its group and panel. On duplicate keys the first group or panel
        /// seen is kept.
        /// </summary>
        private PanelAssignmentContext BuildPanelAssignmentContext(Transaction tr)
        {
            PanelAssignmentContext context = new();
            List<PanelGroupData> groups = GetPanelGroupData(tr);
            foreach (PanelGroupData group in groups)
            {
                if (group?.panelGroupJson == null)
                    continue;

                // Creating the dictionary here lets TrackPanelStringAssignment write entries
                // without a null check.
                group.panelGroupJson.PanelAssignments ??= new Dictionary<int, PanelStringAssignment>();
                if (!string.IsNullOrWhiteSpace(group.panelGroupJson.TrackerHandle) &&
                    !context.GroupsByPanelRefRoot.ContainsKey(group.panelGroupJson.TrackerHandle))
                {
                    context.GroupsByPanelRefRoot[group.panelGroupJson.TrackerHandle] = group;
                }
                if (!string.IsNullOrWhiteSpace(group.handle) &&
                    !context.GroupsByPanelRefRoot.ContainsKey(group.handle))
                {
                    context.GroupsByPanelRefRoot[group.handle] = group;
                }

                // A group without matrix rows stays reachable through its handle keys; it just
                // contributes no matrix panels.
                if (group.matrixJson?.Rows == null)
                    continue;

                foreach (PanelRowJson row in group.matrixJson.Rows)
                {
                    if (row?.Panels == null)
                        continue;

                    foreach (PanelJson panel in row.Panels)
                    {
                        if (panel == null || string.IsNullOrWhiteSpace(panel.Id))
                            continue;

                        if (!context.MatrixPanelsByHandle.ContainsKey(panel.Id))
                            context.MatrixPanelsByHandle[panel.Id] = Tuple.Create(group, panel);
                    }
                }
            }

            return context;
        }
        
        /// <summary>
        /// Records one string's assignment on every panel handle the cable lists. A handle that
        /// parses as a root reference plus a table panel id replaces that group's PanelAssignments
        /// entry. Separately, a handle that matches a matrix panel gets InverterId and
        /// StringInputNumber set on that panel. Either path adds the owning group to ChangedGroups
        /// for the single save after all writes.
        /// </summary>
        private void TrackPanelStringAssignment(PanelAssignmentContext context, Cable cable, int inverterNumber, int stringNumber)
        {
            List<string> panelHandles = cable?.mCableData?.mPanelHandles;
            if (context == null || panelHandles == null || panelHandles.Count == 0)
                return;

            foreach (string panelHandle in panelHandles)
            {
                if (string.IsNullOrWhiteSpace(panelHandle))
                    continue;
                // Both lookups are keyed by the trimmed handle, so the untrimmed text would miss
                // them.
                string normalizedPanelHandle = panelHandle.Trim();

                if (PanelRef.TryParsePanelId(normalizedPanelHandle, out string rootRefHandle, out int tablePanelId) &&
                    context.GroupsByPanelRefRoot.TryGetValue(rootRefHandle, out PanelGroupData group))
                {
                    group.panelGroupJson.PanelAssignments.TryGetValue(tablePanelId, out PanelStringAssignment existingAssignment);
                    // The sequence carries over from the previous entry, but a matching matrix
                    // panel's Seq takes precedence.
                    int sequence = existingAssignment?.Seq ?? 0;
                    if (context.MatrixPanelsByHandle.TryGetValue(normalizedPanelHandle, out PanelAssignmentTuple matrixAssignment) &&
                        matrixAssignment.Item2 != null)
                    {
                        sequence = matrixAssignment.Item2.Seq;
                    }

                    // The entry is replaced rather than merged, so any earlier inverter or string
                    // number for this panel is lost.
                    group.panelGroupJson.PanelAssignments[tablePanelId] = new PanelStringAssignment
                    {
                        L2Number = inverterNumber,
                        StringNumber = stringNumber,
                        Seq = sequence
                    };
                    context.ChangedGroups.Add(group);
                }

                if (context.MatrixPanelsByHandle.TryGetValue(normalizedPanelHandle, out PanelAssignmentTuple assignment) &&
                    assignment.Item2 != null)
                {
                    assignment.Item2.InverterId = inverterNumber;
                    assignment.Item2.StringInputNumber = stringNumber;
                    context.ChangedGroups.Add(assignment.Item1);
                }
            }
        }

        /// <summary>
        /// Works in two phases. The network call returns on failure or cancellation before anything
        /// in the drawing changes. Only after a successful read does local processing open
        /// transactions and write.
        /// </summary>
        private async Task AssignStringsAuto(int stringsPerInverter, string blockType)
        {
            // When preparation fails, nothing is shown or sent. The two lists it returns feed both
            // the request body and the later handle lookup.
            if (!TryPrepareAssignStringsAuto(blockType, out List<Cable> unassignedStrings, out List<Inverter> placedInverters))
                return;

            ProgressHelper.Show($"Optimizing string assignment for {placedInverters.Count} {blockType}(s)...", allowCancel: true);
            // The token is tied to the progress dialog's cancel option, so the checks between
            // request stages let the user stop the call.
            CancellationToken cancellationToken = ProgressHelper.CancellationToken;

            // Prepare string data using shared helper
            string payload = BuildAssignmentRequestBody(unassignedStrings, placedInverters, stringsPerInverter);
            var content = new StringContent(payload, Encoding.UTF8, "application/json");

            // Ensure TLS 1.2 for API calls
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Stays empty unless the response is read successfully; every failure branch returns
            // before the parsing phase.
            string responseContent = "";
            
            try
            {
                // Check authentication first
                if (!Auth0Service.IsAuthenticated)
                {
                    // When not signed in, progress is closed and OfferCytaNorFromAuthGate is
                    // called, and nothing is sent.
                    ProgressHelper.Close();
                    mWriter.WriteMessage("\nSign in to Sunvale Cloud to continue.");
                    OfferCytaNorFromAuthGate();
                    return;
                }
                else if (!Auth0Service.HasActiveSubscription)
                {
                    ProgressHelper.Close();
                    mWriter.WriteMessage("\nActive subscription required. Please renew at https://sunvale.example");
                    return;
                }

                // Create authenticated HTTP client
                using (var authClient = Auth0Service.CreateAuthenticatedClient(TimeSpan.FromMinutes(10)))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // pairs_per_point carries stringsPerInverter, the client allows up to ten
                    // minutes, and passing the token lets a cancel abort the pending post.
                    HttpResponseMessage response = await authClient.PostAsync($"https://api.sunvale.example/inverter-placement?pairs_per_point={stringsPerInverter}&iterations=50&fixed_centroids=true", content, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();

                    // A non-success status becomes an exception whose text holds the status name
                    // and body, so the generic catch reports it.
                    if (!response.IsSuccessStatusCode)
                    {
                        string err = await response.Content.ReadAsStringAsync();
                        throw new Exception($"String assignment failed: {response.StatusCode} - {err}");
                    }

                    responseContent = await response.Content.ReadAsStringAsync();
                    cancellationToken.ThrowIfCancellationRequested();
                    ProgressHelper.Update("Processing assignment results...");
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                // The exception filter treats any failure raised after a cancel request as a
                // cancellation, so the user sees the cancel message instead of the underlying
                // error.
                ProgressHelper.Close();

                mWriter.WriteMessage("\nString assignment canceled. No assignments were applied.");
                return;
            }
            catch (Exception ex)
            {
                ProgressHelper.Close();
                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.AssignStringsAuto.ApiCall");
                string errorMessage = ex.Message;
                // Authentication problems are recognised only by message text. For example, a 401
                // response thrown above reads "String assignment failed: Unauthorized - ..." and
                // matches.
                if (errorMessage.Contains("401") || errorMessage.Contains("Unauthorized") || errorMessage.Contains("Authentication"))
                {
                    mWriter.WriteMessage("\nAuthentication expired. Please run CYTANOR command again.");
                }
                else
                {
                    mWriter.WriteMessage($"\nFailed to optimize string assignment: {ex.Message}");
                }
                return;
            }

            try
            {
                // These stopwatches time the phases listed in the final perf line; completionWatch
                // spans all of the local processing.
                Stopwatch completionWatch = Stopwatch.StartNew();
                Stopwatch setupWatch = Stopwatch.StartNew();
                Stopwatch writeWatch = new Stopwatch();
                Stopwatch panelSaveWatch = new Stopwatch();
                Stopwatch regenWatch = new Stopwatch();
                // Parse response data
                var responseData = JObject.Parse(responseContent);
                var points = (JArray)responseData["points"];

                // Sort placed inverters by number
                var sortedInverters = placedInverters.OrderBy(i => i.mNumber).ToList();
                // Builds a case-insensitive handle lookup for the service's endpoints. Cables with
                // blank handles are dropped, and duplicate handles keep the first cable.
                var unassignedByHandle = unassignedStrings
                    .Where(c => c != null && !string.IsNullOrWhiteSpace(c.mHandle))
                    .GroupBy(c => c.mHandle, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                // Apply assignments based on API response
                var rejectedSeedStrings = 0;
                var zoneMismatchStrings = 0;

                // The map is built from the sorted list, but it is keyed by inverter number, so
                // the order does not affect it.
                Dictionary<int, string> inverterZones = BuildInitialInverterZones(sortedInverters);
                List<PatternStringAssignment> patternStringAssignments = new(unassignedStrings.Count);
                PanelAssignmentContext panelAssignmentContext = null;

                Color tagColor = GetColorFromDescription(mDrawingProperties.Default.TagColor);

                RegisterApp(mDb);

                using (Transaction patternAssignTr = mDb.TransactionManager.StartTransaction())
                {
                    List<TagXData> tagXDataList = GetAllTagXData(mDb, patternAssignTr);

                    // Numbering resumes one past the highest string number on any existing tag:
                    // tags numbered 1, 4 and 7 give 8, and with no tags it starts at 1.
                    mStringNumber = 0;
                    foreach (TagXData xData in tagXDataList)
                    {
                        if (xData.mStringNumber > mStringNumber)
                        {
                            mStringNumber = xData.mStringNumber;
                        }
                    }
                    mStringNumber += 1;
                    // The context is built in this short transaction, which is then committed. Its
                    // group objects are changed in memory below and saved later in one batch.
                    panelAssignmentContext = BuildPanelAssignmentContext(patternAssignTr);
                    patternAssignTr.Commit();
                }
                setupWatch.Stop();

                // Points pair with inverters by position, so points[i] goes to the inverter with
                // the i-th smallest number. Surplus points or inverters are ignored: 5 points and
                // 3 inverters use only points 0 to 2.
                for (int i = 0; i < Math.Min(points.Count, sortedInverters.Count); i++)
                {
                    JArray associatedEndpoints = (JArray)points[i]["associated_endpoints"];
                    if (associatedEndpoints == null || associatedEndpoints.Count == 0)
                        continue;

                    Inverter sortedInv = sortedInverters[i];

                    foreach (var endpoint in associatedEndpoints)
                    {
                        string stringHandle = endpoint?["string_handle"]?.Value<string>();
                        // Handles the service returns that are blank, already assigned or unknown
                        // are counted as rejected and not applied.
                        if (string.IsNullOrWhiteSpace(stringHandle) ||
                            !unassignedByHandle.TryGetValue(stringHandle.Trim(), out Cable cable))
                        {
                            rejectedSeedStrings++;
                            continue;
                        }

                        string stringZone = GetElectricalZoneForCable(cable);
                        // A string rejected by zone uses no string number, so numbering stays free
                        // of gaps.
                        if (!CanAssignToZone(sortedInv, stringZone, inverterZones))
                        {
                            zoneMismatchStrings++;
                            mWriter.WriteMessage($"\nSkipped string [{cable.mHandle}]: zone '{stringZone}' does not match {blockType} zone '{inverterZones[sortedInv.mNumber]}'.");
                            continue;
                        }

                        // Numbers are taken in acceptance order, so they run consecutively across
                        // all inverters rather than restarting for each inverter.
                        int stringNumber = mStringNumber++;
                        patternStringAssignments.Add(BuildPatternStringAssignment(cable, sortedInv, stringNumber));
                        TrackPanelStringAssignment(panelAssignmentContext, cable, sortedInv.mNumber, stringNumber);

                        // The first zoned string accepted by an unlocked inverter locks it, both
                        // in the map for later strings in this run and on the inverter object. For
                        // example, if unlocked inverter 3 takes a zone A string, a later zone B
                        // string for it is skipped.
                        if (!string.IsNullOrEmpty(stringZone))
                        {
                            if (!inverterZones.TryGetValue(sortedInv.mNumber, out string currentZone) ||
                                string.IsNullOrEmpty(currentZone))
                            {
                                inverterZones[sortedInv.mNumber] = stringZone;
                                sortedInv.ElectricalZoneName = stringZone;
                            }
                        }
                    }
                }

                int applicationFailures = 0;
                int batchCount = 0;
                // Shared by all batches, so each inverter's write state builds up across
                // transactions instead of starting over in each one.
                Dictionary<int, PatternInverterWriteState> updatedInverters = new();

                writeWatch.Start();
                // Writes in separately committed transactions of at most 2000 assignments. For
                // example, 4500 assignments give batches of 2000, 2000 and 500, so batchCount is
                // 3. Each batch returns its count of failed writes instead of stopping the loop.
                for (int startIndex = 0; startIndex < patternStringAssignments.Count; startIndex += 2000)
                {
                    int rowCount = Math.Min(2000, patternStringAssignments.Count - startIndex);
                    using (Transaction tr = mDb.TransactionManager.StartTransaction())
                    {
                        applicationFailures += ApplyPatternStringAssignmentBatch(
                            tr,
                            patternStringAssignments,
                            startIndex,
                            rowCount,
                            tagColor,
                            updatedInverters);

                        tr.Commit();
                    }
                    batchCount++;
                }
                writeWatch.Stop();

                // Panel groups touched by TrackPanelStringAssignment are saved once here, after
                // all tag writes.
                if (panelAssignmentContext != null && panelAssignmentContext.ChangedGroups.Count > 0)
                {
                    panelSaveWatch.Start();
                    SaveBlockGroupDataBatch(panelAssignmentContext.ChangedGroups.ToList());
                    panelSaveWatch.Stop();
                }

                mSettings.Save();

                regenWatch.Start();
                // A failed regeneration is ignored, so the summary still prints once the data is
                // written.
                try
                {
                    mPrompt.Regen();
                }
                catch
                {
                }
                regenWatch.Stop();

                completionWatch.Stop();
                ProgressHelper.Close();

                // The assigned count subtracts failed writes only; skipped strings were never
                // queued.
                int assignedStrings = patternStringAssignments.Count - applicationFailures;
                mWriter.WriteMessage($"\nAuto-assignment complete. {assignedStrings} string(s) assigned across {sortedInverters.Count} {blockType}(s).");
                if (rejectedSeedStrings > 0)
                {
                    mWriter.WriteMessage($"\nSkipped {rejectedSeedStrings:N0} API string handle(s) that were not found in the current drawing.");
                }
                if (zoneMismatchStrings > 0)
                {
                    mWriter.WriteMessage($"\nSkipped {zoneMismatchStrings:N0} string(s) due to electrical-zone mismatch.");
                }
                if (applicationFailures > 0)
                {
                    mWriter.WriteMessage($"\n{applicationFailures:N0} string assignment write(s) failed. See command line for details.");
                }
                mWriter.WriteMessage($"\n[AssignStringsPerf] cloud-process {completionWatch.ElapsedMilliseconds}ms | setup {setupWatch.ElapsedMilliseconds}ms | " +
                                     $"write {writeWatch.ElapsedMilliseconds}ms ({batchCount:N0} batch(es)) | " +
                                     $"panel-save {panelSaveWatch.ElapsedMilliseconds}ms | regen {regenWatch.ElapsedMilliseconds}ms");
            }
            catch (Exception ex)
            {
                ProgressHelper.Close();
                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.AssignStringsAuto.ProcessResults");
                mWriter.WriteMessage($"\nError processing assignment results: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps each panel group handle, upper-cased in a case-insensitive dictionary, to its
        /// sub-area id and bounding-box centre. Groups without a handle are left out, and a
        /// repeated handle keeps the last group. BuildInverterPlacementBatches looks entries up
        /// with handles upper-cased the same way.
        /// </summary>
        private Dictionary<string, PanelGroupPlacementMetadata> BuildPanelGroupPlacementMetadata(Transaction tr)
        {
            Dictionary<string, PanelGroupPlacementMetadata> metadata = new(StringComparer.OrdinalIgnoreCase);
            List<PanelGroupData> groups = GetPanelGroupData(tr);
            foreach (PanelGroupData group in groups)
            {
                if (group == null || string.IsNullOrWhiteSpace(group.handle))
                    continue;

                PanelGroupPlacementMetadata groupMetadata = new()
                {
                    SubAreaId = TryReadPanelGroupSubAreaId(tr, group),
                    Centroid = GetPanelGroupCentroid(tr, group)
                };

                metadata[group.handle.ToUpperInvariant()] = groupMetadata;
            }

            return metadata;
        }

        /// <summary>
        /// Reads the sub-area XData string from the block reference named by TrackerHandle. A blank
        /// handle, an unresolved id, a non-block object or any exception gives an empty string,
        /// which callers treat as having no sub-area.
        /// </summary>
        private string TryReadPanelGroupSubAreaId(Transaction tr, PanelGroupData pg)
        {
            try
            {
                string panelGroupHandle = pg?.panelGroupJson?.TrackerHandle;
                if (string.IsNullOrWhiteSpace(panelGroupHandle))
                    return "";

                ObjectId panelGroupId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, panelGroupHandle);
                if (panelGroupId == ObjectId.Null)
                    return "";

                BlockReference panelGroup = tr.GetObject(panelGroupId, OpenMode.ForRead, false) as BlockReference;
                if (panelGroup == null)
                    return "";

                return TrackerRowReader.ReadXDataString(panelGroup, "PVCaseSubAreaId", "") ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the centre of the combined bounding box of the group's outline polylines, not an
        /// area-weighted centroid: outlines spanning x 0 to 10 and 20 to 30 give x 15. Outlines
        /// whose extents throw are skipped. With no usable outline it returns the group's insertion
        /// point, or the origin when the group is null.
        /// </summary>
        private Point2d GetPanelGroupCentroid(Transaction tr, PanelGroupData pg)
        {
            bool found = false;
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;

            try
            {
                foreach (Polyline outlinePolyline in pg.GetPolylineOutlines(tr))
                {
                    // Each outline is disposed once its extents have been read.
                    using (outlinePolyline)
                    {
                        try
                        {
                            Extents3d extents = outlinePolyline.GeometricExtents;
                            minX = Math.Min(minX, extents.MinPoint.X);
                            minY = Math.Min(minY, extents.MinPoint.Y);
                            maxX = Math.Max(maxX, extents.MaxPoint.X);
                            maxY = Math.Max(maxY, extents.MaxPoint.Y);
                            found = true;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            if (found)
                return new Point2d((minX + maxX) * 0.5, (minY + maxY) * 0.5);

            if (pg != null)
                return pg.insPt;

            return new Point2d(0.0, 0.0);
        }

        /// <summary>
        /// Does the same bounding-box union as GetPanelGroupCentroid but over every panel group,
        /// flattened to z = 0. If no outline yields extents, including when reading the groups
        /// throws, the caller's fallback is returned unchanged.
        /// </summary>
        private Extents3d GetPanelGroupExtentsOrFallback(Transaction tr, Extents3d fallback)
        {
            bool found = false;
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;

            try
            {
                List<PanelGroupData> groups = GetPanelGroupData(tr);
                foreach (PanelGroupData group in groups)
                {
                    if (group == null)
                        continue;

                    foreach (Polyline outlinePolyline in group.GetPolylineOutlines(tr))
                    {
                        using (outlinePolyline)
                        {
                            try
                            {
                                Extents3d extents = outlinePolyline.GeometricExtents;
                                minX = Math.Min(minX, extents.MinPoint.X);
                                minY = Math.Min(minY, extents.MinPoint.Y);
                                maxX = Math.Max(maxX, extents.MaxPoint.X);
                                maxY = Math.Max(maxY, extents.MaxPoint.Y);
                                found = true;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            if (!found)
                return fallback;

            return new Extents3d(
                new Point3d(minX, minY, 0.0),
                new Point3d(maxX, maxY, 0.0));
        }

        /// <summary>
        /// Turns the strings payload into placement batches. Each source group with strings becomes
        /// a placement group keyed by sub-area or "Spatial". Groups are bucketed by key when more
        /// than one sub-area exists and otherwise clustered by centroid, and each bucket is chunked
        /// by string count. Every chunk then gets a target inverter count, a pairs-per-point value
        /// and its own JSON payload. Blank JSON, non-positive counts or no usable groups give an
        /// empty list.
        /// </summary>
        private List<InverterPlacementBatch> BuildInverterPlacementBatches(
            string stringDetailsJson,
            Dictionary<string, PanelGroupPlacementMetadata> panelGroupMetadata,
            int totalStringCount,
            int requestedInverterCount,
            int stringsPerInverter)
        {
            List<InverterPlacementBatch> batches = new();
            if (string.IsNullOrWhiteSpace(stringDetailsJson) || totalStringCount <= 0 || requestedInverterCount <= 0)
                return batches;

            JObject payload = JObject.Parse(stringDetailsJson);
            if (!(payload["groups"] is JArray sourceGroups) || sourceGroups.Count == 0)
                return batches;

            List<InverterPlacementGroup> placementGroups = new();
            foreach (JToken sourceGroupToken in sourceGroups)
            {
                if (!(sourceGroupToken is JObject sourceGroup))
                    continue;

                // A group whose strings entry is missing or empty is skipped, so it never reaches
                // a batch.
                int stringCount = (sourceGroup["strings"] as JArray)?.Count ?? 0;
                if (stringCount <= 0)
                    continue;

                // Upper-casing matches the keys written by BuildPanelGroupPlacementMetadata.
                string handle = ((string)sourceGroup["handle"])?.ToUpperInvariant() ?? "";
                PanelGroupPlacementMetadata metadata = null;
                if (!string.IsNullOrWhiteSpace(handle) && panelGroupMetadata != null)
                    panelGroupMetadata.TryGetValue(handle, out metadata);

                // The centroid comes from the metadata bounding-box centre first, then from one
                // derived from the string data, then the origin.
                Point2d centroid;
                if (metadata != null)
                {
                    centroid = metadata.Centroid;
                }
                else if (!TryGetGroupCentroidFromStringData(sourceGroup, out centroid))
                {
                    centroid = new Point2d(0.0, 0.0);
                }

                string key = !string.IsNullOrWhiteSpace(metadata?.SubAreaId)
                    ? $"PVCaseSubAreaId:{metadata.SubAreaId.Trim()}"
                    : "Spatial";

                // The source JSON is deep-cloned so each batch payload is built from its own copy.
                placementGroups.Add(new InverterPlacementGroup
                {
                    Handle = handle,
                    Key = key,
                    GroupJson = (JObject)sourceGroup.DeepClone(),
                    StringCount = stringCount,
                    Centroid = centroid
                });
            }

            if (placementGroups.Count == 0)
                return batches;

            // A chunk is capped at stringsPerInverter (at least 1) times
            // PreferredInverterPlacementBatchSize strings, which is roughly that many inverters'
            // worth.
            int maxStringsPerBatch = Math.Max(1, stringsPerInverter) * PreferredInverterPlacementBatchSize;
            List<List<InverterPlacementGroup>> kmeansInputGroups = new();
            var distinctSubAreaKeys = placementGroups
                .Where(g => g.Key.StartsWith("PVCaseSubAreaId:", StringComparison.OrdinalIgnoreCase))
                .Select(g => g.Key)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With two or more sub-areas, each key, including "Spatial", becomes its own bucket
            // and no spatial clustering happens. With one sub-area or none, all groups go to
            // centroid clustering.
            if (distinctSubAreaKeys.Count > 1)
            {
                foreach (IGrouping<string, InverterPlacementGroup> subAreaBucket in placementGroups.GroupBy(
                             g => g.Key,
                             StringComparer.OrdinalIgnoreCase))
                {
                    kmeansInputGroups.Add(subAreaBucket.ToList());
                }
            }
            else
            {
                // The cluster count is ceil(requested / batch size), at least 1 and no more than
                // the number of groups. With a batch size of 10, 23 requested inverters over 5
                // groups give min(5, 3) = 3 clusters.
                int spatialBucketCount = Math.Min(placementGroups.Count, Math.Max(1, (int)Math.Ceiling(requestedInverterCount / (double)PreferredInverterPlacementBatchSize)));
                kmeansInputGroups.AddRange(ClusterGroupsByNearestCentroid(placementGroups, spatialBucketCount));
            }

            foreach (List<InverterPlacementGroup> bucket in kmeansInputGroups)
            {
                if (bucket == null || bucket.Count == 0)
                    continue;

                // Every chunk is labelled with the bucket's first key, so a spatial cluster that
                // mixes keys takes that of its first group.
                string placementKey = bucket[0].Key;
                foreach (List<InverterPlacementGroup> chunk in SplitPlacementGroupsByPayload(bucket, maxStringsPerBatch))
                {
                    int chunkStringCount = chunk.Sum(g => g.StringCount);
                    if (chunkStringCount <= 0)
                        continue;

                    // Index is the list length at insertion time, so indexes run 0, 1, 2 in
                    // creation order.
                    batches.Add(new InverterPlacementBatch
                    {
                        Index = batches.Count,
                        Key = placementKey,
                        Groups = chunk,
                        StringCount = chunkStringCount,
                        Centroid = WeightedCentroid(chunk)
                    });
                }
            }

            // Target inverters are shared out across batches from the requested inverter and total
            // string counts. Any batch left at zero or below is raised to one, so the division
            // below never divides by zero.
            AllocatePlacementBatchTargets(batches, requestedInverterCount, totalStringCount);
            foreach (InverterPlacementBatch batch in batches)
            {
                if (batch.TargetInverters <= 0)
                    batch.TargetInverters = 1;

                // Pairs per point is the batch's string count divided by its target, rounded up:
                // 45 strings over 4 inverters gives 12.
                batch.PairsPerPoint = Math.Max(1, (int)Math.Ceiling(batch.StringCount / (double)batch.TargetInverters));
                batch.PayloadJson = BuildStringDataPayload(batch.Groups);
                // PayloadBytes records the encoded UTF-8 size of the batch JSON.
                batch.PayloadBytes = Encoding.UTF8.GetByteCount(batch.PayloadJson);
            }

            return batches;
        }
    }
}
