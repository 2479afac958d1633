/*
 * Assigns PV string cables to collector blocks in the drawing and writes the resulting circuit
 * tags, colors and extended data. The auto path checks sign-in and subscription, posts the strings
 * and collectors to a remote placement service, and matches each returned point to the collector
 * at the same position in mNumber order. It then filters matches by electrical zone and numbers
 * the accepted strings after the highest existing tag number. Writes happen in transactions of up
 * to 2000 strings, and a per-collector state dictionary is shared across batches so each
 * collector's color is chosen once. The geometric row, nearest-seed and seed-outward helpers group
 * and order strings spatially for pattern-based assignment.
 */
using Autodesk.AutoCAD.Runtime;
using ObteVio.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Test1.Telemetry;
using IOPath = System.IO.Path;
using Exception = System.Exception;
using ObteVio.Panels;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        #region Auto Assign Methods

        /// <summary>
        /// Groups cables into rows by centroid Y after sorting on Y then X. A cable starts a new
        /// row when its Y differs from the current row's running mean Y by more than the tolerance.
        /// Because input is sorted by Y, each row is a contiguous run, and inside a row cables stay
        /// in Y-then-X order rather than pure X order. Keys are numbered from GEOROW:1, and null or
        /// empty input yields an empty list.
        /// </summary>
        private List<PatternStringRowGroup> BuildGeometricFallbackRows(List<Cable> strings)
        {
            List<PatternStringRowGroup> rows = new List<PatternStringRowGroup>();

            if (strings == null || strings.Count == 0)
                return rows;

            List<Cable> ordered = strings
                .Where(c => c != null)
                .OrderBy(c => c.Centroid.Y)
                .ThenBy(c => c.Centroid.X)
                .ToList();

            if (ordered.Count == 0)
                return rows;

            double minY = ordered.First().Centroid.Y;
            double maxY = ordered.Last().Centroid.Y;
            // Tolerance scales with the total Y spread and the square root of the count, and is
            // never below 1. Example: 9 cables spanning Y 0 to 60 give sqrt(9)*2 = 6, so the
            // divisor is max(4, 6) = 6, and the tolerance is max(1, 60/6) = 10.
            double tolerance = Math.Max(1.0, (maxY - minY) / Math.Max(4.0, Math.Sqrt(ordered.Count) * 2.0));

            PatternStringRowGroup currentRow = null;
            double currentRowY = 0;
            int rowIndex = 0;

            foreach (Cable cable in ordered)
            {
                // The comparison is against the row's mean Y, not its first cable's Y, so a slowly
                // drifting row can keep absorbing cables.
                if (currentRow == null || Math.Abs(cable.Centroid.Y - currentRowY) > tolerance)
                {
                    currentRow = new PatternStringRowGroup
                    {
                        Key = "GEOROW:" + (++rowIndex).ToString(CultureInfo.InvariantCulture),
                        IsTrackerRow = false
                    };
                    rows.Add(currentRow);
                    currentRowY = cable.Centroid.Y;
                }

                currentRow.Strings.Add(cable);
                // Running mean update. Example: a row with mean 10 over 2 cables that receives Y
                // 13 has 3 members after the add, so (10*2 + 13)/3 = 11. For a row's first cable
                // the formula leaves its own Y.
                currentRowY = ((currentRowY * (currentRow.Strings.Count - 1)) + cable.Centroid.Y) / currentRow.Strings.Count;
            }

            return rows;
        }

        /// <summary>
        /// Arithmetic mean of all cable centroids, or the origin for a null or empty list. Elements
        /// must be non-null, because each one's Centroid is read directly.
        /// </summary>
        private Point2d AverageCableCentroid(List<Cable> strings)
        {
            if (strings == null || strings.Count == 0)
                return new Point2d(0, 0);

            double sumX = 0;
            double sumY = 0;
            foreach (Cable cable in strings)
            {
                sumX += cable.Centroid.X;
                sumY += cable.Centroid.Y;
            }

            return new Point2d(sumX / strings.Count, sumY / strings.Count);
        }

        /// <summary>
        /// Scans every cable of every row and picks the one closest to the collector's insertion
        /// point, counting only cables whose electrical zone the collector may accept. Ties keep
        /// the first cable found, because only a strictly smaller distance replaces the best.
        /// Returns false with both outputs null when nothing is eligible.
        /// </summary>
        private bool TryFindNearestAssignableRowSeed(
            Inverter targetCollector,
            List<PatternStringRowGroup> rowGroups,
            Dictionary<int, string> inverterZones,
            Dictionary<string, string> stringZoneCache,
            bool hasElectricalZones,
            out PatternStringRowGroup bestRow,
            out Cable bestCable)
        {
            bestRow = null;
            bestCable = null;

            if (targetCollector == null || rowGroups == null || rowGroups.Count == 0)
                return false;

            double bestDistance = double.MaxValue;

            foreach (PatternStringRowGroup row in rowGroups)
            {
                if (row?.Strings == null || row.Strings.Count == 0)
                    continue;

                foreach (Cable cable in row.Strings)
                {
                    string zone = GetElectricalZoneForCableCached(cable, stringZoneCache, hasElectricalZones);
                    if (!CanAssignToZone(targetCollector, zone, inverterZones))
                        continue;

                    // Squared distance is enough because it ranks candidates the same way as true
                    // distance, without a square root.
                    double dx = cable.Centroid.X - targetCollector.mInsertPt.X;
                    double dy = cable.Centroid.Y - targetCollector.mInsertPt.Y;
                    double distanceSq = (dx * dx) + (dy * dy);
                    if (distanceSq >= bestDistance)
                        continue;

                    bestDistance = distanceSq;
                    bestRow = row;
                    bestCable = cable;
                }
            }

            return bestRow != null && bestCable != null;
        }

        /// <summary>
        /// Orders a row's cables outward from the seed, alternating one step right, then one step
        /// left, and so on. Example: 5 cables with the seed at index 2 give indices 2, 3, 1, 4, 0,
        /// and maxCount 3 gives 2, 3, 1. A seed not found in the row is treated as index 0, so the
        /// order becomes plain ascending. The loop ends because each step adds at least one
        /// unvisited index until allowedCount is reached.
        /// </summary>
        private List<Cable> BuildSeedOutwardRowOrder(PatternStringRowGroup row, Cable seed, int maxCount = int.MaxValue)
        {
            List<Cable> ordered = new List<Cable>();

            if (row?.Strings == null || row.Strings.Count == 0 || seed == null)
                return ordered;

            if (maxCount <= 0)
                return ordered;

            int seedIndex = row.Strings.IndexOf(seed);
            if (seedIndex < 0)
                seedIndex = 0;

            ordered.Add(row.Strings[seedIndex]);

            int allowedCount = Math.Min(row.Strings.Count, maxCount);
            int step = 1;
            while (ordered.Count < allowedCount)
            {
                int positiveIndex = seedIndex + step;
                if (positiveIndex < row.Strings.Count)
                    ordered.Add(row.Strings[positiveIndex]);

                // Stops after the right-hand add if it already reached maxCount, so the left-hand
                // add cannot exceed the limit.
                if (ordered.Count >= allowedCount)
                    break;

                int negativeIndex = seedIndex - step;
                if (negativeIndex >= 0)
                    ordered.Add(row.Strings[negativeIndex]);

                step++;
            }

            return ordered;
        }

        /// <summary>
        /// Derives the circuit number and tag text from the collector number, the global string
        /// number and the collector's MPPT layout. The formatted tag wraps that text in MText
        /// inline codes for an Arial font with 0.85 tracking.
        /// </summary>
        private PatternStringAssignment BuildPatternStringAssignment(Cable cable, Inverter inv, int stringNumber)
        {
            int numMppt = GetCollectorNumMppt(inv);
            int stringsPerMppt = GetCollectorStringsPerMppt(inv);
            CircuitNumber cn = new CircuitNumber(inv.mNumber, stringNumber, numMppt, stringsPerMppt);
            string tag = cn.mTagText;

            return new PatternStringAssignment
            {
                Cable = cable,
                Inverter = inv,
                TargetIsL2 = inv?.IsL2 ?? false,
                StringNumber = stringNumber,
                CircuitNumber = cn,
                Tag = tag,
                FormattedTagText = "{\\fArial|b0|i0|c0|p34;\\T0.85;" + tag + "}"
            };
        }

        /// <summary>
        /// Two-phase write for assignments in [startIndex, startIndex+count), clamped to the list
        /// end. Example: 4500 assignments with start 4000 and count 2000 end at 4500. Phase one
        /// opens entities, ensures annotations and builds XData payloads. Phase two writes colors,
        /// XData and text. A failure in either phase is counted and the loop continues with the
        /// next string, and the return value is the number of failed strings. A payload that could
        /// not be built counts as a failure without a log line.
        /// </summary>
        private int ApplyPatternStringAssignmentBatch(
            Transaction tr,
            List<PatternStringAssignment> assignments,
            int startIndex,
            int count,
            Color tagColor,
            Dictionary<int, PatternInverterWriteState> inverterStates)
        {
            int failures = 0;
            int endIndex = Math.Min(assignments.Count, startIndex + count);
            List<PatternStringXDataPayload> prepared = new List<PatternStringXDataPayload>(Math.Max(0, endIndex - startIndex));

            for (int i = startIndex; i < endIndex; i++)
            {
                PatternStringAssignment assignment = assignments[i];
                try
                {
                    PatternInverterWriteState inverterState = EnsurePatternInverterWriteState(
                        tr,
                        tagColor,
                        assignment.Inverter,
                        inverterStates);

                    PatternStringXDataPayload payload;
                    if (TryBuildPatternStringXDataPayload(tr, assignment, inverterState, out payload))
                        prepared.Add(payload);
                    else
                        failures++;
                }
                catch (Exception ex)
                {
                    failures++;
                    LogPatternAssignmentFailure(assignment, ex);
                }
            }

            // Second phase: only payloads that were fully prepared reach the entity writes.
            foreach (PatternStringXDataPayload payload in prepared)
            {
                try
                {
                    ApplyPatternStringEntityUpdates(tr, payload);

                    Cable cable = payload.Assignment.Cable;
                    Inverter inv = payload.Assignment.Inverter;
                    // The in-memory cable and collector model is updated only after the entity
                    // writes for this payload succeed, so a throwing write leaves that cable's
                    // in-memory state untouched.
                    cable.mCableData.mCircuit = payload.Assignment.Tag;
                    cable.mInverterNumber = inv.mNumber;
                    AddAssignedStringToRegisteredCollector(inv, cable);
                }
                catch (Exception ex)
                {
                    failures++;
                    LogPatternAssignmentFailure(payload.Assignment, ex);
                }
            }

            return failures;
        }

        /// <summary>
        /// Returns the cached write state for a collector number, or creates it once and caches it.
        /// On creation, the block keeps its own color if the collector already has strings and that
        /// color is neither ByBlock (0) nor 7. Otherwise the next color comes from the type's
        /// palette through the global App.mColorCtr, which is advanced. The chosen color is written
        /// back to the block. If the id is not a BlockReference, color 7 is used and nothing is
        /// written.
        /// </summary>
        private PatternInverterWriteState EnsurePatternInverterWriteState(
            Transaction tr,
            Color tagColor,
            Inverter inv,
            Dictionary<int, PatternInverterWriteState> inverterStates)
        {
            PatternInverterWriteState state;
            if (inverterStates.TryGetValue(inv.mNumber, out state))
                return state;

            int colorIndex = 7;
            BlockReference inverterReference = tr.GetObject(inv.mId, OpenMode.ForWrite) as BlockReference;
            if (inverterReference != null)
            {
                if ((inv.mStrings?.Count ?? 0) > 0 &&
                    inverterReference.ColorIndex != 0 &&
                    inverterReference.ColorIndex != 7)
                {
                    colorIndex = inverterReference.ColorIndex;
                }
                else
                {
                    int[] userColors = GetTypeColorArray(inv.mNumber);
                    // Palette rotation. Example: a 5-color palette with the counter at 7 takes
                    // index 7 % 5 = 2, and the counter then becomes 8 for the next collector.
                    colorIndex = userColors[App.mColorCtr % userColors.Length];
                    App.mColorCtr++;
                }

                inverterReference.ColorIndex = colorIndex;
            }

            state = new PatternInverterWriteState
            {
                ColorIndex = colorIndex,
                StringPlacement = new StringPlacement(this, tagColor, true, true)
                {
                    mInverterNumber = inv.mNumber
                }
            };

            inverterStates[inv.mNumber] = state;
            return state;
        }

        /// <summary>
        /// Builds everything the entity writes need for one string, or returns false when the
        /// cable, collector, cable data, write state or polyline is missing.
        /// EnsureStringAnnotationMetadata can replace cableData, so the text handle is read from
        /// its return value. The tag text handle must resolve to a real object.
        /// </summary>
        private bool TryBuildPatternStringXDataPayload(
            Transaction tr,
            PatternStringAssignment assignment,
            PatternInverterWriteState state,
            out PatternStringXDataPayload payload)
        {
            payload = null;

            Cable cable = assignment?.Cable;
            Inverter inv = assignment?.Inverter;
            CableData cableData = cable?.mCableData;
            if (cable == null || inv == null || cableData == null || state == null)
                return false;

            Polyline polyline = tr.GetObject(cable.mPolylineObjectId, OpenMode.ForWrite) as Polyline;
            if (polyline == null)
                return false;

            cableData = EnsureStringAnnotationMetadata(
                tr,
                state.StringPlacement,
                cable,
                polyline,
                assignment.FormattedTagText,
                state.ColorIndex);

            ObjectId textId = TryGetObjectIdFromHandle(cableData.mCircuitTextHandle);
            if (textId == ObjectId.Null || cable.mPolylineObjectId == ObjectId.Null)
                return false;

            int numMppt = GetCollectorNumMppt(inv);
            int stringsPerMppt = GetCollectorStringsPerMppt(inv);
            // The subarray size is the MPPT count times the strings per MPPT. Example: 4 MPPTs
            // with 2 strings each give 8.
            int subarraySize = numMppt * stringsPerMppt;
            TagXData tagXData = new TagXData(
                numMppt,
                stringsPerMppt,
                assignment.StringNumber,
                inv.mNumber,
                assignment.CircuitNumber.mpptLetter.ToString(),
                subarraySize,
                state.StringPlacement.mTerminalNumber,
                state.ColorIndex);

            CableXData cableXData = new CableXData(
                AppConstants.String,
                assignment.Tag,
                cableData.mFromHandle,
                cableData.mToHandle,
                cableData.mCircuitTextHandle,
                cableData.mNumPanels,
                cableData.mPanelHandles);

            // An XData buffer is null whenever its builder reports invalid data. The apply step
            // then leaves that entity's existing XData unchanged.
            payload = new PatternStringXDataPayload
            {
                Assignment = assignment,
                TextId = textId,
                PolylineId = cable.mPolylineObjectId,
                FromBlockId = TryGetObjectIdFromHandle(cableData.mFromHandle),
                ToBlockId = TryGetObjectIdFromHandle(cableData.mToHandle),
                ColorIndex = state.ColorIndex,
                TagXData = tagXData.mValid ? tagXData.BuildResultBuffer() : null,
                CableXData = cableXData.mValid ? cableXData.BuildResultBufferPanels() : null
            };

            return true;
        }

        /// <summary>
        /// Colors both endpoint blocks and the polyline with the collector color, then writes the
        /// polyline XData, the tag contents and the tag XData. A missing polyline or tag text
        /// throws, and the batch loop counts and logs it as a failed string.
        /// </summary>
        private void ApplyPatternStringEntityUpdates(Transaction tr, PatternStringXDataPayload payload)
        {
            ApplyPatternEndpointColor(tr, payload.FromBlockId, payload.ColorIndex);
            ApplyPatternEndpointColor(tr, payload.ToBlockId, payload.ColorIndex);

            Polyline polyline = tr.GetObject(payload.PolylineId, OpenMode.ForWrite) as Polyline;
            if (polyline == null)
                throw new Exception("String polyline was not found.");

            polyline.ColorIndex = payload.ColorIndex;
            if (payload.CableXData != null)
                polyline.XData = payload.CableXData;

            MText mt = tr.GetObject(payload.TextId, OpenMode.ForWrite) as MText;
            if (mt == null)
                throw new Exception("String tag text was not found.");

            // The tag text entity is always set to color 7, whatever color the collector was
            // given.
            mt.ColorIndex = 7;
            mt.Contents = payload.Assignment.FormattedTagText;
            if (payload.TagXData != null)
                mt.XData = payload.TagXData;
        }

        /// <summary>
        /// A null id is skipped, and an object that is not an Entity is left unchanged.
        /// </summary>
        private void ApplyPatternEndpointColor(Transaction tr, ObjectId id, int colorIndex)
        {
            if (id == ObjectId.Null)
                return;

            Entity endpoint = tr.GetObject(id, OpenMode.ForWrite) as Entity;
            if (endpoint != null)
                endpoint.ColorIndex = colorIndex;
        }

        /// <summary>
        /// Resolves a handle string to an ObjectId. A blank handle, or any exception thrown during
        /// lookup, gives ObjectId.Null, which callers treat as "not present".
        /// </summary>
        private ObjectId TryGetObjectIdFromHandle(string handle)
        {
            if (string.IsNullOrWhiteSpace(handle))
                return ObjectId.Null;

            try
            {
                return AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Reports a failed string on the command line and to telemetry, using "(unknown)" and 0
        /// when the cable handle or collector number is unavailable.
        /// </summary>
        private void LogPatternAssignmentFailure(PatternStringAssignment assignment, Exception ex)
        {
            string handle = assignment?.Cable?.mHandle ?? "(unknown)";
            int invNum = assignment?.Inverter?.mNumber ?? 0;
            mWriter.WriteMessage($"\nException assigning string [{handle}] to collector {invNum}: {ex.Message}");

            Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.AssignStringsPattern.ApplyString");
        }

        /// <summary>
        /// Maps each collector number to its electrical zone. It uses the collector's own zone
        /// name, or else the first non-empty zone among its already-assigned strings. An empty
        /// string means the collector has no zone yet and accepts any string. A later collector
        /// with the same number overwrites an earlier one.
        /// </summary>
        private Dictionary<int, string> BuildInitialInverterZones(List<Inverter> placedInverters)
        {
            Dictionary<int, string> zones = new Dictionary<int, string>();

            if (placedInverters == null)
                return zones;

            foreach (Inverter inv in placedInverters)
            {
                if (inv == null)
                    continue;

                string zone = inv.ElectricalZoneName ?? "";
                if (string.IsNullOrEmpty(zone) && inv.mStrings != null)
                {
                    foreach (Cable cable in inv.mStrings)
                    {
                        zone = GetElectricalZoneForCable(cable);
                        if (!string.IsNullOrEmpty(zone))
                            break;
                    }
                }
                zones[inv.mNumber] = zone ?? "";
            }

            return zones;
        }

        /// <summary>
        /// Zone rule: a null collector rejects everything. A string with no zone fits any
        /// collector, and a collector with no recorded zone accepts any string. Otherwise the zones
        /// must match ignoring case, so "Zone A" matches "zone a".
        /// </summary>
        private bool CanAssignToZone(Inverter inv, string stringZone, Dictionary<int, string> inverterZones)
        {
            if (inv == null)
                return false;

            if (string.IsNullOrEmpty(stringZone))
                return true;

            string invZone;
            if (inverterZones == null ||
                !inverterZones.TryGetValue(inv.mNumber, out invZone) ||
                string.IsNullOrEmpty(invZone))
                return true;

            return string.Equals(invZone, stringZone, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Indexes panel group data for fast lookup while strings are assigned. Groups are keyed by
        /// both tracker handle and group handle, and matrix panels are keyed by their Id. On
        /// duplicate keys the first entry wins. Missing PanelAssignments dictionaries are created
        /// here so later index writes cannot fail on null.
        /// </summary>
        private PanelAssignmentContext BuildPanelAssignmentContext(Transaction tr)
        {
            PanelAssignmentContext context = new PanelAssignmentContext();

            foreach (PanelGroupData group in GetPanelGroupData(tr))
            {
                if (group?.panelGroupJson == null)
                    continue;

                if (group.panelGroupJson.PanelAssignments == null)
                    group.panelGroupJson.PanelAssignments = new Dictionary<int, PanelStringAssignment>();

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
        /// Records, for each panel handle on the cable, which collector and string number now feed
        /// that panel. Parsable ids with a known root get a PanelStringAssignment at the parsed
        /// panel index. Ids found in the matrix index also get their InverterId and
        /// StringInputNumber updated. Every touched group goes into ChangedGroups so it is saved
        /// later.
        /// </summary>
        private void TrackPanelStringAssignment(PanelAssignmentContext context, Cable cable, int inverterNumber, int stringNumber)
        {
            List<string> panelHandles = cable?.mCableData?.mPanelHandles;
            if (context == null || panelHandles == null || panelHandles.Count == 0)
                return;

            foreach (string panelId in panelHandles)
            {
                if (string.IsNullOrWhiteSpace(panelId))
                    continue;

                string panelIdTrimmed = panelId.Trim();

                string rootKey;
                int panelIndex;
                PanelGroupData group;
                if (PanelRef.TryParsePanelId(panelIdTrimmed, out rootKey, out panelIndex) &&
                    context.GroupsByPanelRefRoot.TryGetValue(rootKey, out group))
                {
                    PanelStringAssignment existing = null;
                    // The sequence value comes from any existing assignment, or defaults to 0. A
                    // matching matrix panel's Seq then overrides it.
                    group.panelGroupJson.PanelAssignments?.TryGetValue(panelIndex, out existing);
                    int seq = existing?.Seq ?? 0;

                    Tuple<PanelGroupData, PanelJson> matrixPanel;
                    if (context.MatrixPanelsByHandle.TryGetValue(panelIdTrimmed, out matrixPanel) && matrixPanel.Item2 != null)
                        seq = matrixPanel.Item2.Seq;

                    group.panelGroupJson.PanelAssignments[panelIndex] = new PanelStringAssignment
                    {
                        L2Number = inverterNumber,
                        StringNumber = stringNumber,
                        Seq = seq
                    };

                    context.ChangedGroups.Add(group);
                }

                Tuple<PanelGroupData, PanelJson> panelInfo;
                if (context.MatrixPanelsByHandle.TryGetValue(panelIdTrimmed, out panelInfo) && panelInfo.Item2 != null)
                {
                    panelInfo.Item2.InverterId = inverterNumber;
                    panelInfo.Item2.StringInputNumber = stringNumber;
                    context.ChangedGroups.Add(panelInfo.Item1);
                }
            }
        }

        /// <summary>
        /// Entry point for cloud-based auto assignment. The network phase and the result phase have
        /// separate error handling. Nothing is written to the drawing until the response is fully
        /// read, so cancelling or failing during the request leaves the drawing unchanged.
        /// </summary>
        private async Task AssignStringsAuto(int stringsPerInverter, string blockType)
        {
            List<Cable> unassignedStrings;
            List<Inverter> placedInverters;
            // Preparation supplies the unassigned strings and placed collectors, or reports its
            // own reason and stops the command.
            if (!TryPrepareAssignStringsAuto(blockType, out unassignedStrings, out placedInverters))
                return;

            // The progress dialog is cancellable, and its token is checked around each awaited
            // step of the request.
            ProgressHelper.Show($"Optimizing string assignment for {placedInverters.Count} {blockType}(s)...", canCancel: true);
            System.Threading.CancellationToken cancellationToken = ProgressHelper.CancellationToken;

            var content = new System.Net.Http.StringContent(
                BuildAssignmentRequestBody(unassignedStrings, placedInverters, stringsPerInverter),
                Encoding.UTF8,
                "application/json");

            // Forces TLS 1.2 for outgoing connections made through ServicePointManager in this
            // process.
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12;

            string responseBody = "";

            try
            {
                // Both gates close the progress dialog before messaging, so no dialog stays open
                // after an early return.
                if (!Auth0Service.IsAuthenticated)
                {
                    ProgressHelper.Close();
                    mWriter.WriteMessage("\nSign in to Northwind Design to continue.");
                    OfferLeafLoginFromAuthGate();
                    return;
                }

                if (!Auth0Service.HasActiveSubscription)
                {
                    ProgressHelper.Close();
                    mWriter.WriteMessage("\nActive subscription required. Please renew at https://vendor.example");
                    return;
                }

                // The authenticated client has a 10-minute timeout. The query asks for
                // stringsPerInverter strings per point, 50 iterations and fixed centroids, so the
                // points come back in the same order as the collectors sent.
                using (var authClient = Auth0Service.CreateAuthenticatedClient(TimeSpan.FromMinutes(10)))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var response = await authClient.PostAsync(
                        $"https://api.vendor.example/inverter-placement" +
                        $"?pairs_per_point={stringsPerInverter}" +
                        $"&iterations=50" +
                        $"&fixed_centroids=true",
                        content,
                        cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();

                    // A non-success status becomes an exception that includes the status and
                    // response body, and the general handler below reports it.
                    if (!response.IsSuccessStatusCode)
                    {
                        var error = await response.Content.ReadAsStringAsync();
                        throw new Exception($"String assignment failed: {response.StatusCode} - {error}");
                    }

                    responseBody = await response.Content.ReadAsStringAsync();
                    cancellationToken.ThrowIfCancellationRequested();
                    ProgressHelper.Update("Processing assignment results...");
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                // This filter catches any exception thrown while cancellation is requested,
                // including a failure that merely coincides with the cancel, and reports it as a
                // cancel.
                ProgressHelper.Close();
                mWriter.WriteMessage("\nString assignment canceled. No assignments were applied.");
                return;
            }
            catch (Exception ex)
            {
                ProgressHelper.Close();

                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.AssignStringsAuto.ApiCall");

                string exceptionMessage = ex.Message;
                // Authentication problems are recognised only by text in the exception message, so
                // other errors fall through to the generic message.
                if (exceptionMessage.Contains("401") || exceptionMessage.Contains("Unauthorized") || exceptionMessage.Contains("Authentication"))
                {
                    mWriter.WriteMessage("\nAuthentication expired. Please run LEAFLOGIN command again.");
                }
                else
                {
                    mWriter.WriteMessage("\nFailed to optimize string assignment: " + ex.Message);
                }
                return;
            }

            try
            {
                System.Diagnostics.Stopwatch processStopwatch = Stopwatch.StartNew();
                System.Diagnostics.Stopwatch setupStopwatch = Stopwatch.StartNew();
                System.Diagnostics.Stopwatch writeStopwatch = new Stopwatch();
                System.Diagnostics.Stopwatch panelSaveStopwatch = new Stopwatch();
                System.Diagnostics.Stopwatch regenStopwatch = new Stopwatch();

                // The response must hold a "points" array. Entry i belongs to the i-th collector
                // after sorting by mNumber.
                var assignResult = Newtonsoft.Json.Linq.JObject.Parse(responseBody);
                var pointsArr = (Newtonsoft.Json.Linq.JArray)assignResult["points"];
                List<Inverter> orderedInverters = placedInverters.OrderBy(i => i.mNumber).ToList();
                // Handle lookup ignores case, and when the same handle appears twice the first
                // cable is kept.
                Dictionary<string, Cable> fastStringLookup = unassignedStrings
                    .Where(c => c != null && !string.IsNullOrWhiteSpace(c.mHandle))
                    .GroupBy(c => c.mHandle, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                Dictionary<int, string> inverterZones = BuildInitialInverterZones(orderedInverters);
                List<PatternStringAssignment> pendingAssignments = new List<PatternStringAssignment>(unassignedStrings.Count);
                PanelAssignmentContext panelContext = null;
                Color tagColor = GetColorFromDescription(mDrawingProperties.Default.TagColor);

                // The application name is registered before any XData is written in the batches
                // below.
                RegisterApp(mDb);
                using (Transaction prepTr = mDb.TransactionManager.StartTransaction())
                {
                    // The next string number is one past the highest number found in existing tag
                    // XData. Example: existing tags up to 37 start this run at 38, and a drawing
                    // with no tags starts at 1.
                    List<TagXData> allTagXData = GetAllTagXData(mDb, prepTr);
                    mStringNumber = 0;
                    foreach (TagXData data in allTagXData)
                        if (data.mStringNumber > mStringNumber)
                            mStringNumber = data.mStringNumber;
                    mStringNumber++;

                    panelContext = BuildPanelAssignmentContext(prepTr);
                    prepTr.Commit();
                }
                setupStopwatch.Stop();

                int missingLookupCount = 0;
                int zoneMismatchCount = 0;
                // Points beyond the number of collectors, or collectors beyond the number of
                // points, are ignored.
                int processCount = Math.Min(pointsArr.Count, orderedInverters.Count);
                for (int i = 0; i < processCount; i++)
                {
                    var assignedEndpoints = (Newtonsoft.Json.Linq.JArray)pointsArr[i]["associated_endpoints"];
                    if (assignedEndpoints == null || assignedEndpoints.Count == 0)
                        continue;

                    Inverter inv = orderedInverters[i];
                    foreach (var ep in assignedEndpoints)
                    {
                        string stringHandle = ep?["string_handle"]?.Value<string>();
                        // Handles are trimmed before lookup. Blank handles and handles not found
                        // in the drawing are counted and skipped.
                        if (string.IsNullOrWhiteSpace(stringHandle) ||
                            !fastStringLookup.TryGetValue(stringHandle.Trim(), out Cable cable))
                        {
                            missingLookupCount++;
                            continue;
                        }

                        string stringZone = GetElectricalZoneForCable(cable);
                        if (!CanAssignToZone(inv, stringZone, inverterZones))
                        {
                            zoneMismatchCount++;
                            // The indexer is safe here because CanAssignToZone rejects a string
                            // only when this collector has a non-empty zone entry.
                            mWriter.WriteMessage($"\nSkipped string [{cable.mHandle}]: zone '{stringZone}' does not match {blockType} zone '{inverterZones[inv.mNumber]}'.");
                            continue;
                        }

                        // String numbers are taken only by accepted strings, so numbering has no
                        // gaps from skipped handles or zone mismatches.
                        int stringNumber = mStringNumber++;
                        pendingAssignments.Add(BuildPatternStringAssignment(cable, inv, stringNumber));
                        TrackPanelStringAssignment(panelContext, cable, inv.mNumber, stringNumber);
                        // The first zoned string a zoneless collector receives fixes that
                        // collector's zone in both the map and the model. Example: after a "Zone
                        // A" string lands on collector 3, a later "Zone B" string returned for
                        // collector 3 is skipped as a mismatch.
                        if (!string.IsNullOrEmpty(stringZone))
                        {
                            string invZone;
                            if (!inverterZones.TryGetValue(inv.mNumber, out invZone) || string.IsNullOrEmpty(invZone))
                            {
                                inverterZones[inv.mNumber] = stringZone;
                                inv.ElectricalZoneName = stringZone;
                            }
                        }
                    }
                }

                // Writes run in chunks of 2000 per transaction, so 4500 assignments take three
                // commits. The write-state dictionary lives outside the loop so each collector's
                // color is picked once across all batches.
                int writeBatchSize = 2000;
                int failedWrites = 0;
                int processedBatches = 0;
                Dictionary<int, PatternInverterWriteState> inverterStates = new Dictionary<int, PatternInverterWriteState>();

                writeStopwatch.Start();
                for (int start = 0; start < pendingAssignments.Count; start += writeBatchSize)
                {
                    int count = Math.Min(writeBatchSize, pendingAssignments.Count - start);
                    using (Transaction tr = mDb.TransactionManager.StartTransaction())
                    {
                        failedWrites += ApplyPatternStringAssignmentBatch(tr, pendingAssignments, start, count, tagColor, inverterStates);
                        // Each batch commits even when some of its strings failed, so successful
                        // writes in the batch are kept.
                        tr.Commit();
                    }
                    processedBatches++;
                }
                writeStopwatch.Stop();

                if (panelContext != null && panelContext.ChangedGroups.Count > 0)
                {
                    panelSaveStopwatch.Start();
                    // Panel group data is saved only after all drawing batches have committed, and
                    // only when some group actually changed.
                    SaveBlockGroupDataBatch(panelContext.ChangedGroups.ToList());
                    panelSaveStopwatch.Stop();
                }

                mSettings.Save();

                regenStopwatch.Start();
                // A failed regen is ignored so the summary messages are still shown.
                try
                {
                    mPrompt.Regen();
                }
                catch { }
                regenStopwatch.Stop();

                processStopwatch.Stop();
                ProgressHelper.Close();
                // The reported count is pending assignments minus failed writes. Strings skipped
                // earlier for missing handles or zone mismatch are reported in separate lines.
                mWriter.WriteMessage($"\nAuto-assignment complete. {pendingAssignments.Count - failedWrites} string(s) assigned across {orderedInverters.Count} {blockType}(s).");
                if (missingLookupCount > 0)
                    mWriter.WriteMessage($"\nSkipped {missingLookupCount:N0} API string handle(s) that were not found in the current drawing.");
                if (zoneMismatchCount > 0)
                    mWriter.WriteMessage($"\nSkipped {zoneMismatchCount:N0} string(s) due to electrical-zone mismatch.");
                if (failedWrites > 0)
                    mWriter.WriteMessage($"\n{failedWrites:N0} string assignment write(s) failed. See command line for details.");
                // The process timer starts after the response arrives, so it covers setup, writes,
                // panel save and regen but not the network request.
                mWriter.WriteMessage(
                    $"\n[AssignStringsPerf] cloud-process {processStopwatch.ElapsedMilliseconds}ms | " +
                    $"setup {setupStopwatch.ElapsedMilliseconds}ms | " +
                    $"write {writeStopwatch.ElapsedMilliseconds}ms ({processedBatches:N0} batch(es)) | " +
                    $"panel-save {panelSaveStopwatch.ElapsedMilliseconds}ms | " +
                    $"regen {regenStopwatch.ElapsedMilliseconds}ms");
            }
            catch (Exception ex)
            {
                // Any error here stops the remaining work, but batches already committed stay in
                // the drawing.
                ProgressHelper.Close();
                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.AssignStringsAuto.ProcessResults");
                mWriter.WriteMessage("\nError processing assignment results: " + ex.Message);
            }
        }
        #endregion
    }
}
