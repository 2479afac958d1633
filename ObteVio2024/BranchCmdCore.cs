/*
 * Turns panel handles picked in an AutoCAD drawing into panel groups. Each group is a block
 * reference whose extension dictionary holds an Xrecord with two chunked JSON strings: a
 * row/column matrix of panels and a panel-group description. CreatePanelGroupsFromHandles first
 * tries an all-or-nothing direct-tracker path, using polylines with tracker xdata or blocks whose
 * panels can be enumerated. Otherwise it resolves handles to panels, clusters them inside unioned
 * offset outlines, splits the clusters by angle and lattice, precomputes matrices in parallel and
 * commits group blocks serially in chunked transactions. mPanelsAngleGroupedDictionaryList carries
 * clusters from SelectAndGroupPanelsFromHandles to BuildAndSaveGroupsForZone, so that order is
 * required. ReadBlockGroupData, TryReadPanelGroupJson and the handle collectors read groups back.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Test1.Telemetry;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    /// <summary>
    /// Shared grouping engine. The constructor is protected, so instances come from a derived type
    /// or from CreateForHeadless. One instance keeps the diagnostics of its last run in its Last*
    /// members and in LastDropStats, and the next run overwrites them.
    /// </summary>
    public class BranchCmdCore : AcadCommandBaseCore
    {
        /// <summary>
        /// One dictionary per outline cluster, in the order the clusters were built. Each maps an
        /// angle-cluster key, with a "#n" suffix after a lattice split, to its PanelGroup.
        /// SelectAndGroupPanelsFromHandles fills it and BuildAndSaveGroupsForZone reads it, so both
        /// must run on the same instance and in that order.
        /// </summary>
        protected List<Dictionary<string, PanelGroup>> mPanelsAngleGroupedDictionaryList;
        /// <summary>
        /// Layer id given to every new group block reference. CreatePanelGroupsFromHandles sets it
        /// before either build path runs; until then it holds its default value.
        /// </summary>
        protected ObjectId mGroupLayer;
        /// <summary>
        /// Colour indices cycled across groups. Every lookup takes CurrentColorIndex modulo the
        /// array length, so the counter can keep growing past the end: with 8 entries, index 10
        /// uses entry 2.
        /// </summary>
        protected int[] mColorArr;
        /// <summary>
        /// When true, CreateUnionedGroupOutlineRegion restarts the progress display before it
        /// builds regions. CreatePanelGroupsFromHandles sets it false for its own run.
        /// </summary>
        protected bool mDisplayProgress;
        /// <summary>
        /// Registered application name whose xdata marks a polyline as a tracker outline;
        /// TryReadDirectTrackerXData reads only this application's values.
        /// </summary>
        private const string DirectTrackerXDataApp = "LEAFTRACKERROW";
        /// <summary>
        /// Defaults for BuildGroupOutlineRegionBatches. Up to 5000 inputs go into one batch. Larger
        /// inputs are cut into batches that flush once they reach 3000, and a batch may grow to
        /// 4000 before the next cell forces a flush.
        /// </summary>
        internal const int GroupOutlineSingleCallCurveLimit = 5000;
        internal const int GroupOutlineTargetBatchCurveCount = 3000;
        internal const int GroupOutlineMaxBatchCurveCount = 4000;
        /// <summary>
        /// Chunk size passed to SplitIntoChunks for both JSON strings written into the group
        /// Xrecord.
        /// </summary>
        public const int PanelGroupXRecordMaxChunk = 240;

        /// <summary>
        /// When it has a value, groupOutlines and BuildAndSaveGroupsForZone use it in place of the
        /// drawing's BranchMaxOffset. CreatePanelGroupsFromHandles clears it at the start of each
        /// run, and AutoDeriveBranchMaxOffsetFromPanels may then set it.
        /// </summary>
        public double? BranchMaxOffsetOverride { get; set; }

        /// <summary>
        /// Median nearest-neighbour distance from the last derivation that got as far as a median.
        /// Each run resets it to 0, so 0 means no value was derived in this run.
        /// </summary>
        public double LastDerivedNnMedian { get; private set; }

        /// <summary>
        /// Rectangle cache keyed by lower-case handle. ReadBlockGroupData fills it when it extracts
        /// rectangles for composite handles and checks it before extracting again.
        /// </summary>
        public ConcurrentDictionary<string, Rectangle> mRectangleDictionary = new ConcurrentDictionary<string, Rectangle>();
        /// <summary>
        /// Starts as Ground. SetInstallationDesign replaces it from drawing properties and limits
        /// it to Ground or Roof. It is stored in each group's JSON and passed to every
        /// panel-definition call.
        /// </summary>
        public string mInstallationDesign = AppConstants.Ground;
        /// <summary>
        /// Type name and message of the last caught failure, set by
        /// SaveBlockGroupDataBatchPreSerialized and by a failed region union in
        /// BuildAndSaveGroupsForZone. CreatePanelGroupsFromHandles clears both at the start of a
        /// run.
        /// </summary>
        public string LastSaveBlockExceptionType { get; set; }
        public string LastSaveBlockExceptionMessage { get; set; }
        /// <summary>
        /// Definition cache reused by ApplyDirectTrackerPanelDefIfPresent across every
        /// ReadBlockGroupData call on this instance. The direct-tracker scan makes its own cache
        /// each time instead.
        /// </summary>
        private readonly ObteVio.Panels.PanelEnumerator.PanelDefinitionCache mDirectTrackerPanelDefinitionCache =
            new ObteVio.Panels.PanelEnumerator.PanelDefinitionCache();

        /// <summary>
        /// Replaced at the start of each CreatePanelGroupsFromHandles run; groupOutlines also
        /// resets its outline counters on every call.
        /// </summary>
        public GroupingDropStats LastDropStats { get; private set; } = new GroupingDropStats();

        /// <summary>
        /// One entry per readable group block from the last GetGroupedPanelHandles call: the larger
        /// of that block's handle count and its stored slot count.
        /// </summary>
        public List<int> LastReadBackGroupSizes { get; private set; } = new List<int>();

        /// <summary>
        /// Services go to the base class; only the colour array is built here, so it is ready
        /// before any group is coloured.
        /// </summary>
        protected BranchCmdCore(Database db, IMessageWriter writer, IUserPrompt prompt, ISettings settings, IDesignState designState, IDrawingProperties drawingProps)
            : base(db, writer, prompt, settings, designState, drawingProps)
        {
            mColorArr = buildColorArray();
        }

        /// <summary>
        /// Builds an instance that needs only a database. Each service is a Null implementation,
        /// and the prompt is given the same database.
        /// </summary>
        public static BranchCmdCore CreateForHeadless(Database db)
        {
            var prompt = new NullUserPrompt { Db = db };
            return new BranchCmdCore(
                db,
                NullMessageWriter.Instance,
                prompt,
                new NullSettings(),
                new NullDesignState(),
                new NullDrawingProperties());
        }

        /// <summary>
        /// Per-invocation counters recording where input handles were dropped during grouping.
        /// </summary>
        public sealed class GroupingDropStats
        {
            /// <summary>
            /// Size of the list handed to CreatePanelGroupsFromHandles, or 0 when it is null; the
            /// other counters show where those handles went.
            /// </summary>
            public int InputHandles;
            public int EmptyHandle;
            /// <summary>
            /// Handles found in an existing group's handle list, compared in upper case.
            /// </summary>
            public int AlreadyAssigned;
            public int HandleDidNotResolve;
            public int EntityNullOrErased;
            /// <summary>
            /// Block references that already carry readable group data, with both a matrix and a
            /// panel definition, and so are groups themselves.
            /// </summary>
            public int BlockRefIsAlreadyGroup;
            /// <summary>
            /// Polylines that Rectangle.TryCreateFromPolyline does not accept as a rectangle.
            /// </summary>
            public int PolylineNotRectangular;
            public int OtherEntityType;
            public int BlockChoosePanelDefReturnedNull;
            public int PolylinePanelDefReturnedNull;
            /// <summary>
            /// Panels whose centre lies in no outline built by groupOutlines; these are left out of
            /// every group.
            /// </summary>
            public int PanelCentreNotInsideAnyOutline;
            /// <summary>
            /// In the outline path, the number of panels binned into an outline. In the
            /// direct-tracker path, the summed module slots capped at int.MaxValue.
            /// </summary>
            public int FinalPanelsInGroups;
            /// <summary>
            /// The outline counters from here on are reset by each groupOutlines call and summed
            /// across its batches.
            /// </summary>
            public int OutlineCurvesSubmitted;
            public int OutlineBatchCount;
            public int OutlineRegionsCreated;
            public int OutlineBrepFaces;
            public int OutlinePolylinesProduced;
            public int OutlinePanelsBinned;
            /// <summary>
            /// Batches that produced no curves, no regions, or no region that could be united.
            /// </summary>
            public int OutlineBatchFailures;
            /// <summary>
            /// Text of the last recorded outline failure; null after a run that recorded none.
            /// </summary>
            public string OutlineFailure;
        }

        /// <summary>
        /// Per-group precomputed data, calculated in parallel before the serial commit phase.
        /// </summary>
        public class GroupPrecompData
        {
            /// <summary>
            /// Group the data was computed for. PrecomputeGroup changes its panels in place,
            /// setting axis distances and matrix indices.
            /// </summary>
            public PanelGroup panelGroup;
            public double rowAngle;
            /// <summary>
            /// Centre of the group's axis-aligned extents. Both axes pass through it, and
            /// BuildAndSaveGroupsForZone inserts the group block there.
            /// </summary>
            public Point2d extentsCentrePt;
            public double extentsDiagonal;
            /// <summary>
            /// Line along the row angle. A panel's signed distance to it picks its row bucket.
            /// </summary>
            public LineSegment2d xAxis;
            /// <summary>
            /// Line across the row angle. A panel's signed distance to it picks its column bucket.
            /// </summary>
            public LineSegment2d yAxis;
            /// <summary>
            /// Number of distinct distance buckets, which can be larger than the panel count of any
            /// single row or column.
            /// </summary>
            public int rowCount;
            public int columnCount;
            /// <summary>
            /// Row-by-column grid; null cells mark empty positions.
            /// </summary>
            public Panel[,] panelArray;
            public MatrixJson matrixJson;
            public PanelGroupJson panelGroupJson;
            /// <summary>
            /// Header text lines: the remainder and top-up, then the string split or a warning.
            /// </summary>
            public string remainderLine1;
            public string remainderLine2;
        }

        /// <summary>
        /// Everything needed to turn one tracker into a panel group. Outline trackers fill
        /// OutlineId, OutlineHandle and the xdata values. In-block trackers fill TrackerBlockRefId,
        /// TrackerHandle, the module grid and PanelRefs. UsesInBlockPanelRefs tells which kind a
        /// spec is.
        /// </summary>
        private sealed class DirectTrackerPanelGroupSpec
        {
            public ObjectId OutlineId = ObjectId.Null;
            public string OutlineHandle;
            public string TrackerHandle;
            public ObjectId TrackerBlockRefId = ObjectId.Null;
            public bool UsesInBlockPanelRefs;
            /// <summary>
            /// For outline trackers, the row index stored in xdata; for in-block trackers, a
            /// sequence number assigned after the scan.
            /// </summary>
            public int RowIndex;
            /// <summary>
            /// Number of modules: the xdata slot count for outlines, or the number of enumerated
            /// panels for in-block trackers.
            /// </summary>
            public int ModuleSlots;
            public int ModulePowerWatts;
            public int ModuleRows;
            public int ModuleColumns;
            public double ModuleWidthAlongRow;
            public double ModuleHeightAcrossRow;
            public double RowAngle;
            public Point2d AxisStart;
            public Point2d AxisEnd;
            /// <summary>
            /// Vector from the row axis to one long side, so the tracker is twice this length wide
            /// across the row.
            /// </summary>
            public Vector2d HalfCrossAxis;
            public List<ObteVio.Panels.PanelRef> PanelRefs;

            public Point2d Center => new Point2d((AxisStart.X + AxisEnd.X) * 0.5, (AxisStart.Y + AxisEnd.Y) * 0.5);

            /// <summary>
            /// Corners of the tracker rectangle in order around it; a new list is built on every
            /// access. Example: axis (0,0)-(10,0) with half cross axis (0,1) gives (0,-1), (0,1),
            /// (10,1), (10,-1).
            /// </summary>
            public List<Point2d> Vertices => new List<Point2d>
            {
                new Point2d(AxisStart.X - HalfCrossAxis.X, AxisStart.Y - HalfCrossAxis.Y),
                new Point2d(AxisStart.X + HalfCrossAxis.X, AxisStart.Y + HalfCrossAxis.Y),
                new Point2d(AxisEnd.X + HalfCrossAxis.X, AxisEnd.Y + HalfCrossAxis.Y),
                new Point2d(AxisEnd.X - HalfCrossAxis.X, AxisEnd.Y - HalfCrossAxis.Y)
            };
        }
        /// <summary>
        /// One group as reported by GetGroupedPanelGroups.
        /// </summary>
        public sealed class GroupSummary
        {
            public string GroupBlockHandle { get; set; }
            public int PanelCount { get; set; }
            public string ElectricalZoneName { get; set; }
            public List<string> PanelHandles { get; set; } = new List<string>();
        }

        /// <summary>
        /// Pre-computes immutable geometry and JSON matrix data per PanelGroup.
        /// This method is thread-safe — it does NOT access AutoCAD database objects.
        /// </summary>
        public static GroupPrecompData PrecomputeGroup(PanelGroup panelGroup, double alignmentTolerance, int numPanelsInSequence, string installationDesign, string dwgName, string electricalZoneName = null)
        {
            var data = new GroupPrecompData();
            data.panelGroup = panelGroup;
            // The extents are nullable and are read with .Value below. SetExtents fills them
            // first; reading them unfilled would throw.
            panelGroup.SetExtents();
            data.rowAngle = panelGroup.mRowAngle;

            var pt1 = new Point2d(panelGroup.mMinX.Value, panelGroup.mMinY.Value);
            var pt2 = new Point2d(panelGroup.mMaxX.Value, panelGroup.mMaxY.Value);
            // Example: extents (0,0) to (30,40) give centre (15,20) and diagonal 50, so each axis
            // spans 100 units across the group.
            data.extentsCentrePt = new Point2d((pt1.X + pt2.X) / 2, (pt1.Y + pt2.Y) / 2);
            data.extentsDiagonal = pt1.GetDistanceTo(pt2);

            // Both axes pass through the extents centre and reach one diagonal length each way, so
            // every panel lies within their span and distances to them are perpendicular
            // distances.
            var pt3 = data.extentsCentrePt.Polar(data.rowAngle + Math.PI, data.extentsDiagonal);
            var pt4 = data.extentsCentrePt.Polar(data.rowAngle, data.extentsDiagonal);
            var pt5 = data.extentsCentrePt.Polar(data.rowAngle - (Math.PI / 2), data.extentsDiagonal);
            var pt6 = data.extentsCentrePt.Polar(data.rowAngle + (Math.PI / 2), data.extentsDiagonal);

            // pt3-pt4 runs along the row angle and pt5-pt6 at a right angle to it, both centred on
            // the extents centre.
            data.xAxis = new LineSegment2d(pt3, pt4);
            data.yAxis = new LineSegment2d(pt5, pt6);

            // Calculate distances to axes
            foreach (var panel in panelGroup.mPanels)
            {
                // Signed distance: FindSide gives the sign, so panels on opposite sides of an axis
                // land in different buckets.
                panel.mDistanceToXaxis = data.xAxis.GetDistanceTo(panel.mCentrePt) * panel.mCentrePt.FindSide(data.xAxis);
                panel.mDistanceToYaxis = data.yAxis.GetDistanceTo(panel.mCentrePt) * panel.mCentrePt.FindSide(data.yAxis) * -1;
            }

            // Bucket by distance
            BucketPanelsByDistance(panelGroup.mPanels, p => p.mDistanceToXaxis, alignmentTolerance, out var xBucketDict, out var sortedXKeys);
            // A panel joins the first bucket whose key is within alignmentTolerance of its
            // distance. Panels at nearly equal distances from the X axis share a row, and those at
            // nearly equal distances from the Y axis share a column.
            BucketPanelsByDistance(panelGroup.mPanels, p => p.mDistanceToYaxis, alignmentTolerance, out var yBucketDict, out var sortedYKeys);
            // Columns are reversed so that index 0 is at the far side from where the raw sort
            // starts; the Y distance above is also negated, and both of these set column order.
            sortedYKeys.Reverse();

            // Maps each panel handle to the position of its bucket in the sorted keys. A handle
            // repeated in the group keeps only the last index written.
            var xHandleToIndex = BuildHandleToIndexMap(sortedXKeys, xBucketDict);
            var yHandleToIndex = BuildHandleToIndexMap(sortedYKeys, yBucketDict);

            // Rows come from X-axis buckets and columns from Y-axis buckets. Two clean rows of 10
            // panels give a 2 by 10 matrix.
            data.rowCount = sortedXKeys.Count;
            data.columnCount = sortedYKeys.Count;
            data.panelArray = new Panel[data.rowCount, data.columnCount];

            foreach (var panel in panelGroup.mPanels)
            {
                // Panels that bucket into an occupied cell are dropped from the matrix and keep
                // their old indices, but they are still counted in PanelHandlesList and in the
                // infeasible message.
                if (xHandleToIndex.TryGetValue(panel.mHandle, out int rIdx) && yHandleToIndex.TryGetValue(panel.mHandle, out int cIdx)
                    && data.panelArray[rIdx, cIdx] == null)
                {
                    data.panelArray[rIdx, cIdx] = panel;
                    panel.mRowIndex = rIdx;
                    panel.mColIndex = cIdx;
                }
            }

            // Build MatrixJson
            data.matrixJson = new MatrixJson();
            data.matrixJson.Dwgname = dwgName;
            // panelCount counts only panels placed in the matrix. This count, not the group size,
            // drives the string split and the remainder.
            int panelCount = 0;

            for (int rId = 0; rId < data.rowCount; rId++)
            {
                PanelRowJson rowJson = new PanelRowJson();
                for (int cId = 0; cId < data.columnCount; cId++)
                {
                    PanelJson panelJson = new PanelJson();
                    Panel panelPlan = data.panelArray[rId, cId];
                    // Code 1 marks an occupied cell and 0 an empty one, which also gets an empty
                    // Id.
                    panelJson.Code = panelPlan != null ? 1 : 0;
                    panelJson.Id = panelPlan != null ? panelPlan.mHandle : "";
                    if (panelPlan != null)
                    {
                        panelJson.X = panelPlan.mCentrePt.X;
                        panelJson.Y = panelPlan.mCentrePt.Y;
                        panelJson.Angle = panelPlan.mAngle;
                    }
                    rowJson.Panels.Add(panelJson);
                    if (panelPlan != null) panelCount++;
                }
                data.matrixJson.Rows.Add(rowJson);
            }

            // Calculate string combos
            List<List<int>> stringCombos;
            // A string length of 0 or less means "not set". The combination lookup is skipped
            // because it would divide by zero.
            if (numPanelsInSequence <= 0)
            {
                stringCombos = new List<List<int>>
                {
                    new List<int> { 0, 0 },
                    new List<int> { 0, 0 }
                };
            }
            else
            {
                // Lengths and counts for the placed panels; StringComboCalculator explains the
                // search.
                stringCombos = StringComboCalculator.StringComboFunc(numPanelsInSequence, panelCount);
            }
            // remainder is how many panels are left over after full strings, and modifyBy is how
            // many to add to reach the next multiple. Example: 47 panels at length 10 give
            // remainder 7 and modifyBy 3, shown as "-7 / +3".
            int remainder = numPanelsInSequence <= 0 ? 0 : (panelCount % numPanelsInSequence);
            int modifyBy = numPanelsInSequence <= 0 ? 0 : (remainder == 0 ? 0 : numPanelsInSequence - remainder);
            // Modify is stored as {modifyBy, remainder}, the reverse of the order shown in the
            // label.
            data.matrixJson.Modify = new List<int> { modifyBy, remainder };
            // No string sequences exist yet, so the list is written empty.
            data.matrixJson.Sequences = new List<int>();

            // Build PanelGroupJson
            data.panelGroupJson = new PanelGroupJson();
            data.panelGroupJson.PanelXOffset = 0;
            data.panelGroupJson.PanelYOffset = 0;
            data.panelGroupJson.InstallationDesign = installationDesign;
            data.panelGroupJson.ElectricalZoneName = electricalZoneName;
            // Every member handle is stored upper-cased, including panels left out of the matrix.
            // SelectAndGroupPanelsFromHandles compares its upper-cased input against these lists
            // to skip panels that are already grouped.
            foreach (var panel in panelGroup.mPanels)
                data.panelGroupJson.PanelHandlesList.Add(panel.mHandle.ToUpper());

            // Build remainder label strings
            int s1s = stringCombos[0][0];
            // Index 0 of stringCombos holds the two string lengths and index 1 how many strings of
            // each length.
            int s1e = stringCombos[0][1];
            int s2s = stringCombos[1][0];
            int s2e = stringCombos[1][1];
            data.remainderLine1 = "-" + remainder.ToString() + " / +" + modifyBy.ToString();
            // All four zero means neither search pass in StringComboFunc found an exact split.
            bool combosAllZero = s1s == 0 && s1e == 0 && s2s == 0 && s2e == 0;
            if (numPanelsInSequence <= 0)
            {
                data.remainderLine2 = "String length not set - run Hardware Setup (modules per string)";
            }
            else if (combosAllZero)
            {
                // Example: length 10 with 13 panels splits into no mix of 10's and 9's or of 9's
                // and 8's, so the label reads INFEASIBLE.
                data.remainderLine2 = "INFEASIBLE at length " + numPanelsInSequence.ToString()
                    + " - " + panelGroup.mPanels.Count + " panels cannot be cleanly strung";
            }
            else
            {
                // Reads "count length's". Example: {10,9},{2,3} gives "2 10's and 3 9's".
                data.remainderLine2 = s2s.ToString() + " " + s1s.ToString() + "'s" + (s2e != 0 ? " and " + s2e.ToString() + " " + s1e.ToString() + "'s" : "");
            }

            // Apart from the returned data, the method writes only to the group's own panels.
            // BuildAndSaveGroupsForZone runs it for separate groups in parallel, so each call
            // writes to a different group.
            return data;
        }

        /// <summary>
        /// Creates panel groups for the supplied panel handles and returns every
        /// newly-created group block handle so a caller can query the result
        /// without re-enumerating the whole model.
        /// </summary>
        public List<string> CreatePanelGroupsFromHandles(List<string> panelHandles)
        {
            // Every per-run diagnostic and the offset override are cleared first, so values left
            // by an earlier run on the same instance cannot leak into this one.
            BranchMaxOffsetOverride = null;
            LastDerivedNnMedian = 0.0;
            LastSaveBlockExceptionType = null;
            LastSaveBlockExceptionMessage = null;
            LastProbeBlockNameCounts = null;
            // Reset the read-back diagnostics.
            LastReadBackGroupSizes = new List<int>();
            LastReadBackBlocksOnLayer = 0;
            // The installation design must be settled before the direct-tracker JSON or any panel
            // definition is built, since both read it.
            SetInstallationDesign();
            // The group layer is looked up from settings before any group block is created.
            mGroupLayer = GetLayer(mDb, mSettings.PanelGroupLayer, 3);
            mPanelsAngleGroupedDictionaryList = new List<Dictionary<string, PanelGroup>>();
            mDisplayProgress = false;
            // Fresh drop statistics for this run; InputHandles is 0 for a null list.
            LastDropStats = new GroupingDropStats { InputHandles = panelHandles?.Count ?? 0 };
            // When the whole input is tracker data, the direct path builds the groups. Normal
            // grouping, including rack probing and offset derivation, is then skipped.
            if (TryReadDirectTrackerPanelGroupSpecs(panelHandles, out var directTrackerSpecs))
            {
                var directHandles = BuildAndSaveDirectTrackerPanelGroups(directTrackerSpecs);
                // Drawing properties, including the next group number and colour, are persisted
                // after each path.
                mDrawingPropsCore.Save();
                return directHandles;
            }
            // Turn on rack-block panel extraction when an input block fails the
            // single-rectangle test, so such blocks are not silently dropped.
            AutoEnableRackBlockExtractionIfNeeded(panelHandles);
            // Derive BranchMaxOffset from the input panels' nearest-neighbor distance.
            AutoDeriveBranchMaxOffsetFromPanels(panelHandles, 1.0);
            // No clusters means no groups: an empty list returns, and drawing properties are not
            // saved.
            if (SelectAndGroupPanelsFromHandles(panelHandles) <= 0) return new List<string>();
            // A null zone name is written into each group's JSON.
            var handles = BuildAndSaveGroupsForZone(null);
            mDrawingPropsCore.Save();
            return handles;
        }

        /// <summary>
        /// The direct path is all-or-nothing. Any handle that fails to resolve, or that is neither
        /// a tracker outline nor an enumerable tracker block, returns false and sends the whole
        /// input to normal grouping. Handles already in groups count as tracker metadata, so an
        /// input made only of assigned handles returns true with no specs.
        /// </summary>
        private bool TryReadDirectTrackerPanelGroupSpecs(List<string> panelHandles, out List<DirectTrackerPanelGroupSpec> specs)
        {
            specs = null;
            // Null or empty input goes straight to normal grouping.
            if (panelHandles == null || panelHandles.Count == 0) return false;
            var out_specs = new List<DirectTrackerPanelGroupSpec>();
            bool sawDirectTrackerMetadata = false;
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                // Handles already in a group are found in the same transaction as the scan.
                var assignedPanels = GetPanelsAlreadyInGroups(tr);
                // A fresh definition cache is used for each scan.
                var panelDefinitionCache = new ObteVio.Panels.PanelEnumerator.PanelDefinitionCache();
                int pollScalar = 0;
                long pollTicks = PumpTimestamp();
                foreach (string handle in panelHandles)
                {
                    PumpUiIfDue(ref pollScalar, ref pollTicks, 128, 200);
                    // Blank handles are counted and skipped; they do not force the fallback.
                    if (string.IsNullOrWhiteSpace(handle)) { LastDropStats.EmptyHandle++; continue; }
                    string upperHandle = handle.ToUpper();
                    if (assignedPanels.Contains(upperHandle)) { LastDropStats.AlreadyAssigned++; sawDirectTrackerMetadata = true; continue; }
                    // An unresolved handle ends the scan. The transaction has only read objects,
                    // so committing before the early return writes nothing to the drawing.
                    ObjectId id = GetObjectIdFromHandle(mDb, handle);
                    if (id == ObjectId.Null) { tr.Commit(); return false; }
                    DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                    // A polyline qualifies only with tracker xdata, a positive slot count and
                    // non-degenerate axes. Its id and upper-case handle are filled in here because
                    // TryBuildDirectTrackerSpec does not set them.
                    if (obj is Polyline poly && !poly.IsErased && TryBuildDirectTrackerSpec(poly, out var spec))
                    {
                        sawDirectTrackerMetadata = true;
                        spec.OutlineId = id;
                        spec.OutlineHandle = poly.Handle.ToString().ToUpper();
                        out_specs.Add(spec);
                        continue;
                    }
                    // A block reference qualifies when the panel enumerator finds at least one
                    // panel in it.
                    if (obj is BlockReference br && !br.IsErased && TryBuildInBlockTrackerSpec(br, tr, panelDefinitionCache, out spec))
                    {
                        sawDirectTrackerMetadata = true;
                        out_specs.Add(spec);
                        continue;
                    }
                    // Any other object, or a candidate that fails its checks, sends the whole
                    // input to normal grouping.
                    tr.Commit();
                    return false;
                }
                tr.Commit();
            }
            // Example: an input of only blank handles records nothing as tracker data, so it
            // returns false.
            if (!sawDirectTrackerMetadata) return false;
            // Only in-block trackers get sequential row indices. Outline specs keep the row index
            // read from their xdata.
            int rowIndex = 0;
            foreach (var spec in out_specs)
            {
                // Example: specs in the order in-block, outline, in-block get row indices 0, their
                // stored value, and 1.
                if (spec == null || !spec.UsesInBlockPanelRefs) continue;
                spec.RowIndex = rowIndex++;
            }
            specs = out_specs;
            return true;
        }

        /// <summary>
        /// In-block trackers are registered on their existing block with no new geometry. Outline
        /// trackers each get a new anonymous block containing the outline and two label attributes.
        /// Data for both kinds is saved in one batch afterwards.
        /// </summary>
        private List<string> BuildAndSaveDirectTrackerPanelGroups(List<DirectTrackerPanelGroupSpec> specs)
        {
            var allNewBlockHandles = new List<string>();
            // With no specs, nothing is written and an empty list returns; settings are left
            // untouched.
            if (specs == null || specs.Count == 0) return allNewBlockHandles;
            // Only chooses the wording of the message. A mix of both kinds gets the in-block
            // wording.
            bool usesInBlockRefs = specs.Any(spec => spec != null && spec.UsesInBlockPanelRefs);
            mWriter.WriteMessage(
                $"\n  Direct tracker panel-group mode: creating {specs.Count} panel group(s) " +
                (usesInBlockRefs
                    ? "by registering existing PVCase tracker blocks; no extra group blocks, labels, or recoloring."
                    : "from tracker outlines; per-module rectangles are not emitted."));

            long totalPanels = 0;
            // Slots from every kind of spec count toward the panel total.
            foreach (var spec in specs)
                if (spec != null && spec.ModuleSlots > 0) totalPanels += spec.ModuleSlots;
            // NumGroups counts every spec, including in-block specs later skipped for a missing
            // handle.
            mSettings.NumGroups = specs.Count;
            // The total is summed in a long and capped at int.MaxValue so that huge slot counts
            // cannot overflow the setting.
            mSettings.NumPanels = totalPanels > int.MaxValue ? int.MaxValue : (int)totalPanels;
            mSettings.Save();

            string dwgName = "";
            // Any exception while reading DWGNAME is swallowed, and the name stays empty.
            try { dwgName = Application.GetSystemVariable("DWGNAME") as string ?? ""; } catch { }
            var panelGroupDataList = new List<PanelGroupData>(specs.Count);
            // Colour cycling continues from the colour the drawing stored after the previous run.
            mDesignState.CurrentColorIndex = mDrawingPropsCore.PanelGroupColour;
            double polylineWidth = ModuleVisualScale.Size(mDrawingPropsCore.VisualScale, ModuleVisualElement.TrackerOutlineWidth);
            double textHeightBase = ModuleVisualScale.Size(mDrawingPropsCore.VisualScale, ModuleVisualElement.PanelGroupLabelText);
            // The module layer name becomes the layer of each tracker panel definition.
            string labelLayerName = mSettings?.ModuleLayer ?? "";

            int registeredCount = 0;
            foreach (var spec in specs)
            {
                // In-block specs reuse their existing block reference, so no entity is created.
                // Their group data is attached to that block during the batch save below.
                if (spec == null || !spec.UsesInBlockPanelRefs || spec.TrackerBlockRefId == ObjectId.Null || string.IsNullOrWhiteSpace(spec.TrackerHandle)) continue;
                var pgdata = new PanelGroupData(spec.TrackerBlockRefId);
                pgdata.matrixJson = BuildDirectTrackerMatrixJson(spec, dwgName);
                pgdata.panelGroupJson = BuildDirectTrackerPanelGroupJson(spec);
                pgdata.panelDef = BuildDirectTrackerPanelDef(spec, labelLayerName);
                panelGroupDataList.Add(pgdata);
                // The existing tracker block's handle is returned as the group handle.
                allNewBlockHandles.Add(spec.TrackerHandle.ToUpper());
                // The group number advances for registered trackers too, even though they carry no
                // label that shows it.
                mDrawingPropsCore.PanelGroupNumber++;
                registeredCount++;
            }

            // Only outline specs with at least one slot get a new block.
            var outlineSpecs = specs.Where(spec => spec != null && !spec.UsesInBlockPanelRefs && spec.ModuleSlots > 0).ToList();
            // Outline groups are committed 500 at a time, keeping each transaction bounded, and
            // the UI is pumped between chunks.
            const int chunkSize = 500;
            int pollScalar = 0;
            long pollTicks = PumpTimestamp();
            for (int start = 0; start < outlineSpecs.Count; start += chunkSize)
            {
                int end = Math.Min(start + chunkSize, outlineSpecs.Count);
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    // The block table is opened for read and upgraded when the first block of the
                    // chunk is added.
                    BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord modelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                    for (int j = start; j < end; j++)
                    {
                        PumpUiIfDue(ref pollScalar, ref pollTicks, 16, 200);
                        var spec = outlineSpecs[j];
                        // Example: with 8 colours and CurrentColorIndex 9, entry 1 colours this
                        // group.
                        var borderColorIdx = mColorArr[mDesignState.CurrentColorIndex % mColorArr.Length];
                        // The number appears only in the label text, because the block itself is
                        // anonymous.
                        var blockName = $"Group {mDrawingPropsCore.PanelGroupNumber}";
                        Point2d center = spec.Center;
                        if (!bt.IsWriteEnabled) bt.UpgradeOpen();

                        BlockTableRecord btr = new BlockTableRecord();
                        // "*U" makes an anonymous block, so group blocks never clash by name.
                        // Their visible name lives only in the Name attribute.
                        btr.Name = "*U";
                        // The block origin and the insertion point are both the tracker centre, so
                        // geometry built in world coordinates shows in its true place.
                        btr.Origin = center.as3d();
                        var btrId = bt.Add(btr);
                        tr.AddNewlyCreatedDBObject(btr, true);

                        Polyline poly = CreateDirectTrackerOutlinePolyline(spec);
                        // Entities inside the block are colored ByBlock so the reference's color,
                        // which cycles per group, drives the outline and labels.
                        poly.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
                        // The outline width comes from the visual scale read once above.
                        poly.ConstantWidth = polylineWidth;
                        btr.AppendEntity(poly);
                        tr.AddNewlyCreatedDBObject(poly, true);

                        double rowAngle = DirectTrackerRowAngle(spec);
                        var nameStr = $"{blockName} [{spec.ModuleSlots}]";
                        var rowDetailStr = $"Tracker row {spec.RowIndex}";
                        // The base height is adjusted by GroupHeaderSize.Fit against the tracker's
                        // width along the row and the longer of the two labels.
                        double textHeight = GroupHeaderSize.Fit(
                            textHeightBase,
                            GroupHeaderExtent(spec.Vertices, rowAngle),
                            Math.Max(nameStr.Length, rowDetailStr.Length));
                        // Name sits 1.5 text heights off the axis on the +90 degree side,
                        // bottom-centred. Detail sits 0.3 heights off, top-centred, so the two
                        // lines stack with Name farther from the axis.
                        var createAttDef1 = CreateDirectTrackerAttribute("Name", nameStr,
                            center.Polar(rowAngle + (Math.PI / 2), textHeight * 1.5),
                            rowAngle, AttachmentPoint.BottomCenter, textHeight);
                        btr.AppendEntity(createAttDef1);
                        tr.AddNewlyCreatedDBObject(createAttDef1, true);

                        var createAttDef2 = CreateDirectTrackerAttribute("Detail", rowDetailStr,
                            center.Polar(rowAngle + (Math.PI / 2), textHeight * 0.3),
                            rowAngle, AttachmentPoint.TopCenter, textHeight);
                        btr.AppendEntity(createAttDef2);
                        tr.AddNewlyCreatedDBObject(createAttDef2, true);

                        BlockReference bRef = new BlockReference(center.as3d(), btrId);
                        // The reference colour, not the entities' own colour, sets what the
                        // ByBlock outline and labels show.
                        bRef.ColorIndex = borderColorIdx;
                        bRef.LayerId = mGroupLayer;
                        modelSpace.AppendEntity(bRef);
                        tr.AddNewlyCreatedDBObject(bRef, true);

                        AttributeReference attRef1 = new AttributeReference();
                        // The attribute reference copies text and position from the definition,
                        // transformed by the reference's block transform.
                        attRef1.SetAttributeFromBlock(createAttDef1, bRef.BlockTransform);
                        attRef1.ColorIndex = borderColorIdx;
                        bRef.AttributeCollection.AppendAttribute(attRef1);
                        tr.AddNewlyCreatedDBObject(attRef1, true);

                        AttributeReference attRef2 = new AttributeReference();
                        attRef2.SetAttributeFromBlock(createAttDef2, bRef.BlockTransform);
                        attRef2.ColorIndex = borderColorIdx;
                        bRef.AttributeCollection.AppendAttribute(attRef2);
                        tr.AddNewlyCreatedDBObject(attRef2, true);

                        // Group data is keyed to the new reference; its JSON is serialized after
                        // all chunks commit.
                        PanelGroupData pg = new PanelGroupData(bRef.Id);
                        pg.matrixJson = BuildDirectTrackerMatrixJson(spec, dwgName);
                        pg.panelGroupJson = BuildDirectTrackerPanelGroupJson(spec);
                        pg.panelDef = BuildDirectTrackerPanelDef(spec, labelLayerName);
                        panelGroupDataList.Add(pg);
                        allNewBlockHandles.Add(bRef.Handle.ToString().ToUpper());
                        mDrawingPropsCore.PanelGroupNumber++;
                        // Colour advances only for outline groups, which are the only ones drawn.
                        mDesignState.CurrentColorIndex++;
                    }
                    // Each chunk commits on its own, so blocks from chunks finished before a
                    // failure stay in the drawing.
                    tr.Commit();
                }
                PumpUi();
            }
            if (registeredCount > 0)
                mWriter.WriteMessage($"\n  Registered {registeredCount} existing PVCase tracker block(s) as panel groups without creating visible group geometry.");
            // Both arrays use the same indices as panelGroupDataList, which
            // SaveBlockGroupDataBatchPreSerialized requires.
            var preSerializedMatrixJson = new string[panelGroupDataList.Count];
            var preSerializedPanelGroupJson = new string[panelGroupDataList.Count];
            // Serialization runs in parallel outside any transaction; each index writes only its
            // own slot.
            Parallel.For(0, panelGroupDataList.Count, i => {
                preSerializedMatrixJson[i] = JsonConvert.SerializeObject(panelGroupDataList[i].matrixJson);
                preSerializedPanelGroupJson[i] = JsonConvert.SerializeObject(panelGroupDataList[i].panelGroupJson);
            });
            // Groups of both kinds are written in one open-close transaction.
            SaveBlockGroupDataBatchPreSerialized(panelGroupDataList, preSerializedMatrixJson, preSerializedPanelGroupJson);
            // Storing the colour index lets the next run continue the cycle where this one
            // stopped.
            mDrawingPropsCore.PanelGroupColour = mDesignState.CurrentColorIndex;
            mDrawingPropsCore.Save();
            // FinalPanelsInGroups uses the same capped slot total as NumPanels.
            LastDropStats.FinalPanelsInGroups = totalPanels > int.MaxValue ? int.MaxValue : (int)totalPanels;
            return allNewBlockHandles;
        }

        /// <summary>
        /// Text rotation is flipped by 180 degrees when the row angle points leftward (between 90
        /// and 270 degrees), so labels never read upside down. Example: a row at 200 degrees gets
        /// text at 20 degrees.
        /// </summary>
        private static AttributeDefinition CreateDirectTrackerAttribute(string tag, string text, Point2d location, double rowAngle, AttachmentPoint justify, double height)
        {
            double fixedRot = rowAngle.AngleRationalise();
            if (fixedRot > Math.PI / 2 && fixedRot < Math.PI * 3 / 2) fixedRot -= Math.PI;
            var def = new AttributeDefinition();
            def.SetDatabaseDefaults();
            // Layer 0 and a ByBlock colour let the attribute take its layer and colour from the
            // block reference.
            def.Layer = "0";
            def.Justify = justify;
            // With the chosen justification, the alignment point is what positions the text.
            def.AlignmentPoint = location.as3d();
            def.Tag = tag;
            def.TextString = text;
            def.Rotation = fixedRot;
            def.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            def.Height = height;
            // Each attribute is single-line text.
            def.IsMTextAttributeDefinition = false;
            return def;
        }

        /// <summary>
        /// For in-block trackers the matrix is filled row-major from PanelRefs, and unused trailing
        /// cells are written as Code 0. Outline trackers produce one row with module centres spaced
        /// evenly along the axis.
        /// </summary>
        private static MatrixJson BuildDirectTrackerMatrixJson(DirectTrackerPanelGroupSpec spec, string dwgName)
        {
            var matrix = new MatrixJson();
            matrix.Dwgname = dwgName ?? "";
            // Direct trackers carry no remainder, so Modify is {0, 0}.
            matrix.Modify = new List<int> { 0, 0 };
            matrix.Sequences = new List<int>();
            if (spec.UsesInBlockPanelRefs && spec.PanelRefs != null && spec.PanelRefs.Count > 0)
            {
                // Example: 7 panel refs with 3 columns and no stored row count give ceil(7/3) = 3
                // rows. The last row holds one panel and two Code 0 cells.
                int columns = spec.ModuleColumns > 0
                    ? spec.ModuleColumns
                    : spec.PanelRefs.Count;
                int rows = spec.ModuleRows > 0
                    ? spec.ModuleRows
                    : (int)Math.Ceiling(spec.PanelRefs.Count / (double)Math.Max(1, columns));
                string host = spec.TrackerHandle ?? "";
                for (int rowIdx = 0; rowIdx < rows; rowIdx++)
                {
                    var row = new PanelRowJson();
                    for (int colIdx = 0; colIdx < columns; colIdx++)
                    {
                        int panelIndex = rowIdx * columns + colIdx;
                        if (panelIndex >= spec.PanelRefs.Count)
                        {
                            row.Panels.Add(new PanelJson { Code = 0, Id = "" });
                            continue;
                        }
                        var panel = spec.PanelRefs[panelIndex];
                        row.Panels.Add(new PanelJson
                        {
                            Code = 1,
                            Id = ObteVio.Panels.PanelRef.FormatPanelId(host, panel.SubIndex),
                            X = panel.WorldPosition.X,
                            Y = panel.WorldPosition.Y,
                            Angle = spec.RowAngle,
                            Seq = 0,
                            InverterId = -1,
                            StringInputNumber = 0
                        });
                    }
                    matrix.Rows.Add(row);
                }
                return matrix;
            }

            // Outline trackers produce a single row of evenly spaced slots.
            var rowJson = new PanelRowJson();
            double dx = spec.AxisEnd.X - spec.AxisStart.X;
            double dy = spec.AxisEnd.Y - spec.AxisStart.Y;
            double axisLength = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length axis falls back to direction (1,0) with zero pitch, so every slot
            // centre sits on AxisStart.
            double unitX = axisLength > 0.0 ? dx / axisLength : 1.0;
            double unitY = axisLength > 0.0 ? dy / axisLength : 0.0;
            double pitch = spec.ModuleSlots > 0 ? axisLength / spec.ModuleSlots : axisLength;
            // Every slot takes the axis direction as its angle.
            double angle = Math.Atan2(dy, dx).AngleRationalise();

            for (int slot = 0; slot < spec.ModuleSlots; slot++)
            {
                // Slot centres sit at half-pitch offsets. Example: a 40-unit axis with 20 slots
                // gives pitch 2 and centres at 1, 3, 5 and so on.
                double centerX = spec.AxisStart.X + unitX * pitch * (slot + 0.5);
                double centerY = spec.AxisStart.Y + unitY * pitch * (slot + 0.5);
                // Ids are the outline handle, "T" and a 1-based slot number, so slot 0 of outline
                // handle H gives HT1.
                rowJson.Panels.Add(new PanelJson
                {
                    Code = 1,
                    Id = $"{spec.OutlineHandle}T{slot + 1}",
                    X = centerX,
                    Y = centerY,
                    Angle = angle,
                    Seq = 0,
                    InverterId = -1,
                    StringInputNumber = 0
                });
            }
            matrix.Rows.Add(rowJson);
            return matrix;
        }

        /// <summary>
        /// Builds the stored description of a direct-tracker group. Fields from the spec are copied
        /// as they are, and header labels are suppressed for in-block trackers, which get no label
        /// attributes.
        /// </summary>
        private PanelGroupJson BuildDirectTrackerPanelGroupJson(DirectTrackerPanelGroupSpec spec)
        {
            var panelGroupJson = new PanelGroupJson();
            panelGroupJson.InstallationDesign = mInstallationDesign;
            panelGroupJson.PanelXOffset = 0;
            panelGroupJson.PanelYOffset = 0;
            // Only in-block groups record a tracker handle; ApplyDirectTrackerPanelDefIfPresent
            // uses it to enumerate the block again.
            panelGroupJson.TrackerHandle = spec.UsesInBlockPanelRefs ? spec.TrackerHandle : null;
            panelGroupJson.ModuleSlots = spec.ModuleSlots;
            panelGroupJson.ModulePowerWatts = spec.ModulePowerWatts;
            panelGroupJson.RowIndex = spec.RowIndex;
            panelGroupJson.ModuleRows = spec.ModuleRows;
            panelGroupJson.ModuleColumns = spec.ModuleColumns;
            panelGroupJson.UsesInBlockPanelRefs = spec.UsesInBlockPanelRefs;
            panelGroupJson.SuppressHeaderLabels = spec.UsesInBlockPanelRefs;
            panelGroupJson.ModuleWidthAlongRow = spec.ModuleWidthAlongRow;
            panelGroupJson.ModuleHeightAcrossRow = spec.ModuleHeightAcrossRow;
            // No panels are assigned to strings yet.
            panelGroupJson.PanelAssignments = new Dictionary<int, PanelStringAssignment>();
            // In-block groups list the tracker handle and outline groups list the outline handle.
            // That single handle is what ApplyDirectTrackerPanelDefIfPresent uses to find the
            // geometry again.
            string stableHandle = spec.UsesInBlockPanelRefs ? spec.TrackerHandle : spec.OutlineHandle;
            if (!string.IsNullOrWhiteSpace(stableHandle))
                panelGroupJson.PanelHandlesList.Add(stableHandle.ToUpper());
            return panelGroupJson;
        }

        /// <summary>
        /// Builds a panel definition sized like one module. It uses the stored sizes when both are
        /// positive and otherwise takes sizes from the axis.
        /// </summary>
        private static PanelDef BuildDirectTrackerPanelDef(DirectTrackerPanelGroupSpec spec, string layerName)
        {
            double width = spec.ModuleWidthAlongRow;
            double height = spec.ModuleHeightAcrossRow;
            if (width <= 0 || height <= 0)
            {
                // Fallback for specs built without the row-walker fields.
                double dx = spec.AxisEnd.X - spec.AxisStart.X;
                double dy = spec.AxisEnd.Y - spec.AxisStart.Y;
                double axisLength = Math.Sqrt(dx * dx + dy * dy);
                // Example: a 40-unit axis with 20 slots and a half cross axis of length 1 gives
                // width 2 and height 2.
                if (width <= 0) width = spec.ModuleSlots > 0 ? axisLength / spec.ModuleSlots : axisLength;
                if (height <= 0) height = 2d * spec.HalfCrossAxis.Length;
            }
            // Returns null when no positive size can be derived, for example a zero-length axis
            // with no stored module sizes.
            if (width <= 0 || height <= 0) return null;

            // The marker block names set these definitions apart from real panel blocks: one for
            // in-block panel refs and one for outline slots.
            var panelDef = new PanelDef
            {
                mBlockName = spec.UsesInBlockPanelRefs ? "*IN-BLOCK-PANELREF*" : "*DIRECT-TRACKER-SLOT*",
                mLayerName = layerName ?? "",
                mWidth = width,
                mHeight = height,
                mBaseAngle = 0.0,
                mIsFromArray = false,
                mOrientation = PanelOrientation.Portrait
            };
            panelDef.SetSize();
            return panelDef;
        }

        /// <summary>
        /// Draws the tracker rectangle as a closed four-vertex polyline with straight segments and
        /// zero width; callers set ConstantWidth.
        /// </summary>
        private static Polyline CreateDirectTrackerOutlinePolyline(DirectTrackerPanelGroupSpec spec)
        {
            var vertices = spec.Vertices;
            var poly = new Polyline(vertices.Count);
            for (int i = 0; i < vertices.Count; i++)
                poly.AddVertexAt(i, vertices[i], 0, 0, 0);
            poly.Closed = true;
            return poly;
        }

        /// <summary>
        /// Treats the first two vertices as one short end and vertices 2–3 as the other. The row
        /// axis joins the two end midpoints, and the half cross axis runs from the first midpoint
        /// to vertex 1. Degenerate axes (length 1e-9 or less) or non-positive slot counts are
        /// rejected.
        /// </summary>
        private static bool TryBuildDirectTrackerSpec(Polyline poly, out DirectTrackerPanelGroupSpec spec)
        {
            spec = null;
            // Only the first four vertices are used; any later vertices play no part in the shape.
            if (poly == null || poly.NumberOfVertices < 4) return false;
            // Xdata is checked before geometry, so a plain rectangle without it is rejected before
            // any point is read.
            if (!TryReadDirectTrackerXData(poly, out int rowIndex, out int moduleSlots, out int modulePowerWatts)) return false;
            if (moduleSlots <= 0) return false;
            Point2d p0 = poly.GetPoint2dAt(0);
            Point2d p1 = poly.GetPoint2dAt(1);
            Point2d p2 = poly.GetPoint2dAt(2);
            Point2d p3 = poly.GetPoint2dAt(3);
            // Example: vertices (0,0), (0,2), (40,2), (40,0) give end midpoints (0,1) and (40,1),
            // a 40-unit axis and half cross axis (0,1).
            double midX0 = (p0.X + p1.X) * 0.5;
            double midY0 = (p0.Y + p1.Y) * 0.5;
            double midX1 = (p2.X + p3.X) * 0.5;
            double midY1 = (p2.Y + p3.Y) * 0.5;
            double ax = midX1 - midX0;
            double ay = midY1 - midY0;
            if (Math.Sqrt(ax * ax + ay * ay) <= 1e-9) return false;
            double cx = p1.X - midX0;
            double cy = p1.Y - midY0;
            if (Math.Sqrt(cx * cx + cy * cy) <= 1e-9) return false;

            // The spec carries no object id or handle; callers fill those in.
            spec = new DirectTrackerPanelGroupSpec
            {
                RowIndex = rowIndex,
                ModuleSlots = moduleSlots,
                ModulePowerWatts = modulePowerWatts,
                AxisStart = new Point2d(midX0, midY0),
                AxisEnd = new Point2d(midX1, midY1),
                HalfCrossAxis = new Vector2d(cx, cy)
            };
            return true;
        }

        /// <summary>
        /// Builds an in-block spec from the panels the enumerator finds in a block reference. It
        /// fails when the block is null or erased or yields no panels.
        /// </summary>
        private static bool TryBuildInBlockTrackerSpec(
            BlockReference br,
            Transaction tr,
            ObteVio.Panels.PanelEnumerator.PanelDefinitionCache panelCache,
            out DirectTrackerPanelGroupSpec spec)
        {
            spec = null;
            if (br == null || tr == null || br.IsErased) return false;
            if (!ObteVio.Panels.PanelEnumerator.TryEnumeratePanels(br, tr, panelCache, out var result, null) ||
                result == null || result.Panels == null || result.Panels.Count == 0)
                return false;

            // Row and column counts are clamped to at least 1, and the enumerated panels are
            // copied into a new list.
            spec = new DirectTrackerPanelGroupSpec
            {
                TrackerBlockRefId = br.Id,
                TrackerHandle = br.Handle.ToString().ToUpper(),
                OutlineId = ObjectId.Null,
                OutlineHandle = null,
                UsesInBlockPanelRefs = true,
                RowIndex = 0,
                ModuleSlots = result.Panels.Count,
                ModuleRows = Math.Max(1, result.RowCount),
                ModuleColumns = Math.Max(1, result.ColumnCount),
                ModuleWidthAlongRow = result.WidthAlongRow,
                ModuleHeightAcrossRow = result.HeightAcrossRow,
                RowAngle = result.RowAngleRad,
                AxisStart = result.AxisStart,
                AxisEnd = result.AxisEnd,
                HalfCrossAxis = result.HalfCrossAxis,
                PanelRefs = result.Panels.ToList()
            };
            return true;
        }

        /// <summary>
        /// The xdata is read as the app name, then row index, slot count and an optional module
        /// power. Fewer than three values means no tracker data. Non-numeric values throw from
        /// Convert.
        /// </summary>
        private static bool TryReadDirectTrackerXData(DBObject obj, out int rowIndex, out int moduleSlots, out int modulePower)
        {
            rowIndex = 0;
            moduleSlots = 0;
            modulePower = 0;
            using (var rb = obj.GetXDataForApplication(DirectTrackerXDataApp))
            {
                if (rb == null) return false;
                // Index 0 holds the application name, so the values start at index 1.
                var vals = rb.AsArray();
                if (vals.Length < 3) return false;
                rowIndex = Convert.ToInt32(vals[1].Value);
                moduleSlots = Convert.ToInt32(vals[2].Value);
                // A missing or null fourth value leaves module power at 0.
                if (vals.Length >= 4 && vals[3].Value != null) modulePower = Convert.ToInt32(vals[3].Value);
                return true;
            }
        }

        /// <summary>
        /// Width of the outline measured along the row direction, used to fit the header text
        /// inside the group. Example: points at x=0 and x=30 with a row angle of 0 give 30. An
        /// empty point set gives negative infinity.
        /// </summary>
        protected static double GroupHeaderExtent(IEnumerable<Point2d> outlinePoints, double rowAngle)
        {
            double min = double.PositiveInfinity;
            double max = double.NegativeInfinity;
            double cos = Math.Cos(rowAngle);
            double sin = Math.Sin(rowAngle);
            foreach (var p in outlinePoints)
            {
                // Projection of the point onto the row direction; the spread of these projections
                // is the width along the row.
                double d = p.X * cos + p.Y * sin;
                min = Math.Min(min, d);
                max = Math.Max(max, d);
            }
            return max - min;
        }

        /// <summary>
        /// Row angle of the tracker axis from start to end, normalised by AngleRationalise.
        /// </summary>
        private static double DirectTrackerRowAngle(DirectTrackerPanelGroupSpec spec)
        {
            return Math.Atan2(spec.AxisEnd.Y - spec.AxisStart.Y, spec.AxisEnd.X - spec.AxisStart.X).AngleRationalise();
        }

        /// <summary>
        /// Auto-derives <c>BranchMaxOffset</c> from the input panels' nearest-neighbor
        /// distance distribution. Samples up to 200 panel handles, computes
        /// the nearest-neighbor distance for each, takes the median, and
        /// stores the result in <see cref="BranchMaxOffsetOverride"/>.
        /// </summary>
        /// <remarks>
        /// Downstream readers fall back to the BranchMaxOffset property when
        /// BranchMaxOffsetOverride is null.
        /// </remarks>
        public double? AutoDeriveBranchMaxOffsetFromPanels(IEnumerable<string> panelHandles, double multiplier)
        {
            if (panelHandles == null) return null;
            // The input is enumerated once into a list unless it already is one.
            var list = panelHandles as IList<string> ?? new List<string>(panelHandles);
            // Fewer than 4 handles returns null and leaves the override and the median as they
            // were.
            if (list.Count < 4) return null;

            const int sampleCap = 200;
            // The stride spreads samples across the whole input. Example: 1000 handles gives step
            // 5, and the loop stops at 200 samples.
            int step = Math.Max(1, list.Count / sampleCap);
            var samples = new List<Point2d>(sampleCap);
            // This cache is passed to every composite lookup in the run, so lookups can reuse what
            // earlier samples found.
            var rectsByFile = new Dictionary<string, Dictionary<string, Rectangle>>(StringComparer.OrdinalIgnoreCase);

            using (var tr = mDb.TransactionManager.StartTransaction())
            {
                int pollScalar = 0;
                long pollTicks = PumpTimestamp();
                // The loop ends at the end of the list or at 200 samples, whichever comes first.
                for (int i = 0; i < list.Count && samples.Count < sampleCap; i += step)
                {
                    PumpUiIfDue(ref pollScalar, ref pollTicks, 32, 200);
                    string handleInput = list[i];
                    if (string.IsNullOrEmpty(handleInput)) continue;

                    if (HandleResolver.IsCompositeHandle(handleInput))
                    {
                        // Rack-rep candidate: sample the location of the panel
                        // rectangle resolved inside its parent block.
                        var innerRect = ResolveCompositePanelRectangle(tr, handleInput, rectsByFile);
                        // A composite handle that resolves to no rectangle adds no sample.
                        if (innerRect == null) continue;
                        samples.Add(innerRect.mLocation);
                        continue;
                    }

                    ObjectId id = GetObjectIdFromHandle(mDb, handleInput);
                    if (id == ObjectId.Null) continue;
                    var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (entity == null || entity.IsErased) continue;

                    switch (entity)
                    {
                        case BlockReference br:
                            // Block samples use the insertion point, which is not necessarily the
                            // panel centre.
                            samples.Add(new Point2d(br.Position.X, br.Position.Y));
                            break;
                        // Polylines use the average of their vertices; for a closed four-vertex
                        // rectangle that is its centre. Polylines with fewer than four vertices
                        // and other entity types add no sample.
                        case Polyline pl when pl.NumberOfVertices >= 4:
                            double cx = 0, cy = 0;
                            int n = pl.NumberOfVertices;
                            for (int v = 0; v < n; v++)
                            {
                                var pt = pl.GetPoint2dAt(v);
                                cx += pt.X; cy += pt.Y;
                            }
                            samples.Add(new Point2d(cx / n, cy / n));
                            break;
                    }
                }
                tr.Commit();
            }

            // Fewer than 4 usable samples gives no estimate.
            if (samples.Count < 4) return null;

            // For each sample, compute the smallest non-zero distance to
            // any other sample. Adjacent panels in the same row or column
            // produce a small distance; cross-row or cross-column produces
            // a large distance. The minimum is the per-panel pitch; the
            // median across samples is the typical pitch.
            var nn = new List<double>(samples.Count);
            int distPollScalar = 0;
            long distPollTicks = PumpTimestamp();
            // Brute-force search: with 200 samples this is 200 by 199 distance checks.
            for (int a = 0; a < samples.Count; a++)
            {
                PumpUiIfDue(ref distPollScalar, ref distPollTicks, 32, 200);
                double min = double.MaxValue;
                for (int b = 0; b < samples.Count; b++)
                {
                    if (a == b) continue;
                    double d = samples[a].GetDistanceTo(samples[b]);
                    if (d < min) min = d;
                }
                // Coincident samples (distance 0) are skipped so that stacked duplicates do not
                // give a pitch of zero.
                if (min < double.MaxValue && min > 0) nn.Add(min);
            }
            // If every sample coincides with another, no distance survives and nothing is derived.
            if (nn.Count == 0) return null;

            // Example: nearest distances 5.0, 1.1, 1.0, 1.2 sort to 1.0, 1.1, 1.2, 5.0, and index
            // 2 picks 1.2.
            nn.Sort();
            // With an even count this takes the upper of the two middle values.
            double median = nn[nn.Count / 2];
            // Expose the median for inspection.
            LastDerivedNnMedian = median;
            double derived = median * multiplier;
            // Setting the override makes both outline builders use this value in place of the
            // drawing's BranchMaxOffset.
            BranchMaxOffsetOverride = derived;

            mWriter.WriteMessage(
                $"\n  Auto-derived BranchMaxOffset = {derived:F1} (median nearest-neighbor " +
                $"distance among {samples.Count} sampled panels = {median:F1}, multiplier={multiplier:F1}). " +
                "Replaces the hidden BRANCHOPTIONS knob; the right value depends on drawing units + panel layout, both of which are observable from the input.");

            return derived;
        }

        /// <summary>
        /// Turns on rack extraction the first time a probed block is not a single rectangle yet has
        /// content. Probe counts are still recorded for every block probed, up to the cap. An empty
        /// block does not trigger extraction.
        /// </summary>
        public bool AutoEnableRackBlockExtractionIfNeeded(IEnumerable<string> panelHandles)
        {
            // Record the per-block-name probe spread on every call so
            // diagnostic callers can inspect it.
            LastProbeBlockNameCounts = new Dictionary<string, int>();

            // When extraction is already on, the method returns false at once and leaves the
            // counts empty.
            if (mDrawingPropsCore.ExtractPanelsFromRackBlocks) return false;
            if (panelHandles == null) return false;

            // Bound the probe to at most 200 BlockReferences sampled across the input.
            const int probeCap = 200;

            // The input is listed once so that it can be indexed by stride.
            var list = panelHandles as IList<string> ?? new List<string>(panelHandles);
            int total = list.Count;
            // The stride aims at about 100 evenly spaced handles, so the 200-block cap is only
            // reached when the input is small.
            int stride = Math.Max(1, total / 100);
            // Example: 1000 handles give stride 10, so about 100 handles are looked at; 150
            // handles give stride 1, so every one is.
            bool autoEnabled = false;

            using (var tr = mDb.TransactionManager.StartTransaction())
            {
                int probed = 0;
                int idx = 0;
                while (idx < total)
                {
                    // Only block references count toward the cap; other handles are stepped over
                    // without using it.
                    if (probeCap <= probed) break;
                    string handleInput = list[idx];
                    if (!string.IsNullOrEmpty(handleInput))
                    {
                        ObjectId id = GetObjectIdFromHandle(mDb, handleInput);
                        if (id != ObjectId.Null)
                        {
                            var entity = tr.GetObject(id, OpenMode.ForRead);
                            // Each probed block reference adds one to the count for its name, even
                            // after extraction has been turned on.
                            if (entity is BlockReference br)
                            {
                                probed++;
                                // A null block name is counted under "(anon)".
                                string blockName = br.Name ?? "(anon)";
                                if (!LastProbeBlockNameCounts.ContainsKey(blockName))
                                    LastProbeBlockNameCounts[blockName] = 0;
                                LastProbeBlockNameCounts[blockName]++;

                                // The rectangle test runs only until the first block turns
                                // extraction on; after that, blocks are only counted.
                                if (!autoEnabled && !IsRectangular(tr, br.Id))
                                {
                                    var btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                                    bool hasContent = false;
                                    if (btr != null)
                                    {
                                        // A single entity in the block definition is enough to
                                        // count as content.
                                        foreach (ObjectId _ in btr)
                                        {
                                            hasContent = true;
                                            break;
                                        }
                                    }
                                    if (hasContent)
                                    {
                                        // This changes the drawing property itself, so extraction
                                        // stays on for later runs once the properties are saved.
                                        mDrawingPropsCore.ExtractPanelsFromRackBlocks = true;
                                        autoEnabled = true;
                                        mWriter.WriteMessage(
                                            $"\n  Auto-enabled rack-block panel extraction: block '{blockName}' fails the single-rectangle test. Without rack extraction, every BlockReference of this block type would be silently dropped. The user should never have to know about the BranchOptions toggle for this - the closure now infers it from the input.");
                                    }
                                }
                            }
                        }
                    }
                    idx += stride;
                }
                tr.Commit();
            }

            // True only when this call turned extraction on.
            return autoEnabled;
        }

        /// <summary>
        /// Per-block-name probe spread populated by
        /// <see cref="AutoEnableRackBlockExtractionIfNeeded"/> on every call. Keyed
        /// case-sensitively on the BlockReference.Name; value is the count of probed
        /// candidates that resolved to that name. Null until the first invocation runs.
        /// </summary>
        public Dictionary<string, int> LastProbeBlockNameCounts { get; private set; }

        /// <summary>
        /// Number of group blocks with a readable PanelHandlesList found by the last
        /// read-back in <see cref="GetGroupedPanelHandles"/>.
        /// </summary>
        public int LastReadBackBlocksOnLayer { get; private set; }

        /// <summary>
        /// Lists groups with at least one member handle, largest first. PanelCount prefers the
        /// stored slot count, which counts tracker modules rather than handles.
        /// </summary>
        public List<GroupSummary> GetGroupedPanelGroups()
        {
            var out_List = new List<GroupSummary>();
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord modelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                int pollScalar = 0;
                long pollTicks = PumpTimestamp();
                // Every block reference in model space is checked, whatever layer it is on.
                foreach (ObjectId id in modelSpace)
                {
                    PumpUiIfDue(ref pollScalar, ref pollTicks, 256, 200);
                    BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null) continue;
                    try
                    {
                        // Blocks with no readable group JSON or no member handles are left out of
                        // the list.
                        var panelGroupJson = TryReadPanelGroupJson(tr, br);
                        if (StrungCoverage.GroupPanelHandles(panelGroupJson).Count == 0)
                            continue;
                        // Example: a tracker group storing one handle and 28 module slots reports
                        // PanelCount 28.
                        var summary = new GroupSummary
                        {
                            GroupBlockHandle = br.Handle.ToString().ToUpper(),
                            PanelCount = panelGroupJson.ModuleSlots > 0
                                ? panelGroupJson.ModuleSlots
                                : StrungCoverage.GroupPanelHandles(panelGroupJson).Count,
                            ElectricalZoneName = panelGroupJson.ElectricalZoneName,
                            PanelHandles = StrungCoverage.GroupPanelHandles(panelGroupJson)
                        };
                        out_List.Add(summary);
                    }
                    catch (Exception ex)
                    {
                        // Skip the group but report which block was thrown away.
                        mWriter?.WriteMessage(
                            $"\n[BranchCmdCore:GetGroupedPanelGroups] Skipped panel group " +
                            $"{br.Handle.ToString()}: XRecord parse failed: " +
                            $"{ex.GetType().Name}: {ex.Message}\n");
                    }
                }
                tr.Commit();
            }
            // Largest groups first. List.Sort is not stable, so groups of equal size have no fixed
            // order.
            out_List.Sort((a, b) => b.PanelCount.CompareTo(a.PanelCount));
            return out_List;
        }

        /// <summary>
        /// Also records, for each readable group block, the larger of its handle count and its slot
        /// count, for read-back checks.
        /// </summary>
        public HashSet<string> GetGroupedPanelHandles()
        {
            // The set comes from PanelGroupHandleIndex, which also decides how handles are
            // matched.
            var out_Set = PanelGroupHandleIndex.Create();
            // Per-group panel counts and the number of readable group blocks,
            // recorded for callers that check the read-back.
            LastReadBackGroupSizes = new List<int>();
            LastReadBackBlocksOnLayer = 0;

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord modelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                int pollScalar = 0;
                long pollTicks = PumpTimestamp();
                foreach (ObjectId id in modelSpace)
                {
                    PumpUiIfDue(ref pollScalar, ref pollTicks, 256, 200);
                    BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null) continue;
                    // -1 marks a block that is not a readable group, so it adds no size entry.
                    int perBlockCount = -1;
                    try
                    {
                        var panelGroupJson = TryReadPanelGroupJson(tr, br);
                        // Any block reference whose JSON has a handle list counts as a group
                        // block, whatever layer it is on.
                        if (panelGroupJson?.PanelHandlesList != null)
                        {
                            LastReadBackBlocksOnLayer++;
                            perBlockCount = 0;
                            foreach (var rawHandle in panelGroupJson.PanelHandlesList)
                            {
                                if (string.IsNullOrEmpty(rawHandle)) continue;
                                PanelGroupHandleIndex.Add(out_Set, rawHandle);
                                perBlockCount++;
                            }
                            // Example: a tracker group listing 1 handle with 28 slots records 28;
                            // a group listing 24 handles and no slots records 24.
                            if (panelGroupJson.ModuleSlots > perBlockCount)
                                perBlockCount = panelGroupJson.ModuleSlots;
                        }
                    }
                    catch
                    {
                        // Conservative skip: a block whose PanelGroupJson fails to parse
                        // does not abort the outer loop.
                    }
                    if (perBlockCount >= 0)
                        LastReadBackGroupSizes.Add(perBlockCount);
                }
                tr.Commit();
            }
            return out_Set;
        }

        /// <summary>
        /// Returns the number of outline clusters, not the number of final groups; after angle and
        /// lattice splitting, a cluster may hold several groups. Outline polylines are temporary
        /// and are erased in the same transaction.
        /// </summary>
        protected int SelectAndGroupPanelsFromHandles(List<string> panelHandles)
        {
            mPanelsAngleGroupedDictionaryList = new List<Dictionary<string, PanelGroup>>();

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                // Handles listed by existing groups; matching input panels are skipped.
                var panelsAlreadyInGroups = GetPanelsAlreadyInGroups(tr);
                var blockIds = new List<ObjectId>();
                // Composite handles name a rectangle inside a parent block. They are set aside
                // here with their parent handles and resolved after the plain entities.
                var rackRepHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var rackRepElementRootHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int alreadyCount = 0;
                int pollScalar = 0;
                long pollTicks = PumpTimestamp();

                foreach (var handle in panelHandles)
                {
                    PumpUiIfDue(ref pollScalar, ref pollTicks, 128, 200);
                    if (string.IsNullOrEmpty(handle)) { LastDropStats.EmptyHandle++; continue; }
                    var hUpper = handle.ToUpper();
                    // The comparison uses the upper-cased handle, which matches how group JSON
                    // stores handles.
                    if (panelsAlreadyInGroups.Contains(hUpper)) { alreadyCount++; LastDropStats.AlreadyAssigned++; continue; }
                    if (HandleResolver.IsCompositeHandle(hUpper))
                    {
                        rackRepHandles.Add(hUpper);
                        rackRepElementRootHandles.Add(HandleResolver.GetRootHandle(hUpper));
                        continue;
                    }
                    // Resolved handles become candidates by type: block references that are not
                    // groups, and rectangular polylines.
                    var id = GetObjectIdFromHandle(mDb, handle);
                    if (id == ObjectId.Null) { LastDropStats.HandleDidNotResolve++; continue; }
                    var obj = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (obj == null || obj.IsErased) { LastDropStats.EntityNullOrErased++; continue; }
                    // A block that already carries group data is itself a group and must not be
                    // regrouped as a panel.
                    if (obj is BlockReference) { if (ReadBlockGroupData(tr, id) != null) { LastDropStats.BlockRefIsAlreadyGroup++; continue; } blockIds.Add(id); }
                    else if (obj is Polyline pl && Rectangle.TryCreateFromPolyline(pl, pl.Handle.ToString()) != null) blockIds.Add(id);
                    else if (obj is Polyline) LastDropStats.PolylineNotRectangular++;
                    else LastDropStats.OtherEntityType++;
                }
                // Only handles that are already grouped are reported in the message; other drops
                // appear only in LastDropStats.
                if (alreadyCount > 0) mWriter.WriteMessage($"\n  Ignored {alreadyCount} panels already in Panel Groups");

                if (blockIds.Count == 0 && rackRepHandles.Count == 0)
                {
                    mWriter.WriteMessage($"\n  No valid panels to group.");
                    tr.Commit();
                    return 0;
                }

                // The base class's panel definition is cleared, then set from the first candidate
                // that yields one.
                mPanelDef = null;
                int dimPollScalar = 0;
                long dimPollTicks = PumpTimestamp();
                for (int cand = 0; cand < blockIds.Count; cand++)
                {
                    PumpUiIfDue(ref dimPollScalar, ref dimPollTicks, 64, 200);
                    var firstId = blockIds[cand];
                    PanelDef dimCandidate = ChoosePanelDefinition(tr, firstId, mInstallationDesign);
                    if (dimCandidate != null)
                    {
                        mPanelDef = dimCandidate;
                        break;
                    }
                }

                // With no usable plain candidate, the parent blocks of composite handles are
                // tried.
                if (mPanelDef == null && rackRepElementRootHandles.Count > 0)
                {
                    int repPollScalar = 0;
                    long repPollTicks = PumpTimestamp();
                    foreach (string repHandle in rackRepElementRootHandles)
                    {
                        PumpUiIfDue(ref repPollScalar, ref repPollTicks, 32, 200);
                        ObjectId repId = GetObjectIdFromHandle(mDb, repHandle);
                        if (repId == ObjectId.Null) continue;
                        PanelDef repCandidate = ChoosePanelDefinition(tr, repId, mInstallationDesign);
                        if (repCandidate != null)
                        {
                            mPanelDef = repCandidate;
                            break;
                        }
                    }
                }

                // Without any panel definition, nothing is grouped.
                if (mPanelDef == null)
                {
                    mWriter.WriteMessage($"\n  Failed to determine Panel Definition.");
                    tr.Commit();
                    return 0;
                }

                var preExtractPanels = new List<Panel>();
                int blockPollScalar = 0;
                long blockPollTicks = PumpTimestamp();
                foreach (var id in blockIds)
                {
                    PumpUiIfDue(ref blockPollScalar, ref blockPollTicks, 64, 200);
                    var obj = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    var br = obj as BlockReference;
                    if (br != null)
                    {
                        if (ReadBlockGroupData(tr, id) != null) continue;
                        // Rectangles extracted from the block are narrowed by
                        // FilterForBiggestGroup before use.
                        var extracted = ExtractRectanglesFromBlock(tr, br, br.Handle.ToString());
                        // A block that yields rectangles becomes many panels; otherwise the whole
                        // block is treated as one panel.
                        extracted = FilterForBiggestGroup(extracted);
                        if (extracted.Count > 0)
                        {
                            foreach (var r in extracted)
                            {
                                // Each extracted rectangle gets its own rectangle-based
                                // definition, marked as coming from an array.
                                var p = new Panel(r, mInstallationDesign);
                                p.mPanelDef = AcadCommandBaseCore.PanelRectangleDefinition(r, mInstallationDesign);
                                p.mPanelDef.mIsFromArray = true;
                                p.mPanelDef.SetSize();
                                preExtractPanels.Add(p);
                            }
                        }
                        else
                        {
                            // A block with no rectangles becomes one panel, which needs its own
                            // definition.
                            PanelDef panelDef = ChoosePanelDefinition(tr, id, mInstallationDesign);
                            if (panelDef == null) { LastDropStats.BlockChoosePanelDefReturnedNull++; continue; }
                            preExtractPanels.Add(new Panel(br, panelDef));
                        }
                    }
                    else
                    {
                        var poly = obj as Polyline;
                        var p3d = obj as Polyline3d;
                        // A 3D polyline is converted to 2D before the rectangle test.
                        if (p3d != null) poly = ConvertPolyline3dTo2d(tr, p3d);
                        if (poly != null && Rectangle.TryCreateFromPolyline(poly, poly.Handle.ToString()) != null)
                        {
                            var panelDef = AcadCommandBaseCore.PanelPolylineDefinition(tr, poly, mInstallationDesign);
                            if (panelDef == null) { LastDropStats.PolylinePanelDefReturnedNull++; continue; }
                            preExtractPanels.Add(new Panel(poly, panelDef, mInstallationDesign));
                        }
                    }
                }

                if (rackRepHandles.Count > 0)
                {
                    int compPollScalar = 0;
                    long compPollTicks = PumpTimestamp();
                    // Each parent block is extracted once; only rectangles whose handles were in
                    // the input become panels.
                    foreach (var handle in rackRepElementRootHandles)
                    {
                        PumpUiIfDue(ref compPollScalar, ref compPollTicks, 16, 200);
                        var id = GetObjectIdFromHandle(mDb, handle);
                        if (id == ObjectId.Null) continue;
                        var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (br == null) continue;

                        var extracted = ExtractRectanglesFromBlock(tr, br, br.Handle.ToString());
                        int rectPollScalar = 0;
                        long rectPollTicks = PumpTimestamp();
                        foreach (var r in extracted)
                        {
                            PumpUiIfDue(ref rectPollScalar, ref rectPollTicks, 128, 200);
                            if (r.mHandle != null && rackRepHandles.Contains(r.mHandle.ToUpper()))
                            {
                                var p = new Panel(r, mInstallationDesign);
                                p.mPanelDef = AcadCommandBaseCore.PanelRectangleDefinition(r, mInstallationDesign);
                                p.mPanelDef.mIsFromArray = true;
                                p.mPanelDef.SetSize();
                                preExtractPanels.Add(p);
                            }
                        }
                    }
                }

                if (preExtractPanels.Count == 0)
                {
                    mWriter.WriteMessage($"\n  No panels found after validation.");
                    tr.Commit();
                    return 0;
                }

                // NumPanels records the candidates before outline binning, so it can be larger
                // than FinalPanelsInGroups.
                mSettings.NumPanels = preExtractPanels.Count;
                mSettings.Save();

                // Panels are binned by which outline contains their centre. A panel is added to
                // the first outline that matches, so overlapping outlines cannot claim the same
                // panel twice.
                var outlines = groupOutlines(tr, preExtractPanels);
                // Without outlines nothing can be clustered and 0 returns; the transaction still
                // commits.
                if (outlines == null || outlines.Count == 0) { tr.Commit(); return 0; }
                var outlineDict = new Dictionary<string, List<Panel>>();
                int groupsOK = 0;
                int binPollScalar = 0;
                long binPollTicks = PumpTimestamp();
                foreach (var panel in preExtractPanels)
                {
                    PumpUiIfDue(ref binPollScalar, ref binPollTicks, 64, 200);
                    bool ok = false;
                    int innerPollScalar = 0;
                    long innerPollTicks = PumpTimestamp();
                    foreach (var poly in outlines)
                    {
                        PumpUiIfDue(ref innerPollScalar, ref innerPollTicks, 128, 200);
                        // Only the panel centre is tested, so a panel partly outside every outline
                        // is still binned if its centre is inside one.
                        if (poly.PointIsInside(panel.mCentrePt))
                        {
                            // Clusters are keyed by the outline's handle text.
                            var key = poly.Handle.ToString();
                            if (!outlineDict.ContainsKey(key)) outlineDict.Add(key, new List<Panel> { panel });
                            else outlineDict[key].Add(panel);
                            ok = true; groupsOK++;
                            break;
                        }
                    }
                    if (!ok) LastDropStats.PanelCentreNotInsideAnyOutline++;
                }
                LastDropStats.FinalPanelsInGroups = groupsOK;
                LastDropStats.OutlinePanelsBinned = groupsOK;
                int erasePollScalar = 0;
                long erasePollTicks = PumpTimestamp();
                // Each outline must be opened for write before it can be erased.
                foreach (var poly in outlines) { PumpUiIfDue(ref erasePollScalar, ref erasePollTicks, 128, 200); poly.UpgradeOpen(); poly.Erase(); }

                int angleListPollScalar = 0;
                long angleListPollTicks = PumpTimestamp();
                // Ordinal key order makes the cluster order, and so group numbering, repeatable
                // between runs.
                foreach (var kvp in outlineDict.OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    PumpUiIfDue(ref angleListPollScalar, ref angleListPollTicks, 16, 200);
                    var panelList = kvp.Value;
                    try
                    {
                        // The dictionary joins the list before it is filled. A cluster whose
                        // processing throws still adds an entry, which may be empty or partial.
                        var groupsByAngle = new Dictionary<string, PanelGroup>();
                        mPanelsAngleGroupedDictionaryList.Add(groupsByAngle);
                        if (blockIds.Count > 0)
                        {
                            // The panel definition is re-chosen for each cluster from the first
                            // block id; if it comes back null the definition found earlier is
                            // kept.
                            var clusterPanelDef = ChoosePanelDefinition(tr, blockIds.First(), mInstallationDesign);
                            if (clusterPanelDef != null) mPanelDef = clusterPanelDef;
                        }
                        if (mPanelDef != null)
                        {
                            int assignPollScalar = 0;
                            long assignPollTicks = PumpTimestamp();
                            // Panels whose angles fall in the same cluster (0.5 tolerance) share a
                            // key and start out in one group.
                            var panelClusterKeys = PanelAngleClusters.ClusterKeys(panelList.Select(p => p.mAngle).ToList(), PanelAngleClusters.DefaultToleranceDeg);
                            // Each panel goes into the group for its angle-cluster key, and a new
                            // group takes its row angle from its first panel.
                            for (int i = 0; i < panelList.Count; i++)
                            {
                                var panel = panelList[i];
                                PumpUiIfDue(ref assignPollScalar, ref assignPollTicks, 128, 200);
                                string angleGroupId = panelClusterKeys[i];
                                if (!groupsByAngle.ContainsKey(angleGroupId))
                                {
                                    var panelGroup = new PanelGroup(panel.mAngle);
                                    panelGroup.mPanels.Add(panel);
                                    groupsByAngle.Add(angleGroupId, panelGroup);
                                }
                                else
                                {
                                    groupsByAngle[angleGroupId].mPanels.Add(panel);
                                }
                            }

                            // Lattice / spacing split: a cluster sharing a row angle may
                            // hold more than one independent sub-array, which angle alone
                            // cannot separate. The lattice test separates adjacent
                            // sub-arrays without re-splitting legitimate single groups.
                            foreach (var key in groupsByAngle.Keys.ToList())
                            {
                                PanelGroup cluster = groupsByAngle[key];
                                // The first panel's definition supplies the column and row
                                // dimensions for the whole cluster.
                                Panel sample = cluster.mPanels[0];
                                // Returns one sub-array label per panel, in panel order, and
                                // reports the pitch it found.
                                int[] labels = LatticeSplitter.Split(
                                    cluster.mPanels.Select(p => p.mCentrePt.X).ToArray(),
                                    cluster.mPanels.Select(p => p.mCentrePt.Y).ToArray(),
                                    cluster.mRowAngle,
                                    sample.mPanelDef.ColumnDimension(mInstallationDesign),
                                    sample.mPanelDef.RowDimension(mInstallationDesign),
                                    out double pitchX, out double pitchY,
                                    0.08,
                                    mInstallationDesign == AppConstants.Ground && rackRepElementRootHandles.Count > 0 ? 1.5 : 0.0);
                                int sub = labels.Max() + 1;
                                // A single label means the cluster stays as it is.
                                if (sub <= 1) continue;
                                var subGroups = new PanelGroup[sub];
                                for (int s = 0; s < sub; s++) subGroups[s] = new PanelGroup(cluster.mRowAngle);
                                for (int i = 0; i < labels.Length; i++) subGroups[labels[i]].mPanels.Add(cluster.mPanels[i]);
                                // The parent key is replaced by one key per sub-array.
                                groupsByAngle.Remove(key);
                                // Sub-group keys take a "#n" suffix, so they sort next to their
                                // parent key in the deterministic flatten.
                                for (int s = 0; s < sub; s++) groupsByAngle.Add(key + "#" + s.ToString(System.Globalization.CultureInfo.InvariantCulture), subGroups[s]);
                                mWriter.WriteMessage(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                    "\n  Lattice split: {0} panels -> {1} sub-arrays (pitch {2:F1} x {3:F1})",
                                    cluster.mPanels.Count, sub, pitchX, pitchY));
                            }
                        }
                    }
                    catch (System.Exception) { }
                }
                tr.Commit();
            }

            // NumGroups is set to the number of outline clusters, not the number of final groups.
            mSettings.NumGroups = mPanelsAngleGroupedDictionaryList.Count;
            mSettings.Save();
            return mPanelsAngleGroupedDictionaryList.Count;
        }

        /// <summary>
        /// Dictionary order is not guaranteed, so keys are sorted ordinally to make the output
        /// order repeatable. Null dictionaries are skipped.
        /// </summary>
        public static List<TValue> FlattenStringKeyedDictionariesDeterministic<TValue>(IList<Dictionary<string, TValue>> keyedDictionaries)
        {
            var out_Values = new List<TValue>();
            if (keyedDictionaries == null)
                return out_Values;

            // Example: [{b: B, a: A}, null, {a#1: C, a#0: D}] flattens to A, B, D, C.
            foreach (var dictionary in keyedDictionaries)
            {
                if (dictionary == null) continue;
                foreach (var key in dictionary.Keys.OrderBy(k => k, StringComparer.Ordinal))
                    out_Values.Add(dictionary[key]);
            }

            return out_Values;
        }

        /// <summary>
        /// Flattens the per-cluster dictionaries into one list of groups in a repeatable order,
        /// which fixes group numbering.
        /// </summary>
        public static List<PanelGroup> FlattenAngleGroupedListDeterministic(List<Dictionary<string, PanelGroup>> angleGroupedList)
        {
            return FlattenStringKeyedDictionariesDeterministic(angleGroupedList);
        }

        /// <summary>
        /// Bounding box of one panel's offset outline, tagged with the panel's index in the input
        /// list.
        /// </summary>
        internal readonly struct GroupOutlineRegionInput
        {
            public readonly int SourceIndex;
            public readonly double MinX;
            public readonly double MinY;
            public readonly double MaxX;
            public readonly double MaxY;

            public GroupOutlineRegionInput(int sourceIndex, double minX, double minY, double maxX, double maxY)
            {
                SourceIndex = sourceIndex;
                // Bounds are ordered on construction, so swapped arguments still give a valid box.
                MinX = Math.Min(minX, maxX);
                MinY = Math.Min(minY, maxY);
                MaxX = Math.Max(minX, maxX);
                MaxY = Math.Max(minY, maxY);
            }

            public double CenterX => (MinX + MaxX) / 2.0;

            public double CenterY => (MinY + MaxY) / 2.0;
        }

        /// <summary>
        /// One batch of panel indices to turn into regions together, with the combined extent of
        /// their boxes for diagnostics.
        /// </summary>
        internal sealed class GroupOutlineRegionBatch
        {
            private readonly List<int> mSourceIndices;

            internal GroupOutlineRegionBatch(
                int batchIndex,
                bool isSmallCountPassthrough,
                List<int> sourceIndices,
                double minX,
                double minY,
                double maxX,
                double maxY)
            {
                // BatchIndex is the batch's position in the list when it was added.
                BatchIndex = batchIndex;
                IsSmallCountPassthrough = isSmallCountPassthrough;
                mSourceIndices = sourceIndices ?? new List<int>();
                MinX = minX;
                MinY = minY;
                MaxX = maxX;
                MaxY = maxY;
            }

            public int BatchIndex { get; }

            public bool IsSmallCountPassthrough { get; }

            public IReadOnlyList<int> SourceIndices => mSourceIndices;

            public int Count => mSourceIndices.Count;

            public double MinX { get; }

            public double MinY { get; }

            public double MaxX { get; }

            public double MaxY { get; }
        }


        /// <summary>
        /// Splits outline inputs into batches so each region-creation call stays near
        /// targetBatchCurveCount curves. Inputs up to singleCallCurveLimit go through as one batch.
        /// Larger sets are binned into a grid by centre and walked row by row in a snake pattern,
        /// so neighbouring cells end up in the same batch.
        /// </summary>
        internal static List<GroupOutlineRegionBatch> BuildGroupOutlineRegionBatches(
            IList<GroupOutlineRegionInput> inputs,
            int singleCallCurveLimit = GroupOutlineSingleCallCurveLimit,
            int targetBatchCurveCount = GroupOutlineTargetBatchCurveCount,
            int maxBatchCurveCount = GroupOutlineMaxBatchCurveCount)
        {
            var batches = new List<GroupOutlineRegionBatch>();
            if (inputs == null || inputs.Count == 0)
                return batches;

            // Non-positive limits fall back to the defaults, and the maximum is raised to at least
            // the target.
            if (singleCallCurveLimit < 1)
                singleCallCurveLimit = GroupOutlineSingleCallCurveLimit;

            if (targetBatchCurveCount < 1)
                targetBatchCurveCount = GroupOutlineTargetBatchCurveCount;

            if (maxBatchCurveCount < targetBatchCurveCount)
                maxBatchCurveCount = targetBatchCurveCount;

            if (inputs.Count <= singleCallCurveLimit)
            {
                AddGroupOutlineRegionBatch(batches, inputs, true);
                return batches;
            }

            GetGroupOutlineExtent(inputs, out var minX, out var minY, out var maxX, out var maxY);
            double width = Math.Max(0.0, maxX - minX);
            double height = Math.Max(0.0, maxY - minY);
            // Example: 12000 inputs at a target of 3000 give 4 cells; with width 300 and height
            // 100 (aspect 3), columns = round(sqrt(12)) = 3 and rows = ceil(4/3) = 2.
            int targetCellCount = Math.Max(1, (int)Math.Ceiling(inputs.Count / (double)targetBatchCurveCount));

            int columnCount;
            int rowCount;
            // Degenerate extents: centres at a single point give one cell, and centres on a
            // vertical or horizontal line give one column or one row of target cells.
            if (width <= 0.0 && height <= 0.0)
            {
                columnCount = 1;
                rowCount = 1;
            }
            else if (width <= 0.0)
            {
                columnCount = 1;
                rowCount = targetCellCount;
            }
            else if (height <= 0.0)
            {
                columnCount = targetCellCount;
                rowCount = 1;
            }
            else
            {
                double aspectRatio = width / height;
                columnCount = Math.Max(1, (int)Math.Round(Math.Sqrt(targetCellCount * aspectRatio)));
                // At most targetCellCount columns, then enough rows to reach that many cells.
                columnCount = Math.Min(targetCellCount, columnCount);
                rowCount = Math.Max(1, (int)Math.Ceiling(targetCellCount / (double)columnCount));
            }

            // Raises the row count until the grid has at least targetCellCount cells.
            while (columnCount * rowCount < targetCellCount)
                rowCount++;

            // A single column or row gets a placeholder size of 1, which the binning below does
            // not divide by.
            double cellWidth = columnCount > 1 && width > 0.0 ? width / columnCount : 1.0;
            double cellHeight = rowCount > 1 && height > 0.0 ? height / rowCount : 1.0;

            var cells = new Dictionary<long, List<GroupOutlineRegionInput>>();
            foreach (var input in inputs)
            {
                // Centres are floored into cells and clamped, so a centre on the far edge falls
                // into the last column or row.
                int column = columnCount <= 1 || width <= 0.0
                    ? 0
                    : Math.Min(columnCount - 1, Math.Max(0, (int)Math.Floor((input.CenterX - minX) / cellWidth)));
                int row = rowCount <= 1 || height <= 0.0
                    ? 0
                    : Math.Min(rowCount - 1, Math.Max(0, (int)Math.Floor((input.CenterY - minY) / cellHeight)));
                // Row in the high 32 bits and column in the low 32 bits give each cell a unique
                // key.
                long key = ((long)row << 32) | (uint)column;

                if (!cells.TryGetValue(key, out var cellItems))
                {
                    cellItems = new List<GroupOutlineRegionInput>();
                    cells.Add(key, cellItems);
                }

                cellItems.Add(input);
            }

            // Pending inputs collect neighbouring cells until a batch is flushed.
            var pendingInputs = new List<GroupOutlineRegionInput>();
            for (int row = 0; row < rowCount; row++)
            {
                // Odd rows walk columns right to left, so the last cell of one row sits next to
                // the first cell of the next.
                bool reverseColumns = (row % 2) == 1;
                int firstColumn = reverseColumns ? columnCount - 1 : 0;
                int lastColumn = reverseColumns ? -1 : columnCount;
                int columnStep = reverseColumns ? -1 : 1;
                for (int column = firstColumn; column != lastColumn; column += columnStep)
                {
                    long key = ((long)row << 32) | (uint)column;
                    if (!cells.TryGetValue(key, out var cellItems))
                        continue;

                    SortGroupOutlineCell(cellItems, reverseColumns);
                    // A cell larger than the maximum is flushed on its own and cut into
                    // target-sized slices, after any pending inputs are written out first.
                    if (cellItems.Count > maxBatchCurveCount)
                    {
                        if (pendingInputs.Count > 0)
                        {
                            AddGroupOutlineRegionBatch(batches, pendingInputs, false);
                            pendingInputs.Clear();
                        }

                        // Example: a cell of 9000 inputs with target 3000 is cut into three
                        // batches of 3000.
                        for (int offset = 0; offset < cellItems.Count; offset += targetBatchCurveCount)
                        {
                            int count = Math.Min(targetBatchCurveCount, cellItems.Count - offset);
                            AddGroupOutlineRegionBatch(batches, cellItems.GetRange(offset, count), false);
                        }

                        continue;
                    }

                    // Example with target 3000 and maximum 4000: pending 2500 plus a 2000 cell
                    // would make 4500, so the 2500 flush first and the 2000 start the next batch.
                    if (pendingInputs.Count > 0 && pendingInputs.Count + cellItems.Count > maxBatchCurveCount)
                    {
                        AddGroupOutlineRegionBatch(batches, pendingInputs, false);
                        pendingInputs.Clear();
                    }

                    pendingInputs.AddRange(cellItems);
                    // Example: pending 2500 plus a 1200 cell makes 3700, within the maximum and
                    // above the target, so all 3700 flush as one batch.
                    if (pendingInputs.Count >= targetBatchCurveCount)
                    {
                        AddGroupOutlineRegionBatch(batches, pendingInputs, false);
                        pendingInputs.Clear();
                    }
                }
            }

            if (pendingInputs.Count > 0)
                AddGroupOutlineRegionBatch(batches, pendingInputs, false);

            return batches;
        }

        /// <summary>
        /// Orders a cell by X in the direction the snake walks that row, then by Y, then by source
        /// index, so equal centres sort the same way on every run.
        /// </summary>
        private static void SortGroupOutlineCell(List<GroupOutlineRegionInput> cellItems, bool reverseX)
        {
            cellItems.Sort((a, b) =>
            {
                int comparison = reverseX ? b.CenterX.CompareTo(a.CenterX) : a.CenterX.CompareTo(b.CenterX);
                if (comparison != 0)
                    return comparison;

                comparison = a.CenterY.CompareTo(b.CenterY);
                if (comparison != 0)
                    return comparison;

                return a.SourceIndex.CompareTo(b.SourceIndex);
            });
        }

        /// <summary>
        /// Appends a batch holding the inputs' source indices and their combined extent; an empty
        /// list adds nothing.
        /// </summary>
        private static void AddGroupOutlineRegionBatch(
            List<GroupOutlineRegionBatch> batches,
            IList<GroupOutlineRegionInput> batchInputs,
            bool isSmallCountPassthrough)
        {
            if (batchInputs == null || batchInputs.Count == 0)
                return;

            GetGroupOutlineExtent(batchInputs, out var minX, out var minY, out var maxX, out var maxY);
            var sourceIndices = new List<int>(batchInputs.Count);
            foreach (var input in batchInputs)
                sourceIndices.Add(input.SourceIndex);

            batches.Add(new GroupOutlineRegionBatch(batches.Count, isSmallCountPassthrough, sourceIndices, minX, minY, maxX, maxY));
        }

        /// <summary>
        /// Computes the smallest box that covers every input box.
        /// </summary>
        private static void GetGroupOutlineExtent(
            IList<GroupOutlineRegionInput> inputs,
            out double minX,
            out double minY,
            out double maxX,
            out double maxY)
        {
            minX = double.PositiveInfinity;
            minY = double.PositiveInfinity;
            maxX = double.NegativeInfinity;
            maxY = double.NegativeInfinity;

            foreach (var input in inputs)
            {
                if (input.MinX < minX)
                    minX = input.MinX;
                if (input.MinY < minY)
                    minY = input.MinY;
                if (input.MaxX > maxX)
                    maxX = input.MaxX;
                if (input.MaxY > maxY)
                    maxY = input.MaxY;
            }

            // With no inputs all bounds stay infinite, so all four are reset to zero.
            if (double.IsInfinity(minX))
            {
                minX = minY = maxX = maxY = 0.0;
            }
        }

        /// <summary>
        /// Pre-computes all panel groups in parallel, then creates their
        /// outline blocks serially and saves the group data on them.
        /// </summary>
        protected List<string> BuildAndSaveGroupsForZone(string electricalZoneName)
        {
            var allNewBlockHandles = new List<string>();
            // Groups are processed in the deterministic flattened order, so their numbers follow
            // it.
            var allGroups = FlattenAngleGroupedListDeterministic(mPanelsAngleGroupedDictionaryList);
            if (allGroups.Count == 0) return allNewBlockHandles;
            // Settings are read once on this thread before the parallel loop starts.
            double alignTol = mDrawingPropsCore.AlignmentTolerance;
            int numInSeq = ResolveEffectiveNumPanelsInSequence();
            string instDesign = mInstallationDesign;
            string dwgName = "";
            try { dwgName = Application.GetSystemVariable("DWGNAME") as string ?? ""; } catch { }

            // PARALLEL precomputation
            var precomputed = new GroupPrecompData[allGroups.Count];
            try
            {
                Parallel.For(0, allGroups.Count, i =>
                {
                    // Each iteration writes only its own slot of precomputed.
                    precomputed[i] = PrecomputeGroup(allGroups[i], alignTol, numInSeq, instDesign, dwgName, electricalZoneName);
                });
            }
            catch (AggregateException ae)
            {
                // The first inner exception is reported, then the aggregate is rethrown, so no
                // blocks are created.
                var innerEx = ae.Flatten().InnerExceptions.Count > 0 ? ae.Flatten().InnerExceptions[0] : ae;
                mWriter?.WriteMessage($"\nERROR: panel-group precompute failed: {innerEx.GetType().Name}: {innerEx.Message}");
                throw;
            }

            // SERIAL commit
            var panelGroupDataList = new List<PanelGroupData>();
            mDesignState.CurrentColorIndex = mDrawingPropsCore.PanelGroupColour;

            // Half the branch offset plus 5%. Example: an offset of 2.0 gives 1.05 on each side of
            // a panel, so neighbours with gaps up to about the offset join into one region.
            double maxOffset = (BranchMaxOffsetOverride ?? mDrawingPropsCore.BranchMaxOffset) / 2 * 1.05;
            double textHeightBase = ModuleVisualScale.Size(mDrawingPropsCore.VisualScale, ModuleVisualElement.PanelGroupLabelText);
            double polylineWidth = ModuleVisualScale.Size(mDrawingPropsCore.VisualScale, ModuleVisualElement.TrackerOutlineWidth);

            // Groups are committed 20 per transaction.
            for (int chunkStart = 0; chunkStart < precomputed.Length; chunkStart += 20)
            {
                int chunkEnd = Math.Min(chunkStart + 20, precomputed.Length);
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord modelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                    for (int i = chunkStart; i < chunkEnd; i++)
                    {
                        var gd = precomputed[i];
                        var panelGroup = gd.panelGroup;
                        ObjectId bRefId = ObjectId.Null;
                        string nameStr = "";

                        // Groups of a single panel get no block and no data entry, so they are not
                        // saved as groups.
                        if (panelGroup.mPanels.Count > 1)
                        {
                            var borderColorIdx = mColorArr[mDesignState.CurrentColorIndex % mColorArr.Length];

                            var polyCollection = new DBObjectCollection();
                            foreach (var panel in panelGroup.mPanels)
                            {
                                // Each panel contributes one offset polyline; null results are
                                // left out.
                                var poly = panel.CreatePolyline(mDb, mInstallationDesign, maxOffset, 3);
                                if (poly != null) polyCollection.Add(poly);
                            }

                            var regionCollection = Region.CreateFromCurves(polyCollection);

                            // If no regions form, no block is created. The data entry below is
                            // still added with a null block id, which the batch save skips, and
                            // the colour does not advance.
                            if (regionCollection.Count > 0)
                            {
                                var regionList = new List<Region>();
                                foreach (DBObject dbo in regionCollection) regionList.Add(dbo as Region);
                                // Regions are united in pairs each round, keeping the depth near
                                // log2(n). When a pair fails, both regions are dropped, so the
                                // outline can lose area.
                                while (regionList.Count > 1)
                                {
                                    var nextRound = new List<Region>();
                                    for (int j = 0; j < regionList.Count; j += 2)
                                    {
                                        if (j + 1 < regionList.Count)
                                        {
                                            try
                                            {
                                                // The unite merges the right region into the left
                                                // one, which then moves on to the next round.
                                                regionList[j].BooleanOperation(BooleanOperationType.BoolUnite, regionList[j + 1]);
                                                regionList[j + 1].Dispose();
                                                nextRound.Add(regionList[j]);
                                            }
                                            catch (System.Exception ex)
                                            {
                                                // Record the failure and drop both regions.
                                                LastSaveBlockExceptionType = ex.GetType().Name;
                                                LastSaveBlockExceptionMessage = "BoolUnite failure: " + ex.Message;
                                                try { regionList[j].Dispose(); } catch { }
                                                try { regionList[j + 1].Dispose(); } catch { }
                                            }
                                        }
                                        else nextRound.Add(regionList[j]);
                                    }
                                    regionList = nextRound;
                                }

                                // If every union failed, the group is skipped with no message,
                                // data entry or group number.
                                if (regionList.Count == 0) continue;

                                var mainRegion = regionList[0];
                                var outlineBTRId = ObjectId.Null;
                                var outlinePoints = new List<Point2d>();
                                // The brep is disposed when this block ends; the loops it yields
                                // become polylines inside the new group block.
                                using (var brep = new Brep(mainRegion))
                                {
                                    if (!bt.IsWriteEnabled) bt.UpgradeOpen();
                                    BlockTableRecord outlineBTR = new BlockTableRecord();
                                    outlineBTR.Name = "*U";
                                    // The block origin and the insertion point are both the
                                    // extents centre, so loop polylines built in world coordinates
                                    // appear in place.
                                    outlineBTR.Origin = gd.extentsCentrePt.as3d();
                                    outlineBTRId = bt.Add(outlineBTR);
                                    tr.AddNewlyCreatedDBObject(outlineBTR, true);

                                    foreach (Autodesk.AutoCAD.BoundaryRepresentation.Face face in brep.Faces)
                                    {
                                        foreach (BoundaryLoop loop in face.Loops)
                                        {
                                            Polyline loopPoly = null;
                                            // Only edges that convert to straight lines are
                                            // joined; other curve types are left out of both the
                                            // loop polyline and outlinePoints.
                                            foreach (Autodesk.AutoCAD.BoundaryRepresentation.Edge gEdge in loop.Edges)
                                            {
                                                if (gEdge.Curve is ExternalCurve3d gExt3d)
                                                {
                                                    if (Curve.CreateFromGeCurve(gExt3d.NativeCurve) is Line gExtLine)
                                                    {
                                                        // The first line starts the polyline with two
                                                        // vertices; later lines are joined onto it.
                                                        if (loopPoly == null)
                                                        {
                                                            loopPoly = new Polyline();
                                                            loopPoly.AddVertexAt(0, gExtLine.StartPoint.as2d(), 0, 0, 0);
                                                            loopPoly.AddVertexAt(1, gExtLine.EndPoint.as2d(), 0, 0, 0);
                                                            // outlinePoints gathers every loop vertex, used both
                                                            // to size the header text and to place it.
                                                            outlinePoints.Add(gExtLine.StartPoint.as2d());
                                                            outlinePoints.Add(gExtLine.EndPoint.as2d());
                                                        }
                                                        else
                                                        {
                                                            outlinePoints.Add(gExtLine.EndPoint.as2d());
                                                            loopPoly.JoinEntity(gExtLine);
                                                            gExtLine.Dispose();
                                                        }
                                                    }
                                                }
                                            }
                                            if (loopPoly != null)
                                            {
                                                loopPoly.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
                                                loopPoly.ConstantWidth = polylineWidth;
                                                outlineBTR.AppendEntity(loopPoly);
                                                tr.AddNewlyCreatedDBObject(loopPoly, true);
                                            }
                                        }
                                    }

                                    double? maxval = null;
                                    // maxval is the largest signed distance of any outline point
                                    // from the row axis, using the same sign rule as
                                    // PrecomputeGroup.
                                    foreach (var poss in outlinePoints)
                                    {
                                        double distFromX = gd.xAxis.GetDistanceTo(poss) * poss.FindSide(gd.xAxis);
                                        if (maxval == null || distFromX > maxval) maxval = distFromX;
                                    }

                                    // The group number is taken and incremented only once a block
                                    // has been built, so skipped groups leave no gaps in the
                                    // numbering.
                                    int groupNumBlock = mDrawingPropsCore.PanelGroupNumber;
                                    nameStr = $"Group {groupNumBlock}";
                                    // Example: group 7 with 24 panels and remainder line "-4 / +6"
                                    // gives "Group 7 [24] : -4 / +6".
                                    var nameStr2 = $"{nameStr} [{panelGroup.mPanels.Count}] : {gd.remainderLine1}";
                                    double textHeight2 = GroupHeaderSize.Fit(
                                        textHeightBase, GroupHeaderExtent(outlinePoints, gd.rowAngle),
                                        Math.Max(nameStr2.Length, gd.remainderLine2.Length));
                                    Point2d sp = Point2d.Origin;
                                    // The header sits just beyond the outline's farthest point on
                                    // the positive side of the row axis, plus half a text height.
                                    if (maxval.HasValue)
                                        sp = gd.extentsCentrePt.Polar(gd.rowAngle + (Math.PI / 2), maxval.Value + (textHeight2 / 2));

                                    // Same upside-down check as CreateDirectTrackerAttribute.
                                    double fixedRot = gd.rowAngle.AngleRationalise();
                                    if (fixedRot > Math.PI / 2 && fixedRot < Math.PI * 3 / 2) fixedRot -= Math.PI;
                                    double lineOff2 = textHeight2 * 2;

                                    AttributeDefinition createAttDef1 = new AttributeDefinition();
                                    createAttDef1.SetDatabaseDefaults();
                                    createAttDef1.LayerId = mDb.LayerZero;
                                    createAttDef1.Justify = AttachmentPoint.BottomCenter;
                                    createAttDef1.AlignmentPoint = sp.as3d();
                                    createAttDef1.Tag = "Name";
                                    createAttDef1.TextString = nameStr2;
                                    createAttDef1.Rotation = fixedRot;
                                    createAttDef1.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
                                    createAttDef1.Height = textHeight2;
                                    createAttDef1.IsMTextAttributeDefinition = false;
                                    // This replaces the alignment point set above: the Name line
                                    // is placed two text heights above sp along world Y, not along
                                    // the row normal.
                                    createAttDef1.AlignmentPoint = new Point2d(sp.X, sp.Y + lineOff2).as3d();
                                    outlineBTR.AppendEntity(createAttDef1);
                                    tr.AddNewlyCreatedDBObject(createAttDef1, true);

                                    AttributeDefinition createAttDef2 = new AttributeDefinition();
                                    createAttDef2.SetDatabaseDefaults();
                                    createAttDef2.LayerId = mDb.LayerZero;
                                    createAttDef2.Justify = AttachmentPoint.TopCenter;
                                    // Detail hangs 1.2 text heights below the Name point,
                                    // top-centred.
                                    createAttDef2.AlignmentPoint = new Point2d(sp.X, sp.Y + lineOff2 - textHeight2 * 1.2).as3d();
                                    createAttDef2.Tag = "Detail";
                                    createAttDef2.TextString = gd.remainderLine2;
                                    createAttDef2.Rotation = fixedRot;
                                    createAttDef2.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
                                    createAttDef2.Height = textHeight2;
                                    createAttDef2.IsMTextAttributeDefinition = false;
                                    outlineBTR.AppendEntity(createAttDef2);
                                    tr.AddNewlyCreatedDBObject(createAttDef2, true);

                                    mDrawingPropsCore.PanelGroupNumber++;
                                    if (outlineBTRId != ObjectId.Null)
                                    {
                                        BlockReference bRef = new BlockReference(gd.extentsCentrePt.as3d(), outlineBTRId);
                                        bRef.ColorIndex = borderColorIdx;
                                        bRef.LayerId = mGroupLayer;
                                        modelSpace.AppendEntity(bRef);
                                        tr.AddNewlyCreatedDBObject(bRef, true);
                                        bRefId = bRef.Id;

                                        AttributeReference attRef1 = new AttributeReference();
                                        attRef1.SetAttributeFromBlock(createAttDef1, bRef.BlockTransform);
                                        attRef1.ColorIndex = borderColorIdx;
                                        bRef.AttributeCollection.AppendAttribute(attRef1);
                                        tr.AddNewlyCreatedDBObject(attRef1, true);

                                        AttributeReference attRef2 = new AttributeReference();
                                        attRef2.SetAttributeFromBlock(createAttDef2, bRef.BlockTransform);
                                        attRef2.ColorIndex = borderColorIdx;
                                        bRef.AttributeCollection.AppendAttribute(attRef2);
                                        tr.AddNewlyCreatedDBObject(attRef2, true);
                                    }
                                }
                                // The colour advances for each group whose curves produced at
                                // least one region.
                                mDesignState.CurrentColorIndex++;
                            }
                            // nameStr stays empty when no block was built.
                            mWriter.WriteMessage($"\n  {nameStr} Matrix Rows: {gd.rowCount} Columns: {gd.columnCount}");

                            // bRefId may still be null here. Such entries stay in the list, but
                            // the batch save and the returned handles skip them.
                            var pgdata = new PanelGroupData(bRefId);
                            pgdata.matrixJson = gd.matrixJson;
                            pgdata.panelGroupJson = gd.panelGroupJson;
                            panelGroupDataList.Add(pgdata);
                        }
                    }
                    tr.Commit();
                }
            }

            // Save all blocks with pre-serialized data (removes JSON work from inside transaction)
            var preSerializedMatrixJson = new string[panelGroupDataList.Count];
            var preSerializedPanelGroupJson = new string[panelGroupDataList.Count];
            // Serialization runs in parallel, each index writing only its own slot.
            Parallel.For(0, panelGroupDataList.Count, i => {
                preSerializedMatrixJson[i] = JsonConvert.SerializeObject(panelGroupDataList[i].matrixJson);
                preSerializedPanelGroupJson[i] = JsonConvert.SerializeObject(panelGroupDataList[i].panelGroupJson);
            });
            SaveBlockGroupDataBatchPreSerialized(panelGroupDataList, preSerializedMatrixJson, preSerializedPanelGroupJson);
            mDrawingPropsCore.PanelGroupColour = mDesignState.CurrentColorIndex;
            mDrawingPropsCore.Save();

            // Only groups that got a block are returned.
            foreach (var pg in panelGroupDataList)
            {
                if (pg.blockObjectId != ObjectId.Null)
                    allNewBlockHandles.Add(pg.blockObjectId.Handle.ToString().ToUpper());
            }
            return allNewBlockHandles;
        }

        /// <summary>
        /// Resolves the string length (modules per string) used by PrecomputeGroup
        /// and findRemainder: the global setting first, then the drawing's stored
        /// value, otherwise 0 (not set).
        /// </summary>
        protected int ResolveEffectiveNumPanelsInSequence()
        {
            // Example: a global setting of 0 and a drawing value of 12 return 12 with a notice;
            // both 0 return 0 with a warning.
            int total = mSettings.NumPanelsInSequence;
            if (total > 0) return total;
            int drawingTotal = mDrawingPropsCore.PanelsInSequence;
            if (drawingTotal > 0) {
                mWriter?.WriteMessage($"\nNumPanelsInSequence is unset in global settings; using the drawing's stored string length {drawingTotal} (run Hardware Setup to set it globally).");
                return drawingTotal;
            }
            // No invented default: string length is a real hardware property
            // and must be set deliberately via Hardware Setup.
            mWriter?.WriteMessage("\nWARNING: string length (modules per string) is not set in global settings or this drawing. Group labels will show 'String length not set' - run Hardware Setup.");
            return 0;
        }

        /// <summary>
        /// Label text for a group: the first line is "-remainder / +modifyBy", the second the
        /// string split. With no string length set it returns a placeholder instead of dividing by
        /// zero.
        /// </summary>
        protected string findRemainder(PanelGroup panelGroup)
        {
            int total = ResolveEffectiveNumPanelsInSequence();
            if (total <= 0)
                return "-0 / +0\r\nString length not set";
            // Example: 47 panels at length 10 return "-7 / +3" and "2 10's and 3 9's" on two
            // lines.
            var combos = StringComboCalculator.StringComboFunc(total, panelGroup.mPanels.Count);
            int stringNum1Start = combos[0][0];
            int stringNum1End = combos[0][1];
            int stringNum2Start = combos[1][0];
            int stringNum2End = combos[1][1];
            int remainder = panelGroup.mPanels.Count % total;
            int modifyBy;
            if (remainder == 0) modifyBy = 0;
            else modifyBy = total - remainder;

            // When no second length is needed only the first part is shown. For example, 30 panels
            // at length 10 give "-0 / +0" and "3 10's".
            if (stringNum2End == 0) return $"-{remainder} / +{modifyBy}\r\n" + $"{stringNum2Start} {stringNum1Start}'s";
            return $"-{remainder} / +{modifyBy}\r\n" + $"{stringNum2Start} {stringNum1Start}'s and {stringNum2End} {stringNum1End}'s";
        }

        /// <summary>
        /// Same text as the PanelGroup overload, computed from a bare panel count.
        /// </summary>
        protected string findRemainder(int numPanels)
        {
            int total = ResolveEffectiveNumPanelsInSequence();
            if (total <= 0)
                return "-0 / +0\r\nString length not set";
            var combos = StringComboCalculator.StringComboFunc(total, numPanels);
            int stringNum1Start = combos[0][0];
            int stringNum1End = combos[0][1];
            int stringNum2Start = combos[1][0];
            int stringNum2End = combos[1][1];
            int remainder = numPanels % total;
            int modifyBy;
            if (remainder == 0) modifyBy = 0;
            else modifyBy = total - remainder;

            if (stringNum2End == 0) return $"-{remainder} / +{modifyBy}\r\n" + $"{stringNum2Start} {stringNum1Start}'s";
            return $"-{remainder} / +{modifyBy}\r\n" + $"{stringNum2Start} {stringNum1Start}'s and {stringNum2End} {stringNum1End}'s";
        }


        /// <summary>
        /// Builds the offset outlines that cluster panels. Each panel's offset polyline is turned
        /// into regions in spatial batches, batches are united pairwise, and each brep loop becomes
        /// a model-space polyline. Returns an empty list on failure or cancel, and records the
        /// reason in LastDropStats.
        /// </summary>
        protected List<Polyline> groupOutlines(Transaction tr, List<Panel> panels)
        {
            var out_Polylines = new List<Polyline>();
            // Outline counters are reset on every call so that they describe only this run.
            LastDropStats.OutlineCurvesSubmitted = 0;
            LastDropStats.OutlineBatchCount = 0;
            LastDropStats.OutlineRegionsCreated = 0;
            LastDropStats.OutlineBrepFaces = 0;
            LastDropStats.OutlinePolylinesProduced = 0;
            LastDropStats.OutlineBatchFailures = 0;
            LastDropStats.OutlineFailure = null;
            double? localOverride = BranchMaxOffsetOverride;
            // Half the offset plus 5%, as in BuildAndSaveGroupsForZone, so both builders grow
            // panels by the same amount.
            double maxOffset = (localOverride ?? mDrawingPropsCore.BranchMaxOffset) / 2 * 1.05;
            BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
            // Model space is opened for write because the loop polylines are appended there.
            BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
            var regionBatches = BuildGroupOutlineRegionBatches(BuildGroupOutlineRegionInputs(panels, mInstallationDesign, maxOffset));
            LastDropStats.OutlineBatchCount = regionBatches.Count;
            // No batches means no panel had a definition to build a box from.
            if (regionBatches.Count == 0)
            {
                RecordGroupOutlineFailure("no valid panel outline curves were produced");
                return out_Polylines;
            }

            Region regionOutline = null;
            try
            {
                // A null region means a batch failed or cancellation was reported; failures are
                // already recorded in LastDropStats.
                regionOutline = CreateUnionedGroupOutlineRegion(panels, regionBatches, maxOffset);
                if (regionOutline == null)
                    return out_Polylines;

                AppendGroupOutlinePolylinesFromRegion(regionOutline, bt, btr, tr, out_Polylines);
                LastDropStats.OutlinePolylinesProduced = out_Polylines.Count;
                if (LastDropStats.OutlineBrepFaces == 0)
                    RecordGroupOutlineFailure("final outline region produced zero brep faces");
            }
            finally
            {
                // Only the unioned region is disposed; the polylines are now database objects held
                // by the transaction.
                regionOutline?.Dispose();
            }

            return out_Polylines;
        }

        private List<GroupOutlineRegionInput> BuildGroupOutlineRegionInputs(IList<Panel> panels, string installationDesign, double maxOffset)
        {
            // SourceIndex is the panel's index in the given list, so skipped panels leave gaps and
            // batches still map back to the right panel.
            var inputs = new List<GroupOutlineRegionInput>(panels != null ? panels.Count : 0);
            if (panels == null)
                return inputs;

            for (int i = 0; i < panels.Count; i++)
            {
                var panel = panels[i];
                // Skip panels without a panel definition; PanelDef.ColumnDimension
                // would otherwise throw.
                if (panel == null || panel.mPanelDef == null)
                    continue;
                // Each bounding box is the diagonal of the offset panel, so it covers the panel at
                // any rotation; boxes are only used to place panels into batches.
                double colMaxSize = panel.mPanelDef.ColumnDimension(installationDesign) + 2 * maxOffset;
                double rowMaxSize = panel.mPanelDef.RowDimension(installationDesign) + 2 * maxOffset;
                // Example: column 2, row 1 and offset 0.5 give 3 and 2, a diagonal of about 3.61,
                // and a box reaching about 1.80 from the centre each way.
                double halfSize = Math.Sqrt(colMaxSize * colMaxSize + rowMaxSize * rowMaxSize) / 2;
                inputs.Add(new GroupOutlineRegionInput(
                    i,
                    panel.mCentrePt.X - halfSize,
                    panel.mCentrePt.Y - halfSize,
                    panel.mCentrePt.X + halfSize,
                    panel.mCentrePt.Y + halfSize));
            }

            return inputs;
        }

        /// <summary>
        /// Turns every batch into one region and unites them. A batch failure or cancellation
        /// disposes the regions made so far and returns null.
        /// </summary>
        private Region CreateUnionedGroupOutlineRegion(IList<Panel> panels, IList<GroupOutlineRegionBatch> batches, double maxOffset)
        {
            if (mDisplayProgress)
                ProgressRestart(batches.Count, "Determining Clusters");

            var regionBatches = new List<Region>();
            try
            {
                foreach (var batch in batches)
                {
                    Region batchRegion = CreateGroupOutlineBatchRegion(panels, batch, maxOffset);
                    if (batchRegion == null)
                    {
                        DisposeGroupOutlineRegions(regionBatches);
                        return null;
                    }

                    regionBatches.Add(batchRegion);
                    // Progress counts one step per batch here and one per union inside the union
                    // helpers.
                    ProgressUpdate(1);
                    if (HasCancelled())
                    {
                        DisposeGroupOutlineRegions(regionBatches);
                        return null;
                    }
                }

                // Pairwise union of the batch regions; the single remaining region is returned.
                return UnionGroupOutlineRegionsPairwise(regionBatches);
            }
            catch
            {
                DisposeGroupOutlineRegions(regionBatches);
                // On an exception, the partial regions are disposed before it propagates.
                throw;
            }
        }

        /// <summary>
        /// Builds the offset polylines for one batch, turns them into regions and unites those into
        /// one region.
        /// </summary>
        private Region CreateGroupOutlineBatchRegion(IList<Panel> panels, GroupOutlineRegionBatch batch, double maxOffset)
        {
            var curves = new DBObjectCollection();
            var outlineCurves = new List<Polyline>(batch.Count);
            try
            {
                foreach (int panelIndex in batch.SourceIndices)
                {
                    // Indices outside the panel list are skipped.
                    if (panelIndex < 0 || panelIndex >= panels.Count)
                        continue;

                    var poly = panels[panelIndex].CreatePolyline(mDb, mInstallationDesign, maxOffset, 2);
                    if (poly != null)
                    {
                        curves.Add(poly);
                        outlineCurves.Add(poly);
                    }
                }

                // Curves are counted before the empty check, so batches that fail later still add
                // to the submitted total.
                LastDropStats.OutlineCurvesSubmitted += curves.Count;
                if (curves.Count == 0)
                {
                    LastDropStats.OutlineBatchFailures++;
                    RecordGroupOutlineFailure($"batch {batch.BatchIndex} produced zero curves; {FormatGroupOutlineBatch(batch)}");
                    return null;
                }

                // Region.CreateFromCurves forms regions from the closed offset outlines.
                var regionCollection = Region.CreateFromCurves(curves);
                LastDropStats.OutlineRegionsCreated += regionCollection.Count;
                if (regionCollection.Count == 0)
                {
                    LastDropStats.OutlineBatchFailures++;
                    RecordGroupOutlineFailure($"batch {batch.BatchIndex} produced zero regions; {FormatGroupOutlineBatch(batch)}");
                    return null;
                }

                var batchRegion = UnionGroupOutlineRegionCollection(regionCollection);
                // A null region after cancelling is not counted as a failure.
                if (batchRegion == null && !HasCancelled())
                {
                    LastDropStats.OutlineBatchFailures++;
                    RecordGroupOutlineFailure($"batch {batch.BatchIndex} produced no unionable regions; {FormatGroupOutlineBatch(batch)}");
                }

                return batchRegion;
            }
            finally
            {
                // Source curves are always disposed, since only the regions made from them are
                // kept.
                foreach (var poly in outlineCurves)
                    poly.Dispose();
            }
        }

        /// <summary>
        /// Unites one batch's regions into the first one, one after another, disposing each merged
        /// region. Anything that is not a region is disposed and ignored.
        /// </summary>
        private Region UnionGroupOutlineRegionCollection(DBObjectCollection regionCollection)
        {
            var regionList = new List<Region>();
            foreach (DBObject dbo in regionCollection)
            {
                if (dbo is Region region)
                    regionList.Add(region);
                else
                    dbo?.Dispose();
            }

            if (regionList.Count == 0)
                return null;

            var mainRegion = regionList[0];
            for (int i = 1; i < regionList.Count; i++)
            {
                var subRegion = regionList[i];
                mainRegion.BooleanOperation(BooleanOperationType.BoolUnite, subRegion);
                subRegion.Dispose();
                ProgressUpdate(1);
                // On cancellation, the partly united region is disposed and null returns.
                if (HasCancelled())
                {
                    mainRegion.Dispose();
                    return null;
                }
            }

            return mainRegion;
        }

        /// <summary>
        /// Unites regions in rounds of adjacent pairs, carrying an odd one over to the next round.
        /// Example: 5 regions take rounds leaving 3, then 2, then 1.
        /// </summary>
        private Region UnionGroupOutlineRegionsPairwise(List<Region> regions)
        {
            if (regions == null || regions.Count == 0)
                return null;

            var queue = new Queue<Region>(regions);
            while (queue.Count > 1)
            {
                var nextRound = new Queue<Region>();
                while (queue.Count > 0)
                {
                    var left = queue.Dequeue();
                    if (queue.Count == 0)
                    {
                        nextRound.Enqueue(left);
                        break;
                    }

                    var right = queue.Dequeue();
                    left.BooleanOperation(BooleanOperationType.BoolUnite, right);
                    right.Dispose();
                    nextRound.Enqueue(left);

                    ProgressUpdate(1);
                    if (HasCancelled())
                    {
                        // On cancellation, every region still held in either queue is disposed.
                        DisposeGroupOutlineRegions(nextRound);
                        DisposeGroupOutlineRegions(queue);
                        return null;
                    }
                }

                queue = nextRound;
            }

            return queue.Dequeue();
        }

        /// <summary>
        /// Turns each loop of every brep face into a model-space polyline built from its straight
        /// edges, and returns them through polylineOutlines.
        /// </summary>
        private void AppendGroupOutlinePolylinesFromRegion(
            Region region,
            BlockTable blockTable,
            BlockTableRecord btr,
            Transaction tr,
            List<Polyline> polylineOutlines)
        {
            using (Brep brep = new Brep(region))
            {
                if (!blockTable.IsWriteEnabled)
                    blockTable.UpgradeOpen();

                foreach (Autodesk.AutoCAD.BoundaryRepresentation.Face face in brep.Faces)
                {
                    // The face count feeds the zero-faces failure check in groupOutlines.
                    LastDropStats.OutlineBrepFaces++;
                    foreach (BoundaryLoop loop in face.Loops)
                    {
                        Polyline loopPolyline = null;
                        foreach (Autodesk.AutoCAD.BoundaryRepresentation.Edge edge in loop.Edges)
                        {
                            if (edge.Curve is ExternalCurve3d extCurve3d)
                            {
                                Curve curve = null;
                                try
                                {
                                    curve = Curve.CreateFromGeCurve(extCurve3d.NativeCurve);
                                    if (curve is Line line)
                                    {
                                        if (loopPolyline == null)
                                        {
                                            loopPolyline = new Polyline();
                                            loopPolyline.AddVertexAt(0, line.StartPoint.as2d(), 0, 0, 0);
                                            loopPolyline.AddVertexAt(1, line.EndPoint.as2d(), 0, 0, 0);
                                        }
                                        else
                                        {
                                            loopPolyline.JoinEntity(line);
                                        }
                                    }
                                }
                                finally
                                {
                                    // The temporary curve made from the brep edge is disposed once
                                    // it has been used.
                                    curve?.Dispose();
                                }
                            }
                        }

                        if (loopPolyline != null)
                        {
                            // Outlines get the border colour and the configured tracker outline
                            // width.
                            loopPolyline.ColorIndex = FunctionExtensions.ColourBorder;
                            loopPolyline.ConstantWidth = ModuleVisualScale.Size(mDrawingPropsCore.VisualScale, ModuleVisualElement.TrackerOutlineWidth);
                            btr.AppendEntity(loopPolyline);
                            tr.AddNewlyCreatedDBObject(loopPolyline, true);
                            polylineOutlines.Add(loopPolyline);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only the latest failure message in LastDropStats and echoes it to the writer.
        /// </summary>
        private void RecordGroupOutlineFailure(string message)
        {
            LastDropStats.OutlineFailure = message;
            mWriter?.WriteMessage($"\n  groupOutlines: {message}");
        }

        /// <summary>
        /// Describes a batch by its count and extent, with up to three decimals, in invariant
        /// culture.
        /// </summary>
        private static string FormatGroupOutlineBatch(GroupOutlineRegionBatch batch)
        {
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "count={0} extent=({1:0.###},{2:0.###})-({3:0.###},{4:0.###})",
                batch.Count,
                batch.MinX,
                batch.MinY,
                batch.MaxX,
                batch.MaxY);
        }

        /// <summary>
        /// Disposes every non-null region in the sequence.
        /// </summary>
        private static void DisposeGroupOutlineRegions(IEnumerable<Region> regions)
        {
            if (regions == null)
                return;

            foreach (var region in regions)
                region?.Dispose();
        }

        /// <summary>
        /// Layout is one 90 count followed by that many 1000 text pieces. ReadChunkedString depends
        /// on this order to find where the next string starts.
        /// </summary>
        private static void WriteChunkedString(ResultBuffer rb, string s, int maxChunk)
        {
            var chunks = PanelGroupRecordWrite.SplitIntoChunks(s, maxChunk);
            rb.Add(new TypedValue((int)DxfCode.Int32, chunks.Count));
            foreach (var chunk in chunks)
            {
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, chunk));
            }
        }

        /// <summary>
        /// Public wrapper that keeps ReadChunkedString's index behaviour.
        /// </summary>
        public static string ReadChunkedStringPublic(TypedValue[] rvArr, ref int startIndex)
        {
            return ReadChunkedString(rvArr, ref startIndex);
        }

        /// <summary>
        /// Public wrapper, so that other code writes the same layout.
        /// </summary>
        public static void WriteChunkedStringPublic(ResultBuffer rb, string s, int maxChunk)
        {
            WriteChunkedString(rb, s, maxChunk);
        }

        /// <summary>
        /// Reads one string written by WriteChunkedString and leaves startIndex just after it, so a
        /// second call reads the next string. It also accepts a bare 1000 value as a whole string.
        /// Any other leading type code gives null without moving the index.
        /// </summary>
        private static string ReadChunkedString(TypedValue[] rvArr, ref int startIndex)
        {
            // Reading past the end gives null.
            if (startIndex >= rvArr.Length) return null;

            if (rvArr[startIndex].TypeCode == (short)DxfCode.ExtendedDataAsciiString)
            {
                string single = rvArr[startIndex].Value as string;
                startIndex++;
                return single;
            }

            if (rvArr[startIndex].TypeCode != (short)DxfCode.Int32) return null;

            // Example: [count 2, "ab", "cd", count 1, "xyz"] read from index 0 returns "abcd" and
            // leaves the index at 3; a second call returns "xyz" and leaves it at 5.
            int count = Convert.ToInt32(rvArr[startIndex].Value);
            startIndex++;
            var sb = new StringBuilder();
            // Non-text entries inside the counted range are skipped but still take up a slot. A
            // truncated buffer ends the loop early, so the result can be a partial string rather
            // than an error.
            for (int c = 0; c < count; c++)
            {
                if (startIndex >= rvArr.Length)
                    break;
                if (rvArr[startIndex].TypeCode == (short)DxfCode.ExtendedDataAsciiString)
                {
                    sb.Append(rvArr[startIndex].Value as string);
                }
                startIndex++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes both JSON strings into the LEAF-PANELGROUP Xrecord of each group block. Array
        /// index i must match dataList[i]. Entries with a null block id or an empty matrix string
        /// are skipped. An exception stops the loop, but the transaction still commits, so blocks
        /// written before the failure keep their data.
        /// </summary>
        public void SaveBlockGroupDataBatchPreSerialized(List<PanelGroupData> dataList, string[] matrixJsonStrs, string[] panelGroupJsonStrs)
        {
            if (dataList == null || dataList.Count == 0) return;

            // One open-close transaction wraps all the writes.
            using (Transaction tr = mDb.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    for (int i = 0; i < dataList.Count; i++)
                    {
                        // Groups without a block, such as those whose outline failed, are skipped.
                        var blockId = dataList[i].blockObjectId;
                        if (blockId.IsNull)
                            continue;

                        var matrixJsonStr = matrixJsonStrs[i];
                        var panelGroupJsonStr = panelGroupJsonStrs[i];
                        if (string.IsNullOrEmpty(matrixJsonStr))
                            continue;

                        var br = tr.GetObject(blockId, OpenMode.ForWrite) as BlockReference;
                        if (br == null)
                            continue;

                        // The extension dictionary is created on demand; the reference is already
                        // open for write.
                        if (br.ExtensionDictionary == ObjectId.Null)
                            br.CreateExtensionDictionary();

                        var xdId = br.ExtensionDictionary;
                        var dict = tr.GetObject(xdId, OpenMode.ForWrite) as DBDictionary;
                        // Removing the old entry first means a re-save replaces the record instead
                        // of failing on a duplicate key.
                        if (dict.Contains("LEAF-PANELGROUP"))
                            dict.Remove("LEAF-PANELGROUP");

                        var xrec = new Xrecord();
                        var rb = new ResultBuffer();
                        // The matrix string must come first; both readers take the first chunked
                        // string as the matrix and the second as the panel-group JSON.
                        WriteChunkedString(rb, matrixJsonStr, PanelGroupXRecordMaxChunk);
                        WriteChunkedString(rb, panelGroupJsonStr, PanelGroupXRecordMaxChunk);
                        xrec.Data = rb;
                        // The record is stored under the fixed key that ReadBlockGroupData and
                        // TryReadPanelGroupJson look up.
                        dict.SetAt("LEAF-PANELGROUP", xrec);
                        tr.AddNewlyCreatedDBObject(xrec, true);
                    }
                }
                catch (Exception ex)
                {
                    LastSaveBlockExceptionType = ex.GetType().Name;
                    LastSaveBlockExceptionMessage = ex.Message;
                    mWriter.WriteMessage("\nException in SaveBlockGroupDataBatchPreSerialized: " + ex.Message);
                    Telemetry.TrackException(ex, "BranchCmd.SaveBlockGroupDataBatchPreSerialized");
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Returns null unless the block carries both a matrix and a resolvable panel definition.
        /// Callers use a non-null result to mean "this block is already a panel group". The panel
        /// definition is taken from the first member handle that resolves: cached rectangles first,
        /// then plain entities, then composite "root:sub" handles, which are found by extracting
        /// rectangles from the root block.
        /// </summary>
        public PanelGroupData ReadBlockGroupData(Transaction tr, ObjectId id)
        {
            bool PanelDataExists = false;
            // The result is filled in as fields are found, but it is returned only if
            // PanelDataExists becomes true.
            var panelGroupData = new PanelGroupData(id);
            var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;

            if (br != null)
            {
                panelGroupData.insPt = new Point2d(br.Position.X, br.Position.Y);
                panelGroupData.handle = br.Handle.ToString();
            }

            try
            {
                // If the id is not a block reference, br is null and this throws. The catch below
                // logs it and the method returns null.
                var extDict = br.ExtensionDictionary;

                if (extDict != ObjectId.Null)
                {
                    var dict = tr.GetObject(extDict, OpenMode.ForRead) as DBDictionary;
                    if (dict.Contains("LEAF-PANELGROUP"))
                    {
                        var groupDictId = dict.GetAt("LEAF-PANELGROUP");
                        var xrec = tr.GetObject(groupDictId, OpenMode.ForRead) as Xrecord;

                        if (xrec != null)
                        {
                            var rb = xrec.Data;

                            if (rb != null)
                            {
                                var rvArr = rb.AsArray();

                                // At least two typed values are needed to hold both a matrix and a
                                // JSON string.
                                if (rvArr != null && rvArr.Length >= 2)
                                {
                                    int idx = 0;

                                    // The matrix is read first because it is written first; the
                                    // same index then points at the panel-group JSON.
                                    string matrixJsonStr = ReadChunkedString(rvArr, ref idx);
                                    if (!string.IsNullOrEmpty(matrixJsonStr))
                                    {
                                        panelGroupData.matrixJson = JsonConvert.DeserializeObject(matrixJsonStr, typeof(MatrixJson)) as MatrixJson;
                                    }

                                    string panelGroupJsonStr = ReadChunkedString(rvArr, ref idx);
                                    if (!string.IsNullOrEmpty(panelGroupJsonStr))
                                    {
                                        panelGroupData.panelGroupJson = JsonConvert.DeserializeObject(panelGroupJsonStr, typeof(PanelGroupJson)) as PanelGroupJson;
                                        // Null lists in the stored JSON become empty lists before
                                        // the handle list is read.
                                        NormalizePanelGroupJson(panelGroupData.panelGroupJson);

                                        if (panelGroupData.panelGroupJson != null && panelGroupData.panelGroupJson.PanelHandlesList.Count > 0)
                                        {
                                            // Member handles are checked in order until one yields
                                            // a panel definition. The loop continues afterwards
                                            // but does not replace the definition it found.
                                            foreach (var pHandle in PanelGroupHandles.AllPanelHandles(panelGroupData.panelGroupJson))
                                            {
                                                // The rectangle cache is keyed by lower-case handle,
                                                // so lookups and inserts must both lower-case.
                                                if (mRectangleDictionary.TryGetValue(pHandle.ToLower(), out var storedRect))
                                                {
                                                    if (panelGroupData.panelDef == null && storedRect != null)
                                                    {
                                                        var fallbackDef = AcadCommandBaseCore.PanelRectangleDefinition(storedRect, panelGroupData.panelGroupJson.InstallationDesign);
                                                        fallbackDef.mIsFromArray = true;
                                                        fallbackDef.SetSize();
                                                        panelGroupData.panelDef = fallbackDef;
                                                    }
                                                }
                                                else if (!pHandle.Contains(':') && panelGroupData.panelDef == null)
                                                {
                                                    var pId = GetObjectIdFromHandle(mDb, pHandle);
                                                    if (pId != ObjectId.Null)
                                                    {
                                                        var br2 = tr.GetObject(pId, OpenMode.ForRead) as BlockReference;
                                                        // The object is opened up to three times to test its
                                                        // type.
                                                        var poly = tr.GetObject(pId, OpenMode.ForRead) as Polyline;
                                                        var p3d = tr.GetObject(pId, OpenMode.ForRead) as Polyline3d;
                                                        if (p3d != null)
                                                        {
                                                            poly = ConvertPolyline3dTo2d(tr, p3d);
                                                        }

                                                        if (br2 != null)
                                                        {
                                                            panelGroupData.panelDef = PanelBlockDefinition(tr, br2, panelGroupData.panelGroupJson.InstallationDesign);
                                                        }
                                                        else if (poly != null)
                                                        {
                                                            panelGroupData.panelDef = AcadCommandBaseCore.PanelPolylineDefinition(tr, poly, panelGroupData.panelGroupJson.InstallationDesign);
                                                        }
                                                    }
                                                }
                                                else if (pHandle.Contains(':'))
                                                {
                                                    // A handle containing ':' is a composite one whose
                                                    // first part is the host block handle. Every
                                                    // rectangle extracted from that block is cached so
                                                    // later lookups skip the extraction.
                                                    var split = pHandle.Split(':');
                                                    var bId = GetObjectIdFromHandle(mDb, split[0]);
                                                    var br2 = bId != ObjectId.Null ? tr.GetObject(bId, OpenMode.ForRead) as BlockReference : null;
                                                    if (br2 != null)
                                                    {
                                                        var panels = ExtractRectanglesFromBlock(tr, br2, br2.Handle.ToString());
                                                        foreach (var panel in panels)
                                                        {
                                                            var p = new Panel(panel, panelGroupData.panelGroupJson.InstallationDesign);
                                                            p.mPanelDef = AcadCommandBaseCore.PanelRectangleDefinition(panel, panelGroupData.panelGroupJson.InstallationDesign);
                                                            p.mPanelDef.mIsFromArray = true;
                                                            p.mPanelDef.SetSize();
                                                            // A case-insensitive match of the requested handle
                                                            // against the rectangle's handle picks the
                                                            // definition.
                                                            if (panelGroupData.panelDef == null && pHandle.Equals(p.mHandle, StringComparison.CurrentCultureIgnoreCase))
                                                            {
                                                                panelGroupData.panelDef = p.mPanelDef;
                                                            }
                                                            if (!mRectangleDictionary.ContainsKey(panel.mHandle.ToLower()))
                                                            {
                                                                mRectangleDictionary.TryAdd(panel.mHandle.ToLower(), panel);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // Tracker-based groups can replace the panel definition found
                                    // above with one built from the tracker geometry. This has to
                                    // happen before the existence check below.
                                    ApplyDirectTrackerPanelDefIfPresent(tr, panelGroupData);

                                    // A group needs both a matrix and a definition; if either is
                                    // missing the result is null.
                                    if (panelGroupData.matrixJson != null && panelGroupData.panelDef != null)
                                    {
                                        PanelDataExists = true;
                                    }
                                }
                            }
                        }
                    }
                }

                // Groups that register tracker blocks have no header attributes of their own, so
                // their name is not read from attributes.
                if (!ShouldSuppressPanelGroupHeaderLabels(panelGroupData.panelGroupJson))
                {
                    foreach (ObjectId attId in br.AttributeCollection)
                    {
                        var attRef = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                        if (attRef != null && attRef.Tag.Equals("Name", StringComparison.CurrentCultureIgnoreCase))
                        {
                            panelGroupData.name = attRef.TextString;
                            // Labels look like "Group 7 [24] : ...", so the name is the text
                            // before the bracket. A bracket at position 0 leaves the whole text as
                            // the name.
                            int bracketIdx2 = panelGroupData.name.IndexOf('[');
                            if (bracketIdx2 > 0)
                            {
                                panelGroupData.name = panelGroupData.name.Substring(0, bracketIdx2).Trim();
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged. Data already marked as existing is still returned;
                // otherwise the result is null.
                mWriter.WriteMessage("\nException in ReadBlockGroupData: " + ex.Message);
                Telemetry.TrackException(ex, "BranchCmd.ReadBlockGroupData");
            }

            if (!PanelDataExists) return null;
            return panelGroupData;
        }

        /// <summary>
        /// Reads only the second chunked string (the panel-group JSON) and returns null on any
        /// missing piece or parse error. Callers treat null as "not a group".
        /// </summary>
        private static PanelGroupJson TryReadPanelGroupJson(Transaction tr, BlockReference br)
        {
            try
            {
                if (tr == null || br == null || br.ExtensionDictionary == ObjectId.Null)
                    return null;

                var dict = tr.GetObject(br.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                if (dict == null || !dict.Contains("LEAF-PANELGROUP"))
                    return null;

                var xrec = tr.GetObject(dict.GetAt("LEAF-PANELGROUP"), OpenMode.ForRead) as Xrecord;
                var rb = xrec?.Data;
                if (rb == null)
                    return null;

                var rvArr = rb.AsArray();
                if (rvArr == null || rvArr.Length < 2)
                    return null;

                int idx = 0;
                // The first call skips the matrix string and advances idx past it.
                ReadChunkedString(rvArr, ref idx);
                string panelGroupJsonStr = ReadChunkedString(rvArr, ref idx);
                if (string.IsNullOrWhiteSpace(panelGroupJsonStr))
                    return null;

                // The result is not normalised, so its lists may be null; callers test
                // PanelHandlesList before using it.
                return JsonConvert.DeserializeObject<PanelGroupJson>(panelGroupJsonStr);
            }
            catch
            {
                // Any exception, including a JSON parse error, is treated as no group.
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the panel definition, row angle and row count for tracker groups. For in-block
        /// groups it re-enumerates the host tracker block, and if that fails it falls back to the
        /// stored module sizes. For outline groups it uses a single stored handle whose polyline
        /// still carries tracker xdata. Any other group is left unchanged.
        /// </summary>
        private void ApplyDirectTrackerPanelDefIfPresent(Transaction tr, PanelGroupData pgdata)
        {
            if (pgdata == null || pgdata.panelGroupJson == null) return;
            NormalizePanelGroupJson(pgdata.panelGroupJson);

            if (pgdata.panelGroupJson.UsesInBlockPanelRefs && !string.IsNullOrWhiteSpace(pgdata.panelGroupJson.TrackerHandle))
            {
                string hostHandle = pgdata.panelGroupJson.TrackerHandle;
                ObjectId hostId = GetObjectIdFromHandle(mDb, hostHandle);
                if (hostId != ObjectId.Null)
                {
                    // Erased objects are not opened, so an erased tracker block falls through to
                    // the stored sizes.
                    var br = tr.GetObject(hostId, OpenMode.ForRead, false) as BlockReference;
                    if (br != null &&
                        ObteVio.Panels.PanelEnumerator.TryEnumeratePanels(
                            br, tr, mDirectTrackerPanelDefinitionCache, out var enumerationResult,
                            null) &&
                        enumerationResult != null &&
                        enumerationResult.Panels != null &&
                        enumerationResult.Panels.Count > 0)
                    {
                        // Live enumeration sizes take priority; stored sizes only fill in where
                        // enumeration reports zero.
                        double widthAlongRow = enumerationResult.WidthAlongRow > 0
                            ? enumerationResult.WidthAlongRow
                            : pgdata.panelGroupJson.ModuleWidthAlongRow;
                        double heightAcrossRow = enumerationResult.HeightAcrossRow > 0
                            ? enumerationResult.HeightAcrossRow
                            : pgdata.panelGroupJson.ModuleHeightAcrossRow;
                        if (widthAlongRow > 0 && heightAcrossRow > 0)
                        {
                            pgdata.panelDef = new PanelDef
                            {
                                mBlockName = "*IN-BLOCK-PANELREF*",
                                mLayerName = br.Layer,
                                mWidth = widthAlongRow,
                                mHeight = heightAcrossRow,
                                mBaseAngle = 0.0,
                                mIsFromArray = false,
                                mOrientation = PanelOrientation.Portrait
                            };
                            pgdata.panelDef.SetSize();
                            // Row angle and row count also come from live enumeration, and the
                            // stored JSON is refreshed with the live counts and sizes.
                            pgdata.rowAngle = enumerationResult.RowAngleRad;
                            pgdata.rowCount = Math.Max(1, enumerationResult.RowCount);
                            pgdata.panelGroupJson.ModuleSlots = enumerationResult.Panels.Count;
                            pgdata.panelGroupJson.ModuleRows = Math.Max(1, enumerationResult.RowCount);
                            pgdata.panelGroupJson.ModuleColumns = Math.Max(1, enumerationResult.ColumnCount);
                            pgdata.panelGroupJson.ModuleWidthAlongRow = widthAlongRow;
                            pgdata.panelGroupJson.ModuleHeightAcrossRow = heightAcrossRow;
                            return;
                        }
                    }
                }
                // When enumeration fails or gives no sizes, positive stored sizes still build a
                // definition.
                double widthFallback = pgdata.panelGroupJson.ModuleWidthAlongRow;
                double heightFallback = pgdata.panelGroupJson.ModuleHeightAcrossRow;
                if (widthFallback > 0 && heightFallback > 0)
                {
                    pgdata.panelDef = new PanelDef
                    {
                        mBlockName = "*IN-BLOCK-PANELREF*",
                        mLayerName = "",
                        mWidth = widthFallback,
                        mHeight = heightFallback,
                        mBaseAngle = 0.0,
                        mIsFromArray = false,
                        mOrientation = PanelOrientation.Portrait
                    };
                    pgdata.panelDef.SetSize();
                    // The angle of the first occupied cell, searched row by row, gives the row
                    // angle.
                    var firstRow = pgdata.matrixJson?.Rows?.SelectMany(r => r?.Panels ?? new List<PanelJson>()).FirstOrDefault(p => p != null && p.Code == 1);
                    if (firstRow != null)
                        pgdata.rowAngle = firstRow.Angle.AngleRationalise();
                    // Row count prefers the stored matrix rows, then ModuleRows clamped to at
                    // least 1.
                    pgdata.rowCount = pgdata.matrixJson?.Rows?.Count ?? Math.Max(1, pgdata.panelGroupJson.ModuleRows);
                    return;
                }
            }

            // Outline-based direct groups store exactly one handle, the outline's, so any other
            // count means this is not one.
            if (pgdata.panelGroupJson.PanelHandlesList == null || pgdata.panelGroupJson.PanelHandlesList.Count != 1) return;
            string handle = pgdata.panelGroupJson.PanelHandlesList[0];
            ObjectId id = GetObjectIdFromHandle(mDb, handle);
            if (id == ObjectId.Null) return;
            var poly = tr.GetObject(id, OpenMode.ForRead) as Polyline;
            // The polyline must still carry tracker xdata and a valid shape, or the group is left
            // unchanged.
            if (!TryBuildDirectTrackerSpec(poly, out var spec)) return;

            double dx = spec.AxisEnd.X - spec.AxisStart.X;
            double dy = spec.AxisEnd.Y - spec.AxisStart.Y;
            double axisLength = Math.Sqrt(dx * dx + dy * dy);
            // Module width is the row axis length divided evenly among the slots. Example: a
            // 40-unit axis with 20 slots gives width 2.
            double width = spec.ModuleSlots > 0 ? axisLength / spec.ModuleSlots : axisLength;
            double height = 2d * spec.HalfCrossAxis.Length;
            if (width <= 0 || height <= 0) return;

            pgdata.panelDef = new PanelDef
            {
                mBlockName = "*DIRECT-TRACKER-SLOT*",
                mLayerName = poly.Layer,
                mWidth = width,
                mHeight = height,
                mBaseAngle = 0.0,
                mIsFromArray = false,
                mOrientation = PanelOrientation.Portrait
            };
            pgdata.panelDef.SetSize();
            pgdata.rowAngle = DirectTrackerRowAngle(spec);
            // Outline groups are written with one matrix row, so this reads that row count.
            pgdata.rowCount = pgdata.matrixJson?.Rows?.Count ?? 1;
        }

        /// <summary>
        /// Replaces null lists with empty ones so that deserialized JSON from older records can be
        /// iterated without null checks.
        /// </summary>
        private static void NormalizePanelGroupJson(PanelGroupJson panelGroupJson)
        {
            if (panelGroupJson == null) return;
            if (panelGroupJson.PanelHandlesList == null)
                panelGroupJson.PanelHandlesList = new List<string>();
            if (panelGroupJson.AddedPanelHandlesList == null)
                panelGroupJson.AddedPanelHandlesList = new List<string>();
            if (panelGroupJson.PanelAssignments == null)
                panelGroupJson.PanelAssignments = new Dictionary<int, PanelStringAssignment>();
        }

        /// <summary>
        /// Any stored value other than Ground or Roof is forced to Ground, so later code only has
        /// to handle those two designs.
        /// </summary>
        protected bool SetInstallationDesign()
        {
            // Example: an empty or unknown stored value becomes Ground. The method returns true in
            // every case.
            mInstallationDesign = mDrawingPropsCore.InstallationDesign;
            if (mInstallationDesign != AppConstants.Ground && mInstallationDesign != AppConstants.Roof)
                mInstallationDesign = AppConstants.Ground;
            mWriter.WriteMessage($"\nInstallation Design set to: \"{mInstallationDesign}\". Use BRANCHOPTIONS to set.");
            return true;
        }

        /// <summary>
        /// Colour array shared by every group this instance builds, taken from the default string
        /// colour family.
        /// </summary>
        protected static int[] buildColorArray()
        {
            return ModuleVisualScale.DefaultStringColorFamily();
        }

        /// <summary>
        /// Collects every handle listed by any group block in model space. A failure part-way is
        /// logged, and the handles found so far are still returned, so callers may see a partial
        /// set.
        /// </summary>
        protected HashSet<string> GetPanelsAlreadyInGroups(Transaction tr)
        {
            var assignedPanels = PanelGroupHandleIndex.Create();
            try
            {
                BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord modelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                int pollScalar = 0;
                long pollTicks = PumpTimestamp();
                foreach (ObjectId id in modelSpace)
                {
                    PumpUiIfDue(ref pollScalar, ref pollTicks, 256, 200);
                    // Erased objects are not opened.
                    BlockReference br = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                    if (br == null) continue;

                    // Any block with readable group JSON contributes its handles, whatever layer
                    // it is on.
                    var panelGroupJson = TryReadPanelGroupJson(tr, br);
                    if (panelGroupJson?.PanelHandlesList == null) continue;
                    foreach (var panelHandle in panelGroupJson.PanelHandlesList)
                    {
                        if (string.IsNullOrWhiteSpace(panelHandle)) continue;
                        PanelGroupHandleIndex.Add(assignedPanels, panelHandle);
                    }
                }
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage("\nException getting assigned panels: " + ex.Message);
                Telemetry.TrackException(ex, "BranchCmd.GetAssignedPanels");
            }
            return assignedPanels;
        }

        /// <summary>
        /// Header labels are hidden when either flag is set, so in-block tracker groups hide them
        /// even if the suppress flag was not saved.
        /// </summary>
        protected static bool ShouldSuppressPanelGroupHeaderLabels(PanelGroupJson panelGroupJson)
        {
            return panelGroupJson != null &&
                (panelGroupJson.SuppressHeaderLabels || panelGroupJson.UsesInBlockPanelRefs);
        }

        /// <summary>
        /// Thin wrapper over SingleStringBucketing.GetEffectiveBucketingTolerance.
        /// </summary>
        public static double GetEffectiveBucketingTolerance(
            System.Collections.Generic.IEnumerable<System.ValueTuple<double, double>> moduleSizes,
            double configuredTolerance)
        {
            return SingleStringBucketing.GetEffectiveBucketingTolerance(moduleSizes, configuredTolerance);
        }

        /// <summary>
        /// Thin wrapper over SingleStringBucketing.BucketCentres.
        /// </summary>
        public static System.ValueTuple<int[], int[], int, int, int> BucketCentres(
            System.Collections.Generic.IReadOnlyList<double> xs,
            System.Collections.Generic.IReadOnlyList<double> ys,
            double tolerance)
        {
            return SingleStringBucketing.BucketCentres(xs, ys, tolerance);
        }

        /// <summary>
        /// Builds the row/column matrix with tolerance-based bucketing. Panels that land on an
        /// already-filled cell keep their previous indices and are left out of the matrix. Returns
        /// the fifth bucketing value unchanged.
        /// </summary>
        public static int BuildSingleStringMatrix(
            System.Collections.Generic.List<Panel> panels,
            double configuredTolerance,
            out System.Collections.Generic.Dictionary<double, System.Collections.Generic.List<Panel>> xDict,
            out System.Collections.Generic.Dictionary<double, System.Collections.Generic.List<Panel>> yDict,
            out Panel[,] matrix)
        {
            // Only panels that have a definition contribute module sizes to the tolerance.
            double tolerance = BranchCmdCore.GetEffectiveBucketingTolerance(
                panels.Where(p => p.mPanelDef != null)
                      .Select(p => (p.mPanelDef.mWidth, p.mPanelDef.mHeight)),
                configuredTolerance);

            double[] panelDistanceToXaxis = panels.Select(p => p.mDistanceToXaxis).ToArray();
            double[] panelDistanceToYaxis = panels.Select(p => p.mDistanceToYaxis).ToArray();

            // The tuple's first two arrays give each panel's row and column bucket in panel order,
            // and the third and fourth give the matrix size.
            var buckets = BranchCmdCore.BucketCentres(
                panelDistanceToXaxis, panelDistanceToYaxis, tolerance);

            // Each dictionary is keyed by the distance of the first panel in a bucket. Two buckets
            // whose first distances are exactly equal would throw on a duplicate key.
            xDict = Enumerable.Range(0, panels.Count)
                .GroupBy(i => buckets.Item1[i])
                .ToDictionary(
                    g => panelDistanceToXaxis[g.First()],
                    g => g.Select(i => panels[i]).ToList());

            yDict = Enumerable.Range(0, panels.Count)
                .GroupBy(i => buckets.Item2[i])
                .ToDictionary(
                    g => panelDistanceToYaxis[g.First()],
                    g => g.Select(i => panels[i]).ToList());

            matrix = new Panel[buckets.Item3, buckets.Item4];
            // The first panel into a cell wins, as in PrecomputeGroup.
            for (int i = 0; i < panels.Count; i++)
            {
                var panel = panels[i];
                int xi = buckets.Item1[i];
                int yi = buckets.Item2[i];
                if (matrix[xi, yi] == null)
                {
                    matrix[xi, yi] = panel;
                    panel.mRowIndex = xi;
                    panel.mColIndex = yi;
                }
            }

            return buckets.Item5;
        }

        /// <summary>
        /// Puts each distance into the first existing bucket within tolerance; otherwise the
        /// distance starts a new bucket keyed by itself. Buckets keep the key of their first member
        /// and never move, so results depend on input order, and a chain of values each within
        /// tolerance of the next can still split.
        /// </summary>
        protected static void BucketPanelsByDistance(
            List<Panel> panels, Func<Panel, double> getDistance, double tolerance,
            out Dictionary<double, List<Panel>> bucketDict, out List<double> sortedKeys)
        {
            bucketDict = new Dictionary<double, List<Panel>>();
            foreach (var panel in panels)
            {
                double dist = getDistance(panel);
                bool matched = false;
                foreach (var existing in bucketDict)
                {
                    // Exact equality is tested before vClose, so an identical distance matches
                    // whatever vClose makes of the tolerance.
                    if (dist == existing.Key || DoubleExtensions.vClose(dist, existing.Key, tolerance))
                    {
                        existing.Value.Add(panel);
                        matched = true;
                        break;
                    }
                }
                // An unmatched distance starts a bucket keyed by its own value.
                if (!matched)
                    bucketDict[dist] = new List<Panel> { panel };
            }
            // Keys sort ascending. PrecomputeGroup uses this as row order and, after reversing it,
            // as column order.
            sortedKeys = new List<double>(bucketDict.Keys);
            sortedKeys.Sort();
        }

        /// <summary>
        /// Index i is the position of a panel's bucket in sortedKeys, so it becomes the panel's row
        /// or column number.
        /// </summary>
        protected static Dictionary<string, int> BuildHandleToIndexMap(List<double> sortedKeys, Dictionary<double, List<Panel>> bucketDict)
        {
            // Example: sorted keys -1.0, 0.0, 1.0 give every panel in the -1.0 bucket index 0. A
            // handle found in two buckets keeps the later index.
            var map = new Dictionary<string, int>();
            for (int i = 0; i < sortedKeys.Count; i++)
            {
                foreach (var panel in bucketDict[sortedKeys[i]])
                    map[panel.mHandle] = i;
            }
            return map;
        }

        /// <summary>
        /// Splits a panel count into strings of nearly equal length.
        /// </summary>
        public class StringComboCalculator
        {
            /// <summary>
            /// Finds how a group of totalPanels splits into strings of N and N-1 panels, using
            /// exactly ceil(totalPanels/N) strings; if that fails it tries N-1 and N-2. Result[0]
            /// holds the two string lengths and result[1] the count of each. Example: N=10,
            /// totalPanels=47 gives 5 strings, and i=2 matches because 2*10 + 3*9 = 47, so the
            /// result is {10,9},{2,3}. If neither pass matches, both lists stay {0,0}, which
            /// callers read as infeasible.
            /// </summary>
            public static List<List<int>> StringComboFunc(int stringNumTarget, int totalPanels)
            {
                int string1Panels = stringNumTarget;
                // N-1 and N-2 are the fallback lengths.
                int string2Panels = stringNumTarget - 1;
                int string3Panels = stringNumTarget - 2;
                // stringNumTarget must be positive; zero would make this Ceiling of a division by
                // zero, which is why PrecomputeGroup skips the call when the length is not set.
                int numCoefficients = (int)Math.Ceiling((double)totalPanels / stringNumTarget);

                // Starts as {0,0},{0,0}, which callers read as no split.
                List<List<int>> result = new List<List<int>>
                {
                    new List<int> { 0, 0 },
                    new List<int> { 0, 0 }
                };

                // Example: N=10 with 13 panels gives 2 strings. The first pass reaches only 18 to
                // 20 and the second only 16 to 18, so the result stays all zero.
                bool found = false;
                // i counts strings of the longer length and runs from 0 up to numCoefficients
                // inclusive, so the first match found has the fewest long strings.
                for (int i = 0; i <= numCoefficients; i++)
                {
                    // x is the panels in i strings of length N, and y the panels in the remaining
                    // strings of length N-1.
                    int x = i * string1Panels;
                    int y = (numCoefficients - i) * string2Panels;
                    if (x + y == totalPanels)
                    {
                        result[0][0] = string1Panels;
                        result[0][1] = string2Panels;
                        result[1][0] = i;
                        result[1][1] = numCoefficients - i;
                        found = true;
                        break;
                    }
                }

                // The fallback pass only runs when the N / N-1 split has no exact solution; its
                // answer replaces the first pass's lengths with N-1 and N-2.
                if (!found)
                {
                    // Example: N=10 with 26 panels gives 3 strings. The first pass reaches only 27
                    // to 30; here i=2 gives 2*9 + 1*8 = 26, so the result is {9,8},{2,1}.
                    for (int i = 0; i <= numCoefficients; i++)
                    {
                        int x = i * string2Panels;
                        int y = (numCoefficients - i) * string3Panels;
                        if (x + y == totalPanels)
                        {
                            result[0][0] = string2Panels;
                            result[0][1] = string3Panels;
                            result[1][0] = i;
                            result[1][1] = numCoefficients - i;
                            break;
                        }
                    }
                }

                // Example: 0 panels give 0 strings and match at i=0, returning {N, N-1},{0,0},
                // which callers do not read as infeasible.
                return result;
            }
        }
    }
}
